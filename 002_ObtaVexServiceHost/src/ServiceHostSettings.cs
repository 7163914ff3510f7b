using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ObtaVex.Services;
using ObtaVex.Services.Reporting;

namespace ObtaVex.ServiceHost;

public sealed class ServiceHostSettings
{
    public bool AutoStartWithMainApp { get; set; } = true;
    public bool RunInSystemTray { get; set; } = true;
    public bool StartWithWindows { get; set; } = true;
    public AutoBackupSettings AutoBackup { get; set; } = new();
    public LicenseSettings License { get; set; } = new();
    public AutoEmailSettings Email { get; set; } = new();
    public AutoWhatsAppSettings WhatsApp { get; set; } = new();
    public MobileSyncSettings MobileSync { get; set; } = new();
    public OrderIntakeSettings OrderIntake { get; set; } = new();
    public EInvoiceAutomationSettings EInvoice { get; set; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    private sealed class ServiceHostSettingsFile
    {
        public ServiceHostSettings ServiceHost { get; set; } = new();
    }

    public static ServiceHostSettings Load()
    {
        var path = GetConfigPath();
        // Seeding runs before the existence check and throws if it cannot write. The default below
        // is reached only if the file disappears in between.
        EnsureRuntimeConfigExists(path);

        if (!File.Exists(path))
            return new ServiceHostSettings();

        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Only the "ServiceHost" section is read. Save rewrites the file with this section alone,
        // so other top-level keys are dropped on the next save.
        if (!doc.RootElement.TryGetProperty(nameof(ServiceHost), out var section))
            return new ServiceHostSettings();

        // Names match case-insensitively. A null section yields defaults.
        var settings = JsonSerializer.Deserialize<ServiceHostSettings>(section.GetRawText(), JsonOptions) ?? new ServiceHostSettings();
        // Missing or empty job lists are replaced with the defaults, so listing no jobs never
        // means having no jobs.
        if (settings.Email.Jobs == null || settings.Email.Jobs.Count == 0)
            settings.Email.Jobs = AutoEmailSettings.CreateDefaultJobs();
        if (settings.WhatsApp.Jobs == null || settings.WhatsApp.Jobs.Count == 0)
            settings.WhatsApp.Jobs = AutoWhatsAppSettings.CreateDefaultJobs();
        // Blank values fall back to "Meta" as the provider and "91" as the country code.
        if (string.IsNullOrWhiteSpace(settings.WhatsApp.Provider))
            settings.WhatsApp.Provider = "Meta";
        if (string.IsNullOrWhiteSpace(settings.WhatsApp.DefaultCountryCode))
            settings.WhatsApp.DefaultCountryCode = "91";
        // Explicit JSON nulls override the property initializers, so these sections are rebuilt
        // after deserializing.
        settings.OrderIntake ??= new OrderIntakeSettings();
        settings.OrderIntake.Channels ??= new OrderIntakeChannelSettings();
        return settings;
    }

    public static void Save(ServiceHostSettings settings)
    {
        var path = GetConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var payload = new ServiceHostSettingsFile { ServiceHost = settings };
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        // The JSON goes to a side file first, so a serialization or write failure leaves the
        // existing config untouched.
        var temp = path + ".tmp";
        File.WriteAllText(temp, json);
        File.Copy(temp, path, overwrite: true);
        File.Delete(temp);
    }

    public static string GetConfigPath()
    {
        return SharedInstallPaths.GetServiceHostConfigPath();
    }

    private static void EnsureRuntimeConfigExists(string runtimePath)
    {
        // An existing runtime config is never replaced by a sample.
        if (File.Exists(runtimePath))
            return;

        Directory.CreateDirectory(Path.GetDirectoryName(runtimePath)!);
        // The first candidate that exists wins: sample before full config, and the app folder
        // before the install root.
        foreach (var candidate in GetSampleConfigCandidates())
        {
            if (!File.Exists(candidate))
                continue;

            // Copy throws rather than overwrite if the file appeared after the check above.
            File.Copy(candidate, runtimePath, overwrite: false);
            return;
        }

        // Last resort is a minimal config with mobile sync off; every other value comes from the
        // class defaults.
        File.WriteAllText(runtimePath,
            "{\n  \"ServiceHost\": {\n    \"MobileSync\": {\n      \"Enabled\": false\n    }\n  }\n}");
    }

    private static IEnumerable<string> GetSampleConfigCandidates()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Config", "servicehost.sample.json");
        yield return Path.Combine(baseDir, "Config", "servicehost.json");

        var installRoot = SharedInstallPaths.GetInstallRootDirectory();
        // The install-root pair is skipped when the root is the app folder, so the same paths are
        // not probed twice.
        if (!string.Equals(installRoot, baseDir, StringComparison.OrdinalIgnoreCase))
        {
            yield return Path.Combine(installRoot, "Config", "servicehost.sample.json");
            yield return Path.Combine(installRoot, "Config", "servicehost.json");
        }
    }
}

public sealed class AutoBackupSettings
{
    public bool Enabled { get; set; } = true;
    public string ScheduleMode { get; set; } = "Interval";
    public int IntervalHours { get; set; } = 1;
    public string DailyAtLocalTime { get; set; } = "23:00";
    public string BackupDirectory { get; set; } = string.Empty;
    public int MaxBackupsToKeep { get; set; } = 30;
    public bool RunImmediatelyWhenNoPreviousBackup { get; set; } = true;
    public int MinimumHoursBetweenBackups { get; set; } = 1;
    public string BackupNamePrefix { get; set; } = "auto";
}

public sealed class LicenseSettings
{
    public bool Enabled { get; set; } = true;
    public int WarnDaysBeforeExpiry { get; set; } = 30;
}

public sealed class MobileSyncSettings
{
    public bool Enabled { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public int UploadIntervalMinutes { get; set; } = 15;
    public string ClientCode { get; set; } = "DEMO";
    public string Username { get; set; } = "syncagent";
    public string Password { get; set; } = string.Empty;
    public bool PushCatalog { get; set; } = true;
    public bool PushOutstanding { get; set; } = true;
    public bool PullOrders { get; set; } = true;
    public bool PullCollections { get; set; } = true;
    public bool CreateReceiptsAsPendingApproval { get; set; } = true;
    public string? LastSyncStatus { get; set; }
    public DateTime? LastSyncUtc { get; set; }
}

public sealed class OrderIntakeSettings
{
    public bool Enabled { get; set; }
    public OrderIntakeChannelSettings Channels { get; set; } = new();
    public bool RequireStaffConfirmBeforeBill { get; set; } = true;
    public string? LastStatus { get; set; }
    public DateTime? LastStatusUtc { get; set; }
}

public sealed class OrderIntakeChannelSettings
{
    public bool Voice { get; set; }
    public bool WhatsApp { get; set; }
    public bool Photo { get; set; }
}

public sealed class EInvoiceAutomationSettings
{
    public bool Enabled { get; set; }
    public bool EnforceThirtyDayReportingLimit { get; set; }
    public string ProviderMode { get; set; } = "ManualJson";
    public string ExportDirectory { get; set; } = string.Empty;
    public string ResponseDirectory { get; set; } = string.Empty;
    public bool AutoPushOnSave { get; set; }
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string Gstin { get; set; } = string.Empty;
    public bool BulkIrnExportEnabled { get; set; } = true;
    public int BulkMaxFileBytes { get; set; } = 1_900_000;
    public string AutoBulkExportAtLocalTime { get; set; } = string.Empty;
    public bool EWayBillEnabled { get; set; }
    public bool ResponseSyncEnabled { get; set; } = true;
    public int MaximumResponseFilesPerCycle { get; set; } = 100;
}
