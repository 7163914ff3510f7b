using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObtaVex.Models;
using ObtaVex.ViewModels;

namespace ObtaVex.Services;

/// <summary>
/// Shared editing of the levy (other charges) grid on the transaction entry screens: which cells
/// may be edited, and Enter moving from one levy amount to the next and then out of the grid.
/// </summary>
public static class LevyGridEditorHelper
{
    private const string AmountHeader = "Amount";

    /// <summary>
    /// Cancels edits the line does not allow: a computed amount (percent of taxable plus GST), and
    /// the GST cells of a levy that carries no GST.
    /// </summary>
    public static void OnBeginningEdit(DataGridBeginningEditEventArgs e, IEnumerable<LevyType> levyTypes)
    {
        if (e.Row?.Item is not LevyLineViewModel line)
            return;

        var header = e.Column?.Header?.ToString() ?? string.Empty;
        if (header == AmountHeader && line.IsAmountReadOnly)
        {
            e.Cancel = true;
            return;
        }

        if (header is "GST%" or "GST Amt")
        {
            var type = levyTypes?.FirstOrDefault(t => t.Id == line.LevyTypeId)
                       ?? levyTypes?.FirstOrDefault(t => string.Equals(t.Code, line.LevyCode, StringComparison.OrdinalIgnoreCase));
            if (!(type?.GstApplicable ?? line.GstApplicable))
                e.Cancel = true;
        }
    }

    /// <summary>The whole value is selected when a cell opens, so typing replaces it.</summary>
    public static void OnPreparingCellForEdit(DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is TextBox textBox)
        {
            textBox.Focus();
            textBox.SelectAll();
        }
    }

    /// <summary>
    /// Enter commits the cell and moves to the next line's amount; from the last editable line it
    /// leaves the grid through <paramref name="focusNext"/>.
    /// </summary>
    public static void HandlePreviewKeyDown(DataGrid grid, KeyEventArgs e, Dispatcher dispatcher, Action focusNext)
    {
        if (e.Handled || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
            return;

        e.Handled = true;
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        grid.CommitEdit(DataGridEditingUnit.Row, true);

        var current = grid.CurrentItem != null ? grid.Items.IndexOf(grid.CurrentItem) : -1;
        var next = NextEditableIndex(grid, current + 1);
        if (next < 0)
        {
            dispatcher.BeginInvoke(focusNext, DispatcherPriority.Input);
            return;
        }

        FocusAmountCell(grid, next, dispatcher);
    }

    /// <summary>Moves into the first editable levy amount; false when the grid has none.</summary>
    public static bool FocusFirstAmount(DataGrid grid, Dispatcher dispatcher)
    {
        var index = NextEditableIndex(grid, 0);
        if (index < 0)
            return false;

        return FocusAmountCell(grid, index, dispatcher);
    }

    /// <summary>Cell-by-cell selection, so the current cell is the one shown as being edited.</summary>
    public static void ApplyEditingChrome(DataGrid grid)
    {
        grid.SelectionUnit = DataGridSelectionUnit.Cell;
        grid.SelectionMode = DataGridSelectionMode.Single;
    }

    private static int NextEditableIndex(DataGrid grid, int start)
    {
        for (var i = Math.Max(0, start); i < grid.Items.Count; i++)
        {
            if (grid.Items[i] is LevyLineViewModel line && !line.IsAmountReadOnly)
                return i;
        }

        return -1;
    }

    private static bool FocusAmountCell(DataGrid grid, int index, Dispatcher dispatcher)
    {
        var column = grid.Columns.FirstOrDefault(c => c.Header?.ToString() == AmountHeader && !c.IsReadOnly);
        if (column == null)
            return false;

        var item = grid.Items[index];
        grid.ScrollIntoView(item, column);
        grid.CurrentCell = new DataGridCellInfo(item, column);
        grid.Focus();
        // The edit opens once the row is realised after scrolling.
        dispatcher.BeginInvoke(new Action(() => grid.BeginEdit()), DispatcherPriority.Input);
        return true;
    }
}
