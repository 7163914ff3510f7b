using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Opens, validates and writes print template packages: a zip holding manifest.json, layout.json,
/// an optional thumbnail.png and the files under assets/.
/// </summary>
public sealed class PrintTemplatePackageService
{
    public const string ManifestEntry = "manifest.json";
    public const string LayoutEntry = "layout.json";
    public const string ThumbnailEntry = "thumbnail.png";
    public const string AssetFolder = "assets/";

    public PrintTemplateValidationResult Validate(string packagePath, PrintTemplateValidationOptions? options = null)
    {
        var result = new PrintTemplateValidationResult();
        try
        {
            var opened = Open(packagePath, options ?? new PrintTemplateValidationOptions(), result);
            if (opened is not null)
                Check(opened.Value.Manifest, opened.Value.Layout, opened.Value.Assets, options, result);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            result.AddError("package.unreadable", exception.Message, packagePath);
        }
        return result;
    }

    public PrintTemplateValidationResult Validate(PrintTemplateManifest manifest, PrintTemplateLayout layout, PrintTemplateValidationOptions? options)
    {
        var result = new PrintTemplateValidationResult();
        Check(manifest, layout, null, options, result);
        return result;
    }

    /// <summary>Opens a package that passes validation; any error is thrown as InvalidDataException.</summary>
    public PrintTemplatePackage Read(string packagePath, PrintTemplateValidationOptions? options = null)
    {
        options ??= new PrintTemplateValidationOptions();
        var result = new PrintTemplateValidationResult();
        var opened = Open(packagePath, options, result);
        if (opened is not null)
            Check(opened.Value.Manifest, opened.Value.Layout, opened.Value.Assets, options, result);
        if (opened is null || !result.IsValid)
            throw new InvalidDataException(string.Join("; ", result.Issues
                .Where(issue => issue.Severity == PrintTemplateIssueSeverity.Error)
                .Select(issue => issue.Message)));
        return new PrintTemplatePackage
        {
            Manifest = opened.Value.Manifest,
            Layout = opened.Value.Layout,
            Assets = opened.Value.Assets,
            Thumbnail = opened.Value.Thumbnail,
            PackagePath = Path.GetFullPath(packagePath),
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath)))
        };
    }

    public void Write(
        string packagePath,
        PrintTemplateManifest manifest,
        PrintTemplateLayout layout,
        IReadOnlyDictionary<string, byte[]>? assets = null,
        byte[]? thumbnail = null)
    {
        var json = PrintTemplateJson.CreateOptions(writeIndented: true);
        var temporaryPath = packagePath + ".tmp";
        using (var archive = ZipFile.Open(temporaryPath, ZipArchiveMode.Create))
        {
            WriteEntry(archive, ManifestEntry, JsonSerializer.SerializeToUtf8Bytes(manifest, json));
            WriteEntry(archive, LayoutEntry, JsonSerializer.SerializeToUtf8Bytes(layout, json));
            if (thumbnail is { Length: > 0 })
                WriteEntry(archive, ThumbnailEntry, thumbnail);
            foreach (var asset in assets ?? new Dictionary<string, byte[]>())
                WriteEntry(archive, asset.Key.StartsWith(AssetFolder, StringComparison.OrdinalIgnoreCase) ? asset.Key : AssetFolder + asset.Key, asset.Value);
        }
        File.Move(temporaryPath, packagePath, overwrite: true);
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
    {
        using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        stream.Write(bytes);
    }

    private static (PrintTemplateManifest Manifest, PrintTemplateLayout Layout, Dictionary<string, byte[]> Assets, byte[]? Thumbnail)? Open(
        string packagePath,
        PrintTemplateValidationOptions options,
        PrintTemplateValidationResult result)
    {
        var file = new FileInfo(packagePath);
        if (!file.Exists)
        {
            result.AddError("package.missing", "The template package was not found.", packagePath);
            return null;
        }
        if (file.Length > options.MaximumPackageBytes)
        {
            result.AddError("package.too-large", "The template package is larger than allowed.", packagePath);
            return null;
        }

        using var archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count > options.MaximumEntryCount)
        {
            result.AddError("package.too-many-entries", "The template package holds too many files.", packagePath);
            return null;
        }
        if (archive.Entries.Sum(entry => entry.Length) > options.MaximumExpandedBytes)
        {
            result.AddError("package.expanded-too-large", "The template package expands beyond the allowed size.", packagePath);
            return null;
        }

        byte[]? manifestBytes = null, layoutBytes = null, thumbnail = null;
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (name.EndsWith('/'))
                continue;
            if (name.StartsWith('/') || name.Split('/').Contains(".."))
            {
                result.AddError("package.unsafe-path", "The template package holds a file outside its folder.", name);
                return null;
            }
            if (name.Equals(ManifestEntry, StringComparison.OrdinalIgnoreCase)) manifestBytes = ReadEntry(entry);
            else if (name.Equals(LayoutEntry, StringComparison.OrdinalIgnoreCase)) layoutBytes = ReadEntry(entry);
            else if (name.Equals(ThumbnailEntry, StringComparison.OrdinalIgnoreCase)) thumbnail = ReadEntry(entry);
            else if (name.StartsWith(AssetFolder, StringComparison.OrdinalIgnoreCase)) assets[name] = ReadEntry(entry);
            else result.AddWarning("package.unknown-entry", "The template package holds a file that is not used.", name);
        }

        if (manifestBytes is null || layoutBytes is null)
        {
            result.AddError("package.incomplete", "The template package has no manifest.json or layout.json.", packagePath);
            return null;
        }
        var json = PrintTemplateJson.CreateOptions();
        var manifest = JsonSerializer.Deserialize<PrintTemplateManifest>(manifestBytes, json);
        var layout = JsonSerializer.Deserialize<PrintTemplateLayout>(layoutBytes, json);
        if (manifest is null || layout is null)
        {
            result.AddError("package.empty", "The template package's manifest or layout is empty.", packagePath);
            return null;
        }
        return (manifest, layout, assets, thumbnail);
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    private static void Check(
        PrintTemplateManifest manifest,
        PrintTemplateLayout layout,
        IReadOnlyDictionary<string, byte[]>? assets,
        PrintTemplateValidationOptions? options,
        PrintTemplateValidationResult result)
    {
        options ??= new PrintTemplateValidationOptions();
        if (manifest.PackageType != PrintTemplateManifest.ExpectedPackageType)
            result.AddError("manifest.package-type", "This file is not an ObtaVex print template.", "manifest.packageType");
        if (manifest.PackageVersion < 1 || manifest.PackageVersion > options.MaximumSupportedPackageVersion)
            result.AddError("manifest.package-version", "The template package version is not supported.", "manifest.packageVersion");
        if (manifest.DataContractVersion < 1 || manifest.DataContractVersion > options.MaximumSupportedDataContractVersion)
            result.AddError("manifest.data-version", "The template needs a newer bill data contract.", "manifest.dataContractVersion");
        if (manifest.TemplateId == Guid.Empty)
            result.AddError("manifest.template-id", "The template has no ID.", "manifest.templateId");
        if (manifest.TemplateVersion < 1)
            result.AddError("manifest.template-version", "The template version must be 1 or more.", "manifest.templateVersion");
        if (string.IsNullOrWhiteSpace(manifest.Name))
            result.AddError("manifest.name", "The template has no name.", "manifest.name");
        if (manifest.DocumentTypes.Count == 0)
            result.AddError("manifest.document-types", "The template names no document type.", "manifest.documentTypes");
        foreach (var documentType in manifest.DocumentTypes.Where(type => !options.SupportedDocumentTypes.Contains(type)))
            result.AddError("manifest.document-type", $"Document type {documentType} is not supported.", "manifest.documentTypes");
        if (manifest.MinimumAppVersion is { Length: > 0 } minimum)
        {
            if (!Version.TryParse(minimum, out var required))
                result.AddError("manifest.minimum-app-version", "The minimum application version is not a version.", "manifest.minimumAppVersion");
            else if (options.CurrentAppVersion is not null && required > options.CurrentAppVersion)
                result.AddError("manifest.minimum-app-version", $"The template needs ObtaVex {required} or later.", "manifest.minimumAppVersion");
        }
        var page = manifest.Page;
        if (page.Size == PrintPaperSize.Custom && (page.CustomWidthMm is not > 0 || page.CustomHeightMm is not > 0))
            result.AddError("page.custom-size", "A custom page needs a width and a height.", "manifest.page");
        if (page.MarginLeftMm < 0 || page.MarginTopMm < 0 || page.MarginRightMm < 0 || page.MarginBottomMm < 0)
            result.AddError("page.margin", "Page margins cannot be negative.", "manifest.page");

        if (layout.SchemaVersion < 1 || layout.SchemaVersion > PrintTemplateLayout.CurrentSchemaVersion)
            result.AddError("layout.schema-version", "The layout schema version is not supported.", "layout.schemaVersion");
        if (layout.Bands.Count == 0)
            result.AddError("layout.bands", "The layout has no band.", "layout.bands");
        foreach (var band in layout.Bands)
        {
            var bandLocation = $"band '{band.Name}'";
            if (band.HeightMm <= 0)
                result.AddError("band.height", "A band's height must be above zero.", bandLocation);
            foreach (var element in band.Elements)
            {
                var location = $"{bandLocation} / element '{element.Name}'";
                if (element.WidthMm < 0 || element.HeightMm < 0 || element.LeftMm < 0 || element.TopMm < 0)
                    result.AddError("element.geometry", "An element's position and size cannot be negative.", location);
                else if (element.TopMm + element.HeightMm > band.HeightMm)
                    result.AddWarning("element.outside-band", "The element reaches below its band.", location);
                if (!string.IsNullOrWhiteSpace(element.Binding) && !PrintFieldCatalog.ContainsBillField(element.Binding))
                    result.AddError("element.binding", $"Unknown field '{element.Binding}'.", location);
                foreach (var column in element.Columns.Where(column => !string.IsNullOrWhiteSpace(column.Binding) && !PrintFieldCatalog.ContainsBillField(column.Binding)))
                    result.AddError("column.binding", $"Unknown field '{column.Binding}'.", $"{location} / column '{column.Header}'");
                if (element.Type == PrintElementType.Table && element.Columns.Count == 0)
                    result.AddError("element.table-columns", "A table needs at least one column.", location);
                if (assets is not null && element.Type == PrintElementType.Image && string.IsNullOrWhiteSpace(element.Binding)
                    && element.Properties.TryGetValue("asset", out var asset) && asset.ValueKind == JsonValueKind.String)
                {
                    var path = asset.GetString()!;
                    if (!assets.ContainsKey(path.StartsWith(AssetFolder, StringComparison.OrdinalIgnoreCase) ? path : AssetFolder + path))
                        result.AddError("element.asset", $"The image '{path}' is not in the package.", location);
                }
            }
        }
    }
}
