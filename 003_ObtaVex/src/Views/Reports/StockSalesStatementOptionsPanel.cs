/*
 * Edits the stock and sales statement options in a WPF panel and converts them to and from a
 * StockSalesStatementOptions object. The constructor fills the fixed combos. EnsureInitialized
 * runs once, on Loaded or on the first ApplyOptions call: it caches active main companies and
 * divisions, builds the cycle combo and the per-column config rows, and wires both pickers. The
 * main company picker, cycle combo and division picker are linked: division picker items are
 * filtered by the selected companies and cycle day, a company change prunes the division
 * selection, and choosing a cycle day reselects the matching divisions. ApplyOptions fills the
 * controls with events suppressed, and BuildOptions reads them back. The static
 * ApplyColumnVisibility and ApplyColumnOrder map an options object onto a list of report columns.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports;

/// <summary>Stock &amp; Sales statement filters.</summary>
public partial class StockSalesStatementOptionsPanel : UserControl
{
    /// <summary>
    /// Raised after a user change to the main company, division or cycle selection, once the
    /// dependent state has been updated. It is not raised while ApplyOptions holds _suppressEvents.
    /// </summary>
    public event EventHandler? CompanySelectionChanged;

    /// <summary>
    /// Also serves as the initialization flag: EnsureInitialized returns early once this is
    /// non-null. null! only silences the nullable warning until then.
    /// </summary>
    private ThemeService _themeService = null!;
    /// <summary>
    /// Holds one entry per key from GetColumnConfigDefinitions, filled by BuildColumnConfigUi.
    /// Until initialization it is empty, so ApplyColumnConfigs, ReadColumnConfigs and the row part
    /// of GetFocusOrder do nothing.
    /// </summary>
    private readonly List<ColumnConfigRow> _columnRows = [];
    /// <summary>
    /// Active divisions ordered by name, with MainCompany loaded. This cache is the single source
    /// for division picker items, division names and the reference division used for dates.
    /// </summary>
    private List<CompanyDivision> _allDivisions = [];
    private List<MainCompany> _allMainCompanies = [];
    /// <summary>
    /// Ascending distinct normalized cycle days of active divisions; each becomes one "Day n" item
    /// after "All".
    /// </summary>
    private List<int> _distinctCycleDays = [];
    /// <summary>
    /// While true, the company, division and cycle handlers return at once. This prevents
    /// programmatic filling in ApplyOptions from pruning selections, reselecting divisions or
    /// raising CompanySelectionChanged.
    /// </summary>
    private bool _suppressEvents;

    /// <summary>Enum value with a display label for combo boxes.</summary>
    private sealed class EnumChoice<T> where T : struct, System.Enum
    {
        /// <summary>
        /// The combos using this type bind Label through DisplayMemberPath and Value through
        /// SelectedValuePath. Their SelectedValue can therefore be set and read as the enum value
        /// itself.
        /// </summary>
        public EnumChoice(T value, string label) { Value = value; Label = label; }
        public T Value { get; }
        public string Label { get; }
    }

    private sealed class CycleComboItem
    {
        /// <summary>
        /// A null Day is the "All" item. ToString returns Label because these items go straight
        /// into Items without a DisplayMemberPath.
        /// </summary>
        public CycleComboItem(int? day, string label) { Day = day; Label = label; }
        public int? Day { get; }
        public string Label { get; }
        public override string ToString() => Label;
    }

    public StockSalesStatementOptionsPanel()
    {
        // Combo lists are filled right after the XAML parts exist, so defaults can be selected
        // before any options are applied.
        InitializeComponent();

        // nameof on the closed generic yields just "Label" and "Value", the property names the
        // binding paths need.
        ReceiptModeCombo.DisplayMemberPath = nameof(EnumChoice<StockReceiptDisplayMode>.Label);
        ReceiptModeCombo.SelectedValuePath = nameof(EnumChoice<StockReceiptDisplayMode>.Value);
        ReceiptModeCombo.ItemsSource = new[]
        {
            new EnumChoice<StockReceiptDisplayMode>(StockReceiptDisplayMode.NetPurchase, "Purchase − Return (net)"),
            new EnumChoice<StockReceiptDisplayMode>(StockReceiptDisplayMode.PurchaseAndReturnSeparate, "Purchase + Purchase Return")
        };

        DespatchModeCombo.DisplayMemberPath = nameof(EnumChoice<StockDespatchDisplayMode>.Label);
        DespatchModeCombo.SelectedValuePath = nameof(EnumChoice<StockDespatchDisplayMode>.Value);
        DespatchModeCombo.ItemsSource = new[]
        {
            new EnumChoice<StockDespatchDisplayMode>(StockDespatchDisplayMode.NetSales, "Sales − Return (net)"),
            new EnumChoice<StockDespatchDisplayMode>(StockDespatchDisplayMode.SalesAndReturnSeparate, "Sales + Sale Return")
        };

        // These combos hold bare enum values and are set and read through SelectedItem, unlike the
        // EnumChoice combos, which go through SelectedValue.
        OpeningRateCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();
        ReceivedRateCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();

        DespatchRateCombo.DisplayMemberPath = nameof(EnumChoice<StockSaleValueMode>.Label);
        DespatchRateCombo.SelectedValuePath = nameof(EnumChoice<StockSaleValueMode>.Value);
        // Despatch rate choices and their labels come from StockSaleValueModeLabels.All, not from
        // the enum, so only the listed modes are offered.
        DespatchRateCombo.ItemsSource = StockSaleValueModeLabels.All
            .Select(x => new EnumChoice<StockSaleValueMode>(x.Value, x.Label)).ToList();

        AdjustedRateCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();
        ClosingRateCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();

        // These defaults match the fallbacks BuildOptions uses when a combo has no selection.
        ReceiptModeCombo.SelectedValue = StockReceiptDisplayMode.NetPurchase;
        DespatchModeCombo.SelectedValue = StockDespatchDisplayMode.NetSales;
        DespatchRateCombo.SelectedValue = StockSaleValueMode.PtrLessDisc;

        // Database loading waits until the control is loaded, unless ApplyOptions runs first.
        // EnsureInitialized is idempotent, so both paths may call it.
        Loaded += (_, _) => EnsureInitialized();
    }

    public void ApplyOptions(StockSalesStatementOptions options)
    {
        // Events are suppressed before initialization and filling, so no handler reacts to
        // intermediate selections.
        _suppressEvents = true;
        EnsureInitialized();
        // Normalizes the caller's object in place, before any field is copied into the controls.
        options.NormalizeLegacyFields();

        ShowOpeningCheck.IsChecked = options.ShowOpening;
        ShowReceivedCheck.IsChecked = options.ShowReceived;
        ShowDespatchCheck.IsChecked = options.ShowDespatch;
        ShowAdjustedCheck.IsChecked = options.ShowAdjusted;
        ShowClosingCheck.IsChecked = options.ShowClosing;
        ShowOrderCheck.IsChecked = options.ShowOrderColumn;
        ShowClosingValueCheck.IsChecked = options.ShowClosingValue;
        ShowAmountLinesCheck.IsChecked = options.ShowAmountLines;
        BatchWiseCheck.IsChecked = options.BatchWise;
        OmitZeroClosingCheck.IsChecked = options.OmitZeroClosing;
        OmitNoTransactionCheck.IsChecked = options.OmitNoTransaction;
        DivisionGrandTotalQtyCheck.IsChecked = options.ShowDivisionGrandTotalQty;
        DivisionGrandTotalAmtCheck.IsChecked = options.ShowDivisionGrandTotalAmt;
        ReportGrandTotalQtyCheck.IsChecked = options.ShowReportGrandTotalQty;
        ReportGrandTotalAmtCheck.IsChecked = options.ShowReportGrandTotalAmt;
        ShowBatchMrpCheck.IsChecked = options.ShowBatchMrp;
        ShowBatchPtsCheck.IsChecked = options.ShowBatchPts;
        ShowBatchPtrCheck.IsChecked = options.ShowBatchPtr;
        ShowBatchEprCheck.IsChecked = options.ShowBatchEpr;
        ShowBatchNprCheck.IsChecked = options.ShowBatchNpr;
        IncludePendingChallanCheck.IsChecked = options.IncludePendingChallan;

        // The cycle must be set before divisions are applied, because ApplyDivisionSelection
        // filters by the selected cycle day.
        SetStatementCycleSelection(options.StatementCycleDay);

        ReceiptModeCombo.SelectedValue = options.ReceiptMode;
        DespatchModeCombo.SelectedValue = options.DespatchMode;
        OpeningRateCombo.SelectedItem = options.OpeningValueBasis;
        ReceivedRateCombo.SelectedItem = options.ReceivedValueBasis;
        DespatchRateCombo.SelectedValue = options.DespatchValueMode;
        AdjustedRateCombo.SelectedItem = options.AdjustedValueBasis;
        ClosingRateCombo.SelectedItem = options.ClosingValueBasis;

        // The companies are set before divisions for the same reason. Ids missing from the active
        // company cache still appear, labelled "#id", for example "#7".
        MainCompanyPick.SetSelection(
            options.MainCompanyIds,
            options.MainCompanyIds.Select(id =>
            {
                var c = _allMainCompanies.FirstOrDefault(x => x.Id == id);
                return (id, c?.Name ?? $"#{id}");
            }));

        // Saved division ids that are not visible under the chosen companies and cycle are dropped
        // here.
        ApplyDivisionSelection(options.CompanyDivisionIds);
        ApplyColumnConfigs(options);
        _suppressEvents = false;
        // Runs after suppression ends, so the hint reflects the final company, division and cycle
        // selection.
        UpdateCycleHint();
    }

    public StockSalesStatementOptions BuildOptions()
    {
        // IsChecked == true turns an unchecked or indeterminate (null) box into false.
        // ShowGrandTotal is set when either report grand total box is ticked. An empty combo falls
        // back to Epr (opening), PurchaseRate (received and adjusted), PtrLessDisc (despatch), Npr
        // (closing), NetPurchase or NetSales.
        var opt = new StockSalesStatementOptions
        {
            MainCompanyIds = MainCompanyPick.SelectedIds.ToList(),
            CompanyDivisionIds = DivisionPick.SelectedIds.ToList(),
            ShowOpening = ShowOpeningCheck.IsChecked == true,
            ShowReceived = ShowReceivedCheck.IsChecked == true,
            ShowDespatch = ShowDespatchCheck.IsChecked == true,
            ShowAdjusted = ShowAdjustedCheck.IsChecked == true,
            ShowClosing = ShowClosingCheck.IsChecked == true,
            ShowOrderColumn = ShowOrderCheck.IsChecked == true,
            ShowClosingValue = ShowClosingValueCheck.IsChecked == true,
            ShowAmountLines = ShowAmountLinesCheck.IsChecked == true,
            BatchWise = BatchWiseCheck.IsChecked == true,
            OmitZeroClosing = OmitZeroClosingCheck.IsChecked == true,
            OmitNoTransaction = OmitNoTransactionCheck.IsChecked == true,
            ShowDivisionGrandTotalQty = DivisionGrandTotalQtyCheck.IsChecked == true,
            ShowDivisionGrandTotalAmt = DivisionGrandTotalAmtCheck.IsChecked == true,
            ShowReportGrandTotalQty = ReportGrandTotalQtyCheck.IsChecked == true,
            ShowReportGrandTotalAmt = ReportGrandTotalAmtCheck.IsChecked == true,
            ShowGrandTotal = ReportGrandTotalQtyCheck.IsChecked == true || ReportGrandTotalAmtCheck.IsChecked == true,
            ShowBatchMrp = ShowBatchMrpCheck.IsChecked == true,
            ShowBatchPts = ShowBatchPtsCheck.IsChecked == true,
            ShowBatchPtr = ShowBatchPtrCheck.IsChecked == true,
            ShowBatchEpr = ShowBatchEprCheck.IsChecked == true,
            ShowBatchNpr = ShowBatchNprCheck.IsChecked == true,
            ReceiptMode = ReceiptModeCombo.SelectedValue is StockReceiptDisplayMode rm
                ? rm
                : StockReceiptDisplayMode.NetPurchase,
            DespatchMode = DespatchModeCombo.SelectedValue is StockDespatchDisplayMode dm
                ? dm
                : StockDespatchDisplayMode.NetSales,
            OpeningValueBasis = OpeningRateCombo.SelectedItem is ReportValuationBasis o
                ? o
                : ReportValuationBasis.Epr,
            ReceivedValueBasis = ReceivedRateCombo.SelectedItem is ReportValuationBasis r
                ? r
                : ReportValuationBasis.PurchaseRate,
            DespatchValueMode = DespatchRateCombo.SelectedValue is StockSaleValueMode dv
                ? dv
                : StockSaleValueMode.PtrLessDisc,
            AdjustedValueBasis = AdjustedRateCombo.SelectedItem is ReportValuationBasis a
                ? a
                : ReportValuationBasis.PurchaseRate,
            ClosingValueBasis = ClosingRateCombo.SelectedItem is ReportValuationBasis c
                ? c
                : ReportValuationBasis.Npr,
            StatementCycleDay = GetSelectedStatementCycleDay(),
            IncludePendingChallan = IncludePendingChallanCheck.IsChecked == true,
            // Column configs always read from the dynamic row controls (qty modes combos exist for every column).
            ColumnConfigs = ReadColumnConfigs()
        };

        // Normalizes the freshly built object so legacy fields are consistent with the values read
        // from the controls.
        opt.NormalizeLegacyFields();

        // MainCompanyId is only assigned when exactly one company is selected. With none or
        // several it keeps the value the options type initializes it to.
        if (opt.MainCompanyIds.Count == 1)
            opt.MainCompanyId = opt.MainCompanyIds[0];

        return opt;
    }

    /// <summary>Inclusive report dates from the first checked division&rsquo;s statement cycle (or active division fallback).</summary>
    public (DateTime From, DateTime To)? GetSuggestedDateRange()
    {
        // Returns null if no division can be found, for example when there are no active divisions
        // or the selected division id is not in the cache.
        var ref_ = GetReferenceDivision();
        if (ref_ == null)
            return null;

        // When a cycle day is chosen, the first active division in name order with that day
        // replaces the reference division, even if it belongs to an unselected company. The period
        // then follows the cycle.
        var cycleDay = GetSelectedStatementCycleDay();
        if (cycleDay is { } day)
        {
            var match = _allDivisions.FirstOrDefault(d => StatementCycleService.MatchesCycleDay(d, day));
            if (match != null)
                ref_ = match;
        }

        // The From and To dates are whatever StatementCycleService computes for that division's
        // statement period.
        return StatementCycleService.GetReportStatementPeriod(ref_);
    }

    /// <summary>Persists default (all companies) plus per-company settings when exactly one company is selected.</summary>
    public void SaveCompanySettings()
    {
        // Options are rebuilt from the controls at save time. The default entry is always written,
        // and a per-company entry is written only when exactly one company is selected.
        var opt = BuildOptions();
        StockSalesStatementSettingsService.SaveDefault(opt);
        if (opt.MainCompanyIds.Count == 1)
            StockSalesStatementSettingsService.SaveForCompany(opt.MainCompanyIds[0], opt);
    }

    private void EnsureInitialized()
    {
        // Guard that makes repeated calls from Loaded and ApplyOptions load data only once.
        if (_themeService != null) return;

        _themeService = new ThemeService();
        // The context is disposed when the method ends. The AsNoTracking queries are materialized
        // with ToList, and Include loads MainCompany while the context is still open.
        var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
        using var context = dbManager.GetMasterContext();

        _allMainCompanies = context.MainCompanies.AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.Name)
            .ToList();

        _allDivisions = context.CompanyDivisions.AsNoTracking()
            .Include(d => d.MainCompany)
            .Where(d => d.IsActive)
            .OrderBy(d => d.Name)
            .ToList();

        // Distinct set of "Day X" values currently in use across active divisions —
        // drives the Cycle dropdown's item list.
        _distinctCycleDays = _allDivisions
            .Select(d => StatementCycleService.NormalizeCycleDay(d.Cycle))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Filled before the pickers are configured, so LoadDivisionPickerItems sees "All" (index
        // 0) as the starting selection.
        PopulateStatementCycleCombo();

        // The item factory returns the cached active companies, so opening the picker does not
        // query the database again.
        MainCompanyPick.Configure(
            "Main Co.",
            "Select Main Company",
            MasterSelectionService.GetMainCompanyColumns(),
            _themeService,
            () => _allMainCompanies.Cast<object>().ToList(),
            "StockSalesMainCompany");

        // LoadDivisionPickerItems is passed as the factory, so each load reflects the current
        // company and cycle selection.
        DivisionPick.Configure(
            "Division",
            "Select Company / Division",
            MasterSelectionService.GetCompanyDivisionColumns(),
            _themeService,
            LoadDivisionPickerItems,
            "StockSalesDivision");

        // Handlers are attached only after both pickers are configured.
        MainCompanyPick.SelectionChanged += MainCompanyPick_SelectionChanged;
        DivisionPick.SelectionChanged += (_, _) =>
        {
            if (_suppressEvents) return;
            UpdateCycleHint();
            CompanySelectionChanged?.Invoke(this, EventArgs.Empty);
        };

        BuildColumnConfigUi();
    }

    private void MainCompanyPick_SelectionChanged(object? sender, EventArgs e)
    {
        if (_suppressEvents) return;
        // Divisions that no longer fall under the new company set are removed before the hint and
        // the outward event see the selection.
        PruneDivisionSelectionToVisible();
        UpdateCycleHint();
        CompanySelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private List<object> LoadDivisionPickerItems()
    {
        // An empty company selection means no company filter, and a null cycle day means no cycle
        // filter. Example: companies {2} and Day 5 return only active divisions of company 2 whose
        // cycle matches day 5. Neither selected returns all cached divisions.
        var mainIds = MainCompanyPick.SelectedIds.ToHashSet();
        var cycleDay = GetSelectedStatementCycleDay();

        IEnumerable<CompanyDivision> query = _allDivisions;
        if (mainIds.Count > 0)
            query = query.Where(d => mainIds.Contains(d.MainCompanyId));
        if (cycleDay is { } day)
            query = query.Where(d => StatementCycleService.MatchesCycleDay(d, day));

        return query.Cast<object>().ToList();
    }

    private void PopulateStatementCycleCombo()
    {
        // Rebuilds the items as "All" (Day null) followed by ascending "Day n" items, then selects
        // "All".
        StatementCycleCombo.Items.Clear();
        StatementCycleCombo.Items.Add(new CycleComboItem(null, "All"));
        foreach (var day in _distinctCycleDays)
            StatementCycleCombo.Items.Add(new CycleComboItem(day, $"Day {day}"));
        StatementCycleCombo.SelectedIndex = 0;
    }

    private void SetStatementCycleSelection(int? cycleDay)
    {
        // Matches by Day, so a null cycleDay selects "All". A saved day that no active division
        // uses falls back to "All".
        foreach (CycleComboItem item in StatementCycleCombo.Items)
        {
            if (item.Day == cycleDay)
            {
                StatementCycleCombo.SelectedItem = item;
                return;
            }
        }

        StatementCycleCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns null both for "All" and when nothing is selected.
    /// </summary>
    private int? GetSelectedStatementCycleDay() =>
        (StatementCycleCombo.SelectedItem as CycleComboItem)?.Day;

    private void StatementCycleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignored while ApplyOptions is filling the controls, because ApplyOptions sets the
        // division selection itself.
        if (_suppressEvents) return;
        ApplyCycleDivisionSelection();
        UpdateCycleHint();
        CompanySelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyCycleDivisionSelection()
    {
        // Choosing "All" leaves the current division selection untouched. Choosing a day replaces
        // it with every visible division for that day under the selected companies.
        if (GetSelectedStatementCycleDay() == null)
            return;

        var divIds = LoadDivisionPickerItems().Cast<CompanyDivision>().Select(d => d.Id).ToList();
        ApplyDivisionSelection(divIds);
    }

    private void ApplyDivisionSelection(IReadOnlyList<int> divisionIds)
    {
        // Keeps only ids the picker can show under the current filters, preserving the input
        // order. Example: ids [3, 9] with only 3 visible leave [3] selected. Names come from the
        // cache, or "#id" when missing.
        var visibleIds = LoadDivisionPickerItems().Cast<CompanyDivision>().Select(d => d.Id).ToHashSet();
        var valid = divisionIds.Where(visibleIds.Contains).ToList();
        DivisionPick.SetSelection(
            valid,
            valid.Select(id =>
            {
                var d = _allDivisions.FirstOrDefault(x => x.Id == id);
                return (id, d?.Name ?? $"#{id}");
            }));
    }

    private void PruneDivisionSelectionToVisible()
    {
        // Reduces the current division selection to ids still visible under the current company
        // and cycle filters.
        var visibleIds = LoadDivisionPickerItems().Cast<CompanyDivision>().Select(d => d.Id).ToHashSet();
        var prunedIds = DivisionPick.SelectedIds.Where(visibleIds.Contains).ToList();
        ApplyDivisionSelection(prunedIds);
    }

    // ---------------------------------------------------------------------
    // Qty Mode + Free @ Rate column config rows.
    // Built dynamically from a fixed list of 10 statement column keys; saved
    // configs port across even if a column is hidden by a check toggle above.
    // ---------------------------------------------------------------------

    private sealed class ColumnConfigRow
    {
        public string Key { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        public ComboBox QtyModeCombo { get; init; } = null!;
        public ComboBox FreeRateCombo { get; init; } = null!;
    }

    private void BuildColumnConfigUi()
    {
        // Both the panel and _columnRows are cleared, so a rebuild does not duplicate rows or
        // leave stale combos referenced.
        ColumnConfigPanel.Children.Clear();
        _columnRows.Clear();

        // The header uses the same three widths (100, 150, 130) as each row, so the captions line
        // up with the combos.
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        headerGrid.Children.Add(MakeHeader("Column", 0));
        headerGrid.Children.Add(MakeHeader("Qty show", 1));
        headerGrid.Children.Add(MakeHeader("Free @ rate", 2));
        ColumnConfigPanel.Children.Add(headerGrid);

        foreach (var (key, label) in GetColumnConfigDefinitions())
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

            var nameLabel = new TextBlock
            {
                Text = label,
                FontSize = 11,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            Grid.SetColumn(nameLabel, 0);
            grid.Children.Add(nameLabel);

            // Each row starts at QtyPlusFree and PurchaseRate, the same fallbacks
            // ReadColumnConfigs uses for an empty combo.
            var qtyCombo = new ComboBox { Height = 24, FontSize = 11 };
            qtyCombo.ItemsSource = Enum.GetValues<StockQtyDisplayMode>();
            qtyCombo.SelectedItem = StockQtyDisplayMode.QtyPlusFree;
            Grid.SetColumn(qtyCombo, 1);
            grid.Children.Add(qtyCombo);

            var freeCombo = new ComboBox { Height = 24, FontSize = 11 };
            freeCombo.ItemsSource = Enum.GetValues<ReportValuationBasis>();
            freeCombo.SelectedItem = ReportValuationBasis.PurchaseRate;
            Grid.SetColumn(freeCombo, 2);
            grid.Children.Add(freeCombo);

            ColumnConfigPanel.Children.Add(grid);
            // The row keeps references to its combos, so values are later read and written
            // directly rather than searched for in the visual tree.
            _columnRows.Add(new ColumnConfigRow { Key = key, Label = label, QtyModeCombo = qtyCombo, FreeRateCombo = freeCombo });
        }
    }

    private static TextBlock MakeHeader(string text, int column)
    {
        // Small grey semi-bold caption placed in the given grid column.
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 9,
            FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.Gray
        };
        Grid.SetColumn(tb, column);
        return tb;
    }

    private static IEnumerable<(string Key, string Label)> GetColumnConfigDefinitions()
    {
        // Keys are lookup keys for the column configs and for IsQtyAndFree in
        // ApplyColumnVisibility, so they must stay in step. The second value is only the visible
        // label.
        yield return ("Opening", "Opening");
        yield return ("Purchase", "Purchase");
        yield return ("PurchaseReturn", "Pur Return (DN)");
        yield return ("Received", "Pur net");
        yield return ("Sales", "Sales");
        yield return ("SalesReturn", "Sale Return (CN)");
        yield return ("Despatch", "Sale net");
        yield return ("Adjusted", "Adjusted");
        yield return ("Closing", "Closing");
        yield return ("Order", "Order");
    }

    private void ApplyColumnConfigs(StockSalesStatementOptions options)
    {
        foreach (var row in _columnRows)
        {
            // Each row takes its QtyMode and FreeAmountBasis from the options' config for that
            // key.
            var cfg = options.GetColumnConfig(row.Key);
            row.QtyModeCombo.SelectedItem = cfg.QtyMode;
            row.FreeRateCombo.SelectedItem = cfg.FreeAmountBasis;
        }
    }

    private Dictionary<string, StockStatementColumnConfig> ReadColumnConfigs()
    {
        // Starts from the default dictionary, so keys without a row keep their default entries.
        // Each row then overwrites its own key.
        var result = StockSalesStatementOptions.CreateDefaultColumnConfigs();
        foreach (var row in _columnRows)
        {
            result[row.Key] = new StockStatementColumnConfig
            {
                QtyMode = row.QtyModeCombo.SelectedItem is StockQtyDisplayMode q ? q : StockQtyDisplayMode.QtyPlusFree,
                FreeAmountBasis = row.FreeRateCombo.SelectedItem is ReportValuationBasis f ? f : ReportValuationBasis.PurchaseRate
            };
        }
        return result;
    }

    private void UpdateCycleHint()
    {
        var ref_ = GetReferenceDivision();
        var cycleDay = GetSelectedStatementCycleDay();
        // Without a reference division but with a cycle day, the first division matching that day
        // is used for the hint.
        if (ref_ == null && cycleDay is { } day)
            ref_ = _allDivisions.FirstOrDefault(d => StatementCycleService.MatchesCycleDay(d, day));

        if (ref_ == null)
        {
            // No matching division leaves an instruction in the hint rather than dates.
            CycleHintText.Text = cycleDay is { } d
                ? $"Cycle day {d}: select or auto-load matching divisions. Dates use full statement period."
                : "Select a division (or statement cycle) to apply period dates.";
            return;
        }

        // Example hint: the period description, then "Report dates: 01-Jan-2024 to 31-Jan-2024",
        // using the dd-MMM-yyyy format.
        var (from, to) = StatementCycleService.GetReportStatementPeriod(ref_);
        CycleHintText.Text =
            $"{StatementCycleService.DescribePeriod(ref_)} · Report dates: {from:dd-MMM-yyyy} to {to:dd-MMM-yyyy}";
    }

    /// <summary>First checked division, else first division under the first checked company.</summary>
    private CompanyDivision? GetReferenceDivision()
    {
        // FirstOrDefault on an empty selection yields 0, which the > 0 check treats as no division
        // selected.
        var divId = DivisionPick.SelectedIds.FirstOrDefault();
        if (divId > 0)
            return _allDivisions.FirstOrDefault(d => d.Id == divId);

        var mainId = MainCompanyPick.SelectedIds.FirstOrDefault();
        // With no company selected, the first cached division (in name order) is the reference.
        if (mainId <= 0)
            return _allDivisions.FirstOrDefault();

        return _allDivisions.FirstOrDefault(d => d.MainCompanyId == mainId);
    }

    /// <summary>Applies statement-type and column toggles to literal report columns.</summary>
    public static void ApplyColumnVisibility(IList<ReportColumnOption> columns, StockSalesStatementOptions stmt)
    {
        // Normalizes the passed options in place before reading the modes.
        stmt.NormalizeLegacyFields();
        // Net and separate layouts exclude each other: the net Received and Despatch columns show
        // only when the matching separate mode is off, and the Purchase and Sales pairs only when
        // it is on.
        var separateReceipt = stmt.ReceiptMode == StockReceiptDisplayMode.PurchaseAndReturnSeparate;
        var separateDespatch = stmt.DespatchMode == StockDespatchDisplayMode.SalesAndReturnSeparate;

        foreach (var col in columns)
        {
            // Amount columns for opening, received, despatch, adjusted and order are always
            // hidden. Only ClosingAmount and DisplayRate can show, and only when both
            // ShowClosingValue and ShowClosing are set. Batch columns need BatchWise, and paths
            // not listed keep their current visibility.
            col.IsVisible = col.BindingPath switch
            {
                nameof(StockStatementReportRow.BatchNo) or nameof(StockStatementReportRow.ExpiryDate) => stmt.BatchWise,
                nameof(StockStatementReportRow.BatchMrp) => stmt.BatchWise && stmt.ShowBatchMrp,
                nameof(StockStatementReportRow.BatchPts) => stmt.BatchWise && stmt.ShowBatchPts,
                nameof(StockStatementReportRow.BatchPtr) => stmt.BatchWise && stmt.ShowBatchPtr,
                nameof(StockStatementReportRow.BatchEpr) => stmt.BatchWise && stmt.ShowBatchEpr,
                nameof(StockStatementReportRow.BatchNpr) => stmt.BatchWise && stmt.ShowBatchNpr,

                nameof(StockStatementReportRow.OpeningQty) => stmt.ShowOpening,
                nameof(StockStatementReportRow.OpeningAmount) => false,
                nameof(StockStatementReportRow.OpeningFreeQty) => stmt.ShowOpening && IsQtyAndFree("Opening"),

                nameof(StockStatementReportRow.ReceivedQty) => stmt.ShowReceived && !separateReceipt,
                nameof(StockStatementReportRow.ReceivedAmount) => false,
                nameof(StockStatementReportRow.ReceivedFreeQty) =>
                    stmt.ShowReceived && !separateReceipt &&
                    (IsQtyAndFree("Received") || IsQtyAndFree("Purchase")),

                nameof(StockStatementReportRow.PurchaseQty) => stmt.ShowReceived && separateReceipt,
                nameof(StockStatementReportRow.PurchaseFreeQty) => stmt.ShowReceived && separateReceipt && IsQtyAndFree("Purchase"),
                nameof(StockStatementReportRow.PurchaseReturnQty) => stmt.ShowReceived && separateReceipt,
                nameof(StockStatementReportRow.PurchaseReturnFreeQty) => stmt.ShowReceived && separateReceipt && IsQtyAndFree("PurchaseReturn"),

                nameof(StockStatementReportRow.DespatchQty) => stmt.ShowDespatch && !separateDespatch,
                nameof(StockStatementReportRow.DespatchAmount) => false,
                nameof(StockStatementReportRow.DespatchFreeQty) =>
                    stmt.ShowDespatch && !separateDespatch &&
                    (IsQtyAndFree("Despatch") || IsQtyAndFree("Sales")),

                nameof(StockStatementReportRow.SalesQty) => stmt.ShowDespatch && separateDespatch,
                nameof(StockStatementReportRow.SalesFreeQty) => stmt.ShowDespatch && separateDespatch && IsQtyAndFree("Sales"),
                nameof(StockStatementReportRow.SalesReturnQty) => stmt.ShowDespatch && separateDespatch,
                nameof(StockStatementReportRow.SalesReturnFreeQty) => stmt.ShowDespatch && separateDespatch && IsQtyAndFree("SalesReturn"),

                nameof(StockStatementReportRow.AdjustedQty) => stmt.ShowAdjusted,
                nameof(StockStatementReportRow.AdjustedFreeQty) => stmt.ShowAdjusted && IsQtyAndFree("Adjusted"),
                nameof(StockStatementReportRow.AdjustedAmount) => false,

                nameof(StockStatementReportRow.ClosingQty) => stmt.ShowClosing,
                nameof(StockStatementReportRow.ClosingFreeQty) => stmt.ShowClosing && IsQtyAndFree("Closing"),
                nameof(StockStatementReportRow.ClosingAmount) or nameof(StockStatementReportRow.DisplayRate) =>
                    stmt.ShowClosingValue && stmt.ShowClosing,

                nameof(StockStatementReportRow.OrderQty) => stmt.ShowOrderColumn,
                nameof(StockStatementReportRow.OrderAmount) => false,

                _ => col.IsVisible
            };

            continue;

            // A free quantity column shows only when its key's QtyMode is QtyAndFreeSeparate. The
            // net Received and Despatch free columns also show when the Purchase or Sales config
            // is separate.
            bool IsQtyAndFree(string key) =>
                stmt.GetColumnConfig(key).QtyMode == StockQtyDisplayMode.QtyAndFreeSeparate;
        }
    }

    // Unique display order per statement column path.
    private static readonly string[] StatementColumnOrder = new[]
    {
        // Grouping + title
        nameof(StockStatementReportRow.CompanyName),
        nameof(StockStatementReportRow.CompanyDivisionName),
        nameof(StockStatementReportRow.StatementLineType),
        // Product + batch identification
        nameof(StockStatementReportRow.ProductCode),
        nameof(StockStatementReportRow.ProductName),
        nameof(StockStatementReportRow.Pack),
        nameof(StockStatementReportRow.BatchNo),
        nameof(StockStatementReportRow.ExpiryDate),
        nameof(StockStatementReportRow.BatchMrp),
        nameof(StockStatementReportRow.BatchPts),
        nameof(StockStatementReportRow.BatchPtr),
        nameof(StockStatementReportRow.BatchEpr),
        nameof(StockStatementReportRow.BatchNpr),
        // Opening
        nameof(StockStatementReportRow.OpeningQty),
        nameof(StockStatementReportRow.OpeningFreeQty),
        nameof(StockStatementReportRow.OpeningAmount),
        // Purchase + Pur Return (when "Separate Pur + Pur Return" mode is on)
        nameof(StockStatementReportRow.PurchaseQty),
        nameof(StockStatementReportRow.PurchaseFreeQty),
        nameof(StockStatementReportRow.PurchaseReturnQty),
        nameof(StockStatementReportRow.PurchaseReturnFreeQty),
        // Pur net (combined when "Net Purchase" mode is on)
        nameof(StockStatementReportRow.ReceivedQty),
        nameof(StockStatementReportRow.ReceivedFreeQty),
        nameof(StockStatementReportRow.ReceivedAmount),
        // Sales + Sale Return (when "Separate Sales + Sale Return" mode is on)
        nameof(StockStatementReportRow.SalesQty),
        nameof(StockStatementReportRow.SalesFreeQty),
        nameof(StockStatementReportRow.SalesReturnQty),
        nameof(StockStatementReportRow.SalesReturnFreeQty),
        // Sale net (combined when "Net Sales" mode is on)
        nameof(StockStatementReportRow.DespatchQty),
        nameof(StockStatementReportRow.DespatchFreeQty),
        nameof(StockStatementReportRow.DespatchAmount),
        // Adjusted
        nameof(StockStatementReportRow.AdjustedQty),
        nameof(StockStatementReportRow.AdjustedFreeQty),
        nameof(StockStatementReportRow.AdjustedAmount),
        // Closing + its paired Display Rate
        nameof(StockStatementReportRow.ClosingQty),
        nameof(StockStatementReportRow.ClosingFreeQty),
        nameof(StockStatementReportRow.DisplayRate),
        nameof(StockStatementReportRow.ClosingAmount),
        // Order
        nameof(StockStatementReportRow.OrderQty),
        nameof(StockStatementReportRow.OrderAmount)
    };

    /// <summary>Assign a unique <see cref="ReportColumnOption.DisplayOrder"/> per column based on <see cref="StatementColumnOrder"/>; unknown columns kept at the trailing end.</summary>
    public static void ApplyColumnOrder(IList<ReportColumnOption> columns)
    {
        // Case-insensitive lookup from binding path to position. ToDictionary throws on a
        // duplicate path, so the array entries must stay unique.
        var indexByPath = StatementColumnOrder
            .Select((path, index) => (path, index))
            .ToDictionary(x => x.path, x => x.index, StringComparer.OrdinalIgnoreCase);

        // Park unknown columns at the very end in their original order so they don't clash with the
        // explicit indices above and don't jump to the front.
        var trailing = StatementColumnOrder.Length;
        // The array has 39 entries, indices 0 to 38. Unknown columns therefore get 39, 40 and so
        // on, in the order they appear in the list.
        foreach (var col in columns)
        {
            // Example: columns [ProductName, Foo, ClosingQty, Bar] get 4, 39, 33, 40.
            col.DisplayOrder = indexByPath.TryGetValue(col.BindingPath, out var idx) ? idx : trailing++;
        }
    }

    /// <summary>Controls in tab order (left-to-right, top-to-bottom for user traversal).</summary>
    public IEnumerable<UIElement> GetFocusOrder()
    {
        // Cycle filter
        yield return StatementCycleCombo;
        yield return IncludePendingChallanCheck;

        // Company + division pickers
        yield return MainCompanyPick;
        yield return DivisionPick;

        // Statement-type checkboxes
        yield return ShowOpeningCheck;
        yield return ShowReceivedCheck;
        yield return ShowDespatchCheck;
        yield return ShowAdjustedCheck;
        yield return ShowClosingCheck;
        yield return ShowOrderCheck;

        // Value display toggles
        yield return ShowClosingValueCheck;
        yield return ShowAmountLinesCheck;
        yield return BatchWiseCheck;
        yield return OmitZeroClosingCheck;
        yield return OmitNoTransactionCheck;

        // Grand-total toggles
        yield return DivisionGrandTotalQtyCheck;
        yield return DivisionGrandTotalAmtCheck;
        yield return ReportGrandTotalQtyCheck;
        yield return ReportGrandTotalAmtCheck;

        // Receipt / despatch modes
        yield return ReceiptModeCombo;
        yield return DespatchModeCombo;

        // Qty / Free / Rate config rows (dynamically built)
        foreach (var row in _columnRows)
        {
            // Config rows are yielded as qty-then-free pairs in row order. Because the iterator is
            // lazy, rows built after the call starts are seen, and before initialization none are
            // yielded.
            yield return row.QtyModeCombo;
            yield return row.FreeRateCombo;
        }

        // Statement rate combos
        yield return OpeningRateCombo;
        yield return ReceivedRateCombo;
        yield return DespatchRateCombo;
        yield return AdjustedRateCombo;
        yield return ClosingRateCombo;

        // Batch detail checkboxes
        yield return ShowBatchMrpCheck;
        // Batch detail boxes come last, in the same MRP, PTS, PTR, EPR, NPR order that
        // ApplyOptions and BuildOptions use.
        yield return ShowBatchPtsCheck;
        yield return ShowBatchPtrCheck;
        yield return ShowBatchEprCheck;
        yield return ShowBatchNprCheck;
    }
}
