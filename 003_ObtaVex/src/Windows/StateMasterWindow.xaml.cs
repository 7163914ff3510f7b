/*
 * Lists State rows from a MasterDbContext in an EnhancedDataGrid and lets the user create, edit,
 * delete and refresh them by buttons, function keys or grid gestures. One context is shared by the
 * grid, the selection and auto-code services, and every edit control this window opens.
 * EnsureContext runs before each database step and rebuilds that context and both services if it
 * is missing or disposed. Create and edit happen in child edit windows whose save callbacks call
 * LoadData to rebind the grid, while delete goes straight through the context. The selected row is
 * kept in _selectedState and the context is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Controls;

namespace ObtaVex.Windows
{
    public partial class StateMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Rebuilt from the database on every LoadData and handed to the grid, so it must not be
        /// held across reloads.
        /// </summary>
        private ObservableCollection<State> _states;
        /// <summary>
        /// Updated by the grid's SelectionChanged and re-read from the grid before edit and delete;
        /// Delete_Click relies on the last value stored here.
        /// </summary>
        private State? _selectedState;
        /// <summary>
        /// Shared with the grid and with every edit control this window creates.
        /// </summary>
        private MasterDbContext? _context;
        private ObtaVex.Services.MasterSelectionService? _selectionService;
        private ObtaVex.Services.AutoCodeService? _autoCodeService;

        public StateMasterWindow()
        {
            // The context must exist before InitializeServices, which builds nothing while
            // _context is null.
            InitializeComponent();
            FormName = "State Master";
            InitializeDatabase();
            InitializeServices();

            // Wire up DataGrid events after UI is loaded
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // FindName is used instead of the generated field, and the grid events are hooked
                // only once the content has loaded.
                var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    dataGrid.SelectionChanged += StatesGrid_SelectionChanged;
                    dataGrid.MouseDoubleClick += StatesGrid_MouseDoubleClick;
                    dataGrid.KeyDown += StatesGrid_KeyDown;
                }
            };

            // Runs in the constructor, before the Loaded handler above has attached the grid
            // events.
            LoadData();
        }

        private void InitializeServices()
        {
            // Both services are bound to this particular context instance, so they must be rebuilt
            // whenever the context is replaced.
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
        /// Checked before each database action, because the context can be disposed while the
        /// window stays open.
        /// </summary>
        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                // The new context replaces the old one without disposing it; the old one has
                // either been disposed already or was null.
                InitializeDatabase();
                if (_context != null)
                {
                    var themeService = ThemeService;
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            try
            {
                // EF Core throws ObjectDisposedException when a disposed DbContext is accessed, so
                // reading Database serves as a cheap liveness probe.
                var _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                return true;
            }
            catch
            {
                // Any other failure is not taken as disposal, so the existing context is kept.
                return false;
            }
        }

        private void LoadData()
        {
            try
            {
                EnsureContext();
                // EnsureContext can still leave _context null if MasterDbContext construction
                // fails.
                if (_context == null) return;
                
                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<State>().ToList())
                    entry.Reload();

                // Loads every State row with no filter or ordering applied.
                var statesList = _context.States.ToList();
                _states = new ObservableCollection<State>(statesList);
                var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    // A null ItemsSource marks the first load, which needs the full Initialize
                    // with the context and the "StateMaster" key; later loads only swap the data.
                    if (dataGrid.DataGrid.ItemsSource == null)
                    {
                        dataGrid.Initialize(_states, _context, "StateMaster");
                    }
                    else
                    {
                        dataGrid.RefreshData(_states);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading states: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shares its key map with Window_KeyDown; setting Handled stops the key from routing
        /// further, so a single press does not run an action twice.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F2 = New
            if (e.Key == Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
                return;
            }
            
            // F3 = Edit
            if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
                return;
            }
            
            // F5 = Refresh
            if (e.Key == Key.F5)
            {
                Refresh_Click(sender, e);
                e.Handled = true;
                return;
            }
            
            // CTRL+Delete = Delete
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }
        
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // F2 = New
            if (e.Key == Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
                return;
            }
            
            // F3 = Edit
            if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
                return;
            }
            
            // F5 = Refresh
            if (e.Key == Key.F5)
            {
                Refresh_Click(sender, e);
                e.Handled = true;
                return;
            }
            
            // CTRL+Delete = Delete
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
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
                
                var editControl = new StateMasterEditControl(
                    _context, 
                    ThemeService,
                    _autoCodeService,
                    null,
                    onSaveCallback: () => {
                        // Runs after the child window saves, so the grid shows the new row.
                        LoadData();
                        UpdateStatus("State created successfully");
                        FocusDataGrid();
                    },
                    onCloseCallback: () => {
                        FocusDataGrid();
                    }
                );
                
                MainWindow.CreateChildEditWindow("New State", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating state: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void ExecuteEdit()
        {
            var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                // Reads the current grid selection instead of trusting the stored field, which
                // could be stale.
                _selectedState = dataGrid.DataGrid.SelectedItem as State;
            }
            
            if (_selectedState == null)
            {
                MessageBox.Show("Please select a state to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Require password to edit
            if (!ConfirmEditPassword("edit this record"))
                return;
            
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // Reload fresh entity from database to avoid tracking conflicts
                var fresh = _context.States.FirstOrDefault(s => s.Id == _selectedState.Id);
                if (fresh == null)
                {
                    MessageBox.Show("State not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The row is gone, so the grid is reloaded to drop it from the list.
                    LoadData();
                    return;
                }
                
                var editControl = new StateMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    fresh,
                    onSaveCallback: () => {
                        LoadData();
                        UpdateStatus("State updated successfully");
                        FocusDataGrid();
                    },
                    onCloseCallback: () => {
                        FocusDataGrid();
                    }
                );
                
                // The edit window title includes the code taken from the freshly loaded entity.
                MainWindow.CreateChildEditWindow($"Edit State - {fresh.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing state: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void ExecuteDelete()
        {
            var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedState = dataGrid.DataGrid.SelectedItem as State;
            }
            
            if (_selectedState == null)
            {
                MessageBox.Show("Please select a state to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Delegates to the shared delete routine, which asks for the password and the
            // confirmation.
            DeleteSelectedState();
        }
        
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Uses _selectedState as last set by SelectionChanged, without reading the grid again.
            DeleteSelectedState();
        }
        
        private void DeleteSelectedState()
        {
            if (_selectedState == null)
            {
                MessageBox.Show("Please select a state to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            
            // Require password to delete
            if (!ConfirmDeletePassword("delete this record"))
                return;
            
            var result = MessageBox.Show($"Are you sure you want to delete '{_selectedState.Name}'?", 
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null) return;
                    
                    // Removes the grid's own instance, which is tracked by this same context
                    // because it came from _context.States.
                    _context.States.Remove(_selectedState);
                    _context.SaveChanges();
                    // Reloads before clearing the selection, so the grid rebinds without the
                    // deleted row.
                    LoadData();
                    _selectedState = null;
                    UpdateStatus("State deleted successfully");
                    FocusDataGrid();
                }
                catch (Exception ex)
                {
                    // After a failed SaveChanges the entity stays marked Deleted in the shared
                    // context, and any later SaveChanges (for example from an edit window) would
                    // try the delete again; setting it back to Unchanged prevents that.
                    if (_context != null && _selectedState != null && _context.Entry(_selectedState).State == EntityState.Deleted)
                        _context.Entry(_selectedState).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting state: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        
        /// <summary>
        /// Called from the save and close callbacks so keyboard shortcuts work on the grid again
        /// after a child window finishes.
        /// </summary>
        private void FocusDataGrid()
        {
            var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                dataGrid.DataGrid.Focus();
            }
        }
        
        /// <summary>
        /// Also called from the F5 handlers, which pass their KeyEventArgs as the RoutedEventArgs.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        
        /// <summary>
        /// Keeps _selectedState in step with the grid; it becomes null when nothing is selected or
        /// the item is not a State.
        /// </summary>
        private void StatesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = FindName("StatesDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedState = dataGrid.DataGrid.SelectedItem as State;
            }
        }
        
        private void StatesGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Delete key for delete
            if (e.Key == Key.Delete)
            {
                ExecuteDelete();
                return;
            }
            
            // F3 for edit
            if (e.Key == Key.F3)
            {
                ExecuteEdit();
            }
        }
        
        /// <summary>
        /// A double click anywhere in the grid tries an edit, and ExecuteEdit warns when no row is
        /// selected.
        /// </summary>
        private void StatesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }
        
        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }
        
        protected override void OnClosed(EventArgs e)
        {
            // Disposes the shared context, which also ends its use by any edit control still
            // holding it.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
