/*
 * Shows two independent panels: an advice brief built from operational checks plus year-on-year
 * trend advice, and a books snapshot with an optional AI action plan. Each async load captures a
 * counter (_generation or _booksVersion) and the active financial year before awaiting, and drops
 * its result when either has moved on or report permission was lost, so a late result never
 * overwrites newer state. Invalidate bumps both counters and clears both panels. The stance, area
 * and search filters re-run ApplyFilters over the stored brief without reloading. The Open buttons
 * read an item from the button Tag and route it to a scoped report or a main toolbar action.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Dashboard;

/// <summary>
/// Control-first home page. ObtaVex computes exact figures on this PC;
/// AI, when used, only rewrites those computed facts in plain language.
/// </summary>
public partial class ShopIntelligenceView : UserControl
{
    private readonly ShopIntelligenceService _service;
    private readonly BooksIntelligenceService _booksService;
    private readonly AiDesktopClient _ai;
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Token for the advice panel, bumped by RefreshAsync and Invalidate; async callers compare
    /// their captured copy to it to know whether they are still current.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Financial year the shown brief was built for; 0 means no brief is shown.
    /// </summary>
    private int _briefYearId;
    private ShopIntelligenceBrief? _brief;
    private BooksSnapshot? _books;
    /// <summary>
    /// Same token role as _generation, but for the books panel only.
    /// </summary>
    private int _booksVersion;
    private int _booksYearId;
    /// <summary>
    /// Stops overlapping books reads; a click while loading is ignored, not queued.
    /// </summary>
    private bool _booksLoading;
    private bool _booksAiLoading;

    public ShopIntelligenceView()
    {
        InitializeComponent();
        _service = App.Services.GetRequiredService<ShopIntelligenceService>();
        _booksService = App.Services.GetRequiredService<BooksIntelligenceService>();
        _ai = App.Services.GetRequiredService<AiDesktopClient>();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        // Seeds the area list so a selection exists before any brief arrives; Show rebuilds it
        // later.
        AreaFilter.ItemsSource = new[] { "All topics" };
        AreaFilter.SelectedIndex = 0;
    }

    private void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Loads only the first time; coming back to the view keeps the existing brief.
        if (_brief is null) _ = RefreshAsync();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = RefreshAsync();

    public void Invalidate()
    {
        // Bumping both tokens makes any in-flight advice or books load discard its result when it
        // resumes.
        Interlocked.Increment(ref _generation);
        Interlocked.Increment(ref _booksVersion);
        _books = null;
        _booksYearId = 0;
        BooksSections.ItemsSource = null;
        BooksAiPanel.Visibility = Visibility.Collapsed;
        BooksAiButton.IsEnabled = false;
        BooksStatus.Text = "Financial year changed. Read the books again.";
        _brief = null;
        _briefYearId = 0;
        PeriodText.Text = "";
        FocusTitle.Text = "Refresh to see your first suggested check.";
        FocusStep.Text = "";
        DontCount.Text = DoCount.Text = WatchCount.Text = "0";
        AdviceList.ItemsSource = null;
        ResultsText.Text = "";
        EmptyText.Visibility = AiPanel.Visibility = Visibility.Collapsed;
        // Leaves Refresh enabled and the AI button off, since _brief is now null.
        SetBusy(false, "Financial year changed. Refresh to load the new figures.");
    }

    public async Task RefreshAsync()
    {
        // The new value is this call's token. Example: call A gets 5, a second click gives call B
        // 6; when A resumes, 5 != 6 so A returns without touching the UI.
        int generation = Interlocked.Increment(ref _generation);
        InvalidateDisplay();
        // Permission is checked here and again after each await, because it can change while the
        // load is running.
        if (!UserAuthorization.CanViewReports)
        {
            SetBusy(false, "Report permission is required to view intelligence.");
            return;
        }
        int yearId = _databaseManager.ActiveFinancialYearId;
        SetBusy(true, "Reading stock, credit, billing, and open documents…");
        try
        {
            // Operational checks are shown first so they appear before the slower trend comparison
            // finishes.
            var operational = await _service.BuildOperationalAsync();
            if (generation != _generation || yearId != _databaseManager.ActiveFinancialYearId) return;
            if (!UserAuthorization.CanViewReports)
            {
                InvalidateDisplay();
                StatusText.Text = "Report permission is required to view intelligence.";
                return;
            }
            Show(operational);
            StatusText.Text = "Comparing this year with the previous year…";
            var trend = await _service.BuildTrendAdviceAsync();
            if (generation != _generation || yearId != _databaseManager.ActiveFinancialYearId) return;
            if (!UserAuthorization.CanViewReports)
            {
                InvalidateDisplay();
                StatusText.Text = "Report permission is required to view intelligence.";
                return;
            }
            // Trend advice is appended to the operational items, and Finish builds the final brief
            // using the operational AsOf and YearName.
            var combined = operational.Items.Concat(trend).ToList();
            Show(ShopIntelligenceService.Finish(combined, operational.AsOf, operational.YearName));
            StatusText.Text = $"Updated {DateTime.Now:HH:mm} · live stock and active-year figures · nothing was saved.";
        }
        catch (Exception ex)
        {
            // A stale call's error is swallowed so it cannot overwrite a newer call's status.
            if (generation != _generation) return;
            // A non-null brief means the first stage was already shown, so the failure happened in
            // the trend stage.
            StatusText.Text = _brief is null
                ? "Could not load intelligence: " + ex.Message
                : "Operational checks loaded, but the comparison did not finish: " + ex.Message;
        }
        finally
        {
            // Only the current call resets the buttons; StatusText.Text is passed so the message
            // set above stays.
            if (generation == _generation) SetBusy(false, StatusText.Text);
        }
    }

    private async void Ai_Click(object sender, RoutedEventArgs e)
    {
        if (_brief is null || _brief.Items.Count == 0)
        {
            StatusText.Text = "Refresh the list before asking AI to rewrite it.";
            return;
        }
        // The token is read, not incremented, so asking AI does not cancel a refresh, but a
        // refresh started meanwhile makes the rewrite be dropped.
        int generation = _generation;
        int yearId = _briefYearId;
        SetBusy(true, "Asking AI to rewrite these lines…");
        try
        {
            // Each computed item becomes one line shaped "StanceLabel: Title. Detail"; only these
            // lines and the period label are sent.
            var facts = _brief.Items.Select(item => $"{item.StanceLabel}: {item.Title}. {item.Detail}").ToList();
            string text = await _ai.ExplainShopBriefAsync(_brief.PeriodLabel, facts);
            if (generation != _generation || yearId != _databaseManager.ActiveFinancialYearId || !UserAuthorization.CanViewReports) return;
            AiText.Text = text;
            AiPanel.Visibility = Visibility.Visible;
            StatusText.Text = "AI rewrite is ready. The cards remain the figures.";
        }
        catch (Exception ex)
        {
            if (generation != _generation || yearId != _databaseManager.ActiveFinancialYearId) return;
            // Errors whose message contains "404" get a fixed explanation; any other message is
            // shown as is.
            StatusText.Text = ex.Message.Contains("404", StringComparison.Ordinal)
                ? "The list above is the advice. A plain-language rewrite needs the license portal build that includes shop briefing."
                : ex.Message;
        }
        finally
        {
            if (generation == _generation) SetBusy(false, StatusText.Text);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Acts only on a Button tagged with actionable advice, with the main window present,
        // permission held, and the brief still from the active year.
        if (sender is not Button { Tag: ShopAdvice { HasAction: true } advice } ||
            Application.Current?.MainWindow is not MainWindow main ||
            !UserAuthorization.CanViewReports || _briefYearId != _databaseManager.ActiveFinancialYearId) return;
        // If no MainMenu is found the visibility check is skipped and the action proceeds.
        if (main.FindName("MainMenu") is Menu menu && !MenuVisibilityService.IsToolbarActionAvailable(menu, advice.ActionId))
        {
            StatusText.Text = "That report or list is hidden by the menu visibility policy.";
            return;
        }
        // A scoped report is opened only when the advice has a Scope and its ActionId is in the
        // report catalog; otherwise the plain toolbar action runs.
        if (advice.Scope is not null && ReportCatalogService.TryGet(advice.ActionId, out _))
            main.TryOpenDashboardScopedReport(advice.ActionId, advice.Scope);
        else main.InvokeMainToolbarAction(advice.ActionId);
    }

    private void Show(ShopIntelligenceBrief brief)
    {
        _brief = brief;
        // Records the year at display time; Open_Click and Ai_Click compare against it.
        _briefYearId = _databaseManager.ActiveFinancialYearId;
        PeriodText.Text = brief.PeriodLabel;
        DontCount.Text = brief.Items.Count(i => i.Stance == ShopAdviceStance.DoNot).ToString();
        DoCount.Text = brief.Items.Count(i => i.Stance == ShopAdviceStance.Do).ToString();
        WatchCount.Text = brief.Items.Count(i => i.Stance == ShopAdviceStance.Watch).ToString();
        // Keeps the user's area choice across reloads when it still exists. Example: "Stock" was
        // selected but the new brief has no Stock items, so it falls back to "All topics".
        string selected = AreaFilter.SelectedItem as string ?? "All topics";
        // "All topics" stays first, followed by the distinct areas in sorted order.
        var areas = new[] { "All topics" }.Concat(brief.Items.Select(i => i.Area).Distinct().OrderBy(x => x)).ToList();
        AreaFilter.ItemsSource = areas;
        AreaFilter.SelectedItem = areas.Contains(selected) ? selected : "All topics";
        // Called explicitly so the list updates even when the selection change raises no event.
        ApplyFilters();
    }

    /// <summary>
    /// Clears only the advice panel; the books panel and the buttons are left alone.
    /// </summary>
    private void InvalidateDisplay()
    {
        _brief = null;
        _briefYearId = 0;
        PeriodText.Text = "Reading the active financial year…";
        AdviceList.ItemsSource = null;
        EmptyText.Visibility = Visibility.Collapsed;
        AiPanel.Visibility = Visibility.Collapsed;
        ResultsText.Text = "";
        FocusTitle.Text = "Checking your shop figures…";
        FocusStep.Text = "";
        DontCount.Text = DoCount.Text = WatchCount.Text = "0";
    }

    private void ApplyFilters()
    {
        // Filter events fire before any brief exists; they do nothing until Show runs.
        if (_brief is null) return;
        string? area = AreaFilter.SelectedItem as string;
        // If All is checked there is no stance filter; otherwise DoNot, then Do, is tried, and
        // Watch is the remaining case.
        ShopAdviceStance? stance = AllFilter.IsChecked == true
            ? null
            : StanceDoNot.IsChecked == true ? ShopAdviceStance.DoNot
              : StanceDo.IsChecked == true ? ShopAdviceStance.Do : ShopAdviceStance.Watch;
        // "All topics" maps to a null area, meaning no area filter.
        var shown = ShopIntelligenceService.Filter(_brief, stance, area == "All topics" ? null : area, SearchBox.Text);
        AdviceList.ItemsSource = shown;
        ResultsText.Text = $"Showing {shown.Count} of {_brief.Items.Count} suggestions";
        // Tells an empty brief apart from a brief whose items are all hidden by filters.
        EmptyText.Text = _brief.Items.Count == 0
            ? "No stock, billing, credit or document checks crossed their thresholds for this reading."
            : "No suggestions match these filters. Clear filters to see the full brief.";
        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var first = shown.FirstOrDefault();
        // The focus card follows the first shown suggestion, so filters change it too.
        FocusTitle.Text = first?.Title ?? (_brief.Items.Count == 0 ? "No checks crossed the current thresholds." : "No suggestions match your filters.");
        FocusStep.Text = first?.NextStep ?? "";
        // Any filter change hides an earlier AI rewrite; the user must ask again.
        AiPanel.Visibility = Visibility.Collapsed;
    }

    private void Stance_Checked(object sender, RoutedEventArgs e) => ApplyFilters();
    private void AreaFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilters();
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        // Each reset can raise its own handler, which calls ApplyFilters, so no direct call is
        // needed here.
        AllFilter.IsChecked = true;
        AreaFilter.SelectedIndex = 0;
        SearchBox.Clear();
    }

    private async void BooksRefresh_Click(object sender, RoutedEventArgs e)
        => await RefreshBooksAsync();

    public async Task RefreshBooksAsync()
    {
        if (_booksLoading || !UserAuthorization.CanViewReports) return;
        _booksLoading = true;
        // The books token works like _generation; Invalidate also bumps it.
        int version = Interlocked.Increment(ref _booksVersion);
        int yearId = _databaseManager.ActiveFinancialYearId;
        // The user and session token are captured so a snapshot is dropped if someone logs out or
        // switches user during the read.
        var session = App.Services.GetRequiredService<UserSessionContext>();
        int? userId = session.CurrentUser?.Id;
        string? sessionToken = session.SessionToken;
        _books = null;
        _booksYearId = 0;
        BooksSections.ItemsSource = null;
        BooksAiPanel.Visibility = Visibility.Collapsed;
        BooksRefreshButton.IsEnabled = false;
        BooksAiButton.IsEnabled = false;
        BooksStatus.Text = "Reading cash/bank postings, debtors, suppliers, expenses and six months of trade…";
        try
        {
            // Task.Run starts BuildAsync off the UI thread; the await resumes on the UI thread
            // before any control is touched.
            var books = await Task.Run(() => _booksService.BuildAsync());
            if (version != _booksVersion || yearId != _databaseManager.ActiveFinancialYearId ||
                userId != session.CurrentUser?.Id || sessionToken != session.SessionToken ||
                !UserAuthorization.CanViewReports) return;
            _books = books;
            _booksYearId = yearId;
            BooksSections.ItemsSource = books.Sections;
            // When the snapshot date is not today, the status adds that AI plans are unavailable,
            // matching the AsOf check that enables the AI button.
            BooksStatus.Text = $"Book snapshot through {books.AsOf:dd MMM yyyy} · {books.FinancialYear}. " +
                               "Check the source behind each figure. No entries were changed." +
                               (books.AsOf.Date == DateTime.Today ? "" : " AI action plans are available for the current active financial year only.");
        }
        catch (Exception ex)
        {
            if (version == _booksVersion) BooksStatus.Text = "Books analysis unavailable: " + ex.Message;
        }
        finally
        {
            // Runs for stale calls too, so the loading flag and the Refresh button are always
            // restored.
            _booksLoading = false;
            BooksRefreshButton.IsEnabled = true;
            // AI stays off unless the snapshot is dated today and consent is ticked.
            BooksAiButton.IsEnabled = _books?.AsOf.Date == DateTime.Today && BooksConsent.IsChecked == true;
        }
    }

    private void BooksConsent_Click(object sender, RoutedEventArgs e)
    {
        // Also stays off while either a books read or an AI request is running.
        BooksAiButton.IsEnabled = _books?.AsOf.Date == DateTime.Today
            && !_booksLoading && !_booksAiLoading && BooksConsent.IsChecked == true;
    }

    private async void BooksAi_Click(object sender, RoutedEventArgs e)
    {
        // Requires a loaded snapshot, no running AI request, consent, and the snapshot's year
        // still active.
        if (_books is null || _booksAiLoading || BooksConsent.IsChecked != true ||
            _booksYearId != _databaseManager.ActiveFinancialYearId) return;
        int version = _booksVersion;
        // Keeps the exact snapshot sent, so a reload during the request can be detected by
        // reference.
        var books = _books;
        _booksAiLoading = true;
        BooksAiButton.IsEnabled = false;
        BooksAiPanel.Visibility = Visibility.Collapsed;
        BooksStatus.Text = "AI is reviewing the anonymous book summary; the source figures remain on this PC…";
        try
        {
            string answer = await _ai.AnalyzeBooksAsync(books);
            // Unticking consent during the request also drops the answer.
            if (version != _booksVersion || !ReferenceEquals(_books, books) || BooksConsent.IsChecked != true ||
                !UserAuthorization.CanViewReports) return;
            BooksAiText.Text = answer; BooksAiPanel.Visibility = Visibility.Visible;
            BooksStatus.Text = "AI action plan ready. Verify every claim against the books below.";
        }
        catch (Exception ex)
        {
            // Only the current version may report the error; the local figures stay on screen.
            if (version == _booksVersion) BooksStatus.Text = "AI analysis unavailable: " + ex.Message + ". Local book figures remain available.";
        }
        finally
        {
            _booksAiLoading = false;
            // Recomputes the enable rule instead of just switching the button back on, since the
            // snapshot or consent may have changed.
            BooksAiButton.IsEnabled = _books?.AsOf.Date == DateTime.Today && BooksConsent.IsChecked == true;
        }
    }

    private void BooksOpen_Click(object sender, RoutedEventArgs e)
    {
        // Same rules as Open_Click, applied to book insights and the books year.
        if (sender is not Button { Tag: BooksInsight { HasAction: true } insight } ||
            Application.Current?.MainWindow is not MainWindow main ||
            !UserAuthorization.CanViewReports || _booksYearId != _databaseManager.ActiveFinancialYearId) return;
        if (main.FindName("MainMenu") is Menu menu && !MenuVisibilityService.IsToolbarActionAvailable(menu, insight.ActionId))
        {
            BooksStatus.Text = "This source is hidden by the menu visibility policy.";
            return;
        }
        if (insight.Scope is not null && ReportCatalogService.TryGet(insight.ActionId, out _))
            main.TryOpenDashboardScopedReport(insight.ActionId, insight.Scope);
        else main.InvokeMainToolbarAction(insight.ActionId);
    }

    private void SetBusy(bool busy, string status)
    {
        StatusText.Text = status;
        // The lifted comparison is false when _brief is null, so AI needs an idle view, a
        // non-empty brief and report permission.
        AiButton.IsEnabled = !busy && _brief?.Items.Count > 0 && UserAuthorization.CanViewReports;
        RefreshButton.IsEnabled = !busy;
    }
}
