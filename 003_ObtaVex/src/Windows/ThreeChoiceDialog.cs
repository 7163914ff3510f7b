/*
 * Builds and shows a modal WPF window offering three labeled buttons and returns which one the
 * user picked. Show picks an owner window and lays out a key hint, the prompt and three styled
 * buttons. It routes both clicks and key presses into one local Select function, then blocks in
 * ShowDialog and returns the captured choice. CreateChoiceButton gives each button its normal,
 * hover and focus colors and a rounded template from CreateRoundedButtonTemplate.
 */
namespace ObtaVex.Windows;

using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public static class ThreeChoiceDialog
{
    /// <summary>
    /// The order Primary, Secondary, Cancel must match the buttons array in Show, because Enter
    /// casts the focused button's index straight to a Choice.
    /// </summary>
    public enum Choice { Primary, Secondary, Cancel }

    public static Choice Show(
        Window owner, string title, string prompt,
        string primaryLabel, string secondaryLabel,
        string cancelLabel = "Cancel")
    {
        // Starts as Cancel, so closing the window from its title bar, without any button, returns
        // Cancel.
        Choice chosen = Choice.Cancel;
        // When no suitable owner is found this is null, and the dialog then centers on the screen
        // and gets no Owner.
        var safeOwner = ResolveSafeOwner(owner);
        var dialog = new Window
        {
            Title = title,
            Width = 460,
            Height = 340,
            WindowStartupLocation = safeOwner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.FromRgb(245, 247, 250))
        };
        if (safeOwner != null)
        {
            dialog.Owner = safeOwner;
        }
        var panel = new DockPanel { Margin = new Thickness(20) };

        var hint = new TextBlock
        {
            Text = "↑↓ move · Enter select · Esc cancel",
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(96, 125, 139)),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(hint, Dock.Bottom);
        panel.Children.Add(hint);

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = prompt, TextWrapping = TextWrapping.Wrap, FontSize = 14,
            Margin = new Thickness(0, 0, 0, 16),
            Foreground = new SolidColorBrush(Color.FromRgb(55, 71, 79))
        });

        var primary = CreateChoiceButton(primaryLabel,
            Color.FromRgb(46, 125, 50), Color.FromRgb(27, 94, 32));
        var secondary = CreateChoiceButton(secondaryLabel,
            Color.FromRgb(21, 101, 192), Color.FromRgb(13, 71, 161));
        var cancel = CreateChoiceButton(cancelLabel,
            Color.FromRgb(120, 144, 156), Color.FromRgb(84, 110, 122));

        body.Children.Add(primary);
        body.Children.Add(secondary);
        body.Children.Add(cancel);
        panel.Children.Add(body);

        // Stores the choice for Show to return, sets DialogResult to true for Primary or Secondary
        // and false for Cancel, then closes the window.
        void Select(Choice choice)
        {
            chosen = choice;
            dialog.DialogResult = choice != Choice.Cancel;
            dialog.Close();
        }

        primary.Click += (_, _) => Select(Choice.Primary);
        secondary.Click += (_, _) => Select(Choice.Secondary);
        cancel.Click += (_, _) => Select(Choice.Cancel);

        // Same order as the Choice enum, so an index into this array doubles as a Choice value.
        var buttons = new[] { primary, secondary, cancel };
        int index = 0;
        void FocusIndex(int next)
        {
            // Wraps in both directions for three buttons: next = -1 gives (-1 % 3 + 3) % 3 = 2, so
            // moving up from Primary lands on Cancel, and next = 3 gives 0.
            index = (next % buttons.Length + buttons.Length) % buttons.Length;
            // Taking keyboard focus fires the button's GotKeyboardFocus handler, which applies the
            // darker fill and amber border.
            buttons[index].Focus();
            Keyboard.Focus(buttons[index]);
        }

        // Handled at window level in the preview phase, so these keys reach this handler before
        // any button. Marking them handled stops WPF's own Tab navigation from moving focus apart
        // from index.
        dialog.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            { Select(Choice.Cancel); e.Handled = true; return; }
            // Only a bare Tab moves forward and only Shift+Tab moves back; Tab with any other
            // modifier falls through unhandled.
            if (e.Key == Key.Down || e.Key == Key.Right || (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None))
            { FocusIndex(index + 1); e.Handled = true; return; }
            if (e.Key == Key.Up || e.Key == Key.Left || (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.Shift))
            { FocusIndex(index - 1); e.Handled = true; return; }
            if (e.Key == Key.Enter)
            { Select((Choice)index); e.Handled = true; }
        };

        dialog.Content = panel;
        // Defer keyboard-focus until after first layout pass.
        dialog.Loaded += (_, _) => FocusIndex(0);
        // Blocks until Select or the window's close button ends the dialog, after which chosen
        // holds the result.
        dialog.ShowDialog();
        return chosen;
    }

    /// <summary>
    /// The fill color is the resting background, and the pressed color is used while the button is
    /// hovered or has keyboard focus. Hover handlers leave a keyboard-focused button alone, so
    /// moving the mouse away does not erase the focus highlight.
    /// </summary>
    private static Button CreateChoiceButton(string label, Color fill, Color pressed)
    {
        var brush = new SolidColorBrush(fill);
        var pressedBrush = new SolidColorBrush(pressed);
        var btn = new Button
        {
            Content = label,
            Height = 48,
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = brush,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            FocusVisualStyle = null
        };
        // The template binds Background, BorderBrush and BorderThickness to the button, so the
        // values the handlers below set are what gets drawn.
        btn.Template = CreateRoundedButtonTemplate();
        btn.GotKeyboardFocus += (_, _) =>
        {
            btn.Background = pressedBrush;
            btn.BorderThickness = new Thickness(3);
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 193, 7));
        };
        btn.LostKeyboardFocus += (_, _) =>
        {
            btn.Background = brush;
            btn.BorderThickness = new Thickness(0);
            btn.BorderBrush = Brushes.Transparent;
        };
        btn.MouseEnter += (_, _) => { if (!btn.IsKeyboardFocused) btn.Background = pressedBrush; };
        btn.MouseLeave += (_, _) => { if (!btn.IsKeyboardFocused) btn.Background = brush; };
        return btn;
    }

    /// <summary>
    /// Returns a new template for each call: a Border with a 10-pixel corner radius and inner
    /// padding, bound to the button's own brushes and border width, holding a centered
    /// ContentPresenter that shows the label.
    /// </summary>
    private static ControlTemplate CreateRoundedButtonTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var borderFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        borderFactory.SetBinding(System.Windows.Controls.Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        borderFactory.SetBinding(System.Windows.Controls.Border.BorderBrushProperty,
            new System.Windows.Data.Binding("BorderBrush") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        borderFactory.SetBinding(System.Windows.Controls.Border.BorderThicknessProperty,
            new System.Windows.Data.Binding("BorderThickness") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        borderFactory.SetValue(System.Windows.Controls.Border.CornerRadiusProperty, new CornerRadius(10));
        borderFactory.SetValue(System.Windows.Controls.Border.PaddingProperty, new Thickness(16, 10, 16, 10));
        var contentFactory = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        contentFactory.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentFactory.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(contentFactory);
        template.VisualTree = borderFactory;
        return template;
    }

    /// <summary>
    /// Returns the supplied owner when it is loaded and visible; otherwise
    /// falls back to the active window, then the main window, or null.
    /// </summary>
    private static Window? ResolveSafeOwner(Window? owner)
    {
        if (owner != null && owner.IsLoaded && owner.IsVisible)
        {
            return owner;
        }

        // Looks first for the active application window and then for the main window. If there is
        // no current Application, both lookups yield null.
        return System.Windows.Application.Current?
            .Windows.OfType<Window>()
            .FirstOrDefault(w => w.IsActive)
            ?? System.Windows.Application.Current?.MainWindow;
    }
}
