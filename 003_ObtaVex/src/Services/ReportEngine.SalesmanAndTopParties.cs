using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    /// <summary>
    /// Master Reports engine — sales register compute, salesman performance, top parties, etc.
    /// </summary>
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Sales-team performance: totals rung on each salesman's invoices in the date
        /// range, by header (not line) amounts so the numbers reconcile with the bills
        /// a rep actually delivered. Salesman names come from master; one batched name
        /// lookup, no N+1.
        /// </summary>
        public async Task<List<SalesmanPerformanceRow>> GetSalesmanPerformanceAsync(DateTime from, DateTime to)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Invoices with no salesman are left out, so these totals can be lower than the
            // register's sales total.
            var rows = await yearCtx.SalesInvoices.AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to && s.SalesmanId.HasValue)
                .GroupBy(s => s.SalesmanId!.Value)
                .Select(g => new
                {
                    SalesmanId = g.Key,
                    TotalSales = g.Sum(s => s.NetTotal),
                    InvoiceCount = g.Count()
                })
                .ToListAsync();

            var salesmanIds = rows.Select(s => s.SalesmanId).ToList();
            var salesmen = await masterCtx.Salesmen.AsNoTracking()
                .Where(s => salesmanIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name);

            return rows
                .Select(r => new SalesmanPerformanceRow
                {
                    SalesmanName = salesmen.TryGetValue(r.SalesmanId, out var name) ? name : $"Salesman #{r.SalesmanId}",
                    TotalSales = r.TotalSales,
                    InvoiceCount = r.InvoiceCount
                })
                .OrderByDescending(r => r.TotalSales)
                .ToList();
        }

        /// <summary>
        /// Top-N parties ranked by net sales in the date range. The ranking and the
        /// Take(topN) run in the query; party codes and names come from master in one
        /// batched lookup.
        /// </summary>
        public async Task<List<TopNRow>> GetTopNPartiesAsync(DateTime from, DateTime to, int topN)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Ordering happens before Take, so the database returns the highest totals. A topN of
            // 0 yields an empty list.
            var rollup = await yearCtx.SalesInvoices.AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to)
                .GroupBy(s => s.PartyId)
                .Select(g => new { PartyId = g.Key, TotalAmount = g.Sum(s => s.NetTotal), Count = g.Count() })
                .OrderByDescending(r => r.TotalAmount)
                .Take(topN)
                .ToListAsync();

            var partyIds = rollup.Select(s => s.PartyId).ToList();
            var parties = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => new { p.Code, p.Name });

            return rollup
                .Select(s => new TopNRow
                {
                    PartyCode = parties.TryGetValue(s.PartyId, out var p) ? p.Code : $"#{s.PartyId}",
                    PartyName = parties.TryGetValue(s.PartyId, out var q) ? q.Name : $"Party #{s.PartyId}",
                    TotalAmount = s.TotalAmount,
                    InvoiceCount = s.Count
                })
                .ToList();
        }
    }
}
