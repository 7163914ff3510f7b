/*
 * Shows the employees of the master database in a grid and lets the user add, edit, delete and
 * reload them through buttons or shortcut keys. One MasterDbContext belongs to the window from
 * construction until close, and the same context is handed to the grid control and to every edit
 * control. LoadData checks the schema, reads the employees ordered by Code and fills or refreshes
 * the grid. Edit and delete take the grid's selection, ask for a password and then look the row up
 * again through the shared context. Delete is refused for employees the payroll service reports as
 * being on a payroll.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObtaVex.Windows
{
    public partial class EmployeeMasterWindow : BaseMasterWindow
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly PayrollService _payroll;
        /// <summary>
        /// Nullable because OnClosed disposes and clears it. LoadData opens a new context when it
        /// is null, while ExecuteNew, ExecuteEdit and ExecuteDelete simply return.
        /// </summary>
        private MasterDbContext? _context;
        private ObservableCollection<Employee> _employees;
        /// <summary>
        /// Set from the grid selection at the start of ExecuteEdit and ExecuteDelete.
        /// </summary>
        private Employee? _selected;

        public EmployeeMasterWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _payroll = App.Services.GetRequiredService<PayrollService>();
            _context = _databaseManager.GetMasterContext();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _context?.Dispose();
            // Clearing the field after disposal makes LoadData fetch a fresh context instead of
            // querying a disposed one.
            _context = null;
            base.OnClosed(e);
        }

        private void LoadData()
        {
            try
            {
                if (_context == null)
                    _context = _databaseManager.GetMasterContext();
                // Runs before every load, so each refresh also checks the schema.
                MasterDatabaseSchemaUpgrader.EnsureUpToDate(_context);
                // The rows are untracked copies, so edit and delete look the employee up again by
                // Id to get a tracked entity rather than working on the grid item.
                var list = _context.Employees.AsNoTracking().OrderBy(e => e.Code).ToList();
                _employees = new ObservableCollection<Employee>(list);

                // ItemsSource is only null before the first successful load, so Initialize runs
                // once and later loads only swap the data.
                if (EmployeesDataGridControl.DataGrid.ItemsSource == null)
                {
                    EmployeesDataGridControl.Initialize(_employees, _context, "EmployeeMaster");
                }
                else
                    EmployeesDataGridControl.RefreshData(_employees);
                StatusTextBlock.Text = $"Loaded {_employees.Count} employee(s)";
            }
            catch (System.Exception ex)
            {
                // On failure the grid keeps its previous rows and the status text is left
                // unchanged.
                MessageBox.Show("Error loading employees: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// Ctrl+Delete matches only when Control is the sole modifier, so Delete alone or
        /// Ctrl+Shift+Delete falls through unhandled.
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
                LoadData();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();
        private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();
        private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDelete();
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ExecuteNew()
        {
            if (_context == null) return;
            // A null employee puts the edit control in create mode. The callback reloads first,
            // because LoadData writes the "Loaded N" status, and then overwrites it with the saved
            // message.
            MainWindow.CreateChildEditWindow("New Employee", new EmployeeMasterEditControl(_context, null, () =>
            {
                LoadData();
                StatusTextBlock.Text = "Employee saved";
            }));
        }

        private void ExecuteEdit()
        {
            _selected = EmployeesDataGridControl.DataGrid.SelectedItem as Employee;
            if (_selected == null)
            {
                MessageBox.Show("Select an employee to edit.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmEditPassword("edit this record")) return;

            if (_context == null) return;
            // SalaryRevisions is loaded so the edit control receives the employee together with
            // its revisions, tracked on the shared context.
            var fresh = _context.Employees
                .Include(e => e.SalaryRevisions)
                .FirstOrDefault(e => e.Id == _selected.Id);
            // The row may have been removed since the grid was last loaded, so the list is
            // reloaded to drop it.
            if (fresh == null)
            {
                MessageBox.Show("That employee is no longer in the list.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
                LoadData();
                return;
            }
            MainWindow.CreateChildEditWindow("Edit Employee - " + fresh.Code,
                new EmployeeMasterEditControl(_context, fresh, LoadData));
        }

        private void ExecuteDelete()
        {
            _selected = EmployeesDataGridControl.DataGrid.SelectedItem as Employee;
            if (_selected == null)
            {
                MessageBox.Show("Select an employee to delete.", "Employee", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!ConfirmDeletePassword("delete this record")) return;

            try
            {
                // If this check throws, the delete is abandoned before the user is asked to
                // confirm.
                if (_payroll.EmployeeIsOnAPayroll(_selected.Id))
                {
                    MessageBox.Show("This employee is already on a payroll or an attendance sheet. Set a leaving date instead of deleting them.",
                        "Employee", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Employee", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Any answer other than Yes, including closing the box, cancels the delete.
            if (MessageBox.Show($"Delete employee '{_selected.Name}'?", "Employee", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            try
            {
                if (_context == null) return;
                // If the employee is already gone, nothing is removed, but the list is still
                // reloaded.
                var entity = _context.Employees.FirstOrDefault(e => e.Id == _selected.Id);
                if (entity != null)
                {
                    _context.Employees.Remove(entity);
                    try
                    {
                        _context.SaveChanges();
                    }
                    catch
                    {
                        // Salary revisions tracked with the employee were marked deleted by the
                        // cascade, so they are put back as well.
                        foreach (var entry in _context.ChangeTracker.Entries().Where(en => en.State == EntityState.Deleted).ToList())
                            entry.State = EntityState.Unchanged;
                        // Without the revert, the entries would stay marked Deleted on the shared
                        // context, and the next SaveChanges, for example from an edit control,
                        // would try the delete again. The rethrow sends the error to the outer
                        // message box.
                        throw;
                    }
                }
                // Reached after a successful delete or when no matching entity was found.
                LoadData();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message, "Employee", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
