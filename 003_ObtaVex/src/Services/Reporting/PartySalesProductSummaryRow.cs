/*
 * Holds one product's row of a party sales summary in init-only properties, fixed once the object
 * initializer runs: summed quantity and free quantity, the Last-prefixed invoice figures, and the
 * product's GST and sale rates.
 */
namespace ObtaVex.Services.Reporting;

internal sealed class PartySalesProductSummaryRow
{
    public int ProductId { get; init; }

    /// <summary>
    /// String properties default to empty rather than null, so callers can format them without null
    /// checks.
    /// </summary>
    public string ProductCode { get; init; } = string.Empty;

    public string ProductName { get; init; } = string.Empty;

    public string Pack { get; init; } = string.Empty;

    public decimal TotalQty { get; init; }

    public decimal TotalFreeQty { get; init; }

    public string LastInvoiceNo { get; init; } = string.Empty;

    /// <summary>
    /// This is not nullable, so a row built without it reads as DateTime.MinValue.
    /// </summary>
    public DateTime LastInvoiceDate { get; init; }

    public decimal LastRate { get; init; }

    public decimal LastMrp { get; init; }

    public decimal LastQty { get; init; }

    public decimal LastFreeQty { get; init; }

    public decimal LastDisc1 { get; init; }

    public decimal LastDisc2 { get; init; }

    public decimal LastDiscAmt { get; init; }

    public decimal ProductGstRate { get; init; }

    public decimal ProductSaleRate { get; init; }
}
