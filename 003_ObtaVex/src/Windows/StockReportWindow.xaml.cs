/*
 * A WPF window that lists stock batches for the active year, with their product names, and shows
 * summary counts. The constructor resolves the database manager and loads the report right away.
 * LoadReport reads products from the master context and batches from the year context, filters the
 * batches by the combo selection and turns them into StockReportItem rows for the grid. The
 * summary counts cover every batch, whatever the filter. The buttons reload, jump to the expiry
 * filter or write the grid's current rows to a CSV file on the Desktop.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;
using ObtaVex.Data;
using ObtaVex.Models;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Windows
{
    public partial class StockReportWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;

        public StockReportWindow()
        {
            InitializeComponent();
            // InitializeComponent has to run before LoadReport, because LoadReport reads
            // FilterCombo and writes to the grid and text blocks.
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            LoadReport();
        }

        private void LoadReport()
        {
            try
            {
                // Products and batches come from separate contexts, so they are joined in memory
                // through the Id-keyed dictionary below rather than in one query. Both contexts
                // are disposed when the try block ends.
                using var yearContext = _databaseManager.GetActiveYearContext();
                using var masterContext = _databaseManager.GetMasterContext();

                // Get all products
                var products = masterContext.Products
                    .AsNoTracking()
                    .ToDictionary(p => p.Id);

                // The strings compared below must match the ComboBoxItem contents exactly; in XAML
                // "&lt; 10" becomes "Low Stock (< 10)". With no selection the report falls back to
                // "All Stock", and any unmatched text also shows every batch.
                var filter = (FilterCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "All Stock";
                // Dates only, so the expiry window includes both ends: with today 1 March,
                // today.AddDays(30) is 31 March, so a batch expiring 31 March qualifies and one
                // expiring 1 April does not.
                var today = DateTime.Today;
                var batches = yearContext.StockBatches.AsQueryable();

                // Each filter is added to the IQueryable, so it runs in the database when ToList
                // executes.
                if (filter == "Low Stock (< 10)")
                    batches = batches.Where(sb => sb.ClosingQty > 0 && sb.ClosingQty < 10);
                else if (filter == "Expiring Soon (30 days)")
                    batches = batches.Where(sb => sb.ClosingQty > 0 && sb.ExpiryDate != null
                        && sb.ExpiryDate <= today.AddDays(30) && sb.ExpiryDate >= today);
                else if (filter == "Out of Stock")
                    batches = batches.Where(sb => sb.ClosingQty <= 0);

                var batchList = batches.ToList();

                var items = batchList.Select(sb =>
                {
                    // A batch whose product is not in the dictionary gets a null product and shows
                    // "N/A".
                    products.TryGetValue(sb.ProductId, out Product? product);

                    // DaysToExpiry is the whole-day difference from today, so a batch that expired
                    // five days ago shows "-5".
                    return new StockReportItem
                    {
                        ProductName = product != null ? product.ItemName : "N/A",
                        BatchNo = sb.BatchNo,
                        ExpiryDateStr = sb.ExpiryDate?.ToString("MMM yyyy") ?? "",
                        StockType = sb.StockType,
                        OpeningQty = sb.OpeningQty,
                        ReceivedQty = sb.ReceivedQty,
                        DespatchedQty = sb.DespatchedQty,
                        ClosingQty = sb.ClosingQty,
                        MRP = sb.MRP.ToString("N2"),
                        DaysToExpiry = sb.ExpiryDate != null
                            ? (sb.ExpiryDate.Value - today).Days.ToString()
                            : "N/A"
                    };
                }).ToList();

                // The export reads this ItemsSource, so it writes exactly the rows the current
                // filter shows.
                ReportGrid.ItemsSource = items;

                // Each summary figure is a separate query over all active products or all batches
                // of the year, with no filter applied.
                TotalProductsText.Text = masterContext.Products.Count(p => p.IsActive).ToString();
                TotalBatchesText.Text = yearContext.StockBatches.Count().ToString();
                // Casting to decimal? makes Sum return null on an empty table, which then shows
                // "0".
                TotalQtyText.Text = yearContext.StockBatches.Sum(sb => (decimal?)sb.ClosingQty)?.ToString("N0") ?? "0";
                LowStockText.Text = yearContext.StockBatches.Count(sb => sb.ClosingQty > 0 && sb.ClosingQty < 10).ToString();
                ExpiryText.Text = yearContext.StockBatches.Count(sb =>
                    sb.ClosingQty > 0 && sb.ExpiryDate != null
                    && sb.ExpiryDate <= today.AddDays(30) && sb.ExpiryDate >= today).ToString();

                StatusText.Text = $"Showing {items.Count} stock batches | Filter: {filter}";
            }
            catch (Exception ex)
            {
                // On failure the grid and summary keep whatever they showed before.
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadReport();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Selects the filter item by its exact text; if none matches, the report just reloads with
        /// the current selection.
        /// </summary>
        private void ExpiryAlert_Click(object sender, RoutedEventArgs e)
        {
            foreach (ComboBoxItem item in FilterCombo.Items)
            {
                if (item.Content?.ToString() == "Expiring Soon (30 days)")
                {
                    FilterCombo.SelectedItem = item;
                    break;
                }
            }
            LoadReport();
        }

        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var lines = new System.Collections.Generic.List<string>
                {
                    "Product,Batch,Expiry,Stock Type,Opening,Received,Despatched,Closing,MRP,Days to Expiry"
                };

                // If no report has been bound, ItemsSource is null and the loop throws, which ends
                // in the "Export failed" message.
                foreach (var item in ReportGrid.ItemsSource)
                {
                    if (item is StockReportItem si)
                    {
                        lines.Add($"{CsvField(si.ProductName)},{CsvField(si.BatchNo)},{CsvField(si.ExpiryDateStr)},{CsvField(si.StockType)},{si.OpeningQty},{si.ReceivedQty},{si.DespatchedQty},{si.ClosingQty},{CsvField(si.MRP)},{CsvField(si.DaysToExpiry)}");
                    }
                }

                // The file name has only the date, so a second export on the same day replaces the
                // first.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"StockReport_{DateTime.Now:yyyyMMdd}.csv");
                File.WriteAllLines(path, lines);
                MessageBox.Show($"Exported to:\n{path}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Quotes a field only if it holds a comma, quote or line break, and doubles inner quotes:
        /// a"b becomes "a""b". An MRP such as 1,234.50 (from N2) gets quoted this way.
        /// </summary>
        private static string CsvField(string? value)
        {
            if (string.IsNullOrEmpty(value)) return value ?? "";
            return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
                ? $"\"{value.Replace("\"", "\"\"")}\""
                : value;
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                this.Close();
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Acts only if the key event was not already handled, so Return does not close the
            // window twice when PreviewKeyDown has handled it.
            if (e.Key == System.Windows.Input.Key.Return && !e.Handled)
            {
                this.Close();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// One grid row. MRP and DaysToExpiry are stored as formatted strings, so the grid and the CSV
    /// show the same text.
    /// </summary>
    public class StockReportItem
    {
        public string ProductName { get; set; } = "";
        public string BatchNo { get; set; } = "";
        public string ExpiryDateStr { get; set; } = "";
        public string StockType { get; set; } = "";
        public decimal OpeningQty { get; set; }
        public decimal ReceivedQty { get; set; }
        public decimal DespatchedQty { get; set; }
        public decimal ClosingQty { get; set; }
        public string MRP { get; set; } = "0.00";
        public string DaysToExpiry { get; set; } = "N/A";
    }
}
