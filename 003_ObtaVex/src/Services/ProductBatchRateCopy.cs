/*
 * Turns a batch's rate fields into a Rates value and writes them onto a Product. Each positive
 * rate is normalized with DecimalPrecision.Rate and stored only where it differs from the current
 * value, and ModifiedDate is stamped when anything changed. ApplyToProductsAsync loads the target
 * products in chunks of 500 ids, applies each one's rates, and saves once at the end.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

/// <summary>
/// Copies rates from opening stock batches onto master products.
/// </summary>
public static class ProductBatchRateCopy
{
    /// <summary>The rate fields carried by one purchase batch.</summary>
    public readonly record struct Rates(
        decimal SaleRate,
        decimal SaleRate2,
        decimal SaleRate3,
        decimal SaleRate4,
        decimal Mrp,
        decimal PurchaseRate,
        decimal Epr,
        decimal Npr);

    /// <summary>
    /// The fields map by position: SaleRate1 to SaleRate, MRP to Mrp, EffectivePurchaseRate to Epr
    /// and NetPurchaseRate to Npr.
    /// </summary>
    public static Rates FromOpening(ProductOpeningBatch batch) => new(
        batch.SaleRate1, batch.SaleRate2, batch.SaleRate3, batch.SaleRate4,
        batch.MRP, batch.PurchaseRate, batch.EffectivePurchaseRate, batch.NetPurchaseRate);

    /// <summary>Applies the positive rates; true when the product changed.</summary>
    public static bool Apply(Product product, Rates rates)
    {
        // The non-short-circuit |= makes every Set call run. With || the fields after the first
        // change would be skipped.
        var changed = false;
        changed |= Set(rates.SaleRate, v => product.SaleRate1 = v, product.SaleRate1);
        changed |= Set(rates.SaleRate2, v => product.SaleRate2 = v, product.SaleRate2);
        changed |= Set(rates.SaleRate3, v => product.SaleRate3 = v, product.SaleRate3);
        changed |= Set(rates.SaleRate4, v => product.SaleRate4 = v, product.SaleRate4);
        changed |= Set(rates.Mrp, v => product.Mrp = v, product.Mrp);
        changed |= Set(rates.PurchaseRate, v => product.PurchaseRate = v, product.PurchaseRate);
        changed |= Set(rates.Epr, v => product.EffectivePurchaseRate = v, product.EffectivePurchaseRate);
        changed |= Set(rates.Npr, v => product.NetPurchaseRate = v, product.NetPurchaseRate);

        if (changed)
        {
            // The timestamp is local time and is written only when at least one field actually
            // changed.
            product.ModifiedDate = DateTime.Now;
        }

        return changed;
    }

    /// <summary>
    /// Loads the products for the given ids, applies their batch rates and saves them.
    /// Returns the number of changed products.
    /// </summary>
    public static async Task<int> ApplyToProductsAsync(
        MasterDbContext master,
        IReadOnlyDictionary<int, Rates> ratesByProduct,
        CancellationToken cancellationToken = default)
    {
        // An empty dictionary returns 0 without querying the database.
        if (ratesByProduct.Count == 0)
        {
            return 0;
        }

        var updated = 0;
        var ids = ratesByProduct.Keys.ToList();
        // Chunking bounds the id list translated into the SQL filter. For example, 1200 ids give
        // three queries of 500, 500 and 200.
        foreach (var slice in ids.Skip(0).Chunk(500))
        {
            var idSet = slice.ToList();
            var products = await master.Products
                .Where(product => idSet.Contains(product.Id))
                .ToListAsync(cancellationToken);

            // Ids with no matching product are skipped. The loaded products are tracked, so the
            // single SaveChangesAsync below persists every chunk's changes.
            foreach (var product in products)
            {
                if (ratesByProduct.TryGetValue(product.Id, out var rates) && Apply(product, rates))
                {
                    updated++;
                }
            }
        }

        // Nothing is saved when no product changed.
        if (updated > 0)
        {
            await master.SaveChangesAsync(cancellationToken);
        }

        return updated;
    }

    /// <summary>
    /// A zero or negative value means there is no rate and leaves the field untouched. The
    /// comparison uses the normalized value, so a value that differs only beyond the rate precision
    /// counts as unchanged.
    /// </summary>
    private static bool Set(decimal value, Action<decimal> assign, decimal current)
    {
        if (value <= 0)
        {
            return false;
        }

        var normalized = DecimalPrecision.Rate(value);
        if (current == normalized)
        {
            return false;
        }

        assign(normalized);
        return true;
    }
}
