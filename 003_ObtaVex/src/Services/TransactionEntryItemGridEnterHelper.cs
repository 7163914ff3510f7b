/*
 * Decides where Enter goes in a transaction entry item grid, based on the current column and the
 * line's product and batch. It commits the cell edit first. Product columns then open product help
 * or jump to the first editable column, and an empty batch opens batch help. Otherwise focus moves
 * to the next editable column, then to the next row, and past the last row a new row is added with
 * product help opened.
 */
using System.Windows.Controls;


namespace ObtaVex.Services;

/// <summary>
/// Shared Enter handling for transaction entry item grids.
/// </summary>
public static class TransactionEntryItemGridEnterHelper
{
    public static void HandleEnterKey(
        DataGrid itemsGrid,
        string[] editableGridColumns,
        int rowIdx,
        int productId,
        string batchNo,
        Action<int> showProductHelp,
        Action<int> showBatchHelp,
        Action<int, string> focusGridCell,
        Action addNewRowAndOpenProductHelp,
        bool openBatchHelpWhenEmpty = true,
        bool reopenProductHelp = false)
    {
        var cellInfo = itemsGrid.CurrentCell;
        // A grid with no current column, or a negative row, ignores Enter.
        if (cellInfo.Column == null || rowIdx < 0)
        {
            return;
        }

        var columnHeader = TransactionEntryLineGridColumns.ResolveColumnKey(
            cellInfo.Column,
            TransactionEntryUiHelper.GetRememberedLineSettings(itemsGrid));
        var currentColIdx = TransactionEntryUiHelper.IndexOfEditableColumn(
            itemsGrid,
            editableGridColumns,
            cellInfo.Column);

        // The typed value is committed before any help window opens or focus moves away from the
        // cell.
        itemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

        if (columnHeader is "#" or "Product")
        {
            if (productId == 0 || reopenProductHelp)
            {
                showProductHelp(rowIdx);
                return;
            }

            if (editableGridColumns.Length > 0)
            {
                focusGridCell(rowIdx, editableGridColumns[0]);
            }

            return;
        }

        // Batch help opens only for a line whose product is already chosen, and a caller can turn
        // it off with openBatchHelpWhenEmpty.
        if (openBatchHelpWhenEmpty
            && columnHeader.Equals("Batch", StringComparison.OrdinalIgnoreCase)
            && productId > 0 && string.IsNullOrWhiteSpace(batchNo))
        {
            showBatchHelp(rowIdx);
            return;
        }

        if (productId == 0)
        {
            showProductHelp(rowIdx);
            return;
        }

        if (editableGridColumns.Length == 0)
        {
            return;
        }

        // For editable columns [Qty, Rate, Amount], Enter on Qty (index 0) moves focus to Rate.
        if (currentColIdx >= 0 && currentColIdx < editableGridColumns.Length - 1)
        {
            focusGridCell(rowIdx, editableGridColumns[currentColIdx + 1]);
            return;
        }

        // From the last editable column, an existing next row receives focus at its landing
        // column; on the last row, a new line is added instead.
        if (currentColIdx >= 0 && currentColIdx == editableGridColumns.Length - 1)
        {
            var itemCount = itemsGrid.Items.Count;
            if (rowIdx < itemCount - 1)
            {
                var nextItem = itemsGrid.Items[rowIdx + 1];
                focusGridCell(
                    rowIdx + 1,
                    TransactionEntryItemGridNavigationHelper.LandingColumnForExistingRow(nextItem, editableGridColumns));
            }
            else
            {
                addNewRowAndOpenProductHelp();
            }

            return;
        }

        // Reached when the current column is not among the editable ones (index -1), so focus goes
        // back to the first editable column of the same row.
        focusGridCell(rowIdx, editableGridColumns[0]);
    }
}
