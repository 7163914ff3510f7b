/*
 * Runs a stock transfer form for one product. The constructor loads active products into the
 * product list, and picking a product loads that product's batches that still hold stock from the
 * active-year database. The batch choices and the typed target batch are passed to the view model,
 * which is bound as the form's data context. CreateStockTransfer works apart from the form: it
 * checks the date against the current financial year, numbers the transfer and saves it in the
 * active-year database.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;
using ObtaVex.Data;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class StockTransferWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;
        private MasterDbContext? _masterContext;
        private FinancialYearService? _financialYearService;
        private readonly StockTransferViewModel _viewModel;

        public StockTransferWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // The master context and financial-year service are created before the view model, so
            // CreateStockTransfer can use them as soon as the window exists.
            InitializeDatabase();
            _viewModel = new StockTransferViewModel(App.Services.GetRequiredService<ITransactionEngine>(),
                App.Services.GetRequiredService<IDocumentSeriesService>(), _databaseManager);
            ((FrameworkElement)Content).DataContext = _viewModel;
            using var ctx = _databaseManager.GetMasterContext();
            // Products come from the master database while batches come from the active-year
            // database; only active products are listed, sorted by item name.
            ProductCombo.ItemsSource = ctx.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ItemName).ToList();
        }

        private void ProductCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProductCombo.SelectedItem is not Product product) return;
            _viewModel.SetProduct(product);
            using var ctx = _databaseManager.GetActiveYearContext();
            // Only batches of this product with a closing quantity above zero are offered as
            // sources, so an empty batch cannot be picked to transfer from.
            FromBatchCombo.ItemsSource = ctx.StockBatches.AsNoTracking()
                .Where(b => b.ProductId == product.Id && b.ClosingQty > 0).OrderBy(b => b.BatchNo).ToList();
        }

        private void FromBatchCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FromBatchCombo.SelectedItem is StockBatch batch) _viewModel.SetFromBatch(batch);
        }

        /// <summary>
        /// The null check matters because _viewModel is assigned after InitializeComponent, so a
        /// text change raised while the XAML loads would otherwise reach a null field.
        /// </summary>
        private void ToBatchText_TextChanged(object sender, TextChangedEventArgs e) => _viewModel?.SetToBatchManual(ToBatchText.Text);

        private void InitializeDatabase()
        {
            _masterContext = _databaseManager.GetMasterContext();
            _financialYearService = new FinancialYearService(_masterContext);
        }

        public StockTransfer CreateStockTransfer(int productId, decimal qty, string fromLocation, string toLocation, DateTime transferDate, string? remarks = null)
        {
            if (_financialYearService == null)
            {
                throw new InvalidOperationException("Database is not initialized.");
            }

            // The date is checked before the record is built, numbered or saved.
            _financialYearService.EnsureDateInCurrentYear(transferDate, "Transfer Date");

            var currentFY = _financialYearService.CurrentYear;
            var transfer = new StockTransfer
            {
                ProductId = productId,
                Qty = qty,
                FromLocation = fromLocation,
                ToLocation = toLocation,
                Remarks = remarks,
                TransferDate = transferDate,
                FinancialYearId = currentFY.Id
            };

            var docNumberService = new ObtaVex.Services.DocumentNumberService(_databaseManager);
            transfer.TransferNo = docNumberService.GetNextNumber(DocumentType.StockTransfer);

            // The year context is disposed in the finally block whether SaveChanges succeeds or
            // throws; the returned transfer object stays usable after that.
            var yearContext = _databaseManager.GetActiveYearContext();
            try
            {
                yearContext.StockTransfers.Add(transfer);
                yearContext.SaveChanges();
                return transfer;
            }
            finally
            {
                yearContext?.Dispose();
            }
        }
    }
}
