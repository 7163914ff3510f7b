/*
 * Searches the active year's stock batches for a typed batch number, shows the matches in a grid
 * and hands the chosen row to the ledger launcher. Search_Click queries Primary batches in the
 * year context and can drop zero-stock rows. Product code, name and pack come from the master
 * context, a separate context, and are joined to the batches in memory. Enter in the search box,
 * Enter in the grid, a double-click and the button each lead into either Search_Click or
 * OpenSelectedLedger. The status text shows guidance, counts and error messages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports;

/// <summary>
/// Read-only Batch History search. Lists every product batch matching a batch number (active Primary
/// rows by default) and opens that batch's product ledger pre-focused on the chosen batch.
/// </summary>
public partial class BatchHistoryView : UserControl
{
    /// <summary>
    /// Caps the rows shown; the query asks for one more than this so it can tell whether more
    /// matches exist.
    /// </summary>
    private const int ResultLimit = 500;

    public BatchHistoryView()
    {
        InitializeComponent();
        StatusText.Text = "Type a batch number and press Search.";
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking Enter handled stops it travelling further once it has been turned into a
            // search.
            e.Handled = true;
            Search_Click(sender, e);
        }
    }

    private void ResultGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Caught in the Preview phase so the DataGrid's own Enter handling, which moves the
            // selection to the next row, does not run first.
            e.Handled = true;
            OpenSelectedLedger();
        }
    }

    private void ResultGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelectedLedger();

    private void OpenLedger_Click(object sender, RoutedEventArgs e) => OpenSelectedLedger();

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        string search = SearchBox.Text.Trim();
        if (search.Length == 0)
        {
            ResultGrid.ItemsSource = null;
            StatusText.Text = "Type a batch number and press Search.";
            return;
        }

        try
        {
            var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
            using var ydb = dbManager.GetActiveYearContext();
            using var mdb = dbManager.GetMasterContext();

            // Both sides are lowercased so the match ignores case, and the ToLower inside the
            // lambda runs as part of the database query.
            string needle = search.ToLowerInvariant();
            var query = ydb.StockBatches.AsNoTracking()
                .Where(b => b.StockType == "Primary" && b.BatchNo.ToLower().Contains(needle));
            // IsChecked is a bool?, so both an unchecked and an indeterminate box keep this filter
            // and hide batches whose closing quantity is zero.
            if (IncludeZeroCheck.IsChecked != true)
                query = query.Where(b => b.ClosingQty != 0);

            var batches = query.OrderBy(b => b.BatchNo).ThenBy(b => b.ProductId)
                .Select(b => new
                {
                    b.ProductId,
                    b.BatchNo,
                    b.ExpiryDate,
                    b.MRP,
                    b.SaleRate,
                    b.PurchaseRate,
                    b.ClosingQty,
                    b.ClosingFreeQty,
                })
                .Take(ResultLimit + 1)
                .ToList();

            // Example: 501 rows come back, so truncated is true and the list is cut to the first
            // 500; exactly 500 rows means nothing was cut.
            bool truncated = batches.Count > ResultLimit;
            if (truncated) batches = batches.Take(ResultLimit).ToList();

            // Product details are fetched in one query for the distinct ids and looked up in
            // memory by id.
            var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
            var products = mdb.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .Select(p => new { p.Id, p.Code, p.ItemName, p.Pack })
                .ToList()
                .ToDictionary(p => p.Id);

            var rows = new List<BatchHistoryRow>(batches.Count);
            foreach (var b in batches)
            {
                // A batch whose product is not found still gets a row, with an empty code and a
                // placeholder name built from its product id.
                products.TryGetValue(b.ProductId, out var product);
                rows.Add(new BatchHistoryRow
                {
                    ProductId = b.ProductId,
                    ProductCode = product?.Code ?? string.Empty,
                    ProductName = product?.ItemName ?? $"Product #{b.ProductId}",
                    Pack = product?.Pack,
                    BatchNo = b.BatchNo,
                    ExpiryDate = b.ExpiryDate,
                    Mrp = b.MRP,
                    SaleRate = b.SaleRate,
                    PurchaseRate = b.PurchaseRate,
                    ClosingQty = b.ClosingQty,
                    ClosingFreeQty = b.ClosingFreeQty,
                });
            }

            // With no matches the grid is emptied and the status reads "0 batch row(s)".
            ResultGrid.ItemsSource = rows;
            StatusText.Text = truncated
                ? $"Showing the first {ResultLimit} matches. Type more of the batch number to narrow the list."
                : $"{rows.Count} batch row(s). Double-click a row to open its product ledger for that batch.";
        }
        catch (Exception ex)
        {
            // A failure only shows its message; the grid keeps whatever it showed before the
            // search.
            StatusText.Text = ex.Message;
        }
    }

    private void OpenSelectedLedger()
    {
        // Stops with a prompt when nothing, or something other than a result row, is selected.
        if (ResultGrid.SelectedItem is not BatchHistoryRow row)
        {
            StatusText.Text = "Select a batch row first.";
            return;
        }

        HelpLedgerLauncher.OpenItemLedger(row.ProductId, row.ProductName, row.BatchNo);
    }

    /// <summary>
    /// Row shape bound to the grid; init-only, so each row is fixed once built, and
    /// OpenSelectedLedger reads its ProductId, ProductName and BatchNo.
    /// </summary>
    private sealed class BatchHistoryRow
    {
        public int ProductId { get; init; }
        public string ProductCode { get; init; } = string.Empty;
        public string ProductName { get; init; } = string.Empty;
        public string? Pack { get; init; }
        public string BatchNo { get; init; } = string.Empty;
        public DateTime? ExpiryDate { get; init; }
        public decimal Mrp { get; init; }
        public decimal SaleRate { get; init; }
        public decimal PurchaseRate { get; init; }
        public decimal ClosingQty { get; init; }
        public decimal ClosingFreeQty { get; init; }
    }
}
