/*
 * Builds the Stock section of the dashboard from live batch balances in the year context and
 * product settings in the master context. Several aggregate queries run first, all derived from
 * one filtered batch query. Their results feed the headline metrics, two top-ten rankings, two bar
 * charts and a 15-row detail list of the earliest-expiring batches. Each query is awaited before
 * the next starts, because an EF Core context does not allow overlapping operations.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<DashboardSectionData> GetStockAsync(MasterDbContext master, YearDbContext year, DateTime asOf, int nearExpiryDays)
    {
        // A batch counts as having stock when either primary or free quantity is positive. A batch
        // with primary 5 and free −2 is therefore counted both here and among the negative
        // batches. Casting the sums to nullable decimal makes an empty set give null, which
        // becomes 0. Null expiry dates fail both date comparisons, so they are counted as neither
        // near nor expired. The near list keeps expired batches too, earliest first. Reorder rows
        // sort by closing minus minimum, so closing 2 against minimum 10 (−8) ranks above 5
        // against 6 (−1).
        var withStock = year.StockBatches.AsNoTracking().Where(b => b.ClosingQty > 0 || b.ClosingFreeQty > 0); var batchesWithStock = await withStock.CountAsync(); var qtyWithStock = await withStock.SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty)) ?? 0m; var value = await withStock.SumAsync(b => (decimal?)((b.ClosingQty + b.ClosingFreeQty) * b.NPR)) ?? 0m; var negativeQuery = year.StockBatches.AsNoTracking().Where(b => b.ClosingQty < 0 || b.ClosingFreeQty < 0); var negative = await negativeQuery.CountAsync(); var cutoff = asOf.AddDays(nearExpiryDays); var nearBatches = await withStock.Where(b => b.ExpiryDate >= asOf && b.ExpiryDate <= cutoff).CountAsync(); var expiredBatches = await withStock.Where(b => b.ExpiryDate < asOf).CountAsync(); var belowMin = await master.Products.AsNoTracking().Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock).CountAsync(); var near = await withStock.Where(b => b.ExpiryDate <= cutoff && b.ExpiryDate != null).OrderBy(b => b.ExpiryDate).Take(10).Select(b => new { b.ProductId, b.BatchNo, b.ExpiryDate, Qty = (b.ClosingQty + b.ClosingFreeQty) }).ToListAsync(); var names = await ProductNamesAsync(master, near.Select(b => b.ProductId)); var below = await master.Products.AsNoTracking().Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock).OrderBy(p => p.ClosingQty - p.MinStock).Take(10).Select(p => new { p.ItemName, p.ClosingQty, p.MinStock }).ToListAsync();
        // The last argument of each metric links it to its drill-down key, which the charts and
        // rows reuse.
        var metrics = new[] { Number("Batches with stock", batchesWithStock, "Primary/free > 0; includes locked/held", "StockSummary"), Quantity("Physical on hand", qtyWithStock, "Primary + free, including held stock", "StockSummary"), Money("NPR value", value, "Current batch closing × NPR", "StockValuation"), Number("Near expiry", nearBatches, $"0–{nearExpiryDays} days; batches with stock", "NearExpiry"), Number("Expired", expiredBatches, "Expired batches with stock", "ExpiredStock"), Number("Negative batches", negative, "Primary or free below zero", "NegativeStock"), Number("Below minimum", belowMin, "Active items", "MinStockAlert") };
        var expiryRanking = Ranking("Expiry exposure", "Earliest expired / near-expiry batches", "NearExpiry", near.Select(b =>
        {
            // Products missing from the name lookup show as "Item #" plus their id.
            var ps = names.GetValueOrDefault(b.ProductId, $"Item #{b.ProductId}");
            // A batch without an expiry date shows a dash instead of a date.
            var exp = b.ExpiryDate is DateTime d ? d.ToString("dd MMM yyyy") : "—";
            return new DashboardRank($"{ps} · {b.BatchNo}", $"Exp {exp} · qty {b.Qty:N2}", "NearExpiry");
        }));
        var reorderRanking = Ranking("Reorder attention", "Largest gap to minimum", "MinStockAlert", below.Select(p => new DashboardRank(p.ItemName, $"{p.ClosingQty:N2} / min {p.MinStock:N2}", "MinStockAlert")));
        // The note and subtitle tell users that changing the financial year does not change these
        // live figures.
        var note = $"Stock batches are shared live balances (including locked/held batches), NOT an FY closing snapshot; near expiry follows Settings ({nearExpiryDays} days).";
        var data = Data("Stock", asOf, metrics, expiryRanking, reorderRanking, note, $"Shared live stock · expiry as at {asOf:dd MMM yyyy} · changing FY does not backdate inventory");
        // When nearExpiryDays is at least 30, the four buckets split all stocked batches: expired,
        // asOf to asOf+30, after that up to the cutoff, and null or later. For example, with 60
        // days and asOf 1 Jan, a batch expiring 15 Feb falls in the second window.
        var d30 = asOf.AddDays(30); var expiredQuery = withStock.Where(b => b.ExpiryDate < asOf); var expiredQty = await expiredQuery.SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty)) ?? 0m; var bucket30Query = withStock.Where(b => b.ExpiryDate >= asOf && b.ExpiryDate <= d30); var bucket30Qty = await bucket30Query.SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty)) ?? 0m; var bucket60Qty = await withStock.Where(b => b.ExpiryDate > d30 && b.ExpiryDate <= cutoff).SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty)) ?? 0m; var noneQty = await withStock.Where(b => b.ExpiryDate == null || b.ExpiryDate > cutoff).SumAsync(b => (decimal?)(b.ClosingQty + b.ClosingFreeQty)) ?? 0m; var nearDetail = await withStock.Where(b => b.ExpiryDate != null && b.ExpiryDate <= cutoff).OrderBy(b => b.ExpiryDate).Take(15).Select(b => new { b.ProductId, b.BatchNo, b.ExpiryDate, Qty = (b.ClosingQty + b.ClosingFreeQty) }).ToListAsync(); var nearNames = await ProductNamesAsync(master, nearDetail.Select(b => b.ProductId));
        // The third bucket label uses the configured day count, because the range between d30 and
        // the cutoff depends on the settings.
        return WithVisuals(data, [
            Chart("Stock by expiry bucket", "Primary + free quantity on hand", DashboardChartKind.Bar, [new("Expired", expiredQty, "ExpiredStock"), new("≤30d", bucket30Qty, "NearExpiry"), new($"≤{nearExpiryDays}d", bucket60Qty, "NearExpiry"), new("Later / none", noneQty, "StockSummary")], "NearExpiry"),
            Chart("Attention counts", "Batch / item warnings", DashboardChartKind.Bar, [new("Near expiry", nearBatches, "NearExpiry"), new("Expired", expiredBatches, "ExpiredStock"), new("Negative", negative, "NegativeStock"), new("Below min", belowMin, "MinStockAlert")], "StockSummary")], [.. nearDetail.Select(b =>
            {
                // Names come from a second lookup, because the detail list holds 15 batches rather
                // than 10.
                var p = nearNames.GetValueOrDefault(b.ProductId, $"Item #{b.ProductId}");
                // Bands mirror the chart buckets; nearDetail excludes null expiries and dates past the
                // cutoff, so the "Later" and "No expiry" branches apply only if that filter
                // changes.
                var band = b.ExpiryDate is DateTime e ? e < asOf ? "Expired" : e <= d30 ? "0–30 days" : e <= cutoff ? $"To {(cutoff - asOf).Days}d" : "Later" : "No expiry";
                // (cutoff − asOf).Days equals nearExpiryDays, because the cutoff was made with
                // AddDays on asOf.
                return new DashboardDetailRow($"{p} · {b.BatchNo}", $"{band} · qty {b.Qty:N2}", b.ExpiryDate is DateTime x ? x.ToString("dd MMM yyyy") : "—", "Near expiry", "NearExpiry");
            })], "Near-expiry / expired batches", false);
    }
}
