/*
 * Runs the service's scheduled work from a one-minute timer: license checks, automatic backups,
 * daily report sends by email and WhatsApp, mobile sync uploads and e-Invoice processing. Public
 * methods start the same jobs on demand. Each job has its own lock or semaphore taken with a
 * non-blocking try, so a busy job is skipped or refused rather than queued, and Tick is guarded
 * the same way so overlapping timer callbacks return at once. The last backup time and the per-day
 * sets of completed email and WhatsApp jobs are read from JSON files in the constructor and
 * rewritten after they change. While an update install is in progress, work is frozen and
 * CanExitForUpdate reports when every lock is free.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;
using ObtaVex.Services.Updates;

namespace ObtaVex.ServiceHost;

public sealed class ServiceHostWorker : IDisposable
{
    /// <summary>
    /// Shared by all three state files: property names are matched case-insensitively on read, and
    /// output is indented so the files stay readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions StateJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private readonly ServiceHostSettings _settings;
    /// <summary>
    /// One lock per job kind. Every use goes through Monitor.TryEnter, so a second caller gets a
    /// "skipped" or "already running" result instead of blocking the timer thread.
    /// </summary>
    private readonly object _backupLock = new();
    private readonly object _tickLock = new();
    private readonly object _emailLock = new();
    private readonly object _whatsAppLock = new();
    private readonly object _eInvoiceLock = new();
    /// <summary>
    /// Mobile sync uses a semaphore rather than a Monitor because RunMobileSyncNowAsync awaits
    /// while holding it, and a Monitor must be released on the thread that entered it.
    /// </summary>
    private readonly SemaphoreSlim _mobileSyncGate = new(1, 1);
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Reference point for interval backups when no backup has ever been recorded; see IsBackupDue.
    /// </summary>
    private readonly DateTime _serviceStartedUtc = DateTime.UtcNow;
    /// <summary>
    /// DateTime.MinValue means "never". The backup, license and sync checks below test for that
    /// value explicitly or let the large elapsed time make the job due at once.
    /// </summary>
    private DateTime _lastBackupUtc = DateTime.MinValue;
    private DateTime _lastLicenseCheckUtc = DateTime.MinValue;
    private DateTime _lastMobileSyncUtc = DateTime.MinValue;
    private DateTime _lastEInvoiceRunUtc = DateTime.MinValue;
    /// <summary>
    /// Local date ("yyyy-MM-dd") of the last ManualJson bulk export. It lives only in memory and is
    /// not written to any state file.
    /// </summary>
    private string? _lastEInvoiceBulkExportDate;
    /// <summary>
    /// Local date ("yyyy-MM-dd") the email completed-key set belongs to. When the date changes, the
    /// set is cleared so each job can run again that day.
    /// </summary>
    private string? _lastEmailScheduleDate;
    private string? _lastWhatsAppScheduleDate;
    private SoftwareLicenseStatus? _licenseStatus;
    /// <summary>
    /// Keys of jobs already finished for the current schedule date, compared case-insensitively.
    /// The set is handed to the runner for each job and persisted after every run.
    /// </summary>
    private readonly HashSet<string> _emailCompletedKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _whatsAppCompletedKeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True while an application update is being installed. Scheduled work is frozen during
    /// this time so the service never fights with the installer for files.
    /// </summary>
    private static bool UpdatePending => UpdateProtocol.IsInstalling(AppContext.BaseDirectory);

    public ServiceHostWorker(ServiceHostSettings settings)
    {
        _settings = settings;
        LoadState();
        LoadEmailState();
        LoadWhatsAppState();
        // The first tick comes 15 seconds after construction and then every minute, so state must
        // be loaded before this line. Ticks run on thread-pool threads, so they can overlap with
        // calls to the public Run methods.
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(1));
    }

    public SoftwareLicenseStatus? CurrentLicenseStatus => _licenseStatus;
    public DateTime LastBackupUtc => _lastBackupUtc;
    public string? LastEmailScheduleDate => _lastEmailScheduleDate;

    /// <summary>
    /// The startup flag forces the license check, mobile sync and e-Invoice steps to run now
    /// instead of waiting for their intervals.
    /// </summary>
    public void RunStartupTasks() => Tick(startup: true);

    public BackupInfo? RunBackupNow() => RunBackupNow(isAutomatic: false);

    /// <summary>
    /// Returns true only when an update is pending and no job is in progress. It enters every lock
    /// without waiting, then probes the semaphore and releases it at once. If any lock or the
    /// semaphore is held, the answer is false, and any locks already taken are released by the
    /// finally block.
    /// </summary>
    public bool CanExitForUpdate()
    {
        if (!UpdatePending)
            return false;

        var locks = new List<object>();
        try
        {
            foreach (var gate in new object[] { _tickLock, _backupLock, _emailLock, _whatsAppLock, _eInvoiceLock })
            {
                if (!System.Threading.Monitor.TryEnter(gate))
                    return false;

                locks.Add(gate);
            }

            if (!_mobileSyncGate.Wait(0))
                return false;

            _mobileSyncGate.Release();
            return true;
        }
        finally
        {
            // Locks are released in the reverse of the order they were taken. Only the ones
            // actually entered are in the list, so an early return never exits a lock it does not
            // hold.
            foreach (var gate in locks.AsEnumerable().Reverse())
                System.Threading.Monitor.Exit(gate);
        }
    }

    /// <summary>
    /// Manual trigger. With force true (the default), the send-time check in RunAutoEmailCore is
    /// skipped. The async core is waited on synchronously, so the caller blocks until all jobs
    /// finish.
    /// </summary>
    public string RunAutoEmailNow(bool force = true)
    {
        if (!System.Threading.Monitor.TryEnter(_emailLock))
            return "Auto-email is already running.";

        try
        {
            if (UpdatePending)
                return "An application update is pending.";

            return RunAutoEmailCore(force).GetAwaiter().GetResult();
        }
        finally
        {
            System.Threading.Monitor.Exit(_emailLock);
        }
    }

    /// <summary>
    /// The shared path for manual and automatic backups. Success stamps _lastBackupUtc and persists
    /// it. Failure is logged and returns null, leaving the last-backup time unchanged, so the
    /// schedule will try again on the next tick.
    /// </summary>
    private BackupInfo? RunBackupNow(bool isAutomatic)
    {
        if (!System.Threading.Monitor.TryEnter(_backupLock))
        {
            ServiceHostLog.Warn("Backup skipped because another backup is already running.");
            return null;
        }

        try
        {
            if (UpdatePending)
                return null;

            var backupDirectory = _settings.AutoBackup.BackupDirectory;
            // Manual backups always use the "manual" prefix. Automatic ones use the configured
            // prefix, which BuildBackupName cleans.
            var name = BuildBackupName(isAutomatic ? _settings.AutoBackup.BackupNamePrefix : "manual");
            ServiceHostLog.Info($"{(isAutomatic ? "Automatic" : "Manual")} backup started. Destination: {BackupService.GetBackupDirectory(backupDirectory)}");
            var backup = BackupService.CreateFullBackup(name, backupDirectory);
            // Pruning runs only after a successful backup, so a failed attempt never removes older
            // copies.
            BackupService.CleanupOldBackups(_settings.AutoBackup.MaxBackupsToKeep, backupDirectory);
            _lastBackupUtc = DateTime.UtcNow;
            SaveState();
            ServiceHostLog.Info($"Backup completed: {backup.FilePath} ({backup.SizeDisplay})");
            return backup;
        }
        catch (Exception ex)
        {
            ServiceHostLog.Error("Backup failed: " + ex.Message);
            return null;
        }
        finally
        {
            System.Threading.Monitor.Exit(_backupLock);
        }
    }

    /// <summary>
    /// Runs the enabled jobs in a fixed order on each timer tick. An exception that escapes one
    /// step is logged here and skips the remaining steps for that tick. The next tick starts again
    /// from the license check.
    /// </summary>
    private void Tick(bool startup = false)
    {
        if (!System.Threading.Monitor.TryEnter(_tickLock))
            return;

        try
        {
            if (UpdatePending)
                return;

            if (_settings.License.Enabled)
                RunLicenseCheck(startup);

            if (_settings.AutoBackup.Enabled)
                RunAutoBackup();

            if (_settings.Email.Enabled)
                RunAutoEmailScheduled();

            if (_settings.WhatsApp.Enabled)
                RunAutoWhatsAppScheduled();

            if (_settings.MobileSync.Enabled)
                RunMobileSyncScheduled(startup);

            if (_settings.EInvoice.Enabled)
                RunEInvoiceScheduled(startup);
        }
        catch (Exception ex)
        {
            ServiceHostLog.Error("Worker tick failed: " + ex.Message);
        }
        finally
        {
            System.Threading.Monitor.Exit(_tickLock);
        }
    }

    /// <summary>
    /// Runs every six hours, or immediately when forced at startup. The status is cached for
    /// CurrentLicenseStatus.
    /// </summary>
    private void RunLicenseCheck(bool force)
    {
        if (!force && DateTime.UtcNow - _lastLicenseCheckUtc < TimeSpan.FromHours(6))
            return;

        _licenseStatus = ServiceHostLicenseProbe.GetStatus();
        _lastLicenseCheckUtc = DateTime.UtcNow;

        if (_licenseStatus.IsValid)
        {
            ServiceHostLog.Info("License OK: " + (_licenseStatus.ClientName ?? "Client"));
            if (_licenseStatus.ExpiresOn.HasValue)
            {
                // Whole days between today and the expiry date. For example, expiry 10 days away
                // with WarnDaysBeforeExpiry 14 gives a warning; an expiry date in the past gives a
                // negative count, which also warns.
                var days = (_licenseStatus.ExpiresOn.Value.Date - DateTime.Today).Days;
                if (days <= _settings.License.WarnDaysBeforeExpiry)
                    ServiceHostLog.Warn($"License expires on {_licenseStatus.ExpiresOn:dd-MMM-yyyy} — {days} day(s) remaining.");
            }
        }
        else
        {
            ServiceHostLog.Warn("License check failed: " + _licenseStatus.Message);
        }
    }

    /// <summary>
    /// A backup must be due by schedule and also past the minimum gap since the last one. The gap
    /// is at least one hour: a setting of 0 becomes 1 hour.
    /// </summary>
    private void RunAutoBackup()
    {
        if (!IsBackupDue())
            return;

        var minGap = TimeSpan.FromHours(Math.Max(1, _settings.AutoBackup.MinimumHoursBetweenBackups));
        if (_lastBackupUtc != DateTime.MinValue && DateTime.UtcNow - _lastBackupUtc < minGap)
            return;

        RunBackupNow(isAutomatic: true);
    }

    /// <summary>
    /// Chooses which schedules apply. "Daily" checks only the daily time, "Interval" checks only
    /// the interval, and "DailyAndInterval" or "Both" checks either. A null mode counts as Daily,
    /// and any unrecognised mode turns both on.
    /// </summary>
    private bool IsBackupDue()
    {
        var mode = (_settings.AutoBackup.ScheduleMode ?? "Daily").Trim();
        var dailyEnabled = mode.Equals("Daily", StringComparison.OrdinalIgnoreCase)
                           || mode.Equals("DailyAndInterval", StringComparison.OrdinalIgnoreCase)
                           || mode.Equals("Both", StringComparison.OrdinalIgnoreCase);
        var intervalEnabled = mode.Equals("Interval", StringComparison.OrdinalIgnoreCase)
                              || mode.Equals("DailyAndInterval", StringComparison.OrdinalIgnoreCase)
                              || mode.Equals("Both", StringComparison.OrdinalIgnoreCase);

        if (!dailyEnabled && !intervalEnabled)
        {
            dailyEnabled = true;
            intervalEnabled = true;
        }

        // With no backup on record, the backup runs at once if RunImmediatelyWhenNoPreviousBackup
        // is set. Otherwise the interval is counted from service start instead of from a previous
        // backup.
        if (_lastBackupUtc == DateTime.MinValue)
        {
            if (_settings.AutoBackup.RunImmediatelyWhenNoPreviousBackup)
                return true;

            return (dailyEnabled && IsDailyBackupDue(DateTime.MinValue))
                   || (intervalEnabled && DateTime.UtcNow - _serviceStartedUtc >= TimeSpan.FromHours(Math.Max(1, _settings.AutoBackup.IntervalHours)));
        }

        return (dailyEnabled && IsDailyBackupDue(_lastBackupUtc))
               || (intervalEnabled && IsIntervalBackupDue(_lastBackupUtc));
    }

    /// <summary>
    /// Compares local times. If today's scheduled time has passed, the backup is due when the last
    /// one came before it. Example at 02:00: at 10:00 with the last backup yesterday at 02:05, the
    /// backup is due. Before today's slot, it is due only when catch-up is enabled and yesterday's
    /// slot was also missed. An unparsable time disables the daily schedule.
    /// </summary>
    private bool IsDailyBackupDue(DateTime lastBackupUtc)
    {
        if (!TimeSpan.TryParse(_settings.AutoBackup.DailyAtLocalTime, out var dailyTime))
            return false;

        var now = DateTime.Now;
        // MinValue is kept as is rather than converted, so "never" stays earlier than any
        // scheduled time regardless of the local offset.
        var lastBackupLocal = lastBackupUtc == DateTime.MinValue
            ? DateTime.MinValue
            : lastBackupUtc.ToLocalTime();

        var todayScheduled = DateTime.Today.Add(dailyTime);
        if (now >= todayScheduled)
            return lastBackupLocal < todayScheduled;

        var yesterdayScheduled = DateTime.Today.AddDays(-1).Add(dailyTime);
        return _settings.AutoBackup.RunImmediatelyWhenNoPreviousBackup && lastBackupLocal < yesterdayScheduled;
    }

    /// <summary>
    /// The interval is at least one hour, and "never backed up" is always due.
    /// </summary>
    private bool IsIntervalBackupDue(DateTime lastBackupUtc)
        => lastBackupUtc == DateTime.MinValue
           || DateTime.UtcNow - lastBackupUtc >= TimeSpan.FromHours(Math.Max(1, _settings.AutoBackup.IntervalHours));

    /// <summary>
    /// Rolls the completed-key set over at local midnight before checking the send time, so
    /// yesterday's keys never block today's jobs. Because the lock is tried without waiting, a
    /// scheduled run is skipped while a manual one is in progress.
    /// </summary>
    private void RunAutoEmailScheduled()
    {
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (!string.Equals(_lastEmailScheduleDate, today, StringComparison.Ordinal))
        {
            _lastEmailScheduleDate = today;
            _emailCompletedKeys.Clear();
            SaveEmailState();
        }

        if (!ScheduledReportEmailRunner.IsSendTimeReached(_settings.Email.SendAtLocalTime, DateTime.Now))
            return;

        if (!System.Threading.Monitor.TryEnter(_emailLock))
            return;

        try
        {
            RunAutoEmailCore(force: false).GetAwaiter().GetResult();
        }
        finally
        {
            System.Threading.Monitor.Exit(_emailLock);
        }
    }

    /// <summary>
    /// Runs each enabled job in turn with the shared completed-key set. A failing job is recorded
    /// in the summary and does not stop the others. The keys are saved once after all jobs, and the
    /// return value has one summary line per job.
    /// </summary>
    private async Task<string> RunAutoEmailCore(bool force)
    {
        var jobs = _settings.Email.EnabledJobs().ToList();
        if (jobs.Count == 0)
        {
            var message = "Auto-email has no enabled jobs. Open ServiceHost → Auto Email and enable at least one report.";
            ServiceHostLog.Warn(message);
            return message;
        }

        // Checked again here so a non-forced call that reaches the core directly still honours the
        // send time.
        if (!force && !ScheduledReportEmailRunner.IsSendTimeReached(_settings.Email.SendAtLocalTime, DateTime.Now))
            return "Send time not reached yet.";

        try
        {
            // Report services must be initialized before a runner can be built. A failure here
            // returns before any job runs or any state is saved.
            HeadlessReportServiceBootstrap.EnsureInitialized();
        }
        catch (Exception ex)
        {
            var message = "Auto-email bootstrap failed: " + ex.Message;
            ServiceHostLog.Error(message);
            return message;
        }

        var runner = new ScheduledReportEmailRunner(
            HeadlessReportServiceBootstrap.Services,
            msg => ServiceHostLog.Info(msg));

        var summary = new List<string>();
        foreach (var job in jobs)
        {
            try
            {
                var result = await runner.RunJobAsync(job, _settings.Email, _emailCompletedKeys).ConfigureAwait(false);
                summary.Add($"{job.ReportKey}: {result.Message}");
                ServiceHostLog.Info($"Auto-email {job.ReportKey}: {result.Message}");
            }
            catch (Exception ex)
            {
                summary.Add($"{job.ReportKey}: ERROR {ex.Message}");
                ServiceHostLog.Error($"Auto-email {job.ReportKey} failed: {ex.Message}");
            }
        }

        SaveEmailState();
        return string.Join(Environment.NewLine, summary);
    }

    /// <summary>
    /// Manual WhatsApp trigger, following the same pattern as RunAutoEmailNow: non-blocking lock,
    /// update check, then a synchronous wait on the core.
    /// </summary>
    public string RunAutoWhatsAppNow(bool force = true)
    {
        if (!System.Threading.Monitor.TryEnter(_whatsAppLock))
            return "Auto-WhatsApp is already running.";

        try
        {
            if (UpdatePending)
                return "An application update is pending.";

            return RunAutoWhatsAppCore(force).GetAwaiter().GetResult();
        }
        finally
        {
            System.Threading.Monitor.Exit(_whatsAppLock);
        }
    }

    /// <summary>
    /// Same daily rollover and send-time gate as the email schedule, using the WhatsApp set and
    /// time. The send-time check uses the email runner's helper.
    /// </summary>
    private void RunAutoWhatsAppScheduled()
    {
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        if (!string.Equals(_lastWhatsAppScheduleDate, today, StringComparison.Ordinal))
        {
            _lastWhatsAppScheduleDate = today;
            _whatsAppCompletedKeys.Clear();
            SaveWhatsAppState();
        }

        if (!ScheduledReportEmailRunner.IsSendTimeReached(_settings.WhatsApp.SendAtLocalTime, DateTime.Now))
            return;

        if (!System.Threading.Monitor.TryEnter(_whatsAppLock))
            return;

        try
        {
            RunAutoWhatsAppCore(force: false).GetAwaiter().GetResult();
        }
        finally
        {
            System.Threading.Monitor.Exit(_whatsAppLock);
        }
    }

    private async Task<string> RunAutoWhatsAppCore(bool force)
    {
        // Manual delivery is refused for real runs. With DryRun set, it passes through to the job
        // loop.
        if (ObtaVex.MobileContracts.WhatsAppProviders.Normalize(_settings.WhatsApp.Provider) == "Manual"
            && !_settings.WhatsApp.DryRun)
        {
            const string manualBlocked =
                "Scheduled WhatsApp cannot use Manual delivery. Select Meta or Baileys. Open ServiceHost → WhatsApp.";
            ServiceHostLog.Warn(manualBlocked);
            return manualBlocked;
        }

        var jobs = _settings.WhatsApp.EnabledJobs().ToList();
        if (jobs.Count == 0)
        {
            var message = "Auto-WhatsApp has no enabled jobs. Open ServiceHost → WhatsApp and enable at least one report.";
            ServiceHostLog.Warn(message);
            return message;
        }

        if (!force && !ScheduledReportEmailRunner.IsSendTimeReached(_settings.WhatsApp.SendAtLocalTime, DateTime.Now))
            return "WhatsApp send time not reached yet.";

        try
        {
            HeadlessReportServiceBootstrap.EnsureInitialized();
        }
        catch (Exception ex)
        {
            var message = "Auto-WhatsApp bootstrap failed: " + ex.Message;
            ServiceHostLog.Error(message);
            return message;
        }

        var runner = new ScheduledReportWhatsAppRunner(
            HeadlessReportServiceBootstrap.Services,
            msg => ServiceHostLog.Info(msg));

        var summary = new List<string>();
        foreach (var job in jobs)
        {
            try
            {
                var result = await runner.RunJobAsync(job, _settings.WhatsApp, _whatsAppCompletedKeys).ConfigureAwait(false);
                summary.Add($"{job.ReportKey}: {result.Message}");
                ServiceHostLog.Info($"Auto-WhatsApp {job.ReportKey}: {result.Message}");
            }
            catch (Exception ex)
            {
                summary.Add($"{job.ReportKey}: ERROR {ex.Message}");
                ServiceHostLog.Error($"Auto-WhatsApp {job.ReportKey} failed: {ex.Message}");
            }
        }

        SaveWhatsAppState();
        return string.Join(Environment.NewLine, summary);
    }

    /// <summary>
    /// Reuses the email state shape for the WhatsApp file. A stored date other than today discards
    /// the loaded keys and moves the date to today. Read errors are only logged, so the service
    /// starts with an empty set.
    /// </summary>
    private void LoadWhatsAppState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostWhatsAppStatePath();
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            var state = JsonSerializer.Deserialize<ServiceHostEmailState>(json, StateJsonOptions);
            if (state == null)
                return;

            _lastWhatsAppScheduleDate = state.ScheduleDate;
            _whatsAppCompletedKeys.Clear();
            if (state.CompletedKeys != null)
            {
                foreach (var key in state.CompletedKeys)
                    _whatsAppCompletedKeys.Add(key);
            }

            if (!string.Equals(_lastWhatsAppScheduleDate, DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal))
            {
                _lastWhatsAppScheduleDate = DateTime.Today.ToString("yyyy-MM-dd");
                _whatsAppCompletedKeys.Clear();
            }
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not read WhatsApp state: " + ex.Message);
        }
    }

    private void SaveWhatsAppState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostWhatsAppStatePath();
            // Keys are sorted for a stable file. A missing date falls back to today.
            var state = new ServiceHostEmailState
            {
                ScheduleDate = _lastWhatsAppScheduleDate ?? DateTime.Today.ToString("yyyy-MM-dd"),
                CompletedKeys = _whatsAppCompletedKeys.OrderBy(k => k).ToList()
            };
            File.WriteAllText(path, JsonSerializer.Serialize(state, StateJsonOptions));
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not save WhatsApp state: " + ex.Message);
        }
    }

    /// <summary>
    /// Runs at most once per interval, with a floor of 5 minutes (a setting of 2 becomes 5), unless
    /// forced at startup. Exceptions from the agent are not caught here; they propagate to Tick.
    /// </summary>
    private void RunMobileSyncScheduled(bool force)
    {
        var interval = TimeSpan.FromMinutes(Math.Max(5, _settings.MobileSync.UploadIntervalMinutes));
        if (!force && DateTime.UtcNow - _lastMobileSyncUtc < interval)
            return;

        if (!_mobileSyncGate.Wait(0))
        {
            ServiceHostLog.Info("Mobile sync skipped because another mobile sync is already running.");
            return;
        }

        try
        {
            // The timestamp is set before the endpoint check, so a missing EndpointUrl is warned
            // about once per interval rather than on every tick.
            _lastMobileSyncUtc = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(_settings.MobileSync.EndpointUrl))
            {
                ServiceHostLog.Warn("Mobile sync enabled but EndpointUrl is empty.");
                return;
            }

            new MobileSyncAgent(_settings.MobileSync, _settings.OrderIntake, null).RunOnce();
        }
        finally
        {
            _mobileSyncGate.Release();
        }
    }

    public string RunMobileSyncNow(bool force = true)
        => RunMobileSyncNowAsync(force).GetAwaiter().GetResult();

    /// <summary>
    /// On-demand sync that reports progress. When not forced and not yet due, it returns the last
    /// stored status instead of syncing. Failures are logged, written into the MobileSync settings
    /// as the last status and time, and reported as a final 100% progress step.
    /// </summary>
    public async Task<string> RunMobileSyncNowAsync(bool force = true, IProgress<MobileSyncProgress>? progress = null)
    {
        if (!force)
        {
            var interval = TimeSpan.FromMinutes(Math.Max(5, _settings.MobileSync.UploadIntervalMinutes));
            if (DateTime.UtcNow - _lastMobileSyncUtc < interval)
                return _settings.MobileSync.LastSyncStatus ?? "Mobile sync is not due yet.";
        }

        // A zero timeout makes this a pure try: a concurrent sync is rejected immediately rather
        // than queued.
        if (!await _mobileSyncGate.WaitAsync(0))
        {
            progress?.Report(new MobileSyncProgress(0, "Already running", "A mobile sync is already running. Please wait for it to finish.", true));
            return "A mobile sync is already running. Please wait for it to finish.";
        }

        try
        {
            // The timestamp is taken before the update check, so an attempt refused for a pending
            // update still counts toward the interval.
            _lastMobileSyncUtc = DateTime.UtcNow;
            if (UpdatePending)
                return "An application update is pending.";

            return await new MobileSyncAgent(_settings.MobileSync, _settings.OrderIntake, progress).RunOnceAsync();
        }
        catch (Exception ex)
        {
            var err = "Mobile sync failed: " + ex.GetBaseException().Message;
            ServiceHostLog.Error(err);
            _settings.MobileSync.LastSyncStatus = err;
            _settings.MobileSync.LastSyncUtc = DateTime.UtcNow;
            progress?.Report(new MobileSyncProgress(100, "Sync failed", err, false));
            return err;
        }
        finally
        {
            _mobileSyncGate.Release();
        }
    }

    /// <summary>
    /// Checked about once a minute. The agent always runs. Whether it does a full export or only
    /// imports responses depends on ShouldAutoBulkExportNow.
    /// </summary>
    private void RunEInvoiceScheduled(bool force)
    {
        if (!force && DateTime.UtcNow - _lastEInvoiceRunUtc < TimeSpan.FromMinutes(1))
            return;

        if (!System.Threading.Monitor.TryEnter(_eInvoiceLock))
            return;

        try
        {
            _lastEInvoiceRunUtc = DateTime.UtcNow;
            var shouldAutoBulkExport = ShouldAutoBulkExportNow();
            var options = new EInvoiceProcessOptions
            {
                ProcessEInvoice = true,
                ProcessEWayBill = _settings.EInvoice.EWayBillEnabled,
                ExportIrnAsBulkArray = _settings.EInvoice.BulkIrnExportEnabled,
                ImportResponsesOnly = !shouldAutoBulkExport
            };
            var message = new EInvoiceManualExportAgent(_settings.EInvoice).RunOnce(options);
            // The once-per-day marker is only set for ManualJson with a configured time, which is
            // the only case where ShouldAutoBulkExportNow reads it.
            if (shouldAutoBulkExport && string.Equals(_settings.EInvoice.ProviderMode, "ManualJson", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(_settings.EInvoice.AutoBulkExportAtLocalTime))
            {
                _lastEInvoiceBulkExportDate = DateTime.Today.ToString("yyyy-MM-dd");
            }

            if (!string.IsNullOrWhiteSpace(message))
                ServiceHostLog.Info(message);
        }
        finally
        {
            System.Threading.Monitor.Exit(_eInvoiceLock);
        }
    }

    /// <summary>
    /// Providers other than ManualJson always do a full run. ManualJson exports only when a time is
    /// configured, no export has happened today and that time has been reached. Otherwise the run
    /// only imports responses.
    /// </summary>
    private bool ShouldAutoBulkExportNow()
    {
        if (!string.Equals(_settings.EInvoice.ProviderMode, "ManualJson", StringComparison.OrdinalIgnoreCase))
            return true;

        if (string.IsNullOrWhiteSpace(_settings.EInvoice.AutoBulkExportAtLocalTime))
            return false;

        if (string.Equals(_lastEInvoiceBulkExportDate, DateTime.Today.ToString("yyyy-MM-dd"), StringComparison.Ordinal))
            return false;

        return ScheduledReportEmailRunner.IsSendTimeReached(_settings.EInvoice.AutoBulkExportAtLocalTime, DateTime.Now);
    }

    /// <summary>
    /// Manual e-Invoice run. Caller-supplied options are used unchanged. Without them, only the
    /// bulk IRN flag is set from settings and every other option keeps its default.
    /// </summary>
    public string RunEInvoiceNow(EInvoiceProcessOptions? options = null)
    {
        if (!System.Threading.Monitor.TryEnter(_eInvoiceLock))
            return "e-Invoice processing is already running.";

        try
        {
            _lastEInvoiceRunUtc = DateTime.UtcNow;
            if (UpdatePending)
                return "An application update is pending.";

            options ??= new EInvoiceProcessOptions
            {
                ExportIrnAsBulkArray = _settings.EInvoice.BulkIrnExportEnabled
            };

            return new EInvoiceManualExportAgent(_settings.EInvoice).RunOnce(options);
        }
        finally
        {
            System.Threading.Monitor.Exit(_eInvoiceLock);
        }
    }

    /// <summary>
    /// Restores only the last backup time. A missing or unreadable file leaves it at MinValue,
    /// which counts as never backed up.
    /// </summary>
    private void LoadState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostStatePath();
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            var state = JsonSerializer.Deserialize<ServiceHostState>(json, StateJsonOptions);
            if (state?.LastBackupUtc != null)
                _lastBackupUtc = DateTime.SpecifyKind(state.LastBackupUtc.Value, DateTimeKind.Utc);
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not read ServiceHost state: " + ex.Message);
        }
    }

    private void SaveState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostStatePath();
            var state = new ServiceHostState { LastBackupUtc = _lastBackupUtc };
            File.WriteAllText(path, JsonSerializer.Serialize(state, StateJsonOptions));
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not save ServiceHost state: " + ex.Message);
        }
    }

    /// <summary>
    /// Same rules as LoadWhatsAppState: keys from a date other than today are dropped, and errors
    /// leave empty state.
    /// </summary>
    private void LoadEmailState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostEmailStatePath();
            if (!File.Exists(path))
                return;

            var json = File.ReadAllText(path);
            var state = JsonSerializer.Deserialize<ServiceHostEmailState>(json, StateJsonOptions);
            if (state == null)
                return;

            _lastEmailScheduleDate = state.ScheduleDate;
            _emailCompletedKeys.Clear();
            if (state.CompletedKeys != null)
            {
                foreach (var key in state.CompletedKeys)
                    _emailCompletedKeys.Add(key);
            }

            var today = DateTime.Today.ToString("yyyy-MM-dd");
            if (!string.Equals(_lastEmailScheduleDate, today, StringComparison.Ordinal))
            {
                _lastEmailScheduleDate = today;
                _emailCompletedKeys.Clear();
            }
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not read email state: " + ex.Message);
        }
    }

    private void SaveEmailState()
    {
        try
        {
            var path = SharedInstallPaths.GetServiceHostEmailStatePath();
            var state = new ServiceHostEmailState
            {
                ScheduleDate = _lastEmailScheduleDate ?? DateTime.Today.ToString("yyyy-MM-dd"),
                CompletedKeys = _emailCompletedKeys.OrderBy(k => k).ToList()
            };
            File.WriteAllText(path, JsonSerializer.Serialize(state, StateJsonOptions));
        }
        catch (Exception ex)
        {
            ServiceHostLog.Warn("Could not save email state: " + ex.Message);
        }
    }

    /// <summary>
    /// Trims the prefix, replaces every character that is invalid in a file name with an
    /// underscore, and appends the local time as yyyyMMdd_HHmmss. A blank prefix becomes "auto".
    /// </summary>
    private static string BuildBackupName(string prefix)
    {
        var safe = string.IsNullOrWhiteSpace(prefix) ? "auto" : prefix.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        return $"{safe}_{DateTime.Now:yyyyMMdd_HHmmss}";
    }

    /// <summary>
    /// Stops the timer and releases the mobile-sync semaphore. After this, the object is not meant
    /// to be used again.
    /// </summary>
    public void Dispose()
    {
        _timer.Dispose();
        _mobileSyncGate.Dispose();
    }
}

/// <summary>
/// Contents of the main state file: only the last backup time, null when none is recorded.
/// </summary>
public sealed class ServiceHostState
{
    public DateTime? LastBackupUtc { get; set; }
}

/// <summary>
/// Day-scoped state shared by the email and WhatsApp files. CompletedKeys defaults to an empty
/// list, but JSON can still set it to null, which the load methods check for.
/// </summary>
public sealed class ServiceHostEmailState
{
    public string? ScheduleDate { get; set; }
    public List<string> CompletedKeys { get; set; } = new();
}
