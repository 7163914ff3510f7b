/*
 * Builds printable bundles for purchase invoices, credit notes, debit notes and sales challans,
 * and all four follow the same path. Each checks the firm print details, loads the record with its
 * items from the active-year context, and loads the party and products from the master context. It
 * then turns every item into a bill line with BuildBillLine and passes the lines and totals to
 * BuildDocument and CreateBundle. The Print* methods hand the resulting bundle to PrintBundle with
 * a kind string and the record id. A missing firm setup or a missing record returns
 * BillDocumentBundle.Fail with a message instead of a document.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Purchase invoices pass each line's taxable value as Amount minus GSTAmount, clamped at zero.
    /// For example, Amount 1180 with GST 180 gives 1000, and GST 200 on Amount 150 gives 0. The
    /// return flag is always false and the scheme mode is 0.
    /// </summary>
    public BillDocumentBundle GetPurchaseInvoiceBundle(int invoiceId)
    {
        // The firm check runs before either database context is opened, so an unconfigured firm
        // costs no queries.
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        // Transactions live in the active-year context, while parties and products live in the
        // master context. Both contexts are disposed at method end, after the lines have been
        // built with ToList.
        using var context = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        // Items are eagerly included so that one query loads the invoice and all of its lines.
        var invoice = context.PurchaseInvoices
            .AsNoTracking()
            .Include(i => i.Items)
            .FirstOrDefault(i => i.Id == invoiceId);

        if (invoice == null)
            return BillDocumentBundle.Fail("Purchase invoice not found.");

        // The party can be null when no matching row exists, and it is passed on unchanged to
        // BuildDocument and CreateBundle.
        var party = master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefault(p => p.Id == invoice.PartyId);

        // Distinct ids keep the Contains query small, and ToDictionary keys products by Id for
        // lookup per line.
        var productIds = invoice.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionary(p => p.Id);

        var lines = invoice.Items.OrderBy(i => i.LineNo).Select(item =>
        {
            // TryGetValue leaves product null for an id absent from master, so BuildBillLine also
            // receives the raw ProductId and the item itself.
            products.TryGetValue(item.ProductId, out var product);
            // SchemeQty and SchemeFreeQty are summed into a single scheme quantity argument. For
            // example, a scheme of 10 plus 2 free is passed as 12.
            return BuildBillLine(
                product,
                item.ProductId,
                item.HSNCode,
                item.BatchNo,
                item.ExpiryDate,
                item.Qty,
                item.FreeQty,
                item.SchemeQty + item.SchemeFreeQty,
                item.Mrp,
                item.Rate,
                item.Discount1,
                item.Discount2,
                item.Discount3,
                item.Discount4,
                item.Discount,
                item.GSTRate,
                item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount),
                false,
                item.ConversionFactor,
                0,
                item);
        }).ToList();

        // The print format is chosen by document kind, and the same format object goes to both
        // BuildDocument and CreateBundle.
        var format = GetFormat(TransactionDocumentKind.PurchaseInvoice);
        var document = BuildDocument(
            firm,
            "PURCHASE INVOICE",
            invoice.InvoiceNo,
            invoice.InvoiceDate,
            party,
            lines,
            invoice.SubTotal,
            invoice.Discount,
            invoice.GSTAmount,
            invoice.NetTotal,
            format,
            DocumentPrintHeader.From(invoice, invoice.Remarks, invoice.ChallanNo, invoice.ChallanDate, invoice.OrderNo, invoice.OrderDate));

        // CreateBundle receives the built document together with the same title, number, date,
        // party, lines and totals, plus a caption such as "Purchase Invoice" followed by the
        // invoice number.
        return CreateBundle(document, format,
            $"Purchase Invoice {invoice.InvoiceNo}", "PURCHASE INVOICE", invoice.InvoiceNo, invoice.InvoiceDate,
            party, lines, invoice.SubTotal, invoice.Discount, invoice.GSTAmount, invoice.NetTotal);
    }

    /// <summary>
    /// The kind string "SalesReturn" and the note id are passed to PrintBundle alongside the
    /// bundle, which may be a failure bundle.
    /// </summary>
    public BillPrintResult PrintCreditNote(int creditNoteId)
        => PrintBundle(GetCreditNoteBundle(creditNoteId), "SalesReturn", creditNoteId);

    /// <summary>
    /// Credit notes pass Amount straight through as the taxable value, with no GST subtraction.
    /// Slots three and four of the discount are passed as zero. The note's IsSalesReturn flag and
    /// each item's scheme mode are forwarded to BuildBillLine.
    /// </summary>
    public BillDocumentBundle GetCreditNoteBundle(int creditNoteId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        using var context = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var note = context.CreditNotes
            .AsNoTracking()
            .Include(c => c.Items)
            .FirstOrDefault(c => c.Id == creditNoteId);

        if (note == null)
            return BillDocumentBundle.Fail("Credit note not found.");

        var party = master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefault(p => p.Id == note.PartyId);

        // A null item collection becomes an empty list, which yields an empty product query and no
        // lines.
        var items = note.Items ?? new List<CreditNoteItem>();
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionary(p => p.Id);

        // Ordering by Id after LineNo keeps items that share a line number in a fixed order.
        var lines = items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            return BuildBillLine(
                product,
                item.ProductId,
                item.HSNCode,
                item.BatchNo,
                item.ExpiryDate,
                item.Qty,
                item.FreeQty,
                item.SchemeQty + item.SchemeFreeQty,
                item.Mrp,
                item.Rate,
                item.Discount1,
                item.Discount2,
                0m,
                0m,
                item.Discount,
                item.GSTRate,
                item.GSTAmount,
                item.Amount,
                note.IsSalesReturn,
                item.ConversionFactor,
                item.SchemeApplicationMode,
                item);
        }).ToList();

        // The title, and therefore the printed heading and bundle caption, switches on
        // IsSalesReturn.
        var title = note.IsSalesReturn ? "SALES RETURN / CREDIT NOTE" : "CREDIT NOTE";
        var format = GetFormat(TransactionDocumentKind.SalesReturn);
        // Credit notes have no document-level discount here, so zero is passed and note.Amount
        // serves as the subtotal.
        var document = BuildDocument(
            firm,
            title,
            note.NoteNo,
            note.NoteDate,
            party,
            lines,
            note.Amount,
            0m,
            note.GSTAmount,
            note.NetAmount,
            format,
            DocumentPrintHeader.From(note, note.Remarks ?? note.Reason));

        return CreateBundle(document, format,
            $"Credit Note {note.NoteNo}", title, note.NoteNo, note.NoteDate,
            party, lines, note.Amount, 0m, note.GSTAmount, note.NetAmount);
    }

    /// <summary>
    /// The kind string "PurchaseReturn" and the note id are passed to PrintBundle alongside the
    /// bundle.
    /// </summary>
    public BillPrintResult PrintDebitNote(int debitNoteId)
        => PrintBundle(GetDebitNoteBundle(debitNoteId), "PurchaseReturn", debitNoteId);

    /// <summary>
    /// Debit notes mirror credit notes, but MRP comes from the product master and the discount is
    /// derived from the line values. The scheme mode is fixed at zero.
    /// </summary>
    public BillDocumentBundle GetDebitNoteBundle(int debitNoteId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        using var context = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var note = context.DebitNotes
            .AsNoTracking()
            .Include(d => d.Items)
            .FirstOrDefault(d => d.Id == debitNoteId);

        if (note == null)
            return BillDocumentBundle.Fail("Debit note not found.");

        var party = master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefault(p => p.Id == note.PartyId);

        // A null item collection becomes an empty list, so the note prints with no lines.
        var items = note.Items ?? new List<DebitNoteItem>();
        var productIds = items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionary(p => p.Id);

        var lines = items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            // MRP is read from the matched master product, or is zero when none was found. For the
            // discount, Qty 10 at Rate 50 with Amount 450 gives an aggregate discount of 50.
            products.TryGetValue(item.ProductId, out var product);
            // No per-slot discounts are passed, only the aggregate discount: the gross Qty × Rate
            // less the taxable Amount stored on the line. The scheme application mode is fixed at
            // zero.
            return BuildBillLine(
                product,
                item.ProductId,
                item.HSNCode,
                item.BatchNo,
                item.ExpiryDate,
                item.Qty,
                item.FreeQty,
                item.SchemeQty + item.SchemeFreeQty,
                product?.Mrp ?? 0m,
                item.Rate,
                0m,
                0m,
                0m,
                0m,
                item.Qty * item.Rate - item.Amount,
                item.GSTRate,
                item.GSTAmount,
                item.Amount,
                note.IsPurchaseReturn,
                item.ConversionFactor,
                0,
                item);
        }).ToList();

        // The IsPurchaseReturn flag selects the title and is also forwarded per line to
        // BuildBillLine.
        var title = note.IsPurchaseReturn ? "PURCHASE RETURN / DEBIT NOTE" : "DEBIT NOTE";
        var format = GetFormat(TransactionDocumentKind.PurchaseReturn);
        var document = BuildDocument(
            firm,
            title,
            note.NoteNo,
            note.NoteDate,
            party,
            lines,
            note.Amount,
            0m,
            note.GSTAmount,
            note.NetAmount,
            format,
            DocumentPrintHeader.From(note, note.Remarks ?? note.Reason));

        return CreateBundle(document, format,
            $"Debit Note {note.NoteNo}", title, note.NoteNo, note.NoteDate,
            party, lines, note.Amount, 0m, note.GSTAmount, note.NetAmount);
    }

    /// <summary>
    /// The kind string "SalesChallan" and the challan id are passed to PrintBundle alongside the
    /// bundle.
    /// </summary>
    public BillPrintResult PrintSalesChallan(int challanId)
        => PrintBundle(GetSalesChallanBundle(challanId), "SalesChallan", challanId);

    /// <summary>
    /// Sales challans use the full set of four discount slots and pass taxable value as Amount
    /// minus GST, clamped at zero, as invoices do. Each item supplies its own return flag and
    /// scheme mode.
    /// </summary>
    public BillDocumentBundle GetSalesChallanBundle(int challanId)
    {
        var firm = _firmContext.GetPrintDetails();
        if (!firm.IsConfigured)
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");

        using var context = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        var challan = context.SalesChallans
            .AsNoTracking()
            .Include(c => c.Items)
            .FirstOrDefault(c => c.Id == challanId);

        if (challan == null)
            return BillDocumentBundle.Fail("Sales challan not found.");

        var party = master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefault(p => p.Id == challan.PartyId);

        // Unlike the note methods, challan items are read directly with no empty-list fallback.
        var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
        var products = master.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.HSN)
            .Where(p => productIds.Contains(p.Id))
            .ToDictionary(p => p.Id);

        // Lines are sorted by LineNo, then Id, for a fixed print order.
        var lines = challan.Items.OrderBy(i => i.LineNo).ThenBy(i => i.Id).Select(item =>
        {
            products.TryGetValue(item.ProductId, out var product);
            return BuildBillLine(
                product,
                item.ProductId,
                item.HSNCode,
                item.BatchNo,
                item.ExpiryDate,
                item.Qty,
                item.FreeQty,
                item.SchemeQty + item.SchemeFreeQty,
                item.Mrp,
                item.Rate,
                item.Discount1,
                item.Discount2,
                item.Discount3,
                item.Discount4,
                item.Discount,
                item.GSTRate,
                item.GSTAmount,
                Math.Max(0, item.Amount - item.GSTAmount),
                item.IsReturnLine,
                item.ConversionFactor,
                item.SchemeApplicationMode,
                item);
        }).ToList();

        // The format is chosen by the SalesChallan kind. The header carries only the challan's
        // remarks, with no order or challan references.
        var format = GetFormat(TransactionDocumentKind.SalesChallan);
        var document = BuildDocument(
            firm,
            "SALES CHALLAN",
            challan.ChallanNo,
            challan.ChallanDate,
            party,
            lines,
            challan.SubTotal,
            challan.Discount,
            challan.GSTAmount,
            challan.NetTotal,
            format,
            DocumentPrintHeader.From(challan, challan.Remarks));

        // The bundle caption is "Sales Challan" followed by the challan number, and the totals are
        // the challan's stored SubTotal, Discount, GSTAmount and NetTotal.
        return CreateBundle(document, format,
            $"Sales Challan {challan.ChallanNo}", "SALES CHALLAN", challan.ChallanNo, challan.ChallanDate,
            party, lines, challan.SubTotal, challan.Discount, challan.GSTAmount, challan.NetTotal);
    }

}
