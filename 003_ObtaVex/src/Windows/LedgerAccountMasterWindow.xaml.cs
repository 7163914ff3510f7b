/*
 * Lists parties whose ledger account group exists and is not coded "1000" or "2000", tags each
 * with the system ledger roles mapped to it, and drives create, edit, delete-or-deactivate,
 * reactivate, refresh and system-mapping actions from shortcut keys, toolbar clicks and grid
 * gestures. One MasterDbContext held in a field is shared by list loading, the grid, the child
 * edit controls and reactivation. EnsureContext rebuilds that context, together with
 * AutoCodeService, whenever it is missing or disposed, and OnClosed disposes it. Child edit
 * windows get callbacks that reload the list and return focus to the grid. Actions read the
 * current grid selection through TryGetSelectedRow before they act.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Controls;
using ObtaVex.Models;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace ObtaVex.Windows
{
    public partial class LedgerAccountMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced by a new collection on each successful LoadData and then handed to the grid.
        /// </summary>
        private ObservableCollection<LedgerAccountListRow> _ledgerAccounts;
        /// <summary>
        /// Last known selected row, updated on grid selection changes and by TryGetSelectedRow, and
        /// cleared after a successful delete.
        /// </summary>
        private LedgerAccountListRow? _selectedRow;
        /// <summary>
        /// Owned by this window: passed to the grid and to every child edit control, and disposed
        /// in OnClosed.
        /// </summary>
        private MasterDbContext? _context;
        private AutoCodeService? _autoCodeService;
        private LedgerAccountService? _ledgerAccountService;
        private ISystemLedgerAccountService? _systemLedgerService;

        public LedgerAccountMasterWindow()
        {
            InitializeComponent();
            InitializeServices();
            InitializeDatabase();

            // Grid events are wired on Loaded, after the template exists, while data is loaded in
            // the constructor; so selection and double-click handlers are absent until the content
            // is shown.
            ((FrameworkElement)Content).Loaded += (_, _) =>
            {
                if (FindName("LedgerAccountsDataGridControl") is EnhancedDataGrid grid)
                {
                    grid.SelectionChanged += Grid_SelectionChanged;
                    grid.MouseDoubleClick += Grid_MouseDoubleClick;
                    grid.KeyDown += Grid_KeyDown;
                }
            };

            LoadData();
        }

        private void InitializeServices()
        {
            // If no IDatabaseManager is registered, both services stay null, so LoadData,
            // ExecuteNew, ExecuteEdit and ExecuteDeleteOrDeactivate return without doing anything.
            var dbManager = App.Services.GetService(typeof(IDatabaseManager)) as IDatabaseManager;
            if (dbManager != null)
            {
                _ledgerAccountService = new LedgerAccountService(dbManager);
                _systemLedgerService = App.Services.GetService(typeof(ISystemLedgerAccountService)) as ISystemLedgerAccountService;
            }
        }

        private void InitializeDatabase()
        {
            // AutoCodeService is rebuilt with each new context, so it never holds a context that
            // has been replaced.
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
            var themeService = ThemeService;
            _autoCodeService = new AutoCodeService(_context, themeService);
        }

        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
            }
        }

        /// <summary>
        /// Touching Database on a disposed EF Core context throws ObjectDisposedException, and that
        /// is the only case reported as disposed; any other exception counts as still usable.
        /// </summary>
        private static bool IsContextDisposed(MasterDbContext context)
        {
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
                if (_context == null || _ledgerAccountService == null)
                    return;

                // Runs before the mappings are read, so any default settings it adds appear in
                // this load's role column.
                _systemLedgerService?.EnsureDefaults();

                // All settings are read into memory and grouped client-side by PartyId; a party
                // with two settings gets both role display names joined as "First, Second".
                var systemMappings = _context.SystemLedgerAccountSettings
                    .AsNoTracking()
                    .ToList()
                    .GroupBy(s => s.PartyId)
                    .ToDictionary(
                        g => g.Key,
                        g => string.Join(", ", g.Select(x => SystemLedgerRoleNames.GetDisplayName(x.Role))));

                // AsNoTracking keeps these list rows out of the shared context's change tracker,
                // which edit and reactivate use for tracked entities.
                var dealers = _context.Parties
                    .AsNoTracking()
                    .Include(a => a.LedgerAccountGroup)
                    .Where(a => a.LedgerAccountGroup != null && 
                               a.LedgerAccountGroup.Code != "1000" && a.LedgerAccountGroup.Code != "2000")
                    .OrderBy(a => a.Code)
                    .Select(a => new LedgerAccountListRow
                    {
                        Id = a.Id,
                        Code = a.Code,
                        Name = a.Name,
                        GroupCode = a.LedgerAccountGroup!.Code,
                        GroupName = a.LedgerAccountGroup.Name,
                        IsSystemAccount = a.IsSystemAccount,
                        IsActive = a.IsActive
                    })
                    .ToList();

                // overlay MappedRoles
                foreach (var r in dealers)
                {
                    // Parties with no system mapping keep the row's default MappedRoles value.
                    if (systemMappings.TryGetValue(r.Id, out var roles))
                        r.MappedRoles = roles;
                }

                _ledgerAccounts = new ObservableCollection<LedgerAccountListRow>(dealers);

                if (FindName("LedgerAccountsDataGridControl") is EnhancedDataGrid grid)
                {
                    // The first load binds the grid to the collection, the context and the
                    // "LedgerAccountMaster" key; later loads only swap in the new collection.
                    if (grid.DataGrid.ItemsSource == null)
                    {
                        grid.Initialize(_ledgerAccounts, _context, "LedgerAccountMaster");
                    }
                    else
                    {
                        grid.RefreshData(_ledgerAccounts);
                    }
                }

                UpdateStatus($"Loaded {_ledgerAccounts.Count} ledger account(s)");
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before.
                MessageBox.Show($"Error loading ledger accounts: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Runs before the focused grid sees the key, so these shortcuts work wherever focus is
            // inside the window.
            HandleShortcutKey(e);
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Uses the same mapping as the preview handler; keys marked handled there do not
            // normally arrive here again.
            HandleShortcutKey(e);
        }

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
                case Key.Delete:
                    // Needs exactly Control: Ctrl+Shift+Delete does not match, and a plain Delete
                    // is left unhandled for the focused control.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        ExecuteDeleteOrDeactivate();
                        e.Handled = true;
                    }
                    break;
                case Key.F5:
                    ExecuteRefresh();
                    e.Handled = true;
                    break;
                case Key.F6:
                    ExecuteSystemMapping();
                    e.Handled = true;
                    break;
            }
        }

        private void ExecuteNew()
        {
            try
            {
                EnsureContext();
                if (_context == null || _ledgerAccountService == null || _systemLedgerService == null)
                    return;

                // A null account puts the control in create mode; the first callback runs after a
                // save, and the second only returns focus to the grid.
                var editControl = new LedgerAccountMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService!,
                    _ledgerAccountService,
                    _systemLedgerService,
                    null,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("Ledger account created successfully");
                        FocusDataGrid();
                    },
                    () => FocusDataGrid());

                MainWindow.CreateChildEditWindow("New Ledger Account", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating ledger account: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteEdit()
        {
            // The selection is checked before the password prompt, so no prompt appears when
            // nothing is selected.
            if (!TryGetSelectedRow(out var row))
                return;

            if (!ConfirmEditPassword("edit this record")) return;

            try
            {
                EnsureContext();
                if (_context == null || _ledgerAccountService == null || _systemLedgerService == null)
                    return;

                // Loaded tracked from the shared context so the edit control works on the same
                // tracked entity; if the row no longer exists, the list is reloaded to drop it.
                var account = _context.Parties.FirstOrDefault(a => a.Id == row!.Id);
                if (account == null)
                {
                    MessageBox.Show("Ledger account not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new LedgerAccountMasterEditControl(
                    _context,
                    ThemeService,
                    _autoCodeService!,
                    _ledgerAccountService,
                    _systemLedgerService,
                    account,
                    () =>
                    {
                        // Unlike the create callback, this does not refocus the grid after saving.
                        LoadData();
                        UpdateStatus("Ledger account updated successfully");
                    },
                    () => FocusDataGrid());

                MainWindow.CreateChildEditWindow($"Edit Ledger Account - {account.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing ledger account: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteDeleteOrDeactivate()
        {
            if (!TryGetSelectedRow(out var row))
                return;

            if (_ledgerAccountService == null)
                return;

            if (!ConfirmDeletePassword("delete this record")) return;

            // The password is asked once; the deactivate fallback below runs without a second
            // prompt.
            if (_ledgerAccountService.TryDelete(row!.Id, out var message))
            {
                LoadData();
                _selectedRow = null;
                UpdateStatus($"Ledger account '{row.Name}' deleted");
                return;
            }

            // The service's refusal text leads the prompt, e.g. "message\n\nWould you like to
            // deactivate this account instead?".
            var result = MessageBox.Show(
                $"{message}\n\nWould you like to deactivate this account instead?",
                "Cannot Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            if (_ledgerAccountService.TryDeactivate(row.Id, out var deactivateMessage))
            {
                LoadData();
                UpdateStatus($"Ledger account '{row.Name}' deactivated");
            }
            else
            {
                MessageBox.Show(deactivateMessage, "Cannot Deactivate",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Unlike edit and delete, reactivation asks for no password.
        /// </summary>
        private void ExecuteReactivate()
        {
            if (!TryGetSelectedRow(out var row))
                return;

            EnsureContext();
            if (_context == null)
                return;

            try
            {
                var account = _context.Parties.FirstOrDefault(a => a.Id == row!.Id);
                if (account == null)
                    return;
                // Reload overwrites the tracked entity with database values, discarding pending
                // changes left in the shared context, so the IsActive check reflects what is
                // stored.
                _context.Entry(account).Reload();

                if (account.IsActive)
                {
                    MessageBox.Show("Selected account is already active.", "Info",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                account.IsActive = true;
                account.ModifiedDate = DateTime.Now;
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // Restoring original values and marking the entry Unchanged keeps the failed
                    // change out of any later SaveChanges on the shared context; the rethrow
                    // reaches the outer catch, which shows the error.
                    var entry = _context.Entry(account);
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                    throw;
                }
                LoadData();
                UpdateStatus($"Ledger account '{account.Name}' reactivated");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error reactivating ledger account: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExecuteSystemMapping()
        {
            try
            {
                EnsureContext();
                if (_context == null || _systemLedgerService == null)
                    return;

                // Saving mappings reloads the list so the roles column reflects the new
                // assignments.
                var editControl = new SystemLedgerMappingControl(
                    _context,
                    _systemLedgerService,
                    () =>
                    {
                        LoadData();
                        UpdateStatus("System ledger mappings updated");
                    },
                    () => FocusDataGrid());

                MainWindow.CreateChildEditWindow("System Ledger Mapping", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening system mapping: {ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reads the grid's selection fresh when the grid is found, otherwise falls back to the
        /// cached row; a null result warns the user and returns false with a null row.
        /// </summary>
        private bool TryGetSelectedRow(out LedgerAccountListRow? row)
        {
            if (FindName("LedgerAccountsDataGridControl") is EnhancedDataGrid grid)
            {
                _selectedRow = grid.DataGrid.SelectedItem as LedgerAccountListRow;
            }

            if (_selectedRow == null)
            {
                MessageBox.Show("Please select a ledger account.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                row = null;
                return false;
            }

            row = _selectedRow;
            return true;
        }

        // Toolbar handlers
        private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();
        private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();
        private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDeleteOrDeactivate();
        private void Refresh_Click(object sender, RoutedEventArgs e) => ExecuteRefresh();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        private void SystemMapping_Click(object sender, RoutedEventArgs e) => ExecuteSystemMapping();
        private void Reactivate_Click(object sender, RoutedEventArgs e) => ExecuteReactivate();

        private void ExecuteRefresh()
        {
            LoadData();
            UpdateStatus("Data refreshed");
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("LedgerAccountsDataGridControl") is EnhancedDataGrid grid)
            {
                // Caches the row so actions still have a selection when the grid lookup later
                // fails.
                _selectedRow = grid.DataGrid.SelectedItem as LedgerAccountListRow;
            }
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Goes through the same selection and password checks as F3.
            ExecuteEdit();
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the selected row for editing; marking it handled stops the grid from
            // processing the key further.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            if (FindName("LedgerAccountsDataGridControl") is EnhancedDataGrid grid)
            {
                grid.Focus();
            }
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Disposes the context shared with the grid and child edit controls.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
