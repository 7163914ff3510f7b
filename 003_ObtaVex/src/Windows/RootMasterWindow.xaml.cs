/*
 * Lists every Root row in an EnhancedDataGrid, opens edit forms in child windows for creating and
 * changing rows, and deletes rows directly from the list. The window owns one MasterDbContext and
 * hands it to each edit form, along with callbacks that reload the grid, set the status line and
 * refocus the grid. Each action first calls EnsureContext, which rebuilds the context and its
 * dependent services if it has been disposed. The selection is kept in _selectedRoot, which grid
 * selection changes and the edit and delete commands refresh. Closing the window disposes the
 * context.
 */
using System;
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
    public partial class RootMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// The collection bound to the grid; every LoadData replaces it with a new instance.
        /// </summary>
        private ObservableCollection<Root>? _roots;
        /// <summary>
        /// The last selected row. Because the grid shows query results from _context, it is an
        /// entity tracked by that context.
        /// </summary>
        private Root? _selectedRoot;
        /// <summary>
        /// Created per window and disposed in OnClosed. The edit forms opened from here share it.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Both services are built on _context, so they must be rebuilt whenever _context is
        /// replaced, as EnsureContext does.
        /// </summary>
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public RootMasterWindow()
        {
            InitializeComponent();
            // The context must exist before the services, which take it. The grid handlers are
            // attached once the content has loaded, and the first data load runs here in the
            // constructor.
            InitializeDatabase();
            InitializeServices();
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
                if (grid != null)
                {
                    grid.SelectionChanged += RootsGrid_SelectionChanged;
                    grid.MouseDoubleClick += RootsGrid_MouseDoubleClick;
                    grid.KeyDown += RootsGrid_KeyDown;
                }
            };
            LoadData();
        }

        /// <summary>
        /// Declared new, hiding the base method of the same name, so the constructor's call runs
        /// this one. When there is no context, both services stay null.
        /// </summary>
        private new void InitializeServices()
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
            var options = DatabaseService.CreateMasterOptions();
            _context = new MasterDbContext(options);
        }

        /// <summary>
        /// Recreates the context when it is missing or disposed and rebuilds both services on it,
        /// so callers can rely on _autoCodeService being set whenever _context is not null.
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
        /// Reading Database on a disposed DbContext throws ObjectDisposedException, which counts as
        /// disposed; any other exception counts as still usable.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext? context)
        {
            if (context == null) return true;
            try
            {
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException) { return true; }
            catch { return false; }
        }

        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null)
                    return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<Root>().ToList())
                    entry.Reload();

                // A tracking query returns the instances already tracked without overwriting their
                // values, which is why the reload above has to come first.
                var roots = _context.Roots.ToList();
                _roots = new ObservableCollection<Root>(roots);
                
                var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
                if (grid != null)
                {
                    // The first load initializes the grid with the context and the screen key;
                    // later loads only swap in the new collection.
                    if (grid.DataGrid.ItemsSource == null)
                    {
                        grid.Initialize(_roots, _context, "RootMaster");
                    }
                    else
                    {
                        // Refresh with new data
                        grid.RefreshData(_roots);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading routes: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Window shortcuts are F2 for new, F3 for edit, F5 for refresh and Ctrl+Delete for delete.
        /// The modifier test is exact, so Ctrl+Shift+Delete does not delete. Setting Handled stops
        /// the same key from reaching the ordinary bubbling handlers.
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
                Refresh_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Uses the same key map as the preview handler, for keys the tunnelling pass left
        /// unhandled.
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
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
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

        /// <summary>
        /// Opens a new-entry form in a child window on the shared context. Its save callback
        /// reloads the grid and reports the creation, its close callback only refocuses the grid,
        /// and no Id callback is passed.
        /// </summary>
        private void ExecuteNew()
        {
            try
            {
                // F2 = Create New
                EnsureContext();

                if (_context == null)
                    return;

                var themeService = ThemeService;
                // _autoCodeService is set at this point, because whenever _context exists it was
                // built alongside it.
                var editControl = new RootMasterEditControl(
                    _context,
                    themeService,
                    _autoCodeService!,
                    null,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Route created successfully");
                        // After save, focus returns to the list window
                        FocusDataGrid();
                    },
                    () =>
                    {
                        // Close: shift focus back to the list grid
                        FocusDataGrid();
                    });

                MainWindow.CreateChildEditWindow("New Route", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating route: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the current grid selection, asks for the edit password, and then looks the row up
        /// again by Id before opening the form.
        /// </summary>
        private void ExecuteEdit()
        {
            // F3 = Edit
            var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                _selectedRoot = grid.DataGrid.SelectedItem as Root;
            }
            
            if (_selectedRoot == null)
            {
                MessageBox.Show("Please select a route to edit.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmEditPassword("edit this record")) return;

            try
            {
                EnsureContext();
                if (_context == null)
                    return;

                // The grid rows come from this same context, so a found row is the tracked
                // instance the grid shows, and edits made in the form reach that row. A null
                // result means the row is gone from the database, so the list is reloaded.
                var root = _context.Roots.FirstOrDefault(r => r.Id == _selectedRoot.Id);
                if (root == null)
                {
                    MessageBox.Show("Route not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var themeService = ThemeService;
                var editControl = new RootMasterEditControl(
                    _context,
                    themeService,
                    _autoCodeService!,
                    root,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Route updated successfully");
                        // After save, focus returns to the list window
                        FocusDataGrid();
                    },
                    () =>
                    {
                        // Close: shift focus back to the list grid
                        FocusDataGrid();
                    });

                MainWindow.CreateChildEditWindow($"Edit Route - {root.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing route: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike Delete_Click, this reads the selection from the grid again first, so a keyboard
        /// delete acts on the row selected at that moment.
        /// </summary>
        private void ExecuteDelete()
        {
            // Ctrl+Delete = Delete
            var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                _selectedRoot = grid.DataGrid.SelectedItem as Root;
            }
            
            if (_selectedRoot == null)
            {
                MessageBox.Show("Please select a route to delete.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DeleteSelectedRoot();
        }

        /// <summary>
        /// Relies on _selectedRoot as last set by the grid's SelectionChanged handler.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            DeleteSelectedRoot();
        }

        /// <summary>
        /// Asks for the password first, then for a Yes/No confirmation naming the record; only Yes
        /// removes the row.
        /// </summary>
        private void DeleteSelectedRoot()
        {
            if (_selectedRoot == null)
            {
                MessageBox.Show("Please select a route to delete.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record")) return;

            var result = MessageBox.Show(
                $"Are you sure you want to delete '{_selectedRoot.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null)
                        return;

                    // Remove marks the tracked entity Deleted and SaveChanges sends the delete.
                    // The list is reloaded before the selection is cleared.
                    _context.Roots.Remove(_selectedRoot);
                    _context.SaveChanges();
                    
                    LoadData();
                    _selectedRoot = null;
                    UpdateStatus("Route deleted successfully");
                    // After delete, focus returns to the list window
                    FocusDataGrid();
                }
                catch (Exception ex)
                {
                    // After a failed delete the entity goes back to Unchanged, so the shared
                    // context will not repeat the delete on a later SaveChanges, such as one from
                    // an edit form.
                    if (_context != null && _selectedRoot != null && _context.Entry(_selectedRoot).State == EntityState.Deleted)
                        _context.Entry(_selectedRoot).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting route: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void FocusDataGrid()
        {
            var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
            if (grid == null) return;
            grid.DataGrid.Focus();
        }

        /// <summary>
        /// F5 also comes here, passing its KeyEventArgs as the routed event args, which this
        /// handler does not read.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void RootsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var grid = this.FindName("RootsDataGridControl") as EnhancedDataGrid;
            if (grid != null)
            {
                _selectedRoot = grid.DataGrid.SelectedItem as Root;
            }
        }

        /// <summary>
        /// A plain Delete on the grid takes the same path as Ctrl+Delete, password and confirmation
        /// included. Neither key is marked as handled here.
        /// </summary>
        private void RootsGrid_KeyDown(object sender, KeyEventArgs e)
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

        private void RootsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        /// <summary>
        /// Disposes the context that this window created before the base class finishes closing.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
