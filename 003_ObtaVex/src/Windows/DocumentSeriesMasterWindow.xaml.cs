/*
 * Shows and edits the document number series stored in the active financial-year database, bound
 * to a grid the user edits directly. The window fetches a year context from IDatabaseManager, runs
 * DocumentSeriesDefaults.EnsureAll on it, then loads the series ordered by document type and
 * prefix into an observable collection. New rows are only tracked by the context until F10 or Save
 * calls SaveChanges, while Delete saves at once. Refresh swaps in a fresh context, so any tracked
 * but unsaved rows or edits are discarded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using ObtaVex.Services;
using DocumentType = ObtaVex.Models.DocumentType;
using DocumentSeries = ObtaVex.Models.DocumentSeries;
using SeriesResetFrequency = ObtaVex.Models.SeriesResetFrequency;
using ObtaVex.Services.Interfaces;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows.Controls;
using System.Collections.ObjectModel;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Holds grid view settings to be applied: view preferences, column configurations, filters
    /// keyed by string, and a totals flag that is on by default.
    /// </summary>
    public class SettingsAppliedEventArgs : EventArgs
    {
        public ObtaVex.Models.GridViewPreferences ViewPreferences { get; set; }
        public List<ObtaVex.Models.DataGridColumnConfig> ColumnConfigs { get; set; } = new();
        public Dictionary<string, string> Filters { get; set; } = new();
        public bool ShowTotals { get; set; } = true;
    }
}
namespace ObtaVex.Windows
{
    public static class DocumentTypeValues
    {
        /// <summary>
        /// Calls Enum.GetValues on every access, so each read returns a new array of all
        /// DocumentType values.
        /// </summary>
        public static Array All => Enum.GetValues(typeof(ObtaVex.Models.DocumentType));
    }
    /// <summary>
    /// Document Series Master Window - CRUD operations for document number series per FY
    /// </summary>
    public partial class DocumentSeriesMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Observable so that rows added or removed here appear in SeriesDataGrid at once; it is
        /// replaced whole on each load.
        /// </summary>
        private ObservableCollection<DocumentSeries> _seriesList;
        private DocumentSeries? _selected;

        // Database context
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// Shared by every handler and replaced by InitializeDatabase; stays null if the database
        /// manager has no active year context, and each handler then returns early.
        /// </summary>
        private YearDbContext? _yearContext;

        public DocumentSeriesMasterWindow()
        {
            InitializeComponent();
            
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // The context has to exist before LoadData runs, because LoadData returns without
            // loading when it is null.
            InitializeDatabase();
            
            LoadData();
        }

        private void InitializeDatabase()
        {
            // Disposes the old context before fetching a new one, which drops any pending Added or
            // Modified entities it was tracking.
            _yearContext?.Dispose();
            _yearContext = _databaseManager.GetActiveYearContext();
        }

        private void EnsureContext()
        {
            // Re-fetches only when there is no context, so an existing context and its pending
            // changes are kept between calls.
            if (_yearContext == null)
            {
                InitializeDatabase();
            }
        }

        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_yearContext == null) return;

                // Ensure all document types have series
                DocumentSeriesDefaults.EnsureAll(_yearContext);

                var series = _yearContext.DocumentSeries
                    .OrderBy(s => s.DocumentType)
                    .ThenBy(s => s.Prefix)
                    .ToList();

                // A new collection replaces the old one, so rows that exist only in memory vanish
                // from the grid even though the old context may still track them.
                _seriesList = new ObservableCollection<DocumentSeries>(series);
                SeriesDataGrid.ItemsSource = _seriesList;
                UpdateStatus($"Loaded {_seriesList.Count} series");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading series: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Toolbar Event Handlers
        private void New_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureContext();
                if (_yearContext == null) return;

                // Fixed defaults for every new row (sales invoice, prefix "SA", padding 5, yearly
                // reset); the user changes them in the grid before saving.
                var newSeries = new DocumentSeries
                {
                    DocumentType = DocumentType.SalesInvoice,
                    Prefix = "SA",
                    PadLength = 5,
                    ResetFrequency = SeriesResetFrequency.FinancialYear,
                    AccountEffect = true,
                    StockEffect = true,
                    IsActive = true
                };

                // Puts the entity in the Added state without saving; OnSaveRequested's SaveChanges
                // inserts it later.
                _yearContext.DocumentSeries.Add(newSeries);
                if (_seriesList == null)
                {
                    _seriesList = new ObservableCollection<DocumentSeries>();
                }
                _seriesList.Add(newSeries);
                SeriesDataGrid.SelectedItem = newSeries;
                SeriesDataGrid.ScrollIntoView(newSeries);
                UpdateStatus("New series added. Edit fields and press F10 to save.");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating series: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            OnSaveRequested();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Selection is captured once here, so later clicks on other rows do not change which
            // series is deleted.
            _selected = SeriesDataGrid.SelectedItem as DocumentSeries;
            if (_selected == null)
            {
                MessageBox.Show("Please select a series to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
                return;

            var result = MessageBox.Show(
                $"Delete series '{_selected.Prefix}{_selected.Suffix}' for {_selected.DocumentType}?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                EntityState? priorState = null;
                try
                {
                    EnsureContext();
                    if (_yearContext == null) return;

                    // Records the entity's tracking state so that a failed save can put it back,
                    // keeping it from being removed by a later SaveChanges call.
                    priorState = _yearContext.Entry(_selected).State;

                    _yearContext.DocumentSeries.Remove(_selected);
                    _yearContext.SaveChanges();
                    _seriesList?.Remove(_selected);
                    UpdateStatus("Series deleted successfully.");
                }
                catch (Exception ex)
                {
                    if (priorState.HasValue && _yearContext != null)
                    {
                        // Restores the pre-delete state; the row is still in _seriesList because
                        // removal from the list only happens after a successful save.
                        _yearContext.Entry(_selected).State = priorState.Value;
                    }
                    MessageBox.Show($"Error deleting series: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A new context is taken so the reload reads current database values, discarding
            // unsaved grid edits and new rows.
            InitializeDatabase();
            LoadData();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                New_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.F5)
            {
                Refresh_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                OnSaveRequested();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same key map as the preview handler; setting Handled there means this bubbling handler
        /// only sees these keys if the preview one did not run.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2) 
            { 
                New_Click(sender, e); 
                e.Handled = true; 
            }
            else if (e.Key == Key.F5) 
            { 
                Refresh_Click(sender, e); 
                e.Handled = true; 
            }
            else if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10)) 
            { 
                OnSaveRequested(); 
                e.Handled = true; 
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _yearContext?.Dispose();
            base.OnClosed(e);
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        protected override void OnSaveRequested()
        {
            try
            {
                EnsureContext();
                if (_yearContext == null) return;

                // Commits the row still being edited so its values reach the entity before
                // SaveChanges; without it the last edited row would not be saved.
                SeriesDataGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
                if (_seriesList == null || _seriesList.Count == 0)
                {
                    MessageBox.Show("Nothing to save.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Persists every change the context tracks at once: new rows, edited cells and
                // nothing else.
                _yearContext.SaveChanges();
                UpdateStatus("Series saved successfully.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
