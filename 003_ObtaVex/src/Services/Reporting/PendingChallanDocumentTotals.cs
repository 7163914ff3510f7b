using System;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Document-level totals for one Pending Challan. The helper
/// <i>properties</i> (<see cref="PendingFraction"/>,
/// <see cref="PendingNetTotal"/>, etc.) scale the document totals to the
/// share of the document's quantity that is still pending.
/// </summary>
public sealed class PendingChallanDocumentTotals
{
    public int             DocumentId      { get; init; }
    public string          DocumentNo      { get; init; } = string.Empty;
    public DateTime        DocumentDate    { get; init; }
    public int             PartyId         { get; init; }
    public int?            SalesmanId      { get; init; }
    public string?         Remarks         { get; init; }
    public string?         DispatchThrough { get; init; }
    /// <summary>
    /// Nothing limits PendingQty to TotalQty, so a larger value gives a fraction above 1.
    /// </summary>
    public decimal         PendingQty      { get; init; }
    public decimal         TotalQty        { get; init; }
    public decimal         SubTotal        { get; init; }
    public decimal         Discount        { get; init; }
    public decimal         GstAmount       { get; init; }
    public decimal         NetTotal        { get; init; }

    /// <summary>
    /// Proportion of the challan's quantity that is still uninvoiced.
    /// Defaults to 1 when the document has no total qty recorded.
    /// </summary>
    public decimal PendingFraction => TotalQty > 0m ? PendingQty / TotalQty : 1m;

    /// <summary>SubTotal scaled to the pending proportion.</summary>
    public decimal PendingSubTotal => SubTotal * PendingFraction;

    /// <summary>Discount scaled to the pending proportion.</summary>
    public decimal PendingDiscount => Discount * PendingFraction;

    /// <summary>GST scaled to the pending proportion.</summary>
    public decimal PendingGstAmount => GstAmount * PendingFraction;

    /// <summary>NetTotal scaled to the pending proportion.</summary>
    public decimal PendingNetTotal => NetTotal * PendingFraction;
}
