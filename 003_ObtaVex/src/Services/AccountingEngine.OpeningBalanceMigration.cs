/*
 * Carries open bill-to-bill items from one financial year's database into the next as opening bill
 * lines. Allocation totals from the old year are summed per party and bill number. For each
 * bill-to-bill party, three sources are read: the party's old opening bill lines, its sales
 * invoices and its purchase invoices. Each keeps only its unallocated remainder and is attached to
 * the party's normal or stock-only new opening balance. All lines are collected in memory, then
 * written to the new year's context after that balance's existing lines are removed.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class AccountingEngine : IAccountingEngine
{
    /// <summary>
    /// newOpeningBalances must already hold saved rows with non-zero Ids for lines to be created;
    /// only parties in billToBillPartyIds are processed.
    /// </summary>
    public async Task MigrateOpeningBalancesToNewFinancialYear(
    YearDbContext fromContext,
    YearDbContext toContext,
    int newFinancialYearId,
    List<LedgerOpeningBalance> newOpeningBalances,
    HashSet<int> billToBillPartyIds)
    {
        // Load all current BillAllocations keyed by (BillPartyId, BillNumber)
        var allocations = await fromContext.BillAllocations
            .ToListAsync();

        // Several allocations against one bill add up: 400 and 250 against bill 1000 of a party
        // give 650 here.
        var allocationsByBill = allocations
            .GroupBy(a => (a.BillPartyId, a.BillNumber))
            .ToDictionary(
                g => g.Key,
                g => g.Sum(a => a.AllocatedAmount));

        // ── Bill-to-bill: outstanding = bill amount − allocated ───────────────
        var billLines = new List<LedgerOpeningBill>();
        // The lookup is loaded once and supplies the sets of sales and purchase series ids that
        // count as stock-only.
        var lookup = StockOnlySeriesHelper.Load(fromContext);
        foreach (var partyId in billToBillPartyIds)
        {
            // FirstOrDefault takes the first match, so at most one normal and one stock-only
            // balance per party receive lines.
            var newOpeningBalance = newOpeningBalances
                .FirstOrDefault(ob => ob.PartyId == partyId && !ob.IsStockOnly);
            var stockOnlyOpeningBalance = newOpeningBalances
            .FirstOrDefault(ob => ob.PartyId == partyId && ob.IsStockOnly);

            // ── 1. Carry forward existing LedgerOpeningBills ──────────────────────
            var oldOpeningBalances = await fromContext.LedgerOpeningBalances
       .Where(ob => ob.PartyId == partyId)
       .ToListAsync();
            foreach (var oldOpeningBalance in oldOpeningBalances)
            {
                // An old stock-only balance feeds the new stock-only balance, and any other old
                // balance feeds the new normal one.
                var lineTarget = oldOpeningBalance.IsStockOnly ? stockOnlyOpeningBalance : newOpeningBalance;

                // Without a saved target row there is no Id to link to, so that old balance's
                // lines are skipped.
                if (lineTarget == null || lineTarget.Id == 0)
                    continue;

                var lines = await fromContext.LedgerOpeningBills
                    .Where(b => b.LedgerOpeningBalanceId == oldOpeningBalance.Id)
                    .ToListAsync();

                foreach (var line in lines)
                {
                    var key = (partyId, line.BillNumber);
                    // A bill with no allocations counts as zero allocated.
                    var alreadyAllocated = allocationsByBill.ContainsKey(key)
                        ? allocationsByBill[key]
                        : 0m;

                    // A 1000 bill with 650 allocated carries forward as a 350 line dated as the
                    // original.
                    var outstanding = line.BillAmount - alreadyAllocated;

                    // Fully settled or over-allocated bills, which give zero or negative values,
                    // are dropped rather than carried as negative lines.
                    if (outstanding <= 0)
                        continue;

                    billLines.Add(new LedgerOpeningBill
                    {
                        LedgerOpeningBalanceId = lineTarget.Id,
                        FinancialYearId = newFinancialYearId,
                        BillNumber = line.BillNumber,
                        BillDate = line.BillDate,
                        DueDate = line.DueDate,
                        BillAmount = outstanding,
                        IsDebit = line.IsDebit,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            // ── 2. Migrate unallocated postings as LedgerOpeningBills ─────────────
            // SalesInvoices → IsDebit=true
            var sales = await fromContext.SalesInvoices
                .Where(si => si.PartyId == partyId)
                .Select(si => new { si.InvoiceNo, si.InvoiceDate, si.NetTotal, si.DocumentSeriesId })
                .ToListAsync();

            foreach (var s in sales)
            {
                // Invoices with no series are always treated as normal, not stock-only.
                var isStockOnlySeries = s.DocumentSeriesId.HasValue
                    && lookup.StockOnlySalesSeriesIds.Contains(s.DocumentSeriesId.Value);

                var lineTarget = isStockOnlySeries
                    ? stockOnlyOpeningBalance
                    : newOpeningBalance;

                if (lineTarget == null || lineTarget.Id == 0)
                    continue;

                // Invoice numbers share the allocation key space with opening bill numbers, so
                // allocations recorded against either reduce the outstanding amount the same way.
                var key = (partyId, s.InvoiceNo);
                var alreadyAllocated = allocationsByBill.ContainsKey(key)
                    ? allocationsByBill[key]
                    : 0m;

                var outstanding = s.NetTotal - alreadyAllocated;

                if (outstanding <= 0)
                    continue;

                billLines.Add(new LedgerOpeningBill
                {
                    LedgerOpeningBalanceId = lineTarget.Id,
                    FinancialYearId = newFinancialYearId,
                    BillNumber = s.InvoiceNo,
                    BillDate = s.InvoiceDate,
                    BillAmount = outstanding,
                    IsDebit = true,
                    CreatedDate = DateTime.Now
                });
            }
            // PurchaseInvoices → IsDebit=false
            var purchases = await fromContext.PurchaseInvoices
                .Where(pi => pi.PartyId == partyId)
                .Select(pi => new { pi.InvoiceNo, pi.InvoiceDate, pi.NetTotal, pi.DocumentSeriesId })
                .ToListAsync();
            foreach (var p in purchases)
            {
                var isStockOnlySeries = p.DocumentSeriesId.HasValue
                    && lookup.StockOnlyPurchaseSeriesIds.Contains(p.DocumentSeriesId.Value);

                var lineTarget = isStockOnlySeries
                    ? stockOnlyOpeningBalance
                    : newOpeningBalance;

                if (lineTarget == null || lineTarget.Id == 0)
                    continue;

                // The purchase path repeats the sales logic but checks the purchase series set and
                // records credit lines.
                var key = (partyId, p.InvoiceNo);

                var alreadyAllocated = allocationsByBill.ContainsKey(key)
                    ? allocationsByBill[key]
                    : 0m;

                var outstanding = p.NetTotal - alreadyAllocated;

                if (outstanding <= 0)
                    continue;

                billLines.Add(new LedgerOpeningBill
                {
                    LedgerOpeningBalanceId = lineTarget.Id,
                    FinancialYearId = newFinancialYearId,
                    BillNumber = p.InvoiceNo,
                    BillDate = p.InvoiceDate,
                    BillAmount = outstanding,
                    IsDebit = false,
                    CreatedDate = DateTime.Now
                });
            }
        }

        // ── 3. Persist all LedgerOpeningBill lines ────────────────────────────

        // Clean up any existing LedgerOpeningBills for these balances on toContext
        var existingBillIds = newOpeningBalances.Where(ob => ob.Id > 0).Select(ob => ob.Id).ToList();
        // Only new balances with a real Id are cleared, so rerunning the migration replaces
        // earlier lines instead of duplicating them.
        var existingBills = await toContext.LedgerOpeningBills.Where(b => existingBillIds.Contains(b.LedgerOpeningBalanceId)).ToListAsync();

        if (existingBills.Any())
        {
            toContext.LedgerOpeningBills.RemoveRange(existingBills);
            // The removal is saved on its own, before any new lines are added.
            await toContext.SaveChangesAsync();
        }

        if (billLines.Any())
        {
            // All collected lines are inserted in a single save; if no party produced outstanding
            // items, nothing is written.
            toContext.LedgerOpeningBills.AddRange(billLines);
            await toContext.SaveChangesAsync();
        }
    }
}
