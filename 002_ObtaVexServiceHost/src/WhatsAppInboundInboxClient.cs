/*
 * Reads and dismisses items in a remote WhatsApp order-intake inbox over HTTPS. Each public call
 * first logs in with the configured shop credentials through LoginAsync, which returns a new
 * HttpClient carrying a bearer token. The call disposes that client when it ends, so no token is
 * reused between calls.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaVex.MobileContracts;

namespace ObtaVex.ServiceHost;

public static class WhatsAppInboundInboxClient
{
    public static async Task<IReadOnlyList<WhatsAppInboundInboxItemDto>> LoadAsync(
        MobileSyncSettings settings,
        CancellationToken ct = default)
    {
        using var http = await LoginAsync(settings, ct);
        var path = $"api/order-intake/whatsapp-inbox?clientCode={Uri.EscapeDataString(settings.ClientCode)}";
        using var response = await http.GetAsync(path, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Could not load the inbox (HTTP {(int)response.StatusCode}).");
        // A JSON null body yields an empty list, while non-success status codes throw above.
        return await response.Content.ReadFromJsonAsync<List<WhatsAppInboundInboxItemDto>>(ct)
               ?? [];
    }

    public static async Task DismissAsync(MobileSyncSettings settings, long id, CancellationToken ct = default)
    {
        using var http = await LoginAsync(settings, ct);
        var path = $"api/order-intake/whatsapp-inbox/{id}/dismiss?clientCode={Uri.EscapeDataString(settings.ClientCode)}";
        using var response = await http.PostAsync(path, null, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Could not dismiss the exception (HTTP {(int)response.StatusCode}).");
    }

    private static async Task<HttpClient> LoginAsync(MobileSyncSettings settings, CancellationToken ct)
    {
        // Requires an absolute HTTPS endpoint and a non-blank client code, username and password
        // before any network traffic.
        if (!Uri.TryCreate(settings.EndpointUrl, UriKind.Absolute, out var baseUri) || baseUri.Scheme != Uri.UriSchemeHttps ||
            string.IsNullOrWhiteSpace(settings.ClientCode) || string.IsNullOrWhiteSpace(settings.Username) ||
            string.IsNullOrWhiteSpace(settings.Password))
        {
            throw new InvalidOperationException("Configure HTTPS Mobile Sync and shop sync-agent credentials first.");
        }

        // The trailing slash keeps any path in the endpoint: a base ending in /app becomes /app/,
        // so api/auth/login resolves beneath it instead of replacing app. Each request times out
        // after 25 seconds.
        var http = new HttpClient { BaseAddress = new Uri(baseUri.ToString().TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(25) };
        try
        {
            using var response = await http.PostAsJsonAsync("api/auth/login", new LoginRequest
            {
                ClientCode = settings.ClientCode,
                Username = settings.Username,
                Password = settings.Password
            }, ct);
            // The body is parsed before the status check, so an error response that is not JSON
            // throws here; either way, the catch disposes the client before rethrowing.
            var login = await response.Content.ReadFromJsonAsync<LoginResponse>(ct);
            if (!response.IsSuccessStatusCode || login?.Success != true || string.IsNullOrWhiteSpace(login.Token))
                throw new InvalidOperationException("The configured shop sync-agent login failed.");
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
            // Ownership of the client passes to the caller, which disposes it.
            return http;
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }
}
