/*
 * Runs a hidden, zero-size window that owns the tray icon, its context menu and the background
 * worker for the service host's lifetime. Once the dispatcher starts, the worker's startup tasks
 * run. A background thread also waits on a global named event, so another process can ask for the
 * settings window. Menu items route through TrayUi.ShowAfterMenu, and settings requests here go
 * through ShowSettingsFullScreen, which reuses an open ServiceHostMainWindow. A two-second timer
 * shuts the application down once no other window is visible and the worker says it can exit for
 * an update; closing this window stops the timer and disposes the event, icon and worker.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using ObtaVex.Services;

namespace ObtaVex.ServiceHost;

public sealed class TrayHostWindow : Window
{
    private readonly ServiceHostSettings _settings;
    private readonly ServiceHostWorker _worker;
    private readonly TaskbarIcon _trayIcon;
    /// <summary>
    /// Auto-reset event shared across sessions by name: each Set releases one waiter in
    /// WatchShowSettingsRequests and then resets, so several signals sent before the watcher wakes
    /// collapse into one.
    /// </summary>
    private readonly EventWaitHandle _showSettingsEvent;
    /// <summary>
    /// Cancelled on close to stop the watcher loop, which notices within one 400 ms wait.
    /// </summary>
    private readonly CancellationTokenSource _showSettingsCts = new();
    /// <summary>
    /// Polls every two seconds whether the host may shut down for an update, and is stopped once
    /// that happens or the window closes.
    /// </summary>
    private readonly DispatcherTimer _updateTimer = new() { Interval = TimeSpan.FromSeconds(2) };

    public TrayHostWindow(ServiceHostSettings settings, bool openSettingsOnStart = false)
    {
        _settings = settings;
        _worker = new ServiceHostWorker(settings);
        // If another process already created an event with this name, both share one kernel event
        // and the initial state argument is ignored.
        _showSettingsEvent = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\ObtaVex.ServiceHost.ShowSettings");

        // The window is never shown; it exists to own the dispatcher-bound tray icon and the
        // cleanup in the Closed handler.
        Width = 0;
        Height = 0;
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        Visibility = Visibility.Hidden;

        _trayIcon = new TaskbarIcon
        {
            ToolTipText = "ObtaVex Background Service — double-click for full screen",
            ContextMenu = BuildMenu(),
            Icon = SystemIcons.Application
        };
        _trayIcon.TrayMouseDoubleClick += (_, _) => ShowSettingsFullScreen();

        // Icon lookup failures are swallowed so a missing or broken asset does not block startup.
        try
        {
            var trayIcon = TryLoadTrayIcon();
            if (trayIcon is not null)
                _trayIcon.Icon = trayIcon;
        }
        catch
        {
            // Keep the default application icon if an ICO file is missing or unreadable.
        }

        // The token is cancelled before the event is disposed so the watcher loop can exit; a
        // later WaitOne on the disposed handle throws ObjectDisposedException, which the loop
        // treats as shutdown.
        Closed += (_, _) =>
        {
            _updateTimer.Stop();
            _showSettingsCts.Cancel();
            _showSettingsEvent.Dispose();
            _showSettingsCts.Dispose();
            _trayIcon.Dispose();
            _worker.Dispose();
        };

        _updateTimer.Tick += (_, _) =>
        {
            // Any other visible window, such as the settings window or a TrayUi dialog, postpones
            // the update shutdown to a later tick.
            if (System.Windows.Application.Current!.Windows.OfType<Window>().Any(window => !ReferenceEquals(window, this) && window.IsVisible))
                return;
            // The timer is stopped only once the worker agrees to exit, so Shutdown runs at most
            // once from this handler.
            if (!_worker.CanExitForUpdate()) return;
            _updateTimer.Stop();
            ServiceHostLog.Info("Background jobs finished; closing for application update.");
            System.Windows.Application.Current.Shutdown();
        };
        _updateTimer.Start();

        // Deferred until the dispatcher processes its queue, so construction finishes before
        // background work starts or the settings window opens.
        Dispatcher.BeginInvoke(() =>
        {
            // Both run on thread-pool threads, and discarding the tasks means their exceptions are
            // not observed here.
            _ = Task.Run(_worker.RunStartupTasks);
            _ = Task.Run(() => WatchShowSettingsRequests(_showSettingsCts.Token));
            if (openSettingsOnStart)
                ShowSettingsFullScreen();
        });
    }

    /// <summary>
    /// Each item defers its action through TrayUi.ShowAfterMenu, so it runs on this window's
    /// dispatcher after the menu closes, and any uncaught exception becomes an error dialog.
    /// </summary>
    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();

        menu.Items.Add(MenuItem("Backup Now", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, RunBackupNowSafe)));

        menu.Items.Add(MenuItem("Send Auto Email Now", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, () =>
            {
                try
                {
                    var summary = _worker.RunAutoEmailNow();
                    TrayUi.ShowInfo("Auto Email", summary);
                }
                catch (Exception ex)
                {
                    TrayUi.ShowInfo("Auto Email", ex.Message, isError: true);
                }
            })));

        menu.Items.Add(MenuItem("Open Backup Folder", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, OpenBackupFolder)));

        menu.Items.Add(MenuItem("Open ObtaVex", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, LaunchMainApp)));

        menu.Items.Add(new Separator());

        menu.Items.Add(MenuItem("Open ServiceHost…", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, ShowSettingsFullScreen)));

        menu.Items.Add(MenuItem("View Service Log", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, OpenLog)));

        menu.Items.Add(MenuItem("Edit servicehost.json", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, OpenServiceSettingsFile)));

        menu.Items.Add(MenuItem("License Status", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, ShowLicenseStatus)));

        menu.Items.Add(new Separator());

        menu.Items.Add(MenuItem("Exit Service", (_, _) =>
            TrayUi.ShowAfterMenu(Dispatcher, () =>
            {
                _trayIcon.Dispose();
                _worker.Dispose();
                System.Windows.Application.Current.Shutdown();
            })));

        return menu;
    }

    private static MenuItem MenuItem(string header, RoutedEventHandler onClick)
    {
        var item = new MenuItem { Header = header };
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// A null result from RunBackupNow is reported as a failure that points to the service log.
    /// Exceptions become error dialogs here instead of reaching ShowAfterMenu.
    /// </summary>
    private void RunBackupNowSafe()
    {
        try
        {
            var info = _worker.RunBackupNow();
            if (info is null)
                TrayUi.ShowInfo("Backup", "Backup did not complete (see service log).", isError: true);
            else
                TrayUi.ShowInfo("Backup", $"Backup completed:\n{info.FilePath}\n\nSize: {info.SizeDisplay}");
        }
        catch (Exception ex)
        {
            TrayUi.ShowInfo("Backup", ex.Message, isError: true);
        }
    }

    private static void LaunchMainApp()
    {
        // The main executable is looked up in the install root, and a missing file is reported
        // instead of calling Process.Start.
        var mainExe = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "ObtaVex.exe");
        if (!File.Exists(mainExe))
        {
            TrayUi.ShowInfo("ObtaVex Service", "ObtaVex.exe was not found in the install folder.", isError: true);
            return;
        }

        // Started directly, with the executable's own folder as the working directory.
        Process.Start(new ProcessStartInfo
        {
            FileName = mainExe,
            WorkingDirectory = Path.GetDirectoryName(mainExe)
        });
    }

    private static void OpenLog()
    {
        // The log is created empty if it is absent, so the shell always has a file to open with
        // its associated viewer.
        var path = SharedInstallPaths.GetServiceHostLogPath();
        if (!File.Exists(path))
            File.WriteAllText(path, string.Empty);

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    private void OpenBackupFolder()
    {
        // The configured directory is resolved through BackupService.GetBackupDirectory and handed
        // to the shell to open.
        var dir = BackupService.GetBackupDirectory(_settings.AutoBackup.BackupDirectory);
        Process.Start(new ProcessStartInfo
        {
            FileName = dir,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Runs on a background thread. The 400 ms timeout lets it recheck cancellation instead of
    /// blocking forever, and Dispatcher.Invoke moves the UI work onto the window's thread.
    /// </summary>
    private void WatchShowSettingsRequests(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!_showSettingsEvent.WaitOne(400))
                    continue;
                // Rechecked after the wait so a signal that races with shutdown does not open a
                // window while the app is closing.
                if (!token.IsCancellationRequested)
                    Dispatcher.Invoke(ShowSettingsFullScreen);
            }
        }
        catch (ObjectDisposedException)
        {
            // App shutdown.
        }
    }

    /// <summary>
    /// Reuses the first open ServiceHostMainWindow instead of creating another; for example,
    /// double-clicking the tray twice maximises and focuses the same window.
    /// </summary>
    private void ShowSettingsFullScreen()
    {
        foreach (Window window in System.Windows.Application.Current.Windows)
        {
            if (window is ServiceHostMainWindow existing)
            {
                existing.Show();
                existing.WindowState = WindowState.Maximized;
                existing.Activate();
                // Turning Topmost on and then off brings the window in front of others without
                // leaving it pinned above them.
                existing.Topmost = true;
                existing.Topmost = false;
                existing.Focus();
                return;
            }
        }

        // The new window shares this host's settings and worker instances.
        var settingsWindow = new ServiceHostMainWindow(_settings, _worker)
        {
            WindowState = WindowState.Maximized
        };
        settingsWindow.Show();
        settingsWindow.Activate();
    }

    private static void OpenServiceSettingsFile()
    {
        var path = SharedInstallPaths.GetServiceHostConfigPath();
        // A missing config is seeded with an empty ServiceHost section after its folder is
        // created, so the editor opens a valid JSON file.
        if (!File.Exists(path))
        {
            var dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            File.WriteAllText(path, "{\n  \"ServiceHost\": {}\n}\n");
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true
        });
    }

    private void ShowLicenseStatus()
    {
        // A missing client name or expiry shows as a dash, and the dialog is styled as an error
        // when the status is not valid.
        var status = ServiceHostLicenseProbe.GetStatus();
        var body =
            $"{status.Message}\n\n" +
            $"Client: {status.ClientName ?? "—"}\n" +
            $"Expires: {(status.ExpiresOn?.ToString("dd-MMM-yyyy") ?? "—")}\n" +
            $"Machine ID: {status.MachineId}\n\n" +
            "Activate / extend trial:\n" +
            "ObtaVex → Utilities → License / Activate…";
        TrayUi.ShowInfo("License Status", body, isError: !status.IsValid);
    }

    /// <summary>
    /// Returns the first candidate file that loads as an icon. Failing that, it uses the icon
    /// associated with the running executable, and otherwise returns null so the constructor keeps
    /// the system default.
    /// </summary>
    private static Icon? TryLoadTrayIcon()
    {
        foreach (var path in GetTrayIconCandidatePaths())
        {
            if (!File.Exists(path))
                continue;
            try
            {
                return new Icon(path);
            }
            catch
            {
                // Try the next candidate or the process executable icon.
            }
        }

        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath) && File.Exists(exePath))
                return System.Drawing.Icon.ExtractAssociatedIcon(exePath);
        }
        catch
        {
            // Ignore and keep the default Windows icon.
        }

        return null;
    }

    /// <summary>
    /// Yields paths in priority order: the ServiceHost icon before the main app icon, and
    /// install-root Assets before the application base directory.
    /// </summary>
    private static IEnumerable<string> GetTrayIconCandidatePaths()
    {
        yield return Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Assets", "ObtaVex.ServiceHost.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "ObtaVex.ServiceHost.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "ObtaVex.ServiceHost.ico");
        yield return Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "Assets", "ObtaVex.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "Assets", "ObtaVex.ico");
        yield return Path.Combine(AppContext.BaseDirectory, "ObtaVex.ico");

        var mainExe = Path.Combine(SharedInstallPaths.GetInstallRootDirectory(), "ObtaVex.exe");
        var siblingDir = Path.GetDirectoryName(mainExe);
        if (!string.IsNullOrWhiteSpace(siblingDir))
        {
            yield return Path.Combine(siblingDir, "Assets", "ObtaVex.ServiceHost.ico");
            yield return Path.Combine(siblingDir, "Assets", "ObtaVex.ico");
        }
    }
}
