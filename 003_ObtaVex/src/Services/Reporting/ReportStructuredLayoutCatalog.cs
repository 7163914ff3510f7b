/*
 * Builds the default column sets for the stock statement grid and the trade (party/item sales and
 * purchase) grids, and overlays a user's saved column settings onto them. ResolveGridColumns picks
 * a set by report key, then by the sales layout's party-first ordering, the detail mode and
 * whether groups are present. When no sales layout is found, it returns the caller's own columns
 * instead. Each built set goes through Col and then NumberColumns, so DisplayOrder matches list
 * position. MergeSavedLayout clones a resolved set, copies saved widths and visibility onto it by
 * binding path, and reorders it by the saved order.
 */
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Column sets for structured report grids (StockSalesStatement, party/item sales &amp; purchase).
/// </summary>
public static class ReportStructuredLayoutCatalog
{
    /// <summary>
    /// Key comparisons ignore case. A null or unknown key matches nothing and returns false.
    /// </summary>
    public static bool IsStructuredReport(string? reportKey) =>
        string.Equals(reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase) ||
        IsTradeLayoutReport(reportKey);

    /// <summary>
    /// Exactly six keys count as trade layouts. StockSalesStatement is structured but is not one of
    /// them.
    /// </summary>
    public static bool IsTradeLayoutReport(string? reportKey) =>
        string.Equals(reportKey, "CompanyItemPartySales", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, "CompanyPartyItemSales", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, "PartyItemSales", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, "ItemPartySales", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, "PartyItemPurchase", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, "ItemPartyPurchase", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses the same key set as IsStructuredReport, so every structured report, stock or trade,
    /// gets the pharma track display.
    /// </summary>
    public static bool UsesPharmaTrackDisplay(string? reportKey) => IsStructuredReport(reportKey);

    /// <summary>
    /// Delegates to ReportPrintLayoutCatalog. A null result makes ResolveGridColumns fall back to
    /// the run options' own columns.
    /// </summary>
    public static CompanySalesLayout? GetSalesLayout(string? reportKey) =>
        ReportPrintLayoutCatalog.GetSalesLayout(reportKey);

    /// <summary>
    /// Merge persisted user column settings onto the canonical grid for this report shape.
    /// Saved orders with bindings unknown to the current shape are dropped; missing bindings keep their catalog order.
    /// </summary>
    public static List<ReportColumnOption> MergeSavedLayout(
        IReadOnlyList<ReportColumnOption> resolved,
        IReadOnlyList<ReportColumnOption>? saved)
    {
        // Cloning first means the returned columns never share objects with the input list. An
        // empty resolved set returns empty even when saved entries exist.
        var working = resolved.Select(CloneColumn).ToList();
        if (working.Count == 0 || saved is null || saved.Count == 0)
            return working;

        // Saved entries with a blank binding path are ignored. Duplicate paths, compared
        // case-insensitively, keep their first occurrence.
        var savedByPath = saved
            .Where(c => !string.IsNullOrWhiteSpace(c.BindingPath))
            .GroupBy(c => c.BindingPath!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Turns stored DisplayOrder into a dense rank, breaking ties by path. For example, saved
        // orders Qty:5, Item:5 and Amount:2 give the ranks Amount 0, Item 1 and Qty 2.
        var savedOrder = saved
            .Where(c => !string.IsNullOrWhiteSpace(c.BindingPath))
            .GroupBy(c => c.BindingPath!, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .Select((c, index) => (c.BindingPath, index))
            .ToDictionary(x => x.BindingPath!, x => x.index, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < working.Count; i++)
        {
            var col = working[i];
            // A catalog column with no saved match keeps its catalog width, print width and
            // visibility.
            if (!savedByPath.TryGetValue(col.BindingPath, out var stored))
                continue;

            // A positive fixed saved width replaces the width and forces fixed sizing. A saved
            // star column switches to star sizing but keeps the catalog width. A zero or negative
            // fixed width leaves the width untouched.
            if (stored.Width > 0 && !stored.IsStarWidth)
            {
                col.Width = stored.Width;
                col.IsStarWidth = false;
            }
            else if (stored.IsStarWidth)
            {
                col.IsStarWidth = true;
            }

            // Print width is copied only when positive, but visibility is always taken from the
            // saved entry.
            if (stored.PrintWidth > 0)
                col.PrintWidth = stored.PrintWidth;
            col.IsVisible = stored.IsVisible;
        }

        // The sort is stable. Ranked columns come first, and unranked ones get int.MaxValue, so
        // they trail in catalog order. For example, catalog [Item, Pack, Qty] with Qty ranked 0
        // and Item ranked 1 gives Qty, Item, Pack. Saved paths not in the catalog never appear.
        var ordered = working
            .Select((col, catalogIndex) => (col, catalogIndex))
            .OrderBy(x =>
                savedOrder.TryGetValue(x.col.BindingPath, out var order)
                    ? order
                    : int.MaxValue)
            .ThenBy(x => x.catalogIndex)
            .Select(x => x.col)
            .ToList();

        // Renumbers after sorting so DisplayOrder runs 0..n-1 with no gaps, whatever values were
        // saved.
        for (var i = 0; i < ordered.Count; i++)
            ordered[i].DisplayOrder = i;

        return ordered;
    }

    /// <summary>
    /// Copies the eight listed properties into a new instance, so MergeSavedLayout can change them
    /// without touching the resolved input.
    /// </summary>
    private static ReportColumnOption CloneColumn(ReportColumnOption source) => new()
    {
        Header = source.Header,
        BindingPath = source.BindingPath,
        StringFormat = source.StringFormat,
        Width = source.Width,
        PrintWidth = source.PrintWidth,
        IsStarWidth = source.IsStarWidth,
        IsVisible = source.IsVisible,
        DisplayOrder = source.DisplayOrder
    };

    /// <summary>Resolve site-matched grid columns from report key + run options (generic when no match).</summary>
    public static IReadOnlyList<ReportColumnOption> ResolveGridColumns(
        string reportKey,
        ReportRunOptions runOptions)
    {
        // The stock statement is handled before any layout lookup. Missing options become a
        // default instance, and NormalizeLegacyFields runs before BatchWise and the other flags
        // are read.
        if (string.Equals(reportKey, "StockSalesStatement", StringComparison.OrdinalIgnoreCase))
        {
            var stmt = runOptions.StockSalesStatement ?? new StockSalesStatementOptions();
            stmt.NormalizeLegacyFields();
            return stmt.BatchWise ? StockBatchColumns(stmt) : StockItemColumns(stmt);
        }

        // The run options' Columns are returned as given, without cloning or renumbering.
        var layout = GetSalesLayout(reportKey);
        if (layout is not { } lay)
            return runOptions.Columns;

        // Groups count only when the hierarchy is non-null and has at least one level.
        var hasGroups = runOptions.GroupHierarchy != null && runOptions.GroupHierarchy.Count > 0;
        var partyFirst = CompanySalesLayoutHelper.IsPartyFirst(lay);

        // In detail mode, the ungrouped case uses a flat set that carries both party and item
        // columns. The grouped case uses a shorter set.
        if (runOptions.DetailMode == ReportDetailMode.Detail)
        {
            if (!hasGroups)
                return partyFirst ? FlatDetailPartyItemColumns() : FlatDetailItemPartyColumns();

            return partyFirst ? SalesDetailPartyItemColumns() : SalesDetailItemPartyColumns();
        }

        // Summary mode returns the same set whether or not groups are present. Only the
        // party-first flag changes the result.
        if (!hasGroups)
        {
            return partyFirst ? SalesSummaryPartyItemColumns() : SalesSummaryItemPartyColumns();
        }

        return partyFirst ? SalesSummaryPartyItemColumns() : SalesSummaryItemPartyColumns();
    }

    /// <summary>
    /// Item-wise stock rows: one star-width Item column, followed by the movement columns at the
    /// wider 72 width.
    /// </summary>
    private static List<ReportColumnOption> StockItemColumns(StockSalesStatementOptions stmt)
    {
        var cols = new List<ReportColumnOption>
        {
            Col("Item", "ProductName", 200, star: true)
        };
        AppendStockMovementColumns(cols, stmt, compact: false);
        return NumberColumns(cols);
    }

    /// <summary>
    /// Batch-wise rows start with Item, Batch and Expiry. Optional rate columns follow in the fixed
    /// order MRP, PTS, PTR, EPR, NPR, each added only when its flag is set. The movement columns
    /// then use the compact widths.
    /// </summary>
    private static List<ReportColumnOption> StockBatchColumns(StockSalesStatementOptions stmt)
    {
        var cols = new List<ReportColumnOption>
        {
            Col("Item", "ProductName", 180, star: true),
            Col("Batch", "BatchNo", 80),
            Col("Expiry", "ExpiryDate", 72, "MM/yyyy")
        };

        if (stmt.ShowBatchMrp)
            cols.Add(Col("MRP", "BatchMrp", 60, "N2"));
        if (stmt.ShowBatchPts)
            cols.Add(Col("PTS", "BatchPts", 60, "N2"));
        if (stmt.ShowBatchPtr)
            cols.Add(Col("PTR", "BatchPtr", 60, "N2"));
        if (stmt.ShowBatchEpr)
            cols.Add(Col("EPR", "BatchEpr", 60, "N2"));
        if (stmt.ShowBatchNpr)
            cols.Add(Col("NPR", "BatchNpr", 60, "N2"));

        AppendStockMovementColumns(cols, stmt, compact: true);
        return NumberColumns(cols);
    }

    private static void AppendStockMovementColumns(
        List<ReportColumnOption> cols,
        StockSalesStatementOptions stmt,
        bool compact)
    {
        // A free quantity gets its own column only when that config key's QtyMode is
        // QtyAndFreeSeparate. Otherwise no free column is added for it.
        bool SeparateFree(string key) =>
            stmt.GetColumnConfig(key).QtyMode == StockQtyDisplayMode.QtyAndFreeSeparate;

        // Compact (batch-wise) layouts use 68 for quantity columns against 72 for item-wise
        // layouts, leaving room for the extra batch columns.
        var w = compact ? 68d : 72d;
        // The split modes replace the single received or despatched column with separate
        // purchase/return or sales/return columns, each bound to its own path.
        var splitPurchase = stmt.ReceiptMode == StockReceiptDisplayMode.PurchaseAndReturnSeparate;
        var splitSales = stmt.DespatchMode == StockDespatchDisplayMode.SalesAndReturnSeparate;

        if (stmt.ShowOpening)
        {
            cols.Add(Col("Op Qty", "OpeningQty", w, "N2"));
            if (SeparateFree("Opening"))
                cols.Add(Col("Op Free", "OpeningFreeQty", w, "N2"));
        }

        if (stmt.ShowReceived)
        {
            if (splitPurchase)
            {
                cols.Add(Col("Pur Qty", "PurchaseQty", w, "N2"));
                if (SeparateFree("Purchase"))
                    cols.Add(Col("Pur Free", "PurchaseFreeQty", w, "N2"));
                cols.Add(Col("Pur Ret", "PurchaseReturnQty", w, "N2"));
                if (SeparateFree("PurchaseReturn"))
                    cols.Add(Col("PR Free", "PurchaseReturnFreeQty", w, "N2"));
            }
            else
            {
                cols.Add(Col("Pur Qty", "ReceivedQty", w, "N2"));
                // The combined received column shows a free column if either the Received or the
                // Purchase config asks for one.
                if (SeparateFree("Received") || SeparateFree("Purchase"))
                    cols.Add(Col("Pur Free", "ReceivedFreeQty", w, "N2"));
            }
        }

        if (stmt.ShowDespatch)
        {
            if (splitSales)
            {
                cols.Add(Col("Sale Qty", "SalesQty", w, "N2"));
                if (SeparateFree("Sales"))
                    cols.Add(Col("Sale Free", "SalesFreeQty", w, "N2"));
                cols.Add(Col("Sale Ret", "SalesReturnQty", w, "N2"));
                if (SeparateFree("SalesReturn"))
                    cols.Add(Col("SR Free", "SalesReturnFreeQty", w, "N2"));
            }
            else
            {
                cols.Add(Col("Sale Qty", "DespatchQty", w, "N2"));
                // The combined despatch column likewise shows a free column if either the Despatch
                // or the Sales config asks for one.
                if (SeparateFree("Despatch") || SeparateFree("Sales"))
                    cols.Add(Col("Sale Free", "DespatchFreeQty", w, "N2"));
            }
        }

        if (stmt.ShowAdjusted)
        {
            cols.Add(Col("Adj Qty", "AdjustedQty", w, "N2"));
            if (SeparateFree("Adjusted"))
                cols.Add(Col("Adj Free", "AdjustedFreeQty", w, "N2"));
        }

        if (stmt.ShowClosing)
        {
            cols.Add(Col("Closing", "ClosingQty", w, "N2"));
            if (SeparateFree("Closing"))
                cols.Add(Col("Cl Free", "ClosingFreeQty", w, "N2"));
        }

        // Rate and Closing Value are added only with the closing quantity. ShowClosingValue alone
        // adds nothing.
        if (stmt.ShowClosingValue && stmt.ShowClosing)
        {
            cols.Add(Col("Rate", "DisplayRate", compact ? 64 : 68, "N2"));
            cols.Add(Col("Closing Value", "ClosingAmount", compact ? 88 : 96, "N0"));
        }

        // When enabled, the Order column is always the last movement column.
        if (stmt.ShowOrderColumn)
            cols.Add(Col("Order", "OrderQty", w, "N2"));
    }

    /// <summary>
    /// Item-first summary: Item takes the star width, with party and city after the item and pack.
    /// </summary>
    private static List<ReportColumnOption> SalesSummaryItemPartyColumns() => Cols(
        Col("Item", "ProductName", 160, star: true),
        Col("Pack", "Pack", 64),
        Col("Party name", "PartyName", 150),
        Col("City", "City", 90),
        Col("Qty", "Qty", 72, "N2"),
        Col("Free", "FreeQty", 72, "N2"),
        Col("Amount", "NetTotal", 88, "N0"),
        Col("Free Amt", "FreeAmount", 88, "N0"));

    /// <summary>
    /// Party-first summary: Party name takes the star width and leads the row.
    /// </summary>
    private static List<ReportColumnOption> SalesSummaryPartyItemColumns() => Cols(
        Col("Party name", "PartyName", 150, star: true),
        Col("City", "City", 90),
        Col("Item", "ProductName", 160),
        Col("Pack", "Pack", 64),
        Col("Qty", "Qty", 72, "N2"),
        Col("Free", "FreeQty", 72, "N2"),
        Col("Amount", "NetTotal", 88, "N0"),
        Col("Free Amt", "FreeAmount", 88, "N0"));

    /// <summary>
    /// Grouped party-first detail begins with the item columns and has no Party or City column.
    /// </summary>
    private static List<ReportColumnOption> SalesDetailPartyItemColumns() => Cols(
        Col("Item", "ProductName", 150, star: true),
        Col("Pack", "Pack", 64),
        Col("Inv no", "DocumentNo", 90),
        Col("Inv date", "DocumentDate", 84, "dd/MM/yyyy"),
        Col("Batch", "BatchNo", 72),
        Col("Expiry", "ExpiryDate", 68, "MM/yyyy"),
        Col("MRP", "MRP", 64, "N2"),
        Col("Rate", "Rate", 64, "N2"),
        Col("Qty", "Qty", 60, "N2"),
        Col("Free", "FreeQty", 60, "N2"),
        Col("Amount", "NetTotal", 76, "N0"),
        Col("Free Amt", "FreeAmount", 76, "N0"));

    /// <summary>
    /// Grouped item-first detail has Party and City but no Item or Pack column.
    /// </summary>
    private static List<ReportColumnOption> SalesDetailItemPartyColumns() => Cols(
        Col("Party", "PartyName", 130, star: true),
        Col("City", "City", 72),
        Col("Inv no", "DocumentNo", 90),
        Col("Inv date", "DocumentDate", 84, "dd/MM/yyyy"),
        Col("Batch", "BatchNo", 72),
        Col("Expiry", "ExpiryDate", 68, "MM/yyyy"),
        Col("MRP", "MRP", 64, "N2"),
        Col("Rate", "Rate", 64, "N2"),
        Col("Qty", "Qty", 60, "N2"),
        Col("Free", "FreeQty", 60, "N2"),
        Col("Amount", "NetTotal", 76, "N0"),
        Col("Free Amt", "FreeAmount", 76, "N0"));

    /// <summary>
    /// The ungrouped party-first detail set carries both the party and item columns, with Party
    /// taking the star width.
    /// </summary>
    private static List<ReportColumnOption> FlatDetailPartyItemColumns() => Cols(
        Col("Party", "PartyName", 140, star: true),
        Col("City", "City", 72),
        Col("Item", "ProductName", 140),
        Col("Pack", "Pack", 64),
        Col("Inv no", "DocumentNo", 90),
        Col("Inv date", "DocumentDate", 84, "dd/MM/yyyy"),
        Col("Batch", "BatchNo", 72),
        Col("Expiry", "ExpiryDate", 68, "MM/yyyy"),
        Col("MRP", "MRP", 64, "N2"),
        Col("Rate", "Rate", 64, "N2"),
        Col("Qty", "Qty", 60, "N2"),
        Col("Free", "FreeQty", 60, "N2"),
        Col("Amount", "NetTotal", 76, "N0"),
        Col("Free Amt", "FreeAmount", 76, "N0"));

    /// <summary>
    /// The ungrouped item-first detail set mirrors the party-first one, with Item leading and
    /// taking the star width.
    /// </summary>
    private static List<ReportColumnOption> FlatDetailItemPartyColumns() => Cols(
        Col("Item", "ProductName", 140, star: true),
        Col("Pack", "Pack", 64),
        Col("Party", "PartyName", 140),
        Col("City", "City", 72),
        Col("Inv no", "DocumentNo", 90),
        Col("Inv date", "DocumentDate", 84, "dd/MM/yyyy"),
        Col("Batch", "BatchNo", 72),
        Col("Expiry", "ExpiryDate", 68, "MM/yyyy"),
        Col("MRP", "MRP", 64, "N2"),
        Col("Rate", "Rate", 64, "N2"),
        Col("Qty", "Qty", 60, "N2"),
        Col("Free", "FreeQty", 60, "N2"),
        Col("Amount", "NetTotal", 76, "N0"),
        Col("Free Amt", "FreeAmount", 76, "N0"));

    /// <summary>
    /// Copies the arguments into a new list and numbers it, giving each call its own mutable
    /// columns.
    /// </summary>
    private static List<ReportColumnOption> Cols(params ReportColumnOption[] columns) =>
        NumberColumns(new List<ReportColumnOption>(columns));

    /// <summary>
    /// Numbers the columns in place and returns the same list.
    /// </summary>
    private static List<ReportColumnOption> NumberColumns(List<ReportColumnOption> columns)
    {
        for (var i = 0; i < columns.Count; i++)
            columns[i].DisplayOrder = i;
        return columns;
    }

    /// <summary>
    /// Every catalog column starts visible, and PrintWidth is left at its default, so only saved
    /// settings supply it.
    /// </summary>
    private static ReportColumnOption Col(
        string header,
        string path,
        double width,
        string? format = null,
        bool star = false)
    {
        return new ReportColumnOption
        {
            Header = header,
            BindingPath = path,
            Width = width,
            StringFormat = format,
            IsStarWidth = star,
            IsVisible = true
        };
    }
}
