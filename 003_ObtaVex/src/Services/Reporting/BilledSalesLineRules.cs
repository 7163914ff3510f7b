/*
 * Decides which sales invoice lines count as billed sales and computes their stock quantity,
 * free-goods rate and sale amount for reports. The SalesInvoiceItem overloads unpack item fields
 * and delegate to the scalar overloads. Every quantity is scaled by the pack factor from
 * ProductUnitConversionService.NormalizeFactor.
 */
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Sales invoice lines for reports (excludes sales return and challan-only lines).</summary>
public static class BilledSalesLineRules
{
    /// <summary>
    /// A line qualifies only when IsReturnLine is false and SourceChallanNo is null, empty or
    /// whitespace. A null item fails the property pattern, so it returns false.
    /// </summary>
    public static bool IsBilledSalesLine(SalesInvoiceItem item) =>
        item is { IsReturnLine: false, SourceChallanNo: var challan }
        && string.IsNullOrWhiteSpace(challan);

    /// <summary>Stock units: paid qty × pack factor (7 × 10 = 70).</summary>
    public static decimal BillableQty(decimal qty, decimal conversionFactor) =>
        qty * ProductUnitConversionService.NormalizeFactor(conversionFactor);

    public static decimal FreeQty(decimal freeQty, decimal conversionFactor) =>
        freeQty * ProductUnitConversionService.NormalizeFactor(conversionFactor);

    /// <summary>
    /// For the chosen basis, uses the line's own value when it is positive, then the product's
    /// stored value, then 0. Ptr prefers SaleRate1 over Rate, and the default branch prefers Rate
    /// over SaleRate1. Example: basis Mrp, mrp 0, product Mrp 120 gives 120.
    /// </summary>
    public static decimal ResolveFreeRate(
        decimal rate,
        decimal saleRate1,
        decimal mrp,
        decimal purchaseRate,
        decimal epr,
        decimal npr,
        ReportValuationBasis basis,
        Product? product = null)
    {
        return basis switch
        {
            ReportValuationBasis.Mrp => mrp > 0 ? mrp : product?.Mrp ?? 0,
            ReportValuationBasis.PurchaseRate => purchaseRate > 0 ? purchaseRate : product?.PurchaseRate ?? 0,
            ReportValuationBasis.Epr => epr > 0 ? epr : product?.EffectivePurchaseRate ?? 0,
            ReportValuationBasis.Npr => npr > 0 ? npr : product?.NetPurchaseRate ?? 0,
            ReportValuationBasis.Ptr => saleRate1 > 0 ? saleRate1 : rate > 0 ? rate : product?.SaleRate1 ?? 0,
            _ => rate > 0 ? rate : saleRate1 > 0 ? saleRate1 : product?.SaleRate1 ?? 0
        };
    }

    public static decimal ResolveFreeRate(
        SalesInvoiceItem item,
        Product? product,
        ReportValuationBasis basis) =>
        ResolveFreeRate(item.Rate, item.SaleRate1, item.Mrp, item.PurchaseRate, item.EffectivePurchaseRate, item.NetPurchaseRate, basis, product);

    public static decimal FreeAmount(decimal freeQty, decimal conversionFactor, decimal rate) =>
        FreeQty(freeQty, conversionFactor) * rate;

    /// <summary>
    /// Ptr mode recomputes the amount from quantity: qty 7, factor 10, saleRate1 5 gives 350, and
    /// rate is used when saleRate1 is not positive. The other modes start from the stored amount
    /// less discount, and PtrLessDiscPlusTax also adds tax.
    /// </summary>
    public static decimal ResolveSaleAmount(
        decimal amount,
        decimal discount,
        decimal tax,
        decimal qty,
        decimal conversionFactor,
        decimal rate,
        decimal saleRate1,
        StockSaleValueMode mode)
    {
        var factor = ProductUnitConversionService.NormalizeFactor(conversionFactor);
        var rateForPtr = saleRate1 > 0 ? saleRate1 : rate;
        return mode switch
        {
            StockSaleValueMode.Ptr => qty * factor * rateForPtr,
            StockSaleValueMode.PtrLessDiscPlusTax => amount - discount + tax,
            _ => amount - discount
        };
    }

    /// <summary>
    /// The tax passed on is the sum of the CGST, SGST and IGST amounts.
    /// </summary>
    public static decimal ResolveSaleAmount(SalesInvoiceItem item, StockSaleValueMode mode) =>
        ResolveSaleAmount(
            item.Amount,
            item.Discount,
            item.CgstAmount + item.SgstAmount + item.IgstAmount,
            item.Qty,
            item.ConversionFactor,
            item.Rate,
            item.SaleRate1,
            mode);
}
