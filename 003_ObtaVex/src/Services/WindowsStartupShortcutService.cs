/*
 * Turns launch-at-sign-in on or off for ServiceHost by creating or deleting a shortcut in the
 * current user's Startup folder. Whether it is enabled is read purely from whether that file
 * exists. The shortcut passes --tray and is built through WindowsShortcutService, and the Try
 * methods turn exceptions into a false return plus a message.
 */
using System.IO;

namespace ObtaVex.Services;

public static class WindowsStartupShortcutService
{
    /// <summary>
    /// Same file name as the Desktop shortcut; the two live in different folders, so they don't
    /// collide.
    /// </summary>
    private const string ShortcutFileName = "ObtaVex ServiceHost.lnk";

    public static string GetStartupShortcutPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), ShortcutFileName);

    /// <summary>
    /// Any file at that path counts as enabled, whatever it points to.
    /// </summary>
    public static bool IsEnabled() => File.Exists(GetStartupShortcutPath());

    public static void SetEnabled(bool enabled)
    {
        if (enabled)
            CreateOrRepairStartupShortcut();
        else
            DeleteStartupShortcut();
    }

    public static bool TrySetEnabled(bool enabled, out string? error)
    {
        try
        {
            SetEnabled(enabled);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A disabled setting is left alone and reported as success. When enabled, the shortcut is
    /// rewritten only if it no longer matches, e.g. after its target path changed.
    /// </summary>
    public static bool TryRepairIfEnabled(out string? error)
    {
        if (!IsEnabled())
        {
            error = null;
            return true;
        }

        return TrySetEnabled(true, out error);
    }

    private static void CreateOrRepairStartupShortcut()
    {
        var targetExe = SharedInstallPaths.GetExecutablePath("ObtaVex.ServiceHost.exe");
        if (!File.Exists(targetExe))
            throw new FileNotFoundException("ObtaVex.ServiceHost.exe was not found.", targetExe);

        var startupPath = GetStartupShortcutPath();
        var startupFolder = Path.GetDirectoryName(startupPath);
        if (string.IsNullOrWhiteSpace(startupFolder))
            throw new DirectoryNotFoundException("Windows Startup folder could not be resolved for the current user.");

        Directory.CreateDirectory(startupFolder);

        var workingDirectory = Path.GetDirectoryName(targetExe) ?? SharedInstallPaths.GetInstallRootDirectory();
        WindowsShortcutService.CreateOrRepair(
            startupPath,
            targetExe,
            workingDirectory,
            "ObtaVex background tasks in system tray",
            "--tray");
    }

    private static void DeleteStartupShortcut()
    {
        var shortcutPath = GetStartupShortcutPath();
        // Deleting when the file is absent is a no-op, so disabling twice still succeeds.
        if (File.Exists(shortcutPath))
            File.Delete(shortcutPath);
    }
}
