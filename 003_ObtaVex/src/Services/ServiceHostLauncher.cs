/*
 * Finds and reads the background host's JSON settings file, and starts, stops, signals and checks
 * the separate host process. ServiceHostConfigReader picks the installed config path, else a copy
 * under the app's Config folder, and parses the file again on each call. Any missing file, section
 * or bad value gives fixed defaults instead of an exception. ServiceHostProcessLauncher treats a
 * named global mutex as the sign that the host is alive. It starts the executable with
 * command-line verbs, or sets a named event so a running host can react without a new process.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace ObtaVex.Services;

public static class ServiceHostConfigReader
{
    /// <summary>
    /// Both flags default to true, so an absent file, section or key means the feature is on.
    /// </summary>
    public static bool ShouldAutoStartWithMainApp() => ReadBooleanSetting("AutoStartWithMainApp", true);

    public static bool ShouldStartWithWindows() => ReadBooleanSetting("StartWithWindows", true);

    /// <summary>
    /// Reads ServiceHost.MobileSync; each field the file lacks, or holds as a non-string, becomes
    /// an empty string rather than null.
    /// </summary>
    public static MobileSyncApiOptions GetMobileSyncApiOptions()
    {
        var path = ResolveConfigPath();
        if (path is null)
        {
            return new MobileSyncApiOptions(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("ServiceHost", out var section) ||
                !section.TryGetProperty("MobileSync", out var api))
            {
                return new MobileSyncApiOptions(string.Empty, string.Empty, string.Empty, string.Empty);
            }

            return new MobileSyncApiOptions(
                ReadString(api, "EndpointUrl", string.Empty),
                ReadString(api, "ClientCode", string.Empty),
                ReadString(api, "Username", string.Empty),
                ReadString(api, "Password", string.Empty));
        }
        catch
        {
            return new MobileSyncApiOptions(string.Empty, string.Empty, string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Reads ServiceHost.EInvoice. When no file or section is found, or the JSON fails to parse,
    /// the result is disabled, has no auto-push, uses "ManualJson" and has an empty export
    /// directory.
    /// </summary>
    public static EInvoiceClientOptions GetEInvoiceOptions()
    {
        var path = ResolveConfigPath();
        if (path is null)
        {
            return new EInvoiceClientOptions(false, false, "ManualJson", string.Empty);
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("ServiceHost", out var section) ||
                !section.TryGetProperty("EInvoice", out var api))
            {
                return new EInvoiceClientOptions(false, false, "ManualJson", string.Empty);
            }

            return new EInvoiceClientOptions(
                ReadBoolean(api, "Enabled"),
                ReadBoolean(api, "AutoPushOnSave"),
                ReadString(api, "ProviderMode", "ManualJson"),
                ReadString(api, "ExportDirectory", string.Empty));
        }
        catch
        {
            return new EInvoiceClientOptions(false, false, "ManualJson", string.Empty);
        }
    }

    /// <summary>
    /// GetBoolean throws when the value is not a JSON true or false, such as "yes" or 1. The catch
    /// turns that, unreadable files and bad JSON into the default.
    /// </summary>
    private static bool ReadBooleanSetting(string settingName, bool defaultValue)
    {
        var path = ResolveConfigPath();
        if (path is null)
        {
            return defaultValue;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("ServiceHost", out var section))
            {
                return defaultValue;
            }

            return section.TryGetProperty(settingName, out var value)
                ? value.GetBoolean()
                : defaultValue;
        }
        catch
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// The installed location wins even if a local copy exists, and null means neither file is
    /// present.
    /// </summary>
    private static string? ResolveConfigPath()
    {
        var installedPath = SharedInstallPaths.GetServiceHostConfigPath();
        if (File.Exists(installedPath))
        {
            return installedPath;
        }

        var local = Path.Combine(AppContext.BaseDirectory, "Config", "servicehost.json");
        return File.Exists(local) ? local : null;
    }

    /// <summary>
    /// A missing key or any non-boolean kind yields false, so { "Enabled": "true" } reads as
    /// disabled.
    /// </summary>
    private static bool ReadBoolean(JsonElement section, string name)
    {
        return section.TryGetProperty(name, out var value) &&
               (value.ValueKind is JsonValueKind.True or JsonValueKind.False) &&
               value.GetBoolean();
    }

    /// <summary>
    /// Only JSON strings are taken, so a number such as 5 gives the fallback.
    /// </summary>
    private static string ReadString(JsonElement section, string name, string fallback)
    {
        return section.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? fallback
            : fallback;
    }

    public sealed record MobileSyncApiOptions(string EndpointUrl, string ClientCode, string Username, string Password);

    public sealed record EInvoiceClientOptions(bool Enabled, bool AutoPushOnSave, string ProviderMode, string ExportDirectory);
}

public static class ServiceHostProcessLauncher
{
    private const string MutexName = @"Global\ObtaVex.ServiceHost.SingleInstance";
    public const string ShowSettingsEventName = @"Global\ObtaVex.ServiceHost.ShowSettings";
    private const string ProcessName = "ObtaVex.ServiceHost";

    /// <summary>
    /// Opening succeeds only while some process still holds a handle to the named mutex. The handle
    /// is disposed at once, so the check keeps nothing alive. Exceptions other than "cannot be
    /// opened" are not caught here.
    /// </summary>
    public static bool IsServiceHostRunning()
    {
        try
        {
            using var mutex = Mutex.OpenExisting(MutexName);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Kills every process with the host's name, apart from the caller, along with its child
    /// processes. It waits for each one, then polls the mutex. With the default 8000 ms, each exit
    /// wait is capped at 5000 ms and polling runs for up to 8000 ms more in 150 ms steps.
    /// </summary>
    public static bool TryStopServiceHost(int waitMs = 8000)
    {
        var currentId = Environment.ProcessId;
        foreach (var process in Process.GetProcessesByName(ProcessName))
        {
            try
            {
                // Skips the caller so that the host process can call this without killing itself.
                if (process.Id == currentId)
                {
                    continue;
                }

                process.Kill(entireProcessTree: true);
                process.WaitForExit(Math.Min(waitMs, 5000));
            }
            catch
            {
                // continue
            }
            finally
            {
                process.Dispose();
            }
        }

        var deadline = Stopwatch.StartNew();
        // The mutex may outlive the process handle briefly, so success is judged by the mutex and
        // not by the kills.
        while (IsServiceHostRunning() && deadline.ElapsedMilliseconds < waitMs)
        {
            Thread.Sleep(150);
        }

        return !IsServiceHostRunning();
    }

    public static bool TryRestartServiceHost(bool withTray = true, bool silentIfMissing = true)
    {
        // The stop result is not checked. If the mutex still exists afterwards,
        // TryStartServiceHost returns true without launching anything.
        TryStopServiceHost();
        return TryStartServiceHost(withTray, silentIfMissing);
    }

    public static bool TryOpenServiceHostSettings(bool silentIfMissing = true)
    {
        return StartServiceHostProcess("settings", silentIfMissing);
    }

    public static bool TryOpenProcessQueueForDocument(int salesInvoiceId, bool silentIfMissing = true)
    {
        return StartServiceHostProcess($"process-queue --document-id={salesInvoiceId}", silentIfMissing);
    }

    public static bool TryProcessDocumentQueueNow(int salesInvoiceId, bool silentIfMissing = true)
    {
        return StartServiceHostProcess($"process-queue --document-id={salesInvoiceId} --now", silentIfMissing);
    }

    /// <summary>
    /// Launches a new host with the given verb each time, even if one is already running, and does
    /// not wait for it. When the executable is missing, it throws only if silentIfMissing is false
    /// and otherwise returns false.
    /// </summary>
    private static bool StartServiceHostProcess(string arguments, bool silentIfMissing)
    {
        var hostPath = SharedInstallPaths.GetExecutablePath("ObtaVex.ServiceHost.exe");
        if (!File.Exists(hostPath))
        {
            if (!silentIfMissing)
            {
                throw new FileNotFoundException("Background service executable not found. Deploy ObtaVex.ServiceHost.exe next to ObtaVex.exe.", hostPath);
            }

            return false;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = hostPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(hostPath) ?? SharedInstallPaths.GetInstallRootDirectory(),
            UseShellExecute = true
        });

        return true;
    }

    /// <summary>
    /// Does nothing and reports success when the mutex shows a host is already running. "--tray"
    /// starts with a window allowed, while "run" sets CreateNoWindow.
    /// </summary>
    public static bool TryStartServiceHost(bool withTray = true, bool silentIfMissing = true)
    {
        if (IsServiceHostRunning())
        {
            return true;
        }

        var hostPath = SharedInstallPaths.GetExecutablePath("ObtaVex.ServiceHost.exe");

        if (!File.Exists(hostPath))
        {
            if (!silentIfMissing)
            {
                throw new FileNotFoundException("Background service executable not found. Deploy ObtaVex.ServiceHost.exe next to ObtaVex.exe.", hostPath);
            }

            return false;
        }

        var arguments = withTray ? "--tray" : "run";
        Process.Start(new ProcessStartInfo
        {
            FileName = hostPath,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(hostPath) ?? SharedInstallPaths.GetInstallRootDirectory(),
            UseShellExecute = false,
            CreateNoWindow = !withTray
        });

        return true;
    }

    /// <summary>
    /// Tries 12 times with 50 ms pauses, so it waits about 600 ms for a starting host to create the
    /// event. It returns the result of Set, and any other failure gives false.
    /// </summary>
    public static bool TryRequestShowSettings()
    {
        for (var attempt = 0; attempt < 12; attempt++)
        {
            try
            {
                using var evt = EventWaitHandle.OpenExisting(ShowSettingsEventName);
                return evt.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
            catch
            {
                return false;
            }
        }

        return false;
    }
}
