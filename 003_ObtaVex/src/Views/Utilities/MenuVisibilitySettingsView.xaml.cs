/*
 * Lets a user choose which entries of the main menu are hidden from client users, and saves that
 * choice as a global policy. On load and on Reload, a catalog is built from the live menu. Each
 * entry becomes a row whose IsVisible is the opposite of its membership in the stored hidden-key
 * set. Show All and Hide Selected change rows only in memory, and nothing is saved until Save,
 * which refuses anyone but SuperAdmin. The search box filters the grid's default view by display
 * path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;

namespace ObtaVex.Views.Utilities
{
    public partial class MenuVisibilitySettingsView : UserControl
    {
        private readonly Menu _mainMenu;
        private readonly Action? _onSaved;
        /// <summary>
        /// _catalog and _rows are replaced together on each Reload, so the catalog passed to Save
        /// matches the rows its hidden keys come from.
        /// </summary>
        private IReadOnlyList<MenuCatalogEntry> _catalog = Array.Empty<MenuCatalogEntry>();
        private ObservableCollection<MenuVisibilityRow> _rows = [];

        public MenuVisibilitySettingsView(Menu mainMenu, Action? onSaved = null)
        {
            InitializeComponent();
            _mainMenu = mainMenu;
            _onSaved = onSaved;
            // Loaded can fire again when the control is removed and re-added, and each time Reload
            // rebuilds the rows, dropping unsaved changes.
            Loaded += (_, _) => Reload();
        }

        private void Reload()
        {
            try
            {
                _catalog = MenuVisibilityService.BuildCatalog(_mainMenu);
                var hidden = MenuVisibilityService.LoadHiddenKeys();
                // Each catalog entry gives one row that is visible unless its key is in the hidden
                // set: keys A, B, C with hidden {B} give visible, hidden, visible.
                _rows = new ObservableCollection<MenuVisibilityRow>(
                    _catalog.Select(entry => new MenuVisibilityRow
                    {
                        Key = entry.Key,
                        DisplayPath = entry.DisplayPath,
                        IsVisible = !hidden.Contains(entry.Key)
                    }));
                MenuGrid.ItemsSource = _rows;
                // A new ItemsSource gets a new default view with no filter, so the current search
                // text is applied again here.
                ApplyFilter();
                StatusText.Text = $"{_rows.Count} configurable menu entries · {hidden.Count} hidden from client users";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Menu policy could not be loaded.\n\n" + ex.GetBaseException().Message,
                    "Menu Visibility", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

        private void ApplyFilter()
        {
            // Search text can change before Reload has assigned a source, and with no source there
            // is no view to filter.
            if (MenuGrid.ItemsSource == null) return;
            var search = SearchTextBox.Text.Trim();
            // A blank or whitespace-only search passes every row; otherwise it is a
            // case-insensitive substring test on DisplayPath using the trimmed text from this
            // call.
            CollectionViewSource.GetDefaultView(MenuGrid.ItemsSource).Filter = item =>
                item is MenuVisibilityRow row &&
                (string.IsNullOrWhiteSpace(search) ||
                 row.DisplayPath.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        private void ShowAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _rows) row.IsVisible = true;
            StatusText.Text = "All menus marked visible. Select Save Menu Policy to apply.";
        }

        private void HideSelected_Click(object sender, RoutedEventArgs e)
        {
            // Only selected rows change, and rows hidden by the filter keep their state unless
            // they are selected.
            foreach (var row in MenuGrid.SelectedItems.OfType<MenuVisibilityRow>())
            {
                row.IsVisible = false;
            }
            StatusText.Text = "Selected menus marked hidden. Select Save Menu Policy to apply.";
        }

        private void Reload_Click(object sender, RoutedEventArgs e) => Reload();

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var session = App.Services.GetRequiredService<UserSessionContext>();
            // Anyone can edit the rows, but only this check gates writing them.
            if (!session.IsSuperAdmin)
            {
                MessageBox.Show("Only SuperAdmin can change the global menu policy.",
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Every row counts, including rows the filter hides. Keys are compared ignoring
                // case, so keys that differ only in case collapse into one.
                var hidden = _rows.Where(row => !row.IsVisible)
                    .Select(row => row.Key)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                MenuVisibilityService.SaveHiddenEntries(_catalog, hidden, session);
                StatusText.Text = $"Saved · {hidden.Count} menu entries hidden from client users";
                // Runs only after SaveHiddenEntries returns without throwing.
                _onSaved?.Invoke();
                MessageBox.Show("Menu visibility saved. It applies when a client user next signs in. SuperAdmin continues to see all menus.",
                    "Menu Visibility", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Menu policy could not be saved.\n\n" + ex.GetBaseException().Message,
                    "Menu Visibility", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// One grid row. Raising PropertyChanged on IsVisible lets Show All and Hide Selected update
    /// the grid in place.
    /// </summary>
    public sealed class MenuVisibilityRow : INotifyPropertyChanged
    {
        public string Key { get; init; } = string.Empty;
        public string DisplayPath { get; init; } = string.Empty;
        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Setting the same value raises no notification.
                if (_isVisible == value) return;
                _isVisible = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsVisible)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
