/*
 * Builds a purchase register from the year database's purchase invoices. The invoices are filtered
 * by date range, by the filter's series choice through ApplyStockOnlyPurchases, and by party and
 * product. Party names are then resolved from the master database in one batch query. When pending
 * challans are requested, pending purchase documents are appended, any party names still missing
 * are fetched, and the combined list is re-sorted and re-totalled.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        /// <summary>
        /// Purchase register with filter + PartyIds multi-select.
        /// Joins to PurchaseInvoiceItems to filter by ProductId when needed.
        /// </summary>
        public async Task<PurchaseRegisterReportData> GeneratePurchaseRegister(ReportFilter filter)
        {
            // The year context supplies invoices and items and the master context supplies
            // parties; both are disposed when the method returns.
            using var yearCtx = GetYearCtx();
            using var masterCtx = GetMasterCtx();

            var query = ApplyStockOnlyPurchases(yearCtx,
                yearCtx.PurchaseInvoices.AsNoTracking()
                    .Where(pi => pi.InvoiceDate >= filter.FromDate && pi.InvoiceDate <= filter.ToDate),
                SeriesDocumentChoice.From(filter));

            // The PartyId and PartyIds filters are combined with AND, so PartyId = 5 with PartyIds
            // = [7] returns no invoices.
            if (filter.PartyId.HasValue)
                query = query.Where(pi => pi.PartyId == filter.PartyId.Value);

            if (filter.PartyIds.Count > 0)
                query = query.Where(pi => filter.PartyIds.Contains(pi.PartyId));

            if (filter.ProductId.HasValue)
            {
                int prodId = filter.ProductId.Value;
                // This is a correlated existence check, so an invoice with several matching lines
                // appears once and still carries its whole-invoice totals, not just that product's
                // share.
                query = query.Where(pi => yearCtx.PurchaseInvoiceItems.Any(i => i.PurchaseInvoiceId == pi.Id && i.ProductId == prodId));
            }

            // Only the columns the entries need are read, ordered by date and then invoice number.
            var invoices = await query.OrderBy(pi => pi.InvoiceDate).ThenBy(pi => pi.InvoiceNo)
                .Select(pi => new
                {
                    pi.Id,
                    pi.InvoiceDate,
                    pi.InvoiceNo,
                    pi.PartyId,
                    pi.SubTotal,
                    pi.Discount,
                    pi.GSTAmount,
                    pi.NetTotal
                })
                .ToListAsync();

            // Names for all distinct parties are fetched in a single query; an id with no party
            // row falls back to the label "Party #id".
            var partyIds = invoices.Select(i => i.PartyId).Distinct().ToList();
            var parties = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            var result = new PurchaseRegisterReportData { FromDate = filter.FromDate, ToDate = filter.ToDate };
            foreach (var i in invoices)
            {
                result.Entries.Add(new PurchaseRegisterEntry
                {
                    InvoiceId = i.Id,
                    InvoiceDate = i.InvoiceDate,
                    InvoiceNo = i.InvoiceNo,
                    PartyId = i.PartyId,
                    PartyName = parties.GetValueOrDefault(i.PartyId, $"Party #{i.PartyId}"),
                    SubTotal = i.SubTotal,
                    Discount = i.Discount,
                    GSTAmount = i.GSTAmount,
                    NetTotal = i.NetTotal
                });
            }

            // TotalAmount sums SubTotal; discounts are not totalled separately.
            result.TotalAmount = result.Entries.Sum(e => e.SubTotal);
            result.TotalGST = result.Entries.Sum(e => e.GSTAmount);
            result.TotalNet = result.Entries.Sum(e => e.NetTotal);

            if (filter.IncludePendingChallan)
            {
                // A single PartyId takes precedence over PartyIds, and null means every party;
                // ProductId is not passed, so pending documents are not narrowed by product.
                List<int>? scopedPartyIds = filter.PartyId.HasValue ? new List<int> { filter.PartyId.Value } : (filter.PartyIds.Count > 0 ? filter.PartyIds : null);
                var pending = await PendingChallanReportHelper.GetPendingPurchaseDocumentsAsync(yearCtx, filter.FromDate, filter.ToDate, scopedPartyIds);
                // Only ids missing from the dictionary are queried, and TryAdd then gives any
                // still-unknown id a placeholder, so the indexer below always finds a key.
                var unresolved = pending.Select(d => d.PartyId).Where(id => !parties.ContainsKey(id)).Distinct().ToList();
                if (unresolved.Count > 0)
                {
                    var extra = await masterCtx.Parties.AsNoTracking().Where(p => unresolved.Contains(p.Id)).Select(p => new { p.Id, p.Name }).ToListAsync();
                    foreach (var p in extra) parties[p.Id] = p.Name;
                    foreach (var id in unresolved) parties.TryAdd(id, $"Party #{id}");
                }

                foreach (var doc in pending)
                {
                    result.Entries.Add(new PurchaseRegisterEntry
                    {
                        InvoiceId = doc.DocumentId, InvoiceDate = doc.DocumentDate, InvoiceNo = doc.DocumentNo,
                        PartyId = doc.PartyId, PartyName = parties[doc.PartyId],
                        SubTotal = doc.PendingSubTotal, Discount = doc.PendingDiscount,
                        GSTAmount = doc.PendingGstAmount, NetTotal = doc.PendingNetTotal
                    });
                }

                // Re-sorting interleaves pending documents with invoices by date, and all three
                // totals are recomputed over the combined list.
                result.Entries = result.Entries.OrderBy(e => e.InvoiceDate).ThenBy(e => e.InvoiceNo).ToList();
                result.TotalAmount = result.Entries.Sum(e => e.SubTotal);
                result.TotalGST = result.Entries.Sum(e => e.GSTAmount);
                result.TotalNet = result.Entries.Sum(e => e.NetTotal);
            }

            return result;
        }
    }
}
