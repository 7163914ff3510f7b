/*
 * Works out year-end account adjustments from an opening balance and dated movements: interest
 * from daily balance products, written-down-value depreciation with a half rate for late
 * additions, and the split of net profit over capital accounts. Balances are signed with debit
 * positive, since Products and the depreciation base both treat a positive opening as a debit.
 * CalculateInterest relies on Products, which nets each day's movements and passes each stretch
 * between them to Add. Every money result goes through Round, and no state is kept between calls.
 */
namespace ObtaVex.Services;

public static class AccountAdjustmentCalculator
{
    /// <summary>
    /// Every interest calculation divides by this, so a 366-day period earns 366 days of interest
    /// over a 365-day year.
    /// </summary>
    public static readonly decimal DaysInBankYear = 365m;

    // One entry per movement posted to an account book.
    public readonly record struct Movement(DateTime Date, decimal Debit, decimal Credit);

    public readonly record struct InterestResult(
        decimal DebitProduct, decimal CreditProduct, decimal InterestOnDebit, decimal InterestOnCredit)
    {
        public decimal Net => InterestOnDebit - InterestOnCredit;
    }

    // Every day the account rests on one side adds its balance multiplied by
    // the number of days to that side's product.
    public static InterestResult CalculateInterest(decimal openingSigned,
    IEnumerable<Movement> movements, DateTime from, DateTime to, decimal annualRatePercent)
    {
        // A zero rate or a reversed period returns default, all four figures zero, without walking
        // the movements.
        if (annualRatePercent == 0 || to.Date < from.Date)
        {
            return default;
        }

        var (debitProduct, creditProduct) = Products(openingSigned, movements, from, to);
        // Product times rate over 36,500: a debit product of 7,200 at 12% gives 7,200 × 12 /
        // 36,500 = 2.367, rounded to 2.37.
        var interestOnDebit = Round(debitProduct * annualRatePercent / (DaysInBankYear * 100));
        var interestOnCredit = Round(creditProduct * annualRatePercent / (DaysInBankYear * 100));
        return new InterestResult(debitProduct, creditProduct, interestOnDebit, interestOnCredit);
    }

    public static (decimal DebitProduct, decimal CreditProduct) Products(decimal openingSigned,
    IEnumerable<Movement> movements, DateTime from, DateTime to)
    {
        var start = from.Date;
        // The end is one day past to and exclusive, so the last day of the period is counted.
        var end = to.Date.AddDays(1);
        decimal balance = openingSigned, debitProduct = 0m, creditProduct = 0m;
        var cursor = start;

        // Movements before from are dropped, so openingSigned must already include them; each
        // day's movements are netted and walked in date order.
        foreach (var group in (movements ?? Array.Empty<Movement>())
        .Where(movement => movement.Date.Date >= start && movement.Date.Date <= to.Date)
        .GroupBy(movement => movement.Date.Date)
        .OrderBy(group => group.Key))
        {
            // The balance holds from the cursor until this group of movements.
            if (group.Key > cursor)
            {
                // Example: opening 1,000 from 1 Jan and a 400 credit on 4 Jan add 3 days × 1,000 =
                // 3,000 here, and the new 600 balance applies from 4 Jan itself.
                Add(balance, (int)(group.Key - cursor).TotalDays, ref debitProduct, ref creditProduct);
                cursor = group.Key;
            }

            balance += group.Sum(movement => movement.Debit - movement.Credit);
        }

        if (cursor < end)
        {
            // Closes the last stretch: continuing the example to 10 Jan adds 7 days × 600 = 4,200,
            // a debit product of 7,200.
            Add(balance, (int)(end - cursor).TotalDays, ref debitProduct, ref creditProduct);
        }

        return (debitProduct, creditProduct);
    }

    private static void Add(decimal balance, int days, ref decimal debitProduct, ref decimal creditProduct)
    {
        if (days <= 0 || balance == 0)
        {
            return;
        }

        if (balance > 0)
        {
            debitProduct += balance * days;
        }
        else
        {
            // A credit balance is stored as a positive product, so both sides are divided the same
            // way.
            creditProduct += -balance * days;
        }
    }

    public readonly record struct DepreciationResult(
    decimal Amount, decimal FullBase, decimal HalfBase, string Note);

    // Written down for the days in the period. An addition held under 180 days
    // is charged at half the rate.
    public static DepreciationResult CalculateDepreciation(decimal openingSigned,
        IEnumerable<Movement> movements, DateTime from, DateTime to, decimal annualRatePercent)
    {
        if (annualRatePercent <= 0 || to.Date < from.Date)
        {
            return new DepreciationResult(0m, 0m, 0m, string.Empty);
        }

        var start = from.Date;
        var end = to.Date;
        // Days are counted inclusively; 365 or more charges a full year, shorter periods a share
        // of it, e.g. 73 days gives 0.2.
        var fraction = (end - start).Days + 1 >= 365 ? 1m : ((end - start).Days + 1) / 365m;
        // A credit opening balance contributes no base.
        var fullBase = openingSigned > 0 ? openingSigned : 0m;
        decimal halfBase = 0, remaining = 0;

        foreach (var movement in movements ?? Array.Empty<Movement>())
        {
            var date = movement.Date.Date;
            if (date < start || date > end)
            {
                continue;
            }

            if (movement.Debit > 0)
            {
                // Days held count both the addition date and the last day, so 180 or more of them
                // earns the full rate.
                if ((end - date).Days + 1 >= 180)
                {
                    fullBase += movement.Debit;
                }
                else
                {
                    halfBase += movement.Debit;
                }
            }

            if (movement.Credit > 0)
            {
                // Disposals are summed whatever their date in the period and taken off only after
                // all additions are placed.
                remaining += movement.Credit;
            }
        }

        // Disposals reduce the full-rate base first, then the half-rate base.
        if (remaining >= fullBase)
        {
            remaining -= fullBase;
            fullBase = 0;
            // A disposal larger than both bases leaves zero, never a negative base.
            halfBase = Math.Max(0, halfBase - remaining);
        }
        else
        {
            fullBase -= remaining;
        }

        // The half-rate base is charged at rate/200. Example at 15% over a full year: 100,000 full
        // and 20,000 half give 15,000 + 1,500 = 16,500.
        var amount = Round((fullBase * annualRatePercent / 100 + halfBase * annualRatePercent / 200) * fraction);
        var note = halfBase == 0
            ? $"WDV {fullBase:N2} at the full rate"
            : $"WDV {fullBase:N2} at the full rate, {halfBase:N2} at half rate (held under 180 days)";
        return new DepreciationResult(amount, fullBase, halfBase, note);
    }

    public readonly record struct ShareLine(int PartyId, string Name, decimal SharePercent, decimal Amount);

    // Goes to the capital accounts by partnership share. A firm with a single
    // capital account takes all of it; any other set has to add up to 100%.
    public static (IReadOnlyList<ShareLine> Lines, string? Error) AllocateProfit(decimal netProfit,
        IReadOnlyList<(int PartyId, string Name, decimal Share)> capitalAccounts)
    {
        var accounts = capitalAccounts ?? Array.Empty<(int PartyId, string Name, decimal Share)>();
        if (accounts.Count == 0)
        {
            return (Array.Empty<ShareLine>(), "There is no capital account to receive the profit.");
        }

        // Once any account has a positive share, accounts with zero or negative shares get
        // nothing.
        var withShares = accounts.Where(account => account.Share > 0).ToList();
        List<(int PartyId, string Name, decimal Share)> sharing;
        if (withShares.Count == 0)
        {
            if (accounts.Count != 1)
            {
                return (Array.Empty<ShareLine>(), "Enter each partner's share on the capital account. A firm with one capital account is treated as 100%.");
            }

            // A lone account with no share entered takes 100%.
            sharing = [(accounts[0].PartyId, accounts[0].Name, 100m)];
        }
        else
        {
            var total = withShares.Sum(account => account.Share);
            // Totals within 0.01 of 100, such as 99.99, are accepted; the last line still takes
            // the difference.
            if (Math.Abs(total - 100) > 0.01m)
            {
                return (Array.Empty<ShareLine>(), $"Capital shares add up to {total:0.##}%. They need to add up to 100%.");
            }

            sharing = withShares;
        }

        var pool = Round(netProfit);
        var lines = new List<ShareLine>();
        decimal allocated = 0;
        for (var index = 0; index < sharing.Count; index++)
        {
            var account = sharing[index];
            // The last account takes what rounding left, so the lines add up exactly.
            var share = index == sharing.Count - 1 ? Round(pool - allocated) : Round(pool * account.Share / 100);
            allocated += share;
            lines.Add(new ShareLine(account.PartyId, account.Name, account.Share, share));
        }

        return (lines, null);
    }

    // Rounds to two places, halves away from zero.
    public static decimal Round(decimal amount)
        => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
