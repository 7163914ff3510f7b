/*
 * Applies a previously previewed FIFO settlement plan. It first rechecks the user's permissions,
 * the writable financial year and today's date. Then, inside one serializable transaction, it
 * rejects the selection if any party has future-dated settlements, rebuilds the plan and requires
 * it to match the preview exactly. Matching links are saved together as BillAllocation rows for
 * receipts and payments, or as credit-adjustment rows for credit notes. The returned result
 * summarises the link count, distinct party/voucher pairs, total amount and plan warnings.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Applies already-previewed FIFO links as normalized BillAllocation rows
/// (receipt / payment side). Credit-note links go to the proper credit
/// adjustment rows. Refuses to run if the underlying bills/vouchers or
/// existing allocations changed since preview.
/// </summary>
public sealed partial class OutstandingFifoSettlementService
{
    /// <summary>
    /// Pass the plan returned by the preview. Any mismatch or failed check throws before anything
    /// is written.
    /// </summary>
    public async Task<OutstandingFifoApplyResult> ApplyFifoSettlementAsync(
        OutstandingFifoPlan preview, CancellationToken token = default)
    {
        // FIFO settlement is a real data mutation (bill allocations / credit
        // adjustments). It is admin-only power, and blocked outside the
        // editable window.
        UserAuthorization.EnsureCanEditTransactions("bill settlements");
        // Rights to edit transactions are not enough on their own; settings permission is also
        // required.
        if (!UserAuthorization.CanManageSettings)
            throw new UnauthorizedAccessException(
                "Admin/settings permission is required for bulk FIFO settlement.");
        var writableYear = EnsureWritableYear();
        // The preview's year must still be the writable year, or the links would be built against
        // a different year's data.
        if (writableYear.FinancialYearId != preview.FinancialYearId)
            throw new InvalidOperationException(
                "Financial year changed since preview. Preview again.");
        // Only a preview dated today can be applied, and today must fall inside the writable year.
        if (preview.AsOfDate.Date != DateTime.Today || !writableYear.ContainsDate(DateTime.Today))
            throw new InvalidOperationException(
                "FIFO apply requires today's active financial year. "
                + "A historical as-of preview can omit later bill settlements.");
        var selection = await LoadPartySelectionAsync(preview.AccountId, preview.GroupId, token);
        var partyIds = selection.Ids;
        using var year = _manager.GetUnfilteredYearContext();
        // Serializable isolation makes the reads, the rebuild and the inserts below act as one
        // unit against concurrent writers.
        await using var transaction = await year.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, token);

        // Anything dated tomorrow or later counts as future-dated. A settlement dated today does
        // not block the apply.
        var tomorrow = DateTime.Today.AddDays(1);
        // Both the receipt and payment sides are checked, using the voucher's date rather than the
        // bill date.
        var existingAllocations = await year.BillAllocations
            .AsNoTracking().AnyAsync(a => partyIds.Contains(a.BillPartyId)
                && (a.ReceiptVoucherId != null && a.ReceiptVoucher != null && a.ReceiptVoucher.VoucherDate >= tomorrow
                 || a.PaymentVoucherId != null && a.PaymentVoucher != null && a.PaymentVoucher.VoucherDate >= tomorrow), token);
        // Sales-invoice credit adjustments are tied to the selected parties through their
        // invoice's PartyId.
        var existingCreditAdjustments = await year.SalesInvoiceCreditAdjustments
            .AsNoTracking().AnyAsync(a => a.CreditNoteDate >= tomorrow
                && year.SalesInvoices.Any(i => i.Id == a.SalesInvoiceId
                && partyIds.Contains(i.PartyId)), token);
        var existingOpeningCreditAdjustments = await year.OpeningBillNoteAdjustments
            .AsNoTracking().AnyAsync(a => partyIds.Contains(a.PartyId)
                && a.NoteDate >= tomorrow, token);
        if (existingAllocations || existingCreditAdjustments
            || existingOpeningCreditAdjustments)
            throw new InvalidOperationException(
                "A selected account has future-dated bill or credit-note settlements. "
                + "No FIFO links were saved; review those documents first.");

        // The plan is rebuilt from the year context inside the transaction, using the preview's
        // own parameters, so the comparison reflects the data as it stands now.
        var fresh = await PlanAsync(writableYear, year, preview.Payable,
            preview.GroupId, preview.AccountId, preview.AsOfDate, selection, token);
        // SequenceEqual compares in order, so a reordering of parties or links also counts as a
        // change. Equality of the links depends on their type's Equals.
        if (!fresh.PartyIds.SequenceEqual(preview.PartyIds)
                || !fresh.Allocations.SequenceEqual(preview.Allocations))
            throw new InvalidOperationException(
                "Vouchers, bills or allocations changed since preview. " +
                "No settlement was saved; refresh the preview.");
        // This is checked again after the awaited reads, because the manager's active year could
        // have changed meanwhile.
        if (_manager.ActiveFinancialYearId != writableYear.FinancialYearId)
            throw new InvalidOperationException(
                "Financial year changed during settlement. No changes were saved.");

        foreach (var allocation in fresh.Allocations)
        {
            if (allocation.Source == OutstandingFifoSource.CreditNote)
            {
                // A positive BillDocumentId is a sales invoice. Otherwise the value is a negated
                // opening-bill id, so -42 is stored as LedgerOpeningBillId 42.
                if (allocation.BillDocumentId > 0)
                    year.SalesInvoiceCreditAdjustments.Add(
                        new SalesInvoiceCreditAdjustment
                        {
                            SalesInvoiceId = allocation.BillDocumentId,
                            CreditNoteId = allocation.VoucherId,
                            CreditNoteNo = allocation.VoucherNo,
                            CreditNoteDate = allocation.SourceDate,
                            AdjustedAmount = allocation.Amount,
                        });
                else year.OpeningBillNoteAdjustments.Add(
                        new OpeningBillNoteAdjustment
                        {
                            LedgerOpeningBillId = -allocation.BillDocumentId,
                            FinancialYearId = writableYear.FinancialYearId,
                            PartyId = allocation.PartyId,
                            CreditNoteId = allocation.VoucherId,
                            NoteNo = allocation.VoucherNo,
                            NoteDate = allocation.SourceDate,
                            AdjustedAmount = allocation.Amount,
                        });
                // Credit-note links never create a BillAllocation row.
                continue;
            }

            // Exactly one voucher id is set on each row. A payment source fills PaymentVoucherId,
            // and every other non-credit-note source fills ReceiptVoucherId.
            year.BillAllocations.Add(new BillAllocation
            {
                BillPartyId = allocation.PartyId,
                ReceiptVoucherId = allocation.Source == OutstandingFifoSource.Payment
                    ? null : allocation.VoucherId,
                PaymentVoucherId = allocation.Source == OutstandingFifoSource.Payment
                    ? allocation.VoucherId : null,
                BillNumber = allocation.BillNo,
                BillDate = allocation.BillDate,
                AllocatedAmount = allocation.Amount,
            });
        }
        // A single save writes every row. If it throws, the commit is skipped and disposing the
        // transaction rolls it back.
        await year.SaveChangesAsync(token);
        await transaction.CommitAsync(token);

        // This counts distinct party/voucher pairs, so the links (P1,V1), (P1,V1), (P2,V1) give 2.
        var voucherCount = fresh.Allocations
            .Select(a => (a.PartyId, a.VoucherId)).Distinct().Count();
        return new OutstandingFifoApplyResult(fresh.Allocations.Count,
            voucherCount, fresh.Allocations.Sum(a => a.Amount), fresh.Warnings);
    }
}
