/*
 * Runs the list window for sales invoices in one of two modes, wholesale or retail pharmacy, fixed
 * when the window is constructed. The mode sets the storage key and display names. It also decides
 * which rows load, by matching IsRetailSale, and which toolbar actions are added. Loading goes
 * through the base class's RunListQueryAsync: the first delegate opens the master and active-year
 * contexts, filters, sorts and enriches the rows, and the second rebinds the grid. Email,
 * WhatsApp, e-Invoice queueing, IRN cancellation and e-Way Bill actions work on the selected rows,
 * and most reload the list after a change. The window subscribes to active-year changes in the
 * constructor and unsubscribes in OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Interaction logic for SalesInvoiceWindow.xaml
    /// </summary>
    public partial class SalesInvoiceWindow : MasterListWindowBase
    {
        /// <summary>
        /// Replaced by a new collection on every load; it stays null until the first load
        /// completes.
        /// </summary>
        private ObservableCollection<SalesInvoice> _salesInvoices = null!;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// Set once in the constructor and read by nearly every member to choose the retail or
        /// wholesale behaviour.
        /// </summary>
        private readonly bool _retailMode;
        /// <summary>
        /// These three flags stop OnListInitialized from adding the same toolbar buttons again if
        /// it runs more than once.
        /// </summary>
        private bool _eWayButtonAdded;
        private bool _eInvoiceButtonsAdded;
        private bool _deliveryButtonsAdded;

        /// <summary>
        /// The key is also passed to the party and series filters, the grid column set and the
        /// email and WhatsApp services, so the two modes keep separate settings and document types.
        /// </summary>
        protected override string ListStorageKey => _retailMode ? "RetailSalesInvoice" : "SalesInvoice";
        protected override string DataGridControlName => "SalesInvoicesDataGridControl";
        protected override string EntityDisplayName => _retailMode ? "Retail Pharmacy Sale" : "Sales Invoice";
        protected override Type ListItemType => typeof(SalesInvoice);

        public SalesInvoiceWindow(bool retailMode = false)
        {
            // Assigned before anything else so that EntityDisplayName, read a few lines below for
            // FormName and Title, already reflects the chosen mode.
            _retailMode = retailMode;
            InitializeComponent();
            FormName = EntityDisplayName;
            Title = EntityDisplayName;
            _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            // Removed again in OnClosed; without that, the database manager would keep this window
            // alive and keep reloading it after it closes.
            _databaseManager.ActiveYearChanged += OnActiveYearChanged;
            // The ThemeService getter is evaluated and its value discarded.
            _ = ThemeService;
        }

        private void OnActiveYearChanged(object? sender, FinancialYearInfo e)
        {
            // Dispatcher.Invoke runs the reload on the window's own thread and blocks the raising
            // thread until the reload call returns, so the event may be raised from any thread.
            Dispatcher.Invoke(() => LoadListData());
        }

        protected override void OnListInitialized()
        {
            base.OnListInitialized();
            // The Email Bill button is added in both modes, before the retail check below.
            if (!_deliveryButtonsAdded)
            {
                MainToolbar.AddCustomButton(
                    "Email Bill",
                    (_, _) => SendSelectedBillByEmail(),
                    "Email PDF and CSV for the selected saved invoice");
                _deliveryButtonsAdded = true;
            }
            // Retail windows stop here and never get the e-Invoice, IRN or e-Way buttons. A repeat
            // call in wholesale mode also stops here once the e-Way button exists.
            if (_retailMode || _eWayButtonAdded)
                return;

            // e-Invoice and IRN cancellation are available only in the
            // wholesale module. Retail pharmacy sales never enter either workflow.
            SalesInvoicesDataGridControl.DataGrid.SelectionMode = DataGridSelectionMode.Extended;
            // Extended full-row selection lets Ctrl/Shift pick several rows, which
            // GetSelectedInvoices reads for bulk e-Invoice queueing.
            SalesInvoicesDataGridControl.DataGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
            if (!_eInvoiceButtonsAdded)
            {
                MainToolbar.AddCustomButton(
                    "Queue e-Invoice",
                    async (_, _) => await QueueSelectedEInvoicesAsync(),
                    "Queue one or multiple selected B2B invoices for IRN generation");
                MainToolbar.AddCustomButton(
                    "Cancel IRN",
                    async (_, _) => await QueueSelectedIrnCancellationAsync(),
                    "Queue cancellation for the selected generated IRN");
                _eInvoiceButtonsAdded = true;
            }

            MainToolbar.AddCustomButton(
                "e-Way Bill",
                (_, _) => OpenEWayBill(),
                "Generate, update, extend, cancel or close e-Way Bill");
            _eWayButtonAdded = true;
        }

        private void SendSelectedBillByEmail()
        {
            var selected = GetSelectedItem<SalesInvoice>();
            if (selected == null)
            {
                MessageBox.Show("Select a saved invoice first.", "Email Bill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The service is resolved on each click. When the result carries no message of its
                // own, a fixed fallback text is shown for success or failure.
                var result = App.Services.GetRequiredService<TransactionBillEmailService>()
                    .EmailDocument(ListStorageKey, selected.Id);
                MessageBox.Show(result.Success
                        ? (result.InfoMessage ?? "PDF and CSV emailed.")
                        : (result.ErrorMessage ?? "Email failed."),
                    "Email Bill",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Email Bill", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SendSelectedBillByWhatsApp()
        {
            var selected = GetSelectedItem<SalesInvoice>();
            if (selected == null)
            {
                MessageBox.Show("Select a saved invoice first.", "WhatsApp Bill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Because of the short-circuit, the opt-in question is only asked in retail mode. In
            // wholesale mode patientOptIn stays false and no prompt appears.
            var patientOptIn = _retailMode && MessageBox.Show(
                "Has this patient explicitly opted in to receive invoice " + selected.InvoiceNo + " on WhatsApp at the mobile number entered on the retail bill?",
                "Confirm patient WhatsApp opt-in",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
            // A retail bill is never sent unless the operator confirms the patient's opt-in.
            if (_retailMode && !patientOptIn)
                return;

            try
            {
                var outbound = App.Services.GetRequiredService<IWhatsAppOutboundService>();
                // When automatic sending is not configured, the operator must agree to manual
                // delivery; any answer other than Yes cancels the send.
                if (!outbound.IsAutomaticConfigured)
                {
                    var manual = MessageBox.Show(
                        "Manual delivery is selected or automatic API credentials are not configured.\n\nOpen WhatsApp Desktop/Web, attach the staged PDF and press Send?\n\nAutomatic options are available in ServiceHost → WhatsApp: Meta (default) or Baileys (experimental).",
                        "WhatsApp — manual delivery",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);
                    if (manual != MessageBoxResult.Yes)
                        return;
                }

                // The opt-in answer is passed to the service along with the storage key and
                // invoice Id.
                var result = App.Services.GetRequiredService<TransactionBillWhatsAppService>()
                    .WhatsAppDocument(ListStorageKey, selected.Id, patientOptIn);

                MessageBox.Show(result.Success
                        ? (result.InfoMessage ?? "WhatsApp sent.")
                        : (result.ErrorMessage ?? "WhatsApp failed."),
                    "WhatsApp Bill",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "WhatsApp Bill", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void ExecuteWhatsApp()
        {
            SendSelectedBillByWhatsApp();
        }

        /// <summary>
        /// Collects the grid's multi-selection, removing rows that share an Id. For example, three
        /// selected rows where two have Id 7 give two invoices. If SelectedItems holds no invoices,
        /// it falls back to the single item from GetSelectedItem, so the result has zero, one or
        /// more entries.
        /// </summary>
        private IReadOnlyList<SalesInvoice> GetSelectedInvoices()
        {
            var selected = SalesInvoicesDataGridControl.DataGrid.SelectedItems
                .OfType<SalesInvoice>()
                .DistinctBy(invoice => invoice.Id)
                .ToList();
            if (selected.Count == 0)
            {
                var current = GetSelectedItem<SalesInvoice>();
                if (current != null)
                    selected.Add(current);
            }
            return selected;
        }

        private async System.Threading.Tasks.Task QueueSelectedEInvoicesAsync()
        {
            var selected = GetSelectedInvoices();
            if (selected.Count == 0)
            {
                MessageBox.Show("Select one or more wholesale sales invoices. Use Ctrl/Shift to select multiple rows.",
                    "Queue e-Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A single invoice is queued without asking; a bulk selection needs a Yes first.
            if (selected.Count > 1)
            {
                var confirm = MessageBox.Show($"Queue {selected.Count} selected invoices for e-Invoice generation?",
                    "Bulk e-Invoice Queue", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm != MessageBoxResult.Yes)
                    return;
            }

            // A new queue service is built for each click on top of the shared database manager.
            var queue = new GstComplianceQueueService(_databaseManager);
            var queued = 0;
            var skipped = new List<string>();
            // Invoices are queued one after another, in selection order. Each one that is not
            // queued adds its invoice number and the service's reason to the skipped list.
            foreach (var invoice in selected)
            {
                var result = await queue.TryQueueSalesInvoiceAsync(invoice.Id, recordResult: true);
                if (result.Queued)
                    queued++;
                else
                    skipped.Add($"{invoice.InvoiceNo}: {result.Reason}");
            }

            // The list is reloaded before the summary appears, so the grid already shows the new
            // queue state.
            LoadListData();
            // At most 12 skipped reasons are listed. For example, 15 skipped invoices show 12
            // lines followed by "...and 3 more."
            var skippedDetail = skipped.Count == 0
                ? string.Empty
                : "\n\nSkipped:\n" + string.Join("\n", skipped.Take(12)) +
                  (skipped.Count > 12 ? $"\n...and {skipped.Count - 12} more." : string.Empty);
            MessageBox.Show(
                $"Queued {queued} of {selected.Count} invoice(s).{skippedDetail}\n\nSubmission runs from ServiceHost Process Queue according to the approval setting.",
                "e-Invoice Queue", MessageBoxButton.OK,
                skipped.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
            UpdateListStatus($"e-Invoice queued={queued}, skipped={skipped.Count}");
            FocusListSearch();
        }

        private async System.Threading.Tasks.Task QueueSelectedIrnCancellationAsync()
        {
            var selected = GetSelectedInvoices();
            // Cancellation accepts exactly one invoice; zero or several selected rows are refused.
            if (selected.Count != 1)
            {
                MessageBox.Show("Select exactly one invoice whose IRN must be cancelled.",
                    "Cancel IRN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var invoice = selected[0];
            // An invoice without an IRN has nothing to cancel, so it is refused before the dialog
            // opens.
            if (string.IsNullOrWhiteSpace(invoice.Irn))
            {
                MessageBox.Show($"Invoice {invoice.InvoiceNo} has no generated IRN.", "Cancel IRN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The owner is DialogContext if that is itself a Window; otherwise it is the window
            // that contains DialogContext.
            var dialog = new EInvoiceCancellationDialog(invoice.InvoiceNo)
            {
                Owner = DialogContext as Window ?? Window.GetWindow(DialogContext)
            };
            // ShowDialog returns a nullable bool, and anything other than true, such as cancel or
            // closing the dialog, aborts without queueing.
            if (dialog.ShowDialog() != true)
            {
                FocusListSearch();
                return;
            }

            try
            {
                var queue = new GstComplianceQueueService(_databaseManager);
                // The reason code and remarks come from the dialog just confirmed. A failure shows
                // its message, and the list is not reloaded.
                await queue.QueueEInvoiceCancellationAsync(invoice.Id, dialog.ReasonCode, dialog.Remarks);
                LoadListData();
                UpdateListStatus($"IRN cancellation queued for {invoice.InvoiceNo}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cancel IRN", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            FocusListSearch();
        }

        private void OpenEWayBill()
        {
            var selected = GetSelectedItem<SalesInvoice>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales invoice.", "e-Way Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the single current item is used here; the extended multi-selection is ignored.
            var window = new EWayBillOperationWindow(_databaseManager, selected.Id)
            {
                Owner = DialogContext as Window ?? Window.GetWindow(DialogContext)
            };

            // The list is reloaded only when the e-Way window closes with a true result.
            if (window.ShowDialog() == true)
            {
                LoadListData();
                UpdateListStatus($"e-Way Bill work queued for {selected.InvoiceNo}");
            }

            FocusListSearch();
        }

        protected override async System.Threading.Tasks.Task LoadListDataAsync()
        {
            await RunListQueryAsync(
                range =>
                {
                    using var master = _databaseManager.GetMasterContext();
                    using var yearCtx = _databaseManager.GetActiveYearContext();
                    // The active-year schema is brought up to date before the query runs.
                    TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearCtx);
                    // Party Ids are resolved from the master context using this mode's storage
                    // key.
                    var partyIds = TransactionListPartyFilter.ResolvePartyIds(ListStorageKey, master);
                    // The filters apply in this order: the retail/wholesale match, then the party
                    // Ids or the base's date range, then the document series filter. Rows are
                    // sorted newest first, and by descending Id among invoices with the same date.
                    // Only the columns configured for this storage key are read.
                    var salesInvoices = TransactionListHeaderQuery.ToListForGrid(
                        TransactionListSeriesFilter
                            .Apply(
                                TransactionListPartyFilter.ApplyPartyIdsOrDateRange(
                                yearCtx.Browse(yearCtx.SalesInvoices)
                                    .Where(si => si.IsRetailSale == _retailMode),
                                si => si.PartyId,
                                si => si.InvoiceDate,
                                partyIds,
                                range.Item1,
                                range.Item2),
                                si => si.DocumentSeriesId,
                                ListStorageKey)
                            .OrderByDescending(si => si.InvoiceDate)
                            .ThenByDescending(si => si.Id),
                        GridListColumns.For<SalesInvoice>(ListStorageKey, GridListColumns.InvoiceKeys));
                    // Display fields are filled after the rows are loaded, while both contexts are
                    // still open. Retail rows also get their payment-list fields.
                    TransactionListDisplayHelper.EnrichSalesInvoices(salesInvoices, master, yearCtx);
                    if (_retailMode)
                        TransactionListDisplayHelper.EnrichRetailPaymentListFields(salesInvoices, yearCtx);
                    return salesInvoices;
                },
                salesInvoices =>
                {
                    // The second delegate receives the first delegate's result and binds a fresh
                    // collection, then retail mode adjusts the payment-mode columns.
                    _salesInvoices = new ObservableCollection<SalesInvoice>(salesInvoices);
                    BindGrid(_salesInvoices);
                    if (_retailMode)
                        FindDataGrid()?.ApplyRetailPaymentModeColumns("RetailSalesInvoice");
                    UpdateListStatusWithDateFilter(_salesInvoices.Count, _retailMode ? "retail pharmacy sale(s)" : "sales invoice(s)");
                });
        }

        protected override void ExecuteRefresh()
        {
            LoadListData();
        }

        protected override void ExecuteNew()
        {
            // These are the same values that ListStorageKey returns for each mode.
            var storageKey = _retailMode ? "RetailSalesInvoice" : "SalesInvoice";
            // The factory builds an empty edit control with no invoice, for a new entry. The
            // second delegate restores a saved draft, but only when the control is a
            // SalesInvoiceEditControl.
            OpenEntryWindowWithDraft(
                storageKey,
                _retailMode ? "New Retail Pharmacy Sale" : "New Sales Invoice",
                () => new SalesInvoiceEditControl(
                    null,
                    _databaseManager,
                    _transactionEngine,
                    isEditMode: false,
                    onSaveCallback: () =>
                    {
                        // After a save, the list reloads and focus returns to the search box.
                        LoadListData();
                        UpdateListStatus(_retailMode ? "Retail pharmacy sale created successfully" : "Sales invoice created successfully");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch,
                    isRetailMode: _retailMode),
                (control, draft) =>
                {
                    if (control is SalesInvoiceEditControl edit)
                        edit.RestoreDraft(draft);
                });
        }

        protected override void ExecuteEdit()
        {
            var selected = GetSelectedItem<SalesInvoice>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales invoice to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // A fresh copy of the invoice and its items is loaded through the bridge instead
                // of editing the grid row.
                var salesInvoice = _salesEntryDataBridge.LoadSalesInvoiceWithItems(selected.Id);
                // If the invoice is no longer found, the list is reloaded so the stale row
                // disappears.
                if (salesInvoice == null)
                {
                    MessageBox.Show("Sales invoice not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    LoadListData();
                    return;
                }

                // The full party lookup is loaded just to attach this invoice's party; if none
                // matches, Party is left as loaded.
                if (LoadPartyLookup().TryGetValue(salesInvoice.PartyId, out var selectedParty))
                {
                    salesInvoice.Party = selectedParty;
                }

                using (var master = _databaseManager.GetMasterContext())
                {
                    // The products for the distinct product Ids on the invoice are read in one
                    // untracked query and then attached to each item. Items whose product is not
                    // found keep their existing Product value.
                    var productIds = salesInvoice.Items.Select(i => i.ProductId).Distinct().ToList();
                    var productLookup = master.Products
                        .AsNoTracking()
                        .Where(product => productIds.Contains(product.Id))
                        .ToDictionary(product => product.Id);

                    foreach (var item in salesInvoice.Items)
                    {
                        if (productLookup.TryGetValue(item.ProductId, out var selectedProduct))
                        {
                            item.Product = selectedProduct;
                        }
                    }
                }

                var editControl = new SalesInvoiceEditControl(
                    salesInvoice,
                    _databaseManager,
                    _transactionEngine,
                    isEditMode: true,
                    onSaveCallback: () =>
                    {
                        LoadListData();
                        UpdateListStatus("Sales invoice updated successfully");
                        FocusListSearch();
                    },
                    onCloseCallback: FocusListSearch,
                    isRetailMode: _retailMode);

                // The title combines the mode's display name and the invoice number.
                OpenEntryWindow($"Edit {EntityDisplayName} - {salesInvoice.InvoiceNo}", editControl);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing sales invoice: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override async System.Threading.Tasks.Task ExecuteDeleteAsync()
        {
            var selected = GetSelectedItem<SalesInvoice>();
            if (selected == null)
            {
                MessageBox.Show("Please select a sales invoice to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Deletion happens only on an explicit Yes. Any other answer leaves the list as it is.
            var result = MessageBox.Show($"Are you sure you want to delete sales invoice '{selected.InvoiceNo}'?", "Confirm Delete",
                MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // The delete runs through the transaction engine, and the list reloads afterwards.
                await _transactionEngine.DeleteSalesInvoice(selected.Id);
                LoadListData();
                UpdateListStatus("Sales invoice deleted successfully");
                FocusListSearch();
            }
        }

        protected override string DescribeSelectedRow(object row)
        {
            // Rows that are not invoices fall back to the base description.
            if (row is not SalesInvoice salesInvoice)
                return base.DescribeSelectedRow(row);

            return salesInvoice.InvoiceNo;
        }

        protected override void OnGridSelectionChanged(object? selectedItem)
        {
            if (selectedItem is SalesInvoice salesInvoice)
            {
                // If no party is attached, the status shows "N/A" in place of the party name.
                UpdateListStatus($"Selected: {salesInvoice.InvoiceNo} - {salesInvoice.Party?.Name ?? "N/A"}");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Undoes the subscription made in the constructor, before the base close logic runs.
            _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
            base.OnClosed(e);
        }

        /// <summary>
        /// Uses the active year if there is one, otherwise the first available year, and otherwise
        /// the literal text "active year".
        /// </summary>
        private string GetActiveYearLabel()
        {
            var years = _databaseManager.GetAvailableYears();
            var activeYear = years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
            return activeYear?.DisplayName ?? "active year";
        }

        /// <summary>
        /// Loads every party without tracking into a dictionary keyed by Id. The context is
        /// disposed before the dictionary is returned.
        /// </summary>
        private Dictionary<int, Party> LoadPartyLookup()
        {
            using var master = _databaseManager.GetMasterContext();
            return master.Parties
                .AsNoTracking()
                .ToDictionary(party => party.Id);
        }

        /// <summary>
        /// Sets Party only for invoices whose PartyId is in the lookup; all other invoices are left
        /// as they are.
        /// </summary>
        private void AttachParties(IEnumerable<SalesInvoice> invoices, Dictionary<int, Party> parties)
        {
            foreach (var invoice in invoices)
            {
                if (parties.TryGetValue(invoice.PartyId, out var party))
                {
                    invoice.Party = party;
                }
            }
        }

        /// <summary>
        /// Picks the active year, or the first year if none is active, then finds the master
        /// FinancialYears row with the same start and end years. It returns null when there are no
        /// years or no such row exists.
        /// </summary>
        private int? GetLegacyFinancialYearId()
        {
            var active = _databaseManager.GetAvailableYears().FirstOrDefault(y => y.IsActive)
                ?? _databaseManager.GetAvailableYears().FirstOrDefault();
            if (active == null)
                return null;

            using var master = _databaseManager.GetMasterContext();
            return master.FinancialYears
                .AsNoTracking()
                .Where(fy => fy.StartYear == active.StartYear && fy.EndYear == active.EndYear)
                .Select(fy => (int?)fy.Id)
                .FirstOrDefault();
        }
    }
}
