/*
 * Builds the pieces of printed transaction bills as WPF FlowDocument blocks and sends finished
 * documents to the printer. Small helpers create paragraphs, section cells and bordered grid
 * cells, while the formatters turn money, rates, quantities, percentages and dated references into
 * text, mostly returning an empty string for zero so blank cells print instead of zeros.
 * BuildBillLine turns raw line values into a BillPrintLine, deriving the taxable amount, net rate
 * and line total. PrintDocument reads the printer settings, sets the copy count and optionally
 * asks for a printer, then hands off to PrintPrepared, which sizes the pages and wraps half-page
 * formats in a top-aligned paginator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Models.Shared;
using ObtaVex.Services.Reporting;
using QRCoder;

namespace ObtaVex.Services;

/// <summary>
/// Prints invoice, challan, and return bills as A4 half-page <see cref="FlowDocument"/> output.
/// </summary>
public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Builds a one-row table of e-invoice references. With a signed QR the table has three fixed
    /// columns (370, 220 and 112 DIPs, the last sized for the 104-DIP QR plus padding). Without one
    /// it has two star columns in a 1.6:1 ratio. The header is read with null checks; the QR branch
    /// dereferences it only after hasQr has proved it non-null.
    /// </summary>
    private static Table BuildEInvoiceComplianceBlock(DocumentPrintHeader header)
    {
        var table = new Table { CellSpacing = 0, FontSize = 7.1 };
        var hasQr = !string.IsNullOrWhiteSpace(header?.SignedQr);
        if (hasQr)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(370) });
            table.Columns.Add(new TableColumn { Width = new GridLength(220) });
            table.Columns.Add(new TableColumn { Width = new GridLength(112) });
        }
        else
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(1.6, GridUnitType.Star) });
            table.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        }

        var group = new TableRowGroup();
        var row = new TableRow();
        // The left cell always holds the "e-Invoice" title; when there is no IRN its second
        // paragraph is empty rather than missing.
        row.Cells.Add(SectionCell(
            Paragraph("e-Invoice", 7.2, FontWeights.Bold, TextAlignment.Left, DarkTextBrush),
            Paragraph(string.IsNullOrWhiteSpace(header?.Irn) ? string.Empty : $"IRN: {FormatLongPrintIdentifier(header.Irn)}", 6.8, FontWeights.SemiBold)));
        // Ack, EWB and validity parts are each dropped when absent and the rest are joined with
        // three spaces, so a bill with only an e-way bill shows just "EWB: …".
        row.Cells.Add(SectionCell(
            TextAlignment.Right,
            Paragraph(JoinNonEmpty(
                    string.IsNullOrWhiteSpace(header?.AckNo) ? null : $"Ack: {FormatDatedReference(header!.AckNo!, header.AckDate)}",
                    string.IsNullOrWhiteSpace(header?.EwayBillNo) ? null : $"EWB: {FormatDatedReference(header!.EwayBillNo!, header.EwayBillDate)}",
                    header?.EwayValidUpto.HasValue == true ? $"Valid: {header.EwayValidUpto:dd-MM-yyyy HH:mm}" : null),
                6.8,
                FontWeights.SemiBold,
                TextAlignment.Right)));
        // The third cell is added only in the QR case, so the number of cells always matches the
        // number of columns created above.
        if (hasQr)
        {
            row.Cells.Add(new TableCell(new BlockUIContainer(BuildSignedQrImage(header!.SignedQr!)))
            {
                BorderBrush = GridLineBrush,
                BorderThickness = GridBorder,
                Padding = new Thickness(2),
                TextAlignment = TextAlignment.Center,
            });
        }

        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Removes all whitespace, then splits the identifier into space-separated groups so a long IRN
    /// can wrap inside its cell. For example, a 40-character value gives (40+15)/16 = 3 groups of
    /// 16, 16 and 8 characters. Values of 16 characters or fewer come back compacted but ungrouped.
    /// </summary>
    private static string FormatLongPrintIdentifier(string value, int groupSize = 16)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;
        var compact = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (compact.Length <= groupSize)
            return compact;
        return string.Join(" ",
            Enumerable.Range(0, (compact.Length + groupSize - 1) / groupSize)
                .Select(i => compact.Substring(i * groupSize, Math.Min(groupSize, compact.Length - i * groupSize))));
    }

    /// <summary>
    /// Encodes the signed QR payload as a PNG with error correction level M, 4 pixels per module
    /// and quiet zones, then loads it into a 104×104 image. Any failure in encoding or decoding
    /// returns a wrapped text placeholder of the same width, so the table layout stays the same.
    /// </summary>
    private static FrameworkElement BuildSignedQrImage(string signedQr)
    {
        try
        {
            var bytes = PngByteQRCodeHelper.GetQRCode(signedQr, QRCodeGenerator.ECCLevel.M, 4, drawQuietZones: true);
            using var ms = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the pixels during EndInit, which lets the stream be disposed when the
            // method returns. Freeze makes the bitmap immutable so the print path can use it.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            return new Image
            {
                Source = bitmap,
                Width = 104,
                Height = 104,
                Stretch = Stretch.Uniform,
            };
        }
        catch
        {
            return new TextBlock
            {
                Text = "Signed QR unavailable",
                FontSize = 7,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Width = 104,
            };
        }
    }

    /// <summary>
    /// Maps one transaction line into a BillPrintLine. The taxable value is the passed amount when
    /// it is positive; otherwise it is qty × rate − discount, floored at zero. For example, qty 10,
    /// rate 25, discount 20 and amount 0 give taxable 230 and net rate 23, with a line total of 230
    /// plus gstAmount. When no product is given, the description becomes "Product #id". The CGST,
    /// SGST and IGST split comes only from sourceItem and is zero without it.
    /// </summary>
    private static BillPrintLine BuildBillLine(
        Product? product,
        int productId,
        string? hsnCode,
        string? batchNo,
        DateTime? expiryDate,
        decimal qty,
        decimal freeQty,
        decimal schemeQty,
        decimal mrp,
        decimal rate,
        decimal discount1,
        decimal discount2,
        decimal discount3,
        decimal discount4,
        decimal discount,
        decimal gstRate,
        decimal gstAmount,
        decimal amount,
        bool isReturnLine = false,
        decimal conversionFactor = 1,
        int schemeApplicationMode = (int)SchemeApplicationMode.None,
        TransactionLineItemFields? sourceItem = null)
    {
        var taxable = amount > 0 ? amount : Math.Max(0, (qty * rate) - discount);
        var productName = product?.ItemName ?? $"Product #{productId}";
        var schemeApplicationModeValue = (SchemeApplicationMode)schemeApplicationMode;

        // NetRate falls back to rate when qty is zero, which avoids a division by zero. Mrp falls
        // back to the product's MRP when the passed mrp is not positive. Amount and TaxableAmount
        // both carry the taxable value.
        return new()
        {
            ProductId = productId,
            ProductCode = product?.Code,
            Ptr = sourceItem?.Ptr,
            Cgst = sourceItem?.CgstAmount ?? 0,
            Sgst = sourceItem?.SgstAmount ?? 0,
            Igst = sourceItem?.IgstAmount ?? 0,
            Description = productName,
            UnitName = ProductUnitConversionService.ResolveOption(product, conversionFactor).Name,
            HsnCode = FirstNonEmpty(hsnCode, product?.HSN?.Code),
            Manufacturer = FirstNonEmpty(product?.CompanyDivision?.ShortName, product?.CompanyDivision?.Name),
            Pack = product?.Pack,
            Batch = batchNo,
            Expiry = expiryDate?.ToString("MM-yy") ?? string.Empty,
            Qty = qty,
            FreeQty = freeQty,
            FreeDisplay = SalesSchemeApplicationService.FormatFreeColumnForPrint(schemeApplicationModeValue, freeQty),
            SchemeQty = schemeQty,
            Mrp = mrp > 0 ? mrp : (product?.Mrp ?? 0),
            ConversionFactor = ProductUnitConversionService.NormalizeFactor(conversionFactor),
            Rate = rate,
            DiscountDisplay = BuildDiscountDisplay(discount1, discount2, discount3, discount4, discount, qty * rate),
            Discount1Percent = discount1,
            Discount2Percent = discount2,
            Discount4Percent = discount4,
            LumpSumDiscount = discount3,
            TotalDiscountAmount = discount,
            NetRate = qty != 0 ? taxable / qty : rate,
            TaxableAmount = taxable,
            GstRate = gstRate,
            GstAmount = gstAmount,
            LineTotal = taxable + gstAmount,
            Amount = taxable,
            IsReturnLine = isReturnLine,
        };
    }

    private static TableCell SectionCell(params Paragraph[] lines) => SectionCell(TextAlignment.Left, lines);

    /// <summary>
    /// Stacks the given paragraphs in a lightly padded cell. The cell's alignment is inherited by
    /// any paragraph that does not set its own.
    /// </summary>
    private static TableCell SectionCell(TextAlignment alignment, params Paragraph[] lines)
    {
        var cell = new TableCell
        {
            Padding = new Thickness(2, 1, 2, 1),
            TextAlignment = alignment,
        };
        foreach (var line in lines)
            cell.Blocks.Add(line);
        return cell;
    }

    /// <summary>
    /// Pads the label to 22 characters and right-aligns the amount in 10. A zero value prints the
    /// label with a blank amount, because FormatMoney returns empty for zero. strongBold takes
    /// precedence over bold.
    /// </summary>
    private static Paragraph TotalLine(string label, decimal value, bool bold = false, bool strongBold = false) =>
        Paragraph($"{label,-22} {FormatMoney(value),10}", 7.4, strongBold ? FontWeights.Bold : bold ? FontWeights.SemiBold : FontWeights.Normal, TextAlignment.Right);

    /// <summary>
    /// Returns empty only when both the bank name and the account number are blank. Otherwise the
    /// three labelled parts are joined, and the labels themselves are never blank.
    /// </summary>
    private static string BuildBankLine(FirmPrintDetails firm)
    {
        if (string.IsNullOrWhiteSpace(firm.BankName) && string.IsNullOrWhiteSpace(firm.BankAccountNo))
            return string.Empty;

        return JoinNonEmpty(
            $"Bank: {firm.BankName}",
            $"A/c: {firm.BankAccountNo}",
            $"IFSC: {firm.BankIfsc}");
    }

    /// <summary>
    /// Lists the positive percentage discounts in the order d1, d2, d4, d3, joined with "+"; for
    /// example, 10 and 2.5 give "10+2.5". When none are positive, it derives an effective
    /// percentage from the total discount over the base amount: 20 / 250 × 100 gives "8". It
    /// returns empty when neither source applies.
    /// </summary>
    private static string BuildDiscountDisplay(decimal d1, decimal d2, decimal d3, decimal d4, decimal discount, decimal baseAmount)
    {
        var parts = new[] { d1, d2, d4, d3 }
            .Where(v => v > 0)
            .Select(FormatPercent)
            .ToList();
        if (parts.Count > 0)
            return string.Join("+", parts);
        if (discount > 0 && baseAmount > 0)
            return FormatPercent(discount / baseAmount * 100);
        return string.Empty;
    }

    /// <summary>
    /// Prefers the scheme-specific free text built in BuildBillLine and falls back to the plain
    /// free quantity.
    /// </summary>
    private static string FormatFreeColumn(BillPrintLine line) =>
        !string.IsNullOrWhiteSpace(line.FreeDisplay) ? line.FreeDisplay! : FormatQty(line.FreeQty);

    /// <summary>
    /// The en-IN culture fixes the decimal separator, but the "0.00" pattern adds no digit
    /// grouping, so 123456.5 prints as "123456.50".
    /// </summary>
    private static string FormatMoney(decimal value) => value == 0 ? string.Empty : value.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    private static string FormatRate(decimal value) =>
        value == 0 ? string.Empty : RateDecimalPolicy.Format(value, System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    private static string FormatQty(decimal value) => value == 0 ? string.Empty : QtyDecimalPolicy.Format(value);

    /// <summary>
    /// Rounds to at most one decimal, so 8.333 prints as "8.3" and 10 as "10". Zero prints as
    /// empty.
    /// </summary>
    private static string FormatPercent(decimal value) => value == 0 ? string.Empty : value.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Returns the first non-blank value, trimmed, or empty when every value is blank or null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? string.Empty;

    /// <summary>
    /// Drops blank values and trims the rest before joining them with three spaces, so missing
    /// parts leave no extra gaps.
    /// </summary>
    private static string JoinNonEmpty(params string?[] values) =>
        string.Join("   ", values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));

    /// <summary>
    /// Prints "number / dd-MM-yyyy" when both parts exist, only the trimmed number when there is no
    /// date, only the date (in the invariant culture) when there is no number, and empty when both
    /// are missing.
    /// </summary>
    private static string FormatDatedReference(string? number, DateTime? date)
    {
        if (string.IsNullOrWhiteSpace(number) && !date.HasValue)
            return string.Empty;
        if (!string.IsNullOrWhiteSpace(number) && date.HasValue)
            return $"{number.Trim()} / {date:dd-MM-yyyy}";
        return !string.IsNullOrWhiteSpace(number) ? number.Trim() : date!.Value.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the settings on every call, so a change to the printer settings applies to the next
    /// print. Document kinds not listed fall back to HalfPageDetailed.
    /// </summary>
    private DocumentPrintFormat GetFormat(TransactionDocumentKind kind)
    {
        var settings = _printerSettings.GetSettings();
        return kind switch
        {
            TransactionDocumentKind.SalesInvoice => settings.SalesInvoiceFormat,
            TransactionDocumentKind.PurchaseInvoice => settings.PurchaseInvoiceFormat,
            TransactionDocumentKind.SalesReturn => settings.SalesReturnFormat,
            TransactionDocumentKind.PurchaseReturn => settings.PurchaseReturnFormat,
            TransactionDocumentKind.SalesOrder => settings.SalesOrderFormat,
            TransactionDocumentKind.PurchaseOrder => settings.PurchaseOrderFormat,
            TransactionDocumentKind.SalesChallan => settings.SalesChallanFormat,
            TransactionDocumentKind.SalesQuotation => settings.SalesQuotationFormat,
            TransactionDocumentKind.PurchaseChallan => settings.PurchaseChallanFormat,
            TransactionDocumentKind.SalesReturnChallan => settings.SalesReturnChallanFormat,
            TransactionDocumentKind.PurchaseReturnChallan => settings.PurchaseReturnChallanFormat,
            _ => DocumentPrintFormat.HalfPageDetailed,
        };
    }

    /// <summary>
    /// Rounds the absolute amount to whole rupees, away from zero, so both paise and the sign are
    /// dropped; 1234.5 becomes "One Thousand Two Hundred Thirty Five". Zero is handled here because
    /// ToIndianNumberWords returns empty for it.
    /// </summary>
    private static string ToIndianCurrencyWords(decimal amount)
    {
        var rupees = (long)Math.Round(Math.Abs(amount), MidpointRounding.AwayFromZero);
        return rupees == 0 ? "Zero" : ToIndianNumberWords(rupees);
    }

    /// <summary>
    /// Uses Indian grouping (hundred, thousand, lakh = 100,000, crore = 10,000,000) by recursing on
    /// the quotient and the remainder. For example, 1,250,075 becomes 12 lakh plus 50,075, giving
    /// "Twelve Lakh Fifty Thousand Seventy Five". The crore count is itself recursed, so larger
    /// values read like "One Hundred Crore". Inputs are expected to be non-negative.
    /// </summary>
    private static string ToIndianNumberWords(long number)
    {
        string[] ones =
        [
            "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten",
            "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
        ];
        string[] tens =
        [
            "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety",
        ];
        if (number < 20)
            return ones[number];
        if (number < 100)
            return tens[number / 10] + (number % 10 == 0 ? string.Empty : " " + ones[number % 10]);
        if (number < 1000)
            return ToIndianNumberWords(number / 100) + " Hundred" + (number % 100 == 0 ? string.Empty : " " + ToIndianNumberWords(number % 100));
        if (number < 100000)
            return ToIndianNumberWords(number / 1000) + " Thousand" + (number % 1000 == 0 ? string.Empty : " " + ToIndianNumberWords(number % 1000));
        if (number < 10000000)
            return ToIndianNumberWords(number / 100000) + " Lakh" + (number % 100000 == 0 ? string.Empty : " " + ToIndianNumberWords(number % 100000));
        return ToIndianNumberWords(number / 10000000) + " Crore" + (number % 10000000 == 0 ? string.Empty : " " + ToIndianNumberWords(number % 10000000));
    }

    /// <summary>
    /// The steps run in this order: load settings, let the settings service configure the dialog,
    /// set the copy count, prompt only when AskPrinterEachTime is set, then print. Cancelling the
    /// prompt returns a failure result and nothing is printed.
    /// </summary>
    private BillPrintResult PrintDocument(FlowDocument document, string description, DocumentPrintFormat format)
    {
        var settings = _printerSettings.GetSettings();
        var dialog = new PrintDialog();
        _printerSettings.ConfigurePrintDialog(dialog);
        try
        {
            // Creates a ticket when the dialog has none. The copy count is clamped to 1–99, so a
            // setting of 0 prints one copy and 150 prints 99.
            dialog.PrintTicket ??= new System.Printing.PrintTicket();
            dialog.PrintTicket.CopyCount = Math.Clamp(settings.Copies, 1, 99);
        }
        catch
        {
            // Ignore copy-count failures on drivers without printer ticket support.
        }

        if (settings.AskPrinterEachTime)
        {
            if (dialog.ShowDialog() != true)
                return BillPrintResult.Fail("Print cancelled.");
        }

        return PrintPrepared(dialog, document, description, format);
    }

    /// <summary>
    /// Uses the dialog's printable area, or the A4 constants when the dialog reports zero.
    /// ApplyBillPageLayout must run first, because the paginator's page size is read from the
    /// document's PageWidth and PageHeight. Half-page formats are wrapped in
    /// TopAlignedMediaPaginator with the full printable size. Print exceptions are not caught here,
    /// so Ok is returned only after PrintDocument completes.
    /// </summary>
    private BillPrintResult PrintPrepared(
        PrintDialog dialog,
        FlowDocument document,
        string description,
        DocumentPrintFormat format)
    {
        var pageWidth  = dialog.PrintableAreaWidth  > 0 ? dialog.PrintableAreaWidth  : A4WidthDip;
        var pageHeight = dialog.PrintableAreaHeight > 0 ? dialog.PrintableAreaHeight : A4HeightDip;
        ApplyBillPageLayout(document, format, pageWidth, pageHeight);

        var baseP = ((IDocumentPaginatorSource)document).DocumentPaginator;
        baseP.PageSize = new Size(document.PageWidth, document.PageHeight);
        DocumentPaginator paginator = baseP;
        if (IsHalfPageFormat(format))
        {
            var pagePrintable = new Size(pageWidth, pageHeight);
            paginator = new TopAlignedMediaPaginator(baseP, pagePrintable);
        }
        dialog.PrintDocument(paginator, description);
        return BillPrintResult.Ok();
    }

    /// <summary>
    /// A blank value yields only the label as a SemiBold paragraph; otherwise the label is a bold
    /// dark run followed by the value in SemiBold.
    /// </summary>
    private static Paragraph LabeledLine(string label, string value, TextAlignment alignment = TextAlignment.Left, double fontSize = 7.4)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Paragraph(label ?? "", fontSize, FontWeights.SemiBold, alignment);

        var paragraph = new Paragraph { TextAlignment = alignment, Margin = new Thickness(0, 0, 0, 2), FontSize = fontSize };
        paragraph.Inlines.Add(new Run($"{label} ") { FontWeight = FontWeights.Bold, Foreground = DarkTextBrush });
        paragraph.Inlines.Add(new Run(value) { FontWeight = FontWeights.SemiBold });
        return paragraph;
    }

    /// <summary>
    /// Null text becomes empty. The foreground is set only when one is passed; otherwise it is
    /// inherited from the enclosing element. Every paragraph gets the same 2-DIP bottom margin.
    /// </summary>
    private static Paragraph Paragraph(string text, double fontSize, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left, Brush? foreground = null)
    {
        if (text is null)
            text = string.Empty;
        var run = new Run(text)
        {
            FontWeight = weight ?? FontWeights.Normal,
        };
        if (foreground is not null)
            run.Foreground = foreground;
        return new Paragraph(run)
        {
            FontSize = fontSize,
            TextAlignment = alignment,
            Margin = new Thickness(0, 0, 0, 2),
        };
    }

    /// <summary>
    /// Applies a character limit only to headers whose index falls within columnLimits, so any
    /// headers beyond the array are not truncated.
    /// </summary>
    private static TableRow TableHeaderRow(double headerFontSize, int[]? columnLimits, params string[] headers)
    {
        var row = new TableRow();
        for (var i = 0; i < headers.Length; i++)
        {
            int? limit = columnLimits != null && i < columnLimits.Length ? columnLimits[i] : null;
            row.Cells.Add(GridDataCell(headers[i], TextAlignment.Center, isHeader: true, fontSize: headerFontSize, maxChars: limit));
        }

        return row;
    }

    /// <summary>
    /// Trims the text and then cuts it hard without an ellipsis; "Paracetamol" with a limit of 5
    /// becomes "Parac".
    /// </summary>
    private static string TruncateGridText(string? text, int maxChars)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var t = text.Trim();
        return t.Length <= maxChars ? t : t.Substring(0, maxChars);
    }

    /// <summary>
    /// Wraps a TextBlock in a bordered cell with default sizes of 9 for headers and 8.8 for body
    /// text. Without minCharWidth, the text stays on one line and is trimmed with an ellipsis. With
    /// it, the MinWidth is about chars × size × 0.55; for example, 10 characters at 8.8 give 48.4
    /// DIPs.
    /// </summary>
    private static TableCell GridDataCell(
        string? text,
        TextAlignment alignment = TextAlignment.Left,
        bool isHeader = false,
        bool bold = false,
        double? fontSize = null,
        int? maxChars = null,
        int? minCharWidth = null)
    {
        var weight = isHeader || bold ? FontWeights.Bold : FontWeights.Normal;
        var size = fontSize ?? (isHeader ? 9D : 8.8D);
        // maxChars cuts the text before layout, so ellipsis trimming only affects text that still
        // overflows the column.
        var content = maxChars is > 0 ? TruncateGridText(text, maxChars.Value) : (text ?? string.Empty);
        // minCharWidth is a floor of about that many characters; longer text wraps, never cut.
        var hasMinWidth = minCharWidth is > 0;
        var cell = new TableCell(new BlockUIContainer(new TextBlock
        {
            Text = content,
            TextAlignment = alignment,
            FontWeight = weight,
            Foreground = DarkTextBrush,
            FontSize = size,
            TextWrapping = hasMinWidth ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = hasMinWidth ? TextTrimming.None : TextTrimming.CharacterEllipsis,
            MinWidth = hasMinWidth ? minCharWidth.GetValueOrDefault() * size * 0.55 : 0,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
        }))
        {
            BorderBrush = GridLineBrush,
            BorderThickness = GridBorder,
            Background = isHeader ? HeaderBackgroundBrush : Brushes.White,
            Padding = new Thickness(2, 0.5, 2, 0.5),
        };

        return cell;
    }

    /// <summary>
    /// Lists the six half-A4 trade formats that are built by BuildAdditionalHalfA4TradeDocument.
    /// </summary>
    private static bool IsAdditionalHalfA4TradeFormat(DocumentPrintFormat format) => format
        is DocumentPrintFormat.HalfA4WholesaleTradePro
        or DocumentPrintFormat.HalfA4WholesaleGstPro
        or DocumentPrintFormat.HalfA4WholesaleDispatch
        or DocumentPrintFormat.HalfA4RetailClean
        or DocumentPrintFormat.HalfA4RetailWellness
        or DocumentPrintFormat.HalfA4RetailSavings;

    /// <summary>
    /// The theme chosen for the format sets the body font size and the retail or standard page
    /// padding. An infinite ColumnWidth keeps the document in a single column. Blocks are added in
    /// this order: header, meta band, optional e-invoice block, line table, amount in words,
    /// footer.
    /// </summary>
    private static FlowDocument BuildAdditionalHalfA4TradeDocument(
        FirmPrintDetails firm,
        string documentTitle,
        string documentNo,
        DateTime documentDate,
        Party? party,
        IReadOnlyList<BillPrintLine> lines,
        decimal grossAmount,
        decimal discount,
        decimal gstAmount,
        decimal netTotal,
        decimal netPayable,
        DocumentPrintHeader header,
        IReadOnlyList<ObtaVex.Models.SalesInvoiceCreditAdjustment> creditAdjustments,
        DocumentPrintFormat format)
    {
        var theme = HalfA4TradeTheme.For(format);
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Arial"),
            FontSize = theme.BodyFontSize,
            Background = Brushes.White,
            PagePadding = theme.IsRetail ? RetailHalfPageBillPadding : BillPagePadding,
            ColumnWidth = double.PositiveInfinity,
        };

        doc.Blocks.Add(BuildHalfA4TradeHeader(firm, documentTitle, theme));
        doc.Blocks.Add(BuildHalfA4TradeMetaBand(firm, documentTitle, documentNo, documentDate, party, header, theme));
        // The compliance block is added only when HasEInvoiceComplianceDetails finds something to
        // show.
        if (HasEInvoiceComplianceDetails(header))
            doc.Blocks.Add(BuildEInvoiceComplianceBlock(header));
        doc.Blocks.Add(BuildHalfA4TradeLineTable(lines, format, theme));
        doc.Blocks.Add(BuildHalfA4TradeWordsBand(netPayable, theme));
        doc.Blocks.Add(BuildHalfA4TradeFooter(
            firm, party, lines, grossAmount, discount, gstAmount, netTotal, netPayable, header, creditAdjustments, format, theme));
        return doc;
    }
}
