/*
 * Lists one party's sales-return credit notes that still have an unused balance as of a date.
 * Matching notes are read untracked from the active-year context. Allocations come from
 * LoadAllocatedByBillAsync keyed by bill number, and sales-invoice credit adjustments are summed
 * per note number, optionally leaving out one invoice's adjustments. Both sums reduce each note's
 * net amount, and only positive remainders are returned, ordered by date then number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Bill-wise outstanding calculator.
/// </summary>
public sealed partial class OutstandingBillService
{
    /// <summary>
    /// Pending sales-return credit notes for a party as of <paramref name="asOfDate"/>
    /// (defaults to today). A note's pending amount is its net amount less the
    /// allocations applied to its number and the sales-invoice credit adjustments
    /// made against it.
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetOutstandingSalesReturnCreditsAsync(
        int partyId,
        int? excludeSalesInvoiceId = null,
        DateTime? asOfDate = null)
    {
        var asOf = asOfDate ?? DateTime.Today;
        // The context is disposed when the method returns, after every query here has finished.
        using var db = _databaseManager.GetActiveYearContext();

        var creditNotes = await db.CreditNotes
            .AsNoTracking()
            .Where(cn => cn.PartyId == partyId
                      && cn.IsSalesReturn
                      && cn.NoteDate <= asOf)
            .Select(cn => new
            {
                cn.Id,
                cn.NoteNo,
                cn.NoteDate,
                cn.NetAmount
            })
            .ToListAsync();

        var allocatedByBill = await LoadAllocatedByBillAsync(
            db,
            partyId,
            null,
            null);

        // Distinct numbers keep the Contains filter short; if there are no notes, the array is
        // empty and no adjustments match.
        var noteNumbers = creditNotes
            .Select(n => n.NoteNo)
            .Distinct()
            .ToArray();

        var adjustmentQuery = db.SalesInvoiceCreditAdjustments
            .AsNoTracking()
            .Where(a => noteNumbers.Contains(a.CreditNoteNo));

        // When set, that invoice's adjustments are not counted, so the credit they used shows as
        // still available.
        if (excludeSalesInvoiceId.HasValue)
        {
            adjustmentQuery = adjustmentQuery.Where(a =>
                a.SalesInvoiceId != excludeSalesInvoiceId.Value);
        }

        // Grouping by note number gives one total per note, so the dictionary keys are unique.
        var creditAdjustmentsByNote = await adjustmentQuery
            .GroupBy(a => a.CreditNoteNo)
            .Select(g => new { Number = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(a => a.Number, a => a.Amount);

        var entries = new List<OutstandingBillEntry>();
        foreach (var note in creditNotes.OrderBy(n => n.NoteDate).ThenBy(n => n.NoteNo))
        {
            // Example: net 1000, allocated 300, adjusted 200 gives received 500 and pending 500.
            var received = allocatedByBill.GetValueOrDefault(note.NoteNo, 0m)
                + creditAdjustmentsByNote.GetValueOrDefault(note.NoteNo, 0m);
            var pending = note.NetAmount - received;
            // Fully used or over-applied notes, where pending is zero or negative, are left out.
            if (pending <= 0)
            {
                continue;
            }

            entries.Add(new OutstandingBillEntry
            {
                BillNo = note.NoteNo,
                BillDate = note.NoteDate,
                BillAmount = note.NetAmount,
                ReceivedAmount = received,
                PendingAmount = pending,
                SourceDocumentId = note.Id
            });
        }

        return entries;
    }
}
