/*
 * An init-only record of a sold batch: its batch number, an invoice reference, a rate and two
 * quantities, with a one-line display label.
 */
namespace ObtaVex.Services;

public sealed class SoldBatchOption
{
    public string BatchNo { get; init; } = string.Empty;

    public string LastInvoiceNo { get; init; } = string.Empty;

    public DateTime? ExpiryDate { get; init; }

    public decimal LastRate { get; init; }

    public decimal TotalSoldQty { get; init; }

    public decimal TotalFreeQty { get; init; }

    public DateTime LastInvoiceDate { get; init; }

    /// <summary>
    /// Quantities print without a format, so 10.00m shows as "10.00" and free qty 2 as "+2"; the
    /// date is dd/MM/yy and the rate uses the culture's N2.
    /// </summary>
    public string DisplayLabel =>
        $"{BatchNo} | {LastInvoiceNo} {LastInvoiceDate:dd/MM/yy} | Qty {TotalSoldQty}+{TotalFreeQty} | Rate {LastRate:N2}";
}
