/*
 * Lists parties in an EnhancedDataGrid and lets the user create, edit and delete them or print an
 * envelope, driven by toolbar buttons, keyboard shortcuts and grid events. Grid loads run on a
 * background thread with their own short-lived context, and a generation counter discards the
 * result of any load that a newer load has overtaken. Edits and deletes go through one window-long
 * MasterDbContext, which EnsureContext rebuilds together with the services built on it when it is
 * missing or disposed, and which OnClosed disposes. Create, edit and delete each reload the grid
 * on success and return focus to its search field.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class PartyMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced with a fresh collection on each successful load and handed to the grid.
        /// </summary>
        private ObservableCollection<Party> _parties = null!;
        private Party? _selectedParty;
        private MasterDbContext? _context;
        private MasterSelectionService? _selectionService;
        private AutoCodeService? _autoCodeService;
        /// <summary>
        /// Bumped at the start of every load; a load applies its result only if its number is still
        /// the latest.
        /// </summary>
        private int _loadGeneration;

        public PartyMasterWindow()
        {
            InitializeComponent();
            FormName = "Party Master";
            InitializeDatabase();
            InitializeServices();
            // Runs the same handler as the Ctrl+F9 shortcut in Window_PreviewKeyDown.
            MainToolbar.AddCustomButton("Envelope", Envelope_Click,
                "Preview and print an envelope for the selected party (Ctrl+F9)");

            // Ensure DataGrid is available and properly initialized
            if (FindName("PartiesDataGridControl") is EnhancedDataGrid dataGrid)
            {
                // Sets the base class field so LoadPartiesAsync can reach the grid without another
                // FindName lookup.
                _dataGridControl = dataGrid; // Ensure BaseMasterWindow reference is set
                dataGrid.SelectionChanged += PartiesGrid_SelectionChanged;
                dataGrid.MouseDoubleClick += PartiesGrid_MouseDoubleClick;
                dataGrid.KeyDown += PartiesGrid_KeyDown;
                // Removing first keeps the handler attached once, even if this code runs again on
                // the same grid.
                dataGrid.DisplayColumnsChanged -= PartyColumnsChanged;
                dataGrid.DisplayColumnsChanged += PartyColumnsChanged;
            }

            // Not awaited: the constructor returns before the data arrives, and LoadPartiesAsync
            // catches its own exceptions.
            LoadPartiesAsync();
        }

        #region Service Initialization

        /// <summary>
        /// Builds the services only when a context exists, so InitializeDatabase has to run before
        /// this.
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

        #endregion

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Recreates the context and both services when the context is missing or disposed, so the
        /// services never hold a dead context.
        /// </summary>
        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                // Reinitialize services when context changes
                if (_context != null)
                {
                    var themeService = ThemeService;
                    _selectionService = new MasterSelectionService(_context, themeService);
                    _autoCodeService = new AutoCodeService(_context, themeService);
                }
            }
        }

        /// <summary>
        /// Reading Database on a disposed context throws ObjectDisposedException; any other
        /// exception is taken to mean the context is still usable.
        /// </summary>
        private bool IsContextDisposed(MasterDbContext? context)
        {
            if (context == null) return true;
            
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
            // The task is discarded, so callers continue at once and the reload finishes later.
            _ = LoadPartiesAsync();
        }

        /// <summary>
        /// Reloads because the query loads only the columns the grid currently displays.
        /// </summary>
        private void PartyColumnsChanged(object? sender, EventArgs e)
        {
            LoadData();
        }

        private async System.Threading.Tasks.Task LoadPartiesAsync()
        {
            // Example: load 1 starts and then load 2 starts, so the counter is 2; when load 1
            // finishes, 1 != 2 and it returns without touching the grid.
            var generation = ++_loadGeneration;
            try
            {
                EnsureContext();
                System.Collections.Generic.IReadOnlyCollection<string> loadColumns =
                    GridListColumns.For<Party>(
                        "PartyMaster",
                        new[] { "Id", "Code", "Name", "IsActive", "ClosingBalance", "LedgerAccountGroup" });

                var list = await System.Threading.Tasks.Task.Run(() =>
                {
                    // A separate context is used because a DbContext must not be used from two
                    // threads and _context belongs to the UI thread; it is disposed when the
                    // lambda returns.
                    using var ctx = new MasterDbContext(DatabaseService.CreateMasterOptions());
                    return PartyListQueryHelper.LoadMasterGrid(ctx, loadColumns);
                });

                if (generation != _loadGeneration)
                    return;

                _parties = new ObservableCollection<Party>(list);
                var enhancedDataGrid = _dataGridControl ?? FindName("PartiesDataGridControl") as EnhancedDataGrid;
                if (enhancedDataGrid != null)
                {
                    // The first load initializes the grid with the window context and the
                    // "PartyMaster" key; later loads only swap in the new rows.
                    if (enhancedDataGrid.DataGrid.ItemsSource == null)
                        enhancedDataGrid.Initialize(_parties, _context, "PartyMaster");
                    else
                        enhancedDataGrid.RefreshData(_parties);
                }
            }
            catch (Exception ex)
            {
                // Errors from a load that a newer one has overtaken are dropped silently.
                if (generation == _loadGeneration)
                    MessageBox.Show($"Error loading parties: {ex.Message}", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Plain Delete is not handled here, so it reaches the grid's KeyDown, which deletes
        /// without Ctrl.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2) { ExecuteNew(); e.Handled = true; }
            else if (e.Key == Key.F3) { ExecuteEdit(); e.Handled = true; }
            else if (e.Key == Key.F5) { Refresh_Click(sender, e); e.Handled = true; }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Envelope_Click(sender, e);
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2) { ExecuteNew(); e.Handled = true; }
            else if (e.Key == Key.F3) { ExecuteEdit(); e.Handled = true; }
            else if (e.Key == Key.F5) { Refresh_Click(sender, e); e.Handled = true; }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        private void Envelope_Click(object sender, RoutedEventArgs e)
        {
            if (FindName("PartiesDataGridControl") is EnhancedDataGrid enhancedDataGrid)
            {
                // Falls back to CurrentItem, so the row holding the focused cell is used when no
                // row is selected.
                _selectedParty = (enhancedDataGrid.DataGrid.SelectedItem as Party)
                                 ?? enhancedDataGrid.DataGrid.CurrentItem as Party;
            }

            if (_selectedParty == null)
            {
                MessageBox.Show("Select a party to print an envelope.", "Envelope",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            PartyEnvelopePrintService.TryPrintEnvelope(_selectedParty.Id);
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

                // Null party with false sets up a new record; the first callback reloads the grid
                // and reports success, while the second only refocuses the grid.
                var editControl = new PartyMasterEditControl(null, _context, false,
                    () => { LoadData(); UpdateStatus("Party created successfully"); FocusDataGrid(); },
                    () => FocusDataGrid(),
                    null,
                    null);
                MainWindow.CreateChildEditWindow("New Party/Account", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating party: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteEdit()
        {
            if (FindName("PartiesDataGridControl") is EnhancedDataGrid enhancedDataGrid)
            {
                // Unlike delete and envelope, edit uses only SelectedItem, with no CurrentItem
                // fallback.
                _selectedParty = enhancedDataGrid.DataGrid.SelectedItem as Party;
            }

            if (_selectedParty == null)
            {
                MessageBox.Show("Please select a party to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmEditPassword("edit this record"))
                return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // The grid row comes from a disposed background context and holds only the grid
                // columns, so the party is read again from the window context with every
                // navigation the edit control needs.
                var party = _context.Parties
                    .Include(p => p.State)
                    .Include(p => p.City)
                    .Include(p => p.Area)
                    .Include(p => p.Root)
                    .Include(p => p.LedgerAccountGroup)
                    .Include(p => p.Category)
                    .Include(p => p.Salesman)
                    .Include(p => p.DeliveryMan)
                    .FirstOrDefault(p => p.Id == _selectedParty.Id);

                // The row was removed after the grid loaded; reloading drops it from the list.
                if (party == null)
                {
                    MessageBox.Show("Party not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new PartyMasterEditControl(party, _context, true,
                    () => { LoadData(); UpdateStatus("Party updated successfully"); FocusDataGrid(); },
                    () => FocusDataGrid(),
                    null,
                    null);
                MainWindow.CreateChildEditWindow($"Edit Party/Account - {party.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing party: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteDelete()
        {
            if (FindName("PartiesDataGridControl") is EnhancedDataGrid enhancedDataGrid)
            {
                _selectedParty = (enhancedDataGrid.DataGrid.SelectedItem as Party)
                                 ?? enhancedDataGrid.DataGrid.CurrentItem as Party;
            }

            if (_selectedParty == null)
            {
                MessageBox.Show("Please select a party to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
                return;

            DeleteSelectedParty();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            ExecuteDelete();
        }

        /// <summary>
        /// Order matters: the usage check and the Yes/No prompt both run before anything is loaded
        /// or removed, so a refusal leaves the context untouched.
        /// </summary>
        private void DeleteSelectedParty()
        {
            if (_selectedParty == null)
            {
                MessageBox.Show("Please select a party to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Id and name are copied because SelectionChanged can reset _selectedParty while the
            // message boxes are open.
            var deleteId = _selectedParty.Id;
            var deleteName = _selectedParty.Name;

            try
            {
                var audit = App.Services?.GetService<AuditTrailService>();
                if (audit != null)
                {
                    // Blocks the UI thread until the check finishes; if no AuditTrailService is
                    // registered, the check is skipped and the delete goes ahead.
                    var (canDelete, block) = audit.CanDeleteParty(deleteId).GetAwaiter().GetResult();
                    if (!canDelete)
                    {
                        MessageBox.Show(block ?? "This party cannot be deleted.",
                            "Cannot Delete", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Could not verify party usage: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // If the usage check itself fails, the delete is refused rather than attempted.
                return;
            }

            if (MessageBox.Show($"Are you sure you want to delete '{deleteName}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // Loads a tracked copy by Id, because Remove needs an entity that this context
                // tracks.
                var party = _context.Parties.FirstOrDefault(p => p.Id == deleteId);
                if (party == null)
                {
                    MessageBox.Show("Party was not found (it may have already been deleted).",
                        "Delete", MessageBoxButton.OK, MessageBoxImage.Information);
                    LoadData();
                    return;
                }

                _context.Parties.Remove(party);
                _context.SaveChanges();

                LoadData();
                // Cleared so later actions cannot act on the party that was just deleted.
                _selectedParty = null;
                UpdateStatus("Party deleted successfully");
                FocusDataGrid();
            }
            catch (Exception ex)
            {
                // The party and any tracked rows the removal cascaded to are kept, not deleted by a
                // later save.
                if (_context != null)
                {
                    // ToList takes a snapshot first, because changing entry states while
                    // enumerating the change tracker is not allowed.
                    foreach (var entry in _context.ChangeTracker.Entries().Where(en => en.State == EntityState.Deleted).ToList())
                        entry.State = EntityState.Unchanged;
                }
                // EF Core wraps the database error in DbUpdateException, so the inner message is
                // the more specific one.
                var msg = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show($"Error deleting party: {msg}\n\n" +
                    "If the party is used in vouchers, invoices, or as a ledger link, delete is blocked.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void FocusDataGrid()
        {
            (FindName("PartiesDataGridControl") as EnhancedDataGrid)?.FocusSearchField();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void PartiesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("PartiesDataGridControl") is EnhancedDataGrid enhancedDataGrid)
            {
                _selectedParty = enhancedDataGrid.DataGrid.SelectedItem as Party;
            }
        }

        private void PartiesGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                ExecuteDelete();
                return;
            }
            if (e.Key == Key.F3) { ExecuteEdit(); return; }
        }

        private void PartiesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The background loads dispose their own contexts, so this one is the only context the
            // window has to release.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
