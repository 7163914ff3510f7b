/*
 * Computes each party's ledger net, debit minus credit, for the financial year resolved from the
 * manager. The net is that year's non-stock opening balances plus postings from the year start
 * through the as-of day. The as-of day is capped at the year end. The batch and single-party
 * methods follow the same order: resolve the year scope, open an unfiltered year context, sum
 * openings, sum postings, then confirm the active year is unchanged before returning.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Reports party balances as single-sided ledger nets (debit minus credit), independent of
/// <see cref="Party.OpeningBalanceAmount"/> / <see cref="Party.OpeningBalanceIsDebit"/>.
/// </summary>
public static class PartyAccountReconciliationService
{
    /// <summary>
    /// Returns one entry per distinct id, so a party with no rows still appears with zero.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> GetLedgerNetsAsync(
        IDatabaseManager manager,
        IEnumerable<int> partyIds,
        DateTime asOfDate,
        CancellationToken cancellationToken = default)
    {
        // Distinct stops ToDictionary from throwing when the caller passes an id twice.
        int[] ids = [.. partyIds.Distinct()];
        Dictionary<int, decimal> nets = ids.ToDictionary(id => id, _ => 0m);
        if (ids.Length == 0)
            return nets;

        FinancialYearReportScope fy = FinancialYearReportScope.Resolve(manager);
        // Adding one day to the capped date gives an exclusive bound, so postings at any time on
        // the last included day are counted.
        DateTime endExclusive = (asOfDate.Date > fy.FyEndDate ? fy.FyEndDate : asOfDate.Date).AddDays(1);

        using YearDbContext context = manager.GetUnfilteredYearContext();

        // Debit openings add and credit openings subtract; stock-only rows are excluded.
        var opening = await context.LedgerOpeningBalances.AsNoTracking()
            .Where(o => ids.Contains(o.PartyId)
                   && o.FinancialYearId == fy.FinancialYearId
                   && !o.IsStockOnly)
            .GroupBy(o => o.PartyId)
            .Select(g => new
            {
                PartyId = g.Key,
                Net = g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount)
            })
            .ToListAsync(cancellationToken);

        foreach (var row in opening)
            nets[row.PartyId] += row.Net;

        // Postings are limited by the year's date window rather than by a year id.
        var postings = await context.LedgerPostings.AsNoTracking()
            .Where(p => p.PartyId.HasValue
                   && ids.Contains(p.PartyId.Value)
                   && p.PostingDate >= fy.FyStartDate
                   && p.PostingDate < endExclusive)
            .GroupBy(p => p.PartyId!.Value)
            .Select(g => new
            {
                PartyId = g.Key,
                Net = g.Sum(p => p.DebitAmount - p.CreditAmount)
            })
            .ToListAsync(cancellationToken);

        foreach (var row in postings)
            nets[row.PartyId] += row.Net;

        // If the active year changed mid-query, the sums could mix scopes, so this throws instead
        // of returning them.
        if (manager.ActiveFinancialYearId != fy.FinancialYearId)
            throw new InvalidOperationException("Financial year changed during account reconciliation; refresh the report.");

        return nets;
    }

    public static async Task<decimal> GetLedgerNetAsync(
        IDatabaseManager manager,
        int partyId,
        DateTime asOfDate,
        CancellationToken cancellationToken = default)
    {
        FinancialYearReportScope fy = FinancialYearReportScope.Resolve(manager);
        DateTime endExclusive = (asOfDate.Date > fy.FyEndDate ? fy.FyEndDate : asOfDate.Date).AddDays(1);

        using YearDbContext context = manager.GetUnfilteredYearContext();

        // Casting to a nullable decimal lets the sum of no rows come back as null, which then
        // counts as zero.
        decimal? openingNet = await context.LedgerOpeningBalances.AsNoTracking()
            .Where(o => o.PartyId == partyId
                   && o.FinancialYearId == fy.FinancialYearId
                   && !o.IsStockOnly)
            .SumAsync(o => (decimal?)(o.IsDebit ? o.OpeningAmount : -o.OpeningAmount), cancellationToken);

        decimal postedNet = await context.LedgerPostings.AsNoTracking()
            .Where(p => p.PartyId == partyId
                   && p.PostingDate >= fy.FyStartDate
                   && p.PostingDate < endExclusive)
            .SumAsync(p => (decimal?)(p.DebitAmount - p.CreditAmount), cancellationToken) ?? 0m;

        if (manager.ActiveFinancialYearId != fy.FinancialYearId)
            throw new InvalidOperationException("Financial year changed during account reconciliation; refresh the report.");

        return (openingNet ?? 0m) + postedNet;
    }
}
