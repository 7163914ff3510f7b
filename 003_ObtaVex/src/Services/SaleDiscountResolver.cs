namespace ObtaVex.Services;

/// <summary>
/// Pure resolver for sales billing line discounts.
///
/// Cascade (later non-zero overrides earlier):
///   party → item → division → party-item (if saved, even when zero)
///   → main company.
/// </summary>
public static class SaleDiscountResolver
{
    /// <summary>
    /// Both values are percentages; a pair counts as set only when either one is positive.
    /// </summary>
    public readonly record struct DiscountPair(decimal Disc1, decimal Disc2)
    {
        public bool HasValue => Disc1 > 0 || Disc2 > 0;
        public static DiscountPair None => new(0m, 0m);
    }

    public static DiscountPair Resolve(
        bool noDiscount,
        DiscountPair party,
        DiscountPair item,
        DiscountPair division,
        DiscountPair partyItem,
        bool partyItemSaved,
        DiscountPair mainCompany)
    {
        // The no-discount flag short-circuits the whole cascade.
        if (noDiscount) return DiscountPair.None;

        var best = DiscountPair.None;
        if (party.HasValue) best = party;
        if (item.HasValue) best = item;
        if (division.HasValue) best = division;
        // A saved party-item pair wins even when both values are zero, which lets an explicit zero
        // cancel the party, item and division discounts.
        if (partyItemSaved) best = partyItem;
        // A positive main-company pair is applied last and overrides everything, including a saved
        // party-item zero.
        if (mainCompany.HasValue) best = mainCompany;
        return best;
    }
}
