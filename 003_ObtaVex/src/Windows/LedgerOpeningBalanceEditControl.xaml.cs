/*
 * Provides a WPF form for creating or editing one party's opening balance in the active financial
 * year, with an editable grid of outstanding opening bills. The constructor captures the master
 * and year database contexts, and the Loaded handler fills the party list and copies any existing
 * record into the controls. Save_Click validates the form and checks the bill total against the
 * amount for bill-to-bill parties. It rejects a second entry for the same party, year and
 * stock-only flag, then writes the header and a freshly rebuilt set of bills in one SaveChanges.
 * Keyboard handlers map F1, F10, Escape and Enter to browsing, saving, closing and focus movement.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class LedgerOpeningBalanceEditControl : UserControl
    {
        /// <summary>
        /// Party data comes from this master context; opening balances and their bills go to the
        /// year context below. Both are kept for the control's lifetime, so anything left tracked
        /// after a failed save is still there on the next attempt.
        /// </summary>
        private readonly MasterDbContext _masterContext;
        private readonly YearDbContext _yearContext;
        private readonly int _activeFinancialYearId;
        /// <summary>
        /// Null means the form creates a new record; otherwise it edits this one. The value is only
        /// used for its fields and Id, and the tracked row is reloaded when saving.
        /// </summary>
        private readonly LedgerOpeningBalance? _existing;
        private readonly Action _onSaved;
        private readonly Action? _onClose;

        /// <summary>
        /// Rows shown in the bills grid. They are copied into LedgerOpeningBill entities only at
        /// save time, and only for bill-to-bill parties.
        /// </summary>
        private readonly ObservableCollection<LedgerOpeningBillViewModel> _bills = new();
        /// <summary>
        /// Every party ordered by name, with no IsActive filter. It feeds both the combo and the
        /// F1/browse dialog.
        /// </summary>
        private List<Party> _parties = new();

        public LedgerOpeningBalanceEditControl(
            IDatabaseManager databaseManager,
            LedgerOpeningBalance? existing,
            Action onSaved,
            Action? onClose)
        {
            InitializeComponent();

            _masterContext = databaseManager.GetMasterContext();
            _yearContext = databaseManager.GetActiveYearContext();
            _activeFinancialYearId = databaseManager.ActiveFinancialYearId;
            _existing = existing;
            _onSaved = onSaved;
            _onClose = onClose;

            // CollectionChanged fires only when rows are added or removed, so edits to a row's
            // amount are picked up by the cell handlers further down.
            BillsDataGrid.ItemsSource = _bills;
            BillsDataGrid.PreviewKeyDown += BillsDataGrid_PreviewKeyDown;
            _bills.CollectionChanged += (_, _) => UpdateBillsTotal();
            Loaded += (s, e) => AttachAutoHelp();

            // Loaded does not fire for a control that is already loaded, so the auto-help is
            // attached directly in that case.
            if (IsLoaded)
            {
                AttachAutoHelp();
            }
        }

        private void AttachAutoHelp()
        {
            // The auto-help popup only offers active parties, unlike the browse dialog, which
            // lists every party in _parties. The chosen party's Id is written to SelectedValue,
            // which moves the combo selection and so updates the balance-type label.
            var selectionService = new MasterSelectionService(_masterContext, new ThemeService());
            AutoHelpService.AttachAutoHelp(PartyCombo, () =>
            {
                var currentText = PartyCombo.Text?.Trim();
                var currentValue = PartyCombo.SelectedValue as int?;
                var selected = selectionService.ShowSelectionWindow<Party>("Select Party",
                    MasterSelectionService.GetPartyColumns(),
                    q => q.Where(p => p.IsActive),
                    currentText, currentValue, nameof(Party.City), nameof(Party.State));
                if (selected != null)
                    PartyCombo.SelectedValue = selected.Id;
            }, () => PartyCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Parties must be loaded before LoadExisting, because setting SelectedValue there only
        /// resolves against an ItemsSource that is already populated.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadParties();
            LoadExisting();
            UpdateBillsTotal();
            PartyCombo.Focus();
        }

        private void LoadParties()
        {
            _parties = _masterContext.Parties
                .OrderBy(p => p.Name)
                .ToList();
            PartyCombo.ItemsSource = _parties;
        }

        private void LoadExisting()
        {
            // A new record defaults to the debit side, and the bills grid starts empty.
            if (_existing == null)
            {
                DebitRadio.IsChecked = true;
                return;
            }

            PartyCombo.SelectedValue = _existing.PartyId;
            OpeningAmountTextBox.Text = _existing.OpeningAmount.ToString("0.00");
            DebitRadio.IsChecked = _existing.IsDebit;
            CreditRadio.IsChecked = !_existing.IsDebit;
            StockOnlyCheck.IsChecked = _existing.IsStockOnly;
            BalanceTypeText.Text = _existing.BalanceType.ToString();

            // Stored bills are sorted by Id before being copied into view-model rows. Save
            // rebuilds them from these rows and does not update them in place.
            foreach (var bill in _existing.Bills.OrderBy(b => b.Id))
            {
                _bills.Add(new LedgerOpeningBillViewModel
                {
                    BillNumber = bill.BillNumber,
                    BillDate = bill.BillDate,
                    DueDate = bill.DueDate,
                    BillAmount = bill.BillAmount,
                    IsDebit = bill.IsDebit
                });
            }
        }

        private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Shows the selected party's BalanceType, which Save uses to decide whether bills are
            // required and which is copied onto the record.
            if (PartyCombo.SelectedItem is Party party)
            {
                BalanceTypeText.Text = party.BalanceType.ToString();
            }
            else
            {
                BalanceTypeText.Text = string.Empty;
            }
        }

        private void PartyBrowse_Click(object sender, RoutedEventArgs e)
        {
            var win = new MasterSelectionWindow(
                "Select Party/Account",
                _parties,
                ObtaVex.Services.MasterSelectionService.GetPartyColumns(),
                new ThemeService());
            if (win.ShowDialog() == true)
            {
                if (win.SelectedItem is Party party)
                {
                    PartyCombo.SelectedValue = party.Id;
                }
            }
        }

        /// <summary>
        /// A plain Enter moves to the next cell instead of using the grid's default behaviour.
        /// Enter with any modifier, such as Shift, is left to the grid.
        /// </summary>
        private void BillsDataGrid_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.None)
            {
                e.Handled = true;
                DataGridCellNavigationHelper.MoveToNextCell((DataGrid)sender);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateForm(out var party, out var amount, out var isDebit))
                return;

            // ValidateForm has already returned a non-null party when it succeeds, hence the
            // null-forgiving operator.
            var balanceType = party!.BalanceType;
            var isBillToBill = balanceType == BalanceType.BillToBill;
            // This is the net of BillAmount on the header's side: bills on the same side add and
            // bills on the other side subtract. With a debit header, 600 debit and 400 credit net to 200.
            var billSum = _bills.Sum(b => b.IsDebit == isDebit ? b.BillAmount : -b.BillAmount);

            if (isBillToBill)
            {
                // With no rows entered, one "OPENING" bill for the full amount on the header's
                // side is added to the grid itself. It therefore stays visible even if a later
                // step stops the save.
                if (!_bills.Any())
                {
                    // Auto-create single opening bill when none were entered
                    _bills.Add(new LedgerOpeningBillViewModel
                    {
                        BillNumber = "OPENING",
                        BillAmount = amount,
                        BillDate = DateTime.Today,
                        DueDate = DateTime.Today,
                        IsDebit = isDebit
                    });
                    billSum = amount;
                }

                // The comparison is made at two decimal places. For example, with a debit header
                // of 500 and debit bills of 300 and 200, billSum is 500 and the save goes ahead; a
                // credit bill of 100 added to them would make it 400 and show the warning.
                if (Math.Round(billSum, 2) != Math.Round(amount, 2))
                {
                    MessageBox.Show("Sum of outstanding bills must match the opening amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                // Balance types other than bill-to-bill keep no bills, so the grid is emptied
                // before saving, even if a later check stops the save.
                _bills.Clear();
            }

            try
            {
                var stockOnly = StockOnlyCheck.IsChecked == true;
                // Looks for a stored entry with the same party, year and stock-only flag. The
                // query is untracked so the lookup adds nothing to the change tracker, and at most
                // one Id is read.
                var existingEntry = _yearContext.LedgerOpeningBalances
                    .AsNoTracking()
                    .Where(x => x.PartyId == party.Id && x.FinancialYearId == _activeFinancialYearId && x.IsStockOnly == stockOnly)
                    .Select(x => (int?)x.Id)
                    .FirstOrDefault();

                var typeLabel = stockOnly ? "stock-only opening" : "books opening";
                if (_existing == null && existingEntry.HasValue)
                {
                    MessageBox.Show($"A {typeLabel} already exists for {party.Name}. Please edit that entry.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // When editing, a match is only a conflict if it is a different record. This
                // happens when the party or the stock-only flag was changed to one that already
                // has an entry.
                if (_existing != null && existingEntry.HasValue && existingEntry != _existing.Id)
                {
                    MessageBox.Show($"Another {typeLabel} already exists for {party.Name}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                LedgerOpeningBalance entry;
                if (_existing != null)
                {
                    // The row is reloaded with its bills tracked so they can be deleted;
                    // FinancialYearId, FirmId and OpeningDate keep their stored values.
                    entry = _yearContext.LedgerOpeningBalances
                        .Include(x => x.Bills)
                        .First(x => x.Id == _existing.Id);
                    entry.PartyId = party.Id;
                    entry.OpeningAmount = amount;
                    entry.IsDebit = isDebit;
                    entry.ModifiedDate = DateTime.Now;
                    entry.BalanceType = balanceType;
                    entry.IsStockOnly = stockOnly;
                    // Existing bills are removed from the context and from the collection, then
                    // recreated below from the grid rows, so an edit replaces the whole bill set.
                    _yearContext.LedgerOpeningBills.RemoveRange(entry.Bills);
                    entry.Bills.Clear();
                }
                else
                {
                    // OpeningDate takes the active year's start date. If that year is not found,
                    // it falls back to the first of April of the current calendar year.
                    var activeYear = _masterContext.FinancialYears.AsNoTracking().FirstOrDefault(f => f.Id == _activeFinancialYearId);
                    entry = new LedgerOpeningBalance
                    {
                        PartyId = party.Id,
                        FinancialYearId = _activeFinancialYearId,
                        FirmId = 1,
                        OpeningDate = activeYear?.StartDate ?? new DateTime(DateTime.Today.Year, 4, 1),
                        OpeningAmount = amount,
                        IsDebit = isDebit,
                        BalanceType = balanceType,
                        IsStockOnly = stockOnly
                    };
                    _yearContext.LedgerOpeningBalances.Add(entry);
                }

                if (isBillToBill)
                {
                    foreach (var bill in _bills)
                    {
                        // Bills inherit the year and firm of the header. A blank bill number
                        // becomes "OPENING", and any other number is trimmed.
                        entry.Bills.Add(new LedgerOpeningBill
                        {
                            FinancialYearId = entry.FinancialYearId,
                            FirmId = entry.FirmId,
                            BillNumber = string.IsNullOrWhiteSpace(bill.BillNumber) ? "OPENING" : bill.BillNumber.Trim(),
                            BillDate = bill.BillDate,
                            DueDate = bill.DueDate,
                            BillAmount = bill.BillAmount,
                            IsDebit = bill.IsDebit
                        });
                    }
                }

                // The header and all bill changes are written in this single call, and the
                // callbacks run and the form closes only after it succeeds.
                _yearContext.SaveChanges();
                _onSaved();
                Close_Click(sender, e);
            }
            catch (Exception ex)
            {
                // For a new record, the Added balance and bill entities are detached so that the
                // shared context does not try to insert them again on the next save. When editing,
                // tracked changes are left as they are.
                if (_existing == null)
                {
                    foreach (var added in _yearContext.ChangeTracker.Entries()
                        .Where(x => x.State == EntityState.Added && (x.Entity is LedgerOpeningBalance || x.Entity is LedgerOpeningBill))
                        .ToList())
                    {
                        added.State = EntityState.Detached;
                    }
                }
                MessageBox.Show("Error saving record: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, focusing the offending control: a
        /// party must be selected, then the amount must parse as a decimal in the current culture
        /// and be greater than zero. isDebit is read from DebitRadio alone, so anything other than
        /// a checked debit counts as credit.
        /// </summary>
        private bool ValidateForm(out Party? party, out decimal amount, out bool isDebit)
        {
            party = null;
            amount = 0;
            isDebit = DebitRadio.IsChecked == true;

            if (PartyCombo.SelectedItem is not Party selectedParty)
            {
                MessageBox.Show("Please select account/party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }
            party = selectedParty;

            if (string.IsNullOrWhiteSpace(OpeningAmountTextBox.Text) || !decimal.TryParse(OpeningAmountTextBox.Text, out amount))
            {
                MessageBox.Show("Enter valid opening amount.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                OpeningAmountTextBox.Focus();
                return false;
            }

            if (amount <= 0)
            {
                MessageBox.Show("Opening amount must be greater than zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                OpeningAmountTextBox.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the optional close callback first, then closes the hosting MDI child window.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _onClose?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Shows the plain sum of every row's BillAmount, whatever its side. This differs from the
        /// side-netted sum Save checks, so a mix of debit and credit bills shows a different figure
        /// here.
        /// </summary>
        private void UpdateBillsTotal()
        {
            BillsTotalText.Text = _bills.Sum(b => b.BillAmount).ToString("0.00");
        }

        private void BillsDataGrid_CurrentCellChanged(object? sender, System.EventArgs e)
        {
            UpdateBillsTotal();
        }

        private void BillsDataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // The update is queued at Background priority so it runs after the edited value has
            // been committed to the row; running it now would read the old amount.
            Dispatcher.BeginInvoke(new System.Action(UpdateBillsTotal), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree to the nearest MDIChildWindow and closes it. If the control
            // has no such ancestor, nothing is closed.
            DependencyObject? current = this;
            while (current != null)
            {
                if (current is MDIChildWindow child)
                {
                    child.Close();
                    return;
                }

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }

        /// <summary>
        /// F1 and Enter are handled first, then F10 saves and Escape closes. Marking the event
        /// handled stops the same key from reaching the bubbling KeyDown handler below.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (HandleCommonKeys(e)) return;

            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
            {
                Save_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close_Click(sender, e);
                e.Handled = true;
            }
        }

        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (HandleCommonKeys(e)) return;

            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
            {
                Save_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close_Click(sender, e);
                e.Handled = true;
            }
        }

        private bool HandleCommonKeys(System.Windows.Input.KeyEventArgs e)
        {
            // F1 opens the browse dialog only while focus is on the party combo or on an element
            // inside it, such as its editable text box.
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F1) && IsFocusWithin(PartyCombo))
            {
                PartyBrowse_Click(PartyCombo, new RoutedEventArgs());
                e.Handled = true;
                return true;
            }

            if (ShouldMoveFocusOnEnter(e))
            {
                MoveFocusToNext();
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enter moves focus onward except where it already has a job. Buttons activate, an open
        /// combo drop-down takes its selection, and a grid or anything inside one uses the grid's
        /// own cell navigation.
        /// </summary>
        private bool ShouldMoveFocusOnEnter(System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return false;

            // Skip Enter movement for buttons, dropdowns, and other navigation controls
            if (System.Windows.Input.Keyboard.FocusedElement is Button or DataGrid)
                return false;

            if (System.Windows.Input.Keyboard.FocusedElement is ComboBox combo && combo.IsDropDownOpen)
                return false;

            if (System.Windows.Input.Keyboard.FocusedElement is DependencyObject dep && FindAncestor<DataGrid>(dep) != null)
                return false;

            return true;
        }

        private void MoveFocusToNext()
        {
            // Moves keyboard focus to the next element in tab order. Nothing happens if the
            // focused element is not a UIElement.
            if (System.Windows.Input.Keyboard.FocusedElement is UIElement element)
                element.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
        }

        private bool IsFocusWithin(FrameworkElement? element)
        {
            if (element == null)
                return false;

            if (System.Windows.Input.Keyboard.FocusedElement is not DependencyObject focused)
                return false;

            // Focus counts as within the element when it sits on the element itself or on any of
            // its visual descendants.
            return ReferenceEquals(focused, element) || IsDescendant(element, focused);
        }

        /// <summary>
        /// Climbs the visual parents of child until it reaches parent or the root. Because child
        /// itself is checked first, an element counts as its own descendant.
        /// </summary>
        private static bool IsDescendant(DependencyObject parent, DependencyObject child)
        {
            DependencyObject? current = child;
            while (current != null)
            {
                if (ReferenceEquals(current, parent))
                {
                    return true;
                }

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Returns the nearest element of type T, starting with current itself, or null when none
        /// is found up to the root.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t)
                    return t;

                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }

            return null;
        }
    }

    /// <summary>
    /// One editable bill row in the grid. A new row defaults to bill number "OPENING", today's bill
    /// and due dates, the debit side and an amount of zero. Each setter raises PropertyChanged only
    /// when the value actually changes.
    /// </summary>
    public class LedgerOpeningBillViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        private string _billNumber = "OPENING";
        private DateTime? _billDate = DateTime.Today;
        private DateTime? _dueDate = DateTime.Today;
        private decimal _billAmount;
        private bool _isDebit = true;

        public string BillNumber
        {
            get => _billNumber;
            set { if (_billNumber != value) { _billNumber = value; OnPropertyChanged(nameof(BillNumber)); } }
        }

        public DateTime? BillDate
        {
            get => _billDate;
            set { if (_billDate != value) { _billDate = value; OnPropertyChanged(nameof(BillDate)); } }
        }

        public DateTime? DueDate
        {
            get => _dueDate;
            set { if (_dueDate != value) { _dueDate = value; OnPropertyChanged(nameof(DueDate)); } }
        }

        public decimal BillAmount
        {
            get => _billAmount;
            set { if (_billAmount != value) { _billAmount = value; OnPropertyChanged(nameof(BillAmount)); } }
        }

        public bool IsDebit
        {
            get => _isDebit;
            set { if (_isDebit != value) { _isDebit = value; OnPropertyChanged(nameof(IsDebit)); } }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
