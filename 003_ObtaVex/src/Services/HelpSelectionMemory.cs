/*
 * Remembers the last selected record ID for each selection key. The IDs are kept in a process-wide
 * dictionary and in one JSON file per key under the project's Config folder. Get checks the
 * dictionary first and falls back to the file, caching what it reads. Set updates both. A single
 * lock serialises dictionary and file access, and I/O or parse failures are silently ignored.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// Session- and disk-backed selection memory for help launchers and filter refresh paths.
/// </summary>
public static class HelpSelectionMemory
{
    /// <summary>
    /// Keys compare case-insensitively in memory.
    /// </summary>
    private static readonly Dictionary<string, int> Session =
        new(System.StringComparer.OrdinalIgnoreCase);

    private static readonly object Lock = new();

    public static int? Get(string selectionKey)
    {
        if (string.IsNullOrWhiteSpace(selectionKey))
            return null;

        lock (Lock)
        {
            if (Session.TryGetValue(selectionKey, out var id))
                return id;

            return LoadFromDisk(selectionKey);
        }
    }

    public static void Set(string selectionKey, int id)
    {
        // Blank keys and IDs of zero or less are ignored, so stored IDs are always positive.
        if (string.IsNullOrWhiteSpace(selectionKey) || id <= 0)
            return;

        lock (Lock)
        {
            Session[selectionKey] = id;
            SaveToDisk(selectionKey, id);
        }
    }

    private static string GetFilePath(string selectionKey)
    {
        var configDir = Path.Combine(DatabaseService.GetProjectRootDirectory(), "Config");
        // The folder is created on every path lookup, including reads.
        Directory.CreateDirectory(configDir);
        // Only spaces are replaced, so "Sales Party" maps to HelpSelection_Sales_Party.json.
        var safeKey = selectionKey.Replace(' ', '_');
        return Path.Combine(configDir, $"HelpSelection_{safeKey}.json");
    }

    private static int? LoadFromDisk(string selectionKey)
    {
        try
        {
            var path = GetFilePath(selectionKey);
            if (!File.Exists(path))
                return null;

            var json = File.ReadAllText(path);
            var obj = JsonSerializer.Deserialize<JsonElement>(json);
            // Valid JSON that is not an object, such as an array, counts as nothing stored.
            if (obj.ValueKind is not JsonValueKind.Object)
                return null;

            // The property must exist, fit in an Int32 and be positive; anything else returns
            // null.
            if (obj.TryGetProperty("LastSelectedId", out var idProp) &&
                idProp.TryGetInt32(out var id) &&
                id > 0)
            {
                // This runs inside Get's lock, so caching here is serialised with Set.
                Session[selectionKey] = id;
                return id;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// The file is rewritten whole on each Set. A write failure leaves the session value in place,
    /// but it will not survive a restart.
    /// </summary>
    private static void SaveToDisk(string selectionKey, int id)
    {
        try
        {
            var path = GetFilePath(selectionKey);
            var json = JsonSerializer.Serialize(new { LastSelectedId = id, UpdatedAt = System.DateTime.UtcNow }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }
}
