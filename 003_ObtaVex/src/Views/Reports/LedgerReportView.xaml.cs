/*
 * Shows the ledger of one party or account between two dates, with opening, debit, credit and
 * closing totals, and exports it to Excel. The constructor gets the report engine, sets the
 * default dates from the financial-year scope, and on Loaded styles the grid and hooks up drill
 * and keyboard handling. GenerateForCurrentPartyAsync reads the party ID from the text box and the
 * pickers, calls GenerateLedger, keeps the result in _currentData and fills the grid and the
 * totals. Generate_Click checks its input with message boxes before calling it, while LoadForParty
 * runs it once the control has loaded. Export works only on the last stored result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using ObtaVex.Utilities;

namespace ObtaVex.Views.Reports
{
    public partial class LedgerReportView : UserControl
    {
        private readonly IReportEngine _reportEngine;
        /// <summary>
        /// Set only after GenerateLedger succeeds, so after a failed run the export still uses the
        /// previous result.
        /// </summary>
        private LedgerReportData _currentData;

        public LedgerReportView()
        {
            InitializeComponent();
            // When resolution fails the engine stays null; generation then returns without doing
            // anything, and the Generate button shows an error.
            try { _reportEngine = App.Services.GetRequiredService<IReportEngine>(); }
            catch (Exception) { /* handled at runtime */ }

            var range = FinancialYearReportScope.GetDefaultDateRangeOrCalendar();
            FromDatePicker.SelectedDate = range.FromDate;
            ToDatePicker.SelectedDate = range.ToDate;

            // The grid handlers are attached on Loaded, once the template is in place for the
            // styling and navigation helpers.
            Loaded += (_, _) =>
            {
                ReportGridTheme.Apply(LedgerGrid);
                ReportGridColumnNavigation.Apply(LedgerGrid);
                LedgerGrid.MouseDoubleClick += (_, e) =>
                {
                    if (DataGridInputHelper.IsClickOnScrollBar(e.OriginalSource))
                        return;
                    DrillSelectedRow();
                };
                LedgerGrid.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter)
                    {
                        DrillSelectedRow();
                        e.Handled = true;
                        return;
                    }

                    // Keys other than Enter go to the shared grid navigation, which marks them
                    // handled only when it acts on them.
                    if (ReportGridKeyboardNavigation.TryHandle(LedgerGrid, e))
                        e.Handled = true;
                };
            };
        }

        private void DrillSelectedRow()
        {
            if (LedgerGrid.SelectedItem == null)
                return;

            // The whole selected entry is passed as the drill row, and no document ID is checked
            // here.
            _ = ReportNavigationService.TryDrill(new ReportDrillRequest
            {
                ReportKey = "Ledger",
                Row = LedgerGrid.SelectedItem,
            });
        }

        /// <summary>
        /// Must be called before the control loads, because generation is hooked to Loaded and
        /// reads the party ID written here.
        /// </summary>
        public void LoadForParty(int partyId, string partyName)
        {
            PartyIdTextBox.Text = partyId.ToString();
            PartyNameText.Text = $"Account: {partyName}";
            Loaded += async (_, _) => await GenerateForCurrentPartyAsync();
        }

        private async Task GenerateForCurrentPartyAsync()
        {
            // Returns quietly on a missing engine or an invalid ID, because this path can run from
            // Loaded where no message box is wanted.
            if (_reportEngine == null)
                return;

            if (!int.TryParse(PartyIdTextBox.Text.Trim(), out int pid) || pid <= 0)
                return;

            LoadingText.Text = "Loading ledger...";
            LoadingText.Visibility = Visibility.Visible;
            LedgerGrid.Visibility = Visibility.Collapsed;

            try
            {
                // An empty picker falls back to the twelve months ending today.
                var from = FromDatePicker.SelectedDate ?? DateTime.Today.AddMonths(-12);
                var to = ToDatePicker.SelectedDate ?? DateTime.Today;

                _currentData = await _reportEngine.GenerateLedger(pid, from, to);

                LedgerGrid.ItemsSource = _currentData.Entries;
                LedgerGrid.Visibility = Visibility.Visible;
                LoadingText.Visibility = Visibility.Collapsed;

                PartyNameText.Text = $"Account: {_currentData.AccountName}";
                // The opening and closing are formatted from the amount together with its debit
                // flag, behind a rupee sign.
                OpeningBalanceText.Text = $"Opening Balance: \u20B9 {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(_currentData.OpeningBalance, _currentData.OpeningIsDebit)}";
                TotalDebitText.Text = $"Total Debit: \u20B9 {_currentData.TotalDebit:N2}";
                TotalCreditText.Text = $"Total Credit: \u20B9 {_currentData.TotalCredit:N2}";
                ClosingBalanceText.Text = $"Closing Balance: \u20B9 {MasterDisplayFormatService.FormatLedgerBalanceAbsolute(_currentData.ClosingBalance, _currentData.ClosingIsDebit)}";
            }
            catch (Exception ex)
            {
                // The grid stays collapsed and the old summary texts remain in place.
                LoadingText.Text = $"Error: {ex.Message}";
                LoadingText.Visibility = Visibility.Visible;
            }
        }

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (_reportEngine == null)
            {
                MessageBox.Show("Report engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (!int.TryParse(PartyIdTextBox.Text.Trim(), out int partyId) || partyId <= 0)
            {
                MessageBox.Show("Please enter a valid Party/Account ID.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await GenerateForCurrentPartyAsync();
        }

        private void ExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a stored result with at least one entry; a report that was generated
            // but is empty also counts as nothing to export.
            if (_currentData == null || _currentData.Entries.Count == 0)
            {
                MessageBox.Show("No data to export. Please generate the report first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The suggested file name is the account name plus a timestamp down to the second.
                var dlg = new SaveFileDialog
                {
                    Filter = "Excel Files (*.xlsx)|*.xlsx",
                    FileName = $"Ledger_{_currentData.AccountName}_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
                };

                if (dlg.ShowDialog() == true)
                {
                    // If the database manager cannot be resolved, the exception is caught below
                    // and reported as a failed export.
                    var dbMgr = App.Services.GetRequiredService<IDatabaseManager>();
                    var export = new ExcelExportService(dbMgr);
                    export.ExportToExcel(_currentData.Entries, "Ledger Report", dlg.FileName);
                    MessageBox.Show($"Export complete!\n\n{dlg.FileName}", "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
