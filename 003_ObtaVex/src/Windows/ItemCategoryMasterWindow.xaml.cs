/*
 * Lists item categories in an EnhancedDataGrid and opens ItemCategoryMasterEditControl in child
 * windows for adding and editing; deletion happens here directly. The window owns one
 * MasterDbContext together with the selection and auto-code services built on it, and
 * EnsureContext rebuilds all three if the context is missing or disposed. Edit controls get this
 * same context, so the entities they change are the same objects the grid shows. LoadData re-reads
 * tracked rows and requeries by code order. Edit and delete first require a password check from
 * the base class, and the context is disposed when the window closes.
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
    /// <summary>
    /// Item Category Master window - manages item categories with CRUD operations.
    /// </summary>
    public partial class ItemCategoryMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Backing list handed to the grid; replaced with a new collection on every LoadData.
        /// </summary>
        private ObservableCollection<ItemCategory>? _categories;
        /// <summary>
        /// Last known grid selection. Edit and delete read the grid again before using it.
        /// </summary>
        private ItemCategory? _selectedCategory;
        /// <summary>
        /// Shared with every edit control this window opens.
        /// </summary>
        private MasterDbContext? _context;
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;

        public ItemCategoryMasterWindow()
        {
            InitializeComponent();
            // The database must come first because both services are built on the context.
            InitializeDatabase();
            InitializeServices();

            // Wire up EnhancedDataGrid events when the content is loaded
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // The grid is found by name; if it is absent, no grid events are wired.
                if (FindName("ItemCategoriesDataGridControl") is EnhancedDataGrid itemCategoryGrid)
                {
                    itemCategoryGrid.SelectionChanged += CategoriesGrid_SelectionChanged;
                    itemCategoryGrid.MouseDoubleClick += CategoriesGrid_MouseDoubleClick;
                    itemCategoryGrid.KeyDown += CategoriesGrid_KeyDown;
                }
            };

            LoadData();
        }

        /// <summary>
        /// Initializes services after database context is created.
        /// </summary>
        private void InitializeServices()
        {
            // The services are only built when a context exists; the null-forgiving uses later
            // depend on this.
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
        /// Ensures database context is initialized and valid.
        /// Recreates context if it's null or disposed.
        /// </summary>
        private void EnsureContext()
        {
            // The services are rebuilt together with the context so that neither keeps a reference
            // to a disposed one.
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
        /// Checks if a context is disposed by attempting to access its database.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null)
                return true;

            try
            {
                // Reading Database from a disposed DbContext throws ObjectDisposedException. Any
                // other failure counts as "not disposed", so the context is kept.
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
                
                if (_context == null)
                    return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<ItemCategory>().ToList())
                    entry.Reload();

                // Without the reload above, this tracking query would return the existing tracked
                // instances with their old values, because EF Core does not overwrite tracked
                // entities with query results.
                var categories = _context.ItemCategories
                    .OrderBy(c => c.Code)
                    .ToList();
                
                _categories = new ObservableCollection<ItemCategory>(categories);

                if (FindName("ItemCategoriesDataGridControl") is EnhancedDataGrid itemCategoryGrid)
                {
                    // The first load initialises the grid with the context and the layout key.
                    // Later loads only swap in the new collection.
                    if (itemCategoryGrid.DataGrid.ItemsSource == null)
                    {
                        itemCategoryGrid.Initialize(_categories, _context, "ItemCategoryMaster");
                    }
                    else
                    {
                        itemCategoryGrid.RefreshData(_categories);
                    }
                }

                // For example, 12 rows gives "Loaded 12 item category(ies)".
                UpdateStatus($"Loaded {_categories.Count} item category(ies)");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading item categories: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            HandleShortcutKey(e);
        }

        private void HandleShortcutKey(KeyEventArgs e)
        {
            // F2 new, F3 edit, F5 refresh. Delete needs Control alone, so Ctrl+Shift+Delete does
            // nothing.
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

                // A null category puts the control in new mode. Its save callback reloads the grid
                // and returns focus to it.
                var editControl = new ItemCategoryMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService!,
                    null,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Item category created successfully");
                        FocusDataGrid();
                    },
                    onCloseCallback: () => FocusDataGrid(),
                    onSavedWithId: null);

                MainWindow.CreateChildEditWindow("New Item Category", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating item category: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // The live grid selection takes priority; the stored selection is used only when the
            // grid cannot be found.
            if (FindName("ItemCategoriesDataGridControl") is EnhancedDataGrid itemCategoryGrid)
            {
                _selectedCategory = itemCategoryGrid.DataGrid.SelectedItem as ItemCategory;
            }
            
            if (_selectedCategory == null)
            {
                MessageBox.Show("Please select an item category to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password is asked for before any database work, so a refused password opens
            // nothing.
            if (!ConfirmEditPassword("edit this record"))
                return;

            try
            {
                EnsureContext();
                
                if (_context == null)
                    return;

                // Re-fetched by Id so a row deleted elsewhere is caught. On this context it is
                // normally the same tracked instance the grid shows.
                var category = _context.ItemCategories.FirstOrDefault(c => c.Id == _selectedCategory.Id);
                if (category == null)
                {
                    MessageBox.Show("Item category not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The list is reloaded so the missing row disappears from the grid.
                    LoadData();
                    return;
                }

                var editControl = new ItemCategoryMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService!,
                    category,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Item category updated successfully");
                    },
                    onCloseCallback: () => FocusDataGrid(),
                    onSavedWithId: null);

                MainWindow.CreateChildEditWindow($"Edit Item Category - {category.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing item category: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            // Same selection rule as ExecuteEdit.
            if (FindName("ItemCategoriesDataGridControl") is EnhancedDataGrid itemCategoryGrid)
            {
                _selectedCategory = itemCategoryGrid.DataGrid.SelectedItem as ItemCategory;
            }
            
            if (_selectedCategory == null)
            {
                MessageBox.Show("Please select an item category to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
                return;

            // A yes/no confirmation comes after the password check; any answer other than Yes does
            // nothing.
            var result = MessageBox.Show(
                $"Are you sure you want to delete item category '{_selectedCategory.Name}'?",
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

                    // The grid item can be removed directly because it was loaded, and is tracked,
                    // by this same context.
                    _context.ItemCategories.Remove(_selectedCategory);
                    _context.SaveChanges();
                    
                    LoadData();
                    _selectedCategory = null;
                    UpdateStatus("Item category deleted successfully");
                }
                catch (Exception ex)
                {
                    // A failed delete leaves the entity marked Deleted. Resetting it to Unchanged
                    // stops the next SaveChanges on the shared context from trying the delete
                    // again.
                    if (_context != null && _selectedCategory != null && _context.Entry(_selectedCategory).State == EntityState.Deleted)
                        _context.Entry(_selectedCategory).State = EntityState.Unchanged;
                    MessageBox.Show($"Error deleting item category: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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

        /// <summary>
        /// Keeps _selectedCategory in step with the grid for code that reads it between actions.
        /// </summary>
        private void CategoriesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("ItemCategoriesDataGridControl") is EnhancedDataGrid itemCategoryGrid)
            {
                _selectedCategory = itemCategoryGrid.DataGrid.SelectedItem as ItemCategory;
            }
        }

        private void CategoriesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void CategoriesGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter on the grid opens the selected row for editing, like F3 or a double-click.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            (FindName("ItemCategoriesDataGridControl") as EnhancedDataGrid)?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window owns the context, so it is disposed here along with everything it tracks.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
