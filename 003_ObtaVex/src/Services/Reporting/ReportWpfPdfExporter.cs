/*
 * Exports a WPF paginated document to PDF through PdfSharp by rasterising each page to a PNG and
 * stretching it over a PDF page. Export creates a new document, appends the pages, refuses to save
 * one with no pages, and returns the path. AppendPages can also add pages to a document the caller
 * already holds.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Writes the pages of a WPF paginator to PDF: each page is rendered to an image at 192 dpi and
/// placed on a PDF page of the same size (1/96 inch units become points).
/// </summary>
public static class ReportWpfPdfExporter
{
    /// <summary>
    /// Twice the 96 units per inch WPF uses, so each unit becomes 2×2 pixels.
    /// </summary>
    private const double RenderDpi = 192;

    /// <summary>
    /// Throws InvalidOperationException before saving anything when the paginator yields no pages.
    /// </summary>
    public static string Export(DocumentPaginator paginator, string outputPath, Size pageSize)
    {
        using var document = new PdfDocument();
        AppendPages(document, paginator, pageSize);
        if (document.PageCount == 0)
            throw new InvalidOperationException("The document has no pages to export.");

        document.Save(outputPath);
        return outputPath;
    }

    public static void AppendPages(PdfDocument document, DocumentPaginator paginator, Size pageSize)
    {
        // The page size must be set before ComputePageCount so that the count reflects the
        // requested size.
        paginator.PageSize = pageSize;
        paginator.ComputePageCount();
        for (int i = 0; i < paginator.PageCount; i++)
        {
            DocumentPage page = paginator.GetPage(i);
            // A page that reports a zero or negative size falls back to the requested size.
            Size size = page.Size.Width > 0 && page.Size.Height > 0 ? page.Size : pageSize;
            PdfPage pdfPage = document.AddPage();
            // An A4 page of 793.7 units wide becomes 793.7 × 72 / 96 = 595.3 points.
            pdfPage.Width = XUnit.FromPoint(size.Width * 72.0 / 96.0);
            pdfPage.Height = XUnit.FromPoint(size.Height * 72.0 / 96.0);
            using XGraphics gfx = XGraphics.FromPdfPage(pdfPage);
            using MemoryStream png = RenderPng(page.Visual, size);
            using XImage image = XImage.FromStream(png);
            gfx.DrawImage(image, 0, 0, pdfPage.Width.Point, pdfPage.Height.Point);
        }
    }

    private static MemoryStream RenderPng(Visual visual, Size size)
    {
        // The A4 width of 793.7 × 2 gives 1587.4, rounded up to 1588 pixels. Max(1) keeps tiny
        // sizes from giving a zero-sized bitmap.
        int width = Math.Max(1, (int)Math.Ceiling(size.Width * RenderDpi / 96.0));
        int height = Math.Max(1, (int)Math.Ceiling(size.Height * RenderDpi / 96.0));
        var bitmap = new RenderTargetBitmap(width, height, RenderDpi, RenderDpi, PixelFormats.Pbgra32);
        var background = new DrawingVisual();
        using (DrawingContext dc = background.RenderOpen())
        {
            // The bitmap starts transparent, so a white rectangle is drawn first and unpainted
            // areas come out white.
            dc.DrawRectangle(Brushes.White, null, new Rect(size));
        }

        bitmap.Render(background);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var stream = new MemoryStream();
        encoder.Save(stream);
        // Rewinds the stream so XImage.FromStream reads the PNG from its start.
        stream.Position = 0;
        return stream;
    }
}
