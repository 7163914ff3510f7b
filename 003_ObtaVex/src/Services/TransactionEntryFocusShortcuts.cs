using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Keyboard focus moves shared by the transaction entry screens: Alt+letter jumps to a header
/// field, Alt+1 … Alt+9 to an item row, Enter advances through the visible header fields, and the
/// last item row is remembered when focus leaves the grid.
/// </summary>
public static class TransactionEntryFocusShortcuts
{
    /// <summary>True when <paramref name="focused"/> is the container itself or lies inside it.</summary>
    public static bool IsFocusWithin(DependencyObject? focused, DependencyObject? container)
    {
        if (focused == null || container == null)
            return false;

        for (var current = focused; current != null; current = GetParent(current))
        {
            if (ReferenceEquals(current, container))
                return true;
        }

        return false;
    }

    /// <summary>Moves keyboard focus to the element, or to the text part of an editable combo.</summary>
    public static void FocusTarget(UIElement? target)
    {
        if (target == null || !target.IsVisible || !target.IsEnabled)
            return;

        if (target is ComboBox { IsEditable: true } combo
            && combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox editor)
        {
            editor.Focus();
            Keyboard.Focus(editor);
            editor.SelectAll();
            return;
        }

        target.Focus();
        Keyboard.Focus(target);
        if (target is TextBox textBox)
            textBox.SelectAll();
    }

    /// <summary>
    /// Focuses the visible header field after <paramref name="field"/>; from the last field (or a
    /// field not in the list) <paramref name="onAdvanceFromLast"/> runs instead.
    /// </summary>
    public static void AdvanceFromField(UIElement field, Func<UIElement[]> getVisibleFields, Action? onAdvanceFromLast = null)
    {
        var fields = getVisibleFields();
        var index = Array.IndexOf(fields, field);
        if (index >= 0 && index < fields.Length - 1)
        {
            FocusTarget(fields[index + 1]);
            return;
        }

        onAdvanceFromLast?.Invoke();
    }

    /// <summary>Stores the grid's current row index when it has one, so it can be restored later.</summary>
    public static void RememberItemRow(DataGrid grid, ref int lastRowIndex)
    {
        var index = CurrentRowIndex(grid);
        if (index >= 0)
            lastRowIndex = index;
    }

    /// <summary>
    /// The grid's current row, else the remembered row, else <paramref name="fallbackIndex"/>;
    /// -1 when none of them is set.
    /// </summary>
    public static int ResolveItemRowIndex(DataGrid grid, int lastRowIndex = -1, int fallbackIndex = -1)
    {
        var index = CurrentRowIndex(grid);
        if (index >= 0)
            return index;
        return lastRowIndex >= 0 ? lastRowIndex : fallbackIndex;
    }

    /// <summary>
    /// Alt+1 … Alt+9 focuses item row 1 … 9 through <paramref name="focusRow"/> (zero-based);
    /// a digit beyond the row count is ignored.
    /// </summary>
    public static bool TryFocusItemRowByAltDigit(KeyEventArgs e, int rowCount, Action<int> focusRow)
    {
        if (Keyboard.Modifiers != ModifierKeys.Alt)
            return false;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        int digit = key switch
        {
            >= Key.D1 and <= Key.D9 => key - Key.D1 + 1,
            >= Key.NumPad1 and <= Key.NumPad9 => key - Key.NumPad1 + 1,
            _ => 0
        };
        if (digit == 0 || digit > rowCount)
            return false;

        e.Handled = true;
        focusRow(digit - 1);
        return true;
    }

    /// <summary>Alt+letter focuses the field registered for that letter, when it can take focus.</summary>
    public static bool TryHandleAltFocus(KeyEventArgs e, IReadOnlyDictionary<Key, UIElement> shortcuts)
    {
        if (Keyboard.Modifiers != ModifierKeys.Alt)
            return false;

        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (!shortcuts.TryGetValue(key, out var target) || !target.IsVisible || !target.IsEnabled)
            return false;

        e.Handled = true;
        FocusTarget(target);
        return true;
    }

    private static int CurrentRowIndex(DataGrid grid)
    {
        if (grid.CurrentItem != null)
        {
            var index = grid.Items.IndexOf(grid.CurrentItem);
            if (index >= 0)
                return index;
        }

        return grid.SelectedIndex;
    }

    private static DependencyObject? GetParent(DependencyObject current)
    {
        if (current is Visual or System.Windows.Media.Media3D.Visual3D)
            return VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
        return LogicalTreeHelper.GetParent(current);
    }
}
