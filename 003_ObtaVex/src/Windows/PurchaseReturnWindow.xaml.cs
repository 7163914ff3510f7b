/*
 * A WPF list window for purchase returns, which are debit notes with IsPurchaseReturn set, stored
 * in the active financial-year database. LoadListDataAsync hands RunListQueryAsync two delegates:
 * the first builds the filtered, sorted rows, and the second binds those rows to the grid and
 * updates the status. New and Edit open PurchaseReturnEditControl with a callback that reloads the
 * list. Delete goes through the transaction engine. The constructor subscribes to
 * ActiveYearChanged and OnClosed unsubscribes, so a change of financial year reloads the list only
 * while the window is open.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObtaVex.Windows
{
    public partial class PurchaseReturnWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced by a new collection on every load rather than being updated in place.
        /// </summary>
        private ObservableCollection<DebitNote> _purchaseReturns;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// The party and series filters also read this key, so it scopes their saved selections to
        /// this list.
        /// </summary>
        protected override string ListStorageKey => "PurchaseReturn";

        public PurchaseReturnWindow()
        {
            InitializeComponent();

            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // Paired with the removal in OnClosed; without it the database manager would keep a
            // reference to the closed window through this handler.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo? e)
        {
            // Invoke runs the reload on this window's dispatcher thread and blocks the caller
            // until it completes.
            Dispatcher.Invoke(LoadListData);
        }

        protected override string DataGridControlName => nameof(PurchaseReturnsDataGridControl);

        protected override string EntityDisplayName => "Purchase Return";

        protected override Type ListItemType => typeof(DebitNote);

        protected override Task LoadListDataAsync()
        {
            return RunListQueryAsync(range =>
            {
                // Parties and display data come from the master context, and the notes come from
                // the year context.
                using var masterDb = _databaseManager.GetMasterContext();
                using var context = _databaseManager.GetActiveYearContext();
                // Run before any query so the year database has the columns the query reads.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);

                // The query starts from purchase returns only. It then narrows by the resolved
                // party IDs or the date range, then by document series. Rows are sorted newest
                // date first, and notes on the same date are ordered by the higher Id first.
                var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterDb);
                var notes = TransactionListSeriesFilter.Apply(
                        TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                            context.DebitNotes.AsNoTracking().Where(dn => dn.IsPurchaseReturn),
                            dn => dn.PartyId,
                            dn => dn.NoteDate,
                            partyIds,
                            range.From,
                            range.To),
                        dn => dn.DocumentSeriesId, ListStorageKey)
                    .OrderByDescending(dn => dn.NoteDate).ThenByDescending(dn => dn.Id).ToList();
                // Rows are untracked and loaded without navigation data, so Party and other
                // display fields are filled from the master database here; OnGridSelectionChanged
                // later reads Party.
                TransactionListDisplayHelper.EnrichDebitNotes(notes, masterDb);
                return notes;
            }, notes =>
            {
                _purchaseReturns = new ObservableCollection<DebitNote>(notes);
                BindGrid(_purchaseReturns);
                UpdateListStatusWithDateFilter(_purchaseReturns.Count, "purchase return(s)");
            });
        }
        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // The restore delegate receives a general control, so the type check makes sure only a
            // PurchaseReturnEditControl gets the draft.
            OpenEntryWindowWithDraft("PurchaseReturn",
                "New Purchase Return",
                () => new PurchaseReturnEditControl(null, _databaseManager, _transactionEngine, false, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase return saved");
                    FocusListSearch();
                }, FocusListSearch),
                (control, draft) =>
                {
                    if (control is PurchaseReturnEditControl editControl)
                    {
                        editControl.RestoreDraft(draft);
                    }
                });
        }

        protected override void ExecuteEdit()
        {
            var selectedNote = GetSelectedItem<DebitNote>();
            if (selectedNote == null)
            {
                MessageBox.Show("Please select a purchase return to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Grid rows lack Items, so the full note is read again with its lines.
                var fullNote = LoadNoteWithItems(selectedNote.Id);
                if (fullNote == null)
                {
                    MessageBox.Show("Purchase return not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    // The selected row may be stale, for example already deleted, so the list is
                    // refreshed.
                    LoadListData();
                    return;
                }

                var editControl = new PurchaseReturnEditControl(fullNote, _databaseManager, _transactionEngine, true, () =>
                {
                    LoadListData();
                    UpdateListStatus("Purchase return updated");
                    FocusListSearch();
                }, FocusListSearch);

                OpenEntryWindow($"Edit Purchase Return - {fullNote.NoteNo}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing purchase return: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selectedNote = GetSelectedItem<DebitNote>();
            if (selectedNote == null)
            {
                MessageBox.Show("Please select a purchase return to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show($"Delete purchase return '{selectedNote.NoteNo}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The list is reloaded only after a successful delete; any failure shows the
                // engine's message as a warning.
                await _transactionEngine.DeletePurchaseReturn(selectedNote.Id);
                LoadListData();
                UpdateListStatus("Purchase return deleted successfully");
                FocusListSearch();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        protected override string? DescribeSelectedRow(object row)
        {
            return row is DebitNote note ? note.NoteNo : base.DescribeSelectedRow(row);
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is DebitNote note)
            {
                // When Party was not filled in, the status shows N/A. A selection that is not a
                // DebitNote leaves the status unchanged.
                UpdateListStatus($"Selected: {note.NoteNo} - {note.Party?.Name ?? "N/A"}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        private DebitNote? LoadNoteWithItems(int id)
        {
            using var context = _databaseManager.GetActiveYearContext();
            // The IsPurchaseReturn test makes an Id of an ordinary debit note return null. The
            // context is disposed on return, so the caller works with the note and its Items after
            // the context is gone.
            return context.DebitNotes
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == id && n.IsPurchaseReturn);
        }
    }
}
