/*
 * Works out prior-movement totals for one product as the groundwork for a stock movement report's
 * opening figures. For each kind of stock document there is a pair of queries: one sums quantity
 * and one counts lines. Both take lines dated before a given day and inside the fiscal-year window
 * that MovementQueryScope carries. Every query is no-tracking, only reads from the YearDbContext
 * passed in, and can be narrowed to one batch. MovementEvent is a separate init-only row type for
 * single movements.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    /// <summary>Active FY id and date bounds. Opening amounts are restricted to <b>fiscal</b> prior activity ending on the day before range start.</summary>
    public readonly struct MovementQueryScope
    {
        /// <summary>
        /// Matched against the header's FinancialYearId by every query here except the credit note
        /// and debit note pairs, which filter on the date bounds alone.
        /// </summary>
        public int ActiveFyId { get; init; }

        /// <summary>
        /// Inclusive lower day bound. From stores it with the time cut off, so comparing a
        /// document's .Date against it takes in the whole first day.
        /// </summary>
        public DateTime FyStart { get; init; }

        /// <summary>
        /// Inclusive upper day bound. Together with the strict "&lt; beforeDate" test, the window
        /// runs from FyStart to the earlier of FyEnd and the day before beforeDate. When beforeDate
        /// falls on or before FyStart, every sum and count in this file is zero.
        /// </summary>
        public DateTime FyEnd { get; init; }

        /// <summary>
        /// Copies the fiscal year id and truncates both dates to midnight, so the bounds line up
        /// with the .Date comparisons the queries make.
        /// </summary>
        public static MovementQueryScope From(FinancialYearReportScope fy) =>
            new()
            {
                ActiveFyId = fy.FinancialYearId,
                FyStart = fy.FyStartDate.Date,
                FyEnd = fy.FyEndDate.Date
            };
    }

    /// <summary>
    /// One movement row. All members are init-only, so values are set in an object initializer and
    /// can't change afterwards. The string members default to empty rather than null, while
    /// BatchNo, Remark and ExpiryDate may be null.
    /// </summary>
    public sealed class MovementEvent
    {
        public DateTime Date { get; init; }

        public string DocumentType { get; init; } = string.Empty;

        public string DocumentNo { get; init; } = string.Empty;

        /// <summary>Source header id — preserves insertion order when same calendar day + DocNo match (e.g. split tender).</summary>
        public int DocumentId { get; init; }

        public int PartyId { get; init; }

        public string? BatchNo { get; init; }

        public decimal InwardQty { get; init; }

        public decimal OutwardQty { get; init; }

        public decimal FreeQty { get; init; }

        public decimal Rate { get; init; }

        public decimal Amount { get; init; }

        public decimal Mrp { get; init; }

        public DateTime? ExpiryDate { get; init; }

        public string? Remark { get; init; }

        public int SortLine { get; init; }
    }

    /// <summary>
    /// Purchase invoice lines carried from a challan are left out, because their stock was
    /// already counted from the challan. Paid and free units both count as inward.
    /// </summary>
    private static async Task<decimal> SumPurchaseInvoiceInwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Shares one query with the count method through PurchaseInvoiceLinesBefore. Each line
        // adds Qty + FreeQty. The cast to decimal? lets an empty match come back as null, which
        // the ?? turns into 0.
        var q = PurchaseInvoiceLinesBefore(yearCtx, productId, beforeDate, scope, batchNo);
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountPurchaseInvoiceLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Counts rows, not quantity, so a line whose Qty and FreeQty are both zero still adds one.
        return await PurchaseInvoiceLinesBefore(yearCtx, productId, beforeDate, scope, batchNo).CountAsync();
    }

    /// <summary>
    /// Returns an unexecuted query that the sum and count methods each finish with their own
    /// Select/SumAsync or CountAsync. Each of those is a separate round trip to the database.
    /// </summary>
    private static IQueryable<PurchaseInvoiceItem> PurchaseInvoiceLinesBefore(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo)
    {
        // The header is reached through the PurchaseInvoice navigation, and dates are compared at
        // day level. A line timed late on the day before beforeDate counts, while one timed early
        // on beforeDate itself does not.
        var q = yearCtx.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SourceChallanNo == null && i.PurchaseInvoice.InvoiceDate.Date < beforeDate.Date
                        && i.PurchaseInvoice.FinancialYearId == scope.ActiveFyId && i.PurchaseInvoice.InvoiceDate.Date >= scope.FyStart
                        && i.PurchaseInvoice.InvoiceDate.Date <= scope.FyEnd);
        // A null batchNo skips batch filtering and totals all batches. An empty batchNo matches
        // lines whose BatchNo is null or empty, because null is folded to "" before comparing.
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return q;
    }

    private static async Task<decimal> SumPurchaseChallanInwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Unlike purchase invoices, no challan-source exclusion applies here. Every challan line
        // in the window counts as inward, free units included.
        var q = yearCtx.PurchaseChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.PurchaseChallan.ChallanDate.Date < beforeDate.Date
                        && i.PurchaseChallan.FinancialYearId == scope.ActiveFyId && i.PurchaseChallan.ChallanDate.Date >= scope.FyStart
                        && i.PurchaseChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // The same nullable-sum pattern as the invoice sum, so no matching lines gives 0 rather
        // than an exception.
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountPurchaseChallanLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // This filter covers the day before beforeDate and the active FY id and bounds. Every Sum/Count pair repeats the same filter, so a change
        // to one must be copied to its partner.
        var q = yearCtx.PurchaseChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.PurchaseChallan.ChallanDate.Date < beforeDate.Date
                        && i.PurchaseChallan.FinancialYearId == scope.ActiveFyId && i.PurchaseChallan.ChallanDate.Date >= scope.FyStart
                        && i.PurchaseChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Returns the number of challan lines, which can be nonzero while the matching sum is zero
        // if those lines carry no quantity.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumSalesInvoiceOutwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Outward total for sales invoices. Free units are added to Qty, so goods given free also
        // reduce stock.
        var q = yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesInvoice.InvoiceDate.Date < beforeDate.Date
                        && i.SalesInvoice.FinancialYearId == scope.ActiveFyId && i.SalesInvoice.InvoiceDate.Date >= scope.FyStart
                        && i.SalesInvoice.InvoiceDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountSalesInvoiceLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Same filter as the sales invoice sum, including the null-to-empty batch match.
        var q = yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesInvoice.InvoiceDate.Date < beforeDate.Date
                        && i.SalesInvoice.FinancialYearId == scope.ActiveFyId && i.SalesInvoice.InvoiceDate.Date >= scope.FyStart
                        && i.SalesInvoice.InvoiceDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count for the sales invoice window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumSalesChallanOutwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Sales challan lines count outward with Qty + FreeQty. Invoice lines are not checked
        // against challans here.
        var q = yearCtx.SalesChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesChallan.ChallanDate.Date < beforeDate.Date
                        && i.SalesChallan.FinancialYearId == scope.ActiveFyId && i.SalesChallan.ChallanDate.Date >= scope.FyStart
                        && i.SalesChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountSalesChallanLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        var q = yearCtx.SalesChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesChallan.ChallanDate.Date < beforeDate.Date
                        && i.SalesChallan.FinancialYearId == scope.ActiveFyId && i.SalesChallan.ChallanDate.Date >= scope.FyStart
                        && i.SalesChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count for the sales challan window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumCreditNoteInwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope, HashSet<int> returnChallanItemIdSet,
        string? batchNo = null)
    {
        // Credit note lines are taken by date bounds only, with no fiscal year id test. A line is
        // dropped when its SourceItemId is in returnChallanItemIdSet. Lines with a null
        // SourceItemId are always kept, and an empty set drops nothing. EF Core sends the set's
        // ids as an IN list.
        var q = yearCtx.CreditNoteItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.CreditNote.NoteDate.Date < beforeDate.Date
                        && i.CreditNote.NoteDate.Date >= scope.FyStart
                        && i.CreditNote.NoteDate.Date <= scope.FyEnd
                        && (i.SourceItemId == null || !returnChallanItemIdSet.Contains(i.SourceItemId.Value)));
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountCreditNoteLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope, HashSet<int> returnChallanItemIdSet,
        string? batchNo = null)
    {
        // Must receive the same returnChallanItemIdSet as the sum, or the count and quantity will
        // describe different lines.
        var q = yearCtx.CreditNoteItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.CreditNote.NoteDate.Date < beforeDate.Date
                        && i.CreditNote.NoteDate.Date >= scope.FyStart
                        && i.CreditNote.NoteDate.Date <= scope.FyEnd
                        && (i.SourceItemId == null || !returnChallanItemIdSet.Contains(i.SourceItemId.Value)));
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count after the return-challan exclusion.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumSalesReturnChallanInwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Sales return challan lines count inward with Qty + FreeQty, and the header's fiscal year
        // id must match.
        var q = yearCtx.SalesReturnChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesReturnChallan.ChallanDate.Date < beforeDate.Date
                        && i.SalesReturnChallan.FinancialYearId == scope.ActiveFyId && i.SalesReturnChallan.ChallanDate.Date >= scope.FyStart
                        && i.SalesReturnChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountSalesReturnChallanLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        var q = yearCtx.SalesReturnChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SalesReturnChallan.ChallanDate.Date < beforeDate.Date
                        && i.SalesReturnChallan.FinancialYearId == scope.ActiveFyId && i.SalesReturnChallan.ChallanDate.Date >= scope.FyStart
                        && i.SalesReturnChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count for the sales return challan window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumDebitNoteOutwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Debit note lines count outward with Qty + FreeQty. Like credit notes, they are filtered
        // by date bounds with no fiscal year id test.
        var q = yearCtx.DebitNoteItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.DebitNote.NoteDate.Date < beforeDate.Date
                        && i.DebitNote.NoteDate.Date >= scope.FyStart
                        && i.DebitNote.NoteDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        return await q.Select(i => (decimal?)(i.Qty + i.FreeQty)).SumAsync() ?? 0;
    }

    private static async Task<int> CountDebitNoteLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        var q = yearCtx.DebitNoteItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.DebitNote.NoteDate.Date < beforeDate.Date
                        && i.DebitNote.NoteDate.Date >= scope.FyStart
                        && i.DebitNote.NoteDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count for the debit note window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumPurchaseReturnChallanOutwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Purchase return challans are filtered on fiscal year id and bounds like the other
        // challans.
        var q = yearCtx.PurchaseReturnChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.PurchaseReturnChallan.ChallanDate.Date < beforeDate.Date
                        && i.PurchaseReturnChallan.FinancialYearId == scope.ActiveFyId && i.PurchaseReturnChallan.ChallanDate.Date >= scope.FyStart
                        && i.PurchaseReturnChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Only Qty is summed here; FreeQty is not added, unlike the other document sums in this
        // file.
        return await q.Select(i => (decimal?)i.Qty).SumAsync() ?? 0;
    }

    private static async Task<int> CountPurchaseReturnChallanLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        var q = yearCtx.PurchaseReturnChallanItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.PurchaseReturnChallan.ChallanDate.Date < beforeDate.Date
                        && i.PurchaseReturnChallan.FinancialYearId == scope.ActiveFyId && i.PurchaseReturnChallan.ChallanDate.Date >= scope.FyStart
                        && i.PurchaseReturnChallan.ChallanDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => (i.BatchNo ?? "") == (batchNo ?? ""));
        // Line count for the purchase return challan window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumStockAdjustmentSignedBeforeAsync(YearDbContext yearCtx, int productId,
        DateTime beforeDate, MovementQueryScope scope, string? batchNo = null)
    {
        // AdjustmentQty is added as stored, so positive and negative adjustments net out. For
        // example, lines of +5 and -2 give 3.
        var q = yearCtx.StockAdjustmentEntryItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.StockAdjustmentEntry.EntryDate.Date < beforeDate.Date
                        && i.StockAdjustmentEntry.FinancialYearId == scope.ActiveFyId
                        && i.StockAdjustmentEntry.EntryDate.Date >= scope.FyStart
                        && i.StockAdjustmentEntry.EntryDate.Date <= scope.FyEnd);
        // Exact equality: when batchNo is "", a line whose BatchNo is null does not match, unlike
        // the null-to-empty comparison used by the document queries above.
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        // The 0m default covers a product or batch with no adjustment lines in the window.
        return await q.Select(i => (decimal?)i.AdjustmentQty).SumAsync() ?? 0m;
    }

    private static async Task<int> CountStockAdjustmentLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope, string? batchNo = null)
    {
        // Counts every adjustment line, whichever way its quantity points.
        var q = yearCtx.StockAdjustmentEntryItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.StockAdjustmentEntry.EntryDate.Date < beforeDate.Date
                        && i.StockAdjustmentEntry.FinancialYearId == scope.ActiveFyId
                        && i.StockAdjustmentEntry.EntryDate.Date >= scope.FyStart
                        && i.StockAdjustmentEntry.EntryDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        // Line count for the adjustment window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumStockEntrySignedBeforeAsync(YearDbContext yearCtx, int productId,
        DateTime beforeDate, MovementQueryScope scope, string? batchNo = null)
    {
        // Stock entries carry their own date and FY id, with no header.
        var q = yearCtx.StockEntries.AsNoTracking()
            .Where(i => i.ProductId == productId && i.EntryDate.Date < beforeDate.Date
                        && i.FinancialYearId == scope.ActiveFyId && i.EntryDate.Date >= scope.FyStart
                        && i.EntryDate.Date <= scope.FyEnd);
        // Exact batch equality, as for adjustments, so null and empty batch numbers are kept
        // apart.
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        return await q.Select(i => (decimal?)i.Qty).SumAsync() ?? 0m;
    }

    private static async Task<int> CountStockEntryLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope, string? batchNo = null)
    {
        // Same filter as the stock entry sum, including the header-free date and fiscal year
        // fields.
        var q = yearCtx.StockEntries.AsNoTracking()
            .Where(i => i.ProductId == productId && i.EntryDate.Date < beforeDate.Date
                        && i.FinancialYearId == scope.ActiveFyId && i.EntryDate.Date >= scope.FyStart
                        && i.EntryDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        // Line count for the stock entry window.
        return await q.CountAsync();
    }

    private static async Task<decimal> SumSelfExpiryOutwardBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope,
        string? batchNo = null)
    {
        // Self-expiry lines are summed as outward using Qty only, within the header's fiscal year
        // id and bounds.
        var q = yearCtx.SelfExpiryEntryItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SelfExpiryEntry.EntryDate.Date < beforeDate.Date
                        && i.SelfExpiryEntry.FinancialYearId == scope.ActiveFyId && i.SelfExpiryEntry.EntryDate.Date >= scope.FyStart
                        && i.SelfExpiryEntry.EntryDate.Date <= scope.FyEnd);
        // Exact batch equality: a null batchNo includes all batches, and "" matches only lines
        // whose BatchNo is empty.
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        return await q.Select(i => (decimal?)i.Qty).SumAsync() ?? 0;
    }

    private static async Task<int> CountSelfExpiryLinesBeforeAsync(YearDbContext yearCtx, int productId, DateTime beforeDate,
        MovementQueryScope scope, string? batchNo = null)
    {
        var q = yearCtx.SelfExpiryEntryItems.AsNoTracking()
            .Where(i => i.ProductId == productId && i.SelfExpiryEntry.EntryDate.Date < beforeDate.Date
                        && i.SelfExpiryEntry.FinancialYearId == scope.ActiveFyId && i.SelfExpiryEntry.EntryDate.Date >= scope.FyStart
                        && i.SelfExpiryEntry.EntryDate.Date <= scope.FyEnd);
        if (batchNo != null)
            q = q.Where(i => i.BatchNo == batchNo);
        // Line count for the self-expiry window, using the same exact batch match as the sum.
        return await q.CountAsync();
    }
}
