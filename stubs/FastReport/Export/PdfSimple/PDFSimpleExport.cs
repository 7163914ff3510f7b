// A stand-in for the FastReport library, which is not available here: only the members ObtaVex calls.
// Writes the prepared pages of a report to a PDF file through PDFsharp: fills, border lines and text.
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace FastReport.Export.PdfSimple;

public class PDFSimpleExport : IDisposable
{
    internal void Export(Report report, string fileName)
    {
        using PdfDocument document = new();
        foreach (PreparedPage prepared in report.PreparedPages)
        {
            PdfPage page = document.AddPage();
            page.Width = XUnit.FromMillimeter(prepared.WidthMm);
            page.Height = XUnit.FromMillimeter(prepared.HeightMm);
            using XGraphics gfx = XGraphics.FromPdfPage(page);
            foreach (PreparedText text in prepared.Objects)
            {
                Draw(gfx, text);
            }
        }

        document.Save(fileName);
    }

    public void Dispose()
    {
    }

    private static void Draw(XGraphics gfx, PreparedText item)
    {
        TextObject obj = item.Source;
        const double k = TextLayout.PtPerPx;
        XRect rect = new(item.Bounds.Left * k, item.Bounds.Top * k, item.Bounds.Width * k, item.Bounds.Height * k);
        if (obj.Fill != null)
        {
            gfx.DrawRectangle(new XSolidBrush(ToXColor(obj.Fill.Color)), rect);
        }

        BorderLines lines = obj.Border.Lines;
        if (lines != BorderLines.None)
        {
            XPen pen = new(ToXColor(obj.Border.Color), k); // one pixel wide
            if (lines.HasFlag(BorderLines.Top)) gfx.DrawLine(pen, rect.TopLeft, rect.TopRight);
            if (lines.HasFlag(BorderLines.Bottom)) gfx.DrawLine(pen, rect.BottomLeft, rect.BottomRight);
            if (lines.HasFlag(BorderLines.Left)) gfx.DrawLine(pen, rect.TopLeft, rect.BottomLeft);
            if (lines.HasFlag(BorderLines.Right)) gfx.DrawLine(pen, rect.TopRight, rect.BottomRight);
        }

        if (item.Text.Length == 0)
        {
            return;
        }

        TextLines layout = TextLayout.Layout(obj, item.Text, item.Bounds.Width);
        double pad = TextLayout.PaddingPx * k;
        XRect inner = new(rect.X + pad, rect.Y + pad, Math.Max(0, rect.Width - 2 * pad), Math.Max(0, rect.Height - 2 * pad));
        double blockHeight = layout.Lines.Count * layout.LineHeightPt;
        double y = obj.VertAlign switch
        {
            VertAlign.Center => inner.Y + (inner.Height - blockHeight) / 2,
            _ => inner.Y
        };

        XGraphicsState state = gfx.Save();
        if (obj.Clip)
        {
            gfx.IntersectClip(rect);
        }

        foreach (string line in layout.Lines)
        {
            double width = gfx.MeasureString(line, layout.Font).Width;
            double x = obj.HorzAlign switch
            {
                HorzAlign.Center => inner.X + (inner.Width - width) / 2,
                HorzAlign.Right => inner.Right - width,
                _ => inner.X
            };
            gfx.DrawString(line, layout.Font, XBrushes.Black, x, y, XStringFormats.TopLeft);
            y += layout.LineHeightPt;
        }

        gfx.Restore(state);
    }

    private static XColor ToXColor(System.Drawing.Color color) => XColor.FromArgb(color.A, color.R, color.G, color.B);
}
