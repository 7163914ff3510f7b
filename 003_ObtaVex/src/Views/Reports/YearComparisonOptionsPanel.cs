/*
 * Builds in code a panel of options for comparing financial years, and converts between those
 * controls and a YearComparisonOptions object. The constructor fills each combo with every value
 * of its enum and lists the available years from the database. It then lays out a common section,
 * a trade section and an outstanding section, and loads the defaults of a new
 * YearComparisonOptions. The owner switches sections with SetFinancialMode and SetProfitAvailable,
 * pushes saved settings with ApplyOptions and reads choices back with BuildOptions.
 * PeriodModeChanged tells the owner when to show or hide its date boxes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Reports;

/// <summary>
/// The year comparison part of report options: which financial years to compare, the period
/// (same period, full year or a custom range), the breakdown, and for trade comparisons the rows,
/// measures, profit and new/lost filter; for the outstanding comparison the receivable/payable side.
/// </summary>
public sealed class YearComparisonOptionsPanel : UserControl
{
    /// <summary>
    /// Each year item keeps its FinancialYearId in Tag. ApplyOptions and BuildOptions match on that
    /// id, not on the display text.
    /// </summary>
    private readonly ListBox _years = new() { SelectionMode = SelectionMode.Multiple, MaxHeight = 110, MinWidth = 200 };
    private readonly ComboBox _periodMode = new() { MinWidth = 160 };
    private readonly ComboBox _breakdown = new() { MinWidth = 140 };
    private readonly ComboBox _rowDimension = new() { MinWidth = 140 };
    private readonly ComboBox _measureMode = new() { MinWidth = 140 };
    private readonly ComboBox _activityFilter = new() { MinWidth = 140 };
    private readonly ComboBox _outstandingSide = new() { MinWidth = 140 };
    private readonly CheckBox _includeProfit = new() { Content = "Include profit", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 2, 12, 2) };
    private readonly WrapPanel _tradePanel = new();
    /// <summary>
    /// The trade section starts shown and the outstanding section hidden, until SetFinancialMode
    /// says otherwise.
    /// </summary>
    private readonly WrapPanel _outstandingPanel = new() { Visibility = Visibility.Collapsed };

    /// <summary>Raised when the period mode changes, so the owner can show or hide its date boxes.</summary>
    public event EventHandler? PeriodModeChanged;

    public YearComparisonOptionsPanel()
    {
        // The combos hold the enum values themselves, so ApplyOptions can select by value and
        // BuildOptions can pattern-match SelectedItem back to the enum.
        Bind(_periodMode, Enum.GetValues<ComparisonPeriodMode>());
        Bind(_breakdown, Enum.GetValues<ComparisonBreakdown>());
        Bind(_rowDimension, Enum.GetValues<MonthwiseRowDimension>());
        Bind(_measureMode, Enum.GetValues<MonthwiseMeasureMode>());
        Bind(_activityFilter, Enum.GetValues<ComparisonActivityFilter>());
        Bind(_outstandingSide, Enum.GetValues<ComparisonOutstandingSide>());
        // This fires on every selection change, including the one ApplyOptions causes at the end
        // of construction, when no outside handler can be attached yet.
        _periodMode.SelectionChanged += (_, _) => PeriodModeChanged?.Invoke(this, EventArgs.Empty);

        try
        {
            // Any failure here, from resolving the service to reading the years, leaves the list
            // empty. BuildOptions then returns no year ids.
            var years = App.Services.GetRequiredService<IDatabaseManager>().GetAvailableYears();
            foreach (var year in years)
                _years.Items.Add(new ListBoxItem { Content = year.DisplayName, Tag = year.FinancialYearId });
        }
        catch
        {
            // Without the database no years are listed; the report then compares its defaults.
        }

        // Rows are stacked top to bottom: years, then period and breakdown, then the trade
        // section, then the outstanding section.
        var root = new StackPanel();
        root.Children.Add(Row(Caption("Years"), _years));
        root.Children.Add(Row(Caption("Period"), _periodMode, Caption("Breakdown"), _breakdown));
        _tradePanel.Children.Add(Caption("Rows"));
        _tradePanel.Children.Add(_rowDimension);
        _tradePanel.Children.Add(Caption("Show"));
        _tradePanel.Children.Add(_measureMode);
        _tradePanel.Children.Add(Caption("Parties/items"));
        _tradePanel.Children.Add(_activityFilter);
        _tradePanel.Children.Add(_includeProfit);
        root.Children.Add(_tradePanel);
        _outstandingPanel.Children.Add(Caption("Side"));
        _outstandingPanel.Children.Add(_outstandingSide);
        root.Children.Add(_outstandingPanel);
        Content = root;

        // This must run after the combos are bound, otherwise the selections it sets would find no
        // items to select.
        ApplyOptions(new YearComparisonOptions());
    }

    /// <summary>
    /// With nothing selected, the period reads as SamePeriod. BuildOptions uses this same fallback.
    /// </summary>
    public ComparisonPeriodMode PeriodMode =>
        _periodMode.SelectedItem is ComparisonPeriodMode mode ? mode : ComparisonPeriodMode.SamePeriod;

    /// <summary>Profit can be added only where the comparison carries cost (sales).</summary>
    public void SetProfitAvailable(bool available)
    {
        // Hiding the box also unchecks it, so a later SetProfitAvailable(true) shows it cleared
        // rather than with a stale tick.
        _includeProfit.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!available)
            _includeProfit.IsChecked = false;
    }

    /// <summary>
    /// Financial comparisons (final accounts, account heads, outstanding) have no trade rows or
    /// measures; the outstanding comparison also chooses its side.
    /// </summary>
    public void SetFinancialMode(bool financial, bool outstanding)
    {
        // The two flags act independently: financial hides the trade rows, and outstanding shows
        // the side chooser.
        _tradePanel.Visibility = financial ? Visibility.Collapsed : Visibility.Visible;
        _outstandingPanel.Visibility = outstanding ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ApplyOptions(YearComparisonOptions options)
    {
        // A year is selected only if its id is in FinancialYearIds, and ids with no listed year
        // are dropped. For example, ids 3 and 9 against a list holding only year 3 select just
        // that one.
        foreach (ListBoxItem item in _years.Items)
            item.IsSelected = item.Tag is int id && options.FinancialYearIds.Contains(id);
        _periodMode.SelectedItem = options.PeriodMode;
        _breakdown.SelectedItem = options.Breakdown;
        _rowDimension.SelectedItem = options.RowDimension;
        _measureMode.SelectedItem = options.MeasureMode;
        _activityFilter.SelectedItem = options.ActivityFilter;
        _outstandingSide.SelectedItem = options.OutstandingSide;
        _includeProfit.IsChecked = options.IncludeProfit;
    }

    /// <summary>
    /// Each combo with no selection falls back to its enum default, except measures, which fall
    /// back to AmountOnly. Profit counts only while the box is visible and ticked, so a hidden box
    /// yields false.
    /// </summary>
    public YearComparisonOptions BuildOptions() => new()
    {
        FinancialYearIds = _years.Items.Cast<ListBoxItem>()
            .Where(item => item.IsSelected && item.Tag is int)
            .Select(item => (int)item.Tag)
            .ToList(),
        PeriodMode = PeriodMode,
        Breakdown = _breakdown.SelectedItem is ComparisonBreakdown breakdown ? breakdown : default,
        RowDimension = _rowDimension.SelectedItem is MonthwiseRowDimension row ? row : default,
        MeasureMode = _measureMode.SelectedItem is MonthwiseMeasureMode measure ? measure : MonthwiseMeasureMode.AmountOnly,
        ActivityFilter = _activityFilter.SelectedItem is ComparisonActivityFilter activity ? activity : default,
        OutstandingSide = _outstandingSide.SelectedItem is ComparisonOutstandingSide side ? side : default,
        IncludeProfit = _includeProfit.Visibility == Visibility.Visible && _includeProfit.IsChecked == true
    };

    private static void Bind<T>(ComboBox combo, IEnumerable<T> values) where T : struct, Enum
    {
        // ToList materialises the values once, so the combo shows a fixed list in the order
        // Enum.GetValues returns them.
        combo.ItemsSource = values.ToList();
        combo.Margin = new Thickness(0, 2, 10, 2);
    }

    private static TextBlock Caption(string text) =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 6, 2) };

    /// <summary>
    /// Adds the given controls to a WrapPanel in argument order, so a row flows onto a new line
    /// when the panel is narrow.
    /// </summary>
    private static WrapPanel Row(params UIElement[] children)
    {
        var row = new WrapPanel();
        foreach (var child in children)
            row.Children.Add(child);
        return row;
    }
}
