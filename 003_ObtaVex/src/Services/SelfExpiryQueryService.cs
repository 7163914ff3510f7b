using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Read-side query behind the self-expiry modal — finds stock that will expire on or before the supplied
/// month/year, split by batch, scoped to the active year DB (StockBatches) and the master DB (Products).
/// The two DbContexts can't be joined server-side via EF, so the join is done in memory after materialising
/// the filtered subset (active batches with closing quantity above zero and an expiry date up to the cutoff).
///
/// <para>The comparison uses the last day of <paramref name="expiryUpToMonth"/> as a cutoff.</para>
/// </summary>
public sealed class SelfExpiryQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public SelfExpiryQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// All in-stock batches whose ExpiryDate is on or before the last day of
    /// <paramref name="expiryUpToMonth"/>/<paramref name="expiryUpToYear"/>, optionally narrowed to a
    /// single company division. A null <paramref name="companyDivisionId"/> returns every eligible batch
    /// globally.
    /// </summary>
    public async Task<List<SelfExpiryCandidateDto>> FetchExpiredStockAsync(
        int? companyDivisionId, int expiryUpToMonth, int expiryUpToYear)
    {
        // Month must be 1 to 12 so DateTime.DaysInMonth and the DateTime constructor below don't
        // throw on an impossible date.
        if (expiryUpToMonth < 1 || expiryUpToMonth > 12)
            throw new ArgumentOutOfRangeException(nameof(expiryUpToMonth));
        if (expiryUpToYear < 2000)
            throw new ArgumentOutOfRangeException(nameof(expiryUpToYear));

        // Cutoff is midnight on the month's last day, e.g. month 2 of 2024 gives 2024-02-29 00:00;
        // an ExpiryDate with a time later that day falls outside it.
        var expiryCutoff = new DateTime(
            expiryUpToYear,
            expiryUpToMonth,
            DateTime.DaysInMonth(expiryUpToYear, expiryUpToMonth));

        await using var yearContext = _databaseManager.GetActiveYearContext();
        await using var masterContext = _databaseManager.GetMasterContext();

        // Only this filtered subset is materialised, because the join to Products happens in
        // memory across the two contexts.
        var batches = await yearContext.StockBatches.AsNoTracking()
            .Where(b => b.IsActive
                     && b.ClosingQty > 0
                     && b.ExpiryDate != null
                     && b.ExpiryDate <= expiryCutoff)
            .ToListAsync();

        // Returning early skips both master-database queries when nothing qualifies.
        if (batches.Count == 0)
            return new List<SelfExpiryCandidateDto>();

        var productIds = batches.Select(b => b.ProductId).Distinct().ToList();
        var products = await masterContext.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToListAsync();
        var productById = products.ToDictionary(p => p.Id);

        var divisionIds = products
            .Where(p => p.CompanyDivisionId.HasValue)
            .Select(p => p.CompanyDivisionId!.Value)
            .Distinct()
            .ToList();
        // Skipping the query when no product has a division avoids a round trip for an empty
        // filter.
        Dictionary<int, string> companyNames = divisionIds.Count == 0
            ? new()
            : await masterContext.CompanyDivisions.AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name);

        var results = new List<SelfExpiryCandidateDto>();
        foreach (var batch in batches.OrderBy(b => b.ExpiryDate).ThenBy(b => b.BatchNo))
        {
            // A batch whose product is missing from the master database is dropped rather than
            // reported without a name.
            if (!productById.TryGetValue(batch.ProductId, out var product))
                continue;
            // Division filtering happens here, after the join, since the division lives on the
            // product and not on the batch.
            if (companyDivisionId.HasValue && product.CompanyDivisionId != companyDivisionId)
                continue;

            results.Add(new SelfExpiryCandidateDto
            {
                ProductId = batch.ProductId,
                ProductName = product.ItemName,
                Pack = product.Pack ?? string.Empty,
                BatchNo = batch.BatchNo,
                ExpiryDate = batch.ExpiryDate,
                AvailableQty = batch.ClosingQty,
                Rate = batch.PurchaseRate > 0 ? batch.PurchaseRate : batch.EPR,
                CompanyDivisionId = product.CompanyDivisionId,
                CompanyName = product.CompanyDivisionId is { } divId
                    ? companyNames.GetValueOrDefault(divId)
                    : null,
            });
        }

        return results;
    }
}
