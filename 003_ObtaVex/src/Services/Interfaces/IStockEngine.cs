/*
 * Declares batch-level stock operations keyed by product id and batch number: getting or creating
 * a batch, reducing and restoring stock for sales, purchases and returns, purchase inward with
 * rates and discounts, FEFO or FIFO batch selection, aggregate and rate refreshes, and
 * availability checks. Every movement method except the free-only pair takes quantity and free
 * quantity as separate arguments, while the free-only methods move free stock alone.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ObtaVex.Models;

namespace ObtaVex.Services.Interfaces;

public interface IStockEngine
{
    /// <summary>
    /// expiry is nullable, so a batch can be looked up or created without one.
    /// </summary>
    Task<StockBatch> GetOrCreateBatchAsync(int productId, string batchNo, DateTime? expiry);
    Task ReduceStockAsync(int productId, string batchNo, decimal qty, decimal freeQty);
    Task RestoreStockFromSaleAsync(int productId, string batchNo, decimal qty, decimal freeQty);
    /// <summary>Sales return tracking: taxable on batch; free depleted separately (no negative taxable).</summary>
    Task ReduceFreeStockOnlyAsync(int productId, string batchNo, decimal freeQty);
    Task RestoreFreeStockOnlyAsync(int productId, string batchNo, decimal freeQty);
    /// <summary>
    /// isReplacement defaults to false, as it also does on ProcessPurchaseInwardAsync.
    /// </summary>
    Task RestoreStockFromPurchaseAsync(int productId, string batchNo, decimal qty, decimal freeQty, bool isReplacement = false);
    Task IncreaseStockAsync(int productId, string batchNo, decimal qty, decimal freeQty);
    /// <summary>
    /// Carries four discounts and up to four sale rates, of which saleRate2 to saleRate4 default to
    /// 0.
    /// </summary>
    Task ProcessPurchaseInwardAsync(int productId, string batchNo, DateTime? expiryDate, decimal qty, decimal freeQty,
                               decimal rate, decimal discount1, decimal discount2,
                               decimal discount3, decimal discount4, decimal mrp,
                               decimal saleRate1, decimal saleRate2 = 0, decimal saleRate3 = 0, decimal saleRate4 = 0,
                               bool isReplacement = false);
    Task RefreshLatestPurchaseRatesAsync(IEnumerable<int> productIds);

    /// <summary>
    /// Overwrites product master rates from the latest StockBatches.
    /// </summary>
    Task<int> ReplaceProductMasterRatesFromLatestBatchesAsync(IProgress<string>? progress = null);

    /// <summary>
    /// The nullable result means a caller must handle no batch being returned for the required
    /// quantity.
    /// </summary>
    Task<StockBatch?> SelectBatchFEFO(int productId, decimal requiredQty);
    Task<StockBatch?> SelectBatchFIFO(int productId, decimal requiredQty);
    Task RefreshProductAggregates(int productId);
    Task RecalculateAllStock(IProgress<string>? progress = null);
    bool ValidateStockAvailability(int productId, string batchNo, decimal qty, decimal freeQty);

    /// <summary>Returns a summary of the first line that lacks available stock, or null if all checks pass.</summary>
    string? GetFirstStockAvailabilityFailure(IEnumerable<StockAvailabilityLine> lines);
}
