/*
 * Runs several report kinds through an IReportEngine and wraps each returned row list in a
 * ReportScreenResult holding the items, export rows, sheet name, summary lines and an optional
 * drill hint. Each runner awaits one engine call, then works out its summary figures in memory
 * from the rows it got back, so the totals match what the engine returned. Only the GST runner can
 * switch to display rows, when grouping or date/month totals are asked for. The expired-stock
 * runner supplies a default cut-off date when none is given.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;

namespace ObtaVex.Services
{
    /// <summary>Executes report types and builds legacy screen result shells.</summary>
    public static partial class ReportCatalogService
    {
        static async Task<ReportScreenResult> RunDailyItemSaleStockSummaryAsync(IReportEngine engine, ReportRunOptions runOptions)
        {
            List<DailyItemSaleStockRow> rows = await engine.GenerateDailyItemSaleStockSummary(runOptions);
            // A row is counted once even if several conditions hold. The status checks are exact,
            // case-sensitive string matches, so other spellings are not counted.
            int needReorder = rows.Count(r => r.SuggestedOrderQty > 0 || r.Status == "Out of Stock" || r.Status == "Below Min");
            return new ReportScreenResult
            {
                Items = rows,
                ExportData = rows,
                ExportSheetName = "Item Sale + Stock",
                Summary = Summary(
                    $"Items sold: {rows.Count}",
                    $"Need reorder: {needReorder}",
                    $"Sale amount: ₹ {rows.Sum(r => r.SaleAmount):N2}"),
                DrillHint = "Double-click product to open item ledger."
            };
        }

        static async Task<ReportScreenResult> RunMExpiredReportAsync(IReportEngine engine, ReportRunOptions runOptions)
        {
            // Uses only the date part of the runtime cut-off. If Runtime or ExpiryUpto is null, it
            // falls back to the value StockReportRules.EndOfMonth gives for today.
            DateTime expiryUpto = runOptions.Runtime?.ExpiryUpto?.Date ?? StockReportRules.EndOfMonth(DateTime.Today);
            var rows = await engine.GenerateExpiredStockReport(expiryUpto);
            return ListResult(rows, "Expired Stock", $"Expiry upto {expiryUpto:dd-MM-yyyy}: {rows.Count}");
        }

        static async Task<ReportScreenResult> RunMGstAnalyticalFamilyAsync(
            IReportEngine engine,
            GstAnalyticalSide side,
            GstAnalyticalKind kind,
            ReportRunOptions runOptions,
            string sheetName)
        {
            List<GstAnalyticalRow> rows = await engine.GenerateGstAnalyticalReport(side, kind, runOptions);
            // Any DetailMode other than Summary is labelled Detail in the summary text.
            string mode = runOptions.DetailMode == ReportDetailMode.Summary ? "Summary" : "Detail";
            // The display-row path is taken when there is a non-empty group hierarchy or either
            // totals flag is set. A null or empty hierarchy with both flags off keeps the plain
            // row result below.
            if ((runOptions.GroupHierarchy != null && runOptions.GroupHierarchy.Count > 0)
                || runOptions.ShowDateTotals || runOptions.ShowMonthTotals)
            {
                var displayRows = rows.Select(ToGstDisplayRow).ToList();
                displayRows = ReportResultBuilder.ApplyHierarchyToDisplayRows(displayRows, runOptions);
                // The count includes only rows of kind Data, so header and total rows added by the
                // hierarchy step are left out.
                return DisplayRowResult(
                    displayRows,
                    sheetName,
                    $"{sheetName} ({mode}): {displayRows.Count(r => r.RowKind == ReportRowKind.Data)} rows",
                    "Esc = back to options. Use Detail/Summary and Sale/Return on the options screen.");
            }

            return new ReportScreenResult
            {
                Items = rows,
                ExportData = rows,
                ExportSheetName = sheetName,
                Summary = Summary(
                    $"{sheetName} ({mode}): {rows.Count} rows",
                    $"Taxable: ₹ {rows.Sum(r => r.TaxableAmount):N2}",
                    $"GST: ₹ {rows.Sum(r => r.GSTAmount):N2}",
                    $"Net: ₹ {rows.Sum(r => r.InvoiceValue):N2}"),
                DrillHint = "Esc = back to options. Use Detail/Summary and Sale/Return on the options screen."
            };
        }

        static async Task<ReportScreenResult> RunNearExpiryAsync(IReportEngine engine, ReportRuntimeOptions options)
        {
            // options is read directly, so callers must pass a non-null value.
            var rows = await engine.GenerateNearExpiryReport(options.MonthsAhead);
            return new ReportScreenResult
            {
                Items = rows,
                ExportData = rows,
                ExportSheetName = "Near Expiry",
                Summary = Summary(
                    $"Batches: {rows.Count}",
                    $"MRP Value: ₹ {rows.Sum(r => r.MRPValue):N2}")
            };
        }

        static async Task<ReportScreenResult> RunPendingPurchaseReturnChallanClaimsAsync(IReportEngine engine, ReportFilter filter)
        {
            var rows = await engine.GeneratePendingPurchaseReturnChallanClaims(filter);
            return new ReportScreenResult
            {
                Items = rows,
                ExportData = rows,
                ExportSheetName = "Pending PRC Claims",
                Summary = Summary(
                    $"Rows: {rows.Count}",
                    $"Pending: ₹ {rows.GroupBy(r => r.ChallanNo).Sum(g => g.First().PendingAmount):N2}")
            };
        }

        static async Task<ReportScreenResult> RunPendingSchemeClaimsAsync(IReportEngine engine, ReportFilter filter)
        {
            var rows = await engine.GeneratePendingSchemeClaims(filter);
            return new ReportScreenResult
            {
                Items = rows,
                ExportData = rows,
                ExportSheetName = "Pending Scheme Claims",
                Summary = Summary(
                    $"Rows: {rows.Count}",
                    $"Pending: ₹ {rows.GroupBy(r => r.ClaimNo).Sum(g => g.First().PendingAmount):N2}")
            };
        }
    }
}
