namespace ObtaVex.Services;

/// <summary>
/// Default quick filter of the batch and product help windows, stored by name in the
/// "StockBatchHelpDefaultFilter" and "ProductHelpDefaultFilter" settings.
/// </summary>
public enum StockBatchHelpDefaultFilter
{
    NonZero,
    All
}
