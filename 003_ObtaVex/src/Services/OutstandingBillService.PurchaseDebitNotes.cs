/*
 * Lists a party's purchase-return debit notes dated on or before a cutoff that still have an
 * unadjusted balance. Notes are loaded first. Adjustments against their numbers are then summed
 * per note in the database, optionally leaving out one purchase invoice's adjustments, and joined
 * in memory by note number.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class OutstandingBillService
{
    public async Task<List<OutstandingBillEntry>> GetOutstandingPurchaseDebitNotesAsync(int partyId, int? excludePurchaseInvoiceId = null, DateTime? asOfDate = null)
    {
        // With no date given, notes dated after today are left out.
        var asOf = asOfDate ?? DateTime.Today;
        using var db = _databaseManager.GetActiveYearContext();

        var approvedNoteNumbers = (await db.DebitNotes.AsNoTracking()
            .Where(dn => dn.PartyId == partyId && dn.IsPurchaseReturn && dn.NoteDate <= asOf)
            .Select(dn => new
            {
                dn.Id,
                dn.NoteNo,
                dn.NoteDate,
                dn.NetAmount
            })
            .ToListAsync())
            .ToList();

        var noteNumbers = approvedNoteNumbers.Select(n => n.NoteNo).Distinct().ToArray();

        var appliedQuery = db.PurchaseInvoiceDebitAdjustments.AsNoTracking()
            .Where(a => noteNumbers.Contains(a.DebitNoteNo));

        if (excludePurchaseInvoiceId.HasValue)
        {
            // The excluded invoice's earlier adjustments then count as pending again.
            appliedQuery = appliedQuery.Where(a => a.PurchaseInvoiceId != excludePurchaseInvoiceId.Value);
        }

        var appliedByNote = await appliedQuery
            .GroupBy(a => a.DebitNoteNo)
            .Select(g => new { Number = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(a => a.Number, a => a.Amount);

        var results = new List<OutstandingBillEntry>();
        foreach (var n in approvedNoteNumbers.OrderBy(n => n.NoteDate).ThenBy(n => n.NoteNo))
        {
            // A note with no adjustments gets 0, so its full NetAmount is pending.
            var applied = appliedByNote.GetValueOrDefault(n.NoteNo);
            var pending = n.NetAmount - applied;
            // For example, NetAmount 500 with 500 applied gives 0 and is skipped, and over-applied
            // notes are skipped too.
            if (pending <= 0) continue;
            results.Add(new OutstandingBillEntry
            {
                BillNo = n.NoteNo,
                BillDate = n.NoteDate,
                BillAmount = n.NetAmount,
                ReceivedAmount = applied,
                PendingAmount = pending,
                SourceDocumentId = n.Id
            });
        }
        return results;
    }
}
