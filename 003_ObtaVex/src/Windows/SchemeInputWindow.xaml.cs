/*
 * Provides a small modal prompt, built entirely in code, that asks for a purchase scheme typed as
 * sale+free. OK or Enter passes the text to SalesSchemeApplicationService.TryParseSchemeInput.
 * Only a successful parse stores both quantities, sets Confirmed and closes the window. Callers
 * should read SchemeSaleQty and SchemeFreeQty only when Confirmed is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public class SchemeInputWindow : Window
{
    public decimal SchemeSaleQty { get; private set; }
    public decimal SchemeFreeQty { get; private set; }
    /// <summary>
    /// Stays false when the window is closed by Cancel, Escape or the title bar, since only
    /// TryConfirm sets it to true.
    /// </summary>
    public bool Confirmed { get; private set; }

    public SchemeInputWindow(string? prompt = null)
    {
        Title = "Enter Scheme";
        Width = 320;
        Height = 160;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var grid = new Grid { Margin = new Thickness(12) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // A null prompt falls back to the default text; an empty string is shown as given.
        var label = new TextBlock
        {
            Text = prompt ?? "No purchase scheme found. Enter scheme (e.g. 10+1):",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(label, 0);
        grid.Children.Add(label);

        var input = new TextBox { Height = 24, FontSize = 12 };
        Grid.SetRow(input, 1);
        grid.Children.Add(input);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var okButton = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        var cancelButton = new Button { Content = "Cancel", Width = 70, IsCancel = true };

        okButton.Click += (_, _) => TryConfirm(input.Text);
        cancelButton.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };

        buttons.Children.Add(okButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 2);
        grid.Children.Add(buttons);

        Content = grid;

        // Focuses the box and selects its text once loaded, so typing replaces any existing text.
        Loaded += (_, _) =>
        {
            input.Focus();
            input.SelectAll();
        };

        input.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the box is marked handled and confirms from here, so the key goes no
                // further up the tree.
                e.Handled = true;
                TryConfirm(input.Text);
            }
        };
    }

    private void TryConfirm(string? text)
    {
        // On invalid input the warning is owned by this window and the dialog stays open for
        // another try.
        if (!SalesSchemeApplicationService.TryParseSchemeInput(text, out var sale, out var free))
        {
            MessageBox.Show(this, "Enter scheme as sale+free (e.g. 10+1).", "Invalid Scheme",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SchemeSaleQty = sale;
        SchemeFreeQty = free;
        Confirmed = true;
        Close();
    }
}
