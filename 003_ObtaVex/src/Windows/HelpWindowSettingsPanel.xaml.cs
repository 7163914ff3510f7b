using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

/// <summary>
/// Reusable user control for configuring column and filter settings
/// </summary>
public partial class HelpWindowSettingsPanel : UserControl
{
    private ObservableCollection<DataGridColumnConfig> _columnConfigs;
    private ObservableCollection<FilterItem> _filterItems;
private List<ColumnDefinition> _originalColumnDefs = new();
    private List<DataGridColumnConfig> _originalConfigs = new();
    /// <summary>
    /// These defaults stand until LoadSettings runs; Apply falls back to this search field when the
    /// combo has no selection.
    /// </summary>
    private string _originalDefaultSearchField = "Name";
    private bool _originalShowTotals = true;
    private string? _originalSortField;
    private bool _originalSortAscending = true;

    /// <summary>
    /// Raised when user clicks Apply button
    /// </summary>
    public event EventHandler<HelpWindowSettingsAppliedEventArgs>? SettingsApplied;

    /// <summary>
    /// Gets the current column configurations
    /// </summary>
    public ObservableCollection<DataGridColumnConfig> ColumnConfigs => _columnConfigs;

    /// <summary>
    /// Initializes a new instance of the HelpWindowSettingsPanel
    /// </summary>
    public HelpWindowSettingsPanel()
    {
        InitializeComponent();
        
        _columnConfigs = new ObservableCollection<DataGridColumnConfig>();
        _filterItems = new ObservableCollection<FilterItem>();
        
        FiltersItemsControl.ItemsSource = _filterItems;
        // The panel is its own DataContext; grid and filter rows bind to their own items through
        // ItemsSource.
        DataContext = this;

        // Apply app-wide grid theming after visual tree is built
        Loaded += (_, _) => { ReportGridTheme.Apply(ColumnsDataGrid); };
    }

    /// <summary>
    /// Loads settings from column configurations, column definitions, and existing filters
    /// </summary>
    /// <param name="columnConfigs">Saved column configurations</param>
    /// <param name="defaultSearchField">Current default search field</param>
    /// <param name="columnDefinitions">Full column definitions (property name, display name, type)</param>
    /// <param name="filters">Current filter values</param>
    /// <param name="showTotals">Whether to show totals row</param>
    /// <param name="defaultSortField">Current default sort field</param>
    /// <param name="defaultSortAscending">Whether default sort is ascending</param>
    public void LoadSettings(
        List<DataGridColumnConfig> columnConfigs,
        string defaultSearchField,
        List<ColumnDefinition> columnDefinitions,
        Dictionary<string, string>? filters = null,
        bool showTotals = true,
        string? defaultSortField = null,
        bool defaultSortAscending = true)
    {
        // Store original column definitions for Reset
        _originalColumnDefs = columnDefinitions.ToList();
        
        // Store original settings for reset
        _originalDefaultSearchField = defaultSearchField;
        _originalShowTotals = showTotals;
        _originalSortField = defaultSortField;
        _originalSortAscending = defaultSortAscending;

        _columnConfigs.Clear();
        _originalConfigs.Clear();

        // Load saved column configurations in display order
        foreach (var config in columnConfigs.OrderBy(c => c.DisplayOrder).ToList())
        {
            // The grid edits this copy, never the caller's object, so edits that end in Cancel
            // leave the caller's list unchanged.
            var displayConfig = new DataGridColumnConfig
            {
                PropertyName = config.PropertyName,
                Header = config.Header,
                PropertyType = config.PropertyType,
                DisplayMemberPath = config.DisplayMemberPath,
                Width = config.Width,
                WidthUnit = config.WidthUnit,
                DisplayOrder = config.DisplayOrder,
                IsVisible = config.IsVisible,
                IsFilterable = config.IsFilterable,
                IsReadOnly = config.IsReadOnly,
                ShowTotal = ResolveShowTotal(config)
            };
            
            _columnConfigs.Add(displayConfig);
            
            // Store original
            _originalConfigs.Add(new DataGridColumnConfig
            {
                PropertyName = config.PropertyName,
                Header = config.Header,
                PropertyType = config.PropertyType,
                DisplayMemberPath = config.DisplayMemberPath,
                Width = config.Width,
                WidthUnit = config.WidthUnit,
                DisplayOrder = config.DisplayOrder,
                IsVisible = config.IsVisible,
                IsFilterable = config.IsFilterable,
                IsReadOnly = config.IsReadOnly,
                ShowTotal = ResolveShowTotal(config)
            });
        }
        
        // Ensure display orders are sequential
        UpdateDisplayOrders();
        
        // The grid is bound only here, after the list is filled and renumbered, and it stays bound
        // to this same collection. Reset refills it in place, so no rebind is needed.
        ColumnsDataGrid.ItemsSource = _columnConfigs;

        // Load filters
        _filterItems.Clear();
        // A missing dictionary becomes an empty one, so every filter box starts blank. A caller's
        // dictionary keeps its own key comparer, so key case matches only as that comparer allows.
        var filterDict = filters ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        
        // A column gets a filter row if it is filterable or visible. Hidden columns that are not
        // filterable get none, so Apply can never send a filter for them.
        foreach (var config in _columnConfigs.Where(c => c.IsFilterable || c.IsVisible))
        {
            _filterItems.Add(new FilterItem
            {
                PropertyName = config.PropertyName,
                Header = config.Header,
                FilterValue = filterDict.TryGetValue(config.PropertyName, out var val) ? val : string.Empty
            });
        }

        // Populate default search field combo — all columns (not just VisibleColumns)
        DefaultSearchFieldCombo.ItemsSource = columnDefinitions
            .OrderByDescending(cd => cd.IsVisible)
            .ThenBy(cd => cd.DisplayOrder)
            .Select(cd => new { Display = cd.IsVisible ? cd.Header : cd.Header + " (hidden)", Value = cd.PropertyName })
            .Prepend(new { Display = "All Columns", Value = string.Empty })
            .ToList();
        // Both combos list visible columns first, then hidden ones, each group in DisplayOrder,
        // after an entry whose value is the empty string. A field name matching no item leaves the
        // combo with no selection.
        DefaultSearchFieldCombo.SelectedValue = defaultSearchField;

        // Populate default sort field combo — all columns
        DefaultSortFieldCombo.ItemsSource = columnDefinitions
            .OrderByDescending(cd => cd.IsVisible)
            .ThenBy(cd => cd.DisplayOrder)
            .Select(cd => new { Display = cd.IsVisible ? cd.Header : cd.Header + " (hidden)", Value = cd.PropertyName })
            .Prepend(new { Display = "(Default order)", Value = string.Empty })
            .ToList();
        // A null sort field selects the "(Default order)" entry, whose value is the empty string;
        // Apply maps that back to null.
        DefaultSortFieldCombo.SelectedValue = defaultSortField ?? string.Empty;
        DefaultSortAscendingCheckBox.IsChecked = defaultSortAscending;
    }

    #region Event Handlers

    private void ClearFilter_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the row's PropertyName; matching is ordinal and case-sensitive, and the first
        // match is cleared.
        if (sender is Button button && button.Tag is string propertyName)
        {
            var filterItem = _filterItems.FirstOrDefault(f => f.PropertyName == propertyName);
            if (filterItem != null)
            {
                filterItem.FilterValue = string.Empty;
            }
        }
    }

    private void ColumnsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateMoveButtonStates();
    }

    /// <summary>
    /// Left empty on purpose: the move handlers check their own bounds, so no button state is
    /// tracked.
    /// </summary>
    private void UpdateMoveButtonStates()
    {
        // Move buttons are always enabled - the move methods check bounds
        // and do nothing if at the beginning or end
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the row's own config object, bound in the cell template, so IndexOf finds it
        // by reference.
        if (sender is Button button && button.Tag is DataGridColumnConfig config)
        {
            var index = _columnConfigs.IndexOf(config);
            // The first row cannot move up; -1 (item not in the list) is excluded too.
            if (index > 0)
            {
                _columnConfigs.Move(index, index - 1);
                UpdateDisplayOrders();
            }
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is DataGridColumnConfig config)
        {
            var index = _columnConfigs.IndexOf(config);
            // The last row cannot move down; index >= 0 rules out an item no longer in the list.
            if (index >= 0 && index < _columnConfigs.Count - 1)
            {
                _columnConfigs.Move(index, index + 1);
                UpdateDisplayOrders();
            }
        }
    }

    /// <summary>
    /// Renumbers DisplayOrder to 0..Count-1 from list position. Loaded orders such as 3, 7, 10
    /// become 0, 1, 2, and after a move the numbers again match grid order.
    /// </summary>
    private void UpdateDisplayOrders()
    {
        for (int i = 0; i < _columnConfigs.Count; i++)
        {
            _columnConfigs[i].DisplayOrder = i;
        }
    }

    /// <summary>
    /// Updated orders, filter values and combo choices are read at click time and sent in one
    /// event.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Update display orders first
        UpdateDisplayOrders();

        // Build column configs
        var configs = _columnConfigs.ToList();

        // Build filters dictionary (populated for all columns via FilterItems)
        var filters = _filterItems
            .Where(f => !string.IsNullOrWhiteSpace(f.FilterValue))
            .ToDictionary(f => f.PropertyName, f => f.FilterValue, StringComparer.OrdinalIgnoreCase);

        // Build default search field
        var defaultSearchField = DefaultSearchFieldCombo.SelectedValue?.ToString() ?? _originalDefaultSearchField;

        // Fire the event
        SettingsApplied?.Invoke(this, new HelpWindowSettingsAppliedEventArgs
        {
            ColumnConfigs = configs,
            DefaultSearchField = defaultSearchField,
            Filters = filters,
            ShowTotals = _originalShowTotals,
            DefaultSortField = string.IsNullOrWhiteSpace(DefaultSortFieldCombo.SelectedValue?.ToString()) ? null : DefaultSortFieldCombo.SelectedValue.ToString(),
            DefaultSortAscending = DefaultSortAscendingCheckBox.IsChecked ?? true
        });

        // Close the dialog if we're in a dialog context
        var window = Window.GetWindow(this);
        // Setting DialogResult closes a window shown with ShowDialog, and only after
        // SettingsApplied handlers have run. The null check skips windows that already have a
        // result; on a window not shown as a dialog the assignment throws
        // InvalidOperationException.
        if (window != null && window.DialogResult == null)
        {
            window.DialogResult = true;
        }
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Restore original column configs
        _columnConfigs.Clear();
        // _originalConfigs was stored in DisplayOrder order, so sorting again is harmless; fresh
        // copies keep _originalConfigs untouched by later edits.
        foreach (var config in _originalConfigs.OrderBy(c => c.DisplayOrder))
        {
            _columnConfigs.Add(new DataGridColumnConfig
            {
                PropertyName = config.PropertyName,
                Header = config.Header,
                PropertyType = config.PropertyType,
                DisplayMemberPath = config.DisplayMemberPath,
                Width = config.Width,
                WidthUnit = config.WidthUnit,
                DisplayOrder = config.DisplayOrder,
                IsVisible = config.IsVisible,
                IsFilterable = config.IsFilterable,
                IsReadOnly = config.IsReadOnly,
                ShowTotal = config.ShowTotal
            });
        }
        
        UpdateDisplayOrders();

        // Restore default search field and sort field
        DefaultSearchFieldCombo.SelectedValue = _originalDefaultSearchField;
        // Same null to empty-string mapping as in LoadSettings, so Reset selects "(Default
        // order)".
        DefaultSortFieldCombo.SelectedValue = _originalSortField ?? string.Empty;
        DefaultSortAscendingCheckBox.IsChecked = _originalSortAscending;

        // Clear all filters
        foreach (var filterItem in _filterItems)
        {
            // Filters are cleared, not returned to the loaded values; LoadSettings keeps no copy
            // of those values.
            filterItem.FilterValue = string.Empty;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        if (window != null)
        {
            // Setting DialogResult to false closes a modal host; a host not shown as a dialog
            // throws here.
            window.DialogResult = false;
        }
    }

    #endregion

    /// <summary>
    /// Yields true only for an explicit true, so a null ShowTotal loads as false.
    /// </summary>
    private static bool ResolveShowTotal(DataGridColumnConfig config)
    {
        return config.ShowTotal == true;
    }
}

#region Event Args

/// <summary>
/// Event arguments for settings applied event
/// </summary>
public class HelpWindowSettingsAppliedEventArgs : EventArgs
{
    /// <summary>
    /// Column configurations
    /// </summary>
    public List<DataGridColumnConfig> ColumnConfigs { get; set; } = new();

    /// <summary>
    /// Default search field
    /// </summary>
    public string DefaultSearchField { get; set; } = "Name";

    /// <summary>
    /// Column filters
    /// </summary>
    public Dictionary<string, string> Filters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether to show totals row
    /// </summary>
    public bool ShowTotals { get; set; } = true;

    /// <summary>
    /// Default sort field (null = no default sort)
    /// </summary>
    public string? DefaultSortField { get; set; }

    /// <summary>
    /// Whether default sort is ascending
    /// </summary>
    public bool DefaultSortAscending { get; set; } = true;
}

#endregion
