/*
 * Lists active products that still hold stock but have not sold within an idle window. Sales come
 * from the year database and products from the master database, so the latest sale date per
 * product is loaded into a dictionary and matched to products in memory. Products never sold count
 * as idle and get 999 days, which sorts them first.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        public async Task<List<NonMovingStockRow>> GetNonMovingStockAsync(int days)
        {
            using var ctx = GetYearCtx();
            using var masterCtx = GetMasterCtx();

            var today = DateTime.Today;
            // A zero or negative days argument falls back to the default idle window from
            // StockReportRules.
            var idleDays = days > 0 ? days : StockReportRules.DefaultIdleDays;

            // Maps each product to its most recent invoice date; a product with no invoice line in
            // this year is absent from the dictionary.
            var lastSaleDates = await (from si in ctx.SalesInvoiceItems.AsNoTracking()
                                       join s in ctx.SalesInvoices.AsNoTracking()
                                             on si.SalesInvoiceId equals s.Id
                                       select new { si.ProductId, s.InvoiceDate })
                                    .GroupBy(x => x.ProductId)
                                    .Select(g => new { ProductId = g.Key, LastDate = g.Max(x => x.InvoiceDate) })
                                    .ToDictionaryAsync(x => x.ProductId, x => x.LastDate);

            var products = await masterCtx.Products.AsNoTracking()
                .Include(p => p.CompanyDivision).ThenInclude(d => d.MainCompany)
                .Where(p => p.IsActive && p.ClosingQty > 0)
                .ToListAsync();

            var result = products
                .Where(p =>
                {
                    // A missing key leaves lastSale at default(DateTime), which marks the product
                    // as never sold. For example, with idleDays 90, a last sale 100 days before
                    // today keeps the product, while one 30 days ago drops it.
                    lastSaleDates.TryGetValue(p.Id, out var lastSale);
                    return lastSale == default ||
                           (today - lastSale).TotalDays >= idleDays;
                })
                .Select(p =>
                {
                    // The lookup is repeated because the filter's value is not carried into the
                    // projection.
                    lastSaleDates.TryGetValue(p.Id, out var lastSale);
                    return new NonMovingStockRow
                    {
                        ProductName = p.ItemName,
                        BatchNumber = "-",
                        CompanyName = p.CompanyDivision?.MainCompany?.Name ?? "-",
                        RackLocation = p.Rack ?? "-",
                        ClosingQty = p.ClosingQty,
                        MRP = p.Mrp,
                        StockValue = p.Mrp * p.ClosingQty,
                        LastSaleDate = lastSale == default ? null : lastSale,
                        DaysSinceLastMovement = lastSale == default ? 999 : (int)(today - lastSale).TotalDays
                    };
                })
                .OrderByDescending(r => r.DaysSinceLastMovement)
                .ToList();

            return result;
        }
    }
}
