/*
 * Builds screen results for the daily, top-N and moving-items reports. The async methods await one
 * engine query for the filter's date range, then pass the rows to ListResult, which adds a
 * grand-total row and attaches caption lines from Summary. SummaryReport builds a result from rows
 * and a total the caller supplies, without adding a total row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public static partial class ReportCatalogService
    {
        private static async Task<ReportScreenResult> DailyDateSummary(IReportEngine engine, ReportFilter filter, string reportKey)
        {
            var items = await engine.GenerateDailyDateSummary(
                reportKey,
                filter.FromDate,
                filter.ToDate);
            // The sheet title comes from the lookup for reportKey rather than a fixed string, so
            // one method serves several keys.
            var title = GetRequired(reportKey).Title;
            // The sums are evaluated as arguments before ListResult runs, so they cover only the
            // engine's rows, not the grand-total row it may append.
            return ListResult(items, title,
                $"Days: {items.Count}",
                $"Cash: ₹ {items.Sum(r => r.CashAmount):N2}",
                $"Credit: ₹ {items.Sum(r => r.CreditAmount):N2}",
                $"Total: ₹ {items.Sum(r => r.TotalAmount):N2}");
        }

        private static async Task<ReportScreenResult> DailyTransactionSummary(
            IReportEngine engine,
            ReportFilter filter)
        {
            // This reuses the daily-date query with a fixed key, so its rows have the same shape
            // as DailyDateSummary's.
            var items = await engine.GenerateDailyDateSummary(
                "DailyTransactionSummary",
                filter.FromDate,
                filter.ToDate);
            return ListResult(items, "Daily Transaction Summary",
                $"Lines: {items.Count}",
                $"Total: ₹ {items.Sum(r => r.TotalAmount):N2}");
        }

        private static async Task<ReportScreenResult> DailyTransactionSummaryWithOptions(
            IReportEngine engine,
            ReportRunOptions runOptions)
        {
            // Any engine other than the concrete ReportEngine falls back to the filter-only path,
            // so every run option except Filter is ignored there.
            if (engine is not ReportEngine re)
                return await DailyTransactionSummary(engine, runOptions.Filter);
            var items = await re.GenerateDailyTransactionSummary(runOptions);
            return ListResult(items, "Daily Transaction Summary",
                $"Lines: {items.Count}",
                $"Total: ₹ {items.Sum(r => r.TotalAmount):N2}");
        }

        private static async Task<ReportScreenResult> TopProducts(
            IReportEngine engine,
            ReportFilter filter,
            ReportRuntimeOptions options)
        {
            var items = await engine.GenerateTopProducts(filter.FromDate, filter.ToDate, options.TopN);
            // The caption echoes the requested TopN, not the row count: with TopN 10 and only 4
            // products sold, it still reads "Top 10".
            return ListResult(items, "Top Products", $"Top {options.TopN}");
        }

        private static async Task<ReportScreenResult> TopParties(
            IReportEngine engine,
            ReportFilter filter,
            ReportRuntimeOptions options)
        {
            var items = await engine.GenerateTopParties(filter.FromDate, filter.ToDate, options.TopN);
            return ListResult(items, "Top Parties",
                $"Top {options.TopN}",
                "Double-click party to open ledger.");
        }

        private static async Task<ReportScreenResult> MovingItems(IReportEngine engine, ReportFilter filter)
        {
            var items = await engine.GenerateMovingItemsReport(filter.FromDate, filter.ToDate);
            return ListResult(items, "Moving Items", $"Products: {items.Count}");
        }

        /// <summary>
        /// Unlike ListResult, this shows and exports the rows unchanged. A null drillHint falls
        /// back to the default double-click text.
        /// </summary>
        private static ReportScreenResult SummaryReport(
            System.Collections.IList items,
            decimal grandTotal,
            string sheetName,
            string? drillHint = null) =>
            new ReportScreenResult
            {
                Items = items,
                ExportData = items,
                ExportSheetName = sheetName,
                DrillHint = drillHint ?? "Double-click a row to drill down.",
                Summary = Summary(
                    $"Rows: {items.Count}",
                    $"Grand Total: ₹ {grandTotal:N2}")
            };

        private static ReportScreenResult ListResult(
            System.Collections.IList items,
            string sheetName,
            params string[] summaryLines)
        {
            // The same enriched list feeds both display and export, so the screen and the exported
            // sheet match.
            var enriched = Reporting.ReportNumericTotalHelper.AppendGrandTotalIfMissing(items);
            return new ReportScreenResult
            {
                Items = enriched,
                ExportData = enriched,
                ExportSheetName = sheetName,
                Summary = Summary(summaryLines)
            };
        }

        /// <summary>
        /// Produces one summary line per string, in the order given. No arguments give an empty
        /// list.
        /// </summary>
        private static System.Collections.Generic.List<ReportSummaryLine> Summary(params string[] lines) =>
            lines.Select(l => new ReportSummaryLine { Text = l }).ToList();
    }
}
