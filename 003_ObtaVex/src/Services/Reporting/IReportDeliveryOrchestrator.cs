/*
 * Synchronously sends a report over email, Telegram or WhatsApp, each with its own request type;
 * the latter two return batch results.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IReportDeliveryOrchestrator
{
    ReportEmailSendResult SendReportEmail(ReportEmailSendRequest request);

    ReportTelegramSendBatchResult SendReportTelegram(ReportTelegramSendRequest request);

    ReportWhatsAppSendBatchResult SendReportWhatsApp(ReportWhatsAppSendRequest request);
}
