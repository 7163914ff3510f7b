/*
 * Lists account debit notes from the active year's database, adds party names from the master
 * database, and lets the user create, edit or delete notes. The list window base class drives the
 * screen, and this class overrides its hooks. A load filters and sorts the notes, projects them
 * into display rows and binds the grid. New and Edit open an edit control whose save callback
 * reloads the list and refocuses search. Delete reverses the note's accounting entries before
 * removing the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class AccountDebitNoteWindow : MasterListWindowBase
    {
        private System.Collections.ObjectModel.ObservableCollection<AccountDebitNoteDisplay> _notes;
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// This key is also passed to TransactionListSeriesFilter, so it names the series filter as
        /// well as the stored list settings.
        /// </summary>
        protected override string ListStorageKey => "AccountDebitNote";
        protected override string DataGridControlName => nameof(AccountDebitNotesDataGridControl);
        protected override string EntityDisplayName => "Account Debit Note";
        protected override Type ListItemType => typeof(AccountDebitNoteDisplay);

        public AccountDebitNoteWindow()
        {
            InitializeComponent();
            FormName = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            ReloadListWhenActiveYearChanges(_databaseManager);
            // Reads ThemeService and discards the result. Only the getter's evaluation has any
            // effect.
            _ = ThemeService;
        }

        protected override void OnListInitialized()
        {
            base.OnListInitialized();
        }

        /// <summary>
        /// Runs synchronously despite returning a Task and always completes successfully. Any
        /// failure is shown in a message box instead of faulting the task.
        /// </summary>
        protected override Task LoadListDataAsync()
        {
            try
            {
                // Notes and parties are in separate databases, so names are matched in memory
                // through a dictionary instead of a SQL join.
                using var masterCtx = _databaseManager.GetMasterContext();
                using var ctx = _databaseManager.GetActiveYearContext();
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(ctx);
                // The date filter is applied first, then the series filter. Rows sort newest date
                // first, and notes on the same date sort by higher Id first. AsNoTracking fits
                // because these rows are only displayed.
                var notes = TransactionListSeriesFilter.Apply(
                        ApplyListDateFilter(ctx.AccountDebitNotes.AsNoTracking(), n => n.NoteDate),
                        n => n.DocumentSeriesId,
                        ListStorageKey)
                    .OrderByDescending(n => n.NoteDate)
                    .ThenByDescending(n => n.Id)
                    .ToList();
                // Loads every party, not only those used by the filtered notes. A duplicate Id
                // would make ToDictionary throw, and the catch below would report it.
                var parties = masterCtx.Parties.AsNoTracking().ToDictionary(p => p.Id, p => p.Name);

                var displayItems = notes.Select(n => new AccountDebitNoteDisplay
                {
                    Id = n.Id,
                    NoteNo = n.NoteNo,
                    NoteDate = n.NoteDate,
                    PartyId = n.PartyId,
                    PartyName = parties.TryGetValue(n.PartyId, out var name) ? name : "Unknown",
                    IsForCustomer = n.IsForCustomer,
                    IsGSTApplicable = n.IsGSTApplicable,
                    SubTotal = n.SubTotal,
                    TotalGSTAmount = n.TotalGSTAmount,
                    NetAmount = n.NetAmount,
                    Reason = n.Reason,
                    IsForCustomerDisplay = n.IsForCustomer ? "Customer" : "Supplier"
                }).ToList();

                _notes = new System.Collections.ObjectModel.ObservableCollection<AccountDebitNoteDisplay>(displayItems);
                BindGrid(_notes);
                UpdateListStatusWithDateFilter(_notes.Count, "debit note(s)");
            }
            catch (Exception ex)
            {
                // On failure, _notes and the grid keep their previous contents because the
                // rebinding above is never reached.
                System.Windows.MessageBox.Show($"Error loading debit notes: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            return Task.CompletedTask;
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // A null note makes the control create a new entry. The first callback runs after a
            // save, and the second delegate only refocuses search.
            OpenEntryWindow("New Account Debit Note", new AccountDebitNoteEditControl(
                _databaseManager,
                null,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Debit note saved");
                    FocusListSearch();
                },
                FocusListSearch));
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<AccountDebitNoteDisplay>();
            if (selected == null)
            {
                System.Windows.MessageBox.Show("Please select a debit note to edit.", "No Selection",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // This context is disposed when ExecuteEdit returns, but the edit control keeps the
            // note and its Items. Saving must therefore go through a different context.
            using var ctx = _databaseManager.GetActiveYearContext();
            var note = ctx.AccountDebitNotes
                .Include(n => n.Items)
                .FirstOrDefault(n => n.Id == selected.Id);

            // If the selected note no longer exists, the list is reloaded silently without a
            // message.
            if (note == null)
            {
                LoadListData();
                return;
            }

            var editControl = new AccountDebitNoteEditControl(
                _databaseManager,
                note,
                () =>
                {
                    LoadListData();
                    UpdateListStatus("Debit note updated");
                    FocusListSearch();
                },
                FocusListSearch);

            OpenEntryWindow($"Edit - {note.NoteNo}", editControl);
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<AccountDebitNoteDisplay>();
            if (selected == null)
            {
                // Unlike Edit, Delete with nothing selected returns without any warning.
                return;
            }

            var result = System.Windows.MessageBox.Show(
                $"Delete debit note '{selected.NoteNo}'?", "Confirm Delete",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                using var ctx = _databaseManager.GetActiveYearContext();
                var note = ctx.AccountDebitNotes.Find(selected.Id);
                if (note != null)
                {
                    // The reversal is awaited before Remove. If it throws, the note is not deleted
                    // and the error is shown.
                    await App.Services
                        .GetRequiredService<IAccountingEngine>()
                        .ReverseAccountDebitNoteEntriesAsync(note);
                    ctx.AccountDebitNotes.Remove(note);
                    await ctx.SaveChangesAsync();
                }
                // The list reloads and reports "Debit note deleted" even when Find returned null,
                // meaning the row was already gone.
                LoadListData();
                UpdateListStatus("Debit note deleted");
                FocusListSearch();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error deleting: {ex.Message}", "Error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        protected override string DescribeSelectedRow(object row)
        {
            // A debit note row is described as "NoteNo - PartyName". Any other row type falls back
            // to the base description.
            return row is AccountDebitNoteDisplay selected
                ? $"{selected.NoteNo} - {selected.PartyName}"
                : base.DescribeSelectedRow(row);
        }
    }

    /// <summary>
    /// A flat, read-only grid row built at load time. It raises no change notifications, so changed
    /// data appears only after LoadListDataAsync runs again.
    /// </summary>
    public class AccountDebitNoteDisplay
    {
        public int Id { get; set; }
        public string NoteNo { get; set; } = string.Empty;
        public DateTime NoteDate { get; set; }
        public int PartyId { get; set; }
        public string PartyName { get; set; } = string.Empty;
        public bool IsForCustomer { get; set; }
        public bool IsGSTApplicable { get; set; }
        public decimal SubTotal { get; set; }
        public decimal TotalGSTAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string IsForCustomerDisplay { get; set; } = string.Empty;
    }
}
