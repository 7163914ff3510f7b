/*
 * Resolves the PostgreSQL connection string for the application and derives variants from it.
 * GetConnectionString checks the PHARMA_DB_CONNECTION environment variable first, then the JSON
 * settings file, creating that file with default contents if it is absent. On any failure it falls
 * back to DefaultConnectionString. The admin connection string and the database name are both
 * parsed from that result.
 */
using System;
using System.IO;
using System.Text.Json;

namespace ObtaVex.Services;

public static class DatabaseConnectionSettings
{
    public const string DefaultConnectionString =
        "Host=localhost;Port=5432;Database=obtavex;Username=postgres;Password=CHANGE_ME";

    public const string MasterSchema = "master";

    public const string TransactionsSchema = "transactions";

    public static string GetConnectionString()
    {
        string? environmentConnection = Environment.GetEnvironmentVariable("PHARMA_DB_CONNECTION");
        if (!string.IsNullOrWhiteSpace(environmentConnection))
        {
            // Only the environment value is trimmed; a value from the settings file is returned as
            // stored.
            return environmentConnection.Trim();
        }

        EnsureSettingsFileExists();

        try
        {
            string settingsPath = GetSettingsFilePath();

            // The file can still be missing here if EnsureSettingsFileExists failed to write the
            // default file.
            if (!File.Exists(settingsPath))
            {
                return DefaultConnectionString;
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(settingsPath));

            // The file value is used only when it is a non-blank JSON string at
            // ConnectionStrings.ObtaVex; a non-string value throws and falls back to the
            // default.
            if (document.RootElement.TryGetProperty("ConnectionStrings", out JsonElement connections) &&
                connections.TryGetProperty("ObtaVex", out JsonElement connection))
            {
                string? value = connection.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch
        {
            // Ignore and use default connection.
        }

        return DefaultConnectionString;
    }

    private static void EnsureSettingsFileExists()
    {
        try
        {
            string settingsPath = GetSettingsFilePath();
            if (!File.Exists(settingsPath))
            {
                WriteDefaultSettings(settingsPath);
            }
        }
        catch
        {
            // Ignore failures - will fall back to default connection
        }
    }

    private static void WriteDefaultSettings(string settingsPath)
    {
        string folder = Path.GetDirectoryName(settingsPath)!;
        Directory.CreateDirectory(folder);

        // Uses the same connection string as DefaultConnectionString and the same schema names as
        // the constants, so a freshly created file gives the same result as the fallback.
        string json = "{\n  \"ConnectionStrings\": {\n    \"ObtaVex\": \"Host=localhost;Port=5432;Database=obtavex;Username=postgres;Password=CHANGE_ME\"\n  },\n  \"Database\": {\n    \"MasterSchema\": \"master\",\n    \"TransactionsSchema\": \"transactions\"\n  }\n}";

        File.WriteAllText(settingsPath, json);
    }

    public static string GetSettingsFilePath()
        => AppPaths.GetApplicationSettingsFile();

    public static string GetAdminConnectionString()
    {
        // Keeps host, port and credentials but targets the postgres database instead of the
        // application database.
        Npgsql.NpgsqlConnectionStringBuilder builder = new(GetConnectionString())
        {
            Database = "postgres"
        };

        return builder.ConnectionString;
    }

    public static string GetDatabaseName()
    {
        Npgsql.NpgsqlConnectionStringBuilder builder = new(GetConnectionString());
        // The fallback obtavex is returned only when the string has no Database key.
        return builder.Database ?? "obtavex";
    }

    public static string GetProjectRootDirectory()
        => AppPaths.GetApplicationRootDirectory();
}
