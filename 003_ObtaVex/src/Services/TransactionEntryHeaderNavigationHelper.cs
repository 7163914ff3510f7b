using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Header field order and Enter / Up arrow movement of the transaction entry screens. The order
/// comes from the screen's field settings (visible, tab-stop fields by TabOrder) mapped to the
/// screen's controls by key.
/// </summary>
public static class TransactionEntryHeaderNavigationHelper
{
    /// <summary>
    /// Field filter for <see cref="GetOrderedHeaderTabFields"/>: the series field takes part only
    /// when it offers a choice of more than one series; every other field is accepted.
    /// </summary>
    public static bool AcceptMultiSeriesOnly(string key, FrameworkElement element) =>
        !string.Equals(key, "Series", StringComparison.OrdinalIgnoreCase)
        || element is not ItemsControl items
        || items.Items.Count > 1;

    /// <summary>
    /// The visible, enabled header controls in tab order. A control mapped under several keys is
    /// listed once, at its first position.
    /// </summary>
    public static UIElement[] GetOrderedHeaderTabFields(
        IReadOnlyDictionary<string, FrameworkElement> fieldMap,
        IReadOnlyList<EntryFieldSetting> settings,
        Func<string, FrameworkElement, bool>? accept = null)
    {
        var fields = new List<UIElement>();
        foreach (var setting in settings.Where(s => s.IsVisible && s.TabStop).OrderBy(s => s.TabOrder))
        {
            if (!fieldMap.TryGetValue(setting.Key, out var element))
                continue;
            if (!element.IsVisible || !element.IsEnabled || fields.Contains(element))
                continue;
            if (accept != null && !accept(setting.Key, element))
                continue;
            fields.Add(element);
        }

        return fields.ToArray();
    }

    public static void FocusFirstVisibleField(Func<UIElement[]> getVisibleFields)
    {
        var first = getVisibleFields().FirstOrDefault();
        if (first != null)
            TransactionEntryFocusShortcuts.FocusTarget(first);
    }

    /// <summary>Up arrow leaves a text field only with the caret at the start and nothing selected.</summary>
    public static bool CanMoveBackward(object sender)
    {
        if (sender is TextBox textBox)
            return textBox.SelectionStart == 0 && textBox.SelectionLength == 0;
        if (sender is ComboBox combo)
        {
            if (combo.IsDropDownOpen)
                return false;
            if (combo.IsEditable && combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox editor)
                return editor.SelectionStart == 0 && editor.SelectionLength == 0;
        }

        return true;
    }

    /// <summary>
    /// Enter moves to the next header field (from the last one, <paramref name="onAdvanceFromLast"/>
    /// runs); Up arrow moves back. A control with an action in <paramref name="helpActions"/> runs
    /// that action on Enter instead when it is a button or a combo with nothing selected.
    /// </summary>
    public static void WireHeaderFieldsFromMap(
        IReadOnlyDictionary<string, FrameworkElement> fieldMap,
        Func<UIElement[]> getVisibleFields,
        IReadOnlyDictionary<FrameworkElement, Action>? helpActions,
        Action? onAdvanceFromLast)
    {
        foreach (var element in fieldMap.Values.Distinct())
        {
            element.PreviewKeyDown += (_, e) =>
            {
                if (e.Handled || Keyboard.Modifiers != ModifierKeys.None)
                    return;

                if (e.Key == Key.Enter)
                {
                    if (element is ComboBox { IsDropDownOpen: true })
                        return;

                    e.Handled = true;
                    if (helpActions != null
                        && helpActions.TryGetValue(element, out var action)
                        && element is ButtonBase or ComboBox { SelectedItem: null })
                    {
                        action();
                        return;
                    }

                    TransactionEntryFocusShortcuts.AdvanceFromField(element, getVisibleFields, onAdvanceFromLast);
                    return;
                }

                if (e.Key == Key.Up && CanMoveBackward(element))
                {
                    var fields = getVisibleFields();
                    var index = Array.IndexOf(fields, element);
                    if (index > 0)
                    {
                        e.Handled = true;
                        TransactionEntryFocusShortcuts.FocusTarget(fields[index - 1]);
                    }
                }
            };
        }
    }
}
