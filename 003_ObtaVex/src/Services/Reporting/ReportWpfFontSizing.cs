/*
 * Shrinks the text in a FlowDocument's tables until the longest unbreakable piece of cell text
 * fits its cell, keeping body text between 8 and 12 points times a user scale. Apply first has
 * Collect fix every table's column widths in DIPs, nested tables included, and then measures each
 * cell's words to find the largest size that still fits. SetFonts then writes that size into all
 * table text and converts sizes outside tables from points to DIPs, and an attached flag on the
 * document makes every later call return without changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Fits FlowDocument text to the parent table cells.
/// </summary>
internal static class ReportWpfFontSizing
{
    /// <summary>
    /// Marks a document as processed; without it a second call would scale non-table paragraph
    /// sizes by 96/72 again.
    /// </summary>
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached("Applied", typeof(bool), typeof(ReportWpfFontSizing), new PropertyMetadata(false));
    private const double PointsToDip = 96.0 / 72.0;
    private const double MaximumPoints = 12;
    private const double MinimumPoints = 8;

    public static void Apply(FlowDocument document, double userScale = 1)
    {
        if ((bool)document.GetValue(AppliedProperty))
        {
            return;
        }

        // A non-finite, zero or negative scale is treated as 1.
        var scale = double.IsFinite(userScale) && userScale > 0 ? userScale : 1;
        var tables = new List<(Table Table, double[] Widths)>();
        // Space maps infinite or NaN values to 0, so such padding does not poison the width.
        Collect(document.Blocks, document.PageWidth - Space(document.PagePadding.Left) - Space(document.PagePadding.Right), tables);
        var bodyPoints = MaximumPoints * scale;
        var measured = new Dictionary<(string Text, bool Bold), double>();
        foreach (var (table, widths) in tables)
        {
            // Once the size reaches the minimum no measurement can lower it further, so the scan
            // stops early.
            if (bodyPoints <= MinimumPoints * scale)
            {
                break;
            }

            foreach (var group in table.RowGroups)
            {
                foreach (var row in group.Rows)
                {
                    if (bodyPoints <= MinimumPoints * scale)
                    {
                        break;
                    }

                    var column = 0;
                    foreach (var cell in row.Cells)
                    {
                        // The span is clipped to the columns left; a cell beyond the last column
                        // ends the row.
                        var span = Math.Min(cell.ColumnSpan, widths.Length - column);
                        if (span <= 0)
                        {
                            break;
                        }

                        // Two DIPs of slack beyond padding and borders guard against text touching
                        // the edge.
                        var cellWidth = widths.Skip(column).Take(span).Sum() -
                            Space(cell.Padding.Left) - Space(cell.Padding.Right) -
                            Space(cell.BorderThickness.Left) - Space(cell.BorderThickness.Right) - 2;
                        column += span;
                        foreach (var paragraph in Paragraphs(cell.Blocks))
                        {
                            var text = new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim();
                            if (text.Length == 0)
                            {
                                continue;
                            }

                            var bold = paragraph.FontWeight.ToOpenTypeWeight() >= 600;
                            var lineWidth = Math.Max(1, cellWidth -
                                Space(paragraph.Margin.Left) - Space(paragraph.Margin.Right));
                            // Right-aligned text is split only at line breaks, so each line is
                            // measured whole; other text splits at whitespace, so it can wrap and
                            // only its longest word matters.
                            var lines = paragraph.TextAlignment == TextAlignment.Right
                                ? text.Split('\n')
                                : text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var line in lines)
                            {
                                if (!measured.TryGetValue((line, bold), out var size))
                                {
                                    // Measured at 16 DIPs, i.e. 12 points, so MaximumPoints *
                                    // lineWidth / size is the point size that fits exactly: a word
                                    // 160 DIPs wide in a 120 DIP line gives 12 * 120 / 160 = 9
                                    // points.
                                    size = new FormattedText(
                                        line,
                                        CultureInfo.CurrentCulture,
                                        document.FlowDirection,
                                        new Typeface(document.FontFamily, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                                        16,
                                        Brushes.Black,
                                        1).WidthIncludingTrailingWhitespace;
                                    // The cache stops growing at 4096 entries; words not cached
                                    // are measured again each time they occur.
                                    if (measured.Count < 4096)
                                    {
                                        measured[(line, bold)] = size;
                                    }
                                }

                                if (size > 0)
                                {
                                    bodyPoints = Math.Min(bodyPoints, MaximumPoints * lineWidth / size);
                                }
                            }
                        }
                    }
                }
            }
        }

        // Clamped, then rounded down to a half point: 9.3 becomes 9.0 and 9.7 becomes 9.5; with
        // scale 1.25 the range is 10 to 15.
        bodyPoints = Math.Clamp(bodyPoints, MinimumPoints * scale, MaximumPoints * scale);
        bodyPoints = Math.Max(MinimumPoints * scale, Math.Floor(bodyPoints * 2) / 2);
        // Points to DIPs: 9 points becomes 12 DIPs.
        SetFonts(document.Blocks, bodyPoints * PointsToDip, false);
        document.FontSize = bodyPoints * PointsToDip;
        document.SetValue(AppliedProperty, true);
    }

    private static double Space(double value) => double.IsInfinity(value) || double.IsNaN(value) ? 0 : value;

    /// <summary>
    /// Columns share the width by weight: Auto counts as 1, any other width by its value, at least
    /// 0.01. Columns whose share is under 28 DIPs are pinned at 28 and the rest is shared again;
    /// e.g. 300 DIPs with weights 1, 1, 10 gives 25, 25, 250, so two are pinned and the third gets
    /// 244.
    /// </summary>
    private static void Collect(BlockCollection blocks, double availableWidth, List<(Table, double[])> tables)
    {
        foreach (var block in blocks)
        {
            if (block is Section section)
            {
                Collect(section.Blocks, availableWidth - Space(section.Margin.Left) - Space(section.Margin.Right), tables);
            }

            if (block is not Table table || table.Columns.Count == 0)
            {
                continue;
            }

            // Cell spacing is subtracted once more than the column count, for the gaps on both
            // sides of each column.
            var available = Math.Max(1, availableWidth - Space(table.Margin.Left) - Space(table.Margin.Right) -
                table.CellSpacing * (table.Columns.Count + 1));
            var weights = table.Columns.Select(c => c.Width.IsAuto ? 1 : Math.Max(0.01, c.Width.Value)).ToArray();
            var total = weights.Sum();
            var widths = weights.Select(w => available * w / total).ToArray();
            var flexible = Enumerable.Range(0, widths.Length).ToList();
            var remaining = available;
            while (flexible.Count > 0)
            {
                var weightSum = flexible.Sum(i => weights[i]);
                var compact = flexible.Where(i => remaining * weights[i] / weightSum < 28).ToList();
                if (compact.Count == 0)
                {
                    foreach (var index in flexible) widths[index] = remaining * weights[index] / weightSum;
                    break;
                }

                foreach (var index in compact)
                {
                    widths[index] = 28;
                    remaining -= 28;
                    flexible.Remove(index);
                }
            }

            for (var i = 0; i < widths.Length; i++)
            {
                // Writes the computed widths back, so the table is laid out with the same widths
                // used for measuring.
                table.Columns[i].Width = new GridLength(widths[i]);
            }

            tables.Add((table, widths));
            foreach (var group in table.RowGroups)
            {
                foreach (var row in group.Rows)
                {
                    var column = 0;
                    foreach (var cell in row.Cells)
                    {
                        var span = Math.Min(cell.ColumnSpan, widths.Length - column);
                        if (span <= 0)
                        {
                            break;
                        }

                        var cellWidth = widths.Skip(column).Take(span).Sum() -
                            Space(cell.Padding.Left) - Space(cell.Padding.Right) -
                            Space(cell.BorderThickness.Left) - Space(cell.BorderThickness.Right);
                        // Tables nested in a cell are sized from that cell's inner width and
                        // listed after their parent.
                        Collect(cell.Blocks, cellWidth, tables);
                        column += span;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields paragraphs found directly or inside Sections; paragraphs in lists or nested tables
    /// are not yielded.
    /// </summary>
    private static IEnumerable<Paragraph> Paragraphs(BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph)
            {
                yield return paragraph;
            }

            if (block is Section section)
            {
                foreach (var nested in Paragraphs(section.Blocks))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>
    /// Inside tables every non-blank paragraph gets the body size, replacing sizes set per cell;
    /// outside, a non-blank paragraph's size is multiplied by 96/72, so 17 becomes about 22.7.
    /// Blank paragraphs keep their size, which leaves spacer rows thin.
    /// </summary>
    private static void SetFonts(BlockCollection blocks, double bodySize, bool insideTable)
    {
        foreach (var block in blocks)
        {
            if (block is Paragraph paragraph)
            {
                if (!string.IsNullOrWhiteSpace(new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text))
                {
                    paragraph.FontSize = insideTable ? bodySize : paragraph.FontSize * PointsToDip;
                }
            }
            else if (block is Section section)
            {
                SetFonts(section.Blocks, bodySize, insideTable);
            }
            else if (block is Table table)
            {
                table.FontSize = bodySize;
                foreach (var group in table.RowGroups)
                {
                    foreach (var row in group.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            SetFonts(cell.Blocks, bodySize, true);
                        }
                    }
                }
            }
        }
    }
}
