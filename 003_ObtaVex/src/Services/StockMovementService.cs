/*
 * Keeps stock quantities and rates in step at two levels: a per-batch row in the year context,
 * keyed by product, batch number and the "Primary" stock type, and the product row in the master
 * context. Purchases add to received quantities, sales add to despatched quantities, and each
 * reverse method subtracts what its forward call added. Every change recomputes closing quantity
 * as opening + received − despatched, with a parallel set of free-quantity columns. No method here
 * saves, so the caller must call SaveChanges on both contexts for the changes to persist.
 */
using System;
using System.Linq;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Stock engine: Purchase inward increases; Sales/Despatch decreases.
/// </summary>
public class StockMovementService
{
    private readonly MasterDbContext _masterContext;
    private readonly YearDbContext _yearContext;

    /// <summary>
    /// Products are read from the master context and batches from the year context, so one instance
    /// ties a master database to one year's data.
    /// </summary>
    public StockMovementService(MasterDbContext masterContext, YearDbContext yearContext)
    {
        _masterContext = masterContext;
        _yearContext = yearContext;
    }

    /// <summary>
    /// Returns without changes when the batch number is blank or the product id is not found. Zero
    /// sale rates, a zero MRP and a null expiry keep the values already stored.
    /// </summary>
    public void RecordPurchaseInward(int productId, string batchNo, DateTime? expiryDate, decimal qty, decimal freeQty, decimal rate, decimal discount, decimal mrp, decimal saleRate1, decimal saleRate2 = 0, decimal saleRate3 = 0, decimal saleRate4 = 0)
    {
        if (string.IsNullOrWhiteSpace(batchNo)) return;
        
        var product = _masterContext.Products.FirstOrDefault(p => p.Id == productId);
        if (product == null) return;

        // The discount is taken as an amount off the rate, not a percentage: rate 100 and discount
        // 5 give an EPR of 95. NPR is set to the same value.
        decimal epr = rate - discount;
        decimal npr = epr;
        // Free quantity is counted twice: inside the received total and again in the free columns.
        // For qty 10 and free 2, ReceivedQty rises by 12 and ReceivedFreeQty by 2.
        decimal totalQty = qty + freeQty;

        var batch = _yearContext.StockBatches.FirstOrDefault(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");
        // A first purchase of a batch creates it with zero quantities, so the increments below
        // work the same for new and existing batches.
        if (batch == null)
        {
            batch = new StockBatch
            {
                ProductId = productId,
                BatchNo = batchNo,
                ExpiryDate = expiryDate,
                StockType = "Primary",
                MRP = mrp,
                PurchaseRate = rate,
                EPR = epr,
                NPR = npr,
                SaleRate = saleRate1,
                SaleRate2 = saleRate2,
                SaleRate3 = saleRate3,
                SaleRate4 = saleRate4,
                OpeningQty = 0, ReceivedQty = 0, DespatchedQty = 0, ClosingQty = 0,
                OpeningFreeQty = 0, ReceivedFreeQty = 0, DespatchedFreeQty = 0, ClosingFreeQty = 0
            };
            _yearContext.StockBatches.Add(batch);
        }

        batch.ReceivedQty += totalQty;
        // Closing is rebuilt from its parts rather than adjusted, so it stays equal to opening +
        // received − despatched even if it was out of step before.
        batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

        batch.ReceivedFreeQty += freeQty;
        batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;

        // Update batch financials on fresh purchase
        batch.MRP = mrp > 0 ? mrp : batch.MRP;
        // Purchase rate, EPR and NPR are always overwritten by the latest purchase, even when the
        // new value is zero.
        batch.PurchaseRate = rate;
        batch.EPR = epr;
        batch.NPR = npr;
        if (saleRate1 > 0) batch.SaleRate = saleRate1;
        if (saleRate2 > 0) batch.SaleRate2 = saleRate2;
        if (saleRate3 > 0) batch.SaleRate3 = saleRate3;
        if (saleRate4 > 0) batch.SaleRate4 = saleRate4;
        if (expiryDate.HasValue) batch.ExpiryDate = expiryDate;

        // Update aggregate product financials
        product.ReceivedQty += totalQty;
        product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

        product.ReceivedFreeQty += freeQty;
        product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

        product.PurchaseRate = rate;
        product.EffectivePurchaseRate = epr;
        product.NetPurchaseRate = npr;
        
        if (mrp > 0) product.Mrp = mrp;
        if (saleRate1 > 0) product.SaleRate1 = saleRate1;
        if (saleRate2 > 0) product.SaleRate2 = saleRate2;
        if (saleRate3 > 0) product.SaleRate3 = saleRate3;
        if (saleRate4 > 0) product.SaleRate4 = saleRate4;
    }

    /// <summary>
    /// The batch must hold at least qty + free in closing stock, and, when free is given, at least
    /// free in free closing stock. Otherwise an exception is thrown before anything changes. For
    /// example, closing 8 with qty 6 and free 3 needs 9 and fails.
    /// </summary>
    public void RecordSalesDespatch(int productId, string batchNo, decimal qty, decimal freeQty)
    {
        if (string.IsNullOrWhiteSpace(batchNo)) return;
        
        var product = _masterContext.Products.FirstOrDefault(p => p.Id == productId);
        if (product == null) return;

        decimal totalQty = qty + freeQty;

        var batch = _yearContext.StockBatches.FirstOrDefault(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");
        // When no matching batch exists, only the product totals move and no stock check runs.
        if (batch != null)
        {
            if (batch.ClosingQty < totalQty) throw new Exception($"Insufficient stock for batch {batchNo}. Available: {batch.ClosingQty}, Required: {totalQty}");
            if (freeQty > 0 && batch.ClosingFreeQty < freeQty) throw new Exception($"Insufficient free stock for batch {batchNo}. Free Available: {batch.ClosingFreeQty}, Required: {freeQty}");

            batch.DespatchedQty += totalQty;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.DespatchedFreeQty += freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
        }

        product.DespatchedQty += totalQty;
        product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

        product.DespatchedFreeQty += freeQty;
        product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
    }

    /// <summary>
    /// Undoes a purchase inward by subtracting the same amounts, with no availability check. Batch
    /// rates, MRP and expiry are left as they are.
    /// </summary>
    public void ReversePurchaseInward(int productId, string batchNo, decimal qty, decimal freeQty)
    {
        if (string.IsNullOrWhiteSpace(batchNo)) return;
        
        var product = _masterContext.Products.FirstOrDefault(p => p.Id == productId);
        if (product == null) return;

        decimal totalQty = qty + freeQty;

        var batch = _yearContext.StockBatches.FirstOrDefault(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");
        if (batch != null)
        {
            batch.ReceivedQty -= totalQty;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.ReceivedFreeQty -= freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
        }

        product.ReceivedQty -= totalQty;
        product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

        product.ReceivedFreeQty -= freeQty;
        product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
    }

    /// <summary>
    /// Undoes a sales despatch by taking the quantities out of the despatched totals, which puts
    /// them back into closing stock.
    /// </summary>
    public void ReverseSalesDespatch(int productId, string batchNo, decimal qty, decimal freeQty)
    {
        if (string.IsNullOrWhiteSpace(batchNo)) return;
        
        var product = _masterContext.Products.FirstOrDefault(p => p.Id == productId);
        if (product == null) return;

        decimal totalQty = qty + freeQty;

        var batch = _yearContext.StockBatches.FirstOrDefault(sb => sb.ProductId == productId && sb.BatchNo == batchNo && sb.StockType == "Primary");
        if (batch != null)
        {
            batch.DespatchedQty -= totalQty;
            batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;

            batch.DespatchedFreeQty -= freeQty;
            batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
        }

        product.DespatchedQty -= totalQty;
        product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;

        product.DespatchedFreeQty -= freeQty;
        product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;
    }

    /// <summary>
    /// Hybrid stock maintenance only. Keeps Secondary/Sub-Secondary as derived/cached display data, not primary storage.
    /// </summary>
    public static decimal GetSecondaryStock(decimal primaryQty, decimal secondaryConversion)
    {
        // A conversion of zero or less counts as 1. For example, 5 primary units with a conversion
        // of 10 give 50.
        return primaryQty * (secondaryConversion > 0 ? secondaryConversion : 1);
    }

    /// <summary>
    /// Divides instead of multiplying: 12 primary units with a conversion of 4 give 3. A conversion
    /// of zero or less returns the primary quantity unchanged, which also avoids dividing by zero.
    /// </summary>
    public static decimal GetSubSecondaryStock(decimal primaryQty, decimal subSecondaryConversion)
    {
        if (subSecondaryConversion <= 0) return primaryQty;
        return primaryQty / subSecondaryConversion;
    }
}
