using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Manages database connections for master and year databases.
/// Handles year database creation, context resolution, and cross-year queries.
/// </summary>
public interface IDatabaseManager
{
    /// <summary>
    /// Current database connection string.
    /// </summary>
    string ConnectionString { get; }

    /// <summary>Database ID of the currently active financial year.</summary>
    int ActiveFinancialYearId { get; }

    /// <summary>Creates a new year database for the specified start and end year.</summary>
    Task CreateYearDatabase(int startYear, int endYear);

    /// <summary>Get a DbContext for the specified year database.</summary>
    YearDbContext GetYearContext(int startYear, int endYear);

    /// <summary>Get a DbContext for the currently active year database.</summary>
    YearDbContext GetActiveYearContext();

    /// <summary>
    /// Same as <see cref="GetActiveYearContext"/> but does not apply global query filters (soft-deleted rows included; all firms in the database).
    /// </summary>
    YearDbContext GetUnfilteredYearContext();

    /// <summary>Get a DbContext for the master database.</summary>
    MasterDbContext GetMasterContext();

    /// <summary>
    /// Open a connection to the specified year database for read operations (e.g. cross-year reporting).
    /// </summary>
    Task<NpgsqlConnection> GetCrossYearConnection(int[] yearPairs);

    /// <summary>
    /// Get all available financial year databases.
    /// </summary>
    List<FinancialYearInfo> GetAvailableYears();

    /// <summary>
    /// Invalidate the cached available-years list.
    /// </summary>
    void InvalidateYearsCache();

    /// <summary>
    /// Switch the active year at runtime (for cross-year reporting).
    /// </summary>
    Task SwitchActiveYear(int startYear, int endYear);

    /// <summary>
    /// Resolve start years into list of distinct DB Ids.
    /// </summary>
    int[] ResolveFinancialYearIds(int yearsBack);

    /// <summary>
    /// Raised after <see cref="SwitchActiveYear"/> completes (UI banners, header labels).
    /// </summary>
    event EventHandler<FinancialYearInfo>? ActiveYearChanged;
}
