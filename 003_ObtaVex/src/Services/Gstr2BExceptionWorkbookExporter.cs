/*
 * Builds an Excel workbook from reconciliation rows with ClosedXML and saves it to the given path.
 * Export adds the sheets in a fixed order: a summary of counts and difference totals per status, a
 * sheet with every row, one sheet per exception status, a per-supplier follow-up list, and the
 * manifest sheet from GstValidationManifestService. All detail sheets share WriteRows, and all
 * header rows share StyleHeader, so their layouts stay the same. Status text is compared
 * literally, so a row with a status outside the five exception codes and "Matched" appears in All
 * Results, the summary total and the follow-up sheet, but on no status sheet and no summary status
 * line.
 */
using ClosedXML.Excel;
using ObtaVex.Services;

namespace ObtaVex.Services;

public static class Gstr2BExceptionWorkbookExporter
{
    /// <summary>
    /// Exception codes in the order their sheets and summary lines appear; a code with no SheetName
    /// case uses the raw code as its sheet title.
    /// </summary>
    private static readonly string[] ExceptionStatuses =
    [
        "ValueAndTaxMismatch",
        "ValueMismatch",
        "TaxMismatch",
        "BooksOnly",
        "PortalOnly"
    ];

    public static void Export(
        string filePath,
        IReadOnlyList<Gstr2BReconciliationRow> rows,
        DateTime? from,
        DateTime? to)
    {
        // The workbook is disposed when Export returns, after SaveAs has written the file.
        using var workbook = new XLWorkbook();

        WriteSummary(workbook.AddWorksheet("Summary"), rows, from, to);
        WriteRows(workbook.AddWorksheet("All Results"), rows);

        // Each exception sheet is created even when no row has that status, so all five sheets are
        // always present, some holding only a header row.
        foreach (var status in ExceptionStatuses)
        {
            WriteRows(
                workbook.AddWorksheet(SheetName(status)),
                rows.Where(x => x.Status == status));
        }

        WriteSupplierFollowUp(
            workbook.AddWorksheet("Supplier Follow-up"),
            rows);
        GstValidationManifestService.AddWorksheet(
            workbook,
            "GSTR2B-LOCAL-RECON-v2",
            "GST-PORTAL-DOWNLOAD");

        workbook.SaveAs(filePath);
    }

    private static void WriteSummary(
        IXLWorksheet sheet,
        IReadOnlyList<Gstr2BReconciliationRow> rows,
        DateTime? from,
        DateTime? to)
    {
        sheet.Cell("A1").Value =
            "GSTR-2B Reconciliation Exception Summary";
        sheet.Range("A1:D1").Merge()
             .Style.Font.SetBold()
             .Font.SetFontSize(16)
             .Fill.SetBackgroundColor(XLColor.DarkBlue)
             .Font.SetFontColor(XLColor.White);

        sheet.Cell("A3").Value = "Period";
        // A date range is shown only when both bounds are given; if either is null the cell reads
        // "Imported period".
        sheet.Cell("B3").Value = from.HasValue && to.HasValue
            ? $"{from:dd-MM-yyyy} to {to:dd-MM-yyyy}"
            : "Imported period";
        sheet.Cell("A4").Value = "Generated";
        // The export time is taken from the local clock when the sheet is written.
        sheet.Cell("B4").Value = DateTime.Now;
        sheet.Cell("B4").Style.DateFormat.Format = "dd-MM-yyyy hh:mm";

        sheet.Cell("A6").Value = "Status";
        sheet.Cell("B6").Value = "Documents";
        sheet.Cell("C6").Value = "Value Difference";
        sheet.Cell("D6").Value = "Tax Difference";
        StyleHeader(sheet.Range("A6:D6"));

        var rowNumber = 7;
        // Six lines: the five exception codes followed by Matched. This puts statuses in rows 7 to
        // 12 and the total in row 13.
        foreach (var status in ExceptionStatuses.Concat(["Matched"]))
        {
            var statusRows = rows
                .Where(x => x.Status == status)
                .ToList();
            sheet.Cell(rowNumber, 1).Value = DisplayStatus(status);
            sheet.Cell(rowNumber, 2).Value = statusRows.Count;
            sheet.Cell(rowNumber, 3).Value =
                statusRows.Sum(x => x.ValueDifference);
            sheet.Cell(rowNumber, 4).Value =
                statusRows.Sum(x => x.TaxDifference);
            rowNumber++;
        }

        // The total counts every row passed in, including rows whose status matches none of the
        // six lines. The difference columns of this row stay empty.
        sheet.Cell(rowNumber, 1).Value = "Total";
        sheet.Cell(rowNumber, 2).Value = rows.Count;
        sheet.Range(rowNumber, 1, rowNumber, 4)
             .Style.Font.SetBold();
        // With this format, -1234.5 shows as -1,234.50 in red, and positive values show without
        // colour.
        sheet.Columns(3, 4).Style
             .NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
        sheet.Columns().AdjustToContents();
        // Freezing six rows keeps the title, period, generation time and column headers visible
        // while scrolling.
        sheet.SheetView.FreezeRows(6);
    }

    /// <summary>
    /// Writes one header row and then one line per document, in the order given. Callers pass
    /// either all rows or only the rows of one status.
    /// </summary>
    private static void WriteRows(
        IXLWorksheet sheet,
        IEnumerable<Gstr2BReconciliationRow> source)
    {
        var rows = source.ToList();
        var headers = new[]
        {
            "Status", "Document Type", "Supplier GSTIN", "Invoice No",
            "Books Date", "2B Date", "Books Value", "2B Value",
            "Value Difference", "Books Tax", "2B Tax", "Tax Difference",
            "ITC", "Action / Reason"
        };
        for (var column = 0; column < headers.Length; column++)
            sheet.Cell(1, column + 1).Value = headers[column];
        StyleHeader(sheet.Range(1, 1, 1, headers.Length));

        var rowNumber = 2;
        foreach (var row in rows)
        {
            sheet.Cell(rowNumber, 1).Value = DisplayStatus(row.Status);
            sheet.Cell(rowNumber, 2).Value = row.DocumentType;
            sheet.Cell(rowNumber, 3).Value = row.SupplierGstin;
            sheet.Cell(rowNumber, 4).Value = row.InvoiceNo;
            // SetDate and SetNumber leave a cell blank when that side is missing. Columns 9 and 12
            // are always written because the row computes its differences with a missing side
            // counted as zero.
            SetDate(sheet.Cell(rowNumber, 5), row.BooksDate);
            SetDate(sheet.Cell(rowNumber, 6), row.PortalDate);
            SetNumber(sheet.Cell(rowNumber, 7), row.BooksValue);
            SetNumber(sheet.Cell(rowNumber, 8), row.PortalValue);
            sheet.Cell(rowNumber, 9).Value = row.ValueDifference;
            SetNumber(sheet.Cell(rowNumber, 10), row.BooksTax);
            SetNumber(sheet.Cell(rowNumber, 11), row.PortalTax);
            sheet.Cell(rowNumber, 12).Value = row.TaxDifference;
            sheet.Cell(rowNumber, 13).Value = row.ItcAvailability;
            sheet.Cell(rowNumber, 14).Value = row.Reason;
            // Every status other than Matched, including unknown ones, gets a light yellow fill.
            if (row.Status != "Matched")
                sheet.Range(rowNumber, 1, rowNumber, headers.Length)
                     .Style.Fill.SetBackgroundColor(
                         XLColor.LightYellow);
            rowNumber++;
        }

        // A table is created only when at least one data row exists, so an empty status sheet
        // keeps a bare header row.
        if (rowNumber > 2)
            sheet.Range(1, 1, rowNumber - 1, headers.Length).CreateTable();
        sheet.Columns(5, 6).Style.DateFormat.Format = "dd-MM-yyyy";
        sheet.Columns(7, 12).Style
             .NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
        sheet.Columns().AdjustToContents(3, 45);
        // Column 14 gets a fixed width with wrapping after the automatic fit, so long reasons wrap
        // instead of widening the column.
        sheet.Column(14).Width = 48;
        sheet.Column(14).Style.Alignment.WrapText = true;
        sheet.SheetView.FreezeRows(1);
    }

    private static void WriteSupplierFollowUp(
        IXLWorksheet sheet,
        IReadOnlyList<Gstr2BReconciliationRow> rows)
    {
        // Groups every row that is not Matched by its supplier GSTIN text exactly as stored, so
        // GSTINs that differ only in case or spacing form separate groups.
        var suppliers = rows
            .Where(x => x.Status != "Matched")
            .GroupBy(x => x.SupplierGstin)
            .Select(group => new
            {
                Gstin = group.Key,
                Documents = group.Count(),
                ValueDifference = group.Sum(x => x.ValueDifference),
                TaxDifference = group.Sum(x => x.TaxDifference),
                BooksOnly = group.Count(x =>
                    x.Status == "BooksOnly"),
                PortalOnly = group.Count(x =>
                    x.Status == "PortalOnly"),
                Mismatches = group.Count(x =>
                    x.Status.Contains("Mismatch", StringComparison.Ordinal))
            })
            .OrderByDescending(x => x.Documents)
            .ThenBy(x => x.Gstin)
            .ToList();
        var headers = new[]
        {
            "Supplier GSTIN", "Exceptions", "Mismatches", "Books Only",
            "Portal Only", "Value Difference", "Tax Difference",
            "Follow-up Status", "Notes"
        };
        for (var column = 0; column < headers.Length; column++)
            sheet.Cell(1, column + 1).Value = headers[column];
        StyleHeader(sheet.Range(1, 1, 1, headers.Length));

        var rowNumber = 2;
        foreach (var supplier in suppliers)
        {
            sheet.Cell(rowNumber, 1).Value = supplier.Gstin;
            sheet.Cell(rowNumber, 2).Value = supplier.Documents;
            sheet.Cell(rowNumber, 3).Value = supplier.Mismatches;
            sheet.Cell(rowNumber, 4).Value = supplier.BooksOnly;
            sheet.Cell(rowNumber, 5).Value = supplier.PortalOnly;
            sheet.Cell(rowNumber, 6).Value = supplier.ValueDifference;
            sheet.Cell(rowNumber, 7).Value = supplier.TaxDifference;
            // Every supplier starts as Pending, and column 9 (Notes) is left empty.
            sheet.Cell(rowNumber, 8).Value = "Pending";
            rowNumber++;
        }
        if (rowNumber > 2)
            sheet.Range(1, 1, rowNumber - 1, headers.Length).CreateTable();
        sheet.Columns(6, 7).Style
             .NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
        sheet.Columns().AdjustToContents(3, 40);
        sheet.Column(9).Width = 35;
        sheet.SheetView.FreezeRows(1);
    }

    private static void StyleHeader(IXLRange range)
    {
        range.Style.Font
            .SetBold()
            .Font.SetFontColor(XLColor.White)
            .Fill.SetBackgroundColor(XLColor.DarkBlue);
        range.Style.Alignment.SetHorizontal(
            XLAlignmentHorizontalValues.Center);
    }

    /// <summary>
    /// A null value leaves the cell untouched, so it stays blank.
    /// </summary>
    private static void SetDate(IXLCell cell, DateTime? value)
    {
        if (value.HasValue) cell.Value = value.Value;
    }

    private static void SetNumber(IXLCell cell, decimal? value)
    {
        if (value.HasValue) cell.Value = value.Value;
    }

    /// <summary>
    /// Maps status codes to readable titles; any other code, such as Matched, is returned
    /// unchanged.
    /// </summary>
    private static string SheetName(string status) => status switch
    {
        "ValueAndTaxMismatch" => "Value + Tax Mismatch",
        "ValueMismatch" => "Value Mismatch",
        "TaxMismatch" => "Tax Mismatch",
        "BooksOnly" => "Books Only",
        "PortalOnly" => "Portal Only",
        _ => status
    };

    /// <summary>
    /// Row labels reuse the sheet titles, so the status column uses the same wording as the tab
    /// names.
    /// </summary>
    private static string DisplayStatus(string status) => SheetName(status);
}
