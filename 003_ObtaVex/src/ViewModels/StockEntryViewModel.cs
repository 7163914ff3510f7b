/*
 * Holds one stock addition or removal form and saves it through ITransactionEngine. The
 * constructor builds the commands and then starts a fresh entry, which also asks
 * IDocumentSeriesService for an entry number in the background. SaveCommand is enabled only while
 * IsEditMode is true and IsBusy is false, and the generated change hooks refresh it whenever
 * either flag flips. Product and batch details arrive through SetProduct and SetBatch. Saving
 * validates first and then sends a StockAdjustmentDto; success leaves edit mode, and failures go
 * to ErrorMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// ViewModel for stock entry (addition, opening stock) screen.
    /// Handles product selection, batch details, and stock ledger entry.
    /// </summary>
    public partial class StockEntryViewModel : ObservableObject
    {
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly IDatabaseManager _databaseManager;

        public StockEntryViewModel(
            ITransactionEngine transactionEngine,
            IDocumentSeriesService documentSeriesService,
            IDatabaseManager databaseManager)
        {
            _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
            _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

            // Commands must exist before ExecuteNew runs below, because setting IsEditMode there
            // calls SaveCommand.NotifyCanExecuteChanged through the change hook.
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
            NewCommand = new RelayCommand(ExecuteNew);
            CancelCommand = new RelayCommand(ExecuteCancel);

            // Start a new entry with a generated number and today's date
            ExecuteNew();
        }

        [ObservableProperty]
        private string _entryNo = string.Empty;

        [ObservableProperty]
        private DateTime _entryDate = DateTime.Now;

        [ObservableProperty]
        private int? _productId;

        [ObservableProperty]
        private string _productName = string.Empty;

        [ObservableProperty]
        private string _batchNo = string.Empty;

        [ObservableProperty]
        private DateTime? _expiryDate;

        [ObservableProperty]
        private decimal _qty;

        /// <summary>
        /// Qty is always entered as a positive number; this flag carries whether stock is added or
        /// removed.
        /// </summary>
        [ObservableProperty]
        private bool _isAddition = true;

        [ObservableProperty]
        private string? _remarks;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand NewCommand { get; }
        public IRelayCommand CancelCommand { get; }

        partial void OnIsEditModeChanged(bool value)
        {
            // Keeps the Save button's enabled state in step with CanExecuteSave whenever edit mode
            // starts or ends.
            SaveCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsBusyChanged(bool value)
        {
            SaveCommand.NotifyCanExecuteChanged();
        }

        private void ExecuteNew()
        {
            // Every form field is reset here, so a New after a save or cancel starts clean, and
            // IsEditMode turning true re-enables Save.
            EntryNo = string.Empty;
            EntryDate = DateTime.Now;
            ProductId = null;
            ProductName = string.Empty;
            BatchNo = string.Empty;
            ExpiryDate = null;
            Qty = 0;
            IsAddition = true;
            Remarks = null;
            ErrorMessage = null;
            IsEditMode = true;
            StatusMessage = "New Stock Entry — enter details and press F8 to save";

            // Fire-and-forget async entry number generation
            _ = GenerateEntryNumberAsync();
        }

        private void ExecuteCancel()
        {
            // Only leaves edit mode: field values stay on screen, and Save remains disabled until
            // New is run again.
            IsEditMode = false;
            ErrorMessage = null;
            StatusMessage = "Cancelled";
        }

        private bool CanExecuteSave()
        {
            return IsEditMode && !IsBusy;
        }

        private async Task ExecuteSaveAsync()
        {
            try
            {
                // Setting IsBusy before any await disables Save for the whole call, so a second
                // press cannot start a duplicate save.
                IsBusy = true;
                ErrorMessage = null;

                var validationError = Validate();
                if (!string.IsNullOrEmpty(validationError))
                {
                    ErrorMessage = validationError;
                    // Returning here still passes through the finally block, so IsBusy is cleared
                    // and Save becomes usable again for a corrected entry.
                    return;
                }

                // The form's EntryNo is not part of the dto; the number shown after saving is
                // taken from the returned entry.
                var dto = new StockAdjustmentDto
                {
                    EntryDate = EntryDate,
                    ProductId = ProductId!.Value,
                    BatchNo = BatchNo,
                    ExpiryDate = ExpiryDate,
                    Qty = Qty,
                    IsAddition = IsAddition,
                    Remarks = Remarks
                };

                var entry = await _transactionEngine.SaveStockAdjustment(dto);

                // Only a successful save leaves edit mode; after an exception IsEditMode stays
                // true, so the user can retry without re-entering data.
                IsEditMode = false;
                StatusMessage = $"Stock Entry saved — Entry No: {entry.EntryNo}";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error saving stock entry: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Sets the product for the stock entry (auto-populated from product search).
        /// </summary>
        public void SetProduct(Product product)
        {
            // A null product is ignored and the current selection is kept.
            if (product == null) return;
            ProductId = product.Id;
            ProductName = product.ItemName;
        }

        /// <summary>
        /// Sets batch details for the stock entry (auto-populated from batch search).
        /// </summary>
        public void SetBatch(StockBatch batch)
        {
            // A null batch is ignored; otherwise both batch number and expiry are replaced,
            // including with a null expiry from the batch.
            if (batch == null) return;
            BatchNo = batch.BatchNo;
            ExpiryDate = batch.ExpiryDate;
        }

        private string? Validate()
        {
            // Checks run in order and the first failure is returned; ExpiryDate and Remarks are
            // optional and never checked.
            if (ProductId == null || ProductId <= 0)
                return "Please select a product.";

            if (string.IsNullOrWhiteSpace(BatchNo))
                return "Batch No is required.";

            // Zero and negative quantities are rejected; a removal is made with IsAddition false,
            // not with a negative Qty.
            if (Qty <= 0)
                return "Quantity must be greater than zero.";

            return null;
        }

        public async Task GenerateEntryNumberAsync()
        {
            try
            {
                EntryNo = await _documentSeriesService.GetNextNumber(DocumentType.StockEntry);
            }
            catch
            {
                // Any failure leaves a blank entry number instead of throwing, so callers,
                // including the discarded call in ExecuteNew, never observe an exception.
                EntryNo = string.Empty;
            }
        }
    }
}
