/*
 * Turns report rows and column options into a FastReport Report, adding one page definition for
 * each column section returned by ReportColumnSizingService. BuildReport filters and orders the
 * visible columns, then calls AddSectionPage once per section. Each call builds a string-only
 * DataTable for that section's columns and registers it under a per-section name. It then lays out
 * a page header (firm block plus column captions), an optional summary title band, and a data band
 * whose cells bind to that table through bracketed expressions. Margin, orientation, column widths
 * and font sizes all come from ReportPrintLayoutHelper.
 */
using System.Collections;
using System.Data;
using System.Drawing;
using FastReport;
using FastReport.Data;
using FastReport.Utils;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class ReportFastReportDocumentBuilder
{
    public Report BuildReport(
        string title,
        IList rows,
        IReadOnlyList<ReportColumnOption> columns,
        IReadOnlyList<ReportSummaryLine>? summary,
        FirmPrintDetails? firm = null,
        bool preferLandscapeWhenNeeded = true,
        ReportRunOptions? runOptions = null,
        string? printContextName = null,
        double? marginMmOverride = null,
        double dataFontScale = 1.0,
        double headerFontScale = 1.0)
    {
        // No visible columns or no rows throws InvalidOperationException instead of returning an
        // empty report, so callers must handle that exception.
        List<ReportColumnOption> visibleColumns = VisibleColumns(columns);
        if (visibleColumns.Count == 0)
        {
            throw new InvalidOperationException("No visible columns to print.");
        }

        if (rows.Count == 0)
        {
            throw new InvalidOperationException("No rows to print.");
        }

        // A null firm is replaced with FirmPrintDetails.Empty, so the header helpers always
        // receive an instance.
        FirmPrintDetails firmDetails = firm ?? FirmPrintDetails.Empty;
        Report report = new Report();
        // Every section receives the full rows list, so each section's page repeats all rows with
        // that section's subset of columns.
        IReadOnlyList<ReportPdfColumnSection> sections = ReportColumnSizingService.BuildPdfColumnSections(visibleColumns, rows, preferLandscapeWhenNeeded);
        foreach (ReportPdfColumnSection section in sections)
        {
            AddSectionPage(report, title, rows, section, summary, firmDetails, preferLandscapeWhenNeeded, runOptions, printContextName, marginMmOverride, dataFontScale, headerFontScale);
        }

        return report;
    }

    private static void AddSectionPage(
        Report report,
        string title,
        IList rows,
        ReportPdfColumnSection section,
        IReadOnlyList<ReportSummaryLine>? summary,
        FirmPrintDetails firmDetails,
        bool preferLandscapeWhenNeeded,
        ReportRunOptions? runOptions,
        string? printContextName,
        double? marginMmOverride,
        double dataFontScale,
        double headerFontScale)
    {
        IReadOnlyList<ReportColumnOption> visibleColumns = section.Columns;
        // The section number keeps data source names distinct within the one Report, e.g.
        // ReportData1 and ReportData2, so each section's band binds to its own table.
        string dataName = $"ReportData{section.SectionNumber}";
        DataTable printTable = BuildPrintRows(visibleColumns, rows, dataName);
        // An explicit margin wins; otherwise the margin is resolved from this section's column
        // count, not the whole report's.
        float marginMm = (float)(marginMmOverride ?? ReportPrintLayoutHelper.ResolveMarginMm(visibleColumns.Count));
        // Landscape requires both the caller's permission and the helper's decision for this
        // section's columns and margin.
        bool landscape = preferLandscapeWhenNeeded && ReportPrintLayoutHelper.ResolveLandscape(visibleColumns, visibleColumns.Count, marginMm);
        string? sectionSubtitle = BuildSectionSubtitle(runOptions, printContextName, section);
        // Units.Millimeters converts millimetres into FastReport's layout units. printableWidth is
        // used for placing objects, while printableWidthMm below is the same width in millimetres
        // for the font helpers.
        float printableWidth = ReportPrintLayoutHelper.GetPrintableWidthMm(landscape, marginMm) * Units.Millimeters;
        float[] colWidths = ReportPrintLayoutHelper.DistributeWidth(printableWidth, visibleColumns);
        float tableWidthMm = ReportPrintLayoutHelper.EstimateTableWidthMm(visibleColumns, visibleColumns.Count);
        float printableWidthMm = ReportPrintLayoutHelper.GetPrintableWidthMm(landscape, marginMm);
        float dataFontSize = ReportPrintLayoutHelper.ResolvePrintDataFontSize(visibleColumns.Count, tableWidthMm, printableWidthMm, dataFontScale);
        float headerFontSize = ReportPrintLayoutHelper.ResolvePrintHeaderFontSize(visibleColumns.Count, tableWidthMm, printableWidthMm, headerFontScale);
        // Smaller data fonts get the taller row: a data font of 8 pt gives 7.5 mm rows, and 9 pt
        // gives 6.5 mm.
        float rowHeight = Units.Millimeters * (dataFontSize <= 8.5f ? 7.5f : 6.5f);
        float firmHeaderHeight = Units.Millimeters * ReportFirmHeaderBuilder.ComputeFastReportHeaderHeightMm(firmDetails, title, sectionSubtitle);
        // Likewise, a header font of 9.5 pt or less gives a 9.5 mm caption row; anything larger
        // gives 8.5 mm.
        float tableHeaderHeight = Units.Millimeters * (headerFontSize <= 9.5f ? 9.5f : 8.5f);

        // Paper size is set at portrait A4 dimensions before the Landscape flag: FastReport swaps
        // width and height when the flag is set, so a size set after it would undo the swap.
        ReportPage page = new ReportPage
        {
            PaperWidth = 210f,
            PaperHeight = 297f,
            Landscape = landscape,
            LeftMargin = marginMm,
            RightMargin = marginMm,
            TopMargin = marginMm,
            BottomMargin = marginMm,
            UnlimitedHeight = false,
            UnlimitedWidth = false
        };
        report.Pages.Add(page);

        // The table is registered and then looked up under the same name; enabling the returned
        // source makes it usable as the data band's DataSource.
        report.RegisterData(printTable, dataName);
        DataSourceBase printDataSource = report.GetDataSource(dataName);
        printDataSource.Enabled = true;

        // The band's height is the firm block plus the caption row. Captions are placed at y =
        // firmHeaderHeight so they sit directly under the firm text.
        PageHeaderBand headerBand = new PageHeaderBand
        {
            Height = firmHeaderHeight + tableHeaderHeight,
            CanGrow = true
        };
        ReportComponentCollection? objects = headerBand.Objects;
        // The firm block has a fixed height with clipping, so overflow is cut off rather than
        // pushing the captions down. Its font scales with headerFontScale but never drops below 8
        // pt; a scale of 0.8 gives 7.2, raised to 8.
        TextObject firmHeaderText = new TextObject
        {
            Bounds = new RectangleF(0f, 0f, printableWidth, firmHeaderHeight),
            Text = ReportFirmHeaderBuilder.BuildFastReportHeaderText(firmDetails, title, sectionSubtitle),
            HorzAlign = HorzAlign.Center,
            VertAlign = VertAlign.Center,
            Font = new Font("Segoe UI", Math.Max(8f, (float)(9.0 * headerFontScale)), FontStyle.Regular),
            WordWrap = true,
            CanGrow = false,
            Clip = true
        };
        objects.Add(firmHeaderText);
        // Captions are laid edge to edge using the same colWidths as the data cells, so each
        // caption sits exactly above its column.
        float x = 0f;
        for (int i = 0; i < visibleColumns.Count; i++)
        {
            AddHeaderCell(headerBand, visibleColumns[i].Header, x, colWidths[i], firmHeaderHeight, tableHeaderHeight, headerFontSize);
            x += colWidths[i];
        }

        page.PageHeader = headerBand;

        // The summary band is added only when there are lines. It becomes this page's ReportTitle,
        // so with several sections it appears at the start of each one.
        if (summary != null && summary.Count > 0)
        {
            ReportTitleBand summaryBand = new ReportTitleBand
            {
                Height = Units.Millimeters * 8f,
                CanGrow = true
            };
            ReportComponentCollection summaryObjects = summaryBand.Objects;
            TextObject summaryText = new TextObject
            {
                Bounds = new RectangleF(0f, 0f, printableWidth, Units.Millimeters * 8f),
                Text = string.Join("   |   ", summary.Select(s => s.Text)),
                HorzAlign = HorzAlign.Center,
                Font = new Font("Segoe UI", Math.Max(8f, dataFontSize - 0.5f)),
                VertAlign = VertAlign.Center,
                WordWrap = true,
                CanGrow = true
            };
            summaryObjects.Add(summaryText);
            page.ReportTitle = summaryBand;
        }

        // CanGrow and CanShrink let each printed row take the height its tallest cell needs
        // instead of the fixed rowHeight.
        DataBand dataBand = new DataBand
        {
            Height = rowHeight,
            CanGrow = true,
            CanShrink = true,
            DataSource = printDataSource
        };
        float dataX = 0f;
        for (int i = 0; i < visibleColumns.Count; i++)
        {
            // Col{i} matches the column names BuildPrintRows creates in the same order, so index i
            // binds visibleColumns[i], e.g. "[ReportData1.Col0]".
            string column = $"Col{i}";
            HorzAlign align = ReportBindingHelper.IsNumericColumn(visibleColumns[i])
                ? HorzAlign.Right
                : HorzAlign.Left;
            AddDataCell(dataBand, $"[{dataName}.{column}]", dataX, colWidths[i], rowHeight, align, dataFontSize);
            dataX += colWidths[i];
        }

        // The heading cell spans the full width on top of the data cells in the same band. Heading
        // rows fill only RowLabel and other rows fill only the Col values, so only one layer shows
        // text on any row. Its font is one point larger than the data font.
        AddMergedHeadingCell(dataBand, dataName, printableWidth, rowHeight, dataFontSize + 1f);
        page.Bands.Add(dataBand);
    }

    private static DataTable BuildPrintRows(IReadOnlyList<ReportColumnOption> visibleColumns, IList rows, string tableName)
    {
        // Every column is typed as string because cell values are pre-formatted with
        // ReportBindingHelper.FormatCellValue before binding.
        DataTable table = new DataTable(tableName);
        table.Columns.Add("RowKind", typeof(string));
        table.Columns.Add("RowLabel", typeof(string));
        for (int i = 0; i < visibleColumns.Count; i++)
        {
            table.Columns.Add($"Col{i}", typeof(string));
        }

        foreach (object row in rows)
        {
            DataRow dataRow = table.NewRow();
            dataRow["RowKind"] = ReportBindingHelper.GetRowKind(row).ToString();
            // Three cases apply: a section heading fills only RowLabel, a blank spacer fills
            // nothing and prints as an empty row, and any other row fills every Col cell. Only
            // index 0 is passed as the first column.
            if (ReportBindingHelper.IsSectionHeadingRow(row))
            {
                dataRow["RowLabel"] = ReportBindingHelper.GetSectionLabel(row);
            }
            else if (!ReportBindingHelper.IsBlankSpacerRow(row))
            {
                for (int i = 0; i < visibleColumns.Count; i++)
                {
                    dataRow[$"Col{i}"] = ReportBindingHelper.FormatCellValue(row, visibleColumns[i], i, isFirstColumn: i == 0);
                }
            }

            table.Rows.Add(dataRow);
        }

        return table;
    }

    /// <summary>
    /// With one section, the parameter subtitle is returned unchanged, including null. With
    /// several, "Column section 2 of 3" is appended after a separator, or stands alone when the
    /// parameter text is blank.
    /// </summary>
    private static string? BuildSectionSubtitle(ReportRunOptions? runOptions, string? printContextName, ReportPdfColumnSection section)
    {
        string? parameters = ReportPrintMetadataBuilder.BuildSubtitle(runOptions, printContextName);
        if (section.SectionCount <= 1)
        {
            return parameters;
        }

        string sectionLabel = $"Column section {section.SectionNumber} of {section.SectionCount}";
        return string.IsNullOrWhiteSpace(parameters)
            ? sectionLabel
            : $"{parameters}   |   {sectionLabel}";
    }

    private static List<ReportColumnOption> VisibleColumns(IReadOnlyList<ReportColumnOption> columns)
    {
        // OrderBy is a stable sort, so columns with equal DisplayOrder keep their input order.
        return columns.Where(c => c.IsVisible).OrderBy(c => c.DisplayOrder).ToList();
    }

    /// <summary>
    /// The top argument places the caption below the firm block, and CanGrow lets a long wrapped
    /// caption make the header taller.
    /// </summary>
    private static void AddHeaderCell(BandBase band, string text, float left, float width, float top, float height, float fontSize)
    {
        ReportComponentCollection objects = band.Objects;
        TextObject cell = new TextObject
        {
            Bounds = new RectangleF(left, top, width, height),
            Text = text,
            Font = new Font("Segoe UI", fontSize, FontStyle.Bold),
            Fill = new SolidFill(Color.FromArgb(238, 244, 251)),
            Border = new Border { Lines = BorderLines.All, Color = Color.FromArgb(210, 220, 230) },
            HorzAlign = HorzAlign.Center,
            VertAlign = VertAlign.Center,
            WordWrap = true,
            CanGrow = true,
            Clip = true
        };
        objects.Add(cell);
    }

    /// <summary>
    /// GrowToBottom stretches every cell in a row to the band's final height, so the borders of
    /// short cells line up with the tallest one. AutoShrink reduces the font width of text that
    /// does not fit, bounded by AutoShrinkMinSize.
    /// </summary>
    private static void AddDataCell(BandBase band, string expression, float left, float width, float height, HorzAlign align, float fontSize)
    {
        ReportComponentCollection objects = band.Objects;
        TextObject cell = new TextObject
        {
            Bounds = new RectangleF(left, 0f, width, height),
            Text = expression,
            HorzAlign = align,
            VertAlign = VertAlign.Top,
            Font = new Font("Segoe UI", fontSize),
            Border = new Border { Lines = BorderLines.All, Color = Color.FromArgb(220, 226, 234) },
            WordWrap = true,
            CanGrow = true,
            GrowToBottom = true,
            AutoShrink = AutoShrinkMode.FontWidth,
            AutoShrinkMinSize = 0.75f
        };
        objects.Add(cell);
    }

    /// <summary>
    /// The heading has no border and does not wrap, so a label too long for the printable width is
    /// shrunk and then clipped rather than wrapped onto a second line.
    /// </summary>
    private static void AddMergedHeadingCell(BandBase band, string dataName, float printableWidth, float height, float fontSize)
    {
        ReportComponentCollection objects = band.Objects;
        TextObject heading = new TextObject
        {
            Bounds = new RectangleF(0f, 0f, printableWidth, height),
            Text = $"[{dataName}.RowLabel]",
            HorzAlign = HorzAlign.Left,
            VertAlign = VertAlign.Center,
            Font = new Font("Segoe UI", fontSize, FontStyle.Bold),
            Border = new Border { Lines = BorderLines.None },
            WordWrap = false,
            Clip = true,
            AutoShrink = AutoShrinkMode.FontWidth,
            AutoShrinkMinSize = 0.75f
        };
        objects.Add(heading);
    }
}
