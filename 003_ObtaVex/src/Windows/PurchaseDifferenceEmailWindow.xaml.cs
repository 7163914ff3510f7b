/*
 * Shows a dialog that lists purchase difference recipients, with optional intro text that replaces
 * the default. It closes with a true result only when at least one listed recipient has Send
 * selected.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class PurchaseDifferenceEmailWindow : Window
{
    public PurchaseDifferenceEmailWindow(IReadOnlyList<PurchaseDifferenceRecipient> recipients, string? intro = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(intro)) IntroText.Text = intro;
        RecipientList.ItemsSource = recipients;
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Reads back the list given to the constructor. A null source, or one of another type,
        // becomes an empty list, which then fails the check below.
        var items = (RecipientList.ItemsSource as IEnumerable<PurchaseDifferenceRecipient>)?.ToList()
                    ?? new List<PurchaseDifferenceRecipient>();
        if (!System.Linq.Enumerable.Any(items, item => item.Send))
        {
            MessageBox.Show(
                "Choose at least one recipient.",
                "Email purchase difference",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult closes a window opened with ShowDialog and returns true to its
        // caller.
        DialogResult = true;
    }
}
