/*
 * Prepares the PostgreSQL database for the application at startup. It creates the database through
 * the admin connection if it is missing, then creates the master and transactions schemas, builds
 * and seeds the master tables, and creates the year tables only when the transactions schema has
 * no base table yet. After that it runs both schema upgraders, converts and partitions the
 * transaction tables per financial year, and writes year defaults for every financial year. The
 * order matters: the database must exist before any normal connection opens, and partitioning
 * needs both the year tables and the master FinancialYears rows.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Npgsql;
using ObtaVex.Data;

namespace ObtaVex.Services
{
    public static class PostgreSqlBootstrapService
    {
        public static async Task InitializeAsync(
            DbContextOptions<MasterDbContext> masterOptions,
            DbContextOptions<YearDbContext> yearOptions)
        {
            // A connection to the target database cannot open until the database exists, so this
            // step runs first over the admin connection.
            await EnsureDatabaseExistsAsync().ConfigureAwait(false);

            await using (var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString()))
            {
                await connection.OpenAsync().ConfigureAwait(false);
                await PostgreSqlPartitionService.EnsureSchemasAsync(connection).ConfigureAwait(false);
            }

            await using (var master = new MasterDbContext(masterOptions))
            {
                // Both statements use IF NOT EXISTS, so they do nothing when the raw-connection
                // call above has already created the schemas.
                await master.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS master;").ConfigureAwait(false);
                await master.Database.ExecuteSqlRawAsync("CREATE SCHEMA IF NOT EXISTS transactions;").ConfigureAwait(false);
                // EF Core's EnsureCreated on an existing relational database creates tables only
                // when it finds none. So the year context does not rely on it and creates its
                // tables through the relational creator below instead.
                await master.Database.EnsureCreatedAsync().ConfigureAwait(false);
                // These three calls run synchronously on the same context, in this order, and need
                // the master tables created above.
                DatabaseInitializationService.InitializeDefaultRecords(master);
                MasterDatabaseSchemaUpgrader.EnsureUpToDate(master);
                LevyTypeSeedService.EnsureDefaults(master);
            }

            // The year tables are created only when no base table exists yet in the transactions
            // schema, because CreateTablesAsync does not skip tables that already exist.
            var hasTransactionTables = await TransactionSchemaHasTablesAsync().ConfigureAwait(false);
            if (!hasTransactionTables)
            {
                await using var yearContext = new YearDbContext(yearOptions);
                var creator = yearContext.Database.GetService<Microsoft.EntityFrameworkCore.Storage.IRelationalDatabaseCreator>();
                try
                {
                    await creator.CreateTablesAsync().ConfigureAwait(false);
                    LogBootstrap("Year context CreateTables completed.");
                }
                catch (Exception ex)
                {
                    // The full exception text goes to bootstrap.log before the rethrow, so a
                    // failed table creation both leaves a trace and stops the bootstrap.
                    LogBootstrap($"Year context CreateTables failed: {ex}");
                    throw;
                }
            }
            else
            {
                LogBootstrap("Transaction schema tables already present.");
            }

            await using (var yearContext = new YearDbContext(yearOptions))
            {
                // This upgrader runs on every start, whether the tables were just created or were
                // already present.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
                // The baseline on a fresh master context runs only while the SalesInvoices table
                // has no rows.
                var hasInvoices = await yearContext.SalesInvoices.AsNoTracking().AnyAsync().ConfigureAwait(false);
                if (!hasInvoices)
                {
                    await using var masterMaintenance = new MasterDbContext(masterOptions);
                    DatabaseIndexMaintenanceService.CompleteMaintenanceBaseline(masterMaintenance);
                }
            }

            await using (var master = new MasterDbContext(masterOptions))
            {
                // Partitioning runs here because it needs the year tables in place and reads the
                // financial year ids from master.
                await PostgreSqlPartitionService.EnsurePartitionsForAllFinancialYearsAsync(master).ConfigureAwait(false);

                var years = await master.FinancialYears.AsNoTracking().ToListAsync().ConfigureAwait(false);
                foreach (var fy in years)
                {
                    // A new YearDbContext per financial year keeps tracked entities from one
                    // year's defaults out of the next.
                    await using var yearContext = new YearDbContext(yearOptions);
                    DatabaseInitializationService.InitializeYearDefaults(yearContext, fy.Id);
                }
            }
        }

        /// <summary>
        /// Returns true when the transactions schema holds at least one base table. Views are
        /// excluded by the table_type filter.
        /// </summary>
        private static async Task<bool> TransactionSchemaHasTablesAsync()
        {
            await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
            await connection.OpenAsync().ConfigureAwait(false);

            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT EXISTS (
                    SELECT 1
                    FROM information_schema.tables
                    WHERE table_schema = @schema
                      AND table_type = 'BASE TABLE'
                )
                """;
            command.Parameters.AddWithValue("schema", "transactions");

            var result = await command.ExecuteScalarAsync().ConfigureAwait(false);
            // EXISTS yields a PostgreSQL boolean. Any other result, such as null, is read as
            // false.
            return result is bool exists && exists;
        }

        /// <summary>
        /// Appends one line to bootstrap.log in the project root, stamped with local time to the
        /// second. Any exception is caught, so a logging failure never interrupts the bootstrap.
        /// </summary>
        private static void LogBootstrap(string message)
        {
            try
            {
                var projectRoot = DatabaseConnectionSettings.GetProjectRootDirectory();
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(projectRoot, "bootstrap.log"), line);
            }
            catch
            {
                // Diagnostic logging only.
            }
        }

        /// <summary>
        /// Queries pg_database over the admin connection and issues CREATE DATABASE only when no
        /// row matches the configured name.
        /// </summary>
        private static async Task EnsureDatabaseExistsAsync()
        {
            var targetDb = DatabaseConnectionSettings.GetDatabaseName();

            await using var admin = new NpgsqlConnection(DatabaseConnectionSettings.GetAdminConnectionString());
            await admin.OpenAsync().ConfigureAwait(false);

            await using var check = admin.CreateCommand();
            check.CommandText = "SELECT 1 FROM pg_database WHERE datname = @name";
            check.Parameters.AddWithValue("name", targetDb);

            var exists = await check.ExecuteScalarAsync().ConfigureAwait(false);
            // ExecuteScalar returns null when the query matched no row, so any non-null value
            // means the database exists.
            if (exists != null)
            {
                return;
            }

            await using var create = admin.CreateCommand();

            // A database name cannot be passed as a bind parameter, so it is quoted as an
            // identifier with embedded double quotes doubled. For example, ab"c becomes "ab""c".
            create.CommandText = $"CREATE DATABASE \"{targetDb?.Replace("\"", "\"\"")}\"";
            await create.ExecuteNonQueryAsync().ConfigureAwait(false);
        }
    }
}
