/*
 * Turns one product's sales invoice lines into outward stock movement events. Bonus lines are left
 * out, and the query joins invoice lines to invoices in the year database without change tracking.
 * The joined rows are loaded in full before being mapped.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

public static partial class StockMovementReportBuilder
{
    public static async Task<List<MovementEvent>> BuildSalesOutwardAsync(
        YearDbContext yearCtx, int productId, MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Both the financial year bounds and the requested range are applied, so only dates inside
        // both are returned. The query runs once, at ToListAsync.
        var rows = await yearCtx.InvoiceItems.AsNoTracking()
            .Join(yearCtx.SalesInvoices.AsNoTracking(),
                item => item.InvoiceId,
                inv => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.item.ProductId == productId
                        && !x.item.IsBonus
                        && x.inv.InvoiceDate >= scope.FyStart && x.inv.InvoiceDate <= scope.FyEnd
                        && x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate <= toDate)
            .ToListAsync();

        // Date drops the time of day. SortLine carries the line number, which keeps the order of
        // lines within the same bill.
        return rows.Select(r => new MovementEvent
        {
            Date = r.inv.InvoiceDate.Date,
            DocumentType = "Sales Bill",
            DocumentNo = r.inv.InvoiceNo,
            DocumentId = r.inv.Id,
            PartyId = r.inv.PartyId,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.inv.Remarks,
            SortLine = r.item.LineNo
        }).ToList();
    }
}
