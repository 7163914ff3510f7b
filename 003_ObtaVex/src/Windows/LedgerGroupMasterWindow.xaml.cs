/*
 * Lists ledger groups in a grid and opens the edit control for new and existing records. The
 * window owns one MasterDbContext. It creates the context at construction and again whenever it is
 * found null or disposed, rebuilds the selection and auto-code services around each new context,
 * and disposes it on close. The same context is handed to every edit control, so saves there and
 * deletes here share one change tracker. LoadData reloads tracked rows before re-querying so the
 * grid reflects the database. Keyboard shortcuts, grid gestures and toolbar buttons all route to
 * the same Execute methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Ledger Group Master window
    /// </summary>
    public partial class LedgerGroupMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Rebuilt on every LoadData call from a fresh query ordered by code.
        /// </summary>
        private ObservableCollection<LedgerGroup> _ledgerGroups;
        /// <summary>
        /// Kept in step with the grid by the SelectionChanged handler, and read again from the grid
        /// at the start of edit and delete.
        /// </summary>
        private LedgerGroup _selectedLedgerGroup;
        private MasterDbContext _context;
        private MasterSelectionService _selectionService;
        private AutoCodeService _autoCodeService;

        public LedgerGroupMasterWindow()
        {
            InitializeComponent();
            // The context must exist before InitializeServices runs, because that method skips
            // creating services when the context is null.
            InitializeDatabase();
            InitializeServices();

            // Hook up DataGrid events after InitializeComponent
            this.Loaded += (s, e) =>
            {
                // The grid is looked up by name when the window loads, and the handlers for
                // selection, double-click and Enter are attached to it.
                var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    dataGrid.SelectionChanged += LedgerGroupsGrid_SelectionChanged;
                    dataGrid.MouseDoubleClick += LedgerGroupsGrid_MouseDoubleClick;
                    dataGrid.KeyDown += LedgerGroupsGrid_KeyDown;
                }
            };

            // The data is loaded in the constructor, before Loaded fires. FindName already works
            // at this point because InitializeComponent has run.
            LoadData();
        }

        private void InitializeServices()
        {
            if (_context != null)
            {
                var themeService = ThemeService;
                _selectionService = new MasterSelectionService(_context, themeService);
                _autoCodeService = new AutoCodeService(_context, themeService);
            }
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(
                DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Ensures the database context is available, reinitializes if needed
        /// </summary>
        private void EnsureContext()
        {
            // The services hold the context they were built with, so they are rebuilt each time
            // the context is replaced. Otherwise they would keep using the old, disposed context.
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                if (_context != null)
                {
                    var themeService = ThemeService;
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        /// <summary>
        /// Checks if a context is disposed
        /// </summary>
        private bool IsContextDisposed(MasterDbContext context)
        {
            // Reading Database is used as the disposal probe because it throws
            // ObjectDisposedException on a disposed context. Any other exception counts as still
            // usable, so the context is not replaced.
            if (context == null) return true;
            try
            {
                // Try to access a property that requires the context to be valid
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                // For other exceptions, treat the context as still usable
                return false;
            }
        }

        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null)
                    return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<LedgerGroup>().ToList())
                    entry.Reload();

                var ledgerGroups = _context.LedgerGroups
                    .OrderBy(g => g.Code)
                    .ToList();

                _ledgerGroups = new ObservableCollection<LedgerGroup>(ledgerGroups);

                // Initialize EnhancedDataGrid with data
                var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    // Check if already initialized (has ItemsSource)
                    var currentItemsSource = dataGrid.DataGrid.ItemsSource;
                    // The first load hands the grid the context and a settings key. Later loads
                    // only swap the data, so the user's column settings are kept.
                    if (currentItemsSource == null)
                    {
                        // First time initialization
                        dataGrid.Initialize(_ledgerGroups, _context, "LedgerGroupMaster");
                    }
                    else
                    {
                        // Just refresh the data, preserving column settings
                        dataGrid.RefreshData(_ledgerGroups);
                    }
                }

                // Reports the count of rows returned by the query, such as "Loaded 3 ledger
                // group(s)".
                UpdateStatus($"Loaded {ledgerGroups.Count} ledger group(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading ledger groups: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void HandleShortcutKey(KeyEventArgs e)
        {
            // F2 creates, F3 edits, F5 refreshes and Ctrl+Delete deletes. Both key handlers call
            // this method, but once the preview pass marks the event handled, the bubbling handler
            // does not repeat the action.
            if (e.Key == Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                ExecuteRefresh();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null)
                    return;

                // Passing null for the entity puts the control in new-entry mode. No saved-with-Id
                // callback is passed.
                var newLedgerGroupControl = new LedgerGroupMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    null,
                    () =>
                    {
                        // After a save the grid is reloaded and refocused. Cancel only refocuses
                        // the grid.
                        LoadData();
                        UpdateStatus("Ledger group created successfully");
                        FocusDataGrid();
                    },
                    () =>
                    {
                        // Cancel callback - just focus DataGrid, don't reload or show status
                        FocusDataGrid();
                    }
                );

                // Create child window with the edit control
                MainWindow.CreateChildEditWindow("New Ledger Group", newLedgerGroupControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating ledger group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // The selection is read straight from the grid rather than trusting
            // _selectedLedgerGroup, which may be stale.
            var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedLedgerGroup = dataGrid.DataGrid.SelectedItem as LedgerGroup;
            }

            if (_selectedLedgerGroup == null)
            {
                MessageBox.Show("Please select a ledger group to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // If the password is not confirmed, nothing is opened and the database is not touched.
            if (!ConfirmEditPassword("edit this record"))
            {
                return;
            }

            try
            {
                EnsureContext();
                if (_context == null)
                    return;

                // Reload entity from database to ensure fresh data
                var ledgerGroup = _context.LedgerGroups.FirstOrDefault(g => g.Id == _selectedLedgerGroup.Id);
                if (ledgerGroup == null)
                {
                    MessageBox.Show("Ledger group not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new LedgerGroupMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    ledgerGroup,
                    () =>
                    {
                        // Unlike the new-entry save callback, this one does not refocus the grid.
                        LoadData();
                        UpdateStatus("Ledger group updated successfully");
                    },
                    () =>
                    {
                        // Cancel callback - just focus DataGrid, don't reload or show status
                        FocusDataGrid();
                    }
                );

                // Create child window with the edit control
                MainWindow.CreateChildEditWindow($"Edit Ledger Group - {ledgerGroup.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing ledger group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedLedgerGroup = dataGrid.DataGrid.SelectedItem as LedgerGroup;
            }

            if (_selectedLedgerGroup == null)
            {
                MessageBox.Show("Please select a ledger group to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmDeletePassword("delete this record"))
            {
                return;
            }

            // A delete needs three things in turn: a selection, the delete password and a Yes
            // answer here.
            if (MessageBox.Show($"Are you sure you want to delete ledger group '{_selectedLedgerGroup.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null)
                        return;

                    // Remove works directly on the grid's instance, because that instance is
                    // tracked by this same context.
                    _context.LedgerGroups.Remove(_selectedLedgerGroup);
                    _context.SaveChanges();

                    LoadData();
                    // Cleared after the reload, because the removed instance is no longer in the
                    // new collection.
                    _selectedLedgerGroup = null;
                    UpdateStatus("Ledger group deleted successfully");
                }
                catch (Exception ex)
                {
                    // If the delete fails, an entity still marked Deleted is set back to
                    // Unchanged, so a later SaveChanges from any window sharing this context does
                    // not retry the delete.
                    if (_context != null && _selectedLedgerGroup != null && _context.Entry(_selectedLedgerGroup).State == EntityState.Deleted)
                        _context.Entry(_selectedLedgerGroup).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting ledger group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDelete();
        }

        private void ExecuteRefresh()
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            ExecuteRefresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void LedgerGroupsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedLedgerGroup = dataGrid.DataGrid.SelectedItem as LedgerGroup;
            }
        }

        private void LedgerGroupsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void LedgerGroupsGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            var dataGrid = this.FindName("LedgerGroupsDataGridControl") as EnhancedDataGrid;
            // Focus goes to the grid control found by name. If that control is not found, nothing
            // is focused.
            dataGrid?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The context is disposed only here. Any edit control that was given it shares the
            // same instance.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
