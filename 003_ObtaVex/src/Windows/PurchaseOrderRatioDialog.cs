/*
 * Builds a modal WPF window in code that asks for a sales cover ratio and returns it through an
 * out parameter. OK and Enter both run a local Confirm function, and only a positive number closes
 * the window. Cancelling or closing leaves accepted false, so the method returns false and ratio
 * still holds the resolved default.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Windows;

/// <summary>Asks for the sales cover ratio used when suggesting a purchase order.</summary>
public static class PurchaseOrderRatioDialog
{
    /// <summary>Prompts for sales cover ratio used for suggested qty (default 1.5).</summary>
    public static bool TryPrompt(Window? owner, decimal defaultRatio, out decimal ratio)
    {
        // A non-positive default becomes 1.5, and ratio already holds this value if the user
        // cancels; for example, defaultRatio 0 gives 1.5.
        ratio = defaultRatio > 0 ? defaultRatio : 1.5m;
        // Confirm captures chosen and accepted, and they are written only after validation passes.
        var chosen = ratio;
        var accepted = false;
        var dialog = new Window
        {
            Title = "Suggest Purchase Order",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner = owner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        var root = new DockPanel { Margin = new Thickness(16) };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        DockPanel.SetDock(buttons, Dock.Bottom);
        var okButton = new Button { Content = "OK", Width = 88, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        var cancelButton = new Button { Content = "Cancel", Width = 88, Height = 28, IsCancel = true };
        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        root.Children.Add(buttons);

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "Order qty = Sales × Ratio − Closing stock.\nEnter the sales cover ratio (default 1.5).",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var row = new DockPanel { LastChildFill = true };
        var label = new TextBlock
        {
            Text = "Ratio:",
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        DockPanel.SetDock(label, Dock.Left);
        row.Children.Add(label);
        // Shows the default with up to two decimals in invariant format; for example, 1.5 shows as
        // "1.5" and 2 as "2".
        var box = new TextBox
        {
            Text = ratio.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            Height = 26,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            Padding = new Thickness(6, 2, 6, 2)
        };
        row.Children.Add(box);
        body.Children.Add(row);

        var error = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.Firebrick,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };
        body.Children.Add(error);
        root.Children.Add(body);
        dialog.Content = root;

        void Confirm()
        {
            // Parses with the invariant culture without thousands separators first, so "1.5" reads
            // as 1.5 in any locale. If that fails, it falls back to the current culture with
            // separators, such as "1,5" where comma is the decimal mark. A failure shows the red
            // message and returns focus to the box.
            if (!decimal.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var val)
                && !decimal.TryParse(box.Text.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out val))
            {
                error.Text = "Enter a numeric ratio.";
                error.Visibility = Visibility.Visible;
                box.Focus();
                return;
            }
            // Zero and negative ratios are rejected with their own message.
            if (val <= 0)
            {
                error.Text = "Ratio must be greater than zero.";
                error.Visibility = Visibility.Visible;
                box.Focus();
                return;
            }
            chosen = val;
            accepted = true;
            // Setting DialogResult closes the modal window and lets ShowDialog return.
            dialog.DialogResult = true;
        }

        okButton.Click += (_, _) => Confirm();
        // Pressing Enter in the box runs the same validation as the OK button.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            e.Handled = true;
            Confirm();
        };
        // Focusing the box and selecting its text on load means typing replaces the default
        // straight away.
        dialog.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        dialog.ShowDialog();
        // The result depends on the accepted flag, which only a successful Confirm sets, rather
        // than on ShowDialog's return value.
        if (!accepted) return false;
        ratio = chosen;
        return true;
    }
}
