/*
 * Computes each party's opening balance for the next financial year and stores it in that year's
 * database, replacing any openings already there. It reads from three contexts: the closing year,
 * the new year and the master database. Ordinary balances combine the closing year's ledger
 * postings with its prior openings, with stock-only series kept out. Stock-only balances are
 * rebuilt separately from stock-only openings and from stock-only sales, purchase, receipt and
 * payment documents. Amounts are signed with debit as positive and credit as negative, then stored
 * as an absolute amount plus an IsDebit flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// The new year must already exist in the master database. The source and destination year
        /// contexts are both opened before that check, and nothing is written until all new rows
        /// have been built.
        /// </summary>
        public async Task CarryForwardBalances(
            int fromYearStart, int fromYearEnd,
            int toYearStart, int toYearEnd)
        {
            using var sourceContext = _databaseManager.GetYearContext(fromYearStart, fromYearEnd);
            using var destinationContext = _databaseManager.GetYearContext(toYearStart, toYearEnd);
            using var masterContext = _databaseManager.GetMasterContext();

            // Throws before any reading or writing, so a missing year leaves the destination
            // untouched.
            var newFinancialYear = await masterContext.FinancialYears
                .FirstOrDefaultAsync(fy => fy.StartYear == toYearStart && fy.EndYear == toYearEnd)
                ?? throw new InvalidOperationException($"Financial year {toYearStart}-{toYearEnd} not found in master database.");

            // Read every ledger row of the closing year. Stock-only series are excluded from the accounts here;
            // their signed totals are recovered below from the documents.
            var postings = await sourceContext.LedgerPostings
                .Where(lp => lp.PartyId != null)
                .ToListAsync();
            postings = StockOnlySeriesHelper.ExcludeFromAccounts(postings, sourceContext);

            // Sums debits and credits per party over the non-stock postings, so each party appears
            // once in closingBalances.
            var closingBalances = postings
                .GroupBy(lp => lp.PartyId!.Value)
                .Select(g => new
                {
                    PartyId = g.Key,
                    TotalDebit = g.Sum(lp => lp.DebitAmount),
                    TotalCredit = g.Sum(lp => lp.CreditAmount)
                })
                .ToList();

            // Loads every opening row in the source year database, both stock-only and ordinary,
            // because both loops below draw on it.
            var existingOpeningBalances = await sourceContext.LedgerOpeningBalances.ToListAsync();

            // Only active parties go into the lookup, so inactive or unknown parties fall back to
            // OnAccount below.
            var partyBalanceTypes = await masterContext.Parties
                .Where(p => p.IsActive)
                .Select(p => new { p.Id, p.BalanceType })
                .ToListAsync();

            var balanceTypeLookup = partyBalanceTypes.ToDictionary(p => p.Id, p => p.BalanceType);

            var newBalances = new List<LedgerOpeningBalance>();

            foreach (var pb in closingBalances)
            {
                // Positive means the party closed the year in debit.
                var rawBalance = pb.TotalDebit - pb.TotalCredit;

                // Only the first ordinary opening row for the party is used; stock-only rows are
                // handled in their own pass.
                var existingOb = existingOpeningBalances.FirstOrDefault(ob => ob.PartyId == pb.PartyId && !ob.IsStockOnly);

                decimal prevNetBalance = 0m;
                if (existingOb != null)
                {
                    // Example: a credit opening of 500 becomes -500; with postings of 1200 debit
                    // and 300 credit, rawBalance is 900 and newBalance is 400, stored as a debit
                    // of 400.
                    prevNetBalance = existingOb.IsDebit ? existingOb.OpeningAmount : -existingOb.OpeningAmount;
                }

                var newBalance = prevNetBalance + rawBalance;

                // A party whose balance nets to exactly zero gets no opening row in the new year.
                if (newBalance == 0) continue;

                var balanceType = balanceTypeLookup.ContainsKey(pb.PartyId)
                    ? balanceTypeLookup[pb.PartyId]
                    : BalanceType.OnAccount;

                newBalances.Add(new LedgerOpeningBalance
                {
                    PartyId = pb.PartyId,
                    FinancialYearId = newFinancialYear.Id,
                    OpeningAmount = Math.Abs(newBalance),
                    IsDebit = newBalance > 0,
                    BalanceType = balanceType,
                    CreatedDate = DateTime.Now
                });
            }

            // Parties in this set already had their prior opening folded into newBalance above.
            var postedPartyIds = closingBalances.Select(pb => pb.PartyId).ToHashSet();

            foreach (var ob in existingOpeningBalances)
            {
                if (ob.IsStockOnly) continue;

                // Skipping these avoids counting the same opening twice.
                if (postedPartyIds.Contains(ob.PartyId)) continue;

                // A party with no postings this year keeps its previous ordinary opening
                // unchanged.
                if (ob.OpeningAmount == 0) continue;

                var balanceType = balanceTypeLookup.ContainsKey(ob.PartyId)
                    ? balanceTypeLookup[ob.PartyId]
                    : BalanceType.OnAccount;

                newBalances.Add(new LedgerOpeningBalance
                {
                    PartyId = ob.PartyId,
                    FinancialYearId = newFinancialYear.Id,
                    OpeningAmount = ob.OpeningAmount,
                    IsDebit = ob.IsDebit,
                    BalanceType = balanceType,
                    CreatedDate = DateTime.Now
                });
            }

            var stockLookup = StockOnlySeriesHelper.Load(sourceContext);
            var stockNet = new Dictionary<int, decimal>();

            // Keeps a running signed total per party, starting a new entry at the first amount
            // seen.
            void Accumulate(int partyId, decimal signed)
            {
                stockNet[partyId] = stockNet.TryGetValue(partyId, out var cur) ? cur + signed : signed;
            }

            foreach (var ob in existingOpeningBalances)
            {
                if (!ob.IsStockOnly || ob.OpeningAmount == 0) continue;
                // Stock-only openings from the closing year form the starting point for the
                // stock-only totals.
                Accumulate(ob.PartyId, ob.IsDebit ? ob.OpeningAmount : -ob.OpeningAmount);
            }

            if (stockLookup.StockOnlySalesSeriesIds.Count > 0)
            {
                var stockSalesNet = await sourceContext.SalesInvoices.AsNoTracking()
                    .Where(s => s.DocumentSeriesId.HasValue
                        && stockLookup.StockOnlySalesSeriesIds.Contains(s.DocumentSeriesId.Value))
                    .Select(s => new { s.PartyId, s.NetTotal })
                    .ToListAsync();

                // Sales raise what the party owes, so they add as debit; purchases below add as
                // credit.
                foreach (var s in stockSalesNet) Accumulate(s.PartyId, s.NetTotal);
            }

            if (stockLookup.StockOnlyPurchaseSeriesIds.Count > 0)
            {
                var stockPurchaseNet = await sourceContext.PurchaseInvoices.AsNoTracking()
                    .Where(s => s.DocumentSeriesId.HasValue
                        && stockLookup.StockOnlyPurchaseSeriesIds.Contains(s.DocumentSeriesId.Value))
                    .Select(s => new { s.PartyId, s.NetTotal })
                    .ToListAsync();

                foreach (var p in stockPurchaseNet) Accumulate(p.PartyId, -p.NetTotal);
            }

            if (stockLookup.SettlementSeriesIds.Count > 0)
            {
                var stockReceiptNet = await sourceContext.ReceiptVouchers.AsNoTracking()
                    .Where(v => v.DocumentSeriesId.HasValue
                        && stockLookup.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value))
                    .Select(v => new { v.PartyId, v.NetAmount })
                    .ToListAsync();

                // Receipts reduce the party's debit, while payments below increase it, matching
                // the debit-positive sign used throughout.
                foreach (var r in stockReceiptNet) Accumulate(r.PartyId, -r.NetAmount);

                var stockPaymentNet = await sourceContext.PaymentVouchers.AsNoTracking()
                    .Where(v => v.DocumentSeriesId.HasValue
                        && stockLookup.SettlementSeriesIds.Contains(v.DocumentSeriesId.Value))
                    .Select(v => new { v.PartyId, v.NetAmount })
                    .ToListAsync();

                foreach (var p in stockPaymentNet) Accumulate(p.PartyId, p.NetAmount);
            }

            foreach (var pair in stockNet)
            {
                // Totals within 0.001 of zero are treated as settled and skipped, which absorbs
                // small rounding leftovers from summing document totals.
                if (Math.Abs(pair.Value) <= 0.001m) continue;

                var balanceType = balanceTypeLookup.ContainsKey(pair.Key)
                    ? balanceTypeLookup[pair.Key]
                    : BalanceType.OnAccount;

                // FirmId is taken from the party's first stock-only opening row if one exists,
                // otherwise it defaults to 1.
                var template = existingOpeningBalances.FirstOrDefault(o => o.PartyId == pair.Key && o.IsStockOnly);

                newBalances.Add(new LedgerOpeningBalance
                {
                    PartyId = pair.Key,
                    FinancialYearId = newFinancialYear.Id,
                    FirmId = template?.FirmId ?? 1,
                    OpeningDate = newFinancialYear.StartDate,
                    OpeningAmount = Math.Abs(pair.Value),
                    IsDebit = pair.Value > 0,
                    BalanceType = balanceType,
                    IsStockOnly = true,
                    CreatedDate = DateTime.Now
                });
            }

            // Reading the new year's openings first and removing them makes a repeated run replace
            // rows instead of duplicating them.
            var existingNewOpeningBalances = await destinationContext.LedgerOpeningBalances
                .Where(ob => ob.FinancialYearId == newFinancialYear.Id)
                .ToListAsync();

            if (existingNewOpeningBalances.Any())
            {
                destinationContext.LedgerOpeningBalances.RemoveRange(existingNewOpeningBalances);
                // The removal is saved before the new rows are added, so the two writes are
                // separate saves.
                await destinationContext.SaveChangesAsync();
            }

            destinationContext.LedgerOpeningBalances.AddRange(newBalances);
            // newBalances holds ordinary rows, carried-over rows and stock-only rows, and all of
            // them are inserted in one save.
            await destinationContext.SaveChangesAsync();

            // Carry unsettled bills forward for bill-to-bill parties so the new year's bill-wise statements
            // do not start each party as fully unsettled.
            var billToBillParties = newBalances
                .Where(ob => ob.BalanceType == BalanceType.BillToBill)
                .Select(ob => ob.PartyId)
                .ToHashSet();
            // Bill-wise migration runs only when at least one written opening belongs to a
            // bill-to-bill party. It receives both contexts and the saved rows, so it must run
            // after the insert above.
            if (billToBillParties.Any())
                await MigrateOpeningBalancesToNewFinancialYear(sourceContext, destinationContext,
                    newFinancialYear.Id, newBalances, billToBillParties);
        }
    }
}
