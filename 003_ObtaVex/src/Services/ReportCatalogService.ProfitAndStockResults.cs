/*
 * Builds the screen results for the profit report and the two stock reports. Each method awaits
 * the engine and shapes the rows for display. It then returns one row list as both the grid items
 * and the export data, along with a sheet name, a drill hint and summary text. Summary figures are
 * summed over Data rows only, so subtotal and grand-total rows are not counted twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public static partial class ReportCatalogService
{
     public static async Task<ReportScreenResult> BuildProfitReportResultAsync(IReportEngine engine, ReportRunOptions runOptions, IServiceProvider? services = null)
    {
        var rows = await engine.GenerateProfitReport(runOptions);
        // A summary run grouped only above the product or item level keeps the engine's row
        // layout. Every other run has the hierarchy applied to its rows by ReportResultBuilder.
        if (runOptions.DetailMode == ReportDetailMode.Summary && runOptions.GroupHierarchy is { Count: > 0 } && !runOptions.GroupHierarchy.Any(l => l == ReportGroupLevel.Product || l == ReportGroupLevel.Item))
        {
            if (runOptions.ShowGrandTotal)
            {
                // Non-data rows are dropped and one grand total is rebuilt from the data rows
                // alone, so that the total sits last and counts nothing twice.
                var dataOnly = rows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
                rows = new List<ReportDisplayRow>(dataOnly) { ReportNumericTotalHelper.BuildReportDisplayGrandTotal(dataOnly) };
            }
        }
        else
            rows = ReportResultBuilder.ApplyHierarchyToDisplayRows(rows, runOptions);
        // For example, data rows with sale 100 and 50 plus a total row of 150 give "Sale: ₹
        // 150.00", not 300.
        var dataRows = rows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        // The GST note is appended directly after the line or group count in the first summary
        // part.
        var gstNote = FormatProfitGstNote(runOptions, services);
        var isSummaryMode = runOptions.DetailMode == ReportDetailMode.Summary;
        return new ReportScreenResult
        {
            Items = rows,
            ExportData = rows,
            ExportSheetName = "Profit Report",
            DrillHint = isSummaryMode
                ? "Summary totals by selected group. Esc = back to options."
                : "Double-click a bill line to open the sales invoice or sales return. Esc = back to options.",
            Summary = Summary(
                $"{(isSummaryMode ? "Groups" : "Lines")}: {dataRows.Count}{gstNote}",
                $"Sale: ₹ {dataRows.Sum(r => r.SaleValue):N2}",
                $"NPR: ₹ {dataRows.Sum(r => r.NPRValue):N2}",
                $"Profit: ₹ {dataRows.Sum(r => r.GrossProfit):N2}")
        };
    }

    public static async Task<ReportScreenResult> BuildStockValuationResultAsync(IReportEngine engine, ReportRunOptions options)
    {
        var rows = await engine.GenerateStockValuation(options);
        // Engine rows become display rows under the run options. The rate line joins the basis
        // label with " + GST" when GST is included.
        var displayRows = StockClosingReportHelper.ToDisplayRows(rows, options);
        var basisLabel = ClosingStockValuationService.GetBasisLabel(options.StockValueBasis);
        var gstSuffix = options.StockValueIncludeGst ? " + GST" : string.Empty;
        var dataRows = displayRows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        return new ReportScreenResult
        {
            Items = displayRows,
            ExportData = displayRows,
            ExportSheetName = "Stock Summary",
            DrillHint = "Double-click product to open item ledger, then drill to the source entry.",
            Summary = Summary(
                $"As on: {options.Filter.ToDate:dd-MM-yyyy}",
                $"Rate: {basisLabel}{gstSuffix}",
                $"Closing stock: ₹ {dataRows.Sum(r => r.StockValue):N2}")
        };
    }

    /// <summary>
    /// Runs the same valuation query and builds the same summary as BuildStockValuationResultAsync;
    /// only the export sheet name and the drill hint text differ.
    /// </summary>
    public static async Task<ReportScreenResult> BuildStockLedgerResultAsync(IReportEngine engine, ReportRunOptions options)
    {
        var rows = await engine.GenerateStockValuation(options);
        var displayRows = StockClosingReportHelper.ToDisplayRows(rows, options);
        var basisLabel = ClosingStockValuationService.GetBasisLabel(options.StockValueBasis);
        var gstSuffix = options.StockValueIncludeGst ? " + GST" : string.Empty;
        var dataRows = displayRows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        return new ReportScreenResult
        {
            Items = displayRows,
            ExportData = displayRows,
            ExportSheetName = "Stock Valuation",
            DrillHint = "Double-click product to open its item ledger, then drill to the source entry.",
            Summary = Summary(
                $"As on: {options.Filter.ToDate:dd-MM-yyyy}",
                $"Rate: {basisLabel}{gstSuffix}",
                $"Closing stock: ₹ {dataRows.Sum(r => r.StockValue):N2}")
        };
    }
}
