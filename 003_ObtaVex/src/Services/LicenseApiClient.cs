using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Licence as returned by the licence portal on activation and validation.
/// </summary>
public sealed class LicenseApiPayload
{
    public string? ClientCode { get; set; }
    public string? ClientName { get; set; }
    public string? Edition { get; set; }
    public DateOnly IssueDate { get; set; }
    public DateOnly ExpiresOn { get; set; }
    public DateOnly? RenewDate { get; set; }
    public string? MachineId { get; set; }
    public string? LicenseToken { get; set; }
    public bool WhatsAppEnabled { get; set; }
    public int MaxUsers { get; set; }
    public int MaxConcurrentUsers { get; set; }
}

/// <summary>
/// A query or bug report sent to support through the licence portal.
/// </summary>
public sealed class SupportQuerySubmission
{
    public string Kind { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string FirmName { get; set; } = string.Empty;
    public string FinancialYear { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string ClientCode { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
}

/// <summary>
/// Calls the licence portal named by <see cref="LicenseServerOptions.EndpointUrl"/>: online
/// activation, periodic validation and support queries. Failures are returned as a false flag
/// with a message for the user, never thrown.
/// </summary>
public sealed class LicenseApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly LicenseServerOptions _options;

    public LicenseApiClient(LicenseServerOptions options)
    {
        _options = options;
    }

    public Task<(bool Ok, string Message, LicenseApiPayload? Payload)> ActivateAsync(
        string clientCode, string activationKey, string machineId, IReadOnlyList<DeliveryUsageSnapshot> usage)
        => SendLicenseAsync("v1/license/activate",
            new { clientCode, activationKey, machineId, usage = ToUsage(usage) }, clientCode, "Activation");

    public Task<(bool Ok, string Message, LicenseApiPayload? Payload)> ValidateAsync(
        string clientCode, string machineId, IReadOnlyList<DeliveryUsageSnapshot> usage)
        => SendLicenseAsync("v1/license/validate",
            new { clientCode, machineId, usage = ToUsage(usage) }, clientCode, "Validation");

    public async Task<(bool Ok, string Message)> SubmitSupportQueryAsync(SupportQuerySubmission submission)
    {
        var (ok, message, _) = await PostAsync("v1/support/query", submission);
        return ok ? (true, "Your report was sent to support.") : (false, message);
    }

    private async Task<(bool Ok, string Message, LicenseApiPayload? Payload)> SendLicenseAsync(
        string path, object body, string clientCode, string action)
    {
        var (ok, message, json) = await PostAsync(path, body);
        if (!ok)
            return (false, message, null);

        LicenseApiPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicenseApiPayload>(json!, JsonOptions);
        }
        catch (JsonException)
        {
            return (false, "The licence portal sent a reply that could not be read.", null);
        }

        // A reply without a licence token or an expiry is not a licence.
        if (payload == null || string.IsNullOrWhiteSpace(payload.LicenseToken) || payload.ExpiresOn == default)
            return (false, "The licence portal did not return a licence.", null);
        // The licence must be the one asked for.
        if (!string.Equals(payload.ClientCode, clientCode, StringComparison.OrdinalIgnoreCase))
            return (false, "The licence portal returned a licence for another client code.", null);

        return (true, $"{action} succeeded. Licensed until {payload.ExpiresOn:dd-MMM-yyyy}.", payload);
    }

    private async Task<(bool Ok, string Message, string? Json)> PostAsync(string path, object body)
    {
        // Only an absolute HTTPS portal URL is accepted; the base gets a trailing slash so its own
        // path segments are kept when the relative path is resolved.
        if (!Uri.TryCreate((_options.EndpointUrl ?? string.Empty).Trim().TrimEnd('/') + "/", UriKind.Absolute, out var endpoint)
            || endpoint.Scheme != Uri.UriSchemeHttps)
            return (false, "Configure an HTTPS licence portal URL (Config/LicenseServer.json).", null);

        try
        {
            using var response = await _http.PostAsJsonAsync(new Uri(endpoint, path), body, JsonOptions);
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                return (false, ReadServerMessage(text) ?? $"The licence portal refused the request (HTTP {(int)response.StatusCode}).", null);
            return (true, ReadServerMessage(text) ?? string.Empty, text);
        }
        catch (HttpRequestException ex)
        {
            return (false, "The licence portal could not be reached: " + ex.Message, null);
        }
        catch (TaskCanceledException)
        {
            return (false, "The licence portal did not answer in time.", null);
        }
    }

    /// <summary>
    /// The "message" property of a JSON reply, cut to 300 characters; null when there is none.
    /// </summary>
    private static string? ReadServerMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString()))
            {
                var value = message.GetString()!.Trim();
                return value.Length > 300 ? value[..300] : value;
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

    private static object[] ToUsage(IReadOnlyList<DeliveryUsageSnapshot> usage)
        => (usage ?? []).Select(u => (object)new
        {
            month = u.MonthStart,
            whatsApp = u.WhatsAppCount,
            email = u.EmailCount,
            eInvoice = u.EInvoiceCount,
            eWayBill = u.EWayBillCount
        }).ToArray();
}
