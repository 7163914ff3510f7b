/*
 * Splits a GST-inclusive line amount into taxable, discount and GST parts by dividing the
 * inclusive totals by one plus the GST rate, then rounding each part to two decimals.
 */
namespace ObtaVex.Services
{
    public static class TaxInclusivePricingService
    {
        public static TaxInclusiveLineAmounts Calculate(
            decimal qty,
            decimal inclusiveRate,
            decimal lumpDiscount,
            decimal discount1,
            decimal discount2,
            decimal gstRate,
            decimal discount4 = 0m)
        {
            decimal inclusiveGross = qty * inclusiveRate;
            decimal taxableGross = TransactionDiscountService.CalculateTaxableAmount(
                qty, inclusiveRate, lumpDiscount, discount1, discount2, discount4);
            // A zero or negative rate gives a divisor of 1, so no GST is extracted. At 18%, a
            // discounted inclusive amount of 118 yields a taxable amount of 100 and GST of 18.
            decimal gstDivisor = gstRate > 0 ? 1m + (gstRate / 100m) : 1m;
            decimal taxableAmount = inclusiveGross / gstDivisor;
            decimal taxableFinal = taxableGross / gstDivisor;
            decimal taxableDiscount = taxableAmount - taxableFinal;
            // Each field is rounded separately, so TaxableAmount plus GstAmount can differ from
            // InclusiveNetAmount by 0.01.
            return new TaxInclusiveLineAmounts(
                TaxableGross: decimal.Round(taxableAmount, 2),
                TaxableAmount: decimal.Round(taxableFinal, 2),
                TaxableDiscount: decimal.Round(taxableDiscount, 2),
                GstAmount: decimal.Round(taxableGross - taxableFinal, 2),
                InclusiveNetAmount: decimal.Round(taxableGross, 2));
        }
    }
    public readonly record struct TaxInclusiveLineAmounts(
        decimal TaxableGross,
        decimal TaxableAmount,
        decimal TaxableDiscount,
        decimal GstAmount,
        decimal InclusiveNetAmount);
}
