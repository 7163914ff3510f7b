/*
 * Hosts a searchable, filterable list of master records in a WPF DataGrid. It works either as a
 * pick dialog or as a browse screen that opens editors, ledgers and other windows for the
 * highlighted row. Rows flow from _originalItems through the quick-filter checkboxes into
 * _allItems. That list is sorted in place and wrapped by a ListCollectionView whose filter applies
 * the search text and per-column filters through FastGridDataCache. When server search is enabled,
 * the query goes to a caller-supplied loader on a background task, and a generation counter drops
 * stale results before they replace _originalItems on the dispatcher. Layout, filters, totals,
 * sort and search field are loaded from and saved to HelpWindowSettingsService under one settings
 * key, with DispatcherTimers debouncing search, layout saves and totals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Interaction logic for MasterSelectionPanel.xaml
    /// </summary>
    public partial class MasterSelectionPanel : UserControl
    {
        /// <summary>
        /// Optional action triggered when user double-clicks an item in browse/details mode.
        /// </summary>
        public Action<object>? OnItemDoubleClickDetails { get; set; }

        /// <summary>
        /// Helper to inject custom buttons in the Action Buttons Panel.
        /// </summary>
        public void AddItemAction(string label, Action<object> action)
        {
            // Buttons are inserted at index 0, so each later call places its button to the left of
            // those added before it and of any buttons already in the panel.
            var button = new System.Windows.Controls.Button
            {
                Content = label,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(4, 0, 4, 0)
            };
            // The handler reads CurrentItem when clicked, not when the button is built, and skips
            // the action entirely when nothing is highlighted, so the action never receives null.
            button.Click += (_, _) =>
            {
                var item = CurrentItem;
                if (item != null)
                {
                    action(item);
                }
            };
            ActionButtonsPanel.Children.Insert(0, button);
        }

        /// <summary>
        /// Unfiltered rows as last loaded by the constructor, a full reload or a server search.
        /// Quick filters always start again from this list, and post-edit merges patch it in place.
        /// </summary>
        private List<object> _originalItems;
        // Alert data accessed on the UI thread by the row-loading handler; computed off-thread
        // during a server reload and swapped in on the dispatcher (see ScheduleProductRowAlerts).
        private ListRowAlerts _rowAlerts;
        /// <summary>
        /// Rows left after quick filters, sorted by ApplyDefaultSort. _itemsView wraps this exact
        /// list instance, which is why sorting clears and refills it rather than assigning a new
        /// list.
        /// </summary>
        private List<object> _allItems;
        private ListCollectionView _itemsView;
        /// <summary>
        /// Remembered highlighted row, kept beside the grid's SelectedItem so selection, confirm
        /// and edit code still has a row while the grid reports none. SelectionChanged, navigation
        /// and filter updates keep it in step.
        /// </summary>
        private object? _selectedItem;
        /// <summary>
        /// Prefers the remembered row over the grid's selection. GetHighlightedItem and
        /// GetSelectedItemId use the opposite order, so the results can differ while the two values
        /// disagree.
        /// </summary>
        public object? CurrentItem => _selectedItem ?? MasterDataGrid.SelectedItem;
        /// <summary>
        /// Raised on every grid selection change with the new row, which is null when the selection
        /// is cleared.
        /// </summary>
        public event EventHandler<object>? HighlightedItemChanged;
        /// <summary>
        /// Raised once when a dialog finishes, for both select and cancel; WasCancelled tells
        /// which.
        /// </summary>
        public event EventHandler? ItemConfirmed;
        /// <summary>
        /// Property name and direction used by ApplyDefaultSort. Loaded from settings in the
        /// constructor and replaced when the settings window is applied; a blank key leaves the
        /// ordering to MasterListSortHelper.
        /// </summary>
        private string _defaultSortKey;
        private bool _defaultSortAscending = true;
        private ThemeService _themeService;
        /// <summary>
        /// Reflection lookups for the chosen search field, plus the inner property read when that
        /// field holds a related object. EnsureSearchPropertyCache replaces them only when the
        /// field name changes.
        /// </summary>
        private PropertyInfo? _cachedSearchProperty;
        private PropertyInfo? _cachedSearchNavProperty;
        private string _cachedSearchFieldName;

        /// <summary>
        /// True when the panel acts as a pick dialog: Enter and double-click confirm, Escape
        /// cancels, and the Select and Cancel buttons are shown.
        /// </summary>
        public bool DialogMode { get; private set; }
        public bool WasCancelled { get; private set; }
        /// <summary>
        /// Tag of the search-field combo entry to preselect; an empty tag means the All Columns
        /// entry. Comes from stored settings or the theme's default search key.
        /// </summary>
        private string _defaultSearchKey = "Name";
        /// <summary>
        /// Search text actually applied to the view. It is copied from the text box only when a
        /// filter runs, so it can trail what is typed during the debounce delay.
        /// </summary>
        private string _currentSearchText = string.Empty;
        /// <summary>
        /// Key under which filters, sort, column layout and search field are persisted; defaults to
        /// the master type name.
        /// </summary>
        private string _settingsKey = "";
        /// <summary>
        /// Per-property 'contains' text filters and chosen-value filters, both keyed
        /// case-insensitively by property name. FastGridDataCache.RowMatches checks both for every
        /// row, and ApplyColumnFiltersAndSave persists them together.
        /// </summary>
        private Dictionary<string, string> _columnFilters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, List<string>> _selectedValueFilters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-row text and totals helper built from _columnDefinitions. Several methods create it
        /// on demand, and it is cleared whenever the row objects are replaced.
        /// </summary>
        private FastGridDataCache _fastCache;
        /// <summary>
        /// Restarted on each keystroke, so a search runs 150 ms after the last change rather than
        /// on every character.
        /// </summary>
        private readonly DispatcherTimer _searchDebounceTimer;
        /// <summary>
        /// Restarted on every column resize or reorder, so the layout is written to settings 700 ms
        /// after the last change.
        /// </summary>
        private readonly DispatcherTimer _layoutSaveDebounceTimer;
        /// <summary>
        /// Coalesces totals work: many filter or load steps in a row produce one UpdateTotals call
        /// 120 ms after the last of them.
        /// </summary>
        private readonly DispatcherTimer _totalsDebounceTimer;
        private bool _showTotals = true;
        /// <summary>
        /// Id to select when the panel first appears. SelectGridIndex clears it as soon as the user
        /// moves the selection by index.
        /// </summary>
        private int? _initialSelectedId;
        /// <summary>
        /// Id the panel keeps returning to. It starts as the initial id, moves to a record just
        /// saved, and is cleared by Delete in the search box. Wherever both are read, this one is
        /// taken before _initialSelectedId.
        /// </summary>
        private int? _anchorSelectedId;
        private bool _allowNewRecord = true;
        private List<ColumnDefinition> _columnDefinitions;
        /// <summary>
        /// Up to three quick filter definitions, shown in Filter1CheckBox to Filter3CheckBox in
        /// list order; the list index pairs each definition with its checkbox.
        /// </summary>
        private List<QuickFilterDef>? _quickFilters;
        /// <summary>
        /// True while SetQuickFilters sets checkbox states, so the Changed handler re-filters
        /// without invoking each definition's OnToggled callback.
        /// </summary>
        private bool _suppressQuickFilterEvents;
        /// <summary>
        /// Used as the settings-key fallback and by ResolveItemType to find a row type when there
        /// are no rows.
        /// </summary>
        private string _masterTypeName;
        /// <summary>
        /// Fixed editor key from EnableMasterEdit, or a per-row resolver from
        /// EnableContextMasterEdit. Each enabling call clears the other, and GetActiveMasterEditKey
        /// asks the resolver first.
        /// </summary>
        private string? _masterEditKey;
        private Func<object, string?>? _resolveMasterEditKey;
        /// <summary>
        /// Full reload delegate, used by ReloadItemsFromDatabase when server search is not enabled.
        /// </summary>
        private Func<List<object>>? _reloadItems;
        private string? _preferredPartyAccountGroupCode;
        /// <summary>
        /// Caller's loader for server-side search. When set, the loader does the text searching and
        /// MatchesTextFilter applies only the column and value filters.
        /// </summary>
        private Func<string, List<object>?>? _serverSearchReload;
        /// <summary>
        /// Optional loader for a single row by id, used to patch one saved record into the lists
        /// without a full reload.
        /// </summary>
        private Func<int, object?>? _reloadItemById;
        private bool _usesServerSearch;
        /// <summary>
        /// Last query sent to the server. ApplyFilterCore compares against it so an unchanged query
        /// only refreshes the view; ReloadFromServerSearch overwrites it with each query it sends.
        /// </summary>
        private string _lastServerSearchQuery = "\u0001";
        /// <summary>
        /// Incremented by every server reload. Each background completion carries the value it
        /// started with and is dropped if a newer load has begun since.
        /// </summary>
        private int _backgroundLoadGeneration;
        /// <summary>
        /// Background load state shown by UpdateStatus: a load is running, its first page is
        /// already displayed, or the last load failed with this message.
        /// </summary>
        private bool _isBackgroundLoading;
        private bool _partialCatalogLoaded;
        private string? _backgroundLoadError;
        /// <summary>
        /// Optional quick loader whose rows are shown while an empty-query full load is still
        /// running.
        /// </summary>
        private Func<List<object>>? _productFirstPageLoad;
        private string _panelTitle = "";
        /// <summary>
        /// Id of the record saved by a nested editor. It is set by the editor's saved callback and
        /// used by the restore and reload paths to merge and select that row.
        /// </summary>
        private int? _pendingSelectIdAfterEdit;
        /// <summary>
        /// Stops TextChanged from restarting the search timer while RestoreHelpAfterEdit merges and
        /// selects the saved row.
        /// </summary>
        private bool _suppressSearchReload;
        /// <summary>
        /// True during construction. SearchFieldCombo changes are ignored and filter changes are
        /// not saved while it is set.
        /// </summary>
        private bool _isInitializing;
        /// <summary>
        /// Set once a dialog select or cancel has raised ItemConfirmed, which blocks a second
        /// confirm and any new server reload. The reload and restore paths set it back to false.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Snapshot taken by BookmarkNavigationState: whether focus was outside the search box and
        /// which row id was selected. RestoreNavigationState uses both.
        /// </summary>
        private bool _restoreFocusToGrid;
        private int? _bookmarkSelectedId;
        /// <summary>
        /// Guards RunExternalBrowseAction against re-entry while a ledger or other external action
        /// is being launched.
        /// </summary>
        private bool _externalBrowseActionPending;
        private bool _preferInitialSelectionFocus;
        /// <summary>
        /// Density and font zoom preferences, loaded once and saved back after every change.
        /// </summary>
        private readonly BrowseGridPreferences _browsePreferences;
        /// <summary>
        /// Suppresses DensityCombo_SelectionChanged while InitializeBrowseControls fills the combo.
        /// </summary>
        private bool _applyingBrowsePreferences;

        /// <summary>
        /// Construction runs in a fixed order. Settings load before columns are built, the fast
        /// cache and totals footer read the column list, and the view must exist before filter
        /// headers, summaries and search fields are set up.
        /// </summary>
        public MasterSelectionPanel(
            string title,
            IEnumerable<object> items,
            List<ColumnDefinition> columns,
            ThemeService themeService,
            string? initialSearchText = null,
            int? initialSelectedId = null,
            string? settingsKey = null)
        {
            // Set before InitializeComponent so selection-change handlers fired while the XAML and
            // combos are populated return early instead of filtering or saving settings.
            _isInitializing = true;
            InitializeComponent();
            _browsePreferences = BrowseGridPreferencesService.Load();
            InitializeBrowseControls();

            _panelTitle = title;
            // The source sequence is enumerated once here; from then on the panel works on its own
            // lists.
            _originalItems = items.ToList();
            _rowAlerts = new ListRowAlerts(_originalItems);
            // A separate list is needed because sorting and quick filters rewrite _allItems while
            // _originalItems must keep every loaded row.
            _allItems = new List<object>(_originalItems);
            _themeService = themeService;

            _searchDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _searchDebounceTimer.Tick += SearchDebounceTimer_Tick;

            _layoutSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Stops itself before saving, so one burst of width changes produces a single save.
            _layoutSaveDebounceTimer.Tick += (_, _) =>
            {
                _layoutSaveDebounceTimer.Stop();
                SaveColumnLayout();
            };

            _totalsDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _totalsDebounceTimer.Tick += (_, _) =>
            {
                _totalsDebounceTimer.Stop();
                UpdateTotals();
            };

            _initialSelectedId = initialSelectedId;
            _anchorSelectedId = initialSelectedId;
            _columnDefinitions = columns;

            // Anonymous and compiler-generated row types have no usable name, so the title is
            // reduced instead. For example, 'Select Party Master Record' becomes 'Party'.
            if (_allItems.Count > 0)
            {
                Type itemType = _allItems[0].GetType();
                if (itemType.Name.Contains("AnonymousType") || itemType.Name.StartsWith('<'))
                {
                    _masterTypeName = title.Replace("Select ", "").Replace(" Master Record", "").Replace(" ", "");
                }
                else
                {
                    _masterTypeName = itemType.Name;
                }
            }
            else
            {
                _masterTypeName = title.Replace("Select ", "").Replace(" Master Record", "").Replace(" ", "");
            }

            // A blank settings key falls back to the type name, so each master type keeps its own
            // stored settings unless the caller passes a key.
            _settingsKey = string.IsNullOrWhiteSpace(settingsKey) ? _masterTypeName : settingsKey;
            _showTotals = HelpWindowSettingsService.LoadShowTotals(_settingsKey, true);
            _columnFilters = HelpWindowSettingsService.LoadFilters(_settingsKey);
            _selectedValueFilters = HelpWindowSettingsService.LoadSelectedValueFilters(_settingsKey);

            var (sortKey, sortAscending) = HelpWindowSettingsService.LoadDefaultSort(_settingsKey);
            _defaultSortKey = sortKey;
            _defaultSortAscending = sortAscending;

            // Loaded before LoadSearchFields so the stored field can be preselected in the combo.
            LoadDefaultSearchField();
            InitializeColumns(_columnDefinitions);
            // The cache is built after the columns, which it reads, and before BindItemsView,
            // whose filter uses it.
            RebuildFastCache();
            SetupTotalsFooter();
            BindItemsView();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
            LoadSearchFields(columns);

            // Setting the text raises TextChanged and starts the debounce timer. ApplyFilter
            // below, run after _isInitializing is cleared, stops that timer and filters at once.
            if (!string.IsNullOrWhiteSpace(initialSearchText))
            {
                SearchTextBox.Text = initialSearchText;
            }

            _isInitializing = false;

            if (!string.IsNullOrWhiteSpace(initialSearchText))
            {
                ApplyFilter();
            }
            else
            {
                UpdateStatus();
            }

            // Totals are queued rather than computed now, so the footer can use column ActualWidth
            // values once layout has produced them.
            QueueTotalsUpdate();
            // Loaded re-attaches width watchers and reselects the anchor row; Unloaded saves the
            // layout and detaches the watchers.
            Loaded += Panel_Loaded;
            Unloaded += Panel_Unloaded;
        }

        /// <summary>
        /// The guard flag keeps the SelectedItem assignment of the saved density from being treated
        /// as a user change and written back.
        /// </summary>
        private void InitializeBrowseControls()
        {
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

            ApplyBrowseAppearance();
            UpdateBrowseNavigation();
        }

        /// <summary>
        /// Pushes density and zoom onto the grid and updates the zoom label. The focus methods call
        /// it after ApplyGridChrome, so the browse preferences are applied last.
        /// </summary>
        private void ApplyBrowseAppearance()
        {
            BrowseGridPreferencesService.Apply(MasterDataGrid, _browsePreferences);
            ZoomText.Content = BrowseGridPreferencesService.ZoomLabel(_browsePreferences);
        }

        private void SaveBrowsePreferences()
        {
            BrowseGridPreferencesService.Save(_browsePreferences);
        }

        /// <summary>
        /// Ignores changes made while preferences are being applied and any non-string item, then
        /// stores, applies and saves the chosen density.
        /// </summary>
        private void DensityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_applyingBrowsePreferences || DensityCombo.SelectedItem is not string density)
            {
                return;
            }

            _browsePreferences.Density = density;
            ApplyBrowseAppearance();
            SaveBrowsePreferences();
        }

        private void FontSmaller_Click(object sender, RoutedEventArgs e)
        {
            ChangeBrowseFontScale(-0.1);
        }

        private void FontLarger_Click(object sender, RoutedEventArgs e)
        {
            ChangeBrowseFontScale(0.1);
        }

        /// <summary>
        /// Steps the font scale by delta (the buttons and Ctrl+Plus/Minus use 0.1), restyles the
        /// grid and persists the result.
        /// </summary>
        private void ChangeBrowseFontScale(double delta)
        {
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
            BrowseGridPreferencesService.ResetFontScale(_browsePreferences);
            ApplyBrowseAppearance();
            SaveBrowsePreferences();
        }

        /// <summary>
        /// Stops the timer that Clear's TextChanged starts and filters at once with empty text; in
        /// server mode that reloads the default list.
        /// </summary>
        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            _lastServerSearchQuery = "\0";
            SearchTextBox.Clear();
            _searchDebounceTimer.Stop();
            _currentSearchText = string.Empty;
            ApplyFilterCore();
            SearchTextBox.Focus();
        }

        private void FirstRow_Click(object sender, RoutedEventArgs e)
        {
            SelectGridIndex(0);
        }

        private void PreviousRow_Click(object sender, RoutedEventArgs e)
        {
            NavigateSelection(-1, wrap: false);
        }

        private void NextRow_Click(object sender, RoutedEventArgs e)
        {
            NavigateSelection(1, wrap: false);
        }

        /// <summary>
        /// Index Count - 1 is the last row; SelectGridIndex returns early on an empty grid.
        /// </summary>
        private void LastRow_Click(object sender, RoutedEventArgs e)
        {
            SelectGridIndex(MasterDataGrid.Items.Count - 1);
        }

        /// <summary>
        /// Runs the grid's built-in Copy command on the selected rows, only when something is
        /// selected.
        /// </summary>
        private void CopySelectedRow_Click(object sender, RoutedEventArgs e)
        {
            if (MasterDataGrid.SelectedItem != null)
            {
                ApplicationCommands.Copy.Execute(null, MasterDataGrid);
            }
        }

        /// <summary>
        /// Example: with 120 rows and SelectedIndex 4, the labels read '120 record(s)' and '5 /
        /// 120'; with no selection, the position reads '0 / 120'.
        /// </summary>
        private void UpdateBrowseNavigation()
        {
            int count = MasterDataGrid.Items.Count;
            int index = MasterDataGrid.SelectedIndex;
            ResultCountText.Text = $"{count:N0} record(s)";
            PositionText.Text = index >= 0 ? $"{index + 1:N0} / {count:N0}" : $"0 / {count:N0}";
        }

        /// <summary>
        /// The Select and Cancel buttons appear only in dialog mode; the Enter, Escape and
        /// double-click paths check DialogMode themselves.
        /// </summary>
        public void ConfigureDialogMode(bool dialogMode)
        {
            DialogMode = dialogMode;
            SelectButton.Visibility = dialogMode ? Visibility.Visible : Visibility.Collapsed;
            CancelButton.Visibility = dialogMode ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Multi-select (extended) mode ---------------------------------
        // Adds a Ctrl+click capable grid and a leading "Pick" checkbox column.

        private readonly HashSet<object> _pickCheckedItems = new HashSet<object>();
        /// <summary>
        /// _pickColumnEnabled means the Pick column and Space toggling are in use; _pickColumnAdded
        /// means the column currently exists in the grid.
        /// </summary>
        private bool _pickColumnEnabled;
        private bool _pickColumnAdded;

        /// <summary>
        /// Extended mode allows multi-row selection and adds the Pick column. Disabling returns to
        /// single selection but leaves an existing Pick column in place.
        /// </summary>
        public void ConfigureExtendedSelection(bool enabled)
        {
            _pickColumnEnabled = enabled;
            MasterDataGrid.SelectionMode = enabled
                ? DataGridSelectionMode.Extended
                : DataGridSelectionMode.Single;
            if (enabled)
            {
                EnsurePickColumn();
            }

            // Headers are rebuilt because the Pick column shifts the positions of the other
            // columns.
            ApplyColumnFilterHeaders();
        }

        /// <summary>
        /// Adds the Pick column once. InitializeColumns clears the grid columns and resets
        /// _pickColumnAdded, then calls back here when picking is enabled.
        /// </summary>
        private void EnsurePickColumn()
        {
            if (_pickColumnAdded)
            {
                return;
            }

            _pickColumnAdded = true;

            var column = new DataGridTemplateColumn
            {
                Header = "Pick",
                Width = 42,
                CanUserSort = false,
                CanUserReorder = false
            };

            // The checkbox is not data-bound. Its state lives in _pickCheckedItems, which is read
            // on Loaded and written on Checked and Unchecked.
            var template = new DataTemplate();
            var checkBoxFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkBoxFactory.SetValue(CheckBox.HorizontalAlignmentProperty,
                System.Windows.HorizontalAlignment.Center);
            checkBoxFactory.SetValue(CheckBox.VerticalAlignmentProperty,
                System.Windows.VerticalAlignment.Center);
            checkBoxFactory.AddHandler(FrameworkElement.LoadedEvent,
                new RoutedEventHandler(PickCheckBox_Loaded));
            checkBoxFactory.AddHandler(CheckBox.CheckedEvent,
                new RoutedEventHandler(PickCheckBox_Changed));
            checkBoxFactory.AddHandler(CheckBox.UncheckedEvent,
                new RoutedEventHandler(PickCheckBox_Changed));

            template.VisualTree = checkBoxFactory;
            column.CellTemplate = template;

            // Inserted first so it leads the grid; ApplyColumnFilterHeaders recognizes it by its
            // 'Pick' header and gives it no filter button.
            MasterDataGrid.Columns.Insert(0, column);
        }

        /// <summary>
        /// Row visuals can be created again, for example after Items.Refresh, so each new checkbox
        /// reads its state from the set.
        /// </summary>
        private void PickCheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox box || box.DataContext == null)
            {
                return;
            }

            box.IsChecked = _pickCheckedItems.Contains(box.DataContext);
        }

        /// <summary>
        /// Also fires when PickCheckBox_Loaded sets IsChecked. HashSet Add and Remove do nothing
        /// for an item already present or already absent, so that echo changes nothing.
        /// </summary>
        private void PickCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox box || box.DataContext == null)
            {
                return;
            }

            if (box.IsChecked == true)
            {
                _pickCheckedItems.Add(box.DataContext);
            }
            else
            {
                _pickCheckedItems.Remove(box.DataContext);
            }
        }

        /// <summary>
        /// Items picked for an extended-selection browse: the Pick checkboxes when used,
        /// otherwise the Ctrl+click grid selection, otherwise the highlighted row.
        /// </summary>
        public IReadOnlyList<object> GetExtendedSelectedItems()
        {
            // With the Pick column on, only checked rows count, even when none are checked and the
            // grid has a multi-row selection. The list follows the set's enumeration order, not
            // grid order.
            if (_pickColumnEnabled)
            {
                return _pickCheckedItems.ToList();
            }

            if (MasterDataGrid.SelectedItems.Count > 0)
            {
                return MasterDataGrid.SelectedItems.Cast<object>().ToList();
            }

            // The last fallback is the remembered row alone, or an empty list when there is none.
            return _selectedItem == null
                ? Array.Empty<object>()
                : new List<object> { _selectedItem };
        }

        /// <summary>Check the rows matching the given ids.</summary>
        public void SelectItemsByIds(IEnumerable<int> ids)
        {
            // An empty id list returns before anything is cleared, keeping the current selection
            // and checks.
            var idSet = ids.ToHashSet();
            if (idSet.Count == 0)
            {
                return;
            }

            // Clears both the grid selection and the pick set, then adds every row in the current
            // view whose Id is listed.
            MasterDataGrid.SelectedItems.Clear();
            _pickCheckedItems.Clear();

            foreach (var item in MasterDataGrid.Items)
            {
                if (item == null)
                {
                    continue;
                }

                // Rows without a public int Id property are never matched.
                object? value = item.GetType().GetProperty("Id")?.GetValue(item);
                if (value is int id && idSet.Contains(id))
                {
                    MasterDataGrid.SelectedItems.Add(item);
                    if (_pickColumnEnabled)
                    {
                        _pickCheckedItems.Add(item);
                    }
                }
            }

            // The first selected row becomes the remembered row and is scrolled into view.
            if (MasterDataGrid.SelectedItems.Count > 0)
            {
                _selectedItem = MasterDataGrid.SelectedItems[0];
                MasterDataGrid.ScrollIntoView(_selectedItem);
            }
        }

        /// <summary>
        /// Makes sure a row is highlighted (not only focused) so pick navigation continues
        /// from the same row.
        /// </summary>
        public void EnsureHighlightForPickNavigation()
        {
            // With no selection anywhere, the first row is selected. With only a remembered row,
            // the grid selection is set back to it. An existing grid selection is left alone.
            if (MasterDataGrid.Items.Count == 0)
            {
                return;
            }

            if (MasterDataGrid.SelectedItem == null && _selectedItem == null)
            {
                SelectGridIndex(0);
                return;
            }

            if (MasterDataGrid.SelectedItem == null && _selectedItem != null)
            {
                MasterDataGrid.SelectedItem = _selectedItem;
                MasterDataGrid.ScrollIntoView(_selectedItem);
            }
        }

        public void FocusSearchBoxForNavigation()
        {
            FocusSearchBoxForGridNavigation();
        }

        private readonly List<string> _extraStatusHints = new List<string>();

        /// <summary>Adds extra hints appended after the standard grid hints.</summary>
        public void SetExtraStatusHints(IEnumerable<string> hints)
        {
            // Replaces the previous extra hints rather than adding to them, then redraws the
            // status line.
            _extraStatusHints.Clear();
            _extraStatusHints.AddRange(hints);
            UpdateStatus();
        }

        public void BookmarkNavigationState()
        {
            // Focus counts as in the grid when the grid holds it or when any element other than
            // the search box does. Only focus in the search box, or no focus at all, leads back to
            // the search box on restore.
            _bookmarkSelectedId = GetSelectedItemId();
            _restoreFocusToGrid = MasterDataGrid.IsKeyboardFocusWithin
                || (Keyboard.FocusedElement != null
                    && Keyboard.FocusedElement != SearchTextBox
                    && !SearchTextBox.IsKeyboardFocusWithin);
        }

        public void RestoreNavigationState()
        {
            // Re-selects the bookmarked id, rebinding the view when the id is not found, then
            // returns focus to the grid or the search box.
            if (_bookmarkSelectedId.HasValue)
            {
                SelectItemById(_bookmarkSelectedId.Value);
            }

            if (_restoreFocusToGrid)
            {
                FocusGridSelection();
                return;
            }

            FocusSearchBoxForGridNavigation();
        }

        public void EnableMasterEdit(
            string masterEditKey,
            Func<List<object>> reloadItems,
            string? preferredPartyAccountGroupCode = null,
            bool allowNew = true)
        {
            // Unsupported keys return without changing anything, so the New and Edit buttons keep
            // their previous visibility.
            if (!MasterEditLauncher.Supports(masterEditKey))
            {
                return;
            }

            _masterEditKey = masterEditKey;
            // Clears any per-row resolver so the fixed key is used.
            _resolveMasterEditKey = null;
            _reloadItems = reloadItems;
            _preferredPartyAccountGroupCode = preferredPartyAccountGroupCode;

            _allowNewRecord = allowNew;
            NewRecordButton.Visibility = allowNew ? Visibility.Visible : Visibility.Collapsed;
            EditRecordButton.Visibility = Visibility.Visible;
        }

        private Func<int?>? _createStockBatch;
        private bool _masterEditLaunchPending;

        /// <summary>Stock batch browse uses this for New Record.</summary>
        public void EnableStockBatchCreation(Func<int?> createStockBatch)
        {
            // When this delegate is set, ExecuteNewRecord calls it instead of the master edit
            // launcher, and New Record is shown and allowed.
            _createStockBatch = createStockBatch;
            _allowNewRecord = true;
            NewRecordButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Turns on server search: from here on, the text is sent to reloadWithSearch and
        /// MatchesTextFilter ignores it. The current text is recorded as the last query, so the
        /// first ApplyFilterCore with the same text only refreshes the view.
        /// </summary>
        public void EnableServerSearchReload(Func<string?, List<object>?> reloadWithSearch)
        {
            _serverSearchReload = reloadWithSearch;
            _usesServerSearch = true;

            string initialQuery = (SearchTextBox.Text ?? string.Empty).Trim();
            _lastServerSearchQuery = string.IsNullOrEmpty(initialQuery) ? string.Empty : initialQuery;
        }

        /// <summary>Reload one row by id for list merge without reloading the whole catalog.</summary>
        public void EnableReloadItemById(Func<int, object?> reloadItemById)
        {
            _reloadItemById = reloadItemById;
        }

        /// <summary>
        /// Party/Product status browse must focus the selected name immediately,
        /// even when search text is present.
        /// </summary>
        public void PreferInitialSelectionFocus()
        {
            _preferInitialSelectionFocus = true;
        }

        /// <summary>Selects and focuses the initial row, or focuses the search box.</summary>
        public void FocusInitialNavigation()
        {
            // Selects the anchor or initial id and focuses the grid only when there is no search
            // text or PreferInitialSelectionFocus was called. Otherwise, or when the id is not in
            // the view, focus goes to the search box. Example: initial id 42 with search text
            // 'asp' and no preference focuses the search box.
            int? focusId = _anchorSelectedId ?? _initialSelectedId;
            if (focusId.HasValue
                && (_preferInitialSelectionFocus || string.IsNullOrWhiteSpace(SearchTextBox.Text))
                && TrySelectItemById(focusId.Value))
            {
                _selectedItem = MasterDataGrid.SelectedItem;
                FocusGridSelection();
                return;
            }

            FocusSearchBoxForGridNavigation();
        }

        /// <summary>
        /// Chooses the editor per row through resolveMasterEditKey and clears the fixed key; New
        /// and Edit are always shown in this mode.
        /// </summary>
        public void EnableContextMasterEdit(Func<object, string?> resolveMasterEditKey, Func<List<object>> reloadItems)
        {
            _resolveMasterEditKey = resolveMasterEditKey;
            _masterEditKey = null;
            _reloadItems = reloadItems;
            NewRecordButton.Visibility = Visibility.Visible;
            EditRecordButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The resolver receives the highlighted row, which may be null. A null result, or no
        /// resolver, falls back to the fixed key.
        /// </summary>
        private string? GetActiveMasterEditKey()
        {
            return _resolveMasterEditKey?.Invoke(MasterDataGrid.SelectedItem ?? _selectedItem)
                ?? _masterEditKey;
        }

        /// <summary>
        /// Tries the cheapest path first: patch only the pending saved row. Otherwise it re-runs
        /// the server search with the current text, which completes later on the dispatcher.
        /// Failing both, it calls the full reload delegate and rebuilds synchronously.
        /// </summary>
        private void ReloadItemsFromDatabase()
        {
            if (_pendingSelectIdAfterEdit.HasValue && TryMergeSavedItemIntoList(_pendingSelectIdAfterEdit.Value))
            {
                UpdateStatus();
                return;
            }

            if (_serverSearchReload != null)
            {
                // The last applied text is sent, not the text box, trimmed and null when blank.
                // The pending or current row id is re-selected when the load finishes.
                string? searchText = string.IsNullOrWhiteSpace(_currentSearchText)
                    ? null
                    : _currentSearchText.Trim();
                int? selectId = _pendingSelectIdAfterEdit ?? GetSelectedItemId();
                ReloadFromServerSearch(searchText, selectId);
                return;
            }

            if (_reloadItems == null)
            {
                return;
            }

            int? reloadSelectId = _pendingSelectIdAfterEdit ?? GetSelectedItemId();
            // Cleared so that confirms and server reloads are not blocked after the rebuild.
            _isClosing = false;
            _originalItems = _reloadItems();
            // Row alerts are rebuilt for the new rows and the cache is cleared, since both were
            // built for the old row objects.
            _rowAlerts = new ListRowAlerts(_originalItems);
            _fastCache?.Clear();
            // Re-applies quick filters, sort and search, then tries to re-select the row. If the
            // row is missing from the view, a single-row merge may bring it back.
            ApplyQuickFiltersAndSearch();

            if (reloadSelectId.HasValue)
            {
                if (!TrySelectItemById(reloadSelectId.Value))
                {
                    TryMergeSavedItemIntoList(reloadSelectId.Value);
                }
            }
            else
            {
                RefreshDataGrid();
            }

            UpdateStatus();
        }

        public void RefreshFromDatabase()
        {
            ReloadItemsFromDatabase();
        }

        public object? GetHighlightedItem()
        {
            return MasterDataGrid.SelectedItem ?? _selectedItem;
        }

        /// <summary>
        /// If the id is not in the view, the view is rebound and the selection is re-resolved from
        /// the anchor or remembered row.
        /// </summary>
        private void SelectItemById(int id)
        {
            if (!TrySelectItemById(id))
            {
                RefreshDataGrid();
            }
        }

        /// <summary>
        /// Most recent panel to regain control after a nested edit or save message. It is static,
        /// so all panels share it.
        /// </summary>
        internal static MasterSelectionPanel? LastActiveHelpPanel { get; private set; }
        /// <summary>When set by a parent host, defer focus reclaim until the parent finishes its save handler.</summary>
        internal static bool DeferFocusReclaim { get; set; }

        /// <summary>
        /// Runs when a nested editor closes. It re-enables and shows the host, merges and selects
        /// the saved record while search reloads are suppressed, then reclaims focus unless a
        /// parent host will do that itself.
        /// </summary>
        private void RestoreHelpAfterEdit()
        {
            _masterEditLaunchPending = false;
            _isClosing = false;
            IsEnabled = true;
            LastActiveHelpPanel = this;
            // Activate only when the parent host is not reclaiming focus itself.
            ShowHostWindow(activate: !DeferFocusReclaim);

            int? pendingId = _pendingSelectIdAfterEdit;
            // The timer is stopped and TextChanged is suppressed, so no search reload runs while
            // the saved row is merged and selected.
            _searchDebounceTimer.Stop();
            _suppressSearchReload = true;
            try
            {
                if (pendingId.HasValue)
                {
                    // The saved record becomes the anchor, so later filters and focus calls return
                    // to it.
                    _anchorSelectedId = pendingId.Value;
                    // Merge from DB first (updates the existing row), then select it.
                    TryMergeSavedItemIntoList(pendingId.Value);
                    TrySelectItemById(pendingId.Value);
                    _pendingSelectIdAfterEdit = null;
                }
            }
            catch (Exception)
            {
                // Never strand Help as disabled/hidden after a single failed re-select or reload.
                _pendingSelectIdAfterEdit = null;
                IsEnabled = true;
                ShowHostWindow(activate: !DeferFocusReclaim);
            }
            finally
            {
                _suppressSearchReload = false;
            }

            // With DeferFocusReclaim set, focus is left to the parent host, which can call
            // FocusAfterNestedSave when it is ready.
            if (DeferFocusReclaim)
            {
                return;
            }

            // Focus synchronously first; the deferred callbacks are a safety net for cases
            // where focus is stolen afterward.
            FocusAfterNestedSave();
            // Four queued retries at falling priorities. Each repeats the host restore, anchor
            // selection and grid focus, so a retry that finds focus already in place only redoes
            // the same steps.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(FocusAfterNestedSave));
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(FocusAfterNestedSave));
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(FocusAfterNestedSave));
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(FocusAfterNestedSave));
        }

        /// <summary>Updates the in-memory grid row (e.g. Active toggle) without a full catalog reload.</summary>
        private bool TryMergeSavedItemIntoList(int id)
        {
            // Non-positive ids are never looked up. The single-row loader is optional and its
            // exceptions are swallowed, and a null result returns false so callers fall back to a
            // full reload or plain selection.
            if (id <= 0)
            {
                return false;
            }

            object? saved = null;
            try
            {
                saved = _reloadItemById?.Invoke(id);
            }
            catch (Exception)
            {
                // Fall through to catalog path below.
            }

            if (saved == null)
            {
                return false;
            }

            // The row is replaced in both lists, or inserted when absent, so it survives the next
            // quick-filter pass that rebuilds _allItems from _originalItems.
            _originalItems ??= new List<object>();
            ReplaceOrInsert(_originalItems, id, saved);
            if (_allItems != null)
            {
                ReplaceOrInsert(_allItems, id, saved);
            }

            // Refreshing the view re-applies the filter to the patched list; without a view, one
            // is bound. Returns whether the row is now selectable, which is false when current
            // filters hide it.
            _fastCache?.Clear();

            if (_itemsView != null)
            {
                _itemsView.Refresh();
            }
            else
            {
                BindItemsView();
            }

            return TrySelectItemById(id);
        }

        /// <summary>
        /// Matches rows by MasterSelectionService.GetEntityId. An existing row is replaced in place
        /// and a new one goes to index 0. Example: saving id 7, already at index 3, replaces index
        /// 3; a new id 99 goes to the top.
        /// </summary>
        private static void ReplaceOrInsert(List<object> items, int id, object saved)
        {
            int index = items.FindIndex(item => MasterSelectionService.GetEntityId(item) == id);
            if (index >= 0)
            {
                items[index] = saved;
            }
            else
            {
                items.Insert(0, saved);
            }
        }

        private void NewRecord_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNewRecord();
        }

        private void EditRecord_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEditRecord();
        }

        /// <summary>
        /// Checks run in order: New must be allowed; the stock batch path is tried next; then a
        /// supported editor key is required; finally no launch may already be pending.
        /// </summary>
        private void ExecuteNewRecord()
        {
            if (!_allowNewRecord)
            {
                return;
            }

            // The stock batch creator runs synchronously and returns the new id, or null or zero
            // when nothing was created. A positive id goes through the same restore, merge and
            // select as an editor save.
            if (_createStockBatch != null)
            {
                if (_masterEditLaunchPending)
                {
                    return;
                }

                try
                {
                    _masterEditLaunchPending = true;
                    BookmarkNavigationState();
                    var batchId = _createStockBatch();
                    if (batchId.HasValue && batchId.Value > 0)
                    {
                        _pendingSelectIdAfterEdit = batchId.Value;
                        RestoreHelpAfterEdit();
                    }
                    else
                    {
                        _masterEditLaunchPending = false;
                        RestoreNavigationState();
                    }
                }
                catch (Exception ex)
                {
                    _masterEditLaunchPending = false;
                    MessageBox.Show(ex.Message, "New Batch", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return;
            }

            // A blank editor key returns quietly; an unsupported key is reported to the user.
            string? key = GetActiveMasterEditKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            if (!MasterEditLauncher.Supports(key))
            {
                MessageBox.Show($"Add is not supported for {key}.", "Add Record",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Stops a second F2 or click from opening another editor while one is open; the close
            // callback clears the flag.
            if (_masterEditLaunchPending)
            {
                return;
            }

            try
            {
                // The navigation state is bookmarked first so focus can return later, and the
                // panel is disabled while the editor is open.
                BookmarkNavigationState();
                IsEnabled = false;
                _masterEditLaunchPending = true;

                try
                {
                    // RestoreHelpAfterEdit reads _pendingSelectIdAfterEdit, so the new row is
                    // selected only when the saved-id callback runs before the close callback.
                    MasterEditLauncher.OpenNew(
                        key,
                        () =>
                        {
                            _masterEditLaunchPending = false;
                            RestoreHelpAfterEdit();
                        },
                        savedId => _pendingSelectIdAfterEdit = savedId,
                        _preferredPartyAccountGroupCode);
                }
                catch (Exception ex)
                {
                    // A failed launch undoes the disabled and pending state and shows the host
                    // again, so the panel is not left unusable.
                    _masterEditLaunchPending = false;
                    IsEnabled = true;
                    ShowHostWindow();
                    MessageBox.Show(ex.Message, "Add Record", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _masterEditLaunchPending = false;
                IsEnabled = true;
                ShowHostWindow();
                MessageBox.Show(ex.Message, "Add Record", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Needs an editor key and a highlighted row with an int Id. The missing-selection message
        /// comes before the unsupported-key check.
        /// </summary>
        private void ExecuteEditRecord()
        {
            string? key = GetActiveMasterEditKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            int? selectedId = GetSelectedItemId();
            if (!selectedId.HasValue)
            {
                MessageBox.Show("Select a record to edit.", "Edit Record",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!MasterEditLauncher.Supports(key))
            {
                MessageBox.Show($"Edit is not supported for {key}.", "Edit Record",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_masterEditLaunchPending)
            {
                return;
            }

            // Stock batches are edited in a modal window, owned by the host when it is loaded,
            // instead of through MasterEditLauncher.
            if (key.Equals("StockBatch", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    BookmarkNavigationState();
                    var window = new StockBatchEditWindow(selectedId.Value);
                    var owner = GetHostWindow();
                    if (owner != null && owner.IsLoaded)
                    {
                        window.Owner = owner;
                    }

                    if (window.ShowDialog() == true)
                    {
                        // The pending id lets ReloadItemsFromDatabase try the single-row merge
                        // first, and it is cleared right after. The row is selected again because
                        // a server-search reload finishes later and the merge may not have run.
                        _pendingSelectIdAfterEdit = selectedId.Value;
                        _anchorSelectedId = selectedId.Value;
                        ReloadItemsFromDatabase();
                        _pendingSelectIdAfterEdit = null;
                        TrySelectItemById(selectedId.Value);
                        FocusGridSelection();
                    }
                    else
                    {
                        // When the window closes without saving, only selection and focus are
                        // restored.
                        RestoreNavigationState();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Edit Batch", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return;
            }

            try
            {
                BookmarkNavigationState();
                IsEnabled = false;
                int editId = selectedId.Value;
                string editKey = key;
                _masterEditLaunchPending = true;

                try
                {
                    // Uses the same callback contract as OpenNew: the saved-id callback must run
                    // before the close callback for the edited row to be re-selected.
                    MasterEditLauncher.OpenEdit(
                        editKey,
                        editId,
                        () =>
                        {
                            _masterEditLaunchPending = false;
                            RestoreHelpAfterEdit();
                        },
                        savedId => _pendingSelectIdAfterEdit = savedId);
                }
                catch (Exception ex)
                {
                    _masterEditLaunchPending = false;
                    IsEnabled = true;
                    ShowHostWindow();
                    MessageBox.Show(ex.Message, "Edit Record", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                _masterEditLaunchPending = false;
                IsEnabled = true;
                ShowHostWindow();
                MessageBox.Show(ex.Message, "Edit Record", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reads the public Id of the grid's selection, falling back to the remembered row. A
        /// missing or non-int Id gives null.
        /// </summary>
        private int? GetSelectedItemId()
        {
            object? item = MasterDataGrid.SelectedItem ?? _selectedItem;
            if (item == null)
            {
                return null;
            }

            object? value = item.GetType().GetProperty("Id")?.GetValue(item);
            if (value is int id)
            {
                return id;
            }

            return null;
        }

        /// <summary>
        /// Loads columns from the JSON config and uses configName as the settings key.
        /// </summary>
        public MasterSelectionPanel(
            string title,
            IEnumerable<object> items,
            string configName,
            ThemeService themeService,
            string? initialSearchText = null,
            int? initialSelectedId = null)
            : this(
                title,
                items,
                LoadColumnsFromJsonConfig(configName, items),
                themeService,
                initialSearchText,
                initialSelectedId,
                configName)
        {
            // The chained constructor already preselected a search field. This picks the stored
            // field again by matching combo tags, and when none is stored it keeps the earlier
            // choice.
            var storedSearchField = HelpWindowSettingsService.LoadDefaultSearchField(configName);
            if (storedSearchField != null)
            {
                _defaultSearchKey = storedSearchField;
                foreach (var item in SearchFieldCombo.Items.OfType<ComboBoxItem>())
                {
                    if (item.Tag?.ToString() == storedSearchField)
                    {
                        SearchFieldCombo.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads Config/HelpWindow_{configName}_Settings.json under the project root. Saved entries
        /// become columns ordered by DisplayOrder, with property types taken from the first row
        /// when rows are given, and every generated column the file does not name is appended
        /// hidden. When nothing was built and rows are given, all columns are generated instead.
        /// </summary>
        public static List<ColumnDefinition> LoadColumnsFromJsonConfig(string configName, IEnumerable<object>? items = null)
        {
            var columns = new List<ColumnDefinition>();

            try
            {
                string projectRoot = DatabaseService.GetProjectRootDirectory();
                string jsonPath = Path.Combine(projectRoot, "Config", $"HelpWindow_{configName}_Settings.json");

                if (File.Exists(jsonPath))
                {
                    string json = File.ReadAllText(jsonPath);
                    var savedConfigs = JsonSerializer.Deserialize<List<JsonElement>>(json);

                    if (savedConfigs != null)
                    {
                        Type? itemType = null;
                        if (items != null)
                        {
                            object? firstVal = items.FirstOrDefault();
                            if (firstVal != null)
                            {
                                itemType = firstVal.GetType();
                            }
                        }

                        var savedPropNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Entries without DisplayOrder sort last (int.MaxValue) and then take
                        // their list position as their order.
                        foreach (var element in savedConfigs.OrderBy(e => e.TryGetProperty("DisplayOrder", out var o) ? o.GetInt32() : int.MaxValue))
                        {
                            string propName = element.TryGetProperty("PropertyName", out var pn) ? pn.GetString() ?? "" : "";
                            string header = element.TryGetProperty("Header", out var h) ? h.GetString() ?? propName : propName;
                            // Defaults for missing keys: header equals the property name, width
                            // 100, unit value 1 (Pixel in DataGridLengthUnitType), visible true.
                            double width = element.TryGetProperty("Width", out var w) ? w.GetDouble() : 100;
                            DataGridLengthUnitType unit = (DataGridLengthUnitType)(element.TryGetProperty("WidthUnit", out var u) ? u.GetInt32() : 1);
                            bool visible = element.TryGetProperty("IsVisible", out var v) ? v.GetBoolean() : true;
                            int order = element.TryGetProperty("DisplayOrder", out var ord) ? ord.GetInt32() : columns.Count;
                            string? displayMemberPath = element.TryGetProperty("DisplayMemberPath", out var dmp) && dmp.ValueKind != JsonValueKind.Null ? dmp.GetString() : null;
                            bool? showTotal = element.TryGetProperty("ShowTotal", out var st) && st.ValueKind != JsonValueKind.Null ? st.GetBoolean() : null;

                            savedPropNames.Add(propName);

                            // The type stays string when there are no rows or the property is not
                            // found, so InitializeColumns builds it as a non-scalar text column.
                            var propertyType = typeof(string);
                            if (itemType != null && !string.IsNullOrEmpty(propName))
                            {
                                var propInfo = itemType.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                                if (propInfo != null)
                                {
                                    propertyType = propInfo.PropertyType;
                                }
                            }

                            columns.Add(new ColumnDefinition
                            {
                                Header = header,
                                PropertyName = propName,
                                PropertyType = propertyType,
                                Width = new DataGridLength(width, unit),
                                DisplayMemberPath = displayMemberPath,
                                IsVisible = visible,
                                DisplayOrder = order,
                                ShowTotal = showTotal
                            });
                        }

                        // Generated columns that the file does not mention are added hidden, so
                        // they stay available in settings and search without appearing in the
                        // grid.
                        if (itemType != null)
                        {
                            var allGenerated = GenerateAllColumnsWithFkResolution(itemType);
                            foreach (var gen in allGenerated)
                            {
                                if (!savedPropNames.Contains(gen.PropertyName))
                                {
                                    gen.IsVisible = false;
                                    columns.Add(gen);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Fallback to auto-generation
            }

            // A read or parse failure stops the loop and keeps the columns built so far.
            // Generation from the first row happens only when none were built.
            if (columns.Count == 0 && items != null)
            {
                object? firstItem = items.FirstOrDefault();
                if (firstItem != null)
                {
                    columns = GenerateAllColumnsWithFkResolution(firstItem.GetType());
                }
            }

            return columns;
        }

        /// <summary>
        /// Splits public readable properties into foreign keys (int or int? ending in 'Id', other
        /// than 'Id' itself), navigation objects, generic collections and the rest. Displayable
        /// scalars get a column each. Each foreign key gets a hidden id column, plus a visible text
        /// column for its navigation object when that object has a Name, Code or Title.
        /// </summary>
        public static List<ColumnDefinition> GenerateAllColumnsWithFkResolution(Type entityType)
        {
            var columns = new List<ColumnDefinition>();

            var allProps = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead)
                .ToList();

            var fkProps = allProps.Where(p =>
                p.Name.EndsWith("Id") && p.Name != "Id" && (p.PropertyType == typeof(int) || p.PropertyType == typeof(int?))
            ).ToList();

            var navProps = allProps.Where(p => IsNavigationPropertyType(p.PropertyType)).ToList();
            var childProps = allProps.Where(p => IsCollectionPropertyType(p.PropertyType)).ToList();

            var fkNames = new HashSet<string>(fkProps.Select(p => p.Name));
            var navNames = new HashSet<string>(navProps.Select(p => p.Name));
            var childNames = new HashSet<string>(childProps.Select(p => p.Name));

            var otherProps = allProps.Where(p =>
                !navNames.Contains(p.Name) &&
                !childNames.Contains(p.Name) &&
                !fkNames.Contains(p.Name)
            ).ToList();

            var fkToNavMap = new Dictionary<string, PropertyInfo>();
            foreach (var fkProp in fkProps)
            {
                // Drops the two-letter 'Id' suffix: 'CategoryId' pairs only with a navigation
                // property named exactly 'Category'.
                string navName = fkProp.Name.Substring(0, fkProp.Name.Length - 2);
                var matchingNav = navProps.FirstOrDefault(n => n.Name == navName);
                if (matchingNav != null)
                {
                    fkToNavMap[fkProp.Name] = matchingNav;
                }
            }

            // Names in this set are visible by default. Any other name is shown only if it ends in
            // 'Date' and is not in the non-essential set.
            var expandedNavNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Id", "Code", "Name", "ItemName", "InvoiceNo", "VoucherNo", "NoteNo", "OrderNo", "ChallanNo",
                "IsActive", "NetTotal", "Amount", "Phone", "GSTIN", "DrugLicenseNumber", "Pack", "BatchNo", "ExpiryDate",
                "Mrp", "MRP", "SaleRate1", "PurchaseRate"
            };

            var nonEssentialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "CreatedDate", "ModifiedDate", "FinancialYearId", "DocumentSeriesId",
                "OpeningQty", "ReceivedQty", "DespatchedQty", "ClosingQty",
                "OpeningFreeQty", "ReceivedFreeQty", "DespatchedFreeQty", "ClosingFreeQty",
                "OpeningBalance", "TotalDebit", "TotalCredit", "ClosingBalance"
            };

            // OrderBy is stable, so properties with the same GetFieldOrder rank keep their
            // reflection order.
            foreach (var prop in otherProps.OrderBy(p => GetFieldOrder(p.Name)))
            {
                if (!IsDisplayableType(prop.PropertyType))
                {
                    continue;
                }

                // Example: 'InvoiceDate' ends in 'Date' and is visible. 'CreatedDate' also ends in
                // 'Date' but is non-essential, so it is hidden. 'Remarks' matches neither rule and
                // is hidden.
                bool visible = expandedNavNames.Contains(prop.Name)
                    || (prop.Name.EndsWith("Date") && !nonEssentialNames.Contains(prop.Name));

                if (nonEssentialNames.Contains(prop.Name))
                {
                    visible = false;
                }

                if (OptionalGridFieldDefaults.IsHiddenByDefault(prop.Name))
                {
                    visible = false;
                }

                // Read-only bool properties are hidden.
                if (!prop.CanWrite)
                {
                    if (prop.PropertyType == typeof(bool) || prop.PropertyType == typeof(bool?))
                    {
                        visible = false;
                    }
                }

                columns.Add(new ColumnDefinition
                {
                    Header = AddSpacesToPascalCase(prop.Name),
                    PropertyName = prop.Name,
                    PropertyType = prop.PropertyType,
                    Width = GetAutoWidth(prop.PropertyType, prop.Name),
                    IsVisible = visible,
                    DisplayMemberPath = null,
                    DisplayOrder = GetFieldOrder(prop.Name)
                });
            }

            foreach (var prop in fkProps.OrderBy(p => GetFieldOrder(p.Name)))
            {
                if (fkToNavMap.TryGetValue(prop.Name, out var navProp))
                {
                    // The navigation column is a string column bound through DisplayMemberPath.
                    // For example, 'Category' with a Name property gives the header 'Category
                    // Name' and the binding path Category.Name.
                    string? navDisplay = GetNavDisplay(navProp.PropertyType);
                    if (navDisplay != null)
                    {
                        string navHeader = AddSpacesToPascalCase(navProp.Name);
                        columns.Add(new ColumnDefinition
                        {
                            Header = navHeader + " " + navDisplay,
                            PropertyName = navProp.Name,
                            PropertyType = typeof(string),
                            Width = new DataGridLength(150),
                            IsVisible = true,
                            DisplayMemberPath = navDisplay,
                            DisplayOrder = GetFieldOrder(navProp.Name)
                        });
                    }
                }

                // Ranked one above the id's own order (500 + 1 = 501 for 'PartyId'), so the hidden
                // id column comes after other id-ranked columns.
                columns.Add(new ColumnDefinition
                {
                    Header = AddSpacesToPascalCase(prop.Name),
                    PropertyName = prop.Name,
                    PropertyType = prop.PropertyType,
                    Width = new DataGridLength(80),
                    IsVisible = false,
                    DisplayMemberPath = null,
                    DisplayOrder = GetFieldOrder(prop.Name) + 1
                });
            }

            return columns;
        }

        /// <summary>
        /// Returns the first of Name, Code or Title that exists; null means the foreign key gets no
        /// navigation column.
        /// </summary>
        private static string? GetNavDisplay(Type navType)
        {
            if (navType.GetProperty("Name") != null) return "Name";
            if (navType.GetProperty("Code") != null) return "Code";
            if (navType.GetProperty("Title") != null) return "Title";
            return null;
        }

        /// <summary>
        /// Treats any type as a navigation object unless it is a primitive, string, decimal,
        /// DateTime, Guid, enum, a nullable of those scalars, or a generic enumerable.
        /// </summary>
        private static bool IsNavigationPropertyType(Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type.IsEnum) return false;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                Type? underlying = Nullable.GetUnderlyingType(type);
                if (underlying != null && (underlying.IsPrimitive || underlying == typeof(decimal) || underlying == typeof(DateTime) || underlying.IsEnum)) return false;
            }
            if (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) return false;
            return true;
        }

        /// <summary>
        /// Any generic type implementing IEnumerable other than string, such as List&lt;T&gt;.
        /// </summary>
        private static bool IsCollectionPropertyType(Type type)
        {
            if (type == typeof(string)) return false;
            return type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type);
        }

        /// <summary>
        /// Rank used for the default column order, lower first. Examples: 'Id' 0, 'Code' 1, 'Name'
        /// 2, 'InvoiceNo' 3, 'BillDate' 4, 'PartyId' 500, 'IsActive' 998, 'CreatedDate' 999,
        /// anything else 100.
        /// </summary>
        private static int GetFieldOrder(string name)
        {
            if (name == "Id") return 0;
            if (name == "Code") return 1;
            if (name == "Name" || name == "ItemName") return 2;
            if (name.Contains("No") && !name.EndsWith("Id")) return 3;
            if (name.EndsWith("Date") && name != "CreatedDate" && name != "ModifiedDate") return 4;
            if (name == "IsActive") return 998;
            if (name == "CreatedDate" || name == "ModifiedDate") return 999;
            if (name.EndsWith("Id")) return 500;
            return 100;
        }

        // When the grid (not the search box) has keyboard focus, the user can
        // start typing the search text directly — redirect the keystrokes into the
        // search box.
        private void MasterDataGrid_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Appends the character at the end and moves the caret there, so typing on the grid
            // continues the query. The resulting TextChanged starts the usual debounce.
            if (!SearchTextBox.IsFocused && !string.IsNullOrEmpty(e.Text))
            {
                SearchTextBox.Focus();
                SearchTextBox.Text += e.Text;
                SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
                e.Handled = true;
            }
        }

        private void Panel_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Keystrokes from anywhere else in this panel also drive the search box,
            // except when a button has focus.
            if (!SearchTextBox.IsFocused && !SearchFieldCombo.IsFocused &&
                e.OriginalSource is not System.Windows.Controls.Primitives.ButtonBase)
            {
                // Appending raises TextChanged, so the debounced search runs as if the text had
                // been typed in the box; marking the event handled keeps the character from also
                // reaching the original target.
                SearchTextBox.Focus();
                SearchTextBox.Text += e.Text;
                SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Nullable wrappers are unwrapped first, so int? and DateTime? count as displayable, while
        /// navigation objects and collections do not.
        /// </summary>
        private static bool IsDisplayableType(Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            return underlying.IsPrimitive
                || underlying == typeof(string)
                || underlying == typeof(decimal)
                || underlying == typeof(DateTime)
                || underlying == typeof(bool)
                || underlying.IsEnum;
        }

        /// <summary>
        /// Checks the type first, then the name. For example, a string 'PartyName' is 200 wide,
        /// 'ItemCode' 100, and other strings 150.
        /// </summary>
        private static DataGridLength GetAutoWidth(Type propertyType, string propertyName)
        {
            if (propertyType == typeof(bool) || propertyType == typeof(bool?))
                return new DataGridLength(80);
            if (propertyType == typeof(int) || propertyType == typeof(int?))
                return new DataGridLength(80);
            if (propertyType == typeof(decimal) || propertyType == typeof(decimal?))
                return new DataGridLength(100);
            if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                return new DataGridLength(130);
            if (propertyName.Contains("Name", StringComparison.OrdinalIgnoreCase))
                return new DataGridLength(200);
            if (propertyName.Contains("Code", StringComparison.OrdinalIgnoreCase))
                return new DataGridLength(100);
            return new DataGridLength(150);
        }

        /// <summary>
        /// Inserts a space before an upper-case letter that follows a non-upper-case one.
        /// 'DrugLicenseNumber' becomes 'Drug License Number', while a run like 'GSTIN' stays
        /// together.
        /// </summary>
        private static string AddSpacesToPascalCase(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var result = new System.Text.StringBuilder();
            result.Append(text[0]);

            for (int i = 1; i < text.Length; i++)
            {
                if (char.IsUpper(text[i]) && !char.IsUpper(text[i - 1]))
                    result.Append(' ');
                result.Append(text[i]);
            }

            return result.ToString();
        }

        // ---- Quick filter checkboxes --------------------------

        public void SetQuickFilters(List<QuickFilterDef> filters)
        {
            // Only the first three definitions get checkboxes; extra ones are ignored here and in
            // ApplyQuickFiltersAndSearch. A null or empty list hides the panel and returns without
            // re-filtering.
            _quickFilters = filters;

            if (filters == null || filters.Count == 0)
            {
                FilterPanel.Visibility = Visibility.Collapsed;
                return;
            }

            FilterPanel.Visibility = Visibility.Visible;

            var checkBoxes = new[] { Filter1CheckBox, Filter2CheckBox, Filter3CheckBox };

            _suppressQuickFilterEvents = true;
            try
            {
                for (int i = 0; i < checkBoxes.Length; i++)
                {
                    if (i < filters.Count)
                    {
                        checkBoxes[i].Content = filters[i].Label;
                        checkBoxes[i].Tag = filters[i];
                        checkBoxes[i].IsChecked = filters[i].IsDefaultOn;
                        checkBoxes[i].Visibility = Visibility.Visible;
                    }
                    else
                    {
                        checkBoxes[i].Visibility = Visibility.Collapsed;
                    }
                }
            }
            finally
            {
                _suppressQuickFilterEvents = false;
            }

            ApplyQuickFiltersAndSearch();
        }

        /// <summary>
        /// While suppressed, only the grid is re-filtered. Otherwise the definition's OnToggled
        /// runs first, then the rows are filtered again.
        /// </summary>
        private void FilterCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressQuickFilterEvents)
            {
                ApplyQuickFiltersAndSearch();
                return;
            }

            if (sender is CheckBox cb && cb.Tag is QuickFilterDef def)
            {
                // Let the caller react before the grid re-filters.
                def.OnToggled?.Invoke(cb.IsChecked == true);
            }

            ApplyQuickFiltersAndSearch();
        }

        /// <summary>
        /// Starts from _originalItems every time and applies each checked definition in turn, so a
        /// row must pass all of them. The anchor row is kept even when filtered out, then the view
        /// is rebound and the search re-run. Without definitions, the full list is copied.
        /// </summary>
        private void ApplyQuickFiltersAndSearch()
        {
            if (_quickFilters == null || _quickFilters.Count == 0)
            {
                _allItems = new List<object>(_originalItems);

                // ApplyFilter would send a new server query, so only the selection, status,
                // summary and totals are updated here.
                if (_usesServerSearch)
                {
                    // Server search already filtered the rows; rebind the in-memory list.
                    BindItemsView();
                    UpdateSelectionAfterFilter();
                    UpdateStatus();
                    UpdateFilterSummary();
                    QueueTotalsUpdate();
                    return;
                }

                BindItemsView();
                ApplyFilter();
                return;
            }

            var itemsSource = new List<object>(_originalItems);

            var checkBoxes = new[] { Filter1CheckBox, Filter2CheckBox, Filter3CheckBox };

            // Definitions and checkboxes are paired by index, and a definition without a
            // FilterFunc never filters.
            for (int i = 0; i < _quickFilters.Count && i < checkBoxes.Length; i++)
            {
                if (checkBoxes[i].IsChecked == true && _quickFilters[i].FilterFunc != null)
                {
                    itemsSource = itemsSource.Where(_quickFilters[i].FilterFunc!).ToList();
                }
            }

            // Example: anchor id 42 fails a checked filter and is removed; it is added back so the
            // row the panel opened on stays selectable. ApplyDefaultSort in BindItemsView then
            // decides its position.
            int? anchorId = _anchorSelectedId ?? _initialSelectedId;
            if (anchorId.HasValue)
            {
                var anchor = _originalItems.FirstOrDefault(item =>
                    MasterSelectionService.GetEntityId(item) == anchorId.Value);

                if (anchor != null && itemsSource.All(item =>
                    MasterSelectionService.GetEntityId(item) != anchorId.Value))
                {
                    itemsSource.Insert(0, anchor);
                }
            }

            _allItems = itemsSource;
            BindItemsView();

            if (_usesServerSearch)
            {
                UpdateSelectionAfterFilter();
                UpdateStatus();
                QueueTotalsUpdate();
                return;
            }

            ApplyFilter();
        }

        /// <summary>
        /// The stored field wins; otherwise the theme setting is used, and 'Name' when that is
        /// null. Any error reading the stored setting falls back to the theme path.
        /// </summary>
        private void LoadDefaultSearchField()
        {
            try
            {
                string? storedField = HelpWindowSettingsService.LoadDefaultSearchField(_settingsKey);
                if (storedField != null)
                {
                    _defaultSearchKey = storedField;
                }
                else
                {
                    ThemeSettings settings = _themeService.GetSettings();
                    _defaultSearchKey = settings.DefaultSearchKey ?? "Name";
                }
            }
            catch
            {
                ThemeSettings settings = _themeService.GetSettings();
                _defaultSearchKey = settings.DefaultSearchKey ?? "Name";
            }
        }

        /// <summary>
        /// Converters take precedence: the Dr/Cr ledger balance converter first, then the expiry
        /// date converter. Other DateTime columns are formatted dd/MM/yyyy.
        /// </summary>
        private static Binding CreateScalarBinding(ColumnDefinition colDef, Type itemType)
        {
            var binding = new Binding(colDef.PropertyName);

            if (HelpWindowDisplayHelper.UseDrCrFormat(colDef.PropertyName))
            {
                binding.Converter = Converters.LedgerBalanceDrCrConverter.Instance;
                return binding;
            }

            if (ExpiryDateService.IsExpiryProperty(colDef.PropertyName))
            {
                binding.Converter = Converters.ExpiryDateDisplayConverter.Instance;
                return binding;
            }

            if (colDef.PropertyType == typeof(DateTime) || colDef.PropertyType == typeof(DateTime?))
            {
                binding.StringFormat = "dd/MM/yyyy";
            }

            return binding;
        }

        private static Style CreateCellElementStyle(Type propertyType, string propertyName, bool bold)
        {
            return GridColumnAlignmentHelper.CreateElementStyle(
                propertyType,
                propertyName,
                bold,
                HelpWindowDisplayHelper.GridFontSize);
        }

        /// <summary>
        /// A bool column is editable only when the row type has a public setter. Otherwise it binds
        /// one way and is read-only.
        /// </summary>
        private bool IsPropertyWritable(string propertyName)
        {
            Type? itemType = ResolveItemType();
            if (itemType == null)
            {
                return false;
            }

            PropertyInfo? prop = itemType.GetProperty(propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                return false;
            }

            return prop.CanWrite && prop.GetSetMethod(nonPublic: false) != null;
        }

        /// <summary>
        /// Uses the first row's runtime type. With no rows, it looks in this assembly for a type
        /// named like _masterTypeName, ignoring case, and returns null when none is found.
        /// </summary>
        private Type? ResolveItemType()
        {
            if (_originalItems.Count > 0)
            {
                return _originalItems[0].GetType();
            }

            if (string.IsNullOrWhiteSpace(_masterTypeName))
            {
                return null;
            }

            return Assembly.GetExecutingAssembly().GetTypes()
                .FirstOrDefault(t => string.Equals(t.Name, _masterTypeName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds the grid columns from the visible definitions in DisplayOrder. Width watchers
        /// are detached before Clear and re-attached after, the Pick column is re-added when
        /// enabled, and headers are rebuilt last so they get filter buttons.
        /// </summary>
        private void InitializeColumns(List<ColumnDefinition> columns)
        {
            DetachColumnLayoutWatchers();
            MasterDataGrid.Columns.Clear();
            _pickColumnAdded = false;
            HelpWindowDisplayHelper.ApplyGridChrome(MasterDataGrid);

            var visibleCols = columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
            Type? itemType = ResolveItemType();

            foreach (var colDef in visibleCols)
            {
                DataGridColumn column;
                var propType = colDef.PropertyType ?? typeof(string);
                var coreType = Nullable.GetUnderlyingType(propType) ?? propType;

                // Bool columns become checkboxes, scalars become text columns with converters and
                // alignment, and everything else binds through a related object's display
                // property.
                if (propType == typeof(bool) || propType == typeof(bool?))
                {
                    var binding = new Binding(colDef.PropertyName);
                    bool writable = IsPropertyWritable(colDef.PropertyName);
                    if (!writable)
                    {
                        binding.Mode = BindingMode.OneWay;
                    }

                    var checkBoxColumn = new DataGridCheckBoxColumn
                    {
                        Header = colDef.Header,
                        Binding = binding,
                        Width = colDef.Width,
                        IsReadOnly = !writable
                    };

                    column = checkBoxColumn;
                }
                else if (coreType.IsPrimitive || coreType == typeof(decimal) || coreType == typeof(DateTime) || coreType.IsEnum)
                {
                    var binding = CreateScalarBinding(colDef, itemType!);
                    bool bold = HelpWindowDisplayHelper.IsBalanceColumnBold(colDef.PropertyName);
                    var textColumn = new DataGridTextColumn
                    {
                        Header = colDef.Header,
                        Binding = binding,
                        Width = colDef.Width,
                        ElementStyle = CreateCellElementStyle(propType, colDef.PropertyName, bold)
                    };
                    column = textColumn;
                }
                else
                {
                    Binding binding;
                    // DisplayMemberPath wins; for example, 'Category' with 'Name' binds
                    // 'Category.Name'. Otherwise Name, Code, then Description is looked up on the
                    // resolved type, and the plain property is bound when none is found.
                    if (!string.IsNullOrEmpty(colDef.DisplayMemberPath))
                    {
                        binding = new Binding($"{colDef.PropertyName}.{colDef.DisplayMemberPath}");
                    }
                    else
                    {
                        Type? genericType = colDef.PropertyType != null 
                            ? Type.GetType("System.Object")?.Assembly.GetType(colDef.PropertyType.FullName ?? "") 
                            : null;
                        if (genericType != null)
                        {
                            var nameProp = genericType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                            var codeProp = genericType.GetProperty("Code", BindingFlags.Public | BindingFlags.Instance);
                            var descProp = genericType.GetProperty("Description", BindingFlags.Public | BindingFlags.Instance);

                            if (nameProp != null)
                                binding = new Binding($"{colDef.PropertyName}.Name");
                            else if (codeProp != null)
                                binding = new Binding($"{colDef.PropertyName}.Code");
                            else if (descProp != null)
                                binding = new Binding($"{colDef.PropertyName}.Description");
                            else
                                binding = new Binding(colDef.PropertyName);
                        }
                        else
                        {
                            binding = new Binding(colDef.PropertyName);
                        }
                    }

                    var textColumn = new DataGridTextColumn
                    {
                        Header = colDef.Header,
                        Binding = binding,
                        Width = colDef.Width,
                        ElementStyle = CreateCellElementStyle(
                            typeof(string),
                            colDef.PropertyName,
                            HelpWindowDisplayHelper.IsBalanceColumnBold(colDef.PropertyName))
                    };
                    column = textColumn;
                }

                MasterDataGrid.Columns.Add(column);
                // Set after the column is added, so every column stays at least 40 pixels wide
                // when the user drags it.
                column.MinWidth = 40;
            }

            QtyDecimalEntryGuard.ApplyQtyFormats(MasterDataGrid);

            // Watchers are attached only once the columns exist, so later width changes queue a
            // layout save.
            AttachColumnLayoutWatchers();
            // Virtualization settings must land after the columns exist.
            DataGridListVirtualization.Ensure(MasterDataGrid);
            ApplyBrowseAppearance();

            if (_pickColumnEnabled)
            {
                EnsurePickColumn();
            }

            ApplyColumnFilterHeaders();

            MasterDataGrid.AutoGeneratingColumn += (s, e) =>
            {
                e.Column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            };
        }

        /// <summary>
        /// Creates a new cache for the current column list, with numeric totals following the Show
        /// Totals setting.
        /// </summary>
        private void RebuildFastCache()
        {
            _fastCache = new FastGridDataCache(_columnDefinitions) { NumericTotalDefault = _showTotals };
        }

        /// <summary>
        /// Copies the filters for saving. Empty or null value lists are dropped and
        /// case-insensitive duplicates removed, so ['A', 'a', 'B'] becomes ['A', 'B'].
        /// </summary>
        private static Dictionary<string, List<string>> CloneSelectedValueFilters(IReadOnlyDictionary<string, List<string>>? source)
        {
            if (source == null)
            {
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }

            return source
                .Where(pair => pair.Value != null && pair.Value.Count > 0)
                .ToDictionary(pair => pair.Key, pair => pair.Value.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pick and SRNO columns get no filter button; the header may be a string or a TextBlock.
        /// </summary>
        private static bool IsNonFilterHeaderColumn(DataGridColumn column)
        {
            string? header = column.Header as string ?? (column.Header as TextBlock)?.Text;
            if (string.Equals(header, "Pick", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(header, "SRNO", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// After ApplyColumnFilterHeaders, the header is a Grid whose Uid holds the property name.
        /// Before that, the header text is matched against the definition headers.
        /// </summary>
        private ColumnDefinition? FindColumnDefinition(DataGridColumn column)
        {
            string? propertyName = (column.Header as FrameworkElement)?.Uid;
            if (!string.IsNullOrWhiteSpace(propertyName))
            {
                return _columnDefinitions.FirstOrDefault(c => string.Equals(c.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
            }

            string? headerText = column.Header as string ?? column.Header?.ToString();
            return _columnDefinitions.FirstOrDefault(c => string.Equals(c.Header, headerText, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Replaces each header with a label and a filter button. A header already rebuilt is
        /// mapped back through its Uid. A plain header is matched by position among the visible
        /// definitions, the order in which InitializeColumns added them.
        /// </summary>
        private void ApplyColumnFilterHeaders()
        {
            if (MasterDataGrid == null || MasterDataGrid.Columns.Count == 0)
            {
                return;
            }

            var visibleConfigs = _columnDefinitions
                .Where(config => config.IsVisible)
                .OrderBy(config => config.DisplayOrder)
                .ToList();

            int configIndex = 0;
            for (int i = 0; i < MasterDataGrid.Columns.Count; i++)
            {
                DataGridColumn column = MasterDataGrid.Columns[i];
                if (IsNonFilterHeaderColumn(column))
                {
                    continue;
                }

                string? propertyName = (column.Header as FrameworkElement)?.Uid;
                ColumnDefinition? colDef = !string.IsNullOrWhiteSpace(propertyName)
                    ? _columnDefinitions.FirstOrDefault(candidate => string.Equals(candidate.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))
                    : (configIndex < visibleConfigs.Count ? visibleConfigs[configIndex] : null);

                // The positional index advances for every column that is not skipped, so
                // Uid-mapped and positional columns stay aligned.
                configIndex++;

                if (colDef == null)
                {
                    continue;
                }

                // The button is highlighted (filled arrow, bold, blue) when either a text filter
                // or a value filter exists for the property.
                bool hasFilter = _columnFilters.ContainsKey(colDef.PropertyName)
                    || _selectedValueFilters.ContainsKey(colDef.PropertyName);

                var headerGrid = new Grid { MinWidth = 24, Uid = colDef.PropertyName };
                headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                headerGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

                var headerLabel = new TextBlock
                {
                    Text = colDef.Header,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                Grid.SetColumn(headerLabel, 0);
                headerGrid.Children.Add(headerLabel);

                var filterButton = new Button
                {
                    Content = hasFilter ? "▼" : "▾",
                    Tag = colDef.PropertyName,
                    Width = 20,
                    Height = 20,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = hasFilter ? Brushes.DodgerBlue : Brushes.DimGray,
                    FontWeight = hasFilter ? FontWeights.Bold : FontWeights.Normal,
                    Focusable = false,
                    ToolTip = hasFilter
                        ? $"Filter active on {colDef.Header}"
                        : $"Filter {colDef.Header}"
                };
                filterButton.Click += ColumnFilterButton_Click;
                Grid.SetColumn(filterButton, 1);
                headerGrid.Children.Add(filterButton);

                column.Header = headerGrid;
            }
        }

        private void ColumnFilterButton_Click(object sender, RoutedEventArgs e)
        {
            // Marked handled so the click does not bubble further up the header.
            e.Handled = true;

            if (sender is not Button button || button.Tag is not string propertyName)
            {
                return;
            }

            ColumnDefinition? column = _columnDefinitions.FirstOrDefault(candidate =>
                string.Equals(candidate.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));

            if (column == null)
            {
                return;
            }

            if (_fastCache == null)
            {
                _fastCache = new FastGridDataCache(_columnDefinitions);
            }

            // Choices come from _allItems, the rows after quick filters but before the text and
            // column filters, so values hidden by other filters are still offered. Values that
            // differ only in case appear once.
            List<string> availableValues = _allItems
                .Select(row => _fastCache.GetText(row, propertyName))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            _selectedValueFilters.TryGetValue(propertyName, out List<string>? currentSelected);

            var filterWindow = new DataGridColumnFilterWindow(column.Header, availableValues, currentSelected);
            Window? host = GetHostWindow();
            if (host != null && host != filterWindow)
            {
                filterWindow.Owner = host;
            }
            // Closing the filter window without OK leaves all filters unchanged.
            if (filterWindow.ShowDialog() != true)
            {
                return;
            }

            // Choosing values replaces any text filter on the same column. Clearing, or selecting
            // nothing, removes the value filter too.
            _columnFilters.Remove(propertyName);

            if (filterWindow.ClearFilterRequested || filterWindow.SelectedValues.Count == 0)
            {
                _selectedValueFilters.Remove(propertyName);
            }
            else
            {
                _selectedValueFilters[propertyName] = filterWindow.SelectedValues.ToList();
            }

            ApplyColumnFiltersAndSave();
        }

        private void ClearAllFilters_Click(object sender, RoutedEventArgs e)
        {
            _columnFilters.Clear();
            _selectedValueFilters.Clear();
            ApplyColumnFiltersAndSave();
        }

        private void ClearColumnFilter(string propertyName)
        {
            _columnFilters.Remove(propertyName);
            _selectedValueFilters.Remove(propertyName);
            ApplyColumnFiltersAndSave();
        }

        /// <summary>
        /// Persists filters unless still initializing, then refreshes the view, headers, chips,
        /// selection, status and totals in that order; the selection step relies on the refreshed
        /// view.
        /// </summary>
        private void ApplyColumnFiltersAndSave()
        {
            if (!_isInitializing)
            {
                HelpWindowSettingsService.SaveViewSettings(
                    _settingsKey,
                    _showTotals,
                    _columnFilters,
                    CloneSelectedValueFilters(_selectedValueFilters));
            }

            _itemsView?.Refresh();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
            UpdateSelectionAfterFilter();
            UpdateStatus();
            QueueTotalsUpdate();
        }

        /// <summary>
        /// Draws one removable chip per filtered property. Labels read like 'Stock: A, B' for one
        /// or two values, '(Blanks)' for an empty value, '3 values' for three or more, and
        /// 'contains abc' for text filters.
        /// </summary>
        private void UpdateFilterSummary()
        {
            if (FilterSummaryBar == null || ActiveFiltersPanel == null)
            {
                return;
            }

            var filteredColumns = _columnFilters.Keys
                .Concat(_selectedValueFilters.Keys)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            ActiveFiltersPanel.Children.Clear();

            foreach (string propertyName in filteredColumns)
            {
                string columnName = _columnDefinitions
                    .FirstOrDefault(column => string.Equals(column.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase))
                    ?.Header ?? propertyName;

                string filterText;
                if (_selectedValueFilters.TryGetValue(propertyName, out List<string>? selected) && selected.Count > 0)
                {
                    filterText = selected.Count <= 2
                        ? string.Join(", ", selected.Select(value => string.IsNullOrEmpty(value) ? "(Blanks)" : value))
                        : $"{selected.Count} values";
                }
                else
                {
                    filterText = _columnFilters.TryGetValue(propertyName, out string? text)
                        ? $"contains {text}"
                        : string.Empty;
                }

                var chip = new Button
                {
                    Content = $"{columnName}: {filterText}  ×",
                    Tag = propertyName,
                    Padding = new Thickness(7, 2, 7, 2),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(151, 190, 232)),
                    ToolTip = $"Clear {columnName} filter"
                };

                // A foreach variable is fresh in each iteration in C#, so each chip's lambda
                // clears its own column.
                chip.Click += (_, _) => ClearColumnFilter(propertyName);
                ActiveFiltersPanel.Children.Add(chip);
            }

            bool hasFilters = filteredColumns.Count > 0;
            FilterSummaryBar.Visibility = hasFilters ? Visibility.Visible : Visibility.Collapsed;

            if (FilteredCountText != null)
            {
                // 'Shown' counts the filtered view; 'total' counts _allItems, which already
                // excludes rows removed by quick filters.
                int shown = GetFilteredCount();
                int total = _allItems.Count;
                FilteredCountText.Text = $"Showing {shown} of {total}";
            }
        }

        /// <summary>
        /// The footer shows only when some visible column has ShowTotal set to true.
        /// </summary>
        private void SetupTotalsFooter()
        {
            TotalsFooter.Visibility = _columnDefinitions.Any(c => c.IsVisible && c.ShowTotal == true)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Stop then Start restarts the interval, so only the last of many calls triggers
        /// UpdateTotals.
        /// </summary>
        private void QueueTotalsUpdate()
        {
            _totalsDebounceTimer.Stop();
            _totalsDebounceTimer.Start();
        }

        private void QueueLayoutSave()
        {
            _layoutSaveDebounceTimer.Stop();
            _layoutSaveDebounceTimer.Start();
        }

        /// <summary>
        /// Remove before Add, so calling this twice (InitializeColumns and Panel_Loaded both do)
        /// leaves one subscription per column.
        /// </summary>
        private void AttachColumnLayoutWatchers()
        {
            foreach (DataGridColumn column in MasterDataGrid.Columns)
            {
                var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                    DataGridColumn.WidthProperty,
                    typeof(DataGridColumn));

                descriptor?.RemoveValueChanged(column, ColumnWidthChanged);
                descriptor?.AddValueChanged(column, ColumnWidthChanged);
            }
        }

        private void DetachColumnLayoutWatchers()
        {
            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                DataGridColumn.WidthProperty,
                typeof(DataGridColumn));
            if (descriptor == null)
            {
                return;
            }

            foreach (DataGridColumn column in MasterDataGrid.Columns)
            {
                descriptor.RemoveValueChanged(column, ColumnWidthChanged);
            }
        }

        private void ColumnWidthChanged(object? sender, EventArgs e)
        {
            QueueLayoutSave();
        }

        /// <summary>
        /// Sums the numeric total columns over the rows the view currently shows and lays the
        /// results out in a Grid whose columns mirror the data grid's widths.
        /// </summary>
        private void UpdateTotals()
        {
            TotalsItemsControl.Items.Clear();
            if (_itemsView == null || TotalsFooter.Visibility != Visibility.Visible)
            {
                return;
            }

            if (_fastCache == null)
            {
                _fastCache = new FastGridDataCache(_columnDefinitions);
            }

            // Refresh in case the ShowTotals flag changed (e.g. via the settings panel).
            _fastCache.NumericTotalDefault = _showTotals;

            if (_fastCache.NumericTotalColumns.Count == 0)
            {
                return;
            }

            // Sum the same rows the grid displays (the filtered view, not the source list).
            var filteredItems = _itemsView.Cast<object>()
                .Where(i => i != CollectionView.NewItemPlaceholder);

            if (_itemsView.Count == 0)
            {
                return;
            }

            Dictionary<string, decimal> totals = _fastCache.CalculateTotals(filteredItems);

            // Footer grid laid out like the data grid columns
            var measureGrid = new Grid();
            foreach (var col in MasterDataGrid.Columns)
            {
                GridLength width;
                // Rendered widths are used when known. Before layout, star widths stay stars and
                // fixed widths get at least 50 pixels.
                if (col.ActualWidth > 0)
                    width = new GridLength(col.ActualWidth, GridUnitType.Pixel);
                else if (col.Width.UnitType == DataGridLengthUnitType.Star)
                    width = new GridLength(col.Width.Value, GridUnitType.Star);
                else
                    width = new GridLength(Math.Max(50, col.Width.Value), GridUnitType.Pixel);

                measureGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = width });
            }

            bool anyVisibleTotals = false;

            for (int i = 0; i < MasterDataGrid.Columns.Count; i++)
            {
                var col = MasterDataGrid.Columns[i];
                // Find the property definition for this column
                var colDef = FindColumnDefinition(col);
                // Columns without a total stay empty, except the first, which gets the 'Total:'
                // label. If the first column has a total, no label is drawn.
                if (colDef == null || !totals.TryGetValue(colDef.PropertyName, out var total))
                {
                    if (i == 0)
                    {
                        var labelTxt = new TextBlock
                        {
                            Text = "Total:",
                            FontWeight = FontWeights.Bold,
                            Margin = new Thickness(5, 2, 5, 2),
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        };
                        Grid.SetColumn(labelTxt, i);
                        measureGrid.Children.Add(labelTxt);
                    }
                    continue;
                }

                anyVisibleTotals = true;
                bool isNumeric = IsNumericType(colDef.PropertyType);
                // Ledger balances use the Dr/Cr formatter, numeric property types get two decimals
                // (1234.5 shows as '1,234.50' in an English culture), and other types get none.
                var formatted = MasterDisplayFormatService.IsLedgerBalanceProperty(colDef.PropertyName)
                    ? MasterDisplayFormatService.FormatLedgerBalance(total)
                    : isNumeric ? total.ToString("N2") : total.ToString("N0");

                var totalTxt = new TextBlock
                {
                    Text = formatted,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Margin = new Thickness(4, 2, 10, 2),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                Grid.SetColumn(totalTxt, i);
                measureGrid.Children.Add(totalTxt);
            }

            // Nothing is added when no column had a total, leaving the footer empty.
            if (anyVisibleTotals)
            {
                TotalsItemsControl.Items.Add(measureGrid);
            }
        }

        private static bool IsNumericType(Type? type)
        {
            if (type == null)
            {
                return false;
            }

            type = Nullable.GetUnderlyingType(type) ?? type;

            return type == typeof(byte)
                || type == typeof(short)
                || type == typeof(int)
                || type == typeof(long)
                || type == typeof(float)
                || type == typeof(double)
                || type == typeof(decimal);
        }

        /// <summary>
        /// Each realized row gets its serial number and lock style. Locked rows get no alert brush;
        /// other rows get the brush from the current _rowAlerts.
        /// </summary>
        private void MasterDataGrid_LoadingRow(object? sender, DataGridRowEventArgs e)
        {
            DataGridListVirtualization.ApplySrno(e.Row, MasterDataGrid);
            MasterLockService.ApplyLockedRowStyle(e.Row, e.Row.Item);

            if (MasterLockService.IsEntityLocked(e.Row.Item))
            {
                ListRowAlerts.Apply(e.Row, null);
                return;
            }

            ListRowAlerts.Apply(e.Row, _rowAlerts?.RowBrush(e.Row.Item));
        }

        /// <summary>
        /// The first entry, 'All Columns', has an empty tag. Visible columns follow in stored
        /// order, then hidden ones marked '(hidden)'. The entry whose tag equals _defaultSearchKey
        /// is selected, otherwise the first.
        /// </summary>
        private void LoadSearchFields(List<ColumnDefinition> columns)
        {
            SearchFieldCombo.Items.Clear();

            var allItem = new ComboBoxItem { Content = "All Columns", Tag = string.Empty };
            SearchFieldCombo.Items.Add(allItem);

            // Visible columns in stored order first; hidden columns still searchable after.
            var ordered = columns
                .OrderByDescending(c => c.IsVisible)
                .ThenBy(c => c.DisplayOrder)
                .ThenBy(c => c.Header);

            foreach (var column in ordered)
            {
                var item = new ComboBoxItem
                {
                    Content = column.IsVisible ? column.Header : column.Header + " (hidden)",
                    Tag = column.PropertyName
                };
                SearchFieldCombo.Items.Add(item);
            }

            foreach (ComboBoxItem item in SearchFieldCombo.Items)
            {
                if (item.Tag?.ToString() == _defaultSearchKey)
                {
                    SearchFieldCombo.SelectedItem = item;
                    break;
                }
            }

            if (SearchFieldCombo.SelectedItem == null && SearchFieldCombo.Items.Count > 0)
            {
                SearchFieldCombo.SelectedIndex = 0;
            }
        }

        private void SearchFieldCombo_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TryHandleMasterShortcut(e))
            {
                return;
            }

            // While the dropdown is open it owns the navigation keys.
            if (SearchFieldCombo.IsDropDownOpen)
            {
                return;
            }

            // Arrow, page and Ctrl+Home/End keys move the grid row while focus stays in the combo.
            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: true))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Switching the search field re-filters at once, but not during construction or before the
        /// view exists.
        /// </summary>
        private void SearchFieldCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            // The view must exist before filtering.
            if (_itemsView == null)
            {
                return;
            }

            if (SearchFieldCombo.SelectedItem != null)
            {
                ApplyFilter();
            }
        }

        private void SearchDebounceTimer_Tick(object? sender, EventArgs e)
        {
            _searchDebounceTimer.Stop();
            ApplyFilterCore();
        }

        /// <summary>
        /// Sorts _allItems in place by the configured property, comparing values with the default
        /// comparer. With no key, no rows or an unknown property, MasterListSortHelper orders the
        /// list instead.
        /// </summary>
        private void ApplyDefaultSort()
        {
            if (string.IsNullOrWhiteSpace(_defaultSortKey) || _allItems.Count == 0)
            {
                MasterListSortHelper.SortListInPlace(_allItems);
                return;
            }

            var firstItem = _allItems[0];
            var prop = firstItem.GetType().GetProperty(_defaultSortKey, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (prop == null)
            {
                MasterListSortHelper.SortListInPlace(_allItems);
                return;
            }

            var sorted = _defaultSortAscending 
                ? _allItems.OrderBy(x => prop.GetValue(x)).ToList()
                : _allItems.OrderByDescending(x => prop.GetValue(x)).ToList();
            // Clear and AddRange keep the same list instance that an existing view wraps.
            _allItems.Clear();
            _allItems.AddRange(sorted);
        }

        /// <summary>
        /// Sorts, then wraps _allItems in a new view with the text filter and binds it to the grid.
        /// Any earlier selection belonged to the old view, so callers re-select afterwards.
        /// </summary>
        private void BindItemsView()
        {
            ApplyDefaultSort();
            _itemsView = new ListCollectionView(_allItems);
            _itemsView.Filter = MatchesTextFilter;
            MasterDataGrid.ItemsSource = _itemsView;
            UpdateBrowseNavigation();
        }

        /// <summary>
        /// Resolves the selected combo tag, or the default key when nothing is selected, to a
        /// property on the first row. For a non-string class property it also resolves an inner
        /// display property: DisplayMemberPath first, then Name, Code or Description. An empty tag
        /// or no rows clears the cache.
        /// </summary>
        private void EnsureSearchPropertyCache()
        {
            var selectedTag = SearchFieldCombo.SelectedItem != null
                ? (SearchFieldCombo.SelectedItem as ComboBoxItem)?.Tag?.ToString()
                : _defaultSearchKey;

            if (string.IsNullOrEmpty(selectedTag) || _allItems.Count == 0)
            {
                _cachedSearchProperty = null;
                _cachedSearchNavProperty = null;
                _cachedSearchFieldName = selectedTag;
                return;
            }

            // The cache is reused only when the tag is unchanged and a property was found, so a
            // failed lookup is retried on each call.
            if (string.Equals(_cachedSearchFieldName, selectedTag, StringComparison.OrdinalIgnoreCase)
                && _cachedSearchProperty != null)
            {
                return;
            }

            _cachedSearchFieldName = selectedTag;
            _cachedSearchProperty = null;
            _cachedSearchNavProperty = null;

            var firstItem = _allItems[0];
            var itemType = firstItem.GetType();
            var prop = itemType.GetProperty(selectedTag, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            _cachedSearchProperty = prop;

            if (prop != null)
            {
                var type = prop.PropertyType;
                if (type.IsClass && type != typeof(string))
                {
                    var colDef = _columnDefinitions.FirstOrDefault(c =>
                        string.Equals(c.PropertyName, selectedTag, StringComparison.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(colDef?.DisplayMemberPath))
                    {
                        _cachedSearchNavProperty = type.GetProperty(
                            colDef.DisplayMemberPath,
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                        if (_cachedSearchNavProperty != null)
                        {
                            return;
                        }
                    }

                    _cachedSearchNavProperty = type.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                        ?? type.GetProperty("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                        ?? type.GetProperty("Description", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                }
            }
        }

        /// <summary>
        /// View filter run for every row. The combo's tag picks the search column (an empty tag
        /// means all columns), and in server search mode the text part is blank so only column and
        /// value filters apply.
        /// </summary>
        private bool MatchesTextFilter(object item)
        {
            if (item == null)
            {
                return false;
            }

            if (_fastCache == null)
            {
                _fastCache = new FastGridDataCache(_columnDefinitions);
            }

            string selectedTag;
            if (SearchFieldCombo.SelectedItem is ComboBoxItem cb)
            {
                selectedTag = cb.Tag?.ToString() ?? string.Empty;
            }
            else
            {
                selectedTag = _defaultSearchKey;
            }

            string searchTextToUse = _usesServerSearch ? string.Empty : _currentSearchText;

            return _fastCache.RowMatches(item, _columnFilters, searchTextToUse, selectedTag, _selectedValueFilters);
        }

        private bool ItemMatchesSearch(object item, string searchText)
        {
            if (string.IsNullOrWhiteSpace(_cachedSearchFieldName))
            {
                return _columnDefinitions
                    .Where(c => c.IsVisible)
                    .Any(c => ColumnValueContains(item, c, searchText));
            }

            if (_cachedSearchProperty == null)
            {
                return false;
            }

            try
            {
                object? value = _cachedSearchProperty.GetValue(item);
                if (value == null)
                {
                    return false;
                }

                if (_cachedSearchNavProperty != null)
                {
                    value = _cachedSearchNavProperty.GetValue(value) ?? value;
                }

                return ValueContains(value, searchText);
            }
            catch
            {
                return false;
            }
        }

        private static bool ColumnValueContains(object item, ColumnDefinition column, string searchText)
        {
            try
            {
                PropertyInfo? propInfo = item.GetType().GetProperty(
                    column.PropertyName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (propInfo == null)
                {
                    return false;
                }

                object? value = propInfo.GetValue(item);
                if (value == null)
                {
                    return false;
                }

                Type valueType = value.GetType();
                if (valueType.IsClass && valueType != typeof(string))
                {
                    PropertyInfo? navProp = null;
                    if (!string.IsNullOrWhiteSpace(column.DisplayMemberPath))
                    {
                        navProp = valueType.GetProperty(
                            column.DisplayMemberPath,
                            BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    }

                    navProp ??= valueType.GetProperty("Name", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                        ?? valueType.GetProperty("Code", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                        ?? valueType.GetProperty("Description", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                    if (navProp != null)
                    {
                        value = navProp.GetValue(value) ?? value;
                    }
                }

                return ValueContains(value, searchText);
            }
            catch
            {
                return false;
            }
        }

        private static bool ValueContains(object value, string searchText)
        {
            if (value is DateTime dt)
            {
                return dt.ToString("dd/MM/yyyy").Contains(searchText, StringComparison.OrdinalIgnoreCase)
                    || dt.ToString("yyyy-MM-dd").Contains(searchText, StringComparison.OrdinalIgnoreCase);
            }

            return value.ToString()?.Contains(searchText, StringComparison.OrdinalIgnoreCase) == true;
        }

        /// <summary>
        /// Counts rows passing the view filter, or the whole list before a view exists.
        /// </summary>
        private int GetFilteredCount()
        {
            if (_itemsView == null)
            {
                return _allItems.Count;
            }

            return _itemsView.Count;
        }

        /// <summary>
        /// Ignored while a post-edit restore is running; otherwise each change restarts the 150 ms
        /// timer.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressSearchReload)
            {
                return;
            }

            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        /// <summary>
        /// Filters immediately and cancels any pending debounce, so the search does not run twice.
        /// </summary>
        private void ApplyFilter()
        {
            _searchDebounceTimer.Stop();
            ApplyFilterCore();
        }

        /// <summary>
        /// With no search field selected, the text is treated as empty. In server mode, a blank
        /// query reloads the default list, a changed query is sent to the server, and an unchanged
        /// one only refreshes the view. Locally, the view is refreshed and selection, status,
        /// summary and totals follow.
        /// </summary>
        private void ApplyFilterCore()
        {
            if (SearchFieldCombo.SelectedItem == null)
            {
                _currentSearchText = string.Empty;
                if (_usesServerSearch)
                {
                    ReloadFromServerSearch(null);
                    return;
                }

                _itemsView?.Refresh();
                UpdateSelectionAfterFilter();
                UpdateStatus();
                UpdateFilterSummary();
                QueueTotalsUpdate();
                return;
            }

            _currentSearchText = SearchTextBox.Text ?? string.Empty;

            if (_usesServerSearch)
            {
                string normalizedQuery = _currentSearchText.Trim();

                // Empty search: reload the default list.
                if (string.IsNullOrWhiteSpace(normalizedQuery))
                {
                    _lastServerSearchQuery = "\0";
                    ReloadFromServerSearch(null);
                    return;
                }

                // Re-query only when the trimmed search text actually changed.
                if (!string.Equals(normalizedQuery, _lastServerSearchQuery, StringComparison.Ordinal))
                {
                    _lastServerSearchQuery = normalizedQuery;
                    ReloadFromServerSearch(normalizedQuery);
                    return;
                }

                // Identical query: no reload, but still sync the view with the current filters.
                _itemsView?.Refresh();
                UpdateSelectionAfterFilter();
                UpdateStatus();
                UpdateFilterSummary();
                QueueTotalsUpdate();
                return;
            }

            _itemsView?.Refresh();
            UpdateSelectionAfterFilter();
            UpdateStatus();
            UpdateFilterSummary();
            QueueTotalsUpdate();
        }

        /// <summary>
        /// Starts the first server load with initial focus resolution and a message box on failure.
        /// </summary>
        public void BeginInitialBackgroundLoad(string searchText)
        {
            ReloadFromServerSearch(searchText, resolveFocus: true, reportFailure: true);
        }

        public void EnableProductFirstPage(Func<List<object>>? loadFirstPage)
        {
            _productFirstPageLoad = loadFirstPage;
        }

        /// <summary>
        /// Starts a background load for the query. The generation number taken here travels with
        /// every callback, so a newer call turns older first pages and results into no-ops.
        /// </summary>
        private void ReloadFromServerSearch(
            string? searchText,
            int? selectId = null,
            bool resolveFocus = false,
            bool reportFailure = false)
        {
            // Nothing is loaded without a loader, or once a dialog selection or cancel has been
            // raised.
            if (_serverSearchReload == null || _isClosing)
            {
                return;
            }

            int generation = ++_backgroundLoadGeneration;
            // Stores the query as sent (empty for null), so ApplyFilterCore can detect an
            // unchanged query later.
            _lastServerSearchQuery = searchText ?? string.Empty;
            _isBackgroundLoading = true;
            _partialCatalogLoaded = false;
            _backgroundLoadError = null;
            Cursor = System.Windows.Input.Cursors.Wait;
            UpdateStatus();

            var reload = _serverSearchReload;
            // The quick first page is used only for an empty query.
            Func<List<object>>? firstPageLoad = string.IsNullOrWhiteSpace(searchText)
                ? _productFirstPageLoad
                : null;

            // The task loads the optional first page, then the full result. Its continuation runs
            // on the thread pool for success and failure alike and queues FinishServerSearch on
            // the dispatcher with this generation.
            System.Threading.Tasks.Task.Run(() =>
            {
                if (firstPageLoad != null)
                {
                    try
                    {
                        var firstPage = firstPageLoad() ?? new List<object>();
                        if (firstPage.Count > 0)
                        {
                            // Grid updates must run on the UI thread, so the first page is queued
                            // to the dispatcher; first-page failures are ignored.
                            Dispatcher.BeginInvoke(() => ShowProductFirstPage(generation, firstPage));
                        }
                    }
                    catch (Exception)
                    {
                        // Full catalog load below still shows results or a clear error.
                    }
                }

                // A null result counts as an empty list; an exception faults the task and is
                // handled in FinishServerSearch.
                return reload(searchText) ?? new List<object>();
            }).ContinueWith(t => Dispatcher.BeginInvoke(() =>
                FinishServerSearch(
                    generation,
                    t,
                    selectId,
                    resolveFocus,
                    reportFailure)),
                System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Shows the quick first page only if this load is still the newest and the panel is open.
        /// The partial flag changes the status text until the full load finishes.
        /// </summary>
        private void ShowProductFirstPage(int generation, List<object> firstPage)
        {
            if (generation != _backgroundLoadGeneration || _isClosing || firstPage.Count == 0)
            {
                return;
            }

            _partialCatalogLoaded = true;
            Cursor = null;
            ApplyServerSearchItems(firstPage, selectId: null, resolveFocus: false);
            UpdateStatus();
        }

        /// <summary>
        /// Drops stale completions first. Example: a search for 'a' (generation 5) finishes after
        /// 'ab' (generation 6) started; since 5 differs from 6, the 'a' results are discarded and
        /// the loading flags stay set for generation 6.
        /// </summary>
        private void FinishServerSearch(
            int generation,
            System.Threading.Tasks.Task<List<object>> loadTask,
            int? selectId,
            bool resolveFocus,
            bool reportFailure)
        {
            if (generation != _backgroundLoadGeneration)
            {
                return;
            }

            _isBackgroundLoading = false;
            _partialCatalogLoaded = false;
            Cursor = null;

            // Loading flags and the cursor are reset even when the dialog has closed, but the
            // results are not applied.
            if (_isClosing)
            {
                return;
            }

            // A failure keeps the rows already shown. The error appears in the status line and,
            // when requested, in a message box.
            if (loadTask.IsFaulted)
            {
                string message = loadTask.Exception?.GetBaseException().Message ?? "Unknown error";
                _backgroundLoadError = message;
                UpdateStatus();

                if (reportFailure)
                {
                    MessageBox.Show(
                        "Error loading items: " + message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }

                return;
            }

            List<object> items = loadTask.Result;
            ApplyServerSearchItems(items, selectId, resolveFocus);
            UpdateStatus();

            // Product row alerts are computed after the grid shows the rows.
            ScheduleProductRowAlerts(items, generation);
        }

        /// <summary>
        /// Replaces the source rows, rebuilds alerts for non-product lists, and re-filters. It then
        /// re-selects the given id (merging it if missing) or, when asked, resolves the initial
        /// focus row.
        /// </summary>
        private void ApplyServerSearchItems(List<object> items, int? selectId, bool resolveFocus)
        {
            _originalItems = items;
            // Product alerts are computed in the background (see ScheduleProductRowAlerts).
            if (_originalItems.Count == 0 || _originalItems[0] is not Product)
            {
                _rowAlerts = new ListRowAlerts(_originalItems);
            }

            _fastCache?.Clear();
            ApplyQuickFiltersAndSearch();

            if (selectId.HasValue)
            {
                if (!TrySelectItemById(selectId.Value))
                {
                    TryMergeSavedItemIntoList(selectId.Value);
                }
            }
            else if (resolveFocus)
            {
                FocusInitialNavigation();

                // When nothing got selected and there is no search text,
                // MasterSelectionService.ResolveHelpFocusId picks a row from the loaded items
                // using the anchor or initial id and the row type.
                if (MasterDataGrid.SelectedItem == null && string.IsNullOrWhiteSpace(SearchTextBox.Text))
                {
                    int? focusId = MasterSelectionService.ResolveHelpFocusId(
                        _originalItems,
                        _anchorSelectedId ?? _initialSelectedId,
                        _originalItems.Count > 0 ? _originalItems[0].GetType() : null);

                    if (focusId.HasValue && TrySelectItemById(focusId.Value))
                    {
                        _selectedItem = MasterDataGrid.SelectedItem;
                        FocusGridSelection();
                    }
                }
            }
        }

        /// <summary>
        /// Builds product alerts on a background task and swaps them in on the dispatcher only if
        /// this load is still the newest and the panel is open. Items.Refresh then restyles the
        /// rows through LoadingRow, and failures keep the previous alerts.
        /// </summary>
        private void ScheduleProductRowAlerts(List<object> items, int generation)
        {
            if (items.Count == 0 || items[0] is not Product)
            {
                return;
            }

            System.Threading.Tasks.Task.Run(() => new ListRowAlerts(items))
                .ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        return;
                    }

                    Dispatcher.BeginInvoke(() =>
                    {
                        if (generation != _backgroundLoadGeneration || _isClosing)
                        {
                            return;
                        }

                        _rowAlerts = t.Result;
                        MasterDataGrid.Items.Refresh();
                    });
                }, System.Threading.Tasks.TaskScheduler.Default);
        }

        /// <summary>
        /// Chooses the selection after any filter change. An empty view clears it. With search
        /// text, the best match wins, or else the first row. Otherwise the order is: anchor or
        /// initial id, the remembered row by id or by reference, the grid's own selection if still
        /// visible, and finally the first row.
        /// </summary>
        private void UpdateSelectionAfterFilter()
        {
            if (_itemsView == null)
            {
                return;
            }

            if (GetFilteredCount() == 0)
            {
                MasterDataGrid.SelectedIndex = -1;
                _selectedItem = null;
                return;
            }

            string searchText = _currentSearchText?.Trim() ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // Search-driven matching wins once the user has typed a query; the
                // anchor row is only used when there is no search text.
                object? match = FindBestSearchMatch(searchText);
                if (match != null)
                {
                    MasterDataGrid.SelectedItem = match;
                    _selectedItem = match;
                    ScrollGridToSelectedItem();
                    return;
                }

                // No direct match: select the first row.
                MasterDataGrid.SelectedIndex = 0;
                _selectedItem = MasterDataGrid.SelectedItem;
                ScrollGridToSelectedItem();
                return;
            }

            int? anchorId = _anchorSelectedId ?? _initialSelectedId;
            if (anchorId.HasValue && TrySelectItemById(anchorId.Value))
            {
                _selectedItem = MasterDataGrid.SelectedItem;
                return;
            }

            // Keep the previously selected row instead of jumping to the first row.
            if (_selectedItem != null)
            {
                int? entityId = MasterSelectionService.GetEntityId(_selectedItem);
                if (entityId.HasValue && TrySelectItemById(entityId.Value))
                {
                    _selectedItem = MasterDataGrid.SelectedItem;
                    return;
                }

                // The remembered row is still in the view but has no selectable id, so it is kept
                // without touching the grid.
                if (_itemsView.IndexOf(_selectedItem) >= 0)
                {
                    return;
                }
            }

            if (MasterDataGrid.SelectedItem != null && _itemsView.IndexOf(MasterDataGrid.SelectedItem) >= 0)
            {
                _selectedItem = MasterDataGrid.SelectedItem;
                return;
            }

            MasterDataGrid.SelectedIndex = 0;
            _selectedItem = MasterDataGrid.SelectedItem;
            ScrollGridToSelectedItem();
        }

        /// <summary>
        /// Scans the view in display order on each row's primary search text. An exact match
        /// (ignoring case) returns at once; otherwise the first starts-with match wins, else the
        /// first contains match. Example: for 'para' over 'Paracetamol' then 'Para', the exact
        /// 'Para' wins; without it, 'Paracetamol' would.
        /// </summary>
        private object? FindBestSearchMatch(string search)
        {
            if (_itemsView == null || string.IsNullOrWhiteSpace(search))
            {
                return null;
            }

            search = search.Trim();
            object? startsWith = null;
            object? contains = null;

            foreach (object? item in _itemsView)
            {
                if (item == null)
                {
                    continue;
                }

                string? primaryValue = GetPrimarySearchDisplayText(item);
                if (string.IsNullOrWhiteSpace(primaryValue))
                {
                    continue;
                }

                primaryValue = primaryValue.Trim();

                if (string.Equals(primaryValue, search, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }

                if (startsWith == null && primaryValue.StartsWith(search, StringComparison.OrdinalIgnoreCase))
                {
                    startsWith = item;
                }

                if (contains == null && primaryValue.Contains(search, StringComparison.OrdinalIgnoreCase))
                {
                    contains = item;
                }
            }

            return startsWith ?? contains;
        }

        /// <summary>
        /// Reads the chosen search column for a row, going through the related object when cached.
        /// If that fails or gives null, it falls back to the first non-blank of Name, ItemName,
        /// Code or Description, then ToString.
        /// </summary>
        private string GetPrimarySearchDisplayText(object item)
        {
            EnsureSearchPropertyCache();

            if (_cachedSearchProperty != null)
            {
                try
                {
                    object? value = _cachedSearchProperty.GetValue(item);
                    if (_cachedSearchNavProperty != null && value != null)
                    {
                        value = _cachedSearchNavProperty.GetValue(value) ?? value;
                    }

                    if (value != null)
                    {
                        return value.ToString() ?? string.Empty;
                    }
                }
                catch
                {
                    // fall through to generic display names
                }
            }

            string[] fallbackNames = { "Name", "ItemName", "Code", "Description" };
            foreach (var name in fallbackNames)
            {
                var text = item.GetType().GetProperty(name)?.GetValue(item)?.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return item.ToString() ?? string.Empty;
        }

        /// <summary>
        /// No-op without a selection; only ArgumentNullException is caught, other exceptions
        /// propagate.
        /// </summary>
        private void ScrollGridToSelectedItem()
        {
            if (MasterDataGrid.SelectedItem == null) return;
            try
            {
                MasterDataGrid.ScrollIntoView(MasterDataGrid.SelectedItem);
            }
            catch (ArgumentNullException)
            {
                // The selection stays set even if the grid cannot scroll yet.
            }
        }

        /// <summary>
        /// Rebinds the view, which re-sorts, and re-resolves the selection.
        /// </summary>
        private void RefreshDataGrid()
        {
            BindItemsView();
            UpdateSelectionAfterFilter();
        }

        /// <summary>
        /// Shortcut keys are checked first, then navigation keys, then Enter and Delete.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (TryHandleMasterShortcut(e))
            {
                return;
            }

            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: true))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                // A pending debounce is flushed, so Enter acts on the text just typed.
                if (_searchDebounceTimer.IsEnabled)
                {
                    ApplyFilter();
                }

                // Extended-selection mode: Enter only applies the search.
                if (_pickColumnEnabled)
                {
                    e.Handled = true;
                    return;
                }

                // In dialog mode Enter confirms the resolved row; in browse mode on status lists
                // it opens the ledger. Enter is always consumed here.
                if (DialogMode && TryConfirmDialogSelection())
                {
                    e.Handled = true;
                    return;
                }

                if (!DialogMode && GetFilteredCount() > 0)
                {
                    SyncSelectionBeforeConfirm();
                    TryOpenLedgerFromStatusEnter();
                }

                e.Handled = true;
            }
            else if (e.Key == Key.Delete)
            {
                // Delete clears the search and also drops the anchor and remembered rows, so the
                // default list is shown without jumping back to the opening record.
                _searchDebounceTimer.Stop();
                _lastServerSearchQuery = "\0";
                _anchorSelectedId = null;
                _selectedItem = null;
                SearchTextBox.Clear();
                _currentSearchText = string.Empty;
                ApplyFilterCore();
                SearchTextBox.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Up and Down wrap around the ends; PgUp and PgDn move by a visible page without wrapping;
        /// Home and End jump to the ends; Space toggles the Pick check when picking is on. Returns
        /// false when the grid is empty or the key is not handled.
        /// </summary>
        private bool TryHandleSelectionNavigationKey(Key key, bool fromSearchArea)
        {
            if (MasterDataGrid.Items.Count == 0)
            {
                return false;
            }

            bool ctrlHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

            // While typing, plain Home/End belong to the search text box;
            // only Ctrl+Home / Ctrl+End move the grid row.
            if (fromSearchArea && (key == Key.Home || key == Key.End) && !ctrlHeld)
            {
                return false;
            }

            switch (key)
            {
                case Key.Down:
                    NavigateSelection(1);
                    return true;
                case Key.Up:
                    NavigateSelection(-1);
                    return true;
                case Key.PageDown:
                    NavigateSelection(GetPageRowCount(), wrap: false);
                    return true;
                case Key.PageUp:
                    NavigateSelection(-GetPageRowCount(), wrap: false);
                    return true;
                case Key.Home:
                    SelectGridIndex(0);
                    return true;
                case Key.End:
                    SelectGridIndex(MasterDataGrid.Items.Count - 1);
                    return true;
                case Key.Space:
                    if (!_pickColumnEnabled)
                    {
                        return false;
                    }

                    EnsureHighlightForPickNavigation();
                    return TogglePickOnCurrentRow();
                default:
                    return false;
            }
        }

        /// <summary>
        /// Toggles the highlighted row in the pick set. Items.Refresh recreates the rows so each
        /// checkbox re-reads its state on Loaded, then the row is selected, remembered and scrolled
        /// into view again.
        /// </summary>
        private bool TogglePickOnCurrentRow()
        {
            object? current = MasterDataGrid.SelectedItem ?? _selectedItem;
            if (current == null)
            {
                return false;
            }

            if (_pickCheckedItems.Contains(current))
            {
                _pickCheckedItems.Remove(current);
            }
            else
            {
                _pickCheckedItems.Add(current);
            }

            MasterDataGrid.Items.Refresh();

            MasterDataGrid.SelectedItem = current;
            _selectedItem = current;
            MasterDataGrid.ScrollIntoView(current);
            return true;
        }

        /// <summary>
        /// With no selection, moving down starts at the first row and moving up at the last.
        /// Example with 10 rows: 9 + 1 wraps to 0 and 0 - 1 wraps to 9; without wrap,
        /// SelectGridIndex clamps 9 + 18 to 9.
        /// </summary>
        private void NavigateSelection(int delta, bool wrap = true)
        {
            if (MasterDataGrid.Items.Count == 0)
            {
                return;
            }

            int currentIndex = MasterDataGrid.SelectedIndex;
            if (currentIndex < 0)
            {
                currentIndex = delta >= 0 ? -1 : MasterDataGrid.Items.Count;
            }

            int targetIndex = currentIndex + delta;
            if (wrap)
            {
                if (targetIndex >= MasterDataGrid.Items.Count)
                {
                    targetIndex = 0;
                }
                else if (targetIndex < 0)
                {
                    targetIndex = MasterDataGrid.Items.Count - 1;
                }
            }

            SelectGridIndex(targetIndex);
        }

        /// <summary>
        /// Clamps to the valid range, selects and scrolls, remembers the row, and clears
        /// _initialSelectedId since the user has moved on.
        /// </summary>
        private void SelectGridIndex(int index)
        {
            if (MasterDataGrid.Items.Count == 0)
            {
                UpdateBrowseNavigation();
                return;
            }

            int boundedIndex = Math.Max(0, Math.Min(index, MasterDataGrid.Items.Count - 1));
            MasterDataGrid.SelectedIndex = boundedIndex;
            ScrollGridToSelectedItem();
            _selectedItem = MasterDataGrid.SelectedItem;
            _initialSelectedId = null;
            UpdateBrowseNavigation();
        }

        /// <summary>
        /// Rows per page come from the grid height minus 32, less one row of overlap, and are at
        /// least 1. Example: ActualHeight 500 with no RowHeight set (so 24) gives 468 / 24 = 19,
        /// minus 1 = 18.
        /// </summary>
        private int GetPageRowCount()
        {
            double rowHeight = MasterDataGrid.RowHeight > 0 ? MasterDataGrid.RowHeight : 24;
            double viewportHeight = Math.Max(rowHeight, MasterDataGrid.ActualHeight - 32);
            return Math.Max(1, (int)(viewportHeight / rowHeight) - 1);
        }

        /// <summary>
        /// Scans the view for a row whose public int Id equals id, so rows hidden by filters are
        /// not found. If setting the selection throws, the row is still remembered and true is
        /// returned.
        /// </summary>
        private bool TrySelectItemById(int id)
        {
            if (_itemsView == null)
            {
                return false;
            }

            foreach (var item in _itemsView)
            {
                if (item == null)
                {
                    continue;
                }

                object? idValue = item.GetType().GetProperty("Id")?.GetValue(item);
                if (idValue is int itemId && itemId == id)
                {
                    try
                    {
                        MasterDataGrid.SelectedItem = item;
                        ScrollGridToSelectedItem();
                        _selectedItem = item;
                        return true;
                    }
                    catch (Exception)
                    {
                        _selectedItem = item;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Loading states override the normal text: a partial load first, then loading or
        /// searching, then the last load error. Otherwise the status shows the counts plus key
        /// hints for the shortcuts this list supports, joined by separators.
        /// </summary>
        private void UpdateStatus()
        {
            if (_isBackgroundLoading && _partialCatalogLoaded)
            {
                StatusTextBlock.Text = "Showing the first items… loading the full list";
                return;
            }

            if (_isBackgroundLoading)
            {
                StatusTextBlock.Text = string.IsNullOrWhiteSpace(SearchTextBox.Text)
                    ? "Loading items…"
                    : "Searching…";
                return;
            }

            if (!string.IsNullOrWhiteSpace(_backgroundLoadError))
            {
                StatusTextBlock.Text = "Could not load items: " + _backgroundLoadError;
                return;
            }

            string counts = $"Showing {GetFilteredCount()} of {_allItems.Count} records";
            UpdateBrowseNavigation();
            var extras = new List<string>
            {
                "↑↓ Navigate",
                "PgUp/PgDn",
                "Ctrl+Home/End",
                "Ctrl+F Search"
            };

            if (SupportsLedgerShortcut())
            {
                extras.Add("F4 Ledger");
            }

            if (SupportsPartyStatusShortcuts())
            {
                extras.Add("Enter Ledger");
                extras.Add("F5 Outstanding");
                extras.Add("Ctrl+F9 Envelope preview");
            }
            else if (SupportsProductStatusShortcuts())
            {
                extras.Add("Enter Ledger");
            }

            if (_extraStatusHints.Count > 0)
            {
                extras.AddRange(_extraStatusHints);
            }

            // F7 toggle: stock-batch grid and Product helper.
            bool f7Available = Filter1CheckBox.Visibility == Visibility.Visible
                && _settingsKey is "StockBatch" or "Product";
            // F7 is hinted only when the first quick filter is shown and the settings key is one
            // of the two lists that ToggleAllBatchesFilter accepts.
            if (f7Available)
            {
                extras.Add(_settingsKey == "Product" ? "F7 With Stock" : "F7 All Batches");
            }

            StatusTextBlock.Text = extras.Count == 0
                ? counts
                : counts + "   |   " + string.Join("   |   ", extras);
        }

        /// <summary>
        /// Judged from the first row's type; an empty list gets no ledger hint.
        /// </summary>
        private bool SupportsLedgerShortcut()
        {
            if (_allItems.Count == 0)
            {
                return false;
            }

            var firstItem = _allItems[0];
            return firstItem is Party or Product or StockBatch or AccountPickerRow;
        }

        private bool SupportsPartyStatusShortcuts()
        {
            return _settingsKey == "PartyStatus";
        }

        /// <summary>Product status browse: Enter opens the product ledger.</summary>
        private bool SupportsProductStatusShortcuts()
        {
            return _settingsKey == "ProductStatus";
        }

        private bool SupportsStatusBrowseShortcuts()
        {
            return SupportsPartyStatusShortcuts() || SupportsProductStatusShortcuts();
        }

        /// <summary>Enter on Party/Product Status list → open Ledger only (no Details/modify).</summary>
        private void TryOpenLedgerFromStatusEnter()
        {
            if (!SupportsStatusBrowseShortcuts())
            {
                return;
            }

            TryOpenLedgerFromHelp();
        }

        private void TryOpenLedgerFromHelp()
        {
            object? selected = MasterDataGrid.SelectedItem ?? _selectedItem;
            RunExternalBrowseAction(() => HelpLedgerLauncher.TryOpenLedgerForSelection(selected));
        }

        private void TryOpenOutstandingFromHelp()
        {
            object? selected = MasterDataGrid.SelectedItem ?? _selectedItem;
            RunExternalBrowseAction(() => HelpLedgerLauncher.TryOpenOutstandingForSelection(selected));
        }

        private void TryPrintEnvelopeFromHelp()
        {
            object? selected = MasterDataGrid.SelectedItem ?? _selectedItem;
            RunExternalBrowseAction(() => HelpLedgerLauncher.TryPrintEnvelopeForSelection(selected));
        }

        /// <summary>
        /// Runs one launcher at a time. If the action opens a new MDI child on the main window,
        /// navigation is restored when that child closes; otherwise it is restored right away. On
        /// an exception, navigation is restored and the exception rethrown.
        /// </summary>
        private void RunExternalBrowseAction(Action action)
        {
            if (_externalBrowseActionPending)
            {
                return;
            }

            BookmarkNavigationState();
            _externalBrowseActionPending = true;

            // Only a main window of type MainWindow is watched; otherwise no new child is detected
            // and navigation is restored right away.
            var host = Application.Current.MainWindow as MainWindow;
            var previousChild = host?.GetTopMdiChild();

            try
            {
                action();
            }
            catch
            {
                CompleteExternalBrowseAction();
                throw;
            }
            finally
            {
                _externalBrowseActionPending = false;
            }

            var openedChild = host?.GetTopMdiChild();
            if (openedChild != null && !ReferenceEquals(openedChild, previousChild))
            {
                EventHandler? onClosed = null;
                // The handler unsubscribes itself, so it runs only once.
                onClosed = (_, _) =>
                {
                    openedChild.Closed -= onClosed;
                    CompleteExternalBrowseAction();
                };
                openedChild.Closed += onClosed;
                return;
            }

            CompleteExternalBrowseAction();
        }

        /// <summary>
        /// Restores selection and focus at ContextIdle priority, after the launched window has
        /// settled, and only if the panel is still loaded, visible and enabled.
        /// </summary>
        private void CompleteExternalBrowseAction()
        {
            _externalBrowseActionPending = false;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded || !IsVisible || !IsEnabled)
                {
                    return;
                }

                RestoreNavigationState();
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Flips the first quick filter for the StockBatch and Product lists; the checkbox change
        /// re-filters through FilterCheckBox_Changed.
        /// </summary>
        private void ToggleAllBatchesFilter()
        {
            if (Filter1CheckBox.Visibility != Visibility.Visible)
            {
                return;
            }

            if (_settingsKey is not ("StockBatch" or "Product"))
            {
                return;
            }

            Filter1CheckBox.IsChecked = !(Filter1CheckBox.IsChecked == true);
            UpdateStatus();
        }

        /// <summary>
        /// Keeps the remembered row in step with the grid, even when it becomes null, and notifies
        /// listeners.
        /// </summary>
        private void MasterDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedItem = MasterDataGrid.SelectedItem;
            UpdateBrowseNavigation();
            HighlightedItemChanged?.Invoke(this, _selectedItem!);
        }

        /// <summary>
        /// A caller's details action takes priority. Otherwise, double-click selects in dialog mode
        /// and opens the editor in browse mode.
        /// </summary>
        private void MasterDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (OnItemDoubleClickDetails != null && MasterDataGrid.SelectedItem != null)
            {
                OnItemDoubleClickDetails(MasterDataGrid.SelectedItem);
                e.Handled = true;
                return;
            }

            if (DialogMode)
            {
                PerformSelect();
            }
            else
            {
                ExecuteEditRecord();
            }
        }

        /// <summary>
        /// Preview stage: shortcuts first, then Enter on status lists (one ledger per press;
        /// auto-repeat is swallowed), Space for pick toggling, and Enter to confirm in dialog mode.
        /// </summary>
        private void MasterDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TryHandleMasterShortcut(e))
            {
                return;
            }

            // Preview handler gets Enter first (data grids often swallow KeyDown).
            if (e.Key == Key.Enter && !DialogMode && SupportsStatusBrowseShortcuts())
            {
                e.Handled = true;
                if (!e.IsRepeat)
                {
                    SyncSelectionBeforeConfirm();
                    TryOpenLedgerFromStatusEnter();
                }
                return;
            }

            if (e.Key == Key.Space && _pickColumnEnabled && TogglePickOnCurrentRow())
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && DialogMode)
            {
                if (_isClosing)
                {
                    e.Handled = true;
                    return;
                }

                if (TryConfirmDialogSelection())
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles keys the preview stage left: navigation, Enter, Escape to cancel in dialog mode,
        /// then the shared shortcuts.
        /// </summary>
        private void MasterDataGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (TryHandleSelectionNavigationKey(e.Key, fromSearchArea: false))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                if (!DialogMode)
                {
                    TryOpenLedgerFromStatusEnter();
                    // Enter is consumed only on status lists, so on other browse lists it
                    // continues.
                    e.Handled = SupportsStatusBrowseShortcuts();
                    return;
                }

                if (TryConfirmDialogSelection())
                {
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Escape && DialogMode)
            {
                Cancel_Click(sender, e);
                e.Handled = true;
                return;
            }

            TryHandleMasterShortcut(e);
        }

        /// <summary>
        /// Returns true for events already handled, so callers stop. F2 (New), F3 (Edit) and F4
        /// (Ledger) always apply; F5 and Ctrl+F9 only on the PartyStatus list. F7 toggles the quick
        /// filter and is consumed even when nothing toggles.
        /// </summary>
        private bool TryHandleMasterShortcut(KeyEventArgs e)
        {
            if (e.Handled)
            {
                return true;
            }

            if (e.Key == Key.F2)
            {
                ExecuteNewRecord();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.F3)
            {
                ExecuteEditRecord();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.F4)
            {
                TryOpenLedgerFromHelp();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.F5 && SupportsPartyStatusShortcuts())
            {
                TryOpenOutstandingFromHelp();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.F9
                && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control
                && SupportsPartyStatusShortcuts())
            {
                TryPrintEnvelopeFromHelp();
                e.Handled = true;
                return true;
            }

            if (e.Key == Key.F7)
            {
                ToggleAllBatchesFilter();
                e.Handled = true;
                return true;
            }

            return false;
        }

        private void MasterDataGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            QueueLayoutSave();
        }

        /// <summary>
        /// Captures the grid's widths, order and visibility against the definitions and saves them.
        /// An empty capture is not saved, and errors are swallowed.
        /// </summary>
        private void SaveColumnLayout()
        {
            try
            {
                if (MasterDataGrid.Columns.Count == 0 || _columnDefinitions.Count == 0)
                {
                    return;
                }

                List<DataGridColumnConfig> configs = HelpWindowColumnService.CaptureGridState(MasterDataGrid, _columnDefinitions);

                if (configs.Count > 0)
                {
                    HelpWindowSettingsService.SaveColumnSettings(_settingsKey, configs);
                }
            }
            catch
            {
                // Do not break the UI if column settings cannot be saved.
            }
        }

        /// <summary>
        /// Panel-wide keys: Ctrl+Plus, Ctrl+Minus and Ctrl+0 zoom the font, Escape cancels, Enter
        /// confirms or opens the ledger, Ctrl+F selects the search text, and other keys go to the
        /// shared shortcuts. Escape is consumed even outside dialog mode, where Cancel_Click does
        /// nothing.
        /// </summary>
        private void Panel_KeyDown(object sender, KeyEventArgs e)
        {
            // Browse list font size: Ctrl+Plus larger, Ctrl+Minus smaller, Ctrl+0 reset.
            if ((e.Key == Key.Add || e.Key == Key.OemPlus)
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ChangeBrowseFontScale(+0.1);
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.Subtract || e.Key == Key.OemMinus)
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ChangeBrowseFontScale(-0.1);
                e.Handled = true;
                return;
            }

            if ((e.Key == Key.D0 || e.Key == Key.NumPad0)
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                ResetBrowseFontScale();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter)
            {
                if (_isClosing)
                {
                    e.Handled = true;
                    return;
                }

                if (DialogMode && TryConfirmDialogSelection())
                {
                    e.Handled = true;
                    return;
                }

                if (!DialogMode && MasterDataGrid.SelectedItem != null)
                {
                    TryOpenLedgerFromStatusEnter();
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
                e.Handled = true;
                return;
            }
            else
            {
                TryHandleMasterShortcut(e);
            }
        }

        /// <summary>
        /// Stops the timers so no pending tick runs on an unloaded panel, writes the layout now
        /// instead of waiting for the debounce, and detaches the width watchers.
        /// </summary>
        private void Panel_Unloaded(object sender, RoutedEventArgs e)
        {
            _searchDebounceTimer.Stop();
            _layoutSaveDebounceTimer.Stop();
            _totalsDebounceTimer.Stop();
            SaveColumnLayout();
            DetachColumnLayoutWatchers();
        }

        /// <summary>
        /// Makes _selectedItem match what Enter should confirm, trying in order: the grid
        /// selection, the row at SelectedIndex, the anchor or initial id (only without search
        /// text), the remembered row re-selected by id, and finally the first row.
        /// </summary>
        private void SyncSelectionBeforeConfirm()
        {
            if (MasterDataGrid.SelectedItem != null)
            {
                _selectedItem = MasterDataGrid.SelectedItem;
                return;
            }

            if (MasterDataGrid.SelectedIndex >= 0 &&
                MasterDataGrid.SelectedIndex < MasterDataGrid.Items.Count)
            {
                _selectedItem = MasterDataGrid.Items[MasterDataGrid.SelectedIndex];
                return;
            }

            if (string.IsNullOrWhiteSpace(_currentSearchText))
            {
                int? anchorId = _anchorSelectedId ?? _initialSelectedId;
                if (anchorId.HasValue && TrySelectItemById(anchorId.Value))
                {
                    _selectedItem = MasterDataGrid.SelectedItem;
                    return;
                }
            }

            if (_selectedItem != null)
            {
                int? entityId = MasterSelectionService.GetEntityId(_selectedItem);
                if (entityId.HasValue)
                {
                    TrySelectItemById(entityId.Value);
                }
                // The remembered row is kept even when its id is not found in the view.
                return;
            }

            if (MasterDataGrid.Items.Count > 0)
            {
                MasterDataGrid.SelectedIndex = 0;
                _selectedItem = MasterDataGrid.SelectedItem;
            }
        }

        /// <summary>
        /// Confirms only in dialog mode, before closing, with at least one visible row. Returns
        /// false when no row could be resolved, so callers let the key pass.
        /// </summary>
        private bool TryConfirmDialogSelection()
        {
            if (!DialogMode || _isClosing || GetFilteredCount() == 0)
            {
                return false;
            }

            SyncSelectionBeforeConfirm();

            if (_selectedItem == null)
            {
                _selectedItem = GetHighlightedItem();
            }

            if (_selectedItem == null)
            {
                return false;
            }

            PerformSelect();
            return true;
        }

        /// <summary>
        /// Raises ItemConfirmed only for an unlocked row; a locked row shows its reason and leaves
        /// the dialog open. _isClosing is set before raising, so a repeated Enter or double-click
        /// cannot confirm twice.
        /// </summary>
        private void PerformSelect()
        {
            if (!DialogMode || _isClosing)
            {
                return;
            }

            SyncSelectionBeforeConfirm();

            if (_selectedItem == null && MasterDataGrid.SelectedItem != null)
            {
                _selectedItem = MasterDataGrid.SelectedItem;
            }

            if (_selectedItem == null)
            {
                MessageBox.Show("Please select a record.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!MasterLockService.CanSelectInPicker(_selectedItem, out var lockReason))
            {
                MessageBox.Show(lockReason, "Record Locked", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _isClosing = true;
            WasCancelled = false;
            ItemConfirmed?.Invoke(this, EventArgs.Empty);
        }

        private void Select_Click(object sender, RoutedEventArgs e)
        {
            PerformSelect();
        }

        /// <summary>
        /// Cancel raises the same event as select, with WasCancelled set to true.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!DialogMode || _isClosing)
            {
                return;
            }

            _isClosing = true;
            WasCancelled = true;
            ItemConfirmed?.Invoke(this, EventArgs.Empty);
        }

        private Window? GetHostWindow()
        {
            return Window.GetWindow(this);
        }

        /// <summary>
        /// State of a host moved off-screen by HideHostWindow, kept so ShowHostWindow can put it
        /// back.
        /// </summary>
        private Window? _hiddenHostWindow;
        private double _softHideRestoreLeft;
        private double _softHideRestoreTop;
        private bool _isSoftHiddenOffScreen;

        /// <summary>
        /// Dialog mode only. Normalizes the window state, saves the position, and moves the host to
        /// -32000, -32000, out of the taskbar and hit testing. If WPF rejects the change, the saved
        /// state is cleared.
        /// </summary>
        private void HideHostWindow()
        {
            if (!DialogMode)
            {
                return;
            }

            var host = GetHostWindow();
            if (host == null || !host.IsLoaded)
            {
                return;
            }

            _hiddenHostWindow = host;

            try
            {
                // Do not minimize: move the host off-screen instead so it does not
                // auto-restore and steal the foreground.
                if (host.WindowState != WindowState.Normal)
                {
                    host.WindowState = WindowState.Normal;
                }

                _softHideRestoreLeft = host.Left;
                _softHideRestoreTop = host.Top;
                _isSoftHiddenOffScreen = true;
                host.Left = -32000;
                host.Top = -32000;
                host.ShowInTaskbar = false;
                host.IsHitTestVisible = false;
            }
            catch (InvalidOperationException)
            {
                _hiddenHostWindow = null;
                _isSoftHiddenOffScreen = false;
            }
        }

        private void ShowHostWindow()
        {
            ShowHostWindow(activate: true);
        }

        /// <summary>
        /// Restores the soft-hidden host, or else the current host window, and makes it visible. A
        /// host closed in the meantime is ignored.
        /// </summary>
        private void ShowHostWindow(bool activate)
        {
            if (!DialogMode)
            {
                return;
            }

            Window? host = _hiddenHostWindow ?? GetHostWindow();
            if (host == null || !host.IsLoaded)
            {
                return;
            }

            try
            {
                RestoreSoftHiddenHost(host);
                EnsureHelpHostVisible(host, activate);
            }
            catch (InvalidOperationException)
            {
                // Host closed while help was hidden — no stuck invisible dialog.
            }
        }

        private void RestoreSoftHiddenHost(Window host)
        {
            if (!_isSoftHiddenOffScreen)
            {
                return;
            }

            host.Left = _softHideRestoreLeft;
            host.Top = _softHideRestoreTop;
            _isSoftHiddenOffScreen = false;
        }

        /// <summary>
        /// Normal state + on-screen + taskbar.
        /// </summary>
        internal static void EnsureHelpHostVisible(Window host, bool activate)
        {
            // Undoes each way the host may have been hidden: enabled, opaque, hit-testable, in the
            // taskbar, back on screen if far off (the soft hide uses -32000), shown and not
            // minimized. The window is activated and focused only when requested.
            if (host == null || !host.IsLoaded)
            {
                return;
            }

            host.IsEnabled = true;
            host.Opacity = 1;
            host.IsHitTestVisible = true;
            host.ShowInTaskbar = true;

            if (host.Left <= -10000 || host.Top <= -10000)
            {
                // Centers the window in the work area, clamped at 0; for example, a 900-wide
                // window on a 1920-wide work area gets Left 510.
                host.Left = Math.Max(0, (SystemParameters.WorkArea.Width - host.Width) / 2);
                host.Top = Math.Max(0, (SystemParameters.WorkArea.Height - host.Height) / 2);
            }

            if (!host.IsVisible)
            {
                host.Show();
            }

            if (host.WindowState == WindowState.Minimized)
            {
                host.WindowState = WindowState.Normal;
            }

            FormShortcutService.EnsureMainWindowRestored();

            if (activate)
            {
                host.Activate();
                host.Focus();
            }
        }

        /// <summary>Host window visible before a nested MessageBox (e.g. Product Save).</summary>
        public void PrepareHostForSaveMessage()
        {
            // Marks this panel as the active one, then shows, activates and focuses its host
            // window.
            LastActiveHelpPanel = this;
            ShowHostWindow(activate: true);

            Window? host = GetHostWindow();
            host?.Activate();
            host?.Focus();
        }

        /// <summary>
        /// Reclaim keyboard focus after a nested edit closes.
        /// </summary>
        public void FocusAfterNestedSave()
        {
            // Shows the host, re-selects the anchor id (or the currently selected id) and moves
            // keyboard focus into the grid. Repeated calls only redo the same selection and focus,
            // which is what RestoreHelpAfterEdit's queued retries rely on.
            LastActiveHelpPanel = this;

            ShowHostWindow(activate: true);

            int? focusId = _anchorSelectedId ?? GetSelectedItemId();
            if (focusId.HasValue)
            {
                TrySelectItemById(focusId.Value);
            }

            _selectedItem = MasterDataGrid.SelectedItem ?? _selectedItem;
            FocusGridSelection();
        }

        /// <summary>
        /// Reapplies grid chrome and browse styling, focuses the search box, and puts the caret
        /// after any existing text.
        /// </summary>
        private void FocusSearchBoxForGridNavigation()
        {
            HelpWindowDisplayHelper.ApplyGridChrome(MasterDataGrid);
            ApplyBrowseAppearance();

            SearchTextBox.Focus();
            if (!string.IsNullOrWhiteSpace(SearchTextBox.Text))
            {
                SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
            }
        }

        // Give keyboard focus to the grid and keep the selected row scrolled into view,
        // so the user never has to click a row to start keyboard navigation.
        private void FocusGridSelection()
        {
            // Chrome and browse styling are reapplied first. Both Focus and Keyboard.Focus are
            // called, so logical and keyboard focus both move to the grid.
            HelpWindowDisplayHelper.ApplyGridChrome(MasterDataGrid);
            ApplyBrowseAppearance();

            MasterDataGrid.Focus();
            Keyboard.Focus(MasterDataGrid);
            if (MasterDataGrid.SelectedItem != null)
            {
                ScrollGridToSelectedItem();
            }
        }

        /// <summary>
        /// Runs each time the panel enters the visual tree: re-attaches watchers, restyles,
        /// rebuilds headers and the filter summary, queues totals, and selects the anchor or
        /// initial id.
        /// </summary>
        private void Panel_Loaded(object sender, RoutedEventArgs e)
        {
            AttachColumnLayoutWatchers();
            ApplyBrowseAppearance();
            ApplyColumnFilterHeaders();
            UpdateFilterSummary();
            QueueTotalsUpdate();

            int? loadedFocusId = _anchorSelectedId ?? _initialSelectedId;
            if (loadedFocusId.HasValue)
            {
                TrySelectItemById(loadedFocusId.Value);
            }
        }

        /// <summary>
        /// Builds the settings editor's column list from the current definitions and overlays the
        /// stored widths, order, visibility and totals. Columns are sorted by stored order, with
        /// unknown ones last. Changes are applied only when the window returns true and the panel
        /// raised SettingsApplied.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<DataGridColumnConfig> originalColumns = _columnDefinitions
                    .Select((col, index) => new DataGridColumnConfig
                    {
                        PropertyName = col.PropertyName,
                        Header = col.Header,
                        PropertyType = col.PropertyType,
                        DisplayMemberPath = col.DisplayMemberPath,
                        Width = col.Width.Value,
                        WidthUnit = col.Width.UnitType,
                        DisplayOrder = index,
                        IsVisible = col.IsVisible,
                        IsFilterable = true,
                        ShowTotal = col.ShowTotal
                    })
                    .ToList();

                List<DataGridColumnConfig>? savedConfigs = HelpWindowSettingsService.LoadColumnSettings(_settingsKey);
                if (savedConfigs != null && savedConfigs.Count > 0)
                {
                    foreach (DataGridColumnConfig saved in savedConfigs)
                    {
                        DataGridColumnConfig? original = originalColumns.FirstOrDefault(c => c.PropertyName == saved.PropertyName);
                        if (original != null)
                        {
                            original.Width = saved.Width;
                            original.WidthUnit = saved.WidthUnit;
                            original.DisplayOrder = saved.DisplayOrder;
                            original.IsVisible = saved.IsVisible;
                            original.ShowTotal = saved.ShowTotal ?? original.ShowTotal;
                        }
                    }

                    originalColumns = originalColumns
                        .OrderBy(c => savedConfigs.FirstOrDefault(s => s.PropertyName == c.PropertyName)?.DisplayOrder ?? int.MaxValue)
                        .ToList();
                }

                HelpWindowSettingsPanel settingsPanel = new HelpWindowSettingsPanel();
                settingsPanel.LoadSettings(
                    originalColumns,
                    _defaultSearchKey,
                    _columnDefinitions,
                    _columnFilters,
                    _showTotals,
                    _defaultSortKey,
                    _defaultSortAscending);

                var settingsWindow = new Window
                {
                    Title = $"Help Window Settings - {_panelTitle}",
                    Content = settingsPanel,
                    Owner = GetHostWindow(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Width = 650,
                    Height = 600,
                    ResizeMode = ResizeMode.CanResize
                };

                HelpWindowSettingsAppliedEventArgs? pendingSettings = null;
                settingsPanel.SettingsApplied += (_, args) =>
                {
                    pendingSettings = args;
                };

                if (settingsWindow.ShowDialog() == true && pendingSettings != null)
                {
                    ApplyHelpWindowSettings(pendingSettings);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error opening settings: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Saves the column, view, search-field and sort settings, then updates the in-memory
        /// definitions and rebuilds the columns, cache, footer, search fields, view and headers.
        /// Any failure is reported in a message box.
        /// </summary>
        private void ApplyHelpWindowSettings(HelpWindowSettingsAppliedEventArgs args)
        {
            try
            {
                HelpWindowSettingsService.SaveColumnSettings(_settingsKey, args.ColumnConfigs);

                _columnFilters = new Dictionary<string, string>(args.Filters, StringComparer.OrdinalIgnoreCase);
                _showTotals = args.ShowTotals;
                HelpWindowSettingsService.SaveViewSettings(
                    _settingsKey,
                    _showTotals,
                    _columnFilters,
                    CloneSelectedValueFilters(_selectedValueFilters));

                HelpWindowSettingsService.SaveDefaultSearchField(_settingsKey, args.DefaultSearchField);
                _defaultSearchKey = args.DefaultSearchField;

                HelpWindowSettingsService.SaveDefaultSort(_settingsKey, args.DefaultSortField, args.DefaultSortAscending);
                _defaultSortKey = args.DefaultSortField;
                _defaultSortAscending = args.DefaultSortAscending;
                // The new sort is applied to _allItems at once; RefreshDataGrid below rebinds and
                // sorts again.
                ApplyDefaultSort();
                _itemsView?.Refresh();

                foreach (ComboBoxItem item in SearchFieldCombo.Items)
                {
                    string? itemTag = item.Tag?.ToString() ?? string.Empty;
                    if (string.Equals(itemTag, args.DefaultSearchField, StringComparison.OrdinalIgnoreCase))
                    {
                        SearchFieldCombo.SelectedItem = item;
                        break;
                    }
                }

                foreach (DataGridColumnConfig savedConfig in args.ColumnConfigs)
                {
                    ColumnDefinition? colDef = _columnDefinitions.FirstOrDefault(c => c.PropertyName == savedConfig.PropertyName);
                    if (colDef != null)
                    {
                        colDef.Width = new DataGridLength(savedConfig.Width, savedConfig.WidthUnit);
                        colDef.IsVisible = savedConfig.IsVisible;
                        colDef.DisplayOrder = savedConfig.DisplayOrder;
                        colDef.ShowTotal = savedConfig.ShowTotal;
                        if (!string.IsNullOrWhiteSpace(savedConfig.Header))
                        {
                            colDef.Header = savedConfig.Header;
                        }
                    }
                }

                // Definitions missing from the applied configs sort after all configured ones.
                _columnDefinitions.Sort((a, b) =>
                {
                    int orderA = args.ColumnConfigs.FirstOrDefault(c => c.PropertyName == a.PropertyName)?.DisplayOrder ?? int.MaxValue;
                    int orderB = args.ColumnConfigs.FirstOrDefault(c => c.PropertyName == b.PropertyName)?.DisplayOrder ?? int.MaxValue;
                    return orderA.CompareTo(orderB);
                });

                // Columns are rebuilt before the cache, footer and search fields, which read the
                // updated definitions.
                InitializeColumns(_columnDefinitions);
                RebuildFastCache();
                SetupTotalsFooter();
                LoadSearchFields(_columnDefinitions);
                RefreshDataGrid();
                ApplyColumnFilterHeaders();
                UpdateFilterSummary();
                QueueTotalsUpdate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error applying help settings: " + ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
