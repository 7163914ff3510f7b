/*
 * Counts one product's credit-note items with ReturnDisposition 0 whose note date falls from the
 * scope's FyStart up to, but not including, beforeDate, leaving out items whose source is in the
 * given id set.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;
using ObtaVex.Services.Reporting;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<int> CountPriorChallanSourceItemsOutsideFyRangeAsync(
        YearDbContext yearCtx,
        int productId,
        MovementQueryScope scope,
        DateTime beforeDate,
        HashSet<int> returnChallanItemIdSet,
        string? batchNo)
    {
        // Only the source id and batch are loaded; the id-set and batch filters then run in memory
        // on that list.
        var rows = await yearCtx.CreditNoteItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                && item.ReturnDisposition == 0)
            .Join(yearCtx.CreditNotes.AsNoTracking(),
                item => item.CreditNoteId,
                note => note.Id,
                (item, note) => new { item, note })
            .Where(x => x.note.NoteDate >= scope.FyStart
                && x.note.NoteDate < beforeDate)
            .Select(x => new
            {
                SourceItemId = x.item.SourceItemId,
                BatchNo = x.item.BatchNo
            })
            .ToListAsync();

        // An item with no SourceItemId is never excluded by the set; for example, source ids 5,
        // null and 9 with set {5} count 2 when MatchesBatch accepts every batch.
        return rows.Count(r => !(r.SourceItemId.HasValue && returnChallanItemIdSet.Contains(r.SourceItemId.Value))
            && MatchesBatch(batchNo, r.BatchNo));
    }
}
