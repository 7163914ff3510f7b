/*
 * Builds read-only dashboard section data by counting master records, ranking them and shaping the
 * results into numbers, rankings, charts and detail rows. MastersAsync runs one count per master
 * in sequence, gathers the counts into rows, then derives headline numbers, two top-eight rankings
 * and an active-versus-inactive chart from those rows. Cached sections live in a dictionary keyed
 * by area, period and other values, and Invalidate empties it under a lock on that dictionary.
 * ChartWindow turns a period choice into a date range with an exclusive end, and FillDailyPoints
 * expands a date range into one chart point per day.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Read-only executive KPIs for Home. Never writes data; cache is in-memory and instance-level only.
/// </summary>
public sealed partial class DashboardAnalyticsService
{
    private readonly IDatabaseManager _databaseManager;
    private readonly YearComparisonReportBuilder _comparisons;
    /// <summary>
    /// Dictionary is not thread-safe, so code touching it locks on the dictionary itself, as
    /// Invalidate does.
    /// </summary>
    private readonly Dictionary<(DashboardArea, int, DateTime, int, DashboardChartPeriod), DashboardSectionData> _cache = [];
    /// <summary>
    /// Created with one slot of one, so it admits a single holder at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DashboardAnalyticsService(IDatabaseManager databaseManager, YearComparisonReportBuilder comparisons)
    {
        _databaseManager = databaseManager;
        _comparisons = comparisons;
    }

    /// <summary>
    /// Drops every cached section, so the next request for any key has to build its data again.
    /// </summary>
    public void Invalidate()
    {
        lock (_cache)
            _cache.Clear();
    }

    /// <summary>Shared masters are not FY-filtered.</summary>
    private static async Task<DashboardSectionData> MastersAsync(YearDbContext year, MasterDbContext master)
    {
        var rows = new List<DashboardMasterStat>();

        // Runs the projection as a database count, not by loading the rows.
        async Task<int> CountAsync(IQueryable<bool> q) => await q.CountAsync();
        // Counts every row, then only the rows whose projected flag is true; that pair becomes the
        // total and the active count.
        async Task Add(string group, string name, IQueryable<bool> q, string actionId = null)
        {
            var total = await CountAsync(q);
            int? active = null;
            string detail;
            try
            {
                // Filtering on the flag itself counts true values; if this query throws, active
                // stays null and the row carries no active count.
                active = await CountAsync(q.Where(a => a));
                detail = name switch
                {
                    "Cheque books (open)" => $"{total:N0} books · {active.Value:N0} open",
                    "Financial years (marked active)" => $"{total:N0} years · {active.Value:N0} marked active",
                    _ => $"Active {active.Value:N0} · Inactive {Math.Max(0, total - active.Value):N0}"
                };
            }
            catch
            {
                detail = $"{total:N0} records";
            }

            // The row derives Inactive from Total and Active. For example, total 120 and active 95
            // give inactive 25, and a failed status count gives active null and no inactive count.
            rows.Add(new DashboardMasterStat(group, name, total, active, actionId));
        }
        // Used for masters with no status flag, so the row always has a null active count.
        async Task AddCountOnly<T>(string group, string name, IQueryable<T> q, string actionId = null)
        {
            var total = await q.CountAsync();
            rows.Add(new DashboardMasterStat(group, name, total, null, actionId));
        }

        // Each count is awaited before the next starts, because an EF Core context runs only one
        // operation at a time; rows keep this call order.
        await Add("Catalog", "Products", master.Products.AsNoTracking().Select(x => x.IsActive), "ProductMaster");
        await Add("Catalog", "Companies", master.MainCompanies.AsNoTracking().Select(x => x.IsActive), "MainCompanyMaster");
        await Add("Catalog", "Company divisions", master.CompanyDivisions.AsNoTracking().Select(x => x.IsActive), "CompanyDivisionMaster");
        await Add("Catalog", "Division suppliers", master.CompanyDivisionSuppliers.AsNoTracking().Select(x => x.IsActive));
        await Add("Catalog", "Item groups", master.ItemGroups.AsNoTracking().Select(x => x.IsActive), "ItemGroupMaster");
        await Add("Catalog", "Item categories", master.ItemCategories.AsNoTracking().Select(x => x.IsActive), "ItemCategoryMaster");
        await Add("Catalog", "Drug salts", master.DrugSalts.AsNoTracking().Select(x => x.IsActive), "DrugSaltMaster");
        await Add("Catalog", "Drug schedules", master.DrugSchedules.AsNoTracking().Select(x => x.IsActive));
        await Add("Catalog", "HSN codes", master.HSNs.AsNoTracking().Select(x => x.IsActive), "HSNMaster");
        await Add("Catalog", "Tax rates", master.Taxes.AsNoTracking().Select(x => x.IsActive), "TaxMaster");
        await Add("Catalog", "Supplier item mappings", master.SupplierProductMappings.AsNoTracking().Select(x => x.IsActive));

        await Add("Parties & territories", "Parties", master.Parties.AsNoTracking().Select(x => x.IsActive), "PartyMaster");
        await Add("Parties & territories", "Party categories", master.Categories.AsNoTracking().Select(x => x.IsActive), "CategoryMaster");
        await Add("Parties & territories", "States", master.States.AsNoTracking().Select(x => x.IsActive), "StateMaster");
        await Add("Parties & territories", "Cities", master.Cities.AsNoTracking().Select(x => x.IsActive), "CityMaster");
        await Add("Parties & territories", "Areas", master.Areas.AsNoTracking().Select(x => x.IsActive), "AreaMaster");
        await Add("Parties & territories", "Routes", master.Roots.AsNoTracking().Select(x => x.IsActive), "RootMaster");
        await Add("Parties & territories", "Salespeople", master.Salesmen.AsNoTracking().Select(x => x.IsActive), "SalesmanMaster");
        await Add("Parties & territories", "Delivery people", master.DeliveryMen.AsNoTracking().Select(x => x.IsActive));
        await Add("Parties & territories", "Transporters", master.Transports.AsNoTracking().Select(x => x.IsActive));

        await Add("Accounting & setup", "Account groups", master.LedgerAccountGroups.AsNoTracking().Select(x => x.IsActive), "LedgerAccountGroupMaster");
        await Add("Accounting & setup", "Ledger groups", master.LedgerGroups.AsNoTracking().Select(x => x.IsActive));
        await Add("Accounting & setup", "Levies", master.LevyTypes.AsNoTracking().Select(x => x.IsActive), "LevyTypeMaster");
        await Add("Accounting & setup", "Financial years (marked active)", master.FinancialYears.AsNoTracking().Select(x => x.IsActive), "FinancialYearMaster");
        await AddCountOnly("Accounting & setup", "Firms", master.MainFirms.AsNoTracking(), "MainFirmMaster");
        // The projection is negated, so an open book counts as active and a closed one as
        // inactive.
        await Add("Accounting & setup", "Cheque books (open)", master.ChequeBooks.AsNoTracking().Select(x => !x.IsClosed), "ChequeBook");
        // Document series comes from the year context, unlike every other count here, which reads
        // the master context.
        await Add("Accounting & setup", "Document series", year.DocumentSeries.AsNoTracking().Select(x => x.IsActive), "DocumentSeriesMaster");

        await Add("Retail", "Patients", master.RetailPatients.AsNoTracking().Select(x => x.IsActive), "RetailPatientMaster");
        await Add("Retail", "Doctors", master.RetailDoctors.AsNoTracking().Select(x => x.IsActive), "RetailDoctorMaster");

        // This counts master types, not records: the calls above add 29 rows.
        var total = rows.Count;
        // Single throws if no row or more than one row has this name, so these strings must match
        // the names passed to Add exactly.
        var products = rows.Single(x => x.Name == "Products");
        var parties = rows.Single(x => x.Name == "Parties");
        var divisions = rows.Single(x => x.Name == "Company divisions");
        // Keeps the eight rows with the largest totals.
        var largest = rows.OrderByDescending(x => x.Total).Take(8);
        // Only rows with a known active count and at least one inactive record qualify, ranked by
        // inactive count and limited to eight.
        var inactive = rows.Where(x => x.Active.HasValue && x.Inactive > 0).OrderByDescending(x => x.Inactive).Take(8);
        var today = DateTime.Today;
        // The with expression keeps everything Data returns and sets MasterStats to the full row
        // list.
        var data = Data("Master Statistics", today,
            [
                Number("Master types", total, "Business directories listed below", null),
                Number("Products", products.Total, $"{products.ActiveDisplay} active", "ProductMaster"),
                Number("Parties", parties.Total, $"{parties.ActiveDisplay} active", "PartyMaster"),
                Number("Divisions", divisions.Total, $"{divisions.ActiveDisplay} active", "CompanyDivisionMaster"),
                Number("Inactive / closed", rows.Sum(x => x.Inactive), "Across masters with tracked status", null)
            ],
            Ranking("Largest directories", "Current shared master records", null,
                largest.Select(x => new DashboardRank(x.Name, x.Total.ToString("N0"), x.ActionId)).ToList()),
            Ranking("Inactive / closed", "Only masters with a tracked status", null,
                inactive.Select(x => new DashboardRank(x.Name, x.Inactive.ToString("N0"), x.ActionId)).ToList()),
            "Shared master data is NOT scoped to a financial year. “—” means no active-status field exists. Cheque book active = open; FY active = selected flag. Authentication, configuration and audit records are excluded; supplier mappings are included.",
            $"All business masters · live as at {today:dd MMM yyyy}") with
        {
            MasterStats = rows
        };

        // Active sums only rows with a known active count; the Inactive point uses the same sum as
        // the headline inactive number.
        return WithVisuals(data, [
            Chart("Active vs inactive",
                "Tracked-status masters only",
                DashboardChartKind.Bar,
                [
                    new DashboardChartPoint("Active", rows.Where(x => x.Active.HasValue).Sum(x => x.Active!.Value)),
                    new DashboardChartPoint("Inactive", rows.Sum(x => x.Inactive))
                ])
        ]);
    }

    /// <summary>
    /// Emits one point per calendar day from from through to, both inclusive, and days with no
    /// source row get zero. For example, 1 Apr to 3 Apr with a row only for 2 Apr gives three
    /// points: 0, that value, then 0. ToDictionary throws if two rows fall on the same date.
    /// </summary>
    private static List<DashboardChartPoint> FillDailyPoints(DateTime from, DateTime to, IEnumerable<(DateTime date, decimal value)> rows, string actionId)
    {
        var map = rows.ToDictionary(r => r.date.Date, r => r.value);
        var list = new List<DashboardChartPoint>();

        for (var d = from.Date; d <= to.Date; d = d.AddDays(1))
        {
            list.Add(new DashboardChartPoint(d.ToString("dd MMM"), map.GetValueOrDefault(d), actionId));
        }

        return list;
    }

    /// <summary>
    /// ToList evaluates the points once, so a lazy sequence is not re-run each time the chart is
    /// read.
    /// </summary>
    private static DashboardChart Chart(string title, string description, DashboardChartKind kind,
        IEnumerable<DashboardChartPoint> points, string actionId = null)
        => new DashboardChart(title, description, kind, points.ToList(), actionId);

    private static DashboardDetailRow Detail(string label, string subLabel, string value, string hint,
        string actionId = null)
        => new DashboardDetailRow(label, subLabel, value, hint, actionId);

    /// <summary>
    /// Sets all four visual members on the copy; any argument left out becomes null or false, which
    /// replaces whatever the incoming data held.
    /// </summary>
    private static DashboardSectionData WithVisuals(DashboardSectionData data,
        IReadOnlyList<DashboardChart> charts = null,
        IReadOnlyList<DashboardDetailRow> details = null,
        string detailTitle = null,
        bool supportsPeriod = false)
        => data with
        {
            Charts = charts,
            DetailRows = details,
            DetailTitle = detailTitle,
            SupportsPeriodStrip = supportsPeriod
        };

    /// <summary>
    /// The end of each window is the day after asOf, so it works as an exclusive bound. For asOf 15
    /// Mar at 14:30, Today gives 15 Mar to 16 Mar and the default gives 1 Mar to 16 Mar labelled
    /// MTD. Fy starts at fyStart as passed, without trimming its time, and any other period value
    /// falls to the month-to-date case.
    /// </summary>
    private static (DateTime from, DateTime to, string label) ChartWindow(DateTime fyStart, DateTime asOf, DashboardChartPeriod period)
    {
        var to = asOf.Date;
        var tomorrow = to.AddDays(1);
        return period switch
        {
            DashboardChartPeriod.Today => (to, tomorrow, "Today"),
            DashboardChartPeriod.Fy => (fyStart, tomorrow, "FY"),
            _ => (new DateTime(to.Year, to.Month, 1), tomorrow, "MTD")
        };
    }
}
