namespace ObtaVex.Windows;

/// <summary>
/// Import fields a printed purchase-bill column can feed, as the bill extractor names them;
/// "Ignore" leaves the column unread.
/// </summary>
public static class PurchaseBillFormatFields
{
    public static readonly IReadOnlyList<string> Choices =
    [
        "Ignore",
        "PrintedProductName",
        "SupplierProductCode",
        "PrintedPack",
        "BatchNo",
        "ExpiryDate",
        "Qty",
        "FreeQty",
        "Mrp",
        "SaleRate1",
        "Rate",
        "Discount1",
        "GSTRate",
        "CgstRate",
        "SgstRate",
        "IgstRate",
        "GstAmount",
        "TaxableAmount",
        "Amount"
    ];
}
