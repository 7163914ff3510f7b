using System.IO;
using System.Text.Json;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Reads the <c>WhatsAppOptions</c> section of utilities.json in the application config folder;
/// WhatsApp stays off when the file or the section is missing or unreadable.
/// </summary>
public sealed class WhatsAppFeatureGate : IWhatsAppFeatureGate
{
    private const string UtilitiesFileName = "utilities.json";

    public WhatsAppFeatureGate()
    {
        AppPaths.MigrateLegacyUserConfigIfNeeded(UtilitiesFileName);
        IsEnabled = ReadEnabled(AppPaths.GetApplicationConfigFile(UtilitiesFileName));
    }

    public bool IsEnabled { get; }

    private static bool ReadEnabled(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.TryGetProperty("WhatsAppOptions", out var options)
                   && options.ValueKind == JsonValueKind.Object
                   && options.TryGetProperty("Enabled", out var enabled)
                   && enabled.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }
}
