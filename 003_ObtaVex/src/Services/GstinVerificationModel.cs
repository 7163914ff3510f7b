/*
 * Carries data between the verification services, the cache and their callers.
 */
using System.Net.Http;

namespace ObtaVex.Services;

/// <summary>
/// Owns the HttpClient whose cookies carry the portal session from BeginAsync; VerifyAsync needs
/// this same challenge, and disposing it disposes that client.
/// </summary>
public sealed class GstinCaptchaChallenge : IDisposable
{
    internal GstinCaptchaChallenge(HttpClient http, byte[] imageBytes)
    {
        Http = http;
        ImageBytes = imageBytes;
    }

    internal HttpClient Http { get; }
    public byte[] ImageBytes { get; }
    public void Dispose() => Http.Dispose();
}

public sealed class GstinVerificationResult
{
    public string Gstin { get; set; } = string.Empty;
    public string? LegalName { get; set; }
    public string? TradeName { get; set; }
    public string? RegistrationStatus { get; set; }
    public string? TaxpayerType { get; set; }
    public string? Constitution { get; set; }
    public string? PrincipalAddress { get; set; }
    /// <summary>
    /// Dates are kept as the strings the service sent.
    /// </summary>
    public string? RegistrationDate { get; set; }
    public string? CancellationDate { get; set; }
    public string? EInvoiceStatus { get; set; }
    public string Source { get; set; } = string.Empty;
    public DateTime VerifiedAtUtc { get; set; } = DateTime.UtcNow;
}
