/*
 * Refreshes stored purchase and sale rates for a set of products from their receipts in the active
 * financial year. It reads purchase invoice lines and purchase challan lines into one list of
 * snapshots and fills in each snapshot's calculated rates. It then picks one snapshot per product
 * and trimmed batch number, and one per product. The per-batch pick updates primary stock batches
 * in the year database, and the per-product pick updates the master product record. The year
 * context is saved before the master context, as two separate saves.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Shared calculation engine for stock per (ProductId, BatchNo).
    /// </summary>
    public partial class StockEngine : IStockEngine
    {
        /// <summary>
        /// Recalculate and persist rates for all given products based on latest receipt for each.
        /// Batches with a manual metadata override keep their rates.
        /// </summary>
        public async Task RefreshLatestPurchaseRatesAsync(IEnumerable<int> productIds)
        {
            // Drops non-positive and repeated ids, so {3, 0, 3, -1} becomes [3]; an empty result
            // returns before any database context is opened.
            var ids = productIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count == 0) return;

            // Both contexts are disposed when the method ends; the master context is only queried
            // and saved after the year database has been saved.
            using var masterDb = _databaseManager.GetMasterContext();
            using var yearDb   = _databaseManager.GetActiveYearContext();

            // 1. Identify document series that do NOT affect stock for the receipt stream.
            var nonStockSeriesIds = await yearDb.DocumentSeries.AsNoTracking()
                .Where(s => s.DocumentType == ObtaVex.Models.DocumentType.PurchaseInvoice && !s.StockEffect)
                .Select(s => s.Id)
                .ToListAsync();

            // Invoice lines with a SourceChallanNo are left out, and the challan query below
            // supplies challan lines directly. Lines with no BatchNo are excluded because the
            // grouping later trims BatchNo unconditionally. Invoices with no document series are
            // kept, and only series marked as not affecting stock are filtered away.
            var receiptRows = await yearDb.PurchaseInvoiceItems.AsNoTracking()
                .Where(i => ids.Contains(i.ProductId)
                    && i.BatchNo != null
                    && i.SourceChallanNo == null
                    && i.FinancialYearId == _databaseManager.ActiveFinancialYearId)
                .Join(
                    yearDb.PurchaseInvoices.AsNoTracking(),
                    item => item.PurchaseInvoiceId,
                    invoice => invoice.Id,
                    (item, invoice) => new
                    {
                        item,
                        invoice.InvoiceDate,
                        invoice.CreatedDate,
                        invoice.DocumentSeriesId,
                        DocumentId = invoice.Id
                    })
                .Where(x => !x.DocumentSeriesId.HasValue || !nonStockSeriesIds.Contains(x.DocumentSeriesId.Value))
                .Select(x => new ReceiptRateSnapshot
                {
                    ProductId = x.item.ProductId,
                    BatchNo = x.item.BatchNo,
                    DocumentDate = x.InvoiceDate,
                    CreatedDate = x.CreatedDate,
                    DocumentId = x.DocumentId,
                    ItemId = x.item.Id,
                    ExpiryDate = x.item.ExpiryDate,
                    Qty = x.item.Qty,
                    FreeQty = x.item.FreeQty,
                    IsReplacement = x.item.IsReplacement,
                    Rate = x.item.Rate,
                    Discount1 = x.item.Discount1,
                    Discount2 = x.item.Discount2,
                    Discount3 = x.item.Discount3,
                    Mrp = x.item.Mrp,
                    PurchaseRate = x.item.PurchaseRate,
                    Epr = x.item.EffectivePurchaseRate,
                    Npr = x.item.NetPurchaseRate,
                    SaleRate1 = x.item.SaleRate1,
                    SaleRate2 = x.item.SaleRate2,
                    SaleRate3 = x.item.SaleRate3,
                    SaleRate4 = x.item.SaleRate4
                })
                .ToListAsync();

            // The financial year filter sits on the challan header rather than the item, and no
            // document series filter is applied. IsReplacement is not set here, so challan
            // snapshots keep that property's default.
            var challanRows = await yearDb.PurchaseChallanItems.AsNoTracking()
                .Where(i => ids.Contains(i.ProductId) && i.BatchNo != null)
                .Join(
                    yearDb.PurchaseChallans.AsNoTracking()
                        .Where(c => c.FinancialYearId == _databaseManager.ActiveFinancialYearId),
                    item => item.PurchaseChallanId,
                    challan => challan.Id,
                    (item, challan) => new ReceiptRateSnapshot
                    {
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo,
                        DocumentDate = challan.ChallanDate,
                        CreatedDate = challan.CreatedDate,
                        DocumentId = challan.Id,
                        ItemId = item.Id,
                        ExpiryDate = item.ExpiryDate,
                        Qty = item.Qty,
                        FreeQty = item.FreeQty,
                        Rate = item.Rate,
                        Discount1 = item.Discount1,
                        Discount2 = item.Discount2,
                        Discount3 = item.Discount3,
                        Mrp = item.Mrp,
                        PurchaseRate = item.PurchaseRate,
                        Epr = item.EffectivePurchaseRate,
                        Npr = item.NetPurchaseRate,
                        SaleRate1 = item.SaleRate1,
                        SaleRate2 = item.SaleRate2,
                        SaleRate3 = item.SaleRate3,
                        SaleRate4 = item.SaleRate4
                    })
                .ToListAsync();

            var receiptSnapshots = receiptRows
                .Concat(challanRows)
                .ToList();

            foreach (var snapshot in receiptSnapshots)
            {
                // Rates are completed in place before grouping, so the batch and product
                // dictionaries below both read the same filled values.
                snapshot.CompleteCalculatedRates();
            }

            // 3. Use latest receipt per (ProductId, BatchNo)
            var latestByBatch = receiptSnapshots
                .GroupBy(x => (x.ProductId, BatchNo: x.BatchNo!.Trim()), BatchKeyComparer.Instance)
                .ToDictionary(
                    g => g.Key,
                    LatestReceipt,
                    BatchKeyComparer.Instance);

            // 4. Update YEAR StockBatch
            var batches = await yearDb.StockBatches
                .Where(b => ids.Contains(b.ProductId) && b.StockType == "Primary")
                .ToListAsync();

            foreach (var b in batches)
            {
                // The key is trimmed the same way as the grouping key, and the dictionary uses
                // BatchKeyComparer for lookups. Batches with a manual override, or with no
                // matching receipt, keep their current rates.
                if (!b.HasManualMetadataOverride && latestByBatch.TryGetValue((b.ProductId, b.BatchNo!.Trim()), out var r))
                    ApplyRates(b, r);
            }
            // The batch changes are committed here, before the master product update begins.
            await yearDb.SaveChangesAsync();

            // Also build ProductId -> latest across all batches for such product
            var latestByProduct = receiptSnapshots
                .GroupBy(x => x.ProductId)
                .ToDictionary(g => g.Key, LatestReceipt);

            // 5. Update MASTER Product
            var products = await masterDb.Products
                .Where(p => ids.Contains(p.Id)).ToListAsync();

            // latestByProduct is built from every snapshot, including batches skipped above for a
            // manual override. A product is therefore still updated even when all of its batches
            // are overridden.
            foreach (var p in products)
            {
                if (latestByProduct.TryGetValue(p.Id, out var r))
                {
                    // The three purchase rates are copied as they are, even when they are zero.
                    p.PurchaseRate          = r.PurchaseRate;
                    p.EffectivePurchaseRate = r.Epr;
                    p.NetPurchaseRate       = r.Npr;
                    // MRP and sale rates are copied only when positive, so a zero on the receipt
                    // keeps the stored value. For example, r.Mrp = 0 leaves an existing p.Mrp of
                    // 120 unchanged.
                    if (r.Mrp > 0) p.Mrp                    = r.Mrp;
                    if (r.SaleRate1 > 0) p.SaleRate1              = r.SaleRate1;
                    if (r.SaleRate2 > 0) p.SaleRate2              = r.SaleRate2;
                    if (r.SaleRate3 > 0) p.SaleRate3              = r.SaleRate3;
                    if (r.SaleRate4 > 0) p.SaleRate4              = r.SaleRate4;
                    // Only products that have a receipt are stamped, using local time.
                    p.ModifiedDate          = DateTime.Now;
                }
            }
            // Products without any receipt are left untouched, and this save commits only the
            // master database changes.
            await masterDb.SaveChangesAsync();
        }
    }
}
