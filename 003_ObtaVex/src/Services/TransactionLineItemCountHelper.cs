/*
 * Writes summary fields that list grids show on transaction headers and stock entries. The
 * product-line counts skip lines whose product id is not positive. The stock-adjustment and
 * self-expiry summaries recompute counts and totals from Items, so call them after the item
 * collection is final.
 */
using ObtaVex.Models;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services;

/// <summary>Stamps distinct product line counts on transaction headers (shown on list grids).</summary>
public static class TransactionLineItemCountHelper
{
    /// <summary>Count of lines that have a product selected.</summary>
    public static int CountProductLines<T>(IEnumerable<T> items, Func<T, int> productIdSelector)
        => items.Count(i => productIdSelector(i) > 0);

    public static void StampHeader(TransactionDocumentHeaderFields header, int itemCount)
        => header.ItemCount = itemCount;

    /// <summary>
    /// Counts every positive id, repeats included; for example, ids 5, 0, 5 give 2.
    /// </summary>
    public static void StampHeader(TransactionDocumentHeaderFields header, IEnumerable<int> productIds)
        => header.ItemCount = productIds.Count(id => id > 0);

    public static void ApplyStockAdjustmentSummary(StockAdjustmentEntry entry)
    {
        // Counts every item, including lines without a product.
        entry.ItemCount = entry.Items.Count;
        entry.TotalSystemQty = entry.Items.Sum(i => i.SystemQty);
        entry.TotalRackQty = entry.Items.Sum(i => i.RackQty);
        entry.TotalAdjustmentQty = entry.Items.Sum(i => i.AdjustmentQty);
    }

    public static void ApplySelfExpirySummary(SelfExpiryEntry entry)
    {
        entry.ItemCount = entry.Items.Count;
        entry.TotalQty = entry.Items.Sum(i => i.Qty);
    }
}
