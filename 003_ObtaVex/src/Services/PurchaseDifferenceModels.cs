/*
 * Plain data carriers for purchase differences. PurchaseDifferenceFacts feeds
 * PurchaseDifferenceMath.Evaluate, PurchaseDifferenceView holds a compared result, and
 * PurchaseDifferenceLetterLine and PurchaseDifferenceRecipient carry text for the letter and its
 * recipients.
 */
namespace ObtaVex.Services;

/// <summary>
/// PurchaseDifferenceService.Save builds one of these per line to pass to
/// PurchaseDifferenceMath.Evaluate. The received side comes from the stock actually taken in.
/// Billed values are nullable because Load leaves them null when no saved difference matched the
/// invoice item.
/// </summary>
public sealed class PurchaseDifferenceFacts
{
    public decimal ReceivedQty { get; init; }
    public decimal ReceivedFreeQty { get; init; }
    public string? PhysicalBatch { get; init; }
    public DateTime? PhysicalExpiry { get; init; }
    public decimal? BilledQty { get; init; }
    public decimal? BilledFreeQty { get; init; }
    public string? BilledBatch { get; init; }
    public DateTime? BilledExpiry { get; init; }
    public decimal Rate { get; init; }
}

/// <summary>
/// Puts billed and received values side by side with the short and excess quantities, their values,
/// the batch and expiry flags and ready-made display text. Its string members start as empty, not
/// null.
/// </summary>
public sealed class PurchaseDifferenceView
{
    public decimal BilledQty { get; init; }
    public decimal BilledFreeQty { get; init; }
    public string BilledBatch { get; init; } = "";
    public DateTime? BilledExpiry { get; init; }
    public decimal ReceivedQty { get; init; }
    public decimal ReceivedFreeQty { get; init; }
    public string PhysicalBatch { get; init; } = "";
    public DateTime? PhysicalExpiry { get; init; }
    public decimal ShortQty { get; init; }
    public decimal ExcessQty { get; init; }
    public decimal ShortFreeQty { get; init; }
    public decimal ExcessFreeQty { get; init; }
    public bool BatchDiffers { get; init; }
    public bool ExpiryDiffers { get; init; }
    public bool HasDifference { get; init; }
    public decimal ShortValue { get; init; }
    public decimal ExcessValue { get; init; }
    public string DifferenceText { get; init; } = "";
    public string ShortText { get; init; } = "";
    public string ExcessText { get; init; } = "";
    public string ValueText { get; init; } = "";
}

/// <summary>
/// Every printed field is already text, so the document builder does no formatting. The division
/// fields are not printed by PurchaseDifferenceDocumentBuilder.
/// </summary>
public sealed class PurchaseDifferenceLetterLine
{
    public int? DivisionId { get; init; }
    public string ProductName { get; init; } = "";
    public string Pack { get; init; } = "";
    public string BilledQty { get; init; } = "";
    public string ReceivedQty { get; init; } = "";
    public string BilledFree { get; init; } = "";
    public string ReceivedFree { get; init; } = "";
    public string ShortText { get; init; } = "";
    public string ExcessText { get; init; } = "";
    public string BilledBatch { get; init; } = "";
    public string PhysicalBatch { get; init; } = "";
    public string BilledExpiry { get; init; } = "";
    public string PhysicalExpiry { get; init; } = "";
    public string ValueText { get; init; } = "";
    public string DivisionName { get; init; } = "";
    public string DivisionEmails { get; init; } = "";
}

/// <summary>
/// Only Emails and Send can change after creation.
/// </summary>
public sealed class PurchaseDifferenceRecipient
{
    public bool IsSupplier { get; init; }
    public string Caption { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Emails { get; set; } = "";
    public bool Send { get; set; } = true;
    public IReadOnlyList<PurchaseDifferenceLetterLine> Lines { get; init; } = Array.Empty<PurchaseDifferenceLetterLine>();
    /// <summary>
    /// Empty when there are no lines, so nothing is shown for a recipient with no differences.
    /// </summary>
    public string LineCountText => Lines.Count == 0 ? "" : $"{Lines.Count} difference line(s).";
}
