/*
 * Works out which product batches an opening stock position covers, removes Primary stock batch
 * rows outside that set, and adds empty Primary batch rows for batches that a financial year's
 * journals and vouchers mention but the batch table lacks. SyncStockBatchesFromOpeningAsync runs
 * the collector and then the pruner, while EnsureStockBatchesFromTransactionsAsync runs on its own
 * and returns every key it met. Keys are (ProductId, normalized BatchNo) pairs. Removals and
 * additions go through RemoveRange and AddRange with no save in this code, so the caller's save on
 * the context makes them take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class StockEngine : IStockEngine
    {
        /// <summary>
        /// Product batch keys introduced by an opening stock journal in the active FY
        /// (with fallback for legacy voucher-based opening when journal is missing).
        /// </summary>
        private static async System.Threading.Tasks.Task<HashSet<(int ProductId, string BatchNo)>>
            CollectOpeningBatchKeysAsync(YearDbContext yearContext, int financialYearId)
        {
            // Shared by both paths: the journal path returns it when non-empty, otherwise the
            // voucher fallback fills the same set.
            var journalKeys = new HashSet<(int ProductId, string BatchNo)>();
            // The newest OpeningStock journal wins, by CreatedDate and then the higher Id on ties;
            // financialYearId is not applied here, only to the voucher fallback.
            var journal = await yearContext.Journals.AsNoTracking()
                .Include(j => j.Items)
                .OrderByDescending(j => j.CreatedDate)
                .ThenByDescending(j => j.Id)
                .FirstOrDefaultAsync(j => j.JournalType == JournalEntryType.OpeningStock);

            // No journal, or a journal without lines, goes straight to the voucher fallback.
            if (journal?.Items is { Count: > 0 })
            {
                // Each distinct product with a positive id gets EnsureSystemBatchAsync once,
                // before any keys are gathered.
                foreach (var item in journal.Items
                             .Where(i => i.ProductId > 0)
                             .Select(i => i.ProductId)
                             .Distinct())
                {
                    await TransactionEntryBatchHelper.EnsureSystemBatchAsync(yearContext, item);
                }

                var itemRows = journal.Items.Where(i => i.ProductId > 0).ToList();
                // Lines are grouped with BatchKeyComparer.Instance over the normalized batch
                // number, so repeated lines for one product and batch give one key.
                foreach (var group in itemRows.GroupBy(i => (
                    i.ProductId,
                    Batch: TransactionEntryBatchHelper.NormalizeBatchNo(i.BatchNo)
                ), BatchKeyComparer.Instance))
                {
                    journalKeys.Add((group.Key.ProductId, group.Key.Batch));
                }

                // Rate rows tied to this journal add the batches of the journal items they point
                // to; one JournalItems query runs per rate row.
                var rateRows = await yearContext.ItemRates.AsNoTracking()
                    .Where(r => r.TransactionType == "OpeningStock" && r.DocumentId == journal.Id)
                    .ToListAsync();
                foreach (var rate in rateRows.Where(r => r.ItemId > 0))
                {
                    var item = await yearContext.JournalItems.AsNoTracking()
                        .FirstOrDefaultAsync(i => i.Id == rate.ItemId);
                    // A rate whose item is gone is skipped; the item's ProductId is used as
                    // stored, without the positive-id filter applied to journal lines.
                    if (item == null) continue;
                    journalKeys.Add((
                        item.ProductId,
                        TransactionEntryBatchHelper.NormalizeBatchNo(item.BatchNo)));
                }

                // A non-empty set ends here; an empty one falls through to the vouchers.
                if (journalKeys.Count > 0)
                    return journalKeys;
            }

            // Fallback: voucher-based opening for legacy years without OpeningStock journal
            var scopedVoucherQuery = yearContext.Vouchers.AsNoTracking()
                .Include(v => v.Items)
                .Where(v => v.IsActive && v.Items != null && v.Items.Any(i => i.ProductId > 0));

            // A financialYearId of zero or less leaves the voucher query unscoped.
            if (financialYearId > 0)
                scopedVoucherQuery = scopedVoucherQuery.Where(v => v.FinancialYearId == financialYearId);

            // All matching vouchers are loaded first, because IsOpeningVoucher is a C# method
            // applied in memory.
            var allVouchers = await scopedVoucherQuery.ToListAsync();
            var candidates = allVouchers
                .Where(v => IsOpeningVoucher(
                    v.IbtCode, v.VoucherNo, v.DocumentNumber, v.Reference, v.Narration))
                .ToList();

            // Only the latest candidate is used: by VoucherDate, then ModifiedDate, or CreatedDate
            // when ModifiedDate is null.
            var latest = candidates
                .OrderByDescending(v => v.VoucherDate)
                .ThenByDescending(v => v.ModifiedDate ?? v.CreatedDate)
                .FirstOrDefault();

            if (latest?.Items is { Count: > 0 })
            {
                foreach (var item in latest.Items
                             .Where(i => i.ProductId > 0)
                             .Select(i => i.ProductId)
                             .Distinct())
                {
                    await TransactionEntryBatchHelper.EnsureSystemBatchAsync(yearContext, item);
                }

                foreach (var group in latest.Items.Where(i => i.ProductId > 0)
                             .GroupBy(i => (
                                 i.ProductId,
                                 Batch: TransactionEntryBatchHelper.NormalizeBatchNo(i.BatchNo)
                             ), BatchKeyComparer.Instance))
                {
                    journalKeys.Add((group.Key.ProductId, group.Key.Batch));
                }
            }

            // Empty when neither a journal nor an opening voucher supplies product lines.
            return journalKeys;
        }

        private static async System.Threading.Tasks.Task PruneStockBatchesOutsideScopeAsync(
            YearDbContext yearContext,
            HashSet<(int ProductId, string BatchNo)> activeKeys)
        {
            // An empty set means no opening source was found; returning here keeps every batch
            // instead of marking all Primary rows for removal.
            if (activeKeys.Count == 0) return;

            // Matching uses exact ProductId and stored BatchNo, and other stock types are never
            // touched. Example: keys {(7,"B1")} with Primary rows (7,"B1") and (7,"B2") marks only
            // (7,"B2").
            var orphans = (await yearContext.StockBatches
                    .Where(b => b.StockType == "Primary")
                    .ToListAsync())
                .Where(b => !activeKeys.Contains((b.ProductId, b.BatchNo)))
                .ToList();

            if (orphans.Count > 0)
                yearContext.StockBatches.RemoveRange(orphans);
        }

        /// <summary>
        /// Ensures batch masters exist for journal lines. Quantities are handled by
        /// TransactionPostingService (JournalItem + voucher recalculation).
        /// </summary>
        private static async System.Threading.Tasks.Task SyncStockBatchesFromOpeningAsync(
            YearDbContext yearContext,
            int financialYearId)
        {
            // Collection must come first: the pruner needs the full key set, and the collector's
            // EnsureSystemBatchAsync calls happen before anything is marked for removal.
            var activeKeys = await CollectOpeningBatchKeysAsync(yearContext, financialYearId);
            await PruneStockBatchesOutsideScopeAsync(yearContext, activeKeys);
        }

        /// <summary>
        /// Creates missing StockBatch rows for batches referenced only in stock journals
        /// or voucher lines within the active FY.
        /// </summary>
        private static async System.Threading.Tasks.Task<HashSet<(int ProductId, string BatchNo)>>
            EnsureStockBatchesFromTransactionsAsync(
                YearDbContext yearContext,
                DateTime fyStart,
                DateTime fyEnd,
                int activeFyId)
        {
            // Shared by the journal and voucher loops, so a key met in a journal is not checked
            // again for a voucher.
            var keys = new HashSet<(int ProductId, string BatchNo)>();
            var created = new List<StockBatch>();

            // A journal's date is JournalDate, or VoucherDate when that is null; its date part
            // must lie within fyStart and fyEnd inclusive.
            var journals = await yearContext.Journals.AsNoTracking()
                .Include(j => j.Items)
                .Where(j => j.FinancialYearId == activeFyId &&
                            (j.JournalDate ?? j.VoucherDate).Date >= fyStart &&
                            (j.JournalDate ?? j.VoucherDate).Date <= fyEnd &&
                            j.Items != null)
                .ToListAsync();

            foreach (var journal in journals)
            foreach (var item in journal.Items!.Where(i => i.ProductId > 0))
            {
                var batchNo = TransactionEntryBatchHelper.NormalizeBatchNo(item.BatchNo);
                var key = (item.ProductId, batchNo);
                // Only the first sighting of a key queries the database.
                if (!keys.Add(key)) continue;
                // This reads saved rows only; rows in created are not there yet, so the keys set
                // is what stops a second build for one key.
                var exists = await yearContext.StockBatches.AnyAsync(
                    b => b.ProductId == item.ProductId &&
                         b.BatchNo == batchNo &&
                         b.StockType == "Primary");
                if (exists) continue;

                // The new batch takes the line's expiry, or fyEnd when it has none, and zero for
                // all four decimals.
                created.Add(TransactionPostingService.BuildStockBatch(
                    item.ProductId,
                    batchNo,
                    item.ExpiryDate ?? fyEnd,
                    decimal.Zero,
                    decimal.Zero,
                    decimal.Zero,
                    decimal.Zero));
            }

            // Vouchers must also be active, and are dated by VoucherDate alone.
            var vouchers = await yearContext.Vouchers.AsNoTracking()
                .Include(v => v.Items)
                .Where(v => v.FinancialYearId == activeFyId &&
                            v.IsActive &&
                            v.VoucherDate.Date >= fyStart &&
                            v.VoucherDate.Date <= fyEnd &&
                            v.Items != null)
                .ToListAsync();

            foreach (var v in vouchers)
            foreach (var item in v.Items!.Where(i => i.ProductId > 0))
            {
                var batchNo = TransactionEntryBatchHelper.NormalizeBatchNo(item.BatchNo);
                var key = (item.ProductId, batchNo);
                if (!keys.Add(key)) continue;
                var exists = await yearContext.StockBatches.AnyAsync(
                    b => b.ProductId == item.ProductId &&
                         b.BatchNo == batchNo &&
                         b.StockType == "Primary");
                if (exists) continue;

                created.Add(TransactionPostingService.BuildStockBatch(
                    item.ProductId,
                    batchNo,
                    item.ExpiryDate ?? fyEnd,
                    decimal.Zero,
                    decimal.Zero,
                    decimal.Zero,
                    decimal.Zero));
            }

            if (created.Count > 0)
                yearContext.StockBatches.AddRange(created);

            // Holds keys that already had a batch as well as newly built ones.
            return keys;
        }
    }
}
