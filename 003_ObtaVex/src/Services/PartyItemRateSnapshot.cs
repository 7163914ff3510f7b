/*
 * Builds per-product rate snapshots and copies them onto sale-rate drafts. Capture reads each
 * requested product's rates from the master product table. When a year context is given, it also
 * reads the newest "Primary" stock batch, and any product rate that is not positive falls back to
 * that batch's value. Both Apply overloads pass the drafts' product ids to Capture and hand each
 * returned row to the draft's ApplyRates; drafts without a row stay unchanged.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public static class PartyItemRateSnapshot
{
    public static void Apply(
        MasterDbContext master,
        YearDbContext year,
        IList<PartyProductSaleRateDraft> drafts)
    {
        // An empty list returns before any database query is made.
        if (drafts.Count == 0)
        {
            return;
        }

        var rows = Capture(
            master,
            year,
            drafts.Select(draft => draft.ProductId));

        foreach (var draft in drafts)
        {
            if (rows.TryGetValue(draft.ProductId, out var row))
            {
                draft.ApplyRates(row);
            }
        }
    }

    public static void Apply(
        MasterDbContext master,
        YearDbContext year,
        PartyProductSaleRateDraft draft)
    {
        var rows = Capture(master, year, [draft.ProductId]);

        if (rows.TryGetValue(draft.ProductId, out var row))
        {
            draft.ApplyRates(row);
        }
    }

    public static Dictionary<int, Rates> Capture(
        MasterDbContext master,
        YearDbContext year,
        IEnumerable<int> productIds)
    {
        // Non-positive ids are dropped and duplicates removed, so ids [5, 0, 5] query only product
        // 5.
        var ids = productIds
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        var result = new Dictionary<int, Rates>();

        if (ids.Count == 0)
        {
            return result;
        }

        var products = master.Products
            .AsNoTracking()
            .Where(product => ids.Contains(product.Id))
            .Select(product => new
            {
                product.Id,
                product.SaleRate1,
                product.SaleRate2,
                product.SaleRate3,
                product.SaleRate4,
                product.Mrp,
                product.PurchaseRate,
                product.EffectivePurchaseRate,
                product.NetPurchaseRate
            })
            .ToList();

        var batches = new Dictionary<int, BatchRates>();
        // Without a year context, batches stays empty, so every rate comes from the product alone
        // and is 0 where the product rate is not positive.
        if (year is not null)
        {
            // Rows are materialised before grouping, so grouping and ordering run in memory. Per
            // product, the batch with the latest ModifiedDate, or CreatedDate when that is null,
            // wins, and ties go to the highest Id.
            batches = year.StockBatches
                .AsNoTracking()
                .Where(batch => ids.Contains(batch.ProductId) &&
                    batch.StockType == "Primary")
                .Select(batch => new BatchRates(
                    batch.ProductId,
                    batch.SaleRate,
                    batch.SaleRate2,
                    batch.SaleRate3,
                    batch.SaleRate4,
                    batch.MRP,
                    batch.PurchaseRate,
                    batch.EPR,
                    batch.NPR,
                    batch.ModifiedDate ?? batch.CreatedDate,
                    batch.Id))
                .ToList()
                .GroupBy(batch => batch.ProductId)
                .ToDictionary(
                    group => group.Key,
                    group => group
                        .OrderByDescending(batch => batch.ChangedAt)
                        .ThenByDescending(batch => batch.Id)
                        .First());
        }

        // Only products found in master get an entry, so a product id that has batches but no
        // product row is absent from the result.
        foreach (var product in products)
        {
            BatchRates? batch = batches.TryGetValue(product.Id, out var value)
                ? value
                : null;
            // Example: product SaleRate1 0 and batch SaleRate 12.5 give Ptr 12.5, while a product
            // SaleRate1 of 10 keeps 10.
            result[product.Id] = new Rates(
                First(product.SaleRate1, batch?.Ptr ?? 0),
                First(product.SaleRate2, batch?.SaleRate2 ?? 0),
                First(product.SaleRate3, batch?.SaleRate3 ?? 0),
                First(product.SaleRate4, batch?.SaleRate4 ?? 0),
                First(product.Mrp, batch?.Mrp ?? 0),
                First(product.PurchaseRate, batch?.PurchaseRate ?? 0),
                First(product.EffectivePurchaseRate, batch?.Epr ?? 0),
                First(product.NetPurchaseRate, batch?.Npr ?? 0));
        }

        return result;
    }

    /// <summary>
    /// A zero or negative item rate counts as missing, and the batch rate is taken even when it is
    /// 0 too.
    /// </summary>
    private static decimal First(decimal itemRate, decimal batchRate) =>
        itemRate > 0 ? itemRate : batchRate;

    /// <summary>
    /// Ptr holds the first sale rate, taken from SaleRate1 or the batch SaleRate.
    /// </summary>
    public readonly record struct Rates(
        decimal Ptr,
        decimal SaleRate2,
        decimal SaleRate3,
        decimal SaleRate4,
        decimal Mrp,
        decimal PurchaseRate,
        decimal Epr,
        decimal Npr);

    /// <summary>
    /// ChangedAt and Id exist only to pick the newest batch per product.
    /// </summary>
    private readonly record struct BatchRates(
        int ProductId,
        decimal Ptr,
        decimal SaleRate2,
        decimal SaleRate3,
        decimal SaleRate4,
        decimal Mrp,
        decimal PurchaseRate,
        decimal Epr,
        decimal Npr,
        DateTime ChangedAt,
        int Id);
}
