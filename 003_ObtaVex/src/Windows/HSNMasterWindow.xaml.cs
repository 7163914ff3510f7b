/*
 * Lists HSN records in an EnhancedDataGrid and opens create and edit forms for them in child
 * windows. The window creates one MasterDbContext, builds its services on it and passes it to
 * every HSNMasterEditControl it opens, so list and forms work on the same tracked entities.
 * LoadData reloads tracked rows, queries all HSNs ordered by code and either initializes the grid
 * or swaps its data; the save callbacks of the edit forms call it again. Edit and delete use the
 * grid's current selection, and each is gated by a password prompt, with delete also needing a
 * Yes/No confirmation. EnsureContext recreates the context if it has been disposed, and OnClosed
 * disposes it.
 */
using System;
using System.Collections.Generic;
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
    public partial class HSNMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Rebuilt from a fresh query by every LoadData call and handed to the grid.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<HSN> _hsns = null!;
        /// <summary>
        /// Kept in step by the selection handler, and read again from the grid by edit and delete
        /// before use.
        /// </summary>
        private HSN? _selectedHSN;
        /// <summary>
        /// Owned by this window and disposed in OnClosed; edit forms receive this same instance.
        /// </summary>
        private MasterDbContext? _context;
        private MasterSelectionService _selectionService = null!;
        /// <summary>
        /// Passed to each edit form so that new codes are generated against this window's context.
        /// </summary>
        private AutoCodeService _autoCodeService = null!;

        public HSNMasterWindow()
        {
            InitializeComponent();
            FormName = "HSN Master";
            InitializeDatabase();
            InitializeServices();
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // Grid handlers are attached when the content has loaded; if the named grid is not
                // found, no handlers are attached.
                var dataGrid = FindName("HSNsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    dataGrid.SelectionChanged += HSNsGrid_SelectionChanged;
                    dataGrid.MouseDoubleClick += HSNsGrid_MouseDoubleClick;
                    dataGrid.KeyDown += HSNsGrid_KeyDown;
                }
            };
            // Runs during construction, so the first load happens before the Loaded handler above
            // has attached the grid events.
            LoadData();
        }

        private void InitializeServices()
        {
            if (_context != null)
            {
                // Both services share the base window's theme service and this context; if the
                // context is null they stay unassigned.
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
            // A live context is kept as is, so the entities it tracks, including those shown in
            // open edit forms, stay attached to it.
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                // Reinitialize services with new context
                if (_context != null)
                {
                    var themeService = ThemeService;
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        private bool IsContextDisposed(MasterDbContext? context)
        {
            if (context == null)
                return true;
            
            try
            {
                // Try to access a property to check if disposed
                _ = context.Database;
                return false;
            }
            catch (ObjectDisposedException)
            {
                // Only a disposed context triggers recreation; any other exception is treated as
                // still usable.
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
                if (_context == null)
                    return;
                
                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<HSN>().ToList())
                    entry.Reload();

                // A tracking query returns the instances this context already tracks without
                // overwriting their values, which is why those rows are reloaded first.
                var hsns = _context.HSNs
                    .OrderBy(h => h.Code)
                    .ToList();
                _hsns = new System.Collections.ObjectModel.ObservableCollection<HSN>(hsns);
                var dataGrid = FindName("HSNsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    // The first load hands the grid the collection, the context and the
                    // "HSNMaster" key; later loads only replace its data.
                    if (dataGrid.DataGrid.ItemsSource == null)
                        dataGrid.Initialize(_hsns, _context, "HSNMaster");
                    else
                        dataGrid.RefreshData(_hsns);
                }
                
                UpdateStatus($"Loaded {_hsns.Count} HSN(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading HSNs: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Keyboard Shortcuts
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void HandleShortcutKey(System.Windows.Input.KeyEventArgs e)
        {
            // F2 creates, F3 edits and F5 refreshes; delete needs Control alone, so
            // Ctrl+Shift+Delete does nothing. Both the preview and the bubbling handlers route
            // here.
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
                
                // A null entity puts the form into create mode. Its save callback reloads the list
                // and refocuses the grid, and closing only refocuses the grid.
                var editControl = new HSNMasterEditControl(_context, ThemeService, _autoCodeService, null,
                    onSaveCallback: () =>
                    {
                        LoadData();
                        UpdateStatus("HSN created successfully");
                        FocusDataGrid();
                    },
                    onCloseCallback: () =>
                    {
                        FocusDataGrid();
                    });
                
                MainWindow.CreateChildEditWindow("New HSN", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating HSN: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // The selection is read from the grid at call time, so a double-click or Enter acts on
            // the row the user is on.
            var dataGrid = FindName("HSNsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
                _selectedHSN = dataGrid.DataGrid.SelectedItem as HSN;
            if (_selectedHSN == null)
            {
                MessageBox.Show("Please select an HSN to edit.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password check runs before any database work; declining returns without a
            // message.
            if (!ConfirmEditPassword("edit this record")) return;
            
            try
            {
                EnsureContext();
                if (_context == null)
                    return;
                
                // Verify the HSN still exists by querying fresh from database
                var hsn = _context.HSNs.FirstOrDefault(h => h.Id == _selectedHSN.Id);
                
                if (hsn == null)
                {
                    MessageBox.Show("HSN not found.",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // A missing row is dropped from the list by reloading.
                    LoadData();
                    return;
                }
                
                var editControl = new HSNMasterEditControl(_context, ThemeService, _autoCodeService, hsn,
                    onSaveCallback: () =>
                    {
                        LoadData();
                        // Unlike the create callback, this one does not refocus the grid.
                        UpdateStatus("HSN updated successfully");
                    },
                    onCloseCallback: () =>
                    {
                        FocusDataGrid();
                    });
                
                MainWindow.CreateChildEditWindow($"Edit HSN - {hsn.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing HSN: {ex.Message}",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            var dataGrid = FindName("HSNsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
                _selectedHSN = dataGrid.DataGrid.SelectedItem as HSN;
            if (_selectedHSN == null)
            {
                MessageBox.Show("Please select an HSN to delete.",
                    "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deletion needs the password first and then an explicit Yes; any other answer leaves
            // the record untouched.
            if (!ConfirmDeletePassword("delete this record")) return;

            var result = MessageBox.Show(
                $"Are you sure you want to delete HSN '{_selectedHSN.Code}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null)
                        return;
                    
                    _context.HSNs.Remove(_selectedHSN);
                    _context.SaveChanges();
                    // The list is reloaded after a successful delete so the removed row
                    // disappears, and the selection is then cleared.
                    LoadData();
                    _selectedHSN = null;
                    UpdateStatus("HSN deleted successfully");
                }
                catch (Exception ex)
                {
                    // An entity left marked Deleted would be deleted again by the next SaveChanges
                    // on this shared context, for example from an edit form, so it is set back to
                    // Unchanged.
                    if (_context != null && _selectedHSN != null && _context.Entry(_selectedHSN).State == EntityState.Deleted)
                        _context.Entry(_selectedHSN).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting HSN: {ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
            // This message replaces the count that LoadData has just shown.
            UpdateStatus("Data refreshed");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            ExecuteRefresh();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close the window
            this.Close();
        }

        /// <summary>
        /// Keeps the stored selection in step with the grid.
        /// </summary>
        private void HSNsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = FindName("HSNsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
                _selectedHSN = dataGrid.DataGrid.SelectedItem as HSN;
        }

        private void HSNsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        /// <summary>
        /// Enter opens the edit form, and marking it handled stops the key from routing further.
        /// </summary>
        private void HSNsGrid_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            (FindName("HSNsDataGridControl") as EnhancedDataGrid)?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the context built in InitializeDatabase; a later EnsureContext call would
            // create a new one.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
