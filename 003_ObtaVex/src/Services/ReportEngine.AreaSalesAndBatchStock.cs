/*
 * Builds two report datasets for the reporting engine: an area-wise sales summary and a per-batch
 * stock listing. Each method first loads its rows from the context returned by GetYearCtx. It then
 * collects the distinct ids those rows reference. It fetches the matching names from the context
 * returned by GetMasterCtx in one query, and joins them in memory through dictionaries.
 */
using System.Collections.Concurrent;
using System.Printing;
using System.Windows;
using FastReport;
using FastReport.Export.PdfSimple;
using FastReport.Utils;
using MimeKit;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Dapper;
using Npgsql;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Printing;
using ObtaVex.Services.Reporting;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Area-wise sales summary: groups the sales invoices selected by the
        /// report filter by the area of their party, optionally adding pending challans.
        /// </summary>
        public async Task<AreaSummaryReportData> GenerateAreaWiseSales(ReportFilter filter)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // The date range is inclusive at both ends. ApplyStockOnlySales narrows the query
            // further, using the series choice taken from the filter, before it runs.
            var invoices = await ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking()
                .Where(si => si.InvoiceDate >= filter.FromDate && si.InvoiceDate <= filter.ToDate), SeriesDocumentChoice.From(filter))
                .ToListAsync();

            var partyIds = invoices.Select(i => i.PartyId).Distinct().ToList();
            // Only parties that have an AreaId are loaded, so a party without an area never
            // appears in partyToArea.
            var partyAreas = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id) && p.AreaId.HasValue)
                .Select(p => new { p.Id, p.AreaId })
                .ToListAsync();

            var areaIds = partyAreas.Where(pa => pa.AreaId.HasValue).Select(pa => pa.AreaId!.Value).Distinct().ToList();
            var areas = await masterCtx.Areas.AsNoTracking()
                .Where(a => areaIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name);

            var partyToArea = partyAreas.ToDictionary(pa => pa.Id, pa => pa.AreaId);

            // Invoices are grouped by area name, not id. They fall under "Unassigned" when their
            // party has no area or the area id is not among the loaded Areas.
            var byArea = invoices.GroupBy(i =>
                partyToArea.TryGetValue(i.PartyId, out var areaId) && areaId.HasValue && areas.ContainsKey(areaId.Value)
                    ? areas[areaId.Value]
                    : "Unassigned");

            var data = new AreaSummaryReportData { FromDate = filter.FromDate, ToDate = filter.ToDate };
            // Groups are ordered by their net total, largest first, and PartyCount counts each
            // party once per area.
            foreach (var g in byArea.OrderByDescending(g => g.Sum(i => i.NetTotal)))
            {
                data.Entries.Add(new AreaSummaryEntry
                {
                    AreaName = g.Key,
                    PartyCount = g.Select(i => i.PartyId).Distinct().Count(),
                    InvoiceCount = g.Count(),
                    TotalAmount = g.Sum(i => i.NetTotal)
                });
            }
            data.GrandTotal = data.Entries.Sum(e => e.TotalAmount);

            if (filter.IncludePendingChallan)
            {
                var pending = await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(yearCtx, filter.FromDate, filter.ToDate, null);
                foreach (var pd in pending)
                {
                    // A pending document whose party has no area is skipped, not counted under
                    // "Unassigned". Since partyToArea holds only parties with an area,
                    // "Unassigned" below arises only when that area id was not found in Areas.
                    if (!partyToArea.TryGetValue(pd.PartyId, out var areaId)) continue;
                    var areaName = areaId.HasValue && areas.ContainsKey(areaId.Value) ? areas[areaId.Value] : "Unassigned";
                    // The area name is matched ignoring case.
                    var existing = data.Entries.FirstOrDefault(e => string.Equals(e.AreaName, areaName, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        // A pending document counts as one more invoice and adds its pending total
                        // without changing PartyCount. For example, 3 invoices totalling 500 plus
                        // a pending 200 become 4 and 700.
                        existing.InvoiceCount++;
                        existing.TotalAmount += pd.PendingNetTotal;
                    }
                    else
                    {
                        // New entries are appended after the sorted ones, so they sit at the end
                        // whatever their amount.
                        data.Entries.Add(new AreaSummaryEntry { AreaName = areaName, PartyCount = 1, InvoiceCount = 1, TotalAmount = pd.PendingNetTotal });
                    }
                }
                // Recomputed because pending documents changed the entry totals.
                data.GrandTotal = data.Entries.Sum(e => e.TotalAmount);
            }
            return data;
        }

        /// <summary>
        /// Item/batch stock detail: one row per non-zero-stock batch,
        /// optionally restricted to a single item.
        /// </summary>
        public async Task<List<BatchStockDetailRow>> GenerateBatchStockDetail(int? productId = null)
        {
            var yearCtx = GetYearCtx();

            // Only batches with zero closing quantity are dropped, so negative balances still
            // appear.
            var batchesQuery = yearCtx.StockBatches.AsNoTracking()
                .Where(b => b.ClosingQty != 0);
            if (productId.HasValue)
                batchesQuery = batchesQuery.Where(b => b.ProductId == productId.Value);

            var batches = await batchesQuery.ToListAsync();

            var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
            var products = await GetMasterCtx().Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.ItemName);

            return batches.Select(b => new BatchStockDetailRow
            {
                ProductId = b.ProductId,
                ProductName = products.TryGetValue(b.ProductId, out var name) ? name : $"Product #{b.ProductId}",
                BatchNo = b.BatchNo,
                ExpiryDate = b.ExpiryDate,
                OpeningQty = b.OpeningQty,
                ReceivedQty = b.ReceivedQty,
                SoldQty = b.DespatchedQty,
                ClosingQty = b.ClosingQty,
                LastTransactionDate = b.ModifiedDate ?? b.CreatedDate,
            }).ToList();
        }
    }
}
