/*
 * Rebuilds batch-level and product-level stock quantities for the active financial year from the
 * saved documents. RecalculateAllStock first syncs opening batches, then calls
 * LoadPostProcessTouchedKeysAsync so that every (product, batch) key used by a document has a
 * Primary batch row, and saves them. It then replays each document type into in-memory totals per
 * trimmed key and writes those totals onto the year database's Primary batches. Last,
 * ApplyBatchTotals rolls the batches up into the master database's product rows.
 * RefreshProductAggregates repeats only that last roll-up for one product.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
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
            YearDbContext yearContext,
            int activeFyId,
            DateTime fyStart,
            DateTime fyEnd)
        {
            // Loaded into a list so that the Contains call in the invoice queries below can be
            // sent to the database as a list of values.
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

            // Left as an unexecuted query, so it is composed into the item query below as a
            // subquery and not loaded on its own.
            var stockPurchaseInvoiceIds = yearContext.PurchaseInvoices
                .AsNoTracking()
                .Where(i => !i.DocumentSeriesId.HasValue || !nonStockPurchaseSeriesIds.Contains(i.DocumentSeriesId.Value))
                .Select(i => i.Id);

            var stockSalesInvoiceIds = yearContext.SalesInvoices
                .AsNoTracking()
                .Where(i => !i.DocumentSeriesId.HasValue || !nonStockSalesSeriesIds.Contains(i.DocumentSeriesId.Value))
                .Select(i => i.Id);

            // Every later source is merged into this set, so a key used by many documents is kept
            // once under BatchKeyComparer's notion of equality.
            var keys = new HashSet<(int ProductId, string? BatchNo)>(BatchKeyComparer.Instance);

            // Invoice lines are filtered by the line's own FinancialYearId, while notes and
            // self-expiry entries further down are filtered by document date within
            // fyStart..fyEnd.
            var purchaseKeys = await yearContext.PurchaseInvoiceItems
                .AsNoTracking()
                .Where(i =>
                    i.FinancialYearId == activeFyId &&
                    stockPurchaseInvoiceIds.Contains(i.PurchaseInvoiceId))
                .Select(i => new ValueTuple<int, string?>(i.ProductId, i.BatchNo))
                .ToListAsync();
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
                // Only one query runs here; the two locations of each row are split into two keys
                // in memory.
                var yearTransfers = yearContext.StockTransfers
                    .AsNoTracking()
                    .Where(i => i.FinancialYearId == activeFyId);

                var transferLocations = await yearTransfers
                    .Select(i => new { i.ProductId, i.FromLocation, i.ToLocation })
                    .ToListAsync();
                // The location strings take the place of the batch number in the key, so a
                // transfer from A to B for product 7 adds (7, A) and (7, B).
                keys.UnionWith(transferLocations.SelectMany(i => new[]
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

            // With no keys the stock batches are never read and no batches are added.
            if (keys.Count == 0)
            {
                return keys;
            }

            // Ensure batches still in the change tracker (e.g. not yet persisted to the DB)
            // are not wrongly treated as missing and duplicated.
            var cachedBatches = await yearContext.StockBatches.ToListAsync();
            foreach (var batch in yearContext.StockBatches.Local)
                if (!cachedBatches.Contains(batch))
                    cachedBatches.Add(batch);

            // ToDictionary throws if two batches have keys the comparer treats as equal, so this
            // step relies on each (ProductId, BatchNo) having at most one batch.
            var batchMap = cachedBatches.ToDictionary(
                batch => (batch.ProductId, batch.BatchNo),
                batch => batch,
                BatchKeyComparer.Instance);

            foreach (var key in keys)
            {
                // A key with no batch, such as a transfer location or a batch number that was
                // never synced, gets a new batch. The new batch only reaches the database when the
                // caller saves the context.
                if (!batchMap.ContainsKey(key))
                {
                    // The StockType of "Primary" matters: RecalculateAllStock only updates Primary
                    // batches and RefreshProductAggregates only sums them, so the new row takes
                    // part in both.
                    var newBatch = new StockBatch
                    {
                        ProductId = key.ProductId,
                        BatchNo = key.BatchNo,
                        StockType = "Primary",
                        CreatedDate = DateTime.Now
                    };
                    yearContext.StockBatches.Add(newBatch);
                    // Keeps the map in step with the context for the rest of the loop.
                    batchMap[key] = newBatch;
                }
            }

            return keys;
        }
        #endregion

        #region Full recalculation
        /// <summary>
        /// Rebuilds every primary batch of the active year from its opening rows and the saved
        /// documents, posting each document the way the transaction engine posts it, then rebuilds
        /// the product totals from the batches.
        /// </summary>
        public async Task RecalculateAllStock(IProgress<string>? progress = null)
        {
            // The date range is read from the master context, which is disposed before the year
            // context is opened.
            var activeFyId = _databaseManager.ActiveFinancialYearId;
            DateTime fyStart, fyEnd;
            using (var masterContext = _databaseManager.GetMasterContext())
            {
                (fyStart, fyEnd) = await ResolveActiveFinancialYearRangeAsync(masterContext, activeFyId);
            }

            using var yearContext = _databaseManager.GetActiveYearContext();

            progress?.Report("Reading opening stock…");
            // Opening batches are synced first, so the Primary batches that receive the totals
            // already carry their opening quantities.
            await SyncOpeningBatchesToStockBatchesAsync(activeFyId, yearContext);
            progress?.Report("Checking batches used by transactions…");
            // Called for the Primary batches it adds; the SaveChangesAsync that follows writes
            // them, so the batch query near the end can return them.
            await LoadPostProcessTouchedKeysAsync(yearContext, activeFyId, fyStart, fyEnd);
            await yearContext.SaveChangesAsync();

            // Keys are trimmed by At and compared with BatchKeyComparer, so a document batch "B1 "
            // and a stored batch "B1" meet the same totals.
            var movements = new Dictionary<(int ProductId, string BatchNo), StockMovementTotals>(BatchKeyComparer.Instance);
            StockMovementTotals At(int productId, string batchNo)
            {
                // Trimming here matches the trimming of stored batch numbers in the update loop.
                var key = (productId, batchNo.Trim());
                if (!movements.TryGetValue(key, out var totals))
                {
                    totals = new StockMovementTotals();
                    movements[key] = totals;
                }
                return totals;
            }
            // Each helper mirrors one stock engine call: inward as ProcessPurchaseInwardAsync and
            // IncreaseStockAsync, inward reversal as RestoreStockFromPurchaseAsync, outward as
            // ReduceStockAsync, outward reversal as RestoreStockFromSaleAsync, and the free-only
            // pair as ReduceFreeStockOnlyAsync and RestoreFreeStockOnlyAsync. Lines without a batch
            // move no stock, as in the engine.
            void Inward(int productId, string? batchNo, decimal qty, decimal freeQty, int sign = 1)
            {
                // A blank or null batch number makes the line a no-op, so a line without a batch
                // never reaches At.
                if (string.IsNullOrWhiteSpace(batchNo)) return;
                var totals = At(productId, batchNo);
                // Received includes free quantity: qty 10 with free 2 adds 12 to Received and 2 to
                // ReceivedFree. A sign of -1 takes the same amounts off, which is how purchase
                // returns are posted.
                totals.Received += sign * (qty + freeQty);
                totals.ReceivedFree += sign * freeQty;
            }
            void Outward(int productId, string? batchNo, decimal qty, decimal freeQty, int sign = 1)
            {
                if (string.IsNullOrWhiteSpace(batchNo)) return;
                var totals = At(productId, batchNo);
                // Mirrors Inward on the despatch side; a sign of -1 reduces Despatched, which is
                // how sales returns undo a sale instead of counting as a receipt.
                totals.Despatched += sign * (qty + freeQty);
                totals.DespatchedFree += sign * freeQty;
            }
            void FreeOnlyOutward(int productId, string? batchNo, decimal freeQty, int sign = 1)
            {
                // Touches only DespatchedFree and leaves Despatched alone, and a zero or negative
                // free quantity is ignored whichever sign is passed.
                if (string.IsNullOrWhiteSpace(batchNo) || freeQty <= 0) return;
                At(productId, batchNo).DespatchedFree += sign * freeQty;
            }
            // Converts a quantity in the document's unit into the product's primary unit with the
            // line's ConversionFactor before it is totalled.
            decimal Primary(decimal qty, decimal factor) => ProductUnitConversionService.ToPrimary(qty, factor);

            // All series are loaded once, because MovesStock is a local C# function and is called
            // in memory for each document.
            var seriesList = await yearContext.DocumentSeries.AsNoTracking().ToListAsync();
            // Same rule as the transaction engine: the document's own series, else the first active
            // series of its type, else stock is moved.
            bool MovesStock(int? seriesId, DocumentType documentType)
            {
                // A null, zero or negative series id falls through to the first active series of
                // the same type, taking the lowest Id. If that also finds nothing, the document
                // counts as moving stock.
                var series = seriesId is > 0 ? seriesList.FirstOrDefault(s => s.Id == seriesId.Value) : null;
                series ??= seriesList
                    .Where(s => s.IsActive && (int)s.DocumentType == (int)documentType)
                    .OrderBy(s => s.Id)
                    .FirstOrDefault();
                return series == null || series.StockEffect;
            }

            progress?.Report("Reading purchases…");
            var purchaseInvoices = await yearContext.PurchaseInvoices.AsNoTracking()
                .Where(i => i.FinancialYearId == activeFyId)
                .Select(i => new { i.Id, i.DocumentSeriesId })
                .ToListAsync();
            // Filtered in memory, because the database query cannot run MovesStock.
            var stockPurchaseIds = purchaseInvoices
                .Where(i => MovesStock(i.DocumentSeriesId, DocumentType.PurchaseInvoice))
                .Select(i => i.Id)
                .ToHashSet();
            // Lines with a SourceChallanNo are skipped because their quantity is already posted as
            // an inward by the purchase challan pass below; counting both would receive it twice.
            foreach (var item in (await yearContext.PurchaseInvoiceItems.AsNoTracking()
                         .Where(i => i.FinancialYearId == activeFyId).ToListAsync())
                     .Where(i => stockPurchaseIds.Contains(i.PurchaseInvoiceId) && string.IsNullOrWhiteSpace(i.SourceChallanNo)))
            {
                Inward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor));
            }

            progress?.Report("Reading sales…");
            var salesInvoices = await yearContext.SalesInvoices.AsNoTracking()
                .Where(i => i.FinancialYearId == activeFyId)
                .Select(i => new { i.Id, i.DocumentSeriesId })
                .ToListAsync();
            var stockSalesIds = salesInvoices
                .Where(i => MovesStock(i.DocumentSeriesId, DocumentType.SalesInvoice))
                .Select(i => i.Id)
                .ToHashSet();
            // Return lines merged on the invoice and lines billed from a challan move no stock.
            foreach (var item in (await yearContext.SalesInvoiceItems.AsNoTracking()
                         .Where(i => i.FinancialYearId == activeFyId).ToListAsync())
                     .Where(i => stockSalesIds.Contains(i.SalesInvoiceId) && !i.IsReturnLine && string.IsNullOrWhiteSpace(i.SourceChallanNo)))
            {
                Outward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor));
                // SchemeDespatchFreeQty adds to DespatchedFree only, on top of the FreeQty that
                // Outward has already counted in both Despatched and DespatchedFree.
                FreeOnlyOutward(item.ProductId, item.BatchNo, Primary(item.SchemeDespatchFreeQty, item.ConversionFactor));
            }

            progress?.Report("Reading sales returns…");
            // Ids of every return challan item, from all years, so a credit note line copied from
            // a return challan can be recognised and skipped.
            var returnChallanItemIds = (await yearContext.SalesReturnChallanItems.AsNoTracking()
                .Select(i => i.Id).ToListAsync()).ToHashSet();
            // Credit notes carry no year filter here, only NoteDate compared by date within
            // fyStart..fyEnd inclusive, the same rule the key pass uses.
            var salesReturns = await yearContext.CreditNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsSalesReturn && n.NoteDate.Date >= fyStart && n.NoteDate.Date <= fyEnd)
                .ToListAsync();
            foreach (var note in salesReturns.Where(n => MovesStock(n.DocumentSeriesId, DocumentType.CreditNote)))
            {
                // Only salable returned goods go back into stock. Lines from a challan or from a
                // return challan item are skipped because the challan passes below already post
                // them.
                foreach (var item in (note.Items ?? []).Where(i =>
                             i.ReturnDisposition == SalesReturnDisposition.Salable &&
                             string.IsNullOrWhiteSpace(i.SourceChallanNo) &&
                             (!i.SourceItemId.HasValue || !returnChallanItemIds.Contains(i.SourceItemId.Value))))
                {
                    // With a sign of -1 a return lowers Despatched: sold 10 and returned 3 on the
                    // same batch leaves Despatched at 7.
                    Outward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor), -1);
                    FreeOnlyOutward(item.ProductId, item.BatchNo, Primary(item.SchemeDespatchFreeQty, item.ConversionFactor), -1);
                }
            }

            progress?.Report("Reading purchase returns…");
            var purchaseReturns = await yearContext.DebitNotes.AsNoTracking()
                .Include(n => n.Items)
                .Where(n => n.IsPurchaseReturn && n.NoteDate.Date >= fyStart && n.NoteDate.Date <= fyEnd)
                .ToListAsync();
            // Only genuine return lines leave stock; pool and manual lines and lines taken from a
            // return challan do not.
            foreach (var note in purchaseReturns.Where(n => MovesStock(n.DocumentSeriesId, DocumentType.DebitNote)))
            {
                foreach (var item in (note.Items ?? []).Where(i =>
                             i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn &&
                             string.IsNullOrWhiteSpace(i.SourceChallanNo)))
                {
                    // A purchase return lowers Received through Inward with a sign of -1, free
                    // quantity included.
                    Inward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor), -1);
                }
            }

            progress?.Report("Reading challans…");
            // The Any condition runs in the database as an existence check, so only the item rows
            // of this year's challans are loaded.
            foreach (var item in await yearContext.SalesChallanItems.AsNoTracking()
                         .Where(i => yearContext.SalesChallans.Any(c => c.Id == i.SalesChallanId && c.FinancialYearId == activeFyId))
                         .ToListAsync())
            {
                Outward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor));
                FreeOnlyOutward(item.ProductId, item.BatchNo, Primary(item.SchemeDespatchFreeQty, item.ConversionFactor));
            }

            foreach (var item in await yearContext.PurchaseChallanItems.AsNoTracking()
                         .Where(i => yearContext.PurchaseChallans.Any(c => c.Id == i.PurchaseChallanId && c.FinancialYearId == activeFyId))
                         .ToListAsync())
            {
                // Purchase challan items have no series check, so every line of this year's
                // purchase challans is received.
                Inward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor));
            }

            foreach (var item in (await yearContext.SalesReturnChallanItems.AsNoTracking()
                         .Where(i => yearContext.SalesReturnChallans.Any(c => c.Id == i.SalesReturnChallanId && c.FinancialYearId == activeFyId))
                         .ToListAsync())
                     .Where(i => i.ReturnDisposition == SalesReturnDisposition.Salable))
            {
                // Salable sales return challan lines reverse despatch, matching the credit note
                // rule above.
                Outward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), Primary(item.FreeQty, item.ConversionFactor), -1);
                FreeOnlyOutward(item.ProductId, item.BatchNo, Primary(item.SchemeDespatchFreeQty, item.ConversionFactor), -1);
            }

            foreach (var item in (await yearContext.PurchaseReturnChallanItems.AsNoTracking()
                         .Where(i => yearContext.PurchaseReturnChallans.Any(c => c.Id == i.PurchaseReturnChallanId && c.FinancialYearId == activeFyId))
                         .ToListAsync())
                     .Where(i => i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn))
            {
                // Passing 0m for free quantity means only the paid quantity is taken off Received,
                // and ReceivedFree is unchanged.
                Inward(item.ProductId, item.BatchNo, Primary(item.Qty, item.ConversionFactor), 0m, -1);
            }

            progress?.Report("Reading self expiry, adjustments and transfers…");
            // Self-expiry entries are selected by EntryDate date within the year range, as in the
            // key pass.
            foreach (var item in await (from item in yearContext.SelfExpiryEntryItems.AsNoTracking()
                                        join entry in yearContext.SelfExpiryEntries.AsNoTracking()
                                            on item.SelfExpiryEntryId equals entry.Id
                                        where entry.EntryDate.Date >= fyStart && entry.EntryDate.Date <= fyEnd
                                        select item).ToListAsync())
            {
                // The quantity is passed as stored, with no Primary conversion, and no free
                // quantity is moved.
                Outward(item.ProductId, item.BatchNo, item.Qty, 0m);
            }

            // Adjustments are read with no year filter. The sign of AdjustmentQty picks the side:
            // +5 adds 5 to Received, -5 adds 5 to Despatched, and 0 moves nothing.
            foreach (var item in await yearContext.StockAdjustmentEntryItems.AsNoTracking().ToListAsync())
            {
                if (item.AdjustmentQty > 0)
                    Inward(item.ProductId, item.BatchNo, item.AdjustmentQty, 0m);
                else if (item.AdjustmentQty < 0)
                    Outward(item.ProductId, item.BatchNo, Math.Abs(item.AdjustmentQty), 0m);
            }

            // A stock entry stores a reduction as a negative quantity.
            foreach (var entry in (await yearContext.StockEntries.AsNoTracking().ToListAsync())
                     .Where(e => MovesStock(e.DocumentSeriesId, e.DocumentType)))
            {
                if (entry.Qty > 0)
                    Inward(entry.ProductId, entry.BatchNo ?? string.Empty, entry.Qty, 0m);
                else if (entry.Qty < 0)
                    Outward(entry.ProductId, entry.BatchNo ?? string.Empty, -entry.Qty, 0m);
            }

            foreach (var transfer in await yearContext.StockTransfers.AsNoTracking()
                         .Where(t => t.FinancialYearId == activeFyId)
                         .ToListAsync())
            {
                // The source location is despatched and the target location received with the same
                // quantity. Each location string acts as the batch key, so a transfer of 4 from A
                // to B moves 4 out of (product, A) and 4 into (product, B).
                Outward(transfer.ProductId, transfer.FromLocation, transfer.Qty, 0m);
                Inward(transfer.ProductId, transfer.ToLocation, transfer.Qty, 0m);
            }

            progress?.Report("Updating batches…");
            // Loaded with tracking, so the assignments below are written by the SaveChangesAsync
            // after the loop.
            var batches = await yearContext.StockBatches
                .Where(b => b.StockType == "Primary")
                .ToListAsync();
            foreach (var batch in batches)
            {
                // A batch with no matching totals gets null here, so its received and despatched
                // columns are reset to zero and its closing quantity equals its opening quantity.
                movements.TryGetValue((batch.ProductId, (batch.BatchNo ?? string.Empty).Trim()), out var totals);
                batch.ReceivedQty = DecimalPrecision.Qty(totals?.Received ?? 0m);
                batch.ReceivedFreeQty = DecimalPrecision.Qty(totals?.ReceivedFree ?? 0m);
                batch.DespatchedQty = DecimalPrecision.Qty(totals?.Despatched ?? 0m);
                batch.DespatchedFreeQty = DecimalPrecision.Qty(totals?.DespatchedFree ?? 0m);
                // ReceivedQty and DespatchedQty include free units: opening 50, received 12 and
                // despatched 7 give a closing of 55. Free quantities are tracked on their own in
                // the next line.
                batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;
                batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
                // A batch matched twice (case or spaces) takes the totals once only.
                if (totals != null)
                    movements.Remove((batch.ProductId, (batch.BatchNo ?? string.Empty).Trim()));
            }
            await yearContext.SaveChangesAsync();

            progress?.Report("Updating product totals…");
            // Uses the in-memory batches just updated, grouped by product, so the product totals
            // match what was saved.
            var batchTotals = batches
                .GroupBy(b => b.ProductId)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Products live in the master database, so a second context is opened for the roll-up.
            using var master = _databaseManager.GetMasterContext();
            foreach (var product in await master.Products.ToListAsync())
            {
                // A product with no Primary batch is given an empty list, so its quantity columns
                // all become zero.
                ApplyBatchTotals(product, batchTotals.GetValueOrDefault(product.Id) ?? []);
            }
            await master.SaveChangesAsync();
            progress?.Report("Stock recalculated.");
        }

        /// <summary>
        /// Rolls up a single product's Primary batches after stock has changed. If the product is
        /// not found, nothing is saved.
        /// </summary>
        public async Task RefreshProductAggregates(int productId)
        {
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Read without tracking because the batches are only summed and never changed.
            var batches = await yearContext.StockBatches.AsNoTracking()
                .Where(b => b.ProductId == productId && b.StockType == "Primary")
                .ToListAsync();

            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
                return;
            ApplyBatchTotals(product, batches);
            await masterContext.SaveChangesAsync();
        }

        /// <summary>The product's quantity columns become the sums over its primary batches.</summary>
        private static void ApplyBatchTotals(Product product, IReadOnlyCollection<StockBatch> batches)
        {
            // Opening, received and despatched are each sums over the batches, but closing is
            // worked out from those sums and not summed from the batches' own closing columns.
            product.OpeningQty = batches.Sum(b => b.OpeningQty);
            product.ReceivedQty = batches.Sum(b => b.ReceivedQty);
            product.DespatchedQty = batches.Sum(b => b.DespatchedQty);
            product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;
            product.OpeningFreeQty = batches.Sum(b => b.OpeningFreeQty);
            product.ReceivedFreeQty = batches.Sum(b => b.ReceivedFreeQty);
            product.DespatchedFreeQty = batches.Sum(b => b.DespatchedFreeQty);
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
            // Stamped with local time on every roll-up, even when the totals have not changed.
            product.ModifiedDate = DateTime.Now;
        }

        /// <summary>
        /// Running totals for one (product, batch) key. Received and Despatched include free units,
        /// and ReceivedFree and DespatchedFree hold only the free part.
        /// </summary>
        private sealed class StockMovementTotals
        {
            public decimal Received { get; set; }
            public decimal ReceivedFree { get; set; }
            public decimal Despatched { get; set; }
            public decimal DespatchedFree { get; set; }
        }
        #endregion
    }
}
