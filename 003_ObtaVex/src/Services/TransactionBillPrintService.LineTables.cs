/*
 * Builds the WPF flow-document tables for a printed bill (item grids, a totals grid and a
 * signature footer) and assembles them into the half-page bill. Both item grids follow the same
 * steps: star-width columns, a header row whose labels mostly go through
 * InventoryLabelSettings.MapHeading, body rows added by AppendLinesWithReturnSection with a
 * per-line row factory, then blank rows up to minimumRows. For each grid, the column-limit array,
 * the width array, the header labels and the cells built by its row factory are matched by
 * position, so any column change must touch all four together. The totals grid derives the taxable
 * amount and the GST split from the figures it is given. BuildHalfPageDocument calls these
 * builders in a fixed order and wraps each result in a card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    // ── Item tables ─────────────────────────────────────────

    private static Table BuildQuotationLineTable(IReadOnlyList<BillPrintLine> lines, int minimumRows = 8, DocumentPrintFormat? format = null)
    {
        // A null format falls back to FullPageDetailed here, whereas BuildLineTable uses the
        // enum's default value.
        var typo = BillPrintTypography.For(format ?? DocumentPrintFormat.FullPageDetailed);
        // Sixteen limits, one per column, indexed 0 to 15 in CreateQuotationDetailedLineRow; the
        // array length also sets the span of the Return Items heading and the number of cells in
        // each blank row.
        int[] columnLimits = { 10, 32, 8, 5, 10, 6, 5, 5, 9, 9, 5, 9, 10, 5, 9, 10 };
        var table = new Table { CellSpacing = 0, FontSize = typo.GridDataFontSize };
        // Sixteen star shares, one for each limit above; Item Name's 2.82 makes it about four
        // times as wide as HSN's 0.7.
        foreach (var width in new[] { 0.7, 2.82, 0.6, 0.5, 0.76, 0.42, 0.42, 0.42, 0.62, 0.62, 0.45, 0.68, 0.76, 0.5, 0.64, 0.76 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        }

        var head = new TableRowGroup();
        // "Lot No" is the only heading passed as a literal rather than through MapHeading, so its
        // text is not remapped.
        head.Rows.Add(TableHeaderRow(typo.GridHeaderFontSize, columnLimits, new[]
        {
            InventoryLabelSettings.MapHeading("HSN"),
            InventoryLabelSettings.MapHeading("Item Name"),
            InventoryLabelSettings.MapHeading("MFG"),
            InventoryLabelSettings.MapHeading("Pack"),
            "Lot No",
            InventoryLabelSettings.MapHeading("Qty"),
            InventoryLabelSettings.MapHeading("Free"),
            InventoryLabelSettings.MapHeading("Sch"),
            InventoryLabelSettings.MapHeading("MRP"),
            InventoryLabelSettings.MapHeading("S.Rate"),
            InventoryLabelSettings.MapHeading("Di%"),
            InventoryLabelSettings.MapHeading("Net Rate"),
            InventoryLabelSettings.MapHeading("Taxable"),
            InventoryLabelSettings.MapHeading("GST"),
            InventoryLabelSettings.MapHeading("GST Amt"),
            InventoryLabelSettings.MapHeading("Amount")
        }));
        table.RowGroups.Add(head);

        var body = new TableRowGroup();
        // Each line goes through the quotation row factory; the heading factory is only invoked if
        // at least one return line exists.
        AppendLinesWithReturnSection(body, lines,
            line => CreateQuotationDetailedLineRow(line, typo, columnLimits),
            () => CreateSectionHeadingRow("Return Items", columnLimits.Length, typo.GridHeaderFontSize));
        // Pads with blank rows, e.g. minimumRows 8 and 3 lines gives 5 blank rows, while 10 lines
        // gives Math.Max(0, -2) = 0. The count uses lines.Count, which includes return lines but
        // not the heading row, so 5 sale and 2 return lines add 1 blank row for 9 body rows in
        // all.
        for (var i = 0; i < Math.Max(0, minimumRows - lines.Count); i++)
        {
            body.Rows.Add(CreateEmptyDetailedLineRow(typo, columnLimits.Length));
        }

        table.RowGroups.Add(body);
        return table;
    }

    private static Table BuildLineTable(IReadOnlyList<BillPrintLine> lines, int minimumRows = 8, DocumentPrintFormat? format = null)
    {
        // With a null format this takes the enum's default member, which then selects the
        // typography and, below, the column limits.
        var effectiveFormat = format.GetValueOrDefault();
        var typo = BillPrintTypography.For(effectiveFormat);
        // Only HalfPageDetailed takes the half-page limits; any other format gets the full-page
        // set. Both arrays are read at indexes 0 to 16 by CreateDetailedLineRow.
        var columnLimits = effectiveFormat == DocumentPrintFormat.HalfPageDetailed ? DetailedColumnMaxCharsHalf : DetailedColumnMaxCharsFull;
        var table = new Table { CellSpacing = 0, FontSize = typo.GridDataFontSize };
        // Seventeen shares: the quotation widths plus a 0.5 Exp column placed after Batch No.
        foreach (var width in new[] { 0.7, 2.82, 0.6, 0.5, 0.76, 0.5, 0.42, 0.42, 0.42, 0.62, 0.62, 0.45, 0.68, 0.76, 0.5, 0.64, 0.76 })
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        }

        var head = new TableRowGroup();
        head.Rows.Add(TableHeaderRow(typo.GridHeaderFontSize, columnLimits, new[]
        {
            InventoryLabelSettings.MapHeading("HSN"),
            InventoryLabelSettings.MapHeading("Item Name"),
            InventoryLabelSettings.MapHeading("MFG"),
            InventoryLabelSettings.MapHeading("Pack"),
            InventoryLabelSettings.MapHeading("Batch No"),
            InventoryLabelSettings.MapHeading("Exp"),
            InventoryLabelSettings.MapHeading("Qty"),
            InventoryLabelSettings.MapHeading("Free"),
            InventoryLabelSettings.MapHeading("Sch"),
            InventoryLabelSettings.MapHeading("MRP"),
            InventoryLabelSettings.MapHeading("S.Rate"),
            InventoryLabelSettings.MapHeading("Di%"),
            InventoryLabelSettings.MapHeading("Net Rate"),
            InventoryLabelSettings.MapHeading("Taxable"),
            InventoryLabelSettings.MapHeading("GST"),
            InventoryLabelSettings.MapHeading("GST Amt"),
            InventoryLabelSettings.MapHeading("Amount")
        }));
        table.RowGroups.Add(head);

        var body = new TableRowGroup();
        // Same sale-then-return layout as the quotation grid, using the seventeen-column row
        // factory.
        AppendLinesWithReturnSection(body, lines,
            line => CreateDetailedLineRow(line, typo, columnLimits),
            () => CreateSectionHeadingRow("Return Items", columnLimits.Length, typo.GridHeaderFontSize));
        for (var i = 0; i < Math.Max(0, minimumRows - lines.Count); i++)
        {
            body.Rows.Add(CreateEmptyDetailedLineRow(typo, columnLimits.Length));
        }

        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Adds the sale lines first; return lines, if any, follow under their own heading row.
    /// </summary>
    private static void AppendLinesWithReturnSection(TableRowGroup body, IReadOnlyList<BillPrintLine> lines, Func<BillPrintLine, TableRow> createRow, Func<TableRow> createReturnHeading)
    {
        // Two filtered passes keep each group in its original input order; each line lands in
        // exactly one group.
        var saleLines = lines.Where(l => !l.IsReturnLine).ToList();
        var returnLines = lines.Where(l => l.IsReturnLine).ToList();

        foreach (var line in saleLines)
        {
            body.Rows.Add(createRow(line));
        }

        // Without return lines no heading row is added, so a sale-only bill shows one unbroken
        // list.
        if (returnLines.Count == 0)
        {
            return;
        }

        body.Rows.Add(createReturnHeading());
        foreach (var line in returnLines)
        {
            body.Rows.Add(createRow(line));
        }
    }

    /// <summary>
    /// Produces one full-width row holding a bold title, used to separate return lines from sale
    /// lines.
    /// </summary>
    private static TableRow CreateSectionHeadingRow(string title, int columnCount, double fontSize)
    {
        var row = new TableRow();
        var run = new Run(title) { FontWeight = FontWeights.Bold, FontSize = fontSize };
        var paragraph = new Paragraph(run) { Margin = new Thickness(0, 4, 0, 2) };
        // Math.Max keeps the span at least 1 even if a zero column count is passed; the thin gray
        // top and bottom borders and the light gray fill set the heading apart from data rows.
        var cell = new TableCell(paragraph)
        {
            ColumnSpan = Math.Max(1, columnCount),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0, 0.5, 0, 0.5),
            Padding = new Thickness(2),
            Background = new SolidColorBrush(Color.FromRgb(240, 240, 240))
        };
        row.Cells.Add(cell);
        return row;
    }

    /// <summary>
    /// Cell order here must match the seventeen headings in BuildLineTable. Null Pack and Batch
    /// print as blanks, and when ShowExpiry is off the Exp cell is blanked but the column stays, so
    /// later indexes do not shift. The fourth GridDataCell argument is true only for Description,
    /// Qty and Amount.
    /// </summary>
    private static TableRow CreateDetailedLineRow(BillPrintLine line, BillPrintTypography typo, int[] columnLimits)
    {
        var size = typo.GridDataFontSize;
        return new TableRow
        {
            Cells =
            {
                GridDataCell(line.HsnCode, TextAlignment.Left, false, false, size, columnLimits[0]),
                GridDataCell(line.Description, TextAlignment.Left, false, true, size, columnLimits[1]),
                GridDataCell(line.Manufacturer, TextAlignment.Left, false, false, size, columnLimits[2]),
                GridDataCell(line.Pack ?? string.Empty, TextAlignment.Left, false, false, size, columnLimits[3]),
                GridDataCell(line.Batch ?? string.Empty, TextAlignment.Left, false, false, size, columnLimits[4]),
                GridDataCell(InventoryLabelSettings.ShowExpiry ? line.Expiry : string.Empty, TextAlignment.Left, false, false, size, columnLimits[5]),
                GridDataCell(FormatQty(line.Qty), TextAlignment.Right, false, true, size, columnLimits[6]),
                GridDataCell(FormatFreeColumn(line), TextAlignment.Right, false, false, size, columnLimits[7]),
                GridDataCell(FormatQty(line.SchemeQty), TextAlignment.Right, false, false, size, columnLimits[8]),
                GridDataCell(FormatMoney(line.Mrp), TextAlignment.Right, false, false, size, columnLimits[9]),
                GridDataCell(FormatRate(line.Rate), TextAlignment.Right, false, false, size, columnLimits[10]),
                GridDataCell(line.DiscountDisplay, TextAlignment.Right, false, false, size, columnLimits[11]),
                GridDataCell(FormatMoney(line.NetRate), TextAlignment.Right, false, false, size, columnLimits[12]),
                GridDataCell(FormatMoney(line.TaxableAmount), TextAlignment.Right, false, false, size, columnLimits[13]),
                GridDataCell(FormatPercent(line.GstRate), TextAlignment.Right, false, false, size, columnLimits[14]),
                GridDataCell(FormatMoney(line.GstAmount), TextAlignment.Right, false, false, size, columnLimits[15]),
                GridDataCell(FormatMoney(line.LineTotal), TextAlignment.Right, false, true, size, columnLimits[16])
            }
        };
    }

    /// <summary>
    /// Same cells as the detailed row minus Exp, so every index after Batch is one lower (Qty is 5,
    /// Amount is 15), matching the quotation limits and headings.
    /// </summary>
    private static TableRow CreateQuotationDetailedLineRow(BillPrintLine line, BillPrintTypography typo, int[] columnLimits)
    {
        var size = typo.GridDataFontSize;
        return new TableRow
        {
            Cells =
            {
                GridDataCell(line.HsnCode, TextAlignment.Left, false, false, size, columnLimits[0]),
                GridDataCell(line.Description, TextAlignment.Left, false, true, size, columnLimits[1]),
                GridDataCell(line.Manufacturer, TextAlignment.Left, false, false, size, columnLimits[2]),
                GridDataCell(line.Pack ?? string.Empty, TextAlignment.Left, false, false, size, columnLimits[3]),
                GridDataCell(line.Batch ?? string.Empty, TextAlignment.Left, false, false, size, columnLimits[4]),
                GridDataCell(FormatQty(line.Qty), TextAlignment.Right, false, true, size, columnLimits[5]),
                GridDataCell(FormatFreeColumn(line), TextAlignment.Right, false, false, size, columnLimits[6]),
                GridDataCell(FormatQty(line.SchemeQty), TextAlignment.Right, false, false, size, columnLimits[7]),
                GridDataCell(FormatMoney(line.Mrp), TextAlignment.Right, false, false, size, columnLimits[8]),
                GridDataCell(FormatRate(line.Rate), TextAlignment.Right, false, false, size, columnLimits[9]),
                GridDataCell(line.DiscountDisplay, TextAlignment.Right, false, false, size, columnLimits[10]),
                GridDataCell(FormatMoney(line.NetRate), TextAlignment.Right, false, false, size, columnLimits[11]),
                GridDataCell(FormatMoney(line.TaxableAmount), TextAlignment.Right, false, false, size, columnLimits[12]),
                GridDataCell(FormatPercent(line.GstRate), TextAlignment.Right, false, false, size, columnLimits[13]),
                GridDataCell(FormatMoney(line.GstAmount), TextAlignment.Right, false, false, size, columnLimits[14]),
                GridDataCell(FormatMoney(line.LineTotal), TextAlignment.Right, false, true, size, columnLimits[15])
            }
        };
    }

    /// <summary>
    /// Blank rows pass null as the limit, so each cell carries no character cap; the cell count
    /// equals columnCount so blank rows line up with data rows.
    /// </summary>
    private static TableRow CreateEmptyDetailedLineRow(BillPrintTypography typo, int columnCount)
    {
        var row = new TableRow();
        for (var i = 0; i < columnCount; i++)
        {
            row.Cells.Add(GridDataCell(string.Empty, TextAlignment.Left, false, false, typo.GridDataFontSize, null));
        }

        return row;
    }

    // ── Totals and footer ───────────────────────────────────

    private static Table BuildTotalsBlock(IReadOnlyList<BillPrintLine> lines, decimal subTotal, decimal discount, decimal gstAmount, decimal netTotal) =>
        BuildTotalsGrid(lines, subTotal, discount, gstAmount, netTotal, netTotal, Array.Empty<SalesInvoiceCreditAdjustment>());

    /// <summary>
    /// Uses grossSale when it is positive and otherwise subTotal; return deductions are merged into
    /// the discount. E.g. grossSale 1000, discount 50 and returnDeduction 100 print a discount of
    /// 150 and a net taxable amount of 850.
    /// </summary>
    private static Table BuildSalesInvoiceTotalsBlock(IReadOnlyList<BillPrintLine> lines, decimal subTotal, decimal discount, decimal gstAmount, decimal netTotal, decimal grossSale, decimal returnDeduction, decimal creditAdjustment, decimal netPayable, IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments) =>
        BuildTotalsGrid(lines, grossSale > 0 ? grossSale : subTotal, discount + returnDeduction, gstAmount, netTotal, netPayable, creditAdjustments);

    /// <summary>
    /// Lays out one row of three cells: item counts, the tax summary, and the right-aligned totals
    /// ladder ending in the net payable.
    /// </summary>
    private static Table BuildTotalsGrid(IReadOnlyList<BillPrintLine> lines, decimal grossAmount, decimal discount, decimal gstAmount, decimal netTotal, decimal netPayable, IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments)
    {
        var table = new Table { CellSpacing = 0, FontSize = 7.6 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        // Quantity and scheme totals sum every line, return lines included.
        var totalQty = lines.Sum(l => l.Qty);
        var totalScheme = lines.Sum(l => l.SchemeQty);
        // Clamped at zero, so gross 100 with discount 120 prints taxable 0 instead of -20.
        var taxable = Math.Max(0m, grossAmount - discount);
        // GST is always split evenly into CGST and SGST, and IGST is printed as 0; e.g. gstAmount
        // 18.00 shows 9.00 twice.
        var halfGst = gstAmount / 2m;

        var body = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(SectionCell(new Paragraph[]
        {
            Paragraph($"Total Items: {lines.Count}     Total Qty: {FormatQty(totalQty)}     Sch.: {FormatQty(totalScheme)}", 7.6, FontWeights.SemiBold, TextAlignment.Left, null),
            Paragraph("Thank you for your business.", 7.2, null, TextAlignment.Left, null)
        }));
        // Each amount is right-aligned in a 12-character field so the figures sit beneath the
        // labels in the heading line.
        row.Cells.Add(SectionCell(new Paragraph[]
        {
            Paragraph("Taxable Amt     CGST Amt     SGST Amt     IGST Amt", 7.2, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph($"{FormatMoney(taxable),12} {FormatMoney(halfGst),12} {FormatMoney(halfGst),12} {FormatMoney(0m),12}", 7.2, null, TextAlignment.Left, null)
        }));

        // Invoice Amount is the netTotal passed in, not recomputed from gross, discount and GST.
        var totals = new List<Paragraph>
        {
            TotalLine("Gross Amount", grossAmount, false, false),
            TotalLine("Discount", discount, false, false),
            TotalLine("Net Taxable Amt", taxable, false, false),
            TotalLine("CGST Amt", halfGst, false, false),
            TotalLine("SGST Amt", halfGst, false, false),
            TotalLine("IGST Amt", 0m, false, false),
            TotalLine("Invoice Amount", netTotal, true, false)
        };
        // Only adjustments with a positive amount are listed, each as a "Less CN" line between
        // Invoice Amount and the net payable.
        foreach (var adjustment in creditAdjustments.Where(a => a.AdjustedAmount > 0))
        {
            totals.Add(Paragraph($"Less CN {adjustment.CreditNoteNo}: {adjustment.AdjustedAmount:N2}", 7.4, null, TextAlignment.Right, null));
        }

        // Net payable is printed as passed, with N2 formatting, in the largest size of the block.
        totals.Add(Paragraph($"Net Payable Total      {netPayable:N2}", 9.5, FontWeights.Bold, TextAlignment.Right, FirmNameBrush));
        row.Cells.Add(SectionCell(TextAlignment.Right, totals.ToArray()));

        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Builds the closing three-cell row: amount in words with bank details, the firm's signature
    /// area, and a fixed page and document note.
    /// </summary>
    private static Table BuildFooterNote(FirmPrintDetails firm, decimal netAmount)
    {
        var table = new Table { CellSpacing = 0, FontSize = 7.6 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.35, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

        var body = new TableRowGroup();
        var row = new TableRow();
        // The amount in words is built from netAmount by ToIndianCurrencyWords and wrapped in
        // "RUPEES ... only".
        row.Cells.Add(SectionCell(new Paragraph[]
        {
            Paragraph("Amount in Words:", 7.4, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph("RUPEES " + ToIndianCurrencyWords(netAmount) + " only", 7.6, FontWeights.SemiBold, TextAlignment.Left, null),
            Paragraph(BuildBankLine(firm), 7.2, null, TextAlignment.Left, null)
        }));
        // The empty paragraph at size 18 leaves vertical space between the firm name and the
        // signatory label for a signature.
        row.Cells.Add(SectionCell(TextAlignment.Center, new Paragraph[]
        {
            Paragraph("For " + firm.Name, 8.2, FontWeights.Bold, TextAlignment.Center, FirmNameBrush),
            Paragraph(string.Empty, 18, null, TextAlignment.Left, null),
            Paragraph("Authorised Signatory", 7.6, FontWeights.SemiBold, TextAlignment.Center, null)
        }));
        // The page text is fixed at "Page 1 of 1" whatever the length of the document.
        row.Cells.Add(SectionCell(TextAlignment.Right, new Paragraph[]
        {
            Paragraph("Page 1 of 1", 7.2, null, TextAlignment.Right, null),
            Paragraph("Computer-generated document", 7.2, null, TextAlignment.Right, null)
        }));

        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    // ── FlowDocument builders ───────────────────────────────

    /// <summary>
    /// Half-page format: firm header, party block, the e-invoice compliance block when there are
    /// details for it, the item table and the bill footer, each wrapped in its own card.
    /// </summary>
    private static FlowDocument BuildHalfPageDocument(FirmPrintDetails firm, string documentTitle, string documentNo, DateTime documentDate, Party party, IReadOnlyList<BillPrintLine> lines, decimal grossAmount, decimal discount, decimal gstAmount, decimal netTotal, decimal netPayable, DocumentPrintHeader? header, IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments)
    {
        // This single constant sets the base document, the header and party layout, the half-page
        // column limits and the minimum row count.
        const DocumentPrintFormat format = DocumentPrintFormat.HalfPageDetailed;
        var doc = CreateBaseDocument(format);

        doc.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, format)));
        doc.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, format)));

        // The compliance card is added only when the check passes, and the null-forgiving operator
        // on header relies on that check having passed.
        if (HasEInvoiceComplianceDetails(header))
        {
            doc.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header!)));
        }

        // Blocks appear in the order they are added: firm header, party, optional compliance, item
        // grid, then footer.
        doc.Blocks.Add(WrapInCard(BuildLineTable(lines, MinimumRowsFor(format), format)));

        // The footer receives both netTotal and netPayable along with the credit adjustments,
        // which can separate the invoice amount from the amount due.
        doc.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, grossAmount, discount, gstAmount, netTotal, netPayable, creditAdjustments, format)));

        return doc;
    }
}
