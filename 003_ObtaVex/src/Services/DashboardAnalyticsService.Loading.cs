/*
 * Builds the data behind each dashboard area and keeps each result in a shared cache for two
 * minutes. The cache key is made of the area, the active financial year, today's date, the stock
 * expiry window and the chart period. LoadAsync checks the cache, then waits on the _gate
 * semaphore so only one load runs at a time, and checks again. It then clamps the as-of date into
 * the financial year, opens the year and master contexts, and hands them to the loader for the
 * area. LoadOverviewSparklinesAsync builds the two 7-day charts on every call without the cache.
 * The static helpers format the metrics, rankings, names and text that the loaders return.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<DashboardSectionData> LoadAsync(DashboardArea area, bool force = false, int? nearExpiryDays = null, DashboardChartPeriod chartPeriod = DashboardChartPeriod.Mtd)
    {
        // Only 0 to 3650 days is accepted; null, negative or larger values fall back to 60, so
        // 5000 becomes 60.
        var expiryDays = nearExpiryDays is >= 0 and <= 3650
            ? nearExpiryDays.Value
            : 60;
        // Areas without period charts always use Mtd, so every requested period maps to one shared
        // cache entry for them.
        var periodKey = SupportsChartPeriod(area) ? chartPeriod : DashboardChartPeriod.Mtd;
        // Including today's date stops an entry from one day matching the next. The expiry window
        // only changes Stock output, so other areas put 0 there and are not split into separate
        // entries.
        var key = (area, _databaseManager.ActiveFinancialYearId, DateTime.Today,
            area == DashboardArea.Stock ? expiryDays : 0, periodKey);
        // Forcing skips this read, but the result is still written to the cache below.
        if (!force)
        {
            lock (_cache)
                if (_cache.TryGetValue(key, out var cached) && DateTime.Now - cached.LoadedAt < TimeSpan.FromMinutes(2))
                    return cached;
        }
        // Waiting callers may find that the load they waited behind has already filled their key,
        // hence the second check inside the gate.
        await _gate.WaitAsync();
        try
        {
            if (!force)
            {
                lock (_cache)
                    if (_cache.TryGetValue(key, out var cached) && DateTime.Now - cached.LoadedAt < TimeSpan.FromMinutes(2))
                        return cached;
            }

            // When today is past the year's end, the end date is used; when today is before its
            // start, the start date is used. A closed year viewed later therefore reports through
            // its last day.
            var scope = FinancialYearReportScope.Resolve(_databaseManager);
            var asOf = DateTime.Today.Date;
            if (asOf > scope.FyEndDate)
                asOf = scope.FyEndDate;
            if (asOf < scope.FyStartDate)
                asOf = scope.FyStartDate;
            using var year = _databaseManager.GetActiveYearContext();
            using var master = _databaseManager.GetMasterContext();

            // Stock, Operations, Banking and Compliance get the unclamped DateTime.Today rather
            // than asOf. Accounts gets one report name when at least two years are available and a
            // different one otherwise.
            DashboardSectionData data = area switch
            {
                DashboardArea.Sales => await LoadSalesAsync(master, year, scope.FyStartDate, asOf, periodKey),
                DashboardArea.Purchase => await PurchaseAsync(master, year, scope.FyStartDate, asOf, periodKey),
                DashboardArea.Stock => await GetStockAsync(master, year, DateTime.Today, expiryDays),
                DashboardArea.Accounts => await AccountsAsync(master, year, scope.FyStartDate, asOf, periodKey, _databaseManager.GetAvailableYears().Count >= 2 ? "AccountHeadYearComparison" : "TrialBalance"),
                DashboardArea.Gst => await Gst(master, year, null, scope.FyStartDate, asOf, periodKey),
                DashboardArea.Operations => await LoadOperationsAsync(year, master, DateTime.Today),
                DashboardArea.Trends => await TrendsAsync(),
                DashboardArea.Masters => await MastersAsync(year, master),
                DashboardArea.Parties => await PartiesAsync(master),
                DashboardArea.Products => await LoadProductAsync(master),
                DashboardArea.Retail => await BuildRetailAsync(master, year, scope.FyStartDate, asOf, periodKey),
                DashboardArea.Collections => await CollectionsAsync(master, year, asOf, scope.FyStartDate, periodKey),
                DashboardArea.Banking => await GetChequeAnalyticsAsync(year, master, DateTime.Today),
                DashboardArea.Compliance => await GetComplianceQueueAsync(year, DateTime.Today),
                _ => throw new ArgumentOutOfRangeException(nameof(area))
            };
            // The awaits above can span a switch of active year. In that case the result is
            // neither cached under the old year's key nor returned.
            if (_databaseManager.ActiveFinancialYearId != key.ActiveFinancialYearId)
                throw new InvalidOperationException(
                    "Financial year changed during dashboard load; refresh this dashboard.");
            lock (_cache)
                _cache[key] = data;
            return data;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Real last-7-days sales and collection series for the Overview area's sparklines.</summary>
    public async Task<(DashboardChart Sales, DashboardChart Collections)> LoadOverviewSparklinesAsync()
    {
        // Uses the same clamping as LoadAsync, but does not go through the cache or the gate.
        var scope = FinancialYearReportScope.Resolve(_databaseManager);
        var asOf = DateTime.Today.Date;
        if (asOf > scope.FyEndDate)
            asOf = scope.FyEndDate;
        if (asOf < scope.FyStartDate)
            asOf = scope.FyStartDate;
        using var year = _databaseManager.GetActiveYearContext();
        // Series marked stock-only are passed in so their invoices are kept out of the daily sales
        // totals.
        var stockOnly = StockOnlySeriesHelper.Load(year);
        var salesDays = await GetDailyNetSalesAsync(year, asOf, 7, scope.FyStartDate, stockOnly.StockOnlySalesSeriesIds);
        var collections = await GetDailyCollectionAsync(year, asOf, scope.FyStartDate, 7);
        return (
            Chart("Sales · 7 days", "Invoice net · excluding stock-only", DashboardChartKind.Line, salesDays, "SalesRegister"),
            Chart("Collections · 7 days", "Receipt voucher net", DashboardChartKind.Line, collections, "DailyReceiptSummary"));
    }

    /// <summary>
    /// These six areas are the only ones whose loaders receive the chart period; all others are
    /// cached under Mtd.
    /// </summary>
    private static bool SupportsChartPeriod(DashboardArea area) =>
        area is DashboardArea.Sales or DashboardArea.Purchase or DashboardArea.Accounts or DashboardArea.Gst
            or DashboardArea.Retail or DashboardArea.Collections;

    private async Task<DashboardSectionData> TrendsAsync()
    {
        var scope = FinancialYearReportScope.Resolve(_databaseManager);
        // The 20m argument is the decline threshold behind the "20%+" wording in the metric
        // details. The alerts are split by their AlertType string.
        var alerts = await YearComparisonTrendAlerts.BuildAsync(_databaseManager, _comparisons, 20m);
        var decliningCustomers = alerts.Where(a => a.AlertType == "DecliningCustomer").ToList();
        var decliningItems = alerts.Where(a => a.AlertType == "DecliningItem").ToList();
        // The hint is added only when both decline lists are empty.
        var noAlertsNote = decliningCustomers.Count == 0 && decliningItems.Count == 0
            ? " No declining alerts for this FY pair — open Sales FY Comparison for full detail."
            : string.Empty;
        // The note takes the message of the first "Comparison" alert, or a fixed text if there is
        // none, and then appends the hint.
        return WithVisuals(Data("FY Trends", DateTime.Today,
        [Number("Declining customers", decliningCustomers.Count, "Top 10 · 20%+ same-period fall", "SalesYearComparison"),
         Number("Declining items", decliningItems.Count, "Top 10 · 20%+ same-period fall", "SalesYearComparison")],
            Ranking("Customer decline", "Selected FY vs previous FY (same period)", "SalesYearComparison",
                decliningCustomers.Select(a => new DashboardRank(a.Message, a.Severity, "SalesYearComparison"))),
            Ranking("Item decline", "Selected FY vs previous FY (same period)", "SalesYearComparison",
                decliningItems.Select(a => new DashboardRank(a.Message, a.Severity, "SalesYearComparison"))),
            (alerts.FirstOrDefault(a => a.AlertType == "Comparison")?.Message
                ?? "Generated on demand only. New/lost and profit comparisons are available in Sales FY Comparison.") + noAlertsNote,
            subtitle: $"FY {scope.DisplayName} vs previous FY · same-period sales trend"),
            [Chart("Decline alerts", "Count of top same-period falls", DashboardChartKind.Bar,
                [new("Customers", decliningCustomers.Count, "SalesYearComparison"),
                 new("Items", decliningItems.Count, "SalesYearComparison")],
                "SalesYearComparison")],
            null, null, false);
    }

    /// <summary>
    /// When no subtitle is given, it reads "Active FY · through" followed by asOf formatted as day,
    /// short month and year.
    /// </summary>
    private static DashboardSectionData Data(string title, DateTime asOf,
        IEnumerable<DashboardMetric> metrics, DashboardRanking? left, DashboardRanking? right, string note,
        string? subtitle = null) =>
        new(title, subtitle ?? $"Active FY · through {asOf:dd MMM yyyy}", [.. metrics], left, right,
            note, DateTime.Now, null, null, null, null, false);

    /// <summary>
    /// N0 rounds to whole units and adds the current culture's group separators, so 1234.4 becomes
    /// "₹ 1,234".
    /// </summary>
    private static string Currency(decimal value) => $"₹ {value:N0}";

    private static DashboardMetric Money(string label, decimal amount, string detail, string action,
        DashboardReportScope? reportScope = null) => new(label, Currency(amount), detail, action, reportScope);
    /// <summary>
    /// Always shows two decimals, so 3 becomes "3.00".
    /// </summary>
    private static DashboardMetric Quantity(string label, decimal amount, string detail, string action) => new(label, $"{amount:N2}", detail, action, null);
    private static DashboardMetric Number(string label, int count, string detail, string action,
        DashboardReportScope? reportScope = null) => new(label, count.ToString("N0"), detail, action, reportScope);
    private static DashboardRanking Ranking(string title, string description, string action, IEnumerable<DashboardRank> rows) =>
        new(title, description, action, [.. rows]);

    /// <summary>Name looked up by id, or "#id" when the id is missing or unknown.</summary>
    private static string Name(IReadOnlyDictionary<int, string> names, int? id) =>
        id is int key && names.TryGetValue(key, out var name) ? name : $"#{id}";

    /// <summary>
    /// Unknown ids become "Party #id", such as "Party #42", so a ranking row never lacks a label.
    /// </summary>
    private static string Party(IReadOnlyDictionary<int, string> parties, int id) =>
        parties.TryGetValue(id, out var name) ? name : $"Party #{id}";

    /// <summary>
    /// A null id formats as "#", because an interpolated null adds no text.
    /// </summary>
    private static DashboardRank Ranked(int? id, int count, IReadOnlyDictionary<int, string> names) =>
        new(Name(names, id), count.ToString("N0"));

    /// <summary>Label/value pairs on one line, e.g. "Party: Ravi · Amount: ₹ 1,200".</summary>
    private static string Columns(params (string Label, string Value)[] columns) =>
        string.Join(" · ", columns.Select(c => $"{c.Label}: {c.Value}"));

    /// <summary>
    /// Ids are de-duplicated before the query, and an empty list returns an empty dictionary
    /// without reaching the database.
    /// </summary>
    private static async Task<Dictionary<int, string>> PartyNamesAsync(MasterDbContext master, IEnumerable<int> ids)
    {
        var keys = ids.Distinct().ToList();
        if (keys.Count == 0)
            return new Dictionary<int, string>();
        return await master.Parties.AsNoTracking()
            .Where(p => keys.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);
    }

    /// <summary>
    /// Returns ItemName keyed by product id; ids with no product row are left out, and Name then
    /// shows them as "#id".
    /// </summary>
    private static async Task<Dictionary<int, string>> ProductNamesAsync(MasterDbContext master, IEnumerable<int> ids)
    {
        var keys = ids.Distinct().ToList();
        if (keys.Count == 0)
            return new Dictionary<int, string>();
        return await master.Products.AsNoTracking()
            .Where(p => keys.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.ItemName);
    }

    /// <summary>
    /// The result keeps max minus 1 characters plus an ellipsis, so its total length is max:
    /// "Distributor" with max 5 becomes "Dist…". A max below 1 fails on the range when the value is
    /// not empty.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        if (!string.IsNullOrEmpty(value) && value.Length > max)
            return value[..(max - 1)] + "…";
        return value;
    }
}
