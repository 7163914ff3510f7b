using System;

namespace ObtaVex.Services;

/// <summary>
/// Recording-only demo mode: active when the environment flag is set and the demo company database is open.
/// </summary>
public static class DemoRecordingMode
{
    public const string EnvironmentVariable = "PHARMA_DEMO_MODE";
    public const string DatabaseName = "NORRINIA_DEMO";

    /// <summary>
    /// Both conditions are required: the flag must be exactly "1", and the database name match
    /// ignores case.
    /// </summary>
    public static bool IsActive =>
        string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable), "1", StringComparison.Ordinal) &&
        string.Equals(DatabaseConnectionSettings.GetDatabaseName(), DatabaseName, StringComparison.OrdinalIgnoreCase);
}
