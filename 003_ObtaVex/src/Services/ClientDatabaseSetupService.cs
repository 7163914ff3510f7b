/*
 * Decides whether a client database has been chosen and persists that choice. IsConfigured counts
 * any of three things as configured: a connection string in the environment, a named
 * ClientDatabase section, or a database name other than the default. SaveDatabaseName validates
 * the name and layers any optional host, port, user and password over the current connection
 * string. It then rewrites the settings file, sets the process environment variable, and finally
 * tries to mirror the same payload into a sibling appsettings.json. Failures in that last step are
 * swallowed; earlier failures propagate.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text.Json;
using Npgsql;

namespace ObtaVex.Services;

/// <summary>
/// Client-side database name persistence and connection-string propagation.
/// </summary>
public static class ClientDatabaseSetupService
{
    private const string DefaultDatabaseName = "obtavex";

    public static bool IsConfigured()
    {
        var env = Environment.GetEnvironmentVariable("PHARMA_DB_CONNECTION");
        // The environment variable is checked before the file, so it counts even when no settings
        // file exists.
        if (!string.IsNullOrWhiteSpace(env)) return true;

        var path = DatabaseConnectionSettings.GetSettingsFilePath();
        if (!File.Exists(path)) return false;

        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("ClientDatabase", out var db) &&
                db.TryGetProperty("Name", out var name) &&
                !string.IsNullOrWhiteSpace(name.GetString()))
            {
                return true;
            }

            // Without a ClientDatabase name, the database named by the settings counts only if it
            // differs from "obtavex" in any letter case. Broken JSON falls to the catch and reads
            // as not configured.
            return !string.Equals(DatabaseConnectionSettings.GetDatabaseName(), DefaultDatabaseName, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Only the database is swapped in; host, credentials and everything else come from the current
    /// connection string. The name is trimmed here but not validated.
    /// </summary>
    public static string BuildConnectionString(string databaseName)
    {
        var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString())
        {
            Database = ClientDatabaseNameRules.Normalize(databaseName)
        };
        return builder.ConnectionString;
    }

    /// <summary>Writes the client DB config and updates the process connection env.</summary>
    public static void SaveDatabaseName(
        string databaseName,
        string? host = null,
        int? port = null,
        string? username = null,
        string? password = null,
        ClientBusinessMode businessMode = ClientBusinessMode.Wholesale)
    {
        // Validation runs before anything is written, so a bad name throws with the rule's message
        // and leaves every file untouched.
        if (!ClientDatabaseNameRules.TryValidate(databaseName, out var error))
            throw new ArgumentException(error, nameof(databaseName));

        var normalized = ClientDatabaseNameRules.Normalize(databaseName);
        var builder = new NpgsqlConnectionStringBuilder(DatabaseConnectionSettings.GetConnectionString());
        // Blank arguments, and a port that is null, zero or negative, keep the current values. The
        // password is used exactly as given, without trimming.
        if (!string.IsNullOrWhiteSpace(host)) builder.Host = host.Trim();
        if (port is > 0) builder.Port = port.Value;
        if (!string.IsNullOrWhiteSpace(username)) builder.Username = username.Trim();
        if (!string.IsNullOrWhiteSpace(password)) builder.Password = password;
        builder.Database = normalized;
        var connectionString = builder.ConnectionString;
        var settingsPath = DatabaseConnectionSettings.GetSettingsFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
        // BusinessMode is always written, so a call that omits it records Wholesale.
        var payload = new
        {
            ClientDatabase = new { Name = normalized },
            ClientProfile = new { BusinessMode = businessMode.ToString() },
            Database = new { ConnectionString = connectionString },
            ConnectionStrings = new { ObtaVex = connectionString },
            Connections = new { Master = "master", Transactions = "transactions" }
        };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites the whole settings file with only these five sections, so any other keys are
        // lost.
        File.WriteAllText(settingsPath, json);
        // Setting the variable makes IsConfigured return true for the rest of this process.
        Environment.SetEnvironmentVariable("PHARMA_DB_CONNECTION", connectionString);

        SyncSiblingAppSettings(connectionString, normalized, businessMode);
    }

    /// <summary>Replaces the import tool's settings file with the current connection string.</summary>
    public static void SyncImportToolSettings(string importSettingsPath)
    {
        // Nothing is created when the file is missing. An existing file is replaced with just the
        // Database connection string, so any other keys in it are lost.
        if (!File.Exists(importSettingsPath)) return;

        var json = JsonSerializer.Serialize(
            new { Database = new { ConnectionString = DatabaseConnectionSettings.GetConnectionString() } },
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(importSettingsPath, json);
    }

    private static void SyncSiblingAppSettings(string connectionString, string databaseName, ClientBusinessMode businessMode)
    {
        try
        {
            var appBase = AppPaths.GetApplicationRootDirectory();
            // Resolved four directory levels above the application root. If that file does not
            // exist, nothing is written.
            var sharedSettings = Path.GetFullPath(Path.Combine(
                appBase, "..", "..", "..", "..", "ObtaVex", "appsettings.json"));
            if (!File.Exists(sharedSettings)) return;

            var payload = new
            {
                ClientDatabase = new { Name = databaseName },
                ClientProfile = new { BusinessMode = businessMode.ToString() },
                Database = new { ConnectionString = connectionString },
                ConnectionStrings = new { ObtaVex = connectionString },
                Connections = new { Master = "master", Transactions = "transactions" }
            };
            File.WriteAllText(sharedSettings,
                JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Non-fatal: env var and local client settings file already updated.
        }
    }
}
