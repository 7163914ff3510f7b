/*
 * Hosts a two-pane party status view: an account picker filled with active parties, and a detail
 * panel that shows the highlighted party through a status service. The constructor and the root
 * grid's Loaded handler both call EnsureInitialized, which builds the services and panels once and
 * clears its flag on failure so a later call can retry. While loaded, the window listens for
 * financial-year changes; when the year differs from the one last seen, it clears the detail panel
 * and reloads both panes through RefreshAllAsync. Keyboard shortcuts close the host, refresh, or
 * print an envelope for the highlighted account.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows;

public partial class PartyStatusWindow : BaseMasterWindow
{
    private MasterSelectionPanel? _accountsPanel;
    private PartyStatusDetailPanel? _detailPanel;
    private PartyStatusService? _partyStatusService;
    private IDatabaseManager? _databaseManager;
    /// <summary>
    /// Tracks whether ActiveYearChanged is attached, so Loaded subscribes at most once and Unloaded
    /// detaches only a handler that was attached.
    /// </summary>
    private bool _yearSubscribed;
    /// <summary>
    /// Financial year id last seen; zero means none recorded yet, so the first Loaded only stores
    /// the current year and does not refresh.
    /// </summary>
    private int _observedYearId;
    /// <summary>
    /// Set before setup runs and reset if setup throws, so a failed setup is attempted again on the
    /// next call.
    /// </summary>
    private bool _initialized;

    public PartyStatusWindow()
    {
        InitializeComponent();
        FormName = "Party Status";
        EnableSaveShortcut = false;
        Activated += PartyStatusWindow_Activated;
        EnsureInitialized();
    }

    private void PartyStatusWindow_PreviewKeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape)
        {
            e.Handled = true;
            CloseHosted();
            return;
        }

        if (e.Key == System.Windows.Input.Key.R
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            e.Handled = true;
            // The task is discarded, but RefreshAllAsync catches exceptions from the reload inside
            // its own try block and reports them in a message box.
            _ = RefreshAllAsync();
            return;
        }

        if (IsEnvelopeShortcut(e))
        {
            e.Handled = true;
            PrintEnvelope();
        }
    }

    private static bool IsEnvelopeShortcut(System.Windows.Input.KeyEventArgs e) =>
        e.Key == System.Windows.Input.Key.F9
        && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control;

    private void EnvelopeButton_Click(object sender, RoutedEventArgs e) => PrintEnvelope();

    private void PrintEnvelope() =>
        HelpLedgerLauncher.TryPrintEnvelopeForSelection(_accountsPanel?.GetHighlightedItem());

    private void PartyStatusWindow_Activated(object? sender, EventArgs e) =>
        _accountsPanel?.RestoreNavigationState();

    private void RootGrid_Loaded(object? sender, RoutedEventArgs e)
    {
        EnsureInitialized();
        // Leaves early when setup failed, a panel or the manager is missing, or the handler is
        // already attached, for example when Loaded fires a second time.
        if (!_initialized || _detailPanel == null || _databaseManager == null || _yearSubscribed)
            return;

        _databaseManager.ActiveYearChanged += ActiveYearChanged;
        _yearSubscribed = true;
        var current = _databaseManager.ActiveFinancialYearId;
        // Catches a year change made while the window was unloaded and unsubscribed: observed 5
        // and current 6 clears and refreshes, while observed 0 is a first load and only records
        // the year.
        if (_observedYearId != 0 && _observedYearId != current)
        {
            _detailPanel?.Clear();
            _ = RefreshAllAsync();
        }

        _observedYearId = current;
    }

    private void RootGrid_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (!_yearSubscribed || _databaseManager == null)
            return;

        _databaseManager.ActiveYearChanged -= ActiveYearChanged;
        _yearSubscribed = false;
    }

    private void ActiveYearChanged(object? sender, ObtaVex.Models.DTOs.FinancialYearInfo year)
    {
        // The work is queued on the dispatcher so the panels are updated on the UI thread; the
        // flag check inside drops callbacks that run after Unloaded detached the handler.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_yearSubscribed)
                return;

            // Recording the new year here stops the next Loaded comparison from refreshing again
            // for the same change.
            _observedYearId = year.FinancialYearId;
            _detailPanel?.Clear();
            _ = RefreshAllAsync();
        }));
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAllAsync();
    }

    private async Task RefreshAllAsync()
    {
        if (_accountsPanel == null || _detailPanel == null)
            return;

        try
        {
            // The picker reloads first so the highlighted item read next comes from the new list;
            // the detail panel then shows it (null when it is not a Party), and navigation state
            // is restored last.
            _accountsPanel.RefreshFromDatabase();
            await _detailPanel.ShowPartyAsync(_accountsPanel.GetHighlightedItem() as Party);
            _accountsPanel.RestoreNavigationState();
        }
        catch (Exception ex)
        {
            // On any failure the detail pane is emptied rather than left showing data from before
            // the refresh.
            _detailPanel.Clear();
            MessageBox.Show(
                $"Could not refresh Party Status: {ex.Message}",
                "Party Status",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void EnsureInitialized()
    {
        if (_initialized)
            return;

        _initialized = true;
        try
        {
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            var documents = App.Services.GetRequiredService<IDocumentConversionService>();
            _partyStatusService = new PartyStatusService(_databaseManager, documents);

            var theme = ThemeService;
            var columns = HelpWindowColumnService.BuildColumns(
                typeof(Party),
                "PartyStatus");
            var accounts = LoadAccounts();
            _accountsPanel = new MasterSelectionPanel(
                "Party Status — Accounts",
                accounts,
                columns,
                theme,
                settingsKey: "PartyStatus");
            _accountsPanel.EnableMasterEdit(
                "Party",
                LoadAccounts,
                preferredPartyAccountGroupCode: null,
                allowNew: true);
            _accountsPanel.SetQuickFilters(BuildQuickFilters());
            _accountsPanel.HighlightedItemChanged += AccountsPanel_HighlightedItemChanged;

            _detailPanel = new PartyStatusDetailPanel(_partyStatusService);
            // Opening a document from the detail panel hands navigation back to the accounts
            // panel.
            _detailPanel.DocumentOpened += (_, _) => _accountsPanel?.RestoreNavigationState();

            AccountsHost.Content = _accountsPanel;
            DetailHost.Content = _detailPanel;
            // Focus is deferred to ContextIdle so it runs after higher-priority dispatcher work,
            // such as layout and rendering of the newly hosted panels, has been processed.
            _ = Dispatcher.BeginInvoke(
                new Action(() => _accountsPanel?.FocusSearchBoxForNavigation()),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        catch (Exception ex)
        {
            _initialized = false;
            MessageBox.Show(
                $"Could not load Party Status: {ex.Message}",
                "Party Status",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads active parties without change tracking, with the master-grid includes, as a split
    /// query, then sorts in memory and passes the list through the picker lock filter; it is also
    /// given to EnableMasterEdit as the reload callback.
    /// </summary>
    private static List<object> LoadAccounts()
    {
        using var db = MasterDbContextFactory.Create();
        IQueryable<Party> query = db.Parties.AsNoTracking();
        foreach (var path in PartyListQueryHelper.MasterGridIncludes)
            query = query.Include(path);

        query = PartyListQueryHelper.OrderForDisplay(query.Where(p => p.IsActive));
        var list = query
            .AsSplitQuery()
            .ToList()
            .Cast<object>()
            .ToList();
        MasterListSortHelper.SortListInPlace(list);
        return MasterLockService.FilterForPicker(list);
    }

    private static List<QuickFilterDef> BuildQuickFilters() =>
    [
        new QuickFilterDef
        {
            Label = "Sundry Debtors / Creditors",
            IsDefaultOn = false,
            FilterFunc = item =>
            {
                // A party with no ledger group is rejected; otherwise it passes only when its
                // group code equals one of the two codes below, ignoring case.
                if (item is not Party { LedgerAccountGroup: not null } party)
                    return false;

                var code = party.LedgerAccountGroup.Code;
                return string.Equals(code, "2000", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(code, "1000", StringComparison.OrdinalIgnoreCase);
            }
        },
        new QuickFilterDef
        {
            Label = "With Balance",
            IsDefaultOn = false,
            FilterFunc = item => item is Party { ClosingBalance: not 0 }
        }
    ];

    private async void AccountsPanel_HighlightedItemChanged(object? sender, object? item)
    {
        if (_detailPanel == null)
            return;

        // Any highlighted item that is not a Party is passed as null.
        await _detailPanel.ShowPartyAsync(item as Party);
    }
}
