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
    /// AsyncLocal keeps the series choice per async flow, so builds that run at the same time each
    /// see their own value. When it holds no value, the sales-side loaders apply no document series
    /// filter.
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
        // Ptr and SaleRate both read SaleRate1. Any basis not listed falls back to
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
            var taxRate = product.Tax?.Rate ?? 0m;
            // A missing tax or a zero or negative rate leaves the rate unchanged.
            if (taxRate > 0)
            {
                // The rate is grossed up by the tax rate. For example, 100 at a 12% tax rate
                // becomes 100 × 1.12 = 112.
                value *= 1m + (taxRate / 100m);
            }
        }

        return value;
    }

    private async Task<HashSet<int>> ResolveDivisionFilterAsync(MasterDbContext master, StockSalesStatementOptions stmt)
    {
        // Legacy fields are normalised first so the collections and cycle day read below reflect
        // them.
        stmt.NormalizeLegacyFields();
        var cycleDay = stmt.StatementCycleDay;

        HashSet<int> ids;
        if (stmt.CompanyDivisionIds.Count > 0)
        {
            // Explicitly chosen divisions are used as given, without the IsActive filter applied
            // in the other branches.
            ids = stmt.CompanyDivisionIds.ToHashSet();
        }
        else if (stmt.MainCompanyIds.Count > 0)
        {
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

        // When no cycle day is set, every selected division is returned.
        if (cycleDay == null)
        {
            return ids;
        }

        // Full division entities are loaded because MatchesCycleDay runs in memory, not in SQL.
        // The result can be empty when no division matches.
        var cycleDivs = await master.CompanyDivisions.AsNoTracking()
            .Where(d => ids.Contains(d.Id))
            .ToListAsync();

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
        // Every requested product gets an entry up front, so products with no movement still
        // appear with zero totals. Batch mode creates entries only for batches that have movement.
        var map = productIds.ToDictionary(id => id, _ => new MovementAggregate());
        // An empty product list returns at once. No query is sent with an empty Contains list.
        if (productIds.Count == 0)
        {
            return map;
        }

        // Product mode and batch mode call the same steps in the same order. The only difference
        // is which map is passed. Keep the two lists in step.
        await AddPurchaseAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddPurchaseChallanStockAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddPurchaseReturnAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddPurchaseReturnChallanStockAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddSalesAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddSalesChallanStockAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddSalesReturnAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddSalesReturnChallanStockAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddStockAdjustmentsAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddStockTransfersAsync(year, productIds, from, to, productMap: map, batchMap: null);
        await AddSelfExpiryAsync(year, productIds, from, to, productMap: map, batchMap: null);
        if (includePendingChallan)
        {
            await PendingChallanReportHelper.AddPendingSalesChallansAsync(
                year, productIds, from, to,
                (productId, _, _, _, amount, discount, _, ptrAmount) =>
                {
                    // Pending sales challans add only value, not quantity. The helper must report
                    // only ids from productIds, or the indexer throws.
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
        var map = new Dictionary<BatchKey, MovementAggregate>();
        if (productIds.Count == 0)
        {
            return map;
        }

        await AddPurchaseAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddPurchaseChallanStockAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddPurchaseReturnAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddPurchaseReturnChallanStockAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddSalesAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddSalesChallanStockAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddSalesReturnAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddSalesReturnChallanStockAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddStockAdjustmentsAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddStockTransfersAsync(year, productIds, from, to, productMap: null, batchMap: map);
        await AddSelfExpiryAsync(year, productIds, from, to, productMap: null, batchMap: map);
        if (includePendingChallan)
        {
            await PendingChallanReportHelper.AddPendingSalesChallansAsync(
                year, productIds, from, to,
                (productId, batchNo, _, _, amount, discount, _, ptrAmount) =>
                {
                    // Pending challan batches go through the same normalisation, so they merge
                    // with posted lines for the same batch.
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

    /// <summary>
    /// Inward and outward values are recomputed from the component totals, so running this twice
    /// gives the same result.
    /// </summary>
    private static void FinalizeAggregates(IEnumerable<MovementAggregate> aggregates)
    {
        foreach (var agg in aggregates)
        {
            // This must run after every Add step, including pending challans, because it reads
            // their totals. For example, purchase 100 + sales return 5 + adjusted add 2 gives
            // inward 107. Sales 60 + challan 10 + purchase return 3 + adjusted less 1 gives
            // outward 74.
            agg.InwardPhysical =
                agg.PurchasePhysical + agg.SalesReturnPhysical + agg.AdjustedAdd;
            agg.InwardFree = agg.PurchaseFree + agg.SalesReturnFree;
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
        if (batchMap != null)
        {
            // The batch number is trimmed, and a blank or null number becomes empty. This way
            // "B1", " B1 " and "B1 " share one row, and all lines with no batch collapse into a
            // single row per product.
            var key = new BatchKey(productId, NormalizeBatch(batchNo));
            if (!batchMap.TryGetValue(key, out var entry))
            {
                entry = new MovementAggregate();
                batchMap[key] = entry;
            }

            return entry;
        }

        // This is product mode. The map must already hold the id, otherwise the indexer throws.
        // The queries keep only ids from productIds, which seeds the map.
        return productMap![productId];
    }

    private static async Task AddPurchaseAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseItems.AsNoTracking()
            .Where(x => x.Purchase!.PurchaseDate >= from && x.Purchase.PurchaseDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchasePhysical += item.PhysicalQty;
            entry.PurchaseFree += item.FreeQty;
            entry.PurchaseAmount += item.TotalAmount;
            if (!string.IsNullOrWhiteSpace(item.Packing))
            {
                // When several lines carry a Packing value, the last non-blank one read wins. A
                // blank value never overwrites an earlier one.
                entry.DrCr = item.Packing;
            }

            // The product's Packages value is used only when it is non-empty. If Product is not
            // loaded, this is skipped.
            if (item.Product?.Packages is { Length: > 0 })
            {
                entry.Packing = item.Product.Packages!;
            }
        }
    }

    private static async Task AddPurchaseReturnAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseReturnItems.AsNoTracking()
            .Where(x => x.PurchaseReturn!.ReturnDate >= from && x.PurchaseReturn.ReturnDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchaseReturnPhysical += item.PhysicalQty;
            entry.PurchaseReturnAmount += item.TotalAmount;
        }
    }

    private static async Task AddPurchaseChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseChallanItems.AsNoTracking()
            .Where(x => x.PurchaseChallan!.ChallanDate >= from && x.PurchaseChallan.ChallanDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchaseChallanPhysical += item.PhysicalQty;
            entry.PurchaseChallanFree += item.FreeQty;
            entry.PurchaseAmount += item.TotalAmount;
            if (!string.IsNullOrWhiteSpace(item.Packing))
            {
                entry.DrCr = item.Packing;
            }

            if (item.Product?.Packages is { Length: > 0 })
            {
                entry.Packing = item.Product.Packages!;
            }
        }
    }

    private static async Task AddPurchaseReturnChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.PurchaseReturnChallanItems.AsNoTracking()
            .Where(x => x.PurchaseReturnChallan!.ChallanDate >= from && x.PurchaseReturnChallan.ChallanDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.PurchaseReturnChallanPhysical += item.PhysicalQty;
            entry.PurchaseReturnAmount += item.TotalAmount;
        }
    }

    private static async Task AddSalesReturnAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var gate = SeriesGate.Value;
        var items = await year.SalesReturnItems.AsNoTracking()
            .Where(x => x.SalesReturn!.ReturnDate >= from && x.SalesReturn.ReturnDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesReturn!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SalesReturnPhysical += item.PhysicalQty;
            entry.SalesReturnFree += item.FreeQty;
            entry.SalesReturnAmount += item.TotalAmount;
            entry.SalesReturnPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddSalesChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var gate = SeriesGate.Value;
        var items = await year.SalesChallanItems.AsNoTracking()
            .Where(x => x.SalesChallan!.ChallanDate >= from && x.SalesChallan.ChallanDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesChallan!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SalesChallanPhysical += item.PhysicalQty;
            entry.SalesChallanFree += item.FreeQty;
            entry.SalesChallanAmount += item.TotalAmount;
            // Challan values go into both the challan-only total and the overall sales totals.
            // This lets despatch value include challans while the challan share stays visible on
            // its own.
            entry.SalesAmount += item.TotalAmount;
            entry.SalesDiscount += item.DiscAmount;
            entry.SalesTax += item.TaxAmount;
            entry.SalesPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddSalesReturnChallanStockAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var gate = SeriesGate.Value;
        var items = await year.SalesReturnChallanItems.AsNoTracking()
            .Where(x => x.SalesReturnChallan!.ChallanDate >= from && x.SalesReturnChallan.ChallanDate < to
                && productIds.Contains(x.ProductId)
                && (gate == null || x.SalesReturnChallan!.DocumentSeriesId == gate.Value.DocumentSeriesId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SalesReturnChallanPhysical += item.PhysicalQty;
            entry.SalesReturnChallanFree += item.FreeQty;
            entry.SalesReturnChallanAmount += item.TotalAmount;
            // Return challan free quantity and amounts also go into the overall sales return
            // totals, as sales challans do for sales. Their physical quantity stays only in the
            // challan field.
            entry.SalesReturnFree += item.FreeQty;
            entry.SalesReturnAmount += item.TotalAmount;
            entry.SalesReturnPtrAmount += item.PtrAmount;
        }
    }

    private static async Task AddStockAdjustmentsAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.StockAdjustmentItems.AsNoTracking()
            .Where(x => x.StockAdjustment!.AdjustmentDate >= from
                && x.StockAdjustment.AdjustmentDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            // StockCorrectionReportHelper decides the direction. The quantity is added as stored,
            // so it is expected to be positive in both cases.
            if (StockCorrectionReportHelper.IsReductionLine(item))
            {
                entry.AdjustedLess += item.PhysicalQty;
            }
            else
            {
                entry.AdjustedAdd += item.PhysicalQty;
            }
        }
    }

    private static async Task AddSelfExpiryAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        // DescriptionType is compared as an int, so the enum is cast to a constant for use in the
        // EF query. No series gate is applied here. A gated sales return of this type is therefore
        // counted both here and in the sales return totals.
        const int expiryDesc = (int)SalesReturnDescription.Expiry;
        var items = await year.SalesReturnItems.AsNoTracking()
            .Where(x => x.SalesReturn!.ReturnDate >= from && x.SalesReturn.ReturnDate < to
                && productIds.Contains(x.ProductId)
                && x.DescriptionType == expiryDesc)
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.SelfExpiryPhysical += item.PhysicalQty;
            entry.SelfExpiryFree += item.FreeQty;
            entry.SelfExpiryAmount += item.TotalAmount;
        }
    }

    private static async Task AddStockTransfersAsync(
        YearDbContext year,
        List<int> productIds,
        DateTime from,
        DateTime to,
        Dictionary<int, MovementAggregate>? productMap,
        Dictionary<BatchKey, MovementAggregate>? batchMap)
    {
        var items = await year.StockTransferItems.AsNoTracking()
            .Where(x => x.StockTransfer!.TransferDate >= from && x.StockTransfer.TransferDate < to
                && productIds.Contains(x.ProductId))
            .ToListAsync();

        foreach (var item in items)
        {
            var entry = GetOrCreate(productMap, batchMap, item.ProductId, item.BatchNo);
            entry.TransferPhysical += item.PhysicalQty;
            entry.TransferFree += item.FreeQty;
        }
    }

    /// <summary>
    /// This is the single rule for batch identity. Both BatchKey creation and all lookups go
    /// through it.
    /// </summary>
    private static string NormalizeBatch(string? batchNo) =>
        string.IsNullOrWhiteSpace(batchNo) ? string.Empty : batchNo.Trim();

    /// <summary>Key of a product/batch pair for per-batch movement aggregates.</summary>
    private readonly partial struct BatchKey : IEquatable<BatchKey>
    {
        /// <summary>
        /// Equality must cover ProductId and BatchNo, so one product/batch pair maps to one
        /// aggregate.
        /// </summary>
        public int ProductId { get; init; }

        public BatchKey(int ProductId, string BatchNo)
        {
            this.ProductId = ProductId;
            this.BatchNo = BatchNo;
        }
    }
}
