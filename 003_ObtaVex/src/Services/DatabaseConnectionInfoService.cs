/*
 * Gathers the effective PostgreSQL connection settings into a DatabaseConnectionInfo for display,
 * with the password masked. GetLocalInfo works from configuration alone, and the two display
 * helpers rebuild it on every call. GetFullInfoAsync starts from that result, opens a real
 * connection and adds the server version and the server's data directory and config file paths. It
 * reports failure through IsConnected and ConnectionError instead of throwing.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading.Tasks;

using Npgsql;

namespace ObtaVex.Services;

/// <summary>
/// Assembles local DB/config information and optionally records live PostgreSQL file paths.
/// </summary>
public static class DatabaseConnectionInfoService
{
    public static DatabaseConnectionInfo GetLocalInfo()
    {
        // Reading the connection string can create the default settings file as a side effect when
        // the environment variable is blank.
        NpgsqlConnectionStringBuilder builder = new(DatabaseConnectionSettings.GetConnectionString());
        string settingsPath = Path.GetFullPath(DatabaseConnectionSettings.GetSettingsFilePath());
        // Mirrors the precedence in DatabaseConnectionSettings, where a non-blank environment
        // variable wins over the settings file. The source text therefore names whichever one
        // supplied the string.
        bool usedEnvironment = !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PHARMA_DB_CONNECTION"));
        string host = builder.Host ?? "localhost";
        // A missing host or a non-positive port shows the PostgreSQL defaults, so a string without
        // Host or Port still displays localhost:5432.
        int port = builder.Port > 0 ? builder.Port : 5432;
        string database = builder.Database ?? DatabaseConnectionSettings.GetDatabaseName();
        string maskedConnectionString = MaskPassword(builder.ConnectionString);
        string source = usedEnvironment ? "Environment variable PHARMA_DB_CONNECTION" : "File: " + settingsPath;
        string compact = $"DB: {database} | {host}:{port} | {settingsPath}";
        string fullDisplay = string.Join(Environment.NewLine,
        [
            "Database: " + database,
            $"Server: {host}:{port}",
            "Schemas: master, transactions",
            "Config: " + settingsPath,
            "Source: " + source,
            "Connection: " + maskedConnectionString
        ]);

        return new DatabaseConnectionInfo
        {
            ApplicationFolder = AppPaths.GetApplicationRootDirectory(),
            ConfigFolder = AppPaths.GetApplicationConfigDirectory(),
            SettingsFilePath = settingsPath,
            ConnectionSource = source,
            Host = host,
            Port = port,
            DatabaseName = database,
            Username = builder.Username ?? string.Empty,
            MasterSchema = DatabaseConnectionSettings.MasterSchema,
            TransactionsSchema = DatabaseConnectionSettings.TransactionsSchema,
            DisplayConnectionString = maskedConnectionString,
            CompactDisplay = compact,
            FullDisplay = fullDisplay
        };
    }

    public static string GetCompactDisplay() => GetLocalInfo().CompactDisplay;

    public static string GetFullDisplay() => GetLocalInfo().FullDisplay;

    public static async Task<DatabaseConnectionInfo> GetFullInfoAsync()
    {
        DatabaseConnectionInfo? info = null;
        try
        {
            // Assigned before connecting so that a failed open or query still returns the local
            // details along with the error message.
            info = GetLocalInfo();
            await using NpgsqlConnection connection = new(DatabaseConnectionSettings.GetConnectionString());
            await connection.OpenAsync();
            string? dataDirectory = await QuerySettingAsync(connection, "data_directory");
            string? configFile = await QuerySettingAsync(connection, "config_file");
            // The with expression keeps every local field and adds the live ones. The two server
            // paths are appended as extra lines to the existing multi-line text.
            return info with
            {
                IsConnected = true,
                ServerVersion = connection.PostgreSqlVersion.ToString(),
                PostgreSqlDataDirectory = dataDirectory,
                PostgreSqlConfigFile = configFile,
                FullDisplay = info.FullDisplay + Environment.NewLine + "PostgreSQL data: " + dataDirectory +
                              Environment.NewLine + "PostgreSQL config: " + configFile
            };
        }
        catch (Exception exception)
        {
            // Reached only when GetLocalInfo itself threw, for example on a connection string the
            // builder rejects. The result is a blank record that still names the schemas.
            info ??= new DatabaseConnectionInfo
            {
                ApplicationFolder = string.Empty,
                ConfigFolder = string.Empty,
                SettingsFilePath = string.Empty,
                ConnectionSource = string.Empty,
                Host = string.Empty,
                Port = 0,
                DatabaseName = string.Empty,
                Username = string.Empty,
                MasterSchema = DatabaseConnectionSettings.MasterSchema,
                TransactionsSchema = DatabaseConnectionSettings.TransactionsSchema,
                DisplayConnectionString = string.Empty,
                CompactDisplay = string.Empty,
                FullDisplay = string.Empty
            };
            return info with { IsConnected = false, ConnectionError = exception.Message };
        }
    }

    private static async Task<string?> QuerySettingAsync(NpgsqlConnection connection, string settingName)
    {
        await using NpgsqlCommand command = new("SHOW " + settingName, connection);
        object? value = await command.ExecuteScalarAsync();
        // A null scalar becomes null, which then shows as empty text after its label in
        // FullDisplay.
        return value is null ? null : value.ToString();
    }

    private static string MaskPassword(string connectionString)
    {
        try
        {
            // Setting Password always writes it, so the result contains Password=**** even when
            // the input had no password. If the builder rejects the string, the input is returned
            // as given.
            NpgsqlConnectionStringBuilder builder = new(connectionString)
            {
                Password = "****"
            };
            return builder.ConnectionString;
        }
        catch
        {
            return connectionString;
        }
    }
}
