/*
 * Shows retail doctor records in an EnhancedDataGrid and lets the user create, edit, delete and
 * refresh them through one MasterDbContext kept for the window's life. Every path that touches the
 * database calls EnsureContext first, which rebuilds the context if it is missing or disposed.
 * Create and edit pass that same context to a RetailDoctorMasterEditControl opened as a child
 * window, and its save callback reloads the grid. Edit and delete read the grid's current
 * selection and then ask for a password through the base class; delete also asks for a Yes/No
 * confirmation. The context is disposed when the window closes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class RetailDoctorMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced with a new collection on every LoadData; the constructor's LoadData call fills
        /// it before any handler can read it.
        /// </summary>
        private ObservableCollection<RetailDoctor> _doctors = null!;
        /// <summary>
        /// An entity tracked by the shared context, so delete removes this exact instance; re-read
        /// from the grid before each edit or delete.
        /// </summary>
        private RetailDoctor? _selectedDoctor;
        private MasterDbContext? _context;
        private ThemeService _themeService = null!;

        public RetailDoctorMasterWindow()
        {
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();
            ((FrameworkElement)Content).Loaded += (_, _) =>
            {
                // The Loaded handler runs after the constructor has finished, so these grid
                // handlers are attached only after the first LoadData below.
                if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
                {
                    doctorsGrid.SelectionChanged += DoctorsGrid_SelectionChanged;
                    doctorsGrid.MouseDoubleClick += DoctorsGrid_MouseDoubleClick;
                    doctorsGrid.KeyDown += DoctorsGrid_KeyDown;
                }
            };
            LoadData();
        }

        private void InitializeServices()
        {
            // Keeps a reference to the base class ThemeService so it can be handed to the edit
            // control.
            _themeService = ThemeService;
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Also re-runs InitializeServices, so the theme reference is refreshed along with a
        /// rebuilt context.
        /// </summary>
        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                InitializeServices();
            }
        }

        /// <summary>
        /// Reading the Database property of a disposed EF Core context throws
        /// ObjectDisposedException; any other exception counts as not disposed, so the existing
        /// context is kept.
        /// </summary>
        private static bool IsContextDisposed(MasterDbContext context)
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
            try
            {
                EnsureContext();
                if (_context == null) return;
                // Tracked rows are re-read from the database so that changes made elsewhere show.
                foreach (var entry in _context.ChangeTracker.Entries<RetailDoctor>().ToList())
                    entry.Reload();

                // Rows are sorted by Code, which sets the order shown in the grid.
                var doctorsList = _context.RetailDoctors
                    .OrderBy(d => d.Code)
                    .ToList();

                _doctors = new ObservableCollection<RetailDoctor>(doctorsList);

                if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
                {
                    // The grid is initialized once, with the context and the key
                    // "RetailDoctorMaster"; each later load only passes it the new collection.
                    if (doctorsGrid.DataGrid.ItemsSource == null)
                    {
                        doctorsGrid.Initialize(_doctors, _context, "RetailDoctorMaster");
                    }
                    else
                    {
                        doctorsGrid.RefreshData(_doctors);
                    }
                }

                UpdateStatus($"Loaded {_doctors.Count} retail doctor(s)");
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before.
                MessageBox.Show($"Error loading retail doctors: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// F2 creates, F3 edits, F5 refreshes, and Delete deletes only when Control is the sole
        /// modifier, so Ctrl+Shift+Delete does nothing; any other key is left unhandled.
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
                // Passing null as the doctor puts the control in create mode; on save the grid is
                // reloaded and refocused, and FocusDataGrid is also given as the second callback.
                var editControl = new RetailDoctorMasterEditControl(
                    _context,
                    _themeService,
                    null,
                    (_) =>
                    {
                        LoadData();
                        UpdateStatus("Retail doctor created successfully");
                        FocusDataGrid();
                    },
                    FocusDataGrid
                );

                MainWindow.CreateChildEditWindow("New Retail Doctor", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating retail doctor: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // The selection is read here as well, so the Enter key and the toolbar button act on
            // the row highlighted at that moment.
            if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
            {
                _selectedDoctor = doctorsGrid.DataGrid.SelectedItem as RetailDoctor;
            }

            if (_selectedDoctor == null)
            {
                MessageBox.Show("Please select a retail doctor to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The password is checked before any database work, and a refused password returns
            // silently.
            if (!ConfirmEditPassword("edit this record"))
            {
                return;
            }

            try
            {
                EnsureContext();
                if (_context == null) return;
                // The row is looked up again by Id, so a record deleted elsewhere is caught here
                // and the grid is reloaded instead of opening an editor.
                var currentDoctor = _context.RetailDoctors.FirstOrDefault(d => d.Id == _selectedDoctor.Id);
                if (currentDoctor == null)
                {
                    MessageBox.Show("Retail doctor not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                var editControl = new RetailDoctorMasterEditControl(
                    _context,
                    _themeService,
                    currentDoctor,
                    (_) =>
                    {
                        LoadData();
                        UpdateStatus("Retail doctor updated successfully");
                    },
                    FocusDataGrid
                );

                MainWindow.CreateChildEditWindow($"Edit Retail Doctor - {currentDoctor.Code}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing retail doctor: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
            {
                _selectedDoctor = doctorsGrid.DataGrid.SelectedItem as RetailDoctor;
            }

            if (_selectedDoctor == null)
            {
                MessageBox.Show("Please select a retail doctor to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
            {
                return;
            }

            // The confirmation comes after the password check and names the doctor by Name.
            var result = MessageBox.Show(
                $"Are you sure you want to delete retail doctor '{_selectedDoctor.Name}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                EnsureContext();
                if (_context == null) return;
                // Remove marks the tracked entity Deleted, and SaveChanges sends the delete.
                _context.RetailDoctors.Remove(_selectedDoctor);
                _context.SaveChanges();

                LoadData();
                // Cleared after the reload because the removed entity no longer appears in the new
                // list.
                _selectedDoctor = null;
                UpdateStatus("Retail doctor deleted successfully");
            }
            catch (Exception ex)
            {
                // If saving failed, the entity is still marked Deleted; setting it back to
                // Unchanged stops a later SaveChanges from trying the delete again.
                if (_context != null && _selectedDoctor != null && _context.Entry(_selectedDoctor).State == EntityState.Deleted)
                    _context.Entry(_selectedDoctor).State = EntityState.Unchanged;
                MessageBox.Show($"Error deleting retail doctor: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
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
        /// Keeps _selectedDoctor in step with the grid; a null or non-RetailDoctor selection sets
        /// it to null.
        /// </summary>
        private void DoctorsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
            {
                _selectedDoctor = doctorsGrid.DataGrid.SelectedItem as RetailDoctor;
            }
        }

        private void DoctorsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void DoctorsGrid_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter opens the editor, the same as a double-click, and is marked handled so the
            // grid does not also act on it.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            if (FindName("DoctorsDataGridControl") is EnhancedDataGrid doctorsGrid)
            {
                doctorsGrid.Focus();
            }
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window owns the context, so it is disposed here.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
