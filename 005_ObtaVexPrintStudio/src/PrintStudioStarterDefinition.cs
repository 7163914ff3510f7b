/*
 * A starter format choice: Create builds a fresh manifest and layout, and lists show DisplayName.
 */
using System;
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public sealed record PrintStudioStarterDefinition(
    string Key,
    string DisplayName,
    string Description,
    Func<(PrintTemplateManifest Manifest, PrintTemplateLayout Layout)> Create)
{
    public override string ToString() => DisplayName;
}
