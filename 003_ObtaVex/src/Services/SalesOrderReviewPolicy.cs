using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Staff review rule for sales orders that came in through an intake channel (OrderSource set,
/// e.g. "AI-Text"): such an order is billed or converted only after a staff approval, and an edit
/// made after that approval asks for a fresh one.
/// </summary>
public static class SalesOrderReviewPolicy
{
    /// <summary>Throws when any of the orders is still waiting for staff review.</summary>
    public static void EnsureReviewed(IEnumerable<SalesOrder> orders)
    {
        var pending = orders.Where(order => order.NeedsReview).Select(order => order.OrderNo).ToList();
        if (pending.Count > 0)
            throw new InvalidOperationException(
                $"Sales order(s) {string.Join(", ", pending)} need staff review before billing. Use Review for Billing on the sales order list.");
    }

    /// <summary>
    /// True for an intake order that was already approved: editing it puts it back under review.
    /// Orders keyed in at the desk (no source) never need review.
    /// </summary>
    public static bool RequiresNewReviewAfterEdit(string? orderSource, DateTime? reviewedAtUtc) =>
        !string.IsNullOrWhiteSpace(orderSource) && reviewedAtUtc.HasValue;
}
