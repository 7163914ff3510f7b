/*
 * Holds a fixed list of selectable fonts and maps saved settings back to a font family name. The
 * lookups by id and by family trim their input and compare case-insensitively, and they return
 * null for blank input or no match. ResolveFontFamily tries the preset id first, then a listed
 * family name, and then keeps any other non-blank family as given. It falls back to the default
 * family only when both of those inputs fail.
 */
using System.Linq;

namespace ObtaVex.Services;

public static class ApplicationFontPresets
{
    public const string DefaultPresetId = "arialbd";
    public const string DefaultFontFamily = "Arial Bold";

    /// <summary>
    /// Named fonts users can pick from the UI.
    /// Values are WPF font family names.
    /// </summary>
    public static readonly FontPreset[] All =
    [
        new(DefaultPresetId, "Arial Bold (Default — darkest & larger)", "Arial Bold",
            "Default for maximum stroke weight — dark, clear text across the app."),
        new("semibold", "Segoe UI Semibold (dark & clear)", "Segoe UI Semibold",
            "Darker strokes, easy to read on bills and grids."),
        new("segoe", "Segoe UI (clear)", "Segoe UI",
            "Standard Windows UI font — clear at 12–16 pt."),
        new("verdana", "Verdana (dark & open)", "Verdana",
            "Wide, high-contrast letters — excellent on screen at larger sizes."),
        new("tahoma", "Tahoma (compact & bold)", "Tahoma",
            "Classic ERP look — slightly darker at small sizes."),
        new("arial", "Arial (standard)", "Arial",
            "Neutral sans-serif, widely available."),
        new("consolas", "Consolas (mono clear)", "Consolas",
            "Monospace — clear for codes, batch, and amounts."),
        new("cascadia", "Cascadia Mono (modern mono)", "Cascadia Mono",
            "Modern monospace; falls back if not installed."),
        new("calibri", "Calibri (softer)", "Calibri",
            "Lighter appearance for long data-entry sessions.")
    ];

    /// <summary>
    /// The fallback to the first entry only matters if the default id were missing from All; here
    /// that id is already the first entry.
    /// </summary>
    public static FontPreset GetDefault() => FindById(DefaultPresetId) ?? All[0];

    public static FontPreset? FindByFontFamily(string? fontFamily)
    {
        if (string.IsNullOrWhiteSpace(fontFamily))
            return null;
        // A match returns the preset, so callers get its canonical casing; for example " segoe ui
        // " finds "Segoe UI".
        return All.FirstOrDefault(p => string.Equals(p.FontFamily, fontFamily.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    public static FontPreset? FindById(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        return All.FirstOrDefault(p => string.Equals(p.Id, id.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Resolves saved settings to a concrete WPF family name.</summary>
    public static string ResolveFontFamily(string? fontFamily, string? presetId)
    {
        // The id outranks the stored family; for example id "consolas" with family "Arial"
        // resolves to "Consolas".
        var byId = FindById(presetId);
        if (byId != null)
            return byId.FontFamily;

        var byName = FindByFontFamily(fontFamily);
        if (byName != null)
            return byName.FontFamily;

        // An unlisted family such as "Georgia " comes back as "Georgia" and is not checked against
        // installed fonts.
        if (!string.IsNullOrWhiteSpace(fontFamily))
            return fontFamily.Trim();

        return DefaultFontFamily;
    }

    /// <summary>
    /// Id and FontFamily are the fields the lookups match on; no method here reads DisplayName or
    /// Description.
    /// </summary>
    public sealed record FontPreset(
        string Id,
        string DisplayName,
        string FontFamily,
        string Description);
}
