/*
 * A WPF report screen that looks up a report definition by key, builds its grid columns, loads the
 * report once the control is loaded, and lets the user style and filter the rows. The palette,
 * density, font scale, summary and focus-mode settings live in one shared preferences object; each
 * change is applied to the grid and then saved. Row filtering joins two sources into one
 * collection-view filter: the debounced search box and per-column value filters picked from header
 * buttons. Column headers are rebuilt whenever a column filter changes, so each header's arrow
 * shows whether that column is filtered.
 */
using System.Globalization;
using System.Net.Mail;
using System.Printing;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Views.Reports;

public partial class ModernReportView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Freezing makes the brush read-only, so the fixed grid-line colours cannot be changed
    /// afterwards and WPF does not have to watch them for changes.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private readonly ObtaVex.Services.Reporting.ReportFormattedExportService _formattedExportService = new();
    private readonly string _reportKey;
    private readonly ReportDefinition _definition;
    private readonly ReportRunOptions _runOptions;
    private readonly System.Action _onClose;
    private readonly System.Action? _onOptions;
    private readonly IReportEngine _reportEngine;
    private readonly ObtaVex.Services.Reporting.IReportQueryService _reportQueryService;
    private readonly ObtaVex.Services.Reporting.IReportPrintService _reportPrintService;
    private ReportScreenResult? _currentResult;
    private List<ReportDisplayRow> _displayRows = [];
    /// <summary>
    /// Column filters keyed by binding path, case-insensitive. Each value holds the allowed display
    /// strings made by FilterValue. An empty dictionary means no column filtering.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _reportColumnFilters = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read once when the view is built, so a setting changed later has no effect on an open
    /// report.
    /// </summary>
    private readonly int _expiryWarningDays = ListRowAlerts.ReadExpiryDays();
    /// <summary>
    /// Debounce for saving the column layout. The Tick handler stops the timer before saving, so a
    /// burst of restarts within 500 ms ends in a single save.
    /// </summary>
    private readonly DispatcherTimer _columnLayoutSaveTimer;
    /// <summary>
    /// Debounce for typed search text. Each keystroke restarts this 220 ms timer, so filtering runs
    /// only after typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    private readonly ReportViewPreferences _viewPreferences;
    private readonly double _baseGridFontSize;
    /// <summary>
    /// Set while the combos are filled in code, so their SelectionChanged handlers ignore those
    /// changes instead of rewriting and saving the preferences.
    /// </summary>
    private bool _applyingViewPreferences;
    private bool _showComparisonChart = true;
    private double _currentGridFontSize;
    private double _currentRowMinHeight;
    private bool _openingComparisonDetail;
    private bool _suppressColumnLayoutSave;
    private ObtaVex.Services.Reporting.ReportQuerySession? _reportSession;
    private DispatcherTimer? _loadTimer;
    private DateTime _loadStartedUtc;
    private bool _finalAccountRightSide;
    private List<ReportDisplayRow>? _ledgerMasterRows;
    private readonly HashSet<ReportDisplayRow> _ledgerHiddenRows = [];
    private string _ledgerAccountLine = "Account";
    private bool _printOptionsVisible;
    private const double PrintOptionsPanelWidth = 300;
    private const string DynamicTradeBannerTag = "DynamicTradeBanner";
    private const string SectionHeadingBannerTag = "SectionHeadingBanner";

    /// <summary>
    /// The report definition is resolved before InitializeComponent, and the title, subtitle and
    /// drill hint are read from it further down. T-form final-account reports also get full grid
    /// lines, their own colours and a mouse handler on the grid.
    /// </summary>
    public ModernReportView(string reportKey, ReportRunOptions runOptions, System.Action onClose, System.Action? onOptions = null)
    {
        _reportKey = reportKey;
        _runOptions = runOptions;
        _onClose = onClose;
        _onOptions = onOptions;
        _definition = ReportCatalogService.GetRequired(reportKey);
        InitializeComponent();
        if (IsFinalAccountTFormReport())
        {
            FinalAccountSideTools.Visibility = Visibility.Visible;
            ShowZeroHeadsCheck.Visibility = Visibility.Visible;
            ShowZeroHeadsCheck.IsChecked = _runOptions.ShowZeroFinalAccountHeads;
            ReportGrid.GridLinesVisibility = DataGridGridLinesVisibility.All;
            ReportGrid.HorizontalGridLinesBrush = CreateFrozenBrush(203, 214, 226);
            ReportGrid.VerticalGridLinesBrush = CreateFrozenBrush(160, 177, 196);
            ReportGrid.PreviewMouseLeftButtonDown += FinalAccountGrid_PreviewMouseLeftButtonDown;
        }

        Focusable = true;
        _viewPreferences = ReportViewPreferencesService.Load();
        // Ledger uses a slightly larger font than the grid baseline.
        _baseGridFontSize = HelpWindowDisplayHelper.GridFontSize
            + (string.Equals(_reportKey, "Ledger", System.StringComparison.OrdinalIgnoreCase) ? 2 : 0);
        _columnLayoutSaveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(500)
        };
        _columnLayoutSaveTimer.Tick += (_, _) =>
        {
            // Stopping first turns the repeating DispatcherTimer into a one-shot timer for each
            // burst.
            _columnLayoutSaveTimer.Stop();
            PersistColumnLayout();
        };
        _searchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220)
        };
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            ApplySearchFilter();
        };
        PrintOptionsPanel.DeliveryRefreshRequested += (_, _) => RefreshPrintOptionsPanel();
        PrintOptionsPanel.SendEmailRequested += (_, _) => Email_Click(this, new RoutedEventArgs());
        // If any service lookup throws, the exception is swallowed and the remaining service
        // fields stay unassigned.
        try
        {
            _reportEngine = App.Services.GetRequiredService<IReportEngine>();
            _reportQueryService = App.Services.GetRequiredService<ObtaVex.Services.Reporting.IReportQueryService>();
            _reportPrintService = App.Services.GetRequiredService<ObtaVex.Services.Reporting.IReportPrintService>();
        }
        catch (Exception)
        {
        }
        if (string.Equals(_reportKey, "Ledger", System.StringComparison.OrdinalIgnoreCase))
        {
            HideLedgerRowButton.Visibility = Visibility.Visible;
            ShowHiddenLedgerButton.Visibility = Visibility.Visible;
            ShowHiddenLedgerButton.IsEnabled = false;
        }

        TitleText.Text = _definition.Title;
        CategoryText.Text = BuildOptionsSubtitle();
        DrillHintText.Text = _definition.DrillHint;
        ConfigureToolbar();
        ApplyReportSpecificColumnRules();
        // Monthwise pivot reports skip building columns here. For every other report, filter
        // headers must be applied after BuildColumns, because they replace the headers of the
        // columns it creates.
        if (!IsMonthwisePivot())
        {
            RunWithoutColumnLayoutSave(() =>
            {
                BuildColumns();
                ApplyReportFilterHeaders();
            });
        }

        InitializeViewControls();
        // No rows are refreshed here because the grid has no items until LoadReportAsync runs.
        ApplyViewPreferences(refreshRows: false);
        if (ObtaVex.Services.Reporting.ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey))
        {
            ObtaVex.Services.Reporting.ReportStructuredGridFormatter.ApplyGridTheme(ReportGrid);
        }
        PreviewMouseWheel += Root_PreviewMouseWheel;
        // The report loads only after the control is in the visual tree. Focus goes to the grid
        // after loading so keyboard navigation works at once.
        Loaded += async (_, _) =>
        {
            await LoadReportAsync();
            ReportGrid.Focus();
            Keyboard.Focus(ReportGrid);
        };
    }

    /// <summary>
    /// Covers every year-comparison key from IsYearComparison plus DynamicTrade and
    /// MonthwiseStatement.
    /// </summary>
    private bool IsMonthwisePivot() => _reportKey switch
    {
        "DynamicTrade" or "MonthwiseStatement" or "SalesYearComparison" or "StockYearComparison"
            or "PurchaseYearComparison" or "ProfitLossYearComparison"
            or "BalanceSheetYearComparison" or "OutstandingYearComparison" or "AccountHeadYearComparison" => true,
        _ => false
    };

    private bool IsYearComparison() => _reportKey is "SalesYearComparison" or "StockYearComparison"
        or "PurchaseYearComparison" or "ProfitLossYearComparison"
        or "BalanceSheetYearComparison" or "OutstandingYearComparison" or "AccountHeadYearComparison";

    /// <summary>
    /// Together with IsFinancialYearComparison, this splits the seven year-comparison keys into two
    /// trade reports and five financial ones.
    /// </summary>
    private bool IsTradeYearComparison() => _reportKey is "SalesYearComparison" or "PurchaseYearComparison";

    private bool IsFinancialYearComparison() =>
        _reportKey is "ProfitLossYearComparison" or "BalanceSheetYearComparison" or "OutstandingYearComparison"
            or "StockYearComparison" or "AccountHeadYearComparison";

    /// <summary>
    /// Turns a cell value into the one string used both to list a column's distinct filter values
    /// and to match rows against them. Null and DBNull become an empty string, so blank cells can
    /// be picked as a filter value. Numbers follow the current culture, so 1234.5 shows with that
    /// culture's decimal separator.
    /// </summary>
    private static string FilterValue(object? value) => value switch
    {
        null or DBNull => string.Empty,
        DateTime date => date.ToString("dd-MM-yyyy", CultureInfo.CurrentCulture),
        System.IFormattable formattable => formattable.ToString(null, CultureInfo.CurrentCulture) ?? string.Empty,
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// All() over an empty dictionary is true, so with no column filters every row passes.
    /// Otherwise a row must match every filtered column. Matching ignores case because each set was
    /// built with a case-insensitive comparer.
    /// </summary>
    private bool MatchesReportColumnFilters(object item)
        => _reportColumnFilters.All(filter =>
            filter.Value.Contains(FilterValue(GetPropertyValue(item, filter.Key))));

    /// <summary>
    /// Replaces each bound column's header with a panel holding the title and a filter button. The
    /// plain title is kept in the panel's Tag, and later rebuilds read it from there rather than
    /// from the panel's ToString. Columns without a binding path keep their header.
    /// </summary>
    private void ApplyReportFilterHeaders()
    {
        foreach (var column in ReportGrid.Columns)
        {
            var path = GetColumnBindingPath(column);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            var userTitle = (column.Header as FrameworkElement)?.Tag as string
                ?? column.Header?.ToString()
                ?? path;
            var active = _reportColumnFilters.ContainsKey(path);
            var header = new DockPanel { Tag = userTitle, MinWidth = 32 };
            // A filled blue arrow marks a column whose path has an active filter. A grey arrow
            // marks an unfiltered one.
            var filterButton = new Button
            {
                Content = active ? "▼" : "▾",
                Tag = path,
                Width = 20,
                Height = 20,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = active ? System.Windows.Media.Brushes.DodgerBlue : System.Windows.Media.Brushes.DimGray,
                Focusable = false,
                ToolTip = $"Filter {userTitle}"
            };
            // The button carries the column's binding path in its Tag, and the click handler reads
            // the path from there.
            filterButton.Click += ReportColumnFilter_Click;
            DockPanel.SetDock(filterButton, Dock.Right);
            header.Children.Add(filterButton);
            header.Children.Add(new TextBlock
            {
                Text = userTitle,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            column.Header = header;
        }
    }

    /// <summary>
    /// Marks the routed Click event handled so it stops bubbling to the column header that contains
    /// the button.
    /// </summary>
    private void ReportColumnFilter_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (sender is not Button { Tag: string path } || ReportGrid.ItemsSource is null)
        {
            return;
        }

        var column = ReportGrid.Columns.FirstOrDefault(c =>
            string.Equals(GetColumnBindingPath(c), path, StringComparison.OrdinalIgnoreCase));
        var title = (column?.Header as FrameworkElement)?.Tag as string ?? path;
        // Values come from ItemsSource, the full list, not from the filtered view. The dialog
        // therefore offers values from rows that other filters currently hide.
        var values = ReportGrid.ItemsSource.Cast<object>()
            .Select(item => FilterValue(GetPropertyValue(item, path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _reportColumnFilters.TryGetValue(path, out var selected);
        var dialog = new ObtaVex.Windows.DataGridColumnFilterWindow(title, values, selected);
        if (Window.GetWindow(this) is { } owner)
        {
            dialog.Owner = owner;
        }
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // Clearing, or confirming with nothing ticked, removes the column's filter rather than
        // hiding every row.
        if (dialog.ClearFilterRequested || dialog.SelectedValues.Count == 0)
        {
            _reportColumnFilters.Remove(path);
        }
        else
        {
            _reportColumnFilters[path] = dialog.SelectedValues
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        // Headers are rebuilt first so the arrow shows the new state, then the combined filter is
        // applied again.
        ApplyReportFilterHeaders();
        ApplySearchFilter();
    }

    private bool IsFinalAccountTFormReport() => _reportKey is "TradingAccount" or "ProfitLoss" or "BalanceSheet";

    private void InitializeViewControls()
    {
        // Reset in finally so a failure while filling the combos cannot leave the selection
        // handlers ignoring changes.
        _applyingViewPreferences = true;
        try
        {
            PaletteCombo.ItemsSource = ReportViewPaletteCatalog.All;
            PaletteCombo.SelectedItem = ReportViewPaletteCatalog.Get(_viewPreferences.PaletteId);
            DensityCombo.ItemsSource = ReportViewDensity.All;
            DensityCombo.SelectedItem = _viewPreferences.Density;
        }
        finally
        {
            _applyingViewPreferences = false;
        }

        var theme = new ThemeService();
        FontFamily = new System.Windows.Media.FontFamily(theme.FontFamily);
    }

    /// <summary>
    /// Pushes the chosen palette into the named brush resources and the header gradient stops,
    /// themes the grid, then adds either T-form final-account styles or column navigation. The
    /// structured formatter's theme is applied after the palette theme. refreshRows is passed on to
    /// ApplyGridSizing.
    /// </summary>
    private void ApplyViewPreferences(bool refreshRows = true)
    {
        var palette = ReportViewPaletteCatalog.Get(_viewPreferences.PaletteId);
        Resources["ReportWorkspaceBrush"] = ReportViewPaletteCatalog.Brush(palette.Workspace);
        Resources["ReportSurfaceBrush"] = ReportViewPaletteCatalog.Brush(palette.Surface);
        Resources["ReportSoftSurfaceBrush"] = ReportViewPaletteCatalog.Brush(palette.SoftSurface);
        Resources["ReportAccentBrush"] = ReportViewPaletteCatalog.Brush(palette.Accent);
        Resources["ReportAccentHoverBrush"] = ReportViewPaletteCatalog.Brush(palette.AccentHover);
        Resources["ReportBorderBrush"] = ReportViewPaletteCatalog.Brush(palette.Border);
        Resources["ReportPrimaryTextBrush"] = ReportViewPaletteCatalog.Brush(palette.PrimaryText);
        Resources["ReportMutedTextBrush"] = ReportViewPaletteCatalog.Brush(palette.MutedText);
        HeaderStartStop.Color = (Color)ColorConverter.ConvertFromString(palette.HeaderStart);
        HeaderEndStop.Color = (Color)ColorConverter.ConvertFromString(palette.HeaderEnd);
        ReportToolbar.ApplyColors(palette.HeaderStart, palette.Accent, palette.AccentHover, palette.Border);
        ReportGridTheme.Apply(ReportGrid, palette);
        if (IsFinalAccountTFormReport())
        {
            ApplyFinalAccountGridStyles();
        }
        else
        {
            ReportGridColumnNavigation.Apply(ReportGrid);
        }
        if (ObtaVex.Services.Reporting.ReportStructuredLayoutCatalog.UsesPharmaTrackDisplay(_reportKey))
        {
            ObtaVex.Services.Reporting.ReportStructuredGridFormatter.ApplyGridTheme(ReportGrid);
        }
        ApplyGridSizing(refreshRows);
        ApplySummaryVisibility();
        ApplyFocusMode();
    }

    /// <summary>
    /// Example: base font 12 at FontScale 1.1 gives 13.2. The row height is then the larger of 23.2
    /// and GridRowHeight times the density multiplier. The header is at least two units taller than
    /// a row, and the zoom label shows "110%".
    /// </summary>
    private void ApplyGridSizing(bool refreshRows)
    {
        var density = ReportViewDensity.RowHeightMultiplier(_viewPreferences.Density);
        _currentGridFontSize = Math.Round(_baseGridFontSize * _viewPreferences.FontScale, 1);
        _currentRowMinHeight = Math.Max(_currentGridFontSize + 10, HelpWindowDisplayHelper.GridRowHeight * density);
        ReportGrid.FontSize = _currentGridFontSize;
        ReportGrid.RowHeight = _currentRowMinHeight;
        ReportGrid.ColumnHeaderHeight = Math.Max(_currentRowMinHeight + 2, HelpWindowDisplayHelper.GridColumnHeaderHeight);
        ZoomText.Text = $"{_viewPreferences.FontScale * 100:0}%";
        // Items.Refresh re-creates the visible rows so the new size reaches rows that already
        // exist. It is skipped before any data is bound.
        if (refreshRows && ReportGrid.ItemsSource is not null)
        {
            ReportGrid.Items.Refresh();
        }
    }

    private void ApplySummaryVisibility()
    {
        // Focus mode hides the summary even when ShowSummary is on, but the button caption follows
        // ShowSummary alone.
        SummaryBorder.Visibility = _viewPreferences.ShowSummary && !_viewPreferences.FocusMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        SummaryToggleButton.Content = _viewPreferences.ShowSummary ? "Hide summary" : "Show summary";
    }

    private void ApplyFocusMode()
    {
        var chromeVisibility = _viewPreferences.FocusMode ? Visibility.Collapsed : Visibility.Visible;
        HeaderBorder.Visibility = chromeVisibility;
        ToolbarHostBorder.Visibility = chromeVisibility;
        ExitFocusModeButton.Visibility = _viewPreferences.FocusMode
            ? Visibility.Visible
            : Visibility.Collapsed;
        FocusModeButton.Content = _viewPreferences.FocusMode ? "Exit focus" : "Focus view";
        // Summary visibility depends on focus mode, so it must be recalculated whenever focus mode
        // changes.
        ApplySummaryVisibility();
    }

    private void SaveViewPreferences()
    {
        ReportViewPreferencesService.Save(_viewPreferences);
    }

    private void PaletteCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also skips a cleared selection, which has no palette to apply.
        if (_applyingViewPreferences || PaletteCombo.SelectedItem is not ReportViewPalette palette)
        {
            return;
        }

        _viewPreferences.PaletteId = palette.Id;
        ApplyViewPreferences();
        SaveViewPreferences();
    }

    private void DensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingViewPreferences || DensityCombo.SelectedItem is not string density)
        {
            return;
        }

        // Density only affects row height, so the palette is not applied again.
        _viewPreferences.Density = density;
        ApplyGridSizing(refreshRows: true);
        SaveViewPreferences();
    }

    private void FontSmaller_Click(object sender, RoutedEventArgs e)
    {
        ChangeFontScale(-0.1);
    }

    private void FontLarger_Click(object sender, RoutedEventArgs e)
    {
        ChangeFontScale(0.1);
    }

    private void ChangeFontScale(double delta)
    {
        // Rounding to two places stops repeated 0.1 steps from building up floating-point drift.
        // For example, 1.55 plus 0.1 gives 1.65, which the clamp turns into 1.6. The range is 75%
        // to 160%.
        _viewPreferences.FontScale = Math.Clamp(Math.Round(_viewPreferences.FontScale + delta, 2), 0.75, 1.6);
        ApplyGridSizing(refreshRows: true);
        SaveViewPreferences();
    }

    private void ResetFontScale()
    {
        _viewPreferences.FontScale = 1.0;
        ApplyGridSizing(refreshRows: true);
        SaveViewPreferences();
    }

    private void SummaryToggle_Click(object sender, RoutedEventArgs e)
    {
        _viewPreferences.ShowSummary = !_viewPreferences.ShowSummary;
        ApplySummaryVisibility();
        SaveViewPreferences();
    }

    private void FocusMode_Click(object sender, RoutedEventArgs e)
    {
        _viewPreferences.FocusMode = !_viewPreferences.FocusMode;
        ApplyFocusMode();
        SaveViewPreferences();
        // Hiding or showing the header and toolbar can move focus, so keyboard focus goes back to
        // the grid.
        ReportGrid.Focus();
    }

    /// <summary>
    /// Handled in the preview phase on the root so Ctrl+wheel zooms before the grid sees the wheel.
    /// Marking it handled stops the grid from also scrolling.
    /// </summary>
    private void Root_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        ChangeFontScale(e.Delta > 0 ? 0.1 : -0.1);
        e.Handled = true;
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Stop then Start restarts the countdown, so only the last keystroke in a burst leads to a
        // filter pass.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Down filter at once without waiting for the debounce, then move to the first
        // visible row.
        if (e.Key is Key.Enter or Key.Down)
        {
            ApplySearchFilter();
            MoveSelection(ReportRowNavigation.First);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        ClearSearch();
    }

    private void ClearSearch()
    {
        _searchTimer.Stop();
        // Clearing non-empty text raises TextChanged, which starts the debounce. Empty text raises
        // no such event, so the filter is applied directly to pick up any column-filter state.
        if (SearchTextBox.Text.Length > 0)
        {
            SearchTextBox.Clear();
        }
        else
        {
            ApplySearchFilter();
        }

        SearchTextBox.Focus();
    }

    /// <summary>
    /// Sets one view filter that requires both the column filters and, when search text exists, a
    /// match in a visible column. When neither is active the filter is set to null so all rows
    /// show. Afterwards it updates the count, keeps the selected row if it is still visible, or
    /// else selects the first visible row.
    /// </summary>
    private void ApplySearchFilter()
    {
        if (ReportGrid.ItemsSource is null)
        {
            // With no data bound there is nothing to filter, but the navigation buttons still need
            // their state updated.
            MatchCountText.Text = "No rows";
            UpdateNavigationState();
            return;
        }

        var view = CollectionViewSource.GetDefaultView(ReportGrid.ItemsSource);
        if (view is null || !view.CanFilter)
        {
            return;
        }

        var query = SearchTextBox.Text.Trim();
        try
        {
            view.Filter = string.IsNullOrWhiteSpace(query) && _reportColumnFilters.Count == 0
                ? null
                : item => MatchesReportColumnFilters(item)
                    && (string.IsNullOrWhiteSpace(query) || MatchesVisibleColumn(item, query));
            view.Refresh();
        }
        catch (NotSupportedException)
        {
            MatchCountText.Text = "Search unavailable";
            return;
        }

        var rows = GetNavigableRows();
        MatchCountText.Text = string.IsNullOrWhiteSpace(query) && _reportColumnFilters.Count == 0
            ? $"{rows.Count:N0} rows"
            : $"{rows.Count:N0} match(es)";
        MatchCountText.ToolTip = _reportColumnFilters.Count > 0
            ? "Column filters affect only the on-screen grid. Summary totals, printing, and exports use the full report."
            : null;
        // A selection hidden by the new filter is replaced by the first remaining row, or by none
        // when nothing matches.
        if (ReportGrid.SelectedItem is null || !rows.Contains(ReportGrid.SelectedItem))
        {
            SelectRow(rows.FirstOrDefault());
        }

        UpdateNavigationState();
    }
}
