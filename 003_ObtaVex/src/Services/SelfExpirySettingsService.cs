using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Persisted user preferences for the Self Expiry workflow. Stored as
/// <c>SelfExpirySettings.json</c> in the application config directory, so the
/// "Default action" the user picks in the settings dialog survives restarts.
/// </summary>
public class SelfExpirySettings
{
    public ObtaVex.Models.Enums.SelfExpiryDisposition DefaultDisposition { get; set; }
        = ObtaVex.Models.Enums.SelfExpiryDisposition.StockLessAndRtsPool;
}

public static class SelfExpirySettingsService
{
    private const string FileName = "SelfExpirySettings.json";
    private static SelfExpirySettings? _cache;

    public static ObtaVex.Models.Enums.SelfExpiryDisposition DefaultDisposition
    {
        get => Load().DefaultDisposition;
        // Every assignment rewrites the whole file immediately; a write failure propagates to the
        // caller.
        set
        {
            var current = Load();
            current.DefaultDisposition = value;
            Save(current);
        }
    }

    public static SelfExpirySettings Load()
    {
        // After the first read the file is never re-read, so external edits to it are ignored
        // until restart.
        if (_cache != null) return _cache;
        try
        {
            var path = GetPath();
            if (File.Exists(path))
            {
                _cache = JsonSerializer.Deserialize<SelfExpirySettings>(File.ReadAllText(path))
                         ?? new SelfExpirySettings();
                return _cache;
            }
        }
        catch { /* fall through to defaults */ }
        _cache = new SelfExpirySettings();
        return _cache;
    }

    public static void Save(SelfExpirySettings settings)
    {
        Directory.CreateDirectory(AppPaths.GetApplicationConfigDirectory());
        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(GetPath(), json);
        // The cache is updated only after a successful write, so a failed save leaves the previous
        // value in memory.
        _cache = settings;
    }

    private static string GetPath() =>
        Path.Combine(AppPaths.GetApplicationConfigDirectory(), FileName);
}
