/*
 * Reads a purchase bill from uploaded bytes into a PurchaseBillExtractionResult holding supplier,
 * GSTIN, bill number, dates, tax totals and item rows. Extract routes by MIME type or extension:
 * CSV and .xlsx go through a tabular path, images and text-less PDFs go to the injected OCR
 * service, and other PDFs are read word by word with PdfPig. Each PDF page's words are grouped
 * into visual lines, and the document is then tried against a forced format, the built-in parsers,
 * saved learned layouts matched by header signature, a freshly detected column grid, and finally
 * header-only reading. Results built by the readers pass through FinalizeResult, which snapshots
 * them as JSON; NotExtracted failures return directly.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.VisualBasic.FileIO;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using UglyToad.PdfPig.Util;

namespace ObtaVex.Services;

public sealed class PurchaseBillDocumentExtractor
{
    /// <summary>
    /// Matches the 15-character GSTIN shape: two digits, five letters, four digits, a letter, one
    /// alphanumeric, a literal Z, and one more alphanumeric. The match ignores case, so every
    /// caller upper-cases the matched value before storing it.
    /// </summary>
    private static readonly Regex GstinRegex = new(@"\b\d{2}[A-Z]{5}\d{4}[A-Z][A-Z0-9]Z[A-Z0-9]\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Consulted by IsImage only after the MIME type has failed to match, so a file with a blank or
    /// generic MIME type is still routed to OCR by its extension.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp", ".webp" };
    private static readonly HashSet<string> ImageMimeTypes = new(StringComparer.OrdinalIgnoreCase) { "image/png", "image/jpeg", "image/jpg", "image/tiff", "image/bmp", "image/webp" };
    /// <summary>
    /// Order matters: Extract takes the first parser whose IsMatch is true, and a forced built-in
    /// format is looked up by comparing Name with BuiltInKey. The first test looks for its
    /// signature text on any single grouped line, while the second needs both strings anywhere in
    /// the line-ordered VisualText.
    /// </summary>
    private static readonly IReadOnlyList<PdfFormatParser> PdfParsers =
    [
        new PdfFormatParser("Skyway", document => document.Pages.Any(page => ContainsSkywaySignature(page.Lines)), ParseSkywayDocument),
        new PdfFormatParser("Mankind/Cerebris", document => document.VisualText.Contains("MANKIND PHARMA", StringComparison.OrdinalIgnoreCase) && document.VisualText.Contains("Cerebris", StringComparison.OrdinalIgnoreCase), ParseMankindDocument)
    ];

    /// <summary>Names of the built-in readers, in the order they are tried.</summary>
    internal static IEnumerable<string> BuiltInFormatNames => PdfParsers.Select(parser => parser.Name);

    /// <summary>
    /// Used only for image files and for PDFs without a text layer; the CSV, Excel and PDF text
    /// paths are static and never call it.
    /// </summary>
    private readonly IPurchaseBillOcrService _ocrService;

    public PurchaseBillDocumentExtractor(IPurchaseBillOcrService ocrService)
    {
        _ocrService = ocrService;
    }

    /// <summary>
    /// The routing order decides ties: a .csv name wins over any MIME type, .xlsx is checked before
    /// images, and anything that is neither of those nor PDF is rejected. Only the PDF branch is
    /// wrapped in a try, so exceptions there become a NotExtracted result, and savedFormats and
    /// forceFormat are used only by that branch.
    /// </summary>
    public PurchaseBillExtractionResult Extract(
        byte[] source,
        string mimeType,
        string fileName,
        IReadOnlyList<PurchaseBillFormatDefinition>? savedFormats = null,
        PurchaseBillFormatDefinition? forceFormat = null)
    {
        if (string.Equals(mimeType, "text/csv", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetExtension(fileName), ".csv", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractCsv(source);
        }

        if (string.Equals(Path.GetExtension(fileName), ".xlsx", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mimeType, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", StringComparison.OrdinalIgnoreCase))
        {
            return ExtractExcel(source);
        }

        if (IsImage(mimeType, fileName))
        {
            return ExtractImage(source, mimeType, fileName);
        }

        if (!string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(Path.GetExtension(fileName), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return PurchaseBillExtractionResult.NotExtracted(
                "Unsupported file",
                "Supported purchase import files are PDF, Excel (.xlsx), CSV, PNG, JPG/JPEG and TIFF.");
        }

        try
        {
            // The document is disposed at the end of the try block, so every page, word and line
            // must be consumed inside it. The lists below are materialised with ToList for that
            // reason.
            using var pdf = PdfDocument.Open(source);
            var pages = pdf.GetPages().ToList();
            // Pages are joined with a blank line between them, in the content-stream order of
            // ContentOrderTextExtractor. This text is kept as RawText, while the regex-based
            // header readers mostly use VisualText instead.
            var rawText = string.Join(Environment.NewLine + Environment.NewLine, pages.Select(page => ContentOrderTextExtractor.GetText(page)));
            // The word count is taken across the whole document. For example, a three-page scan
            // whose only text layer is a six-word footer totals 6 words, falls under the threshold
            // of 10 and goes to OCR even though rawText is not empty.
            var totalWords = pages.Sum(page => page.GetWords(NearestNeighbourWordExtractor.Instance).Count());

            // A PDF without a usable text layer is treated as a scan and handed to OCR.
            if (totalWords < 10 || string.IsNullOrWhiteSpace(rawText))
            {
                // Returns null when OCR is unavailable or no embedded image produced text, and
                // rawText is then kept on the NotExtracted result for manual entry.
                var scanned = TryExtractScannedPdf(pages);
                if (scanned is not null)
                {
                    return scanned;
                }

                return PurchaseBillExtractionResult.NotExtracted(
                    "Scanned PDF - OCR required",
                    "This PDF has no usable text layer, and Windows OCR could not read an embedded page image. Save/export as JPG/PNG and import the image, or enter lines manually. The source is retained.",
                    rawText);
            }

            var result = new PurchaseBillExtractionResult { RawText = rawText };

            // Whitespace-only words are dropped before grouping, so a blank word cannot open an
            // empty line. Each page keeps its Page, raw words and grouped lines together because
            // the parsers need coordinates as well as text.
            var parsedPages = pages.Select(page =>
            {
                var words = page.GetWords(NearestNeighbourWordExtractor.Instance).Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
                var lines = GroupLines(words);
                return new PdfPageData(page, words, lines);
            }).ToList();

            // VisualText is the grouped lines of every page, top to bottom, one per text line. A
            // printed label and its value that share a visual row therefore land on the same line
            // here, which the line-bounded regexes and MatchLabelAmount rely on.
            var documentData = new PdfDocumentData(
                parsedPages,
                rawText,
                string.Join(Environment.NewLine, parsedPages.SelectMany(page => page.Lines).Select(line => line.Text)));

            // A forced built-in format runs its own parser, bypassing detection.
            if (forceFormat is not null && forceFormat.IsBuiltIn)
            {
                // The key comparison ignores case, and even a forced built-in parser must still
                // pass its own IsMatch. Otherwise only a message is set, no items are read, and
                // Success ends up false.
                var builtIn = PdfParsers.FirstOrDefault(p => string.Equals(p.Name, forceFormat.BuiltInKey, StringComparison.OrdinalIgnoreCase));
                if (builtIn is not null && builtIn.IsMatch(documentData))
                {
                    result.Provider = "PdfPig / " + builtIn.Name;
                    builtIn.Parse(documentData, result);
                }
                else
                {
                    result.Provider = "Built-in format";
                    result.Message = $"The built-in format \"{forceFormat.Name}\" does not match this bill.";
                }
            }
            else if (forceFormat is not null && !forceFormat.IsBuiltIn)
            {
                // A forced learned format is applied without checking its signature.
                // ApplyUserFormat then falls back to the best-scoring header line on pages where
                // the saved signature is not found.
                ApplyUserFormat(documentData, forceFormat, result);
                result.Provider = FormatProvider(forceFormat.Name);
                result.MatchedFormatId = forceFormat.Id;
            }
            else
            {
                // Built-in layouts take priority over saved learned layouts, and both take
                // priority over guessing a new column grid.
                var parser = PdfParsers.FirstOrDefault(candidate => candidate.IsMatch(documentData));
                if (parser is not null)
                {
                    result.Provider = "PdfPig / " + parser.Name;
                    parser.Parse(documentData, result);
                }
                else if (MatchSavedFormat(documentData, savedFormats) is { } userFormat)
                {
                    ApplyUserFormat(documentData, userFormat, result);
                    result.Provider = FormatProvider(userFormat.Name);
                    result.MatchedFormatId = userFormat.Id;
                }
                else if (DetectUserFormat(documentData) is { } detectedFormat)
                {
                    // A column grid we do not recognise: read the items and ask for a name
                    // so this layout is reusable next time.
                    ApplyUserFormat(documentData, detectedFormat, result);
                    // ApplyUserFormat must run first because it fills SupplierName through
                    // FillAdaptiveHeader, and both the sample supplier and SuggestFormatName read
                    // that value.
                    detectedFormat.SampleSupplier = result.SupplierName;
                    detectedFormat.Name = SuggestFormatName(documentData, result);
                    result.ProposedFormat = detectedFormat;
                    result.NeedsFormatName = true;
                    result.Provider = "Unregistered layout";
                }
                else
                {
                    // Header-only reading: PopulateHeader fills blank fields from each page in
                    // turn, so values found on page one are kept and later pages only fill gaps.
                    result.Provider = "PdfPig / Unrecognised layout";
                    foreach (var page in parsedPages)
                    {
                        PopulateHeader(result, page.Page, page.Lines);
                    }
                }
            }

            // A bill with no line items cannot be called extracted, even if the header read cleanly.
            result.Success = result.Items.Count > 0;

            // NeedsFormatName takes the first branch whatever Success is, so an unregistered
            // layout always asks for a name even when no rows were read.
            if (result.NeedsFormatName)
            {
                result.Message = result.Success
                    ? $"This layout is not registered yet. {result.Items.Count} item row(s) were mapped from the bill. Enter a format name and save it. The next bill with these columns will use that format. Review supplier, batch, expiry, rates and totals."
                    : "This layout is not registered yet. A column header was found, but item rows were not read. Check the column mapping, name the format, and save it.";
                // Only the bill date is checked here; a missing due date, supplier or total adds
                // no warning.
                if (!result.BillDate.HasValue)
                {
                    result.Message += " The bill date was not read from the PDF; enter it before posting.";
                }
            }
            else if (result.Success)
            {
                // This overwrites any message a parser set on success, including a levy
                // reconciliation note from a built-in parser.
                result.Message = $"{result.Provider} matched. Extracted {result.Items.Count} item(s). Please review supplier mapping, batch, expiry, rates and totals.";
            }
            else if (string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = "No registered invoice layout matched this PDF, and no item table header was found. Header text was retained; enter item rows manually, or register a format if the columns are visible.";
            }
            return FinalizeResult(result);
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown inside a parser or OCR call, discards the
            // partial result. Only the exception message reaches the user.
            return PurchaseBillExtractionResult.NotExtracted("PDF extraction failed", "The PDF could not be extracted: " + ex.Message);
        }
    }

    /// <summary>
    /// A non-blank MIME type in the set wins immediately. Otherwise the extension decides: for
    /// example "scan.TIFF" with an empty MIME type yields ".TIFF", which the case-insensitive set
    /// contains.
    /// </summary>
    private static bool IsImage(string mimeType, string fileName)
    {
        if (!string.IsNullOrWhiteSpace(mimeType) && ImageMimeTypes.Contains(mimeType))
        {
            return true;
        }

        var extension = Path.GetExtension(fileName);
        return ImageExtensions.Contains(extension);
    }

    /// <summary>
    /// Each worksheet is read independently: its used range becomes string rows,
    /// PurchaseBillTableReader maps them, the header is filled from tab-joined text, and the
    /// candidate is finalised. The sheet yielding the most items is returned.
    /// </summary>
    private static PurchaseBillExtractionResult ExtractExcel(byte[] source)
    {
        try
        {
            using var stream = new MemoryStream(source, false);
            using var workbook = new XLWorkbook(stream);
            PurchaseBillExtractionResult? best = null;
            foreach (var sheet in workbook.Worksheets)
            {
                // A sheet with no used cells returns null here and is skipped, so a workbook of
                // only empty sheets falls through to the "no used cells" result.
                var range = sheet.RangeUsed();
                if (range is null)
                {
                    continue;
                }

                var rows = ReadSheetRows(sheet, range);
                if (rows.Count == 0)
                {
                    continue;
                }

                var rawText = string.Join(Environment.NewLine, rows.Select(row => string.Join('\t', row)));
                var candidate = PurchaseBillTableReader.Read(rows, rawText, "Excel / " + sheet.Name);
                PopulateHeaderFromText(candidate, rawText);
                candidate = FinalizeResult(candidate);
                // Strict greater-than keeps the earlier sheet on a tie, including 0 against 0, so
                // a workbook with no readable items returns its first non-empty sheet's result.
                if (best is null || candidate.Items.Count > best.Items.Count)
                {
                    best = candidate;
                }
            }

            return best ?? PurchaseBillExtractionResult.NotExtracted("Excel", "The workbook has no used cells.");
        }
        catch (Exception ex)
        {
            return PurchaseBillExtractionResult.NotExtracted("Excel", "The workbook could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// The read is capped at 800 rows and 48 columns counted from the used range's top-left cell.
    /// For example, a range A1:BZ2000 is read as rows 1 to 800 and columns A to AV. Formatted
    /// strings are used, so numbers and dates arrive as the sheet displays them, trimmed.
    /// </summary>
    private static List<string[]> ReadSheetRows(IXLWorksheet sheet, IXLRange range)
    {
        var firstRow = range.FirstRow().RowNumber();
        var firstCol = range.FirstColumn().ColumnNumber();
        var lastRow = Math.Min(range.LastRow().RowNumber(), firstRow + 800 - 1);
        var lastCol = Math.Min(range.LastColumn().ColumnNumber(), firstCol + 48 - 1);
        var rows = new List<string[]>();
        for (var row = firstRow; row <= lastRow; row++)
        {
            var cells = new string[lastCol - firstCol + 1];
            for (var col = firstCol; col <= lastCol; col++)
            {
                cells[col - firstCol] = sheet.Cell(row, col).GetFormattedString().Trim();
            }

            rows.Add(cells);
        }

        return rows;
    }

    /// <summary>
    /// Returns null when OCR is unavailable or no image yielded text, and Extract then reports that
    /// OCR is required. At most six pages and two accepted images per page are sent, bounding the
    /// number of OCR calls at twelve.
    /// </summary>
    private PurchaseBillExtractionResult? TryExtractScannedPdf(IReadOnlyList<Page> pages)
    {
        if (!_ocrService.IsAvailable)
        {
            return null;
        }

        var texts = new List<string>();
        var lines = new List<PurchaseBillOcrLine>();
        var pagesWithImages = 0;
        foreach (var page in pages)
        {
            // The counter rises for each page visited, whether or not it holds an image, so the
            // limit is six pages from the start. The same counter numbers the file name passed to
            // OCR.
            if (pagesWithImages >= 6)
            {
                break;
            }

            pagesWithImages++;
            var imagesOnPage = 0;
            foreach (var image in page.GetImages())
            {
                if (imagesOnPage >= 2)
                {
                    break;
                }

                byte[]? png = null;
                try
                {
                    // An image is skipped when it cannot be converted to PNG, or when its PNG is
                    // under 8,000 or over 8,000,000 bytes. Skipped images do not count toward the
                    // two-per-page limit.
                    if (!image.TryGetPng(out png) || png is null || png.Length < 8_000 || png.Length > 8_000_000)
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    // An image that cannot be converted is skipped.
                    continue;
                }

                imagesOnPage++;
                var result = _ocrService.Recognize(png, "image/png", $"page-{pagesWithImages}.png");
                // Empty OCR text is ignored. Line geometry is kept only alongside non-empty text,
                // so the collected lines never outnumber the pages that contributed text.
                if (!string.IsNullOrWhiteSpace(result.RawText))
                {
                    texts.Add(result.RawText);
                    if (result.Lines.Count > 0)
                    {
                        lines.AddRange(result.Lines);
                    }
                }
            }
        }

        if (texts.Count == 0)
        {
            return null;
        }

        // The combined text is what FromOcr searches for header labels. When no OCR lines were
        // returned, ParseOcrLineItems splits this same text into lines instead.
        var combined = string.Join(Environment.NewLine + Environment.NewLine, texts);
        return FromOcr("Windows OCR / scanned PDF", combined, lines);
    }

    /// <summary>
    /// Calls OCR on the whole file. On failure the service's message is used, or a default when it
    /// is blank, and its raw text is kept. On success the text goes through the same FromOcr
    /// pipeline as scanned PDFs.
    /// </summary>
    private PurchaseBillExtractionResult ExtractImage(byte[] source, string mimeType, string fileName)
    {
        var ocr = _ocrService.Recognize(source, mimeType, fileName);
        if (!ocr.Success)
        {
            return PurchaseBillExtractionResult.NotExtracted(ocr.Provider, string.IsNullOrWhiteSpace(ocr.Message)
                ? "Image OCR failed. The source is saved for manual entry."
                : ocr.Message, ocr.RawText);
        }

        return FromOcr(ocr.Provider, ocr.RawText, ocr.Lines);
    }

    /// <summary>
    /// Header fields come from the whole text, and items come from the line list or text lines.
    /// Bill totals are then filled only where the header left them at zero.
    /// </summary>
    private PurchaseBillExtractionResult FromOcr(string provider, string rawText, IReadOnlyList<PurchaseBillOcrLine> lines)
    {
        var result = new PurchaseBillExtractionResult { Provider = provider, RawText = rawText };
        PopulateHeaderFromText(result, rawText);
        result.Items.AddRange(ParseOcrLineItems(lines, rawText));
        if (result.TaxableAmount == 0)
        {
            result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
        }

        if (result.GstAmount == 0)
        {
            result.GstAmount = result.Items.Sum(item => item.GstAmount);
        }

        if (result.NetAmount == 0)
        {
            // For example, taxable 1,000.00, GST 120.00, no notes or TDS, and a round-off of -0.40
            // give a net of 1,119.60. When that sum is still zero, item amounts are totalled,
            // using taxable plus GST for any item whose own amount is zero.
            result.NetAmount = result.TaxableAmount + result.GstAmount - result.CreditNoteAmount + result.DebitNoteAmount - result.TdsAmount + result.RoundOff;
            if (result.NetAmount == 0)
            {
                result.NetAmount = result.Items.Sum(item => item.Amount != 0 ? item.Amount : item.TaxableAmount + item.GstAmount);
            }
        }

        // Success is looser than on the PDF path: a bill number or a supplier GSTIN alone counts,
        // so a photo with no readable table still returns a usable header.
        result.Success = result.Items.Count > 0 || !string.IsNullOrWhiteSpace(result.BillNumber) || !string.IsNullOrWhiteSpace(result.SupplierGstin);
        result.Message = result.Items.Count > 0
            ? $"{provider} extracted {result.Items.Count} item row(s). Review product mapping, batch, expiry, rates and totals carefully — OCR can misread dense tables."
            : $"{provider} read the image text, but item rows were not auto-detected. Header fields were filled where possible; add item rows manually or improve the photo and Re-extract.";
        return FinalizeResult(result);
    }

    /// <summary>
    /// Fills header fields from plain text. Text fields use ??= so values already present are kept,
    /// and taxable and net are read only while still zero. Any positive CGST, SGST or IGST found
    /// replaces the existing figure, and GstAmount is then rebuilt from those three.
    /// </summary>
    private static void PopulateHeaderFromText(PurchaseBillExtractionResult result, string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return;
        }

        // GSTINs are de-duplicated and the first in text order is taken as the supplier's, on the
        // assumption that the supplier block precedes the buyer block in the text.
        var gstins = GstinRegex.Matches(rawText).Select(match => match.Value.ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        result.SupplierGstin ??= gstins.FirstOrDefault();
        // The value must start with a letter or digit and be at least three characters of letters,
        // digits, slash, underscore, dot or hyphen. For example "Bill No: A12/345" yields
        // "A12/345", while "Inv # 7" does not match.
        result.BillNumber ??= MatchValue(rawText, @"\b(?:Invoice|Inv|Bill)\s*(?:No\.?|Number|#)\s*[:\-]?\s*(?<value>[A-Z0-9][A-Z0-9/_.-]{2,})");
        // The label prefix is optional, so the first "Date" followed by a day-first numeric date
        // is taken. ParseDate then returns null when the captured text fits none of its formats.
        result.BillDate ??= ParseDate(MatchValue(rawText, @"\b(?:Invoice|Inv|Bill)?\s*Date\s*[:\-]?\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));
        result.DueDate ??= ParseDate(MatchValue(rawText, @"\bDue\s*Date\s*[:\-]?\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));
        // Labels are tried from most to least specific. Each call returns the last number on the
        // line of the first occurrence of its label in the whole text.
        result.TaxableAmount = result.TaxableAmount == 0 ? FirstNonZero(
            MatchLabelAmount(rawText, "Net Taxable Amt"),
            MatchLabelAmount(rawText, "Taxable Amount"),
            MatchLabelAmount(rawText, "Taxable Amt"),
            MatchLabelAmount(rawText, "Taxable Value")) : result.TaxableAmount;
        result.NetAmount = result.NetAmount == 0 ? FirstNonZero(
            MatchLabelAmount(rawText, "Net Payable Total"),
            MatchLabelAmount(rawText, "Net Payable Amt"),
            MatchLabelAmount(rawText, "Invoice Amount"),
            MatchLabelAmount(rawText, "Grand Total"),
            MatchLabelAmount(rawText, "Net Amount")) : result.NetAmount;
        // Labels are tried from most to least specific. The plain "CGST" label finds the first
        // CGST anywhere in the text and takes the last number on that line.
        var cgst = FirstNonZero(MatchLabelAmount(rawText, "CGST Amt"), MatchLabelAmount(rawText, "Add CGST"), MatchLabelAmount(rawText, "CGST"));
        var sgst = FirstNonZero(MatchLabelAmount(rawText, "SGST Amt"), MatchLabelAmount(rawText, "Add SGST"), MatchLabelAmount(rawText, "SGST"));
        var igst = FirstNonZero(MatchLabelAmount(rawText, "IGST Amt"), MatchLabelAmount(rawText, "Add IGST"), MatchLabelAmount(rawText, "IGST"));
        if (cgst > 0) result.CgstAmount = cgst;
        if (sgst > 0) result.SgstAmount = sgst;
        if (igst > 0) result.IgstAmount = igst;
        result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
        // "GST Amount" is consulted only when the three split taxes are all zero.
        if (result.GstAmount == 0) result.GstAmount = MatchLabelAmount(rawText, "GST Amount");
        // Round-off can be negative, so any non-zero value is accepted and replaces the existing
        // one.
        var roundOff = FirstNonZero(MatchLabelAmount(rawText, "Other Adjustment Amt"), MatchLabelAmount(rawText, "Round Off"), MatchLabelAmount(rawText, "Rounding Off"));
        if (roundOff != 0)
        {
            result.RoundOff = roundOff;
        }

        if (string.IsNullOrWhiteSpace(result.SupplierName))
        {
            // Only the first eight trimmed lines of at least four characters are considered. The
            // supplier name is the first of them that is not a GSTIN, not all digits, and free of
            // labels such as invoice, GSTIN, phone or email.
            var firstLines = rawText.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length >= 4).Take(8).ToList();
            result.SupplierName = firstLines.FirstOrDefault(line => !GstinRegex.IsMatch(line) && !Regex.IsMatch(line, @"^\d+$") && !Regex.IsMatch(line, @"invoice|tax invoice|bill of supply|gstin|phone|mobile|email", RegexOptions.IgnoreCase));
        }
    }

    /// <summary>
    /// Works as a two-state scan. Lines are skipped until one looks like an item header, then each
    /// line is parsed until a totals footer ends the table. When no header line is ever seen,
    /// nothing is yielded even if item-like lines exist.
    /// </summary>
    private static IEnumerable<PurchaseBillImportItem> ParseOcrLineItems(IReadOnlyList<PurchaseBillOcrLine> lines, string rawText)
    {
        var sourceLines = lines.Count > 0
            ? lines.Select(line => line.Text).ToList()
            : rawText.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();

        var started = false;
        foreach (var raw in sourceLines)
        {
            if (!started)
            {
                if (LooksLikeItemHeader(raw))
                {
                    started = true;
                }

                continue;
            }

            if (LooksLikeTotalsFooter(raw))
            {
                break;
            }

            var item = TryParseOcrItemLine(raw);
            if (item is not null)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// A header needs both a name word (HSN, Item, Product, Material, Description) and a figure
    /// word (Qty, Quantity, Batch, MRP, Rate), matched as substrings. For example "Sr Product Batch
    /// Qty" qualifies, while "Product details" does not.
    /// </summary>
    private static bool LooksLikeItemHeader(string text)
    {
        return (text.Contains("HSN", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Item", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Product", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Material", StringComparison.OrdinalIgnoreCase)
                || text.Contains("Description", StringComparison.OrdinalIgnoreCase))
               && (text.Contains("Qty", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("Quantity", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("Batch", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("MRP", StringComparison.OrdinalIgnoreCase)
                   || text.Contains("Rate", StringComparison.OrdinalIgnoreCase));
    }

    private static bool LooksLikeTotalsFooter(string text)
    {
        // Anchored at line start, so a footer word later in the line does not end the table here;
        // IsTableFooter is the unanchored variant.
        return Regex.IsMatch(text, @"^\s*(total\s*item|grand\s*total|net\s*payable|taxable\s*amount|bank\s*details|terms\s*&?\s*conditions)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Reads one OCR line by position of its numbers. For example "Amoxil Cap 2 60.00 45.00 40.00
    /// 80.00" gives decimals 2, 60, 45, 40, 80, and the steps below turn these into quantity 2, MRP
    /// 60, rate 45 and amount 80. Header, footer and tax-summary lines are rejected, as are lines
    /// with fewer than two numbers.
    /// </summary>
    private static PurchaseBillImportItem? TryParseOcrItemLine(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length < 6)
        {
            return null;
        }

        if (LooksLikeItemHeader(text) || LooksLikeTotalsFooter(text))
        {
            return null;
        }

        var decimals = ExtractDecimals(text);
        if (decimals.Count < 2)
        {
            return null;
        }

        // The amount is the last value of at least 1, which is 80 in the example. The quantity
        // prefers the first whole number between 0 and 100,000, which is 2, and falls back to the
        // first positive value below that limit.
        var amount = decimals.LastOrDefault(value => value >= 1m);
        var qty = decimals.FirstOrDefault(value => value > 0 && value < 100_000 && value == Math.Truncate(value));
        if (qty <= 0)
        {
            qty = decimals.FirstOrDefault(value => value > 0 && value < 100_000);
        }

        if (qty <= 0 || amount <= 0)
        {
            return null;
        }

        // Candidate prices are the positive values below the amount that differ from the quantity:
        // 60, 45 and 40 in the example. The second-to-last (45) becomes the rate and the first
        // (60) the MRP, and the swap below keeps the MRP at or above the rate.
        var rates = decimals.Where(value => value > 0 && value < amount && Math.Abs(value - qty) > 0.001m).ToList();
        var rate = rates.Count >= 2 ? rates[^2] : rates.LastOrDefault();
        var mrp = rates.Count >= 2 ? rates[0] : 0m;
        if (mrp > 0 && rate > 0 && mrp < rate)
        {
            (mrp, rate) = (rate, mrp);
        }
        // A batch is the first token of five or more letters, digits or hyphens that contains a
        // digit and is not a plain number. The example line has none, so BatchNo is null.
        var batch = Regex.Matches(text, @"\b(?=[A-Z0-9]*\d)[A-Z0-9-]{5,}\b", RegexOptions.IgnoreCase)
            .Select(match => match.Value)
            .FirstOrDefault(value => !Regex.IsMatch(value, @"^\d+(\.\d+)?$"));
        // Takes the first month-name or 1–2 digit month followed by a slash or hyphen and a year.
        // ParseExpiry then returns null for an empty string.
        var expiry = ParseExpiry(MatchValue(text, @"(?<value>\b(?:[A-Z]{3}|\d{1,2})[-/]\d{2,4}\b)") ?? string.Empty);
        // The name is what remains once every number is removed and whitespace is collapsed:
        // "Amoxil Cap" in the example. Names under three characters, or starting with a tax or
        // total word, are rejected.
        var name = Regex.Replace(text, @"\b\d[\d,]*(?:\.\d+)?\b", " ");
        name = Regex.Replace(name, @"\s+", " ").Trim(' ', '-', ':', '.');
        if (name.Length < 3)
        {
            return null;
        }

        if (Regex.IsMatch(name, @"^(cgst|sgst|igst|gst|total|round|discount|tcs|tds)\b", RegexOptions.IgnoreCase))
        {
            return null;
        }

        // The GST rate is the last value equal to a standard slab (0, 3, 5, 12, 18 or 28).
        // LastOrDefault yields 0 when none is present, as in the example.
        var gstRate = decimals.LastOrDefault(value => value is 0m or 3m or 5m or 12m or 18m or 28m);
        var itemAmount = amount;
        if (rate > 0 && qty > 0)
        {
            // Quantity times rate replaces the taxable figure when it is within 35% of the printed
            // amount. In the example 2 × 45 = 90, and |90 − 80| / 80 = 0.125, so TaxableAmount is
            // 90 while Amount stays 80.
            var computed = Math.Round(qty * rate, 2);
            if (computed > 0 && Math.Abs(computed - amount) / Math.Max(amount, 1m) < 0.35m)
            {
                itemAmount = computed;
            }
        }

        return new PurchaseBillImportItem
        {
            PrintedProductName = name.Length > 120 ? name[..120] : name,
            BatchNo = NullIfWhiteSpace(batch),
            ExpiryDate = expiry,
            Qty = qty,
            Mrp = mrp,
            Rate = rate,
            GSTRate = gstRate,
            TaxableAmount = itemAmount,
            Amount = amount
        };
    }

    /// <summary>
    /// Returns the first argument that is not zero, so a negative value counts as found; the result
    /// is 0 when all are zero. Every argument is evaluated before the call, so each label is
    /// searched even when an earlier one matched.
    /// </summary>
    private static decimal FirstNonZero(params decimal[] values)
    {
        return values.FirstOrDefault(value => value != 0m);
    }

    /// <summary>
    /// Header fields accumulate across pages through PopulateHeader's fill-if-empty rules, while
    /// items from every page are appended in page order.
    /// </summary>
    private static void ParseSkywayDocument(PdfDocumentData document, PurchaseBillExtractionResult result)
    {
        foreach (var page in document.Pages)
        {
            PopulateHeader(result, page.Page, page.Lines);
            result.Items.AddRange(ParseSkywayItems(page.Page, page.Words, page.Lines));
        }
    }

    /// <summary>
    /// Reads header fields from positioned lines. PDF y grows upward, so lines whose Bottom lies
    /// within 35 points of the page height are at the top of the page. Among those, the topmost
    /// line's left-half words give the supplier name. Bill number, dates, totals and split taxes
    /// are then matched line by line.
    /// </summary>
    private static void PopulateHeader(PurchaseBillExtractionResult result, Page page, IReadOnlyList<PdfTextLine> lines)
    {
        if (string.IsNullOrWhiteSpace(result.SupplierName))
        {
            result.SupplierName = lines
                .Where(line => line.Bottom > page.Height - 35 && line.Words.Any(word => word.BoundingBox.Left < page.Width / 2))
                .OrderByDescending(line => line.Bottom)
                .Select(line => JoinWords(line.Words.Where(word => word.BoundingBox.Left < page.Width / 2)))
                .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
        }

        var gstins = lines.SelectMany(line => GstinRegex.Matches(line.Text)).Select(match => match.Value.ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        result.SupplierGstin ??= gstins.FirstOrDefault();

        foreach (var line in lines)
        {
            // Unlike the text-based reader, this pattern requires a colon after "Invoice No".
            result.BillNumber ??= MatchValue(line.Text, @"\bInvoice\s*No\.?\s*:\s*(?<value>[A-Z0-9][A-Z0-9/_.-]*)");
            // The line must begin with "Date:", so a "Due Date:" line is never read as the bill
            // date; the due date has its own anchored test below.
            if (!result.BillDate.HasValue && Regex.IsMatch(line.Text, @"^\s*Date\s*:", RegexOptions.IgnoreCase))
            {
                result.BillDate = ParseDate(MatchValue(line.Text, @":\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));
            }

            if (!result.DueDate.HasValue && Regex.IsMatch(line.Text, @"^\s*Due\s*Date\s*:", RegexOptions.IgnoreCase))
            {
                result.DueDate = ParseDate(MatchValue(line.Text, @":\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));
            }

            // Each total is taken from the first line carrying its label, and later pages cannot
            // replace it. Net falls back to "Invoice Amount" when "Net Payable Total" is absent.
            result.TaxableAmount = result.TaxableAmount == 0 ? MatchLabelAmount(line.Text, "Net Taxable Amt") : result.TaxableAmount;
            result.NetAmount = result.NetAmount == 0 ? MatchLabelAmount(line.Text, "Net Payable Total") : result.NetAmount;
            if (result.NetAmount == 0) result.NetAmount = MatchLabelAmount(line.Text, "Invoice Amount");

            var cgst = MatchLabelAmount(line.Text, "CGST Amt");
            var sgst = MatchLabelAmount(line.Text, "SGST Amt");
            var igst = MatchLabelAmount(line.Text, "IGST Amt");
            if (cgst > 0) result.CgstAmount = cgst;
            if (sgst > 0) result.SgstAmount = sgst;
            if (igst > 0) result.IgstAmount = igst;

            var roundOff = MatchLabelAmount(line.Text, "Other Adjustment Amt");
            if (roundOff != 0)
            {
                result.RoundOff = roundOff;
            }
        }

        // GST is rebuilt on every call. When the split taxes are all zero it is derived from the
        // totals instead: for example, net 1,120.00, taxable 1,000.00 and round-off 0.40 give
        // 119.60.
        result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
        if (result.GstAmount == 0 && result.NetAmount != 0 && result.TaxableAmount != 0)
        {
            result.GstAmount = result.NetAmount - result.TaxableAmount - result.RoundOff;
        }
    }

    /// <summary>
    /// Item rows sit between the header line (containing HSN, Item and Qty) and the "Total Item"
    /// line. Cells are cut by word centre on a fixed grid measured in a 594.75-unit page width. For
    /// example, on a page 1,189.5 wide the scale is 2, so a word centred at 500 maps to 250 and
    /// falls in the 235–262 expiry band.
    /// </summary>
    private static IEnumerable<PurchaseBillImportItem> ParseSkywayItems(Page page, IReadOnlyList<Word> words, IReadOnlyList<PdfTextLine> lines)
    {
        var header = lines.FirstOrDefault(line => line.Text.Contains("HSN", StringComparison.OrdinalIgnoreCase)
            && line.Text.Contains("Item", StringComparison.OrdinalIgnoreCase)
            && line.Text.Contains("Qty", StringComparison.OrdinalIgnoreCase));
        var total = lines.FirstOrDefault(line => line.Text.Contains("Total Item", StringComparison.OrdinalIgnoreCase));
        if (header is null || total is null)
        {
            yield break;
        }

        var scale = page.Width / 594.75;
        // The 4-point margins keep the header and total lines out of the rows. Only words strictly
        // below the header and above the total remain.
        var itemWords = words.Where(word => word.BoundingBox.Bottom < header.Bottom - 4 && word.BoundingBox.Bottom > total.Bottom + 4).ToList();
        foreach (var row in GroupLines(itemWords))
        {
            string Cell(double from, double to) => JoinWords(row.Words.Where(word =>
            {
                var center = (word.BoundingBox.Left + word.BoundingBox.Right) / 2 / scale;
                return center >= from && center < to;
            }));

            var expiry = ParseExpiry(Cell(235, 262));
            var qty = ParseDecimal(Cell(262, 279));
            // A grouped row with neither a quantity nor an expiry is not emitted as an item.
            if (qty == 0 && expiry is null)
            {
                continue;
            }

            // The pack is taken from the first "digits × …" in its cell to the end, with spaces
            // removed; for example "10 x 10 TAB" becomes "10x10TAB".
            var packMatch = Regex.Match(Cell(138, 189), @"(?<pack>\d+\s*[Xx]\s*.+)$");
            // Every number in the rate cell is summed, so split rates printed as "6 6" give a GST
            // rate of 12.
            var gstRates = Regex.Matches(Cell(468, 497), @"\d+(?:\.\d+)?")
                .Select(match => ParseDecimal(match.Value))
                .ToList();

            yield return new PurchaseBillImportItem
            {
                PrintedProductName = Cell(28, 138),
                PrintedPack = packMatch.Success ? Regex.Replace(packMatch.Groups["pack"].Value, @"\s+", string.Empty) : null,
                BatchNo = NullIfWhiteSpace(Cell(189, 235)),
                ExpiryDate = expiry,
                Qty = qty,
                FreeQty = ParseDecimal(Cell(279, 295)),
                Mrp = ParseDecimal(Cell(326, 358)),
                Rate = ParseDecimal(Cell(358, 387)),
                Discount1 = ParseDecimal(Cell(387, 405)),
                GSTRate = gstRates.Sum(),
                TaxableAmount = ParseDecimal(Cell(437, 468)),
                GstAmount = ParseDecimal(Cell(497, 529)),
                Amount = ParseDecimal(Cell(529, 595))
            };
        }
    }

    /// <summary>
    /// Header values are assigned outright rather than filled if empty. The supplier name comes
    /// from the first first-page line naming the company, cut to the matched words. The bill
    /// taxable is the sum of item values, and every summary figure is the last number on the first
    /// VisualText line containing its label.
    /// </summary>
    private static void ParseMankindDocument(PdfDocumentData document, PurchaseBillExtractionResult result)
    {
        var firstPage = document.Pages[0];
        var supplierLine = firstPage.Lines.Select(line => line.Text).FirstOrDefault(text => text.Contains("MANKIND PHARMA", StringComparison.OrdinalIgnoreCase))?.Trim();
        result.SupplierName = supplierLine is null ? null : Regex.Match(supplierLine, @"MANKIND\s+PHARMA\s+LTD\.?", RegexOptions.IgnoreCase).Value;
        // GSTINs on the first page are ordered by horizontal position, so the left-most one is
        // taken as the supplier's; the first match in the whole text is the fallback.
        var supplierGstins = firstPage.Lines
            .SelectMany(line => line.Words)
            .SelectMany(word => GstinRegex.Matches(word.Text).Select(match => new { Left = word.BoundingBox.Left, Value = match.Value.ToUpperInvariant() }))
            .OrderBy(item => item.Left)
            .Select(item => item.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        result.SupplierGstin = supplierGstins.FirstOrDefault() ?? GstinRegex.Match(document.VisualText).Value.ToUpperInvariant();
        result.BillNumber = MatchValue(document.VisualText, @"\bInvoice\s*No\.?\s*:?\s*(?<value>[A-Z0-9][A-Z0-9/_.-]*)");
        result.BillDate = ParseDate(MatchValue(document.VisualText, @"\bInv\.?\s*Date\s*:?\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));
        result.DueDate = ParseDate(MatchValue(document.VisualText, @"\bDUE\s*DATE\s*:?\s*(?<value>\d{1,2}[-/.]\d{1,2}[-/.]\d{2,4})"));

        foreach (var pageData in document.Pages)
        {
            result.Items.AddRange(ParseMankindItems(pageData.Page, pageData.Words, pageData.Lines));
        }

        result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
        result.CgstAmount = MatchMankindSummaryAmount(document.VisualText, "Add CGST");
        result.SgstAmount = MatchMankindSummaryAmount(document.VisualText, "Add SGST");
        result.IgstAmount = MatchMankindSummaryAmount(document.VisualText, "Add IGST");
        result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
        result.CreditNoteAmount = MatchMankindSummaryAmount(document.VisualText, "Less Cr. Nt");
        result.DebitNoteAmount = MatchMankindSummaryAmount(document.VisualText, "Add Debit Nt");
        result.TdsAmount = MatchMankindSummaryAmount(document.VisualText, "TDS to be Deducted");
        result.NetAmount = MatchMankindSummaryAmount(document.VisualText, "Net Payable Amt");
        var roundOff = MatchMankindSummaryAmount(document.VisualText, "Add Rounding Off");
        result.RoundOff = roundOff;

        // A printed net is kept and checked against the components with a 0.05 tolerance. For
        // example, taxable 1,000.00, GST 120.00, credit note 50.00 and round-off 0.30 compute to
        // 1,070.30; a printed 1,070.00 differs by -0.30, which is reported.
        if (result.NetAmount != 0)
        {
            var computed = result.TaxableAmount + result.GstAmount - result.CreditNoteAmount + result.DebitNoteAmount - result.TdsAmount + result.RoundOff;
            if (Math.Abs(computed - result.NetAmount) > 0.05m)
            {
                result.Message = $"Printed levy values differ from net payable by {result.NetAmount - computed:0.00}.";
            }
        }
        else
        {
            // Without a printed net, the same component formula becomes the net.
            result.NetAmount = result.TaxableAmount + result.GstAmount - result.CreditNoteAmount + result.DebitNoteAmount - result.TdsAmount + result.RoundOff;
        }
    }

    /// <summary>
    /// A new item starts on a row whose serial cell is an integer and whose material cell holds 6
    /// to 10 digits. The item runs until the next such row or the end of the table, so wrapped text
    /// in any column is gathered by Block across all rows of the item. The grid is measured in an
    /// 864-unit page width.
    /// </summary>
    private static IEnumerable<PurchaseBillImportItem> ParseMankindItems(Page page, IReadOnlyList<Word> words, IReadOnlyList<PdfTextLine> lines)
    {
        var header = lines.FirstOrDefault(line => line.Text.Contains("Sr.No.", StringComparison.OrdinalIgnoreCase) && line.Text.Contains("Material", StringComparison.OrdinalIgnoreCase));
        // The total line must start with "Total " and also have a word in the right 45% of the
        // page.
        var total = lines.FirstOrDefault(line => line.Text.StartsWith("Total ", StringComparison.OrdinalIgnoreCase) && line.Words.Any(word => word.BoundingBox.Left > page.Width * 0.55));
        if (header is null || total is null)
        {
            yield break;
        }

        // Words must lie at least 4 points below the header and 2 points above the total line.
        var rowWords = words.Where(word => word.BoundingBox.Bottom < header.Bottom - 4 && word.BoundingBox.Bottom > total.Bottom + 2).ToList();
        var rows = GroupLines(rowWords);
        var scale = page.Width / 864d;
        // Index is the row's position in rows and later drives Skip/Take. The Cell local function
        // reads scale, which is assigned on the line above before this list is materialised.
        var itemStarts = rows.Select((line, index) => new
        {
            Index = index,
            Serial = Cell(line, 0, 38),
            Material = Cell(line, 38, 78)
        }).Where(item => int.TryParse(item.Serial, out _) && Regex.IsMatch(item.Material, @"^\d{6,10}$")).ToList();

        string Cell(PdfTextLine line, double from, double to) => JoinWords(line.Words.Where(word =>
        {
            var center = (word.BoundingBox.Left + word.BoundingBox.Right) / 2 / scale;
            return center >= from && center < to;
        }));

        string Block(double from, double to, List<PdfTextLine> block) => JoinBlockWords(block, page, scale, from, to);

        for (var itemIndex = 0; itemIndex < itemStarts.Count; itemIndex++)
        {
            var start = itemStarts[itemIndex];
            // The last item runs to the final grouped row above the total line.
            var end = itemIndex + 1 < itemStarts.Count ? itemStarts[itemIndex + 1].Index : rows.Count;
            var block = rows.Skip(start.Index).Take(end - start.Index).ToList();
            // The batch is the last token of five or more letters, digits or hyphens in its band
            // that contains a digit, so a wrapped label above it is passed over.
            var batch = Regex.Matches(Block(220, 310, block), @"\b[A-Z0-9-]{5,}\b", RegexOptions.IgnoreCase)
                .Select(match => match.Value)
                .LastOrDefault(value => value.Any(char.IsDigit));
            // Only month-name expiries are searched in this band, and the last one that parses is
            // kept.
            var expiry = Regex.Matches(Block(310, 400, block), @"\b[A-Z]{3}[-/]\d{2,4}\b", RegexOptions.IgnoreCase)
                .Select(match => ParseExpiry(match.Value))
                .LastOrDefault(value => value.HasValue);

            // FirstAmount uses the first number only when a cell holds two or more, and LastRate
            // keeps the last value in (0, 100]. For example, a CGST cell reading 12.34 on the
            // first row and 6.00 below gives [12.34, 6.00], which yields amount 12.34 and rate 6.
            var schemeDiscounts = ExtractDecimals(Block(577, 625, block));
            var cgstRates = ExtractDecimals(Block(625, 668, block));
            var sgstRates = ExtractDecimals(Block(668, 712, block));
            var igstRates = ExtractDecimals(Block(712, 755, block));

            var item = new PurchaseBillImportItem
            {
                SupplierProductCode = start.Material,
                PrintedProductName = Block(78, 166, block),
                PrintedPack = NullIfWhiteSpace(Block(166, 203, block)),
                BatchNo = NullIfWhiteSpace(batch),
                ExpiryDate = expiry,
                Qty = ParseDecimal(Block(500, 530, block)),
                Mrp = ParseDecimal(Block(400, 433, block)),
                SaleRate1 = ParseDecimal(Block(433, 465, block)),
                Rate = ParseDecimal(Block(465, 500, block)),
                Discount3 = FirstAmount(schemeDiscounts),
                GSTRate = LastRate(cgstRates) + LastRate(sgstRates) + LastRate(igstRates),
                TaxableAmount = ParseDecimal(Block(800, 864, block)),
                GstAmount = FirstAmount(cgstRates) + FirstAmount(sgstRates) + FirstAmount(igstRates)
            };
            // Mutates the item in place and may move part of Qty into FreeQty; the return value is
            // not used here.
            ConvertSchemeDiscountToFree(item);
            yield return item;
        }
    }

    /// <summary>Turns a scheme discount that equals a whole number of units at the rate into free quantity.</summary>
    internal static bool ConvertSchemeDiscountToFree(PurchaseBillImportItem item)
    {
        if (item.Qty <= 0 || item.Rate <= 0 || item.Discount3 <= 0 || item.TaxableAmount <= 0)
        {
            return false;
        }

        var freeQty = Math.Round(item.Discount3 / item.Rate, 3);
        var billedQty = Math.Round(item.Qty - freeQty, 3);
        if (freeQty <= 0
            || billedQty <= 0
            || Math.Abs(freeQty * item.Rate - item.Discount3) > 0.05m
            || Math.Abs(billedQty * item.Rate - item.TaxableAmount) > 0.05m)
        {
            return false;
        }

        item.Qty = billedQty;
        item.FreeQty += freeQty;
        item.Discount3 = 0;
        item.ValidationMessage = $"Scheme discount converted to {freeQty:0.###} free qty.";
        return true;
    }

    /// <summary>
    /// Collects the words of every row in the item block whose centre falls in the band, top to
    /// bottom and then left to right. The current order is kept instead of JoinWords' left-only
    /// sort, so stacked lines read in reading order.
    /// </summary>
    private static string JoinBlockWords(IEnumerable<PdfTextLine> block, Page page, double scale, double from, double to)
    {
        return JoinWordsInCurrentOrder(block.SelectMany(line => line.Words)
            .Where(word =>
            {
                var center = (word.BoundingBox.Left + word.BoundingBox.Right) / 2 / scale;
                return center >= from && center < to;
            })
            .OrderByDescending(word => word.BoundingBox.Bottom)
            .ThenBy(word => word.BoundingBox.Left));
    }

    /// <summary>
    /// Unlike MatchLabelAmount, this takes the last number anywhere on the first line containing
    /// the label, before or after it. For example "Add CGST 6% 60.00" gives [6, 60.00] and returns
    /// 60.00. It returns 0 when no line or no number is found.
    /// </summary>
    private static decimal MatchMankindSummaryAmount(string text, string label)
    {
        var line = text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(value => value.Contains(label, StringComparison.OrdinalIgnoreCase));
        if (line is null)
        {
            return 0;
        }

        var numbers = ExtractDecimals(line);
        return numbers.LastOrDefault();
    }

    private static decimal FirstAmount(IReadOnlyList<decimal> values) => values.Count >= 2 ? values[0] : 0;
    private static decimal LastRate(IReadOnlyList<decimal> values) => values.LastOrDefault(value => value > 0 && value <= 100);
    /// <summary>
    /// Finds signed runs of digits with thousands commas and optional decimals, and ParseDecimal
    /// strips the commas: "1,234.50 -12" gives 1234.50 and -12. Null input yields an empty list.
    /// </summary>
    private static List<decimal> ExtractDecimals(string value) => Regex.Matches(value ?? string.Empty, @"[-+]?\d[\d,]*(?:\.\d+)?")
        .Select(match => ParseDecimal(match.Value))
        .ToList();

    /// <summary>
    /// The same bytes are decoded three ways: as whole text for header labels, once per candidate
    /// delimiter in DetectDelimiter, and once more as rows. A headerless H/T/F record file takes
    /// priority over the generic column-header mapping.
    /// </summary>
    private static PurchaseBillExtractionResult ExtractCsv(byte[] source)
    {
        try
        {
            var text = DecodeText(source);
            var delimiter = DetectDelimiter(source);
            var parsedRows = ReadDelimitedRows(source, delimiter);
            if (LooksLikeAiocdCsv(parsedRows))
            {
                return ExtractAiocdCsv(parsedRows, delimiter, text);
            }

            var candidate = PurchaseBillTableReader.Read(parsedRows, text, "CSV header mapping (" + DisplayDelimiter(delimiter) + ")");
            PopulateHeaderFromText(candidate, text);
            return FinalizeResult(candidate);
        }
        catch (Exception ex)
        {
            return PurchaseBillExtractionResult.NotExtracted("CSV extraction failed", "The CSV could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// The first non-empty record type must be "H", there must be more than one record, and at
    /// least one must be "T". That guarantees that ExtractAiocdCsv's First call finds an H row.
    /// </summary>
    private static bool LooksLikeAiocdCsv(IReadOnlyList<string[]> rows)
    {
        var recordTypes = rows.Where(row => row.Length > 0).Select(row => row[0].Trim()).Where(value => value.Length > 0).ToList();
        return recordTypes.Count > 1
               && recordTypes[0].Equals("H", StringComparison.OrdinalIgnoreCase)
               && recordTypes.Any(value => value.Equals("T", StringComparison.OrdinalIgnoreCase));
    }

    // AIOCD headerless CSV: an H header record, T transaction records and an optional F footer record.
    private static PurchaseBillExtractionResult ExtractAiocdCsv(IReadOnlyList<string[]> rows, string delimiter, string rawText)
    {
        // Field positions are fixed by position, with no header row: the H record gives bill
        // number, bill date and transport, and the first F record, if any, gives the net. Missing
        // trailing fields read as empty through FieldAt.
        var header = rows.First(row => FieldAt(row, 0).Equals("H", StringComparison.OrdinalIgnoreCase));
        var last = rows.FirstOrDefault(row => FieldAt(row, 0).Equals("F", StringComparison.OrdinalIgnoreCase));
        var items = rows.Where(row => FieldAt(row, 0).Equals("T", StringComparison.OrdinalIgnoreCase)).ToList();
        var result = new PurchaseBillExtractionResult
        {
            Provider = "AIOCD CSV",
            RawText = rawText,
            BillNumber = NullIfWhiteSpace(FieldAt(header, 2)),
            BillDate = ParseAiocdDate(FieldAt(header, 3)),
            Transport = NullIfWhiteSpace(FieldAt(header, 10))
        };

        foreach (var row in items)
        {
            var name = FieldAt(row, 5);
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            var qty = ParseCsvDecimal(FieldAt(row, 15));
            var rate = ParseCsvDecimal(FieldAt(row, 11));
            var taxable = ParseCsvDecimal(FieldAt(row, 21));
            // The even-numbered fields 22–28 are summed as the GST rate and the odd-numbered
            // fields 23–29 as the GST amount, so split taxes on one row add up to a combined rate
            // and amount.
            var gst = new[] { 22, 24, 26, 28 }.Sum(index => ParseCsvDecimal(FieldAt(row, index)));
            var tax = new[] { 23, 25, 27, 29 }.Sum(index => ParseCsvDecimal(FieldAt(row, index)));
            // The discount is not read from the file; it is derived from quantity, rate and
            // taxable value.
            var discount = InferAiocdDiscountPercent(qty, rate, taxable);
            result.Items.Add(new PurchaseBillImportItem
            {
                SupplierProductCode = NullIfWhiteSpace(FieldAt(row, 4)) ?? NullIfWhiteSpace(FieldAt(row, 3)),
                PrintedProductName = name,
                PrintedPack = NullIfWhiteSpace(FieldAt(row, 6)),
                BatchNo = NullIfWhiteSpace(FieldAt(row, 8)),
                ExpiryDate = ParseAiocdDate(FieldAt(row, 9)),
                Qty = qty,
                FreeQty = ParseCsvDecimal(FieldAt(row, 16)),
                SaleRate1 = ParseCsvDecimal(FieldAt(row, 10)),
                Rate = rate,
                Discount1 = discount,
                Mrp = ParseCsvDecimal(FieldAt(row, 12)),
                GSTRate = gst,
                TaxableAmount = taxable,
                GstAmount = tax,
                Amount = taxable + tax
            });
        }

        result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
        result.GstAmount = result.Items.Sum(item => item.GstAmount);
        // The footer's second field gives the net. When there is no footer, or it parses to zero,
        // the item amounts (taxable plus tax) are summed.
        result.NetAmount = last is null ? result.Items.Sum(item => item.Amount) : ParseCsvDecimal(FieldAt(last, 1));
        if (result.NetAmount == 0)
        {
            result.NetAmount = result.Items.Sum(item => item.Amount);
        }

        result.Success = result.Items.Count > 0;
        result.Message = result.Success
            ? $"AIOCD H/T/F records recognised using '{DisplayDelimiter(delimiter)}'. Extracted {result.Items.Count} item(s)."
            : "AIOCD H/T/F records were recognised, but no non-empty transaction rows were found.";
        return FinalizeResult(result);
    }

    // The discount percent implied by quantity × rate against the taxable value.
    private static decimal InferAiocdDiscountPercent(decimal qty, decimal rate, decimal taxable)
    {
        var printed = qty * rate;
        if (printed <= 0 || taxable <= 0 || taxable >= printed)
        {
            return 0m;
        }

        return Math.Round((printed - taxable) * 100m / printed, 2);
    }

    /// <summary>
    /// Compact day-month-year digits are tried first, with an eight-digit form read as a four-digit
    /// year and a six-digit form as a two-digit year. Anything else goes through the general
    /// ParseDate formats, and blank input gives null.
    /// </summary>
    private static DateTime? ParseAiocdDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return DateTime.TryParseExact(value.Trim(), ["ddMMyyyy", "ddMMyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : ParseDate(value);
    }

    /// <summary>
    /// Reads from the bytes with UTF-8 and BOM detection, honouring quoted fields and trimming each
    /// field. A null result from ReadFields is not added.
    /// </summary>
    private static List<string[]> ReadDelimitedRows(byte[] source, string delimiter)
    {
        using var stream = new MemoryStream(source, false);
        using var reader = new TextFieldParser(stream, Encoding.UTF8, true)
        {
            TextFieldType = FieldType.Delimited,
            HasFieldsEnclosedInQuotes = true,
            TrimWhiteSpace = true
        };
        reader.SetDelimiters(delimiter);
        var rows = new List<string[]>();
        while (!reader.EndOfData)
        {
            var row = reader.ReadFields();
            if (row is not null)
            {
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// Each candidate is tried by parsing the whole file, and the one giving the most fields in the
    /// first row wins. For example, a first line "a;b;c" gives 1 field for comma and 3 for
    /// semicolon, so semicolon is chosen. Ties keep the earlier candidate because the ordering is
    /// stable, so comma wins ties.
    /// </summary>
    private static string DetectDelimiter(byte[] source)
    {
        var candidates = new[] { ",", ";", "\t", "|" };
        return candidates
            .Select(delimiter => new { Delimiter = delimiter, Count = ReadDelimitedRows(source, delimiter).FirstOrDefault()?.Length ?? 0 })
            .OrderByDescending(item => item.Count)
            .First()
            .Delimiter;
    }

    private static string DecodeText(byte[] source)
    {
        // BOM detection is on, so a UTF-16 file with a byte order mark decodes correctly despite
        // the UTF-8 default.
        using var reader = new StreamReader(new MemoryStream(source, false), Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A value wrapped in parentheses becomes negative, and every character other than digits,
    /// commas, dots and signs is stripped first. For example "(1,250.00)" becomes -1250 and "INR
    /// 1,250" becomes 1250.
    /// </summary>
    private static decimal ParseCsvDecimal(string value)
    {
        var text = (value ?? string.Empty).Trim();
        var accounting = text.StartsWith('(') && text.EndsWith(')');
        text = Regex.Replace(text, @"[^\d,.\-+]", string.Empty);
        var parsed = ParseDecimal(text);
        return accounting ? -Math.Abs(parsed) : parsed;
    }

    /// <summary>
    /// Only used in provider and message text; an unknown delimiter is shown as itself.
    /// </summary>
    private static string DisplayDelimiter(string delimiter) => delimiter switch
    {
        "\t" => "tab",
        "," => "comma",
        ";" => "semicolon",
        "|" => "pipe",
        _ => delimiter
    };

    /// <summary>
    /// Serialises the whole result, items included, into RawJson. Changes made after this call are
    /// not reflected in the JSON, so it has to be the last step.
    /// </summary>
    private static PurchaseBillExtractionResult FinalizeResult(PurchaseBillExtractionResult result)
    {
        result.RawJson = System.Text.Json.JsonSerializer.Serialize(result, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        return result;
    }

    private static bool ContainsSkywaySignature(IEnumerable<PdfTextLine> lines)
    {
        return lines.Any(line => line.Text.Contains("Skyway Computers", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Words are taken top to bottom, then left to right, and each joins the first group whose
    /// first word's Bottom is within 2.2 points. Anchoring on the first word stops drift from
    /// chaining rows together. For example, bottoms 702.5, 701.5 and 700.0 give two lines: 701.5
    /// joins 702.5, but 700.0 is 2.5 from the anchor and starts a new line. Each line's Bottom is
    /// the average of its words', and the lines come back topmost first.
    /// </summary>
    private static List<PdfTextLine> GroupLines(IEnumerable<Word> words)
    {
        var groups = new List<List<Word>>();
        foreach (var word in words.OrderByDescending(word => word.BoundingBox.Bottom).ThenBy(word => word.BoundingBox.Left))
        {
            var bottom = word.BoundingBox.Bottom;
            var group = groups.FirstOrDefault(candidate => Math.Abs(candidate[0].BoundingBox.Bottom - bottom) <= 2.2);
            if (group is null)
            {
                group = [];
                groups.Add(group);
            }

            group.Add(word);
        }

        return groups
            .Select(group =>
            {
                var orderedWords = group.OrderBy(word => word.BoundingBox.Left).ToList();
                return new PdfTextLine(orderedWords, orderedWords.Average(word => word.BoundingBox.Bottom), JoinWords(orderedWords));
            })
            .OrderByDescending(line => line.Bottom)
            .ToList();
    }

    private static string JoinWords(IEnumerable<Word> words)
    {
        // Words are sorted by left edge before joining, so the input order does not matter here.
        return JoinWordsInCurrentOrder(words.OrderBy(word => word.BoundingBox.Left));
    }

    /// <summary>
    /// Keeps the given order, skips words that are empty after trimming, separates words with one
    /// space, and collapses any whitespace inside a word to a single space.
    /// </summary>
    private static string JoinWordsInCurrentOrder(IEnumerable<Word> words)
    {
        var builder = new StringBuilder();
        foreach (var word in words)
        {
            var text = word.Text.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (builder.Length > 0)
            {
                builder.Append(' ');
            }

            builder.Append(text);
        }

        return Regex.Replace(builder.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>
    /// The pattern must define a group named "value". The match always ignores case, and null is
    /// returned when there is no match.
    /// </summary>
    private static string? MatchValue(string text, string pattern)
    {
        var match = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["value"].Value.Trim() : null;
    }

    /// <summary>
    /// Returns the last number after the first occurrence of the label up to the end of that line.
    /// </summary>
    private static decimal MatchLabelAmount(string text, string label)
    {
        var index = text.IndexOf(label, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return 0;
        }

        var tail = text[(index + label.Length)..];
        var lineEnd = tail.IndexOfAny(['\r', '\n']);
        if (lineEnd >= 0)
        {
            tail = tail[..lineEnd];
        }
        var numbers = Regex.Matches(tail, @"[-+]?\d[\d,]*(?:\.\d+)?")
            .Select(match => ParseDecimal(match.Value))
            .ToList();
        return numbers.LastOrDefault();
    }

    /// <summary>
    /// The exact day-first formats are tried before the invariant-culture general parse. Blank or
    /// unparseable input gives null, so callers can chain it with ??=.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var formats = new[] { "dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy", "yyyy-MM-dd", "dd-MMM-yyyy", "d-MMM-yyyy", "dd-MM-yy", "d-M-yy", "dd/MM/yy", "d/M/yy", "dd.MM.yy", "d.M.yy" };
        return DateTime.TryParseExact(value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)
                ? parsed
                : null;
    }

    /// <summary>
    /// A three-letter month and a two- or four-digit year give the first day of that month.
    /// Otherwise a 1–2 digit month with a slash or hyphen and a year is used, with two-digit years
    /// placed after 2000 and months outside 1–12 rejected. The lookarounds stop the numeric form
    /// from matching inside a full day/month/year string, so such a string yields null.
    /// </summary>
    private static DateTime? ParseExpiry(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var monthName = Regex.Match(value, @"(?<month>[A-Z]{3})[-/](?<year>\d{2,4})", RegexOptions.IgnoreCase);
        if (monthName.Success && DateTime.TryParseExact("01-" + monthName.Groups["month"].Value + "-" + monthName.Groups["year"].Value, ["dd-MMM-yy", "dd-MMM-yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry))
        {
            return new DateTime(expiry.Year, expiry.Month, 1);
        }

        var numeric = Regex.Match(value, @"(?<![\d/-])(?<month>\d{1,2})[-/](?<year>\d{2,4})(?![\d/-])");
        if (!numeric.Success || !int.TryParse(numeric.Groups["month"].Value, out var month) || !int.TryParse(numeric.Groups["year"].Value, out var year) || month is < 1 or > 12)
        {
            return null;
        }

        if (year < 100)
        {
            year += 2000;
        }

        return new DateTime(year, month, 1);
    }

    private static decimal ParseDecimal(string? value)
    {
        // Commas are removed before parsing, and failure gives 0, so a printed zero and an
        // unreadable cell look the same to callers.
        return decimal.TryParse(value?.Replace(",", string.Empty), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
    }

    private static string? NullIfWhiteSpace(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // ---- Registered / learned layouts ------------------------------------------------------

    /// <summary>Finds the learned layout whose header row appears verbatim on the bill.</summary>
    private static PurchaseBillFormatDefinition? MatchSavedFormat(PdfDocumentData document, IReadOnlyList<PurchaseBillFormatDefinition>? savedFormats)
    {
        if (savedFormats is null || savedFormats.Count == 0)
        {
            return null;
        }

        var signatures = document.Pages.SelectMany(page => page.Lines).Select(HeaderSignature).Where(signature => signature.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return savedFormats.FirstOrDefault(format => !format.IsBuiltIn && !string.IsNullOrWhiteSpace(format.Signature) && signatures.Contains(format.Signature));
    }

    /// <summary>Finds the item table header on an unrecognised layout: a line carrying at
    /// least four known column headings, including Product/Item and a Qty, rate or amount.</summary>
    private static PurchaseBillFormatDefinition? DetectUserFormat(PdfDocumentData document)
    {
        // The score is the number of recognised column headings. Ties compare only the vertical
        // position, so across pages a line nearer the top of a later page can replace an earlier
        // one.
        HeaderCandidate? best = null;
        foreach (var page in document.Pages)
        {
            foreach (var line in page.Lines)
            {
                var candidate = ScoreHeader(page, line);
                if (candidate is null)
                {
                    continue;
                }

                // Prefer the highest score; on a tie, the line higher up on the page.
                if (best is null
                    || candidate.Score > best.Score
                    || (candidate.Score == best.Score && candidate.Line.Bottom > best.Line.Bottom))
                {
                    best = candidate;
                }
            }
        }

        if (best is null)
        {
            return null;
        }

        // Only the signature and columns are set here; Extract sets the name and sample supplier
        // afterwards.
        return new PurchaseBillFormatDefinition
        {
            Signature = best.Signature,
            Description = "Detected from the selected bill.",
            Columns = best.Columns
        };
    }

    /// <summary>
    /// Header fields are filled first, then each page's rows are read against a column grid. Page
    /// totals are filled from item sums only where the header left zero.
    /// </summary>
    private static void ApplyUserFormat(PdfDocumentData document, PurchaseBillFormatDefinition format, PurchaseBillExtractionResult result)
    {
        FillAdaptiveHeader(result, document);
        IReadOnlyList<PurchaseBillFormatColumn>? columns = null;
        foreach (var page in document.Pages)
        {
            // The saved signature line is that layout's own column grid. Where it
            // is absent (a continuation page) the columns of the previous grid are reused.
            var headerLine = page.Lines.FirstOrDefault(line => string.Equals(HeaderSignature(line), format.Signature, StringComparison.OrdinalIgnoreCase));
            IReadOnlyList<PurchaseBillFormatColumn> pageColumns;
            if (headerLine is not null)
            {
                // The saved field mapping is laid over the positions measured on this page, so a
                // shifted or rescaled grid still cuts its cells correctly.
                pageColumns = ZipFields(MeasureColumns(page, headerLine), format.Columns);
                columns = pageColumns;
            }
            else if (columns is not null)
            {
                pageColumns = columns;
            }
            else
            {
                // No grid yet: use this page's best header line with the saved columns,
                // and skip pages that have none.
                headerLine = page.Lines.Select(line => ScoreHeader(page, line)).Where(candidate => candidate is not null).OrderByDescending(candidate => candidate!.Score).Select(candidate => candidate!.Line).FirstOrDefault();
                if (headerLine is null)
                {
                    continue;
                }

                pageColumns = format.Columns;
            }

            // With a header line, the table ends at the nearest footer at least 8 points below it.
            // On a reused-grid page there is no header, so the topmost footer on the page ends the
            // table and the rows start at the page top.
            var footer = headerLine is not null
                ? page.Lines.Where(line => line.Bottom < headerLine.Bottom - 8 && IsTableFooter(line.Text)).OrderByDescending(line => line.Bottom).FirstOrDefault()
                : page.Lines.FirstOrDefault(line => IsTableFooter(line.Text));
            var top = headerLine?.Bottom ?? page.Page.Height;
            // Words must be more than 3 points below the top and more than 2 points above the
            // footer.
            var itemWords = page.Words.Where(word => word.BoundingBox.Bottom < top - 3 && (footer is null || word.BoundingBox.Bottom > footer.Bottom + 2)).ToList();
            foreach (var row in GroupLines(itemWords))
            {
                // A repeated header row or a footer-like row inside the band is not read as an
                // item.
                if (IsTableFooter(row.Text) || string.Equals(HeaderSignature(row), format.Signature, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var item = ReadMappedItem(row, pageColumns, page.Page.Width);
                if (item is not null)
                {
                    result.Items.Add(item);
                }
            }
        }

        // Compute only what was extracted; never invent figures.
        if (result.TaxableAmount == 0) result.TaxableAmount = result.Items.Sum(item => item.TaxableAmount);
        if (result.GstAmount == 0) result.GstAmount = result.Items.Sum(item => item.GstAmount);
        // When the items carry no GST, the split taxes read by FillAdaptiveHeader are used; net is
        // then taxable plus GST plus round-off.
        if (result.GstAmount == 0) result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
        if (result.NetAmount == 0) result.NetAmount = result.TaxableAmount + result.GstAmount + result.RoundOff;
    }

    /// <summary>Header plus supplier GSTIN, bill number and dates for layouts without a
    /// first-page special case. Values are only taken from a row whose own label is present.</summary>
    private static void FillAdaptiveHeader(PurchaseBillExtractionResult result, PdfDocumentData document)
    {
        // Only the top 28% of the first page and its left 48% of words are searched. The topmost
        // line of at least four characters that is not a GSTIN and has no label word becomes the
        // supplier name.
        var first = document.Pages.FirstOrDefault();
        if (first is not null && string.IsNullOrWhiteSpace(result.SupplierName))
        {
            // The company name is the topmost left-aligned block.
            result.SupplierName = first.Lines
                .Where(line => line.Bottom > first.Page.Height * 0.72)
                .OrderByDescending(line => line.Bottom)
                .Select(line => JoinWords(line.Words.Where(word => word.BoundingBox.Left < first.Page.Width * 0.48)))
                .FirstOrDefault(text => text.Length >= 4 && !GstinRegex.IsMatch(text) && !Regex.IsMatch(text, @"invoice|gstin|phone|e-?mail|d\.?l\.?\s*no|state\s*:", RegexOptions.IgnoreCase));
        }

        // The supplier's own GSTIN is the left-most GSTIN on the page; the right-hand one
        // may be the buyer's.
        var gstins = document.Pages.SelectMany(page => page.Words).SelectMany(word => GstinRegex.Matches(word.Text).Select(match => new { Left = word.BoundingBox.Left, Value = match.Value.ToUpperInvariant() })).OrderBy(item => item.Left).Select(item => item.Value).FirstOrDefault();
        // Despite its name, gstins holds a single value: the left-most GSTIN across all pages, or
        // null when none is found.
        result.SupplierGstin ??= gstins;
        result.BillNumber ??= MatchValue(document.VisualText, @"\b(?:Invoice|Inv|Bill)\s*No\.?\s*:?\s*(?<value>[A-Z0-9][A-Z0-9/_.-]*)");
        foreach (var line in document.Pages.SelectMany(page => page.Lines))
        {
            // The date taken is the first single word on the line that parses as a date, so a date
            // split into several words is not found. A line mentioning "due" goes only to DueDate,
            // even when it also says "date".
            var mentionsDueDate = Regex.IsMatch(line.Text, @"\bdue\b", RegexOptions.IgnoreCase);
            var mentionsBillDate = Regex.IsMatch(line.Text, @"\bdate\b|\bdt\.?\b", RegexOptions.IgnoreCase);
            var lineDate = line.Words.Select(word => ParseDate(word.Text)).FirstOrDefault(date => date.HasValue);
            if (lineDate is not null && mentionsDueDate)
            {
                result.DueDate ??= lineDate;
            }
            else if (lineDate is not null && mentionsBillDate && !mentionsDueDate)
            {
                // Only a line labelled "Date"/"Dt." gives the bill date.
                result.BillDate ??= lineDate;
            }

            // Each total is set from the first line whose labels yield a non-zero value, with
            // labels in the order listed. Split taxes and round-off are replaced by any later line
            // that has them.
            result.TaxableAmount = result.TaxableAmount == 0 ? FirstNonZero(MatchLabelAmount(line.Text, "AMOUNT BEFORE TAX"), MatchLabelAmount(line.Text, "BEFORE TAX"), MatchLabelAmount(line.Text, "Net Taxable Amt"), MatchLabelAmount(line.Text, "Taxable Amount")) : result.TaxableAmount;
            // GRAND TOTAL takes precedence over Net Payable.
            result.NetAmount = result.NetAmount == 0 ? FirstNonZero(MatchLabelAmount(line.Text, "GRAND TOTAL"), MatchLabelAmount(line.Text, "Net Payable Total"), MatchLabelAmount(line.Text, "Net Payable Amt"), MatchLabelAmount(line.Text, "Invoice Amount")) : result.NetAmount;
            var cgst = FirstNonZero(MatchLabelAmount(line.Text, "CGST PAYBLE"), MatchLabelAmount(line.Text, "CGST PAYABLE"), MatchLabelAmount(line.Text, "CGST Amt"));
            var sgst = FirstNonZero(MatchLabelAmount(line.Text, "SGST PAYBLE"), MatchLabelAmount(line.Text, "SGST PAYABLE"), MatchLabelAmount(line.Text, "SGST Amt"));
            var igst = FirstNonZero(MatchLabelAmount(line.Text, "IGST PAYABLE"), MatchLabelAmount(line.Text, "IGST Amt"));
            if (cgst > 0) result.CgstAmount = cgst;
            if (sgst > 0) result.SgstAmount = sgst;
            if (igst > 0) result.IgstAmount = igst;
            var roundOff = FirstNonZero(MatchLabelAmount(line.Text, "ROUND OFF"), MatchLabelAmount(line.Text, "Rounding Off"));
            if (roundOff != 0) result.RoundOff = roundOff;
        }

        // GstAmount is rebuilt from the split taxes and overwrites any earlier value.
        // ApplyUserFormat then replaces it with the item total only when this sum is zero.
        result.GstAmount = result.CgstAmount + result.SgstAmount + result.IgstAmount;
    }

    /// <summary>Suggests a name for a layout that was not recognised, using any signature words we can see.</summary>
    private static string SuggestFormatName(PdfDocumentData document, PurchaseBillExtractionResult result)
    {
        // When both marker strings appear in the visual text, a fixed name is returned without
        // looking at the supplier.
        if (document.VisualText.Contains("MARG", StringComparison.OrdinalIgnoreCase)
            && document.VisualText.Contains("GST INVOICE", StringComparison.OrdinalIgnoreCase))
            return "Marg GST Invoice";
        // The supplier name is collapsed to single spaces and cut to 80 characters; without one, a
        // generic name is returned.
        if (!string.IsNullOrWhiteSpace(result.SupplierName))
        {
            var trimmed = Regex.Replace(result.SupplierName, @"\s+", " ").Trim();
            return trimmed.Length > 80 ? trimmed[..80] : trimmed;
        }

        return "New bill format";
    }

    private static string FormatProvider(string name)
    {
        var text = "Format: " + name.Trim();
        // The 50-character cut includes the eight-character "Format: " prefix, leaving at most 42
        // characters of the name.
        return text.Length > 50 ? text[..50] : text;
    }

    /// <summary>
    /// Each token maps through HeaderAliases, and unknown words map to "Ignore". Only tokens
    /// mapping to a real field count toward the score. The line qualifies with at least four such
    /// tokens, one of them the product name and one a quantity, rate or amount. Column bounds are
    /// stored as fractions of page width so they survive rescaling.
    /// </summary>
    private static HeaderCandidate? ScoreHeader(PdfPageData page, PdfTextLine line)
    {
        var tokens = HeaderTokens(line);
        if (tokens.Count < 4)
        {
            return null;
        }

        var mapped = new HashSet<string>(StringComparer.Ordinal);
        var recognised = 0;
        var columns = new List<PurchaseBillFormatColumn>();
        var pageWidth = Math.Max(page.Page.Width, 1d);
        for (var index = 0; index < tokens.Count; index++)
        {
            var token = tokens[index];
            var field = HeaderAliases.TryGetValue(token.Token, out var known) ? known : "Ignore";
            if (field != "Ignore")
            {
                recognised++;
                if (!mapped.Add(field))
                {
                    // A second "Qty"/"Rate" column in one table is an extra column, not a second meaning.
                    field = "Ignore";
                }
            }

            // Column boundaries at the midpoints between header centres; the end boundaries are
            // open so a long name or a longer row still reads inside its own column.
            var leftBoundary = index == 0 ? 0d : (tokens[index - 1].Center + token.Center) / 2;
            var rightBoundary = index == tokens.Count - 1 ? pageWidth : (token.Center + tokens[index + 1].Center) / 2;
            columns.Add(new PurchaseBillFormatColumn
            {
                Header = token.Word.Text.Trim().TrimEnd('.'),
                Field = field,
                Left = Math.Clamp(leftBoundary / pageWidth, 0d, 1d),
                Right = Math.Clamp(rightBoundary / pageWidth, 0d, 1d)
            });
        }

        var hasName = mapped.Contains("PrintedProductName");
        var hasFigures = mapped.Contains("Qty") || mapped.Contains("Rate") || mapped.Contains("Amount");
        if (recognised < 4 || !hasName || !hasFigures)
        {
            return null;
        }

        return new HeaderCandidate(line, recognised, HeaderSignature(line), columns);
    }

    /// <summary>Column boundaries measured from a header line on the page.</summary>
    private static List<PurchaseBillFormatColumn> MeasureColumns(PdfPageData page, PdfTextLine line)
    {
        // Returns an empty list when the line does not qualify as a header, and ZipFields then
        // falls back to the saved columns.
        var candidate = ScoreHeader(page, line);
        return candidate?.Columns ?? [];
    }

    /// <summary>Pairs the saved fields in order with the widths measured on the page when both
    /// have the same column count; otherwise the measured columns are used as they are.</summary>
    private static IReadOnlyList<PurchaseBillFormatColumn> ZipFields(IReadOnlyList<PurchaseBillFormatColumn> measured, IReadOnlyList<PurchaseBillFormatColumn> saved)
    {
        // Output positions come from measured, and field meanings come from saved unless the saved
        // field is blank.
        if (measured.Count == 0)
        {
            return saved;
        }

        if (measured.Count != saved.Count)
        {
            return measured;
        }

        var zipped = new List<PurchaseBillFormatColumn>(measured.Count);
        for (var index = 0; index < measured.Count; index++)
        {
            zipped.Add(new PurchaseBillFormatColumn
            {
                Header = measured[index].Header,
                Field = string.IsNullOrWhiteSpace(saved[index].Field) ? measured[index].Field : saved[index].Field,
                Left = measured[index].Left,
                Right = measured[index].Right
            });
        }

        return zipped;
    }

    /// <summary>
    /// Columns are scaled back from fractions using the page width, and each word belongs to the
    /// column holding its centre. A field maps to the first column carrying it, and an unmapped
    /// field reads as an empty string. A row is rejected when its name is too short or looks like a
    /// footer or tax summary, or when it has no positive quantity, rate or amount.
    /// </summary>
    private static PurchaseBillImportItem? ReadMappedItem(PdfTextLine row, IReadOnlyList<PurchaseBillFormatColumn> columns, double pageWidth)
    {
        string Cell(string field)
        {
            for (var index = 0; index < columns.Count; index++)
            {
                if (columns[index].Field == field)
                {
                    return CellAt(index);
                }
            }

            return string.Empty;
        }

        string CellAt(int index)
        {
            var column = columns[index];
            var from = column.Left * pageWidth;
            var to = column.Right * pageWidth;
            return JoinWords(row.Words.Where(word =>
            {
                var center = (word.BoundingBox.Left + word.BoundingBox.Right) / 2;
                return center >= from && center < to;
            }));
        }

        var name = Cell("PrintedProductName");
        var nameIndex = -1;
        for (var index = 0; index < columns.Count; index++)
        {
            if (columns[index].Field == "PrintedProductName")
            {
                nameIndex = index;
                break;
            }
        }

        // Some layouts split one product across an unmapped column and the name column;
        // the text of the unmapped column just before the name is prefixed to it.
        if (nameIndex > 0 && columns[nameIndex - 1].Field == "Ignore")
        {
            // A leading serial such as "3." is stripped from the unmapped column, and a remaining
            // pure number is not prefixed to the name.
            var detail = Regex.Replace(CellAt(nameIndex - 1), @"^\d+\.?\s*", string.Empty).Trim();
            if (detail.Length > 0 && !Regex.IsMatch(detail, @"^\d+(\.\d+)?$"))
            {
                name = detail + " " + name;
            }
        }

        // Strips a leading serial from the combined name; for example "12. Cough Syrup" becomes
        // "Cough Syrup".
        name = Regex.Replace(name, @"^\d+\.?\s*", string.Empty).Trim();
        if (name.Length < 2 || IsTableFooter(name) || IsTaxSummaryProductName(name))
        {
            return null;
        }

        var qty = ParseDecimal(Cell("Qty"));
        var rate = ParseDecimal(Cell("Rate"));
        var amount = ParseDecimal(Cell("Amount"));
        if (qty <= 0 && amount <= 0 && rate <= 0)
        {
            return null;
        }

        var gstRate = ParseDecimal(Cell("GSTRate"));
        var cgstRate = RatePercent(Cell("CgstRate"));
        var sgstRate = RatePercent(Cell("SgstRate"));
        var igstRate = RatePercent(Cell("IgstRate"));
        // A GST column value outside 0–40 is not treated as a rate. In that case the split CGST,
        // SGST and IGST rates are summed instead: 6 + 6 gives 12. A sum above 40 is also dropped.
        if (!(gstRate >= 0 && gstRate <= 40))
        {
            gstRate = 0;
        }

        if (gstRate == 0)
        {
            gstRate = cgstRate + sgstRate + igstRate;
        }

        if (gstRate > 40)
        {
            gstRate = 0;
        }
        // Discount is kept only in (0, 100] because it is applied as a percentage below.
        var discount = ParseDecimal(Cell("Discount1"));
        var item = new PurchaseBillImportItem
        {
            PrintedProductName = name.Length > 300 ? name[..300] : name,
            SupplierProductCode = NullIfWhiteSpace(Cell("SupplierProductCode")),
            PrintedPack = NullIfWhiteSpace(Cell("PrintedPack")),
            BatchNo = NullIfWhiteSpace(Cell("BatchNo")),
            ExpiryDate = ParseExpiry(Cell("ExpiryDate")) ?? ParseDate(Cell("ExpiryDate")),
            Qty = qty,
            FreeQty = ParseDecimal(Cell("FreeQty")),
            Mrp = ParseDecimal(Cell("Mrp")),
            SaleRate1 = ParseDecimal(Cell("SaleRate1")),
            Rate = rate,
            Discount1 = discount > 0 && discount <= 100 ? discount : 0,
            GSTRate = gstRate,
            GstAmount = ParseDecimal(Cell("GSTRate")) > 40 ? ParseDecimal(Cell("GSTRate")) : ParseDecimal(Cell("GstAmount")),
            TaxableAmount = ParseDecimal(Cell("TaxableAmount")),
            Amount = amount
        };

        // Derived figures fill only zeros. For example, qty 10 at rate 50 with a 10% discount
        // gives taxable 450.00; at 12% GST that adds 54.00, and the amount becomes 504.00.
        if (item.TaxableAmount == 0 && item.Qty > 0 && item.Rate > 0)
        {
            var grossLine = item.Qty * item.Rate;
            item.TaxableAmount = Math.Round(grossLine * (1m - item.Discount1 / 100m), 2);
        }

        if (item.GstAmount == 0 && item.TaxableAmount > 0 && item.GSTRate > 0)
        {
            item.GstAmount = Math.Round(item.TaxableAmount * item.GSTRate / 100m, 2);
        }

        if (item.Amount == 0)
        {
            item.Amount = item.TaxableAmount + item.GstAmount;
        }

        return item;
    }

    private static bool IsTableFooter(string text)
    {
        // Extends the anchored footer test with words matched anywhere in the line, such as
        // "outstanding" or "round off".
        return LooksLikeTotalsFooter(text)
               || Regex.IsMatch(text, @"\b(outstanding|amount\s+before\s+tax|grand\s+total|sgst\s+pay|cgst\s+pay|igst\s+pay|ledger\s+balance|round\s+off)\b", RegexOptions.IgnoreCase);
    }

    /// <summary>Tax summary lines ("SGST : 6% 2.69", "IGST : 18%") can appear under the product
    /// column. No stocked product is named like a tax summary, so such a line is skipped.</summary>
    private static bool IsTaxSummaryProductName(string name)
    {
        // The first pattern must begin the name. The second matches a split-tax percentage
        // anywhere, such as "SGST : 6%".
        var trimmed = name.Trim();
        return Regex.IsMatch(trimmed, @"^(cgst|sgst|igst|gst|cess|tcs|tds|vat|total|sub\s*total|round|freight|transport|discount|taxable)\b", RegexOptions.IgnoreCase)
               || Regex.IsMatch(name, @"\b(cgst|sgst|igst)\s*[:\-]?\s*\d+(\.\d+)?\s*%", RegexOptions.IgnoreCase);
    }

    private static decimal RatePercent(string cell)
    {
        // Only values in (0, 40] count as a rate; anything else reads as 0.
        var value = ParseDecimal(cell);
        return value > 0 && value <= 40 ? value : 0;
    }

    private static string HeaderSignature(PdfTextLine line)
    {
        // For example, the header "Sr. Product Qty Rate Amt." gives "sr|product|qty|rate|amt".
        // Saved signatures are compared with this text ignoring case.
        return string.Join("|", HeaderTokens(line).Select(token => token.Token));
    }

    private static List<HeaderToken> HeaderTokens(PdfTextLine line)
    {
        // Each token's centre is the midpoint of its word's box. Words with no letters or digits
        // produce an empty token and are dropped, so they create no column.
        return line.Words.Select(word => new HeaderToken(word, NormalizeHeaderToken(word.Text), (word.BoundingBox.Left + word.BoundingBox.Right) / 2))
            .Where(token => token.Token.Length > 0)
            .ToList();
    }

    private static string NormalizeHeaderToken(string text)
    {
        // Keeps only letters and digits, in lower case, so "Exp.Dt" normalises to "expdt" and
        // matches its alias key.
        return new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    }

    // Column headings seen across Indian pharma invoice layouts, normalised (lower case,
    // letters and digits only).
    private static readonly Dictionary<string, string> HeaderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sn"] = "Ignore", ["sr"] = "Ignore", ["srno"] = "Ignore", ["sno"] = "Ignore",
        ["product"] = "PrintedProductName", ["item"] = "PrintedProductName", ["material"] = "PrintedProductName",
        ["description"] = "PrintedProductName", ["productname"] = "PrintedProductName", ["itemname"] = "PrintedProductName",
        ["code"] = "SupplierProductCode", ["itemcode"] = "SupplierProductCode",
        ["mfg"] = "Ignore", ["mfr"] = "Ignore", ["mfgby"] = "Ignore", ["company"] = "Ignore",
        ["qty"] = "Qty", ["quantity"] = "Qty", ["qnty"] = "Qty",
        ["free"] = "FreeQty", ["freeqty"] = "FreeQty",
        ["pack"] = "PrintedPack", ["packing"] = "PrintedPack", ["pkg"] = "PrintedPack",
        ["batch"] = "BatchNo", ["batchno"] = "BatchNo", ["lot"] = "BatchNo", ["lotno"] = "BatchNo",
        ["exp"] = "ExpiryDate", ["expiry"] = "ExpiryDate", ["expdt"] = "ExpiryDate",
        ["hsn"] = "Ignore", ["hsncode"] = "Ignore",
        ["mrp"] = "Mrp",
        ["ptr"] = "SaleRate1",
        ["pts"] = "Rate", ["rate"] = "Rate", ["price"] = "Rate",
        ["dis"] = "Discount1", ["disc"] = "Discount1", ["discount"] = "Discount1",
        ["gst"] = "GSTRate", ["gstpercent"] = "GSTRate", ["gstrate"] = "GSTRate", ["gstper"] = "GSTRate",
        ["tax"] = "GSTRate", ["taxpercent"] = "GSTRate", ["taxrate"] = "GSTRate",
        ["cgst"] = "CgstRate", ["cgstpercent"] = "CgstRate", ["cgstrate"] = "CgstRate", ["cgstper"] = "CgstRate",
        ["sgst"] = "SgstRate", ["sgstpercent"] = "SgstRate", ["sgstrate"] = "SgstRate", ["sgstper"] = "SgstRate",
        ["igst"] = "IgstRate", ["igstpercent"] = "IgstRate", ["igstrate"] = "IgstRate", ["igstper"] = "IgstRate",
        ["cgstamt"] = "Ignore", ["sgstamt"] = "Ignore", ["igstamt"] = "Ignore",
        ["gstamt"] = "GstAmount", ["gstamount"] = "GstAmount",
        ["amount"] = "Amount", ["amt"] = "Amount", ["value"] = "Amount",
        ["taxable"] = "TaxableAmount", ["taxableamount"] = "TaxableAmount",
        ["net"] = "Amount"
    };

    /// <summary>
    /// IsMatch sees the whole document, and Parse fills the shared result in place without
    /// returning anything.
    /// </summary>
    private sealed record PdfFormatParser(
        string Name,
        Func<PdfDocumentData, bool> IsMatch,
        Action<PdfDocumentData, PurchaseBillExtractionResult> Parse);

    /// <summary>
    /// RawText is in content-stream order with blank lines between pages; VisualText is the grouped
    /// lines in top-to-bottom order.
    /// </summary>
    private sealed record PdfDocumentData(
        IReadOnlyList<PdfPageData> Pages,
        string RawText,
        string VisualText);

    private sealed record PdfPageData(
        Page Page,
        IReadOnlyList<Word> Words,
        IReadOnlyList<PdfTextLine> Lines);

    /// <summary>
    /// Bottom is the average of the words' bottoms, and Text is the words joined left to right.
    /// </summary>
    private sealed record PdfTextLine(
        IReadOnlyList<Word> Words,
        double Bottom,
        string Text);

    // A table-header cell: the word, its normalised column heading and its horizontal centre.
    private sealed record HeaderToken(Word Word, string Token, double Center);

    // A line that may be the item table header, with its column grid.
    private sealed record HeaderCandidate(PdfTextLine Line, int Score, string Signature, List<PurchaseBillFormatColumn> Columns);

    internal static string FieldAt(string[] row, int index)
    {
        // An index past the end of a short row reads as an empty string, so records with missing
        // trailing fields do not throw.
        return index >= 0 && index < row.Length ? row[index].Trim() : string.Empty;
    }
}
