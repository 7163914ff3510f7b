/*
 * Stores, per transaction entry screen, the settings for a collapsible history panel in one JSON
 * file in the application config folder, and hands them out as copies. A static dictionary cache,
 * guarded by one lock, is filled lazily from the file on first use. Every registered screen is
 * seeded with defaults, and any unknown key asked for gets defaults too. Save normalizes the
 * settings, rewrites the whole file and then raises PreferencesChanged; Reload drops the cache and
 * raises the same event. The loader reads both the current per-screen layout and an older layout
 * holding one settings object, and copies the older one to every registered screen.
 */
using System.IO;
using System.Text.Json;


namespace ObtaVex.Services;

/// <summary>
/// Persists collapsible history strip layout per transaction entry screen (application config file).
/// </summary>
public static class TransactionEntryHistoryPreferencesService
{
    /// <summary>
    /// Guards _cache and the file write, so a load, an update and a persist cannot interleave
    /// across threads.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Null means not yet loaded. EnsureLoaded fills it and Reload resets it. Keys compare ignoring
    /// case, so "salesinvoice" and "SalesInvoice" share one entry.
    /// </summary>
    private static Dictionary<string, TransactionEntryHistoryUserSettings>? _cache;

    /// <summary>
    /// Serializes to a root object with a "Screens" property, which is the shape LoadAll looks for
    /// when it reads the file back.
    /// </summary>
    private sealed class TransactionEntryHistoryStore
    {
        public Dictionary<string, TransactionEntryHistoryUserSettings> Screens { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Raised after the lock is released, on the thread that called Save or Reload.
    /// </summary>
    public static event Action? PreferencesChanged;

    /// <summary>Loads saved settings for a screen; seeds defaults for any unknown screen key.</summary>
    public static TransactionEntryHistoryUserSettings Get(string? screenKey = null)
    {
        lock (Lock)
        {
            EnsureLoaded();
            var key = NormalizeScreenKey(screenKey);
            // Returns a copy, so a caller can change the result without touching the cached entry.
            if (_cache!.TryGetValue(key, out var cached))
            {
                return Clone(cached);
            }

            // The defaults added to the cache are not written to disk until some later Save
            // persists the whole cache.
            var defaults = CreateDefaults();
            _cache[key] = defaults;
            return Clone(defaults);
        }
    }

    public static void Save(string screenKey, TransactionEntryHistoryUserSettings settings)
    {
        lock (Lock)
        {
            EnsureLoaded();
            var key = NormalizeScreenKey(screenKey);
            // Normalize changes the caller's own object; the cache then keeps a separate copy, and
            // the file is rewritten with every screen's entry.
            Normalize(settings);
            _cache![key] = Clone(settings);
            PersistUnlocked();
        }

        PreferencesChanged?.Invoke();
    }

    /// <summary>Saves the sales screen preference (legacy single-screen API).</summary>
    public static void Save(TransactionEntryHistoryUserSettings settings)
    {
        // Uses the same key that NormalizeScreenKey falls back to for a blank key.
        Save("SalesInvoice", settings);
    }

    public static void Reload()
    {
        lock (Lock)
        {
            // The next Get or Save reads the file again through EnsureLoaded.
            _cache = null;
        }

        PreferencesChanged?.Invoke();
    }

    private static void EnsureLoaded()
    {
        _cache ??= LoadAll();
    }

    private static Dictionary<string, TransactionEntryHistoryUserSettings> LoadAll()
    {
        try
        {
            // Runs before the path is read, so a config moved by the migration is the file that
            // gets loaded.
            AppPaths.MigrateLegacyUserConfigIfNeeded("TransactionEntryHistory.json");
            var path = GetPath();
            if (!File.Exists(path))
            {
                return SeedFromDefaults(null);
            }

            var json = File.ReadAllText(path);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Current layout: one property per screen key under "Screens". An entry that
            // deserializes to null is skipped and later reseeded with defaults.
            if (root.TryGetProperty("Screens", out var screensEl) && screensEl.ValueKind == JsonValueKind.Object)
            {
                var screens = new Dictionary<string, TransactionEntryHistoryUserSettings>(StringComparer.OrdinalIgnoreCase);
                foreach (var prop in screensEl.EnumerateObject())
                {
                    var s = JsonSerializer.Deserialize<TransactionEntryHistoryUserSettings>(prop.Value.GetRawText());
                    if (s != null)
                    {
                        Normalize(s);
                        screens[prop.Name] = s;
                    }
                }

                return SeedFromDefaults(screens);
            }

            // Older layout: the whole file is one settings object. Each registered screen gets its
            // own clone, so editing one screen later leaves the others unchanged.
            var legacy = JsonSerializer.Deserialize<TransactionEntryHistoryUserSettings>(json);
            if (legacy == null)
            {
                return SeedFromDefaults(null);
            }

            Normalize(legacy);
            var migrated = TransactionEntryScreenRegistry.All.ToDictionary(
                s => s.Key,
                _ => Clone(legacy),
                StringComparer.OrdinalIgnoreCase);
            return SeedFromDefaults(migrated);
        }
        catch
        {
            // A missing directory, unreadable file or bad JSON all end here with defaults only. A
            // later Save then overwrites the file with the cache built from those defaults.
            return SeedFromDefaults(null);
        }
    }

    private static Dictionary<string, TransactionEntryHistoryUserSettings> SeedFromDefaults(
        Dictionary<string, TransactionEntryHistoryUserSettings>? existing)
    {
        // Keeps every loaded entry, including keys no longer in the registry, and only adds
        // defaults for registered screens that have none.
        var result = existing ?? new Dictionary<string, TransactionEntryHistoryUserSettings>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in TransactionEntryScreenRegistry.All)
        {
            if (!result.ContainsKey(def.Key))
            {
                result[def.Key] = CreateDefaults();
            }
        }

        return result;
    }

    private static void PersistUnlocked()
    {
        Directory.CreateDirectory(GetConfigDirectory());
        // Entries are sorted by key before the dictionary that gets serialized is built.
        var store = new TransactionEntryHistoryStore
        {
            Screens = _cache!
                .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
        };
        var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(GetPath(), json);
    }

    /// <summary>
    /// Null, empty or whitespace keys map to "SalesInvoice"; any other key is trimmed, so "
    /// PurchaseInvoice " becomes "PurchaseInvoice".
    /// </summary>
    private static string NormalizeScreenKey(string? screenKey)
    {
        return string.IsNullOrWhiteSpace(screenKey)
            ? "SalesInvoice"
            : screenKey.Trim();
    }

    private static TransactionEntryHistoryUserSettings CreateDefaults()
    {
        var defaults = new TransactionEntryHistoryUserSettings();
        Normalize(defaults);
        return defaults;
    }

    /// <summary>
    /// Repairs out-of-range values in place. For example, a height of 0 becomes 140, a party order
    /// width of -5 becomes 330, and history years of 0 or 15 become 3 or 10.
    /// </summary>
    private static void Normalize(TransactionEntryHistoryUserSettings settings)
    {
        if (settings.PanelHeight <= 0 && settings.PanelWidth > 0)
        {
            settings.PanelHeight = 140;
        }

        if (settings.PanelHeight <= 0)
        {
            settings.PanelHeight = 140;
        }

        if (settings.PartyOrderPanelWidth <= 0)
        {
            settings.PartyOrderPanelWidth = 330;
        }

        if (settings.ItemHistoryYears <= 0)
        {
            settings.ItemHistoryYears = 3;
        }

        if (settings.ItemHistoryYears > 10)
        {
            settings.ItemHistoryYears = 10;
        }

        // AlwaysOn always stores Expanded as true, whatever was saved.
        if (settings.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn)
        {
            settings.Expanded = true;
        }
    }

    /// <summary>
    /// A property not listed here is dropped from the copies that Get returns and that Save stores.
    /// </summary>
    private static TransactionEntryHistoryUserSettings Clone(TransactionEntryHistoryUserSettings source)
    {
        return new TransactionEntryHistoryUserSettings
        {
            DisplayMode = source.DisplayMode,
            Expanded = source.Expanded,
            PanelHeight = source.PanelHeight,
            PanelWidth = source.PanelWidth,
            PartyOrderPanelAutoOn = source.PartyOrderPanelAutoOn,
            PartyOrderPanelWidth = source.PartyOrderPanelWidth,
            ItemHistoryYears = source.ItemHistoryYears,
        };
    }

    private static string GetPath()
    {
        return AppPaths.GetApplicationConfigFile("TransactionEntryHistory.json");
    }

    private static string GetConfigDirectory() => AppPaths.GetApplicationConfigDirectory();
}
