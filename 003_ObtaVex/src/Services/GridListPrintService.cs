/*
 * Builds a paged print preview of a list grid from header/number column descriptions and rows that
 * are already formatted as strings. Show picks the page orientation, splits the rows into one
 * table per page with page breaks between them, and opens the preview as a modal dialog.
 * BuildTable sizes each column from the length of its header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ObtaVex.Windows;

namespace ObtaVex.Services;

/// <summary>
/// Shared print / export preview for OpenSales-style List* grids (Ctrl+F4, Ctrl+P).
/// </summary>
public static class GridListPrintService
{
    /// <summary>
    /// Numeric is passed to LetterDocument.Cell for the header cell and every body cell of that
    /// column.
    /// </summary>
    public readonly record struct Column(string Header, bool Numeric);

    public static void Show(
        string title,
        string subtitle,
        IReadOnlyList<Column> columns,
        IReadOnlyList<IReadOnlyList<string>> rows,
        DependencyObject? context)
    {
        // If there are no columns or no rows, a message is shown and no preview opens.
        if (columns.Count == 0 || rows.Count == 0)
        {
            MessageBox.Show("No rows to print.", "Grid List Print",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // More than seven columns switches to the wide layout, with width and height swapped: 1122
        // × 794 instead of 794 × 1122.
        var wide = columns.Count > 7;
        var width = wide ? 1122d : 794d;
        var height = wide ? 794d : 1122d;
        var flow = LetterDocument.Create(width, height, 28);

        flow.Blocks.Add(LetterDocument.Title(title));
        flow.Blocks.Add(LetterDocument.Body(subtitle));

        // For example, 80 rows in the narrow layout give tables of 34, 34 and 12 rows.
        var rowsPerPage = wide ? 22 : 34;
        for (var start = 0; start < rows.Count; start += rowsPerPage)
        {
            if (start > 0)
                flow.Blocks.Add(new System.Windows.Documents.Paragraph { BreakPageBefore = true, Margin = new Thickness(0) });

            var chunk = rows.Skip(start).Take(rowsPerPage);
            // The content width is the page width minus 56, which is twice the 28 passed to
            // Create.
            flow.Blocks.Add(BuildTable(columns, chunk, width - 56));
        }

        var preview = new LetterPreviewWindow($"Grid List Print — {title}", flow);
        WindowOwnerHelper.ApplyOwner(preview, context);
        preview.ShowDialog();
    }

    private static System.Windows.Documents.Table BuildTable(
        IReadOnlyList<Column> columns,
        IEnumerable<IReadOnlyList<string>> rows,
        double contentWidth)
    {
        var table = new System.Windows.Documents.Table { CellSpacing = 0 };
        // Each column's share is its header length with a floor of 6: headers "No" and "Party
        // Name" give 6 and 10, so the columns get 6/16 and 10/16 of the width.
        var widths = columns.Select(c => Math.Max(6, c.Header.Length)).ToList();
        var total = widths.Sum();
        for (var i = 0; i < columns.Count; i++)
        {
            table.Columns.Add(new System.Windows.Documents.TableColumn
            {
                Width = new GridLength(contentWidth * widths[i] / total)
            });
        }

        var header = new System.Windows.Documents.TableRowGroup();
        var headerRow = new System.Windows.Documents.TableRow();
        foreach (var column in columns)
            headerRow.Cells.Add(LetterDocument.Cell(column.Header, true, column.Numeric));
        header.Rows.Add(headerRow);

        foreach (var row in rows)
        {
            var tableRow = new System.Windows.Documents.TableRow();
            for (var i = 0; i < columns.Count; i++)
            {
                // Rows shorter than the column list are padded with empty cells, and extra values
                // are ignored.
                var value = i < row.Count ? row[i] : string.Empty;
                tableRow.Cells.Add(LetterDocument.Cell(value, false, columns[i].Numeric));
            }

            // Header and data rows share a single row group.
            header.Rows.Add(tableRow);
        }

        table.RowGroups.Add(header);
        return table;
    }
}
