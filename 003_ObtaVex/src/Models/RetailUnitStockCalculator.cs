using System;

namespace ObtaVex.Models;

/// <summary>
/// Splits stock between a product's coarse and fine billing units.
/// Negative stock is normalized into the same primary/secondary shape so
/// callers cannot accidentally turn fewer strips into more strips while
/// converting shortages into pills.
/// </summary>
public readonly record struct RetailUnitStockBreakdown(
    decimal PrimaryQty,
    decimal SecondaryQty)
{
    /// <summary>
    /// Blank unit names fall back to "Primary" and "Secondary". The primary part keeps up to three
    /// decimals while the secondary part is rounded to a whole number.
    /// </summary>
    public string Format(string? primaryUnit, string? secondaryUnit)
    {
        var primary = string.IsNullOrWhiteSpace(primaryUnit) ? "Primary" : primaryUnit.Trim();
        var secondary = string.IsNullOrWhiteSpace(secondaryUnit) ? "Secondary" : secondaryUnit.Trim();
        return $"{PrimaryQty:0.###} {primary} + {SecondaryQty:0} {secondary}";
    }
}

public static class RetailUnitStockCalculator
{
    /// <summary>
    /// Empty or Conv1=1 products are effectively unit-based: their additive
    /// multi-unit columns are usually placeholders and their whole stock is
    /// "primary" by user intent.
    /// </summary>
    public static RetailUnitStockBreakdown Split(decimal primaryStockQty, decimal secondaryConversion)
    {
        // A conversion of 1 or less, including zero or negative, keeps all stock primary. This
        // also avoids dividing by zero when carrying over.
        if (secondaryConversion <= 1m)
            return new RetailUnitStockBreakdown(primaryStockQty, 0m);

        // Truncate moves toward zero, so -2.5 strips splits into -2 and -0.5 and both parts keep
        // the same sign. For example at conv 10, 2.35 gives 2 strips and 4 pills after rounding
        // 3.5 away from zero.
        var primary = decimal.Truncate(primaryStockQty);
        var secondary = decimal.Round((primaryStockQty - primary) * secondaryConversion, 0, MidpointRounding.AwayFromZero);

        // Rounding can reach a conversion's boundary (e.g. +0.999 strip with
        // conv 100 would yield secondary=100). Promote onto the primary column,
        // keeping the sign for negative stock.
        if (Math.Abs(secondary) >= secondaryConversion)
        {
            // For example -1.999 at conv 100 gives -1 and -100, which carries to -2 and 0.
            var carry = decimal.Truncate(secondary / secondaryConversion);
            primary += carry;
            secondary -= carry * secondaryConversion;
        }

        return new RetailUnitStockBreakdown(primary, secondary);
    }

    public static decimal TotalSecondaryUnits(
        decimal primaryStockQty,
        decimal secondaryConversion)
    {
        // A zero or negative conversion counts as 1, so the result is the stock rounded to whole
        // units. For example 2.35 at conv 10 gives 24.
        var conversion = secondaryConversion > 0 ? secondaryConversion : 1m;
        return decimal.Round(primaryStockQty * conversion, 0, MidpointRounding.AwayFromZero);
    }
}
