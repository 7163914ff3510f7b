/*
 * Reads stock movements for the given products within a date window from the year database and
 * adds their quantities into the per-product and per-batch MovementAggregate maps supplied by the
 * caller. Self-expiry items, stock entries, stock adjustment items and stock transfers are each
 * loaded in their own query with no change tracking. Each query projects only the product, the
 * batch or location, and the quantity. Entry and adjustment quantities are split by sign, so
 * AdjustedAdd and AdjustedLess grow only by non-negative amounts from them. Because all three
 * methods write to the same maps, their totals accumulate into the same aggregates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    private async Task AddSelfExpiryEntriesAsync(List<int> productIds, DateTime from, DateTime to,
        YearDbContext year, Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        // The upper bound is the exclusive midnight after the to day: a to of 31 Mar 15:30 gives 1
        // Apr 00:00, so rows from any time on 31 Mar are kept. from is compared as passed,
        // including its time part.
        var toExclusive = to.Date.AddDays(1);
        // Only items with a positive quantity whose parent entry falls inside the window are
        // counted, because the join drops items whose entry lies outside it.
        var expiryRows = await year.SelfExpiryEntryItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId) && i.Qty > 0)
            .Join(
                year.SelfExpiryEntries.AsNoTracking().Where(e => e.EntryDate >= from && e.EntryDate < toExclusive),
                i => i.SelfExpiryEntryId,
                e => e.Id,
                (i, _) => new
                {
                    i.ProductId,
                    i.BatchNo,
                    i.Qty
                })
            .ToListAsync();

        foreach (var item in expiryRows)
        {
            // Expired stock is always booked as a reduction.
            GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo).AdjustedLess += item.Qty;
        }
    }

    private async Task AddStockEntriesAsync(List<int> productIds, DateTime from, DateTime to,
        YearDbContext year, Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);
        var entryRows = await year.StockEntries.AsNoTracking()
            .Where(se => productIds.Contains(se.ProductId) && se.EntryDate >= from && se.EntryDate < toExclusive)
            .Select(se => new
            {
                se.ProductId,
                se.BatchNo,
                se.Qty
            })
            .ToListAsync();

        foreach (var item in entryRows)
        {
            var batch = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // A zero quantity lands in AdjustedAdd and changes nothing, while a quantity of -5
            // adds 5 to AdjustedLess.
            if (item.Qty >= 0)
            {
                batch.AdjustedAdd += item.Qty;
            }
            else
            {
                batch.AdjustedLess += -item.Qty;
            }
        }

        // Zero adjustments are filtered out in the query because they would change neither total.
        var adjustmentRows = await year.StockAdjustmentEntryItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId) && i.AdjustmentQty != 0)
            .Join(
                year.StockAdjustmentEntries.AsNoTracking().Where(e => e.EntryDate >= from && e.EntryDate < toExclusive),
                i => i.StockAdjustmentEntryId,
                e => e.Id,
                (i, _) => new
                {
                    i.ProductId,
                    i.BatchNo,
                    i.AdjustmentQty
                })
            .ToListAsync();

        foreach (var item in adjustmentRows)
        {
            var batch = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            if (item.AdjustmentQty >= 0)
            {
                batch.AdjustedAdd += item.AdjustmentQty;
            }
            else
            {
                batch.AdjustedLess += -item.AdjustmentQty;
            }
        }
    }

    private async Task AddStockTransfersAsync(List<int> productIds, DateTime from, DateTime to,
        YearDbContext year, Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);
        var transfers = await year.StockTransfers.AsNoTracking()
            .Where(t => productIds.Contains(t.ProductId) && t.TransferDate >= from && t.TransferDate < toExclusive)
            .Select(t => new { t.ProductId, t.FromLocation, t.ToLocation, t.Qty })
            .ToListAsync();

        foreach (var transfer in transfers)
        {
            // Transfers pass a location instead of a batch number as the key, debiting the source
            // location and crediting the destination. A null or blank side is skipped, so a
            // one-sided transfer touches only one aggregate.
            if (!string.IsNullOrWhiteSpace(transfer.FromLocation))
            {
                GetOrCreate(productMap, batchMap, transfer.ProductId, transfer.FromLocation!).AdjustedLess += transfer.Qty;
            }

            if (!string.IsNullOrWhiteSpace(transfer.ToLocation))
            {
                GetOrCreate(productMap, batchMap, transfer.ProductId, transfer.ToLocation!).AdjustedAdd += transfer.Qty;
            }
        }
    }
}
