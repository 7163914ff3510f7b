/*
 * Inspects a PostgreSQL database, limited to the master and transactions schemas, and offers three
 * heavier maintenance actions. RunHealthCheckAsync opens one connection and collects the server
 * version, database size, a table inventory, invalid indexes and unvalidated constraints into a
 * DatabaseHealthReport, turning any exception into an error entry. ScanForCorruptionAsync reuses
 * the same inventory query to run a count over each table and record per-table failures, then can
 * run the external pg_amcheck tool through BackupService. ReindexSchemasAsync and VacuumFullAsync
 * rebuild indexes and rewrite tables. Each public method opens its own connection from
 * DatabaseConnectionSettings, and the result classes render plain-text reports.
 */
using Npgsql;
using System.Text;

namespace ObtaVex.Services;

/// <summary>
/// Read-only database health inventory (server version, size, row counts per table, invalid
/// indexes, unvalidated constraints). This service does not change any data.
/// </summary>
public static class DatabaseHealthService
{
    /// <summary>
    /// The one schema filter shared by every catalog query and by ReindexSchemasAsync. Because it
    /// is expression-bodied, each access yields a new array. Adding a schema here widens the
    /// inventory, the index and constraint checks, the corruption scan and the reindex together.
    /// </summary>
    private static string[] Schemas => ["master", "transactions"];

    /// <summary>
    /// Runs the full health inventory. Never throws for connection failures — failures are
    /// surfaced as <see cref="DatabaseHealthReport.Connected"/> = false plus <see cref="DatabaseHealthReport.Errors"/>.
    /// </summary>
    public static async Task<DatabaseHealthReport> RunHealthCheckAsync(CancellationToken cancellationToken = default)
    {
        // DatabaseName is filled before connecting, so a failed connection still reports which
        // database was targeted.
        var report = new DatabaseHealthReport
        {
            DatabaseName = DatabaseConnectionSettings.GetDatabaseName()
        };

        // Any exception below lands in the catch, including one thrown after Connected was set.
        // Fields already filled, such as Tables, stay in the report while Connected is reset to
        // false. Cancellation is also caught here and reported as an error rather than thrown.
        try
        {
            await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
            await connection.OpenAsync(cancellationToken);
            report.Connected = true;
            // ServerVersion stays null unless the open succeeded, and ToReport uses that to decide
            // whether to print the server line.
            report.ServerVersion = connection.PostgreSqlVersion.ToString();

            report.DatabaseSizeBytes = await ScalarLongAsync(connection,
                "SELECT pg_database_size(current_database());",
                cancellationToken);

            // The three catalog queries run one after another on the same connection. Each reader
            // is disposed before the next command starts.
            report.Tables = await LoadTableInventoryAsync(connection, cancellationToken);
            report.InvalidIndexes = await LoadInvalidIndexesAsync(connection, cancellationToken);
            report.UnvalidatedConstraints = await LoadUnvalidatedConstraintsAsync(connection, cancellationToken);

            // Warnings are advisory only: IsHealthy ignores them, so a connected database with no
            // tables still counts as healthy.
            if (report.Tables.Count == 0)
            {
                report.Warnings.Add("No tables found in master/transactions schemas. Database may be empty or not initialised.");
            }

            if (report.InvalidIndexes.Count > 0)
            {
                report.Warnings.Add($"{report.InvalidIndexes.Count} invalid index(es) found. Run 'Reindex All' to rebuild them.");
            }

            if (report.UnvalidatedConstraints.Count > 0)
            {
                report.Warnings.Add($"{report.UnvalidatedConstraints.Count} unvalidated constraint(s) found.");
            }
        }
        catch (Exception ex)
        {
            report.Connected = false;
            report.Errors.Add("Could not complete health check: " + ex.Message);
        }

        return report;
    }

    /// <summary>
    /// Lists ordinary and partitioned tables ('r', 'p') in the configured schemas, ordered by
    /// schema then name. EstimatedRows is pg_class.reltuples, the planner's statistic, not an exact
    /// count. TotalBytes from pg_total_relation_size includes indexes and TOAST. NULL columns map
    /// to 0. ScanForCorruptionAsync also uses this list, so its order is the scan order.
    /// </summary>
    private static async Task<List<DatabaseTableInfo>> LoadTableInventoryAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        var tables = new List<DatabaseTableInfo>();
        await using var cmd = new NpgsqlCommand(
            """
            SELECT n.nspname           AS schema_name,
                   c.relname           AS table_name,
                   c.reltuples::bigint AS est_rows,
                   pg_total_relation_size(c.oid) AS total_bytes
            FROM pg_class c
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE c.relkind IN ('r', 'p')
              AND n.nspname = ANY(@schemas)
            ORDER BY n.nspname, c.relname;
            """,
            connection);
        // Npgsql sends the string array as a text[] parameter, so ANY(@schemas) matches without
        // building SQL from the names.
        cmd.Parameters.AddWithValue("schemas", Schemas);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            tables.Add(new DatabaseTableInfo
            {
                Schema = reader.GetString(0),
                Table = reader.GetString(1),
                EstimatedRows = reader.IsDBNull(2) ? 0L : reader.GetInt64(2),
                TotalBytes = reader.IsDBNull(3) ? 0L : reader.GetInt64(3)
            });
        }

        return tables;
    }

    /// <summary>
    /// Returns 'schema.index' strings for indexes whose pg_index.indisvalid is false, ordered by
    /// schema then index name. An empty list means none were found in the configured schemas.
    /// </summary>
    private static async Task<List<string>> LoadInvalidIndexesAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        var list = new List<string>();
        await using var cmd = new NpgsqlCommand(
            """
            SELECT n.nspname, c.relname
            FROM pg_index i
            JOIN pg_class c ON c.oid = i.indexrelid
            JOIN pg_namespace n ON n.oid = c.relnamespace
            WHERE i.indisvalid = false
              AND n.nspname = ANY(@schemas)
            ORDER BY 1, 2;
            """,
            connection);
        cmd.Parameters.AddWithValue("schemas", Schemas);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add($"{reader.GetString(0)}.{reader.GetString(1)}");
        }

        return list;
    }

    /// <summary>
    /// Collects constraints with convalidated = false in the configured schemas. Each entry is the
    /// owning table as regclass text, then the constraint name in parentheses, for example t (c).
    /// PostgreSQL qualifies that table text with its schema when the schema is not on the search
    /// path.
    /// </summary>
    private static async Task<List<string>> LoadUnvalidatedConstraintsAsync(NpgsqlConnection connection, CancellationToken cancellationToken)
    {
        var list = new List<string>();
        await using var cmd = new NpgsqlCommand(
            """
            SELECT n.nspname, con.conrelid::regclass::text, con.conname
            FROM pg_constraint con
            JOIN pg_namespace n ON n.oid = con.connamespace
            WHERE con.convalidated = false
              AND n.nspname = ANY(@schemas)
            ORDER BY 1, 2, 3;
            """,
            connection);
        cmd.Parameters.AddWithValue("schemas", Schemas);

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            list.Add($"{reader.GetString(1)} ({reader.GetString(2)})");
        }

        return list;
    }

    /// <summary>
    /// Checks every table for read errors. Performs a full read of every table in
    /// master/transactions and (when available) runs <c>pg_amcheck</c>.
    /// </summary>
    public static async Task<CorruptionScanResult> ScanForCorruptionAsync(bool runAmcheck = true, CancellationToken cancellationToken = default)
    {
        // Unlike RunHealthCheckAsync, errors while connecting or loading the inventory are not
        // caught here and propagate to the caller.
        var result = new CorruptionScanResult();
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        await connection.OpenAsync(cancellationToken);

        var tables = await LoadTableInventoryAsync(connection, cancellationToken);
        // TablesScanned is counted before the query, so a failing table counts both as scanned and
        // as a failure. An error on one table is recorded and the loop moves on to the next.
        foreach (var table in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.TablesScanned++;
            // The identifiers are quoted because they are concatenated into SQL; a parameter
            // cannot stand in for a table name.
            var qualifiedName = QuoteIdent(table.Schema) + "." + QuoteIdent(table.Table);
            try
            {
                // CommandTimeout = 0 removes the Npgsql time limit so large tables can finish. The
                // count itself is discarded; only whether the query raised an error matters.
                await using var cmd = new NpgsqlCommand($"SELECT count(*) FROM {qualifiedName};", connection)
                {
                    CommandTimeout = 0
                };
                await cmd.ExecuteScalarAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                result.Failures.Add(new CorruptionFailure
                {
                    Table = table.Schema + "." + table.Table,
                    Error = ex.Message
                });
            }
        }

        if (runAmcheck)
        {
            // When the tool is not found, AmcheckRun stays false and the report states that only
            // the heap read-scan ran.
            var amcheckPath = BackupService.LocateOptionalPgTool("pg_amcheck.exe");
            if (amcheckPath is not null)
            {
                var args = BuildAmcheckArguments();
                var password = GetPassword();
                // The password comes from the same connection string as the arguments, so the tool
                // targets the same server and account as the Npgsql connection.
                var (exitCode, stdout, stderr) = BackupService.RunPgToolCapture(amcheckPath, args, password, "pg_amcheck");
                result.AmcheckRun = true;
                result.AmcheckExitCode = exitCode;
                // Blank stdout or stderr is dropped before joining, so the output is empty when
                // the tool printed nothing.
                result.AmcheckOutput = string.Join(Environment.NewLine,
                    new[] { stdout, stderr }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // Unavailable is set only for a non-zero exit whose output contains one of the two
                // phrases. In that case CorruptionDetected ignores the exit code, while any other
                // non-zero exit counts as corruption.
                result.AmcheckUnavailable = exitCode != 0
                    && (result.AmcheckOutput.Contains("amcheck is not installed", StringComparison.OrdinalIgnoreCase)
                        || result.AmcheckOutput.Contains("no relations to check", StringComparison.OrdinalIgnoreCase));
            }
        }

        return result;
    }

    /// <summary>
    /// Turns the host, port, user and database from the connection string into command-line
    /// arguments, using defaults for missing parts. With no host, user or database set and port
    /// 5432, it yields -h "localhost" -p 5432 -U "postgres" --heapallindexed "obtavex". The
    /// --heapallindexed option makes pg_amcheck also check that the indexes cover every heap tuple.
    /// </summary>
    private static string BuildAmcheckArguments()
    {
        var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
        var sb = new StringBuilder();
        sb.Append($"-h \"{builder.Host ?? "localhost"}\" ");
        sb.Append($"-p {(builder.Port > 0 ? builder.Port : 5432)} ");
        sb.Append($"-U \"{builder.Username ?? "postgres"}\" ");
        sb.Append("--heapallindexed ");
        sb.Append($"\"{builder.Database ?? "obtavex"}\"");
        return sb.ToString();
    }

    /// <summary>
    /// Rebuilds all indexes in master and transactions schemas.
    /// </summary>
    public static async Task<string> ReindexSchemasAsync(CancellationToken cancellationToken = default)
    {
        var log = new StringBuilder();
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        await connection.OpenAsync(cancellationToken);
        // Schemas are reindexed in order on one connection. If REINDEX fails on the first, the
        // exception propagates, the second is not attempted and no partial log is returned.
        foreach (var schema in Schemas)
        {
            // REINDEX SCHEMA cannot use parameters for the name, but schema is hard-coded internally.
            var sql = "REINDEX SCHEMA " + QuoteIdent(schema) + ";";
            // No timeout, since REINDEX SCHEMA can run long on large schemas.
            await using var cmd = new NpgsqlCommand(sql, connection) { CommandTimeout = 0 };
            await cmd.ExecuteNonQueryAsync(cancellationToken);
            log.AppendLine($"Reindexed schema: {schema}");
        }

        // TrimEnd drops the final newline, so callers get one 'Reindexed schema' line per schema
        // with no trailing blank.
        return log.ToString().TrimEnd();
    }

    /// <summary>
    /// Runs VACUUM FULL ANALYZE across the whole database. Very heavy — exclusive table locks.
    /// </summary>
    public static async Task<string> VacuumFullAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        await connection.OpenAsync(cancellationToken);
        // Sent as a single statement with no explicit transaction, which VACUUM requires. Without
        // a table list it processes every table the user may vacuum, not only the two schemas.
        await using var cmd = new NpgsqlCommand("VACUUM (FULL, ANALYZE);", connection) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(cancellationToken);
        return "VACUUM (FULL, ANALYZE) completed for the whole database.";
    }

    private static async Task<long> ScalarLongAsync(NpgsqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = new NpgsqlCommand(sql, connection);
        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // pg_database_size returns bigint; Convert.ToInt64 accepts other numeric types too, and a
        // NULL or missing result becomes 0.
        return value is null or DBNull ? 0 : Convert.ToInt64(value);
    }

    /// <summary>
    /// Read separately because BuildAmcheckArguments leaves the password out of the command line.
    /// </summary>
    private static string GetPassword()
    {
        var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
        return builder.Password;
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote: a"b becomes "a""b". The
    /// server then takes the name literally and case-sensitively.
    /// </summary>
    private static string QuoteIdent(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Picks the first unit whose threshold the value falls below, dividing by powers of 1024. For
    /// example, 1536 gives 1.5 KB and 5242880 gives 5.00 MB. The N format follows the current
    /// culture, so separators vary by locale.
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:N1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):N2} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):N2} GB"
    };
}

/// <summary>
/// One inventory row per table; EstimatedRows and TotalBytes are 0 when the catalog returned NULL.
/// </summary>
public sealed class DatabaseTableInfo
{
    public string Schema { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public long EstimatedRows { get; set; }
    public long TotalBytes { get; set; }
}

/// <summary>
/// Filled by RunHealthCheckAsync. The list properties start empty, so callers can read Count
/// without null checks.
/// </summary>
public sealed class DatabaseHealthReport
{
    public bool Connected { get; set; }
    public string? ServerVersion { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public long DatabaseSizeBytes { get; set; }
    public List<DatabaseTableInfo> Tables { get; set; } = new();
    public List<string> InvalidIndexes { get; set; } = new();
    public List<string> UnvalidatedConstraints { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Warnings do not affect health. Invalid indexes and unvalidated constraints do, even though
    /// the check also lists them as warnings.
    /// </summary>
    public bool IsHealthy => Connected && Errors.Count == 0 && InvalidIndexes.Count == 0 && UnvalidatedConstraints.Count == 0;

    public string ToReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Database Health Check ===");
        sb.AppendLine($"Database     : {DatabaseName}");
        sb.AppendLine($"Connected    : {(Connected ? "yes" : "NO")}");
        if (ServerVersion is not null)
        {
            sb.AppendLine($"Server       : PostgreSQL {ServerVersion}");
        }

        // Size is shown only when connected, because DatabaseSizeBytes stays 0 after a failed
        // connection.
        if (Connected)
        {
            sb.AppendLine($"Size         : {DatabaseHealthService.FormatSize(DatabaseSizeBytes)}");
        }

        sb.AppendLine($"Tables       : {Tables.Count}");
        sb.AppendLine($"Invalid idx  : {InvalidIndexes.Count}");
        sb.AppendLine($"Unvalid. con : {UnvalidatedConstraints.Count}");
        sb.AppendLine($"Overall      : {(IsHealthy ? "HEALTHY" : "ATTENTION NEEDED")}");

        if (InvalidIndexes.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Invalid indexes:");
            foreach (var idx in InvalidIndexes) sb.AppendLine($"  - {idx}");
        }

        if (UnvalidatedConstraints.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Unvalidated constraints:");
            foreach (var c in UnvalidatedConstraints) sb.AppendLine($"  - {c}");
        }

        if (Tables.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Tables (schema.table | est. rows | size):");
            foreach (var t in Tables)
            {
                sb.AppendLine($"  {t.Schema}.{t.Table}  |  {t.EstimatedRows:N0}  |  {DatabaseHealthService.FormatSize(t.TotalBytes)}");
            }
        }

        if (Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Warnings:");
            foreach (var w in Warnings) sb.AppendLine($"  ! {w}");
        }

        if (Errors.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Errors:");
            foreach (var e in Errors) sb.AppendLine($"  X {e}");
        }

        // Each section appears only when it is non-empty, in a fixed order; TrimEnd drops the last
        // trailing newline.
        return sb.ToString().TrimEnd();
    }
}

public sealed class CorruptionFailure
{
    public string Table { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// TablesWithErrors is derived from Failures, so the count and the list cannot disagree.
/// </summary>
public sealed class CorruptionScanResult
{
    public int TablesScanned { get; set; }
    public int TablesWithErrors => Failures.Count;
    public bool AmcheckRun { get; set; }
    public int AmcheckExitCode { get; set; }
    public bool AmcheckUnavailable { get; set; }
    public string AmcheckOutput { get; set; } = string.Empty;
    public List<CorruptionFailure> Failures { get; set; } = new();

    /// <summary>
    /// Example: with no read failures, pg_amcheck run, exit code 2 and neither phrase in the
    /// output, this gives true. The same exit with 'amcheck is not installed' in the output gives
    /// false.
    /// </summary>
    public bool CorruptionDetected => Failures.Count > 0 || (AmcheckRun && !AmcheckUnavailable && AmcheckExitCode != 0);

    public string ToReport()
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== Corruption Scan ===");
        sb.AppendLine($"Tables scanned : {TablesScanned}");
        sb.AppendLine($"Tables failing : {TablesWithErrors}");
        sb.AppendLine($"Result         : {(CorruptionDetected ? "CORRUPTION / ERRORS DETECTED" : "No read errors detected")}");

        if (Failures.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Tables that failed to read fully:");
            foreach (var f in Failures)
            {
                sb.AppendLine($"  X {f.Table}");
                sb.AppendLine($"      {f.Error}");
            }
        }

        sb.AppendLine();
        if (AmcheckRun)
        {
            sb.AppendLine(AmcheckUnavailable
                ? "pg_amcheck unavailable (server extension is not installed); heap read-scan completed."
                : $"pg_amcheck exit code: {AmcheckExitCode}");
            if (!string.IsNullOrWhiteSpace(AmcheckOutput))
            {
                sb.AppendLine("pg_amcheck output:");
                sb.AppendLine(AmcheckOutput);
            }
        }
        else
        {
            sb.AppendLine("pg_amcheck not run (tool not found). Heap read-scan only.");
        }

        // Next steps are printed only when CorruptionDetected is true.
        if (CorruptionDetected)
        {
            sb.AppendLine();
            sb.AppendLine("Recommended next steps:");
            sb.AppendLine("  1. Take a fresh backup immediately (Backup / Export SQL).");
            sb.AppendLine("  2. If only indexes are affected, run 'Reindex All'.");
            sb.AppendLine("  3. If heap/data pages are damaged, restore the latest GOOD verified backup.");
            sb.AppendLine("  4. If no good backup exists, contact developer before further writes.");
        }

        return sb.ToString().TrimEnd();
    }
}
