/*
 * Builds in code a modal that takes one purchase indent: a bold product caption, a supplier combo,
 * quantity and note boxes, and Save and Cancel buttons on a two-column grid. Save checks the
 * supplier and quantity, disables itself, then awaits the caller's SaveRequested and sets
 * DialogResult to true only when that finishes without throwing. On an exception the message is
 * shown, Save is enabled again and the dialog stays open. Cancel closes the dialog without calling
 * SaveRequested.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;

namespace ObtaVex.Windows;

/// <summary>
/// A small modal built in code that takes a purchase indent for one product: the supplier, the
/// quantity and a note. The caller does the saving through SaveRequested; the dialog closes only
/// after that save has finished.
/// </summary>
public class PurchaseIndentDialog : Window
{
    private readonly ComboBox _supplierCombo;
    private readonly TextBox _qtyText;
    private readonly TextBox _noteText;

    /// <summary>Saves the indent for the chosen supplier id, quantity and note.</summary>
    public Func<int, decimal, string, Task>? SaveRequested { get; set; }

    /// <summary>
    /// The supplier list is bound as the combo's items, with Name shown and Id as the selected
    /// value that SaveAsync reads.
    /// </summary>
    public PurchaseIndentDialog(string itemName, string? pack, List<Party> suppliers)
    {
        Title = "Purchase Indent";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var grid = new Grid { Margin = new Thickness(12) };
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Five auto-height rows hold the product caption, supplier, quantity, note and buttons, in
        // that order.
        for (var i = 0; i < 5; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var product = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(pack) ? itemName : $"{itemName} ({pack})",
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetColumnSpan(product, 2);
        grid.Children.Add(product);

        _supplierCombo = new ComboBox
        {
            ItemsSource = suppliers,
            DisplayMemberPath = nameof(Party.Name),
            SelectedValuePath = nameof(Party.Id),
            SelectedIndex = suppliers.Count == 1 ? 0 : -1,
            Margin = new Thickness(0, 2, 0, 2)
        };
        AddRow(grid, 1, "Supplier", _supplierCombo);

        _qtyText = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
        AddRow(grid, 2, "Qty", _qtyText);

        _noteText = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
        AddRow(grid, 3, "Note", _noteText);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        var saveButton = new Button { Content = "Save", Width = 70, Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
        // IsDefault lets Enter press Save, and IsCancel lets Escape close the modal with a false
        // result.
        var cancelButton = new Button { Content = "Cancel", Width = 70, IsCancel = true };
        saveButton.Click += async (_, _) => await SaveAsync(saveButton);
        buttons.Children.Add(saveButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 4);
        Grid.SetColumnSpan(buttons, 2);
        grid.Children.Add(buttons);

        Content = grid;
        // Focus starts on quantity when a supplier is already chosen, otherwise on the supplier
        // combo.
        Loaded += (_, _) =>
        {
            if (_supplierCombo.SelectedIndex >= 0)
                _qtyText.Focus();
            else
                _supplierCombo.Focus();
        };
    }

    private static void AddRow(Grid grid, int row, string label, FrameworkElement field)
    {
        var caption = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2) };
        Grid.SetRow(caption, row);
        grid.Children.Add(caption);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        grid.Children.Add(field);
    }

    private async Task SaveAsync(Button saveButton)
    {
        if (_supplierCombo.SelectedValue is not int supplierId || supplierId <= 0)
        {
            MessageBox.Show("Select a supplier.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            _supplierCombo.Focus();
            return;
        }

        // The quantity is parsed in the current culture with thousands separators allowed, so
        // 1,250.5 reads as 1250.5 in an English culture; zero, negative or unparsable text is
        // refused.
        if (!decimal.TryParse(_qtyText.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var qty) || qty <= 0)
        {
            MessageBox.Show("Enter a quantity greater than zero.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            _qtyText.Focus();
            return;
        }

        // The button stays disabled while the save runs, so a second click cannot save twice.
        saveButton.IsEnabled = false;
        try
        {
            // With no SaveRequested handler the dialog still closes with a true result, having
            // saved nothing.
            if (SaveRequested != null)
                await SaveRequested(supplierId, qty, _noteText.Text.Trim());
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            // Save is re-enabled only here; on success the window closes instead.
            saveButton.IsEnabled = true;
        }
    }
}
