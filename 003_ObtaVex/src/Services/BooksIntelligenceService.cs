/*
 * Builds one books-overview section for a single trade side from signed net trade rows, invoices,
 * settlement vouchers and bill-wise outstanding rows, with every amount rendered through Money.
 * BuildTradeSection first emits a month-by-month net series. It then groups bills by party and
 * ranks parties by pending amount, then net turnover. It writes one insight for each of the top
 * eight parties and repeats the first four in the limitations list. The section headline combines
 * current and prior month net with total pending across all bills.
 */
using System.Globalization;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Builds management narratives for the books overview.
/// </summary>
public sealed partial class BooksIntelligenceService
{
    /// <summary>
    /// The en-IN culture makes N2 use Indian digit grouping, so 1234567.5 renders as 12,34,567.50.
    /// </summary>
    private static readonly CultureInfo CurrencyCulture = CultureInfo.GetCultureInfo("en-IN");
    private readonly IDatabaseManager _database;
    private readonly UserSessionContext _session;

    public BooksIntelligenceService(IDatabaseManager database, UserSessionContext session)
    {
        _database = database;
        _session = session;
    }

    /// <summary>
    /// Returns true only when both conditions hold, so an expense-nature account on any other
    /// statement type returns false.
    /// </summary>
    public static bool IsOperatingExpense(
        AccountNature nature,
        FinancialStatementType statement)
        => nature == AccountNature.Expense
            && statement == FinancialStatementType.ProfitAndLoss;

    private static BooksSection BuildTradeSection(
        string title,
        string alias,
        List<Trade> net,
        List<Trade> invoices,
        List<Trade> settlements,
        List<OutstandingSqlRow> bills,
        IReadOnlyDictionary<int, Account> accounts,
        DateTime[] months,
        DateTime asOf,
        string outstandingKey,
        string registerKey,
        string flowName)
    {
        // start is the first day of the as-of month and prior is the first day of the month
        // before; prior-month figures print "unavailable" unless the months array contains prior.
        DateTime start = new(asOf.Year, asOf.Month, 1);
        DateTime prior = start.AddMonths(-1);
        bool hasPrior = months.Contains(prior);
        // Exclusive end of the prior-month span matching the days elapsed this month, capped at
        // the prior month's length: as-of 10 Mar gives 11 Feb, covering 1–10 Feb, while as-of 31
        // Mar gives 1 Feb + 28 days = 1 Mar, covering all of February.
        DateTime priorElapsedEnd = prior.AddDays(Math.Min(asOf.Day, DateTime.DaysInMonth(prior.Year, prior.Month)));
        List<BooksInsight> insights = [];
        List<string> limitations = [];

        // Matches on year and month only, so every trade in the month counts whatever its day.
        decimal MonthNet(DateTime month)
            => net.Where(t => t.Date.Year == month.Year && t.Date.Month == month.Month).Sum(t => t.Amount);

        // One entry per supplied month, in the order the months array gives.
        string[] monthly = months.Select(month => $"{month:MMM yyyy} {Money(MonthNet(month))}").ToArray();
        insights.Add(new BooksInsight("Monthly net " + flowName, string.Join(" · ", monthly),
            "Invoice net less trade returns. Current month may be incomplete; stock-only series excluded.", registerKey));
        limitations.Add("monthly net " + flowName + ": " + string.Join("; ", monthly) + ". Last month may be partial.");

        Dictionary<int, List<OutstandingSqlRow>> billByParty = bills
            .GroupBy(b => b.PartyId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Compares calendar dates with time dropped, and counts a bill only past 60 whole days, so
        // a bill exactly 60 days old is excluded.
        bool OlderThan60Days(OutstandingSqlRow bill)
            => (asOf.Date - bill.BillDate.Date).TotalDays > 60;
        decimal PartyPending(int id)
            => billByParty.GetValueOrDefault(id)?.Sum(b => b.OutstandingAmount) ?? 0m;
        decimal PartyNet(int id)
            => net.Where(t => t.PartyId == id).Sum(t => t.Amount);

        // Candidates are parties with net trades or pending bills; each must be a key in accounts,
        // because the loop reads the dictionary by indexer.
        int[] parties = net.Select(t => t.PartyId)
            .Concat(billByParty.Keys)
            .Distinct()
            .OrderByDescending(PartyPending)
            .ThenByDescending(PartyNet)
            .Take(8)
            .ToArray();
        // The 90-day window is measured back from asOf itself, including its time of day.
        DateTime windowStart = asOf.AddDays(-90);
        foreach ((int id, int index) in parties.Select((id, index) => (id, index)))
        {
            Account account = accounts[id];
            List<OutstandingSqlRow> partyBills = billByParty.GetValueOrDefault(id) ?? [];
            decimal pending = partyBills.Sum(b => b.OutstandingAmount);
            decimal overdue = partyBills.Where(OlderThan60Days).Sum(b => b.OutstandingAmount);
            decimal current = net.Where(t => t.PartyId == id && t.Date >= start).Sum(t => t.Amount);
            decimal priorMonth = net.Where(t => t.PartyId == id && t.Date >= prior && t.Date < start).Sum(t => t.Amount);
            // Uses the prior month's days up to the elapsed day, giving a like-for-like comparison
            // with the partial current month.
            decimal priorSpan = net.Where(t => t.PartyId == id && t.Date >= prior && t.Date < priorElapsedEnd).Sum(t => t.Amount);
            // Counts distinct calendar days with an invoice rather than the number of invoices.
            int invoiceDays = invoices.Where(t => t.PartyId == id && t.Date >= windowStart)
                .Select(t => t.Date.Date).Distinct().Count();
            List<Trade> partySettlements = settlements.Where(t => t.PartyId == id && t.Date >= windowStart).ToList();
            int settlementDays = partySettlements.Select(t => t.Date.Date).Distinct().Count();
            decimal voucherNet = partySettlements.Sum(t => t.Amount);
            // The nullable cast makes FirstOrDefault yield null for a party with no invoice
            // instead of DateTime.MinValue.
            DateTime? lastInvoice = invoices.Where(t => t.PartyId == id)
                .Select(t => (DateTime?)t.Date)
                .OrderByDescending(t => t)
                .FirstOrDefault();

            // Pending over the prior month's net, e.g. 150000 / 100000 prints "1.5×"; the
            // priorMonth > 0 check avoids division by zero and negative ratios.
            string exposure = hasPrior && priorMonth > 0
                ? $"{pending / priorMonth:0.0}× last full month {flowName}"
                : "no comparable last-month turnover";
            // Alias "C" selects the debtor wording; any other alias gets the creditor wording.
            string voucherKind = alias == "C" ? "receipt" : "payment";
            string summary = $"Bill pending {Money(pending)} ({Money(overdue)} older than 60 days by bill date). " +
                $"Net {flowName}: current month {Money(current)}, prior full month {(hasPrior ? Money(priorMonth) : "unavailable")}, prior same-day span {(hasPrior ? Money(priorSpan) : "unavailable")}; " +
                $"90-day invoice days {invoiceDays}, {voucherKind} voucher days {settlementDays} ({Money(voucherNet)} voucher net); {exposure}.";
            // Titles are numbered in rank order from 1, e.g. "C1".
            insights.Add(new BooksInsight($"{alias}{index + 1} · {account.Name}", summary,
                $"Sundry {(alias == "C" ? "Debtors" : "Creditors")} bills and matching trade invoices/returns. " +
                $"Last invoice: {(lastInvoice.HasValue ? lastInvoice.Value.ToString("dd MMM yyyy") : "outside the six-month view")}. " +
                "Pending excludes unallocated opposite entries; ageing is from bill date. Voucher net after discount is not matched-bill settlement or proven cash collected.",
                outstandingKey, AccountId: id));
            // Only the four highest-ranked parties are repeated in the limitations text.
            if (index < 4)
            {
                limitations.Add($"{alias}{index + 1}: bills pending {Money(pending)}, >60 days since bill {Money(overdue)}; " +
                    $"net {flowName} this month {Money(current)}, prior full month {(hasPrior ? Money(priorMonth) : "unavailable")}; " +
                    $"prior same-day span {(hasPrior ? Money(priorSpan) : "unavailable")}; " +
                    $"90-day invoice days {invoiceDays}; {voucherKind} voucher days {settlementDays}, voucher net {Money(voucherNet)}; exposure vs prior month {exposure}.");
            }
        }

        // The pending total sums every bill, not just the eight listed parties.
        return new BooksSection(title,
            $"Net {flowName} this month {Money(MonthNet(start))} · prior full month {(hasPrior ? Money(MonthNet(prior)) : "unavailable")} · " +
            $"bill-wise pending {Money(bills.Sum(b => b.OutstandingAmount))}",
            insights, limitations);
    }

    /// <summary>
    /// Negative values keep their minus sign after the rupee symbol.
    /// </summary>
    private static string Money(decimal value)
        => "₹" + value.ToString("N2", CurrencyCulture);

    private sealed record Account(
        int Id, string Name, int GroupId, bool System, int CreditDays, decimal CreditLimit);

    private sealed record Trade(int PartyId, int Id, DateTime Date, decimal Amount);
    private sealed record ExpenseMonth(int Id, DateTime Date, decimal Net);

}
