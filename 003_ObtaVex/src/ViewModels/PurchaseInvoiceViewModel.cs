/*
 * Drives the purchase-invoice entry screen: a header holding the supplier's invoice number, dates
 * and supplier, plus an editable list of lines whose rate, discount, quantity and tax figures are
 * recomputed whenever a line raises PropertyChanged. Each edit flows through
 * LineItem_PropertyChanged, which updates EPR and then NPR through the rate service, then the
 * line's taxable, GST and net amounts, then the invoice totals. Choosing a supplier sets the due
 * date and re-taxes every line, because the CGST/SGST versus IGST split depends on the supplier's
 * GSTIN. It also starts a cancellable load of that supplier's recent purchases. Saving validates
 * the lines, maps the kept ones to a DTO and stores the number returned as the GRN number.
 */
using System.Collections.ObjectModel;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// Purchase Invoice ViewModel — handles purchase transactions from pharma distributors/wholesalers.
    ///
    /// - Records purchase rate (EPR/NPR) for margin calculation
    /// - Supports Free Qty (bonus stock)
    /// - Supplier (Party) = Distributor/Wholesaler
    /// - Lines are kept when Qty &gt; 0 <b>or</b> FreeQty &gt; 0.
    /// - Intra/inter-state GST is decided from the supplier GSTIN and the firm GSTIN.
    /// - Includes supplier purchase-history panel showing last 5 purchase invoices.
    /// </summary>
    public partial class PurchaseInvoiceViewModel : TransactionViewModelBase<PurchaseInvoiceHeader, PurchaseInvoiceLineItem>
    {
        /// <summary>
        /// Used for EPR and NPR, which are recomputed whenever the rate, a discount or a quantity
        /// changes on a line.
        /// </summary>
        private readonly IRateCalculationService _rateCalculationService;
        /// <summary>
        /// Supplies the next purchase-invoice number used as the GRN number in
        /// GenerateGrnNumberAsync.
        /// </summary>
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly IDatabaseManager _databaseManager;

        // ── Observable Properties ──────────────────────────────────────────────
        [ObservableProperty] private int? _selectedSeriesId;

        /// <summary>
        /// The supplier's own invoice number. Validation rejects a blank or whitespace-only value,
        /// and it is sent as the DTO's InvoiceNo.
        /// </summary>
        [ObservableProperty] private string _invoiceNo = string.Empty;

        /// <summary>
        /// Changing this resets DueDate to 30 days later through OnInvoiceDateChanged.
        /// </summary>
        [ObservableProperty] private DateTime _invoiceDate = DateTime.Now;

        [ObservableProperty] private int? _partyId;

        [ObservableProperty] private Party _selectedParty;

        /// <summary>
        /// Filled either by GenerateGrnNumberAsync or, after a save, from the number the
        /// transaction engine returns.
        /// </summary>
        [ObservableProperty] private string _grnNo = string.Empty;

        [ObservableProperty] private DateTime _grnDate = DateTime.Now;

        /// <summary>
        /// Null on a fresh invoice, and set once a supplier is chosen or the invoice date changes.
        /// </summary>
        [ObservableProperty] private DateTime? _dueDate;

        [ObservableProperty] private string _remarks;

        [ObservableProperty] private decimal _subTotal;

        [ObservableProperty] private decimal _totalDiscount;

        [ObservableProperty] private decimal _totalCGST;

        [ObservableProperty] private decimal _totalSGST;

        [ObservableProperty] private decimal _totalIGST;

        [ObservableProperty] private decimal _totalGST;

        [ObservableProperty] private decimal _netTotal;

        [ObservableProperty] private int _totalItems;

        [ObservableProperty] private decimal _totalQty;

        [ObservableProperty] private PurchaseInvoiceLineItem _selectedLineItem;

        // ── Supplier History ──────────────────────────────────────────────────
        public ObservableCollection<PartyTransactionHistory> SupplierHistory { get; } = new();

        [ObservableProperty] private bool _isSupplierHistoryLoading;
        /// <summary>
        /// Belongs to the most recent LoadSupplierHistoryAsync call. A new call cancels and
        /// replaces it, which is how an older load learns that it is stale.
        /// </summary>
        private CancellationTokenSource _supplierHistoryCts;

        // ── Commands ──────────────────────────────────────────────────────────
        public IRelayCommand AddLineItemCommand { get; }
        public IRelayCommand RemoveLineItemCommand { get; }

        // ── Constructor ───────────────────────────────────────────────────────
        public PurchaseInvoiceViewModel(
            ITransactionEngine transactionEngine,
            IStockEngine stockEngine,
            IGSTEngine gstEngine,
            ICrossYearHistoryService historyService,
            ISettingsService settingsService,
            IRateCalculationService rateCalculationService,
            IDocumentSeriesService documentSeriesService,
            IDatabaseManager databaseManager)
            : base(transactionEngine, stockEngine, gstEngine, historyService, settingsService)
        {
            // A missing service fails here at construction rather than at the first line
            // recalculation.
            _rateCalculationService = rateCalculationService ?? throw new ArgumentNullException(nameof(rateCalculationService));
            _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

            AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
            // Whether the remove command can run is queried again only when SelectedLineItem
            // changes, through OnSelectedLineItemChanged.
            RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);

            // Start with a fresh NEW
            ExecuteNew();
        }

        // ── CreateNewHeader ───────────────────────────────────────────────────
        protected override PurchaseInvoiceHeader CreateNewHeader()
        {
            // Both dates default to the current time, and every other header value keeps its
            // default.
            return new PurchaseInvoiceHeader
            {
                InvoiceDate = DateTime.Now,
                GrnDate = DateTime.Now
            };
        }

        // ── ExecuteNew ────────────────────────────────────────────────────────
        protected override void ExecuteNew()
        {
            // The base reset runs first, then this screen's own header fields are cleared below.
            base.ExecuteNew();

            SelectedSeriesId = null;
            InvoiceNo = string.Empty;
            InvoiceDate = DateTime.Now;
            PartyId = null;
            SelectedParty = null;
            GrnNo = string.Empty;
            GrnDate = DateTime.Now;
            // Cleared after InvoiceDate is assigned, because that assignment fires
            // OnInvoiceDateChanged and fills DueDate. A new invoice therefore shows no due date
            // until a supplier is picked.
            DueDate = null;
            Remarks = null;

            SupplierHistory.Clear();
            // Leaves one editable, subscribed line, so the grid is not empty and this single line
            // cannot be removed.
            AddBlankLineItem();
            ResetTotals();

            StatusMessage = "New Purchase Invoice — enter details and press F8 to save";
        }

        // ── ValidateAsync ─────────────────────────────────────────────────────
        protected override Task<string> ValidateAsync()
        {
            // Returns the first problem found as a message, or null when no rule fails. The header
            // is checked first, then each kept line in grid order, stopping at the first failing
            // line.
            if (string.IsNullOrWhiteSpace(InvoiceNo))
                return Task.FromResult<string>("Invoice No (supplier's) is required.");

            if (PartyId == null || PartyId <= 0)
                return Task.FromResult<string>("Please select a supplier (Party).");

            // Uses the same filter as RecalculateTotals and BuildPurchaseInvoiceDto, so the lines
            // checked here are exactly the ones totalled and saved. Rows without a product, such
            // as a trailing blank row, are skipped rather than rejected.
            var validItems = LineItems
                .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
                .ToList();

            if (validItems.Count == 0)
                return Task.FromResult<string>("At least one line item with a product is required.");

            foreach (var item in validItems)
            {
                // Minus quantities are not allowed on a purchase line.
                if (!StockBillingSettings.TryValidateLineQtyAndFree(
                        item.Qty,
                        item.FreeQty,
                        allowMinusLineQty: false,
                        out var qfMsg))
                    return Task.FromResult<string>(qfMsg);

                if (item.PurchaseRate < 0)
                    return Task.FromResult<string>($"Purchase Rate cannot be negative for product '{item.ProductName}'.");

                // A batch number is mandatory on every kept line, and a whitespace-only batch also
                // fails.
                if (string.IsNullOrWhiteSpace(item.BatchNo))
                    return Task.FromResult<string>($"Batch No is required for product '{item.ProductName}'.");
            }

            return Task.FromResult<string>(null);
        }

        // ── OnSaveAsync ───────────────────────────────────────────────────────
        protected override async Task OnSaveAsync()
        {
            var dto = BuildPurchaseInvoiceDto();
            // The engine's result carries the assigned number. It is written to GrnNo, while the
            // supplier's InvoiceNo is left as entered.
            var result = await _transactionEngine.SavePurchaseInvoice(dto);

            GrnNo = result.InvoiceNo;
            StatusMessage = $"Purchase Invoice saved — GRN No: {result.InvoiceNo}";
        }

        // ── Party Selection ───────────────────────────────────────────────────
        public void SetParty(Party party)
        {
            if (party == null) return;

            // SelectedParty must be set before the lines are recomputed, because
            // DetermineInterState reads its GSTIN to choose between the IGST path and the
            // CGST/SGST path.
            SelectedParty = party;
            PartyId = party.Id;

            // The GST split depends on the supplier, so existing lines are recomputed.
            foreach (var li in LineItems)
                RecalculateLineAmount(li);
            // Totals are refreshed after every line has been re-taxed.
            RecalculateTotals();

            // Auto-compute Due Date (30 days from invoice date)
            ComputeDueDate();

            // Load purchase history for this supplier
            _ = LoadSupplierHistoryAsync(party.Id);
        }

        /// <summary>Overload that accepts credit days explicitly (e.g. after Party Master lookup).</summary>
        public void SetParty(Party party, int creditDays)
        {
            // Follows the same steps as SetParty(Party), except for the due date. For example,
            // creditDays 45 gives InvoiceDate plus 45 days, while 0 or -3 falls back to
            // InvoiceDate plus 30 days.
            if (party == null) return;
            SelectedParty = party;
            PartyId = party.Id;
            foreach (var li in LineItems)
                RecalculateLineAmount(li);
            RecalculateTotals();
            // Due date from invoice date; 30 days when no credit days are given
            DueDate = InvoiceDate.AddDays(creditDays > 0 ? creditDays : 30);
            // Not awaited. The load catches failures of the history query itself and only fills
            // the side panel.
            _ = LoadSupplierHistoryAsync(party.Id);
        }

        /// <summary>
        /// Ignores credit days. It is also called when InvoiceDate changes, so a later date edit
        /// replaces a due date that was set from creditDays with InvoiceDate plus 30 days.
        /// </summary>
        private void ComputeDueDate()
        {
            // Default 30 days when no explicit terms set
            DueDate = InvoiceDate.AddDays(30);
        }

        // ── Property change hooks ─────────────────────────────────────────────
        partial void OnInvoiceDateChanged(DateTime value)
        {
            ComputeDueDate();
        }

        /// <summary>
        /// Save availability is re-evaluated whenever the supplier id changes. The cast requires
        /// the base SaveCommand to be an AsyncRelayCommand; otherwise it throws
        /// InvalidCastException.
        /// </summary>
        partial void OnPartyIdChanged(int? value)
        {
            ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
        }

        /// <summary>
        /// CanRemoveLineItem depends on the selection, so the remove command is refreshed here.
        /// </summary>
        partial void OnSelectedLineItemChanged(PurchaseInvoiceLineItem value)
        {
            ((RelayCommand)RemoveLineItemCommand).NotifyCanExecuteChanged();
        }

        // ── Product Selection ────────────────────────────────────────────────
        public void SetProductForLineItem(PurchaseInvoiceLineItem lineItem, Product product, decimal gstRate)
        {
            // A null line or null product leaves the line unchanged.
            if (lineItem == null || product == null) return;

            // Setting ProductId alone triggers nothing in LineItem_PropertyChanged. The GSTRate
            // assignment below does, when it raises PropertyChanged, and that refreshes this
            // line's amounts and the totals.
            lineItem.ProductId = product.Id;
            lineItem.ProductName = product.ItemName;
            // GST rate as supplied by the caller.
            lineItem.GSTRate = gstRate;

            // Load item last purchase history
            LoadItemHistoryAsync(product.Id);

            // Load party-specific last rate if party already selected
            if (PartyId != null && PartyId > 0)
                LoadPartyItemHistoryAsync(PartyId.Value, product.Id);
        }

        // ── Line Commands ─────────────────────────────────────────────────────
        private void ExecuteAddLineItem()
        {
            // The new line becomes SelectedLineItem, which also refreshes the remove command.
            AddBlankLineItem();
        }

        private void ExecuteRemoveLineItem()
        {
            if (SelectedLineItem == null)
                return;

            // Unsubscribed before removal, so the detached line can no longer recalculate this
            // invoice.
            SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
            LineItems.Remove(SelectedLineItem);
            // Selection moves to the last remaining line. Totals are recomputed because the
            // removed line may have been counted in them.
            SelectedLineItem = LineItems.LastOrDefault();
            RecalculateTotals();
        }

        /// <summary>
        /// At least one line must remain, so a sole line cannot be removed even when it is
        /// selected.
        /// </summary>
        private bool CanRemoveLineItem() => SelectedLineItem != null && LineItems.Count > 1;

        private void AddBlankLineItem()
        {
            // Every line is subscribed as it is created. A line added without this handler would
            // update neither its amounts nor the totals.
            var line = new PurchaseInvoiceLineItem();
            line.PropertyChanged += LineItem_PropertyChanged;
            LineItems.Add(line);
            SelectedLineItem = line;
        }

        // ── Line Item Property Changed → Margin & Total Recalculation ──────────
        private void LineItem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the listed properties trigger work. Others, such as ProductName, BatchNo and
            // the computed EPR, NPR and amount fields, fall through the switch, so the handler's
            // own writes do not re-enter these cases.
            if (sender is not PurchaseInvoiceLineItem lineItem)
                return;

            switch (e.PropertyName)
            {
                // EPR is computed first because RecalculateNPR and RecalculateLineAmount both read
                // it.
                case nameof(PurchaseInvoiceLineItem.PurchaseRate):
                case nameof(PurchaseInvoiceLineItem.Discount1):
                case nameof(PurchaseInvoiceLineItem.Discount2):
                case nameof(PurchaseInvoiceLineItem.Discount3):
                    // Margin fields changed → recalculate EPR, NPR, amounts.
                    RecalculateEPR(lineItem);
                    RecalculateNPR(lineItem);
                    RecalculateLineAmount(lineItem);
                    RecalculateTotals();
                    break;

                // Qty and FreeQty leave EPR untouched, since EPR depends only on the rate and the
                // three discounts.
                case nameof(PurchaseInvoiceLineItem.FreeQty):
                    // Free qty affects NPR → recalculate
                    RecalculateNPR(lineItem);
                    RecalculateLineAmount(lineItem);
                    RecalculateTotals();
                    break;

                case nameof(PurchaseInvoiceLineItem.Qty):
                    // Qty affects NPR → recalculate
                    RecalculateNPR(lineItem);
                    RecalculateLineAmount(lineItem);
                    RecalculateTotals();
                    break;

                // A scheme change alters neither EPR nor NPR.
                case nameof(PurchaseInvoiceLineItem.SchemeValue):
                    // Scheme deducts from taxable before GST -> net must follow the scheme.
                    RecalculateLineAmount(lineItem);
                    RecalculateTotals();
                    break;

                // RecalculateLineAmount does not read MRP, so an MRP change only re-runs the same
                // amount and total refresh as a GST rate change.
                case nameof(PurchaseInvoiceLineItem.GSTRate):
                case nameof(PurchaseInvoiceLineItem.MRP):
                    RecalculateLineAmount(lineItem);
                    RecalculateTotals();
                    break;
            }
        }

        // ── Margin Computation ─────────────────────────────────────────────────
        private void RecalculateEPR(PurchaseInvoiceLineItem lineItem)
        {
            // The rate and the three discounts go to the rate service, which holds the formula.
            lineItem.EPR = _rateCalculationService.CalculateEPR(
                lineItem.PurchaseRate,
                lineItem.Discount1,
                lineItem.Discount2,
                lineItem.Discount3);
        }

        private void RecalculateNPR(PurchaseInvoiceLineItem lineItem)
        {
            // NPR is derived from the current EPR together with the paid and free quantities, so a
            // stale EPR would carry straight into NPR.
            lineItem.NPR = _rateCalculationService.CalculateNPR(
                lineItem.EPR,
                lineItem.PurchaseRate,
                lineItem.Qty,
                lineItem.FreeQty);
        }

        // ── Amount Computation ────────────────────────────────────────────────
        private void RecalculateLineAmount(PurchaseInvoiceLineItem lineItem)
        {
            // No paid qty or no rate: line value = 0.
            if (lineItem.Qty <= 0 || lineItem.PurchaseRate <= 0)
            {
                // A free-only line, for example Qty 0 with FreeQty 5, lands here and adds nothing
                // to the amounts. RecalculateTotals still counts its units if HasLineQtyOrFree
                // keeps the line.
                lineItem.TaxableAmount = 0m;
                lineItem.CGST = 0m;
                lineItem.SGST = 0m;
                lineItem.IGST = 0m;
                lineItem.NetAmount = 0m;
                return;
            }

            // Taxable = Qty(paid) × EPR − Scheme. Free qty excluded.
            var taxableAmount = Math.Round(lineItem.Qty * lineItem.EPR - lineItem.SchemeValue, 2);
            // Example: Qty 10, EPR 12.3456 and SchemeValue 3 give 123.456 − 3 = 120.456, rounded
            // to 120.46. Qty 2, EPR 5 and SchemeValue 15 give −5, which is clamped to 0 so that no
            // negative tax is computed.
            if (taxableAmount < 0)
                taxableAmount = 0m;

            lineItem.TaxableAmount = taxableAmount;

            // GST on Taxable
            var isInterState = DetermineInterState();
            // Inter-state status is derived again from SelectedParty and the firm GSTIN on every
            // line recalculation.
            var gstResult = _gstEngine.ComputeGST(taxableAmount, lineItem.GSTRate, isInterState);
            lineItem.CGST = gstResult.CGSTAmount;
            lineItem.SGST = gstResult.SGSTAmount;
            lineItem.IGST = gstResult.IGSTAmount;

            // Net = Taxable + GST, rounded to 2 decimals
            lineItem.NetAmount = Math.Round(taxableAmount + gstResult.TotalTax, 2);
        }

        private bool DetermineInterState()
        {
            // Supplier is outside the firm if their GSTIN state code differs from firm's.
            var firmGstin = GetFirmGstin();
            var supplierGstin = SelectedParty?.GSTIN;

            // If either GSTIN is missing, isInterState is passed to ComputeGST as false.
            if (string.IsNullOrWhiteSpace(firmGstin) || string.IsNullOrWhiteSpace(supplierGstin))
                return false;

            // The state-code comparison is left to the GST engine, with the supplier GSTIN first
            // and the firm GSTIN second.
            return _gstEngine.IsInterStateTransaction(supplierGstin, firmGstin);
        }

        /// <summary>
        /// Resolve the active firm GSTIN via the DI container.
        /// </summary>
        private string GetFirmGstin()
        {
            // The firm context is fetched from the global container on each call rather than
            // injected, so AppServiceProvider.Current must be built before any line amount is computed.
            return AppServiceProvider.Current.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
        }

        // ── Totals ────────────────────────────────────────────────────────────
        private void RecalculateTotals()
        {
            // Lines pass the same product and quantity filter as validation and the saved DTO.
            var validItems = LineItems
                .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
                .ToList();

            SubTotal = validItems.Sum(li => li.TaxableAmount);
            TotalCGST = validItems.Sum(li => li.CGST);
            TotalSGST = validItems.Sum(li => li.SGST);
            TotalIGST = validItems.Sum(li => li.IGST);
            TotalGST = TotalCGST + TotalSGST + TotalIGST;
            // Only scheme values are summed here. The percentage discounts are already folded into
            // EPR, and so into SubTotal.
            TotalDiscount = validItems.Sum(li => li.SchemeValue);
            NetTotal = validItems.Sum(li => li.NetAmount);
            TotalItems = validItems.Count;
            // Free units are counted too. For example, Qty 10 with FreeQty 2 adds 12 here, while
            // the amounts cover only the 10 paid units.
            TotalQty = validItems.Sum(li => li.Qty + li.FreeQty);
        }

        private void ResetTotals()
        {
            // ExecuteNew zeroes the totals directly instead of summing the fresh blank line.
            SubTotal = 0m;
            TotalDiscount = 0m;
            TotalCGST = 0m;
            TotalSGST = 0m;
            TotalIGST = 0m;
            TotalGST = 0m;
            NetTotal = 0m;
            TotalItems = 0;
            TotalQty = 0m;
        }

        // ── Supplier History Panel ────────────────────────────────────────────
        private async Task LoadSupplierHistoryAsync(int partyId)
        {
            // Cancel any prior in-flight load so rapid supplier switches don't
            // mix results, and flip the loading flag for the "Loading…" state.
            _supplierHistoryCts?.Cancel();
            // Each call gets its own source. The token captured below stays tied to this call even
            // after the field is replaced.
            _supplierHistoryCts = new CancellationTokenSource();
            var token = _supplierHistoryCts.Token;

            try
            {
                IsSupplierHistoryLoading = true;
                SupplierHistory.Clear();

                // Requests the supplier's purchase history, passing 5 as the count the panel
                // shows.
                var history = await _historyService.GetPartyHistory(
                    partyId, 5, TransactionType.Purchase);

                // A newer call may have started during the await. Its results take precedence, so
                // this call adds nothing.
                if (token.IsCancellationRequested)
                    return;

                foreach (var h in history)
                    SupplierHistory.Add(h);
            }
            catch (OperationCanceledException)
            {
                // Expected when user switches supplier rapidly — swallow silently.
            }
            catch (Exception)
            {
                // History panel is informational only — ignore load failures.
            }
            finally
            {
                // Only clear loading flag if this is the latest call.
                if (!token.IsCancellationRequested)
                    IsSupplierHistoryLoading = false;
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private PurchaseInvoiceDto BuildPurchaseInvoiceDto()
        {
            // Lines use the same filter as validation, and PartyId falls back to 0 when unset.
            // Rate and PurchaseRate both carry the line's purchase rate.
            return new PurchaseInvoiceDto
            {
                InvoiceNo = InvoiceNo,
                InvoiceDate = InvoiceDate,
                PartyId = PartyId ?? 0,
                Remarks = Remarks,
                Items = LineItems
                    .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
                    .Select(li => new PurchaseInvoiceItemDto
                    {
                        ProductId = li.ProductId,
                        BatchNo = li.BatchNo,
                        ExpiryDate = li.ExpiryDate,
                        Qty = li.Qty,
                        FreeQty = li.FreeQty,
                        Rate = li.PurchaseRate,
                        Discount1 = li.Discount1,
                        Discount2 = li.Discount2,
                        Discount3 = li.Discount3,
                        GSTRate = li.GSTRate,
                        Mrp = li.MRP,
                        PurchaseRate = li.PurchaseRate,
                        EffectivePurchaseRate = li.EPR,
                        NetPurchaseRate = li.NPR,
                        SaleRate1 = li.SaleRate1,
                        SaleRate2 = li.SaleRate2,
                        SaleRate3 = li.SaleRate3,
                        SaleRate4 = li.SaleRate4
                    })
                    .ToList()
            };
        }

        // ── Generate GRN Number ───────────────────────────────────────────────
        public async Task GenerateGrnNumberAsync()
        {
            try
            {
                // Asks the series service for the next purchase-invoice number.
                GrnNo = await _documentSeriesService.GetNextNumber(DocumentType.PurchaseInvoice);
            }
            catch
            {
                // Any failure leaves GrnNo blank instead of surfacing an error.
                GrnNo = string.Empty;
            }
        }

        // ── LoadInvoice (for EDIT mode) ───────────────────────────────────────
        public void LoadInvoice(PurchaseInvoice invoice)
        {
            if (invoice == null)
                return;

            // These assignments fire the change hooks: InvoiceDate resets DueDate to 30 days
            // later, and PartyId refreshes the save command.
            InvoiceNo = invoice.InvoiceNo;
            InvoiceDate = invoice.InvoiceDate;
            PartyId = invoice.PartyId;
            SelectedParty = invoice.Party;
            Remarks = invoice.Remarks;

            // SetParty is not called, so the loaded lines are not re-taxed. The rates, EPR, NPR
            // and stored amount are copied as saved.
            LineItems.Clear();
            foreach (var item in invoice.Items)
            {
                var lineItem = new PurchaseInvoiceLineItem
                {
                    ProductId = item.ProductId,
                    ProductName = item.Product?.ItemName ?? string.Empty,
                    BatchNo = item.BatchNo ?? string.Empty,
                    ExpiryDate = item.ExpiryDate,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    MRP = item.Mrp,
                    PurchaseRate = item.PurchaseRate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    EPR = item.EffectivePurchaseRate,
                    NPR = item.NetPurchaseRate,
                    GSTRate = item.GSTRate,
                    NetAmount = item.Amount,
                    SaleRate1 = item.SaleRate1,
                    SaleRate2 = item.SaleRate2,
                    SaleRate3 = item.SaleRate3,
                    SaleRate4 = item.SaleRate4
                };
                // Subscribed only after the initializer has set every property, so loading
                // triggers no recalculation and the stored EPR, NPR and NetAmount stay as saved.
                lineItem.PropertyChanged += LineItem_PropertyChanged;
                LineItems.Add(lineItem);
            }

            // Totals are summed from the loaded lines' current amount fields.
            RecalculateTotals();

            IsEditMode = true;
            StatusMessage = $"Editing Purchase Invoice: {invoice.InvoiceNo}";

            // History loads only for a positive supplier id.
            if (PartyId != null && PartyId > 0)
                _ = LoadSupplierHistoryAsync(PartyId.Value);
        }
    }
}
