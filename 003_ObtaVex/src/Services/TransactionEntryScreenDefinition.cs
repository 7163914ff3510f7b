namespace ObtaVex.Services;

/// <summary>
/// Describes a transaction entry screen: key, label, entry profile and linked document type.
/// </summary>
public sealed class TransactionEntryScreenDefinition
{
    /// <summary>
    /// Key is the screen key used to look up settings and print, export and message routing.
    /// </summary>
    public required string Key { get; init; }
    public required string Label { get; init; }
    public required TransactionEntryProfile Profile { get; init; }
    public Models.DocumentType? LinkedDocumentType { get; init; }
}
