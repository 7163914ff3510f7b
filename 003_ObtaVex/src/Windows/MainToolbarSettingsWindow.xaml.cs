/*
 * Edits the main toolbar's actions, their visibility, labels and shortcuts, and writes the result
 * through MainToolbarConfigService. Config items become bindable rows in the grid. Add, remove,
 * move and reset change that row collection, and each reordering is followed by renumbering
 * DisplayOrder to match row position. The add combo is rebuilt after membership changes so it
 * offers only actions not yet present, plus separators. Save commits pending grid edits, checks
 * shortcuts for duplicates and parse errors, converts rows back to config items and sets
 * SettingsSaved only once writing succeeds.
 */
using ObtaVex.Services;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows
{
    public partial class MainToolbarSettingsWindow : Window
    {
        /// <summary>
        /// Single source for the grid; a row's position in it is its toolbar order.
        /// </summary>
        private readonly ObservableCollection<MainToolbarItemRow> _rows = new();

        /// <summary>
        /// Becomes true only after Save_Click has written the config without an exception.
        /// </summary>
        public bool SettingsSaved { get; private set; }

        public MainToolbarSettingsWindow()
        {
            InitializeComponent();
            ItemsGrid.ItemsSource = _rows;
            ConfigPathText.Text = MainToolbarConfigService.GetConfigPath();
            LoadRows(MainToolbarConfigService.Load());
            PopulateAddCombo();
        }

        private void LoadRows(MainToolbarConfig config)
        {
            _rows.Clear();
            // Sorts by stored DisplayOrder and renumbers from 0, so gaps collapse and equal orders
            // keep their input order. Example: orders 5, 2, 9 become 0, 1, 2 in the order 2, 5, 9.
            foreach (var item in config.Items.OrderBy(i => i.DisplayOrder).ToList())
            {
                // The renumbered value is written onto the config item before FromConfig copies it
                // into the row.
                item.DisplayOrder = _rows.Count;
                _rows.Add(MainToolbarItemRow.FromConfig(item));
            }

            PopulateAddCombo();
        }

        private void PopulateAddCombo()
        {
            // Ids already in the grid are compared case-insensitively. Separator rows are left
            // out, so separators stay on offer any number of times.
            var existingIds = _rows
                .Where(r => !r.IsSeparator)
                .Select(r => r.Id)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Catalog actions sorted by category, then by label. Each option keeps the action Id
            // for the lookup in Add_Click.
            var options = MainToolbarConfigService.GetActionCatalog().Values
                .Where(def => def.IsSeparator || !existingIds.Contains(def.Id))
                .OrderBy(def => def.Category)
                .ThenBy(def => def.DefaultLabel)
                .Select(def => new AddActionOption
                {
                    Id = def.Id,
                    DisplayText = def.IsSeparator
                        ? "— Separator —"
                        : $"{def.DefaultLabel} ({def.Category})"
                })
                .ToList();

            AddActionCombo.ItemsSource = options;
            // Selects the first option, or nothing when the option list is empty.
            AddActionCombo.SelectedIndex = options.Count > 0 ? 0 : -1;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            if (AddActionCombo.SelectedItem is not AddActionOption option)
                return;

            // An Id not found in the catalog adds nothing.
            if (!MainToolbarConfigService.TryGetAction(option.Id, out var def))
                return;

            // Separators are never matched against existing rows, so each add creates a new
            // separator row. An action already present is made visible and selected instead of
            // duplicated.
            var existing = def.IsSeparator
                ? null
                : _rows.FirstOrDefault(r => string.Equals(r.Id, option.Id, StringComparison.OrdinalIgnoreCase));

            if (existing != null)
            {
                existing.Visible = true;
                ItemsGrid.SelectedItem = existing;
                ItemsGrid.ScrollIntoView(existing);
                PopulateAddCombo();
                return;
            }

            // Separator rows get Visible false and the ActionName "Separator". Shortcut falls back
            // to empty when the catalog has no default.
            var row = new MainToolbarItemRow
            {
                Id = def.Id,
                ActionName = def.IsSeparator ? "Separator" : def.DefaultLabel,
                Category = def.Category,
                Visible = !def.IsSeparator,
                Label = def.DefaultLabel,
                Shortcut = def.DefaultShortcut ?? string.Empty,
                DisplayOrder = _rows.Count,
            };

            _rows.Add(row);
            ReindexRows();
            PopulateAddCombo();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (ItemsGrid.SelectedItem is not MainToolbarItemRow row)
                return;

            _rows.Remove(row);
            ReindexRows();
            // Removing a row makes its action available again, so the combo is rebuilt.
            PopulateAddCombo();
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);

        private void MoveDown_Click(object sender, RoutedEventArgs e) => MoveSelected(1);

        private void MoveSelected(int delta)
        {
            if (ItemsGrid.SelectedItem is not MainToolbarItemRow row)
                return;

            var index = _rows.IndexOf(row);
            var target = index + delta;
            // Rejects moves past either end. With three rows, moving index 2 down gives target 3,
            // and nothing changes.
            if (index < 0 || target < 0 || target >= _rows.Count)
                return;

            _rows.Move(index, target);
            ReindexRows();
            // Selection is set again after the move so the same row stays selected for repeated
            // moves.
            ItemsGrid.SelectedItem = row;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            var answer = MessageBox.Show(
                "Reset toolbar to default buttons and shortcuts?",
                "Reset Toolbar",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                return;

            // Replaces only the grid rows with the defaults; nothing is written until Save.
            LoadRows(MainToolbarConfigService.GetDefaultConfig());
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Commits any cell still in edit mode, then its row, so typed values reach the rows
            // before validation and conversion.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ReindexRows();

            // Only visible rows with a shortcut are checked. Shortcuts are normalized and grouped
            // case-insensitively, so entries that normalize to the same text or differ only in
            // case count as duplicates. Hidden rows may keep clashing shortcuts.
            var duplicateKeys = _rows
                .Where(r => r.Visible && !string.IsNullOrWhiteSpace(r.Shortcut))
                .Select(r => ShortcutParser.Normalize(r.Shortcut))
                .GroupBy(k => k, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            if (duplicateKeys.Count > 0)
            {
                MessageBox.Show(
                    "Duplicate shortcuts are not allowed: " + string.Join(", ", duplicateKeys),
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Duplicates are reported before parse errors, and the first unparsable shortcut stops
            // the save.
            foreach (var row in _rows.Where(r => r.Visible && !string.IsNullOrWhiteSpace(r.Shortcut)))
            {
                if (!ShortcutParser.TryParse(row.Shortcut, out _, out _))
                {
                    MessageBox.Show(
                        $"Invalid shortcut for '{row.ActionName}': {row.Shortcut}",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            // Items are taken in grid order, carrying the DisplayOrder just renumbered.
            var config = new MainToolbarConfig
            {
                Items = _rows.Select(r => r.ToConfig()).ToList()
            };

            // A failed write leaves the window open with SettingsSaved still false.
            try
            {
                MainToolbarConfigService.Save(config);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Could not save toolbar settings.\n\n{ex.Message}",
                    "Save Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            SettingsSaved = true;
            MessageBox.Show(
                $"Toolbar settings saved.\n\nFile: {MainToolbarConfigService.GetConfigPath()}",
                "Saved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Keeps each row's DisplayOrder equal to its index after any add, remove or move.
        /// </summary>
        private void ReindexRows()
        {
            for (var i = 0; i < _rows.Count; i++)
                _rows[i].DisplayOrder = i;
        }

        /// <summary>
        /// Combo entry: Id is what Add_Click looks up, and DisplayText is what the user sees.
        /// </summary>
        private sealed class AddActionOption
        {
            public string Id { get; init; } = string.Empty;
            public string DisplayText { get; init; } = string.Empty;
        }

        /// <summary>
        /// Bindable grid row. Raising PropertyChanged lets code-driven changes show in the grid,
        /// such as Visible in Add_Click and DisplayOrder in ReindexRows.
        /// </summary>
        private sealed class MainToolbarItemRow : INotifyPropertyChanged
        {
            private string _id = string.Empty;
            private string _actionName = string.Empty;
            private string _category = string.Empty;
            private bool _visible = true;
            private string _label = string.Empty;
            private string _shortcut = string.Empty;
            private int _displayOrder;

            public string Id
            {
                get => _id;
                set => SetProperty(ref _id, value);
            }

            public string ActionName
            {
                get => _actionName;
                set => SetProperty(ref _actionName, value);
            }

            public string Category
            {
                get => _category;
                set => SetProperty(ref _category, value);
            }

            public bool Visible
            {
                get => _visible;
                set => SetProperty(ref _visible, value);
            }

            public string Label
            {
                get => _label;
                set => SetProperty(ref _label, value);
            }

            public string Shortcut
            {
                get => _shortcut;
                set => SetProperty(ref _shortcut, value);
            }

            public int DisplayOrder
            {
                get => _displayOrder;
                set => SetProperty(ref _displayOrder, value);
            }

            /// <summary>
            /// A separator is recognised by its Id alone, ignoring case.
            /// </summary>
            public bool IsSeparator => string.Equals(Id, "Separator", StringComparison.OrdinalIgnoreCase);

            public static MainToolbarItemRow FromConfig(MainToolbarItemConfig item)
            {
                // The lookup result is not checked. An Id missing from the catalog leaves def
                // null, which gives category "General" and the display label as ActionName.
                MainToolbarConfigService.TryGetAction(item.Id, out var def);
                return new MainToolbarItemRow
                {
                    Id = item.Id,
                    ActionName = def?.IsSeparator == true ? "Separator" : MainToolbarConfigService.GetDisplayLabel(item),
                    Category = def?.Category ?? "General",
                    Visible = item.Visible,
                    Label = MainToolbarConfigService.GetDisplayLabel(item),
                    Shortcut = MainToolbarConfigService.GetShortcut(item) ?? string.Empty,
                    DisplayOrder = item.DisplayOrder
                };
            }

            public MainToolbarItemConfig ToConfig()
            {
                return new MainToolbarItemConfig
                {
                    Id = Id,
                    Visible = Visible,
                    Label = string.IsNullOrWhiteSpace(Label) ? null : Label.Trim(),
                    Shortcut = string.IsNullOrWhiteSpace(Shortcut) ? null : ShortcutParser.Normalize(Shortcut),
                    DisplayOrder = DisplayOrder
                };
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            private void SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
            {
                // Skips the assignment and the notification when the value is unchanged.
                // CallerMemberName fills in the calling property's name.
                if (Equals(field, value))
                    return;

                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
