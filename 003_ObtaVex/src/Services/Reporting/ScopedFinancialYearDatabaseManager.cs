/*
 * Wraps another database manager so that the active financial year stays fixed to a given year.
 * The active-year id and context come from that year, and every other read passes through to the
 * inner manager. Creating or switching years throws, cache invalidation does nothing, and
 * ActiveYearChanged ignores subscribers because the year cannot change.
 */
using Npgsql;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>Read-only wrapper that pins the active year to a specific financial year without mutating global state.</summary>
internal sealed class ScopedFinancialYearDatabaseManager : IDatabaseManager
{
    private readonly IDatabaseManager _inner;
    private readonly FinancialYearInfo _year;

    public ScopedFinancialYearDatabaseManager(IDatabaseManager inner, FinancialYearInfo year)
    {
        _inner = inner;
        _year = year;
    }

    public string ConnectionString => _inner.ConnectionString;
    public int ActiveFinancialYearId => _year.FinancialYearId;

    public Task CreateYearDatabase(int startYear, int endYear) =>
        throw new InvalidOperationException("Comparison reports are read-only.");

    public YearDbContext GetYearContext(int startYear, int endYear) => _inner.GetYearContext(startYear, endYear);
    /// <summary>
    /// Opens the held year's database through the inner manager's explicit-year lookup, ignoring
    /// the inner manager's own active year.
    /// </summary>
    public YearDbContext GetActiveYearContext() => _inner.GetYearContext(_year.StartYear, _year.EndYear);
    public YearDbContext GetUnfilteredYearContext() => _inner.GetUnfilteredYearContext();
    public MasterDbContext GetMasterContext() => _inner.GetMasterContext();
    public Task<NpgsqlConnection> GetCrossYearConnection(int[] yearPairs) => _inner.GetCrossYearConnection(yearPairs);
    public List<FinancialYearInfo> GetAvailableYears() => _inner.GetAvailableYears();
    /// <summary>
    /// Does nothing, so the inner manager's year cache is left untouched.
    /// </summary>
    public void InvalidateYearsCache() { }

    public Task SwitchActiveYear(int startYear, int endYear) =>
        throw new InvalidOperationException("Comparison reports cannot switch the active financial year.");

    public int[] ResolveFinancialYearIds(int yearsBack) => _inner.ResolveFinancialYearIds(yearsBack);

    public event EventHandler<FinancialYearInfo>? ActiveYearChanged
    {
        // Handlers are neither stored nor raised.
        add { }
        remove { }
    }
}
