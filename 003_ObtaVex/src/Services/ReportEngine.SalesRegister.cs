/*
 * Builds a sales register for a date range by loading matching sales invoices from the year
 * context and resolving their party names through the master context. Optional party and product
 * filters narrow the invoice query before it runs. Each invoice becomes one entry, and the report
 * totals sum the entries' subtotals, GST and net amounts. When pending challans are requested,
 * pending sales documents for the same range are appended as extra entries, any party names still
 * missing are fetched, and the list is re-sorted and re-totalled.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    public async Task<SalesRegisterReportData> GenerateSalesRegister(ReportFilter filter)
    {
        using var yearCtx = GetYearCtx();
        using var masterCtx = GetMasterCtx();

        // Both date bounds are inclusive, and the query is first passed through
        // ApplyStockOnlySales with the series choice built from the same filter.
        var q = ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking().Where(si =>
            si.InvoiceDate >= filter.FromDate && si.InvoiceDate <= filter.ToDate), Reporting.SeriesDocumentChoice.From(filter));

        // A single party and a party list can both be set; each adds its own Where, so an invoice
        // must pass both.
        if (filter.PartyId is not null) q = q.Where(si => si.PartyId == filter.PartyId.Value);
        if (filter.PartyIds.Count > 0) q = q.Where(si => filter.PartyIds.Contains(si.PartyId));
        // Keeps an invoice if any of its lines uses the product; the invoice's full amounts are
        // still reported, not just that product's lines.
        if (filter.ProductId is not null)
            q = q.Where(si => yearCtx.SalesInvoiceItems.Any(i =>
                i.SalesInvoiceId == si.Id && i.ProductId == filter.ProductId.Value));

        var invoices = await q
            .OrderBy(si => si.InvoiceDate).ThenBy(si => si.InvoiceNo)
            .Select(si => new
            {
                si.Id,
                si.InvoiceDate,
                si.InvoiceNo,
                si.PartyId,
                si.SubTotal,
                si.Discount,
                si.GSTAmount,
                si.NetTotal
            })
            .ToListAsync();

        // Party names are looked up in one query over the distinct ids rather than once per
        // invoice.
        var partyIds = invoices.Select(i => i.PartyId).Distinct().ToList();
        var parties = await masterCtx.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var report = new SalesRegisterReportData
        {
            FromDate = filter.FromDate,
            ToDate = filter.ToDate
        };

        foreach (var inv in invoices)
        {
            report.Entries.Add(new SalesRegisterEntry
            {
                InvoiceId = inv.Id,
                InvoiceDate = inv.InvoiceDate,
                InvoiceNo = inv.InvoiceNo,
                PartyId = inv.PartyId,
                PartyName = parties.GetValueOrDefault(inv.PartyId, $"Party #{inv.PartyId}"),
                SubTotal = inv.SubTotal,
                Discount = inv.Discount,
                GSTAmount = inv.GSTAmount,
                NetTotal = inv.NetTotal
            });
        }

        // TotalAmount sums SubTotal, the pre-discount amount; discounts get no separate total.
        report.TotalAmount = report.Entries.Sum(e => e.SubTotal);
        report.TotalGST = report.Entries.Sum(e => e.GSTAmount);
        report.TotalNet = report.Entries.Sum(e => e.NetTotal);

        if (filter.IncludePendingChallan)
        {
            // The single PartyId wins over PartyIds; null is passed when neither is set.
            var scope = filter.PartyId is { } pid ? new List<int> { pid }
                : filter.PartyIds.Count > 0 ? filter.PartyIds
                : null;
            var pendingDocs = await Reporting.PendingChallanReportHelper.GetPendingSalesDocumentsAsync(
                yearCtx, filter.FromDate, filter.ToDate, scope);
            var missingPartyIds = pendingDocs.Select(d => d.PartyId)
                .Distinct()
                .Where(id => !parties.ContainsKey(id))
                .ToList();
            if (missingPartyIds.Count > 0)
            {
                var extraParties = await masterCtx.Parties.AsNoTracking()
                    .Where(p => missingPartyIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.Name })
                    .ToListAsync();
                foreach (var party in extraParties)
                    parties[party.Id] = party.Name;
                // Ids with no party record get the fallback name, so the indexer lookup below
                // always finds a key.
                foreach (var partyId in missingPartyIds)
                    parties.TryAdd(partyId, $"Party #{partyId}");
            }
            foreach (var doc in pendingDocs)
            {
                report.Entries.Add(new SalesRegisterEntry
                {
                    InvoiceId = doc.DocumentId,
                    InvoiceDate = doc.DocumentDate,
                    InvoiceNo = doc.DocumentNo,
                    PartyId = doc.PartyId,
                    PartyName = parties[doc.PartyId],
                    SubTotal = doc.PendingSubTotal,
                    Discount = doc.PendingDiscount,
                    GSTAmount = doc.PendingGstAmount,
                    NetTotal = doc.PendingNetTotal
                });
            }

            // Pending documents were appended after the invoices, so the merged list is sorted
            // again by date then number, and the totals are recomputed to include them.
            report.Entries = report.Entries
                .OrderBy(e => e.InvoiceDate)
                .ThenBy(e => e.InvoiceNo)
                .ToList();
            report.TotalAmount = report.Entries.Sum(e => e.SubTotal);
            report.TotalGST = report.Entries.Sum(e => e.GSTAmount);
            report.TotalNet = report.Entries.Sum(e => e.NetTotal);
        }

        return report;
    }
}
