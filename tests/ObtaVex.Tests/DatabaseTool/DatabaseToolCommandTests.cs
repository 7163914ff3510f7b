/*
 * Runs DatabaseTool commands through Program.RunMaintenanceCommandAsync, exactly as the command
 * line does, and checks each exit code and its console text. RunAsync captures that text by
 * redirecting Console.Out for the length of one command. Lines then splits it into trimmed,
 * non-blank lines, so the indexes the tests use count only lines that have content. Effects are
 * confirmed through raw SQL (ExecuteAsync, ScalarAsync) or through contexts built by
 * YearDbContextFactory. All tests share the collection's bootstrapped database, so the changes
 * each test makes (settings, dropped indexes, constraints, backups, restores) are seen by the
 * others. Tests that add temporary objects remove them again in finally blocks.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.DatabaseTool;
using ObtaVex.Services;
using ObtaVex.Tests.Data;
using ObtaVex.Tests.Jobs;
using Xunit;

namespace ObtaVex.Tests.DatabaseTool;

/// <summary>
/// DatabaseTool commands run as the command line runs them, through Program.RunMaintenanceCommandAsync,
/// against the test's own bootstrapped PostgreSQL database.
/// </summary>
[Collection("PostgreSQL")]
public sealed class DatabaseToolCommandTests
{
    private readonly BootstrappedDatabase _database;

    public DatabaseToolCommandTests(BootstrappedDatabase database) => _database = database;

    /// <summary>
    /// The name comes from the fixture's connection string, so it is the per-run database that the
    /// commands print.
    /// </summary>
    private string DatabaseName => new NpgsqlConnectionStringBuilder(_database.ConnectionString).Database!;

    // Jobs: status, schema-upgrade, analyze.
    [Fact]
    public async Task Analyze_RecreatesAMissingIndexAndClearsTheReindexFlag_StatusReportsBoth()
    {
        // The flag is set to true first so that status has something to report and analyze has
        // something to clear.
        await SetSettingAsync("DatabaseReindexPending", "true");
        var status = Lines((await RunAsync("status")).Output);
        Assert.Equal($"Database: {DatabaseName}", status[0]);
        Assert.Equal("Re-index pending: True", status[4]);
        var (code, output) = await RunAsync("schema-upgrade");
        Assert.Equal(0, code);
        Assert.Equal(["Schema upgrade completed. Run 'reindex' if prompted."], Lines(output));

        // The second index in the catalog is dropped, so analyze has to recreate it from the
        // catalog.
        var index = DatabaseIndexCatalog.MasterIndexNames[1];
        await ExecuteAsync($"DROP INDEX master.\"{index}\"");
        (code, output) = await RunAsync("analyze");

        Assert.Equal(0, code);
        Assert.Equal([$"Ensured {Ensured} REINDEX skipped."], Lines(output));
        // Exactly one matching row in pg_indexes shows that the dropped index was created again.
        Assert.Equal(1L, await ScalarAsync("SELECT count(*) FROM pg_indexes WHERE schemaname = 'master' AND indexname = $1", index));
        status = Lines((await RunAsync("status")).Output);
        Assert.Equal("Index catalog: v14 (applied v14)", status[3]);
        Assert.Equal("Re-index pending: False", status[4]);
        // A backup counts only if its folder in the backup directory holds at least one *.backup
        // file, so empty folders are not counted.
        Assert.Equal($"Backups: {Directory.GetDirectories(BackupService.GetBackupDirectory()).Count(d => Directory.GetFiles(d, "*.backup").Length > 0)} in {BackupService.GetBackupDirectory()}", status[5]);
    }

    // Jobs: vacuum, vacuum-full.
    [Fact]
    public async Task Vacuum_VacuumsTheFiveBusiestTables_VacuumFullRewritesThem()
    {
        // vacuum_count in pg_stat_user_tables goes up each time the table is vacuumed; it is read
        // before and after the command.
        const string parties = "SELECT vacuum_count FROM pg_stat_user_tables WHERE schemaname = 'master' AND relname = 'Parties'";
        var vacuums = await ScalarAsync(parties);

        var (code, output) = await RunAsync("vacuum");

        Assert.Equal(0, code);
        Assert.Equal(
            ["VACUUM ANALYZE master.\"Parties\";", "VACUUM ANALYZE master.\"Products\";", "VACUUM ANALYZE transactions.\"SalesInvoices\";",
             "VACUUM ANALYZE transactions.\"PurchaseInvoices\";", "VACUUM ANALYZE transactions.\"LedgerPostings\";"],
            Lines(output));
        Assert.Equal(vacuums + 1, await ScalarAsync(parties));

        // VACUUM FULL writes the table into a new file, which changes its relfilenode. A plain
        // VACUUM does not do that.
        const string file = "SELECT relfilenode::bigint FROM pg_class WHERE oid = 'master.\"Parties\"'::regclass";
        var before = await ScalarAsync(file);
        (code, output) = await RunAsync("vacuum-full");
        Assert.Equal(0, code);
        Assert.Equal(["VACUUM (FULL, ANALYZE) completed for the whole database."], Lines(output));
        Assert.NotEqual(before, await ScalarAsync(file));
    }

    // Jobs: health-check, scan-corruption.
    [Fact]
    public async Task HealthCheckAndCorruptionScan_CoverEveryTableAndReportAnUnvalidatedConstraint()
    {
        // Counts ordinary ('r') and partitioned ('p') tables in both schemas, the same set the
        // health check and the scan report.
        var tables = await ScalarAsync(
            "SELECT count(*) FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind IN ('r', 'p') AND n.nspname IN ('master', 'transactions')");
        // NOT VALID adds the constraint without checking existing rows, which leaves it
        // unvalidated, so the health check counts exactly one.
        await ExecuteAsync("ALTER TABLE master.\"Parties\" ADD CONSTRAINT dt_positive_id CHECK (\"Id\" > 0) NOT VALID");
        try
        {
            var (code, output) = await RunAsync("health-check");

            Assert.Equal(0, code);
            var report = Lines(output);
            Assert.Equal(["=== Database Health Check ===", $"Database     : {DatabaseName}", "Connected    : yes"], report[..3]);
            Assert.Equal([$"Tables       : {tables}", "Invalid idx  : 0", "Unvalid. con : 1", "Overall      : ATTENTION NEEDED"], report[5..9]);
            Assert.Contains("- master.\"Parties\" (dt_positive_id)", report);
            Assert.Contains("! 1 unvalidated constraint(s) found.", report);
        }
        finally
        {
            // The constraint is dropped even if an assertion failed, so later checks and other
            // tests see no leftover constraint.
            await ExecuteAsync("ALTER TABLE master.\"Parties\" DROP CONSTRAINT dt_positive_id");
        }

        var (scanned, scan) = await RunAsync("scan-corruption");

        Assert.Equal(0, scanned);
        Assert.Equal(["=== Corruption Scan ===", $"Tables scanned : {tables}", "Tables failing : 0", "Result         : No read errors detected"], Lines(scan)[..4]);
    }

    // Jobs: support-pack, support-restore. The pack is written, restored into its own database and read back there.
    [Fact]
    public async Task SupportPackRestoresIntoItsOwnDatabaseWithTheRows()
    {
        // The customer's Id is used later to read the same row back from the restored database.
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("DT9");
        var label = "dt" + Guid.NewGuid().ToString("N")[..8];

        var (code, output) = await RunAsync("support-pack", "--name", label);

        Assert.Equal(0, code);
        var pack = Lines(output);
        // The pack folder path is read from the line after "Folder : " and used to locate its
        // files and its zip.
        var folder = pack[1].Split("Folder : ")[1];
        Assert.Equal($"ZIP    : {folder}.zip", pack[2]);
        Assert.Equal($"Source DB: {DatabaseName}", pack[3]);
        Assert.Equal([$"{DatabaseName}_full.backup", "SUPPORT_README.txt"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        // The database name that support-restore is expected to create for this label.
        var restored = "pt_support_" + label;
        try
        {
            (code, output) = await RunAsync("support-restore", "--path", folder + ".zip");

            Assert.Equal(0, code);
            Assert.Equal($"Restoring support pack into database '{restored}'...", Lines(output)[0]);
            // Connects to the restored database with the same server settings, changing only the
            // database name.
            await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_database.ConnectionString) { Database = restored }.ConnectionString);
            await connection.OpenAsync();
            await using var name = new NpgsqlCommand("SELECT \"Name\" FROM master.\"Parties\" WHERE \"Id\" = $1", connection)
                { Parameters = { new() { Value = customer } } };
            Assert.Equal("Customer DT9", await name.ExecuteScalarAsync());
        }
        finally
        {
            // Pooled connections to the restored database are closed first; FORCE ends any
            // sessions that remain.
            NpgsqlConnection.ClearAllPools();
            // The drop runs from "postgres" because a session cannot drop the database it is
            // connected to.
            await ExecuteAsync($"DROP DATABASE IF EXISTS \"{restored}\" WITH (FORCE)", "postgres");
            Directory.Delete(folder, recursive: true);
            File.Delete(folder + ".zip");
        }
    }

    // Job: repair-connections ends every other session on the database.
    [Fact]
    public async Task RepairConnections_EndsTheOtherSessionsOnTheDatabase()
    {
        // Pooling is off, so this connection is its own server session and not one shared with the
        // pool.
        await using var other = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_database.ConnectionString) { Pooling = false }.ConnectionString);
        await other.OpenAsync();

        var (code, output) = await RunAsync("repair-connections");
        // Pooled connections in this process were ended as well, so the pool is cleared to keep
        // later tests from picking up dead connections.
        NpgsqlConnection.ClearAllPools();

        Assert.Equal(0, code);
        Assert.Equal([$"Terminated stale connections to {DatabaseName} (command result -1)."], Lines(output));
        await using var probe = new NpgsqlCommand("SELECT 1", other);
        // The connection's server session was ended, so its next command fails.
        await Assert.ThrowsAnyAsync<NpgsqlException>(() => probe.ExecuteScalarAsync());
    }

    // Jobs: restore (without --path it is refused).
    [Fact]
    public async Task Restore_WithoutPath_IsRefused()
    {
        // Called directly rather than through RunAsync, because a missing --path throws instead of
        // returning an exit code.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Program.RunMaintenanceCommandAsync("restore"));
        Assert.Contains("--path", ex.Message);
    }

    // Jobs: backup, verify-backup, restore (the row changed after the backup is back as backed up, and a
    // pre-restore copy of the current database is kept).
    [Fact]
    public async Task BackupVerifyRestore_BringsBackTheRowAsBackedUp()
    {
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("DT1");
        var (backedUp, output) = await RunAsync("backup");
        Assert.Equal(0, backedUp);
        // The backup folder path is whatever follows "Backup created: " in the output.
        var folder = output.Split("Backup created: ")[1].Trim();

        var (verified, report) = await RunAsync("verify-backup", "--path", folder);
        Assert.Equal(0, verified);
        Assert.Contains("Result      : VALID", report);

        // The row is renamed after the backup, so the later read shows whether restore brought
        // back the backed-up name.
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.Name, "Changed DT1"));
        Assert.Equal(0, (await RunAsync("restore", "--path", folder)).Code);
        // The first backup listed after the restore is the copy taken of the database before it
        // was replaced.
        Assert.StartsWith("pre_restore_", BackupService.ListBackupInfos()[0].FileName);

        // Pooled connections opened before the restore are discarded, so the read that follows
        // uses a fresh session.
        NpgsqlConnection.ClearAllPools();
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            Assert.Equal("Customer DT1", (await master.Parties.AsNoTracking().SingleAsync(p => p.Id == customer)).Name);
    }

    // Jobs: export-sql (the plain SQL file creates the master and transaction tables and holds their rows).
    [Fact]
    public async Task ExportSql_WritesTheSchemasTables()
    {
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("DT8");
        var (code, output) = await RunAsync("export-sql");
        Assert.Equal(0, code);

        var sql = await File.ReadAllTextAsync(output.Split("Plain SQL export created: ")[1].Trim());
        Assert.Contains("CREATE TABLE master.\"Parties\"", sql);
        Assert.Contains("CREATE TABLE transactions.\"SalesInvoices\"", sql);
        // Takes the COPY data block for Parties: the text after its COPY header up to the "\."
        // line that ends the data. Rows are tab-separated and \N stands for null.
        var parties = sql.Split("\nCOPY master.\"Parties\" ")[1].Split("\n\\.\n")[0];
        Assert.Contains($"\n{customer}\tC-DT8\t\\N\tCustomer DT8\t", parties); // Id, Code, LegacyCode (null), Name
    }

    // Jobs: reindex, reindex-all.
    [Theory]
    [InlineData("reindex", $"Ensured {Ensured} REINDEX SCHEMA (master + transactions) and ANALYZE completed.")]
    [InlineData("reindex-all", "Reindexed schema: master", "Reindexed schema: transactions", $"Ensured {Ensured} REINDEX skipped.")]
    public async Task Reindex_RebuildsTheIndexesAndClearsThePendingFlag(string command, params string[] report)
    {
        // The flag is set so each variant can be shown to reset it to "false".
        await SetSettingAsync("DatabaseReindexPending", "true");
        // REINDEX rebuilds an index into a new file, so a changed relfilenode for IX_Parties_Code
        // shows that it was rebuilt.
        const string file = "SELECT relfilenode::bigint FROM pg_class WHERE oid = 'master.\"IX_Parties_Code\"'::regclass";
        var before = await ScalarAsync(file);

        var (code, output) = await RunAsync(command);

        Assert.Equal(0, code);
        Assert.Equal(report, Lines(output));
        Assert.NotEqual(before, await ScalarAsync(file));
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        Assert.Equal("false", master.AppSettings.AsNoTracking().Single(s => s.Key == "DatabaseReindexPending").Value);
    }

    // Jobs: gst-readiness (counts the wholesale invoices; a party's GSTIN failing the check needs attention: exit 2).
    [Fact]
    public async Task GstReadiness_CountsTheWholesaleInvoices()
    {
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("DT7");
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.GSTIN, "27AAAAA0000A1Z0"));
        var (code, output) = await RunAsync("gst-readiness");

        Assert.Equal(2, code);
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        var wholesale = await year.SalesInvoices.CountAsync(x => !x.IsRetailSale);
        // N0 groups thousands using the current culture, matching how the command prints the
        // count.
        Assert.Contains($"Wholesale sales invoices: {wholesale:N0}", output);
        Assert.Contains("External API calls made: 0", output);
    }

    // Jobs: cleanup-backups (--keep 1 keeps the newest backup only).
    [Fact]
    public async Task CleanupBackups_KeepOne_DeletesTheOlderBackups()
    {
        // A backup made straight through BackupService, so that one older backup exists alongside
        // the one the command makes.
        var older = BackupService.CreateFullBackup("dbtool_older");
        var (_, output) = await RunAsync("backup");
        var newest = output.Split("Backup created: ")[1].Trim();

        Assert.Equal(0, (await RunAsync("cleanup-backups", "--keep", "1")).Code);

        Assert.False(Directory.Exists(older.FilePath));
        // Every backup in the backup directory is considered, including those left by other tests,
        // so only the newest one remains.
        Assert.Equal(newest, Assert.Single(BackupService.ListBackupInfos()).FilePath);
    }

    // Jobs: verify-backup (a folder without a dump is reported invalid: exit 1).
    [Fact]
    public async Task VerifyBackup_PathWithoutADump_IsReportedInvalid()
    {
        // A new, empty temporary folder, so it holds no .backup dump.
        var empty = Directory.CreateTempSubdirectory("dbtool_").FullName;

        var (code, report) = await RunAsync("verify-backup", "--path", empty);

        Assert.Equal(1, code);
        Assert.Contains("No PostgreSQL .backup dump file was found.", report);
    }

    /// <summary>The figures of the index catalog (v14) that analyze and reindex report.</summary>
    private const string Ensured = "23 master + 62 transaction indexes (catalog v14).";

    /// <summary>
    /// TrimEntries also removes a trailing '\r', so output with Windows line endings splits the
    /// same way.
    /// </summary>
    private static string[] Lines(string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Deleting and then adding leaves exactly one row for the key, whether or not it existed
    /// before.
    /// </summary>
    private static async Task SetSettingAsync(string key, string value)
    {
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        await master.AppSettings.Where(s => s.Key == key).ExecuteDeleteAsync();
        master.AppSettings.Add(new ObtaVex.Models.AppSettings { Key = key, Value = value });
        await master.SaveChangesAsync();
    }

    /// <summary>
    /// Runs against the test database unless another is named, such as "postgres" for dropping a
    /// database.
    /// </summary>
    private async Task ExecuteAsync(string sql, string? database = null)
    {
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_database.ConnectionString) { Database = database ?? DatabaseName }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Values bind in order to $1, $2 and so on. The result is converted to long so that count(*)
    /// and relfilenode compare the same way.
    /// </summary>
    private async Task<long> ScalarAsync(string sql, params object[] values)
    {
        await using var connection = new NpgsqlConnection(_database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        command.Parameters.AddRange(values.Select(v => new NpgsqlParameter { Value = v }).ToArray());
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }

    /// <summary>
    /// Console.Out is process-wide; it is restored in finally so a throwing command does not leave
    /// output redirected for later tests.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            return (await Program.RunMaintenanceCommandAsync(args), output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }
}
