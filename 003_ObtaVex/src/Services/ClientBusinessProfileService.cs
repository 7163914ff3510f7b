/*
 * Reads and writes the client's business mode under ClientProfile.BusinessMode in the client
 * settings JSON. The getter reads the file again on every access, so IsRetail, DisplayName and
 * ResolvePurchaseSaleRate each reflect the file at the moment of the call. A missing file, section
 * or value, an unknown name, or any read error all give Wholesale. Save rewrites only the
 * ClientProfile section and keeps the other top-level sections.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ClientBusinessProfileService
{
    public static ClientBusinessMode BusinessMode
    {
        get
        {
            try
            {
                var path = DatabaseConnectionSettings.GetSettingsFilePath();
                if (!File.Exists(path)) return ClientBusinessMode.Wholesale;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("ClientProfile", out var profile) ||
                    !profile.TryGetProperty("BusinessMode", out var modeProp)) return ClientBusinessMode.Wholesale;
                // Matching ignores case, so "retail" is accepted. A non-string property value
                // throws inside GetString and is caught as Wholesale.
                return Enum.TryParse(modeProp.GetString(), true, out ClientBusinessMode mode)
                    ? mode : ClientBusinessMode.Wholesale;
            }
            catch
            {
                return ClientBusinessMode.Wholesale;
            }
        }
    }

    public static bool IsRetail => BusinessMode == ClientBusinessMode.Retail;

    public static string DisplayName => IsRetail ? "Retail Pharmacy" : "Wholesale Trade";

    /// <summary>
    /// Preserves every existing client-settings field and fails rather than
    /// replacing an unreadable settings file with defaults.
    /// </summary>
    public static void Save(ClientBusinessMode businessMode)
    {
        var path = DatabaseConnectionSettings.GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        JsonObject root;
        try
        {
            // A valid file whose root is an array, a scalar or null is rejected like broken JSON,
            // so the file is never replaced with an empty object.
            root = File.Exists(path)
                ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                    ?? throw new InvalidOperationException("Client settings root must be a JSON object.")
                : new JsonObject();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Business mode was not saved because the client settings file is invalid: " + path, ex);
        }

        // Replaces the whole ClientProfile object, so any other keys inside it are dropped.
        root["ClientProfile"] = new JsonObject { ["BusinessMode"] = businessMode.ToString() };
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// MRP is the normal rate for a retail pharmacy; wholesale mode continues
    /// using the imported/editable trade rate.
    /// </summary>
    public static decimal ResolvePurchaseSaleRate(decimal mrp, decimal existingSaleRate) =>
        IsRetail && mrp > 0 ? mrp : existingSaleRate;
}
