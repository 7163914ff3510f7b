/*
 * Records direct stock additions for the current financial year and lists, deletes and exports
 * them. Products come from the master context, while entries and stock batches live in the
 * active-year context; each load or save opens its own short-lived context. Saving a new entry
 * adds a StockEntry and raises the matching Primary batch's received and closing quantities in one
 * SaveChanges, and deleting an entry reverses that. The grid shows StockEntryRow strings built
 * from the stored entries, and the CSV export and delete both work from those rows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;
using ObtaVex.Models;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows
{
    public partial class StockEntryWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Held for the window's lifetime so the FinancialYearService built on it can answer
        /// CurrentYear; the other methods open their own contexts instead.
        /// </summary>
        private MasterDbContext _masterContext;
        private FinancialYearService _financialYearService;
        
        /// <summary>
        /// InitializeDatabase must run before LoadEntries, which returns early while the
        /// financial-year service is still null.
        /// </summary>
        public StockEntryWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            InitializeDatabase();
            EntryDatePicker.SelectedDate = DateTime.Today;
            LoadProducts();
            LoadEntries();
        }
        
        private void InitializeDatabase()
        {
            _masterContext = _databaseManager.GetMasterContext();
            _financialYearService = new FinancialYearService(_masterContext);
        }
        
        /// <summary>
        /// Binds anonymous {Id, ItemName} items so the combo shows names while SelectedValue holds
        /// the int Id that Save_Click casts back with (int).
        /// </summary>
        private void LoadProducts()
        {
            using var ctx = _databaseManager.GetMasterContext();
            var products = ctx.Products.Where(p => p.IsActive).OrderBy(p => p.ItemName)
                .Select(p => new { p.Id, p.ItemName }).ToList();
            ProductCombo.ItemsSource = products;
            ProductCombo.DisplayMemberPath = "ItemName";
            ProductCombo.SelectedValuePath = "Id";
        }
        
        /// <summary>
        /// Lists the current year's entries with the newest date first, ties broken by the higher
        /// Id, turning each into a display row whose product name is read from the master context
        /// by ProductId.
        /// </summary>
        private void LoadEntries()
        {
            if (_financialYearService == null) return;
            try
            {
                var fy = _financialYearService.CurrentYear;
                using var ctx = _databaseManager.GetActiveYearContext();
                using var master = _databaseManager.GetMasterContext();
                
                var entries = ctx.StockEntries.Where(e => e.FinancialYearId == fy.Id)
                    .OrderByDescending(e => e.EntryDate).ThenByDescending(e => e.Id).ToList();
                
                EntriesGrid.ItemsSource = entries.Select(e => new StockEntryRow
                {
                    EntryDateStr = e.EntryDate.ToString("dd-MMM-yyyy"),
                    EntryNo = e.EntryNo ?? $"E{e.Id}",
                    ProductName = master.Products.AsNoTracking().FirstOrDefault(p => p.Id == e.ProductId)?.ItemName ?? "N/A",
                    BatchNo = e.BatchNo ?? "",
                    Qty = e.Qty.ToString("N2"),
                    Remarks = e.Remarks ?? ""
                }).ToList();
                
                StatusText.Text = $"Total entries: {entries.Count}";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Resets the form to a blank new entry; Save_Click also calls it after a successful save.
        /// </summary>
        private void NewEntry_Click(object sender, RoutedEventArgs e)
        {
            ProductCombo.SelectedValue = null;
            BatchText.Clear();
            QtyText.Text = "0";
            EntryDatePicker.SelectedDate = DateTime.Today;
            ProductCombo.Focus();
        }
        
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_financialYearService == null) return;
            try
            {
                if (ProductCombo.SelectedValue == null)
                {
                    MessageBox.Show("Please select a product.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    ProductCombo.Focus(); return;
                }
                // The box starts at "0", which fails the qty <= 0 test, so a quantity must be
                // typed before saving.
                if (!decimal.TryParse(QtyText.Text, out decimal qty) || qty <= 0)
                {
                    MessageBox.Show("Enter valid quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    QtyText.Focus(); return;
                }
                if (!EntryDatePicker.SelectedDate.HasValue)
                {
                    MessageBox.Show("Select a date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    EntryDatePicker.Focus(); return;
                }
                
                int productId = (int)ProductCombo.SelectedValue;
                var batchNo = BatchText.Text.Trim();
                var date = EntryDatePicker.SelectedDate.Value;
                
                // Validate date is in current financial year - block save if not
                var fy = _financialYearService.CurrentYear;
                _financialYearService.EnsureDateInCurrentYear(date, "Entry Date");
                
                // The entry number is requested from DocumentNumberService before the entry is
                // added to the context.
                var documentNumberService = new DocumentNumberService(_databaseManager);
                using var ctx = _databaseManager.GetActiveYearContext();
                
                // A blank batch text maps to the name BATCH-yyyyMMdd, and the lookup uses that same
                // name, so later blank-batch saves on the same day reuse the dated batch. The entry
                // keeps the batch name, so deleting it takes the quantity back from that batch.
                var batchName = string.IsNullOrWhiteSpace(batchNo) ? $"BATCH-{DateTime.Now:yyyyMMdd}" : batchNo;
                var entry = new StockEntry
                {
                    ProductId = productId,
                    Qty = qty,
                    BatchNo = batchName,
                    EntryDate = date,
                    FinancialYearId = fy.Id,
                    EntryNo = documentNumberService.GetNextNumber(DocumentType.StockEntry),
                    Remarks = "Direct stock addition"
                };
                ctx.StockEntries.Add(entry);
                
                // Only the Primary stock type is matched; a new batch starts at zero so the two
                // increments below give it exactly this entry's quantity.
                var batch = ctx.StockBatches.FirstOrDefault(sb => sb.ProductId == productId && sb.BatchNo == batchName && sb.StockType == "Primary");
                if (batch == null)
                {
                    batch = new StockBatch
                    {
                        ProductId = productId,
                        BatchNo = batchName,
                        StockType = "Primary",
                        OpeningQty = 0,
                        ReceivedQty = 0,
                        DespatchedQty = 0,
                        ClosingQty = 0
                    };
                    ctx.StockBatches.Add(batch);
                }
                batch.ReceivedQty += qty;
                batch.ClosingQty += qty;
                // One SaveChanges writes the new entry together with the batch change or new
                // batch.
                ctx.SaveChanges();
                
                MessageBox.Show("Stock entry saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                NewEntry_Click(sender, e);
                LoadEntries();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Removes the selected entry after a Yes confirmation and reloads the grid whether or not
        /// a stored entry was found.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var selected = EntriesGrid.SelectedItem as StockEntryRow;
            if (selected == null) return;
            if (MessageBox.Show("Delete this entry?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    using var ctx = _databaseManager.GetActiveYearContext();
                    // Matches either a stored EntryNo or, for rows shown as "E42", the Id left
                    // after removing "E" from the text.
                    var entry = ctx.StockEntries.FirstOrDefault(en => en.EntryNo == selected.EntryNo || en.Id.ToString() == selected.EntryNo.Replace("E", ""));
                    if (entry != null)
                    {
                        // The received and closing quantities added to the batch when the entry was
                        // saved are taken back in the same SaveChanges call that removes the entry.
                        var batch = ctx.StockBatches.FirstOrDefault(sb => sb.ProductId == entry.ProductId && sb.BatchNo == entry.BatchNo && sb.StockType == "Primary");
                        if (batch != null)
                        {
                            batch.ReceivedQty -= entry.Qty;
                            batch.ClosingQty -= entry.Qty;
                        }
                        ctx.StockEntries.Remove(entry);
                        ctx.SaveChanges();
                    }
                    LoadEntries();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadEntries();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        
        /// <summary>
        /// Writes the rows currently in the grid to a dated CSV file on the desktop; WriteAllLines
        /// replaces any file of that name, so a second export on the same day overwrites the first.
        /// </summary>
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var lines = new System.Collections.Generic.List<string> { "Date,Entry No,Product,Batch,Qty,Remarks" };
                foreach (var item in (System.Collections.IList)EntriesGrid.ItemsSource)
                    if (item is StockEntryRow r) lines.Add($"{CsvField(r.EntryDateStr)},{CsvField(r.EntryNo)},{CsvField(r.ProductName)},{CsvField(r.BatchNo)},{CsvField(r.Qty)},{CsvField(r.Remarks)}");
                
                var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), $"StockEntries_{DateTime.Now:yyyyMMdd}.csv");
                System.IO.File.WriteAllLines(path, lines);
                MessageBox.Show($"Exported to:\n{path}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
        
        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes:
        /// a,"b" becomes "a,""b""". Null and empty values come back as they are.
        /// </summary>
        private static string CsvField(string value)
        {
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        
        /// <summary>
        /// F10 reaches WPF as Key.System with the real key in SystemKey, so that is unwrapped
        /// before comparing; marking the event handled here keeps Window_KeyDown from running the
        /// same action again.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F10) { Save_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
        }

        /// <summary>
        /// Acts only on events that PreviewKeyDown left unhandled, using the same F10 unwrapping.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.F10 && !e.Handled) { Save_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.Escape && !e.Handled) { Close(); e.Handled = true; return; }
        }
    }
    
    /// <summary>
    /// Grid row of display strings only; Qty holds the already formatted text, and EntryNo is what
    /// Delete_Click matches against the database.
    /// </summary>
    public class StockEntryRow
    {
        public string EntryDateStr { get; set; } = "";
        public string EntryNo { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string BatchNo { get; set; } = "";
        public string Qty { get; set; } = "0";
        public string Remarks { get; set; } = "";
    }
}
