/*
 * Rate maintenance and batch choice for stock kept in the active year's database. Rate copying
 * reads every Primary batch, keeps the newest one per product, and passes those rates to the
 * master database through ProductBatchRateCopy. Batch selection queries the year database for a
 * single Primary batch that can cover a requested quantity.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public partial class StockEngine : IStockEngine
{
    /// <summary>
    /// Grouping and ordering run in memory after all Primary batch rows are loaded. Only products
    /// with at least one Primary batch end up in the dictionary. The returned number is whatever
    /// ApplyToProductsAsync reports.
    /// </summary>
    public async Task<int> ReplaceProductMasterRatesFromLatestBatchesAsync(IProgress<string>? progress = null)
    {
        progress?.Report("Reading batch rates…");
        using var yearContext = _databaseManager.GetActiveYearContext();

        // The projection carries only the rates plus the sort keys, so no full entities are
        // materialised.
        var batches = await yearContext.StockBatches
            .AsNoTracking()
            .Where(batch => batch.StockType == "Primary")
            .Select(batch => new
            {
                batch.ProductId,
                batch.SaleRate,
                batch.SaleRate2,
                batch.SaleRate3,
                batch.SaleRate4,
                batch.MRP,
                batch.PurchaseRate,
                batch.EPR,
                batch.NPR,
                batch.ModifiedDate,
                batch.CreatedDate,
                batch.Id
            })
            .ToListAsync();

        // The most recently changed batch of each product supplies its rates.
        var latestRates = batches
            .GroupBy(batch => batch.ProductId)
            .Select(group => group
                .OrderByDescending(batch => batch.ModifiedDate ?? batch.CreatedDate)
                .ThenByDescending(batch => batch.Id)
                .First())
            .ToDictionary(
                batch => batch.ProductId,
                batch => new ProductBatchRateCopy.Rates(
                    batch.SaleRate,
                    batch.SaleRate2,
                    batch.SaleRate3,
                    batch.SaleRate4,
                    batch.MRP,
                    batch.PurchaseRate,
                    batch.EPR,
                    batch.NPR));

        progress?.Report($"Updating {latestRates.Count} products…");
        // Master rates live in a separate context, opened only after the year data is read.
        using var masterContext = _databaseManager.GetMasterContext();

        var updatedCount = await ProductBatchRateCopy.ApplyToProductsAsync(masterContext, latestRates, CancellationToken.None);
        progress?.Report($"Updated {updatedCount} products.");
        return updatedCount;
    }

    /// <summary>
    /// Returns null when no batch qualifies. Free stock is ClosingQty minus HoldQty, so closing 10
    /// with hold 3 serves up to 7. Batches without an expiry date are skipped, as is one whose
    /// expiry equals today's midnight. Among batches with the same expiry, the order is not fixed.
    /// </summary>
    public async Task<StockBatch?> SelectBatchFEFO(int productId, decimal requiredQty)
    {
        using var yearContext = _databaseManager.GetActiveYearContext();

        var today = DateTime.Today;

        var primaryBatch = await yearContext.StockBatches
            .Where(sb =>
                sb.ProductId == productId &&
                sb.StockType == "Primary" &&
                sb.IsActive &&
                !sb.IsOnHold &&
                sb.ExpiryDate != null &&
                sb.ExpiryDate > today &&
                (sb.ClosingQty - sb.HoldQty) >= requiredQty)
            .OrderBy(sb => sb.ExpiryDate)
            .FirstOrDefaultAsync();

        return primaryBatch;
    }
}
