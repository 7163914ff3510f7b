/*
 * A WPF view model that lists the active financial year's product opening stock entries and lets
 * the user create, edit, delete and save one entry together with its batch rows. LoadDataAsync
 * reads the active FY from the master context, loads active products from the master module, and
 * loads that year's stocks with their batches from the active-year context. New and Edit switch
 * into edit mode and fill CurrentBatches; Save validates, then inserts a new record or rewrites
 * the existing one's batches; Cancel leaves edit mode and reloads. Command availability depends on
 * IsEditMode, CurrentItem and CurrentBatch, so changes to these re-notify the commands.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class ProductOpeningStockViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the master context, used for the FY lookup, and the active-year context, used for
    /// all stock reads and writes.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Used here only to fetch the active products for the product combo.
    /// </summary>
    private readonly IMasterModule _masterModule;

    [ObservableProperty]
    private ObservableCollection<ProductOpeningStock> _items = new();

    [ObservableProperty]
    private ProductOpeningStock? _currentItem;

    [ObservableProperty]
    private ObservableCollection<ProductOpeningBatch> _currentBatches = new();

    [ObservableProperty]
    private ProductOpeningBatch? _currentBatch;

    [ObservableProperty]
    private ObservableCollection<Product> _products = new();

    [ObservableProperty]
    private Product? _selectedProduct;

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Zero until LoadDataAsync finds an active FY; it is stamped onto new stock entries and onto
    /// every batch when saving.
    /// </summary>
    [ObservableProperty]
    private int _activeFinancialYearId;

    [ObservableProperty]
    private string _activeFinancialYearName = string.Empty;

    /// <summary>
    /// Sum of PrimaryQty over CurrentBatches; it is set only by RecalculateBatchTotal, ExecuteNew
    /// and ExecuteCancel, so editing a batch quantity does not refresh it by itself.
    /// </summary>
    [ObservableProperty]
    private decimal _batchQtyTotal;

    public IAsyncRelayCommand LoadDataCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand AddBatchCommand { get; }
    public IRelayCommand RemoveBatchCommand { get; }
    public IRelayCommand RecalculateBatchTotalCommand { get; }

    public ProductOpeningStockViewModel(IDatabaseManager databaseManager, IMasterModule masterModule)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _masterModule = masterModule ?? throw new ArgumentNullException(nameof(masterModule));

        LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
        // These can-execute predicates are only re-read when NotifyCanExecuteChanged is raised,
        // which NotifyCommandStates and the property-changed hooks below take care of.
        NewCommand = new RelayCommand(ExecuteNew, () => !IsEditMode);
        EditCommand = new RelayCommand(ExecuteEdit, () => CurrentItem != null && !IsEditMode);
        DeleteCommand = new AsyncRelayCommand(ExecuteDeleteAsync, () => CurrentItem != null && !IsEditMode);
        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, () => IsEditMode && CurrentItem != null);
        CancelCommand = new RelayCommand(ExecuteCancel);
        AddBatchCommand = new RelayCommand(ExecuteAddBatch, () => IsEditMode);
        RemoveBatchCommand = new RelayCommand(ExecuteRemoveBatch, () => IsEditMode && CurrentBatch != null);
        RecalculateBatchTotalCommand = new RelayCommand(RecalculateBatchTotal);
    }

    public async Task LoadDataAsync()
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;

            // Load active financial year
            var activeFY = await _databaseManager.GetMasterContext().FinancialYears
                .FirstOrDefaultAsync(fy => fy.IsActive);

            // Returning here leaves the previously loaded Products and Items in place; the finally
            // block still clears IsBusy.
            if (activeFY == null)
            {
                ErrorMessage = "No active Financial Year found. Please set an active FY first.";
                return;
            }

            ActiveFinancialYearId = activeFY.Id;
            ActiveFinancialYearName = activeFY.Name;

            // Load products for the combo — include all products regardless of FY,
            // so user can create opening stock for any product available in the master.
            var productsList = await _masterModule.GetAllActiveAsync<Product>();
            Products = new ObservableCollection<Product>(
                productsList.OrderBy(p => p.ItemName));

            // Load opening stocks for the active financial year only
            var yearContext = _databaseManager.GetActiveYearContext();
            // Batches are included so that ExecuteEdit can copy them into CurrentBatches without
            // another query.
            var openingStocks = await yearContext.ProductOpeningStocks
                .Where(s => s.FinancialYearId == ActiveFinancialYearId)
                .Include(s => s.Batches)
                .ToListAsync();

            Items = new ObservableCollection<ProductOpeningStock>(openingStocks);

            StatusMessage = $"Loaded {openingStocks.Count} opening stock entries for FY {ActiveFinancialYearName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error loading data: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ExecuteNew()
    {
        CurrentItem = new ProductOpeningStock
        {
            FinancialYearId = ActiveFinancialYearId
        };
        CurrentBatches = new ObservableCollection<ProductOpeningBatch>();
        SelectedProduct = null;
        BatchQtyTotal = 0;
        IsEditMode = true;
        IsNewRecord = true;
        ErrorMessage = null;
        StatusMessage = "New opening stock — select a product and add batch details, press F8 to save";
        NotifyCommandStates();
    }

    private void ExecuteEdit()
    {
        if (CurrentItem == null) return;
        IsEditMode = true;
        IsNewRecord = false;
        // A new collection holding the same batch objects, so adding or removing rows leaves
        // CurrentItem.Batches untouched until save, while edits to a batch's fields change the
        // shared object.
        CurrentBatches = new ObservableCollection<ProductOpeningBatch>(CurrentItem.Batches);
        SelectedProduct = Products.FirstOrDefault(p => p.Id == CurrentItem.ProductId);
        // Brings BatchQtyTotal in line with the copied batches, since nothing else updates it when
        // the collection is replaced.
        RecalculateBatchTotal();
        ErrorMessage = null;
        StatusMessage = "Editing — press F8 to save or Escape to cancel";
        NotifyCommandStates();
    }

    private async Task ExecuteDeleteAsync()
    {
        if (CurrentItem == null) return;

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            var yearContext = _databaseManager.GetActiveYearContext();
            // The record is fetched again by Id with its batches so the removal is applied to an
            // entity tracked by this context.
            var existing = await yearContext.ProductOpeningStocks
                .Include(s => s.Batches)
                .FirstOrDefaultAsync(s => s.Id == CurrentItem.Id);

            if (existing != null)
            {
                yearContext.ProductOpeningStocks.Remove(existing);
                await yearContext.SaveChangesAsync();
            }

            // The entry is dropped from the list even when no database row with that Id was found.
            Items.Remove(CurrentItem);
            CurrentItem = null;
            StatusMessage = "Opening stock deleted successfully";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error deleting: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ExecuteSaveAsync()
    {
        if (CurrentItem == null) return;

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            // Validation runs inside the try, so its early return still reaches the finally and
            // clears IsBusy.
            var validationError = Validate();
            if (!string.IsNullOrEmpty(validationError))
            {
                ErrorMessage = validationError;
                return;
            }

            // Validate has already rejected a null SelectedProduct, so the null-forgiving access
            // cannot fail here.
            CurrentItem.ProductId = SelectedProduct!.Id;
            CurrentItem.FinancialYearId = ActiveFinancialYearId;
            CurrentItem.ModifiedDate = DateTime.Now;

            var yearContext = _databaseManager.GetActiveYearContext();
            if (IsNewRecord)
            {
                CurrentItem.CreatedDate = DateTime.Now;

                // Attach batches
                foreach (var batch in CurrentBatches)
                {
                    batch.FinancialYearId = ActiveFinancialYearId;
                    CurrentItem.Batches.Add(batch);
                }

                yearContext.ProductOpeningStocks.Add(CurrentItem);
                await yearContext.SaveChangesAsync();
                Items.Add(CurrentItem);
            }
            else
            {
                // The edit path loads the tracked row and copies fields onto it instead of
                // attaching CurrentItem to the context.
                var existing = await yearContext.ProductOpeningStocks
                    .Include(s => s.Batches)
                    .FirstOrDefaultAsync(s => s.Id == CurrentItem.Id);

                if (existing != null)
                {
                    existing.ProductId = CurrentItem.ProductId;
                    existing.TotalPrimaryQty = CurrentItem.TotalPrimaryQty;
                    existing.TotalSecondaryQty = CurrentItem.TotalSecondaryQty;
                    existing.ModifiedDate = DateTime.Now;

                    // Sync batches: remove existing batches and re-add all from CurrentBatches
                    existing.Batches.Clear();
                    // Each batch's Id is reset to 0 so it is inserted as a new row; for example,
                    // saving an entry that had 2 batches with 3 rows now on screen clears the two
                    // old rows from the collection and adds three new ones.
                    foreach (var batch in CurrentBatches)
                    {
                        batch.Id = 0; // Let database assign new IDs
                        batch.ProductOpeningStockId = existing.Id;
                        batch.FinancialYearId = ActiveFinancialYearId;
                        existing.Batches.Add(batch);
                    }

                    await yearContext.SaveChangesAsync();
                    // After saving, CurrentItem points to the entity tracked by the context.
                    CurrentItem = existing;
                }
            }

            // This is also reached when the edited record no longer exists; in that case nothing
            // is written, but edit mode is still left.
            IsEditMode = false;
            IsNewRecord = false;
            StatusMessage = "Opening stock saved successfully";
            NotifyCommandStates();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error saving: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ExecuteCancel()
    {
        IsEditMode = false;
        IsNewRecord = false;
        ErrorMessage = null;
        CurrentBatches = new ObservableCollection<ProductOpeningBatch>();
        BatchQtyTotal = 0;
        StatusMessage = "Operation cancelled";
        NotifyCommandStates();
        // Reloading without awaiting discards unsaved field changes on the list's entities; any
        // load error ends up in ErrorMessage rather than being thrown here.
        _ = LoadDataAsync();
    }

    private void ExecuteAddBatch()
    {
        // For a new record CurrentItem.Id is still 0; on save the batch is linked through the
        // parent's Batches collection or given the existing Id.
        var batch = new ProductOpeningBatch
        {
            ProductOpeningStockId = CurrentItem?.Id ?? 0,
            FinancialYearId = ActiveFinancialYearId
        };
        CurrentBatches.Add(batch);
    }

    private void ExecuteRemoveBatch()
    {
        if (CurrentBatch != null)
        {
            CurrentBatches.Remove(CurrentBatch);
            CurrentBatch = null;
            RecalculateBatchTotal();
        }
    }

    /// <summary>
    /// Public so the view can also call it directly after a batch quantity changes.
    /// </summary>
    public void RecalculateBatchTotal()
    {
        BatchQtyTotal = CurrentBatches.Sum(b => b.PrimaryQty);
    }

    private string? Validate()
    {
        if (SelectedProduct == null)
            return "Product is required. Please select a product.";

        // CurrentItem is non-null here because ExecuteSaveAsync checks it before calling Validate.
        if (CurrentItem!.TotalPrimaryQty < 0)
            return "Total primary quantity cannot be negative.";

        // Check for duplicate (same product + same FY)
        if (IsNewRecord)
        {
            // The duplicate check looks only at the loaded Items, which hold just the active FY's
            // entries, and applies only to new records.
            var duplicate = Items.Any(i => i.ProductId == SelectedProduct.Id);
            if (duplicate)
                return $"Opening stock already exists for product '{SelectedProduct.ItemName}' in FY {ActiveFinancialYearName}.";
        }

        // Check that batch quantities sum up to the total
        if (CurrentBatches.Count == 0 && CurrentItem.TotalPrimaryQty > 0)
            return "At least one batch entry is required when total quantity is greater than zero.";

        foreach (var batch in CurrentBatches)
        {
            if (string.IsNullOrWhiteSpace(batch.BatchNo))
                return "All batches must have a batch number.";

            if (batch.PrimaryQty < 0)
                return $"Batch '{batch.BatchNo}' quantity cannot be negative.";
        }

        // Exact decimal comparison; for example, batches of 10 and 5.5 against a total of 15 fail,
        // and the message shows 15.500 against 15.000.
        RecalculateBatchTotal();
        if (BatchQtyTotal != CurrentItem.TotalPrimaryQty)
        {
            return $"Sum of batch quantities ({BatchQtyTotal:N3}) does not match the product-level total quantity ({CurrentItem.TotalPrimaryQty:N3}). " +
                   $"Please adjust batch quantities or the total quantity.";
        }

        return null;
    }

    /// <summary>
    /// Selecting a different entry changes whether Edit, Delete and Save are available.
    /// </summary>
    partial void OnCurrentItemChanged(ProductOpeningStock? value)
    {
        NotifyCommandStates();
    }

    partial void OnCurrentBatchChanged(ProductOpeningBatch? value)
    {
        // Only RemoveBatch depends on CurrentBatch, so only that command is re-notified.
        RemoveBatchCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedProductChanged(Product? value)
    {
        // Writes the chosen product straight onto the entry; ExecuteSaveAsync sets ProductId again
        // from SelectedProduct before saving.
        if (value != null && CurrentItem != null)
        {
            CurrentItem.ProductId = value.Id;
        }
    }

    partial void OnIsEditModeChanged(bool value)
    {
        NotifyCommandStates();
    }

    /// <summary>
    /// Raised after every change to edit mode or the current item, so the view's buttons and key
    /// bindings follow the predicates set up in the constructor.
    /// </summary>
    private void NotifyCommandStates()
    {
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        AddBatchCommand.NotifyCanExecuteChanged();
        RemoveBatchCommand.NotifyCanExecuteChanged();
    }
}
