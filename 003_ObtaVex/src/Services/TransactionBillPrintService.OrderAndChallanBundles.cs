/*
 * Builds printable bill document bundles for sales quotations, sales orders, purchase orders and
 * purchase challans, and prints purchase and sales return challans. Each Get...Bundle method
 * follows one path: check the firm's print details, open the active-year and master database
 * contexts, load the document header with its items, look up the party and the products, turn the
 * items into bill lines, choose a print format, build a FlowDocument and wrap it with
 * CreateBundle. Failures return BillDocumentBundle.Fail with a user-facing message instead of
 * throwing. The Print methods pass a bundle to PrintBundle together with a document kind name and
 * the record id.
 */
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// The configured quotation format is narrowed to a trade full-page format or FullPageDetailed,
    /// and FullPageDetailed goes to BuildQuotationDocument rather than BuildDocument.
    /// </summary>
    public BillDocumentBundle GetSalesQuotationBundle(int quotationId)
    {
        var firm = _firmContext.GetPrintDetails();
        // This check comes before any database context is opened, so an unconfigured firm costs no
        // database work.
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        // Transactions live in the active-year context, while parties and products come from the
        // master context; both contexts are disposed when the method returns.
        using var db = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        // Items must be included because the line mapping below reads q.Items after this query has
        // run. No tracking is needed because nothing here is saved.
        var q = db.SalesQuotations.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == quotationId);
        if (q == null) return BillDocumentBundle.Fail("Sales quotation not found.");
        // The party is not checked for null; a missing party record is passed on to the document
        // builders as null.
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == q.PartyId);
        // Distinct keeps the id list short, so one query fetches every product the quotation uses
        // and the dictionary gives each line a keyed lookup.
        var productIds = q.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        var lines = q.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            // When the product is absent from the master database, product stays null and the line
            // is still built from the item's own ProductId, HSN code and batch data.
            products.TryGetValue(item.ProductId, out var product);
            // Scheme and scheme-free quantities are passed as one combined figure. The taxable
            // value is Amount minus GSTAmount, floored at zero: Amount 1180 with GST 180 gives
            // 1000, and GST larger than Amount gives 0. The false argument marks the line as not a
            // return line.
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, item.FreeQty, item.SchemeQty + item.SchemeFreeQty, item.Mrp, item.Rate,
                item.Discount1, item.Discount2, item.Discount3, item.Discount4, item.Discount, item.GSTRate, item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount), false, item.ConversionFactor, item.SchemeApplicationMode, item);
        }).ToList();
        // Any format other than a trade full-page format or FullPageDetailed is replaced with
        // GenerateTradeFullPage, so a quotation never uses a compact layout.
        var format = GetFormat(TransactionDocumentKind.SalesQuotation);
        if (!IsTradeFullPageFormat(format) && format != DocumentPrintFormat.FullPageDetailed)
            format = DocumentPrintFormat.GenerateTradeFullPage;
        FlowDocument doc;
        // Both branches receive the same totals and header; only the layout builder differs.
        if (IsTradeFullPageFormat(format))
        {
            doc = BuildTradeFullPageDocument(firm, "QUOTATION", q.QuotationNo, q.QuotationDate, party, lines, q.SubTotal, q.Discount, q.GSTAmount, q.NetTotal, format,
                DocumentPrintHeader.From(q, q.Remarks));
        }
        else
        {
            doc = BuildQuotationDocument(firm, "QUOTATION", q.QuotationNo, q.QuotationDate, party, lines, q.SubTotal, q.Discount, q.GSTAmount, q.NetTotal, format,
                DocumentPrintHeader.From(q, q.Remarks));
        }
        // CreateBundle receives the built document and also the raw header fields, lines and
        // totals.
        return CreateBundle(doc, format, "Sales Quotation " + q.QuotationNo,
            "QUOTATION", q.QuotationNo, q.QuotationDate, party, lines, q.SubTotal, q.Discount, q.GSTAmount, q.NetTotal);
    }

    /// <summary>
    /// Unlike quotations, sales orders use whatever format is configured; any non-trade format goes
    /// to BuildDocument.
    /// </summary>
    public BillDocumentBundle GetSalesOrderBundle(int orderId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        using var db = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var order = db.SalesOrders.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == orderId);
        if (order == null) return BillDocumentBundle.Fail("Sales order not found.");
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == order.PartyId);
        var productIds = order.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        var lines = order.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, item.FreeQty, item.SchemeQty + item.SchemeFreeQty, item.Mrp, item.Rate,
                item.Discount1, item.Discount2, item.Discount3, item.Discount4, item.Discount, item.GSTRate, item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount), false, item.ConversionFactor, item.SchemeApplicationMode, item);
        }).ToList();
        var format = GetFormat(TransactionDocumentKind.SalesOrder);
        // The header is built once and shared by both branches of the conditional below.
        var header = DocumentPrintHeader.From(order, order.Remarks);
        return CreateBundle(IsTradeFullPageFormat(format)
            ? BuildTradeFullPageDocument(firm, "SALES ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal, format, header)
            : BuildDocument(firm, "SALES ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal, format, header),
            format, "Sales Order " + order.OrderNo,
            "SALES ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal);
    }

    /// <summary>
    /// Follows the same loading and line mapping as sales orders, but with its own fallback format.
    /// </summary>
    public BillDocumentBundle GetPurchaseOrderBundle(int orderId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        using var db = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var order = db.PurchaseOrders.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == orderId);
        if (order == null) return BillDocumentBundle.Fail("Purchase order not found.");
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == order.PartyId);
        var productIds = order.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        var lines = order.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, item.FreeQty, item.SchemeQty + item.SchemeFreeQty, item.Mrp, item.Rate,
                item.Discount1, item.Discount2, item.Discount3, item.Discount4, item.Discount, item.GSTRate, item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount), false, item.ConversionFactor, item.SchemeApplicationMode, item);
        }).ToList();
        var format = GetFormat(TransactionDocumentKind.PurchaseOrder);
        // A format that is neither trade full-page nor FullPageDetailed falls back to
        // GeneralTradeFullPage here.
        if (!IsTradeFullPageFormat(format) && format != DocumentPrintFormat.FullPageDetailed)
            format = DocumentPrintFormat.GeneralTradeFullPage;
        var header = DocumentPrintHeader.From(order, order.Remarks);
        return CreateBundle(IsTradeFullPageFormat(format)
            ? BuildTradeFullPageDocument(firm, "PURCHASE ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal, format, header)
            : BuildDocument(firm, "PURCHASE ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal, format, header),
            format, "Purchase Order " + order.OrderNo,
            "PURCHASE ORDER", order.OrderNo, order.OrderDate, party, lines, order.SubTotal, order.Discount, order.GSTAmount, order.NetTotal);
    }

    /// <summary>
    /// The "PurchaseChallan" name and the id are passed to PrintBundle along with the bundle, and a
    /// failed bundle is handed on as is.
    /// </summary>
    public BillPrintResult PrintPurchaseChallan(int challanId) =>
        PrintBundle(GetPurchaseChallanBundle(challanId), "PurchaseChallan", challanId);

    /// <summary>
    /// Challans differ from the order and quotation methods in two ways: each line carries its own
    /// return flag, and the format is never narrowed or branched.
    /// </summary>
    public BillDocumentBundle GetPurchaseChallanBundle(int challanId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        using var db = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var challan = db.PurchaseChallans.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == challanId);
        if (challan == null) return BillDocumentBundle.Fail("Purchase challan not found.");
        var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == challan.PartyId);
        var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        var lines = challan.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            // IsReturnLine is taken from each item, so a single challan can mix supply lines and
            // return lines.
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, item.FreeQty, item.SchemeQty + item.SchemeFreeQty, item.Mrp, item.Rate,
                item.Discount1, item.Discount2, item.Discount3, item.Discount4, item.Discount, item.GSTRate, item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount), item.IsReturnLine, item.ConversionFactor, item.SchemeApplicationMode, item);
        }).ToList();
        var fmt = GetFormat(TransactionDocumentKind.PurchaseChallan);
        // BuildDocument is used for every configured format, including trade full-page ones.
        return CreateBundle(BuildDocument(firm, "PURCHASE CHALLAN", challan.ChallanNo, challan.ChallanDate, party, lines, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal, fmt,
            DocumentPrintHeader.From(challan, challan.Remarks)), fmt,
            "Purchase Challan " + challan.ChallanNo,
            "PURCHASE CHALLAN", challan.ChallanNo, challan.ChallanDate, party, lines, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal);
    }

    /// <summary>
    /// Sales return challans are printed through the same PrintBundle path under the
    /// "SalesReturnChallan" kind name.
    /// </summary>
    public BillPrintResult PrintSalesReturnChallan(int challanId) =>
        PrintBundle(GetSalesReturnChallanBundle(challanId), "SalesReturnChallan", challanId);
}
