/*
 * Loads three kinds of stock movement for one product from the year database and turns each
 * matching document line into a MovementEvent. Sales invoice lines become outward events, salable
 * sales return challan lines become inward events, and self expiry lines become outward events.
 * Each loader filters and joins in the database without tracking, then maps the rows in memory.
 * Dates are cut to the day.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    private static async Task<List<MovementEvent>> LoadMovementSalesAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime fromDate, DateTime toDate)
    {
        // Return lines and lines that carry a SourceChallanNo are left out, so only direct sale
        // lines count. The financial year is checked on both the item and its invoice, and both
        // date bounds are inclusive.
        var rows = await yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(item => item.ProductId == productId && !item.IsReturnLine && item.SourceChallanNo == null && item.FinancialYearId == scope.ActiveFyId)
            .Join(yearCtx.SalesInvoices.AsNoTracking(), item => item.SalesInvoiceId, inv => inv.Id, (item, inv) => new { item, inv })
            .Where(x => x.inv.FinancialYearId == scope.ActiveFyId && x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate <= toDate)
            .ToListAsync();

        // Outward quantity includes free goods. For example, Qty 10 with FreeQty 2 gives
        // OutwardQty 12, and FreeQty 2 is also kept on its own.
        return rows.Select(r => new MovementEvent
        {
            Date = r.inv.InvoiceDate.Date,
            DocumentType = "Sales",
            DocumentNo = r.inv.InvoiceNo,
            DocumentId = r.inv.Id,
            PartyId = r.inv.PartyId,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty + r.item.FreeQty,
            FreeQty = r.item.FreeQty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.inv.Remarks,
            SortLine = r.item.LineNo
        }).ToList();
    }

    private static async Task<List<MovementEvent>> LoadMovementSalesReturnAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime fromDate, DateTime toDate)
    {
        // Only lines marked Salable are loaded. The financial year filter sits on the challan side
        // of the join, because the item rows are not filtered by year.
        var rows = await yearCtx.SalesReturnChallanItems.AsNoTracking()
            .Where(item => item.ProductId == productId && item.ReturnDisposition == SalesReturnDisposition.Salable)
            .Join(yearCtx.SalesReturnChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId), item => item.SalesReturnChallanId, ch => ch.Id, (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= fromDate && x.ch.ChallanDate <= toDate)
            .ToListAsync();

        // Inward quantity is Qty plus FreeQty, the same way sales compute outward quantity.
        return rows.Select(r => new MovementEvent
        {
            Date = r.ch.ChallanDate.Date,
            DocumentType = "Sales Ret Challan",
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

    private static async Task<List<MovementEvent>> LoadMovementSelfExpiryAsync(YearDbContext yearCtx, int productId, MovementQueryScope scope, DateTime fromDate, DateTime toDate)
    {
        // There is no financial year id filter here. Instead the entry date must fall inside both
        // the year's FyStart to FyEnd range and the requested range, which is the overlap of the
        // two.
        var rows = await yearCtx.SelfExpiryEntryItems.AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.SelfExpiryEntries.AsNoTracking(), item => item.SelfExpiryEntryId, entry => entry.Id, (item, entry) => new { item, entry })
            .Where(x => x.entry.EntryDate >= scope.FyStart && x.entry.EntryDate <= scope.FyEnd && x.entry.EntryDate >= fromDate && x.entry.EntryDate <= toDate)
            .ToListAsync();

        // Amount is computed as Qty times Rate, so 5 at 12.50 gives 62.50. PartyId and FreeQty are
        // not set, and SortLine uses the item Id.
        return rows.Select(r => new MovementEvent
        {
            Date = r.entry.EntryDate.Date,
            DocumentType = "Self Expiry",
            DocumentNo = r.entry.EntryNo,
            DocumentId = r.entry.Id,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty,
            Rate = r.item.Rate,
            Amount = r.item.Qty * r.item.Rate,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.entry.Remarks,
            SortLine = r.item.Id
        }).ToList();
    }
}
