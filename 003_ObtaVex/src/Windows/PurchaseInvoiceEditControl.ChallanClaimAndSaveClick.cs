/*
 * Lets the user allocate a supplier's pending purchase return challan claims through a picker
 * dialog, and saves the invoice and then runs its follow-up steps. The picker reads and replaces
 * the shared `_challanClaimSettlements` list, and a confirmed pick marks the entry dirty. The save
 * handler runs the save, clears the dirty flag, and then runs the optional credit note, debit note
 * and challan claim prompts named by the screen's settings. It ends by passing the post-save steps
 * to the shared helper. `_isSaving` guards the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Utilities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        private async Task OpenPurchaseReturnChallanClaimPickerAsync(bool promptIfEmpty)
        {
            // The supplier comes from the combo first, then from the loaded invoice, and is 0 when
            // neither has one.
            int partyId = (PartyCombo.SelectedValue as int?) ?? _purchaseInvoice?.PartyId ?? 0;
            if (partyId <= 0)
            {
                MessageBox.Show("Select a supplier first.", "Settle Purchase Return Challan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var claimQueryService = App.Services.GetRequiredService<PurchaseReturnChallanClaimQueryService>();
            // The current document id is passed only once the invoice has one above 0; a new
            // invoice passes null.
            var pendingClaims = await claimQueryService.GetPendingClaimsAsync(partyId, _currentDocumentId > 0 ? _currentDocumentId : null);
            if (pendingClaims.Count == 0)
            {
                // When `promptIfEmpty` is false the method returns silently, so an automatic call
                // shows no message.
                if (promptIfEmpty)
                {
                    MessageBox.Show("No pending Purchase Return Challan claims for this supplier.", "Settle Purchase Return Challan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            // The amount falls back in three steps. If the levy gross is 0 and there are no saved
            // settlements, pending claims of 300 and 200 give 500 to allocate.
            decimal amountToAllocate = GetSupplierCreditNoteLevyGrossAmount();
            if (amountToAllocate <= 0m)
            {
                amountToAllocate = _challanClaimSettlements.Sum(s => s.SettledAmount);
            }
            if (amountToAllocate <= 0m)
            {
                amountToAllocate = pendingClaims.Sum(p => p.PendingAmount);
            }
            if (amountToAllocate <= 0m)
            {
                if (promptIfEmpty)
                {
                    MessageBox.Show("No pending Purchase Return Challan claim amount to allocate.", "Settle Purchase Return Challan", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return;
            }

            using (var context = _databaseManager.GetMasterContext())
            {
                string supplierName = context.Parties.AsNoTracking()
                    .Where(p => p.Id == partyId)
                    .Select(p => p.Name)
                    .FirstOrDefault() ?? "Supplier";

                var sources = pendingClaims.Select(p => new PurchaseReturnChallanClaimPickerWindow.ChallanClaimSource
                {
                    ChallanId = p.ChallanId,
                    ChallanNo = p.ChallanNo,
                    ChallanDate = p.ChallanDate,
                    ClaimAmount = p.ClaimAmount,
                    AlreadySettled = p.AlreadySettled,
                    PendingAmount = p.PendingAmount
                }).ToList();

                // The credit note number and date of the first existing settlement prefill the
                // picker, and are null when there is none.
                string creditNoteNo = _challanClaimSettlements.FirstOrDefault()?.SupplierCreditNoteNo;
                DateTime? creditNoteDate = _challanClaimSettlements.FirstOrDefault()?.SupplierCreditNoteDate;

                var picker = new PurchaseReturnChallanClaimPickerWindow(supplierName, amountToAllocate, sources, creditNoteNo, creditNoteDate)
                {
                    Owner = Window.GetWindow(this)
                };
                if (_challanClaimSettlements.Count > 0)
                {
                    // Earlier allocations are loaded into the picker so that reopening it shows
                    // and edits them instead of starting over.
                    picker.ApplyExisting(_challanClaimSettlements);
                }
                // Cancelling or closing the dialog leaves the existing settlements untouched.
                if (picker.ShowDialog() != true)
                {
                    return;
                }

                // The picker's result replaces the whole list rather than being merged into it.
                // The display is then refreshed and the entry marked dirty so the change gets
                // saved.
                _challanClaimSettlements.Clear();
                foreach (var settlement in picker.SelectedSettlements)
                {
                    _challanClaimSettlements.Add(settlement);
                }
                UpdatePrcSettlementDisplay();
                MarkDirty();
            }
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Because the handler awaits, a second click during a save would otherwise start
            // another one. The flag is reset in `finally` on every path.
            if (_isSaving)
            {
                return;
            }

            try
            {
                _isSaving = true;
                // A false result stops here, so the entry stays dirty and no prompts or post-save
                // steps run.
                if (!await ExecuteSaveAsync())
                {
                    return;
                }

                _entryDirty = false;
                OnDraftSavedSuccessfully();

                // With no supplier selected the prompts receive party id 0.
                int partyId = (PartyCombo.SelectedValue as int?).GetValueOrDefault();
                decimal netTotal = CalculateCurrentNetTotal();
                // The settings chosen by this screen key decide which prompts run. They run one
                // after another in a fixed order: credit notes, debit notes, then challan claims.
                var settings = TransactionEntrySettingsService.GetSettings("PurchaseInvoice");

                if (settings.PromptAdjustPendingCreditNotes)
                {
                    await PendingCreditNoteAdjustHelper.TryPromptAndAdjustPurchaseAsync(_databaseManager, _transactionEngine, partyId, _currentDocumentId, netTotal, RefreshCreditAdjustmentsAsync);
                }
                if (settings.PromptAdjustPendingDebitNotes)
                {
                    await PendingCreditNoteAdjustHelper.TryPromptAndAdjustPurchaseDebitAsync(_databaseManager, _transactionEngine, partyId, _currentDocumentId, netTotal, RefreshDebitAdjustmentsAsync);
                }
                if (settings.PromptSettlePurchaseReturnChallanClaims)
                {
                    await TryPromptSettlePurchaseReturnChallansAsync(partyId);
                }

                var postSaveActions = new TransactionEntryPostSaveActions
                {
                    ScreenKey = "PurchaseInvoice",
                    DocumentId = _currentDocumentId,
                    SuccessMessage = "Purchase invoice saved successfully.",
                    OnListRefresh = _onSaveCallback,
                    OnClose = CloseChildWindow,
                    OnResetForNew = ResetForNewEntry,
                    PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                };
                // Hands the list refresh, closing, reset for a new entry, and the print choice to
                // the shared helper, together with the success message.
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(postSaveActions);
            }
            catch (Exception ex)
            {
                // An error raised by the prompts or by the post-save steps also lands here, after
                // the dirty flag has already been cleared.
                MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }
    }
}
