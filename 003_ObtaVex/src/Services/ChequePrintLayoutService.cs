/*
 * Keeps cheque print layout settings in an indented JSON file under the project root's Config
 * folder. Load never throws: a missing file, an unreadable file or null JSON all give the default
 * settings. Save creates the folder, overwrites the file and lets any error escape.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class ChequePrintLayoutService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string GetConfigPath()
    {
        var root = DatabaseService.GetProjectRootDirectory();
        return Path.Combine(root, "Config", "ChequePrintLayout.json");
    }

    public static ChequePrintLayoutSettings Load()
    {
        try
        {
            var path = GetConfigPath();
            if (!File.Exists(path)) return ChequePrintLayoutSettings.Default;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<ChequePrintLayoutSettings>(json)
                ?? ChequePrintLayoutSettings.Default;
        }
        catch
        {
            return ChequePrintLayoutSettings.Default;
        }
    }

    public static void Save(ChequePrintLayoutSettings settings)
    {
        var path = GetConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
