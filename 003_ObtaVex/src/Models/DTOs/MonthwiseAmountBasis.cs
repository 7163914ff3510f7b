namespace ObtaVex.Models.DTOs;

/// <summary>
/// Which amount a month-wise row is summed on. Dimensions that belong to the party (party, area,
/// city, route) are summed on bill totals; product, division and main company need line values.
/// </summary>
public static class MonthwiseAmountBasis
{
    public static bool UsesDocumentTotal(MonthwiseRowDimension dimension)
        => dimension is MonthwiseRowDimension.Party
            or MonthwiseRowDimension.Area
            or MonthwiseRowDimension.City
            or MonthwiseRowDimension.Route;
}
