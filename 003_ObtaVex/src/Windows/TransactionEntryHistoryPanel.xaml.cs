/*
 * Shows a three-tab history grid for the transaction being entered: past bills for the selected
 * party, past lines for the selected product, and past lines for that party and product together.
 * Callers pass in the party and product through LoadPartyHistoryAsync and LoadProductContextAsync,
 * and switching tabs reloads the grid. Each load cancels the one before it, clears the shared
 * _rows collection and refills it from ICrossYearHistoryService. Whether the panel is shown is
 * decided by the saved preferences, read again on each call. Configure sets the scope, which picks
 * sales or purchase history. Double-clicking a Party+Item row raises PartyItemRowActivated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class TransactionEntryHistoryPanel : UserControl
{
    private readonly ICrossYearHistoryService _historyService;

    /// <summary>
    /// Bound once as the grid's ItemsSource in the constructor, so every Clear and Add below
    /// updates the grid directly.
    /// </summary>
    private readonly ObservableCollection<HistoryRowViewModel> _rows = new();
    /// <summary>
    /// Holds the Tag string of the selected tab ("Party", "Item" or "PartyItem") and decides which
    /// loader ReloadActiveTabAsync runs.
    /// </summary>
    private string _activeTab = "Party";
    private EntryHistoryScope _scope;
    /// <summary>
    /// Belongs to the newest load; CancelLoad replaces it so that only one load can still write
    /// rows.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    /// <summary>
    /// Zero or less means no selection, and the loaders stop with a prompt in that case.
    /// </summary>
    private int _partyId;
    private int _productId;

    public TransactionEntryHistoryPanel()
    {
        InitializeComponent();
        // Taken from the application's service container rather than from a constructor parameter,
        // because XAML creates this control with the parameterless constructor.
        _historyService = App.Services.GetRequiredService<ICrossYearHistoryService>();
        InventoryLabelSettings.ApplyToDataGrid(HistoryGrid);
        HistoryGrid.ItemsSource = _rows;
        TransactionEntryUiHelper.ApplyBoldColumnHeaders(HistoryGrid);
    }

    public event EventHandler? CollapseRequested;
    public event EventHandler<PartyItemHistory>? PartyItemRowActivated;

    /// <summary>
    /// Call before loading, since the loaders read _scope to choose Sale or Purchase.
    /// </summary>
    public void Configure(EntryHistoryScope scope)
    {
        _scope = scope;
        ApplyPreferences();
    }

    /// <summary>
    /// The collapse button is shown only in Collapsible mode. In AlwaysOn mode the panel is always
    /// visible, and in any other mode visibility follows the saved Expanded flag.
    /// </summary>
    public void ApplyPreferences()
    {
        var settings = TransactionEntryHistoryPreferencesService.Get();
        var collapsible = settings.DisplayMode == TransactionEntryHistoryDisplayMode.Collapsible;
        CollapseButton.Visibility = collapsible ? Visibility.Visible : Visibility.Collapsed;

        if (settings.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn)
            Visibility = Visibility.Visible;
        else
            Visibility = settings.Expanded ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsEffectivelyVisible
    {
        get
        {
            var settings = TransactionEntryHistoryPreferencesService.Get();
            if (settings.DisplayMode == TransactionEntryHistoryDisplayMode.AlwaysOn)
                return true;
            return settings.Expanded;
        }
    }

    public double PreferredWidth => TransactionEntryHistoryPreferencesService.Get().PanelWidth;

    /// <summary>
    /// Does nothing outside Collapsible mode. The flag is saved before ApplyPreferences runs
    /// because ApplyPreferences reads the settings back from the service.
    /// </summary>
    public void ToggleExpanded()
    {
        var settings = TransactionEntryHistoryPreferencesService.Get();
        if (settings.DisplayMode != TransactionEntryHistoryDisplayMode.Collapsible)
            return;

        settings.Expanded = !settings.Expanded;
        TransactionEntryHistoryPreferencesService.Save(settings);
        ApplyPreferences();
    }

    public void RequestCollapse()
    {
        var settings = TransactionEntryHistoryPreferencesService.Get();
        if (settings.DisplayMode != TransactionEntryHistoryDisplayMode.Collapsible)
            return;

        settings.Expanded = false;
        TransactionEntryHistoryPreferencesService.Save(settings);
        ApplyPreferences();
        // Raised only after the saved state and the visibility have changed, so handlers see the
        // panel as already collapsed.
        CollapseRequested?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadPartyHistoryAsync(int partyId)
    {
        _partyId = partyId;
        // On other tabs the party id is only stored, and the grid is filled later when a tab
        // switch calls ReloadActiveTabAsync.
        if (_activeTab == "Party")
            await ReloadActiveTabAsync();
        else
            StatusText.Text = "Party loaded — switch tabs or select a product.";
    }

    public async Task LoadProductContextAsync(int partyId, int productId)
    {
        _partyId = partyId;
        _productId = productId;
        // The Party tab does not depend on the product, so a product change reloads only the two
        // tabs that use it.
        if (_activeTab is "Item" or "PartyItem")
            await ReloadActiveTabAsync();
    }

    private void HistoryTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns for a selection without a TabItem or without a string Tag, leaving _activeTab
        // unchanged.
        if (HistoryTabs.SelectedItem is not TabItem { Tag: string tag })
            return;

        _activeTab = tag;
        // Not awaited; ReloadActiveTabAsync catches its own errors and shows them in StatusText.
        _ = ReloadActiveTabAsync();
    }

    private async Task ReloadActiveTabAsync()
    {
        // Cancelling first means a slower earlier load that finishes after this point sees its
        // token cancelled and returns instead of adding its rows to the list cleared below.
        CancelLoad();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        try
        {
            StatusText.Text = "Loading…";
            _rows.Clear();

            switch (_activeTab)
            {
                case "Party":
                    await LoadPartyTabAsync(token);
                    break;
                case "Item":
                    await LoadItemTabAsync(token);
                    break;
                case "PartyItem":
                    await LoadPartyItemTabAsync(token);
                    break;
                default:
                    StatusText.Text = string.Empty;
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            StatusText.Text = "History error: " + ex.Message;
        }
    }

    private async Task LoadPartyTabAsync(CancellationToken token)
    {
        if (_partyId <= 0)
        {
            StatusText.Text = "Select a party.";
            return;
        }

        var txType = _scope == EntryHistoryScope.Sales ? TransactionType.Sale : TransactionType.Purchase;
        // The service call takes no token, so cancellation is checked only once it returns.
        var rows = await _historyService.GetPartyHistory(_partyId, 5, txType);
        if (token.IsCancellationRequested)
            return;

        // The Party tab shows whole bills, one row per bill.
        foreach (var row in rows)
            _rows.Add(HistoryRowViewModel.FromParty(row));

        StatusText.Text = _rows.Count == 0
            ? "No party history in last 5 years."
            : $"{_rows.Count} bill(s) — open Party+Item tab for line fill.";
    }

    private async Task LoadItemTabAsync(CancellationToken token)
    {
        if (_productId <= 0)
        {
            StatusText.Text = "Select a product on the line grid.";
            return;
        }

        var txType = _scope == EntryHistoryScope.Sales ? TransactionType.Sale : TransactionType.Purchase;
        var rows = await _historyService.GetItemHistory(_productId, 5, txType);
        if (token.IsCancellationRequested)
            return;

        // Distinct ids greater than zero are looked up in a single query, so each party's name is
        // fetched once even if it appears on many rows.
        var partyIds = rows.Select(h => h.PartyId).Distinct().Where(id => id > 0);
        var partyNames = await ResolvePartyNamesAsync(partyIds, token);

        // Capped at 500 rows. The token is checked inside the loop because the name lookup awaited
        // above.
        foreach (var row in rows.Take(500))
        {
            if (token.IsCancellationRequested)
                return;
            _rows.Add(HistoryRowViewModel.FromItem(row, partyNames));
        }

        StatusText.Text = _rows.Count == 0
            ? "No item history in last 5 years."
            : $"{_rows.Count} row(s) — open Party+Item for fill.";
    }

    private async Task LoadPartyItemTabAsync(CancellationToken token)
    {
        if (_partyId <= 0)
        {
            StatusText.Text = "Select a party.";
            return;
        }

        if (_productId <= 0)
        {
            StatusText.Text = "Select a product on the line grid.";
            return;
        }

        var rows = await _historyService.GetPartyItemHistory(_partyId, _productId, 5);
        if (token.IsCancellationRequested)
            return;

        // The service call has no type argument, so the rows are filtered here by scope. For
        // example, Purchases scope keeps only Purchase rows and drops sales and returns before the
        // 500-row cap.
        foreach (var row in rows
                     .Where(h => _scope == EntryHistoryScope.Sales
                         ? h.Type == TransactionType.Sale
                         : h.Type == TransactionType.Purchase)
                     .Take(500)
                     .ToList())
            _rows.Add(HistoryRowViewModel.FromPartyItem(row));

        StatusText.Text = _rows.Count == 0
            ? "No sales to this party for this product."
            : "Double-click row to fill batch / rate on active line.";
    }

    private async Task<Dictionary<int, string>> ResolvePartyNamesAsync(
        IEnumerable<int> partyIds,
        CancellationToken token)
    {
        // Materialised once, so the Distinct/Where chain is not enumerated again, and so the list
        // can be used in the Contains filter of the query.
        var ids = partyIds.ToList();
        if (ids.Count == 0)
            return new Dictionary<int, string>();

        // A short-lived context, read without tracking, that is disposed when the method returns.
        using var context = MasterDbContextFactory.Create();
        var list = await context.Parties.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new { p.Id, p.Name })
            .ToListAsync(token);
        return list.ToDictionary(p => p.Id, p => p.Name);
    }

    private void HistoryGrid_MouseDoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_activeTab != "PartyItem")
        {
            StatusText.Text = "Double-click works on Party+Item tab.";
            return;
        }

        // Only rows built by FromPartyItem carry SourcePartyItem, so rows from other tabs are
        // ignored.
        if (HistoryGrid.SelectedItem is not HistoryRowViewModel row || row.SourcePartyItem == null)
            return;

        PartyItemRowActivated?.Invoke(this, row.SourcePartyItem);
    }

    private void CollapseButton_Click(object sender, RoutedEventArgs e)
    {
        RequestCollapse();
    }

    /// <summary>
    /// Cancels, then disposes and drops the source; the null-conditional calls let this run before
    /// the first load.
    /// </summary>
    private void CancelLoad()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
    }

    /// <summary>
    /// One row shape shared by all three tabs, so the columns mean different things per tab. On the
    /// Party tab the quantity column holds the bill's item count, the rate column holds its net
    /// amount with no decimals, and the batch is empty.
    /// </summary>
    private sealed class HistoryRowViewModel
    {
        public string DateDisplay { get; init; } = string.Empty;
        public string InvoiceNo { get; init; } = string.Empty;
        public string BatchNo { get; init; } = string.Empty;
        public string QtyDisplay { get; init; } = string.Empty;
        public string RateDisplay { get; init; } = string.Empty;
        public PartyItemHistory? SourcePartyItem { get; init; }

        public static HistoryRowViewModel FromParty(PartyTransactionHistory row)
        {
            return new HistoryRowViewModel
            {
                DateDisplay = row.InvoiceDate.ToString("dd/MM/yy"),
                InvoiceNo = row.InvoiceNo,
                BatchNo = string.Empty,
                QtyDisplay = row.ItemCount.ToString(),
                RateDisplay = row.NetAmount.ToString("N0")
            };
        }

        public static HistoryRowViewModel FromItem(ItemTransactionHistory row, IReadOnlyDictionary<int, string> partyNames)
        {
            // A missing name leaves partyName null; the invoice number is then shown alone, and
            // otherwise it is shown as the name, a space and the number.
            partyNames.TryGetValue(row.PartyId, out var partyName);
            return new HistoryRowViewModel
            {
                DateDisplay = row.InvoiceDate.ToString("dd/MM/yy"),
                InvoiceNo = string.IsNullOrWhiteSpace(partyName) ? row.InvoiceNo : partyName + " " + row.InvoiceNo,
                BatchNo = row.BatchNo,
                QtyDisplay = row.Qty.ToString("N0"),
                RateDisplay = RateDecimalPolicy.Format(row.Rate)
            };
        }

        public static HistoryRowViewModel FromPartyItem(PartyItemHistory row)
        {
            return new HistoryRowViewModel
            {
                DateDisplay = row.InvoiceDate.ToString("dd/MM/yy"),
                InvoiceNo = row.InvoiceNo,
                BatchNo = row.BatchNo,
                QtyDisplay = row.Qty.ToString("N0"),
                RateDisplay = RateDecimalPolicy.Format(row.Rate),
                SourcePartyItem = row
            };
        }
    }
}
