/*
 * Shows the active financial year's sales orders in a WPF list window and opens entry, delete,
 * conversion and review actions from it. LoadListDataAsync passes RunListQueryAsync a query
 * delegate, which reads and enriches the orders using both the master and year contexts, and a
 * completion delegate, which rebinds the grid. The save, delete and review paths all finish by
 * calling LoadListData, so the grid shows the change. The constructor subscribes to
 * ActiveYearChanged and OnClosed unsubscribes, so the list reloads whenever the year switches.
 * Editing reloads the order with its items from the year database, then attaches its party and
 * products from the master database.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesOrderWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced with a new collection on every load rather than changed in place; null! because
        /// it is first assigned when the first load completes.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<SalesOrder> _salesOrders = null!;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// The party and series filters in LoadListDataAsync also use this key, so the list's
        /// stored settings and its filters share one name.
        /// </summary>
        protected override string ListStorageKey => "SalesOrder";

        protected override string DataGridControlName => nameof(SalesOrdersDataGridControl);

        protected override string EntityDisplayName => "Sales Order";

        protected override Type ListItemType => typeof(SalesOrder);

        public SalesOrderWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // OnClosed removes this handler; otherwise the manager's event would keep a reference
            // to the closed window.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;

            // Reads ThemeService only for the effect of its getter and discards the value.
            _ = ThemeService;
        }

        /// <summary>
        /// Dispatcher.Invoke runs the reload on this window's thread, whichever thread raised the
        /// event, and blocks the caller until LoadListData returns.
        /// </summary>
        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
            => Dispatcher.Invoke(LoadListData);

        protected override Task LoadListDataAsync()
            => RunListQueryAsync(
                range =>
                {
                    // Parties and products come from the master context and orders from the year
                    // context; both are disposed when this delegate returns.
                    using var masterContext = _databaseManager.GetMasterContext();
                    using var context = _databaseManager.GetActiveYearContext();
                    // Brings the year database's schema up to date before the query below reads
                    // from it.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
                    var filterPartyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);

                    // Applies the saved party filter, or the date range from range.Item1 to
                    // range.Item2, then the series filter. Sorting is newest date first, with Id
                    // as a tiebreaker: two orders on the same date with Ids 7 and 9 list 9 first.
                    var orders = TransactionListSeriesFilter.Apply(
                            TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                context.SalesOrders.AsNoTracking(),
                                o => o.PartyId,
                                o => o.OrderDate,
                                filterPartyIds,
                                range.Item1,
                                range.Item2),
                            o => o.DocumentSeriesId,
                            ListStorageKey)
                        .OrderByDescending(o => o.OrderDate)
                        .ThenByDescending(o => o.Id)
                        .ToList();

                    // Enrichment has to run here, while both contexts are still open, because the
                    // no-tracking results cannot load related data after disposal.
                    TransactionListDisplayHelper.EnrichSalesOrders(orders, masterContext, context);
                    return orders;
                },
                orders =>
                {
                    // Runs with the list the query delegate returned and replaces the grid's
                    // source.
                    _salesOrders = new System.Collections.ObjectModel.ObservableCollection<SalesOrder>(orders);
                    BindGrid(_salesOrders);

                    UpdateListStatusWithDateFilter(_salesOrders.Count, "sales order(s)");
                });

        protected override void ExecuteRefresh() => LoadListData();

        protected override void ExecuteNew()
        {
            // New entries are kept as drafts under "SalesOrder". The restore callback applies a
            // draft only when the created control is a SalesOrderEditControl. The null order and
            // false flag here differ from ExecuteEdit, which passes a loaded order and true.
            OpenEntryWindowWithDraft(
                "SalesOrder",
                "New Sales Order",
                () => new SalesOrderEditControl(
                    null,
                    _databaseManager,
                    _transactionEngine,
                    false,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales order saved");
                        FocusListSearch();
                    },
                    FocusListSearch),
                (control, draft) =>
                {
                    if (control is SalesOrderEditControl editControl)
                    {
                        editControl.RestoreDraft(draft);
                    }
                });
        }

        protected override void ExecuteEdit()
        {
            var order = GetSelectedItem<SalesOrder>();
            if (order == null)
            {
                MessageBox.Show("Please select a sales order to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Cancelled and FullyFulfilled orders are refused; any other status goes on to
            // editing.
            if (order.Status is OrderStatus.Cancelled or OrderStatus.FullyFulfilled)
            {
                MessageBox.Show($"Order status is {order.StatusFlag} — only open/partial pending orders can be edited.",
                    EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Grid rows come from a no-tracking list query without an Include of Items, so the
                // order is read again with its items. A null result means the row is gone, and the
                // list is refreshed.
                var order2 = LoadOrderWithItems(order.Id);
                if (order2 == null)
                {
                    MessageBox.Show("Sales order not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                // Party and product rows live in the master database, so they cannot be included
                // from the year context and are attached by hand.
                using (var masterContext = _databaseManager.GetMasterContext())
                {
                    order2.Party = masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == order2.PartyId);
                    // Products are fetched in one query over the distinct ids. An item whose
                    // product is not found keeps its Product unset.
                    var productIds = order2.Items.Select(i => i.ProductId).Distinct().ToList();
                    var products = masterContext.Products.AsNoTracking()
                        .Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
                    foreach (var item in order2.Items)
                    {
                        if (products.TryGetValue(item.ProductId, out var product))
                        {
                            item.Product = product;
                        }
                    }
                }

                var entryControl = new SalesOrderEditControl(
                    order2,
                    _databaseManager,
                    _transactionEngine,
                    true,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales order updated");
                        FocusListSearch();
                    },
                    FocusListSearch);

                OpenEntryWindow($"Edit Sales Order - {order2.OrderNo}", entryControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing sales order: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var order = GetSelectedItem<SalesOrder>();
            if (order == null)
            {
                MessageBox.Show("Please select a sales order to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deletion is stricter than editing: only the Open status passes.
            if (order.Status != OrderStatus.Open)
            {
                MessageBox.Show("Only open orders can be deleted.", EntityDisplayName,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var result = MessageBox.Show(
                $"Delete sales order '{order.OrderNo}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) { return; }

            // The reload and status update run only after the engine's delete has completed.
            await _transactionEngine.DeleteSalesOrder(order.Id);
            LoadListData();
            UpdateListStatus("Sales order deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Rows are described by their order number; other row types fall back to the base
            // description.
            if (row is SalesOrder s) { return s.OrderNo; }

            return base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is SalesOrder selectedOrder)
            {
                // Shows "N/A" when no Party was attached to the row.
                UpdateListStatus($"Selected: {selectedOrder.OrderNo} - {selectedOrder.Party?.Name ?? "N/A"} - {selectedOrder.StatusFlag} ({selectedOrder.SourceFlag})");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private void ConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem<SalesOrder>();
            // Preselects the selected order's party in the dialog, or passes null when nothing is
            // selected. An invoice opens only when the dialog returns true and produced a DTO.
            var dialog = new OrderConversionWindow(selected?.PartyId);
            DialogOwnerHelper.TrySetOwner(dialog, DialogContext);
            if (dialog.ShowDialog() == true && dialog.ResultSalesInvoiceDto != null)
            {
                ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(
                    dialog.ResultSalesInvoiceDto,
                    FocusListSearch);
            }
        }

        /// <summary>
        /// The authorization check runs before anything else. Because this handler is async void,
        /// the catch below turns every failure after that check into a message box instead of
        /// letting it escape.
        /// </summary>
        private async void ReviewForBilling_Click(object sender, RoutedEventArgs e)
        {
            if (UserAuthorization.TryDeny(
                "review a sales order",
                UserAuthorization.CanEditTransactions,
                null))
            {
                return;
            }

            var selected = GetSelectedItem<SalesOrder>();
            // Only orders flagged NeedsReview can be reviewed.
            if (selected == null || !selected.NeedsReview)
            {
                MessageBox.Show(
                    "Select an order marked for review.",
                    "Review for Billing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            try
            {
                var service = App.Services.GetRequiredService<SalesOrderReviewService>();
                // ConfigureAwait(true) resumes on the UI thread, which the dialog created next
                // requires.
                var snapshot = await service.LoadAsync(selected.Id).ConfigureAwait(true);

                var dialog = new SalesOrderReviewWindow(snapshot);
                DialogOwnerHelper.TrySetOwner(dialog, DialogContext);
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // Sends the snapshot's Id together with the ModifiedDate that was read with it.
                // Any exception from the engine shows up as a warning from the catch below.
                await _transactionEngine
                    .MarkSalesOrderReviewedAsync(snapshot.Id, snapshot.ModifiedDate)
                    .ConfigureAwait(true);

                LoadListData();
                UpdateListStatus($"Staff review recorded for {snapshot.OrderNo}.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "Review for Billing",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// AsSplitQuery loads the order and its items in separate SQL queries. Returns null when no
        /// order has this id. The context is disposed on return, so the entity comes back detached.
        /// </summary>
        private SalesOrder? LoadOrderWithItems(int id)
        {
            using var context = _databaseManager.GetActiveYearContext();
            return context.SalesOrders
                .Include(o => o.Items)
                .AsSplitQuery()
                .FirstOrDefault(o => o.Id == id);
        }
    }
}
