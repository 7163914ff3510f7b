using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using Xunit;

namespace ObtaVex.Tests.Data;

/// <summary>
/// A fresh, uniquely named PostgreSQL database that the startup bootstrap has run on once; it is
/// dropped when the tests are done. The schema upgraders remember per process that they have run,
/// so every test class that needs the database shares this one through the "PostgreSQL" collection.
/// </summary>
public sealed class BootstrappedDatabase : IAsyncLifetime
{
    private IServiceProvider? _services;

    /// <summary>003's services joined as App.ConfigureServices joins them, started on first use.</summary>
    public IServiceProvider Services => _services ??= ObtaVex.Tests.Jobs.JobServices.Start();

    private const string ConnectionVariable = "PHARMA_DB_CONNECTION";

    private readonly string _serverConnection =
        Environment.GetEnvironmentVariable("OBTAVEX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=obtavex_test;Password=obtavex_test;Database=postgres";

    private readonly string _databaseName = "obtavex_test_" + Guid.NewGuid().ToString("N")[..12];
    private string? _previousConnection;

    public string ConnectionString =>
        new NpgsqlConnectionStringBuilder(_serverConnection) { Database = _databaseName }.ConnectionString;

    public static Task BootstrapAsync() =>
        PostgreSqlBootstrapService.InitializeAsync(
            YearDbContextFactory.CreateMasterOptions(),
            YearDbContextFactory.CreateOptions());

    public async Task InitializeAsync()
    {
        // The application turns this on at startup; its timestamps are "without time zone".
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        _previousConnection = Environment.GetEnvironmentVariable(ConnectionVariable);
        Environment.SetEnvironmentVariable(ConnectionVariable, ConnectionString);
        await BootstrapAsync();
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(ConnectionVariable, _previousConnection);
        NpgsqlConnection.ClearAllPools();
        await using var admin = new NpgsqlConnection(_serverConnection);
        await admin.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_databaseName}\" WITH (FORCE)", admin);
        await drop.ExecuteNonQueryAsync();
    }
}

[CollectionDefinition("PostgreSQL")]
public sealed class PostgreSqlCollection : ICollectionFixture<BootstrappedDatabase>;

[Collection("PostgreSQL")]
public sealed class PostgreSqlBootstrapServiceTests
{
    private readonly BootstrappedDatabase _database;

    public PostgreSqlBootstrapServiceTests(BootstrappedDatabase database) => _database = database;

    [Fact]
    public async Task InitializeAsync_OnEmptyServer_CreatesBothSchemasAndSeedsDefaults()
    {
        var tables = await TablesAsync();
        Assert.Contains("master.Parties", tables);
        Assert.Contains("master.Products", tables);
        Assert.Contains("master.FinancialYears", tables);
        Assert.Contains("transactions.SalesInvoices", tables);
        Assert.Contains("transactions.SalesInvoiceItems", tables);
        Assert.Contains("transactions.DocumentSeries", tables);
        // Master rows reached from transaction entities are read, never created, by the year context.
        Assert.DoesNotContain(tables, t => t.StartsWith("transactions.") && (t.EndsWith(".Parties") || t.EndsWith(".Products")));

        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            var year = Assert.Single(await master.FinancialYears.ToListAsync());
            Assert.True(year.IsActive);
            Assert.Equal(4, year.StartDate.Month);
            Assert.Equal(1, year.StartDate.Day);
            Assert.InRange(DateTime.Today, year.StartDate, year.EndDate);
            Assert.Equal(year.StartDate.AddYears(1).AddDays(-1), year.EndDate);

            var company = Assert.Single(await master.MainCompanies.ToListAsync());
            Assert.Equal("DEFAULT", company.Code);
            var division = Assert.Single(await master.CompanyDivisions.ToListAsync());
            Assert.Equal(company.Id, division.MainCompanyId);

            Assert.Equal(38, await master.States.CountAsync());
            var rates = await master.Taxes.Select(t => t.Rate).ToListAsync();
            Assert.Equal(new[] { 0m, 0m, 5m, 12m, 18m, 28m, 40m }, rates.OrderBy(r => r));
            Assert.True(await master.LedgerAccountGroups.AnyAsync(g => g.ParentGroupId != null));
        }

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            var sales = await year.DocumentSeries.Where(s => s.DocumentType == DocumentType.SalesInvoice).ToListAsync();
            Assert.Contains(sales, s => s.Prefix == "SA" && s.AccountEffect && s.StockEffect && !s.IsRetailSeries);
            Assert.Contains(sales, s => s.Prefix == "RS" && s.IsRetailSeries);
            Assert.Contains(sales, s => s.IsStockOnlyInvoice);
        }
    }

    [Fact]
    public async Task InitializeAsync_RunAgain_AddsNoSecondCopyOfTheDefaults()
    {
        var before = await CountsAsync();

        await BootstrappedDatabase.BootstrapAsync();

        Assert.Equal(before, await CountsAsync());
    }

    private static async Task<(int Years, int States, int Groups, int Series)> CountsAsync()
    {
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        return (await master.FinancialYears.CountAsync(), await master.States.CountAsync(),
            await master.LedgerAccountGroups.CountAsync(), await year.DocumentSeries.CountAsync());
    }

    private async Task<List<string>> TablesAsync()
    {
        await using var connection = new NpgsqlConnection(_database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT table_schema || '.' || table_name FROM information_schema.tables " +
            "WHERE table_schema IN ('master', 'transactions') AND table_type = 'BASE TABLE'", connection);
        await using var reader = await command.ExecuteReaderAsync();
        var tables = new List<string>();
        while (await reader.ReadAsync())
            tables.Add(reader.GetString(0));
        return tables;
    }
}
