/*
 * Places or refreshes the current user's Desktop shortcut to the ServiceHost executable, passing
 * --tray --open. TryCreateOrRepair wraps CreateOrRepair, which checks that the executable exists
 * and makes sure the Desktop folder exists. It then hands the details to WindowsShortcutService,
 * which leaves an already-matching shortcut untouched.
 */
using System.IO;

namespace ObtaVex.Services;

/// <summary>
/// Creates or repairs the current user's Desktop shortcut for ServiceHost.
/// </summary>
public static class WindowsServiceHostDesktopShortcutService
{
    private const string ShortcutFileName = "ObtaVex ServiceHost.lnk";

    public static string GetDesktopShortcutPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutFileName);

    /// <summary>
    /// Converts any exception into a false return with its message, for callers that only need to
    /// report the error.
    /// </summary>
    public static bool TryCreateOrRepair(out string? error)
    {
        try
        {
            CreateOrRepair();
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static void CreateOrRepair()
    {
        var targetExe = SharedInstallPaths.GetExecutablePath("ObtaVex.ServiceHost.exe");
        // Fails before any folder or file is touched if the executable is missing.
        if (!File.Exists(targetExe))
            throw new FileNotFoundException("ObtaVex.ServiceHost.exe was not found.", targetExe);

        var shortcutPath = GetDesktopShortcutPath();
        var desktopFolder = Path.GetDirectoryName(shortcutPath);
        if (string.IsNullOrWhiteSpace(desktopFolder))
            throw new DirectoryNotFoundException("Windows Desktop folder could not be resolved for the current user.");

        Directory.CreateDirectory(desktopFolder);

        // Falls back to the install root only when the executable path has no directory part.
        var workingDirectory = Path.GetDirectoryName(targetExe) ?? SharedInstallPaths.GetInstallRootDirectory();
        WindowsShortcutService.CreateOrRepair(
            shortcutPath,
            targetExe,
            workingDirectory,
            "ObtaVex ServiceHost — system tray; opens full screen from this shortcut or tray double-click.",
            "--tray --open");
    }
}
