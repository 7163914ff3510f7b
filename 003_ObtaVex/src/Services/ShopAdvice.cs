/*
 * Defines the advice row and brief records used by the intelligence screen, and finds where
 * executables, configuration files, logs, state files and e-invoice folders live on disk. The
 * install root comes from the running process's base directory. A tool process running from a
 * bin/Debug or bin/Release output folder first looks for the main app's build output in a sibling
 * project folder. Otherwise the base directory is the root if it holds the main executable;
 * failing that, a search of project build folders up the directory tree decides, and the base
 * directory is the last fallback. Every path getter goes through that root, and the Data getters
 * create their folder before returning.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;

namespace ObtaVex.Services;

/// <summary>
/// One advice row. Stance groups it, and Priority orders it within its stance, with lower numbers
/// first in Finish. ActionId names the screen or report the row opens, and Scope, when set, carries
/// the date range handed to that report.
/// </summary>
public sealed record ShopAdvice(
    ShopAdviceStance Stance,
    int Priority,
    string Title,
    string Detail,
    string Evidence,
    string? ActionId = null,
    DashboardReportScope? Scope = null,
    string Area = "Operations",
    string NextStep = "")
{
    /// <summary>
    /// Any stance other than Do or DoNot shows as WATCH, including values outside the three named
    /// ones.
    /// </summary>
    public string StanceLabel =>
        Stance switch { ShopAdviceStance.Do => "DO", ShopAdviceStance.DoNot => "DON'T", _ => "WATCH" };

    /// <summary>
    /// A whitespace-only ActionId counts as no action, the same as the null default.
    /// </summary>
    public bool HasAction => !string.IsNullOrWhiteSpace(ActionId);
}

/// <summary>
/// Built by Finish: Items is already sorted and capped, Briefing is text composed from those items,
/// and PeriodLabel joins the year name with the as-of date.
/// </summary>
public sealed record ShopIntelligenceBrief(
    IReadOnlyList<ShopAdvice> Items,
    string Briefing,
    string PeriodLabel,
    string YearName,
    DateTime AsOf);

public static class SharedInstallPaths
{
    /// <summary>
    /// These names are used in two ways. IsToolProcess compares the running process name against
    /// the three tool names, and GetDevelopmentExecutableCandidates strips the extension to get the
    /// project folder to search under.
    /// </summary>
    public const string MainExeName = "ObtaVex.exe";
    public const string ServiceHostExeName = "ObtaVex.ServiceHost.exe";
    public const string ImportToolExeName = "ObtaVex.ImportTool.exe";
    public const string DatabaseToolExeName = "ObtaVex.DatabaseTool.exe";

    /// <summary>
    /// Recomputed with file-system checks on every call; nothing is cached, so each path getter
    /// below repeats the probes.
    /// </summary>
    public static string GetInstallRootDirectory()
    {
        var baseDir = GetProcessBaseDirectory();
        // ProcessPath can be null. The empty fallback makes IsToolProcess return false, which
        // skips the sibling branch.
        var processName = Path.GetFileName(Environment.ProcessPath ?? string.Empty);
        // Only a tool process inside a build output folder takes this branch. For it, the main
        // app's own output folder becomes the root, so its Config and Data paths resolve under
        // that folder.
        if (IsToolProcess(processName) && IsDevelopmentOutputFolder(baseDir))
        {
            var siblingMainApp = FindSiblingMainAppExecutable(baseDir);
            if (!string.IsNullOrWhiteSpace(siblingMainApp))
            {
                var siblingRoot = Path.GetDirectoryName(siblingMainApp);
                if (!string.IsNullOrWhiteSpace(siblingRoot))
                {
                    return siblingRoot;
                }
            }
        }

        // In an installed layout the executables sit side by side, so the main executable next to
        // this process marks the base directory as the root.
        if (File.Exists(Path.Combine(baseDir, MainExeName)))
        {
            return baseDir;
        }

        // FindExecutablePath returns the local path even when nothing exists, hence the
        // File.Exists check before its directory is used.
        var mainExePath = FindExecutablePath(MainExeName, baseDir);
        if (File.Exists(mainExePath))
        {
            var root = Path.GetDirectoryName(mainExePath);
            if (!string.IsNullOrWhiteSpace(root))
            {
                return root;
            }
        }

        // With no main executable found anywhere, the process's own folder is the root.
        return baseDir;
    }

    /// <summary>
    /// Prefers the file in the install root, then searches from this process's folder. The result
    /// can name a file that does not exist, so callers must check before launching it.
    /// </summary>
    public static string GetExecutablePath(string exeFileName)
    {
        var preferred = Path.Combine(GetInstallRootDirectory(), exeFileName);
        if (File.Exists(preferred))
        {
            return preferred;
        }

        return FindExecutablePath(exeFileName, GetProcessBaseDirectory());
    }

    private static bool IsToolProcess(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
        {
            return false;
        }

        return processName.Equals(ServiceHostExeName, StringComparison.OrdinalIgnoreCase) ||
               processName.Equals(ImportToolExeName, StringComparison.OrdinalIgnoreCase) ||
               processName.Equals(DatabaseToolExeName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches a bin, separator, Debug or Release, separator segment anywhere in the path, ignoring
    /// case. The trailing separator keeps a folder such as DebugX from matching.
    /// </summary>
    private static bool IsDevelopmentOutputFolder(string path)
    {
        return path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Debug{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
               path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the first existing candidate outside this process's own folder, so a candidate that
    /// resolves to the same folder does not count as a sibling.
    /// </summary>
    private static string? FindSiblingMainAppExecutable(string baseDir)
    {
        foreach (var candidate in GetDevelopmentExecutableCandidates(MainExeName, baseDir))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            var candidateDir = Path.GetDirectoryName(candidate);
            if (!string.IsNullOrWhiteSpace(candidateDir) && !PathsEqual(candidateDir, baseDir))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares full paths with trailing separators removed, ignoring case, so C:\a\ and c:\A are
    /// equal.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }

    private static string GetProcessBaseDirectory()
    {
        // Trimming and normalising gives a plain folder path for the Contains checks and the
        // PathsEqual comparisons.
        return Path.GetFullPath(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    /// <summary>
    /// Looks in baseDir first, then in development build folders. When none exists it still returns
    /// the baseDir path, so a non-existent path is a possible result.
    /// </summary>
    private static string FindExecutablePath(string exeFileName, string baseDir)
    {
        var local = Path.Combine(baseDir, exeFileName);
        if (File.Exists(local))
        {
            return local;
        }

        foreach (var candidate in GetDevelopmentExecutableCandidates(exeFileName, baseDir))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return local;
    }

    /// <summary>
    /// Lazily walks from baseDir up to the drive root. At each level where a folder named after the
    /// executable (extension removed) exists, it yields
    /// level/project/bin/configuration/framework/exe for each configuration and framework folder.
    /// Candidates are not checked for existence here.
    /// </summary>
    private static IEnumerable<string> GetDevelopmentExecutableCandidates(string exeFileName, string baseDir)
    {
        var projectFolderName = Path.GetFileNameWithoutExtension(exeFileName);
        // The configuration order is taken once from the starting folder and reused at every level
        // of the walk.
        var configurations = GetConfigurationSearchOrder(baseDir);
        var dir = new DirectoryInfo(baseDir);

        while (dir is not null)
        {
            var projectDir = Path.Combine(dir.FullName, projectFolderName);
            if (Directory.Exists(projectDir))
            {
                foreach (var configuration in configurations)
                {
                    var configurationDir = Path.Combine(projectDir, "bin", configuration);
                    if (!Directory.Exists(configurationDir))
                    {
                        continue;
                    }

                    foreach (var tfmDir in EnumerateDevelopmentTfmDirectories(configurationDir))
                    {
                        yield return Path.GetFullPath(Path.Combine(tfmDir, exeFileName));
                    }
                }
            }

            // Parent is null at the root, which ends the walk.
            dir = dir.Parent;
        }
    }

    private static IEnumerable<string> EnumerateDevelopmentTfmDirectories(string configurationDir)
    {
        // The listing goes into an array first because a yield return cannot sit inside a try
        // block that has a catch clause. An unreadable or missing folder then yields nothing
        // instead of throwing.
        string[] tfmDirs;
        try
        {
            tfmDirs = Directory.GetDirectories(configurationDir);
        }
        catch
        {
            yield break;
        }

        // Ranking order is net9.0-windows10.* first, then other net9.0-windows* folders, then any
        // other -windows folder, then the rest. Within a rank, paths sort in descending order
        // ignoring case, so net9.0-windows10.0.22621.0 precedes net9.0-windows10.0.19041.0.
        foreach (var tfmDir in tfmDirs
                     .OrderBy(d =>
                     {
                         var name = Path.GetFileName(d);
                         if (name.StartsWith("net9.0-windows10.", StringComparison.OrdinalIgnoreCase)) return 0;
                         if (name.StartsWith("net9.0-windows", StringComparison.OrdinalIgnoreCase)) return 1;
                         if (name.Contains("-windows", StringComparison.OrdinalIgnoreCase)) return 2;
                         return 100;
                     })
                     .ThenByDescending(d => d, StringComparer.OrdinalIgnoreCase))
        {
            // Folders whose names do not start with net are dropped after sorting.
            if (Path.GetFileName(tfmDir).StartsWith("net", StringComparison.OrdinalIgnoreCase))
            {
                yield return tfmDir;
            }
        }
    }

    /// <summary>
    /// A path with a Debug folder segment under either separator searches Debug before Release.
    /// Every other path, including an installed layout, prefers Release.
    /// </summary>
    private static IReadOnlyList<string> GetConfigurationSearchOrder(string path)
    {
        if (path.Contains($"{Path.DirectorySeparatorChar}Debug{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase) ||
            path.Contains($"{Path.AltDirectorySeparatorChar}Debug{Path.AltDirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
        {
            return ["Debug", "Release"];
        }

        return ["Release", "Debug"];
    }

    public static string GetServiceHostConfigPath()
    {
        // Unlike the Data getters, this does not create the Config folder, so neither the folder
        // nor the file may exist.
        return Path.Combine(GetInstallRootDirectory(), "Config", "servicehost.json");
    }

    public static string GetWhiteBooksConfigPath()
    {
        return Path.Combine(GetInstallRootDirectory(), "Config", "whitebooks-provider.json");
    }

    public static string GetWhiteBooksSettingsAuditPath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "Logs");
        // Each Data getter creates its folder on every call, so the folder exists before the
        // caller opens the file. CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(path);
        return Path.Combine(path, "whitebooks-settings-audit.jsonl");
    }

    public static string GetServiceHostLogPath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "Logs");
        Directory.CreateDirectory(path);
        return Path.Combine(path, "servicehost.log");
    }

    public static string GetServiceHostStatePath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "ServiceHost");
        Directory.CreateDirectory(path);
        return Path.Combine(path, "state.json");
    }

    public static string GetServiceHostEmailStatePath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "ServiceHost");
        Directory.CreateDirectory(path);
        return Path.Combine(path, "email-state.json");
    }

    public static string GetServiceHostWhatsAppStatePath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "ServiceHost");
        Directory.CreateDirectory(path);
        return Path.Combine(path, "whatsapp-state.json");
    }

    public static string GetEInvoiceExportDirectory()
    {
        // Returns the folder itself rather than a file inside it.
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "EInvoice", "Outbox");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetEInvoiceResponseDirectory()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "EInvoice", "Responses");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetDatabaseToolLogPath()
    {
        var path = Path.Combine(GetInstallRootDirectory(), "Data", "Logs");
        Directory.CreateDirectory(path);
        return Path.Combine(path, "databasetool.log");
    }
}
