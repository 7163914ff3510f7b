/*
 * Handles the CN Adjust and DN Adjust buttons of the purchase invoice, which work the same way for
 * credit and debit notes. Each handler checks the supplier, reads the net total from its text box,
 * loads the supplier's available notes, fills in the amount this invoice already adjusts against
 * each, and opens an apply window. On OK the adjustment list is rebuilt from the selection, the
 * total is refreshed and the button caption counts the notes with an amount. A suppression flag
 * per note type turns the handler and its caption update into no-ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QRCoder;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        private async void BtnAdjustCN_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressCreditAdjustButton)
                return;
            if (!(PartyCombo.SelectedValue is int pid) || pid <= 0)
            {
                MessageBox.Show("Supplier Select Karein.", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The net total is parsed in the current culture; text that does not parse is passed
            // to the window as 0.
            decimal docTotal = decimal.TryParse(NetTotalText.Text, out var nt) ? nt : 0m;

            try
            {
                var svc = new ObtaVex.Services.SupplierCreditNoteService(_databaseManager);
                var available = await svc.GetAvailableForPurchaseInvoiceAsync(pid);
                // Each available note is copied with CurrentAdjustAmount taken from this invoice's
                // adjustment for the same CreditNoteId, or 0 if there is none; a note already
                // adjusted by 500 opens showing 500.
                available = available
                    .Select(n => new ObtaVex.Models.AvailableSupplierCreditNoteDto
                    {
                        CreditNoteId = n.CreditNoteId,
                        CreditNoteNo = n.CreditNoteNo,
                        CreditNoteDate = n.CreditNoteDate,
                        NoteAmount = n.NoteAmount,
                        AllocatedAmount = n.AllocatedAmount,
                        AlreadyUsed = n.AlreadyUsed,
                        CurrentAdjustAmount = _creditAdjustments
                            .FirstOrDefault(a => a.CreditNoteId == n.CreditNoteId)?.AdjustedAmount ?? 0m,
                    })
                    .ToList();

                var dlg = new SupplierCreditNoteApplyWindow(available, docTotal) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                {
                    // The list is replaced with the window's selection, so a note left out of it
                    // no longer adjusts this invoice.
                    _creditAdjustments = dlg.Selected.Select(a => new ObtaVex.Models.DTOs.PurchaseInvoiceCreditAdjustmentDto
                    {
                        CreditNoteId = a.CreditNoteId,
                        CreditNoteNo = a.CreditNoteNo,
                        CreditNoteDate = a.CreditNoteDate,
                        AdjustedAmount = a.AdjustedAmount,
                    }).ToList();
                    RefreshTotalAfterAdjustments();
                    UpdateAdjustCreditButtonText();
                    PrevButton.Focus();
                }
            }
            catch (Exception ex)
            {
                // Errors from the note query or the window are shown here, since async void leaves
                // no caller to receive them.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateAdjustCreditButtonText()
        {
            if (_suppressCreditAdjustButton)
                return;

            // Only positive amounts count: adjustments of 300, 0 and 150 give CN Adjust (2).
            var n = _creditAdjustments.Count(a => a.AdjustedAmount > 0);
            BtnAdjustCN.Content = n > 0 ? $"CN Adjust ({n})" : "CN Adjust";
        }

        private async void BtnAdjustDN_Click(object sender, RoutedEventArgs e)
        {
            if (_suppressDebitAdjustButton)
                return;
            if (!(PartyCombo.SelectedValue is int pid) || pid <= 0)
            {
                MessageBox.Show("Supplier Select Karein.", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            decimal docTotal = decimal.TryParse(NetTotalText.Text, out var nt) ? nt : 0m;

            try
            {
                var svc = new ObtaVex.Services.SupplierDebitNoteService(_databaseManager);
                var available = await svc.GetAvailableForPurchaseInvoiceAsync(pid);
                // Same prefill as for credit notes, matched on DebitNoteId against
                // _debitAdjustments.
                available = available
                    .Select(n => new ObtaVex.Models.AvailableSupplierDebitNoteDto
                    {
                        DebitNoteId = n.DebitNoteId,
                        DebitNoteNo = n.DebitNoteNo,
                        DebitNoteDate = n.DebitNoteDate,
                        NoteAmount = n.NoteAmount,
                        AllocatedAmount = n.AllocatedAmount,
                        AlreadyUsed = n.AlreadyUsed,
                        CurrentAdjustAmount = _debitAdjustments
                            .FirstOrDefault(a => a.DebitNoteId == n.DebitNoteId)?.AdjustedAmount ?? 0m,
                    })
                    .ToList();

                var dlg = new SupplierDebitNoteApplyWindow(available, docTotal) { Owner = Window.GetWindow(this) };
                if (dlg.ShowDialog() == true)
                {
                    // Replaces the debit list wholesale, as the credit handler does for its list.
                    _debitAdjustments = dlg.Selected.Select(a => new ObtaVex.Models.DTOs.PurchaseInvoiceDebitAdjustmentDto
                    {
                        DebitNoteId = a.DebitNoteId,
                        DebitNoteNo = a.DebitNoteNo,
                        DebitNoteDate = a.DebitNoteDate,
                        AdjustedAmount = a.AdjustedAmount,
                    }).ToList();
                    RefreshTotalAfterAdjustments();
                    UpdateDebitAdjustButtonText();
                    PrevButton.Focus();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateDebitAdjustButtonText()
        {
            if (_suppressDebitAdjustButton)
                return;

            // Counts only positive amounts, as for credit notes.
            var n = _debitAdjustments.Count(a => a.AdjustedAmount > 0);
            BtnAdjustDN.Content = n > 0 ? $"DN Adjust ({n})" : "DN Adjust";
        }
    }
}
