/*
 * Lists the ledger opening balances of the active financial year in a grid and lets the user add,
 * edit and delete them. LoadData reads balance rows and their bills from the year database, joins
 * them in memory with party names from the master database, and rebuilds the row collection before
 * initializing or refreshing the grid. It runs again after each delete, save, refresh command and
 * change of active year. Edit and delete re-read the entity by id within the active year before
 * acting, so a row that has vanished since the last load triggers a reload.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;

namespace ObtaVex.Windows
{
    public partial class LedgerOpeningBalanceWindow : BaseMasterWindow
    {
        /// <summary>
        /// Replaced with a new collection on each load rather than changed in place, then handed to
        /// the grid.
        /// </summary>
        private ObservableCollection<LedgerOpeningBalanceViewModel> _balances = new();
        /// <summary>
        /// Cached selection used when the grid reports none; reset to null on every load so a row
        /// from an older data set is not reused.
        /// </summary>
        private LedgerOpeningBalanceViewModel? _selectedBalance;
        private readonly IDatabaseManager _databaseManager;

        public LedgerOpeningBalanceWindow()
        {
            InitializeComponent();
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            // The manager's event holds a delegate to this window, so the handler is removed on
            // Closed to stop a closed window from reloading and staying referenced.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            Closed += (_, _) => _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            ((FrameworkElement)Content).Loaded += (_, _) =>
            {
                // Grid events are wired only once the content has loaded; the null check skips
                // wiring when the named grid is absent.
                if (LedgerOpeningBalanceGrid != null)
                {
                    LedgerOpeningBalanceGrid.SelectionChanged += Grid_SelectionChanged;
                    LedgerOpeningBalanceGrid.MouseDoubleClick += Grid_MouseDoubleClick;
                    LedgerOpeningBalanceGrid.KeyDown += Grid_KeyDown;
                }
            };
            LoadData();
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Dispatcher.Invoke runs the reload synchronously on the window's thread, which is
            // required for the grid and status updates if the event is raised from another thread.
            Dispatcher.Invoke(LoadData);
        }

        private void LoadData()
        {
            try
            {
                // Read once so both queries and the year label use the same id.
                var activeFyId = _databaseManager.ActiveFinancialYearId;

                using var yearContext = _databaseManager.GetActiveYearContext();
                using var masterContext = _databaseManager.GetMasterContext();
                // Balances live in the year database and parties in the master database, so names
                // are joined in memory through this id lookup instead of by a query join.
                var parties = masterContext.Parties
                    .AsNoTracking()
                    .ToDictionary(p => p.Id);
                // Label is StartYear, a dash, then the last two digits of EndYear padded to two
                // places; when no year row matches it falls back to "FY #" and the id.
                var activeYear = masterContext.FinancialYears
                    .AsNoTracking()
                    .Where(fy => fy.Id == activeFyId)
                    .Select(fy => $"{fy.StartYear}-{fy.EndYear % 100:D2}")
                    .FirstOrDefault() ?? $"FY #{activeFyId}";

                // AsEnumerable switches to in-memory evaluation after the filtered query with its
                // included bills, so the dictionary lookup and bill sums run on loaded rows.
                var balances = yearContext.LedgerOpeningBalances
                    .Where(x => x.FinancialYearId == activeFyId)
                    .Include(x => x.Bills)
                    .AsEnumerable()
                    .Select(x =>
                    {
                        // A party id missing from the master table yields an empty name instead of
                        // an exception.
                        parties.TryGetValue(x.PartyId, out var p);
                        return new LedgerOpeningBalanceViewModel
                        {
                            Id = x.Id,
                            PartyId = x.PartyId,
                            PartyName = p != null ? p.Name : string.Empty,
                            OpeningAmount = x.OpeningAmount,
                            IsDebit = x.IsDebit,
                            BalanceType = x.BalanceType,
                            Kind = x.IsStockOnly ? "Stock only" : "Books",
                            BillsCount = x.Bills.Count,
                            BillsTotal = x.Bills.Sum(b => b.BillAmount)
                        };
                    })
                    .ToList();

                _balances = new ObservableCollection<LedgerOpeningBalanceViewModel>(balances);
                _selectedBalance = null;

                if (LedgerOpeningBalanceGrid != null)
                {
                    // A null ItemsSource means the grid has not been set up yet, so the first load
                    // passes the collection with its layout key and later loads only swap the
                    // data.
                    if (LedgerOpeningBalanceGrid.DataGrid.ItemsSource == null)
                        LedgerOpeningBalanceGrid.Initialize(_balances, "LedgerOpeningBalanceMaster");
                    else
                        LedgerOpeningBalanceGrid.RefreshData(_balances);
                }

                UpdateStatus($"Loaded {_balances.Count} ledger opening record(s) for {activeYear}.");
            }
            catch (Exception ex)
            {
                // Failures in the queries happen before the fields are replaced, so the previous
                // rows and selection remain.
                MessageBox.Show("Error loading ledger opening balances: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();
        private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();
        private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDelete();
        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void ExecuteNew()
        {
            // A null entity puts the control in create mode; OnSaved and FocusGrid are the
            // callbacks it uses to reload and return focus.
            var editControl = new LedgerOpeningBalanceEditControl(_databaseManager, null, OnSaved, FocusGrid);
            MainWindow.CreateChildEditWindow("New Ledger Opening Balance", editControl);
        }

        private void ExecuteEdit()
        {
            var selected = GetSelectedBalance();
            if (selected == null)
            {
                MessageBox.Show("Please select a record to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The password prompt comes after the selection check, so no prompt appears when
            // nothing is selected.
            if (!ConfirmEditPassword("edit this record")) return;

            var activeFyId = _databaseManager.ActiveFinancialYearId;
            using var context = _databaseManager.GetActiveYearContext();
            // The entity is loaded fresh, limited to the active year and with its bills, so the
            // editor works on stored data rather than on the grid's row.
            var entity = context.LedgerOpeningBalances
                .Where(x => x.FinancialYearId == activeFyId)
                .Include(x => x.Bills)
                .FirstOrDefault(x => x.Id == selected.Id);
            if (entity == null)
            {
                MessageBox.Show("Record not found or already deleted.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                // Reloading removes the stale row from the grid.
                LoadData();
                return;
            }

            using var masterContext = _databaseManager.GetMasterContext();
            // The window title falls back to "Party" when the party row is missing.
            var title = masterContext.Parties.AsNoTracking().FirstOrDefault(p => p.Id == entity.PartyId)?.Name ?? "Party";
            var editControl = new LedgerOpeningBalanceEditControl(_databaseManager, entity, OnSaved, FocusGrid);
            MainWindow.CreateChildEditWindow($"Edit Ledger Opening - {title}", editControl);
        }

        private void ExecuteDelete()
        {
            var selected = GetSelectedBalance();
            if (selected == null)
            {
                MessageBox.Show("Please select a record to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Password, then a Yes/No prompt naming the party; refusing either leaves the data
            // unchanged.
            if (!ConfirmDeletePassword("delete this record")) return;

            if (MessageBox.Show($"Delete opening balance for '{selected.PartyName}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                != MessageBoxResult.Yes)
                return;

            try
            {
                var activeFyId = _databaseManager.ActiveFinancialYearId;
                using var context = _databaseManager.GetActiveYearContext();
                var entity = context.LedgerOpeningBalances
                    .Where(x => x.FinancialYearId == activeFyId)
                    .Include(x => x.Bills)
                    .FirstOrDefault(x => x.Id == selected.Id);
                if (entity == null)
                {
                    MessageBox.Show("Record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    LoadData();
                    return;
                }

                // The bills were included, so they are tracked in this context together with the
                // balance being removed.
                context.LedgerOpeningBalances.Remove(entity);
                context.SaveChanges();
                UpdateStatus("Ledger opening balance deleted successfully.");
                LoadData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error deleting record: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Status is set after LoadData because LoadData writes its own "Loaded" message, which
        /// would otherwise replace this one.
        /// </summary>
        private void OnSaved()
        {
            LoadData();
            FocusGrid();
            UpdateStatus("Ledger opening balance saved.");
        }

        private void FocusGrid()
        {
            LedgerOpeningBalanceGrid?.DataGrid.Focus();
        }

        private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedBalance = GetSelectedBalance();
        }

        /// <summary>
        /// Prefers the grid's current selected row and caches it; otherwise returns the cached row,
        /// which is null after any reload.
        /// </summary>
        private LedgerOpeningBalanceViewModel? GetSelectedBalance()
        {
            if (LedgerOpeningBalanceGrid?.DataGrid.SelectedItem is LedgerOpeningBalanceViewModel selected)
            {
                _selectedBalance = selected;
                return selected;
            }
            return _selectedBalance;
        }

        private void Grid_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
        {
            ExecuteEdit();
        }

        private void Grid_KeyDown(object? sender, KeyEventArgs e)
        {
            // Handled keeps the grid from also acting on Enter, such as moving to the next row.
            if (e.Key == Key.Enter)
            {
                ExecuteEdit();
                e.Handled = true;
            }
            else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
            {
                ExecuteDelete();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both key passes use one handler; once the preview pass marks a key handled, the bubbling
        /// KeyDown handler does not receive it, so each shortcut runs once.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => HandleShortcuts(e);
        private void Window_KeyDown(object sender, KeyEventArgs e) => HandleShortcuts(e);

        private void HandleShortcuts(KeyEventArgs e)
        {
            // F1 goes through KeyboardService.IsKey, while the other keys compare e.Key directly.
            if (KeyboardService.IsKey(e, Key.F1))
            {
                ShowHelp();
                e.Handled = true;
            }
            else if (e.Key == Key.F2)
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
        }

        private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

        private void ShowHelp()
        {
            // The help text is fixed, and the sections are passed with a subtitle to the modal
            // help window.
            var sections = new List<MasterHelpSection>
            {
                new()
                {
                    Title = "How the grid is structured",
                    Points =
                    {
                        "One row per party/account – duplicates are blocked so balances stay canonical.",
                        "Opening Debit / Opening Credit are derived automatically from the single amount you enter.",
                        "Balance shows the net (Dr/Cr) position so you can immediately see which way the account leans.",
                        "Bills Count / Bills Total give a bill-to-bill summary when the balance type is Bill To Bill."
                    }
                },
                new()
                {
                    Title = "Keyboard & toolbar",
                    Points =
                    {
                        "F2 = New, F3 = Edit, Ctrl+Delete = Delete, F5 = Refresh, F1 = Help (this screen).",
                        "Enter on a highlighted row opens it in edit mode; ESC closes the window.",
                        "Search box filters instantly; type to jump, press Down arrow to land in the grid."
                    }
                },
                new()
                {
                    Title = "Balancing logic",
                    Points =
                    {
                        "Only one opening entry is allowed per party – adjust existing records instead of creating duplicates.",
                        "Bill-to-bill parties must have bills whose total equals the opening amount; leave blank to auto-create an OPENING bill.",
                        "Credit/Debit and Balance columns are future-proofed for upcoming ledger movement tables and reports."
                    }
                }
            };

            var content = new MasterHelpContent
            {
                Subtitle = "Feed clean ledger openings that map to your Balance Sheet Head. This screen is the source for balance sheet, P&L, and outstanding reports.",
                Sections = sections
            };

            var helpWindow = new MasterHelpWindow("Ledger Opening Balance - Help", content)
            {
                Owner = DialogContext as Window ?? Window.GetWindow(DialogContext)
            };
            helpWindow.ShowDialog();
        }

        private bool EnsureSelection() => GetSelectedBalance() != null;

        private void UpdateStatus(string text) => StatusTextBlock.Text = text;

        /// <summary>
        /// Holds one grid row; the debit/credit split and the balance text are computed from
        /// OpeningAmount and IsDebit, not stored.
        /// </summary>
        private class LedgerOpeningBalanceViewModel
        {
            public int Id { get; set; }
            public int PartyId { get; set; }
            public decimal OpeningAmount { get; set; }
            public bool IsDebit { get; set; }
            public BalanceType BalanceType { get; set; }
            public int BillsCount { get; set; }
            public decimal BillsTotal { get; set; }

            [System.ComponentModel.DataAnnotations.Display(Name = "Opening Debit")]
            public decimal OpeningDebit => IsDebit ? OpeningAmount : 0m;

            [System.ComponentModel.DataAnnotations.Display(Name = "Opening Credit")]
            public decimal OpeningCredit => IsDebit ? 0m : OpeningAmount;

            [System.ComponentModel.DataAnnotations.Display(Name = "Balance")]
            public string Balance => $"{Math.Abs(NetBalance):0.##} {(NetBalance >= 0 ? "DR" : "CR")}";

            public decimal NetBalance => OpeningDebit - OpeningCredit;

            [System.ComponentModel.DataAnnotations.Display(Name = "Kind")]
            public string Kind { get; set; } = "Books";

            public string PartyName { get; set; } = string.Empty;
        }
    }
}
