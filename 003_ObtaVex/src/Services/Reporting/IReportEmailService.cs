/*
 * Sends email to several addresses with optional attachment paths, or a test email; usage
 * recording defaults to on.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportEmailService
{
    ReportEmailTestResult SendMessage(
        IReadOnlyList<string> toAddresses,
        string subject,
        string body,
        IReadOnlyList<string>? attachmentPaths = null,
        bool recordUsage = true);

    ReportEmailTestResult SendTestEmail(string toAddress);
}
