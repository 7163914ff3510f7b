/*
 * Runs the list window for sales return challans, on top of MasterListWindowBase, which supplies
 * grid binding, list status text and the command hooks overridden here. Loading reads challans
 * from the active financial year's database, filtered by party or date range and then by document
 * series, newest first. It applies the status filter in memory and passes the rows with both
 * contexts to TransactionListDisplayHelper before binding them. Edit reloads the chosen challan
 * with its items, attaches party and products from the master database, and opens an edit control.
 * Delete asks the transaction engine to remove an Open challan after confirmation.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Master list window for sales return challan records.
/// </summary>
public partial class SalesReturnChallanWindow : MasterListWindowBase
{
    /// <summary>
    /// Replaced with a fresh collection on every load rather than mutated, and assigned only in the
    /// load callback, hence the null! initializer.
    /// </summary>
    private ObservableCollection<SalesReturnChallan> _returnChallans = null!;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;

    protected override string ListStorageKey => "SalesReturnChallan";
    protected override string DataGridControlName => nameof(SalesReturnChallansDataGridControl);
    protected override string EntityDisplayName => "Sales Return Challan";
    protected override Type ListItemType => typeof(SalesReturnChallan);
    protected override bool SupportsChallanStatusFilter => true;

    public SalesReturnChallanWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;

        // The constructor takes no parameters, so services are pulled from the application
        // container.
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();

        // Unsubscribed in OnClosed; otherwise the database manager would keep this closed window
        // alive and keep reloading it on year switches.
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;
        // Reads the inherited ThemeService property only for whatever its getter does; the value
        // is discarded.
        _ = ThemeService;
    }

    /// <summary>
    /// Dispatcher.Invoke runs the reload on the window's thread, whichever thread raises the year
    /// change.
    /// </summary>
    private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        => Dispatcher.Invoke(LoadListData);

    protected override Task LoadListDataAsync()
    {
        // Read before the query delegate, so the delegate uses this captured value instead of
        // touching the UI.
        var statusFilter = GetChallanStatusFilter();
        return RunListQueryAsync(range =>
        {
            // Parties and products live in the master database and challans in the year database,
            // so both contexts stay open until enrichment has run.
            using var masterContext = _databaseManager.GetMasterContext();
            using var context = _databaseManager.GetActiveYearContext();
            // Brings the year database's schema up to date before it is queried.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
            var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
            // Party ids are resolved from the master database under this list's storage key, and
            // range supplies the dates. The sort is by date, then Id, both descending, so two
            // challans on one date with Ids 7 and 9 list 9 first.
            var challans = TransactionListSeriesFilter.Apply(
                    TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                        context.SalesReturnChallans.AsNoTracking(),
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
            // Runs in memory on the already materialized list, not in the SQL query.
            challans = ApplyChallanStatusFilter(challans, c => c.Status, statusFilter);
            TransactionListDisplayHelper.EnrichSalesReturnChallans(challans, masterContext, context);
            return challans;
        }, challans =>
        {
            _returnChallans = new ObservableCollection<SalesReturnChallan>(challans);
            BindGrid(_returnChallans);
            UpdateListStatusWithDateFilter(_returnChallans.Count, "sales return challan(s)");
        });
    }

    protected override void ExecuteRefresh()
    {
        LoadListData();
    }

    protected override void ExecuteNew()
    {
        // The draft key matches ListStorageKey, and the restore callback ignores any control that
        // is not a sales return edit control.
        OpenEntryWindowWithDraft(
            "SalesReturnChallan",
            "New Sales Return Challan",
            () => new SalesReturnChallanEditControl(null, _databaseManager, _transactionEngine, false, () =>
            {
                LoadListData();
                UpdateListStatus("Sales return challan saved");
                FocusListSearch();
            }, FocusListSearch),
            (control, draft) =>
            {
                if (control is SalesReturnChallanEditControl edit)
                    edit.RestoreDraft(draft);
            });
    }

    protected override void ExecuteEdit()
    {
        var selectedChallan = GetSelectedItem<SalesReturnChallan>();
        if (selectedChallan == null)
        {
            MessageBox.Show("Please select a sales return challan to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Grid rows are loaded without tracking and without items, so the challan is re-read.
            // If another user deleted it meanwhile, the result is null and the list is refreshed.
            var fullChallan = LoadChallanWithItems(selectedChallan.Id);
            if (fullChallan == null)
            {
                MessageBox.Show("Sales return challan not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadListData();
                return;
            }

            // Party and products sit in the master database and cannot be Included across
            // contexts, so they are attached by hand. Items whose product is not found keep
            // Product unset.
            using var masterContext = _databaseManager.GetMasterContext();
            fullChallan.Party = masterContext.Parties.AsNoTracking()
                .FirstOrDefault(p => p.Id == fullChallan.PartyId);
            var productIds = fullChallan.Items.Select(i => i.ProductId).Distinct().ToList();
            var products = masterContext.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionary(p => p.Id);

            foreach (var item in fullChallan.Items)
            {
                if (products.TryGetValue(item.ProductId, out var product))
                    item.Product = product;
            }

            var editControl = new SalesReturnChallanEditControl(fullChallan, _databaseManager, _transactionEngine, true, () =>
            {
                LoadListData();
                UpdateListStatus("Sales return challan updated");
                FocusListSearch();
            }, FocusListSearch);

            OpenEntryWindow($"Edit Sales Return Challan - {fullChallan.ChallanNo}", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing sales return challan: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override async Task ExecuteDeleteAsync()
    {
        var selectedChallan = GetSelectedItem<SalesReturnChallan>();
        if (selectedChallan == null)
        {
            MessageBox.Show("Please select a sales return challan to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The status is checked on the grid row as it was last loaded.
        if (selectedChallan.Status != ChallanStatus.Open)
        {
            MessageBox.Show("Only open challans can be deleted.", EntityDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show(
            $"Delete sales return challan '{selectedChallan.ChallanNo}'?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            await _transactionEngine.DeleteSalesReturnChallan(selectedChallan.Id);
            LoadListData();
            UpdateListStatus("Sales return challan deleted");
            FocusListSearch();
        }
    }

    protected override string DescribeSelectedRow(object row)
        => row is SalesReturnChallan challan
            ? challan.ChallanNo
            : base.DescribeSelectedRow(row);

    protected override void OnGridSelectionChanged(object? selectedItem)
    {
        if (selectedItem is SalesReturnChallan challan)
            UpdateListStatus($"Selected: {challan.ChallanNo} - {challan.Party?.Name ?? "N/A"} - {challan.Status}");
    }

    protected override void OnClosed(EventArgs e)
    {
        _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
        base.OnClosed(e);
    }

    private void ConvertToBill_Click(object sender, RoutedEventArgs e)
    {
        // Pre-selects the highlighted challan's party in the conversion dialog, or none when
        // nothing is selected.
        var partyId = GetSelectedItem<SalesReturnChallan>()?.PartyId;
        var dialog = new ChallanConversionWindow(isSalesReturnMode: true, isSalesMode: true, initialPartyId: partyId);
        DialogOwnerHelper.TrySetOwner(dialog, DialogContext);

        // The bill entry opens only when the dialog is accepted and has produced a sales return
        // DTO.
        if (dialog.ShowDialog() == true && dialog.ResultSalesReturnDto != null)
            ChallanBillConversionLauncher.OpenSalesReturnFromConversion(dialog.ResultSalesReturnDto, FocusListSearch);
    }

    private SalesReturnChallan? LoadChallanWithItems(int id)
    {
        // Items are Included because the edit control needs the lines; the returned entity
        // outlives the context that loaded it.
        using var context = _databaseManager.GetActiveYearContext();
        return context.SalesReturnChallans
            .Include(c => c.Items)
            .FirstOrDefault(c => c.Id == id);
    }
}
