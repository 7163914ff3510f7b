/*
 * Adds spreadsheet-style keyboard handling to a WPF DataGrid through attached properties. Setting
 * IsEnabled to true subscribes two static handlers to the grid, and setting it to false removes
 * them. Key presses are caught in the preview phase, before the grid's own handling, and passed to
 * helpers that commit the current cell, pick a target column or row and then reset CurrentCell.
 * Column moves skip hidden and read-only columns. Row moves keep the current column. F1 runs a
 * bound command only when the current column's header appears in a comma-separated list stored on
 * the grid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Attached behavior for DataGrid that provides keyboard navigation and editing support.
/// Enter = commit and move to next editable column (wrapping to next row), Tab = next column,
/// Shift+Tab = previous column, F1 = lookup command for configured columns.
/// </summary>
public static class GridNavigationBehavior
{
    /// <summary>
    /// Defaults to false. All the work happens in the change callback, so handlers are attached
    /// when the value goes from false to true and detached when it goes back.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(GridNavigationBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Header names separated by commas, trimmed and matched case-insensitively; for example
    /// "Customer, Item" enables F1 on columns headed Customer or Item.
    /// </summary>
    public static readonly DependencyProperty LookupColumnsProperty =
        DependencyProperty.RegisterAttached(
            "LookupColumns",
            typeof(string),
            typeof(GridNavigationBehavior),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Gets the matched header text as its parameter for both CanExecute and Execute.
    /// </summary>
    public static readonly DependencyProperty LookupCommandProperty =
        DependencyProperty.RegisterAttached(
            "LookupCommand",
            typeof(ICommand),
            typeof(GridNavigationBehavior),
            new PropertyMetadata(null));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    public static string GetLookupColumns(DependencyObject obj) => (string)obj.GetValue(LookupColumnsProperty);
    public static void SetLookupColumns(DependencyObject obj, string value) => obj.SetValue(LookupColumnsProperty, value);

    public static ICommand? GetLookupCommand(DependencyObject obj) => (ICommand?)obj.GetValue(LookupCommandProperty);
    public static void SetLookupCommand(DependencyObject obj, ICommand? value) => obj.SetValue(LookupCommandProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attaching the property to any element that is not a DataGrid has no effect.
        if (d is not DataGrid grid) return;

        if ((bool)e.NewValue)
        {
            grid.PreviewKeyDown += Grid_PreviewKeyDown;
            grid.PreparingCellForEdit += Grid_PreparingCellForEdit;
        }
        else
        {
            grid.PreviewKeyDown -= Grid_PreviewKeyDown;
            grid.PreparingCellForEdit -= Grid_PreparingCellForEdit;
        }
    }

    private static void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var grid = sender as DataGrid;
        // Without a current column there is no cell to move from, so every key falls through to
        // the grid's default handling.
        if (grid == null || grid.CurrentCell.Column == null) return;

        switch (e.Key)
        {
            case Key.Enter:
                HandleEnterKey(grid, e);
                break;
            case Key.Tab:
                HandleTabKey(grid, e);
                break;
            // Arrow keys are left to a focused TextBox so the caret can move within the text. They
            // navigate cells only when no text editor has focus. Up and Down are also left to an
            // open combo box drop-down so an item can be picked.
            case Key.Right when !IsEditingText(grid):
                MoveToNextColumn(grid);
                e.Handled = true;
                break;
            case Key.Left when !IsEditingText(grid):
                MoveToPreviousColumn(grid);
                e.Handled = true;
                break;
            case Key.Down when !IsEditingText(grid) && !IsComboDropDownOpen():
                MoveToNextRow(grid);
                e.Handled = true;
                break;
            case Key.Up when !IsEditingText(grid) && !IsComboDropDownOpen():
                MoveToPreviousRow(grid);
                e.Handled = true;
                break;
            case Key.F1:
                HandleF1Lookup(grid, e);
                break;
        }
    }

    /// <summary>
    /// Runs whenever a cell enters edit mode, whether through BeginEdit here or through the grid's
    /// own triggers.
    /// </summary>
    private static void Grid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
    {
        // Select all text when entering edit mode
        if (e.EditingElement is TextBox textBox)
        {
            // With all text selected, typing replaces the old value instead of appending to it.
            textBox.SelectAll();
            textBox.Focus();
        }
        else if (e.EditingElement is ComboBox comboBox)
        {
            comboBox.IsDropDownOpen = true;
            comboBox.Focus();
        }
    }

    private static void HandleEnterKey(DataGrid grid, KeyEventArgs e)
    {
        // Marking the key handled first suppresses the grid's default Enter move to the next row,
        // even when this method returns early.
        e.Handled = true;
        // Passing true leaves edit mode, so the BeginEdit below starts a fresh edit on the target
        // cell.
        grid.CommitEdit(DataGridEditingUnit.Cell, true);

        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int colIndex = grid.Columns.IndexOf(currentColumn);
        // ItemCollection indexes follow the grid's current view, so the "next row" respects any
        // sorting or filtering.
        int rowIndex = grid.Items.IndexOf(currentItem);

        // Move right to next editable column
        var nextColumn = GetNextEditableColumn(grid, colIndex);
        if (nextColumn != null)
        {
            grid.CurrentCell = new DataGridCellInfo(currentItem, nextColumn);
            grid.BeginEdit();
        }
        else
        {
            // Wrap to first editable column on next row
            if (rowIndex < grid.Items.Count - 1)
            {
                var firstColumn = GetFirstEditableColumn(grid);
                if (firstColumn != null)
                {
                    var nextItem = grid.Items[rowIndex + 1];
                    grid.CurrentCell = new DataGridCellInfo(nextItem, firstColumn);
                    grid.ScrollIntoView(nextItem, firstColumn);
                    grid.BeginEdit();
                }
            }
        }
    }

    private static void HandleTabKey(DataGrid grid, KeyEventArgs e)
    {
        e.Handled = true;
        grid.CommitEdit(DataGridEditingUnit.Cell, true);

        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int colIndex = grid.Columns.IndexOf(currentColumn);

        // Tab does not wrap across rows. At the first or last editable column the cell stays where
        // it is, already committed.
        bool isShift = Keyboard.Modifiers == ModifierKeys.Shift;

        if (isShift)
        {
            var prevColumn = GetPreviousEditableColumn(grid, colIndex);
            if (prevColumn != null)
            {
                grid.CurrentCell = new DataGridCellInfo(currentItem, prevColumn);
                grid.BeginEdit();
            }
        }
        else
        {
            var nextColumn = GetNextEditableColumn(grid, colIndex);
            if (nextColumn != null)
            {
                grid.CurrentCell = new DataGridCellInfo(currentItem, nextColumn);
                grid.BeginEdit();
            }
        }
    }

    private static void HandleF1Lookup(DataGrid grid, KeyEventArgs e)
    {
        var lookupColumns = GetLookupColumns(grid);
        if (string.IsNullOrWhiteSpace(lookupColumns)) return;

        var currentColumn = grid.CurrentCell.Column;
        if (currentColumn == null) return;

        // A null header becomes an empty string. Empty entries are dropped when splitting, so such
        // a column never matches.
        var columnHeader = currentColumn.Header?.ToString() ?? "";
        // For example, " Customer,,Item " splits into "Customer" and "Item".
        var columns = lookupColumns.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (columns.Any(lc => lc.Equals(columnHeader, StringComparison.OrdinalIgnoreCase)))
        {
            // The key is consumed whenever the column matches, even if no command is bound or
            // CanExecute returns false.
            e.Handled = true;
            var command = GetLookupCommand(grid);
            if (command != null && command.CanExecute(columnHeader))
            {
                command.Execute(columnHeader);
            }
        }
    }

    /// <summary>
    /// Unlike Enter and Tab, the arrow-key moves only change CurrentCell; they neither commit nor
    /// begin an edit.
    /// </summary>
    private static void MoveToNextColumn(DataGrid grid)
    {
        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int colIndex = grid.Columns.IndexOf(currentColumn);
        var nextColumn = GetNextEditableColumn(grid, colIndex);
        if (nextColumn != null)
        {
            grid.CurrentCell = new DataGridCellInfo(currentItem, nextColumn);
        }
    }

    private static void MoveToPreviousColumn(DataGrid grid)
    {
        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int colIndex = grid.Columns.IndexOf(currentColumn);
        var prevColumn = GetPreviousEditableColumn(grid, colIndex);
        if (prevColumn != null)
        {
            grid.CurrentCell = new DataGridCellInfo(currentItem, prevColumn);
        }
    }

    private static void MoveToNextRow(DataGrid grid)
    {
        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int rowIndex = grid.Items.IndexOf(currentItem);
        // Stops at the last row; with 10 items, rowIndex 9 is not less than 9, so nothing moves.
        if (rowIndex < grid.Items.Count - 1)
        {
            var nextItem = grid.Items[rowIndex + 1];
            grid.CurrentCell = new DataGridCellInfo(nextItem, currentColumn);
            grid.ScrollIntoView(nextItem, currentColumn);
        }
    }

    private static void MoveToPreviousRow(DataGrid grid)
    {
        var currentColumn = grid.CurrentCell.Column;
        var currentItem = grid.CurrentCell.Item;
        if (currentColumn == null || currentItem == null) return;

        int rowIndex = grid.Items.IndexOf(currentItem);
        // Stops at the first row; at index 0 the cell stays put.
        if (rowIndex > 0)
        {
            var prevItem = grid.Items[rowIndex - 1];
            grid.CurrentCell = new DataGridCellInfo(prevItem, currentColumn);
            grid.ScrollIntoView(prevItem, currentColumn);
        }
    }

    /// <summary>
    /// Scans rightward starting just past currentIndex and returns the first visible, writable
    /// column, or null if there is none. If IndexOf returned -1, the scan starts at column 0.
    /// </summary>
    private static DataGridColumn GetNextEditableColumn(DataGrid grid, int currentIndex)
    {
        for (int i = currentIndex + 1; i < grid.Columns.Count; i++)
        {
            var col = grid.Columns[i];
            if (col.Visibility == Visibility.Visible && !col.IsReadOnly)
                return col;
        }
        return null;
    }

    /// <summary>
    /// Scans leftward from just before currentIndex. With currentIndex 0 the loop never runs and
    /// the result is null.
    /// </summary>
    private static DataGridColumn GetPreviousEditableColumn(DataGrid grid, int currentIndex)
    {
        for (int i = currentIndex - 1; i >= 0; i--)
        {
            var col = grid.Columns[i];
            if (col.Visibility == Visibility.Visible && !col.IsReadOnly)
                return col;
        }
        return null;
    }

    private static DataGridColumn GetFirstEditableColumn(DataGrid grid)
    {
        // Used only for the Enter wrap. It returns null when every column is hidden or read-only,
        // and the wrap is then skipped.
        return grid.Columns.FirstOrDefault(c => c.Visibility == Visibility.Visible && !c.IsReadOnly);
    }

    private static bool IsEditingText(DataGrid grid)
    {
        // Any focused TextBox counts, including one outside this grid.
        return Keyboard.FocusedElement is TextBox;
    }

    private static bool IsComboDropDownOpen()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        // Focus may be on the ComboBox itself or on one of the ComboBoxItem containers in its open
        // list. An item is traced back to the ComboBox that owns it.
        var comboBox = focused as ComboBox
            ?? (focused is ComboBoxItem item ? ItemsControl.ItemsControlFromItemContainer(item) as ComboBox : null);
        return comboBox?.IsDropDownOpen == true;
    }
}
