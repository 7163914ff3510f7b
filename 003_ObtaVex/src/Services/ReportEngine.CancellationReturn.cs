/*
 * Builds three sales reports for a date range from the year context's documents and attaches
 * display names from the master context's party and product tables. Each method queries the year's
 * credit notes or sales invoices, restricts them by series through SeriesDocumentChoice (directly
 * or via ApplyStockOnlySales), loads names only for the ids found, and falls back to "Party #id"
 * or "Product #id" when a name is missing. The party and product reports can also fold in amounts
 * from PendingChallanReportHelper, merging them into existing rows or appending new ones and then
 * recomputing the grand total.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public partial class ReportEngine : IReportEngine
{
    // ════════════════════════════════════════════════════════════════════
    // 5. SALES RETURN REGISTER
    // ════════════════════════════════════════════════════════════════════

    public async Task<SalesReturnRegisterReportData> GenerateSalesReturnRegister(ReportFilter filter)
    {
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // The stock-only sales series ids loaded here are passed with the filter's series choice,
        // so the credit-note query is restricted by document series before any party filter is
        // added.
        var soLookup = StockOnlySeriesHelper.Load(yearCtx);
        var query = SeriesDocumentChoice.Apply(yearCtx.CreditNotes.AsNoTracking()
            .Where(cn => cn.NoteDate >= filter.FromDate && cn.NoteDate <= filter.ToDate
                && cn.IsSalesReturn), cn => cn.DocumentSeriesId, soLookup.StockOnlySalesSeriesIds,
                SeriesDocumentChoice.From(filter));
        // Both party filters can apply at once and combine as AND; an empty PartyIds list adds no
        // restriction.
        if (filter.PartyId.HasValue)
            query = query.Where(cn => cn.PartyId == filter.PartyId.Value);
        if (filter.PartyIds.Count > 0)
            query = query.Where(cn => filter.PartyIds.Contains(cn.PartyId));

        // Sorting by date and then note number gives a stable chronological register even when
        // several notes share a date.
        var notes = await query.OrderBy(cn => cn.NoteDate).ThenBy(cn => cn.NoteNo).ToListAsync();

        // Names are fetched only for parties that actually appear in the notes, in one query, and
        // not per row.
        var partyIds = notes.Select(n => n.PartyId).Distinct().ToList();
        var parties = await masterCtx.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var result = new SalesReturnRegisterReportData
        {
            FromDate = filter.FromDate,
            ToDate   = filter.ToDate,
        };

        foreach (var note in notes)
        {
            result.Entries.Add(new SalesReturnEntry
            {
                NoteId    = note.Id,
                NoteDate  = note.NoteDate,
                NoteNo    = note.NoteNo,
                PartyId   = note.PartyId,
                PartyName = parties.GetValueOrDefault(note.PartyId, $"Party #{note.PartyId}"),
                Amount    = note.Amount,
                GSTAmount = note.GSTAmount,
                NetAmount = note.NetAmount,
                Reason    = note.Reason,
            });
        }

        // Totals are summed from the built entries, so an empty range yields zero for all three.
        result.TotalAmount = result.Entries.Sum(e => e.Amount);
        result.TotalGST    = result.Entries.Sum(e => e.GSTAmount);
        result.TotalNet    = result.Entries.Sum(e => e.NetAmount);

        return result;
    }

    // ════════════════════════════════════════════════════════════════════
    // 6. PARTY-WISE SALES REPORT
    // ════════════════════════════════════════════════════════════════════

    public async Task<PartySummaryReportData> GeneratePartyWiseSales(ReportFilter filter)
    {
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        var invoices = await ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking()
            .Where(si => si.InvoiceDate >= filter.FromDate && si.InvoiceDate <= filter.ToDate),
            SeriesDocumentChoice.From(filter)).ToListAsync();

        // Grouping happens in memory on the loaded list; invoices with no matching party row still
        // form a group and get the fallback name.
        var grouped = invoices.GroupBy(i => i.PartyId);
        var partyIds = grouped.Select(g => g.Key).ToList();
        var parties = await masterCtx.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var result = new PartySummaryReportData
        {
            FromDate   = filter.FromDate,
            ToDate     = filter.ToDate,
            ReportType = "Sales"
        };

        // Rows go in descending order of net sales, so the largest customer comes first.
        foreach (var grp in grouped.OrderByDescending(g => g.Sum(i => i.NetTotal)))
        {
            result.Entries.Add(new PartySummaryEntry
            {
                PartyId      = grp.Key,
                PartyName    = parties.GetValueOrDefault(grp.Key, $"Party #{grp.Key}"),
                InvoiceCount = grp.Count(),
                TotalAmount  = grp.Sum(i => i.SubTotal),
                TotalGST     = grp.Sum(i => i.GSTAmount),
                TotalNet     = grp.Sum(i => i.NetTotal),
            });
        }

        // This total is set before pending amounts are merged and is recomputed below when they
        // are included.
        result.GrandTotal = result.Entries.Sum(e => e.TotalNet);

        if (filter.IncludePendingChallan)
        {
            // Passing null partyIds fetches pending amounts for all parties. Unlike the invoices
            // above, this call is not given the stock-only series choice.
            var pending = await PendingChallanReportHelper.GetPendingSalesAmountByPartyAsync(
                yearCtx, filter.FromDate, filter.ToDate, partyIds: null);

            foreach (var (partyId, amount) in pending)
            {
                // A pending amount for a party already listed counts as one extra document,
                // whatever it covers. For example, 2 invoices with net 1000 plus pending 300
                // become InvoiceCount 3 with TotalNet 1300 and TotalAmount raised by 300, while
                // TotalGST stays unchanged.
                var existing = result.Entries.FirstOrDefault(e => e.PartyId == partyId);
                if (existing is not null)
                {
                    existing.InvoiceCount += 1;
                    existing.TotalNet += amount;
                    existing.TotalAmount += amount;
                    continue;
                }

                // Appended rows come after the sorted ones, so the list is no longer in strict
                // descending order. Since parties was loaded only for invoiced ids, a party found
                // only among pending amounts gets the "Party #id" label.
                result.Entries.Add(new PartySummaryEntry
                {
                    PartyId = partyId,
                    PartyName = parties.GetValueOrDefault(partyId, $"Party #{partyId}"),
                    InvoiceCount = 1,
                    TotalAmount = amount,
                    TotalNet = amount
                });
            }

            result.GrandTotal = result.Entries.Sum(e => e.TotalNet);
        }
        return result;
    }

    // ════════════════════════════════════════════════════════════════════
    // 7. PRODUCT-WISE SALES REPORT
    // ════════════════════════════════════════════════════════════════════

    public async Task<ProductSummaryReportData> GenerateProductWiseSales(ReportFilter filter)
    {
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // Only invoice ids are selected, and the matching line items are fetched in a second
        // query.
        var invoiceIds = await ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking()
            .Where(si => si.InvoiceDate >= filter.FromDate && si.InvoiceDate <= filter.ToDate),
            SeriesDocumentChoice.From(filter))
            .Select(si => si.Id).ToListAsync();

        var items = await yearCtx.SalesInvoiceItems.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.SalesInvoiceId)).ToListAsync();
        // The product filter is applied in memory after all items for the invoices have been
        // loaded.
        if (filter.ProductId.HasValue)
            items = items.Where(i => i.ProductId == filter.ProductId.Value).ToList();

        var grouped   = items.GroupBy(i => i.ProductId);
        var productIds = grouped.Select(g => g.Key).ToList();

        var products = await masterCtx.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.ItemName, p.Pack });

        var result = new ProductSummaryReportData
        {
            FromDate   = filter.FromDate,
            ToDate     = filter.ToDate,
            ReportType = "Sales"
        };

        // Products are ordered by line amount, largest first; prod is null when the master row is
        // missing, which gives the fallback name and an empty pack.
        foreach (var grp in grouped.OrderByDescending(g => g.Sum(i => i.Amount)))
        {
            var prod = products.GetValueOrDefault(grp.Key);
            result.Entries.Add(new ProductSummaryEntry
            {
                ProductId    = grp.Key,
                ProductName  = prod?.ItemName ?? $"Product #{grp.Key}",
                Pack         = prod?.Pack ?? string.Empty,
                TotalQty     = grp.Sum(i => i.Qty),
                TotalFreeQty = grp.Sum(i => i.FreeQty),
                TotalAmount  = grp.Sum(i => i.Amount),
            });
        }

        result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);
        if (filter.IncludePendingChallan)
        {
            // The pattern "is > 0" passes a single-id list only for a positive ProductId. A null,
            // zero or negative id passes null, which requests pending sales for all products.
            var pending = await PendingChallanReportHelper.GetPendingSalesByProductAsync(
                yearCtx, filter.FromDate, filter.ToDate,
                filter.ProductId is > 0 ? new List<int> { filter.ProductId.Value } : null);

            // Going by how they are added, Item1 is quantity, Item2 is free quantity and Item3 is
            // amount.
            foreach (var (productId, totals) in pending)
            {
                var existing = result.Entries.FirstOrDefault(e => e.ProductId == productId);
                if (existing is not null)
                {
                    existing.TotalQty += totals.Item1;
                    existing.TotalFreeQty += totals.Item2;
                    existing.TotalAmount += totals.Item3;
                    continue;
                }

                // A product with pending deliveries but no invoiced sales in the range is never in
                // this dictionary, since it was only loaded for invoiced product ids, so its
                // name and pack are looked up separately.
                var prod = products.GetValueOrDefault(productId)
                    ?? await masterCtx.Products.AsNoTracking()
                        .Where(p => p.Id == productId)
                        .Select(p => new { p.ItemName, p.Pack })
                        .FirstOrDefaultAsync();

                result.Entries.Add(new ProductSummaryEntry
                {
                    ProductId = productId,
                    ProductName = prod?.ItemName ?? $"Product #{productId}",
                    Pack = prod?.Pack ?? string.Empty,
                    TotalQty = totals.Item1,
                    TotalFreeQty = totals.Item2,
                    TotalAmount = totals.Item3
                });
            }

            // Recomputing the total here makes it include both the merged and the appended pending
            // rows.
            result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);
        }

        return result;
    }
}
