using ObtaVex.Models;

namespace ObtaVex.Services;

public readonly record struct SalesProfitAmounts(
    decimal SalesAmount,
    decimal CostAmount,
    decimal ProfitAmount,
    decimal MarginPercentOnSales,
    decimal ProfitPercentOnCost);

public static class SalesProfitCalculationService
{
    /// <summary>
    /// A scheme line shares one rate across its sale qty + free qty, so cost is booked on
    /// (qty + free) × rate, not on qty × rate alone.
    /// </summary>
    public static SalesProfitAmounts Calculate(
        decimal billedQty,
        decimal freeQty,
        decimal lineNetAmount,
        decimal lineGstAmount,
        decimal netPurchaseRate,
        decimal gstRate,
        GstStatus firmGstStatus,
        bool ratesIncludeTax = false)
    {
        // Regular firms work on tax-exclusive figures: GST is taken out of the line net, which
        // holds it whether or not rates include tax. Any other status compares tax-inclusive amounts.
        var unregisteredSales = firmGstStatus == GstStatus.Regular;
        var salesAmount = !unregisteredSales
            ? lineNetAmount
            : lineNetAmount - lineGstAmount;
        // Negative quantities or rates count as zero, so cost is never negative. Example: 10
        // billed + 2 free at rate 5 gives cost 60.
        var purchaseQty = Math.Max(0m, billedQty) + Math.Max(0m, freeQty);
        var costAmount = purchaseQty * Math.Max(0m, netPurchaseRate);

        // Outside Regular status the purchase GST stays in cost. Example: cost 60 at 12% becomes
        // 67.20.
        if (!unregisteredSales && gstRate > 0m)
        {
            costAmount *= 1m + (gstRate / 100m);
        }

        // Both sides are rounded to paise before profit is taken, so profit equals the shown sales
        // minus the shown cost.
        salesAmount = decimal.Round(salesAmount, 2, MidpointRounding.AwayFromZero);
        costAmount = decimal.Round(costAmount, 2, MidpointRounding.AwayFromZero);

        var profitAmount = salesAmount - costAmount;
        // A zero base yields 0% rather than a divide-by-zero exception.
        var marginPercentOnSales = salesAmount == 0m
            ? 0m
            : decimal.Round((profitAmount / salesAmount) * 100m, 2, MidpointRounding.AwayFromZero);
        var profitPercentOnCost = costAmount == 0m
            ? 0m
            : decimal.Round((profitAmount / costAmount) * 100m, 2, MidpointRounding.AwayFromZero);

        return new SalesProfitAmounts(
            salesAmount,
            costAmount,
            decimal.Round(profitAmount, 2, MidpointRounding.AwayFromZero),
            marginPercentOnSales,
            profitPercentOnCost);
    }
}
