/*
 * Builds WPF FlowDocument content for printed reports: fixed-size pages in either orientation,
 * paragraphs, banners, and two-group tables whose header is in group 0 and whose rows go into
 * group 1. It also formats quantities, amounts, rates, dates and periods as text. A caller creates
 * a document, creates a table per section, adds rows with AddRow, and hands the table to
 * AddTableIfHasRows. That method appends the table only when it has body rows, then clears the
 * caller's reference so the next section starts a fresh table. Spacer rows are filtered out with
 * RowsForPrint before rows are added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

internal static class ReportStructuredPrintHelper
{
    internal const double LandscapeWidth = 1122.5;
    internal const double LandscapeHeight = 793.7;
    internal const double PortraitWidth = 793.7;
    internal const double PortraitHeight = 1122.5;
    internal const double PagePadding = 28;

    /// <summary>
    /// Column width is set to the page width minus both paddings, so text flows in a single column
    /// across the printable area instead of being split into several columns.
    /// </summary>
    internal static FlowDocument CreateLandscapeDocument()
    {
        return new FlowDocument
        {
            PageWidth = LandscapeWidth,
            PageHeight = LandscapeHeight,
            PagePadding = new Thickness(PagePadding),
            ColumnWidth = LandscapeWidth - (PagePadding * 2),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5
        };
    }

    /// <summary>
    /// Portrait pages use the same padding, font and single-column rule as CreateLandscapeDocument,
    /// only with width and height swapped.
    /// </summary>
    internal static FlowDocument CreateDocument(bool landscape)
    {
        if (landscape)
        {
            return CreateLandscapeDocument();
        }

        return new FlowDocument
        {
            PageWidth = PortraitWidth,
            PageHeight = PortraitHeight,
            PagePadding = new Thickness(PagePadding),
            ColumnWidth = PortraitWidth - (PagePadding * 2),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5
        };
    }

    /// <summary>
    /// Unset options fall back to normal weight, black text and a 4-unit bottom margin, so repeated
    /// calls stack paragraphs with a small gap between them.
    /// </summary>
    internal static void AppendParagraph(FlowDocument document, string text, double fontSize = 9.5,
        FontWeight? weight = null, Brush? foreground = null, TextAlignment alignment = TextAlignment.Left,
        Thickness? margin = null)
    {
        document.Blocks.Add(new Paragraph(new Run(text))
        {
            FontSize = fontSize,
            FontWeight = weight ?? FontWeights.Normal,
            Foreground = foreground ?? Brushes.Black,
            TextAlignment = alignment,
            Margin = margin ?? new Thickness(0, 0, 0, 4)
        });
    }

    /// <summary>
    /// Each weight becomes a star width equal to its share of the sum; for weights 2, 1, 1 the
    /// total is 4, and the columns get 0.5*, 0.25* and 0.25*, that is half, a quarter and a quarter
    /// of the table width.
    /// </summary>
    internal static Table CreateTable(IReadOnlyList<string> headers, IReadOnlyList<float> widthWeights)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 6) };
        var total = widthWeights.Sum();
        foreach (var w in widthWeights)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(w / total, GridUnitType.Star) });
        }

        var headGroup = new TableRowGroup();
        var headRow = new TableRow
        {
            FontWeight = FontWeights.SemiBold,
            Background = new SolidColorBrush(Color.FromRgb(238, 244, 251))
        };
        foreach (var h in headers)
        {
            headRow.Cells.Add(CreateCell(h, TextAlignment.Center, FontWeights.SemiBold));
        }

        headGroup.Rows.Add(headRow);
        // The header group must be added first and the empty body group second, because Body reads
        // group index 1 and every row added by AddRow goes there.
        table.RowGroups.Add(headGroup);
        table.RowGroups.Add(new TableRowGroup());
        return table;
    }

    internal static TableRowGroup Body(Table table) => table.RowGroups[1];

    internal static bool HasBodyRows(Table? table)
        => table != null && Body(table).Rows.Count > 0;

    /// <summary>
    /// A null table or one with no body rows is dropped rather than printed as a bare header. In
    /// both paths the ref is set to null, so the caller must create a new table before adding more
    /// rows.
    /// </summary>
    internal static void AddTableIfHasRows(FlowDocument document, ref Table? table)
    {
        if (!HasBodyRows(table))
        {
            table = null;
            return;
        }

        document.Blocks.Add(table!);
        table = null;
    }

    /// <summary>
    /// Drops rows of kind BlankSpacer and keeps every other row, in its original order, in a new
    /// list.
    /// </summary>
    internal static List<ReportDisplayRow> RowsForPrint(IEnumerable<ReportDisplayRow> rows)
        => rows.Where(r => r.RowKind != ReportRowKind.BlankSpacer).ToList();

    /// <summary>
    /// KeepWithNext keeps the banner on the same page as the block that follows it, so a section
    /// title is not left alone at the bottom of a page.
    /// </summary>
    internal static Paragraph CreateBannerParagraph(string text, Brush background, Brush foreground,
        double fontSize = 10)
    {
        return new Paragraph(new Run(text))
        {
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Background = background,
            Foreground = foreground,
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 6, 0, 4),
            KeepWithNext = true
        };
    }

    /// <summary>
    /// The first cell is always left-aligned as a label, and later cells use align, which is
    /// right-aligned by default for figures. Bold applies both to the row and to each cell
    /// paragraph.
    /// </summary>
    internal static void AddRow(Table table, IEnumerable<string> cells, bool bold = false,
        Brush? background = null, TextAlignment align = TextAlignment.Right)
    {
        var row = new TableRow();
        if (bold)
        {
            row.FontWeight = FontWeights.Bold;
        }

        if (background != null)
        {
            row.Background = background;
        }

        var i = 0;
        foreach (var cell in cells)
        {
            row.Cells.Add(CreateCell(
                cell,
                i == 0 ? TextAlignment.Left : align,
                bold ? FontWeights.Bold : FontWeights.Normal));
            i++;
        }

        Body(table).Rows.Add(row);
    }

    internal static TableCell CreateCell(string text, TextAlignment alignment, FontWeight weight)
    {
        // Null text becomes an empty run. The border is only on the bottom edge, which gives thin
        // horizontal rules between rows.
        var para = new Paragraph(new Run(text ?? string.Empty))
        {
            TextAlignment = alignment,
            Margin = new Thickness(0),
            FontWeight = weight
        };
        return new TableCell(para)
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            Padding = new Thickness(4, 2, 4, 2)
        };
    }

    /// <summary>
    /// Quantities and rates keep two decimals and amounts none; IndianNumberFormat.Amount does the
    /// actual formatting.
    /// </summary>
    internal static string Qty(decimal value) => IndianNumberFormat.Amount(value, 2);

    internal static string Amt(decimal value) => IndianNumberFormat.Amount(value, 0);

    internal static string Rate(decimal value) => IndianNumberFormat.Amount(value, 2);

    /// <summary>
    /// A null date prints as an empty string rather than a placeholder, and Expiry below does the
    /// same.
    /// </summary>
    internal static string Date(DateTime? value)
        => value?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    internal static string Expiry(DateTime? value)
        => value?.ToString("MM/yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    internal static bool IsNearExpiry(DateTime? expiry, DateTime reportDate, int days = 60)
    {
        if (!expiry.HasValue)
        {
            return false;
        }

        // Items that have already expired are flagged too. An expiry 10 days before the report
        // date gives -10, which is at most 60, so it returns true; an expiry 61 days after the
        // report date returns false.
        return (expiry.Value - reportDate).TotalDays <= days;
    }

    internal static string FormatPeriod(ReportRunOptions? options)
    {
        if (options?.Filter == null)
        {
            return string.Empty;
        }

        var from = options.Filter.FromDate;
        var to = options.Filter.ToDate;
        // If either end of the period is the default, unset date, no period is printed at all, not
        // a half-open range.
        if (from == default || to == default)
        {
            return string.Empty;
        }

        return $"{from:dd/MM/yyyy} – {to:dd/MM/yyyy}";
    }
}
