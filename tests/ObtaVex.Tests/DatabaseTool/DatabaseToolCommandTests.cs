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

    [Fact]
    public async Task Status_PrintsTheDatabaseItRunsOn()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, await Program.RunMaintenanceCommandAsync("status"));
        }
        finally
        {
            Console.SetOut(previous);
        }

        Assert.Contains("Database: ", output.ToString());
        Assert.Contains("Re-index pending: ", output.ToString());
    }

    [Theory]
    [InlineData("analyze")]
    [InlineData("schema-upgrade")]
    [InlineData("vacuum")]
    public async Task MaintenanceCommand_OnBootstrappedDatabase_Succeeds(string command)
    {
        Assert.Equal(0, await Program.RunMaintenanceCommandAsync(command));
    }

    [Fact]
    public async Task UnknownCommand_IsRefusedWithHelpHint()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Program.RunMaintenanceCommandAsync("defragment"));
        Assert.Contains("Use --help", ex.Message);
    }

    [Fact]
    public async Task Restore_WithoutPath_IsRefused()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Program.RunMaintenanceCommandAsync("restore"));
        Assert.Contains("--path", ex.Message);
    }

    [Fact]
    public async Task BackupVerifyRestore_BringsBackTheRowAsBackedUp()
    {
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("DT1");
        var (backedUp, output) = await RunAsync("backup");
        Assert.Equal(0, backedUp);
        var folder = output.Split("Backup created: ")[1].Trim();

        var (verified, report) = await RunAsync("verify-backup", "--path", folder);
        Assert.Equal(0, verified);
        Assert.Contains("Result      : VALID", report);

        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Parties.Where(p => p.Id == customer).ExecuteUpdateAsync(s => s.SetProperty(p => p.Name, "Changed DT1"));
        Assert.Equal(0, (await RunAsync("restore", "--path", folder)).Code);

        NpgsqlConnection.ClearAllPools();
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            Assert.Equal("Customer DT1", (await master.Parties.AsNoTracking().SingleAsync(p => p.Id == customer)).Name);
    }

    [Fact]
    public async Task ExportSql_WritesTheSchemasTables()
    {
        var (code, output) = await RunAsync("export-sql");
        Assert.Equal(0, code);

        var sql = await File.ReadAllTextAsync(output.Split("Plain SQL export created: ")[1].Trim());
        Assert.Contains("CREATE TABLE master.\"Parties\"", sql);
        Assert.Contains("CREATE TABLE transactions.\"SalesInvoices\"", sql);
    }

    [Fact]
    public async Task Reindex_RebuildsAndClearsThePendingFlag()
    {
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            master.AppSettings.Where(s => s.Key == "DatabaseReindexPending").ExecuteDelete();
            master.AppSettings.Add(new ObtaVex.Models.AppSettings { Key = "DatabaseReindexPending", Value = "true" });
            await master.SaveChangesAsync();
        }

        var (code, output) = await RunAsync("reindex");

        Assert.Equal(0, code);
        Assert.Contains("REINDEX SCHEMA (master + transactions) and ANALYZE completed.", output);
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            Assert.Equal("false", master.AppSettings.AsNoTracking().Single(s => s.Key == "DatabaseReindexPending").Value);
    }

    [Fact]
    public async Task GstReadiness_CountsTheWholesaleInvoices()
    {
        var (code, output) = await RunAsync("gst-readiness");

        Assert.Contains(code, new[] { 0, 2 });
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        var wholesale = await year.SalesInvoices.CountAsync(x => !x.IsRetailSale);
        Assert.Contains($"Wholesale sales invoices: {wholesale:N0}", output);
        Assert.Contains("External API calls made: 0", output);
    }

    [Fact]
    public async Task CleanupBackups_KeepOne_DeletesTheOlderBackups()
    {
        var older = BackupService.CreateFullBackup("dbtool_older");
        var (_, output) = await RunAsync("backup");
        var newest = output.Split("Backup created: ")[1].Trim();

        Assert.Equal(0, (await RunAsync("cleanup-backups", "--keep", "1")).Code);

        Assert.False(Directory.Exists(older.FilePath));
        Assert.Equal(newest, Assert.Single(BackupService.ListBackupInfos()).FilePath);
    }

    [Fact]
    public async Task VerifyBackup_PathWithoutADump_IsReportedInvalid()
    {
        var empty = Directory.CreateTempSubdirectory("dbtool_").FullName;

        var (code, report) = await RunAsync("verify-backup", "--path", empty);

        Assert.Equal(1, code);
        Assert.Contains("No PostgreSQL .backup dump file was found.", report);
    }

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
