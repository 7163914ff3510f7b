/*
 * Lets the user set up the options for one report, chosen by its key, before running it. The
 * constructor looks up the report's option profile and definition and applies the saved colour
 * palette. It then attaches date input to the four date boxes, sets up panels and toolbar, and
 * loads either the caller's saved options or the catalog's stored ones. Keyboard handling arrives
 * through TryHandleShortcut, and Enter steps through _focusOrder. That list holds only visible
 * fields, so RebuildFocusOrder must run again after anything changes panel visibility. Columns are
 * reordered by swapping DisplayOrder values and refilling the collection in the new order.
 */
using System.Collections.ObjectModel;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Windows;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObtaVex.Views.Reports;

public partial class ReportOptionsView : UserControl
{
    public event EventHandler<ReportRunOptions>? RunRequested;
    public event EventHandler? CloseRequested;

    private readonly string _reportKey;
    private readonly ReportOptionProfile _profile;
    private readonly ReportDefinition _definition;
    /// <summary>
    /// Observable, so the collection raises change notifications when MoveSelectedColumn clears and
    /// refills it.
    /// </summary>
    private readonly ObservableCollection<ReportColumnOption> _columns = [];
    /// <summary>
    /// One checkbox per group level; these are walked into the focus order only when the main/sub
    /// grouping panel is not visible.
    /// </summary>
    private readonly Dictionary<ReportGroupLevel, CheckBox> _groupChecks = [];
    private readonly ThemeService _themeService = new();
    private readonly ReportViewPalette _viewPalette;
    private List<CompanyDivision> _allDivisions = [];
    private List<int> _distinctCycleDays = [];
    /// <summary>
    /// The stops Enter moves through, in order; RebuildFocusOrder clears and refills it, so hidden
    /// fields never linger in it.
    /// </summary>
    private readonly List<UIElement> _focusOrder = [];
    private readonly List<SeriesFilterItem> _seriesFilterItems = [];

    /// <summary>
    /// ShowColumnsPanel and HideColumnsPanel set this themselves, so the toggle always flips
    /// whatever state they last left.
    /// </summary>
    private bool _columnsPanelVisible;
    /// <summary>
    /// Width of the columns panel column while shown; HideColumnsPanel sets it to zero instead.
    /// </summary>
    private const double ColumnsPanelWidth = 380;

    public ReportOptionsView(string reportKey, ReportRunOptions? savedOptions = null)
    {
        _reportKey = reportKey;
        // Profile and definition are fetched first because the title, panel setup and later checks
        // all read them.
        _profile = ReportOptionsCatalog.GetRequired(reportKey);
        _definition = ReportCatalogService.GetRequired(reportKey);
        InitializeComponent();
        // Runs after InitializeComponent because it writes to named elements such as the header
        // gradient stops and the toolbar; the palette is kept for theming the columns grid.
        _viewPalette = ApplyReportViewPalette();

        TransactionFieldInputHelper.AttachDateField(FromDateText);
        TransactionFieldInputHelper.AttachDateField(ToDateText);
        TransactionFieldInputHelper.AttachDateField(AsOfDateText);
        TransactionFieldInputHelper.AttachDateField(ExpiryUptoText);

        // For a definition titled "Stock Summary" the header reads "Stock Summary — Options".
        TitleText.Text = _definition.Title + " — Options";
        SubtitleText.Text = _definition.Category + " report · configure filters and columns before viewing.";

        ConfigurePanels();
        // A period-mode change can show or hide comparison date fields, so the focus order is
        // rebuilt to match.
        ComparisonPanel.PeriodModeChanged += (_, _) =>
        {
            UpdateComparisonDateVisibility();
            RebuildFocusOrder();
        };
        PopulateValuationCombos();
        ConfigureToolbar();

        // The flag records whether options came from the caller; it is passed to LoadOptions and
        // also forces the full-width layout below.
        var hasSavedSelections = savedOptions is not null;
        // Caller-supplied options win; otherwise the catalog's stored options for this report key
        // are loaded.
        LoadOptions(savedOptions ?? ReportOptionsCatalog.LoadForReport(reportKey), hasSavedSelections);
        ReportGridTheme.Apply(ColumnsGrid, _viewPalette);
        // Built only after panels are configured and options loaded, since it reads their current
        // visibility.
        RebuildFocusOrder();

        // Saved reports and comparison, stock/sales statement and sale-amount reports use full width for filters
        var keepFiltersFullWidth = hasSavedSelections
            || _profile.SupportsComparisonOptions
            || _profile.SupportsStockSalesStatementOptions
            || _profile.SupportsSaleAmountMode;

        // Reports that need the full width start with the columns panel hidden; all others open it
        // beside the filters.
        if (keepFiltersFullWidth)
            HideColumnsPanel();
        else
            ShowColumnsPanel();

        // Once loaded, the full-width case hides the panel a second time, and focus goes to the
        // first stop in the focus order.
        Loaded += (_, _) =>
        {
            if (keepFiltersFullWidth)
                HideColumnsPanel();
            ReportOptionsFieldNavigator.FocusFirst(_focusOrder);
        };
    }

    private ReportViewPalette ApplyReportViewPalette()
    {
        // The palette id comes from the saved report-view preferences, and every brush is stored
        // under a fixed resource key in this control's resources.
        var palette = ReportViewPaletteCatalog.Get(ReportViewPreferencesService.Load().PaletteId);
        Resources["ReportWorkspaceBrush"] = ReportViewPaletteCatalog.Brush(palette.Workspace);
        Resources["ReportSurfaceBrush"] = ReportViewPaletteCatalog.Brush(palette.Surface);
        Resources["ReportSoftSurfaceBrush"] = ReportViewPaletteCatalog.Brush(palette.SoftSurface);
        Resources["ReportAccentBrush"] = ReportViewPaletteCatalog.Brush(palette.Accent);
        Resources["ReportBorderBrush"] = ReportViewPaletteCatalog.Brush(palette.Border);
        Resources["ReportPrimaryTextBrush"] = ReportViewPaletteCatalog.Brush(palette.PrimaryText);
        Resources["ReportMutedTextBrush"] = ReportViewPaletteCatalog.Brush(palette.MutedText);

        // Header colours are strings parsed by ColorConverter and cast to Color for the gradient
        // stops.
        HeaderStartStop.Color = (Color)ColorConverter.ConvertFromString(palette.HeaderStart);
        HeaderEndStop.Color = (Color)ColorConverter.ConvertFromString(palette.HeaderEnd);
        OptionsToolbar.ApplyColors(palette.HeaderStart, palette.Accent, palette.AccentHover, palette.Border);

        // Uses the theme service's font family rather than the palette's.
        FontFamily = new System.Windows.Media.FontFamily(_themeService.FontFamily);
        return palette;
    }

    private void ToggleColumns_Click(object sender, RoutedEventArgs e)
    {
        _columnsPanelVisible = !_columnsPanelVisible;
        if (_columnsPanelVisible)
            ShowColumnsPanel();
        else
            HideColumnsPanel();
    }

    private void ShowColumnsPanel()
    {
        _columnsPanelVisible = true;
        // MinWidth is reset to zero in both show and hide, so a minimum width cannot stop the
        // column from collapsing to zero.
        ColumnsPanelColumn.MinWidth = 0;
        ColumnsPanelColumn.Width = new GridLength(ColumnsPanelWidth);
        // A 5-unit column holds the splitter used to resize the panel.
        ColumnsSplitterColumn.Width = new GridLength(5);
        ColumnsSplitter.Visibility = Visibility.Visible;
        ColumnsPanel.Visibility = Visibility.Visible;
        ToggleColumnsButton.Content = "Columns ◀";
    }

    private void HideColumnsPanel()
    {
        _columnsPanelVisible = false;
        ColumnsPanelColumn.MinWidth = 0;
        ColumnsPanelColumn.Width = new GridLength(0);
        ColumnsSplitterColumn.Width = new GridLength(0);
        ColumnsSplitter.Visibility = Visibility.Collapsed;
        ColumnsPanel.Visibility = Visibility.Collapsed;
        ToggleColumnsButton.Content = "Columns ▶";
    }

    /// <summary>
    /// Dynamic field navigation: walk only the visible fields of the options panel.
    /// </summary>
    private void RebuildFocusOrder()
    {
        // Fields are appended in on-screen order, and each is added only when its panel is
        // visible.
        _focusOrder.Clear();
        if (DateRangePanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(FromDateText);
            _focusOrder.Add(ToDateText);
        }

        // Inserted at the front, so with both panels visible the order begins ComparisonPanel,
        // FromDateText, ToDateText.
        if (ComparisonPanel.Visibility == Visibility.Visible)
            _focusOrder.Insert(0, ComparisonPanel);

        if (StatementCyclePanel.Visibility == Visibility.Visible)
            _focusOrder.Add(StatementCycleCombo);

        if (PendingChallanPanel.Visibility == Visibility.Visible)
            _focusOrder.Add(IncludePendingChallanCheck);

        if (SeriesFilterPanel.Visibility == Visibility.Visible)
            _focusOrder.Add(SeriesFilterCombo);

        if (AsOfDatePanel.Visibility == Visibility.Visible)
            _focusOrder.Add(AsOfDateText);
        if (DaysIdlePanel.Visibility == Visibility.Visible)
            _focusOrder.Add(DaysIdleText);
        if (ExpiryUptoPanel.Visibility == Visibility.Visible)
            _focusOrder.Add(ExpiryUptoText);

        if (StockSalesPanel.Visibility == Visibility.Visible)
        {
            // The stock/sales panel supplies its own ordered list of inner fields.
            foreach (var element in StockSalesPanel.GetFocusOrder())
                _focusOrder.Add(element);
        }

        // Filter pickers follow in a fixed order: party, product, company, salesman, city, area,
        // route.
        AddFilterPickToFocusOrder(PartyPick);
        AddFilterPickToFocusOrder(ProductPick);
        AddFilterPickToFocusOrder(CompanyPick);
        AddFilterPickToFocusOrder(SalesmanPick);
        AddFilterPickToFocusOrder(CityPick);
        AddFilterPickToFocusOrder(AreaPick);
        AddFilterPickToFocusOrder(RoutePick);

        if (EntryTypePanel.Visibility == Visibility.Visible)
        {
            if (IncludeSalesCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(IncludeSalesCheck);
            if (IncludeSalesReturnCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(IncludeSalesReturnCheck);
            if (IncludePurchaseCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(IncludePurchaseCheck);
            if (IncludePurchaseReturnCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(IncludePurchaseReturnCheck);
        }

        if (GstSectionPanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(IncludeGstB2BCheck);
            _focusOrder.Add(IncludeGstB2CCheck);
            _focusOrder.Add(IncludeGstCdnCheck);
        }

        if (BillTypePanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(BillTypeBothRadio);
            _focusOrder.Add(BillTypeCashRadio);
            _focusOrder.Add(BillTypeCreditRadio);
        }

        if (ModePanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(DetailModeRadio);
            _focusOrder.Add(SummaryModeRadio);
        }

        if (MainSubGroupingPanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(MainGroupCombo);
            _focusOrder.Add(MainHeadingRadio);
            _focusOrder.Add(MainInlineRadio);
            _focusOrder.Add(SubGroupCombo);
            _focusOrder.Add(SubHeadingRadio);
            _focusOrder.Add(SubInlineRadio);
        }
        else
        {
            // When main/sub grouping is hidden, the plain group-level checkboxes take its place,
            // in the dictionary's enumeration order.
            foreach (var check in _groupChecks.Values)
                _focusOrder.Add(check);
        }

        if (DisplayPanel.Visibility == Visibility.Visible)
        {
            // Inside the display panel, the heading and inline radios are added only while the
            // legacy group display block is visible.
            if (LegacyGroupDisplayPanel.Visibility == Visibility.Visible)
            {
                _focusOrder.Add(HeadingDisplayRadio);
                _focusOrder.Add(InlineDisplayRadio);
            }
            _focusOrder.Add(DateTotalsCheck);
            _focusOrder.Add(MonthTotalsCheck);
            if (ShowBillAdjustmentsCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(ShowBillAdjustmentsCheck);
            if (OutstandingPartyOrderPanel.Visibility == Visibility.Visible)
                _focusOrder.Add(OutstandingPartyOrderCombo);
            if (OutstandingPrintOptionsPanel.Visibility == Visibility.Visible)
            {
                _focusOrder.Add(OutstandingPrintLayoutCombo);
                _focusOrder.Add(OutstandingBillsOnlyCheck);
            }
            _focusOrder.Add(GrandTotalCheck);
        }

        if (ValuationPanel.Visibility == Visibility.Visible)
        {
            if (IncludeClosingStockCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(IncludeClosingStockCheck);
            if (SaleAmountModeCombo.Visibility == Visibility.Visible)
                _focusOrder.Add(SaleAmountModeCombo);
            if (SaleValueBasisCombo.Visibility == Visibility.Visible)
                _focusOrder.Add(SaleValueBasisCombo);
            if (StockValueBasisCombo.Visibility == Visibility.Visible)
                _focusOrder.Add(StockValueBasisCombo);
            if (StockValueIncludeGstCheck.Visibility == Visibility.Visible)
                _focusOrder.Add(StockValueIncludeGstCheck);
        }

        if (TopNPanel.Visibility == Visibility.Visible)
            _focusOrder.Add(TopNText);
        if (MonthsAheadPanel.Visibility == Visibility.Visible)
            _focusOrder.Add(MonthsAheadText);
        if (YearComparePanel.Visibility == Visibility.Visible)
        {
            _focusOrder.Add(CurrentYearText);
            _focusOrder.Add(PreviousYearText);
        }
        if (AdverseCashBankOnlyCheck.Visibility == Visibility.Visible)
            _focusOrder.Add(AdverseCashBankOnlyCheck);

        // The columns grid is always the last stop, even while the columns panel is collapsed.
        _focusOrder.Add(ColumnsGrid);
    }

    private void AddFilterPickToFocusOrder(ReportMultiPickField pick)
    {
        if (pick.Visibility == Visibility.Visible)
            _focusOrder.Add(pick);
    }

    private void ConfigureToolbar()
    {
        // The shared toolbar's SAVE, EXPORT, PRINT and VIEW buttons are relabelled as Run (F10),
        // Export Settings, Import Settings and Export All.
        OptionsToolbar.ShowNew = false;
        OptionsToolbar.ShowEdit = false;
        OptionsToolbar.ShowDelete = false;
        OptionsToolbar.ShowRefresh = false;
        OptionsToolbar.ShowSave = true;
        OptionsToolbar.ShowExport = true;
        OptionsToolbar.ShowPrint = true;
        OptionsToolbar.ShowView = true;
        OptionsToolbar.ShowClose = true;
        OptionsToolbar.SetButtonPresentation("SAVE", "Run", "F10");
        OptionsToolbar.SetButtonPresentation("EXPORT", "Export Settings");
        OptionsToolbar.SetButtonPresentation("PRINT", "Import Settings");
        OptionsToolbar.SetButtonPresentation("VIEW", "Export All");
        OptionsToolbar.SetButtonPresentation("CLOSE", "Close", "Esc");
    }

    /// <summary>
    /// Returns true when the key was consumed. Checks run in order: F10 runs, Escape closes, F1
    /// opens a focused picker, and Enter either runs or moves focus.
    /// </summary>
    public bool TryHandleShortcut(KeyEventArgs e)
    {
        if (KeyboardService.IsKey(e, Key.F10))
        {
            Run_Click(this, e);
            return true;
        }
        // Escape is matched on e.Key directly, while F10 and F1 go through KeyboardService.IsKey.
        if (e.Key == Key.Escape)
        {
            Close_Click(this, e);
            return true;
        }
        if (KeyboardService.IsKey(e, Key.F1) && TryOpenFocusedPicker())
            return true;

        if (e.Key == Key.Enter)
        {
            // A multi-line text box keeps Enter for new lines, so the key is left unhandled.
            if (Keyboard.FocusedElement is TextBox textBox && textBox.AcceptsReturn)
                return false;
            // Enter on the button named SaveButton runs the report instead of moving focus.
            if (Keyboard.FocusedElement is Button button && button.Name == "SaveButton")
            {
                Run_Click(this, e);
                return true;
            }

            // Any other Enter moves to the next stop in _focusOrder and is always reported as
            // handled.
            ReportOptionsFieldNavigator.MoveNext(_focusOrder);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Focus usually sits on an element inside a multi-pick field, so the visual tree is searched
    /// upward for the enclosing field before its picker is opened.
    /// </summary>
    private bool TryOpenFocusedPicker()
    {
        if (Keyboard.FocusedElement is not DependencyObject focused)
            return false;

        var pick = FindAncestor<ReportMultiPickField>(focused);
        if (pick is null)
            return false;

        pick.OpenPicker();
        return true;
    }

    /// <summary>
    /// The node itself is tested first, then each visual parent; null is returned once the root is
    /// passed without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        while (node is not null)
        {
            if (node is T typed)
                return typed;
            node = System.Windows.Media.VisualTreeHelper.GetParent(node);
        }

        return null;
    }

    private void ColumnsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
    }

    private void MoveColumnUp_Click(object sender, RoutedEventArgs e) => MoveSelectedColumn(-1);

    private void MoveColumnDown_Click(object sender, RoutedEventArgs e) => MoveSelectedColumn(1);

    /// <summary>
    /// For example, with columns at orders 1, 2 and 3, moving the order-2 column up gives index 1
    /// and target 0, so the two columns swap to orders 1 and 2. Moving the first column up or the
    /// last one down changes nothing.
    /// </summary>
    private void MoveSelectedColumn(int direction)
    {
        if (ColumnsGrid.SelectedItem is not ReportColumnOption column)
            return;
        // Neighbours are found by sorting on DisplayOrder, because the collection's own order is
        // not relied on.
        var ordered = _columns.OrderBy(c => c.DisplayOrder).ToList();
        var index = ordered.IndexOf(column);
        var target = index + direction;
        if (target < 0 || target >= ordered.Count)
            return;
        var other = ordered[target];
        (column.DisplayOrder, other.DisplayOrder) = (other.DisplayOrder, column.DisplayOrder);
        // The collection is refilled in the new order so the grid shows the swap.
        _columns.Clear();
        foreach (var c in ordered.OrderBy(c => c.DisplayOrder))
            _columns.Add(c);
        // Clearing the collection drops the grid's selection, so the moved column is selected
        // again and can be moved repeatedly.
        ColumnsGrid.SelectedItem = column;
    }
}
