/*
 * Lists the stock adjustment entries of the active financial year and lets the user create, edit
 * and delete them. Loading reads entries with their items from the year database and company and
 * division names from the master database, then fills display fields and binds the grid. New and
 * edit open an edit control whose save callback reloads the list, and delete goes through the
 * transaction engine before reloading. The window follows year changes through an event subscribed
 * in the constructor and removed in OnClosed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class StockAdjustmentWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced by a new collection on every load rather than edited in place.
        /// </summary>
        private ObservableCollection<StockAdjustmentEntry> _entries;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        public StockAdjustmentWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // The manager holds this handler until OnClosed removes it, which keeps the window
            // reachable while subscribed.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object sender, FinancialYearInfo e)
        {
            // Invoke runs the reload on the window's UI thread and blocks the raising thread until
            // it finishes, so the handler works whatever thread raises the event.
            Dispatcher.Invoke(LoadListData);
        }

        /// <summary>
        /// Also passed to the document-series filter in LoadListDataAsync.
        /// </summary>
        protected override string ListStorageKey => "StockAdjustment";
        protected override string DataGridControlName => "StockAdjustmentDataGridControl";
        protected override string EntityDisplayName => "Stock Adjustment";
        protected override System.Type ListItemType => typeof(StockAdjustmentEntry);
        protected override bool SupportsPrint => false;

        /// <summary>
        /// Work runs synchronously and any exception is shown in a message box, so the returned
        /// task is always already completed.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                // Two contexts: master for company and division names, active year for the
                // entries; both are disposed when the method ends.
                using var masterContext = _databaseManager.GetMasterContext();
                using var context = _databaseManager.GetActiveYearContext();
                // Runs before the first query so the query meets the schema it expects.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
                // No tracking because rows are only shown; ExecuteEdit reloads a tracked copy by
                // Id.
                var query = context.StockAdjustmentEntries
                    .AsNoTracking()
                    .Include(e => e.Items);
                // The date filter is applied first, then the series filter; newest dates come
                // first, and a higher Id wins among entries on the same date.
                var entries = TransactionListSeriesFilter.Apply(
                        this.ApplyListDateFilter(query, e => e.EntryDate),
                        e => e.DocumentSeriesId,
                        ListStorageKey)
                    .OrderByDescending(e => e.EntryDate)
                    .ThenByDescending(e => e.Id)
                    .ToList();

                // Both name tables are read once into dictionaries so the per-entry lookups below
                // make no database calls.
                var divisionMap = masterContext.CompanyDivisions
                    .AsNoTracking()
                    .ToDictionary(d => d.Id, d => d.Name);
                var mainCompanyMap = masterContext.MainCompanies
                    .AsNoTracking()
                    .ToDictionary(c => c.Id, c => c.Name);

                foreach (var entry in entries)
                {
                    // Only mode 1 shows as auto; any other value, including 0, shows as Manual.
                    entry.ModeDisplay = entry.EntryMode == 1
                        ? "Auto Generate"
                        : "Manual";

                    // Ids come from the comma-separated column together with the single-id column.
                    var mainCompanyIds = StockAdjustmentFilterIds.FromCsv(entry.MainCompanyIds, entry.MainCompanyId);
                    var divisionIds = StockAdjustmentFilterIds.FromCsv(entry.CompanyDivisionIds, entry.CompanyDivisionId);

                    var filterParts = new List<string>();

                    // An id missing from the map shows as "#" plus the id, e.g. company 7 appears
                    // as "#7".
                    if (mainCompanyIds.Count > 0)
                        filterParts.Add(string.Join(", ", mainCompanyIds.Select(id => mainCompanyMap.GetValueOrDefault(id, $"#{id}"))));

                    if (divisionIds.Count > 0)
                        filterParts.Add(string.Join(", ", divisionIds.Select(id => divisionMap.GetValueOrDefault(id, $"#{id}"))));

                    // Example: companies A and B with division X give "A, B / X"; with neither
                    // list set the text is "All".
                    if (filterParts.Count == 0)
                        filterParts.Add("All");

                    entry.FilterDisplay = string.Join(" / ", filterParts);
                    // Example: items of -2 × 50 and 3 × 10 give a total of -70.
                    entry.TotalAmount = entry.Items.Sum(item => item.AdjustmentQty * item.Rate);
                }

                _entries = new ObservableCollection<StockAdjustmentEntry>(entries);
                this.BindGrid(_entries);
                // A count of 1 gives "stock adjustment"; every other count, including 0, gives
                // "stock adjustments".
                UpdateListStatusWithDateFilter(_entries.Count, $"stock adjustment{(_entries.Count == 1 ? "" : "s")}");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error loading stock adjustments: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The factory builds a control with no entry and false as its flag, and the second
            // lambda hands it the saved draft under the "StockAdjustment" key.
            OpenEntryWindowWithDraft(
                "StockAdjustment",
                "New Stock Adjustment",
                () => new StockAdjustmentEditControl(
                    null,
                    _databaseManager,
                    _transactionEngine,
                    false,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Stock adjustment saved");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch),
                (control, draft) =>
                {
                    // Only an edit control of this type can take the draft; anything else is left
                    // untouched.
                    if (control is StockAdjustmentEditControl editControl)
                        editControl.RestoreDraft(draft);
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = this.GetSelectedItem<StockAdjustmentEntry>();
            if (selected == null)
            {
                MessageBox.Show("Please select a stock adjustment to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The grid row came from a no-tracking query, so the entry is read again by Id; if
                // it was deleted meanwhile the user is warned and the list refreshed.
                var entry = LoadEntryWithItems(selected.Id);
                if (entry == null)
                {
                    MessageBox.Show("Stock adjustment not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                // Passes the loaded entry and true where ExecuteNew passes null and false.
                var control = new StockAdjustmentEditControl(entry, _databaseManager, _transactionEngine, true,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Stock adjustment updated");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch);

                OpenEntryWindow($"Edit Stock Adjustment - {entry.EntryNo}", control);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error editing stock adjustment: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = this.GetSelectedItem<StockAdjustmentEntry>();
            if (selected == null)
            {
                MessageBox.Show("Please select a stock adjustment to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show($"Delete stock adjustment '{selected.EntryNo}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes cancels without touching the database.
            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // If the engine throws, its message is shown as a warning and the list is not
                // reloaded.
                await _transactionEngine.DeleteStockAdjustmentEntry(selected.Id);
                LoadListData();
                UpdateListStatus("Stock adjustment deleted successfully");
                FocusListSearch();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override string DescribeSelectedRow(object row)
        {
            if (row is StockAdjustmentEntry entry)
                return entry.EntryNo;
            return base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object selectedItem)
        {
            // Rows of any other type leave the status text as it is.
            if (selectedItem is StockAdjustmentEntry entry)
                UpdateListStatus($"Selected: {entry.EntryNo} - {entry.ModeDisplay}");
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Removed before the base close so a later year change cannot reload a closed window.
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private StockAdjustmentEntry LoadEntryWithItems(int id)
        {
            // Items are included in the same query because the context is disposed on return; null
            // comes back when the id no longer exists.
            using var context = _databaseManager.GetActiveYearContext();
            return context.StockAdjustmentEntries
                .Include(e => e.Items)
                .FirstOrDefault(e => e.Id == id);
        }
    }
}
