using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObtaVex.Services;

/// <summary>
/// Puts the keyboard in the first field of a master or voucher edit screen when it opens or is
/// brought forward.
/// </summary>
public static class MasterEntryFocusHelper
{
    /// <summary>
    /// Focuses <paramref name="preferred"/> when it can take focus, else the first enabled input
    /// field inside <paramref name="root"/>. Without a preferred field, focus already inside the
    /// screen is left where it is. A screen not yet loaded is focused once it loads.
    /// </summary>
    public static void FocusInitial(FrameworkElement root, Control? preferred = null)
    {
        if (root is null)
            return;

        if (!root.IsLoaded)
        {
            void OnLoaded(object sender, RoutedEventArgs e)
            {
                root.Loaded -= OnLoaded;
                FocusInitial(root, preferred);
            }

            root.Loaded += OnLoaded;
            return;
        }

        // Deferred to Input priority so layout has run and the field is visible before it is
        // focused.
        root.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (preferred == null && root.IsKeyboardFocusWithin && !ReferenceEquals(Keyboard.FocusedElement, root))
                return;

            var target = preferred != null && CanFocus(preferred) ? preferred : FirstInput(root);
            if (target == null)
                return;

            target.Focus();
            Keyboard.Focus(target);
        }));
    }

    private static bool CanFocus(UIElement element)
        => element.IsEnabled && element.IsVisible && element.Focusable
           && element is not System.Windows.Controls.Primitives.TextBoxBase { IsReadOnly: true };

    /// <summary>Depth-first search for the first text box, combo box, date picker or check box.</summary>
    private static Control? FirstInput(DependencyObject parent)
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBox or ComboBox or DatePicker or CheckBox && child is Control control && CanFocus(control))
                return control;

            // The text part of a combo or date picker is reached through the control itself.
            if (child is ComboBox or DatePicker)
                continue;

            var found = FirstInput(child);
            if (found != null)
                return found;
        }

        return null;
    }
}
