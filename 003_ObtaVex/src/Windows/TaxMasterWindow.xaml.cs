/*
 * A window that lists Tax rows in a grid and drives create, edit, delete and refresh against them.
 * It creates one MasterDbContext, hands that same instance to every TaxMasterEditControl it opens,
 * and disposes it in OnClosed. LoadData re-reads tracked rows, queries all taxes ordered by code,
 * and either initialises the grid or refreshes it. New and Edit open a child edit window whose
 * save callback reloads the list. Delete removes the row through the shared context after a
 * password check and a confirmation. F2, F3, Ctrl+Delete and F5 are routed through
 * HandleShortcutKey.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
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
    public partial class TaxMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// _selectedTax is re-read from the grid before each edit or delete, so a stale value is
        /// not acted on.
        /// </summary>
        private ObservableCollection<Tax>? _taxes;
        private Tax? _selectedTax;
        private MasterDbContext? _context;
        private AutoCodeService? _autoCodeService;

        public TaxMasterWindow()
        {
            // The database context is created first because InitializeServices only builds the
            // code service when a context exists.
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();

            ((FrameworkElement)Content).Loaded += (s, e) =>
            {
                // Grid events are hooked once the window content has loaded.
                if (TaxesDataGridControl != null)
                {
                    TaxesDataGridControl.SelectionChanged += TaxesGrid_SelectionChanged;
                    TaxesDataGridControl.MouseDoubleClick += TaxesGrid_MouseDoubleClick;
                    TaxesDataGridControl.KeyDown += TaxesGrid_KeyDown;
                }
            };

            LoadData();
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        private void InitializeServices()
        {
            // The code service is built only when none exists yet.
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
        /// Probes the context by reading its Database property. Only ObjectDisposedException counts
        /// as disposed, and any other exception is treated as a live context.
        /// </summary>
        private static bool IsContextDisposed(MasterDbContext? context)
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
                if (_context == null) return;

                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<Tax>().ToList())
                    entry.Reload();

                var tax = _context.Taxes
                    .OrderBy(t => t.Code)
                    .ToList();

                _taxes = new ObservableCollection<Tax>(tax);
                if (TaxesDataGridControl != null)
                {
                    // The first load gives the grid control the collection, the context and the
                    // screen key. Later loads only swap in the new collection.
                    if (TaxesDataGridControl.DataGrid.ItemsSource == null)
                    {
                        TaxesDataGridControl.Initialize(_taxes, _context, "TaxMaster");
                    }
                    else
                    {
                        TaxesDataGridControl.RefreshData(_taxes);
                    }
                }
                UpdateStatus($"Loaded {_taxes.Count} taxes");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading taxes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// Ctrl+Delete requires Ctrl to be the only modifier held, so Ctrl+Shift+Delete is ignored.
        /// Both key handlers call this method.
        /// </summary>
        private void HandleShortcutKey(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.F2: ExecuteNew(); e.Handled = true; break;
                case Key.F3: ExecuteEdit(); e.Handled = true; break;
                case Key.Delete:
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ExecuteDelete();
                        e.Handled = true;
                    }
                    break;
                case Key.F5: ExecuteRefresh(); e.Handled = true; break;
            }
        }

        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                InitializeServices();

                // The edit control shares this window's context, so its saved entity is tracked
                // here too. Saving reloads the list and refocuses the grid, while closing only
                // refocuses it.
                var taxEditControl = new TaxMasterEditControl(_context, ThemeService, _autoCodeService, null,
                    () => { LoadData(); UpdateStatus("Tax created successfully"); FocusDataGrid(); },
                    () => FocusDataGrid());

                MainWindow.CreateChildEditWindow("New Tax", taxEditControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating tax: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            EnsureContext();
            if (_context == null) return;

            var activeGrid = TaxesDataGridControl;
            if (activeGrid != null)
            {
                _selectedTax = activeGrid.DataGrid?.SelectedItem as Tax;
            }

            if (_selectedTax == null)
            {
                MessageBox.Show("Please select a tax to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password is confirmed before the row is looked up.
            if (!ConfirmEditPassword("edit this record"))
            {
                return;
            }

            try
            {
                // Looked up again by Id. If the row has gone, the list is reloaded so the grid
                // stops showing it.
                var tax = _context.Taxes.FirstOrDefault(t => t.Id == _selectedTax.Id);
                if (tax == null)
                {
                    MessageBox.Show("Tax not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var taxEditControl = new TaxMasterEditControl(_context, ThemeService, _autoCodeService, tax,
                    () => { LoadData(); UpdateStatus("Tax updated successfully"); FocusDataGrid(); },
                    () => FocusDataGrid());

                MainWindow.CreateChildEditWindow($"Edit Tax - {tax.Code}", taxEditControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing tax: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            var activeGrid = TaxesDataGridControl;
            if (activeGrid != null)
            {
                _selectedTax = activeGrid.DataGrid?.SelectedItem as Tax;
            }

            if (_selectedTax == null)
            {
                MessageBox.Show("Please select a tax to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
            {
                return;
            }

            // The confirmation names the record by its Name, not its code.
            var result = MessageBox.Show($"Are you sure you want to delete '{_selectedTax.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                EnsureContext();
                if (_context == null) return;
                // The grid item came from a query on this context, so Remove marks that same
                // tracked instance as Deleted.
                _context.Taxes.Remove(_selectedTax);
                _context.SaveChanges();
                LoadData();
                UpdateStatus("Tax deleted successfully");
                FocusDataGrid();
            }
            catch (Exception ex)
            {
                // A failed delete puts the entity back to Unchanged. Otherwise the next
                // SaveChanges on the shared context, including one made from an edit control,
                // would try the delete again.
                if (_context != null && _selectedTax != null && _context.Entry(_selectedTax).State == EntityState.Deleted)
                    _context.Entry(_selectedTax).State = EntityState.Unchanged;
                MessageBox.Show($"Error deleting tax: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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

        private void TaxesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var activeGrid = TaxesDataGridControl;
            if (activeGrid != null)
            {
                _selectedTax = activeGrid.DataGrid?.SelectedItem as Tax;
                if (_selectedTax != null)
                {
                    // For example, code "GST", name "GOODS" and rate 5 show as "Selected: GST -
                    // GOODS (5.00%)".
                    UpdateStatus($"Selected: {_selectedTax.Code} - {_selectedTax.Name} ({_selectedTax.Rate.ToString("N2", CultureInfo.InvariantCulture)}%)");
                }
            }
        }

        private void TaxesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        /// <summary>
        /// Lets F3 and Ctrl+Delete work when the grid receives the key directly.
        /// </summary>
        private void TaxesGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
            else if (e.Key == Key.F3)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            var activeGrid = TaxesDataGridControl;
            if (activeGrid == null) return;
            activeGrid.DataGrid.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the context created by InitializeDatabase. EnsureContext builds a new one
            // if this instance is used again.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
