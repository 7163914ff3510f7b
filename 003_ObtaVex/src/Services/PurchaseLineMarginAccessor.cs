/*
 * Turns the numbers of one purchase row into the margin preview service's input and result, and
 * tells the row which properties to refresh. BuildInput fills the wholesaler GST status from the
 * active firm, and GetPreview pairs the input with the cached preview settings.
 */
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Bridges Purchase UI rows to margin preview services.</summary>
public static class PurchaseLineMarginAccessor
{
    /// <summary>
    /// Looked up on every read; it is null when no provider is current or none is registered, and
    /// the GST status then falls back to Regular.
    /// </summary>
    private static IFirmContextService? FirmContext => AppServiceProvider.Current?.GetService<IFirmContextService>();

    public static PurchaseMarginLineInput BuildInput(
        decimal qty,
        decimal rate,
        decimal freeQty,
        decimal discount1,
        decimal discount2,
        decimal discount3,
        decimal discount4,
        decimal gstRate,
        decimal mrp,
        decimal ptr)
    {
        return new PurchaseMarginLineInput
        {
            Qty = qty,
            Rate = rate,
            FreeQty = freeQty,
            Discount1 = discount1,
            Discount2 = discount2,
            Discount3 = discount3,
            Discount4 = discount4,
            GstRate = gstRate,
            Mrp = mrp,
            Ptr = ptr,
            WholesalerGstStatus = PurchaseMarginPreviewService.ResolveWholesalerGstStatus(FirmContext)
        };
    }

    public static PurchaseMarginPreview GetPreview(PurchaseMarginLineInput input)
        => PurchaseMarginPreviewService.Calculate(input, PurchaseMarginPreviewSettingsService.Get());

    /// <summary>
    /// Raises one change notice for each of seven margin property names; these names must match the
    /// row's bindable properties.
    /// </summary>
    public static void NotifyMarginProperties(Action<string> onChanged)
    {
        onChanged("WholesalerMarginPercent");
        onChanged("WholesalerMarginAmount");
        onChanged("RetailerMarginPercent");
        onChanged("RetailerMarginAmount");
        onChanged("RetailerCompositeMarginPercent");
        onChanged("RetailerCompositeMarginAmount");
        onChanged("MarginPercent");
    }
}
