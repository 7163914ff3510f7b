/*
 * Resolves sale discounts for products in bulk documents by gathering party-item, product,
 * division and main-company discount pairs and passing them to SaleDiscountResolver.Resolve.
 * Party-item entries come from LoadParty or RememberPartyItem, and Clear drops only those.
 * Product, division and company rows read from MasterDbContext stay cached for the life of the
 * instance, so each id is queried at most once. ForProduct can still replace a cached product row
 * with the caller's values.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Preloads wholesale discount sources for bulk business documents and caches them
/// to avoid per-line reference queries.
/// </summary>
public sealed class WholesaleDiscountCatalog
{
    /// <summary>
    /// Party-specific pairs keyed by product id. _partyItemSaved separately records which ids have
    /// a stored entry, and that flag is passed to the resolver, so an entry saved with zero
    /// discounts differs from no entry at all.
    /// </summary>
    private readonly Dictionary<int, SaleDiscountResolver.DiscountPair> _partyItems = [];
    private readonly HashSet<int> _partyItemSaved = [];
    /// <summary>
    /// Clear does not touch the product, division and company caches, so they survive a switch to
    /// another party.
    /// </summary>
    private readonly Dictionary<int, ProductDiscountRow> _products = [];
    private readonly Dictionary<int, DivisionDiscountRow> _divisions = [];
    private readonly Dictionary<int, SaleDiscountResolver.DiscountPair> _companies = [];

    /// <summary>
    /// Resets only the party-scoped state. LoadParty calls it first, so the previous party's
    /// entries never leak into the next one.
    /// </summary>
    public void Clear()
    {
        _partyItems.Clear();
        _partyItemSaved.Clear();
    }

    public void LoadParty(MasterDbContext db, int partyId)
    {
        Clear();
        // A zero or negative party id leaves both party caches empty, so every product later
        // resolves with no party-item entry.
        if (partyId <= 0)
        {
            return;
        }

        // Only rates flagged HasDiscount are loaded, so a product whose rate lacks the flag counts
        // as unsaved.
        foreach (var item in db.PartyProductSaleRates
                     .AsNoTracking()
                     .Where(rate => rate.PartyId == partyId && rate.HasDiscount)
                     .Select(rate => new { rate.ProductId, rate.Discount1, rate.Discount2 })
                     .ToList())
        {
            _partyItems[item.ProductId] = new SaleDiscountResolver.DiscountPair(item.Discount1, item.Discount2);
            _partyItemSaved.Add(item.ProductId);
        }
    }

    /// <summary>
    /// Records a party-item pair entered during the document and overwrites any loaded one. Later
    /// lines for the same product then resolve with it without reloading the party.
    /// </summary>
    public void RememberPartyItem(int productId, decimal disc1, decimal disc2)
    {
        _partyItems[productId] = new SaleDiscountResolver.DiscountPair(disc1, disc2);
        _partyItemSaved.Add(productId);
    }

    /// <summary>
    /// Uses the caller's entity values directly without querying the product. Resolve also writes
    /// them into the product cache, replacing any earlier row for that id.
    /// </summary>
    public SaleDiscountResolver.DiscountPair ForProduct(
        MasterDbContext db,
        Product product,
        decimal partyDisc1,
        decimal partyDisc2)
    {
        return Resolve(
            db,
            product.Id,
            product.NoDiscount,
            product.Discount1,
            product.Discount2,
            product.CompanyDivisionId,
            partyDisc1,
            partyDisc2);
    }

    public SaleDiscountResolver.DiscountPair ForProductId(
        MasterDbContext db,
        int productId,
        decimal partyDisc1,
        decimal partyDisc2)
    {
        // On a miss the product is read once and cached. An id with no row is cached as a None
        // pair, no division and NoDiscount false, so repeated lookups of it never query again.
        if (!_products.TryGetValue(productId, out var productRow))
        {
            var product = db.Products
                .AsNoTracking()
                .Where(item => item.Id == productId)
                .Select(item => new { item.NoDiscount, item.Discount1, item.Discount2, item.CompanyDivisionId })
                .FirstOrDefault();
            productRow = product is null
                ? new ProductDiscountRow(SaleDiscountResolver.DiscountPair.None, null, false)
                : new ProductDiscountRow(
                    new SaleDiscountResolver.DiscountPair(product.Discount1, product.Discount2),
                    product.CompanyDivisionId,
                    product.NoDiscount);
            _products[productId] = productRow;
        }

        return Resolve(
            db,
            productId,
            productRow.NoDiscount,
            productRow.Item.Disc1,
            productRow.Item.Disc2,
            productRow.DivisionId,
            partyDisc1,
            partyDisc2);
    }

    private SaleDiscountResolver.DiscountPair Resolve(
        MasterDbContext db,
        int productId,
        bool noDiscount,
        decimal item1,
        decimal item2,
        int? divisionId,
        decimal partyDisc1,
        decimal partyDisc2)
    {
        // Refreshes the cached product row on every call, so values passed through ForProduct
        // replace an earlier database read.
        _products[productId] = new ProductDiscountRow(new SaleDiscountResolver.DiscountPair(item1, item2), divisionId, noDiscount);

        var divisionDiscount = SaleDiscountResolver.DiscountPair.None;
        var mainCompanyDiscount = SaleDiscountResolver.DiscountPair.None;

        // A null, zero or negative division id skips both the division and company lookups,
        // leaving both pairs at None.
        if (divisionId is > 0)
        {
            if (!_divisions.TryGetValue(divisionId.Value, out var divisionRow))
            {
                var division = db.CompanyDivisions
                    .AsNoTracking()
                    .Where(item => item.Id == divisionId.Value)
                    .Select(item => new { item.Discount1, item.Discount2, item.MainCompanyId })
                    .FirstOrDefault();
                // A missing division is cached with a None pair and MainCompanyId 0, and that zero
                // later skips the company lookup.
                divisionRow = division is null
                    ? new DivisionDiscountRow(SaleDiscountResolver.DiscountPair.None, 0)
                    : new DivisionDiscountRow(
                        new SaleDiscountResolver.DiscountPair(division.Discount1, division.Discount2),
                        division.MainCompanyId);
                _divisions[divisionId.Value] = divisionRow;
            }

            divisionDiscount = divisionRow.Discount;

            // When the company is already cached, TryGetValue supplies its pair. Otherwise it is
            // queried and cached, with a missing company stored as None. Example: a product in
            // division 3 whose MainCompanyId is 0 gets division 3's pair and a None company pair,
            // with no company query.
            if (divisionRow.MainCompanyId > 0 && !_companies.TryGetValue(divisionRow.MainCompanyId, out mainCompanyDiscount!))
            {
                var company = db.MainCompanies
                    .AsNoTracking()
                    .Where(item => item.Id == divisionRow.MainCompanyId)
                    .Select(item => new { item.Discount1, item.Discount2 })
                    .FirstOrDefault();
                mainCompanyDiscount = company is null
                    ? SaleDiscountResolver.DiscountPair.None
                    : new SaleDiscountResolver.DiscountPair(company.Discount1, company.Discount2);
                _companies[divisionRow.MainCompanyId] = mainCompanyDiscount;
            }
        }

        // If the product has no party-item entry, partyItemDiscount keeps its default value and
        // the saved flag passed below is false.
        _partyItems.TryGetValue(productId, out var partyItemDiscount);
        return SaleDiscountResolver.Resolve(
            noDiscount,
            new SaleDiscountResolver.DiscountPair(partyDisc1, partyDisc2),
            new SaleDiscountResolver.DiscountPair(item1, item2),
            divisionDiscount,
            partyItemDiscount,
            _partyItemSaved.Contains(productId),
            mainCompanyDiscount);
    }

    /// <summary>
    /// Cached discount inputs per product id: the item pair, the division id and the NoDiscount
    /// flag.
    /// </summary>
    private readonly record struct ProductDiscountRow(
        SaleDiscountResolver.DiscountPair Item,
        int? DivisionId,
        bool NoDiscount);

    private readonly record struct DivisionDiscountRow(
        SaleDiscountResolver.DiscountPair Discount,
        int MainCompanyId);
}
