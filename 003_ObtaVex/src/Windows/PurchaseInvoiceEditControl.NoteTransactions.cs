/*
 * Lets the user pick outstanding purchase credit notes or debit notes from the selected supplier
 * to offset against this invoice, and stores the picks in the control's _creditAdjustments and
 * _debitAdjustments lists. Both click handlers follow the same path: resolve the supplier, require
 * a positive net total, load the pending notes through OutstandingBillService, and map them into
 * picker rows. They then open CnDnAdjustmentPickerWindow with any earlier picks restored. Only a
 * confirmed dialog replaces the stored list, refreshes its display and marks the invoice dirty.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services.Printing;
using FrameworkFontFamily = System.Windows.Media.FontFamily;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Purchase Invoice Edit Control
    /// </summary>
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Credit-note handler; async void because WPF click events cannot await a Task-returning
        /// handler.
        /// </summary>
        private async void CNTransactionBtn_Click(object sender, RoutedEventArgs e)
        {
            // The combo value wins, then the loaded invoice's PartyId, then 0; with no selection
            // on a new invoice this gives 0 and the guard below stops.
            var partyId = PartyCombo.SelectedValue as int? ?? _purchaseInvoice?.PartyId ?? 0;
            if (partyId <= 0)
            {
                MessageBox.Show("Please select a supplier first.", "Credit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A zero or negative total returns here, so the picker always receives a positive
            // invoice amount to offset against.
            var invoiceNetTotal = CalculateCurrentNetTotal();
            if (invoiceNetTotal <= 0)
            {
                MessageBox.Show("Please add items to the invoice first.", "Credit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var outstandingBillService = new OutstandingBillService(_databaseManager);
            // Passes the current invoice Id, or null for an unsaved invoice, along with the
            // supplier.
            var cns = await outstandingBillService.GetOutstandingPurchaseCreditNotesAsync(partyId, _purchaseInvoice?.Id);
            if (cns.Count == 0)
            {
                MessageBox.Show("No pending Credit Notes found for this supplier.", "Credit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The service's ReceivedAmount is shown as the note's already-adjusted amount.
            var cnSources = cns.Select(cn => new CnDnPickerSource
            {
                NoteId = cn.SourceDocumentId,
                NoteNo = cn.BillNo,
                NoteDate = cn.BillDate,
                NoteAmount = cn.BillAmount,
                AdjustedAmount = cn.ReceivedAmount,
                PendingAmount = cn.PendingAmount
            }).ToList();

            // If nothing is selected, ?. yields null and the typed combo text becomes the
            // displayed supplier name.
            var window = new CnDnAdjustmentPickerWindow(
                ((dynamic)PartyCombo.SelectedItem)?.Name ?? PartyCombo.Text,
                invoiceNetTotal,
                cnSources,
                isCreditNote: true)
            {
                Owner = Window.GetWindow(this)
            };

            // Restores earlier picks so reopening the dialog edits them instead of starting over.
            if (_creditAdjustments.Count > 0)
                window.ApplyExistingAdjustmentsForPurchase(_creditAdjustments);

            if (window.ShowDialog() == true)
            {
                // Picks are replaced wholesale, not merged; a cancelled dialog leaves the previous
                // list untouched.
                _creditAdjustments.Clear();
                foreach (var adjustment in window.SelectedPurchaseCreditAdjustments)
                    _creditAdjustments.Add(adjustment);
                UpdateCreditAdjustmentDisplay();
                // Flags unsaved changes only after the lists actually change.
                MarkDirty();
            }
        }

        /// <summary>
        /// Debit-note counterpart of the credit handler, using isCreditNote false and the debit
        /// list and display.
        /// </summary>
        private async void DNTransactionBtn_Click(object sender, RoutedEventArgs e)
        {
            var partyId = PartyCombo.SelectedValue as int? ?? _purchaseInvoice?.PartyId ?? 0;
            if (partyId <= 0)
            {
                MessageBox.Show("Please select a supplier first.", "Debit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var invoiceNetTotal = CalculateCurrentNetTotal();
            if (invoiceNetTotal <= 0)
            {
                MessageBox.Show("Please add items to the invoice first.", "Debit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var outstandingBillService = new OutstandingBillService(_databaseManager);
            var dns = await outstandingBillService.GetOutstandingPurchaseDebitNotesAsync(partyId, _purchaseInvoice?.Id);
            if (dns.Count == 0)
            {
                MessageBox.Show("No pending Debit Notes found for this supplier.", "Debit Note Adjustment", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dnSources = dns.Select(dn => new CnDnPickerSource
            {
                NoteId = dn.SourceDocumentId,
                NoteNo = dn.BillNo,
                NoteDate = dn.BillDate,
                NoteAmount = dn.BillAmount,
                AdjustedAmount = dn.ReceivedAmount,
                PendingAmount = dn.PendingAmount
            }).ToList();

            var window = new CnDnAdjustmentPickerWindow(
                ((dynamic)PartyCombo.SelectedItem)?.Name ?? PartyCombo.Text,
                invoiceNetTotal,
                dnSources,
                isCreditNote: false)
            {
                Owner = Window.GetWindow(this)
            };

            if (_debitAdjustments.Count > 0)
                window.ApplyExistingAdjustmentsForDebit(_debitAdjustments);

            if (window.ShowDialog() == true)
            {
                // Same replace-on-confirm rule as credit notes, applied to _debitAdjustments.
                _debitAdjustments.Clear();
                foreach (var adjustment in window.SelectedDebitAdjustments)
                    _debitAdjustments.Add(adjustment);
                UpdateDebitAdjustmentDisplay();
                MarkDirty();
            }
        }
    }
}
