/*
 * Selects a stock batch for consumption and rebuilds per-batch opening figures from one financial
 * year's opening-stock tables. SelectBatchFIFO opens its own year context and returns the oldest
 * primary, active, not-on-hold batch whose closing quantity minus held quantity covers the
 * request. The sync method uses a context passed in by the caller and joins opening batches to
 * their opening stock to get each product. It zeroes opening quantities on batches that have no
 * opening row, then creates or updates a batch for each product and batch number. It only stages
 * changes and never saves them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using System.Collections.Generic;

namespace ObtaVex.Services;

public partial class StockEngine : IStockEngine
{
    /// <summary>
    /// Returns null when no single batch qualifies, because stock is not combined across batches:
    /// two batches of 5 each cannot satisfy a request for 8.
    /// </summary>
    public async Task<StockBatch?> SelectBatchFIFO(int productId, decimal requiredQty)
    {
        using var yearContext = _databaseManager.GetActiveYearContext();
        return await yearContext.StockBatches
            .Where(sb => sb.ProductId == productId 
                && sb.StockType == "Primary" 
                && sb.IsActive 
                && !sb.IsOnHold
                && (sb.ClosingQty - sb.HoldQty) >= requiredQty)
            .OrderBy(sb => sb.CreatedDate)
            .FirstOrDefaultAsync();
    }

    private static async Task SyncOpeningBatchesToStockBatchesAsync(int financialYearId, YearDbContext yearContext)
    {
        var openingRows = await (
            from batch in yearContext.ProductOpeningBatches.AsNoTracking()
            join stock in yearContext.ProductOpeningStocks.AsNoTracking() on batch.ProductOpeningStockId equals stock.Id
            where batch.FinancialYearId == financialYearId
            select new
            {
                stock.ProductId,
                batch.BatchNo,
                batch.PrimaryQty,
                batch.SecondaryQty,
                batch.ExpiryDate,
                batch.MRP,
                batch.PurchaseRate,
                batch.EffectivePurchaseRate,
                batch.NetPurchaseRate,
                batch.SaleRate1,
                batch.SaleRate2,
                batch.SaleRate3,
                batch.SaleRate4
            }).ToListAsync();

        // Loads every batch in the year context, so the zeroing pass below can reach batches that
        // no opening row mentions.
        var existingBatches = await yearContext.StockBatches.ToListAsync();
        // ToDictionary throws if two existing batches map to the same key under BatchKeyComparer.
        var existingByKey = existingBatches.ToDictionary(
            b => (b.ProductId, b.BatchNo),
            b => b,
            BatchKeyComparer.Instance);

        var openingKeys = new HashSet<(int ProductId, string BatchNo)>(BatchKeyComparer.Instance);
        foreach (var row in openingRows)
        {
            if (!string.IsNullOrWhiteSpace(row.BatchNo))
                openingKeys.Add((row.ProductId, row.BatchNo.Trim()));
        }

        // A batch with no matching opening row keeps its record, but its opening quantities are
        // reset to zero so a removed opening entry stops counting.
        foreach (var batch in existingBatches)
        {
            if (!openingKeys.Contains((batch.ProductId, batch.BatchNo)))
            {
                batch.OpeningQty = 0;
                batch.OpeningFreeQty = 0;
            }
        }

        foreach (var row in openingRows)
        {
            // Rows with a blank batch number are skipped, as they were when the key set was built.
            if (string.IsNullOrWhiteSpace(row.BatchNo))
                continue;

            if (!existingByKey.TryGetValue((row.ProductId, row.BatchNo), out var stockBatch))
            {
                stockBatch = new StockBatch
                {
                    ProductId = row.ProductId,
                    BatchNo = row.BatchNo,
                    StockType = "Primary",
                    CreatedDate = DateTime.Now
                };
                yearContext.StockBatches.Add(stockBatch);
                // Registering the new batch means a later row with the same key updates it instead
                // of adding a second batch, and the last such row's values win.
                existingByKey[(row.ProductId, row.BatchNo)] = stockBatch;
            }

            // Secondary quantity is part of the opening total and is also recorded as the free
            // quantity, so primary 10 and secondary 2 give OpeningQty 12 and OpeningFreeQty 2.
            stockBatch.OpeningQty = DecimalPrecision.Qty(row.PrimaryQty + row.SecondaryQty);
            stockBatch.OpeningFreeQty = DecimalPrecision.Qty(row.SecondaryQty);
            stockBatch.ExpiryDate = row.ExpiryDate;
            stockBatch.MRP = DecimalPrecision.Rate(row.MRP);
            stockBatch.PurchaseRate = DecimalPrecision.Rate(row.PurchaseRate);
            stockBatch.EPR = DecimalPrecision.Rate(row.EffectivePurchaseRate);
            stockBatch.NPR = DecimalPrecision.Rate(row.NetPurchaseRate);
            stockBatch.SaleRate = DecimalPrecision.Rate(row.SaleRate1);
            stockBatch.SaleRate2 = DecimalPrecision.Rate(row.SaleRate2);
            stockBatch.SaleRate3 = DecimalPrecision.Rate(row.SaleRate3);
            stockBatch.SaleRate4 = DecimalPrecision.Rate(row.SaleRate4);
        }
    }
}
