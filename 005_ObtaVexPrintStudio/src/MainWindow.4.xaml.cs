using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObtaVex.PrintStudio;

public partial class MainWindow
{
}

/// <summary>
/// Finds folders that may hold the main application. The result can be empty when no candidate
/// contains ObtaVex.exe.
/// </summary>
internal static class ObtaVexWorkspaceLocator
{
    private const string InstallKey = @"Software\Brarador Software\ObtaVex";

    public static IReadOnlyList<string> FindMainAppRoots()
    {
        var candidates = new List<string>();
        AddCandidate(candidates, Environment.GetEnvironmentVariable("OBTAVEX_INSTALL_DIR"));
        AddCandidate(candidates, ReadInstallPath(Registry.CurrentUser));
        AddCandidate(candidates, ReadInstallPath(Registry.LocalMachine));
        AddCandidate(candidates, AppContext.BaseDirectory);
        AddCandidate(candidates, "D:\\ObtaVex");
        AddCandidate(candidates, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObtaVex"));
        // Order of adding is the priority: environment variable, then per-user registry, machine
        // registry, own folder, fixed folders. Distinct keeps the first of paths that differ only
        // by case.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(root => File.Exists(Path.Combine(root, "ObtaVex.exe"))).ToList();
    }

    private static void AddCandidate(List<string> candidates, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        // Surrounding quotes are removed, as a registry or environment value may be quoted. A
        // malformed path is dropped rather than failing the whole search.
        try { candidates.Add(Path.GetFullPath(path.Trim().Trim('"'))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { }
    }

    private static string? ReadInstallPath(RegistryKey registry)
    {
        try
        {
            using var key = registry.OpenSubKey(InstallKey);
            // A missing key or a non-string value gives null.
            return key?.GetValue("LastInstallDir") as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException) { return null; }
    }
}
