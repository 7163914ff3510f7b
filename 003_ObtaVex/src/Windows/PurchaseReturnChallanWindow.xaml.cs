/*
 * Lists the purchase return challans stored in the active financial year's database and drives
 * creating, editing, deleting and converting them. Loading runs a query that filters by party or
 * date range, document series and challan status, then binds the results to the grid. New and edit
 * open an edit control in an entry window, and each save callback reloads the list. Deletion goes
 * through the transaction engine after the user confirms. The window subscribes to active-year
 * changes in its constructor and unsubscribes in OnClosed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Purchase Return Challan Window - Manage Debit Note Challans.
    /// </summary>
    public partial class PurchaseReturnChallanWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced with a new collection on every load rather than updated in place.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<PurchaseReturnChallan> _challans;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// The same key is passed to the party and series filters, so saved filter choices are
        /// looked up under it.
        /// </summary>
        protected override string ListStorageKey => "PurchaseReturnChallan";
        protected override string DataGridControlName => "PurchaseReturnChallansDataGridControl";
        protected override string EntityDisplayName => "Purchase Return Challan";
        protected override Type ListItemType => typeof(PurchaseReturnChallan);
        protected override bool SupportsChallanStatusFilter => true;

        public PurchaseReturnChallanWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;

            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();

            // Removed again in OnClosed; without that, the database manager would keep calling
            // back into a closed window.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            // Reads ThemeService only for whatever its getter does; the value is discarded.
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Dispatcher.Invoke runs the reload on the window's dispatcher thread and blocks the
            // thread that raised the event until it finishes.
            Dispatcher.Invoke(() => LoadListData());
        }

        protected override Task LoadListDataAsync()
        {
            // Read once before the query starts, so the whole load uses the status filter as it
            // was when loading began.
            var statusFilter = GetChallanStatusFilter();
            return RunListQueryAsync(
                range =>
                {
                    // Two contexts are needed: the master context resolves parties and the year
                    // context holds the challans. Both are disposed when this lambda returns, so
                    // all enrichment must happen inside it.
                    using var masterContext = _databaseManager.GetMasterContext();
                    using var context = _databaseManager.GetActiveYearContext();
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
                    var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
                    // Filters by party ids or date range, then by document series, then sorts
                    // newest date first with ties broken by higher Id. For example, Ids 7 and 9 on
                    // the same date list 9 first.
                    var challans = TransactionListSeriesFilter.Apply(
                        TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                            context.PurchaseReturnChallans.AsNoTracking(),
                            c => c.PartyId,
                            c => c.ChallanDate,
                            partyIds,
                            range.From,
                            range.To),
                        c => c.DocumentSeriesId,
                        ListStorageKey)
                        .OrderByDescending(c => c.ChallanDate)
                        .ThenByDescending(c => c.Id)
                        .ToList();
                    // Status filtering runs in memory on the materialized list, after the database
                    // query.
                    var filtered = ApplyChallanStatusFilter(challans, c => c.Status, statusFilter);
                    // Fills display data such as party details from the master context before that
                    // context is disposed.
                    TransactionListDisplayHelper.EnrichPurchaseReturnChallans(filtered, masterContext);
                    return filtered;
                },
                challans =>
                {
                    // This second callback receives the list returned by the query above and
                    // updates the grid and status text.
                    _challans = new System.Collections.ObjectModel.ObservableCollection<PurchaseReturnChallan>(challans);
                    BindGrid(_challans);
                    UpdateListStatusWithDateFilter(_challans.Count, "purchase return challan(s)");
                });
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The draft key is the same string as ListStorageKey. The last lambda restores a saved
            // draft only when the control is a PurchaseReturnChallanEditControl.
            OpenEntryWindowWithDraft(
                "PurchaseReturnChallan",
                "New Purchase Return Challan",
                () => new PurchaseReturnChallanEditControl(
                    null, _databaseManager, _transactionEngine, false,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Purchase return challan saved");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch),
                (control, draft) =>
                {
                    if (control is PurchaseReturnChallanEditControl editControl)
                        editControl.RestoreDraft(draft);
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<PurchaseReturnChallan>();
            if (selected == null)
            {
                MessageBox.Show("Please select a purchase return challan to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Reloads by Id because list rows are untracked and were queried without their
                // Items. If the row no longer exists, the list is refreshed to drop it.
                var challan = LoadChallanWithItems(selected.Id);
                if (challan == null)
                {
                    MessageBox.Show("Purchase return challan not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                var editControl = new PurchaseReturnChallanEditControl(
                    challan, _databaseManager, _transactionEngine, true,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Purchase return challan updated");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch);
                OpenEntryWindow($"Edit Purchase Return Challan - {challan.ChallanNo}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing purchase return challan: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<PurchaseReturnChallan>();
            if (selected == null)
            {
                MessageBox.Show("Please select a purchase return challan to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Delete purchase return challan '{selected.ChallanNo}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Any failure from the engine, including a rule that blocks deletion, is shown as
                // a warning. In that case the list is not reloaded.
                await _transactionEngine.DeletePurchaseReturnChallan(selected.Id);
                LoadListData();
                UpdateListStatus("Purchase return challan deleted successfully");
                FocusListSearch();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Failed",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override string DescribeSelectedRow(object row) =>
            row is PurchaseReturnChallan c ? c.ChallanNo : base.DescribeSelectedRow(row);

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            // A challan with no loaded Party shows "N/A" in place of the party name.
            if (selectedItem is PurchaseReturnChallan c)
                UpdateListStatus($"Selected: {c.ChallanNo} - {c.Party?.Name ?? "N/A"}");
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private PurchaseReturnChallan? LoadChallanWithItems(int id)
        {
            // The context is disposed on return, so the challan and its Items are handed to the
            // edit control detached.
            using var context = _databaseManager.GetActiveYearContext();
            return context.PurchaseReturnChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == id);
        }

        private void ConvertToDebitNote_Click(object sender, RoutedEventArgs e)
        {
            // The party of the selected row, or null when nothing is selected, is passed to the
            // dialog as its initial party.
            var selectedPartyId = GetSelectedItem<PurchaseReturnChallan>()?.PartyId;
            var dialog = new ChallanConversionWindow(
                isSalesMode: true,
                isSalesReturnMode: false,
                isPurchaseReturnMode: true,
                initialPartyId: selectedPartyId);
            DialogOwnerHelper.TrySetOwner(dialog, DialogContext);

            // The purchase return entry opens only when the dialog closes with true and has
            // produced a result DTO.
            if (dialog.ShowDialog() == true && dialog.ResultPurchaseReturnDto != null)
            {
                ChallanBillConversionLauncher.OpenPurchaseReturnFromConversion(
                    dialog.ResultPurchaseReturnDto, FocusListSearch);
            }
        }
    }
}
