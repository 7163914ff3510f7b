/*
 * Draws a one-page A4 bill with PDFsharp in a temporary folder and passes it to
 * SampleBillFileReader, checking the page size in millimetres, the words, the item-table headings
 * and the ruled line it finds. That reading then goes to SampleBillFormatBuilder, whose layout
 * must bind the firm, document number, party and net total and hold one table of line fields. The
 * packaged template must also pass validation. Other tests call the heading search directly on
 * hand-made words, and check that a broken PDF, a text file and a missing path are refused.
 */
using ObtaVex.PrintStudio;
using ObtaVex.Printing.Contracts;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Xunit;

namespace ObtaVex.Tests.PrintStudio;

// Part 005: a sample bill PDF is read on this computer and its format copied into a template.
public sealed class SampleBillReadingTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test writes into a fresh folder of its
    /// own.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obtavex-sample-").FullName;

    /// <summary>
    /// Recursive, so the PDF, the text files and the package written by a test go with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes an A4 plain-paper bill: firm heading, invoice number and party, an item table with a
    /// ruled heading, two item rows and the totals.
    /// </summary>
    private string WriteSampleBill()
    {
        // PDFsharp needs a font source on Linux; its own fail-safe fonts serve when none is set.
        if (GlobalFontSettings.FontResolver is null && GlobalFontSettings.FallbackFontResolver is null)
            GlobalFontSettings.FallbackFontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();

        var path = Path.Combine(_folder, "Sharma Medicos bill.pdf");
        using var document = new PdfDocument();
        var page = document.AddPage();
        // 210 by 297 mm is A4; the reader's PageWidthMm and PageHeightMm must round back to these
        // two values.
        page.Width = XUnit.FromMillimeter(210);
        page.Height = XUnit.FromMillimeter(297);
        // The graphics block closes before document.Save, so all drawing on the page is finished
        // when the file is written.
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            var bold = new XFont("Arial", 14, XFontStyleEx.Bold);
            var text = new XFont("Arial", 9);
            void Write(string value, double x, double y, XFont? font = null) => graphics.DrawString(value, font ?? text, XBrushes.Black, x, y);

            Write("SHREE MEDICAL AGENCIES", 40, 50, bold);
            Write("Station Road Pune", 40, 66);
            Write("Invoice No", 40, 100);
            Write("INV-1001", 95, 100);
            Write("Date", 330, 100);
            Write("01-02-2026", 360, 100);
            Write("Party Name", 40, 116);
            Write("Sharma Medicos", 100, 116);
            // All six headings share y 200, so they read as one line; the reader is expected to
            // report "Product Name" as the header "Product".
            string[] headings = ["Sr", "Product Name", "Batch", "Qty", "Rate", "Amount"];
            double[] columns = [40, 70, 250, 330, 390, 460];
            for (var index = 0; index < headings.Length; index++) Write(headings[index], columns[index], 200);
            // Rule drawn just below the headings; the reader must report it as a mark of Kind "H".
            graphics.DrawLine(new XPen(XColors.Black, 0.8), 36, 205, 540, 205);
            // The two sample item rows sit below the rule; the built layout must not copy their
            // text.
            Write("1", 40, 220); Write("Paracetamol Tablet", 70, 220); Write("B12", 250, 220); Write("10", 330, 220); Write("5.00", 390, 220); Write("50.00", 460, 220);
            Write("2", 40, 235); Write("Cough Syrup", 70, 235); Write("C07", 250, 235); Write("2", 330, 235); Write("25.00", 390, 235); Write("50.00", 460, 235);
            // The total sits in the Rate and Amount columns, far below the rows, and the layout
            // must bind it to Totals.Net.
            Write("Grand Total", 390, 420);
            Write("100.00", 460, 420);
        }
        document.Save(path);
        return path;
    }

    [Fact]
    public void SamplePdfIsReadAndItsFormatCopiedIntoAValidTemplate()
    {
        var path = WriteSampleBill();

        var reading = SampleBillFileReader.Read(path);
        Assert.Equal(210m, Math.Round(reading.PageWidthMm));
        Assert.Equal(297m, Math.Round(reading.PageHeightMm));
        Assert.Contains(reading.Words, word => word.Text == "INV-1001");
        // Headings come back in left-to-right order, matching the x positions drawn above.
        Assert.Equal(["Sr", "Product", "Batch", "Qty", "Rate", "Amount"], reading.Columns.Select(column => column.Header));
        Assert.Contains(reading.Marks, mark => mark.Kind == "H");

        var request = new SampleBillFormatRequest(false, false, false, SampleBillPaper.PlainPaper, 0, false, false, false);
        // PlacedFromSample confirms the elements were placed from the reading itself.
        var result = SampleBillFormatBuilder.BuildFromReading(request, reading);

        Assert.True(result.PlacedFromSample);
        Assert.Equal(["Items"], result.Layout.Bands.Where(band => band.Type == PrintBandType.Items).Select(band => band.Name));
        var elements = result.Layout.Bands.SelectMany(band => band.Elements).ToList();
        var table = elements.Single(element => element.Type == PrintElementType.Table);
        // Each heading maps to a Line binding in the same column order, for example "Qty" to
        // Line.Quantity.
        Assert.Equal(["Line.SerialNumber", "Line.ProductName", "Line.Batch", "Line.Quantity", "Line.Rate", "Line.Amount"], table.Columns.Select(column => column.Binding));
        Assert.Contains(elements, element => element.Binding == "Firm.Name");
        Assert.Contains(elements, element => element.Binding == "Document.Number");
        Assert.Contains(elements, element => element.Binding == "Party.Name");
        Assert.Contains(elements, element => element.Binding == "Totals.Net");
        // Sample item rows are not copied; the live table prints the lines.
        Assert.DoesNotContain(elements, element => element.Text == "Paracetamol");

        var package = Path.Combine(_folder, "copied.ptprint");
        var packages = new PrintTemplatePackageService();
        // The manifest and layout are written into a .ptprint package so that Validate checks the
        // file on disk.
        packages.Write(package, result.Manifest, result.Layout);
        Assert.True(packages.Validate(package).IsValid);
    }

    [Fact]
    public void ItemHeadingNeedsFourHeadingsWithAProductAndAnAmount()
    {
        // Every word gets the same last two arguments, 10 and 3; only its text and position vary
        // between calls.
        SampleBillWord Word(string text, decimal x, decimal y = 50) => new(text, x, y, 10, 3);

        // Four headings but no product column: an address or totals line, not the item table.
        Assert.False(SampleBillFileReader.TryFindItemHeader([Word("Batch", 10), Word("Qty", 40), Word("Rate", 60), Word("Amount", 90)], out _, out _));

        // Two qualifying lines: the one with more headings wins over the one nearer the top.
        SampleBillWord[] words =
        [
            Word("Item", 10, 20), Word("Qty", 60, 20), Word("Rate", 80, 20), Word("Amount", 100, 20),
            Word("Sr", 5, 70), Word("Item", 15, 70), Word("Batch", 55, 70), Word("Qty", 75, 70), Word("Rate", 90, 70), Word("Amount", 110, 70)
        ];
        // Both lines hold a product heading and an amount, but the line at y 70 has six headings
        // against four, so it wins.
        Assert.True(SampleBillFileReader.TryFindItemHeader(words, out var top, out var columns));
        Assert.Equal(70m, top);
        Assert.Equal(6, columns.Count);
        // A column reaches the next heading: "Item" at 15 mm and "Batch" at 55 mm give 40 mm.
        Assert.Equal(40m, columns[1].WidthMm);
    }

    [Fact]
    public void UnreadableOrUnsupportedSampleFilesAreRefused()
    {
        var notPdf = Path.Combine(_folder, "broken.pdf");
        // The file has a .pdf name but text content, so it must fail as unreadable data rather
        // than as a missing file.
        File.WriteAllText(notPdf, "not a pdf");
        var text = Path.Combine(_folder, "bill.txt");
        File.WriteAllText(text, "bill");

        Assert.Throws<InvalidDataException>(() => SampleBillFileReader.Read(notPdf));
        Assert.Throws<InvalidDataException>(() => SampleBillFileReader.Read(text));
        // A path that does not exist throws FileNotFoundException instead of InvalidDataException.
        Assert.Throws<FileNotFoundException>(() => SampleBillFileReader.Read(Path.Combine(_folder, "missing.pdf")));
    }
}
