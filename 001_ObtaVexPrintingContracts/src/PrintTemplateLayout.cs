using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObtaVex.Printing.Contracts;

/// <summary>
/// Canonical template model stored as JSON. Dimensions are
/// millimetres from the top-left corner so future designers can use any canvas
/// size without changing rendering contracts.
/// </summary>
public sealed class PrintTemplateLayout
{
    /// <summary>
    /// Written into each new layout; a stored layout keeps the version it was saved with.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public List<PrintLayoutBand> Bands { get; set; } = [];
}

public sealed class PrintLayoutBand
{
    /// <summary>
    /// A fresh Guid is made on construction, but a value read from JSON replaces it, so stored ids
    /// persist across loads.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public PrintBandType Type { get; set; }
    /// <summary>
    /// Heights and positions are millimetres from the band's top-left corner.
    /// </summary>
    public decimal HeightMm { get; set; } = 10;
    public bool RepeatOnEveryPage { get; set; }
    /// <summary>
    /// VisibleWhen is an optional condition string; null leaves the band visible.
    /// </summary>
    public string? VisibleWhen { get; set; }
    public List<PrintLayoutElement> Elements { get; set; } = [];
}

public sealed class PrintLayoutElement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public PrintElementType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal LeftMm { get; set; }
    public decimal TopMm { get; set; }
    public decimal WidthMm { get; set; } = 20;
    public decimal HeightMm { get; set; } = 5;
    public string? Text { get; set; }
    /// <summary>
    /// Binding holds a path from PrintFieldCatalog, while Text holds literal content.
    /// </summary>
    public string? Binding { get; set; }
    public string? VisibleWhen { get; set; }
    public string? Format { get; set; }
    public PrintElementStyle Style { get; set; } = new();
    public List<PrintTableColumn> Columns { get; set; } = [];
    /// <summary>
    /// Display-only settings that must survive a designer round-trip without
    /// becoming first-class schema properties for every experimental widget.
    /// </summary>
    public Dictionary<string, JsonElement> Properties { get; set; } = [];
}

public sealed class PrintElementStyle
{
    public string FontFamily { get; set; } = "Arial";
    public decimal FontSize { get; set; } = 8;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string Foreground { get; set; } = "#000000";
    public string? Background { get; set; }
    public string HorizontalAlignment { get; set; } = "Left";
    public string VerticalAlignment { get; set; } = "Center";
    /// <summary>
    /// Border colour defaults to black, but BorderWidth defaults to 0, so no border shows until a
    /// width is set.
    /// </summary>
    public string? BorderColor { get; set; } = "#000000";
    public decimal BorderWidth { get; set; }
    public decimal PaddingMm { get; set; } = 0.5m;
    public bool Wrap { get; set; } = true;
    public bool HideWhenEmpty { get; set; }
}

public sealed class PrintTableColumn
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Header { get; set; } = string.Empty;
    public string Binding { get; set; } = string.Empty;
    public decimal WidthMm { get; set; } = 15;
    public string HorizontalAlignment { get; set; } = "Left";
    public string? Format { get; set; }
    public bool Visible { get; set; } = true;
    // Per-column typography reproduces the legacy Crystal layout; empty/zero values inherit the item grid.
    public string FontFamily { get; set; } = string.Empty;
    /// <summary>
    /// Zero means inherit the item grid's font size, matching the empty FontFamily rule above.
    /// </summary>
    public decimal FontSize { get; set; }
    /// <summary>
    /// When true, a zero value prints as a blank cell.
    /// </summary>
    public bool BlankIfZero { get; set; }
    // -1 preserves the field's natural/configured precision; 0..4 is an explicit legacy override.
    public int DecimalPlaces { get; set; } = -1;
}
