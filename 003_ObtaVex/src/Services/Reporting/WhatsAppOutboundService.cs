/*
 * Sends one message, optionally with a PDF, to a phone number over WhatsApp. It either queues the
 * message with an automatic provider through the API client or opens a chat for the user to finish
 * by hand. SendWithPdf checks things in a fixed order: feature gate, phone normalisation, PDF
 * presence and size, provider choice and connection. It then makes a single queue call. A failed
 * queue call never falls back to manual. Usage is counted only after a queue call or manual
 * staging succeeds.
 */
using System;
using System.IO;
using System.Linq;
using ObtaVex.Models.DTOs;
using ObtaVex.MobileContracts;

namespace ObtaVex.Services.Reporting;

public sealed class WhatsAppOutboundService : IWhatsAppOutboundService
{
    private readonly IMetaWhatsAppApiClient _api;
    private readonly IWhatsAppLaunchService _launch;
    private readonly ITwilioWhatsAppSettingsService _settings;
    private readonly IWhatsAppFeatureGate _featureGate;
    /// <summary>
    /// When this is null, no usage is recorded.
    /// </summary>
    private readonly DeliveryUsageService? _usage;

    public WhatsAppOutboundService(
        IMetaWhatsAppApiClient metaApi,
        ITwilioWhatsAppService twilio,
        IWhatsAppLaunchService launch,
        ITwilioWhatsAppSettingsService twilioSettings,
        IWhatsAppFeatureGate featureGate,
        DeliveryUsageService? usage = null)
    {
        _api = metaApi;
        _launch = launch;
        _settings = twilioSettings;
        _featureGate = featureGate;
        _usage = usage;
    }

    /// <summary>
    /// True only when the feature is on, the provider normalises to "Meta", the API is reachable
    /// and a live connection check reports connected. The property blocks on that async call.
    /// </summary>
    public bool IsMetaConnected
    {
        get
        {
            if (!_featureGate.IsEnabled || !string.Equals(WhatsAppProviders.Normalize(_settings.GetSettings().Provider), "Meta", StringComparison.Ordinal) ||
                !_api.CanReachApi)
                return false;
            var conn = _api.GetConnectionAsync().GetAwaiter().GetResult();
            return conn is { Success: true } && conn.IsConnected;
        }
    }

    /// <summary>
    /// Makes no connection check, so it can be true while the provider is not connected.
    /// </summary>
    public bool IsAutomaticConfigured =>
        _featureGate.IsEnabled &&
        !string.Equals(WhatsAppProviders.Normalize(_settings.GetSettings().Provider), "Manual", StringComparison.Ordinal) &&
        _api.CanReachApi;

    /// <summary>
    /// The shared-template arguments are sent only when the Meta connection reports a shared
    /// sender; otherwise templateName and templateBodyParameters are used.
    /// </summary>
    public ReportWhatsAppSendResult SendWithPdf(
        string phoneDigitsOrRaw,
        string message,
        string? pdfPath = null,
        string? preferredFileName = null,
        string? templateName = null,
        IReadOnlyList<string>? templateBodyParameters = null,
        bool allowManualFallback = true,
        Guid? deliveryId = null,
        string? sharedTemplateName = null,
        IReadOnlyList<string>? sharedTemplateBodyParameters = null)
    {
        if (!_featureGate.IsEnabled)
            return ReportWhatsAppSendResult.Fail("WhatsApp facility is disabled for this client. Ask IXLENO TECHNOLOGIES to enable it.");

        var currentSettings = _settings.GetSettings();
        var phone = WhatsAppPhoneNormalizer.Normalize(phoneDigitsOrRaw, currentSettings.DefaultCountryCode);
        if (string.IsNullOrWhiteSpace(phone))
            return ReportWhatsAppSendResult.Fail("Invalid mobile number.");

        if (!string.IsNullOrWhiteSpace(pdfPath) && !File.Exists(pdfPath))
            return ReportWhatsAppSendResult.Fail("PDF file is missing. Generate the document again.");

        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            var pdfSize = new FileInfo(pdfPath).Length;
            // The limit is 16 × 1024 × 1024 = 16,777,216 bytes, and a larger PDF is never queued.
            // A shared Meta sender gets a plain failure. In other cases the chat is opened by
            // hand, or, when fallback is disallowed, the send fails.
            if (pdfSize > 16L * 1024 * 1024)
            {
                if (WhatsAppProviders.Normalize(currentSettings.Provider) == "Meta" && _api.CanReachApi)
                {
                    var connection = _api.GetConnectionAsync().GetAwaiter().GetResult();
                    if (connection is { Success: true, IsSharedSender: true })
                    {
                        return ReportWhatsAppSendResult.Fail(
                            "PDF exceeds the 16 MB vendor WhatsApp limit. Narrow the document/report or send by Email; no other sender was opened.");
                    }
                }
                return allowManualFallback
                    ? Manual(phone, message, pdfPath, preferredFileName, allowManualFallback,
                        "PDF is over 16 MB for automatic WhatsApp API. Opened Desktop/Web — attach the PDF manually (or use Telegram/Email for large reports).")
                    : ReportWhatsAppSendResult.Fail(
                        "PDF is over the 16 MB ObtaVex WhatsApp upload limit. Narrow the report date range/columns, or send via Telegram/Email.");
            }
        }

        var provider = WhatsAppProviders.Normalize(currentSettings.Provider);
        if (provider == "Manual")
            return Manual(phone, message, pdfPath, preferredFileName, allowManualFallback, "Manual delivery selected.");

        if (!_api.CanReachApi)
            return Manual(phone, message, pdfPath, preferredFileName, allowManualFallback, "Automatic API credentials are not configured.");

        var sharedSender = false;
        if (provider == "Meta")
        {
            var conn = _api.GetConnectionAsync().GetAwaiter().GetResult();
            // If the connection check fails, nothing is queued and only the manual route remains.
            if (conn is not { Success: true })
            {
                return Manual(phone, message, pdfPath, preferredFileName, allowManualFallback, "Meta connection could not be checked. No automatic send was attempted.");
            }

            if (!conn.IsConnected)
            {
                // A disconnected Meta account moves to the "Baileys" gateway only when settings
                // allow it. The gateway status check below then decides whether that route can be
                // used.
                if (currentSettings.AllowBaileysFallback)
                    provider = "Baileys";
                else
                    return Manual(phone, message, pdfPath, preferredFileName, allowManualFallback, "Meta is not connected.");
            }

            // This value is read from the same connection result even after a switch to "Baileys".
            // A shared sender needs a template name, exactly eight body values and a PDF. If any
            // is missing, the send fails with no manual fallback.
            sharedSender = conn.IsSharedSender;
            if (sharedSender && (string.IsNullOrWhiteSpace(sharedTemplateName) ||
                                 sharedTemplateBodyParameters?.Count != 8 ||
                                 string.IsNullOrWhiteSpace(pdfPath)))
            {
                return ReportWhatsAppSendResult.Fail(
                    "Vendor Meta sender requires the matching approved eight-field template and an original PDF.");
            }
        }

        if (provider == "Baileys")
        {
            var gw = _api.GatewayAsync("status").GetAwaiter().GetResult();
            if (!gw.Success || !gw.IsConnected)
                return Manual(phone, message, pdfPath, preferredFileName, allowManualFallback, gw.Message ?? "Experimental gateway is not connected.");
        }

        // Template choice works as follows. A shared sender uses the shared template. Meta uses
        // the caller's template, or the configured document template when none is given and a PDF
        // is attached. Other providers get no template. The whole PDF is read into memory and
        // Base64-encoded.
        var payload = new WhatsAppSendRequest
        {
            ToPhone = phone,
            TextBody = message,
            TemplateName = sharedSender
                ? sharedTemplateName
                : provider == "Meta"
                ? (string.IsNullOrWhiteSpace(templateName) && !string.IsNullOrWhiteSpace(pdfPath)
                    ? currentSettings.MetaDocumentTemplateName
                    : templateName)
                : null,
            TemplateLanguage = string.IsNullOrWhiteSpace(currentSettings.MetaTemplateLanguage) ? "en" : currentSettings.MetaTemplateLanguage,
            TemplateBodyParameters = (sharedSender ? sharedTemplateBodyParameters : templateBodyParameters)?.ToList() ?? [],
            DocumentBase64 = string.IsNullOrWhiteSpace(pdfPath)
                ? null
                : Convert.ToBase64String(File.ReadAllBytes(pdfPath)),
            DocumentFileName = EnsurePdfExtension(preferredFileName)
        };
        // A caller-supplied ID is kept; otherwise a new one is made. The ID appears in the failure
        // text so the delivery's status can be looked up.
        var effectiveDeliveryId = deliveryId ?? Guid.NewGuid();
        var response = _api.QueueAsync(new WhatsAppDeliveryRequest
        {
            DeliveryId = effectiveDeliveryId,
            Provider = provider,
            Content = payload
        }).GetAwaiter().GetResult();
        // No fallback follows a failed queue call; the message tells the user to check the status
        // before sending again by hand.
        if (!response.Success)
        {
            return ReportWhatsAppSendResult.Fail($"{response.Message ?? "Delivery was not confirmed."} " +
                $"Delivery ID: {effectiveDeliveryId}. No fallback was started. " +
                "Check status before selecting Manual and sending again.");
        }
        _usage?.RecordWhatsApp();
        return ReportWhatsAppSendResult.Ok(response.Message ?? $"Queued via {provider}; delivery pending.", null, null);
    }

    /// <summary>
    /// Opens the chat text-only, or with the PDF staged, through the launch service. When manual
    /// delivery is not allowed, it returns a failure carrying the reason. Even a successful result
    /// states that delivery is unconfirmed.
    /// </summary>
    private ReportWhatsAppSendResult Manual(string phone, string message, string? pdfPath, string? name, bool allowed, string reason)
    {
        if (!allowed)
            return ReportWhatsAppSendResult.Fail(
                $"{reason} Manual delivery required; scheduled jobs cannot open WhatsApp.");

        var getResult = string.IsNullOrWhiteSpace(pdfPath)
            ? _launch.OpenChatTextOnly(phone, message)
            : _launch.OpenChatWithPdf(phone, message, pdfPath, EnsurePdfExtension(name));
        if (!getResult.Success)
            return getResult;
        // Count the manual staging event as a WhatsApp usage item only after a
        // chat/PDF staging operation succeeds; this is not delivery evidence.
        _usage?.RecordWhatsApp();
        return ReportWhatsAppSendResult.Ok(
            $"{reason} {getResult.Message} Manual action required: attach the staged PDF if present and press Send. Delivery has not been confirmed.",
            getResult.PdfPath,
            getResult.WhatsAppUrl);
    }

    /// <summary>
    /// A blank name becomes "document.pdf" and "Invoice 12" becomes "Invoice 12.pdf". "a.PDF" stays
    /// as it is because the test ignores case.
    /// </summary>
    private static string EnsurePdfExtension(string? fileName)
    {
        var n = string.IsNullOrWhiteSpace(fileName) ? "document.pdf" : fileName.Trim();
        return n.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? n : n + ".pdf";
    }
}
