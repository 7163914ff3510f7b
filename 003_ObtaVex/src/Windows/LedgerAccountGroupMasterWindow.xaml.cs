/*
 * Shows every ledger account group from a database context owned by this window, sorted by Code,
 * in an enhanced grid, and lets the user create, edit, delete and refresh them. Toolbar buttons,
 * the F2, F3, F5 and Ctrl+Delete shortcuts, and double-click or Enter on a grid row all lead into
 * the same Execute methods. Each action first calls EnsureContext, which rebuilds the context and
 * both services together if the context was disposed. After any change, LoadData re-reads the rows
 * and hands the new collection to the grid. The context is passed to every edit control and is
 * disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class LedgerAccountGroupMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// A new collection replaces this on every LoadData, so anything holding the old instance
        /// stops seeing updates.
        /// </summary>
        private ObservableCollection<LedgerAccountGroup>? _ledgerAccountGroups;
        /// <summary>
        /// Re-read from the grid's SelectedItem before each edit or delete, so a stale value here
        /// is never acted on.
        /// </summary>
        private LedgerAccountGroup? _selectedLedgerAccountGroup;
        /// <summary>
        /// Shared with the services and every edit control, so their tracked changes all go through
        /// one change tracker.
        /// </summary>
        private MasterDbContext? _context;
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public LedgerAccountGroupMasterWindow()
        {
            InitializeComponent();
            // The database must come first: InitializeServices does nothing while _context is
            // null, and both services would stay null.
            InitializeDatabase();
            InitializeServices();
            // The grid's selection, double-click and Enter handlers are attached once the content
            // has loaded. LoadData below runs first, straight from the constructor.
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid enhancedDataGridForSelection)
                {
                    enhancedDataGridForSelection.SelectionChanged += LedgerAccountGroupsGrid_SelectionChanged;
                    enhancedDataGridForSelection.MouseDoubleClick += LedgerAccountGroupsGrid_MouseDoubleClick;
                    enhancedDataGridForSelection.KeyDown += LedgerAccountGroupsGrid_KeyDown;
                }
            };
            LoadData();
        }

        private void InitializeServices()
        {
            // Leaves both services null if the context could not be created; EnsureContext builds
            // them again later.
            if (_context != null)
            {
                var themeService = this.ThemeService;
                _selectionService = new MasterSelectionService(_context, themeService);
                _autoCodeService = new AutoCodeService(_context, themeService);
            }
        }

        private void InitializeDatabase()
        {
            // Create a fresh context instance for this window
            _context = new MasterDbContext(Services.DatabaseService.CreateMasterOptions());
        }

        private void EnsureContext()
        {
            // Runs at the start of every action, so a disposed context is replaced before use
            // rather than failing with ObjectDisposedException.
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                if (_context != null)
                {
                    var themeService = this.ThemeService;
                    // The services are recreated with the new context because the old ones still
                    // hold the disposed one.
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        /// <summary>
        /// Any exception other than ObjectDisposedException counts as "not disposed", so only a
        /// real disposal triggers a rebuild.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;

            try
            {
                // Try to access a simple property to check if context is disposed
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

        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<LedgerAccountGroup>().ToList())
                    entry.Reload();

                // EF Core gives back the already tracked instance for a row it is tracking and
                // keeps that instance's values, which is why the reload above has to come before
                // this query.
                var list = _context.LedgerAccountGroups.OrderBy(g => g.Code).ToList();
                _ledgerAccountGroups = new ObservableCollection<LedgerAccountGroup>(list);
                
                // Find the EnhancedDataGrid control
                if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid gridControl)
                {
                    // A null ItemsSource marks the first load, which also passes the context and
                    // the layout key; every later load only swaps the data.
                    if (gridControl.DataGrid.ItemsSource == null)
                    {
                        // Initialize the grid
                        gridControl.Initialize(_ledgerAccountGroups, _context, "LedgerAccountGroupMaster");
                    }
                    else
                    {
                        // Update ItemsSource with refreshed data
                        gridControl.RefreshData(_ledgerAccountGroups);
                    }
                }

                UpdateStatus($"Loaded {_ledgerAccountGroups.Count} ledger account head(s)");
            }
            catch (Exception ex)
            {
                // On failure the grid keeps its previous collection and the status text is left
                // unchanged.
                MessageBox.Show("Error loading ledger account groups: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys this handler acts on are marked handled here, so under WPF routing they
            // normally do not reach the bubbling KeyDown handler as well.
            HandleShortcutKey(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void HandleShortcutKey(KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F5)
            {
                ExecuteRefresh();
                e.Handled = true;
                return;
            }

            // The modifiers must equal Control exactly, so plain Delete or Ctrl+Shift+Delete do
            // nothing here.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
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

                // A null entity makes this a create form. The first callback reloads the grid,
                // reports success and refocuses the grid. The second callback only refocuses the
                // grid.
                var editControl = new LedgerAccountGroupMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    null,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Ledger account head created successfully");
                        FocusDataGrid();
                    },
                    () => FocusDataGrid(),
                    null);

                MainWindow.CreateChildEditWindow("New Ledger Account Head", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating ledger account head: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid gridControl)
            {
                // Read from the grid on every call, because a double-click or Enter can run before
                // SelectionChanged has updated the field.
                _selectedLedgerAccountGroup = gridControl.DataGrid.SelectedItem as LedgerAccountGroup;
            }
            
            if (_selectedLedgerAccountGroup == null)
            {
                MessageBox.Show("Please select a ledger account head to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password prompt comes only after a row is selected, so an empty selection never
            // asks for it.
            if (!ConfirmEditPassword("edit this record"))
                return;

            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // Query directly from database to ensure we have the data and enable change tracking
                var ledgerAccountGroup = _context.LedgerAccountGroups
                    .FirstOrDefault(g => g.Id == _selectedLedgerAccountGroup.Id);
                
                // Null means the row was removed from the database after the grid was loaded;
                // reloading drops it from the list.
                if (ledgerAccountGroup == null)
                {
                    MessageBox.Show("Ledger account head not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new LedgerAccountGroupMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService,
                    ledgerAccountGroup,
                    () =>
                    {
                        // Unlike the create callback, this one reloads and reports but does not
                        // refocus the grid.
                        LoadData();
                        UpdateStatus("Ledger account head updated successfully");
                    },
                    () => FocusDataGrid(),
                    null);

                MainWindow.CreateChildEditWindow($"Edit Ledger Account Head - {ledgerAccountGroup.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error editing ledger account head: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid gridControl)
            {
                _selectedLedgerAccountGroup = gridControl.DataGrid.SelectedItem as LedgerAccountGroup;
            }

            if (_selectedLedgerAccountGroup == null)
            {
                MessageBox.Show("Please select a ledger account head to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deleting takes two steps, the password check and then the Yes/No prompt; declining
            // either leaves the row untouched.
            if (!ConfirmDeletePassword("delete this record"))
                return;

            if (MessageBox.Show($"Are you sure you want to delete ledger account head '{_selectedLedgerAccountGroup.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null) return;
                    // Remove only marks the entity Deleted. SaveChanges then issues the delete,
                    // and LoadData runs after it so the removed row disappears from the grid.
                    _context.LedgerAccountGroups.Remove(_selectedLedgerAccountGroup);
                    _context.SaveChanges();
                    LoadData();
                    _selectedLedgerAccountGroup = null;
                    UpdateStatus("Ledger account head deleted successfully");
                }
                catch (Exception ex)
                {
                    // If SaveChanges fails, for example because another record still references
                    // this row, the entity stays marked Deleted. Because the context is shared,
                    // the next SaveChanges from any edit control would try the delete again, so
                    // the state is reset to Unchanged.
                    if (_context != null && _selectedLedgerAccountGroup != null
                        && _context.Entry(_selectedLedgerAccountGroup).State == EntityState.Deleted)
                    {
                        _context.Entry(_selectedLedgerAccountGroup).State = EntityState.Unchanged;
                    }
                    MessageBox.Show("Error deleting ledger account head: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDelete();
        }

        private void ExecuteRefresh()
        {
            // LoadData writes "Loaded N ledger account head(s)", which the next line then
            // overwrites.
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

        private void LedgerAccountGroupsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid gridControl)
            {
                // Keeps the field in step with the grid; it becomes null when the selection is
                // cleared.
                _selectedLedgerAccountGroup = gridControl.DataGrid.SelectedItem as LedgerAccountGroup;
            }
        }

        private void LedgerAccountGroupsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void LedgerAccountGroupsGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is handled here; other keys fall through to the window's shortcut
            // handling.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            // Does nothing if the grid control cannot be found by name.
            if (FindName("LedgerAccountGroupsDataGridControl") is EnhancedDataGrid gridControl)
            {
                gridControl.Focus();
            }
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing here leaves any edit control that still holds this context unable to use
            // it.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
