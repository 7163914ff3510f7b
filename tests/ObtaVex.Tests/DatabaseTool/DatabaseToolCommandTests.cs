using ObtaVex.DatabaseTool;
using ObtaVex.Tests.Data;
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
}
