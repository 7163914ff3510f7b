/*
 * Builds the WPF FlowDocument layouts for printing a bill in two formats: compact wholesale and
 * GST summary. Both builders add carded blocks in print order: firm header, party block, an
 * e-invoice block only when an IRN or e-way bill number is present, the item grid, and finally the
 * shared footer. The GST summary format also puts a rate-wise tax table and a declaration block
 * between the grid and the footer. The grid is padded with blank rows up to a minimum computed
 * from the format, header, party and the count of credit adjustments with a positive amount. The
 * caller supplies the money totals, and the footer derives taxable value, CGST/SGST halves and
 * quantity sums from them and from the lines.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    private const int WholesaleHalfPageItemRows = 11;

    /// <summary>
    /// Returns a one-row table with three bordered cells. The left cell holds counts, amount in
    /// words, bank line and signatory. The middle cell holds the GST breakdown. The right cell
    /// holds the bill summary, any credit note deductions and the net payable amount.
    /// </summary>
    private static Table BuildBillFooter(
        FirmPrintDetails firm,
        IReadOnlyList<BillPrintLine> lines,
        decimal grossAmount,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        decimal netPayable,
        IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments,
        DocumentPrintFormat format)
    {
        var typo = BillPrintTypography.For(format);
        // Taxable value is clamped at zero, so gross 100 with discount 120 prints 0.00 rather than
        // -20.00. The same clamped value feeds both the GST Details and Bill Summary cells.
        var taxableAmount = Math.Max(0m, grossAmount - discount);
        // The GST is split evenly between CGST and SGST, and IGST is always printed as zero. For
        // example, 18.00 gives 9.00 each. Decimal division is exact, so 0.05 gives 0.025 in each
        // half; no rounding is applied here.
        var cgst = gstAmount / 2m;
        var sgst = gstAmount / 2m;
        // Quantity and scheme totals sum every line in the list, with no separate handling for
        // return items.
        var totalQty = lines.Sum(l => l.Qty);
        var totalScheme = lines.Sum(l => l.SchemeQty);
        var footerTable = new Table
        {
            CellSpacing = 0,
            FontSize = typo.FooterTitleSize
        };
        // The star widths share the row as 1.5 : 1.0 : 1.1, so the left text cell gets about 42%
        // of the width (1.5 / 3.6).
        footerTable.Columns.Add(new TableColumn { Width = new GridLength(1.5, GridUnitType.Star) });
        footerTable.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        footerTable.Columns.Add(new TableColumn { Width = new GridLength(1.1, GridUnitType.Star) });
        var group = new TableRowGroup();
        var row = new TableRow();
        // The amount in words is taken from netPayable, the figure after credit notes, not from
        // the invoice amount.
        row.Cells.Add(FooterBlockCell(TextAlignment.Left,
            Paragraph($"Items: {lines.Count}   Qty: {FormatQty(totalQty)}   Sch: {FormatQty(totalScheme)}", typo.FooterTitleSize, FontWeights.SemiBold, TextAlignment.Left),
            Paragraph("Amount in Words:", typo.FooterTitleSize - 0.1, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph("RUPEES " + ToIndianCurrencyWords(netPayable) + " only", typo.FooterTitleSize, FontWeights.SemiBold, TextAlignment.Left),
            Paragraph(BuildBankLine(firm), typo.FooterTitleSize - 0.3, null, TextAlignment.Left),
            Paragraph("For " + firm.Name, typo.FooterTitleSize + 0.2, FontWeights.Bold, TextAlignment.Left, FirmNameBrush),
            Paragraph("Authorised Signatory", typo.FooterTitleSize - 0.2, null, TextAlignment.Left)));
        row.Cells.Add(FooterBlockCell(TextAlignment.Right,
            Paragraph("GST Details", typo.FooterTitleSize, FontWeights.Bold, TextAlignment.Right, DarkTextBrush),
            TotalLine("Taxable", taxableAmount),
            TotalLine("CGST", cgst),
            TotalLine("SGST", sgst),
            TotalLine("IGST", 0m),
            TotalLine("Total GST", gstAmount, bold: true)));
        var summaryParagraphs = new List<Paragraph>
        {
            Paragraph("Bill Summary", typo.FooterTitleSize, FontWeights.Bold, TextAlignment.Right, DarkTextBrush),
            TotalLine("Gross", grossAmount),
            TotalLine("Discount", discount),
            TotalLine("Taxable", taxableAmount),
            TotalLine("GST", gstAmount),
            TotalLine("Invoice Amt", netTotal, bold: true, strongBold: true)
        };
        // Only adjustments with a positive amount are listed. The document builders apply the same
        // filter when reserving grid rows, so both counts agree.
        foreach (var adjustment in creditAdjustments.Where(a => a.AdjustedAmount > 0m))
            summaryParagraphs.Add(Paragraph($"Less CN {adjustment.CreditNoteNo}: {adjustment.AdjustedAmount:N2}", typo.FooterTitleSize - 0.3, null, TextAlignment.Right));
        // Net Payable is added last so it sits at the bottom of the summary, in the larger
        // NetPayableSize.
        summaryParagraphs.Add(Paragraph($"Net Payable   {netPayable:N2}", typo.NetPayableSize, FontWeights.Bold, TextAlignment.Right, FirmNameBrush));
        row.Cells.Add(FooterBlockCell(TextAlignment.Right, summaryParagraphs.ToArray()));
        group.Rows.Add(row);
        footerTable.RowGroups.Add(group);
        return footerTable;
    }

    /// <summary>
    /// Wraps SectionCell's output in a one-unit border and panel background. Padding is 4
    /// horizontally and 2 vertically.
    /// </summary>
    private static TableCell FooterBlockCell(TextAlignment alignment, params Paragraph[] lines)
    {
        var cell = SectionCell(alignment, lines);
        cell.BorderBrush = BorderBrushColor;
        cell.BorderThickness = new Thickness(1);
        cell.Background = PanelBackgroundBrush;
        cell.Padding = new Thickness(4, 2, 4, 2);
        return cell;
    }

    /// <summary>
    /// Assembles the compact wholesale bill; the order of the Blocks.Add calls is the printed
    /// order. header may be null, in which case the e-invoice block is omitted.
    /// </summary>
    private static FlowDocument BuildCompactDocument(
        FirmPrintDetails firm,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        Party party,
        IReadOnlyList<BillPrintLine> lines,
        decimal subTotal,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        decimal netPayable,
        DocumentPrintHeader? header,
        IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments)
    {
        const DocumentPrintFormat fmt = DocumentPrintFormat.CompactWholesale;
        var document = CreateBaseDocument(fmt);
        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, fmt)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, fmt)));
        // The null-forgiving operator relies on HasEInvoiceComplianceDetails returning false for a
        // null header, because both of its checks then see null.
        if (HasEInvoiceComplianceDetails(header))
            document.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header!)));
        // BuildCompactLineTable takes the minimum row count as its last argument. BuildLineTable
        // in the GST builder takes it second, so the argument order differs between the two calls.
        document.Blocks.Add(WrapInCard(BuildCompactLineTable(lines, fmt,
            MinimumRowsFor(fmt, header, party, creditAdjustments.Count(a => a.AdjustedAmount > 0m)))));
        // subTotal is passed as the footer's grossAmount; the footer subtracts discount from it to
        // get the taxable value.
        document.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, subTotal, discount, gstAmount, netTotal, netPayable, creditAdjustments, fmt)));
        return document;
    }

    /// <summary>
    /// Assembles the GST summary bill with the same header and e-invoice logic as the compact
    /// builder. It uses the standard line grid instead of the compact one, and adds the rate-wise
    /// GST table and declaration block before the footer.
    /// </summary>
    private static FlowDocument BuildGstSummaryDocument(
            FirmPrintDetails firm,
            string documentTitle,
            string documentNo,
            DateTime documentDate,
            Party party,
            IReadOnlyList<BillPrintLine> lines,
            decimal subTotal,
            decimal discount,
            decimal gstAmount,
            decimal netTotal,
            decimal netPayable,
            DocumentPrintHeader? header,
            IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments)
    {
        const DocumentPrintFormat fmt = DocumentPrintFormat.GstSummary;
        var document = CreateBaseDocument(fmt);
        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, fmt)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, fmt)));
        if (HasEInvoiceComplianceDetails(header))
            document.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header!)));
        document.Blocks.Add(WrapInCard(BuildLineTable(lines, MinimumRowsFor(fmt, header, party,
            creditAdjustments.Count(a => a.AdjustedAmount > 0m)), fmt)));
        document.Blocks.Add(WrapInCard(BuildGstSummaryTable(lines, gstAmount, fmt)));
        document.Blocks.Add(WrapInCard(BuildDeclarationBlock(firm, documentTitle, header, fmt)));
        document.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, subTotal, discount, gstAmount, netTotal, netPayable, creditAdjustments, fmt)));
        return document;
    }

    /// <summary>
    /// The 13 star widths must stay in step with the 13 headings and with CompactColumnMaxChars,
    /// which each cell indexes 0 to 12 and the filler loop uses for its column count. The widths
    /// total 10.6, so the item column's 2.9 takes about 27% of the row.
    /// </summary>
    private static Table BuildCompactLineTable(IReadOnlyList<BillPrintLine> lines, DocumentPrintFormat format, int minimumRows)
    {
        var typo = BillPrintTypography.For(format);
        var table = new Table
        {
            CellSpacing = 0,
            FontSize = typo.GridDataFontSize
        };
        foreach (var width in new[] { 0.4, 2.9, 0.8, 0.75, 0.55, 0.50, 0.50, 0.7, 0.7, 0.5, 0.8, 0.65, 0.85 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });

        var headerGroup = new TableRowGroup();
        // Every heading passes through InventoryLabelSettings.MapHeading, so printed labels can
        // differ from the literals shown here.
        headerGroup.Rows.Add(TableHeaderRow(
            typo.GridHeaderFontSize,
            CompactColumnMaxChars,
            InventoryLabelSettings.MapHeading("#"),
            InventoryLabelSettings.MapHeading("Item / Manufacturer"),
            InventoryLabelSettings.MapHeading("HSN"),
            InventoryLabelSettings.MapHeading("Batch"),
            InventoryLabelSettings.MapHeading("Exp"),
            InventoryLabelSettings.MapHeading("Qty"),
            InventoryLabelSettings.MapHeading("Free"),
            InventoryLabelSettings.MapHeading("MRP"),
            InventoryLabelSettings.MapHeading("Rate"),
            InventoryLabelSettings.MapHeading("GST"),
            InventoryLabelSettings.MapHeading("Taxable"),
            InventoryLabelSettings.MapHeading("GST Amt"),
            InventoryLabelSettings.MapHeading("Amount")));
        table.RowGroups.Add(headerGroup);

        var body = new TableRowGroup();
        // serial is captured by the row lambda and advances once per call. Numbering therefore
        // follows the order in which AppendLinesWithReturnSection invokes the lambda.
        var serial = 1;
        AppendLinesWithReturnSection(body, lines, line =>
        {
            // Description, manufacturer and pack are merged into one cell through JoinNonEmpty.
            var itemLine = JoinNonEmpty(line.Description, line.Manufacturer, line.Pack);
            return new TableRow
            {
                Cells =
                {
                    GridDataCell((serial++).ToString(CultureInfo.InvariantCulture), TextAlignment.Right, maxChars: CompactColumnMaxChars[0], fontSize: typo.GridDataFontSize),
                    GridDataCell(itemLine, TextAlignment.Left, maxChars: CompactColumnMaxChars[1], fontSize: typo.GridDataFontSize),
                    GridDataCell(line.HsnCode, TextAlignment.Left, maxChars: CompactColumnMaxChars[2], fontSize: typo.GridDataFontSize),
                    GridDataCell(line.Batch ?? string.Empty, TextAlignment.Left, maxChars: CompactColumnMaxChars[3], fontSize: typo.GridDataFontSize),
                    GridDataCell(InventoryLabelSettings.ShowExpiry ? line.Expiry : string.Empty, TextAlignment.Left, maxChars: CompactColumnMaxChars[4], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatQty(line.Qty), TextAlignment.Right, maxChars: CompactColumnMaxChars[5], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatFreeColumn(line), TextAlignment.Right, maxChars: CompactColumnMaxChars[6], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(line.Mrp), TextAlignment.Right, maxChars: CompactColumnMaxChars[7], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatRate(line.Rate), TextAlignment.Right, maxChars: CompactColumnMaxChars[8], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatPercent(line.GstRate), TextAlignment.Right, maxChars: CompactColumnMaxChars[9], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(line.TaxableAmount), TextAlignment.Right, maxChars: CompactColumnMaxChars[10], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(line.GstAmount), TextAlignment.Right, maxChars: CompactColumnMaxChars[11], fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(line.LineTotal), TextAlignment.Right, bold: true, maxChars: CompactColumnMaxChars[12], fontSize: typo.GridDataFontSize)
                }
            };
        }, () => CreateSectionHeadingRow("Return Items", CompactColumnMaxChars.Length, typo.GridHeaderFontSize));
        // Blank rows pad the body up to minimumRows, clamped at zero. For example, a minimum of 11
        // with 4 lines adds 7 rows, and 15 lines adds none. The count uses lines.Count, so a
        // return heading row is not subtracted.
        for (var i = 0; i < Math.Max(0, minimumRows - lines.Count); i++)
        {
            var fillerRow = new TableRow();
            for (var column = 0; column < CompactColumnMaxChars.Length; column++)
                fillerRow.Cells.Add(GridDataCell(string.Empty, TextAlignment.Left, fontSize: typo.GridDataFontSize));
            body.Rows.Add(fillerRow);
        }
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Groups lines by GST rate in ascending order and sums taxable value and GST per rate, then
    /// adds a bold TOTAL row. A null format falls back to the GstSummary typography.
    /// </summary>
    private static Table BuildGstSummaryTable(
        IReadOnlyList<BillPrintLine> lines,
        decimal gstAmount,
        DocumentPrintFormat? format = null)
    {
        var typo = BillPrintTypography.For(format ?? DocumentPrintFormat.GstSummary);
        var table = new Table
        {
            CellSpacing = 0,
            FontSize = typo.GridDataFontSize
        };
        foreach (var width in new[] { 0.65, 1.0, 1.0, 1.0, 1.0, 1.0 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        var group = new TableRowGroup();
        group.Rows.Add(TableHeaderRow(
            typo.GridHeaderFontSize,
            [6, 12, 10, 10, 10, 12],
            "GST %",
            "Taxable",
            "CGST",
            "SGST",
            "IGST",
            "Total GST"));
        // Grouping is by exact decimal rate, so 5 and 5.00 compare equal and land in one row.
        var summaries = lines.GroupBy(l => l.GstRate).OrderBy(g => g.Key)
            .Select(g => new { Rate = g.Key, Taxable = g.Sum(l => l.TaxableAmount), Gst = g.Sum(l => l.GstAmount) }).ToList();
        // With no lines, a single 0% row carries the passed gstAmount so the total still shows it.
        // When lines exist, gstAmount is not read and all figures come from the line sums.
        if (summaries.Count == 0)
            summaries.Add(new { Rate = 0m, Taxable = 0m, Gst = gstAmount });
        foreach (var summary in summaries)
        {
            group.Rows.Add(new TableRow
            {
                Cells =
                {
                    GridDataCell(FormatPercent(summary.Rate), TextAlignment.Right, maxChars: 6, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(summary.Taxable), TextAlignment.Right, maxChars: 12, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(summary.Gst / 2m), TextAlignment.Right, maxChars: 10, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(summary.Gst / 2m), TextAlignment.Right, maxChars: 10, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(0m), TextAlignment.Right, maxChars: 10, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(summary.Gst), TextAlignment.Right, bold: true, maxChars: 12, fontSize: typo.GridDataFontSize)
                }
            });
        }
        // The totals re-sum the rate rows. For example, 5% (taxable 100, GST 5) and 12% (taxable
        // 200, GST 24) give taxable 300, GST 29, and CGST and SGST of 14.5 each.
        var totalGst = summaries.Sum(s => s.Gst);
        group.Rows.Add(new TableRow
            {
                Cells =
                {
                    GridDataCell("TOTAL", TextAlignment.Right, bold: true, maxChars: 6, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(summaries.Sum(s => s.Taxable)), TextAlignment.Right, bold: true, maxChars: 12, fontSize: typo.GridDataFontSize),
                    GridDataCell(FormatMoney(totalGst / 2m), TextAlignment.Right, bold: true, maxChars: 10, fontSize: typo.GridDataFontSize),
                GridDataCell(FormatMoney(totalGst / 2m), TextAlignment.Right, bold: true, maxChars: 10, fontSize: typo.GridDataFontSize),
                GridDataCell(FormatMoney(0m), TextAlignment.Right, bold: true, maxChars: 10, fontSize: typo.GridDataFontSize),
                GridDataCell(FormatMoney(totalGst), TextAlignment.Right, bold: true, maxChars: 12, fontSize: typo.GridDataFontSize)
                }
            });
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Returns a two-column table in a 1.4 : 1.0 ratio. The left cell holds the declaration text,
    /// fixed terms and the first available remark. The right cell holds firm GST/PAN, drug licence
    /// numbers and a checked-by line.
    /// </summary>
    private static Table BuildDeclarationBlock(FirmPrintDetails firm, string documentTitle, DocumentPrintHeader? header, DocumentPrintFormat format)
    {
        var typo = BillPrintTypography.For(format);
        var table = new Table
        {
            CellSpacing = 0,
            FontSize = typo.FinePrintFontSize
        };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.4, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        var documentTitleUpper = documentTitle.ToUpperInvariant();
        // The title is upper-cased invariantly, so the match ignores case. "Sales Return" or
        // "credit note" selects the return/adjustment wording; any other title gets the
        // certification wording.
        var declaration = documentTitleUpper.Contains("RETURN") || documentTitleUpper.Contains("DEBIT NOTE") || documentTitleUpper.Contains("CREDIT NOTE")
            ? "Goods returned/adjusted as per party account. Please verify batch, expiry, GST and quantity details immediately."
            : "Certified that the particulars given above are true and correct. Medicines are supplied subject to valid drug licence and applicable GST rules.";
        var row = new TableRow();
        row.Cells.Add(SectionCell(
            Paragraph("Declaration / Terms:", typo.DetailFontSize, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph(declaration, typo.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Left),
            Paragraph("Subject to jurisdiction printed on firm terms, if any. Goods once sold will be accepted only as per pharma return policy.", typo.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Left),
            Paragraph(FirstNonEmpty(header?.Remark1, header?.Remark2, header?.Remarks), typo.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Left)));
        row.Cells.Add(SectionCell(
            TextAlignment.Right,
            Paragraph(JoinNonEmpty("Firm GST: " + firm.GstNo, "PAN: " + firm.Pan), typo.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Right),
            Paragraph(JoinNonEmpty("DL1: " + firm.DlNo1, "DL2: " + firm.DlNo2), typo.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Right),
            Paragraph("Checked By: ____________", typo.FinePrintFontSize, FontWeights.Bold, TextAlignment.Right)));

        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }
    /// <summary>
    /// True when either the IRN or the e-way bill number has non-whitespace text. A null header
    /// makes both checks fail, so the result is false.
    /// </summary>
    private static bool HasEInvoiceComplianceDetails(DocumentPrintHeader? header)
        => !string.IsNullOrWhiteSpace(header?.Irn) || !string.IsNullOrWhiteSpace(header?.EwayBillNo);
}
