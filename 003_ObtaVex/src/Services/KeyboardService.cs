using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Services;

/// <summary>
/// Key tests and field-to-field keyboard navigation shared by the entry screens.
/// </summary>
public static class KeyboardService
{
    /// <summary>
    /// True when the event carries the key, also when WPF reports it as Key.System (F10, or any key
    /// pressed with Alt), where the real key is in SystemKey.
    /// </summary>
    public static bool IsKey(KeyEventArgs e, Key key)
        => e.Key == key || (e.Key == Key.System && e.SystemKey == key);

    /// <summary>
    /// Enter, Tab and Down move to the next field; Shift+Tab and Up to the previous one. Left and
    /// Right leave a text box only at the start or end of its text. Keys that the focused control
    /// needs itself (an open drop-down, a grid, Enter in a multi-line box) are left alone.
    /// </summary>
    public static void HandleNavigationKey(KeyEventArgs e, UIElement currentElement)
    {
        if (e.Handled || currentElement is null)
            return;

        if (currentElement is DataGrid || currentElement is ComboBox { IsDropDownOpen: true })
            return;

        var modifiers = Keyboard.Modifiers;
        FocusNavigationDirection? direction = null;
        switch (e.Key)
        {
            case Key.Enter when modifiers == ModifierKeys.None:
                if (currentElement is TextBox { AcceptsReturn: true })
                    return;
                direction = FocusNavigationDirection.Next;
                break;
            case Key.Tab when modifiers == ModifierKeys.None:
                direction = FocusNavigationDirection.Next;
                break;
            case Key.Tab when modifiers == ModifierKeys.Shift:
                direction = FocusNavigationDirection.Previous;
                break;
            case Key.Down when modifiers == ModifierKeys.None:
                if (currentElement is ComboBox or ListBox || currentElement is TextBox { AcceptsReturn: true })
                    return;
                direction = FocusNavigationDirection.Next;
                break;
            case Key.Up when modifiers == ModifierKeys.None:
                if (currentElement is ComboBox or ListBox || currentElement is TextBox { AcceptsReturn: true })
                    return;
                direction = FocusNavigationDirection.Previous;
                break;
            case Key.Left when modifiers == ModifierKeys.None:
                if (EditableText(currentElement) is { } left && (left.SelectionLength > 0 || left.CaretIndex > 0))
                    return;
                direction = FocusNavigationDirection.Previous;
                break;
            case Key.Right when modifiers == ModifierKeys.None:
                if (EditableText(currentElement) is { } right && (right.SelectionLength > 0 || right.CaretIndex < right.Text.Length))
                    return;
                direction = FocusNavigationDirection.Next;
                break;
        }

        if (direction is null)
            return;

        // The move starts from the control that has keyboard focus when it sits inside the given
        // element (the text part of an editable combo), else from the element itself.
        var source = Keyboard.FocusedElement is UIElement focused && (ReferenceEquals(focused, currentElement) || currentElement.IsKeyboardFocusWithin)
            ? focused
            : currentElement;
        if (source.MoveFocus(new TraversalRequest(direction.Value)))
            e.Handled = true;
    }

    /// <summary>Handles navigation keys at preview level for the element and everything inside it.</summary>
    public static void AttachNavigationHandler(UIElement element)
    {
        if (element is null)
            return;

        element.PreviewKeyDown += (_, e) => HandleNavigationKey(e, element);
    }

    /// <summary>The text box a caret test applies to: the box itself or an editable combo's text part.</summary>
    private static TextBox? EditableText(UIElement element) => element switch
    {
        TextBox textBox => textBox,
        ComboBox { IsEditable: true } combo => combo.Template?.FindName("PART_EditableTextBox", combo) as TextBox,
        _ => null
    };
}
