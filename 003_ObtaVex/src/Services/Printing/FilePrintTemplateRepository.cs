/*
 * Keeps imported print-template packages in a storage directory, with a JSON catalogue that
 * records each installed version and the document types it is active for. Import validates and
 * reads a package, then copies it into a per-template folder and appends a catalogue entry.
 * SetActive and Deactivate change the active marks, and ResolveActive chooses and re-reads the
 * package to use for printing. Every catalogue read-modify-write runs under one lock, and each
 * stored package is checked against the SHA-256 recorded at import before it is activated or
 * returned.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.Services.Printing;

public sealed class FilePrintTemplateRepository : IPrintTemplateRepository
{
    private const string CatalogFileName = "catalog.json";

    /// <summary>
    /// Supplies validation and reading of package files; it is called with _validationOptions on
    /// every use.
    /// </summary>
    private readonly PrintTemplatePackageService _packages;
    /// <summary>
    /// Carries the application version given at construction into each Validate and Read call.
    /// </summary>
    private readonly PrintTemplateValidationOptions _validationOptions;
    /// <summary>
    /// Serialises catalogue loads and saves within this instance, so two updates cannot both load
    /// the same catalogue and one overwrite the other.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Default store: a "PrintTemplates" folder under the application data directory, validated
    /// against this assembly's version.
    /// </summary>
    public FilePrintTemplateRepository(PrintTemplatePackageService packages)
        : this(
            packages,
            Path.Combine(AppPaths.GetApplicationDataDirectory(), "PrintTemplates"),
            typeof(FilePrintTemplateRepository).Assembly.GetName().Version)
    {
    }

    private FilePrintTemplateRepository(
        PrintTemplatePackageService packages,
        string storageDirectory,
        Version? currentAppVersion)
    {
        _packages = packages ?? throw new ArgumentNullException(nameof(packages));
        // Normalised to a full path once, so relative catalogue paths and the escape check in
        // ResolvePackagePath share one base.
        StorageDirectory = Path.GetFullPath(storageDirectory);
        Directory.CreateDirectory(StorageDirectory);
        _validationOptions = new PrintTemplateValidationOptions { CurrentAppVersion = currentAppVersion };
    }

    public string StorageDirectory { get; }

    /// <summary>
    /// Builds a repository over any directory; when no version is passed, CurrentAppVersion is
    /// null.
    /// </summary>
    public static FilePrintTemplateRepository CreateForDirectory(
        PrintTemplatePackageService packages,
        string storageDirectory,
        Version? currentAppVersion = null)
    {
        return new FilePrintTemplateRepository(packages, storageDirectory, currentAppVersion);
    }

    public IReadOnlyList<InstalledPrintTemplate> GetInstalledTemplates()
    {
        lock (_sync)
        {
            // Sorted by name, then newest version first; each entry is passed through Clone so its
            // lists are separate copies.
            return LoadCatalog()
                .OrderBy(template => template.Name)
                .ThenByDescending(template => template.TemplateVersion)
                .Select(Clone)
                .ToList();
        }
    }

    public PrintTemplateImportResult Import(string packagePath)
    {
        // Validation and reading happen outside the lock; only the catalogue check and update
        // below need it.
        PrintTemplateValidationResult validation = _packages.Validate(packagePath, _validationOptions);
        if (!validation.IsValid)
        {
            return new PrintTemplateImportResult
            {
                Success = false,
                Issues = validation.Issues,
                ErrorMessage = "Template package validation failed."
            };
        }

        PrintTemplatePackage package;
        // Read can still fail after validation passed, for example if the file changes in between;
        // these three exception types become a failed result, and any other exception propagates.
        try
        {
            package = _packages.Read(packagePath, _validationOptions);
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is InvalidDataException ||
            exception is UnauthorizedAccessException)
        {
            return new PrintTemplateImportResult
            {
                Success = false,
                Issues = validation.Issues,
                ErrorMessage = exception.Message
            };
        }

        lock (_sync)
        {
            // forUpdate makes an unreadable catalogue throw here instead of loading as empty, so
            // the save below cannot replace existing entries with this single one.
            List<InstalledPrintTemplate> catalog = LoadCatalog(forUpdate: true);
            InstalledPrintTemplate? existing = catalog.FirstOrDefault(item =>
                item.TemplateId.Equals(package.Manifest.TemplateId) &&
                item.TemplateVersion == package.Manifest.TemplateVersion);
            // The same ID and version may be imported again only with identical content. A
            // matching hash, compared without regard to hex letter case, reports success with
            // AlreadyInstalled and copies nothing.
            if (existing is not null)
            {
                if (!string.Equals(existing.Sha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return new PrintTemplateImportResult
                    {
                        Success = false,
                        Issues = validation.Issues,
                        ErrorMessage = "This template ID and version are already installed with different content. " +
                                       "Increase the template version before importing."
                    };
                }

                return new PrintTemplateImportResult
                {
                    Success = true,
                    AlreadyInstalled = true,
                    Template = Clone(existing),
                    Issues = validation.Issues
                };
            }

            // Each template ID gets its own folder, named by the GUID in "N" format (32 hex
            // digits, no hyphens); version 3 is stored there as "v3.ptprint".
            string templateDirectory = Path.Combine(
                StorageDirectory,
                package.Manifest.TemplateId.ToString("N"));
            Directory.CreateDirectory(templateDirectory);
            string packageFileName = $"v{package.Manifest.TemplateVersion}.ptprint";
            string destinationPath = Path.Combine(templateDirectory, packageFileName);
            // overwrite: false makes the copy throw instead of replacing a file that is already at
            // this path.
            File.Copy(package.PackagePath, destinationPath, overwrite: false);

            // ActiveFor starts empty; a newly imported version is active for nothing until
            // SetActive is called.
            var installed = new InstalledPrintTemplate
            {
                TemplateId = package.Manifest.TemplateId,
                TemplateVersion = package.Manifest.TemplateVersion,
                Name = package.Manifest.Name.Trim(),
                Description = package.Manifest.Description.Trim(),
                DocumentTypes = package.Manifest.DocumentTypes.ToList(),
                TradeMode = package.Manifest.TradeMode,
                RelativePackagePath = Path.GetRelativePath(StorageDirectory, destinationPath),
                Sha256 = package.Sha256,
                ImportedAtUtc = DateTimeOffset.UtcNow
            };
            catalog.Add(installed);
            try
            {
                SaveCatalog(catalog);
            }
            catch
            {
                // If the catalogue cannot be saved, the copied package is removed so no file is
                // left without an entry, and the original exception is rethrown.
                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                throw;
            }

            return new PrintTemplateImportResult
            {
                Success = true,
                Template = Clone(installed),
                Issues = validation.Issues
            };
        }
    }

    /// <summary>
    /// Marks one installed version as the active template for a document type. It throws if the
    /// version is not installed, does not list that document type, or its stored file no longer has
    /// the hash recorded at import.
    /// </summary>
    public void SetActive(Guid templateId, int templateVersion, PrintDocumentType documentType)
    {
        lock (_sync)
        {
            List<InstalledPrintTemplate> catalog = LoadCatalog();
            InstalledPrintTemplate installed = catalog.FirstOrDefault(item =>
                       item.TemplateId == templateId && item.TemplateVersion == templateVersion)
                   ?? throw new InvalidOperationException("The selected template version is not installed.");

            if (!installed.DocumentTypes.Contains(documentType))
            {
                throw new InvalidOperationException(
                    $"Template does not support {documentType}.");
            }

            // Unlike ResolveActive, read failures are not caught here and reach the caller.
            PrintTemplatePackage package = _packages.Read(
                ResolvePackagePath(installed.RelativePackagePath),
                _validationOptions);
            if (!string.Equals(package.Sha256, installed.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Template package content has changed since import and cannot be activated.");
            }

            // A document type is active on at most one catalogue entry per trade mode. Clearing it
            // from entries of the same trade mode before adding keeps that rule, and also stops a
            // repeated SetActive from adding it twice.
            foreach (InstalledPrintTemplate item in catalog)
            {
                item.ActiveFor.RemoveAll(type => type == documentType && item.TradeMode == installed.TradeMode);
            }

            installed.ActiveFor.Add(documentType);
            SaveCatalog(catalog);
        }
    }

    /// <summary>
    /// Clears the document type from every entry, whatever its trade mode, and writes the catalogue
    /// only when something was actually removed.
    /// </summary>
    public void Deactivate(PrintDocumentType documentType)
    {
        lock (_sync)
        {
            List<InstalledPrintTemplate> catalog = LoadCatalog();
            bool changed = false;
            foreach (InstalledPrintTemplate installed in catalog)
            {
                changed |= installed.ActiveFor.RemoveAll(type => type == documentType) > 0;
            }

            if (changed)
            {
                SaveCatalog(catalog);
            }
        }
    }

    /// <summary>
    /// Returns null when nothing is active or the chosen package cannot be used; callers get no
    /// exception for a missing, unreadable or altered file.
    /// </summary>
    public PrintTemplatePackage? ResolveActive(PrintDocumentType documentType, PrintTradeMode tradeMode)
    {
        lock (_sync)
        {
            // Entries of the requested trade mode or of Any qualify. Sorting on the boolean puts
            // exact matches first, then higher versions; for example, an Any entry at version 3
            // and an exact-match entry at version 1 give the version 1 entry.
            InstalledPrintTemplate? installed = LoadCatalog()
                .Where(item => item.ActiveFor.Contains(documentType))
                .Where(item => item.TradeMode == PrintTradeMode.Any || item.TradeMode == tradeMode)
                .OrderByDescending(item => item.TradeMode == tradeMode)
                .ThenByDescending(item => item.TemplateVersion)
                .FirstOrDefault();
            if (installed is null)
            {
                return null;
            }

            string packagePath = ResolvePackagePath(installed.RelativePackagePath);
            try
            {
                var package = _packages.Read(packagePath, _validationOptions);
                // Content changed since import gives null instead of the package.
                return string.Equals(package.Sha256, installed.Sha256, StringComparison.OrdinalIgnoreCase)
                    ? package
                    : null;
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is InvalidDataException ||
                exception is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Returns a fresh list on each call; a missing file, or JSON that deserialises to null, gives
    /// an empty list.
    /// </summary>
    private List<InstalledPrintTemplate> LoadCatalog(bool forUpdate = false)
    {
        string catalogPath = GetCatalogPath();
        if (!File.Exists(catalogPath))
        {
            return new List<InstalledPrintTemplate>();
        }

        try
        {
            string json = File.ReadAllText(catalogPath);
            return JsonSerializer.Deserialize<List<InstalledPrintTemplate>>(
                       json,
                       PrintTemplateJson.CreateOptions())
                   ?? new List<InstalledPrintTemplate>();
        }
        catch (Exception exception) when (
            !forUpdate && (
            exception is IOException ||
            exception is JsonException ||
            exception is UnauthorizedAccessException))
        {
            // An unreadable or malformed catalogue is treated as empty for reading. When the
            // caller is about to add to it, the error is passed on so existing entries are kept.
            return new List<InstalledPrintTemplate>();
        }
    }

    /// <summary>
    /// Writes a uniquely named temporary file and then moves it over the catalogue, so a failed
    /// write leaves the previous catalogue file as it was.
    /// </summary>
    private void SaveCatalog(List<InstalledPrintTemplate> catalog)
    {
        string catalogPath = GetCatalogPath();
        string temporaryPath = catalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(catalog, PrintTemplateJson.CreateOptions(writeIndented: true)));
            File.Move(temporaryPath, catalogPath, overwrite: true);
        }
        finally
        {
            // Only left behind when the write or the move failed; after a successful move the
            // temporary path no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Turns a catalogue-relative path into a full path and rejects empty, rooted, or escaping
    /// paths with InvalidDataException.
    /// </summary>
    private string ResolvePackagePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
        {
            throw new InvalidDataException("Template catalog contains an invalid package path.");
        }

        // The trailing separator keeps the prefix test from accepting a sibling folder: with base
        // "C:\data\PrintTemplates", a path under "C:\data\PrintTemplatesOld" would otherwise pass.
        string baseDirectory = Path.GetFullPath(StorageDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        // GetFullPath collapses ".." segments first, so "..\other\x.ptprint" resolves outside the
        // base and fails the check.
        string resolved = Path.GetFullPath(Path.Combine(StorageDirectory, relativePath));
        return resolved.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase)
            ? resolved
            : throw new InvalidDataException("Template catalog package path escapes the template directory.");
    }

    private string GetCatalogPath()
    {
        return Path.Combine(StorageDirectory, CatalogFileName);
    }

    /// <summary>
    /// Copies the entry and both of its lists, so callers of the public methods cannot change the
    /// lists of a loaded entry.
    /// </summary>
    private static InstalledPrintTemplate Clone(InstalledPrintTemplate source)
    {
        return new InstalledPrintTemplate
        {
            TemplateId = source.TemplateId,
            TemplateVersion = source.TemplateVersion,
            Name = source.Name,
            Description = source.Description,
            DocumentTypes = source.DocumentTypes.ToList(),
            TradeMode = source.TradeMode,
            RelativePackagePath = source.RelativePackagePath,
            Sha256 = source.Sha256,
            ImportedAtUtc = source.ImportedAtUtc,
            ActiveFor = source.ActiveFor.ToList()
        };
    }
}

/// <summary>
/// One catalogue entry, serialised into catalog.json; ActiveFor lists the document types this
/// version is currently selected for.
/// </summary>
public sealed class InstalledPrintTemplate
{
    public Guid TemplateId { get; set; }
    public int TemplateVersion { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<PrintDocumentType> DocumentTypes { get; set; } = new();
    public PrintTradeMode TradeMode { get; set; }
    public string RelativePackagePath { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public DateTimeOffset ImportedAtUtc { get; set; }
    public List<PrintDocumentType> ActiveFor { get; set; } = new();
}

/// <summary>
/// Outcome of Import. Issues carries the validation issues on every path that returns, including
/// failures after validation passed.
/// </summary>
public sealed class PrintTemplateImportResult
{
    public bool Success { get; init; }
    public bool AlreadyInstalled { get; init; }
    public InstalledPrintTemplate? Template { get; init; }
    public IReadOnlyList<PrintTemplateValidationIssue> Issues { get; init; } =
        Array.Empty<PrintTemplateValidationIssue>();
    public string? ErrorMessage { get; init; }
}
