/*
 * Keeps one licence record (Id 1) in the master database and decides from it whether this
 * installation may run. It combines local trial, grace and expiry dates with activation and
 * revalidation through a licence API client, and falls back to a software licence check. Most
 * public methods first call EnsureInitializedAsync, which patches the table's columns and seeds a
 * trial row if none exists, then open their own short-lived master context, so no tracked entity
 * outlives a call. Status reads pass through EvaluateDbLicense and then EnrichStatusAsync. Seat
 * checks count active "Interactive" user sessions after closing sessions idle for more than 24
 * hours.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class LicenseManagementService : Interfaces.ILicenseManagementService
{
    private readonly ObtaVex.Services.Interfaces.IDatabaseManager _dbManager;
    private readonly LicenseApiClient _api;
    private readonly LicenseServerOptions _options;
    /// <summary>
    /// Supplies the usage snapshots that are sent with every activation and validation request to
    /// the licence API.
    /// </summary>
    private readonly DeliveryUsageService _usage;

    public LicenseManagementService(
        ObtaVex.Services.Interfaces.IDatabaseManager dbManager,
        LicenseApiClient api,
        LicenseServerOptions options,
        DeliveryUsageService usage)
    {
        _dbManager = dbManager;
        _api = api;
        _options = options;
        _usage = usage;
    }

    /// <summary>
    /// Hands back the same snapshot that ActivateOnlineAsync and ValidateOnlineAsync send to the
    /// server.
    /// </summary>
    public Task<IReadOnlyList<DeliveryUsageSnapshot>> GetDeliveryUsageAsync() => _usage.PrepareSnapshotAsync();

    public string GetMachineId() => SoftwareLicenseService.GetMachineId();

    public LicenseServerOptions GetServerOptions() => _options;

    /// <summary>
    /// Safe to call repeatedly: the schema patch runs on every call, but the trial row is inserted
    /// only when row 1 is missing. With TrialDays at 30 the seeded trial expires today plus 30
    /// days, and a TrialDays of 0 or less still gives 1 day.
    /// </summary>
    public async Task EnsureInitializedAsync()
    {
        await using var db = _dbManager.GetMasterContext();
        // The schema is patched before LicenseSettings is queried, because the entity maps
        // ClientCode and WhatsAppEnabled, and a query against a table lacking those columns would
        // fail.
        await EnsureSchemaAsync(db);

        var row = await db.LicenseSettings.FirstOrDefaultAsync(x => x.Id == 1);
        // An existing row is never overwritten here, so stored extensions and activations survive
        // every initialization.
        if (row != null) return;

        var today = DateTime.Today;
        db.LicenseSettings.Add(new LicenseSettings
        {
            Id = 1,
            Edition = "Trial",
            MaxUsers = 3,
            MaxConcurrentUsers = 3,
            ClientName = null,
            MachineId = GetMachineId(),
            IssueDate = today,
            ExpiresOn = today.AddDays(Math.Max(1, _options.TrialDays)),
            IsTrial = true,
            TrialExtensions = 0,
            GracePeriodEnd = null,
            GraceExtensions = 0,
            IsOnlineActivation = false,
            CreatedBy = "System",
            CreatedDate = DateTime.Now,
            ModifiedDate = DateTime.Now
        });
        await db.SaveChangesAsync();
    }

    public async Task<LicenseSettings> GetLicenseSettingsAsync()
    {
        // Initializing first guarantees that the FirstAsync below finds row 1 instead of throwing
        // on an empty table.
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        return await db.LicenseSettings.AsNoTracking().FirstAsync(x => x.Id == 1);
    }

    /// <summary>
    /// Works in a fixed order: evaluate the stored row, try the software licence only when the
    /// stored row rules the install out, then enrich whichever status is returned.
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.AsNoTracking().FirstAsync(x => x.Id == 1);
        var machineId = GetMachineId();
        var today = DateTime.Today;

        var dbStatus = EvaluateDbLicense(row, machineId, today);
        // The stored status wins when valid, and also when invalid if the row is online-activated
        // or a trial. So the software licence is consulted only for an expired, offline, non-trial
        // row.
        if (dbStatus.IsValid || row.IsOnlineActivation || row.IsTrial)
        {
            await EnrichStatusAsync(dbStatus, row);
            return dbStatus;
        }

        // Checks the software licence, with null as the only argument, as a second source for rows
        // activated offline.
        var softwareStatus = SoftwareLicenseService.ValidateCurrentLicense(null);
        if (softwareStatus.IsValid)
        {
            var status = new LicenseStatus
            {
                IsValid = true,
                Message = softwareStatus.Message,
                ClientName = softwareStatus.ClientName,
                ExpiresOn = softwareStatus.ExpiresOn,
                DaysRemaining = softwareStatus.ExpiresOn.HasValue ? Math.Max(0, (softwareStatus.ExpiresOn.Value.Date - today).Days) : 9999,
                MachineId = machineId,
                IsTrial = false,
                IsOnlineActivation = false,
                MaxConcurrentUsers = Math.Max(1, row.MaxConcurrentUsers),
                LastValidatedOnline = row.LastValidatedOnline
            };
            await EnrichStatusAsync(status, row);
            return status;
        }

        // When both sources fail, the invalid stored status is returned, so its expired message
        // and extension flags reach the caller.
        await EnrichStatusAsync(dbStatus, row);
        return dbStatus;
    }

    /// <summary>
    /// Adds the data EvaluateDbLicense does not compute: the last online validation, a seat limit
    /// of at least 1, the live session count and the expiry warning.
    /// </summary>
    private async Task EnrichStatusAsync(LicenseStatus status, LicenseSettings row)
    {
        status.LastValidatedOnline = row.LastValidatedOnline;
        // A positive seat limit already on the status is kept; otherwise the row's value is used,
        // and the result is never below 1.
        status.MaxConcurrentUsers = Math.Max(1, status.MaxConcurrentUsers > 0 ? status.MaxConcurrentUsers : row.MaxConcurrentUsers);
        // Counts active interactive sessions on every machine, because no machine is excluded
        // here.
        status.ActiveSessions = await GetActiveSessionsCountAsync();
        var warnDays = Math.Max(1, _options.WarnDaysBeforeExpiry);
        // With WarnDaysBeforeExpiry at 7 and DaysRemaining at 5 the warning is set. Grace-period
        // and invalid statuses never warn.
        status.NeedsExpiryWarning = status.IsValid && !status.IsInGracePeriod && status.DaysRemaining <= warnDays;
    }

    public async Task<(bool Success, DateTime NewExpiry, string Message)> ExtendTrialAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);

        // Only rows that are online-activated and not trial are refused here; rows activated
        // offline pass this check.
        if (row.IsOnlineActivation && !row.IsTrial)
            return (false, row.ExpiresOn, "This installation is already licensed. Trial extension is not available.");

        if (row.TrialExtensions >= _options.MaxTrialExtensions)
            return (false, row.ExpiresOn, $"Trial already extended {_options.MaxTrialExtensions} time(s). Please activate a full license.");

        var today = DateTime.Today;
        // The extension is added to the later of the current expiry and today, so unused days are
        // kept. With TrialDays 30, an expiry 5 days ahead becomes 35 days ahead, while one 10 days
        // past becomes today plus 30.
        var baseDate = row.ExpiresOn.Date >= today ? row.ExpiresOn.Date : today;
        row.ExpiresOn = baseDate.AddDays(Math.Max(1, _options.TrialDays));
        row.IsTrial = true;
        row.TrialExtensions += 1;
        // Clearing the explicit grace end lets EvaluateDbLicense derive grace from the new expiry
        // later.
        row.GracePeriodEnd = null;
        // A stored machine id is kept; the current one fills only a null value.
        row.MachineId ??= GetMachineId();
        row.ModifiedBy = "System";
        row.ModifiedDate = DateTime.Now;
        await db.SaveChangesAsync();

        return (true, row.ExpiresOn, $"Trial extended to {row.ExpiresOn:dd-MMM-yyyy} (extension {row.TrialExtensions}/{_options.MaxTrialExtensions}).");
    }

    public async Task<(bool Success, DateTime NewGraceEnd, string Message)> ExtendGracePeriodAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);

        // The cap is checked before the expiry, so a capped row reports its grace end, or its
        // expiry when there is none.
        if (row.GraceExtensions >= _options.MaxGraceExtensions)
            return (false, row.GracePeriodEnd ?? row.ExpiresOn, $"Grace already extended {_options.MaxGraceExtensions} time(s). Please activate/renew license.");

        var today = DateTime.Today;
        // Grace can be extended only once the expiry day itself has passed.
        if (row.ExpiresOn.Date >= today)
            return (false, row.ExpiresOn, "License has not expired yet. Grace extension is only after expiry.");

        // A grace period still running is lengthened from its end; a lapsed or absent one starts
        // from today. With GraceDays 7, a grace end 3 days ahead becomes 10 days ahead.
        var baseDate = row.GracePeriodEnd != null && row.GracePeriodEnd.Value.Date >= today
            ? row.GracePeriodEnd.Value.Date
            : today;
        // ExpiresOn stays in the past, so status evaluation takes the grace branch and uses this
        // stored end.
        row.GracePeriodEnd = baseDate.AddDays(Math.Max(1, _options.GraceDays));
        row.GraceExtensions += 1;
        row.ModifiedBy = "System";
        row.ModifiedDate = DateTime.Now;
        await db.SaveChangesAsync();

        return (true, row.GracePeriodEnd.Value, $"Grace extended to {row.GracePeriodEnd:dd-MMM-yyyy} (extension {row.GraceExtensions}/{_options.MaxGraceExtensions}).");
    }

    public async Task<(bool Success, DateTime NewExpiry, string Message)> ApplyVendorSecretExtensionAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);

        // Counts against the same GraceExtensions counter that ExtendGracePeriodAsync raises, and
        // is refused once that counter reaches 2 from either method.
        if (row.GraceExtensions >= 2)
            return (false, row.ExpiresOn, $"Secret extension already used {2} time(s).");

        var today = DateTime.Today;
        // The new expiry starts from the latest of today, the current expiry and any grace end.
        // For an expired row with grace ending 4 days ahead and TrialDays 30, the expiry becomes
        // 34 days ahead.
        var baseDate = row.ExpiresOn.Date >= today ? row.ExpiresOn.Date : today;
        if (row.GracePeriodEnd != null && row.GracePeriodEnd.Value.Date > baseDate)
            baseDate = row.GracePeriodEnd.Value.Date;

        var add = Math.Max(1, _options.TrialDays);
        row.ExpiresOn = baseDate.AddDays(add);
        // The expiry now lies in the future, so the grace end is cleared; IsTrial is left as it
        // was.
        row.GracePeriodEnd = null;
        row.GraceExtensions += 1;
        row.MachineId ??= GetMachineId();
        row.ModifiedBy = "VendorSecret";
        row.ModifiedDate = DateTime.Now;
        await db.SaveChangesAsync();

        return (true, row.ExpiresOn, $"Extended to {row.ExpiresOn:dd-MMM-yyyy} ({row.GraceExtensions}/{2}).");
    }

    public async Task<(bool Success, string Message)> ActivateOnlineAsync(string clientCode, string activationKey)
    {
        await EnsureInitializedAsync();
        // The client code is trimmed and upper-cased before it is sent, while the activation key
        // is only trimmed.
        clientCode = (clientCode ?? string.Empty).Trim().ToUpperInvariant();
        activationKey = (activationKey ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(clientCode) || string.IsNullOrWhiteSpace(activationKey))
            return (false, "Client code and activation key are required.");

        var machineId = GetMachineId();
        var usage = await _usage.PrepareSnapshotAsync();
        var (ok, message, payload) = await _api.ActivateAsync(clientCode, activationKey, machineId, usage);
        // A failed call or a missing payload returns the server message and leaves the stored row
        // untouched.
        if (!ok || payload == null)
            return (false, message);

        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);
        // ApplyPayload also stamps LastValidatedOnline, so the periodic check counts activation as
        // a fresh validation. Trial and grace are cleared afterwards, because ApplyPayload does
        // not touch them.
        ApplyPayload(row, payload, machineId, isOnline: true);
        row.IsTrial = false;
        row.GracePeriodEnd = null;
        await db.SaveChangesAsync();

        return (true, $"Licensed for {payload.ClientName ?? clientCode} until {payload.ExpiresOn:dd-MMM-yyyy}.");
    }

    public async Task<(bool Success, string Message)> ValidateOnlineAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);
        // Needs both the online flag and a stored client code, because the client code is the key
        // sent to the server.
        if (!row.IsOnlineActivation || string.IsNullOrWhiteSpace(row.ClientCode))
            return (false, "This PC is not online-activated yet.");

        var usage = await _usage.PrepareSnapshotAsync();
        var machineId = GetMachineId();
        var (ok, message, payload) = await _api.ValidateAsync(row.ClientCode, machineId, usage);
        if (!ok || payload == null)
            return (false, message);

        ApplyPayload(row, payload, machineId, isOnline: true);
        row.IsTrial = false;
        row.LastValidatedOnline = DateTime.Now;
        await db.SaveChangesAsync();
        return (true, message);
    }

    public async Task<(bool Attempted, bool Valid, string Message)> EnsurePeriodicOnlineValidationAsync()
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.AsNoTracking().FirstAsync(x => x.Id == 1);
        // Local and trial rows report Attempted false and Valid true, so callers treat them as
        // needing no server check.
        if (!row.IsOnlineActivation || string.IsNullOrWhiteSpace(row.ClientCode))
            return (false, true, "Local/trial license — VPS revalidation not required.");

        var intervalDays = Math.Max(1, _options.OnlineRevalidateIntervalDays);
        // Due when there is no earlier validation or when the last validation date plus the
        // interval is today or earlier. With a 7-day interval, a validation 3 days ago is not due
        // and one 7 days ago is.
        if (row.LastValidatedOnline.HasValue &&
            row.LastValidatedOnline.Value.Date.AddDays(intervalDays) > DateTime.Today)
        {
            return (false, true,
                $"VPS revalidation not due until {row.LastValidatedOnline.Value.Date.AddDays(intervalDays):dd-MMM-yyyy}.");
        }

        // ValidateOnlineAsync loads and saves the row in its own context; the untracked row here
        // is used only for the failure message.
        var (ok, msg) = await ValidateOnlineAsync();
        if (ok)
            return (true, true, "VPS license revalidated. " + msg);

        // A failed revalidation changes nothing stored, so the local expiry keeps governing
        // GetLicenseStatusAsync.
        return (true, false,
            $"VPS revalidation skipped (offline or error): {msg}. Using local expiry {row.ExpiresOn:dd-MMM-yyyy}.");
    }

    public async Task<IReadOnlyList<LicenseActiveSessionInfo>> GetActiveLoginSessionsAsync()
    {
        await using var db = _dbManager.GetMasterContext();
        // Stale sessions are closed first, so this list agrees with the counts used by
        // CanUserLoginAsync.
        await DeactivateStaleSessionsAsync(db);

        var sessions = await db.UserSessions.AsNoTracking()
            .Include(s => s.User)
            .Where(s => s.IsActive && s.SessionType == "Interactive")
            .OrderByDescending(s => s.LoginTime)
            .ToListAsync();

        return sessions.Select(s => new LicenseActiveSessionInfo
        {
            Username = s.User?.Username ?? $"User#{s.UserId}",
            FullName = s.User?.FullName ?? "",
            MachineName = string.IsNullOrWhiteSpace(s.MachineName) ? "(unknown PC)" : s.MachineName!,
            LoginTime = s.LoginTime,
            LastActivity = s.LastActivity
        }).ToList();
    }

    /// <summary>
    /// Completes at once with failure and today's date, ignoring the code and leaving the database
    /// untouched.
    /// </summary>
    public Task<(bool Success, DateTime NewExpiry, string Message)> ApplyRenewalCodeAsync(string code)
    {
        // Online renewal uses ActivateOnlineAsync with portal activation key from VPS.
        return Task.FromResult((false, DateTime.Today, "Use online Activate with the portal Activation Key."));
    }

    /// <summary>
    /// Marks an offline activation without changing ExpiresOn. After that date such a row gets no
    /// implicit grace, and GetLicenseStatusAsync falls back to the software licence.
    /// </summary>
    public async Task ActivateLicenseAsync(string clientName, string licenseKey, string edition)
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);
        row.ClientName = clientName;
        row.LicenseKey = licenseKey;
        row.Edition = string.IsNullOrWhiteSpace(edition) ? "Standard" : edition;
        row.IsTrial = false;
        row.IsOnlineActivation = false;
        row.MachineId = GetMachineId();
        row.ModifiedDate = DateTime.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Copies the listed fields from the caller's object wholesale; WhatsAppEnabled and the
    /// creation fields are not copied. It does not initialize first, so FirstAsync throws when row
    /// 1 does not exist.
    /// </summary>
    public async Task UpdateLicenseSettingsAsync(LicenseSettings settings)
    {
        await using var db = _dbManager.GetMasterContext();
        var row = await db.LicenseSettings.FirstAsync(x => x.Id == 1);
        row.Edition = settings.Edition;
        row.MaxUsers = settings.MaxUsers;
        row.MaxConcurrentUsers = settings.MaxConcurrentUsers;
        row.ClientName = settings.ClientName;
        row.ClientCode = settings.ClientCode;
        row.MachineId = settings.MachineId;
        row.LicenseKey = settings.LicenseKey;
        row.IssueDate = settings.IssueDate;
        row.ExpiresOn = settings.ExpiresOn;
        row.RenewalDate = settings.RenewalDate;
        row.RenewalCode = settings.RenewalCode;
        row.IsTrial = settings.IsTrial;
        row.TrialExtensions = settings.TrialExtensions;
        row.GracePeriodEnd = settings.GracePeriodEnd;
        row.GraceExtensions = settings.GraceExtensions;
        row.LastValidatedOnline = settings.LastValidatedOnline;
        row.IsOnlineActivation = settings.IsOnlineActivation;
        row.ModifiedBy = settings.ModifiedBy;
        row.ModifiedDate = DateTime.Now;
        await db.SaveChangesAsync();
    }

    public async Task<(bool Allowed, string Message)> CanUserLoginAsync(int userId, string? machineId)
    {
        await EnsureInitializedAsync();
        await using var db = _dbManager.GetMasterContext();

        var user = await db.AppUsers.AsNoTracking().FirstOrDefaultAsync(u => u.Id == userId);
        // A user with RoleId 0 is always allowed. An unknown user id gives null, which is not 0,
        // so that user goes through the seat check.
        if (user?.RoleId == 0)
            return (true, "SuperAdmin bypasses concurrent seat limit.");

        await DeactivateStaleSessionsAsync(db);

        var lic = await db.LicenseSettings.AsNoTracking().FirstAsync(x => x.Id == 1);
        var max = Math.Max(1, lic.MaxConcurrentUsers);
        // A blank or missing machine id excludes nothing, so sessions on every machine are
        // counted.
        var mid = (machineId ?? string.Empty).Trim();

        // Sessions on the caller's own machine are not counted, so logging in again from a PC that
        // already holds a seat takes no extra one.
        var seatedOnOtherMachines = await db.UserSessions
            .CountAsync(s => s.IsActive
                             && s.SessionType == "Interactive"
                             && (mid.Length == 0 || s.MachineId != mid));

        // The comparison uses >= because the new login would add one session. With a limit of 3
        // and 3 sessions on other PCs the login is refused; with 2 it is allowed.
        if (seatedOnOtherMachines >= max)
        {
            return (false,
                $"Maximum concurrent users reached ({seatedOnOtherMachines}/{max}). " +
                "Log out on another PC, or ask the vendor to raise MaxConcurrentUsers on the license.");
        }

        return (true, $"Seat available ({seatedOnOtherMachines}/{max} in use on other PCs).");
    }

    public async Task<int> GetActiveSessionsCountAsync(string? excludeMachineId = null)
    {
        await using var db = _dbManager.GetMasterContext();
        await DeactivateStaleSessionsAsync(db);
        var mid = (excludeMachineId ?? string.Empty).Trim();
        // Uses the same filter as CanUserLoginAsync; with the default null argument no machine is
        // excluded.
        return await db.UserSessions.CountAsync(s => s.IsActive
                                                     && s.SessionType == "Interactive"
                                                     && (mid.Length == 0 || s.MachineId != mid));
    }

    /// <summary>
    /// Closes every active session whose last activity is more than 24 hours old. An existing
    /// LogoutTime is kept, and the save runs only when something changed.
    /// </summary>
    private static async Task DeactivateStaleSessionsAsync(ObtaVex.Data.MasterDbContext db)
    {
        var cutoff = DateTime.Now.AddHours(-24);
        var stale = await db.UserSessions.Where(s => s.IsActive && s.LastActivity < cutoff).ToListAsync();
        if (stale.Count == 0) return;
        foreach (var s in stale)
        {
            s.IsActive = false;
            s.LogoutTime ??= DateTime.Now;
        }
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns one of three outcomes: active until the end of the expiry day, in grace, or expired.
    /// Extension counts are reported the same way in all three.
    /// </summary>
    private LicenseStatus EvaluateDbLicense(LicenseSettings row, string machineId, DateTime today)
    {
        // Remaining extension counts are clamped at 0, so a stored count above the configured
        // maximum does not show as negative.
        var trialExtensionsRemaining = Math.Max(0, _options.MaxTrialExtensions - row.TrialExtensions);
        var graceExtensionsRemaining = Math.Max(0, _options.MaxGraceExtensions - row.GraceExtensions);
        var maxConcurrent = Math.Max(1, row.MaxConcurrentUsers);

        // Valid through the whole expiry day, with DaysRemaining 0 on that day.
        if (row.ExpiresOn.Date >= today)
        {
            return new LicenseStatus
            {
                IsValid = true,
                Message = row.IsTrial
                    ? $"Trial active — expires {row.ExpiresOn:dd-MMM-yyyy}. Seats: {maxConcurrent} concurrent."
                    : $"License active — expires {row.ExpiresOn:dd-MMM-yyyy}. Seats: {maxConcurrent} concurrent.",
                ClientName = row.ClientName,
                ClientCode = row.ClientCode,
                ExpiresOn = row.ExpiresOn,
                MachineId = machineId,
                DaysRemaining = (row.ExpiresOn.Date - today).Days,
                IsTrial = row.IsTrial,
                IsInGracePeriod = false,
                IsOnlineActivation = row.IsOnlineActivation,
                TrialExtensionsUsed = row.TrialExtensions,
                TrialExtensionsRemaining = trialExtensionsRemaining,
                GraceExtensionsUsed = row.GraceExtensions,
                GraceExtensionsRemaining = graceExtensionsRemaining,
                CanExtendTrial = row.IsTrial && trialExtensionsRemaining > 0,
                CanExtendGrace = false,
                MaxConcurrentUsers = maxConcurrent
            };
        }

        // An explicit grace end wins. Otherwise trial and online-activated rows get GraceDays
        // after expiry (0 allowed here), and offline full licences get no grace. For a trial
        // expired 2 days ago with GraceDays 7, grace ends 5 days ahead and DaysRemaining is 5.
        var graceEnd = row.GracePeriodEnd?.Date ?? ((row.IsTrial || row.IsOnlineActivation)
            ? row.ExpiresOn.Date.AddDays(Math.Max(0, _options.GraceDays))
            : (DateTime?)null);
        if (graceEnd != null && graceEnd.Value >= today)
        {
            return new LicenseStatus
            {
                IsValid = true,
                Message = $"License in grace period until {graceEnd.Value:dd-MMM-yyyy}.",
                ClientName = row.ClientName,
                ClientCode = row.ClientCode,
                ExpiresOn = row.ExpiresOn,
                MachineId = machineId,
                DaysRemaining = (graceEnd.Value - today).Days,
                IsTrial = row.IsTrial,
                IsInGracePeriod = true,
                IsOnlineActivation = row.IsOnlineActivation,
                TrialExtensionsUsed = row.TrialExtensions,
                TrialExtensionsRemaining = trialExtensionsRemaining,
                GraceExtensionsUsed = row.GraceExtensions,
                GraceExtensionsRemaining = graceExtensionsRemaining,
                CanExtendTrial = row.IsTrial && trialExtensionsRemaining > 0,
                CanExtendGrace = graceExtensionsRemaining > 0,
                MaxConcurrentUsers = maxConcurrent
            };
        }

        // The expired status carries DaysRemaining 0 but still reports whether trial or grace can
        // be extended.
        return new LicenseStatus
        {
            IsValid = false,
            MaxConcurrentUsers = maxConcurrent,
            Message = row.IsTrial
                ? $"Trial expired on {row.ExpiresOn:dd-MMM-yyyy}. Extend trial or activate license."
                : $"License expired on {row.ExpiresOn:dd-MMM-yyyy}. Activate/renew from vendor portal.",
            ClientName = row.ClientName,
            ClientCode = row.ClientCode,
            ExpiresOn = row.ExpiresOn,
            MachineId = machineId,
            DaysRemaining = 0,
            IsTrial = row.IsTrial,
            IsInGracePeriod = false,
            IsOnlineActivation = row.IsOnlineActivation,
            TrialExtensionsUsed = row.TrialExtensions,
            TrialExtensionsRemaining = trialExtensionsRemaining,
            GraceExtensionsUsed = row.GraceExtensions,
            GraceExtensionsRemaining = graceExtensionsRemaining,
            CanExtendTrial = row.IsTrial && trialExtensionsRemaining > 0,
            CanExtendGrace = graceExtensionsRemaining > 0
        };
    }

    /// <summary>
    /// Overwrites the server-controlled fields from the payload, turning DateOnly values into
    /// midnight DateTimes. Trial and grace state are left to the callers.
    /// </summary>
    private static void ApplyPayload(LicenseSettings row, LicenseApiPayload payload, string machineId, bool isOnline)
    {
        row.ClientCode = payload.ClientCode;
        row.ClientName = payload.ClientName;
        row.Edition = string.IsNullOrWhiteSpace(payload.Edition) ? "Standard" : payload.Edition;
        row.IssueDate = payload.IssueDate.ToDateTime(TimeOnly.MinValue);
        row.ExpiresOn = payload.ExpiresOn.ToDateTime(TimeOnly.MinValue);
        row.RenewalDate = payload.RenewDate?.ToDateTime(TimeOnly.MinValue);
        // Once a machine id is stored it is kept; the payload's id, or failing that the local one,
        // fills only an empty value.
        if (string.IsNullOrWhiteSpace(row.MachineId))
            row.MachineId = string.IsNullOrWhiteSpace(payload.MachineId) ? machineId : payload.MachineId;
        row.LicenseKey = payload.LicenseToken;
        row.WhatsAppEnabled = payload.WhatsAppEnabled;
        // Seat limits from the server are clamped to at least 1.
        row.MaxUsers = Math.Max(1, payload.MaxUsers);
        row.MaxConcurrentUsers = Math.Max(1, payload.MaxConcurrentUsers);
        row.IsOnlineActivation = isOnline;
        row.LastValidatedOnline = DateTime.Now;
        row.ModifiedBy = "OnlineActivate";
        row.ModifiedDate = DateTime.Now;
    }

    private static async Task EnsureSchemaAsync(ObtaVex.Data.MasterDbContext db)
    {
        var schema = "master";
        try
        {
            // Uses PostgreSQL syntax against the "master" schema. ADD COLUMN IF NOT EXISTS makes
            // repeated runs harmless, while the LicenseKey type change runs on every call.
            await db.Database.ExecuteSqlRawAsync($@"ALTER TABLE {schema}.""LicenseSettings"" ADD COLUMN IF NOT EXISTS ""ClientCode"" character varying(50) NULL;
ALTER TABLE {schema}.""LicenseSettings"" ALTER COLUMN ""LicenseKey"" TYPE character varying(4000);
ALTER TABLE {schema}.""LicenseSettings"" ADD COLUMN IF NOT EXISTS ""WhatsAppEnabled"" boolean NOT NULL DEFAULT false;");
        }
        catch
        {
        }
    }
}
