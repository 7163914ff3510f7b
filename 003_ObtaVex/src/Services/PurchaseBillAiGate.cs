/*
 * Decides whether AI reading of purchase bills is enabled, which requires both a local settings
 * file and the license token to allow it. IsEnabledAsync checks the file first and asks the
 * license service for the key only after that passes. TokenAllows reads the key as a dot-separated
 * token whose second segment is base64url JSON carrying string flags.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class PurchaseBillAiGate
{
    public static async Task<bool> IsEnabledAsync(ILicenseManagementService license)
    {
        if (!LocalFileAllows()) return false;
        return TokenAllows((await license.GetLicenseSettingsAsync()).LicenseKey);
    }

    public static bool TokenAllows(string? licenseToken)
    {
        if (string.IsNullOrWhiteSpace(licenseToken)) return false;
        var parts = licenseToken.Split('.');
        if (parts.Length < 2) return false;
        try
        {
            // Converts base64url characters to standard base64 so that Convert can decode them.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the padding: a 22-character segment gets 2 '=' to reach 24, and a length
            // already a multiple of 4 gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var bytes = Convert.FromBase64String(payload);
            using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            // Any one of the three flags set to the string "1" enables the feature.
            return Flag(document.RootElement, "ai_help")
                || Flag(document.RootElement, "ai_report")
                || Flag(document.RootElement, "ai_order");
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException) { return false; }
    }

    private static bool LocalFileAllows()
    {
        var path = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "AiSettings.json");
        // A missing file allows the feature, and so does a file that deserializes to null;
        // unparseable JSON disables it.
        if (!File.Exists(path)) return true;
        try
        {
            var settings = JsonSerializer.Deserialize<AiPilotSettings>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return settings is null || settings.HelpEnabled || settings.ReportEnabled || settings.OrderEnabled;
        }
        catch (JsonException) { return false; }
    }

    private static bool Flag(JsonElement root, string name) => root.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String && value.GetString() == "1";
}
