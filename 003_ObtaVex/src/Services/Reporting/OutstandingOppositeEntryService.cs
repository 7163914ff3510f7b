/*
 * Builds report rows for party entries on the opposite side of the ledger that are still unsettled
 * in the active financial year: debit postings and debit openings when payable is true, credit
 * ones otherwise. LoadAsync reads ledger postings and opening balances from the year context and
 * narrows the parties through master data. It then collects how much of each receipt, payment or
 * note has already been allocated or adjusted. Those applied amounts are drawn down posting by
 * posting, each opening is reduced by its same-side bills, and anything left above zero becomes a
 * row built by Create. Remaining and UnrepresentedOpening hold the arithmetic and are public
 * static, so they can be called on their own.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Holds only the database manager; each LoadAsync call opens and disposes its own year and master
/// contexts.
/// </summary>
public sealed class OutstandingOppositeEntryService
{
    private readonly IDatabaseManager _manager;

    public OutstandingOppositeEntryService(IDatabaseManager manager)
        => _manager = manager;

    /// <summary>
    /// Negative applied amounts count as zero and the result never drops below zero: posted 100
    /// with applied -10 gives 100, applied 30 gives 70, applied 150 gives 0.
    /// </summary>
    public static decimal Remaining(decimal posted, decimal applied)
        => Math.Max(0m, posted - Math.Max(0m, applied));

    /// <summary>
    /// Returns one row per opening or posting whose unsettled amount is above zero after rounding,
    /// or an empty list when no posting or opening has a party. It throws if company or product
    /// filters are set, or if the active year changes during the load.
    /// </summary>
    public async Task<List<ReportDisplayRow>> LoadAsync(
        ReportQueryParameters p,
        bool payable,
        CancellationToken cancellationToken = default)
    {
        // These filters are rejected with a message rather than ignored, because ledger entries
        // carry no company or product to match against.
        if (p.CompanyIds.Count > 0 || p.ProductIds.Count > 0)
            throw new InvalidOperationException(
                "Unsettled account entries cannot be assigned to a company or product. Clear that filter or select Bills only.");
        // The note type only selects which postings are looked up in the invoice adjustment tables
        // below.
        var expected = payable ? "DebitNote" : "CreditNote";
        var scope = FinancialYearReportScope.Resolve(_manager);
        // A ToDate after the year end is clamped to the year end, and one day is added so the
        // strict less-than comparisons still include the whole final day.
        var endExclusive = (p.ToDate.Date > scope.FyEndDate
            ? scope.FyEndDate
            : p.ToDate.Date).AddDays(1);
        using var year = _manager.GetUnfilteredYearContext();
        using var master = _manager.GetMasterContext();

        // Postings must have a party, fall inside the year window and carry a positive amount on
        // the side chosen by payable.
        var postingQuery = year.LedgerPostings.AsNoTracking()
            .Where(e => e.PartyId != null
                && e.PostingDate >= scope.FyStartDate && e.PostingDate < endExclusive
                && (payable ? e.DebitAmount > 0 : e.CreditAmount > 0));
        // Openings are limited to this year, to non-stock-only rows, to the same side as payable
        // and to positive amounts.
        var openingQuery = year.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.FinancialYearId == scope.FinancialYearId
                && !o.IsStockOnly && o.IsDebit == payable && o.OpeningAmount > 0);

        // A single positive PartyId takes precedence, and the PartyIds list is used only when it
        // is absent.
        if (p.PartyId is > 0)
        {
            postingQuery = postingQuery.Where(e => e.PartyId == p.PartyId.Value);
            openingQuery = openingQuery.Where(o => o.PartyId == p.PartyId.Value);
        }
        else if (p.PartyIds.Count > 0)
        {
            postingQuery = postingQuery.Where(e => p.PartyIds.Contains(e.PartyId!.Value));
            openingQuery = openingQuery.Where(o => p.PartyIds.Contains(o.PartyId));
        }

        // Only the columns used later are projected into fresh LedgerPosting objects.
        var postings = await postingQuery
            .Select(e => new LedgerPosting
            {
                Id = e.Id, PartyId = e.PartyId, PostingDate = e.PostingDate,
                VoucherType = e.VoucherType, VoucherId = e.VoucherId,
                VoucherNo = e.VoucherNo, DebitAmount = e.DebitAmount,
                CreditAmount = e.CreditAmount
            })
            .ToListAsync(cancellationToken);
        // Filtered in memory because IsOpeningPosting is a C# method. Opening amounts come only
        // from the openings query, so opening-type postings are dropped here.
        postings = postings.Where(e => !IsOpeningPosting(e.VoucherType)).ToList();

        var openings = await openingQuery
            .Select(o => new { o.Id, o.PartyId, o.OpeningDate, o.OpeningAmount })
            .ToListAsync(cancellationToken);

        // Party ids come from both sources; when there are none, the method returns before any
        // master or allocation queries run.
        var ids = postings.Select(e => e.PartyId!.Value)
            .Concat(openings.Select(o => o.PartyId)).Distinct().ToArray();
        if (ids.Length == 0) return new();

        var partyQuery = master.Parties.AsNoTracking().Where(party => ids.Contains(party.Id));
        // Without an explicit party filter, parties must belong to a group reached from any group
        // with the root code. The ids that ResolveAsync returns for each root are merged into one
        // set, and parties with no group are excluded.
        if (p.PartyId is not > 0 && p.PartyIds.Count == 0)
        {
            var rootCode = payable ? "1000" : "2000";
            var rootGroupIds = await master.LedgerAccountGroups.AsNoTracking()
                .Where(g => g.Code == rootCode).Select(g => g.Id)
                .ToListAsync(cancellationToken);
            var groupIds = new HashSet<int>();
            foreach (var groupId in rootGroupIds)
                foreach (var id in await OutstandingAccountGroupScope.ResolveAsync(master, groupId, cancellationToken))
                    groupIds.Add(id);
            partyQuery = partyQuery.Where(party => party.LedgerAccountGroupId != null
                && groupIds.Contains(party.LedgerAccountGroupId.Value));
        }
        // Area, city and route filters always apply, and a party with a null value fails the
        // matching filter.
        if (p.AreaIds.Count > 0)
            partyQuery = partyQuery.Where(party => party.AreaId != null
                && p.AreaIds.Contains(party.AreaId.Value));
        if (p.CityIds.Count > 0)
            partyQuery = partyQuery.Where(party => party.CityId != null
                && p.CityIds.Contains(party.CityId.Value));
        if (p.RootIds.Count > 0)
            partyQuery = partyQuery.Where(party => party.RootId != null
                && p.RootIds.Contains(party.RootId.Value));
        // Only parties that pass every filter end up in this dictionary, and the loops below skip
        // any opening or posting whose party is not in it.
        var parties = await partyQuery.Select(party => new PartyInfo
        {
            Id = party.Id, Name = party.Name,
            City = party.City == null ? "" : party.City.Name,
            Area = party.Area == null ? "" : party.Area.Name,
            Route = party.Root == null ? "" : party.Root.Name,
            DisplayOrder = party.DisplayOrder, AreaOrder = party.AreaDisplayOrder,
            RouteOrder = party.RouteDisplayOrder, CityOrder = party.CityDisplayOrder
        }).ToDictionaryAsync(x => x.Id, cancellationToken);

        // Voucher ids are grouped by type with a case-insensitive match, and duplicates are
        // removed, since one voucher can produce several postings.
        var receiptIds = postings.Where(e => string.Equals(e.VoucherType, "Receipt", StringComparison.OrdinalIgnoreCase)).Select(e => e.VoucherId).Distinct().ToArray();
        var paymentIds = postings.Where(e => string.Equals(e.VoucherType, "Payment", StringComparison.OrdinalIgnoreCase)).Select(e => e.VoucherId).Distinct().ToArray();
        var noteIds = postings.Where(e => string.Equals(e.VoucherType, expected, StringComparison.OrdinalIgnoreCase)).Select(e => e.VoucherId).Distinct().ToArray();
        // Keys use upper-case type names so they match the key built from
        // VoucherType.ToUpperInvariant in the posting loop.
        var appliedCredits = new Dictionary<(int PartyId, string Type, int VoucherId), decimal>();

        if (receiptIds.Length > 0)
        {
            // The party comes from the voucher row, and allocation totals for a voucher missing
            // from this map are dropped.
            var map = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => receiptIds.Contains(v.Id))
                .Select(v => new { v.Id, v.PartyId })
                .ToDictionaryAsync(v => v.Id, v => v.PartyId, cancellationToken);
            var rows = await year.BillAllocations.AsNoTracking()
                .Where(a => a.ReceiptVoucherId != null && receiptIds.Contains(a.ReceiptVoucherId.Value))
                .GroupBy(a => a.ReceiptVoucherId!.Value)
                .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
                .ToListAsync(cancellationToken);
            foreach (var r in rows)
                if (map.TryGetValue(r.Id, out var party))
                    appliedCredits[(party, "RECEIPT", r.Id)] = r.Amount;
        }

        if (paymentIds.Length > 0)
        {
            var map = await year.PaymentVouchers.AsNoTracking()
                .Where(v => paymentIds.Contains(v.Id))
                .Select(v => new { v.Id, v.PartyId })
                .ToDictionaryAsync(v => v.Id, v => v.PartyId, cancellationToken);
            var rows = await year.BillAllocations.AsNoTracking()
                .Where(a => a.PaymentVoucherId != null && paymentIds.Contains(a.PaymentVoucherId.Value))
                .GroupBy(a => a.PaymentVoucherId!.Value)
                .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
                .ToListAsync(cancellationToken);
            foreach (var r in rows)
                if (map.TryGetValue(r.Id, out var party))
                    appliedCredits[(party, "PAYMENT", r.Id)] = r.Amount;
        }

        // For receivables, credit-note usage comes from sales invoice adjustments dated before the
        // end bound, with the party taken from the joined invoice.
        if (noteIds.Length > 0 && !payable)
        {
            var rows = await year.SalesInvoiceCreditAdjustments.AsNoTracking()
                .Where(a => noteIds.Contains(a.CreditNoteId)
                    && a.CreditNoteDate < endExclusive)
                .Join(year.SalesInvoices.AsNoTracking(), a => a.SalesInvoiceId,
                    i => i.Id, (a, i) => new { a.CreditNoteId, i.PartyId, a.AdjustedAmount })
                .GroupBy(x => new { x.PartyId, x.CreditNoteId })
                .Select(g => new { g.Key.PartyId, Id = g.Key.CreditNoteId, Amount = g.Sum(x => x.AdjustedAmount) })
                .ToListAsync(cancellationToken);
            foreach (var r in rows)
                appliedCredits[(r.PartyId, "CREDITNOTE", r.Id)] = r.Amount;
            // Adjustments against opening bills are added to the same key, so a note used both
            // ways sums both amounts.
            var openingRows = await year.OpeningBillNoteAdjustments.AsNoTracking()
                .Where(a => a.CreditNoteId != null
                    && noteIds.Contains(a.CreditNoteId.Value)
                    && a.NoteDate < endExclusive)
                .GroupBy(a => new { a.PartyId, Id = a.CreditNoteId!.Value })
                .Select(g => new { g.Key.PartyId, g.Key.Id,
                    Amount = g.Sum(a => a.AdjustedAmount) })
                .ToListAsync(cancellationToken);
            foreach (var r in openingRows)
            {
                var key = (r.PartyId, "CREDITNOTE", r.Id);
                appliedCredits[key] = appliedCredits.GetValueOrDefault(key)
                    + r.Amount;
            }
        }
        else if (noteIds.Length > 0)
        {
            // For payables, only purchase invoice debit adjustments dated before the end bound
            // count, and no opening-bill adjustments are read.
            var rows = await year.PurchaseInvoiceDebitAdjustments.AsNoTracking()
                .Where(a => noteIds.Contains(a.DebitNoteId)
                    && a.DebitNoteDate < endExclusive)
                .Join(year.PurchaseInvoices.AsNoTracking(), a => a.PurchaseInvoiceId,
                    i => i.Id, (a, i) => new { a.DebitNoteId, i.PartyId, a.AdjustedAmount })
                .GroupBy(x => new { x.PartyId, x.DebitNoteId })
                .Select(g => new { g.Key.PartyId, Id = g.Key.DebitNoteId, Amount = g.Sum(x => x.AdjustedAmount) })
                .ToListAsync(cancellationToken);
            foreach (var r in rows)
                appliedCredits[(r.PartyId, "DEBITNOTE", r.Id)] = r.Amount;
        }

        var rowsOut = new List<ReportDisplayRow>();
        var openingIds = openings.Select(o => o.Id).ToArray();
        // The bill query is skipped when there are no openings, and bills from other years are
        // excluded.
        var billsByOpening = openingIds.Length == 0 ? new List<OpeningBillInfo>() :
            await year.LedgerOpeningBills.AsNoTracking()
                .Where(b => openingIds.Contains(b.LedgerOpeningBalanceId)
                    && b.FinancialYearId == scope.FinancialYearId)
                .Select(b => new OpeningBillInfo
                {
                    OpeningId = b.LedgerOpeningBalanceId,
                    IsDebit = b.IsDebit,
                    Amount = b.BillAmount
                })
                .ToListAsync(cancellationToken);
        var billsDictionary = billsByOpening
            .GroupBy(b => b.OpeningId)
            .ToDictionary(g => g.Key, g => g.ToList());
        foreach (var o in openings)
            if (parties.TryGetValue(o.PartyId, out var party))
            {
                var billsForOpening = billsDictionary.GetValueOrDefault(o.Id)
                    ?? new List<OpeningBillInfo>();
                // Any opposite-side bill zeroes the opening. Otherwise same-side bills reduce it
                // by their absolute values: an opening of 500 with bills of 120 and -80 leaves
                // 300.
                var hasOppositeBills = billsForOpening.Any(b => b.IsDebit != payable);
                var sameSideBills = billsForOpening
                    .Where(b => b.IsDebit == payable)
                    .Sum(b => Math.Abs(b.Amount));
                // Rounds to two decimals with halves going away from zero, so 0.005 becomes 0.01
                // and still produces a row.
                var opening = Math.Round(UnrepresentedOpening(
                    o.OpeningAmount, sameSideBills, hasOppositeBills), 2,
                    MidpointRounding.AwayFromZero);
                if (opening > 0)
                    rowsOut.Add(Create(party, o.OpeningDate, "Opening",
                        "Opening advance", 0, opening, payable, p.ToDate));
            }
        // Ordering by Id makes the draw-down repeatable. With postings of 100 and 50 on one
        // voucher and 120 applied, the first keeps 0 and leaves 20 in the pool, so the second
        // keeps 30.
        foreach (var e in postings.OrderBy(e => e.Id))
        {
            var pid = e.PartyId!.Value;
            if (!parties.TryGetValue(pid, out var party)) continue;
            // Each posting uses its amount on the chosen side, which the query guaranteed is
            // positive.
            var posted = payable ? e.DebitAmount : e.CreditAmount;
            var key = (pid, e.VoucherType.ToUpperInvariant(), e.VoucherId);
            var applied = Math.Min(posted,
                appliedCredits.GetValueOrDefault(key));
            // The pool shrinks by what this posting used, so later postings on the same voucher
            // cannot reuse the same allocation.
            appliedCredits[key] = Math.Max(0m,
                appliedCredits.GetValueOrDefault(key) - applied);
            var remaining = Math.Round(Remaining(posted, applied), 2,
                MidpointRounding.AwayFromZero);
            if (remaining > 0)
                rowsOut.Add(Create(party, e.PostingDate, e.VoucherType, e.VoucherNo, e.VoucherId,
                    remaining, payable, p.ToDate));
        }
        // If the manager's active year no longer matches the year resolved at the start, the
        // collected rows are discarded with an error instead of being returned.
        if (_manager.ActiveFinancialYearId != scope.FinancialYearId)
            throw new InvalidOperationException(
                "Financial year changed while loading unsettled entries. Refresh the report.");
        return rowsOut;
    }

    /// <summary>
    /// Leading and trailing spaces and letter case are ignored when matching the three opening type
    /// names.
    /// </summary>
    private static bool IsOpeningPosting(string type)
    {
        var normalized = type.Trim().ToUpperInvariant();
        return normalized is "OPENING" or "OPENINGBALANCE" or "LEDGEROPENING";
    }

    /// <summary>
    /// Any opposite-side bill makes the whole opening count as zero; otherwise the result is the
    /// opening minus the same-side bills, floored at zero.
    /// </summary>
    public static decimal UnrepresentedOpening(
        decimal openingAmount, decimal sameSideBills, bool hasOppositeSideBills)
        => hasOppositeSideBills ? 0 : Remaining(openingAmount, sameSideBills);

    /// <summary>
    /// Party projection where a missing city, area or route becomes an empty string, so Create
    /// never receives null names.
    /// </summary>
    private sealed class PartyInfo
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string City { get; init; } = string.Empty;
        public string Area { get; init; } = string.Empty;
        public string Route { get; init; } = string.Empty;
        public int DisplayOrder { get; init; }
        public int AreaOrder { get; init; }
        public int RouteOrder { get; init; }
        public int CityOrder { get; init; }
    }

    /// <summary>
    /// Minimal opening bill projection, grouped by OpeningId to sum and side-check the bills of
    /// each opening.
    /// </summary>
    private sealed class OpeningBillInfo
    {
        public int OpeningId { get; init; }
        public bool IsDebit { get; init; }
        public decimal Amount { get; init; }
    }

    /// <summary>
    /// OutstandingAmount is stored negated. BillNo joins the side, type and number, and
    /// AgeingBucket holds the side name instead of an age band. Age is measured up to the unclamped
    /// ToDate.
    /// </summary>
    private static ReportDisplayRow Create(PartyInfo party, DateTime date, string type,
        string number, int id, decimal amount, bool payable, DateTime asOf)
    {
        return new ReportDisplayRow
        {
            RowKind = ReportRowKind.Data, IsUnsettledEntry = true,
            EntryType = type, DocumentNo = number, DocumentId = id,
            PartyId = party.Id, PartyName = party.Name, City = party.City,
            AreaName = party.Area, RouteName = party.Route,
            PartyDisplayOrder = party.DisplayOrder,
            AreaPartyOrder = party.AreaOrder, RoutePartyOrder = party.RouteOrder,
            CityPartyOrder = party.CityOrder, BillNo = $"{(payable ? "Debit" : "Credit")} · {type} {number}",
            BillDate = date, DocumentDate = date, OutstandingAmount = -amount,
            AgeDays = OutstandingBillDisplayHelper.GetAgeDays(date, asOf),
            AgeingBucket = payable ? "Debit" : "Credit"
        };
    }
}
