/*
 * Builds an Excel workbook from one dashboard snapshot and saves it to the given path in a single
 * call. The Summary and Rankings sheets are always created. The Charts, Details and Masters sheets
 * are added only when their collections are non-null and non-empty. Each sheet has the same
 * layout: title text in row 1, a styled heading row written by Header, and data rows beneath it.
 * Finish then sets column widths, freezes the rows through the heading and puts an auto-filter
 * over the heading and data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ClosedXML.Excel;

namespace ObtaVex.Services;

/// <summary>
/// Exports the current dashboard snapshot to an Excel workbook.
/// Values are exported as displayed.
/// </summary>
public static class DashboardSnapshotExport
{
    /// <summary>
    /// When visibleMasters is given, it replaces data.MasterStats as the row source for the Masters
    /// sheet. That sheet still appears only if data.MasterStats itself has rows.
    /// </summary>
    public static void SaveExcel(
        DashboardSectionData data,
        DashboardArea area,
        DashboardChartPeriod chartPeriod,
        string path,
        IEnumerable<DashboardMasterStat>? visibleMasters = null)
    {
        using XLWorkbook workbook = new();
        IXLWorksheet summary = workbook.Worksheets.Add("Summary");
        summary.Cell(1, 1).Value = data.Title;
        summary.Range(1, 1, 1, 3).Merge();
        summary.Cell(2, 1).Value = $"Snapshot: {data.LoadedAt:dd MMM yyyy HH:mm:ss}";
        summary.Cell(3, 1).Value = $"Area: {area}";
        summary.Cell(4, 1).Value = $"Scope: {data.Subtitle}";
        summary.Cell(5, 1).Value = "Chart period: " + (data.SupportsPeriodStrip ? chartPeriod.ToString() : "Not applicable");
        summary.Cell(6, 1).Value = "Read-only snapshot; refresh in the application for current values.";
        summary.Cell(7, 1).Value = data.Footnote;
        Header(summary, 9, "KPI", "Displayed value", "Detail");
        for (int index = 0; index < data.Metrics.Count; index++)
        {
            DashboardMetric metric = data.Metrics[index];
            // Metric rows start directly under the heading in row 9, so metric 0 lands in row 10
            // and three metrics fill rows 10 to 12.
            int row = index + 10;
            summary.Cell(row, 1).Value = metric.Label;
            summary.Cell(row, 2).Value = metric.Value;
            summary.Cell(row, 3).Value = metric.Detail;
        }
        // The widths array must have at least as many entries as the column count, or Finish
        // throws while indexing it.
        Finish(summary, 3, 9, 44, 28, 76);
        summary.Row(4).Height = 32;
        summary.Row(7).Height = 42;
        summary.Range(4, 1, 7, 1).Style.Alignment.WrapText = true;

        IXLWorksheet rankings = workbook.Worksheets.Add("Rankings");
        rankings.Cell(1, 1).Value = "Rankings are related-report links, not row-specific drill-downs.";
        Header(rankings, 3, "Ranking", "Description", "Entry", "Displayed value");
        int rankingRow = 4;
        // Left ranking rows are written first, then right ranking rows, as one continuous list. An
        // empty ranking adds no rows and leaves no gap.
        foreach (DashboardRanking ranking in new[] { data.Left, data.Right })
        {
            foreach (DashboardRank rank in ranking.Rows)
            {
                rankings.Cell(rankingRow, 1).Value = ranking.Title;
                rankings.Cell(rankingRow, 2).Value = ranking.Description;
                rankings.Cell(rankingRow, 3).Value = rank.Name;
                rankings.Cell(rankingRow++, 4).Value = rank.Value;
            }
        }
        Finish(rankings, 4, 3, 28, 68, 46, 24);

        if (data.Charts is { Count: > 0 })
        {
            IXLWorksheet charts = workbook.Worksheets.Add("Charts");
            charts.Cell(1, 1).Value = "Chart values are exported as numbers; units and scope are in the description.";
            Header(charts, 3, "Chart", "Description", "Point", "Value");
            int chartRow = 4;
            // Output is capped at the first four charts and sixteen points per chart, so there are
            // at most 64 data rows, in rows 4 to 67.
            foreach (DashboardChart chart in data.Charts.Take(4))
            {
                foreach (DashboardChartPoint point in chart.Points.Take(16))
                {
                    charts.Cell(chartRow, 1).Value = chart.Title;
                    charts.Cell(chartRow, 2).Value = chart.Description;
                    charts.Cell(chartRow, 3).Value = point.Name;
                    charts.Cell(chartRow++, 4).Value = point.Value;
                }
            }
            Finish(charts, 4, 3, 32, 68, 30, 20);
            // Set after Finish so the value column shows two decimals with thousands separators,
            // and negatives in red parentheses.
            charts.Column(4).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00)";
        }

        if (data.DetailRows is { Count: > 0 })
        {
            IXLWorksheet details = workbook.Worksheets.Add("Details");
            details.Cell(1, 1).Value = data.DetailHeading;
            Header(details, 3, "Item", "Detail", "Displayed value", "Note");
            for (int index = 0; index < data.DetailRows.Count; index++)
            {
                DashboardDetailRow row = data.DetailRows[index];
                int destination = index + 4;
                details.Cell(destination, 1).Value = row.Label;
                details.Cell(destination, 2).Value = row.SubLabel;
                details.Cell(destination, 3).Value = row.Value;
                details.Cell(destination, 4).Value = row.Hint;
            }
            Finish(details, 4, 3, 42, 34, 25, 36);
        }

        if (data.MasterStats is { Count: > 0 })
        {
            IXLWorksheet masters = workbook.Worksheets.Add("Masters");
            masters.Cell(1, 1).Value = "Filtered business masters; blank means no active-status field.";
            Header(masters, 3, "Group", "Master", "Total", "Active / Open", "Inactive / Closed");
            // ToList lets the chosen sequence be enumerated once and then indexed by row position.
            IEnumerable<DashboardMasterStat> masterRows = visibleMasters ?? data.MasterStats;
            List<DashboardMasterStat> exportedMasters = masterRows.ToList();
            for (int index = 0; index < exportedMasters.Count; index++)
            {
                DashboardMasterStat master = exportedMasters[index];
                int destination = index + 4;
                masters.Cell(destination, 1).Value = master.Group;
                masters.Cell(destination, 2).Value = master.Name;
                masters.Cell(destination, 3).Value = master.Total;
                // When Active is null, both the active and inactive cells stay blank, which is the
                // case the note in row 1 describes.
                if (master.Active is { } active)
                {
                    masters.Cell(destination, 4).Value = active;
                    masters.Cell(destination, 5).Value = master.Inactive;
                }
            }
            Finish(masters, 5, 3, 28, 44, 18, 22, 24);
            masters.Columns(3, 5).Style.NumberFormat.Format = "#,##0";
        }
        workbook.SaveAs(path);
    }

    /// <summary>
    /// Writes the headings left to right from column A, then styles exactly that span as bold white
    /// text on a fixed dark fill. The number of headings sets the range width.
    /// </summary>
    private static void Header(IXLWorksheet sheet, int row, params string[] headings)
    {
        for (int index = 0; index < headings.Length; index++)
        {
            sheet.Cell(row, index + 1).Value = headings[index];
        }

        IXLRange range = sheet.Range(row, 1, row, headings.Length);
        range.Style.Font.SetBold().Font.SetFontColor(XLColor.White);
        range.Style.Fill.SetBackgroundColor(XLColor.FromHtml("#173A55"));
    }

    /// <summary>
    /// Shared closing layout for a sheet: it enlarges the title cell and sets the first columns'
    /// widths in array order. It also freezes every row through the heading and filters from the
    /// heading down to the last used row.
    /// </summary>
    private static void Finish(IXLWorksheet sheet, int columns, int headerRow, params double[] widths)
    {
        sheet.Cell(1, 1).Style.Font.SetBold().Font.SetFontSize(15);
        for (int index = 0; index < columns; index++)
        {
            sheet.Column(index + 1).Width = widths[index];
        }
        sheet.SheetView.FreezeRows(headerRow);
        // The ?? fallback and Math.Max keep the range from ending above the heading. With heading
        // row 3 and entries up to row 12 the filter spans rows 3 to 12; with no entries it covers
        // row 3 alone.
        sheet.Range(headerRow, 1, Math.Max(headerRow, sheet.LastRowUsed()?.RowNumber() ?? headerRow), columns).SetAutoFilter();
    }
}
