/*
 * Builds WPF FlowDocument parts for letters with fixed fonts, sizes and spacing, and writes such a
 * document to a PDF in a temp folder. Create gives the page, Title and Body give paragraphs, and
 * Cell gives bordered table cells. WritePdf passes the document's paginator to
 * ReportWpfPdfExporter and returns the file path.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>Shared builders for letter FlowDocuments (render + export).</summary>
public static class LetterDocument
{
    /// <summary>
    /// Width, height and padding are WPF device-independent units of 1/96 inch, so the default
    /// padding of 36 is 0.375 inch. Setting ColumnWidth to the full page width stops FlowDocument
    /// from splitting wide pages into several columns.
    /// </summary>
    public static FlowDocument Create(double width, double height, double padding = 36)
    {
        return new FlowDocument
        {
            PageWidth = width,
            PageHeight = height,
            PagePadding = new Thickness(padding),
            ColumnWidth = width,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            Background = Brushes.White
        };
    }

    public static Paragraph Title(string text) => new(new Run(text))
    {
        FontSize = 16,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 0, 0, 4)
    };

    public static Paragraph Body(string text) => new(new Run(text))
    {
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Null text becomes an empty run. A header cell gets bold text and a fixed tinted background,
    /// while body cells stay white.
    /// </summary>
    public static TableCell Cell(string? text, bool header, bool rightAlign = false)
    {
        var para = new Paragraph(new Run(text ?? string.Empty))
        {
            Margin = new Thickness(0),
            FontSize = 8,
            FontWeight = header ? FontWeights.Bold : FontWeights.Normal,
            TextAlignment = rightAlign ? TextAlignment.Right : TextAlignment.Left
        };
        return new TableCell(para)
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(0.4),
            Padding = new Thickness(2, 1, 2, 1),
            Background = header ? new SolidColorBrush(Color.FromRgb(232, 238, 244)) : Brushes.White
        };
    }

    /// <summary>Export a letter print document to PDF (first page, size from document).</summary>
    public static string WritePdf(FlowDocument document, string fileName)
    {
        // Each invalid file-name character is replaced by an underscore, so "a/b:c" becomes
        // "a_b_c". ".pdf" is added only when missing, and the check ignores case, so "Report.PDF"
        // is kept as is.
        var safeName = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
        if (!safeName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            safeName += ".pdf";
        }

        var dir = Path.Combine(Path.GetTempPath(), "ObtaVex");
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(dir);
        var outputPath = Path.Combine(dir, safeName);
        var pageSize = new System.Windows.Size(document.PageWidth, document.PageHeight);
        // Resets the column width on the caller's document, in case it was changed after Create,
        // so the export is laid out as one column.
        document.ColumnWidth = document.PageWidth;
        ReportWpfPdfExporter.Export(
            ((IDocumentPaginatorSource)document).DocumentPaginator,
            outputPath,
            pageSize);
        return outputPath;
    }
}
