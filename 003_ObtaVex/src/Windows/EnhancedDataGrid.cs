/*
 * Shows a list of entities in a WPF DataGrid with a saved column layout, per-column value filters,
 * text search, a totals footer, row and cell tints, and keyboard shortcuts. Initialize (or
 * RefreshData) takes the rows and drops or keeps locked ones. It then builds a ListCollectionView
 * whose Filter asks a FastGridDataCache to match each row against the search text, text filters
 * and selected-value filters held in fields, so changing a field and calling Refresh re-evaluates
 * every row. Three DispatcherTimers debounce search, layout saving and totals. Preferences, column
 * configs and filters are stored under the storage key that Initialize sets, and saves are skipped
 * while that key is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Wide-format table preview for browse screens (Excel-like column sweep, find/filter, alerts, and inline layout edits).
    /// </summary>
    public partial class EnhancedDataGrid : UserControl
    {
        /// <summary>
        /// Database context passed to Initialize; it is also handed to
        /// DataGridService.GenerateColumnConfigs when the column configs are built.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Rows left after the inactive filter. This is the list the ListCollectionView wraps, and
        /// the sort handlers reorder it in place, so the view's order follows this list's order.
        /// </summary>
        private List<object>? _originalDataSource;
        /// <summary>
        /// View bound to the grid, with MatchesGridFilter as its Filter. BindGridView replaces it
        /// with a new instance on each call.
        /// </summary>
        private ListCollectionView? _dataView;
        /// <summary>
        /// Restarted on each keystroke; the search runs once typing pauses for 150 ms.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Every row after MasterLockService.FilterForMasterList, before the inactive filter.
        /// Filter dropdown values and the print subtitle's total are read from it.
        /// </summary>
        private List<object>? _fullDataSource;
        /// <summary>
        /// Matching, text and totals helper built from _columnConfigs. Several methods create it
        /// lazily with ??=, and RebuildFastCache replaces it whenever the configs change.
        /// </summary>
        private FastGridDataCache? _fastCache;
        /// <summary>
        /// Restarted on each column width change or reorder; the layout is saved 700 ms after the
        /// last one.
        /// </summary>
        private readonly DispatcherTimer _layoutSaveDebounceTimer;
        /// <summary>
        /// Restarted by QueueTotalsUpdate; the footer is recalculated 120 ms after the last data or
        /// filter change.
        /// </summary>
        private readonly DispatcherTimer _totalsDebounceTimer;
        /// <summary>
        /// Density and font scale, loaded once in the constructor and shared by every browse
        /// appearance handler.
        /// </summary>
        private readonly BrowseGridPreferences _browsePreferences;
        /// <summary>
        /// True while the density combo is filled from saved preferences, so its SelectionChanged
        /// handler does not save the value straight back.
        /// </summary>
        private bool _applyingBrowsePreferences;
        /// <summary>
        /// True during Initialize and during a settings apply, so the ShowInactive checkbox and
        /// search field combo handlers ignore the changes those methods make themselves.
        /// </summary>
        private bool _isInitializingData;
        /// <summary>
        /// Built from the full row list whenever rows are set; it supplies the alert brush for each
        /// row during painting.
        /// </summary>
        private ListRowAlerts? _rowAlerts;
        /// <summary>
        /// Cell map for the row that is being painted. It is non-null only inside
        /// PaintWithMappedCells, and while it is set GetCell does dictionary lookups instead of
        /// walking the row's visual tree once per column.
        /// </summary>
        private Dictionary<DataGridColumn, DataGridCell>? _rowCells;
        /// <summary>
        /// Set on each left mouse press according to whether the press landed on a scrollbar; the
        /// double-click handlers read it.
        /// </summary>
        private bool _scrollClick;
        /// <summary>
        /// Columns that currently have a Width change handler, so DetachColumnLayoutWatchers
        /// removes exactly those subscriptions.
        /// </summary>
        private readonly List<DataGridColumn> _watchedColumns = new();

        public EnhancedDataGrid()
        {
            // Named controls must exist before the browse controls are set up below.
            InitializeComponent();
            // Preferences are loaded before InitializeBrowseControls, which reads the density and
            // applies the font scale.
            _browsePreferences = BrowseGridPreferencesService.Load();
            InitializeBrowseControls();
            // Each timer follows the same pattern. A trigger calls Stop then Start, and the tick
            // stops the timer first, so the action runs once per burst of triggers.
            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;
            _layoutSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            _layoutSaveDebounceTimer.Tick += (_, _) =>
            {
                _layoutSaveDebounceTimer.Stop();
                SaveColumnOrder();
            };
            _totalsDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _totalsDebounceTimer.Tick += (_, _) =>
            {
                _totalsDebounceTimer.Stop();
                UpdateTotals();
            };
            // Loaded attaches the column width watchers. Unloaded stops the timers, saves the
            // layout and detaches the watchers.
            Loaded += EnhancedDataGrid_Loaded;
            Unloaded += EnhancedDataGrid_Unloaded;
        }

        private void InitializeBrowseControls()
        {
            // Setting SelectedItem raises DensityCombo_SelectionChanged. The flag makes that
            // handler return, and the finally block resets the flag even if the assignment throws.
            _applyingBrowsePreferences = true;
            try
            {
                DensityCombo.ItemsSource = BrowseGridDensity.All;
                DensityCombo.SelectedItem = _browsePreferences.Density;
            }
            finally
            {
                _applyingBrowsePreferences = false;
            }

            // Appearance and the record/position labels are set once here, before any data is
            // bound.
            ApplyBrowseAppearance();
            UpdateBrowseNavigation();
        }

        private void ApplyBrowseAppearance()
        {
            // Pushes density and font scale onto the grid and refreshes the zoom label so it shows
            // the current scale.
            BrowseGridPreferencesService.Apply(MainDataGrid, _browsePreferences);
            ZoomText.Content = BrowseGridPreferencesService.ZoomLabel(_browsePreferences);
        }

        private void SaveBrowsePreferences()
        {
            BrowseGridPreferencesService.Save(_browsePreferences);
        }

        private void DensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes raised while preferences are being applied, and any selection that
            // is not a string. A real user change is stored, applied and saved at once.
            if (_applyingBrowsePreferences || DensityCombo.SelectedItem is not string density)
            {
                return;
            }

            _browsePreferences.Density = density;
            ApplyBrowseAppearance();
            SaveBrowsePreferences();
        }

        private void FontSmallerButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeBrowseFontScale(-0.1);
        }

        private void FontLargerButton_Click(object sender, RoutedEventArgs e)
        {
            ChangeBrowseFontScale(0.1);
        }

        private void ChangeBrowseFontScale(double delta)
        {
            // The buttons and the Ctrl+plus / Ctrl+minus keys step the scale by 0.1. The service
            // changes the value, the grid is restyled, and the preferences are saved each time.
            BrowseGridPreferencesService.ChangeFontScale(_browsePreferences, delta);
            ApplyBrowseAppearance();
            SaveBrowsePreferences();
        }

        private void ResetZoom_Click(object sender, RoutedEventArgs e)
        {
            ResetBrowseFontScale();
        }

        private void ResetBrowseFontScale()
        {
            // The service restores the scale. The grid is then restyled and the change saved, the
            // same way as a step change.
            BrowseGridPreferencesService.ResetFontScale(_browsePreferences);
            ApplyBrowseAppearance();
            SaveBrowsePreferences();
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged, which empties _searchText and queues a
            // debounced search.
            SearchTextBox.Clear();
            SearchTextBox.Focus();
        }

        private void FirstRowButton_Click(object sender, RoutedEventArgs e)
        {
            SelectGridIndex(0);
        }

        private void PreviousRowButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateGridSelection(-1, wrap: false);
        }

        private void NextRowButton_Click(object sender, RoutedEventArgs e)
        {
            NavigateGridSelection(1, wrap: false);
        }

        private void LastRowButton_Click(object sender, RoutedEventArgs e)
        {
            // When the grid has no items this passes -1, and SelectGridIndex then only refreshes
            // the labels.
            SelectGridIndex(MainDataGrid.Items.Count - 1);
        }

        private void CopySelectedRowButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied without a selected row. Otherwise the grid's own Copy command
            // runs, which follows the grid's clipboard copy settings.
            if (MainDataGrid.SelectedItem is null)
            {
                return;
            }

            ApplicationCommands.Copy.Execute(null, MainDataGrid);
        }

        private void UpdateBrowseNavigation()
        {
            // Labels use the current culture's digit grouping. For example, with 120 rows and
            // index 4 selected the labels read "120 record(s)" and "5 / 120"; with no selection
            // the position reads "0 / 120".
            int rowCount = MainDataGrid.Items.Count;
            int selectedIndex = MainDataGrid.SelectedIndex;
            ResultCountText.Text = $"{rowCount:N0} record(s)";
            PositionText.Text = selectedIndex >= 0 ? $"{selectedIndex + 1:N0} / {rowCount:N0}" : $"0 / {rowCount:N0}";
        }

        private void SearchDebounceTimer_Tick(object? sender, EventArgs e)
        {
            // Stopping first makes the debounced search run once per burst of keystrokes.
            _searchDebounceTimer.Stop();
            ApplySearchCore();
        }

        private void EnhancedDataGrid_Unloaded(object? sender, RoutedEventArgs e)
        {
            // The timers are stopped so no tick fires after unload. The layout is then saved
            // directly, because stopping the timer cancelled any pending debounced save.
            _searchDebounceTimer.Stop();
            _layoutSaveDebounceTimer.Stop();
            _totalsDebounceTimer.Stop();
            SaveColumnOrder();
            DetachColumnLayoutWatchers();
        }

        // Public properties to access DataGrid
        public DataGrid DataGrid => MainDataGrid;

        private void EnhancedDataGrid_Loaded(object? sender, RoutedEventArgs e)
        {
            // Focus is deferred to Loaded priority so the search box is in the visual tree and
            // laid out when it receives focus.
            AttachColumnLayoutWatchers();
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                SearchTextBox?.Focus();
            }));
        }

        /// <summary>
        /// Moves keyboard focus into the grid search box (e.g. after Ctrl+F, or Up on the first row).
        /// </summary>
        public void FocusSearchField()
        {
            // Runs deferred. The hosting MDI element is made focusable and focused first, so
            // keyboard focus can then move inside it to the search box. Existing search text is
            // selected so that typing replaces it.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                UIElement? mdi = MdiNavigationHelper.FindHostingMdi(this);
                if (mdi is not null)
                {
                    mdi.Focusable = true;
                    mdi.Focus();
                    Keyboard.Focus(mdi);
                }

                // Focus moves only to a visible, enabled search box; otherwise only the MDI host
                // keeps focus.
                if (SearchTextBox != null
                    && SearchTextBox.IsVisible
                    && SearchTextBox.IsEnabled)
                {
                    Keyboard.Focus(SearchTextBox);
                    SearchTextBox.Focus();

                    if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
                    {
                        SearchTextBox.SelectAll();
                    }
                }
            }));
        }

        // Column filters and visible column configuration
        private List<DataGridColumnConfig> _columnConfigs = new();
        // Text filters and selected-value filters per column property.
        private Dictionary<string, string> _currentFilters = new();
        /// <summary>
        /// Per-property lists of allowed values chosen in the column filter window, with
        /// case-insensitive keys. Empty lists are never kept: the filter button removes the key,
        /// and CloneSelectedValueFilters drops them.
        /// </summary>
        private Dictionary<string, List<string>> _selectedValueFilters = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Key that scopes every saved config, filter and preference. It stays empty until
        /// Initialize, and each save is skipped while it is empty.
        /// </summary>
        private string _storageKey = string.Empty;
        /// <summary>
        /// Trimmed search box text that the view filter reads on each Refresh.
        /// </summary>
        private string _searchText = string.Empty;
        /// <summary>
        /// Property the search is limited to; an empty string means all columns.
        /// </summary>
        private string _searchFieldProperty = string.Empty;
        /// <summary>
        /// Copied into the cache as NumericTotalDefault whenever the cache is rebuilt or totals are
        /// computed.
        /// </summary>
        private bool _showTotals = true;
        /// <summary>
        /// When false, rows that MasterLockService reports as locked are left out of
        /// _originalDataSource.
        /// </summary>
        private bool _showInactive = true;
        /// <summary>
        /// Per-storage-key preferences: inactive flag, default sort and search field, and saved
        /// filters.
        /// </summary>
        private GridViewPreferences _viewPreferences = new();
        /// <summary>
        /// Each host handler paired with the wrapper actually attached to the grid, so remove can
        /// detach the wrapper.
        /// </summary>
        private readonly List<(MouseButtonEventHandler Parent, MouseButtonEventHandler DataGrid)> _rowDoubleClickHandlers = new();
        /// <summary>
        /// Forwarded unchanged to the inner grid.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged
        {
            add => MainDataGrid.SelectionChanged += value;
            remove => MainDataGrid.SelectionChanged -= value;
        }
        /// <summary>
        /// Hosts get a double-click only when it was not already marked handled and did not come
        /// from a scrollbar.
        /// </summary>
        public event MouseButtonEventHandler MouseDoubleClick
        {
            add
            {
                if (value == null)
                {
                    return;
                }

                MouseButtonEventHandler parentHandler = (sender, e) =>
                {
                    // The recorded press flag and a fresh walk up from the click source both count
                    // as a scrollbar click.
                    if (e.Handled || _scrollClick || IsScrollBarClick(e.OriginalSource as DependencyObject))
                    {
                        return;
                    }

                    value(sender, e);
                };

                _rowDoubleClickHandlers.Add((value, parentHandler));
                MainDataGrid.MouseDoubleClick += parentHandler;
            }
            remove
            {
                if (value == null)
                {
                    return;
                }

                // Matches by reference, so a delegate added twice is removed one subscription per
                // remove call.
                int index = _rowDoubleClickHandlers.FindIndex(pair => ReferenceEquals(pair.Parent, value));
                if (index < 0)
                {
                    return;
                }

                MainDataGrid.MouseDoubleClick -= _rowDoubleClickHandlers[index].DataGrid;
                _rowDoubleClickHandlers.RemoveAt(index);
            }
        }
        /// <summary>
        /// Forwarded unchanged to the inner grid.
        /// </summary>
        public event KeyEventHandler KeyDown
        {
            add => MainDataGrid.KeyDown += value;
            remove => MainDataGrid.KeyDown -= value;
        }

        /// <summary>
        /// Raised only when a party filter changes. In that case the view is not refreshed locally,
        /// and the host handles the change.
        /// </summary>
        public event EventHandler? ColumnFiltersChanged;

        /// <summary>
        /// User-visible column selection/order changed via the Settings cog. Hosts that print using
        /// the grid layout can react and refresh their print view via <see cref="PrintFilteredList"/>.
        /// </summary>
        public event EventHandler? DisplayColumnsChanged;

        public void Initialize<T>(IEnumerable<T> dataSource, string storageKey) where T : class
        {
            // Same as the full overload, without a database context.
            Initialize(dataSource, null, storageKey);
        }

        public void Initialize<T>(IEnumerable<T> dataSource, MasterDbContext? context, string storageKey) where T : class
        {
            // Suppresses the checkbox and search field combo handlers while this method changes
            // those controls.
            _isInitializingData = true;
            _context = context;
            _storageKey = storageKey;
            // Preferences are loaded first because the inactive flag, default sort, default search
            // field and saved filters all come from them.
            _viewPreferences = GridViewPreferencesService.Load(_storageKey);
            _showInactive = _viewPreferences.ShowInactive;
            if (ShowInactiveCheckBox != null)
            {
                ShowInactiveCheckBox.IsChecked = _showInactive;
            }

            List<DataGridColumnConfig> generatedConfigs = DataGridService.GenerateColumnConfigs<T>(context);
            List<DataGridColumnConfig>? savedConfigs = DataGridService.LoadColumnConfig<T>(storageKey);
            // Saved configs are combined with freshly generated ones through MergeColumnConfigs.
            // Without saved configs the generated set is used, and TransactionListDefaultLayouts
            // may apply a layout chosen by storage key.
            if (savedConfigs is not null && savedConfigs.Count > 0)
            {
                _columnConfigs = DataGridService.MergeColumnConfigs(generatedConfigs, savedConfigs);
            }
            else
            {
                _columnConfigs = generatedConfigs;
                TransactionListDefaultLayouts.TryApply(_columnConfigs, storageKey);
            }

            _showTotals = DataGridService.LoadShowTotals(storageKey);
            // Columns must exist before the steps below, because filter headers, width watchers
            // and totals read MainDataGrid.Columns.
            DataGridService.ApplyColumnsToDataGrid(MainDataGrid, _columnConfigs);
            DataGridListVirtualization.Ensure(MainDataGrid);
            ApplyBrowseAppearance();
            ApplyColumnFilterHeaders();
            RebuildFastCache();
            AttachColumnLayoutWatchers();
            PopulateSearchFieldCombo();
            SetupTotalsFooter();

            // Rows are loaded only after the columns are ready. The order is full list, then
            // alerts built from it, then the inactive filter, which fills _originalDataSource.
            _fullDataSource = MasterLockService.FilterForMasterList(dataSource).Cast<object>().ToList();
            _rowAlerts = new ListRowAlerts(_fullDataSource);
            ApplyInactiveFilter();

            // BindGridView sorts and binds the rows. The default search field is then selected,
            // which only records the property because the flag is set. LoadFilters runs after
            // binding, so its Refresh filters the new view.
            BindGridView();
            ApplyDefaultSearchField();
            LoadFilters();
            QueueTotalsUpdate();

            _isInitializingData = false;
        }

        private void ApplyInactiveFilter()
        {
            // With no rows loaded, the original list is cleared and BindGridView returns early.
            if (_fullDataSource == null)
            {
                _originalDataSource = null;
                return;
            }

            // Both branches build a new list, so in-place sorting of _originalDataSource never
            // reorders _fullDataSource.
            _originalDataSource = _showInactive
                ? _fullDataSource.ToList()
                : _fullDataSource.Where(i => !MasterLockService.IsEntityLocked(i)).ToList();
            // Cached row text belongs to the previous row set.
            _fastCache?.Clear();
        }

        private void ApplyDefaultSearchField()
        {
            // With no saved default, the combo keeps its current selection, which is All Columns
            // after PopulateSearchFieldCombo.
            if (SearchFieldCombo == null || string.IsNullOrEmpty(_viewPreferences.DefaultSearchField))
            {
                return;
            }

            for (int index = 0; index < SearchFieldCombo.Items.Count; index++)
            {
                if (SearchFieldCombo.Items[index] is ComboBoxItem item
                    && string.Equals(item.Tag?.ToString(), _viewPreferences.DefaultSearchField, StringComparison.OrdinalIgnoreCase))
                {
                    // Setting the index raises SearchFieldCombo_SelectionChanged, which records
                    // the property and, outside initialisation, reruns the search.
                    SearchFieldCombo.SelectedIndex = index;
                    return;
                }
            }
        }

        private void ApplyDefaultSort()
        {
            // The sort is resolved from the first row's runtime type, so an empty list has nothing
            // to sort.
            if (_originalDataSource is null || _originalDataSource.Count == 0)
            {
                return;
            }

            (string SortProperty, bool Ascending) sort = MasterListSortHelper.ResolveListSort(
                _originalDataSource[0].GetType(),
                _viewPreferences.DefaultSortProperty,
                _viewPreferences.DefaultSortAscending);
            // The list is sorted in place and the view refreshed so it picks up the new order.
            // Clearing SortDescriptions stops the view from imposing its own order.
            MasterListSortHelper.SortListInPlace(_originalDataSource, sort.SortProperty, sort.Ascending);
            _dataView?.SortDescriptions.Clear();
            _dataView?.Refresh();
            ShowSortGlyph(sort.SortProperty, sort.Ascending);
        }

        private void MainDataGrid_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Marked handled so the grid's built-in sort never runs; sorting is done on the
            // underlying list instead.
            e.Handled = true;
            // Lists of zero or one row are left as they are.
            if (_originalDataSource is null || _originalDataSource.Count <= 1)
            {
                return;
            }

            string? sortProperty = ColumnSortProperty(e.Column);
            if (string.IsNullOrWhiteSpace(sortProperty))
            {
                return;
            }

            // A column that currently shows ascending becomes descending. One that shows
            // descending or no direction becomes ascending. For example, the first click on an
            // unsorted column sorts ascending.
            bool ascending = e.Column.SortDirection != ListSortDirection.Ascending;
            MasterListSortHelper.SortListInPlace(_originalDataSource, sortProperty, ascending);
            if (_dataView is not null)
            {
                // Built-in sort descriptions and CustomSort are cleared so the view shows the
                // list's new order as is.
                _dataView.SortDescriptions.Clear();
                _dataView.CustomSort = null;
                _dataView.Refresh();
            }

            ShowSortGlyph(sortProperty, ascending);
        }

        private void ShowSortGlyph(string propertyName, bool ascending)
        {
            // Only the matching column shows a sort arrow; every other column's direction is
            // cleared.
            ListSortDirection? direction = ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            foreach (DataGridColumn column in MainDataGrid.Columns)
            {
                column.SortDirection = string.Equals(ColumnSortProperty(column), propertyName, StringComparison.OrdinalIgnoreCase)
                    ? direction
                    : null;
            }
        }

        private static string? ColumnSortProperty(DataGridColumn column)
        {
            // Header Uid is checked first; ApplyColumnFilterHeaders stamps it with the property
            // name. Next comes the bound column's binding path, then SortMemberPath, and otherwise
            // null, which makes a column unsortable here.
            if (column.Header is FrameworkElement headerElement && !string.IsNullOrWhiteSpace(headerElement.Uid))
            {
                return headerElement.Uid;
            }

            if (column is DataGridBoundColumn { Binding: Binding { Path: not null } binding })
            {
                return binding.Path.Path;
            }

            return string.IsNullOrWhiteSpace(column.SortMemberPath) ? null : column.SortMemberPath;
        }

        private void ShowInactiveCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            // The field is updated even during initialisation so it matches the checkbox. Saving
            // and rebinding happen only for a user change.
            _showInactive = ShowInactiveCheckBox?.IsChecked == true;
            if (_isInitializingData)
            {
                return;
            }

            _viewPreferences.ShowInactive = _showInactive;
            if (!string.IsNullOrEmpty(_storageKey))
            {
                GridViewPreferencesService.Save(_storageKey, _viewPreferences);
            }

            // Re-filters and rebinds only when rows have been loaded.
            if (_fullDataSource != null)
            {
                ApplyInactiveFilter();
                BindGridView();
                QueueTotalsUpdate();
            }
        }

        private void BindGridView()
        {
            // Nothing is bound until _originalDataSource has been filled.
            if (_originalDataSource is null)
            {
                return;
            }

            // An empty list is not sorted, so the saved preference is used as is for the arrow.
            string sortProperty = _viewPreferences.DefaultSortProperty;
            bool ascending = _viewPreferences.DefaultSortAscending;
            if (_originalDataSource.Count > 0)
            {
                (string SortProperty, bool Ascending) sort = MasterListSortHelper.ResolveListSort(
                    _originalDataSource[0].GetType(), sortProperty, ascending);
                sortProperty = sort.SortProperty;
                ascending = sort.Ascending;
                MasterListSortHelper.SortListInPlace(_originalDataSource, sortProperty, ascending);
            }

            // A new view is created on each call, so the filter delegate and any earlier view
            // state are replaced.
            _dataView = new ListCollectionView(_originalDataSource);
            _dataView.Filter = MatchesGridFilter;
            MainDataGrid.ItemsSource = _dataView;
            ShowSortGlyph(sortProperty, ascending);
            UpdateFilterSummary();
            UpdateBrowseNavigation();
        }

        private bool MatchesGridFilter(object? obj)
        {
            // Null rows never show.
            if (obj is null)
            {
                return false;
            }

            // The cache is created lazily if none exists. The filter reads the current fields on
            // each call, so a Refresh after any field change re-evaluates every row.
            _fastCache ??= new FastGridDataCache(_columnConfigs);
            return _fastCache.RowMatches(obj, _currentFilters, _searchText, _searchFieldProperty, _selectedValueFilters);
        }

        private void SetupTotalsFooter()
        {
            // The footer shows only when a visible config has ShowTotal set to true; null counts
            // as not set.
            bool hasNumericColumns = _columnConfigs.Any(c => c.IsVisible && c.ShowTotal == true);

            // Show/hide totals footer (the Border, not the ItemsControl within it)
            if (FindName("TotalsFooter") is Border totalsFooter)
            {
                totalsFooter.Visibility = hasNumericColumns
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }


        private void AutoSizeColumns()
        {
        }

        public void RefreshData<T>(IEnumerable<T> dataSource) where T : class
        {
            // Same data steps as Initialize, without reloading configs or preferences. Headers are
            // rebuilt so the active-filter arrows stay correct for the new rows.
            _fullDataSource = MasterLockService.FilterForMasterList(dataSource).Cast<object>().ToList();
            _rowAlerts = new ListRowAlerts(_fullDataSource);
            ApplyInactiveFilter();
            _fastCache?.Clear();
            BindGridView();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
            QueueTotalsUpdate();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Open the DataGridSettingsPanel in a dialog window
            var settingsPanel = new DataGridSettingsPanel();
            // The panel edits the current configs, totals flag and view preferences.
            settingsPanel.LoadSettings(_columnConfigs, _showTotals, _viewPreferences, _columnConfigs);

            var window = new Window
            {
                Title = "DataGrid Settings",
                Content = settingsPanel,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Width = 650,
                Height = 550,
                ResizeMode = ResizeMode.CanResize
            };

            // The handler can run while the modal dialog is still open, and it reapplies
            // everything in the same order Initialize uses.
            settingsPanel.SettingsApplied += (s, args) =>
            {
                // Suppresses the checkbox and search field combo handlers while the state below is
                // replaced.
                _isInitializingData = true;
                try
                {
                    _columnConfigs = args.ColumnConfigs;
                    _currentFilters = args.Filters;
                    _showTotals = args.ShowTotals;
                    // A null ViewPreferences keeps the current preferences.
                    _viewPreferences = args.ViewPreferences ?? _viewPreferences;
                    // Selected-value filters come from the view preferences, while text filters
                    // come from the args.
                    _selectedValueFilters = CloneSelectedValueFilters(_viewPreferences.SelectedValues);
                    _showInactive = _viewPreferences.ShowInactive;
                    if (ShowInactiveCheckBox != null)
                    {
                        ShowInactiveCheckBox.IsChecked = _showInactive;
                    }

                    // Save configuration BEFORE applying
                    if (!string.IsNullOrEmpty(_storageKey))
                    {
                        DataGridService.SaveColumnConfig<object>(_columnConfigs, _storageKey);
                        DataGridService.SaveShowTotals(_showTotals, _storageKey);
                        GridViewPreferencesService.Save(_storageKey, _viewPreferences);
                    }

                    // Columns are rebuilt first, then headers, cache, watchers and search fields.
                    // PopulateSearchFieldCombo resets to All Columns, and ApplyDefaultSearchField
                    // then reselects the saved default.
                    DataGridService.ApplyColumnsToDataGrid(MainDataGrid, _columnConfigs);
                    ApplyBrowseAppearance();
                    ApplyColumnFilterHeaders();
                    RebuildFastCache();
                    AttachColumnLayoutWatchers();
                    PopulateSearchFieldCombo();
                    ApplyDefaultSearchField();
                    SetupTotalsFooter();
                    // Rows are re-filtered and rebound only when data has been loaded.
                    if (_fullDataSource != null)
                    {
                        ApplyInactiveFilter();
                        BindGridView();
                    }
                    QueueTotalsUpdate();
                    UpdateFilterSummary();
                    // Hosts are told after the rebuild, so anything they refresh sees the new
                    // columns.
                    DisplayColumnsChanged?.Invoke(this, EventArgs.Empty);
                }
                finally
                {
                    _isInitializingData = false;
                }
            };

            // Blocks until the settings window closes.
            window.ShowDialog();
        }

        private void LoadFilters()
        {
            // Copies are made rather than sharing the preference dictionaries. Edits to the live
            // filters reach preferences only when ApplyColumnFiltersAndSave writes new copies.
            _currentFilters = _viewPreferences.Filters == null
                ? new Dictionary<string, string>()
                : new Dictionary<string, string>(_viewPreferences.Filters, StringComparer.OrdinalIgnoreCase);
            _selectedValueFilters = CloneSelectedValueFilters(_viewPreferences.SelectedValues);
            // Re-evaluates the bound view against the loaded filters; it does nothing before a
            // view exists.
            _dataView?.Refresh();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
        }

        private static Dictionary<string, List<string>> CloneSelectedValueFilters(
            IReadOnlyDictionary<string, List<string>>? source)
        {
            // A missing map gives an empty case-insensitive dictionary.
            if (source is null)
            {
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }

            // Drops null or empty lists and removes duplicate values case-insensitively, keeping
            // the first spelling. For example, Party [A, a, B] and City [] become just Party [A,
            // B].
            return source
                .Where(pair => pair.Value is not null && pair.Value.Count > 0)
                .ToDictionary(
                    pair => pair.Key,
                    pair => pair.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                    StringComparer.OrdinalIgnoreCase);
        }

        private void ApplyColumnFilterHeaders()
        {
            // Returns when there is no grid or only the SRNO column.
            if (MainDataGrid is null || MainDataGrid.Columns.Count <= 1)
            {
                return;
            }

            // Keep this aligned with the physical column rule: hidden columns do not receive filter buttons.
            List<DataGridColumnConfig> visibleConfigs = _columnConfigs
                .Where(config => config.IsVisible)
                .OrderBy(config => config.DisplayOrder)
                .ToList();

            // Skip column 0 (SRNO): it shows the live row number and has no config, filter or Uid.
            for (int index = 1; index < MainDataGrid.Columns.Count; index++)
            {
                DataGridColumn column = MainDataGrid.Columns[index];

                // Prefer the persisted Uid property name for matching. Falls back to position-based
                // matching for legacy saved configs that pre-date Uid stamping.
                string? propertyName = (column.Header as FrameworkElement)?.Uid;
                // Matches by Uid when it is present. Otherwise the grid position is used: column
                // index 3 maps to the third visible config in DisplayOrder.
                DataGridColumnConfig? config = !string.IsNullOrWhiteSpace(propertyName)
                    ? _columnConfigs.FirstOrDefault(candidate => string.Equals(candidate.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))
                    : index - 1 < visibleConfigs.Count ? visibleConfigs[index - 1] : null;
                if (config is null)
                {
                    continue;
                }

                // Non-filterable columns get a plain label, still stamped with a Uid so later
                // lookups find their config.
                if (!config.IsFilterable)
                {
                    column.Header = new TextBlock
                    {
                        Text = config.Header,
                        Uid = config.PropertyName, // Stamp Uid so settings round-trip can match the column
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    continue;
                }

                // A column counts as filtered if it has a text filter or a value selection.
                bool hasFilter = _currentFilters.ContainsKey(config.PropertyName)
                    || _selectedValueFilters.ContainsKey(config.PropertyName);

                // Always use the two-cell grid (header text | filter button) on filterable columns
                // so Uid stamping is consistent and column-filter buttons appear on every list.
                var headerPresenter = new Grid
                {
                    MinWidth = 24,
                    Uid = config.PropertyName // Stamp Uid so settings round-trip can match the column
                };
                // The star column holds the header text and the auto column holds the filter
                // button.
                headerPresenter.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerPresenter.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

                var headerText = new TextBlock
                {
                    Text = config.Header,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(headerText, 0);
                headerPresenter.Children.Add(headerText);

                // An active filter shows the filled arrow in bold blue; otherwise the outline
                // arrow shows in grey.
                var filterButton = new Button
                {
                    Content = hasFilter ? "▼" : "▾",
                    Tag = config.PropertyName,
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = hasFilter ? Brushes.DodgerBlue : Brushes.DimGray,
                    FontWeight = hasFilter ? FontWeights.Bold : FontWeights.Normal,
                    Focusable = false,
                    ToolTip = hasFilter ? $"Filter active on {config.Header}" : $"Filter {config.Header}"
                };

                // Only the filter button opens the filter window; clicking the header text keeps normal
                // sorting/resize behavior.
                filterButton.Click += ColumnFilterButton_Click;
                Grid.SetColumn(filterButton, 1);
                headerPresenter.Children.Add(filterButton);

                column.Header = headerPresenter;
            }
        }

        private void ColumnFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not also reach the column header and sort it.
            e.Handled = true;
            // Tag is set to PropertyName on every column filter button (see
            // ApplyColumnFilterHeaders). Match configs by PropertyName rather than position so the
            // dropdown can't accidentally pick the wrong config if visible configs reorder.
            if (sender is not Button { Tag: string propertyName })
            {
                return;
            }

            // Returns when no config matches the button's property or no rows are loaded.
            DataGridColumnConfig? config = _columnConfigs.FirstOrDefault(column =>
                string.Equals(column.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
            if (config == null || _fullDataSource == null)
            {
                return;
            }

            _fastCache ??= new FastGridDataCache(_columnConfigs);
            // Options come from the full row list rather than the filtered view, so values hidden
            // by other filters or by the inactive setting can still be chosen.
            List<string> values = _fullDataSource
                .Select(row => _fastCache.GetText(row, propertyName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Party columns also offer every active party name, even names with no loaded rows.
            if (TransactionListPartyFilter.IsPartyFilterProperty(propertyName))
            {
                values = MergePartyFilterOptions(values);
            }

            // The current selection is passed in so the window opens with those values chosen.
            _selectedValueFilters.TryGetValue(propertyName, out List<string>? currentSelection);
            var filterWindow = new DataGridColumnFilterWindow(config.Header, values, currentSelection);
            Window? owner = Window.GetWindow(this);
            // Sets the owner only when a distinct hosting window exists.
            if (owner is not null && owner != filterWindow)
            {
                filterWindow.Owner = owner;
            }

            // Cancelling the dialog leaves all filters unchanged.
            if (filterWindow.ShowDialog() != true)
            {
                return;
            }

            // Any text filter on this column is dropped, so after the dialog the column holds at
            // most a value selection.
            _currentFilters.Remove(propertyName);
            if (filterWindow.ClearFilterRequested || filterWindow.SelectedValues.Count == 0)
            {
                _selectedValueFilters.Remove(propertyName);
            }
            else
            {
                _selectedValueFilters[propertyName] = filterWindow.SelectedValues.ToList();
            }

            // Party filter changes pass the reload flag, so the host is notified instead of the
            // view being refreshed here.
            ApplyColumnFiltersAndSave(TransactionListPartyFilter.IsPartyFilterProperty(propertyName));
        }

        private void ClearAllFilters_Click(object sender, RoutedEventArgs e)
        {
            // Checked before clearing, so the host is asked to reload only if a party filter was
            // among those removed.
            bool reloadForPartyFilter = _selectedValueFilters.Keys.Any(TransactionListPartyFilter.IsPartyFilterProperty);
            _currentFilters.Clear();
            _selectedValueFilters.Clear();
            ApplyColumnFiltersAndSave(reloadForPartyFilter);
        }

        public void ClearFiltersForSavedEntry()
        {
            // _searchText is cleared directly as well, because the TextChanged search is debounced
            // and the apply below must see an empty search now.
            SearchTextBox.Clear();
            _searchText = string.Empty;
            _currentFilters.Clear();
            _selectedValueFilters.Clear();
            ApplyColumnFiltersAndSave();
        }

        private void ClearColumnFilter(string propertyName)
        {
            // Removes both filter kinds for the property; the filter chip calls this when clicked.
            _currentFilters.Remove(propertyName);
            _selectedValueFilters.Remove(propertyName);
            ApplyColumnFiltersAndSave(TransactionListPartyFilter.IsPartyFilterProperty(propertyName));
        }

        private void ApplyColumnFiltersAndSave(bool reloadList = false)
        {
            // Preferences get copies, so later edits to the live dictionaries are not saved until
            // this runs again.
            _viewPreferences.Filters = new Dictionary<string, string>(_currentFilters, StringComparer.OrdinalIgnoreCase);
            _viewPreferences.SelectedValues = CloneSelectedValueFilters(_selectedValueFilters);
            if (!string.IsNullOrWhiteSpace(_storageKey))
            {
                GridViewPreferencesService.Save(_storageKey, _viewPreferences);
            }

            // When a reload is requested, the view is not refreshed. Only the headers, the summary
            // and the ColumnFiltersChanged event are updated.
            if (reloadList)
            {
                ApplyColumnFilterHeaders();
                UpdateFilterSummary();
                ColumnFiltersChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Otherwise the view is refreshed, then the headers, summary and totals follow.
            _dataView?.Refresh();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
            QueueTotalsUpdate();
        }

        private static List<string> MergePartyFilterOptions(IEnumerable<string> currentRowValues)
        {
            // Case-insensitive, so values differing only in case appear once. A null row value
            // becomes an empty string.
            var mergedValues = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string? value in currentRowValues)
            {
                mergedValues.Add(value ?? string.Empty);
            }

            try
            {
                using MasterDbContext context = App.Services
                    .GetRequiredService<IDatabaseManager>()
                    .GetMasterContext();
                foreach (string partyName in TransactionListPartyFilter.LoadAllActivePartyNames(context))
                {
                    mergedValues.Add(partyName);
                }
            }
            catch
            {
                // Keep the dropdown usable from loaded rows if the master convenience lookup is unavailable.
            }

            return mergedValues.ToList();
        }

        private void UpdateFilterSummary()
        {
            if (FilterSummaryBar is null || ActiveFiltersPanel is null)
            {
                return;
            }

            // One entry per filtered property, whichever dictionary holds it.
            List<string> filteredPropertyNames = _currentFilters.Keys
                .Concat(_selectedValueFilters.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            ActiveFiltersPanel.Children.Clear();

            foreach (string propertyName in filteredPropertyNames)
            {
                // Uses the column header when a config matches, otherwise the property name.
                string header = _columnConfigs.FirstOrDefault(column => string.Equals(column.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))?.Header
                    ?? propertyName;
                string value;
                // A value selection takes precedence over a text filter. One or two values are
                // listed, with an empty value shown as "(Blanks)"; three or more show as a count.
                // For example, [North, ""] shows "North, (Blanks)" and [North, South, East] shows
                // "3 values".
                if (_selectedValueFilters.TryGetValue(propertyName, out List<string>? selectedValues) && selectedValues.Count > 0)
                {
                    value = selectedValues.Count <= 2
                        ? string.Join(", ", selectedValues.Select(selected => string.IsNullOrEmpty(selected) ? "(Blanks)" : selected))
                        : $"{selectedValues.Count} values";
                }
                else
                {
                    value = _currentFilters.TryGetValue(propertyName, out var text) ? $"contains {text}" : string.Empty;
                }

                var chip = new Button
                {
                    Content = $"{header}: {value}  ×",
                    Tag = propertyName,
                    Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(151, 190, 232)),
                    ToolTip = $"Clear {header} filter"
                };
                // Each chip captures its own property name and clears that column's filters when
                // clicked.
                chip.Click += (_, _) => ClearColumnFilter(propertyName);
                ActiveFiltersPanel.Children.Add(chip);
            }

            bool hasFilters = filteredPropertyNames.Count > 0;
            FilterSummaryBar.Visibility = hasFilters ? Visibility.Visible : Visibility.Collapsed;

            if (FilteredCountText != null)
            {
                // The shown count falls back to the list size when no view exists. Both counts
                // exclude rows hidden by the inactive setting.
                int filteredCount = _dataView?.Count ?? _originalDataSource?.Count ?? 0;
                int totalCount = _originalDataSource?.Count ?? 0;
                FilteredCountText.Text = $"Showing {filteredCount} of {totalCount}";
            }
        }

        private void PopulateSearchFieldCombo()
        {
            if (SearchFieldCombo == null)
            {
                return;
            }

            // The first item has an empty Tag and means search all columns; the SRNO column is
            // never offered.
            SearchFieldCombo.Items.Clear();
            SearchFieldCombo.Items.Add(new ComboBoxItem { Content = "All Columns", Tag = string.Empty });
            foreach (DataGridColumnConfig column in _columnConfigs.Where(c => c.IsVisible
                     && !string.Equals(c.Header, "SRNO", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.DisplayOrder))
            {
                SearchFieldCombo.Items.Add(new ComboBoxItem { Content = column.Header, Tag = column.PropertyName });
            }

            // The property is also reset directly, in case setting the index raises no selection
            // change.
            SearchFieldCombo.SelectedIndex = 0;
            _searchFieldProperty = string.Empty;
        }

        private void SearchFieldCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SearchFieldCombo.SelectedItem is ComboBoxItem item)
            {
                // Records the property even during initialisation.
                _searchFieldProperty = item.Tag?.ToString() ?? string.Empty;
            }

            if (_isInitializingData)
            {
                return;
            }

            // Outside initialisation, a field change searches immediately rather than waiting for
            // the debounce.
            _searchDebounceTimer.Stop();
            ApplySearchCore();
        }

        private void SearchFieldCombo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the dropdown is open, arrow keys stay with the dropdown.
            if (SearchFieldCombo.IsDropDownOpen)
            {
                return;
            }

            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: true))
            {
                e.Handled = true;
            }
        }

        private void SearchTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                // Text is trimmed, so leading and trailing spaces never affect matching. The
                // placeholder shows only while the search is blank.
                _searchText = textBox.Text?.Trim() ?? string.Empty;
                if (FindName("SearchPlaceholder") is TextBlock searchPlaceholder)
                {
                    searchPlaceholder.Visibility = string.IsNullOrWhiteSpace(_searchText)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }

                ApplySearch();
            }
        }

        private void ApplySearch()
        {
            // Restarting the timer means typing "abc" quickly triggers one search 150 ms after the
            // last key.
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private void ApplySearchCore()
        {
            // If no rows came through Initialize but the grid already has an ItemsSource, those
            // items are adopted as the row list and bound.
            if (_originalDataSource == null)
            {
                if (MainDataGrid.ItemsSource == null)
                {
                    return;
                }

                _originalDataSource = MainDataGrid.ItemsSource.Cast<object>().ToList();
                BindGridView();
            }

            if (_dataView == null)
            {
                BindGridView();
            }

            // Recorded before the refresh, so the deferred step moves focus to the grid only when
            // the user was not typing in the search box.
            bool searchBoxFocused = SearchTextBox?.IsKeyboardFocusWithin == true;

            _dataView?.Refresh();
            UpdateFilterSummary();
            UpdateBrowseNavigation();
            QueueTotalsUpdate();

            // The first match is selected at Loaded priority, after the refreshed rows have been
            // generated. An empty result leaves the selection unchanged.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (_dataView == null || _dataView.IsEmpty)
                {
                    return;
                }

                MainDataGrid.SelectedIndex = 0;
                MainDataGrid.ScrollIntoView(MainDataGrid.SelectedItem);
                UpdateBrowseNavigation();

                if (!searchBoxFocused)
                {
                    MainDataGrid.Focus();
                }
            }));
        }

        private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Toolbar shortcuts such as F2, F3, F5 and Enter work while the search box has focus.
            if (TryInvokeToolbarShortcut(e))
            {
                e.Handled = true;
                return;
            }
        }

        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Escape clears a non-empty search and is consumed. With an empty search it stays
            // unhandled and passes on to the host.
            if (e.Key == Key.Escape)
            {
                if (sender is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.Text))
                {
                    textBox.Text = "";
                    _searchText = "";
                    ApplySearch();
                    e.Handled = true;
                    return;
                }

                e.Handled = false;
                return;
            }

            // Arrow, page and Ctrl+Home/End keys in the search box move the grid selection.
            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: true))
            {
                e.Handled = true;
                return;
            }
        }

        private bool TryHandleSelectionNavigationKey(Key key, bool fromSearchArea)
        {
            // With no items, every key falls through to its normal handling.
            if (MainDataGrid.Items.Count == 0)
            {
                return false;
            }

            bool controlPressed = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // In the search box, plain Home and End keep moving the text caret; only Ctrl+Home and
            // Ctrl+End jump rows.
            if (fromSearchArea)
            {
                if (key is Key.Home or Key.End)
                {
                    if (!controlPressed)
                    {
                        return false;
                    }
                }
            }

            switch (key)
            {
                // Up and Down wrap around the ends; page keys stop at the first or last row.
                case Key.Down:
                    NavigateGridSelection(1, wrap: true);
                    return true;
                case Key.Up:
                    NavigateGridSelection(-1, wrap: true);
                    return true;
                case Key.PageDown:
                    NavigateGridSelection(GetPageRowCount());
                    return true;
                case Key.PageUp:
                    NavigateGridSelection(-GetPageRowCount());
                    return true;
                case Key.Home:
                    SelectGridIndex(0);
                    return true;
                case Key.End:
                    SelectGridIndex(MainDataGrid.Items.Count - 1);
                    return true;
                default:
                    return false;
            }
        }

        private void NavigateGridSelection(int delta, bool wrap = false)
        {
            if (MainDataGrid.Items.Count == 0)
            {
                return;
            }

            int selectedIndex = MainDataGrid.SelectedIndex;
            // With no selection, forward moves start at -1 and backward moves start at Count, so
            // the first Down selects row 0 and the first Up selects the last row.
            if (selectedIndex < 0)
            {
                selectedIndex = delta >= 0 ? -1 : MainDataGrid.Items.Count;
            }

            int nextIndex = selectedIndex + delta;
            // Wrapping example with 10 items: index 9 plus 1 becomes 0. Without wrapping,
            // SelectGridIndex clamps instead, so 8 plus 15 becomes 9.
            if (wrap)
            {
                if (nextIndex >= MainDataGrid.Items.Count)
                {
                    nextIndex = 0;
                }
                else if (nextIndex < 0)
                {
                    nextIndex = MainDataGrid.Items.Count - 1;
                }
            }

            SelectGridIndex(nextIndex);
        }

        private void SelectGridIndex(int index)
        {
            if (MainDataGrid.Items.Count == 0)
            {
                UpdateBrowseNavigation();
                return;
            }

            // Clamps into range. For example, -3 becomes 0, and 50 in a 10-row grid becomes 9.
            int clampedIndex = Math.Max(0, Math.Min(index, MainDataGrid.Items.Count - 1));
            MainDataGrid.SelectedIndex = clampedIndex;
            if (MainDataGrid.SelectedItem != null)
            {
                MainDataGrid.ScrollIntoView(MainDataGrid.SelectedItem);
            }

            UpdateBrowseNavigation();
        }

        private int GetPageRowCount()
        {
            // Uses 24 when RowHeight is unset or not positive, and reserves 32 px for the header.
            // For example, 400 px tall gives 368 / 24 = 15 whole rows, less one, so 14; the result
            // is never below 1.
            double rowHeight = MainDataGrid.RowHeight > 0 ? MainDataGrid.RowHeight : 24;
            double visibleHeight = Math.Max(rowHeight, MainDataGrid.ActualHeight - 32);
            return Math.Max(1, (int)(visibleHeight / rowHeight) - 1);
        }

        private bool ItemMatchesSearch(object item, string searchText)
        {
            // A blank search returns false, so this never works as a match-all test.
            if (item == null || string.IsNullOrWhiteSpace(searchText))
            {
                return false;
            }

            string lower = searchText.ToLowerInvariant();
            // With no field chosen, the row matches if any visible column contains the text.
            // Otherwise only the chosen property is tested, using its config's display member when
            // a config exists.
            if (string.IsNullOrWhiteSpace(_searchFieldProperty))
            {
                foreach (DataGridColumnConfig column in _columnConfigs.Where(c => c.IsVisible))
                {
                    if (PropertyValueContains(item, column.PropertyName, column.DisplayMemberPath, lower))
                    {
                        return true;
                    }
                }

                return false;
            }

            DataGridColumnConfig? selected = _columnConfigs.FirstOrDefault(c =>
                string.Equals(c.PropertyName, _searchFieldProperty, StringComparison.OrdinalIgnoreCase));
            return PropertyValueContains(item, _searchFieldProperty, selected?.DisplayMemberPath, lower);
        }

        private static bool PropertyValueContains(object item, string propertyName, string? displayMemberPath, string searchLower)
        {
            try
            {
                object? value = GetPropertyValue(item, propertyName, displayMemberPath);
                if (value == null)
                {
                    return false;
                }

                // Dates are tested in both day-first and ISO forms, so "03/2024" and "2024-03"
                // both match a date in March 2024.
                if (value is DateTime dateValue)
                {
                    return dateValue.ToString("dd/MM/yyyy").Contains(searchLower, StringComparison.OrdinalIgnoreCase)
                        || dateValue.ToString("yyyy-MM-dd").Contains(searchLower, StringComparison.OrdinalIgnoreCase);
                }

                // Other values are compared through ToString, ignoring case.
                return value.ToString()?.Contains(searchLower, StringComparison.OrdinalIgnoreCase) == true;
            }
            catch
            {
                // Any reflection or conversion error counts as no match.
                return false;
            }
        }

        private static object? GetPropertyValue(object item, string propertyName, string? displayMemberPath)
        {
            object? current = item;
            // Walks a dotted path using case-insensitive public instance properties. A null value
            // or a missing property at any step gives null.
            foreach (string part in propertyName.Split('.'))
            {
                if (current == null)
                {
                    return null;
                }

                PropertyInfo? property = current.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    return null;
                }

                current = property.GetValue(current);
            }

            if (current == null)
            {
                return null;
            }

            // An object value other than a string is replaced by its display member property when
            // one is set and exists. Otherwise its Name property is used if present. For example,
            // a customer object whose Name is "North Store" searches as "North Store".
            if (!string.IsNullOrWhiteSpace(displayMemberPath) && current.GetType().IsClass && current.GetType() != typeof(string))
            {
                PropertyInfo? displayProperty = current.GetType().GetProperty(displayMemberPath, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (displayProperty != null)
                {
                    current = displayProperty.GetValue(current);
                }
            }
            else if (current.GetType().IsClass && current.GetType() != typeof(string))
            {
                PropertyInfo? nameProperty = current.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (nameProperty != null)
                {
                    current = nameProperty.GetValue(current);
                }
            }

            return current;
        }


        private void MainDataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            // Rows are recycled, so the SRNO and lock style are set on every load.
            DataGridRow row = e.Row;
            object item = row.Item;
            DataGridListVirtualization.ApplySrno(row, MainDataGrid);
            MasterLockService.ApplyLockedRowStyle(row, item);

            // Paints only while the row still holds the same item, because recycling can hand the
            // row a new item before the deferred pass runs.
            void PaintWithMappedCells()
            {
                if (ReferenceEquals(row.Item, item))
                {
                    // The outer map is saved and restored, so a nested paint does not leave a
                    // stale map behind.
                    Dictionary<DataGridColumn, DataGridCell>? outerRowCells = _rowCells;
                    // Builds the cell map once per paint, so each GetCell call is a dictionary
                    // lookup.
                    _rowCells = MapRowCells(row);
                    try
                    {
                        PaintLoadedRow(row, item);
                    }
                    finally
                    {
                        _rowCells = outerRowCells;
                    }
                }
            }

            // Paints once now and again at Loaded priority, when the row's cells have been
            // generated.
            PaintWithMappedCells();
            row.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(PaintWithMappedCells));
        }

        private void PaintLoadedRow(DataGridRow row, object item)
        {
            // On retail lists, a pending tint left on cells by a recycled row is removed first.
            if (UsesRetailPendingTint)
            {
                ClearRetailPendingCellTint(row);
            }

            // Unlocked rows get the alert brush; a retail sale with a pending payment gets the
            // retail pending brush instead. Locked rows have the alert tint cleared.
            if (!MasterLockService.IsEntityLocked(item))
            {
                ListRowAlerts.Apply(row, item is SalesInvoice { IsRetailSale: true, HasRetailPendingPayment: true }
                    ? VoucherListHighlightHelper.RetailPendingRowBrush
                    : _rowAlerts?.RowBrush(item));
            }
            else
            {
                ListRowAlerts.Apply(row, null);
            }

            // A challan status tint is applied after the alert, and only to unlocked rows whose
            // status has a brush.
            if (!MasterLockService.IsEntityLocked(item)
                && ChallanStatusDisplayHelper.TryGetChallanStatus(item, out ChallanStatus challanStatus))
            {
                Brush? statusBrush = ChallanStatusDisplayHelper.RowBrush(challanStatus);
                if (statusBrush is not null)
                {
                    ChallanStatusDisplayHelper.ApplyRowTint(row, statusBrush);
                }
            }

            // Cell tints come last, so they sit over the row tints set above.
            ApplyVoucherListHighlights(row, item);
            ApplyAuditCountCellTints(row, item);
            ApplySettledCellTint(row, item);
        }

        private bool UsesRetailPendingTint
        {
            get
            {
                // Any storage key containing "Retail", in any case, turns on pending-tint cleanup.
                return _storageKey.Contains("Retail", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void ClearRetailPendingCellTint(DataGridRow row)
        {
            void Clear()
            {
                // A pending retail credit note keeps its tint.
                if (row.Item is CreditNote { IsRetailSale: true, HasRetailPendingPayment: true })
                {
                    return;
                }

                foreach (DataGridColumn column in MainDataGrid.Columns)
                {
                    DataGridCell? cell = GetCell(row, column);
                    // Only backgrounds that are the shared pending brush instance are cleared, so
                    // other cell tints stay.
                    if (cell is not null && ReferenceEquals(cell.Background, VoucherListHighlightHelper.RetailPendingRowBrush))
                    {
                        cell.ClearValue(Control.BackgroundProperty);
                    }
                }
            }

            Clear();
        }

        private void ApplyAuditCountCellTints(DataGridRow row, object item)
        {
            // Unsubscribe then subscribe, so repainting a recycled row never stacks handlers.
            row.Selected -= AuditRow_SelectionChanged;
            row.Unselected -= AuditRow_SelectionChanged;
            row.Selected += AuditRow_SelectionChanged;
            row.Unselected += AuditRow_SelectionChanged;

            if (item is null)
            {
                return;
            }

            // Only items implementing IDocumentUserAudit are tinted.
            if (item is not ObtaVex.Models.Shared.IDocumentUserAudit audit)
            {
                return;
            }

            void Paint()
            {
                if (!ReferenceEquals(row.Item, item))
                {
                    return;
                }

                foreach (DataGridColumn column in MainDataGrid.Columns)
                {
                    string? propertyName = FindColumnConfig(column)?.PropertyName;
                    // Modified when ModifyCount is above 0; reprinted when PrintCount is above 1,
                    // so a single print is not tinted.
                    Brush? brush = propertyName switch
                    {
                        "ModifyCount" when audit.ModifyCount > 0 => ListRowAlerts.ModifiedBrush,
                        "PrintCount" when audit.PrintCount > 1 => ListRowAlerts.ReprintedBrush,
                        _ => null
                    };

                    // Only the two audit columns are considered.
                    if (propertyName is not ("ModifyCount" or "PrintCount"))
                    {
                        continue;
                    }

                    DataGridCell? cell = GetCell(row, column);
                    if (cell is null)
                    {
                        continue;
                    }

                    // Selected rows and selected cells lose the tint, so the selection highlight
                    // shows.
                    if (brush is not null && !row.IsSelected && !cell.IsSelected)
                    {
                        cell.Background = brush;
                    }
                    else
                    {
                        cell.ClearValue(Control.BackgroundProperty);
                    }
                }
            }

            Paint();
        }

        private void ApplySettledCellTint(DataGridRow row, object item)
        {
            void Paint()
            {
                if (!ReferenceEquals(row.Item, item))
                {
                    return;
                }

                // Reads any public string "Settled" property by reflection. Items without one read
                // as null, and their settled cells are cleared.
                string? settled = item?.GetType().GetProperty("Settled")?.GetValue(item) as string;
                foreach (DataGridColumn column in MainDataGrid.Columns)
                {
                    if (FindColumnConfig(column)?.PropertyName != "Settled")
                    {
                        continue;
                    }

                    DataGridCell? cell = GetCell(row, column);
                    if (cell is null)
                    {
                        continue;
                    }

                    // "Yes" in any case tints the cell; any other value clears it.
                    if (string.Equals(settled, "Yes", StringComparison.OrdinalIgnoreCase))
                    {
                        cell.Background = ListRowAlerts.SettledBrush;
                    }
                    else
                    {
                        cell.ClearValue(Control.BackgroundProperty);
                    }
                }
            }

            Paint();
        }

        private void AuditRow_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Selected and Unselected bubble up from cells, so only the row's own selection change
            // repaints it.
            if (!ReferenceEquals(sender, e.OriginalSource)
                || sender is not DataGridRow row)
            {
                return;
            }

            ApplyAuditCountCellTints(row, row.Item);
        }

        private void ApplyVoucherListHighlights(DataGridRow row, object item)
        {
            // A pending retail sale already carries its row brush from PaintLoadedRow.
            if (item is SalesInvoice { IsRetailSale: true, HasRetailPendingPayment: true })
            {
                return;
            }

            // A pending retail credit note gets the pending tint on its whole row.
            if (item is CreditNote { IsRetailSale: true, HasRetailPendingPayment: true } creditNote)
            {
                ChallanStatusDisplayHelper.ApplyRowTint(row, VoucherListHighlightHelper.RetailPendingRowBrush);
                return;
            }

            if (item is ReceiptVoucher receipt)
            {
                // Cash if the mode is a cash mode or the account is a cash mode account. Bank if
                // the mode is a bank mode or, when not cash, a bank party id above 0 is set.
                bool isCash = VoucherListHighlightHelper.IsCashMode(receipt.Mode)
                    || receipt.IsCashModeAccount;
                bool isBank = VoucherListHighlightHelper.IsBankMode(receipt.Mode)
                    || (!isCash && receipt.BankPartyId is > 0);
                ApplyVoucherListCellTints(row, receipt.HasUnadjustedBillToBillRemark, isCash, isBank);
                return;
            }

            if (item is PaymentVoucher payment)
            {
                bool isCash = VoucherListHighlightHelper.IsCashMode(payment.Mode)
                    || payment.IsCashModeAccount;
                bool isBank = VoucherListHighlightHelper.IsBankMode(payment.Mode)
                    || (!isCash && payment.BankPartyId is > 0);
                ApplyVoucherListCellTints(row, payment.HasUnadjustedBillToBillRemark, isCash, isBank);
                return;
            }

            if (item is JournalVoucher journal)
            {
                // Journals have no mode, so only the remark highlight can apply.
                ApplyVoucherListCellTints(row, journal.HasUnadjustedBillToBillRemark, false, false);
            }
        }

        /// <summary>
        /// Shows or hides retail pay columns, names them from the retail payment settings,
        /// and keeps the filter layout in sync.
        /// </summary>
        public void ApplyRetailPaymentModeColumns(string retailScreenKey)
        {
            try
            {
                // Falls back to the retail sales invoice settings when the given screen has
                // payment modes off or no slots.
                TransactionEntrySettings settings = TransactionEntrySettingsService.GetSettings(retailScreenKey);
                if (!settings.RetailPaymentModesEnabled || settings.RetailPaymentSlots is null || settings.RetailPaymentSlots.Count == 0)
                {
                    settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");
                }

                bool show = settings.RetailPaymentModesEnabled;
                // Only this many slots show. For example, 3 active slots show Pay1 to Pay3 and
                // collapse Pay4 and Pay5; with modes off, all five collapse.
                int activeSlots = show
                    ? RetailPaymentAllocationHelper.NormalizeSlots(settings.RetailPaymentSlots).Count(s => s.IsActive)
                    : 0;
                string[] headers = RetailPaymentAllocationHelper.GetRegisterColumnHeaders(settings.RetailPaymentSlots);

                for (int slotIndex = 0; slotIndex < 5; slotIndex++)
                {
                    string propertyName = $"Pay{slotIndex + 1}";

                    // The config is updated as well as the live column, so later header rebuilds
                    // and saves use the new header and visibility.
                    DataGridColumnConfig? config = _columnConfigs.FirstOrDefault(
                        c => string.Equals(c.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
                    if (config is not null)
                    {
                        config.Header = headers[slotIndex];
                        config.IsVisible = show && slotIndex < activeSlots;
                    }

                    // Finds the column by header Uid, header text or SortMemberPath.
                    DataGridColumn? column = MainDataGrid.Columns.FirstOrDefault(c =>
                        string.Equals((c.Header as FrameworkElement)?.Uid, propertyName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Header?.ToString(), propertyName, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.SortMemberPath, propertyName, StringComparison.OrdinalIgnoreCase));
                    if (column is not null)
                    {
                        column.Visibility = show && slotIndex < activeSlots ? Visibility.Visible : Visibility.Collapsed;
                        // For a header element, the first TextBlock inside it is renamed; a plain
                        // header is replaced with the new text.
                        if (column.Header is FrameworkElement headerPresenter)
                        {
                            TextBlock? label = FindVisualChild<TextBlock>(headerPresenter);
                            if (label is not null)
                            {
                                label.Text = headers[slotIndex];
                            }
                        }
                        else
                        {
                            column.Header = headers[slotIndex];
                        }
                    }
                }

                // Headers are rebuilt from the updated configs, so the filter buttons and Uids
                // match.
                ApplyColumnFilterHeaders();
            }
            catch
            {
                // Keep generic list behaviour when retail payment settings cannot be read.
            }
        }

        private void ApplyVoucherListCellTints(
            DataGridRow row,
            bool highlightRemark,
            bool isCash,
            bool isBank)
        {
            // Handlers are removed before being added, so reused rows keep one subscription each.
            row.Loaded -= VoucherListRow_Loaded;
            row.Selected -= VoucherListRow_SelectionChanged;
            row.Unselected -= VoucherListRow_SelectionChanged;
            // The flags are stored on the row, so the Loaded and selection handlers can repaint
            // without reading the item again.
            row.Tag = new VoucherListRowTintState(highlightRemark, isCash, isBank);
            row.Loaded += VoucherListRow_Loaded;
            row.Selected += VoucherListRow_SelectionChanged;
            row.Unselected += VoucherListRow_SelectionChanged;
            // A row that is not loaded yet is painted by its Loaded handler.
            if (row.IsLoaded)
            {
                ApplyVoucherListRowTintState(row);
            }
        }

        private void VoucherListRow_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is DataGridRow row)
            {
                ApplyVoucherListRowTintState(row);
            }
        }

        private void VoucherListRow_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Only the row's own selection change repaints it, not one that bubbles up from a
            // cell.
            if (ReferenceEquals(sender, e.OriginalSource)
                && sender is DataGridRow row)
            {
                ApplyVoucherListRowTintState(row);
            }
        }

        private void ApplyVoucherListRowTintState(DataGridRow row)
        {
            if (row.Tag is not VoucherListRowTintState state)
            {
                return;
            }

            // Cash takes precedence when both flags are set.
            Brush? modeBrush = state.IsCash
                ? VoucherListHighlightHelper.CashModeBrush
                : state.IsBank
                    ? VoucherListHighlightHelper.BankModeBrush
                    : null;

            foreach (DataGridColumn column in MainDataGrid.Columns)
            {
                string header = column.Header?.ToString() ?? string.Empty;
                string propertyName = FindColumnConfig(column)?.PropertyName ?? string.Empty;
                bool isRemarkColumn = propertyName.Equals("Narration", StringComparison.OrdinalIgnoreCase)
                    || propertyName.Equals("Remark", StringComparison.OrdinalIgnoreCase);
                // Mode columns are matched by property name or header text.
                bool isModeColumn = propertyName.Equals("Mode", StringComparison.OrdinalIgnoreCase)
                    || propertyName.Equals("ModeAccountName", StringComparison.OrdinalIgnoreCase)
                    || propertyName.Contains("ModeAccount", StringComparison.OrdinalIgnoreCase)
                    || header.Equals("Mode", StringComparison.OrdinalIgnoreCase)
                    || header.Contains("Mode Account", StringComparison.OrdinalIgnoreCase)
                    || header.Contains("Cash/Bank", StringComparison.OrdinalIgnoreCase);

                if (!isRemarkColumn && !isModeColumn)
                {
                    continue;
                }

                DataGridCell? cell = GetCell(row, column);
                if (cell is null)
                {
                    continue;
                }

                // Remark columns get the unadjusted brush only when flagged, and mode columns get
                // the cash or bank brush.
                Brush? cellBrush = isRemarkColumn && state.HighlightRemark
                    ? VoucherListHighlightHelper.UnadjustedRemarkBrush
                    : isModeColumn
                        ? modeBrush
                        : null;

                // A cell is cleared only if it holds one of these three brushes, so other tints
                // such as settled or audit stay.
                if (cellBrush is not null && !row.IsSelected && !cell.IsSelected)
                {
                    cell.Background = cellBrush;
                }
                else if (ReferenceEquals(cell.Background, VoucherListHighlightHelper.UnadjustedRemarkBrush)
                    || ReferenceEquals(cell.Background, VoucherListHighlightHelper.CashModeBrush)
                    || ReferenceEquals(cell.Background, VoucherListHighlightHelper.BankModeBrush))
                {
                    cell.ClearValue(Control.BackgroundProperty);
                }
            }
        }

        private static Dictionary<DataGridColumn, DataGridCell> MapRowCells(DataGridRow row)
        {
            var cells = new Dictionary<DataGridColumn, DataGridCell>();
            // Only cells already generated are mapped; any column without a cell is absent from
            // the map, so GetCell returns null for it.
            DataGridCellsPresenter? presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter is null)
            {
                return cells;
            }

            int count = presenter.ItemContainerGenerator.Items.Count;
            for (int index = 0; index < count; index++)
            {
                if (presenter.ItemContainerGenerator.ContainerFromIndex(index) is DataGridCell cell
                    && cell.Column is not null)
                {
                    cells[cell.Column] = cell;
                }
            }

            return cells;
        }

        private DataGridCell? GetCell(DataGridRow row, DataGridColumn column)
        {
            // During a paint the prepared map is used; otherwise the row's cells are scanned for
            // the column.
            if (_rowCells is not null)
            {
                return _rowCells.TryGetValue(column, out DataGridCell? cachedCell) ? cachedCell : null;
            }

            DataGridCellsPresenter? presenter = FindVisualChild<DataGridCellsPresenter>(row);
            if (presenter is null)
            {
                return null;
            }

            int count = presenter.ItemContainerGenerator.Items.Count;
            for (int index = 0; index < count; index++)
            {
                if (presenter.ItemContainerGenerator.ContainerFromIndex(index) is DataGridCell cell
                    && ReferenceEquals(cell.Column, column))
                {
                    return cell;
                }
            }

            return null;
        }

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first search, checking each child before its descendants, returning the first
            // match.
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < count; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                T? descendant = FindVisualChild<T>(child);
                if (descendant is not null)
                {
                    return descendant;
                }
            }

            return null;
        }

        private void MainDataGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            // Reordering saves the layout through the same debounce as width changes.
            QueueLayoutSave();
        }

        /// <summary>
        /// Reads the grid's current layout back into <see cref="_columnConfigs"/> and persists it.
        /// Runs from the debounced layout-save timer (column reorder or width change) and when the
        /// control unloads, so display order and width round-trip between visits.
        ///
        /// Reads directly from <c>MainDataGrid.Columns</c>, including collapsed columns, and leaves
        /// each config's <c>IsVisible</c> flag untouched.
        /// </summary>
        private void SaveColumnOrder()
        {
            for (int index = 0; index < MainDataGrid.Columns.Count; index++)
            {
                DataGridColumn column = MainDataGrid.Columns[index];
                DataGridColumnConfig? config = FindColumnConfig(column);
                if (config is not null)
                {
                    // DisplayOrder mirrors current display index. Persisting it lets the next page
                    // visit reconstruct the same left-to-right ordering instead of reverting to
                    // property declaration order.
                    config.DisplayOrder = column.DisplayIndex >= 0 ? column.DisplayIndex : index;
                    // A width is stored only once the column has rendered, and always as pixels.
                    // For example, a star column 180 px wide is saved as 180 Pixel.
                    if (column.ActualWidth > 0)
                    {
                        config.Width = column.ActualWidth;
                        config.WidthUnit = DataGridLengthUnitType.Pixel;
                    }
                }
            }

            if (!string.IsNullOrEmpty(_storageKey))
            {
                DataGridService.SaveColumnConfig<object>(_columnConfigs, _storageKey);
            }
        }

        private void UpdateTotals()
        {
            // The footer is rebuilt from scratch on each call.
            if (FindName("TotalsItemsControl") is not ItemsControl totalsItemsControl)
            {
                return;
            }

            totalsItemsControl.Items.Clear();

            if (MainDataGrid.ItemsSource == null || _columnConfigs.Count == 0)
            {
                return;
            }

            _fastCache ??= new FastGridDataCache(_columnConfigs);
            // The flag is set before reading NumericTotalColumns, so that list reflects the
            // current totals setting.
            _fastCache.NumericTotalDefault = _showTotals;
            if (_fastCache.NumericTotalColumns.Count == 0)
            {
                return;
            }

            // Totals cover only rows that pass the filters; the new-item placeholder is excluded.
            IEnumerable<object> visibleRows = (_dataView ?? MainDataGrid.ItemsSource).Cast<object>()
                .Where(i => i != CollectionView.NewItemPlaceholder);
            if (MainDataGrid.Items.Count == 0)
            {
                return;
            }

            Dictionary<string, decimal> totals = _fastCache.CalculateTotals(visibleRows);
            var totalsGrid = new Grid();

            foreach (DataGridColumn column in MainDataGrid.Columns)
            {
                // Footer columns copy each grid column's width. The rendered width is used when
                // known, then a star width, then a pixel width of at least 50.
                GridLength width = column.ActualWidth > 0
                    ? new GridLength(column.ActualWidth, GridUnitType.Pixel)
                    : column.Width.UnitType == DataGridLengthUnitType.Star
                        ? new GridLength(column.Width.Value, GridUnitType.Star)
                        : new GridLength(Math.Max(50, column.Width.Value), GridUnitType.Pixel);
                totalsGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = width });
            }

            bool hasVisibleTotal = false;
            for (int index = 0; index < MainDataGrid.Columns.Count; index++)
            {
                DataGridColumn column = MainDataGrid.Columns[index];
                DataGridColumnConfig? config = FindColumnConfig(column);
                if (config == null || !totals.TryGetValue(config.PropertyName, out decimal total))
                {
                    // The first column shows the "Total:" label when it has no total of its own.
                    if (index == 0)
                    {
                        var label = new TextBlock
                        {
                            Text = "Total:",
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(5, 2, 5, 2),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(label, index);
                        totalsGrid.Children.Add(label);
                    }

                    continue;
                }

                hasVisibleTotal = true;
                // Types recognised by IsNumericType get two decimals, so 1234.5 shows "1,234.50"
                // in cultures that group with commas; other types show no decimals.
                bool isDecimal = IsNumericType(config.PropertyType);
                var totalText = new TextBlock
                {
                    Text = isDecimal ? total.ToString("N2") : total.ToString("N0"),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(4, 2, 10, 2),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(totalText, index);
                totalsGrid.Children.Add(totalText);
            }

            // The footer row is added only when at least one column has a total.
            if (hasVisibleTotal)
            {
                totalsItemsControl.Items.Add(totalsGrid);
            }
        }

        private DataGridColumnConfig? FindColumnConfig(DataGridColumn column)
        {
            // Persisted Uid gives us a stable per-column key that survives header sanitising
            // (paisa symbols, separators) and refresh in case order/position swaps.
            string? propertyName = (column.Header as FrameworkElement)?.Uid;
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                return _columnConfigs.FirstOrDefault(config =>
                    string.Equals(config.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
            }

            // Legacy fallback for pre-Uid stamped saved grids: match by header text.
            string? headerText = column.Header?.ToString();
            return _columnConfigs.FirstOrDefault(config =>
                string.Equals(config.Header, headerText, StringComparison.OrdinalIgnoreCase));
        }

        private bool hasNumericColumns()
        {
            // True when any config, visible or hidden, has a numeric type.
            return _columnConfigs.Any(c => IsNumericType(c.PropertyType));
        }

        private bool IsNumericType(Type type)
        {
            // Covers int, long, decimal, double and float and their nullable forms. Any other
            // type, and null, gives false.
            if (type == null) return false;
            return type == typeof(int) || type == typeof(int?) ||
                   type == typeof(decimal) || type == typeof(decimal?) ||
                   type == typeof(double) || type == typeof(double?) ||
                   type == typeof(float) || type == typeof(float?) ||
                   type == typeof(long) || type == typeof(long?);
        }

        private void MainDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBrowseNavigation();
        }

        private void MainDataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Rapid clicks on a scrollbar can raise a double-click, so the press location is
            // recorded for the double-click handlers.
            _scrollClick = IsScrollBarClick(e.OriginalSource as DependencyObject);
        }

        private void MainDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The flag is reset here so it applies to one double-click only.
            if (_scrollClick || IsScrollBarClick(e.OriginalSource as DependencyObject))
            {
                _scrollClick = false;
                e.Handled = true;
                return;
            }

            // Header double-clicks are left to the grid.
            if (IsColumnHeaderClick(e.OriginalSource as DependencyObject))
            {
                return;
            }

            // Otherwise the selected row opens through the toolbar's edit shortcut.
            if (TryActivateSelectedRow())
            {
                e.Handled = true;
            }
        }

        private static bool IsColumnHeaderClick(DependencyObject? source)
        {
            // Walks up the visual parents and stops at the grid itself.
            while (source != null)
            {
                if (source is DataGridColumnHeader)
                {
                    return true;
                }

                if (source is DataGrid)
                {
                    break;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        /// <summary>
        /// Enter opens the current row only when this grid owns keyboard context (body, toolbar, or search).
        /// </summary>
        public bool ShouldEnterOpenSelectedRow()
        {
            // Needs a selected row and a closed field dropdown.
            if (MainDataGrid.SelectedItem == null || SearchFieldCombo.IsDropDownOpen)
            {
                return false;
            }

            if (Keyboard.FocusedElement is not DependencyObject focused)
            {
                return false;
            }

            // Focus must be in the search box, the field combo or the grid body.
            return IsSearchAreaFocused() || IsDescendantOf(focused, MainDataGrid);
        }

        /// <summary>
        /// Prints the currently filtered and sorted list (only visible columns, current data view)
        /// through the grid list print service. The grid layout settings panel drives which columns
        /// are visible and in what order, so the printed result mirrors what the user sees on screen.
        /// </summary>
        public void PrintFilteredList()
        {
            // Columns are taken in on-screen order. Rows come from Items, so they follow the
            // current filter and sort, with group headers excluded.
            System.Collections.Generic.List<DataGridColumn> visibleColumns = MainDataGrid.Columns
                .Where(c => c.Visibility == Visibility.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            System.Collections.Generic.List<object> rowsSource = MainDataGrid.Items
                .Cast<object>()
                .Where(item => item is not System.Windows.Data.CollectionViewGroup)
                .ToList();

            // A message box replaces the print when there are no visible columns or no rows.
            if (visibleColumns.Count == 0 || rowsSource.Count == 0)
            {
                MessageBox.Show("No rows to print.", "Grid List Print", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Column descriptors drive both header layout and per-cell alignment.
            System.Collections.Generic.List<GridListPrintService.Column> printColumns = new(visibleColumns.Count);
            System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>> printRows = new(rowsSource.Count);

            foreach (DataGridColumn column in visibleColumns)
            {
                string header = ReadColumnHeader(column);
                DataGridColumnConfig? config = FindColumnConfig(column);
                // A column is numeric only when it has a config and GridColumnAlignmentHelper
                // accepts its type and name.
                bool isNumeric = config is not null
                    && GridColumnAlignmentHelper.IsNumericColumn(config.PropertyType, config.PropertyName);
                printColumns.Add(new GridListPrintService.Column(
                    string.IsNullOrWhiteSpace(header) ? (config?.Header ?? "") : header,
                    isNumeric));
            }

            // Build a throwaway TextBlock per cell so string format / converters are applied exactly
            // as the grid would render them.
            for (int rowIndex = 0; rowIndex < rowsSource.Count; rowIndex++)
            {
                string[] cellValues = new string[visibleColumns.Count];
                for (int colIndex = 0; colIndex < visibleColumns.Count; colIndex++)
                {
                    // The 1-based position is passed for the SRNO column.
                    cellValues[colIndex] = ReadCellText(visibleColumns[colIndex], rowsSource[rowIndex], rowIndex + 1);
                }

                printRows.Add(cellValues);
            }

            int totalRows = _fullDataSource?.Count ?? rowsSource.Count;
            // Any difference from the full row count counts as filtered, including rows hidden as
            // inactive. For example, 12 of 40 rows with 6 columns gives "12 filtered row(s) of 40
            // · 6 columns" followed by the time.
            bool hasFilter = rowsSource.Count != totalRows
                || !string.IsNullOrWhiteSpace(_searchText)
                || _currentFilters.Count > 0
                || _selectedValueFilters.Count > 0;
            // The hosting window's title is used, or "List" when there is none.
            string? title = Window.GetWindow(this)?.Title;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = "List";
            }

            string subtitle = hasFilter
                ? $"{rowsSource.Count} filtered row(s) of {totalRows} · {printColumns.Count} columns · {DateTime.Now:dd/MM/yyyy HH:mm}"
                : $"{rowsSource.Count} row(s) · {printColumns.Count} columns · {DateTime.Now:dd/MM/yyyy HH:mm}";

            GridListPrintService.Show(title, subtitle, printColumns, printRows, this);
        }

        private bool TryActivateSelectedRow()
        {
            if (MainDataGrid.SelectedItem == null)
            {
                return false;
            }

            // Refused while a text box or combo has focus, so typing is not interrupted.
            if (Keyboard.FocusedElement is TextBox or ComboBox)
            {
                return false;
            }

            ToolbarControl? toolbar = FindSiblingToolbar();
            // Returns false when no toolbar is found near this control.
            return toolbar != null && toolbar.TryInvokeEditShortcut();
        }

        private static bool IsScrollBarClick(DependencyObject? source)
        {
            // Walks up the visual parents and stops at the grid itself.
            while (source != null)
            {
                if (source is ScrollBar)
                {
                    return true;
                }

                if (source is DataGrid)
                {
                    break;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        private void MainDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Runs before the grid's own key handling, so Enter and Delete reach the toolbar
            // first.
            if (e.Handled)
            {
                return;
            }

            if (TryInvokeToolbarShortcut(e))
            {
                e.Handled = true;
            }
        }

        private void MainDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            if (TryInvokeToolbarShortcut(e))
            {
                e.Handled = true;
                return;
            }

            // Up on the first row, or with nothing selected, moves focus back to the search box.
            if (e.Key == Key.Up && MainDataGrid.SelectedIndex <= 0)
            {
                FocusSearchField();
                e.Handled = true;
                return;
            }

            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: false))
            {
                e.Handled = true;
                return;
            }
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Handled)
            {
                return;
            }

            // Ctrl+F needs exactly Control. The zoom keys below accept Control together with other
            // modifiers.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                FocusSearchField();
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.OemPlus || e.Key == Key.Add) && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ChangeBrowseFontScale(0.1);
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.OemMinus || e.Key == Key.Subtract) && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ChangeBrowseFontScale(-0.1);
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.D0 || e.Key == Key.NumPad0) && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ResetBrowseFontScale();
                e.Handled = true;
                return;
            }

            // Escape is never consumed here.
            if (e.Key == Key.Escape)
            {
                // Escape is left to the search box's own KeyDown and to the host window.
                return;
            }

            // Navigation keys are taken here only while the search area has focus.
            if (IsSearchAreaFocused() && TryHandleSelectionNavigationKey(e.Key, fromSearchArea: true))
            {
                e.Handled = true;
                return;
            }

            if (TryInvokeToolbarShortcut(e))
            {
                e.Handled = true;
                return;
            }
        }

        private bool TryInvokeToolbarShortcut(KeyEventArgs e)
        {
            // F8 always returns the posting shortcut's result and never falls through to the
            // toolbar keys.
            if (e.Key == Key.F8)
            {
                return TryInvokeAccountPostingShortcut();
            }

            // Ctrl+Shift+P list preview, Ctrl+P list print.
            if (TryInvokeBillPrintShortcut(e))
            {
                return true;
            }

            ToolbarControl? toolbar = FindSiblingToolbar();
            if (toolbar == null)
            {
                return false;
            }


            // F2 and F5 act only when the toolbar shows those buttons. Ctrl+Delete needs exactly
            // Control and a visible delete button, and is refused in text fields.
            switch (e.Key)
            {
                case Key.Enter:
                    return ShouldEnterOpenSelectedRow() && toolbar.TryInvokeEditShortcut();
                case Key.F2:
                    if (!toolbar.ShowNew) return false;
                    toolbar.InvokeNewShortcut();
                    return true;
                case Key.F3:
                    return toolbar.TryInvokeEditShortcut();
                case Key.F5:
                    if (!toolbar.ShowRefresh) return false;
                    toolbar.InvokeRefreshShortcut();
                    return true;
                case Key.Delete:
                    if (Keyboard.Modifiers != ModifierKeys.Control || !toolbar.ShowDelete)
                    {
                        return false;
                    }

                    if (Keyboard.FocusedElement is TextBox or ComboBox)
                    {
                        return false;
                    }

                    toolbar.InvokeDeleteShortcut();
                    return true;
                default:
                    return false;
            }
        }

        private bool TryInvokeBillPrintShortcut(KeyEventArgs e)
        {
            if (e.Key != Key.P)
            {
                return false;
            }

            // Ignored in text fields, so Ctrl+P is not taken from editing.
            if (Keyboard.FocusedElement is TextBox or ComboBox)
            {
                return false;
            }

            MasterListWindowBase? hostedWindow = FindParentMasterListWindow();
            // Applies only when the hosting list window supports bill printing.
            if (hostedWindow is not { SupportsBillPrint: true })
            {
                return false;
            }

            // Ctrl+Shift+P opens a preview, Ctrl+P prints, and any other modifier set leaves the
            // key alone.
            if (Keyboard.Modifiers == (ModifierKeys.Shift | ModifierKeys.Control))
            {
                hostedWindow.InvokeListPreview();
                return true;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                hostedWindow.InvokeListPrint();
                return true;
            }

            return false;
        }

        private bool TryInvokeAccountPostingShortcut()
        {
            if (Keyboard.FocusedElement is TextBox or ComboBox)
            {
                return false;
            }

            MasterListWindowBase? hostedWindow = FindParentMasterListWindow();
            // Applies only when the hosting list window supports the account posting view.
            if (hostedWindow is not { SupportsAccountPostingView: true })
            {
                return false;
            }

            TransactionAccountPostingLauncher.TryOpenFromListRow(
                hostedWindow.PublicListStorageKey,
                MainDataGrid.SelectedItem,
                this);
            // The key counts as handled whatever TryOpenFromListRow does.
            return true;
        }

        private MasterListWindowBase? FindParentMasterListWindow()
        {
            return WindowOwnerHelper.FindHostedListWindow(this);
        }

        private ToolbarControl? FindSiblingToolbar()
        {
            DependencyObject? parent = this;
            // Walks up the ancestors. At each Panel it searches that panel's subtree, so the
            // nearest panel containing a toolbar wins.
            while (parent != null)
            {
                DependencyObject? grandParent = VisualTreeHelper.GetParent(parent);
                if (grandParent is Panel panel)
                {
                    ToolbarControl? toolbar = FindToolbar(panel);
                    if (toolbar != null)
                    {
                        return toolbar;
                    }
                }

                parent = grandParent;
            }

            return null;
        }

        private static ToolbarControl? FindToolbar(DependencyObject parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is ToolbarControl toolbar)
                {
                    return toolbar;
                }

                // Grid subtrees, including this one, are skipped, so a toolbar inside another grid
                // is never picked.
                if (child is EnhancedDataGrid)
                {
                    continue;
                }

                ToolbarControl? nested = FindToolbar(child);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }


        /// <summary>
        /// Header text written as plain text into the printed list.
        /// Prefers the configured <c>Header</c> from <see cref="_columnConfigs"/> because column
        /// headers in the WPF grid can be wrapped in a FrameworkElement and not trivially
        /// convertible to plain text.
        /// </summary>
        private string ReadColumnHeader(DataGridColumn column)
        {
            DataGridColumnConfig? config = FindColumnConfig(column);
            if (!string.IsNullOrWhiteSpace(config?.Header))
            {
                return config.Header;
            }

            // With no config header, a string header, a TextBlock, or the first TextBlock inside a
            // header element is used; ToString is the last resort.
            return column.Header switch
            {
                string headerText => headerText,
                TextBlock textBlock => textBlock.Text ?? "",
                DependencyObject dependencyObject => FindVisualChild<TextBlock>(dependencyObject)?.Text ?? column.Header?.ToString() ?? "",
                _ => column.Header?.ToString() ?? ""
            };
        }

        /// <summary>
        /// Materialises how the cell will look on screen by pushing the same Binding through a
        /// detached TextBlock and reading its Text property — gets StringFormat, nested property
        /// paths, and IValueConverter all applied in one shot without re-implementing the grid's
        /// display logic. Columns without a plain Binding yield an empty string.
        /// </summary>
        private string ReadCellText(DataGridColumn column, object item, int rowNumber)
        {
            // The SRNO column prints the 1-based position in the printed list.
            if (string.Equals(ReadColumnHeader(column), "SRNO", StringComparison.OrdinalIgnoreCase))
            {
                return rowNumber.ToString();
            }

            if (column is not DataGridBoundColumn boundColumn || boundColumn.Binding is not Binding originalBinding)
            {
                return "";
            }

            // The TextBlock is never placed in the visual tree. The binding reads the item from
            // DataContext, and Text is read right after SetBinding, then the binding is cleared.
            var tempText = new TextBlock { DataContext = item };
            tempText.SetBinding(TextBlock.TextProperty, CloneBinding(originalBinding));
            string text = tempText.Text ?? "";
            BindingOperations.ClearBinding(tempText, TextBlock.TextProperty);
            return text;
        }

        private static Binding CloneBinding(Binding source)
        {
            // Copies the path, format, converter, culture and null/fallback values, and forces
            // OneWay so reading a cell never writes back to the item. Other source settings are
            // not copied, so the path resolves against the row item.
            var clone = new Binding(source.Path?.Path ?? "")
            {
                StringFormat = source.StringFormat,
                Converter = source.Converter,
                ConverterParameter = source.ConverterParameter,
                ConverterCulture = source.ConverterCulture,
                TargetNullValue = source.TargetNullValue,
                FallbackValue = source.FallbackValue,
                Mode = BindingMode.OneWay
            };
            return clone;
        }

        private bool IsSearchAreaFocused()
        {
            // True when focus is inside the search box or the search field combo.
            return Keyboard.FocusedElement is DependencyObject focused
                && (IsDescendantOf(focused, SearchTextBox) || IsDescendantOf(focused, SearchFieldCombo));
        }

        private static bool IsDescendantOf(DependencyObject? node, DependencyObject? ancestor)
        {
            // Walks visual parents from the node upward; a null ancestor never matches.
            while (node != null)
            {
                if (ReferenceEquals(node, ancestor))
                {
                    return true;
                }

                node = VisualTreeHelper.GetParent(node);
            }

            return false;
        }

        private void RebuildFastCache()
        {
            // A new cache is built whenever the column configs change, carrying the current totals
            // flag.
            _fastCache = new FastGridDataCache(_columnConfigs) { NumericTotalDefault = _showTotals };
        }

        private void QueueTotalsUpdate()
        {
            // Restarted on each call, so a burst of changes recalculates totals once.
            _totalsDebounceTimer.Stop();
            _totalsDebounceTimer.Start();
        }

        private void QueueLayoutSave()
        {
            // Restarted on each call, so dragging a column width saves once, after the drag
            // settles.
            _layoutSaveDebounceTimer.Stop();
            _layoutSaveDebounceTimer.Start();
        }

        private void AttachColumnLayoutWatchers()
        {
            // Detach first so repeated Initialize/Settings-apply calls don't accumulate watcher
            // subscriptions and stack QueueLayoutSave calls per fire.
            DetachColumnLayoutWatchers();
            foreach (DataGridColumn column in MainDataGrid.Columns)
            {
                // AddValueChanged keeps the handler registered until it is removed, so every
                // watched column is recorded and Unloaded detaches them.
                PropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(
                    DataGridColumn.WidthProperty,
                    typeof(DataGridColumn));
                // Removing before adding guards against a duplicate handler even on a column not
                // yet recorded.
                descriptor?.RemoveValueChanged(column, ColumnWidthChanged);
                descriptor?.AddValueChanged(column, ColumnWidthChanged);
                _watchedColumns.Add(column);
            }
        }

        private void DetachColumnLayoutWatchers()
        {
            PropertyDescriptor? descriptor = DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.WidthProperty,
                typeof(DataGridColumn));
            // Only the columns recorded at attach time are detached, even if the grid's columns
            // have since changed.
            foreach (DataGridColumn column in _watchedColumns)
            {
                descriptor?.RemoveValueChanged(column, ColumnWidthChanged);
            }

            _watchedColumns.Clear();
        }

        private void ColumnWidthChanged(object? sender, EventArgs e)
        {
            // Width changes made by ApplyColumnsToDataGrid in Initialize and settings apply happen
            // before the watchers are attached.
            QueueLayoutSave();
        }

        private void CloseParentWindow()
        {
            // Closes the window hosting this control, if there is one.
            Window.GetWindow(this)?.Close();
        }

        /// <summary>
        /// Per-row tint flags kept in DataGridRow.Tag for the voucher repaint handlers.
        /// </summary>
        private sealed record VoucherListRowTintState(bool HighlightRemark, bool IsCash, bool IsBank);

    }
}
