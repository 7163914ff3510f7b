/*
 * Holds the WhatsApp report-sharing options in memory, loaded from a JSON config file at
 * construction and persisted on each save. GetSettings returns a copy, so callers change the
 * stored options only through SaveSettings.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportWhatsAppSettingsService : IReportWhatsAppSettingsService
{
    private const string SettingsFileName = "ReportWhatsAppSettings.json";

    private ReportWhatsAppSettings _settings = new();

    public ReportWhatsAppSettingsService()
    {
        AppPaths.MigrateDevelopmentConfigIfNeeded(SettingsFileName);
        AppPaths.MigrateLegacyUserConfigIfNeeded(SettingsFileName);
        Load();
    }

    public ReportWhatsAppSettings GetSettings()
    {
        return new ReportWhatsAppSettings
        {
            DefaultCountryCode = _settings.DefaultCountryCode,
            PreferDesktopApp = _settings.PreferDesktopApp,
            CopyPdfToClipboard = _settings.CopyPdfToClipboard,
            RevealPdfInExplorer = _settings.RevealPdfInExplorer
        };
    }

    public void SaveSettings(ReportWhatsAppSettings settings)
    {
        // A blank country code is stored as "91" and any other code is trimmed; the three flags
        // are copied as given.
        _settings = new ReportWhatsAppSettings
        {
            DefaultCountryCode = string.IsNullOrWhiteSpace(settings.DefaultCountryCode)
                ? "91"
                : settings.DefaultCountryCode.Trim(),
            PreferDesktopApp = settings.PreferDesktopApp,
            CopyPdfToClipboard = settings.CopyPdfToClipboard,
            RevealPdfInExplorer = settings.RevealPdfInExplorer
        };
        Persist();
    }

    public string GetSettingsFilePath() => AppPaths.GetApplicationConfigFile(SettingsFileName);

    private void Load()
    {
        try
        {
            var path = GetSettingsFilePath();
            // A missing file is written out with defaults immediately, so the config file exists
            // after the first run.
            if (!File.Exists(path))
            {
                _settings = new ReportWhatsAppSettings();
                Persist();
                return;
            }

            var json = File.ReadAllText(path);
            _settings = JsonSerializer.Deserialize<ReportWhatsAppSettings>(json) ?? new ReportWhatsAppSettings();
            // Load applies the same "91" fallback as SaveSettings, so a file with an empty code
            // still yields one. The catch path uses the type's own defaults instead.
            if (string.IsNullOrWhiteSpace(_settings.DefaultCountryCode))
            {
                _settings.DefaultCountryCode = "91";
            }
        }
        catch
        {
            _settings = new ReportWhatsAppSettings();
        }
    }

    private void Persist()
    {
        try
        {
            var path = GetSettingsFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch
        {
            // settings are optional
        }
    }
}
