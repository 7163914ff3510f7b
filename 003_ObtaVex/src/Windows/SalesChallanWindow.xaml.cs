/*
 * Lists the sales challans of the active financial year in a grid and opens windows to create,
 * edit, delete or convert them to a sales invoice. Loading goes through the base class's
 * RunListQueryAsync: a query callback builds the filtered list, and a result callback binds it to
 * the grid and updates the status line. Before the list is returned, challans not yet marked
 * Converted have their status synced from invoice links, and the query is run again so the grid
 * shows the new statuses. The window subscribes to the database manager's active-year event when
 * it is built, unsubscribes when closed, and reloads whenever the year changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesChallanWindow : MasterListWindowBase
    {
        /// <summary>
        /// Set only in the result callback of a load, so it stays unset until the first load
        /// finishes and is replaced on every reload.
        /// </summary>
        private ObservableCollection<SalesChallan> _salesChallans = null!;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// The same key is passed to the party and series filters during loading, so those filters
        /// and this list always share one key.
        /// </summary>
        protected override string ListStorageKey => "SalesChallan";
        protected override string DataGridControlName => "SalesChallansDataGridControl";
        protected override string EntityDisplayName => "Sales Challan";
        protected override Type ListItemType => typeof(SalesChallan);
        protected override bool SupportsChallanStatusFilter => true;

        public SalesChallanWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // Paired with the unsubscribe in OnClosed; without it the database manager would keep
            // a reference to the closed window and keep reloading it.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Invoke runs LoadListData on this window's dispatcher thread and blocks the thread
            // that raised the event until it returns.
            Dispatcher.Invoke(LoadListData);
        }

        protected override Task LoadListDataAsync()
        {
            // Read once before the query callback runs, and applied only after the status sync
            // further down.
            var statusFilter = GetChallanStatusFilter();
            return RunListQueryAsync(range =>
            {
                // Parties and products come from the master context, and challans from the year
                // context; both are disposed when this callback returns, so all enrichment must
                // happen inside it.
                using var masterContext = _databaseManager.GetMasterContext();
                using var context = _databaseManager.GetActiveYearContext();
                // Brings the year database's schema up to date before any challan query runs
                // against it.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
                var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
                // Filters by the resolved party ids or the date range, then by document series,
                // and sorts newest first; two challans on the same date with ids 7 and 9 list as
                // 9, then 7.
                var challans = TransactionListSeriesFilter.Apply(
                        TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                            context.SalesChallans.AsNoTracking(),
                            c => c.PartyId,
                            c => c.ChallanDate,
                            partyIds,
                            range.From,
                            range.To),
                        c => c.DocumentSeriesId, ListStorageKey)
                    .OrderByDescending(c => c.ChallanDate)
                    .ThenByDescending(c => c.Id)
                    .ToList();

                // Converted challans are left out of the sync; for five loaded challans with two
                // converted, three ids are sent. With none, the sync and the second query are
                // skipped.
                var challanIds = challans.Where(c => c.Status != ChallanStatus.Converted).Select(c => c.Id).ToList();
                if (challanIds.Count > 0)
                {
                    var conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
                    // The query callback is synchronous, so the async sync call is waited on here.
                    conversionService.SyncSalesChallanStatusFromInvoiceLinks(challanIds).GetAwaiter().GetResult();

                    // The first list was materialized without tracking before the sync, so it
                    // still holds the old statuses; the identical query is run again to pick up
                    // the changes.
                    challans = TransactionListSeriesFilter.Apply(
                            TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                context.SalesChallans.AsNoTracking(),
                                c => c.PartyId,
                                c => c.ChallanDate,
                                partyIds,
                                range.From,
                                range.To),
                            c => c.DocumentSeriesId, ListStorageKey)
                        .OrderByDescending(c => c.ChallanDate)
                        .ThenByDescending(c => c.Id)
                        .ToList();
                }

                // Filtering after the sync puts a challan whose status just changed under its new
                // status rather than its old one.
                challans = ApplyChallanStatusFilter(challans, c => c.Status, statusFilter);
                TransactionListDisplayHelper.EnrichSalesChallans(challans, masterContext, context);
                return challans;
            },
            challans =>
            {
                _salesChallans = new ObservableCollection<SalesChallan>(challans);
                BindGrid(_salesChallans);
                UpdateListStatusWithDateFilter(_salesChallans.Count, "sales challan(s)");
            });
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The restore callback applies a saved draft only when the created control is a
            // SalesChallanEditControl.
            OpenEntryWindowWithDraft(
                "SalesChallan",
                "New Sales Challan",
                () => new SalesChallanEditControl(
                    null,
                    _databaseManager,
                    _transactionEngine,
                    isEditMode: false,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales challan saved");
                        FocusListSearch();
                    },
                    FocusListSearch),
                (control, draft) =>
                {
                    if (control is SalesChallanEditControl challanControl)
                    {
                        challanControl.RestoreDraft(draft);
                    }
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<SalesChallan>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales challan to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Grid rows are loaded without their items, so the challan is read again with its
                // items from the active-year database.
                var challan = LoadChallanWithItems(selected.Id);
                if (challan == null)
                {
                    MessageBox.Show("Sales challan not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The row no longer matches a stored challan, so the list is reloaded to drop
                    // it.
                    LoadListData();
                    return;
                }

                using (var masterContext = _databaseManager.GetMasterContext())
                {
                    // Parties and products are stored in the master database, so they are looked
                    // up separately and attached by id; an item whose product is not found keeps
                    // Product unset.
                    challan.Party = masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == challan.PartyId);
                    var productIds = challan.Items.Select(i => i.ProductId).Distinct().ToList();
                    var productLookup = masterContext.Products.AsNoTracking()
                        .Where(p => productIds.Contains(p.Id))
                        .ToDictionary(p => p.Id);
                    foreach (var item in challan.Items)
                    {
                        if (productLookup.TryGetValue(item.ProductId, out var product))
                        {
                            item.Product = product;
                        }
                    }
                }

                // An existing challan opens in edit mode from this list; only new challans open as
                // a new entry.
                var control = new SalesChallanEditControl(
                    challan,
                    _databaseManager,
                    _transactionEngine,
                    isEditMode: true,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales challan updated");
                        FocusListSearch();
                    },
                    FocusListSearch);
                OpenEntryWindow($"Edit Sales Challan - {challan.ChallanNo}", control);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing sales challan: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<SalesChallan>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales challan to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any challan whose status is not Open is refused before the confirmation prompt is
            // shown.
            if (selected.Status != ChallanStatus.Open)
            {
                MessageBox.Show("Only open challans can be deleted.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Delete sales challan '{selected.ChallanNo}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // The list is reloaded only after the delete completes, so the removed row does not
            // reappear.
            await _transactionEngine.DeleteSalesChallan(selected.Id);
            LoadListData();
            UpdateListStatus("Sales challan deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Falls back to the base description for rows that are not sales challans.
            return row is SalesChallan c ? c.ChallanNo : base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is SalesChallan challan)
            {
                // Shows "N/A" when the challan's party was not loaded or is missing.
                UpdateListStatus($"Selected: {challan.ChallanNo} - {challan.Party?.Name ?? "N/A"} - {challan.Status}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private void ConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem<SalesChallan>();
            // With no row selected, the party id is null and the conversion dialog opens with no
            // party preselected.
            var partyId = selected?.PartyId;

            var dialog = new ChallanConversionWindow(
                isSalesMode: true,
                isSalesReturnMode: false,
                isPurchaseReturnMode: false,
                initialPartyId: partyId);
            DialogOwnerHelper.TrySetOwner(dialog, DialogContext);

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // The dialog can close with a true result and no invoice; in that case nothing is
            // opened.
            if (dialog.ResultSalesInvoiceDto != null)
            {
                ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(
                    dialog.ResultSalesInvoiceDto,
                    FocusListSearch);
            }
        }

        /// <summary>
        /// The context is disposed on return, so the challan and its items must be fully loaded
        /// here; returns null when no challan has the given id.
        /// </summary>
        private SalesChallan? LoadChallanWithItems(int id)
        {
            using var context = _databaseManager.GetActiveYearContext();
            return context.SalesChallans
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == id);
        }
    }
}
