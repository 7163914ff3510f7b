/*
 * Backs a stock transfer entry form that moves a quantity of one product from a source batch into
 * a different destination batch. Constructing the model starts a fresh entry, which clears every
 * field and asynchronously fetches the next transfer number. The Set methods fill in the product
 * and batches, and choosing a product clears both batches. Saving validates the fields, builds a
 * transfer DTO and passes it to the transaction engine. Save is enabled only while editing and not
 * busy, and the IsEditMode and IsBusy change hooks keep that state current.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using System;
using System.Threading.Tasks;

namespace ObtaVex.ViewModels
{
    public partial class StockTransferViewModel : ObservableObject
    {
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly IDatabaseManager _databaseManager;

        [ObservableProperty] private string _transferNo = string.Empty;
        [ObservableProperty] private DateTime _transferDate = DateTime.Now;

        // Product
        [ObservableProperty] private int? _productId;
        [ObservableProperty] private string _productName = string.Empty;

        // From batch
        [ObservableProperty] private string _fromBatch = string.Empty;
        /// <summary>
        /// Taken from the chosen source batch's ClosingQty and used by Validate as the upper limit
        /// for Qty; it stays 0 until a source batch is picked, so any positive Qty fails until
        /// then.
        /// </summary>
        [ObservableProperty] private decimal _fromBatchAvailableQty;

        // To batch
        [ObservableProperty] private string _toBatch = string.Empty;

        // Qty
        [ObservableProperty] private decimal _qty;
        [ObservableProperty] private string? _remarks;

        [ObservableProperty] private bool _isEditMode;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private string _errorMessage;
        [ObservableProperty] private string _statusMessage = "Ready";

        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand NewCommand { get; }
        public IRelayCommand CancelCommand { get; }

        public StockTransferViewModel(ITransactionEngine transactionEngine, IDocumentSeriesService documentSeriesService, IDatabaseManager databaseManager)
        {
            _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
            _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
            NewCommand = new RelayCommand(ExecuteNew);
            CancelCommand = new RelayCommand(ExecuteCancel);

            ExecuteNew();
        }

        /// <summary>
        /// The generated setters call these hooks; without them the Save button would keep a stale
        /// enabled state after save or cancel flips IsEditMode, or while a save is running.
        /// </summary>
        partial void OnIsEditModeChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

        partial void OnIsBusyChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();

        private void ExecuteNew()
        {
            TransferNo = string.Empty;
            TransferDate = DateTime.Now;
            ProductId = null;
            ProductName = string.Empty;
            FromBatch = string.Empty;
            FromBatchAvailableQty = 0;
            ToBatch = string.Empty;
            Qty = 0;
            Remarks = null;
            ErrorMessage = null;
            IsEditMode = true;
            StatusMessage = "New Stock Transfer — enter details and press F8 to save";
            // The number request is not awaited, so TransferNo fills in later. Failures are
            // absorbed inside GenerateTransferNumberAsync, so ExecuteNew neither waits nor throws
            // here.
            _ = GenerateTransferNumberAsync();
        }

        private void ExecuteCancel()
        {
            IsEditMode = false;
            ErrorMessage = null;
            StatusMessage = "Cancelled";
        }

        private bool CanExecuteSave() => IsEditMode && !IsBusy;

        private async Task ExecuteSaveAsync()
        {
            try
            {
                // Setting IsBusy disables SaveCommand through OnIsBusyChanged, so a second save
                // cannot start until the finally block clears it, and that also happens on the
                // validation early return.
                IsBusy = true;
                ErrorMessage = null;

                var validationError = Validate();
                if (!string.IsNullOrEmpty(validationError))
                {
                    ErrorMessage = validationError;
                    return;
                }

                var dto = new StockTransferDto
                {
                    TransferDate  = TransferDate,
                    ProductId     = ProductId!.Value,
                    FromBatch     = FromBatch,
                    ToBatch       = ToBatch,
                    Qty           = Qty,
                    Remarks       = Remarks
                };

                // The number shown in the status comes from the engine's result; the DTO does not
                // carry the pre-generated TransferNo.
                var result = await _transactionEngine.SaveStockTransfer(dto);

                // Leaving edit mode disables Save so the same entry is not saved twice. An
                // exception skips this line and leaves the form editable for a retry.
                IsEditMode = false;
                StatusMessage = $"Stock Transfer saved — Transfer No: {result.TransferNo}";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error saving stock transfer: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        public void SetProduct(Product product)
        {
            if (product == null) return;
            ProductId = product.Id;
            ProductName = product.ItemName;
            // Batches chosen for the previous product no longer apply, so both batch fields and
            // the available-quantity limit are reset.
            FromBatch = string.Empty;
            FromBatchAvailableQty = 0;
            ToBatch = string.Empty;
        }

        public void SetFromBatch(StockBatch batch)
        {
            if (batch == null) return;
            FromBatch = batch.BatchNo;
            FromBatchAvailableQty = batch.ClosingQty;
        }

        public void SetToBatch(StockBatch batch)
        {
            if (batch == null) return;
            ToBatch = batch.BatchNo;
        }

        public void SetToBatchManual(string? batchNo)
        {
            // A null entry becomes empty, so Validate reports that To Batch is required instead of
            // failing on null.
            ToBatch = batchNo ?? string.Empty;
        }

        private string? Validate()
        {
            // Checks run in order and the first failure is returned; null means valid. For
            // example, FromBatch "B1" with ToBatch "b1" fails the same-batch check because case is
            // ignored, and Qty 12 against an available 10 fails the last check.
            if (ProductId == null || ProductId <= 0)
                return "Please select a product.";
            if (string.IsNullOrWhiteSpace(FromBatch))
                return "From Batch is required.";
            if (string.IsNullOrWhiteSpace(ToBatch))
                return "To Batch is required.";
            if (FromBatch.Equals(ToBatch, StringComparison.OrdinalIgnoreCase))
                return "From Batch and To Batch cannot be the same.";
            if (Qty <= 0)
                return "Quantity must be greater than zero.";
            if (Qty > FromBatchAvailableQty)
                return $"Transfer quantity ({Qty}) exceeds available stock ({FromBatchAvailableQty}) in source batch.";
            return null;
        }

        public async Task GenerateTransferNumberAsync()
        {
            try
            {
                TransferNo = await _documentSeriesService.GetNextNumber(DocumentType.StockTransfer);
            }
            catch
            {
                // Any failure leaves the number blank, so the form still opens without one.
                TransferNo = string.Empty;
            }
        }
    }
}
