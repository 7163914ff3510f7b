using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>
/// UI preferences for the product/batch purchase margin preview.
/// </summary>
public sealed class PurchaseMarginPreviewSettings
{
    /// <summary>
    /// Retailer's GST assumption used for the retailer-scheme margin projection.
    /// </summary>
    public GstStatus RetailerGstAssumption { get; set; }

    /// <summary>
    /// When false only the retailer's single scheme is projected; when true
    /// both the GST- and NON-GST-retailer projections are shown.
    /// </summary>
    public bool ShowBothRetailerSchemes { get; set; }

    /// <summary>
    /// How the supplier's MRP is rendered in the forward (PTR×) and reverse (Expected PTR×)
    /// sections of the margin card. Exclusive strips the taxable MRP's GST.
    /// Does NOT change the sale-back's tax treatment.
    /// </summary>
    public MrpTaxTreatment MrpTaxTreatment { get; set; }

    /// <summary>
    /// The retailer's named Purchase Discount %.
    /// </summary>
    public decimal RetailerPtrDiscountPercent { get; set; }
}
