using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Sends WhatsApp messages and PDF attachments via the Twilio REST API.
/// </summary>
public interface ITwilioWhatsAppService
{
    /// <summary>
    /// False means a send cannot go through Twilio.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Sends to an E.164 phone number using the logged-in user's <c>phonenumber</c>.
    /// When <paramref name="pdfPath"/> is set, uploads the file and attaches it to the message.
    /// </summary>
    ReportWhatsAppSendResult SendMessage(
        string phoneDigitsOrRaw,
        string message,
        string? pdfPath = null,
        string? preferredFileName = null);

    /// <summary>
    /// message is optional. When it is null, the implementation chooses the test text.
    /// </summary>
    ReportWhatsAppSendResult SendTest(string phoneDigitsOrRaw, string? message = null);
}
