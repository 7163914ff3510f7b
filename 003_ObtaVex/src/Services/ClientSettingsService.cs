/*
 * Copies client settings between the application and a chosen folder using a fixed layout: the
 * config directory tree goes to Config and the theme settings file to Data/settings.json. Export
 * and import mirror each other, and both return the full paths of every file written. Files with
 * the same name are overwritten, while extra files already in the target are left in place. Import
 * throws if the folder yields no files.
 */
using System.IO;

namespace ObtaVex.Services;

public static class ClientSettingsService
{
    public static string ConfigDirectory => AppPaths.GetApplicationConfigDirectory();

    public static string ThemeSettingsFile => AppPaths.GetThemeSettingsFile();

    /// <summary>
    /// Copies client settings (config files and UI theme) into a folder.
    /// </summary>
    public static IReadOnlyList<string> ExportToFolder(string targetFolder)
    {
        if (string.IsNullOrWhiteSpace(targetFolder))
            throw new ArgumentException("Target folder is required.", nameof(targetFolder));

        Directory.CreateDirectory(targetFolder);
        var copied = new List<string>();

        var configTarget = Path.Combine(targetFolder, "Config");
        // The config directory must exist, because Directory.GetFiles throws for a missing source.
        CopyDirectory(ConfigDirectory, configTarget, copied);

        // The theme file is optional; when it is absent, the export holds only Config.
        if (File.Exists(ThemeSettingsFile))
        {
            var dataTarget = Path.Combine(targetFolder, "Data");
            Directory.CreateDirectory(dataTarget);
            var dest = Path.Combine(dataTarget, "settings.json");
            File.Copy(ThemeSettingsFile, dest, overwrite: true);
            copied.Add(dest);
        }

        return copied;
    }

    /// <summary>
    /// Restores settings from a folder previously produced by <see cref="ExportToFolder"/>
    /// (or a matching Config + Data layout).
    /// </summary>
    public static IReadOnlyList<string> ImportFromFolder(string sourceFolder)
    {
        if (string.IsNullOrWhiteSpace(sourceFolder))
            throw new ArgumentException("Source folder is required.", nameof(sourceFolder));
        if (!Directory.Exists(sourceFolder))
            throw new DirectoryNotFoundException("Settings folder not found: " + sourceFolder);

        var copied = new List<string>();

        var configSource = Path.Combine(sourceFolder, "Config");
        // A missing Config folder is skipped, so a folder that holds only the theme file still
        // imports.
        if (Directory.Exists(configSource))
            CopyDirectory(configSource, ConfigDirectory, copied);

        var themeSource = Path.Combine(sourceFolder, "Data", "settings.json");
        if (File.Exists(themeSource))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ThemeSettingsFile)!);
            File.Copy(themeSource, ThemeSettingsFile, overwrite: true);
            copied.Add(ThemeSettingsFile);
        }

        // This also fires for a Config folder with no files in it, even though the target folders
        // were already created.
        if (copied.Count == 0)
            throw new InvalidOperationException("No settings files were found in the selected folder.");

        return copied;
    }

    /// <summary>
    /// Recurses depth-first, copying each folder's files before its subfolders. Empty subfolders
    /// are recreated, and every destination path is recorded.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string targetDir, ICollection<string> copied)
    {
        Directory.CreateDirectory(targetDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            var dest = Path.Combine(targetDir, name);
            File.Copy(file, dest, overwrite: true);
            copied.Add(dest);
        }

        foreach (var dir in Directory.GetDirectories(sourceDir))
        {
            var name = Path.GetFileName(dir);
            CopyDirectory(dir, Path.Combine(targetDir, name), copied);
        }
    }
}
