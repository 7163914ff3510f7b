/*
 * Both methods are stateless switches, so the same enum value always gives the same label.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>Display names of the dynamic trade report's fields and measures (column headers and pickers).</summary>
public static class TradeLabels
{
    /// <summary>
    /// Any TradeField value not listed here falls through to its enum identifier via ToString, so
    /// an unmapped field still shows a readable but unformatted label.
    /// </summary>
    public static string Field(TradeField field) => field switch
    {
        TradeField.None => "(none)",
        TradeField.PartyCode => "Party Code",
        TradeField.ProductCode => "Product Code",
        TradeField.MainCompany => "Company",
        TradeField.ItemGroup => "Item Group",
        TradeField.ItemCategory => "Item Category",
        TradeField.Document => "Document No",
        TradeField.DocumentDate => "Date",
        TradeField.EntryType => "Entry Type",
        _ => field.ToString()
    };

    /// <summary>
    /// Measures use the same fallback: an unlisted TradeMeasure shows its identifier, and a cast
    /// number with no matching member shows as that number.
    /// </summary>
    public static string Measure(TradeMeasure measure) => measure switch
    {
        TradeMeasure.QtyPlusFree => "Qty + Free",
        TradeMeasure.QtyAmount => "Qty Amount",
        TradeMeasure.FreeAmount => "Free Amount",
        TradeMeasure.QtyPlusFreeAmount => "Qty + Free Amount",
        TradeMeasure.DiscountAmount => "Discount",
        TradeMeasure.TaxableAmount => "Taxable",
        TradeMeasure.GstAmount => "GST",
        TradeMeasure.NetAmount => "Net Amount",
        TradeMeasure.MrpAmount => "MRP Value",
        TradeMeasure.PtrAmount => "PTR Value",
        TradeMeasure.PtsAmount => "PTS Value",
        _ => measure.ToString()
    };
}
