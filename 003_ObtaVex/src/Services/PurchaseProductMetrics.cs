namespace ObtaVex.Services;

/// <summary>Sales and stock figures for one product over a period.</summary>
public sealed record PurchaseProductMetrics(decimal PreviousSales, decimal OlderSales, decimal Closing, string PeriodDescription);
