/*
 * A WPF user control that lists dashboard areas and shows the selected area's view in a content
 * host. The constructor builds the list once: Overview always comes first. For users allowed to
 * view reports, it then adds Intelligence and the contextual areas, each kept only if the main
 * window's menu exposes a matching toolbar action. Selecting an item creates that area's view the
 * first time and reuses the cached instance afterwards, and the search box counts and steps
 * through matching items. While loaded, the control listens for active financial-year changes,
 * invalidates the analytics service and the cached section and intelligence views, and refreshes
 * the area on screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Views.Dashboard;

public partial class DashboardWorkspaceView : UserControl
{
    private readonly IDatabaseManager _databaseManager;
    private readonly DashboardAnalyticsService _analytics;
    private DashboardView? _overview;
    private ShopIntelligenceView? _intelligence;
    /// <summary>
    /// Holds one section view per report area, created on first selection and kept for reuse;
    /// Overview and Intelligence live in their own fields instead.
    /// </summary>
    private readonly Dictionary<DashboardArea, DashboardSectionView> _sections = new();
    /// <summary>
    /// Stops a repeat Loaded from adding a second handler and a repeat Unloaded from removing one
    /// that isn't attached, since WPF can raise both events more than once.
    /// </summary>
    private bool _subscribed;
    public DashboardWorkspaceView()
    {
        InitializeComponent();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _analytics = App.Services.GetRequiredService<DashboardAnalyticsService>();
        var navigation = new List<DashboardNavigation>
        {
            new(DashboardArea.Overview, "Overview", "Today · alerts · quick actions")
        };
        if (UserAuthorization.CanViewReports)
        {
            DashboardNavigation[] contextual =
            [
                new(DashboardArea.Sales, "Sales", "Trade · charts · credit bills"),
                new(DashboardArea.Purchase, "Purchase", "Suppliers · returns · charts"),
                new(DashboardArea.Stock, "Stock", "Batches · expiry · graphs"),
                new(DashboardArea.Masters, "All Masters", "Total · active · inactive"),
                new(DashboardArea.Parties, "Party Network", "GSTIN · areas · cities"),
                new(DashboardArea.Products, "Product Catalog", "Classification · gaps"),
                new(DashboardArea.Retail, "Retail", "Bills · pending · charts"),
                new(DashboardArea.Accounts, "Accounts", "Balances · voucher charts"),
                new(DashboardArea.Collections, "Collections", "Receipts · debtor bands"),
                new(DashboardArea.Banking, "Banking", "Cheques · due / ready"),
                new(DashboardArea.Gst, "GST", "Tax · rate charts"),
                new(DashboardArea.Compliance, "Compliance", "e-Invoice · e-Way queue"),
                new(DashboardArea.Operations, "Operations", "Orders · challans · review"),
                new(DashboardArea.Trends, "FY Trends", "Declining parties · items")
            ];
            // If there is no main window or no menu named MainMenu, menu stays null and every area
            // is listed without the visibility check.
            var main = System.Windows.Application.Current?.MainWindow as MainWindow;
            var menu = main?.FindName("MainMenu") as Menu;
            var intelligence = new DashboardNavigation(DashboardArea.Intelligence, "Intelligence", "Books · cash flow · AI actions");
            // Intelligence is added before the contextual areas, so when present it sits second,
            // right after Overview.
            if (menu == null || MenuVisibilityService.IsToolbarActionAvailable(menu, ActionId(intelligence.Area)))
            {
                navigation.Add(intelligence);
            }
            var allowed = menu == null
                ? contextual
                : contextual.Where(item =>
                    MenuVisibilityService.IsToolbarActionAvailable(menu, ActionId(item.Area)));
            navigation.AddRange(allowed);
        }
        DashboardNav.ItemsSource = navigation;
        // Selecting index 0 picks Overview, which raises SelectionChanged and creates the overview
        // view straight away.
        DashboardNav.SelectedIndex = 0;
    }

    /// <summary>
    /// Only the built list is consulted, so an area dropped by permission or menu visibility
    /// reports false.
    /// </summary>
    public bool CanShow(DashboardArea area) =>
        DashboardNav.Items.Cast<DashboardNavigation>()
            .Any(navigation => navigation.Area == area);

    public bool Select(DashboardArea area)
    {
        var navigation = DashboardNav.Items.Cast<DashboardNavigation>()
            .FirstOrDefault(item => item.Area == area);
        if (navigation == null)
        {
            return false;
        }
        DashboardNav.SelectedItem = navigation;
        return true;
    }

    /// <summary>
    /// When nothing is selected, this reports Overview.
    /// </summary>
    public DashboardArea CurrentArea =>
        DashboardNav.SelectedItem is DashboardNavigation navigation ? navigation.Area : DashboardArea.Overview;

    public Task RefreshCurrentAsync()
    {
        // If the overview or intelligence view hasn't been created yet, a completed task is
        // returned instead of a refresh.
        if (DashboardNav.SelectedItem is DashboardNavigation { Area: DashboardArea.Overview })
        {
            return _overview?.RefreshAsync() ?? Task.CompletedTask;
        }
        if (DashboardNav.SelectedItem is DashboardNavigation { Area: DashboardArea.Intelligence })
        {
            return _intelligence?.RefreshAsync() ?? Task.CompletedTask;
        }
        if (DashboardNav.SelectedItem is not DashboardNavigation navigation ||
            !_sections.TryGetValue(navigation.Area, out var section))
        {
            return Task.CompletedTask;
        }
        return section.RefreshAsync(true);
    }
    private void DashboardSearch_TextChanged(
        object sender,
        TextChangedEventArgs e)
    {
        // TextChanged can fire during InitializeComponent, before later named elements are
        // assigned, so the handler bails out until both exist.
        if (DashboardNav is null || SearchStatus is null)
        {
            return;
        }
        var term = DashboardSearch.Text.Trim();
        var matches = DashboardNav.Items.Cast<DashboardNavigation>()
            .Count(item => Matches(item, term));
        // With all areas listed, the term "charts" matches five subtitles (Sales, Purchase,
        // Retail, Accounts, GST), giving "5 matches"; a single hit reads "1 match".
        SearchStatus.Text = string.IsNullOrEmpty(term)
            ? "Enter to jump"
            : matches == 0 ? "No matches" : $"{matches} match{(matches == 1 ? "" : "es")}";
    }

    private void DashboardSearch_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        FindNextDashboard();
        e.Handled = true;
    }

    private void FindDashboard_Click(object sender, RoutedEventArgs e) =>
        FindNextDashboard();

    private void FindNextDashboard()
    {
        var term = DashboardSearch.Text.Trim();
        if (term.Length == 0)
        {
            return;
        }
        var matches = DashboardNav.Items.Cast<DashboardNavigation>()
            .Where(item => Matches(item, term))
            .ToList();
        if (matches.Count == 0)
        {
            return;
        }
        var current = DashboardNav.SelectedItem as DashboardNavigation;
        // Steps to the match after the current one and wraps. With three matches and the current
        // item at position 2, (2 + 1) % 3 = 0 returns to the first. A current item that isn't a
        // match gives IndexOf −1, so index 0.
        var index = ((current is null ? -1 : matches.IndexOf(current)) + 1) % matches.Count;
        DashboardNav.SelectedItem = matches[index];
        DashboardNav.ScrollIntoView(matches[index]);
        // Focus goes back to the search box so pressing Enter again moves on to the next match.
        DashboardSearch.Focus();
    }

    private static bool Matches(DashboardNavigation item, string term) =>
        item.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
        || item.Subtitle.Contains(term, StringComparison.OrdinalIgnoreCase);

    private void DashboardNav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DashboardNav.SelectedItem is not DashboardNavigation navigation)
        {
            return;
        }
        if (navigation.Area == DashboardArea.Overview)
        {
            _overview ??= new DashboardView();
            DashboardContent.Content = _overview;
            return;
        }
        if (navigation.Area == DashboardArea.Intelligence)
        {
            _intelligence ??= new ShopIntelligenceView();
            DashboardContent.Content = _intelligence;
            return;
        }
        // Report sections are built only while the user may view reports; otherwise the content
        // host keeps whatever it showed before.
        if (!UserAuthorization.CanViewReports)
        {
            return;
        }
        if (!_sections.TryGetValue(navigation.Area, out var section))
        {
            section = new DashboardSectionView(navigation.Area);
            _sections[navigation.Area] = section;
        }
        DashboardContent.Content = section;
    }

    private void Workspace_Loaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            return;
        }
        _databaseManager.ActiveYearChanged += ActiveYearChanged;
        _subscribed = true;
    }

    private void Workspace_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_subscribed)
        {
            return;
        }
        _databaseManager.ActiveYearChanged -= ActiveYearChanged;
        _subscribed = false;
    }

    /// <summary>
    /// The work is queued onto the control's dispatcher, so it runs on the UI thread whichever
    /// thread raises the event.
    /// </summary>
    private void ActiveYearChanged(object? sender, FinancialYearInfo year)
    {
        Dispatcher.BeginInvoke(() =>
        {
            _analytics.Invalidate();
            foreach (var section in _sections.Values)
            {
                section.Invalidate();
            }
            // The overview view is not invalidated here; it is only refreshed when it is the
            // current area.
            _intelligence?.Invalidate();
            // While unloaded, the cached views are only invalidated, not refreshed.
            if (IsLoaded)
            {
                _ = RefreshCurrentAsync();
            }
        });
    }

    /// <summary>
    /// Areas without an explicit case map to their enum name plus "Dashboard", e.g. Sales gives
    /// "SalesDashboard"; the five listed cases are spelled out.
    /// </summary>
    private static string ActionId(DashboardArea area) => area switch
    {
        DashboardArea.Gst => "GstDashboard",
        DashboardArea.Trends => "TrendsDashboard",
        DashboardArea.Collections => "CollectionsDashboard",
        DashboardArea.Banking => "BankingDashboard",
        DashboardArea.Compliance => "ComplianceDashboard",
        _ => area + "Dashboard"
    };

    /// <summary>
    /// As a record, it compares by value, so IndexOf and equality checks on these items match on
    /// Area, Title and Subtitle together.
    /// </summary>
    private sealed record DashboardNavigation(
        DashboardArea Area,
        string Title,
        string Subtitle);
}
