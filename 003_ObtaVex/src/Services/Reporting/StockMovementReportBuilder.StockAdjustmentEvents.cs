/*
 * Turns one product's stock adjustment lines into events for the stock movement report. Each line
 * is joined to its entry header and kept only when the entry date falls inside both the financial
 * year scope and the requested range. Each kept line then becomes one MovementEvent.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<List<MovementEvent>> LoadMovementStockAdjustmentAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime fromDate, DateTime toDate)
    {
        var rows = await yearCtx.StockAdjustmentEntryItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.StockAdjustmentEntries.AsNoTracking(), item => item.StockAdjustmentEntryId, entry => entry.Id, (item, entry) => new { item, entry })
            .Where(x => x.entry.EntryDate >= scope.FyStart && x.entry.EntryDate <= scope.FyEnd && x.entry.EntryDate >= fromDate && x.entry.EntryDate <= toDate)
            .ToListAsync();

        return rows.Select(r => new MovementEvent
        {
            Date = r.entry.EntryDate.Date,
            DocumentType = "Stock Adj",
            DocumentNo = r.entry.EntryNo,
            DocumentId = r.entry.Id,
            BatchNo = r.item.BatchNo,
            InwardQty = r.item.AdjustmentType == BillAdjustmentType.Add ? r.item.Qty : 0m,
            OutwardQty = r.item.AdjustmentType == BillAdjustmentType.Less ? r.item.Qty : 0m,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.entry.Remarks,
            SortLine = r.item.Id
        }).ToList();
    }
}
