/*
 * Sums stock movements over a date range, either per product or per product and batch, and then
 * derives inward and outward quantities from those sums. It also values products under a chosen
 * valuation basis and decides which company divisions a statement covers. Both aggregate loaders
 * pass the same sequence of loaders one shared dictionary, with exactly one of productMap or
 * batchMap set. FinalizeAggregates must run last, after the optional pending-challan callbacks
 * too, because it overwrites the derived fields from the raw sums.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Builds Stock &amp; Sales Statement rows: per batch/product lines plus division/company totals.
/// </summary>
public sealed partial class StockSalesStatementBuilder
{
    /// <summary>
    /// AsyncLocal keeps a separate value for each asynchronous call flow, so concurrent statement
    /// builds do not see each other's series choice.
    /// </summary>
    private static readonly AsyncLocal<SeriesDocumentChoice?> SeriesGate = new();
    private static readonly HashSet<int> NoSeriesRestriction = new();

    /// <summary>
    /// Sale voucher value for despatch: <c>mode</c>=<c>Ptr</c> → line PTR total; <c>mode</c>=<c>PtrLessDiscPlusTax</c> → PTR − discount + tax; any other <c>mode</c> (or null) → PTR − discount.
    /// </summary>
    private static decimal ResolveDespatchAmountRaw(
        decimal salesAmount,
        decimal salesDiscount,
        decimal salesTax,
        decimal salesPtrAmount,
        StockSaleValueMode? mode = null) =>
        (mode ?? StockSaleValueMode.PtrLessDisc) switch
        {
            StockSaleValueMode.Ptr => salesPtrAmount,
            StockSaleValueMode.PtrLessDiscPlusTax => salesAmount - salesDiscount + salesTax,
            _ => salesAmount - salesDiscount
        };

    /// <param name="stmt">When given with GST enabled, the rate is grossed up by the product's tax rate.</param>
    private static decimal ResolveProductRate(
        Product product,
        ReportValuationBasis basis,
        StockSalesStatementOptions? stmt = null)
    {
        // Ptr and SaleRate both read SaleRate1, and any basis not listed falls back to
        // NetPurchaseRate.
        var value = basis switch
        {
            ReportValuationBasis.Mrp => product.Mrp,
            ReportValuationBasis.PurchaseRate => product.PurchaseRate,
            ReportValuationBasis.Epr => product.EffectivePurchaseRate,
            ReportValuationBasis.Ptr => product.SaleRate1,
            ReportValuationBasis.SaleRate => product.SaleRate1,
            _ => product.NetPurchaseRate
        };

        if (stmt is { WithGst: true })
        {
            // A product with no Tax counts as a zero rate, so the value stays unchanged.
            var taxRate = product.Tax?.Rate ?? 0m;
            if (taxRate > 0)
            {
                // For example, a rate of 100 with a 12% tax becomes 100 × 1.12 = 112.
                value *= 1m + (taxRate / 100m);
            }
        }

        return value;
    }

    private async Task<HashSet<int>> ResolveDivisionFilterAsync(MasterDbContext master, StockSalesStatementOptions stmt)
    {
        // This runs before any list or the cycle day is read, so the branches below see the
        // normalized options.
        stmt.NormalizeLegacyFields();
        var cycleDay = stmt.StatementCycleDay;

        HashSet<int> ids;
        // Explicit division ids take priority over main-company ids and are used as given, with no
        // IsActive check; duplicates collapse in the set.
        if (stmt.CompanyDivisionIds.Count > 0)
        {
            ids = stmt.CompanyDivisionIds.ToHashSet();
        }
        else if (stmt.MainCompanyIds.Count > 0)
        {
            // AsNoTracking keeps this read-only, and EF Core translates the Contains call into an
            // IN condition in SQL.
            var list = await master.CompanyDivisions.AsNoTracking()
                .Where(d => d.IsActive && stmt.MainCompanyIds.Contains(d.MainCompanyId))
                .Select(d => d.Id)
                .ToListAsync();
            ids = list.ToHashSet();
        }
        else
        {
            var list = await master.CompanyDivisions.AsNoTracking()
                .Where(d => d.IsActive)
                .Select(d => d.Id)
                .ToListAsync();
            ids = list.ToHashSet();
        }

        // With no cycle day, the id set is returned without further filtering.
        if (cycleDay == null)
        {
            return ids;
        }

        // Whole division rows are loaded because MatchesCycleDay takes the entity and is evaluated
        // in memory, not in SQL.
        var cycleDivs = await master.CompanyDivisions.AsNoTracking()
            .Where(d => ids.Contains(d.Id))
            .ToListAsync();

        // If no division matches the cycle day, the result is an empty set.
        return cycleDivs
            .Where(d => StatementCycleService.MatchesCycleDay(d, cycleDay))
            .Select(d => d.Id)
            .ToHashSet();
    }

    private async Task<Dictionary<int, MovementAggregate>> LoadMovementAggregatesAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        bool includePendingChallan)
    {
        // Every requested product is seeded up front, so the pending-challan callbacks and
        // GetOrCreate can index map[productId] directly. A product with no movements still yields
        // a zeroed aggregate.
        var map = productIds.ToDictionary(id => id, _ => new MovementAggregate());
        // An empty product list returns an empty map without touching the database.
        if (productIds.Count == 0)
        {
            return map;
        }

        await AccumulatePurchaseMovementsAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await LoadPurchaseAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await LoadPurchaseReturnCreditNotesAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await LoadPurchaseReturnAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await AddSalesAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await PopulateSalesChallansAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await PopulateSalesReturnsAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await PopulateSalesReturnChallansAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await AddStockEntriesAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await AddStockTransfersAsync(productIds, from, to, year, productMap: map, batchMap: null);
        await AddSelfExpiryEntriesAsync(productIds, from, to, year, productMap: map, batchMap: null);
        // Pending sales challans add only amount, discount and PTR amount, ignoring the other
        // values the helper supplies. Pending purchase challans add only the amount, so quantities
        // are unaffected.
        if (includePendingChallan)
        {
            await PendingChallanReportHelper.AddPendingSalesChallansAsync(
                year, productIds, from, to,
                (productId, _, _, _, amount, discount, _, ptrAmount) =>
                {
                    var entry = map[productId];
                    entry.SalesAmount += amount;
                    entry.SalesDiscount += discount;
                    entry.SalesPtrAmount += ptrAmount;
                });
            await PendingChallanReportHelper.AddPendingPurchaseChallansAsync(
                year, productIds, from, to,
                (productId, _, _, _, amount) => map[productId].PurchaseAmount += amount);
        }

        FinalizeAggregates(map.Values);
        return map;
    }

    private async Task<Dictionary<BatchKey, MovementAggregate>> LoadBatchMovementAggregatesAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        bool includePendingChallan)
    {
        // Unlike the per-product map, this one starts empty and gets an entry only for
        // product/batch pairs that actually have movements.
        var map = new Dictionary<BatchKey, MovementAggregate>();
        if (productIds.Count == 0)
        {
            return map;
        }

        await AccumulatePurchaseMovementsAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await LoadPurchaseAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await LoadPurchaseReturnCreditNotesAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await LoadPurchaseReturnAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await AddSalesAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await PopulateSalesChallansAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await PopulateSalesReturnsAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await PopulateSalesReturnChallansAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await AddStockEntriesAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await AddStockTransfersAsync(productIds, from, to, year, productMap: null, batchMap: map);
        await AddSelfExpiryEntriesAsync(productIds, from, to, year, productMap: null, batchMap: map);
        if (includePendingChallan)
        {
            await PendingChallanReportHelper.AddPendingSalesChallansAsync(
                year, productIds, from, to,
                (productId, batchNo, _, _, amount, discount, _, ptrAmount) =>
                {
                    // Passing a null productMap sends GetOrCreate down its batch path, where the
                    // batch number is normalized before lookup.
                    var entry = GetOrCreate(null, map, productId, batchNo);
                    entry.SalesAmount += amount;
                    entry.SalesDiscount += discount;
                    entry.SalesPtrAmount += ptrAmount;
                });
            await PendingChallanReportHelper.AddPendingPurchaseChallansAsync(
                year, productIds, from, to,
                (productId, batchNo, _, _, amount) =>
                    GetOrCreate(null, map, productId, batchNo).PurchaseAmount += amount);
        }

        FinalizeAggregates(map.Values);
        return map;
    }

    private static void FinalizeAggregates(IEnumerable<MovementAggregate> aggregates)
    {
        foreach (var agg in aggregates)
        {
            // For example, purchase 10, sales return 2 and adjusted add 1 give InwardPhysical =
            // 13.
            agg.InwardPhysical =
                agg.PurchasePhysical + agg.SalesReturnPhysical + agg.AdjustedAdd;
            agg.InwardFree = agg.PurchaseFree + agg.SalesReturnFree;
            // Outward counts sales challans and purchase returns as physical movement. The free
            // quantities cover only sales and challan free goods, so returns to supplier and
            // adjustments never change them.
            agg.OutwardPhysical =
                agg.SalesPhysical + agg.SalesChallanPhysical + agg.PurchaseReturnPhysical
                + agg.AdjustedLess;
            agg.OutwardFree = agg.SalesFree + agg.SalesChallanFree;
        }
    }

    private static MovementAggregate GetOrCreate(
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap,
        int productId,
        string? batchNo)
    {
        // If both maps are supplied, the batch map wins.
        if (batchMap != null)
        {
            var key = new BatchKey(productId, NormalizeBatch(batchNo));
            if (!batchMap.TryGetValue(key, out var entry))
            {
                entry = new MovementAggregate();
                batchMap[key] = entry;
            }

            return entry;
        }

        // On the product path the id must already be seeded, and a missing id throws
        // KeyNotFoundException. If both maps are null, the null-forgiving access throws instead.
        return productMap![productId];
    }

    /// <summary>
    /// Null, empty and whitespace-only batch numbers all become the empty string, so every
    /// batchless line of a product shares one entry; " B1 " and "B1" also share an entry.
    /// </summary>
    private static string NormalizeBatch(string? batchNo) =>
        string.IsNullOrWhiteSpace(batchNo) ? string.Empty : batchNo.Trim();

    /// <summary>Key of a product/batch pair for per-batch movement aggregates.</summary>
    private readonly partial struct BatchKey : IEquatable<BatchKey>
    {
        public int ProductId { get; init; }

        /// <summary>
        /// The parameters share the property names, so this. is needed to assign the properties.
        /// Keys built in GetOrCreate always carry the normalized batch text.
        /// </summary>
        public BatchKey(int ProductId, string BatchNo)
        {
            this.ProductId = ProductId;
            this.BatchNo = BatchNo;
        }
    }
}
