/*
 * Entry point of a PostgreSQL maintenance tool that runs either a GUI wizard or one CLI command.
 * Main decides between GUI, help and command mode, and RunCommandAsync dispatches the lowercased
 * first argument to a Run* handler. Commands that need the schema present bootstrap the master and
 * year databases first. Each handler returns the process exit code: 0 for success, 1 for failure,
 * and 2 for the corruption scan and GST readiness checks when they find problems. The reindex,
 * readiness and status paths build a fresh dependency-injection container on each call, so no
 * service state carries over between them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ObtaVex.Tests")]

namespace ObtaVex.DatabaseTool;

/// <summary>
/// Static host for the command handlers; its internal members are reachable from ObtaVex.Tests
/// through the InternalsVisibleTo attribute above.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Default recipient for support-pack email, used when --to is absent or blank and quoted in
    /// the console hint printed without --email.
    /// </summary>
    internal const string VendorSupportEmail = "support@vendor.example";

    /// <summary>
    /// Attachment ceiling of 23 × 1024 × 1024 = 24,117,248 bytes, checked against the ZIP's length
    /// before any SMTP send is attempted.
    /// </summary>
    private const long MaxEmailAttachmentBytes = 23 * 1024 * 1024;

    /// <summary>
    /// Runs a command without the GUI or help checks in Main, so the caller must pass a known
    /// command as the first argument.
    /// </summary>
    internal static Task<int> RunMaintenanceCommandAsync(params string[] args) => RunCommandAsync(args);

    [STAThread]
    public static int Main(string[] args)
    {
        // Set first, before the GUI or any command can open a connection, so that Npgsql reads the
        // legacy timestamp mapping when it first loads its settings.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Every failure, in GUI or CLI mode, ends here with exit code 1 rather than an unhandled
        // exception.
        try
        {
            // Double-click / no args → GUI wizard.
            if (ShouldOpenGui(args))
            {
                // The GUI's own return value becomes the process exit code.
                var app = new DatabaseToolApp();
                return app.RunGui();
            }

            // Help is matched anywhere in the arguments, but only after ShouldOpenGui has returned
            // false.
            if (args.Contains("-h", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("--help", StringComparer.OrdinalIgnoreCase))
            {
                PrintHelp();
                return 0;
            }

            // Blocks on the async dispatcher because Main is synchronous; the STAThread attribute
            // it carries is needed by the WPF GUI branch.
            return RunCommandAsync(args).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            DatabaseToolLog.Error(ex.Message);
            // Writing to stderr is wrapped because a GUI-style launch may have no usable console;
            // if the write throws, a message box shows the error instead.
            try
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
            }
            catch
            {
                MessageBox.Show(ex.Message, "ObtaVex Database Tool", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return 1;
        }
    }

    /// <summary>
    /// Decides the mode from the raw arguments: no arguments or a --gui / /gui flag anywhere means
    /// GUI, a help flag as the first argument means CLI, and otherwise the first argument must
    /// match one of the known command names to stay in the CLI. For example, "backup" returns
    /// false, while "foo" returns true and opens the GUI instead of reaching the unknown-command
    /// error.
    /// </summary>
    private static bool ShouldOpenGui(string[] args)
    {
        if (args.Length == 0)
            return true;

        if (args.Any(a => a.Equals("--gui", StringComparison.OrdinalIgnoreCase) ||
                          a.Equals("/gui", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Trimmed and lowercased here, so " Status " matches "status" in the list below.
        var first = args[0].Trim().ToLowerInvariant();
        if (first is "-h" or "--help" or "/?")
            return false;

        // This list has to stay in step with the switch in RunCommandAsync; a command missing here
        // opens the GUI instead of running.
        return first is "status" or "backup" or "vacuum" or "health-check" or "support-pack" or "scan-corruption" or "support-restore" or "cleanup-backups" or "export-sql" or "verify-backup" or "gst-readiness"
            or "restore" or "reindex" or "analyze" or "reindex-all" or "vacuum-full" or "schema-upgrade" or "repair-connections"
            ? false
            : true;
    }

    /// <summary>
    /// Assumes at least one argument, which Main guarantees because an empty array goes to the GUI.
    /// </summary>
    private static async Task<int> RunCommandAsync(string[] args)
    {
        var command = args[0].ToLowerInvariant();
        // Only the commands listed in RequiresDatabaseBootstrap initialise the databases before
        // running; the others go straight to their handlers.
        if (RequiresDatabaseBootstrap(command))
        {
            await EnsureDatabaseReadyAsync();
        }

        return command switch
        {
            "status" => PrintStatus(),
            "health-check" => await RunHealthCheckAsync(),
            "scan-corruption" => await RunCorruptionScanAsync(),
            "backup" => RunBackup(),
            "export-sql" => RunPlainSqlExport(),
            "verify-backup" => RunVerifyBackup(args),
            "restore" => await RunRestoreAsync(args),
            "support-pack" => RunSupportPack(args),
            "support-restore" => await RunSupportRestoreAsync(args),
            "reindex" => await RunReindexAsync(),
            "reindex-all" => await RunReindexAllAsync(),
            "analyze" => await RunAnalyzeAsync(),
            "schema-upgrade" => RunSchemaUpgrade(),
            "gst-readiness" => await RunGstReadinessAsync(),
            "vacuum" => await RunVacuumAsync(),
            "vacuum-full" => await RunVacuumFullAsync(),
            "cleanup-backups" => RunCleanupBackups(args),
            "repair-connections" => await RunRepairConnectionsAsync(),
            _ => throw new InvalidOperationException($"Unknown command '{command}'. Use --help.")
        };
    }

    /// <summary>
    /// Commands that rebuild indexes, analyze, upgrade the schema or vacuum, all of which need the
    /// master and year databases to exist first.
    /// </summary>
    private static bool RequiresDatabaseBootstrap(string command)
        => command is "reindex" or "analyze" or "schema-upgrade" or "vacuum" or "vacuum-full";

    /// <summary>
    /// Builds both option sets from the factory and hands them to the bootstrap service, which
    /// prepares the master and the year database together.
    /// </summary>
    private static async Task EnsureDatabaseReadyAsync()
    {
        var masterOptions = YearDbContextFactory.CreateMasterOptions();
        var yearOptions = YearDbContextFactory.CreateOptions();
        await PostgreSqlBootstrapService.InitializeAsync(masterOptions, yearOptions);
    }

    /// <summary>
    /// Read-only summary. Its catalog and re-index lines each open their own context or service
    /// container through the helpers below.
    /// </summary>
    private static int PrintStatus()
    {
        var info = DatabaseConnectionInfoService.GetLocalInfo();
        var backups = BackupService.ListBackupInfos();
        var license = SoftwareLicenseService.ValidateCurrentLicense();
        Console.WriteLine($"Database: {info.DatabaseName}");
        Console.WriteLine($"Connection: {info.DisplayConnectionString}");
        Console.WriteLine($"Install folder: {info.ApplicationFolder}");
        Console.WriteLine($"Index catalog: v{DatabaseIndexCatalog.CatalogVersion} (applied v{GetAppliedCatalog()})");
        Console.WriteLine($"Re-index pending: {IsReindexPending()}");
        Console.WriteLine($"Backups: {backups.Count} in {BackupService.GetBackupDirectory()}");
        Console.WriteLine($"License: {license.Message}");
        return 0;
    }

    /// <summary>
    /// Exit code depends only on the error count, so a report with warnings but no errors still
    /// returns 0.
    /// </summary>
    private static async Task<int> RunHealthCheckAsync()
    {
        var report = await DatabaseHealthService.RunHealthCheckAsync();
        var text = report.ToReport();
        DatabaseToolLog.Info($"Health check: {(report.IsHealthy ? "healthy" : "attention needed")}");
        Console.WriteLine(text);
        return report.Errors.Count == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs the scan with amcheck enabled and returns 2 on detected corruption, keeping it apart
    /// from the generic failure code 1 that Main uses for exceptions.
    /// </summary>
    private static async Task<int> RunCorruptionScanAsync()
    {
        var scan = await DatabaseHealthService.ScanForCorruptionAsync(runAmcheck: true);
        var text = scan.ToReport();
        DatabaseToolLog.Info($"Corruption scan: {scan.TablesScanned} table(s), {scan.TablesWithErrors} failure(s)");
        Console.WriteLine(text);
        return scan.CorruptionDetected ? 2 : 0;
    }

    private static int RunBackup()
    {
        // The label carries a local timestamp to the second, so two backups within the same second
        // get the same label.
        var backup = BackupService.CreateFullBackup($"maint_{DateTime.Now:yyyyMMdd_HHmmss}");
        DatabaseToolLog.Info($"Backup created: {backup.FilePath} ({backup.SizeDisplay})");
        Console.WriteLine($"Backup created: {backup.FilePath}");
        return 0;
    }

    private static int RunPlainSqlExport()
    {
        var path = BackupService.CreatePlainSqlExport($"plain_sql_{DateTime.Now:yyyyMMdd_HHmmss}");
        DatabaseToolLog.Info($"Plain SQL export created: {path}");
        Console.WriteLine($"Plain SQL export created: {path}");
        return 0;
    }

    /// <summary>
    /// With no --path, falls back to the first entry that BackupService.ListBackupInfos returns; it
    /// throws only when neither source gives a path.
    /// </summary>
    private static int RunVerifyBackup(string[] args)
    {
        var path = GetArgValue(args, "--path")
                   ?? BackupService.ListBackupInfos().FirstOrDefault()?.FilePath;
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("verify-backup requires --path <backup-folder-or-file> when no backup exists.");

        var result = BackupService.VerifyBackup(path);
        Console.WriteLine(result.ToReport());
        DatabaseToolLog.Info($"Backup verification for {path}: {(result.IsValid ? "valid" : "invalid")}");
        return result.IsValid ? 0 : 1;
    }

    /// <summary>
    /// Restores from --path and, unless --no-pre-backup is given, lets BackupService take a safety
    /// backup first.
    /// </summary>
    private static async Task<int> RunRestoreAsync(string[] args)
    {
        var path = GetArgValue(args, "--path");
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("restore requires --path <backup-folder-or-file>");

        var skipPreBackup = args.Any(a => a.Equals("--no-pre-backup", StringComparison.OrdinalIgnoreCase));
        if (skipPreBackup)
            DatabaseToolLog.Info("Restore requested with --no-pre-backup. This is emergency mode only.");

        BackupService.RestoreBackup(path, createPreRestoreBackup: !skipPreBackup);
        DatabaseToolLog.Info($"Restore completed from {path}");
        Console.WriteLine(skipPreBackup
            ? "Restore completed. WARNING: pre-restore backup was skipped."
            : "Restore completed.");

        // After the restore, runs the analyze-only pass (runReindex false) so planner statistics
        // match the restored data; its result does not change this command's exit code.
        await RunReindexAsync(runReindex: false);
        return 0;
    }

    /// <summary>
    /// Client name comes from --name, then --client, then the literal "client". Emailing is
    /// optional, and an email failure is printed and logged but still returns 0, because the ZIP
    /// remains on disk.
    /// </summary>
    private static int RunSupportPack(string[] args)
    {
        var clientName = GetArgValue(args, "--name")
                         ?? GetArgValue(args, "--client")
                         ?? "client";

        var info = BackupService.CreateSupportPack(clientName);
        DatabaseToolLog.Info($"Support pack created: {info.FolderPath}");

        Console.WriteLine("Support pack ready to send to developer:");
        Console.WriteLine($"  Folder : {info.FolderPath}");
        Console.WriteLine($"  ZIP    : {info.ZipPath}");
        Console.WriteLine($"  Source DB: {info.DatabaseName}");
        Console.WriteLine();

        var sendEmail = HasFlag(args, "--email");
        if (sendEmail)
        {
            var to = GetArgValue(args, "--to") ?? VendorSupportEmail;
            var emailResult = TryEmailSupportPack(info.ZipPath, clientName, to);
            if (emailResult.Success)
            {
                Console.WriteLine($"EMAIL: {emailResult.Message}");
                DatabaseToolLog.Info($"Support pack emailed: {emailResult.Message}");
            }
            else
            {
                Console.WriteLine($"EMAIL FAILED: {emailResult.Message}");
                Console.WriteLine("ZIP is still on disk — send it manually (Drive / WhatsApp / USB).");
                DatabaseToolLog.Error($"Support pack email failed: {emailResult.Message}");
            }
        }
        else
        {
            Console.WriteLine("Copy the ZIP (or folder) to your laptop, then run support-restore.");
            Console.WriteLine($"Or re-run with --email to send via client SMTP to {VendorSupportEmail}.");
        }

        try
        {
            // Opens the support-pack folder through the shell; any exception, for example on a
            // machine with no desktop shell, is ignored because the pack is already written.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = BackupService.GetSupportPackDirectory(),
                UseShellExecute = true
            });
        }
        catch
        {
            /* optional folder open */
        }

        return 0;
    }

    /// <summary>
    /// Support ZIP under attachment limit → email with the ObtaVex report SMTP settings.
    /// </summary>
    internal static ReportEmailTestResult TryEmailSupportPack(string zipPath, string clientName, string toAddress = null)
    {
        if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
            return ReportEmailTestResult.Fail("Support pack ZIP not found.");

        var smtp = new ReportSmtpSettingsService();
        if (!smtp.GetSettings().IsConfigured)
        {
            return ReportEmailTestResult.Fail(
                "SMTP is not configured on this PC. In ObtaVex open Report Email (SMTP) Settings, save Host/From/credentials, then try again.");
        }

        var info = new FileInfo(zipPath);
        if (info.Length > MaxEmailAttachmentBytes)
        {
            var mb = info.Length / 1048576.0;
            return ReportEmailTestResult.Fail(
                $"ZIP is {mb:0.0} MB — too large for typical email (limit ~22 MB). " +
                "Send the file from Data\\SupportPacks via Drive, WhatsApp, or USB instead.");
        }

        // A blank or whitespace toAddress falls back to VendorSupportEmail; otherwise it is
        // trimmed before use.
        var recipient = string.IsNullOrWhiteSpace(toAddress) ? VendorSupportEmail : toAddress.Trim();
        var emailSender = new ReportEmailService(smtp);
        var subject = $"ObtaVex support pack — {clientName}";
        var body =
            "ObtaVex support pack for developer restore.\r\n\r\n" +
            $"Client / shop : {clientName}\r\n" +
            $"Machine       : {Environment.MachineName}\r\n" +
            $"Created       : {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
            $"ZIP           : {Path.GetFileName(zipPath)}\r\n" +
            $"Size          : {info.Length / 1048576.0:0.00} MB\r\n\r\n" +
            "On your laptop: ObtaVex.DatabaseTool.exe support-restore --path <this.zip> --database pt_support_<client>\r\n";

        // The result of the send is passed straight back, so both SMTP success and failure reach
        // the caller as a ReportEmailTestResult and not as an exception.
        return emailSender.SendMessage(new[] { recipient }, subject, body, new[] { zipPath });
    }

    /// <summary>
    /// Returns false both when settings are not configured and when reading them throws.
    /// </summary>
    internal static bool IsReportSmtpConfigured()
    {
        try
        {
            return new ReportSmtpSettingsService().GetSettings().IsConfigured;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restores a support pack into a separate database so the configured one is untouched. The
    /// target name comes from --database, or else from the pack's file or folder name. It has no
    /// awaits, so it returns a completed task, and its exceptions are thrown before any task
    /// exists.
    /// </summary>
    private static Task<int> RunSupportRestoreAsync(string[] args)
    {
        var supportPath = GetArgValue(args, "--path");
        if (string.IsNullOrWhiteSpace(supportPath))
            throw new InvalidOperationException(
                "support-restore requires --path <support-pack-folder-or-.zip-or-.backup>");

        var tempDatabase = GetArgValue(args, "--database");
        if (string.IsNullOrWhiteSpace(tempDatabase))
        {
            // Trailing separators are trimmed so that a folder path like ".../support_acme_1/"
            // still yields a name. For "support_acme_1.zip" this gives "support_acme_1", and the
            // split below gives "pt_support_acme".
            var folderName = Path.GetFileNameWithoutExtension(supportPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (folderName.StartsWith("support_", StringComparison.OrdinalIgnoreCase))
            {
                var parts = folderName.Split('_');
                tempDatabase = parts.Length >= 2
                    ? "pt_support_" + parts[1]
                    : "pt_support_client";
            }
            else
            {
                tempDatabase = "pt_support_client";
            }
        }

        // The database name is derived from the path as given, before a ZIP is expanded into a
        // temporary extraction folder.
        supportPath = ExpandSupportPackPath(supportPath);
        Console.WriteLine($"Restoring support pack into database '{tempDatabase}'...");
        Console.WriteLine("(Your normal appsettings database is not changed until you edit Database= yourself.)");

        // Passes the derived name as the restore target and skips the pre-restore backup, since
        // the target is a scratch database.
        BackupService.RestoreBackup(supportPath, createPreRestoreBackup: false, targetDatabaseName: tempDatabase);
        DatabaseToolLog.Info($"Support restore completed into {tempDatabase} from {supportPath}");

        Console.WriteLine();
        Console.WriteLine("Restore completed.");
        Console.WriteLine("1. Close ObtaVex if open.");
        Console.WriteLine($"2. Set appsettings.json ConnectionStrings.ObtaVex Database={tempDatabase}");
        Console.WriteLine("3. Start ObtaVex and test the client case.");
        Console.WriteLine("4. Switch Database= back when finished.");

        return Task.FromResult(0);
    }

    /// <summary>
    /// Returns a folder or .backup path unchanged. A .zip is extracted and the folder holding its
    /// most recently written .backup file is returned instead. Any other path throws.
    /// </summary>
    private static string ExpandSupportPackPath(string path)
    {
        path = Path.GetFullPath(path);
        if (Directory.Exists(path) || (File.Exists(path) && path.EndsWith(".backup", StringComparison.OrdinalIgnoreCase)))
            return path;

        if (File.Exists(path) && path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // The extraction folder name adds the local HHmmss time, so repeated restores of the
            // same ZIP usually land in fresh folders; overwriteFiles covers a rerun within the
            // same second.
            var extractRoot = Path.Combine(
                Path.GetTempPath(),
                "ObtaVexSupportRestore",
                Path.GetFileNameWithoutExtension(path) + "_" + DateTime.Now.ToString("HHmmss"));
            Directory.CreateDirectory(extractRoot);
            ZipFile.ExtractToDirectory(path, extractRoot, overwriteFiles: true);

            // Searches every subfolder, because the dump may sit at any depth inside the archive.
            var dump = Directory.GetFiles(extractRoot, "*.backup", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (dump == null)
                throw new InvalidOperationException("ZIP does not contain a .backup dump file.");

            return Path.GetDirectoryName(dump)!;
        }

        throw new InvalidOperationException($"Support pack path not found: {path}");
    }

    /// <summary>
    /// With runReindex false, this is the path used by analyze and by post-restore. Settings are
    /// loaded before the maintenance service reads them. It always returns 0 and reports details
    /// only through the summary text.
    /// </summary>
    private static async Task<int> RunReindexAsync(bool runReindex = true)
    {
        var services = BuildServices();
        var databaseManager = services.GetRequiredService<IDatabaseManager>();
        var settingsService = services.GetRequiredService<ISettingsService>();
        settingsService.LoadSettings();

        var result = await DatabaseIndexMaintenanceService.RebuildIndexesAsync(databaseManager, settingsService, runReindex);
        DatabaseToolLog.Info(result.Summary);
        Console.WriteLine(result.Summary);
        return 0;
    }

    private static async Task<int> RunAnalyzeAsync()
    {
        return await RunReindexAsync(runReindex: false);
    }

    /// <summary>
    /// Reindexes the schemas through DatabaseHealthService first, then refreshes statistics through
    /// the analyze path; both results are printed or logged, and the exit code is always 0.
    /// </summary>
    private static async Task<int> RunReindexAllAsync()
    {
        var summary = await DatabaseHealthService.ReindexSchemasAsync();
        Console.WriteLine(summary);
        DatabaseToolLog.Info("Reindex all schemas completed.");
        await RunAnalyzeAsync();
        return 0;
    }

    /// <summary>
    /// Upgrades the master schema before the transaction schema, then lets the index service record
    /// whether the upgrade calls for a re-index, which the console text asks the user to run.
    /// </summary>
    private static int RunSchemaUpgrade()
    {
        using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
        DatabaseIndexMaintenanceService.NotifySchemaUpgradeIfNeeded(master);
        DatabaseToolLog.Info("Schema upgrade scripts applied.");
        Console.WriteLine("Schema upgrade completed. Run 'reindex' if prompted.");
        return 0;
    }

    /// <summary>
    /// Read-only dry run of e-invoice and e-way JSON building on recent sales. The year switch and
    /// firm setup must come before the year context and firm lookups below. Returns 0 only when
    /// every sampled B2B invoice builds and no party has an invalid GSTIN, and 2 otherwise; e-way
    /// results are printed but do not affect the code.
    /// </summary>
    private static async Task<int> RunGstReadinessAsync()
    {
        var services = BuildServices();
        var databaseManager = services.GetRequiredService<IDatabaseManager>();
        services.GetRequiredService<ISettingsService>().LoadSettings();
        // Prefers the year flagged active, then the year with the highest StartYear, and throws
        // only when no years exist at all.
        var activeYear = databaseManager.GetAvailableYears().FirstOrDefault(x => x.IsActive)
                         ?? databaseManager.GetAvailableYears().OrderByDescending(x => x.StartYear).FirstOrDefault()
                         ?? throw new InvalidOperationException("No financial year is configured.");
        await databaseManager.SwitchActiveYear(activeYear.StartYear, activeYear.EndYear);
        var firmContext = services.GetRequiredService<IFirmContextService>();
        firmContext.EnsureActiveFirmConfigured();

        using var master = databaseManager.GetMasterContext();
        // Parties are pulled into memory because the GSTIN check is a .NET method that cannot run
        // inside the query. The resulting id set is then used in the invoice filters below.
        var parties = await master.Parties.AsNoTracking().Select(x => new { x.Id, x.GSTIN }).ToListAsync();
        var validPartyIds = parties.Where(x => GstIdentityValidator.IsValidGstin(x.GSTIN)).Select(x => x.Id).ToHashSet();
        // Blank GSTINs count as neither present nor invalid, so a party with no GSTIN does not
        // fail the readiness check.
        var partiesWithGstin = parties.Count(x => !string.IsNullOrWhiteSpace(x.GSTIN));
        var invalidGstins = parties.Count(x => !string.IsNullOrWhiteSpace(x.GSTIN) && !GstIdentityValidator.IsValidGstin(x.GSTIN));

        using var year = databaseManager.GetActiveYearContext();
        var totalWholesale = await year.SalesInvoices.AsNoTracking().CountAsync(x => !x.IsRetailSale);
        var b2bCandidates = await year.SalesInvoices.AsNoTracking()
            .Where(x => !x.IsRetailSale && validPartyIds.Contains(x.PartyId))
            .CountAsync();
        // Samples at most the 20 newest B2B invoices by date, with ties broken by the higher Id,
        // to keep the dry-run time bounded.
        var recentB2bIds = await year.SalesInvoices.AsNoTracking()
            .Where(x => !x.IsRetailSale && validPartyIds.Contains(x.PartyId))
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.Id)
            .Take(20)
            .Select(x => x.Id)
            .ToListAsync();
        // E-way candidates are wholesale invoices from the last 180 days with no IRN and no e-way
        // bill number; unlike the B2B sample, the party's GSTIN is not checked here.
        var recentEwayCandidateIds = await year.SalesInvoices.AsNoTracking()
            .Where(x => !x.IsRetailSale &&
                        string.IsNullOrEmpty(x.Irn) &&
                        string.IsNullOrEmpty(x.EwayBillNo) &&
                        x.InvoiceDate >= DateTime.Today.AddDays(-180))
            .OrderByDescending(x => x.InvoiceDate)
            .ThenByDescending(x => x.Id)
            .Take(20)
            .Select(x => x.Id)
            .ToListAsync();

        // The thirty-day reporting limit is switched off so that older sampled invoices are judged
        // only on their data.
        var einvoiceService = new EInvoiceJsonService(databaseManager, firmContext, enforceThirtyDayReportingLimit: false);
        var eInvoiceValid = 0;
        var eInvoiceIssues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var saleId in recentB2bIds)
        {
            var result = await einvoiceService.BuildSalesInvoiceAsync(saleId);
            if (result.IsValid)
            {
                eInvoiceValid++;
                continue;
            }

            foreach (var issue in result.Errors)
            {
                var normalized = NormalizeReadinessIssue(issue);
                // Per-line errors are normalized first, so the same problem on different lines
                // adds to one counter; the keys compare case-insensitively.
                eInvoiceIssues[normalized] = eInvoiceIssues.GetValueOrDefault(normalized) + 1;
            }
        }

        var ewayService = new EWayBillJsonService(databaseManager, firmContext);
        var ewayValid = 0;
        var ewayIssues = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var saleId in recentEwayCandidateIds)
        {
            var result = await ewayService.BuildPortalBulkUploadAsync(saleId);
            if (result.IsValid)
            {
                ewayValid++;
                continue;
            }

            foreach (var issue in result.Errors)
            {
                var normalized = NormalizeReadinessIssue(issue);
                ewayIssues[normalized] = ewayIssues.GetValueOrDefault(normalized) + 1;
            }
        }

        var firm = firmContext.GetActiveFirm();
        Console.WriteLine("=== GST / e-Invoice / e-Way Readiness (read-only) ===");
        Console.WriteLine("GSTIN verification mode : Local format/check-digit only (no live GST registry API)");
        Console.WriteLine($"Active firm GSTIN valid : {GstIdentityValidator.IsValidGstin(firm?.GSTNo)}");
        Console.WriteLine($"Wholesale sales invoices: {totalWholesale:N0}");
        Console.WriteLine($"B2B invoices (valid party GSTIN): {b2bCandidates:N0}");
        Console.WriteLine($"Parties with GSTIN / invalid GSTIN: {partiesWithGstin:N0} / {invalidGstins:N0}");
        Console.WriteLine($"Latest B2B JSON dry-runs valid: {eInvoiceValid}/{recentB2bIds.Count}");
        if (eInvoiceIssues.Count > 0)
        {
            Console.WriteLine("Top blocking data issues:");
            // Prints up to 12 issues, most frequent first, then alphabetical for equal counts.
            foreach (var issue in eInvoiceIssues.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(12))
                Console.WriteLine($"  {issue.Value,3}  {issue.Key}");
        }

        Console.WriteLine($"Latest standalone portal e-Way JSON dry-runs valid: {ewayValid}/{recentEwayCandidateIds.Count}");
        if (ewayIssues.Count > 0)
        {
            Console.WriteLine("Top portal e-Way blocking data issues:");
            foreach (var issue in ewayIssues.OrderByDescending(x => x.Value).ThenBy(x => x.Key).Take(12))
                Console.WriteLine($"  {issue.Value,3}  {issue.Key}");
        }
        Console.WriteLine("External API calls made: 0");

        // When no B2B invoices were sampled, 0 equals 0, so the result depends only on the invalid
        // GSTIN count.
        return eInvoiceValid == recentB2bIds.Count && invalidGstins == 0 ? 0 : 2;
    }

    private static string NormalizeReadinessIssue(string issue)
    {
        if (!issue.StartsWith("Line ", StringComparison.OrdinalIgnoreCase))
            return issue;

        var colon = issue.IndexOf(':');
        return colon < 0
            ? "Invoice item validation failed."
            : "Invoice item" + issue[colon..];
    }

    /// <summary>
    /// Runs VACUUM ANALYZE on five fixed tables over the normal connection, one statement per
    /// command and outside any transaction block, since PostgreSQL does not allow VACUUM inside
    /// one.
    /// </summary>
    private static async Task<int> RunVacuumAsync()
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        await connection.OpenAsync();

        foreach (var sql in new[]
                 {
                     "VACUUM ANALYZE master.\"Parties\";",
                     "VACUUM ANALYZE master.\"Products\";",
                     "VACUUM ANALYZE transactions.\"SalesInvoices\";",
                     "VACUUM ANALYZE transactions.\"PurchaseInvoices\";",
                     "VACUUM ANALYZE transactions.\"LedgerPostings\";"
                 })
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            // A timeout of 0 lets Npgsql wait without limit, since vacuuming a large table can
            // outlast the default timeout.
            cmd.CommandTimeout = 0;
            await cmd.ExecuteNonQueryAsync();
            // Printed only after each statement succeeds; an exception stops the loop, so the
            // tables after it are not vacuumed.
            Console.WriteLine(sql);
        }

        DatabaseToolLog.Info("VACUUM ANALYZE completed.");
        return 0;
    }

    private static async Task<int> RunVacuumFullAsync()
    {
        Console.WriteLine(await DatabaseHealthService.VacuumFullAsync());
        DatabaseToolLog.Info("VACUUM FULL completed.");
        return 0;
    }

    private static int RunCleanupBackups(string[] args)
    {
        // Keeps 30 backups when --keep is missing or not an integer, so "--keep ten" keeps 30.
        var keep = int.TryParse(GetArgValue(args, "--keep"), out var k) ? k : 30;
        BackupService.CleanupOldBackups(keep);
        Console.WriteLine($"Old backups cleaned (keeping latest {keep}).");
        return 0;
    }

    /// <summary>
    /// Ends every other session on the configured database over the admin connection, leaving this
    /// session alone through the pid filter.
    /// </summary>
    private static async Task<int> RunRepairConnectionsAsync()
    {
        var dbName = DatabaseConnectionSettings.GetDatabaseName();
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetAdminConnectionString());
        await connection.OpenAsync();
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = $@"SELECT pg_terminate_backend(pid)
FROM pg_stat_activity
WHERE datname = @db
  AND pid <> pg_backend_pid();";
        // The database name is passed as a parameter rather than spliced into the SQL text.
        cmd.Parameters.AddWithValue("db", dbName);
        var result = await cmd.ExecuteNonQueryAsync();
        Console.WriteLine($"Terminated stale connections to {dbName} (command result {result}).");
        DatabaseToolLog.Info($"Repair connections on {dbName}");
        return 0;
    }

    /// <summary>
    /// Each call returns a new provider, so the singletons registered here are shared only within
    /// one command's call, not across helpers such as IsReindexPending.
    /// </summary>
    private static IServiceProvider BuildServices()
    {
        var services = new ServiceCollection();
        var masterOptions = YearDbContextFactory.CreateMasterOptions();
        var yearOptions = YearDbContextFactory.CreateOptions();
        services.AddSingleton(masterOptions);
        services.AddSingleton(yearOptions);
        services.AddSingleton<IDatabaseManager, DatabaseManager>();
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IFirmContextService, FirmContextService>();
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Reads the applied catalog version from the master AppSettings table; a missing row or a
    /// non-numeric value reports 0.
    /// </summary>
    private static int GetAppliedCatalog()
    {
        using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        var row = master.AppSettings.AsNoTracking()
            .FirstOrDefault(s => s.Key == "DatabaseIndexCatalogVersion");
        return int.TryParse(row?.Value, out var v) ? v : 0;
    }

    private static bool IsReindexPending()
    {
        var services = BuildServices();
        var settingsService = services.GetRequiredService<ISettingsService>();
        settingsService.LoadSettings();
        return DatabaseIndexMaintenanceService.IsReindexPending(settingsService);
    }

    /// <summary>
    /// Returns the token after the first matching flag, compared case-insensitively. A flag given
    /// as the last argument has no value and yields null, so ["restore", "--path"] reaches the
    /// restore error.
    /// </summary>
    private static string? GetArgValue(string[] args, string name)
    {
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        }

        return null;
    }

    private static bool HasFlag(string[] args, string name)
        => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The help text has to be kept in step with the command list in ShouldOpenGui and the switch
    /// in RunCommandAsync.
    /// </summary>
    private static void PrintHelp()
    {
        Console.WriteLine("""
ObtaVex.DatabaseTool — database maintenance GUI + CLI

Default (double-click / no args):
  ObtaVex.DatabaseTool.exe
  ObtaVex.DatabaseTool.exe --gui

CLI:
  ObtaVex.DatabaseTool.exe status
  ObtaVex.DatabaseTool.exe health-check
  ObtaVex.DatabaseTool.exe scan-corruption
  ObtaVex.DatabaseTool.exe backup
  ObtaVex.DatabaseTool.exe export-sql
  ObtaVex.DatabaseTool.exe verify-backup [--path <folder-or-.backup-file>]
  ObtaVex.DatabaseTool.exe restore --path <folder-or-.backup-file> [--no-pre-backup]
  ObtaVex.DatabaseTool.exe support-pack --name <ClientName> [--email] [--to email]
  ObtaVex.DatabaseTool.exe support-restore --path <folder-or-.zip> [--database pt_support_client]
  ObtaVex.DatabaseTool.exe reindex
  ObtaVex.DatabaseTool.exe reindex-all
  ObtaVex.DatabaseTool.exe analyze
  ObtaVex.DatabaseTool.exe schema-upgrade
  ObtaVex.DatabaseTool.exe gst-readiness
  ObtaVex.DatabaseTool.exe vacuum
  ObtaVex.DatabaseTool.exe vacuum-full
  ObtaVex.DatabaseTool.exe repair-connections
  ObtaVex.DatabaseTool.exe cleanup-backups --keep 30

support-pack --email uses Config/ReportSmtpSettings.json (same as ObtaVex report email)
and defaults --to support@vendor.example. ZIP must be under ~22 MB.
""");
    }
}
