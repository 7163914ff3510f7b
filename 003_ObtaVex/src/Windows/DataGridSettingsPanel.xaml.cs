/*
 * Provides an editing panel for a grid's column layout, its per-column text filters and its
 * default view settings. LoadSettings has to run first. It copies each given column config twice:
 * one working copy is bound to the columns grid, and one is kept for Reset. It also fills the
 * filter rows and the search and sort combo boxes. The move buttons reorder the working copies and
 * renumber DisplayOrder. Apply gathers everything into a SettingsAppliedEventArgs, raises
 * SettingsApplied and sets the host window's DialogResult to true, while Cancel sets it to false
 * without raising the event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Models;

namespace ObtaVex.Windows
{
    public partial class DataGridSettingsPanel : UserControl
    {
        /// <summary>
        /// Working copies edited through the grid; the list passed to LoadSettings is only read.
        /// </summary>
        private ObservableCollection<DataGridColumnConfig> _columnConfigs;
        /// <summary>
        /// One editable row per filterable column, shown by FiltersItemsControl.
        /// </summary>
        private ObservableCollection<FilterItem> _filterItems;
        
        public event EventHandler<SettingsAppliedEventArgs>? SettingsApplied;
        
        public ObservableCollection<DataGridColumnConfig> ColumnConfigs => _columnConfigs;
        /// <summary>
        /// LoadSettings sets it and Apply forwards its current value.
        /// </summary>
        public bool ShowTotals { get; set; } = true;
        /// <summary>
        /// Snapshot taken at load for Reset; it holds separate objects, so edits to the working
        /// copies never reach it.
        /// </summary>
        private List<DataGridColumnConfig> _originalConfigs = new();
        /// <summary>
        /// Preferences from LoadSettings. Apply keeps their SelectedValues and rebuilds the rest
        /// from the controls.
        /// </summary>
        private GridViewPreferences _viewPreferences = new();
        /// <summary>
        /// Columns offered in the default search and sort combos; falls back to the grid's own
        /// column list when none are given.
        /// </summary>
        private List<DataGridColumnConfig> _searchableColumns = new();

        public DataGridSettingsPanel()
        {
            InitializeComponent();
            _columnConfigs = new ObservableCollection<DataGridColumnConfig>();
            _filterItems = new ObservableCollection<FilterItem>();
            FiltersItemsControl.ItemsSource = _filterItems;
            
            // Set DataContext for proper binding
            DataContext = this;
        }

        public void LoadSettings(
            List<DataGridColumnConfig> columnConfigs,
            bool showTotals = true,
            GridViewPreferences? viewPreferences = null,
            List<DataGridColumnConfig>? searchableColumns = null)
        {
            ShowTotals = showTotals;
            _viewPreferences = viewPreferences ?? new GridViewPreferences();
            _searchableColumns = searchableColumns ?? columnConfigs;
            _columnConfigs.Clear();
            _originalConfigs.Clear();
            
            // Copies are made in DisplayOrder, and ShowTotal passes through ResolveShowTotal, so
            // only a true value turns it on.
            foreach (var config in columnConfigs.OrderBy(c => c.DisplayOrder).ToList())
            {
                var configCopy = new DataGridColumnConfig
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
                _columnConfigs.Add(configCopy);
                
                // Store original for reset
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
            
            // Renumbers DisplayOrder to 0..n-1 in list order. Because OrderBy is stable, input
            // orders such as 2, 5, 5 become 0, 1, 2 with ties kept in input order.
            UpdateDisplayOrders();
            ColumnsDataGrid.ItemsSource = _columnConfigs;
            
            // Build filter items
            _filterItems.Clear();
            // Filter rows follow the caller's unsorted list, not DisplayOrder. Each row is
            // prefilled from the saved filters keyed by property name, or left empty.
            foreach (var column in columnConfigs.Where(c => c.IsFilterable))
            {
                _filterItems.Add(new FilterItem
                {
                    PropertyName = column.PropertyName,
                    Header = column.Header,
                    FilterValue = _viewPreferences.Filters.TryGetValue(column.PropertyName, out var filterValue) ? filterValue : string.Empty
                });
            }

            // "All Columns" carries an empty property name and is listed first, so an empty
            // DefaultSearchField selects it; only visible columns are offered.
            DefaultSearchFieldCombo.ItemsSource = _searchableColumns
                .Where(c => c.IsVisible)
                .Select(c => new { c.Header, c.PropertyName })
                .Prepend(new { Header = "All Columns", PropertyName = string.Empty })
                .ToList();
            DefaultSearchFieldCombo.DisplayMemberPath = "Header";
            DefaultSearchFieldCombo.SelectedValuePath = "PropertyName";
            DefaultSearchFieldCombo.SelectedValue = _viewPreferences.DefaultSearchField;

            DefaultSortFieldCombo.ItemsSource = _searchableColumns
                .Where(c => c.IsVisible)
                .Select(c => new { c.Header, c.PropertyName })
                .ToList();
            DefaultSortFieldCombo.DisplayMemberPath = "Header";
            DefaultSortFieldCombo.SelectedValuePath = "PropertyName";
            // Without a saved sort property, "Name" is the value selected.
            DefaultSortFieldCombo.SelectedValue = string.IsNullOrWhiteSpace(_viewPreferences.DefaultSortProperty)
                ? "Name"
                : _viewPreferences.DefaultSortProperty;
            DefaultSortAscendingCheckBox.IsChecked = _viewPreferences.DefaultSortAscending;
            ShowInactiveDefaultCheckBox.IsChecked = _viewPreferences.ShowInactive;
        }

        #region Event Handlers

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the property name of its filter row.
            if (sender is Button button && button.Tag is string propertyName)
            {
                var filterItem = _filterItems.FirstOrDefault(f => f.PropertyName == propertyName);
                if (filterItem != null)
                {
                    filterItem.FilterValue = "";
                }
            }
        }

        private void ColumnsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateMoveButtonStates();
        }

        private void UpdateMoveButtonStates()
        {
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the row's config object, which is located by reference in the working
            // list.
            if (sender is Button button && button.Tag is DataGridColumnConfig column)
            {
                int index = _columnConfigs.IndexOf(column);
                // The first row cannot move up; DisplayOrder is renumbered after each move.
                if (index > 0)
                {
                    _columnConfigs.Move(index, index - 1);
                    UpdateDisplayOrders();
                }
            }
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DataGridColumnConfig column)
            {
                int index = _columnConfigs.IndexOf(column);
                // Guards both a missing item (-1) and the last row.
                if (index >= 0 && index < _columnConfigs.Count - 1)
                {
                    _columnConfigs.Move(index, index + 1);
                    UpdateDisplayOrders();
                }
            }
        }

        /// <summary>
        /// Gives each working config its list position as DisplayOrder.
        /// </summary>
        private void UpdateDisplayOrders()
        {
            for (int i = 0; i < _columnConfigs.Count; i++)
            {
                _columnConfigs[i].DisplayOrder = i;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Renumbers again so the event carries orders that match the shown list.
            UpdateDisplayOrders();
            var columnConfigs = _columnConfigs.ToList();

            var filters = new Dictionary<string, string>();
            // Blank or whitespace values are dropped, so an emptied row removes that filter.
            foreach (var item in _filterItems)
            {
                if (!string.IsNullOrWhiteSpace(item.FilterValue))
                {
                    filters[item.PropertyName] = item.FilterValue;
                }
            }

            // The same filters dictionary goes to both the event args and ViewPreferences. The
            // column list is a new list of the working-copy objects themselves. Checkboxes in the
            // null state count as true. Saved SelectedValues are copied list by list into a
            // case-insensitive dictionary.
            SettingsApplied?.Invoke(this, new SettingsAppliedEventArgs
            {
                ColumnConfigs = columnConfigs.ToList(),
                Filters = filters,
                ShowTotals = ShowTotals,
                ViewPreferences = new GridViewPreferences
                {
                    ShowInactive = ShowInactiveDefaultCheckBox.IsChecked ?? true,
                    DefaultSortProperty = DefaultSortFieldCombo.SelectedValue?.ToString() ?? "Name",
                    DefaultSortAscending = DefaultSortAscendingCheckBox.IsChecked ?? true,
                    DefaultSearchField = DefaultSearchFieldCombo.SelectedValue?.ToString() ?? string.Empty,
                    Filters = filters,
                    SelectedValues = (_viewPreferences.SelectedValues ?? new Dictionary<string, List<string>>())
                        .ToDictionary(pair => pair.Key, pair => pair.Value.ToList(), StringComparer.OrdinalIgnoreCase)
                }
            });

            // DialogResult is set only when a host window exists and its result is still unset.
            var window = Window.GetWindow(this);
            if (window != null && !window.DialogResult.HasValue)
            {
                window.DialogResult = true;
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the working copies from the snapshot as new objects, so the snapshot stays
            // intact for another reset.
            _columnConfigs.Clear();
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

            // Clear filters
            foreach (var filter in _filterItems)
            {
                // Every filter row is emptied; the search, sort and inactive controls keep their
                // current values.
                filter.FilterValue = "";
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // False closes the dialog without raising SettingsApplied.
            if (window != null) window.DialogResult = false;
        }

        #endregion

        /// <summary>
        /// Anything other than an explicit true resolves to false.
        /// </summary>
        private static bool ResolveShowTotal(DataGridColumnConfig config)
        {
            // Preserve existing user preference; do not auto-enable totals
            return config.ShowTotal == true;
        }
    }

    /// <summary>
    /// Item for editable filter in settings panel
    /// </summary>
    public class FilterItem : INotifyPropertyChanged
    {
        private string _filterValue = string.Empty;

        public event PropertyChangedEventHandler? PropertyChanged;

        public string PropertyName { get; set; } = string.Empty;
        public string Header { get; set; } = string.Empty;
        /// <summary>
        /// Notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public string FilterValue
        {
            get => _filterValue;
            set
            {
                _filterValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilterValue)));
            }
        }
    }
}
