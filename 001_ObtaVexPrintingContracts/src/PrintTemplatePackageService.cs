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
        // A temporary file left by an earlier failed save would make Create refuse this one.
        File.Delete(temporaryPath);
        try
        {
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
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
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
            result.AddError("package.tooLarge", "The template package is larger than allowed.", packagePath);
            return null;
        }

        using var archive = ZipFile.OpenRead(packagePath);
        if (archive.Entries.Count > options.MaximumEntryCount)
        {
            result.AddError("package.tooManyEntries", "The template package holds too many files.", packagePath);
            return null;
        }
        if (archive.Entries.Sum(entry => entry.Length) > options.MaximumExpandedBytes)
        {
            result.AddError("package.expandedTooLarge", "The template package expands beyond the allowed size.", packagePath);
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
                result.AddError("package.unsafePath", "The template package holds a file outside its folder.", name);
                return null;
            }
            if (name.Equals(ManifestEntry, StringComparison.OrdinalIgnoreCase)) manifestBytes = ReadEntry(entry);
            else if (name.Equals(LayoutEntry, StringComparison.OrdinalIgnoreCase)) layoutBytes = ReadEntry(entry);
            else if (name.Equals(ThumbnailEntry, StringComparison.OrdinalIgnoreCase)) thumbnail = ReadEntry(entry);
            else if (name.StartsWith(AssetFolder, StringComparison.OrdinalIgnoreCase)) assets[name] = ReadEntry(entry);
            else result.AddWarning("package.unknownEntry", "The template package holds a file that is not used.", name);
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
        // Codes and locations ("Band/Element/Columns/Header") are the ones PrintStudio's check list
        // navigates by.
        if (manifest.PackageType != PrintTemplateManifest.ExpectedPackageType)
            result.AddError("manifest.packageType", "This file is not an ObtaVex print template.");
        if (manifest.PackageVersion < 1 || manifest.PackageVersion > options.MaximumSupportedPackageVersion)
            result.AddError("manifest.packageVersion", "The template package version is not supported.");
        if (manifest.DataContractVersion < 1 || manifest.DataContractVersion > options.MaximumSupportedDataContractVersion)
            result.AddError("manifest.dataContractVersion", "The template needs a newer bill data contract.");
        if (manifest.TemplateId == Guid.Empty)
            result.AddError("manifest.templateId", "The template has no ID.");
        if (manifest.TemplateVersion < 1)
            result.AddError("manifest.templateVersion", "The template version must be 1 or more.");
        if (string.IsNullOrWhiteSpace(manifest.Name))
            result.AddError("manifest.name", "The template has no name.");
        if (manifest.DocumentTypes.Count == 0)
            result.AddError("manifest.documentTypes", "The template names no document type.");
        if (manifest.DocumentTypes.Distinct().Count() != manifest.DocumentTypes.Count)
            result.AddError("manifest.duplicateDocumentType", "A document type is named twice.");
        foreach (var documentType in manifest.DocumentTypes.Where(type => !options.SupportedDocumentTypes.Contains(type)).Distinct())
            result.AddError("manifest.unsupportedDocumentType", $"Document type {documentType} is not supported.");
        if (manifest.MinimumAppVersion is { Length: > 0 } minimum)
        {
            if (!Version.TryParse(minimum, out var required))
                result.AddError("manifest.minimumAppVersion", "The minimum application version is not a version.");
            else if (options.CurrentAppVersion is not null && required > options.CurrentAppVersion)
                result.AddError("manifest.minimumAppVersion", $"The template needs ObtaVex {required} or later.");
        }
        var page = manifest.Page;
        if (page.Size == PrintPaperSize.Custom && (page.CustomWidthMm is not > 0 || page.CustomHeightMm is not > 0))
            result.AddError("manifest.customPageSize", "A custom page needs a width and a height.");
        foreach (var (side, margin) in new[] { ("left", page.MarginLeftMm), ("top", page.MarginTopMm), ("right", page.MarginRightMm), ("bottom", page.MarginBottomMm) })
            if (margin < 0)
                result.AddError("manifest.margin", $"The {side} margin cannot be negative.");

        if (layout.SchemaVersion < 1 || layout.SchemaVersion > PrintTemplateLayout.CurrentSchemaVersion)
            result.AddError("layout.schemaVersion", "The layout schema version is not supported.");
        if (layout.Bands.Count == 0)
            result.AddError("layout.bands", "The layout has no band.");
        foreach (var band in layout.Bands)
        {
            if (band.HeightMm <= 0)
                result.AddError("layout.bandHeight", "A band's height must be above zero.", band.Name);
            foreach (var element in band.Elements)
            {
                var location = $"{band.Name}/{element.Name}";
                if (element.WidthMm < 0 || element.HeightMm < 0 || element.LeftMm < 0 || element.TopMm < 0)
                    result.AddError("layout.elementBounds", "An element's position and size cannot be negative.", location);
                else if (element.TopMm + element.HeightMm > band.HeightMm)
                    result.AddWarning("layout.elementOverflow", "The element reaches below its band.", location);
                if (!string.IsNullOrWhiteSpace(element.Binding) && !PrintFieldCatalog.ContainsBillField(element.Binding))
                    result.AddError("layout.unknownBinding", $"Unknown field '{element.Binding}'.", location);
                if (element.Type != PrintElementType.Table)
                    continue;
                if (element.Columns.Count == 0)
                    result.AddError("layout.tableColumns", "A table needs at least one column.", location);
                foreach (var column in element.Columns)
                {
                    var columnLocation = $"{location}/Columns/{column.Header}";
                    if (!string.IsNullOrWhiteSpace(column.Binding) && !PrintFieldCatalog.ContainsBillField(column.Binding))
                        result.AddError("layout.unknownColumnBinding", $"Unknown field '{column.Binding}'.", columnLocation);
                    if (column.Visible && column.WidthMm <= 0)
                        result.AddError("layout.tableColumnWidth", "A column's width must be above zero.", columnLocation);
                }
                if (element.Columns.Where(column => column.Visible).Sum(column => column.WidthMm) > element.WidthMm)
                    result.AddWarning("layout.tableWidth", "The columns are wider than their table.", location);
            }
            if (assets is null)
                continue;
            foreach (var element in band.Elements.Where(element => element.Type == PrintElementType.Image && string.IsNullOrWhiteSpace(element.Binding)))
            {
                if (element.Properties.TryGetValue("asset", out var asset) && asset.ValueKind == JsonValueKind.String
                    && asset.GetString() is { } path
                    && !assets.ContainsKey(path.StartsWith(AssetFolder, StringComparison.OrdinalIgnoreCase) ? path : AssetFolder + path))
                    result.AddError("layout.missingAsset", $"The image '{path}' is not in the package.", $"{band.Name}/{element.Name}");
            }
        }
    }
}
