/*
 * Shows a purchase register for a date range and exports it to Excel. The constructor resolves the
 * report engine from the service container and defaults the range to run from the most recent
 * April 1 up to today. Generate builds a ReportFilter from the date pickers, awaits the engine,
 * and keeps the result in _currentData, which fills the grid and the totals. Export reads that
 * same stored result, so it needs a successful Generate first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Reporting;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports
{
    public partial class PurchaseRegisterView : UserControl
    {
        /// <summary>
        /// Null when resolving the engine throws; Generate_Click then shows an error box instead of
        /// running.
        /// </summary>
        private readonly IReportEngine? _reportEngine;
        /// <summary>
        /// Replaced by each successful generate and left as it was when generation throws; export
        /// works only from this value.
        /// </summary>
        private PurchaseRegisterReportData? _currentData;

        public PurchaseRegisterView()
        {
            InitializeComponent();
            
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
            }
            catch (Exception)
            {
            }

            // Set default dates
            FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year, 4, 1);
            // The start date is the latest April 1 on or before today: in February the start is
            // April 1 of the previous year, in May it is April 1 of the current year.
            if (DateTime.Today.Month < 4) 
                FromDatePicker.SelectedDate = new DateTime(DateTime.Today.Year - 1, 4, 1);
            ToDatePicker.SelectedDate = DateTime.Today;

            // Enter drills into the selected invoice.
            Loaded += (_, _) => PurchaseGrid.PreviewKeyDown += (_, e) =>
            {
                if (ReportGridKeyboardNavigation.TryDrillOnEnter(PurchaseGrid, e, "PurchaseRegister")) return;
                if (ReportGridKeyboardNavigation.TryHandle(PurchaseGrid, e, false))
                    e.Handled = true;
            };
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_reportEngine == null)
            {
                MessageBox.Show("Report engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LoadingText.Text = "Loading purchase register...";
            LoadingText.Visibility = Visibility.Visible;
            PurchaseGrid.Visibility = Visibility.Collapsed;

            try
            {
                // A cleared picker falls back to twelve months before today for the start, or to
                // today for the end.
                var filter = new ReportFilter
                {
                    FromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddMonths(-12),
                    ToDate = ToDatePicker.SelectedDate ?? DateTime.Today
                };

                _currentData = await _reportEngine.GeneratePurchaseRegister(filter);

                // The loading text is hidden only on this success path; on failure it shows the
                // error message instead and the grid stays collapsed.
                PurchaseGrid.ItemsSource = _currentData.Entries;
                PurchaseGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Collapsed;

                // The invoice count is taken from the entry list, while the three money totals
                // come from the report data itself, each formatted to two decimals.
                TotalInvoicesText.Text = $"Invoices: {_currentData.Entries.Count}";
                TotalAmountText.Text = $"Taxable: ₹ {_currentData.TotalAmount:N2}";
                TotalGSTText.Text = $"GST: ₹ {_currentData.TotalGST:N2}";
                TotalNetText.Text = $"Net Total: ₹ {_currentData.TotalNet:N2}";
            }
            catch (Exception ex)
            {
                LoadingText.Text = $"Error: {ex.Message}";
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // A missing or empty result stops the export with an information message.
            if (_currentData == null || _currentData.Entries.Count == 0)
            {
                MessageBox.Show("No data to export. Please generate the report first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The timestamp in the default name changes every second, so repeated exports
                // suggest different file names.
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"PurchaseRegister_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                if (dialog.ShowDialog() == true)
                {
                    // The export service is created for each export, using a database manager
                    // taken from the container; any failure here falls into the catch.
                    var exportService = new ExcelExportService(App.Services.GetRequiredService<IDatabaseManager>());
                    exportService.ExportToExcel(_currentData.Entries, "Purchase Register", dialog.FileName);
                    MessageBox.Show($"Export complete!\n\n{dialog.FileName}", "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
