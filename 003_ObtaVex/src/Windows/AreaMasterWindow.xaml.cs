/*
 * Lists Area records from a MasterDbContext in an EnhancedDataGrid and lets the user create, edit,
 * delete and refresh them. The constructor builds the context and the two services bound to it,
 * hooks the grid's events once the content has loaded, and then runs LoadData. Each action first
 * calls EnsureContext, which rebuilds the context and both services if the context is missing or
 * disposed. Create and edit open an AreaMasterEditControl in a child window that shares this
 * window's context; its save callback reloads the grid. The current row is kept in _selectedArea,
 * and the context is disposed when the window closes.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows
{
    public partial class AreaMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Collection handed to the grid; LoadData replaces it with a new instance on every call
        /// instead of editing it in place.
        /// </summary>
        private ObservableCollection<Area>? _areas;
        /// <summary>
        /// Entity last taken from the grid's selection; since it came from _context's query it is
        /// tracked, so delete can remove it directly.
        /// </summary>
        private Area? _selectedArea;
        /// <summary>
        /// One context for the whole window, shared with the services and with every edit control
        /// opened from here; disposed in OnClosed.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Both services hold the context they were built with, so they are rebuilt whenever the
        /// context is replaced.
        /// </summary>
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public AreaMasterWindow()
        {
            // Order matters: InitializeServices does nothing while _context is still null, so the
            // database must be set up first.
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();

            // Wire up EnhancedDataGrid events after the content loads (also when hosted in an MDI child)
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // If the named grid is not found, no events are wired, and selection, double-click
                // and grid keys do nothing.
                var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
                if (grid != null)
                {
                    grid.SelectionChanged += AreasGrid_SelectionChanged;
                    grid.MouseDoubleClick += AreasGrid_MouseDoubleClick;
                    grid.KeyDown += AreasGrid_KeyDown;
                }
            };
            // Runs before Loaded; FindName already resolves the grid here because
            // InitializeComponent registered its name.
            LoadData();
        }

        private void InitializeServices()
        {
            // Guard keeps both services null if the context could not be created.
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

        private void EnsureContext()
        {
            // Rebuilds only when there is no context or it is disposed; a live context, with its
            // tracked entities, is kept.
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                if (_context != null)
                {
                    // Reinitialize services with new context
                    var themeService = ThemeService;
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        private bool IsContextDisposed(MasterDbContext context)
        {
            // A null context counts as disposed, so the caller would rebuild it.
            if (context == null) return true;
            try
            {
                // Try to access the Database property - if disposed, this will throw
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                // Any other exception is treated as still usable, so EnsureContext keeps the
                // current context.
                return false;
            }
        }

        /// <summary>
        /// Each call runs a fresh query and builds a new collection. Entities already tracked by
        /// _context are reloaded first, since the query reuses them.
        /// </summary>
        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<Area>().ToList())
                    entry.Reload();

                // Because the context tracks Area entities, rows already loaded come back as the
                // same instances, which is why they are reloaded above.
                var areasList = _context.Areas.ToList();
                _areas = new ObservableCollection<Area>(areasList);

                var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
                if (grid != null)
                {
                    // Only call Initialize once when DataGrid has no ItemsSource yet.
                    // On refresh, use RefreshData instead.
                    if (grid.DataGrid.ItemsSource == null)
                    {
                        // First load hands the grid the collection, the context and the
                        // "AreaMaster" key; later loads only swap the data via RefreshData.
                        grid.Initialize(_areas, _context, "AreaMaster");
                    }
                    else
                    {
                        grid.RefreshData(_areas);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever data it showed before.
                MessageBox.Show($"Error loading areas: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same shortcuts as Window_KeyDown; when both are attached, marking the preview event
        /// handled stops the bubbling KeyDown for that key, so each shortcut runs once.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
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
                // The key event is passed on as the RoutedEventArgs that Refresh_Click expects; it
                // does not read it.
                Refresh_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Modifiers must equal Control exactly, so Ctrl+Shift+Delete does not delete.
                ExecuteDelete();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Bubbling fallback with the same key map, for keys that reach the window without being
        /// handled in the preview phase.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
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
                Refresh_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                // A null entity puts the control in create mode; on save it reloads the grid,
                // shows a status and returns focus, and on close it only refocuses.
                var editControl = new AreaMasterEditControl(
                    _context,
                    this.ThemeService,
                    _autoCodeService,
                    null,
                    () => { LoadData(); UpdateStatus("Area created successfully"); FocusDataGrid(); }, // Save callback
                    () => { FocusDataGrid(); }, // Close callback - return focus to DataGrid
                    null);

                // Create a new window to host the edit control
                MainWindow.CreateChildEditWindow("New Area", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating area: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteEdit()
        {
            var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                // Selection is read fresh from the grid rather than trusting _selectedArea, which
                // may be stale.
                _selectedArea = grid.DataGrid.SelectedItem as Area;
            }

            if (_selectedArea == null)
            {
                MessageBox.Show("Please select an area to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The base class check must pass before anything opens; a false result cancels
            // silently here.
            if (!ConfirmEditPassword("edit this record")) { return; }

            // Reload the area from database to ensure we have a tracked entity
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // Queries by Id in the shared context, so it returns the tracked instance, or null
                // if the row has since been deleted.
                var areaToEdit = _context.Areas.FirstOrDefault(a => a.Id == _selectedArea.Id);
                if (areaToEdit == null)
                {
                    MessageBox.Show("Area not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    // Reloading drops the vanished row from the grid.
                    LoadData(); // Refresh in case it was deleted
                    return;
                }

                // The entity passed in is tracked by the same context the edit control saves
                // through, so its changes go out on that context's SaveChanges.
                var editControl = new AreaMasterEditControl(
                    _context,
                    this.ThemeService,
                    _autoCodeService,
                    areaToEdit,
                    () => { LoadData(); UpdateStatus("Area updated successfully"); FocusDataGrid(); }, // Save callback
                    () => { FocusDataGrid(); }, // Close callback - return focus to DataGrid
                    null);

                // Create a new window to host the edit control
                MainWindow.CreateChildEditWindow($"Edit Area - {areaToEdit.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing area: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteDelete()
        {
            var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                // Refreshes _selectedArea from the grid before the shared delete path runs.
                _selectedArea = grid.DataGrid.SelectedItem as Area;
            }

            if (_selectedArea == null)
            {
                MessageBox.Show("Please select an area to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DeleteSelectedArea();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Uses _selectedArea as last set by a grid selection change or an earlier action,
            // without reading the grid again.
            DeleteSelectedArea();
        }

        private void DeleteSelectedArea()
        {
            if (_selectedArea == null)
            {
                MessageBox.Show("Please select an area to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Password check comes before the Yes/No prompt, so cancelling either one leaves the
            // data untouched.
            if (!ConfirmDeletePassword("delete this record")) { return; }

            var result = MessageBox.Show($"Are you sure you want to delete '{_selectedArea.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null) return;
                    
                    // Remove only marks the entity Deleted; SaveChanges then sends the delete.
                    _context.Areas.Remove(_selectedArea);
                    _context.SaveChanges();

                    // The grid is reloaded before the selection is cleared and the status shown.
                    LoadData();
                    _selectedArea = null;
                    UpdateStatus("Area deleted successfully");
                    FocusDataGrid();
                }
                catch (Exception ex)
                {
                    // If SaveChanges fails, the entity would stay Deleted in the shared context
                    // and be deleted by its next SaveChanges, for example from an edit control;
                    // resetting it to Unchanged prevents that.
                    if (_context != null && _selectedArea != null && _context.Entry(_selectedArea).State == EntityState.Deleted)
                        _context.Entry(_selectedArea).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting area: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void FocusDataGrid()
        {
            var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
            // Does nothing when the grid is not found.
            grid?.DataGrid.Focus();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            // Status is set even if LoadData showed an error.
            UpdateStatus("Data refreshed");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing triggers OnClosed, which disposes the context.
            this.Close();
        }

        // Event handlers
        private void AreasGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var grid = this.FindName("AreasDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                _selectedArea = grid.DataGrid.SelectedItem as Area;
            }
        }

        /// <summary>
        /// Delete here runs with or without modifiers, and still goes through the selection check
        /// and both confirmations.
        /// </summary>
        private void AreasGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                ExecuteDelete();
            }
            else if (e.Key == Key.F3)
            {
                ExecuteEdit();
            }
        }

        private void AreasGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click follows the same path as F3, including the password check.
            ExecuteEdit();
        }

        private void UpdateStatus(string message)
        {
            // Every successful action reports its result here.
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // After disposal the context is unusable; EnsureContext would build a new one if this
            // window were used again.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
