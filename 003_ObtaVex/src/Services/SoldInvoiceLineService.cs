/*
 * Two init-only data shapes. One is a sold invoice line with its quantities, rate, discounts, net
 * amount and a display label. The other is a lookup result with a Found flag plus the original
 * line's ids, quantities, scheme, GST, conversion and product values.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// DisplayLabel shows only invoice, date, quantities and rate; discounts and NetAmount are carried
/// but never printed.
/// </summary>
public sealed class SoldInvoiceLineDetail
{
    public string InvoiceNo { get; init; } = string.Empty;

    public string BatchNo { get; init; } = string.Empty;

    public DateTime InvoiceDate { get; init; }

    public decimal Qty { get; init; }

    public decimal FreeQty { get; init; }

    public decimal Rate { get; init; }

    public decimal Disc1 { get; init; }

    public decimal Disc2 { get; init; }

    public decimal Disc4 { get; init; }

    public decimal NetAmount { get; init; }

    public string DisplayLabel =>
        $"{InvoiceNo} {InvoiceDate:dd/MM/yy} | Qty {Qty}+{FreeQty} @ {Rate:N2}";
}

/// <summary>
/// Unless its creator sets them, the other properties keep zero, empty-string or null defaults, so
/// read Found first.
/// </summary>
public sealed class SalesReturnLookupResult
{
    public bool Found { get; init; }

    public int SalesInvoiceId { get; init; }

    public int SalesInvoiceItemId { get; init; }

    public string InvoiceNo { get; init; } = string.Empty;

    public DateTime InvoiceDate { get; init; }

    public decimal OrigQty { get; init; }

    public decimal OrigFreeQty { get; init; }

    public decimal Mrp { get; init; }

    public DateTime? ExpiryDate { get; init; }

    public decimal Rate { get; init; }

    public decimal Disc1 { get; init; }

    public decimal Disc2 { get; init; }

    public decimal Disc4 { get; init; }

    public decimal SchemeSaleQty { get; init; }

    public decimal SchemeFreeQty { get; init; }

    public int SchemeApplicationMode { get; init; }

    public bool IsSchemeClaim { get; init; }

    public decimal SchemeDiscountAmount { get; init; }

    public decimal SchemeDespatchFreeQty { get; init; }

    public decimal GstRate { get; init; }

    /// <summary>
    /// Defaults to 1 instead of decimal's 0, so a result that never sets it carries no zero factor.
    /// </summary>
    public decimal ConversionFactor { get; init; } = 1m;

    public string ProductName { get; init; } = string.Empty;
}
