/*
 * Builds printable document bundles for sales return and purchase return challans. Each builder
 * checks that the firm's print details are configured, loads the challan with its items from the
 * active year database, then reads the party and all referenced products from the master database.
 * Items are sorted and mapped to bill lines, which, with the challan totals and the format for the
 * document kind, go through BuildDocument and CreateBundle. An unconfigured firm or a missing
 * challan yields a failed bundle with a message. Printing a purchase return challan builds its
 * bundle and hands it to PrintBundle.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    public BillDocumentBundle GetSalesReturnChallanBundle(int challanId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        // Challans come from the active year context while parties and products come from the
        // master context, so they are read separately and joined in memory; both contexts are
        // disposed when the method returns.
        using var yearDb = _databaseManager.GetActiveYearContext();
        using var masterDb = _databaseManager.GetMasterContext();
        var challan = yearDb.SalesReturnChallans.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == challanId);
        if (challan is null) return BillDocumentBundle.Fail("Sales return challan not found.");
        var party = masterDb.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == challan.PartyId);
        var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
        // All distinct product ids are fetched in one query and keyed by id; an id absent from the
        // master leaves product null, and the item's own ProductId and HSN code are still passed
        // on.
        var products = masterDb.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN).Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        // Ordering by Id after LineNo keeps lines that share a LineNo in a fixed order.
        var bill = challan.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            // The taxable value is Amount less GSTAmount, floored at zero: Amount 1180 with GST
            // 180 gives 1000, while GST above the amount gives 0. Scheme quantity and scheme free
            // quantity are summed into one argument.
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, item.FreeQty, item.SchemeQty + item.SchemeFreeQty, item.Mrp, item.Rate, item.Discount1, item.Discount2, item.Discount3, item.Discount4, item.Discount, item.GSTRate, item.GSTAmount, Math.Max(0, item.Amount - item.GSTAmount), true, item.ConversionFactor, item.SchemeApplicationMode, item);
        }).ToList();
        var format = GetFormat(TransactionDocumentKind.SalesReturnChallan);
        // The header remark uses Remarks and falls back to Reason only when Remarks is null.
        var model = BuildDocument(firm, "SALES RETURN CHALLAN", challan.ChallanNo, challan.ChallanDate, party, bill, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal, format, DocumentPrintHeader.From(challan, challan.Remarks ?? challan.Reason));
        return CreateBundle(model, format, "Sales Return Challan " + challan.ChallanNo, "SALES RETURN CHALLAN", challan.ChallanNo, challan.ChallanDate, party, bill, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal);
    }

    public BillPrintResult PrintPurchaseReturnChallan(int challanId)
    {
        var bundle = GetPurchaseReturnChallanBundle(challanId);
        // The challan id and the "PurchaseReturnChallan" label travel with the bundle to
        // PrintBundle.
        return PrintBundle(bundle, "PurchaseReturnChallan", challanId);
    }

    public BillDocumentBundle GetPurchaseReturnChallanBundle(int challanId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured) return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        using var yearDb = _databaseManager.GetActiveYearContext();
        using var masterDb = _databaseManager.GetMasterContext();
        var challan = yearDb.PurchaseReturnChallans.AsNoTracking().Include(c => c.Items).FirstOrDefault(c => c.Id == challanId);
        if (challan is null) return BillDocumentBundle.Fail("Purchase return challan not found.");
        var party = masterDb.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == challan.PartyId);
        var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = masterDb.Products.AsNoTracking().Include(p => p.CompanyDivision).Include(p => p.HSN).Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        var bill = challan.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            // Unlike sales returns, free quantity, all discounts and the scheme mode are passed as
            // zero, and MRP comes from the product master, or 0 when the product is not found.
            return BuildBillLine(product, item.ProductId, item.HSNCode, item.BatchNo, item.ExpiryDate, item.Qty, 0, item.SchemeQty + item.SchemeFreeQty, product?.Mrp ?? 0, item.Rate, 0, 0, 0, 0, 0, item.GSTRate, item.GSTAmount, Math.Max(0, item.Amount - item.GSTAmount), true, item.ConversionFactor, 0, item);
        }).ToList();
        var format = GetFormat(TransactionDocumentKind.PurchaseReturnChallan);
        var model = BuildDocument(firm, "PURCHASE RETURN CHALLAN", challan.ChallanNo, challan.ChallanDate, party, bill, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal, format, DocumentPrintHeader.From(challan, challan.Remarks ?? challan.Reason));
        return CreateBundle(model, format, "Purchase Return Challan " + challan.ChallanNo, "PURCHASE RETURN CHALLAN", challan.ChallanNo, challan.ChallanDate, party, bill, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal);
    }
}
