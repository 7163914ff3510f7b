/*
 * Builds the ledger and day book reports directly from the active year's ledger postings. Trial
 * balance, trading, profit and loss and balance sheet requests go to a
 * FinancialStatementReportService created per call, with default options filled in for the
 * date-only forms. Ledger and day book runs first resolve the financial year scope and clamp the
 * dates. They then read postings from the year context and party names from the master context,
 * and run the settlement filter and then stock-only exclusion before totalling. The ledger also
 * builds an opening balance, carries a signed running balance and may add an interest note.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    /// <summary>
    /// Every dependency is required: the constructor throws on a null for any of them, so later
    /// members use these fields without checks.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    private readonly IReportQueryService _reportQueryService;
    private readonly IFirmContextService _firmContextService;
    private readonly ISystemLedgerAccountService _systemLedgerAccounts;
    private readonly IGSTEngine _gstEngine;

    public ReportEngine(
        IDatabaseManager databaseManager,
        IReportQueryService reportQueryService,
        IFirmContextService firmContextService,
        ISystemLedgerAccountService systemLedgerAccounts,
        IGSTEngine gstEngine)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _reportQueryService = reportQueryService ?? throw new ArgumentNullException(nameof(reportQueryService));
        _firmContextService = firmContextService ?? throw new ArgumentNullException(nameof(firmContextService));
        _systemLedgerAccounts = systemLedgerAccounts ?? throw new ArgumentNullException(nameof(systemLedgerAccounts));
        _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
    }

    /// <summary>
    /// Each call asks the database manager afresh; the report methods fetch the year context once
    /// and reuse it across their queries and filters.
    /// </summary>
    private YearDbContext GetYearCtx() => _databaseManager.GetActiveYearContext();
    private MasterDbContext GetMasterCtx() => _databaseManager.GetMasterContext();

    /// <summary>
    /// Narrows a sales query by the series choice, passing the stock-only sales series ids loaded
    /// from the given year; the purchase variant below does the same with the purchase series ids.
    /// </summary>
    private static IQueryable<SalesInvoice> ApplyStockOnlySales(
        YearDbContext year,
        IQueryable<SalesInvoice> query,
        SeriesDocumentChoice choice)
    {
        var lookup = StockOnlySeriesHelper.Load(year);
        return SeriesDocumentChoice.Apply(query, si => si.DocumentSeriesId, lookup.StockOnlySalesSeriesIds, choice);
    }

    private static IQueryable<PurchaseInvoice> ApplyStockOnlyPurchases(
        YearDbContext year,
        IQueryable<PurchaseInvoice> query,
        SeriesDocumentChoice choice)
    {
        var lookup = StockOnlySeriesHelper.Load(year);
        return SeriesDocumentChoice.Apply(query, pi => pi.DocumentSeriesId, lookup.StockOnlyPurchaseSeriesIds, choice);
    }

    /// <summary>
    /// Picks opening bills by the stock-only flag on their opening balance rather than by series
    /// id. All keeps everything and StockOnly keeps only stock-only balances. OneSeries with an id
    /// keeps stock-only bills when that series is among the non-accounting ids, and accounting
    /// bills otherwise. Any other scope, including OneSeries with no id, keeps only accounting
    /// bills.
    /// </summary>
    private static IQueryable<LedgerOpeningBill> FilterOpeningBills(
        IQueryable<LedgerOpeningBill> query,
        SeriesDocumentChoice choice,
        YearDbContext year)
    {
        if (choice.Scope == DocumentSeriesScope.All)
            return query;
        if (choice.Scope == DocumentSeriesScope.StockOnly)
            return query.Where(b => b.LedgerOpeningBalance.IsStockOnly);
        if (choice.Scope == DocumentSeriesScope.OneSeries && choice.SeriesId is { } sid)
        {
            var lookup = StockOnlySeriesHelper.Load(year);
            var stock = lookup.NonAccountingSeriesIds.Contains(sid);
            return query.Where(b => b.LedgerOpeningBalance.IsStockOnly == stock);
        }

        return query.Where(b => !b.LedgerOpeningBalance.IsStockOnly);
    }

    /// <summary>
    /// Materialises the filtered sequence so callers can assign it back to their List variables.
    /// </summary>
    private static List<LedgerPosting> ApplySettlementPostings(
        YearDbContext year,
        IEnumerable<LedgerPosting> postings,
        bool includeSettlement)
        => StockOnlySeriesHelper.FilterSettlementPostings(postings, year, includeSettlement).ToList();

    /// <summary>
    /// Short form that always leaves stock settlement vouchers out.
    /// </summary>
    public Task<LedgerReportData> GenerateLedger(int accountId, DateTime fromDate, DateTime toDate)
        => GenerateLedger(accountId, fromDate, toDate, includeStockSettlementVouchers: false);

    public async Task<LedgerReportData> GenerateLedger(
        int accountId,
        DateTime fromDate,
        DateTime toDate,
        bool includeStockSettlementVouchers)
    {
        // The requested range passes through the year scope's ClampDateRange before any query, and
        // the clamped values are what the report shows as FromDate and ToDate.
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        (fromDate, toDate) = fy.ClampDateRange(fromDate, toDate);
        // Both upper bounds are exclusive next-day values, so a posting stamped at any time on
        // toDate or on the year's last day is still in range; the year start and end are applied
        // as a second bound.
        var toExclusive = toDate.AddDays(1);
        var fyEndExclusive = fy.FyEndDate.AddDays(1);
        var yearCtx = GetYearCtx();
        // Party names come from the master context while postings come from the year context, so
        // the name is read separately; a missing party yields a placeholder name instead of
        // failing.
        var party = await GetMasterCtx().Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == accountId);
        var accountName = party?.Name ?? $"Account #{accountId}";

        var postings = await yearCtx.LedgerPostings
            .AsNoTracking()
            .Where(lp => lp.PartyId == accountId
                && lp.PostingDate >= fromDate && lp.PostingDate < toExclusive
                && lp.PostingDate >= fy.FyStartDate && lp.PostingDate < fyEndExclusive)
            .ToListAsync();
        postings = ApplySettlementPostings(yearCtx, postings, includeStockSettlementVouchers);
        postings = StockOnlySeriesHelper.ExcludeFromAccounts(postings, yearCtx);
        // Sorted in memory after filtering: calendar day first, then the voucher type's ledger
        // priority, and only then the full timestamp, so within one day priority outranks time of
        // day. Voucher type, number and id break any remaining ties, so the order is the same on
        // every run.
        postings = postings
            .OrderBy(lp => lp.PostingDate.Date)
            .ThenBy(lp => LedgerReportOrdering.Priority(lp.VoucherType))
            .ThenBy(lp => lp.PostingDate)
            .ThenBy(lp => lp.VoucherType)
            .ThenBy(lp => lp.VoucherNo)
            .ThenBy(lp => lp.Id)
            .ToList();

        // Postings from the year start up to, but not including, fromDate form the brought-forward
        // part of the opening; when fromDate is the year start this list is empty.
        var openingPreBalances = await yearCtx.LedgerPostings
            .AsNoTracking()
            .Where(lp => lp.PartyId == accountId && lp.PostingDate >= fy.FyStartDate && lp.PostingDate < fromDate)
            .ToListAsync();
        // Same settlement and stock-only filters as the period postings, so the opening and the
        // period figures follow one rule.
        openingPreBalances = ApplySettlementPostings(yearCtx, openingPreBalances, includeStockSettlementVouchers);
        openingPreBalances = StockOnlySeriesHelper.ExcludeFromAccounts(openingPreBalances, yearCtx);
        var openingDebit = openingPreBalances.Sum(p => p.DebitAmount);
        var openingCredit = openingPreBalances.Sum(p => p.CreditAmount);

        // Adds this party's non-stock-only opening balance record for the resolved year, if one
        // exists, on its debit or credit side.
        var openingOverlay = await yearCtx.LedgerOpeningBalances
            .AsNoTracking()
            .FirstOrDefaultAsync(o => o.PartyId == accountId
                && o.FinancialYearId == fy.FinancialYearId
                && !o.IsStockOnly);
        if (openingOverlay != null)
        {
            if (openingOverlay.IsDebit)
                openingDebit += openingOverlay.OpeningAmount;
            else
                openingCredit += openingOverlay.OpeningAmount;
        }

        // Signed convention: positive is debit, negative is credit. Example: opening debit 1000
        // and credit 400 give +600, shown as 600 with OpeningIsDebit true; a zero balance is also
        // marked debit.
        var openingSigned = openingDebit - openingCredit;

        var result = new LedgerReportData
        {
            AccountId = accountId,
            AccountName = accountName,
            FromDate = fromDate,
            ToDate = toDate,
            OpeningBalance = Math.Abs(openingSigned),
            OpeningIsDebit = openingSigned >= 0,
            TotalDebit = postings.Sum(p => p.DebitAmount),
            TotalCredit = postings.Sum(p => p.CreditAmount)
        };

        // The running balance continues from the signed opening. Continuing the example, a 900
        // credit entry moves it from +600 to -300, stored as RunningBalance 300 with IsDebit
        // false.
        var runningSigned = openingSigned;
        foreach (var p in postings)
        {
            runningSigned += p.DebitAmount - p.CreditAmount;
            result.Entries.Add(new LedgerEntry
            {
                Date = p.PostingDate,
                VoucherType = p.VoucherType,
                VoucherNo = p.VoucherNo,
                VoucherId = p.VoucherId,
                Particulars = p.Narration ?? p.VoucherType,
                DebitAmount = p.DebitAmount,
                CreditAmount = p.CreditAmount,
                RunningBalance = Math.Abs(runningSigned),
                IsDebit = runningSigned >= 0
            });
        }

        // Closing equals the last running balance, or the opening itself when the period has no
        // postings.
        result.ClosingBalance = Math.Abs(runningSigned);
        result.ClosingIsDebit = runningSigned >= 0;

        // Interest is worked out only for parties with a positive rate, from the signed opening
        // and the sorted period postings. A note is set only when the net is nonzero: a positive
        // net reads "to charge" and a negative one "to pay".
        if (party is { InterestRate: > 0 })
        {
            var movements = postings.Select(posting => new AccountAdjustmentCalculator.Movement(
                posting.PostingDate,
                posting.DebitAmount,
                posting.CreditAmount));
            var summary = AccountAdjustmentCalculator.CalculateInterest(
                openingSigned,
                movements,
                fromDate,
                toDate,
                party.InterestRate);

            if (summary.Net != 0)
            {
                var action = summary.Net > 0 ? "to charge" : "to pay";
                // The rate is printed with up to four decimals and the net as an absolute amount
                // with two decimals.
                result.InterestNote = $"Interest @ {party.InterestRate:0.####}% (bank, 365 days): ₹ {Math.Abs(summary.Net):N2} {action}";
            }
        }

        return result;
    }

    /// <summary>
    /// Short form that leaves stock settlement vouchers out.
    /// </summary>
    public Task<DayBookReportData> GenerateDayBook(DateTime fromDate, DateTime toDate)
        => GenerateDayBook(fromDate, toDate, includeStockSettlementVouchers: false);

    public async Task<DayBookReportData> GenerateDayBook(
        DateTime fromDate,
        DateTime toDate,
        bool includeStockSettlementVouchers)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        (fromDate, toDate) = fy.ClampDateRange(fromDate, toDate);
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // Like the ledger, the upper bound is the day after toDate, exclusive, so postings
        // stamped later on toDate are kept.
        var toExclusive = toDate.AddDays(1);
        var fyEndExclusive = fy.FyEndDate.AddDays(1);
        // Sorted in the database by full timestamp, voucher type and number, without the ledger's
        // priority ordering.
        var postings = await yearCtx.LedgerPostings
            .AsNoTracking()
            .Where(lp => lp.PostingDate >= fromDate && lp.PostingDate < toExclusive
                && lp.PostingDate >= fy.FyStartDate && lp.PostingDate < fyEndExclusive)
            .OrderBy(lp => lp.PostingDate)
            .ThenBy(lp => lp.VoucherType)
            .ThenBy(lp => lp.VoucherNo)
            .ToListAsync();
        // As in the ledger, the settlement filter runs before stock-only exclusion.
        postings = ApplySettlementPostings(yearCtx, postings, includeStockSettlementVouchers);
        postings = StockOnlySeriesHelper.ExcludeFromAccounts(postings, yearCtx);

        // Distinct ids from postings that carry a party, so all names come from one master query
        // and are then looked up in a dictionary. Postings with no party, or whose party is not
        // found, show "Account".
        var partyIds = postings.Where(p => p.PartyId.HasValue).Select(p => p.PartyId!.Value).Distinct().ToList();
        var parties = await masterCtx.Parties
            .AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var result = new DayBookReportData { FromDate = fromDate, ToDate = toDate };
        // GroupBy keeps groups in the order each voucher type first appears and keeps entries in
        // the sorted order, so groups follow the earliest posting of each type.
        foreach (var grp in postings.GroupBy(p => p.VoucherType))
        {
            var group = new DayBookGroup
            {
                VoucherType = grp.Key,
                GroupDebit = grp.Sum(p => p.DebitAmount),
                GroupCredit = grp.Sum(p => p.CreditAmount)
            };

            foreach (var p in grp)
            {
                group.Entries.Add(new DayBookEntry
                {
                    Date = p.PostingDate,
                    VoucherType = p.VoucherType,
                    VoucherNo = p.VoucherNo,
                    VoucherId = p.VoucherId,
                    AccountName = p.PartyId.HasValue && parties.ContainsKey(p.PartyId.Value)
                        ? parties[p.PartyId.Value]
                        : "Account",
                    DebitAmount = p.DebitAmount,
                    CreditAmount = p.CreditAmount,
                    Narration = p.Narration
                });
            }

            result.Groups.Add(group);
        }

        // Grand totals add up the group totals, which together equal the sums over all filtered
        // postings.
        result.TotalDebit = result.Groups.Sum(g => g.GroupDebit);
        result.TotalCredit = result.Groups.Sum(g => g.GroupCredit);
        return result;
    }

    /// <summary>
    /// The date-only form runs from the resolved year start to asOfDate without closing stock;
    /// asOfDate is passed on as given.
    /// </summary>
    public async Task<TrialBalanceReportData> GenerateTrialBalance(DateTime asOfDate)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);
        return await GenerateTrialBalance(new ReportRunOptions
        {
            ReportKey = "TrialBalance",
            Filter = new ReportFilter { FromDate = fy.FyStartDate, ToDate = asOfDate },
            ActiveOnly = false,
            IncludeClosingStock = false
        });
    }

    /// <summary>
    /// Each call builds a new FinancialStatementReportService from the database manager alone; the
    /// trading, profit and loss and balance sheet forms do the same.
    /// </summary>
    public Task<TrialBalanceReportData> GenerateTrialBalance(ReportRunOptions options)
        => new FinancialStatementReportService(_databaseManager).GenerateTrialBalanceAsync(options);

    public Task<ProfitLossReportData> GenerateTradingAccount(ReportRunOptions options)
        => new FinancialStatementReportService(_databaseManager).GenerateTradingAccountAsync(options);

    /// <summary>
    /// Uses the caller's dates as the range, unlike the trial balance and balance sheet forms, and
    /// includes closing stock valued on the Npr basis.
    /// </summary>
    public async Task<ProfitLossReportData> GenerateProfitLoss(DateTime fromDate, DateTime toDate)
    {
        return await GenerateProfitLoss(new ReportRunOptions
        {
            ReportKey = "ProfitLoss",
            Filter = new ReportFilter { FromDate = fromDate, ToDate = toDate },
            ActiveOnly = false,
            IncludeClosingStock = true,
            StockValueBasis = ReportValuationBasis.Npr
        });
    }

    public Task<ProfitLossReportData> GenerateProfitLoss(ReportRunOptions options)
        => new FinancialStatementReportService(_databaseManager).GenerateProfitLossAsync(options);

    /// <summary>
    /// The range starts at the financial year start and ends at asOfDate, with closing stock on the
    /// Npr basis.
    /// </summary>
    public async Task<BalanceSheetReportData> GenerateBalanceSheet(DateTime asOfDate)
    {
        var fy = FinancialYearReportScope.Resolve(_databaseManager);

        return await GenerateBalanceSheet(new ReportRunOptions
        {
            ReportKey = "BalanceSheet",
            Filter = new ReportFilter { FromDate = fy.FyStartDate, ToDate = asOfDate },
            ActiveOnly = false,
            IncludeClosingStock = true,
            StockValueBasis = ReportValuationBasis.Npr
        });
    }

    public Task<BalanceSheetReportData> GenerateBalanceSheet(ReportRunOptions options)
        => new FinancialStatementReportService(_databaseManager).GenerateBalanceSheetAsync(options);

    /// <summary>
    /// Leaves IncludeStockSettlementVouchers at the ReportFilter default; a null party id is passed
    /// through unchanged.
    /// </summary>
    public Task<CashBankBookReportData> GenerateCashBankBook(
        DateTime fromDate,
        DateTime toDate,
        int? cashBankPartyId = null)
    {
        var filter = new ReportFilter
        {
            FromDate = fromDate,
            ToDate = toDate,
            PartyId = cashBankPartyId
        };
        return GenerateCashBankBook(filter);
    }

    /// <summary>
    /// Builds the same filter as the overload above but sets the settlement flag explicitly.
    /// </summary>
    public Task<CashBankBookReportData> GenerateCashBankBook(
        DateTime fromDate,
        DateTime toDate,
        int? cashBankPartyId,
        bool includeStockSettlementVouchers)
    {
        var filter = new ReportFilter
        {
            FromDate = fromDate,
            ToDate = toDate,
            PartyId = cashBankPartyId,
            IncludeStockSettlementVouchers = includeStockSettlementVouchers
        };
        return GenerateCashBankBook(filter);
    }
}
