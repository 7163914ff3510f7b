/*
 * Builds a proposed FIFO settlement without writing anything, for either the payable or the
 * receivable side of one financial year and a set of parties. Pending and opening bills come from
 * raw SQL run through Dapper on the context's own connection. Bill numbers that occur more than
 * once for a party are dropped. Vouchers are then walked in date order, and each voucher's
 * unallocated amount goes to that party's oldest pending bills. Vouchers or parties that cannot be
 * matched cleanly are skipped and explained in the plan's message list.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.Reporting;

public sealed partial class OutstandingFifoSettlementService
{
    public async Task<OutstandingFifoPlan> PlanAsync(FinancialYearReportScope fy, YearDbContext year, bool payable,
        int? groupId, int? accountId, DateTime asOf, PartySelection parties, CancellationToken token)
    {
        // The as-of date is clamped to the year end and moved one day later, so `< endExclusive`
        // takes in the whole last day. For example, an as-of date of 2024-03-31 inside the year
        // gives 2024-04-01, and ToDate goes back to 2024-03-31.
        var endExclusive = (asOf > fy.FyEndDate ? fy.FyEndDate : asOf).AddDays(1);
        var parameters = new ReportQueryParameters
        {
            FromDate = fy.FyStartDate, ToDate = endExclusive.AddDays(-1), FinancialYearId = fy.FinancialYearId,
            FyStartDate = fy.FyStartDate, FyEndDate = fy.FyEndDate, PartyIds = parties.Ids
        };
        var partyIds = parties.Ids;
        // With no parties selected, an empty plan is returned before any database query runs.
        if (partyIds.Length == 0) return EmptyPlan(fy, payable, groupId, accountId, asOf, parties);

        var (sql, billParameters) = OutstandingSqlBuilder.BuildQuery(parameters, payable, true);
        var (openingSql, openingParameters) = OutstandingSqlBuilder.BuildOpeningQuery(parameters, payable, true);
        var connection = year.Database.GetDbConnection();
        // Passing the context's current transaction, if there is one, keeps the Dapper commands
        // inside the same transaction as the EF queries.
        var tx = year.Database.CurrentTransaction?.GetDbTransaction();
        var dbBills = (await connection.QueryAsync<OutstandingSqlRow>(
            new CommandDefinition(sql, billParameters, tx, cancellationToken: token))).ToList();
        var dbOpenings = (await connection.QueryAsync<OutstandingSqlRow>(new CommandDefinition(
            openingSql, openingParameters, tx, cancellationToken: token))).ToList();
        // Numbers are trimmed and upper-cased so that lookups and grouping ignore case and
        // surrounding spaces.
        var pendingNumbers = dbOpenings.Concat(dbBills)
            .Select(b => b.BillNo.Trim().ToUpperInvariant()).Distinct().ToArray();
        if (pendingNumbers.Length == 0) return EmptyPlan(fy, payable, groupId, accountId, asOf, parties);
        // These three lookups find every opening bill, sales invoice and purchase invoice that
        // carries one of the pending numbers for a selected party. They feed the duplicate check
        // below.
        var openings = await year.LedgerOpeningBills.AsNoTracking().Where(b =>
            b.FinancialYearId == fy.FinancialYearId &&
            b.LedgerOpeningBalance != null &&
            partyIds.Contains(b.LedgerOpeningBalance.PartyId) &&
            pendingNumbers.Contains(b.BillNumber.Trim().ToUpper()))
            .Select(b => new BillNumberRef(
                b.LedgerOpeningBalance!.PartyId, b.BillNumber)).ToListAsync(token);
        var salesInvoiceNumbers = await year.SalesInvoices.AsNoTracking().Where(i =>
            i.FinancialYearId == fy.FinancialYearId && partyIds.Contains(i.PartyId) &&
            pendingNumbers.Contains(i.InvoiceNo.Trim().ToUpper()))
            .Select(i => new BillNumberRef(i.PartyId, i.InvoiceNo)).ToListAsync(token);
        var purchaseInvoiceNumbers = await year.PurchaseInvoices.AsNoTracking().Where(i =>
            i.FinancialYearId == fy.FinancialYearId && partyIds.Contains(i.PartyId) &&
            pendingNumbers.Contains(i.InvoiceNo.Trim().ToUpper()))
            .Select(i => new BillNumberRef(i.PartyId, i.InvoiceNo)).ToListAsync(token);
        // A (party, number) pair counts as ambiguous when it appears more than once across the
        // three sources. For example, opening bill "A1" and sales invoice " a1 " for party 7 both
        // become (7, "A1"), the count is 2, and every bill with that pair is excluded.
        var ambiguousNumbers = openings.Concat(salesInvoiceNumbers).Concat(purchaseInvoiceNumbers)
            .GroupBy(b => (b.PartyId, Number: b.Number.Trim().ToUpperInvariant()))
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToHashSet();
        // After ambiguous pairs and non-positive balances are removed, rows with a negative
        // DocumentId sort first, because false sorts before true. Then come date, number and id,
        // which gives the FIFO order.
        var fifoBills = dbOpenings.Concat(dbBills)
            .GroupBy(b => (b.PartyId, Number: b.BillNo.Trim().ToUpperInvariant()))
            .ToDictionary(g => g.Key, g => g.ToList())
            .Where(g => !ambiguousNumbers.Contains(g.Key))
            .SelectMany(g => g.Value)
            .Where(b => b.OutstandingAmount > 0)
            .OrderBy(b => b.DocumentId >= 0).ThenBy(b => b.BillDate).ThenBy(b => b.BillNo).ThenBy(b => b.DocumentId)
            .Select(b => new FifoBill(b.PartyId, b.BillNo, b.BillDate, b.DocumentId, Currency(b.OutstandingAmount)))
            .ToList();
        // The per-party lists hold the same FifoBill objects whose Pending is reduced in the loop
        // below. Because of this, a later voucher sees what earlier vouchers already consumed.
        var billsByParty = fifoBills.GroupBy(b => b.PartyId).ToDictionary(g => g.Key, g => g.ToList());
        var ambiguousSkipMessages = ambiguousNumbers.Select(g =>
            $"Party #{g.Item1}: bill number '{g.Item2}' occurs more than once; no FIFO allocation will use it.").ToList();

        // This count leaves out the ledger-posting condition. The difference from the loaded lists
        // therefore equals the number of vouchers that lack a matching posting.
        var voucherCount = payable
            ? await year.PaymentVouchers.AsNoTracking().CountAsync(v => partyIds.Contains(v.PartyId) &&
                v.VoucherDate >= fy.FyStartDate && v.VoucherDate < endExclusive && v.NetAmount > 0, token)
            : await year.ReceiptVouchers.AsNoTracking().CountAsync(v => partyIds.Contains(v.PartyId) &&
                v.VoucherDate >= fy.FyStartDate && v.VoucherDate < endExclusive && v.NetAmount > 0, token);
        // A receipt is used only when a ledger posting exists for the same party, voucher id and
        // type "Receipt" with a positive credit. Payments below mirror this with a positive debit.
        var receiptVouchers = !payable
            ? await year.ReceiptVouchers.AsNoTracking().Where(v => partyIds.Contains(v.PartyId) &&
                v.VoucherDate >= fy.FyStartDate && v.VoucherDate < endExclusive && v.NetAmount > 0 &&
                year.LedgerPostings.Any(p => p.PartyId == v.PartyId && p.VoucherType == "Receipt" && p.VoucherId == v.Id && p.CreditAmount > 0))
                .Select(v => new FifoVoucher(v.PartyId, v.Id, v.VoucherNo, v.VoucherDate, v.NetAmount,
                    OutstandingFifoSource.Receipt, 0)).ToListAsync(token)
            : new List<FifoVoucher>();
        var paymentVouchers = payable
            ? await year.PaymentVouchers.AsNoTracking().Where(v => partyIds.Contains(v.PartyId) &&
                v.VoucherDate >= fy.FyStartDate && v.VoucherDate < endExclusive && v.NetAmount > 0 &&
                year.LedgerPostings.Any(p => p.PartyId == v.PartyId && p.VoucherType == "Payment" && p.VoucherId == v.Id && p.DebitAmount > 0))
                .Select(v => new FifoVoucher(v.PartyId, v.Id, v.VoucherNo, v.VoucherDate, v.NetAmount,
                    OutstandingFifoSource.Payment, 0)).ToListAsync(token)
            : new List<FifoVoucher>();
        // On the same date, receipts and payments come before credit notes, because false sorts
        // first. Voucher id breaks any remaining tie.
        var vouchers = receiptVouchers.Concat(paymentVouchers)
            .Concat(await LoadCreditNoteVouchersAsync(fy, endExclusive, year, payable, parties.OpenBalanceIds, ambiguousSkipMessages, token))
            .OrderBy(v => v.Date).ThenBy(v => v.Source == OutstandingFifoSource.CreditNote).ThenBy(v => v.Id).ToList();
        if (voucherCount > receiptVouchers.Count + paymentVouchers.Count) ambiguousSkipMessages.Add(
            $"{voucherCount - receiptVouchers.Count - paymentVouchers.Count:N0} receipt/payment voucher(s) have no matching party ledger posting; FIFO skipped them. They may be non-account series or need source/repost review.");
        // Credit notes are left out because their already-settled amount comes from
        // voucher.Settled, not from allocation rows.
        var voucherIds = vouchers.Where(v => v.Source != OutstandingFifoSource.CreditNote).Select(v => v.Id).ToArray();
        // Any party with an allocation that names neither a receipt nor a payment voucher is
        // reported here and skipped completely in the loop.
        var missingLedgerPartyIds = (await year.BillAllocations.AsNoTracking()
            .Where(a => partyIds.Contains(a.BillPartyId) &&
                !a.ReceiptVoucherId.HasValue && !a.PaymentVoucherId.HasValue)
            .Select(a => a.BillPartyId).Distinct().ToArrayAsync(token)).ToHashSet();
        foreach (var missingParty in missingLedgerPartyIds)
            ambiguousSkipMessages.Add($"Party #{missingParty} has bill allocations without a receipt/payment source; FIFO skipped that account for manual review.");
        // Only allocations on the current side are read, keyed by the voucher id of that side.
        var existingRows = await year.BillAllocations.AsNoTracking()
            .Where(a => payable
                ? a.PaymentVoucherId.HasValue && voucherIds.Contains(a.PaymentVoucherId.Value)
                : a.ReceiptVoucherId.HasValue && voucherIds.Contains(a.ReceiptVoucherId.Value))
            .Select(a => new { VoucherId = payable ? a.PaymentVoucherId!.Value : a.ReceiptVoucherId!.Value,
                a.BillPartyId, a.BillNumber, a.AllocatedAmount }).ToListAsync(token);
        var existingByVoucher = existingRows.GroupBy(a => a.VoucherId).ToDictionary(g => g.Key, g => g.ToList());
        var rows = new List<OutstandingFifoAllocation>();
        foreach (var voucher in vouchers)
        {
            if (missingLedgerPartyIds.Contains(voucher.PartyId)) continue;
            var existing = voucher.Source == OutstandingFifoSource.CreditNote ? null
                : existingByVoucher.GetValueOrDefault(voucher.Id);
            // If any existing link for this voucher points at a different party, the whole voucher
            // is skipped, leaving its links untouched.
            if (existing?.Any(a => a.BillPartyId != voucher.PartyId) == true)
            {
                var existingMismatch = existing.First(a => a.BillPartyId != voucher.PartyId);
                ambiguousSkipMessages.Add(
                    $"Party #{voucher.PartyId}: {voucher.Number} → bill {existingMismatch.BillNumber} has link PartyId {existingMismatch.BillPartyId}; existing links were preserved. Review the source.");
                continue;
            }
            // A null sum, meaning a voucher with no existing links, counts as zero already
            // allocated.
            var existingAmount = (voucher.Source == OutstandingFifoSource.CreditNote ? voucher.Settled : existing?.Sum(a => a.AllocatedAmount)) ?? 0;
            var unallocated = UnallocatedVoucherAmount(voucher.Amount, [existingAmount]);
            // A negative remainder is treated as over-allocation, and the voucher gets no new
            // rows.
            if (unallocated < 0)
            {
                ambiguousSkipMessages.Add($"Party #{voucher.PartyId}: {voucher.Number} is over-allocated; skipped.");
                continue;
            }
            if (unallocated == 0 || !billsByParty.TryGetValue(voucher.PartyId, out var ledgerBills)) continue;
            // For example, 500 unallocated against pending bills of 300 and 400 yields rows of 300
            // and 200. The bills are left with 0 and 200 pending, so the next voucher for this
            // party starts at the second bill.
            foreach (var bill in ledgerBills)
            {
                if (unallocated <= 0) break;
                var amount = Math.Min(unallocated, bill.Pending);
                // This skips bills that earlier vouchers have already fully settled.
                if (amount <= 0) continue;
                rows.Add(new OutstandingFifoAllocation(voucher.PartyId, payable, voucher.Source, voucher.Id,
                    voucher.Number, voucher.Date, bill.DocumentId, bill.Number, bill.Date, amount));
                bill.Pending -= amount;
                unallocated -= amount;
            }
        }
        // The plan carries the proposed rows, all skip messages and the count of open-balance
        // parties.
        return new OutstandingFifoPlan(fy.FinancialYearId, payable, groupId, accountId, asOf, partyIds, rows,
            ambiguousSkipMessages, parties.OpenBalanceIds.Count);
    }
}
