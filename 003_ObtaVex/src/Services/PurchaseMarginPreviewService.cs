/*
 * Works out a margin preview for one purchase line: the wholesaler's margin when selling at PTR,
 * and a retailer's margin against a sale rate or MRP. Calculate derives the effective and net
 * purchase rates through the discount and rate services and sets the wholesaler's unit cost by the
 * firm's GST status. It then builds one or two retailer lines, whose formula depends on whether
 * the business profile is retail. Every line ends in BuildMarginLine, which rounds the figures and
 * reports margin as a share of the selling price. FormatFooterSummary turns the result into one
 * text line.
 */
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// One margin result. When cost or selling price is not positive, both margin fields stay zero and
/// only the inputs and the label are filled.
/// </summary>
public sealed class MarginPreviewLine
{
    public decimal CostUnit { get; init; }
    public decimal SellUnit { get; init; }
    public decimal MarginAmount { get; init; }
    public decimal MarginPercent { get; init; }
    public string BasisLabel { get; init; } = string.Empty;
}

public sealed class PurchaseMarginPreview
{
    public MarginPreviewLine Wholesaler { get; init; } = new();
    public MarginPreviewLine RetailerPrimary { get; init; } = new();
    public MarginPreviewLine? RetailerComposite { get; init; }
}

public sealed class PurchaseMarginLineInput
{
    public decimal Qty { get; init; }
    public decimal Rate { get; init; }
    public decimal FreeQty { get; init; }
    public decimal Discount1 { get; init; }
    public decimal Discount2 { get; init; }
    public decimal Discount3 { get; init; }
    public decimal Discount4 { get; init; }
    public decimal GstRate { get; init; }
    public decimal Mrp { get; init; }
    public decimal Ptr { get; init; }
    public GstStatus WholesalerGstStatus { get; init; }
}

public static class PurchaseMarginPreviewService
{
    private static readonly RateCalculationService RateCalc = new();

    public static PurchaseMarginPreview Calculate(PurchaseMarginLineInput input, PurchaseMarginPreviewSettings settings)
    {
        var qty = input.Qty;
        var epr = TransactionDiscountService.CalculateEpr(
            qty, input.Rate, input.Discount3, input.Discount1, input.Discount2, input.Discount4);
        var npr = RateCalc.CalculateNPR(epr, input.Rate, qty, input.FreeQty);
        // GST is taken on the effective rate, not the net rate, and is added to the wholesaler's
        // cost only when the status is not Regular. Example: EPR 100, GST 12 and NPR 95 give a
        // cost of 95 for Regular and 107 for any other status.
        var gstOnEpr = epr * input.GstRate / 100m;

        var wholesalerCost = input.WholesalerGstStatus == GstStatus.Regular ? npr : npr + gstOnEpr;
        var wholesalerBasis = input.WholesalerGstStatus == GstStatus.Regular
            ? "WSL Regular (NPR, ITC)"
            : "WSL Composite/No GST (NPR+tax)";
        // The wholesaler sells at PTR, so PTR is the selling price its margin is measured against.
        var wholesaler = BuildMarginLine(wholesalerCost, input.Ptr, qty, wholesalerBasis);

        // Pharmacy (RTL): margin vs printed SALE/MRP.
        var retailerPrimary = ClientBusinessProfileService.IsRetail
            ? BuildRetailPharmacyMargin(
                wholesalerCost,
                input.Ptr,
                input.Mrp,
                input.GstRate,
                settings.RetailerGstAssumption,
                settings.MrpTaxTreatment,
                qty)
            : BuildRetailerMargin(
                input.Ptr,
                input.Mrp,
                input.GstRate,
                settings.RetailerGstAssumption,
                settings.MrpTaxTreatment,
                settings.RetailerPtrDiscountPercent,
                qty);

        // In the retail branch, here and for the primary line above, the wholesaler cost is the
        // landing cost and input.Ptr serves as the sale rate. The other branch starts the
        // retailer's cost from PTR less the configured discount.
        MarginPreviewLine? retailerComposite = null;
        if (settings.ShowBothRetailerSchemes && settings.RetailerGstAssumption != GstStatus.Composite)
        {
            retailerComposite = ClientBusinessProfileService.IsRetail
                ? BuildRetailPharmacyMargin(
                    wholesalerCost,
                    input.Ptr,
                    input.Mrp,
                    input.GstRate,
                    GstStatus.Composite,
                    settings.MrpTaxTreatment,
                    qty)
                : BuildRetailerMargin(
                    input.Ptr,
                    input.Mrp,
                    input.GstRate,
                    GstStatus.Composite,
                    settings.MrpTaxTreatment,
                    settings.RetailerPtrDiscountPercent,
                    qty);
        }

        return new PurchaseMarginPreview
        {
            Wholesaler = wholesaler,
            RetailerPrimary = retailerPrimary,
            RetailerComposite = retailerComposite
        };
    }

    /// <summary>
    /// Any missing link, whether no firm context or no active firm, gives Regular.
    /// </summary>
    public static GstStatus ResolveWholesalerGstStatus(IFirmContextService? firmContext)
        => firmContext?.GetActiveFirm()?.GstStatus ?? GstStatus.Regular;

    /// <summary>
    /// Joins two or three segments with "  |  ", for example "WSL: 20.00% / ₹ 200.00  (label)  |
    /// RTL (label): 15.00% / ₹ 150.00". N2 formatting follows the current culture.
    /// </summary>
    public static string FormatFooterSummary(PurchaseMarginPreview preview, PurchaseMarginPreviewSettings settings)
    {
        var wsl = preview.Wholesaler;
        var rtl = preview.RetailerPrimary;
        var lines = new List<string>
        {
            $"WSL: {wsl.MarginPercent:N2}% / ₹ {wsl.MarginAmount:N2}  ({wsl.BasisLabel})",
            $"RTL ({GstStatusOptions.GetLabel(settings.RetailerGstAssumption)}): {rtl.MarginPercent:N2}% / ₹ {rtl.MarginAmount:N2}"
        };

        if (preview.RetailerComposite is { } composite)
        {
            var rtlCf = composite;
            lines.Add($"RTL (Composite): {rtlCf.MarginPercent:N2}% / ₹ {rtlCf.MarginAmount:N2}");
        }

        return string.Join("  |  ", lines);
    }

    /// <summary>
    /// Pharmacy retail: compare supplier net landing to the sale unit price (or printed MRP when no sale price), GST-inclusive or exclusive per switches.
    /// </summary>
    private static MarginPreviewLine BuildRetailPharmacyMargin(
        decimal purchaseLandingUnit,
        decimal saleRate,
        decimal mrp,
        decimal gstRate,
        GstStatus retailerGst,
        MrpTaxTreatment mrpTax,
        decimal qty)
    {
        // A positive sale rate takes precedence over MRP. With neither, or with no positive
        // landing cost, the result is an empty line with zeros and no label.
        var sellPrint = saleRate > 0 ? saleRate : mrp;
        if (sellPrint <= 0 || purchaseLandingUnit <= 0)
            return new MarginPreviewLine();

        // For a Regular retailer with a GST-inclusive price, the price is compared as printed,
        // without removing GST as ResolveRetailerSellUnit would.
        if (retailerGst == GstStatus.Regular && mrpTax == MrpTaxTreatment.Inclusive)
            return BuildMarginLine(purchaseLandingUnit, sellPrint, qty, "RTL pharmacy (Sale/MRP incl vs NPR)");

        var (comparisonSell, basisNote) = ResolveRetailerSellUnit(sellPrint, gstRate, retailerGst, mrpTax);
        return BuildMarginLine(
            purchaseLandingUnit,
            comparisonSell,
            qty,
            $"RTL pharmacy {GstStatusOptions.GetLabel(retailerGst)} {basisNote}");
    }

    private static MarginPreviewLine BuildRetailerMargin(
        decimal ptr,
        decimal mrp,
        decimal gstRate,
        GstStatus retailerGst,
        MrpTaxTreatment mrpTax,
        decimal ptrDiscountPercent,
        decimal qty)
    {
        if (ptr <= 0 || mrp <= 0)
            return new MarginPreviewLine();

        // The discount is clamped to 0–100 and the cost is rounded to four places. Example: PTR
        // 100, discount 10 and GST 12 give a cost of 90 for Regular and 100.8 for other statuses.
        var costAfterDiscount = Math.Round(ptr * (1m - ClampPercent(ptrDiscountPercent) / 100m), 4);
        var gstOnCost = costAfterDiscount * gstRate / 100m;
        var retailerCost = retailerGst == GstStatus.Regular
            ? costAfterDiscount
            : costAfterDiscount + gstOnCost;

        var (comparisonMrp, basisNote) = ResolveRetailerSellUnit(mrp, gstRate, retailerGst, mrpTax);
        return BuildMarginLine(retailerCost, comparisonMrp, qty, $"RTL {GstStatusOptions.GetLabel(retailerGst)} {basisNote}");
    }

    /// <summary>
    /// Puts the selling price on the same tax footing as the cost: a Regular retailer compares
    /// prices without GST, and any other status compares them with GST.
    /// </summary>
    private static (decimal SellUnit, string Note) ResolveRetailerSellUnit(
        decimal mrp,
        decimal gstRate,
        GstStatus retailerGst,
        MrpTaxTreatment mrpTax)
    {
        if (mrp <= 0)
            return (0m, string.Empty);

        if (mrpTax == MrpTaxTreatment.Inclusive)
        {
            if (retailerGst == GstStatus.Regular && gstRate > 0)
            {
                // Example: MRP 112 at 12% gives 112 / 1.12 = 100.0000.
                var exGst = Math.Round(mrp / (1m + gstRate / 100m), 4);
                return (exGst, "MRP incl→ex-GST");
            }

            return (mrp, "MRP incl");
        }

        if (retailerGst != GstStatus.Regular && gstRate > 0)
        {
            // Example: MRP 100 at 12% gives 112.0000.
            var incl = Math.Round(mrp * (1m + gstRate / 100m), 4);
            return (incl, "MRP ex→incl");
        }

        return (mrp, "MRP ex-GST");
    }

    private static MarginPreviewLine BuildMarginLine(decimal costUnit, decimal sellUnit, decimal qty, string basisLabel)
    {
        if (sellUnit <= 0 || costUnit <= 0)
        {
            return new MarginPreviewLine
            {
                CostUnit = costUnit,
                SellUnit = sellUnit,
                BasisLabel = basisLabel
            };
        }

        // Margin percent is measured on the selling price, not on cost. Example: cost 80, sell 100
        // and qty 10 give 20 per unit, 200.00 in total and 20.00%.
        var marginUnit = sellUnit - costUnit;
        var marginAmount = Math.Round(marginUnit * qty, 2);
        var marginPercent = Math.Round(marginUnit / sellUnit * 100m, 2);

        return new MarginPreviewLine
        {
            CostUnit = Math.Round(costUnit, 4),
            SellUnit = Math.Round(sellUnit, 4),
            MarginAmount = marginAmount,
            MarginPercent = marginPercent,
            BasisLabel = basisLabel
        };
    }

    private static decimal ClampPercent(decimal value)
    {
        if (value < 0) return 0;
        if (value > 100) return 100;
        return value;
    }
}
