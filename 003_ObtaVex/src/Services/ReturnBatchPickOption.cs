namespace ObtaVex.Services;

/// <summary>
/// One pickable entry in the sales-return batch selection — either a sold batch
/// (Source = "Sold") or a stock batch (any other source).
/// </summary>
public sealed class ReturnBatchPickOption
{
    public string BatchNo { get; init; } = string.Empty;

    public string Source { get; init; } = string.Empty;

    public string Reference { get; init; } = string.Empty;

    public DateTime? ExpiryDate { get; init; }

    public decimal Rate { get; init; }

    public decimal Mrp { get; init; }

    public decimal SoldQty { get; init; }

    public decimal FreeQty { get; init; }

    public decimal StockQty { get; init; }

    public DateTime? ReferenceDate { get; init; }

    public decimal Npr { get; init; }

    /// <summary>
    /// Any source other than "Sold", in any letter case, is treated as a stock batch and formatted
    /// as such.
    /// </summary>
    public bool IsSold => string.Equals(Source, "Sold", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sold entries show the invoice reference and rate. Stock entries show on-hand qty and MRP
    /// instead.
    /// </summary>
    public string DisplayLabel => IsSold
        ? $"{BatchNo} | Sold {Reference} {ReferenceDate:dd/MM/yy} | Qty {SoldQty}+{FreeQty} @ {Rate:N2}"
        : $"{BatchNo} | Stock | Qty {StockQty:N0} | MRP {Mrp:N2}";
}
