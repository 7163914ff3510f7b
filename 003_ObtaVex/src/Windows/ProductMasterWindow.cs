/*
 * Shows the product master list in a grid and lets the user create, edit and delete products
 * through a single database context that the window owns. LoadData reads every product with its
 * related records into a fresh collection and either binds the grid or refreshes it. New and Edit
 * open a ProductMasterEditControl in a child window that shares this context, and its completion
 * callback reloads the list. Delete asks for a password and a confirmation, then removes the row
 * by key. Function keys are handled both at the window and at the grid, and the context is
 * recreated whenever it is found missing or disposed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using System.Windows.Input;
namespace ObtaVex.Windows
{
    public partial class ProductMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// One context serves the whole window. It is used for loading, for deletes and by every
        /// edit form opened from here. EnsureContext replaces it when it has been disposed, and
        /// OnClosed disposes it.
        /// </summary>
        private MasterDbContext _context = null!;
        /// <summary>
        /// Both services are built from the current context and theme. They are rebuilt together
        /// whenever the context is replaced, so they never point at a disposed instance.
        /// </summary>
        private MasterSelectionService _selectionService = null!;
        private AutoCodeService _autoCodeService = null!;
        private ObservableCollection<Product> _products = null!;
        /// <summary>
        /// Comes from the grid's SelectedItem, so it is a detached no-tracking copy, not the
        /// instance the context tracks.
        /// </summary>
        private Product? _selectedProduct;
        public ProductMasterWindow()
        {
            // Must run first, because the grid lookup, Content and StatusTextBlock used below
            // exist only after the markup has loaded.
            InitializeComponent();
            FormName = "Product Master";
            
            // Order matters here: InitializeServices does nothing while _context is still null.
            InitializeDatabase();
            InitializeServices();

            // The grid's selection, double-click and key handlers are attached once the content has
            // loaded.
            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                var dataGrid = this.FindName("ProductsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    dataGrid.SelectionChanged += ProductsGrid_SelectionChanged;
                    dataGrid.MouseDoubleClick += ProductsGrid_MouseDoubleClick;
                    dataGrid.KeyDown += ProductsGrid_KeyDown;
                }
            };
            // On this first call the grid's ItemsSource is still null, so LoadData binds it with
            // Initialize instead of RefreshData.
            LoadData();

            // Connect window key events to handler that checks focus
            this.PreviewKeyDown += Window_PreviewKeyDown;
            this.KeyDown += Window_KeyDown;

            // Add event handler for custom Save event
            this.SaveRequested += (s, e) => ExecuteSave();

            // Save, Print, View and Export are hidden from the toolbar, leaving New, Edit, Delete,
            // Refresh and Close.
            if (MainToolbar != null)
            {
                MainToolbar.ShowSave = false;
                MainToolbar.ShowPrint = false;
                MainToolbar.ShowView = false;
                MainToolbar.ShowExport = false;
            }
        }

        /// <summary>
        /// Builds the services once at construction. It is a no-op when no context exists.
        /// </summary>
        private void InitializeServices()
        {
            if (_context != null)
            {
                var theme = ThemeService;
                _selectionService = new MasterSelectionService(_context, theme);
                _autoCodeService = new AutoCodeService(_context, theme);
            }
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Every action that touches the database calls this first. If the context is null or
        /// disposed, a new one is created and both services are rebuilt on it.
        /// </summary>
        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                // Reinitialize services with new context
                if (_context != null)
                {
                    var theme = ThemeService;
                    _selectionService = new MasterSelectionService(_context, theme);
                    _autoCodeService = new AutoCodeService(_context, theme);
                }
            }
        }
        
        /// <summary>
        /// Probes the context by reading its Database property. ObjectDisposedException means
        /// disposed. Any other exception is treated as "still usable", so only disposal triggers a
        /// rebuild.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            try
            {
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
        
        /// <summary>
        /// Reloads the whole product table each time. Errors go to a message box and leave the grid
        /// showing its previous rows.
        /// </summary>
        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // AsNoTracking keeps the listed rows out of the change tracker. AsSplitQuery loads
                // the six includes as separate queries rather than one wide join.
                var productsList = _context.Products
                    .AsNoTracking()
                    .AsSplitQuery()
                    .Include(p => p.CompanyDivision)
                    .Include(p => p.ItemGroup)
                    .Include(p => p.ItemCategory)
                    .Include(p => p.HSN)
                    .Include(p => p.Tax)
                    .Include(p => p.DrugSalt)
                    .ToList();
                // A new collection is built on every load, and RefreshData hands it to the already
                // initialised grid.
                _products = new ObservableCollection<Product>(productsList);
                
                var dataGrid = this.FindName("ProductsDataGridControl") as EnhancedDataGrid;
                if (dataGrid != null)
                {
                    // A null ItemsSource marks the first load. Later loads keep the grid's
                    // existing setup and only swap its data.
                    if (dataGrid.DataGrid.ItemsSource == null)
                    {
                        dataGrid.Initialize(_products, _context, "ProductMaster");
                    }
                    else
                    {
                        dataGrid.RefreshData(_products);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading products: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Opens an empty form: a null product and false for the edit flag. The first callback
        /// reloads the list and reports success. The second does nothing.
        /// </summary>
        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                var productForm = new ProductMasterEditControl(
                    null, 
                    _context, 
                    false,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Product created successfully");
                    },
                    () => { }
                );
                
                MainWindow.CreateChildEditWindow("New Product", productForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating product: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();

        /// <summary>
        /// Reads the selection from the grid again. If the grid cannot be found, the last selection
        /// stored by the selection handler is used instead.
        /// </summary>
        private void ExecuteEdit()
        {
            var dataGrid = this.FindName("ProductsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedProduct = dataGrid.DataGrid.SelectedItem as Product;
            }
            
            if (_selectedProduct == null)
            {
                MessageBox.Show("Please select a product to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The password check comes before any database access. Cancelling it returns without
            // touching the context.
            if (!ConfirmEditPassword("edit this record")) return;
            try
            {
                EnsureContext();
                if (_context == null) return;
                
                // Reloads the product by Id with tracking and all its related records, so the form
                // edits an attached entity on the shared context rather than the detached grid
                // copy.
                var product = _context.Products
                    .Include(p => p.CompanyDivision)
                    .Include(p => p.ItemGroup)
                    .Include(p => p.ItemCategory)
                    .Include(p => p.HSN)
                    .Include(p => p.Tax)
                    .Include(p => p.DrugSalt)
                    .FirstOrDefault(p => p.Id == _selectedProduct.Id);
                    
                // The row may have been removed since the list was loaded. The reload drops it
                // from the grid.
                if (product == null)
                {
                    MessageBox.Show("Product not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }
                
                var productForm = new ProductMasterEditControl(
                    product,
                    _context,
                    true,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Product updated successfully");
                    },
                    () => { }
                );
                
                // The child window title carries the product code, for example "Edit Product -
                // P001".
                MainWindow.CreateChildEditWindow($"Edit Product - {product.Code}", productForm);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing product: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();

        /// <summary>
        /// Runs in this order: refresh the selection, confirm the password, then ask Yes/No. Only a
        /// Yes reaches the database.
        /// </summary>
        private void ExecuteDelete()
        {
            var dataGrid = this.FindName("ProductsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedProduct = dataGrid.DataGrid.SelectedItem as Product;
            }
            
            if (_selectedProduct == null)
            {
                MessageBox.Show("Please select a product to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmDeletePassword("delete this record")) return;
            var result = MessageBox.Show($"Are you sure you want to delete '{_selectedProduct.ItemName}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    EnsureContext();
                    if (_context == null) return;
                    
                    // The selected row is a detached copy, so the tracked instance with its key is
                    // looked up and removed, and SaveChanges issues the delete by that key.
                    var product = _context.Products.Find(_selectedProduct.Id);
                    // If Find returns null, no delete is issued, but the list is still reloaded
                    // and the selection cleared.
                    if (product != null)
                    {
                        _context.Products.Remove(product);
                        _context.SaveChanges();
                    }
                    LoadData();
                    // Cleared after the reload so that no later action targets the removed row.
                    _selectedProduct = null;
                    UpdateStatus("Product deleted successfully");
                }
                catch (Exception ex)
                {
                    // The tracked product and any tracked rows the removal cascaded to are kept, not
                    // deleted by a later save.
                    if (_context != null)
                    {
                        // The entries are copied with ToList before their state changes, so the
                        // tracker is not altered while it is being enumerated.
                        foreach (var entry in _context.ChangeTracker.Entries().Where(en => en.State == EntityState.Deleted).ToList())
                            entry.State = EntityState.Unchanged;
                    }
                    MessageBox.Show($"Error deleting product: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDelete();

        /// <summary>
        /// SaveRequested from the base window also routes here. It only shows an informational
        /// message.
        /// </summary>
        private void ExecuteSave()
        {
            MessageBox.Show("Save functionality - Not applicable for master windows", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Save_Click(object sender, RoutedEventArgs e) => ExecuteSave();

        private void ExecutePrint()
        {
            MessageBox.Show("Print functionality - To be implemented", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Print_Click(object sender, RoutedEventArgs e) => ExecutePrint();

        private void ExecuteView()
        {
            MessageBox.Show("View functionality - To be implemented", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void View_Click(object sender, RoutedEventArgs e) => ExecuteView();

        private void ExecuteExport()
        {
            MessageBox.Show("Export functionality - To be implemented", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Export_Click(object sender, RoutedEventArgs e) => ExecuteExport();

        /// <summary>
        /// Reloads from the database and then reports the refresh in the status bar.
        /// </summary>
        private void ExecuteRefresh()
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => ExecuteRefresh();
        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();
        /// <summary>
        /// A non-product or empty selection sets _selectedProduct to null but leaves the previous
        /// status text in place.
        /// </summary>
        private void ProductsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var dataGrid = this.FindName("ProductsDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                _selectedProduct = dataGrid.DataGrid.SelectedItem as Product;
                if (_selectedProduct != null)
                {
                    UpdateStatus($"Selected: {_selectedProduct.ItemName}");
                }
            }
        }
        private void ProductsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => ExecuteEdit();
        /// <summary>
        /// Ctrl+Delete needs Control as the only modifier, so Ctrl+Shift+Delete is ignored. F3 here
        /// and in the window handlers leads to the same ExecuteEdit.
        /// </summary>
        private void ProductsGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
            }
            else if (e.Key == Key.F3)
            {
                ExecuteEdit();
            }
        }

        /// <summary>
        /// F2, F3 and F5 are taken before any child control sees them, wherever focus is.
        /// Ctrl+Delete is left unhandled while a TextBox or ComboBox has focus, so that control
        /// still receives the key.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Handle F2 New (works anywhere)
            if (e.Key == Key.F2)
            {
                ExecuteNew();
                e.Handled = true;
                return;
            }
            
            // Handle F3 Edit (works anywhere)
            if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
                return;
            }
            
            // Handle F5 Refresh (works anywhere)
            if (e.Key == Key.F5)
            {
                ExecuteRefresh();
                e.Handled = true;
                return;
            }
            
            // Handle Ctrl+Delete ONLY if focus is NOT in a TextBox or ComboBox
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (!(Keyboard.FocusedElement is TextBox) && !(Keyboard.FocusedElement is ComboBox))
                {
                    ExecuteDelete();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Uses the same key mapping as the preview handler. It acts only on key events that reach
        /// the window without having been handled.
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
                ExecuteRefresh();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (!(Keyboard.FocusedElement is TextBox) && !(Keyboard.FocusedElement is ComboBox))
                {
                    ExecuteDelete();
                    e.Handled = true;
                }
            }
        }
        private void UpdateStatus(string message) => StatusTextBlock.Text = message;
        /// <summary>
        /// The context is disposed after the window closes. The base class's OnClosed still runs
        /// afterwards.
        /// </summary>
        protected override void OnClosed(EventArgs e) { _context?.Dispose(); base.OnClosed(e); }
    }
}
