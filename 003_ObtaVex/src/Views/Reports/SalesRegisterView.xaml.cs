/*
 * Lets the user pick a date range, fetches a sales register from the report engine, shows its
 * entries and totals in a grid, and saves the shown entries to an Excel file. Generate_Click
 * stores the result in _currentData, which ExportExcel_Click reads, so a report must be generated
 * before anything can be exported.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports;

public partial class SalesRegisterView : UserControl
{
    /// <summary>
    /// Stays null if resolving the service throws; the constructor swallows that error and
    /// Generate_Click shows a message instead of running.
    /// </summary>
    private readonly IReportEngine? _reportEngine;
    /// <summary>
    /// Set only after a run succeeds, so a failed run leaves the previous result in place.
    /// </summary>
    private SalesRegisterReportData? _currentData;

    public SalesRegisterView()
    {
        InitializeComponent();
        try
        {
            _reportEngine = App.Services.GetRequiredService<IReportEngine>();
        }
        catch { }

        // Defaults the start to April 1 of the current year, or of the previous year before April;
        // a February day gives April 1 of the year before.
        FromDatePicker.SelectedDate = new System.DateTime(System.DateTime.Today.Year, 4, 1);
        if (System.DateTime.Today.Month < 4)
            FromDatePicker.SelectedDate = new System.DateTime(System.DateTime.Today.Year - 1, 4, 1);
        ToDatePicker.SelectedDate = System.DateTime.Today;

        Loaded += (_, _) => SalesGrid.PreviewKeyDown += (_, e) =>
        {
            // Enter is offered to drill-down first; only if that does not take it does general
            // grid navigation get the key.
            if (ObtaVex.Services.Reporting.ReportGridKeyboardNavigation.TryDrillOnEnter(SalesGrid, e, "SalesRegister")) return;
            if (ObtaVex.Services.Reporting.ReportGridKeyboardNavigation.TryHandle(SalesGrid, e, false)) e.Handled = true;
        };
    }

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        if (_reportEngine == null) { MessageBox.Show("Report engine not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        LoadingText.Text = "Loading sales register...";
        LoadingText.Visibility = Visibility.Visible;
        // The grid stays collapsed if the run fails, leaving only the error text visible.
        SalesGrid.Visibility = Visibility.Collapsed;

        try
        {
            var filter = new ReportFilter
            {
                FromDate = FromDatePicker.SelectedDate ?? System.DateTime.Today.AddMonths(-12),
                ToDate = ToDatePicker.SelectedDate ?? System.DateTime.Today
            };
            _currentData = await _reportEngine.GenerateSalesRegister(filter);
            SalesGrid.ItemsSource = _currentData.Entries;
            SalesGrid.Visibility = Visibility.Visible;
            LoadingText.Visibility = Visibility.Collapsed;

            TotalInvoicesText.Text = $"Invoices: {_currentData.Entries.Count}";
            TotalAmountText.Text = $"Taxable: ₹ {_currentData.TotalAmount:N2}";
            TotalGSTText.Text = $"GST: ₹ {_currentData.TotalGST:N2}";
            TotalNetText.Text = $"Net Total: ₹ {_currentData.TotalNet:N2}";
        }
        catch (System.Exception ex)
        {
            LoadingText.Text = "Error: " + ex.Message;
            LoadingText.Visibility = Visibility.Visible;
        }
    }

    private void ExportExcel_Click(object sender, RoutedEventArgs e)
    {
        // Export needs a generated, non-empty report.
        if (_currentData == null || _currentData.Entries.Count == 0)
        { MessageBox.Show("No data to export. Please generate the report first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information); return; }

        try
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                FileName = $"SalesRegister_{System.DateTime.Now:yyyyMMdd_HHmmss}.xlsx"
            };
            if (dialog.ShowDialog() == true)
            {
                var exportService = new ObtaVex.Services.ExcelExportService(App.Services.GetRequiredService<IDatabaseManager>());
                exportService.ExportToExcel(_currentData.Entries, "Sales Register", dialog.FileName);
                MessageBox.Show($"Export complete!\n\n{dialog.FileName}", "Export Successful", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (System.Exception ex)
        { MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
}
