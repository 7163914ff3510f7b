/*
 * Moves a DataGrid's current cell to the next visible, editable column, wrapping to the first such
 * column on the following row, then starts editing there. The pending cell edit is committed first
 * so its value is kept before the current cell changes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Windows
{
    public static class DataGridCellNavigationHelper
    {
        public static void MoveToNextCell(DataGrid? grid)
        {
            if (grid is null || grid.CurrentColumn is null)
            {
                return;
            }

            grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);

            var visibleColumns = grid.Columns
                .Where(column => column.Visibility == Visibility.Visible && !column.IsReadOnly)
                .OrderBy(column => column.DisplayIndex)
                .ToList();

            if (visibleColumns.Count == 0)
            {
                return;
            }

            var currentColumn = grid.CurrentColumn;
            var currentColumnIndex = visibleColumns.IndexOf(currentColumn);
            // The current column may itself be hidden or read-only; then the index becomes the
            // last listed column before it, e.g. display index 3 with listed columns at 1, 2 and 5
            // gives index 1, so the move lands on column 5.
            if (currentColumnIndex < 0)
            {
                var followingColumnIndex = visibleColumns.FindIndex(column => column.DisplayIndex > currentColumn.DisplayIndex);
                currentColumnIndex = (followingColumnIndex < 0 ? visibleColumns.Count : followingColumnIndex) - 1;
            }

            var currentItem = grid.CurrentItem;
            var nextColumnIndex = currentColumnIndex + 1;
            if (nextColumnIndex < visibleColumns.Count)
            {
                grid.CurrentCell = new DataGridCellInfo(currentItem, visibleColumns[nextColumnIndex]);
            }
            else
            {
                // At the end of a row it moves to the next item; on the last row it uses the
                // new-row placeholder when adding rows is allowed, and otherwise stays on the same
                // item.
                var currentItemIndex = grid.Items.IndexOf(currentItem);
                var lastItemIndex = grid.Items.Count - 1;
                object? nextItem = null;
                if (currentItemIndex >= 0 && currentItemIndex < lastItemIndex)
                {
                    nextItem = grid.Items[currentItemIndex + 1];
                }
                else if (grid.CanUserAddRows)
                {
                    nextItem = System.Windows.Data.CollectionView.NewItemPlaceholder;
                }

                nextItem ??= currentItem;
                grid.CurrentCell = new DataGridCellInfo(nextItem, visibleColumns[0]);
                grid.ScrollIntoView(nextItem);
            }

            grid.BeginEdit();
        }
    }
}
