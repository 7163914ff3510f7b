/*
 * Lists categories in a grid and starts create, edit and delete operations on them. The window
 * owns one MasterDbContext, which EnsureContext recreates if it has been disposed. It hands that
 * same context to each CategoryMasterEditControl, so the grid rows are the tracked entities that
 * the edit control changes. Save callbacks call LoadData, which re-reads the tracked rows and the
 * ordered list and then refreshes the grid. Delete removes the selected tracked entity directly,
 * and OnClosed disposes the context.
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
    public partial class CategoryMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Rebuilt on every LoadData and handed to the grid; it is not edited in place.
        /// </summary>
        private ObservableCollection<Category> _categories;
        /// <summary>
        /// Re-read from the grid's SelectedItem at the start of edit and delete, so a value from an
        /// earlier selection is not used.
        /// </summary>
        private Category _selectedCategory;
        /// <summary>
        /// Owned by this window: created here, shared with edit controls and disposed in OnClosed.
        /// </summary>
        private MasterDbContext _context;
        private AutoCodeService _autoCodeService;

        /// <summary>
        /// The grid handlers are attached once the content has loaded, and only if the grid control
        /// exists. LoadData runs straight away in the constructor.
        /// </summary>
        public CategoryMasterWindow()
        {
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();

            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                if (CategoriesDataGridControl != null)
                {
                    CategoriesDataGridControl.SelectionChanged += CategoriesGrid_SelectionChanged;
                    CategoriesDataGridControl.MouseDoubleClick += CategoriesGrid_MouseDoubleClick;
                    CategoriesDataGridControl.KeyDown += CategoriesGrid_KeyDown;
                }
            };

            LoadData();
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Builds the code service on the current context only when no code service exists yet.
        /// </summary>
        private void InitializeServices()
        {
            if (_context != null && _autoCodeService == null)
            {
                _autoCodeService = new AutoCodeService(_context, ThemeService);
            }
        }

        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                InitializeServices();
            }
        }

        /// <summary>
        /// Probes the context by reading its Database property, which throws
        /// ObjectDisposedException on a disposed context. Any other exception is taken to mean the
        /// context is still usable.
        /// </summary>
        private static bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null)
            {
                return true;
            }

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

        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null)
                {
                    return;
                }

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<Category>().ToList())
                    entry.Reload();

                // For rows it already tracks, the query returns the existing instances without
                // overwriting their values, which is why the reload above comes first. Rows are
                // ordered by Code.
                var categories = _context.Categories.OrderBy(c => c.Code).ToList();
                _categories = new ObservableCollection<Category>(categories);

                if (CategoriesDataGridControl != null)
                {
                    // The first load initialises the grid with the context and a layout key; later
                    // loads only swap the item collection.
                    if (CategoriesDataGridControl.DataGrid.ItemsSource == null)
                    {
                        CategoriesDataGridControl.Initialize<Category>(_categories, _context, "CategoryMaster");
                    }
                    else
                    {
                        CategoriesDataGridControl.RefreshData<Category>(_categories);
                    }
                }

                UpdateStatus($"Loaded {_categories.Count} categories");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading categories: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// F2 creates, F3 edits, F5 refreshes and Ctrl+Delete deletes. Modifiers must equal Control
        /// exactly, so Ctrl+Shift+Delete or a plain Delete falls through unhandled to the focused
        /// control.
        /// </summary>
        private void HandleShortcutKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F2:
                    ExecuteNew();
                    e.Handled = true;
                    break;
                case Key.F3:
                    ExecuteEdit();
                    e.Handled = true;
                    break;
                case Key.F5:
                    ExecuteRefresh();
                    e.Handled = true;
                    break;
                case Key.Delete:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ExecuteDelete();
                        e.Handled = true;
                    }
                    break;
            }
        }

        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null)
                {
                    return;
                }

                InitializeServices();

                // A null category opens the control in new mode. Saving reloads and refocuses the
                // grid, cancelling only refocuses it, and no Id callback is passed.
                var editControl = new CategoryMasterEditControl(_context, ThemeService, _autoCodeService, null, () =>
                {
                    LoadData();
                    UpdateStatus("Category created successfully");
                    FocusDataGrid();
                }, FocusDataGrid, null);

                MainWindow.CreateChildEditWindow("New Category", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating category: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            EnsureContext();
            if (_context == null)
            {
                return;
            }

            var grid = CategoriesDataGridControl;
            if (grid != null)
            {
                // The grid's current selection takes precedence over the field; with no grid, the
                // last stored selection is used.
                _selectedCategory = grid.DataGrid.SelectedItem as Category;
            }

            if (_selectedCategory == null)
            {
                MessageBox.Show("Please select a category to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmEditPassword("edit this record"))
            {
                return;
            }

            try
            {
                // Looks the row up by Id so that a record deleted elsewhere is caught, and reloads
                // the list when it is missing. A found row is the context's tracked instance,
                // which the edit control then changes.
                var category = _context.Categories.FirstOrDefault(c => c.Id == _selectedCategory.Id);
                if (category == null)
                {
                    MessageBox.Show("Category not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new CategoryMasterEditControl(_context, ThemeService, _autoCodeService, category, () =>
                {
                    LoadData();
                    UpdateStatus("Category updated successfully");
                    FocusDataGrid();
                }, FocusDataGrid, null);

                MainWindow.CreateChildEditWindow("Edit Category - " + category.Code, editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error editing category: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        /// <summary>
        /// Runs in order: selection, password, Yes/No confirmation, then the database work.
        /// Declining at any step leaves the context untouched.
        /// </summary>
        private void ExecuteDelete()
        {
            var grid = CategoriesDataGridControl;
            if (grid != null)
            {
                _selectedCategory = grid.DataGrid.SelectedItem as Category;
            }

            if (_selectedCategory == null)
            {
                MessageBox.Show("Please select a category to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
            {
                return;
            }

            if (MessageBox.Show("Are you sure you want to delete '" + _selectedCategory.Name + "'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                EnsureContext();
                if (_context == null)
                {
                    return;
                }

                // The grid item comes from the same context, so Remove acts on the tracked entity.
                // If the save fails, the catch below marks that entity Unchanged again.
                _context.Categories.Remove(_selectedCategory);
                _context.SaveChanges();
                LoadData();
                UpdateStatus("Category deleted successfully");
                FocusDataGrid();
            }
            catch (Exception ex)
            {
                // Only a Deleted state is reset, returning the entity to Unchanged so that the
                // next SaveChanges does not retry the delete.
                if (_context != null && _selectedCategory != null && _context.Entry(_selectedCategory).State == EntityState.Deleted)
                    _context.Entry(_selectedCategory).State = EntityState.Unchanged;
                MessageBox.Show("Error deleting category: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// An empty selection leaves the last status text in place.
        /// </summary>
        private void CategoriesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var grid = CategoriesDataGridControl;
            if (grid != null)
            {
                _selectedCategory = grid.DataGrid.SelectedItem as Category;
                if (_selectedCategory != null)
                {
                    UpdateStatus("Selected: " + _selectedCategory.Code + " - " + _selectedCategory.Name);
                }
            }
        }

        private void CategoriesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void CategoriesGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Grid-level copy of the Ctrl+Delete and F3 shortcuts; F2 and F5 are left to the
            // window handlers.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Used as the close callback for edit controls and after saves, to return keyboard focus
        /// to the list.
        /// </summary>
        private void FocusDataGrid()
        {
            var grid = CategoriesDataGridControl;
            if (grid == null)
            {
                return;
            }
            grid.DataGrid.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposing here ends the context that is shared with any edit controls opened from
            // this window.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
