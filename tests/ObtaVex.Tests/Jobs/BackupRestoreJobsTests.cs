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
}
