/*
 * Sends one WhatsApp message per call through Twilio and reports the outcome as a
 * ReportWhatsAppSendResult. SendMessage reads fresh settings and normalises the phone number. When
 * a PDF is given, it publishes the file to the public media folder. It then posts the form with
 * Basic authentication on a shared HttpClient and reads sid and status from the JSON reply.
 * SendTest reuses this path without an attachment.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Sends WhatsApp messages through the Twilio Messages API with the saved account SID, token and
/// sender. A PDF is copied into the public media folder and attached by its public URL.
/// </summary>
public sealed class TwilioWhatsAppService : ITwilioWhatsAppService
{
    private const string ApiBase = "https://api.twilio.com/2010-04-01/Accounts/";
    /// <summary>
    /// One static client is shared by every instance and call; a request running past 60 seconds is
    /// cancelled, and that exception is caught below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly ITwilioWhatsAppSettingsService _settings;

    public TwilioWhatsAppService(ITwilioWhatsAppSettingsService settings)
    {
        _settings = settings;
    }

    public bool IsConfigured => _settings.GetSettings().IsTwilioConfigured;

    public ReportWhatsAppSendResult SendMessage(string phoneDigitsOrRaw, string message, string? pdfPath = null, string? preferredFileName = null)
    {
        var settings = _settings.GetSettings();
        if (!settings.IsTwilioConfigured)
            return ReportWhatsAppSendResult.Fail("Twilio WhatsApp is not configured (account SID, auth token and sender number).");

        // Normalisation uses DefaultCountryCode; a blank result stops the send before any file
        // copy or network work.
        var phone = WhatsAppPhoneNormalizer.Normalize(phoneDigitsOrRaw, settings.DefaultCountryCode);
        if (string.IsNullOrWhiteSpace(phone))
            return ReportWhatsAppSendResult.Fail("Invalid mobile number.");

        // To is the normalised digits prefixed with whatsapp:+, so the normaliser must return
        // digits without a plus sign; a null message is sent as an empty Body.
        var form = new List<KeyValuePair<string, string>>
        {
            new("From", settings.FormatFromAddress()),
            new("To", "whatsapp:+" + phone),
            new("Body", message ?? string.Empty)
        };

        string? mediaUrl = null;
        if (!string.IsNullOrWhiteSpace(pdfPath))
        {
            if (!File.Exists(pdfPath))
                return ReportWhatsAppSendResult.Fail("PDF file is missing. Generate the document again.");
            if (string.IsNullOrWhiteSpace(settings.PublicMediaBaseUrl) || string.IsNullOrWhiteSpace(settings.PublicMediaDirectory))
                return ReportWhatsAppSendResult.Fail("Set the public media folder and URL to attach PDFs through Twilio.");

            // The GUID prefix stops two sends of the same file name from overwriting each other's
            // public copy. For example, Invoice 12.pdf becomes 32 hex digits, an underscore, then
            // Invoice 12.pdf.
            var name = $"{Guid.NewGuid():N}_{Path.GetFileName(string.IsNullOrWhiteSpace(preferredFileName) ? pdfPath : preferredFileName)}";
            Directory.CreateDirectory(settings.PublicMediaDirectory);
            File.Copy(pdfPath, Path.Combine(settings.PublicMediaDirectory, name), overwrite: true);
            // The name is escaped for the URL, so the space in that example becomes %20. A
            // trailing slash on the base URL is trimmed so exactly one slash separates the base
            // and the name.
            mediaUrl = settings.PublicMediaBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(name);
            form.Add(new("MediaUrl", mediaUrl));
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + Uri.EscapeDataString(settings.AccountSid.Trim()) + "/Messages.json")
            {
                Content = new FormUrlEncodedContent(form)
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.ASCII.GetBytes($"{settings.AccountSid.Trim()}:{settings.AuthToken.Trim()}")));
            using var response = Http.Send(request);
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // An empty body parses as an empty object, so the lookups below simply miss; a
            // non-JSON body throws and ends in the catch.
            using var json = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            if (!response.IsSuccessStatusCode)
            {
                var error = json.RootElement.TryGetProperty("message", out var m) ? m.GetString() : response.ReasonPhrase;
                return ReportWhatsAppSendResult.Fail($"Twilio refused the message: {error}");
            }

            var sid = json.RootElement.TryGetProperty("sid", out var s) ? s.GetString() : null;
            var status = json.RootElement.TryGetProperty("status", out var st) ? st.GetString() : null;
            // Success only means Twilio accepted the message for queuing, not that it was
            // delivered.
            return ReportWhatsAppSendResult.Ok($"Queued via Twilio ({sid}, {status}); delivery pending.", pdfPath, mediaUrl);
        }
        catch (Exception ex)
        {
            return ReportWhatsAppSendResult.Fail($"Twilio send failed: {ex.Message}");
        }
    }

    public ReportWhatsAppSendResult SendTest(string phoneDigitsOrRaw, string? message = null)
        => SendMessage(phoneDigitsOrRaw, message ?? $"ObtaVex WhatsApp test message sent {DateTime.Now:dd MMM yyyy HH:mm}.");
}
