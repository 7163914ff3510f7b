/*
 * Computes the purchase invoice footer from the item rows and levy lines, shows the totals, and
 * then schedules slower follow-up work: the footer summary, the account posting preview and bill
 * settlements. Saving checks the dates, supplier, items, batches and party credit, then builds a
 * DTO that either creates a new invoice or updates the stored one through the transaction engine.
 * Print, preview and export need a saved invoice with no unsaved edits, and offer to save first.
 * Refresh and reset refill the form with dirty tracking switched off. RecalculateTotals stores
 * _lastFooterResult and _lastIsInterState, and the posting preview reads them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Adds up gross, discount and GST over the product rows, hands the sums to the levy footer
        /// helper, and writes the results to the text blocks. For example, Qty 10 at Rate 50 with a
        /// 20 discount gives gross 500 and taxable 480. At 12% GST, that row adds 57.6 to the value
        /// passed as taxableAmount.
        /// </summary>
        private void RecalculateTotals()
        {
            // Blocks re-entry. If anything run during a recalculation calls this method again, the
            // nested call returns at once instead of recalculating.
            if (_itemViewModels == null || _isRecalculatingTotals) return;

            _isRecalculatingTotals = true;
            try
            {
                decimal subTotal = 0, totalDiscount = 0, taxableAmount = 0;

                // Rows without a positive ProductId are left out here and in the item count below,
                // so half-filled rows don't change the totals.
                foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
                {
                    // The discount is subtracted after gross is formed, so GST applies to the
                    // discounted amount only.
                    var grossAmount = item.Qty * item.Rate;
                    var discAmt = item.DiscountAmount;
                    var taxable = grossAmount - discAmt;

                    subTotal += grossAmount;
                    totalDiscount += discAmt;
                    taxableAmount += taxable * (item.GSTRate / 100);
                }

                // Uses the supplier picked in the combo first, then the loaded invoice's supplier,
                // else 0. With 0, the inter-state check is skipped, the GST is treated as local,
                // and the GST type shows a dash.
                int partyId = (PartyCombo.SelectedValue as int?) ?? (_purchaseInvoice?.PartyId ?? 0);
                bool isInterState = false;
                if (partyId > 0)
                {
                    // A master-database context is opened for each recalculation that has a party,
                    // and it is disposed when this block ends.
                    using var masterDb = Master();
                    var firmState = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
                    isInterState = TransactionLevyFooterHelper.DetermineInterState(masterDb, partyId, firmState);
                }

                // Levy types are reloaded before the footer is computed, so the footer uses the
                // current master definitions for the levy lines.
                RefreshLevyTypesFromMaster();
                var footer = TransactionLevyFooterHelper.Recalculate(
                    _footerCalculator,
                    _levyLines,
                    _levyTypes,
                    subTotal,
                    totalDiscount,
                    taxableAmount,
                    isInterState,
                    LevyDocumentScope.Purchase);

                // Amounts show two decimals. The net total uses N0 (no decimals), and rounding
                // appears separately as the round-off amount.
                SubTotalText.Text = footer.SubTotal.ToString("N2");
                TotalDiscountText.Text = footer.TotalDiscount.ToString("N2");
                TaxableText.Text = footer.TaxableAmount.ToString("N2");
                GstText.Text = footer.TotalGst.ToString("N2");
                RoundOffText.Text = footer.RoundingAmount.ToString("N2");
                NetTotalText.Text = footer.NetTotal.ToString("N0");
                HeaderNetTotalText.Text = footer.NetTotal.ToString("N0");

                var itemCount = _itemViewModels.Count(i => i.ProductId > 0);
                ItemCountText.Text = $"Items: {itemCount}";
                HeaderItemCountText.Text = itemCount.ToString();
                GstTypeText.Text = partyId > 0 ? (isInterState ? "Inter-State" : "Local") : "—";

                UpdateReplacementFooter();
                // These two values feed BuildPostingPreviewInvoice. Until the first recalculation,
                // _lastFooterResult is null and the posting preview does nothing.
                _lastFooterResult = footer;
                _lastIsInterState = isInterState;

                // The slower refreshes go to the helper and the Dispatcher instead of running
                // inline. The two async refreshes are started without being awaited.
                _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, () =>
                {
                    RefreshFooterSummary();
                    _ = RefreshAccountPostingPreviewAsync();
                    _ = RefreshBillSettlementsAsync();
                });
            }
            finally
            {
                // The guard is cleared in finally, so an exception thrown during the calculation
                // doesn't block later recalculations.
                _isRecalculatingTotals = false;
            }
        }

        /// <summary>
        /// Sends an unsaved invoice built from the current form to the posting host. It does
        /// nothing when there is no host, no footer yet, or no supplier in the combo. Unlike
        /// RecalculateTotals, it does not fall back to the loaded invoice's party.
        /// </summary>
        private async Task RefreshAccountPostingPreviewAsync()
        {
            if (_accountPostingHost == null || _lastFooterResult == null)
                return;

            int partyId = (PartyCombo.SelectedValue as int?) ?? 0;
            if (partyId <= 0)
                return;

            // Any failure in building or refreshing the preview is swallowed, so typing in the
            // form is never interrupted by a preview error.
            try
            {
                var preview = BuildPostingPreviewInvoice(partyId);
                await _accountPostingHost.RefreshPurchasePreviewAsync(preview);
            }
            catch
            {
                // Posting preview is display-only; footer totals remain valid.
            }
        }

        /// <summary>
        /// Builds an in-memory PurchaseInvoice that mirrors the form. It expects _lastFooterResult
        /// to be set, which the caller checks.
        /// </summary>
        private PurchaseInvoice BuildPostingPreviewInvoice(int partyId)
        {
            var footer = _lastFooterResult!;
            var items = new List<PurchaseInvoiceItem>();
            if (_itemViewModels != null)
            {
                foreach (var vm in _itemViewModels.Where(i => i.ProductId > 0))
                {
                    // Each preview line's Amount is qty times rate minus discount, and its GST is
                    // that amount times the rate over 100. This matches the per-row formula in
                    // RecalculateTotals.
                    var lineTotal = (vm.Qty * vm.Rate) - vm.DiscountAmount;
                    items.Add(new PurchaseInvoiceItem
                    {
                        ProductId = vm.ProductId,
                        Qty = vm.Qty,
                        Rate = vm.Rate,
                        Discount = vm.DiscountAmount,
                        Amount = lineTotal,
                        GSTAmount = lineTotal * (vm.GSTRate / 100)
                    });
                }
            }

            // Levy lines are copied field by field from the view models, so the preview holds
            // plain entity objects rather than the live view models.
            var levyLines = _levyLines.Select(vm => new PurchaseInvoiceLevyLine
            {
                LevyTypeId = vm.LevyTypeId,
                LevyCode = vm.LevyCode,
                LevyName = vm.LevyName,
                Effect = vm.Effect,
                Sign = vm.Sign,
                CalculationMode = vm.CalculationMode,
                Amount = vm.Amount,
                GstRate = vm.GstRate,
                GstAmount = vm.GstAmount,
                LineTotal = vm.LineTotal,
                DisplayOrder = vm.DisplayOrder
            }).ToList();

            // The invoice date is parsed and checked against the active financial year. The out
            // value is used for the preview date.
            TransactionEntryUiHelper.TryValidateInvoiceDate(
                InvoiceDateText,
                (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()),
                out var invoiceDate,
                "Invoice Date");

            // Falls back to Credit when the bill type combo holds no BillType.
            var billType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit;
            return new PurchaseInvoice
            {
                Id = _purchaseInvoice?.Id ?? 0,
                InvoiceNo = !string.IsNullOrWhiteSpace(InvoiceNoText.Text) && InvoiceNoText.Text != "(Auto)"
                    ? InvoiceNoText.Text.Trim()
                    : _purchaseInvoice?.InvoiceNo ?? "PREVIEW",
                InvoiceDate = invoiceDate,
                PartyId = partyId,
                BillType = billType,
                IsInterState = _lastIsInterState,
                SubTotal = footer.SubTotal,
                Discount = footer.TotalDiscount,
                GSTAmount = footer.TotalGst,
                NetTotal = footer.NetTotal,
                FooterDiscount = footer.FooterDiscount,
                OtherCharges = footer.OtherCharges,
                OtherChargesGst = footer.OtherChargesGst,
                TcsTds = footer.TcsTds,
                Adjustment = footer.Adjustment,
                RoundingAmount = footer.RoundingAmount,
                Items = items,
                LevyLines = levyLines
            };
        }

        /// <summary>
        /// Printing runs only after the invoice is saved and clean. _currentDocumentId is read
        /// after any save made by the check.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;
            TransactionEntryPostSaveHelper.TryPrintDocument("PurchaseInvoice", _currentDocumentId, null, true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;
            TransactionEntryPostSaveHelper.TryPreviewDocument("PurchaseInvoice", _currentDocumentId, null, true, this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;
            var exportSvc = App.Services.GetRequiredService<TransactionBillExportService>();
            var result = exportSvc.ExportWithDialog("PurchaseInvoice", _currentDocumentId);
            // A cancelled export dialog is not reported. The message is compared
            // case-insensitively, and any other failure shows its message or a generic one.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Reloads the saved invoice from the year database and throws away edits made in the form.
        /// It does nothing for a new invoice, whose id is 0.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved invoice.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // When there are unsaved edits, the helper asks before discarding them, and refusing
            // leaves the form as it is.
            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Purchase Invoice", Window.GetWindow(this), OnDraftDiscarded))
                return;

            // Once the user accepts, the form counts as clean, even if the invoice is not found
            // below.
            _entryDirty = false;
            try
            {
                using var yearDb = Year();
                // Items, levy lines and both adjustment collections are loaded eagerly, because
                // ReloadFromInvoice reads all of them.
                var invoice = yearDb.PurchaseInvoices.Include(pi => pi.Items).Include(pi => pi.LevyLines)
                    .Include(pi => pi.CreditAdjustments).Include(pi => pi.DebitAdjustments)
                    .FirstOrDefault(pi => pi.Id == _currentDocumentId);
                if (invoice == null)
                {
                    MessageBox.Show("Purchase invoice not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Reload writes into many fields. Dirty tracking is suppressed so those writes are
                // not counted as user edits. If ReloadFromInvoice throws, the catch clears it.
                _suppressDirtyTracking = true;
                // A reloaded invoice always puts the form in edit mode.
                _isEditMode = true;
                ReloadFromInvoice(invoice);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (Exception ex)
            {
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true at once for a saved invoice with no unsaved edits. Otherwise it asks to
        /// save, and answering No cancels the action.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            var answer = MessageBox.Show($"Save the invoice before {actionName}?", "Save required",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
                return false;

            // A save already in progress makes the action quietly return false, rather than
            // starting a second save.
            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                // A failed validation returns false without a message here, because
                // ExecuteSaveAsync has already shown its own.
                if (!await ExecuteSaveAsync())
                    return false;
                _entryDirty = false;
                _onSaveCallback?.Invoke();
                // Succeeds only if the save left a positive document id, which the print, preview
                // and export calls then use.
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, since that often carries
                // the database error. _isSaving is reset in finally in every case.
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Clears the form for a new invoice. Dirty tracking is off throughout, so clearing the
        /// fields doesn't count as user edits.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck, "PurchaseInvoice");
            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            // All four adjustment and settlement collections are emptied before the settlement
            // display is refreshed, so it shows nothing.
            _creditAdjustments.Clear();
            _debitAdjustments.Clear();
            _challanClaimSettlements.Clear();
            _schemeClaimSettlements.Clear();
            UpdatePrcSettlementDisplay();
            PartyCombo.SelectedValue = null;
            PartyBillNoText.Text = "";
            PartyBillDateText.Text = "";
            TransportCombo.Text = "";
            OrderNoText.Text = "";
            OrderDateText.Text = "";
            RemarksText.Text = "";
            DueDateText.Text = "";
            BillTypeCombo.SelectedItem = BillType.Credit;
            InvoiceDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewInvoiceNumber();
            _itemViewModels?.Clear();
            // The item list gets one blank row after clearing, so there is always a row to type
            // into.
            _itemViewModels?.Add(new PurchaseInvoiceItemViewModel(_databaseManager));
            // Levy lines are kept and only their amounts set to zero, so the levy layout stays
            // while the charges are removed.
            foreach (var levyVm in _levyLines)
            {
                levyVm.Amount = 0m;
            }
            // Recalculating after the reset puts the footer back to zero. The party combo was
            // already cleared, so GST type shows a dash.
            RecalculateTotals();
            BillSettlementPanel.Clear();
            UpdateSupplierInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Fills every header field, item row, adjustment and settlement list from a stored
        /// invoice, then rebuilds the footer. Null text fields become empty strings, and a default
        /// invoice date shows today.
        /// </summary>
        private void ReloadFromInvoice(PurchaseInvoice invoice)
        {
            InvoiceNoText.Text = invoice.InvoiceNo;
            InvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate == default ? DateTime.Today : invoice.InvoiceDate);
            ApplyPartyComboSelection(invoice.PartyId);
            PartyBillNoText.Text = invoice.PartyBillNo ?? "";
            PartyBillDateText.Text = DateEntryService.ToDisplayString(invoice.PartyBillDate);
            DueDateText.Text = DateEntryService.ToDisplayString(invoice.DueDate);
            BillTypeCombo.SelectedItem = invoice.BillType;
			OrderNoText.Text = invoice.OrderNo ?? "";
			OrderDateText.Text = DateEntryService.ToDisplayString(invoice.OrderDate);
			TransportCombo.Text = invoice.Transport ?? "";
			RemarksText.Text = invoice.Remarks ?? "";
			TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, invoice.DocumentSeriesId, true);
			_itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                // Rows are numbered from 1 in the order the invoice's items are stored.
                int sn = 0;
                foreach (var item in invoice.Items ?? new List<PurchaseInvoiceItem>())
                {
                    var itemVm = new PurchaseInvoiceItemViewModel(item, _databaseManager);
                    itemVm.SerialNo = ++sn;
                    _itemViewModels.Add(itemVm);
                }

                // An invoice with no items still gets one blank row to edit.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new PurchaseInvoiceItemViewModel(_databaseManager));
            }

            _creditAdjustments.Clear();
            foreach (var row in invoice.CreditAdjustments ?? new List<PurchaseInvoiceCreditAdjustment>())
            {
                _creditAdjustments.Add(new PurchaseInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = row.CreditNoteId,
                    CreditNoteNo = row.CreditNoteNo,
                    CreditNoteDate = row.CreditNoteDate,
                    AdjustedAmount = row.AdjustedAmount
                });
            }

            _debitAdjustments.Clear();
            foreach (var row in invoice.DebitAdjustments ?? new List<PurchaseInvoiceDebitAdjustment>())
            {
                _debitAdjustments.Add(new PurchaseInvoiceDebitAdjustmentDto
                {
                    DebitNoteId = row.DebitNoteId,
                    DebitNoteNo = row.DebitNoteNo,
                    DebitNoteDate = row.DebitNoteDate,
                    AdjustedAmount = row.AdjustedAmount
                });
            }

            _challanClaimSettlements.Clear();
            // Challan settlements and scheme claim settlements are read from two separate year
            // contexts, without change tracking, filtered by this invoice's id.
            using (var settleDb = Year())
            {
                foreach (var row in settleDb.PurchaseReturnChallanSettlements.AsNoTracking()
                    .Where(s => s.PurchaseInvoiceId == invoice.Id).ToList())
                {
                    _challanClaimSettlements.Add(new PurchaseReturnChallanSettlementDto
                    {
                        PurchaseReturnChallanId = row.PurchaseReturnChallanId,
                        PurchaseInvoiceId = row.PurchaseInvoiceId,
                        SupplierCreditNoteNo = row.SupplierCreditNoteNo,
                        SupplierCreditNoteDate = row.SupplierCreditNoteDate,
                        SettledAmount = row.SettledAmount,
                        CloseRemainingAsSettled = row.IsShortfallClose,
                        Remarks = row.Remarks
                    });
                }
            }

            _schemeClaimSettlements.Clear();
            using (var settleDb = Year())
            {
                foreach (var row in settleDb.SchemeClaimSettlements.AsNoTracking()
                    .Where(s => s.PurchaseInvoiceId == invoice.Id).ToList())
                {
                    _schemeClaimSettlements.Add(new SchemeClaimSettlementDto
                    {
                        SchemeClaimId = row.SchemeClaimId,
                        PurchaseInvoiceId = row.PurchaseInvoiceId,
                        SettledAmount = row.SettledAmount,
                        Remarks = row.Remarks
                    });
                }
            }

            UpdatePrcSettlementDisplay();

            // _purchaseInvoice is set before the footer is rebuilt, because RecalculateTotals uses
            // its PartyId when the party combo has no value.
            _purchaseInvoice = invoice;
            SetupLevyFooter(invoice);
            RecalculateTotals();
            UpdateSupplierInfoDisplay();
            RefreshLoadedLinePreviews();
            _ = RefreshBillSettlementsAsync();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TryCloseEntry();
        }

        /// <summary>
        /// Tidies a typed date when the field loses focus. Blank text stays blank, text that won't
        /// parse is left as typed, and valid text is rewritten in the standard format.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;
            if (string.IsNullOrWhiteSpace(textBox.Text))
                return;   // leave empty — do not default to today
            if (DateEntryService.TryParse(textBox.Text, out var parsedDate, out var formatted))
                textBox.Text = formatted;
        }

        /// <summary>
        /// A required date must parse. On failure the user is warned and the field gets focus. On
        /// success the field text is replaced with the standard format.
        /// </summary>
        private bool TryGetRequiredDate(TextBox textBox, string fieldLabel, out DateTime date)
        {
            if (!DateEntryService.TryParse(textBox.Text, out date, out var formatted))
            {
                MessageBox.Show(
                    $"Enter a valid {fieldLabel}. Examples: 1006, 100626, 10/06/2026.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                textBox.Focus();
                return false;
            }

            textBox.Text = formatted;
            return true;
        }

        /// <summary>
        /// Checks the form in order and stops at the first problem with a message: invoice date and
        /// financial year, supplier, items, batches, order date, then party credit. It then creates
        /// or updates the invoice.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            if (!TryGetRequiredDate(InvoiceDateText, "invoice date", out var invoiceDate))
                return false;

            // Only InvalidOperationException from the year check counts as a validation failure.
            // Other exceptions reach the caller.
            try
            {
                using var masterDb = Master();
                new FinancialYearService(masterDb).EnsureDateInCurrentYear(invoiceDate, "Invoice Date");
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                InvoiceDateText.Focus();
                return false;
            }

            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Please select a supplier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }
            int partyId = (int)PartyCombo.SelectedValue!;

            // Only rows with a product and a quantity or free quantity are saved. Other rows are
            // silently left out, not reported.
            var validItems = _itemViewModels?
                .Where(i => i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty))
                .ToList();
            if (validItems == null || validItems.Count == 0)
            {
                MessageBox.Show("Please add at least one item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            foreach (var item in validItems)
            {
                if (!StockBillingSettings.TryValidateLineQtyAndFree(item.Qty, item.FreeQty, false, out var lineError))
                {
                    MessageBox.Show($"{lineError} ({item.ProductName})", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The batch helper may fill in a batch number. The required-batch check then runs
                // on that result.
                item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(
                    _databaseManager,
                    item.ProductId,
                    item.BatchNo);

                if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(item.BatchNo))
                {
                    MessageBox.Show($"Batch number is required for {item.ProductName}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // The order date is optional. When it is given, it must parse, and the field is
            // rewritten in the standard format.
            DateTime? orderDate = null;
            if (!string.IsNullOrWhiteSpace(OrderDateText.Text))
            {
                if (!DateEntryService.TryParse(OrderDateText.Text, out var parsedOrderDate, out var formattedOrderDate))
                {
                    MessageBox.Show(
                        "Enter a valid order date. Examples: 1006, 100626, 10/06/2026.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    OrderDateText.Focus();
                    return false;
                }
                OrderDateText.Text = formattedOrderDate;
                orderDate = parsedOrderDate;
            }

            // Recalculating here makes NetTotalText match the rows being saved before it is parsed
            // for the credit check. Text that won't parse counts as 0.
            RecalculateTotals();

            var netTotal = decimal.TryParse(NetTotalText.Text, out var nt) ? nt : 0m;
            if (!await PartyCreditControlService.ValidateBeforeSaveAsync(_databaseManager, _accountingEngine, partyId, netTotal, false))
                return false;

            var dto = BuildPurchaseInvoiceDto(invoiceDate, partyId, validItems, orderDate);
            PurchaseInvoice invoice;

            // An existing invoice keeps its id, and its number comes from the text box, the loaded
            // invoice, or the raw text, in that order.
            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                dto.InvoiceNo = !string.IsNullOrWhiteSpace(InvoiceNoText.Text) && InvoiceNoText.Text != "(Auto)"
                        ? InvoiceNoText.Text.Trim()
                        : _purchaseInvoice?.InvoiceNo ?? InvoiceNoText.Text.Trim();
                invoice = await _transactionEngine.UpdatePurchaseInvoice(dto);
            }
            else
            {
                // A new invoice is sent without a number, and the number the engine returns is
                // shown below.
                dto.InvoiceNo = null;
                invoice = await _transactionEngine.SavePurchaseInvoice(dto);
            }

            InvoiceNoText.Text = invoice.InvoiceNo;
            // Stores the returned id, which moves the form into edit mode so the next save updates
            // this invoice instead of creating another.
            _currentDocumentId = invoice.Id;
            _isEditMode = invoice.Id > 0;
            return true;
        }
    }
}
