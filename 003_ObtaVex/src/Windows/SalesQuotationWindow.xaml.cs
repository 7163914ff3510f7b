/*
 * Lists the active financial year's sales quotations and lets the user create, edit, delete and
 * convert them to a sales order or sales invoice. Loading goes through the base class's
 * RunListQueryAsync: a query delegate reads and enriches quotations from the year database, and a
 * second delegate binds the result to the grid. Edit and conversion reload the chosen quotation
 * with its items by id instead of using the grid row. The window subscribes to ActiveYearChanged
 * when built and unsubscribes in OnClosed, so a year switch reloads the list while the window is
 * open.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;

namespace ObtaVex.Windows
{
    public partial class SalesQuotationWindow : MasterListWindowBase
    {
        /// <summary>
        /// Collection bound to the grid; it is replaced with a new instance on every load and stays
        /// null until the first load finishes.
        /// </summary>
        private ObservableCollection<SalesQuotation>? _salesQuotations;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        protected override string ListStorageKey => "SalesQuotation";
        protected override string DataGridControlName => "SalesQuotationsDataGridControl";
        protected override string EntityDisplayName => "Sales Quotation";
        protected override Type? ListItemType => typeof(SalesQuotation);

        public SalesQuotationWindow()
        {
            InitializeComponent();

            FormName = EntityDisplayName;

            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();

            // Dispatcher.Invoke in the handler runs the reload on this window's UI thread,
            // whichever thread raises the event.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;

            // Reading the property runs its getter; the value itself is discarded.
            _ = ThemeService; // Initialize theme
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
            => Dispatcher.Invoke(LoadListData);

        protected override Task LoadListDataAsync()
            => RunListQueryAsync<SalesQuotation>(
                range =>
                {
                    // Parties and products are read through the master context and quotations
                    // through the year context; both are disposed when this delegate returns.
                    using var masterContext = _databaseManager.GetMasterContext();
                    using var context = _databaseManager.GetActiveYearContext();
                    // Called on the year context before any query is built against it.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
                    // Party ids come from the master context under this window's storage key and
                    // are passed with the base class's date bounds (range.Item1, range.Item2) into
                    // the combined party/date filter.
                    var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
                    // Results are sorted newest date first, with ties broken by descending Id, so
                    // two quotations dated the same day with Ids 7 and 9 list 9 first. ToList runs
                    // the query before the contexts are disposed.
                    var quotations = TransactionListSeriesFilter.Apply(
                        TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                        context.SalesQuotations.AsNoTracking(),
                        x => x.PartyId,
                        x => x.QuotationDate,
                        partyIds, range.Item1, range.Item2),
                        x => x.DocumentSeriesId,
                        ListStorageKey)
                        .OrderByDescending(x => x.QuotationDate)
                        .ThenByDescending(x => x.Id)
                        .ToList();
                    // Enrichment runs on the materialized list and is given both contexts, because
                    // quotations and the master records they refer to come from separate contexts.
                    TransactionListDisplayHelper.EnrichSalesQuotations(quotations, masterContext, context);
                    return quotations;
                },
                quotations =>
                {
                    // Runs with the query delegate's list; the status line shows the count under
                    // the date filter.
                    _salesQuotations = new ObservableCollection<SalesQuotation>(quotations);
                    BindGrid(_salesQuotations);
                    UpdateListStatusWithDateFilter(_salesQuotations.Count, "sales quotation(s)");
                });

        protected override void ExecuteRefresh() => LoadListData();

        /// <summary>
        /// A new quotation passes a null quotation and false to the edit control, where ExecuteEdit
        /// passes a loaded quotation and true. The last lambda restores a saved draft only when the
        /// created control is a SalesQuotationEditControl.
        /// </summary>
        protected override void ExecuteNew()
            => OpenEntryWindowWithDraft(
                "SalesQuotation",
                "New Sales Quotation",
                () => new SalesQuotationEditControl(
                        null,
                        _databaseManager,
                        _transactionEngine,
                        false,
                        () =>
                        {
                            // Called after a successful save so the new quotation appears in the
                            // list.
                            LoadListData();
                            UpdateListStatus("Sales quotation saved");
                            FocusListSearch();
                        },
                        FocusListSearch),
                (control, draft) =>
                {
                    if (control is SalesQuotationEditControl editControl)
                        editControl.RestoreDraft(draft);
                });

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<SalesQuotation>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales quotation to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any status other than FullyFulfilled or Cancelled may be edited.
            if (selected.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                MessageBox.Show($"Quotation status is {selected.StatusFlag} — only open/partial quotations can be edited.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // A null result means the row no longer exists in the year database, so the list
                // is reloaded to drop it.
                var quotation = LoadQuotationWithItems(selected.Id);
                if (quotation == null)
                {
                    MessageBox.Show("Sales quotation not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                // Load master data
                using (var masterContext = _databaseManager.GetMasterContext())
                {
                    // Party and products live in the master context, so they are attached by hand
                    // instead of through Include on the year context.
                    quotation.Party = masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == quotation.PartyId);

                    // Product ids are de-duplicated and fetched in one query; items with product
                    // ids 4, 4 and 7 query only {4, 7}. An item whose product is not found keeps
                    // Product unset.
                    var productIds = quotation.Items.Select(i => i.ProductId).Distinct().ToList();
                    var products = masterContext.Products
                        .AsNoTracking()
                        .Where(p => productIds.Contains(p.Id))
                        .ToDictionary(p => p.Id);

                    foreach (var item in quotation.Items)
                    {
                        if (products.TryGetValue(item.ProductId, out var product))
                            item.Product = product;
                    }
                }

                var editControl = new SalesQuotationEditControl(
                    quotation,
                    _databaseManager,
                    _transactionEngine,
                    true,
                    () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales quotation updated");
                        FocusListSearch();
                    },
                    FocusListSearch);

                OpenEntryWindow($"Edit Sales Quotation - {quotation.QuotationNo}", editControl);
            }
            catch (Exception ex)
            {
                // Catches failures from loading, master lookups and building the edit control.
                MessageBox.Show($"Error editing sales quotation: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<SalesQuotation>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales quotation to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deletion is stricter than editing: only Open quotations qualify, so a partially
            // fulfilled quotation can be edited but not deleted.
            if (selected.Status != OrderStatus.Open)
            {
                MessageBox.Show("Only open quotations can be deleted.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete sales quotation '{selected.QuotationNo}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The list is reloaded only after the delete call completes.
            await _transactionEngine.DeleteSalesQuotation(selected.Id);
            LoadListData();
            UpdateListStatus("Sales quotation deleted");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object? row)
        {
            // Quotations are described by their number; any other row falls back to the base
            // description.
            if (row is SalesQuotation quotation)
                return quotation.QuotationNo;

            return base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is SalesQuotation quotation)
            {
                // Party can be null on a row, in which case N/A is shown.
                UpdateListStatus($"Selected: {quotation.QuotationNo} - {quotation.Party?.Name ?? "N/A"} - {quotation.StatusFlag}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// The same status rule as editing applies. The whole conversion sits in a try block, and
        /// any exception is shown in a message box.
        /// </summary>
        private async void ConvertToOrder_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem<SalesQuotation>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales quotation to convert.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selected.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                MessageBox.Show($"Quotation status is {selected.StatusFlag} — cannot convert.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
                // Builds the order from a one-element id list, with null for the second argument,
                // and saves it before any quotation quantities are touched.
                var dto = await conversionService.ConvertQuotationsToSalesOrder(new List<int> { selected.Id }, null);
                var saved = await _transactionEngine.SaveSalesOrder(dto);

                // The quotation is reloaded after the order is saved, and each item's remaining
                // PendingQty is recorded as fulfilled; items pending 5 and 0 give a map holding
                // only the first item's id with 5.
                var quotationItems = LoadQuotationWithItems(selected.Id);
                var fulfillment = new Dictionary<int, decimal>();
                if (quotationItems?.Items is { } qItems)
                {
                    foreach (var item in qItems)
                    {
                        if (item.PendingQty > 0)
                            fulfillment[item.Id] = item.PendingQty;
                    }
                }

                // When no item has a positive pending quantity, the status update is skipped.
                if (fulfillment.Count > 0)
                    await conversionService.UpdateQuotationFulfillmentStatus(new List<int> { selected.Id }, fulfillment);

                MessageBox.Show($"Converted to Sales Order {saved.OrderNo}.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
                LoadListData();
                FocusListSearch();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Convert to Order", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Unlike conversion to an order, nothing is saved here and no quotation fulfillment is
        /// updated; the converted data is handed to the invoice window opened by the launcher.
        /// </summary>
        private async void ConvertToInvoice_Click(object sender, RoutedEventArgs e)
        {
            var selected = GetSelectedItem<SalesQuotation>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales quotation to convert.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (selected.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                MessageBox.Show($"Quotation status is {selected.StatusFlag} — cannot convert.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
                var dto = await conversionService.ConvertQuotationsToSalesInvoice(new List<int> { selected.Id }, null);
                ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(dto, FocusListSearch);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Include loads the items, and AsSplitQuery fetches them in a separate SQL query. The
        /// context is disposed on return, so the caller gets untracked objects, or null when no row
        /// has that id.
        /// </summary>
        private SalesQuotation? LoadQuotationWithItems(int id)
        {
            using var context = _databaseManager.GetActiveYearContext();
            return context.SalesQuotations
                .Include(o => o.Items)
                .AsSplitQuery()
                .FirstOrDefault(o => o.Id == id);
        }
    }
}
