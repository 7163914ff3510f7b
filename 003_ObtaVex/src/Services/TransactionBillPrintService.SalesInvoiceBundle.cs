/*
 * Loads one saved sales invoice or sales-return credit note from the active-year database, joins
 * its party and products from the master database, and turns each item into a bill line. Those
 * lines and the stored totals feed a FlowDocument builder and CreateBundle, which together produce
 * a BillDocumentBundle that TryApplyImportedTemplate may then replace with an imported layout.
 * PrintBundle prints either the imported paginator or the flow document and bumps the print count
 * only when printing succeeds. PreviewDocument and ApplyBillPageLayout size the FlowDocument to
 * A4, or half of A4 for half-page formats, before it is shown.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Prints saved sales and sales-return records as A4 bill documents.
/// </summary>
public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Returns a failed bundle instead of throwing when the firm is not configured or the record is
    /// missing. With isReturn set, documentId is looked up as a credit note; otherwise it is looked
    /// up as a sales invoice.
    /// </summary>
    private BillDocumentBundle BuildSalesInvoiceCore(int documentId, string title, bool isReturn = false)
    {
        var firm = _firmContext.GetPrintDetails();
        // Checked before any database context is opened, so an unconfigured firm fails without
        // touching the data.
        if (!firm.IsConfigured)
        {
            return BillDocumentBundle.Fail("Configure Main Firm Master before printing.");
        }

        // The year context holds the transactions and the master context holds parties and
        // products; both are disposed when the method returns.
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        if (isReturn)
        {
            // The IsSalesReturn filter makes the id of any other kind of credit note report "not
            // found" here.
            var note = year.CreditNotes
                .Include(c => c.Items)
                .AsNoTracking()
                .FirstOrDefault(c => c.Id == documentId && c.IsSalesReturn);
            if (note == null)
            {
                return BillDocumentBundle.Fail("Sales return not found.");
            }

            // The party may be null when the stored PartyId has no match; it is passed on as null,
            // and CreateBundle guards each party field with null-conditional access.
            var party = master.Parties
                .Include(p => p.City)
                .Include(p => p.State)
                .Include(p => p.Area)
                .Include(p => p.Root)
                .AsNoTracking()
                .FirstOrDefault(p => p.Id == note.PartyId);

            // Null Items are treated as empty, and duplicate product ids collapse so the products
            // are fetched in one query.
            var productIds = (note.Items ?? new List<CreditNoteItem>()).Select(i => i.ProductId).Distinct().ToList();
            // Keyed by product Id; an item whose product is absent from the master data gets a
            // null product at lookup.
            var products = master.Products
                .Include(p => p.CompanyDivision)
                .Include(p => p.HSN)
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionary(p => p.Id);

            var lines = (note.Items ?? new List<CreditNoteItem>())
                .OrderBy(i => i.LineNo)
                .Select(item =>
                {
                    products.TryGetValue(item.ProductId, out var product);
                    // The third and fourth discounts are passed as zero, where the invoice path
                    // passes Discount3 and Discount4. The stored Amount goes where the invoice
                    // path passes a taxable value, and true marks every line as a return.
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
                        true,
                        item.ConversionFactor,
                        item.SchemeApplicationMode,
                        item);
                })
                .ToList();

            // Retail returns get a fixed title and the retail invoice format from printer
            // settings; wholesale returns keep the caller's title and the sales-return format.
            var noteTitle = note.IsRetailSale ? "RETAIL SALE RETURN" : title;
            var noteFormat = note.IsRetailSale
                ? _printerSettings.GetSettings().RetailSalesInvoiceFormat
                : GetFormat(TransactionDocumentKind.SalesReturn);

            // Remarks fall back to Reason, and the challan and order fields are left null because
            // the credit note supplies none.
            var noteHeader = DocumentPrintHeader.From(note, note.Remarks ?? note.Reason, null, null, null, null);
            // Retail returns reuse the sales invoice layout. Amount is the sale subtotal, return
            // subtotal and credit are zero, and NetAmount is the displayed total. Wholesale
            // returns use the generic document builder.
            var result = CreateBundle(
                note.IsRetailSale
                    ? BuildSalesInvoiceDocument(firm, noteTitle, note.NoteNo, note.NoteDate, party, lines,
                        note.Amount, 0m, note.GSTAmount, note.NetAmount, note.Amount, 0m, 0m,
                        note.NetAmount,
                        System.Array.Empty<SalesInvoiceCreditAdjustment>(),
                        noteFormat, noteHeader)
                    : BuildDocument(firm, noteTitle, note.NoteNo, note.NoteDate, party, lines,
                        note.Amount, 0m, note.GSTAmount, note.NetAmount, noteFormat, noteHeader),
                noteFormat,
                "Sales Return " + note.NoteNo,
                noteTitle,
                note.NoteNo,
                note.NoteDate,
                party,
                lines,
                note.Amount,
                0m,
                note.GSTAmount,
                note.NetAmount,
                note.IsRetailSale,
                note.IsRetailSale ? note.PatientEmail : null,
                note.IsRetailSale ? note.PatientName : null,
                note.IsRetailSale ? note.PatientMobile : null,
                note.IsRetailSale ? note.PatientPlace : null);

            // The document type and trade mode select which imported template, if any, may replace
            // the built bundle.
            return TryApplyImportedTemplate(result,
                note.IsRetailSale ? PrintDocumentType.RetailSalesReturn : PrintDocumentType.CreditNote,
                note.IsRetailSale ? PrintTradeMode.Retail : PrintTradeMode.Wholesale,
                firm, party, noteHeader, lines,
                note.Amount, 0m, note.GSTAmount, note.NetAmount);
        }

        // Credit adjustments are loaded with the items because the invoice layout prints them and
        // subtracts them from the displayed net.
        var invoice = year.SalesInvoices
            .Include(i => i.Items)
            .Include(i => i.CreditAdjustments)
            .AsNoTracking()
            .FirstOrDefault(i => i.Id == documentId);
        if (invoice == null)
        {
            return BillDocumentBundle.Fail("Sales invoice not found.");
        }

        var invoiceParty = master.Parties
            .Include(p => p.City)
            .Include(p => p.State)
            .Include(p => p.Area)
            .Include(p => p.Root)
            .AsNoTracking()
            .FirstOrDefault(p => p.Id == invoice.PartyId);

        var invoiceProductIds = invoice.Items.Select(i => i.ProductId).Distinct().ToList();
        var invoiceProducts = master.Products
            .Include(p => p.CompanyDivision)
            .Include(p => p.HSN)
            .AsNoTracking()
            .Where(p => invoiceProductIds.Contains(p.Id))
            .ToDictionary(p => p.Id);

        // ThenBy on Id keeps the print order stable when two items share a LineNo.
        var invoiceLines = invoice.Items
            .OrderBy(i => i.LineNo)
            .ThenBy(i => i.Id)
            .Select(item =>
            {
                invoiceProducts.TryGetValue(item.ProductId, out var product);
                // Taxable value is the amount less GST, floored at zero. For example, Amount 118
                // and GST 18 give 100, and GST larger than Amount gives 0.
                var taxable = System.Math.Max(0m, item.Amount - item.GSTAmount);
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
                    taxable,
                    item.IsReturnLine,
                    item.ConversionFactor,
                    item.SchemeApplicationMode,
                    item);
            })
            .ToList();

        // Retail lines use their stored Amount. Wholesale lines are recomputed as Qty times Rate
        // minus Discount plus GST, so 10 × 50 − 25 + 23.75 gives 498.75.
        var saleSubTotal = invoice.Items.Where(i => !i.IsReturnLine).Sum(i =>
            invoice.IsRetailSale ? i.Amount : (i.Qty * i.Rate - i.Discount + i.GSTAmount));
        // Return lines are totalled with the same formula so that sales and returns can be shown
        // separately on the invoice.
        var returnSubTotal = invoice.Items.Where(i => i.IsReturnLine).Sum(i =>
            invoice.IsRetailSale ? i.Amount : (i.Qty * i.Rate - i.Discount + i.GSTAmount));
        // Missing adjustments count as an empty list, giving a credit total of zero.
        var creditTotal = (invoice.CreditAdjustments ?? [])
            .Sum(a => a.AdjustedAmount);
        // Only the printed document shows this reduced figure: NetTotal 1000 with 150 of credit
        // prints 850. The bundle and the template still receive the stored NetTotal.
        var displayNetTotal = invoice.NetTotal - creditTotal;

        var format = invoice.IsRetailSale
            ? _printerSettings.GetSettings().RetailSalesInvoiceFormat
            : GetFormat(TransactionDocumentKind.SalesInvoice);

        // Unlike the return header, the invoice header carries the challan and order numbers and
        // dates.
        var header = DocumentPrintHeader.From(invoice, invoice.Remarks, invoice.ChallanNo, invoice.ChallanDate, invoice.OrderNo, invoice.OrderDate);
        var requestedBundle = CreateBundle(
            BuildSalesInvoiceDocument(firm, title, invoice.InvoiceNo, invoice.InvoiceDate, invoiceParty, invoiceLines,
                invoice.SubTotal, invoice.Discount, invoice.GSTAmount, invoice.NetTotal,
                saleSubTotal, returnSubTotal, creditTotal, displayNetTotal, invoice.CreditAdjustments ?? [],
                format, header),
            format,
            "Sales Invoice " + invoice.InvoiceNo,
            title,
            invoice.InvoiceNo,
            invoice.InvoiceDate,
            invoiceParty,
            invoiceLines,
            invoice.SubTotal,
            invoice.Discount,
            invoice.GSTAmount,
            invoice.NetTotal,
            invoice.IsRetailSale,
            invoice.IsRetailSale ? invoice.PatientEmail : null,
            invoice.IsRetailSale ? invoice.PatientName : null,
            invoice.IsRetailSale ? invoice.PatientMobile : null,
            invoice.IsRetailSale ? invoice.PatientPlace : null);
        return TryApplyImportedTemplate(requestedBundle,
            invoice.IsRetailSale ? PrintDocumentType.RetailSalesInvoice : PrintDocumentType.SalesInvoice,
            invoice.IsRetailSale ? PrintTradeMode.Retail : PrintTradeMode.Wholesale,
            firm, invoiceParty, header, invoiceLines,
            invoice.SubTotal, invoice.Discount, invoice.GSTAmount, invoice.NetTotal);
    }

    /// <summary>
    /// Prefers the imported paginator when one exists and otherwise prints the flow document in its
    /// format. A failed bundle returns its message, or "Print failed." when it has none.
    /// </summary>
    private BillPrintResult PrintBundle(BillDocumentBundle bundle, string screenKey = null, int documentId = 0)
    {
        if (!bundle.Success)
        {
            return BillPrintResult.Fail(bundle.ErrorMessage ?? "Print failed.");
        }

        BillPrintResult result;
        if (bundle.ImportedPaginator != null)
        {
            // The print service is resolved from the application service provider at each call.
            var printService = AppServiceProvider.Current.GetRequiredService<ReportWpfPrintService>();
            var printResult = printService.Print(bundle.ImportedPaginator, bundle.Description, bundle.ImportedPageSize);
            // Cancellation is reported as a failure so that the print count below is not
            // incremented.
            if (printResult.Cancelled)
            {
                return BillPrintResult.Fail("Print cancelled.");
            }

            result = printResult.Success ? BillPrintResult.Ok() : BillPrintResult.Fail(printResult.Message ?? "Print failed.");
        }
        else
        {
            result = PrintDocument(bundle.Document, bundle.Description, bundle.Format);
        }

        if (result.Success)
        {
            // The count is keyed by screen key, document id and document number, and it moves only
            // after a successful print from either branch.
            DocumentPrintCountService.TryIncrement(screenKey, documentId, bundle.DocumentNo);
        }

        return result;
    }

    /// <summary>
    /// Lays the document out at full A4 limits before previewing. Any exception from layout or
    /// preview comes back as a failed result carrying the exception message.
    /// </summary>
    private BillPrintResult PreviewDocument(
        FlowDocument document,
        string description,
        DocumentPrintFormat format,
        DependencyObject context = null)
    {
        try
        {
            ApplyBillPageLayout(document, format, A4WidthDip, A4HeightDip);
            var printService = AppServiceProvider.Current.GetRequiredService<ReportWpfPrintService>();
            var result = printService.ShowFlowDocumentPreview(document, description, context);
            return result.Success ? BillPrintResult.Ok() : BillPrintResult.Fail(result.Message ?? "Preview failed.");
        }
        catch (System.Exception ex)
        {
            return BillPrintResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Page size is the smaller of the printable area and A4, with A4 height halved for half-page
    /// formats. Column width equals the page width minus the left and right padding, so content
    /// flows in one column; with 40 of padding each side it is the page width less 80.
    /// </summary>
    private void ApplyBillPageLayout(
        FlowDocument document,
        DocumentPrintFormat format,
        double printableWidth,
        double printableHeight)
    {
        var pageWidth = System.Math.Min(printableWidth, A4WidthDip);
        var pageHeight = IsHalfPageFormat(format)
            ? System.Math.Min(printableHeight, A4HeightDip * 0.5)
            : System.Math.Min(printableHeight, A4HeightDip);

        document.PageWidth = pageWidth;
        document.PageHeight = pageHeight;
        document.ColumnWidth = pageWidth - document.PagePadding.Left - document.PagePadding.Right;

        // Only the wholesale half-page format gets its footer fitted to the reduced page.
        if (format == DocumentPrintFormat.A4PortraitHalfPageWholesale)
        {
            FitWholesaleHalfPageFooter(document, pageWidth, pageHeight);
        }
    }

    /// <summary>
    /// Copies the document and its stored totals into a bundle and maps each bill line to an export
    /// row. Retail documents take the contact details from the override arguments, while wholesale
    /// documents take them from the party.
    /// </summary>
    private static BillDocumentBundle CreateBundle(
        FlowDocument document,
        DocumentPrintFormat format,
        string description,
        string title,
        string documentNo,
        System.DateTime documentDate,
        Party party,
        IReadOnlyList<BillPrintLine> lines,
        decimal subTotal,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        bool isRetailDocument = false,
        string contactEmailOverride = null,
        string contactNameOverride = null,
        string contactMobileOverride = null,
        string contactCityOverride = null)
    {
        // PartyId becomes 0 when no party was found. For retail, the name passes through
        // FirstNonEmpty with "Customer" as the fallback, and the city and email overrides are
        // trimmed. Wholesale mobile is taken through FirstNonEmpty over Mobile, Phone1 and Phone,
        // in that order. Each export discount is rebuilt as Qty times Rate minus the taxable
        // amount, floored at zero, so 10 × 50 with 475 taxable gives 25. A line whose taxable
        // amount is not positive gets zero.
        return new BillDocumentBundle
        {
            Document = document,
            Format = format,
            Description = description,
            DocumentTitle = title,
            DocumentNo = documentNo,
            DocumentDate = documentDate,
            PartyId = party?.Id ?? 0,
            PartyName = isRetailDocument ? FirstNonEmpty(contactNameOverride, "Customer") : party?.Name,
            RecipientCity = isRetailDocument ? contactCityOverride?.Trim() : null,
            PartyEmail = isRetailDocument ? contactEmailOverride?.Trim() : party?.Email,
            PartyMobile = isRetailDocument
                ? contactMobileOverride?.Trim()
                : FirstNonEmpty(party?.Mobile, party?.Phone1, party?.Phone),
            IsRetailDocument = isRetailDocument,
            ExportLines = lines.Select(l => new BillExportLine
            {
                ProductName = l.Description,
                Pack = l.Pack,
                HsnCode = l.HsnCode,
                Batch = l.Batch,
                Expiry = l.Expiry,
                Qty = l.Qty,
                FreeQty = l.FreeQty,
                Mrp = l.Mrp,
                Rate = l.Rate,
                Discount = l.TaxableAmount > 0
                    ? System.Math.Max(0m, l.Qty * l.Rate - l.TaxableAmount)
                    : 0m,
                GstRate = l.GstRate,
                GstAmount = l.GstAmount,
                Amount = l.Amount
            }).ToList(),
            SubTotal = subTotal,
            Discount = discount,
            GstAmount = gstAmount,
            NetTotal = netTotal
        };
    }
}
