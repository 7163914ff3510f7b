using ObtaVex.Services;
using ObtaVex.Models.Enums;

namespace ObtaVex.Models;

/// <summary>
/// Saved grid preferences of a screen (default search field and such).
/// </summary>
public class GridViewPreferences
{
    public string? DefaultSearchField { get; set; }
    public bool DefaultSortAscending { get; set; }
    public string DefaultSortProperty { get; set; } = string.Empty;
    public Dictionary<string, string> Filters { get; set; } = new();
    public Dictionary<string, List<string>> SelectedValues { get; set; } = new();
    public bool ShowInactive { get; set; }
}

/// <summary>
/// A party's special sale rate for one product as edited on the party master, with the product's
/// current rates beside it.
/// </summary>
public class PartyProductSaleRateDraft
{
    public decimal Discount1 { get; private set; }
    public decimal Discount2 { get; private set; }
    public decimal Epr { get; set; }
    public bool HasDiscount { get; private set; }
    public decimal Mrp { get; set; }
    public decimal Npr { get; set; }
    public string Pack { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Ptr { get; set; }
    public decimal PurchaseRate { get; set; }
    public decimal SaleRate { get; set; }
    public decimal SaleRate2 { get; set; }
    public decimal SaleRate3 { get; set; }
    public decimal SaleRate4 { get; set; }

    /// <summary>
    /// Sets the party discounts saved with the rate; they are not edited on the draft itself.
    /// </summary>
    public void SetDiscount(decimal discount1, decimal discount2, bool hasDiscount)
    {
        Discount1 = discount1;
        Discount2 = discount2;
        HasDiscount = hasDiscount;
    }

    /// <summary>
    /// Copies the product's current rates onto the draft; the party's own sale rate is kept.
    /// </summary>
    public void ApplyRates(PartyItemRateSnapshot.Rates rates)
    {
        Ptr = rates.Ptr;
        SaleRate2 = rates.SaleRate2;
        SaleRate3 = rates.SaleRate3;
        SaleRate4 = rates.SaleRate4;
        Mrp = rates.Mrp;
        PurchaseRate = rates.PurchaseRate;
        Epr = rates.Epr;
        Npr = rates.Npr;
    }

    public PartyProductSaleRateDraft Copy() => (PartyProductSaleRateDraft)MemberwiseClone();
}

/// <summary>
/// Positions (mm from the top-left corner of the cheque leaf) of the printed cheque fields.
/// </summary>
public class ChequePrintLayoutSettings
{
    /// <summary>
    /// Factory layout for a standard 202 x 92 mm CTS cheque leaf.
    /// </summary>
    public static ChequePrintLayoutSettings Default => new()
    {
        PageWidthMm = 202,
        PageHeightMm = 92,
        FontSizePt = 11,
        DateXMm = 158,
        DateYMm = 8,
        PayeeXMm = 20,
        PayeeYMm = 21,
        AmountWordsXMm = 30,
        AmountWordsYMm = 30,
        AmountFiguresXMm = 160,
        AmountFiguresYMm = 38,
        AcPayeeOnlyXMm = 8,
        AcPayeeOnlyYMm = 6
    };

    public double AcPayeeOnlyXMm { get; set; }
    public double AcPayeeOnlyYMm { get; set; }
    public double AmountFiguresXMm { get; set; }
    public double AmountFiguresYMm { get; set; }
    public double AmountWordsXMm { get; set; }
    public double AmountWordsYMm { get; set; }
    public double DateXMm { get; set; }
    public double DateYMm { get; set; }
    public double FontSizePt { get; set; }
    public double PageHeightMm { get; set; }
    public double PageWidthMm { get; set; }
    public double PayeeXMm { get; set; }
    public double PayeeYMm { get; set; }
}

/// <summary>
/// Page size and address block positions (mm) of one envelope format.
/// </summary>
public class EnvelopeFormatLayout
{
    public double FontSizePt { get; set; }
    public double FromWidthMm { get; set; }
    public double FromXMm { get; set; }
    public double FromYMm { get; set; }
    public bool Landscape { get; set; }
    public double LineSpacingMm { get; set; }
    public double PageHeightMm { get; set; }
    public double PageWidthMm { get; set; }
    public double ToWidthMm { get; set; }
    public double ToXMm { get; set; }
    public double ToYMm { get; set; }

    /// <summary>
    /// Factory layout for a DL (220 x 110 mm) envelope with only the To address.
    /// </summary>
    public static EnvelopeFormatLayout CreateToOnly() => new()
    {
        PageWidthMm = 220,
        PageHeightMm = 110,
        Landscape = true,
        FontSizePt = 12,
        LineSpacingMm = 5.5,
        ToXMm = 100,
        ToYMm = 45,
        ToWidthMm = 110
    };

    /// <summary>
    /// Factory layout for a DL envelope with the To address and the sender's From address.
    /// </summary>
    public static EnvelopeFormatLayout CreateToAndFrom() => new()
    {
        PageWidthMm = 220,
        PageHeightMm = 110,
        Landscape = true,
        FontSizePt = 11,
        LineSpacingMm = 5,
        ToXMm = 100,
        ToYMm = 50,
        ToWidthMm = 110,
        FromXMm = 10,
        FromYMm = 10,
        FromWidthMm = 85
    };

    /// <summary>
    /// Throws when the page, font or an address block that will print does not fit on the page.
    /// The From block is checked only when it is printed.
    /// </summary>
    public static void EnsureValid(EnvelopeFormatLayout layout, bool includeFrom)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (layout.PageWidthMm <= 0 || layout.PageHeightMm <= 0)
            throw new InvalidOperationException("Envelope width and height must be greater than zero.");
        if (layout.FontSizePt <= 0)
            throw new InvalidOperationException("Font size must be greater than zero.");
        if (layout.LineSpacingMm < 0)
            throw new InvalidOperationException("Line spacing cannot be negative.");
        CheckBlock(layout, "To", layout.ToXMm, layout.ToYMm, layout.ToWidthMm);
        if (includeFrom)
            CheckBlock(layout, "From", layout.FromXMm, layout.FromYMm, layout.FromWidthMm);
    }

    private static void CheckBlock(EnvelopeFormatLayout layout, string role, double x, double y, double width)
    {
        if (width <= 0)
            throw new InvalidOperationException($"{role} width must be greater than zero.");
        if (x < 0 || y < 0 || x + width > layout.PageWidthMm || y >= layout.PageHeightMm)
            throw new InvalidOperationException($"{role} address does not fit on the {layout.PageWidthMm:0.#} x {layout.PageHeightMm:0.#} mm envelope.");
    }
}

/// <summary>
/// Saved envelope layouts: one for the To address only, one with the From address too.
/// </summary>
public class EnvelopePrintLayoutSettings
{
    public static EnvelopePrintLayoutSettings Default => new()
    {
        ToOnly = EnvelopeFormatLayout.CreateToOnly(),
        ToAndFrom = EnvelopeFormatLayout.CreateToAndFrom()
    };

    public EnvelopeFormatLayout? ToAndFrom { get; set; }
    public EnvelopeFormatLayout? ToOnly { get; set; }
}

/// <summary>
/// One pending sales order line.
/// </summary>
public class PendingOrderReportItem
{
    public decimal Amount { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public decimal FulfilledQty { get; set; }
    public DateTime OrderDate { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int PartyId { get; set; }
    public decimal PendingQty { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// One pending challan line.
/// </summary>
public class PendingChallanReportItem
{
    public decimal Amount { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public DateTime ChallanDate { get; set; }
    public string ChallanNo { get; set; } = string.Empty;
    public decimal ConvertedQty { get; set; }
    public int PartyId { get; set; }
    public decimal PendingQty { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Rate { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// Ordered against supplied quantity of one order line.
/// </summary>
public class OrderFulfillmentSummaryItem
{
    public int CancelledOrders { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public decimal FulfillmentPercentage { get; set; }
    public int FullyFulfilledOrders { get; set; }
    public int OpenOrders { get; set; }
    public int PartiallyFulfilledOrders { get; set; }
    public int PartyId { get; set; }
    public string PartyName { get; set; } = string.Empty;
    public int TotalOrders { get; set; }
}
