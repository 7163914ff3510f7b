/*
 * Builds the candidate rows for stock adjustment by loading active batches from the active-year
 * context and narrowing them in memory by expiry and closing quantity. It then loads the active
 * products for the remaining batches from the master context and filters them by division, main
 * company, item group and item category. Batches are matched to the surviving products and their
 * divisions through in-memory dictionaries, ordered by product id and then batch number. Rates
 * fall back from batch values to product values when the batch value is not positive.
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

namespace ObtaVex.Services;

/// <summary>
/// Frozen-stock candidates for the stock-adjustment screen. Stock lives only on
/// <see cref="StockBatch"/> (yearly DB); product attributes come from master. No
/// StockBatch joins inside master queries (see docs/year-schema-policy.md).
/// </summary>
public sealed class StockAdjustmentQueryService
{
    /// <summary>
    /// Supplies a fresh year context and master context on each call, and no context is kept
    /// between calls.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    public StockAdjustmentQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    public async Task<List<StockAdjustmentCandidateDto>> FetchCandidatesAsync(StockAdjustmentFetchCriteria criteria)
    {
        if (criteria == null) throw new ArgumentNullException(nameof(criteria));

        // Both contexts are disposed when the method returns, so every query must finish inside
        // this method.
        using var year = _databaseManager.GetActiveYearContext();
        using var master = _databaseManager.GetMasterContext();

        var batches = await year.StockBatches.AsNoTracking()
            .Where(b => b.IsActive)
            .ToListAsync();
        // Returning early here skips every master query when the year holds no active batches.
        if (batches.Count == 0) return new List<StockAdjustmentCandidateDto>();

        // Only the date part is compared, so a batch expiring on the as-of day counts as Live. For
        // example, with an as-of date of 10 March, a batch expiring on 10 March is Live and one
        // expiring on 9 March is Expired. A batch without an expiry date is always Live, and any
        // other filter value keeps every batch.
        var asOf = criteria.AsOfDate.Date;
        switch (criteria.BatchFilter)
        {
            case StockAdjustmentBatchFilter.Expired:
                batches = batches.Where(b => b.ExpiryDate.HasValue && b.ExpiryDate.Value.Date < asOf).ToList();
                break;
            case StockAdjustmentBatchFilter.Live:
                batches = batches.Where(b => !b.ExpiryDate.HasValue || b.ExpiryDate.Value.Date >= asOf).ToList();
                break;
        }

        // Filter values not listed here leave the batch list unchanged.
        switch (criteria.StockQtyFilter)
        {
            case StockAdjustmentQtyFilter.NotZero:
                batches = batches.Where(b => b.ClosingQty != 0m).ToList();
                break;
            case StockAdjustmentQtyFilter.Negative:
                batches = batches.Where(b => b.ClosingQty < 0m).ToList();
                break;
            case StockAdjustmentQtyFilter.Positive:
                batches = batches.Where(b => b.ClosingQty > 0m).ToList();
                break;
            case StockAdjustmentQtyFilter.Zero:
                batches = batches.Where(b => b.ClosingQty == 0m).ToList();
                break;
        }

        if (batches.Count == 0) return new List<StockAdjustmentCandidateDto>();

        var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
        var productsQuery = master.Products.AsNoTracking().Where(p => productIds.Contains(p.Id) && p.IsActive);
        // Null lists and ids of zero or less are dropped, and an empty set means that attribute is
        // not filtered.
        var divisionIdsFilter = (criteria.CompanyDivisionIds?.Where(i => i > 0) ?? Enumerable.Empty<int>()).Distinct().ToHashSet();
        var mainCompanyIds = (criteria.MainCompanyIds?.Where(i => i > 0) ?? Enumerable.Empty<int>()).Distinct().ToHashSet();
        var groupIds = (criteria.ItemGroupIds?.Where(i => i > 0) ?? Enumerable.Empty<int>()).Distinct().ToHashSet();
        var categoryIds = (criteria.ItemCategoryIds?.Where(i => i > 0) ?? Enumerable.Empty<int>()).Distinct().ToHashSet();

        // Explicit division ids take precedence, so main company ids are used only when no
        // division id was given, and are expanded into their divisions.
        if (divisionIdsFilter.Count == 0 && mainCompanyIds.Count > 0)
        {
            var divisionsForMain = await master.CompanyDivisions.AsNoTracking()
                .Where(d => mainCompanyIds.Contains(d.MainCompanyId))
                .Select(d => d.Id)
                .ToListAsync();
            divisionIdsFilter = divisionsForMain.ToHashSet();
        }

        var products = await productsQuery.ToListAsync();
        // When a division filter is active, products without a division are excluded. The same
        // applies to groups and categories below.
        if (divisionIdsFilter.Count > 0)
            products = products.Where(p => p.CompanyDivisionId.HasValue && divisionIdsFilter.Contains(p.CompanyDivisionId.Value)).ToList();
        if (groupIds.Count > 0)
            products = products.Where(p => p.ItemGroupId.HasValue && groupIds.Contains(p.ItemGroupId.Value)).ToList();
        if (categoryIds.Count > 0)
            products = products.Where(p => p.ItemCategoryId.HasValue && categoryIds.Contains(p.ItemCategoryId.Value)).ToList();

        var productMap = products.ToDictionary(p => p.Id);
        var divisionIds = products.Where(p => p.CompanyDivisionId.HasValue).Select(p => p.CompanyDivisionId!.Value).Distinct().ToList();
        // The division query is skipped when no remaining product has a division.
        var companyDivMap = divisionIds.Count == 0
            ? new Dictionary<int, (int MainCompanyId, string Name)>()
            : await master.CompanyDivisions.AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => (d.MainCompanyId, d.Name));

        var result = new List<StockAdjustmentCandidateDto>();
        foreach (var b in batches.OrderBy(b => b.ProductId).ThenBy(b => b.BatchNo))
        {
            // Batches are dropped here when their product is inactive, missing, or removed by the
            // master filters.
            if (!productMap.TryGetValue(b.ProductId, out var product)) continue;
            string? divName = null;
            int? mainCoId = null;
            if (product.CompanyDivisionId is int cdId && companyDivMap.TryGetValue(cdId, out var cd))
            {
                divName = cd.Name;
                mainCoId = cd.MainCompanyId;
            }
            // A batch rate is used only when it is above zero. For example, a batch SaleRate of 0
            // falls back to the product's SaleRate1. Rate, by contrast, falls back to the batch's
            // own EPR.
            var ptr = b.SaleRate > 0m ? b.SaleRate : product.SaleRate1;
            var pts = b.PurchaseRate > 0m ? b.PurchaseRate : product.PurchaseRate;
            result.Add(new StockAdjustmentCandidateDto
            {
                ProductId = b.ProductId,
                ProductCode = product.Code ?? string.Empty,
                ProductName = product.ItemName,
                Pack = product.Pack ?? string.Empty,
                BatchNo = b.BatchNo,
                ExpiryDate = b.ExpiryDate,
                SystemQty = b.ClosingQty,
                Rate = b.PurchaseRate > 0m ? b.PurchaseRate : b.EPR,
                Ptr = ptr,
                Pts = pts,
                MainCompanyId = mainCoId,
                CompanyDivisionId = product.CompanyDivisionId,
                CompanyDivisionName = divName
            });
        }

        return result;
    }
}
