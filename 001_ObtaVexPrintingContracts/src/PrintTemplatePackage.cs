namespace ObtaVex.Printing.Contracts;

/// <summary>
/// An installable print template after safe opening and structural validation.
/// </summary>
public sealed class PrintTemplatePackage
{
    public required PrintTemplateManifest Manifest { get; init; }

    public required PrintTemplateLayout Layout { get; init; }

    /// <summary>
    /// Asset lookups ignore case, so two asset names differing only in case resolve to the same
    /// entry.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> Assets { get; init; } =
        new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    public byte[]? Thumbnail { get; init; }

    public required string PackagePath { get; init; }

    /// <summary>
    /// Hash of the package file, carried with the opened package so an installed template can be
    /// matched to its exact bytes.
    /// </summary>
    public required string Sha256 { get; init; }
}
