using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Reads the Settings → Interface → Inventory <c>StockBatchHelpDefaultFilter</c>
/// setting from <c>AppSettings</c>. When the mode is <see cref="StockBatchHelpDefaultFilter.NonZero"/>,
/// batch-help windows pre-select a quick filter that hides zero-[qty] batches; when it is
/// <see cref="StockBatchHelpDefaultFilter.All"/> the window opens with no filter applied; any other
/// mode pre-selects a filter that shows only batches in stock.
/// </summary>
public static class StockBatchHelpSettings
{
    public const string SettingKey = "StockBatchHelpDefaultFilter";

    /// <summary>
    /// A missing settings service, missing value or unparseable value gives NonZero. Parsing
    /// ignores case, so "all" maps to All.
    /// </summary>
    public static StockBatchHelpDefaultFilter DefaultFilterMode
    {
        get
        {
            var raw = ResolveSettings()?.GetSetting(SettingKey, nameof(StockBatchHelpDefaultFilter.NonZero))
                      ?? nameof(StockBatchHelpDefaultFilter.NonZero);
            // A numeric string also parses, even one with no named member; that value then takes
            // the in-stock branch of the switch.
            return System.Enum.TryParse(raw, true, out StockBatchHelpDefaultFilter mode)
                ? mode
                : StockBatchHelpDefaultFilter.NonZero;
        }
    }

    /// <summary>
    /// Returns the quick filter list to inject into a batch-help window's <see cref="BaseHelpWindow{T}"/>
    /// constructor, pre-selecting the non-zero filter when the setting is
    /// <see cref="StockBatchHelpDefaultFilter.NonZero"/>. Returns <c>null</c> when the setting is
    /// <see cref="StockBatchHelpDefaultFilter.All"/> so the window opens with no quick filter applied.
    /// Any other setting pre-selects the in-stock filter.
    /// </summary>
    public static List<QuickFilterDef>? CreateQuickFilters()
    {
        // NonZero keeps negative batches visible, while the fallback branch hides both zero and
        // negative batches.
        return DefaultFilterMode switch
        {
            StockBatchHelpDefaultFilter.NonZero => new List<QuickFilterDef>
            {
                new()
                {
                    Label = "Non-zero stock only (F7 = show all batches)",
                    IsDefaultOn = true,
                    FilterFunc = o => o is StockBatch b && b.ClosingQty != 0m
                }
            },
            StockBatchHelpDefaultFilter.All => null,
            _ => new List<QuickFilterDef>
            {
                new()
                {
                    Label = "In Stock Only (F7 = show all batches)",
                    IsDefaultOn = true,
                    FilterFunc = o => o is StockBatch b && b.ClosingQty > 0m
                }
            }
        };
    }

    /// <summary>
    /// Any failure to reach the service container gives null, so callers fall back to their
    /// defaults instead of throwing.
    /// </summary>
    private static ISettingsService? ResolveSettings()
    {
        try
        {
            return AppServiceProvider.Current?.GetService<ISettingsService>();
        }
        catch
        {
            return null;
        }
    }
}
