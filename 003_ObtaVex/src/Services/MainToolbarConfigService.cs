using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>One persisted toolbar slot (built-in action or user-added shortcut).</summary>
public sealed class MainToolbarItemConfig
{
    public string Id { get; set; } = string.Empty;
    public bool Visible { get; set; } = true;
    public string? Label { get; set; }
    public string? Shortcut { get; set; }
    public int DisplayOrder { get; set; }
}

/// <summary>Persisted state for the main application toolbar.</summary>
public sealed class MainToolbarConfig
{
    public int DefaultsVersion { get; set; }
    public List<MainToolbarItemConfig> Items { get; set; } = [];
}

/// <summary>Metadata for a runtime-assignable main toolbar item.</summary>
public sealed class MainToolbarActionDefinition
{
    public string Id { get; init; } = string.Empty;
    public string DefaultLabel { get; init; } = string.Empty;
    public string? DefaultShortcut { get; init; }
    public string Category { get; init; } = "General";
    public bool IsSeparator => string.Equals(Id, "Separator", StringComparison.OrdinalIgnoreCase);
}
