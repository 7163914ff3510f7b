/*
 * Turns a report key and run options into display rows and summary lines, reading data through a
 * Dapper-based report executor. Each path first builds filter parameters from the options and the
 * active financial-year scope. StreamAsync picks the executor query for the key and yields rows as
 * they arrive. LoadAsync drains that stream, sorts it by key and runs it through the challan and
 * stock augmenters; for ledgers it also adds an opening row and recalculates balances, and for
 * outstanding reports it fills cumulative pending amounts. BuildSummaryAsync takes an
 * already-loaded row list and recomputes totals from its data rows, fetching the ledger opening or
 * ledger net again where a line needs it.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>Loads reports directly from the database via Dapper.</summary>
public sealed class ReportQueryService : IReportQueryService
{
    /// <summary>
    /// Runs every report query; each load, stream and opening-balance call goes through it.
    /// </summary>
    private readonly DapperReportExecutor _executor;
    /// <summary>
    /// Used to resolve the financial-year scope and handed to the helper services and augmenters
    /// that query on their own.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public ReportQueryService(DapperReportExecutor executor, IDatabaseManager databaseManager)
    {
        _executor = executor;
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Resolved again on every call, so filters built later in a run use whichever financial year
    /// is active at that moment.
    /// </summary>
    private FinancialYearReportScope GetActiveFyScope()
        => FinancialYearReportScope.Resolve(_databaseManager);

    /// <summary>
    /// True for seven fixed daily summary keys, compared case-insensitively. These are the keys
    /// served by LoadDailyDateSummaryAsync, which returns typed summary rows instead of display
    /// rows.
    /// </summary>
    public bool IsDailyDateSummary(string reportKey)
        => string.Equals(reportKey, "DailySalesSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailyPurchaseSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailySalesReturnSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailyPurchaseReturnSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailyReceiptSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailyPaymentSummary", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "DailyTransactionSummary", StringComparison.OrdinalIgnoreCase);

    public async Task<List<DailySalesSummaryRow>> LoadDailyDateSummaryAsync(
        string reportKey,
        ReportRunOptions options,
        CancellationToken cancellationToken = default)
    {
        // Filters come from the options plus the active year scope. The key is passed through
        // unchanged, so the executor picks the query.
        var parameters = ReportFilterBuilder.Build(options, GetActiveFyScope());
        return await _executor.LoadDailyDateSummaryAsync(reportKey, parameters, cancellationToken);
    }

    /// <summary>
    /// True for the three registers, Ledger, every key ReportKeys.IsOutstanding accepts, and five
    /// stock keys. Matching is case-insensitive, as in StreamAsync.
    /// </summary>
    public bool SupportsStreaming(string reportKey)
        => string.Equals(reportKey, "SalesRegister", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "InvoiceDetailRegister", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "PurchaseRegister", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
           || ReportKeys.IsOutstanding(reportKey)
           || string.Equals(reportKey, "BatchStockDetail", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "NearExpiry", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "ExpiredStock", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "NegativeStock", StringComparison.OrdinalIgnoreCase)
           || string.Equals(reportKey, "MinStockAlert", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Branches on the key once and forwards the matching executor stream. A key matching no branch
    /// yields no rows. EnumeratorCancellation lets a token supplied through WithCancellation reach
    /// the executor calls.
    /// </summary>
    public async IAsyncEnumerable<ReportDisplayRow> StreamAsync(
        string reportKey,
        ReportRunOptions options,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var parameters = ReportFilterBuilder.Build(options, GetActiveFyScope());
        if (string.Equals(reportKey, "SalesRegister", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamSalesRegisterAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "InvoiceDetailRegister", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamInvoiceDetailRegisterAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "PurchaseRegister", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamPurchaseRegisterAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
        {
            // A positive PartyId means a single-party ledger. Its opening balance is fetched first
            // and passed into the stream. Null or zero falls through to the all-parties load.
            if (parameters.PartyId is > 0)
            {
                var opening = await _executor.GetLedgerOpeningAsync(parameters, cancellationToken);
    
                await foreach (var row in _executor.StreamLedgerAsync(parameters, opening, cancellationToken))
                    yield return row;
            }
            else
            {
                // The multi-party ledger is read fully into a list before its first row is
                // yielded, so this branch does not stream incrementally.
                var ledgers = await _executor.LoadLedgersByPartyAsync(parameters, cancellationToken);
                foreach (var row in ledgers)
                    yield return row;
            }
        }
        else if (ReportKeys.IsOutstanding(reportKey))
        {
            // The flag is true only for SupplierOutstanding. It is passed as the second argument,
            // next to a fixed true.
            var sort = string.Equals(reportKey, "SupplierOutstanding", StringComparison.OrdinalIgnoreCase);
            await foreach (var row in _executor.StreamOutstandingAsync(parameters, sort, true, cancellationToken))
                yield return row;
            // Unless bills-only is set, opposite entries are appended after all bill rows. They
            // come from a fresh service instance using the same parameters and flag.
            if (!options.OutstandingBillsOnly)
            {
                var extra = await new OutstandingOppositeEntryService(_databaseManager)
                    .LoadAsync(parameters, sort, cancellationToken);
                foreach (var row in extra)
                    yield return row;
            }
        }
        else if (string.Equals(reportKey, "StockSummary", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamStockSummaryAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "BatchStockDetail", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamBatchStockDetailAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "NearExpiry", StringComparison.OrdinalIgnoreCase))
        {
            // Passes the run's months-ahead setting to the executor.
            await foreach (var row in _executor.StreamNearExpiryAsync(parameters, options.Runtime.MonthsAhead, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "ExpiredStock", StringComparison.OrdinalIgnoreCase))
        {
            // With no cutoff given, expiry runs up to the end of the current month;
            // BuildSummaryAsync uses the same default in its header. A given cutoff is cut to its
            // date part.
            var upto = options.Runtime?.ExpiryUpto?.Date ?? StockReportRules.EndOfMonth(DateTime.Today);
            await foreach (var row in _executor.StreamExpiredStockAsync(parameters, upto, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "NegativeStock", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamNegativeStockAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "MinStockAlert", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamMinStockAlertAsync(parameters, cancellationToken))
                yield return row;
        }
        else if (string.Equals(reportKey, "StockValuation", StringComparison.OrdinalIgnoreCase))
        {
            await foreach (var row in _executor.StreamStockValuationAsync(parameters, cancellationToken))
                yield return row;
        }
    }

    /// <summary>
    /// Collects the whole stream into a list, then post-processes it in a fixed order: sort,
    /// augment, ledger opening and balances, bill-adjustment expansion, cumulative pending.
    /// </summary>
    public async Task<List<ReportDisplayRow>> LoadAsync(
        string reportKey,
        ReportRunOptions options,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<ReportDisplayRow>();
        await foreach (var row in StreamAsync(reportKey, options, cancellationToken))
            rows.Add(row);

        // Built only for Ledger; for other keys this stays null.
        var ledgerParameters = string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
            ? ReportFilterBuilder.Build(options, GetActiveFyScope())
            : null;
        // The key check matters here. For non-Ledger keys the parameters are null, which alone
        // would satisfy the first test.
        var multiPartyLedger = (ledgerParameters?.PartyId is null or <= 0)
                               && string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase);
        // A multi-party ledger keeps the order in which it was loaded. Every other key goes
        // through SortRows.
        var sorted = multiPartyLedger
            ? rows
            : SortRows(reportKey, rows);
        // Both augmenters take the sorted list, and each result replaces it. The challan step runs
        // before the stock step.
        sorted = await PendingChallanReportAugmenter.AugmentAsync(reportKey, options, sorted, _databaseManager, cancellationToken);
        sorted = await StockOnlyReportAugmenter.AugmentAsync(reportKey, options, sorted, _databaseManager, cancellationToken);

        // Single-party ledgers only. The opening is fetched again here, independently of the one
        // used while streaming.
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase) && !multiPartyLedger)
        {
            var parameters = ledgerParameters ?? ReportFilterBuilder.Build(options, GetActiveFyScope());
            var opening = await _executor.GetLedgerOpeningAsync(parameters, cancellationToken);
            // Sorts again after the augmenters, so the list is in ledger order before the opening
            // row is inserted at index zero.
            sorted = LedgerReportOrdering.Sort(sorted);
            // The opening row stores the balance as a magnitude plus a side. For example, an
            // OpeningNet of -500 gives RunningBalance 500 with BalanceIsDebit false, and zero
            // counts as debit.
            sorted.Insert(0, new ReportDisplayRow
            {
                RowKind = ReportRowKind.Data,
                PartyId = parameters.PartyId ?? 0,
                DocumentDate = parameters.FromDate,
                EntryType = "Opening",
                Remarks = "Opening Balance",
                RunningBalance = Math.Abs(opening.OpeningNet),
                BalanceIsDebit = opening.OpeningNet >= 0
            });
            // Receives the signed opening net, not the absolute value shown on the opening row.
            PendingChallanReportAugmenter.RecalculateLedgerBalances(sorted, opening.OpeningNet);
            StockOnlyReportAugmenter.CarryAccountingBalance(sorted);
        }

        // Applies to single- and multi-party ledgers alike. It runs on the finished list, after
        // the opening row and balances are in place.
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase) && options.ShowBillAdjustments)
        {
            var expander = new LedgerBillAdjustmentExpander(_databaseManager);
            sorted = await expander.ExpandAsync(sorted, cancellationToken);
        }

        // Runs on the final order, with rows keyed by PartyId. This means the cumulative values
        // depend on the sort applied above.
        if (ReportKeys.IsOutstanding(reportKey))
        {
            OutstandingBillDisplayHelper.ApplyCumulativePending(
                sorted,
                r => r.OutstandingAmount,
                (r, value) => r.CumulativeAmount = value,
                r => r.PartyId);
        }

        return sorted;
    }

    /// <summary>
    /// Within one party and bill date, rows with IsUnsettledEntry false sort before those with
    /// true, because false orders before true. BillNo is the last tie-break.
    /// </summary>
    public static List<ReportDisplayRow> SortOutstandingRows(List<ReportDisplayRow> rows)
        => rows
            .OrderBy(r => r.PartyName)
            .ThenBy(r => r.PartyDisplayOrder)
            .ThenBy(r => r.BillDate)
            .ThenBy(r => r.IsUnsettledEntry)
            .ThenBy(r => r.BillNo)
            .ToList();

    /// <summary>
    /// Works only from the rows passed in, so totals reflect what was loaded and augmented. Filters
    /// are rebuilt from the options given here.
    /// </summary>
    public async Task<IReadOnlyList<ReportSummaryLine>> BuildSummaryAsync(
        string reportKey,
        ReportRunOptions options,
        IReadOnlyList<ReportDisplayRow> rows,
        CancellationToken cancellationToken = default)
    {
        // Rows of any other RowKind are left out of every count and sum below. This includes the
        // ledger opening row only if its kind is not Data, but LoadAsync marks it Data.
        var data = rows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
        {
            var parameters = ReportFilterBuilder.Build(options, GetActiveFyScope());
            if (parameters.PartyId is null or <= 0)
            {
                // Counts distinct positive party IDs among data rows. Rows with party zero do not
                // add an account.
                var accounts = data.Select(r => r.PartyId).Where(id => id > 0).Distinct().Count();
                return
                [
                    new ReportSummaryLine { Text = $"Accounts: {accounts}" },
                    new ReportSummaryLine { Text = $"Debit: ₹ {data.Sum(r => r.DebitAmount):N2}" },
                    new ReportSummaryLine { Text = $"Credit: ₹ {data.Sum(r => r.CreditAmount):N2}" }
                ];
            }

            var opening = await _executor.GetLedgerOpeningAsync(parameters, cancellationToken);
            var debit = data.Sum(r => r.DebitAmount);
            var credit = data.Sum(r => r.CreditAmount);
            // For example, opening 1000, debit 300 and credit 500 give closing 800, shown on the
            // debit side. Opening -200 and credit 100 give -300, shown as 300 on the credit side.
            var closing = opening.OpeningNet + debit - credit;
            return
            [
                new ReportSummaryLine { Text = $"Account: {opening.PartyName}" },
                new ReportSummaryLine { Text = $"Opening: ₹ {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(Math.Abs(opening.OpeningNet), opening.OpeningNet >= 0)}" },
                new ReportSummaryLine { Text = $"Closing: ₹ {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(Math.Abs(closing), closing >= 0)}" },
                new ReportSummaryLine { Text = $"Debit: ₹ {debit:N2}" },
                new ReportSummaryLine { Text = $"Credit: ₹ {credit:N2}" }
            ];
        }

        if (ReportKeys.IsOutstanding(reportKey))
        {
            // Splits data rows on IsUnsettledEntry. Bills feed the count, the pending total and
            // the ageing lines; unsettled entries are summed separately.
            var bills = data.Where(r => !r.IsUnsettledEntry).ToList();
            var onAccount = data.Where(r => r.IsUnsettledEntry).ToList();
            var billTotal = bills.Sum(r => r.OutstandingAmount);
            var onAccountTotal = onAccount.Sum(r => r.OutstandingAmount);
            // Buckets match the exact strings shown. A bill with any other bucket value counts
            // toward Bill pending but appears in no bucket line.
            var lines = new List<ReportSummaryLine>
            {
                new() { Text = $"Bills: {bills.Count}" },
                new() { Text = $"Bill pending: ₹ {billTotal:N2}" },
                new() { Text = $"0-30: ₹ {bills.Where(r => r.AgeingBucket == "0-30").Sum(r => r.OutstandingAmount):N2}" },
                new() { Text = $"31-60: ₹ {bills.Where(r => r.AgeingBucket == "31-60").Sum(r => r.OutstandingAmount):N2}" },
                new() { Text = $"61-90: ₹ {bills.Where(r => r.AgeingBucket == "61-90").Sum(r => r.OutstandingAmount):N2}" },
                new() { Text = $"90+: ₹ {bills.Where(r => r.AgeingBucket == "90+").Sum(r => r.OutstandingAmount):N2}" }
            };
            if (!options.OutstandingBillsOnly)
            {
                lines.Add(new ReportSummaryLine
                {
                    Text = string.Equals(reportKey, "SupplierOutstanding", StringComparison.OrdinalIgnoreCase)
                        ? $"Unsettled debits: ₹ {onAccount.Sum(r => r.OutstandingAmount):N2}"
                        : $"Unsettled credits: ₹ {onAccount.Sum(r => r.OutstandingAmount):N2}"
                });
                // Net shown adds bills and unsettled entries across all data rows.
                lines.Add(new ReportSummaryLine { Text = $"Net shown: ₹ {data.Sum(r => r.OutstandingAmount):N2}" });
            }

            var parameters = ReportFilterBuilder.Build(options, GetActiveFyScope());
            // Reconciliation runs only for one positive party with all five filter lists empty.
            // GetLedgerNetAsync receives just the party and ToDate, none of these filters.
            if (parameters.PartyId is > 0
                && parameters.CompanyIds.Count == 0
                && parameters.ProductIds.Count == 0
                && parameters.AreaIds.Count == 0
                && parameters.CityIds.Count == 0
                && parameters.RootIds.Count == 0)
            {
                var ledgerNet = await PartyAccountReconciliationService.GetLedgerNetAsync(
                    _databaseManager,
                    parameters.PartyId.Value,
                    parameters.ToDate,
                    cancellationToken);
                // For suppliers the bill total is negated so it carries the ledger's sign. For
                // example, a bill total of 800 becomes -800.
                var billNet = string.Equals(reportKey, "SupplierOutstanding", StringComparison.OrdinalIgnoreCase)
                    ? -billTotal
                    : billTotal;
                var recon = new PartyAccountReconciliation(ledgerNet, billNet);
                lines.Add(new ReportSummaryLine
                {
                    Text = $"On-account / other: ₹ {MasterDisplayFormatService.FormatLedgerBalance(recon.OnAccountAndOtherDifference)}"
                });
                lines.Add(new ReportSummaryLine
                {
                    Text = $"Account O/s (ledger): ₹ {MasterDisplayFormatService.FormatLedgerBalance(recon.LedgerNet)}"
                });
                if (!options.OutstandingBillsOnly)
                {
                    var onAccountNet = string.Equals(reportKey, "SupplierOutstanding", StringComparison.OrdinalIgnoreCase)
                        ? -onAccountTotal
                        : onAccountTotal;
                    // For example, a supplier with ledgerNet -1000, billNet -800 and an unsettled
                    // total of 100 (so -100) gives -1000 + 800 + 100 = -100.
                    var otherDiff = ledgerNet - billNet - onAccountNet;
                    // The line is added only when the remainder is nonzero. It is never added in
                    // bills-only runs.
                    if (otherDiff != 0)
                    {
                        lines.Add(new ReportSummaryLine
                        {
                            Text = $"Other / unreconciled postings: ₹ {MasterDisplayFormatService.FormatLedgerBalance(otherDiff)}"
                        });
                    }
                }
            }

            return lines;
        }

        // Each stock key below returns its own fixed set of lines, built from the data rows only.
        if (string.Equals(reportKey, "StockSummary", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Products: {data.Count}" },
                new() { Text = $"NPR Value: ₹ {data.Sum(r => r.NPRValue):N2}" },
                new() { Text = $"MRP Value: ₹ {data.Sum(r => r.MRPValue):N2}" }
            };
        }

        if (string.Equals(reportKey, "BatchStockDetail", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Batches: {data.Count}" },
                new() { Text = $"Closing Qty: {data.Sum(r => r.ClosingQty):N2}" },
                new() { Text = $"MRP Value: Rs {data.Sum(r => r.MRPValue):N2}" }
            };
        }

        if (string.Equals(reportKey, "NearExpiry", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Batches: {data.Count}" },
                new() { Text = $"MRP Value: Rs {data.Sum(r => r.MRPValue):N2}" }
            };
        }

        if (string.Equals(reportKey, "ExpiredStock", StringComparison.OrdinalIgnoreCase))
        {
            // The header date uses the same end-of-month default as StreamAsync, formatted
            // day-month-year.
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Batches expiring upto {options.Runtime?.ExpiryUpto?.ToString("dd-MM-yyyy") ?? StockReportRules.EndOfMonth(DateTime.Today).ToString("dd-MM-yyyy")}: {data.Count}" },
                new() { Text = $"MRP Value: Rs {data.Sum(r => r.MRPValue):N2}" }
            };
        }

        if (string.Equals(reportKey, "NegativeStock", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Rows: {data.Count}" },
                new() { Text = $"Negative Qty: {data.Sum(r => r.ClosingQty):N2}" }
            };
        }

        if (string.Equals(reportKey, "MinStockAlert", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Alerts: {data.Count}" },
                new() { Text = $"Shortage Qty: {data.Sum(r => r.Shortage):N2}" }
            };
        }

        if (string.Equals(reportKey, "StockValuation", StringComparison.OrdinalIgnoreCase))
        {
            return new List<ReportSummaryLine>
            {
                new() { Text = $"Products: {data.Count}" },
                new() { Text = $"Cost: Rs {data.Sum(r => r.CostValue):N2}" },
                new() { Text = $"Sale: Rs {data.Sum(r => r.SaleValue):N2}" },
                new() { Text = $"MRP: Rs {data.Sum(r => r.MRPValue):N2}" }
            };
        }

        // Reached by the registers, the daily summary keys and any key not matched above.
        return
        [
            new ReportSummaryLine { Text = $"Documents: {data.Count}" },
            new ReportSummaryLine { Text = $"Net: ₹ {data.Sum(r => r.NetTotal):N2}" }
        ];
    }

    /// <summary>
    /// Returns a new ordered list per key; the input list is not reordered. LoadAsync reaches the
    /// Ledger branch only for single-party ledgers.
    /// </summary>
    private static List<ReportDisplayRow> SortRows(string reportKey, List<ReportDisplayRow> rows)
    {
        if (string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase))
            return LedgerReportOrdering.Sort(rows);
        // DocumentId before LineNo keeps each invoice's lines together and in line order among
        // invoices of the same date.
        if (string.Equals(reportKey, "InvoiceDetailRegister", StringComparison.OrdinalIgnoreCase))
            return rows.OrderBy(r => r.DocumentDate).ThenBy(r => r.DocumentId).ThenBy(r => r.LineNo).ToList();
        if (ReportKeys.IsOutstanding(reportKey))
            return SortOutstandingRows(rows);
        if (string.Equals(reportKey, "StockSummary", StringComparison.OrdinalIgnoreCase))
            return rows.OrderBy(r => r.ProductName).ThenBy(r => r.ProductCode).ToList();
        if (string.Equals(reportKey, "BatchStockDetail", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "NegativeStock", StringComparison.OrdinalIgnoreCase))
            return rows.OrderBy(r => r.ProductName).ThenBy(r => r.BatchNo).ToList();
        if (string.Equals(reportKey, "NearExpiry", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "ExpiredStock", StringComparison.OrdinalIgnoreCase))
            return rows.OrderBy(r => r.ExpiryDate).ThenBy(r => r.ProductName).ThenBy(r => r.BatchNo).ToList();
        if (string.Equals(reportKey, "MinStockAlert", StringComparison.OrdinalIgnoreCase)
            || string.Equals(reportKey, "StockValuation", StringComparison.OrdinalIgnoreCase))
            return rows.OrderBy(r => r.ProductName).ThenBy(r => r.ProductCode).ToList();

        // The default order is date, then entry type, then document number. It covers the three
        // registers and any key not matched above.
        return rows.OrderBy(r => r.DocumentDate).ThenBy(r => r.EntryType).ThenBy(r => r.DocumentNo).ToList();
    }
}
