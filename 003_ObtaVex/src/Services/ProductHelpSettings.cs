using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Shared Product Help / Item Filter settings.
/// </summary>
public static class ProductHelpSettings
{
    public const string SettingKey = "ProductHelpDefaultFilter";

    public static StockBatchHelpDefaultFilter DefaultFilterMode
    {
        get
        {
            // Parsing is case-insensitive; a missing service or an unrecognised value falls back
            // to All.
            var raw = ResolveSettings()?.GetSetting(SettingKey, "All") ?? "All";
            return Enum.TryParse<StockBatchHelpDefaultFilter>(raw, true, out var mode)
                ? mode
                : StockBatchHelpDefaultFilter.All;
        }
    }

    /// <summary>
    /// Product Help / Item Filter checkbox "With Stock".
    /// Default is ON so closed / zero-closing-qty lots are hidden on open (only stock available for sale).
    /// A remembered choice is reused until changed.
    /// "All" masters mode starts the checkbox unchecked so everything shows until you enable the checkbox.
    /// </summary>
    public static List<QuickFilterDef> CreateQuickFilters()
    {
        var saved = LoadSavedWithStock();
        var masterMode = DefaultFilterMode;
        // A saved choice always wins; otherwise the checkbox starts on for every master mode
        // except All.
        var withStockDefault = saved ?? masterMode != StockBatchHelpDefaultFilter.All;
        // Non-zero filtering follows the master mode whether or not a checkbox choice is saved.
        var nonZeroMode = masterMode == StockBatchHelpDefaultFilter.NonZero;

        return new List<QuickFilterDef>
        {
            new()
            {
                Label = "With Stock",
                IsDefaultOn = withStockDefault,
                FilterFunc = nonZeroMode ? HasNonZeroClosingQty : HasPositiveClosingQty,
                OnToggled = SaveWithStock
            }
        };
    }

    /// <summary>
    /// Restores the last "With Stock" checkbox state if the user already chose it;
    /// null when it has never been saved (first open / cleared file).
    /// </summary>
    private static bool? LoadSavedWithStock()
    {
        try
        {
            var path = StockFilterPath();
            if (!File.Exists(path))
            {
                return null;
            }

            var root = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(path));
            // Only a literal JSON true or false is accepted; strings, numbers or a non-object root
            // count as never saved.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("WithStock", out var v)
                && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False))
            {
                return v.GetBoolean();
            }
        }
        catch
        {
            // fall through — treat as never saved
        }

        return null;
    }

    /// <summary>Remembers checkbox state for future Product Help opens.</summary>
    private static void SaveWithStock(bool withStock)
    {
        try
        {
            var path = StockFilterPath();
            var dir = Path.GetDirectoryName(path);
            // The directory is created first because WriteAllText does not create missing folders.
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The whole file is overwritten with one property, so the saved choice is always the
            // last toggle.
            File.WriteAllText(
                path,
                JsonSerializer.Serialize(new { WithStock = withStock }));
        }
        catch
        {
            // UI memory only
        }
    }

    private static string StockFilterPath() =>
        Path.Combine(
            DatabaseService.GetProjectRootDirectory(),
            "Config",
            "HelpWindow_Product_StockFilter.json");

    /// <summary>
    /// "With Stock": rows with positive <see cref="Product.ClosingQty"/> only.
    /// Works with wrapper rows exposing ClosingQty and raw Product objects.
    /// </summary>
    private static bool HasPositiveClosingQty(object o)
    {
        if (o is Product p)
        {
            return p.ClosingQty > 0m;
        }

        // Rows without a ClosingQty property are never hidden by the filter.
        var prop = o.GetType().GetProperty(nameof(Product.ClosingQty));
        if (prop is null)
        {
            return true;
        }

        var val = prop.GetValue(o);
        // A null value hides the row; a value that is not numeric throws out of the filter.
        return val is not null && Convert.ToDecimal(val) > 0m;
    }

    /// <summary>
    /// "With Stock" in non-zero mode: rows with non-zero <see cref="Product.ClosingQty"/>,
    /// negative balances included.
    /// </summary>
    private static bool HasNonZeroClosingQty(object o)
    {
        if (o is Product p)
        {
            return p.ClosingQty != 0m;
        }

        // Same fallback as the positive filter: rows with no ClosingQty stay visible.
        var prop = o.GetType().GetProperty(nameof(Product.ClosingQty));
        if (prop is null)
        {
            return true;
        }

        var val = prop.GetValue(o);
        // Negative balances pass here, unlike HasPositiveClosingQty.
        return val is not null && Convert.ToDecimal(val) != 0m;
    }

    private static ISettingsService? ResolveSettings()
    {
        try
        {
            // Any failure resolving the service is treated like an absent service so the default
            // mode still applies.
            return AppServiceProvider.Current?.GetService(typeof(ISettingsService)) as ISettingsService;
        }
        catch
        {
            return null;
        }
    }
}
