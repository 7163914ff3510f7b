/*
 * Builds an editable duplicate of a print template that shares no mutable objects with its source.
 * The manifest and layout are deep-copied by serializing and deserializing them with the shared
 * template JSON options. The copied manifest then gets a new identity and fresh metadata, and
 * every asset byte array is cloned. The package overload unpacks its parts and passes them to the
 * parts overload.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

/// <summary>
/// Duplicated template working state.
/// </summary>
public sealed record PrintStudioEditableCopy(
    PrintTemplateManifest Manifest,
    PrintTemplateLayout Layout,
    IReadOnlyDictionary<string, byte[]> Assets);

/// <summary>
/// Duplicates a template without changing a template already in use.
/// </summary>
public static class PrintStudioTemplateCopy
{
    /// <summary>
    /// Copies a template package.
    /// </summary>
    public static PrintStudioEditableCopy Create(PrintTemplatePackage source)
    {
        ArgumentNullException.ThrowIfNull(source);
        return Create(source.Manifest, source.Layout, source.Assets);
    }

    /// <summary>
    /// Copies a template from its parts; every duplicate receives a new identity.
    /// </summary>
    public static PrintStudioEditableCopy Create(
        PrintTemplateManifest sourceManifest,
        PrintTemplateLayout sourceLayout,
        IReadOnlyDictionary<string, byte[]> sourceAssets)
    {
        ArgumentNullException.ThrowIfNull(sourceManifest);
        ArgumentNullException.ThrowIfNull(sourceLayout);
        ArgumentNullException.ThrowIfNull(sourceAssets);

        var options = PrintTemplateJson.CreateOptions(false);
        // The JSON round trip creates new objects, so edits to the copy cannot reach the source; a
        // null result throws InvalidDataException.
        var manifest = JsonSerializer.Deserialize<PrintTemplateManifest>(
                JsonSerializer.Serialize(sourceManifest, options),
                options)
            ?? throw new InvalidDataException("Cannot copy the template manifest.");
        var layout = JsonSerializer.Deserialize<PrintTemplateLayout>(
                JsonSerializer.Serialize(sourceLayout, options),
                options)
            ?? throw new InvalidDataException("Cannot copy the template layout.");

        manifest.TemplateId = Guid.NewGuid();
        manifest.TemplateVersion = 1;
        // Trim runs before the suffix is added, so "Invoice  " becomes "Invoice Copy".
        manifest.Name = sourceManifest.Name.Trim() + " Copy";
        manifest.Author = Environment.UserName;
        manifest.CreatedAtUtc = DateTimeOffset.UtcNow;
        // Both timestamps take the single value read on the line above, so they are exactly equal.
        manifest.UpdatedAtUtc = manifest.CreatedAtUtc;

        // ToArray gives each asset its own byte array. Keys are compared ignoring case, so source
        // keys such as "Logo.png" and "logo.png" make ToDictionary throw ArgumentException.
        var assets = sourceAssets.ToDictionary(
            pair => pair.Key,
            pair => pair.Value.ToArray(),
            StringComparer.OrdinalIgnoreCase);

        return new PrintStudioEditableCopy(manifest, layout, assets);
    }
}
