/*
 * Builds a numbered pick menu on a Popup at the mouse point, one row per item with an optional
 * hint on the right, and runs the chosen item's action. Show builds the visual tree, opens the
 * popup, focuses the first row, then wires Enter, Escape, digit keys, double-click and left-click
 * to two local functions: Choose closes the menu and then runs an action, and Close hides the
 * popup and queues a focus restore. The element focused before opening is captured first and is
 * refocused on Close, or from the Closed handler when nothing holds focus afterward.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ObtaVex.Services;

/// <summary>
/// Transaction counter / edit menu on a <see cref="Popup"/> (not <c>ContextMenu</c>).
/// </summary>
public static class TransactionEntryPopupMenu
{
    public static void Show(
        FrameworkElement placementTarget,
        IReadOnlyList<(string Primary, string Hint, Action Run)> items,
        string? title = null)
    {
        // An empty list opens nothing and leaves focus untouched.
        if (items.Count == 0)
            return;

        // Read before the popup takes focus, so this is the element the menu was opened from.
        var restoreFocus = Keyboard.FocusedElement;

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(44, 95, 138)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(0),
            Effect = new DropShadowEffect
            {
                BlurRadius = 12,
                ShadowDepth = 3,
                Opacity = 0.28,
                Color = Colors.Black,
            },
        };

        var stack = new StackPanel { MinWidth = 260 };
        if (!string.IsNullOrWhiteSpace(title))
        {
            stack.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(44, 95, 138)),
                Padding = new Thickness(12, 8, 12, 8),
                Child = new TextBlock
                {
                    Text = title,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 12,
                },
            });
        }

        var list = new ListBox
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Padding = new Thickness(4),
            Focusable = true,
        };

        // Declared early so Close can capture it; it is assigned below before any handler that
        // calls Close is attached.
        Popup popup = null!;
        void Close()
        {
            popup.IsOpen = false;
            if (restoreFocus != null)
                placementTarget.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    () =>
                    {
                        Keyboard.Focus(restoreFocus);
                        (restoreFocus as UIElement)?.Focus();
                    });
        }

        // An out-of-range index, such as -1 when nothing is selected, is ignored.
        void Choose(int index)
        {
            if (index < 0 || index >= items.Count)
                return;
            var run = items[index].Run;
            Close();
            // Posted at the same Input priority as Close's focus restore and queued after it, so
            // the action runs once the popup is shut and focus is back on the original element.
            placementTarget.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                run);
        }

        // Each row is labelled from 1 while its Tag keeps the zero-based index that mouse clicks
        // pass to Choose.
        for (var i = 0; i < items.Count; i++)
        {
            var (primary, hint, _) = items[i];

            var row = new DockPanel { Margin = new Thickness(4, 2, 4, 2) };
            if (!string.IsNullOrWhiteSpace(hint))
            {
                var hintBlock = new TextBlock
                {
                    Text = hint,
                    Foreground = new SolidColorBrush(Color.FromRgb(107, 124, 143)),
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0),
                };
                // The hint is added before the body because DockPanel fills its remaining space
                // with the last child, so the body takes the width left of the hint.
                DockPanel.SetDock(hintBlock, Dock.Right);
                row.Children.Add(hintBlock);
            }

            var body = new TextBlock
            {
                Text = $"{i + 1}.  {primary}",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 42, 56)),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 6, 4, 6),
            };
            row.Children.Add(body);

            list.Items.Add(new ListBoxItem
            {
                Content = row,
                Tag = i,
                Padding = new Thickness(4, 2, 4, 2),
                Margin = new Thickness(2),
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
            });
        }

        stack.Children.Add(list);
        stack.Children.Add(new TextBlock
        {
            Text = "↑↓ navigate · Enter select · Esc cancel · 1–9 quick pick",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(107, 124, 143)),
            Margin = new Thickness(12, 0, 12, 8),
        });

        border.Child = stack;

        popup = new Popup
        {
            Child = border,
            PlacementTarget = placementTarget,
            Placement = PlacementMode.MousePoint,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            IsOpen = true,
        };

        // Putting focus on the first row's container lets arrow keys and Enter work at once
        // without a click.
        list.SelectedIndex = 0;
        list.Focus();
        if (list.SelectedItem is ListBoxItem firstItem)
            firstItem.Focus();

        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                Choose(list.SelectedIndex);
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
                return;
            }

            // Top-row and keypad digits both map to a zero-based index, so pressing 3 gives 2 and
            // picks the third item; a digit beyond the item count is left unhandled.
            if (e.Key is >= Key.D1 and <= Key.D9 or >= Key.NumPad1 and <= Key.NumPad9)
            {
                var digit = e.Key is >= Key.D1 and <= Key.D9
                    ? (int)e.Key - (int)Key.D1
                    : (int)e.Key - (int)Key.NumPad1;
                if (digit < items.Count)
                {
                    e.Handled = true;
                    Choose(digit);
                }
            }
        };

        list.MouseDoubleClick += (_, _) => Choose(list.SelectedIndex);

        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // ContainerFromElement walks up from the clicked element to its row; a click on list
            // padding finds no row and chooses nothing.
            if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject)
                    is ListBoxItem item && item.Tag is int index)
            {
                e.Handled = true;
                Choose(index);
            }
        };

        // StaysOpen is false, so a click outside closes the popup without calling Close; this
        // restores focus then, but only if nothing else has taken it.
        popup.Closed += (_, _) =>
        {
            if (restoreFocus != null && Keyboard.FocusedElement == null)
                placementTarget.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    () =>
                    {
                        Keyboard.Focus(restoreFocus);
                        (restoreFocus as UIElement)?.Focus();
                    });
        };
    }
}
