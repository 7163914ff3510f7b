using System;

namespace ObtaVex.ViewModels;

/// <summary>
/// View-model row for a single bill in the footer's pending-bills GridView.
/// </summary>
public sealed class FooterBillRow
{
    /// <summary>
    /// Every field is set once at creation; rows are rebuilt, not edited.
    /// </summary>
    public string BillNo { get; init; } = string.Empty;
    public DateTime BillDate { get; init; }
    public decimal BillAmount { get; init; }
    public decimal ReceivedAmount { get; init; }
    public decimal PendingAmount { get; init; }
    public decimal AdjustedAmount { get; init; }
    public string Age { get; init; } = string.Empty;
    public int Days { get; init; }
    /// <summary>
    /// Running total carried down the list up to and including this bill.
    /// </summary>
    public decimal CumulativeAmount { get; init; }
}
