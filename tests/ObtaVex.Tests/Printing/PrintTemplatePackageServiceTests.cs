/*
 * Exercises PrintTemplatePackageService on package files in a temporary folder: writing and
 * reading them back, validating a manifest and layout in memory, and validating a whole package
 * file. Template builds a small valid template for the given document types. Each test then breaks
 * one thing and checks which issue codes come back, whether each is an error or a warning, and
 * whether Read refuses the package.
 */
using System.IO.Compression;
using ObtaVex.Printing.Contracts;
using Xunit;

namespace ObtaVex.Tests.Printing;

// Part 001: print template package, manifest, layout, field catalog and validation.
public sealed class PrintTemplatePackageServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("obtavex-print-").FullName;
    private readonly PrintTemplatePackageService _packages = new();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// The template has one 60 mm Items band holding a Party.Name field followed by a one-column
    /// table. Tests reach them as Elements[0] and Elements[1].
    /// </summary>
    private static (PrintTemplateManifest, PrintTemplateLayout) Template(params PrintDocumentType[] types)
    {
        var manifest = new PrintTemplateManifest { TemplateId = Guid.NewGuid(), Name = "Wholesale", DocumentTypes = [.. types] };
        var layout = new PrintTemplateLayout
        {
            Bands =
            [
                new PrintLayoutBand
                {
                    Name = "Items", Type = PrintBandType.Items, HeightMm = 60,
                    Elements =
                    [
                        new PrintLayoutElement { Name = "Party", Type = PrintElementType.Field, Binding = "Party.Name" },
                        new PrintLayoutElement
                        {
                            Name = "Lines", Type = PrintElementType.Table, HeightMm = 50,
                            Columns = [new PrintTableColumn { Header = "Item", Binding = "Line.ProductName" }]
                        }
                    ]
                }
            ]
        };
        return (manifest, layout);
    }

    [Fact]
    public void SavedPackageReadsBackValidWithItsAssets()
    {
        var (manifest, layout) = Template(PrintDocumentType.SalesInvoice);
        var path = Path.Combine(_folder, "bill.ptprint");
        _packages.Write(path, manifest, layout, new Dictionary<string, byte[]> { ["assets/logo.png"] = [1, 2, 3] });

        Assert.True(_packages.Validate(path).IsValid);
        var package = _packages.Read(path);
        Assert.Equal(manifest.TemplateId, package.Manifest.TemplateId);
        Assert.Equal("Line.ProductName", package.Layout.Bands[0].Elements[1].Columns[0].Binding);
        // The asset was written under a lowercase name and is read back under an uppercase one, so
        // asset lookup ignores case.
        Assert.Equal([1, 2, 3], package.Assets["ASSETS/LOGO.PNG"]);
        // A SHA-256 digest is 32 bytes, which is 64 characters when written as hex.
        Assert.Equal(64, package.Sha256.Length);
    }

    [Fact]
    public void TemporaryFileLeftByAFailedSaveDoesNotBlockTheNextSave()
    {
        var (manifest, layout) = Template(PrintDocumentType.SalesInvoice);
        var path = Path.Combine(_folder, "bill.ptprint");
        File.WriteAllText(path + ".tmp", "left by a failed save");

        _packages.Write(path, manifest, layout);

        Assert.Equal(manifest.TemplateId, _packages.Read(path).Manifest.TemplateId);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void UnsupportedDocumentTypeUnknownFieldAndNewerAppAreErrors()
    {
        // Three faults are planted: an unsupported document type, a minimum app version of 9.0
        // against a current 1.0, and a binding the field catalog lacks. The expected order puts
        // the manifest errors before the layout error.
        var (manifest, layout) = Template(PrintDocumentType.Report);
        manifest.MinimumAppVersion = "9.0";
        layout.Bands[0].Elements[0].Binding = "Party.Nickname";

        var result = _packages.Validate(manifest, layout, new PrintTemplateValidationOptions { CurrentAppVersion = new Version(1, 0) });

        Assert.False(result.IsValid);
        Assert.Equal(
            ["manifest.unsupportedDocumentType", "manifest.minimumAppVersion", "layout.unknownBinding"],
            result.Issues.Where(issue => issue.Severity == PrintTemplateIssueSeverity.Error).Select(issue => issue.Code));
    }

    [Fact]
    public void ElementBelowItsBandIsOnlyAWarning()
    {
        var (manifest, layout) = Template(PrintDocumentType.SalesInvoice);
        // A top of 58 mm leaves the element only 2 mm inside its 60 mm band. Reaching past the
        // band bottom gives a warning, but the template stays valid.
        layout.Bands[0].Elements[0].TopMm = 58;

        var result = _packages.Validate(manifest, layout, null);

        Assert.True(result.IsValid);
        Assert.Contains(result.Issues, issue => issue.Code == "layout.elementOverflow");
    }

    [Fact]
    public void PackageWithEscapingPathOrTooManyEntriesIsRefused()
    {
        var escaping = Path.Combine(_folder, "escaping.ptprint");
        // An entry name starting with "../" points outside the package. Validate reports it and
        // Read throws instead of loading it.
        using (var archive = ZipFile.Open(escaping, ZipArchiveMode.Create))
            archive.CreateEntry("../manifest.json");
        Assert.Contains(_packages.Validate(escaping).Issues, issue => issue.Code == "package.unsafePath");
        Assert.Throws<InvalidDataException>(() => _packages.Read(escaping));

        var (manifest, layout) = Template(PrintDocumentType.SalesInvoice);
        var crowded = Path.Combine(_folder, "crowded.ptprint");
        _packages.Write(crowded, manifest, layout, new Dictionary<string, byte[]> { ["a.png"] = [1], ["b.png"] = [2] });
        // With two assets added, the package holds more entries than the limit of three set here.
        // Assert.Single requires the count issue to be the only issue reported.
        var result = _packages.Validate(crowded, new PrintTemplateValidationOptions { MaximumEntryCount = 3 });
        Assert.Equal("package.tooManyEntries", Assert.Single(result.Issues).Code);
    }
}
