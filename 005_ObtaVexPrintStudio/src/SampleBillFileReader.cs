/*
 * Reads a sample bill chosen on disk and turns it into layout hints for the setup screen. Read
 * checks the path and size, then sends picture files to ReadRaster, which only hands back the raw
 * bytes and a note, and PDFs to ReadPdf. ReadPdf uses PdfPig on page 1: it turns words and stroked
 * lines into top-down millimetre positions, then asks SuggestColumns for item columns.
 * TryFindItemHeader groups words into lines by height, matches each line's headings against the
 * ColumnAliases table, and keeps the best line. The alias table is built once and only read
 * afterwards.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;

namespace ObtaVex.PrintStudio;

/// <summary>
/// Reads a PDF or picture on this computer for the setup screen. It only looks at the page size and
/// where the headings sit. Nothing is uploaded and nothing here saves or prints anything.
/// </summary>
public static class SampleBillFileReader
{
    /// <summary>
    /// Limit in bytes, compared in Read with the file length, so 25,000,000 passes and 25,000,001
    /// is refused; it also bounds what ReadRaster loads into memory.
    /// </summary>
    public const int MaxSampleBytes = 25_000_000;

    /// <summary>PDFs and common pictures.</summary>
    public static bool IsSampleFile(string path) => IsPdf(path) || IsRaster(path);

    /// <summary>Reads a PDF or image from disk.</summary>
    public static SampleBillReading Read(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new FileNotFoundException("Choose a PDF or image that is still on this computer.", path);

        var size = new FileInfo(path).Length;
        // A zero-length file is refused here as well, before any parser sees it.
        if (size <= 0 || size > MaxSampleBytes)
            throw new InvalidDataException("Use a PDF or image smaller than 25 MB.");

        // The two extension lists do not overlap, so the order of these checks does not change the
        // result.
        if (IsRaster(path)) return ReadRaster(path);
        if (IsPdf(path)) return ReadPdf(path);

        // Only reached for a file that exists but whose extension is neither a PDF nor one of the
        // picture types.
        throw new InvalidDataException("Use a PDF, PNG, JPEG, BMP, GIF, or TIFF file.");
    }

    /// <summary>Works out item columns from heading words.</summary>
    public static IReadOnlyList<SuggestedBillColumn> SuggestColumns(IReadOnlyList<SampleBillWord> words)
        => TryFindItemHeader(words, out _, out var columns) ? columns : Array.Empty<SuggestedBillColumn>();

    /// <summary>
    /// Finds the top of the item table and the columns, whichever line it sits on. A tall letterhead
    /// pushes the heading strip well down a portrait page, so the whole page is searched rather than
    /// only its top strip. The line with the most matched headings wins; when two lines match equally
    /// well, the one nearer the top wins.
    /// </summary>
    public static bool TryFindItemHeader(
        IReadOnlyList<SampleBillWord> words,
        out decimal headerYmm,
        out IReadOnlyList<SuggestedBillColumn> columns)
    {
        // The outputs are reset first, so a false result always comes with zero and an empty list.
        headerYmm = 0;
        columns = Array.Empty<SuggestedBillColumn>();
        if (words.Count == 0) return false;

        var bestCount = 0;
        // Starting at the largest value lets the first line that qualifies win, and a later line
        // needs either more headings or a smaller Ymm to replace it.
        var bestTop = decimal.MaxValue;
        foreach (var line in GroupLines(words))
        {
            var lineColumns = MapLine(line);
            // MapLine keeps one heading per binding, so this requires four different kinds of
            // column on one line.
            if (lineColumns.Count < 4) continue;

            var hasName = lineColumns.Any(column => column.Binding == "Line.ProductName");
            var hasAmount = lineColumns.Any(column => column.Binding is "Line.Quantity" or "Line.Amount" or "Line.Rate");
            // A line with four matches but no product heading, or with no quantity, amount or rate
            // heading, is not taken as the table top.
            if (!hasName || !hasAmount) continue;

            var lineTop = line.Min(word => word.Ymm);
            // Ymm grows downward, so the smaller top is higher up the page; two lines with five
            // matches each at 40 mm and 95 mm resolve to 40 mm.
            if (lineColumns.Count > bestCount || (lineColumns.Count == bestCount && lineTop < bestTop))
            {
                columns = lineColumns;
                bestCount = lineColumns.Count;
                bestTop = lineTop;
                headerYmm = lineTop;
            }
        }

        // Any line that passed has at least four columns, so bestCount is either 0 or 4 and above.
        return bestCount > 0;
    }

    private static SampleBillReading ReadRaster(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // No words, columns or page size are set, so the caller keeps its own page choices and
        // default columns.
        return new SampleBillReading
        {
            RasterBytes = bytes,
            Note = "The picture sits behind the page so the boxes can be lined up. "
                   + "It is not saved in the template and it does not print. "
                   + "Item columns follow the usual bill for this page size.",
        };
    }

    private static SampleBillReading ReadPdf(string path)
    {
        try
        {
            using var document = PdfDocument.Open(path);
            // An InvalidDataException thrown here goes out unchanged through the first catch
            // below.
            if (document.NumberOfPages < 1) throw new InvalidDataException("This PDF has no pages.");

            // PdfPig numbers pages from 1, so this is the first page; later pages are never read.
            var page = document.GetPage(1);
            var words = new List<SampleBillWord>();
            foreach (var word in page.GetWords())
            {
                // Reading stops after 2500 kept words; blank words skipped below do not count
                // toward the cap.
                if (words.Count >= 2500) break;
                var text = word.Text?.Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                var box = word.BoundingBox;
                // PDF space is bottom up. Everything else in the app is top down.
                var letters = word.Letters;
                // The size is the average of each letter's PointSize, using FontSize for letters
                // whose PointSize is zero or less; letters at 8 and 10 give 9, and a result
                // outside 5 to 36, such as a 48 point title, falls back to 9.
                var size = letters.Count == 0
                    ? 9m
                    : (decimal)letters.Average(letter => letter.PointSize > 0 ? letter.PointSize : letter.FontSize);
                if (size < 5 || size > 36) size = 9;
                // Boldness comes only from the font name: one letter whose font name contains
                // "Bold" marks the whole word bold.
                var bold = letters.Any(letter =>
                    (letter.FontName ?? string.Empty).Contains("Bold", StringComparison.OrdinalIgnoreCase));

                // For an A4 page 841.89 pt tall and a word whose top is at 800 pt, Ymm is 41.89
                // pt, which is 14.78 mm; width and height never drop below 1 mm.
                words.Add(new SampleBillWord(
                    text,
                    Mm(box.Left),
                    Mm((decimal)page.Height - (decimal)box.Top),
                    Math.Max(1, Mm(box.Width)),
                    Math.Max(1, Mm(box.Height)),
                    Math.Round(size, 1),
                    bold));
            }

            var marks = ReadMarks(page);
            var columns = SuggestColumns(words);
            // The leading space lets this text be added straight after the sentences below; Trim
            // removes it when it is the whole note.
            var note = document.NumberOfPages > 1 ? " Page 1 is used." : string.Empty;
            var pageWidth = Mm(page.Width);
            var pageHeight = Mm(page.Height);

            // Columns is set only when a heading line was found; otherwise the reading carries
            // words and marks but no columns.
            if (columns.Count > 0)
                return new SampleBillReading { Words = words, Columns = columns, PageWidthMm = pageWidth, PageHeightMm = pageHeight, Marks = marks, Note = note.Trim() };

            return new SampleBillReading
            {
                Words = words,
                PageWidthMm = pageWidth,
                PageHeightMm = pageHeight,
                Marks = marks,
                Note = words.Count == 0
                    ? "This PDF has no text to read, so the format follows the page choices. "
                      + "Save the page as a PNG or JPEG if you want the sample behind the page." + note
                    : "The PDF is shown faintly behind the page. Its headings were not clear enough to choose item columns, "
                      + "so the usual columns for this page size are used. The sample is not saved and it does not print." + note,
            };
        }
        catch (InvalidDataException)
        {
            // InvalidDataException is not an IOException, so without this catch the final catch
            // would wrap the messages thrown above.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // File access and argument failures get the plain message; every other parser failure
            // falls to the next catch, which suggests saving a scan as a picture.
            throw new InvalidDataException("This PDF could not be read.", ex);
        }
        catch (Exception ex)
        {
            throw new InvalidDataException(
                "This PDF could not be read. If it is a scan, save the page as a PNG or JPEG.",
                ex);
        }
    }

    private static List<SampleBillMark> ReadMarks(Page page)
    {
        var marks = new List<SampleBillMark>();
        try
        {
            foreach (var path in page.Paths)
            {
                // After 180 marks, clipping paths, or paths that are only filled, the loop skips
                // to the next path without adding anything.
                if (marks.Count >= 180 || path.IsClipping || !path.IsStroked) continue;
                var box = path.GetBoundingRectangle();
                if (box is null) continue;

                var width = Mm(box.Value.Width);
                var height = Mm(box.Value.Height);
                // Specks under 0.3 mm in both directions are dropped, and so is a frame covering
                // more than 98% of the page both ways.
                if (width < 0.3m && height < 0.3m) continue;
                if (width > Mm(page.Width) * 0.98m && height > Mm(page.Height) * 0.98m) continue;

                string? role = null;
                // A path at most 1.2 mm tall and at least 5 mm wide is a horizontal rule, and the
                // reverse is a vertical rule; anything else must be at least 8 by 4 mm to count as
                // a box. For example, 0.2 by 150 mm is "H", while 3 by 3 mm is dropped.
                if (height <= 1.2m && width >= 5) role = "H";
                else if (width <= 1.2m && height >= 5) role = "V";
                else if (width >= 8 && height >= 4) role = "Box";
                if (role is null) continue;

                // Y is flipped from the box top in the same way as for words, and sizes are at
                // least 0.25 mm.
                marks.Add(new SampleBillMark(
                    role,
                    Mm(box.Value.Left),
                    Mm((decimal)page.Height - (decimal)box.Value.Top),
                    Math.Max(0.25m, width),
                    Math.Max(0.25m, height)));
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure part way through drops all marks found so far, so a bad path never fails
            // the PDF as a whole; only running out of memory escapes.
            marks.Clear();
        }

        return marks;
    }

    private static List<List<SampleBillWord>> GroupLines(IReadOnlyList<SampleBillWord> words)
    {
        var lines = new List<List<SampleBillWord>>();
        foreach (var word in words.OrderBy(word => word.Ymm).ThenBy(word => word.Xmm))
        {
            // Each word is compared with the first word of the current line, not the previous
            // word, so drift cannot chain: words at 50.0, 51.5 and 52.1 mm give two lines, because
            // 52.1 is 2.1 mm below 50.0.
            if (lines.Count == 0 || Math.Abs(word.Ymm - lines[^1][0].Ymm) > 1.8m)
                lines.Add([]);
            lines[^1].Add(word);
        }

        // Words were ordered by Y first, so a line can hold them out of left-to-right order until
        // this sort.
        foreach (var line in lines) line.Sort((left, right) => left.Xmm.CompareTo(right.Xmm));
        return lines;
    }

    private static List<SuggestedBillColumn> MapLine(IReadOnlyList<SampleBillWord> line)
    {
        var matches = new List<(SampleBillWord Word, ColumnAlias Alias)>();
        for (var i = 0; i < line.Count; i++)
        {
            var word = line[i];
            var key = Normalize(word.Text);
            // Keys longer than 18 characters, keys with no letters or digits, and plain numbers
            // are never looked up, even as the first half of a pair.
            if (key.Length > 18 || key.Length == 0 || key.All(char.IsDigit)) continue;

            var consumed = 1;
            ColumnAlias? alias = null;
            if (i + 1 < line.Count)
            {
                // Two neighbours are tried together first, so "Batch" "No." becomes "batchno" and
                // "Sr." "No." becomes "srno"; "Qty" "Free" gives "qtyfree", which is not a key, so
                // "qty" is looked up alone.
                var pair = Normalize(word.Text + line[i + 1].Text);
                if (ColumnAliases.TryGetValue(pair, out var pairAlias))
                {
                    alias = pairAlias;
                    consumed = 2;
                }
            }

            if (alias is null && ColumnAliases.TryGetValue(key, out var wordAlias))
                alias = wordAlias;
            // Only the first heading for each binding is kept; when a pair is a repeat, i is not
            // advanced, so its second word is still tried alone.
            if (alias is null || matches.Any(item => item.Alias.Binding == alias.Binding)) continue;

            matches.Add((word, alias));
            // Moves past the second word of a matched pair, so it is not read again as a heading
            // of its own.
            i += consumed - 1;
        }

        if (matches.Count == 0) return [];

        var columns = new List<SuggestedBillColumn>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            // A column spans from its heading's left edge to the next heading's left edge, at
            // least 8 mm; headings at 10, 18 and 60 mm give 8 and 42 mm. The last column uses the
            // average width of the earlier heading words, at least 12 mm, or 16 mm when it is the
            // only match.
            var width = i + 1 < matches.Count
                ? Math.Max(8m, matches[i + 1].Word.Xmm - matches[i].Word.Xmm)
                : Math.Max(12m, matches.Take(i).Select(item => item.Word.WidthMm).DefaultIfEmpty(16m).Average());
            var alias = matches[i].Alias;
            columns.Add(new SuggestedBillColumn(alias.Header, alias.Binding, width, alias.Alignment, alias.Format));
        }

        return columns;
    }

    /// <summary>
    /// Lowercases, then keeps only letters and digits, so "Disc%" becomes "disc" and "Exp. Date"
    /// becomes "expdate".
    /// </summary>
    private static string Normalize(string text)
        => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// 72 points to the inch divided by 25.4 mm to the inch; 595.28 pt works out to 210.00 mm.
    /// </summary>
    private const decimal PointsPerMm = 72m / 25.4m;

    /// <summary>
    /// Rounds to two decimals with midpoints rounded away from zero; a double too large for decimal
    /// throws OverflowException in the cast.
    /// </summary>
    private static decimal Mm(double points) => Math.Round((decimal)points / PointsPerMm, 2, MidpointRounding.AwayFromZero);

    private static decimal Mm(decimal points) => Math.Round(points / PointsPerMm, 2, MidpointRounding.AwayFromZero);

    private static bool IsPdf(string path) => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The extension is lowercased before matching, so ".JPG" and ".Tiff" count as pictures.
    /// </summary>
    private static bool IsRaster(string path) => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff";

    /// <summary>
    /// Keys must already be in Normalize form, since lookups use normalized text; the indexer means
    /// a repeated key would overwrite the earlier entry instead of throwing.
    /// </summary>
    private static Dictionary<string, ColumnAlias> BuildAliases()
    {
        var map = new Dictionary<string, ColumnAlias>(StringComparer.Ordinal);
        void Add(string key, string header, string binding, string alignment, string? format = null)
            => map[key] = new ColumnAlias(header, binding, alignment, format);

        // Several spellings map to one binding, and the shared Header text, not the word on the
        // sample, becomes the column title.
        Add("sno", "Sr", "Line.SerialNumber", "Right");
        Add("srno", "Sr", "Line.SerialNumber", "Right");
        Add("slno", "Sr", "Line.SerialNumber", "Right");
        Add("serial", "Sr", "Line.SerialNumber", "Right");
        Add("sr", "Sr", "Line.SerialNumber", "Right");
        Add("productname", "Product", "Line.ProductName", "Left");
        Add("itemname", "Product", "Line.ProductName", "Left");
        Add("medicine", "Product", "Line.ProductName", "Left");
        Add("medicines", "Product", "Line.ProductName", "Left");
        Add("particulars", "Product", "Line.ProductName", "Left");
        Add("particular", "Product", "Line.ProductName", "Left");
        Add("description", "Product", "Line.ProductName", "Left");
        Add("product", "Product", "Line.ProductName", "Left");
        Add("item", "Product", "Line.ProductName", "Left");
        Add("hsncode", "HSN", "Line.Hsn", "Left");
        Add("hsn", "HSN", "Line.Hsn", "Left");
        Add("batchno", "Batch", "Line.Batch", "Left");
        Add("lotno", "Batch", "Line.Batch", "Left");
        Add("batch", "Batch", "Line.Batch", "Left");
        Add("lot", "Batch", "Line.Batch", "Left");
        Add("expirydate", "Exp", "Line.Expiry", "Left");
        Add("expdate", "Exp", "Line.Expiry", "Left");
        Add("expdt", "Exp", "Line.Expiry", "Left");
        Add("expiry", "Exp", "Line.Expiry", "Left");
        Add("exp", "Exp", "Line.Expiry", "Left");
        Add("mrp", "MRP", "Line.Mrp", "Right", "0.00");
        Add("freeqty", "Free", "Line.FreeQuantity", "Right", "0.##");
        Add("free", "Free", "Line.FreeQuantity", "Right", "0.##");
        Add("sch", "Free", "Line.FreeQuantity", "Right", "0.##");
        Add("qnty", "Qty", "Line.Quantity", "Right", "0.##");
        Add("quantity", "Qty", "Line.Quantity", "Right", "0.##");
        Add("qty", "Qty", "Line.Quantity", "Right", "0.##");
        Add("ptr", "PTR", "Line.Ptr", "Right", "0.00");
        Add("pts", "Rate", "Line.Rate", "Right", "0.00");
        Add("rate", "Rate", "Line.Rate", "Right", "0.00");
        Add("discamt", "Disc Amt", "Line.DiscountAmount", "Right", "0.00");
        Add("discountamt", "Disc Amt", "Line.DiscountAmount", "Right", "0.00");
        Add("discrs", "Disc Amt", "Line.DiscountAmount", "Right", "0.00");
        Add("discpct", "Disc%", "Line.DiscountPercent", "Right", "0.##");
        Add("discpercent", "Disc%", "Line.DiscountPercent", "Right", "0.##");
        Add("discount", "Disc%", "Line.DiscountPercent", "Right", "0.##");
        Add("disc1", "Disc%", "Line.DiscountPercent", "Right", "0.##");
        Add("disc", "Disc%", "Line.DiscountPercent", "Right", "0.##");
        Add("gstamt", "GST Amt", "Line.GstAmount", "Right", "0.00");
        Add("gstamount", "GST Amt", "Line.GstAmount", "Right", "0.00");
        Add("taxamt", "GST Amt", "Line.GstAmount", "Right", "0.00");
        Add("gstpct", "GST%", "Line.GstPercent", "Right", "0.##");
        Add("gstpercent", "GST%", "Line.GstPercent", "Right", "0.##");
        Add("taxpct", "GST%", "Line.GstPercent", "Right", "0.##");
        Add("gst", "GST%", "Line.GstPercent", "Right", "0.##");
        Add("taxablevalue", "Taxable", "Line.TaxableAmount", "Right", "0.00");
        Add("taxableamt", "Taxable", "Line.TaxableAmount", "Right", "0.00");
        Add("taxable", "Taxable", "Line.TaxableAmount", "Right", "0.00");
        Add("cgst", "CGST", "Line.Cgst", "Right", "0.00");
        Add("sgst", "SGST", "Line.Sgst", "Right", "0.00");
        Add("igst", "IGST", "Line.Igst", "Right", "0.00");
        Add("netamount", "Amount", "Line.Amount", "Right", "0.00");
        Add("netamt", "Amount", "Line.Amount", "Right", "0.00");
        Add("amount", "Amount", "Line.Amount", "Right", "0.00");
        Add("amt", "Amount", "Line.Amount", "Right", "0.00");
        Add("packing", "Pack", "Line.Pack", "Left");
        Add("pack", "Pack", "Line.Pack", "Left");
        Add("pkg", "Pack", "Line.Pack", "Left");
        Add("unit", "Unit", "Line.Unit", "Left");
        return map;
    }

    /// <summary>
    /// Built once when the class is first used and only read after that, by MapLine's lookups.
    /// </summary>
    private static readonly Dictionary<string, ColumnAlias> ColumnAliases = BuildAliases();

    /// <summary>
    /// Binding is what MapLine uses to drop repeated headings and what TryFindItemHeader checks for
    /// the required columns; Alignment and Format go straight into SuggestedBillColumn.
    /// </summary>
    private sealed record ColumnAlias(string Header, string Binding, string Alignment, string? Format);
}
