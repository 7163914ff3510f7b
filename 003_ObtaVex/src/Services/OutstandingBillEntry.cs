/*
 * Holds one outstanding bill whose values are set once at creation; Days and Age are recomputed
 * from today's date on every read.
 */
namespace ObtaVex.Services;

public sealed class OutstandingBillEntry
{
    public DateTime BillDate { get; init; }

    public string BillNo { get; init; } = string.Empty;

    public decimal BillAmount { get; init; }

    public decimal ReceivedAmount { get; init; }

    public decimal PendingAmount { get; init; }

    public int SourceDocumentId { get; init; }

    public bool IsPurchaseBill { get; init; }

    public int Days => OutstandingBillDisplayHelper.GetAgeDays(BillDate);

    /// <summary>
    /// For example, 45 days gives 31-60.
    /// </summary>
    public string Age => OutstandingBillDisplayHelper.GetAgeBucket(Days);
}
