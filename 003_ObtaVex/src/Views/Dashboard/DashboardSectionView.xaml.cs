/*
 * Shows one dashboard area as a WPF user control. It loads that area's figures through
 * DashboardAnalyticsService on a worker thread, then binds the result as DataContext and builds
 * chart panels, a detail grid and a searchable master list. Only one load runs at a time: a
 * request that arrives during a load is held in _reloadAfterCurrentLoad and _reloadForce and
 * replayed when the load finishes. _loadVersion is bumped by Invalidate and by each load so that a
 * result from an older request is thrown away. The master list's default collection view holds the
 * search filter, and both the screen and the Excel exports read from it. Report permission is
 * checked before loading, exporting or opening a linked report.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;

namespace ObtaVex.Views.Dashboard;

public partial class DashboardSectionView : UserControl
{
    private readonly DashboardArea _area;
    private readonly DashboardAnalyticsService _analytics;
    private bool _loadedOnce;
    private bool _loading;
    private bool _reloadAfterCurrentLoad;
    private bool _reloadForce;
    /// <summary>
    /// Load generation counter; a load keeps the value it took at its start and discards its result
    /// if the counter has moved on by the time the data returns.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// Stays at -1 until a load succeeds; the Loaded handler compares the current expiry setting
    /// against it for the Stock area.
    /// </summary>
    private int _lastExpiryDays = -1;
    private DashboardChartPeriod _period = DashboardChartPeriod.Mtd;

    public DashboardSectionView(DashboardArea area)
    {
        InitializeComponent();
        _area = area;
        // The service comes from the application's container rather than the constructor, so the
        // control can be created with only its area.
        _analytics = App.Services.GetRequiredService<DashboardAnalyticsService>();
        HeadingText.Text = AreaHeading(area);
        ScopeText.Text = "Active financial year · select a figure, chart or list to open its source report.";
    }

    /// <summary>
    /// Called when the financial year changes. Raising the version makes any load still in flight
    /// discard its old-year result, and clearing _loadedOnce makes the next Loaded event load
    /// again.
    /// </summary>
    public void Invalidate()
    {
        _loadVersion++;
        _loadedOnce = false;
        if (_loading)
            _reloadAfterCurrentLoad = true;
        DataContext = null;
        ExportSnapshotButton.IsEnabled = false;
        ChartsHost.Children.Clear();
        DetailPanel.Visibility = Visibility.Collapsed;
        LoadStatusText.Text = "Financial year changed. Open or refresh to load the new year.";
    }

    /// <summary>
    /// Loaded can fire each time the control is shown again. A new load is skipped only when data
    /// is loaded, the Stock expiry setting is unchanged, and the cached result is under two minutes
    /// old. For example, data loaded at 10:00:00 and shown again at 10:01:30 is reused, while
    /// showing it at 10:02:10 triggers an unforced refresh.
    /// </summary>
    private async void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        // Every area uses the two-minute cache.
        if (_loadedOnce
            && (_area != DashboardArea.Stock || ListRowAlerts.ReadExpiryDays() == _lastExpiryDays)
            && (DataContext is not DashboardSectionData cached
                || DateTime.Now - cached.LoadedAt < TimeSpan.FromMinutes(2)))
            return;
        await RefreshAsync(false);
    }

    public async Task RefreshAsync(bool force = false)
    {
        // A forced request overrides an unforced one through the OR, so the follow-up load is
        // forced if any queued request asked for it.
        if (_loading)
        {
            _reloadAfterCurrentLoad = true;
            _reloadForce |= force;
            return;
        }

        // Clears every earlier figure so nothing stays on screen without report permission.
        if (!UserAuthorization.CanViewReports)
        {
            DataContext = null;
            ExportSnapshotButton.IsEnabled = false;
            ChartsHost.Children.Clear();
            DetailPanel.Visibility = Visibility.Collapsed;
            LoadStatusText.Text = "Report permission is required for focused dashboards.";
            return;
        }

        _loading = true;
        var loadVersion = ++_loadVersion;
        RefreshButton.IsEnabled = false;
        ExportSnapshotButton.IsEnabled = false;
        LoadStatusText.Text = "Loading this dashboard…";
        try
        {
            var expiryDays = ListRowAlerts.ReadExpiryDays();
            // The period is copied before the await so the check after it can tell whether the
            // operator changed it while data was loading.
            var period = _period;
            // Task.Run keeps the analytics query off the UI thread. The await resumes on the UI
            // thread, so the control updates below are allowed.
            var result = await Task.Run(() => _analytics.LoadAsync(_area, force, expiryDays, period));
            // A result that is stale by version or period is not shown; a reload with the current
            // settings is queued in its place.
            if (loadVersion != _loadVersion || period != _period)
            {
                _reloadAfterCurrentLoad = true;
                return;
            }
            DataContext = result;
            ExportSnapshotButton.IsEnabled = true;
            _loadedOnce = true;
            _lastExpiryDays = expiryDays;
            HeadingText.Text = AreaHeading(_area);
            ScopeText.Text = result.Subtitle;
            var source = force ? "forced refresh" : "cache ≤ 2 min";
            // With no metrics and both sides empty, the message says the year has no figures
            // instead of showing a cache source.
            LoadStatusText.Text = result.Metrics.Count == 0 && result.Left.IsEmpty && result.Right.IsEmpty
                ? $"No figures for this financial year yet · updated {result.LoadedAt:HH:mm:ss}."
                : $"Updated {result.LoadedAt:HH:mm:ss} · {source} · figures are read-only.";
            BindCharts(result);
            BindDetails(result);
            PeriodStrip.Visibility = result.SupportsPeriodStrip ? Visibility.Visible : Visibility.Collapsed;
            // The new result holds a new MasterStats collection, so the current search text has to
            // be attached to that collection's view again.
            ApplyMasterFilter();
        }
        catch (Exception exception)
        {
            // Errors from a stale load are ignored, because a newer request is already due to
            // replace it.
            if (loadVersion != _loadVersion)
            {
                _reloadAfterCurrentLoad = true;
                return;
            }
            DataContext = null;
            ExportSnapshotButton.IsEnabled = false;
            ChartsHost.Children.Clear();
            DetailPanel.Visibility = Visibility.Collapsed;
            LoadStatusText.Text = $"Could not load {_area}: {exception.Message}";
        }
        finally
        {
            // Only one queued reload runs, and it takes any forced flag. It is not awaited, and it
            // is skipped when the control is no longer loaded. _loading is cleared first so that
            // this call is not queued again.
            RefreshButton.IsEnabled = true;
            _loading = false;
            if (_reloadAfterCurrentLoad)
            {
                _reloadAfterCurrentLoad = false;
                var followUpForce = _reloadForce;
                _reloadForce = false;
                if (IsLoaded)
                    _ = RefreshAsync(followUpForce);
            }
        }
    }

    /// <summary>
    /// At most four charts are drawn. One chart uses a single column, and anything more uses two;
    /// for example, three charts fill a 2×2 grid with one cell empty.
    /// </summary>
    private void BindCharts(DashboardSectionData result)
    {
        ChartsHost.Children.Clear();
        if (result.Charts is null || result.Charts.Count == 0) return;

        ChartsHost.Columns = result.Charts.Count == 1 ? 1 : 2;
        foreach (var chart in result.Charts.Take(4))
        {
            var panel = new DashboardChartPanel();
            // Every panel's chart click is sent to the same handler, which opens the chart's
            // action with no date scope.
            panel.ChartAction += ChartPanel_ChartAction;
            panel.Bind(chart);
            ChartsHost.Children.Add(panel);
        }
    }

    /// <summary>
    /// When there are no detail rows, ItemsSource is cleared so the grid does not keep rows from an
    /// earlier load.
    /// </summary>
    private void BindDetails(DashboardSectionData result)
    {
        if (!result.HasDetailRows)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            DetailGrid.ItemsSource = null;
            return;
        }

        DetailHeadingText.Text = result.DetailHeading;
        DetailGrid.ItemsSource = result.DetailRows;
        DetailPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Selecting Today or Fy sets that period, and any other state falls back to month-to-date.
    /// </summary>
    private async void Period_Checked(object sender, RoutedEventArgs e)
    {
        // XAML builds can fire the checked event while nested controls are still being
        // materialized. Ignore that bootstrap event; the first explicit load uses month-to-date.
        if (PeriodToday is null || PeriodMtd is null || PeriodFy is null)
            return;
        _period = PeriodToday.IsChecked == true
            ? DashboardChartPeriod.Today
            : PeriodFy.IsChecked == true ? DashboardChartPeriod.Fy : DashboardChartPeriod.Mtd;
        // Before the first load only the field changes. During a load, the refresh call is queued
        // as a forced reload, and the running load drops its result because the period no longer
        // matches.
        if (_loadedOnce || _loading)
            await RefreshAsync(force: true);
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
        => await RefreshAsync(force: true);

    private void ExportSnapshot_Click(object sender, RoutedEventArgs e)
    {
        // Export is blocked while loading so that the exported DataContext is not replaced halfway
        // through.
        if (!UserAuthorization.CanViewReports || _loading
            || DataContext is not DashboardSectionData result) return;

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"Dashboard_{_area}_{result.LoadedAt:yyyyMMdd_HHmmss}.xlsx"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Honour the operator's current search/sort on multi-row dashboard lists.
            // The workbook and UI share one filtered projection, without reloading data.
            var visibleStats = result.MasterStats is { Count: > 0 }
                ? CollectionViewSource.GetDefaultView(result.MasterStats)
                    .Cast<DashboardMasterStat>()
                    .ToList()
                : null;
            DashboardSnapshotExport.SaveExcel(result, _area, _period, dialog.FileName, visibleStats);
            LoadStatusText.Text = $"Exported the displayed snapshot to {dialog.FileName}.";
        }
        catch (Exception exception)
        {
            LoadStatusText.Text = $"Could not export dashboard snapshot: {exception.Message}";
        }
    }

    private void MasterSearch_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyMasterFilter();

    private void ExportMasters_Click(object sender, RoutedEventArgs e)
    {
        // This export only needs a master list to be present; it does not check whether a load is
        // running.
        if (!UserAuthorization.CanViewReports
            || DataContext is not DashboardSectionData result
            || result.MasterStats is not { } source) return;

        // The rows are read through the filtered view, so a search that matches nothing leaves the
        // count at zero.
        var rows = CollectionViewSource.GetDefaultView(source).Cast<DashboardMasterStat>().ToList();
        if (rows.Count == 0)
        {
            LoadStatusText.Text = "No visible master rows to export. Clear the search and try again.";
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = $"Master_Statistics_{DateTime.Today:yyyyMMdd}.xlsx"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            DashboardMasterExport.SaveExcel(rows, result.LoadedAt, dialog.FileName);
            LoadStatusText.Text = $"Exported {rows.Count:N0} visible masters to {dialog.FileName}.";
        }
        catch (Exception exception)
        {
            LoadStatusText.Text = $"Could not export master statistics: {exception.Message}";
        }
    }

    private void ApplyMasterFilter()
    {
        // Nothing happens until a loaded result with a master list is bound.
        if (DataContext is not DashboardSectionData { MasterStats: { } source }) return;
        var view = CollectionViewSource.GetDefaultView(source);
        if (view is null) return;

        // Each keystroke replaces the filter, and the trimmed term is captured at that moment. An
        // empty term lets every DashboardMasterStat through. Otherwise a row matches on a
        // case-insensitive substring of Name or Group; for example, "pharm" matches a Group of
        // "Pharmacy".
        var term = MasterSearchBox.Text.Trim();
        view.Filter = item => item is DashboardMasterStat stat
            && (string.IsNullOrEmpty(term)
                || stat.Name.Contains(term, StringComparison.OrdinalIgnoreCase)
                || stat.Group.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    private void ChartPanel_ChartAction(object? sender, RoutedEventArgs e)
    {
        if (e is DashboardChartActionEventArgs args)
            OpenAction(args.ActionId, null);
    }

    private void DetailGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click opens a report only when the selected row has an action.
        if (DetailGrid.SelectedItem is DashboardDetailRow { HasAction: true } row)
            OpenAction(row.ActionId, null);
    }

    private void OpenAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string actionId }) return;
        // A metric's tile carries the same date-range context as its report filters,
        // so the opened report is already filtered to the transactions the figure was
        // counted from. Other buttons carry no scope.
        DashboardReportScope? scope = null;
        // Only metric tiles supply a scope; any other button's DataContext gives null.
        if (((FrameworkElement)sender).DataContext
            is DashboardMetric { ReportScope: { } metricScope })
            scope = metricScope;
        OpenAction(actionId, scope);
    }

    /// <summary>
    /// Runs three checks in order: permission and a non-blank id, the main window being available,
    /// and the menu visibility policy. A scoped request for a catalogued report opens that report's
    /// options with the date range. Every other case runs the matching main toolbar action.
    /// </summary>
    private void OpenAction(string actionId, DashboardReportScope? reportScope)
    {
        if (!UserAuthorization.CanViewReports || string.IsNullOrWhiteSpace(actionId)) return;
        if (Application.Current.MainWindow is not MainWindow window)
        {
            return;
        }

        if (window.FindName("MainMenu") is Menu mainMenu
            && !MenuVisibilityService.IsToolbarActionAvailable(mainMenu, actionId))
        {
            LoadStatusText.Text = "This related report or list is hidden by the menu visibility policy.";
            return;
        }

        if (reportScope is not null
            && ReportCatalogService.TryGet(actionId, out _))
        {
            // When the scoped open returns false, the code returns without trying the toolbar
            // action.
            if (window.TryOpenDashboardScopedReport(actionId, reportScope))
                LoadStatusText.Text = $"Opened report options for {reportScope.FromDate:dd MMM yyyy}"
                                      + $" – {reportScope.ToDate:dd MMM yyyy}.";
            return;
        }

        window.InvokeMainToolbarAction(actionId);
    }

    /// <summary>
    /// Any area not listed here is shown as its enum name followed by "Dashboard".
    /// </summary>
    private static string AreaHeading(DashboardArea area) => area switch
    {
        DashboardArea.Gst => "GST & Compliance Indicators",
        DashboardArea.Trends => "Financial Year Trends",
        DashboardArea.Masters => "All Master Statistics",
        DashboardArea.Parties => "Party Network",
        DashboardArea.Products => "Product Catalog",
        DashboardArea.Retail => "Retail Pharmacy",
        DashboardArea.Collections => "Collections",
        DashboardArea.Banking => "Banking & Cheques",
        DashboardArea.Compliance => "e-Invoice / e-Way Compliance",
        _ => $"{area} Dashboard"
    };
}
