/*
 * Collects options for printing many transactions of one document type: a date range, a search
 * text, whether to limit output to rows on screen, and PDF versus print. The date range defaults
 * to the first of the current month through today. The caller reads the public properties after
 * the dialog returns true, and Continue refuses an inverted range.
 */
using System;
using System.Windows;

namespace ObtaVex.Windows
{
    public partial class TransactionMultiPrintWindow : Window
    {
        public TransactionMultiPrintWindow(string documentName, int loadedCount, int visibleCount)
        {
            InitializeComponent();
            HeadingText.Text = documentName;
            ScopeText.Text = $"{loadedCount} loaded in this list. {visibleCount} currently shown after the list search and column filters.";
            var today = DateTime.Today;
            FromDatePicker.SelectedDate = new DateTime(today.Year, today.Month, 1);
            ToDatePicker.SelectedDate = today;
        }

        /// <summary>
        /// A cleared picker falls back to today, so clearing both pickers gives a one-day range
        /// rather than a null date.
        /// </summary>
        public DateTime FromDate => FromDatePicker.SelectedDate?.Date ?? DateTime.Today;
        public DateTime ToDate => ToDatePicker.SelectedDate?.Date ?? DateTime.Today;
        public string SearchText => SearchBox.Text ?? string.Empty;
        public bool OnlyRowsOnScreen => OnlyVisibleCheck.IsChecked == true;
        public bool SavePdf => PdfRadio.IsChecked == true;

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            if (FromDate > ToDate)
            {
                MessageBox.Show("From date must be on or before To date.", "Multi Print",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
