using ObtaVex.Converters;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Data;
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ObtaVex.Services
{
    public partial class AccountingEngine : IAccountingEngine
    {
        /// <summary>
        /// Carries forward closing balances from one financial year to the next.
        /// - Retrieves closing balances from the previous financial year
        /// - Creates opening balance entries in the new financial year
        /// </summary>
        public async Task CarryForwardBalances(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd)
        {
            var fromTag = $"{fromYearStart}-{fromYearEnd}";
            var toTag = $"{toYearStart}-{toYearEnd}";

            // All three contexts are disposed asynchronously at the end of the method.
            await using var fromContext = _databaseManager.GetYearContext(fromTag);
            await using var toContext = _databaseManager.GetYearContext(toTag);
            await using var masterContext = _databaseManager.GetMasterContext();

            // Find the new financial year record in master DB
            var newFinancialYear = await masterContext.FinancialYears
                .FirstOrDefaultAsync(fy => fy.StartYear == toYearStart && fy.EndYear == toYearEnd);

            if (newFinancialYear == null)
            {
                throw new InvalidOperationException($"Financial year {toTag} not found in master database.");
            }

            // Clear existing opening balances in the new year (for rebuilding capability)
            var existingOpening = await toContext.LedgerOpeningBalances.ToListAsync();
            if (existingOpening.Count > 0)
            {
                toContext.LedgerOpeningBalances.RemoveRange(existingOpening);
            }

            // Compute closing balances from the previous year — both system accounts
            // and parties flow through the same ledger rows, so a single query over
            // LedgerPostings covers everything. Party rows additionally come in via
            // the dedicated "BillToBill" detail list below.
            var closingBalancesList = await fromContext.LedgerPostings
                .Where(p => p.SystemLedgerAccountId != null || p.PartyId != null)
                .GroupBy(p => new { p.SystemLedgerAccountId, p.PartyId })
                .Select(g => new
                {
                    g.Key.SystemLedgerAccountId,
                    g.Key.PartyId,
                    DebitTotal = g.Sum(p => p.DebitAmount),
                    CreditTotal = g.Sum(p => p.CreditAmount)
                })
                .ToListAsync();

            // Closing balance is debit minus credit: debits 5,000 and credits 3,200 give a 1,800
            // debit opening, and the reverse gives an 1,800 credit. Totals within 0.01 of zero are
            // dropped.
            var closingBalances = closingBalancesList
                .Select(x => new
                {
                    SystemLedgerAccountId = x.SystemLedgerAccountId,
                    PartyId = x.PartyId,
                    ClosingBalance = x.DebitTotal - x.CreditTotal
                })
                .Where(x => Math.Abs(x.ClosingBalance) > 0.01m) // Only carry forward non-zero balances
                .ToList();

            var newOpeningBalances = new List<LedgerOpeningBalance>();

            // Get all party IDs with BillToBill balances for detailed tracking
            var billToBillPartyIds = fromContext.PartyBalances
                .AsEnumerable()
                .Where(pb => ParseBillWiseBalances(pb.BillWiseBalances)
                    .Any(b => string.Equals(b.BillReference?.Trim(), PartyBillReferences.OnAccount, StringComparison.OrdinalIgnoreCase)))
                .Select(pb => pb.PartyId)
                .Distinct()
                .ToHashSet();

            // Create opening balance records for each closing balance
            foreach (var balance in closingBalances)
            {
                var openingBalance = new LedgerOpeningBalance
                {
                    FinancialYearId = newFinancialYear.Id,
                    LedgerAccountId = balance.SystemLedgerAccountId.GetValueOrDefault(),
                    PartyId = balance.PartyId,
                    Debit = balance.ClosingBalance > 0 ? balance.ClosingBalance : 0,
                    Credit = balance.ClosingBalance < 0 ? Math.Abs(balance.ClosingBalance) : 0,
                    Remarks = "Carried forward from previous year closing"
                };

                newOpeningBalances.Add(openingBalance);
            }

            // Add detailed bill-to-bill opening balances
            await CarryForwardUnsettledBills(fromContext, toContext, newFinancialYear.Id, 
                billToBillPartyIds, newOpeningBalances);

            // Add all opening balances to the new year database
            if (newOpeningBalances.Count > 0)
            {
                toContext.LedgerOpeningBalances.AddRange(newOpeningBalances);
                await toContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Carry forward unsettled bills (bill-to-bill) from previous year to new year.
        /// Bill-to-Bill openings must have BillNo and BillDate.
        /// </summary>
        private async Task CarryForwardUnsettledBills(
            YearDbContext fromContext, YearDbContext toContext, int newFinancialYearId,
            HashSet<int> billToBillPartyIds, List<LedgerOpeningBalance> newOpeningBalances)
        {
            foreach (var partyId in billToBillPartyIds)
            {
                // Get all BillToBill postings for this party in previous year
                var billPostings = await fromContext.LedgerPostings
                    .Where(p => p.PartyId == partyId && p.BillNo != null &&
                                (p.BillType == LedgerBillType.New || p.BillType == LedgerBillType.Advance))
                    .OrderBy(p => p.BillDate)
                    .ToListAsync();

                // Group by bill number to find unsettled bills
                var billGroups = billPostings.GroupBy(p => p.BillNo).ToList();

                foreach (var billGroup in billGroups)
                {
                    var billNo = billGroup.Key;
                    // A bill with only Advance rows and no New row is skipped entirely.
                    var newPostings = billGroup.Where(p => p.BillType == LedgerBillType.New).ToList();

                    // Find new bill postings for this bill number (there could be multiple)
                    if (!newPostings.Any())
                        continue;

                    // Since badla/split can create multiple "New" postings for the same BillNo,
                    // we need to handle each one. For carry-forward, we use the first one.
                    var newPosting = newPostings.First();

                    // Calculate total outstanding for this bill
                    var totalDebit = billGroup.Sum(p => p.DebitAmount);
                    var totalCredit = billGroup.Sum(p => p.CreditAmount);
                    // Outstanding counts every New and Advance row under the bill number. Example:
                    // a New debit of 10,000 and an Advance credit of 4,000 carry 6,000 as a debit.
                    var outstanding = totalDebit - totalCredit;

                    // If there's still outstanding, carry it forward
                    if (Math.Abs(outstanding) > 0.01m)
                    {
                        var billOpeningBalance = new LedgerOpeningBalance
                        {
                            FinancialYearId = newFinancialYearId,
                            LedgerAccountId = newPosting.LedgerAccountId,
                            PartyId = partyId,
                            BillNo = newPosting.BillNo,
                            BillDate = newPosting.BillDate,
                            DueDate = newPosting.DueDate,
                            Debit = outstanding > 0 ? outstanding : 0,
                            Credit = outstanding < 0 ? Math.Abs(outstanding) : 0,
                            // Preserve the grouping: a single multi-line voucher's "Advance" line
                            // should carry forward as one grouped bill row. Single-line vouchers
                            // (every Sales/Purchase/CreditNote/DebitNote) leave this property
                            // null, so existing callers see the same row shape as before.
                            BillGroupKey = newPosting.BillGroupKey,
                            Remarks = "Bill carried forward from previous year (unsettled)"
                        };

                        newOpeningBalances.Add(billOpeningBalance);
                    }
                }
            }
        }

        public async Task<decimal> GetPartyOutstanding(int partyId)
        {
            await using var yearContext = _databaseManager.GetActiveYearContext();
            
            var balanceRow = await yearContext.PartyBalances
                .FirstOrDefaultAsync(pb => pb.PartyId == partyId);

            if (balanceRow == null)
            {
                return 0;
            }

            // Calculate net amount from the bucket columns
            return (balanceRow.Debit + balanceRow.WeOweThem) - (balanceRow.Credit + balanceRow.TheyOweUs);
        }
    }
}
