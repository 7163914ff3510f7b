namespace ObtaVex.Services;

/// <summary>
/// Property names from nameof, so renaming a purchase line item property updates these at compile
/// time.
/// </summary>
internal static class PurchaseLineMarginProperties
{
    public const string WholesalerMarginPercent = nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.WholesalerMarginPercent);

    public const string WholesalerMarginAmount = nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.WholesalerMarginAmount);

    public const string RetailerMarginPercent = nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.RetailerMarginPercent);

    public const string RetailerMarginAmount = nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.RetailerMarginAmount);

    /// <summary>Composite margin computed against WS (wholesaler) NPR.</summary>
    public const string RetailerCompositeMarginPercent =
        nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.RetailerCompositeMarginPercent);

    /// <summary>Composite margin amount = Retailer NPR − WS NPR.</summary>
    public const string RetailerCompositeMarginAmount =
        nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.RetailerCompositeMarginAmount);

    /// <summary>
    /// General margin percent, apart from the wholesaler and retailer margins.
    /// </summary>
    public const string MarginPercent = nameof(ObtaVex.Windows.PurchaseInvoiceItemViewModel.MarginPercent);
}
