using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ObtaVex.Services;

/// <summary>
/// Index selection and empty-row cleanup for the editable item DataGrid.
/// </summary>
public static class TransactionEntryItemRowHelper
{
    /// <summary>
    /// Returns the phantom row index if present; otherwise the first product
    /// row that has no qty and no free qty (empty detail row); otherwise the
    /// last product row; otherwise the last row.
    /// </summary>
    public static int ResolvePreferredEntryRowIndex<T>(
        IReadOnlyList<T> items,
        Func<T, int> getProductId,
        Func<T, decimal> getQty,
        Func<T, decimal> getFreeQty)
    {
        // 0 is returned for an empty list, so callers must not index items with it before adding a
        // row.
        if (items.Count == 0)
        {
            return 0;
        }

        // A phantom row (ProductId 0) always wins, so entry resumes on the blank line before any
        // partly filled row.
        for (var i = 0; i < items.Count; i++)
        {
            if (getProductId(items[i]) == 0)
            {
                return i;
            }
        }

        // The next choice is a product row with no qty and no free qty; a negative value is
        // treated as empty too.
        for (var i = 0; i < items.Count; i++)
        {
            if (getProductId(items[i]) > 0
                && getQty(items[i]) <= 0m
                && getFreeQty(items[i]) <= 0m)
            {
                return i;
            }
        }

        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (getProductId(items[i]) > 0)
            {
                return i;
            }
        }

        return items.Count - 1;
    }

    /// <summary>
    /// Moves focus to the Product cell when leaving a row that has no qty
    /// and no free qty. Returns true when focus was moved.
    /// </summary>
    public static bool TryFocusProductBeforeGridExit(
        DataGrid itemsGrid,
        Func<int, bool> rowHasNoQtyAndFree,
        Action<int, string> focusGridCell)
    {
        var cell = itemsGrid.CurrentCell;
        if (cell.Column is null)
        {
            return false;
        }

        var columnKey = TransactionEntryLineGridColumns.ResolveColumnKey(
            cell.Column,
            TransactionEntryUiHelper.GetRememberedLineSettings(itemsGrid));
        // On # or Product the row is still being chosen, so leaving it is not intercepted.
        if (columnKey is "#" or "Product")
        {
            return false;
        }

        var rowIdx = itemsGrid.Items.IndexOf(cell.Item);
        if (rowIdx < 0)
        {
            rowIdx = itemsGrid.SelectedIndex;
        }

        if (rowIdx < 0 || !rowHasNoQtyAndFree(rowIdx))
        {
            return false;
        }

        // Both cell and row edits are cancelled so the pending empty row is not committed while
        // focus goes back to Product.
        try
        {
            itemsGrid.CancelEdit(DataGridEditingUnit.Cell);
            itemsGrid.CancelEdit(DataGridEditingUnit.Row);
        }
        catch
        {
            // Leaving an unedited row can fail on the DataGrid; focus move still needs to run.
        }

        focusGridCell(rowIdx, "Product");
        return true;
    }

    /// <summary>
    /// Removes the current row if it is a phantom or an empty product row,
    /// then repositions lastRememberedRowIndex.
    /// </summary>
    public static bool TryRemoveCurrentRowIfEmpty<T>(
        DataGrid itemsGrid,
        ObservableCollection<T> items,
        ref int lastRememberedRowIndex,
        Func<T, bool> hasProduct,
        Func<T, bool> hasNoQtyAndFree,
        Action updateSerialNumbers,
        Action? afterRemove = null)
    {
        if (items.Count == 0)
        {
            return false;
        }

        // items.Count - 1 is passed as a fallback, so a lost current cell targets the last row.
        var itemsRowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
            itemsGrid, lastRememberedRowIndex, items.Count - 1);
        if (itemsRowIndex < 0 || itemsRowIndex >= items.Count)
        {
            return false;
        }

        var rowItem = items[itemsRowIndex];
        // A row with no product is removed no matter what its quantities hold.
        var isPhantomRow = !hasProduct(rowItem);
        var isEmptyProductRow = hasProduct(rowItem) && hasNoQtyAndFree(rowItem);
        if (!isPhantomRow && !isEmptyProductRow)
        {
            return false;
        }

        items.RemoveAt(itemsRowIndex);
        // Serial numbers are renumbered before afterRemove runs, so the callback sees consistent
        // numbering.
        updateSerialNumbers();
        if (afterRemove is not null)
        {
            afterRemove();
        }

        if (items.Count == 0)
        {
            lastRememberedRowIndex = 0;
        }
        else
        {
            // The remembered index is clamped; for example, removing row 4 of 5 leaves 4 rows and
            // an index of 3.
            lastRememberedRowIndex = Math.Min(itemsRowIndex, items.Count - 1);
        }

        return true;
    }
}
