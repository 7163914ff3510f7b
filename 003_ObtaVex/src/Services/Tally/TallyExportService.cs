/*
 * Collects everything needed for an accounting export over a date range and passes it to
 * TallyExportBuilder.Build as one snapshot. Account groups and parties come from the master
 * context. Opening balances, opening bills, postings and bill allocations come from the
 * active-year context, keyed to the financial year that FinancialYearReportScope resolves. Every
 * query runs without change tracking, one after another, and each result is copied into a flat
 * source record. Openings are grouped by party and bill allocations are split by voucher type in
 * memory after loading. Both contexts are disposed when the method returns.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services.Tally;

public sealed class TallyExportService
{
    private readonly IDatabaseManager _database;

    public TallyExportService(IDatabaseManager database)
    {
        _database = database;
    }

    public async Task<TallyExportResult> BuildAsync(
        TallyExportOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Taking .Date drops the time of day on both ends, so a To date of 10:30 still covers that
        // whole day.
        var from = options.FromDate.Date;
        var toDate = options.ToDate.Date;
        // Equal dates are allowed and give a one-day range.
        if (toDate < from)
        {
            throw new InvalidOperationException("The To date is before the From date.");
        }

        // The resolved year id filters the opening balances and bills and is written into the
        // options given to the builder. The posting date range is not checked against that year
        // here.
        var scope = FinancialYearReportScope.Resolve(_database);
        using var master = _database.GetMasterContext();
        using var year = _database.GetActiveYearContext();

        var groups = await master.LedgerAccountGroups.AsNoTracking()
            .Select(group => new TallyGroupSource
            {
                Id = group.Id,
                Name = group.Name,
                Code = group.Code,
                ParentGroupId = group.ParentGroupId,
                Nature = group.Nature
            })
            .ToListAsync(cancellationToken);

        // Mobile takes the first non-null of Mobile, Phone1 and Phone, so an empty Mobile string
        // still wins over a filled phone number. StateName and StateGstCode are null when the
        // party has no state.
        var ledgers = await master.Parties.AsNoTracking()
            .Select(party => new TallyLedgerSource
            {
                PartyId = party.Id,
                Code = party.Code,
                Name = party.Name,
                PrintName = party.PrintName,
                AddressLine1 = party.AddressLine1,
                AddressLine2 = party.AddressLine2,
                AddressLine3 = party.AddressLine3,
                PinCode = party.PinCode,
                Gstin = party.GSTIN,
                GstStatus = party.GstStatus,
                StateName = party.State != null ? party.State.Name : null,
                StateGstCode = party.State != null ? party.State.GSTCode : null,
                Email = party.Email,
                Mobile = party.Mobile ?? party.Phone1 ?? party.Phone,
                GroupId = party.LedgerAccountGroupId,
                BalanceType = party.BalanceType,
                CreditDays = party.CreditDays,
                CreditLimit = party.CreditLimit,
                IsActive = party.IsActive
            })
            .ToListAsync(cancellationToken);

        // Stock-only opening rows are left out here, so they add nothing to the party balances or
        // the bill lookup below.
        var opening = await year.LedgerOpeningBalances.AsNoTracking()
            .Where(row => row.FinancialYearId == scope.FinancialYearId && !row.IsStockOnly)
            .Select(row => new { row.Id, row.PartyId, row.OpeningAmount, row.IsDebit })
            .ToListAsync(cancellationToken);

        // Each party gets one source, with debits and credits summed separately rather than
        // netted. For example, rows of 500 debit and 200 credit for one party give Debit 500 and
        // Credit 200.
        var openingSources = opening
            .GroupBy(row => row.PartyId)
            .Select(group => new TallyOpeningSource
            {
                PartyId = group.Key,
                Debit = group.Where(row => row.IsDebit).Sum(row => row.OpeningAmount),
                Credit = group.Where(row => !row.IsDebit).Sum(row => row.OpeningAmount)
            })
            .ToList();

        // These lookups hold only the non-stock-only balance rows kept above. Any opening bill
        // that belongs to a stock-only balance row therefore finds no entry and is dropped.
        var openingIds = opening.Select(row => row.Id).ToHashSet();
        var partyByOpening = opening.ToDictionary(row => row.Id, row => row.PartyId);

        var openingBillRows = await year.LedgerOpeningBills.AsNoTracking()
            .Where(row => row.FinancialYearId == scope.FinancialYearId)
            .Select(row => new
            {
                row.LedgerOpeningBalanceId,
                row.BillNumber,
                row.BillDate,
                row.IsDebit,
                row.BillAmount
            })
            .ToListAsync(cancellationToken);

        var openingBillSources = openingBillRows
            .Where(row => openingIds.Contains(row.LedgerOpeningBalanceId)
                && partyByOpening.ContainsKey(row.LedgerOpeningBalanceId))
            .Select(row => new TallyOpeningBillSource
            {
                PartyId = partyByOpening[row.LedgerOpeningBalanceId],
                BillNumber = row.BillNumber,
                BillDate = row.BillDate,
                IsDebit = row.IsDebit,
                Amount = row.BillAmount
            })
            .ToList();

        // The range ends before the start of the day after the To date, so postings stamped late
        // on that day are still included. For example, a To date of 31 March gives an exclusive
        // bound of 1 April 00:00.
        var toExclusive = toDate.AddDays(1);
        // Postings are selected by date alone, not by financial year id.
        var postingRows = await year.LedgerPostings.AsNoTracking()
            .Where(row => row.PostingDate >= from && row.PostingDate < toExclusive)
            .ToListAsync(cancellationToken);
        // Only the rows returned by StockOnlySeriesHelper.ExcludeFromAccounts, which also receives
        // the year context, go into the export.
        var postingsForLedger = StockOnlySeriesHelper.ExcludeFromAccounts(postingRows, year);
        var postings = postingsForLedger
            .Select(row => new TallyPostingSource
            {
                PostingDate = row.PostingDate,
                VoucherType = row.VoucherType,
                VoucherId = row.VoucherId,
                VoucherNo = row.VoucherNo,
                PartyId = row.PartyId,
                DebitAmount = row.DebitAmount,
                CreditAmount = row.CreditAmount,
                Narration = row.Narration
            })
            .ToList();

        // The voucher type is compared as an exact string. Duplicate ids are removed so the id
        // lists sent to the allocation query stay short.
        var receiptIds = postings
            .Where(row => row.VoucherType == "Receipt")
            .Select(row => row.VoucherId)
            .Distinct()
            .ToList();
        var paymentIds = postings
            .Where(row => row.VoucherType == "Payment")
            .Select(row => row.VoucherId)
            .Distinct()
            .ToList();

        // The filter is built from whichever id lists are non-empty, so the query never carries a
        // Contains over an empty list.
        var allocationQuery = year.BillAllocations.AsNoTracking();
        if (receiptIds.Count > 0 && paymentIds.Count > 0)
        {
            allocationQuery = allocationQuery.Where(row =>
                (row.ReceiptVoucherId.HasValue && receiptIds.Contains(row.ReceiptVoucherId.Value))
                || (row.PaymentVoucherId.HasValue && paymentIds.Contains(row.PaymentVoucherId.Value)));
        }
        else if (receiptIds.Count > 0)
        {
            allocationQuery = allocationQuery.Where(row =>
                row.ReceiptVoucherId.HasValue && receiptIds.Contains(row.ReceiptVoucherId.Value));
        }
        else if (paymentIds.Count > 0)
        {
            allocationQuery = allocationQuery.Where(row =>
                row.PaymentVoucherId.HasValue && paymentIds.Contains(row.PaymentVoucherId.Value));
        }

        // When there are no receipt or payment postings, the allocation table is not queried at
        // all.
        var allocations = receiptIds.Count == 0 && paymentIds.Count == 0
            ? new List<BillAllocation>()
            : await allocationQuery.ToListAsync(cancellationToken);

        var allocationRows = new List<TallyBillAllocationSource>();
        // Each id is checked again because one allocation can carry both voucher ids while only
        // one of them is in range. An allocation whose receipt and payment vouchers are both in
        // range yields two rows, one for each voucher type.
        foreach (var allocation in allocations)
        {
            if (allocation.ReceiptVoucherId is int receiptVoucherId && receiptIds.Contains(receiptVoucherId))
            {
                allocationRows.Add(new TallyBillAllocationSource
                {
                    VoucherType = "Receipt",
                    VoucherId = receiptVoucherId,
                    PartyId = allocation.BillPartyId,
                    BillNumber = allocation.BillNumber,
                    Amount = allocation.AllocatedAmount
                });
            }
            if (allocation.PaymentVoucherId is int paymentVoucherId && paymentIds.Contains(paymentVoucherId))
            {
                allocationRows.Add(new TallyBillAllocationSource
                {
                    VoucherType = "Payment",
                    VoucherId = paymentVoucherId,
                    PartyId = allocation.BillPartyId,
                    BillNumber = allocation.BillNumber,
                    Amount = allocation.AllocatedAmount
                });
            }
        }

        // The builder gets a new options object holding the trimmed dates and the resolved year
        // id. Any FinancialYearId the caller passed is replaced, and the include and alter flags
        // plus the company name are copied unchanged.
        return TallyExportBuilder.Build(new TallyExportSnapshot
        {
            Options = new TallyExportOptions
            {
                FromDate = from,
                ToDate = toDate,
                CompanyName = options.CompanyName,
                FinancialYearId = scope.FinancialYearId,
                IncludeMasters = options.IncludeMasters,
                IncludeOpenings = options.IncludeOpenings,
                IncludeVouchers = options.IncludeVouchers,
                IncludeUnusedLedgers = options.IncludeUnusedLedgers,
                AlterExistingMasters = options.AlterExistingMasters
            },
            Groups = groups,
            Ledgers = ledgers,
            Postings = postings,
            BillAllocations = allocationRows,
            Openings = openingSources,
            OpeningBills = openingBillSources
        });
    }
}
