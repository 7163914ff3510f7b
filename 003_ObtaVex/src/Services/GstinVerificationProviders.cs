/*
 * Offers two ways to verify a GSTIN, both ending in GstinVerificationJsonMapper.Map. The portal
 * path has two steps: BeginAsync opens a cookie-keeping session and returns a CAPTCHA image, and
 * VerifyAsync posts the GSTIN with the solved text over that same session. The provider path is a
 * single POST with an optional API key header.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;

namespace ObtaVex.Services;

public sealed class GstPortalCaptchaVerificationService
{
    private readonly GstPortalVerificationOptions _options;

    public GstPortalCaptchaVerificationService(GstPortalVerificationOptions options)
    {
        _options = options;
    }

    public async Task<GstinCaptchaChallenge> BeginAsync(CancellationToken ct = default)
    {
        if (!_options.Enabled)
            throw new InvalidOperationException("GST Portal verification is disabled in Config/GstinVerification.json.");

        // The cookie container lets cookies from the search page and CAPTCHA responses travel with
        // the later POST.
        var handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AutomaticDecompression = DecompressionMethods.All };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) ObtaVex/1.0");
        // The search page is fetched before the CAPTCHA, so any cookies it sets are sent with the
        // CAPTCHA request.
        try
        {
            using HttpResponseMessage page = await http.GetAsync(_options.SearchPageUrl, ct);
            page.EnsureSuccessStatusCode();
            using HttpResponseMessage captcha = await http.GetAsync(_options.CaptchaUrl, ct);
            captcha.EnsureSuccessStatusCode();
            string? mediaType = captcha.Content.Headers.ContentType?.MediaType;
            if (mediaType is null || !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("GST Portal did not return a CAPTCHA image.");
            // On success the client passes to the challenge; on any failure it is disposed here
            // and the exception rethrown.
            return new GstinCaptchaChallenge(http, await captcha.Content.ReadAsByteArrayAsync(ct));
        }
        catch { http.Dispose(); throw; }
    }

    /// <summary>
    /// Leaves the challenge open; disposing it is up to its holder. The body is read before the
    /// status check, and a non-success status throws with only the code.
    /// </summary>
    public async Task<GstinVerificationResult> VerifyAsync(GstinCaptchaChallenge challenge, string gstin, string captcha, CancellationToken ct = default)
    {
        using HttpResponseMessage response = await challenge.Http.PostAsJsonAsync(_options.TaxpayerDetailsUrl, new { gstin, captcha }, ct);
        string json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"GST Portal returned HTTP {(int)response.StatusCode}.");
        return GstinVerificationJsonMapper.Map(json, gstin, "GST Portal (CAPTCHA)");
    }
}

public sealed class GstApiVerificationService
{
    private readonly GstApiVerificationOptions _options;

    public GstApiVerificationService(GstApiVerificationOptions options)
    {
        _options = options;
    }

    public async Task<GstinVerificationResult> VerifyAsync(string gstin, CancellationToken ct = default)
    {
        if (!_options.Enabled || string.IsNullOrWhiteSpace(_options.EndpointUrl))
            throw new InvalidOperationException("Provider API is not configured. Set ProviderApi.Enabled, EndpointUrl and API key in Config/GstinVerification.json.");

        // A new client per call; the key header is added without header validation.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        if (!string.IsNullOrWhiteSpace(_options.ApiKey))
            http.DefaultRequestHeaders.TryAddWithoutValidation(_options.ApiKeyHeader, _options.ApiKey);
        using HttpResponseMessage response = await http.PostAsJsonAsync(_options.EndpointUrl, new { gstin }, ct);
        string json = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{_options.DisplayName} returned HTTP {(int)response.StatusCode}.");
        // The configured display name becomes the result's Source.
        return GstinVerificationJsonMapper.Map(json, gstin, _options.DisplayName);
    }
}
