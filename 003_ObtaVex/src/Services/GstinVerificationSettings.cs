/*
 * Holds the settings for both verification paths and how long cached results stay fresh. By
 * default the portal path is on, the provider API is off with no endpoint, and results stay fresh
 * for 7 days.
 */
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Loads GSTIN verification settings from Config/GstinVerification.json. A missing or
/// unreadable file falls back to the defaults.
/// </summary>
public sealed class GstinVerificationSettings
{
    public GstPortalVerificationOptions FreePortal { get; set; } = new();
    public GstApiVerificationOptions ProviderApi { get; set; } = new();
    /// <summary>
    /// The cache clamps values below 0 to 0, and 0 disables cached lookups.
    /// </summary>
    public int CacheDays { get; set; } = 7;

    /// <summary>
    /// A JSON null, a malformed file or an I/O error all give defaults, and properties absent from
    /// the file keep their initializer values.
    /// </summary>
    public static GstinVerificationSettings Load()
    {
        try
        {
            AppPaths.MigrateDevelopmentConfigIfNeeded("GstinVerification.json");
            string path = AppPaths.GetApplicationConfigFile("GstinVerification.json");
            if (!File.Exists(path)) return new GstinVerificationSettings();
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<GstinVerificationSettings>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new GstinVerificationSettings();
        }
        catch { return new GstinVerificationSettings(); }
    }
}

public sealed class GstPortalVerificationOptions
{
    public bool Enabled { get; set; } = true;
    public string SearchPageUrl { get; set; } = "https://services.gst.gov.in/services/searchtp";
    public string CaptchaUrl { get; set; } = "https://services.gst.gov.in/services/captcha";
    public string TaxpayerDetailsUrl { get; set; } = "https://services.gst.gov.in/services/api/search/taxpayerDetails";
}

public sealed class GstApiVerificationOptions
{
    public bool Enabled { get; set; }
    public string DisplayName { get; set; } = "Configured GST API Provider";
    public string EndpointUrl { get; set; } = string.Empty;
    public string ApiKeyHeader { get; set; } = "X-API-Key";
    public string ApiKey { get; set; } = string.Empty;
}
