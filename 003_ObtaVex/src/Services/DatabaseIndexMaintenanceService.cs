/*
 * Tracks whether database indexes need rebuilding and performs the rebuild, keeping its state in
 * stored settings. That state is four values: a pending flag, the applied index catalog version,
 * and the applied master and transaction schema versions. They are read through ISettingsService
 * or directly from MasterDbContext.AppSettings, and written through either path. Schema-change
 * hooks and NotifySchemaUpgradeIfNeeded set the pending flag and IsReindexPending reports it.
 * RebuildIndexesAsync or CompleteMaintenanceBaseline clear it and stamp the target versions:
 * catalog 14, master 25, transactions 41.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public static class DatabaseIndexMaintenanceService
{
    public static bool IsReindexPending(ISettingsService settings)
    {
        // Pending if any of three tests holds: the flag reads "true" in any letter case, the
        // stored catalog version is below 14, or the schema versions lag. A missing or non-numeric
        // catalog value parses to 0 and so counts as below. Example: flag "false" and catalog "12"
        // is pending through the second test.
        return settings.GetSetting("DatabaseReindexPending", "false").Equals("true", StringComparison.OrdinalIgnoreCase)
               || GetAppliedCatalogVersion(settings) < 14
               || IsSchemaReindexRequired(settings);
    }

    public static int GetAppliedCatalogVersion(ISettingsService settings)
    {
        // A value that fails to parse is treated as 0, which is below every target version.
        return int.TryParse(settings.GetSetting("DatabaseIndexCatalogVersion", "0"), out var v) ? v : 0;
    }

    public static void MarkReindexPending(MasterDbContext master)
    {
        // Writes through the context rather than ISettingsService, so callers holding only a
        // MasterDbContext can flag the rebuild; the row is saved immediately.
        UpsertSetting(master, "DatabaseReindexPending", "true");
    }

    public static void MarkReindexCompleted(ISettingsService settings)
    {
        // Clears the flag and stamps every version at its target, so all three tests in
        // IsReindexPending turn false until a schema hook or a lower stored version sets one
        // again.
        settings.SetSetting("DatabaseReindexPending", "false");
        settings.SetSetting("DatabaseIndexCatalogVersion", "14");
        settings.SetSetting("DatabaseMasterSchemaVersion", "25");
        settings.SetSetting("DatabaseTransactionSchemaVersion", "41");
        // The completion time is stored in UTC using the round-trip "O" format.
        settings.SetSetting("DatabaseLastFullReindexUtc", DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Marks a reindex as pending when the schema was bumped but indexes were not rebuilt.</summary>
    public static void NotifySchemaUpgradeIfNeeded(MasterDbContext master)
    {
        var masterVersion = GetAppliedSchemaVersion(master, "DatabaseMasterSchemaVersion");
        var txVersion = GetAppliedSchemaVersion(master, "DatabaseTransactionSchemaVersion");

        // Both versions reading 0 means neither key exists or parses, as on a fresh database; the
        // targets are recorded without asking for a reindex.
        if (masterVersion == 0 && txVersion == 0)
        {
            RecordSchemaVersions(master, markPending: false);
            return;
        }

        // Only a lower stored version triggers a write; a database at or above both targets is
        // left unchanged. Example: master 25 with transactions 40 records both targets and sets
        // the pending flag.
        if (masterVersion < 25
            || txVersion < 41)
        {
            RecordSchemaVersions(master, markPending: true);
        }
    }

    /// <summary>Marks the maintenance baseline: no reindex pending, current catalog and schema versions.</summary>
    public static void CompleteMaintenanceBaseline(MasterDbContext master)
    {
        // Each UpsertSetting call saves by itself, so these keys are committed one at a time.
        UpsertSetting(master, "DatabaseReindexPending", "false");
        UpsertSetting(master, "DatabaseIndexCatalogVersion", "14");
        RecordSchemaVersions(master, markPending: false);
    }

    /// <summary>Creates any missing recommended indexes (safe on live DB).</summary>
    public static DatabaseMaintenanceResult EnsureAllIndexes(IDatabaseManager databaseManager)
    {
        // Both contexts are disposed when the method returns; the year context is created without
        // a financial year id.
        using var master = databaseManager.GetMasterContext();
        using var transactions = databaseManager.GetUnfilteredYearContext();

        DatabasePerformanceUpgrader.EnsureMasterIndexes(master);
        DatabasePerformanceUpgrader.EnsureTransactionIndexes(transactions);

        // The counts are the sizes of the catalog name lists, not a tally of indexes actually
        // created by the two calls above.
        return new DatabaseMaintenanceResult
        {
            MasterIndexesEnsured = DatabaseIndexCatalog.MasterIndexNames.Count,
            TransactionIndexesEnsured = DatabaseIndexCatalog.TransactionIndexNames.Count,
            Summary = $"Ensured {DatabaseIndexCatalog.MasterIndexNames.Count} master + {DatabaseIndexCatalog.TransactionIndexNames.Count} transaction indexes (catalog v14)."
        };
    }

    /// <summary>REINDEX + ANALYZE. Run after importing many rows or when indexes feel slow.</summary>
    public static async Task<DatabaseMaintenanceResult> RebuildIndexesAsync(
        IDatabaseManager databaseManager,
        ISettingsService settings,
        bool runReindexAndAnalyze = false,
        CancellationToken cancellationToken = default)
    {
        // Missing indexes are created first, whichever branch follows.
        var ensure = EnsureAllIndexes(databaseManager);

        // With the default false, no REINDEX or ANALYZE runs, yet the flag is still cleared and
        // the versions stamped, so IsReindexPending turns false after index creation alone.
        if (!runReindexAndAnalyze)
        {
            MarkReindexCompleted(settings);
            return ensure with { Summary = ensure.Summary + " REINDEX skipped." };
        }

        const string masterSchema = "master";
        const string txSchema = "transactions";

        // A separate Npgsql connection runs the raw maintenance SQL outside EF Core; the schema
        // names are constants, so the interpolated text is fixed.
        await using var connection = new NpgsqlConnection(DatabaseConnectionSettings.GetConnectionString());
        await connection.OpenAsync(cancellationToken);

        // Statements run one at a time in this order. Cancellation or a failure stops at the
        // current statement, and the flag stays pending because MarkReindexCompleted has not run
        // yet.
        await ExecuteAsync(connection, $"REINDEX SCHEMA {masterSchema};", cancellationToken);
        await ExecuteAsync(connection, $"REINDEX SCHEMA {txSchema};", cancellationToken);

        // ANALYZE covers only these seven named tables; other tables in either schema are
        // reindexed but not analyzed here. Quoting keeps PostgreSQL from folding the mixed-case
        // names to lower case.
        await ExecuteAsync(connection, $"ANALYZE {masterSchema}.\"Parties\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {masterSchema}.\"Products\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {txSchema}.\"SalesInvoices\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {txSchema}.\"PurchaseInvoices\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {txSchema}.\"LedgerPostings\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {txSchema}.\"SalesInvoiceItems\";", cancellationToken);
        await ExecuteAsync(connection, $"ANALYZE {txSchema}.\"PurchaseInvoiceItems\";", cancellationToken);

        // Reached only after every statement above has succeeded.
        MarkReindexCompleted(settings);

        return ensure with
        {
            Reindexed = true,
            Analyzed = true,
            Summary = ensure.Summary + " REINDEX SCHEMA (master + transactions) and ANALYZE completed."
        };
    }

    /// <summary>Ensures the master indexes now and marks a reindex as pending.</summary>
    public static void OnSchemaStructureChanged(MasterDbContext master)
    {
        // Master indexes are created at once; the full REINDEX is deferred through the pending
        // flag.
        DatabasePerformanceUpgrader.EnsureMasterIndexes(master);
        MarkReindexPending(master);
    }

    public static void OnTransactionSchemaStructureChanged(YearDbContext year)
    {
        DatabasePerformanceUpgrader.EnsureTransactionIndexes(year);

        // A year context gives no access to the settings table, so a short-lived master context is
        // built from factory options just to set the flag.
        using var master = new MasterDbContext(YearDbContextFactory.CreateMasterOptions());
        MarkReindexPending(master);
    }

    private static bool IsSchemaReindexRequired(ISettingsService settings)
    {
        var masterApplied = GetAppliedSchemaVersion(settings, "DatabaseMasterSchemaVersion");
        var txApplied = GetAppliedSchemaVersion(settings, "DatabaseTransactionSchemaVersion");

        // Mirrors NotifySchemaUpgradeIfNeeded: with both versions at 0 nothing has been recorded
        // yet, so no reindex is demanded on that ground.
        if (masterApplied == 0 && txApplied == 0)
            return false;

        return masterApplied < 25
               || txApplied < 41;
    }

    /// <summary>
    /// Always writes the target versions; markPending decides only whether the flag is also set.
    /// </summary>
    private static void RecordSchemaVersions(MasterDbContext master, bool markPending)
    {
        UpsertSetting(master, "DatabaseMasterSchemaVersion", "25");
        UpsertSetting(master, "DatabaseTransactionSchemaVersion", "41");
        if (markPending)
            MarkReindexPending(master);
    }

    private static int GetAppliedSchemaVersion(MasterDbContext master, string key)
    {
        // Reads without tracking; a missing row gives a null value, which TryParse rejects, so the
        // result is 0.
        var row = master.AppSettings.AsNoTracking().FirstOrDefault(s => s.Key == key);
        return int.TryParse(row?.Value, out var v) ? v : 0;
    }

    private static int GetAppliedSchemaVersion(ISettingsService settings, string key)
    {
        return int.TryParse(settings.GetSetting(key, "0"), out var v) ? v : 0;
    }

    private static async Task ExecuteAsync(NpgsqlConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // A timeout of 0 lets each statement run without a time limit, since REINDEX over a whole
        // schema can run long.
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static void UpsertSetting(MasterDbContext master, string key, string value)
    {
        // A tracked query, so assigning Value on an existing row is picked up by SaveChanges; a
        // missing key is inserted instead.
        var row = master.AppSettings.FirstOrDefault(s => s.Key == key);
        if (row == null)
        {
            master.AppSettings.Add(new ObtaVex.Models.AppSettings { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }

        // Saves on every call, even when the value is unchanged.
        master.SaveChanges();
    }
}
