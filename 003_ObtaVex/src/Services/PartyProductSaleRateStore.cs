/*
 * Reads and writes per-party, per-product rate rows through MasterDbContext. The two loaders query
 * without change tracking: one returns a product-to-sale-rate map and the other returns editable
 * drafts. Replace, Upsert and UpsertDiscounts only stage adds, edits and removals on tracked
 * entities; none of them calls SaveChanges, so the caller must. Replace treats its drafts as the
 * party's whole list, while the two upserts touch only the products they are given. Every rate
 * column written here goes through Write and WriteSnapshot or the same rounding helpers.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class PartyProductSaleRateStore
{
    /// <summary>
    /// Returns the party's positive sale rates keyed by product id. A non-positive partyId returns
    /// an empty map without querying.
    /// </summary>
    public static Dictionary<int, decimal> LoadRates(MasterDbContext db, int partyId)
    {
        if (partyId <= 0)
        {
            return new();
        }

        return db.PartyProductSaleRates
            .AsNoTracking()
            .Where(rate => rate.PartyId == partyId && rate.SaleRate > 0)
            .ToDictionary(rate => rate.ProductId, rate => rate.SaleRate);
    }

    /// <summary>
    /// Builds the editable list for one party. The inner join drops rate rows whose product no
    /// longer exists. A row qualifies with a positive sale rate or a discount flag, and rows come
    /// back in product-name order.
    /// </summary>
    public static List<PartyProductSaleRateDraft> LoadDrafts(MasterDbContext db, int partyId)
    {
        if (partyId <= 0)
        {
            return new();
        }

        return db.PartyProductSaleRates
            .AsNoTracking()
            .Join(
                db.Products.AsNoTracking(),
                rate => rate.ProductId,
                product => product.Id,
                (rate, product) => new { rate, product })
            .Where(row => row.rate.PartyId == partyId && (row.rate.SaleRate > 0 || row.rate.HasDiscount))
            .OrderBy(row => row.product.ItemName)
            .Select(row => new
            {
                row.product.Id,
                row.product.ItemName,
                row.product.Pack,
                row.rate.Ptr,
                row.rate.SaleRate2,
                row.rate.SaleRate3,
                row.rate.SaleRate4,
                row.rate.Mrp,
                row.rate.PurchaseRate,
                row.rate.Epr,
                row.rate.Npr,
                row.rate.SaleRate,
                row.rate.Discount1,
                row.rate.Discount2,
                row.rate.HasDiscount
            })
            .ToList()
            .Select(row =>
            {
                var draft = new PartyProductSaleRateDraft
                {
                    ProductId = row.Id,
                    ProductName = row.ItemName,
                    Pack = row.Pack ?? string.Empty,
                    Ptr = row.Ptr,
                    SaleRate2 = row.SaleRate2,
                    SaleRate3 = row.SaleRate3,
                    SaleRate4 = row.SaleRate4,
                    Mrp = row.Mrp,
                    PurchaseRate = row.PurchaseRate,
                    Epr = row.Epr,
                    Npr = row.Npr,
                    SaleRate = row.SaleRate
                };
                draft.SetDiscount(row.Discount1, row.Discount2, row.HasDiscount);
                return draft;
            })
            .ToList();
    }

    /// <summary>
    /// Makes the stored rows match the drafts exactly. Rows are loaded with tracking so edits and
    /// removals apply on save. For example, with stored products 5 and 7 and drafts 5 (rate 12) and
    /// 7 (rate 0, no discount), row 5 is rewritten and row 7 is removed.
    /// </summary>
    public static void Replace(MasterDbContext db, int partyId, IReadOnlyList<PartyProductSaleRateDraft> drafts)
    {
        if (partyId <= 0)
        {
            return;
        }

        var existing = db.PartyProductSaleRates.Where(rate => rate.PartyId == partyId).ToList();
        var keptProductIds = new HashSet<int>();

        foreach (var draft in drafts)
        {
            var persistRate = draft.SaleRate > 0;
            var persistDiscount = draft.HasDiscount;

            // The set Add comes last in the condition, so only a draft that passes the other
            // checks claims its product id. An invalid entry does not block a later valid one for
            // the same product. Among valid duplicates, the first one wins.
            if (draft.ProductId <= 0 || (!persistRate && !persistDiscount) || !keptProductIds.Add(draft.ProductId))
            {
                continue;
            }

            var row = existing.FirstOrDefault(rate => rate.ProductId == draft.ProductId);
            if (row is null)
            {
                row = new PartyProductSaleRate
                {
                    PartyId = partyId,
                    ProductId = draft.ProductId
                };
                db.PartyProductSaleRates.Add(row);
            }

            Write(row, draft);
        }

        // Any stored row whose product was not claimed by a kept draft is deleted, including rows
        // whose only draft was skipped above.
        foreach (var row in existing)
        {
            if (!keptProductIds.Contains(row.ProductId))
            {
                db.PartyProductSaleRates.Remove(row);
            }
        }
    }

    /// <summary>
    /// Upload-style upsert: applies the given sale rates, and never deletes rows the file did not
    /// mention (a rate workbook is usually a subset of a party's catalog).
    /// </summary>
    public static void Upsert(
        MasterDbContext db,
        int partyId,
        IReadOnlyList<PartyProductSaleRateUpdate> updates,
        IReadOnlyDictionary<int, PartyItemRateSnapshot.Rates>? snapshots = null)
    {
        // An empty list or a non-positive party changes nothing.
        if (partyId <= 0 || updates.Count == 0)
        {
            return;
        }

        // Only the rows for the listed positive product ids are loaded, so rows for other products
        // are never read or deleted.
        var productIds = updates.Select(update => update.ProductId).Distinct().Where(id => id > 0).ToList();
        var existing = db.PartyProductSaleRates
            .Where(rate => rate.PartyId == partyId && productIds.Contains(rate.ProductId))
            .ToList();

        var updated = new HashSet<int>();
        foreach (var update in updates)
        {
            // Only sale rates are uploaded; HasDiscount rows are preserved so a later Rate upload
            // cannot erase the bill-discount slabs managed via the PSR bill discount editor.
            if (update.ProductId <= 0 || update.SaleRate <= 0 || !updated.Add(update.ProductId))
            {
                continue;
            }

            // A new row gets only its keys, sale rate and date here, plus snapshot columns if
            // supplied. Its discount fields are left unset.
            var row = existing.FirstOrDefault(item => item.ProductId == update.ProductId);
            if (row is null)
            {
                row = new PartyProductSaleRate
                {
                    PartyId = partyId,
                    ProductId = update.ProductId
                };
                db.PartyProductSaleRates.Add(row);
            }

            // The rounded value is compared before assignment, so an unchanged rate is not written
            // again. ModifiedDate below is still set.
            var saleRate = DecimalPrecision.Rate(update.SaleRate);
            if (row.SaleRate != saleRate)
            {
                row.SaleRate = saleRate;
            }

            // Without a snapshot for this product, the eight other rate columns keep their stored
            // values.
            if (snapshots is not null && snapshots.TryGetValue(update.ProductId, out var snapshot))
            {
                WriteSnapshot(row, snapshot);
            }

            row.ModifiedDate = DateTime.Now;
        }
    }

    /// <summary>
    /// Upload the bill-discount portion of an item-wise workbook. Kept separate from
    /// <see cref="Upsert"/> (which is a domain rule ensuring normal sale-rate uploads preserve
    /// these discount slabs instead of wiping them).
    /// </summary>
    public static void UpsertDiscounts(
        MasterDbContext db,
        int partyId,
        IReadOnlyList<PartyProductDiscountUpdate> updates,
        IReadOnlyDictionary<int, PartyItemRateSnapshot.Rates>? snapshots = null)
    {
        if (partyId <= 0 || updates.Count == 0)
        {
            return;
        }

        // Same loading pattern as Upsert, limited to the listed positive product ids.
        var productIds = updates.Select(update => update.ProductId).Distinct().Where(id => id > 0).ToList();
        var existing = db.PartyProductSaleRates
            .Where(rate => rate.PartyId == partyId && productIds.Contains(rate.ProductId))
            .ToList();

        var updated = new HashSet<int>();
        foreach (var update in updates)
        {
            // No value filter applies here, so zero discounts are accepted and still mark the
            // product as discounted. The first entry for a product wins.
            if (update.ProductId <= 0 || !updated.Add(update.ProductId))
            {
                continue;
            }

            var row = existing.FirstOrDefault(item => item.ProductId == update.ProductId);
            if (row is null)
            {
                row = new PartyProductSaleRate
                {
                    PartyId = partyId,
                    ProductId = update.ProductId
                };
                db.PartyProductSaleRates.Add(row);
            }

            // Discounts are rounded to two places with midpoints away from zero, so 2.345 becomes
            // 2.35 and -2.345 becomes -2.35.
            row.Discount1 = decimal.Round(update.Discount1, 2, MidpointRounding.AwayFromZero);
            row.Discount2 = decimal.Round(update.Discount2, 2, MidpointRounding.AwayFromZero);
            // Upload-style: this workbook is the full bill-discount list for the file's
            // listed products, so they become eligible (only those; everything else is preserved).
            row.HasDiscount = true;

            if (snapshots is not null && snapshots.TryGetValue(update.ProductId, out var snapshot))
            {
                WriteSnapshot(row, snapshot);
            }

            row.ModifiedDate = DateTime.Now;
        }
    }

    /// <summary>
    /// Overwrites every rate, discount and flag column from the draft, so a draft with HasDiscount
    /// false clears a stored discount flag. A non-positive sale rate is stored as 0, which can
    /// happen when a draft is kept only for its discount.
    /// </summary>
    private static void Write(PartyProductSaleRate row, PartyProductSaleRateDraft draft)
    {
        row.SaleRate = draft.SaleRate > 0 ? DecimalPrecision.Rate(draft.SaleRate) : 0;
        WriteSnapshot(row, new PartyItemRateSnapshot.Rates(
            draft.Ptr,
            draft.SaleRate2,
            draft.SaleRate3,
            draft.SaleRate4,
            draft.Mrp,
            draft.PurchaseRate,
            draft.Epr,
            draft.Npr));
        row.Discount1 = decimal.Round(draft.Discount1, 2, MidpointRounding.AwayFromZero);
        row.Discount2 = decimal.Round(draft.Discount2, 2, MidpointRounding.AwayFromZero);
        row.HasDiscount = draft.HasDiscount;
        row.ModifiedDate = DateTime.Now;
    }

    /// <summary>
    /// Sets all eight snapshot columns, including zeros, each rounded by DecimalPrecision.Rate.
    /// </summary>
    private static void WriteSnapshot(PartyProductSaleRate row, PartyItemRateSnapshot.Rates rates)
    {
        row.Ptr = DecimalPrecision.Rate(rates.Ptr);
        row.SaleRate2 = DecimalPrecision.Rate(rates.SaleRate2);
        row.SaleRate3 = DecimalPrecision.Rate(rates.SaleRate3);
        row.SaleRate4 = DecimalPrecision.Rate(rates.SaleRate4);
        row.Mrp = DecimalPrecision.Rate(rates.Mrp);
        row.PurchaseRate = DecimalPrecision.Rate(rates.PurchaseRate);
        row.Epr = DecimalPrecision.Rate(rates.Epr);
        row.Npr = DecimalPrecision.Rate(rates.Npr);
    }

    /// <summary>
    /// One uploaded sale rate. Entries with a non-positive product id or rate are ignored by
    /// Upsert.
    /// </summary>
    public readonly record struct PartyProductSaleRateUpdate(int ProductId, decimal SaleRate);

    /// <summary>
    /// One uploaded pair of bill discounts. Entries with a non-positive product id are ignored by
    /// UpsertDiscounts.
    /// </summary>
    public readonly record struct PartyProductDiscountUpdate(int ProductId, decimal Discount1, decimal Discount2);
}
