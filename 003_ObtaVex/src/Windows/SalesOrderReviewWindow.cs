/*
 * Modal WPF checklist built in code from a SalesOrderReviewSnapshot: one checkbox confirms the
 * party, and one per order line shows its product, quantities, batch, expiry, rate, GST and
 * amount. The approve button sets DialogResult to true only when every box is ticked. Otherwise it
 * writes a message into the status text and stays open. Nothing is saved here, and the caller acts
 * on the dialog result.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public sealed class SalesOrderReviewWindow : Window
{
    private readonly CheckBox _partyChecked = new() { Content = "I verified the correct customer and original request", Margin = new Thickness(0, 10, 0, 12) };
    /// <summary>
    /// Kept so that the click handler can test each line's box.
    /// </summary>
    private readonly List<CheckBox> _lineChecks = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Foreground = System.Windows.Media.Brushes.DarkRed, Margin = new Thickness(0, 10, 0, 5) };

    public SalesOrderReviewWindow(SalesOrderReviewSnapshot snapshot)
    {
        Title = $"Review Sales Order {snapshot.OrderNo}";
        Width = 900; Height = 700; MinWidth = 700; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = $"Order: {snapshot.OrderNo} · Source: {snapshot.Source} · Party: {snapshot.PartyName}", FontSize = 17, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(snapshot.ExternalRef))
        {
            panel.Children.Add(new TextBlock { Text = $"ExternalRef: {snapshot.ExternalRef}\nFor WhatsApp, compare this reference and all lines against the original ORDER: message in ServiceHost → Order Intake → review inbox.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        }
        panel.Children.Add(new TextBlock { Text = "Read the customer's original order. Check identity, medicine/strength, pack, quantity, batch/expiry, rate and tax. Selecting every checkbox is an explicit staff approval; it does not create a bill.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8), Foreground = System.Windows.Media.Brushes.DarkSlateGray });
        panel.Children.Add(_partyChecked);
        if (!string.IsNullOrWhiteSpace(snapshot.Remarks))
        {
            panel.Children.Add(new TextBlock { Text = $"Remarks: {snapshot.Remarks}", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
        }
        // Pairs each line with its zero-based index, and shows numbering from 1.
        foreach (var (x, i) in snapshot.Lines.Select((x, i) => (x, i)))
        {
            var cb = new CheckBox { Content = $"Line {i + 1}: {x.ProductName} [{x.Pack}]\n" +
                $"Qty {x.Qty:0.###} + Free {x.FreeQty:0.###}; " +
                $"Batch {x.BatchNo}; Expiry {x.ExpiryDate:MM/yyyy}; " +
                $"Rate ₹{x.Rate:0.00}; GST {x.GstRate:0.##}%; Amount ₹{x.Amount:0.00}",
                Margin = new Thickness(0, 6, 0, 6), Padding = new Thickness(5), FontSize = 13 };
            _lineChecks.Add(cb);
            panel.Children.Add(cb);
        }
        panel.Children.Add(_status);
        var approve = new Button { Content = "Record staff approval", Width = 200, Height = 38, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 15) };
        approve.Click += (_, _) => {
            // IsChecked is a nullable bool, so != true rejects both unchecked and indeterminate
            // boxes. With no lines, only the party box must be ticked.
            if (_partyChecked.IsChecked != true || _lineChecks.Any(x => x.IsChecked != true))
            {
                _status.Text = "Confirm the customer and every line against the original order first.";
                return;
            }
            // Setting DialogResult closes the window and returns true from ShowDialog. It is valid
            // only when the window was opened that way.
            DialogResult = true;
        };
        panel.Children.Add(approve);
        // Wrapped in a ScrollViewer so that long orders stay reachable within the window height.
        Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
