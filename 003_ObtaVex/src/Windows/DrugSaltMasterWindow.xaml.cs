using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows
{
    public partial class DrugSaltMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced wholesale on every LoadData rather than edited in place, so hold no long-lived
        /// reference to an old instance.
        /// </summary>
        private ObservableCollection<DrugSalt> _drugSalts;
        private DrugSalt? _selectedDrugSalt;
        private MasterDbContext? _context;
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public DrugSaltMasterWindow()
        {
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();

            // Subscribe to EnhancedDataGrid events after template is applied
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // Grid events are wired in Loaded, not in the constructor, because the control's
                // template and inner DataGrid are only ready after the content loads.
                var grid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
                if (grid != null)
                {
                    grid.SelectionChanged += DrugSaltsGrid_SelectionChanged;
                    grid.MouseDoubleClick += DrugSaltsGrid_MouseDoubleClick;
                    grid.KeyDown += DrugSaltsGrid_KeyDown;
                }
            };

            // LoadData runs in the constructor, before Loaded, so the first Initialize call
            // happens before the grid event handlers are attached.
            LoadData();
        }

        private void InitializeServices()
        {
            if (_context != null)
            {
                var themeService = ThemeService; // Use BaseMasterWindow's ThemeService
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
            // Recreates the context when it is missing or disposed, and rebuilds both services
            // with it, because they hold the context they were constructed with and would
            // otherwise keep using the dead one.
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
        
        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            try
            {
                // Touching Database is used as a probe: a disposed context throws
                // ObjectDisposedException here. Any other exception is treated as "not disposed"
                // so a transient fault does not force a new context.
                var _ = context.Database;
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

        private void LoadData()
        {
            try
            {
                EnsureContext();

                if (_context == null) return;

                // Rows come back sorted by Code; this order is what the grid shows after each
                // reload.
                var drugSalts = _context.DrugSalts
                    .AsNoTracking()
                    .OrderBy(d => d.Code)
                    .ToList();

                _drugSalts = new ObservableCollection<DrugSalt>(drugSalts);

                // Initialize EnhancedDataGrid
                var enhancedGrid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
                if (enhancedGrid != null)
                {
                    // Initialize is called only once, while ItemsSource is still empty; later
                    // loads pass the new collection to RefreshData so grid setup is not repeated.
                    if (enhancedGrid.DataGrid.ItemsSource == null)
                    {
                        enhancedGrid.Initialize(_drugSalts, _context, "DrugSaltMaster");
                    }
                    else
                    {
                        enhancedGrid.RefreshData(_drugSalts);
                    }
                    
                }

                UpdateStatus($"Loaded {_drugSalts.Count} drug/salt(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading drug/salts: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void HandleShortcutKey(System.Windows.Input.KeyEventArgs e)
        {
            // F2 - New
            if (e.Key == System.Windows.Input.Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
            }
            // F3 - Edit
            else if (e.Key == System.Windows.Input.Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
            }
            // F5 - Refresh
            else if (e.Key == System.Windows.Input.Key.F5)
            {
                ExecuteRefresh();
                e.Handled = true;
            }
            // Ctrl+Delete - Delete
            else if (e.Key == System.Windows.Input.Key.Delete && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        private void ExecuteNew()
        {
            try
            {
                // Ensure context is valid before opening edit window
                EnsureContext();
                
                if (_context == null) return;

                // Use centralized child edit window creation pattern
                var editControl = new DrugSaltMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    drugSalt: null,
                    onSaveCallback: () => { LoadData(); UpdateStatus("Drug/salt created successfully"); FocusDataGrid(); },
                    onCloseCallback: FocusDataGrid
                );
                
                MainWindow.CreateChildEditWindow("New Drug/Salt", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating drug/salt: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // Get selected item from EnhancedDataGrid
            var enhancedGrid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
            if (enhancedGrid != null)
            {
                // Selection is read again from the grid here instead of trusting the cached field,
                // so the action follows what is highlighted now.
                _selectedDrugSalt = enhancedGrid.DataGrid.SelectedItem as DrugSalt;
            }
            
            if (_selectedDrugSalt == null)
            {
                MessageBox.Show("Please select a drug/salt to edit.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmEditPassword("edit this record")) return;

            try
            {
                // Ensure context is valid before opening edit window
                EnsureContext();
                
                if (_context == null) return;

                // Reload entity in context for editing
                var drugSaltToEdit = _context.DrugSalts.FirstOrDefault(d => d.Id == _selectedDrugSalt.Id);
                if (drugSaltToEdit == null)
                {
                    MessageBox.Show("Drug/salt not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                // Use centralized child edit window creation pattern
                var editControl = new DrugSaltMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    drugSaltToEdit,
                    onSaveCallback: () => { LoadData(); UpdateStatus("Drug/salt updated successfully"); },
                    onCloseCallback: FocusDataGrid
                );
                
                MainWindow.CreateChildEditWindow($"Edit Drug/Salt - {drugSaltToEdit.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing drug/salt: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            // Get selected item from EnhancedDataGrid
            var enhancedGrid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
            if (enhancedGrid != null)
            {
                _selectedDrugSalt = enhancedGrid.DataGrid.SelectedItem as DrugSalt;
            }
            
            if (_selectedDrugSalt == null)
            {
                MessageBox.Show("Please select a drug/salt to delete.", "No Selection", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password check runs before the Yes/No prompt, so a wrong password never reaches
            // the confirmation.
            if (!ConfirmDeletePassword("delete this record")) return;

            var result = MessageBox.Show(
                $"Are you sure you want to delete drug/salt '{_selectedDrugSalt.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Ensure context is valid before deleting
                    EnsureContext();
                    
                    if (_context == null) return;

                    // Removes the tracked instance with the grid row's key if there is one; otherwise
                    // the grid instance is untracked, so Remove attaches it and SaveChanges deletes by its key.
                    var drugSaltToDelete = _context.DrugSalts.Local.FirstOrDefault(d => d.Id == _selectedDrugSalt.Id) ?? _selectedDrugSalt;
                    _context.DrugSalts.Remove(drugSaltToDelete);
                    _context.SaveChanges();
                    LoadData();
                    // The cached selection is cleared after the reload so a later action cannot
                    // act on the deleted entity.
                    _selectedDrugSalt = null;
                    UpdateStatus("Drug/salt deleted successfully");
                }
                catch (Exception ex)
                {
                    if (_context != null)
                    {
                        foreach (var entry in _context.ChangeTracker.Entries<DrugSalt>().Where(en => en.State == EntityState.Deleted).ToList())
                        {
                            entry.State = EntityState.Unchanged;
                        }
                    }
                    MessageBox.Show($"Error deleting drug/salt: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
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
            Close();
        }

        private void DrugSaltsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Get selected item from EnhancedDataGrid
            var enhancedGrid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
            if (enhancedGrid != null)
            {
                _selectedDrugSalt = enhancedGrid.DataGrid.SelectedItem as DrugSalt;
            }
        }

        private void DrugSaltsGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void DrugSaltsGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }
        
        private void FocusDataGrid()
        {
            var enhancedGrid = FindName("DrugSaltsDataGridControl") as EnhancedDataGrid;
            enhancedGrid?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window owns the context and disposes it on close; services built on it must not
            // be used after this.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
