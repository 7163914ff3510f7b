/*
 * Maps a rate basis to the matching price and short label, with any basis other than SaleRate1 or
 * Mrp treated as PTS.
 */
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>PTS / PTR / MRP alert-basis label and rate resolution (v1.10.23).</summary>
public static class SchemeClaimRateHelper
{
    public static decimal SelectRate(RateType basis, decimal pts, decimal ptr, decimal mrp) => basis switch
    {
        RateType.SaleRate1 => ptr,
        RateType.Mrp => mrp,
        _ => pts,
    };

    public static string Label(RateType basis) => basis switch
    {
        RateType.SaleRate1 => "PTR",
        RateType.Mrp => "MRP",
        _ => "PTS",
    };

    /// <summary>
    /// Accepts either a RateType or its label string; null and unknown strings give PurchaseRate,
    /// the PTS basis.
    /// </summary>
    public static RateType Parse(object? selected)
    {
        if (selected is RateType rt) return rt;
        return (selected as string) switch
        {
            "MRP" => RateType.Mrp,
            "PTR" => RateType.SaleRate1,
            _ => RateType.PurchaseRate,
        };
    }
}
