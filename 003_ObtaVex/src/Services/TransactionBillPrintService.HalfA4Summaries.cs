/*
 * Builds the footer blocks of half-A4 bills as WPF flow-document tables from a list of bill lines,
 * the firm and party details, the document header and a theme. These blocks are a GST summary
 * grouped by rate, dispatch, savings, retail and trade summary panels, and a nested totals cell.
 * Every builder goes through the same small helpers (TradeTable, TradeCell, TradeGridCell,
 * TradeParagraph), so borders, padding and fonts stay the same across formats. The two savings
 * panels share RetailMrpValue. Each builder returns a new Table or TableCell and changes no shared
 * state.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ClosedXML.Excel;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing.Contracts;
using QRCoder;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Adds one row per distinct GstRate, in ascending order. If IsInterstateGst reports an
    /// interstate sale, all tax goes to IGST; otherwise it is split evenly between CGST and SGST.
    /// For example, a 12% group with 24.00 tax shows 12.00 CGST, 12.00 SGST and 0 IGST. The Total
    /// row splits the gstAmount argument rather than re-summing line GstAmount, so it can differ
    /// from the column sums if the two disagree.
    /// </summary>
    private static Table BuildHalfA4TaxSummary(FirmPrintDetails firm, Party? party, IReadOnlyList<BillPrintLine> lines, decimal gstAmount, HalfA4TradeTheme theme)
    {
        var table = TradeTable(0.68, 0.76, 0.62, 0.62, 0.62);
        var body = new TableRowGroup();
        var summaryHeaderRow = new TableRow();
        summaryHeaderRow.Cells.Add(TradeGridCell("GST SUMMARY", TextAlignment.Left, theme, header: true));
        // The title row spans all five columns declared above, so it sits as one band over the
        // rate grid.
        summaryHeaderRow.Cells[0].ColumnSpan = 5;
        body.Rows.Add(summaryHeaderRow);
        var header = new TableRow();
        foreach (var h in new[] { "Rate", "Taxable", "CGST", "SGST", "IGST" })
            header.Cells.Add(TradeGridCell(h, TextAlignment.Center, theme, header: true));
        body.Rows.Add(header);

        var interstateGst = IsInterstateGst(firm.GstNo, party?.GSTIN);
        // With no lines, no rate rows are added and the table holds only the two header rows and
        // the Total row.
        foreach (var group in lines.GroupBy(line => line.GstRate).OrderBy(g => g.Key))
        {
            var tax = group.Sum(line => line.GstAmount);
            var row = new TableRow();
            // The "0.##" format drops trailing zeros, so 12.00 prints as "12%" and 2.5 as "2.5%".
            row.Cells.Add(TradeGridCell($"{group.Key:0.##}%", TextAlignment.Right, theme, bold: true));
            row.Cells.Add(TradeGridCell(WholesaleMoney(group.Sum(line => line.TaxableAmount)), TextAlignment.Right, theme));
            // Half the tax is passed unrounded, so an odd amount such as 25.01 yields 12.505 for
            // each column, and WholesaleMoney decides how it is displayed.
            row.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? decimal.Zero : tax / 2), TextAlignment.Right, theme));
            row.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? decimal.Zero : tax / 2), TextAlignment.Right, theme));
            row.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? tax : decimal.Zero), TextAlignment.Right, theme));
            body.Rows.Add(row);
        }

        var total = new TableRow();
        total.Cells.Add(TradeGridCell("Total", TextAlignment.Left, theme, bold: true, background: theme.SecondaryBackground));
        total.Cells.Add(TradeGridCell(WholesaleMoney(lines.Sum(line => line.TaxableAmount)), TextAlignment.Right, theme, bold: true, background: theme.SecondaryBackground));
        total.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? decimal.Zero : gstAmount / 2), TextAlignment.Right, theme, bold: true, background: theme.SecondaryBackground));
        total.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? decimal.Zero : gstAmount / 2), TextAlignment.Right, theme, bold: true, background: theme.SecondaryBackground));
        total.Cells.Add(TradeGridCell(WholesaleMoney(interstateGst ? gstAmount : decimal.Zero), TextAlignment.Right, theme, bold: true, background: theme.SecondaryBackground));
        body.Rows.Add(total);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Single full-width cell holding five stacked paragraphs: line and quantity counts, dispatch
    /// route, a storage note, the bank line and signature blanks.
    /// </summary>
    private static Table BuildHalfA4DispatchSummary(FirmPrintDetails firm, IReadOnlyList<BillPrintLine> lines, DocumentPrintHeader header, HalfA4TradeTheme theme)
    {
        var table = TradeTable(1);
        var body = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(TradeCell(TextAlignment.Left, theme.FooterBackground,
            TradeParagraph(
                $"Dispatch check: {lines.Count} items • Qty {FormatQty(lines.Sum(line => line.Qty))} • Free {FormatQty(lines.Sum(line => line.FreeQty))} • Scheme {FormatQty(lines.Sum(line => line.SchemeQty))}",
                7.6,
                FontWeights.Bold,
                TextAlignment.Left,
                theme.DarkText),
            TradeParagraph(
                JoinNonEmpty(
                    $"Through: {FirstNonEmpty([header?.DispatchThrough, header?.Transport, "Self"])}",
                    string.IsNullOrWhiteSpace(header?.ChallanNo) ? null : $"Challan: {header!.ChallanNo}"),
                7.1,
                foreground: theme.DarkText),
            TradeParagraph("Batch and expiry checked. Cold-chain items must be stored as directed.", 7, foreground: theme.DarkText),
            TradeParagraph(BuildBankLine(firm), 7.1, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText),
            TradeParagraph("Receiver: ____________________      Checked by: ____________________", 7.2, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Returns the MRP value of a line. When the conversion factor lies strictly between 0 and 1,
    /// the rate is positive and MRP is more than 1.5 times the rate, the MRP is scaled down by the
    /// factor. For example, Mrp 100, Rate 10, factor 0.1 and Qty 3 give 100 × 0.1 × 3 = 30.
    /// Otherwise the result is Mrp × Qty.
    /// </summary>
    private static decimal RetailMrpValue(BillPrintLine line)
    {
        var baseFactor = line.ConversionFactor > decimal.Zero && line.ConversionFactor < decimal.One && line.Rate > decimal.Zero && line.Mrp > line.Rate * 1.5m
            ? line.ConversionFactor
            : decimal.One;
        return line.Mrp * baseFactor * line.Qty;
    }

    private static Table BuildHalfA4SavingsSummary(IReadOnlyList<BillPrintLine> lines, HalfA4TradeTheme theme)
    {
        var mrpValue = lines.Sum(RetailMrpValue);
        var sellingValue = lines.Sum(line => line.LineTotal);
        // Savings is clamped at zero, so lines sold above their MRP value show 0 rather than a
        // negative amount.
        var estimatedSavings = Math.Max(decimal.Zero, mrpValue - sellingValue);
        // Two star columns in a 0.72 : 1.28 ratio put the accent "YOU SAVED" block in about 36% of
        // the width.
        var table = TradeTable(0.72, 1.28);
        var body = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(TradeCell(TextAlignment.Center, theme.Accent,
            TradeParagraph("YOU SAVED", 8, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground),
            TradeParagraph($"₹ {WholesaleMoney(estimatedSavings)}", WholesaleFirmNameFont, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground)));
        row.Cells.Add(TradeCell(TextAlignment.Left, theme.FooterBackground,
            TradeParagraph(
                $"Items: {lines.Count}    Total quantity: {FormatQty(lines.Sum(line => line.Qty))}",
                7.2,
                FontWeights.SemiBold,
                TextAlignment.Left,
                theme.DarkText),
            TradeParagraph("Thank you for choosing us. Please check medicines and expiry before leaving.", 7.1, foreground: theme.DarkText),
            TradeParagraph("Pharmacist / Receiver: ____________________", 7.1, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Uses the same savings figure as the savings panel, but in a single full-width cell with
    /// larger fonts (10.4 to 11 pt).
    /// </summary>
    private static Table BuildHalfA4RetailSummary(FirmPrintDetails firm, IReadOnlyList<BillPrintLine> lines, HalfA4TradeTheme theme)
    {
        var mrpValue = lines.Sum(RetailMrpValue);
        var sellingValue = lines.Sum(line => line.LineTotal);
        var estimatedSavings = Math.Max(decimal.Zero, mrpValue - sellingValue);
        var table = TradeTable(1);
        var body = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(TradeCell(TextAlignment.Left, theme.FooterBackground,
            TradeParagraph($"Items: {lines.Count}    Qty: {FormatQty(lines.Sum(line => line.Qty))}    Savings: ₹ {WholesaleMoney(estimatedSavings)}", 11, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
            TradeParagraph("Please verify quantity, batch and expiry. Keep medicines away from children and store as directed.", 10.4, foreground: theme.DarkText),
            TradeParagraph(
                JoinNonEmpty(
                    BuildBankLine(firm),
                    "Thank you — get well soon!"),
                WholesaleGridHeaderFont,
                FontWeights.SemiBold,
                TextAlignment.Left,
                theme.DarkText),
            TradeParagraph("Pharmacist: ____________________      Customer: ____________________", 10.4, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Unlike the dispatch panel, the transport list has no "Self" fallback, so the label depends
    /// on FirstNonEmpty's result when both header fields are blank or the header is null.
    /// </summary>
    private static Table BuildHalfA4TradeSummary(FirmPrintDetails firm, IReadOnlyList<BillPrintLine> lines, DocumentPrintHeader header, HalfA4TradeTheme theme)
    {
        var table = TradeTable(1);
        var body = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(TradeCell(TextAlignment.Left, theme.FooterBackground,
            TradeParagraph(
                $"Items: {lines.Count}    Qty: {FormatQty(lines.Sum(line => line.Qty))}    Free: {FormatQty(lines.Sum(line => line.FreeQty))}",
                7.6,
                FontWeights.Bold,
                TextAlignment.Left,
                theme.DarkText),
            TradeParagraph(
                JoinNonEmpty(
                    $"Transport: {FirstNonEmpty([header?.DispatchThrough, header?.Transport])}",
                    BuildBankLine(firm)),
                7.1,
                foreground: theme.DarkText),
            TradeParagraph("Medicines supplied subject to valid drug licence, applicable GST rules and pharma return policy.", 7, foreground: theme.DarkText),
            TradeParagraph("Receiver: ____________________      Authorised Signatory: ____________________", 7.1, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        body.Rows.Add(row);
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Builds the totals ladder as a two-column table nested in one cell. Gross is the sum of Qty ×
    /// Rate, and the grossAmount argument is used only when that sum is zero.
    /// </summary>
    private static TableCell BuildHalfA4TotalsCell(IReadOnlyList<BillPrintLine> lines, decimal grossAmount, decimal discount, decimal gstAmount, decimal netTotal, decimal netPayable, IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments, HalfA4TradeTheme theme)
    {
        var lineGross = lines.Sum(line => line.Qty * line.Rate);
        if (lineGross == decimal.Zero)
        {
            lineGross = grossAmount;
        }

        var taxable = lines.Sum(line => line.TaxableAmount);
        // Line discount is gross minus taxable, clamped at zero. The displayed non-retail discount
        // is the larger of this and the discount argument.
        var lineDiscount = Math.Max(decimal.Zero, lineGross - taxable);
        var discountTotal = Math.Max(decimal.Zero, Math.Max(lineDiscount, discount));
        // Round-off is whatever makes taxable plus GST reach netTotal. For example, taxable 99.60,
        // GST 11.95 and net 112.00 give 0.45.
        var roundOff = netTotal - taxable - gstAmount;
        // Credit adjustments are summed, and the row appears only when the sum is positive.
        var creditTotal = creditAdjustments.Sum(item => item.AdjustedAmount);

        var table = TradeTable(1.08, 0.72);
        var body = new TableRowGroup();
        // The retail branch computes its discount as gross minus the sum of LineTotal, not from
        // taxable. It shows Taxable and GST only for the wellness format and returns early with
        // its own cell.
        if (theme.IsRetail)
        {
            var retailMrpDiscount = lines.Sum(line => line.LineTotal);
            var discountDisplay = Math.Max(decimal.Zero, lineGross - retailMrpDiscount);

            AddHalfA4TotalRow(body, "Gross", lineGross, theme);
            AddHalfA4TotalRow(body, "Discount", discountDisplay, theme);
            if (theme.Format == DocumentPrintFormat.HalfA4RetailWellness)
            {
                AddHalfA4TotalRow(body, "Taxable", taxable, theme);
                AddHalfA4TotalRow(body, "GST", gstAmount, theme);
            }

            // The 0.005 threshold hides round-off smaller than half a paisa, so values like 0.001
            // left over from decimal arithmetic do not print a row.
            if (Math.Abs(roundOff) >= 0.005m)
            {
                AddHalfA4TotalRow(body, "Round off", roundOff, theme);
            }

            if (creditTotal > decimal.Zero)
            {
                AddHalfA4TotalRow(body, "Credit adj.", creditTotal, theme);
            }

            AddHalfA4TotalRow(body, "AMOUNT PAYABLE", netPayable, theme, grand: true);
            table.RowGroups.Add(body);
            var retailCell = TradeCell(TextAlignment.Right, theme.TotalsBackground);
            // Zero padding lets the nested table's own bordered cells fill the totals cell edge to
            // edge.
            retailCell.Padding = new Thickness(0);
            retailCell.Blocks.Add(table);
            return retailCell;
        }

        AddHalfA4TotalRow(body, "Gross", lineGross, theme);
        AddHalfA4TotalRow(body, "Discount", discountTotal, theme);
        AddHalfA4TotalRow(body, "Taxable", taxable, theme);
        AddHalfA4TotalRow(body, "GST", gstAmount, theme);
        if (Math.Abs(roundOff) >= 0.005m)
        {
            AddHalfA4TotalRow(body, "Round off", roundOff, theme);
        }

        if (creditTotal > decimal.Zero)
        {
            AddHalfA4TotalRow(body, "Credit adj.", creditTotal, theme);
        }

        AddHalfA4TotalRow(body, theme.IsRetail ? "AMOUNT PAYABLE" : "NET PAYABLE", netPayable, theme, grand: true);
        table.RowGroups.Add(body);
        var cell = TradeCell(TextAlignment.Right, theme.TotalsBackground);
        cell.Padding = new Thickness(0);
        cell.Blocks.Add(table);
        return cell;
    }

    /// <summary>
    /// Appends a label and amount row to the group. The grand row uses the accent colours, bold
    /// text and larger fonts, and retail themes scale every size up (for example 13/14.5 pt grand
    /// against 10.5/12 pt).
    /// </summary>
    private static void AddHalfA4TotalRow(TableRowGroup group, string label, decimal amount, HalfA4TradeTheme theme, bool grand = false)
    {
        var background = grand ? theme.Accent : theme.TotalsBackground;
        var foreground = grand ? theme.AccentForeground : theme.DarkText;
        var row = new TableRow();
        row.Cells.Add(TradeCell(TextAlignment.Left, background,
            TradeParagraph(label, grand ? (theme.IsRetail ? 13d : 10.5) : (theme.IsRetail ? 11d : 7.4), grand ? FontWeights.Bold : FontWeights.SemiBold, TextAlignment.Left, foreground)));
        row.Cells.Add(TradeCell(TextAlignment.Right, background,
            TradeParagraph(amount.ToString("0.00", CultureInfo.GetCultureInfo("en-IN")), grand ? (theme.IsRetail ? 14.5 : 12) : (theme.IsRetail ? 11.5 : 7.5), grand ? FontWeights.Bold : FontWeights.SemiBold, TextAlignment.Right, foreground)));
        group.Rows.Add(row);
    }

    /// <summary>
    /// Widths are star units, so they are relative: (1.08, 0.72) gives a 60% / 40% split. Zero
    /// CellSpacing makes adjacent cell borders touch.
    /// </summary>
    private static Table TradeTable(params double[] widths)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        foreach (var width in widths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        }

        return table;
    }

    /// <summary>
    /// Wraps the given paragraphs in one bordered cell with the shared border brush and thickness
    /// and a fixed 3.2/2 padding.
    /// </summary>
    private static TableCell TradeCell(TextAlignment alignment, Brush background, params Paragraph[] paragraphs)
    {
        var cell = new TableCell
        {
            TextAlignment = alignment,
            Background = background,
            BorderBrush = HalfA4TradeBorderBrush,
            BorderThickness = HalfA4TradeBorder,
            Padding = new Thickness(3.2, 2, 3.2, 2)
        };
        foreach (var paragraph in paragraphs)
        {
            cell.Blocks.Add(paragraph);
        }

        return cell;
    }

    /// <summary>
    /// Only the three retail formats get an extra inset: 16 for column index 5 and 12 for index 6.
    /// Every other format or column gets 0.
    /// </summary>
    private static double ResolveRetailMidColumnInset(DocumentPrintFormat format, int columnIndex)
    {
        if (format is not (DocumentPrintFormat.HalfA4RetailClean or DocumentPrintFormat.HalfA4RetailWellness or DocumentPrintFormat.HalfA4RetailSavings))
        {
            return 0;
        }

        return columnIndex switch
        {
            5 => 16,
            6 => 12,
            _ => 0
        };
    }

    /// <summary>
    /// Hosts a TextBlock inside a BlockUIContainer so grid text stays on one line and is cut with
    /// an ellipsis instead of wrapping. Header cells take the theme's header font, colour and
    /// background; data cells default to white. Null text becomes an empty string.
    /// </summary>
    private static TableCell TradeGridCell(string text, TextAlignment alignment, HalfA4TradeTheme theme, bool header = false, bool bold = false, Brush? background = null, double extraRightPad = 0, double leftInset = 0)
    {
        var editor = new TextBlock
        {
            Text = text ?? string.Empty,
            TextAlignment = alignment,
            FontSize = header ? theme.GridHeaderFontSize : theme.GridDataFontSize,
            FontWeight = header || bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = header ? theme.GridHeaderForeground : theme.DarkText,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MinHeight = theme.GridRowHeight
        };

        // The left inset given by the caller (extra room for some retail columns) is added to the
        // base 2.0, as extraRightPad is on the right.
        var cellLeftInset = 2.0 + leftInset;
        // Right-aligned text gets 3.2 base padding instead of 2.0, keeping figures off the right
        // border, and extraRightPad adds to either base.
        var rightInset = alignment == TextAlignment.Right ? 3.2 + extraRightPad : 2.0 + extraRightPad;

        return new TableCell(new BlockUIContainer(editor))
        {
            BorderBrush = HalfA4TradeBorderBrush,
            BorderThickness = HalfA4TradeBorder,
            Background = background ?? (header ? theme.GridHeaderBackground : Brushes.White),
            Padding = new Thickness(cellLeftInset, 0.5, rightInset, 0.5)
        };
    }

    /// <summary>
    /// Weight is set on the Run, while size and alignment are set on the Paragraph. Foreground is
    /// set only when given, so otherwise the run inherits it.
    /// </summary>
    private static Paragraph TradeParagraph(string text, double fontSize, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left, Brush? foreground = null)
    {
        var run = new Run(text ?? string.Empty) { FontWeight = weight ?? FontWeights.Normal };
        if (foreground is not null)
        {
            run.Foreground = foreground;
        }

        // Zero margin removes the default flow-document paragraph spacing, so the stacked footer
        // lines stay tight.
        return new Paragraph(run) { FontSize = fontSize, TextAlignment = alignment, Margin = new Thickness(0) };
    }
}
