namespace ObtaVex.Models.DTOs;

/// <summary>
/// Which rows a year comparison keeps: all, only those new in the later year, or only those lost.
/// </summary>
public enum ComparisonActivityFilter
{
    All = 0,
    New,
    Lost
}
