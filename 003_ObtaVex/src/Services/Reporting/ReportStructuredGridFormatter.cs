/*
 * Styles the rows of grouped report grids once their visual cells exist. Section header rows
 * become one bold label in the first cell, and every other cell is blanked. Total rows get a
 * shaded background, a label in the first cell, blank identity columns and formatted values in the
 * rest. Cells are found by walking the row's visual tree to its cells presenter, and their text is
 * written through the first TextBlock found inside each cell. The brushes are frozen statics
 * shared by all calls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>DataGrid cell formatting for structured/grouped report sections.</summary>
internal static class ReportStructuredGridFormatter
{
    /// <summary>
    /// Frozen brushes are immutable, so a single instance can be shared by every grid and row.
    /// </summary>
    private static readonly Brush CompanyBannerBrush = CreateFrozenBrush(4, 120, 87);
    private static readonly Brush ItemSubheadBrush = CreateFrozenBrush(236, 253, 245);
    private static readonly Brush TotalRowBrush = CreateFrozenBrush(209, 250, 229);

    public static void ApplyGridTheme(DataGrid grid)
    {
        grid.AlternatingRowBackground = Brushes.White;
        grid.RowBackground = Brushes.White;
        // Transparent highlight brushes keep a selected row from covering the custom section and
        // total backgrounds, and the text stays black whether or not the grid has focus.
        grid.Resources[SystemColors.HighlightBrushKey] = Brushes.Transparent;
        grid.Resources[SystemColors.HighlightTextBrushKey] = Brushes.Black;
        grid.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = Brushes.Transparent;
        grid.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.Black;
    }

    /// <summary>
    /// Returns how many leading columns FormatTotalRowCells treats as identity columns.
    /// StockSalesStatement, matched without regard to case, gives 3 when batch-wise and 1
    /// otherwise; every other report gives 2 in BillWise mode and 4 in any other mode.
    /// </summary>
    public static int IdentityColumnCount(string? reportKey, ReportRunOptions runOptions)
    {
        if (string.Equals(reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase))
            return runOptions.StockSalesStatement.BatchWise ? 3 : 1;

        return runOptions.DetailMode == ReportDetailMode.BillWise ? 2 : 4;
    }

    public static void FormatSectionHeaderCells(
        DataGridRow row,
        DataGrid grid,
        ReportDisplayRow displayRow)
    {
        var label = ReportBindingHelper.GetSectionLabel(displayRow);
        // FormatTotalRowCells takes a row's GroupLabel first when it builds a total label.
        displayRow.GroupLabel = label;

        var companyBanner = string.Equals(displayRow.SectionStyle, "company", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(displayRow.SectionStyle, "manufacturer", StringComparison.OrdinalIgnoreCase);
        var itemSubhead = string.Equals(displayRow.SectionStyle, "item", StringComparison.OrdinalIgnoreCase);

        for (var i = 0; i < grid.Columns.Count; i++)
        {
            // GetCell returns null when no cell container has been generated for the column, so
            // that column is left unstyled.
            if (GetCell(row, i) is not { } cell)
                continue;

            cell.ClipToBounds = true;
            // Only the label cell takes mouse input; the blank cells let clicks pass through.
            cell.IsHitTestVisible = i == 0;
            cell.BorderThickness = new Thickness(0);

            var textBlock = FindVisualChild<TextBlock>(cell);
            if (textBlock == null)
                continue;

            if (i == 0)
            {
                // SetCurrentValue changes the displayed text without removing any binding set on
                // TextProperty.
                textBlock.SetCurrentValue(TextBlock.TextProperty, label);
                textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                textBlock.TextWrapping = TextWrapping.NoWrap;
                textBlock.FontWeight = FontWeights.Bold;
                textBlock.FontSize = row.FontSize;
                textBlock.Margin = new Thickness(8, 0, 8, 0);
                textBlock.Foreground = companyBanner ? Brushes.White : Brushes.Black;
                // Company and manufacturer sections get the dark banner with white text, item
                // sections get the pale subhead, and any other style stays white.
                cell.Background = companyBanner ? CompanyBannerBrush : itemSubhead ? ItemSubheadBrush : Brushes.White;
            }
            else
            {
                textBlock.SetCurrentValue(TextBlock.TextProperty, string.Empty);
                textBlock.Foreground = Brushes.Black;
                cell.Background = Brushes.White;
            }
        }
    }

    public static void FormatTotalRowCells(
        DataGridRow row,
        DataGrid grid,
        ReportDisplayRow displayRow,
        IReadOnlyList<ReportColumnOption> columns,
        int identityColumnCount)
    {
        // The label falls back in order: group label, product name, party name, then the literal
        // "Total".
        var totalLabel = displayRow.GroupLabel
                         ?? displayRow.ProductName
                         ?? displayRow.PartyName
                         ?? "Total";

        for (var i = 0; i < grid.Columns.Count; i++)
        {
            if (GetCell(row, i) is not { } cell)
                continue;

            cell.BorderThickness = new Thickness(0);
            cell.Background = TotalRowBrush;

            var textBlock = FindVisualChild<TextBlock>(cell);
            if (textBlock == null)
                continue;

            textBlock.FontWeight = FontWeights.Bold;
            textBlock.Foreground = Brushes.Black;

            // Grid columns beyond the supplied column list get blank text but keep the total
            // shading.
            var column = i < columns.Count ? columns[i] : null;
            if (column == null)
            {
                textBlock.SetCurrentValue(TextBlock.TextProperty, string.Empty);
                continue;
            }

            if (i == 0)
            {
                textBlock.SetCurrentValue(TextBlock.TextProperty, totalLabel);
                textBlock.TextAlignment = TextAlignment.Left;
                continue;
            }

            // With identityColumnCount 4, cells 1 to 3 are blanked and values start at cell 4; a
            // count of 1 leaves no cell blanked after the label.
            if (i < identityColumnCount)
            {
                textBlock.SetCurrentValue(TextBlock.TextProperty, string.Empty);
                continue;
            }

            // Numeric columns are right-aligned. The i == 0 argument is always false here because
            // cell 0 was handled above.
            if (ReportBindingHelper.IsNumericColumn(column))
            {
                textBlock.SetCurrentValue(TextBlock.TextProperty, ReportBindingHelper.FormatCellValue(displayRow, column, i, i == 0));
                textBlock.TextAlignment = TextAlignment.Right;
                continue;
            }

            textBlock.SetCurrentValue(TextBlock.TextProperty, ReportBindingHelper.FormatCellValue(displayRow, column, i, i == 0));
            textBlock.TextAlignment = TextAlignment.Left;
        }
    }

    private static DataGridCell? GetCell(DataGridRow? row, int columnIndex)
    {
        if (row == null || columnIndex < 0)
            return null;

        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter == null)
            return null;

        return presenter.ItemContainerGenerator.ContainerFromIndex(columnIndex) as DataGridCell;
    }

    /// <summary>
    /// Depth-first search over the children only, never the parent itself; returns the first match
    /// in visit order, or null when none exists.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed)
                return typed;

            var match = FindVisualChild<T>(child);
            if (match != null)
                return match;
        }

        return null;
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
