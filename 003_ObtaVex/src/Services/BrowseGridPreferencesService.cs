/*
 * Holds per-user display settings for browse data grids: font scale, row density and alternating
 * row shading. The settings are stored as indented JSON in the application data directory. Load
 * and Save share one lock and one cached copy, and Load hands out a fresh copy each time, so a
 * caller's edits take effect only when passed to Save. Normalize keeps the values in range both on
 * read and before use. Apply turns the settings into the font size, row heights and shading of a
 * DataGrid.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObtaVex.Services;

public sealed class BrowseGridPreferences
{
    public double FontScale { get; set; } = 1;

    /// <summary>
    /// Holds one of the BrowseGridDensity constant strings; Normalize replaces any other value with
    /// Comfortable.
    /// </summary>
    public string Density { get; set; } = BrowseGridDensity.Comfortable;

    public bool AlternatingRows { get; set; } = true;
}

public static class BrowseGridDensity
{
    public const string Compact = "Compact";
    public const string Comfortable = "Comfortable";
    public const string Spacious = "Spacious";

    public static readonly string[] All = { Compact, Comfortable, Spacious };

    /// <summary>
    /// Scales the base grid row height; any string that does not match exactly, including a
    /// different letter case, gets 1.
    /// </summary>
    public static double RowMultiplier(string density)
    {
        return density switch
        {
            Compact => 0.86,
            Spacious => 1.18,
            _ => 1
        };
    }
}

public static class BrowseGridPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static readonly object PreferencesLock = new();
    /// <summary>
    /// The brush is frozen once and shared by every grid that uses alternating rows.
    /// </summary>
    private static readonly Brush AlternatingBrush = CreateAlternatingBrush();
    private static BrowseGridPreferences? _cachedPreferences;

    private static string SettingsPath => Path.Combine(AppPaths.GetApplicationDataDirectory(), "browse-grid-preferences.json");

    public static BrowseGridPreferences Load()
    {
        lock (PreferencesLock)
        {
            // The file is read only on the first Load and reused after that; a missing or
            // unreadable file gives the defaults.
            _cachedPreferences ??= ReadPreferences();
            return Copy(_cachedPreferences);
        }
    }

    private static BrowseGridPreferences ReadPreferences()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return new BrowseGridPreferences();
            }

            var json = File.ReadAllText(SettingsPath);
            var preferences = JsonSerializer.Deserialize<BrowseGridPreferences>(json, JsonOptions) ?? new BrowseGridPreferences();
            Normalize(preferences);
            return preferences;
        }
        catch
        {
            return new BrowseGridPreferences();
        }
    }

    public static void Save(BrowseGridPreferences preferences)
    {
        lock (PreferencesLock)
        {
            // Normalizes the caller's object in place, then caches a copy, so later edits by the
            // caller do not reach the cache.
            Normalize(preferences);
            _cachedPreferences = Copy(preferences);

            try
            {
                // The cache is updated even when writing the file fails, so the new values still
                // apply for the rest of the session.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(preferences, JsonOptions));
            }
            catch
            {
                // A local display preference must not block invoice, item, supplier, or other workflows.
            }
        }
    }

    private static BrowseGridPreferences Copy(BrowseGridPreferences preferences)
    {
        return new BrowseGridPreferences
        {
            FontScale = preferences.FontScale,
            Density = preferences.Density,
            AlternatingRows = preferences.AlternatingRows
        };
    }

    private static Brush CreateAlternatingBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(245, 248, 252));
        brush.Freeze();
        return brush;
    }

    public static void Apply(DataGrid grid, BrowseGridPreferences preferences)
    {
        Normalize(preferences);
        DataGridListVirtualization.Ensure(grid);
        // Font size is the base grid size times the scale, rounded to one decimal: a scale of 1.25
        // on a base of 12 gives 15.0. Row height never drops below font size plus 10.
        var fontSize = Math.Round(HelpWindowDisplayHelper.GridFontSize * preferences.FontScale, 1);
        var rowHeight = Math.Max(fontSize + 10, HelpWindowDisplayHelper.GridRowHeight * BrowseGridDensity.RowMultiplier(preferences.Density));
        grid.FontSize = fontSize;
        grid.RowHeight = rowHeight;
        grid.ColumnHeaderHeight = Math.Max(rowHeight + 2, 32);
        // An AlternationCount of 0 together with a white background turns the shading off.
        grid.AlternationCount = preferences.AlternatingRows ? 2 : 0;
        grid.AlternatingRowBackground = preferences.AlternatingRows ? AlternatingBrush : Brushes.White;
    }

    public static string ZoomLabel(BrowseGridPreferences preferences)
    {
        // A scale of 1.25 gives "125%".
        return $"{preferences.FontScale * 100:0}%";
    }

    public static void ChangeFontScale(BrowseGridPreferences preferences, double delta)
    {
        // The result is rounded to two decimals before clamping, so 1.55 plus 0.1 gives 1.65,
        // which is clamped to 1.6.
        preferences.FontScale = Math.Clamp(Math.Round(preferences.FontScale + delta, 2), 0.75, 1.6);
    }

    public static void ResetFontScale(BrowseGridPreferences preferences)
    {
        preferences.FontScale = 1;
    }

    private static void Normalize(BrowseGridPreferences preferences)
    {
        // NaN or infinity resets the scale to 1, and finite values are clamped to the range
        // 0.75–1.6.
        preferences.FontScale = double.IsFinite(preferences.FontScale) ? Math.Clamp(preferences.FontScale, 0.75, 1.6) : 1;
        if (!BrowseGridDensity.All.Contains(preferences.Density))
        {
            preferences.Density = BrowseGridDensity.Comfortable;
        }
    }
}
