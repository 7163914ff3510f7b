/*
 * Lets the user keep the table of financial years in the master database: each year is a 1 Apr to
 * 31 Mar row in a grid, backed by a long-lived MasterDbContext. New proposes a free period and
 * adds a tracked, unsaved row. Delete checks the year's own database for transactions and then
 * removes the row straight from the table. Save checks all rows against each other, writes them
 * with SaveChanges, asks IDatabaseManager to provision a database for each newly added period, and
 * switches the active year if it changed. After a Save or Refresh, the grid is reloaded from the
 * database and unsaved changes are dropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Maintain financial years. The New button proposes the next free year; Save
    /// validates and persists the years, provisions the database of each new year
    /// and then activates the selected year.
    /// </summary>
    public partial class FinancialYearMasterWindow : BaseMasterWindow
    {
        /// <summary>
        /// Bound as the grid's ItemsSource and used as the full set of rows that Save checks, so
        /// rows added by New live here and in the context's tracker until Save.
        /// </summary>
        private ObservableCollection<FinancialYear> _financialYears = null!;
        /// <summary>
        /// Set only by Delete_Click from the grid selection; other methods do not read it.
        /// </summary>
        private FinancialYear _selectedFinancialYear = null!;
        /// <summary>
        /// One context shared by every handler, so rows added by New stay tracked as Added until
        /// Save_Click or a reload clears them; it is disposed in OnClosed.
        /// </summary>
        private MasterDbContext _context = null!;
        /// <summary>Prevents re-entrant Save (autorepeat / double-fire).</summary>
        private bool _saveInProgress;

        /// <summary>
        /// InitializeComponent must run before LoadData, because LoadData writes to the grid and
        /// the status text block it creates.
        /// </summary>
        public FinancialYearMasterWindow()
        {
            InitializeComponent();
            EnableSaveShortcut = false; // Ctrl+S unassigned; Save here is F10
            InitializeDatabase();
            LoadData();
        }

        private void InitializeDatabase()
        {
            _context = new MasterDbContext(DatabaseService.CreateMasterOptions());
        }

        private void EnsureContext()
        {
            // Rebuilds the context when it is missing or has been disposed, so every handler that
            // calls this works on a usable context.
            if (_context == null || IsContextDisposed(_context))
            {
                InitializeDatabase();
            }
        }

        private bool IsContextDisposed(MasterDbContext context)
        {
            if (context == null) return true;
            // Reading the Database property of a disposed context throws ObjectDisposedException;
            // any other exception is counted as not disposed.
            try { _ = context.Database; return false; }
            catch (System.ObjectDisposedException) { return true; }
            catch { return false; }
        }

        /// <summary>
        /// Read-only: read FinancialYears from the master DB and bind them to the
        /// grid. Nothing is saved, created or activated here.
        /// </summary>
        private void LoadData()
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                // Unsaved additions and edits are discarded so the grid and the tracker match the
                // database.
                _context.ChangeTracker.Clear();
                // Sorts the active year first and then the rest by end date, latest first; for
                // example 2024-2025 (active), then 2025-2026, then 2023-2024.
                var list = _context.FinancialYears
                    .OrderByDescending(fy => fy.IsActive)
                    .ThenByDescending(fy => fy.EndDate)
                    .ToList();
                _financialYears = new ObservableCollection<FinancialYear>(list);
                // Swapping in a new collection drops every row that was added but not saved from
                // the grid, matching the tracker that was just cleared.
                FinancialYearsDataGrid.ItemsSource = _financialYears;

                UpdateStatus($"Loaded {_financialYears.Count} financial year(s). Use New (F2) to add, Save (F10) to save.");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error loading financial years: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Proposes a 1 Apr → 31 Mar period: the year before the earliest existing one
        /// if free, otherwise the first gap, otherwise the year after the latest. With
        /// no years, the current financial year.
        /// </summary>
        private static (System.DateTime start, System.DateTime end) SuggestNewFinancialYearPeriod(
            IReadOnlyCollection<FinancialYear> existing)
        {
            // A row with StartYear 0 falls back to the year of its StartDate, so rows whose
            // StartYear was never filled in still count as taken.
            var existingStartYears = existing
                .Select(fy => fy.StartYear > 0 ? fy.StartYear : fy.StartDate.Year)
                .Where(y => y > 0)
                .Distinct()
                .OrderBy(y => y)
                .ToList();

            int startYear;
            // With no years, the current financial year starts in April: on 15 Jan 2025 the month
            // is below 4, giving 2024, so the period is 1 Apr 2024 to 31 Mar 2025; from April 2025
            // on it gives 2025.
            if (existingStartYears.Count == 0)
            {
                var today = System.DateTime.Today;
                startYear = today.Month >= 4 ? today.Year : today.Year - 1;
            }
            else
            {
                var have = new System.Collections.Generic.HashSet<int>(existingStartYears);
                // existingStartYears is sorted ascending, so index 0 is the earliest start year;
                // with {2022, 2023, 2024} this proposes 2021.
                if (!have.Contains(existingStartYears[0] - 1))
                    startYear = existingStartYears[0] - 1;
                else
                {
                    startYear = -1;
                    for (var y = existingStartYears[0] + 1; y < existingStartYears[^1]; y++)
                    {
                        if (!have.Contains(y))
                        {
                            startYear = y;
                            break;
                        }
                    }

                    if (startYear < 0)
                        startYear = existingStartYears[^1] + 1;
                }
            }

            // The period always runs from 1 April of startYear to 31 March of the next year.
            var start = new System.DateTime(startYear, 4, 1);
            var end = new System.DateTime(startYear + 1, 3, 31);
            return (start, end);
        }

        /// <summary>
        /// New button (F2). Proposes the next free year and adds an unsaved row that
        /// can be edited before Save. The row is active when no other year is active.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                EnsureContext();
                if (_context == null) return;

                // Commits any cell still being edited first, so the suggestion and the active
                // check see the dates and flags the user just typed.
                CommitGridEdits();

                var existing = _financialYears?.ToList() ?? new();
                var (start, end) = SuggestNewFinancialYearPeriod(existing);

                // For start 2024 the row is named "2024-2025" and the file is "pharma_2024_25.db";
                // the D2 format pads a two-digit end such as 2009 to "09".
                var newFinancialYear = new FinancialYear
                {
                    Name = $"{start:yyyy}-{end:yyyy}",
                    StartDate = start,
                    EndDate = end,
                    StartYear = start.Year,
                    EndYear = end.Year,
                    DatabaseFileName = $"pharma_{start.Year}_{end.Year % 100:D2}.db",
                    IsActive = !existing.Any(f => f.IsActive)
                };

                // The row is added both to the tracker (as Added, written by the next SaveChanges)
                // and to the grid collection; Save later treats a row with Id 0 as new.
                _context.FinancialYears.Add(newFinancialYear);
                _financialYears ??= new ObservableCollection<FinancialYear>();
                _financialYears.Add(newFinancialYear);
                FinancialYearsDataGrid.SelectedItem = newFinancialYear;
                FinancialYearsDataGrid.ScrollIntoView(newFinancialYear);

                UpdateStatus($"New financial year '{newFinancialYear.Name}' added. Edit if needed, then Save (F10).");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error creating financial year: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Save button (F10) – persists new/edited financial years.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            OnSaveRequested();
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Delete works on whatever row is selected, which may be a saved row or one added by
            // New and not yet saved.
            _selectedFinancialYear = FinancialYearsDataGrid.SelectedItem as FinancialYear;
            if (_selectedFinancialYear == null)
            {
                MessageBox.Show("Please select a financial year to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ConfirmDeletePassword("delete this record"))
                return;

            if (MessageBox.Show($"Are you sure you want to delete financial year '{_selectedFinancialYear.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                EnsureContext();
                if (_context == null) return;

                // Uses the same fallback as the period suggestion: a zero StartYear or EndYear is
                // replaced by the year of the matching date.
                var fyStart = _selectedFinancialYear.StartYear > 0 ? _selectedFinancialYear.StartYear : _selectedFinancialYear.StartDate.Year;
                var fyEnd = _selectedFinancialYear.EndYear > 0 ? _selectedFinancialYear.EndYear : _selectedFinancialYear.EndDate.Year;
                bool hasRelatedData = false;
                try
                {
                    var manager = App.Services.GetService<ObtaVex.Services.Interfaces.IDatabaseManager>();
                    // Only saved rows (Id above 0) are checked. Opening the year's database can
                    // fail, for example when the file is absent; FileNotFoundException and
                    // InvalidOperationException both count as having no related data, so the
                    // delete goes ahead.
                    if (manager != null && _selectedFinancialYear.Id > 0)
                    {
                        using var yearCtx = manager.GetYearContext(fyStart, fyEnd);
                        var fyId = _selectedFinancialYear.Id;
                        // Any one matching row among sales, purchases, stock entries, stock
                        // transfers, ledger opening balances or product opening stocks blocks the
                        // delete; Any stops at the first table with a match.
                        hasRelatedData = yearCtx.SalesInvoices.Any(si => si.FinancialYearId == fyId)
                                      || yearCtx.PurchaseInvoices.Any(pi => pi.FinancialYearId == fyId)
                                      || yearCtx.StockEntries.Any(se => se.FinancialYearId == fyId)
                                      || yearCtx.StockTransfers.Any(st => st.FinancialYearId == fyId)
                                      || yearCtx.LedgerOpeningBalances.Any(lb => lb.FinancialYearId == fyId)
                                      || yearCtx.ProductOpeningStocks.Any(ps => ps.FinancialYearId == fyId);
                    }
                }
                catch (System.IO.FileNotFoundException)
                {
                    hasRelatedData = false;
                }
                catch (System.InvalidOperationException)
                {
                    hasRelatedData = false;
                }

                if (hasRelatedData)
                {
                    MessageBox.Show("This financial year has related transactions/opening balances and cannot be deleted.", "Delete Not Allowed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only this row is deleted; unsaved additions and edits of other rows stay pending
                // until Save validates them. It leaves the tracker and the grid list afterwards.
                var deleteId = _selectedFinancialYear.Id;
                // ExecuteDelete sends the delete to the database at once, outside SaveChanges. An
                // unsaved row (Id 0) has nothing in the database and is only dropped locally.
                if (deleteId > 0)
                    _context.FinancialYears.Where(fy => fy.Id == deleteId).ExecuteDelete();
                // Detaching keeps a later SaveChanges from acting on this row; for an unsaved row
                // it cancels the pending insert.
                _context.Entry(_selectedFinancialYear).State = EntityState.Detached;
                _financialYears?.Remove(_selectedFinancialYear);

                var dbMgr = App.Services.GetService<ObtaVex.Services.Interfaces.IDatabaseManager>();
                // The manager's cached year list is dropped so the deleted year stops appearing
                // there.
                dbMgr?.InvalidateYearsCache();

                UpdateStatus("Financial year deleted successfully");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Error deleting financial year: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            LoadData();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // Shortcuts: F2 (New), F5 (Refresh), F10 (Save).
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F2) { New_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.F5) { Refresh_Click(sender, e); e.Handled = true; return; }
            // Windows delivers F10 as a system key (Key.System with SystemKey F10), so both forms
            // are checked.
            if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                OnSaveRequested();
                e.Handled = true;
            }
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.F2) { New_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.F5) { Refresh_Click(sender, e); e.Handled = true; return; }
            if (e.Key == Key.F10 || (e.Key == Key.System && e.SystemKey == Key.F10))
            {
                OnSaveRequested();
                e.Handled = true;
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _context?.Dispose();
            base.OnClosed(e);
        }

        private void UpdateStatus(string message)
        {
            StatusTextBlock.Text = message;
        }

        /// <summary>
        /// Commits any in-progress DataGrid edit so bound values are current before
        /// validating/saving (Save is usually clicked without leaving the cell).
        /// </summary>
        private void CommitGridEdits()
        {
            // The cell commit pushes the edited value into the bound property, and the row commit
            // ends the row's edit. Without them, a value still being edited when Save is pressed
            // would be missed by validation.
            FinancialYearsDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            FinancialYearsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }

        /// <summary>
        /// Runs the save. Guarded against re-entrancy so autorepeat/double-routing
        /// can't run the save twice.
        /// </summary>
        protected override void OnSaveRequested()
        {
            // _saveInProgress is set at the start of SaveFinancialYearsAsync, before its first
            // await, so a second F10 or click during provisioning returns here without starting a
            // second save.
            if (_saveInProgress) return;
            // SaveFinancialYearsAsync owns the try/catch and the _saveInProgress reset.
            _ = SaveFinancialYearsAsync();
        }

        /// <summary>
        /// Validates the year table (dates present and ordered, unique names and
        /// periods, exactly one active year, non-overlapping periods), persists it to
        /// the master DB, provisions the database of each new year and activates the
        /// selected year.
        /// </summary>
        private async Task SaveFinancialYearsAsync()
        {
            // The finally block always clears this flag and restores the cursor saved on the next
            // line, whether the save succeeds, fails validation or throws.
            _saveInProgress = true;
            var previousCursor = System.Windows.Input.Mouse.OverrideCursor;
            try
            {
                EnsureContext();
                if (_context == null) return;

                CommitGridEdits();

                if (_financialYears == null || _financialYears.Count == 0)
                {
                    MessageBox.Show("No financial years to save.", "Info", MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                var years = _financialYears.ToList();
                foreach (var fy in years)
                {
                    // A default DateTime means the date was never set. Each check throws
                    // InvalidOperationException, which the catch below turns into a message box
                    // and stops before anything is written.
                    if (fy.StartDate == default)
                        throw new System.InvalidOperationException("Financial year start date is required.");
                    if (fy.EndDate == default)
                        throw new System.InvalidOperationException("Financial year end date is required.");

                    // StartYear, EndYear and the file name are always rebuilt from the dates, so
                    // edited dates take effect; for 1 Apr 2023 to 31 Mar 2024 the file is
                    // "pharma_2023_24.db". These writes stay on the tracked rows even if a later
                    // check throws.
                    fy.StartYear = fy.StartDate.Year;
                    fy.EndYear = fy.EndDate.Year;
                    fy.DatabaseFileName = $"pharma_{fy.StartYear}_{fy.EndYear % 100:D2}.db";

                    // A blank name is filled from the two date years, such as "2023-2024".
                    if (string.IsNullOrWhiteSpace(fy.Name))
                        fy.Name = $"{fy.StartDate:yyyy}-{fy.EndDate:yyyy}";

                    if (fy.EndDate < fy.StartDate)
                        throw new System.InvalidOperationException(
                            $"End date cannot be before start date for '{fy.Name}'.");
                }

                // Periods of rows not yet saved get their database provisioned after save.
                var newPeriods = years.Where(fy => fy.Id == 0)
                                      .Select(fy => (fy.StartYear, fy.EndYear))
                                      .ToHashSet();

                // Names are compared trimmed and case-insensitively, so "2024-2025" and "
                // 2024-2025" count as duplicates.
                var nameDupes = years.GroupBy(fy => fy.Name.Trim(), System.StringComparer.OrdinalIgnoreCase)
                                     .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (nameDupes.Count > 0)
                    throw new System.InvalidOperationException(
                        "Duplicate financial year name(s): " + string.Join(", ", nameDupes) + ".");

                // Two rows with the same start and end years are rejected even when their names
                // differ, since they would map to the same database file name.
                var periodDupes = years.GroupBy(fy => (fy.StartYear, fy.EndYear))
                                       .Where(g => g.Count() > 1).Select(g => $"{g.Key.StartYear}-{g.Key.EndYear}").ToList();
                if (periodDupes.Count > 0)
                    throw new System.InvalidOperationException(
                        "Duplicate financial year period(s): " + string.Join(", ", periodDupes) + ".");

                // Exactly one row must be active: zero and two or more both stop the save.
                var activeCount = years.Count(fy => fy.IsActive);
                if (activeCount > 1)
                    throw new System.InvalidOperationException(
                        "Only one financial year can be marked as Active at a time.");
                if (activeCount == 0)
                    throw new System.InvalidOperationException(
                        "At least one financial year must be marked Active.");

                // Once rows are sorted by start date, checking neighbouring pairs is enough. If a
                // row overlaps any later row, it also overlaps the next one, whose start lies
                // between them. An end of 31 Mar 2025 followed by a start of 1 Apr 2025 passes;
                // equal dates fail.
                var ordered = years.OrderBy(fy => fy.StartDate).ToList();
                for (var i = 0; i < ordered.Count - 1; i++)
                {
                    var cur = ordered[i];
                    var next = ordered[i + 1];
                    if (cur.EndDate >= next.StartDate)
                        throw new System.InvalidOperationException(
                            $"Financial years '{cur.Name}' and '{next.Name}' have overlapping date ranges.");
                }

                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                UpdateStatus("Saving financial years...");
                // Writes all pending inserts and edits to the master database in one call; every
                // check above has passed by this point.
                _context.SaveChanges();

                // Provision the new year databases now so the year can be switched to
                // without restarting the application.
                var dbManager = App.Services.GetService<ObtaVex.Services.Interfaces.IDatabaseManager>();
                if (dbManager != null)
                {
                    // Rows are matched by period, not Id, because the new rows no longer count as
                    // unsaved after SaveChanges.
                    var toCreate = years.Where(fy => newPeriods.Contains((fy.StartYear, fy.EndYear))).ToList();
                    if (toCreate.Count > 0)
                    {
                        UpdateStatus($"Provisioning {toCreate.Count} year database(s)...");
                        foreach (var fy in toCreate)
                            await dbManager.CreateYearDatabase(fy.StartYear, fy.EndYear).ConfigureAwait(true);
                    }
                    dbManager.InvalidateYearsCache();

                    // Validation guaranteed exactly one active row, so First cannot fail here.
                    var active = years.First(fy => fy.IsActive);
                    // The switch and the flag sync run only when the manager's active year differs
                    // from the one marked active in the grid.
                    if (dbManager.ActiveFinancialYearId != active.Id)
                    {
                        await dbManager.SwitchActiveYear(active.StartYear, active.EndYear).ConfigureAwait(true);

                        // Task.Run keeps the synchronous flag update off the UI thread while the
                        // window waits for it.
                        await System.Threading.Tasks.Task.Run(() =>
                            ObtaVex.Services.FinancialYearStartupService.SyncDatabaseActiveFlag(active.Id)).ConfigureAwait(true);
                    }
                }

                // Refresh the main window year switcher.
                if (System.Windows.Application.Current?.MainWindow is MainWindow main)
                    main.RefreshFinancialYearSwitcher();

                UpdateStatus("Financial years saved successfully. New years are ready to use from the year switcher.");
                MessageBox.Show(
                    "Financial years saved." + System.Environment.NewLine + System.Environment.NewLine
                    + "You can switch year from the main window year selector." + System.Environment.NewLine
                    + "Prior years start empty — enter opening balances or import data as needed.",
                    "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloading clears the tracker and rebinds the grid, so rows now show their
                // database Ids and the saved order.
                LoadData();
            }
            catch (System.Exception ex)
            {
                // The inner exception's message is shown when there is one, since errors from
                // saving usually come wrapped; otherwise the top-level message.
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Save Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateStatus("Save failed.");
            }
            finally
            {
                System.Windows.Input.Mouse.OverrideCursor = previousCursor;
                _saveInProgress = false;
            }
        }
    }
}
