/*
 * Lists salesmen ordered by code in an EnhancedDataGrid and lets the user create, edit, delete and
 * refresh them. Actions come from toolbar buttons, the F2, F3, F5 and Ctrl+Delete keys, and a
 * double-click or Enter on the grid. The window owns one MasterDbContext, recreates it together
 * with its dependent services when it is missing or disposed, and disposes it on close. Creating
 * and editing open a SalesmanMasterEditControl in a child window through MainWindow, passing this
 * same context and callbacks that reload the list. Edit and delete ask the base class for password
 * confirmation first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Window for managing Salesman master records (View, Create, Edit, Delete)
    /// </summary>
    public partial class SalesmanMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Rebuilt on every LoadData from a fresh query.
        /// </summary>
        private ObservableCollection<Salesman>? _salesmen;
        /// <summary>
        /// Tracks the grid selection; Edit and Delete also re-read it from the grid at call time.
        /// </summary>
        private Salesman? _selectedSalesman;
        /// <summary>
        /// Also handed to each edit control, so entities saved there are tracked by this context.
        /// </summary>
        private MasterDbContext? _context;
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public SalesmanMasterWindow()
        {
            InitializeComponent();
            // The database comes before the services because both services are built on the
            // context.
            InitializeDatabase();
            InitializeServices();
            // Grid events are wired on Loaded because FindName may not resolve the grid's handlers
            // before the content is loaded.
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // The grid is looked up by name; if it is not found, its events stay unwired.
                if (FindName("SalesmenDataGridControl") is EnhancedDataGrid dataGrid)
                {
                    dataGrid.SelectionChanged += SalesmenGrid_SelectionChanged;
                    dataGrid.MouseDoubleClick += SalesmenGrid_MouseDoubleClick;
                    dataGrid.KeyDown += SalesmenGrid_KeyDown;
                }
            };
            LoadData();
        }

        private void InitializeServices()
        {
            // Services are created only when a context exists.
            if (_context != null)
            {
                var themeService = ThemeService;
                _selectionService = new MasterSelectionService(_context, themeService);
                _autoCodeService = new AutoCodeService(_context, themeService);
            }
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// A replacement context needs new services too, because the old ones were built on the
        /// disposed context.
        /// </summary>
        private void EnsureContext()
        {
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
        /// Detects disposal by touching context.Database. Only ObjectDisposedException counts as
        /// disposed; any other exception is treated as usable.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            try
            {
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Called from the constructor, after saves, on refresh and when an edited row has gone
        /// missing; it refreshes tracked entities and rebinds the grid.
        /// </summary>
        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<Salesman>().ToList())
                    entry.Reload();

                var salesmen = _context.Salesmen
                    .OrderBy(s => s.Code)
                    .ToList();

                _salesmen = new ObservableCollection<Salesman>(salesmen);
                if (FindName("SalesmenDataGridControl") is EnhancedDataGrid dataGrid)
                {
                    // The first load initializes the grid with the context and screen key; later
                    // loads only replace its data.
                    if (dataGrid.DataGrid.ItemsSource == null)
                    {
                        dataGrid.Initialize(_salesmen, _context, "SalesmanMaster");
                    }
                    else
                    {
                        dataGrid.RefreshData(_salesmen);
                    }
                }
                UpdateStatus($"Loaded {_salesmen.Count} salesman/salesmen");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading salesmen: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        /// <summary>
        /// Reached from both the preview and the bubbling key handlers. Ctrl+Delete requires
        /// Control alone, because the modifiers must equal Control exactly; Ctrl+Shift+Delete does
        /// not delete.
        /// </summary>
        private void HandleShortcutKey(KeyEventArgs e)
        {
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
                if (_context == null) return;

                // No entity is passed, so the control runs in create mode. After a save the list
                // reloads and the grid is focused; closing without saving only refocuses the grid.
                var editControl = new SalesmanMasterEditControl(_context, ThemeService, _autoCodeService, null, (id) =>
                {
                    LoadData();
                    UpdateStatus("Salesman created successfully");
                    FocusDataGrid();
                }, () => FocusDataGrid());

                MainWindow.CreateChildEditWindow("New Salesman", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating salesman: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            if (FindName("SalesmenDataGridControl") is EnhancedDataGrid dataGrid)
            {
                _selectedSalesman = dataGrid.DataGrid.SelectedItem as Salesman;
            }

            if (_selectedSalesman == null)
            {
                MessageBox.Show("Please select a salesman to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password is checked before any database access, so a refused check opens
            // nothing.
            if (!ConfirmEditPassword("edit this record"))
                return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // The row is re-fetched by Id from the current context, because EnsureContext may
                // have replaced the context that produced the grid item. If the row is gone, the
                // list is reloaded to drop it.
                var salesmanToEdit = _context.Salesmen.FirstOrDefault(s => s.Id == _selectedSalesman.Id);
                if (salesmanToEdit == null)
                {
                    MessageBox.Show("Salesman not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                // In this callback a save reloads the list but does not refocus the grid; closing
                // without saving refocuses it.
                var editControl = new SalesmanMasterEditControl(_context, ThemeService, _autoCodeService, salesmanToEdit, (id) =>
                {
                    LoadData();
                    UpdateStatus("Salesman updated successfully");
                }, () => FocusDataGrid());

                MainWindow.CreateChildEditWindow($"Edit Salesman - {salesmanToEdit.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing salesman: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            if (FindName("SalesmenDataGridControl") is EnhancedDataGrid dataGrid)
            {
                _selectedSalesman = dataGrid.DataGrid.SelectedItem as Salesman;
            }

            if (_selectedSalesman == null)
            {
                MessageBox.Show("Please select a salesman to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
                return;

            // Asked after the password check; any answer other than Yes leaves the record
            // untouched.
            var result = MessageBox.Show($"Are you sure you want to delete salesman '{_selectedSalesman.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null) return;

                    // Removes the object bound to the grid; it was loaded by LoadData through this
                    // context.
                    _context.Salesmen.Remove(_selectedSalesman);
                    _context.SaveChanges();
                    // The list is reloaded before the selection is cleared, so the status reflects
                    // the refreshed grid.
                    LoadData();
                    _selectedSalesman = null;
                    UpdateStatus("Salesman deleted successfully");
                }
                catch (Exception ex)
                {
                    // A failed delete leaves the entry Deleted in the shared context; resetting it
                    // to Unchanged stops a later SaveChanges from deleting the row.
                    if (_context != null && _selectedSalesman != null && _context.Entry(_selectedSalesman).State == EntityState.Deleted)
                        _context.Entry(_selectedSalesman).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting salesman: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDelete();
        }

        /// <summary>
        /// Reloads the list from the database; the status text is then replaced with a refresh
        /// message.
        /// </summary>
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
            Close();
        }

        /// <summary>
        /// Keeps the current selection in step with the grid so the grid actions work on the
        /// highlighted row.
        /// </summary>
        private void SalesmenGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("SalesmenDataGridControl") is EnhancedDataGrid dataGrid)
            {
                _selectedSalesman = dataGrid.DataGrid.SelectedItem as Salesman;
            }
        }

        private void SalesmenGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void SalesmenGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on the grid opens the selected row for editing, like a double-click.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            (FindName("SalesmenDataGridControl") as EnhancedDataGrid)?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        /// <summary>
        /// The context is disposed here; edit controls that were given it are not informed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
