/*
 * Builds book-derived GST return workpapers. GstReturnPeriod turns a financial year starting 1
 * April, plus a monthly, quarterly or annual index, into date ranges. It also checks requested
 * dates against the return kind and supplies display names. GstReturnWorkspace collects a request,
 * metrics and titled sections. Add turns any sequence of objects into a DataTable by reading their
 * public properties. ExportWorkbook then writes a "Read me" sheet and one sheet per section, in
 * the order the sections were added.
 */
using System.Collections;
using System.Data;
using System.Reflection;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services.GSTReturns;

public static class GstReturnPeriod
{
    /// <summary>
    /// GSTR-4 annual and GSTR-9 count as annual kinds, which Validate holds to the whole
    /// April–March year.
    /// </summary>
    public static bool IsAnnual(GstReturnKind kind) => kind is GstReturnKind.Gstr4Annual or GstReturnKind.Gstr9;
    public static (DateTime From, DateTime To) Resolve(int startYear, GstReturnPeriodMode mode, int periodIndex)
    {
        // For example, startYear 2024 with Quarterly index 3 gives AddMonths(9) = 1 Jan 2025, and
        // AddMonths(12) minus one day = 31 Mar 2025.
        var yearStart = new DateTime(startYear, 4, 1);
        switch (mode)
        {
            case GstReturnPeriodMode.Monthly when periodIndex is >= 0 and < 12: return (yearStart.AddMonths(periodIndex), yearStart.AddMonths(periodIndex + 1).AddDays(-1));
            case GstReturnPeriodMode.Quarterly when periodIndex is >= 0 and < 4: return (yearStart.AddMonths(periodIndex * 3), yearStart.AddMonths((periodIndex + 1) * 3).AddDays(-1));
            // Annual ignores periodIndex. An out-of-range month or quarter index, or any other
            // mode, falls to the default and throws.
            case GstReturnPeriodMode.Annual: return (yearStart, yearStart.AddYears(1).AddDays(-1));
            default: throw new InvalidOperationException("Choose a valid month or quarter.");
        }
    }
    public static void Validate(GstReturnKind kind, int startYear, DateTime from, DateTime to)
    {
        var year = Resolve(startYear, GstReturnPeriodMode.Annual, 0);
        // Only the date parts are compared, so any time of day on from or to is ignored.
        if (from.Date < year.From || to.Date > year.To || to.Date < from.Date)
            throw new InvalidOperationException("Dates must fall within the selected financial year, with From on or before To.");
        if (IsAnnual(kind) && (from.Date != year.From || to.Date != year.To))
            throw new InvalidOperationException("Annual returns require the complete April–March financial year.");
        if (kind == GstReturnKind.Gstr4Quarterly)
        {
            // The quarterly kind passes only when from and to exactly match one of the four
            // quarters built by Resolve.
            bool exactQuarter = Enumerable.Range(0, 4).Select(i => Resolve(startYear, GstReturnPeriodMode.Quarterly, i))
                .Any(p => p.From == from.Date && p.To == to.Date);
            if (!exactQuarter) throw new InvalidOperationException("Select a complete financial-year quarter.");
        }
    }
    /// <summary>
    /// An unlisted kind throws here, and ExportWorkbook calls this for its title, so export also
    /// fails for such a kind.
    /// </summary>
    public static string Name(GstReturnKind kind) => kind switch
    {
        GstReturnKind.Gstr1 => "GSTR-1",
        GstReturnKind.Gstr2 => "GSTR-2 · Legacy inward workpaper",
        GstReturnKind.Gstr3B => "GSTR-3B",
        GstReturnKind.Gstr4Quarterly => "CMP-08 Quarterly / Historical GSTR-4",
        GstReturnKind.Gstr4Annual => "GSTR-4 Annual",
        GstReturnKind.Gstr9 => "GSTR-9 Annual",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}

public sealed record GstReturnRequest(GstReturnKind Kind, int FinancialYearId, int StartYear, DateTime From, DateTime To);
public sealed record GstReturnMetric(string Label, decimal? Value);
public sealed record GstReturnSection(string Title, string Description, DataTable Table)
{
    public int Count => Table.Rows.Count;
}

public sealed class GstReturnWorkspace
{
    public required GstReturnRequest Request { get; init; }
    public List<GstReturnMetric> Metrics { get; } = [];
    public List<GstReturnSection> Sections { get; } = [];
    /// <summary>
    /// Written to row 6 of the "Read me" sheet on export.
    /// </summary>
    public string Guidance { get; set; } = "";
    public ObtaVex.Models.DTOs.GSTR1Data? Gstr1 { get; init; }
    public ObtaVex.Models.DTOs.GSTR2Data? Gstr2 { get; init; }
    public ObtaVex.Models.DTOs.GSTR3BData? Gstr3B { get; init; }

    public void Add(string title, IEnumerable rows, string description = "")
    {
        // The sequence is enumerated once into a list, so later steps do not re-run a lazy query.
        var list = rows.Cast<object?>().ToList();
        // Columns come from the first element's runtime type. If the list is empty or starts with
        // null, the element type of an IEnumerable<T> is used instead. If neither gives a type,
        // the table has no columns.
        var runtimeType = list.FirstOrDefault()?.GetType()
            ?? rows.GetType().GetInterfaces().Append(rows.GetType())
                .FirstOrDefault(static t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        var table = new DataTable(title);
        var props = runtimeType?.GetProperties(BindingFlags.Public | BindingFlags.Instance) ?? Array.Empty<PropertyInfo>();
        // A DataColumn cannot be typed as Nullable<T>, so the underlying type is used, and null
        // values are stored as DBNull.
        foreach (var p in props) table.Columns.Add(p.Name, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType);
        foreach (var row in list) table.Rows.Add(props.Select(p => p.GetValue(row) ?? DBNull.Value).ToArray());
        Sections.Add(new GstReturnSection(title, description, table));
    }

    public void ExportWorkbook(string path, string gstin, string firmName)
    {
        using var wb = new XLWorkbook();
        var readMe = wb.AddWorksheet("Read me");
        readMe.Cell(1, 1).Value = GstReturnPeriod.Name(Request.Kind) + " — books workpaper";
        readMe.Cell(2, 1).Value = firmName;
        readMe.Cell(3, 1).Value = gstin;
        readMe.Cell(4, 1).Value = $"{Request.From:dd-MMM-yyyy} to {Request.To:dd-MMM-yyyy}";
        readMe.Cell(6, 1).Value = Guidance;
        readMe.Cell(7, 1).Value = "Book-derived schedules, not a filed return or portal-upload schema. Blank values require review; they are not zero.";
        readMe.Column(1).Width = 110;
        readMe.Range(6, 1, 7, 1).Style.Alignment.WrapText = true;
        readMe.Row(6).Height = 65; readMe.Row(7).Height = 35;

        for (var i = 0; i < Sections.Count; i++)
        {
            var section = Sections[i];
            // Strips the characters Excel forbids in sheet names. The two-digit index prefix, such
            // as "03 HSN Summary", keeps names distinct even after the cut to Excel's 31-character
            // limit.
            var name = new string([.. section.Title.Where(c => !"[]:*?/\\".Contains(c))]);
            var sheetName = $"{i + 1:00} {name}";
            var ws = wb.AddWorksheet(sheetName.Substring(0, Math.Min(31, sheetName.Length)));
            ws.Cell(1, 1).Value = section.Title; ws.Cell(2, 1).Value = section.Description;
            for (var c = 0; c < section.Table.Columns.Count; c++)
            {
                var column = section.Table.Columns[c];
                // Headers go in row 4 and data starts at row 5. DBNull cells stay empty rather
                // than zero, as the read-me note states.
                ws.Cell(4, c + 1).Value = ColumnLabel(column.ColumnName);
                for (var r = 0; r < section.Table.Rows.Count; r++)
                {
                    var value = section.Table.Rows[r][c];
                    if (value != DBNull.Value) ws.Cell(r + 5, c + 1).Value = XLCellValue.FromObject(value);
                }
                // Negative amounts show in red and in parentheses.
                if (column.DataType == typeof(decimal)) ws.Column(c + 1).Style.NumberFormat.Format = "#,##0.00;[Red](#,##0.00);0.00";
                if (column.DataType == typeof(DateTime)) ws.Column(c + 1).Style.DateFormat.Format = "dd-mmm-yyyy";
            }
            if (section.Table.Columns.Count > 0)
            {
                var header = ws.Range(4, 1, 4, section.Table.Columns.Count);
                header.Style.Fill.BackgroundColor = XLColor.FromHtml("#15344D"); header.Style.Font.FontColor = XLColor.White;
                // With no data rows, the filter range still covers the header row.
                ws.Range(4, 1, Math.Max(4, section.Table.Rows.Count + 4), section.Table.Columns.Count).SetAutoFilter();
                // Widths are measured only on rows 4 to 204, at most 200 data rows, to bound the
                // cost on large sections.
                ws.Columns(1, section.Table.Columns.Count).AdjustToContents(4, Math.Min(section.Table.Rows.Count + 4, 204));
                // Adds 2 to each width, then clamps it between 14 and 55.
                foreach (var col in ws.ColumnsUsed()) col.Width = Math.Clamp(col.Width + 2, 14, 55);
            }
            // Freezes the title, description and header rows while scrolling.
            ws.SheetView.FreezeRows(4);
        }
        wb.SaveAs(path);
    }

    /// <summary>
    /// Listed acronyms are kept as they are. Other names are split at case changes, so
    /// "TaxableValue" becomes "Taxable Value" and "HSNCode" becomes "HSN Code".
    /// </summary>
    public static string ColumnLabel(string name) => name switch
    {
        "GSTIN" or "CGST" or "SGST" or "IGST" or "HSN" or "UQC" or "POS" => name,
        _ => System.Text.RegularExpressions.Regex.Replace(
            System.Text.RegularExpressions.Regex.Replace(name, "(?<=[A-Z])(?=[A-Z][a-z])", " "),
            "(?<=[a-z])(?=[A-Z])", " ")
    };
}
