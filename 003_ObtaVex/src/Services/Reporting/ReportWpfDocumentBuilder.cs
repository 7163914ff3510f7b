/*
 * Builds a printable WPF FlowDocument for a tabular report and then prepares it for printing.
 * BuildDocument checks for visible columns and rows, derives margin, orientation and a data font
 * size from the printer settings and the column sizing and layout helpers, and then stacks an
 * optional title, an optional intro block, a summary line and the table. BuildTable turns each row
 * item into a table row, giving spacer, heading and total rows of ReportDisplayRow their own
 * layout. BuildPaginator is run on the finished document: it refits fonts through
 * ReportWpfFontSizing and, when a firm or title is present, wraps the paginator in
 * ReportFirmHeaderPaginator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportWpfDocumentBuilder
{
    /// <summary>
    /// A4 sizes in DIPs: 210 mm and 297 mm times MmToDip give about 793.7 and 1122.5; landscape
    /// swaps the two.
    /// </summary>
    private const double A4PortraitWidth = 793.7;
    private const double A4PortraitHeight = 1122.5;
    /// <summary>
    /// Page padding in DIPs, used whenever the configured margin is under 1 mm.
    /// </summary>
    private const double DefaultPagePadding = 36;
    /// <summary>
    /// 96 DIPs per inch divided by 25.4 mm per inch.
    /// </summary>
    private const double MmToDip = 3.7795275590551185;

    /// <summary>
    /// Passes FirmPrintDetails.Empty, so the title is always drawn in the body; with no report key
    /// no intro block is added, and orientation is never forced.
    /// </summary>
    public FlowDocument BuildDocument(
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine>? summary,
        bool preferLandscapeWhenNeeded = true,
        ReportPrinterSettings? printSettings = null)
    {
        return BuildDocument(title, rows, columns, summary, FirmPrintDetails.Empty, preferLandscapeWhenNeeded,
            null, null, null, printSettings);
    }

    /// <summary>
    /// Throws InvalidOperationException when no column is visible or when rows is empty; spacer and
    /// total items count as rows here.
    /// </summary>
    public FlowDocument BuildDocument(
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine>? summary,
        FirmPrintDetails firm,
        bool preferLandscapeWhenNeeded = true,
        string? reportKey = null,
        string? printContextName = null,
        ReportRunOptions? runOptions = null,
        ReportPrinterSettings? printSettings = null,
        bool? forceLandscape = null)
    {
        var visibleColumns = VisibleColumns(columns);
        if (visibleColumns.Count == 0)
        {
            throw new InvalidOperationException("No visible columns to print.");
        }

        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No rows to print.");
        }

        var settings = printSettings ?? new ReportPrinterSettings();
        // Example: a 10 mm margin gives about 37.8 DIPs per side; 0 or 0.5 mm falls back to 36
        // DIPs.
        var margin = settings.ReportMarginMm >= 1 ? settings.ReportMarginMm * MmToDip : DefaultPagePadding;
        var fontScale = settings.ReportDataFontScale > 0 ? settings.ReportDataFontScale : 1;
        var printable = ReportColumnSizingService.BuildPrintableColumns(visibleColumns, rows);
        // The millimetre helpers get a margin of at least 1 mm.
        var marginMm = (float)Math.Max(1, settings.ReportMarginMm);
        // A forced value wins; otherwise landscape needs both the caller's preference and the
        // helper's verdict on the column widths.
        var landscape = forceLandscape ?? preferLandscapeWhenNeeded &&
            ReportPrintLayoutHelper.ResolveLandscape(printable, printable.Count, marginMm);
        // Even a forced portrait becomes landscape when the columns cannot fit the portrait
        // printable width after scaling.
        if (forceLandscape == false &&
            !ReportPrintLayoutHelper.CanFitAfterScaleMm(printable, printable.Count,
                ReportPrintLayoutHelper.GetPrintableWidthMm(false, marginMm)))
        {
            landscape = true;
        }

        var pageWidth = landscape ? A4PortraitHeight : A4PortraitWidth;
        var pageHeight = landscape ? A4PortraitWidth : A4PortraitHeight;
        // Width left for the table between the left and right page padding; BuildTable shares it
        // out across the columns.
        var contentWidth = pageWidth - margin * 2;
        var tableMm = ReportPrintLayoutHelper.EstimateTableWidthMm(printable, printable.Count);
        var printableMm = ReportPrintLayoutHelper.GetPrintableWidthMm(landscape, marginMm);
        // Starting font size only; BuildPaginator later recomputes all table text sizes through
        // ReportWpfFontSizing.
        var documentFontSize = ReportPrintLayoutHelper.ResolvePrintDataFontSize(
            printable.Count, tableMm, printableMm, fontScale);

        // An infinite ColumnWidth keeps the FlowDocument to a single text column, so the table
        // spans the whole content width.
        var document = new FlowDocument
        {
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(margin),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = documentFontSize
        };

        // The body title is added only when firm details are not configured.
        if (!firm.IsConfigured)
        {
            document.Blocks.Add(new Paragraph(new Run(title))
            {
                FontSize = Math.Max(13, documentFontSize + 4),
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        if (!string.IsNullOrWhiteSpace(reportKey))
        {
            ReportSpecializedPrintBuilder.AppendIntroBlock(document, reportKey, printContextName, runOptions);
        }

        if (summary is { Count: > 0 })
        {
            // All summary texts go into one centred grey paragraph, e.g. "Rows: 5   |   Total:
            // 120".
            document.Blocks.Add(new Paragraph(new Run(string.Join("   |   ", summary.Select(s => s.Text))))
            {
                FontSize = Math.Max(8, documentFontSize - 0.5),
                Foreground = Brushes.DimGray,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            });
        }

        document.Blocks.Add(BuildTable(printable, rows, contentWidth));
        return document;
    }

    /// <summary>
    /// Expects a document from BuildDocument. Fonts are refitted first, and only once per document,
    /// so pagination measures final sizes; the page size is set on both the inner and the wrapping
    /// paginator.
    /// </summary>
    public DocumentPaginator BuildPaginator(
        FlowDocument document,
        FirmPrintDetails firm,
        string reportTitle,
        string? reportSubtitle = null,
        ReportPrinterSettings? printSettings = null)
    {
        ReportWpfFontSizing.Apply(document, printSettings?.ReportDataFontScale ?? 1);
        var paginator = ((IDocumentPaginatorSource)document).DocumentPaginator;
        var pageSize = new Size(document.PageWidth, document.PageHeight);
        paginator.PageSize = pageSize;
        var headerScale = printSettings?.ReportHeaderFontScale ?? 1;
        var wrapped = firm.IsConfigured || !string.IsNullOrWhiteSpace(reportTitle)
            ? new ReportFirmHeaderPaginator(paginator, firm, reportTitle, reportSubtitle, headerScale)
            : paginator;
        wrapped.PageSize = pageSize;
        try
        {
            // Forces layout up front; any exception is swallowed, so a paginator is returned even
            // when counting fails.
            wrapped.ComputePageCount();
        }
        catch
        {
        }

        return wrapped;
    }

    /// <summary>
    /// Adds one header row with every column's header, then one body row per item, in input order.
    /// </summary>
    private static Table BuildTable(
        IReadOnlyList<ReportColumnOption> columns,
        IList rows,
        double contentWidth)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        // One TableColumn per width returned for contentWidth; ReportWpfFontSizing later
        // overwrites these widths.
        var printableColumnWidths = ReportPrintLayoutHelper.DistributeWidth((float)contentWidth, columns);
        foreach (var width in printableColumnWidths)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        }

        var headerGroup = new TableRowGroup();
        var headerRow = new TableRow
        {
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(238, 244, 251))
        };
        foreach (var column in columns)
        {
            headerRow.Cells.Add(CreateCell(column.Header, TextAlignment.Center, FontWeights.SemiBold));
        }

        headerGroup.Rows.Add(headerRow);
        table.RowGroups.Add(headerGroup);

        var bodyGroup = new TableRowGroup();
        foreach (var item in rows)
        {
            // Group and division headings, like totals, become a single bold label cell spanning
            // all columns.
            var isGroupHeading = item is ReportDisplayRow heading &&
                                 heading.RowKind is ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading;
            if (item is ReportDisplayRow spacerRow && spacerRow.RowKind == ReportRowKind.BlankSpacer)
            {
                // A blank label becomes a space so the cell still has a run; the row is 4 DIPs
                // tall when unlabelled and 8 when labelled, to make a thin gap.
                var label = string.IsNullOrWhiteSpace(spacerRow.GroupLabel) ? " " : spacerRow.GroupLabel;
                var row = new TableRow
                {
                    FontSize = string.IsNullOrWhiteSpace(spacerRow.GroupLabel) ? 4 : 8
                };
                row.Cells.Add(new TableCell(new Paragraph(new Run(label)))
                {
                    ColumnSpan = columns.Count,
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(0),
                    Foreground = Brushes.Gray
                });
                bodyGroup.Rows.Add(row);
                continue;
            }
            var isSummaryRow = item is ReportDisplayRow r &&
                               r.RowKind is ReportRowKind.SubTotal or ReportRowKind.GrandTotal or ReportRowKind.DateTotal;
            var row2 = new TableRow();
            if (isGroupHeading || isSummaryRow)
            {
                row2.FontWeight = FontWeights.Bold;
                row2.FontSize = isGroupHeading ? 12 : 11;
                // Background by kind: group heading, division heading, grand total and the other
                // totals each get their own colour.
                row2.Background = new SolidColorBrush(isGroupHeading
                    ? item is ReportDisplayRow { RowKind: ReportRowKind.GroupHeading }
                        ? Color.FromRgb(232, 240, 250)
                        : Color.FromRgb(232, 245, 233)
                    : item is ReportDisplayRow { RowKind: ReportRowKind.GrandTotal }
                        ? Color.FromRgb(214, 228, 245)
                        : Color.FromRgb(240, 244, 248));
                // The label is the item formatted against the first column only, since the cell
                // spans the whole row.
                var labelCell = CreateCell(
                    ReportBindingHelper.FormatCellValue(item, columns[0], 0, true),
                    TextAlignment.Left,
                    row2.FontWeight,
                    row2.FontSize,
                    borderless: true);
                labelCell.ColumnSpan = columns.Count;
                row2.Cells.Add(labelCell);
            }
            else
            {
                for (var i = 0; i < columns.Count; i++)
                {
                    var column = columns[i];
                    // Numeric columns are right-aligned; the last argument is true only for the
                    // first column.
                    var value = ReportBindingHelper.FormatCellValue(item, column, i, i == 0);
                    var alignment = ReportBindingHelper.IsNumericColumn(column)
                        ? TextAlignment.Right
                        : TextAlignment.Left;
                    row2.Cells.Add(CreateCell(value, alignment, FontWeights.Normal));
                }
            }

            bodyGroup.Rows.Add(row2);
        }

        table.RowGroups.Add(bodyGroup);
        return table;
    }

    /// <summary>
    /// Null text becomes empty. The font size is set only when given, so other cells inherit from
    /// the row; bordered cells get a 0.5 DIP light grey bottom rule, borderless cells none.
    /// </summary>
    private static TableCell CreateCell(
        string text,
        TextAlignment alignment,
        FontWeight fontWeight,
        double? fontSize = null,
        bool borderless = false)
    {
        var paragraph = new Paragraph(new Run(text ?? string.Empty))
        {
            TextAlignment = alignment,
            FontWeight = fontWeight,
            Margin = new Thickness(2, 1, 2, 1)
        };
        if (fontSize.HasValue)
        {
            paragraph.FontSize = fontSize.Value;
        }

        return new TableCell(paragraph)
        {
            BorderBrush = borderless ? Brushes.Transparent : Brushes.LightGray,
            BorderThickness = borderless ? new Thickness(0) : new Thickness(0, 0, 0, 0.5),
            Padding = new Thickness(2, 1, 2, 1)
        };
    }

    private static TableCell CreateCell(string text, TextAlignment alignment, FontWeight fontWeight) =>
        CreateCell(text, alignment, fontWeight, null, false);

    /// <summary>
    /// Keeps only visible columns, ordered by DisplayOrder; the stable sort keeps input order for
    /// equal values.
    /// </summary>
    private static List<ReportColumnOption> VisibleColumns(IReadOnlyList<ReportColumnOption> columns) =>
        columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
}
