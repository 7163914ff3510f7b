/*
 * Checks print templates built in memory, either from the starter catalog or by
 * SampleBillFormatBuilder from page choices, and then validated or written to a package file and
 * read back. Each test gets its own temporary folder from the _folder field, and Dispose removes
 * it. The shared PrintTemplatePackageService writes, reads and validates the packages. Tests that
 * build from page choices use Request for the choices and Elements to search every element of a
 * layout across its bands.
 */
using ObtaVex.PrintStudio;
using ObtaVex.Printing.Contracts;
using Xunit;

namespace ObtaVex.Tests.PrintStudio;

// Part 005: templates made from the starters and from the page choices, saved and read back as packages.
public sealed class PrintStudioTemplateTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test writes its packages into a fresh
    /// folder and Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("obtavex-studio-").FullName;
    private readonly PrintTemplatePackageService _packages = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// With no arguments this asks for a full-page, portrait, wholesale bill on plain paper with no
    /// blank top. The two other flags passed to the record are always false here.
    /// </summary>
    private static SampleBillFormatRequest Request(
        bool halfPage = false,
        bool landscape = false,
        bool retail = false,
        SampleBillPaper paper = SampleBillPaper.PlainPaper,
        decimal blankTopMm = 0,
        bool bankPrinted = false) =>
        new(halfPage, landscape, retail, paper, blankTopMm, false, bankPrinted, false);

    /// <summary>
    /// Elements come out band by band in layout order. The tests use this with Single, Contains and
    /// All, so order only matters for which element a failing assertion names.
    /// </summary>
    private static IEnumerable<PrintLayoutElement> Elements(PrintTemplateLayout layout) => layout.Bands.SelectMany(band => band.Elements);

    [Fact]
    public void EveryStarterSavesAsAPackageThatReadsBackValid()
    {
        foreach (var starter in PrintStudioStarterCatalog.All)
        {
            var (manifest, layout) = starter.Create();
            var path = Path.Combine(_folder, starter.Key + ".ptprint");
            _packages.Write(path, manifest, layout, new Dictionary<string, byte[]> { ["assets/logo.png"] = [7, 8] });

            var package = _packages.Read(path);
            Assert.True(_packages.Validate(path).IsValid, starter.Key);
            Assert.Equal(manifest.TemplateId, package.Manifest.TemplateId);
            Assert.Equal(layout.Bands.Select(band => band.Type), package.Layout.Bands.Select(band => band.Type));
            // Every starter must keep exactly one Items band after reading back.
            Assert.Single(package.Layout.Bands, band => band.Type == PrintBandType.Items);
            Assert.Equal([7, 8], package.Assets["assets/logo.png"]);
        }
        // Each use of a starter builds a new template rather than sharing one.
        var first = PrintStudioStarterCatalog.All[0].Create();
        var second = PrintStudioStarterCatalog.All[0].Create();
        Assert.NotEqual(first.Manifest.TemplateId, second.Manifest.TemplateId);
        // Distinct band objects mean that editing one created layout cannot change another.
        Assert.NotSame(first.Layout.Bands[0], second.Layout.Bands[0]);
    }

    [Fact]
    public void EditableCopyGetsANewIdentityAndLeavesTheSourceUnchanged()
    {
        var (manifest, layout) = PrintStudioStarterCatalog.All[0].Create();
        manifest.TemplateVersion = 4;
        var path = Path.Combine(_folder, "in-use.ptprint");
        _packages.Write(path, manifest, layout, new Dictionary<string, byte[]> { ["assets/logo.png"] = [1, 2, 3] });
        var source = _packages.Read(path);

        var copy = PrintStudioTemplateCopy.Create(source);
        copy.Layout.Bands[0].Elements[0].Name = "Changed";
        copy.Assets["ASSETS/LOGO.PNG"][0] = 9;

        Assert.NotEqual(source.Manifest.TemplateId, copy.Manifest.TemplateId);
        Assert.Equal(1, copy.Manifest.TemplateVersion);
        Assert.Equal(manifest.Name + " Copy", copy.Manifest.Name);
        Assert.Equal(copy.Manifest.CreatedAtUtc, copy.Manifest.UpdatedAtUtc);
        Assert.NotEqual("Changed", source.Layout.Bands[0].Elements[0].Name);
        Assert.Equal([1, 2, 3], source.Assets["assets/logo.png"]);
        Assert.True(_packages.Validate(copy.Manifest, copy.Layout, null).IsValid);
    }

    // Element and band editing: the designer edits the layout in place and lets Save and Preview through only when
    // Validate passes (MainWindow Save_Click, Preview_Click); each error names the band, element or column that its
    // check list selects (MainWindow.Behavior TryFindIssueTarget). The editing buttons themselves are WPF code (README).
    [Fact]
    public void BrokenEditsOfAStarterAreErrorsAtTheEditedBandElementAndColumn()
    {
        var (manifest, layout) = PrintStudioStarterCatalog.All[0].Create();
        var header = layout.Bands[0];
        var items = layout.Bands.Single(band => band.Type == PrintBandType.Items);
        var table = items.Elements.Single(element => element.Type == PrintElementType.Table);
        Assert.True(_packages.Validate(manifest, layout, null).IsValid);

        header.HeightMm = 0;
        header.Elements[0].LeftMm = -1;
        table.Columns[0].WidthMm = 0;
        // The added table has no columns, which gives the fourth error, layout.tableColumns.
        // Assert.Equal compares the sequences in order, so errors are expected band by band in the
        // order the edits touch them. Each location is the path of names down to the edited item.
        items.Elements.Add(new PrintLayoutElement { Name = "Second table", Type = PrintElementType.Table });

        Assert.Equal(
            [("layout.bandHeight", header.Name), ("layout.elementBounds", $"{header.Name}/{header.Elements[0].Name}"),
             ("layout.tableColumnWidth", $"{items.Name}/{table.Name}/Columns/{table.Columns[0].Header}"), ("layout.tableColumns", $"{items.Name}/Second table")],
            _packages.Validate(manifest, layout, null).Issues.Where(issue => issue.Severity == PrintTemplateIssueSeverity.Error).Select(issue => (issue.Code, issue.Location)));
    }

    [Fact]
    public void LetterheadFormatLeavesOffFirmDetailsAndShortensATooTallBlankTop()
    {
        // A 70 mm blank top is asked for and the margin comes back as 50 mm, so the builder
        // shortens a blank top that is too tall and says so in the summary. No suggested columns
        // are passed.
        var result = SampleBillFormatBuilder.Build(Request(paper: SampleBillPaper.Letterhead, blankTopMm: 70, bankPrinted: true), null);

        Assert.False(result.PlacedFromSample);
        Assert.Equal(50m, result.Manifest.Page.MarginTopMm);
        Assert.Contains("blank top was shortened", result.Summary);
        Assert.Equal("Full A4 portrait wholesale · letterhead", result.Manifest.Name);
        Assert.Contains("letterhead", result.Manifest.Tags);
        Assert.DoesNotContain(Elements(result.Layout), element => element.Binding is "Firm.Name" or "Firm.Gstin" or "Firm.BankName");
        Assert.Contains(Elements(result.Layout), element => element.Binding == "Party.Name");
        Assert.True(_packages.Validate(result.Manifest, result.Layout, null).IsValid);
    }

    [Fact]
    public void HalfPageLandscapeFormatFillsTheWidthAndFitsThePageHeight()
    {
        var result = SampleBillFormatBuilder.Build(Request(halfPage: true, landscape: true, retail: true), null);
        var page = result.Manifest.Page;
        // In landscape the page width is the long A4 side, 297 mm. The width left for content is
        // that minus the side margins.
        decimal contentWidth = 297m - page.MarginLeftMm - page.MarginRightMm;

        Assert.Equal(PrintPagePortion.HalfPage, page.Portion);
        Assert.Equal(PrintOrientation.Landscape, page.Orientation);
        Assert.Equal([PrintDocumentType.RetailSalesInvoice], result.Manifest.DocumentTypes);
        // A half page in landscape is 297 / 2 = 148.5 mm high. The bands must fit inside that
        // height less the top and bottom margins, with 0.1 mm allowed for rounding.
        Assert.True(result.Layout.Bands.Sum(band => band.HeightMm) <= 148.5m - page.MarginTopMm - page.MarginBottomMm + 0.1m);
        Assert.All(Elements(result.Layout), element => Assert.True(element.LeftMm + element.WidthMm <= contentWidth, element.Name));
        var table = Elements(result.Layout).Single(element => element.Type == PrintElementType.Table);
        Assert.Equal(contentWidth, table.WidthMm);
        // Only the visible columns have to add up to the table width. Hidden columns may keep
        // widths of their own.
        Assert.Equal(table.WidthMm, table.Columns.Where(column => column.Visible).Sum(column => column.WidthMm));
    }

    [Fact]
    public void SuggestedColumnsReplaceTheStarterColumnsOnlyWhenAtLeastFourAreRead()
    {
        SuggestedBillColumn[] four =
        [
            new("Product", "Line.ProductName", 80, "Left", ""),
            new("Batch", "Line.Batch", 20, "Left", ""),
            new("Qty", "Line.Quantity", 15, "Right", "0.##"),
            new("Amount", "Line.Amount", 25, "Right", "0.00")
        ];

        var applied = SampleBillFormatBuilder.Build(Request(), four);
        var kept = SampleBillFormatBuilder.Build(Request(), four[..3]);

        var table = Elements(applied.Layout).Single(element => element.Type == PrintElementType.Table);
        Assert.Equal(["Product", "Batch", "Qty", "Amount"], table.Columns.Select(column => column.Header));
        Assert.Equal(table.WidthMm, table.Columns.Sum(column => column.WidthMm));
        Assert.Contains("Item columns follow the sample headings: Product, Batch, Qty, Amount.", applied.Summary);
        // With only three suggestions the builder keeps the starter's table, which has 12 columns.
        Assert.Equal(12, Elements(kept.Layout).Single(element => element.Type == PrintElementType.Table).Columns.Count);
    }
}
