/*
 * Shows the city records in an EnhancedDataGrid and lets the user create, edit, delete and refresh
 * them through buttons, F2/F3/F5/Ctrl+Delete, double-click or Enter on the grid. The window holds
 * one MasterDbContext for its whole life, and the selection and auto-code services are built on
 * that same context. EnsureContext rebuilds all three if the context turns out to be disposed.
 * LoadData reads the cities untracked, ordered by code and with their state, then initializes the
 * grid once and refreshes it on later calls. Create and edit run in a child edit window whose save
 * callback reloads the list, and the context is disposed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows;

public partial class CityMasterWindow : BaseMasterWindow
{
    /// <summary>
    /// Current grid rows; replaced with a new collection on every LoadData rather than updated in
    /// place.
    /// </summary>
    private ObservableCollection<City>? _cities;
    /// <summary>
    /// Mirrors the grid selection, but edit and delete re-read it from the grid first, because the
    /// SelectionChanged handler is only attached once the content has loaded.
    /// </summary>
    private City? _selectedCity;
    /// <summary>
    /// Shared by the grid, both services and every edit control opened from this window, so all of
    /// them see the same tracked entities.
    /// </summary>
    private MasterDbContext? _context;
    private MasterSelectionService? _selectionService;
    private AutoCodeService? _autoCodeService;

    public CityMasterWindow()
    {
        InitializeComponent();

        FormName = "City Master";
        
        // The database must be set up before the services, since InitializeServices only builds
        // them when a context exists.
        InitializeDatabase();
        InitializeServices();
        
        // Grid handlers are attached on Loaded, after the LoadData call below has already run.
        // Selection, double-click and Enter therefore only take effect once the content is shown.
        ((FrameworkElement)Content).Loaded += (s, e) =>
        {
            // Hook up EnhancedDataGrid events
            if (FindName("CitiesDataGridControl") is EnhancedDataGrid grid)
            {
                grid.SelectionChanged += CitiesGrid_SelectionChanged;
                grid.MouseDoubleClick += CitiesGrid_MouseDoubleClick;
                grid.KeyDown += CitiesGrid_KeyDown;
            }
        };
        
        LoadData();
    }

    /// <summary>
    /// Both services are bound to the window's context and theme; if the context is null they stay
    /// null.
    /// </summary>
    private void InitializeServices()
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
        _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
    }

    /// <summary>
    /// Called before every database operation so that work done after a disposal gets a fresh
    /// context; the services are rebuilt with it so they never point at the old one.
    /// </summary>
    private void EnsureContext()
    {
        // Check if context is null or disposed
        if (_context == null || IsContextDisposed(_context))
        {
            // Recreate database context
            InitializeDatabase();
            
            // Recreate services for the new context
            if (_context != null)
            {
                var themeService = ThemeService;
                _selectionService = new MasterSelectionService(_context, themeService);
                _autoCodeService = new AutoCodeService(_context, themeService);
            }
        }
    }
    
    /// <summary>
    /// Probes disposal by reading the Database property; only ObjectDisposedException counts as
    /// disposed.
    /// </summary>
    private bool IsContextDisposed(MasterDbContext context)
    {
        if (context == null) return true;
        
        try
        {
            // Try to access a property that would throw if disposed
            _ = context.Database;
            return false;
        }
        catch (ObjectDisposedException)
        {
            return true;
        }
        catch
        {
            // Any other exception is not treated as disposed
            return false;
        }
    }

    private void LoadData()
    {
        try
        {
            EnsureContext();
            if (_context == null) return;

            // Rows are loaded without tracking, so edit and delete fetch the entity again by Id
            // before changing it; the state is included for display.
            var cities = _context.Cities
                .AsNoTracking()
                .Include(c => c.State)
                .OrderBy(c => c.Code)
                .ToList();

            _cities = new ObservableCollection<City>(cities);
            
            var dataGrid = FindName("CitiesDataGridControl") as EnhancedDataGrid;
            if (dataGrid != null)
            {
                // If not initialized, initialize it; otherwise just refresh data
                if (dataGrid.DataGrid.ItemsSource == null)
                {
                    dataGrid.Initialize(_cities, _context, "CityMaster");
                }
                else
                {
                    dataGrid.RefreshData(_cities);
                }
            }
            
            // For example, two rows give "Loaded 2 city(ies)".
            UpdateStatus($"Loaded {cities.Count} city(ies)");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading cities: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Setting Handled during the preview pass keeps the bubbling KeyDown handler from acting
        // on the same key, so a shortcut runs once.
        HandleShortcutKey(e);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        HandleShortcutKey(e);
    }

    /// <summary>
    /// F2 creates, F3 edits, F5 refreshes and Ctrl+Delete deletes. Modifiers must be exactly
    /// Control, so Ctrl+Shift+Delete is ignored, and any other key is left unhandled.
    /// </summary>
    private void HandleShortcutKey(KeyEventArgs e)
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

            // A null city puts the control in create mode; after a save the first callback
            // reloads, reports and refocuses the grid, while the second callback only refocuses.
            var editControl = new CityMasterEditControl(_context, ThemeService, _autoCodeService!, _selectionService, null,
                () => 
                { 
                    LoadData(); 
                    UpdateStatus("City created successfully");
                    // Focus back to DataGrid
                    FocusDataGrid();
                },
                () => FocusDataGrid(),
                null);
            
            MainWindow.CreateChildEditWindow("New City", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error creating city: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        ExecuteNew();
    }

    /// <summary>
    /// Checks run in a fixed order: the selection is taken from the grid, then the password is
    /// confirmed, and only then does the code touch the database.
    /// </summary>
    private void ExecuteEdit()
    {
        // Sync selected item from DataGrid
        if (FindName("CitiesDataGridControl") is EnhancedDataGrid dataGrid)
        {
            _selectedCity = dataGrid.DataGrid.SelectedItem as City;
        }
        
        if (_selectedCity == null)
        {
            MessageBox.Show("Please select a city to edit.", "No Selection", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmEditPassword("edit this record"))
        {
            return;
        }

        try
        {
            EnsureContext();
            if (_context == null) return;

            // This read is tracked, unlike LoadData, so the edit control changes the entity
            // through the shared context. If another user removed the row, the list is reloaded
            // instead.
            var city = _context.Cities
                .Include(c => c.State)
                .FirstOrDefault(c => c.Id == _selectedCity.Id);

            if (city == null)
            {
                MessageBox.Show("City not found.", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadData();
                return;
            }

            // Unlike the create callback, the save callback here does not refocus the grid; only
            // the second callback does.
            var editControl = new CityMasterEditControl(_context, ThemeService, _autoCodeService!, _selectionService, city,
                () => 
                { 
                    LoadData(); 
                    UpdateStatus("City updated successfully");
                },
                () => FocusDataGrid(),
                null);
            
            // For a city with code C01 the title reads "Edit City - C01".
            MainWindow.CreateChildEditWindow($"Edit City - {city.Code}", editControl);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing city: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        ExecuteEdit();
    }

    /// <summary>
    /// Deletion needs a selection, a password and a Yes answer, in that order, before anything is
    /// removed.
    /// </summary>
    private void ExecuteDelete()
    {
        // Sync selected item from DataGrid
        if (FindName("CitiesDataGridControl") is EnhancedDataGrid dataGrid)
        {
            _selectedCity = dataGrid.DataGrid.SelectedItem as City;
        }
        
        if (_selectedCity == null)
        {
            MessageBox.Show("Please select a city to delete.", "No Selection", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmDeletePassword("delete this record")) return;

        var result = MessageBox.Show(
            $"Are you sure you want to delete city '{_selectedCity.Name}'?",
            "Confirm Delete",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            City? city = null;
            try
            {
                EnsureContext();
                if (_context == null) return;

                // The grid's rows are untracked copies, so the city is re-read by Id, removed and
                // saved at once. A save failure is shown to the user and the list is left
                // unchanged.
                city = _context.Cities.FirstOrDefault(c => c.Id == _selectedCity.Id);
                // If the row is already gone nothing is removed, but the list still reloads and
                // the status still reports success.
                if (city != null)
                {
                    _context.Cities.Remove(city);
                    _context.SaveChanges();
                }
                LoadData();
                // The deleted row is no longer in the grid, so the stale reference is dropped.
                _selectedCity = null;
                UpdateStatus("City deleted successfully");
            }
            catch (Exception ex)
            {
                // Returning a Deleted entity to Unchanged keeps a later SaveChanges on the shared
                // context from retrying the failed delete.
                if (_context != null && city != null && _context.Entry(city).State == EntityState.Deleted)
                    _context.Entry(city).State = EntityState.Unchanged;
                MessageBox.Show($"Error deleting city: {ex.Message}", "Error", 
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

    private void CitiesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FindName("CitiesDataGridControl") is EnhancedDataGrid dataGrid)
        {
            // Keeps the selection field in step once the handlers are attached after Loaded.
            _selectedCity = dataGrid.DataGrid.SelectedItem as City;
        }
    }

    private void CitiesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ExecuteEdit();
    }

    private void CitiesGrid_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the editor, and marking it handled stops the grid's own Enter handling.
        if (e.Key == Key.Enter)
        {
            ExecuteEdit();
            e.Handled = true;
        }
    }

    private void FocusDataGrid()
    {
        (FindName("CitiesDataGridControl") as EnhancedDataGrid)?.Focus();
    }

    private void UpdateStatus(string message)
    {
        StatusTextBlock.Text = message;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The window owns the context, so it is disposed here along with the entities it tracks.
        _context?.Dispose();
        base.OnClosed(e);
    }
}
