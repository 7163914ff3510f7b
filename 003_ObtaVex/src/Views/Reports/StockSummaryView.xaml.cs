/*
 * Shows a stock summary report in a grid. Rows come from the report engine when the view loads and
 * on Refresh, and footer texts show the item count and the summed NPR and MRP values. The same
 * cached rows can be exported to an .xlsx file. Both services are resolved once from App.Services
 * in the constructor; if that fails, the fields stay null and each handler checks for null before
 * using them. Grid keyboard handling is attached on load: Enter can drill into a row, and other
 * keys go to the shared grid navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class StockSummaryView : UserControl
    {
        private readonly IReportEngine _reportEngine;
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Rows from the last successful load, null until then; the export handler reads them, so
        /// an export writes the rows the grid was given.
        /// </summary>
        private List<StockSummaryRow> _currentData;

        public StockSummaryView()
        {
            InitializeComponent();
            try
            {
                _reportEngine = App.Services.GetRequiredService<IReportEngine>();
                _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            }
            catch (Exception)
            {
            }
            Loaded += StockSummaryView_Loaded;
            Loaded += (_, _) =>
            {
                StockGrid.PreviewKeyDown += (_, e) =>
                {
                    // Enter is offered first to the drill-down helper under the "StockSummary"
                    // key; if that does not take it, the general navigation helper gets the key,
                    // and only a true result marks the event handled.
                    if (ReportGridKeyboardNavigation.TryDrillOnEnter(StockGrid, e, "StockSummary"))
                    {
                        return;
                    }
                    if (ReportGridKeyboardNavigation.TryHandle(StockGrid, e, false))
                    {
                        e.Handled = true;
                    }
                };
            };
        }

        private async void StockSummaryView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await LoadDataAsync();
        }

        private async Task LoadDataAsync()
        {
            // With no engine, no load is attempted and only the loading text is changed.
            if (_reportEngine == null)
            {
                LoadingText.Text = "Report engine not available.";
                return;
            }

            // Hidden rather than Collapsed keeps the grid's layout space reserved while the data
            // loads.
            LoadingText.Visibility = Visibility.Visible;
            StockGrid.Visibility = Visibility.Hidden;

            try
            {
                // If this call throws, _currentData keeps the rows from any earlier load, and the
                // grid stays hidden.
                _currentData = await _reportEngine.GenerateStockSummary();
                StockGrid.ItemsSource = _currentData;

                StockGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Collapsed;

                // Totals are summed over every loaded row; for example, NPRValue 100.5 and 200
                // give "NPR Value: ₹ 301.50" with N2 formatting.
                TotalItemsText.Text = $"Items: {_currentData.Count}";
                TotalNPRValueText.Text = $"NPR Value: ₹ {_currentData.Sum(r => r.NPRValue):N2}";
                TotalMRPValueText.Text = $"MRP Value: ₹ {_currentData.Sum(r => r.MRPValue):N2}";
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Error: " + ex.Message;
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a completed load with at least one row, and it needs the database
            // manager to build the export service.
            if (_currentData == null || _currentData.Count == 0)
            {
                MessageBox.Show("No data to export. Please load the report first.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_databaseManager == null)
            {
                MessageBox.Show("Database manager not available.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The suggested file name carries a yyyyMMdd_HHmmss timestamp, so exports made in
                // different seconds get different default names.
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"StockSummary_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                // ShowDialog returns bool?, so a cancelled dialog and a null result both skip
                // writing.
                if (sfd.ShowDialog() == true)
                {
                    var exportService = new Services.ExcelExportService(_databaseManager);
                    // The string returned by the service becomes the body of the success message.
                    var result = exportService.ExportStockSummary(_currentData, sfd.FileName);
                    MessageBox.Show($"Export complete!\n\n{result}", "Export Successful",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
