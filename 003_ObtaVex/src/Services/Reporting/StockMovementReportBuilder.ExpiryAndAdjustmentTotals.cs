/*
 * Totals self-expiry and stock-adjustment quantities for one product from the financial-year start
 * up to, but excluding, a cutoff date, optionally narrowed to one batch. Each method joins item
 * rows to their parent entries to filter by entry date, loads only batch and quantity, then
 * filters by batch in memory and sums.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Sum of <see cref="SelfExpiryEntryItem.Qty" /> in <c>[scope.FyStart, beforeDate)</c>.
    /// A null / empty <paramref name="batchNo" /> counts every row of the product regardless of batch.
    /// </summary>
    public static async Task<decimal> GetSelfExpiryTotalAsync(
        int productId,
        MovementQueryScope scope,
        DateTime beforeDate,
        string? batchNo,
        YearDbContext yearCtx)
    {
        // The date range is half-open: with FyStart 1 April and beforeDate 1 May, an entry dated 1
        // May is excluded. Batch is not filtered in the query, so every dated row of the product
        // is loaded.
        var matching = await yearCtx.SelfExpiryEntryItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.SelfExpiryEntries.AsNoTracking(),
                  item => item.SelfExpiryEntryId,
                  entry => entry.Id,
                  (item, entry) => new { Item = item, Entry = entry })
            .Where(x => x.Entry.EntryDate >= scope.FyStart && x.Entry.EntryDate < beforeDate)
            .Select(x => new { x.Item.BatchNo, x.Item.Qty })
            .ToListAsync();

        // A whitespace-only batchNo also counts every batch. Otherwise matching ignores case, so
        // "b12" matches "B12", and rows with a null BatchNo are skipped. No rows gives 0.
        return matching
            .Where(x => string.IsNullOrWhiteSpace(batchNo)
                || string.Equals(x.BatchNo, batchNo, System.StringComparison.OrdinalIgnoreCase))
            .Sum(x => x.Qty);
    }

    /// <summary>Sum of <see cref="StockAdjustmentEntryItem.AdjustmentQty" /> in <c>[scope.FyStart, beforeDate)</c>.</summary>
    public static async Task<decimal> GetStockAdjustmentTotalAsync(
        int productId,
        MovementQueryScope scope,
        DateTime beforeDate,
        string? batchNo,
        YearDbContext yearCtx)
    {
        // Unlike the expiry query, entries must also carry FinancialYearId equal to
        // scope.ActiveFyId before the date range applies.
        var matching = await yearCtx.StockAdjustmentEntryItems.AsNoTracking()
            .Where(x => x.ProductId == productId)
            .Join(yearCtx.StockAdjustmentEntries.AsNoTracking()
                  .Where(x => x.FinancialYearId == scope.ActiveFyId),
                  item => item.StockAdjustmentEntryId,
                  entry => entry.Id,
                  (item, entry) => new { Item = item, Entry = entry })
            .Where(x => x.Entry.EntryDate >= scope.FyStart && x.Entry.EntryDate < beforeDate)
            .Select(x => new { x.Item.BatchNo, x.Item.AdjustmentQty })
            .ToListAsync();

        // Batch matching follows the same rules as the self-expiry total, and no matching rows
        // gives 0.
        return matching
            .Where(x => string.IsNullOrWhiteSpace(batchNo)
                || string.Equals(x.BatchNo, batchNo, System.StringComparison.OrdinalIgnoreCase))
            .Sum(x => x.AdjustmentQty);
    }
}
