namespace ObtaVex.Services;

/// <summary>Shared shortcut hints for transaction lists and entry windows.</summary>
public static class TransactionListShortcutHints
{
    /// <summary>Status bar on list grids.</summary>
    public const string ListGrid =
        "F2=New | Enter/F3=Edit | →=Items | Ctrl+P=Print | Ctrl+Shift+P=Preview | F8=Postings";

    /// <summary>Hints for entry windows.</summary>
    public const string EntryWithHistory =
        "Ctrl+P=Print | Ctrl+Shift+P=Preview | F6=History | F8=Postings | F1=Help";

    public static string AppendListHints(string message, bool includePostings = true)
    {
        // With includePostings false the message comes back unchanged, without any list hints.
        if (!includePostings)
            return message;

        return $"{message} | {ListGrid}";
    }
}
