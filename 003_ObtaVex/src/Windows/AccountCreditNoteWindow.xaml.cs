/*
 * Lists the account credit notes of the active year in a grid and opens editors for new and
 * existing notes, with the base list window supplying the grid, date filter, status bar and entry
 * window. Each load reads notes from the active year's database, filters them by date and document
 * series, resolves party names from the master database and binds flat display rows. New and edit
 * open an edit control whose save callback reloads the list. Delete calls the accounting engine to
 * reverse the note's entries, then removes the note. AccountCreditNoteLineItem is a bindable line
 * row that raises change notifications but computes nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class AccountCreditNoteWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced with a new collection on every load instead of being cleared and refilled, so
        /// the grid is rebound each time.
        /// </summary>
        private ObservableCollection<AccountCreditNoteDisplay> _notes;
        /// <summary>
        /// Resolved once in the constructor and used for both the master and the active-year
        /// contexts.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        /// <summary>
        /// The same key is passed to TransactionListSeriesFilter.Apply, so the base window and the
        /// series filter both look up their state under it.
        /// </summary>
        protected override string ListStorageKey => "AccountCreditNote";
        protected override string DataGridControlName => nameof(AccountCreditNotesDataGridControl);
        protected override string EntityDisplayName => "Account Credit Note";
        protected override System.Type? ListItemType => typeof(AccountCreditNoteDisplay);

        public AccountCreditNoteWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            // Must be resolved before the next line, which hands this manager to the base so the
            // list reloads when the active year changes.
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            ReloadListWhenActiveYearChanges(_databaseManager);
            // Reads the ThemeService property only for the getter's effect; the value is
            // discarded.
            _ = ThemeService;
        }

        protected override void OnListInitialized()
        {
            base.OnListInitialized();
        }

        /// <summary>
        /// Does all of its work synchronously and returns an already completed task. On any error
        /// it shows a message and leaves _notes and the grid as they were.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                using (var master = _databaseManager.GetMasterContext())
                using (var yearCtx = _databaseManager.GetActiveYearContext())
                {
                    // Runs before any query on the year context, so the query below sees the
                    // upgraded schema.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearCtx);

                    // Applies the base date filter on NoteDate, then the series filter on
                    // DocumentSeriesId. Sorts newest first, with Id breaking ties: notes 7 and 9
                    // on the same date list as 9 then 7.
                    var dbNotes = TransactionListSeriesFilter.Apply(
                            this.ApplyListDateFilter(yearCtx.AccountCreditNotes.AsNoTracking(), n => n.NoteDate),
                            n => n.DocumentSeriesId,
                            ListStorageKey)
                        .OrderByDescending(n => n.NoteDate)
                        .ThenByDescending(n => n.Id)
                        .ToList();

                    // Notes and parties come from separate contexts and cannot be joined in one
                    // query, so every party's Id and Name is loaded into a dictionary for lookup.
                    var parties = master.Parties
                        .AsNoTracking()
                        .ToDictionary(p => p.Id, p => p.Name);

                    // A PartyId with no matching party shows as "Unknown". IsForCustomer is also
                    // turned into the text "Customer" or "Supplier" for the grid.
                    var notes = dbNotes.Select(n => new AccountCreditNoteDisplay
                    {
                        Id = n.Id,
                        NoteNo = n.NoteNo,
                        NoteDate = n.NoteDate,
                        PartyId = n.PartyId,
                        PartyName = parties.TryGetValue(n.PartyId, out var name) ? name : "Unknown",
                        IsForCustomer = n.IsForCustomer,
                        IsGSTApplicable = n.IsGSTApplicable,
                        SubTotal = n.SubTotal,
                        TotalGSTAmount = n.TotalGSTAmount,
                        NetAmount = n.NetAmount,
                        Reason = n.Reason,
                        IsForCustomerDisplay = n.IsForCustomer ? "Customer" : "Supplier"
                    }).ToList();

                    _notes = new ObservableCollection<AccountCreditNoteDisplay>(notes);
                    this.BindGrid(_notes);

                    // The count passed here is taken after the date and series filters.
                    UpdateListStatusWithDateFilter(_notes.Count, "credit note(s)");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading credit notes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh() => LoadListData();

        protected override void ExecuteNew()
        {
            // A null note tells the edit control to create a new one. The first callback runs
            // after a save and reloads the list; the second only returns focus to the search box.
            OpenEntryWindow("New Account Credit Note", new AccountCreditNoteEditControl(_databaseManager, null, () =>
            {
                LoadListData();
                UpdateListStatus("Credit note saved");
                FocusListSearch();
            }, () => FocusListSearch()));
        }

        protected override void ExecuteEdit()
        {
            var selected = this.GetSelectedItem<AccountCreditNoteDisplay>();
            if (selected == null)
            {
                MessageBox.Show("Please select a credit note to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The note is loaded with its Items so the edit control gets its lines. This context
            // is disposed when the method returns, so the entity handed to the editor outlives it.
            using var yearCtx = _databaseManager.GetActiveYearContext();
            var note = yearCtx.AccountCreditNotes
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == selected.Id);

            // If the selected row no longer exists in the database, the list is reloaded without
            // any message.
            if (note == null)
            {
                LoadListData();
                return;
            }

            var editControl = new AccountCreditNoteEditControl(_databaseManager, note, () =>
            {
                LoadListData();
                UpdateListStatus("Credit note updated");
                FocusListSearch();
            }, () => FocusListSearch());

            OpenEntryWindow($"Edit - {note.NoteNo}", editControl);
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = this.GetSelectedItem<AccountCreditNoteDisplay>();
            // Unlike edit, a missing selection ends here without a warning.
            if (selected == null) return;

            var result = MessageBox.Show(
                $"Delete credit note '{selected.NoteNo}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                using var yearCtx = _databaseManager.GetActiveYearContext();
                var note = yearCtx.AccountCreditNotes.Find(selected.Id);
                if (note != null)
                {
                    var accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
                    // The reversal runs before the removal. If it throws, the catch below is
                    // reached, so the note is not removed.
                    await accountingEngine.ReverseAccountCreditNoteEntriesAsync(note);

                    yearCtx.AccountCreditNotes.Remove(note);
                    // When Find returns null, nothing is removed, but the list is still reloaded
                    // and the status still reads "Credit note deleted".
                    await yearCtx.SaveChangesAsync();
                }

                LoadListData();
                UpdateListStatus("Credit note deleted");
                FocusListSearch();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Credit note rows are described as number and party name, for example "CN-5 - Acme". Any
        /// other row falls back to the base text.
        /// </summary>
        protected override string DescribeSelectedRow(object row)
        {
            return row is AccountCreditNoteDisplay display
                ? $"{display.NoteNo} - {display.PartyName}"
                : base.DescribeSelectedRow(row);
        }
    }

    /// <summary>
    /// A flat, read-only row built per load. It holds the resolved party name and the customer or
    /// supplier text, so the grid needs no lookups.
    /// </summary>
    public class AccountCreditNoteDisplay
    {
        public int Id { get; set; }
        public string NoteNo { get; set; } = string.Empty;
        public DateTime NoteDate { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public bool IsForCustomer { get; set; }
        public bool IsGSTApplicable { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TotalGSTAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string IsForCustomerDisplay { get; set; } = string.Empty;
    }

    /// <summary>
    /// No setter recalculates another property. TaxableAmount, the GST amounts and NetAmount keep
    /// whatever was last assigned until the code using the item sets them.
    /// </summary>
    public class AccountCreditNoteLineItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _hsnCode = string.Empty;
        private string _description = string.Empty;
        /// <summary>
        /// A new line starts with quantity 1 and every rate and amount at 0.
        /// </summary>
        private decimal _qty = 1;
        private decimal _rate = 0;
        private decimal _discountPercent = 0;
        private decimal _discountAmount = 0;
        private decimal _taxableAmount = 0;
        private decimal _gstRate = 0;
        private decimal _igstRate = 0;
        private decimal _cgstAmount = 0;
        private decimal _sgstAmount = 0;
        private decimal _igstAmount = 0;
        private decimal _gstAmount = 0;
        private decimal _netAmount = 0;

        public string HSNCode
        {
            get => _hsnCode;
            set { _hsnCode = value; OnPropertyChanged(nameof(HSNCode)); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        public decimal Qty
        {
            get => _qty;
            set { _qty = value; OnPropertyChanged(nameof(Qty)); }
        }

        public decimal Rate
        {
            get => _rate;
            set { _rate = value; OnPropertyChanged(nameof(Rate)); }
        }

        public decimal DiscountPercent
        {
            get => _discountPercent;
            set { _discountPercent = value; OnPropertyChanged(nameof(DiscountPercent)); }
        }

        public decimal DiscountAmount
        {
            get => _discountAmount;
            set { _discountAmount = value; OnPropertyChanged(nameof(DiscountAmount)); }
        }

        public decimal TaxableAmount
        {
            get => _taxableAmount;
            set { _taxableAmount = value; OnPropertyChanged(nameof(TaxableAmount)); }
        }

        public decimal GSTRate
        {
            get => _gstRate;
            set { _gstRate = value; OnPropertyChanged(nameof(GSTRate)); }
        }

        public decimal IGSTRate
        {
            get => _igstRate;
            set { _igstRate = value; OnPropertyChanged(nameof(IGSTRate)); }
        }

        public decimal CGSTAmount
        {
            get => _cgstAmount;
            set { _cgstAmount = value; OnPropertyChanged(nameof(CGSTAmount)); }
        }

        public decimal SGSTAmount
        {
            get => _sgstAmount;
            set { _sgstAmount = value; OnPropertyChanged(nameof(SGSTAmount)); }
        }

        public decimal IGSTAmount
        {
            get => _igstAmount;
            set { _igstAmount = value; OnPropertyChanged(nameof(IGSTAmount)); }
        }

        public decimal GSTAmount
        {
            get => _gstAmount;
            set { _gstAmount = value; OnPropertyChanged(nameof(GSTAmount)); }
        }

        public decimal NetAmount
        {
            get => _netAmount;
            set { _netAmount = value; OnPropertyChanged(nameof(NetAmount)); }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called by every setter, even when the new value equals the old one, so bound views
        /// refresh on each assignment.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
