/*
 * Lists a party's purchase credit notes that still have an unadjusted balance as of a date, which
 * defaults to today. Notes that are sales returns are left out. Matching adjustments against
 * purchase invoices are totalled per note number, optionally leaving out one invoice, and each
 * note's total is subtracted from its net amount.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    public sealed partial class OutstandingBillService
    {
        public async Task<List<OutstandingBillEntry>> GetOutstandingPurchaseCreditNotesAsync(
            int partyId,
            int? excludePurchaseInvoiceId = null,
            DateTime? asOfDate = null)
        {
            DateTime asOf = asOfDate ?? DateTime.Today;

            using YearDbContext db = _databaseManager.GetActiveYearContext();

            var notes = await db.CreditNotes
                .AsNoTracking()
                .Where(cn => cn.PartyId == partyId
                          && !cn.IsSalesReturn
                          && cn.NoteDate <= asOf)
                .Select(cn => new
                {
                    cn.Id,
                    cn.NoteNo,
                    cn.NoteDate,
                    cn.NetAmount
                })
                .ToListAsync();

            // Adjustments are matched to notes by note number, not by id, and the distinct numbers
            // are passed as one set to the query.
            string[] noteNumbers = notes
                .Select(n => n.NoteNo)
                .Distinct()
                .ToArray();

            IQueryable<PurchaseInvoiceCreditAdjustment> adjustmentQuery = db.PurchaseInvoiceCreditAdjustments
                .AsNoTracking()
                .Where(a => noteNumbers.Contains(a.CreditNoteNo));

            // When an invoice id is given, that invoice's own adjustments are left out of the
            // totals, so the notes show the balance they had before it.
            if (excludePurchaseInvoiceId.HasValue)
            {
                adjustmentQuery = adjustmentQuery
                    .Where(a => a.PurchaseInvoiceId != excludePurchaseInvoiceId.Value);
            }

            Dictionary<string, decimal> adjustedByNoteNo = await adjustmentQuery
                .GroupBy(a => a.CreditNoteNo)
                .Select(g => new
                {
                    Number = g.Key,
                    Amount = g.Sum(a => a.AdjustedAmount)
                })
                .ToDictionaryAsync(a => a.Number, a => a.Amount);

            List<OutstandingBillEntry> result = new List<OutstandingBillEntry>();

            foreach (var note in notes.OrderBy(n => n.NoteDate).ThenBy(n => n.NoteNo))
            {
                // A note with no adjustments counts as nothing received.
                decimal receivedAmount = adjustedByNoteNo.GetValueOrDefault(note.NoteNo, 0m);
                // Example: net 500 with adjustments of 200 and 300 leaves 0 and is skipped, while
                // net 500 with 150 leaves 350 pending.
                decimal pendingAmount = note.NetAmount - receivedAmount;
                // Fully or over-adjusted notes are dropped, so every returned entry has a positive
                // pending amount.
                if (pendingAmount <= 0m) continue;

                result.Add(new OutstandingBillEntry
                {
                    BillNo = note.NoteNo,
                    BillDate = note.NoteDate,
                    BillAmount = note.NetAmount,
                    ReceivedAmount = receivedAmount,
                    PendingAmount = pendingAmount,
                    SourceDocumentId = note.Id
                });
            }

            return result;
        }
    }
}
