/*
 * Keeps the report SMTP settings in memory and mirrors them to a JSON file whose path comes from
 * AppPaths. The constructor runs two migration steps and then Load, which reads the file or writes
 * defaults when it is absent. GetSettings hands out a field-by-field copy. SaveSettings normalizes
 * its input, replaces the in-memory object and writes it back through Persist.
 */
using System.IO;
using System.Text.Json;
using CoreModels = ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportSmtpSettingsService : IReportSmtpSettingsService
{
    /// <summary>
    /// The same file name is passed to both migrations and to GetApplicationConfigFile, so all of
    /// them point at one file.
    /// </summary>
    private const string SettingsFileName = "ReportSmtpSettings.json";
    /// <summary>
    /// Replaced as a whole by Load and SaveSettings and never changed field by field.
    /// </summary>
    private CoreModels.ReportSmtpSettings _settings = new();

    public ReportSmtpSettingsService()
    {
        AppPaths.MigrateDevelopmentConfigIfNeeded(SettingsFileName);
        AppPaths.MigrateLegacyUserConfigIfNeeded(SettingsFileName);
        // Load runs after both migrations, so it reads whatever file is at the config path once
        // they have finished.
        Load();
    }

    public CoreModels.ReportSmtpSettings GetSettings()
    {
        // A new object is returned, so a caller editing it leaves _settings unchanged until it
        // calls SaveSettings.
        return new CoreModels.ReportSmtpSettings
        {
            Host = _settings.Host,
            Port = _settings.Port,
            UseSsl = _settings.UseSsl,
            Username = _settings.Username,
            Password = _settings.Password,
            FromAddress = _settings.FromAddress,
            FromDisplayName = _settings.FromDisplayName,
            TimeoutSeconds = _settings.TimeoutSeconds
        };
    }

    public void SaveSettings(CoreModels.ReportSmtpSettings settings)
    {
        // Strings are trimmed and null becomes empty, except Password, which is kept as given.
        // Port 0 becomes 1 and 70000 becomes 65535; TimeoutSeconds 5 becomes 10 and 600 becomes
        // 300.
        _settings = new CoreModels.ReportSmtpSettings
        {
            Host = settings.Host?.Trim() ?? string.Empty,
            Port = Math.Clamp(settings.Port, 1, 65535),
            UseSsl = settings.UseSsl,
            Username = settings.Username?.Trim() ?? string.Empty,
            Password = settings.Password ?? string.Empty,
            FromAddress = settings.FromAddress?.Trim() ?? string.Empty,
            FromDisplayName = settings.FromDisplayName?.Trim() ?? string.Empty,
            TimeoutSeconds = Math.Clamp(settings.TimeoutSeconds, 10, 300)
        };
        Persist();
    }

    public string GetSettingsFilePath()
    {
        return AppPaths.GetApplicationConfigFile(SettingsFileName);
    }

    private void Load()
    {
        try
        {
            var path = GetSettingsFilePath();
            if (!File.Exists(path))
            {
                _settings = new CoreModels.ReportSmtpSettings();
                Persist();
                return;
            }

            var json = File.ReadAllText(path);
            // A file holding the JSON literal null deserializes to null, so defaults are used in
            // that case.
            _settings = JsonSerializer.Deserialize<CoreModels.ReportSmtpSettings>(json) ?? new CoreModels.ReportSmtpSettings();
        }
        catch
        {
            // Read or parse errors fall back to defaults in memory without rewriting the file, so
            // the unreadable file stays on disk.
            _settings = new CoreModels.ReportSmtpSettings();
        }
    }

    private void Persist()
    {
        try
        {
            var path = GetSettingsFilePath();
            // The config folder may not exist on first run; CreateDirectory does nothing if it is
            // already there.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(_settings, new JsonSerializerOptions { WriteIndented = true });
            // Write errors are swallowed, so after a failed save the in-memory settings can differ
            // from the file.
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }
}
