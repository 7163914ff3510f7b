/*
 * Computes purchase rates and line amounts, each result rounded to two places with Math.Round's
 * default banker's rounding. CalculateNPR takes an EPR value, such as one from CalculateEPR, and
 * spreads it over free goods.
 */
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public class RateCalculationService : IRateCalculationService
{
    /// <summary>
    /// Discounts are clamped to 0–100 and compounded, not summed: 100 with 10 and 5 gives 100 ×
    /// 0.90 × 0.95 = 85.50.
    /// </summary>
    public decimal CalculateEPR(decimal purchaseRate, decimal discount1, decimal discount2, decimal discount3)
    {
        if (purchaseRate < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(purchaseRate), "Purchase rate cannot be negative.");
        }

        discount1 = ClampDiscount(discount1);
        discount2 = ClampDiscount(discount2);
        discount3 = ClampDiscount(discount3);

        return Math.Round(
            purchaseRate *
            (1m - discount1 / 100m) *
            (1m - discount2 / 100m) *
            (1m - discount3 / 100m),
            2);
    }

    /// <summary>
    /// Spreads the rate over paid plus free units: EPR 85.50, qty 10, free 2 gives 855 / 12 =
    /// 71.25. Zero or negative qty returns the EPR; negative free counts as 0.
    /// </summary>
    public decimal CalculateNPR(decimal epr, decimal purchaseRate, decimal qty, decimal freeQty)
    {
        if (qty <= 0m)
            return Math.Round(epr, 2);

        if (freeQty < 0m)
            freeQty = 0m;

        var billedQty = qty + freeQty;
        if (billedQty <= 0m)
            return Math.Round(epr, 2);

        return Math.Round(epr * qty / billedQty, 2);
    }

    public LineItemAmountResult CalculateLineItemAmount(decimal qty, decimal rate, decimal discount, decimal gstRate)
    {
        if (qty < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(qty), "Quantity cannot be negative.");
        }

        if (rate < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rate), "Rate cannot be negative.");
        }

        if (discount < 0)
        {
            discount = 0;
        }

        if (gstRate < 0)
        {
            gstRate = 0;
        }

        // Discount is an amount subtracted from qty × rate, not a percent; each step is rounded
        // separately, e.g. 10 × 12.50 − 5 = 120.00, GST 12% = 14.40, net 134.40.
        var taxableAmount = Math.Round((qty * rate) - discount, 2);
        var gstAmount = Math.Round((taxableAmount * gstRate) / 100m, 2);
        var netAmount = Math.Round(taxableAmount + gstAmount, 2);

        return new LineItemAmountResult
        {
            TaxableAmount = taxableAmount,
            GSTAmount = gstAmount,
            NetAmount = netAmount
        };
    }

    private static decimal ClampDiscount(decimal discount)
    {
        if (discount < 0)
        {
            return 0;
        }

        return discount > 100 ? 100 : discount;
    }
}
