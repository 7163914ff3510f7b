/*
 * Converts quantities and per-unit rates between a product's primary unit and its secondary and
 * sub-secondary units. Each unit carries a factor giving the primary units in one entered unit.
 * GetOptions builds the unit list from the product's conversion fields, and ResolveOption and
 * GetRetailDefaultOption pick from that list. ToPrimary, FromPrimary and ConvertRate then apply a
 * factor, using a whole count N instead of the normalized factor when the factor is close to N or
 * 1/N.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// ToString returns Name, so an option shows as its unit name.
/// </summary>
public sealed record ProductUnitOption(ProductUnitLevel Level, string Name, decimal ToPrimaryFactor)
{
    public override string ToString() => Name;
}

public static class ProductUnitConversionService
{
    public const decimal PrimaryFactor = 1m;

    public static decimal NormalizeFactor(decimal factor) =>
        DecimalPrecision.ConversionFactor(factor);

    public static decimal ToPrimary(decimal enteredQty, decimal toPrimaryFactor)
    {
        var factor = NormalizeFactor(toPrimaryFactor);
        // A zero or negative factor acts as 1, so the quantity passes through apart from Qty
        // precision.
        if (factor <= 0m) return DecimalPrecision.Qty(enteredQty);
        if (TryWholePack(factor, out var packs, out var smallerUnit))
        {
            // Example: factor 1/12 gives packs 12 with smallerUnit set, so 24 entered becomes 24 /
            // 12 = 2 primary units.
            return DecimalPrecision.Qty(smallerUnit ? enteredQty / packs : enteredQty * packs);
        }
        return DecimalPrecision.Qty(enteredQty * factor);
    }

    public static decimal FromPrimary(decimal primaryQty, decimal toPrimaryFactor)
    {
        var factor = NormalizeFactor(toPrimaryFactor);
        if (factor <= 0m) return DecimalPrecision.Qty(primaryQty);
        if (TryWholePack(factor, out var packs, out var smallerUnit))
        {
            // The inverse of ToPrimary: 2 primary units at factor 1/12 become 2 * 12 = 24.
            return DecimalPrecision.Qty(smallerUnit ? primaryQty * packs : primaryQty / packs);
        }
        return DecimalPrecision.Qty(primaryQty / factor);
    }

    private static bool TryWholePack(decimal factor, out decimal packs, out bool smallerUnit)
    {
        smallerUnit = factor < 1m;
        packs = smallerUnit
            ? Math.Round(1m / factor, 0, MidpointRounding.AwayFromZero)
            : Math.Round(factor, 0, MidpointRounding.AwayFromZero);
        // Factors whose nearest whole count is 1, roughly 0.67 to 1.5, fall back to plain
        // multiplication or division.
        if (packs <= 1m) return false;

        // The count is used only when N or 1/N equals the factor within FactorsEqual. For example,
        // 0.3 rounds to 3 but is not 1/3, so it fails.
        var tolerance = smallerUnit ? NormalizeFactor(1m / packs) : NormalizeFactor(packs);
        return FactorsEqual(factor, tolerance);
    }

    public static decimal ConvertRate(decimal rate, decimal oldToPrimaryFactor, decimal newToPrimaryFactor)
    {
        if (rate == 0m) return 0m;
        PrimaryUnitsPerEnteredUnit(oldToPrimaryFactor, out var oldNum, out var oldDen);
        PrimaryUnitsPerEnteredUnit(newToPrimaryFactor, out var newNum, out var newDen);
        // The result is rate × newFactor / oldFactor, with each factor held as a fraction.
        // Example: 10 per primary unit with a new factor of 12 becomes 10 × 12 / 1 = 120.
        return DecimalPrecision.Rate(rate * newNum * oldDen / (newDen * oldNum));
    }

    private static void PrimaryUnitsPerEnteredUnit(
        decimal toPrimaryFactor,
        out decimal numerator,
        out decimal denominator)
    {
        var factor = NormalizeFactor(toPrimaryFactor);
        // Non-positive and unit factors become 1/1, which keeps the ConvertRate denominator
        // positive.
        if (factor <= 0m || FactorsEqual(factor, 1m))
        {
            numerator = 1m;
            denominator = 1m;
            return;
        }

        if (TryWholePack(factor, out var packs, out var smallerUnit))
        {
            if (smallerUnit)
            {
                numerator = 1m;
                denominator = packs;
                return;
            }

            numerator = packs;
            denominator = 1m;
            return;
        }

        numerator = factor;
        denominator = 1m;
    }

    public static IReadOnlyList<ProductUnitOption> GetOptions(Product? product)
    {
        if (product == null)
            return
            [
                new ProductUnitOption(ProductUnitLevel.Primary, "Unit", 1m)
            ];

        var options = new List<ProductUnitOption>
        {
            new(ProductUnitLevel.Primary, FirstNonEmpty(product.PrimaryUnit, "Primary"), 1m)
        };

        // Because && binds tighter than ||, a secondary option needs a conversion above 1, or a
        // name plus any positive conversion. Its factor is the reciprocal, so a conversion of 12
        // gives 1/12.
        if (product.SecondaryConversion > 1m
            || !string.IsNullOrWhiteSpace(product.SecondaryUnit)
            && product.SecondaryConversion > 0m)
        {
            var conversion = product.SecondaryConversion > 0m ? product.SecondaryConversion : 1m;
            options.Add(new ProductUnitOption(
                ProductUnitLevel.Secondary,
                FirstNonEmpty(product.SecondaryUnit, "Secondary"),
                NormalizeFactor(1m / conversion)));
        }

        if (product.SubSecondaryConversion > 1m
            || !string.IsNullOrWhiteSpace(product.SubSecondaryUnit)
            && product.SubSecondaryConversion > 0m)
        {
            var conversion = product.SubSecondaryConversion > 0m
                ? product.SubSecondaryConversion
                : 1m;
            // An unnamed sub-secondary whose conversion matches the secondary one within 0.001 is
            // left out. So is any conversion of 1 or less. Unlike the secondary, its factor is the
            // conversion itself.
            var duplicatesFactory = string.IsNullOrWhiteSpace(product.SubSecondaryUnit)
                && product.SecondaryConversion > 1m
                && Math.Abs(conversion - product.SecondaryConversion) <= 0.001m;
            if (!duplicatesFactory && conversion > 1m)
            {
                options.Add(new ProductUnitOption(
                    ProductUnitLevel.SubSecondary,
                    FirstNonEmpty(product.SubSecondaryUnit, "Sub-secondary"),
                    NormalizeFactor(conversion)));
            }
        }

        return options;
    }

    public static ProductUnitOption ResolveOption(Product? product, decimal toPrimaryFactor)
    {
        var factor = NormalizeFactor(toPrimaryFactor);
        // An unmatched factor yields a primary-level option named after the primary unit that
        // keeps the given factor, so conversions still use it.
        return GetOptions(product)
                   .FirstOrDefault(option => FactorsEqual(option.ToPrimaryFactor, factor))
               ?? new ProductUnitOption(
                   ProductUnitLevel.Primary,
                   FirstNonEmpty(product?.PrimaryUnit, "Primary"),
                   factor);
    }

    public static ProductUnitOption GetRetailDefaultOption(Product? product)
    {
        var options = GetOptions(product);
        // A secondary conversion above 1 makes Secondary the default; otherwise options[0], always
        // the primary entry, is returned.
        if (product is { SecondaryConversion: > 1m })
        {
            var secondary = options.FirstOrDefault(option => option.Level == ProductUnitLevel.Secondary);
            if (secondary is not null) return secondary;
            return new ProductUnitOption(
                ProductUnitLevel.Secondary,
                FirstNonEmpty(product.SecondaryUnit, "Secondary"),
                NormalizeFactor(1m / product.SecondaryConversion));
        }

        return options[0];
    }

    /// <summary>
    /// Both sides are normalized first, then compared with an absolute tolerance of 0.000001.
    /// </summary>
    public static bool FactorsEqual(decimal left, decimal right) =>
        Math.Abs(NormalizeFactor(left) - NormalizeFactor(right)) <= 0.000001m;

    private static string FirstNonEmpty(string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
