/*
 * Keeps a process-wide map from a storage key to the last selected row id, so a list can reselect
 * that row after it reloads.
 */
namespace ObtaVex.Services;

/// <summary>Session memory for user-selected row persists after list refresh.</summary>
public static class MasterListSelectionMemory
{
    private static readonly Dictionary<string, int> LastSelectedIds = new();

    public static void SetLastSelected(string storageKey, int id)
    {
        // Blank keys and ids of zero or less are ignored, so only positive ids are stored; a
        // repeated key overwrites its earlier id.
        if (string.IsNullOrWhiteSpace(storageKey) || id <= 0)
            return;
        LastSelectedIds[storageKey] = id;
    }

    public static int? GetLastSelected(string storageKey)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
            return null;
        return LastSelectedIds.TryGetValue(storageKey, out var id) ? id : null;
    }
}
