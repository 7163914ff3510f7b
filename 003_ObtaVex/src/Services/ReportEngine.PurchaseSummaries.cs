/*
 * Builds three purchase reports for a date range: a register of purchase-return debit notes,
 * per-party invoice totals and per-product invoiced quantities. Each method reads documents from
 * the year context and narrows them through the series choice taken from the filter. It then looks
 * up display names from the master context in a second query, keyed by the distinct ids it found.
 * Totals are summed in memory from the built entries. When the filter asks for pending challans,
 * the two summary reports merge challan figures into their entries and then recompute the grand
 * total.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Central report generation engine.
/// </summary>
public partial class ReportEngine : IReportEngine
{
    // ============================================================
    // Purchase register & summary reports
    // ============================================================

    public async Task<PurchaseReturnRegisterReportData> GeneratePurchaseReturnRegister(ReportFilter filter)
    {
        // Documents come from the year context and party names from the master context, so names
        // are joined in memory rather than in one query.
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // The stock-only purchase series ids feed the series choice, which decides from the filter
        // how notes in those series are treated.
        var series = StockOnlySeriesHelper.Load(yearCtx);
        // Both date bounds are inclusive, and only notes flagged as purchase returns are
        // considered.
        var query = ObtaVex.Services.Reporting.SeriesDocumentChoice.Apply(
            yearCtx.DebitNotes.AsNoTracking()
                .Where(dn => dn.NoteDate >= filter.FromDate && dn.NoteDate <= filter.ToDate && dn.IsPurchaseReturn),
            dn => dn.DocumentSeriesId,
            series.StockOnlyPurchaseSeriesIds,
            ObtaVex.Services.Reporting.SeriesDocumentChoice.From(filter));

        // The party filter is added to the database query here, so unmatched notes are never
        // loaded.
        if (filter.PartyId.HasValue)
            query = query.Where(dn => dn.PartyId == filter.PartyId.Value);

        // Ordering by date and then note number keeps notes of the same day in numeric sequence.
        var notes = await query.OrderBy(dn => dn.NoteDate).ThenBy(dn => dn.NoteNo).ToListAsync();

        // Resolve party names
        var partyIds = notes.Select(n => n.PartyId).Distinct().ToList();
        // A party id with no master record is missing from this dictionary, and its entry falls
        // back to the text "Party #id".
        var parties = await masterCtx.Parties
            .AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var result = new PurchaseReturnRegisterReportData
        {
            FromDate = filter.FromDate,
            ToDate = filter.ToDate
        };

        foreach (var note in notes)
        {
            result.Entries.Add(new PurchaseReturnEntry
            {
                NoteId = note.Id,
                NoteDate = note.NoteDate,
                NoteNo = note.NoteNo,
                PartyId = note.PartyId,
                PartyName = parties.GetValueOrDefault(note.PartyId, $"Party #{note.PartyId}"),
                Amount = note.Amount,
                GSTAmount = note.GSTAmount,
                NetAmount = note.NetAmount,
                Reason = note.Reason
            });
        }

        // Totals are taken from the entries after the loop, so they match the listed rows exactly;
        // with no notes, every total is zero.
        result.TotalAmount = result.Entries.Sum(e => e.Amount);
        result.TotalGST = result.Entries.Sum(e => e.GSTAmount);
        result.TotalNet = result.Entries.Sum(e => e.NetAmount);

        return result;
    }

    public async Task<PartySummaryReportData> GeneratePartyWisePurchase(ReportFilter filter)
    {
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // Unlike the return register, the party filter here runs in memory after all stock-only
        // purchase invoices in the range are loaded.
        var invoices = await ApplyStockOnlyPurchases(yearCtx,
            yearCtx.PurchaseInvoices.AsNoTracking()
                .Where(pi => pi.InvoiceDate >= filter.FromDate && pi.InvoiceDate <= filter.ToDate),
            ObtaVex.Services.Reporting.SeriesDocumentChoice.From(filter)).ToListAsync();

        if (filter.PartyId.HasValue)
            invoices = invoices.Where(i => i.PartyId == filter.PartyId.Value).ToList();

        // GroupBy is deferred and is re-evaluated by both the id list and the ordered loop below.
        var grouped = invoices.GroupBy(i => i.PartyId);
        var partyIds = grouped.Select(g => g.Key).ToList();
        var parties = await masterCtx.Parties
            .AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var result = new PartySummaryReportData
        {
            FromDate = filter.FromDate,
            ToDate = filter.ToDate,
            ReportType = "Purchase"
        };

        // Parties are listed by net total, largest first; for example, suppliers with 900 and 400
        // appear in that order.
        foreach (var g in grouped.OrderByDescending(g => g.Sum(i => i.NetTotal)))
        {
            result.Entries.Add(new PartySummaryEntry
            {
                PartyId = g.Key,
                PartyName = parties.GetValueOrDefault(g.Key, $"Party #{g.Key}"),
                InvoiceCount = g.Count(),
                TotalAmount = g.Sum(i => i.SubTotal),
                TotalGST = g.Sum(i => i.GSTAmount),
                TotalNet = g.Sum(i => i.NetTotal)
            });
        }

        // GrandTotal sums net amounts only; SubTotal and GST appear per entry but have no grand
        // figure.
        result.GrandTotal = result.Entries.Sum(e => e.TotalNet);

        if (filter.IncludePendingChallan)
        {
            // Pending amounts come back as one total per party for the same date range.
            var pending = await ObtaVex.Services.Reporting.PendingChallanReportHelper
                .GetPendingPurchaseAmountByPartyAsync(yearCtx, filter.FromDate, filter.ToDate, partyIds: null);

            foreach (var (partyId, challanAmt) in pending)
            {
                // Pending challans are fetched for every party (partyIds: null), so a supplier
                // excluded by the PartyId filter can still be added here as a new entry.
                var existing = result.Entries.FirstOrDefault(e => e.PartyId == partyId);
                // A party's pending challans count as one extra invoice, whatever their number.
                // For example, an entry with 3 invoices and net 1000 plus 250 pending becomes 4
                // invoices and 1250; its GST is unchanged.
                if (existing != null)
                {
                    existing.InvoiceCount += 1;
                    existing.TotalNet += challanAmt;
                    existing.TotalAmount += challanAmt;
                }
                else
                {
                    // The name lookup holds only parties that had invoices, so a party known only
                    // from challans gets the "Party #id" fallback. The entry is appended after the
                    // sorted ones.
                    result.Entries.Add(new PartySummaryEntry
                    {
                        PartyId = partyId,
                        PartyName = parties.GetValueOrDefault(partyId, $"Party #{partyId}"),
                        InvoiceCount = 1,
                        TotalAmount = challanAmt,
                        TotalNet = challanAmt
                    });
                }
            }
            // The grand total is recomputed because the challan amounts changed TotalNet after the
            // first sum.
            result.GrandTotal = result.Entries.Sum(e => e.TotalNet);
        }

        return result;
    }

    public async Task<ProductSummaryReportData> GenerateProductWisePurchase(ReportFilter filter)
    {
        var yearCtx = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // Only invoice ids are fetched here, and the items are then loaded by membership in that
        // id list.
        var invoiceIds = await ApplyStockOnlyPurchases(yearCtx,
            yearCtx.PurchaseInvoices.AsNoTracking()
                .Where(pi => pi.InvoiceDate >= filter.FromDate && pi.InvoiceDate <= filter.ToDate),
            ObtaVex.Services.Reporting.SeriesDocumentChoice.From(filter))
            .Select(pi => pi.Id).ToListAsync();

        var items = await yearCtx.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.PurchaseInvoiceId))
            .ToListAsync();

        // The product filter runs in memory on the loaded items, not in the query.
        if (filter.ProductId.HasValue)
            items = items.Where(i => i.ProductId == filter.ProductId.Value).ToList();

        var grouped = items.GroupBy(i => i.ProductId);
        var productIds = grouped.Select(g => g.Key).ToList();
        // Each value holds both the item name and the pack, so a product absent from the master
        // gets a fallback name and an empty pack.
        var products = await masterCtx.Products
            .AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.ItemName, p.Pack });

        var result = new ProductSummaryReportData
        {
            FromDate = filter.FromDate,
            ToDate = filter.ToDate,
            ReportType = "Purchase"
        };

        // Products are ordered by purchased amount, largest first.
        foreach (var g in grouped.OrderByDescending(g => g.Sum(i => i.Amount)))
        {
            var prod = products.GetValueOrDefault(g.Key);
            result.Entries.Add(new ProductSummaryEntry
            {
                ProductId = g.Key,
                ProductName = prod?.ItemName ?? $"Product #{g.Key}",
                Pack = prod?.Pack ?? string.Empty,
                TotalQty = g.Sum(i => i.Qty),
                TotalFreeQty = g.Sum(i => i.FreeQty),
                TotalAmount = g.Sum(i => i.Amount)
            });
        }

        result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);

        if (filter.IncludePendingChallan)
        {
            // An id of zero or less is treated as no product filter, so pending challans for all
            // products are fetched.
            var productIdsFilter = filter.ProductId.HasValue && filter.ProductId.Value > 0
                ? new List<int> { filter.ProductId.Value }
                : null;
            var pendingByProduct = await ObtaVex.Services.Reporting.PendingChallanReportHelper
                .GetPendingPurchaseByProductAsync(yearCtx, filter.FromDate, filter.ToDate, productIdsFilter);

            foreach (var (productId, stats) in pendingByProduct)
            {
                var existing = result.Entries.FirstOrDefault(e => e.ProductId == productId);
                // Challan quantity, free quantity and amount are added onto the invoiced figures
                // for the same product.
                if (existing != null)
                {
                    existing.TotalQty += stats.Qty;
                    existing.TotalFreeQty += stats.Free;
                    existing.TotalAmount += stats.Amount;
                }
                else
                {
                    // A product without an entry is added only when the lookup built from the
                    // invoiced items holds it; otherwise its pending figures are left out.
                    if (products.TryGetValue(productId, out var prod))
                    {
                        result.Entries.Add(new ProductSummaryEntry
                        {
                            ProductId = productId,
                            ProductName = prod.ItemName,
                            Pack = prod.Pack ?? string.Empty,
                            TotalQty = stats.Qty,
                            TotalFreeQty = stats.Free,
                            TotalAmount = stats.Amount
                        });
                    }
                }
            }
            // The grand total is recomputed so that it includes the merged challan amounts.
            result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);
        }

        return result;
    }
}
