using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed class AccountAdjustmentService
{
    /// <summary>
    /// One ledger group as the hierarchy walk reads it: its code, its display name, its nature and which
    /// financial statement it reports on.
    /// </summary>
    private sealed record GroupNode(
        int Id,
        int? ParentGroupId,
        string Code,
        string Name,
        AccountNature Nature,
        FinancialStatementType Statement);

    /// <summary>
    /// One posting line of a year's books, read by <see cref="LoadBooksAsync"/> and summed by both the
    /// opening balances and each account's own in-period movement.
    /// </summary>
    private sealed record PostingRow(int? PartyId, DateTime Date, decimal Debit, decimal Credit, string VoucherType, int VoucherId);

    /// <summary>
    /// An account's books as the scan found them: its net opening balance as at the period's start, that
    /// balance split into its debit and credit sides, the movement between the scan's open and close
    /// dates, and whether a saved adjustment voucher would be replaced.
    /// </summary>
    private sealed record Book(decimal Opening, decimal OpeningDebit, decimal OpeningCredit, List<AccountAdjustmentCalculator.Movement> Movements, bool ReplacesPrevious);

    /// <summary>The interest posting's own kind.</summary>
    public const string InterestKind = "Interest";

    /// <summary>
    /// The depreciation posting's own kind. Re-saving replaces the one voucher it already made.
    /// </summary>
    public const string DepreciationKind = "Depreciation";

    /// <summary>The profit and loss appropriation's own kind.</summary>
    public const string ProfitShareKind = "ProfitShare";

    private readonly IDatabaseManager _database;
    private readonly ITransactionEngine _transactions;

    public AccountAdjustmentService(IDatabaseManager database, ITransactionEngine transactions)
    {
        _database = database;
        _transactions = transactions;
    }

    /// <summary>
    /// Every ledger group and every live account as the screen lists them: groups by name; accounts by
    /// name with the parent-group path the hierarchy walk reads.
    /// </summary>
    public async Task<(IReadOnlyList<GroupChoice> Groups, IReadOnlyList<AccountChoice> Accounts)> LoadCatalogAsync()
    {
        await using var master = _database.GetMasterContext();
        var groups = await master.LedgerAccountGroups.AsNoTracking()
            .Select(group => new GroupNode(group.Id, group.ParentGroupId, group.Code, group.Name, group.Nature, group.FinancialStatement))
            .ToListAsync();
        var byId = groups.ToDictionary(group => group.Id);

        var accounts = await master.Parties.AsNoTracking()
            .Where(party => party.IsActive)
            .OrderBy(party => party.Name)
            .Select(party => new
            {
                party.Id,
                party.Name,
                party.Code,
                party.LedgerAccountGroupId,
                party.InterestRate,
                party.DepreciationRate,
                party.CapitalSharePercent
            })
            .ToListAsync();

        var choices = accounts.Select(party =>
        {
            var group = party.LedgerAccountGroupId is { } groupId && byId.TryGetValue(groupId, out var node) ? node : null;
            // Fixed assets and capital accounts are recognised by an ancestor group's code, not by
            // the account's own group alone.
            var isFixedAsset = IsUnderCode(group, byId, "0600");
            var isCapital = IsUnderCode(group, byId, "0100");
            // An account with no group, or a group not found, is neither profit and loss nor under
            // any code, and takes the Asset nature.
            var isProfitAndLoss = group?.Nature is AccountNature.Income or AccountNature.Expense;
            return new AccountChoice
            {
                PartyId = party.Id,
                Name = party.Name,
                Code = party.Code,
                GroupId = party.LedgerAccountGroupId,
                GroupName = group?.Name ?? string.Empty,
                Nature = group?.Nature ?? AccountNature.Asset,
                InterestRate = party.InterestRate,
                DepreciationRate = party.DepreciationRate,
                CapitalSharePercent = party.CapitalSharePercent,
                IsFixedAsset = isFixedAsset && !string.Equals(party.Code, "FA-005", StringComparison.OrdinalIgnoreCase),
                IsCapital = isCapital,
                IsProfitAndLoss = isProfitAndLoss
            };
        }).ToList();

        return (groups.Select(group => new GroupChoice { Id = group.Id, Name = group.Name, ParentGroupId = group.ParentGroupId }).OrderBy(group => group.Name).ToList(), choices);
    }

    /// <summary>
    /// Scans the chosen accounts that carry an interest rate for the period between <paramref name="from"/>
    /// and <paramref name="to"/>. Accounts with no books or no interest are left off the list.
    /// </summary>
    public async Task<IReadOnlyList<AdjustmentPreview>> CalculateInterestAsync(DateTime from, DateTime to, IReadOnlyCollection<int> partyIds)
    {
        // Non-positive and repeated ids are dropped; an empty or null list gives an empty result
        // without reading the books.
        var ids = partyIds?.Where(id => id > 0).Distinct().ToHashSet() ?? [];
        if (ids.Count == 0)
        {
            return [];
        }
        var (accounts, books) = await LoadBooksAsync(from, to, InterestKind);

        return accounts
            .Where(account => ids.Contains(account.PartyId) && account.InterestRate > 0)
            .Select(account =>
            {
                if (!books.TryGetValue(account.PartyId, out var book))
                {
                    return null;
                }
                var result = AccountAdjustmentCalculator.CalculateInterest(book.Opening, book.Movements, from, to, account.InterestRate);
                var net = result.Net;
                return new AdjustmentPreview
                {
                    PartyId = account.PartyId,
                    AccountName = account.Name,
                    Rate = account.InterestRate,
                    InterestOnDebit = result.InterestOnDebit,
                    InterestOnCredit = result.InterestOnCredit,
                    Amount = Math.Abs(net),
                    Side = net > 0 ? "Charge" : net < 0 ? "Pay" : string.Empty,
                    ReplacesPrevious = book.ReplacesPrevious
                };
            })
            .Where(row => row is not null && row.Amount != 0)
            .Select(row => row!)
            .OrderBy(row => row.AccountName)
            .ToList();
    }

    /// <summary>
    /// Scans the depreciable accounts: the fixed assets carrying a depreciation rate, or the chosen
    /// accounts when given. The asset creation clearing account, <c>FA-005</c>, never shows.
    /// </summary>
    public async Task<IReadOnlyList<AdjustmentPreview>> CalculateDepreciationAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? partyIds = null)
    {
        // A null list means every fixed asset; an empty list, unlike null, selects no account at
        // all.
        var ids = partyIds?.Where(id => id > 0).ToHashSet();
        var (accounts, books) = await LoadBooksAsync(from, to, DepreciationKind);

        return accounts
            .Where(account => account.DepreciationRate > 0 && !string.Equals(account.Code, "FA-005", StringComparison.OrdinalIgnoreCase) && (ids is null ? account.IsFixedAsset : ids.Contains(account.PartyId)))
            .Select(account =>
            {
                if (!books.TryGetValue(account.PartyId, out var book))
                {
                    return null;
                }
                var result = AccountAdjustmentCalculator.CalculateDepreciation(book.Opening, book.Movements, from, to, account.DepreciationRate);
                return new AdjustmentPreview
                {
                    PartyId = account.PartyId,
                    AccountName = account.Name,
                    Rate = account.DepreciationRate,
                    Amount = result.Amount,
                    Side = DepreciationKind,
                    Note = result.Note,
                    ReplacesPrevious = book.ReplacesPrevious
                };
            })
            .Where(row => row is not null && row.Amount != 0)
            .Select(row => row!)
            .OrderBy(row => row.AccountName)
            .ToList();
    }

    /// <summary>
    /// The net profit of the period — every income and expense account's movement — and what each
    /// share-holder's account takes of it.
    /// </summary>
    public async Task<ProfitPreview> CalculateProfitAsync(DateTime from, DateTime to, IReadOnlyCollection<int>? partyIds = null)
    {
        var ids = partyIds?.Where(id => id > 0).ToHashSet();
        var (accounts, books) = await LoadBooksAsync(from, to, ProfitShareKind);

        var netProfit = 0m;
        foreach (var account in accounts.Where(account => account.IsProfitAndLoss))
        {
            if (!books.TryGetValue(account.PartyId, out var book))
            {
                continue;
            }
            // Income is credit-normal, expense debit-normal; the net profit is credits less debits.
            if (account.Nature is AccountNature.Income or AccountNature.Expense)
            {
                // Each income or expense account adds its credits less its debits, so a positive
                // total is a profit and a negative one a loss.
                netProfit += book.Movements.Sum(row => row.Credit - row.Debit);
            }
        }

        // With no ids, every account under the 0100 group takes a share; with ids, only those
        // accounts do, whatever their group.
        var shares = accounts.Where(account => ids is null ? account.IsCapital : ids.Contains(account.PartyId))
            .Select(account => (account.PartyId, account.Name, account.CapitalSharePercent))
            .ToList();
        var (lines, error) = AccountAdjustmentCalculator.AllocateProfit(netProfit, shares);

        return new ProfitPreview
        {
            NetProfit = AccountAdjustmentCalculator.Round(netProfit),
            Error = error,
            Lines = lines,
            ReplacesPrevious = books.Values.Any(book => book.ReplacesPrevious)
        };
    }

    /// <summary>
    /// Saves an account's figure — its interest rate, its depreciation rate or its profit share —
    /// back onto the account, the way the user keys it. A percentage below zero is refused, and a
    /// profit share above 100.
    /// </summary>
    public async Task SaveAccountFigureAsync(int partyId, string figure, decimal value)
    {
        // A non-positive id is ignored silently rather than refused.
        if (partyId <= 0)
        {
            return;
        }
        if (value < 0)
        {
            throw new InvalidOperationException("Enter a zero or positive percent.");
        }
        // Only a profit share has an upper bound; interest and depreciation rates may exceed 100.
        if (figure == "Share" && value > 100)
        {
            throw new InvalidOperationException("A profit share cannot be more than 100%.");
        }
        await using var master = _database.GetMasterContext();
        var party = await master.Parties.FirstOrDefaultAsync(row => row.Id == partyId)
            ?? throw new InvalidOperationException("That account is no longer on the master.");
        if (figure == InterestKind)
        {
            party.InterestRate = value;
        }
        else if (figure == DepreciationKind)
        {
            party.DepreciationRate = value;
        }
        else if (figure == "Share")
        {
            party.CapitalSharePercent = value;
        }
        else
        {
            // Validation of the value runs before the figure name is checked, so an unknown figure
            // with a negative value reports the percent error.
            throw new InvalidOperationException("That figure cannot be saved on the account.");
        }
        await master.SaveChangesAsync();
    }

    /// <summary>
    /// Posts the row's interest as a journal on its one voucher for that kind and account: charged
    /// interest debits the account against interest received, paid interest credits it against the
    /// interest expense ledger.
    /// </summary>
    public async Task PostInterestAsync(DateTime from, DateTime to, AdjustmentPreview row)
    {
        // Only a Charge or Pay side is posted; any other side, or a zero amount, posts nothing and
        // leaves any earlier voucher in place.
        if (row.Amount == 0 || row.Side is not ("Charge" or "Pay"))
        {
            return;
        }
        var narration = row.Side == "Charge"
            ? $"Interest charged @ {row.Rate:0.####}% (bank 365 days)"
            : $"Interest paid @ {row.Rate:0.####}% (bank 365 days)";
        var interestId = row.Side == "Charge"
            ? await LedgerIdByCodeAsync("INC-002", "Interest Received A/c")
            : await LedgerIdByCodeAsync("EXP-002", "Interest on Loan / OD");

        // Both journals balance on the row's amount; only the side the account sits on changes.
        var journal = row.Side == "Charge"
            ? new JournalDto
            {
                VoucherDate = to.Date,
                Narration = narration,
                Items =
                [
                    new JournalItemDto { PartyId = row.PartyId, DebitAmount = row.Amount, Narration = narration },
                    new JournalItemDto { PartyId = interestId, CreditAmount = row.Amount, Narration = narration }
                ]
            }
            : new JournalDto
            {
                VoucherDate = to.Date,
                Narration = narration,
                Items =
                [
                    new JournalItemDto { PartyId = interestId, DebitAmount = row.Amount, Narration = narration },
                    new JournalItemDto { PartyId = row.PartyId, CreditAmount = row.Amount, Narration = narration }
                ]
            };
        await PostAsync(InterestKind, row.PartyId, from, to, row.Amount, journal);
    }

    /// <summary>
    /// Posts the depreciation against the depreciation ledger, crediting the fixed asset account; the
    /// narration carries the rate the write-down was struck on.
    /// </summary>
    public async Task PostDepreciationAsync(DateTime from, DateTime to, AdjustmentPreview row)
    {
        if (row.Amount == 0)
        {
            return;
        }
        var narration = $"Depreciation @ {row.Rate:0.####}% WDV (180-day rule)";
        var depreciationId = await LedgerIdByCodeAsync("EXP-016", DepreciationKind);
        var journal = new JournalDto
        {
            VoucherDate = to.Date,
            Narration = narration + " — " + row.AccountName,
            Items =
            [
                new JournalItemDto { PartyId = depreciationId, DebitAmount = row.Amount, Narration = row.AccountName },
                new JournalItemDto { PartyId = row.PartyId, CreditAmount = row.Amount, Narration = narration }
            ]
        };
        await PostAsync(DepreciationKind, row.PartyId, from, to, row.Amount, journal);
    }

    /// <summary>
    /// Posts the profit appropriation on the profit and loss account against each share-holder's
    /// account as one journal.
    /// </summary>
    public async Task PostProfitAsync(DateTime from, DateTime to, ProfitPreview preview)
    {
        if (preview.Error is not null)
        {
            throw new InvalidOperationException(preview.Error);
        }
        // A zero net profit or an empty share list is refused rather than posted as an empty
        // journal.
        if (preview.Lines.Count == 0 || preview.NetProfit == 0)
        {
            throw new InvalidOperationException("There is no profit or loss to post.");
        }
        var pnlId = await LedgerIdByCodeAsync("RES-002", "Profit & Loss A/c");
        var narration = preview.NetProfit > 0
            ? $"Net profit share {from:dd-MM-yyyy} to {to:dd-MM-yyyy}"
            : $"Net loss share {from:dd-MM-yyyy} to {to:dd-MM-yyyy}";

        var lines = new List<JournalItemDto>();
        // The profit and loss line takes the sum of the rounded shares, not the net profit itself,
        // so the journal balances even if rounding leaves the shares a little off the net.
        var magnitude = Math.Abs(preview.Lines.Sum(line => line.Amount));
        if (preview.NetProfit > 0)
        {
            lines.Add(new JournalItemDto { PartyId = pnlId, DebitAmount = magnitude, Narration = narration });
            // Zero shares are skipped, but they still count towards the magnitude, which they do
            // not change.
            foreach (var line in preview.Lines.Where(line => line.Amount != 0))
            {
                lines.Add(new JournalItemDto { PartyId = line.PartyId, CreditAmount = line.Amount, Narration = $"{line.Name} {line.SharePercent:0.##}%" });
            }
        }
        else
        {
            foreach (var line in preview.Lines.Where(line => line.Amount != 0))
            {
                // In a loss the share amounts are negative, so their absolute values are debited
                // to the holders against one credit to profit and loss.
                lines.Add(new JournalItemDto { PartyId = line.PartyId, DebitAmount = Math.Abs(line.Amount), Narration = $"{line.Name} {line.SharePercent:0.##}%" });
            }
            lines.Add(new JournalItemDto { PartyId = pnlId, CreditAmount = magnitude, Narration = narration });
        }

        // The profit share is filed under no one account, so re-saving replaces the one voucher.
        await PostAsync(ProfitShareKind, 0, from, to, Math.Abs(preview.NetProfit), new JournalDto
        {
            VoucherDate = to.Date,
            Narration = narration,
            Items = lines
        });
    }

    /// <summary>
    /// Replaces the row's one voucher: the record is dropped along with its old journal, then the new
    /// journal is saved and recorded. The journal save commits on its own, so a failed save leaves the
    /// record gone; no single transaction covers both.
    /// </summary>
    private async Task PostAsync(string kind, int partyId, DateTime from, DateTime to, decimal amount, JournalDto journal)
    {
        int? previousJournalId = null;
        AccountAdjustmentVoucher? previous = null;
        await using (var year = _database.GetActiveYearContext())
        {
            // One record per kind and account; the profit share is always filed under account 0,
            // so there is at most one profit voucher to replace.
            var record = await year.AccountAdjustmentVouchers.FirstOrDefaultAsync(row => row.Kind == kind && row.PartyId == partyId);
            if (record is not null)
            {
                previousJournalId = record.JournalVoucherId;
                previous = record;
                year.AccountAdjustmentVouchers.Remove(record);
                // The record is removed and saved before the old journal is deleted, so if the
                // new save fails, the record is already gone and the next scan no longer drops
                // the old journal.
                await year.SaveChangesAsync();
            }
        }
        if (previousJournalId is { } oldId)
        {
            try
            {
                // Deletion goes through the transaction engine; only an InvalidOperationException
                // is swallowed, and any other exception stops the post before the new journal is
                // saved.
                await _transactions.DeleteJournalVoucher(oldId);
            }
            catch (InvalidOperationException)
            {
                // The old voucher is already gone; the new voucher stands alone.
            }
            catch when (previous is not null)
            {
                // The old journal still stands, so its record is put back for later scans.
                await using var restore = _database.GetActiveYearContext();
                restore.AccountAdjustmentVouchers.Add(new AccountAdjustmentVoucher
                {
                    Kind = previous.Kind,
                    PartyId = previous.PartyId,
                    JournalVoucherId = previous.JournalVoucherId,
                    PeriodFrom = previous.PeriodFrom,
                    PeriodTo = previous.PeriodTo,
                    Amount = previous.Amount
                });
                await restore.SaveChangesAsync();
                throw;
            }
        }
        // The new record is written only after the journal save returns, so it always points at a
        // journal that was saved.
        var saved = await _transactions.SaveJournal(journal);
        await using var savedYear = _database.GetActiveYearContext();
        savedYear.AccountAdjustmentVouchers.Add(new AccountAdjustmentVoucher
        {
            Kind = kind,
            PartyId = partyId,
            JournalVoucherId = saved.Id,
            PeriodFrom = from.Date,
            PeriodTo = to.Date,
            Amount = amount
        });
        await savedYear.SaveChangesAsync();
    }

    /// <summary>
    /// Every account's postings as one year's books: each account's opening balance as at the period's
    /// start — the year's opening balances plus the year's postings before that date — and the movement
    /// within the period, clipped to the financial year. Journals already saved for this kind of
    /// adjustment are dropped, so a re-run does not count its own earlier voucher.
    /// </summary>
    private async Task<(List<AccountChoice> Accounts, Dictionary<int, Book> Books)> LoadBooksAsync(DateTime from, DateTime to, string kind)
    {
        var scope = FinancialYearReportScope.Resolve(_database);
        var (_, accounts) = await LoadCatalogAsync();
        await using var year = _database.GetActiveYearContext();
        var vouchers = await year.AccountAdjustmentVouchers.AsNoTracking().Where(row => row.Kind == kind)
            .Select(row => new { row.PartyId, row.JournalVoucherId })
            .ToListAsync();
        var replacedJournals = vouchers.Select(row => row.JournalVoucherId).ToHashSet();
        var replacedParties = vouchers.Select(row => row.PartyId).ToHashSet();
        // The period is clipped to the financial year at both ends; a from-date before the year
        // starts at the year's first day, and a to-date past the year ends on its last.
        var start = from.Date < scope.FyStartDate ? scope.FyStartDate : from.Date;
        // The end bound is exclusive and one day past the last date, so postings dated on the
        // final day, at any time, are counted.
        var endExclusive = (to.Date > scope.FyEndDate ? scope.FyEndDate : to.Date).AddDays(1);

        // Every posting of the year is read once and summed per account in memory, dropping stock-only
        // postings and the journals this adjustment saved before.
        var postings = StockOnlySeriesHelper.ExcludeFromAccounts(
                await year.LedgerPostings.AsNoTracking()
                    .Where(row => row.PostingDate >= scope.FyStartDate && row.PostingDate < scope.FyEndDate.AddDays(1))
                    .ToListAsync(),
                year)
            .Where(row => row.VoucherType != "Journal" || !replacedJournals.Contains(row.VoucherId))
            .Select(row => new PostingRow(row.PartyId, row.PostingDate, row.DebitAmount, row.CreditAmount, row.VoucherType, row.VoucherId))
            .ToList();
        var openings = await year.LedgerOpeningBalances.AsNoTracking()
            .Where(row => row.FinancialYearId == scope.FinancialYearId && !row.IsStockOnly)
            .Select(row => new { row.PartyId, row.OpeningAmount, row.IsDebit })
            .ToListAsync();

        var books = new Dictionary<int, Book>();
        foreach (var account in accounts)
        {
            var openingDebit = openings.Where(row => row.PartyId == account.PartyId && row.IsDebit).Sum(row => row.OpeningAmount);
            var openingCredit = openings.Where(row => row.PartyId == account.PartyId && !row.IsDebit).Sum(row => row.OpeningAmount);
            var priorRows = postings.Where(row => row.PartyId == account.PartyId && row.Date >= scope.FyStartDate && row.Date < start);
            // Postings before the period's start are folded into the opening, so the calculator
            // receives the balance as at the start plus only in-period movements. Example: opening
            // 1,000 debit and a 200 credit posting before the start give an opening of 800.
            openingDebit += priorRows.Sum(row => row.Debit);
            openingCredit += priorRows.Sum(row => row.Credit);
            var movements = postings
                .Where(row => row.PartyId == account.PartyId && row.Date >= start && row.Date < endExclusive)
                .Select(row => new AccountAdjustmentCalculator.Movement(row.Date, row.Debit, row.Credit))
                .ToList();
            // The profit share is saved under account 0, so for that kind a saved voucher marks
            // every account as replaced, not only the one it was filed under.
            books[account.PartyId] = new Book(openingDebit - openingCredit, openingDebit, openingCredit, movements, replacedParties.Contains(account.PartyId) || (kind == ProfitShareKind && replacedParties.Contains(0)));
        }
        return (accounts.ToList(), books);
    }

    /// <summary>The ledger account by its fixed code; the chart is seeded by the same code set.</summary>
    private async Task<int> LedgerIdByCodeAsync(string code, string label)
    {
        await using var master = _database.GetMasterContext();
        // If several accounts share a code, the first one the query returns is used.
        return await master.Parties.AsNoTracking().Where(party => party.Code == code).Select(party => (int?)party.Id).FirstOrDefaultAsync()
            ?? throw new InvalidOperationException($"The {label} ledger ({code}) is missing. It is created with the chart of accounts.");
    }

    /// <summary>
    /// Whether <paramref name="group"/> is, or sits under, the group carrying <paramref name="code"/>,
    /// walking up the parent groups and stopping on a cycle.
    /// </summary>
    private static bool IsUnderCode(GroupNode? group, Dictionary<int, GroupNode> groups, string code)
    {
        var guard = new HashSet<int>();
        // The guard stops the walk the second time it reaches a group, so a cycle in the parent
        // links ends in false rather than looping forever.
        while (group is not null && guard.Add(group.Id))
        {
            if (string.Equals(group.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // A parent id with no matching group ends the walk as if at the top.
            group = group.ParentGroupId is { } parentId && groups.TryGetValue(parentId, out var parent) ? parent : null;
        }
        return false;
    }
}
