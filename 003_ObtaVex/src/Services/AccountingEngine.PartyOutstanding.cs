using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        public async Task<decimal> GetPartyOutstanding(int partyId)
        {
            // Resolve ONE fy scope per read; used for both the opening and posting filters.
            var fy = FinancialYearReportScope.Resolve(_databaseManager);

            // 'Get Balance' is derived data: an EXACT rollup of the same
            // ledger_postings population the ledger voucher prints, so the pop-up
            // balance reconciles with Report->Ledger. No fallback.

            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            using var masterCtx = _databaseManager.GetMasterContext();

            // Get the master party data to make sure it exists
            var party = await masterCtx.Parties.FindAsync(partyId);
            // An unknown id throws rather than returning 0, so a missing party is not shown as a
            // zero balance.
            if (party == null)
            {
                throw new InvalidOperationException($"Party with ID {partyId} not found.");
            }

            // Ledger Semantics Normalization:
            // Signed Opening = (IsDebit ? OpeningAmount : -OpeningAmount)
            // Debit (+)
            // Credit (-1 * OpeningAmount)
            decimal runningBalance;

            // 1. Opening row(s) for THIS financial year only (nothing from other years).
            //    Applying only the current FY's rows also means no FY's balance is
            //    ever counted twice.
            runningBalance = await yearCtx.LedgerOpeningBalances
                .AsNoTracking()
                .Where(o => o.PartyId == partyId
                    && o.FinancialYearId == fy.FinancialYearId
                    && !o.IsStockOnly) // stock-closing-as-opening row only feeds stock valuation
                .SumAsync(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount);

            // 2. Ledger immutable postings inside the FY date range.
            //    Balance = SUM(Debit) - SUM(Credit) (positive = Debit balance)
            decimal ledgerBalance = await yearCtx.LedgerPostings
                .AsNoTracking()
                .Where(lp => lp.PartyId == partyId
                          && lp.PostingDate >= fy.FyStartDate
                          && lp.PostingDate <= fy.FyEndDate)
                .SumAsync(lp => lp.DebitAmount - lp.CreditAmount);

            // SumAsync returns 0 when no rows match, so a party with no opening and no postings
            // gets 0.
            return runningBalance + ledgerBalance;
        }

        public async Task RefreshAllPartyBalancesAsync()
        {
            // Live calculation only applies to the active financial year.
            var fy = FinancialYearReportScope.Resolve(_databaseManager);

            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            using var masterCtx = _databaseManager.GetMasterContext();

            var openingByParty = await yearCtx.LedgerOpeningBalances
                .AsNoTracking()
                .Where(o => o.FinancialYearId == fy.FinancialYearId && !o.IsStockOnly)
                .GroupBy(o => o.PartyId)
                .Select(g => new { PartyId = g.Key, Net = g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount) })
                .ToDictionaryAsync(x => x.PartyId, x => x.Net);

            // Loads every party's debit and credit totals in one query. The end passed is the day
            // after FyEndDate, so posting totals here and in GetPartyOutstanding agree only if
            // LoadAsync treats that end as exclusive.
            var postingTotals = await AccountingPostingTotals.LoadAsync(yearCtx, fy.FyStartDate, fy.FyEndDate.AddDays(1));

            var parties = await masterCtx.Parties.ToListAsync();
            // All parties are stamped with one shared time for this refresh.
            var now = DateTime.Now;

            foreach (var p in parties)
            {
                // A party with no opening row this year starts from 0.
                var open = openingByParty.GetValueOrDefault(p.Id, 0m);

                if (postingTotals.TryGetValue(p.Id, out var posting))
                {
                    p.TotalDebit = posting.TotalDebit;
                    p.TotalCredit = posting.TotalCredit;
                }
                else
                {
                    // Parties with no postings this year are reset to zero, so totals from an
                    // earlier refresh do not remain.
                    p.TotalDebit = 0m;
                    p.TotalCredit = 0m;
                }

                // Same sign rule as GetPartyOutstanding, positive meaning a debit balance. For
                // example, a 500 debit opening plus 200 debit and 300 credit gives 400.
                p.ClosingBalance = open + p.TotalDebit - p.TotalCredit;
                p.ModifiedDate = now;
            }
            // Every party is tracked by masterCtx and saved in one call, so the whole refresh is
            // written together.
            await masterCtx.SaveChangesAsync();
        }
    }
}
