/*
 * Builds the credit note vouchers for FIFO settlement on the receivable side, for parties with
 * open balances. It counts the eligible notes, loads only those backed by a party ledger credit
 * posting, and warns about the difference. Amounts already adjusted against sales invoices or
 * opening bills are summed per note. Notes whose links name another party become warnings instead
 * of vouchers.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services.Reporting;

public sealed partial class OutstandingFifoSettlementService
{
    private async Task<List<FifoVoucher>> LoadCreditNoteVouchersAsync(
        FinancialYearReportScope fyScope,
        DateTime endExclusive,
        YearDbContext yearCtx,
        bool payable,
        HashSet<int> openBalanceIds,
        List<string> warnings,
        System.Threading.CancellationToken token)
    {
        // Payable runs and empty party sets return no vouchers before any query runs.
        if (payable || openBalanceIds.Count == 0)
            return [];

        // Uses the same filters as the load below but without the posting check, so the gap is the
        // number of notes with no positive "CreditNote" posting for the same party.
        var sourceCount = await yearCtx.CreditNotes.AsNoTracking().CountAsync(n =>
            openBalanceIds.Contains(n.PartyId)
                && n.NoteDate >= fyScope.FyStartDate
                && n.NoteDate < endExclusive
                && n.NetAmount > 0,
            token);

        var notes = await yearCtx.CreditNotes.AsNoTracking()
            .Where(n => openBalanceIds.Contains(n.PartyId)
                && n.NoteDate >= fyScope.FyStartDate
                && n.NoteDate < endExclusive
                && n.NetAmount > 0
                && yearCtx.LedgerPostings.Any(p =>
                    p.PartyId == n.PartyId
                    && p.VoucherType == "CreditNote"
                    && p.VoucherId == n.Id
                    && p.CreditAmount > 0))
            .Select(n => new
            {
                PartyId = n.PartyId,
                Id = n.Id,
                NoteNo = n.NoteNo,
                NoteDate = n.NoteDate,
                NetAmount = n.NetAmount
            })
            .ToListAsync(token);
        // Example: 5 eligible notes with only 3 matching postings adds the warning "2 credit
        // note(s) have no matching party ledger posting".
        if (sourceCount > notes.Count)
            warnings.Add($"{sourceCount - notes.Count:N0} credit note(s) have no matching party ledger posting; FIFO skipped them.");

        if (notes.Count == 0)
            return [];

        var noteIds = notes.Select(n => n.Id).ToArray();
        // The join takes the party from the sales invoice, so each link can be checked against the
        // note's own party.
        var invoiceLinks = await yearCtx.SalesInvoiceCreditAdjustments.AsNoTracking()
            .Where(a => noteIds.Contains(a.CreditNoteId))
            .Join(
                yearCtx.SalesInvoices.AsNoTracking(),
                a => a.SalesInvoiceId,
                i => i.Id,
                (a, i) => new { CreditNoteId = a.CreditNoteId, PartyId = i.PartyId, AdjustedAmount = a.AdjustedAmount })
            .ToListAsync(token);

        // Opening-bill adjustments carry their own party id, and rows without a credit note id are
        // excluded before the value is unwrapped.
        var legacyLinks = await yearCtx.OpeningBillNoteAdjustments.AsNoTracking()
            .Where(a => a.CreditNoteId.HasValue && noteIds.Contains(a.CreditNoteId.Value))
            .Select(a => new
            {
                CreditNoteId = a.CreditNoteId!.Value,
                PartyId = a.PartyId,
                AdjustedAmount = a.AdjustedAmount
            })
            .ToListAsync(token);

        var notePartyById = notes.ToDictionary(n => n.Id, n => n.PartyId);
        var linkedAmountByNoteId = new Dictionary<int, decimal>();
        var conflictedNoteIds = new HashSet<int>();
        foreach (var link in invoiceLinks.Concat(legacyLinks))
        {
            // A link whose party differs from the note's marks the note as conflicted, and its
            // amount is not added.
            if (!notePartyById.TryGetValue(link.CreditNoteId, out var partyId) || partyId != link.PartyId)
            {
                conflictedNoteIds.Add(link.CreditNoteId);
                continue;
            }

            // Totals span both link sources, so 300 on an invoice plus 200 on an opening bill
            // gives 500 for the note.
            linkedAmountByNoteId[link.CreditNoteId] = linkedAmountByNoteId.GetValueOrDefault(link.CreditNoteId) + link.AdjustedAmount;
        }
        var creditNote = new List<FifoVoucher>();
        foreach (var n in notes)
        {
            // A conflicted note gets a warning and no voucher. Any other note carries its linked
            // total passed through Currency, which is 0 when it has no links.
            if (conflictedNoteIds.Contains(n.Id))
                warnings.Add($"Party #{n.PartyId}: credit note {n.NoteNo} is linked to another account; existing links were preserved.");
            else
                creditNote.Add(new FifoVoucher(n.PartyId, n.Id, n.NoteNo, n.NoteDate, n.NetAmount, OutstandingFifoSource.CreditNote,
                    Currency(linkedAmountByNoteId.GetValueOrDefault(n.Id))));
        }

        return creditNote;
    }
}
