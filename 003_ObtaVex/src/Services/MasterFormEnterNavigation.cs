using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Services;

/// <summary>
/// Enter moves to the next field on the master edit screens, as Tab does.
/// </summary>
public static class MasterFormEnterNavigation
{
    /// <summary>
    /// Handles Enter at preview level for every field inside the screen. Buttons, grids, open
    /// drop-downs and multi-line text keep their own use of Enter.
    /// </summary>
    public static void Attach(FrameworkElement root)
    {
        if (root is null)
            return;

        root.PreviewKeyDown += (_, e) =>
        {
            if (e.Handled || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
                return;
            if (e.OriginalSource is not UIElement source || source is ButtonBase)
                return;
            if (source is TextBox { AcceptsReturn: true })
                return;

            // A field inside a grid or an open drop-down belongs to that control.
            for (DependencyObject? current = source; current != null && !ReferenceEquals(current, root);
                 current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
            {
                if (current is DataGrid || current is ComboBox { IsDropDownOpen: true } || current is DatePicker { IsDropDownOpen: true })
                    return;
            }

            if (source.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)))
                e.Handled = true;
        };
    }
}
