namespace ObtaVex.Services;

/// <summary>Displayed in the transaction entry shortcut key browser.</summary>
public sealed class TransactionEntryShortcutItem(string action, string shortcut, string description)
{
    /// <summary>
    /// Immutable display row built from the constructor arguments.
    /// </summary>
    public string Action { get; } = action;
    public string Shortcut { get; } = shortcut;
    public string Description { get; } = description;
}
