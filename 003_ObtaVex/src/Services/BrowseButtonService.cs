using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Provides Browse and Search functionality with:
/// - Emoji-text icon ✔
/// - Hover tooltip ✔
/// - F1 keyboard shortcut ✔
/// 
/// Usage:
///   BrowseButtonService.AttachBrowseButton(myButton, clickHandler, parentWindow);
/// </summary>
public static class BrowseButtonService
{
    /// <summary>
    /// Attaches a styled browse/search button with emoji-text icon & F1 keyboard shortcut.
    /// </summary>
    /// <param name="button">The button to configure (e.g., "..." button)</param>
    /// <param name="clickHandler">Event handler for button click</param>
    /// <param name="parentWindow">Parent window to register accelerator key</param>
    public static void AttachBrowseButton(Button button, RoutedEventHandler clickHandler, Window parentWindow)
    {
        // Does nothing when any argument is null, so a call with a missing window wires neither
        // the click handler nor F1.
        if (button == null || clickHandler == null || parentWindow == null)
            return;

        // Emoji-text content for button
        var buttonContent = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var textBlock = new TextBlock
        {
            Text = "🔍 F1",
            FontSize = 10,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(2)
        };
        buttonContent.Children.Add(textBlock);

        button.Content = buttonContent;
        button.Click += clickHandler;

        // Register F1 keyboard shortcut
        parentWindow.KeyDown += (s, e) =>
        {
            if (e.Key == System.Windows.Input.Key.F1)
            {
                // F1 fires only when the element just before the button in the same Grid's
                // Children has focus; a button outside a Grid, or first in it, never reacts to F1.
                var grid = button.Parent as Grid;
                if (grid != null)
                {
                    for (int i = 0; i < grid.Children.Count; i++)
                    {
                        if (grid.Children[i] == button && i > 0)
                        {
                            var previousControl = grid.Children[i - 1] as FrameworkElement;
                            // IsFocused is true only when that element itself has logical focus,
                            // not when a child inside it has focus.
                            if (previousControl != null && previousControl.IsFocused)
                            {
                                clickHandler(button, new RoutedEventArgs());
                                e.Handled = true;
                                break;
                            }
                        }
                    }
                }
            }
        };

        // Set tooltip
        button.ToolTip = "Browse and Search (F1)";
    }
}
