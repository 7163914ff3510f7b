/*
 * Lists sales returns, which are credit notes flagged as sales returns, from the active
 * financial-year database in either standard or retail mode, chosen once at construction. The mode
 * picks the storage key, the labels, the IsRetailSale filter and the extra retail payment columns.
 * Loading goes through RunListQueryAsync: one lambda queries the year and master contexts for a
 * date range, and a second binds the resulting list to the grid. New and edit open a
 * SalesReturnEditControl whose save callback reloads the list, and delete goes through the
 * transaction engine. Retail mode adds a WhatsApp send that first asks the user to confirm patient
 * opt-in.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Master-list window for Sales Returns (credit notes) - shows all sales returns in the active year
    /// </summary>
    public partial class SalesReturnWindow : MasterListWindowBase
    {
        /// <summary>
        /// Assigned only by the bind callback of LoadListDataAsync, so it holds no collection until
        /// the first load completes.
        /// </summary>
        private ObservableCollection<CreditNote> _salesReturns = null!;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        /// <summary>
        /// Fixed for the window's lifetime; it drives the storage key, every label, the query
        /// filter on IsRetailSale and the retail-only branches.
        /// </summary>
        private readonly bool _retailMode;

        /// <summary>
        /// This key also feeds the party filter, the series filter and the WhatsApp document call,
        /// so all of them follow the current mode.
        /// </summary>
        protected override string ListStorageKey => _retailMode ? "RetailSalesReturn" : "SalesReturn";

        protected override string DataGridControlName => "SalesReturnsDataGridControl";

        protected override string EntityDisplayName => _retailMode ? "Retail Sale Return" : "Sales Return";

        protected override Type ListItemType => typeof(CreditNote);

        /// <summary>
        /// Initializes a new instance of the SalesReturnWindow class
        /// </summary>
        public SalesReturnWindow(bool retailMode = false)
        {
            _retailMode = retailMode;
            InitializeComponent();
            FormName = EntityDisplayName;
            Title = EntityDisplayName;

            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // Released in OnClosed; otherwise the database manager would keep this window
            // referenced and reload it after it closes.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;

            // Apply theme
            _ = ThemeService; // Initialize theme
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Invoke runs the reload on the window's dispatcher thread, whichever thread raised
            // the year change.
            Dispatcher.Invoke(() => LoadListData());
        }

        protected override Task LoadListDataAsync() =>
            RunListQueryAsync(
                range =>
                {
                    // Two contexts are needed: parties and enrichment data come from the master
                    // database, and credit notes come from the active-year database.
                    using var masterContext = _databaseManager.GetMasterContext();
                    using var yearContext = _databaseManager.GetActiveYearContext();
                    // Brings the year database's schema up to date before CreditNotes is queried.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);

                    // Party ids are resolved per storage key, so retail and standard lists keep
                    // separate party selections.
                    var partyIdsFilter = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, masterContext);
                    // Newest NoteDate comes first, and ties fall back to Id descending: two
                    // returns on the same date with Ids 7 and 9 list 9 first. ToList materializes
                    // the rows before the contexts are disposed.
                    var salesReturns = TransactionListSeriesFilter
                        .Apply(
                            TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                yearContext.CreditNotes
                                    .AsNoTracking()
                                    .Where(cn => cn.IsSalesReturn && cn.IsRetailSale == _retailMode),
                                cn => cn.PartyId,
                                cn => cn.NoteDate,
                                partyIdsFilter,
                                range.From,
                                range.To),
                            cn => cn.DocumentSeriesId,
                            ListStorageKey)
                        .OrderByDescending(cn => cn.NoteDate)
                        .ThenByDescending(cn => cn.Id)
                        .ToList();

                    // Runs while masterContext is still open, since that context is disposed when
                    // this lambda exits.
                    TransactionListDisplayHelper.EnrichCreditNotes(salesReturns, masterContext);
                    if (_retailMode)
                        TransactionListDisplayHelper.EnrichRetailPaymentListFields(salesReturns, yearContext);
                    return salesReturns;
                },
                salesReturns =>
                {
                    // A fresh collection on each load replaces the previous binding instead of
                    // mutating it.
                    _salesReturns = new ObservableCollection<CreditNote>(salesReturns);
                    BindGrid(_salesReturns);
                    if (_retailMode)
                        FindDataGrid()?.ApplyRetailPaymentModeColumns("RetailSalesReturn");
                    UpdateListStatusWithDateFilter(
                        _salesReturns.Count,
                        _retailMode ? "retail sale return(s)" : "sales return(s)");
                });

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // Same value as ListStorageKey; draft storage is keyed by it.
            var storageKey = _retailMode ? "RetailSalesReturn" : "SalesReturn";
            // The factory builds a blank editor, and the second callback restores any saved draft
            // into it.
            OpenEntryWindowWithDraft(
                storageKey,
                _retailMode ? "New Retail Sale Return" : "New Sales Return",
                () => new SalesReturnEditControl(null, _databaseManager, _transactionEngine, false, () =>
                {
                    LoadListData();
                    UpdateListStatus(_retailMode ? "Retail sale return saved" : "Sales return saved");
                    FocusListSearch();
                }, FocusListSearch, _retailMode),
                (control, draft) =>
                {
                    // A draft is restored only when the created control is a
                    // SalesReturnEditControl.
                    if (control is SalesReturnEditControl edit)
                        edit.RestoreDraft(draft);
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<CreditNote>();
            if (selected == null)
            {
                MessageBox.Show(
                    _retailMode ? "Please select a retail sale return to edit." : "Please select a sales return to edit.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            try
            {
                // Grid rows are loaded without Items or PaymentLines, so the record is fetched
                // again with both included.
                var returnToEdit = LoadReturnWithItems(selected.Id);
                if (returnToEdit == null)
                {
                    MessageBox.Show(
                        _retailMode ? "Retail sale return not found." : "Sales return not found.",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // The row was deleted or no longer matches this mode, so reloading drops the
                    // stale entry.
                    LoadListData();
                    return;
                }

                // Parties live in the master database, so they cannot be included from the year
                // context and are attached by PartyId here.
                var lookup = LoadPartyLookup();
                if (lookup.TryGetValue(returnToEdit.PartyId, out var party))
                    returnToEdit.Party = party;

                // true opens the editor in edit mode for the loaded return.
                var editWindow = new SalesReturnEditControl(returnToEdit, _databaseManager, _transactionEngine, true, () =>
                {
                    LoadListData();
                    UpdateListStatus(_retailMode ? "Retail sale return updated" : "Sales return updated");
                    FocusListSearch();
                }, FocusListSearch, _retailMode);
                OpenEntryWindow(_retailMode ? $"Edit Retail Sale Return - {returnToEdit.NoteNo}" : $"Edit Sales Return - {returnToEdit.NoteNo}", editWindow);
            }
            catch (Exception ex)
            {
                // This text says "sales return" in retail mode as well.
                MessageBox.Show(
                    $"Error editing sales return: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        protected override async Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<CreditNote>();
            if (selected == null)
            {
                MessageBox.Show(
                    _retailMode ? "Please select a retail sale return to delete." : "Please select a sales return to delete.",
                    "No Selection",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (MessageBox.Show(
                _retailMode ? $"Delete retail sale return '{selected.NoteNo}'?" : $"Delete sales return '{selected.NoteNo}'?",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Not wrapped in try/catch, so a failure here skips the reload and the status update.
            await _transactionEngine.DeleteSalesReturn(selected.Id);
            LoadListData();
            UpdateListStatus(_retailMode ? "Retail sale return deleted successfully" : "Sales return deleted successfully");
            FocusListSearch();
        }

        protected override string DescribeSelectedRow(object row) =>
            row is CreditNote sr ? sr.NoteNo : base.DescribeSelectedRow(row);

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is CreditNote salesReturn)
            {
                // Walk-in retail returns may have no party, so the label falls back to PatientName
                // and then to "N/A".
                UpdateListStatus($"Selected: {salesReturn.NoteNo} - {salesReturn.Party?.Name ?? salesReturn.PatientName ?? "N/A"}");
            }
        }

        protected override void ExecuteWhatsApp()
        {
            // Outside retail mode the base class handles WhatsApp.
            if (!_retailMode)
            {
                base.ExecuteWhatsApp();
                return;
            }

            var selected = GetSelectedItem<CreditNote>();
            if (selected == null)
            {
                MessageBox.Show(
                    "Select a saved return first.",
                    "WhatsApp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var optedIn = MessageBox.Show(
                    $"Has this patient explicitly opted in to receive credit note {selected.NoteNo} on WhatsApp at the mobile number entered on the retail return?",
                    "Confirm patient WhatsApp opt-in",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes;
            if (!optedIn)
                return;

            try
            {
                var whatsAppOutbound = App.Services.GetRequiredService<IWhatsAppOutboundService>();
                // Without automatic delivery the user must agree to send manually, or nothing is
                // sent.
                if (!whatsAppOutbound.IsAutomaticConfigured)
                {
                    var manualOk = MessageBox.Show(
                        "Manual delivery is selected or automatic API credentials are not configured.\n\n" +
                        "Open WhatsApp Desktop/Web, attach the staged PDF and press Send?\n\n" +
                        "Automatic options are available in ServiceHost → WhatsApp: Meta (default) or Baileys (experimental).",
                        "WhatsApp — manual delivery",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (manualOk != MessageBoxResult.Yes)
                        return;
                }

                var whatsAppSvc = App.Services.GetRequiredService<TransactionBillWhatsAppService>();
                // In this branch ListStorageKey is always "RetailSalesReturn", which tells the
                // service which document kind to render.
                var result = whatsAppSvc.WhatsAppDocument(
                    ListStorageKey,
                    selected.Id,
                    optedIn);

                // Falls back to a generic message when the service result carries no text.
                MessageBox.Show(
                    result.Success ? result.InfoMessage ?? "WhatsApp sent." : result.ErrorMessage ?? "WhatsApp failed.",
                    "WhatsApp",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "WhatsApp", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Removed before base.OnClosed, matching the subscription made in the constructor.
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// Loads every party into memory keyed by Id; ToDictionary throws if two parties share an
        /// Id.
        /// </summary>
        private Dictionary<int, Party> LoadPartyLookup()
        {
            using var masterContext = _databaseManager.GetMasterContext();
            return masterContext.Parties
                .AsNoTracking()
                .ToDictionary(p => p.Id);
        }

        /// <summary>
        /// Returns null when the id is missing, the note is not a sales return, or its retail flag
        /// differs from this window's mode.
        /// </summary>
        private CreditNote? LoadReturnWithItems(int id)
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            return yearContext.CreditNotes
                .Include(cn => cn.Items)
                .Include(cn => cn.PaymentLines)
                .FirstOrDefault(cn => cn.Id == id && cn.IsSalesReturn && cn.IsRetailSale == _retailMode);
        }
    }
}
