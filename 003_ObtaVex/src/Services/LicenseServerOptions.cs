/*
 * Loads license-server settings from LicenseServer.json, trying the shared install root's Config
 * folder first and then the application's own; a missing file or null result yields the built-in
 * defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

public sealed class LicenseServerOptions
{
    public string EndpointUrl { get; set; } = "https://license-server.example";
    public int TrialDays { get; set; } = 14;
    public int MaxTrialExtensions { get; set; } = 2;
    public int GraceDays { get; set; } = 14;
    public int MaxGraceExtensions { get; set; } = 2;
    public int WarnDaysBeforeExpiry { get; set; } = 30;
    public int OnlineRevalidateIntervalDays { get; set; } = 30;

    public static LicenseServerOptions Load()
    {
        try
        {
            // The install-root copy wins whenever both files exist.
            var path = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Config", "LicenseServer.json");

            if (!File.Exists(path))
                path = Path.Combine(AppContext.BaseDirectory, "Config", "LicenseServer.json");

            if (!File.Exists(path))
                return new LicenseServerOptions();

            var doc = File.ReadAllText(path);
            // Names match case-insensitively, and properties absent from the JSON keep their
            // initializer defaults.
            return JsonSerializer.Deserialize<LicenseServerOptions>(doc,
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new LicenseServerOptions();
        }
        catch
        {
            // Any read or parse error, including malformed JSON, returns defaults instead of
            // throwing.
            return new LicenseServerOptions();
        }
    }
}
