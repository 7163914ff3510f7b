/*
 * Reads sales challan, sales credit note and sales return challan lines for the given products and
 * period, and adds their quantities into per-product and per-batch MovementAggregate entries. Each
 * quantity is scaled by that line's conversion factor. All three methods follow the same path: an
 * EF Core query joins item rows to their header to apply the date window and fetch the document
 * series, the rows are loaded, and then each row passes KeepMovementSeries and is added through
 * GetOrCreate. Credit notes add amounts as well as quantities, while both challan kinds add only
 * quantities. The methods only add to the maps passed in, so calling one twice for the same period
 * counts its rows twice.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Builds the stock sales statement – per product and batch, sales challans
/// and salable sales returns are aggregated. Packing / Qty / Free convert to
/// the product UOM (units per SKU).
/// </summary>
public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// Adds the sales challan quantities (physical and free) of the selected
    /// period to the product and batch aggregates.
    /// </summary>
    private static async Task PopulateSalesChallansAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        // The upper bound becomes midnight at the start of the day after to, so lines at any time
        // on the last day are included; for example, 5pm on the last day becomes the next
        // midnight, which the query compares with <. The lower bound uses from exactly as given,
        // without truncating it to a date.
        var toExclusive = to.Date.AddDays(1);

        // The product and date filters run in the database through the join, while the series
        // check below runs in memory on the loaded rows.
        var challanItems = await year.SalesChallanItems
            .AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId))
            .Join(year.SalesChallans.AsNoTracking().Where(c => c.ChallanDate >= from && c.ChallanDate < toExclusive),
                item => item.SalesChallanId,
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

        foreach (var challanItem in challanItems)
        {
            // Every row is passed with NoSeriesRestriction; rows it rejects add nothing to either
            // map.
            if (!KeepMovementSeries(challanItem.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var converted = ProductUnitConversionService.NormalizeFactor(challanItem.ConversionFactor);
            var aggregate = GetOrCreate(productMap, batchMap, challanItem.ProductId, challanItem.BatchNo);
            // Physical quantity counts paid and free goods together, so Qty 10, FreeQty 2 and a
            // normalized factor of 6 add 72 here.
            aggregate.SalesChallanPhysical += (challanItem.Qty + challanItem.FreeQty) * converted;
            // Free goods are also tracked on their own; the same line adds 12 here.
            aggregate.SalesChallanFree += challanItem.FreeQty * converted;
        }
    }

    /// <summary>
    /// Adds the salable sales returns (credit notes not raised from a challan)
    /// of the selected period, with their amounts and free-goods value.
    /// </summary>
    private static async Task PopulateSalesReturnsAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);

        // Only salable, sales-return credit note items with no SourceChallanNo are read here;
        // sales return challan quantities reach the same SalesReturn fields through
        // PopulateSalesReturnChallansAsync.
        var returnItems = await year.CreditNoteItems
            .AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId)
                        && i.ReturnDisposition == SalesReturnDisposition.Salable
                        && i.SourceChallanNo == null)
            .Join(year.CreditNotes.AsNoTracking().Where(c => c.IsSalesReturn && c.NoteDate >= from && c.NoteDate < toExclusive),
                i => i.CreditNoteId,
                c => c.Id,
                (i, c) => new
                {
                    i.ProductId,
                    i.BatchNo,
                    i.Qty,
                    i.FreeQty,
                    i.ConversionFactor,
                    i.Amount,
                    i.Ptr,
                    i.Rate,
                    c.DocumentSeriesId
                })
            .ToListAsync();

        foreach (var returnItem in returnItems)
        {
            if (!KeepMovementSeries(returnItem.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var aggregate = GetOrCreate(productMap, batchMap, returnItem.ProductId, returnItem.BatchNo);
            var converted = ProductUnitConversionService.NormalizeFactor(returnItem.ConversionFactor);
            aggregate.SalesReturnPhysical += (returnItem.Qty + returnItem.FreeQty) * converted;
            aggregate.SalesReturnFree += returnItem.FreeQty * converted;
            // Amount is added as stored, without the conversion factor.
            aggregate.SalesReturnAmount += returnItem.Amount;

            // Ptr is used when it is positive, otherwise Rate; a zero or negative Ptr falls back
            // to Rate.
            var rate = returnItem.Ptr > 0 ? returnItem.Ptr : returnItem.Rate;
            // The free-goods value is priced per converted unit, so FreeQty 2, factor 6, Ptr 0 and
            // Rate 5 add 60.
            aggregate.SalesReturnFreeAmount += returnItem.FreeQty * converted * rate;
        }
    }

    /// <summary>
    /// Adds the salable sales return challan quantities of the selected period.
    /// </summary>
    private static async Task PopulateSalesReturnChallansAsync(
        List<int> productIds,
        DateTime from,
        DateTime to,
        YearDbContext year,
        Dictionary<int, MovementAggregate> productMap,
        Dictionary<BatchKey, MovementAggregate> batchMap)
    {
        var toExclusive = to.Date.AddDays(1);

        // Unlike credit note items, these lines are not filtered on SourceChallanNo; only the
        // Salable disposition and the date window apply.
        var returnChallanItems = await year.SalesReturnChallanItems
            .AsNoTracking()
            .Where(i => productIds.Contains(i.ProductId)
                        && i.ReturnDisposition == SalesReturnDisposition.Salable)
            .Join(year.SalesReturnChallans.AsNoTracking().Where(c => c.ChallanDate >= from && c.ChallanDate < toExclusive),
                item => item.SalesReturnChallanId,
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

        foreach (var challanItem in returnChallanItems)
        {
            if (!KeepMovementSeries(challanItem.DocumentSeriesId, NoSeriesRestriction))
                continue;

            var converted = ProductUnitConversionService.NormalizeFactor(challanItem.ConversionFactor);
            var aggregate = GetOrCreate(productMap, batchMap, challanItem.ProductId, challanItem.BatchNo);
            // These rows add to the same physical and free return totals as credit notes, but they
            // add nothing to SalesReturnAmount or SalesReturnFreeAmount.
            aggregate.SalesReturnPhysical += (challanItem.Qty + challanItem.FreeQty) * converted;
            aggregate.SalesReturnFree += challanItem.FreeQty * converted;
        }
    }
}
