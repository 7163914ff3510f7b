using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Product-level (company) discount rule: if <see cref="Product.NoDiscount"/> is true,
/// Sales and Pharmacist line discount must be 0% regardless of party defaults.
/// </summary>
public static class ProductDiscountPolicy
{
    /// <summary>If product is NoDiscount, return 0; else the resolved party/default percent.</summary>
    public static decimal ResolvePercent(bool noDiscount, decimal partyOrDefaultPercent) =>
        noDiscount ? 0m : partyOrDefaultPercent;

    /// <summary>Apply NoDiscount to a party's Disc1/Disc2.</summary>
    public static (decimal Disc1, decimal Disc2) ResolvePartyPercents(bool noDiscount, decimal partyDisc1, decimal partyDisc2) =>
        noDiscount ? (0m, 0m) : (partyDisc1, partyDisc2);

    /// <summary>Read NoDiscount for a product (master DB).</summary>
    public static bool IsNoDiscountProduct(IDatabaseManager databaseManager, int productId)
    {
        // A null manager or non-positive id counts as "discount allowed" without touching the
        // database.
        if (databaseManager is null || productId <= 0) return false;
        using var ctx = databaseManager.GetMasterContext();
        // FirstOrDefault yields false when no product matches, so an unknown id never blocks
        // discounts.
        return ctx.Products.AsNoTracking()
            .Where(p => p.Id == productId)
            .Select(p => p.NoDiscount)
            .FirstOrDefault();
    }
}
