/*
 * Lists self-expiry entries from the active financial year's database on top of
 * MasterListWindowBase. Rows are filtered by the list date range and document series, then given
 * display text and totals in memory. New and Edit open a SelfExpiryEditControl whose save callback
 * reloads the list, and Delete goes through the transaction engine. The window subscribes to
 * ActiveYearChanged in its constructor and unsubscribes in OnClosed, so switching years reloads
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows;

public partial class SelfExpiryWindow : MasterListWindowBase
{
    /// <summary>
    /// Replaced on every completed load and null until the first load finishes.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<SelfExpiryEntry> _entries = null!;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;

    /// <summary>
    /// The same key is passed to TransactionListSeriesFilter.Apply, so the list's stored state and
    /// its series filter share one name.
    /// </summary>
    protected override string ListStorageKey => "SelfExpiry";
    protected override string DataGridControlName => "SelfExpiryDataGridControl";
    protected override string EntityDisplayName => "Self Expiry";
    protected override Type ListItemType => typeof(SelfExpiryEntry);
    protected override bool SupportsPrint => false;

    public SelfExpiryWindow()
    {
        InitializeComponent();
        FormName = EntityDisplayName;
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
        // Paired with the unsubscribe in OnClosed; without it the database manager would keep a
        // reference to this window after it closes.
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;

        // The property is read only for its getter's effect, and the value is discarded.
        _ = ThemeService;
    }

    private void OnActiveYearChanged(object? sender, ObtaVex.Models.DTOs.FinancialYearInfo? e)
    {
        // Invoke runs the reload on the window's dispatcher thread and waits for it, so the reload
        // can touch controls whichever thread raised the event.
        Dispatcher.Invoke(LoadListData);
    }

    protected override Task LoadListDataAsync()
    {
        // The first delegate builds the rows from the range tuple, using Item1 as start and Item2
        // as end. The second binds the rows it returns.
        return RunListQueryAsync((range) =>
        {
            using var master = _databaseManager.GetMasterContext();
            using var year = _databaseManager.GetActiveYearContext();
            // Brings the year database up to date before SelfExpiryEntries is queried.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            var query = year.SelfExpiryEntries
                .AsNoTracking()
                .Include(e => e.Items);
            // The date filter runs first, then the series filter. Newest entries come first, and
            // Id descending orders entries that share a date.
            var entries = TransactionListSeriesFilter.Apply(
                    ApplyListDateFilter(query, e => e.EntryDate, range.Item1, range.Item2),
                    e => e.DocumentSeriesId,
                    ListStorageKey)
                .OrderByDescending(e => e.EntryDate)
                .ThenByDescending(e => e.Id)
                .ToList();

            // Division names come from the master context, a separate context, so they are matched
            // to entries in memory through this dictionary.
            var divisions = master.CompanyDivisions.AsNoTracking().ToDictionary(d => d.Id, d => d.Name);

            foreach (var entry in entries)
            {
                // For example, month 3 gives "03/" followed by the year.
                entry.ExpiryUpToDisplay = $"{entry.ExpiryUpToMonth:D2}/{entry.ExpiryUpToYear}";
                // A null division shows "All Companies", and an id missing from the dictionary
                // shows "Unknown".
                entry.CompanyDisplay = entry.CompanyDivisionId.HasValue
                    ? divisions.GetValueOrDefault(entry.CompanyDivisionId.Value, "Unknown")
                    : "All Companies";
                // The total is the sum of Qty * Rate over the included items, so an entry with no
                // items shows 0.
                entry.TotalAmount = entry.Items.Sum(item => item.Qty * item.Rate);
            }

            return entries;
        }, (entries) =>
        {
            _entries = new System.Collections.ObjectModel.ObservableCollection<SelfExpiryEntry>(entries);
            BindGrid(_entries);
            // A count of 1 gives "entry", and any other count, including 0, gives "entries".
            UpdateListStatusWithDateFilter(_entries.Count, $"self expiry entr{(_entries.Count == 1 ? "y" : "ies")}");
        });
    }

    protected override void ExecuteRefresh() => LoadListData();

    protected override void ExecuteNew()
    {
        // Drafts are stored under "SelfExpiry". The restore delegate applies a draft only when the
        // control really is a SelfExpiryEditControl.
        OpenEntryWindowWithDraft(
            "SelfExpiry",
            "New Self Expiry",
            () => new SelfExpiryEditControl(null, _databaseManager, _transactionEngine, false, () =>
            {
                LoadListData();
                UpdateListStatus("Self expiry entry saved");
                FocusListSearch();
            }, FocusListSearch),
            (control, draft) =>
            {
                if (control is SelfExpiryEditControl edit)
                    edit.RestoreDraft(draft);
            });
    }

    protected override void ExecuteEdit()
    {
        var entry = GetSelectedItem<SelfExpiryEntry>();
        if (entry == null)
        {
            MessageBox.Show("Please select a self expiry entry to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The entry is fetched again with its items instead of editing the list row. If
            // another user deleted it meanwhile, the list is refreshed.
            var fullEntry = LoadEntryWithItems(entry.Id);
            if (fullEntry == null)
            {
                MessageBox.Show("Self expiry entry not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadListData();
                return;
            }

            var editControl = new SelfExpiryEditControl(fullEntry, _databaseManager, _transactionEngine, true, () =>
            {
                LoadListData();
                UpdateListStatus("Self expiry entry updated");
                FocusListSearch();
            }, FocusListSearch);
            OpenEntryWindow($"Edit Self Expiry - {fullEntry.EntryNo}", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing self expiry entry: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    protected override async Task ExecuteDeleteAsync()
    {
        var entry = GetSelectedItem<SelfExpiryEntry>();
        if (entry == null)
        {
            MessageBox.Show("Please select a self expiry entry to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var result = MessageBox.Show($"Delete self expiry entry '{entry.EntryNo}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The list reloads only after the engine's delete succeeds. On failure the engine's
            // message is shown and the list is left as it was.
            await _transactionEngine.DeleteSelfExpiryEntry(entry.Id);
            LoadListData();
            UpdateListStatus("Self expiry entry deleted successfully");
            FocusListSearch();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override string DescribeSelectedRow(object row)
    {
        // Rows are described by EntryNo, and other row types fall back to the base description.
        return row is SelfExpiryEntry entry ? entry.EntryNo : base.DescribeSelectedRow(row);
    }

    protected override void OnGridSelectionChanged(object? selectedItem)
    {
        if (selectedItem is SelfExpiryEntry entry)
            UpdateListStatus($"Selected: {entry.EntryNo} - {entry.CompanyDisplay}");
    }

    protected override void OnClosed(EventArgs e)
    {
        _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
        base.OnClosed(e);
    }

    private SelfExpiryEntry? LoadEntryWithItems(int id)
    {
        // The context is disposed on return, so the entry comes back detached with its Items
        // already loaded.
        using var year = _databaseManager.GetActiveYearContext();
        return year.SelfExpiryEntries
            .Include(e => e.Items)
            .FirstOrDefault(e => e.Id == id);
    }
}
