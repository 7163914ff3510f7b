using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ObtaVex.MobileContracts;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// ServiceHost calls the hosted API only.
/// </summary>
public sealed class MetaWhatsAppApiClient : IMetaWhatsAppApiClient
{
    private string? _cachedToken;
    private string? _cachedIdentity;
    private DateTime _tokenExpiresUtc = DateTime.MinValue;
    /// <summary>
    /// Serializes login and the token cache so concurrent callers do not race on the
    /// non-thread-safe _cachedToken field.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public async Task<WhatsAppSendResponse> QueueAsync(WhatsAppDeliveryRequest request, CancellationToken ct = default)
    {
        try
        {
            var (http, clientCode) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
            using (http)
            {
                // The client code always comes from the configured settings and overwrites
                // anything the caller set.
                request.Content.ClientCode = clientCode;
                // The queue endpoint gets a non-success status rather than an exception, and no
                // retry happens here. The job may already exist on the server, so the message
                // tells the user to check Delivery status first.
                using var response = await http.PostAsJsonAsync("api/whatsapp/delivery/jobs", request, JsonOptions, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    return new WhatsAppSendResponse
                    {
                        Message = $"Queue request was not confirmed (HTTP {(int)response.StatusCode}). Check Delivery status before retrying."
                    };
                }

                return await response.Content.ReadFromJsonAsync<WhatsAppSendResponse>(JsonOptions, ct).ConfigureAwait(false)
                    ?? new WhatsAppSendResponse { Message = "Queue response was empty. Check Delivery status before retrying." };
            }
        }
        catch (Exception)
        {
            return new WhatsAppSendResponse
            {
                Message = "Queue outcome is unknown. Check ServiceHost → WhatsApp → Delivery status before sending again."
            };
        }
    }

    public async Task<WhatsAppGatewayStatus> GatewayAsync(string operation = "status", CancellationToken ct = default)
    {
        // Only these three operations are accepted, because the value is inserted directly into
        // the request path. Anything else throws before any network call is made.
        if (operation is not ("status" or "connect" or "disconnect"))
        {
            throw new ArgumentException("Unknown gateway operation.");
        }

        try
        {
            var (http, _) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
            using (http)
            {
                var path = $"api/whatsapp/delivery/baileys/{operation}";
                // Status is read with GET. Connect and disconnect use POST with an empty JSON
                // body.
                using var response = operation == "status"
                    ? await http.GetAsync(path, ct).ConfigureAwait(false)
                    : await http.PostAsJsonAsync(path, new { }, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadFromJsonAsync<WhatsAppGatewayStatus>(JsonOptions, ct).ConfigureAwait(false)
                    ?? new WhatsAppGatewayStatus { State = "Unavailable", Message = "No gateway response." };
            }
        }
        catch (Exception)
        {
            return new WhatsAppGatewayStatus { State = "Unavailable", Message = "Experimental gateway is unavailable or the API needs upgrading." };
        }
    }

    /// <summary>
    /// Unlike the other calls, failures here are not caught and reach the caller.
    /// </summary>
    public async Task<List<WhatsAppDeliveryStatus>> GetDeliveriesAsync(CancellationToken ct = default)
    {
        var (http, _) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
        using (http)
        {
            return await http.GetFromJsonAsync<List<WhatsAppDeliveryStatus>>("api/whatsapp/delivery/jobs", JsonOptions, ct).ConfigureAwait(false)
                   ?? new List<WhatsAppDeliveryStatus>();
        }
    }

    /// <summary>
    /// This checks only that all four settings are filled in. It makes no network call and does not
    /// test the login.
    /// </summary>
    public bool CanReachApi
    {
        get
        {
            var m = ServiceHostConfigReader.GetMobileSyncApiOptions();
            return !string.IsNullOrWhiteSpace(m.EndpointUrl) &&
                   !string.IsNullOrWhiteSpace(m.ClientCode) &&
                   !string.IsNullOrWhiteSpace(m.Username) &&
                   !string.IsNullOrWhiteSpace(m.Password);
        }
    }

    /// <summary>Fetches the hosted connection status without going through the PC service.</summary>
    public async Task<WhatsAppConnectionStatusResponse> GetConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            var (http, clientCode) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
            using (http)
            {
                // The body is read whatever the status code, so a server error payload is still
                // returned. The HTTP code is reported only when the body is empty.
                var response = await http.GetAsync(
                    "api/whatsapp/connection?clientCode=" + Uri.EscapeDataString(clientCode), ct).ConfigureAwait(false);
                var status = await response.Content.ReadFromJsonAsync<WhatsAppConnectionStatusResponse>(JsonOptions, ct).ConfigureAwait(false);
                return status ?? new WhatsAppConnectionStatusResponse { Success = false, Message = $"HTTP {(int)response.StatusCode}" };
            }
        }
        catch (Exception ex)
        {
            return new WhatsAppConnectionStatusResponse { Success = false, Message = ex.Message };
        }
    }

    public async Task<WhatsAppEmbeddedSignupStartResponse> StartEmbeddedSignupAsync(CancellationToken ct = default)
    {
        try
        {
            var (http, clientCode) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
            using (http)
            {
                var response = await http.GetAsync(
                    "api/whatsapp/embedded-signup/start?clientCode=" + Uri.EscapeDataString(clientCode), ct).ConfigureAwait(false);
                var result = await response.Content.ReadFromJsonAsync<WhatsAppEmbeddedSignupStartResponse>(JsonOptions, ct).ConfigureAwait(false);
                return result ?? new WhatsAppEmbeddedSignupStartResponse { Success = false, Message = $"HTTP {(int)response.StatusCode}" };
            }
        }
        catch (Exception ex)
        {
            return new WhatsAppEmbeddedSignupStartResponse { Success = false, Message = ex.Message };
        }
    }

    public async Task<WhatsAppSendResponse> SendAsync(WhatsAppSendRequest request, CancellationToken ct = default)
    {
        try
        {
            var (http, clientCode) = await CreateAuthedClientAsync(ct).ConfigureAwait(false);
            using (http)
            {
                // The client code always comes from the configured settings and overwrites
                // anything the caller set.
                request.ClientCode = clientCode;
                var response = await http.PostAsJsonAsync("api/whatsapp/send", request, JsonOptions, ct).ConfigureAwait(false);
                var result = await response.Content.ReadFromJsonAsync<WhatsAppSendResponse>(JsonOptions, ct).ConfigureAwait(false);
                return result ?? new WhatsAppSendResponse { Success = false, Message = $"HTTP {(int)response.StatusCode}" };
            }
        }
        catch (Exception ex)
        {
            return new WhatsAppSendResponse { Success = false, Message = ex.Message };
        }
    }

    public static void OpenUrl(string url)
    {
        // UseShellExecute hands the URL to the operating system, which opens it in the default
        // browser.
        Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }

    /// <summary>
    /// Each caller gets a new HttpClient and must dispose it. The gate covers only token lookup and
    /// login, so the caller's own request runs outside it.
    /// </summary>
    private async Task<(HttpClient Http, string ClientCode)> CreateAuthedClientAsync(CancellationToken ct)
    {
        // Serialize all token acquisition/reuse so concurrent callers cannot overwrite
        // the shared _cachedToken/_cachedIdentity fields with each other's values.
        await _authGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await CreateAuthedClientCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _authGate.Release();
        }
    }

    private async Task<(HttpClient Http, string ClientCode)> CreateAuthedClientCoreAsync(CancellationToken ct)
    {
        // Settings are read again on every call, so changes made in ServiceHost take effect
        // without a restart.
        var mobile = ServiceHostConfigReader.GetMobileSyncApiOptions();
        // Cache only the API login token.
        var identity = string.Join("|",
            mobile.EndpointUrl,
            mobile.ClientCode,
            mobile.Username,
            mobile.Password);
        // The cache key holds all four settings, so any edit to endpoint, client code, username or
        // password drops the old token before it could reach another server or account.
        if (!string.Equals(_cachedIdentity, identity, StringComparison.Ordinal))
        {
            _cachedToken = null;
            _cachedIdentity = identity;
        }
        if (string.IsNullOrWhiteSpace(mobile.EndpointUrl))
        {
            throw new InvalidOperationException("Set Mobile Sync API endpoint URL in ServiceHost first.");
        }

        if (string.IsNullOrWhiteSpace(mobile.ClientCode))
        {
            throw new InvalidOperationException("Set Mobile Sync ClientCode in ServiceHost first.");
        }

        if (string.IsNullOrWhiteSpace(mobile.Username) || string.IsNullOrWhiteSpace(mobile.Password))
        {
            throw new InvalidOperationException("Set Mobile Sync username/password in ServiceHost first.");
        }

        // The base address always gets exactly one trailing slash. Without it, HttpClient would
        // drop the last path segment when resolving relative paths such as "api/auth/login".
        var baseUri = new Uri(mobile.EndpointUrl.TrimEnd('/') + "/");
        // The scheme must be https. Plain http is accepted only for loopback hosts, because the
        // login password, bearer token and documents travel over this connection.
        if (baseUri.Scheme != "https"
            && !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback))
        {
            throw new InvalidOperationException("WhatsApp API credentials and PDFs require HTTPS (HTTP is allowed only on loopback for development).");
        }

        var http = new HttpClient
        {
            BaseAddress = baseUri,
            Timeout = TimeSpan.FromSeconds(60)
        };

        // The cached token is reused only while more than 2 minutes remain before expiry, so a
        // request started on a nearly expired token does not fail partway. With expiry at 10:30
        // UTC, reuse stops at 10:28.
        if (!string.IsNullOrWhiteSpace(_cachedToken) && _tokenExpiresUtc > DateTime.UtcNow.AddMinutes(2))
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cachedToken);
            return (http, mobile.ClientCode.Trim());
        }

        var login = new LoginRequest
        {
            Username = mobile.Username.Trim(),
            Password = mobile.Password,
            ClientCode = mobile.ClientCode.Trim()
        };

        using var loginResponse = await http.PostAsJsonAsync("api/auth/login", login, JsonOptions, ct).ConfigureAwait(false);
        var loginResult = await loginResponse.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions, ct).ConfigureAwait(false);
        // Login fails unless the HTTP status is a success, the body parses, Success is true and a
        // non-blank token is present. The server message is used when the body has one.
        if (!loginResponse.IsSuccessStatusCode || loginResult is null || !loginResult.Success || string.IsNullOrWhiteSpace(loginResult.Token))
        {
            // The caller never receives the client on failure, so it is disposed here before the
            // exception leaves.
            http.Dispose();
            throw new InvalidOperationException(loginResult?.Message ?? "API login failed for Mobile Sync credentials.");
        }

        _cachedToken = loginResult.Token;
        // When the login reply carries no expiry, the token is treated as valid for 30 minutes
        // from now.
        _tokenExpiresUtc = loginResult.ExpiresAtUtc ?? DateTime.UtcNow.AddMinutes(30);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cachedToken);
        return (http, mobile.ClientCode.Trim());
    }

}
