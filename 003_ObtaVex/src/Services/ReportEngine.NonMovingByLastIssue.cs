/*
 * Reports products that still hold stock but have had no Return-type transaction since a cutoff a
 * given number of days back. One grouped query gives the latest non-reversed Return date per
 * product, and then every product is loaded. A separate balance query per product keeps only
 * products with a positive closing quantity.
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
        public async Task<List<ObtaVex.Models.DTOs.NonMovingStockRow>> GetNonMovingStockAsync(int days)
        {
            // Negative days are treated as 0, which puts the cutoff at today; days = 90 puts it 90
            // days before today.
            var cutoff = DateTime.Today.AddDays(-Math.Max(days, 0));
            var master = GetMasterCtx();

            // Last issue date per product from Return transactions.
            var lastIssueByProduct = await GetYearCtx().Transactions.AsNoTracking()
                .Where(t => t.TransactionType == ObtaVex.Models.TransactionType.Return && !t.IsReversed)
                .GroupBy(t => t.ProductId)
                .Select(g => new { ProductId = g.Key, LastIssue = g.Max(t => t.ReceivedDate) })
                .ToDictionaryAsync(x => x.ProductId, x => x.LastIssue);

            // Products with a current balance, but no recent movement.
            var products = await master.Products.AsNoTracking()
                .ToListAsync();

            var result = new List<ObtaVex.Models.DTOs.NonMovingStockRow>();
            foreach (var p in products)
            {
                var balance = await GetYearCtx().StockBatches.AsNoTracking()
                    .Where(b => b.ProductId == p.Id && b.ClosingQty > 0)
                    .SumAsync(b => (decimal?)b.ClosingQty) ?? 0;
                if (balance <= 0) continue;

                var lastIssue = lastIssueByProduct.TryGetValue(p.Id, out var d) ? d : (DateTime?)null;
                // A product qualifies when it has no such transaction or when its latest one falls
                // strictly before the cutoff. A date exactly on the cutoff is left out.
                if (lastIssue == null || lastIssue < cutoff)
                {
                    // DaysInStock counts whole days since the last transaction, or since the
                    // product was created when there is none. A product last moved 100 days ago,
                    // with days = 90, appears with 100.
                    result.Add(new ObtaVex.Models.DTOs.NonMovingStockRow
                    {
                        ProductCode   = p.Code,
                        ProductName   = p.ItemName,
                        StockQty      = balance,
                        LastIssueDate = lastIssue,
                        DaysInStock   = lastIssue == null
                            ? (int)(DateTime.Now - p.CreatedAt).TotalDays
                            : (int)(DateTime.Today - lastIssue.Value).TotalDays,
                    });
                }
            }
            return result;
        }
    }
}
