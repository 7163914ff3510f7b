/*
 * Offers to apply a party's outstanding credit or debit notes against one sales or purchase
 * invoice, through three public methods that follow the same path. Each method checks its inputs,
 * fetches pending notes from OutstandingBillService, asks a Yes/No question, reads the party name
 * from the master context, and works out the amount that can still be applied. It then shows
 * CnDnAdjustmentPickerWindow, fills in missing note ids by note number from the active-year
 * context, and merges the choices with the invoice's existing adjustment rows. The merged list
 * goes to the transaction engine, then the optional callback runs and a confirmation is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Services
{
    /// <summary>
    /// Stateless static helper. Every database read here uses AsNoTracking, and the only write goes
    /// through the ITransactionEngine call near the end of each method.
    /// </summary>
    public static class PendingCreditNoteAdjustHelper
    {
        /// <summary>
        /// Sales: credit notes adjust invoice net.
        /// </summary>
        public static async Task TryPromptAndAdjustSalesAsync(
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            int partyId,
            int salesInvoiceId,
            decimal invoiceNetTotal,
            Func<Task>? onAdjusted = null)
        {
            // Returns silently with no prompt for unsaved or unknown ids or a non-positive net, so
            // an invoice with zero net never triggers the flow.
            if (partyId <= 0 || salesInvoiceId <= 0 || invoiceNetTotal <= 0)
                return;

            var outstandingService = new OutstandingBillService(databaseManager);
            // Outstanding sales-return credits for this party. An empty list ends the flow before
            // any dialog is shown.
            var pending = await outstandingService.GetOutstandingSalesReturnCreditsAsync(partyId);
            if (pending.Count == 0)
                return;

            // The verb follows the count: one note reads "There is 1 pending…", three read "There
            // are 3 pending…".
            var ans = MessageBox.Show(
                $"There {(pending.Count == 1 ? "is" : "are")} {pending.Count} pending credit note(s) for this party (not fully adjusted).\n\n" +
                "Adjust against this sales invoice now?",
                "Pending Credit Note",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (ans != MessageBoxResult.Yes)
                return;

            // The party name comes from the master context. If no party row matches, the picker
            // header shows "Party".
            using var master = databaseManager.GetMasterContext();
            var partyName = await master.Parties.AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.Name)
                .FirstOrDefaultAsync() ?? "Party";

            using var year = databaseManager.GetActiveYearContext();
            // Sums what is already adjusted against this invoice, so the picker is capped at the
            // remainder. For example, net 10,000 with 6,500 already adjusted gives rem 3,500. If
            // the existing adjustments exceed the net, Math.Max clamps rem to 0 and the
            // information message ends the flow.
            var already = await year.SalesInvoiceCreditAdjustments.AsNoTracking()
                .Where(a => a.SalesInvoiceId == salesInvoiceId)
                .SumAsync(a => a.AdjustedAmount);
            var rem = Math.Max(0m, invoiceNetTotal - already);
            if (rem <= 0)
            {
                MessageBox.Show("Invoice net is already fully adjusted.", "Pending Credit Note", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Maps outstanding-bill rows onto picker rows. The bill's ReceivedAmount becomes the
            // note's already-adjusted amount, and SourceDocumentId becomes the note id.
            var sources = pending.Select(c => new CnDnPickerSource
            {
                NoteId = c.SourceDocumentId,
                NoteNo = c.BillNo,
                NoteDate = c.BillDate,
                NoteAmount = c.BillAmount,
                AdjustedAmount = c.ReceivedAmount,
                PendingAmount = c.PendingAmount
            }).ToList();

            // Owner makes the dialog modal to the main window. When Application.Current is null
            // the dialog simply has no owner.
            var picker = new CnDnAdjustmentPickerWindow(partyName, rem, sources, isCreditNote: true)
            {
                Owner = Application.Current?.MainWindow,
                Title = "Adjust Pending Credit Notes"
            };
            // ShowDialog returns a nullable bool, so cancelling or closing the window (false or
            // null) both end the flow without changes.
            if (picker.ShowDialog() != true)
                return;

            // Rows left at zero in the picker are dropped. If none remain, nothing is saved.
            var selected = picker.SelectedCreditAdjustments.Where(a => a.AdjustedAmount > 0).ToList();
            if (selected.Count == 0)
                return;

            // Selections that arrive without an id are resolved by note number among sales-return
            // credit notes, taking the first match. If nothing matches, the id stays at or below
            // zero and the merge keys that row by number.
            foreach (var adj in selected.Where(a => a.CreditNoteId <= 0))
            {
                var cn = await year.CreditNotes.AsNoTracking()
                    .FirstOrDefaultAsync(cn => cn.NoteNo == adj.CreditNoteNo && cn.IsSalesReturn);
                if (cn != null)
                    adj.CreditNoteId = cn.Id;
            }

            // Loads the invoice's current adjustment rows as DTOs so the merged list passed to the
            // engine holds the prior amounts plus the new ones, not only the new picks.
            var existing = await year.SalesInvoiceCreditAdjustments.AsNoTracking()
                .Where(a => a.SalesInvoiceId == salesInvoiceId)
                .Select(a => new SalesInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = a.CreditNoteId,
                    CreditNoteNo = a.CreditNoteNo,
                    CreditNoteDate = a.CreditNoteDate,
                    AdjustedAmount = a.AdjustedAmount
                })
                .ToListAsync();

            var merged = MergeSalesAdjustments(existing, selected);
            // The merged list, not just the new selection, is what the engine receives for this
            // invoice.
            await transactionEngine.ApplySalesInvoiceCreditAdjustmentsAsync(salesInvoiceId, merged);

            // The callback runs after the engine call and before the confirmation box, so a caller
            // can refresh its view first.
            if (onAdjusted != null)
                await onAdjusted();

            // Reports only the newly selected total, not the merged total. Picks of 500 and 300
            // show "₹ 800.00" even if earlier adjustments exist.
            MessageBox.Show(
                $"Credit note adjustment of ₹ {selected.Sum(a => a.AdjustedAmount):N2} saved.",
                "Pending Credit Note", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Purchase: supplier credit notes adjust invoice net.
        /// </summary>
        public static async Task TryPromptAndAdjustPurchaseAsync(
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            int partyId,
            int purchaseInvoiceId,
            decimal invoiceNetTotal,
            Func<Task>? onAdjusted = null)
        {
            // Same guard as the sales path, here for a purchase invoice id.
            if (partyId <= 0 || purchaseInvoiceId <= 0 || invoiceNetTotal <= 0)
                return;

            var outstandingService = new OutstandingBillService(databaseManager);
            // Pending credit notes come from the purchase-side query for this supplier.
            var pending = await outstandingService.GetOutstandingPurchaseCreditNotesAsync(partyId);
            if (pending.Count == 0)
                return;

            var ans = MessageBox.Show(
                $"There {(pending.Count == 1 ? "is" : "are")} {pending.Count} pending credit note(s) from this supplier (not fully adjusted).\n\n" +
                "Adjust against this purchase invoice now?",
                "Pending Credit Note",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (ans != MessageBoxResult.Yes)
                return;

            using var master = databaseManager.GetMasterContext();
            // Falls back to "Supplier" when the party row is missing.
            var partyName = await master.Parties.AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.Name)
                .FirstOrDefaultAsync() ?? "Supplier";

            using var year = databaseManager.GetActiveYearContext();
            // Already-applied credit is read from the purchase adjustment table, and the remainder
            // is computed the same way as for sales.
            var already = await year.PurchaseInvoiceCreditAdjustments.AsNoTracking()
                .Where(a => a.PurchaseInvoiceId == purchaseInvoiceId)
                .SumAsync(a => a.AdjustedAmount);
            var rem = Math.Max(0m, invoiceNetTotal - already);
            if (rem <= 0)
            {
                MessageBox.Show("Invoice net is already fully adjusted.", "Pending Credit Note",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sources = pending.Select(c => new CnDnPickerSource
            {
                NoteId = c.SourceDocumentId,
                NoteNo = c.BillNo,
                NoteDate = c.BillDate,
                NoteAmount = c.BillAmount,
                AdjustedAmount = c.ReceivedAmount,
                PendingAmount = c.PendingAmount
            }).ToList();

            // Still a credit-note picker (isCreditNote: true). Only the source list and the
            // remaining cap differ from the sales path.
            var picker = new CnDnAdjustmentPickerWindow(partyName, rem, sources, isCreditNote: true)
            {
                Owner = Application.Current?.MainWindow,
                Title = "Adjust Pending Credit Notes"
            };
            if (picker.ShowDialog() != true)
                return;

            // The purchase path reads the picker's purchase-specific credit list, not the sales
            // one.
            var selected = picker.SelectedPurchaseCreditAdjustments.Where(a => a.AdjustedAmount > 0).ToList();
            if (selected.Count == 0)
                return;

            foreach (var adj in selected.Where(a => a.CreditNoteId <= 0))
            {
                // Resolution here is limited to credit notes that are not sales returns, the
                // opposite filter to the sales path.
                var cn = await year.CreditNotes.AsNoTracking()
                    .FirstOrDefaultAsync(cn => cn.NoteNo == adj.CreditNoteNo && !cn.IsSalesReturn);
                if (cn != null)
                    adj.CreditNoteId = cn.Id;
            }

            // Existing purchase credit rows for this invoice are loaded so the merged list carries
            // their amounts forward.
            var existing = await year.PurchaseInvoiceCreditAdjustments.AsNoTracking()
                .Where(a => a.PurchaseInvoiceId == purchaseInvoiceId)
                .Select(a => new PurchaseInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = a.CreditNoteId,
                    CreditNoteNo = a.CreditNoteNo,
                    CreditNoteDate = a.CreditNoteDate,
                    AdjustedAmount = a.AdjustedAmount
                })
                .ToListAsync();

            var merged = MergePurchaseAdjustments(existing, selected);
            // The engine receives the merged purchase credit list for this invoice.
            await transactionEngine.ApplyPurchaseInvoiceCreditAdjustmentsAsync(purchaseInvoiceId, merged);

            if (onAdjusted != null)
                await onAdjusted();

            MessageBox.Show(
                $"Credit note adjustment of ₹ {selected.Sum(a => a.AdjustedAmount):N2} saved.",
                "Pending Credit Note", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Purchase: supplier debit notes adjust invoice net (debit note = add on purchase, separate from CN).
        /// </summary>
        public static async Task TryPromptAndAdjustPurchaseDebitAsync(
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            int partyId,
            int purchaseInvoiceId,
            decimal invoiceNetTotal,
            Func<Task>? onAdjusted = null)
        {
            if (partyId <= 0 || purchaseInvoiceId <= 0 || invoiceNetTotal <= 0)
                return;

            var outstandingService = new OutstandingBillService(databaseManager);
            // Debit notes are fetched separately from credit notes and kept in their own
            // adjustment table.
            var pending = await outstandingService.GetOutstandingPurchaseDebitNotesAsync(partyId);
            if (pending.Count == 0)
                return;

            var ans = MessageBox.Show(
                $"There {(pending.Count == 1 ? "is" : "are")} {pending.Count} pending debit note(s) for this supplier (not fully adjusted).\n\n" +
                "Adjust against this purchase invoice now?",
                "Pending Debit Note",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (ans != MessageBoxResult.Yes)
                return;

            using var master = databaseManager.GetMasterContext();
            // Falls back to "Supplier" when the party row is missing.
            var partyName = await master.Parties.AsNoTracking()
                .Where(p => p.Id == partyId)
                .Select(p => p.Name)
                .FirstOrDefaultAsync() ?? "Supplier";

            // The year context is used below only to resolve debit-note ids and to load existing
            // debit adjustment rows.
            using var year = databaseManager.GetActiveYearContext();
            // Unlike CN, the amount already adjusted is not deducted: the full invoice net is offered.
            var rem = Math.Max(0m, invoiceNetTotal);
            if (rem <= 0)
            {
                MessageBox.Show("Invoice net must be greater than zero.", "Pending Debit Note",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var sources = pending.Select(d => new CnDnPickerSource
            {
                NoteId = d.SourceDocumentId,
                NoteNo = d.BillNo,
                NoteDate = d.BillDate,
                NoteAmount = d.BillAmount,
                AdjustedAmount = d.ReceivedAmount,
                PendingAmount = d.PendingAmount
            }).ToList();

            // isCreditNote: false switches the picker to debit-note mode, and its debit list is
            // read below.
            var picker = new CnDnAdjustmentPickerWindow(partyName, rem, sources, isCreditNote: false)
            {
                Owner = Application.Current?.MainWindow,
                Title = "Adjust Pending Debit Notes"
            };
            if (picker.ShowDialog() != true)
                return;

            // Zero-amount debit rows are discarded before saving.
            var selected = picker.SelectedDebitAdjustments.Where(a => a.AdjustedAmount > 0).ToList();
            if (selected.Count == 0)
                return;

            foreach (var adj in selected.Where(a => a.DebitNoteId <= 0))
            {
                // Unresolved selections are matched by number among purchase-return debit notes,
                // taking the first match.
                var dn = await year.DebitNotes.AsNoTracking()
                    .FirstOrDefaultAsync(dn => dn.NoteNo == adj.DebitNoteNo && dn.IsPurchaseReturn);
                if (dn != null)
                    adj.DebitNoteId = dn.Id;
            }

            // Existing debit rows for this invoice feed the merge, mirroring the credit paths.
            var existing = await year.PurchaseInvoiceDebitAdjustments.AsNoTracking()
                .Where(a => a.PurchaseInvoiceId == purchaseInvoiceId)
                .Select(a => new PurchaseInvoiceDebitAdjustmentDto
                {
                    DebitNoteId = a.DebitNoteId,
                    DebitNoteNo = a.DebitNoteNo,
                    DebitNoteDate = a.DebitNoteDate,
                    AdjustedAmount = a.AdjustedAmount
                })
                .ToListAsync();

            var merged = MergePurchaseDebitAdjustments(existing, selected);
            // The engine receives the merged debit list for this invoice.
            await transactionEngine.ApplyPurchaseInvoiceDebitAdjustmentsAsync(purchaseInvoiceId, merged);

            if (onAdjusted != null)
                await onAdjusted();

            // Reports only the debit amounts chosen in this session.
            MessageBox.Show(
                $"Debit note adjustment of ₹ {selected.Sum(a => a.AdjustedAmount):N2} saved.",
                "Pending Debit Note", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Combines existing and newly picked rows per note. The key is "id:N" when the id is
        /// positive, otherwise "no:" plus the note number. A note keyed once by id and once by
        /// number therefore stays as two entries. Keys compare ignoring case, so "no:CN-5" and
        /// "no:cn-5" are the same entry. Two existing rows with the same key make ToDictionary
        /// throw.
        /// </summary>
        private static List<SalesInvoiceCreditAdjustmentDto> MergeSalesAdjustments(
            List<SalesInvoiceCreditAdjustmentDto> existing,
            List<SalesInvoiceCreditAdjustmentDto> selected)
        {
            var map = existing.ToDictionary(
                a => a.CreditNoteId > 0 ? $"id:{a.CreditNoteId}" : "no:" + a.CreditNoteNo,
                a => a,
                StringComparer.OrdinalIgnoreCase);

            foreach (var add in selected)
            {
                var key = add.CreditNoteId > 0 ? $"id:{add.CreditNoteId}" : "no:" + add.CreditNoteNo;
                // A matching existing DTO is increased in place, and an unmatched pick is added by
                // reference. For example, existing id:12 at 2,000 plus picks id:12 at 500 and
                // no:CN-9 at 300 give id:12 at 2,500 and no:CN-9 at 300.
                if (map.TryGetValue(key, out var ex))
                    ex.AdjustedAmount += add.AdjustedAmount;
                else
                    map[key] = add;
            }

            // Only entries with a positive total are returned, so rows whose amount is zero or
            // negative are left out.
            return map.Values.Where(a => a.AdjustedAmount > 0).ToList();
        }

        /// <summary>
        /// Same keying and summing as the sales merge, applied to purchase credit DTOs.
        /// </summary>
        private static List<PurchaseInvoiceCreditAdjustmentDto> MergePurchaseAdjustments(
            List<PurchaseInvoiceCreditAdjustmentDto> existing,
            List<PurchaseInvoiceCreditAdjustmentDto> selected)
        {
            var map = existing.ToDictionary(
                a => a.CreditNoteId > 0 ? $"id:{a.CreditNoteId}" : "no:" + a.CreditNoteNo,
                a => a,
                StringComparer.OrdinalIgnoreCase);

            foreach (var add in selected)
            {
                var key = add.CreditNoteId > 0 ? $"id:{add.CreditNoteId}" : "no:" + add.CreditNoteNo;
                if (map.TryGetValue(key, out var ex))
                    ex.AdjustedAmount += add.AdjustedAmount;
                else
                    map[key] = add;
            }

            return map.Values.Where(a => a.AdjustedAmount > 0).ToList();
        }

        /// <summary>
        /// Same merge for debit DTOs, keyed by DebitNoteId when positive, otherwise by "no:" plus
        /// DebitNoteNo, ignoring case.
        /// </summary>
        private static List<PurchaseInvoiceDebitAdjustmentDto> MergePurchaseDebitAdjustments(
            List<PurchaseInvoiceDebitAdjustmentDto> existing,
            List<PurchaseInvoiceDebitAdjustmentDto> selected)
        {
            var map = existing.ToDictionary(
                a => a.DebitNoteId > 0 ? $"id:{a.DebitNoteId}" : "no:" + a.DebitNoteNo,
                a => a,
                StringComparer.OrdinalIgnoreCase);

            foreach (var add in selected)
            {
                var key = add.DebitNoteId > 0 ? $"id:{add.DebitNoteId}" : "no:" + add.DebitNoteNo;
                if (map.TryGetValue(key, out var ex))
                    ex.AdjustedAmount += add.AdjustedAmount;
                else
                    map[key] = add;
            }

            return map.Values.Where(a => a.AdjustedAmount > 0).ToList();
        }
    }
}
