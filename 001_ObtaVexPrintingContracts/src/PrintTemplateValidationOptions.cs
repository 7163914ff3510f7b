/*
 * Sets the size, entry-count and version limits for opening a package. By default the raw package
 * is capped at 10 MiB, expanded content at 25 MiB and entries at 256, and versions are accepted up
 * to the manifest's current ones.
 */
namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Resource and capability guards for opening an untrusted template package.
/// </summary>
public sealed class PrintTemplateValidationOptions
{
    public const long DefaultMaximumPackageBytes = 10L * 1024L * 1024L;
    public const long DefaultMaximumExpandedBytes = 25L * 1024L * 1024L;

    public long MaximumPackageBytes { get; init; } = DefaultMaximumPackageBytes;

    public long MaximumExpandedBytes { get; init; } = DefaultMaximumExpandedBytes;

    public int MaximumEntryCount { get; init; } = 256;

    public int MaximumSupportedPackageVersion { get; init; } =
        PrintTemplateManifest.CurrentPackageVersion;

    public int MaximumSupportedDataContractVersion { get; init; } =
        PrintTemplateManifest.CurrentDataContractVersion;

    /// <summary>
    /// Built from every enum value except Report, so any value added to the enum becomes supported
    /// by default.
    /// </summary>
    public IReadOnlySet<PrintDocumentType> SupportedDocumentTypes { get; init; } =
        Enum.GetValues<PrintDocumentType>()
            .Where(type => type != PrintDocumentType.Report)
            .ToHashSet();

    public Version? CurrentAppVersion { get; init; }
}
