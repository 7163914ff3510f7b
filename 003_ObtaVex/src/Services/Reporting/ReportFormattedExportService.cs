/*
 * Writes report rows either to a formatted Excel workbook or, through a FastReport document, to a
 * PDF. The Excel path keeps only the visible columns, sorted by display order. It then stacks rows
 * from the top: an optional firm block, the title, an optional subtitle, optional summary lines,
 * one column-header row and then the data, where the row kind picks the layout. Last it sizes the
 * columns and saves to the given path. Nothing is stored between calls, so each export stands
 * alone.
 */
using ClosedXML.Excel;
using FastReport.Export.PdfSimple;
using ObtaVex.Models.DTOs;
using System.Collections;

namespace ObtaVex.Services.Reporting;

public sealed class ReportFormattedExportService
{
    /// <summary>
    /// Any key with a non-blank value is accepted, while null, empty or whitespace-only keys give
    /// false.
    /// </summary>
    public static bool SupportsReport(string reportKey) => !string.IsNullOrWhiteSpace(reportKey);

    public string ExportExcel(
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine>? summary,
        string outputPath,
        FirmPrintDetails? firm = null,
        ReportRunOptions? runOptions = null)
    {
        // Every later column position indexes into this list, so sheet column n shows visible[n -
        // 1].
        var visible = VisibleColumns(columns);

        using var workbook = new XLWorkbook();
        // Excel rejects some characters in sheet names and any name over 31 characters, so the
        // title is cleaned before use.
        var sheetName = SanitizeSheetName(title);
        var ws = workbook.Worksheets.Add(sheetName);

        // r is the next 1-based row to write, and each block below moves it down.
        var r = 1;
        var headerRowCount = 0;

        if (firm?.IsConfigured == true)
        {
            ws.Cell(r, 1).Value = firm.Name;
            // Math.Max keeps the merged range at least one column wide even when no column is
            // visible.
            ws.Range(r, 1, r, Math.Max(visible.Count, 1)).Merge();
            ws.Row(r).Style.Font.Bold = true;
            r++;

            if (!string.IsNullOrWhiteSpace(firm.FormattedAddress))
            {
                ws.Cell(r, 1).Value = firm.FormattedAddress!;
                ws.Range(r, 1, r, Math.Max(visible.Count, 1)).Merge();
                r++;
            }
        }

        ws.Cell(r, 1).Value = title;
        ws.Range(r, 1, r, Math.Max(visible.Count, 1)).Merge();
        ws.Row(r).Style.Font.Bold = true;
        ws.Row(r).Style.Font.FontSize = 14;
        r++;

        var subtitle = ReportPrintMetadataBuilder.BuildSubtitle(runOptions);
        if (!string.IsNullOrWhiteSpace(subtitle))
        {
            ws.Cell(r, 1).Value = subtitle;
            ws.Range(r, 1, r, Math.Max(visible.Count, 1)).Merge();
            ws.Row(r).Style.Font.FontColor = XLColor.DarkSlateGray;
            r++;
        }

        // Counts the firm, title and subtitle rows. For example, firm name, address, title and
        // subtitle give 4. These rows repeat at the top of each printed page, and the summary
        // lines are not among them.
        headerRowCount = r - 1;

        if (summary is not null)
        {
            foreach (var line in summary)
            {
                ws.Cell(r, 1).Value = line.Text;
                ws.Range(r, 1, r, Math.Max(visible.Count, 1)).Merge();
                ws.Row(r).Style.Font.FontColor = XLColor.DarkSlateGray;
                r++;
            }
            // Leaves one blank row before the column headers, including when the summary list is
            // empty but not null.
            r++;
        }

        // Column header row
        for (var colIdx = 0; colIdx < visible.Count; colIdx++)
        {
            var cell = ws.Cell(r, colIdx + 1);
            cell.Value = visible[colIdx].Header;
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#EEF4FB");
            cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        r++;

        var firstDataRow = r;
        foreach (var row in rows)
        {
            // Spacer rows take up one sheet row. If they carry a group label it is shown in gray,
            // merged across all columns when more than one is visible.
            if (row is ReportDisplayRow spacerRow && spacerRow.RowKind == ReportRowKind.BlankSpacer)
            {
                if (!string.IsNullOrWhiteSpace(spacerRow.GroupLabel))
                {
                    ws.Cell(r, 1).Value = spacerRow.GroupLabel;
                    ws.Cell(r, 1).Style.Font.FontColor = XLColor.Gray;
                    if (visible.Count > 1)
                    {
                        ws.Range(r, 1, r, visible.Count).Merge();
                    }
                }

                r++;
                continue;
            }

            // Total and heading rows write only the first column's formatted label, merged across
            // the row, so the values in their other columns never reach the sheet.
            var isSummaryRow = row is ReportDisplayRow { RowKind: ReportRowKind.SubTotal or ReportRowKind.GrandTotal or ReportRowKind.DateTotal };
            var isLayoutRow = row is ReportDisplayRow { RowKind: ReportRowKind.GroupHeading or ReportRowKind.DivisionHeading };

            if (isLayoutRow || isSummaryRow)
            {
                var labelText = ReportBindingHelper.FormatCellValue(row, visible[0], 0, isFirstColumn: true);
                var labelCell = ws.Cell(r, 1);
                labelCell.Value = labelText;
                labelCell.Style.Font.Bold = true;
                labelCell.Style.Font.FontSize = isLayoutRow ? 13 : 12;
                if (visible.Count > 1)
                {
                    ws.Range(r, 1, r, visible.Count).Merge();
                }

                var rowFill = ws.Row(r).Style.Fill;
                if (isLayoutRow)
                {
                    // Group headings get a light blue fill and division headings a light green
                    // one. Below, grand totals get a stronger blue than the other totals.
                    rowFill.BackgroundColor = (row as ReportDisplayRow)?.RowKind == ReportRowKind.GroupHeading
                        ? XLColor.FromHtml("#E8F0FA")
                        : XLColor.FromHtml("#E8F5E9");
                }
                else
                {
                    rowFill.BackgroundColor = (row as ReportDisplayRow)?.RowKind == ReportRowKind.GrandTotal
                        ? XLColor.FromHtml("#D6E4F5")
                        : XLColor.FromHtml("#F0F4F8");
                }

                r++;
                continue;
            }

            for (var colIdx = 0; colIdx < visible.Count; colIdx++)
            {
                var col = visible[colIdx];
                var cell = ws.Cell(r, colIdx + 1);
                // The export value keeps numbers and dates typed so that Excel number formats
                // apply, and null is written as an empty cell text.
                var rawVal = ReportBindingHelper.GetExportCellValue(row, col, colIdx, colIdx == 0);
                cell.Value = XLCellValue.FromObject(rawVal ?? string.Empty);
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

                // Numeric values are right-aligned and get the column's Excel number format when
                // the helper returns one.
                if (rawVal is double or int or long or decimal)
                {
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                    var fmt = ReportBindingHelper.GetExcelNumberFormat(col);
                    if (fmt is not null)
                    {
                        cell.Style.NumberFormat.Format = fmt;
                    }
                }
                else if (rawVal is DateTime)
                {
                    var fmt = ReportBindingHelper.GetExcelDateFormat(col);
                    if (fmt is not null)
                    {
                        cell.Style.NumberFormat.Format = fmt;
                    }
                }
                else if (ReportBindingHelper.IsNumericColumn(col))
                {
                    cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
                }
            }
            r++;
        }

        if (r > firstDataRow)
        {
            // The range starts at firstDataRow - 1 so that the column-header row is also centred
            // vertically.
            ws.Range(firstDataRow - 1, 1, r - 1, visible.Count).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        }

        if (headerRowCount > 0)
        {
            ws.PageSetup.SetRowsToRepeatAtTop(1, headerRowCount);
            ws.PageSetup.CenterHorizontally = true;
        }

        // Auto-fit bounds each column between 4 and 60 character widths. Fixed column widths set
        // below then override it.
        ws.Columns().AdjustToContents(4, 60);

        for (var idx = 0; idx < visible.Count; idx++)
        {
            var col = visible[idx];
            if (col.Width > 0 && !col.IsStarWidth)
            {
                // The width is divided by 7 to get approximate characters. For example, 140
                // becomes 20, 14 becomes 2 and is raised to 4, and 700 becomes 100 and is cut to
                // 60. Star-width columns keep the auto-fit width.
                var approxChars = System.Math.Clamp(col.Width / 7.0, 4, 60);
                ws.Column(idx + 1).Width = approxChars;
            }
        }

        workbook.SaveAs(outputPath);
        return outputPath;
    }

    public string ExportPdf(
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine>? summary,
        string outputPath)
    {
        var builder = new ReportFastReportDocumentBuilder();
        // Landscape is used wherever the columns need it. Firm details and run options are not
        // passed here, so the PDF has no firm header or subtitle.
        using var report = builder.BuildReport(title, rows, columns, summary, preferLandscapeWhenNeeded: true);
        // FastReport lays out the pages in Prepare, so it must run before Export.
        report.Prepare();
        using var pdfExport = new PDFSimpleExport();
        report.Export(pdfExport, outputPath);
        return outputPath;
    }

    /// <summary>
    /// OrderBy is stable, so columns with equal DisplayOrder keep their input order.
    /// </summary>
    private static List<ReportColumnOption> VisibleColumns(IReadOnlyList<ReportColumnOption> columns)
        => columns.Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .ToList();

    private static string SanitizeSheetName(string title)
    {
        // For example, "Sales/Q1: North" becomes "Sales_Q1_ North", and it is then cut to its
        // first 31 characters if longer.
        var invalid = new[] { '\\', '/', '*', '?', ':', '[', ']' };
        var clean = title;
        foreach (var ch in invalid)
        {
            clean = clean.Replace(ch, '_');
        }

        return clean.Length > 31 ? clean[..31] : clean;
    }
}
