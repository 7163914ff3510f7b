namespace ObtaVex.Models;

/// <summary>
/// Which series a report takes: all, one chosen series, only accounting series or only
/// stock-only series.
/// </summary>
public enum DocumentSeriesScope
{
    All = 0,
    OneSeries = 1,
    Accounting = 2,
    StockOnly = 3
}
