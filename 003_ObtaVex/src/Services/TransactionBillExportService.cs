/*
 * Writes a bill document as a PDF and a matching CSV. ExportWithDialog lets the user pick the PDF
 * path and puts the CSV beside it under the same name, while ExportToTemp builds timestamped names
 * in a fixed temp subfolder. Both load the bundle from the print service and hand off to
 * ExportToPaths, which writes the CSV first, then the PDF, and turns any exception into a failed
 * BillExportResult. The PDF comes from an imported paginator when the bundle carries one;
 * otherwise the bundle's own document is resized to A4 width.
 */
using System.Globalization;
using System.IO;
using System.Text;
using ObtaVex.Models;
using ObtaVex.Services.Reporting;
using Microsoft.Win32;

namespace ObtaVex.Services;

/// <summary>
/// Result of an export: on success both paths are set, on failure only ErrorMessage.
/// </summary>
public sealed class BillExportResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public string? PdfPath { get; init; }
    public string? CsvPath { get; init; }

    public static BillExportResult Ok(string pdfPath, string csvPath) => new()
    {
        Success = true,
        PdfPath = pdfPath,
        CsvPath = csvPath
    };

    public static BillExportResult Fail(string message) => new()
    {
        Success = false,
        ErrorMessage = message
    };
}

public sealed class TransactionBillExportService
{
    /// <summary>
    /// Multiplies the A4 width for half-page formats, so 793 × 0.7071428571428572 gives a page
    /// height of about 560.76.
    /// </summary>
    private const double HalfA4HeightRatio = 0.7071428571428572;

    private readonly TransactionBillPrintService _printService;

    public TransactionBillExportService(TransactionBillPrintService printService)
    {
        _printService = printService ?? throw new ArgumentNullException(nameof(printService));
    }

    public BillExportResult ExportWithDialog(string screenKey, int documentId)
    {
        var bundle = _printService.GetDocumentBundle(screenKey, documentId);
        if (!bundle.Success)
        {
            return BillExportResult.Fail(bundle.ErrorMessage ?? "Export failed.");
        }

        var baseName = SanitizeFileName($"{bundle.DocumentTitle}_{bundle.DocumentNo}_{DateTime.Now:yyyyMMdd_HHmm}");
        var dialog = new SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = baseName + ".pdf",
            Title = "Export bill (PDF + CSV)"
        };

        // ShowDialog returns a nullable bool, so both false and null count as cancelled.
        if (dialog.ShowDialog() != true)
        {
            return BillExportResult.Fail("Export cancelled.");
        }

        var pdfPath = dialog.FileName;
        // The CSV takes the chosen PDF name with its extension swapped, so choosing Bill.pdf also
        // writes Bill.csv in the same folder, replacing any file already there.
        var csvPath = Path.ChangeExtension(pdfPath, ".csv");

        return ExportToPaths(bundle, pdfPath, csvPath);
    }

    public BillExportResult ExportToTemp(string screenKey, int documentId)
    {
        var bundle = _printService.GetDocumentBundle(screenKey, documentId);
        if (!bundle.Success)
        {
            return BillExportResult.Fail(bundle.ErrorMessage ?? "Export failed.");
        }

        var folder = Path.Combine(Path.GetTempPath(), "ObtaVex", "BillExport");
        Directory.CreateDirectory(folder);

        // Seconds are included so repeated exports get distinct names; two exports of the same
        // document within one second share a name, and the later one overwrites the earlier files.
        var baseName = SanitizeFileName($"{bundle.DocumentTitle}_{bundle.DocumentNo}_{DateTime.Now:yyyyMMdd_HHmmss}");
        var pdfPath = Path.Combine(folder, baseName + ".pdf");
        var csvPath = Path.Combine(folder, baseName + ".csv");

        return ExportToPaths(bundle, pdfPath, csvPath);
    }

    public BillExportResult ExportToPaths(BillDocumentBundle bundle, string pdfPath, string csvPath)
    {
        // Checked again because this public method accepts a bundle from any caller.
        if (!bundle.Success)
        {
            return BillExportResult.Fail(bundle.ErrorMessage ?? "Export failed.");
        }

        try
        {
            // The CSV is written before the PDF, so a PDF failure still leaves the CSV on disk
            // while the result reports failure.
            WriteCsv(bundle, csvPath);
            WritePdf(bundle, pdfPath);
            return BillExportResult.Ok(pdfPath, csvPath);
        }
        catch (Exception ex)
        {
            return BillExportResult.Fail(ex.Message);
        }
    }

    private static void WritePdf(BillDocumentBundle bundle, string pdfPath)
    {
        // The imported paginator is used only when its page size is also present; it is exported
        // at that size and the bundle's document is left untouched.
        if (bundle.ImportedPaginator != null && bundle.ImportedPageSize is { } imported)
        {
            ReportWpfPdfExporter.Export(bundle.ImportedPaginator, pdfPath, imported);
            return;
        }

        var document = bundle.Document;
        const double a4Width = 793d;
        const double a4Height = 1122d;
        // Sizes are WPF device-independent units: full pages are 793 by 1122, and half-page
        // formats are 793 by about 560.76.
        var pageHeight = TransactionBillPrintService.IsHalfPageFormat(bundle.Format)
            ? a4Width * HalfA4HeightRatio
            : a4Height;
        document.PageWidth = a4Width;
        document.PageHeight = pageHeight;
        // Setting the column width to the space between the paddings keeps the content in one
        // column across the page; these settings change the bundle's document itself.
        document.ColumnWidth = a4Width - document.PagePadding.Left - document.PagePadding.Right;

        var paginator = ((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator;
        paginator.PageSize = new System.Windows.Size(a4Width, pageHeight);
        ReportWpfPdfExporter.Export(paginator, pdfPath, new System.Windows.Size(a4Width, pageHeight));
    }

    private static void WriteCsv(BillDocumentBundle bundle, string csvPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine(Csv("Document", "DocumentNo", "Date", "Party", "SubTotal", "Discount", "GST", "NetTotal"));
        sb.AppendLine(Csv(
            bundle.DocumentTitle,
            bundle.DocumentNo,
            bundle.DocumentDate.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
            bundle.PartyName ?? string.Empty,
            bundle.SubTotal.ToString("0.00", CultureInfo.InvariantCulture),
            bundle.Discount.ToString("0.00", CultureInfo.InvariantCulture),
            bundle.GstAmount.ToString("0.00", CultureInfo.InvariantCulture),
            bundle.NetTotal.ToString("0.00", CultureInfo.InvariantCulture)));

        sb.AppendLine();
        // The header row passes twelve headings through MapHeadings, while data rows carry twelve
        // values when expiry is shown and eleven when it is not.
        sb.AppendLine(Csv(InventoryLabelSettings.MapHeadings(new[]
        {
            "Product", "HSN", "Batch", "Expiry", "Qty", "Free", "MRP", "Rate", "Discount", "GST%", "GST Amt", "Amount"
        })));
        foreach (var line in bundle.ExportLines)
        {
            if (InventoryLabelSettings.ShowExpiry)
            {
                sb.AppendLine(Csv(
                    line.ProductName,
                    line.HsnCode,
                    line.Batch ?? string.Empty,
                    line.Expiry,
                    QtyDecimalPolicy.Format(line.Qty),
                    QtyDecimalPolicy.Format(line.FreeQty),
                    line.Mrp.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Rate.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Discount.ToString("0.00", CultureInfo.InvariantCulture),
                    line.GstRate.ToString("0.##", CultureInfo.InvariantCulture),
                    line.GstAmount.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
            }
            else
            {
                sb.AppendLine(Csv(
                    line.ProductName,
                    line.HsnCode,
                    line.Batch ?? string.Empty,
                    QtyDecimalPolicy.Format(line.Qty),
                    QtyDecimalPolicy.Format(line.FreeQty),
                    line.Mrp.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Rate.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Discount.ToString("0.00", CultureInfo.InvariantCulture),
                    line.GstRate.ToString("0.##", CultureInfo.InvariantCulture),
                    line.GstAmount.ToString("0.00", CultureInfo.InvariantCulture),
                    line.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
            }
        }

        // Encoding.UTF8 writes a byte order mark at the start of the file.
        File.WriteAllText(csvPath, sb.ToString(), Encoding.UTF8);
    }

    private static string Csv(params string[] values)
    {
        return string.Join(",", values.Select(EscapeCsv));
    }

    /// <summary>
    /// Quotes a value only when it holds a quote, comma or line break, doubling any inner quotes,
    /// so Dose, 5" becomes "Dose, 5"""; a null value becomes an empty field.
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value == null)
        {
            value = string.Empty;
        }

        if (value.Contains('"') || value.Contains(',') || value.Contains('\n') || value.Contains('\r'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }

    /// <summary>
    /// Every invalid file-name character and every space becomes an underscore, so Tax Invoice_A/7
    /// becomes Tax_Invoice_A_7.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }

        return name.Replace(' ', '_');
    }
}
