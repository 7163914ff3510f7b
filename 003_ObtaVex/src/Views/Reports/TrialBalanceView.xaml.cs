/*
 * Builds a trial balance as of the chosen date (today by default) through the report engine. It
 * shows the entries in a grid with total debit, total credit and their difference, and can export
 * the entries to .xlsx. Generation runs only when Generate is clicked, not on load, and the last
 * result is kept in _currentData for export. The database manager is resolved from App.Services
 * only at export time, inside the try, so a failure to resolve it is reported as an export error.
 * Grid keys follow the same order as the stock summary view: drill on Enter first, then general
 * navigation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Views.Reports
{
    public partial class TrialBalanceView : UserControl
    {
        private readonly IReportEngine _reportEngine;
        /// <summary>
        /// Holds the whole report, not only its rows, so that both the totals and Entries are
        /// available; null until the first successful generation.
        /// </summary>
        private TrialBalanceReportData _currentData;

        public TrialBalanceView()
        {
            InitializeComponent();
            // A failed resolution leaves _reportEngine null, and Generate_Click then reports this
            // in a message box.
            try { _reportEngine = App.Services.GetRequiredService<IReportEngine>(); }
            catch (Exception) { }
            AsOfDatePicker.SelectedDate = DateTime.Today;
            Loaded += (_, _) =>
            {
                TrialBalanceGrid.PreviewKeyDown += (_, e) =>
                {
                    if (ReportGridKeyboardNavigation.TryDrillOnEnter(TrialBalanceGrid, e, "TrialBalance")) return;
                    if (ReportGridKeyboardNavigation.TryHandle(TrialBalanceGrid, e, false)) { e.Handled = true; }
                };
            };
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_reportEngine == null)
            {
                MessageBox.Show("Report engine not available.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            LoadingText.Text = "Loading trial balance...";
            LoadingText.Visibility = Visibility.Visible;
            TrialBalanceGrid.Visibility = Visibility.Hidden;

            try
            {
                // A cleared date picker falls back to today instead of passing null to the engine.
                var asOfDate = AsOfDatePicker.SelectedDate ?? DateTime.Today;
                _currentData = await _reportEngine.GenerateTrialBalance(asOfDate);

                TrialBalanceGrid.ItemsSource = _currentData.Entries;
                TrialBalanceGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Collapsed;

                TotalDebitText.Text = $"Total Debit: ₹ {_currentData.TotalDebit:N2}";
                TotalCreditText.Text = $"Total Credit: ₹ {_currentData.TotalCredit:N2}";

                // Balance is tested by exact equality of the absolute difference with zero; for
                // example, debit 1,500.00 and credit 1,450.00 show "(Difference: ₹ 50.00)", while
                // equal totals show "(Balanced ✓)".
                var diff = Math.Abs(_currentData.TotalDebit - _currentData.TotalCredit);
                DifferenceText.Text = diff == 0 ? "(Balanced ✓)" : $"(Difference: ₹ {diff:N2})";
            }
            catch (Exception ex)
            {
                LoadingText.Text = "Error: " + ex.Message;
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // A report must have been generated and must contain at least one entry before the
            // save dialog opens.
            if (_currentData == null || _currentData.Entries.Count == 0)
            {
                MessageBox.Show("No data to export. Please generate the report first.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"TrialBalance_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                if (sfd.ShowDialog() == true)
                {
                    var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
                    var exportService = new Services.ExcelExportService(dbManager);
                    exportService.ExportToExcel(_currentData.Entries, "Trial Balance", sfd.FileName);
                    // The confirmation shows the chosen file path rather than a value returned by
                    // the export service.
                    MessageBox.Show($"Export complete!\n\n{sfd.FileName}", "Export Successful",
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
