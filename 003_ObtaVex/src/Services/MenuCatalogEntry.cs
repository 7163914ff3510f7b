using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Catalog entry pairing a flat <see cref="MenuItem"/> with its
/// breadcrumb path (e.g. "Products &gt; Loyalty Cards").
/// </summary>
public sealed record MenuCatalogEntry(
    string Key,
    string DisplayPath,
    MenuItem MenuItem);
