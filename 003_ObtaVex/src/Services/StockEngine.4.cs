using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class StockEngine : IStockEngine
    {
        #region Post-process touched-key collection
        // Collects the (ProductId, BatchNo) keys involved in the active year's data:
        //   purchase/sales invoice items: only invoices whose DocumentSeries has a stock effect
        //     (or that have no series), restricted to the active financial year.
        //   credit/debit notes and self-expiry entries: document date within fyStart..fyEnd.
        //   purchase/sales challans and return challans: challan in the active financial year.
        //   stock transfers: each transfer contributes (ProductId, FromLocation) and
        //     (ProductId, ToLocation).
        //   stock entries and stock adjustment items: no year filter.
        // Each key without a stock batch gets a new "Primary" batch added to the context.
        private async Task<HashSet<(int ProductId, string? BatchNo)>> LoadPostProcessTouchedKeysAsync(
            ApplicationDbContext yearContext,
            int activeFyId,
            DateTime fyStart,
            DateTime fyEnd)
        {
            // Only series with no stock effect are listed. An invoice is excluded only when its
            // series is in this list, so invoices without a series are still counted.
            var nonStockPurchaseSeriesIds = await yearContext.DocumentSeries
                .AsNoTracking()
                .Where(s => s.DocumentType == DocumentType.PurchaseInvoice && !s.StockEffect)
                .Select(s => s.Id)
                .ToListAsync();

            var nonStockSalesSeriesIds = await yearContext.DocumentSeries
                .AsNoTracking()
                .Where(s => s.DocumentType == DocumentType.SalesInvoice && !s.StockEffect)
                .Select(s => s.Id)
                .ToListAsync();

            // This stays an unexecuted query, so the Contains call below becomes a subquery in SQL
            // rather than a list of ids loaded into memory.
            var stockPurchaseInvoiceIds = yearContext.PurchaseInvoices
                .AsNoTracking()
                .Where(i => !i.DocumentSeriesId.HasValue || !nonStockPurchaseSeriesIds.Contains(i.DocumentSeriesId.Value))
                .Select(i => i.Id);

            var stockSalesInvoiceIds = yearContext.SalesInvoices
                .AsNoTracking()
                .Where(i => !i.DocumentSeriesId.HasValue || !nonStockSalesSeriesIds.Contains(i.DocumentSeriesId.Value))
                .Select(i => i.Id);

            // All keys are compared through BatchKeyComparer so that the set, the batch map and
            // the existence check agree on what counts as the same (ProductId, BatchNo) pair,
            // including a null BatchNo.
            var keys = new HashSet<(int ProductId, string? BatchNo)>(BatchKeyComparer.Instance);

            var purchaseKeys = await yearContext.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i =>
                    i.FinancialYearId == activeFyId &&
                    stockPurchaseInvoiceIds.Contains(i.PurchaseInvoiceId))
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            // UnionWith drops repeats, so a batch used by many documents appears once.
            keys.UnionWith(purchaseKeys);

            var salesKeys = await yearContext.SalesInvoiceItems
                .AsNoTracking()
                .Where(i =>
                    i.FinancialYearId == activeFyId &&
                    stockSalesInvoiceIds.Contains(i.SalesInvoiceId))
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(salesKeys);

            // CreditNote with the year-span date predicate pushed into the DB query.
            var creditNoteKeys = await (from item in yearContext.CreditNoteItems.AsNoTracking()
                                        join note in yearContext.CreditNotes.AsNoTracking()
                                            on item.CreditNoteId equals note.Id
                                        where
                                            note.NoteDate.Date >= fyStart &&
                                            note.NoteDate.Date <= fyEnd
                                        select new ValueTuple<int, string?>(item.ProductId, item.BatchNo))
                .ToListAsync();
            keys.UnionWith(creditNoteKeys);

            // DebitNote same pushdown, same shape.
            var debitNoteKeys = await (from item in yearContext.DebitNoteItems.AsNoTracking()
                                       join note in yearContext.DebitNotes.AsNoTracking()
                                            on item.DebitNoteId equals note.Id
                                       where
                                           note.NoteDate.Date >= fyStart &&
                                           note.NoteDate.Date <= fyEnd
                                       select new ValueTuple<int, string?>(item.ProductId, item.BatchNo))
                .ToListAsync();
            keys.UnionWith(debitNoteKeys);

            // An inner join against challans of the active year keeps only items whose challan
            // belongs to that year.
            var purchaseChallanKeys = await yearContext.PurchaseChallanItems
                .AsNoTracking()
                .Join(
                    yearContext.PurchaseChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == activeFyId),
                    item => item.PurchaseChallanId,
                    challan => challan.Id,
                    (item, _) => item)
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(purchaseChallanKeys);

            var salesChallanKeys = await yearContext.SalesChallanItems
                .AsNoTracking()
                .Join(
                    yearContext.SalesChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == activeFyId),
                    item => item.SalesChallanId,
                    challan => challan.Id,
                    (item, _) => item)
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(salesChallanKeys);

            var salesReturnKeys = await yearContext.SalesReturnChallanItems
                .AsNoTracking()
                .Join(
                    yearContext.SalesReturnChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == activeFyId),
                    item => item.SalesReturnChallanId,
                    challan => challan.Id,
                    (item, _) => item)
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(salesReturnKeys);

            var purchaseReturnKeys = await yearContext.PurchaseReturnChallanItems
                .AsNoTracking()
                .Join(
                    yearContext.PurchaseReturnChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == activeFyId),
                    item => item.PurchaseReturnChallanId,
                    challan => challan.Id,
                    (item, _) => item)
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(purchaseReturnKeys);

            // SelfExpiryEntry keys, with the same date-span predicate (EntryDate)
            // as the credit/debit notes.
            var selfExpiryEntryKeys = await (
                from item in yearContext.SelfExpiryEntryItems.AsNoTracking()
                join entry in yearContext.SelfExpiryEntries.AsNoTracking()
                    on item.SelfExpiryEntryId equals entry.Id
                where
                    entry.EntryDate.Date >= fyStart &&
                    entry.EntryDate.Date <= fyEnd
                select new ValueTuple<int, string?>(item.ProductId, item.BatchNo))
                .ToListAsync();
            keys.UnionWith(selfExpiryEntryKeys);

            // StockTransfer: keys from BOTH the FromLocation AND ToLocation as
            // two key members per transfer.
            {
                var pureFilterStockTransfers = yearContext.StockTransfers
                    .AsNoTracking()
                    .Where(i => i.FinancialYearId == activeFyId);

                var fromLocationKeys = await pureFilterStockTransfers
                    .Select(i => new { i.ProductId, i.FromLocation, i.ToLocation })
                    .ToListAsync();
                // Each transfer gives two keys, one from FromLocation and one from ToLocation,
                // both used as BatchNo. A transfer of product 7 from "A" to "B" adds (7, "A") and
                // (7, "B").
                keys.UnionWith(fromLocationKeys.SelectMany(i => new[]
                {
                    new ValueTuple<int, string?>(i.ProductId, i.FromLocation),
                    new ValueTuple<int, string?>(i.ProductId, i.ToLocation)
                }));
            }

            // StockEntry: no year filter.
            var stockEntryKeys = await yearContext.StockEntries
                .AsNoTracking()
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                 .ToListAsync();
            keys.UnionWith(stockEntryKeys);

            // StockAdjustmentEntryItem: no year filter.
            var stockAdjustmentEntryItemKeys = await yearContext.StockAdjustmentEntryItems
                .AsNoTracking()
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
            keys.UnionWith(stockAdjustmentEntryItemKeys);

            // With no keys there is nothing to check, and the StockBatches table is never loaded.
            if (keys.Count == 0)
            {
                return keys;
            }

            // Ensure batches still in the change tracker (e.g. not yet persisted to the DB)
            // are not wrongly treated as missing and duplicated.
            var cachedBatches = await yearContext.StockBatches.ToListAsync();
            // The query above returns only rows already saved; Local adds batches tracked but not
            // yet saved, so they are not added a second time. Contains compares by reference, and
            // a tracked entity loaded by the query is the same instance, so it is not appended
            // twice.
            foreach (var batch in yearContext.StockBatches.Local)
                if (!cachedBatches.Contains(batch))
                    cachedBatches.Add(batch);

            // ToDictionary throws on a duplicate key, so two batches with the same ProductId and
            // BatchNo under BatchKeyComparer would make this call fail.
            var batchMap = cachedBatches.ToDictionary(
                batch => (batch.ProductId, batch.BatchNo),
                batch => batch,
                BatchKeyComparer.Instance);

            foreach (var key in keys)
            {
                if (!batchMap.ContainsKey(key))
                {
                    // A batch created here is only added to the context; it is saved when the
                    // caller calls SaveChanges on yearContext.
                    var newBatch = new StockBatch
                    {
                        ProductId = key.ProductId,
                        BatchNo = key.BatchNo,
                        StockType = "Primary",
                        CreatedDate = DateTime.Now
                    };
                    yearContext.StockBatches.Add(newBatch);
                    // Recording the new batch in the map keeps the map in step with the tracker;
                    // the keys are already distinct, so this is not what stops duplicates here.
                    batchMap[key] = newBatch;
                }
            }

            return keys;
        }
        #endregion
    }
}
