/*
 * Counts one product's stock-entry or stock-adjustment rows in the active financial year, dated
 * from the year's start up to but not including a cutoff date. Both methods fetch only the batch
 * numbers, then apply the same batch rule to them in memory.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Inventory;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<int> CountAdjustmentEntryRowsAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string? batchNo)
    {
        // Items carry the product and quantity, while the year and date sit on the parent entry,
        // so the join is needed to scope both; zero-quantity lines are dropped.
        var adjEntries = await (from item in yearCtx.StockAdjustmentEntryItems.AsNoTracking()
                                    .Where(item => item.ProductId == productId && item.AdjustmentQty != 0m)
                                join entry in yearCtx.StockAdjustmentEntries.AsNoTracking()
                                    .Where(entry => entry.FinancialYearId == scope.ActiveFyId)
                                    on item.StockAdjustmentEntryId equals entry.Id
                                where entry.EntryDate >= scope.FyStart
                                      && entry.EntryDate < beforeDate
                                select item.BatchNo)
            .ToListAsync();

        // Blank or placeholder batches always count, as does every row when batchNo is null; with
        // batchNo "B1", rows "b1", "" and "B2" give 2.
        return adjEntries.Count(bn =>
            string.IsNullOrWhiteSpace(bn) || StockBatchService.IsPlaceholderBatch(bn)
            || batchNo is null || string.Equals(bn, batchNo, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<int> CountStockEntryRowsAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime beforeDate, string? batchNo)
    {
        var stockEntries = await yearCtx.StockEntries.AsNoTracking()
            .Where(se => se.ProductId == productId
                         && se.FinancialYearId == scope.ActiveFyId
                         && se.EntryDate >= scope.FyStart
                         && se.EntryDate < beforeDate
                         && se.Qty != 0)
            .Select(se => se.BatchNo)
            .ToListAsync();

        // The same batch rule as for adjustments, so an unbatched entry counts toward every batch.
        return stockEntries.Count(bn =>
            string.IsNullOrWhiteSpace(bn) || StockBatchService.IsPlaceholderBatch(bn)
            || batchNo is null || string.Equals(bn, batchNo, StringComparison.OrdinalIgnoreCase));
    }
}
