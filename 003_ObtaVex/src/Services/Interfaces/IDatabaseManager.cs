using Microsoft.EntityFrameworkCore;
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

    /// <summary>
    /// Ids of every row of one master list, active or not, for bulk selection. Read through
    /// <see cref="GetMasterContext"/>, so every manager answers from its own master database.
    /// </summary>
    async Task<List<int>> GetMasterEntityIds(BulkMasterKind kind)
    {
        await using var master = GetMasterContext();
        return kind switch
        {
            BulkMasterKind.Party => await master.Parties.AsNoTracking().Select(p => p.Id).ToListAsync(),
            BulkMasterKind.Product => await master.Products.AsNoTracking().Select(p => p.Id).ToListAsync(),
            BulkMasterKind.LedgerAccountGroup => await master.LedgerAccountGroups.AsNoTracking().Select(g => g.Id).ToListAsync(),
            BulkMasterKind.LedgerGroup => await master.LedgerGroups.AsNoTracking().Select(g => g.Id).ToListAsync(),
            BulkMasterKind.Area => await master.Areas.AsNoTracking().Select(a => a.Id).ToListAsync(),
            BulkMasterKind.City => await master.Cities.AsNoTracking().Select(c => c.Id).ToListAsync(),
            BulkMasterKind.State => await master.States.AsNoTracking().Select(s => s.Id).ToListAsync(),
            BulkMasterKind.Root => await master.Roots.AsNoTracking().Select(r => r.Id).ToListAsync(),
            BulkMasterKind.Category => await master.Categories.AsNoTracking().Select(c => c.Id).ToListAsync(),
            BulkMasterKind.Salesman => await master.Salesmen.AsNoTracking().Select(s => s.Id).ToListAsync(),
            BulkMasterKind.DeliveryMan => await master.DeliveryMen.AsNoTracking().Select(d => d.Id).ToListAsync(),
            BulkMasterKind.Transport => await master.Transports.AsNoTracking().Select(t => t.Id).ToListAsync(),
            BulkMasterKind.CompanyDivision => await master.CompanyDivisions.AsNoTracking().Select(d => d.Id).ToListAsync(),
            BulkMasterKind.MainCompany => await master.MainCompanies.AsNoTracking().Select(c => c.Id).ToListAsync(),
            BulkMasterKind.ItemGroup => await master.ItemGroups.AsNoTracking().Select(g => g.Id).ToListAsync(),
            BulkMasterKind.ItemCategory => await master.ItemCategories.AsNoTracking().Select(c => c.Id).ToListAsync(),
            BulkMasterKind.DrugSalt => await master.DrugSalts.AsNoTracking().Select(d => d.Id).ToListAsync(),
            BulkMasterKind.DrugSchedule => await master.DrugSchedules.AsNoTracking().Select(d => d.Id).ToListAsync(),
            BulkMasterKind.HSN => await master.HSNs.AsNoTracking().Select(h => h.Id).ToListAsync(),
            BulkMasterKind.Tax => await master.Taxes.AsNoTracking().Select(t => t.Id).ToListAsync(),
            BulkMasterKind.RetailPatient => await master.RetailPatients.AsNoTracking().Select(p => p.Id).ToListAsync(),
            BulkMasterKind.RetailDoctor => await master.RetailDoctors.AsNoTracking().Select(d => d.Id).ToListAsync(),
            _ => new List<int>()
        };
    }
}
