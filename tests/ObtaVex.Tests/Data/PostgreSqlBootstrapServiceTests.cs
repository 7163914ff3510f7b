/*
 * Runs the startup bootstrap against a throwaway PostgreSQL database and checks its outcome.
 * BootstrappedDatabase points the connection environment variable at that database before
 * bootstrapping, puts the old value back when disposed, and drops the database. The test class
 * receives this fixture through the "PostgreSQL" collection, so every test sees rows that other
 * tests in the collection added. Checks use raw catalog queries for tables, and master and year
 * contexts for seeded rows. The last test runs the bootstrap a second time and compares counts
 * taken before and after.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Tests.Jobs;
using Xunit;

namespace ObtaVex.Tests.Data;

/// <summary>
/// A fresh, uniquely named PostgreSQL database that the startup bootstrap has run on once; it is
/// dropped when the tests are done. The schema upgraders remember per process that they have run,
/// so every test class that needs the database shares this one through the "PostgreSQL" collection.
/// </summary>
public sealed class BootstrappedDatabase : IAsyncLifetime
{
    /// <summary>
    /// Lazily set by Services; the job services start only when a test first reads that property
    /// and are then reused for the rest of the collection.
    /// </summary>
    private IServiceProvider? _services;

    /// <summary>003's services joined as App.ConfigureServices joins them, started on first use.</summary>
    public IServiceProvider Services => _services ??= ObtaVex.Tests.Jobs.JobServices.Start();

    /// <summary>
    /// This variable is overwritten while the fixture lives and restored in DisposeAsync.
    /// </summary>
    private const string ConnectionVariable = "PHARMA_DB_CONNECTION";

    /// <summary>
    /// OBTAVEX_TEST_DB overrides the default server. This connection is also the admin connection
    /// used to drop the test database, so it must name a database other than the test one.
    /// </summary>
    private readonly string _serverConnection =
        Environment.GetEnvironmentVariable("OBTAVEX_TEST_DB")
        ?? "Host=127.0.0.1;Port=5432;Username=obtavex_test;Password=obtavex_test;Database=postgres";

    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens; the first 12 are kept, giving
    /// "obtavex_test_" plus 12 hex characters, a new name on every run.
    /// </summary>
    private readonly string _databaseName = "obtavex_test_" + Guid.NewGuid().ToString("N")[..12];
    private string? _previousConnection;

    /// <summary>
    /// Keeps host, port and credentials from the server connection and swaps only the database
    /// name.
    /// </summary>
    public string ConnectionString =>
        new NpgsqlConnectionStringBuilder(_serverConnection) { Database = _databaseName }.ConnectionString;

    /// <summary>
    /// Static so a test can run the bootstrap again on the same database after the fixture has
    /// already run it once.
    /// </summary>
    public static Task BootstrapAsync() =>
        PostgreSqlBootstrapService.InitializeAsync(
            YearDbContextFactory.CreateMasterOptions(),
            YearDbContextFactory.CreateOptions());

    public async Task InitializeAsync()
    {
        // The application turns this on at startup; its timestamps are "without time zone".
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        // Saved before overwriting so DisposeAsync can put back whatever value, or absence of
        // value, was there before.
        _previousConnection = Environment.GetEnvironmentVariable(ConnectionVariable);
        // Set before BootstrapAsync runs, so anything that reads the variable while bootstrapping
        // sees the new database name.
        Environment.SetEnvironmentVariable(ConnectionVariable, ConnectionString);
        await BootstrapAsync();
    }

    public async Task DisposeAsync()
    {
        // Setting null removes the variable when it was absent before.
        Environment.SetEnvironmentVariable(ConnectionVariable, _previousConnection);
        // Closes idle pooled connections that are still open to the test database before it is
        // dropped.
        NpgsqlConnection.ClearAllPools();
        // Uses the server connection because PostgreSQL will not drop the database the session is
        // connected to.
        await using var admin = new NpgsqlConnection(_serverConnection);
        await admin.OpenAsync();
        // WITH (FORCE) ends any sessions still connected, which would otherwise block the drop.
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_databaseName}\" WITH (FORCE)", admin);
        await drop.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// xUnit creates the fixture once for every class in this collection and runs those classes one
/// after another, not in parallel.
/// </summary>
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
        // Each entry has the form "schema.table", for example "master.Parties".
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
            // Other tests add years, companies, divisions, states and taxes: the defaults are found by their codes.
            var start = new DateTime(DateTime.Today.Month >= 4 ? DateTime.Today.Year : DateTime.Today.Year - 1, 4, 1);
            // A financial year starts on April 1. From April onward that is in the current year;
            // in January to March it is in the previous year. So in March of year Y the start is
            // April 1 of Y-1 and the name is "Y-1-Y".
            var year = await master.FinancialYears.SingleAsync(y => y.Name == $"{start.Year}-{start.Year + 1}");
            // The end is one day before the next start, which is March 31 of the following year.
            // The tuple compares all three fields in one assertion.
            Assert.Equal((true, start, start.AddYears(1).AddDays(-1)), (year.IsActive, year.StartDate, year.EndDate));

            var company = await master.MainCompanies.SingleAsync(c => c.Code == "DEFAULT");
            var division = await master.CompanyDivisions.SingleAsync(d => d.Code == "DEFAULT");
            // The default division must belong to the default company, not just exist alongside
            // it.
            Assert.Equal(company.Id, division.MainCompanyId);

            // Only states whose Code equals their GSTCode are counted, so rows added by other
            // tests with different codes do not change the figure.
            Assert.Equal(38, await master.States.CountAsync(s => s.Code == s.GSTCode));
            Assert.Equal(["01", "04", "07", "25", "26", "31", "34", "35", "38"],
                await master.States.Where(s => s.IsUnionTerritory).Select(s => s.Code).OrderBy(c => c).ToListAsync());
            // ToDictionaryAsync throws on a repeated code. The dictionary comparison also fails if
            // any other tax code starting with "GST" exists.
            var rates = await master.Taxes.Where(t => t.Code == "EXEMPTED" || t.Code.StartsWith("GST")).ToDictionaryAsync(t => t.Code, t => t.Rate);
            Assert.Equal(new Dictionary<string, decimal> { ["GST0"] = 0m, ["GST5"] = 5m, ["GST12"] = 12m, ["GST18"] = 18m,
                ["GST28"] = 28m, ["GST40"] = 40m, ["EXEMPTED"] = 0m }, rates);
            // At least one group must be nested under a parent, so the seeded group hierarchy has
            // more than one level.
            Assert.True(await master.LedgerAccountGroups.AnyAsync(g => g.ParentGroupId != null));
        }

        await using (var year = new YearDbContext(YearDbContextFactory.CreateOptions()))
        {
            // Three sales series are expected: a regular one that affects both accounts and stock,
            // a retail one, and a stock-only one.
            var sales = await year.DocumentSeries.Where(s => s.DocumentType == DocumentType.SalesInvoice).ToListAsync();
            Assert.Contains(sales, s => s.Prefix == "SA" && s.AccountEffect && s.StockEffect && !s.IsRetailSeries);
            Assert.Contains(sales, s => s.Prefix == "RS" && s.IsRetailSeries);
            Assert.Contains(sales, s => s.IsStockOnlyInvoice);
        }
    }

    // Jobs: GSTR2 (a purchase from a supplier without GSTIN in a union territory the bootstrap seeded
    // is listed under the UIN_ identifier of that territory).
    [Fact]
    public async Task SeededUnionTerritory_GivesItsUnregisteredSupplierAUinInGstr2()
    {
        var services = _database.Services;
        await JobServices.SignInAsync(services);
        // The first element of the returned tuple is not needed here; the supplier and the product
        // are.
        var (_, supplier, product) = await EntryJobsTests.CreateMastersAsync("UT");
        await using (var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions()))
        {
            (await master.MainFirms.OrderBy(f => f.Id).FirstAsync()).GSTNo = "27AABCU9603R1ZN";
            (await master.Parties.SingleAsync(p => p.Id == supplier)).StateId = (await master.States.SingleAsync(s => s.Code == "04")).Id;
            // The first firm by Id gets a GSTIN, and the supplier is moved to state "04", one of
            // the union territory codes checked above.
            await master.SaveChangesAsync();
        }

        // The firm row was changed through a separate context, so the cache is cleared and the
        // next read picks up the new GSTIN.
        services.GetRequiredService<IFirmContextService>().InvalidateCache();
        var today = DateTime.Today;
        await services.GetRequiredService<ITransactionEngine>().SavePurchaseInvoice(new PurchaseInvoiceDto
        {
            InvoiceDate = today, PartyId = supplier, PartyBillNo = "SUP-UT", PartyBillDate = today,
            Items = [new PurchaseInvoiceItemDto { ProductId = product, BatchNo = "UT", ExpiryDate = today.AddYears(2),
                Qty = 10, Rate = 40, GSTRate = 12, Mrp = 90, SaleRate1 = 70 }],
        });

        var gstr2 = await services.GetRequiredService<IGSTEngine>().GenerateGSTR2(today, today);
        // Assert.Single also fails if the bill number appears on more than one B2B row.
        Assert.StartsWith("UIN_04", Assert.Single(gstr2.B2B, r => r.InvoiceNo == "SUP-UT").GSTIN);
    }

    [Fact]
    public async Task InitializeAsync_RunAgain_AddsNoSecondCopyOfTheDefaults()
    {
        // The counts are taken first because other tests in the collection may already have added
        // rows.
        var before = await CountsAsync();

        await BootstrappedDatabase.BootstrapAsync();

        // Equal tuples mean none of the four tables gained rows from the second run.
        Assert.Equal(before, await CountsAsync());
    }

    private static async Task<(int Years, int States, int Groups, int Series)> CountsAsync()
    {
        await using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        await using var year = new YearDbContext(YearDbContextFactory.CreateOptions());
        return (await master.FinancialYears.CountAsync(), await master.States.CountAsync(),
            await master.LedgerAccountGroups.CountAsync(), await year.DocumentSeries.CountAsync());
    }

    /// <summary>
    /// Reads information_schema through a plain connection rather than a context. 'BASE TABLE'
    /// leaves views out.
    /// </summary>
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
