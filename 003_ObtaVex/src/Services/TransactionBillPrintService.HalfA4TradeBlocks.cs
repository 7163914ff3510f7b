/*
 * Builds the WPF flow-document tables that make up a half-A4 trade bill: a firm header, a meta
 * band with party and document details, the item grid padded with blank rows, an amount-in-words
 * band, and a footer with a summary and totals. Each builder returns its own standalone Table, and
 * the layout is picked by the print format, read either from theme.Format or from an explicit
 * format argument. The HalfA4TradeTheme passed to every builder supplies the colours, column
 * widths, grid row height and the retail/wholesale switch. Every builder goes through the partial
 * class's shared TradeTable, TradeCell, TradeParagraph, JoinNonEmpty and FirstNonEmpty helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using ObtaVex.Models.DTOs;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Builds a single-row header whose cells depend on the format. GstPro gets one centred firm
    /// block. Dispatch and Wellness get an accent badge, the firm cell and a title cell. Savings
    /// gets the firm cell and then an accent title. Any other format gets the firm cell and a title
    /// cell with a copy caption.
    /// </summary>
    private static Table BuildHalfA4TradeHeader(
        FirmPrintDetails firm,
        string documentTitle,
        HalfA4TradeTheme theme)
    {
        var header = TradeTable(theme.HeaderWidths);
        var group = new TableRowGroup();
        var row = new TableRow();

        if (theme.Format == DocumentPrintFormat.HalfA4WholesaleGstPro)
        {
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.HeaderBackground,
                TradeParagraph(firm.Name, 17.5, FontWeights.Bold, TextAlignment.Center, theme.HeaderForeground),
                TradeParagraph(JoinNonEmpty(firm.FormattedAddress, $"Phone: {FirstNonEmpty(firm.Mobile, firm.Phone2)}"), 7.4, FontWeights.Normal, TextAlignment.Center, theme.HeaderForeground),
                TradeParagraph(JoinNonEmpty($"GSTIN: {firm.GstNo}", $"DL: {firm.DlNo1}", firm.DlNo2), 7.4, FontWeights.SemiBold, TextAlignment.Center, theme.HeaderForeground)));
            // GstPro adds only one cell, so it is set to span two columns and covers the width
            // that the other formats split between a firm cell and a title cell.
            row.Cells[0].ColumnSpan = 2;
        }
        else if (theme.Format == DocumentPrintFormat.HalfA4WholesaleDispatch)
        {
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.Accent,
                TradeParagraph("TRADE", 9.0, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground),
                TradeParagraph("DESPATCH", 10.5, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground)));
            row.Cells.Add(BuildTradeFirmCell(firm, theme, TextAlignment.Left));
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.HeaderBackground,
                TradeParagraph(documentTitle, 11.5, FontWeights.Bold, TextAlignment.Center, theme.HeaderForeground),
                TradeParagraph("BATCH • SCHEME • EXPIRY", 6.8, FontWeights.SemiBold, TextAlignment.Center, theme.HeaderForeground)));
        }
        else if (theme.Format == DocumentPrintFormat.HalfA4RetailWellness)
        {
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.Accent,
                TradeParagraph("Rx", 20, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground)));
            row.Cells.Add(BuildTradeFirmCell(firm, theme, TextAlignment.Left));
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.HeaderBackground,
                TradeParagraph("CARE BILL", 11, FontWeights.Bold, TextAlignment.Center, theme.HeaderForeground),
                TradeParagraph(documentTitle, 7.2, FontWeights.SemiBold, TextAlignment.Center, theme.HeaderForeground)));
        }
        else if (theme.Format == DocumentPrintFormat.HalfA4RetailSavings)
        {
            row.Cells.Add(BuildTradeFirmCell(firm, theme, TextAlignment.Left));
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.Accent,
                TradeParagraph("SMART", 10.0, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground),
                TradeParagraph("SAVINGS BILL", 12.5, FontWeights.Bold, TextAlignment.Center, theme.AccentForeground),
                TradeParagraph(documentTitle, 6.8, FontWeights.SemiBold, TextAlignment.Center, theme.AccentForeground)));
        }
        else
        {
            // In this fallback branch, retail formats centre the firm block and use a larger title
            // with a "CUSTOMER COPY" caption. Wholesale formats left-align the firm block and use
            // smaller type with an "OBTAVEX COPY" caption.
            row.Cells.Add(BuildTradeFirmCell(firm, theme, theme.IsRetail ? TextAlignment.Center : TextAlignment.Left));
            row.Cells.Add(TradeCell(
                TextAlignment.Center,
                theme.HeaderBackground,
                TradeParagraph(documentTitle, theme.IsRetail ? 15 : 13.5, FontWeights.Bold, TextAlignment.Center, theme.HeaderForeground),
                TradeParagraph(theme.IsRetail ? "CUSTOMER COPY" : "OBTAVEX COPY", theme.IsRetail ? 9.5 : 7.2, FontWeights.SemiBold, TextAlignment.Center, theme.HeaderForeground)));
        }

        group.Rows.Add(row);
        header.RowGroups.Add(group);
        return header;
    }

    /// <summary>
    /// Builds the firm block as four stacked paragraphs: name, address, contact, and tax/licence
    /// numbers. Retail themes use larger fonts throughout. The FSSAI part is passed as null when
    /// the number is blank, so no bare "FSSAI:" label is built.
    /// </summary>
    private static TableCell BuildTradeFirmCell(FirmPrintDetails firm, HalfA4TradeTheme theme, TextAlignment alignment)
    {
        return TradeCell(
            alignment,
            theme.FirmBackground,
            TradeParagraph(firm.Name, theme.IsRetail ? 21 : 17, FontWeights.Bold, alignment, theme.DarkText),
            TradeParagraph(JoinNonEmpty(firm.AddressLine1, firm.AddressLine2, firm.AddressLine3, firm.CityName, firm.Pin), theme.IsRetail ? WholesaleGridHeaderFont : 7.2, default, alignment, theme.DarkText),
            TradeParagraph(JoinNonEmpty($"Phone: {FirstNonEmpty(firm.Mobile, firm.Phone2)}", firm.Email), theme.IsRetail ? 10.4 : 7.1, default, alignment, theme.DarkText),
            TradeParagraph(JoinNonEmpty($"GSTIN: {firm.GstNo}", $"DL: {firm.DlNo1}", firm.DlNo2, string.IsNullOrWhiteSpace(firm.FssaiNo) ? null : $"FSSAI: {firm.FssaiNo}"), theme.IsRetail ? 10.4 : 7.1, FontWeights.SemiBold, alignment, theme.DarkText));
    }

    /// <summary>
    /// Builds a two-column band with the party (customer, or bill-to and ship-to) on the left and
    /// the document number, date and references on the right. The party may be null, so every
    /// access to it is null-conditional.
    /// </summary>
    private static Table BuildHalfA4TradeMetaBand(
        FirmPrintDetails firm,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        Party party,
        DocumentPrintHeader? header,
        HalfA4TradeTheme theme)
    {
        var table = TradeTable([1.25, 0.82]);
        var group = new TableRowGroup();
        var row = new TableRow();
        // The header's patient name wins over the party's print name, then its name. If all of
        // these are blank, "Walk-in Customer" is shown, so the name line is never empty.
        var partyName = FirstNonEmpty(header?.PatientName, party?.PrintName, party?.Name, "Walk-in Customer");
        // A patient place from the header replaces the whole joined party address rather than
        // being added to it.
        var partyAddress = FirstNonEmpty(header?.PatientPlace, JoinNonEmpty(party?.AddressLine1, party?.AddressLine2, party?.AddressLine3, party?.Address, party?.City?.Name, party?.PinCode));
        var partyMobile = FirstNonEmpty(header?.PatientMobile, party?.Mobile, party?.Phone, party?.Phone1);
        // The GSTIN and DL labels are built only when their numbers are present. The second
        // licence number is passed through as it stands.
        var partyTax = JoinNonEmpty(string.IsNullOrWhiteSpace(party?.GSTIN) ? null : $"GSTIN: {party.GSTIN}", string.IsNullOrWhiteSpace(party?.DrugLicenseNumber) ? null : $"DL: {party.DrugLicenseNumber}", party?.DrugLicenseNumber2);
        // Retail layouts show a patient-style block with "-" standing in for a missing place,
        // mobile, code or doctor.
        if (theme.IsRetail)
        {
            row.Cells.Add(TradeCell(
                TextAlignment.Left,
                theme.PartyBackground,
                TradeParagraph("CUSTOMER", WholesaleTaxGridHeaderFont, FontWeights.Bold, TextAlignment.Left, theme.MutedText),
                TradeParagraph($"Patient Name: {partyName}", 13.5, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                TradeParagraph($"Place: {FirstNonEmpty(partyAddress, "-")}", WholesaleGridHeaderFont, default, TextAlignment.Left, theme.DarkText),
                TradeParagraph(JoinNonEmpty($"Mobile: {FirstNonEmpty(partyMobile, "-")}", $"Code: {FirstNonEmpty(header?.PatientCode, "-")}"), WholesaleGridHeaderFont, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText),
                TradeParagraph($"Doctor Name: {FirstNonEmpty(header?.DoctorName, "-")}", 10.8, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        }
        else
        {
            // The wholesale address is joined from the party alone and ignores PatientPlace,
            // unlike partyAddress above.
            var shipPartyAddress = JoinNonEmpty(party?.AddressLine1, party?.AddressLine2, party?.AddressLine3, party?.Address, party?.City?.Name, party?.PinCode);
            var shipToName = FirstNonEmpty(header?.ShipToName);
            // A separate ship-to block appears only when a ship-to name exists and differs from
            // the bill-to name ignoring case. For example, "ABC Pharma" against "abc pharma" shows
            // a single block.
            var showDistinctShipTo = !string.IsNullOrWhiteSpace(shipToName) &&
                !string.Equals(shipToName, partyName, StringComparison.OrdinalIgnoreCase);
            var shipToAddress = FirstNonEmpty(header?.ShipToAddress, header?.ShipToPlace);
            var shipToTax = JoinNonEmpty(string.IsNullOrWhiteSpace(header?.ShipToGstin) ? null : $"GSTIN: {header.ShipToGstin}", string.IsNullOrWhiteSpace(header?.ShipToPlace) ? null : header.ShipToPlace);
            // With both blocks in one cell, the fonts shrink (name 9.4 instead of 10.2) so the
            // eight paragraphs fit in the band.
            if (showDistinctShipTo)
            {
                row.Cells.Add(TradeCell(
                    TextAlignment.Left,
                    theme.PartyBackground,
                    TradeParagraph("BILL TO", 6.8, FontWeights.Bold, TextAlignment.Left, theme.MutedText),
                    TradeParagraph(partyName, 9.4, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(shipPartyAddress, 6.8, default, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(partyTax, 6.7, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText),
                    TradeParagraph("SHIP TO", 6.8, FontWeights.Bold, TextAlignment.Left, theme.MutedText),
                    TradeParagraph(shipToName, 9.0, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(shipToAddress, 6.8, default, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(shipToTax, 6.7, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
            }
            else
            {
                row.Cells.Add(TradeCell(
                    TextAlignment.Left,
                    theme.PartyBackground,
                    TradeParagraph("BILL TO", 6.8, FontWeights.Bold, TextAlignment.Left, theme.MutedText),
                    TradeParagraph(partyName, 10.2, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(shipPartyAddress, 7.2, default, TextAlignment.Left, theme.DarkText),
                    TradeParagraph(partyTax, 7.1, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
            }
        }

        // When the header has no bill type, the document is labelled SALE for retail and CREDIT
        // for wholesale.
        var paymentType = FirstNonEmpty(header?.BillType, theme.IsRetail ? "SALE" : "CREDIT");
        if (theme.IsRetail)
        {
            // The two blank paragraphs are drawn in the background colour, so they only push the
            // number and date lines down to sit level with the taller customer block.
            row.Cells.Add(TradeCell(
                TextAlignment.Left,
                theme.DocumentBackground,
                TradeParagraph(" ", 12, default, TextAlignment.Left, theme.DocumentBackground),
                TradeParagraph(" ", 12, default, TextAlignment.Left, theme.DocumentBackground),
                TradeParagraph(ResolveDocumentNumberLabel(documentTitle) + " " + documentNo, 13, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                TradeParagraph($"Date: {documentDate:dd/MM/yyyy}    Type: {paymentType}", 11, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText)));
        }
        else
        {
            // The wholesale document cell adds a due-date/order line and a challan/dispatch line.
            // Each part is dropped when its source is blank, and "Through" takes DispatchThrough
            // first, then Transport.
            row.Cells.Add(TradeCell(
                TextAlignment.Left,
                theme.DocumentBackground,
                TradeParagraph(ResolveDocumentNumberLabel(documentTitle) + " " + documentNo, 9.4, FontWeights.Bold, TextAlignment.Left, theme.DarkText),
                TradeParagraph($"Date: {documentDate:dd/MM/yyyy}    Type: {paymentType}", 7.5, FontWeights.SemiBold, TextAlignment.Left, theme.DarkText),
                TradeParagraph(JoinNonEmpty(header?.DueDate is { } dueDate ? $"Due: {dueDate:dd/MM/yyyy}" : null, string.IsNullOrWhiteSpace(header?.OrderNo) ? null : $"Order: {FormatDatedReference(header.OrderNo, header.OrderDate)}"), 7.1, default, TextAlignment.Left, theme.DarkText),
                TradeParagraph(JoinNonEmpty(string.IsNullOrWhiteSpace(header?.ChallanNo) ? null : $"Challan: {FormatDatedReference(header.ChallanNo, header.ChallanDate)}", string.IsNullOrWhiteSpace(FirstNonEmpty(header?.DispatchThrough, header?.Transport)) ? null : $"Through: {FirstNonEmpty(header?.DispatchThrough, header?.Transport)}"), 7.1, default, TextAlignment.Left, theme.DarkText)));
        }

        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Builds the item grid. It adds a heading row, then one row per line through
    /// AppendLinesWithReturnSection, which also receives a factory for the "Return Items" heading
    /// row. Blank rows are then added up to the target count so the grid keeps a steady height.
    /// </summary>
    private static Table BuildHalfA4TradeLineTable(
        IReadOnlyList<BillPrintLine> lines,
        DocumentPrintFormat format,
        HalfA4TradeTheme theme)
    {
        var definition = HalfA4LineDefinition.For(format);
        var targetRows = ResolveHalfA4TargetDataRows(theme, definition.MinimumRows, lines.Count);
        var table = TradeTable(definition.Widths);
        var group = new TableRowGroup();
        var heading = new TableRow();
        for (var index = 0; index < definition.Headings.Length; index++)
        {
            // If the definition lists fewer alignments than headings, the remaining heading cells
            // fall back to centred.
            var alignment = index < definition.Alignments.Length
                ? definition.Alignments[index]
                : TextAlignment.Center;
            heading.Cells.Add(TradeGridCell(
                definition.Headings[index],
                alignment,
                theme,
                header: true,
                leftInset: ResolveRetailMidColumnInset(format, index)));
        }

        group.Rows.Add(heading);
        // The serial is captured by the row factory and increases each time a row is built. It
        // therefore follows the order in which AppendLinesWithReturnSection calls the factory, not
        // the position in lines.
        var serial = 1;
        AppendLinesWithReturnSection(
            group,
            lines,
            line =>
            {
                var cells = GetHalfA4TradeLineCells(line, serial++, format);
                var row = new TableRow();
                for (var index = 0; index < cells.Length; index++)
                {
                    row.Cells.Add(TradeGridCell(
                        cells[index].Text,
                        cells[index].Alignment,
                        theme,
                        bold: cells[index].Bold,
                        background: line.IsReturnLine ? theme.ReturnBackground : null,
                        leftInset: ResolveRetailMidColumnInset(format, index)));
                }

                return row;
            },
            () => CreateSectionHeadingRow("Return Items", definition.Headings.Length, 8));
        // Padding starts at lines.Count, so no blank rows are added when the target is at or below
        // the number of lines.
        for (var index = lines.Count; index < targetRows; index++)
        {
            var row = new TableRow();
            for (var column = 0; column < definition.Headings.Length; column++)
            {
                row.Cells.Add(TradeGridCell(
                    string.Empty,
                    TextAlignment.Left,
                    theme,
                    leftInset: ResolveRetailMidColumnInset(format, column)));
            }

            group.Rows.Add(row);
        }

        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Works out how many data rows the grid should show. The content height is the fixed half-page
    /// height minus the theme's top and bottom padding. A fixed allowance (295 retail, 260
    /// wholesale) is then subtracted for the other bands. The rows that fit are floor(available /
    /// row height) minus one for the heading row. For example, if 520 remains before the allowance,
    /// wholesale leaves 260. With a 13-point row height that gives 20 - 1 = 19 rows; a minimum of 8
    /// caps this at 8 + 4 = 12, and 15 lines would still raise it to 15.
    /// </summary>
    private static int ResolveHalfA4TargetDataRows(HalfA4TradeTheme theme, int configuredMinimum, int lineCount)
    {
        const double pageHeight = 560.7642857142857;
        var padding = theme.IsRetail ? RetailHalfPageBillPadding : BillPagePadding;
        var contentHeight = pageHeight - padding.Top - padding.Bottom;
        var chrome = theme.IsRetail ? 295d : 260d;
        // The floor of (minimum + 1) row heights means fitted can never drop below the configured
        // minimum, even when the bands leave little room.
        var available = Math.Max(theme.GridRowHeight * (configuredMinimum + 1), contentHeight - chrome);
        // Math.Max(1, …) keeps a zero or tiny row height from dividing by zero or giving a huge
        // count.
        var fitted = (int)Math.Floor(available / Math.Max(1, theme.GridRowHeight)) - 1;
        return Math.Max(Math.Min(Math.Max(configuredMinimum, fitted), configuredMinimum + 4), lineCount);
    }

    /// <summary>
    /// Maps one bill line to the grid cells for the given format. The cell order must line up with
    /// the headings from HalfA4LineDefinition.For for that format, because the grid pairs them only
    /// by position. Expiry is blanked when InventoryLabelSettings.ShowExpiry is off, and the serial
    /// is written with the invariant culture. The three retail formats and the fallback produce the
    /// same eight cells. Dispatch folds the manufacturer into the description cell.
    /// </summary>
    private static TradeLineCell[] GetHalfA4TradeLineCells(BillPrintLine line, int serial, DocumentPrintFormat format)
    {
        var expiry = InventoryLabelSettings.ShowExpiry ? line.Expiry : string.Empty; var serialCell = N(serial.ToString(CultureInfo.InvariantCulture));
        return format switch
        {
            DocumentPrintFormat.HalfA4WholesaleTradePro => [serialCell, L(line.Description, true), C(line.Pack), C(line.HsnCode), L(line.Batch), C(expiry), N(FormatQty(line.Qty), true), N(FormatFreeColumn(line)), N(FormatRate(line.Rate)), N(FormatPercent(line.GstRate)), N(WholesaleMoney(line.LineTotal), true)],
            DocumentPrintFormat.HalfA4WholesaleGstPro => [serialCell, L(line.Description, true), C(line.HsnCode), L(line.Batch), N(FormatQty(line.Qty), true), N(FormatRate(line.Rate)),
            N(BuildWholesaleDiscountDisplay(line)),
            N(WholesaleMoney(line.TaxableAmount)),
            N(FormatPercent(line.GstRate)), N(WholesaleMoney(line.GstAmount)), N(WholesaleMoney(line.LineTotal), true)],
            DocumentPrintFormat.HalfA4WholesaleDispatch => [serialCell, L(JoinNonEmpty(line.Description, line.Manufacturer), true), C(line.Pack), L(line.Batch), C(expiry), N(FormatQty(line.Qty), true), N(FormatFreeColumn(line)), N(FormatQty(line.SchemeQty)), N(WholesaleMoney(line.Mrp)), N(FormatRate(line.Rate)), N(WholesaleMoney(line.LineTotal), true)],
            DocumentPrintFormat.HalfA4RetailClean or DocumentPrintFormat.HalfA4RetailWellness or DocumentPrintFormat.HalfA4RetailSavings => [serialCell, L(line.Description, true), C(line.Pack), L(line.Batch), C(expiry), N(FormatRate(line.Rate)), N(FormatQty(line.Qty), true), N(WholesaleMoney(line.LineTotal), true)],
            _ => [serialCell, L(line.Description, true), C(line.Pack), L(line.Batch), C(expiry), N(FormatRate(line.Rate)), N(FormatQty(line.Qty), true), N(WholesaleMoney(line.LineTotal), true)]
        };
    }

    /// <summary>
    /// These shorthands build left-, centre- and right-aligned cells and turn null text into an
    /// empty string.
    /// </summary>
    private static TradeLineCell L(string text, bool bold = false) => new(text ?? string.Empty, TextAlignment.Left, bold);
    private static TradeLineCell C(string text, bool bold = false) => new(text ?? string.Empty, TextAlignment.Center, bold);
    private static TradeLineCell N(string text, bool bold = false) => new(text ?? string.Empty, TextAlignment.Right, bold);

    /// <summary>
    /// Builds a full-width, single-column band that states the amount in Indian currency words, in
    /// larger type for retail themes.
    /// </summary>
    private static Table BuildHalfA4TradeWordsBand(decimal amount, HalfA4TradeTheme theme)
    {
        var table = TradeTable([1]);
        var group = new TableRowGroup();
        var row = new TableRow();
        row.Cells.Add(TradeCell(
            TextAlignment.Left,
            theme.WordsBackground,
            TradeParagraph($"Amount in words: Rupees {ToIndianCurrencyWords(amount)} Only", theme.IsRetail ? 11 : 7.4, FontWeights.Bold, TextAlignment.Left, theme.DarkText)));
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Builds a two-column footer with a format-specific summary on the left and the totals cell on
    /// the right. GstPro and Wellness share the tax summary, Dispatch, Savings and Clean each get
    /// their own, and any other format falls back to the trade summary.
    /// </summary>
    private static Table BuildHalfA4TradeFooter(
        FirmPrintDetails firm,
        Party party,
        IReadOnlyList<BillPrintLine> lines,
        decimal grossAmount,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        decimal netPayable,
        DocumentPrintHeader? header,
        IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments,
        DocumentPrintFormat format,
        HalfA4TradeTheme theme)
    {
        var table = TradeTable([1.48, 0.82]);
        var group = new TableRowGroup();
        var row = new TableRow();
        var summaryCell = TradeCell(TextAlignment.Left, theme.FooterBackground);
        // Padding on the summary cell is zeroed so the nested summary block fills it edge to edge.
        summaryCell.Padding = new Thickness(0);
        if (format is DocumentPrintFormat.HalfA4WholesaleGstPro or DocumentPrintFormat.HalfA4RetailWellness)
            summaryCell.Blocks.Add(BuildHalfA4TaxSummary(firm, party, lines, gstAmount, theme));
        else if (format == DocumentPrintFormat.HalfA4WholesaleDispatch)
            summaryCell.Blocks.Add(BuildHalfA4DispatchSummary(firm, lines, header, theme));
        else if (format == DocumentPrintFormat.HalfA4RetailSavings)
            summaryCell.Blocks.Add(BuildHalfA4SavingsSummary(lines, theme));
        else if (format == DocumentPrintFormat.HalfA4RetailClean)
            summaryCell.Blocks.Add(BuildHalfA4RetailSummary(firm, lines, theme));
        else summaryCell.Blocks.Add(BuildHalfA4TradeSummary(firm, lines, header, theme));
        row.Cells.Add(summaryCell);
        row.Cells.Add(BuildHalfA4TotalsCell(lines, grossAmount, discount, gstAmount, netTotal, netPayable, creditAdjustments, theme));
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }
}
