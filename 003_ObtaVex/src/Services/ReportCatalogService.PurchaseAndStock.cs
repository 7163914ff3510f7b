/*
 * Turns the purchase, stock, account and outstanding reports into screen results. Most methods
 * await one report-engine call and wrap its rows in a ReportScreenResult, giving the same
 * collection to Items and ExportData, plus a sheet name, an optional drill hint and summary lines
 * from Summary. Supplier outstanding instead takes its rows and summary from the query service in
 * the service provider. Filter-based entry points for trial balance, profit and loss, balance
 * sheet and product profit build run options through LegacyOptions. Reports that need a product or
 * party throw InvalidOperationException before the engine is called.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Printing;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static partial class ReportCatalogService
{
    /// <summary>
    /// Items and ExportData share one entries list, so the grid and the export show the same rows.
    /// The invoice count is the list's length and the net figure is the engine's TotalNet, printed
    /// with two decimals.
    /// </summary>
    private static async Task<ReportScreenResult> PurchaseRegister(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GeneratePurchaseRegister(filter);
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Purchase Register", Summary = Summary($"Invoices: {data.Entries.Count}", $"Net: ₹ {data.TotalNet:N2}") };
    }

    private static async Task<ReportScreenResult> PurchaseReturnRegister(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GeneratePurchaseReturnRegister(filter);
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Purchase Return Register", Summary = Summary($"Returns: {data.Entries.Count}", $"Net: ₹ {data.TotalNet:N2}") };
    }

    private static async Task<ReportScreenResult> PartyWisePurchase(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GeneratePartyWisePurchase(filter);
        // SummaryReport gets the engine's entries and grand total along with the sheet name and
        // drill hint text.
        return SummaryReport(data.Entries, data.GrandTotal, "Party-wise Purchase", "Double-click party to open ledger.");
    }

    private static async Task<ReportScreenResult> ProductWisePurchase(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GenerateProductWisePurchase(filter);
        return SummaryReport(data.Entries, data.GrandTotal, "Product-wise Purchase", "Double-click product to open item ledger.");
    }

    private static async Task<ReportScreenResult> CompanyWisePurchase(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GenerateCompanyWisePurchase(filter);
        // Null is passed where the other summary reports pass drill hint text.
        return SummaryReport(data.Entries, data.GrandTotal, "Company-wise Purchase", null);
    }

    private static async Task<ReportScreenResult> DueDatePayable(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GenerateDueDatePayable(filter);
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Due Date Payable", Summary = Summary($"Bills: {data.Entries.Count}", $"Total: ₹ {data.TotalPayable:N2}") };
    }

    private static async Task<ReportScreenResult> RateComparison(IReportEngine engine, ReportFilter filter, ReportRuntimeOptions? options)
    {
        // The guard `is not > 0` is true for null, zero and negative ids, so ProductId.Value on
        // the next line is only read for a positive id.
        if (filter.ProductId is not > 0) throw new InvalidOperationException("Select a product for Rate Comparison.");
        var data = await engine.GenerateRateComparison(filter.ProductId.Value, filter.FromDate, filter.ToDate);
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Rate Comparison", Summary = Summary($"Product: {data.ProductName}", $"Entries: {data.Entries.Count}") };
    }

    private static async Task<ReportScreenResult> BatchStockDetail(IReportEngine engine, ReportFilter filter)
    {
        // There is no product guard here, so the nullable ProductId goes to the engine as it
        // stands.
        var data = await engine.GenerateBatchStockDetail(filter.ProductId);
        return new ReportScreenResult { Items = data, ExportData = data, ExportSheetName = "Batch Stock Detail", Summary = Summary($"Batches: {data.Count}") };
    }

    private static async Task<ReportScreenResult> NegativeStock(IReportEngine engine)
    {
        var data = await engine.GenerateNegativeStockReport();
        return ListResult(data, "Negative Stock", $"Rows: {data.Count}");
    }

    private static async Task<ReportScreenResult> MinStockAlert(IReportEngine engine)
    {
        var data = await engine.GenerateMinStockAlert();
        return ListResult(data, "Min Stock Alert", $"Alerts: {data.Count}");
    }

    private static async Task<ReportScreenResult> StockMovement(IReportEngine engine, ReportFilter filter, ReportRuntimeOptions? options)
    {
        // The filter's product takes priority over the runtime option. Filter null with option 12
        // gives 12, and filter 5 with option 12 gives 5. A filter value of 0 is not null, so it
        // does not fall through to the option and is then rejected by the guard.
        var productId = filter.ProductId ?? options?.ProductId;
        if (productId is not > 0) throw new InvalidOperationException("Select a product for Stock Movement.");
        var data = await engine.GenerateStockMovement(productId.Value, filter.FromDate, filter.ToDate);
        return new ReportScreenResult { Items = data, ExportData = data, ExportSheetName = "Stock Movement", DrillHint = "Double-click movement row to open sales/purchase entry.", Summary = Summary($"Movements: {data.Count}") };
    }

    private static async Task<ReportScreenResult> NonMovingStock(IReportEngine engine, ReportRunOptions options)
    {
        // A custom idle period is used only when DaysIdleChosen is true and DaysIdle is positive.
        // Chosen with 0 gives the default, and 45 that was not chosen also gives the default. The
        // null-forgiving operator holds because DaysIdleChosen can only be true when Runtime is
        // non-null.
        var days = (options.Runtime?.DaysIdleChosen ?? false) && options.Runtime!.DaysIdle > 0 ? options.Runtime.DaysIdle : StockReportRules.DefaultIdleDays;
        var result = StockClosingReportHelper.ToNonMovingDisplayRows(await engine.GenerateNonMovingStock(days), options);
        // The display rows can include rows of other kinds, so only Data rows are counted as
        // products for the summary.
        var products = result.Where(x => x.RowKind == ReportRowKind.Data).ToList();
        return new ReportScreenResult { Items = result, ExportData = result, ExportSheetName = "Non Moving Stock", DrillHint = "Double-click product to open item ledger. Esc = back to options.", Summary = Summary($"Products: {products.Count}", $"Idle ≥ {days} days") };
    }

    /// <summary>
    /// Builds the suffix that names the profit valuation. Including GST wins outright. Otherwise it
    /// follows the active firm's GstStatus. With no services, no firm service or no active firm,
    /// the status is null and the suffix is " (ex-GST)".
    /// </summary>
    private static string FormatProfitGstNote(ReportRunOptions runOptions, IServiceProvider? services)
    {
        if (runOptions.StockValueIncludeGst)
            return " (With GST)";

        var status = services?.GetService<IFirmContextService>()?.GetActiveFirm()?.GstStatus;
        return status == GstStatus.Composite ? " (Composite landed)"
            : status == GstStatus.NoGst ? " (No GST landed)"
            : " (ex-GST)";
    }

    private static async Task<ReportScreenResult> ProductProfit(IReportEngine engine, ReportFilter filter)
    {
        // Product profit reuses the shared profit builder with legacy options, forcing the Summary
        // detail mode first.
        var options = LegacyOptions("ProductProfit", filter);
        options.DetailMode = ReportDetailMode.Summary;
        return await BuildProfitReportResultAsync(engine, options);
    }

    private static async Task<ReportScreenResult> DayBook(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GenerateDayBook(filter.FromDate, filter.ToDate);
        // Flattens the grouped day book into one row per entry, copying each group's VoucherType
        // onto its rows. Row order follows the groups and then the entries within each group.
        var rows = data.Groups.SelectMany(g => g.Entries.Select(e => new DayBookGridRow
        {
            Date = e.Date,
            VoucherType = g.VoucherType,
            VoucherNo = e.VoucherNo,
            VoucherId = e.VoucherId,
            AccountName = e.AccountName,
            DebitAmount = e.DebitAmount,
            CreditAmount = e.CreditAmount,
            Narration = e.Narration
        })).ToList();
        // The debit and credit totals come from the engine and are not summed from the flattened
        // rows.
        return new ReportScreenResult { Items = rows, ExportData = rows, ExportSheetName = "Day Book", DrillHint = "Double-click voucher row to open source entry.", Summary = Summary($"Entries: {rows.Count}", $"Debit: ₹ {data.TotalDebit:N2}", $"Credit: ₹ {data.TotalCredit:N2}") };
    }

    /// <summary>
    /// Unlike the other legacy overloads, this one turns closing stock off, so its summary ends
    /// with "Closing stock: Excluded".
    /// </summary>
    private static Task<ReportScreenResult> TrialBalance(IReportEngine engine, ReportFilter filter) => TrialBalance(engine, LegacyOptions("TrialBalance", filter, includeClosingStock: false));

    private static async Task<ReportScreenResult> TrialBalance(IReportEngine engine, ReportRunOptions options)
    {
        // Each difference is shown as an absolute value, so -250 and 250 both read as 250. A
        // reconciliation count of 0 shows "Balanced"; any other count points to the RECONCILIATION
        // rows.
        var data = await engine.GenerateTrialBalance(options);
        return new ReportScreenResult
        {
            Items = data.Entries,
            ExportData = data.Entries,
            ExportSheetName = "Trial Balance",
            DrillHint = "Double-click an account to open ledger; summary heads open ledger-wise detail.",
            Summary = Summary(
                $"Period: {data.FromDate:dd-MM-yyyy} to {data.ToDate:dd-MM-yyyy}",
                $"Opening Dr/Cr: {IndianNumberFormat.Currency(data.TotalOpeningDebit)} / {IndianNumberFormat.Currency(data.TotalOpeningCredit)}",
                $"Period Dr/Cr: {IndianNumberFormat.Currency(data.TotalPeriodDebit)} / {IndianNumberFormat.Currency(data.TotalPeriodCredit)}",
                $"Closing Dr/Cr: {IndianNumberFormat.Currency(data.TotalClosingDebit)} / {IndianNumberFormat.Currency(data.TotalClosingCredit)}",
                $"Difference O/P/C: {IndianNumberFormat.Currency(Math.Abs(data.OpeningDifference))} / {IndianNumberFormat.Currency(Math.Abs(data.PeriodDifference))} / {IndianNumberFormat.Currency(Math.Abs(data.ClosingDifference))}",
                data.ReconciliationIssueCount == 0 ? "Reconciliation: Balanced" : $"Reconciliation: {data.ReconciliationIssueCount} issue(s); see RECONCILIATION rows",
                options.IncludeClosingStock ? $"Closing stock ({data.ClosingStockBasis}): {IndianNumberFormat.Currency(data.ClosingStockValue)}" : "Closing stock: Excluded")
        };
    }

    private static async Task<ReportScreenResult> TradingAccount(IReportEngine engine, ReportRunOptions options)
    {
        var data = await engine.GenerateTradingAccount(options);
        // Trading Account and Profit and Loss share FinalAccountResult and differ only in data,
        // sheet name, the Gross or Net label and which result amount is passed.
        return FinalAccountResult(data, "Trading Account", "Gross", data.GrossProfitOrLoss, options);
    }

    private static Task<ReportScreenResult> ProfitLoss(IReportEngine engine, ReportFilter filter) => ProfitLoss(engine, LegacyOptions("ProfitLoss", filter));

    private static async Task<ReportScreenResult> ProfitLoss(IReportEngine engine, ReportRunOptions options)
    {
        var data = await engine.GenerateProfitLoss(options);
        return FinalAccountResult(data, "Profit and Loss Account", "Net", data.NetProfitOrLoss, options);
    }

    /// <summary>
    /// Puts expense entries on the Debit side and income entries on the Credit side of the
    /// hierarchy. It flattens that hierarchy into the items and also keeps it on the result. A
    /// resultAmount of 0 or more is labelled Profit, so zero reads as profit. With -1500 and label
    /// Net the line reads "Net Loss:" with 1500 formatted as currency.
    /// </summary>
    private static ReportScreenResult FinalAccountResult(
        ProfitLossReportData data,
        string sheetName,
        string resultLabel,
        decimal resultAmount,
        ReportRunOptions options)
    {
        var hierarchy = new FinalAccountHierarchy
        {
            Groups = data.Groups,
            Debit = data.ExpenseEntries,
            Credit = data.IncomeEntries,
            ShowZeroHeads = options.ShowZeroFinalAccountHeads
        };

        var items = FinalAccountTFormBuilder.BuildHierarchy(hierarchy);
        return new ReportScreenResult
        {
            Items = items,
            ExportData = items,
            FinalAccountHierarchy = hierarchy,
            ExportSheetName = sheetName,
            DrillHint = "Indian T-form. Enter a head to expand subheads/accounts; Enter an account for its ledger.",
            Summary = Summary(
                $"Period: {data.FromDate:dd-MM-yyyy} to {data.ToDate:dd-MM-yyyy}",
                $"Debit/Credit: {IndianNumberFormat.Currency(data.TotalExpenses)} / {IndianNumberFormat.Currency(data.TotalIncome)}",
                $"{resultLabel} {(resultAmount >= 0 ? "Profit" : "Loss")}: {IndianNumberFormat.Currency(Math.Abs(resultAmount))}",
                $"Closing stock ({data.ClosingStockBasis}): {IndianNumberFormat.Currency(data.ClosingStockValue)}")
        };
    }

    private static Task<ReportScreenResult> BalanceSheet(IReportEngine engine, ReportFilter filter) => BalanceSheet(engine, LegacyOptions("BalanceSheet", filter));

    private static async Task<ReportScreenResult> BalanceSheet(IReportEngine engine, ReportRunOptions options)
    {
        var data = await engine.GenerateBalanceSheet(options);
        // The balance sheet hierarchy sets IsBalanceSheet and fills Liabilities and Assets instead
        // of the Debit and Credit sides used by final accounts.
        var hierarchy = new FinalAccountHierarchy
        {
            IsBalanceSheet = true,
            Groups = data.Groups,
            Liabilities = data.Liabilities,
            Assets = data.Assets,
            ShowZeroHeads = options.ShowZeroFinalAccountHeads
        };
        var items = FinalAccountTFormBuilder.BuildHierarchy(hierarchy);
        // Only an exact zero Difference reads as balanced. Otherwise Difference is passed as is,
        // without the Math.Abs used in the trial balance summary.
        return new ReportScreenResult
        {
            Items = items,
            ExportData = items,
            FinalAccountHierarchy = hierarchy,
            ExportSheetName = "Balance Sheet",
            DrillHint = "Indian T-form. Enter a head to expand subheads/accounts; Enter an account for its ledger.",
            Summary = Summary(
                $"As on: {data.AsOfDate:dd-MM-yyyy}",
                $"Liabilities: {IndianNumberFormat.Currency(data.TotalLiabilities)}",
                $"Assets: {IndianNumberFormat.Currency(data.TotalAssets)}",
                $"Closing stock ({data.ClosingStockBasis}): {IndianNumberFormat.Currency(data.ClosingStockValue)}",
                data.Difference == 0 ? "Reconciliation: Balanced" : $"Reconciliation difference: {IndianNumberFormat.Currency(data.Difference)}")
        };
    }

    /// <summary>
    /// Fills the run options that the filter-based entry points lack. ActiveOnly is false, stock is
    /// valued on the Npr basis, and closing stock is included unless the caller passes false.
    /// </summary>
    private static ReportRunOptions LegacyOptions(string reportKey, ReportFilter filter, bool includeClosingStock = true) => new()
    {
        ReportKey = reportKey,
        Filter = filter,
        ActiveOnly = false,
        IncludeClosingStock = includeClosingStock,
        StockValueBasis = ReportValuationBasis.Npr
    };

    private static async Task<ReportScreenResult> Outstanding(IReportEngine engine, ReportFilter filter)
    {
        var data = await engine.GenerateOutstanding(filter);
        // The ageing totals for 0-30, 31-60, 61-90 and 90+ days come straight from the engine and
        // are shown beside the total pending.
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Outstanding", DrillHint = "Double-click bill to open sales invoice entry.", Summary = Summary($"Bill pending: ₹ {data.TotalOutstanding:N2}", $"0-30: ₹ {data.Total0To30:N2}", $"31-60: ₹ {data.Total31To60:N2}", $"61-90: ₹ {data.Total61To90:N2}", $"90+: ₹ {data.TotalOver90:N2}") };
    }

    /// <summary>
    /// The payables as the report screen loads them (IReportQueryService); GenerateOutstanding
    /// holds the receivables only.
    /// </summary>
    private static async Task<ReportScreenResult> SupplierOutstanding(ReportRunOptions runOptions, IServiceProvider services)
    {
        // GetRequiredService throws when the query service is not registered. The rows are loaded
        // before the summary is built, because BuildSummaryAsync is given the loaded rows.
        var query = services.GetRequiredService<Reporting.IReportQueryService>();
        var rows = await query.LoadAsync("SupplierOutstanding", runOptions);
        return new ReportScreenResult { Items = rows, ExportData = rows, ExportSheetName = "Supplier Outstanding", DrillHint = "Double-click bill to open purchase invoice entry.", Summary = (await query.BuildSummaryAsync("SupplierOutstanding", runOptions, rows)).ToList() };
    }

    private static async Task<ReportScreenResult> PartyConfirmation(IReportEngine engine, ReportFilter filter)
    {
        // The same positive-id guard as Rate Comparison applies to the party. Only ToDate is
        // passed, so the confirmation is taken as at the end of the period.
        if (filter.PartyId is not > 0) throw new InvalidOperationException("Select a party for Balance Confirmation.");
        var data = await engine.GeneratePartyConfirmation(filter.PartyId.Value, filter.ToDate);
        return new ReportScreenResult { Items = data.Transactions, ExportData = data.Transactions, ExportSheetName = "Balance Confirmation", DrillHint = "Double-click transaction to open source voucher entry.", Summary = Summary($"Party: {data.PartyName}", $"Balance: ₹ {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(data.BalanceAsPerBooks, data.IsDebit)}") };
    }

    private static async Task<ReportScreenResult> Ledger(IReportEngine engine, ReportFilter filter)
    {
        if (filter.PartyId is not > 0) throw new InvalidOperationException("Select a party for Ledger Report.");
        var data = await engine.GenerateLedger(filter.PartyId.Value, filter.FromDate, filter.ToDate);
        // Opening and closing balances are formatted as absolute amounts, with their debit flags
        // passed alongside. Debit and credit totals use two decimals.
        var summary = new List<string> { $"Account: {data.AccountName}", $"Opening: ₹ {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(data.OpeningBalance, data.OpeningIsDebit)}", $"Closing: ₹ {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(data.ClosingBalance, data.ClosingIsDebit)}", $"Debit: ₹ {data.TotalDebit:N2}", $"Credit: ₹ {data.TotalCredit:N2}" };
        // The interest note is added as an extra summary line only when it has visible text.
        if (!string.IsNullOrWhiteSpace(data.InterestNote)) summary.Add(data.InterestNote);
        return new ReportScreenResult { Items = data.Entries, ExportData = data.Entries, ExportSheetName = "Ledger", DrillHint = "Double-click voucher row to open source entry.", Summary = Summary(summary.ToArray()) };
    }

    private static async Task<ReportScreenResult> SalesmanPerformance(IReportEngine engine, ReportFilter filter)
    {
        // Only the date range is passed to the engine. The other filter fields are not used here.
        var data = await engine.GenerateSalesmanPerformance(filter.FromDate, filter.ToDate);
        return ListResult(data, "Salesman Performance", $"Salesmen: {data.Count}");
    }
}
