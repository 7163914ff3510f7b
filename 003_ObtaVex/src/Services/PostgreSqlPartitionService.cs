/*
 * Maintains list partitioning by FinancialYearId for four tables in the transactions schema.
 * EnsurePartitionsForAllFinancialYearsAsync opens its own connection and turns each existing plain
 * table into a partitioned parent. It then creates one child partition per table for every
 * financial year id read through the master context. Each table's statement is attempted on its
 * own, and a failure for one is caught so the rest still run.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;

namespace ObtaVex.Services
{
    public static class PostgreSqlPartitionService
    {
        /// <summary>
        /// These names are compared case-sensitively against pg_class and used inside double
        /// quotes, so they must match the year tables' names exactly.
        /// </summary>
        private static readonly string[] PartitionedTables =
        {
            "SalesInvoices",
            "SalesInvoiceItems",
            "PurchaseInvoices",
            "PurchaseInvoiceItems"
        };

        public static async Task EnsureSchemasAsync(NpgsqlConnection connection)
        {
            await ExecuteAsync(connection, "CREATE SCHEMA IF NOT EXISTS master;");
            await ExecuteAsync(connection, "CREATE SCHEMA IF NOT EXISTS transactions;");
        }

        public static async Task EnsurePartitionedTablesAsync(NpgsqlConnection connection)
        {
            // The DO block acts only when the table exists and is not already partitioned (relkind
            // 'p'). A second run therefore changes nothing. Otherwise it renames the table to the
            // _plain suffix, creates a LIKE copy partitioned by list on FinancialYearId, copies
            // the rows in and drops the plain table.
            foreach (var table in PartitionedTables)
            {
                // One-time migration: existing regular tables become partition parents.
                var convertSql = $"""
                    DO $$
                    BEGIN
                        IF NOT EXISTS (
                            SELECT 1 FROM pg_class c
                            JOIN pg_namespace n ON n.oid = c.relnamespace
                            WHERE n.nspname = 'transactions'
                              AND c.relname = '{table}'
                              AND c.relkind = 'p'
                        ) AND EXISTS (
                            SELECT 1 FROM information_schema.tables
                            WHERE table_schema = 'transactions'
                              AND table_name = '{table}'
                        ) THEN
                            EXECUTE format(
                                'ALTER TABLE %I.%I RENAME TO %I',
                                'transactions', '{table}', '{table}_plain'
                            );
                            EXECUTE format(
                                'CREATE TABLE %I.%I (LIKE %I.%I INCLUDING ALL) PARTITION BY LIST ("FinancialYearId")',
                                'transactions', '{table}',
                                'transactions', '{table}_plain'
                            );
                            EXECUTE format(
                                'INSERT INTO %I.%I SELECT * FROM %I.%I',
                                'transactions', '{table}',
                                'transactions', '{table}_plain'
                            );
                            EXECUTE format('DROP TABLE %I.%I', 'transactions', '{table}_plain');
                        END IF;
                    END $$;
                    """;

                try
                {
                    // A DO block is one statement, so if any step inside fails, PostgreSQL rolls
                    // back the earlier steps of that block, including the rename.
                    await ExecuteAsync(connection, convertSql);
                }
                catch
                {
                }
            }
        }

        public static async Task EnsurePartitionForFinancialYearAsync(NpgsqlConnection connection, int financialYearId)
        {
            foreach (var table in PartitionedTables)
            {
                // For example, SalesInvoices with year id 7 gets the partition SalesInvoices_fy_7,
                // which holds the rows whose FinancialYearId is 7.
                var partitionName = $"{table}_fy_{financialYearId}";
                // IF NOT EXISTS makes repeat calls for a year that already has its partitions a
                // no-op.
                var sql = $"""
                    CREATE TABLE IF NOT EXISTS transactions."{partitionName}"
                    PARTITION OF transactions."{table}"
                    FOR VALUES IN ({financialYearId});
                    """;

                try
                {
                    await ExecuteAsync(connection, sql);
                }
                catch
                {
                }
            }
        }

        public static async Task EnsurePartitionsForAllFinancialYearsAsync(MasterDbContext masterContext)
        {
            await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
            await connection.OpenAsync();

            // PARTITION OF requires a partitioned parent, so conversion runs before any partition
            // is created.
            await EnsurePartitionedTablesAsync(connection);

            var financialYearIds = await masterContext.FinancialYears
                .AsNoTracking()
                .Select(fy => fy.Id)
                .ToListAsync();

            foreach (var financialYearId in financialYearIds)
            {
                await EnsurePartitionForFinancialYearAsync(connection, financialYearId);
            }
        }

        /// <summary>
        /// No transaction is opened, so each command commits on its own.
        /// </summary>
        private static async Task ExecuteAsync(NpgsqlConnection connection, string sql)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
