using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Centralised keyboard navigation for all invoice forms.
/// Enter moves focus forward; Left/Up moves focus backward.
/// </summary>
public static class FormNavigationService
{
    /// <summary>
    /// Wire Enter-to-next / Left-or-Up-to-prev across a list of header fields.
    /// onLastField is invoked when Enter is pressed on the last field.
    /// </summary>
    public static void WireHeaderFields<T>(
        IEnumerable<T> fields,
        Action? onLastField = null)
        where T : UIElement
    {
        // Hidden fields are dropped once, at wiring time; a field shown or hidden later keeps the
        // neighbours computed here until this is called again.
        var list = fields.Where(f => f.Visibility == System.Windows.Visibility.Visible).ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var field = list[i];
            // next and prev are captured per field, so each handler closes over its own neighbours
            // rather than the loop index.
            var next = i + 1 < list.Count ? list[i + 1] : null;
            var prev = i > 0 ? list[i - 1] : null;

            // Calling this twice on the same fields adds a second handler, and each key press then
            // moves focus twice.
            field.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    if (next != null)
                        next.Focus();
                    else
                        onLastField?.Invoke();
                    // Enter is marked handled even on the last field with no callback, so it never
                    // reaches the control or a default button.
                    e.Handled = true;
                }
                else if (e.Key == Key.Left || e.Key == Key.Up)
                {
                    // On the first field Left or Up does nothing but is still swallowed, so the
                    // caret cannot move left inside a text field.
                    if (prev != null)
                        prev.Focus();
                    e.Handled = true;
                }
            };
        }
    }

    /// <summary>
    /// Wire Enter/Up within a DataGrid row edit:
    /// Enter advances to next editable column, at last column moves to first column of next row.
    /// At last cell of last row calls the provided onLastCellExit action.
    /// </summary>
    public static void WireDataGridNavigation(
        DataGrid grid,
        string[] editableColumnHeaders,
        Action? onLastCellExit = null,
        Action? onFirstCellBackward = null)
    {
        // Handle navigation when headers are focused/cells are active
        grid.PreviewKeyDown += (s, e) =>
        {
            // PreviewKeyDown runs before the grid's own Enter handling, which would otherwise
            // commit and move down a row.
            if (e.Key == Key.Enter)
            {
                HandleDataGridEnter(grid, editableColumnHeaders, onLastCellExit);
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                HandleDataGridBackward(grid, editableColumnHeaders, onFirstCellBackward);
                e.Handled = true;
            }
        };

        // Handle navigation while editing inside a cell
        grid.PreparingCellForEdit += (s, e) =>
        {
            if (e.EditingElement is TextBox tb)
            {
                // PreparingCellForEdit fires on every edit start, and a reused editing element
                // would collect one more handler each time.
                tb.PreviewKeyDown += (tbSender, tbArgs) =>
                {
                    if (tbArgs.Key == Key.Enter)
                    {
                        // The cell edit is committed before navigating so the value is stored
                        // before CurrentCell changes.
                        grid.CommitEdit(DataGridEditingUnit.Cell, true);
                        HandleDataGridEnter(grid, editableColumnHeaders, onLastCellExit);
                        tbArgs.Handled = true;
                    }
                    else if (tbArgs.Key == Key.Escape)
                    {
                        grid.CancelEdit();
                        tbArgs.Handled = true;
                    }
                };
            }
        };
    }

    /// <summary>
    /// Columns are matched by header text, ignoring case; a current column whose header is not in
    /// cols gives index -1 and Enter does nothing.
    /// </summary>
    private static void HandleDataGridEnter(DataGrid grid, string[] cols, Action? onExit)
    {
        // The commit is repeated here because this is also reached from the grid-level key
        // handler, where no commit happened first.
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        var current = grid.CurrentCell;
        var curHeader = current.Column?.Header?.ToString() ?? "";
        var colIdx = Array.FindIndex(cols, c =>
            c.Equals(curHeader, StringComparison.OrdinalIgnoreCase));

        var rowItem = current.Item;
        // IndexOf returns -1 for an item not in Items, such as a new-item placeholder; such a row
        // then moves to row 0 on Enter.
        var rowIdx = grid.Items.IndexOf(rowItem);

        // With one editable column, colIdx 0 equals cols.Length - 1, so Enter moves straight to
        // the next row.
        if (colIdx >= 0 && colIdx < cols.Length - 1)
        {
            // Move right in same row
            MoveToCell(grid, rowItem, cols[colIdx + 1]);
        }
        else if (colIdx == cols.Length - 1)
        {
            // At last column — move to first column of next row
            if (rowIdx < grid.Items.Count - 1)
            {
                var nextRow = grid.Items[rowIdx + 1];
                MoveToCell(grid, nextRow, cols[0]);
            }
            else
            {
                // Last row, last cell — invoke exit callback (trigger save / add line)
                onExit?.Invoke();
            }
        }
    }

    /// <summary>
    /// Mirror of HandleDataGridEnter: with cols {"Qty","Price"}, Up on Price goes to Qty and Up on
    /// Qty goes to Price of the row above.
    /// </summary>
    private static void HandleDataGridBackward(DataGrid grid, string[] cols, Action? onFirstCellBackward)
    {
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        var current = grid.CurrentCell;
        var curHeader = current.Column?.Header?.ToString() ?? "";
        var colIdx = Array.FindIndex(cols, c =>
            c.Equals(curHeader, StringComparison.OrdinalIgnoreCase));

        var rowItem = current.Item;
        var rowIdx = grid.Items.IndexOf(rowItem);

        if (colIdx > 0)
        {
            // Move left in same row
            MoveToCell(grid, rowItem, cols[colIdx - 1]);
        }
        else if (colIdx == 0)
        {
            // At first column — move to last column of previous row
            if (rowIdx > 0)
            {
                var prevRow = grid.Items[rowIdx - 1];
                // cols[^1] is the last editable header, so backward movement wraps to the end of
                // the previous row.
                MoveToCell(grid, prevRow, cols[^1]);
            }
            else
            {
                onFirstCellBackward?.Invoke();
            }
        }
    }

    /// <summary>
    /// A header with no matching column is ignored silently and focus stays put.
    /// </summary>
    private static void MoveToCell(DataGrid grid, object row, string columnHeader)
    {
        var col = grid.Columns.FirstOrDefault(c =>
            c.Header?.ToString()?.Equals(columnHeader, StringComparison.OrdinalIgnoreCase) == true);
        if (col != null)
        {
            grid.CurrentCell = new DataGridCellInfo(row, col);
            // BeginEdit opens the editor straight away, so typing goes into the new cell without
            // an extra key press.
            grid.BeginEdit();
        }
    }

    /// <summary>
    /// Wire Enter on a single-line footer field (e.g. TxtNotes) to a callback.
    /// </summary>
    public static void WireFooterField(TextBox field, Action onEnter, Action? onBackward = null)
    {
        field.KeyDown += (s, e) =>
        {
            if (e.Key == Key.Enter)
            {
                onEnter();
                e.Handled = true;
            }
            else if (e.Key == Key.Left || e.Key == Key.Up)
            {
                onBackward?.Invoke();
                e.Handled = true;
            }
        };
    }
}
