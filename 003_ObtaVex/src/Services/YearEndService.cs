using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Performs year-end closing: creates a new financial year database,
/// carries forward closing stock, ledger balances and open bills.
/// </summary>
public class YearEndService : IYearEndService
{
    private readonly IDatabaseManager _databaseManager;
    private readonly IAccountingEngine _accountingEngine;

    /// <summary>Minimum disk space required for year-end operations (50 MB).</summary>
    private const long MinimumDiskSpaceBytes = 50L * 1024 * 1024;

    public YearEndService(IDatabaseManager databaseManager, IAccountingEngine accountingEngine)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
        _accountingEngine = accountingEngine ?? throw new ArgumentNullException(nameof(accountingEngine));
    }

    /// <summary>
    /// Performs the complete year-end closing process.
    /// Opens a new financial year database, seeds it with carried-forward balance data,
    /// and marks the old year as read-only. The document series are one table for all years,
    /// so they and their counters stand for the new year as they are.
    /// </summary>
    public async Task<YearEndResult> PerformYearEnd(int closingYearStart, int closingYearEnd)
    {
        var result = new YearEndResult();
        // Id of the next year's master row while this run has registered it but not yet closed
        // the old year; a failure in between removes the row, so the close can be run again.
        var registeredYearId = 0;

        try
        {
            // ── Phase 1: Pre-checks ──
            var preCheckWarnings = await RunPreChecks(closingYearStart, closingYearEnd);
            result.Warnings.AddRange(preCheckWarnings);

            // The new year starts in the calendar year the closing year ends, e.g. closing
            // 2024-2025 opens 2025-2026, running 1 April 2025 to 31 March 2026.
            var newYearStart = closingYearEnd;
            var newYearEnd = closingYearEnd + 1;

            // ── Phase 2: Create new year database ──
            using var masterContext = _databaseManager.GetMasterContext();
            var newFY = new FinancialYear
            {
                Name = $"{newYearStart}-{newYearEnd}",
                StartDate = new DateTime(newYearStart, 4, 1),
                EndDate = new DateTime(newYearEnd, 3, 31),
                IsActive = true,
                DatabaseFileName = $"fy_{newYearStart}_{newYearEnd % 100:D2}",
                StartYear = newYearStart,
                EndYear = newYearEnd
            };
            masterContext.FinancialYears.Add(newFY);
            // The new year is registered in the master database before its database exists, and
            // CarryForwardStock and CarryForwardOpenBills look it up by start and end year, so
            // this save must come first.
            await masterContext.SaveChangesAsync();
            registeredYearId = newFY.Id;

            await _databaseManager.CreateYearDatabase(newYearStart, newYearEnd);

            // ── Phase 3: Carry forward stock ──
            await CarryForwardStock(closingYearStart, closingYearEnd, newYearStart, newYearEnd);

            // ── Phase 4: Carry forward ledger balances ──
            await CarryForwardLedgerBalances(closingYearStart, closingYearEnd, newYearStart, newYearEnd);

            // ── Phase 5: Carry forward open bills ──
            await CarryForwardOpenBills(closingYearStart, closingYearEnd, newYearStart, newYearEnd);

            // ── Phase 7: Mark old year as read-only ──
            var oldFY = await masterContext.FinancialYears
                .FirstOrDefaultAsync(fy => fy.StartYear == closingYearStart && fy.EndYear == closingYearEnd);
            // The old year is locked only after every carry-forward step has succeeded; an
            // exception in any earlier phase leaves it open.
            if (oldFY != null)
            {
                oldFY.ClosedDate = DateTime.Now;
                oldFY.IsReadOnly = true;
                oldFY.IsActive = false;
                await masterContext.SaveChangesAsync();
            }
            registeredYearId = 0;

            // ── Collect result ──
            using var newYearContext = _databaseManager.GetYearContext(newYearStart, newYearEnd);
            result.StockBatchesCarriedForward = await newYearContext.StockBatches.CountAsync();
            result.LedgerBalancesCarriedForward = await newYearContext.LedgerOpeningBalances.CountAsync();
            result.OpenBillsCarriedForward = await newYearContext.LedgerOpeningBills.CountAsync();

            result.Success = true;
            result.NewYearDatabase = newFY.DatabaseFileName;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            if (registeredYearId > 0)
            {
                using var cleanupContext = _databaseManager.GetMasterContext();
                await cleanupContext.FinancialYears.Where(fy => fy.Id == registeredYearId).ExecuteDeleteAsync();
            }
        }

        return result;
    }

    /// <summary>
    /// Copies StockBatch records from the old year to the new year,
    /// using ClosingQty as the new OpeningQty. Received and despatched quantities reset to zero.
    /// Also writes ProductOpeningStock + ProductOpeningBatch rows for the new year
    /// so that the opening stock is available from those tables.
    /// </summary>
    public async Task CarryForwardStock(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd)
    {
        using var fromContext = _databaseManager.GetYearContext(fromYearStart, fromYearEnd);
        using var toContext = _databaseManager.GetYearContext(toYearStart, toYearEnd);
        using var masterContext = _databaseManager.GetMasterContext();
        var newFinancialYear = await masterContext.FinancialYears
            .FirstOrDefaultAsync(fy => fy.StartYear == toYearStart && fy.EndYear == toYearEnd)
            ?? throw new InvalidOperationException($"Financial year {toYearStart}-{toYearEnd} not found in master database.");

        // Copy StockBatch rows (used by batch-level queries)
        var oldBatches = await fromContext.StockBatches
            .Where(b => b.ClosingQty != 0 || b.ClosingFreeQty != 0)
            .ToListAsync();

        // With nothing to carry forward, the new year's existing batches and opening-stock rows
        // are left untouched.
        if (!oldBatches.Any())
            return;

        // Every batch already in the new year is removed, not only carried-forward ones, so a
        // re-run replaces rather than duplicates.
        var existingBatches = await toContext.StockBatches.ToListAsync();
        if (existingBatches.Any())
        {
            toContext.StockBatches.RemoveRange(existingBatches);
            await toContext.SaveChangesAsync();
        }

        var newBatches = new List<StockBatch>();
        foreach (var old in oldBatches)
        {
            var newBatch = new StockBatch
            {
                ProductId = old.ProductId,
                BatchNo = old.BatchNo,
                ExpiryDate = old.ExpiryDate,
                MRP = old.MRP,
                SaleRate = old.SaleRate,
                SaleRate2 = old.SaleRate2,
                SaleRate3 = old.SaleRate3,
                SaleRate4 = old.SaleRate4,
                PurchaseRate = old.PurchaseRate,
                EPR = old.EPR,
                NPR = old.NPR,
                OpeningQty = old.ClosingQty,
                ReceivedQty = 0,
                DespatchedQty = 0,
                ClosingQty = old.ClosingQty,
                OpeningFreeQty = old.ClosingFreeQty,
                ReceivedFreeQty = 0,
                DespatchedFreeQty = 0,
                ClosingFreeQty = old.ClosingFreeQty,
                StockType = old.StockType,
                CreatedDate = DateTime.Now
            };
            newBatches.Add(newBatch);
        }

        toContext.StockBatches.AddRange(newBatches);
        await toContext.SaveChangesAsync();

        // Write ProductOpeningStock + ProductOpeningBatch for the new year from the carried-forward batches.
        // Idempotent: if ProductOpeningStock rows for this FY already exist, delete and rebuild.
        var batchesByProduct = newBatches.GroupBy(b => b.ProductId);

        var oldOpeningStocks = await toContext.ProductOpeningStocks
            .Where(pos => pos.FinancialYearId == newFinancialYear.Id)
            .ToListAsync();
        if (oldOpeningStocks.Any())
        {
            toContext.ProductOpeningStocks.RemoveRange(oldOpeningStocks);
            await toContext.SaveChangesAsync();
        }

        foreach (var group in batchesByProduct)
        {
            var posRow = new ProductOpeningStock
            {
                ProductId = group.Key,
                FinancialYearId = newFinancialYear.Id,
                // Sum of opening batch quantities for this product in the new FY
                TotalPrimaryQty = group.Sum(b => b.OpeningQty),
                TotalSecondaryQty = 0,
                CreatedDate = DateTime.Now
            };
            toContext.ProductOpeningStocks.Add(posRow);
            // Saved per product because ProductOpeningBatch needs the database-generated
            // ProductOpeningStock Id; this costs one round trip per product.
            await toContext.SaveChangesAsync(); // need the generated PK before adding batch rows

            foreach (var newBatch in group)
            {
                var batchRow = new ProductOpeningBatch
                {
                    ProductOpeningStockId = posRow.Id,
                    FinancialYearId = newFinancialYear.Id,
                    BatchNo = newBatch.BatchNo,
                    ExpiryDate = newBatch.ExpiryDate,
                    MRP = newBatch.MRP,
                    PurchaseRate = newBatch.PurchaseRate,
                    EffectivePurchaseRate = newBatch.EPR,
                    NetPurchaseRate = newBatch.NPR,
                    SaleRate1 = newBatch.SaleRate,
                    SaleRate2 = newBatch.SaleRate2,
                    SaleRate3 = newBatch.SaleRate3,
                    SaleRate4 = newBatch.SaleRate4,
                    // PrimaryQty = paid units, SecondaryQty = free units
                    PrimaryQty = newBatch.OpeningQty - newBatch.OpeningFreeQty,
                    SecondaryQty = newBatch.OpeningFreeQty,
                    CreatedDate = DateTime.Now
                };
                toContext.ProductOpeningBatches.Add(batchRow);
            }
        }
        await toContext.SaveChangesAsync();
    }

    /// <summary>
    /// Carries forward ledger balances from the old year to the new year
    /// using the AccountingEngine.
    /// </summary>
    public async Task CarryForwardLedgerBalances(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd)
    {
        await _accountingEngine.CarryForwardBalances(fromYearStart, fromYearEnd, toYearStart, toYearEnd);
    }

    /// <summary>
    /// Carries forward unpaid bills (for BillToBill accounts) from the old year's opening bills
    /// and invoices into the new year's LedgerOpeningBill table.
    /// </summary>
    public async Task CarryForwardOpenBills(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd)
    {
        using var fromContext = _databaseManager.GetYearContext(fromYearStart, fromYearEnd);
        using var toContext = _databaseManager.GetYearContext(toYearStart, toYearEnd);
        using var masterContext = _databaseManager.GetMasterContext();

        var newFinancialYear = await masterContext.FinancialYears
            .FirstOrDefaultAsync(fy => fy.StartYear == toYearStart && fy.EndYear == toYearEnd)
            ?? throw new InvalidOperationException($"Financial year {toYearStart}-{toYearEnd} not found in master database.");

        // Find all Bill-to-Bill parties
        var billToBillPartyIds = await masterContext.Parties
            .Where(p => p.IsActive && p.BalanceType == BalanceType.BillToBill)
            .Select(p => p.Id)
            .ToListAsync();

        if (!billToBillPartyIds.Any())
            return;

        // Fetch allocated amounts from the old year's BillAllocation table.
        var allocations = await fromContext.BillAllocations
            .ToListAsync();

        // Allocations for the same party and bill number are summed so that part-payments across
        // several vouchers are subtracted together.
        var allocationLookup = allocations
            .GroupBy(a => new { a.BillPartyId, a.BillNumber })
            .ToDictionary(g => new { g.Key.BillPartyId, g.Key.BillNumber },
                          g => g.Sum(a => a.AllocatedAmount));

        // Collect Stock-Only bill series ids from the old year; they decide which
        // migrated invoice bills are tagged as stock-only.
        var stockOnlyLookup = StockOnlySeriesHelper.Load(fromContext);

        var openBills = new List<(LedgerOpeningBill bill, int partyId, bool isStockOnly)>();

        // 1. Carry forward the old year's opening bills, less what has been allocated against them.
        var broughtForwardBills = await fromContext.LedgerOpeningBills
            .ToListAsync();

        var oldBalances = await fromContext.LedgerOpeningBalances
            .Where(ob => billToBillPartyIds.Contains(ob.PartyId))
            .ToListAsync();

        foreach (var oldBill in broughtForwardBills)
        {
            var oldBalance = oldBalances
                .FirstOrDefault(ob => ob.Id == oldBill.LedgerOpeningBalanceId);

            // Opening bills whose balance row is missing or belongs to a party that is not an
            // active bill-to-bill party are dropped.
            if (oldBalance == null || !billToBillPartyIds.Contains(oldBalance.PartyId)) continue;

            // Look up allocated amount
            var key = new { BillPartyId = oldBalance.PartyId, BillNumber = oldBill.BillNumber };
            var allocatedAmount = allocationLookup.ContainsKey(key)
                ? allocationLookup[key]
                : 0m;

            // Unallocated balance of the brought-forward bill, e.g. a 10,000 bill with 6,000
            // allocated carries 4,000; zero or negative means settled or over-allocated, and
            // nothing is carried.
            var remainingAmount = oldBill.BillAmount - allocatedAmount;
            if (remainingAmount <= 0) continue; // fully settled

            openBills.Add((new LedgerOpeningBill
            {
                FinancialYearId = newFinancialYear.Id,
                BillNumber = oldBill.BillNumber,
                BillDate = oldBill.BillDate,
                DueDate = oldBill.DueDate,
                BillAmount = remainingAmount,
                IsDebit = oldBill.IsDebit,
                CreatedDate = DateTime.Now
            }, oldBalance.PartyId, oldBalance.IsStockOnly));
        }

        // 2. Scan transaction invoices that are NOT yet settled for bill-to-bill parties
        //    The BillAllocation data reflects what's been settled, so subtract it.
        //    Note: these may also be stock-only. They are still migrated as
        //    brought-forward bills, flagged as stock-only when their series is
        //    a Stock-Only series.

        // Sales invoices not yet settled
        var sales = await fromContext.SalesInvoices
            .Where(si => billToBillPartyIds.Contains(si.PartyId))
            .Select(si => new { si.PartyId, BillNumber = si.InvoiceNo, si.InvoiceDate, Amount = si.NetTotal, si.DocumentSeriesId })
            .ToListAsync();

        // Each invoice is charged against allocations keyed by party and invoice number, so an
        // invoice number repeated for the same party shares one allocation total.
        foreach (var s in sales)
        {
            var key = new { BillPartyId = s.PartyId, BillNumber = s.BillNumber };
            var allocatedAmount = allocationLookup.ContainsKey(key) ? allocationLookup[key] : 0m;
            var remainingAmount = s.Amount - allocatedAmount;
            if (remainingAmount > 0)
            {
                openBills.Add((new LedgerOpeningBill
                {
                    FinancialYearId = newFinancialYear.Id,
                    BillNumber = s.BillNumber,
                    BillDate = s.InvoiceDate,
                    DueDate = null,
                    BillAmount = remainingAmount,
                    IsDebit = true,
                    CreatedDate = DateTime.Now
                }, s.PartyId, s.DocumentSeriesId != null && stockOnlyLookup.StockOnlySalesSeriesIds.Contains(s.DocumentSeriesId.Value)));
            }
        }

        // Purchase invoices not yet settled
        var purchases = await fromContext.PurchaseInvoices
            .Where(pi => billToBillPartyIds.Contains(pi.PartyId))
            .Select(pi => new { pi.PartyId, BillNumber = pi.InvoiceNo, pi.InvoiceDate, Amount = pi.NetTotal, pi.DocumentSeriesId })
            .ToListAsync();

        foreach (var p in purchases)
        {
            var key = new { BillPartyId = p.PartyId, BillNumber = p.BillNumber };
            var allocatedAmount = allocationLookup.ContainsKey(key) ? allocationLookup[key] : 0m;
            var remainingAmount = p.Amount - allocatedAmount;
            if (remainingAmount > 0)
            {
                openBills.Add((new LedgerOpeningBill
                {
                    FinancialYearId = newFinancialYear.Id,
                    BillNumber = p.BillNumber,
                    BillDate = p.InvoiceDate,
                    DueDate = null,
                    BillAmount = remainingAmount,
                    IsDebit = false,
                    CreatedDate = DateTime.Now
                }, p.PartyId, p.DocumentSeriesId != null && stockOnlyLookup.StockOnlyPurchaseSeriesIds.Contains(p.DocumentSeriesId.Value)));
            }
        }

        // With no open bills, the new year's existing opening bills are not cleared.
        if (!openBills.Any()) return;

        // Delete any pre-existing LedgerOpeningBill rows for the new year
        // so that re-runs start from a clean state. Mirrors
        // CarryForwardStock's idempotency pattern.
        var existingOpeningBills = await toContext.LedgerOpeningBills
            .Where(ob => ob.FinancialYearId == newFinancialYear.Id)
            .ToListAsync();
        if (existingOpeningBills.Any())
        {
            toContext.LedgerOpeningBills.RemoveRange(existingOpeningBills);
            await toContext.SaveChangesAsync();
        }

        // Save the opening balance rows first, then the bills
        var existingOpeningBalances = await toContext.LedgerOpeningBalances
            .Where(ob => ob.FinancialYearId == newFinancialYear.Id)
            .ToListAsync();

        var openingBalancesByParty = existingOpeningBalances
            .GroupBy(ob => new { ob.PartyId, ob.IsStockOnly })
            .ToDictionary(g => g.Key, g => g.First());

        // ── Stock-Only phantom row seeding ──
        // When a bill-to-bill party has open Stock-Only bills but no Stock-Only
        // LedgerOpeningBalance row, seed one here with the outstanding amount
        // as opening, so that those bills have an opening balance to attach to.
        //
        // Amounts here are run through Math.Abs and the resulting sign
        // reconstructed via IsDebit, preserving the visible outstanding.
        var stockOnlyPartiesInBills = openBills
            .Where(row => row.isStockOnly && !openingBalancesByParty.ContainsKey(new { PartyId = row.partyId, IsStockOnly = true }))
            .Select(row => row.partyId)
            .Distinct()
            .ToList();

        foreach (var partyId in stockOnlyPartiesInBills)
        {
            // Net signed outstanding = sum of (IsDebit ? +Amount : -Amount)
            var signedSum = openBills
                .Where(row => row.isStockOnly && row.partyId == partyId)
                .Select(row => row.bill)
                .ToList()
                .Sum(b => b.IsDebit ? b.BillAmount : -b.BillAmount);

            // A party whose stock-only debits and credits net to within 0.001 gets no phantom row,
            // so its stock-only bills find no opening balance below and are dropped.
            if (Math.Abs(signedSum) <= 0.001m) continue;

            var phantom = new LedgerOpeningBalance
            {
                PartyId = partyId,
                FinancialYearId = newFinancialYear.Id,
                FirmId = 1,
                OpeningDate = newFinancialYear.StartDate,
                OpeningAmount = Math.Abs(signedSum),
                IsDebit = signedSum > 0,
                BalanceType = BalanceType.BillToBill,
                IsStockOnly = true,
                CreatedDate = DateTime.Now
            };
            toContext.LedgerOpeningBalances.Add(phantom);
            // Saved per party to obtain the generated Id that the bills below link to.
            await toContext.SaveChangesAsync();

            // Update the lookup so the bill-matching loop below resolves the
            // newly-created row.
            openingBalancesByParty[new { PartyId = partyId, IsStockOnly = true }] = phantom;
        }

        foreach (var (bill, partyId, isStockOnly) in openBills)
        {
            // Bills whose party and stock-only flag match no opening-balance row in the new year
            // are skipped without error, so the ledger balances must already be carried forward
            // before this runs.
            if (openingBalancesByParty.TryGetValue(new { PartyId = partyId, IsStockOnly = isStockOnly }, out var obForBill))
            {
                bill.LedgerOpeningBalanceId = obForBill.Id;
                toContext.LedgerOpeningBills.Add(bill);
            }
        }

        await toContext.SaveChangesAsync();
    }

    /// <summary>
    /// Runs pre-close checks: unbalanced entries, the closing year's status,
    /// and whether the next year already exists.
    /// </summary>
    public async Task<List<string>> RunPreChecks(int closingYearStart, int closingYearEnd)
    {
        var warnings = new List<string>();
        using var fromContext = _databaseManager.GetYearContext(closingYearStart, closingYearEnd);

        // Check for unbalanced ledger entries
        var totalDebits = await fromContext.LedgerPostings.SumAsync(lp => lp.DebitAmount);
        var totalCredits = await fromContext.LedgerPostings.SumAsync(lp => lp.CreditAmount);
        // An imbalance above 0.01 is only a warning and does not stop the close.
        if (Math.Abs(totalDebits - totalCredits) > 0.01m)
        {
            warnings.Add(
                $"Unbalanced entries detected: Total Debits = {totalDebits:F2}, " +
                $"Total Credits = {totalCredits:F2}. Difference = {Math.Abs(totalDebits - totalCredits):F2}. " +
                "Consider running recalculation before year-end.");
        }

        // Check master DB for the financial year to close
        using var masterContext = _databaseManager.GetMasterContext();
        var fyToClose = await masterContext.FinancialYears
            .FirstOrDefaultAsync(fy => fy.StartYear == closingYearStart && fy.EndYear == closingYearEnd);

        if (fyToClose == null)
        {
            throw new InvalidOperationException(
                $"Financial year {closingYearStart}-{closingYearEnd} not found in master database.");
        }

        // A year already marked read-only cannot be closed again.
        if (fyToClose.IsReadOnly)
        {
            throw new InvalidOperationException(
                $"Financial year {closingYearStart}-{closingYearEnd} is already closed " +
                $"(closed on {fyToClose.ClosedDate:d}).");
        }

        // Check that the next financial year does not already exist
        var newYearStart = closingYearEnd;
        var newYearEnd = closingYearEnd + 1;
        var existingNew = await masterContext.FinancialYears
            .FirstOrDefaultAsync(fy => fy.StartYear == newYearStart && fy.EndYear == newYearEnd);
        // Refusing an existing next year keeps PerformYearEnd from adding a second master row for
        // the same years.
        if (existingNew != null)
        {
            throw new InvalidOperationException(
                $"Financial year {newYearStart}-{newYearEnd} already exists in the master database.");
        }

        return warnings;
    }

    /// <summary>
    /// Returns the DriveInfo for the drive containing the given path, or null if not determinable.
    /// </summary>
    private static DriveInfo? GetDriveInfo(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            // Relative or rootless paths that yield no root return null instead of throwing.
            if (string.IsNullOrEmpty(root)) return null;
            return new DriveInfo(root);
        }
        catch
        {
            return null;
        }
    }
}
