/*
 * Fits each visible DataGrid column to its content by measuring text with FormattedText. Each
 * header is measured in bold, and for bound columns every row's value is read by reflection from
 * EntryHistoryLine and formatted with the binding's StringFormat. Every visible column gets a
 * fixed pixel width, and the method returns the sum of those widths plus a vertical scroll bar
 * width.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Sizes each bound column of the inline history grid to its widest header or cell text and
/// returns the total width the grid's content needs.
/// </summary>
public static class HistoryGridColumnSizer
{
    /// <summary>
    /// Extra width added to every column on top of the widest measured text.
    /// </summary>
    private const double CellPadding = 14;

    public static double AutoSizeColumns(DataGrid grid, IEnumerable<EntryHistoryLine> rows, double fontSize)
    {
        var typeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.Normal, grid.FontStretch);
        var headerTypeface = new Typeface(grid.FontFamily, grid.FontStyle, FontWeights.Bold, grid.FontStretch);
        // The grid's DPI scale is used, so the measurements match how the text is rendered on its
        // monitor.
        var pixelsPerDip = VisualTreeHelper.GetDpi(grid).PixelsPerDip;
        // The rows are materialized once because they are walked again for each column.
        var rowList = rows.ToList();
        double total = 0;

        foreach (var column in grid.Columns)
        {
            if (column.Visibility != Visibility.Visible)
                continue;

            var width = Measure(column.Header?.ToString() ?? string.Empty, headerTypeface, fontSize, pixelsPerDip);
            // Only bound columns with a path are measured against the rows. Template columns, and
            // paths that name no property of EntryHistoryLine (nested paths such as "A.B"
            // included), keep the header width.
            if (column is DataGridBoundColumn { Binding: Binding binding } && !string.IsNullOrEmpty(binding.Path?.Path))
            {
                var property = typeof(EntryHistoryLine).GetProperty(binding.Path.Path);
                if (property != null)
                {
                    foreach (var row in rowList)
                    {
                        var value = property.GetValue(row);
                        // StringFormat is applied only to IFormattable values; for example, a
                        // decimal 1234.5 with "N2" becomes "1,234.50" in an en-US culture.
                        var text = value is IFormattable formattable && !string.IsNullOrEmpty(binding.StringFormat)
                            ? formattable.ToString(binding.StringFormat, CultureInfo.CurrentCulture)
                            : value?.ToString() ?? string.Empty;
                        width = Math.Max(width, Measure(text, typeface, fontSize, pixelsPerDip));
                    }
                }
            }

            // For example, a widest text of 61.3 gives Ceiling(61.3 + 14) = 76.
            column.Width = new DataGridLength(Math.Ceiling(width + CellPadding));
            total += Math.Ceiling(width + CellPadding);
        }

        // The scroll bar width is always added, whether or not a scroll bar will appear.
        return total + SystemParameters.VerticalScrollBarWidth;
    }

    /// <summary>
    /// Trailing spaces count toward the width.
    /// </summary>
    private static double Measure(string text, Typeface typeface, double fontSize, double pixelsPerDip) =>
        new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, pixelsPerDip)
            .WidthIncludingTrailingWhitespace;
}
