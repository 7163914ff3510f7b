/*
 * Places Windows shortcuts for the main executable and the service host found in the shared
 * install root: on the desktop, in a Start Menu subfolder and in Startup, each controlled by its
 * own flag. Each attempt records its path in one of the three lists of a single
 * ShortcutInstallResult, so callers read outcomes instead of catching per-shortcut exceptions. The
 * main executable must exist before anything is attempted. The Start Menu and Startup service-host
 * entries need the service executable, while the desktop service-host shortcut is delegated to
 * WindowsServiceHostDesktopShortcutService without that check here.
 */
using System.IO;

namespace ObtaVex.Services;

/// <summary>
/// Creates Desktop / Start Menu shortcuts for ObtaVex and the background service.
/// </summary>
public static class ShortcutInstallerService
{
    /// <summary>
    /// Outcome lists filled in call order. Skipped holds paths left in place, plus repaired ones
    /// with a note appended, and Errors holds "path: message" text.
    /// </summary>
    public sealed class ShortcutInstallResult
    {
        public List<string> CreatedShortcuts { get; init; } = new();
        public List<string> Skipped { get; init; } = new();
        public List<string> Errors { get; init; } = new();
    }

    public static ShortcutInstallResult InstallClientShortcuts(
        bool desktop = true,
        bool startMenu = true,
        bool startup = true)
    {
        var result = new ShortcutInstallResult();
        var root = SharedInstallPaths.GetInstallRootDirectory();
        var appExe = Path.Combine(root, "ObtaVex.exe");
        var serviceExe = Path.Combine(root, "ObtaVex.ServiceHost.exe");

        // Without the main executable nothing else runs: the result carries only this error and
        // all three flags are ignored.
        if (!File.Exists(appExe))
        {
            result.Errors.Add($"Main executable not found: {appExe}");
            return result;
        }

        if (desktop)
        {
            TryCreateShortcut(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObtaVex.lnk"),
                appExe,
                root,
                "ObtaVex - Pharmacy Billing",
                result);

            TryCreateOrRepairServiceHostDesktopShortcut(result);
        }

        if (startMenu)
        {
            var programs = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                "ObtaVex");
            // CreateDirectory does nothing when the folder already exists; unlike the shortcut
            // steps, an exception here is not caught into Errors.
            Directory.CreateDirectory(programs);

            TryCreateShortcut(
                Path.Combine(programs, "ObtaVex.lnk"),
                appExe,
                root,
                "ObtaVex - Pharmacy Billing",
                result);

            // The service shortcut starts the host with --tray and is overwritten on every run, so
            // a changed target or argument is replaced; the app shortcuts above keep an existing
            // file.
            if (File.Exists(serviceExe))
            {
                TryCreateShortcut(
                    Path.Combine(programs, "ObtaVex Background Service.lnk"),
                    serviceExe,
                    root,
                    "ObtaVex Background Service",
                    result,
                    arguments: "--tray",
                    overwrite: true);
            }
        }

        // Startup registration depends on the service host, so it is skipped without any list
        // entry when that executable is missing.
        if (startup && File.Exists(serviceExe))
            TryCreateStartupShortcut(result);

        return result;
    }

    /// <summary>
    /// Creates or repairs the desktop shortcut for the background service host.
    /// </summary>
    public static bool TryEnsureServiceHostDesktopShortcut(out string? error)
        => WindowsServiceHostDesktopShortcutService.TryCreateOrRepair(out error);

    private static void TryCreateOrRepairServiceHostDesktopShortcut(ShortcutInstallResult result)
    {
        // Existence is sampled before CreateOrRepair because the file would exist afterwards; this
        // flag decides whether the path counts as created or as repaired/verified.
        var isNew = !File.Exists(WindowsServiceHostDesktopShortcutService.GetDesktopShortcutPath());

        try
        {
            WindowsServiceHostDesktopShortcutService.CreateOrRepair();

            if (isNew)
                result.CreatedShortcuts.Add(WindowsServiceHostDesktopShortcutService.GetDesktopShortcutPath());
            else
                result.Skipped.Add($"{WindowsServiceHostDesktopShortcutService.GetDesktopShortcutPath()} (repaired/verified)");
        }
        catch (Exception ex)
        {
            result.Errors.Add($"{WindowsServiceHostDesktopShortcutService.GetDesktopShortcutPath()}: {ex.Message}");
        }
    }

    private static void TryCreateShortcut(
        string shortcutPath,
        string targetExe,
        string workingDirectory,
        string description,
        ShortcutInstallResult result,
        string? arguments = null,
        bool overwrite = false)
    {
        try
        {
            // An existing shortcut is left untouched unless overwrite is set; for example, the
            // main app link goes to Skipped on a second run.
            if (File.Exists(shortcutPath) && !overwrite)
            {
                result.Skipped.Add(shortcutPath);
                return;
            }

            WindowsShortcutService.CreateOrRepair(
                shortcutPath,
                targetExe,
                workingDirectory,
                description,
                arguments);

            result.CreatedShortcuts.Add(shortcutPath);
        }
        catch (Exception ex)
        {
            result.Errors.Add($"{shortcutPath}: {ex.Message}");
        }
    }

    private static void TryCreateStartupShortcut(ShortcutInstallResult result)
    {
        var path = WindowsStartupShortcutService.GetStartupShortcutPath();
        // Read before SetEnabled(true), like isNew above, so the result can tell a fresh startup
        // entry from an existing one; this call and the path lookup sit outside the try.
        var existed = WindowsStartupShortcutService.IsEnabled();

        try
        {
            WindowsStartupShortcutService.SetEnabled(true);
            if (existed)
                result.Skipped.Add($"{path} (already existed; repaired/verified)");
            else
                result.CreatedShortcuts.Add(path);
        }
        catch (Exception ex)
        {
            result.Errors.Add($"{path}: {ex.Message}");
        }
    }
}
