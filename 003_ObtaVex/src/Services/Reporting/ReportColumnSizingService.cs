/*
 * Computes column widths in two units: on-screen DataGrid widths in pixels, and PDF print widths
 * in millimetres, both taken from header length and the formatted cell text. ApplyBestFitToGrid
 * matches each grid column to a visible column option by SortMemberPath. It keeps a fixed width or
 * measures the cells. BuildPdfColumnSections first clones the visible columns with print widths
 * through BuildPrintableColumns. It returns one section for up to 16 columns; otherwise it packs
 * the rest greedily into width-limited sections, each led by the first column. Cell text always
 * comes from ReportBindingHelper.FormatCellValue, so measured lengths match what is displayed.
 */
using ObtaVex.Models.DTOs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Best-fit column widths for report grids and PDF print, based on customized headers and rows.
/// </summary>
public static class ReportColumnSizingService
{
    /// <summary>
    /// Grid width is characters × 7.8 + 22 pixels, so a 10-character header gives 100 pixels before
    /// clamping to the 48–420 range below.
    /// </summary>
    private const double CharWidth = 7.8;
    private const double Padding = 22.0;
    private const double MinGridWidth = 48.0;
    private const double MaxGridWidth = 420.0;
    /// <summary>
    /// Pixels are divided by this to get millimetres, so 378 pixels become 100 mm.
    /// </summary>
    private const float PixelToMm = 3.78f;

    /// <summary>Fits text columns on A4 printed page (mm).</summary>
    private const float MinPrintColumnWidthMm = 10f;

    /// <summary>
    /// Print caps chosen by ResolvePrintColumnCapMm: numeric columns get 20 mm, "Pack" columns 24
    /// mm, the first text column 48 mm and any other text column 36 mm.
    /// </summary>
    private const float MaxPrintTextColumnWidthMm = 48f;
    private const float MaxPrintNumericColumnWidthMm = 20f;
    private const float MaxPrintPackColumnWidthMm = 24f;
    /// <summary>
    /// Print width is characters × 1.45 + 3.5 mm, so 20 characters give 32.5 mm.
    /// </summary>
    private const float PrintCharWidthMm = 1.45f;
    private const float PrintPaddingMm = 3.5f;

    /// <summary>Keep a normal report on one printable sheet when possible (no split tables).</summary>
    private const int MaxSinglePagePdfColumns = 16;

    /// <summary>Sample rows for print width sizing — avoids hanging on huge drill-down sets.</summary>
    private const int MaxPrintMeasureSampleRows = 400;

    public static void ApplyBestFitToGrid(DataGrid grid, IReadOnlyList<ReportColumnOption> columns, IEnumerable<object> rows)
    {
        if (grid.Columns.Count == 0 || columns.Count == 0)
        {
            return;
        }

        // The rows are materialised once because every measured column walks them again.
        var rowList = rows.ToList();
        // Duplicate binding paths that differ only in case collapse to one key, and the first
        // visible option wins; hidden options are never matched, so their grid columns keep their
        // current width.
        var optionsByPath = columns
            .Where(c => c.IsVisible && !string.IsNullOrWhiteSpace(c.BindingPath))
            .GroupBy(c => c.BindingPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < grid.Columns.Count; index++)
        {
            DataGridColumn gridColumn = grid.Columns[index];
            string? path = gridColumn.SortMemberPath;
            if (string.IsNullOrWhiteSpace(path) || !optionsByPath.TryGetValue(path, out ReportColumnOption? option))
            {
                continue;
            }

            // A positive fixed width is applied as is; star or zero-width options fall through to
            // measuring.
            if (!option.IsStarWidth && option.Width > 0)
            {
                gridColumn.Width = new DataGridLength(option.Width);
                continue;
            }

            // The grid column position is passed as the column index, and FormatCellValue is told
            // the column is first only when that position is 0.
            double measured = MeasureGridWidth(option, rowList, index);
            gridColumn.Width = new DataGridLength(measured);
        }
    }

    /// <summary>
    /// Adaptive PDF layout:
    /// 1) Normal reports → one printable sheet.
    /// 2) Very wide reports (&gt; <see cref="MaxSinglePagePdfColumns"/>) → sections with column 1 repeated.
    /// </summary>
    public static IReadOnlyList<ReportPdfColumnSection> BuildPdfColumnSections(
        IReadOnlyList<ReportColumnOption> columns,
        IList rows,
        bool preferLandscapeWhenNeeded)
    {
        var ordered = columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .ToList();

        if (ordered.Count == 0)
        {
            return Array.Empty<ReportPdfColumnSection>();
        }

        // From here on the widths are the print clones' millimetre budgets stored in pixel units,
        // not the on-screen widths.
        ordered = BuildPrintableColumns(ordered, rows);

        // Up to 16 columns always give one section with SectionCount 1; no width check, margin or
        // orientation is resolved on this path.
        if (ordered.Count <= MaxSinglePagePdfColumns)
        {
            return new List<ReportPdfColumnSection>
            {
                new()
                {
                    SectionNumber = 1,
                    SectionCount = 1,
                    Columns = ordered
                }
            };
        }

        float margin = ReportPrintLayoutHelper.ResolveMarginMm(ordered.Count);
        bool landscape = preferLandscapeWhenNeeded &&
                         ReportPrintLayoutHelper.ResolveLandscape(ordered, ordered.Count);
        float printableWidthMm = ReportPrintLayoutHelper.GetPrintableWidthMm(landscape, margin);
        // Usable width never drops below 80 mm, whatever margin and orientation return.
        float usableWidth = Math.Max(80f, printableWidthMm);

        ReportColumnOption firstColumn = ordered[0];
        // On this path there are more than 16 columns, so the first column is always repeated and
        // later columns start from index 1.
        bool repeatFirstColumn = ordered.Count > 1;
        float firstColumnWidth = repeatFirstColumn ? EstimatePrintWidthMm(firstColumn) : 0f;
        // Each section reserves room for the repeated first column; the rest is floored at 40 mm.
        float sectionUsable = repeatFirstColumn
            ? Math.Max(40f, usableWidth - firstColumnWidth)
            : usableWidth;

        var sections = new List<ReportPdfColumnSection>();
        var current = new List<ReportColumnOption>();
        float currentWidth = 0f;

        int startIndex = repeatFirstColumn ? 1 : 0;
        for (int i = startIndex; i < ordered.Count; i++)
        {
            ReportColumnOption column = ordered[i];
            float columnWidth = EstimatePrintWidthMm(column);
            float capacity = sections.Count == 0 && !repeatFirstColumn
                ? usableWidth
                : sectionUsable;

            // Greedy packing: with 150 mm capacity and widths 60, 60 and 40, the third column
            // would make 160 mm, so the first two close a section and 40 starts the next; the
            // non-empty check lets a column wider than capacity sit alone instead of looping.
            if (current.Count > 0 && currentWidth + columnWidth > capacity)
            {
                AddSection(sections, firstColumn, current, repeatFirstColumn);
                current = new List<ReportColumnOption>();
                currentWidth = 0f;
            }

            current.Add(column);
            currentWidth += columnWidth;
        }

        if (current.Count > 0)
        {
            AddSection(sections, firstColumn, current, repeatFirstColumn);
        }

        if (sections.Count == 0)
        {
            sections.Add(new ReportPdfColumnSection { SectionNumber = 1, Columns = ordered });
        }

        // The total is only known after packing, so SectionCount is filled in as a last pass.
        for (int i = 0; i < sections.Count; i++)
        {
            sections[i].SectionCount = sections.Count;
        }

        return sections;
    }

    /// <summary>Clone columns with measured print widths (content-first, below on-screen grid widths).</summary>
    public static List<ReportColumnOption> BuildPrintableColumns(
        IReadOnlyList<ReportColumnOption> columns,
        IList rows)
    {
        var ordered = columns
            .Where(c => c.IsVisible)
            .OrderBy(c => c.DisplayOrder)
            .ToList();

        // The index passed for each clone is its position among the visible columns in display
        // order, which drives the first-column formatting and the print cap.
        var clones = new List<ReportColumnOption>(ordered.Count);
        for (int i = 0; i < ordered.Count; i++)
        {
            clones.Add(CloneForPrintLayout(ordered[i], rows, i));
        }

        return clones;
    }

    private static void AddSection(
        List<ReportPdfColumnSection> sections,
        ReportColumnOption firstColumn,
        List<ReportColumnOption> payloadColumns,
        bool repeatFirstColumn)
    {
        // The same first-column option instance is placed at the head of every section.
        List<ReportColumnOption> sectionColumns = repeatFirstColumn
            ? new[] { firstColumn }.Concat(payloadColumns).ToList()
            : payloadColumns.ToList();

        sections.Add(new ReportPdfColumnSection
        {
            SectionNumber = sections.Count + 1,
            Columns = sectionColumns
        });
    }

    private static double MeasureGridWidth(ReportColumnOption option, IReadOnlyList<object> rows, int columnIndex)
    {
        // A null header counts as 4 characters; for "Amount" the start is 6 × 7.8 + 22 = 68.8
        // pixels, and a 12-character cell raises it to 115.6.
        int headerLength = option.Header?.Length ?? 4;
        double width = headerLength * CharWidth + Padding;

        foreach (object row in rows)
        {
            string text = ReportBindingHelper.FormatCellValue(
                row,
                option,
                columnIndex,
                columnIndex == 0);

            if (string.IsNullOrEmpty(text))
            {
                continue;
            }

            width = Math.Max(width, text.Length * CharWidth + Padding);
        }

        return Math.Clamp(width, MinGridWidth, MaxGridWidth);
    }

    private static float EstimatePrintWidthMm(ReportColumnOption column)
    {
        // An explicit print width, held in pixels, wins; otherwise the column's width is used, or
        // 180 pixels for star and 110 for other columns, so a default column estimates 110 / 3.78
        // ≈ 29.1 mm, and nothing goes below 10 mm.
        if (column.PrintWidth > 0)
        {
            return Math.Max(MinPrintColumnWidthMm, (float)(column.PrintWidth / PixelToMm));
        }

        double pixels = column.Width > 0
            ? column.Width
            : (column.IsStarWidth ? 180.0 : 110.0);

        return Math.Max(MinPrintColumnWidthMm, (float)(pixels / PixelToMm));
    }

    private static ReportColumnOption CloneForPrintLayout(
        ReportColumnOption source,
        IList rows,
        int columnIndex)
    {
        float printWidthMm;
        // Width precedence is the explicit print width, then a fixed non-star width, and only
        // otherwise a measurement of the row text.
        if (source.PrintWidth > 0)
        {
            printWidthMm = Math.Max(MinPrintColumnWidthMm, (float)(source.PrintWidth / PixelToMm));
        }
        else if (source.Width > 0 && !source.IsStarWidth)
        {
            printWidthMm = Math.Max(MinPrintColumnWidthMm, (float)(source.Width / PixelToMm));
        }
        else
        {
            printWidthMm = MeasurePrintWidthMm(source, rows, columnIndex);
        }

        // Exporter treats Width as pixels and divides by PixelToMm → store millimetre budget in "pixel" space.
        return new ReportColumnOption
        {
            Header = source.Header,
            BindingPath = source.BindingPath,
            StringFormat = source.StringFormat,
            Width = printWidthMm * PixelToMm,
            PrintWidth = source.PrintWidth,
            IsStarWidth = false,
            IsVisible = true,
            DisplayOrder = source.DisplayOrder
        };
    }

    private static float MeasurePrintWidthMm(ReportColumnOption column, IList rows, int columnIndex)
    {
        // The header counts as at least 4 characters even when empty or null.
        int headerLength = Math.Max(4, column.Header?.Length ?? 0);
        int rowCount = rows.Count;
        if (rowCount == 0)
        {
            return Math.Clamp(
                headerLength * PrintCharWidthMm + PrintPaddingMm,
                MinPrintColumnWidthMm,
                ResolvePrintColumnCapMm(column, columnIndex));
        }

        // Sample large ledgers so print prep never scans tens of thousands of rows.
        int step = rowCount <= MaxPrintMeasureSampleRows
            ? 1
            : Math.Max(1, rowCount / MaxPrintMeasureSampleRows);

        int maxLength = headerLength;
        for (int r = 0; r < rowCount; r += step)
        {
            object? rowObject = rows[r];
            // Null, section-heading and blank spacer rows are skipped so their text does not widen
            // the column.
            if (rowObject == null ||
                ReportBindingHelper.IsSectionHeadingRow(rowObject) ||
                ReportBindingHelper.IsBlankSpacerRow(rowObject))
            {
                continue;
            }

            string cell = ReportBindingHelper.FormatCellValue(
                rowObject,
                column,
                columnIndex,
                columnIndex == 0);

            if (!string.IsNullOrWhiteSpace(cell))
            {
                maxLength = Math.Max(maxLength, cell.Length);
            }
        }

        // A 30-character longest cell gives 30 × 1.45 + 3.5 = 47 mm, which a text column other
        // than the first cuts to 36 mm.
        float widthMm = maxLength * PrintCharWidthMm + PrintPaddingMm;
        float cap = ResolvePrintColumnCapMm(column, columnIndex);
        return Math.Clamp(widthMm, MinPrintColumnWidthMm, cap);
    }

    private static float ResolvePrintColumnCapMm(ReportColumnOption column, int columnIndex)
    {
        if (ReportBindingHelper.IsNumericColumn(column))
        {
            return MaxPrintNumericColumnWidthMm;
        }

        // The Pack cap applies when either the binding path or the header is "Pack", compared
        // ignoring case.
        if (string.Equals(column.BindingPath, "Pack", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(column.Header, "Pack", StringComparison.OrdinalIgnoreCase))
        {
            return MaxPrintPackColumnWidthMm;
        }

        if (columnIndex != 0)
        {
            return Math.Min(MaxPrintTextColumnWidthMm, 36f);
        }

        return MaxPrintTextColumnWidthMm;
    }
}
