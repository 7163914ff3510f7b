/*
 * Keeps per-batch stock counters in the active year's database and the matching product totals in
 * the master database in step, for purchases, sales and their reversals. Each public method opens
 * its own year context, finds the Primary batch for a product and batch number, shifts the
 * received or despatched counters, and recomputes closing as opening plus received minus
 * despatched. It saves that context, then a private helper applies the same delta to the master
 * Products row through a separate master context. Total counters include free units, and the free
 * counters track the free share on its own, so ClosingFreeQty is a portion of ClosingQty. The two
 * saves are separate calls, and the batch is saved first.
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
    public partial class StockEngine : IStockEngine
    {
        /// <summary>
        /// Source of both database contexts; every method creates its own context from it inside a
        /// using block and disposes it before returning.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;
        private readonly ISettingsService _settingsService;

        /// <summary>
        /// Both dependencies are required; a null argument fails at construction rather than at the
        /// first stock call.
        /// </summary>
        public StockEngine(IDatabaseManager databaseManager, ISettingsService settingsService)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        }

        public async Task<StockBatch?> GetOrCreateBatchAsync(int productId, string batchNo, DateTime? expiry)
        {
            // A blank batch number becomes the shared GENERAL batch only in single-batch mode;
            // otherwise the blank value goes into the lookup as given.
            if (string.IsNullOrWhiteSpace(batchNo) && InventoryLabelSettings.UseSingleBatchMode)
            {
                batchNo = "GENERAL";
            }

            using var context = _databaseManager.GetActiveYearContext();

            // This lookup compares BatchNo exactly, unlike FindPrimaryBatchAsync, which trims the
            // input and ignores case, so a batch created here may differ only in case from one
            // that method would match.
            var batch = await context.StockBatches
                .FirstOrDefaultAsync(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");

            if (batch == null)
            {
                // A new batch starts with every counter at zero and no rates; stock arrives later
                // through the increase or purchase methods.
                batch = new StockBatch
                {
                    ProductId = productId,
                    BatchNo = batchNo,
                    ExpiryDate = expiry,
                    StockType = "Primary",
                    OpeningQty = 0,
                    ReceivedQty = 0,
                    DespatchedQty = 0,
                    ClosingQty = 0,
                    OpeningFreeQty = 0,
                    ReceivedFreeQty = 0,
                    DespatchedFreeQty = 0,
                    ClosingFreeQty = 0,
                    CreatedDate = DateTime.Now
                };

                context.StockBatches.Add(batch);
                // Saved at once so the new row exists before the caller uses it.
                await context.SaveChangesAsync();
            }

            return batch;
        }

        public async Task ReduceStockAsync(int productId, string batchNo, decimal qty, decimal freeQty)
        {
            using var context = _databaseManager.GetActiveYearContext();

            // Sold and free units leave the same batch, so both count toward the total despatched;
            // for example, 10 sold plus 2 free adds 12 to DespatchedQty and 2 to
            // DespatchedFreeQty.
            decimal totalOutward = qty + freeQty;
            var batch = await FindPrimaryBatchAsync(context, productId, batchNo);

            // A missing or blank batch number is an error here, and the message uses the product
            // name from the master database when it can be found.
            if (batch == null)
            {
                var productName = await ResolveProductNameAsync(productId);
                throw new InvalidOperationException($"Batch '{batchNo}' not found for product '{productName}'.");
            }

            // A batch flagged on hold refuses any issue, whatever its quantities.
            if (batch.IsOnHold)
            {
                throw new InvalidOperationException($"Batch '{batchNo}' is on hold and cannot be issued.");
            }

            // Stock free to issue is closing minus held, floored at zero; with ClosingQty 10 and
            // HoldQty 4, 6 is free and a request for 7 throws.
            var availableAfterHold = Math.Max(0m, batch.ClosingQty - batch.HoldQty);
            // This limit check runs only when some quantity is held.
            if (batch.HoldQty > 0 && totalOutward > availableAfterHold)
            {
                throw new InvalidOperationException(
                    $"Batch '{batchNo}' has only {availableAfterHold:N3} available after holding {batch.HoldQty:N3}; requested {totalOutward:N3}.");
            }

            batch.DespatchedQty += totalOutward;
            // Closing is recomputed from its parts rather than decremented, so it stays consistent
            // with the opening, received and despatched counters.
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.DespatchedFreeQty += freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

            await context.SaveChangesAsync();
            // The master product total gets the same delta only after the batch save has
            // completed.
            await UpdateMasterProductDespatchQuantitiesAsync(productId, totalOutward, freeQty);
        }

        public async Task RestoreStockFromSaleAsync(int productId, string batchNo, decimal qty, decimal freeQty)
        {
            using var context = _databaseManager.GetActiveYearContext();

            var totalOutward = qty + freeQty;
            var batch = await FindPrimaryBatchAsync(context, productId, batchNo);

            // A missing batch ends the reversal quietly and the master product is left untouched
            // too, so the batch and product totals move together or not at all.
            if (batch == null)
            {
                return;
            }

            // Undoes ReduceStockAsync by subtracting the same combined total it added, with no
            // check on the result's sign.
            batch.DespatchedQty -= totalOutward;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.DespatchedFreeQty -= freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

            await context.SaveChangesAsync();
            await RevertMasterProductDespatchQuantitiesAsync(productId, totalOutward, freeQty);
        }

        /// <summary>Reduce only free stock.</summary>
        public async Task ReduceFreeStockOnlyAsync(int productId, string batchNo, decimal freeQty)
        {
            // Zero or negative free quantities are ignored, so no context is opened and nothing is
            // saved.
            if (freeQty <= 0)
            {
                return;
            }

            using var context = _databaseManager.GetActiveYearContext();
            var batch = await FindPrimaryBatchAsync(context, productId, batchNo);
            if (batch == null)
            {
                var productName = await ResolveProductNameAsync(productId);
                throw new InvalidOperationException($"Batch '{batchNo}' not found for product '{productName}'.");
            }

            // Only the free counters change; DespatchedQty and ClosingQty stay as they are, unlike
            // ReduceStockAsync, which also adds the free units to the totals.
            batch.DespatchedFreeQty += freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
            await context.SaveChangesAsync();
            await UpdateMasterProductDespatchFreeOnlyAsync(productId, freeQty);
        }

        /// <summary>Restore free-only despatch.</summary>
        public async Task RestoreFreeStockOnlyAsync(int productId, string batchNo, decimal freeQty)
        {
            // Mirrors ReduceFreeStockOnlyAsync: a non-positive amount or a missing batch returns
            // without changing either database.
            if (freeQty <= 0)
            {
                return;
            }

            using var context = _databaseManager.GetActiveYearContext();
            var batch = await FindPrimaryBatchAsync(context, productId, batchNo);
            if (batch == null)
            {
                return;
            }

            batch.DespatchedFreeQty -= freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
            await context.SaveChangesAsync();
            await RevertMasterProductDespatchFreeOnlyAsync(productId, freeQty);
        }

        public async Task RestoreStockFromPurchaseAsync(int productId, string batchNo, decimal qty, decimal freeQty, bool isReplacement = false)
        {
            using var context = _databaseManager.GetActiveYearContext();

            var totalInward = qty + freeQty;
            var batch = await FindPrimaryBatchAsync(context, productId, batchNo);

            if (batch == null)
            {
                return;
            }

            // Reverses a purchase inward by removing the combined paid plus free quantity from
            // received, the same amount ProcessPurchaseInwardAsync added.
            batch.ReceivedQty -= totalInward;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.ReceivedFreeQty -= freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

            await context.SaveChangesAsync();
            // The master Products row is adjusted with the same totals once the year context has
            // been saved.
            await RevertMasterProductReceivedQuantitiesAsync(productId, totalInward, freeQty);
        }

        public async Task IncreaseStockAsync(int productId, string batchNo, decimal qty, decimal freeQty)
        {
            using var context = _databaseManager.GetActiveYearContext();

            var totalInward = qty + freeQty;
            // Exact, case-sensitive match on the stored batch number; the batch must already
            // exist, so GetOrCreateBatchAsync or ProcessPurchaseInwardAsync usually runs first.
            var batch = await context.StockBatches
                .FirstOrDefaultAsync(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");

            if (batch == null)
            {
                throw new InvalidOperationException($"Batch '{batchNo}' not found for product {productId}.");
            }

            batch.ReceivedQty += totalInward;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.ReceivedFreeQty += freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

            await context.SaveChangesAsync();
            // The master product update returns quietly if the product row is missing, whereas the
            // batch lookup above throws.
            await UpdateMasterProductQuantitiesAsync(productId, totalInward, freeQty);
        }

        public async Task ProcessPurchaseInwardAsync(
            int productId,
            string batchNo,
            DateTime? expiryDate,
            decimal qty,
            decimal freeQty,
            decimal rate,
            decimal discount1,
            decimal discount2,
            decimal discount3,
            decimal discount4,
            decimal mrp,
            decimal saleRate1,
            decimal saleRate2 = 0,
            decimal saleRate3 = 0,
            decimal saleRate4 = 0,
            bool isReplacement = false)
        {
            // A purchase needs a batch number unless single-batch mode is on, in which case blank
            // entries go to the shared GENERAL batch.
            if (string.IsNullOrWhiteSpace(batchNo))
            {
                if (InventoryLabelSettings.UseSingleBatchMode)
                {
                    batchNo = "GENERAL";
                }
                else
                {
                    throw new InvalidOperationException($"Batch number is required for product {productId}.");
                }
            }

            var rateService = new RateCalculationService();
            // EPR is worked out from quantity, purchase rate and the four discounts; the discounts
            // are passed in the order the callee expects, not the order of this method's
            // parameters.
            var epr = TransactionDiscountService.CalculateEpr(qty, rate, discount3, discount1, discount2, discount4);
            // Free units on a replacement are left out of the NPR calculation, though they still
            // count in the stock totals below.
            var chargeableFreeQty = isReplacement ? 0m : freeQty;
            var npr = rateService.CalculateNPR(epr, rate, qty, chargeableFreeQty);

            var totalInward = qty + freeQty;

            using var yearContext = _databaseManager.GetActiveYearContext();
            {
                var batch = await yearContext.StockBatches
                .FirstOrDefaultAsync(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");

                // A new batch takes all rates from this purchase; the metadata block below then
                // writes the same values again, since a fresh batch has no manual override.
                if (batch == null)
                {
                    batch = new StockBatch
                    {
                        ProductId = productId,
                        BatchNo = batchNo,
                        ExpiryDate = expiryDate,
                        StockType = "Primary",
                        MRP = mrp,
                        PurchaseRate = rate,
                        EPR = epr,
                        NPR = npr,
                        SaleRate = saleRate1,
                        SaleRate2 = saleRate2,
                        SaleRate3 = saleRate3,
                        SaleRate4 = saleRate4,
                        OpeningQty = 0,
                        ReceivedQty = 0,
                        DespatchedQty = 0,
                        ClosingQty = 0,
                        OpeningFreeQty = 0,
                        ReceivedFreeQty = 0,
                        DespatchedFreeQty = 0,
                        ClosingFreeQty = 0,
                        CreatedDate = DateTime.Now
                    };

                    yearContext.StockBatches.Add(batch);
                }

                // Paid plus free quantity goes into received; for example, 10 bought plus 2 free
                // raises ReceivedQty by 12 and ReceivedFreeQty by 2.
                batch.ReceivedQty += totalInward;
                batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

                batch.ReceivedFreeQty += freeQty;
                batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

                // A batch marked with a manual metadata override keeps its rates and expiry, but
                // its quantities still change.
                if (!batch.HasManualMetadataOverride)
                {
                    // MRP, sale rates and expiry only replace existing values when a positive or
                    // present value is supplied, while purchase rate, EPR and NPR are overwritten
                    // every time.
                    batch.MRP = mrp > 0 ? mrp : batch.MRP;
                    batch.PurchaseRate = rate;
                    batch.EPR = epr;
                    batch.NPR = npr;
                    if (saleRate1 > 0)
                    {
                        batch.SaleRate = saleRate1;
                    }

                    if (saleRate2 > 0)
                    {
                        batch.SaleRate2 = saleRate2;
                    }

                    if (saleRate3 > 0)
                    {
                        batch.SaleRate3 = saleRate3;
                    }

                    if (saleRate4 > 0)
                    {
                        batch.SaleRate4 = saleRate4;
                    }

                    if (expiryDate.HasValue)
                    {
                        batch.ExpiryDate = expiryDate;
                    }
                }

                // The batch is saved before the master product is read, so if the product lookup
                // below throws, the batch change is already stored.
                await yearContext.SaveChangesAsync();

                using var masterContext = _databaseManager.GetMasterContext();
                {
                var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
                // Here a missing product throws, whereas the shared master helpers return quietly.
                if (product == null)
                {
                    throw new InvalidOperationException($"Product {productId} not found.");
                }

                product.ReceivedQty += totalInward;
                product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

                product.ReceivedFreeQty += freeQty;
                product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

                // The product's rates follow the latest purchase even when the batch has a manual
                // override, so product and batch rates can differ.
                product.PurchaseRate = rate;
                product.EffectivePurchaseRate = epr;
                product.NetPurchaseRate = npr;
                if (mrp > 0)
                {
                    product.Mrp = mrp;
                }

                if (saleRate1 > 0)
                {
                    product.SaleRate1 = saleRate1;
                }

                if (saleRate2 > 0)
                {
                    product.SaleRate2 = saleRate2;
                }

                if (saleRate3 > 0)
                {
                    product.SaleRate3 = saleRate3;
                }

                if (saleRate4 > 0)
                {
                    product.SaleRate4 = saleRate4;
                }

                product.ModifiedDate = DateTime.Now;
                await masterContext.SaveChangesAsync();
                }
            }
        }

        /// <summary>
        /// Picks the most recent receipt: latest document day first, then creation time, then
        /// highest document id and item id as tie-breakers. First throws on an empty sequence, so
        /// callers must pass at least one row.
        /// </summary>
        private static ReceiptRateSnapshot LatestReceipt(IEnumerable<ReceiptRateSnapshot> rows) =>
            rows
                .OrderByDescending(r => r.DocumentDate.Date)
                .ThenByDescending(r => r.CreatedDate)
                .ThenByDescending(r => r.DocumentId)
                .ThenByDescending(r => r.ItemId)
                .First();

        /// <summary>
        /// Copies rates from a receipt snapshot using the same rules as the purchase inward path:
        /// purchase rate, EPR and NPR always, and MRP, sale rates and expiry only when positive or
        /// present. It also stamps ModifiedDate, and it does not save.
        /// </summary>
        private static void ApplyRates(StockBatch batch, ReceiptRateSnapshot latest)
        {
            if (latest.Mrp > 0)
            {
                batch.MRP = latest.Mrp;
            }

            batch.PurchaseRate = latest.PurchaseRate;
            batch.EPR = latest.Epr;
            batch.NPR = latest.Npr;

            if (latest.SaleRate1 > 0)
            {
                batch.SaleRate = latest.SaleRate1;
            }

            if (latest.SaleRate2 > 0)
            {
                batch.SaleRate2 = latest.SaleRate2;
            }

            if (latest.SaleRate3 > 0)
            {
                batch.SaleRate3 = latest.SaleRate3;
            }

            if (latest.SaleRate4 > 0)
            {
                batch.SaleRate4 = latest.SaleRate4;
            }

            if (latest.ExpiryDate.HasValue)
            {
                batch.ExpiryDate = latest.ExpiryDate;
            }

            batch.ModifiedDate = DateTime.Now;
        }

        /// <summary>
        /// Returns null for a blank batch number without querying. Otherwise it loads every Primary
        /// batch of the product and matches the trimmed input against stored numbers ignoring case,
        /// so " b1 " finds B1 but a stored value with spaces is not trimmed.
        /// </summary>
        private static async Task<StockBatch?> FindPrimaryBatchAsync(YearDbContext context, int productId, string? batchNo)
        {
            if (string.IsNullOrWhiteSpace(batchNo))
            {
                return null;
            }

            var normalized = batchNo.Trim();
            var candidates = await context.StockBatches
                .Where(sb => sb.ProductId == productId && sb.StockType == "Primary")
                .ToListAsync();

            // Comparison happens in memory after ToListAsync, so the case rule does not depend on
            // the database collation.
            return candidates.FirstOrDefault(sb =>
                string.Equals(sb.BatchNo, normalized, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Used only to build error messages. Any failure, or a blank name, falls back to the
        /// numeric id, so building the message never throws.
        /// </summary>
        private async Task<string> ResolveProductNameAsync(int productId)
        {
            try
            {
                using var master = _databaseManager.GetMasterContext();
                var name = await master.Products
                    .AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => p.ItemName)
                    .FirstOrDefaultAsync();
                return string.IsNullOrWhiteSpace(name) ? productId.ToString() : name;
            }
            catch
            {
                return productId.ToString();
            }
        }

        /// <summary>
        /// Adds a received delta to the master product: paid plus free goes to the total and the
        /// free part to the free counter. Closing values are recomputed, and a missing product is
        /// skipped without error.
        /// </summary>
        private async Task UpdateMasterProductQuantitiesAsync(int productId, decimal totalInward, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.ReceivedQty += totalInward;
            product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

            product.ReceivedFreeQty += freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }

        /// <summary>
        /// Despatch counterpart of UpdateMasterProductQuantitiesAsync, adding the combined outward
        /// total and its free share.
        /// </summary>
        private async Task UpdateMasterProductDespatchQuantitiesAsync(int productId, decimal totalOutward, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.DespatchedQty += totalOutward;
            product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

            product.DespatchedFreeQty += freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }

        /// <summary>
        /// Exact inverse of UpdateMasterProductDespatchQuantitiesAsync when given the same
        /// arguments.
        /// </summary>
        private async Task RevertMasterProductDespatchQuantitiesAsync(int productId, decimal totalOutward, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.DespatchedQty -= totalOutward;
            product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

            product.DespatchedFreeQty -= freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }

        /// <summary>
        /// Touches only the free counters, matching ReduceFreeStockOnlyAsync on the batch side.
        /// </summary>
        private async Task UpdateMasterProductDespatchFreeOnlyAsync(int productId, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.DespatchedFreeQty += freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }

        private async Task RevertMasterProductDespatchFreeOnlyAsync(int productId, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.DespatchedFreeQty -= freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }

        /// <summary>
        /// Inverse of the received update, used when a purchase is reversed; like the other helpers
        /// it skips a missing product quietly.
        /// </summary>
        private async Task RevertMasterProductReceivedQuantitiesAsync(int productId, decimal totalInward, decimal freeQty)
        {
            using var masterContext = _databaseManager.GetMasterContext();
            var product = await masterContext.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null)
            {
                return;
            }

            product.ReceivedQty -= totalInward;
            product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

            product.ReceivedFreeQty -= freeQty;
            product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

            product.ModifiedDate = DateTime.Now;
            await masterContext.SaveChangesAsync();
        }
    }
}
