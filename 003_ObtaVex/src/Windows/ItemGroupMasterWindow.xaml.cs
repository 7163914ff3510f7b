/*
 * Lists item groups in a grid control and opens ItemGroupMasterEditControl in child edit windows
 * to create or edit them; deletion happens directly here. The window creates one MasterDbContext,
 * shares it with every edit control it opens, and disposes it on close. EnsureContext builds a new
 * one if it finds it disposed. Shortcut keys and toolbar buttons go through the same Execute
 * methods, and edit and delete first require a password confirmation. When an edit control saves,
 * its callback reloads the grid and returns focus to it.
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

namespace ObtaVex.Windows;

/// <summary>
/// Item Group Master window with DataGrid
/// </summary>
public partial class ItemGroupMasterWindow : BaseMasterWindow
{
    /// <summary>
    /// Rebuilt as a new collection on every LoadData, then handed to the grid.
    /// </summary>
    private ObservableCollection<ItemGroup>? _groups;
    /// <summary>
    /// Re-read from the grid's selected item on selection change and at the start of edit and
    /// delete.
    /// </summary>
    private ItemGroup? _selectedGroup;
    private MasterDbContext? _context;
    private AutoCodeService? _autoCodeService;

    /// <summary>
    /// The context must exist before the auto-code service is built on it. Grid events are hooked
    /// on Loaded, while LoadData runs at once in the constructor.
    /// </summary>
    public ItemGroupMasterWindow()
    {
        InitializeComponent();
        InitializeDatabase();
        InitializeServices();
        ((FrameworkElement)Content).Loaded += (s, e) =>
        {
            if (ItemGroupsDataGridControl != null)
            {
                ItemGroupsDataGridControl.SelectionChanged += ItemGroupsGrid_SelectionChanged;
                ItemGroupsDataGridControl.MouseDoubleClick += ItemGroupsGrid_MouseDoubleClick;
                ItemGroupsDataGridControl.KeyDown += ItemGroupsGrid_KeyDown;
            }
        };
        LoadData();
    }

    private void InitializeDatabase()
    {
        _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
    }

    /// <summary>
    /// Builds the auto-code service only while none exists, bound to the current context.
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
    /// Reading Database on a disposed DbContext throws ObjectDisposedException, which is the only
    /// error treated as disposed. Any other exception counts as still usable.
    /// </summary>
    private static bool IsContextDisposed(MasterDbContext context)
    {
        if (context == null)
            return true;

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

    private void LoadData()
    {
        try
        {
            EnsureContext();
            if (_context == null)
                return;

            // Tracked rows are re-read from the database so that changes made elsewhere show.
            foreach (var entry in _context.ChangeTracker.Entries<ItemGroup>().ToList())
                entry.Reload();

            // This is a tracking query, so rows already tracked come back as the same instances
            // just reloaded, sorted by code.
            var groups = _context.ItemGroups
                .OrderBy(g => g.Code)
                .ToList();

            _groups = new ObservableCollection<ItemGroup>(groups);
            
            // Initialize DataGrid if not already initialized (first load)
            if (ItemGroupsDataGridControl != null)
            {
                // A null ItemsSource marks the first load. Later loads only swap the data.
                if (ItemGroupsDataGridControl.DataGrid.ItemsSource == null)
                {
                    // First time - initialize the DataGrid
                    ItemGroupsDataGridControl.Initialize(_groups, _context, "ItemGroupMaster");
                }
                else
                {
                    // Already initialized - just refresh the data
                    ItemGroupsDataGridControl.RefreshData(_groups);
                }
            }

            UpdateStatus($"Loaded {_groups.Count} item groups");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading item groups: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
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
    /// Called from both key handlers. The first matching key runs its action, marks the event
    /// handled and stops.
    /// </summary>
    private void HandleShortcutKey(KeyEventArgs e)
    {
        // F2 = New Record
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
            ExecuteRefresh();
            e.Handled = true;
            return;
        }

        // Ctrl+Delete = Delete
        if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ExecuteDelete();
            e.Handled = true;
        }
    }

    #region Action Methods (shared by shortcuts and toolbar)

    /// <summary>
    /// Opens the edit control in new-record mode by passing no group. No Id callback is given, only
    /// reload and refocus.
    /// </summary>
    private void ExecuteNew()
    {
        try
        {
            EnsureContext();
            if (_context == null)
                return;

            InitializeServices();

            var saveCallback = new Action(() =>
            {
                LoadData();
                UpdateStatus("Item group created successfully");
                FocusDataGrid();
            });

            var closeCallback = new Action(() => FocusDataGrid());

            // The edit control gets this window's context, so its add goes through the same
            // tracker that LoadData reads.
            var editWindow = new ItemGroupMasterEditControl(_context, ThemeService, _autoCodeService!, null, saveCallback, closeCallback);
            MainWindow.CreateChildEditWindow("New Item Group", editWindow);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error creating item group: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();

    /// <summary>
    /// Order matters: first the selection check, then the password prompt, then a fresh lookup by
    /// Id.
    /// </summary>
    private void ExecuteEdit()
    {
        EnsureContext();
        if (_context == null)
            return;

        if (ItemGroupsDataGridControl != null)
        {
            _selectedGroup = ItemGroupsDataGridControl.DataGrid.SelectedItem as ItemGroup;
        }
        
        if (_selectedGroup == null)
        {
            MessageBox.Show("Please select an item group to edit.", "No Selection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmEditPassword("edit this record"))
            return;

        try
        {
            // If the row has vanished from the database the lookup returns null and the list is
            // reloaded.
            var existingGroup = _context.ItemGroups.FirstOrDefault(g => g.Id == _selectedGroup.Id);
            
            if (existingGroup == null)
            {
                MessageBox.Show("Item group not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadData();
                return;
            }

            var saveCallback = new Action(() =>
            {
                LoadData();
                UpdateStatus("Item group updated successfully");
                FocusDataGrid();
            });

            var closeCallback = new Action(() => FocusDataGrid());

            // Through identity resolution this is the same tracked instance the grid shows, which
            // the edit control modifies on save.
            var editWindow = new ItemGroupMasterEditControl(_context, ThemeService, _autoCodeService!, existingGroup, saveCallback, closeCallback);
            MainWindow.CreateChildEditWindow($"Edit Item Group - {existingGroup.Code}", editWindow);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error editing item group: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();

    /// <summary>
    /// Asks for the password, then a Yes/No confirmation naming the group, and only then removes it
    /// and saves.
    /// </summary>
    private void ExecuteDelete()
    {
        if (ItemGroupsDataGridControl != null)
        {
            _selectedGroup = ItemGroupsDataGridControl.DataGrid.SelectedItem as ItemGroup;
        }
        
        if (_selectedGroup == null)
        {
            MessageBox.Show("Please select an item group to delete.", "No Selection",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!ConfirmDeletePassword("delete this record"))
            return;

        var result = MessageBox.Show($"Are you sure you want to delete '{_selectedGroup.Name}'?", "Confirm Delete",
            MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        try
        {
            EnsureContext();
            if (_context == null)
                return;

            _context.ItemGroups.Remove(_selectedGroup);
            _context.SaveChanges();
            LoadData();
            UpdateStatus("Item group deleted successfully");
            FocusDataGrid();
        }
        catch (Exception ex)
        {
            // Resets an entry left in Deleted state to Unchanged, so a later SaveChanges from this
            // window or an edit control does not retry the delete.
            if (_context != null && _selectedGroup != null && _context.Entry(_selectedGroup).State == EntityState.Deleted)
                _context.Entry(_selectedGroup).State = EntityState.Unchanged;
            MessageBox.Show($"Error deleting item group: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDelete();

    private void ExecuteRefresh()
    {
        LoadData();
        UpdateStatus("Data refreshed");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => ExecuteRefresh();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    #endregion

    /// <summary>
    /// Only a non-null selection updates the status; clearing the selection leaves the previous
    /// text.
    /// </summary>
    private void ItemGroupsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ItemGroupsDataGridControl != null)
        {
            _selectedGroup = ItemGroupsDataGridControl.DataGrid.SelectedItem as ItemGroup;
            if (_selectedGroup != null)
            {
                UpdateStatus($"Selected: {_selectedGroup.Code} - {_selectedGroup.Name}");
            }
        }
    }

    private void ItemGroupsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ExecuteEdit();
    }

    /// <summary>
    /// Grid-level mapping for Ctrl+Delete and F3, matching the window shortcuts.
    /// </summary>
    private void ItemGroupsGrid_KeyDown(object sender, KeyEventArgs e)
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
        ItemGroupsDataGridControl?.DataGrid.Focus();
    }

    private void UpdateStatus(string message)
    {
        StatusTextBlock.Text = message;
    }

    /// <summary>
    /// Disposes the context this window created, which any edit controls it opened also use.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _context?.Dispose();
        base.OnClosed(e);
    }
}
