/*
 * Runs a double-entry journal voucher form: party lines with debit or credit amounts, live totals,
 * validation, and saving through the transaction engine. Every line added through AddBlankLineItem
 * is subscribed to PropertyChanged, so amount edits recalculate TotalDebit, TotalCredit,
 * Difference and IsBalanced. ExecuteNew resets the form to two blank lines and starts fetching the
 * next voucher number without awaiting it. Save is enabled only in edit mode while not busy; it
 * validates, maps lines with a positive amount to a JournalDto and leaves edit mode on success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// ViewModel for Journal Voucher creation (double-entry accounting).
    /// Flow: Enter lines (debit/credit per party account) → Validate balance → Save.
    /// </summary>
    public partial class JournalVoucherViewModel : ObservableObject
    {
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly IDatabaseManager _databaseManager;

        // ==================== FORM PROPERTIES ====================

        [ObservableProperty]
        private int? _selectedSeriesId;

        [ObservableProperty]
        private string _voucherNo = string.Empty;

        [ObservableProperty]
        private DateTime _voucherDate = DateTime.Now;

        [ObservableProperty]
        private string? _narration;

        // Line items for debit/credit entries
        public ObservableCollection<JournalLineItem> LineItems { get; } = new();

        // Totals
        [ObservableProperty]
        private decimal _totalDebit;

        [ObservableProperty]
        private decimal _totalCredit;

        [ObservableProperty]
        private decimal _difference;

        [ObservableProperty]
        private bool _isBalanced;

        // Currently selected line item (for editing)
        [ObservableProperty]
        private JournalLineItem? _currentLineItem;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private string? _errorMessage;

        // ==================== COMMANDS ====================

        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand NewCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand AddLineItemCommand { get; }
        public IRelayCommand RemoveLineItemCommand { get; }

        // ==================== CONSTRUCTOR ====================

        public JournalVoucherViewModel(
            ITransactionEngine transactionEngine,
            IDocumentSeriesService documentSeriesService,
            IDatabaseManager databaseManager)
        {
            _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
            _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

            // CanExecuteSave reads IsEditMode and IsBusy, so the change handlers below must notify
            // this command whenever either changes.
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
            NewCommand = new RelayCommand(ExecuteNew);
            CancelCommand = new RelayCommand(ExecuteCancel);
            AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
            RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);

            // Must run after the commands are assigned: setting IsEditMode and CurrentLineItem
            // fires handlers that call NotifyCanExecuteChanged on SaveCommand and
            // RemoveLineItemCommand.
            ExecuteNew();
        }

        /// <summary>
        /// Without this notification the save button would keep its old enabled state after
        /// entering or leaving edit mode.
        /// </summary>
        partial void OnIsEditModeChanged(bool value)
        {
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
        }

        partial void OnIsBusyChanged(bool value)
        {
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
        }

        partial void OnCurrentLineItemChanged(JournalLineItem? value)
        {
            RemoveLineItemCommand?.NotifyCanExecuteChanged();
        }

        // ==================== COMMAND IMPLEMENTATIONS ====================

        private void ExecuteNew()
        {
            SelectedSeriesId = null;
            VoucherNo = string.Empty;
            VoucherDate = DateTime.Now;
            Narration = null;
            ErrorMessage = null;
            LineItems.Clear();
            AddBlankLineItem();
            // CanRemoveLineItem requires more than two lines, so removal never drops the form
            // below these two starting lines.
            AddBlankLineItem(); // Start with 2 lines
            ResetTotals();
            IsEditMode = true;
            StatusMessage = "New Journal Voucher — enter debit/credit lines and press F8 to save";

            // Fire-and-forget: VoucherNo is filled in after ExecuteNew returns, and a failing
            // series service leaves it empty instead of throwing here.
            _ = GenerateVoucherNumberAsync();
        }

        private void ExecuteCancel()
        {
            // Turning edit mode off disables Save until New is run again.
            IsEditMode = false;
            ErrorMessage = null;
            StatusMessage = "Cancelled";
            LineItems.Clear();
            ResetTotals();
        }

        private void ExecuteAddLineItem()
        {
            AddBlankLineItem();
        }

        private void ExecuteRemoveLineItem()
        {
            if (CurrentLineItem is null) return;

            // Unsubscribing first stops the removed line from triggering further total
            // recalculations.
            CurrentLineItem.PropertyChanged -= LineItem_PropertyChanged;
            LineItems.Remove(CurrentLineItem);

            // Selection moves to the last remaining line, and totals are rebuilt because the
            // removed line's amounts were included in them.
            CurrentLineItem = LineItems.LastOrDefault();
            RecalculateTotals();
        }

        private bool CanRemoveLineItem()
        {
            // With three lines and one selected, removal is allowed; with two lines it is
            // disabled.
            return CurrentLineItem is not null && LineItems.Count > 2;
        }

        private bool CanExecuteSave()
        {
            return IsEditMode && !IsBusy;
        }

        private async Task ExecuteSaveAsync()
        {
            try
            {
                // Setting IsBusy disables Save through OnIsBusyChanged; the finally block clears
                // it on every exit path, including validation failure and exceptions.
                IsBusy = true;
                ErrorMessage = null;

                // Validate
                var validationError = Validate();
                // Edit mode stays on after a validation failure so the user can correct the lines
                // and save again.
                if (!string.IsNullOrEmpty(validationError))
                {
                    ErrorMessage = validationError;
                    return;
                }

                // Only lines with a positive debit or credit are sent, so blank rows are dropped;
                // the VoucherNo shown on the form is not part of the DTO, and the status reports
                // the number returned in the result.
                var journal = new JournalDto
                {
                    VoucherDate = VoucherDate,
                    Narration = Narration,
                    Items = LineItems
                        .Where(li => li.DebitAmount > 0 || li.CreditAmount > 0)
                        .Select(li => new JournalItemDto
                        {
                            PartyId = li.PartyId,
                            DebitAmount = li.DebitAmount,
                            CreditAmount = li.CreditAmount,
                            Narration = li.Narration
                        })
                        .ToList()
                };

                var result = await _transactionEngine.SaveJournal(journal);

                // Leaving edit mode disables Save, so the same voucher cannot be submitted twice
                // from this form.
                IsEditMode = false;
                StatusMessage = $"Journal Voucher saved — Voucher No: {result.VoucherNo}";
            }
            catch (Exception ex)
            {
                // Edit mode remains on after an exception, so the save can be retried.
                ErrorMessage = $"Error saving journal voucher: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ==================== HELPER METHODS ====================

        private void AddBlankLineItem()
        {
            var lineItem = new JournalLineItem();
            // Subscribing here is what keeps the totals live as the user types amounts.
            lineItem.PropertyChanged += LineItem_PropertyChanged;
            LineItems.Add(lineItem);
            // Making the new line current also refreshes RemoveLineItemCommand's enabled state
            // through OnCurrentLineItemChanged.
            CurrentLineItem = lineItem;
        }

        private void LineItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Party, account name and narration changes do not affect totals, so only the two
            // amount properties trigger a recalculation.
            if (e.PropertyName == nameof(JournalLineItem.DebitAmount) ||
                e.PropertyName == nameof(JournalLineItem.CreditAmount))
            {
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Set the selected party on a line item from the account picker.
        /// </summary>
        public void SetPartyForLineItem(JournalLineItem lineItem, Party party)
        {
            // Null arguments are ignored; SetAccountForLineItem below performs the same
            // assignment.
            if (lineItem is null || party is null) return;
            lineItem.PartyId = party.Id;
            lineItem.AccountName = party.Name;
        }

        /// <summary>
        /// Set the selected account directly on a line item.
        /// </summary>
        public void SetAccountForLineItem(JournalLineItem lineItem, Party account)
        {
            if (lineItem is null || account is null) return;
            lineItem.PartyId = account.Id;
            lineItem.AccountName = account.Name;
        }

        private void RecalculateTotals()
        {
            // Sums every line, including blank ones; for example, debits of 500 and credits of 300
            // give Difference 200 and IsBalanced false.
            TotalDebit = LineItems.Sum(li => li.DebitAmount);
            TotalCredit = LineItems.Sum(li => li.CreditAmount);
            Difference = Math.Abs(TotalDebit - TotalCredit);
            // Requiring TotalDebit above zero keeps an empty or all-zero form from showing as
            // balanced.
            IsBalanced = TotalDebit > 0 && TotalDebit == TotalCredit;
        }

        private void ResetTotals()
        {
            TotalDebit = 0;
            TotalCredit = 0;
            Difference = 0;
            IsBalanced = false;
        }

        private string? Validate()
        {
            // A line whose amounts are all zero or negative is filtered out, so the checks below
            // see only lines with at least one positive amount.
            var validItems = LineItems
                .Where(li => li.DebitAmount > 0 || li.CreditAmount > 0)
                .ToList();

            // Runs before the per-line checks, so a single filled line reports this message rather
            // than a missing account.
            if (validItems.Count < 2)
                return "At least two entries (one debit, one credit) are required.";

            // Each line must have an account selected
            foreach (var item in validItems)
            {
                if (item.PartyId is null)
                    return $"Each line must have an account selected.";

                // Each line must carry exactly one side of the entry.
                if (item.DebitAmount > 0 && item.CreditAmount > 0)
                    return $"A single line cannot have both debit and credit amounts.";

                if (item.DebitAmount < 0 || item.CreditAmount < 0)
                    return "Amounts cannot be negative.";
            }

            // Balance check
            var totalDr = validItems.Sum(li => li.DebitAmount);
            var totalCr = validItems.Sum(li => li.CreditAmount);

            // For example, debits of 1,000.00 against credits of 950.00 produce a message ending
            // "Difference: 50.00".
            if (totalDr != totalCr)
                return $"Total Debits ({totalDr:N2}) must equal Total Credits ({totalCr:N2}). Difference: {Math.Abs(totalDr - totalCr):N2}";

            if (totalDr == 0)
                return "Voucher total cannot be zero.";

            return null;
        }

        /// <summary>
        /// Public so the number can be refreshed from outside; any exception from the series
        /// service is swallowed and leaves VoucherNo empty.
        /// </summary>
        public async Task GenerateVoucherNumberAsync()
        {
            try
            {
                VoucherNo = await _documentSeriesService.GetNextNumber(DocumentType.Journal);
            }
            catch
            {
                VoucherNo = string.Empty;
            }
        }
    }

    // ==================== LINE ITEM MODEL ====================

    public partial class JournalLineItem : ObservableObject
    {
        /// <summary>
        /// Stays null until an account is picked, and Validate rejects any amount-bearing line
        /// where it is still null.
        /// </summary>
        [ObservableProperty]
        private int? _partyId;

        [ObservableProperty]
        private string _accountName = string.Empty;

        [ObservableProperty]
        private decimal _debitAmount;

        [ObservableProperty]
        private decimal _creditAmount;

        [ObservableProperty]
        private string? _narration;

        [ObservableProperty]
        private bool _hasUnadjustedBillToBillRemark;
    }
}
