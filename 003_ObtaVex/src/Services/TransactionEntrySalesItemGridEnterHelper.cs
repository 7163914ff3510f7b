/*
 * Handles the Enter key in sales batch grids. On the "#" or Product column it opens product help,
 * then batch help or the Batch cell, then the quantity cell. Every other column is passed to the
 * general item-grid Enter handler with the same callbacks. requireBatch only affects the
 * Product-column branch here.
 */
using System.Windows.Controls;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Enter-key popup routing for sales batch grids (Sale, Hospital Sale, Partner Sale).
/// </summary>
public static class TransactionEntrySalesItemGridEnterHelper
{
    public static void HandleEnterKey(
        DataGrid itemsGrid,
        string[] editableGridColumns,
        int rowIdx,
        int productId,
        string? batchNo,
        Action<int> showProductHelp,
        Action<int> showBatchHelp,
        Action<int, string> focusGridCell,
        Action addNewRowAndOpenProductHelp,
        bool requireBatch = true,
        bool openBatchHelpWhenEmpty = true,
        bool reopenProductHelp = false)
    {
        var currentCell = itemsGrid.CurrentCell;
        // The column key is resolved through the grid's remembered line settings, so the check
        // below compares keys rather than header text.
        var columnKey = TransactionEntryLineGridColumns.ResolveColumnKey(
            currentCell.Column,
            TransactionEntryUiHelper.GetRememberedLineSettings(itemsGrid));

        // Product column (or "#"): product help, then batch, then the first entry cell.
        if (columnKey == "#" || columnKey == "Product")
        {
            // A row without a product (id 0), or an explicit request to reopen, always goes back
            // to product help before any batch check.
            if (productId == 0 || reopenProductHelp)
            {
                showProductHelp(rowIdx);
                return;
            }

            // With no batch entered, batch help opens, or the Batch cell is focused when help is
            // turned off. If neither applies because Batch is not an editable column, control
            // falls through to the first entry cell.
            if (requireBatch && string.IsNullOrWhiteSpace(batchNo))
            {
                if (openBatchHelpWhenEmpty)
                {
                    showBatchHelp(rowIdx);
                    return;
                }

                var batchCol = editableGridColumns.FirstOrDefault(k =>
                    k.Equals("Batch", StringComparison.OrdinalIgnoreCase));
                if (batchCol is not null)
                {
                    focusGridCell(rowIdx, batchCol);
                    return;
                }
            }

            FocusFirstEntryCellAfterBatch(editableGridColumns, rowIdx, focusGridCell);
            return;
        }

        TransactionEntryItemGridEnterHelper.HandleEnterKey(
            itemsGrid,
            editableGridColumns,
            rowIdx,
            productId,
            batchNo,
            showProductHelp,
            showBatchHelp,
            focusGridCell,
            addNewRowAndOpenProductHelp,
            openBatchHelpWhenEmpty,
            reopenProductHelp);
    }

    private static void FocusFirstEntryCellAfterBatch(
        string[] editableGridColumns,
        int rowIdx,
        Action<int, string> focusGridCell)
    {
        // With no editable columns there is nothing to focus, so the call does nothing.
        if (editableGridColumns.Length == 0)
            return;

        // Qty is preferred. Failing that, the first column other than Batch, Expiry or Unit is
        // used; if every column is one of those, the first column is used.
        var qtyIdx = Array.FindIndex(editableGridColumns,
            k => k.Equals("Qty", StringComparison.OrdinalIgnoreCase));
        if (qtyIdx >= 0)
        {
            focusGridCell(rowIdx, editableGridColumns[qtyIdx]);
            return;
        }

        var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Batch",
            "Expiry",
            "Unit",
        };
        var firstEntry = editableGridColumns.FirstOrDefault(k => !skip.Contains(k));
        focusGridCell(rowIdx, firstEntry ?? editableGridColumns[0]);
    }
}
