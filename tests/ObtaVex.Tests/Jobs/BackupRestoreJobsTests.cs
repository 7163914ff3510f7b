using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>Backup and Restore from the Utilities menu (MainWindow Backup_Click / Restore_Click hand over to BackupService).</summary>
[Collection("PostgreSQL")]
public sealed class BackupRestoreJobsTests
{
    public BackupRestoreJobsTests(BootstrappedDatabase database) => _ = database.Services;

    // Jobs: Backup, Restore (the backup writes a dump; restoring the latest backup brings back a row
    // deleted after it, and a pre-restore copy of the current database is kept)
    [Fact]
    public async Task BackupThenRestoreLatest_BringsBackADeletedRow()
    {
        var (customer, _, _) = await EntryJobsTests.CreateMastersAsync("BR1");
        var dump = BackupService.CreateBackup();
        Assert.True(new FileInfo(dump).Length > 0);

        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            await master.Parties.Where(p => p.Id == customer).ExecuteDeleteAsync();
        var latest = BackupService.ListBackupInfos()[0];
        Assert.Equal(Path.GetDirectoryName(dump), latest.FilePath);

        Assert.True(BackupService.RestoreBackup(latest.FilePath));

        Assert.StartsWith("pre_restore_", BackupService.ListBackupInfos()[0].FileName);
        NpgsqlConnection.ClearAllPools();
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
            Assert.Equal("Customer BR1", (await master.Parties.AsNoTracking().SingleAsync(p => p.Id == customer)).Name);
    }

    // Jobs: Backup, Restore, Exit (the latest backup is the newest dump: an exit backup written again into its
    // "exit" folder after a manual backup comes first, and a plain SQL export, holding no dump, is not listed).
    [Fact]
    public void LatestBackup_IsTheNewestDump()
    {
        BackupService.CreateBackup("exit");
        var manual = Path.GetDirectoryName(BackupService.CreateBackup())!;
        var exit = Path.GetDirectoryName(BackupService.CreateBackup("exit"))!;
        var export = Path.GetDirectoryName(BackupService.CreatePlainSqlExport())!;

        Assert.Equal([exit, manual], BackupService.ListBackupInfos().Take(2).Select(b => b.FilePath));
        Assert.DoesNotContain(BackupService.ListBackupInfos(), b => b.FilePath == export);
        foreach (var folder in new[] { manual, exit, export })
            Directory.Delete(folder, recursive: true);
    }
}
