using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Master-selection shell: WPF <see cref="Window"/> hosting the shared
    /// <see cref="MasterSelectionPanel"/> as a dialog.
    /// </summary>
    public partial class MasterSelectionWindow : Window
    {
        /// <summary>
        /// Everything the dialog shows and does is delegated to this panel; the window adds only
        /// dialog closing, focus and remembered bounds.
        /// </summary>
        private readonly MasterSelectionPanel _panel;
        private readonly string? _settingsKey;
        private readonly System.Windows.Threading.DispatcherTimer _boundsSaveTimer;
        /// <summary>
        /// Set only in Panel_ItemConfirmed; SelectedItem stays null for a window closed any other
        /// way, even if the panel has a current item.
        /// </summary>
        private bool _confirmed;
        /// <summary>
        /// Guards against closing twice: setting DialogResult raises Closing, which must not
        /// overwrite the confirmed result with false.
        /// </summary>
        private bool _isClosing;
        /// <summary>
        /// Size and location events fired while restoring saved bounds must not schedule a save, or
        /// the defaults would overwrite the stored bounds.
        /// </summary>
        private bool _boundsRestored;
        /// <summary>
        /// Counts open nested editors; while above zero, Closing is cancelled so the pick-list
        /// cannot close beneath an editor.
        /// </summary>
        private int _nestedEditorDepth;

        /// <summary>Proxies to panel for MSW-47 Check Details on double-click.</summary>
        public Action<object>? OnItemDoubleClickDetails
        {
            get => _panel.OnItemDoubleClickDetails;
            set => _panel.OnItemDoubleClickDetails = value;
        }

        /// <summary>MSW-49: Proxy to panel for custom items menu (e.g. Request Issue on Selection Form).</summary>
        public void AddItemAction(string label, Action<object> action)
        {
            _panel.AddItemAction(label, action);
        }

        /// <summary>
        /// Null unless the user confirmed a non-null item, so callers can treat null as cancel.
        /// </summary>
        public object? SelectedItem => _confirmed ? _panel.CurrentItem : null;
        public MasterSelectionWindow(
            string title,
            IEnumerable<object> items,
            List<ColumnDefinition> columns,
            ThemeService themeService,
            string? initialSearchText = null,
            int? initialSelectedId = null,
            string? settingsKey = null)
        {
            InitializeComponent();
            Title = title;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _settingsKey = settingsKey;
            // Debounces saves: each size or move restarts the 500 ms timer, so a drag saves once,
            // about half a second after it stops.
            _boundsSaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _boundsSaveTimer.Tick += (_, _) =>
            {
                _boundsSaveTimer.Stop();
                SaveWindowBounds();
            };

            // The settings key also goes to the panel, so one key identifies both panel state and
            // window bounds.
            _panel = new MasterSelectionPanel(title, items, columns, themeService, initialSearchText, initialSelectedId, settingsKey);
            _panel.ConfigureDialogMode(true);
            Content = _panel;

            _panel.ItemConfirmed += Panel_ItemConfirmed;
            Closing += Window_Closing;
            Loaded += Window_Loaded;
            SizeChanged += Window_SizeChanged;
            LocationChanged += Window_LocationChanged;
        }

        /// <summary>
        /// MSW-12: Constructor with JSON config lookup
        /// Loads columns from MasterSelectionConfig.json by config name
        /// </summary>
        public MasterSelectionWindow(
            string title,
            IEnumerable<object> items,
            string configName,
            ThemeService themeService,
            string? initialSearchText = null,
            int? initialSelectedId = null)
            : this(title, items, LoadColumnsFromJsonConfig(configName, items), themeService, initialSearchText, initialSelectedId, configName)
        {
        }

        /// <summary>MSW-7: Enable double-click/F4 to open entity form in edit mode.</summary>
        public void EnableMasterEdit(string masterEditKey, Func<List<object>>? reloadItems, string? preferredPartyAccountGroupCode = null, bool allowNew = true)
        {
            _panel.EnableMasterEdit(masterEditKey, reloadItems, preferredPartyAccountGroupCode, allowNew);
        }

        /// <summary>MSW-7: Enable Shift+N to create a new stock batch for the current product.</summary>
        public void EnableStockBatchCreation(Func<int?> createStockBatch)
        {
            _panel.EnableStockBatchCreation(createStockBatch);
        }

        /// <summary>MSW-7: Resolve edit key from current item (e.g. PartyType 1=supplier, 2=customer).</summary>
        public void EnableContextMasterEdit(Func<object, string?> resolveMasterEditKey, Func<List<object>>? reloadItems)
        {
            _panel.EnableContextMasterEdit(resolveMasterEditKey, reloadItems);
        }

        /// <summary>Enables background server-side search reload. Call before BeginInitialBackgroundLoad.</summary>
        public void EnableServerSearchReload(Func<string, List<object>> reloadWithSearch)
        {
            _panel.EnableServerSearchReload(reloadWithSearch);
        }

        /// <summary>Starts a background reload using the current search text. Call after EnableServerSearchReload.</summary>
        public void BeginInitialBackgroundLoad(string? searchText)
        {
            _panel.BeginInitialBackgroundLoad(searchText);
        }

        /// <summary>MSW-18: Show a first page of items fast without waiting for the full load.</summary>
        public void EnableProductFirstPage(Func<List<object>> loadFirstPage)
        {
            _panel.EnableProductFirstPage(loadFirstPage);
        }

        /// <summary>PERF-8: Targeted refresh of a single item by id.</summary>
        public void EnableReloadItemById(Func<int, object?> reloadItemById)
        {
            _panel.EnableReloadItemById(reloadItemById);
        }

        /// <summary>Direct lookups: focus the visible list instead of the table name entry.</summary>
        public void PreferInitialSelectionFocus() => _panel.PreferInitialSelectionFocus();

        internal void EnterNestedEditor() => _nestedEditorDepth++;

        internal void ExitNestedEditor()
        {
            // Floored at zero, so an unmatched exit cannot make the count negative and leave the
            // window closable while an editor is open.
            if (_nestedEditorDepth > 0)
                _nestedEditorDepth--;
        }

        /// <summary>Sets quick filter panel items.</summary>
        public void SetQuickFilters(List<QuickFilterDef> filters)
        {
            _panel.SetQuickFilters(filters);
        }

        /// <summary>
        /// Load columns from MasterSelectionConfig.json by config name (public helper for embedding).
        /// </summary>
        public static List<ColumnDefinition> LoadColumnsFromJsonConfig(string configName, IEnumerable<object>? items = null)
        {
            return MasterSelectionPanel.LoadColumnsFromJsonConfig(configName, items);
        }

        /// <summary>
        /// Generate all columns from object properties using reflection (public helper for embedding).
        /// </summary>
        public static List<ColumnDefinition> GenerateAllColumnsWithFkResolution(Type entityType)
        {
            return MasterSelectionPanel.GenerateAllColumnsWithFkResolution(entityType);
        }

        private void Panel_ItemConfirmed(object? sender, EventArgs e)
        {
            // The panel may confirm more than once, for example a double-click followed by Enter;
            // only the first confirm counts.
            if (_isClosing || _nestedEditorDepth > 0) return;
            _isClosing = true;
            // Cancelling, or confirming with nothing selected, both end as DialogResult false.
            _confirmed = !_panel.WasCancelled && _panel.CurrentItem != null;
            // The main window is restored before the dialog closes so that closing does not leave
            // it minimized or hidden.
            FormShortcutService.EnsureMainWindowRestored();
            // Setting DialogResult throws when the window was not shown with ShowDialog; a plain
            // Close is the fallback.
            try
            {
                DialogResult = _confirmed;
            }
            catch
            {
                Close();
            }
            // After the dialog closes, re-assert the main window and activate it once idle.
            FormShortcutService.EnsureMainWindowRestored();
            // Activation runs at idle priority, after the close has finished and any next dialog
            // has had the chance to open.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
                FormShortcutService.ActivateMainWindowIfNoDialogOpen());
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RestoreWindowBounds();
            Activate();
            _panel.FocusInitialNavigation();
            // If WPF still reports an empty focus scope, take one more pass after layout.
            void ReclaimFocus()
            {
                if (!IsLoaded || !IsVisible) return;
                Activate();
                if (!IsKeyboardFocusWithin)
                    _panel.FocusInitialNavigation();
            }

            // Focus is claimed again at several later priorities because the panel's controls may
            // still be loading or rebuilding after Loaded, and an earlier focus can be lost.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, ReclaimFocus);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, ReclaimFocus);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, ReclaimFocus);
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, ReclaimFocus);
        }

        private void Window_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            // Only windows with a settings key save bounds, and only after the restore has run.
            if (!_boundsRestored || string.IsNullOrWhiteSpace(_settingsKey)) return;
            _boundsSaveTimer.Stop();
            _boundsSaveTimer.Start();
        }

        private void Window_LocationChanged(object? sender, EventArgs e)
        {
            if (!_boundsRestored || string.IsNullOrWhiteSpace(_settingsKey)) return;
            _boundsSaveTimer.Stop();
            _boundsSaveTimer.Start();
        }

        private void RestoreWindowBounds()
        {
            if (string.IsNullOrWhiteSpace(_settingsKey))
            {
                // Marked restored even without a key, so the flag means the restore step has run.
                _boundsRestored = true;
                return;
            }
            var bounds = HelpWindowSettingsService.LoadWindowBounds(_settingsKey);
            if (bounds.HasValue)
            {
                // Size is applied even when the saved position is rejected; the window then stays
                // centred on screen.
                Width = bounds.Value.width;
                Height = bounds.Value.height;
                if (bounds.Value.left.HasValue && bounds.Value.top.HasValue &&
                    IsOnScreen(bounds.Value.left.Value, bounds.Value.top.Value, bounds.Value.width, bounds.Value.height))
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = bounds.Value.left.Value;
                    Top = bounds.Value.top.Value;
                }
            }
            _boundsRestored = true;
        }

        /// <summary>
        /// A window counts as on screen when its centre lies inside the primary work area. Example:
        /// left -700, width 800 gives centre x -300, which is rejected when the work area starts at
        /// 0.
        /// </summary>
        private static bool IsOnScreen(double left, double top, double width, double height)
        {
            var work = SystemParameters.WorkArea;
            var centerX = left + width / 2;
            var centerY = top + height / 2;
            return centerX >= work.Left && centerX <= work.Right &&
                   centerY >= work.Top && centerY <= work.Bottom;
        }

        private void SaveWindowBounds()
        {
            if (string.IsNullOrWhiteSpace(_settingsKey)) return;
            // ActualWidth and ActualHeight record the rendered size rather than a requested one,
            // so the restored size matches what was on screen.
            HelpWindowSettingsService.SaveWindowBounds(_settingsKey, ActualWidth, ActualHeight, Left, Top);
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Applies to every close path, including confirmation, because setting DialogResult
            // also raises Closing.
            if (_nestedEditorDepth > 0)
            {
                e.Cancel = true;
                return;
            }

            // Bounds are saved on every close that is not cancelled, so a pending debounced save
            // is not lost when the window closes.
            SaveWindowBounds();
            if (_isClosing) return;

            _isClosing = true;
            try
            {
                // Reached only on a close that did not come through the panel, such as the caption
                // close button, so it always counts as a cancel.
                DialogResult = false;
            }
            catch
            {
                // Ignore if the dialog is already being closed by someone else.
            }
        }
    }

    /// <summary>
    /// Column definition for Master Selection grid
    /// </summary>
    public class ColumnDefinition
    {
        public string Header { get; set; } = "";
        public string PropertyName { get; set; } = "";
        public Type PropertyType { get; set; } = typeof(string);
        public DataGridLength Width { get; set; } = DataGridLength.Auto;
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// int.MaxValue places columns without an explicit order after all ordered ones.
        /// </summary>
        public int DisplayOrder { get; set; } = int.MaxValue; // Default to end
        /// <summary>For foreign keys: which property to bind — Name, Code, etc. Uses embedded object's property (Supplier.Name, Location.Code).</summary>
        public string? DisplayMemberPath { get; set; }
        /// <summary>MSW-10: Footer total for numeric columns (Inv Balance, Stock Count).</summary>
        public bool? ShowTotal { get; set; }
    }

    /// <summary>Quick filter panel item (label, default state, filter).</summary>
    public class QuickFilterDef
    {
        public string Label { get; set; } = "";
        public bool IsDefaultOn { get; set; }
        public Func<object, bool>? FilterFunc { get; set; }
        /// <summary>Called when the user toggles this filter on or off (e.g. re-query from database).</summary>
        public Action<bool>? OnToggled { get; set; }
    }
}
