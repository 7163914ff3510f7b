/*
 * A read-only dialog lists year-comparison bill lines, shows the profit column only when
 * requested, and closes on Enter or on the Close button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class YearComparisonBillDetailWindow : Window
    {
        public YearComparisonBillDetailWindow(string title, IReadOnlyList<YearComparisonBillLine> lines, bool showProfit)
        {
            InitializeComponent();
            Title = title;
            Heading.Text = title;
            BillsGrid.ItemsSource = lines;
            ProfitColumn.Visibility = showProfit ? Visibility.Visible : Visibility.Collapsed;
            // The N0 format adds group separators to large counts, so 1234 lines read as "1,234
            // bill line(s)".
            CountText.Text = $"{lines.Count:N0} bill line(s) · Double-clicking cannot edit historical FY documents.";
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking Enter handled in the preview phase stops the grid from also acting on the
            // key before the window closes.
            e.Handled = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
