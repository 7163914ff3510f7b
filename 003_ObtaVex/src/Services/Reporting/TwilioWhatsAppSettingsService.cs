using System.IO;
using System.Text.Json;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Keeps the automatic WhatsApp settings (provider, Twilio credentials, jobs) in a JSON file under
/// the application config folder.
/// </summary>
public sealed class TwilioWhatsAppSettingsService : ITwilioWhatsAppSettingsService
{
    private const string SettingsFileName = "TwilioWhatsAppSettings.json";

    private AutoWhatsAppSettings _settings = new();

    public TwilioWhatsAppSettingsService()
    {
        AppPaths.MigrateLegacyUserConfigIfNeeded(SettingsFileName);
        Load();
    }

    /// <summary>
    /// Returns a copy read back from the stored values, so edits by the caller do not reach the
    /// stored settings until SaveSettings.
    /// </summary>
    public AutoWhatsAppSettings GetSettings()
    {
        return JsonSerializer.Deserialize<AutoWhatsAppSettings>(JsonSerializer.Serialize(_settings)) ?? new AutoWhatsAppSettings();
    }

    public void SaveSettings(AutoWhatsAppSettings settings)
    {
        _settings = JsonSerializer.Deserialize<AutoWhatsAppSettings>(JsonSerializer.Serialize(settings)) ?? new AutoWhatsAppSettings();
        if (string.IsNullOrWhiteSpace(_settings.DefaultCountryCode))
            _settings.DefaultCountryCode = "91";
        Persist();
    }

    public void Reload() => Load();

    private static string GetSettingsFilePath() => AppPaths.GetApplicationConfigFile(SettingsFileName);

    /// <summary>A missing or unreadable file gives the defaults in memory.</summary>
    private void Load()
    {
        try
        {
            var path = GetSettingsFilePath();
            _settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AutoWhatsAppSettings>(File.ReadAllText(path)) ?? new AutoWhatsAppSettings()
                : new AutoWhatsAppSettings();
        }
        catch
        {
            _settings = new AutoWhatsAppSettings();
        }
    }

    private void Persist()
    {
        var path = GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
