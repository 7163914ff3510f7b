/*
 * Provides a query-panel field whose value is a list of picked master records, shown as
 * comma-separated names. Configure stores the label, item loader, columns, theme service and
 * settings key, and OpenPicker does nothing until all of these are set. OpenPicker loads fresh
 * items, shows MasterMultiSelectionWindow with the current ids, and on OK rebuilds the selection,
 * reading each item's Id and display name by reflection. Ids keep their order in a list, and names
 * live in a separate dictionary, so an id without a name shows as "#id". SetSelection restores a
 * selection silently, while picking and clearing raise SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Services;
using ObtaVex.Windows;

namespace ObtaVex.Views.Reports
{
    // Reusable multi-select query-panel row: label + read-only summary of the picked
    // values + Pick + Clear. Opens the shared MasterMultiSelectionWindow over a loaded master.
    public partial class ReportMultiPickField : UserControl
    {
        /// <summary>
        /// Called each time the picker opens, so the window lists the data as it is at that moment.
        /// </summary>
        private Func<IReadOnlyList<object>>? _loadItems;
        private List<ObtaVex.Windows.ColumnDefinition>? _columns;
        private ThemeService? _themeService;
        private string? _settingsKey;

        private string _windowTitle = "Select";
        private string _emptyDisplayText = "(none — all available)";
        /// <summary>
        /// Gives the display order of the selection; _selectedNames may lack an entry for some of
        /// these ids.
        /// </summary>
        private readonly List<int> _selectedIds = new();
        private readonly Dictionary<int, string> _selectedNames = new();

        public event EventHandler? SelectionChanged;

        public ReportMultiPickField()
        {
            InitializeComponent();
        }

        /// <summary>Wires the field to a master's picker. Call once after construction.</summary>
        public void Configure(string label, string windowTitle,
            List<ObtaVex.Windows.ColumnDefinition> columns, ThemeService themeService,
            Func<IReadOnlyList<object>> loadItems, string settingsKey)
        {
            LabelText.Text = label;
            _windowTitle = windowTitle;
            _columns = columns;
            _themeService = themeService;
            _loadItems = loadItems;
            _settingsKey = settingsKey;
            RefreshDisplay();
        }

        /// <summary>Display text shown when nothing is selected (e.g. "(All)" for direction-filtered lists).</summary>
        public string EmptyDisplayText
        {
            get => _emptyDisplayText;
            // Null or blank input restores the default text; anything else is trimmed. The display
            // refreshes at once.
            set { _emptyDisplayText = string.IsNullOrWhiteSpace(value) ? "(none — all available)" : value.Trim(); RefreshDisplay(); }
        }

        public IReadOnlyList<int> SelectedIds => _selectedIds;

        /// <summary>
        /// Missing names become "#" plus the id, for example "#42".
        /// </summary>
        public IReadOnlyList<(int Id, string Name)> SelectedItems =>
            _selectedIds.Select(id => (id, _selectedNames.TryGetValue(id, out var n) ? n : $"#{id}")).ToList();

        /// <summary>Replaces the selection (ids + display names) without firing SelectionChanged.</summary>
        public void SetSelection(IEnumerable<int> ids, IEnumerable<(int Id, string Name)> names)
        {
            // Named pairs go in first, then the bare ids that are not already present. For
            // example, ids [3, 5] with names [(5, "Alpha")] give the order [5, 3], shown as
            // "Alpha, #3".
            _selectedIds.Clear();
            _selectedNames.Clear();
            foreach (var (id, name) in names)
            {
                _selectedIds.Add(id);
                _selectedNames[id] = name;
            }
            foreach (var id in ids)
                if (!_selectedIds.Contains(id)) _selectedIds.Add(id);
            RefreshDisplay();
        }

        public void ClearSelection()
        {
            _selectedIds.Clear();
            _selectedNames.Clear();
            RefreshDisplay();
            // SelectionChanged is raised even when the selection was already empty.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Opens the multi-select picker. No-op until Configure is called.</summary>
        public void OpenPicker()
        {
            if (_loadItems == null || _columns == null || _themeService == null)
                return;

            // The loader's result is copied into a list of objects for the window.
            var items = _loadItems().Cast<object>().ToList();
            var win = new MasterMultiSelectionWindow(_windowTitle, items, _columns, _themeService, _selectedIds, _settingsKey);
            // Cancelling or closing the window leaves the selection untouched and raises no event.
            if (win.ShowDialog() != true)
                return;

            _selectedIds.Clear();
            _selectedNames.Clear();
            foreach (var item in win.SelectedItems)
            {
                // Items without a public Id property whose value is an int, for example one
                // holding a long, are dropped from the new selection.
                var idValue = item.GetType().GetProperty("Id")?.GetValue(item);
                if (idValue is not int id)
                    continue;
                var name = GetItemDisplayName(item);
                _selectedIds.Add(id);
                _selectedNames[id] = name;
            }

            RefreshDisplay();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Focuses the Pick button for report field cycling.</summary>
        public bool FocusInput()
        {
            PickButton.Focus();
            // Returns whether keyboard focus actually landed in the button, because Focus can
            // fail, for example while the button is hidden.
            return PickButton.IsKeyboardFocusWithin;
        }

        // F1 opens the picker from anywhere in this field; Enter opens it when the
        // Pick button has focus.
        private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F1))
            {
                OpenPicker();
                e.Handled = true;
                return;
            }

            // Enter counts only when the focused element is a Button named PickButton; otherwise
            // the key passes on to other handlers.
            if (e.Key == Key.Enter)
            {
                if (Keyboard.FocusedElement is Button { Name: nameof(PickButton) })
                {
                    OpenPicker();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns the first non-blank value among Name, ItemName and Code, then "#" plus Id, then
        /// "?". An item with an empty Name and Code "C01" gives "C01".
        /// </summary>
        private static string GetItemDisplayName(object item)
        {
            var type = item.GetType();
            foreach (var propertyName in new[] { "Name", "ItemName", "Code" })
            {
                var value = type.GetProperty(propertyName)?.GetValue(item)?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
            var idValue = type.GetProperty("Id")?.GetValue(item);
            return idValue != null ? $"#{idValue}" : "?";
        }

        private void Pick_Click(object sender, RoutedEventArgs e) => OpenPicker();

        private void Clear_Click(object sender, RoutedEventArgs e) => ClearSelection();

        /// <summary>
        /// Names are joined in the order of _selectedIds.
        /// </summary>
        private void RefreshDisplay()
        {
            NamesText.Text = _selectedIds.Count == 0
                ? _emptyDisplayText
                : string.Join(", ", _selectedIds.Select(id => _selectedNames.TryGetValue(id, out var n) ? n : $"#{id}"));
        }
    }
}
