/*
 * Keeps per-grid memory of the data row and column the user last clicked, and uses it to choose
 * which row and column the F1, F4 and F5 help shortcuts act on. The state lives in private
 * attached properties on each grid, so one static class can serve several grids.
 * AttachClickRowTracking must run first for any clicked context to exist. A click turns on a
 * "prefer clicked" flag and navigation keys turn it off, so after keyboard movement the current
 * cell wins again. TryHandleFunctionKey resolves the row through ResolveActiveRowIndex and the
 * column through IsBatchColumn, then picks product or batch help.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Resolves the entry-item row for DataGrid F1 / F4 / F5 shortcuts (data versus
/// new-item placeholder row) and optional row/column context tracked from clicks.
/// </summary>
public static class TransactionEntryItemGridHelpHelper
{
    /// <summary>Wires row/cell click tracking for contextual help row resolution.</summary>
    public static void AttachClickRowTracking(DataGrid grid)
    {
        // This flag is stored on the grid so that a repeat call for the same grid does not add a
        // second pair of handlers.
        if (grid.GetValue(TrackingProperty) is bool tracking && tracking)
        {
            return;
        }

        grid.SetValue(TrackingProperty, true);
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
            // A click outside any row, or on the new-item placeholder row, leaves the previously
            // stored click context unchanged.
            if (row?.Item is null
                || ReferenceEquals(row.Item, CollectionView.NewItemPlaceholder))
            {
                return;
            }

            grid.SetValue(ClickedRowItemProperty, row.Item);
            var cell = FindAncestor<DataGridCell>(e.OriginalSource as DependencyObject);
            // The column is null when the click hits the row but not a cell; IsBatchColumn then
            // falls back to CurrentCell.Column.
            grid.SetValue(ClickedColumnProperty, cell?.Column);
            grid.SetValue(PreferClickedRowProperty, true);
        };
        grid.PreviewKeyDown += (_, e) =>
        {
            // Help keys must not clear the click preference, because the help resolution reads it.
            if (e.Key is Key.F1 or Key.F4 or Key.F5)
            {
                return;
            }

            // Keyboard movement makes the clicked row stale, so resolution goes back to the
            // current cell.
            if (IsRowNavigationKey(e.Key))
            {
                grid.SetValue(PreferClickedRowProperty, false);
            }
        };
    }

    /// <summary>Handles F1, F4, and F5 for the entry-item grid.</summary>
    public static bool TryHandleFunctionKey(
        KeyEventArgs e,
        DataGrid itemsGrid,
        int rowIdx,
        Func<int, bool> rowHasProduct,
        Action<int> showProductHelp,
        Action<int> showBatchHelp)
    {
        // The caller's index is only a late fallback; the clicked row and then the current cell
        // take precedence.
        rowIdx = ResolveActiveRowIndex(itemsGrid, rowIdx);
        if (rowIdx < 0)
        {
            // Returning false leaves e.Handled untouched, so other handlers still see the key.
            return false;
        }

        if (e.Key is Key.F1 or Key.F4)
        {
            e.Handled = true;
            // Batch help opens only on the Batch column of a row that already has a product; F4 on
            // Batch of an empty row therefore shows product help.
            if (IsBatchColumn(itemsGrid) && rowHasProduct(rowIdx))
            {
                showBatchHelp(rowIdx);
            }
            else
            {
                showProductHelp(rowIdx);
            }

            return true;
        }

        if (e.Key == Key.F5)
        {
            e.Handled = true;
            // Without a product, F5 is still marked handled and reports true, so the key is
            // consumed with no dialog.
            if (rowHasProduct(rowIdx))
            {
                showBatchHelp(rowIdx);
            }

            return true;
        }

        return false;
    }

    /// <summary>Returns the best row index for help lookups.</summary>
    public static int ResolveActiveRowIndex(DataGrid grid, int callerRowIndex)
    {
        var collection = grid.Items;
        if (grid.GetValue(PreferClickedRowProperty) is bool prefer
            && prefer
            && grid.GetValue(ClickedRowItemProperty) is { } clickedItem)
        {
            // If the clicked item has since left Items, IndexOf gives -1 and resolution falls
            // through to the current cell.
            var clickedIndex = collection.IndexOf(clickedItem);
            if (clickedIndex >= 0)
            {
                return clickedIndex;
            }
        }

        if (grid.CurrentCell.Item is { } currentRowItem)
        {
            var currentIndex = collection.IndexOf(currentRowItem);
            if (currentIndex >= 0)
            {
                return currentIndex;
            }
        }

        if (callerRowIndex >= 0)
        {
            return callerRowIndex;
        }

        // This can be -1, which TryHandleFunctionKey treats as no row.
        return grid.SelectedIndex;
    }

    private static bool IsRowNavigationKey(Key key) =>
        key is Key.Tab or Key.Enter
            or Key.Up or Key.Down
            or Key.Left or Key.Right
            or Key.PageUp or Key.PageDown
            or Key.Home or Key.End;

    /// <summary>
    /// Walks up the visual parents, starting with the node itself, and returns the nearest match or
    /// null.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T typed)
            {
                return typed;
            }

            node = VisualTreeHelper.GetParent(node);
        }

        return null;
    }

    /// <summary>
    /// The column choice mirrors the row choice: the clicked column while the click preference
    /// holds, otherwise the current cell's column.
    /// </summary>
    private static bool IsBatchColumn(DataGrid grid)
    {
        static DataGridColumn? ResolveContextColumn(DataGrid g)
        {
            if (g.GetValue(PreferClickedRowProperty) is bool preferRow
                && preferRow
                && g.GetValue(ClickedColumnProperty) is DataGridColumn clickedColumn)
            {
                return clickedColumn;
            }

            return g.CurrentCell.Column;
        }

        var column = ResolveContextColumn(grid);
        var settings = TransactionEntryUiHelper.GetRememberedLineSettings(grid);
        // The column is identified by its key from the remembered line settings, compared to
        // "Batch" ignoring case.
        return TransactionEntryLineGridColumns.ResolveColumnKey(column, settings)
            .Equals("Batch", StringComparison.OrdinalIgnoreCase);
    }

    private static readonly DependencyProperty TrackingProperty =
        DependencyProperty.RegisterAttached(
            "HelpRowTracking",
            typeof(bool),
            typeof(TransactionEntryItemGridHelpHelper),
            new PropertyMetadata(false));

    private static readonly DependencyProperty PreferClickedRowProperty =
        DependencyProperty.RegisterAttached(
            "PreferClickedRow",
            typeof(bool),
            typeof(TransactionEntryItemGridHelpHelper),
            new PropertyMetadata(false));

    private static readonly DependencyProperty ClickedRowItemProperty =
        DependencyProperty.RegisterAttached(
            "ClickedRowItem",
            typeof(object),
            typeof(TransactionEntryItemGridHelpHelper),
            new PropertyMetadata(null));

    private static readonly DependencyProperty ClickedColumnProperty =
        DependencyProperty.RegisterAttached(
            "ClickedColumn",
            typeof(DataGridColumn),
            typeof(TransactionEntryItemGridHelpHelper),
            new PropertyMetadata(null));
}
