/*
 * Recomputes and stores each requested party's total debit, total credit and closing balance in
 * the master database, using the current financial year's data from the year database. It resolves
 * the financial-year scope, loads the parties and checks every id exists before any figures are
 * computed. It then nets the opening balances per party, loads posting totals for the year's date
 * range and writes all parties in one save.
 */
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System.Linq;
using System.Text.Json;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        public async Task RefreshPartyBalancesAsync(IEnumerable<int> partyIds)
        {
            ArgumentNullException.ThrowIfNull(partyIds);
            // Duplicate ids collapse here, so an empty or all-duplicate input of nothing returns
            // before any context is opened.
            var ids = partyIds.Distinct().ToArray();
            if (ids.Length == 0) { return; }

            // FY-aware — matches the per-party totals / ledger reports, which also exclude
            // stock-only soft-deleted transactions. Don't widen to yr.Transactions here, or the
            // stored ClosingBalance would show stock-only txns the ledger hides.
            var fy = Reporting.FinancialYearReportScope.Resolve(_databaseManager);
            using var yr = _databaseManager.GetUnfilteredYearContext();
            using var master = _databaseManager.GetMasterContext();

            // Fetch parties from Master DB
            var parties = await master.Parties
                .Where(p => ids.Contains(p.Id))
                .ToListAsync();

            var foundIds = parties.Select(p => p.Id).ToHashSet();
            // Throws on the first missing id before any party is modified, so nothing is saved on
            // failure.
            foreach (var id in ids)
            {
                if (!foundIds.Contains(id))
                    throw new InvalidOperationException($"Party with ID {id} not found.");
            }

            // Opening for THIS FY only (global — see ClientPeriodReportService). Netted per
            // party (debit = +, credit = −) so the sign survives.
            var openingNet = await yr.LedgerOpeningBalances.AsNoTracking()
                .Where(o => ids.Contains(o.PartyId)
                          && o.FinancialYearId == fy.FinancialYearId
                          && !o.IsStockOnly)
                .GroupBy(o => o.PartyId)
                .Select(g => new
                {
                    PartyId = g.Key,
                    Net = g.Sum(o => o.IsDebit ? o.OpeningAmount : -o.OpeningAmount)
                })
                .ToDictionaryAsync(o => o.PartyId, o => o.Net);

            var totals = await AccountingPostingTotals.LoadAsync(yr, fy.FyStartDate, fy.FyEndDate.AddDays(1), ids);

            // One timestamp is shared by every party updated in this call.
            var now = DateTime.Now;
            foreach (var party in parties)
            {
                // A party with no postings gets a null t, so both totals fall back to 0.
                totals.TryGetValue(party.Id, out var t);
                party.TotalDebit   = t?.TotalDebit  ?? 0m;
                party.TotalCredit  = t?.TotalCredit ?? 0m;
                // Example: openings of 500 debit and 200 credit net to 300; with 1000 debit and
                // 400 credit, the closing balance is 900. A party with no opening row counts 0.
                party.ClosingBalance = openingNet.GetValueOrDefault(party.Id)
                    + party.TotalDebit - party.TotalCredit;
                party.ModifiedDate = now;
            }
            await master.SaveChangesAsync();
        }

        /// <summary>
        /// A value-type holder for three separate decimal GST amounts.
        /// </summary>
        private struct GSTBreakdown
        {
            public decimal CGSTAmount;
            public decimal SGSTAmount;
            public decimal IGSTAmount;
        }
    }
}
