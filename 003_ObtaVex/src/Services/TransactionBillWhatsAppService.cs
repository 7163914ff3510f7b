/*
 * Sends a saved transaction as a PDF over WhatsApp to the party's mobile. Retail documents need
 * consent confirmed by the caller on each send. Other documents need opt-in stored on the party
 * master record, which also supplies the city. Only after consent is the PDF exported. The method
 * then builds a free-text caption, template parameters, shared document parameters and a delivery
 * fingerprint, and passes them all to the outbound service in one call.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using System.Linq;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed class TransactionBillWhatsAppService
{
    /// <summary>
    /// Passed as the template name only when the screen key is SalesInvoice or RetailSalesInvoice;
    /// other documents send no named template.
    /// </summary>
    public const string SalesBillTemplateName = "obtavex_sale_bill";

    private readonly TransactionBillPrintService _printService;
    private readonly TransactionBillExportService _exportService;
    private readonly IWhatsAppOutboundService _whatsAppOutbound;
    private readonly IFirmContextService _firmContext;
    private readonly IDatabaseManager _databaseManager;

    public TransactionBillWhatsAppService(
        TransactionBillPrintService printService,
        TransactionBillExportService exportService,
        IWhatsAppOutboundService whatsAppOutbound,
        IFirmContextService firmContext,
        IDatabaseManager databaseManager)
    {
        _printService = printService ?? throw new ArgumentNullException(nameof(printService));
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _whatsAppOutbound = whatsAppOutbound ?? throw new ArgumentNullException(nameof(whatsAppOutbound));
        _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>Sends the saved bill/voucher as a PDF via WhatsApp to the party's mobile.</summary>
    public BillEmailResult WhatsAppDocument(string screenKey, int documentId, bool retailConsentConfirmed = false)
    {
        var bundle = _printService.GetDocumentBundle(screenKey, documentId);
        if (!bundle.Success)
            return BillEmailResult.Fail(bundle.ErrorMessage ?? "WhatsApp failed.");

        // The mobile is checked before consent, and the retail flag only chooses which
        // missing-mobile message is shown.
        if (string.IsNullOrWhiteSpace(bundle.PartyMobile))
            return BillEmailResult.Fail(
                bundle.IsRetailDocument
                    ? "Patient mobile is missing. Enter it on the retail bill before sending."
                    : "Party has no mobile number. Update Party Master (Mobile) first.");

        string? partyCity;
        if (bundle.IsRetailDocument)
        {
            // Retail consent is not read from storage here; the retailConsentConfirmed argument is
            // the only gate.
            if (!retailConsentConfirmed)
                return BillEmailResult.Fail("WhatsApp not sent: confirm the patient's explicit WhatsApp opt-in for this number before sending.");
            partyCity = bundle.RecipientCity;
        }
        else
        {
            /// English: WhatsApp safety policy requires persisted explicit consent for regular party messages.
            using var master = _databaseManager.GetMasterContext();
            // A PartyId of zero or less skips the query and yields null, as does an unknown party,
            // and the != true test below rejects null and false alike.
            var partyOptIn = bundle.PartyId <= 0
                ? null
                : master.Parties
                    .AsNoTracking()
                    .Where(p => p.Id == bundle.PartyId)
                    .Select(p => new { p.WhatsAppOptIn, CityName = p.City != null ? p.City.Name : null })
                    .FirstOrDefault();
            // The city comes from the party's City navigation and is null when none is linked.
            partyCity = partyOptIn?.CityName;
            if (partyOptIn?.WhatsAppOptIn != true)
                return BillEmailResult.Fail("WhatsApp not sent: record this customer's explicit consent in Party Master → WA Opt-in first.");
        }

        // Exporting after the consent checks keeps a refused send from creating a temporary PDF.
        var export = _exportService.ExportToTemp(screenKey, documentId);
        if (!export.Success || string.IsNullOrEmpty(export.PdfPath))
            return BillEmailResult.Fail(export.ErrorMessage ?? "Could not create PDF for WhatsApp.");

        var caption = WhatsAppMessageFormatter.BuildBillMessage(
            _firmContext,
            bundle.DocumentTitle,
            bundle.DocumentNo,
            bundle.DocumentDate,
            bundle.PartyName,
            bundle.NetTotal);

        // A title "Sales Invoice" with number "SI/12" gives "Sales Invoice_SI-12", because every
        // slash becomes a hyphen.
        var attachmentName = string.Concat(bundle.DocumentTitle, "_", bundle.DocumentNo).Replace('/', '-');
        var isSalesBill = string.Equals(screenKey, "SalesInvoice", StringComparison.OrdinalIgnoreCase) ||
                          string.Equals(screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase);
        /// English: the WhatsApp template city placeholder for retail bills is the patient's recipient city,
        /// not the party's registered city.
        var templateCategory = WhatsAppTemplateCatalog.ForBill(screenKey);
        var recipientCity = bundle.IsRetailDocument ? bundle.RecipientCity : partyCity;
        // Sales and retail sales invoices get the sales-bill parameter set, which takes no city,
        // while other documents get the generic set with the city.
        var templateParameters = isSalesBill
            ? WhatsAppMessageFormatter.BuildSalesBillTemplateParameters(
                _firmContext,
                bundle.DocumentTitle,
                bundle.DocumentNo,
                bundle.DocumentDate,
                bundle.PartyName,
                bundle.NetTotal)
            : WhatsAppMessageFormatter.BuildBillTemplateParameters(
                _firmContext,
                bundle.DocumentTitle,
                bundle.DocumentNo,
                bundle.DocumentDate,
                bundle.PartyName,
                recipientCity,
                bundle.NetTotal);

        /// English: the shared DOCUMENTS flow needs one "Type Number" parameter — e.g. "Sales Invoice 736".
        var documentRef = string.Join(' ', new[] { bundle.DocumentTitle, bundle.DocumentNo }.Where(part => !string.IsNullOrWhiteSpace(part)));
        // Blank parts were dropped before the join above, so a missing title leaves just the
        // number with no leading space. The date is fixed as dd-MM-yyyy, the total as INR with two
        // decimals, and the export lines go along as the item list.
        var sharedDocumentParameters = WhatsAppMessageFormatter.BuildSharedDocumentParameters(
            _firmContext,
            bundle.PartyName,
            recipientCity,
            documentRef,
            bundle.DocumentDate.ToString("dd-MM-yyyy"),
            $"INR {bundle.NetTotal:N2}",
            bundle.ExportLines);

        /// English: fingerprint over every money/identity field the message and the line items are built
        /// from — a change in any of them is a different bill (the active financial year is included so the
        /// same voucher number in another year is a different bill).
        var deliveryIdentity = WhatsAppDeliveryIdentity.Create(JsonSerializer.Serialize(new
        {
            financialYear = _databaseManager.ActiveFinancialYearId,
            screen = screenKey.ToLowerInvariant(),
            documentId,
            documentNo = bundle.DocumentNo,
            documentDate = bundle.DocumentDate,
            mobile = bundle.PartyMobile,
            caption,
            lines = bundle.ExportLines,
            bundle.SubTotal,
            bundle.Discount,
            bundle.GstAmount,
            bundle.NetTotal
        }));
        // The ! is backed by the mobile check above. The fingerprint lower-cases the screen key,
        // so keys differing only in case, which the sales-bill test already matches
        // case-insensitively, give the same identity. Any change in totals, lines, caption or
        // mobile gives a new one.
        var send = _whatsAppOutbound.SendWithPdf(
            bundle.PartyMobile!,
            caption,
            export.PdfPath,
            attachmentName,
            isSalesBill ? SalesBillTemplateName : null,
            templateParameters,
            true,
            deliveryIdentity,
            templateCategory,
            sharedDocumentParameters);

        // A missing message from the outbound service falls back to fixed success or failure text.
        return send.Success
            ? BillEmailResult.Ok(send.Message ?? "WhatsApp sent.")
            : BillEmailResult.Fail(send.Message ?? "WhatsApp failed.");
    }
}
