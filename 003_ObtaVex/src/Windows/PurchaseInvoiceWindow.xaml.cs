/*
 * Lists the current financial year's purchase invoices in a grid and sends toolbar actions to
 * entry controls or the transaction engine. LoadListDataAsync builds a no-tracking query, filters
 * it by year, party or date range and document series, and orders it newest first. It then
 * enriches the rows from both the master and year contexts and binds them in a completion
 * callback. New, Edit and the Difference button open entry windows, and saving from New or Edit
 * reloads the list and returns focus to the search box. The window subscribes to active-year
 * changes in its constructor and unsubscribes in OnClosed.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows;

/// <summary>
/// Master list window for PurchaseInvoice entities.
/// </summary>
public partial class PurchaseInvoiceWindow : MasterListWindowBase
{
    private ObservableCollection<PurchaseInvoice> _purchaseInvoices;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    /// <summary>
    /// Set on the first OnListInitialized call so that later calls do not add a second Difference
    /// button.
    /// </summary>
    private bool _differenceButtonAdded;

    protected override string ListStorageKey => "PurchaseInvoice";
    protected override string DataGridControlName => "PurchaseInvoicesDataGridControl";
    protected override string EntityDisplayName => "Purchase Invoice";
    protected override Type ListItemType => typeof(PurchaseInvoice);

    public PurchaseInvoiceWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
        // This subscription keeps the window reachable from the database manager until OnClosed
        // removes it.
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;
        _ = ThemeService;
    }

    private void OnActiveYearChanged(object sender, ObtaVex.Models.DTOs.FinancialYearInfo e)
    {
        // Dispatcher.Invoke runs the reload on this window's dispatcher thread, whichever thread
        // raises the event.
        Dispatcher.Invoke(LoadListData);
    }

    protected override void OnListInitialized()
    {
        base.OnListInitialized();
        if (_differenceButtonAdded) return;
        _differenceButtonAdded = true;
        MainToolbar.AddCustomButton("Difference", (_, _) => OpenDifference(),
            "Record billed quantity, batch and expiry differences for the selected purchase and email them");
    }

    private void OpenDifference()
    {
        var invoice = GetSelectedItem<PurchaseInvoice>();
        if (invoice == null)
        {
            MessageBox.Show("Select a purchase invoice first.", "Difference", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Only the invoice id is passed, so the difference control does its own loading.
        OpenEntryWindow($"Purchase Difference - {invoice.InvoiceNo}", new PurchaseDifferenceEditControl(invoice.Id));
    }

    protected override Task LoadListDataAsync()
    {
        return RunListQueryAsync(
            range =>
            {
                // Two contexts are used: the master context resolves the current year and party
                // filter, and the active-year context holds the invoices. Both are disposed when
                // this lambda returns, after enrichment has used them.
                using var masterContext = _databaseManager.GetMasterContext();
                var currentFy = new FinancialYearService(masterContext).CurrentYear;
                using var context = _databaseManager.GetActiveYearContext();
                var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);

                // IgnoreQueryFilters drops any global filters on the set, so the explicit
                // FinancialYearId predicate is what limits rows to the current year.
                var query = context.PurchaseInvoices
                    .IgnoreQueryFilters()
                    .AsNoTracking()
                    .Where(pi => pi.FinancialYearId == currentFy.Id);

                // range.Item1 and range.Item2 are the grid's date bounds. They are passed together
                // with the resolved party ids, and the helper decides how to combine them.
                query = TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                    query,
                    pi => pi.PartyId,
                    pi => pi.InvoiceDate,
                    partyIds,
                    range.Item1,
                    range.Item2);

                query = TransactionListSeriesFilter.Apply(query, pi => pi.DocumentSeriesId, ListStorageKey);

                // Ordering by Id after InvoiceDate gives invoices on the same date a fixed order,
                // with the higher id first. Only the columns configured for this list key are
                // loaded.
                var items = TransactionListHeaderQuery.ToListForGrid(
                    query
                        .OrderByDescending(pi => pi.InvoiceDate)
                        .ThenByDescending(pi => pi.Id),
                    GridListColumns.For<PurchaseInvoice>(ListStorageKey, GridListColumns.InvoiceKeys));

                TransactionListDisplayHelper.EnrichPurchaseInvoices(items, masterContext, context);
                return items;
            },
            purchaseInvoices =>
            {
                // Each load builds a new collection from the query result and rebinds it,
                // replacing the previous list.
                _purchaseInvoices = new ObservableCollection<PurchaseInvoice>(purchaseInvoices);
                BindGrid(_purchaseInvoices);
                UpdateListStatusWithDateFilter(_purchaseInvoices.Count, "purchase invoice(s)");
            });
    }

    protected override void ExecuteRefresh()
    {
        LoadListData();
    }

    protected override void ExecuteNew()
    {
        // The "PurchaseInvoice" key identifies the draft store. The restore callback applies a
        // saved draft only when the created control is a PurchaseInvoiceEditControl.
        OpenEntryWindowWithDraft(
            "PurchaseInvoice",
            "New Purchase Invoice",
            () => new PurchaseInvoiceEditControl(
                null,
                _databaseManager,
                false,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase invoice created successfully");
                    FocusListSearch();
                },
                onCloseCallback: FocusListSearch),
            (control, draft) =>
            {
                if (control is PurchaseInvoiceEditControl pi)
                    pi.RestoreDraft(draft);
            });
    }

    protected override void ExecuteEdit()
    {
        var selected = GetSelectedItem<PurchaseInvoice>();
        if (selected == null)
        {
            MessageBox.Show("Please select a purchase invoice to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            using var context = _databaseManager.GetActiveYearContext();
            // The context is disposed when this method returns, so Items and LevyLines are
            // included here to be already loaded when the edit control reads them.
            var purchaseInvoice = context.PurchaseInvoices
                .Include(pi => pi.Items)
                .Include(pi => pi.LevyLines)
                .FirstOrDefault(pi => pi.Id == selected.Id);

            // The row was in the grid but no longer exists in the database, so the list is
            // reloaded to drop it.
            if (purchaseInvoice == null)
            {
                MessageBox.Show("Purchase invoice not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadListData();
                return;
            }

            var editControl = new PurchaseInvoiceEditControl(
                purchaseInvoice,
                _databaseManager,
                true,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase invoice updated successfully");
                    FocusListSearch();
                },
                onCloseCallback: FocusListSearch);

            OpenEntryWindow($"Edit Purchase Invoice - {purchaseInvoice.InvoiceNo}", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing purchase invoice: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override async Task ExecuteDeleteAsync()
    {
        var matIssue = GetSelectedItem<PurchaseInvoice>();
        if (matIssue == null)
        {
            MessageBox.Show("Please select a purchase invoice to delete.", "No Selection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Are you sure you want to delete purchase invoice '{matIssue.InvoiceNo}'?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        // The list reloads and the status updates only after the engine's delete task completes.
        await _transactionEngine.DeletePurchaseInvoice(matIssue.Id);

        LoadListData();
        UpdateListStatus("Purchase invoice deleted successfully");
        FocusListSearch();
    }

    protected override string DescribeSelectedRow(object row)
    {
        // Rows of any other type fall back to the base description.
        return row is PurchaseInvoice pi ? pi.InvoiceNo : base.DescribeSelectedRow(row);
    }

    protected override void OnGridSelectionChanged(object selectedItem)
    {
        if (selectedItem is PurchaseInvoice selected)
        {
            // A missing Party shows as "N/A" instead of throwing.
            UpdateListStatus($"Selected: {selected.InvoiceNo} - {selected.Party?.Name ?? "N/A"}");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing before base.OnClosed stops year changes from reloading a closed window.
        _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
        base.OnClosed(e);
    }
}
