namespace ObtaVex.Services;

/// <summary>
/// Property names from nameof, so renaming a PurchaseLineItem property updates these at compile
/// time.
/// </summary>
internal static class PurchaseLineMarginProperties
{
    public const string WholesalerMarginPercent = nameof(ObtaVex.Models.PurchaseLineItem.WholesalerMarginPercent);

    public const string WholesalerMarginAmount = nameof(ObtaVex.Models.PurchaseLineItem.WholesalerMarginAmount);

    public const string RetailerMarginPercent = nameof(ObtaVex.Models.PurchaseLineItem.RetailerMarginPercent);

    public const string RetailerMarginAmount = nameof(ObtaVex.Models.PurchaseLineItem.RetailerMarginAmount);

    /// <summary>Composite margin computed against WS (wholesaler) NPR.</summary>
    public const string RetailerCompositeMarginPercent =
        nameof(ObtaVex.Models.PurchaseLineItem.RetailerCompositeMarginPercent);

    /// <summary>Composite margin amount = Retailer NPR − WS NPR.</summary>
    public const string RetailerCompositeMarginAmount =
        nameof(ObtaVex.Models.PurchaseLineItem.RetailerCompositeMarginAmount);

    /// <summary>
    /// General margin percent, apart from the wholesaler and retailer margins.
    /// </summary>
    public const string MarginPercent = nameof(ObtaVex.Models.PurchaseLineItem.MarginPercent);
}
