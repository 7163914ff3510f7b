using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IWhatsAppLaunchService
{
    /// <summary>
    /// Stages a PDF under Documents\ObtaVex\WhatsApp - Pending, copies a
    /// message ready to paste, and opens https://web.whatsapp.com/send?phone=...
    /// User attaches the file, edits the message, and hits Send themselves.
    /// </summary>
    ReportWhatsAppSendResult OpenChatWithPdf(string phoneDigits, string message, string pdfSourcePath, string preferredFileName);

    /// <summary>
    /// Same flow as OpenChatWithPdf without a staged file.
    /// </summary>
    ReportWhatsAppSendResult OpenChatTextOnly(string phoneDigits, string message);

    /// <summary>
    /// Folder where PDFs are staged for the user to attach by hand.
    /// </summary>
    string GetOutboxDirectory();
}
