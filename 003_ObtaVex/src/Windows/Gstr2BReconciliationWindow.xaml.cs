/*
 * Matches a GSTR-2B JSON file against purchase records for a chosen date range and exports the
 * result rows to an Excel workbook. The constructor creates the reconciliation service and
 * preselects the previous calendar month. Reconcile_Click checks the path and the range, awaits
 * the service, binds its rows and writes a summary. The result is kept so Export_Click can write
 * it later.
 */
using System.Windows;
using Microsoft.Win32;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Matches a downloaded GSTR-2B JSON file against the purchase books for a date range
/// (Gstr2BReconciliationService) and exports the exceptions workbook.
/// </summary>
public partial class Gstr2BReconciliationWindow : Window
{
    private readonly Gstr2BReconciliationService _service;
    /// <summary>
    /// Set only by a successful reconcile. A later failure leaves the earlier result here while the
    /// Export button stays disabled.
    /// </summary>
    private Gstr2BReconciliationResult? _result;

    public Gstr2BReconciliationWindow(IDatabaseManager databaseManager)
    {
        InitializeComponent();
        _service = new Gstr2BReconciliationService(databaseManager);
        var today = DateTime.Today;
        // For example, on 15 March this gives 1 February, and the end date becomes the last day of
        // February. In January, AddMonths rolls back to December of the previous year.
        var monthStart = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        FromDatePicker.SelectedDate = monthStart;
        ToDatePicker.SelectedDate = monthStart.AddMonths(1).AddDays(-1);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "GSTR-2B JSON (*.json)|*.json|All files (*.*)|*.*",
            Title = "Select GSTR-2B JSON"
        };
        if (dialog.ShowDialog(Window.GetWindow(ResultsGrid)) == true)
            JsonPathText.Text = dialog.FileName;
    }

    private async void Reconcile_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(JsonPathText.Text))
        {
            MessageBox.Show("Select the GSTR-2B JSON file first.", "GSTR-2B Reconciliation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Missing dates or a start after the end are rejected; a single-day range with from equal
        // to to is allowed.
        if (FromDatePicker.SelectedDate is not DateTime from || ToDatePicker.SelectedDate is not DateTime to || from > to)
        {
            MessageBox.Show("Enter a valid date range.", "GSTR-2B Reconciliation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Export is switched off before the run and turned back on only after a success, so a
        // failed run leaves it off.
        ReconcileButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        SummaryText.Text = "Reconciling…";
        try
        {
            _result = await _service.ReconcileAsync(JsonPathText.Text, from, to);
            ResultsGrid.ItemsSource = _result.Rows;
            // Any status other than the exact, case-sensitive text "Matched" counts as not
            // matched.
            var exceptions = _result.Rows.Count(r => r.Status != "Matched");
            SummaryText.Text = $"Return period {_result.ReturnPeriod}   Portal documents {_result.PortalDocuments}   " +
                $"Books documents {_result.BooksDocuments}   Rows {_result.Rows.Count}   Not matched {exceptions}";
            // An empty result leaves Export disabled.
            ExportButton.IsEnabled = _result.Rows.Count > 0;
        }
        catch (Exception ex)
        {
            SummaryText.Text = string.Empty;
            MessageBox.Show("Reconciliation failed: " + ex.Message, "GSTR-2B Reconciliation",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ReconcileButton.IsEnabled = true;
        }
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (_result == null)
            return;

        var dialog = new SaveFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            FileName = $"GSTR2B_Reconciliation_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dialog.ShowDialog(Window.GetWindow(ResultsGrid)) != true)
            return;

        try
        {
            // The dates are read from the pickers again now, so if the user changed them after
            // reconciling, the workbook gets the new dates rather than the ones that were
            // reconciled.
            Gstr2BExceptionWorkbookExporter.Export(dialog.FileName, _result.Rows, FromDatePicker.SelectedDate, ToDatePicker.SelectedDate);
            MessageBox.Show($"Export complete!\n\n{dialog.FileName}", "Export Successful",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
