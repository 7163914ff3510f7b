/*
 * Builds WPF FlowDocument bills for printing. BuildSalesInvoiceDocument and BuildDocument first
 * send the specialised formats to their own builders. Every other format is put together here as a
 * vertical stack of bordered "card" tables: firm header, party block, an optional e-invoice block,
 * the line table, an optional GST summary, the declaration and the footer. MinimumRowsFor sets the
 * minimum row count passed to the line table. It lowers that count as the e-invoice, ship-to and
 * credit-adjustment content takes more of the page. BuildQuotationDocument uses the same stack
 * with a quotation-specific line table.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Sales-invoice entry point. Each builder gets grossSale when it is positive and subTotal
    /// otherwise, with discount and returnDeduction merged into one deduction figure. Example:
    /// grossSale 0, subTotal 1000, discount 50, returnDeduction 20 gives the builder 1000 and 70.
    /// Format checks run in order and the first match returns, so a format only reaches the generic
    /// stack below when none of these tests match.
    /// </summary>
    private static FlowDocument BuildSalesInvoiceDocument(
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
        decimal grossSale,
        decimal returnDeduction,
        decimal creditAdjustment,
        decimal netPayable,
        IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments,
        DocumentPrintFormat format,
        DocumentPrintHeader header)
    {
        // Compact format gets its own builder with the merged totals, netPayable and the credit
        // adjustments.
        if (format == DocumentPrintFormat.CompactWholesale)
        {
            return BuildCompactDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                netPayable,
                header,
                creditAdjustments);
        }

        if (format == DocumentPrintFormat.GstSummary)
        {
            return BuildGstSummaryDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                netPayable,
                header,
                creditAdjustments);
        }

        // The A4 half-page wholesale format is tested before the wider half-A4 trade group and
        // before HalfPageDetailed.
        if (format == DocumentPrintFormat.A4PortraitHalfPageWholesale)
        {
            return BuildA4PortraitHalfPageWholesaleDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                netPayable,
                header,
                creditAdjustments);
        }

        // The half-A4 trade builder also receives the format, because this test covers a group of
        // formats rather than a single value.
        if (IsAdditionalHalfA4TradeFormat(format))
        {
            return BuildAdditionalHalfA4TradeDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                netPayable,
                header,
                creditAdjustments,
                format);
        }

        if (format == DocumentPrintFormat.HalfPageDetailed)
        {
            return BuildHalfPageDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                netPayable,
                header,
                creditAdjustments);
        }

        // Unlike the other builders, the trade full-page builder receives the format and no
        // netPayable figure.
        if (IsTradeFullPageFormat(format))
        {
            return BuildTradeFullPageDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                grossSale > 0m ? grossSale : subTotal,
                discount + returnDeduction,
                gstAmount,
                netTotal,
                format,
                header,
                creditAdjustments);
        }

        // Generic stack for the remaining formats; blocks appear on the page in the order they are
        // added.
        var document = CreateBaseDocument(format);
        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, format)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, format)));
        // The e-invoice block is only added when the header carries compliance details;
        // MinimumRowsFor applies the same test when it reserves space.
        if (HasEInvoiceComplianceDetails(header))
            document.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header)));
        // Only credit adjustments with a positive AdjustedAmount are counted. Each one is treated
        // as an extra footer row, which lowers the line table's minimum rows. Example: three
        // adjustments of which two are positive lower the minimum by 2.
        var creditAdjustmentRows = creditAdjustments.Count(a => a.AdjustedAmount > 0m);
        document.Blocks.Add(WrapInCard(BuildLineTable(lines, MinimumRowsFor(format, header, party, creditAdjustmentRows), format)));
        // The GST summary table is printed only for FullPageDetailed in this generic path.
        if (format == DocumentPrintFormat.FullPageDetailed)
            document.Blocks.Add(WrapInCard(BuildGstSummaryTable(lines, gstAmount, format)));
        document.Blocks.Add(WrapInCard(BuildDeclarationBlock(firm, documentTitle, header, format)));
        // The footer receives the same fallback gross figure and merged deduction as the
        // specialised builders, so totals agree across formats.
        document.Blocks.Add(WrapInCard(BuildBillFooter(
            firm,
            lines,
            grossSale > 0m ? grossSale : subTotal,
            discount + returnDeduction,
            gstAmount,
            netTotal,
            netPayable,
            creditAdjustments,
            format)));
        return document;
    }

    /// <summary>
    /// Entry point for documents without return or credit-note data. netTotal is passed as both net
    /// total and net payable, and credit adjustments are an empty array. The exception is the trade
    /// full-page builder, which receives null for them instead.
    /// </summary>
    private static FlowDocument BuildDocument(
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
        DocumentPrintFormat format,
        DocumentPrintHeader header)
    {
        if (format == DocumentPrintFormat.CompactWholesale)
        {
            return BuildCompactDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                netTotal,
                header,
                Array.Empty<SalesInvoiceCreditAdjustment>());
        }

        if (format == DocumentPrintFormat.GstSummary)
        {
            return BuildGstSummaryDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                netTotal,
                header,
                Array.Empty<SalesInvoiceCreditAdjustment>());
        }

        if (format == DocumentPrintFormat.A4PortraitHalfPageWholesale)
        {
            return BuildA4PortraitHalfPageWholesaleDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                netTotal,
                header,
                Array.Empty<SalesInvoiceCreditAdjustment>());
        }

        if (IsAdditionalHalfA4TradeFormat(format))
        {
            return BuildAdditionalHalfA4TradeDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                netTotal,
                header,
                Array.Empty<SalesInvoiceCreditAdjustment>(),
                format);
        }

        if (format == DocumentPrintFormat.HalfPageDetailed)
        {
            return BuildHalfPageDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                netTotal,
                header,
                Array.Empty<SalesInvoiceCreditAdjustment>());
        }

        if (IsTradeFullPageFormat(format))
        {
            return BuildTradeFullPageDocument(
                firm,
                documentTitle,
                documentNo,
                documentDate,
                party,
                lines,
                subTotal,
                discount,
                gstAmount,
                netTotal,
                format,
                header,
                null);
        }

        // Same generic stack as the sales path. With no credit adjustments, MinimumRowsFor is
        // called without footer extra rows.
        var document = CreateBaseDocument(format);
        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, format)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, format)));
        if (HasEInvoiceComplianceDetails(header))
            document.Blocks.Add(WrapInCard(BuildEInvoiceComplianceBlock(header)));
        document.Blocks.Add(WrapInCard(BuildLineTable(lines, MinimumRowsFor(format, header, party), format)));
        if (format == DocumentPrintFormat.FullPageDetailed)
            document.Blocks.Add(WrapInCard(BuildGstSummaryTable(lines, gstAmount, format)));
        document.Blocks.Add(WrapInCard(BuildDeclarationBlock(firm, documentTitle, header, format)));
        // The footer gets netTotal twice, so the payable line matches the net total.
        document.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, subTotal, discount, gstAmount, netTotal, netTotal, Array.Empty<SalesInvoiceCreditAdjustment>(), format)));
        return document;
    }

    /// <summary>
    /// Arial throughout. Base font is 8.0 for CompactWholesale, 8.8 for HalfPageDetailed and 9.2
    /// for every other format. Padding follows IsHalfPageFormat. An infinite ColumnWidth keeps the
    /// content in a single column across the page instead of letting the FlowDocument split it into
    /// columns.
    /// </summary>
    private static FlowDocument CreateBaseDocument(DocumentPrintFormat format = DocumentPrintFormat.HalfPageDetailed)
    {
        return new FlowDocument
        {
            FontFamily = new FontFamily("Arial"),
            FontSize = format == DocumentPrintFormat.CompactWholesale ? 8.0 :
                format == DocumentPrintFormat.HalfPageDetailed ? 8.8 : 9.2,
            PagePadding = IsHalfPageFormat(format) ? HalfPageBillPadding : FullPageBillPadding,
            ColumnWidth = double.PositiveInfinity,
        };
    }

    /// <summary>
    /// Starts from the format's typography minimum. Half-page formats return it unchanged.
    /// Otherwise an e-invoice block takes 10 rows when a signed QR is present or 3 without one, a
    /// distinct ship-to takes 5, and each footer extra row takes 1. Negative extras count as 0 and
    /// the result never drops below 8. Example: a base of 24 with a signed QR, a distinct ship-to
    /// and 2 credit rows gives 24-10-5-2 = 7, raised to 8.
    /// </summary>
    private static int MinimumRowsFor(DocumentPrintFormat format, DocumentPrintHeader? header = null, Party? party = null, int footerExtraRows = 0)
    {
        var rows = BillPrintTypography.For(format).MinimumLineRows;
        if (IsHalfPageFormat(format))
            return rows;

        if (HasEInvoiceComplianceDetails(header))
            rows -= string.IsNullOrWhiteSpace(header?.SignedQr) ? 3 : 10;

        if (HasDistinctShipTo(party, header))
            rows -= 5;

        rows -= Math.Max(0, footerExtraRows);
        return Math.Max(8, rows);
    }

    /// <summary>
    /// Wraps a section in a one-column, one-cell outer table whose cell supplies the border, panel
    /// background and padding. The 2-unit bottom margin separates consecutive cards.
    /// </summary>
    private static Table WrapInCard(Table innerTable)
    {
        var card = new Table
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 2),
        };
        card.Columns.Add(new TableColumn());

        var outerRowGroup = new TableRowGroup();
        var outerRow = new TableRow();

        var cell = new TableCell(innerTable)
        {
            BorderBrush = BorderBrushColor,
            BorderThickness = CardBorder,
            Background = PanelBackgroundBrush,
            Padding = CardPadding,
        };

        outerRow.Cells.Add(cell);
        outerRowGroup.Rows.Add(outerRow);
        card.RowGroups.Add(outerRowGroup);
        return card;
    }

    /// <summary>
    /// A null format falls back to the enum's default value for typography. The two star columns
    /// split 1.25:1, so the firm column gets about 56% of the width.
    /// </summary>
    private static Table BuildFirmHeader(FirmPrintDetails firm, string documentTitle, DocumentPrintFormat? format = null)
    {
        var typography = BillPrintTypography.For(format.GetValueOrDefault());

        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1.25, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });

        var rowGroup = new TableRowGroup { Background = HeaderBackgroundBrush };
        var row = new TableRow();
        // Left cell: firm name, address and contact line. Contact parts with blank values are
        // dropped before joining.
        row.Cells.Add(SectionCell(
            Paragraph(firm.Name, typography.FirmNameSize, FontWeights.Bold, TextAlignment.Left, FirmNameBrush),
            Paragraph(firm.FormattedAddress, typography.DetailFontSize, FontWeights.SemiBold),
            Paragraph(BuildFirmContactLine(firm), typography.FinePrintFontSize, FontWeights.SemiBold)));

        // Right cell, centred: title, PAN, GST and licence lines. The licence and FSSAI/MSME lines
        // only include the numbers that are present. The printed time comes from DateTime.Now when
        // the document is built, not from documentDate.
        row.Cells.Add(SectionCell(TextAlignment.Center,
            Paragraph(documentTitle, typography.DocTitleSize, FontWeights.Bold, TextAlignment.Center, DarkTextBrush),
            LabeledLine("PAN", firm.Pan, TextAlignment.Center, typography.DetailFontSize),
            LabeledLine("GST", FormatGstDisplay(firm), TextAlignment.Center, typography.DetailFontSize),
            Paragraph(JoinNonEmpty(
                    string.IsNullOrWhiteSpace(firm.DlNo1) ? null : $"DL 1: {firm.DlNo1}",
                    string.IsNullOrWhiteSpace(firm.DlNo2) ? null : $"DL 2: {firm.DlNo2}"),
                typography.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Center),
            Paragraph(JoinNonEmpty(
                    string.IsNullOrWhiteSpace(firm.FssaiNo) ? null : $"FSSAI: {firm.FssaiNo}",
                    string.IsNullOrWhiteSpace(firm.MsmeNo) ? null : $"MSME: {firm.MsmeNo}"),
                typography.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Center),
            Paragraph($"Time: {DateTime.Now:HH:mm:ss}", typography.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Center)));

        rowGroup.Rows.Add(row);
        table.RowGroups.Add(rowGroup);
        return table;
    }

    /// <summary>
    /// Each phone or email is labelled only when non-blank, so missing values leave no empty label
    /// behind.
    /// </summary>
    private static string BuildFirmContactLine(FirmPrintDetails firm)
    {
        return JoinNonEmpty(
            string.IsNullOrWhiteSpace(firm.Mobile) ? null : $"Phone 1: {firm.Mobile}",
            string.IsNullOrWhiteSpace(firm.Phone2) ? null : $"Phone 2: {firm.Phone2}",
            string.IsNullOrWhiteSpace(firm.Email) ? null : $"Email: {firm.Email}");
    }

    /// <summary>
    /// The GST number is shown with its status label in parentheses when both exist, or alone when
    /// there is no label. Without a number, the label or an empty string is shown.
    /// </summary>
    private static string FormatGstDisplay(FirmPrintDetails firm)
    {
        if (!string.IsNullOrWhiteSpace(firm.GstNo))
            return string.IsNullOrWhiteSpace(firm.GstStatusLabel) ? firm.GstNo : $"{firm.GstNo} ({firm.GstStatusLabel})";
        return firm.GstStatusLabel ?? string.Empty;
    }

    /// <summary>
    /// Three columns split 1.55:0.95:1.0. Left is bill-to and ship-to, middle is tax IDs and
    /// reference numbers, right is document number, dates and transport or e-invoice references.
    /// party is accessed null-conditionally throughout.
    /// </summary>
    private static Table BuildPartyBlock(
        Party party,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        DocumentPrintHeader? header = null,
        DocumentPrintFormat? format = null)
    {
        var typography = BillPrintTypography.For(format.GetValueOrDefault());
        // PrintName is preferred over Name when it is not blank. HasDistinctShipTo uses the same
        // rule, so the two stay consistent.
        var billToName = string.IsNullOrWhiteSpace(party?.PrintName) ? party?.Name : party?.PrintName;
        // The bill-to address joins the three address lines and Address. HasDistinctShipTo
        // compares the ship-to address against this same joined string.
        var billToAddress = JoinNonEmpty(party?.AddressLine1, party?.AddressLine2, party?.AddressLine3, party?.Address);
        var numberLabel = ResolveDocumentNumberLabel(documentTitle);

        var companyTable = new Table { CellSpacing = 0 };
        companyTable.Columns.Add(new TableColumn { Width = new GridLength(1.55, GridUnitType.Star) });
        companyTable.Columns.Add(new TableColumn { Width = new GridLength(0.95, GridUnitType.Star) });
        companyTable.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });

        var shipToName = FirstNonEmpty(header?.ShipToName);
        var hasDistinctShipTo = HasDistinctShipTo(party, header);

        // The "Phone:" and "DL:" strings are always non-empty even when their values are missing,
        // so that line always prints with its labels.
        var billToLines = new List<Paragraph>
        {
            Paragraph("BILL TO", typography.PartyNameSize - 1.2, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph(FirstNonEmpty(billToName, "-"), typography.PartyNameSize, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph(billToAddress, typography.DetailFontSize, FontWeights.SemiBold),
            Paragraph(JoinNonEmpty(party?.City?.Name, party?.PinCode), typography.DetailFontSize, FontWeights.SemiBold),
            Paragraph(JoinNonEmpty(
                    $"Phone: {FirstNonEmpty(party?.Mobile, party?.Phone, party?.Phone1)}",
                    $"DL: {party?.DrugLicenseNumber}"),
                typography.FinePrintFontSize,
                FontWeights.SemiBold),
        };
        // header! is only reached here when HasDistinctShipTo returned true, which needs a
        // non-blank ship-to name or address on header.
        if (hasDistinctShipTo)
        {
            // A small blank paragraph spaces the ship-to group from the bill-to group.
            billToLines.Add(Paragraph(" ", 4));
            billToLines.Add(Paragraph("SHIP TO", typography.PartyNameSize - 1.2, FontWeights.Bold, TextAlignment.Left, DarkTextBrush));
            billToLines.Add(Paragraph(FirstNonEmpty(shipToName, "-"), typography.PartyNameSize, FontWeights.Bold, TextAlignment.Left, DarkTextBrush));
            billToLines.Add(Paragraph(FirstNonEmpty(header!.ShipToAddress), typography.DetailFontSize, FontWeights.SemiBold));
            billToLines.Add(Paragraph(
                JoinNonEmpty(
                    header!.ShipToPlace,
                    string.IsNullOrEmpty(header!.ShipToGstin) ? null : $"GSTIN: {header!.ShipToGstin}"),
                typography.FinePrintFontSize,
                FontWeights.SemiBold));
        }
        else
        {
            // When the ship-to matches the bill-to or is absent, a single fine-print line replaces
            // the whole ship-to group.
            billToLines.Add(Paragraph("Ship To: Same as Bill To", typography.FinePrintFontSize, FontWeights.SemiBold));
        }

        var rowGroup = new TableRowGroup();
        var companyRow = new TableRow();

        companyRow.Cells.Add(SectionCell(billToLines.ToArray()));

        // Dated references pair each number with its date through FormatDatedReference. The remark
        // shows the first non-empty of Remark1, Remark2 and Remarks.
        companyRow.Cells.Add(SectionCell(
            LabeledLine("GST No.", party?.GSTIN, TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("PAN No.", party?.PanNumber, TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Party Bill", FormatDatedReference(header?.PartyBillNo, header?.PartyBillDate), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Order", FormatDatedReference(header?.OrderNo, header?.OrderDate), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Challan", FormatDatedReference(header?.ChallanNo, header?.ChallanDate), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Remark", FirstNonEmpty(header?.Remark1, header?.Remark2, header?.Remarks), TextAlignment.Left, typography.DetailFontSize)));

        // Dates use dd-MM-yyyy with the invariant culture so output does not depend on machine
        // locale. The e-way validity also includes HH:mm. The number label comes from the document
        // title.
        companyRow.Cells.Add(SectionCell(
            LabeledLine(numberLabel, documentNo, TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Date", documentDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Due Date", header?.DueDate?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Bill Type", header?.BillType, TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Transport", FirstNonEmpty(header?.Transport, header?.DispatchThrough), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Ordered By", header?.OrderedBy, TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("IRN", FormatLongPrintIdentifier(header?.Irn, 16), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("Ack", FormatDatedReference(header?.AckNo, header?.AckDate), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("E-Way Bill", FormatDatedReference(header?.EwayBillNo, header?.EwayBillDate), TextAlignment.Left, typography.DetailFontSize),
            LabeledLine("EWB Valid", header?.EwayValidUpto?.ToString("dd-MM-yyyy HH:mm", CultureInfo.InvariantCulture), TextAlignment.Left, typography.DetailFontSize)));
        rowGroup.Rows.Add(companyRow);
        companyTable.RowGroups.Add(rowGroup);
        return companyTable;
    }

    /// <summary>
    /// Ship-to counts as distinct when either its name or its address is non-blank and differs from
    /// the bill-to value. The comparison ignores case but is otherwise exact, so a difference in
    /// spacing or punctuation still counts. This decides both the ship-to section here and the
    /// 5-row reduction in MinimumRowsFor.
    /// </summary>
    private static bool HasDistinctShipTo(Party? party, DocumentPrintHeader? header)
    {
        var billTo = !string.IsNullOrWhiteSpace(party?.PrintName) ? party?.PrintName : party?.Name;
        var billToAddress = JoinNonEmpty(party?.AddressLine1, party?.AddressLine2, party?.AddressLine3, party?.Address);
        return (!string.IsNullOrWhiteSpace(header?.ShipToName) &&
                !string.Equals(header!.ShipToName, billTo, StringComparison.OrdinalIgnoreCase))
            || (!string.IsNullOrWhiteSpace(header?.ShipToAddress) &&
                !string.Equals(header!.ShipToAddress, billToAddress, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Matches keywords in the upper-cased title, and the first match wins. "PURCHASE ORDER" gives
    /// "Order No.", and a title with both ORDER and CHALLAN also gives "Order No.". "SALES RETURN"
    /// gives "CN No." and "PURCHASE RETURN" gives "DN No.". Any title with no keyword falls back to
    /// "Invoice No.".
    /// </summary>
    private static string ResolveDocumentNumberLabel(string documentTitle)
    {
        var title = documentTitle.ToUpperInvariant();
        if (title.Contains("QUOTATION"))
            return "Quotation No.";
        if (title.Contains("ORDER"))
            return "Order No.";
        if (title.Contains("CHALLAN"))
            return "Challan No.";
        if (title.Contains("CREDIT NOTE") || title.Contains("SALES RETURN"))
            return "CN No.";
        if (title.Contains("DEBIT NOTE") || title.Contains("PURCHASE RETURN"))
            return "DN No.";
        return "Invoice No.";
    }

    /// <summary>
    /// Quotations skip format dispatch and the e-invoice block. They always include the GST
    /// summary, use the quotation line table, and print netTotal as the payable amount with no
    /// credit adjustments.
    /// </summary>
    private static FlowDocument BuildQuotationDocument(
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
        DocumentPrintFormat format,
        DocumentPrintHeader header)
    {
        var document = CreateBaseDocument(format);
        document.Blocks.Add(WrapInCard(BuildFirmHeader(firm, documentTitle, format)));
        document.Blocks.Add(WrapInCard(BuildPartyBlock(party, documentTitle, documentNo, documentDate, header, format)));
        document.Blocks.Add(WrapInCard(BuildQuotationLineTable(lines, MinimumRowsFor(format, header, party), format)));
        document.Blocks.Add(WrapInCard(BuildGstSummaryTable(lines, gstAmount, format)));
        document.Blocks.Add(WrapInCard(BuildDeclarationBlock(firm, documentTitle, header, format)));
        document.Blocks.Add(WrapInCard(BuildBillFooter(firm, lines, subTotal, discount, gstAmount, netTotal, netTotal, Array.Empty<SalesInvoiceCreditAdjustment>(), format)));
        return document;
    }
}
