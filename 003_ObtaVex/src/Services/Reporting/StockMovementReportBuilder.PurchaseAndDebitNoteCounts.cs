using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Pure builder for Batchwise Stock Movement rows.
/// </summary>
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Counts purchase challan lines for (productId, batchNo) in the active
    /// financial year, dated within [scope.FyStart, <paramref name="beforeDate"/>).
    /// </summary>
    public static async Task<int> CountPurchaseInBeforeAsync(
        this YearDbContext yearCtx, int productId,
        MovementQueryScope scope, DateTime beforeDate, string? batchNo)
    {
        // Only batch numbers are fetched, so every purchase line for the product in the date
        // window is loaded before the batch is matched.
        var pInRows = await yearCtx.PurchaseChallanItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.PurchaseChallans.AsNoTracking()
                      .Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                  item => item.PurchaseChallanId,
                  ch => ch.Id,
                  (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= scope.FyStart
                     && x.ch.ChallanDate < beforeDate)
            .Select(x => x.item.BatchNo)
            .ToListAsync();
        // The batch filter runs in memory, not in the database, so case is ignored: "b12" and
        // "B12" count as the same batch. A null batchNo matches only lines whose BatchNo is null.
        return pInRows.Count(b => string.Equals(b, batchNo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Counts debit note lines for (productId, batchNo) whose source
    /// disposition is the first disposition kind and which carry no source
    /// challan number, dated within [scope.FyStart, <paramref name="beforeDate"/>).
    /// </summary>
    public static async Task<int> CountDebitNoteReentriesBeforeAsync(
        this YearDbContext yearCtx, int productId,
        MovementQueryScope scope, DateTime beforeDate, string? batchNo)
    {
        // Unlike the purchase count, the debit note join applies no financial-year filter, so the
        // date window alone bounds the rows.
        var dnOutRows = await yearCtx.DebitNoteItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                        && item.SourceDisposition == 0
                        && item.SourceChallanNo == null)
            .Join(yearCtx.DebitNotes.AsNoTracking(),
                  item => item.DebitNoteId,
                  note => note.Id,
                  (item, note) => new { item, note })
            .Where(x => x.note.NoteDate >= scope.FyStart && x.note.NoteDate < beforeDate)
            .Select(x => x.item.BatchNo)
            .ToListAsync();
        // The same case-insensitive in-memory batch match applies here as in the purchase count.
        return dnOutRows.Count(b => string.Equals(b, batchNo, StringComparison.OrdinalIgnoreCase));
    }
}
