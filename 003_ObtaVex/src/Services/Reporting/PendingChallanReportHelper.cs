/*
 * Gathers the still-pending part of sales and purchase challans (status Open or
 * PartiallyConverted, with item PendingQty above zero) for reports, reading everything with
 * AsNoTracking. Line-level results reach the caller in one of two ways: through an applyRow
 * callback, one call per item, or as per-product dictionaries. In both, free quantity and amount
 * are scaled by the pending share of each line. Document-level results come as
 * PendingChallanDocumentTotals per challan. The per-party sums are built by calling the document
 * methods and grouping their output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services.Reporting;

public static class PendingChallanReportHelper
{
    /// <summary>
    /// Returns true if any of the three flags is set; a null StockSalesStatement counts as false.
    /// </summary>
    public static bool IsIncludePendingChallan(ReportRunOptions options) =>
        options.IncludePendingChallan || options.Filter.IncludePendingChallan || (options.StockSalesStatement?.IncludePendingChallan ?? false);

    public static bool IsIncludePendingChallan(ReportFilter filter) => filter.IncludePendingChallan;

    public static async Task AddPendingSalesChallansAsync(
        YearDbContext year,
        IReadOnlyList<int> productIds,
        DateTime from,
        DateTime to,
        Action<int, string, decimal, decimal, decimal, decimal, decimal, decimal> applyRow)
    {
        // An empty product list means nothing is reported, so the query is skipped; this differs
        // from the ByProduct methods, where an empty list means all products.
        if (productIds.Count == 0) return;
        // The join keeps only item columns and serves purely as a filter on the parent challan's
        // status and date; `to` is compared with <=, so when `to` is midnight, later challans on
        // that day fall outside.
        var rows = await year.SalesChallanItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId) && i.PendingQty > 0)
            .Join(year.SalesChallans.AsNoTracking().Where(c =>
                    (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted) &&
                    c.ChallanDate >= from && c.ChallanDate <= to),
                i => i.SalesChallanId, c => c.Id, (i, _) => i)
            .Select(i => new { i.ProductId, i.BatchNo, i.Qty, i.FreeQty, i.PendingQty, i.Amount, i.SaleRate1, i.Discount })
            .ToListAsync();
        foreach (var r in rows)
        {
            // The query already requires PendingQty > 0, so out_ is the pending quantity here.
            var out_ = r.PendingQty > 0 ? r.PendingQty : r.Qty;
            if (out_ <= 0) continue;
            // Scales the line to its pending share, for example Qty 10, PendingQty 4 gives ratio
            // 0.4, so FreeQty 2 becomes 0.8 and Amount 500 becomes 200; a zero Qty falls back to
            // ratio 1 to avoid dividing by zero.
            var ratio = r.Qty > 0 ? out_ / r.Qty : 1m;
            var freeQty = r.FreeQty * ratio;
            // Amount and discount are prorated, the seventh argument is always zero, and the last
            // one is pending quantity times SaleRate1 rather than a stored amount.
            applyRow(r.ProductId, r.BatchNo, out_, freeQty, r.Amount * ratio, r.Discount * ratio, 0, out_ * r.SaleRate1);
        }
    }

    public static async Task AddPendingPurchaseChallansAsync(
        YearDbContext year,
        IReadOnlyList<int> productIds,
        DateTime from,
        DateTime to,
        Action<int, string, decimal, decimal, decimal> applyRow)
    {
        // Same empty-list short circuit as the sales version; the callback here takes only
        // product, batch, quantity, free quantity and prorated amount.
        if (productIds.Count == 0) return;
        var rows = await year.PurchaseChallanItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId) && i.PendingQty > 0)
            .Join(year.PurchaseChallans.AsNoTracking().Where(c =>
                    (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted) &&
                    c.ChallanDate >= from && c.ChallanDate <= to),
                i => i.PurchaseChallanId, c => c.Id, (i, _) => i)
            .Select(i => new { i.ProductId, i.BatchNo, i.Qty, i.FreeQty, i.PendingQty, i.Amount })
            .ToListAsync();
        foreach (var r in rows)
        {
            // Same proration as the sales loop: quantity is the pending quantity, and free and
            // amount are multiplied by PendingQty / Qty.
            var out_ = r.PendingQty > 0 ? r.PendingQty : r.Qty;
            if (out_ <= 0) continue;
            var ratio = r.Qty > 0 ? out_ / r.Qty : 1m;
            var freeQty = r.FreeQty * ratio;
            applyRow(r.ProductId, r.BatchNo, out_, freeQty, r.Amount * ratio);
        }
    }

    public static async Task<Dictionary<int, (decimal Qty, decimal Free, decimal Amount)>> GetPendingSalesByProductAsync(
        YearDbContext year, DateTime from, DateTime to, IReadOnlyList<int>? productIds = null)
    {
        // Collects per-product totals of pending quantity, prorated free quantity and prorated
        // amount, with batches merged.
        var map = new Dictionary<int, (decimal Qty, decimal Free, decimal Amount)>();
        var q = year.SalesChallanItems.AsNoTracking()
            .Where(i => i.PendingQty > 0);
        // Null or empty productIds leaves the query unfiltered, so every product with pending
        // sales challan lines is returned.
        if (productIds != null && productIds.Count > 0)
            q = q.Where(i => productIds.Contains(i.ProductId));
        var rows = await q
            .Join(year.SalesChallans.AsNoTracking().Where(c =>
                    (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted) &&
                    c.ChallanDate >= from && c.ChallanDate <= to),
                i => i.SalesChallanId, c => c.Id, (i, _) => i)
            .Select(i => new { i.ProductId, i.Qty, i.FreeQty, i.PendingQty, i.Amount })
            .ToListAsync();
        foreach (var r in rows)
        {
            var out_ = r.PendingQty > 0 ? r.PendingQty : r.Qty;
            if (out_ <= 0) continue;
            var ratio = r.Qty > 0 ? out_ / r.Qty : 1m;
            // The first line for a product starts from a zero tuple, and later lines add onto it,
            // for example two lines with pending 4 and 6 give Qty 10.
            if (!map.TryGetValue(r.ProductId, out var cur))
                cur = (0, 0, 0);
            map[r.ProductId] = (cur.Qty + out_, cur.Free + r.FreeQty * ratio, cur.Amount + r.Amount * ratio);
        }
        return map;
    }

    public static async Task<Dictionary<int, (decimal Qty, decimal Free, decimal Amount)>> GetPendingPurchaseByProductAsync(
        YearDbContext year, DateTime from, DateTime to, IReadOnlyList<int>? productIds = null)
    {
        // Mirror of the sales aggregation over purchase challan items and headers.
        var map = new Dictionary<int, (decimal Qty, decimal Free, decimal Amount)>();
        var q = year.PurchaseChallanItems.AsNoTracking()
            .Where(i => i.PendingQty > 0);
        // As with sales, a null or empty list means no product filter.
        if (productIds != null && productIds.Count > 0)
            q = q.Where(i => productIds.Contains(i.ProductId));
        var rows = await q
            .Join(year.PurchaseChallans.AsNoTracking().Where(c =>
                    (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted) &&
                    c.ChallanDate >= from && c.ChallanDate <= to),
                i => i.PurchaseChallanId, c => c.Id, (i, _) => i)
            .Select(i => new { i.ProductId, i.Qty, i.FreeQty, i.PendingQty, i.Amount })
            .ToListAsync();
        foreach (var r in rows)
        {
            var out_ = r.PendingQty > 0 ? r.PendingQty : r.Qty;
            if (out_ <= 0) continue;
            var ratio = r.Qty > 0 ? out_ / r.Qty : 1m;
            if (!map.TryGetValue(r.ProductId, out var cur))
                cur = (0, 0, 0);
            // A product appears in the map only if it has at least one pending line in range;
            // absent products have no key, not a zero entry.
            map[r.ProductId] = (cur.Qty + out_, cur.Free + r.FreeQty * ratio, cur.Amount + r.Amount * ratio);
        }
        return map;
    }

    /// <summary>Pending (open/partial) sales challans in date range.</summary>
    public static async Task<List<PendingChallanDocumentTotals>> GetPendingSalesDocumentsAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        IReadOnlyList<int>? partyIds = null)
    {
        // Uses an exclusive upper bound at the start of the day after `to`, so a challan timed
        // during the `to` day is included, unlike the product-level methods above.
        var toExclusive = to.Date.AddDays(1);
        IQueryable<SalesChallan> q = year.SalesChallans.AsNoTracking()
            .Include(c => c.Items)
            .Where(c => (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted)
                        && c.ChallanDate >= from && c.ChallanDate < toExclusive);
        // Null or empty partyIds means all parties.
        if (partyIds != null && partyIds.Count > 0)
            q = q.Where(c => partyIds.Contains(c.PartyId));

        // Items are loaded with each challan because the builder needs every line to count pending
        // and total quantities.
        var list = await q.ToListAsync();
        // Challans whose lines have no pending quantity produce null and are dropped before the
        // cast.
        return list
            .Select(BuildSalesDocumentTotals)
            .Where(t => t != null)
            .Cast<PendingChallanDocumentTotals>()
            .ToList();
    }

    /// <summary>Pending (open/partial) purchase challans in date range.</summary>
    public static async Task<List<PendingChallanDocumentTotals>> GetPendingPurchaseDocumentsAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        IReadOnlyList<int>? partyIds = null)
    {
        // Same inclusive whole-day window as the sales document query.
        var toExclusive = to.Date.AddDays(1);
        IQueryable<PurchaseChallan> q = year.PurchaseChallans.AsNoTracking()
            .Include(c => c.Items)
            .Where(c => (c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted)
                        && c.ChallanDate >= from && c.ChallanDate < toExclusive);
        if (partyIds != null && partyIds.Count > 0)
            q = q.Where(c => partyIds.Contains(c.PartyId));

        var list = await q.ToListAsync();
        return list
            .Select(BuildPurchaseDocumentTotals)
            .Where(t => t != null)
            .Cast<PendingChallanDocumentTotals>()
            .ToList();
    }

    /// <summary>
    /// Groups the pending sales documents by party and sums their PendingNetTotal; parties without
    /// pending documents get no key.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> GetPendingSalesAmountByPartyAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        IReadOnlyList<int>? partyIds = null)
    {
        var docs = await GetPendingSalesDocumentsAsync(year, from, to, partyIds);
        return docs.GroupBy(d => d.PartyId).ToDictionary(g => g.Key, g => g.Sum(d => d.PendingNetTotal));
    }

    /// <summary>
    /// Purchase counterpart, built on GetPendingPurchaseDocumentsAsync with the same grouping.
    /// </summary>
    public static async Task<Dictionary<int, decimal>> GetPendingPurchaseAmountByPartyAsync(
        YearDbContext year,
        DateTime from,
        DateTime to,
        IReadOnlyList<int>? partyIds = null)
    {
        var docs = await GetPendingPurchaseDocumentsAsync(year, from, to, partyIds);
        return docs.GroupBy(d => d.PartyId).ToDictionary(g => g.Key, g => g.Sum(d => d.PendingNetTotal));
    }

    private static PendingChallanDocumentTotals? BuildSalesDocumentTotals(SalesChallan challan)
    {
        // Keeps the lines that still have pending quantity; none of them means the challan is not
        // reported.
        var pendingLines = challan.Items.Where(i => i.PendingQty > 0).ToList();
        if (pendingLines.Count == 0) return null;
        var pendingQty = pendingLines.Sum(i => i.PendingQty);
        // TotalQty sums every line, pending or not, so PendingQty / TotalQty gives the share still
        // open; the header money fields are copied whole, not prorated.
        var totalQty = challan.Items.Sum(i => i.Qty);
        return new PendingChallanDocumentTotals
        {
            DocumentId = challan.Id,
            DocumentNo = challan.ChallanNo,
            DocumentDate = challan.ChallanDate,
            PartyId = challan.PartyId,
            SalesmanId = challan.SalesmanId,
            Remarks = challan.Remarks,
            DispatchThrough = challan.DispatchThrough,
            PendingQty = pendingQty,
            TotalQty = totalQty,
            SubTotal = challan.SubTotal,
            Discount = challan.Discount,
            GstAmount = challan.GSTAmount,
            NetTotal = challan.NetTotal
        };
    }

    /// <summary>
    /// Like the sales builder, except that SalesmanId and DispatchThrough are not set.
    /// </summary>
    private static PendingChallanDocumentTotals? BuildPurchaseDocumentTotals(PurchaseChallan challan)
    {
        // A challan with no items returns null before any sums are taken.
        if (challan.Items.Count == 0) return null;
        var pendingLines = challan.Items.Where(i => i.PendingQty > 0).ToList();
        if (pendingLines.Count == 0) return null;
        var pendingQty = pendingLines.Sum(i => i.PendingQty);
        var totalQty = challan.Items.Sum(i => i.Qty);
        return new PendingChallanDocumentTotals
        {
            DocumentId = challan.Id,
            DocumentNo = challan.ChallanNo,
            DocumentDate = challan.ChallanDate,
            PartyId = challan.PartyId,
            Remarks = challan.Remarks,
            PendingQty = pendingQty,
            TotalQty = totalQty,
            SubTotal = challan.SubTotal,
            Discount = challan.Discount,
            GstAmount = challan.GSTAmount,
            NetTotal = challan.NetTotal
        };
    }
}
