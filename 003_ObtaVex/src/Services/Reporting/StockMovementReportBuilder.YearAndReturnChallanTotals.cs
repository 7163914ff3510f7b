using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services.Reporting
{
    /// <summary>
    /// Builder for the Stock Movement Report — the union of purchase, sales, adjustment
    /// and purchase return activity over a date range.
    /// </summary>
    public static partial class StockMovementReportBuilder
    {
        /// <summary>
        /// Counts the product's purchase invoice lines for <paramref name="batchNo"/> in the
        /// scope's financial year, dated before <paramref name="beforeDate"/>.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> YearTotalAsync(
            int productId,
            MovementQueryScope scope,
            DateTime beforeDate,
            string? batchNo,
            YearDbContext yearCtx)
        {
            // Only batch numbers are fetched; batch matching happens in memory after the query, so
            // every line of the product in range is loaded first. The date window is half-open:
            // lines dated exactly on beforeDate are excluded, and lines before FyStart never
            // count.
            var rows = await yearCtx.PurchaseInvoiceItems.AsNoTracking()
                .Where(item =>
                    item.ProductId == productId &&
                    item.SourceChallanNo == null &&
                    item.FinancialYearId == scope.ActiveFyId)
                .Join(
                    yearCtx.PurchaseInvoices.AsNoTracking(),
                    item => item.PurchaseInvoiceId,
                    inv => inv.Id,
                    (item, inv) => new { item, inv })
                .Where(x =>
                    x.inv.FinancialYearId == scope.ActiveFyId &&
                    x.inv.InvoiceDate >= scope.FyStart &&
                    x.inv.InvoiceDate < beforeDate)
                .Select(x => x.item.BatchNo)
                .ToListAsync();
            // Null and empty batch numbers are treated as the same batch, so a null batchNo also
            // matches lines stored with an empty string. Comparison is ordinal and case-sensitive.
            return rows.Count(b => (b ?? "") == (batchNo ?? ""));
        }

        /// <summary>
        /// Counts the product's open purchase return challan lines for <paramref name="batchNo"/>
        /// in the scope's financial year, dated before <paramref name="beforeDate"/>.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> ReturnChallanTotalAsync(
            int productId,
            MovementQueryScope scope,
            DateTime beforeDate,
            string? batchNo,
            YearDbContext yearCtx)
        {
            // Only items whose SourceDisposition is 0 count; any other disposition is left out of
            // the total.
            var rows = await yearCtx.PurchaseReturnChallanItems.AsNoTracking()
                .Where(item =>
                    item.ProductId == productId &&
                    item.SourceDisposition == 0)
                .Join(
                    yearCtx.PurchaseReturnChallans.AsNoTracking()
                        .Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                    item => item.PurchaseReturnChallanId,
                    ch => ch.Id,
                    (item, ch) => new { item, ch })
                .Where(x =>
                    x.ch.ChallanDate >= scope.FyStart &&
                    x.ch.ChallanDate < beforeDate)
                .Select(x => x.item.BatchNo)
                .ToListAsync();
            // Same null-equals-empty batch rule as the purchase invoice count, keeping both totals
            // comparable.
            return rows.Count(b => (b ?? "") == (batchNo ?? ""));
        }
    }
}
