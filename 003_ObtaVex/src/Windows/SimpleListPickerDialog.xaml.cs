/*
 * Shows a modal list of strings and returns the chosen one: the OK button or a double-click
 * accepts the current item, sets DialogResult and closes the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace ObtaVex.Windows;

public partial class SimpleListPickerDialog : Window
{
    public string? SelectedValue { get; private set; }

    public SimpleListPickerDialog(string title, IEnumerable<string> items)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        ItemsList.ItemsSource = items;
        // Preselecting the first item lets OK accept at once; an empty list leaves nothing
        // selected.
        if (ItemsList.Items.Count > 0)
        {
            ItemsList.SelectedIndex = 0;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        AcceptSelection();
    }

    private void ItemsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        AcceptSelection();
    }

    private void AcceptSelection()
    {
        SelectedValue = ItemsList.SelectedItem as string;
        // A missing, non-string or blank item keeps the dialog open with no DialogResult set.
        if (string.IsNullOrWhiteSpace(SelectedValue))
        {
            return;
        }

        DialogResult = true;
        Close();
    }
}
