/*
 * Holds the data for a product status card as init-only objects. ProductStatusSnapshot carries the
 * product's master fields, closing balance, rates, stock limits and last purchase and sale
 * summaries. It also holds one ProductStatusBatchLine per batch. Each batch line adds read-only
 * display strings: quantities and MRP use the current culture, and the rate columns go through
 * RateDecimalPolicy. No value is computed here, not even DaysToExpiry or ExpiryAlertLevel, so
 * whoever builds these objects must fill in every field consistently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObtaVex.Services;

/// <summary>Per-batch closing rows for product status help (active year).</summary>
public sealed class ProductStatusBatchLine
{
    public string BatchNo { get; init; } = string.Empty;
    public DateTime? ExpiryDate { get; init; }
    public decimal ClosingQty { get; init; }
    public decimal ClosingFreeQty { get; init; }
    public decimal Mrp { get; init; }
    public decimal Ptr { get; init; }
    public decimal Pts { get; init; }
    public decimal Epr { get; init; }
    public decimal Npr { get; init; }
    public string DetailLine { get; init; } = string.Empty;

    /// <summary>Days until expiry; negative when already expired, 0 unknown.</summary>
    public int DaysToExpiry { get; init; }

    /// <summary>0 ok, 1 watch (30–90d), 2 alert (&lt;30d), 3 expired.</summary>
    public int ExpiryAlertLevel { get; init; }

    /// <summary>
    /// A missing expiry shows as a dash. A known date shows day, abbreviated month and two-digit
    /// year, for example 05-Mar-26 under an English culture.
    /// </summary>
    public string ExpiryDisplay =>
        ExpiryDate?.ToString("dd-MMM-yy", CultureInfo.CurrentCulture) ?? "—";

    /// <summary>
    /// When there is positive free quantity, both amounts show as whole numbers joined by a plus,
    /// so 12 and 3 give "12+3". Otherwise only the closing quantity shows, with two decimals, so 12
    /// gives "12.00"; a zero or negative free quantity is dropped from the display.
    /// </summary>
    public string StockDisplay => ClosingFreeQty > 0m
        ? $"{ClosingQty:N0}+{ClosingFreeQty:N0}"
        : ClosingQty.ToString("N2", CultureInfo.CurrentCulture);

    public string MrpDisplay => Mrp.ToString("N2", CultureInfo.CurrentCulture);
    /// <summary>
    /// The four rate columns are formatted by RateDecimalPolicy with a null second argument. MRP,
    /// by contrast, is always shown with two decimals.
    /// </summary>
    public string PtrDisplay => RateDecimalPolicy.Format(Ptr, null);
    public string PtsDisplay => RateDecimalPolicy.Format(Pts, null);
    public string EprDisplay => RateDecimalPolicy.Format(Epr, null);
    public string NprDisplay => RateDecimalPolicy.Format(Npr, null);
}

/// <summary>
/// Compact Product Status card: balance, master defaults, last purchase/sale, batch rates.
/// </summary>
public sealed class ProductStatusSnapshot
{
    public int ProductId { get; init; }
    public int FinancialYearId { get; init; }
    public string ProductCode { get; init; } = string.Empty;
    public string ItemName { get; init; } = string.Empty;
    public string? Pack { get; init; }
    public string? Shelf { get; init; }
    public string? Rack { get; init; }
    public string? CompanyName { get; init; }
    public string? ItemGroupName { get; init; }
    public string? ItemCategoryName { get; init; }
    public string? HsnCode { get; init; }
    public string? TaxName { get; init; }
    public string? DrugSaltName { get; init; }
    public string? DrugScheduleName { get; init; }
    public string? PrimaryUnit { get; init; }
    public string? SecondaryUnit { get; init; }
    public decimal SecondaryConversion { get; init; }
    public bool NoDiscount { get; init; }
    public string? Remark { get; init; }
    public decimal ClosingQty { get; init; }
    public decimal ClosingFreeQty { get; init; }
    public decimal Mrp { get; init; }
    public decimal Ptr { get; init; }
    public decimal Pts { get; init; }
    public decimal Epr { get; init; }
    public decimal Npr { get; init; }
    public decimal MinStock { get; init; }
    public decimal MaxStock { get; init; }
    public decimal ReorderLevel { get; init; }
    public string? LastPurchaseSummary { get; init; }
    public string? LastSaleSummary { get; init; }
    public string ScheduleFlags { get; init; } = string.Empty;
    /// <summary>
    /// This starts as an empty list, so a snapshot built without batches gives an empty collection
    /// rather than null.
    /// </summary>
    public List<ProductStatusBatchLine> Batches { get; init; } = new();
}
