/*
 * Builds absolute paths under the executable's base directory, creating the Config and Data
 * subfolders each time their paths are requested. The settings-file helpers derive their paths
 * from those folders, except the app settings file, which sits directly in the root. The two
 * migration methods copy a named config file into Config only when it is not already there. They
 * look first in the development project folder and then in a per-user LocalApplicationData folder,
 * and they never overwrite an existing file.
 */
using System;
using System.IO;

namespace ObtaVex.Services;

public static class AppPaths
{
    public static string GetApplicationRootDirectory()
    {
        // Trailing separators are trimmed before normalising, so the result has none; for example
        // "C:\App\" becomes "C:\App".
        return Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    public static string GetApplicationConfigDirectory()
    {
        var directory = Path.Combine(GetApplicationRootDirectory(), "Config");
        // CreateDirectory does nothing when the folder already exists, so repeated calls are
        // harmless and callers always receive an existing folder.
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string GetApplicationConfigFile(string fileName)
    {
        return Path.Combine(GetApplicationConfigDirectory(), fileName);
    }

    public static string GetApplicationDataDirectory()
    {
        var directory = Path.Combine(GetApplicationRootDirectory(), "Data");
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string GetThemeSettingsFile()
    {
        return Path.Combine(GetApplicationDataDirectory(), "settings.json");
    }

    public static string GetApplicationSettingsFile()
    {
        // Unlike the Config and Data helpers, this one creates no folder, since the root already
        // exists.
        return Path.Combine(GetApplicationRootDirectory(), "appsettings.json");
    }

    public static void MigrateDevelopmentConfigIfNeeded(string fileName)
    {
        var destination = GetApplicationConfigFile(fileName);
        // An existing destination is left untouched, so edits made to the local copy survive later
        // starts.
        if (File.Exists(destination))
            return;

        var projectDir = DatabaseService.GetDevelopmentProjectDirectory();
        var source = Path.Combine(projectDir, "Config", fileName);
        if (!File.Exists(source))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(source, destination, overwrite: false);
    }

    /// <summary>One-time copy from the original per-user location when upgrading from AppData builds.</summary>
    public static void MigrateLegacyUserConfigIfNeeded(string fileName)
    {
        // Prefer build-generated Config\*.json from the project folder.
        MigrateDevelopmentConfigIfNeeded(fileName);

        var destination = GetApplicationConfigFile(fileName);
        // If the development copy just created the file, the legacy location is never consulted.
        if (File.Exists(destination))
            return;

        var legacy = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObtaVex",
            "Config",
            fileName);

        if (!File.Exists(legacy))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Copy(legacy, destination, overwrite: false);
    }
}
