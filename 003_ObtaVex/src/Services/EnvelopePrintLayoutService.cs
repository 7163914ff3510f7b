/*
 * Reads and writes the envelope layout settings as indented JSON in a Config folder under the
 * project root directory. Load returns the default settings when the file is missing, deserializes
 * to null or fails for any reason, and it replaces a missing ToOnly or ToAndFrom layout with a
 * newly created one. Save creates the folder when needed and overwrites the file.
 */
using System.IO;
using System.Text.Json;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class EnvelopePrintLayoutService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string GetConfigPath()
    {
        return Path.Combine(DatabaseService.GetProjectRootDirectory(), "Config", "EnvelopePrintLayout.json");
    }

    public static EnvelopePrintLayoutSettings Load()
    {
        try
        {
            var path = GetConfigPath();
            if (!File.Exists(path))
            {
                return EnvelopePrintLayoutSettings.Default;
            }

            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<EnvelopePrintLayoutSettings>(json)
                ?? EnvelopePrintLayoutSettings.Default;
            settings.ToOnly ??= EnvelopeFormatLayout.CreateToOnly();
            settings.ToAndFrom ??= EnvelopeFormatLayout.CreateToAndFrom();
            return settings;
        }
        catch
        {
            return EnvelopePrintLayoutSettings.Default;
        }
    }

    public static void Save(EnvelopePrintLayoutSettings settings)
    {
        var path = GetConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
