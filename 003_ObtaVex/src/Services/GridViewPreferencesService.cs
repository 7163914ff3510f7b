using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Handles persistence and loading of grid view preferences (column visibility, order, widths)
/// </summary>
public static class GridViewPreferencesService
{
    private static string GetFilePath(string storageKey)
    {
        // One JSON file per storage key, so each screen restores its own layout. Keys must
        // therefore be unique and valid as part of a file name.
        var filePath = AppPaths.GetApplicationConfigFile($"{storageKey}_ViewPreferences.json");
        
        // Ensure the directory exists
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);
        
        return filePath;
    }

    /// <summary>
    /// Load saved view preferences from disk
    /// </summary>
    /// <param name="storageKey">The unique identifier for the grid (e.g., "SalesView", "PurchaseOrder")</param>
    /// <returns>The saved GridViewPreferences, or new default preferences if not found or unreadable</returns>
    public static GridViewPreferences Load(string storageKey)
    {
        // Any failure, including missing files, corrupt JSON or IO errors, yields defaults so a
        // bad preferences file can never block the screen from opening.
        try
        {
            var filePath = GetFilePath(storageKey);
            if (!File.Exists(filePath))
                return new GridViewPreferences();

            var json = File.ReadAllText(filePath);
            // A file containing the JSON literal null deserializes to null and is replaced with
            // defaults.
            return JsonSerializer.Deserialize<GridViewPreferences>(json) ?? new GridViewPreferences();
        }
        catch
        {
            return new GridViewPreferences();
        }
    }

    /// <summary>
    /// Save view preferences to disk
    /// </summary>
    /// <param name="storageKey">The unique identifier for the grid</param>
    /// <param name="preferences">The preferences to save</param>
    public static void Save(string storageKey, GridViewPreferences preferences)
    {
        // Errors are swallowed so closing a screen never fails because of preferences. A failed
        // write leaves the previous file or none at all.
        try
        {
            var json = JsonSerializer.Serialize(preferences, new JsonSerializerOptions 
            { 
                WriteIndented = true 
            });
            // GetFilePath creates the directory first, so the first save on a fresh install does
            // not throw.
            File.WriteAllText(GetFilePath(storageKey), json);
        }
        catch
        {
            // Silently fail - preferences won't be saved but app continues working
        }
    }
}
