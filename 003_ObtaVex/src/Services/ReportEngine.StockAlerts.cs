/*
 * Builds three stock reports from a year-specific context (batches, sales invoices) and a master
 * context (products). The expiry report joins batches to product code and name in memory. The
 * minimum-stock alert reads only master product rows. The movement report totals quantity sold per
 * product over a date range and compares it with current closing stock.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        public async Task<List<ExpiryStockRow>> GenerateExpiredStockReport(DateTime expiryUpto)
        {
            var yDb = GetYearCtx();

            // Adding one day to the date part makes the whole of expiryUpto inclusive: an input of
            // 15:30 on a day yields the following midnight, so batches expiring at any time that
            // day pass the strict less-than test.
            var cutoff = expiryUpto.Date.AddDays(1);

            var batches = await yDb.StockBatches.AsNoTracking()
                .Where(b => b.ClosingQty > 0 && b.ExpiryDate != null && b.ExpiryDate < cutoff)
                .OrderBy(b => b.ExpiryDate).ToListAsync();

            // Product details come from the master context, so they are fetched once for the
            // distinct ids and joined below; a batch whose product is not found gets empty code
            // and name.
            var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
            var products = await GetMasterCtx().Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.ItemName });

            return batches.Select(b => new ExpiryStockRow(
                products.TryGetValue(b.ProductId, out var p) ? p.Code : "",
                products.TryGetValue(b.ProductId, out var p2) ? p2.ItemName : "",
                b.BatchNo, b.ExpiryDate, b.ClosingQty, b.PurchaseRate, b.MRP,
                b.ClosingQty * b.PurchaseRate)).ToList();
        }

        public async Task<List<MinStockAlertRow>> GetMinStockAlertAsync()
        {
            var mDb = GetMasterCtx();

            var products = await mDb.Products.AsNoTracking()
                .Where(p => p.IsActive && p.MinStock > 0
                         && p.ClosingQty < p.MinStock)
                .ToListAsync();

            // Given the filter, Shortage is always positive, e.g. MinStock 10 and ClosingQty 4
            // give 6.
            return products.Select(p => new MinStockAlertRow
            {
                ProductId = p.Id,
                ProductCode = p.Code,
                ProductName = p.ItemName,
                ClosingQty = p.ClosingQty,
                MinStock = p.MinStock,
                ReorderLevel = p.ReorderLevel,
                Shortage = p.MinStock - p.ClosingQty
            }).ToList();
        }

        public async Task<List<MovingItemRow>> GetFastSlowMovingAsync(DateTime from, DateTime to)
        {
            var yDb = GetYearCtx();
            var mDb = GetMasterCtx();

            var sales = await yDb.SalesInvoiceItems.AsNoTracking().ToListAsync();

            var validInvIds = await yDb.SalesInvoices.AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to)
                .Select(s => s.Id).ToListAsync();

            // Sales lines are matched to in-range invoices in memory, then quantities are summed
            // per product.
            var salesMap = sales.Where(s => validInvIds.Contains(s.SalesInvoiceId))
                .GroupBy(s => s.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Qty));

            var products = await mDb.Products.AsNoTracking()
                .Where(p => p.IsActive && p.ClosingQty > 0)
                .ToListAsync();

            // A range shorter than one day still counts as one day.
            double days = Math.Max(1, (to - from).TotalDays);
            return products.Select(p => {
                decimal totalSales = salesMap.TryGetValue(p.Id, out var s) ? s : 0;
                decimal avgStock = p.ClosingQty;
                // Turnover is quantity sold divided by current closing stock: 30 sold against 10
                // on hand over 60 days gives ratio 3, "Moderate", and DaysInStock 20; a product
                // with no sales gets ratio 0 and DaysInStock equal to the full day count.
                decimal ratio = avgStock > 0 ? totalSales / avgStock : 0;

                return new MovingItemRow {
                    ProductCode = p.Code,
                    ProductName = p.ItemName,
                    TotalSales = totalSales,
                    AvgStock = avgStock,
                    TurnoverRatio = ratio,
                    DaysInStock = avgStock > 0 ? (int)((decimal)days / (ratio > 0 ? ratio : 1)) : 0,
                    Category = ratio > 5 ? "Fast" : (ratio > 1 ? "Moderate" : "Slow"),
                };
            }).OrderByDescending(r => r.TurnoverRatio).ToList();
        }
    }
}
