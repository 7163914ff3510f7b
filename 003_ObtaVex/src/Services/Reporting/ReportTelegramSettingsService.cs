/*
 * Holds the Telegram bot token and API base URL in memory, loaded from a JSON config file at
 * construction and written back on each save. GetSettings hands out copies, so editing a returned
 * object changes nothing until SaveSettings is called.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportTelegramSettingsService : IReportTelegramSettingsService
{
    private const string SettingsFileName = "ReportTelegramSettings.json";

    private ReportTelegramSettings _settings = new();

    public ReportTelegramSettingsService()
    {
        AppPaths.MigrateDevelopmentConfigIfNeeded(SettingsFileName);
        AppPaths.MigrateLegacyUserConfigIfNeeded(SettingsFileName);
        Load();
    }

    public ReportTelegramSettings GetSettings()
    {
        return new ReportTelegramSettings
        {
            BotToken = _settings.BotToken,
            ApiBaseUrl = _settings.ApiBaseUrl
        };
    }

    /// <summary>
    /// The token is trimmed, and a blank base URL is replaced with the default from a new settings
    /// instance, so the stored URL is never blank after a save.
    /// </summary>
    public void SaveSettings(ReportTelegramSettings settings)
    {
        _settings = new ReportTelegramSettings
        {
            BotToken = settings.BotToken?.Trim() ?? string.Empty,
            ApiBaseUrl = string.IsNullOrWhiteSpace(settings.ApiBaseUrl) ? new ReportTelegramSettings().ApiBaseUrl : settings.ApiBaseUrl.Trim()
        };
        Persist();
    }

    public string GetSettingsFilePath() => AppPaths.GetApplicationConfigFile(SettingsFileName);

    private void Load()
    {
        try
        {
            var path = GetSettingsFilePath();
            // A missing file is created with defaults right away. A file that fails to read or
            // parse leaves defaults in memory, but the file itself is not overwritten.
            if (!File.Exists(path))
            {
                _settings = new ReportTelegramSettings();
                Persist();
                return;
            }

            var json = File.ReadAllText(path);
            _settings = JsonSerializer.Deserialize<ReportTelegramSettings>(json) ?? new ReportTelegramSettings();
        }
        catch
        {
            _settings = new ReportTelegramSettings();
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
