namespace ObtaVex.Services;

/// <summary>
/// Non-secret local/runtime connection details to verify the application folder and PostgreSQL path.
/// </summary>
public sealed record DatabaseConnectionInfo
{
    /// <summary>
    /// Application root directory resolved by AppPaths.
    /// </summary>
    public string ApplicationFolder { get; init; } = string.Empty;

    /// <summary>
    /// Values come from GetLocalInfo; the live fields below stay null or false unless
    /// GetFullInfoAsync connects.
    /// </summary>
    public string ConfigFolder { get; init; } = string.Empty;

    public string SettingsFilePath { get; init; } = string.Empty;

    public string ConnectionSource { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;

    public int Port { get; init; }

    public string DatabaseName { get; init; } = string.Empty;

    public string Username { get; init; } = string.Empty;

    /// <summary>
    /// Defaults match the constants in DatabaseConnectionSettings.
    /// </summary>
    public string MasterSchema { get; init; } = "master";

    public string TransactionsSchema { get; init; } = "transactions";

    /// <summary>
    /// Password is always masked before display.
    /// </summary>
    public string DisplayConnectionString { get; init; } = string.Empty;

    public string CompactDisplay { get; init; } = string.Empty;

    public string FullDisplay { get; init; } = string.Empty;

    /// <summary>
    /// Server-reported data_directory when the service opens a live connection.
    /// </summary>
    public string? PostgreSqlDataDirectory { get; init; }

    /// <summary>
    /// Server-reported config_file; null when not connected.
    /// </summary>
    public string? PostgreSqlConfigFile { get; init; }

    public string? ServerVersion { get; init; }

    /// <summary>
    /// False both before any connection attempt and after a failed one; check ConnectionError to
    /// tell them apart.
    /// </summary>
    public bool IsConnected { get; init; }

    /// <summary>
    /// Holds the exception message only when a connection attempt failed.
    /// </summary>
    public string? ConnectionError { get; init; }
}
