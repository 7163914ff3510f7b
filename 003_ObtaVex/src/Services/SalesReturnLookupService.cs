/*
 * Answers sales-return questions by reading past sales invoice lines for one product, selected
 * either by party or by retail patient. The batch-list methods group matching lines by trimmed,
 * case-insensitive batch number and total their quantities. BuildBatchPickList then merges such a
 * list with stock batches into one ordered pick list. The line and lookup methods narrow results
 * to one batch in memory after the database query. The lookups return the newest matching line
 * plus the product name from the master context, and each call opens and disposes its own
 * contexts, so no state is shared between calls.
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
    /// <summary>
    /// Sales-return reads over the sales invoices of the year database.
    /// Returns every sales-invoice line for a batch
    /// (distinct invoices can share batch+product+rate), not a single line.
    /// </summary>
    public class SalesReturnLookupService
    {
        /// <summary>
        /// Supplies both the year context used for invoice reads and the master context used for
        /// product names; the service holds nothing else, so one instance can serve repeated calls.
        /// </summary>
        private readonly IDatabaseManager _databaseManager;

        public SalesReturnLookupService(IDatabaseManager databaseManager)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>Retail counter batch pick: distinct batch_no ever sold to this retail patient for the product (newest invoice first).</summary>
        public async Task<List<SoldBatchOption>> GetSoldBatchesForRetailPatientAsync(int retailPatientId, int productId)
        {
            // Ids of zero or below are treated as no selection and answered with an empty list
            // without touching the database.
            if (retailPatientId <= 0 || productId <= 0)
                return new List<SoldBatchOption>();
            // Disposed when the method returns, after the in-memory grouping below has run on the
            // fetched rows.
            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            // Only null and empty-string batches are excluded here; trimming and case folding
            // happen in memory, so every batched line for the patient and product is fetched.
            // Sorting newest invoice first, then by highest invoice Id for same-day invoices, is
            // what makes the first element of each group below the latest sale of that batch.
            var lines = await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                               join invoice in yearCtx.SalesInvoices.AsNoTracking()
                                 on item.SalesInvoiceId equals invoice.Id
                               where invoice.IsRetailSale
                                  && invoice.RetailPatientId == retailPatientId
                                  && item.ProductId == productId
                                  && item.BatchNo != null
                                  && item.BatchNo != ""
                               orderby invoice.InvoiceDate descending, invoice.Id descending
                               select new { item, invoice }).ToListAsync();
            // GroupBy keeps source order inside each group and takes the key from the first
            // element. For lines 'AB12 ' (10 March, qty 5, rate 40) and 'ab12' (2 January, qty 3),
            // one option results with BatchNo 'AB12', TotalSoldQty 8 and LastRate 40.
            return lines
                .GroupBy(x => x.item.BatchNo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // Newest line of the batch; its expiry, rate and invoice describe the option,
                    // while quantities are summed over all lines of the group.
                    var first = g.First();
                    return new SoldBatchOption
                    {
                        BatchNo = g.Key,
                        ExpiryDate = first.item.ExpiryDate,
                        LastRate = first.item.Rate,
                        TotalSoldQty = g.Sum(x => x.item.Qty),
                        TotalFreeQty = g.Sum(x => x.item.FreeQty),
                        LastInvoiceNo = first.invoice.InvoiceNo,
                        LastInvoiceDate = first.invoice.InvoiceDate
                    };
                })
                .OrderByDescending(b => b.LastInvoiceDate)
                .ToList();
        }

        /// <summary>
        /// Party counterpart of the retail patient method, with the same grouping and totals, but
        /// lines are selected by invoice PartyId with no retail-sale filter.
        /// </summary>
        public async Task<List<SoldBatchOption>> GetSoldBatchesAsync(int partyId, int productId)
        {
            if (partyId <= 0 || productId <= 0)
                return new List<SoldBatchOption>();

            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            // Same newest-first order as the retail query, which the First call in the grouping
            // below depends on.
            var lines = await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                               join invoice in yearCtx.SalesInvoices.AsNoTracking()
                                 on item.SalesInvoiceId equals invoice.Id
                               where invoice.PartyId == partyId
                                  && item.ProductId == productId
                                  && item.BatchNo != null
                                  && item.BatchNo != ""
                               orderby invoice.InvoiceDate descending, invoice.Id descending
                               select new { item, invoice }).ToListAsync();
            // Groups come out in order of first appearance, so they already run newest first; the
            // final sort on LastInvoiceDate is stable and keeps that order for batches last sold
            // on the same date.
            return lines
                .GroupBy(x => x.item.BatchNo.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var first = g.First();
                    return new SoldBatchOption
                    {
                        BatchNo = g.Key,
                        ExpiryDate = first.item.ExpiryDate,
                        LastRate = first.item.Rate,
                        TotalSoldQty = g.Sum(x => x.item.Qty),
                        TotalFreeQty = g.Sum(x => x.item.FreeQty),
                        LastInvoiceNo = first.invoice.InvoiceNo,
                        LastInvoiceDate = first.invoice.InvoiceDate
                    };
                })
                .OrderByDescending(b => b.LastInvoiceDate)
                .ToList();
        }

        /// <summary>Builds a unified pick list: sold history first (ranked by last invoice), then available stock batches.</summary>
        public static List<ReturnBatchPickOption> BuildBatchPickList(
            IReadOnlyList<SoldBatchOption> soldBatches,
            IReadOnlyList<StockBatch> stockBatches)
        {
            // Sold and stock entries are not merged, so a batch that was both sold and is still in
            // stock appears twice, once per source.
            var list = new List<ReturnBatchPickOption>();
            foreach (var b in soldBatches)
            {
                // Sold entries take their rate from the newest invoice line of the batch and
                // report Mrp as 0; Reference and ReferenceDate name that invoice and drive the
                // date ordering below.
                list.Add(new ReturnBatchPickOption
                {
                    BatchNo = b.BatchNo,
                    Source = "Sold",
                    ExpiryDate = b.ExpiryDate,
                    Rate = b.LastRate,
                    Mrp = 0,
                    SoldQty = b.TotalSoldQty,
                    FreeQty = b.TotalFreeQty,
                    Reference = b.LastInvoiceNo,
                    ReferenceDate = b.LastInvoiceDate
                });
            }

            foreach (var s in stockBatches)
            {
                // Stock rows without a usable batch number are dropped rather than listed under an
                // empty batch.
                if (string.IsNullOrWhiteSpace(s.BatchNo)) continue;
                // Rate falls back to MRP when the sale rate is zero or negative, so SaleRate 0 and
                // MRP 120 give Rate 120. Stock entries leave ReferenceDate unset.
                list.Add(new ReturnBatchPickOption
                {
                    BatchNo = s.BatchNo.Trim(),
                    Source = "Stock",
                    ExpiryDate = s.ExpiryDate,
                    Rate = s.SaleRate > 0 ? s.SaleRate : s.MRP,
                    Mrp = s.MRP,
                    StockQty = s.ClosingQty,
                    Npr = s.NPR,
                    Reference = "Stock"
                });
            }

            // Entries whose IsSold is true come first. Within each block later reference dates
            // lead, and a missing date counts as DateTime.MinValue, so undated stock rows sort
            // last, then alphabetically by batch ignoring case.
            return list
                .OrderByDescending(o => o.IsSold)
                .ThenByDescending(o => o.ReferenceDate ?? DateTime.MinValue)
                .ThenBy(o => o.BatchNo, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// All invoice lines on <paramref name="productId"/> for this party + batch (newest invoice first).
        /// Several may share the same batch+rate.
        /// </summary>
        public async Task<List<SoldInvoiceLineDetail>> GetInvoiceLinesForBatchAsync(int partyId, int productId, string batchNo)
        {
            if (partyId <= 0 || productId <= 0 || string.IsNullOrWhiteSpace(batchNo))
                return new List<SoldInvoiceLineDetail>();
            // Trimmed once so the in-memory comparison below ignores surrounding spaces on both
            // sides.
            var normalizedBatch = batchNo.Trim();
            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            // Every batched line for the party and product is fetched, and the batch is matched
            // afterwards in memory, so stored values with padding or different letter case still
            // match. Using item.Id as the last sort key fixes the order of several lines on one
            // invoice.
            var candidates = await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                                    join invoice in yearCtx.SalesInvoices.AsNoTracking()
                                      on item.SalesInvoiceId equals invoice.Id
                                    where invoice.PartyId == partyId
                                       && item.ProductId == productId
                                       && item.BatchNo != null
                                       && item.BatchNo != ""
                                    orderby invoice.InvoiceDate descending, invoice.Id descending, item.Id descending
                                    select new SoldInvoiceLineDetail
                                    {
                                        // NetAmount is the line amount plus its GST amount.
                                        InvoiceNo = invoice.InvoiceNo,
                                        InvoiceDate = invoice.InvoiceDate,
                                        BatchNo = item.BatchNo ?? string.Empty,
                                        Qty = item.Qty,
                                        FreeQty = item.FreeQty,
                                        Rate = item.Rate,
                                        Disc1 = item.Discount1,
                                        Disc2 = item.Discount2,
                                        NetAmount = item.Amount + item.GSTAmount
                                    }).ToListAsync();
            // For input ' ab12 ', stored batches 'AB12' and 'ab12 ' both match, while 'AB12X' does
            // not.
            return candidates.Where(r => string.Equals(r.BatchNo.Trim(), normalizedBatch, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Every invoice line on <paramref name="productId"/> for this party (newest first), whatever the batch.
        /// Empty when <paramref name="partyId"/> is 0.</summary>
        public async Task<List<SoldInvoiceLineDetail>> GetInvoiceLinesForProductAsync(int partyId, int productId)
        {
            // Zero or negative product ids also yield an empty list, and the query below still
            // leaves out lines without a batch number.
            if (partyId <= 0 || productId <= 0)
                return new List<SoldInvoiceLineDetail>();
            using var yearCtx = _databaseManager.GetUnfilteredYearContext();
            // Same projection and ordering as GetInvoiceLinesForBatchAsync without the batch
            // filter, so for any batch that method's result is a subset of this one.
            return await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                          join invoice in yearCtx.SalesInvoices.AsNoTracking()
                            on item.SalesInvoiceId equals invoice.Id
                          where invoice.PartyId == partyId
                             && item.ProductId == productId
                             && item.BatchNo != null
                             && item.BatchNo != ""
                          orderby invoice.InvoiceDate descending, invoice.Id descending, item.Id descending
                          select new SoldInvoiceLineDetail
                          {
                              InvoiceNo = invoice.InvoiceNo,
                              InvoiceDate = invoice.InvoiceDate,
                              BatchNo = item.BatchNo ?? string.Empty,
                              Qty = item.Qty,
                              FreeQty = item.FreeQty,
                              Rate = item.Rate,
                              Disc1 = item.Discount1,
                              Disc2 = item.Discount2,
                              NetAmount = item.Amount + item.GSTAmount
                          }).ToListAsync();
        }

        /// <summary>
        /// Finds the single newest sales line sold to the party for this product and batch and
        /// returns its pricing, discount and scheme fields. It returns Found = false when an input
        /// is missing or nothing matches.
        /// </summary>
        public async Task<SalesReturnLookupResult> LookupAsync(int partyId, int productId, string batchNo)
        {
            if (partyId <= 0 || productId <= 0 || string.IsNullOrWhiteSpace(batchNo))
                return new SalesReturnLookupResult { Found = false };

            var normalizedBatch = batchNo.Trim();

            using var yearCtx = _databaseManager.GetUnfilteredYearContext();

            // Ordered newest invoice first, then by highest invoice Id, so the first match below
            // is the latest sale of the batch.
            var candidates = await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                                    join invoice in yearCtx.SalesInvoices.AsNoTracking()
                                      on item.SalesInvoiceId equals invoice.Id
                                    where invoice.PartyId == partyId
                                       && item.ProductId == productId
                                       && item.BatchNo != null
                                       && item.BatchNo != ""
                                    orderby invoice.InvoiceDate descending, invoice.Id descending
                                    select new { item, invoice }).ToListAsync();

            // The null guard mirrors the query filter, and the trimmed, case-insensitive
            // comparison matches the batch rule used by the other methods.
            var hit = candidates.FirstOrDefault(x => string.Equals(
                (x.item.BatchNo ?? string.Empty).Trim(),
                normalizedBatch,
                StringComparison.OrdinalIgnoreCase));

            if (hit == null)
                return new SalesReturnLookupResult { Found = false };

            var productName = string.Empty;
            // The master context is opened only after a hit, so a miss costs one query; the year
            // context stays open until the method returns.
            using (var masterCtx = _databaseManager.GetMasterContext())
            {
                // An unknown product id yields an empty name rather than a failure.
                productName = await masterCtx.Products.AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => p.ItemName)
                    .FirstOrDefaultAsync() ?? string.Empty;
            }

            // Returns the ids of the matched invoice and line along with values copied from them;
            // ConversionFactor passes through ProductUnitConversionService.NormalizeFactor first.
            return new SalesReturnLookupResult
            {
                Found = true,
                SalesInvoiceId = hit.invoice.Id,
                SalesInvoiceItemId = hit.item.Id,
                InvoiceNo = hit.invoice.InvoiceNo,
                InvoiceDate = hit.invoice.InvoiceDate,
                OrigQty = hit.item.Qty,
                OrigFreeQty = hit.item.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(hit.item.ConversionFactor),
                Mrp = hit.item.Mrp,
                ExpiryDate = hit.item.ExpiryDate,
                Rate = hit.item.Rate,
                Disc1 = hit.item.Discount1,
                Disc2 = hit.item.Discount2,
                Disc4 = hit.item.Discount4,
                SchemeSaleQty = hit.item.SchemeQty,
                SchemeFreeQty = hit.item.SchemeFreeQty,
                SchemeApplicationMode = hit.item.SchemeApplicationMode,
                IsSchemeClaim = hit.item.IsSchemeClaim,
                SchemeDiscountAmount = hit.item.SchemeDiscountAmount,
                SchemeDespatchFreeQty = hit.item.SchemeDespatchFreeQty,
                GstRate = hit.item.GSTRate,
                ProductName = productName
            };
        }
        /// <summary>Retail counter counterpart of <see cref="LookupAsync"/>: the sales invoice line sold to this patient for product+batch (latest wins).</summary>
        public async Task<SalesReturnLookupResult> LookupForRetailPatientAsync(int retailPatientId, int productId, string batchNo)
        {
            // Same guards and empty result as LookupAsync, with the retail patient id taking the
            // place of the party id.
            if (retailPatientId <= 0 || productId <= 0 || string.IsNullOrWhiteSpace(batchNo))
                return new SalesReturnLookupResult { Found = false };

            var normalizedBatch = batchNo.Trim();

            using var yearCtx = _databaseManager.GetUnfilteredYearContext();

            // Restricted to retail-sale invoices for the patient; newest-first order makes the
            // first match below the latest sale.
            var candidates = await (from item in yearCtx.SalesInvoiceItems.AsNoTracking()
                                    join invoice in yearCtx.SalesInvoices.AsNoTracking()
                                      on item.SalesInvoiceId equals invoice.Id
                                    where invoice.IsRetailSale
                                       && invoice.RetailPatientId == retailPatientId
                                       && item.ProductId == productId
                                       && item.BatchNo != null
                                       && item.BatchNo != ""
                                    orderby invoice.InvoiceDate descending, invoice.Id descending
                                    select new { item, invoice }).ToListAsync();

            // Uses the same match rule as LookupAsync: trimmed and case-insensitive.
            var hit = candidates.FirstOrDefault(x => string.Equals(
                (x.item.BatchNo ?? string.Empty).Trim(),
                normalizedBatch,
                StringComparison.OrdinalIgnoreCase));

            if (hit == null)
                return new SalesReturnLookupResult { Found = false };

            var productName = string.Empty;
            // Queried only after a match, as in LookupAsync; a missing product gives an empty
            // name.
            using (var masterCtx = _databaseManager.GetMasterContext())
            {
                productName = await masterCtx.Products.AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => p.ItemName)
                    .FirstOrDefaultAsync() ?? string.Empty;
            }

            // Field for field the same mapping as LookupAsync, so a change to one result shape
            // needs the same change in the other.
            return new SalesReturnLookupResult
            {
                Found = true,
                SalesInvoiceId = hit.invoice.Id,
                SalesInvoiceItemId = hit.item.Id,
                InvoiceNo = hit.invoice.InvoiceNo,
                InvoiceDate = hit.invoice.InvoiceDate,
                OrigQty = hit.item.Qty,
                OrigFreeQty = hit.item.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(hit.item.ConversionFactor),
                Mrp = hit.item.Mrp,
                ExpiryDate = hit.item.ExpiryDate,
                Rate = hit.item.Rate,
                Disc1 = hit.item.Discount1,
                Disc2 = hit.item.Discount2,
                Disc4 = hit.item.Discount4,
                SchemeSaleQty = hit.item.SchemeQty,
                SchemeFreeQty = hit.item.SchemeFreeQty,
                SchemeApplicationMode = hit.item.SchemeApplicationMode,
                IsSchemeClaim = hit.item.IsSchemeClaim,
                SchemeDiscountAmount = hit.item.SchemeDiscountAmount,
                SchemeDespatchFreeQty = hit.item.SchemeDespatchFreeQty,
                GstRate = hit.item.GSTRate,
                ProductName = productName
            };
        }
    }
}
