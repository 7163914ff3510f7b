/*
 * Manages the opening balances of parties for the active financial year: it lists them, creates
 * and edits them, and can attach opening bills to each. LoadDataAsync must run first. It resolves
 * the active year, the active parties and that year's balances with their bills, and it replaces
 * the collections wholesale. New or Edit puts the view into edit mode and fills CurrentItem,
 * CurrentBills and SelectedParty. Save or Cancel leaves edit mode. Command availability depends on
 * IsEditMode, CurrentItem, IsBillToBill and CurrentBill, so the change hooks re-query the commands
 * whenever one of these moves.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels
{
    public partial class LedgerOpeningBalanceViewModel : ObservableObject
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly IMasterModule _masterModule;

        /// <summary>
        /// Entries for the active year as loaded by LoadDataAsync. Validate also uses this list to
        /// detect a second balance for the same party.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LedgerOpeningBalance> _items = new();

        [ObservableProperty]
        private LedgerOpeningBalance? _currentItem;

        /// <summary>
        /// Editable working list of bills for CurrentItem. It is only written back to the entity on
        /// save, and only when IsBillToBill is true.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<LedgerOpeningBill> _currentBills = new();

        [ObservableProperty]
        private LedgerOpeningBill? _currentBill;

        [ObservableProperty]
        private ObservableCollection<Party> _parties = new();

        [ObservableProperty]
        private Party? _selectedParty;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private bool _isNewRecord;

        /// <summary>
        /// Follows the selected party's BalanceType once a party is chosen. It gates the bill
        /// commands and decides whether CurrentBills is saved at all.
        /// </summary>
        [ObservableProperty]
        private bool _isBillToBill;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private bool _isBusy;

        /// <summary>
        /// Stays 0 until LoadDataAsync finds an active year. New entries and bills are stamped with
        /// this value.
        /// </summary>
        [ObservableProperty]
        private int _activeFinancialYearId;

        [ObservableProperty]
        private string _activeFinancialYearName = string.Empty;

        // Commands
        public IAsyncRelayCommand LoadDataCommand { get; }
        public IRelayCommand NewCommand { get; }
        public IRelayCommand EditCommand { get; }
        public IAsyncRelayCommand DeleteCommand { get; }
        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand AddBillCommand { get; }
        public IRelayCommand RemoveBillCommand { get; }

        public LedgerOpeningBalanceViewModel(IDatabaseManager databaseManager, IMasterModule masterModule)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _masterModule = masterModule ?? throw new ArgumentNullException(nameof(masterModule));

            // Load and Cancel have no predicate and are always enabled. Every other command's
            // predicate reads state that NotifyCommandStates must refresh after it changes.
            LoadDataCommand = new AsyncRelayCommand(LoadDataAsync);
            NewCommand = new RelayCommand(ExecuteNew, () => !IsEditMode);
            EditCommand = new RelayCommand(ExecuteEdit, () => CurrentItem != null && !IsEditMode);
            DeleteCommand = new AsyncRelayCommand(ExecuteDeleteAsync, () => CurrentItem != null && !IsEditMode);
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, () => IsEditMode && CurrentItem != null);
            CancelCommand = new RelayCommand(ExecuteCancel);
            AddBillCommand = new RelayCommand(ExecuteAddBill, () => IsEditMode && IsBillToBill);
            RemoveBillCommand = new RelayCommand(ExecuteRemoveBill, () => IsEditMode && IsBillToBill && CurrentBill != null);
        }

        /// <summary>
        /// Year, parties and balances load in that order because the balance query filters on
        /// ActiveFinancialYearId. Any exception is turned into ErrorMessage rather than thrown.
        /// </summary>
        public async Task LoadDataAsync()
        {
            try
            {
                IsBusy = true;
                ErrorMessage = null;

                // Get the active financial year
                var activeYear = await _databaseManager.GetMasterContext()
                    .FinancialYears.FirstOrDefaultAsync(fy => fy.IsActive);

                // Without an active year the method stops before touching Parties or Items, so
                // both keep their previous contents.
                if (activeYear == null)
                {
                    ErrorMessage = "No active Financial Year found. Please set an active FY first.";
                    return;
                }

                ActiveFinancialYearId = activeYear.Id;
                ActiveFinancialYearName = activeYear.Name;

                // Load parties from master context
                var parties = await _masterModule.GetAllActiveAsync<Party>();
                Parties = new ObservableCollection<Party>(parties.OrderBy(p => p.Name));

                // Load opening balances for active FY
                var balances = await _databaseManager.GetActiveYearContext()
                    .LedgerOpeningBalances
                    .Where(b => b.FinancialYearId == ActiveFinancialYearId)
                    .Include(b => b.Bills)
                    .ToListAsync();

                // Assigning a new collection, instead of clearing the old one, raises a single
                // property change for the bound list.
                Items = new ObservableCollection<LedgerOpeningBalance>(balances);
                StatusMessage = $"Loaded {balances.Count} opening balance entries for FY {ActiveFinancialYearName}";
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

        /// <summary>
        /// Starts a blank debit bill-to-bill entry. SelectedParty is set to null here, and the
        /// party hook ignores null, so IsBillToBill stays true until a party is picked.
        /// </summary>
        private void ExecuteNew()
        {
            CurrentItem = new LedgerOpeningBalance
            {
                FinancialYearId = ActiveFinancialYearId,
                IsDebit = true,
                BalanceType = BalanceType.BillToBill
            };
            CurrentBills = new ObservableCollection<LedgerOpeningBill>();
            SelectedParty = null;
            IsEditMode = true;
            IsNewRecord = true;
            IsBillToBill = true;
            ErrorMessage = null;
            StatusMessage = "New opening balance — select a party and enter details, press F8 to save";
            NotifyCommandStates();
        }

        /// <summary>
        /// Computes IsBillToBill from the stored entry first. Setting SelectedParty below then runs
        /// OnSelectedPartyChanged, which overwrites both IsBillToBill and CurrentItem.BalanceType
        /// with the party's type whenever the party is found in Parties.
        /// </summary>
        private void ExecuteEdit()
        {
            if (CurrentItem == null) return;

            IsEditMode = true;
            IsNewRecord = false;
            IsBillToBill = CurrentItem.BalanceType == BalanceType.BillToBill;

            // Populate bills from existing data
            CurrentBills = new ObservableCollection<LedgerOpeningBill>(CurrentItem.Bills);

            // Select the party
            SelectedParty = Parties.FirstOrDefault(p => p.Id == CurrentItem.PartyId);

            ErrorMessage = null;
            StatusMessage = "Editing — press F8 to save or Escape to cancel";
            NotifyCommandStates();
        }

        /// <summary>
        /// Re-reads the row by Id with its bills before removing it, so the context tracks the
        /// entity it deletes.
        /// </summary>
        private async Task ExecuteDeleteAsync()
        {
            if (CurrentItem == null) return;

            try
            {
                IsBusy = true;
                ErrorMessage = null;

                var yearContext = _databaseManager.GetActiveYearContext();
                var entity = await yearContext.LedgerOpeningBalances
                    .Include(b => b.Bills)
                    .FirstOrDefaultAsync(b => b.Id == CurrentItem.Id);

                if (entity != null)
                {
                    yearContext.LedgerOpeningBalances.Remove(entity);
                    await yearContext.SaveChangesAsync();
                }

                // The entry leaves the local list even when no matching row was found in the
                // database.
                Items.Remove(CurrentItem);
                CurrentItem = null;
                StatusMessage = "Opening balance deleted successfully";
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

        /// <summary>
        /// Validate runs before anything is written. Because Validate fails when SelectedParty is
        /// null, the later SelectedParty! dereference cannot hit null.
        /// </summary>
        private async Task ExecuteSaveAsync()
        {
            if (CurrentItem == null) return;

            try
            {
                IsBusy = true;
                ErrorMessage = null;

                // Validate
                var validationError = Validate();
                if (!string.IsNullOrEmpty(validationError))
                {
                    ErrorMessage = validationError;
                    return;
                }

                // Set financial year & party ID
                CurrentItem.PartyId = SelectedParty!.Id;
                CurrentItem.FinancialYearId = ActiveFinancialYearId;
                CurrentItem.ModifiedDate = DateTime.Now;

                var yearContext = _databaseManager.GetActiveYearContext();

                // A new entry gets its bills attached through its own Bills collection, so a
                // single Add and SaveChanges inserts the balance and its bills together.
                if (IsNewRecord)
                {
                    CurrentItem.CreatedDate = DateTime.Now;

                    // Add bills if bill-to-bill
                    if (IsBillToBill)
                    {
                        foreach (var bill in CurrentBills)
                        {
                            bill.FinancialYearId = ActiveFinancialYearId;
                            CurrentItem.Bills.Add(bill);
                        }
                    }

                    yearContext.LedgerOpeningBalances.Add(CurrentItem);
                    await yearContext.SaveChangesAsync();

                    // Items is updated only after SaveChangesAsync succeeds. If the save throws,
                    // the list does not gain an unsaved entry.
                    Items.Add(CurrentItem);
                }
                else
                {
                    // Update existing
                    var existing = await yearContext.LedgerOpeningBalances
                        .Include(b => b.Bills)
                        .FirstOrDefaultAsync(b => b.Id == CurrentItem.Id);

                    // If the row was deleted elsewhere meanwhile, nothing is written. An error is
                    // shown and edit mode stays on.
                    if (existing != null)
                    {
                        // Only these scalar fields are copied onto the tracked row. Any other
                        // field changed on CurrentItem is not written in the update path.
                        existing.PartyId = CurrentItem.PartyId;
                        existing.OpeningAmount = CurrentItem.OpeningAmount;
                        existing.IsDebit = CurrentItem.IsDebit;
                        existing.BalanceType = CurrentItem.BalanceType;
                        existing.ModifiedDate = DateTime.Now;

                        // Sync bills
                        existing.Bills.Clear();
                        // When the entry is not bill-to-bill, the cleared collection stays empty,
                        // so switching a party away from bill-to-bill drops all its bills on save.
                        if (IsBillToBill)
                        {
                            foreach (var bill in CurrentBills)
                            {
                                bill.Id = 0; // Force new insert
                                bill.LedgerOpeningBalanceId = existing.Id;
                                bill.FinancialYearId = ActiveFinancialYearId;
                                existing.Bills.Add(bill);
                            }
                        }

                        await yearContext.SaveChangesAsync();
                        // CurrentItem now points at the tracked entity rather than the edited
                        // copy.
                        CurrentItem = existing;
                    }
                    else
                    {
                        ErrorMessage = "This opening balance no longer exists in the database. Nothing was saved.";
                        return;
                    }
                }

                // Edit mode ends only on success. On a validation error, a missing row or an
                // exception the method returns or catches first, and the user stays in edit mode
                // with the entered data.
                IsEditMode = false;
                IsNewRecord = false;
                StatusMessage = "Opening balance saved successfully";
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

        /// <summary>
        /// Leaves edit mode and then reloads everything. CurrentItem is not cleared and keeps
        /// referring to the instance that existed before the reload.
        /// </summary>
        private void ExecuteCancel()
        {
            IsEditMode = false;
            IsNewRecord = false;
            ErrorMessage = null;
            CurrentBills = new ObservableCollection<LedgerOpeningBill>();
            StatusMessage = "Operation cancelled";
            NotifyCommandStates();
            // Reload to reset any unsaved changes
            _ = LoadDataAsync();
        }

        /// <summary>
        /// For a new entry CurrentItem.Id is still 0, so the bill starts with a parent id of 0
        /// until the save attaches it to its parent.
        /// </summary>
        private void ExecuteAddBill()
        {
            var newBill = new LedgerOpeningBill
            {
                LedgerOpeningBalanceId = CurrentItem?.Id ?? 0,
                FinancialYearId = ActiveFinancialYearId,
                BillDate = DateTime.Today,
                IsDebit = true
            };
            CurrentBills.Add(newBill);
        }

        private void ExecuteRemoveBill()
        {
            if (CurrentBill != null)
            {
                CurrentBills.Remove(CurrentBill);
                CurrentBill = null;
            }
        }

        /// <summary>
        /// Returns the first failing rule's message, or null when all pass. A zero opening amount
        /// is accepted, but a zero bill amount is not.
        /// </summary>
        private string? Validate()
        {
            if (SelectedParty == null)
                return "Party is required. Please select a party.";

            if (CurrentItem!.OpeningAmount < 0)
                return "Opening amount cannot be negative.";

            // Check for duplicate party in same FY (excluding the entry being edited)
            if (Items.Any(i => i.PartyId == SelectedParty.Id && (IsNewRecord || i.Id != CurrentItem.Id)))
                return $"Opening balance already exists for party '{SelectedParty.Name}' in FY {ActiveFinancialYearName}.";

            // Validate bill-to-bill entries
            if (IsBillToBill && CurrentBills.Count > 0)
            {
                // The loop stops at the first bill with a blank number or a non-positive amount,
                // so only that bill's problem is reported.
                foreach (var bill in CurrentBills)
                {
                    if (string.IsNullOrWhiteSpace(bill.BillNumber))
                        return "All bills must have a bill number.";
                    if (bill.BillAmount <= 0)
                        return $"Bill '{bill.BillNumber}' must have a positive amount.";
                }
            }

            return null;
        }

        /// <summary>
        /// The casts hold because the constructor creates exactly these concrete command types.
        /// CancelCommand is left out because it has no predicate.
        /// </summary>
        private void NotifyCommandStates()
        {
            ((RelayCommand)NewCommand).NotifyCanExecuteChanged();
            ((RelayCommand)EditCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)DeleteCommand).NotifyCanExecuteChanged();
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
            ((RelayCommand)AddBillCommand).NotifyCanExecuteChanged();
            ((RelayCommand)RemoveBillCommand).NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Edit, Delete and Save all depend on CurrentItem, so changing it re-queries every
        /// command.
        /// </summary>
        partial void OnCurrentItemChanged(LedgerOpeningBalance? value)
        {
            NotifyCommandStates();
        }

        /// <summary>
        /// Only RemoveBill depends on CurrentBill, so only that command is refreshed.
        /// </summary>
        partial void OnCurrentBillChanged(LedgerOpeningBill? value)
        {
            ((RelayCommand)RemoveBillCommand).NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Copies the party's Id and BalanceType onto CurrentItem as soon as a party is picked. A
        /// null party, or the absence of CurrentItem, leaves everything untouched.
        /// </summary>
        partial void OnSelectedPartyChanged(Party? value)
        {
            if (value != null && CurrentItem != null)
            {
                CurrentItem.PartyId = value.Id;
                CurrentItem.BalanceType = value.BalanceType;
                IsBillToBill = value.BalanceType == BalanceType.BillToBill;
                NotifyCommandStates();
            }
        }

        /// <summary>
        /// Each command predicate reads IsEditMode, so every toggle re-queries them all.
        /// </summary>
        partial void OnIsEditModeChanged(bool value)
        {
            NotifyCommandStates();
        }
    }
}
