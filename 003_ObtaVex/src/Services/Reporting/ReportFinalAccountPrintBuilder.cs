/*
 * Turns a report key and a list of rows into a printable WPF FlowDocument laid out as a two-sided
 * final-account statement. BuildDocument fixes the page geometry and adds a centred caption line.
 * It then resolves the rows into T-form rows and renders them as a four-column table, followed by
 * a tally line. Rows may arrive already in T-form, or as balance-sheet or profit-and-loss entries
 * that are split by side and handed to FinalAccountTFormBuilder. The tally line reads only the
 * last total row, so the totals it checks must be on that row.
 */
using System.Collections;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Builds final-account print documents in WPF T-form (Particulars | ₹ | Particulars | ₹).
/// </summary>
public static class ReportFinalAccountPrintBuilder
{
    private const double PageWidth = 793.7;
    private const double PageHeight = 1122.5;
    private const double PagePadding = 28;

    private static readonly Brush HeaderBrush = new SolidColorBrush(Color.FromRgb(217, 231, 245));
    private static readonly Brush GroupBrush = new SolidColorBrush(Color.FromRgb(238, 244, 250));
    private static readonly Brush TotalBrush = new SolidColorBrush(Color.FromRgb(207, 224, 242));
    private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));

    public static FlowDocument BuildDocument(
        string reportKey,
        IList sourceRows,
        ReportRunOptions runOptions)
    {
        // Column width equals the page width minus both paddings, so the flow content runs as one
        // column across the page instead of being split into several narrow columns.
        FlowDocument document = new()
        {
            PageWidth = PageWidth,
            PageHeight = PageHeight,
            PagePadding = new Thickness(PagePadding),
            ColumnWidth = PageWidth - PagePadding * 2,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9.5
        };

        AppendFormatCaption(document, reportKey, runOptions);

        // The caption is appended before the table so it prints above it; AppendTFormTable then
        // appends the tally paragraph after the table.
        List<FinalAccountTFormRow> rows = ResolveTFormRows(reportKey, sourceRows);
        AppendTFormTable(document, rows);
        return document;
    }

    /// <summary>
    /// Picks the row source in priority order: ready-made T-form rows win, and otherwise the report
    /// key decides between balance-sheet and profit-and-loss conversion.
    /// </summary>
    private static List<FinalAccountTFormRow> ResolveTFormRows(string reportKey, IList sourceRows)
    {
        List<object> items = sourceRows.Cast<object>().ToList();
        // If any element is already a T-form row, only those elements are returned and every other
        // element in the list is ignored.
        if (items.OfType<FinalAccountTFormRow>().Any())
        {
            return items.OfType<FinalAccountTFormRow>().ToList();
        }

        // Any other key, including TradingAccount, ProfitLoss, an unknown key or null, takes the
        // profit-and-loss path below.
        if (string.Equals(reportKey, "BalanceSheet", StringComparison.OrdinalIgnoreCase))
        {
            // Liabilities go to the first argument and assets to the second, matched without
            // regard to case; entries whose Side is neither value are dropped.
            List<BalanceSheetEntry> entries = items.OfType<BalanceSheetEntry>().ToList();
            return FinalAccountTFormBuilder.BuildBalanceSheet(
                entries.Where(e => string.Equals(e.Side, "Liabilities", StringComparison.OrdinalIgnoreCase)),
                entries.Where(e => string.Equals(e.Side, "Assets", StringComparison.OrdinalIgnoreCase)));
        }

        // Debit entries go first and credit entries second; entries with any other Side value are
        // dropped.
        List<ProfitLossEntry> pl = items.OfType<ProfitLossEntry>().ToList();
        return FinalAccountTFormBuilder.BuildTradingOrProfitLoss(
            pl.Where(e => string.Equals(e.Side, "Debit", StringComparison.OrdinalIgnoreCase)),
            pl.Where(e => string.Equals(e.Side, "Credit", StringComparison.OrdinalIgnoreCase)));
    }

    private static void AppendFormatCaption(FlowDocument document, string reportKey, ReportRunOptions options)
    {
        // Guarded discard patterns give case-insensitive matching, and any other key prints the
        // generic "Final Account" title.
        string reportName = reportKey switch
        {
            _ when string.Equals(reportKey, "TradingAccount", StringComparison.OrdinalIgnoreCase) => "Trading Account",
            _ when string.Equals(reportKey, "ProfitLoss", StringComparison.OrdinalIgnoreCase) => "Profit and Loss Account",
            _ when string.Equals(reportKey, "BalanceSheet", StringComparison.OrdinalIgnoreCase) => "Balance Sheet",
            _ => "Final Account"
        };

        string detailBadge = "Heads expanded as shown";
        string period = ReportStructuredPrintHelper.FormatPeriod(options);
        // With a blank period the segment is omitted, e.g. ProfitLoss gives "Profit and Loss
        // Account  ·  Heads expanded as shown  ·  ₹ Indian format".
        string note = string.IsNullOrWhiteSpace(period)
            ? $"{reportName}  ·  {detailBadge}  ·  ₹ Indian format"
            : $"{reportName}  ·  {detailBadge}  ·  {period}  ·  ₹ Indian format";

        document.Blocks.Add(new Paragraph(new Run(note))
        {
            FontSize = 8,
            Foreground = Brushes.DimGray,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });
    }

    private static void AppendTFormTable(FlowDocument document, List<FinalAccountTFormRow> rows)
    {
        Table table = new()
        {
            CellSpacing = 0,
            Margin = new Thickness(0)
        };

        // Star widths share the table width in proportion 2.6 : 1.2 : 2.6 : 1.2; out of 7.6, each
        // particulars column gets about 34% and each amount column about 16%.
        double[] columnWidths = [2.6, 1.2, 2.6, 1.2];
        foreach (double width in columnWidths)
        {
            table.Columns.Add(new TableColumn
            {
                Width = new GridLength(width, GridUnitType.Star)
            });
        }

        TableRowGroup body = new();
        table.RowGroups.Add(body);

        foreach (FinalAccountTFormRow row in rows)
        {
            TableRow tableRow = new();
            // A row flagged as both section header and total gets the total background, because
            // the total check is tested first.
            if (row.IsSectionHeader || row.IsTotalRow)
            {
                tableRow.FontWeight = FontWeights.Bold;
                tableRow.Background = row.IsTotalRow ? TotalBrush : HeaderBrush;
            }

            bool boldLine = row.IsSectionHeader || row.IsTotalRow;
            // Each cell paragraph sets its own weight, and that local value takes precedence over
            // the row's Bold, so header and total text renders SemiBold; a group head on one side
            // makes only that side SemiBold.
            FontWeight leftWeight = boldLine || row.LeftIsGroup ? FontWeights.SemiBold : FontWeights.Normal;
            FontWeight rightWeight = boldLine || row.RightIsGroup ? FontWeights.SemiBold : FontWeights.Normal;

            tableRow.Cells.Add(Cell(
                row.LeftParticulars,
                TextAlignment.Left,
                leftWeight,
                strongBorder: boldLine,
                leftDivider: false,
                topBorder: row.IsSectionHeader,
                group: row.LeftIsGroup));
            tableRow.Cells.Add(Cell(
                FormatAmount(row.LeftAmount),
                TextAlignment.Right,
                leftWeight,
                strongBorder: boldLine,
                leftDivider: false,
                topBorder: row.IsSectionHeader,
                group: row.LeftIsGroup));
            // Only the third cell sets leftDivider, which draws the heavier rule separating the
            // left half of the T from the right half.
            tableRow.Cells.Add(Cell(
                row.RightParticulars,
                TextAlignment.Left,
                rightWeight,
                strongBorder: boldLine,
                leftDivider: true,
                topBorder: row.IsSectionHeader,
                group: row.RightIsGroup));
            tableRow.Cells.Add(Cell(
                FormatAmount(row.RightAmount),
                TextAlignment.Right,
                rightWeight,
                strongBorder: boldLine,
                leftDivider: false,
                topBorder: row.IsSectionHeader,
                group: row.RightIsGroup));

            body.Rows.Add(tableRow);
        }

        document.Blocks.Add(table);

        // The tally compares the two amounts of the last total row only; with no total row, or
        // null amounts, both sums are 0 and the result reads as tallied.
        FinalAccountTFormRow? leftTotal = rows.LastOrDefault(r => r.IsTotalRow);
        decimal leftSum = leftTotal?.LeftAmount ?? 0m;
        decimal rightSum = leftTotal?.RightAmount ?? 0m;
        decimal diff = Math.Abs(leftSum - rightSum);
        // Differences below 0.005 count as equal: 1000.004 against 1000 gives 0.004 and prints
        // "Totals tallied", while 1000.01 against 1000 prints the difference in red.
        bool tallied = diff < 0.005m;

        document.Blocks.Add(new Paragraph(new Run(tallied
            ? "Totals tallied"
            : $"Difference {IndianNumberFormat.Currency(diff)}"))
        {
            FontWeight = FontWeights.SemiBold,
            FontSize = 8,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
            Foreground = tallied ? Brushes.DarkGreen : Brushes.DarkRed
        });
    }

    /// <summary>
    /// Null amounts become empty text so the cell stays blank instead of showing zero.
    /// </summary>
    private static string FormatAmount(decimal? value) =>
        value is null ? string.Empty : IndianNumberFormat.Amount(value.Value);

    /// <summary>
    /// Builds one padded table cell holding a single paragraph; all four borders share one brush,
    /// picked by priority: divider first, then strong, then light grey.
    /// </summary>
    private static TableCell Cell(
        string text,
        TextAlignment alignment,
        FontWeight weight,
        bool strongBorder,
        bool leftDivider,
        bool topBorder = false,
        bool group = false)
    {
        Paragraph paragraph = new(new Run(text ?? string.Empty))
        {
            TextAlignment = alignment,
            FontWeight = weight,
            Margin = new Thickness(0)
        };

        TableCell cell = new(paragraph)
        {
            Padding = new Thickness(4, 2, 4, 2),
            BorderBrush = leftDivider
                ? DividerBrush
                : strongBorder
                    ? Brushes.SlateGray
                    : Brushes.LightGray,
            BorderThickness = new Thickness(
                leftDivider ? 1.1 : 0.45,
                topBorder ? 0.9 : 0,
                0.45,
                strongBorder ? 1.1 : 0.45)
        };

        // Group shading is applied per cell, so it covers only the two cells on the side that is a
        // group head.
        if (group)
        {
            cell.Background = GroupBrush;
        }

        return cell;
    }
}
