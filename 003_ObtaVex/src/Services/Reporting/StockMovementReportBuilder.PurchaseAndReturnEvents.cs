/*
 * Each builder turns the line items of one document kind for a single product into MovementEvent
 * rows: it joins items to their header, filters by product and an inclusive date window in the
 * database, then maps each result in memory. Purchase challans, purchase invoices and salable
 * sales returns produce inward quantities, and genuine purchase returns produce outward ones. The
 * builders share no state, so callers can run them in any order and merge the lists, using Date
 * and SortLine to order lines.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Builds stock-movement events for product-ledger-detail in a caller-supplied scope
/// (current FY, full product history, or an arbitrary date range). Callers supply the
/// scope and a YearDbContext bound to that DB. Every query is AsNoTracking.
/// </summary>
public static partial class StockMovementReportBuilder
{
    public static async Task<List<MovementEvent>> BuildPurchaseInwardAsync(
        YearDbContext yearCtx, int productId, MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Unlike the other builders, the year is chosen by FinancialYearId equal to
        // scope.ActiveFyId rather than by the FyStart/FyEnd dates, and only fromDate..toDate (both
        // inclusive) narrows the rows further.
        var rows = await yearCtx.PurchaseChallanItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.PurchaseChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.PurchaseChallanId,
                ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= fromDate && x.ch.ChallanDate <= toDate)
            .ToListAsync();

        // InwardQty counts free goods as stock received, so Qty 10 with FreeQty 2 gives InwardQty
        // 12, with FreeQty 2 kept alongside. Date is truncated to midnight only after filtering,
        // so the window compares the stored value including any time part.
        return rows.Select(r => new MovementEvent
        {
            Date = r.ch.ChallanDate.Date,
            DocumentType = "Purchase Challan",
            DocumentNo = r.ch.ChallanNo,
            DocumentId = r.ch.Id,
            PartyId = r.ch.PartyId,
            BatchNo = r.item.BatchNo,
            InwardQty = r.item.Qty + r.item.FreeQty,
            FreeQty = r.item.FreeQty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.ch.Remarks,
            SortLine = r.item.LineNo
        }).ToList();
    }

    public static async Task<List<MovementEvent>> BuildPurchaseInvoiceInwardAsync(
        YearDbContext yearCtx, int productId, MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // The product filter sits after the join here, and the invoice date must fall inside both
        // the scope's FyStart..FyEnd and fromDate..toDate, which in effect is their intersection.
        var rows = await yearCtx.PurchaseInvoiceItems.AsNoTracking()
            .Join(yearCtx.PurchaseInvoices.AsNoTracking(),
                item => item.PurchaseInvoiceId,
                inv => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.item.ProductId == productId
                        && x.inv.InvoiceDate >= scope.FyStart && x.inv.InvoiceDate <= scope.FyEnd
                        && x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate <= toDate)
            .ToListAsync();

        // Every row gets the same fixed remark text. The query does not filter out invoices that
        // have a matching challan.
        return rows
            .Select(r => new MovementEvent
            {
                Date = r.inv.InvoiceDate.Date,
                DocumentType = "Invoice Posted (no challan derived e-way bill)",
                DocumentNo = r.inv.InvoiceNo,
                DocumentId = r.inv.Id,
                PartyId = r.inv.PartyId,
                BatchNo = r.item.BatchNo,
                InwardQty = r.item.Qty + r.item.FreeQty,
                FreeQty = r.item.FreeQty,
                Rate = r.item.Rate,
                Amount = r.item.Amount,
                ExpiryDate = r.item.ExpiryDate,
                Remark = "Prefer PI row with challan shortcut; this row appears when no matching PC exists (in-scope window).",
                SortLine = r.item.LineNo
            }).ToList();
    }

    /// <summary>
    /// The returnChallanItemIdSet parameter defaults to null, so callers that pass nothing get
    /// every salable credit-note line in the window.
    /// </summary>
    public static async Task<List<MovementEvent>> BuildSalesReturnInwardAsync(
        YearDbContext yearCtx, int productId, MovementQueryScope scope,
        DateTime fromDate, DateTime toDate,
        HashSet<int>? returnChallanItemIdSet = null)
    {
        // Only lines whose disposition is Salable count as stock coming back. Both enum
        // sides are cast to int so the comparison runs as a plain integer match in the query.
        var rows = await yearCtx.CreditNoteItems.AsNoTracking()
            .Where(item => item.ProductId == productId && (int)item.ReturnDisposition == (int)SalesReturnDisposition.Salable)
            .Join(yearCtx.CreditNotes.AsNoTracking(),
                item => item.CreditNoteId,
                note => note.Id,
                (item, note) => new { item, note })
            .Where(x => x.note.NoteDate >= scope.FyStart && x.note.NoteDate <= scope.FyEnd
                        && x.note.NoteDate >= fromDate && x.note.NoteDate <= toDate)
            .ToListAsync();

        // The optional set holds credit-note item ids to drop and is applied in memory after the
        // query. A null or empty set keeps every row, while each listed id removes that line.
        return rows
            .Where(r => returnChallanItemIdSet == null || !returnChallanItemIdSet.Contains(r.item.Id))
            .Select(r => new MovementEvent
            {
                Date = r.note.NoteDate.Date,
                DocumentType = "Sales Return",
                DocumentNo = r.note.NoteNo,
                DocumentId = r.note.Id,
                PartyId = r.note.PartyId,
                BatchNo = r.item.BatchNo,
                InwardQty = r.item.Qty + r.item.FreeQty,
                FreeQty = r.item.FreeQty,
                Rate = r.item.Rate,
                Amount = r.item.Amount,
                Mrp = r.item.Mrp,
                ExpiryDate = r.item.ExpiryDate,
                Remark = r.note.Remarks ?? r.note.Reason,
                SortLine = r.item.LineNo
            }).ToList();
    }

    /// <summary>
    /// Purchase returns produce outward movement, so this builder sets OutwardQty and leaves
    /// InwardQty unset.
    /// </summary>
    public static async Task<List<MovementEvent>> BuildPurchaseReturnOutwardAsync(
        YearDbContext yearCtx, int productId, MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Only items marked GenuinePurchaseReturn with no SourceChallanNo are taken, so lines that
        // carry a source challan number never appear in this list.
        var rows = await yearCtx.DebitNoteItems.AsNoTracking()
            .Where(item => item.ProductId == productId
                           && item.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn
                           && item.SourceChallanNo == null)
            .Join(yearCtx.DebitNotes.AsNoTracking(),
                item => item.DebitNoteId,
                note => note.Id,
                (item, note) => new { item, note })
            .Where(x => x.note.NoteDate >= scope.FyStart && x.note.NoteDate <= scope.FyEnd
                        && x.note.NoteDate >= fromDate && x.note.NoteDate <= toDate)
            .ToListAsync();

        // OutwardQty again adds FreeQty to Qty. Remark uses the note's Remarks and falls back to
        // Reason when Remarks is null, the same rule as sales returns.
        return rows.Select(r => new MovementEvent
        {
            Date = r.note.NoteDate.Date,
            DocumentType = "Purchase Return",
            DocumentNo = r.note.NoteNo,
            DocumentId = r.note.Id,
            PartyId = r.note.PartyId,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty + r.item.FreeQty,
            FreeQty = r.item.FreeQty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.note.Remarks ?? r.note.Reason,
            SortLine = r.item.LineNo
        }).ToList();
    }
}
