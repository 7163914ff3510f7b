/*
 * Moves the current cell on an item DataGrid for Enter, Left, Up and Down by stepping through a
 * caller-supplied ordered list of editable column keys. The handlers do not focus cells
 * themselves; they pass a row index and column key to the caller's focusGridCell callback. Each
 * move commits the current cell edit before focusing elsewhere. A row counts as having a product
 * when its reflected ProductId is a positive int; such rows land on Qty when it is editable. Moves
 * past the grid's edges are handed to optional callbacks, and FocusLastItemLastTabStop can serve
 * as one, picking the last product row.
 */
using System;
using System.Collections;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Keyboard navigation between columns and rows on an editable transaction
/// entry item DataGrid.
/// </summary>
public static class TransactionEntryItemGridNavigationHelper
{
    /// <summary>Enter moves to the next editable column or the first one on the next row.</summary>
    public static bool TryHandleEnterKey(
        KeyEventArgs e,
        DataGrid itemsGrid,
        string[] editableColumns,
        Action<int, string> focusGridCell,
        Action? onAfterLastCell = null)
    {
        // Returning false leaves the key to the DataGrid's default Enter handling.
        if (e.Key != Key.Enter || editableColumns.Length == 0)
        {
            return false;
        }

        e.Handled = true;
        var cell = itemsGrid.CurrentCell;
        // The current cell's item comes first; SelectedIndex is the fallback when there is no
        // current cell.
        var rowIdx = cell.Item is null
            ? -1
            : itemsGrid.Items.IndexOf(cell.Item);
        if (rowIdx < 0)
        {
            rowIdx = itemsGrid.SelectedIndex;
        }

        if (rowIdx < 0)
        {
            // With no row found, the key is still swallowed, so the grid does not move by itself.
            return true;
        }

        // colIdx is -1 when the current column is not in editableColumns; the final fallback then
        // jumps to the first editable column of the same row.
        var colIdx = TransactionEntryUiHelper.IndexOfEditableColumn(
            itemsGrid, editableColumns, cell.Column);
        // The commit comes before the move so the typed value is saved before the cell leaves edit
        // mode.
        itemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // Example: with columns [Product, Qty, Rate] and the cell on Qty (index 1), focus goes to
        // Rate on the same row.
        if (colIdx >= 0 && colIdx < editableColumns.Length - 1)
        {
            focusGridCell(rowIdx, editableColumns[colIdx + 1]);
            return true;
        }

        // From the last editable column, focus goes to the next row's landing column, for example
        // Qty if that row has a product.
        if (colIdx >= 0 && colIdx == editableColumns.Length - 1)
        {
            if (rowIdx < itemsGrid.Items.Count - 1)
            {
                var nextItem = itemsGrid.Items[rowIdx + 1];
                focusGridCell(rowIdx + 1, LandingColumnForExistingRow(nextItem, editableColumns));
            }
            else
            {
                // On the last row's last cell, the caller decides what happens; nothing is focused
                // here.
                onAfterLastCell?.Invoke();
            }

            return true;
        }

        focusGridCell(rowIdx, editableColumns[0]);
        return true;
    }

    /// <summary>Left, Up and Down arrow navigation between cells and rows.</summary>
    public static bool TryHandlePreviewKeyDown(
        KeyEventArgs e,
        DataGrid itemsGrid,
        string[] editableColumns,
        Action<int, string> focusGridCell,
        Action? onUpAtFirstRowFirstColumn = null)
    {
        // With no editable columns, every key is left unhandled.
        if (editableColumns.Length == 0)
        {
            return false;
        }

        if (e.Key == Key.Left)
        {
            e.Handled = true;
            HandleBackwardColumn(itemsGrid, editableColumns, focusGridCell, onUpAtFirstRowFirstColumn);
            return true;
        }

        if (e.Key == Key.Up)
        {
            e.Handled = true;
            HandleVerticalRowMove(itemsGrid, editableColumns, focusGridCell, forward: false);
            return true;
        }

        if (e.Key == Key.Down)
        {
            e.Handled = true;
            HandleVerticalRowMove(itemsGrid, editableColumns, focusGridCell, forward: true);
            return true;
        }

        // Right and all other keys are left for the grid to handle.
        return false;
    }

    private static void HandleBackwardColumn(
        DataGrid itemsGrid,
        string[] editableColumns,
        Action<int, string> focusGridCell,
        Action? onUpAtFirstRowFirstColumn)
    {
        var cell = itemsGrid.CurrentCell;
        if (cell.Column is null)
        {
            return;
        }

        // The key is checked before colIdx so that Left on # or Product always leaves the row,
        // wherever those columns sit in editableColumns.
        var columnKey = TransactionEntryLineGridColumns.ResolveColumnKey(
            cell.Column,
            TransactionEntryUiHelper.GetRememberedLineSettings(itemsGrid));
        var colIdx = TransactionEntryUiHelper.IndexOfEditableColumn(
            itemsGrid, editableColumns, cell.Column);
        var rowIdx = itemsGrid.Items.IndexOf(cell.Item);
        if (rowIdx < 0)
        {
            return;
        }

        itemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        // Example: Left on row 2's Product cell, when row 1 has a product, lands on row 1's Qty
        // column; a row without a product lands on its last editable column.
        if (columnKey is "#" or "Product")
        {
            if (rowIdx > 0)
            {
                var prevItem = itemsGrid.Items[rowIdx - 1];
                focusGridCell(rowIdx - 1,
                    RowHasProduct(prevItem)
                        ? LandingColumnForExistingRow(prevItem, editableColumns)
                        : editableColumns[^1]);
            }
            else
            {
                onUpAtFirstRowFirstColumn?.Invoke();
            }

            return;
        }

        // Otherwise focus steps one editable column left, wrapping from the first editable column
        // to the last editable column of the previous row.
        if (colIdx > 0)
        {
            focusGridCell(rowIdx, editableColumns[colIdx - 1]);
        }
        else if (colIdx == 0 && rowIdx > 0)
        {
            focusGridCell(rowIdx - 1, editableColumns[^1]);
        }
        else if (colIdx == 0 && rowIdx == 0)
        {
            // A column missing from editableColumns (colIdx -1) matches no branch, so the edit is
            // committed but focus stays put.
            onUpAtFirstRowFirstColumn?.Invoke();
        }
    }

    private static void HandleVerticalRowMove(
        DataGrid itemsGrid,
        string[] editableColumns,
        Action<int, string> focusGridCell,
        bool forward)
    {
        var cell = itemsGrid.CurrentCell;
        if (cell.Column is null || itemsGrid.Items.Count == 0)
        {
            return;
        }

        var colIdx = TransactionEntryUiHelper.IndexOfEditableColumn(
            itemsGrid, editableColumns, cell.Column);
        if (colIdx < 0)
        {
            // A column that is not editable is treated as the first editable column for the
            // vertical move.
            colIdx = 0;
        }

        var rowIdx = itemsGrid.Items.IndexOf(cell.Item);
        if (rowIdx < 0)
        {
            rowIdx = itemsGrid.SelectedIndex;
        }

        // The commit happens even when the target row is out of range, so Up on the first row or
        // Down on the last row only commits the edit.
        itemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        var targetRowIdx = forward ? rowIdx + 1 : rowIdx - 1;
        if (targetRowIdx < 0 || targetRowIdx >= itemsGrid.Items.Count)
        {
            return;
        }

        var columnKey = TransactionEntryLineGridColumns.ResolveColumnKey(
            cell.Column,
            TransactionEntryUiHelper.GetRememberedLineSettings(itemsGrid));
        // From # or Product, a target row without a product lands on the literal "Product" key,
        // whether or not it is in editableColumns.
        if (columnKey is "#" or "Product")
        {
            var targetItem = itemsGrid.Items[targetRowIdx];
            focusGridCell(
                targetRowIdx,
                RowHasProduct(targetItem)
                    ? LandingColumnForExistingRow(targetItem, editableColumns)
                    : "Product");
        }
        else
        {
            // Other columns keep their editable column index, for example Rate to Rate.
            focusGridCell(targetRowIdx, editableColumns[colIdx]);
        }
    }

    /// <summary>
    /// Down / Enter landing: existing row with product -> Qty;
    /// otherwise first editable column (Product for phantom).
    /// </summary>
    public static string LandingColumnForExistingRow(
        object rowItem,
        string[] editableColumns)
    {
        // An empty list yields "Qty" instead of indexing into an empty array.
        if (editableColumns.Length == 0)
        {
            return "Qty";
        }

        if (RowHasProduct(rowItem))
        {
            foreach (var columnName in editableColumns)
            {
                // The match ignores case but returns the caller's own spelling of the key.
                if (columnName.Equals("Qty", StringComparison.OrdinalIgnoreCase))
                {
                    return columnName;
                }
            }
        }

        return editableColumns[0];
    }

    /// <summary>Up at first cell: last item, last product row, last editable column.</summary>
    public static void FocusLastItemLastTabStop(
        IList items,
        string[] editableColumns,
        Action<int, string> focusCell,
        Action ensureAtLeastOneRow)
    {
        // The callback may add a row; the second check covers the case where it did not.
        if (items.Count == 0)
        {
            ensureAtLeastOneRow();
        }

        if (items.Count == 0)
        {
            return;
        }

        var targetRowIndex = items.Count - 1;
        // The scan runs from the bottom to find the last product row; if there is none, the target
        // stays on the last row.
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (RowHasProduct(items[i]))
            {
                targetRowIndex = i;
                break;
            }
        }

        // A product row lands on the last editable column; any other row lands on Product.
        var columnName = RowHasProduct(items[targetRowIndex]) && editableColumns.Length > 0
            ? editableColumns[^1]
            : "Product";
        focusCell(targetRowIndex, columnName);
    }

    /// <summary>
    /// A null item, or a type without an int ProductId property, counts as having no product.
    /// </summary>
    private static bool RowHasProduct(object item) =>
        item?.GetType().GetProperty("ProductId")?.GetValue(item) is int productId && productId > 0;
}
