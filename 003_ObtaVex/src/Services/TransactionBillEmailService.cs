/*
 * Emails a saved bill to its party. The print service supplies the document bundle, the export
 * service writes PDF and CSV copies to a temp folder, and the report email service sends both
 * files as attachments. Any failure along the way stops the flow and comes back as a
 * BillEmailResult with a message instead of an exception.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Outcome of an email attempt: Ok fills only InfoMessage and Fail fills only ErrorMessage.
/// </summary>
public sealed class BillEmailResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? InfoMessage { get; init; }

    public static BillEmailResult Ok(string message) => new()
    {
        Success = true,
        InfoMessage = message
    };

    public static BillEmailResult Fail(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

public sealed class TransactionBillEmailService
{
    private readonly TransactionBillPrintService _printService;
    private readonly TransactionBillExportService _exportService;
    private readonly IReportEmailService _emailService;

    public TransactionBillEmailService(
        TransactionBillPrintService printService,
        TransactionBillExportService exportService,
        IReportEmailService emailService)
    {
        _printService = printService ?? throw new ArgumentNullException(nameof(printService));
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _emailService = emailService ?? throw new ArgumentNullException(nameof(emailService));
    }

    public BillEmailResult EmailDocument(string screenKey, int documentId)
    {
        var bundle = _printService.GetDocumentBundle(screenKey, documentId);
        if (!bundle.Success)
        {
            return BillEmailResult.Fail(bundle.ErrorMessage ?? "Email failed.");
        }

        // Checked before exporting, so no temp files are written for a party without an address;
        // the wording depends on whether the bundle is a retail document.
        if (string.IsNullOrWhiteSpace(bundle.PartyEmail))
        {
            return BillEmailResult.Fail(bundle.IsRetailDocument
                ? "Patient has no email address. Enter Email on the retail bill / patient."
                : "Party has no email address. Update Party Master first.");
        }

        // ExportToTemp loads the bundle again by screen key and id on its own; both file paths
        // must be non-empty for the send to go ahead.
        var export = _exportService.ExportToTemp(screenKey, documentId);
        if (!export.Success || string.IsNullOrEmpty(export.PdfPath) || string.IsNullOrEmpty(export.CsvPath))
        {
            return BillEmailResult.Fail(export.ErrorMessage ?? "Could not create PDF/CSV for email.");
        }

        // Trim drops the leading or trailing space left when the title or number is empty.
        var subject = $"{bundle.DocumentTitle} {bundle.DocumentNo}".Trim();
        var body =
            $"Dear {bundle.PartyName ?? "Sir/Madam"},\r\n\r\n" +
            $"Please find attached {bundle.DocumentTitle} {bundle.DocumentNo} dated {bundle.DocumentDate:dd-MM-yyyy}.\r\n" +
            $"Net amount: {bundle.NetTotal:N2}\r\n\r\n" +
            "Attachments: PDF and CSV.\r\n\r\nRegards,\r\nObtaVex";

        var result = _emailService.SendMessage(
            new[] { bundle.PartyEmail! },
            subject,
            body,
            new[] { export.PdfPath, export.CsvPath },
            true);

        if (!result.Success)
        {
            return BillEmailResult.Fail(result.Message ?? "Email failed.");
        }

        return BillEmailResult.Ok(result.Message ?? "Email sent.");
    }
}
