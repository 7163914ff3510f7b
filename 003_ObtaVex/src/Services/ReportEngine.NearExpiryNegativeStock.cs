/*
 * Builds two stock reports by reading batches from the per-year context, fetching code and name
 * for their distinct product ids from the master context in one query, and joining the two in
 * memory into report rows. Each row's cost value is closing quantity times purchase rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Keeps expiry strictly after today and no later than the cutoff, so batches already
        /// expired or expiring today are left out; with monthsAhead 0 the cutoff equals today and
        /// the report is empty.
        /// </summary>
        public async Task<List<ObtaVex.Models.DTOs.ExpiryStockRow>> GenerateNearExpiryReport(int monthsAhead = 3)
        {
            // Stock batches with a current balance and an expiry within the window
            // from today.
            var cutoff = DateTime.Today.AddMonths(monthsAhead);
            // Rows come back soonest-expiring first.
            var batches = await GetYearCtx().StockBatches
                .AsNoTracking()
                .Where(b => b.ClosingQty > 0 && b.ExpiryDate.HasValue
                            && b.ExpiryDate.Value <= cutoff
                            && b.ExpiryDate.Value > DateTime.Today)
                .OrderBy(b => b.ExpiryDate)
                .ToListAsync();

            // Product names/codes live in the shared MASTER database ([LAW3-W2]),
            // not the per-year DB — batch them in one query to vanish the N+1.
            var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
            // The Contains filter becomes a single IN query over the collected ids; with no
            // batches the id list is empty and the dictionary comes back empty.
            var products = await GetMasterCtx().Products
                .AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.ItemName });

            // The null-forgiving read of ExpiryDate leans on the HasValue filter above, and a
            // batch whose product isn't found still gets a row with empty code and name.
            return batches.Select(b => new ObtaVex.Models.DTOs.ExpiryStockRow
            {
                ExpiryDate  = b.ExpiryDate!.Value,
                ProductCode = products.TryGetValue(b.ProductId, out var p) ? p.Code : "",
                ProductName = products.TryGetValue(b.ProductId, out var p2) ? p2.ItemName : "",
                BatchNo     = b.BatchNo,
                Quantity    = b.ClosingQty,
                Rate        = b.PurchaseRate,
                CostValue   = b.ClosingQty * b.PurchaseRate,
            }).ToList();
        }

        /// <summary>
        /// No ordering is applied, so rows keep whatever order the database returns.
        /// </summary>
        public async Task<List<ObtaVex.Models.DTOs.NegativeStockRow>> GenerateNegativeStockReport()
        {
            // Stock batches with a NEGATIVE balance.
            var batches = await GetYearCtx().StockBatches.AsNoTracking()
                .Where(b => b.ClosingQty < 0)
                .ToListAsync();

            // Product names/codes live in the shared MASTER database ([LAW3-W2]).
            var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
            var products = await GetMasterCtx().Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.ItemName });

            // Cost value comes out negative here, for example quantity -5 at rate 20 gives -100.
            return batches.Select(b => new ObtaVex.Models.DTOs.NegativeStockRow
            {
                ProductCode = products.TryGetValue(b.ProductId, out var p) ? p.Code : "",
                ProductName = products.TryGetValue(b.ProductId, out var p2) ? p2.ItemName : "",
                BatchNo     = b.BatchNo,
                Quantity    = b.ClosingQty,
                Rate        = b.PurchaseRate,
                CostValue   = b.ClosingQty * b.PurchaseRate,
            }).ToList();
        }
    }
}
