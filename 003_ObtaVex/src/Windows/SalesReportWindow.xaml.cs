/*
 * Lists sales invoices dated within a chosen range in a grid with summary totals, and exports the
 * grid rows to a CSV file on the desktop. The constructor takes the database manager from the
 * app's service container, sets the range to the current financial year and loads the report; the
 * show and date-range buttons reload it. LoadReport reads parties from the master database and
 * invoices and their items from the active-year database, then joins them in memory into formatted
 * SalesReportItem rows. Export reads those rows back from the grid, so it writes whatever the last
 * load produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class SalesReportWindow : Window
{
    /// <summary>
    /// Each operation opens its own contexts through this manager and disposes them when it ends,
    /// so no context outlives a single load.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public SalesReportWindow()
    {
        InitializeComponent();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        using var master = _databaseManager.GetMasterContext();
        var fySvc = new FinancialYearService(master);
        var currentFy = fySvc.CurrentYear;
        FromDatePicker.SelectedDate = currentFy.StartDate;
        ToDatePicker.SelectedDate = currentFy.EndDate;
        LoadReport();
    }

    private void LoadReport()
    {
        try
        {
            // An empty From picker falls back to 1 Jan 2000 and an empty To picker to tomorrow, so
            // clearing a picker widens the range instead of failing.
            var fromDate = FromDatePicker.SelectedDate ?? new DateTime(2000, 1, 1);
            var toDate = ToDatePicker.SelectedDate ?? DateTime.Today.AddDays(1);

            using var yearDb = _databaseManager.GetActiveYearContext();
            using var masterDb = _databaseManager.GetMasterContext();

            // --- Load parties for display ---
            var parties = masterDb.Parties.AsNoTracking().ToDictionary(p => p.Id, p => p);

            // --- Query invoices (year DB has SalesInvoices table) ---
            var invoices = yearDb.SalesInvoices
                .Where(s => s.InvoiceDate >= fromDate && s.InvoiceDate <= toDate)
                .OrderByDescending(s => s.InvoiceDate)
                .ToList();

            // --- Pre-fetch item counts ---
            var invoiceIds = invoices.Select(s => s.Id).ToList();
            // One grouped query counts items for every listed invoice; invoices with no items are
            // absent from the dictionary and get 0 through GetValueOrDefault below.
            var itemCounts = yearDb.SalesInvoiceItems
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .GroupBy(i => i.SalesInvoiceId)
                .ToDictionary(g => g.Key, g => g.Count());

            var result = invoices.Select(s =>
            {
                // Parties live in the master database, so names come from the preloaded
                // dictionary; an invoice whose PartyId has no match shows N/A.
                var found = parties.TryGetValue(s.PartyId, out var party);
                return new SalesReportItem
                {
                    InvoiceDateStr = s.InvoiceDate.ToString("dd-MMM-yyyy"),
                    InvoiceNo = s.InvoiceNo,
                    PartyName = found ? party!.Name : "N/A",
                    ItemCount = itemCounts.GetValueOrDefault(s.Id, 0),
                    SubTotal = s.SubTotal.ToString("N2"),
                    Discount = s.Discount.ToString("N2"),
                    GSTAmount = s.GSTAmount.ToString("N2"),
                    NetTotal = s.NetTotal.ToString("N2")
                };
            }).ToList();

            ReportGrid.ItemsSource = result;

            // Summary
            TotalInvoicesText.Text = invoices.Count.ToString();
            // Casting Qty to decimal? makes Sum return null when no items match, which the null
            // checks turn into "0"; N0 drops the decimal places from the display.
            TotalQtyText.Text = yearDb.SalesInvoiceItems
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .Sum(i => (decimal?)i.Qty)
                ?.ToString("N0") ?? "0";
            // Totals are summed from the raw decimal values, not from the formatted strings in the
            // rows.
            SubTotalText.Text = invoices.Sum(s => s.SubTotal).ToString("N2");
            DiscountText.Text = invoices.Sum(s => s.Discount).ToString("N2");
            GstText.Text = invoices.Sum(s => s.GSTAmount).ToString("N2");
            NetTotalText.Text = invoices.Sum(s => s.NetTotal).ToString("N2");

            StatusText.Text = $"Showing {result.Count} invoices from {fromDate:dd-MMM-yyyy} to {toDate:dd-MMM-yyyy}";
        }
        catch (Exception ex)
        {
            // Values assigned before a failure keep their new contents and the rest keep those of
            // the previous load.
            MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ShowReport_Click(object sender, RoutedEventArgs e) => LoadReport();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var lines = new List<string> { "Date,Invoice No,Party,Items,SubTotal,Discount,GST,Net Total" };
            // Until a load has succeeded, ItemsSource is null, so this loop throws and the catch
            // reports a failed export.
            foreach (var item in ReportGrid.ItemsSource)
            {
                // ItemCount is an int and is written as is; the other fields go through CsvField
                // because N2 amounts such as 1,234.50 contain commas.
                if (item is SalesReportItem r)
                    lines.Add($"{CsvField(r.InvoiceDateStr)},{CsvField(r.InvoiceNo)},{CsvField(r.PartyName)},{r.ItemCount},{CsvField(r.SubTotal)},{CsvField(r.Discount)},{CsvField(r.GSTAmount)},{CsvField(r.NetTotal)}");
            }
            // The name carries only the date, so a second export on the same day overwrites the
            // first.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                $"SalesReport_{DateTime.Now:yyyyMMdd}.csv");
            File.WriteAllLines(path, lines);
            MessageBox.Show($"Exported to:\n{path}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Export failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes: Smith
    /// "Jr", Ltd becomes "Smith ""Jr"", Ltd". Null becomes an empty field.
    /// </summary>
    private static string CsvField(string? value)
    {
        value ??= "";
        return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }

    private void DateRange_Click(object sender, RoutedEventArgs e)
    {
        using var master = _databaseManager.GetMasterContext();
        var fySvc = new FinancialYearService(master);
        var currentFy = fySvc.CurrentYear;
        // With no current year the pickers keep their dates, and the report reloads for that
        // range.
        if (currentFy != null)
        {
            FromDatePicker.SelectedDate = currentFy.StartDate;
            ToDatePicker.SelectedDate = currentFy.EndDate;
        }
        LoadReport();
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
    /// <summary>
    /// The preview handler normally closes on Escape and marks it handled first; the Handled check
    /// stops Close from running a second time.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !e.Handled) { Close(); e.Handled = true; }
    }
}

/// <summary>
/// One grid row; the amounts are stored as preformatted two-decimal strings, so the grid and the
/// CSV hold text rather than numbers.
/// </summary>
public class SalesReportItem
{
    public string InvoiceDateStr { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string PartyName { get; set; } = "";
    public int ItemCount { get; set; }
    public string SubTotal { get; set; } = "0";
    public string Discount { get; set; } = "0";
    public string GSTAmount { get; set; } = "0";
    public string NetTotal { get; set; } = "0";
}
