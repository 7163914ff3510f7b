using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Shared rate resolution for Sales and Sales Orders.
/// Wholesale line grids use <see cref="ResolveWholesale"/> on the party product
/// primary rate as Rate 1; the batch P.Rate column shows <see cref="StandardBatchPtr"/>.
/// Standard and Doctor Invoice grids still use <see cref="Resolve"/> so changing the
/// Party SPR only affects the main Rate column, not the batch row Rate.
/// Priority stack: Party Product Primary-SPR → Selected Batch Stock-SPR → Product Standard-SPR → Zero.
/// </summary>
public static class PartySalesRateResolver
{
    public readonly record struct WholesaleSaleRate(decimal BilledRate, decimal StandardPtr);

    /// <summary>Manual wholesale line rate captured for saving as a party rate.</summary>
    public readonly record struct ManualWholesaleRate(int ProductId, string ProductName, decimal LineRate, decimal ConversionFactor);

    /// <summary>Party SPR rows to persist after a wholesale invoice save.</summary>
    public readonly record struct PartyRateSaveOffer(int ProductId, string ProductName, decimal PrimaryRate);

    /// <summary>
    /// Party primary rates (SPR) to save, plus the products whose invoice lines disagree on the rate.
    /// </summary>
    public readonly record struct PartyRateSavePlan(
        IReadOnlyList<PartyRateSaveOffer> Offers,
        IReadOnlyList<string> ConflictingProducts)
    {
        public static PartyRateSavePlan Empty { get; } =
            new(Array.Empty<PartyRateSaveOffer>(), Array.Empty<string>());
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces. A null, blank or unknown setting gives
    /// SaleRate1.
    /// </summary>
    public static RateType ParseOrDefault(string? setting)
    {
        if (!string.IsNullOrWhiteSpace(setting)
            && Enum.TryParse<RateType>(setting.Trim(), ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        return RateType.SaleRate1;
    }

    public static decimal FromProduct(RateType rateType, Product product)
    {
        var rate = rateType switch
        {
            RateType.SaleRate1 => product.SaleRate1,
            RateType.SaleRate2 => product.SaleRate2,
            RateType.SaleRate3 => product.SaleRate3,
            RateType.SaleRate4 => product.SaleRate4,
            RateType.PurchaseRate => product.PurchaseRate,
            RateType.EffectivePurchaseRate => product.EffectivePurchaseRate,
            RateType.NetPurchaseRate => product.NetPurchaseRate,
            RateType.Mrp => product.Mrp,
            _ => product.SaleRate1
        };

        // The chosen rate column wins only when it is positive. If not, SaleRate1 is used, then
        // Mrp, which may itself be zero.
        if (rate > 0)
            return rate;

        if (product.SaleRate1 > 0)
            return product.SaleRate1;

        return product.Mrp;
    }

    public static decimal FromBatch(RateType rateType, StockBatch batch)
    {
        var rate = rateType switch
        {
            RateType.SaleRate1 => batch.SaleRate,
            RateType.SaleRate2 => batch.SaleRate2,
            RateType.SaleRate3 => batch.SaleRate3,
            RateType.SaleRate4 => batch.SaleRate4,
            RateType.PurchaseRate => batch.PurchaseRate,
            RateType.EffectivePurchaseRate => batch.EPR,
            RateType.NetPurchaseRate => batch.NPR,
            RateType.Mrp => batch.MRP,
            _ => batch.SaleRate
        };

        // Same fallback as FromProduct but on the batch columns: the chosen rate, then SaleRate,
        // then MRP.
        if (rate > 0)
            return rate;

        if (batch.SaleRate > 0)
            return batch.SaleRate;

        return batch.MRP;
    }

    /// <param name="lastPartyItemRate">
    /// Historical <c>PartySalesTransItems.Rate</c> for the party+product pair.
    /// Wins over catalog rates when present.
    /// </param>
    public static decimal Resolve(
        decimal lastPartyItemRate,
        RateType rateType,
        Product? product,
        StockBatch? batch = null)
    {
        // Any positive historical party rate beats both the batch and the catalogue rates.
        if (lastPartyItemRate > 0)
            return lastPartyItemRate;

        if (batch is not null)
        {
            var fromBatch = FromBatch(rateType, batch);
            // A batch that gives zero falls through to the product rates instead of billing at
            // zero.
            if (fromBatch > 0)
                return fromBatch;
        }

        if (product is not null)
            return FromProduct(rateType, product);

        return 0m;
    }

    /// <summary>Batch Stock-SPR / P.Rate from the batch SaleRate, else the product SaleRate1 — not the Party SPR column.</summary>
    public static decimal StandardBatchPtr(StockBatch? batch, Product? product)
    {
        if (batch is not null && batch.SaleRate > 0)
            return batch.SaleRate;

        if (product is not null && product.SaleRate1 > 0)
            return product.SaleRate1;

        return 0m;
    }

    /// <summary>
    /// Wholesale grid: BilledRate uses Party product primary SPR first; the batch rate (or product rate)
    /// only when the party product rate is missing or zero. StandardPtr is the batch P.Rate always.
    /// Changing BilledRate on the party pane does not overwrite StandardPtr on batch selection.
    /// </summary>
    public static WholesaleSaleRate ResolveWholesale(
        decimal partyProductPrimaryRate,
        RateType rateType,
        Product? product,
        StockBatch? batch = null)
    {
        // A positive party rate wins outright. If there is a batch, the product is never consulted
        // here, even when FromBatch returns zero. Resolve falls back to the product in that case.
        var billed = partyProductPrimaryRate > 0
            ? partyProductPrimaryRate
            : batch is not null
                ? FromBatch(rateType, batch)
                : product is not null
                    ? FromProduct(rateType, product)
                    : 0m;

        return new WholesaleSaleRate(billed, StandardBatchPtr(batch, product));
    }

    /// <summary>Wholesale batch line columns in batch UOM (billed from party SPR; standard P.Rate from batch selection).</summary>
    public static WholesaleSaleRate ResolveWholesaleLine(
        decimal partyProductPrimaryRate,
        RateType rateType,
        Product? product,
        StockBatch? batch,
        decimal conversionFactor)
    {
        // Rates are resolved per primary unit first and then converted by conversionFactor, so
        // both columns use the same unit.
        var batchLine = ResolveWholesale(partyProductPrimaryRate, rateType, product, batch);
        return new WholesaleSaleRate(
            ProductUnitConversionService.ConvertRate(batchLine.BilledRate, 1m, conversionFactor),
            ProductUnitConversionService.ConvertRate(batchLine.StandardPtr, 1m, conversionFactor));
    }

    /// <summary>
    /// Groups lines by product id and rescales each line rate to the primary unit (factor 1). A
    /// product whose lines disagree after rounding is listed as a conflict and offers no rate at
    /// all. Lines with no product id, or with a rate that is zero or less before or after rounding,
    /// are skipped, so an empty input returns Empty.
    /// </summary>
    public static PartyRateSavePlan PlanPartyRateSaves(IEnumerable<ManualWholesaleRate> changes)
    {
        var byProduct = new Dictionary<int, (string Name, decimal Rate, bool Conflict)>();

        foreach (var change in changes)
        {
            if (change.ProductId <= 0 || change.LineRate <= 0)
                continue;

            var primary = DecimalPrecision.Rate(
                ProductUnitConversionService.ConvertRate(change.LineRate, change.ConversionFactor, 1m));
            if (primary <= 0)
                continue;

            // Blank names fall back to a generic label so offers and conflicts can always be
            // sorted and shown.
            var name = string.IsNullOrWhiteSpace(change.ProductName)
                ? "Product"
                : change.ProductName.Trim();

            if (!byProduct.TryGetValue(change.ProductId, out var existing))
            {
                byProduct[change.ProductId] = (name, primary, false);
                continue;
            }

            // Once a conflict is flagged it stays set, and the first name and rate are kept. So
            // 10, 12, 10 is still a conflict.
            if (existing.Rate != primary)
                byProduct[change.ProductId] = (existing.Name, existing.Rate, true);
        }

        var offers = byProduct
            .Where(pair => !pair.Value.Conflict)
            .Select(pair => new PartyRateSaveOffer(pair.Key, pair.Value.Name, pair.Value.Rate))
            .OrderBy(offer => offer.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var conflicts = byProduct
            .Where(pair => pair.Value.Conflict)
            .Select(pair => pair.Value.Name)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Returns the shared Empty instance when nothing was saved or flagged.
        return offers.Count == 0 && conflicts.Count == 0
            ? PartyRateSavePlan.Empty
            : new PartyRateSavePlan(offers, conflicts);
    }
}
