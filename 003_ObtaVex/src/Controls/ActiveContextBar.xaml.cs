/*
 * Hosts up to three optional list filters beside the active firm and year labels. Each filter
 * stays hidden and inert until its Configure method is called with a storage key and a change
 * handler. The period filter is a child control built at configuration. The challan status and
 * series combos are filled once from their services, and the saved choice is restored. A user's
 * selection is saved under the storage key and then reported to the handler, while one shared
 * suppression flag stops the programmatic selection made during filling from doing either.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Controls;

/// <summary>
/// The bar at the top of list windows: the active firm and financial year, and the list's period,
/// challan status and document series filters. Each filter is saved per list storage key and
/// reports changes through the handler given when it is configured.
/// </summary>
public partial class ActiveContextBar : UserControl
{
    /// <summary>
    /// Null until ConfigurePeriodFilter runs; every period member then falls back to a neutral
    /// result instead.
    /// </summary>
    private TransactionListDateFilterBar? _periodBar;
    private string? _challanKey;
    private EventHandler? _challanChanged;
    private string? _seriesKey;
    private EventHandler? _seriesChanged;
    /// <summary>
    /// Raised while a combo is filled, so the SelectionChanged that setting SelectedItem triggers
    /// neither saves the restored value back nor calls the list's handler.
    /// </summary>
    private bool _suppressEvents;

    public ActiveContextBar()
    {
        InitializeComponent();
    }

    /// <summary>Reloads the firm and financial year labels.</summary>
    public void Refresh()
    {
        var (firm, financialYear) = ActiveContextDisplayHelper.GetDisplayLabels();
        FirmText.Text = firm;
        YearText.Text = financialYear;
        _periodBar?.RefreshDateRange();
    }

    // ---- Period ----

    public void ConfigurePeriodFilter(string listStorageKey, EventHandler onChanged)
    {
        // A second call builds a fresh bar, and the handler is attached to the new bar only.
        _periodBar = new TransactionListDateFilterBar(listStorageKey);
        _periodBar.FilterChanged += onChanged;
        PeriodHost.Content = _periodBar;
        PeriodHost.Visibility = Visibility.Visible;
    }

    public void EnsurePeriodFilterInitialized() => _periodBar?.EnsureInitialized();

    public string? SelectedPresetLabel => _periodBar?.SelectedPresetLabel;

    /// <summary>
    /// With no period filter the whole DateTime range comes back, so callers filtering by it keep
    /// every row.
    /// </summary>
    public (DateTime From, DateTime To) GetDateRange() =>
        _periodBar?.GetDateRange() ?? (DateTime.MinValue, DateTime.MaxValue);

    public void IncludeSavedDateRange(DateTime from, DateTime to) => _periodBar?.IncludeSavedDateRange(from, to);

    // ---- Challan status ----

    public void ConfigureChallanStatusFilter(string listStorageKey, EventHandler onChanged)
    {
        _challanKey = listStorageKey;
        _challanChanged = onChanged;
        ChallanStatusPanel.Visibility = Visibility.Visible;
        EnsureChallanStatusFilterInitialized();
    }

    public void EnsureChallanStatusFilterInitialized()
    {
        // Returns early when the filter was never configured or the combo already has items, so
        // repeated calls fill it only once.
        if (_challanKey == null || ChallanStatusCombo.ItemsSource != null)
            return;

        _suppressEvents = true;
        try
        {
            var items = Enum.GetValues<ChallanListStatusFilter>()
                .Select(f => new FilterItem<ChallanListStatusFilter>(f, ChallanListStatusFilterService.GetLabel(f)))
                .ToList();
            ChallanStatusCombo.ItemsSource = items;
            var saved = ChallanListStatusFilterService.Load(_challanKey);
            // Picks the item whose value equals the saved filter; with no match, the first enum
            // value is selected.
            ChallanStatusCombo.SelectedItem = items.FirstOrDefault(i => i.Value == saved) ?? items[0];
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    /// <summary>
    /// Falls back to All while nothing is selected, for example before the combo is filled.
    /// </summary>
    public ChallanListStatusFilter GetChallanStatusFilter() =>
        ChallanStatusCombo.SelectedItem is FilterItem<ChallanListStatusFilter> item ? item.Value : ChallanListStatusFilter.All;

    public string? SelectedChallanStatusFilterLabel =>
        (ChallanStatusCombo.SelectedItem as FilterItem<ChallanListStatusFilter>)?.Label;

    private void ChallanStatusCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || _challanKey == null)
            return;

        ChallanListStatusFilterService.Save(_challanKey, GetChallanStatusFilter());
        _challanChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- Document series ----

    public void ConfigureSeriesFilter(string listStorageKey, EventHandler onChanged)
    {
        _seriesKey = listStorageKey;
        _seriesChanged = onChanged;
        SeriesPanel.Visibility = Visibility.Visible;
        EnsureSeriesFilterInitialized();
    }

    public void EnsureSeriesFilterInitialized()
    {
        if (_seriesKey == null || SeriesCombo.ItemsSource != null)
            return;

        _suppressEvents = true;
        try
        {
            // Id 0 stands for All and is always the first item, so it is the fallback selection.
            var items = new List<FilterItem<int>> { new(0, "All") };
            try
            {
                // The year context is opened only to read the choices and is disposed when this
                // try block ends.
                using var year = App.Services.GetRequiredService<IDatabaseManager>().GetActiveYearContext();
                var choices = TransactionListSeriesFilter.LoadChoices(_seriesKey, year);
                items.AddRange(choices.Select(s => new FilterItem<int>(s.Id, TransactionListSeriesFilter.LabelFor(s.Id, choices))));
            }
            catch
            {
                // Without the year database only "All" is offered.
            }

            SeriesCombo.ItemsSource = items;
            var saved = TransactionListSeriesFilter.Load(_seriesKey);
            // A saved series id that is missing from the loaded choices selects All, for instance
            // when the year database failed to open and only All was added.
            SeriesCombo.SelectedItem = items.FirstOrDefault(i => i.Value == saved) ?? items[0];
        }
        finally
        {
            _suppressEvents = false;
        }
    }

    public string? SelectedSeriesFilterLabel =>
        _seriesKey == null ? null : (SeriesCombo.SelectedItem as FilterItem<int>)?.Label;

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressEvents || _seriesKey == null || SeriesCombo.SelectedItem is not FilterItem<int> item)
            return;

        TransactionListSeriesFilter.Save(_seriesKey, item.Value);
        _seriesChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed record FilterItem<T>(T Value, string Label);
}
