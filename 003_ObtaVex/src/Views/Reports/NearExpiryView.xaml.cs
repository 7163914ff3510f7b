/*
 * Generates a near-expiry stock report for the number of months the user enters, shows the batches
 * in a grid with a batch count and a total MRP value, and exports the last generated rows to an
 * Excel file. The constructor resolves the report engine from the service container. If that
 * fails, the field stays null and Generate shows an error instead of running. The generated list
 * is kept in a field, so export writes exactly the rows produced by the last successful run.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class NearExpiryView : UserControl
    {
        private readonly IReportEngine? _reportEngine;
        private List<ExpiryStockRow>? _currentData;

        public NearExpiryView()
        {
            InitializeComponent();
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
            }
            catch (Exception) { }
            Loaded += (_, _) =>
            {
                // Enter is offered first to the drill-down helper with the "NearExpiry" key; if
                // that does not take it, the general grid navigation gets the key, and the event
                // is marked handled only when that helper handled it.
                ExpiryGrid.PreviewKeyDown += (_, e) =>
                {
                    if (ReportGridKeyboardNavigation.TryDrillOnEnter(ExpiryGrid, e, "NearExpiry"))
                        return;
                    if (ReportGridKeyboardNavigation.TryHandle(ExpiryGrid, e))
                        e.Handled = true;
                };
            };
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_reportEngine == null) { MessageBox.Show("Report engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            // Non-numeric text, zero and negative values are rejected, so "0" and "abc" fail;
            // surrounding spaces are trimmed first, so " 6 " is accepted as 6.
            if (!int.TryParse(MonthsTextBox.Text.Trim(), out var months) || months <= 0)
            {
                MessageBox.Show("Please enter a valid number of months.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            LoadingText.Text = "Loading near-expiry data...";
            LoadingText.Visibility = Visibility.Visible;
            // The grid stays hidden if the engine call throws, and the loading text is replaced by
            // the error message.
            ExpiryGrid.Visibility = Visibility.Hidden;
            try
            {
                _currentData = await _reportEngine.GenerateNearExpiryReport(months);
                ExpiryGrid.ItemsSource = _currentData;
                ExpiryGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Hidden;
                TotalBatchesText.Text = $"Batches: {_currentData.Count}";
                TotalMRPValueText.Text = $"Total MRP Value: ₹ {_currentData.Sum(r => r.MRPValue):N2}";
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Error: " + ex.Message;
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_currentData == null || _currentData.Count == 0)
            {
                MessageBox.Show("No data to export. Please generate the report first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"NearExpiry_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    // A new export service is built for each export, using the database manager
                    // from the container.
                    var exportService = new ExcelExportService(App.Services.GetRequiredService<IDatabaseManager>());
                    exportService.ExportToExcel(_currentData, "Near Expiry Report", saveFileDialog.FileName);
                    MessageBox.Show($"Export complete!\n\n{saveFileDialog.FileName}", "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
