/*
 * Shows the active financial year's purchase orders in a master list and routes the new, edit,
 * delete and convert-to-bill actions from that list. The list query uses two contexts, a master
 * context for parties and products and a year context for orders. It applies a party-or-date-range
 * filter and a series filter, sorts newest first, enriches the rows for display and binds them to
 * the grid. Editing reloads the chosen order with its items, attaches its party and products from
 * the master context, and passes it to the shared edit control, whose save callback reloads the
 * list. The year-change subscription made in the constructor is removed in OnClosed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
namespace ObtaVex.Windows
{
    public partial class PurchaseOrderWindow : MasterListWindowBase
    {
        /// <summary>
        /// Each load replaces this collection with a new one and rebinds the grid, rather than
        /// changing the existing collection in place.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ObtaVex.Models.PurchaseOrder> _purchaseOrders = new();
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        protected override string ListStorageKey => "PurchaseOrder";
        protected override string DataGridControlName => nameof(PurchaseOrdersDataGridControl);
        protected override string EntityDisplayName => "Purchase Order";
        protected override Type ListItemType => typeof(ObtaVex.Models.PurchaseOrder);

        public PurchaseOrderWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // When the active year switches, the list reloads from the new year's database;
            // OnClosed removes this handler.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, ObtaVex.Models.DTOs.FinancialYearInfo e)
        {
            // Dispatcher.Invoke runs the reload on this window's UI thread, whichever thread
            // raises the event.
            Dispatcher.Invoke(LoadListData);
        }

        protected override Task LoadListDataAsync()
        {
            return RunListQueryAsync<PurchaseOrder>(
                range =>
                {
                    using var masterContext = _databaseManager.GetMasterContext();
                    using var yearContext = _databaseManager.GetActiveYearContext();
                    // The year database schema is brought up to date before the query reads
                    // PurchaseOrders from it.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
                    var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
                    // The range tuple is passed on with the resolved party ids, and the series
                    // filter is applied on top. Sorting by date and then by Id, both descending,
                    // puts the higher Id first among orders on the same date, so Id 9 lists before
                    // Id 7.
                    var orders = TransactionListSeriesFilter.Apply(
                            TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                yearContext.PurchaseOrders.AsNoTracking(),
                                o => o.PartyId, o => o.OrderDate, partyIds, range.Item1, range.Item2),
                            o => o.DocumentSeriesId, ListStorageKey)
                        .OrderByDescending(o => o.OrderDate)
                        .ThenByDescending(o => o.Id)
                        .ToList();
                    // Enrichment needs both contexts because parties live in the master database
                    // and orders in the year database. It runs before the lambda ends, when both
                    // contexts are disposed.
                    TransactionListDisplayHelper.EnrichPurchaseOrders(orders, masterContext, yearContext);
                    return orders;
                },
                orders =>
                {
                    // This second callback receives the finished list and updates the grid and the
                    // status text.
                    _purchaseOrders = new System.Collections.ObjectModel.ObservableCollection<ObtaVex.Models.PurchaseOrder>(orders);
                    BindGrid(_purchaseOrders);
                    UpdateListStatusWithDateFilter(_purchaseOrders.Count, "purchase order(s)");
                });
        }

        protected override void ExecuteRefresh() => LoadListData();

        protected override void ExecuteNew()
        {
            // The factory builds a control with no order and a false flag, while ExecuteEdit
            // passes true. The restore callback applies a saved draft only when the created
            // control is a PurchaseOrderEditControl.
            OpenEntryWindowWithDraft(
                "PurchaseOrder",
                "New Purchase Order",
                () => new PurchaseOrderEditControl(null, _databaseManager, _transactionEngine, false, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase order saved");
                    FocusListSearch();
                }, FocusListSearch),
                (control, draft) =>
                {
                    if (control is PurchaseOrderEditControl editControl)
                    {
                        editControl.RestoreDraft(draft);
                    }
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<PurchaseOrder>();
            if (selected == null)
            {
                MessageBox.Show("Please select a purchase order to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Editing is refused only for fully fulfilled or cancelled orders. Deletion below is
            // stricter and needs Open.
            if (selected.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                MessageBox.Show($"Order status is {selected.StatusFlag} — only open/partial pending orders can be edited.",
                    EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The list rows were loaded without their items, so the order is fetched again
                // with its Items collection.
                var order = LoadOrderWithItems(selected.Id);
                if (order == null)
                {
                    MessageBox.Show("Purchase order not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The order no longer exists in the year database, so the list is refreshed to
                    // drop the stale row.
                    LoadListData();
                    return;
                }

                using var masterContext = _databaseManager.GetMasterContext();
                // Party and products are stored in the master database and cannot be included from
                // the year context, so they are looked up separately and attached by id. An item
                // whose product id is missing from productMap keeps Product unset.
                order.Party = masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == order.PartyId);
                var productIds = order.Items.Select(i => i.ProductId).Distinct().ToList();
                var productMap = masterContext.Products.AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionary(p => p.Id);
                foreach (var item in order.Items)
                {
                    if (productMap.TryGetValue(item.ProductId, out var product))
                    {
                        item.Product = product;
                    }
                }

                var control = new PurchaseOrderEditControl(order, _databaseManager, _transactionEngine, true, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase order updated");
                    FocusListSearch();
                }, FocusListSearch);
                OpenEntryWindow($"Edit Purchase Order - {order.OrderNo}", control);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing purchase order: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<PurchaseOrder>();
            if (selected == null)
            {
                MessageBox.Show("Please select a purchase order to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Only orders still in Open status can be deleted; partially fulfilled orders are
            // rejected here even though they can be edited.
            if (selected.Status != OrderStatus.Open)
            {
                MessageBox.Show("Only open orders can be deleted.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show($"Delete purchase order '{selected.OrderNo}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }

            // After the transaction engine deletes the order, the whole list is reloaded rather
            // than the row being removed locally.
            await _transactionEngine.DeletePurchaseOrder(selected.Id);
            LoadListData();
            UpdateListStatus("Purchase order deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            return row is ObtaVex.Models.PurchaseOrder po ? po.OrderNo : base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is ObtaVex.Models.PurchaseOrder po)
            {
                // "N/A" appears when the row has no Party loaded.
                UpdateListStatus($"Selected: {po.OrderNo} - {po.Party?.Name ?? "N/A"} - {po.StatusFlag}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private void ConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem<PurchaseOrder>();
            // The dialog gets the selected order's party id, or null when no row is selected. A
            // purchase invoice opens only when the dialog returns true and produced a DTO.
            var dialog = new PurchaseOrderConversionWindow(selected?.PartyId);
            DialogOwnerHelper.TrySetOwner(dialog, DialogContext);
            if (dialog.ShowDialog() == true && dialog.ResultPurchaseInvoiceDto != null)
            {
                ChallanBillConversionLauncher.OpenPurchaseInvoiceFromConversion(dialog.ResultPurchaseInvoiceDto, FocusListSearch);
            }
        }

        /// <summary>
        /// Returns null when no order has the id. AsSplitQuery loads the order and its items in
        /// separate queries. The context is disposed on return, so the result is no longer tracked
        /// by it.
        /// </summary>
        private PurchaseOrder? LoadOrderWithItems(int id)
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            return yearContext.PurchaseOrders
                .Include(o => o.Items)
                .AsSplitQuery()
                .FirstOrDefault(o => o.Id == id);
        }
    }
}
