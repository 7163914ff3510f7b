/*
 * Builds printable bundles for sales, purchase, challan, order, quotation and voucher documents,
 * sends them to printing or preview, and lays out the wholesale half-page A4 bill as a WPF
 * FlowDocument. The public entry points turn a screen key into a bundle builder, then pass the
 * bundle to printing or preview. Preview uses the bundle's imported paginator when the bundle also
 * has a page size; otherwise it uses the bundle's flow document. The wholesale layout is assembled
 * from shared cell, paragraph and grid helpers. Its tax and grand-total bands are Grids tagged
 * with a shared marker, which FitWholesaleHalfPageFooter later finds and resizes by binary search
 * so the bill fills a single page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfPrintDialog = System.Windows.Controls.PrintDialog;
using WpfPrintQueue = System.Printing.PrintQueue;
using WpfPrintTicket = System.Printing.PrintTicket;
using Dapper;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    using Controls = System.Windows.Controls;

    /// <summary>
    /// Prints sales invoice / sales return using configurable bill formats and layouts.
    /// </summary>
    public sealed partial class TransactionBillPrintService
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly IFirmContextService _firmContext;
        private readonly IReportPrinterSettingsService _printerSettings;
        private readonly ObtaVex.Services.Printing.IPrintTemplateResolver _templateResolver;
        private readonly ObtaVex.Services.Printing.DeclarativeBillRenderer _declarativeRenderer;

        /// <summary>
        /// Every dependency is mandatory. A null argument throws ArgumentNullException here, so a
        /// missing registration is reported at construction rather than at the first print.
        /// </summary>
        public TransactionBillPrintService(
            IDatabaseManager databaseManager,
            IFirmContextService firmContext,
            IReportPrinterSettingsService printerSettings,
            ObtaVex.Services.Printing.IPrintTemplateResolver templateResolver,
            ObtaVex.Services.Printing.DeclarativeBillRenderer declarativeRenderer)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _firmContext = firmContext ?? throw new ArgumentNullException(nameof(firmContext));
            _printerSettings = printerSettings ?? throw new ArgumentNullException(nameof(printerSettings));
            _templateResolver = templateResolver ?? throw new ArgumentNullException(nameof(templateResolver));
            _declarativeRenderer = declarativeRenderer ?? throw new ArgumentNullException(nameof(declarativeRenderer));
        }

        /// <summary>
        /// The bundle is built before PrintBundle is called, so PrintBundle also receives a failed
        /// bundle, together with the fixed "SalesInvoice" key and the id.
        /// </summary>
        public BillPrintResult PrintSalesInvoice(int invoiceId)
            => PrintBundle(GetSalesInvoiceBundle(invoiceId), "SalesInvoice", invoiceId);

        public BillPrintResult PrintSalesReturn(int creditNoteId)
            => PrintBundle(GetSalesReturnBundle(creditNoteId), "SalesReturn", creditNoteId);

        /// <summary>
        /// Invoices and returns share BuildSalesInvoiceCore and differ only in the printed title
        /// and the isReturn flag.
        /// </summary>
        public BillDocumentBundle GetSalesInvoiceBundle(int invoiceId)
            => BuildSalesInvoiceCore(invoiceId, "TAX INVOICE", isReturn: false);

        public BillDocumentBundle GetSalesReturnBundle(int creditNoteId)
            => BuildSalesInvoiceCore(creditNoteId, "SALES RETURN / CREDIT NOTE", isReturn: true);

        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "salesinvoice" and "SALESINVOICE" both
        /// match. The retail invoice and retail return keys reuse the plain sales builders, and
        /// "PurchaseReturn" is served by the debit-note bundle. Checks run in order and the first
        /// match returns.
        /// </summary>
        public BillDocumentBundle GetDocumentBundle(string screenKey, int documentId)
        {
            if (string.Equals(screenKey, "SalesInvoice", StringComparison.OrdinalIgnoreCase)
                || string.Equals(screenKey, "RetailSalesInvoice", StringComparison.OrdinalIgnoreCase))
                return GetSalesInvoiceBundle(documentId);
            if (string.Equals(screenKey, "SalesReturn", StringComparison.OrdinalIgnoreCase)
                || string.Equals(screenKey, "RetailSalesReturn", StringComparison.OrdinalIgnoreCase))
                return GetSalesReturnBundle(documentId);
            if (string.Equals(screenKey, "PurchaseInvoice", StringComparison.OrdinalIgnoreCase))
                return GetPurchaseInvoiceBundle(documentId);
            if (string.Equals(screenKey, "SalesChallan", StringComparison.OrdinalIgnoreCase))
                return GetSalesChallanBundle(documentId);
            if (string.Equals(screenKey, "SalesOrder", StringComparison.OrdinalIgnoreCase))
                return GetSalesOrderBundle(documentId);
            if (string.Equals(screenKey, "PurchaseOrder", StringComparison.OrdinalIgnoreCase))
                return GetPurchaseOrderBundle(documentId);
            if (string.Equals(screenKey, "SalesQuotation", StringComparison.OrdinalIgnoreCase))
                return GetSalesQuotationBundle(documentId);
            if (string.Equals(screenKey, "PurchaseChallan", StringComparison.OrdinalIgnoreCase))
                return GetPurchaseChallanBundle(documentId);
            if (string.Equals(screenKey, "SalesReturnChallan", StringComparison.OrdinalIgnoreCase))
                return GetSalesReturnChallanBundle(documentId);
            if (string.Equals(screenKey, "PurchaseReturnChallan", StringComparison.OrdinalIgnoreCase))
                return GetPurchaseReturnChallanBundle(documentId);
            if (string.Equals(screenKey, "PurchaseReturn", StringComparison.OrdinalIgnoreCase))
                return GetDebitNoteBundle(documentId);
            if (string.Equals(screenKey, "Receipt", StringComparison.OrdinalIgnoreCase))
                return GetReceiptVoucherBundle(documentId);
            if (string.Equals(screenKey, "Payment", StringComparison.OrdinalIgnoreCase))
                return GetPaymentVoucherBundle(documentId);
            if (string.Equals(screenKey, "Journal", StringComparison.OrdinalIgnoreCase))
                return GetJournalVoucherBundle(documentId);
            // An unknown key returns a failed bundle instead of throwing. A null key matches
            // nothing and concatenates as empty, which gives "Print/export is not available for
            // screen ''.".
            return BillDocumentBundle.Fail("Print/export is not available for screen '" + screenKey + "'.");
        }

        /// <summary>
        /// The key is passed on as the caller wrote it, not normalised, so PrintBundle sees the
        /// caller's casing.
        /// </summary>
        public BillPrintResult PrintByScreen(string screenKey, int documentId)
        {
            var bundle = GetDocumentBundle(screenKey, documentId);
            return PrintBundle(bundle, screenKey, documentId);
        }

        public BillPrintResult PreviewByScreen(string screenKey, int documentId, DependencyObject? context = null)
            => PreviewBundle(GetDocumentBundle(screenKey, documentId), context);

        /// <summary>
        /// A failed bundle stops here and reports the bundle's own message, or "Preview failed."
        /// when it has none.
        /// </summary>
        public BillPrintResult PreviewBundle(BillDocumentBundle bundle, DependencyObject? context = null)
        {
            if (!bundle.Success)
                return BillPrintResult.Fail(bundle.ErrorMessage ?? "Preview failed.");

            // The imported-paginator path needs both a paginator and a page size; a paginator
            // without a size falls through to the flow document. The empty FlowDocument passed
            // alongside it carries only the page width and height.
            if (bundle.ImportedPaginator != null && bundle.ImportedPageSize is { } pageSize)
            {
                var previewDoc = new FlowDocument { PageWidth = pageSize.Width, PageHeight = pageSize.Height };
                // The preview service is fetched from AppServiceProvider.Current on every call
                // rather than injected through the constructor.
                var pr = AppServiceProvider.Current.GetRequiredService<ReportWpfPrintService>()
                    .ShowPreview(previewDoc, bundle.ImportedPaginator, bundle.Description, context);
                return pr.Success ? BillPrintResult.Ok() : BillPrintResult.Fail(pr.Message ?? "Preview failed.");
            }

            // On this path a successful bundle is assumed to carry a Document, as the
            // null-forgiving operator shows.
            return PreviewDocument(bundle.Document!, bundle.Description, bundle.Format, context);
        }

        public BillPrintResult PrintPurchaseInvoice(int invoiceId)
            => PrintBundle(GetPurchaseInvoiceBundle(invoiceId), "PurchaseInvoice", invoiceId);

        /// <summary>
        /// The first row takes star height and the label sits in the Auto row below it. When the
        /// fitter makes the grid taller, the extra height goes into the empty top row and the label
        /// stays against the bottom edge.
        /// </summary>
        private static Controls.Grid CreateBottomAnchoredLabel(string text, double fontSize, FontWeight weight, Brush background, TextAlignment alignment)
        {
            var grid = CreateStretchGrid(background);
            grid.RowDefinitions.Add(new Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new Controls.RowDefinition { Height = GridLength.Auto });
            var label = WholesaleText(text, fontSize, weight, alignment);
            label.Margin = new Thickness(2, 0, 2, 2);
            Controls.Grid.SetRow(label, 1);
            grid.Children.Add(label);
            return grid;
        }

        /// <summary>
        /// Uses the same bottom anchoring as the label helper. The inner columns use the 1.05:0.75
        /// ratio of the totals table, so the grand-total amount lines up with the amounts above it.
        /// The "0.00" format has no group separator, so 1234.5 prints as "1234.50".
        /// </summary>
        private static Controls.Grid CreateGrandTotalBlock(decimal amount)
        {
            var block = CreateStretchGrid(WholesaleTotalsTintBrush);
            block.RowDefinitions.Add(new Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            block.RowDefinitions.Add(new Controls.RowDefinition { Height = GridLength.Auto });
            var grid = new Controls.Grid { Background = WholesaleGrandTotalBrush };
            grid.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new GridLength(0.75, GridUnitType.Star) });
            var left = WholesaleText("GRAND TOTAL", 13, FontWeights.Bold, TextAlignment.Left);
            left.Margin = new Thickness(3, 1, 2, 1);
            var right = WholesaleText(amount.ToString("0.00", CultureInfo.GetCultureInfo("en-IN")), 13, FontWeights.Bold, TextAlignment.Right);
            right.Margin = new Thickness(2, 1, 3, 1);
            Controls.Grid.SetColumn(right, 1);
            grid.Children.Add(left);
            grid.Children.Add(right);
            // Only the top edge of the border is drawn, at 0.6, which separates the grand total
            // from the tinted space the stretch adds above it.
            var border = new Controls.Border { Background = WholesaleGrandTotalBrush, BorderBrush = WholesaleBorderBrush, BorderThickness = new Thickness(0, 0.6, 0, 0), Child = grid };
            Controls.Grid.SetRow(border, 1);
            block.Children.Add(border);
            return block;
        }

        /// <summary>
        /// The height of 34 is the starting size and also the floor that FitWholesaleHalfPageFooter
        /// never goes below. The tag is how CollectWholesaleStretchGrids recognises these grids.
        /// </summary>
        private static Controls.Grid CreateStretchGrid(Brush background)
        {
            return new Controls.Grid { Background = background, Height = 34, Tag = WholesaleStretchTag, SnapsToDevicePixels = true };
        }

        /// <summary>
        /// NoWrap together with CharacterEllipsis keeps every label on one line; text that is too
        /// wide ends in an ellipsis and does not add a line.
        /// </summary>
        private static Controls.TextBlock WholesaleText(string text, double fontSize, FontWeight weight, TextAlignment alignment)
        {
            return new Controls.TextBlock
            {
                Text = text,
                FontFamily = new WpfFontFamily("Arial"),
                FontSize = fontSize,
                FontWeight = weight,
                TextAlignment = alignment,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
        }

        /// <summary>
        /// The cell takes the grid's background and has zero padding, so the tint fills the whole
        /// cell as the grid grows.
        /// </summary>
        private static TableCell WholesaleStretchCell(Controls.Grid grid)
        {
            var cell = new TableCell(new BlockUIContainer(grid))
            {
                Background = grid.Background,
                BorderBrush = WholesaleBorderBrush,
                BorderThickness = WholesaleBorder,
                Padding = new Thickness(0)
            };
            return cell;
        }

        /// <summary>
        /// A blank or whitespace value prints only the label, and a value is trimmed. For example,
        /// ("No:", " INV-7 ") gives "No: INV-7" and ("No:", null) gives "No:".
        /// </summary>
        private static string LabeledPrintValue(string label, string? value)
            => string.IsNullOrWhiteSpace(value) ? label : label + " " + value.Trim();

        /// <summary>
        /// Names the formats that receive the wholesale half-page layout.
        /// </summary>
        internal static bool IsHalfPageFormat(DocumentPrintFormat format)
            => format == DocumentPrintFormat.A4PortraitHalfPageWholesale;

        /// <summary>
        /// Fills the page height by growing every tagged stretch grid to the same height while the
        /// document still paginates to one page. Nothing changes when there are no stretch grids or
        /// when either page dimension is zero or negative.
        /// </summary>
        private static void FitWholesaleHalfPageFooter(FlowDocument document, double pageWidth, double pageHeight)
        {
            var blocks = new List<Controls.Grid>();
            foreach (var block in document.Blocks)
                CollectWholesaleStretchGrids(block, blocks);
            if (blocks.Count == 0 || pageWidth <= 0 || pageHeight <= 0) return;

            document.PageWidth = pageWidth;
            document.PageHeight = pageHeight;
            // The column width is the page width minus the horizontal padding, with a floor of 1,
            // so the content lays out as a single column across the printable width.
            document.ColumnWidth = Math.Max(1, pageWidth - document.PagePadding.Left - document.PagePadding.Right);
            var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;

            // Sets every stretch grid to the trial height and returns the page count. The count is
            // computed first at a page 0.4 taller and then at the real size, so the returned count
            // comes from a fresh pagination at the real page size after the height change.
            int Pages(double height)
            {
                foreach (var block in blocks) block.Height = height;
                document.PageHeight = pageHeight + 0.4;
                paginator.PageSize = new Size(pageWidth, document.PageHeight);
                paginator.ComputePageCount();
                document.PageHeight = pageHeight;
                paginator.PageSize = new Size(pageWidth, pageHeight);
                paginator.ComputePageCount();
                return paginator.PageCount;
            }

            // If the content already needs more than one page at the minimum height, the grids
            // stay at 34 (the value Pages just set) and no search runs.
            if (Pages(34) > 1) return;
            // Binary search for the largest height that still fits on one page. For example, with
            // pageHeight 560 the first trial is 297: one page raises low to 297, overflow lowers
            // high to 297. The search stops once the gap is 1.5 or less.
            double low = 34, high = Math.Max(34, pageHeight);
            while (high - low > 1.5)
            {
                double middle = (low + high) / 2;
                if (Pages(middle) <= 1) low = middle; else high = middle;
            }
            // The grids still hold the last trial height, which may have overflowed, so they are
            // reset to the last fitting height minus 2, never below 34.
            double final = Math.Max(34, low - 2);
            foreach (var block in blocks) block.Height = final;
        }

        /// <summary>
        /// Descends only through Tables, including tables nested inside cells such as the footer's
        /// tax and totals tables. Other block types are not searched. A grid is collected only when
        /// it sits directly in a BlockUIContainer and carries the stretch tag.
        /// </summary>
        private static void CollectWholesaleStretchGrids(Block block, List<Controls.Grid> blocks)
        {
            switch (block)
            {
                case Table table:
                    foreach (var group in table.RowGroups)
                        foreach (var row in group.Rows)
                            foreach (var cell in row.Cells)
                                foreach (var child in cell.Blocks)
                                    CollectWholesaleStretchGrids(child, blocks);
                    break;
                case BlockUIContainer { Child: Controls.Grid grid } when Equals(grid.Tag, WholesaleStretchTag):
                    blocks.Add(grid);
                    break;
            }
        }

        /// <summary>
        /// The label cell is always bold on the label tint, while value cells are right-aligned on
        /// the value tint. The bold flag marks the heading row and switches both cells to the
        /// header font. The row has one cell more than values, so the four-column tax table expects
        /// three values.
        /// </summary>
        private static void AddWholesaleTaxRow(TableRowGroup group, string label, string[] values, bool bold = false)
        {
            var row = new TableRow();
            row.Cells.Add(WholesaleGridCell(label, TextAlignment.Left, background: WholesaleTaxLabelTintBrush, bold: true, fontSize: bold ? WholesaleTaxGridHeaderFont : 9.4, minHeight: WholesaleTaxRowHeight));
            foreach (var value in values)
                row.Cells.Add(WholesaleGridCell(value, TextAlignment.Right, background: WholesaleTaxValueTintBrush, bold: bold, fontSize: bold ? WholesaleTaxGridHeaderFont : 9.4, minHeight: WholesaleTaxRowHeight));
            group.Rows.Add(row);
        }

        /// <summary>
        /// grandTotal switches to the grand-total brush, bold weight and 13pt. An explicit fontSize
        /// overrides the size in every case. Amounts use en-IN "0.00", so a zero discount prints
        /// "0.00".
        /// </summary>
        private static void AddWholesaleTotalRow(TableRowGroup group, string label, decimal amount, bool bold = false, bool grandTotal = false, double? fontSize = null)
        {
            var background = grandTotal ? WholesaleGrandTotalBrush : WholesaleTotalsTintBrush;
            var size = fontSize ?? (grandTotal ? 13.0 : 9.4);
            var weight = bold || grandTotal ? FontWeights.Bold : FontWeights.Normal;
            var row = new TableRow();
            row.Cells.Add(WholesaleCell(TextAlignment.Left, background, WholesaleParagraph(label, size, weight)));
            row.Cells.Add(WholesaleCell(TextAlignment.Right, background, WholesaleParagraph(amount.ToString("0.00", CultureInfo.GetCultureInfo("en-IN")), size, weight, TextAlignment.Right)));
            group.Rows.Add(row);
        }

        /// <summary>
        /// Every line after the name goes through AddFirmLine, so a line whose parts are all blank
        /// is left out. The "DL No:" prefix is attached only to DlNo1, and DlNo2 follows it
        /// unlabelled.
        /// </summary>
        private static TableCell BuildWholesaleFirmCell(FirmPrintDetails firm)
        {
            var cell = WholesaleCell(TextAlignment.Left, WholesaleFirmTintBrush);
            cell.Blocks.Add(WholesaleParagraph(firm.Name, WholesaleFirmNameFont, FontWeights.Bold, TextAlignment.Left));
            AddFirmLine(cell, JoinNonEmpty(firm.AddressLine1, firm.AddressLine2), 9.4);
            AddFirmLine(cell, JoinNonEmpty(firm.AddressLine3, firm.CityName, firm.Pin, firm.StateName), 9.4);
            var phone = JoinNonEmpty(firm.Mobile, firm.Phone2);
            AddFirmLine(cell, JoinNonEmpty(string.IsNullOrWhiteSpace(phone) ? null : "Phone: " + phone, string.IsNullOrWhiteSpace(firm.Email) ? null : "Email: " + firm.Email), 9.2);
            AddFirmLine(cell, string.IsNullOrWhiteSpace(firm.GstNo) ? null : "GST No: " + firm.GstNo, 9.0, FontWeights.SemiBold);
            AddFirmLine(cell, JoinNonEmpty(string.IsNullOrWhiteSpace(firm.DlNo1) ? null : "DL No: " + firm.DlNo1, firm.DlNo2), 9.0, FontWeights.SemiBold);
            AddFirmLine(cell, string.IsNullOrWhiteSpace(firm.FssaiNo) ? null : "FSSAI No: " + firm.FssaiNo, 9.0, FontWeights.SemiBold);
            return cell;
        }

        /// <summary>
        /// Whitespace-only text is treated as empty and adds no paragraph, so blank firm or party
        /// fields leave no empty line.
        /// </summary>
        private static void AddFirmLine(TableCell cell, string? text, double fontSize, FontWeight? weight = null)
        {
            if (!string.IsNullOrWhiteSpace(text)) cell.Blocks.Add(WholesaleParagraph(text, fontSize, weight));
        }

        /// <summary>
        /// Lists Discount1, Discount2 and Discount4 as percentages with up to two decimals, then
        /// the lump sum as money, joined with "+". Zero or negative parts are left out. For
        /// example, 10, 5 and a lump sum of 25 give "10%+5%+25.00"; no discount gives "".
        /// </summary>
        private static string BuildWholesaleDiscountDisplay(BillPrintLine line)
        {
            var parts = new List<string>();
            if (line.Discount1Percent > 0) parts.Add($"{line.Discount1Percent:0.##}%");
            if (line.Discount2Percent > 0) parts.Add($"{line.Discount2Percent:0.##}%");
            if (line.Discount4Percent > 0) parts.Add($"{line.Discount4Percent:0.##}%");
            if (line.LumpSumDiscount > 0) parts.Add(line.LumpSumDiscount.ToString("0.00", CultureInfo.GetCultureInfo("en-IN")));
            return string.Join("+", parts);
        }

        /// <summary>
        /// Compares the two-character state-code prefix of the GSTINs, ignoring case. For example,
        /// "27…" against "29…" is interstate. A missing or too-short GSTIN on either side counts as
        /// intrastate.
        /// </summary>
        private static bool IsInterstateGst(string firmGst, string partyGst)
        {
            if (string.IsNullOrWhiteSpace(firmGst) || string.IsNullOrWhiteSpace(partyGst) || firmGst.Length < 2 || partyGst.Length < 2)
                return false;
            return !string.Equals(firmGst[..2], partyGst[..2], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Widths are star values, so they are relative: (1.15, 0.85) splits the width 57.5% to
        /// 42.5%. Zero cell spacing lets adjacent cell borders meet.
        /// </summary>
        private static Table WholesaleTable(params double[] widths)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
            foreach (var width in widths)
                table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
            return table;
        }

        /// <summary>
        /// Every paragraph passed in is added in order. The padding of 3.2 on the sides and 1 at
        /// the top and bottom is shared by all header and totals cells.
        /// </summary>
        private static TableCell WholesaleCell(TextAlignment alignment, Brush background, params Paragraph[] paragraphs)
        {
            var cell = new TableCell
            {
                TextAlignment = alignment,
                BorderBrush = WholesaleBorderBrush,
                BorderThickness = WholesaleBorder,
                Background = background,
                Padding = new Thickness(3.2, 1, 3.2, 1)
            };
            foreach (var paragraph in paragraphs)
                cell.Blocks.Add(paragraph);
            return cell;
        }

        /// <summary>
        /// Item cells take the default grid font, background and row height; only the header and
        /// bold flags vary.
        /// </summary>
        private static TableCell WholesaleItemGridCell(string text, TextAlignment alignment, bool header = false, bool bold = false)
            => WholesaleGridCell(text, alignment, header, bold);

        /// <summary>
        /// The text is a TextBlock in a BlockUIContainer rather than a Paragraph, so NoWrap,
        /// ellipsis trimming and MinHeight apply. MinHeight keeps blank padding rows as tall as
        /// filled ones. Null text becomes empty. The background is the override if given, otherwise
        /// cyan for headers and white for other cells.
        /// </summary>
        private static TableCell WholesaleGridCell(string text, TextAlignment alignment, bool header = false, bool bold = false, Brush? background = null, double? fontSize = null, double? minHeight = null)
        {
            var label = new Controls.TextBlock
            {
                Text = text ?? string.Empty,
                TextAlignment = alignment,
                FontSize = fontSize ?? (header ? WholesaleGridHeaderFont : WholesaleGridFont),
                FontWeight = header || bold ? FontWeights.Bold : FontWeights.Normal,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MinHeight = minHeight ?? WholesaleGridRowHeight
            };
            var cell = new TableCell(new BlockUIContainer(label))
            {
                Background = background ?? (header ? WholesaleCyanBrush : WpfBrushes.White),
                BorderBrush = WholesaleBorderBrush,
                BorderThickness = WholesaleBorder,
                Padding = new Thickness(2, 0.5, 2, 0.5)
            };
            return cell;
        }

        /// <summary>
        /// The weight is set on both the Run and the Paragraph. BlockLineHeight stacking fixes the
        /// line pitch at the font size plus 0.6, for example 10.0 for 9.4pt, which keeps the
        /// printed blocks compact and predictable.
        /// </summary>
        private static Paragraph WholesaleParagraph(string text, double fontSize, FontWeight? weight = null, TextAlignment alignment = TextAlignment.Left)
        {
            var fontWeight = weight ?? FontWeights.Normal;
            var paragraph = new Paragraph(new Run(text ?? string.Empty) { FontWeight = fontWeight })
            {
                FontSize = fontSize,
                FontWeight = fontWeight,
                TextAlignment = alignment,
                Margin = new Thickness(0),
                LineHeight = fontSize + 0.6,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            return paragraph;
        }

        /// <summary>
        /// Wholesale bill on the top half of an A4 sheet: firm and party header, a fixed-height item
        /// grid (padded to WholesaleHalfPageItemRows, returns under their own heading), the GST
        /// summary by rate beside the totals, and the grand total. The tax and total bands are
        /// stretch grids, so FitWholesaleHalfPageFooter can grow them to fill the half page.
        /// </summary>
        private static FlowDocument BuildA4PortraitHalfPageWholesaleDocument(
            FirmPrintDetails firm,
            string documentTitle,
            string documentNo,
            DateTime documentDate,
            Party party,
            IReadOnlyList<BillPrintLine> lines,
            decimal grossAmount,
            decimal discount,
            decimal gstAmount,
            decimal netTotal,
            decimal netPayable,
            DocumentPrintHeader? header,
            IReadOnlyList<SalesInvoiceCreditAdjustment> creditAdjustments)
        {
            // The wholesale padding replaces the padding set by CreateBaseDocument.
            // FitWholesaleHalfPageFooter reads this padding to work out the column width.
            var document = CreateBaseDocument(DocumentPrintFormat.A4PortraitHalfPageWholesale);
            document.PagePadding = WholesaleHalfPagePadding;

            // Firm on the left; document and party on the right.
            var headerTable = WholesaleTable(1.15, 0.85);
            var headerGroup = new TableRowGroup();
            var headerRow = new TableRow();
            headerRow.Cells.Add(BuildWholesaleFirmCell(firm));
            // The bold name line prefers the header's patient name, then the party's print name,
            // then its name. Party may be null, which is why every party access below is
            // null-conditional.
            var docCell = WholesaleCell(TextAlignment.Left, WholesaleFirmTintBrush,
                WholesaleParagraph(documentTitle, 12, FontWeights.Bold, TextAlignment.Center),
                WholesaleParagraph(LabeledPrintValue("No:", documentNo) + "    " + LabeledPrintValue("Date:", documentDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)), 9.4, FontWeights.SemiBold),
                WholesaleParagraph(FirstNonEmpty(header?.PatientName, party?.PrintName, party?.Name), WholesaleGridHeaderFont, FontWeights.Bold));
            AddFirmLine(docCell, JoinNonEmpty(party?.AddressLine1, party?.AddressLine2, party?.AddressLine3, party?.City?.Name, party?.PinCode), 9.0);
            AddFirmLine(docCell, JoinNonEmpty(
                string.IsNullOrWhiteSpace(party?.GSTIN) ? null : "GSTIN: " + party!.GSTIN,
                string.IsNullOrWhiteSpace(party?.Mobile) ? null : "Mobile: " + party!.Mobile), 9.0, FontWeights.SemiBold);
            AddFirmLine(docCell, string.IsNullOrWhiteSpace(party?.DrugLicenseNumber) ? null : "DL No: " + party!.DrugLicenseNumber, 9.0);
            headerRow.Cells.Add(docCell);
            headerGroup.Rows.Add(headerRow);
            headerTable.RowGroups.Add(headerGroup);
            document.Blocks.Add(headerTable);

            // Item grid.
            string[] headings = ["Sr", "Item", "Pack", "Batch", "Exp", "Qty", "Free", "MRP", "Rate", "Disc", "GST%", "Amount"];
            // headings, alignments, the column widths and each row's values must keep the same
            // count (twelve) and order; the loops index them together.
            TextAlignment[] alignments =
            [
                TextAlignment.Right, TextAlignment.Left, TextAlignment.Left, TextAlignment.Left, TextAlignment.Left,
                TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right, TextAlignment.Right,
                TextAlignment.Right, TextAlignment.Right
            ];
            var items = WholesaleTable(0.35, 2.6, 0.6, 0.8, 0.55, 0.5, 0.5, 0.65, 0.65, 0.7, 0.45, 0.85);
            var itemGroup = new TableRowGroup();
            var headingRow = new TableRow();
            for (var index = 0; index < headings.Length; index++)
                headingRow.Cells.Add(WholesaleItemGridCell(headings[index], alignments[index], header: true));
            itemGroup.Rows.Add(headingRow);

            // The serial counter is captured by the row callback and advances on every row it
            // builds, so numbering continues wherever the callback is invoked.
            var serial = 1;
            AppendLinesWithReturnSection(
                itemGroup,
                lines,
                line =>
                {
                    // Expiry is printed only when InventoryLabelSettings.ShowExpiry is set;
                    // otherwise the column stays but is empty. Only the last column, the line
                    // amount, is bold.
                    string[] values =
                    [
                        (serial++).ToString(CultureInfo.InvariantCulture),
                        line.Description,
                        line.Pack ?? string.Empty,
                        line.Batch ?? string.Empty,
                        InventoryLabelSettings.ShowExpiry ? line.Expiry : string.Empty,
                        FormatQty(line.Qty),
                        FormatFreeColumn(line),
                        WholesaleMoney(line.Mrp),
                        WholesaleMoney(line.Rate),
                        BuildWholesaleDiscountDisplay(line),
                        FormatPercent(line.GstRate),
                        WholesaleMoney(line.LineTotal)
                    ];
                    var row = new TableRow();
                    for (var index = 0; index < values.Length; index++)
                        row.Cells.Add(WholesaleItemGridCell(values[index], alignments[index], bold: index == values.Length - 1));
                    return row;
                },
                () => CreateSectionHeadingRow("Return Items", headings.Length, WholesaleGridHeaderFont));
            // Pads the grid with blank rows up to WholesaleHalfPageItemRows so the item area keeps
            // a steady height. For example, 7 lines with a limit of 12 add 5 blank rows. The count
            // covers return lines but not the return heading row, and no rows are added once lines
            // reach the limit.
            for (var index = lines.Count; index < WholesaleHalfPageItemRows; index++)
            {
                var row = new TableRow();
                for (var column = 0; column < headings.Length; column++)
                    row.Cells.Add(WholesaleItemGridCell(string.Empty, alignments[column]));
                itemGroup.Rows.Add(row);
            }
            items.RowGroups.Add(itemGroup);
            document.Blocks.Add(items);

            // GST summary by rate on the left, totals and grand total on the right.
            var interstate = header?.IsInterState ?? IsInterstateGst(firm.GstNo, party?.GSTIN ?? string.Empty);
            var taxTable = WholesaleTable(1, 1, 1, 1);
            var taxGroup = new TableRowGroup();
            // The column headings depend on the tax mode, and the rows below must follow the same
            // choice.
            AddWholesaleTaxRow(taxGroup, "GST%", interstate ? ["Taxable", "IGST", "Total"] : ["Taxable", "CGST", "SGST"], bold: true);
            // Return lines are left out of the GST summary. Sale lines are grouped by GST rate in
            // ascending order, one row per rate.
            foreach (var rate in lines.Where(l => !l.IsReturnLine).GroupBy(l => l.GstRate).OrderBy(g => g.Key))
            {
                var taxable = rate.Sum(l => l.TaxableAmount);
                var tax = rate.Sum(l => l.GstAmount);
                // Interstate rows show taxable value, total GST as IGST, and their sum; intrastate
                // rows show taxable value with the summed CGST and SGST. For example, rate 12 with
                // taxable 1000 and tax 120 gives 1000.00, 120.00, 1120.00 when interstate.
                AddWholesaleTaxRow(taxGroup, FormatPercent(rate.Key), interstate
                    ? [WholesaleMoney(taxable), WholesaleMoney(tax), WholesaleMoney(taxable + tax)]
                    : [WholesaleMoney(taxable), WholesaleMoney(rate.Sum(l => l.Cgst)), WholesaleMoney(rate.Sum(l => l.Sgst))]);
            }
            // This row spans all four tax columns and holds the stretch grid, so it is the part of
            // the tax table that grows to fill the page, with "E. & O.E." kept at its bottom.
            var stretchRow = new TableRow();
            var stretchCell = WholesaleStretchCell(CreateBottomAnchoredLabel("E. & O.E.", 8.6, FontWeights.Normal, WholesaleTaxValueTintBrush, TextAlignment.Left));
            stretchCell.ColumnSpan = 4;
            stretchRow.Cells.Add(stretchCell);
            taxGroup.Rows.Add(stretchRow);
            taxTable.RowGroups.Add(taxGroup);

            var totalsTable = WholesaleTable(1.05, 0.75);
            var totalsGroup = new TableRowGroup();
            AddWholesaleTotalRow(totalsGroup, "Gross Amount", grossAmount);
            AddWholesaleTotalRow(totalsGroup, "Discount", discount);
            AddWholesaleTotalRow(totalsGroup, "GST", gstAmount);
            AddWholesaleTotalRow(totalsGroup, "Net Total", netTotal, bold: true);
            // Only adjustments with a positive amount get a "Less CN" row, labelled with the
            // credit note number.
            foreach (var adjustment in creditAdjustments.Where(a => a.AdjustedAmount > 0m))
                AddWholesaleTotalRow(totalsGroup, LabeledPrintValue("Less CN", adjustment.CreditNoteNo), adjustment.AdjustedAmount);
            var grandRow = new TableRow();
            // The grand total shows netPayable rather than netTotal. Its cell spans both columns
            // and is the stretch grid for the totals side.
            var grandCell = WholesaleStretchCell(CreateGrandTotalBlock(netPayable));
            grandCell.ColumnSpan = 2;
            grandRow.Cells.Add(grandCell);
            totalsGroup.Rows.Add(grandRow);
            totalsTable.RowGroups.Add(totalsGroup);

            // Both summary tables are nested in one footer row with zero padding, so they sit side
            // by side with their borders touching. The stretch grids inside them are still
            // reachable by the recursive table search.
            var footer = WholesaleTable(1.25, 0.75);
            var footerGroup = new TableRowGroup();
            var footerRow = new TableRow();
            footerRow.Cells.Add(new TableCell(taxTable) { Padding = new Thickness(0) });
            footerRow.Cells.Add(new TableCell(totalsTable) { Padding = new Thickness(0) });
            footerGroup.Rows.Add(footerRow);
            footer.RowGroups.Add(footerGroup);
            document.Blocks.Add(footer);
            return document;
        }

        /// <summary>
        /// Formats with en-IN and "0.00": two decimals and no group separator. For example,
        /// 1234.567 gives "1234.57" and -5 gives "-5.00".
        /// </summary>
        private static string WholesaleMoney(decimal value)
            => value.ToString("0.00", CultureInfo.GetCultureInfo("en-IN"));
    }
}
