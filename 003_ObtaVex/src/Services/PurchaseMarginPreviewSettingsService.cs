/*
 * Keeps the margin preview settings in a JSON file under the application config directory, with a
 * lock-guarded in-memory copy. Get loads the settings once and then serves the cached object until
 * Save replaces it or Reload clears it. Save and Reload both raise SettingsChanged after leaving
 * the lock.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class PurchaseMarginPreviewSettingsService
{
    private static readonly object Lock = new();
    private static PurchaseMarginPreviewSettings? _cache;

    public static event Action? SettingsChanged;

    /// <summary>
    /// Whatever Load returns is cached, including defaults after a failed read, so later changes to
    /// the file show only after Reload.
    /// </summary>
    public static PurchaseMarginPreviewSettings Get()
    {
        lock (Lock)
            return _cache ??= Load();
    }

    public static void Save(PurchaseMarginPreviewSettings settings)
    {
        lock (Lock)
        {
            Directory.CreateDirectory(AppPaths.GetApplicationConfigDirectory());
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            // If writing throws, the cache keeps its old value and no event is raised.
            File.WriteAllText(GetPath(), json);
            _cache = settings;
        }

        SettingsChanged?.Invoke();
    }

    public static void Reload()
    {
        lock (Lock)
            _cache = null;

        SettingsChanged?.Invoke();
    }

    private static PurchaseMarginPreviewSettings Load()
    {
        try
        {
            AppPaths.MigrateLegacyUserConfigIfNeeded("PurchaseMarginPreview.json");
            var path = GetPath();
            // With no settings file, the sample file seeds the values. Any read or parse error, or
            // a JSON literal null, yields defaults.
            if (!File.Exists(path))
                return CreateDefaultsFromSample();

            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<PurchaseMarginPreviewSettings>(json) ?? new PurchaseMarginPreviewSettings();
        }
        catch
        {
            return new PurchaseMarginPreviewSettings();
        }
    }

    private static PurchaseMarginPreviewSettings CreateDefaultsFromSample()
    {
        var samplePath = Path.Combine(AppPaths.GetApplicationConfigDirectory(), "PurchaseMarginPreview.sample.json");
        if (!File.Exists(samplePath))
            return new PurchaseMarginPreviewSettings();

        try
        {
            var json = File.ReadAllText(samplePath);
            return JsonSerializer.Deserialize<PurchaseMarginPreviewSettings>(json) ?? new PurchaseMarginPreviewSettings();
        }
        catch
        {
            return new PurchaseMarginPreviewSettings();
        }
    }

    private static string GetPath()
        => Path.Combine(AppPaths.GetApplicationConfigDirectory(), "PurchaseMarginPreview.json");
}
