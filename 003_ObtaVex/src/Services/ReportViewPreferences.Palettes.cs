/*
 * Defines fixed colour palettes for the report view, and loads and saves the view preferences as
 * indented JSON in the application data directory. Load and Save both pass through Normalize.
 * Normalize maps an unknown palette id to the first palette and an unknown density to Comfortable,
 * and clamps the font scale to 0.75–1.6. Read and write failures are swallowed: Load falls back to
 * defaults and Save does nothing.
 */
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Each colour field is a string that BrushConverter can parse, such as the #RRGGBB values in the
/// catalog.
/// </summary>
public sealed record ReportViewPalette(
    string Id,
    string DisplayName,
    string Workspace,
    string Surface,
    string SoftSurface,
    string HeaderStart,
    string HeaderEnd,
    string Accent,
    string AccentHover,
    string Border,
    string PrimaryText,
    string MutedText,
    string AlternatingRow,
    string Selection);

public static class ReportViewPaletteCatalog
{
    /// <summary>
    /// Matches the Id of the first catalog entry, which Get also falls back to.
    /// </summary>
    public const string DefaultPaletteId = "Ocean";

    public static readonly IReadOnlyList<ReportViewPalette> All =
    [
        new(
            "Ocean",
            "Ocean Blue",
            "#F4F7FB",
            "#FFFFFF",
            "#EEF4FB",
            "#123A63",
            "#1F5A8F",
            "#1976D2",
            "#125EA8",
            "#D7E2EE",
            "#172B3A",
            "#5F7285",
            "#F5F8FC",
            "#1565C0"),

        new(
            "Emerald",
            "Emerald",
            "#F3F8F6",
            "#FFFFFF",
            "#EAF5F0",
            "#0E4F43",
            "#15705D",
            "#15805F",
            "#0F684C",
            "#CFE3DA",
            "#17362F",
            "#60776F",
            "#F2F8F5",
            "#11735A"),

        new(
            "Indigo",
            "Indigo",
            "#F5F5FA",
            "#FFFFFF",
            "#EFEFFA",
            "#303F73",
            "#465A9A",
            "#5865C7",
            "#4652AC",
            "#DADDF0",
            "#252B45",
            "#666C86",
            "#F7F7FC",
            "#4D5ABD"),

        new(
            "Slate",
            "Professional Slate",
            "#F5F6F7",
            "#FFFFFF",
            "#EEF0F2",
            "#293641",
            "#435563",
            "#526D82",
            "#405A6D",
            "#D8DEE3",
            "#202A32",
            "#687783",
            "#F4F6F7",
            "#46657A")
    ];

    /// <summary>
    /// Matches case-insensitively, so "emerald" finds Emerald. A null or unknown id returns the
    /// first entry rather than null.
    /// </summary>
    public static ReportViewPalette Get(string? id)
        => All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
           ?? All[0];
    /// <summary>
    /// Creates a brush from a colour string and freezes it when possible.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush Brush(string color)
    {
        // The cast and null-forgiving operator assume a parseable colour string; an unparseable
        // string makes the converter throw.
        var brush = (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(color)!;
        // A frozen brush can no longer be changed and can be shared across threads.
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }
}

public static class ReportViewPreferencesService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string SettingsPath =>
        Path.Combine(AppPaths.GetApplicationDataDirectory(), "report-view-preferences.json");

    public static ReportViewPreferences Load()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return new ReportViewPreferences();

            // A file holding JSON null deserializes to null, which is replaced by defaults here.
            var settings = JsonSerializer.Deserialize<ReportViewPreferences>(
                File.ReadAllText(SettingsPath),
                JsonOptions) ?? new ReportViewPreferences();

            Normalize(settings);
            // Focus Mode is never restored on load.
            settings.FocusMode = false;
            return settings;
        }
        catch
        {
            return new ReportViewPreferences();
        }
    }

    public static void Save(ReportViewPreferences settings)
    {
        try
        {
            // Normalizes the caller's object in place before writing, so the caller also sees the
            // corrected values.
            Normalize(settings);
            // Creates the settings folder before the first write and does nothing when it already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        }
        catch
        {
        }
    }

    private static void Normalize(ReportViewPreferences settings)
    {
        settings.PaletteId = ReportViewPaletteCatalog.Get(settings.PaletteId).Id;
        // Keeps a density only when ReportViewDensity.All contains it; otherwise it becomes
        // Comfortable.
        settings.Density = ReportViewDensity.All.Contains(settings.Density)
            ? settings.Density
            : "Comfortable";
        // For example, 2.0 becomes 1.6 and 0.5 becomes 0.75.
        settings.FontScale = Math.Clamp(settings.FontScale, 0.75, 1.6);
    }
}
