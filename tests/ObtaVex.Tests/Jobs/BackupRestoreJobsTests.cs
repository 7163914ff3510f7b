using ObtaVex.Services;
using ObtaVex.Tests.Data;
using Xunit;

namespace ObtaVex.Tests.Jobs;

/// <summary>
/// Backup and Restore from the Utilities menu (MainWindow Backup_Click / Restore_Click hand over to BackupService).
/// The dump they write and restore takes the BackupService path of 006's backup and restore commands, run in
/// DatabaseToolCommandTests.BackupVerifyRestore_BringsBackTheRowAsBackedUp; this class tests which backup Restore takes as
/// the latest.
/// </summary>
[Collection("PostgreSQL")]
public sealed class BackupRestoreJobsTests
{
    public BackupRestoreJobsTests(BootstrappedDatabase database) => _ = database.Services;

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
