/*
 * Lists purchase invoices dated within a chosen range in a grid, with summary totals, and can
 * export the listed rows as a CSV file on the desktop. The constructor presets the date range to
 * the current financial year from the master context and then runs LoadReport. LoadReport reads
 * invoices and their line items from the active-year context and supplier names from the master
 * context, and builds PurchaseReportItem rows whose amounts are already formatted strings. Export
 * reads back whatever rows the grid holds, so it writes the result of the last successful load.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Key = System.Windows.Input.Key;

namespace ObtaVex.Windows
{
    public partial class PurchaseReportWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;

        public PurchaseReportWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // The master context is disposed when the constructor returns, so it is used here only
            // to read the current year's start and end dates.
            using var master = _databaseManager.GetMasterContext();
            var year = new FinancialYearService(master).CurrentYear;
            FromDatePicker.SelectedDate = year.StartDate;
            ToDatePicker.SelectedDate = year.EndDate;
            LoadReport();
        }

        private void LoadReport()
        {
            try
            {
                // A cleared from-picker falls back to a fixed early date and a cleared to-picker
                // falls back to tomorrow, so an empty bound effectively means no limit on that
                // side.
                var from = FromDatePicker.SelectedDate ?? new DateTime(2000, 1, 1);
                var to = ToDatePicker.SelectedDate ?? DateTime.Today.AddDays(1);
                using var year = _databaseManager.GetActiveYearContext();
                using var master = _databaseManager.GetMasterContext();
                // Parties are loaded into an in-memory dictionary keyed by Id because they come
                // from the master context, while invoices come from a different context and cannot
                // be joined to them in one query.
                var parties = master.Parties.AsNoTracking().ToDictionary(p => p.Id);
                var invoices = year.PurchaseInvoices
                    .Where(p => p.InvoiceDate >= from && p.InvoiceDate <= to)
                    .OrderByDescending(p => p.InvoiceDate)
                    .ToList();
                var invoiceIds = invoices.Select(p => p.Id).ToList();
                // Each row's ItemCount runs its own count query against the year context, which
                // stays open because ToList materialises the rows inside this using scope.
                ReportGrid.ItemsSource = invoices.Select(p =>
                {
                    return new PurchaseReportItem
                    {
                        InvoiceDateStr = p.InvoiceDate.ToString("dd-MMM-yyyy"),
                        InvoiceNo = p.InvoiceNo,
                        PartyName = parties.TryGetValue(p.PartyId, out var pty) ? pty.Name : "N/A",
                        ItemCount = year.PurchaseInvoiceItems.Count(i => i.PurchaseInvoiceId == p.Id),
                        SubTotal = p.SubTotal.ToString("N2"),
                        Discount = p.Discount.ToString("N2"),
                        GSTAmount = p.GSTAmount.ToString("N2"),
                        NetTotal = p.NetTotal.ToString("N2")
                    };
                }).ToList();
                TotalInvoicesText.Text = invoices.Count.ToString();
                // Casting Qty to decimal? makes the sum over no matching items come back as null,
                // which is then shown as 0; the N0 format rounds any fractional total quantity for
                // display.
                TotalQtyText.Text = (year.PurchaseInvoiceItems.Where(i => invoiceIds.Contains(i.PurchaseInvoiceId)).Sum(i => (decimal?)i.Qty) ?? 0).ToString("N0");
                SubTotalText.Text = invoices.Sum(p => p.SubTotal).ToString("N2");
                DiscountText.Text = invoices.Sum(p => p.Discount).ToString("N2");
                GstText.Text = invoices.Sum(p => p.GSTAmount).ToString("N2");
                NetTotalText.Text = invoices.Sum(p => p.NetTotal).ToString("N2");
                StatusText.Text = $"Showing {invoices.Count} purchase invoices";
            }
            catch (Exception ex) { MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void ShowReport_Click(object sender, RoutedEventArgs e) => LoadReport();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The header columns follow the same order as the fields written for each row
                // below.
                var lines = new List<string> { "Date,Invoice No,Supplier,Items,Sub Total,Discount,GST,Net Total" };
                // If no report has ever loaded, ItemsSource is null, OfType throws, and the catch
                // reports it as a failed export.
                foreach (var item in ReportGrid.ItemsSource.OfType<PurchaseReportItem>())
                    lines.Add($"{item.InvoiceDateStr},{item.InvoiceNo},{item.PartyName},{item.ItemCount},{item.SubTotal},{item.Discount},{item.GSTAmount},{item.NetTotal}");
                // The file name carries only the day, so a second export on the same day replaces
                // the earlier file.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"PurchaseReport_{DateTime.Now:yyyyMMdd}.csv");
                File.WriteAllLines(path, lines);
                MessageBox.Show($"Exported to:\n{path}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        }

        /// <summary>
        /// Escape closes the window here only when the preview handler has not already marked the
        /// key handled.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                Close();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// One display row of the report; amounts are kept as preformatted strings so the grid and the
    /// CSV show the same text, and the defaults apply to any field left unset.
    /// </summary>
    public class PurchaseReportItem
    {
        public string InvoiceDateStr { get; set; } = "";
        public string InvoiceNo { get; set; } = "";
        public string PartyName { get; set; } = "";
        public int ItemCount { get; set; }
        public string SubTotal { get; set; } = "0.00";
        public string Discount { get; set; } = "0.00";
        public string GSTAmount { get; set; } = "0.00";
        public string NetTotal { get; set; } = "0.00";
    }
}
