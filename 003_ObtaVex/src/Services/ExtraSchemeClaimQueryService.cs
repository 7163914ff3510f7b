/*
 * Returns sales invoice lines that carry a positive claim free quantity within a date range,
 * enriched with product, division, company and party names, claim amounts and a claimed flag.
 * Invoices and their lines come from the active-year context, while products, divisions and
 * parties come from the master context; both contexts are opened per call and disposed on return.
 * Existing scheme claim items decide which lines count as claimed, and the filter can hide claimed
 * lines or treat one claim's lines as free again. The remaining filters are applied line by line
 * in memory before the rows are sorted.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>Read-only sales lines for the Extra Scheme Claim screens.</summary>
public sealed class ExtraSchemeClaimQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public ExtraSchemeClaimQueryService(IDatabaseManager databaseManager)
        => _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

    public async Task<List<ExtraSchemeClaimRow>> GetExtraSchemeSalesLinesAsync(
        DateTime fromDate,
        DateTime toDate,
        ExtraSchemeClaimQueryFilter? filter = null)
    {
        // A null filter is replaced by a newly constructed one, so later property reads need no
        // null checks.
        filter ??= new ExtraSchemeClaimQueryFilter();

        using var db = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);

        // The range is half-open on whole days: a toDate at 14:30 becomes midnight of the
        // following day, so an invoice at 23:59 on toDate still matches, whatever time fromDate
        // carried.
        var toExclusive = toDate.Date.AddDays(1);

        // The stock-only series ids, the series selector and filter.SeriesChoice all go to
        // SeriesDocumentChoice.Apply, and only four invoice columns are then projected.
        var stockOnlyIds = StockOnlySeriesHelper.Load(db).StockOnlySalesSeriesIds;
        var invoices = await SeriesDocumentChoice.Apply(
                db.SalesInvoices.AsNoTracking()
                    .Where(s => s.InvoiceDate >= fromDate.Date
                                && s.InvoiceDate < toExclusive),
                s => s.DocumentSeriesId,
                stockOnlyIds,
                filter.SeriesChoice)
            .Select(s => new { s.Id, s.InvoiceNo, s.InvoiceDate, s.PartyId })
            .ToListAsync();

        // Returning early avoids the later queries, whose Contains lists would otherwise be empty.
        if (invoices.Count == 0)
            return [];

        var invoiceIds = invoices.Select(s => s.Id).ToList();

        var rawItems = await db.SalesInvoiceItems.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.SalesInvoiceId) && i.ClaimFreeQty > 0)
            .ToListAsync();

        if (rawItems.Count == 0)
            return [];

        // Source line ids are read from every claim in the table, not only those for invoices in
        // this range, so a line used by any claim is marked as claimed.
        var allClaimed = await db.SchemeClaimItems.AsNoTracking()
            .Select(c => c.SourceSalesInvoiceItemId)
            .ToListAsync();
        var claimedSet = allClaimed.ToHashSet();

        // Lines of claim keepClaimId are removed from the set, so they pass UnclaimedOnly and get
        // IsClaimed false; because the set holds each id once, a line also used by another claim
        // is freed as well.
        if (filter.TreatClaimIdAsUnclaimed is { } keepClaimId && keepClaimId > 0)
        {
            var excluded = await db.SchemeClaimItems.AsNoTracking()
                .Where(c => c.SchemeClaimId == keepClaimId)
                .Select(c => c.SourceSalesInvoiceItemId)
                .ToListAsync();
            foreach (var id in excluded)
                claimedSet.Remove(id);
        }

        if (filter.UnclaimedOnly)
            rawItems = rawItems.Where(i => !claimedSet.Contains(i.Id)).ToList();

        // Products are loaded only for lines that survived the claim filter.
        var productIds = rawItems.Select(i => i.ProductId).Distinct().ToList();
        var products = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.ItemName, p.Pack, p.CompanyDivisionId })
            .ToListAsync();
        var productMap = products.ToDictionary(p => p.Id);

        var divisionIds = products
            .Where(p => p.CompanyDivisionId.HasValue)
            .Select(p => p.CompanyDivisionId!.Value)
            .Distinct()
            .ToList();

        // This only narrows which divisions are loaded, and lines are still checked against the
        // division filter in the loop below.
        if (filter.CompanyDivisionId is > 0)
            divisionIds = divisionIds.Where(id => id == filter.CompanyDivisionId!.Value).ToList();

        // A division with no main company uses its own name as the company name, and an empty id
        // list skips the query.
        var divisionMap = divisionIds.Count == 0
            ? new Dictionary<int, (string Name, string Company)>()
            : (await master.CompanyDivisions.AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .Select(d => new
                {
                    d.Id,
                    d.Name,
                    Company = d.MainCompany != null ? d.MainCompany.Name : d.Name
                })
                .ToDictionaryAsync(
                    k => k.Id,
                    v => (v.Name, v.Company)));

        // Parties are loaded for every invoice in range, even those whose lines were all filtered
        // out.
        var partyIds = invoices.Select(s => s.PartyId).Distinct().ToList();
        var parties = await master.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var invoiceMap = invoices.ToDictionary(s => s.Id);
        var result = new List<ExtraSchemeClaimRow>();

        // Lines whose product or invoice is missing from the maps are dropped. The single-id and
        // list filters combine as AND, and a product without a division fails any division filter.
        foreach (var item in rawItems)
        {
            if (!productMap.TryGetValue(item.ProductId, out var product))
                continue;

            // Zero stands for no division; looking up 0 yields a default tuple with null names,
            // which is why empty strings replace them below.
            var divisionId = product.CompanyDivisionId ?? 0;
            if (filter.CompanyDivisionId is > 0 && product.CompanyDivisionId != filter.CompanyDivisionId)
                continue;
            if (filter.CompanyDivisionIds is { Count: > 0 }
                && (product.CompanyDivisionId is not { } pd || !filter.CompanyDivisionIds.Contains(pd)))
                continue;

            if (filter.ProductId is > 0 && item.ProductId != filter.ProductId)
                continue;
            if (filter.ProductIds is { Count: > 0 } && !filter.ProductIds.Contains(item.ProductId))
                continue;

            if (!invoiceMap.TryGetValue(item.SalesInvoiceId, out var inv))
                continue;

            if (filter.PartyId is > 0 && inv.PartyId != filter.PartyId)
                continue;
            if (filter.PartyIds is { Count: > 0 } && !filter.PartyIds.Contains(inv.PartyId))
                continue;

            var div = divisionMap.GetValueOrDefault(divisionId);
            var partyName = parties.GetValueOrDefault(inv.PartyId);

            // PTS falls back to NetPurchaseRate when PurchaseRate is zero or negative.
            var pts = item.PurchaseRate > 0 ? item.PurchaseRate : item.NetPurchaseRate;
            var ptr = item.SaleRate1;
            var mrp = item.Mrp;

            // Each amount is ClaimFreeQty times the rate, rounded to two places with Math.Round's
            // default midpoint-to-even rule; for example, 3 × 12.347 = 37.041 gives 37.04.
            result.Add(new ExtraSchemeClaimRow
            {
                SourceSalesInvoiceItemId = item.Id,
                SourceSalesInvoiceId = item.SalesInvoiceId,
                PartyId = inv.PartyId,
                PartyName = partyName ?? $"Party #{inv.PartyId}",
                InvoiceNo = inv.InvoiceNo,
                InvoiceDate = inv.InvoiceDate,
                ProductId = item.ProductId,
                ProductName = product.ItemName,
                Pack = product.Pack ?? string.Empty,
                BatchNo = item.BatchNo,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                ClaimFreeQty = item.ClaimFreeQty,
                Mrp = mrp,
                Pts = pts,
                Ptr = ptr,
                CompanyDivisionId = divisionId,
                DivisionName = div.Name ?? string.Empty,
                CompanyName = div.Company ?? string.Empty,
                ClaimAmountPts = Math.Round(item.ClaimFreeQty * pts, 2),
                ClaimAmountPtr = Math.Round(item.ClaimFreeQty * ptr, 2),
                ClaimAmountMrp = Math.Round(item.ClaimFreeQty * mrp, 2),
                IsClaimed = claimedSet.Contains(item.Id)
            });
        }

        // Rows are sorted by date, then by invoice number as text, then by product name.
        return result
            .OrderBy(r => r.InvoiceDate)
            .ThenBy(r => r.InvoiceNo)
            .ThenBy(r => r.ProductName)
            .ToList();
    }
}
