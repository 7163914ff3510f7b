namespace ObtaVex.Models.DTOs;

/// <summary>
/// How a year comparison splits each financial year: not at all, or by quarter or month.
/// </summary>
public enum ComparisonBreakdown
{
    None = 0,
    YearTotal,
    Quarter,
    Month
}
