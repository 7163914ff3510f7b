/*
 * A list window for retail patients, shown in an EnhancedDataGrid. From it the user opens create
 * and edit forms or deletes the selected row. The window owns one database context: it creates it,
 * recreates it if it has been disposed and disposes it on close. It passes that same context to
 * each RetailPatientMasterEditControl it opens in a child edit window. The edit control's save
 * callback runs LoadData, which re-reads the tracked rows and the list so the grid reflects the
 * change. F2, F3, F5 and Ctrl+Delete map to new, edit, refresh and delete.
 */
using System;
using System.Collections.Generic;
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
    public partial class RetailPatientMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced with a new collection on every LoadData, and then handed to the grid.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<RetailPatient> _patients = new();
        /// <summary>
        /// Re-read from the grid's selected item before each edit or delete, and on every selection
        /// change.
        /// </summary>
        private RetailPatient? _selectedPatient;
        /// <summary>
        /// Shared with any open edit controls, and disposed when the window closes.
        /// </summary>
        private MasterDbContext? _context;
        private ThemeService? _themeService;

        public RetailPatientMasterWindow()
        {
            InitializeComponent();
            InitializeDatabase();
            InitializeServices();
            ((FrameworkElement)Content).Loaded += (_, _) =>
            {
                if (FindName("PatientsDataGridControl") is EnhancedDataGrid grid)
                {
                    grid.SelectionChanged += PatientsGrid_SelectionChanged;
                    grid.MouseDoubleClick += PatientsGrid_MouseDoubleClick;
                    grid.KeyDown += PatientsGrid_KeyDown;
                }
            };
            // The first load runs in the constructor, before the content has loaded.
            LoadData();
        }

        private void InitializeServices()
        {
            _themeService = ThemeService;
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        /// <summary>
        /// Called before each database action, so a missing or disposed context is replaced rather
        /// than used.
        /// </summary>
        private void EnsureContext()
        {
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
                InitializeServices();
            }
        }

        private static bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            try
            {
                // Reading Database from a disposed EF Core context throws ObjectDisposedException.
                // Any other exception is treated as not disposed.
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
                foreach (var entry in _context.ChangeTracker.Entries<RetailPatient>().ToList())
                    entry.Reload();

                // All rows are read, ordered by code.
                var patients = _context.RetailPatients
                    .OrderBy(p => p.Code)
                    .ToList();

                _patients = new System.Collections.ObjectModel.ObservableCollection<RetailPatient>(patients);

                if (FindName("PatientsDataGridControl") is EnhancedDataGrid grid)
                {
                    // The grid is initialized the first time, when it has no items source. After
                    // that, later loads only swap in the new collection.
                    if (grid.DataGrid.ItemsSource == null)
                        grid.Initialize(_patients, _context, "RetailPatientMaster");
                    else
                        grid.RefreshData(_patients);
                }

                UpdateStatus($"Loaded {_patients.Count} retail patient(s)");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading retail patients: " + ex.Message, "Error",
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
        /// The preview and bubbling key handlers both route here, and each matched key is marked
        /// handled. Ctrl+Delete needs Control alone, so Ctrl+Shift+Delete is ignored.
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

                // Create mode: after a save the list is reloaded and the grid refocused, and
                // cancelling only refocuses the grid.
                var editControl = new RetailPatientMasterEditControl(
                    _context,
                    _themeService!,
                    null,
                    (patientId) => { LoadData(); UpdateStatus("Retail patient created successfully"); FocusDataGrid(); },
                    () => FocusDataGrid()
                );

                MainWindow.CreateChildEditWindow("New Retail Patient", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating retail patient: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            ExecuteNew();
        }

        private void ExecuteEdit()
        {
            // The grid's current selection takes precedence over the cached field.
            if (FindName("PatientsDataGridControl") is EnhancedDataGrid grid)
                _selectedPatient = grid.DataGrid.SelectedItem as RetailPatient;

            if (_selectedPatient == null)
            {
                MessageBox.Show("Please select a retail patient to edit.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A password confirmation is required before the record is fetched.
            if (!ConfirmEditPassword("edit this record")) return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // The row is looked up again by Id. If it no longer exists, the list is reloaded
                // so the stale row disappears.
                var patient = _context.RetailPatients.FirstOrDefault(p => p.Id == _selectedPatient.Id);
                if (patient == null)
                {
                    MessageBox.Show("Retail patient not found.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadData();
                    return;
                }

                // The edit's save callback reloads the list and updates the status text.
                var editControl = new RetailPatientMasterEditControl(
                    _context,
                    _themeService!,
                    patient,
                    (patientId) => { LoadData(); UpdateStatus("Retail patient updated successfully"); },
                    () => FocusDataGrid()
                );

                MainWindow.CreateChildEditWindow("Edit Retail Patient - " + patient.Code, editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error editing retail patient: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            ExecuteEdit();
        }

        private void ExecuteDelete()
        {
            if (FindName("PatientsDataGridControl") is EnhancedDataGrid grid)
                _selectedPatient = grid.DataGrid.SelectedItem as RetailPatient;

            if (_selectedPatient == null)
            {
                MessageBox.Show("Please select a retail patient to delete.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Delete needs both the password check and a Yes answer.
            if (!ConfirmDeletePassword("delete this record")) return;

            var result = MessageBox.Show(
                "Are you sure you want to delete retail patient '" + _selectedPatient.Name + "'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // Removes the instance that was loaded through this context, and then reloads the
                // list.
                _context.RetailPatients.Remove(_selectedPatient);
                _context.SaveChanges();
                LoadData();
                _selectedPatient = null;
                UpdateStatus("Retail patient deleted successfully");
            }
            catch (Exception ex)
            {
                // After a failed delete, an entity still marked Deleted is reset to Unchanged, so
                // a later SaveChanges on the shared context does not retry the delete.
                if (_context != null && _selectedPatient != null && _context.Entry(_selectedPatient).State == EntityState.Deleted)
                    _context.Entry(_selectedPatient).State = EntityState.Unchanged;
                MessageBox.Show("Error deleting retail patient: " + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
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

        private void PatientsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (FindName("PatientsDataGridControl") is EnhancedDataGrid grid)
                _selectedPatient = grid.DataGrid.SelectedItem as RetailPatient;
        }

        private void PatientsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void PatientsGrid_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
        }

        private void FocusDataGrid()
        {
            (FindName("PatientsDataGridControl") as EnhancedDataGrid)?.Focus();
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnClosed(EventArgs e)
        {
            // The shared context is disposed here, so edit controls opened with it can no longer
            // use it.
            _context?.Dispose();
            base.OnClosed(e);
        }
    }
}
