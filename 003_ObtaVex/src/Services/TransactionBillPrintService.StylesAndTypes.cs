/*
 * Builds the WPF flow-document tables for journal vouchers (line grid, totals block and signature
 * block) and holds the styling shared by bill printing: brushes, border thicknesses, page
 * paddings, per-column character limits and per-format typography. Each builder passes the print
 * format to BillPrintTypography.For for its font sizes, then lays out a Table of star-width
 * columns inside one TableRowGroup. TopAlignedMediaPaginator wraps another paginator so each page
 * is reported at the media size while its content keeps the inner page box. DocumentPrintHeader
 * and BillPrintLine are init-only carriers of header and line values; From copies a document
 * header, reading retail and patient data only from a SalesInvoice or CreditNote.
 */
using System.Windows;
using System.Windows.Documents;
using System.Globalization;
using System.Windows.Media;
using System.Printing;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

/// <summary>
/// WPF print service for printing transaction bills.
/// </summary>
public sealed partial class TransactionBillPrintService
{
    /// <summary>
    /// Renders voucher lines as a five-column grid of serial, account, debit, credit and narration,
    /// with one header row followed by one row per item. An empty Items collection yields a table
    /// holding only the header row.
    /// </summary>
    private static Table BuildJournalLinesTable(JournalVoucher voucher, IReadOnlyDictionary<int, string> partyNames, DocumentPrintFormat format)
    {
        var type = BillPrintTypography.For(format);
        var table = new Table { CellSpacing = 0, FontSize = type.GridDataFontSize };
        // Star widths 0.35, 1.6, 0.7, 0.7 and 1.2 sum to 4.55, so the account column gets 1.6 /
        // 4.55, about 35% of the printed width, and each amount column about 15%.
        table.Columns.Add(new TableColumn { Width = new GridLength(0.35, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.6, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.7, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var rows = new TableRowGroup();
        var header = new TableRow { Background = HeaderBackgroundBrush };
        // Header cells use the same minCharWidth values as the data cells below (4, 36, 14, 14,
        // 28), so each column's minimum stays the same for both rows; only the font size differs.
        header.Cells.Add(GridDataCell("Sr", TextAlignment.Center, true, fontSize: type.GridHeaderFontSize, minCharWidth: 4));
        header.Cells.Add(GridDataCell("Account", TextAlignment.Left, true, fontSize: type.GridHeaderFontSize, minCharWidth: 36));
        header.Cells.Add(GridDataCell("Debit", TextAlignment.Right, true, fontSize: type.GridHeaderFontSize, minCharWidth: 14));
        header.Cells.Add(GridDataCell("Credit", TextAlignment.Right, true, fontSize: type.GridHeaderFontSize, minCharWidth: 14));
        header.Cells.Add(GridDataCell("Narration", TextAlignment.Left, true, fontSize: type.GridHeaderFontSize, minCharWidth: 28));
        rows.Rows.Add(header);
        // The serial number is counted per printed row rather than taken from item Ids, so items
        // with Ids 7, 9 and 12 print as 1, 2 and 3.
        var sr = 1;
        // Ordering by Id fixes the print order regardless of how Items happens to be ordered in
        // memory.
        foreach (var line in voucher.Items.OrderBy(i => i.Id))
        {
            // A PartyId found in partyNames prints that name. A missing id prints as "Ledger #"
            // plus the id, for example "Ledger #42". A null PartyId interpolates as an empty
            // string, leaving just "Ledger #".
            var account = line.PartyId is int pid && partyNames.TryGetValue(pid, out var name)
                ? name
                : $"Ledger #{line.PartyId}";
            rows.Rows.Add(new TableRow
            {
                Cells =
                {
                    GridDataCell(sr.ToString(CultureInfo.InvariantCulture), TextAlignment.Left, fontSize: type.GridDataFontSize, minCharWidth: 4),
                    GridDataCell(account, TextAlignment.Left, fontSize: type.GridDataFontSize, minCharWidth: 36),
                    GridDataCell(line.DebitAmount > 0 ? FormatMoney(line.DebitAmount) : string.Empty, TextAlignment.Right, fontSize: type.GridDataFontSize, minCharWidth: 14),
                    GridDataCell(line.CreditAmount > 0 ? FormatMoney(line.CreditAmount) : string.Empty, TextAlignment.Right, fontSize: type.GridDataFontSize, minCharWidth: 14),
                    GridDataCell(line.Narration ?? string.Empty, TextAlignment.Left, fontSize: type.GridDataFontSize, minCharWidth: 28)
                }
            });
            sr++;
        }
        table.RowGroups.Add(rows);
        return table;
    }

    /// <summary>
    /// The "0.00" custom format always gives exactly two decimals and no group separators, so
    /// 123456.5 prints as "123456.50" and -12.3 as "-12.30". The en-IN culture only supplies the
    /// decimal point and minus sign.
    /// </summary>
    private static string FormatVoucherMoney(decimal value)
        => value.ToString("0.00", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>
    /// Lays out a two-column row: a retention note on the left and stacked total lines on the
    /// right. The caller supplies net, so it is printed as given and not recomputed from amount and
    /// discount.
    /// </summary>
    private static Table BuildVoucherTotalsBlock(decimal amount, decimal discount, decimal net, DocumentPrintFormat format, string amountLabel = "Amount")
    {
        var type = BillPrintTypography.For(format);
        var table = new Table { CellSpacing = 0 };
        // Widths 1 and 0.55 give the totals column 0.55 / 1.55, about 35% of the width.
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(0.55, GridUnitType.Star) });
        // Each total line pads the label left-aligned to 22 characters and the value right-aligned
        // to 10. For example, net 1250 becomes "Net Amount", then 12 padding spaces, a space and "
        // 1250.00". Longer labels or values are not cut; they only push the line wider.
        var totals = new List<Paragraph>
        {
            Paragraph($"{amountLabel,-22} {FormatVoucherMoney(amount),10}", type.DetailFontSize, FontWeights.Bold, TextAlignment.Right)
        };
        // The discount line appears only for a nonzero discount, so a negative discount still
        // prints while zero is omitted and the block shrinks to two lines.
        if (discount != 0)
        {
            totals.Add(Paragraph($"{"Discount",-22} {FormatVoucherMoney(discount),10}", type.DetailFontSize, FontWeights.SemiBold, TextAlignment.Right));
        }
        totals.Add(Paragraph($"{"Net Amount",-22} {FormatVoucherMoney(net),10}", type.DetailFontSize, FontWeights.Bold, TextAlignment.Right));
        var row = new TableRow();
        // The retention note uses the fine-print size, while the totals use the detail size.
        row.Cells.Add(SectionCell(Paragraph("Please retain this voucher for your accounts.", type.FinePrintFontSize, FontWeights.SemiBold)));
        row.Cells.Add(SectionCell(TextAlignment.Right, totals.ToArray()));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    /// <summary>
    /// Two equal-width columns: the left one holds a receiver caption over a blank signing line,
    /// and the right one, right-aligned, names the firm above an authorised-signatory caption. A
    /// null firm.Name interpolates as empty, printing just "For ".
    /// </summary>
    private static Table BuildVoucherSignatureBlock(FirmPrintDetails firm, DocumentPrintFormat format)
    {
        var type = BillPrintTypography.For(format);
        var table = new Table { CellSpacing = 0 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var row = new TableRow();
        row.Cells.Add(SectionCell(
            Paragraph("Received / Authorised By", type.DetailFontSize, FontWeights.Bold),
            Paragraph("________________________", type.DetailFontSize, FontWeights.SemiBold)));
        row.Cells.Add(SectionCell(
            TextAlignment.Right,
            Paragraph($"For {firm.Name}", type.DetailFontSize, FontWeights.Bold, TextAlignment.Right),
            Paragraph("Authorised Signatory", type.FinePrintFontSize, FontWeights.SemiBold, TextAlignment.Right)));
        var group = new TableRowGroup();
        group.Rows.Add(row);
        table.RowGroups.Add(group);
        return table;
    }

    // Wholesale half-page trade colours and strokes.
    static readonly Brush WholesaleCyanBrush = new SolidColorBrush(Color.FromRgb(99, 230, 232));
    /// <summary>
    /// Colour values are set once in static fields and reused by every print call rather than
    /// created per document.
    /// </summary>
    static readonly Brush WholesaleGrandTotalBrush = new SolidColorBrush(Color.FromRgb(217, 242, 114));
    static readonly Brush WholesaleFirmTintBrush = new SolidColorBrush(Color.FromRgb(232, 243, 252));
    static readonly Brush WholesalePartyTintBrush = new SolidColorBrush(Color.FromRgb(236, 248, 239));
    static readonly Brush WholesaleLicenseTintBrush = new SolidColorBrush(Color.FromRgb(255, 247, 221));
    static readonly Brush WholesaleDocumentTintBrush = new SolidColorBrush(Color.FromRgb(241, 237, 250));
    static readonly Brush WholesaleWordsTintBrush = new SolidColorBrush(Color.FromRgb(247, 249, 252));
    static readonly Brush WholesaleTaxTitleTintBrush = new SolidColorBrush(Color.FromRgb(223, 238, 250));
    static readonly Brush WholesaleTaxLabelTintBrush = new SolidColorBrush(Color.FromRgb(238, 245, 251));
    static readonly Brush WholesaleTaxValueTintBrush = new SolidColorBrush(Color.FromRgb(250, 252, 254));
    static readonly Brush WholesaleTermsTintBrush = new SolidColorBrush(Color.FromRgb(255, 248, 232));
    static readonly Brush WholesaleSignatureTintBrush = new SolidColorBrush(Color.FromRgb(240, 248, 242));
    static readonly Brush WholesaleTotalsTintBrush = new SolidColorBrush(Color.FromRgb(247, 242, 252));
    static readonly Brush WholesaleBorderBrush = new SolidColorBrush(Color.FromRgb(196, 203, 212));
    /// <summary>
    /// WholesaleBorder, GridBorder and HalfA4TradeBorder all use the same uniform 0.35 thickness.
    /// </summary>
    static readonly Thickness WholesaleBorder = new(0.35);
    /// <summary>
    /// Thickness arguments run left, top, right, bottom. These four values are identical to
    /// HalfPageBillPadding, but they are separate fields, so changing one does not change the
    /// other.
    /// </summary>
    static readonly Thickness WholesaleHalfPagePadding = new(18.897637795275593, 24.566929133858267, 18.897637795275593, 15.118110236220474);
    /// <summary>
    /// A4 page size in device-independent units (96 per inch): 210 mm by 297 mm.
    /// </summary>
    const double A4WidthDip = 793.7007874015748;
    const double A4HeightDip = 1122.5196850393702;
    /// <summary>
    /// Wholesale bill text sizes, matching the general trade full page (firm 19, grid heading 10.2).
    /// </summary>
    const double WholesaleFirmNameFont = 19;
    /// <summary>
    /// Values 19 and 10.2 feed the GeneralTradeFullPage arm of BillPrintTypography.For, and 9.8
    /// becomes its grid data size.
    /// </summary>
    const double WholesaleGridHeaderFont = 10.2;
    const double WholesaleGridFont = 9.8;
    const double WholesaleTaxGridHeaderFont = 9.6;
    /// <summary>
    /// Tax rows are one unit taller than ordinary grid rows (16 against 15).
    /// </summary>
    const double WholesaleTaxRowHeight = 16;
    const double WholesaleGridRowHeight = 15;
    /// <summary>Marks the filler grids that FitWholesaleHalfPageFooter may stretch.</summary>
    static readonly object WholesaleStretchTag = new();
    /// <summary>
    /// FirmNameBrush, DarkTextBrush, HeaderBackgroundBrush and PanelBackgroundBrush are the general
    /// styling brushes; HeaderBackgroundBrush shades the journal grid's header row.
    /// </summary>
    static readonly Brush FirmNameBrush = new SolidColorBrush(Color.FromRgb(26, 74, 122));
    static readonly Brush DarkTextBrush = new SolidColorBrush(Color.FromRgb(31, 41, 55));
    static readonly Brush HeaderBackgroundBrush = new SolidColorBrush(Color.FromRgb(217, 226, 239));
    static readonly Brush PanelBackgroundBrush = new SolidColorBrush(Color.FromRgb(245, 247, 250));
    /// <summary>
    /// BorderBrushColor, GridLineBrush, WholesaleBorderBrush and HalfA4TradeBorderBrush hold the
    /// same RGB values as separate brushes, so changing one border shade means editing each field.
    /// </summary>
    static readonly Brush BorderBrushColor = new SolidColorBrush(Color.FromRgb(196, 203, 212));
    static readonly Brush GridLineBrush = new SolidColorBrush(Color.FromRgb(196, 203, 212));
    /// <summary>
    /// Thickness order is left, top, right, bottom: 4 units of horizontal padding and 2 of vertical
    /// padding inside each card.
    /// </summary>
    static readonly Thickness CardPadding = new(4, 2, 4, 2);
    static readonly Thickness CardBorder = new(0.4);
    static readonly Thickness GridBorder = new(0.35);
    /// <summary>
    /// Internal, so other types in the assembly can share the same page margins.
    /// </summary>
    internal static readonly Thickness HalfPageBillPadding = new(18.897637795275593, 24.566929133858267, 18.897637795275593, 15.118110236220474);
    internal static readonly Thickness RetailHalfPageBillPadding = new(22.67716535433071, 26.45669291338583, 22.67716535433071, 18.897637795275593);
    /// <summary>
    /// Static field initialisers run in textual order, so HalfPageBillPadding is already set when
    /// this copy of the struct is taken. Moving this line above it would copy a default all-zero
    /// Thickness instead.
    /// </summary>
    internal static readonly Thickness BillPagePadding = HalfPageBillPadding;
    internal static readonly Thickness FullPageBillPadding = new(15.118110236220474, 24.566929133858267, 15.118110236220474, 18.897637795275593);
    /// <summary>
    /// Both detailed arrays hold 17 entries in the same column order, and the full-page limit is
    /// equal to or wider than the half-page limit at every index. For example, index 1 is 22 on
    /// half page and 32 on full page.
    /// </summary>
    static readonly int[] DetailedColumnMaxCharsHalf = { 8, 22, 6, 4, 8, 5, 5, 4, 4, 7, 7, 4, 7, 8, 4, 7, 8 };
    static readonly int[] DetailedColumnMaxCharsFull = { 10, 32, 8, 5, 10, 6, 6, 5, 5, 9, 9, 5, 9, 10, 5, 9, 10 };
    /// <summary>
    /// The compact layout has 13 entries, one per compact column, with 28 characters at index 1.
    /// </summary>
    static readonly int[] CompactColumnMaxChars = { 2, 28, 8, 7, 5, 5, 4, 7, 7, 4, 8, 7, 8 };
    static readonly Brush HalfA4TradeBorderBrush = new SolidColorBrush(Color.FromRgb(196, 203, 212));
    static readonly Thickness HalfA4TradeBorder = new(0.35);

    /// <summary>
    /// Bundles the font sizes and the minimum line-row count for one print format into an immutable
    /// value that each builder fetches once per call.
    /// </summary>
    readonly struct BillPrintTypography
    {
        public double FirmNameSize { get; init; }
        public double PartyNameSize { get; init; }
        public double GridHeaderFontSize { get; init; }
        public double GridDataFontSize { get; init; }
        public double DocTitleSize { get; init; }
        public double FooterTitleSize { get; init; }
        public double NetPayableSize { get; init; }
        public double DetailFontSize { get; init; }
        public double FinePrintFontSize { get; init; }
        public int MinimumLineRows { get; init; }

        /// <summary>
        /// FullPageDetailed, GenerateTradeFullPage and GstSummary return identical values.
        /// GeneralTradeFullPage takes its firm and grid sizes from the wholesale constants and uses
        /// 40 minimum rows. Any other value, including an undefined enum value, falls through to
        /// the HalfPageDetailed set; that recursion ends after one step because HalfPageDetailed
        /// has its own arm.
        /// </summary>
        public static BillPrintTypography For(DocumentPrintFormat format) => format switch
        {
            DocumentPrintFormat.HalfPageDetailed => new BillPrintTypography
            {
                FirmNameSize = 16,
                PartyNameSize = 10.2,
                GridHeaderFontSize = 9,
                GridDataFontSize = 8.8,
                DocTitleSize = 12,
                FooterTitleSize = 8.2,
                NetPayableSize = 10.5,
                DetailFontSize = 7.4,
                FinePrintFontSize = 7.2,
                MinimumLineRows = WholesaleHalfPageItemRows
            },
            DocumentPrintFormat.FullPageDetailed => new BillPrintTypography
            {
                FirmNameSize = 19,
                PartyNameSize = 11.2,
                GridHeaderFontSize = 9.6,
                GridDataFontSize = 9.3,
                DocTitleSize = 14.5,
                FooterTitleSize = 9,
                NetPayableSize = 12.5,
                DetailFontSize = 8.2,
                FinePrintFontSize = 7.8,
                MinimumLineRows = 44
            },
            DocumentPrintFormat.GenerateTradeFullPage => new BillPrintTypography
            {
                FirmNameSize = 19,
                PartyNameSize = 11.2,
                GridHeaderFontSize = 9.6,
                GridDataFontSize = 9.3,
                DocTitleSize = 14.5,
                FooterTitleSize = 9,
                NetPayableSize = 12.5,
                DetailFontSize = 8.2,
                FinePrintFontSize = 7.8,
                MinimumLineRows = 44
            },
            DocumentPrintFormat.GeneralTradeFullPage => new BillPrintTypography
            {
                FirmNameSize = WholesaleFirmNameFont,
                PartyNameSize = 11.2,
                GridHeaderFontSize = WholesaleGridHeaderFont,
                GridDataFontSize = WholesaleGridFont,
                DocTitleSize = 14.5,
                FooterTitleSize = 9,
                NetPayableSize = 12.5,
                DetailFontSize = 8.2,
                FinePrintFontSize = 7.8,
                MinimumLineRows = 40
            },
            DocumentPrintFormat.CompactWholesale => new BillPrintTypography
            {
                FirmNameSize = 14.5,
                PartyNameSize = 9.5,
                GridHeaderFontSize = 8.2,
                GridDataFontSize = 8,
                DocTitleSize = 11,
                FooterTitleSize = 7.6,
                NetPayableSize = 9.5,
                DetailFontSize = 7.6,
                FinePrintFontSize = 7.4,
                MinimumLineRows = 67
            },
            DocumentPrintFormat.GstSummary => new BillPrintTypography
            {
                FirmNameSize = 19,
                PartyNameSize = 11.2,
                GridHeaderFontSize = 9.6,
                GridDataFontSize = 9.3,
                DocTitleSize = 14.5,
                FooterTitleSize = 9,
                NetPayableSize = 12.5,
                DetailFontSize = 8.2,
                FinePrintFontSize = 7.8,
                MinimumLineRows = 44
            },
            _ => For(DocumentPrintFormat.HalfPageDetailed)
        };
    }

    /// <summary>
    /// Decorates another paginator so every page reports the media size, while the inner page's
    /// visual is drawn from the media's top-left corner.
    /// </summary>
    private sealed class TopAlignedMediaPaginator : DocumentPaginator
    {
        readonly DocumentPaginator _inner;
        Size _mediaSize;

        public TopAlignedMediaPaginator(DocumentPaginator inner, Size mediaSize)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            // A width or height that is zero, negative or NaN fails the comparison and falls back
            // to A4 at 793.7 × 1122.5. This covers Size.Empty, whose dimensions are negative
            // infinity.
            _mediaSize = mediaSize.Width > 0 && mediaSize.Height > 0
                ? mediaSize
                : new Size(A4WidthDip, A4HeightDip);
        }

        /// <summary>
        /// The inner visual is placed in a ContainerVisual with no transform, so content stays
        /// anchored at the top-left. Page size and bleed box become the media size, and the content
        /// box keeps the inner PageSize. For example, a 793.7 × 561 page on A4 media reports 793.7
        /// × 1122.5, with content filling the top half.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var page = _inner.GetPage(pageNumber);
            var host = new ContainerVisual();
            host.Children.Add(page.Visual);
            return new DocumentPage(
                host,
                _mediaSize,
                new Rect(_mediaSize),
                new Rect(0, 0, _inner.PageSize.Width, _inner.PageSize.Height));
        }

        /// <summary>
        /// Count, validity and source come straight from the inner paginator, so pagination work
        /// and page numbering stay with it.
        /// </summary>
        public override bool IsPageCountValid => _inner.IsPageCountValid;
        public override int PageCount => _inner.PageCount;
        public override IDocumentPaginatorSource Source => _inner.Source;
        /// <summary>
        /// The getter returns the media size, not the inner page size. The setter only changes the
        /// media size used for later pages and does not resize the inner paginator.
        /// </summary>
        public override Size PageSize
        {
            get => _mediaSize;
            set => _mediaSize = value;
        }
    }

    /// <summary>
    /// Carries the header values a printed bill needs as init-only properties, so a header is fixed
    /// once From builds it.
    /// </summary>
    private sealed class DocumentPrintHeader
    {
        public decimal RoundingAmount { get; init; }
        public bool IsInterState { get; init; }
        public string? Transport { get; init; }
        public string? DispatchThrough { get; init; }
        public string? OrderedBy { get; init; }
        public string? PartyBillNo { get; init; }
        public DateTime? PartyBillDate { get; init; }
        public DateTime? DueDate { get; init; }
        public string? BillType { get; init; }
        public string? Remark1 { get; init; }
        public string? Remark2 { get; init; }
        public string? Remarks { get; init; }
        public string? ChallanNo { get; init; }
        public DateTime? ChallanDate { get; init; }
        public string? OrderNo { get; init; }
        public DateTime? OrderDate { get; init; }
        public bool IsRetailSale { get; init; }
        public string? PatientCode { get; init; }
        public string? PatientName { get; init; }
        public string? PatientMobile { get; init; }
        public string? PatientPlace { get; init; }
        public string? DoctorName { get; init; }
        public string? ShipToName { get; init; }
        public string? ShipToAddress { get; init; }
        public string? ShipToGstin { get; init; }
        public string? ShipToPlace { get; init; }
        public string? Irn { get; init; }
        public string? AckNo { get; init; }
        public DateTime? AckDate { get; init; }
        public string? EwayBillNo { get; init; }
        public DateTime? EwayBillDate { get; init; }
        public DateTime? EwayValidUpto { get; init; }
        public string? SignedQr { get; init; }

        /// <summary>
        /// Challan and order values come from the caller and default to null; the rest are copied
        /// from the header, with BillType turned into its enum name. Retail and patient fields are
        /// read only when the header is a SalesInvoice or CreditNote. Any other header type gives
        /// IsRetailSale false and null patient and doctor fields. SignedQr takes EInvoiceSignedQr.
        /// </summary>
        public static DocumentPrintHeader From(
            Models.Shared.TransactionDocumentHeaderFields header,
            string? remarks,
            string? challanNo = null,
            DateTime? challanDate = null,
            string? orderNo = null,
            DateTime? orderDate = null) =>
            new()
            {
                RoundingAmount = header.RoundingAmount,
                IsInterState = header.IsInterState,
                Transport = header.Transport,
                DispatchThrough = header.DispatchThrough,
                OrderedBy = header.OrderedBy,
                PartyBillNo = header.PartyBillNo,
                PartyBillDate = header.PartyBillDate,
                DueDate = header.DueDate,
                BillType = header.BillType.ToString(),
                Remark1 = header.Remark1,
                Remark2 = header.Remark2,
                Remarks = remarks,
                ChallanNo = challanNo,
                ChallanDate = challanDate,
                OrderNo = orderNo,
                OrderDate = orderDate,
                IsRetailSale = (header as SalesInvoice)?.IsRetailSale == true || (header as CreditNote)?.IsRetailSale == true,
                PatientCode = (header as SalesInvoice)?.PatientCode ?? (header as CreditNote)?.PatientCode,
                PatientName = (header as SalesInvoice)?.PatientName ?? (header as CreditNote)?.PatientName,
                PatientMobile = (header as SalesInvoice)?.PatientMobile ?? (header as CreditNote)?.PatientMobile,
                PatientPlace = (header as SalesInvoice)?.PatientPlace ?? (header as CreditNote)?.PatientPlace,
                DoctorName = (header as SalesInvoice)?.DoctorName ?? (header as CreditNote)?.DoctorName,
                ShipToName = header.ShipToName,
                ShipToAddress = header.ShipToAddress,
                ShipToGstin = header.ShipToGstin,
                ShipToPlace = header.ShipToPlace,
                Irn = header.Irn,
                AckNo = header.AckNo,
                AckDate = header.AckDate,
                EwayBillNo = header.EwayBillNo,
                EwayBillDate = header.EwayBillDate,
                EwayValidUpto = header.EwayValidUpto,
                SignedQr = header.EInvoiceSignedQr
            };
    }
    /// <summary>
    /// Holds one printable bill line. Its string properties default to empty, so formatting code
    /// can print them without null checks, while ProductCode, Pack and Batch remain nullable.
    /// </summary>
    private sealed class BillPrintLine
    {
        public int ProductId { get; init; }
        public string? ProductCode { get; init; }
        public string Description { get; init; } = string.Empty;
        public string UnitName { get; init; } = string.Empty;
        public string HsnCode { get; init; } = string.Empty;
        public string Manufacturer { get; init; } = string.Empty;
        public string Expiry { get; init; } = string.Empty;
        public decimal? Ptr { get; init; }
        public decimal Cgst { get; init; }
        public decimal Sgst { get; init; }
        public decimal Igst { get; init; }
        public string FreeDisplay { get; init; } = string.Empty;
        public string? Pack { get; init; }
        /// <summary>
        /// Defaults to 1 so a line created without a conversion factor is treated as one unit per
        /// unit.
        /// </summary>
        public decimal ConversionFactor { get; init; } = 1m;
        public string? Batch { get; init; }
        public decimal Qty { get; init; }
        public decimal FreeQty { get; init; }
        public decimal SchemeQty { get; init; }
        public decimal Mrp { get; init; }
        public decimal Rate { get; init; }
        public decimal Discount1Percent { get; init; }
        public decimal Discount2Percent { get; init; }
        public decimal Discount4Percent { get; init; }
        public decimal LumpSumDiscount { get; init; }
        public string DiscountDisplay { get; init; } = string.Empty;
        public decimal TotalDiscountAmount { get; init; }
        public decimal NetRate { get; init; }
        public decimal TaxableAmount { get; init; }
        public decimal GstRate { get; init; }
        public decimal GstAmount { get; init; }
        public decimal LineTotal { get; init; }
        public decimal Amount { get; init; }
        public bool IsReturnLine { get; init; }
    }

    private readonly partial record struct TradeLineCell(string Text, TextAlignment Alignment, bool Bold);
}
