/*
 * Reads entries that still have quantity to issue from the active year's return pool tables and
 * adds product, customer and division names from the master database. Each pool method loads its
 * pool rows first, collects the distinct keys those rows reference, fetches the matching master
 * records with one query per table, and joins them in a loop. Pool entries whose product is absent
 * from master are dropped, and the optional division filter is applied after that join.
 * GetSupplierCompanyDivisionIdsAsync produces division ids that suit that filter, taken from
 * active supplier mappings or, when there are none, from the divisions of products on the
 * supplier's purchase invoices.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Bulk-resolved queries for the Customer RTS pool (A+F) and Self-Expiry pool (B).
/// Source tables live per-year; names, divisions and party mappings live in Master.
/// Performs cross-context joins in-memory via separate queries (one per context).
/// </summary>
public sealed class PurchaseReturnPoolQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public PurchaseReturnPoolQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Pending Customer RTS pool entries (Qty &gt; IssuedQty) for the currently active year,
    /// joined with product name, customer name, and company division.
    /// </summary>
    public async Task<List<CustomerRtsPoolRow>> GetPendingCustomerRtsPoolAsync(
        int? supplierPartyId = null,
        IReadOnlyCollection<int>? companyDivisionIds = null)
    {
        // Both contexts are needed because pool rows live in the year database and names live in
        // master. Both are disposed when the method returns.
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        // Keeps only entries with quantity left to issue: Qty 10 and IssuedQty 4 is kept with
        // PendingQty 6, while Qty 4 and IssuedQty 4 is excluded. The loop below keeps this BatchNo
        // order in the result.
        var pool = await year.SupplierReturnPoolEntries.AsNoTracking()
            .Where(p => p.Qty > p.IssuedQty)
            .OrderBy(p => p.BatchNo)
            .ToListAsync();
        // Returning early here skips the master queries when there is nothing to enrich.
        if (pool.Count == 0) return new List<CustomerRtsPoolRow>();

        var productIds = pool.Select(p => p.ProductId).Distinct().ToList();
        // Keying by Id gives direct lookups inside the loop below.
        var products = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);

        var partyIds = pool.Select(p => p.PartyId).Distinct().ToList();
        var parties = await master.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        // For this pool, division ids come only from products, never from the pool entry.
        var divisionIds = products.Values.Where(p => p.CompanyDivisionId.HasValue)
            .Select(p => p.CompanyDivisionId!.Value)
            .Distinct().ToList();

        // The division query is skipped when no matched product has a division.
        var divisions = divisionIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.CompanyDivisions.AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name);

        // A null or empty collection means no filtering, since the conditional Count comparison is
        // false for null.
        var filterDivisionSet = companyDivisionIds?.Count > 0 ? companyDivisionIds.ToHashSet() : null;

        var rows = new List<CustomerRtsPoolRow>();
        foreach (var sr in pool)
        {
            // Pool entries whose product is not in master produce no row.
            if (!products.TryGetValue(sr.ProductId, out var product)) continue;
            if (filterDivisionSet is not null)
            {
                // While a filter is active, products with no division are excluded.
                if (product.CompanyDivisionId is null || !filterDivisionSet.Contains(product.CompanyDivisionId.Value)) continue;
            }
            rows.Add(new CustomerRtsPoolRow
            {
                PoolEntryId = sr.Id,
                ProductId = sr.ProductId,
                ProductName = product.ItemName,
                BatchNo = sr.BatchNo,
                ExpiryDate = sr.ExpiryDate,
                PendingQty = sr.Qty - sr.IssuedQty,
                Rate = sr.Rate,
                CustomerPartyId = sr.PartyId,
                CustomerName = parties.GetValueOrDefault(sr.PartyId) ?? "—",
                CompanyDivisionId = product.CompanyDivisionId,
                CompanyName = product.CompanyDivisionId is { } d ? divisions.GetValueOrDefault(d) : null
            });
        }
        return rows;
    }

    /// <summary>
    /// Pending Self-Expiry entries (Qty &gt; IssuedQty). Optionally filter by company division.
    /// </summary>
    public async Task<List<SelfExpiryPoolRow>> GetPendingSelfExpiryPoolAsync(IReadOnlyCollection<int>? companyDivisionIds = null)
    {
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        var pool = await year.SelfExpiryPoolEntries.AsNoTracking()
            .Where(p => p.Qty > p.IssuedQty)
            .OrderBy(p => p.BatchNo)
            .ToListAsync();
        if (pool.Count == 0) return new List<SelfExpiryPoolRow>();

        var productIds = pool.Select(p => p.ProductId).Distinct().ToList();
        var products = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id);

        // Combines product divisions with the entries' own divisions, because a row falls back to
        // the entry's division when its product has none.
        var effectiveDivisionIds = products.Values.Where(p => p.CompanyDivisionId.HasValue)
            .Select(p => p.CompanyDivisionId!.Value)
            .Concat(pool.Where(p => p.CompanyDivisionId.HasValue).Select(p => p.CompanyDivisionId!.Value))
            .Distinct().ToList();

        var divisions = effectiveDivisionIds.Count == 0
            ? new Dictionary<int, string>()
            : await master.CompanyDivisions.AsNoTracking()
                .Where(d => effectiveDivisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name);

        var filterDivisionSet = companyDivisionIds?.Count > 0 ? companyDivisionIds.ToHashSet() : null;

        var rows = new List<SelfExpiryPoolRow>();
        foreach (var sr in pool)
        {
            if (!products.TryGetValue(sr.ProductId, out var product)) continue;
            // The product's division takes precedence over the entry's. For example, product 3 and
            // entry 5 gives 3, while a null product division and entry 5 gives 5.
            var divisionId = product.CompanyDivisionId ?? sr.CompanyDivisionId;
            if (filterDivisionSet is not null && (divisionId is null || !filterDivisionSet.Contains(divisionId.Value))) continue;
            rows.Add(new SelfExpiryPoolRow
            {
                PoolEntryId = sr.Id,
                ProductId = sr.ProductId,
                ProductName = product.ItemName,
                BatchNo = sr.BatchNo,
                ExpiryDate = sr.ExpiryDate,
                PendingQty = sr.Qty - sr.IssuedQty,
                Rate = sr.Rate,
                CompanyDivisionId = divisionId,
                CompanyName = divisionId is { } d ? divisions.GetValueOrDefault(d) : null
            });
        }
        return rows;
    }

    /// <summary>Returns the list of CompanyDivisionSupplier Ids for a given supplier — used as filter.</summary>
    public async Task<List<int>> GetSupplierCompanyDivisionIdsAsync(int supplierPartyId)
    {
        // A non-positive id returns an empty list without opening any context.
        if (supplierPartyId <= 0) return new List<int>();
        using var master = _databaseManager.GetMasterContext();
        // Only active mappings count, and each division appears once.
        var ids = await master.CompanyDivisionSuppliers.AsNoTracking()
            .Where(m => m.PartyId == supplierPartyId && m.IsActive)
            .Select(m => m.CompanyDivisionId)
            .Distinct()
            .ToListAsync();
        // The purchase-history fallback runs only when no active mapping exists.
        if (ids.Count > 0) return ids;

        // Fallback: No mappings configured — infer from supplier's purchase history
        // by returning all distinct divisions of products the supplier has supplied.
        using var year = _databaseManager.GetActiveYearContext();
        // Joins items to their invoices so that rows can be filtered by the invoice's supplier.
        // Only the active year's invoices are searched.
        var productIds = await year.PurchaseInvoiceItems.AsNoTracking()
            .Join(year.PurchaseInvoices.AsNoTracking(), item => item.PurchaseInvoiceId, invoice => invoice.Id, (item, invoice) => new { item, invoice })
            .Where(x => x.invoice.PartyId == supplierPartyId)
            .Select(x => x.item.ProductId)
            .Distinct()
            .ToListAsync();
        // A supplier with no invoice items in the active year yields no divisions.
        if (productIds.Count == 0) return new List<int>();

        // Products without a division contribute nothing to the result.
        var divisionIds = await master.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id) && p.CompanyDivisionId != null)
            .Select(p => p.CompanyDivisionId!.Value)
            .Distinct()
            .ToListAsync();
        return divisionIds;
    }
}
