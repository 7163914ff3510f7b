/*
 * Sums the returned quantity of one product batch from credit notes and from debit notes dated on
 * or after the financial-year start and strictly before a cut-off date. Each method joins note
 * items to their note headers without tracking, filters by product and date in the database, then
 * filters by batch in memory and adds paid and free quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<decimal> SumCreditNoteReturnsBeforeAsync(int productId, MovementQueryScope scope, DateTime beforeDate, HashSet<int> returnChallanItemIdSet, string batchNo, YearDbContext yearCtx)
    {
        // Only items with ReturnDisposition 0 are loaded, and the date range is half-open, so a
        // note dated exactly on beforeDate is excluded.
        var rows = await yearCtx.CreditNoteItems.AsNoTracking().Where((ObtaVex.Models.CreditNoteItem item) => item.ProductId == productId && item.ReturnDisposition == 0).Join(yearCtx.CreditNotes.AsNoTracking(), (ObtaVex.Models.CreditNoteItem item) => item.CreditNoteId, (CreditNote note) => note.Id, (ObtaVex.Models.CreditNoteItem item, CreditNote note) => new
        {
            item = item,
            note = note
        })
            .Where(x => x.note.NoteDate >= scope.FyStart && x.note.NoteDate < beforeDate)
            .Select(x => new
            {
                Qty = x.item.Qty,
                FreeQty = x.item.FreeQty,
                SourceItemId = x.item.SourceItemId,
                BatchNo = x.item.BatchNo
            }).ToListAsync();
        // Items of the requested batch without a source item are counted, and those whose source item is in the
        // return challan set are skipped so they are not counted twice. The filter runs in memory
        // after loading, and an empty result sums to 0.
        return rows.Where(r => r.BatchNo == batchNo && (r.SourceItemId == null || !returnChallanItemIdSet.Contains(r.SourceItemId.Value))).Sum(r => r.Qty + r.FreeQty);
    }

    private static async Task<decimal> SumDebitNoteReturnsBeforeAsync(int productId, MovementQueryScope scope, DateTime beforeDate, string batchNo, YearDbContext yearCtx)
    {
        // Items with a SourceChallanNo are excluded here, as are items whose SourceDisposition is
        // not 0.
        var rows = await yearCtx.DebitNoteItems.AsNoTracking().Where((ObtaVex.Models.DebitNoteItem item) => item.ProductId == productId && item.SourceDisposition == 0 && item.SourceChallanNo == null)
            .Join(yearCtx.DebitNotes.AsNoTracking(), (ObtaVex.Models.DebitNoteItem item) => item.DebitNoteId, (DebitNote note) => note.Id, (ObtaVex.Models.DebitNoteItem item, DebitNote note) => new
            {
                item = item,
                note = note
            })
            .Where(x => x.note.NoteDate >= scope.FyStart && x.note.NoteDate < beforeDate)
            .Select(x => new
            {
                BatchNo = x.item.BatchNo,
                Qty = x.item.Qty + x.item.FreeQty
            }).ToListAsync();
        // Batch matching uses C# string equality, which is case-sensitive. For example, matching
        // rows with 5+1 and 3+0 give 9.
        return rows.Where(x => x.BatchNo == batchNo).Sum(x => x.Qty);
    }
}
