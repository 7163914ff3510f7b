/*
 * Static toolbar actions for the edit screens: printing a record's label/value pairs as a
 * two-column table through the print dialog, exporting the same pairs to a CSV file the user
 * names, and showing fixed information boxes when refresh, print or export has nothing to act on.
 * Print and export each return early when the user cancels their dialog. Any exception thrown
 * while building or writing the output is shown in an error box rather than passed on to the
 * caller.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace ObtaVex.Services;

/// <summary>
/// Print, export and refresh toolbar actions of the master and voucher edit screens.
/// </summary>
public static class MasterEditToolbarHelper
{
    /// <summary>Prints the record's key fields as a label/value list on the chosen printer.</summary>
    public static void PrintKeyFields(string title, IReadOnlyList<(string Label, string? Value)> fields)
    {
        var dialog = new PrintDialog();
        // ShowDialog returns a nullable bool, so anything but true (cancelled or closed) ends here
        // with no output and no message.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // An infinite column width keeps the flow document in one column across the page
            // instead of splitting it into narrow newspaper columns.
            var document = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                PagePadding = new Thickness(48),
                ColumnWidth = double.PositiveInfinity
            };
            document.Blocks.Add(new Paragraph(new Bold(new Run(title))) { FontSize = 16 });

            var table = new Table { CellSpacing = 0 };
            // Labels get a fixed 160-unit column and values take the rest of the width.
            table.Columns.Add(new TableColumn { Width = new GridLength(160) });
            table.Columns.Add(new TableColumn { Width = GridLength.Auto });
            var rows = new TableRowGroup();
            foreach (var (label, value) in fields)
            {
                var row = new TableRow();
                row.Cells.Add(new TableCell(new Paragraph(new Run(label))));
                // A null value prints as an empty cell.
                row.Cells.Add(new TableCell(new Paragraph(new Run(value ?? string.Empty))));
                rows.Rows.Add(row);
            }

            table.RowGroups.Add(rows);
            document.Blocks.Add(table);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Print failed: {ex.Message}", "Print", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Writes the record's key fields to a CSV file the user picks.</summary>
    public static void ExportKeyFieldsCsv(string title, string fileStem, IReadOnlyList<(string Label, string? Value)> fields)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters not allowed in file names become underscores and the result is trimmed, so
        // "A/B Traders" gives "A_B Traders"; an empty stem falls back to "export.csv".
        var stem = new string((fileStem ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FileName = (stem.Length == 0 ? "export" : stem) + ".csv",
            Title = $"Export {title}"
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("Field,Value");
            foreach (var (label, value) in fields)
                sb.AppendLine(EscapeCsv(label) + "," + EscapeCsv(value));

            // Encoding.UTF8 writes a byte-order mark before the text.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            MessageBox.Show($"Export complete.\n\n{dialog.FileName}", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The title is lowercased inside the sentence: "Customer" gives "Nothing to refresh for a new
    /// unsaved customer."
    /// </summary>
    public static void ShowNothingToRefresh(string title)
        => MessageBox.Show($"Nothing to refresh for a new unsaved {title.ToLowerInvariant()}.", "Refresh",
            MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowVoucherPrintNotAvailable(string voucherLabel)
        => MessageBox.Show($"Printing is not available for {voucherLabel}.", "Print",
            MessageBoxButton.OK, MessageBoxImage.Information);

    public static void ShowVoucherExportNotAvailable(string voucherLabel)
        => MessageBox.Show($"Export is not available for {voucherLabel}.", "Export",
            MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Quotes a field holding a quote, comma or line break and doubles inner quotes.</summary>
    private static string EscapeCsv(string? value)
    {
        value ??= string.Empty;
        // Example: He said "hi", ok is written as "He said ""hi"", ok"; a value with none of these
        // characters is written as it is.
        return value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
    }
}
