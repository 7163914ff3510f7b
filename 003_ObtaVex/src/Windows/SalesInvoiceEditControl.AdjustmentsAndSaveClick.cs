/*
 * Builds sales invoice line DTOs from item view models and handles choosing credit notes to adjust
 * against the invoice, and saving it. ItemHandlerResult holds the product and stock-batch lookups
 * that ConvertToDto needs, taking purchase rates from a matching batch or the product master and
 * passing rates through the conversion service with the line's conversion factor. The two credit
 * handlers use different picker windows, but both replace the whole _creditAdjustments list only
 * when the user confirms, then mark the entry dirty. Save_Click uses _isSaving to block re-entry,
 * awaits ExecuteSaveAsync, and only on success runs the optional pending-credit-note prompt and
 * then the shared post-save actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        /// <summary>
        /// Holds the lookups for item conversion: products keyed by id, the stock batches searched
        /// by FindExistingBatch, and the owning control, which supplies the retail flag. Every
        /// field starts as null!, so the caller must assign all four before calling either method.
        /// </summary>
        private sealed class ItemHandlerResult
        {
            public Dictionary<int, Product> products = null!;
            public List<int> productIds = null!;
            public List<StockBatch> yearBatches = null!;
            public SalesInvoiceEditControl owner = null!;

            /// <summary>
            /// Returns null for a blank batch number. Otherwise it trims the input and compares it
            /// case-insensitively with the stored BatchNo, which is not trimmed. When several
            /// batches match, it returns the first one in list order.
            /// </summary>
            public StockBatch? FindExistingBatch(int productId, string? batchNo)
            {
                if (string.IsNullOrWhiteSpace(batchNo)) return null;
                string normalized = batchNo.Trim();
                return yearBatches.FirstOrDefault(b =>
                    b.ProductId == productId &&
                    string.Equals(b.BatchNo, normalized, StringComparison.OrdinalIgnoreCase));
            }
            public SalesInvoiceItemDto ConvertToDto(SalesInvoiceItemViewModel itemVm)
            {
                // If the product id is not in the dictionary, product stays null, and each later
                // product?. expression falls back to 0 or to the line Rate.
                products.TryGetValue(itemVm.ProductId, out var product);

                // Look up the stock batch by (ProductId, BatchNo) to reliably match
                // the correct batch even if ViewModel IDs are stale or null.
                var existingBatch = FindExistingBatch(itemVm.ProductId, itemVm.BatchNo);

                // Resolve purchase rate: the matched batch's rate when positive,
                // otherwise the product master.
                decimal pRate = existingBatch?.PurchaseRate > 0 ? existingBatch.PurchaseRate : product?.PurchaseRate ?? 0m;
                // The conditional binds looser than ??, so the fallback is (product?.PurchaseRate
                // ?? 0m). For example, a batch with PurchaseRate 0 and a product rate of 12.5
                // gives pRate 12.5. With no matching batch, null > 0 is false, so the master rate
                // is used as well.
                decimal purchaseRate = ProductUnitConversionService.ConvertRate(pRate, 1m, itemVm.ConversionFactor);

                // The effective purchase rate follows the same rule: the batch EPR when positive,
                // otherwise the product master value, otherwise 0.
                decimal epRate = existingBatch?.EPR > 0 ? existingBatch.EPR : product?.EffectivePurchaseRate ?? 0m;
                decimal effectivePurchaseRate = ProductUnitConversionService.ConvertRate(epRate, 1m, itemVm.ConversionFactor);

                // BatchNo is trimmed, and a blank value becomes null, the same normalisation
                // FindExistingBatch applies. In non-retail mode a positive view-model SaleRate1 is
                // kept; otherwise both modes use the master SaleRate1, or the line Rate when the
                // product is missing. SaleRate2 to SaleRate4 become 0 when the product is missing.
                return new SalesInvoiceItemDto
                {
                    ProductId = itemVm.ProductId,
                    BatchNo = string.IsNullOrWhiteSpace(itemVm.BatchNo) ? null : itemVm.BatchNo.Trim(),
                    ExpiryDate = itemVm.ExpiryDate,
                    Qty = itemVm.Qty,                   // Base product quantity from VM
                    FreeQty = itemVm.FreeQty,
                    ConversionFactor = itemVm.ConversionFactor,
                    Rate = itemVm.Rate,                 // Per packet rate
                    Discount1 = itemVm.Discount1,
                    Discount2 = itemVm.Discount2,
                    Discount3 = itemVm.Discount3,
                    Discount4 = itemVm.Discount4,
                    GSTRate = itemVm.GSTRate,
                    Mrp = itemVm.Mrp,                   // Per packet
                    PurchaseRate = purchaseRate,                       // Base rate (per tablet)
                    EffectivePurchaseRate = effectivePurchaseRate,     // Base rate (per tablet)
                    NetPurchaseRate = itemVm.NetPurchaseRate,           // Base rate (per tablet)
                    // Retail mode: always use the product master rate.
                    SaleRate1 = owner._isRetailMode
                        ? ProductUnitConversionService.ConvertRate(product?.SaleRate1 ?? itemVm.Rate, 1m, itemVm.ConversionFactor)
                        : (itemVm.SaleRate1 > 0 ? itemVm.SaleRate1 : ProductUnitConversionService.ConvertRate(product?.SaleRate1 ?? itemVm.Rate, 1m, itemVm.ConversionFactor)),
                    Ptr = itemVm.Ptr,
                    SaleRate2 = ProductUnitConversionService.ConvertRate(product?.SaleRate2 ?? 0, 1m, itemVm.ConversionFactor),
                    SaleRate3 = ProductUnitConversionService.ConvertRate(product?.SaleRate3 ?? 0, 1m, itemVm.ConversionFactor),
                    SaleRate4 = ProductUnitConversionService.ConvertRate(product?.SaleRate4 ?? 0, 1m, itemVm.ConversionFactor),
                    IsReturnLine = itemVm.IsReturnLine,
                    SourceItemId = itemVm.SourceItemId,
                    SourceDocumentId = itemVm.SourceDocumentId,
                    SourceChallanNo = itemVm.SourceChallanNo,
                    SourceChallanDate = itemVm.SourceChallanDate,
                    SchemeQty = itemVm.GivenSchemeSaleQty,
                    SchemeFreeQty = itemVm.GivenSchemeFreeQty,
                    SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                    IsSchemeClaim = itemVm.IsSchemeClaim,
                    SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                    ClaimFreeQty = itemVm.ClaimFreeQty,
                    SchemeDespatchFreeQty = itemVm.SchemeDespatchFreeQty
                };
            }
        }

        // Lets the user pick pending credit notes of the party to adjust against this invoice.
        private async void UseCreditNoteAdjustment_Click(object sender, RoutedEventArgs e)
        {
            // The party comes from the combo, then from the loaded invoice, then 0. Any
            // non-positive id stops the handler before any database work.
            int partyId = (PartyCombo.SelectedValue as int?) ?? _salesInvoice?.PartyId ?? 0;
            if (partyId <= 0)
            {
                MessageBox.Show("Please select a party first.", "Credit Note Adjustment",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The net total comes from CalculateCurrentNetTotal. The other credit handler
            // recalculates footer totals instead, and both refuse a zero or negative total.
            decimal invoiceNetTotal = CalculateCurrentNetTotal();
            if (invoiceNetTotal <= 0)
            {
                MessageBox.Show("Please add items to the invoice first.", "Credit Note Adjustment",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var service = new OutstandingBillService(_databaseManager);
            // The current invoice id is passed along; it is null when no invoice is loaded.
            var outstandingCns = await service.GetOutstandingSalesReturnCreditsAsync(partyId, _salesInvoice?.Id);

            if (outstandingCns.Count == 0)
            {
                MessageBox.Show("No pending Credit Notes found for this party.", "Credit Note Adjustment",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The ReceivedAmount of each outstanding bill becomes the row's already-adjusted
            // amount, and the source document id becomes the note id.
            var pickerSource = outstandingCns.Select(cn => new CnDnPickerSource
            {
                NoteId = cn.SourceDocumentId,
                NoteNo = cn.BillNo,
                NoteDate = cn.BillDate,
                NoteAmount = cn.BillAmount,
                AdjustedAmount = cn.ReceivedAmount,
                PendingAmount = cn.PendingAmount
            }).ToList();

            // Read through dynamic, so Name is resolved at runtime on whatever object is selected.
            // With no selection, the combo text is used.
            dynamic partyName = ((dynamic)PartyCombo.SelectedItem)?.Name ?? PartyCombo.Text;
            var cnPicker = new CnDnAdjustmentPickerWindow(
                partyName,
                invoiceNetTotal,
                pickerSource,
                isCreditNote: true);
            cnPicker.Owner = Window.GetWindow(this);
            // Prior choices are handed to the picker only when some exist, so a reopened picker
            // can start from the current adjustments.
            if (_creditAdjustments.Count > 0)
                cnPicker.ApplyExistingAdjustments(_creditAdjustments);

            if (cnPicker.ShowDialog() == true)
            {
                // Cancelling the dialog leaves the existing adjustments as they were. Confirming
                // replaces them completely with the picker's selection.
                _creditAdjustments.Clear();
                foreach (var dto in cnPicker.SelectedCreditAdjustments)
                    _creditAdjustments.Add(dto);

                UpdateCreditAdjustmentDisplay();
                MarkDirty();
            }
        }
        // Allocates outstanding sales return credit notes of the party against this invoice.
        private async void UseCreditAdjustment_Click(object sender, RoutedEventArgs e)
        {
            int partyId = (PartyCombo.SelectedValue as int?) ?? _salesInvoice?.PartyId ?? 0;
            if (partyId <= 0)
            {
                MessageBox.Show("Select a party first.", "Outstanding Credit Notes",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Recalculating first refreshes _lastFooterResult, so billNet reflects the current
            // lines. If there is no footer result, the total is treated as 0.
            RecalculateTotals();
            decimal billNet = _lastFooterResult?.NetTotal ?? 0m;
            if (billNet <= 0)
            {
                MessageBox.Show("Invoice net total must be greater than zero.", "Outstanding Credit Notes",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The master context lives until the method ends. If the party row is not found, the
            // display name defaults to "Party".
            using var master = Master();
            string partyName = master.Parties.AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.Name)
                .FirstOrDefault() ?? "Party";

            var service = new OutstandingBillService(_databaseManager);
            var bills = await service.GetOutstandingSalesReturnCreditsAsync(partyId, _salesInvoice?.Id);
            if (bills.Count == 0)
            {
                MessageBox.Show("No outstanding sales return (credit note) found for this party.",
                    "Outstanding Credit Notes", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new BillAllocationPickerWindow(
                partyName,
                billNet,
                bills.Select(c => new OutstandingBillPickerSource
                {
                    BillNo = c.BillNo,
                    BillDate = c.BillDate,
                    BillAmount = c.BillAmount,
                    PendingAmount = c.PendingAmount
                }),
                false)
            {
                Owner = Window.GetWindow(this),
                Title = "Adjust Outstanding Credit Notes"
            };

            // As in the other handler, a cancelled dialog changes nothing.
            if (picker.ShowDialog() == true)
            {
                _creditAdjustments.Clear();
                // Each allocation is mapped back to a sales-return credit note by matching its
                // bill number to NoteNo in the year database. An allocation with no matching note
                // is skipped without a message, and when several notes share a number the first
                // one is taken.
                using var year = Year();
                foreach (var alloc in picker.SelectedAllocations)
                {
                    var cn = year.CreditNotes.AsNoTracking()
                        .FirstOrDefault(c => c.NoteNo == alloc.BillNumber && c.IsSalesReturn);
                    if (cn != null)
                    {
                        _creditAdjustments.Add(new SalesInvoiceCreditAdjustmentDto
                        {
                            CreditNoteId = cn.Id,
                            CreditNoteNo = cn.NoteNo,
                            CreditNoteDate = cn.NoteDate,
                            AdjustedAmount = alloc.AllocatedAmount
                        });
                    }
                }
                // As in the other picker path, totals are recalculated and the entry is marked
                // dirty.
                RecalculateTotals();
                MarkDirty();
            }
        }
        // Saves the invoice, then runs the credit-note prompt and the post-save actions.
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a save is still awaiting returns at once.
            if (_isSaving) return;
            try
            {
                _isSaving = true;
                bool success = await ExecuteSaveAsync();
                if (success)
                {
                    // The dirty flag is cleared only after a successful save. A failed save keeps
                    // it set.
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    // The flag is released before the follow-up prompt and post-save actions run.
                    // The finally block resets it again on every path.
                    _isSaving = false;
                    int partyId = PartyCombo.SelectedValue as int? ?? 0;
                    decimal saveInvoiceNet = CalculateCurrentNetTotal();
                    var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
                    // The prompt is skipped for the cash party in retail mode, or when the screen
                    // setting turns it off. The refresh callback is passed so that adjustments
                    // made in the prompt can be reloaded into this entry.
                    if (!(_isRetailMode && partyId == _cashPartyId) && settings.PromptAdjustPendingCreditNotes)
                    {
                        await ObtaVex.Services.PendingCreditNoteAdjustHelper.TryPromptAndAdjustSalesAsync(
                            _databaseManager, _transactionEngine, partyId, _currentDocumentId, saveInvoiceNet,
                            RefreshSettlementsAndAdjustmentsAsync);
                    }
                    // The helper receives callbacks for refreshing the list, closing, and
                    // resetting for a new entry, plus the states of the print and messaging
                    // checkboxes. A WhatsApp document builder is supplied only in retail mode.
                    ObtaVex.Services.TransactionEntryPostSaveHelper.AfterSuccessfulSave(new ObtaVex.Services.TransactionEntryPostSaveActions
                    {
                        ScreenKey = SettingsScreenKey,
                        DocumentId = _currentDocumentId,
                        SuccessMessage = _isRetailMode ? "Retail pharmacy sale saved successfully." : "Sales invoice saved successfully.",
                        OnListRefresh = () => TriggerAfterSaveActions(),
                        OnClose = CloseChildWindow,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                        EmailRequested = EmailAfterSaveCheck?.IsChecked == true,
                        WhatsAppRequested = WhatsAppAfterSaveCheck?.IsChecked == true,
                        WhatsApp = _isRetailMode ? (docId => BuildRetailWhatsAppDocument(docId)) : null,
                        TelegramRequested = TelegramAfterSaveCheck?.IsChecked == true
                    });
                }
            }
            catch (Exception ex)
            {
                // The first inner exception's message is shown when there is one, and the outer
                // message otherwise. Deeper inner exceptions are not examined.
                var errorMessage = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show($"Error: {errorMessage}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs after success, after an unsuccessful result, and after an exception,
                // so the save button never stays locked.
                _isSaving = false;
            }
        }
    }
}
