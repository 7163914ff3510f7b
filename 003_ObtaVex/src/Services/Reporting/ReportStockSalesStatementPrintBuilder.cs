/*
 * Builds a printable FlowDocument for a stock statement from report display rows, where each item
 * appears as a Qty line and a matching Amt line. BuildDocument writes a centred header and then
 * calls RenderLegacy. RenderLegacy groups the Qty rows into blocks with BuildDivisionBlocks and
 * prints one table per block, followed by a separate total table when the block has a subtotal.
 * The StockSalesStatement options choose between a batch-wise layout, which has batch, optional
 * expiry and near-expiry highlighting, and an item-aggregated layout. Subtotal and grand-total Amt
 * rows supply the amount line under a total.
 */
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using CoreModels = ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Stock statement print — header, period, reconciliation tables, and legend.
/// </summary>
public static class ReportStockSalesStatementPrintBuilder
{
    /// <summary>
    /// Static brushes shared by every document built here. NearExpiryBrush fills the rows that the
    /// legend calls amber.
    /// </summary>
    private static readonly Brush NearExpiryBrush = new SolidColorBrush(Color.FromRgb(255, 243, 205));
    /// <summary>
    /// Background for quantity-total and amount-total rows.
    /// </summary>
    private static readonly Brush TotalBrush = new SolidColorBrush(Color.FromRgb(209, 250, 229));
    private static readonly Brush CompanyBrush = new SolidColorBrush(Color.FromRgb(4, 120, 87));

    public static FlowDocument BuildDocument(
        string title,
        IList rows,
        CoreModels.FirmPrintDetails? firm,
        CoreModels.ReportRunOptions? runOptions,
        bool preferLandscape = true)
    {
        var document = ReportStructuredPrintHelper.CreateDocument(preferLandscape);
        // With no run options, default statement options are used, so BatchWise and the valuation
        // basis take their default values.
        var stmt = runOptions?.StockSalesStatement ?? new CoreModels.StockSalesStatementOptions();
        var displayRows = ReportStructuredPrintHelper.RowsForPrint(rows.Cast<CoreModels.ReportDisplayRow>());
        // Near-expiry checks count from the filter's end date, or from today when there are no run
        // options.
        var reportDate = runOptions?.Filter.ToDate.Date ?? DateTime.Today;

        // The header has to come first because blocks are appended to the document in call order.
        AppendHeader(document, title, stmt, runOptions);
        RenderLegacy(document, displayRows, stmt, reportDate);
        return document;
    }

    private static void RenderLegacy(
        FlowDocument document,
        List<CoreModels.ReportDisplayRow> displayRows,
        CoreModels.StockSalesStatementOptions stmt,
        DateTime reportDate)
    {
        // The key is product, batch (null treated as empty) and division. ToDictionary throws
        // ArgumentException if two Amt rows share a key.
        var amtLookup = displayRows
            .Where(r => r.StatementLineType == "Amt")
            .ToDictionary(r => (r.ProductId, r.BatchNo ?? string.Empty, r.CompanyDivisionId), r => r);

        var blocks = BuildDivisionBlocks(displayRows);
        foreach (var block in blocks)
        {
            // Only Qty data rows reach block.Rows, so this is the block's list of items to print.
            var dataRows = block.Rows.Where(r => r.RowKind == CoreModels.ReportRowKind.Data).ToList();
            // A block with neither a heading nor data rows produces no output.
            if (dataRows.Count == 0 && block.Heading is null)
            {
                continue;
            }

            if (block.Heading is not null)
            {
                // The label prefers GroupLabel, then the division name, then the company name. The
                // count is the number of the block's Qty data rows, e.g. "Label · 12 items".
                var label = block.Heading.GroupLabel ?? block.Heading.CompanyDivisionName ?? block.Heading.CompanyName ?? string.Empty;
                ReportStructuredPrintHelper.AppendParagraph(document, $"{label} · {dataRows.Count} items", 10, FontWeights.Bold, margin: new Thickness(0, 8, 0, 4));
            }

            // Each block gets its own table, built with the same column set.
            var table = stmt.BatchWise ? BuildBatchTable() : BuildItemTable();
            foreach (var row in dataRows)
            {
                // When no Amt row matches the key, amt is left null.
                amtLookup.TryGetValue((row.ProductId, row.BatchNo ?? string.Empty, row.CompanyDivisionId), out var amt);
                // Near expiry is checked only in batch-wise mode, using a 60-day window that the
                // closing legend repeats.
                var near = stmt.BatchWise && ReportStructuredPrintHelper.IsNearExpiry(row.ExpiryDate, reportDate, 60);
                AddDataRow(table, row, amt, stmt, near);
            }

            document.Blocks.Add(table);

            // The total goes in a table of its own after the block's table. It is labelled Grand
            // total or Manufacturer total depending on the kind of the stored row.
            if (block.SubTotalQty is not null)
            {
                var totalTable = stmt.BatchWise ? BuildBatchTable() : BuildItemTable();
                var label = block.SubTotalQty.RowKind == CoreModels.ReportRowKind.GrandTotal ? "Grand total" : "Manufacturer total";
                AddTotalRow(totalTable, block.SubTotalQty, block.SubTotalAmt, stmt, label);
                document.Blocks.Add(totalTable);
            }
        }

        // Used only when no block holds a GrandTotal Qty row. The first such row in displayRows,
        // with the first GrandTotal Amt row if there is one, is printed under its own heading.
        if (!blocks.Any(b => b.SubTotalQty?.RowKind == CoreModels.ReportRowKind.GrandTotal))
        {
            var grand = displayRows.FirstOrDefault(r => r.RowKind == CoreModels.ReportRowKind.GrandTotal && r.StatementLineType == "Qty");
            if (grand is not null)
            {
                ReportStructuredPrintHelper.AppendParagraph(document, "Report grand total", 10, FontWeights.Bold, margin: new Thickness(0, 10, 0, 4));
                var table = stmt.BatchWise ? BuildBatchTable() : BuildItemTable();
                var amtRow = displayRows.FirstOrDefault(r => r.RowKind == CoreModels.ReportRowKind.GrandTotal && r.StatementLineType == "Amt");
                AddTotalRow(table, grand, amtRow, stmt, "Grand total");
                document.Blocks.Add(table);
            }
        }

        // The legend appears only in batch-wise mode, the only mode that highlights rows.
        if (stmt.BatchWise)
        {
            ReportStructuredPrintHelper.AppendParagraph(document, "Amber rows = Near expiry (batch expires within 60 days / 2 months from report date)", 7.5, foreground: Brushes.DimGray);
        }
    }

    private static void AppendHeader(FlowDocument document, string title, CoreModels.StockSalesStatementOptions stmt, CoreModels.ReportRunOptions? runOptions)
    {
        // ClosingValueBasis is printed as its enum name in upper case.
        var valuation = stmt.ClosingValueBasis.ToString().ToUpperInvariant();
        var slice = stmt.BatchWise ? "Batchwise" : "Item aggregated";
        var scheme = "Scheme split";
        ReportStructuredPrintHelper.AppendParagraph(document, title, 12, FontWeights.Bold, null, TextAlignment.Center);
        var period = ReportStructuredPrintHelper.FormatPeriod(runOptions);
        // The period line is left out when the helper returns blank text.
        if (!string.IsNullOrWhiteSpace(period))
        {
            ReportStructuredPrintHelper.AppendParagraph(document, $"Period: {period}", 9, null, null, TextAlignment.Center);
        }

        ReportStructuredPrintHelper.AppendParagraph(document, $"Valuation: {valuation} · {slice} · {scheme}", 8.5, foreground: Brushes.DimGray, alignment: TextAlignment.Center, margin: new Thickness(0, 0, 0, 8));
    }

    private static Table BuildItemTable()
    {
        // Eight columns, with the largest width value for Item. The non-batch branches of
        // AddDataRow and AddTotalRow build eight cells in this order.
        return ReportStructuredPrintHelper.CreateTable(
            new[] { "Item", "Op Qty", "Pur Qty", "Pur Sch", "Sale Qty", "Sale Sch", "Dbnt Qty", "Closing" },
            new[] { 3.4f, 0.8f, 0.8f, 0.8f, 0.8f, 0.8f, 0.8f, 0.9f });
    }

    private static Table BuildBatchTable()
    {
        // The nine batch columns go through ApplyToPrintColumns. The row builders drop only the
        // Expiry cell when InventoryLabelSettings.ShowExpiry is false, so the two must agree on
        // the column count.
        var (headers, widths) = InventoryLabelSettings.ApplyToPrintColumns(
            new[] { "Item", "Batch", "Expiry", "Op Qty", "Pur Qty", "Pur Sch", "Sale Qty", "Sale Sch", "Closing" },
            new double[] { 2.6, 1.0, 0.7, 0.7, 0.7, 0.7, 0.7, 0.7, 0.9 });
        // CreateTable takes float widths, hence the cast from the double array.
        return ReportStructuredPrintHelper.CreateTable(headers, widths.Select(w => (float)w).ToArray());
    }

    private static void AddDataRow(Table table, CoreModels.ReportDisplayRow qty, CoreModels.ReportDisplayRow? amt, CoreModels.StockSalesStatementOptions stmt, bool nearExpiry)
    {
        // The NEAR suffix marks the row in its text as well as by the amber background.
        var item = FormatItem(qty);
        if (nearExpiry)
        {
            item += " · NEAR";
        }

        // Cell order must match the header order of the table in use. Pur Sch and Sale Sch take
        // the free quantities, and in item mode the Dbnt Qty column takes PurchaseReturnQty.
        string[] cells = stmt.BatchWise
            ? InventoryLabelSettings.ShowExpiry
                ? new[]
                {
                    item,
                    qty.BatchNo ?? string.Empty,
                    ReportStructuredPrintHelper.Expiry(qty.ExpiryDate),
                    ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.ClosingQty)
                }
                : new[]
                {
                    item,
                    qty.BatchNo ?? string.Empty,
                    ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.ClosingQty)
                }
            : new[]
            {
                item,
                ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseReturnQty),
                ReportStructuredPrintHelper.Qty(qty.ClosingQty)
            };

        // Figures are right-aligned, and only near-expiry rows get a background.
        ReportStructuredPrintHelper.AddRow(table, cells, false, nearExpiry ? NearExpiryBrush : null, align: TextAlignment.Right);
    }

    private static void AddTotalRow(Table table, CoreModels.ReportDisplayRow qty, CoreModels.ReportDisplayRow? amt, CoreModels.StockSalesStatementOptions stmt, string label)
    {
        // Quantity total line: the label goes in the first column, with blanks for batch and
        // expiry so the figures stay under their headers.
        string[] qCells = stmt.BatchWise
            ? InventoryLabelSettings.ShowExpiry
                ? new[]
                {
                    label,
                    string.Empty,
                    string.Empty,
                    ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.ClosingQty)
                }
                : new[]
                {
                    label,
                    string.Empty,
                    ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                    ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                    ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                    ReportStructuredPrintHelper.Qty(qty.ClosingQty)
                }
            : new[]
            {
                label,
                ReportStructuredPrintHelper.Qty(qty.OpeningQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseFreeQty),
                ReportStructuredPrintHelper.Qty(qty.DespatchQty),
                ReportStructuredPrintHelper.Qty(qty.DespatchFreeQty),
                ReportStructuredPrintHelper.Qty(qty.PurchaseReturnQty),
                ReportStructuredPrintHelper.Qty(qty.ClosingQty)
            };

        ReportStructuredPrintHelper.AddRow(table, qCells, true, TotalBrush, align: TextAlignment.Right);
        // The amount line is added only when a matching Amt total row was found.
        if (amt is not null)
        {
            // The amount cells keep the quantity line's column positions and are labelled Amount
            // total.
            string[] aCells = stmt.BatchWise
                ? new[]
                {
                    "Amount total",
                    string.Empty,
                    string.Empty,
                    ReportStructuredPrintHelper.Amt(amt.OpeningAmount),
                    ReportStructuredPrintHelper.Amt(amt.PurchaseQty),
                    ReportStructuredPrintHelper.Amt(amt.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Amt(amt.DespatchAmount),
                    ReportStructuredPrintHelper.Amt(amt.DespatchFreeQty),
                    ReportStructuredPrintHelper.Amt(amt.ClosingAmount)
                }
                : new[]
                {
                    "Amount total",
                    ReportStructuredPrintHelper.Amt(amt.OpeningAmount),
                    ReportStructuredPrintHelper.Amt(amt.PurchaseQty),
                    ReportStructuredPrintHelper.Amt(amt.PurchaseFreeQty),
                    ReportStructuredPrintHelper.Amt(amt.DespatchAmount),
                    ReportStructuredPrintHelper.Amt(amt.DespatchFreeQty),
                    ReportStructuredPrintHelper.Amt(amt.PurchaseReturnQty),
                    ReportStructuredPrintHelper.Amt(amt.ClosingAmount)
                };
            ReportStructuredPrintHelper.AddRow(table, aCells, true, TotalBrush, align: TextAlignment.Right);
        }
    }

    private static string FormatItem(CoreModels.ReportDisplayRow row)
    {
        // Pack is appended in brackets when present, so product X with pack 10s prints as "X
        // (10s)". A null name with a pack leaves just the bracketed pack after a space.
        return string.IsNullOrWhiteSpace(row.Pack)
            ? row.ProductName ?? string.Empty
            : $"{row.ProductName} ({row.Pack})";
    }

    private static CoreModels.ReportDisplayRow? FindAmountRow(CoreModels.ReportDisplayRow qtyRow, Dictionary<(int, string, int), CoreModels.ReportDisplayRow> amtLookup)
    {
        // Uses the same key shape as amtLookup and returns null when the key is absent.
        amtLookup.TryGetValue((qtyRow.ProductId, qtyRow.BatchNo ?? string.Empty, qtyRow.CompanyDivisionId), out var amt);
        return amt;
    }

    /// <summary>
    /// Walks the rows once, in order. Heading rows open a new block. Qty data rows join the open
    /// block, or a new headless block when none is open. Amt data rows are skipped here.
    /// </summary>
    private static List<DivisionBlock> BuildDivisionBlocks(List<CoreModels.ReportDisplayRow> rows)
    {
        var blocks = new List<DivisionBlock>();
        DivisionBlock? current = null;

        foreach (var row in rows)
        {
            switch (row.RowKind)
            {
                case CoreModels.ReportRowKind.GroupHeading:
                case CoreModels.ReportRowKind.DivisionHeading:
                    current = new DivisionBlock { Heading = row };
                    blocks.Add(current);
                    break;

                case CoreModels.ReportRowKind.Data:
                    if (row.StatementLineType == "Qty")
                    {
                        // Contains compares references, so a block already added when its heading
                        // was read is not added twice.
                        current ??= new DivisionBlock();
                        if (!blocks.Contains(current))
                        {
                            blocks.Add(current);
                        }

                        current.Rows.Add(row);
                    }

                    break;

                case CoreModels.ReportRowKind.SubTotal:
                    if (row.StatementLineType == "Qty")
                    {
                        current ??= new DivisionBlock();
                        if (!blocks.Contains(current))
                        {
                            blocks.Add(current);
                        }

                        // Clearing current makes the next Qty data row start a new headless block.
                        // For example, heading A, two Qty rows, a SubTotal Qty, a SubTotal Amt and
                        // then one Qty row give block A, holding two rows and both totals,
                        // followed by a headless block with one row.
                        current.SubTotalQty = row;
                        current = null;
                    }
                    else if (row.StatementLineType == "Amt" && blocks.Count > 0)
                    {
                        // An Amt subtotal attaches only to the last block, and only once that
                        // block has its Qty subtotal and no Amt yet; otherwise the row is dropped.
                        if (blocks[^1].SubTotalQty is not null && blocks[^1].SubTotalAmt is null)
                        {
                            blocks[^1].SubTotalAmt = row;
                        }
                    }

                    break;

                case CoreModels.ReportRowKind.GrandTotal:
                    if (row.StatementLineType == "Qty")
                    {
                        // A GrandTotal Qty row gets its own block with no heading or rows, and
                        // current is left as it was.
                        blocks.Add(new DivisionBlock { SubTotalQty = row });
                    }
                    else if (row.StatementLineType == "Amt" && blocks.Count > 0)
                    {
                        // The GrandTotal Amt row attaches only when the last block holds a
                        // grand-total Qty row.
                        if (blocks[^1].SubTotalQty?.RowKind == CoreModels.ReportRowKind.GrandTotal)
                        {
                            blocks[^1].SubTotalAmt = row;
                        }
                    }

                    break;
            }
        }

        // If the walk built no blocks, any Qty data rows are collected into one headless block.
        if (blocks.Count == 0)
        {
            var dataRows = rows.Where(r => r.RowKind == CoreModels.ReportRowKind.Data && r.StatementLineType == "Qty").ToList();
            if (dataRows.Count > 0)
            {
                blocks.Add(new DivisionBlock { Rows = dataRows });
            }
        }

        return blocks;
    }

    /// <summary>
    /// One printed group: an optional heading row, its Qty data rows, and optional quantity and
    /// amount totals. Heading and Rows are fixed when the block is created; the totals are filled
    /// in later as the walk reaches them.
    /// </summary>
    private sealed class DivisionBlock
    {
        public CoreModels.ReportDisplayRow? Heading { get; init; }
        public List<CoreModels.ReportDisplayRow> Rows { get; init; } = new();
        public CoreModels.ReportDisplayRow? SubTotalQty { get; set; }
        public CoreModels.ReportDisplayRow? SubTotalAmt { get; set; }
    }
}
