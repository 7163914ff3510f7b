/*
 * Hands out EF Core contexts and Npgsql connections for a PostgreSQL database whose year data is
 * selected by financial year id, and tracks which year is active. A start and end year pair is
 * resolved to an id through the master FinancialYears table, where 0 means not found, and that id
 * is passed into each YearDbContext. The active year and a cached list of years are shared state
 * guarded by one lock. Switching years clears the cache and raises ActiveYearChanged.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// PostgreSQL backend — financial years are partitions keyed by financial year id, alongside the master data.
/// </summary>
public class DatabaseManager : IDatabaseManager
{
    private readonly DbContextOptions<MasterDbContext> _masterOptions;
    private readonly DbContextOptions<YearDbContext> _yearOptions;

    /// <summary>
    /// Null until the first GetAvailableYears call, and null again after InvalidateYearsCache or
    /// SwitchActiveYear.
    /// </summary>
    private List<FinancialYearInfo>? _cachedYears;
    private int _activeStartYear;
    private int _activeEndYear;
    /// <summary>
    /// Stays 0 until SwitchActiveYear succeeds; GetActiveYearContext treats 0 as no active year.
    /// </summary>
    private int _activeFinancialYearId;

    public DatabaseManager(DbContextOptions<MasterDbContext> masterOptions, DbContextOptions<YearDbContext> yearOptions)
    {
        _masterOptions = masterOptions ?? throw new ArgumentNullException(nameof(masterOptions));
        _yearOptions = yearOptions ?? throw new ArgumentNullException(nameof(yearOptions));
    }

    public string ConnectionString => DatabaseConnectionSettings.GetConnectionString();

    public event EventHandler<FinancialYearInfo>? ActiveYearChanged;

    private readonly object _lock = new object();

    public int ActiveFinancialYearId
    {
        get
        {
            lock (_lock) { return _activeFinancialYearId; }
        }
    }

    public async Task CreateYearDatabase(int startYear, int endYear)
    {
        // The id must exist in master before its partition is created, and defaults are seeded
        // only once the partition is in place.
        var fyId = await ResolveFinancialYearIdAsync(startYear, endYear);
        if (fyId <= 0)
            throw new InvalidOperationException($"Financial year {startYear}-{endYear} not found in master database.");

        await using var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        await PostgreSqlPartitionService.EnsurePartitionForFinancialYearAsync(connection, fyId);

        // Built with a null year id, the same form GetUnfilteredYearContext returns.
        await using var context = new YearDbContext(_yearOptions, null);
        DatabaseInitializationService.InitializeYearDefaults(context, fyId);
    }

    public YearDbContext GetYearContext(int startYear, int endYear)
    {
        var fyId = ResolveFinancialYearId(startYear, endYear);
        if (fyId <= 0)
            throw new InvalidOperationException($"Financial year {startYear}-{endYear} not found in master database.");

        // Each call returns a new context that the caller must dispose.
        return new YearDbContext(_yearOptions, fyId);
    }

    public YearDbContext GetActiveYearContext()
    {
        lock (_lock)
        {
            if (_activeFinancialYearId <= 0)
                throw new InvalidOperationException("No active year has been set. Call SwitchActiveYear first.");

            // The id is read and used inside the lock, so a concurrent switch cannot change it
            // mid-call.
            return new YearDbContext(_yearOptions, _activeFinancialYearId);
        }
    }

    public YearDbContext GetUnfilteredYearContext()
        => new YearDbContext(_yearOptions, null);

    public MasterDbContext GetMasterContext()
        => new MasterDbContext(_masterOptions);

    public async Task<NpgsqlConnection> GetCrossYearConnection(int[] yearPairs)
    {
        // The returned connection is already open, and the caller owns its disposal.
        var connection = new NpgsqlConnection(ConnectionString);
        await connection.OpenAsync();
        return connection;
    }

    /// <summary>
    /// Returns cached years if available, otherwise queries the master database.
    /// </summary>
    public List<FinancialYearInfo> GetAvailableYears()
    {
        lock (_lock)
        {
            // Callers receive copies, so changing a returned item cannot alter the cache.
            if (_cachedYears != null)
                return _cachedYears.Select(CloneYear).ToList();
        }

        // The lock is released during the query, so two callers may both query; the last to finish
        // stores its list.
        using var master = GetMasterContext();
        // A StartYear or EndYear of 0 or less falls back to the year of the matching stored date.
        var years = master.FinancialYears.AsNoTracking()
            .OrderByDescending(fy => fy.StartYear)
            .ToList()
            .Select(fy => new FinancialYearInfo
            {
                FinancialYearId = fy.Id,
                StartYear = fy.StartYear > 0 ? fy.StartYear : fy.StartDate.Year,
                EndYear = fy.EndYear > 0 ? fy.EndYear : fy.EndDate.Year,
                DisplayName = fy.Name,
                IsActive = fy.IsActive,
                IsReadOnly = fy.IsReadOnly
            })
            .ToList();

        lock (_lock) { _cachedYears = years; }
        return years.Select(CloneYear).ToList();
    }

    private static FinancialYearInfo CloneYear(FinancialYearInfo fy) => new()
    {
        FinancialYearId = fy.FinancialYearId,
        StartYear = fy.StartYear,
        EndYear = fy.EndYear,
        DisplayName = fy.DisplayName,
        IsActive = fy.IsActive,
        IsReadOnly = fy.IsReadOnly
    };

    public void InvalidateYearsCache()
    {
        lock (_lock) { _cachedYears = null; }
    }

    /// <summary>
    /// Switches the active year (FY) and raises ActiveYearChanged.
    /// </summary>
    public async Task SwitchActiveYear(int startYear, int endYear)
    {
        // Resolved before taking the lock, so the database query does not hold it.
        var fyId = ResolveFinancialYearId(startYear, endYear);
        if (fyId <= 0)
            throw new InvalidOperationException($"Cannot switch to year {startYear}-{endYear}: financial year not found.");

        lock (_lock)
        {
            _activeStartYear = startYear;
            _activeEndYear = endYear;
            _activeFinancialYearId = fyId;
            // Cleared so the next GetAvailableYears call reloads from master.
            _cachedYears = null;
        }

        // The event payload builds DisplayName from the two years rather than the stored Name, and
        // always reports IsActive true.
        var info = new FinancialYearInfo
        {
            FinancialYearId = fyId,
            StartYear = startYear,
            EndYear = endYear,
            DisplayName = $"{startYear}-{endYear}",
            IsActive = true
        };

        // Raised after the lock is released, so handlers already see the new id through
        // ActiveFinancialYearId.
        ActiveYearChanged?.Invoke(this, info);

        // No asynchronous work happens here; this await only satisfies the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Resolves the most recent FY IDs to use for lookback operations (e.g. GST adjustment),
    /// using only the master database.
    /// </summary>
    public int[] ResolveFinancialYearIds(int yearsBack)
    {
        using var master = GetMasterContext();
        // Newest first by StartYear, keeping at most yearsBack ids; yearsBack 3 with five stored
        // years returns the three latest.
        return master.FinancialYears
            .AsNoTracking()
            .OrderByDescending(fy => fy.StartYear)
            .Take(yearsBack)
            .Select(fy => fy.Id)
            .ToArray();
    }

    private int ResolveFinancialYearId(int startYear, int endYear)
    {
        using var master = GetMasterContext();
        var record = master.FinancialYears
            .AsNoTracking()
            .Where(fy => fy.StartYear == startYear && fy.EndYear == endYear)
            .Select(fy => fy.Id)
            .FirstOrDefault();
        // FirstOrDefault on an int projection yields 0 when no row matches, which callers treat as
        // not found.
        return record;
    }

    private async Task<int> ResolveFinancialYearIdAsync(int startYear, int endYear)
    {
        await using var master = new MasterDbContext(_masterOptions);
        var record = await master.FinancialYears.AsNoTracking()
            .FirstOrDefaultAsync(f => f.StartYear == startYear && f.EndYear == endYear);
        // Same lookup as ResolveFinancialYearId, returning 0 for a missing row through the null
        // check.
        return record?.Id ?? 0;
    }
}
