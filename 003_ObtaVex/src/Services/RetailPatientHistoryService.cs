/*
 * Row shapes for a retail patient's invoice history. Each invoice row carries its item rows, and
 * each item row builds display text for the pack and the quantity.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

public sealed class RetailPatientHistoryRow
{
    public int InvoiceId { get; init; }
    public string InvoiceNo { get; init; } = string.Empty;
    public DateTime InvoiceDate { get; init; }
    public string? DoctorName { get; init; }
    public int ItemCount { get; init; }
    public decimal NetTotal { get; init; }
    /// <summary>
    /// Items uses set rather than init, so the list can be assigned after the row is built. It
    /// defaults to an empty array.
    /// </summary>
    public IReadOnlyList<RetailPatientHistoryItemRow> Items { get; set; } = Array.Empty<RetailPatientHistoryItemRow>();
}

public sealed class RetailPatientHistoryItemRow
{
    public string ProductName { get; init; } = string.Empty;
    public string? Pack { get; init; }
    public decimal Qty { get; init; }
    public string? UnitName { get; init; }
    public decimal Rate { get; init; }
    public decimal Mrp { get; init; }

    /// <summary>
    /// A blank or whitespace Pack shows the product name alone; otherwise the trimmed pack follows
    /// in brackets, e.g. "X" with " 10 " gives "X (10)".
    /// </summary>
    public string ItemPack =>
        string.IsNullOrWhiteSpace(Pack)
            ? ProductName
            : $"{ProductName} ({Pack!.Trim()})";

    /// <summary>
    /// The number always comes from QtyDecimalPolicy.Format. The unit name follows after a space
    /// only when it is not blank.
    /// </summary>
    public string QtyDisplay =>
        string.IsNullOrWhiteSpace(UnitName)
            ? FormatQty(Qty)
            : $"{FormatQty(Qty)} {UnitName}";

    private static string FormatQty(decimal qty) => QtyDecimalPolicy.Format(qty);
}
