/*
 * Lets a purchase invoice take its supplier's pending purchase-return challan claims as funding.
 * The party Id is resolved, pending claims are fetched and mapped into picker sources, and a
 * confirmed picker replaces the stored claim funding adjustments before the charges are updated
 * and the entry is marked dirty.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using ObtaVex.Data.Repositories;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Masters;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services.Printing;
using ObtaVex.Services.Models;
using FrameworkFontFamily = System.Windows.Media.FontFamily;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// With promptIfEmpty false, a supplier with no pending claims returns quietly; with true,
        /// an information box is shown first.
        /// </summary>
        private async Task EnsureChallanClaimFundingForPartyAsync(bool promptIfEmpty)
        {
            var party = PartyCombo.SelectedItem as PartyMaster;
            // Fallback order: the selected PartyMaster's Id, the combo's SelectedValue when it is
            // an int, the loaded invoice's PartyId, then 0, which returns at once.
            var partyId = party?.Id ?? PartyCombo.SelectedValue as int? ?? _purchaseInvoice?.PartyId ?? 0;
            if (partyId <= 0)
                return;

            var queryService = new PurchaseReturnChallanClaimQueryService(_databaseManager);
            var pending = await queryService.GetPendingAsync(partyId, 0);
            if (pending.Count == 0)
            {
                if (promptIfEmpty)
                {
                    System.Windows.MessageBox.Show(
                        "No pending challan claims found for this supplier.",
                        "Claim Received From Supplier",
                        MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                return;
            }

            var sources = pending.Select(p => new PurchaseReturnChallanClaimPickerWindow.ChallanClaimSource
            {
                ChallanId = p.ChallanId,
                ChallanNo = p.ChallanNo,
                ChallanDate = p.ChallanDate,
                ClaimAmount = p.ClaimAmount,
                AlreadySettled = p.AlreadySettled,
                PendingAmount = p.PendingAmount
            }).ToList();

            var window = new PurchaseReturnChallanClaimPickerWindow(
                party?.Name ?? PartyCombo.Text,
                sources,
                0m)
            {
                Owner = Window.GetWindow(this)
            };

            // As with the note adjustments, confirming here marks the invoice changed.
            if (window.ShowDialog() == true)
            {
                // The picker's selection replaces earlier picks rather than adding to them, so
                // confirming with nothing chosen leaves no claim funding.
                _claimFundingAdjustments.Clear();
                foreach (var dto in window.SelectedClaimFundingAdjustments)
                    _claimFundingAdjustments.Add(dto);
                UpdateChallanClaimAgainstCharges();
                MarkDirty();
            }
        }
    }
}
