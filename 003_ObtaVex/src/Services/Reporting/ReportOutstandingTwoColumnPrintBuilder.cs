/*
 * Lays out outstanding bills as a printable A4 FlowDocument, with one bordered card per party and
 * two cards per table row. BuildDocument keeps only Data rows with a positive PartyId and groups
 * them by party. It passes each group to BuildPartyCell, which writes a heading line and a bill
 * table through BuildRow.
 */
using System.Collections;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public static class ReportOutstandingTwoColumnPrintBuilder
{
    public static FlowDocument BuildDocument(string title, IList sourceRows, ReportRunOptions? options)
    {
        // Other row kinds and non-ReportDisplayRow items are dropped here, so subtotal or total
        // rows from the source never reach the print.
        var rows = sourceRows.Cast<object>()
            .OfType<ReportDisplayRow>()
            .Where(r => r.RowKind == ReportRowKind.Data && r.PartyId > 0);
        var parties = rows.GroupBy(r => r.PartyId).ToList();

        var document = new FlowDocument
        {
            PageWidth = 793.7, // A4 portrait, 96 DPI
            PageHeight = 1122.5,
            PagePadding = new Thickness(24),
            ColumnWidth = double.PositiveInfinity,
            FontFamily = new FontFamily("Arial"),
            FontSize = 9.5
        };
        document.Blocks.Add(new Paragraph(new Run(title))
        {
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 3)
        });
        // With no options the date part is empty and the line reads only "As on".
        document.Blocks.Add(new Paragraph(new Run($"As on {options?.Filter.ToDate:dd-MM-yyyy}"))
        {
            FontSize = 8,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 7)
        });

        var table = new Table { CellSpacing = 8 };
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var g = new TableRowGroup();
        table.RowGroups.Add(g);

        // Parties are paired left and right in the order they were grouped. With an odd count such
        // as 5 parties, the third row gets an empty right cell so every row still has two cells.
        for (var i = 0; i < parties.Count; i += 2)
        {
            var row = new TableRow();
            row.Cells.Add(BuildPartyCell(parties[i]));
            row.Cells.Add(i + 1 < parties.Count ? BuildPartyCell(parties[i + 1]) : new TableCell());
            g.Rows.Add(row);
        }

        document.Blocks.Add(table);
        return document;
    }

    /// <summary>
    /// A group is never empty, so items[0] exists. The party name and address come from its
    /// earliest bill.
    /// </summary>
    private static TableCell BuildPartyCell(IGrouping<int, ReportDisplayRow> party)
    {
        var items = party.OrderBy(r => r.BillDate).ThenBy(r => r.BillNo).ToList();
        var first = items[0];
        var section = new Section { Margin = new Thickness(0, 0, 0, 8) };
        // Blank address parts are skipped, so no stray commas appear.
        var address = string.Join(", ", new[] { first.City, first.AreaName, first.RouteName }
            .Where(v => !string.IsNullOrWhiteSpace(v)));
        section.Blocks.Add(new Paragraph(new Run($"{first.PartyName}  {address}"))
        {
            FontWeight = FontWeights.Bold,
            FontSize = 10.5,
            Margin = new Thickness(2)
        });

        var t = new Table { CellSpacing = 0 };
        foreach (var width in new[] { 1.25, .9, 1.05, 1.05, 1.05, .55 })
        {
            t.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        }

        var g = new TableRowGroup();
        t.RowGroups.Add(g);
        g.Rows.Add(BuildRow(true, "Inv No", "Date", "Bill Amt", "Pend Amt", "Cumulative", "Days"));
        // The Cumulative column is a running sum of pending amounts in bill order. For example,
        // 100 then 250 prints 100.00 then 350.00.
        var runningAmount = 0m;
        foreach (var row in items)
        {
            runningAmount += row.OutstandingAmount;
            g.Rows.Add(BuildRow(false,
                row.BillNo ?? string.Empty,
                row.BillDate?.ToString("dd-MM-yy", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty,
                row.BillAmount.ToString("N2", IndianNumberFormat.Culture),
                row.OutstandingAmount.ToString("N2", IndianNumberFormat.Culture),
                runningAmount.ToString("N2", IndianNumberFormat.Culture),
                row.AgeDays.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        }

        // The Cumulative total equals the last running amount, since both add up every
        // OutstandingAmount of the party.
        g.Rows.Add(BuildRow(true,
            "Total", string.Empty,
            items.Sum(b => b.BillAmount).ToString("N2", IndianNumberFormat.Culture),
            items.Sum(b => b.OutstandingAmount).ToString("N2", IndianNumberFormat.Culture),
            items.Sum(b => b.OutstandingAmount).ToString("N2", IndianNumberFormat.Culture),
            string.Empty));

        section.Blocks.Add(t);
        return new TableCell(section)
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(.6),
            Padding = new Thickness(2)
        };
    }

    /// <summary>
    /// Alignment is decided before the cell is added, so Cells.Count is that cell's index. In rows
    /// of more than two values, the first two cells are left-aligned and the rest are
    /// right-aligned.
    /// </summary>
    private static TableRow BuildRow(bool bold, params string[] values)
    {
        var row = new TableRow();
        foreach (var value in values)
        {
            row.Cells.Add(new TableCell(new Paragraph(new Run(value))
            {
                Margin = new Thickness(1),
                FontSize = 8,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = values.Length > 2 && row.Cells.Count >= 2 ? TextAlignment.Right : TextAlignment.Left
            })
            {
                BorderBrush = Brushes.LightGray,
                BorderThickness = new Thickness(.25),
                Padding = new Thickness(.5)
            });
        }

        return row;
    }
}
