/*
 * Builds draft item lines from individual grid values and counts how many draft lines hold a
 * product with a nonzero quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Maps grid item values to draft DTOs.
/// </summary>
public static class TransactionEntryDraftItemMapper
{
    /// <summary>
    /// Copies each argument straight onto the new line with no rounding or checks; trailing
    /// arguments left out default to zero, None, null or false, and the scheme mode enum is stored
    /// as its integer value.
    /// </summary>
    public static TransactionEntryDraftItemLine ToDraftLine(
        int serialNo,
        int productId,
        string pack,
        string batchNo,
        DateTime? expiryDate,
        decimal qty,
        decimal freeQty,
        decimal conversionFactor,
        decimal rate,
        decimal discount1,
        decimal discount2,
        decimal discount3,
        decimal gstRate,
        decimal mrp,
        decimal saleRate1,
        decimal saleRate2 = 0,
        decimal saleRate3 = 0,
        decimal saleRate4 = 0,
        decimal schemeQty = 0,
        decimal schemeFreeQty = 0,
        decimal givenSchemeSaleQty = 0,
        decimal givenSchemeFreeQty = 0,
        SchemeApplicationMode schemeApplicationMode = SchemeApplicationMode.None,
        bool isSchemeClaim = false,
        decimal schemeDiscountAmount = 0,
        decimal claimFreeQty = 0,
        decimal schemeDespatchFreeQty = 0,
        string? unit = null,
        bool isReplacement = false,
        decimal discount4 = 0)
        => new()
        {
            SerialNo = serialNo,
            ProductId = productId,
            Pack = pack,
            BatchNo = batchNo,
            ExpiryDate = expiryDate,
            Qty = qty,
            FreeQty = freeQty,
            IsReplacement = isReplacement,
            ConversionFactor = conversionFactor,
            Rate = rate,
            Discount1 = discount1,
            Discount2 = discount2,
            Discount3 = discount3,
            Discount4 = discount4,
            GSTRate = gstRate,
            Mrp = mrp,
            SaleRate1 = saleRate1,
            SaleRate2 = saleRate2,
            SaleRate3 = saleRate3,
            SaleRate4 = saleRate4,
            SchemeQty = schemeQty,
            SchemeFreeQty = schemeFreeQty,
            GivenSchemeSaleQty = givenSchemeSaleQty,
            GivenSchemeFreeQty = givenSchemeFreeQty,
            SchemeApplicationMode = (int)schemeApplicationMode,
            IsSchemeClaim = isSchemeClaim,
            SchemeDiscountAmount = schemeDiscountAmount,
            ClaimFreeQty = claimFreeQty,
            SchemeDespatchFreeQty = schemeDespatchFreeQty,
            Unit = unit
        };

    /// <summary>
    /// A line counts only with a positive product id and a nonzero quantity or free quantity;
    /// productId 7 with qty 0 and freeQty 2 counts, productId 0 with qty 10 does not, and negative
    /// quantities count too.
    /// </summary>
    public static int CountMeaningfulLines(IEnumerable<TransactionEntryDraftItemLine> items)
        => items.Count(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0));

    /// <summary>
    /// Sales return lines test ReturnQty in place of Qty; otherwise the rule matches the other
    /// overloads.
    /// </summary>
    public static int CountMeaningfulLines(IEnumerable<SalesReturnDraftItemLine> items)
        => items.Count(i => i.ProductId > 0 && (i.ReturnQty != 0 || i.FreeQty != 0));

    /// <summary>
    /// Purchase return lines test Qty and FreeQty like the main overload; an empty sequence gives
    /// zero for every overload.
    /// </summary>
    public static int CountMeaningfulLines(IEnumerable<PurchaseReturnDraftItemLine> items)
        => items.Count(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0));
}
