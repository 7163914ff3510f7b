/*
 * Lists the scheme claims of the active financial year and opens them for creation, editing and
 * deletion, using hooks that MasterListWindowBase calls. Loading runs in two steps through
 * RunListQueryAsync: a query function gets a date range and returns claims, and a second function
 * binds that result to the grid and the status text. Claims come from the active year database,
 * and the master database is used alongside to enrich them. New and Edit both open
 * SchemeClaimEditControl with a callback that reloads the list after a save. Delete goes through
 * the transaction engine and then reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class SchemeClaimWindow : MasterListWindowBase
{
    /// <summary>
    /// Replaced on every load rather than cleared, so the grid is rebound to a fresh collection
    /// each time.
    /// </summary>
    private ObservableCollection<SchemeClaim> _claims;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;

    protected override string ListStorageKey => "SchemeClaim";
    protected override string DataGridControlName => "SchemeClaimsDataGridControl";
    protected override string EntityDisplayName => "Scheme Claim";
    protected override Type ListItemType => typeof(SchemeClaim);

    public SchemeClaimWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
        // The list reloads when the active financial year changes. The handler marshals to the UI
        // thread, because the event may be raised from another thread, and is dropped on close.
        ReloadListWhenActiveYearChanges(_databaseManager);
        _ = ThemeService;
    }

    protected override Task LoadListDataAsync() =>
        RunListQueryAsync(range =>
        {
            // Two contexts are open here: claims are read from the active year database and
            // enriched from master data. Both are disposed when the query function ends, which is
            // why the query is AsNoTracking and materialised with ToList first.
            using var masterContext = _databaseManager.GetMasterContext();
            using var context = _databaseManager.GetActiveYearContext();
            // Brings the year database schema up to date before SchemeClaims is queried.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
            // Both ends of the date range are inclusive. Series filtering is keyed by
            // ListStorageKey. Results are newest date first, and claims on the same date are
            // ordered by higher Id first.
            var claims = TransactionListSeriesFilter.Apply(
                    context.SchemeClaims
                        .AsNoTracking()
                        .Where(c => c.ClaimDate >= range.Item1
                                    && c.ClaimDate <= range.Item2),
                    c => c.DocumentSeriesId, ListStorageKey)
                .OrderByDescending(c => c.ClaimDate)
                .ThenByDescending(c => c.Id)
                .ToList();
            TransactionListDisplayHelper.EnrichSchemeClaims(claims, masterContext);
            return claims;
        },
        claims =>
        {
            // Runs with the query result; the count shown in the status comes from this new
            // collection.
            _claims = new ObservableCollection<SchemeClaim>(claims);
            BindGrid(_claims);
            UpdateListStatusWithDateFilter(_claims.Count, "scheme claim(s)");
        });

    protected override void ExecuteRefresh() => LoadListData();

    protected override void ExecuteNew()
    {
        // Passes a null claim and false for a new entry. The save callback reloads the list and
        // reports the save. FocusListSearch is also passed on its own as the last argument, with
        // no reload.
        OpenEntryWindow($"New {EntityDisplayName}",
            new SchemeClaimEditControl(null, _databaseManager, _transactionEngine, false, () =>
            {
                LoadListData();
                UpdateListStatus("Scheme claim saved");
                FocusListSearch();
            }, FocusListSearch));
    }

    protected override void ExecuteEdit()
    {
        var selected = GetSelectedItem<SchemeClaim>();
        if (selected == null)
        {
            MessageBox.Show("Please select a scheme claim to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The claim is fetched again with its Items, because the list query loads claims
            // without Items.
            using var context = _databaseManager.GetActiveYearContext();
            var claim = context.SchemeClaims
                .Include(c => c.Items)
                .FirstOrDefault(c => c.Id == selected.Id);

            // If the selected Id no longer exists in the active year database, the list is
            // reloaded so the grid drops the row.
            if (claim == null)
            {
                MessageBox.Show("Scheme claim not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadListData();
                return;
            }

            OpenEntryWindow($"Edit Scheme Claim - {claim.ClaimNo}",
                new SchemeClaimEditControl(claim, _databaseManager, _transactionEngine, true, () =>
                {
                    LoadListData();
                    UpdateListStatus("Scheme claim updated");
                    FocusListSearch();
                }, FocusListSearch));
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error editing scheme claim: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override async Task ExecuteDeleteAsync()
    {
        var selected = GetSelectedItem<SchemeClaim>();
        if (selected == null)
        {
            MessageBox.Show("Please select a scheme claim to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (MessageBox.Show($"Delete scheme claim '{selected.ClaimNo}'?", "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            // The list is only reloaded once the engine's delete completes; on an exception it
            // stays as it was and the message is shown.
            await _transactionEngine.DeleteSchemeClaim(selected.Id);
            LoadListData();
            UpdateListStatus("Scheme claim deleted successfully");
            FocusListSearch();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
