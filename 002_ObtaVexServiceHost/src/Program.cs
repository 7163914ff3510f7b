/*
 * Entry point of the ObtaVex ServiceHost. Main reads the command line and hands control to one
 * handler, which runs a one-shot job through a ServiceHostWorker, opens a WPF window, manages
 * shortcuts or prints status, and returns its result as the process exit code. The long-running
 * console and tray modes share one named mutex, so only one background host runs at a time, and
 * both re-sync Windows shortcuts from the loaded settings before starting work. One-shot jobs load
 * ServiceHostSettings fresh, may force a feature's Enabled flag on that object, and dispose the
 * worker when done. ServiceHostLicenseProbe works out license status directly from the master
 * database's license row, including expiry warnings and a grace period, and falls back to
 * SoftwareLicenseService when that read fails or finds nothing.
 */
using System.Windows;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Updates;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ObtaVex.Tests")]

namespace ObtaVex.ServiceHost;

internal static class Program
{
    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so instances in
    /// different Windows sessions also see each other. Console and tray modes both use this name,
    /// so only one of them can run at a time.
    /// </summary>
    public const string SingleInstanceMutexName = @"Global\ObtaVex.ServiceHost.SingleInstance";

    /// <summary>
    /// ServiceHost console app. Default: WPF system tray.
    /// Subcommands: run | backup-now | email-now | sync-now | einvoice-now | process-queue | settings | status
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // While an update is being installed, the process exits with code 2 and does nothing. The
        // one exception is install-shortcuts, which must still work during setup.
        if (UpdateProtocol.IsInstalling(AppContext.BaseDirectory) &&
            !args.Contains("install-shortcuts", StringComparer.OrdinalIgnoreCase))
            return 2;

        // This is set before any subcommand touches the database, so Npgsql uses its legacy
        // DateTime-to-timestamp mapping for the whole process.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Subcommands are matched anywhere in args, case-insensitively, and checked in this fixed
        // order, so the first match wins. For example, "backup-now email-now" runs only the
        // backup.
        if (args.Contains("-h", StringComparer.OrdinalIgnoreCase) ||
            args.Contains("--help", StringComparer.OrdinalIgnoreCase))
        {
            PrintHelp();
            return 0;
        }

        if (args.Contains("install-shortcuts", StringComparer.OrdinalIgnoreCase))
            return InstallShortcuts();

        if (args.Contains("backup-now", StringComparer.OrdinalIgnoreCase))
            return RunBackupNow();

        if (args.Contains("email-now", StringComparer.OrdinalIgnoreCase))
            return RunEmailNow();

        if (args.Contains("whatsapp-now", StringComparer.OrdinalIgnoreCase))
            return RunWhatsAppNow();

        if (args.Contains("sync-now", StringComparer.OrdinalIgnoreCase))
            return RunSyncNow();

        if (args.Contains("einvoice-now", StringComparer.OrdinalIgnoreCase))
            return RunEInvoiceNow();

        if (args.Contains("process-queue", StringComparer.OrdinalIgnoreCase))
            return RunProcessQueue(args);

        if (args.Contains("settings", StringComparer.OrdinalIgnoreCase))
            return RunSettingsWindow();

        if (args.Contains("restart", StringComparer.OrdinalIgnoreCase))
            return RunRestartTray();

        if (args.Contains("status", StringComparer.OrdinalIgnoreCase))
            return PrintStatus();

        // Anything not matched above reaches here. With no arguments, the RunInSystemTray setting
        // decides. With any arguments, including "run", the tray starts only if --tray is present;
        // otherwise the console host runs.
        var wantsTray = args.Contains("--tray", StringComparer.OrdinalIgnoreCase) ||
                        (args.Length == 0 && ServiceHostSettings.Load().RunInSystemTray);
        if (wantsTray)
            return RunTrayApp(args);

        return RunConsoleHost(args);
    }

    private static int RunConsoleHost(string[] args)
    {
        // The mutex is created already owned, and the using declaration holds it until this method
        // returns. That is what makes later instances see createdNew as false.
        using var singleInstance = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            Console.WriteLine("ObtaVex background service is already running.");
            return 0;
        }

        var settings = ServiceHostSettings.Load();
        SyncClientShortcuts(settings);
        using var worker = new ServiceHostWorker(settings);
        worker.RunStartupTasks();

        Console.WriteLine("ObtaVex ServiceHost running. Press Ctrl+C to stop.");
        var exit = new ManualResetEventSlim(false);
        // Setting Cancel stops Ctrl+C from ending the process outright. Wait then returns
        // normally, and the using declarations dispose the worker first and release the mutex
        // after it.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            exit.Set();
        };
        exit.Wait();
        return 0;
    }

    private static int RunTrayApp(string[] args)
    {
        // This uses the same mutex as the console host. A second launch starts no new tray; it
        // asks the running instance to show its settings and exits with 0.
        using var singleInstance = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            ServiceHostProcessLauncher.TryRequestShowSettings();
            return 0;
        }

        var settings = ServiceHostSettings.Load();
        SyncClientShortcuts(settings);
        var openSettings = args.Contains("--open", StringComparer.OrdinalIgnoreCase);
        // OnExplicitShutdown keeps the app alive after its windows close, so the tray host runs
        // until something calls Shutdown.
        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Run(new TrayHostWindow(settings, openSettings));
        return 0;
    }

    private static int RunBackupNow()
    {
        using var worker = new ServiceHostWorker(ServiceHostSettings.Load());
        // The exit code is 1 when the worker returns null from the backup, and 0 otherwise.
        return worker.RunBackupNow() is null ? 1 : 0;
    }

    private static int RunEmailNow()
    {
        var settings = ServiceHostSettings.Load();
        // Enabled is forced on the loaded settings object before the worker is built, so the
        // one-shot run goes ahead even when auto-email is switched off in the configuration.
        settings.Email.Enabled = true;
        using var worker = new ServiceHostWorker(settings);
        Console.WriteLine(worker.RunAutoEmailNow(force: true));
        return 0;
    }

    private static int RunWhatsAppNow()
    {
        var settings = ServiceHostSettings.Load();
        // Enabled is forced on the loaded object, as for email, so the forced run is not blocked
        // by the configured value.
        settings.WhatsApp.Enabled = true;
        using var worker = new ServiceHostWorker(settings);
        Console.WriteLine(worker.RunAutoWhatsAppNow(force: true));
        return 0;
    }

    private static int RunSyncNow()
    {
        var settings = ServiceHostSettings.Load();
        // Enabled is forced on the loaded object, as for email, so the forced sync is not blocked
        // by the configured value.
        settings.MobileSync.Enabled = true;
        using var worker = new ServiceHostWorker(settings);
        Console.WriteLine(worker.RunMobileSyncNow(force: true));
        return 0;
    }

    private static int RunEInvoiceNow()
    {
        var settings = ServiceHostSettings.Load();
        using var worker = new ServiceHostWorker(settings);
        Console.WriteLine(worker.RunEInvoiceNow());
        // The job runs either way, but the exit code reports only whether e-Invoice is enabled in
        // settings, not how the run went.
        return settings.EInvoice.Enabled ? 0 : 1;
    }

    private static int RunProcessQueue(string[] args)
    {
        // Accepts either --document-id=N or --document-id N, and gives null when the flag is
        // absent or its value is not an integer.
        var documentId = ParseIntArg(args, "--document-id");
        var now = args.Contains("--now", StringComparer.OrdinalIgnoreCase);
        var settings = ServiceHostSettings.Load();

        // Both the immediate path and the picker path stop here with exit code 1 when e-Invoice is
        // disabled.
        if (!settings.EInvoice.Enabled)
        {
            Console.WriteLine("e-Invoice is disabled in ServiceHost settings.");
            return 1;
        }

        if (now)
        {
            using var worker = new ServiceHostWorker(settings);
            // A null, zero or negative id falls through to a full e-Invoice run instead of a
            // per-document one.
            if (documentId is not null && documentId.Value > 0)
            {
                HeadlessReportServiceBootstrap.EnsureInitialized();
                var items = EInvoiceManualExportAgent.ListPendingAsync(includeEInvoice: true, includeEWayBill: true, documentId)
                    .GetAwaiter().GetResult();
                // Finding no queue items is not treated as an error: the message is printed and
                // the exit code is 0.
                if (items.Count == 0)
                {
                    Console.WriteLine($"No pending queue items for sales invoice #{documentId}.");
                    return 0;
                }

                // Only the listed outbox entries are processed, and each kind is switched on only
                // if an item carries that exact category string. For example, two "e-Invoice"
                // items and no "e-Way Bill" item give ProcessEInvoice true and ProcessEWayBill
                // false.
                var options = new EInvoiceProcessOptions
                {
                    OutboxIds = items.Select(p => p.OutboxId).ToList(),
                    ProcessEInvoice = items.Any(p => p.Category == "e-Invoice"),
                    ProcessEWayBill = items.Any(p => p.Category == "e-Way Bill")
                };
                Console.WriteLine(worker.RunEInvoiceNow(options));
            }
            else
            {
                Console.WriteLine(worker.RunEInvoiceNow());
            }

            return 0;
        }

        var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var main = new ServiceHostMainWindow(settings);
        main.Show();
        // Loaded is raised once app.Run starts the dispatcher, so subscribing after Show still
        // catches it. The picker then opens modally over the main window, and the job runs only if
        // the dialog returns true with options set.
        main.Loaded += (_, _) =>
        {
            main.Activate();
            var picker = new EInvoiceQueuePickerWindow(documentId) { Owner = main };
            if (picker.ShowDialog() == true && picker.ResultOptions is not null)
            {
                using var worker = new ServiceHostWorker(settings);
                MessageBox.Show(worker.RunEInvoiceNow(picker.ResultOptions), "e-Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };
        app.Run(main);
        return 0;
    }

    private static int? ParseIntArg(string[] args, string name)
    {
        foreach (var arg in args)
        {
            // The first pass looks for the name=value form, so "--document-id=42" gives 42. A
            // value that fails to parse is skipped, and the search continues.
            if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(arg[(name.Length + 1)..], out var v)) return v;
            }
        }

        // The second pass looks for the name followed by a separate value. Stopping at Length - 1
        // keeps args[i + 1] in range, so a trailing "--document-id" with nothing after it gives
        // null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(args[i + 1], out var v))
                return v;
        }

        return null;
    }

    private static int RunSettingsWindow()
    {
        // OnMainWindowClose ends the app when this window closes. No mutex is taken here, so the
        // window can open while a tray or console host is running.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.Run(new ServiceHostMainWindow(ServiceHostSettings.Load()));
        return 0;
    }

    private static int RunRestartTray()
    {
        Console.WriteLine("Stopping existing ServiceHost (if any)...");
        ServiceHostProcessLauncher.TryStopServiceHost(8000);
        Thread.Sleep(400);
        Console.WriteLine("Starting ServiceHost with system tray...");
        // A false return from the start call is reported as a missing executable, with exit code
        // 1.
        if (!ServiceHostProcessLauncher.TryStartServiceHost(withTray: true, false))
        {
            Console.WriteLine("Failed: ObtaVex.ServiceHost.exe not found next to ObtaVex.exe.");
            return 1;
        }

        Console.WriteLine("Started. Check the system tray (including the hidden-icons overflow ^).");
        return 0;
    }

    private static int InstallShortcuts()
    {
        // Flags come from Environment.GetCommandLineArgs rather than Main's args. Its first
        // element is the program path, which never equals a --flag, so matching is unaffected.
        var args = Environment.GetCommandLineArgs();
        bool Has(string flag)
        {
            foreach (var a in args)
            {
                if (a.Equals("--" + flag, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        // Each shortcut kind is created by default and is skipped only when its --no- flag is
        // present.
        var desktop = !Has("no-desktop");
        var startMenu = !Has("no-start-menu");
        var startup = !Has("no-startup");
        var result = ShortcutInstallerService.InstallClientShortcuts(desktop, startMenu, startup);
        foreach (var item in result.CreatedShortcuts)
            Console.WriteLine("Created: " + item);
        foreach (var item in result.Skipped)
            Console.WriteLine("Skipped (exists): " + item);
        foreach (var err in result.Errors)
            Console.WriteLine("Error: " + err);

        // The tray is started unless --no-start is given. Whether it started does not affect the
        // exit code, which is 1 only when shortcut creation reported errors.
        if (!Has("no-start") && ServiceHostProcessLauncher.TryStartServiceHost(withTray: true, true))
            Console.WriteLine("ServiceHost is running in the system tray.");

        return result.Errors.Count == 0 ? 0 : 1;
    }

    /// <summary>Align Windows Startup link with Settings and ensure Desktop shortcut exists after upgrades.</summary>
    private static void SyncClientShortcuts(ServiceHostSettings settings)
    {
        // Both calls discard their out results, so a failure to update the Startup link or the
        // Desktop shortcut never stops the host from starting.
        WindowsStartupShortcutService.TrySetEnabled(settings.StartWithWindows, out _);
        ShortcutInstallerService.TryEnsureServiceHostDesktopShortcut(out _);
    }

    private static int PrintStatus()
    {
        var settings = ServiceHostSettings.Load();
        var license = SoftwareLicenseService.ValidateCurrentLicense();
        Console.WriteLine($"Install folder: {SharedInstallPaths.GetInstallRootDirectory()}");
        Console.WriteLine($"Database: {DatabaseConnectionSettings.GetDatabaseName()}");
        Console.WriteLine($"Service running: {ServiceHostProcessLauncher.IsServiceHostRunning()}");
        Console.WriteLine($"Auto backup: {(settings.AutoBackup.Enabled ? "enabled" : "disabled")}");
        Console.WriteLine($"Backup schedule: {settings.AutoBackup.ScheduleMode} at {settings.AutoBackup.DailyAtLocalTime} / every {settings.AutoBackup.IntervalHours} hour(s)");
        Console.WriteLine($"Backup folder: {BackupService.GetBackupDirectory(settings.AutoBackup.BackupDirectory)}");
        Console.WriteLine($"Auto email: {(settings.Email.Enabled ? "enabled" : "disabled")} at {settings.Email.SendAtLocalTime}");
        Console.WriteLine($"Email jobs: {string.Join(", ", settings.Email.EnabledJobs().Select(j => j.ReportKey))}");
        Console.WriteLine($"e-Invoice: {(settings.EInvoice.Enabled ? "enabled" : "disabled")} ({settings.EInvoice.ProviderMode})");
        // Blank or whitespace-only folder settings are shown as the folder that SharedInstallPaths
        // gives.
        Console.WriteLine($"e-Invoice export folder: {(string.IsNullOrWhiteSpace(settings.EInvoice.ExportDirectory) ? SharedInstallPaths.GetEInvoiceExportDirectory() : settings.EInvoice.ExportDirectory)}");
        Console.WriteLine($"e-Invoice response folder: {(string.IsNullOrWhiteSpace(settings.EInvoice.ResponseDirectory) ? SharedInstallPaths.GetEInvoiceResponseDirectory() : settings.EInvoice.ResponseDirectory)}");
        Console.WriteLine($"License: {(license.IsValid ? "valid" : "invalid")} — {license.Message}");
        Console.WriteLine($"Machine ID: {license.MachineId}");
        Console.WriteLine($"Log: {SharedInstallPaths.GetServiceHostLogPath()}");
        return 0;
    }

    private static void PrintHelp()
    {
        // This is a raw string literal, so the indentation up to the closing quotes is removed
        // from every line and the help text prints flush left.
        Console.WriteLine("""
            ObtaVex.ServiceHost — background tasks for client installations

            Usage:
              ObtaVex.ServiceHost.exe [--tray] [--open]
                                                   Run with system tray (default). --open shows the full-screen console.
              ObtaVex.ServiceHost.exe run          Run as console background worker
              ObtaVex.ServiceHost.exe backup-now   Run one database backup now
              ObtaVex.ServiceHost.exe email-now    Run enabled auto-email jobs once
              ObtaVex.ServiceHost.exe whatsapp-now Run enabled Twilio WhatsApp jobs once
              ObtaVex.ServiceHost.exe sync-now     Run one mobile sync cycle now
              ObtaVex.ServiceHost.exe einvoice-now Process e-Invoice responses and pending JSON exports
              ObtaVex.ServiceHost.exe process-queue [--document-id=N] [--now]
                                                   Open queue picker (or export now) for GST outbox
              ObtaVex.ServiceHost.exe settings     Full-screen ServiceHost console
              ObtaVex.ServiceHost.exe restart      Kill existing instance and start with tray
              ObtaVex.ServiceHost.exe status       Show service / license status
              ObtaVex.ServiceHost.exe install-shortcuts [--no-desktop] [--no-start-menu] [--no-startup] [--no-start]
                                                   Create/repair Desktop / Start Menu / Startup shortcuts.
                                                   --no-start skips launching the tray (required during Windows setup).
              ObtaVex.ServiceHost.exe --help

            Tasks (current):
              • Scheduled PostgreSQL backup (servicehost.json)
              • License validation
              • Cycle auto-email (Stock & Sales, Company Party/Item sales, any ReportKey job)
              • Twilio WhatsApp (per-shop sub-account; F6/bills + scheduled jobs)
              • Mobile sync agent (catalog push + order/collection pull via ObtaVex.Api)
              • e-Invoice durable queue, manual JSON export, and IRP response import

            Deploy next to ObtaVex.exe and share appsettings.json.
            """);
    }
}

internal static class ServiceHostLicenseProbe
{
    /// <summary>
    /// Status comes from license row 1 in the master database: valid before expiry, valid during
    /// the grace period, and invalid after that. A missing row or any exception falls through to
    /// SoftwareLicenseService.ValidateCurrentLicense.
    /// </summary>
    public static SoftwareLicenseStatus GetStatus()
    {
        try
        {
            using var db = MasterDbContextFactory.Create();
            // AsNoTracking reads the row without attaching it to the context, because it is only
            // inspected here.
            var license = db.LicenseSettings.AsNoTracking().FirstOrDefault(x => x.Id == 1);
            if (license is not null)
            {
                var loginSettings = LicenseServerOptions.Load();
                var today = DateTime.Today;
                var machineId = SoftwareLicenseService.GetMachineId();

                // Only dates are compared, so a license that expires today is still active, with
                // daysLeft 0.
                if (license.ExpiresOn.Date >= today)
                {
                    var daysLeft = (license.ExpiresOn.Date - today).Days;
                    // The threshold is at least 1 day. With WarnDaysBeforeExpiry 7 and expiry in 3
                    // days, daysLeft 3 <= 7 gives the WARNING message. With a setting of 0, the
                    // warning still shows when daysLeft is 1 or 0.
                    var warningThreshold = Math.Max(1, loginSettings.WarnDaysBeforeExpiry);
                    var message = license.IsTrial
                        ? $"Trial active until {license.ExpiresOn:dd-MMM-yyyy} ({daysLeft} day(s) left)."
                        : $"License active until {license.ExpiresOn:dd-MMM-yyyy} ({daysLeft} day(s) left).";
                    if (daysLeft <= warningThreshold)
                    {
                        message = $"WARNING: expires {license.ExpiresOn:dd-MMM-yyyy} — {daysLeft} day(s) remaining.";
                    }

                    // ClientName falls back to ClientCode when null, in all three branches.
                    return new SoftwareLicenseStatus
                    {
                        IsValid = true,
                        Message = message,
                        ClientName = license.ClientName ?? license.ClientCode,
                        ExpiresOn = license.ExpiresOn,
                        MachineId = machineId
                    };
                }

                // An explicit GracePeriodEnd takes priority. Otherwise grace ends GraceDays after
                // ExpiresOn, with negative values treated as 0. For example, a license expiring on
                // the 10th with GraceDays 5 stays valid through the 15th.
                var graceEnd = license.GracePeriodEnd ?? license.ExpiresOn.Date.AddDays(Math.Max(0, loginSettings.GraceDays));
                if (graceEnd.Date >= today)
                {
                    return new SoftwareLicenseStatus
                    {
                        IsValid = true,
                        Message = $"Grace period until {graceEnd:dd-MMM-yyyy}.",
                        ClientName = license.ClientName ?? license.ClientCode,
                        ExpiresOn = license.ExpiresOn,
                        MachineId = machineId
                    };
                }

                return new SoftwareLicenseStatus
                {
                    IsValid = false,
                    Message = license.IsTrial
                        ? $"Trial expired on {license.ExpiresOn:dd-MMM-yyyy}."
                        : $"License expired on {license.ExpiresOn:dd-MMM-yyyy}.",
                    ClientName = license.ClientName ?? license.ClientCode,
                    ExpiresOn = license.ExpiresOn,
                    MachineId = machineId
                };
            }
        }
        catch
        {
            // Database unreachable — fall back to standard license validation.
        }

        // Reached when the license row is missing or the database read threw an exception.
        return SoftwareLicenseService.ValidateCurrentLicense();
    }
}
