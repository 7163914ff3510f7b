/*
 * Computes discounted amounts for a transaction line. A lump-sum deduction comes off qty × rate
 * first, with the result floored at zero, and then up to three percentage discounts each apply to
 * whatever remains. The taxable amount is the core result. The discount total and the effective
 * per-unit rate are derived from it. The stage-by-stage split and the per-stage rates recompute
 * the same cascade themselves. The class holds no state, so its methods can be called in any
 * order.
 */
using System;

namespace ObtaVex.Services
{
    /// <summary>
    /// Discount cascade for transaction lines. Each discount percent applies to the
    /// amount remaining after the prior discount.
    ///
    /// Lump sum (Disc ₹) applies first as a flat deduction from the line subtotal, then
    /// Disc % 1, Disc % 2, and Disc % 4 apply in order.
    /// </summary>
    public static class TransactionDiscountService
    {
        public static decimal CalculateTaxableAmount(
            decimal qty,
            decimal rate,
            decimal lumpSumDiscount,
            decimal disc1Percent,
            decimal disc2Percent,
            decimal disc4Percent = 0m)
        {
            // A negative lump sum is ignored. Example: qty 10, rate 50, lump 100, Disc1 10%, Disc2
            // 5% gives 500 − 100 = 400, then 360, then 342.
            var subtotal = qty * rate - Math.Max(0m, lumpSumDiscount);
            // A lump sum larger than the gross floors the subtotal at zero, so every later
            // percentage leaves it at zero.
            if (subtotal < 0m) subtotal = 0m;
            subtotal *= 1m - ClampPercent(disc1Percent) / 100m;
            subtotal *= 1m - ClampPercent(disc2Percent) / 100m;
            subtotal *= 1m - ClampPercent(disc4Percent) / 100m;
            // Only the final value is rounded to 2 decimals, using Math.Round's default
            // midpoint-to-even rule; the intermediate stages keep full decimal precision.
            return Math.Round(subtotal, 2);
        }

        public static decimal CalculateDiscountAmount(
            decimal qty,
            decimal rate,
            decimal lumpSumDiscount,
            decimal disc1Percent,
            decimal disc2Percent,
            decimal disc4Percent = 0m)
        {
            // The discount is the rounded gross minus the taxable amount, so it includes the lump
            // sum; in the example, 500 − 342 = 158.
            var subtotal = Math.Round(qty * rate, 2);
            return Math.Round(
                subtotal - CalculateTaxableAmount(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent),
                2);
        }

        /// <summary>
        /// Splits the total discount amount into Disc1, Disc2, and Disc4 components
        /// based on the cascade percentages, after the lump sum deduction.
        /// </summary>
        public static (decimal disc1, decimal disc2, decimal disc4) SplitDiscountAmounts(
            decimal qty,
            decimal rate,
            decimal lumpSumDiscount,
            decimal disc1Percent,
            decimal disc2Percent,
            decimal disc4Percent = 0m)
        {
            // The gross is rounded before the lump sum is taken off, and each stage's amount is
            // rounded on its own. In the example this gives Disc1 = 400 − 360 = 40.00 and Disc2 =
            // 360 − 342 = 18.00.
            var grossSubtotal = Math.Round(qty * rate, 2);
            var subtotalAfterLump = grossSubtotal - Math.Max(0m, lumpSumDiscount);
            if (subtotalAfterLump < 0m) subtotalAfterLump = 0m;

            // Disc 1
            var subtotalAfterDisc1 = subtotalAfterLump * (1m - ClampPercent(disc1Percent) / 100m);
            var disc1Amount = Math.Round(subtotalAfterLump - subtotalAfterDisc1, 2);

            // Disc 2
            var subtotalAfterDisc2 = subtotalAfterDisc1 * (1m - ClampPercent(disc2Percent) / 100m);
            var disc2Amount = Math.Round(subtotalAfterDisc1 - subtotalAfterDisc2, 2);

            // Disc 4
            var subtotalAfterDisc4 = Math.Round(subtotalAfterDisc2 * (1m - ClampPercent(disc4Percent) / 100m), 2);
            var disc4Amount = Math.Round(subtotalAfterDisc2 - subtotalAfterDisc4, 2);

            // The lump sum is not part of the tuple; callers already have it as lumpSumDiscount.
            return (disc1Amount, disc2Amount, disc4Amount);
        }

        public static decimal CalculateEpr(
            decimal qty,
            decimal rate,
            decimal lumpSumDiscount,
            decimal disc1Percent,
            decimal disc2Percent,
            decimal disc4Percent = 0m)
        {
            // When qty is zero or negative, the method returns the list rate passed through
            // DecimalPrecision.Rate instead of dividing by qty.
            if (qty <= 0m) return DecimalPrecision.Rate(rate);
            // The effective rate is the rounded taxable amount spread over the quantity; in the
            // example, 342 / 10 = 34.2.
            return DecimalPrecision.Rate(
                CalculateTaxableAmount(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent) / qty);
        }

        public static (decimal discRs, decimal disc1, decimal disc2, decimal disc4) CalculateRatesAfterDiscounts(
            decimal qty,
            decimal rate,
            decimal lumpSumDiscount,
            decimal disc1Percent,
            decimal disc2Percent,
            decimal disc4Percent = 0m)
        {
            // With no positive quantity, all four stage rates equal the base rate.
            if (qty <= 0m)
            {
                var baseRate = DecimalPrecision.Rate(rate);
                return (baseRate, baseRate, baseRate, baseRate);
            }

            // This repeats the cascade unrounded and divides each stage by qty. The example yields
            // rates 40, 36, 34.2 and 34.2.
            var subtotal = qty * rate - Math.Max(0m, lumpSumDiscount);
            if (subtotal < 0m) subtotal = 0m;
            var afterDisc1 = subtotal * (1m - ClampPercent(disc1Percent) / 100m);
            var afterDisc2 = afterDisc1 * (1m - ClampPercent(disc2Percent) / 100m);
            var afterDisc4 = afterDisc2 * (1m - ClampPercent(disc4Percent) / 100m);
            return (
                DecimalPrecision.Rate(subtotal / qty),
                DecimalPrecision.Rate(afterDisc1 / qty),
                DecimalPrecision.Rate(afterDisc2 / qty),
                DecimalPrecision.Rate(afterDisc4 / qty));
        }

        /// <summary>
        /// Each of these wrappers computes the full tuple and keeps one field.
        /// </summary>
        public static decimal CalculateRateAfterDiscRs(decimal qty, decimal rate, decimal lumpSumDiscount, decimal disc1Percent, decimal disc2Percent, decimal disc4Percent = 0m)
            => CalculateRatesAfterDiscounts(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent).discRs;

        public static decimal CalculateRateAfterDisc1(decimal qty, decimal rate, decimal lumpSumDiscount, decimal disc1Percent, decimal disc2Percent, decimal disc4Percent = 0m)
            => CalculateRatesAfterDiscounts(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent).disc1;

        public static decimal CalculateRateAfterDisc2(decimal qty, decimal rate, decimal lumpSumDiscount, decimal disc1Percent, decimal disc2Percent, decimal disc4Percent = 0m)
            => CalculateRatesAfterDiscounts(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent).disc2;

        public static decimal CalculateRateAfterDisc4(decimal qty, decimal rate, decimal lumpSumDiscount, decimal disc1Percent, decimal disc2Percent, decimal disc4Percent = 0m)
            => CalculateRatesAfterDiscounts(qty, rate, lumpSumDiscount, disc1Percent, disc2Percent, disc4Percent).disc4;

        /// <summary>
        /// Compute margin percent on the post-discount sale rate and net post-discount
        /// purchase rate, returning a 2-decimal percent (e.g. 12.34 means 12.34%).
        /// Returns zero when either rate is zero or negative.
        /// </summary>
        public static decimal CalculateMarginPercent(decimal effectiveSaleRate, decimal netPurchaseRate)
        {
            // This guard also prevents division by a zero sale rate.
            if (effectiveSaleRate <= 0m || netPurchaseRate <= 0m)
                return 0m;

            // The margin is measured against the sale rate. For example, a sale rate of 34.20 and
            // a purchase rate of 30 give 4.2 / 34.2 × 100 = 12.28.
            return Math.Round((effectiveSaleRate - netPurchaseRate) / effectiveSaleRate * 100m, 2);
        }

        /// <summary>
        /// Negative percents act as no discount, and values above 100 stop at 100, so a stage can
        /// reduce the amount to zero but never below it.
        /// </summary>
        private static decimal ClampPercent(decimal value)
        {
            if (value < 0m) return 0m;
            if (value > 100m) return 100m;
            return value;
        }
    }
}
