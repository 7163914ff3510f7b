/*
 * Configures a DataGrid for row virtualization and writes a 1-based serial number into each row's
 * first cell when that column's header is SRNO. ApplySrno finds the cell's TextBlock by walking
 * the row's visual tree through TrySetSrnoText, TryWriteTextBlock and FindVisualChild. The number
 * comes from the row's current index on every call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObtaVex.Services;

public static class DataGridListVirtualization
{
    /// <summary>
    /// ApplySrno compares the first column header's ToString() against this value exactly, so case
    /// must match.
    /// </summary>
    public const string SrnoHeader = "SRNO";

    public static void Ensure(DataGrid? grid)
    {
        if (grid == null) return;
        grid.EnableRowVirtualization = true;
        grid.EnableColumnVirtualization = false;
        VirtualizingPanel.SetIsVirtualizing(grid, true);
        // Recycling reuses row containers for other items, so the serial text is rewritten from
        // the index each time rather than kept in the row.
        VirtualizingPanel.SetVirtualizationMode(grid, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(grid, ScrollUnit.Item);
        VirtualizingPanel.SetCacheLengthUnit(grid, VirtualizationCacheLengthUnit.Item);
        VirtualizingPanel.SetCacheLength(grid, new VirtualizationCacheLength(8, 8));
        // Without content scrolling the ScrollViewer scrolls by pixels and the panel stops
        // virtualizing.
        ScrollViewer.SetCanContentScroll(grid, true);
        // An unset (NaN) or non-positive RowHeight falls back to the shared grid row height; a
        // positive value is kept.
        if (grid.RowHeight <= 0 || double.IsNaN(grid.RowHeight))
            grid.RowHeight = HelpWindowDisplayHelper.GridRowHeight;
    }

    public static void ApplySrno(DataGridRow row, DataGrid grid)
    {
        if (row?.Item == null || grid == null || grid.Columns.Count == 0)
            return;
        if (grid.Columns[0].Header?.ToString() != SrnoHeader)
            return;
        if (TrySetSrnoText(row, grid))
            return;

        // The first try fails while the row's cells are not yet built, so one retry is queued at
        // Loaded priority and its result is ignored.
        _ = row.Dispatcher.BeginInvoke(
            () => TrySetSrnoText(row, grid),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static bool TrySetSrnoText(DataGridRow row, DataGrid grid)
    {
        if (row.Item == null)
            return false;

        // GetIndex is zero-based: the row at index 4 shows 5.
        int srNo = row.GetIndex() + 1;

        var presenter = FindVisualChild<DataGridCellsPresenter>(row);
        if (presenter != null)
        {
            if (presenter.ItemContainerGenerator.ContainerFromIndex(0) is DataGridCell srNoCell
                && TryWriteTextBlock(srNoCell, srNo.ToString()))
            {
                return true;
            }
        }

        // Falls back to the first DataGridCell found depth-first in the row.
        var fallback = FindVisualChild<DataGridCell>(row);
        return fallback != null && TryWriteTextBlock(fallback, srNo.ToString());
    }

    private static bool TryWriteTextBlock(DependencyObject root, string text)
    {
        if (root is TextBlock tb)
        {
            tb.Text = text;
            return true;
        }

        if (root is ContentControl contentControl && contentControl.Content is TextBlock contentTb)
        {
            contentTb.Text = text;
            return true;
        }

        var child = FindVisualChild<TextBlock>(root);
        if (child == null)
            return false;

        child.Text = text;
        return true;
    }

    /// <summary>
    /// Depth-first pre-order search where each child is tested, then searched, before its next
    /// sibling; the parent itself is never tested, and null comes back when nothing matches.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null)
            return null;

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
                return t;
            var nested = FindVisualChild<T>(child);
            if (nested != null)
                return nested;
        }

        return null;
    }
}
