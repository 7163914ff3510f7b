/*
 * Provides a generic base view model for transaction entry screens: a header object, an editable
 * list of line items, status and error text, and three history lists for a side panel. Derived
 * classes perform the actual save in OnSaveAsync and may override header and line creation,
 * validation, and the hooks for new transactions and line selection. The constructor builds the
 * commands, and the generated change handlers for IsSaving, IsEditMode and CurrentLineItem refresh
 * which commands are enabled. The three history loads share one cancellation source, so starting
 * another load, starting a new transaction or cancelling discards the result of any load still
 * awaiting.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels.Base;

public abstract partial class TransactionViewModelBase<THeader, TItem> : ObservableObject
    where THeader : class, new()
    where TItem : class, new()
{
    /// <summary>
    /// Each [ObservableProperty] field generates a public property with change notification, and
    /// ExecuteNew replaces these objects and collections with new instances rather than clearing
    /// them.
    /// </summary>
    [ObservableProperty]
    private THeader _header = new();
    
    [ObservableProperty]
    private ObservableCollection<TItem> _lineItems = new();
    
    /// <summary>
    /// Changes to the selected line re-evaluate RemoveLineCommand through OnCurrentLineItemChanged.
    /// </summary>
    [ObservableProperty]
    private TItem? _currentLineItem;
    
    [ObservableProperty]
    private bool _isBusy;
    
    /// <summary>
    /// While true, this blocks re-entry into ExecuteSaveAsync and disables SaveCommand.
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;
    
    [ObservableProperty]
    private string _statusMessage = "Ready";
    
    [ObservableProperty]
    private string? _errorMessage;
    
    /// <summary>
    /// Starts false, so Save stays disabled and Print enabled until ExecuteNew turns edit mode on.
    /// </summary>
    [ObservableProperty]
    private bool _isEditMode;

    /// <summary>
    /// A load clears this only when its own token was not cancelled, so a superseded load leaves
    /// the flag to the load that replaced it.
    /// </summary>
    [ObservableProperty]
    private bool _isHistoryLoading;

    [ObservableProperty]
    private ObservableCollection<PartyTransactionHistory> _partyHistory = new();

    [ObservableProperty]
    private ObservableCollection<ItemTransactionHistory> _itemHistory = new();

    [ObservableProperty]
    private ObservableCollection<PartyItemHistory> _partyItemHistory = new();

    /// <summary>
    /// All three history loaders share this source: each load replaces it, and CancelHistoryLoading
    /// cancels it, disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _historyCts;

    protected readonly ISettingsService _settingsService;
    protected readonly ITransactionEngine _transactionEngine;
    protected readonly IStockEngine _stockEngine;
    protected readonly IGSTEngine _gstEngine;
    protected readonly ICrossYearHistoryService _historyService;

    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand PrintCommand { get; }
    public IRelayCommand AddLineCommand { get; }
    public IRelayCommand RemoveLineCommand { get; }

    /// <summary>
    /// Rejects a null value for any dependency with ArgumentNullException.
    /// </summary>
    protected TransactionViewModelBase(
        ITransactionEngine transactionEngine,
        IStockEngine stockEngine,
        IGSTEngine gstEngine,
        ICrossYearHistoryService historyService,
        ISettingsService settingsService)
    {
        _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _stockEngine = stockEngine ?? throw new ArgumentNullException(nameof(stockEngine));
        _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
        _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));

        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
        CancelCommand = new RelayCommand(ExecuteCancel);
        NewCommand = new RelayCommand(ExecuteNew);
        PrintCommand = new RelayCommand(ExecutePrint, CanExecutePrint);
        AddLineCommand = new RelayCommand(ExecuteAddLine);
        RemoveLineCommand = new RelayCommand(ExecuteRemoveLine, CanExecuteRemoveLine);
    }

    /// <summary>
    /// Leaves _settingsService null despite its non-nullable type, so instances built through this
    /// overload have no settings service.
    /// </summary>
    protected TransactionViewModelBase(
        ITransactionEngine transactionEngine,
        IStockEngine stockEngine,
        IGSTEngine gstEngine,
        ICrossYearHistoryService historyService)
    {
        _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _stockEngine = stockEngine ?? throw new ArgumentNullException(nameof(stockEngine));
        _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
        _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));
        _settingsService = null!;

        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
        CancelCommand = new RelayCommand(ExecuteCancel);
        NewCommand = new RelayCommand(ExecuteNew);
        PrintCommand = new RelayCommand(ExecutePrint, CanExecutePrint);
        AddLineCommand = new RelayCommand(ExecuteAddLine);
        RemoveLineCommand = new RelayCommand(ExecuteRemoveLine, CanExecuteRemoveLine);
    }

    protected virtual async Task ExecuteSaveAsync()
    {
        // Second guard next to CanExecuteSave, for calls that arrive while a save is already
        // running.
        if (IsSaving)
            return;

        try
        {
            IsSaving = true;
            IsBusy = true;
            ErrorMessage = null;
            
            // Null or empty text means valid; any other text becomes ErrorMessage, the save is
            // skipped and edit mode stays on.
            var validationError = await ValidateAsync();
            if (!string.IsNullOrEmpty(validationError))
            {
                ErrorMessage = validationError;
                return;
            }
            
            // Edit mode ends only if OnSaveAsync completes without throwing; an exception leaves
            // edit mode on and puts its message in ErrorMessage.
            await OnSaveAsync();
            IsEditMode = false;
            StatusMessage = "Transaction saved successfully";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error saving: {ex.Message}";
        }
        finally
        {
            // Runs on every path, including the early return after failed validation, so the busy
            // flags are always cleared.
            IsSaving = false;
            IsBusy = false;
        }
    }

    protected abstract Task OnSaveAsync();

    protected virtual bool CanExecuteSave()
    {
        return !IsSaving && IsEditMode;
    }

    /// <summary>
    /// Cancels history loading first, so a late result from the previous transaction cannot fill
    /// the freshly emptied panel lists.
    /// </summary>
    protected virtual void ExecuteNew()
    {
        CancelHistoryLoading();
        Header = CreateNewHeader();
        LineItems = new ObservableCollection<TItem>();
        CurrentLineItem = null;
        // Through OnIsEditModeChanged this enables Save and disables Print.
        IsEditMode = true;
        ErrorMessage = null;
        PartyHistory = new ObservableCollection<PartyTransactionHistory>();
        ItemHistory = new ObservableCollection<ItemTransactionHistory>();
        PartyItemHistory = new ObservableCollection<PartyItemHistory>();
        StatusMessage = "New transaction — enter details and press F8 to save";
        // The hook runs last, after all state has been reset.
        OnNewTransactionInitialized();
    }

    /// <summary>
    /// Header and lines stay as they are; only edit mode, the error and the status change.
    /// </summary>
    protected virtual void ExecuteCancel()
    {
        CancelHistoryLoading();
        IsEditMode = false;
        ErrorMessage = null;
        StatusMessage = "Operation cancelled";
    }

    protected virtual void ExecutePrint()
    {
    }

    protected virtual bool CanExecutePrint()
    {
        return !IsEditMode;
    }

    /// <summary>
    /// Selecting the new line also re-evaluates RemoveLineCommand, which becomes enabled once there
    /// are two lines.
    /// </summary>
    protected virtual void ExecuteAddLine()
    {
        var newItem = CreateNewLineItem();
        LineItems.Add(newItem);
        CurrentLineItem = newItem;
    }

    protected virtual void ExecuteRemoveLine()
    {
        // Same condition as CanExecuteRemoveLine: the last remaining line is never removed.
        if (CurrentLineItem == null || LineItems.Count <= 1)
            return;

        var item = CurrentLineItem;
        // The index is taken before removal so a neighbour can be selected; with lines A, B, C,
        // removing C at index 2 leaves two lines and Math.Min(2, 1) selects B, while removing A at
        // index 0 selects B at the new index 0.
        var index = LineItems.IndexOf(item);
        LineItems.Remove(item);

        // Select the item that took the removed one's place, or the last available
        if (LineItems.Count > 0)
            CurrentLineItem = LineItems[Math.Min(index, LineItems.Count - 1)];
        else
            CurrentLineItem = null;
    }

    protected virtual bool CanExecuteRemoveLine()
    {
        return CurrentLineItem != null && LineItems.Count > 1;
    }

    protected virtual THeader CreateNewHeader()
    {
        return new THeader();
    }

    protected virtual TItem CreateNewLineItem()
    {
        return new TItem();
    }

    /// <summary>
    /// Delegates to ValidateTransactionAsync, so a derived class can override either method;
    /// returning null means valid.
    /// </summary>
    protected virtual Task<string?> ValidateAsync()
    {
        return ValidateTransactionAsync();
    }

    protected virtual Task<string?> ValidateTransactionAsync()
    {
        // A null list is treated the same as an empty one.
        if (LineItems == null || LineItems.Count == 0)
        {
            return Task.FromResult<string?>("At least one line item is required.");
        }
        return Task.FromResult<string?>(null);
    }

    protected virtual void OnCurrentLineItemChangedOverride(TItem? value)
    {
    }

    /// <summary>
    /// Called by the generated CurrentLineItem setter; it refreshes the command state before
    /// running the virtual hook.
    /// </summary>
    partial void OnCurrentLineItemChanged(TItem? value)
    {
        RemoveLineCommand.NotifyCanExecuteChanged();
        OnCurrentLineItemChangedOverride(value);
    }

    partial void OnIsSavingChanged(bool value)
    {
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Save and Print both depend on edit mode, in opposite directions.
    /// </summary>
    partial void OnIsEditModeChanged(bool value)
    {
        PrintCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    protected virtual void OnNewTransactionInitialized() { }

    // ── History loading ──────────────────────────────────

    protected async Task LoadPartyHistoryAsync(int partyId)
    {
        // Cancelling first makes any earlier load's token report cancellation, so that load drops
        // its result when its await finishes.
        CancelHistoryLoading();
        _historyCts = new CancellationTokenSource();
        var token = _historyCts.Token;

        try
        {
            IsHistoryLoading = true;
            var history = await _historyService.GetPartyHistory(partyId, 5);
            // A reset or newer load during the await means this result is discarded and the list
            // keeps its current contents.
            if (token.IsCancellationRequested) return;
            PartyHistory = new ObservableCollection<PartyTransactionHistory>(history);
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception) { /* silent — history panel is best-effort */ }
        finally
        {
            // A cancelled load leaves IsHistoryLoading untouched, so the newer load keeps the flag
            // set until it finishes.
            if (!token.IsCancellationRequested)
                IsHistoryLoading = false;
        }
    }

    /// <summary>
    /// Same cancellation pattern as LoadPartyHistoryAsync, filling ItemHistory instead.
    /// </summary>
    protected async Task LoadItemHistoryAsync(int productId)
    {
        CancelHistoryLoading();
        _historyCts = new CancellationTokenSource();
        var token = _historyCts.Token;

        try
        {
            IsHistoryLoading = true;
            var history = await _historyService.GetItemHistory(productId, 5);
            if (token.IsCancellationRequested) return;
            ItemHistory = new ObservableCollection<ItemTransactionHistory>(history);
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception) { /* silent */ }
        finally
        {
            if (!token.IsCancellationRequested)
                IsHistoryLoading = false;
        }
    }

    /// <summary>
    /// Same cancellation pattern, filling PartyItemHistory for the given party and product pair.
    /// </summary>
    protected async Task LoadPartyItemHistoryAsync(int partyId, int productId)
    {
        CancelHistoryLoading();
        _historyCts = new CancellationTokenSource();
        var token = _historyCts.Token;

        try
        {
            IsHistoryLoading = true;
            var history = await _historyService.GetPartyItemHistory(partyId, productId, 5);
            if (token.IsCancellationRequested) return;
            PartyItemHistory = new ObservableCollection<PartyItemHistory>(history);
        }
        catch (OperationCanceledException) { /* expected */ }
        catch (Exception) { /* silent */ }
        finally
        {
            if (!token.IsCancellationRequested)
                IsHistoryLoading = false;
        }
    }

    /// <summary>
    /// Does nothing when no source exists; otherwise it cancels before disposing so any pending
    /// load sees the cancellation.
    /// </summary>
    private void CancelHistoryLoading()
    {
        if (_historyCts != null)
        {
            _historyCts.Cancel();
            _historyCts.Dispose();
            _historyCts = null;
        }
    }
}
