/*
 * Handles keyboard use in report DataGrids. TryHandle maps arrow, page, Home and End keys to row
 * moves that may skip non-data rows, and TryDrillOnEnter sends Enter on the selected row to the
 * navigation service's drill. Every move ends in SelectIndex, which clamps the index, sets the
 * selection and scrolls the row into view.
 */
using ObtaVex.Models.DTOs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services.Reporting;

public static class ReportGridKeyboardNavigation
{
    /// <summary>
    /// Returns true for each navigation key it acts on but does not set e.Handled, which is left to
    /// the caller. A null or empty grid returns false for any key.
    /// </summary>
    public static bool TryHandle(DataGrid grid, KeyEventArgs e, bool preferDataRowsOnly = false)
    {
        if (grid is null || grid.Items.Count == 0)
            return false;

        switch (e.Key)
        {
            case Key.Down:
                MoveBy(grid, 1, preferDataRowsOnly);
                return true;
            case Key.Up:
                MoveBy(grid, -1, preferDataRowsOnly);
                return true;
            case Key.PageDown:
                MoveBy(grid, GetPageRowCount(grid), preferDataRowsOnly);
                return true;
            case Key.PageUp:
                MoveBy(grid, -GetPageRowCount(grid), preferDataRowsOnly);
                return true;
            case Key.Home:
                MoveToEdge(grid, last: false, preferDataRowsOnly);
                return true;
            case Key.End:
                MoveToEdge(grid, last: true, preferDataRowsOnly);
                return true;
            default:
                return false;
        }
    }

    public static bool TryDrillOnEnter(DataGrid grid, KeyEventArgs e, string reportKey)
    {
        if (e.Key is not Key.Enter and not Key.Return) return false;
        if (Keyboard.Modifiers != ModifierKeys.None) return false;
        // Enter pressed while a text box, combo box or date picker has focus is left to that
        // control.
        if (Keyboard.FocusedElement is TextBox or ComboBox or DatePicker) return false;
        if (grid.SelectedItem is null) return false;

        var drillHandled = ReportNavigationService.TryDrill(new ReportDrillRequest
        {
            ReportKey = reportKey,
            Row = grid.SelectedItem,
        });
        // e.Handled is set only when the drill service reports it acted, otherwise the key keeps
        // routing.
        if (!drillHandled)
            return false;

        e.Handled = true;
        return true;
    }

    public static void MoveBy(DataGrid grid, int delta, bool preferDataRowsOnly)
    {
        if (grid.Items.Count == 0 || delta == 0)
            return;

        // With no selection the start sits just outside the list, so the first step lands on index
        // 0 going down or on the last item going up.
        var current = grid.SelectedIndex;
        if (current < 0)
            current = delta > 0 ? -1 : grid.Items.Count;

        if (preferDataRowsOnly)
        {
            var remaining = Math.Abs(delta);
            var step = delta > 0 ? 1 : -1;
            var selectable = -1;
            // Counts |delta| selectable rows in the move direction. If fewer exist it stops on the
            // last one found. For example, PageDown by 10 with only 3 data rows below selects the
            // third, and finding none leaves the selection as it was.
            for (var i = current + step; i >= 0 && i < grid.Items.Count && remaining > 0; i += step)
            {
                if (IsSelectableRow(grid.Items[i], preferDataRowsOnly))
                {
                    selectable = i;
                    remaining--;
                }
            }
            if (selectable >= 0)
                SelectIndex(grid, selectable);
            return;
        }

        // Plain moves rely on SelectIndex clamping, so 20 down from index 5 in 12 items selects
        // index 11.
        SelectIndex(grid, current + delta);
    }

    public static void MoveToEdge(DataGrid grid, bool last, bool preferDataRowsOnly)
    {
        if (grid.Items.Count == 0)
            return;

        if (!preferDataRowsOnly)
        {
            SelectIndex(grid, last ? grid.Items.Count - 1 : 0);
            return;
        }

        // Selects the last or the first selectable row. If none qualifies, the selection is
        // unchanged.
        if (last)
        {
            for (var i = grid.Items.Count - 1; i >= 0; i--)
            {
                if (IsSelectableRow(grid.Items[i], preferDataRowsOnly))
                {
                    SelectIndex(grid, i);
                    return;
                }
            }

            return;
        }

        for (var i = 0; i < grid.Items.Count; i++)
        {
            if (IsSelectableRow(grid.Items[i], preferDataRowsOnly))
            {
                SelectIndex(grid, i);
                return;
            }
        }
    }

    private static bool IsSelectableRow(object? item, bool preferDataRowsOnly)
    {
        if (!preferDataRowsOnly)
            return item is not null;

        // Items that are not ReportDisplayRow count as selectable whenever they are not null.
        return item is ReportDisplayRow display ? display.RowKind == ReportRowKind.Data : item is not null;
    }

    private static void SelectIndex(DataGrid grid, int index)
    {
        if (grid.Items.Count == 0)
            return;

        var clamped = Math.Max(0, Math.Min(index, grid.Items.Count - 1));
        grid.SelectedIndex = clamped;
        if (grid.SelectedItem is not null)
            grid.ScrollIntoView(grid.SelectedItem);
    }

    public static int GetPageRowCount(DataGrid grid)
    {
        // An unset RowHeight is NaN and fails the > 0 test, so 24 is used then.
        var rowHeight = grid.RowHeight > 0 ? grid.RowHeight : 24;
        var visibleHeight = Math.Max(rowHeight, grid.ActualHeight - 32);
        // One row fewer than fit is returned, with a minimum of 1. For example, ActualHeight 500
        // with 24-pixel rows gives 468 / 24 = 19, minus 1, so 18.
        return Math.Max(1, (int)(visibleHeight / rowHeight) - 1);
    }
}
