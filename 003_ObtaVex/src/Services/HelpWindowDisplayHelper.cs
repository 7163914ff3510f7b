/*
 * Styles the F9 help DataGrid and answers per-column questions about balance columns. Font size
 * and row height come from theme settings that are read once and cached until
 * InvalidateCachedSettings is called. ApplyGridChrome sets the font, row and header sizes, a new
 * bold header style and alternating row colours on the grid it is given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Help (F9) grid display: font, row height, header style, balance columns, alternating row colors.
/// </summary>
public static class HelpWindowDisplayHelper
{
    /// <summary>
    /// These property names are matched ignoring case; both IsBalanceHighlightColumn and
    /// IsBalanceColumnBold use this set.
    /// </summary>
    private static readonly HashSet<string> BalanceHighlightColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "ClosingBalance",
        "ClosingQty",
        "ClosingFreeQty"
    };

    /// <summary>
    /// Configured help grid text size (defaults to 14 when unset).
    /// </summary>
    public static double GridFontSize => ResolveSettings().HelpGridFontSize > 0 ? ResolveSettings().HelpGridFontSize : 14;

    /// <summary>
    /// Configured help grid row height (defaults to 28 when unset).
    /// </summary>
    public static double GridRowHeight => ResolveSettings().HelpGridRowHeight > 0 ? ResolveSettings().HelpGridRowHeight : 28;

    /// <summary>
    /// Column header height: slightly taller than data rows.
    /// </summary>
    public static double GridColumnHeaderHeight => Math.Max(22, GridRowHeight + 2);

    /// <summary>
    /// Filled on first use by ResolveSettings, so the size properties share one settings read.
    /// </summary>
    private static ThemeSettings? _cachedSettings;

    private static ThemeSettings ResolveSettings()
    {
        _cachedSettings ??= new ThemeService().GetSettings();
        return _cachedSettings;
    }

    /// <summary>
    /// After theme settings change, call this so the next size lookup reads them again.
    /// </summary>
    public static void InvalidateCachedSettings() => _cachedSettings = null;

    public static bool IsBalanceHighlightColumn(string? propertyName)
        => propertyName != null && BalanceHighlightColumns.Contains(propertyName);

    public static bool UseDrCrFormat(string? propertyName)
        => MasterDisplayFormatService.IsLedgerBalanceProperty(propertyName);

    public static bool IsBalanceColumnBold(string? propertyName) => IsBalanceHighlightColumn(propertyName);

    public static void ApplyGridChrome(DataGrid grid)
    {
        var fontSize = GridFontSize;
        var rowHeight = GridRowHeight;
        var headerHeight = GridColumnHeaderHeight;

        // The font family comes from a new ThemeService on every call, not from the cached
        // settings.
        grid.FontFamily = new System.Windows.Media.FontFamily(new ThemeService().FontFamily);
        grid.FontSize = fontSize;
        // Help grids: same weight on every cell.
        grid.FontWeight = FontWeights.Bold;
        grid.RowHeight = rowHeight;
        // The header is at least 32 high: with row height 28 the computed header height is 30, so
        // 32 is used, and with row height 40 it is 42.
        grid.ColumnHeaderHeight = Math.Max(headerHeight, 32);

        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.Bold));
        headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, fontSize));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6, 4, 6, 4)));
        headerStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        grid.ColumnHeaderStyle = headerStyle;

        grid.AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(245, 248, 252));
        grid.RowBackground = Brushes.White;

        DataGridListVirtualization.Ensure(grid);
    }
}
