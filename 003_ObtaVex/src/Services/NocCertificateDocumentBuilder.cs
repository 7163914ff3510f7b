/*
 * Builds a printable FlowDocument for a certificate from the values passed in. Blocks go in top to
 * bottom: a two-column table with the document number on the left and the date as dd/MM/yyyy on
 * the right, then a bold, underlined, centred heading. After that come one justified paragraph per
 * string from NocCertificateText.Paragraphs, and finally a right-aligned sign-off and the firm
 * name in bold.
 */
using System.Windows;
using System.Windows.Documents;

namespace ObtaVex.Services;

public static class NocCertificateDocumentBuilder
{
    public static FlowDocument Build(string docNo, DateTime docDate, string mrName, string divisionName, string firmName, bool feminine)
    {
        FlowDocument document = LetterDocument.Create(794, 1123, 64);
        document.FontSize = 14;

        Table meta = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0, 0, 0, 28)
        };
        // Two equal fixed-width columns let the number and the date sit at opposite edges of one
        // line.
        meta.Columns.Add(new TableColumn { Width = new GridLength(330) });
        meta.Columns.Add(new TableColumn { Width = new GridLength(330) });

        TableRowGroup group = new();
        TableRow row = new();
        row.Cells.Add(PlainCell($"Doc No: {docNo}", TextAlignment.Left));
        row.Cells.Add(PlainCell($"Date: {docDate:dd/MM/yyyy}", TextAlignment.Right));
        group.Rows.Add(row);
        meta.RowGroups.Add(group);
        document.Blocks.Add(meta);

        Paragraph title = new(new Run("TO WHOM SOEVER IT MAY CONCERN"))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 16,
            TextAlignment = TextAlignment.Center,
            TextDecorations = TextDecorations.Underline,
            Margin = new Thickness(0, 12, 0, 28)
        };
        document.Blocks.Add(title);

        // The names and the feminine flag are passed through unchanged; all body wording comes
        // from NocCertificateText.
        foreach (string text in NocCertificateText.Paragraphs(mrName, divisionName, feminine))
        {
            Paragraph paragraph = new(new Run(text))
            {
                TextAlignment = TextAlignment.Justify,
                Margin = new Thickness(0, 0, 0, 18),
                LineHeight = 26
            };
            document.Blocks.Add(paragraph);
        }

        Paragraph sign = new(new Run("Yours Faithfully,"))
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 36, 48, 0)
        };
        document.Blocks.Add(sign);

        Paragraph firm = new(new Run(firmName))
        {
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(0, 36, 48, 0)
        };
        document.Blocks.Add(firm);

        return document;
    }

    private static TableCell PlainCell(string text, TextAlignment alignment)
    {
        // A zero margin keeps the cell paragraphs from adding spacing beyond the table's own
        // bottom margin.
        Paragraph p = new(new Run(text))
        {
            Margin = new Thickness(0),
            TextAlignment = alignment,
            FontSize = 14
        };
        return new TableCell(p);
    }
}
