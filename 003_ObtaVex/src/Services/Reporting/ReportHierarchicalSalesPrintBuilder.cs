/*
 * Builds a printable WPF FlowDocument for a company sales report. After a header, it takes one of
 * two paths. If the incoming rows already contain group headings, it walks them in order: headings
 * become coloured banners, and data and subtotal rows go into tables. Otherwise it groups the
 * plain data rows by company itself and computes party, item and company totals. The layout
 * chooses whether item or party columns lead, the detail mode chooses between per-invoice tables
 * and summary tables, and the shared brushes colour every banner and total row.
 */
using System.Collections;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public static class ReportHierarchicalSalesPrintBuilder
{
    /// <summary>
    /// Background for every total row added by AddTotalRow.
    /// </summary>
    private static readonly Brush TotalBrush = new SolidColorBrush(Color.FromRgb(209, 250, 229));
    /// <summary>
    /// Background for company-level banners, drawn with white text.
    /// </summary>
    private static readonly Brush CompanyBrush = new SolidColorBrush(Color.FromRgb(4, 120, 87));
    /// <summary>
    /// Background for item or party banners in detail mode, drawn with black text at 9pt.
    /// </summary>
    private static readonly Brush ItemBrush = new SolidColorBrush(Color.FromRgb(236, 253, 245));

    /// <summary>
    /// rows is a non-generic IList, so each element is cast to ReportDisplayRow as it is
    /// enumerated, and any other element type makes the cast throw. When runOptions is null, the
    /// report prints in summary mode and the header uses the fallback basis.
    /// </summary>
    public static FlowDocument BuildDocument(
        string title,
        IList rows,
        CompanySalesLayout layout,
        ReportRunOptions runOptions,
        bool preferLandscape = true)
    {
        var doc = ReportStructuredPrintHelper.CreateDocument(preferLandscape);
        var detailMode = runOptions?.DetailMode ?? ReportDetailMode.Summary;
        // This one filtered list drives both the structure check below and the rendering, so both
        // see the same rows.
        var dataRows = ReportStructuredPrintHelper.RowsForPrint(rows.Cast<ReportDisplayRow>());
        // A single GroupHeading row is enough to treat the input as pre-structured, with headings
        // and subtotals supplied by the caller. In that case no totals are computed here.
        var structured = dataRows.Any(r => r.RowKind == ReportRowKind.GroupHeading);

        // The header is written before either path, so it is always the first block in the
        // document.
        AppendHeader(doc, title, layout, detailMode, runOptions);

        if (structured)
        {
            RenderStructuredRows(doc, dataRows, layout, detailMode);
            return doc;
        }

        // The legacy path keeps only Data rows and drops any supplied subtotal or heading rows,
        // because it recomputes all totals itself.
        var legacyRows = dataRows.Where(r => r.RowKind == ReportRowKind.Data).ToList();
        // The legacy path and the header test IsItemFirst, while the structured path tests
        // IsPartyFirst.
        if (CompanySalesLayoutHelper.IsItemFirst(layout))
            RenderLegacyItemParty(doc, legacyRows, detailMode);
        else
            RenderLegacyPartyItem(doc, legacyRows, detailMode);

        return doc;
    }

    /// <summary>
    /// Works in a single pass. Rows collect in one open table until a heading or a "Company total"
    /// subtotal closes it, then the next data or subtotal row opens a fresh table.
    /// </summary>
    private static void RenderStructuredRows(
        FlowDocument document,
        List<ReportDisplayRow> rows,
        CompanySalesLayout layout,
        ReportDetailMode detailMode)
    {
        // The table being filled. Null means the next Data or SubTotal row must create a new table
        // with column headers for the current mode and layout.
        Table? current = null;

        // Passes current by reference so the helper can add the open table to the document when it
        // has rows. The heading cases still set current to null themselves afterwards.
        void FlushTable()
        {
            ReportStructuredPrintHelper.AddTableIfHasRows(document, ref current);
        }

        // Computed once, so every table and row in this pass uses the same column order.
        var partyFirst = CompanySalesLayoutHelper.IsPartyFirst(layout);

        foreach (var row in rows)
        {
            switch (row.RowKind)
            {
                case ReportRowKind.GroupHeading:
                    FlushTable();
                    // The banner text falls back from GroupLabel to CompanyName to an empty
                    // string.
                    AppendBanner(document, row.GroupLabel ?? row.CompanyName ?? string.Empty,
                        CompanyBrush, Brushes.White, 10);
                    current = null;
                    break;
                case ReportRowKind.DivisionHeading:
                    // Division headings always close the open table. In summary mode no banner is
                    // drawn and current is not reset here.
                    FlushTable();
                    if (detailMode == ReportDetailMode.Detail)
                    {
                        AppendBanner(document, row.GroupLabel ?? row.ProductName ?? string.Empty,
                            ItemBrush, Brushes.Black, 9);
                        current = null;
                    }
                    break;
                case ReportRowKind.Data:
                    // The table is created lazily, so a heading followed by no data rows leaves no
                    // empty table behind.
                    if (current == null)
                    {
                        current = detailMode == ReportDetailMode.Detail
                            ? (partyFirst ? CreateDetailTablePartyFirst() : CreateDetailTable())
                            : (partyFirst ? CreateSummaryTablePartyFirst() : CreateSummaryTable());
                    }
                    if (detailMode == ReportDetailMode.Detail)
                    {
                        if (partyFirst)
                            AddDetailRowPartyFirst(current, row);
                        else
                            AddDetailRow(current, row);
                    }
                    else
                    {
                        if (partyFirst)
                            AddSummaryRowPartyFirst(current, row);
                        else
                            AddSummaryRow(current, row);
                    }
                    break;
                case ReportRowKind.SubTotal:
                    // A subtotal with no data rows before it still gets a table, so the total is
                    // printed.
                    if (current == null)
                    {
                        current = detailMode == ReportDetailMode.Detail
                            ? (partyFirst ? CreateDetailTablePartyFirst() : CreateDetailTable())
                            : (partyFirst ? CreateSummaryTablePartyFirst() : CreateSummaryTable());
                    }
                    AddTotalRow(current, row, detailMode, partyFirst);
                    // Only a subtotal labelled "Company total", in any letter case, closes the
                    // table. Other subtotals, such as item or party totals, stay in the same table
                    // as the data rows that follow them.
                    if (string.Equals(row.GroupLabel, "Company total", StringComparison.OrdinalIgnoreCase))
                        FlushTable();
                    break;
            }
        }

        // Closes the last open table, which would otherwise never be added to the document.
        FlushTable();
    }

    /// <summary>
    /// Adds one banner paragraph to the end of the document. The default size of 10 matches the
    /// company banners.
    /// </summary>
    private static void AppendBanner(
        FlowDocument document,
        string text,
        Brush background,
        Brush foreground,
        double fontSize = 10)
    {
        document.Blocks.Add(ReportStructuredPrintHelper.CreateBannerParagraph(
            text, background, foreground, fontSize));
    }

    private static void RenderLegacyItemParty(
        FlowDocument document,
        List<ReportDisplayRow> dataRows,
        ReportDetailMode detailMode)
    {
        // Rows without a company name form one group keyed by an empty string. With default string
        // ordering, that empty key sorts before every named company.
        foreach (var company in dataRows
                     .GroupBy(r => r.CompanyName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            AppendBanner(document, company.Key, CompanyBrush, Brushes.White);
            if (detailMode == ReportDetailMode.Detail)
                RenderDetailItemParty(document, company.ToList());
            else
                RenderSummaryItemParty(document, company.ToList());
        }
    }

    private static void RenderLegacyPartyItem(
        FlowDocument document,
        List<ReportDisplayRow> dataRows,
        ReportDetailMode detailMode)
    {
        // Uses the same company grouping and ordering as RenderLegacyItemParty. Only the
        // per-company renderers differ.
        foreach (var company in dataRows
                     .GroupBy(r => r.CompanyName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            AppendBanner(document, company.Key, CompanyBrush, Brushes.White);
            if (detailMode == ReportDetailMode.Detail)
                RenderDetailPartyItem(document, company.ToList());
            else
                RenderSummaryPartyItem(document, company.ToList());
        }
    }

    private static void AppendHeader(
        FlowDocument document,
        string title,
        CompanySalesLayout layout,
        ReportDetailMode detailMode,
        ReportRunOptions runOptions)
    {
        // Any layout for which IsItemFirst is false is labelled "Party → Item".
        var orderLabel = CompanySalesLayoutHelper.IsItemFirst(layout)
            ? "Item → Party"
            : "Party → Item";
        var viewLabel = detailMode == ReportDetailMode.Detail ? "detail" : "summary";
        // Prints the valuation basis in upper case, for example Ptr becomes "PTR". The basis falls
        // back to Ptr when runOptions is null.
        var freeBasis = (runOptions?.SaleValueBasis ?? ReportValuationBasis.Ptr).ToString().ToUpperInvariant();

        // The header has a 12pt bold centred title, an optional period line, and a small grey
        // summary line with an 8-unit bottom margin that separates it from the body.
        ReportStructuredPrintHelper.AppendParagraph(document, title, 12,
            FontWeights.Bold, null, TextAlignment.Center);

        var period = ReportStructuredPrintHelper.FormatPeriod(runOptions);
        // The period line is skipped when the formatted period is empty or whitespace.
        if (!string.IsNullOrWhiteSpace(period))
        {
            ReportStructuredPrintHelper.AppendParagraph(document, "Period: " + period, 9,
                null, null, TextAlignment.Center);
        }

        ReportStructuredPrintHelper.AppendParagraph(document,
            $"View: {viewLabel} · Layout: {orderLabel} · Free amount: {freeBasis}", 8.5,
            null, Brushes.DimGray, TextAlignment.Center, new Thickness(0, 0, 0, 8));
    }

    /// <summary>
    /// Builds one summary table per company. Rows are added in the order received, without sorting,
    /// and a single company total closes the table.
    /// </summary>
    private static void RenderSummaryItemParty(FlowDocument document, List<ReportDisplayRow> rows)
    {
        var table = CreateSummaryTable();
        foreach (var row in rows)
            AddSummaryRow(table, row);

        // The company total is summed from the same rows just printed, so it always matches the
        // table body.
        var companyTotal = CompanyTotal(rows);
        AddTotalRow(table, companyTotal, ReportDetailMode.Summary, partyFirst: false);
        document.Blocks.Add(table);
    }

    private static void RenderSummaryPartyItem(FlowDocument document, List<ReportDisplayRow> rows)
    {
        var table = CreateSummaryTablePartyFirst();
        foreach (var row in rows)
            AddSummaryRowPartyFirst(table, row);

        var companyTotal = CompanyTotal(rows);
        AddTotalRow(table, companyTotal, ReportDetailMode.Summary, partyFirst: true);
        document.Blocks.Add(table);
    }

    /// <summary>
    /// Adds one item banner and one table per product, sorted by product name. Inside each table,
    /// each party's rows are followed by a party total, and the item total comes last. For example,
    /// an item sold to two parties with 3 and 2 invoice lines gives 3 + 1 + 2 + 1 + 1 = 8 table
    /// rows.
    /// </summary>
    private static void RenderDetailItemParty(FlowDocument document, List<ReportDisplayRow> rows)
    {
        foreach (var itemGroup in rows
                     .GroupBy(r => r.ProductName ?? string.Empty)
                     .OrderBy(g => g.Key))
        {
            AppendBanner(document, itemGroup.Key, ItemBrush, Brushes.Black, 9);
            var table = CreateDetailTable();

            // Parties are grouped by PartyId but ordered by the first row's PartyName. Two parties
            // with the same name therefore stay separate, each with its own total.
            foreach (var party in itemGroup.GroupBy(r => r.PartyId).OrderBy(g => g.First().PartyName))
            {
                // Within a party, lines are ordered by document date, and then by document number
                // on the same date.
                foreach (var row in party.OrderBy(r => r.DocumentDate).ThenBy(r => r.DocumentNo))
                    AddDetailRow(table, row);

                AddTotalRow(table, PartyTotal(party.ToList()), ReportDetailMode.Detail, partyFirst: false);
            }

            AddTotalRow(table, ItemTotal(itemGroup.ToList()), ReportDetailMode.Detail, partyFirst: false);
            document.Blocks.Add(table);
        }
    }

    /// <summary>
    /// Mirrors RenderDetailItemParty with the roles swapped: one banner and table per party, item
    /// groups inside with item totals, and a party total at the end.
    /// </summary>
    private static void RenderDetailPartyItem(FlowDocument document, List<ReportDisplayRow> rows)
    {
        foreach (var partyGroup in rows
                     .GroupBy(r => r.PartyId)
                     .OrderBy(g => g.First().PartyName))
        {
            var first = partyGroup.First();
            // The name and city are joined by three spaces and then trimmed, so a missing city
            // leaves no trailing gap.
            AppendBanner(document, $"{first.PartyName}   {first.City}".Trim(),
                ItemBrush, Brushes.Black, 9);
            var table = CreateDetailTablePartyFirst();

            foreach (var item in partyGroup.GroupBy(r => r.ProductName ?? string.Empty)
                         .OrderBy(g => g.Key))
            {
                foreach (var row in item.OrderBy(r => r.DocumentDate).ThenBy(r => r.DocumentNo))
                    AddDetailRowPartyFirst(table, row);

                AddTotalRow(table, ItemTotal(item.ToList()), ReportDetailMode.Detail, partyFirst: true);
            }

            AddTotalRow(table, PartyTotal(partyGroup.ToList()), ReportDetailMode.Detail, partyFirst: true);
            document.Blocks.Add(table);
        }
    }

    /// <summary>
    /// Sets both GroupLabel and ProductName, so AddTotalRow's label fallback finds the text either
    /// way. This is the same "Company total" string that the structured path checks to close a
    /// table. An empty list gives zero in every sum.
    /// </summary>
    private static ReportDisplayRow CompanyTotal(List<ReportDisplayRow> rows) =>
        new()
        {
            GroupLabel = "Company total",
            ProductName = "Company total",
            Qty = rows.Sum(r => r.Qty),
            FreeQty = rows.Sum(r => r.FreeQty),
            NetTotal = rows.Sum(r => r.NetTotal),
            FreeAmount = rows.Sum(r => r.FreeAmount)
        };

    /// <summary>
    /// Same sums as CompanyTotal, labelled for a single party's rows.
    /// </summary>
    private static ReportDisplayRow PartyTotal(List<ReportDisplayRow> rows) =>
        new()
        {
            GroupLabel = "Party total",
            ProductName = "Party total",
            Qty = rows.Sum(r => r.Qty),
            FreeQty = rows.Sum(r => r.FreeQty),
            NetTotal = rows.Sum(r => r.NetTotal),
            FreeAmount = rows.Sum(r => r.FreeAmount)
        };

    /// <summary>
    /// Same sums as CompanyTotal, labelled for a single item's rows.
    /// </summary>
    private static ReportDisplayRow ItemTotal(List<ReportDisplayRow> rows) =>
        new()
        {
            GroupLabel = "Item total",
            ProductName = "Item total",
            Qty = rows.Sum(r => r.Qty),
            FreeQty = rows.Sum(r => r.FreeQty),
            NetTotal = rows.Sum(r => r.NetTotal),
            FreeAmount = rows.Sum(r => r.FreeAmount)
        };

    /// <summary>
    /// Eight columns with relative widths. AddSummaryRow and the summary branch of AddTotalRow both
    /// emit exactly eight cells in this order.
    /// </summary>
    private static Table CreateSummaryTable() =>
        ReportStructuredPrintHelper.CreateTable(
            ["Item", "Pack", "Party name", "City", "Qty", "Free", "Amount", "Free Amt"],
            [2.2f, .7f, 2f, 1f, .7f, .7f, 1f, 1f]);

    /// <summary>
    /// The same eight columns with party and city moved first, and the widths reordered to match.
    /// </summary>
    private static Table CreateSummaryTablePartyFirst() =>
        ReportStructuredPrintHelper.CreateTable(
            ["Party name", "City", "Item", "Pack", "Qty", "Free", "Amount", "Free Amt"],
            [2f, 1f, 2.2f, .7f, .7f, .7f, 1f, 1f]);

    private static Table CreateDetailTable()
    {
        // AddDetailRow and the detail branch of AddTotalRow emit 12 cells when ShowExpiry is set
        // and 11 otherwise. The columns returned here must match that count.
        var (labels, widths) = InventoryLabelSettings.ApplyToPrintColumns(
            ["Party", "City", "Inv no", "Inv date", "Batch", "Expiry", "MRP", "Rate", "Qty", "Free", "Amount", "Free Amt"],
            [1.6, .8, 1, .8, .8, .6, .6, .6, .5, .5, .8, .8]);
        // The settings helper returns the widths as doubles, and CreateTable takes floats.
        return ReportStructuredPrintHelper.CreateTable(labels, widths.Select(w => (float)w).ToArray());
    }

    private static Table CreateDetailTablePartyFirst()
    {
        // Same column contract as CreateDetailTable, with item and pack in place of party and
        // city.
        var (labels, widths) = InventoryLabelSettings.ApplyToPrintColumns(
            ["Item", "Pack", "Inv no", "Inv date", "Batch", "Expiry", "MRP", "Rate", "Qty", "Free", "Amount", "Free Amt"],
            [2, .7, 1, .8, .8, .6, .6, .6, .5, .5, .8, .8]);
        return ReportStructuredPrintHelper.CreateTable(labels, widths.Select(w => (float)w).ToArray());
    }

    /// <summary>
    /// Cell order matches CreateSummaryTable. The false and null arguments give a plain data row,
    /// while total rows pass true and TotalBrush.
    /// </summary>
    private static void AddSummaryRow(Table table, ReportDisplayRow row) =>
        ReportStructuredPrintHelper.AddRow(table,
            [
                row.ProductName ?? string.Empty,
                row.Pack ?? string.Empty,
                row.PartyName ?? string.Empty,
                row.City ?? string.Empty,
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            ], false, null, TextAlignment.Right);

    /// <summary>
    /// Cell order matches CreateSummaryTablePartyFirst, and the styling arguments are the same as
    /// AddSummaryRow.
    /// </summary>
    private static void AddSummaryRowPartyFirst(Table table, ReportDisplayRow row) =>
        ReportStructuredPrintHelper.AddRow(table,
            [
                row.PartyName ?? string.Empty,
                row.City ?? string.Empty,
                row.ProductName ?? string.Empty,
                row.Pack ?? string.Empty,
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            ], false, null, TextAlignment.Right);

    private static void AddDetailRow(Table table, ReportDisplayRow row)
    {
        // The two arrays differ only by the Expiry cell after Batch, giving 12 cells or 11 to
        // match the detail table.
        var cells = InventoryLabelSettings.ShowExpiry
            ? new[]
            {
                row.PartyName ?? string.Empty,
                row.City ?? string.Empty,
                row.DocumentNo ?? string.Empty,
                ReportStructuredPrintHelper.Date(row.DocumentDate),
                row.BatchNo ?? string.Empty,
                ReportStructuredPrintHelper.Expiry(row.ExpiryDate),
                ReportStructuredPrintHelper.Rate(row.MRP),
                ReportStructuredPrintHelper.Rate(row.Rate),
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            }
            : new[]
            {
                row.PartyName ?? string.Empty,
                row.City ?? string.Empty,
                row.DocumentNo ?? string.Empty,
                ReportStructuredPrintHelper.Date(row.DocumentDate),
                row.BatchNo ?? string.Empty,
                ReportStructuredPrintHelper.Rate(row.MRP),
                ReportStructuredPrintHelper.Rate(row.Rate),
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            };

        ReportStructuredPrintHelper.AddRow(table, cells, false, null, TextAlignment.Right);
    }

    private static void AddDetailRowPartyFirst(Table table, ReportDisplayRow row)
    {
        // Same structure as AddDetailRow, with ProductName and Pack leading instead of party and
        // city.
        var cells = InventoryLabelSettings.ShowExpiry
            ? new[]
            {
                row.ProductName ?? string.Empty,
                row.Pack ?? string.Empty,
                row.DocumentNo ?? string.Empty,
                ReportStructuredPrintHelper.Date(row.DocumentDate),
                row.BatchNo ?? string.Empty,
                ReportStructuredPrintHelper.Expiry(row.ExpiryDate),
                ReportStructuredPrintHelper.Rate(row.MRP),
                ReportStructuredPrintHelper.Rate(row.Rate),
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            }
            : new[]
            {
                row.ProductName ?? string.Empty,
                row.Pack ?? string.Empty,
                row.DocumentNo ?? string.Empty,
                ReportStructuredPrintHelper.Date(row.DocumentDate),
                row.BatchNo ?? string.Empty,
                ReportStructuredPrintHelper.Rate(row.MRP),
                ReportStructuredPrintHelper.Rate(row.Rate),
                ReportStructuredPrintHelper.Qty(row.Qty),
                ReportStructuredPrintHelper.Qty(row.FreeQty),
                ReportStructuredPrintHelper.Amt(row.NetTotal),
                ReportStructuredPrintHelper.Amt(row.FreeAmount)
            };

        ReportStructuredPrintHelper.AddRow(table, cells, false, null, TextAlignment.Right);
    }

    private static void AddTotalRow(
        Table table,
        ReportDisplayRow row,
        ReportDetailMode mode,
        bool partyFirst)
    {
        // The label falls back from GroupLabel to ProductName to "Total". Totals built in this
        // file set both fields, so supplied subtotal rows are the ones that may use the fallback.
        var label = row.GroupLabel ?? row.ProductName ?? "Total";
        if (mode == ReportDetailMode.Detail)
        {
            // The padding fills the columns between the label and the four figures. With
            // ShowExpiry, 1 label + 7 blanks + 4 figures = 12 cells. Without it, 1 + 6 + 4 = 11,
            // matching the detail rows.
            var pad = InventoryLabelSettings.ShowExpiry
                ? new[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty }
                : new[] { string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty };
            ReportStructuredPrintHelper.AddRow(table,
                new[]
                {
                    label
                }
                .Concat(pad)
                .Concat(
                [
                    ReportStructuredPrintHelper.Qty(row.Qty),
                    ReportStructuredPrintHelper.Qty(row.FreeQty),
                    ReportStructuredPrintHelper.Amt(row.NetTotal),
                    ReportStructuredPrintHelper.Amt(row.FreeAmount)
                ]).ToArray(),
                true,
                TotalBrush,
                TextAlignment.Right);
        }
        else
        {
            // For summary tables, 1 label + 3 blanks + 4 figures gives the eight cells of either
            // summary table, with the figures under Qty, Free, Amount and Free Amt.
            ReportStructuredPrintHelper.AddRow(table,
                [
                    label,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    ReportStructuredPrintHelper.Qty(row.Qty),
                    ReportStructuredPrintHelper.Qty(row.FreeQty),
                    ReportStructuredPrintHelper.Amt(row.NetTotal),
                    ReportStructuredPrintHelper.Amt(row.FreeAmount)
                ],
                true,
                TotalBrush,
                TextAlignment.Right);
        }
    }
}
