/*
 * Lists the active financial year's purchase challans in a master list grid and starts new, edit,
 * delete and challan-to-bill conversion from it. Loading goes through RunListQueryAsync in two
 * steps. The first delegate queries the year database with party, date, series and status filters
 * and fills in display data from the master database. The second delegate binds the result to the
 * grid and updates the status text. New and edit both open a PurchaseChallanEditControl whose save
 * callback reloads the list and refocuses search. The ActiveYearChanged subscription made in the
 * constructor is removed on close, so switching the year reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class PurchaseChallanWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced with a fresh collection on every load rather than changed in place, so the grid
        /// is rebound each time.
        /// </summary>
        private ObservableCollection<PurchaseChallan> _purchaseChallans = new();
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// Also passed to the party and series filters below, so this key selects which saved
        /// filters apply to this list.
        /// </summary>
        protected override string ListStorageKey => "PurchaseChallan";

        protected override string DataGridControlName => "PurchaseChallansDataGridControl";

        protected override string EntityDisplayName => "Purchase Challan";

        protected override Type ListItemType => typeof(PurchaseChallan);

        protected override bool SupportsChallanStatusFilter => true;

        public PurchaseChallanWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // The manager holds a reference to this window through this handler until OnClosed
            // removes it; without that removal a closed window would keep reloading on every year
            // change.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            // Reads ThemeService only to run its getter; the value is discarded.
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Invoke runs the reload on the window's dispatcher thread, whichever thread raises
            // the event, and blocks the raiser until LoadListData returns.
            Dispatcher.Invoke(LoadListData);
        }

        protected override Task LoadListDataAsync()
        {
            // Read once here, so the query uses the filter value captured when the load started.
            var statusFilter = GetChallanStatusFilter();
            return RunListQueryAsync(
                range =>
                {
                    // Both contexts are created per load and disposed when the delegate returns;
                    // challans come from the year database, while parties and products come from
                    // the master database.
                    using var masterDb = _databaseManager.GetMasterContext();
                    using var db = _databaseManager.GetActiveYearContext();
                    // Brings the year database schema up to date before PurchaseChallans is
                    // queried.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);
                    // Party ids are resolved against the master database because parties are
                    // stored there, not in the year database.
                    var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterDb);
                    // Sorted newest date first, with a higher Id first on equal dates; for
                    // example, two challans on the same day with Ids 7 and 5 list 7 first. ToList
                    // materialises the result before the status filter runs.
                    var challans = TransactionListSeriesFilter
                        .Apply(
                            TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                    db.PurchaseChallans
                                    .AsNoTracking(), c => c.PartyId, c => c.ChallanDate, partyIds, range.From, range.To),
                            c => c.DocumentSeriesId,
                            ListStorageKey)
                        .OrderByDescending(c => c.ChallanDate)
                        .ThenByDescending(c => c.Id)
                        .ToList();
                    // The status filter runs in memory on the materialised list, not in the
                    // database query.
                    challans = ApplyChallanStatusFilter(challans, c => c.Status, statusFilter);
                    // Fills in display data from both contexts while they are still open; they are
                    // disposed when this delegate ends.
                    TransactionListDisplayHelper.EnrichPurchaseChallans(challans, masterDb, db);

                    return challans;
                },
                challans =>
                {
                    _purchaseChallans = new ObservableCollection<PurchaseChallan>(challans);
                    BindGrid(_purchaseChallans);
                    UpdateListStatusWithDateFilter(_purchaseChallans.Count, "purchase challan(s)");
                });
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The first lambda builds a blank control (no challan, flag false) under the
            // "PurchaseChallan" draft key. The second lambda restores a saved draft only when the
            // control is of the expected type.
            OpenEntryWindowWithDraft(
                "PurchaseChallan",
                "New Purchase Challan",
                () => new PurchaseChallanEditControl(null, _databaseManager, false, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase challan saved");
                    FocusListSearch();
                }, FocusListSearch),
                (control, draft) =>
                {
                    if (control is PurchaseChallanEditControl purchaseChallanControl)
                    {
                        purchaseChallanControl.RestoreDraft(draft);
                    }
                });
        }

        protected override void ExecuteEdit()
        {
            var selectedChallan = GetSelectedItem<PurchaseChallan>();
            if (selectedChallan == null)
            {
                MessageBox.Show("Please select a purchase challan to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The grid row comes from a no-tracking query without Items, so the challan is
                // reloaded with its lines. If it no longer exists, the list is refreshed instead.
                var challan = LoadChallanWithItems(selectedChallan.Id);
                if (challan == null)
                {
                    MessageBox.Show("Purchase challan not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                // Party and products live in the master database, so they are attached by hand.
                // Products are fetched in one query over the distinct ids (items with products 4,
                // 4, 9 query [4, 9]). An item whose product is not found keeps Product unset.
                using (var masterDb = _databaseManager.GetMasterContext())
                {
                    challan.Party = masterDb.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);

                    var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
                    var products = masterDb.Products
                        .AsNoTracking()
                        .Where(p => productIds.Contains(p.Id))
                        .ToDictionary(p => p.Id);

                    foreach (var item in challan.Items)
                    {
                        if (products.TryGetValue(item.ProductId, out var product))
                        {
                            item.Product = product;
                        }
                    }
                }

                // Differs from ExecuteNew only in passing the loaded challan and true, and in the
                // status message shown after saving.
                var purchaseChallanControl = new PurchaseChallanEditControl(challan, _databaseManager, true, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase challan updated");
                    FocusListSearch();
                }, FocusListSearch);

                OpenEntryWindow($"Edit Purchase Challan - {challan.ChallanNo}", purchaseChallanControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing purchase challan: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selectedChallan = GetSelectedItem<PurchaseChallan>();
            if (selectedChallan == null)
            {
                MessageBox.Show("Please select a purchase challan to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The status checked here is the one on the grid row from the last load, not a fresh
            // read.
            if (selectedChallan.Status != ChallanStatus.Open)
            {
                MessageBox.Show("Only open challans can be deleted.", EntityDisplayName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete purchase challan '{selectedChallan.ChallanNo}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // The delete is awaited before the reload, so the refreshed list no longer shows the
            // row. Exceptions are not caught here and reach the caller.
            await _transactionEngine.DeletePurchaseChallan(selectedChallan.Id);
            LoadListData();
            UpdateListStatus("Purchase challan deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            return row is PurchaseChallan challan
                ? challan.ChallanNo
                : base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is PurchaseChallan selected)
            {
                UpdateListStatus($"Selected: {selected.ChallanNo} - {selected.Party?.Name ?? "N/A"} - {selected.Status}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private void ConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            var challan = GetSelectedItem<PurchaseChallan>();
            // With nothing selected the seed party is null and the dialog still opens.
            var seedPartyId = challan?.PartyId;
            var dialog = new ChallanConversionWindow(isSalesMode: false, isSalesReturnMode: false,
                isPurchaseReturnMode: false, seedPartyId);
            DialogOwnerHelper.TrySetOwner(dialog, DialogContext);

            // The invoice opens only when the dialog returns true and produced a DTO; cancelling
            // does nothing.
            if (dialog.ShowDialog() == true && dialog.ResultPurchaseInvoiceDto != null)
            {
                ChallanBillConversionLauncher.OpenPurchaseInvoiceFromConversion(dialog.ResultPurchaseInvoiceDto, FocusListSearch);
            }
        }

        private PurchaseChallan? LoadChallanWithItems(int id)
        {
            // Uses its own short-lived context; Include loads the challan's Items in the same
            // query.
            using var db = _databaseManager.GetActiveYearContext();
            return db.PurchaseChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == id);
        }
    }
}
