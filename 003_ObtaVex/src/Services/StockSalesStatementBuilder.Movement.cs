/*
 * Adds purchase and purchase-return quantities into per-product and per-batch movement aggregates
 * for a date window. Each of the three loaders queries one document type from the year context,
 * joins item rows to their header to get the date and document series, and keeps only the
 * requested products. Rows whose series fails KeepMovementSeries are skipped in memory. The rest
 * are scaled by the normalised unit conversion factor and added to the aggregate that GetOrCreate
 * returns, so all loaders accumulate into the same two caller-owned maps.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObtaVex.Services;

public sealed partial class StockSalesStatementBuilder
{
    private async Task LoadPurchaseAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        // The upper bound is midnight after the "to" day, so documents timed at any hour of that
        // day still count. A "to" value of 15:00 becomes the next midnight, which is excluded by
        // the strict less-than.
        var toExclusive = to.Date.AddDays(1);
        var rows = await year.PurchaseChallanItems.AsNoTracking()
            .Where(i =>
                productIds.Contains(i.ProductId))
            .Join(year.PurchaseChallans.AsNoTracking()
                    .Where(c => c.ChallanDate >= from && c.ChallanDate < toExclusive),
                item => item.PurchaseChallanId,
                challan => challan.Id,
                (item, challan) => new
                {
                    item.ProductId,
                    item.BatchNo,
                    item.Qty,
                    item.FreeQty,
                    item.ConversionFactor,
                    challan.DocumentSeriesId
                })
            .ToListAsync();

        foreach (var row in rows)
        {
            // The series check runs after the rows are fetched, so the database query returns
            // every matching series.
            if (!KeepMovementSeries(row.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var factor = ProductUnitConversionService.NormalizeFactor(row.ConversionFactor);
            var aggregate = GetOrCreate(productMap, batchMap, row.ProductId, row.BatchNo);
            // Physical quantity includes free goods, so PurchaseFree is a part of
            // PurchasePhysical, not an addition to it. For example, Qty 10, FreeQty 2 and factor 6
            // add 72 to physical and 12 to free.
            aggregate.PurchasePhysical += (row.Qty + row.FreeQty) * factor;
            aggregate.PurchaseFree += row.FreeQty * factor;
        }
    }

    private async Task LoadPurchaseReturnCreditNotesAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);
        // Only genuine purchase returns whose items carry no source challan number are read, and
        // only from debit notes flagged as purchase returns.
        var rows = await year.DebitNoteItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId)
                        && i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn
                        && i.SourceChallanNo == null)
            .Join(year.DebitNotes.AsNoTracking()
                    .Where(d => d.IsPurchaseReturn
                                && d.NoteDate >= from
                                && d.NoteDate < toExclusive),
                i => i.DebitNoteId,
                d => d.Id,
                (i, d) => new
                {
                    i.ProductId,
                    i.BatchNo,
                    i.Qty,
                    i.FreeQty,
                    i.ConversionFactor,
                    i.Amount,
                    d.DocumentSeriesId
                })
            .ToListAsync();

        foreach (var row in rows)
        {
            // Apply the same series filter as PUR movements.
            if (!KeepMovementSeries(row.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var aggregate = GetOrCreate(productMap, batchMap, row.ProductId, row.BatchNo);
            var factor = ProductUnitConversionService.NormalizeFactor(row.ConversionFactor);
            // This adds to the same PurchaseReturnPhysical field that LoadPurchaseReturnAsync
            // fills, so both return sources end up in one total.
            aggregate.PurchaseReturnPhysical += (row.Qty + row.FreeQty) * factor;
            aggregate.PurchaseReturnFree += row.FreeQty * factor;
            // Amount is added as stored, without the conversion factor, because it is a value and
            // not a quantity.
            aggregate.PurchaseReturnAmount += row.Amount;
        }
    }

    private async Task LoadPurchaseReturnAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);
        // Return challan items carry no free quantity, so this query does not select one.
        var rows = await year.PurchaseReturnChallanItems.AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId)
                        && i.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn)
            .Join(year.PurchaseReturnChallans.AsNoTracking()
                    .Where(c => c.ChallanDate >= from && c.ChallanDate < toExclusive),
                item => item.PurchaseReturnChallanId,
                challan => challan.Id,
                (item, challan) => new
                {
                    item.ProductId,
                    item.BatchNo,
                    item.Qty,
                    item.ConversionFactor,
                    challan.DocumentSeriesId
                })
            .ToListAsync();

        foreach (var row in rows)
        {
            if (!KeepMovementSeries(row.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var factor = ProductUnitConversionService.NormalizeFactor(row.ConversionFactor);
            // Only Qty times factor is added here; PurchaseReturnFree and PurchaseReturnAmount are
            // left unchanged for challan-based returns.
            GetOrCreate(productMap, batchMap, row.ProductId, row.BatchNo).PurchaseReturnPhysical +=
                row.Qty * factor;
        }
    }

}
