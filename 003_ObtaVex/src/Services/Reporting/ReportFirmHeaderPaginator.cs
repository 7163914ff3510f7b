/*
 * Wraps another document paginator so each preview page gains a firm letter-head band on top and a
 * page-number footer at the bottom. The header height is computed once through
 * ReportFirmHeaderBuilder. The inner paginator, and its FlowDocument when that is the source, is
 * resized to the page height minus header and footer, so content reflows into the space left.
 * GetPage draws the inner page's visual into that middle band on a full-size white page, then the
 * header lines and footer. Page counting and the source are delegated to the inner paginator.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// WPF preview paginator that prepends a firm letter-head band above report page content.
/// </summary>
public sealed class ReportFirmHeaderPaginator : DocumentPaginator
{
    private readonly DocumentPaginator _inner;
    private readonly FirmPrintDetails _firm;
    private readonly string _reportTitle;
    private readonly string _reportSubtitle;
    private readonly double _headerHeight;
    private readonly double _headerFontScale;
    /// <summary>
    /// Set only when the inner source is a FlowDocument; its page size is changed directly so the
    /// text reflows to the reduced content area.
    /// </summary>
    private readonly FlowDocument? _sourceDocument;
    private const double FooterHeight = 22;

    public ReportFirmHeaderPaginator(
        DocumentPaginator inner,
        FirmPrintDetails firm,
        string reportTitle,
        string? reportSubtitle = null,
        double headerFontScale = 1.0)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _firm = firm;
        _reportTitle = reportTitle;
        _reportSubtitle = reportSubtitle ?? string.Empty;
        _headerFontScale = headerFontScale <= 0 ? 1.0 : headerFontScale;
        // The header height must be known before the inner size is set below, since it is
        // subtracted from the page height.
        _headerHeight = ReportFirmHeaderBuilder.ComputeWpfHeaderHeight(
            firm,
            reportTitle,
            _reportSubtitle,
            _headerFontScale);
        _sourceDocument = inner.Source as FlowDocument;

        // A 1122.5-high page with a 67.25 header and the 22 footer leaves 1033.25 for content; the
        // floor of 1 keeps the height positive when header and footer exceed the page.
        SetInnerPageSize(new Size(
            inner.PageSize.Width,
            Math.Max(1, inner.PageSize.Height - _headerHeight - FooterHeight)));
    }

    public override DocumentPage GetPage(int pageNumber)
    {
        DocumentPage page = _inner.GetPage(pageNumber);
        // The missing-page sentinel is passed through unchanged rather than wrapped, so callers
        // can still detect it by reference.
        if (ReferenceEquals(page, DocumentPage.Missing))
        {
            return DocumentPage.Missing;
        }

        // The host page adds header and footer back onto the content size, matching what the
        // PageSize getter reports.
        Size hostSize = new(
            _inner.PageSize.Width,
            _inner.PageSize.Height + _headerHeight + FooterHeight);

        DrawingVisual drawing = new();
        using (DrawingContext context = drawing.RenderOpen())
        {
            // Drawing order is white background, then the clipped body, then header and footer on
            // top.
            context.DrawRectangle(Brushes.White, null, new Rect(hostSize));
            DrawBody(context, page.Visual, hostSize.Width, _inner.PageSize.Height);
            DrawHeader(context, hostSize.Width);
            DrawFooter(context, hostSize, pageNumber);
        }

        // Both the bleed box and the content box cover the whole host page.
        return new DocumentPage(drawing, hostSize, new Rect(hostSize), new Rect(hostSize));
    }

    public override bool IsPageCountValid => _inner.IsPageCountValid;

    public override void ComputePageCount() => _inner.ComputePageCount();

    public override int PageCount => _inner.PageCount;

    public override IDocumentPaginatorSource? Source => _inner.Source;

    /// <summary>
    /// Getter and setter mirror each other: setting an outer size subtracts header and footer
    /// before resizing the inner content, with the same floor of 1.
    /// </summary>
    public override Size PageSize
    {
        get => new(_inner.PageSize.Width, _inner.PageSize.Height + _headerHeight + FooterHeight);
        set
        {
            double contentHeight = Math.Max(1, value.Height - _headerHeight - FooterHeight);
            SetInnerPageSize(new Size(value.Width, contentHeight));
        }
    }

    /// <summary>
    /// Updating the FlowDocument keeps a single full-width column at the new size; the column width
    /// drops the document's left and right padding and is floored at 1.
    /// </summary>
    private void SetInnerPageSize(Size contentSize)
    {
        if (_sourceDocument is not null)
        {
            _sourceDocument.PageWidth = contentSize.Width;
            _sourceDocument.PageHeight = contentSize.Height;
            _sourceDocument.ColumnWidth = Math.Max(
                1,
                contentSize.Width - _sourceDocument.PagePadding.Left - _sourceDocument.PagePadding.Right);
        }

        _inner.PageSize = contentSize;
    }

    private void DrawHeader(DrawingContext context, double width)
    {
        // Starts at the same 4-unit top padding and uses the same 13, 11 and 8.5 sizes as
        // ComputeWpfHeaderHeight, so the drawn lines match the reserved band.
        double y = 4;
        foreach (string line in ReportFirmHeaderBuilder.BuildLines(_firm, _reportTitle, _reportSubtitle))
        {
            FontWeight weight = line == _firm.Name
                ? FontWeights.Bold
                : line == _reportTitle
                    ? FontWeights.SemiBold
                    : FontWeights.Normal;
            double size = line == _firm.Name ? 13 : line == _reportTitle ? 11 : 8.5;
            y = DrawLine(context, line, width, y, size * _headerFontScale, weight);
        }

        // The rule sits 4 units above the body, inside the bottom padding that the height
        // calculation reserves.
        context.DrawLine(
            new Pen(Brushes.LightGray, 0.5),
            new Point(0, _headerHeight - 4),
            new Point(width, _headerHeight - 4));
    }
/// <summary>
/// pageNumber is zero-based, so page 0 prints "Page 1 of N", where N is the inner paginator's
/// current PageCount.
/// </summary>
private void DrawFooter(DrawingContext context, Size pageSize, int pageNumber)
    {
        // Falls back to 1 pixel per DIP when there is no application or main window to read the
        // DPI from.
        double pixelsPerDip = 1;
        if (Application.Current?.MainWindow is Window window)
        {
            pixelsPerDip = VisualTreeHelper.GetDpi(window).PixelsPerDip;
        }

        FormattedText footer = new(
            $"Page {pageNumber + 1} of {PageCount}",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            8,
            Brushes.DimGray,
            pixelsPerDip);

        // The text sits 5 units above the page bottom with a rule 3 units above it, right-aligned
        // 4 units from the edge and clamped at 0 when wider than the page.
        double y = pageSize.Height - footer.Height - 5;
        context.DrawLine(
            new Pen(Brushes.LightGray, 0.5),
            new Point(0, y - 3),
            new Point(pageSize.Width, y - 3));
        context.DrawText(footer, new Point(Math.Max(0, pageSize.Width - footer.Width - 4), y));
    }

    private static double DrawLine(
        DrawingContext context,
        string text,
        double width,
        double y,
        double fontSize,
        FontWeight weight)
    {
        double pixelsPerDip = 1;
        if (Application.Current?.MainWindow is Window window)
        {
            pixelsPerDip = VisualTreeHelper.GetDpi(window).PixelsPerDip;
        }

        FormattedText formatted = new(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal),
            fontSize,
            Brushes.Black,
            pixelsPerDip);

        // Centres the line, clamping at 0 when the text is wider than the page; the returned y is
        // this line's height plus a 2-unit gap.
        Point origin = new(Math.Max(0, (width - formatted.Width) / 2), y);
        context.DrawGeometry(Brushes.Black, null, formatted.BuildGeometry(origin));
        return y + formatted.Height + 2;
    }

    private void DrawBody(DrawingContext context, Visual visual, double width, double height)
    {
        // The absolute viewbox takes exactly the inner page area, and because the target rectangle
        // has the same size, Fill maps it one to one.
        VisualBrush brush = new(visual)
        {
            AlignmentX = AlignmentX.Left,
            AlignmentY = AlignmentY.Top,
            Viewbox = new Rect(0, 0, width, height),
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill
        };

        // The clip keeps the body inside its band, shifted down by the header height, so it cannot
        // draw over the header or footer.
        context.PushClip(new RectangleGeometry(new Rect(0, _headerHeight, width, height)));
        context.DrawRectangle(brush, null, new Rect(0, _headerHeight, width, height));
        context.Pop();
    }
}
