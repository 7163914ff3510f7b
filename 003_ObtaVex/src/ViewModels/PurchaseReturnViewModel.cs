/*
 * Drives a screen for entering either a return of goods to a supplier or a rate-difference note,
 * keeping the header fields, the line items and the running totals as observable properties for
 * binding. An invoice can be looked up by Id or by number to fill in the supplier and one line per
 * invoice row, with each line's return quantity starting at zero. Saving runs Validate, then
 * BuildPurchaseReturnDto, then the transaction engine; in rate-difference mode it then makes a
 * second write to the saved debit note. Line and total amounts come from RecalculateLineItem,
 * which is rerun over every line whenever the mode flips.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels
{
    /// <summary>
    /// Purchase Return ViewModel — handles item-level returns to supplier.
    /// Supports two modes:
    /// 1. Linked to Purchase Invoice — items pre-populated from original invoice.
    /// 2. Rate Difference — allows rate differences without stock movement.
    /// </summary>
    public partial class PurchaseReturnViewModel : ObservableObject
    {
        /// <summary>
        /// Injected services; the constructor rejects a null for each one, so none of these is ever
        /// null after construction.
        /// </summary>
        private readonly ITransactionEngine _transactionEngine;
        private readonly IStockEngine _stockEngine;
        private readonly IGSTEngine _gstEngine;
        private readonly IRateCalculationService _rateCalculationService;
        private readonly IDatabaseManager _databaseManager;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly ICrossYearHistoryService _historyService;

        /// <summary>
        /// Stays empty until a save succeeds, then holds the number returned by the transaction
        /// engine.
        /// </summary>
        [ObservableProperty]
        private string _noteNo = string.Empty;

        [ObservableProperty]
        private DateTime _noteDate = DateTime.Now;

        [ObservableProperty]
        private int _partyId;

        [ObservableProperty]
        private string _partyName = string.Empty;

        /// <summary>
        /// A positive value is used for the invoice lookup in preference to LinkedInvoiceNo; once
        /// it has a value, Validate caps each line's Qty at OriginalQty in normal mode.
        /// </summary>
        [ObservableProperty]
        private int? _linkedPurchaseInvoiceId;

        [ObservableProperty]
        private string _linkedInvoiceNo = string.Empty;

        [ObservableProperty]
        private string _reason = string.Empty;

        /// <summary>
        /// Switches validation, DTO building and line arithmetic between the two modes; flipping it
        /// recalculates every line through OnIsRateDifferenceModeChanged.
        /// </summary>
        [ObservableProperty]
        private bool _isRateDifferenceMode;

        [ObservableProperty]
        private ObservableCollection<PurchaseReturnLineItem> _lineItems = new();

        /// <summary>
        /// The selected line; removal acts on it, and CanRemoveLineItem is true only while it is
        /// set.
        /// </summary>
        [ObservableProperty]
        private PurchaseReturnLineItem _currentLineItem;

        [ObservableProperty]
        private decimal _totalAmount;

        [ObservableProperty]
        private decimal _totalGSTAmount;

        [ObservableProperty]
        private decimal _netTotal;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string _statusMessage = "Ready";

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private ObservableCollection<PartyTransactionHistory> _partyHistory = new();

        [ObservableProperty]
        private ObservableCollection<ItemTransactionHistory> _itemHistory = new();

        /// <summary>
        /// Invoice rows from the most recent successful lookup, replaced on each load and emptied
        /// by ExecuteNew and ExecuteCancel.
        /// </summary>
        private List<PurchaseInvoiceItem> _originalInvoiceItems = new();

        // ========== COMMANDS ==========
        public IAsyncRelayCommand SaveCommand { get; }
        public IRelayCommand NewCommand { get; }
        public IRelayCommand CancelCommand { get; }
        public IRelayCommand AddLineItemCommand { get; }
        public IRelayCommand RemoveLineItemCommand { get; }
        public IAsyncRelayCommand LoadLinkedInvoiceCommand { get; }
        public IRelayCommand ToggleRateDifferenceModeCommand { get; }

        public PurchaseReturnViewModel(
            ITransactionEngine transactionEngine,
            IStockEngine stockEngine,
            IGSTEngine gstEngine,
            IRateCalculationService rateCalculationService,
            IDatabaseManager databaseManager,
            IDocumentSeriesService documentSeriesService,
            ICrossYearHistoryService historyService)
        {
            _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
            _stockEngine = stockEngine ?? throw new ArgumentNullException(nameof(stockEngine));
            _gstEngine = gstEngine ?? throw new ArgumentNullException(nameof(gstEngine));
            _rateCalculationService = rateCalculationService ?? throw new ArgumentNullException(nameof(rateCalculationService));
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
            _historyService = historyService ?? throw new ArgumentNullException(nameof(historyService));

            // CanExecuteSave is re-queried only when NotifyCanExecuteChanged is called, which the
            // change handlers do for PartyId and IsEditMode.
            SaveCommand = new AsyncRelayCommand(ExecuteSaveAsync, CanExecuteSave);
            NewCommand = new RelayCommand(ExecuteNew);
            CancelCommand = new RelayCommand(ExecuteCancel);
            AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
            RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);
            LoadLinkedInvoiceCommand = new AsyncRelayCommand(LoadLinkedInvoiceAsync);
            ToggleRateDifferenceModeCommand = new RelayCommand(ExecuteToggleRateDifferenceMode);
        }

        // ========== COMMAND EXECUTION ==========

        private void ExecuteNew()
        {
            NoteNo = string.Empty;
            NoteDate = DateTime.Now;
            PartyId = 0;
            PartyName = string.Empty;
            LinkedPurchaseInvoiceId = null;
            LinkedInvoiceNo = string.Empty;
            Reason = string.Empty;
            IsRateDifferenceMode = false;
            LineItems.Clear();
            _originalInvoiceItems.Clear();
            TotalAmount = 0;
            TotalGSTAmount = 0;
            NetTotal = 0;
            ErrorMessage = null;
            // Edit mode is one of the three conditions CanExecuteSave needs; the other two are a
            // positive PartyId and at least one line.
            IsEditMode = true;
            StatusMessage = "New Purchase Return — enter details and press F8 to save";
        }

        private void ExecuteCancel()
        {
            // Header fields such as party and note number are kept; only the lines, the cached
            // invoice rows and the error are cleared.
            IsEditMode = false;
            ErrorMessage = null;
            LineItems.Clear();
            _originalInvoiceItems.Clear();
            StatusMessage = "Operation cancelled";
        }

        private void ExecuteAddLineItem()
        {
            var newItem = new PurchaseReturnLineItem();
            LineItems.Add(newItem);
            // The new line becomes the selection, so a following Remove targets it.
            CurrentLineItem = newItem;
        }

        private void ExecuteRemoveLineItem()
        {
            if (CurrentLineItem != null)
            {
                LineItems.Remove(CurrentLineItem);
                // Selection moves to the last remaining line, or to null when the list is empty,
                // which makes CanRemoveLineItem false.
                CurrentLineItem = LineItems.LastOrDefault();
                // Totals are summed again so the removed line's amounts drop out.
                RecalculateTotals();
            }
        }

        private bool CanRemoveLineItem() => CurrentLineItem != null;

        private void ExecuteToggleRateDifferenceMode()
        {
            IsRateDifferenceMode = !IsRateDifferenceMode;
            StatusMessage = IsRateDifferenceMode
                ? "Rate Difference mode — only rate/amount adjustments, no stock movement"
                : "Purchase Return mode — stock will be reversed on save";
        }

        /// <summary>
        /// For example, PartyId 0 keeps Save disabled even with lines present.
        /// </summary>
        private bool CanExecuteSave() => IsEditMode && LineItems.Count > 0 && PartyId > 0;

        // ========== SAVE OPERATION ==========

        private async Task ExecuteSaveAsync()
        {
            try
            {
                IsBusy = true;
                ErrorMessage = null;

                // Validate must run before BuildPurchaseReturnDto because it can rewrite each
                // line's BatchNo, and the DTO copies BatchNo. Only the first problem found is
                // reported.
                var validationError = Validate();
                if (!string.IsNullOrEmpty(validationError))
                {
                    ErrorMessage = validationError;
                    return;
                }

                var dto = BuildPurchaseReturnDto();

                if (IsRateDifferenceMode)
                {
                    // Sets the same value the builder already chose: the entered Reason, or "Rate
                    // Difference" when it is blank.
                    dto.Reason = string.IsNullOrWhiteSpace(Reason) ? "Rate Difference" : Reason;
                }

                // The returned note's Id is later looked up among DebitNotes, and its NoteNo is
                // shown to the user.
                var savedNote = await _transactionEngine.SavePurchaseReturn(dto);

                if (IsRateDifferenceMode)
                {
                    // This is a separate write after the engine call has returned; if it throws,
                    // the generic catch reports it and NoteNo and IsEditMode are left unchanged.
                    await MarkAsRateDifference(savedNote.Id);
                }

                NoteNo = savedNote.NoteNo;
                IsEditMode = false;
                StatusMessage = IsRateDifferenceMode
                    ? $"Rate Difference Note {savedNote.NoteNo} saved successfully"
                    : $"Purchase Return {savedNote.NoteNo} saved successfully";
            }
            catch (InvalidOperationException ex)
            {
                // Messages from InvalidOperationException are shown as they are; any other
                // exception gets the prefix in the next handler.
                ErrorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error saving purchase return: {ex.Message}";
            }
            finally
            {
                // Runs on every path, including the early return after a validation error.
                IsBusy = false;
            }
        }

        // ========== LOAD LINKED INVOICE ==========

        private async Task LoadLinkedInvoiceAsync()
        {
            // The lookup proceeds when there is a positive Id or a non-blank invoice number; when
            // both are present, the Id is used.
            if (LinkedPurchaseInvoiceId == null || LinkedPurchaseInvoiceId <= 0)
            {
                if (string.IsNullOrWhiteSpace(LinkedInvoiceNo))
                {
                    ErrorMessage = "Please enter a source invoice number.";
                    return;
                }
            }

            try
            {
                IsBusy = true;
                ErrorMessage = null;

                // The context is disposed when the method ends.
                using var context = _databaseManager.GetActiveYearContext();

                // Find the invoice
                PurchaseInvoice? invoice;
                if (LinkedPurchaseInvoiceId != null && LinkedPurchaseInvoiceId.Value > 0)
                {
                    invoice = context.PurchaseInvoices
                        .FirstOrDefault(pi => pi.Id == LinkedPurchaseInvoiceId.Value);
                }
                else
                {
                    // Requires an exact match on InvoiceNo.
                    invoice = context.PurchaseInvoices
                        .FirstOrDefault(pi => pi.InvoiceNo == LinkedInvoiceNo);
                }

                if (invoice == null)
                {
                    // Clearing the Id makes the next attempt search by number.
                    ErrorMessage = $"Purchase Invoice '{LinkedInvoiceNo}' not found.";
                    LinkedPurchaseInvoiceId = null;
                    return;
                }

                // Load original invoice items
                var invoiceItems = context.PurchaseInvoiceItems
                    .Where(item => item.PurchaseInvoiceId == invoice.Id)
                    .ToList();

                _originalInvoiceItems = invoiceItems;

                LinkedPurchaseInvoiceId = invoice.Id;
                LinkedInvoiceNo = invoice.InvoiceNo;
                // Setting PartyId fires OnPartyIdChanged, which starts its own history load and
                // refreshes Save's can-execute state.
                PartyId = invoice.PartyId;

                // Load party name
                var masterContext = _databaseManager.GetMasterContext();
                var party = masterContext.Parties.FirstOrDefault(p => p.Id == invoice.PartyId);
                if (party != null)
                    PartyName = party.Name;

                // Pre-populate line items from original invoice
                LineItems.Clear();
                foreach (var invItem in invoiceItems)
                {
                    // Qty starts at zero so nothing is returned until the user enters a quantity.
                    // OriginalQty is the cap that Validate enforces and the multiplier for rate
                    // differences, and OriginalRate is the baseline for a rate difference. Expiry
                    // becomes a two-digit month and a four-digit year, or empty when the row has
                    // no date.
                    var lineItem = new PurchaseReturnLineItem
                    {
                        ProductId = invItem.ProductId,
                        BatchNo = invItem.BatchNo ?? string.Empty,
                        Expiry = invItem.ExpiryDate?.ToString("MM/yyyy") ?? string.Empty,
                        OriginalQty = invItem.Qty,
                        Qty = 0,
                        Rate = invItem.Rate,
                        OriginalRate = invItem.Rate,
                        GSTRate = invItem.GSTRate,
                        MRP = invItem.Mrp,
                        PurchaseRate = invItem.PurchaseRate
                    };

                    // Load product name
                    var product = masterContext.Products.FirstOrDefault(p => p.Id == invItem.ProductId);
                    // If the product is not found, ProductName keeps the value the line was
                    // created with.
                    if (product != null)
                        lineItem.ProductName = product.ItemName;

                    LineItems.Add(lineItem);
                }

                StatusMessage = $"Loaded invoice {invoice.InvoiceNo} with {invoiceItems.Count} items";

                // Load party transaction history
                await LoadPartyHistoryAsync(PartyId);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Error loading invoice: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        // ========== VALIDATION ==========

        private string? Validate()
        {
            // Checks run in a fixed order and stop at the first failure: party, line count, then
            // each line in turn, then the quantity cap.
            if (PartyId <= 0)
                return "Please select a supplier (Party).";

            if (LineItems.Count == 0)
                return "At least one line item is required.";

            foreach (var item in LineItems)
            {
                if (item.ProductId <= 0)
                    return "Product is required for all line items.";

                // In normal mode, quantities and batch are checked. In rate mode, a line fails
                // only when Rate equals OriginalRate and RateDifferenceAmount is zero; for
                // example, Rate 100 with OriginalRate 100 and a zero difference is rejected.
                if (!IsRateDifferenceMode)
                {
                    // Minus quantities are not allowed here, and the helper's message is reused
                    // with the product name appended.
                    if (!StockBillingSettings.TryValidateLineQtyAndFree(item.Qty, item.FreeQty, allowMinusLineQty: false, out var qtyErr))
                        return $"{qtyErr} (product '{item.ProductName}').";

                    // The helper's result replaces the line's BatchNo, so validation itself
                    // changes the line before the DTO is built.
                    item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(
                        _databaseManager, item.ProductId, item.BatchNo);
                    // A batch is required only when ShowBatch is on.
                    if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(item.BatchNo))
                        return $"Batch number is required for product '{item.ProductName}'.";
                }
                else
                {
                    // Rate difference mode: validate rate changed
                    if (item.Rate == item.OriginalRate && item.RateDifferenceAmount == 0)
                        return $"No rate difference specified for product '{item.ProductName}'.";
                }
            }

            // If linked to invoice, validate quantities don't exceed original
            if (LinkedPurchaseInvoiceId.HasValue && !IsRateDifferenceMode)
            {
                // The cap applies only to linked, non-rate returns; for example, OriginalQty 10
                // with Qty 12 fails, while Qty 10 passes.
                foreach (var item in LineItems)
                {
                    if (item.Qty > item.OriginalQty)
                    {
                        return $"Return quantity ({item.Qty}) exceeds original invoice quantity ({item.OriginalQty}) " +
                               $"for product '{item.ProductName}', batch '{item.BatchNo}'.";
                    }
                }
            }

            return null;
        }

        // ========== BUILD DTOs ==========

        private PurchaseReturnDto BuildPurchaseReturnDto()
        {
            // In rate mode a blank Reason becomes "Rate Difference"; in normal mode Reason is
            // passed through as it is, even if empty.
            var dto = new PurchaseReturnDto
            {
                NoteDate = NoteDate,
                PartyId = PartyId,
                LinkedPurchaseInvoiceId = LinkedPurchaseInvoiceId,
                Reason = IsRateDifferenceMode ? (string.IsNullOrWhiteSpace(Reason) ? "Rate Difference" : Reason) : Reason,
                Items = new List<PurchaseReturnItemDto>()
            };

            foreach (var item in LineItems)
            {
                // Rate lines carry Qty 0 and the absolute per-unit difference as Rate; for
                // example, a RateDifferenceAmount of -5 is sent as Rate 5, so the sign is not
                // carried in the DTO.
                if (IsRateDifferenceMode)
                {
                    // For rate difference mode: Qty = 0 (no stock movement), Rate = the difference amount
                    var itemDto = new PurchaseReturnItemDto
                    {
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo,
                        Expiry = item.Expiry,
                        Qty = 0,
                        Rate = Math.Abs(item.RateDifferenceAmount),
                        GSTRate = item.GSTRate
                    };
                    dto.Items.Add(itemDto);
                }
                else
                {
                    // Normal lines send the user's Qty and Rate exactly as entered.
                    var itemDto = new PurchaseReturnItemDto
                    {
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo,
                        Expiry = item.Expiry,
                        Qty = item.Qty,
                        Rate = item.Rate,
                        GSTRate = item.GSTRate
                    };
                    dto.Items.Add(itemDto);
                }
            }

            return dto;
        }

        // ========== MARK AS RATE DIFFERENCE ==========

        private async Task MarkAsRateDifference(int debitNoteId)
        {
            // A fresh context is opened here, so this update is committed on its own through
            // SaveChangesAsync.
            using var context = _databaseManager.GetActiveYearContext();
            var debitNote = context.DebitNotes
                .FirstOrDefault(dn => dn.Id == debitNoteId);

            if (debitNote != null)
            {
                // Clearing IsPurchaseReturn marks the record as a rate-difference note, and Reason
                // gets the same blank-text fallback used in the DTO.
                debitNote.IsPurchaseReturn = false; // This is a rate difference, not a return
                debitNote.Reason = string.IsNullOrWhiteSpace(Reason) ? "Rate Difference" : Reason;
                await context.SaveChangesAsync();
            }
        }

        // ========== RECALCULATION ==========

        public void RecalculateLineItem(PurchaseReturnLineItem item)
        {
            // A null line is ignored and the totals are not touched.
            if (item == null) return;

            // For example, Rate 95, OriginalRate 100, OriginalQty 10 and GSTRate 12 give a
            // difference of -5, an Amount of 50, a GSTAmount of 6.00 and a NetAmount of 56.
            if (IsRateDifferenceMode)
            {
                // For rate difference: amount = difference per unit × original qty
                var difference = item.Rate - item.OriginalRate;
                item.RateDifferenceAmount = difference;
                item.Amount = Math.Abs(difference * item.OriginalQty);
                // Math.Round with two decimals uses banker's rounding by default, so a raw tax of
                // 0.125 becomes 0.12.
                item.GSTAmount = Math.Round(item.Amount * item.GSTRate / 100, 2);
                item.NetAmount = item.Amount + item.GSTAmount;
            }
            else
            {
                // For example, Qty 3, Rate 40 and GSTRate 5 give an Amount of 120, a GSTAmount of
                // 6.00 and a NetAmount of 126.
                item.Amount = item.Qty * item.Rate;
                item.GSTAmount = Math.Round(item.Amount * item.GSTRate / 100, 2);
                item.NetAmount = item.Amount + item.GSTAmount;
            }
            // Each call sums the whole list again, so a mode flip over n lines produces n full
            // sums.
            RecalculateTotals();
        }

        private void RecalculateTotals()
        {
            // Totals add the values stored on each line, so a line never passed through
            // RecalculateLineItem contributes whatever amounts it already holds.
            TotalAmount = LineItems.Sum(x => x.Amount);
            TotalGSTAmount = LineItems.Sum(x => x.GSTAmount);
            NetTotal = LineItems.Sum(x => x.NetAmount);
        }

        // ========== HISTORY METHODS ==========

        private async Task LoadPartyHistoryAsync(int partyId)
        {
            try
            {
                // Fetches at most five purchase transactions for the party.
                var history = await _historyService.GetPartyHistory(partyId, 5, TransactionType.Purchase);
                // A new collection instance is assigned rather than the old one being filled, so
                // bindings see a property change.
                PartyHistory = new ObservableCollection<PartyTransactionHistory>(history);
            }
            catch
            {
                // Silently handle — history is supplementary
                PartyHistory.Clear();
            }
        }

        public async Task LoadItemHistoryAsync(int productId)
        {
            try
            {
                // Uses the same limit of five purchase transactions, keyed by product; on failure,
                // the current list is cleared instead of an error being shown.
                var history = await _historyService.GetItemHistory(productId, 5, TransactionType.Purchase);
                ItemHistory = new ObservableCollection<ItemTransactionHistory>(history);
            }
            catch
            {
                // Silently handle — history is supplementary
                ItemHistory.Clear();
            }
        }

        // ========== OBSERVABLE PROPERTY CHANGE HANDLERS ==========

        partial void OnPartyIdChanged(int value)
        {
            // History is loaded only for a positive party, and the task is discarded;
            // LoadPartyHistoryAsync catches its own exceptions, so none escape from this handler.
            if (value > 0)
            {
                _ = LoadPartyHistoryAsync(value);
            }
            SaveCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsRateDifferenceModeChanged(bool value)
        {
            // Each line is recalculated under the new mode, so amounts switch between Qty times
            // Rate and the rate difference times OriginalQty.
            foreach (var item in LineItems)
            {
                RecalculateLineItem(item);
            }
        }

        /// <summary>
        /// Keeps Save's enabled state in step with edit mode.
        /// </summary>
        partial void OnIsEditModeChanged(bool value) => SaveCommand.NotifyCanExecuteChanged();
    }
}
