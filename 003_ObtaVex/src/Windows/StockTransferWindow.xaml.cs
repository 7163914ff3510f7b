using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;
using ObtaVex.Data;

namespace ObtaVex.Windows
{
    public partial class StockTransferWindow : Window
    {
        private readonly IDatabaseManager _databaseManager;
        private MasterDbContext? _masterContext;
        private FinancialYearService? _financialYearService;

        public StockTransferWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            _masterContext = _databaseManager.GetMasterContext();
            _financialYearService = new FinancialYearService(_masterContext);
        }

        /// <summary>
        /// The transfer date must fall inside the current financial year; the check runs before a
        /// number is drawn, so a rejected date uses up no transfer number.
        /// </summary>
        public StockTransfer CreateStockTransfer(int productId, decimal qty, string fromLocation, string toLocation, DateTime transferDate, string? remarks = null)
        {
            if (_financialYearService == null)
            {
                throw new InvalidOperationException("Database is not initialized.");
            }

            // Throws for dates outside the current year; the field label goes into that message.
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

            // The number is taken before the save, so a failed save leaves a gap in the transfer
            // sequence.
            var docNumberService = new ObtaVex.Services.DocumentNumberService(_databaseManager);
            transfer.TransferNo = docNumberService.GetNextNumber(DocumentType.StockTransfer);

            // The year context is opened per call and disposed in finally, whether the save
            // succeeds or throws.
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
