/*
 * Turns stock valuation rows and non-moving stock rows into report display rows, collapsing them
 * first when the options ask for a summary. In summary mode, valuation rows are summed per product
 * and then go through ReportResultBuilder.ApplyHierarchyToDisplayRows with the same options.
 * Non-moving rows are summed per group key only when the summary hierarchy has no Product or Item
 * level. In that case the hierarchy step is skipped and an optional grand total is appended.
 * Private mappers copy each source type onto ReportDisplayRow fields.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

internal static class StockClosingReportHelper
{
    public static List<ReportDisplayRow> ToDisplayRows(
        IReadOnlyList<StockValuationRow> source,
        ReportRunOptions options)
    {
        // Empty input returns a new empty list without calling the hierarchy builder.
        if (source.Count == 0)
            return [];

        IEnumerable<StockValuationRow> rows = source;
        // Summary mode collapses batch rows into one row per ProductId. Any other detail mode
        // keeps the batch rows as they are.
        if (options.DetailMode == ReportDetailMode.Summary)
            rows = AggregateValuationByProduct(source);

        return ReportResultBuilder.ApplyHierarchyToDisplayRows(
            rows.Select(ToValuationDisplayRow).ToList(),
            options);
    }

    public static List<ReportDisplayRow> ToNonMovingDisplayRows(
        IReadOnlyList<NonMovingStockRow> source,
        ReportRunOptions options)
    {
        if (source.Count == 0)
            return [];

        IEnumerable<NonMovingStockRow> rows = source;
        // Grouping only happens when every hierarchy level sits above product level. A Product or
        // Item level needs individual product rows, so those cases take the normal hierarchy path.
        if (options.DetailMode == ReportDetailMode.Summary && options.GroupHierarchy is { Count: > 0 }
            && !options.GroupHierarchy.Any(l => l is ReportGroupLevel.Product or ReportGroupLevel.Item))
        {
            rows = AggregateNonMovingByGroup(source, options.GroupHierarchy);
        }

        var display = rows.Select(ToNonMovingDisplayRow).ToList();

        // This repeats the condition above. The rows are already one per group, so the hierarchy
        // builder is bypassed.
        if (options.DetailMode == ReportDetailMode.Summary && options.GroupHierarchy is { Count: > 0 }
            && !options.GroupHierarchy.Any(l => l is ReportGroupLevel.Product or ReportGroupLevel.Item))
        {
            if (options.ShowGrandTotal)
            {
                // Only Data rows feed the total. Every row produced by ToNonMovingDisplayRow is
                // Data, so the total is built from all group rows.
                var data = display.Where(r => r.RowKind == ReportRowKind.Data).ToList();
                display = [.. data, ReportNumericTotalHelper.BuildReportDisplayGrandTotal(data)];
            }
            return display;
        }

        return ReportResultBuilder.ApplyHierarchyToDisplayRows(display, options);
    }

    private static IEnumerable<StockValuationRow> AggregateValuationByProduct(
        IReadOnlyList<StockValuationRow> source)
    {
        return source
            .GroupBy(r => r.ProductId)
            .Select(g =>
            {
                // Descriptive fields come from the group's first row, so differing names under one
                // ProductId are not reconciled.
                var first = g.First();
                var qty = g.Sum(x => x.ClosingQty);
                var stock = g.Sum(x => x.StockValue);
                // Rate is recomputed as a weighted average, total stock value divided by total
                // quantity. For example, 10 units worth 50 plus 30 units worth 150 give 200/40 =
                // 5. A zero total quantity gives rate 0 instead of dividing by zero. Batch and
                // expiry are cleared because the row spans batches.
                return new StockValuationRow
                {
                    ProductId = first.ProductId,
                    ProductCode = first.ProductCode,
                    ProductName = first.ProductName,
                    CompanyName = first.CompanyName,
                    CompanyDivisionId = first.CompanyDivisionId,
                    CompanyDivisionName = first.CompanyDivisionName,
                    BatchNo = null,
                    ExpiryDate = null,
                    ClosingQty = qty,
                    ValuationBasis = first.ValuationBasis,
                    Rate = qty == 0 ? 0 : stock / qty,
                    StockValue = stock,
                    CostValue = g.Sum(x => x.CostValue),
                    SaleValue = g.Sum(x => x.SaleValue),
                    MRPValue = g.Sum(x => x.MRPValue)
                };
            })
            .OrderBy(r => r.CompanyName)
            .ThenBy(r => r.CompanyDivisionName)
            .ThenBy(r => r.ProductName);
    }

    private static IEnumerable<NonMovingStockRow> AggregateNonMovingByGroup(
        IReadOnlyList<NonMovingStockRow> source,
        IReadOnlyList<ReportGroupLevel> levels)
    {
        // The key joins each level's label with "|", so Company then Division gives "X|Y". Rows
        // sharing every level label fall into one group.
        return source
            .GroupBy(r => string.Join("|", levels.Select(l => GroupKey(r, l))))
            .Select(g =>
            {
                var first = g.First();
                // The label uses " / " between levels and is stored as ProductName. ProductId 0
                // and an empty code mark the row as a group rather than a product.
                var groupLabel = levels.Count == 1
                    ? GroupKey(first, levels[0])
                    : string.Join(" / ", levels.Select(l => GroupKey(first, l)));
                // Max of LastTransactionDate keeps the group's latest movement, and Min of
                // DaysSinceLastMovement keeps the freshest member, so a group counts as moving if
                // any member moved.
                return new NonMovingStockRow
                {
                    ProductId = 0,
                    ProductCode = string.Empty,
                    ProductName = groupLabel,
                    CompanyName = first.CompanyName,
                    CompanyDivisionId = first.CompanyDivisionId,
                    CompanyDivisionName = first.CompanyDivisionName,
                    ClosingQty = g.Sum(x => x.ClosingQty),
                    MRPValue = g.Sum(x => x.MRPValue),
                    LastTransactionDate = g.Max(x => x.LastTransactionDate),
                    DaysSinceLastMovement = g.Min(x => x.DaysSinceLastMovement)
                };
            })
            .OrderBy(r => r.CompanyName)
            .ThenBy(r => r.CompanyDivisionName)
            .ThenBy(r => r.ProductName);
    }

    /// <summary>
    /// Null names map to fixed placeholder labels, so rows missing a company or division group
    /// together. Any other level falls back to the product name or an empty string.
    /// </summary>
    private static string GroupKey(NonMovingStockRow row, ReportGroupLevel level) =>
        level switch
        {
            ReportGroupLevel.Company => row.CompanyName ?? "(No Company)",
            ReportGroupLevel.Division => row.CompanyDivisionName ?? "(No Division)",
            ReportGroupLevel.Product or ReportGroupLevel.Item => row.ProductName ?? "(No Product)",
            _ => row.ProductName ?? string.Empty
        };

    /// <summary>
    /// Qty and NetTotal repeat ClosingQty and StockValue. EntryType is "Batch" only when BatchNo
    /// has non-whitespace text, so aggregated summary rows show "Product".
    /// </summary>
    private static ReportDisplayRow ToValuationDisplayRow(StockValuationRow row) =>
        new()
        {
            RowKind = ReportRowKind.Data,
            ProductId = row.ProductId,
            ProductCode = row.ProductCode,
            ProductName = row.ProductName,
            CompanyName = row.CompanyName,
            CompanyDivisionId = row.CompanyDivisionId,
            CompanyDivisionName = row.CompanyDivisionName,
            BatchNo = row.BatchNo,
            ExpiryDate = row.ExpiryDate,
            ClosingQty = row.ClosingQty,
            Qty = row.ClosingQty,
            Rate = row.Rate,
            StockValue = row.StockValue,
            CostValue = row.CostValue,
            SaleValue = row.SaleValue,
            MRP = row.MRPValue,
            NetTotal = row.StockValue,
            EntryType = string.IsNullOrWhiteSpace(row.BatchNo) ? "Product" : "Batch"
        };

    /// <summary>
    /// MRPValue fills StockValue, MRP and NetTotal, and LastTransactionDate becomes DocumentDate. A
    /// DaysSinceLastMovement of int.MaxValue shows as "Never"; otherwise, for example, 45 shows as
    /// "45d".
    /// </summary>
    private static ReportDisplayRow ToNonMovingDisplayRow(NonMovingStockRow row) =>
        new()
        {
            RowKind = ReportRowKind.Data,
            ProductId = row.ProductId,
            ProductCode = row.ProductCode,
            ProductName = row.ProductName,
            CompanyName = row.CompanyName,
            CompanyDivisionId = row.CompanyDivisionId,
            CompanyDivisionName = row.CompanyDivisionName,
            ClosingQty = row.ClosingQty,
            Qty = row.ClosingQty,
            StockValue = row.MRPValue,
            MRP = row.MRPValue,
            DocumentDate = row.LastTransactionDate,
            NetTotal = row.MRPValue,
            EntryType = row.DaysSinceLastMovement == int.MaxValue
                ? "Never"
                : $"{row.DaysSinceLastMovement}d"
        };
}
