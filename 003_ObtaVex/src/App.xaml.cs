/*
 * Starts the WPF desktop app and handles process-wide errors. The static constructor sets process
 * switches and registers helpers once, before any window exists. OnStartup then runs a fixed
 * sequence, each step needing the ones before it: update check, error handlers, first-run database
 * choice, PostgreSQL bootstrap, service container, seeding and settings, financial year, license,
 * login, and finally the main window. A splash window shows progress until login, and
 * CloseStartupSplash is called on each early exit so it never outlives a failed start. Errors are
 * written to error.log in the project root directory and usually shown in a message box; OnExit
 * disposes the service container.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex
{
    public partial class App : Application
    {
        /// <summary>
        /// Runs once per process before any App member is used, so the Npgsql switch is in place
        /// before any database code is reached through this class.
        /// </summary>
        static App()
        {
            // Re-enables Npgsql's legacy timestamp behaviour so DateTimes of any Kind
            // are written as-is instead of failing on 'timestamp with time zone'.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            QtyDecimalEntryGuard.Register();
            FocusCue.Register();
        }

        /// <summary>
        /// Reads and writes the shared AppServiceProvider.Current, so code without a reference to
        /// App sees the same container; the null-forgiving getter returns whatever Current holds,
        /// which can be null before OnStartup assigns it.
        /// </summary>
        public static IServiceProvider Services { get => AppServiceProvider.Current!; private set => AppServiceProvider.Current = value; }

        /// <summary>
        /// Handles exceptions raised on the UI thread; both paths set Handled, so the dispatcher
        /// keeps running instead of ending the application.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            var ex = args.Exception;

            // Parameter count mismatches are only logged and marked handled so the UI keeps running.
            if (ex.Message.Contains("Parameter count mismatch"))
            {
                try
                {
                    // Failures while writing the log are swallowed so that logging can never raise
                    // a second exception inside the handler.
                    System.IO.File.AppendAllText(System.IO.Path.Combine(DatabaseService.GetProjectRootDirectory(), "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] PARAMETER MISMATCH:\n{ex.Message}\n{ex.StackTrace}\n\n");
                }
                catch { }

                args.Handled = true;
                return;
            }

            // Any other exception is both logged with a timestamp and shown to the user with its
            // message and stack trace.
            var errorMessage = "Dispatcher Unhandled Exception:\n\n" + ex.Message + "\n\nStack Trace:\n" + ex.StackTrace;
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(DatabaseService.GetProjectRootDirectory(), "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] DISPATCHER UNHANDLED EXCEPTION:\n{errorMessage}\n\n");
            }
            catch { }

            try
            {
                System.Windows.MessageBox.Show(errorMessage, "Application Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            catch { }

            args.Handled = true;
        }

        /// <summary>
        /// Uses the shared registrations and adds TransactionBillPrintService as a singleton
        /// through the callback, on top of the shared set.
        /// </summary>
        private static IServiceProvider ConfigureServices(
            DbContextOptions<MasterDbContext> masterOptions,
            DbContextOptions<YearDbContext>   yearOptions)
            => AppServiceRegistrations.ConfigureServices(masterOptions, yearOptions,
                services => services.AddSingleton<ObtaVex.Services.TransactionBillPrintService>());

        /// <summary>
        /// Closes the startup splash if it is still open.
        /// Idempotent — safe to call from finally blocks.
        /// </summary>
        private static void CloseStartupSplash(ref Windows.StartupSplashWindow? splash)
        {
            // Because the parameter is by ref, the caller's variable is set to null in finally
            // even if Close throws, so a second call returns here at once.
            if (splash == null) return;
            try
            {
                // Topmost is cleared before closing so a dialog shown next is not left behind the
                // splash.
                splash.Topmost = false;
                splash.Close();
            }
            catch
            {
            }
            finally
            {
                splash = null;
            }
        }

        /// <summary>
        /// Each failing step either exits the process or calls Shutdown and returns; the finally
        /// block at the end closes the splash on every path that reaches it.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // Refuse to launch while an application update is being installed.
            if (ObtaVex.Services.Updates.UpdateProtocol.IsInstalling(
                    AppContext.BaseDirectory))
            {
                MessageBox.Show(
                    "An application update is in progress. Please wait for it to finish.",
                    "ObtaVex Update");
                // ShutdownMode has not been changed yet, so this call and return end startup
                // before any handler or window is set up.
                Shutdown();
                return;
            }


            // Catch-all that logs and shows the error but does NOT call Shutdown(),
            // so the user can keep working in the other windows.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                // ExceptionObject is typed as object and need not be an Exception, hence the
                // "Unknown error" and "N/A" fallbacks.
                var ex = args.ExceptionObject as Exception;
                var errorMessage = "Unhandled Exception:\n\n" + (ex?.Message ?? "Unknown error") + "\n\nStack Trace:\n" + (ex?.StackTrace ?? "N/A");
                try
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(DatabaseService.GetProjectRootDirectory(), "error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] UNHANDLED EXCEPTION:\n{errorMessage}\n\n");
                }
                catch { }

                try
                {
                    MessageBox.Show(errorMessage, "Application Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { /* UI may already be torn down — just log and continue */ }
            };

            // Routes UI-thread exceptions to App_DispatcherUnhandledException, which logs them and
            // marks them handled.
            Current.DispatcherUnhandledException += App_DispatcherUnhandledException;

            // Dialogs shown before the main window exists must not end the application when they close.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // First-run setup: pick which database this install points at.
            if (!ClientDatabaseSetupService.IsConfigured())
            {
                // Returning anything other than true from ShowDialog, including closing the
                // window, exits the application before any database work.
                var setup = new Windows.ClientDatabaseSetupWindow();
                if (setup.ShowDialog() != true)
                {
                    // User cancelled — exit the application
                    Shutdown();
                    return;
                }

                var dbName = setup.DatabaseName;
                var businessMode = setup.BusinessMode;
                // Only the database name and business mode are saved; host, port, username and
                // password are passed as null.
                ClientDatabaseSetupService.SaveDatabaseName(
                    dbName,
                    host: null,
                    port: null,
                    username: null,
                    password: null,
                    businessMode: businessMode);
            }

            // Tracked at method scope so the finally block can close the splash on any failure.
            Windows.StartupSplashWindow? startupSplashRef = null;

            try
            {
                // Show a splash while we connect, prepare the database and sign in.
                var splash = new Windows.StartupSplashWindow();
                // The splash is shown first and then stored in startupSplashRef, so the finally
                // block can close it if anything later throws.
                splash.Show();
                startupSplashRef = splash;
                var masterOptions = YearDbContextFactory.CreateMasterOptions();
                var yearOptions   = YearDbContextFactory.CreateOptions();

                splash.SetStatus("Connecting to database…");
                try
                {
                    // The async bootstrap runs on a thread-pool thread while the UI thread blocks,
                    // so its continuations do not need the blocked dispatcher; GetResult rethrows
                    // the original exception rather than an AggregateException.
                    Task.Run(() => PostgreSqlBootstrapService.InitializeAsync(masterOptions, yearOptions)).GetAwaiter().GetResult();
                }
                catch (Exception dbEx)
                {
                    var connInfo = DatabaseConnectionInfoService.GetLocalInfo();
                    // GetBaseException reaches the innermost exception, so the checks below see
                    // the underlying Npgsql, timeout or server message instead of a wrapper.
                    var rootEx = dbEx.GetBaseException();

                    // For example, a TimeoutException or a message containing "Connection refused"
                    // sets this flag, which chooses the "Database Connection Error" title and the
                    // PostgreSQL service advice.
                    bool serviceUnreachable = rootEx is Npgsql.NpgsqlException
                        || rootEx is TimeoutException
                        || rootEx.Message.Contains("password authentication failed",                       StringComparison.OrdinalIgnoreCase)
                        || rootEx.Message.Contains("No connection could be made",                          StringComparison.OrdinalIgnoreCase)
                        || rootEx.Message.Contains("Connection refused",                                   StringComparison.OrdinalIgnoreCase)
                        || rootEx.Message.Contains("failed to connect",                                    StringComparison.OrdinalIgnoreCase);

                    // Computed apart from the flag above, so a message containing "does not exist"
                    // or 42P01 adds the Schema Upgrade hint under either title.
                    string schemaHint = rootEx.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                                     || rootEx.Message.Contains("42P01", StringComparison.OrdinalIgnoreCase)
                        ? "\n\nThis usually means the database schema is behind the updated software. Close ObtaVex, open ObtaVex.DatabaseTool.exe → Schema Upgrade, then start the app again.\n"
                        : string.Empty;
                    string title = serviceUnreachable ? "Database Connection Error" : "Database Startup Error";
                    string headline = serviceUnreachable
                        ? "Failed to connect to PostgreSQL."
                        : "Connected to PostgreSQL, but startup/schema preparation failed.";

                    MessageBox.Show(
                        $"{headline}\n\n" +
                        $"Settings file: {connInfo.SettingsFilePath}\n" +
                        $"Connection source: {connInfo.ConnectionSource}\n" +
                        $"Connection: {connInfo.DisplayConnectionString}\n\n" +
                        $"Error: {rootEx.Message}{schemaHint}\n" +
                        (serviceUnreachable
                            ? "Ensure the PostgreSQL Windows service is Running, port 5432 is open, and the password in appsettings.json matches the postgres user.\n"
                            : "If the message mentions a missing column or numeric overflow, run Database Tool → Schema Upgrade with ObtaVex closed.\n") +
                        "You can also set PHARMA_DB_CONNECTION (full connection string) as a user environment variable.",
                        title,
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    // Ends the process at once with exit code 1, without going back through WPF
                    // shutdown.
                    Environment.Exit(1);
                    return; // unreachable, but makes intent explicit
                }
                splash.SetStatus("Starting services…");
                // The container is built only after the bootstrap succeeded; every
                // GetRequiredService call below depends on this assignment.
                Services = ConfigureServices(masterOptions, yearOptions);

                // Ensure default system ledger accounts and levy types before the main window loads.
                try
                {
                    // The default ledger accounts are ensured first, then the levy types on the
                    // MasterDbContext resolved from the container; any exception from either call
                    // is caught and startup continues.
                    var ledgerSvc = Services.GetRequiredService<ISystemLedgerAccountService>();
                    ledgerSvc.EnsureDefaults();
                    var levyCtx = Services.GetRequiredService<MasterDbContext>();
                    LevyTypeSeedService.EnsureDefaults(levyCtx);
                }
                catch (Exception)
                {
                }

                splash.SetStatus("Loading settings…");
                try
                {
                    // Settings are loaded before EnsureDefaults, the firm check and
                    // IsReindexPending, which reads from this same settingsService.
                    var settingsService = Services.GetRequiredService<ISettingsService>();
                    settingsService.LoadSettings();
                    EditDeletePasswordService.EnsureDefaults();
                    Services.GetRequiredService<IFirmContextService>().EnsureActiveFirmConfigured();

                    // Offer an index rebuild when the schema or index catalog was updated.
                    if (DatabaseIndexMaintenanceService.IsReindexPending(settingsService))
                    {
                        // Cleared so the question box is not hidden behind the splash.
                        splash.Topmost = false;
                        if (MessageBox.Show(
                            "Database schema or index catalog was updated.\n\n" +
                            "Please run Utilities → Rebuild Database Indexes after import/migration " +
                            "completes so reports and lists stay fast.\n\n" +
                            "When to run manually otherwise:\n" +
                            "• After app upgrade or bulk import — once, same day\n" +
                            "• Routine use — monthly (or weekly if very heavy billing)\n" +
                            "• Daily re-index is not needed\n\n" +
                            "Run index rebuild now? (Can take several minutes on large data.)",
                            "Database re-index recommended",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information) == MessageBoxResult.Yes)
                        {
                            var dbManager = Services.GetRequiredService<IDatabaseManager>();
                            // The rebuild blocks startup until it finishes, and the splash stays
                            // open meanwhile.
                            Task.Run(() =>
                                DatabaseIndexMaintenanceService.RebuildIndexesAsync(dbManager, settingsService))
                                .GetAwaiter().GetResult();
                        }
                    }
                }
                catch (Exception settingsEx)
                {
                    // Any failure in settings, firm setup or the index rebuild closes the splash,
                    // reports the message and stops startup.
                    CloseStartupSplash(ref startupSplashRef);
                    MessageBox.Show("Could not load settings: " + settingsEx.Message, "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                // Activate the latest financial year when data exists. A fresh shop
                // with an empty per-year database skips this.
                splash?.SetStatus("Activating financial year…");
                try
                {
                    var dbManager = Services.GetRequiredService<IDatabaseManager>();
                    // Activation runs only when at least one year database exists; with zero years
                    // the step is skipped.
                    if (dbManager.GetAvailableYears().Count > 0)
                    {
                        Task.Run(() => FinancialYearStartupService.ActivateLatestFinancialYearAsync(dbManager)).GetAwaiter().GetResult();
                        FinancialYearStartupService.GetLatestYear(dbManager);
                    }
                }
                catch (Exception)
                {
                    // A failed year activation is recoverable — continue starting up.
                }

                splash?.SetStatus("Checking license…");
                try
                {
                    var licenseSvc = Services.GetRequiredService<ILicenseManagementService>();
                    // Initialization must finish before status is read; the periodic online check
                    // is skipped in demo recording mode.
                    Task.Run(async () => await licenseSvc.EnsureInitializedAsync()).GetAwaiter().GetResult();
                    if (!DemoRecordingMode.IsActive)
                    {
                        // Periodic online license validation.
                        Task.Run(async () => await licenseSvc.EnsurePeriodicOnlineValidationAsync()).GetAwaiter().GetResult();
                    }
                    var licStatus = Task.Run(async () => await licenseSvc.GetLicenseStatusAsync()).GetAwaiter().GetResult();
                    // An invalid license replaces the splash with the activation window; startup
                    // continues only when the dialog returns true and LicenseIsValid is true.
                    if (!licStatus.IsValid)
                    {
                        CloseStartupSplash(ref startupSplashRef);
                        var activation = new Windows.LicenseActivationWindow { RequireValidLicense = true };
                        if (activation.ShowDialog() != true || !activation.LicenseIsValid)
                        {
                            Shutdown();
                            return;
                        }
                    }
                    else if (licStatus.NeedsExpiryWarning)
                    {
                        CloseStartupSplash(ref startupSplashRef);
                        // A null ExpiresOn shows "unknown"; otherwise the date is formatted as
                        // day, abbreviated month name and four-digit year.
                        var endDate = licStatus.ExpiresOn?.ToString("dd-MMM-yyyy") ?? "unknown";
                        MessageBox.Show(
                            $"Your ObtaVex license expires on {endDate}.\n\n" +
                            $"Days remaining: {licStatus.DaysRemaining}\n\n" +
                            "Please renew from the vendor portal, then use Utilities → License / Activate…",
                            "License expiry warning",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                    }
                }
                catch (Exception licEx)
                {
                    // Any exception during the license steps stops startup just like a refused
                    // activation.
                    CloseStartupSplash(ref startupSplashRef);
                    MessageBox.Show("License check failed: " + licEx.Message, "License", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                splash?.SetStatus("Signing in…");
                // The splash is closed before login, so the finally block's later call finds
                // startupSplashRef null and does nothing.
                CloseStartupSplash(ref startupSplashRef);

                try
                {
                    // Built-in users are seeded through a short-lived context that is disposed
                    // before the login window opens.
                    using (var masterDb = MasterDbContextFactory.Create())
                    {
                        UserSeedService.EnsureBuiltInUsers(masterDb);
                    }

                    var loginWindow = new Windows.LoginWindow();
                    // Both a true dialog result and LoginSucceeded are required; cancelling or
                    // closing the window shuts the app down.
                    if (loginWindow.ShowDialog() != true || !loginWindow.LoginSucceeded)
                    {
                        Shutdown();
                        return;
                    }
                    // Caps Lock is switched on for the session after sign-in.
                    CapsLockService.EnsureOn();
                }
                catch (Exception loginEx)
                {
                    MessageBox.Show("Could not complete login: " + loginEx.Message, "Login Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    Shutdown();
                    return;
                }

                try
                {
                    if (!DemoRecordingMode.IsActive)
                    {
                        // The outcomes in the out parameters are discarded, and the surrounding
                        // empty catch means none of these optional shortcut and service host steps
                        // can stop startup.
                        WindowsStartupShortcutService.TrySetEnabled(
                            ServiceHostConfigReader.ShouldStartWithWindows(), out _);
                        ShortcutInstallerService.TryEnsureServiceHostDesktopShortcut(out _);
                        if (ServiceHostConfigReader.ShouldAutoStartWithMainApp())
                            ServiceHostProcessLauncher.TryStartServiceHost(withTray: true, silentIfMissing: true);
                    }
                }
                catch { }

                // In demo recording mode the title gains a suffix so the displayed data is marked
                // as fictional.
                var mainWindow = new MainWindow();
                if (DemoRecordingMode.IsActive)
                    mainWindow.Title += " — DEMO RECORDING (FICTIONAL DATA)";
                // Assigned before changing ShutdownMode, so OnMainWindowClose refers to this
                // window and closing it ends the application.
                Current.MainWindow = mainWindow;

                // MainWindow created while ShutdownMode was Explicit — restore normal shutdown now.
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                mainWindow.Show();
                // Called only after the main window is shown, so the base class raises Startup at
                // the end of the sequence.
                base.OnStartup(e);
            }
            finally
            {
                // Runs on every path that reaches it; when an earlier step already closed the
                // splash, startupSplashRef is null and this is a no-op.
                CloseStartupSplash(ref startupSplashRef);
            }
        }

        /// <summary>
        /// Runs when the application shuts down, including after early Shutdown calls in OnStartup.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // Restore the user's Caps Lock key state if we enabled it at login.
            try { CapsLockService.EnsureOff(); }
            catch (Exception)
            {
                // Don't block app exit on a key-state miss.
            }

            // If startup stopped before the container was assigned, Services yields null, the
            // pattern match fails and nothing is disposed.
            if (Services is IDisposable sp)
                sp.Dispose();
            base.OnExit(e);
        }
    }
}
