/*
 * Base view model for screens that list, create, edit and delete one entity type through the
 * shared master module. LoadItemsAsync fills Items. New and Edit put a CurrentItem into edit mode.
 * Save validates and then creates or updates, Delete removes the item remotely and locally, and
 * Cancel leaves edit mode and reloads. CurrentItem and IsEditMode gate which commands are enabled,
 * and their change handlers refresh those commands. Subclasses customise the flow through the
 * virtual hooks for item creation, validation, id lookup, save, delete and selection change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels.Base;

/// <summary>
/// Base ViewModel for all master file screens.
/// Keyboard: F8=Save, Escape=Cancel.
/// </summary>
public abstract partial class MasterViewModelBase<TEntity> : ObservableObject
    where TEntity : class, new()
{
    /// <summary>
    /// Data access for every operation goes through this module, and the constructor rejects null.
    /// </summary>
    protected readonly IMasterModule _masterModule;

    // ── Observable Properties ───────────────────────────────────
    [ObservableProperty]
    private ObservableCollection<TEntity> _items = [];

    [ObservableProperty]
    private TEntity? _currentItem;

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

    // ── Commands ────────────────────────────────────────────────
    public IAsyncRelayCommand LoadDataCommand { get; }
    public IRelayCommand NewCommand { get; }
    public IRelayCommand EditCommand { get; }
    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand SaveCommand { get; }
    public IRelayCommand CancelCommand { get; }

    protected MasterViewModelBase(IMasterModule masterModule)
    {
        _masterModule = masterModule ?? throw new ArgumentNullException(nameof(masterModule));
        
        // LoadData and Cancel have no CanExecute predicate. The other predicates are re-queried
        // only when the change handlers at the end of the class call NotifyCanExecuteChanged.
        LoadDataCommand = new AsyncRelayCommand(LoadItemsAsync);
        NewCommand = new RelayCommand(ExecuteNew, CanExecuteNew);
        EditCommand = new RelayCommand(ExecuteEdit, CanExecuteEdit);
        DeleteCommand = new AsyncRelayCommand(ExecuteDeleteAsync, CanExecuteDelete);
        SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
        CancelCommand = new RelayCommand(ExecuteCancel);
    }

    // ── Core Operations ─────────────────────────────────────────
    public virtual async Task LoadItemsAsync()
    {
        try
        {
            IsBusy = true;
            ErrorMessage = null;

            var data = await _masterModule.GetAllActiveAsync<TEntity>();
            // Items gets a new collection instance instead of being cleared and refilled, so
            // bindings see a property change for Items itself.
            Items = new ObservableCollection<TEntity>(data);
            StatusMessage = $"Loaded {data.Count} items";
        }
        catch (Exception ex)
        {
            // On failure, Items and StatusMessage keep their previous values.
            ErrorMessage = $"Error loading data: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    protected virtual void ExecuteNew()
    {
        CurrentItem = CreateNewItem();
        IsEditMode = true;
        IsNewRecord = true;
        ErrorMessage = null;
        StatusMessage = "New record — enter details and press F8 to save";
    }

    /// <summary>
    /// New is blocked while editing, so a pending edit cannot be replaced by a fresh item.
    /// </summary>
    protected virtual bool CanExecuteNew() => !IsEditMode;

    protected virtual TEntity CreateNewItem() => new();

    protected virtual void ExecuteEdit()
    {
        if (CurrentItem == null) return;
        IsEditMode = true;
        IsNewRecord = false;
        ErrorMessage = null;
        StatusMessage = "Editing — press F8 to save or Escape to cancel";
    }

    protected virtual bool CanExecuteEdit() => CurrentItem != null && !IsEditMode;

    protected virtual async Task ExecuteDeleteAsync()
    {
        if (CurrentItem == null) return;

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            // The remote delete runs first. If it throws, the item stays in Items and stays
            // selected, and only ErrorMessage changes.
            await OnDeleteAsync(CurrentItem);
            Items.Remove(CurrentItem);
            CurrentItem = null;
            IsEditMode = false;
            IsNewRecord = false;
            StatusMessage = "Record deleted successfully";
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

    protected virtual bool CanExecuteDelete() => CurrentItem != null && !IsEditMode;

    protected virtual async Task OnDeleteAsync(TEntity entity)
    {
        // An entity without an int Id property yields 0 here.
        var id = GetEntityId(entity);
        await _masterModule.DeleteAsync<TEntity>(id);
    }

    protected virtual async Task ExecuteSaveAsync()
    {
        if (CurrentItem == null) return;

        try
        {
            IsBusy = true;
            ErrorMessage = null;

            // Null or empty means valid. Any other text aborts the save and leaves edit mode on,
            // so the user can correct the record.
            var validationError = await ValidateItemAsync(CurrentItem);
            if (!string.IsNullOrEmpty(validationError))
            {
                ErrorMessage = validationError;
                return;
            }

            // Edit mode is cleared only after OnSaveAsync returns. An exception keeps the record
            // open with the user's changes.
            await OnSaveAsync(CurrentItem);
            IsEditMode = false;
            IsNewRecord = false;
            StatusMessage = "Record saved successfully";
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

    protected virtual bool CanExecuteSave() => IsEditMode && CurrentItem != null;

    protected virtual async Task OnSaveAsync(TEntity entity)
    {
        var id = GetEntityId(entity);
        // Id 0 is treated as unsaved, whatever IsNewRecord says. For example, an item from
        // CreateNewItem with a default int Id of 0 goes to CreateAsync, and the returned entity is
        // appended to Items.
        if (id == 0)
        {
            var created = await _masterModule.CreateAsync<TEntity>(entity);
            Items.Add(created);
            CurrentItem = created;
        }
        else
        {
            // Items is left unchanged on update. Only CurrentItem is pointed at the object the
            // module returns.
            var updated = await _masterModule.UpdateAsync<TEntity>(entity);
            CurrentItem = updated;
        }
    }

    protected virtual void ExecuteCancel()
    {
        IsEditMode = false;
        IsNewRecord = false;
        CurrentItem = null;
        ErrorMessage = null;
        StatusMessage = "Operation cancelled";
        // CurrentItem is cleared and reloading is started without awaiting, so edits are discarded
        // by fresh data; load errors still land in ErrorMessage because LoadItemsAsync catches them.
        _ = LoadItemsAsync();
    }

    protected virtual Task<string?> ValidateItemAsync(TEntity item) => Task.FromResult<string?>(null);

    protected async Task<bool> IsCodeUniqueAsync(string code, int? excludeId = null)
    {
        // The module's answer is returned as is, with excludeId forwarded unchanged.
        return await _masterModule.ValidateUniqueCode<TEntity>(code, excludeId);
    }

    protected virtual int GetEntityId(TEntity entity)
    {
        // Reflection looks for a public property named Id. A missing or non-int property returns
        // 0, which sends every save down the create path.
        var prop = typeof(TEntity).GetProperty("Id");
        if (prop != null && prop.PropertyType == typeof(int))
            return (int)(prop.GetValue(entity) ?? 0);
        return 0;
    }

    partial void OnCurrentItemChanged(TEntity? value)
    {
        // Edit, Delete and Save all read CurrentItem, so each is re-queried. The subclass hook
        // runs after them.
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
        OnCurrentItemChangedOverride(value);
    }

    partial void OnIsEditModeChanged(bool value)
    {
        // All four commands with predicates read IsEditMode, so all are re-queried when it flips.
        NewCommand.NotifyCanExecuteChanged();
        EditCommand.NotifyCanExecuteChanged();
        DeleteCommand.NotifyCanExecuteChanged();
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Empty by default. Subclasses override it to react to selection changes without replacing the
    /// command refresh.
    /// </summary>
    protected virtual void OnCurrentItemChangedOverride(TEntity? value) { }
}
