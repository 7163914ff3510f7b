/*
 * Prepares the trial balance, trading account, profit and loss account and balance sheet for the
 * active financial year from ledger opening balances and postings. Each public report clamps its
 * dates to the financial year and loads a FinancialSnapshot through a retry wrapper. The snapshot
 * holds the account groups, one signed balance per ledger account with debit positive, and
 * reconciliation diagnostics. Account rows are then built from it, and generated rows are added
 * for closing stock, the gross and net result and any balance-sheet difference. The balance sheet
 * calls the profit and loss account, which calls the trading account, passing down the closing
 * stock figure and reusing the snapshot when no group or party filter is set.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Accounting-basis financial-statement preparation. Reports are generated from postings
/// in the selected financial year, then synthetic presentation rows are added.
/// </summary>
internal sealed class FinancialStatementReportService(IDatabaseManager databaseManager)
{
    /// <summary>
    /// Side labels written into every generated row; totals and ordering later select rows by
    /// comparing against these exact strings.
    /// </summary>
    private const string DebitSide = "Debit";
    private const string CreditSide = "Credit";
    private const string AssetSide = "Assets";
    private const string LiabilitySide = "Liabilities";

    private readonly IDatabaseManager _databaseManager = databaseManager;
    /// <summary>
    /// Closing stock is valued through this service, which is built on the same database manager as
    /// the ledger reads.
    /// </summary>
    private readonly ClosingStockValuationService _stockValuation = new(databaseManager);

    /// <summary>
    /// Rows come from accounts with any non-zero opening, movement or closing figure, optionally
    /// followed by a balanced closing-stock pair, then summarised or print-mode formatted, and
    /// finally followed by diagnostic rows.
    /// </summary>
    public async Task<TrialBalanceReportData> GenerateTrialBalanceAsync(ReportRunOptions options)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        // ClampDateRange limits the requested range to the resolved financial year; the clamped
        // end date is also used as the as-of date and the stock valuation date.
        var (from, to) = fy.ClampDateRange(options.Filter.FromDate, options.Filter.ToDate);
        var snapshot = await LoadSnapshotAsync(options, from, to);
        var rows = snapshot.Accounts.Where(HasAnyBalance).Select(ToTrialBalanceEntry).ToList();

        var stockValue = 0m;
        if (options.IncludeClosingStock)
        {
            // The stock is valued as at the clamped end date, so it matches the date printed on
            // the report.
            stockValue = await GetStockValueAsync(to, options.StockValueBasis, options.StockValueIncludeGst);
            // A zero valuation adds no rows, so the stock lines appear only when stock actually
            // has a value.
            if (stockValue != 0m) AddTrialBalanceStockAdjustment(rows, snapshot.Groups, stockValue);
        }

        // Summary mode collapses every row, including the generated stock rows, into one row per
        // group; otherwise only groups whose print mode is Summary are collapsed.
        rows = options.DetailMode == ReportDetailMode.Summary
            ? SummarizeTrialBalance(rows)
            : ApplyTrialBalancePrintModes(rows, snapshot.Groups);
        // The copy is taken before diagnostic rows are appended, so the totals below are computed
        // only over account and stock rows.
        var realRows = rows.ToList();
        rows.AddRange(snapshot.Diagnostics.Select(ToTrialDiagnosticRow));

        var report = new TrialBalanceReportData
        {
            FromDate = from,
            ToDate = to,
            AsOfDate = to,
            Entries = rows,
            ClosingStockValue = stockValue,
            ClosingStockBasis = options.StockValueIncludeGst
                ? ClosingStockValuationService.GetBasisLabel(options.StockValueBasis) + " + GST"
                : ClosingStockValuationService.GetBasisLabel(options.StockValueBasis),
            TotalOpeningDebit = realRows.Sum(r => r.OpeningDebit),
            TotalOpeningCredit = realRows.Sum(r => r.OpeningCredit),
            TotalPeriodDebit = realRows.Sum(r => r.PeriodDebit),
            TotalPeriodCredit = realRows.Sum(r => r.PeriodCredit),
            TotalClosingDebit = realRows.Sum(r => r.ClosingDebit),
            TotalClosingCredit = realRows.Sum(r => r.ClosingCredit),
            ReconciliationIssueCount = snapshot.Diagnostics.Count
        };
        // Differences are debit minus credit; for example, closing debits of 10,000 and closing
        // credits of 9,950 give a ClosingDifference of 50.
        report.OpeningDifference = report.TotalOpeningDebit - report.TotalOpeningCredit;
        report.PeriodDifference = report.TotalPeriodDebit - report.TotalPeriodCredit;
        report.ClosingDifference = report.TotalClosingDebit - report.TotalClosingCredit;
        // The overall debit and credit totals reuse the closing columns rather than the opening or
        // period columns.
        report.TotalDebit = report.TotalClosingDebit;
        report.TotalCredit = report.TotalClosingCredit;
        return report;
    }

    /// <summary>
    /// The public entry point always values closing stock itself and always loads its own snapshot.
    /// </summary>
    public Task<ProfitLossReportData> GenerateTradingAccountAsync(ReportRunOptions options)
        => GenerateTradingAccountAsync(options, null, null);


    /// <summary>
    /// The override and snapshot parameters let the profit and loss account supply a stock value
    /// already computed and a snapshot already loaded, which avoids a second valuation and a second
    /// ledger load.
    /// </summary>
    private async Task<ProfitLossReportData> GenerateTradingAccountAsync(
        ReportRunOptions options, decimal? closingStockOverride, FinancialSnapshot? sourceSnapshot)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        var (from, to) = fy.ClampDateRange(options.Filter.FromDate, options.Filter.ToDate);
        var snapshot = sourceSnapshot ?? await LoadSnapshotAsync(options, from, to);

        // Trading rows hold only net period movements of Trading-statement accounts, placed on the
        // debit or the credit side by their sign.
        var rows = BuildPeriodStatementRows(snapshot, FinancialStatementType.TradingAccount, options, "Trading");
        // Financial-year opening balances of stock accounts are added as extra rows, because
        // period movements alone never include them.
        var openingStockRows = BuildFinancialYearOpeningStockRows(snapshot);
        rows.AddRange(openingStockRows);
        // The signed opening stock is debit rows minus credit rows; an opening credit row
        // therefore reduces the reported figure.
        var openingStock = openingStockRows.Sum(r => r.Side == DebitSide ? r.Amount : -r.Amount);

        var closingStock = 0m;
        if (options.IncludeClosingStock)
        {
            // The override is used when it has a value, including zero; the stock is valued at the
            // end date only when the override is null.
            closingStock = closingStockOverride
                ?? await GetStockValueAsync(to, options.StockValueBasis, options.StockValueIncludeGst);
            if (closingStock != 0m)
                rows.Add(SyntheticFinalRow("Closing Stock (Generated)", "STOCK-IN-HAND", CreditSide, closingStock, 900));
        }

        var debit = rows.Where(r => r.Side == DebitSide).Sum(r => r.Amount);
        // Despite its name, this variable holds credits minus debits, which is the gross result.
        // For example, debits of 80,000 and credits of 100,000 give 20,000, shown as Gross Profit
        // c/d on the debit side, so both sides total 100,000.
        var credit = rows.Where(r => r.Side == CreditSide).Sum(r => r.Amount) - debit;
        // Sort order 990 places the result row after ordinary rows, whose sort orders come from
        // numeric group codes or default to 5000 only when the code is not numeric.
        if (credit > 0) rows.Add(SyntheticFinalRow("Gross Profit c/d", "TRADING RESULT", DebitSide, credit, 990, true));
        else if (credit < 0) rows.Add(SyntheticFinalRow("Gross Loss c/d", "TRADING RESULT", CreditSide, Math.Abs(credit), 990, true));

        // The gross result is passed as the result amount, and BuildProfitLossResult copies it
        // into both NetProfitOrLoss and GrossProfitOrLoss.
        return BuildProfitLossResult("Trading Account", from, to, rows, credit, openingStock, closingStock,
            options.StockValueBasis, FinalAccountGroups(snapshot.Groups, FinancialStatementType.TradingAccount, options.AccountGroupIds));
    }

    public Task<ProfitLossReportData> GenerateProfitLossAsync(ReportRunOptions options)
        => GenerateProfitLossAsync(options, null, null);


    /// <summary>
    /// The net result is the profit and loss rows plus the gross result brought down from a trading
    /// account computed for the same dates.
    /// </summary>
    private async Task<ProfitLossReportData> GenerateProfitLossAsync(
        ReportRunOptions options, decimal? closingStockOverride, FinancialSnapshot? sourceSnapshot)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        var (from, to) = fy.ClampDateRange(options.Filter.FromDate, options.Filter.ToDate);
        var snapshot = sourceSnapshot ?? await LoadSnapshotAsync(options, from, to);
        var rows = BuildPeriodStatementRows(snapshot, FinancialStatementType.ProfitAndLoss, options, "Profit & Loss");

        // The trading account is calculated for the same period without group/account filters.
        var unfiltered = CreateUnfilteredOptions(options, from, to);
        // The loaded snapshot is handed on only when the caller had no group or party filter,
        // because only then does it already contain every account the trading account needs;
        // otherwise the trading account loads a fresh one.
        var trading = await GenerateTradingAccountAsync(
            unfiltered, closingStockOverride,
            IsUnfilteredAccountScope(options) ? snapshot : null);
        // The gross profit is brought down on the credit side at sort order 5, and a gross loss on
        // the debit side, which mirrors the c/d row in the trading account.
        if (trading.GrossProfitOrLoss > 0)
            rows.Add(SyntheticFinalRow("Gross Profit b/d", "TRADING RESULT", CreditSide, trading.GrossProfitOrLoss, 5));
        else if (trading.GrossProfitOrLoss < 0)
            rows.Add(SyntheticFinalRow("Gross Loss b/d", "TRADING RESULT", DebitSide, Math.Abs(trading.GrossProfitOrLoss), 5));

        var debit = rows.Where(r => r.Side == DebitSide).Sum(r => r.Amount);
        // This is credits minus debits again; for example, credits of 20,000 including the gross
        // profit and debits of 12,000 give a net profit of 8,000, placed on the debit side.
        var credit = rows.Where(r => r.Side == CreditSide).Sum(r => r.Amount) - debit;
        if (credit > 0) rows.Add(SyntheticFinalRow("Net Profit transferred to Capital A/c", "CURRENT PERIOD RESULT", DebitSide, credit, 995, true));
        else if (credit < 0) rows.Add(SyntheticFinalRow("Net Loss transferred to Capital A/c", "CURRENT PERIOD RESULT", CreditSide, Math.Abs(credit), 995, true));

        // Stock values come from the inner trading result, and its gross figure is passed
        // explicitly so it stays separate from the net result.
        return BuildProfitLossResult("Profit and Loss Account", from, to, rows, credit, trading.OpeningStockValue,
            trading.ClosingStockValue, options.StockValueBasis,
            FinalAccountGroups(snapshot.Groups, FinancialStatementType.ProfitAndLoss, options.AccountGroupIds),
            trading.GrossProfitOrLoss);
    }

    /// <summary>
    /// The balance sheet is always cumulative from the financial-year start to the clamped as-of
    /// date, so only the requested end date is used from the filter.
    /// </summary>
    public async Task<BalanceSheetReportData> GenerateBalanceSheetAsync(ReportRunOptions options)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        var to = options.Filter.ToDate.Date;
        // The as-of date is forced into the financial year; for example, a date after the year end
        // becomes the year-end date.
        if (to < fy.FyStartDate) to = fy.FyStartDate;
        if (to > fy.FyEndDate) to = fy.FyEndDate;
        var snapshot = await LoadSnapshotAsync(options, fy.FyStartDate, to);
        // Closing stock is generated as its own Balance Sheet row and therefore must not
        // also be included from the Stock-in-Hand ledger, which may hold opening stock.
        var stockGroupIds = options.IncludeClosingStock
            ? ExpandGroupAndDescendants(snapshot.Groups,
                snapshot.Groups.Values.Where(g => string.Equals(g.Code, "2100", StringComparison.OrdinalIgnoreCase)).Select(g => g.Id))
            : new HashSet<int>();
        // Positive (debit) closing balances are listed as assets and negative (credit) balances as
        // liabilities, each shown as its absolute amount.
        var rows = snapshot.Accounts
            .Where(a => a.Statement == FinancialStatementType.BalanceSheet
                && a.ClosingNet != 0m
                && !stockGroupIds.Contains(a.GroupId))
            .Select(a => new BalanceSheetEntry
            {
                AccountId = a.AccountId,
                AccountGroupId = a.GroupId,
                AccountCode = a.AccountCode,
                AccountName = a.AccountName,
                GroupName = a.GroupName,
                Side = a.ClosingNet > 0 ? AssetSide : LiabilitySide,
                Amount = Math.Abs(a.ClosingNet),
                SortOrder = a.GroupSortOrder
            })
            .ToList();

        var closingStock = 0m;
        if (options.IncludeClosingStock)
        {
            closingStock = await GetStockValueAsync(to, options.StockValueBasis, options.StockValueIncludeGst);
            if (closingStock != 0m)
            {
                // Generated stock is assigned to the group coded 2100 when it exists; otherwise it
                // gets group id 0 and a fixed fallback name.
                var stockGroup = snapshot.Groups.Values.FirstOrDefault(g => string.Equals(g.Code, "2100", StringComparison.OrdinalIgnoreCase));
                rows.Add(new BalanceSheetEntry
                {
                    AccountGroupId = stockGroup?.Id ?? 0,
                    AccountName = "Closing Stock (Generated)",
                    GroupName = stockGroup?.Name ?? "STOCK-IN-HAND",
                    Side = AssetSide,
                    Amount = closingStock,
                    IsSynthetic = true,
                    SortOrder = 800
                });
            }
        }

        // The profit and loss account is run from the financial-year start to the same as-of date,
        // without group or party filters.
        var unfilteredPL = CreateUnfilteredOptions(options, fy.FyStartDate, to);
        // The closing stock figure is passed down so the profit and loss account and the trading
        // account reuse it instead of valuing stock again; when stock is excluded, the value
        // passed is 0.
        var pl = await GenerateProfitLossAsync(unfilteredPL, closingStock, IsUnfilteredAccountScope(options) ? snapshot : null);
        // The current result is attached to the group coded 0100 when present; a profit is shown
        // under liabilities and a loss under assets, both at sort order 15.
        var capitalGroup = snapshot.Groups.Values.FirstOrDefault(g => string.Equals(g.Code, "0100", StringComparison.OrdinalIgnoreCase));
        if (pl.NetProfitOrLoss > 0)
            rows.Add(new BalanceSheetEntry { AccountGroupId = capitalGroup?.Id ?? 0, AccountName = "Current Period Profit", GroupName = capitalGroup?.Name ?? "CAPITAL / RESERVES & SURPLUS", Side = LiabilitySide, Amount = pl.NetProfitOrLoss, IsSynthetic = true, SortOrder = 15 });
        else if (pl.NetProfitOrLoss < 0)
            rows.Add(new BalanceSheetEntry { AccountGroupId = capitalGroup?.Id ?? 0, AccountName = "Current Period Loss", GroupName = capitalGroup?.Name ?? "CAPITAL / RESERVES & SURPLUS", Side = AssetSide, Amount = Math.Abs(pl.NetProfitOrLoss), IsSynthetic = true, SortOrder = 15 });

        var assets = rows.Where(r => r.Side == AssetSide).Sum(r => r.Amount);
        var liabilities = rows.Where(r => r.Side == LiabilitySide).Sum(r => r.Amount);
        // Any remaining imbalance is added to the smaller side as a suspense row. For example,
        // assets of 105,000 and liabilities of 100,000 add 5,000 to the liabilities side, so the
        // two totals match.
        var diff = assets - liabilities;
        if (diff > 0)
            rows.Add(new BalanceSheetEntry { AccountName = "Difference in Balance Sheet / Suspense", GroupName = "RECONCILIATION", Side = LiabilitySide, Amount = diff, IsSynthetic = true, IsTotal = true, SortOrder = 999 });
        else if (diff < 0)
            rows.Add(new BalanceSheetEntry { AccountName = "Difference in Balance Sheet / Suspense", GroupName = "RECONCILIATION", Side = AssetSide, Amount = Math.Abs(diff), IsSynthetic = true, IsTotal = true, SortOrder = 999 });

        // Each side is ordered by sort order, then group name, then account name; Difference is
        // always reported as a non-negative amount.
        var report = new BalanceSheetReportData
        {
            AsOfDate = to,
            Assets = rows.Where(r => r.Side == AssetSide).OrderBy(r => r.SortOrder).ThenBy(r => r.GroupName).ThenBy(r => r.AccountName).ToList(),
            Liabilities = rows.Where(r => r.Side == LiabilitySide).OrderBy(r => r.SortOrder).ThenBy(r => r.GroupName).ThenBy(r => r.AccountName).ToList(),
            ClosingStockValue = closingStock,
            CurrentProfitOrLoss = pl.NetProfitOrLoss,
            Difference = Math.Abs(diff),
            ClosingStockBasis = options.StockValueIncludeGst
                ? ClosingStockValuationService.GetBasisLabel(options.StockValueBasis) + " + GST"
                : ClosingStockValuationService.GetBasisLabel(options.StockValueBasis),
            Groups = FinalAccountGroups(snapshot.Groups, FinancialStatementType.BalanceSheet, options.AccountGroupIds)
        };
        // The totals are taken after the suspense row is added, so the two sides are equal.
        report.TotalAssets = report.Assets.Sum(r => r.Amount);
        report.TotalLiabilities = report.Liabilities.Sum(r => r.Amount);
        return report;
    }

    /// <summary>
    /// The whole snapshot load is retried as one unit, so a retry reopens both contexts and reruns
    /// every query.
    /// </summary>
    private Task<FinancialSnapshot> LoadSnapshotAsync(ReportRunOptions options, DateTime from, DateTime to)
        => RetryConflictedReadAsync(() => LoadSnapshotCoreAsync(options, from, to));

    /// <summary>
    /// The group and party master data comes from the master context, and the openings and postings
    /// come from the active-year context. Only non-stock-only openings are read.
    /// </summary>
    private async Task<FinancialSnapshot> LoadSnapshotCoreAsync(ReportRunOptions options, DateTime from, DateTime to)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        using var masterContext = _databaseManager.GetMasterContext();
        using var yearContext = _databaseManager.GetActiveYearContext();
        // The groups are keyed by id so that accounts, descendants and ancestors can be looked up
        // directly.
        var groups = (await masterContext.LedgerAccountGroups.AsNoTracking().ToListAsync())
            .ToDictionary(g => g.Id, g => new GroupInfo(
                g.Id, g.Code, g.Name, g.ParentGroupId,
                g.Nature, g.FinancialStatement, g.PrintMode));
        // A null here means no group filter; a selected group also selects all of its descendant
        // groups.
        var selectedGroupIds = options.AccountGroupIds.Count > 0
            ? ExpandGroupAndDescendants(groups, options.AccountGroupIds)
            : null;
        var selectedPartyIds = ResolveSelectedPartyIds(options);
        var partyQuery = masterContext.Parties.AsNoTracking().AsQueryable();
        if (options.ActiveOnly) partyQuery = partyQuery.Where(p => p.IsActive);
        if (selectedPartyIds.Count > 0) partyQuery = partyQuery.Where(p => selectedPartyIds.Contains(p.Id));
        // When a group filter is set, parties without a ledger group are excluded.
        if (selectedGroupIds is not null)
            partyQuery = partyQuery.Where(p => p.LedgerAccountGroupId.HasValue
                && selectedGroupIds.Contains(p.LedgerAccountGroupId.Value));
        var parties = await partyQuery
            .Select(p => new { p.Id, p.Code, p.Name, p.LedgerAccountGroupId })
            .ToListAsync();
        var partyIds = parties.Select(p => p.Id).ToList();

        var openings = await yearContext.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.FinancialYearId == fy.FinancialYearId && !o.IsStockOnly
                && partyIds.Contains(o.PartyId)).ToListAsync();

        // The end bound is the start of the following day, so postings with a time component on
        // the end date are still included.
        var toExclusive = to.Date.AddDays(1);
        // Postings are read from the financial-year start rather than from the report start, so
        // that movements before the report start can be turned into an opening figure.
        var postingsList = await yearContext.LedgerPostings.AsNoTracking()
            .Where(p => p.PostingDate >= fy.FyStartDate && p.PostingDate < toExclusive
                && p.PartyId.HasValue && partyIds.Contains(p.PartyId.Value)).ToListAsync();
        // Closing-stock stock-only postings are not an accounting ledger and must
        // never contaminate Trading/P&L purchases (which are debits = receipt value).
        postingsList = StockOnlySeriesHelper.ExcludeFromAccounts(postingsList, yearContext);
        // This second, unfiltered read of all parties, openings and report-period postings is used
        // only for the diagnostics, so every ledger is checked whatever filters are active.
        var allPartyIds = (await masterContext.Parties.AsNoTracking().Select(p => p.Id).ToListAsync()).ToHashSet();
        var openingsAll = await yearContext.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.FinancialYearId == fy.FinancialYearId && !o.IsStockOnly).ToListAsync();
        var postingsAll = await yearContext.LedgerPostings.AsNoTracking()
            .Where(p => p.PostingDate >= from && p.PostingDate < toExclusive).ToListAsync();
        postingsAll = StockOnlySeriesHelper.ExcludeFromAccounts(postingsAll, yearContext);
        // Openings are summed per party as signed amounts, with debit positive and credit
        // negative.
        var openingSums = openings.GroupBy(o => o.PartyId).ToDictionary(g => g.Key, g => g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount));
        // PartyId is non-null here because the query above kept only postings that have a party.
        var postingsByParty = postingsList.GroupBy(p => p.PartyId!.Value).ToDictionary(g => g.Key, g => g.ToList());

        var accounts = new List<AccountSnapshot>();
        foreach (var p in parties)
        {
            // Parties without postings get an empty list, so all of their movement figures are
            // zero.
            postingsByParty.TryGetValue(p.Id, out var pp);
            pp ??= [];
            // For example, a financial-year opening of 1,000 Dr, earlier postings netting 200 Dr,
            // and a period debit of 500 and credit of 300 give OpeningNet 1,200 and ClosingNet
            // 1,400.
            var opening = pp.Where(x => x.PostingDate < from).Sum(x => x.DebitAmount - x.CreditAmount);
            var debit = pp.Where(x => x.PostingDate >= from && x.PostingDate < toExclusive).Sum(x => x.DebitAmount);
            var credit = pp.Where(x => x.PostingDate >= from && x.PostingDate < toExclusive).Sum(x => x.CreditAmount);
            var groupId = p.LedgerAccountGroupId ?? 0;
            // A party whose group is missing is treated as an UNCLASSIFIED balance-sheet asset
            // with detail printing, and a diagnostic row is added for it below.
            groups.TryGetValue(groupId, out var g);
            accounts.Add(new AccountSnapshot
            {
                AccountId = p.Id,
                AccountCode = p.Code,
                AccountName = p.Name,
                GroupId = groupId,
                GroupCode = g?.Code ?? string.Empty,
                GroupName = g?.Name ?? "UNCLASSIFIED",
                GroupSortOrder = ParseSortOrder(g?.Code),
                Nature = g?.Nature ?? AccountNature.Asset,
                Statement = g?.Statement ?? FinancialStatementType.BalanceSheet,
                PrintMode = g?.PrintMode ?? AccountGroupPrintMode.Detail,
                FinancialYearOpeningNet = openingSums.GetValueOrDefault(p.Id),
                OpeningNet = openingSums.GetValueOrDefault(p.Id) + opening,
                PeriodDebit = debit,
                PeriodCredit = credit,
                ClosingNet = openingSums.GetValueOrDefault(p.Id) + opening + debit - credit
            });
        }

        // Accounts with a group id of 0 or less, or one absent from the group list, each get an
        // extra diagnostic.
        var diagnostics = BuildTrialDiagnostics(options, openingsAll, postingsAll, allPartyIds);
        diagnostics.AddRange(accounts
            .Where(a => a.GroupId <= 0 || !groups.ContainsKey(a.GroupId))
            .Select(a => new TrialDiagnostic($"Account head missing: {a.AccountName}", string.Empty, string.Empty, 0,
                "The ledger account has no valid Account Head, so Trading/P&L/Balance Sheet classification is unreliable.",
                "Assign the correct Indian account head in Account Master, then regenerate the final accounts.", a.AccountId)));
        return new FinancialSnapshot(accounts, groups, diagnostics);
    }

    /// <summary>
    /// The stock value is the sum of StockValue across all valuation rows as at the given date, and
    /// that read is retried in the same way as the ledger load.
    /// </summary>
    private Task<decimal> GetStockValueAsync(DateTime date, ReportValuationBasis basis, bool includeGst = false)
        => RetryConflictedReadAsync(async () =>
        {
            var rows = await _stockValuation.GetRowsAsync(date, basis, includeGst: includeGst);
            return rows.Sum(r => r.StockValue);
        });

    /// <summary>
    /// At most four attempts are made. The waits are 250 ms after the first failure, 1,000 ms after
    /// the second and 2,250 ms after the third; a fourth retryable failure, or any other exception,
    /// propagates to the caller.
    /// </summary>
    private static async Task<T> RetryConflictedReadAsync<T>(Func<Task<T>> read)
    {
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await read();
            }
            catch (Exception ex) when (attempt < 4 && IsRetryableReadConflict(ex))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt * attempt));
            }
        }
    }

    /// <summary>
    /// The whole inner-exception chain is searched, because the PostgreSQL error may be wrapped by
    /// other exceptions.
    /// </summary>
    private static bool IsRetryableReadConflict(Exception exception)
    {
        for (Exception? ex = exception; ex is not null; ex = ex.InnerException)
        {
            // These are the PostgreSQL SQLSTATE codes for a detected deadlock and a serialization
            // failure.
            if (ex is Npgsql.PostgresException { SqlState: "40P01" or "40001" })
                return true;
        }
        return false;
    }

    /// <summary>
    /// An account counts as opening stock when its code is STK-002, or when it belongs to group
    /// 2100 and its name contains "Opening Stock"; only the financial-year opening is used, never
    /// movements within the year.
    /// </summary>
    private static List<ProfitLossEntry> BuildFinancialYearOpeningStockRows(FinancialSnapshot snapshot)
        => snapshot.Accounts
            .Where(a => a.FinancialYearOpeningNet != 0m
                && (string.Equals(a.AccountCode, "STK-002", StringComparison.OrdinalIgnoreCase)
                    || (string.Equals(a.GroupCode, "2100", StringComparison.OrdinalIgnoreCase)
                        && a.AccountName.Contains("Opening Stock", StringComparison.OrdinalIgnoreCase))))
            .Select(a => new ProfitLossEntry
            {
                AccountId = a.AccountId,
                AccountGroupId = a.GroupId,
                AccountCode = a.AccountCode,
                AccountName = a.AccountName + " (FY Opening)",
                GroupName = a.GroupName,
                Side = a.FinancialYearOpeningNet > 0 ? DebitSide : CreditSide,
                Section = "Trading",
                Amount = Math.Abs(a.FinancialYearOpeningNet),
                SortOrder = 5
            })
            .ToList();


    /// <summary>
    /// The signed opening and closing nets are split into debit and credit columns, so each row
    /// fills at most one column of each pair.
    /// </summary>
    private static TrialBalanceEntry ToTrialBalanceEntry(AccountSnapshot account) => new()
    {
        AccountId = account.AccountId,
        AccountGroupId = account.GroupId,
        AccountName = account.AccountName,
        GroupName = account.GroupName,
        OpeningDebit = account.OpeningNet > 0 ? account.OpeningNet : 0m,
        OpeningCredit = account.OpeningNet < 0 ? Math.Abs(account.OpeningNet) : 0m,
        PeriodDebit = account.PeriodDebit,
        PeriodCredit = account.PeriodCredit,
        ClosingDebit = account.ClosingNet > 0 ? account.ClosingNet : 0m,
        ClosingCredit = account.ClosingNet < 0 ? Math.Abs(account.ClosingNet) : 0m,
        DebitBalance = account.ClosingNet > 0 ? account.ClosingNet : 0m,
        CreditBalance = account.ClosingNet < 0 ? Math.Abs(account.ClosingNet) : 0m
    };

    /// <summary>
    /// Diagnostic rows carry no amounts, and they keep the voucher identifiers so a row can be
    /// traced back to its source voucher.
    /// </summary>
    private static TrialBalanceEntry ToTrialDiagnosticRow(TrialDiagnostic diagnostic) => new()
    {
        AccountName = diagnostic.Title,
        GroupName = "RECONCILIATION",
        IsSynthetic = true,
        IsDiagnostic = true,
        VoucherType = diagnostic.VoucherType,
        VoucherNo = diagnostic.VoucherNo,
        VoucherId = diagnostic.VoucherId,
        AccountId = diagnostic.AccountId,
        DiagnosticMessage = $"{diagnostic.Detail} Rectify: {diagnostic.Rectification}"
    };

    /// <summary>
    /// The openings and postings passed in are unfiltered, so these checks report the whole ledger
    /// rather than only the filtered view.
    /// </summary>
    private static List<TrialDiagnostic> BuildTrialDiagnostics(
        ReportRunOptions options, IReadOnlyCollection<LedgerOpeningBalance> openings,
        IReadOnlyCollection<LedgerPosting> periodPostings, IReadOnlySet<int> validPartyIds)
    {
        var diagnostics = new List<TrialDiagnostic>();
        var openDebit = openings.Where(o => o.IsDebit).Sum(o => o.OpeningAmount);
        var openCredit = openings.Where(o => !o.IsDebit).Sum(o => o.OpeningAmount);
        // A tolerance of 0.005 ignores differences smaller than half a paisa or cent.
        if (Math.Abs(openDebit - openCredit) > 0.005m)
            diagnostics.Add(new TrialDiagnostic("Opening balances do not tally", string.Empty, string.Empty, 0,
                $"Opening Dr {openDebit:N2}, Cr {openCredit:N2}, difference {Math.Abs(openDebit - openCredit):N2}.",
                "Correct the FY opening debit/credit balances in Account Opening; do not create a current-period voucher merely to hide an opening difference."));

        // An opening that points to a party absent from the master list produces one diagnostic
        // per missing party id.
        foreach (var orphan in openings.Where(o => !validPartyIds.Contains(o.PartyId)).GroupBy(o => o.PartyId))
            diagnostics.Add(new TrialDiagnostic($"Opening references missing ledger #{orphan.Key}", string.Empty, string.Empty, 0,
                $"{orphan.Count()} FY opening row(s), net {orphan.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount):N2}, reference an account that is absent from Account Master.",
                "Restore/map the missing ledger account or transfer the opening to the correct account, then remove the orphan opening row."));

        // Postings are grouped into vouchers by date, type, id and number. A voucher is reported
        // when its debits and credits differ by more than the tolerance, or when any of its lines
        // lacks a valid party.
        foreach (var voucher in periodPostings.GroupBy(p => new { p.PostingDate.Date, p.VoucherType, p.VoucherId, p.VoucherNo }))
        {
            var debit = voucher.Sum(p => p.DebitAmount);
            var credit = voucher.Sum(p => p.CreditAmount);
            var orphanLines = voucher.Count(p => !p.PartyId.HasValue || !validPartyIds.Contains(p.PartyId.Value));
            if (Math.Abs(debit - credit) > 0.005m || orphanLines > 0)
            {
                var cause = Math.Abs(debit - credit) > 0.005m ? $"Voucher Dr {debit:N2}, Cr {credit:N2}, difference {Math.Abs(debit - credit):N2}." : "Voucher totals balance.";
                if (orphanLines > 0) cause += $" {orphanLines} posting line(s) have no valid ledger account.";
                diagnostics.Add(new TrialDiagnostic($"{voucher.Key.Date:dd-MM-yyyy} {voucher.Key.VoucherType} {voucher.Key.VoucherNo}",
                    voucher.Key.VoucherType, voucher.Key.VoucherNo, voucher.Key.VoucherId, cause,
                    "Double-click this row, verify every debit has an equal credit, assign valid account heads, then re-save/repost the source voucher."));
            }
        }

        // When any filter is active, a note is added that the filtered totals may not balance even
        // though the ledger does.
        if (options.ActiveOnly || options.AccountGroupIds.Count > 0 || ResolveSelectedPartyIds(options).Count > 0)
            diagnostics.Add(new TrialDiagnostic("Filtered trial balance scope", string.Empty, string.Empty, 0,
                "Account, account-head, or active-only filters can exclude the opposite side of an otherwise balanced voucher.",
                "Clear these filters to perform the statutory full-ledger tally; use the filtered result only for analysis."));

        return diagnostics;
    }

    /// <summary>
    /// The debit row for the stock and the matching credit adjustment are equal. For example, stock
    /// of 50,000 adds 50,000 to both the closing debit and the closing credit totals, so the
    /// balance is not changed.
    /// </summary>
    private static void AddTrialBalanceStockAdjustment(ICollection<TrialBalanceEntry> rows,
        IReadOnlyDictionary<int, GroupInfo> groups, decimal value)
    {
        var group = groups.Values.FirstOrDefault(g => string.Equals(g.Code, "2100", StringComparison.OrdinalIgnoreCase));
        rows.Add(new TrialBalanceEntry { AccountGroupId = group?.Id ?? 0, AccountName = "Closing Stock (Generated)", GroupName = group?.Name ?? "STOCK-IN-HAND", PeriodDebit = value, ClosingDebit = value, DebitBalance = value, IsSynthetic = true });
        rows.Add(new TrialBalanceEntry { AccountName = "Closing Stock Adjustment (Trading A/c)", GroupName = "TRADING ACCOUNT ADJUSTMENT", PeriodCredit = value, ClosingCredit = value, CreditBalance = value, IsSynthetic = true });
    }

    /// <summary>
    /// Rows are grouped by group id and name, so generated rows with group 0 but different group
    /// names stay separate. A summary row counts as synthetic only when every row in it is
    /// synthetic.
    /// </summary>
    private static List<TrialBalanceEntry> SummarizeTrialBalance(IEnumerable<TrialBalanceEntry> rows)
        => rows
            .GroupBy(r => new { r.AccountGroupId, r.GroupName })
            .Select(g => new TrialBalanceEntry
            {
                AccountGroupId = g.Key.AccountGroupId,
                AccountName = g.Key.GroupName,
                GroupName = g.Key.GroupName,
                OpeningDebit = g.Sum(r => r.OpeningDebit),
                OpeningCredit = g.Sum(r => r.OpeningCredit),
                PeriodDebit = g.Sum(r => r.PeriodDebit),
                PeriodCredit = g.Sum(r => r.PeriodCredit),
                ClosingDebit = g.Sum(r => r.ClosingDebit),
                ClosingCredit = g.Sum(r => r.ClosingCredit),
                DebitBalance = g.Sum(r => r.DebitBalance),
                CreditBalance = g.Sum(r => r.CreditBalance),
                IsSynthetic = g.All(r => r.IsSynthetic),
                IsGroupSummary = true
            })
            .OrderBy(r => r.GroupName)
            .ToList();

    /// <summary>
    /// Only real account rows in groups whose print mode is Summary are collapsed; synthetic and
    /// diagnostic rows always pass through unchanged, and the output is sorted by group and then
    /// account name.
    /// </summary>
    private static List<TrialBalanceEntry> ApplyTrialBalancePrintModes(List<TrialBalanceEntry> rows,
        IReadOnlyDictionary<int, GroupInfo> groups)
    {
        var summaryGroupIds = groups.Values.Where(g => g.PrintMode == AccountGroupPrintMode.Summary)
            .Select(g => g.Id).ToHashSet();
        var output = rows.Where(r => r.IsSynthetic || r.IsDiagnostic || !summaryGroupIds.Contains(r.AccountGroupId)).ToList();
        var summarized = SummarizeTrialBalance(rows.Where(r => !r.IsSynthetic && !r.IsDiagnostic && summaryGroupIds.Contains(r.AccountGroupId)));
        output.AddRange(summarized);
        return output
            .OrderBy(r => r.GroupName)
            .ThenBy(r => r.AccountName)
            .ToList();
    }

    /// <summary>
    /// Accounts whose period debits equal their period credits are omitted, and the rest show only
    /// their net movement.
    /// </summary>
    private static List<ProfitLossEntry> BuildPeriodStatementRows(FinancialSnapshot snapshot,
        FinancialStatementType statement, ReportRunOptions options, string section)
        => snapshot.Accounts
            .Where(a => a.Statement == statement && a.PeriodDebit != a.PeriodCredit)
            .Select(a => new ProfitLossEntry
            {
                AccountId = a.AccountId,
                AccountGroupId = a.GroupId,
                AccountCode = a.AccountCode,
                AccountName = a.AccountName,
                GroupName = a.GroupName,
                Side = (a.PeriodDebit - a.PeriodCredit) > 0 ? DebitSide : CreditSide,
                Section = section,
                Amount = Math.Abs(a.PeriodDebit - a.PeriodCredit),
                SortOrder = a.GroupSortOrder
            })
            .ToList();

    /// <summary>
    /// The groups are filtered to one statement. When groups are selected, their descendants and
    /// every ancestor are included too, so subtotals keep their parent chain.
    /// </summary>
    private static List<FinalAccountGroup> FinalAccountGroups(IReadOnlyDictionary<int, GroupInfo> groups,
        FinancialStatementType statement, IReadOnlyCollection<int> selectedIds)
    {
        HashSet<int>? included = null;
        if (selectedIds.Count > 0)
        {
            included = ExpandGroupAndDescendants(groups, selectedIds);
            // Include selected child/parent context so subtotals are not orphaned.
            foreach (var id in included.ToList())
            {
                var current = id;
                var visited = new HashSet<int>();
                // The visited set stops the walk if the parent links ever form a loop.
                while (groups.TryGetValue(current, out var group) && group.ParentId is { } parent
                    && visited.Add(parent))
                {
                    included.Add(parent);
                    current = parent;
                }
            }
        }
        return groups.Values.Where(g => g.Statement == statement && (included is null || included.Contains(g.Id)))
            .Select(g => new FinalAccountGroup
            {
                Id = g.Id,
                ParentId = g.ParentId,
                Name = g.Name,
                Side = g.Nature == AccountNature.Expense ? DebitSide :
                       g.Nature == AccountNature.Income ? CreditSide :
                       g.Nature == AccountNature.Asset ? AssetSide : LiabilitySide,
                SortOrder = ParseSortOrder(g.Code)
            })
            .ToList();
    }

    private static List<ProfitLossEntry> SummarizeFinalRows(IEnumerable<ProfitLossEntry> rows)
        => rows.GroupBy(r => new { r.AccountGroupId, r.GroupName, r.Side, r.Section })
            .Select(g => new ProfitLossEntry
            {
                AccountGroupId = g.Key.AccountGroupId,
                AccountName = g.Key.GroupName,
                GroupName = g.Key.GroupName,
                Side = g.Key.Side,
                Section = g.Key.Section,
                Amount = g.Sum(r => r.Amount),
                SortOrder = g.Min(r => r.SortOrder),
                IsGroupSummary = true
            })
            .ToList();

    private static List<BalanceSheetEntry> ApplyBalanceSheetFormat(List<BalanceSheetEntry> raw,
        IReadOnlyDictionary<int, GroupInfo> groups, ReportDetailMode mode)
    {
        var summaryGroupIds = mode == ReportDetailMode.Summary
            ? raw.Select(r => r.AccountGroupId).ToHashSet()
            : groups.Values.Where(g => g.PrintMode == AccountGroupPrintMode.Summary).Select(g => g.Id).ToHashSet();
        var output = raw.Where(r => !summaryGroupIds.Contains(r.AccountGroupId)).ToList();
        output.AddRange(raw.Where(r => summaryGroupIds.Contains(r.AccountGroupId))
            .GroupBy(r => new { r.AccountGroupId, r.GroupName, r.Side })
            .Select(g => new BalanceSheetEntry
            {
                AccountGroupId = g.Key.AccountGroupId,
                AccountName = g.Key.GroupName,
                GroupName = g.Key.GroupName,
                Side = g.Key.Side,
                Amount = g.Sum(r => r.Amount),
                SortOrder = g.Min(r => r.SortOrder),
                IsGroupSummary = true
            }));
        return output;
    }

    private static ProfitLossReportData BuildProfitLossResult(string title, DateTime from, DateTime to, IEnumerable<ProfitLossEntry> source,
        decimal resultAmount, decimal openingStock, decimal closingStock, ReportValuationBasis basis, List<FinalAccountGroup> groups,
        decimal? grossProfit = null)
    {
        // Debit rows become expenses and credit rows become income, each ordered by sort order,
        // group name and account name.
        var rows = source.ToList();
        var expenses = rows.Where(r => r.Side == DebitSide).OrderBy(r => r.SortOrder).ThenBy(r => r.GroupName).ThenBy(r => r.AccountName).ToList();
        var income = rows.Where(r => r.Side == CreditSide).OrderBy(r => r.SortOrder).ThenBy(r => r.GroupName).ThenBy(r => r.AccountName).ToList();
        return new ProfitLossReportData
        {
            Title = title,
            FromDate = from,
            ToDate = to,
            ExpenseEntries = expenses,
            IncomeEntries = income,
            TotalExpenses = expenses.Sum(r => r.Amount),
            TotalIncome = income.Sum(r => r.Amount),
            NetProfitOrLoss = resultAmount,
            GrossProfitOrLoss = grossProfit ?? resultAmount,
            OpeningStockValue = openingStock,
            ClosingStockValue = closingStock,
            ClosingStockBasis = ClosingStockValuationService.GetBasisLabel(basis),
            Groups = groups
        };
    }

    /// <summary>
    /// The group name doubles as the section, which keeps generated rows in their own section.
    /// </summary>
    private static ProfitLossEntry SyntheticFinalRow(string name, string group, string side, decimal amount, int order, bool isTotal = false)
        => new ProfitLossEntry
        {
            AccountName = name,
            GroupName = group,
            Side = side,
            Section = group,
            Amount = amount,
            IsSynthetic = true,
            IsTotal = isTotal,
            SortOrder = order
        };

    /// <summary>
    /// Group and party selections are left out on purpose; the report key, detail mode, active-only
    /// flag and stock settings are kept.
    /// </summary>
    private static ReportRunOptions CreateUnfilteredOptions(ReportRunOptions source, DateTime from, DateTime to)
        => new()
        {
            ReportKey = source.ReportKey,
            Filter = new ReportFilter { FromDate = from, ToDate = to },
            DetailMode = source.DetailMode,
            ActiveOnly = source.ActiveOnly,
            IncludeClosingStock = source.IncludeClosingStock,
            StockValueBasis = source.StockValueBasis,
            StockValueIncludeGst = source.StockValueIncludeGst
        };

    /// <summary>
    /// Party ids are merged from three places, ids of zero or less are dropped, and duplicates are
    /// removed.
    /// </summary>
    private static List<int> ResolveSelectedPartyIds(ReportRunOptions options)
    {
        var ids = new List<int>();
        ids.AddRange(options.PartyIds);
        ids.AddRange(options.Filter.PartyIds);
        if (options.Filter.PartyId is > 0) ids.Add(options.Filter.PartyId.Value);
        return ids.Where(id => id > 0).Distinct().ToList();
    }

    /// <summary>
    /// The active-only flag is not checked here, because the filter-free options that go with this
    /// test keep that flag anyway.
    /// </summary>
    private static bool IsUnfilteredAccountScope(ReportRunOptions options)
        => options.AccountGroupIds.Count == 0 && ResolveSelectedPartyIds(options).Count == 0;

    /// <summary>
    /// The set is re-scanned until no new child is added, so descendants at any depth are found; it
    /// only grows, so the loop always ends. For example, selecting 10, where 11 has parent 10 and
    /// 12 has parent 11, yields {10, 11, 12}.
    /// </summary>
    private static HashSet<int> ExpandGroupAndDescendants(IReadOnlyDictionary<int, GroupInfo> groups,
        IEnumerable<int> selectedIds)
    {
        var result = selectedIds.Where(id => id > 0).ToHashSet();
        bool changed;
        do
        {
            changed = false;
            foreach (var group in groups.Values.Where(g => g.ParentId.HasValue && result.Contains(g.ParentId.Value)))
                if (result.Add(group.Id)) changed = true;
        } while (changed);
        return result;
    }

    private static bool HasAnyBalance(AccountSnapshot account) => account.OpeningNet != 0m || account.PeriodDebit != 0m || account.PeriodCredit != 0m || account.ClosingNet != 0m;
    /// <summary>
    /// Numeric group codes become sort orders; null or non-numeric codes sort at 5000.
    /// </summary>
    private static int ParseSortOrder(string? code) => int.TryParse(code, out var value) ? value : 5000;

    private sealed record GroupInfo(int Id, string Code, string Name, int? ParentId,
        AccountNature Nature, FinancialStatementType Statement, AccountGroupPrintMode PrintMode);

    /// <summary>
    /// Accounts, groups and diagnostics from one load, shared between chained reports so they all
    /// use the same figures.
    /// </summary>
    private sealed record FinancialSnapshot(List<AccountSnapshot> Accounts, Dictionary<int, GroupInfo> Groups,
        List<TrialDiagnostic> Diagnostics);

    private sealed record TrialDiagnostic(
        string Title,
        string VoucherType,
        string VoucherNo,
        int VoucherId,
        string Detail,
        string Rectification,
        int AccountId = 0);

    /// <summary>
    /// Signed balances for one ledger account, with debit positive. FinancialYearOpeningNet holds
    /// only the entered opening balances, while OpeningNet also adds postings made between the
    /// financial-year start and the report start.
    /// </summary>
    private sealed class AccountSnapshot
    {
        public int AccountId { get; init; }
        public string AccountCode { get; init; } = string.Empty;
        public string AccountName { get; init; } = string.Empty;
        public int GroupId { get; init; }
        public string GroupCode { get; init; } = string.Empty;
        public string GroupName { get; init; } = string.Empty;
        public int GroupSortOrder { get; init; }
        public AccountNature Nature { get; init; }
        public FinancialStatementType Statement { get; init; }
        public AccountGroupPrintMode PrintMode { get; init; }
        public decimal FinancialYearOpeningNet { get; init; }
        public decimal OpeningNet { get; init; }
        public decimal PeriodDebit { get; init; }
        public decimal PeriodCredit { get; init; }
        public decimal ClosingNet { get; init; }
    }
}
