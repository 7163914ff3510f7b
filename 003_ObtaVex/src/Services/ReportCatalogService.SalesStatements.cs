/*
 * Builds the screen results for the sales-side reports in the report catalog. Each private method
 * awaits one generator, either the report engine or a builder resolved from the service provider,
 * then may filter, reshape or group the rows. It packs them into a ReportScreenResult with grid
 * items, export data, a sheet name, summary text and, for some reports, a drill hint. Display-row
 * reports share DisplayRowResult, which totals only Data rows, so group rows added by hierarchy
 * building are not counted twice.
 */
using System.Data;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static partial class ReportCatalogService {
    /// <summary>
    /// Orders flat trade rows by the grouping keys of the chosen layout. Every arm ends with
    /// DocumentDate then DocumentNo, so lines inside a group read in date order. CompanyPartyItem
    /// has no arm of its own and falls to the default, which sorts by company, division, party,
    /// product; any other unmatched layout gets that same order. LINQ OrderBy is stable, so fully
    /// tied rows keep their input order. The result is a new list and the input list is left as it
    /// was.
    /// </summary>
    private static List<ReportDisplayRow> SortFlatTradeRows(
            List<ReportDisplayRow> flat,
            CompanySalesLayout layout) => layout switch {
                CompanySalesLayout.CompanyItemParty =>
                    flat
                        .OrderBy(r => r.CompanyName)
                        .ThenBy(r => r.CompanyDivisionName)
                        .ThenBy(r => r.ProductName)
                        .ThenBy(r => r.PartyName)
                        .ThenBy(r => r.DocumentDate)
                        .ThenBy(r => r.DocumentNo)
                        .ToList(),
                CompanySalesLayout.ItemParty =>
                    flat
                        .OrderBy(r => r.ProductName)
                        .ThenBy(r => r.PartyName)
                        .ThenBy(r => r.DocumentDate)
                        .ThenBy(r => r.DocumentNo)
                        .ToList(),
                CompanySalesLayout.PartyItem =>
                    flat
                        .OrderBy(r => r.PartyName)
                        .ThenBy(r => r.ProductName)
                        .ThenBy(r => r.DocumentDate)
                        .ThenBy(r => r.DocumentNo)
                        .ToList(),
                _ =>
                    flat
                        .OrderBy(r => r.CompanyName)
                        .ThenBy(r => r.CompanyDivisionName)
                        .ThenBy(r => r.PartyName)
                        .ThenBy(r => r.ProductName)
                        .ThenBy(r => r.DocumentDate)
                        .ThenBy(r => r.DocumentNo)
                        .ToList(),
            };

    /// <summary>
    /// Builds the title from the layout and the purchase flag; for example, ItemParty with
    /// isPurchase false gives "Item-Party Sales". An unmatched layout falls back to "Sales Report"
    /// or "Purchase Report".
    /// </summary>
    private static string ResolveTradeLayoutTitle(
            CompanySalesLayout layout,
            bool isPurchase) {
        var prefix = isPurchase ? "Purchase" : "Sales";
        return layout switch {
            CompanySalesLayout.CompanyItemParty => $"Company-Item-Party {prefix}",
            CompanySalesLayout.CompanyPartyItem => $"Company-Party-Item {prefix}",
            CompanySalesLayout.ItemParty => $"Item-Party {prefix}",
            CompanySalesLayout.PartyItem => $"Party-Item {prefix}",
            _ => $"{prefix} Report",
        };
    }

    /// <summary>
    /// Generates the stock and sales rows, then turns them into display rows with the statement
    /// options.
    /// </summary>
    private static async Task<ReportScreenResult> StockSalesStatement(
            IReportEngine engine,
            ReportRunOptions runOptions) {
        var rows = await engine.GenerateStockSalesStatement(runOptions);
        // Null options become a default options object, so the display builder and the filter
        // check below never see null.
        var opts = runOptions.StockSalesStatement ?? new StockSalesStatementOptions();
        var display = PharmaTrackReportDisplayBuilder.BuildStockRows(rows, opts);
        // Counts only Data rows, so group and total rows from the builder do not inflate the
        // product count.
        var dataRows = display.Count(r => r.RowKind == ReportRowKind.Data);
        // True only when both the main company list and the division list are null or empty. With
        // no filter the statement covers everything, so the summary gets a tip suggesting a
        // narrower selection.
        var divisionFilterEmpty =
            (opts.MainCompanyIds == null || opts.MainCompanyIds.Count == 0)
            && (opts.CompanyDivisionIds == null || opts.CompanyDivisionIds.Count == 0);

        var summaryLine = $"Products: {dataRows}";
        if (divisionFilterEmpty) {
            summaryLine += " Tip: select ≥1 main company or division for a focused statement (empty = all).";
        }

        // DisplayRowResult adds the Net line, summed over the Data rows only.
        return DisplayRowResult(
            display,
            "Stock & Sales Statement",
            summaryLine,
            "Enter or double-click an item row to open item movement drill-down. Esc = back to options.");
    }

    /// <summary>
    /// Needs the service provider to resolve the monthwise builder and the database manager. It
    /// throws before any work when the provider is null.
    /// </summary>
    private static async Task<ReportScreenResult> MonthwiseStatement(ReportRunOptions runOptions, IServiceProvider? services) {
        if (services == null) throw new InvalidOperationException("Monthwise report requires application services.");
        var builder = services.GetRequiredService<MonthwiseReportBuilder>();
        // The financial-year scope is worked out from the database manager before building, and it
        // is passed to BuildAsync together with the run options.
        var scope = FinancialYearReportScope.Resolve(services.GetRequiredService<IDatabaseManager>());
        var result = await builder.BuildAsync(runOptions, scope);
        // The grid binds to the table's DefaultView, while export gets the DataTable itself. No
        // drill hint is given, so the hint is an empty string.
        return new ReportScreenResult {
            Items = result.GridData.DefaultView,
            ExportData = result.GridData,
            ExportSheetName = "Monthwise Statement",
            Summary = result.Summary,
            DrillHint = string.Empty
        };
    }

    /// <summary>
    /// Resolves YearComparisonReportBuilder and builds with the run options only. The sheet name is
    /// the Title that GetRequired returns for the report key.
    /// </summary>
    private static async Task<ReportScreenResult> YearComparison(string key, ReportRunOptions runOptions, IServiceProvider? services) {
        if (services == null) throw new InvalidOperationException("Comparison report requires application services.");
        var builder = services.GetRequiredService<YearComparisonReportBuilder>();
        var result = await builder.BuildAsync(runOptions);
        return new ReportScreenResult {
            Items = result.GridData.DefaultView,
            ExportData = result.GridData,
            ExportSheetName = GetRequired(key).Title,
            Summary = result.Summary,
            DrillHint = "Double-click a group or FY value to view billed lines in that financial year (read-only)."
        };
    }

    /// <summary>
    /// Uses the same builder as YearComparison but calls BuildFinancialAsync, which also takes the
    /// key. Its drill hint marks historical FY values as read-only.
    /// </summary>
    private static async Task<ReportScreenResult> FinancialYearComparison(string key, ReportRunOptions runOptions, IServiceProvider? services) {
        if (services == null) throw new InvalidOperationException("FY comparison requires application services.");
        var builder = services.GetRequiredService<YearComparisonReportBuilder>();
        var result = await builder.BuildFinancialAsync(key, runOptions);
        return new ReportScreenResult {
            Items = result.GridData.DefaultView,
            ExportData = result.GridData,
            ExportSheetName = GetRequired(key).Title,
            Summary = result.Summary,
            DrillHint = "Historical FY values are read-only. Compare with the corresponding FY's detailed report before posting adjustments."
        };
    }

    /// <summary>
    /// Uses the same row list for both display and export. The Net line sums NetTotal over Data
    /// rows only. For example, Data rows of 100 and 50.5 plus a subtotal row of 150.5 give "Net: ₹
    /// 150.50", not 301.00.
    /// </summary>
    private static ReportScreenResult DisplayRowResult(List<ReportDisplayRow> rows, string sheetName, string summaryLine, string drillHint) => new() {
        Items = rows,
        ExportData = rows,
        ExportSheetName = sheetName,
        Summary = Summary(
            summaryLine,
            $"Net: ₹ {rows.Where(r => r.RowKind == ReportRowKind.Data).Sum(r => r.NetTotal):N2}"),
        DrillHint = drillHint,
    };

    /// <summary>
    /// Takes the taxable, GST and net totals straight from the register as the engine returned
    /// them, without summing again here. The invoice count is the number of entries. No drill hint
    /// is set.
    /// </summary>
    private static async Task<ReportScreenResult> SalesRegister(IReportEngine engine, ReportFilter filter) {
        var register = await engine.GenerateSalesRegister(filter);
        return new ReportScreenResult {
            Items = register.Entries,
            ExportData = register.Entries,
            ExportSheetName = "Sales Register",
            Summary = Summary($"Invoices: {register.Entries.Count}", $"Taxable: ₹ {register.TotalAmount:N2}", $"GST: ₹ {register.TotalGST:N2}", $"Net: ₹ {register.TotalNet:N2}")
        };
    }

    /// <summary>
    /// Same shape as SalesRegister, built on the quotation register.
    /// </summary>
    private static async Task<ReportScreenResult> QuotationRegister(IReportEngine engine, ReportFilter filter) {
        var register = await engine.GenerateQuotationRegister(filter);
        return new ReportScreenResult {
            Items = register.Entries,
            ExportData = register.Entries,
            ExportSheetName = "Quotation Register",
            Summary = Summary($"Quotations: {register.Entries.Count}", $"Taxable: ₹ {register.TotalAmount:N2}", $"GST: ₹ {register.TotalGST:N2}", $"Net: ₹ {register.TotalNet:N2}")
        };
    }

    /// <summary>
    /// The engine applies the date and report filter first. The company, party and product lists
    /// then narrow the result in memory. Each list is applied only when it has items, so null or
    /// empty means no restriction, and the lists combine as AND. Company ids are matched against
    /// each entry's CompanyDivisionId.
    /// </summary>
    private static async Task<ReportScreenResult> ExtraSchemeClaim(IReportEngine engine, ReportRunOptions runOptions) {
        var entries = await engine.GenerateExtraSchemeClaim(runOptions.Filter);
        if (runOptions.CompanyIds is { Count: > 0 })
            entries = entries.Where(r => runOptions.CompanyIds.Contains(r.CompanyDivisionId)).ToList();
        if (runOptions.PartyIds is { Count: > 0 })
            entries = entries.Where(r => runOptions.PartyIds.Contains(r.PartyId)).ToList();
        if (runOptions.ProductIds is { Count: > 0 })
            entries = entries.Where(r => runOptions.ProductIds.Contains(r.ProductId)).ToList();

        // Claim fields are placed into the generic display columns. ClaimAmountPts fills both
        // SaleValue and NetTotal, so the Net summary totals PTS claim amounts. ClaimAmountPtr
        // fills CostValue and ClaimAmountMrp fills FreeAmount. ClaimFreeQty becomes FreeQty, the
        // invoice's own free quantity goes to SalesFreeQty, and ClaimedFlag is shown in Remarks.
        var displayRows = entries.Select(r => new ReportDisplayRow {
            CompanyName = r.CompanyName,
            CompanyDivisionId = r.CompanyDivisionId,
            CompanyDivisionName = r.DivisionName,
            PartyId = r.PartyId,
            PartyName = r.PartyName,
            DocumentId = r.SourceSalesInvoiceId,
            DocumentNo = r.InvoiceNo,
            DocumentDate = r.InvoiceDate,
            ProductId = r.ProductId,
            ProductName = r.ProductName,
            Pack = r.Pack,
            BatchNo = r.BatchNo,
            Qty = r.Qty,
            SalesFreeQty = r.FreeQty,
            FreeQty = r.ClaimFreeQty,
            MRP = r.Mrp,
            BatchPts = r.Pts,
            BatchPtr = r.Ptr,
            SaleValue = r.ClaimAmountPts,
            CostValue = r.ClaimAmountPtr,
            FreeAmount = r.ClaimAmountMrp,
            NetTotal = r.ClaimAmountPts,
            Remarks = r.ClaimedFlag,
        }).ToList();
        // Grouping follows the run options and returns a new list. The line count below is taken
        // after grouping and includes only Data rows.
        displayRows = ReportResultBuilder.ApplyHierarchyToDisplayRows(displayRows, runOptions);

        return DisplayRowResult(
            displayRows,
            "Extra Scheme Claim",
            $"Lines: {displayRows.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Extra-scheme sales lines used for Scheme Claim submission.");
    }

    /// <summary>
    /// The summary shows only the return count and the register's net total. Taxable and GST totals
    /// are not shown.
    /// </summary>
    private static async Task<ReportScreenResult> SalesReturnRegister(IReportEngine engine, ReportFilter filter) {
        var register = await engine.GenerateSalesReturnRegister(filter);
        return new ReportScreenResult {
            Items = register.Entries,
            ExportData = register.Entries,
            ExportSheetName = "Sales Return Register",
            Summary = Summary($"Returns: {register.Entries.Count}", $"Net: ₹ {register.TotalNet:N2}")
        };
    }

    /// <summary>
    /// Party, product, salesman, company and area summaries all hand entries, grand total, title
    /// and hint to SummaryReport. Only the party and product reports offer a drill hint; the others
    /// pass null.
    /// </summary>
    private static async Task<ReportScreenResult> PartyWiseSales(IReportEngine engine, ReportFilter filter) {
        var result = await engine.GeneratePartyWiseSales(filter);
        return SummaryReport(result.Entries, result.GrandTotal, "Party-wise Sales", "Double-click party to open ledger.");
    }

    private static async Task<ReportScreenResult> ProductWiseSales(IReportEngine engine, ReportFilter filter) {
        var result = await engine.GenerateProductWiseSales(filter);
        return SummaryReport(result.Entries, result.GrandTotal, "Product-wise Sales", "Double-click product to open item ledger.");
    }

    private static async Task<ReportScreenResult> SalesmanWiseSales(IReportEngine engine, ReportFilter filter) {
        var result = await engine.GenerateSalesmanWiseSales(filter);
        return SummaryReport(result.Entries, result.GrandTotal, "Salesman-wise Sales", null);
    }

    private static async Task<ReportScreenResult> CompanyWiseSales(IReportEngine engine, ReportFilter filter) {
        var result = await engine.GenerateCompanyWiseSales(filter);
        return SummaryReport(result.Entries, result.GrandTotal, "Company-wise Sales", null);
    }

    private static async Task<ReportScreenResult> AreaWiseSales(IReportEngine engine, ReportFilter filter) {
        var result = await engine.GenerateAreaWiseSales(filter);
        return SummaryReport(result.Entries, result.GrandTotal, "Area-wise Sales", null);
    }

    /// <summary>
    /// Sends the current and previous year from the runtime options to the engine. Both year totals
    /// and the growth percentage come from the engine result, not from the entries.
    /// </summary>
    private static async Task<ReportScreenResult> MonthlySalesComparison(IReportEngine engine, ReportRuntimeOptions options) {
        var result = await engine.GenerateMonthlySalesComparison(options.CurrentYear, options.PreviousYear);
        return new ReportScreenResult {
            Items = result.Entries,
            ExportData = result.Entries,
            ExportSheetName = "Monthly Sales Comparison",
            Summary = Summary($"Current FY Total: ₹ {result.CurrentYearTotal:N2}", $"Previous FY Total: ₹ {result.PreviousYearTotal:N2}", $"Growth: {result.GrowthPercentage:N2}%")
        };
    }

    /// <summary>
    /// Turns each pending bill into a Data display row. The bill number and date fill both the bill
    /// and document fields. PendingAmount fills both OutstandingAmount and NetTotal.
    /// </summary>
    private static async Task<ReportScreenResult> BillPending(IReportEngine engine, ReportRunOptions runOptions) {
        var result = await engine.GenerateBillPendingReceivable(runOptions.Filter);
        var rows = result.Entries.Select(entry => new ReportDisplayRow {
            RowKind = ReportRowKind.Data,
            PartyId = entry.PartyId,
            PartyName = entry.PartyName,
            City = entry.City,
            AreaName = entry.AreaName,
            RouteName = entry.RouteName,
            AccountGroup = entry.AccountGroup,
            BillNo = entry.BillNo,
            BillDate = entry.BillDate,
            DocumentNo = entry.BillNo,
            DocumentDate = entry.BillDate,
            BillAmount = entry.BillAmount,
            ReceivedAmount = entry.ReceivedAmount,
            OutstandingAmount = entry.PendingAmount,
            AgeDays = entry.AgeDays,
            AgeingBucket = entry.AgeingBucket,
            CumulativeAmount = entry.CumulativeAmount,
            NetTotal = entry.PendingAmount,
        }).ToList();

        // Grouping may add non-Data rows, so the count and the total below filter to Data rows.
        rows = ReportResultBuilder.ApplyHierarchyToDisplayRows(rows, runOptions);
        var dataRows = rows.Count(r => r.RowKind == ReportRowKind.Data);
        // Sums OutstandingAmount instead of going through DisplayRowResult, so the summary reads
        // "Total" rather than "Net". For example, bills pending 1,200 and 800 give "Total: ₹
        // 2,000.00".
        var total = rows.Where(r => r.RowKind == ReportRowKind.Data).Sum(r => r.OutstandingAmount);
        return new ReportScreenResult {
            Items = rows,
            ExportData = rows,
            ExportSheetName = "Bill Pending",
            DrillHint = "Enter or double-click a bill to open the party ledger. Esc = back to options.",
            Summary = Summary($"Pending Bills: {dataRows}", $"Total: ₹ {total:N2}"),
        };
    }
}
