/*
 * Loads one product's stock movements from a year-scoped database context, turning purchase
 * invoice lines into inward events and sales challan, sales invoice and genuine purchase-return
 * challan lines into outward events. Each loader filters item rows by product, joins them to their
 * document header, limits both to the scope's active financial year and an inclusive date range,
 * and reads them untracked. The rows are then projected in memory into MovementEvent objects. The
 * two outward wrappers only combine or forward these loaders. Events come back in query order,
 * unsorted, with Date and SortLine available for later ordering.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Builds chronological inward/outward movement events for a single product.
///
/// INWARD document classes:
///   - PurchaseInvoice / PurchaseInvoiceItem  (qty + freeQty)
///
/// OUTWARD document classes:
///   - SalesChallan / SalesInvoice &amp; item tables
///   - PurchaseReturnChallan &amp; item table (genuine purchase returns only)
///
/// EXPIRY is displayed on every line regardless.
/// </summary>
public static partial class StockMovementReportBuilder
{
    /// <summary>
    /// Both item and header must carry the active FY id. The date bounds are inclusive and compared
    /// against the full InvoiceDate timestamp, so any time part on fromDate or toDate takes effect.
    /// </summary>
    public static async Task<List<MovementEvent>> LoadInwardAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Purchase Invoices are limited to the active FY. SourceChallanNo == null excludes
        // the invoice items that were taken over from a challan.
        var results = await yearCtx.PurchaseInvoiceItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId
                         && item.SourceChallanNo == null
                         && item.FinancialYearId == scope.ActiveFyId)
            .Join(yearCtx.PurchaseInvoices.AsNoTracking(),
                item => item.PurchaseInvoiceId, inv => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.inv.FinancialYearId == scope.ActiveFyId
                     && x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate <= toDate)
            .ToListAsync();

        // The projection runs after ToListAsync, so it is plain in-memory code. InwardQty counts
        // free goods as stock received: Qty 10 with FreeQty 2 gives InwardQty 12, and FreeQty 2 is
        // kept separately for display.
        return results.Select(r => new MovementEvent
        {
            Date = r.inv.InvoiceDate.Date,
            DocumentType = "Purchase",
            DocumentNo = r.inv.InvoiceNo,
            DocumentId = r.inv.Id,
            PartyId = r.inv.PartyId,
            BatchNo = r.item.BatchNo,
            InwardQty = r.item.Qty + r.item.FreeQty,
            FreeQty = r.item.FreeQty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.inv.Remarks,
            SortLine = r.item.LineNo,
        }).ToList();
    }

    /// <summary>
    /// SALES OUTWARD: sales challans followed by sales invoices of the active FY.
    /// </summary>
    public static async Task<List<MovementEvent>> LoadSalesOutwardAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // The two loaders are awaited one after the other because a single DbContext cannot run
        // overlapping queries.
        var challans = await LoadSalesChallanOutwardAsync(yearCtx, productId, scope, fromDate, toDate);

        var invoices = await LoadSalesInvoiceOutwardAsync(yearCtx, productId, scope, fromDate, toDate);

        // Every challan event precedes every invoice event here, whatever their dates. The caller
        // must sort by Date if it needs chronological order.
        return challans.Concat(invoices).ToList();
    }

    /// <summary>
    /// Only the challan header is filtered by financial year. Item rows are matched by product
    /// alone and reach the FY only through the join.
    /// </summary>
    public static async Task<List<MovementEvent>> LoadSalesChallanOutwardAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // The FY condition sits inside the joined header query, so challans from other years are
        // dropped before the date filter runs.
        var challans = await yearCtx.SalesChallanItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId)
            .Join(yearCtx.SalesChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.SalesChallanId, ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= fromDate && x.ch.ChallanDate <= toDate)
            .ToListAsync();

        // Outward quantity includes free goods, the same way purchases count them inward: Qty 5
        // with FreeQty 1 gives OutwardQty 6.
        return challans.Select(r => new MovementEvent
        {
            Date = r.ch.ChallanDate.Date,
            DocumentType = "Sales Challan",
            DocumentNo = r.ch.ChallanNo,
            DocumentId = r.ch.Id,
            PartyId = r.ch.PartyId,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty + r.item.FreeQty,
            FreeQty = r.item.FreeQty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.ch.Remarks,
            SortLine = r.item.LineNo,
        }).ToList();
    }

    /// <summary>
    /// Unlike the challan loader, this one checks the FY on both the item and the invoice header.
    /// </summary>
    public static async Task<List<MovementEvent>> LoadSalesInvoiceOutwardAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Items and headers must both be in the active FY. Only invoice lines with no
        // SourceChallanNo are taken, as for purchases.
        var invoices = await yearCtx.SalesInvoiceItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId && item.FinancialYearId == scope.ActiveFyId)
            .Join(yearCtx.SalesInvoices.AsNoTracking(),
                item => item.SalesInvoiceId, inv => inv.Id,
                (item, inv) => new { item, inv })
            .Where(x => x.inv.FinancialYearId == scope.ActiveFyId
                     && x.item.SourceChallanNo == null
                     && x.inv.InvoiceDate >= fromDate && x.inv.InvoiceDate <= toDate)
            .ToListAsync();

        // Date keeps only the day part of InvoiceDate, so same-day events tie on Date and can be
        // ordered by SortLine, which takes the item LineNo.
        return invoices.Select(r => new MovementEvent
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
            SortLine = r.item.LineNo,
        }).ToList();
    }

    /// <summary>
    /// PURCHASE-RETURN OUTWARD: genuine purchase-return challans of the active FY.
    /// </summary>
    public static Task<List<MovementEvent>> LoadPurchaseReturnOutwardAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
        => LoadPurchaseReturnOutwardChallansAsync(yearCtx, productId, scope, fromDate, toDate);

    /// <summary>
    /// Items are kept only when SourceDisposition is GenuinePurchaseReturn, so other dispositions
    /// never reach this report.
    /// </summary>
    public static async Task<List<MovementEvent>> LoadPurchaseReturnOutwardChallansAsync(
        YearDbContext yearCtx, int productId,
        StockMovementReportBuilder.MovementQueryScope scope,
        DateTime fromDate, DateTime toDate)
    {
        // Filtering by product and disposition before the join keeps the joined set to relevant
        // lines. The header query restricts results to the active FY.
        var results = await yearCtx.PurchaseReturnChallanItems
            .AsNoTracking()
            .Where(item => item.ProductId == productId
                        && item.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn)
            .Join(yearCtx.PurchaseReturnChallans.AsNoTracking().Where(ch => ch.FinancialYearId == scope.ActiveFyId),
                item => item.PurchaseReturnChallanId, ch => ch.Id,
                (item, ch) => new { item, ch })
            .Where(x => x.ch.ChallanDate >= fromDate && x.ch.ChallanDate <= toDate)
            .ToListAsync();

        // OutwardQty here is Qty alone, and FreeQty is left at its default. This differs from the
        // sales loaders, which add free quantity to the outward amount.
        return results.Select(r => new MovementEvent
        {
            Date = r.ch.ChallanDate.Date,
            DocumentType = "Purchase Ret Challan",
            DocumentNo = r.ch.ChallanNo,
            DocumentId = r.ch.Id,
            PartyId = r.ch.PartyId,
            BatchNo = r.item.BatchNo,
            OutwardQty = r.item.Qty,
            Rate = r.item.Rate,
            Amount = r.item.Amount,
            ExpiryDate = r.item.ExpiryDate,
            Remark = r.ch.Remarks,
            SortLine = r.item.LineNo,
        }).ToList();
    }
}
