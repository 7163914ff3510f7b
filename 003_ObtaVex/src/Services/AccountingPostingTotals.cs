/*
 * Builds per-party gross debit and credit totals from one year's ledger postings in the window
 * from (inclusive) to toExclusive (exclusive), optionally limited to given parties. A grouped
 * database query produces the raw totals. A second query over the same filter then fetches single
 * Sales, Sale, Purchase, Receipt and Payment postings, and the code subtracts in memory those
 * whose voucher the stock-only series helper reports as non-accounting.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Per-party gross debit/credit totals from <see cref="LedgerPosting"/>, leaving out postings
/// that belong to stock-only voucher series.
/// </summary>
internal static class AccountingPostingTotals
{
    public static async Task<Dictionary<int, PartyPostingTotal>> LoadAsync(YearDbContext year, DateTime from,
        DateTime toExclusive, IReadOnlyCollection<int>? partyIds = null)
    {
        var q = year.LedgerPostings.AsNoTracking()
            .Where(lp => lp.PartyId != null && lp.PostingDate >= from && lp.PostingDate < toExclusive);
        // An empty party collection is treated like null, so every party with postings is included
        // rather than none.
        if (partyIds != null && partyIds.Count > 0)
            q = q.Where(lp => partyIds.Contains(lp.PartyId!.Value));
        var dbTotalsRows = await q.GroupBy(lp => lp.PartyId!.Value)
            .Select(g => new { PartyId = g.Key, TotalDebit = g.Sum(p => p.DebitAmount), TotalCredit = g.Sum(p => p.CreditAmount) })
            .ToListAsync();
        var dict = dbTotalsRows.ToDictionary(row => row.PartyId,
            row => new PartyPostingTotal { TotalDebit = row.TotalDebit, TotalCredit = row.TotalCredit });

        var excluded = StockOnlySeriesHelper.LoadNonAccountingVouchers(year);
        // With nothing excluded, the grouped totals are final and the second round trip is
        // skipped.
        if (excluded.IsEmpty) return dict;

        // Subtract the postings that fall inside excluded vouchers.
        var slice = await q
            .Where(lp => lp.VoucherType == "Sales" || lp.VoucherType == "Sale" ||
                         lp.VoucherType == "Purchase" || lp.VoucherType == "Receipt" || lp.VoucherType == "Payment")
            .Select(lp => new { PartyId = lp.PartyId!.Value, lp.VoucherType, lp.VoucherId, lp.DebitAmount, lp.CreditAmount })
            .ToListAsync();
        foreach (var s in slice)
        {
            // Only postings whose voucher type and id are in the excluded set reduce the totals;
            // for example a 1000 debit total with an excluded 200 debit posting becomes 800.
            if (!excluded.Contains(s.VoucherType, s.VoucherId)) continue;
            if (!dict.TryGetValue(s.PartyId, out var t)) continue;
            // The properties are init-only, so a new total replaces the dictionary entry instead
            // of being mutated.
            dict[s.PartyId] = new PartyPostingTotal
            {
                TotalDebit = t.TotalDebit - s.DebitAmount,
                TotalCredit = t.TotalCredit - s.CreditAmount
            };
        }
        return dict;
    }
}

internal sealed class PartyPostingTotal
{
    public decimal TotalDebit { get; init; }
    public decimal TotalCredit { get; init; }
}
