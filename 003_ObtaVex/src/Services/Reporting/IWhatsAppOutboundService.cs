/*
 * Sends a WhatsApp message with an optional PDF, templates, body parameters and delivery id;
 * manual fallback defaults to allowed. Two flags report Meta connection and automatic-sending
 * configuration.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public interface IWhatsAppOutboundService
{
    bool IsMetaConnected { get; }

    bool IsAutomaticConfigured { get; }

    ReportWhatsAppSendResult SendWithPdf(
        string phoneDigitsOrRaw,
        string message,
        string? pdfPath = null,
        string? preferredFileName = null,
        string? templateName = null,
        IReadOnlyList<string>? templateBodyParameters = null,
        bool allowManualFallback = true,
        Guid? deliveryId = null,
        string? sharedTemplateName = null,
        IReadOnlyList<string>? sharedTemplateBodyParameters = null);
}
