using System;

namespace ObtaVex.Services;

/// <summary>
/// Computes sales return line pricing.
/// </summary>
public sealed class ReturnPricingInput
{
    /// <summary>Quantity being returned (in primary pack units).</summary>
    public decimal ReturnQty { get; init; }

    /// <summary>Rate per primary pack unit (gross / pre-tax price).</summary>
    public decimal Rate { get; init; }

    /// <summary>Disc-1 % (selling discount).</summary>
    public decimal Disc1Percent { get; init; }

    /// <summary>Disc-2 % (cash / extra discount).</summary>
    public decimal Disc2Percent { get; init; }

    /// <summary>Disc-4 %.</summary>
    public decimal Disc4Percent { get; init; }

    /// <summary>Disc-3 lump-sum.</summary>
    public decimal Disc3LumpSum { get; init; }

    /// <summary>Scheme sale-qty (units billed at full rate).</summary>
    public decimal SchemeSaleQty { get; init; }

    /// <summary>Scheme free-qty (bonus units at zero cost).</summary>
    public decimal SchemeFreeQty { get; init; }
}

/// <summary>All derived amounts for a single return line item.</summary>
public sealed class ReturnPricingResult
{
    /// <summary>ReturnQty × Rate (rounded to 2 dp).</summary>
    public decimal GrossAmount { get; init; }

    /// <summary>Scheme free-portion value recovered on the returned qty.</summary>
    public decimal FreeSchemeRecovery { get; init; }

    /// <summary>Discount from Disc-1%, Disc-2%, Disc-4% and Disc-3 (excludes scheme-free).</summary>
    public decimal PercentDiscount { get; init; }

    /// <summary>PercentDiscount + FreeSchemeRecovery (total pre-tax deduction).</summary>
    public decimal TotalDiscount { get; init; }

    /// <summary>
    /// GrossAmount − TotalDiscount (pre-tax net), never below zero.
    /// </summary>
    public decimal TaxableAmount { get; init; }
}

/// <summary>
/// Pure calculation service — no I/O, no UI dependency, fully testable.
/// </summary>
public static class ReturnPricingService
{
    /// <summary>
    /// Calculate all return-item amounts from raw pricing inputs.
    /// </summary>
    public static ReturnPricingResult Calculate(ReturnPricingInput input)
    {
        // Gross is rounded to 2 dp before any discount is taken off, e.g. 3 × 12.345 = 37.035
        // becomes 37.04.
        decimal gross = Math.Round(input.ReturnQty * input.Rate, 2);

        decimal schemeTotalQty = input.SchemeSaleQty + input.SchemeFreeQty;
        // The free share of the scheme is valued per returned unit, e.g. 10+2 at rate 60 gives 60
        // × 2/12 = 10 per unit, so 3 returned recover 30.00. A zero total or zero free qty gives
        // 0, which also avoids division by zero.
        decimal freeScheme = schemeTotalQty > 0 && input.SchemeFreeQty > 0
            ? Math.Round(input.Rate * input.SchemeFreeQty / schemeTotalQty * input.ReturnQty, 2)
            : 0m;

        // The percent and lump-sum discounts go through the same helper as sales lines, so a
        // return deducts exactly what the sale deducted.
        decimal percentDiscount = TransactionDiscountService.CalculateDiscountAmount(
            input.ReturnQty, input.Rate,
            input.Disc3LumpSum,
            input.Disc1Percent, input.Disc2Percent, input.Disc4Percent);

        // Scheme recovery is added on top of the percent discount, so the two can together exceed
        // gross; the clamp below handles that.
        decimal totalDiscount = Math.Round(percentDiscount + freeScheme, 2);

        // Pre-tax net = gross − deductions (clamped at zero).
        decimal taxableAmount = Math.Round(gross - totalDiscount, 2);
        // If discounts exceed gross, taxable is held at 0 and never goes negative, while
        // TotalDiscount keeps the unclamped sum.
        if (taxableAmount < 0) taxableAmount = 0m;

        return new ReturnPricingResult
        {
            GrossAmount = gross,
            FreeSchemeRecovery = freeScheme,
            PercentDiscount = percentDiscount,
            TotalDiscount = totalDiscount,
            TaxableAmount = taxableAmount,
        };
    }
}
