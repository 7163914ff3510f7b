/*
 * Builds year-on-year comparison grids for two to five financial years, each running 1 April to 31
 * March. BuildAsync handles sales, purchase and return totals with optional profit,
 * BuildDetailAsync lists the bill lines behind one grid cell, and BuildFinancialAsync handles
 * profit and loss, balance sheet, account head, outstanding and stock comparisons. Each entry
 * point sorts the selected years oldest first and gets a date window from ResolveAnchor. It shifts
 * that window by whole years into each FY, clamps it to that FY, queries once per year and tags
 * every result with its FinancialYearId. BuildGrid or BuildFinancialGrid then pivots these facts
 * into a DataTable with one column set per year. Change, growth and status always compare the last
 * two years.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Aligns Sales/Purchase/Return data for multiple financial years into one row per
/// selected period + dimension. All FY dates are shifted by whole years from the
/// latest FY, preserving the month/day window exactly (including Custom windows).
/// </summary>
public sealed class YearComparisonReportBuilder
{
    /// <summary>
    /// Creates the Dapper connections; BuildAsync and BuildDetailAsync open one connection and
    /// reuse it for every year and document type.
    /// </summary>
    private readonly DapperReportConnectionFactory _connections;
    /// <summary>
    /// Supplies the list of available years and the master context. BuildFinancialAsync wraps it
    /// per year in a ScopedFinancialYearDatabaseManager.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;
    /// <summary>
    /// Used only to construct ProfitReportBuilder for profit figures.
    /// </summary>
    private readonly IFirmContextService _firmContext;

    public YearComparisonReportBuilder(
        DapperReportConnectionFactory connections,
        IDatabaseManager databaseManager,
        IFirmContextService firmContext)
    {
        _connections = connections;
        _databaseManager = databaseManager;
        _firmContext = firmContext;
    }

    /// <summary>
    /// The selected year ids are de-duplicated, ids not in GetAvailableYears are silently dropped,
    /// and the rest are sorted by StartYear. After that, years[^1] is the latest FY and years[^2]
    /// the one compared against it. Each year adds a set of ComparisonFact rows from its own
    /// window. When profit is requested, each year also adds profit facts grouped by month and
    /// dimension. Both lists then go to BuildGrid and BuildSummary.
    /// </summary>
    public async Task<MonthwiseReportResult> BuildAsync(ReportRunOptions options)
    {
        // A null Comparison falls back to default options, so the 2-to-5 check below decides
        // whether the run can go ahead.
        YearComparisonOptions comparison = options.Comparison ?? new YearComparisonOptions();
        Dictionary<int, FinancialYearInfo> available = _databaseManager.GetAvailableYears()
            .ToDictionary(y => y.FinancialYearId);
        // Unknown ids are dropped before counting, so selecting three ids of which one is
        // unavailable leaves two years.
        List<FinancialYearInfo> years = comparison.FinancialYearIds
            .Distinct().Where(available.ContainsKey).Select(id => available[id])
            .OrderBy(y => y.StartYear).ToList();

        int yearCount = years.Count;
        // At least two years are needed because the change columns read years[^2]. The upper limit
        // of five bounds the number of per-year columns.
        if (yearCount < 2 || yearCount > 5)
            throw new InvalidOperationException("Select between 2 and 5 financial years for comparison.");

        (int latestStart, DateTime anchorFrom, DateTime anchorTo) =
            ResolveAnchor(options, comparison, years[^1]);
        var comparisonFacts = new List<ComparisonFact>();
        var profitFacts = new List<ComparisonFact>();
        // Document totals are used for dimensions that MonthwiseAmountBasis marks as
        // document-level, and always for Salesman.
        bool useDocumentTotal = ObtaVex.Models.DTOs.MonthwiseAmountBasis.UsesDocumentTotal(
            comparison.RowDimension) || comparison.RowDimension == MonthwiseRowDimension.Salesman;
        // This flag, not useDocumentTotal, is what QueryAsync receives. Any product or company
        // filter forces line amounts, because a bill total cannot be split by product or company.
        bool precisePartyScopeFastPath = useDocumentTotal
            && options.ProductIds.Count == 0
            && options.Filter.ProductId is not > 0
            && options.CompanyIds.Count == 0;
        // Returns are negated only when the matching invoices are also included, so they offset
        // the bills. A returns-only run shows returns as positive amounts.
        var signs = new Signs(options);

        // Profit columns exist only for the sales comparison with IncludeProfit set. All other
        // report keys skip the profit path.
        bool needsHistoricalPartyDimensions = comparison.IncludeProfit
            && options.ReportKey == "SalesYearComparison";
        Dictionary<int, PartyDimensions>? partyDimensions = null;
        Dictionary<int, int>? divisionCompanies = null;
        if (needsHistoricalPartyDimensions)
        {
            // Profit detail rows carry party and division ids but not area, city, route or
            // salesman. These maps let ProfitDimensionId put each profit row under the same
            // dimension id the SQL uses.
            using var dbContext = _databaseManager.GetMasterContext();
            partyDimensions = await dbContext.Parties.AsNoTracking()
                .Select(p => new PartyDimensions(
                    p.Id,
                    p.AreaId,
                    p.CityId,
                    p.RootId,
                    p.SalesmanId))
                .ToDictionaryAsync(p => p.Id);
            // Maps each division id to its main company id, for the MainCompany dimension.
            divisionCompanies = await dbContext.CompanyDivisions.AsNoTracking()
                .ToDictionaryAsync(d => d.Id, d => d.MainCompanyId);
        }
        // One open connection serves all years' queries in sequence.
        await using var connection = _connections.CreateConnection();
        await connection.OpenAsync();
        foreach (FinancialYearInfo year in years)
        {
            DateTime fyStart = new(year.StartYear, 4, 1);
            DateTime fyEnd = new(year.EndYear, 3, 31);
            // This is the number of whole years this FY lies before the anchor FY. For example,
            // anchor start 2024 and this FY starting 2022 gives -2.
            int yearShift = year.StartYear - latestStart;
            // For example, a Custom window of 15-Feb-2025 to 31-Mar-2025 with yearShift -2 becomes
            // 15-Feb-2023 to 31-Mar-2023. DateTime.AddYears turns 29 February into 28 February in
            // a non-leap year. The clamp keeps each window inside its own FY bounds.
            DateTime from = Max(anchorFrom.AddYears(yearShift), fyStart);
            DateTime to = Min(anchorTo.AddYears(yearShift), fyEnd);
            // A year whose clamped window is empty adds no facts, and its columns sum to zero.
            if (to < from) continue;

            // Gives each year its own options with fresh list copies. The ReportKey and DetailMode
            // changes further down then touch only this clone, never the caller's options.
            ReportRunOptions yearOptions = CloneForPeriod(options, from, to);
            var scope = new FinancialYearReportScope
            {
                FinancialYearId = year.FinancialYearId,
                StartYear = year.StartYear,
                EndYear = year.EndYear,
                FyStartDate = fyStart,
                FyEndDate = fyEnd,
                DisplayName = year.DisplayName
            };
            ReportQueryParameters parameters = ReportFilterBuilder.Build(yearOptions, scope);

            // The document-total decision made above is passed here as QueryAsync's
            // useDocumentTotal argument.
            List<ComparisonAggregateRow> rows = await QueryAsync(connection, parameters, precisePartyScopeFastPath,
                comparison.RowDimension, signs);
            comparisonFacts.AddRange(rows.Select(r =>
                new ComparisonFact(year.FinancialYearId, r)));

            if (needsHistoricalPartyDimensions)
            {
                // The clone is reused for the profit run only after the comparison query above has
                // already used it with the original key.
                yearOptions.ReportKey = "ProductProfit";
                yearOptions.DetailMode = ReportDetailMode.Detail;
                List<ReportDisplayRow> profitRows = await new ProfitReportBuilder(
                    _databaseManager, _firmContext)
                    .BuildAsync(yearOptions, year, true, true);
                // Every profit row must carry a DocumentDate, because .Value is read without a
                // check. Rows are bucketed to the first day of their month, matching the
                // monthstart granularity of the SQL facts.
                foreach (var bucket in profitRows
                    .GroupBy(detail => new
                    {
                        Month = new DateTime(detail.DocumentDate!.Value.Year, detail.DocumentDate.Value.Month, 1),
                        DimensionId = ProfitDimensionId(
                            detail,
                            comparison.RowDimension,
                            partyDimensions!,
                            divisionCompanies!)
                    }))
                {
                    // A "Sale Return" row is negated only when sales are excluded and sales
                    // returns included. In every other case the builder's own GrossProfit sign is
                    // kept. CostUnknown counts the rows without a known cost, so a bucket holding
                    // any such row later shows no profit.
                    profitFacts.Add(new ComparisonFact(year.FinancialYearId, new ComparisonAggregateRow
                    {
                        MonthStart = bucket.Key.Month,
                        DimensionId = bucket.Key.DimensionId,
                        Profit = bucket.Sum(
                            r => (!options.IncludeSales && options.IncludeSalesReturn
                                  && r.EntryType == "Sale Return" ? -1m : 1m) * r.GrossProfit),
                        ProfitSale = bucket.Sum(
                            r => (!options.IncludeSales && options.IncludeSalesReturn
                                  && r.EntryType == "Sale Return" ? -1m : 1m) * r.SaleValue),
                        CostUnknown = bucket.Count(r => r.CostUnknown)
                    }));
                }
            }
        }

        // Each label, such as "FY 24-25", becomes the prefix of that year's grid columns and
        // appears in the summary text.
        Dictionary<int, string> labels = years.ToDictionary(
            y => y.FinancialYearId, Label);
        DataTable grid = BuildGrid(comparisonFacts, profitFacts, years, labels, comparison);
        return new MonthwiseReportResult
        {
            GridData = grid,
            Summary = BuildSummary(years, labels, comparison, anchorFrom, anchorTo,
                precisePartyScopeFastPath, grid),
            RowDimension = comparison.RowDimension,
            MeasureMode = comparison.MeasureMode
        };
    }

    /// <summary>
    /// Recomputes the same shifted and clamped window as BuildAsync for one FY, so that the listed
    /// bill lines add up to the grid cell for dimensionId and period. Unlike BuildAsync, it reads
    /// options.Comparison without a null fallback and does not apply the five-year limit. It still
    /// needs at least two selected years so that the anchor matches.
    /// </summary>
    public async Task<List<YearComparisonBillLine>> BuildDetailAsync(
        ReportRunOptions options,
        int financialYearId,
        int dimensionId,
        string period)
    {
        List<FinancialYearInfo> years = _databaseManager.GetAvailableYears()
            .Where(y => options.Comparison.FinancialYearIds.Contains(y.FinancialYearId))
            .OrderBy(y => y.StartYear).ToList();
        FinancialYearInfo? year = years.FirstOrDefault(y => y.FinancialYearId == financialYearId);
        // Throws when the requested year was not selected or is not available.
        if (year is null || years.Count < 2)
            throw new InvalidOperationException("Selected financial year is not part of this comparison.");

        (int latestStart, DateTime anchorFrom, DateTime anchorTo) =
            ResolveAnchor(options, options.Comparison, years[^1]);
        DateTime fyStart = new(year.StartYear, 4, 1);
        DateTime fyEnd = new(year.EndYear, 3, 31);
        int yearShift = year.StartYear - latestStart;
        DateTime from = Max(anchorFrom.AddYears(yearShift), fyStart);
        DateTime to = Min(anchorTo.AddYears(yearShift), fyEnd);
        ReportRunOptions scopedOptions = CloneForPeriod(options, from, to);
        var scope = new FinancialYearReportScope
        {
            FinancialYearId = financialYearId,
            StartYear = year.StartYear,
            EndYear = year.EndYear,
            FyStartDate = fyStart,
            FyEndDate = fyEnd,
            DisplayName = year.DisplayName
        };
        ReportQueryParameters parameters = ReportFilterBuilder.Build(scopedOptions, scope);
        await using var connection = _connections.CreateConnection();
        await connection.OpenAsync();
        var details = new List<YearComparisonBillLine>();
        // Each enabled document type is queried separately and appended, sales invoices first.
        if (parameters.IncludeSales)
            details.AddRange(await QueryDetailAsync(connection, parameters, options, dimensionId, true, false));
        if (parameters.IncludeSalesReturn)
            details.AddRange(await QueryDetailAsync(connection, parameters, options, dimensionId, true, true));
        if (parameters.IncludePurchase)
            details.AddRange(await QueryDetailAsync(connection, parameters, options, dimensionId, false, false));
        if (parameters.IncludePurchaseReturn)
            details.AddRange(await QueryDetailAsync(connection, parameters, options, dimensionId, false, true));
        // The period filter runs in memory on the fetched lines. Ordering is newest first, with
        // document number compared case-insensitively as the tie-breaker.
        details = details.Where(line => MatchesPeriod(line.DocumentDate, period, options.Comparison.Breakdown))
            .OrderByDescending(line => line.DocumentDate)
            .ThenBy(line => line.DocumentNo, StringComparer.OrdinalIgnoreCase).ToList();

        // Costing uses the same Profit Report path as the summary rows.
        if (options.Comparison.IncludeProfit
            && options.ReportKey == "SalesYearComparison")
        {
            scopedOptions.ReportKey = "ProductProfit";
            scopedOptions.DetailMode = ReportDetailMode.Detail;
            List<ReportDisplayRow> profitRows = await new ProfitReportBuilder(_databaseManager, _firmContext)
                .BuildAsync(scopedOptions, year, true, true);
            // Profit is matched to bill lines on document, product, entry type and merged-return
            // flag. The EntryType text must match the text the detail SQL produces for that line
            // exactly, or the line keeps no profit.
            var profitByKey = profitRows.GroupBy(r => (r.DocumentId, r.ProductId, r.EntryType, r.IsMergedReturnLine))
                .ToDictionary(g => g.Key, g => (
                    Profit: g.Sum(r => (!options.IncludeSales && options.IncludeSalesReturn
                        && r.EntryType == "Sale Return" ? -1m : 1m) * r.GrossProfit),
                    Unknown: g.Any(r => r.CostUnknown)));
            foreach (YearComparisonBillLine line in details)
                if (profitByKey.TryGetValue(
                    (line.DocumentId, line.ProductId, line.EntryType, line.IsMergedReturnLine), out var pv))
                {
                    // A group with any uncosted row shows null profit rather than a partial sum.
                    line.Profit = pv.Unknown ? null : pv.Profit;
                    line.CostUnknown = pv.Unknown;
                }
        }

        return details;
    }

    /// <summary>
    /// Runs one detail query and applies the same return sign rule as Signs: return lines are
    /// negated only when invoices of the same side are also included.
    /// </summary>
    private static async Task<List<YearComparisonBillLine>> QueryDetailAsync(
        IDbConnection connection,
        ReportQueryParameters parameters,
        ReportRunOptions options,
        int dimensionId,
        bool isSales,
        bool isReturn)
    {
        (string sql, DynamicParameters dynamicParameters) = BuildDetailQuery(
            parameters, options, dimensionId, isSales, isReturn);
        var items = (await connection.QueryAsync<YearComparisonBillLine>(sql, dynamicParameters)).ToList();
        if (isReturn && ((isSales && parameters.IncludeSales) || (!isSales && parameters.IncludePurchase)))
            foreach (var item in items)
            {
                item.Qty = -item.Qty;
                item.Amount = -item.Amount;
            }
        return items;
    }

    /// <summary>
    /// Builds the bill-line SQL for one document type. The two flags choose the header table, item
    /// table, parent key column, date column and number column. For example, isSales with isReturn
    /// uses CreditNotes, CreditNoteItems, CreditNoteId, NoteDate and NoteNo.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildDetailQuery(
        ReportQueryParameters parameters,
        ReportRunOptions options,
        int dimensionId,
        bool isSales,
        bool isReturn)
    {
        string schema = "transactions";
        string masterSchema = "master";
        string header = isSales ? isReturn ? "CreditNotes" : "SalesInvoices" : isReturn ? "DebitNotes" : "PurchaseInvoices";
        string item = isSales ? isReturn ? "CreditNoteItems" : "SalesInvoiceItems" : isReturn ? "DebitNoteItems" : "PurchaseInvoiceItems";
        string parent = isSales ? isReturn ? "CreditNoteId" : "SalesInvoiceId" : isReturn ? "DebitNoteId" : "PurchaseInvoiceId";
        string dateColumn = isReturn ? "NoteDate" : "InvoiceDate";
        string noColumn = isReturn ? "NoteNo" : "InvoiceNo";
        string entry = isSales ? isReturn ? "Sales Return" : "Sale" : isReturn ? "Purchase Return" : "Purchase";
        bool salesBill = isSales && !isReturn;
        // Sales invoices can hold merged return lines flagged IsReturnLine = 1. These are labelled
        // 'Sale Return' and subtracted, while the other document types use one fixed label and a
        // sign of 1.
        string entryExpression = salesBill
            ? "CASE WHEN li.\"IsReturnLine\" = 1 THEN 'Sale Return' ELSE 'Sale' END"
            : $"'{entry}'";
        string returnSign = salesBill
            ? "(CASE WHEN li.\"IsReturnLine\" = 1 THEN -1 ELSE 1 END)"
            : "1";
        // Picks the SQL expression that holds the grid's dimension id. Party is the default when
        // no other case applies.
        string dimensionColumn = options.Comparison.RowDimension switch
        {
            MonthwiseRowDimension.Product => "pr.\"Id\"",
            MonthwiseRowDimension.Division => "cd.\"Id\"",
            MonthwiseRowDimension.MainCompany => "mc.\"Id\"",
            MonthwiseRowDimension.Area => "p.\"AreaId\"",
            MonthwiseRowDimension.City => "p.\"CityId\"",
            MonthwiseRowDimension.Route => "p.\"RootId\"",
            MonthwiseRowDimension.Salesman => "p.\"SalesmanId\"",
            _ => "p.\"Id\""
        };
        var dynamicParameters = new DynamicParameters();
        dynamicParameters.Add(nameof(parameters.FromDate), parameters.FromDate);
        // Extends ToDate to the last tick of its day, so a document timestamped later on the end
        // date is still included. For example, 31-Mar 00:00 becomes 31-Mar 23:59:59.9999999.
        dynamicParameters.Add(nameof(parameters.ToDate), parameters.ToDate.Date.AddDays(1).AddTicks(-1));
        dynamicParameters.Add("DimensionId", dimensionId);
        // Only invoices are filtered by FinancialYearId and document series. Return notes are
        // selected by date and their IsSalesReturn or IsPurchaseReturn flag.
        if (!isReturn)
            dynamicParameters.Add(nameof(parameters.FinancialYearId), parameters.FinancialYearId);
        // COALESCE maps a missing area, city, route, salesman or company to 0, so rows the grid
        // shows as "(No Area)" and the like, with id 0, can be drilled into.
        var where = new StringBuilder($"""
            WHERE doc."{dateColumn}" >= @FromDate AND doc."{dateColumn}" <= @ToDate
              AND COALESCE({dimensionColumn}, 0) = @DimensionId
            """);
        if (isReturn)
            where.Append(isSales
                ? " AND doc.\"IsSalesReturn\" = TRUE"
                : " AND doc.\"IsPurchaseReturn\" = TRUE");
        else
        {
            where.Append(" AND doc.\"FinancialYearId\" = @FinancialYearId");
            SeriesDocumentChoice.AppendInvoice(
                where,
                "doc.\"DocumentSeriesId\"",
                parameters.SeriesChoice);
        }
        SalesRegisterSqlBuilder.AppendPartyFilter(parameters, dynamicParameters, where,
            "doc.\"PartyId\"");
        // The invoice-level salesman alias sm_inv is offered only for sales bills. Every other
        // document type filters salesmen through the party's salesman only.
        SalesRegisterSqlBuilder.AppendDimensionFilters(parameters, dynamicParameters, where, "p",
            isSales && !isReturn ? "sm_inv" : null, "sm_party");
        // These array filters use PostgreSQL = ANY(@param), with the lists bound as array
        // parameters.
        if (parameters.ProductIds.Count > 0)
        {
            where.Append(" AND pr.\"Id\" = ANY(@ProductIds)");
            dynamicParameters.Add(nameof(parameters.ProductIds), parameters.ProductIds);
        }
        if (parameters.CompanyIds.Count > 0)
        {
            where.Append(" AND cd.\"Id\" = ANY(@CompanyIds)");
            dynamicParameters.Add(nameof(parameters.CompanyIds), parameters.CompanyIds);
        }
        if (parameters.MainCompanyIds.Count > 0)
        {
            where.Append(" AND mc.\"Id\" = ANY(@MainCompanyIds)");
            dynamicParameters.Add(nameof(parameters.MainCompanyIds), parameters.MainCompanyIds);
        }
        if (parameters.RootIds.Count > 0)
        {
            where.Append(" AND p.\"RootId\" = ANY(@RootIds)");
            dynamicParameters.Add(nameof(parameters.RootIds), parameters.RootIds);
        }

        // Return lines prefer their stored NetAmount; a zero NetAmount falls back to Amount plus
        // GST. Bill line Amounts already include their GST.
        string amountBase = isReturn
            ? "COALESCE(NULLIF(li.\"NetAmount\", 0), li.\"Amount\" + COALESCE(li.\"GSTAmount\", 0))"
            : "li.\"Amount\"";
        // Rows are grouped per document and product. Sales bills also group on IsReturnLine, which
        // keeps a merged return line separate from the sale line for the same product.
        string sql = $"""
            SELECT doc."Id" AS DocumentId, doc."{dateColumn}" AS DocumentDate,
                   doc."{noColumn}" AS DocumentNo, {entryExpression} AS EntryType,
                   {(salesBill ? "(li.\"IsReturnLine\" = 1)" : "FALSE")} AS IsMergedReturnLine,
                   p."Name" AS PartyName, pr."ItemName" AS ProductName,
                   pr."Id" AS ProductId,
                   SUM({returnSign} * (li."Qty" + li."FreeQty")) AS Qty,
                   SUM({returnSign} * {amountBase}) AS Amount
            FROM {schema}."{item}" li
            INNER JOIN {schema}."{header}" doc ON doc."Id" = li."{parent}"
            INNER JOIN {masterSchema}."Parties" p ON p."Id" = doc."PartyId"
            INNER JOIN {masterSchema}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {masterSchema}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {masterSchema}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {masterSchema}."Salesmen" sm_inv ON sm_inv."Id" = doc."SalesmanId"
            LEFT JOIN {masterSchema}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            GROUP BY doc."Id", doc."{dateColumn}", doc."{noColumn}",
                     p."Name", pr."ItemName", pr."Id"
                     {(salesBill ? ", li.\"IsReturnLine\"" : string.Empty)}
            """;
        return (sql, dynamicParameters);
    }

    /// <summary>
    /// "All" is the grand total row's period and "FY total" the label used when there is no
    /// breakdown, so both match every date. Quarter periods compare against "Q" plus the fiscal
    /// quarter, so an April date matches "Q1". Month periods compare the invariant three-letter
    /// month name, case-insensitively.
    /// </summary>
    private static bool MatchesPeriod(DateTime date, string period, ComparisonBreakdown breakdown)
    {
        if (period == "All" || period == "FY total" || breakdown == ComparisonBreakdown.None)
        {
            return true;
        }

        return breakdown == ComparisonBreakdown.Quarter
            ? period == $"Q{BucketKey(date, ComparisonBreakdown.Quarter)}"
            : string.Equals(period, date.ToString("MMM", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs one financial report per selected FY through a ScopedFinancialYearDatabaseManager for
    /// that year. Each report's rows are turned into FinancialFact records tagged with the year,
    /// and BuildFinancialGrid pivots them. options.Comparison must not be null here. Year
    /// validation and window shifting work as in BuildAsync, while the summary lines are built here
    /// rather than from the grid.
    /// </summary>
    public async Task<MonthwiseReportResult> BuildFinancialAsync(string reportKey, ReportRunOptions options)
    {
        YearComparisonOptions comparison = options.Comparison;
        Dictionary<int, FinancialYearInfo> available = _databaseManager.GetAvailableYears()
            .ToDictionary(y => y.FinancialYearId);
        List<FinancialYearInfo> years = comparison.FinancialYearIds.Distinct()
            .Where(available.ContainsKey).Select(id => available[id])
            .OrderBy(y => y.StartYear).ToList();
        int yearCount = years.Count;
        if (yearCount < 2 || yearCount > 5)
            throw new InvalidOperationException("Select between 2 and 5 available financial years.");
        (int latestStart, DateTime anchorFrom, DateTime anchorTo) =
            ResolveAnchor(options, comparison, years[^1]);
        var facts = new List<FinancialFact>();
        var summaries = new List<ReportSummaryLine>();
        summaries.Add(new ReportSummaryLine
        {
            Text = $"{comparison.PeriodMode}: {anchorFrom:dd-MMM} to {anchorTo:dd-MMM}, aligned in each selected FY."
        });
        if (reportKey is "ProfitLossYearComparison" or "BalanceSheetYearComparison"
            or "AccountHeadYearComparison")
            summaries.Add(new ReportSummaryLine { Text = "Historical postings/openings are FY-scoped; account-head names and classifications reflect today's master data." });
        if (reportKey == "AccountHeadYearComparison")
        {
            summaries.Add(new ReportSummaryLine
            {
                Text = options.DetailMode == ReportDetailMode.Summary
                    ? "Summary: one row per Account Head (Closing Debit − Closing Credit)."
                    : "Detail: Account Head totals plus child ledgers; Print As = Summary heads stay rolled up."
            });
            if (options.AccountGroupIds is { Count: > 0 })
                summaries.Add(new ReportSummaryLine
                {
                    Text = $"Filtered to {options.AccountGroupIds.Count} selected Account Head(s) (including descendants)."
                });
        }
        if (options.StockValueIncludeGst)
            summaries.Add(new ReportSummaryLine { Text = "With GST uses today's product tax master; verify older FY tax rates before relying on comparisons." });

        foreach (FinancialYearInfo year in years)
        {
            int yearShift = year.StartYear - latestStart;
            DateTime from = Max(anchorFrom.AddYears(yearShift), new DateTime(year.StartYear, 4, 1));
            DateTime to = Min(anchorTo.AddYears(yearShift), new DateTime(year.EndYear, 3, 31));
            if (to < from) continue;
            var @scoped = new ScopedFinancialYearDatabaseManager(_databaseManager, year);
            // Each year gets new options holding only the settings the financial services use,
            // with the shifted dates. ActiveOnly is off, so inactive accounts and products are
            // still reported.
            var yearOptions = new ReportRunOptions
            {
                Filter = new ReportFilter { FromDate = from, ToDate = to },
                DetailMode = options.DetailMode,
                ActiveOnly = false,
                IncludeClosingStock = options.IncludeClosingStock,
                StockValueBasis = options.StockValueBasis,
                StockValueIncludeGst = options.StockValueIncludeGst,
                ProductIds = options.ProductIds.ToList(),
                CompanyIds = options.CompanyIds.ToList(),
                PartyIds = options.PartyIds.ToList(),
                PartyScope = options.PartyScope,
                AccountGroupIds = options.AccountGroupIds?.ToList() ?? new()
            };
            if (reportKey == "ProfitLossYearComparison")
            {
                ProfitLossReportData profit = await new FinancialStatementReportService(
                    @scoped).GenerateProfitLossAsync(yearOptions);
                // Total rows are dropped, and expense amounts are negated while credit-side income
                // stays positive. The grid's grand total row therefore equals net profit or loss.
                facts.AddRange(profit.IncomeEntries.Concat(profit.ExpenseEntries).Where(r => !r.IsTotal)
                    .Select(r => new FinancialFact(year.FinancialYearId, r.AccountId, r.AccountCode,
                        r.AccountName, r.Side,
                        r.Side == "Credit" ? r.Amount : -r.Amount, 0)));
                summaries.Add(new ReportSummaryLine
                {
                    Text = $"{Label(year)} net profit / loss: ₹ {profit.NetProfitOrLoss:N2}"
                });
                continue;
            }
            if (reportKey == "BalanceSheetYearComparison")
            {
                BalanceSheetReportData bs = await new FinancialStatementReportService(
                    @scoped).GenerateBalanceSheetAsync(yearOptions);
                // Amounts are kept as given. The grid later adds TOTAL ASSETS and TOTAL
                // LIABILITIES rows by filtering on Side.
                facts.AddRange(bs.Assets.Concat(bs.Liabilities).Select(r => new FinancialFact(
                    year.FinancialYearId, r.AccountId, r.AccountCode, r.AccountName, r.Side, r.Amount, 0)));
                summaries.Add(new ReportSummaryLine
                {
                    Text = $"{Label(year)} assets ₹ {bs.TotalAssets:N2} · liabilities ₹ {bs.TotalLiabilities:N2}" +
                           (bs.Difference == 0 ? string.Empty : $" · pre-suspense difference ₹ {bs.Difference:N2}")
                });
                continue;
            }
            if (reportKey == "AccountHeadYearComparison")
            {
                List<FinancialFact> ahFacts = await BuildAccountHeadFactsAsync(
                    @scoped,
                    year.FinancialYearId,
                    yearOptions,
                    options.DetailMode);
                facts.AddRange(ahFacts);
                continue;
            }
            if (reportKey == "OutstandingYearComparison")
            {
                // The outstanding query needs ReportQueryParameters, so this branch builds an FY
                // scope the same way the transactional path does.
                ReportQueryParameters p = ReportFilterBuilder.Build(yearOptions, new FinancialYearReportScope
                {
                    FinancialYearId = year.FinancialYearId,
                    StartYear = year.StartYear,
                    EndYear = year.EndYear,
                    FyStartDate = new DateTime(year.StartYear, 4, 1),
                    FyEndDate = new DateTime(year.EndYear, 3, 31),
                    DisplayName = year.DisplayName
                });
                bool isPayable = comparison.OutstandingSide == ComparisonOutstandingSide.Payable;
                var executor = new DapperReportExecutor(_connections);
                // The executor streams rows asynchronously, and each row becomes one fact keyed by
                // party id with an empty code.
                await foreach (ReportDisplayRow r in executor.StreamOutstandingAsync(p, isPayable,
                    true, default))
                    facts.Add(new FinancialFact(year.FinancialYearId, r.PartyId, string.Empty,
                        r.PartyName ?? string.Empty, isPayable ? "Payable" : "Receivable",
                        r.OutstandingAmount, 0));
                continue;
            }
            if (reportKey == "StockYearComparison")
            {
                // Stock is valued as of the window's end date, and the closing quantity is kept as
                // the fact's Qty.
                List<StockValuationRow> stock = await new ClosingStockValuationService(@scoped)
                    .GetRowsAsync(yearOptions.Filter.ToDate, options.StockValueBasis,
                        options.ProductIds, options.CompanyIds, options.StockValueIncludeGst);
                facts.AddRange(stock.Select(r => new FinancialFact(year.FinancialYearId, r.ProductId,
                    r.ProductCode, r.ProductName, "Stock", r.StockValue, r.ClosingQty)));
                continue;
            }
            // Any other report key throws inside the loop, on the first year whose window is not
            // empty.
            throw new InvalidOperationException($"Unsupported financial comparison: {reportKey}");
        }
        DataTable grid = BuildFinancialGrid(facts, years, reportKey);
        if (reportKey == "StockYearComparison")
            summaries.Add(new ReportSummaryLine
            {
                Text = $"Stock valuation: {ClosingStockValuationService.GetBasisLabel(options.StockValueBasis)}" +
                       (options.StockValueIncludeGst ? " + GST" : string.Empty) +
                       "; each FY uses its as-of movement and historical rate."
            });
        if (reportKey == "OutstandingYearComparison")
            summaries.Add(new ReportSummaryLine
            {
                Text = "Bill-wise pending includes FY opening bills; only settlements dated on/before the selected FY date are counted."
            });
        return new MonthwiseReportResult { GridData = grid, Summary = summaries };
    }

    /// <summary>
    /// Takes the head rows from a summary trial balance and gives them negative ids through
    /// HeadFactId, so they never collide with ledger account ids. In Detail mode it adds ledger
    /// rows from a second trial balance, with names indented by two spaces. The code and nature of
    /// each group come from the master context's LedgerAccountGroups.
    /// </summary>
    private static async Task<List<FinancialFact>> BuildAccountHeadFactsAsync(
        ScopedFinancialYearDatabaseManager @scoped,
        int financialYearId,
        ReportRunOptions yearOptions,
        ReportDetailMode detailMode)
    {
        var facts = new List<FinancialFact>();

        ReportRunOptions summaryRun = CloneForTrialBalance(yearOptions, ReportDetailMode.Summary);
        var service = new FinancialStatementReportService(@scoped);
        TrialBalanceReportData head = await service.GenerateTrialBalanceAsync(summaryRun);
        using var db = @scoped.GetMasterContext();
        Dictionary<int, (string Code, string Nature)> grp = await db.LedgerAccountGroups.AsNoTracking()
            .Select(g => new { g.Id, g.Code, g.Nature })
            .ToDictionaryAsync(g => g.Id, g => (g.Code, Nature: NatureLabel(g.Nature)));

        // Diagnostic rows and rows without a group id are skipped. An id missing from the group
        // map gives a default tuple, which the checks below turn into an empty code and
        // "Unclassified".
        foreach (TrialBalanceEntry row in head.Entries.Where(r => !r.IsDiagnostic && r.AccountGroupId > 0))
        {
            (string code, string nature) = grp.GetValueOrDefault(row.AccountGroupId);
            facts.Add(new FinancialFact(financialYearId,
                HeadFactId(row.AccountGroupId),
                string.IsNullOrEmpty(code) ? string.Empty : code,
                row.GroupName,
                string.IsNullOrEmpty(nature) ? "Unclassified" : nature,
                SignedClosing(row), 0));
        }

        if (detailMode == ReportDetailMode.Detail)
        {
            ReportRunOptions detailRun = CloneForTrialBalance(yearOptions, ReportDetailMode.Detail);
            TrialBalanceReportData withLedgers = await service.GenerateTrialBalanceAsync(detailRun);
            // Group summary rows are skipped here, because the heads were already added from the
            // summary run.
            foreach (TrialBalanceEntry child in withLedgers.Entries
                .Where(r => !r.IsDiagnostic && !r.IsGroupSummary && r.AccountId > 0))
            {
                (string code, string nature) = grp.GetValueOrDefault(child.AccountGroupId);
                facts.Add(new FinancialFact(financialYearId,
                    child.AccountId,
                    string.Empty,
                    "  " + child.AccountName,
                    string.IsNullOrEmpty(nature) ? "Unclassified" : nature,
                    SignedClosing(child), 0));
            }
        }

        return facts;
    }

    /// <summary>
    /// Copies only the dates, stock settings and account group filter into new options for a trial
    /// balance, so the summary and detail runs differ only in DetailMode.
    /// </summary>
    private static ReportRunOptions CloneForTrialBalance(
        ReportRunOptions source,
        ReportDetailMode mode) => new()
    {
        Filter = new ReportFilter
        {
            FromDate = source.Filter.FromDate,
            ToDate = source.Filter.ToDate
        },
        DetailMode = mode,
        ActiveOnly = false,
        IncludeClosingStock = source.IncludeClosingStock,
        StockValueBasis = source.StockValueBasis,
        StockValueIncludeGst = source.StockValueIncludeGst,
        AccountGroupIds = source.AccountGroupIds?.ToList() ?? new()
    };

    /// <summary>
    /// The sign is debit-positive: a closing debit of 500 and credit of 200 gives 300.
    /// </summary>
    private static decimal SignedClosing(TrialBalanceEntry row) => row.ClosingDebit - row.ClosingCredit;

    /// <summary>
    /// For example, group 7 becomes -1000007. The grid's CLOSING DIFFERENCE row sums only negative
    /// ids, so head totals are counted once and child ledgers are left out.
    /// </summary>
    private static int HeadFactId(int accountGroupId) => -(accountGroupId + 1000000);

    private static string NatureLabel(Models.Enums.AccountNature nature) => nature switch
    {
        Models.Enums.AccountNature.Asset => "Asset",
        Models.Enums.AccountNature.Liability => "Liability",
        Models.Enums.AccountNature.Income => "Income",
        Models.Enums.AccountNature.Expense => "Expense",
        _ => "Unclassified"
    };

    /// <summary>
    /// Builds Code, Name and Side columns, then an Amt column per year, plus a Qty column for
    /// stock. Change and growth columns follow. There is one row per distinct (Id, Code, Name,
    /// Side), sorted by Side and then by Name ignoring case. A closing total row depends on the
    /// report key.
    /// </summary>
    private static DataTable BuildFinancialGrid(
        List<FinancialFact> facts,
        List<FinancialYearInfo> years,
        string reportKey)
    {
        var table = new DataTable();
        table.Columns.Add("Code", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Side", typeof(string));
        foreach (FinancialYearInfo year in years)
        {
            table.Columns.Add(Label(year) + " Amt", typeof(decimal));
            if (reportKey == "StockYearComparison")
                table.Columns.Add(Label(year) + " Qty", typeof(decimal));
        }
        table.Columns.Add("Change Amt", typeof(decimal));
        table.Columns.Add("Growth % Amt", typeof(decimal)).AllowDBNull = true;
        if (reportKey == "StockYearComparison")
        {
            table.Columns.Add("Change Qty", typeof(decimal));
            table.Columns.Add("Growth % Qty", typeof(decimal)).AllowDBNull = true;
        }

        foreach (var key in facts.GroupBy(f => (f.Id, f.Code, f.Name, f.Side))
                     .OrderBy(g => g.Key.Side).ThenBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase))
            table.Rows.Add(MakeFinancialRow(table, key.Key.Code, key.Key.Name, key.Key.Side, key, years));

        // Balance sheet totals filter on the literal Side values "Assets" and "Liabilities" from
        // the balance sheet facts.
        if (reportKey == "BalanceSheetYearComparison" && table.Rows.Count > 0)
        {
            table.Rows.Add(MakeFinancialRow(table, string.Empty, "TOTAL ASSETS", "Assets",
                facts.Where(f => f.Side == "Assets"), years));
            table.Rows.Add(MakeFinancialRow(table, string.Empty, "TOTAL LIABILITIES", "Liabilities",
                facts.Where(f => f.Side == "Liabilities"), years));
        }
        else if (table.Rows.Count > 0)
            table.Rows.Add(MakeFinancialRow(table, string.Empty,
                reportKey == "ProfitLossYearComparison" ? "NET PROFIT / LOSS" :
                reportKey == "AccountHeadYearComparison" ? "CLOSING DIFFERENCE" : "GRAND TOTAL",
                string.Empty, reportKey == "AccountHeadYearComparison"
                    ? facts.Where(f => f.Id < 0)
                    : facts, years));
        return table;
    }

    /// <summary>
    /// Sums the given facts into each year's columns, then compares the last two years. Growth is
    /// divided by the absolute previous value so the sign follows the direction of change. For
    /// example, previous -200 and latest -100 give a change of 100 and growth of 50.00. A previous
    /// value of zero leaves growth as DBNull.
    /// </summary>
    private static DataRow MakeFinancialRow(
        DataTable table,
        string code,
        string name,
        string side,
        IEnumerable<FinancialFact> source,
        List<FinancialYearInfo> years)
    {
        var facts = source.ToList();
        DataRow r = table.NewRow();
        r["Code"] = code;
        r["Name"] = name;
        r["Side"] = side;
        foreach (FinancialYearInfo year in years)
        {
            var yearFacts = facts.Where(f => f.FinancialYearId == year.FinancialYearId);
            r[Label(year) + " Amt"] = yearFacts.Sum(f => f.Amount);
            if (table.Columns.Contains(Label(year) + " Qty"))
                r[Label(year) + " Qty"] = yearFacts.Sum(f => f.Qty);
        }
        decimal previous = (decimal)r[Label(years[^2]) + " Amt"];
        decimal latest = (decimal)r[Label(years[^1]) + " Amt"];
        r["Change Amt"] = latest - previous;
        r["Growth % Amt"] = previous == 0 ? DBNull.Value : Math.Round((latest - previous) * 100 / Math.Abs(previous), 2);
        if (table.Columns.Contains("Change Qty"))
        {
            decimal prevQty = (decimal)r[Label(years[^2]) + " Qty"];
            decimal latQty = (decimal)r[Label(years[^1]) + " Qty"];
            r["Change Qty"] = latQty - prevQty;
            r["Growth % Qty"] = prevQty == 0 ? DBNull.Value : Math.Round((latQty - prevQty) * 100 / Math.Abs(prevQty), 2);
        }
        return r;
    }

    /// <summary>
    /// Wraps each SQL query from MonthwiseReportSqlBuilder in an outer query that groups by month
    /// and dimension. The inner query must expose lowercase monthstart, qty, amount and the columns
    /// named by DimensionColumns. Rows for the same month and dimension from different document
    /// types stay separate here and are summed in BuildGrid.
    /// </summary>
    private static async Task<List<ComparisonAggregateRow>> QueryAsync(
        IDbConnection connection,
        ReportQueryParameters p,
        bool useDocumentTotal,
        MonthwiseRowDimension dimension,
        Signs sign)
    {
        var rows = new List<ComparisonAggregateRow>();
        (string id, string code, string name) = DimensionColumns(dimension);
        async Task Execute((string Sql, DynamicParameters Parameters) query, decimal multiplier)
        {
            string sql = $"""
                SELECT src.monthstart AS MonthStart, src.{id} AS DimensionId,
                       MAX(src.{code}) AS DimensionCode, MAX(src.{name}) AS DimensionName,
                       SUM(src.qty) AS Qty, SUM(src.amount) AS Amount
                FROM ({query.Sql}) src
                GROUP BY src.monthstart, src.{id}
                """;
            foreach (ComparisonAggregateRow row in await connection.QueryAsync<ComparisonAggregateRow>(sql, query.Parameters))
            {
                // Only the return queries get a multiplier other than 1, and only when Signs chose
                // -1 so that returns offset invoices.
                row.Qty *= multiplier;
                row.Amount *= multiplier;
                rows.Add(row);
            }
        }

        if (p.IncludeSales)
            await Execute(MonthwiseReportSqlBuilder.BuildSalesInvoiceQuery(p, false, useDocumentTotal), 1m);
        if (p.IncludeSalesReturn)
            await Execute(MonthwiseReportSqlBuilder.BuildSalesReturnQuery(p, useDocumentTotal), sign.SalesReturn);
        if (p.IncludePurchase)
            await Execute(MonthwiseReportSqlBuilder.BuildPurchaseInvoiceQuery(p, false, useDocumentTotal), 1m);
        if (p.IncludePurchaseReturn)
            await Execute(MonthwiseReportSqlBuilder.BuildPurchaseReturnQuery(p, useDocumentTotal), sign.PurchaseReturn);
        return rows;
    }

    /// <summary>
    /// Party-derived dimensions have no code column of their own and read partycode. Key() then
    /// blanks that code for them.
    /// </summary>
    private static (string Id, string Code, string Name) DimensionColumns(MonthwiseRowDimension dimension) => dimension switch
    {
        MonthwiseRowDimension.Product => ("productid", "productcode", "productname"),
        MonthwiseRowDimension.Division => ("divisionid", "divisioncode", "divisionname"),
        MonthwiseRowDimension.MainCompany => ("maincompanyid", "maincompanycode", "maincompanyname"),
        MonthwiseRowDimension.Area => ("areaid", "partycode", "areaname"),
        MonthwiseRowDimension.City => ("cityid", "partycode", "cityname"),
        MonthwiseRowDimension.Route => ("routeid", "partycode", "routename"),
        MonthwiseRowDimension.Salesman => ("salesmanid", "partycode", "salesmanname"),
        _ => ("partyid", "partycode", "partyname")
    };

    /// <summary>
    /// Returns the window in the anchor FY and that FY's start year, which is used to shift every
    /// other year. FullYear gives 1 April to 31 March of the latest selected FY. Ytd ends at today,
    /// clamped into that FY. For example, if today falls after its 31 March, the window ends on 31
    /// March.
    /// </summary>
    private static (int LatestStart, DateTime From, DateTime To) ResolveAnchor(
        ReportRunOptions options,
        YearComparisonOptions comparison,
        FinancialYearInfo latest)
    {
        DateTime fyStart = new(latest.StartYear, 4, 1);
        DateTime fyEnd = new(latest.EndYear, 3, 31);
        if (comparison.PeriodMode == ComparisonPeriodMode.FullYear)
            return (latest.StartYear, fyStart, fyEnd);
        if (comparison.PeriodMode == ComparisonPeriodMode.Ytd)
            return (latest.StartYear, fyStart, Min(Max(DateTime.Today, fyStart), fyEnd));

        DateTime from = options.Filter.FromDate.Date;
        DateTime to = options.Filter.ToDate.Date;
        // Custom mode takes the anchor FY from the From date rather than the latest selected year.
        // For example, From 10-Jan-2025 gives 2024 and a latest allowed To of 31-Mar-2025. If that
        // FY is 2023-24 and the years 2022 and 2024 are selected, their windows shift by -1 and
        // +1.
        int fyStartYear = from.Month >= 4 ? from.Year : from.Year - 1;
        var validTo = new DateTime(fyStartYear + 1, 3, 31);
        if (to < from || to > validTo)
            throw new InvalidOperationException("Custom comparison dates must be in one financial year (1 April to 31 March), and To must not be before From.");
        return (fyStartYear, from, to);
    }

    /// <summary>
    /// Copies the report key, filters, document-type switches, dimension lists and series settings
    /// into new options with the given dates. Each list is copied with ToList, so changes to one
    /// year's options do not reach the caller or other years. A null Filter.PartyIds becomes an
    /// empty list.
    /// </summary>
    private static ReportRunOptions CloneForPeriod(ReportRunOptions source, DateTime from, DateTime to) => new()
    {
        ReportKey = source.ReportKey,
        Filter = new ReportFilter
        {
            FromDate = from,
            ToDate = to,
            PartyId = source.Filter.PartyId,
            PartyIds = source.Filter.PartyIds?.ToList() ?? new(),
            ProductId = source.Filter.ProductId,
            IncludeStockOnlyDocuments = source.Filter.IncludeStockOnlyDocuments,
            IncludeStockSettlementVouchers = source.Filter.IncludeStockSettlementVouchers,
            SeriesScope = source.Filter.SeriesScope,
            DocumentSeriesId = source.Filter.DocumentSeriesId,
            SeriesFilterVersion = source.Filter.SeriesFilterVersion
        },
        IncludeSales = source.IncludeSales,
        IncludeSalesReturn = source.IncludeSalesReturn,
        IncludePurchase = source.IncludePurchase,
        IncludePurchaseReturn = source.IncludePurchaseReturn,
        PartyScope = source.PartyScope,
        PartyIds = source.PartyIds.ToList(),
        CompanyIds = source.CompanyIds.ToList(),
        AreaIds = source.AreaIds.ToList(),
        CityIds = source.CityIds.ToList(),
        RootIds = source.RootIds.ToList(),
        SalesmanIds = source.SalesmanIds.ToList(),
        ProductIds = source.ProductIds.ToList(),
        IncludeStockOnlyDocuments = source.IncludeStockOnlyDocuments,
        IncludeStockSettlementVouchers = source.IncludeStockSettlementVouchers,
        SeriesScope = source.SeriesScope,
        DocumentSeriesId = source.DocumentSeriesId,
        SeriesFilterVersion = source.SeriesFilterVersion
    };

    /// <summary>
    /// Columns come in this order: identity and period, then per-year measures with optional Profit
    /// and Margin %, then change and growth, then Status. Rows are one per dimension key and
    /// bucket, for buckets that have facts in any year. Profit facts are grouped by DimensionId
    /// alone and bucketed the same way, so their ids must equal the SQL dimension ids. The
    /// ActivityFilter drops rows whose Status is not New or Lost, and the grand total uses only the
    /// rows kept.
    /// </summary>
    private static DataTable BuildGrid(
        List<ComparisonFact> facts,
        List<ComparisonFact> profitFacts,
        List<FinancialYearInfo> years,
        IReadOnlyDictionary<int, string> labels,
        YearComparisonOptions comparison)
    {
        bool includeQty = comparison.MeasureMode != MonthwiseMeasureMode.AmountOnly;
        bool includeAmount = comparison.MeasureMode != MonthwiseMeasureMode.QtyOnly;
        IReadOnlyList<Bucket> buckets = Buckets(comparison.Breakdown);
        var table = new DataTable();
        table.Columns.Add("DimensionId", typeof(int));
        table.Columns.Add("Code", typeof(string));
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Period", typeof(string));
        foreach (FinancialYearInfo year in years)
        {
            AddMeasureColumns(table, labels[year.FinancialYearId], includeQty, includeAmount);
            if (comparison.IncludeProfit)
            {
                table.Columns.Add(labels[year.FinancialYearId] + " Profit", typeof(decimal)).AllowDBNull = true;
                table.Columns.Add(labels[year.FinancialYearId] + " Margin %", typeof(decimal)).AllowDBNull = true;
            }
        }
        if (includeQty) AddChangeColumns(table, "Qty");
        if (includeAmount) AddChangeColumns(table, "Amt");
        if (comparison.IncludeProfit) AddChangeColumns(table, "Profit");
        table.Columns.Add("Status", typeof(string));
        var grandTotalFacts = new List<ComparisonFact>();
        var selectedKeys = new HashSet<(int DimensionId, int Key)>();
        Dictionary<int, List<ComparisonFact>> profitGroups = profitFacts
            .GroupBy(f => f.Row.DimensionId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // One row per dimension × selected bucket, across every selected financial year.
        foreach (var key in facts
            .GroupBy(f => Key(f.Row, comparison.RowDimension))
            .Where(g => g.Key.Id > 0 || !string.IsNullOrWhiteSpace(g.Key.Name))
            .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase))
        {
            List<ComparisonFact> keyFacts = key.ToList();
            foreach (Bucket bucket in buckets)
            {
                // With no breakdown, there is a single "FY total" bucket that takes every fact for
                // the key.
                List<ComparisonFact> matching = comparison.Breakdown == ComparisonBreakdown.None
                    ? keyFacts
                    : keyFacts.Where(f => BucketKey(f.Row.MonthStart, comparison.Breakdown) == bucket.Key).ToList();
                if (matching.Count == 0) continue;
                profitGroups.TryGetValue(key.Key.Id, out List<ComparisonFact>? profit);
                List<ComparisonFact> matchingProfit = (profit ?? []).Where(f =>
                    comparison.Breakdown == ComparisonBreakdown.None ||
                    BucketKey(f.Row.MonthStart, comparison.Breakdown) == bucket.Key).ToList();
                DataRow row = BuildRow(table, key.Key.Id, key.Key.Code, key.Key.Name, bucket.Label,
                    matching, matchingProfit, years, labels);
                // The status is computed on the full row before filtering, so a New or Lost filter
                // compares the last two years even for rows it discards.
                if (comparison.ActivityFilter == ComparisonActivityFilter.New
                    && !string.Equals(row["Status"]?.ToString(), "New", StringComparison.Ordinal)) continue;
                if (comparison.ActivityFilter == ComparisonActivityFilter.Lost
                    && !string.Equals(row["Status"]?.ToString(), "Lost", StringComparison.Ordinal)) continue;
                grandTotalFacts.AddRange(matching);
                selectedKeys.Add((key.Key.Id, bucket.Key));
                table.Rows.Add(row);
            }
        }

        if (table.Rows.Count > 0)
        {
            // Profit for the grand total is limited to the dimension and bucket pairs kept above.
            // With no breakdown, BucketKey returns 0, which matches the single bucket's key.
            List<ComparisonFact> profitTotal = profitFacts.Where(f => selectedKeys.Contains((f.Row.DimensionId,
                BucketKey(f.Row.MonthStart, comparison.Breakdown)))).ToList();
            // BuildSummary reads this count to choose its profit message. It is set only when the
            // table has rows.
            table.ExtendedProperties["UnknownReturnCount"] = profitTotal.Sum(f => f.Row.CostUnknown);
            // The grand total row has dimension id 0 and period "All", which MatchesPeriod treats
            // as every date when it is drilled into.
            table.Rows.Add(BuildRow(table, 0, string.Empty, "GRAND TOTAL", "All",
                grandTotalFacts, profitTotal, years, labels));
        }

        return table;
    }

    /// <summary>
    /// Fills one grid row from facts already limited to one key and bucket, or to the grand total.
    /// Profit for a year is DBNull when any of its profit facts has uncosted rows. Margin is profit
    /// times 100 divided by the profit sales value; for example, 150 over 1000 gives 15.00. The
    /// status returned by SetChange is replaced below whenever either of the last two years has
    /// facts.
    /// </summary>
    private static DataRow BuildRow(
        DataTable table,
        int dimensionId,
        string code,
        string name,
        string period,
        IEnumerable<ComparisonFact> source,
        IEnumerable<ComparisonFact> profitSource,
        List<FinancialYearInfo> years,
        IReadOnlyDictionary<int, string> labels)
    {
        List<ComparisonFact> facts = source.ToList();
        List<ComparisonFact> profitFacts = profitSource.ToList();
        DataRow row = table.NewRow();
        row["DimensionId"] = dimensionId;
        row["Code"] = code;
        row["Name"] = name;
        row["Period"] = period;
        foreach (FinancialYearInfo year in years)
        {
            List<ComparisonFact> yearFacts = facts.Where(r => r.FinancialYearId == year.FinancialYearId).ToList();
            SetMeasures(row, labels[year.FinancialYearId], yearFacts);
            // The Profit columns exist only when IncludeProfit was set, so this check stands in
            // for that option.
            if (table.Columns.Contains(labels[year.FinancialYearId] + " Profit"))
            {
                List<ComparisonFact> yearProfitFacts = profitFacts.Where(r => r.FinancialYearId == year.FinancialYearId).ToList();
                int unknown = yearProfitFacts.Sum(r => r.Row.CostUnknown);
                row[labels[year.FinancialYearId] + " Profit"] = unknown > 0 ? DBNull.Value : yearProfitFacts.Sum(r => r.Row.Profit);
                decimal sales = yearProfitFacts.Sum(r => r.Row.ProfitSale);
                row[labels[year.FinancialYearId] + " Margin %"] = unknown > 0 || sales == 0 ? DBNull.Value
                    : Math.Round(yearProfitFacts.Sum(r => r.Row.Profit) * 100 / sales, 2);
            }
        }

        string prev = labels[years[^2].FinancialYearId];
        string latest = labels[years[^1].FinancialYearId];
        string status = string.Empty;

        // Each SetChange call overwrites status, so the last measure present decides it. This only
        // matters when neither of the last two years has facts.
        if (table.Columns.Contains("Change Qty"))
            status = SetChange(row, "Qty", Value(row, prev + " Qty"), Value(row, latest + " Qty"));
        if (table.Columns.Contains("Change Amt"))
            status = SetChange(row, "Amt", Value(row, prev + " Amt"), Value(row, latest + " Amt"));
        if (table.Columns.Contains("Change Profit"))
        {
            // Profit change needs a decimal profit in both years. If either year has uncosted
            // rows, change and growth stay DBNull.
            if (row[prev + " Profit"] is decimal prevProfit && row[latest + " Profit"] is decimal latestProfit)
                SetChange(row, "Profit", prevProfit, latestProfit);
            else
            {
                row["Change Profit"] = DBNull.Value;
                row["Growth % Profit"] = DBNull.Value;
            }
        }

        // Presence is judged by whether facts exist for the year, not by their values. A year
        // whose facts net to zero still counts as present and cannot make the row "New".
        bool hasPrev = source.Any(r => r.FinancialYearId == years[^2].FinancialYearId);
        bool hasLatest = source.Any(r => r.FinancialYearId == years[^1].FinancialYearId);
        if (!hasPrev && hasLatest) status = "New";
        else if (hasPrev && !hasLatest) status = "Lost";
        else if (hasPrev && hasLatest)
        {
            // When both years are present, the status compares Amt if that column exists and Qty
            // otherwise, so QtyOnly mode compares quantities.
            string txnMeasure = table.Columns.Contains(latest + " Amt") ? "Amt" : "Qty";
            decimal prevValue = Value(row, prev + " " + txnMeasure);
            decimal latestValue = Value(row, latest + " " + txnMeasure);
            status = latestValue > prevValue ? "Growth" : latestValue < prevValue ? "Decline" : "Same";
        }

        row["Status"] = status;
        return row;
    }

    /// <summary>
    /// Writes only the measure columns that exist for this prefix, as set by MeasureMode.
    /// </summary>
    private static void SetMeasures(DataRow row, string prefix, IEnumerable<ComparisonFact> facts)
    {
        List<ComparisonFact> list = facts.ToList();
        if (row.Table.Columns.Contains(prefix + " Qty")) row[prefix + " Qty"] = list.Sum(f => f.Row.Qty);
        if (row.Table.Columns.Contains(prefix + " Amt")) row[prefix + " Amt"] = list.Sum(f => f.Row.Amount);
    }

    /// <summary>
    /// Writes the change and growth columns for one measure and returns a status. A zero previous
    /// value gives DBNull growth and "New" if latest is non-zero. A non-zero previous and zero
    /// latest give "Lost". Otherwise the status is "Growth", "Decline" or "Same".
    /// </summary>
    private static string SetChange(DataRow row, string measure, decimal previous, decimal latest)
    {
        row["Change " + measure] = latest - previous;
        row["Growth % " + measure] = previous == 0 ? DBNull.Value
            : Math.Round((latest - previous) * 100 / Math.Abs(previous), 2);
        if (previous == 0 && latest != 0) return "New";
        if (previous != 0 && latest == 0) return "Lost";
        return latest > previous ? "Growth" : latest < previous ? "Decline" : "Same";
    }

    /// <summary>
    /// A DBNull or missing value reads as 0, so uncosted or absent measures do not throw.
    /// </summary>
    private static decimal Value(DataRow row, string column) =>
        row[column] is decimal value ? value : 0m;

    private static void AddMeasureColumns(DataTable table, string prefix, bool qty, bool amount)
    {
        if (qty) table.Columns.Add(prefix + " Qty", typeof(decimal));
        if (amount) table.Columns.Add(prefix + " Amt", typeof(decimal));
    }

    private static void AddChangeColumns(DataTable table, string measure)
    {
        table.Columns.Add("Change " + measure, typeof(decimal)).AllowDBNull = true;
        table.Columns.Add("Growth % " + measure, typeof(decimal)).AllowDBNull = true;
    }

    /// <summary>
    /// The last grid row is the grand total whenever the grid has rows. Its per-year Amt values
    /// feed the amount lines, and no rows means zero amounts.
    /// </summary>
    private static List<ReportSummaryLine> BuildSummary(
        List<FinancialYearInfo> years,
        IReadOnlyDictionary<int, string> labels,
        YearComparisonOptions comparison,
        DateTime from,
        DateTime to,
        bool documentTotal,
        DataTable grid)
    {
        DataRow? total = grid.Rows.Count > 0 ? grid.Rows[^1] : null;
        var summaries = new List<ReportSummaryLine>
        {
            new()
            {
                Text = $"{comparison.PeriodMode}: {from:dd-MMM} to {to:dd-MMM} aligned in each FY · Rows: {comparison.RowDimension}"
            },
            new()
            {
                Text = "Amount basis: " + (documentTotal ? "bill net total" : "line net incl. GST") +
                       "; returns offset bills when both are selected."
            },
            new()
            {
                Text = $"Change and growth: {labels[years[^1].FinancialYearId]} vs {labels[years[^2].FinancialYearId]}."
            }
        };
        // The count subtracts the grand total row. Math.Max keeps it at 0 when the grid is empty.
        if (comparison.ActivityFilter != ComparisonActivityFilter.All)
            summaries.Add(new ReportSummaryLine
            {
            Text = $"{comparison.ActivityFilter} groups: {Math.Max(0, grid.Rows.Count - 1)}; totals reflect the selected groups."
            });
        if (comparison.MeasureMode != MonthwiseMeasureMode.QtyOnly)
            summaries.AddRange(years.Select(y => new ReportSummaryLine
            {
                Text = $"{labels[y.FinancialYearId]} Amt: ₹ {(total?[labels[y.FinancialYearId] + " Amt"] is decimal amount ? amount : 0m):N2}"
            }));
        if (comparison.IncludeProfit)
        {
            // The ExtendedProperties entry is missing when the grid has no rows, and it then
            // counts as zero.
            int unknown = grid.ExtendedProperties["UnknownReturnCount"] as int? ?? 0;
            summaries.Add(new ReportSummaryLine
            {
                Text = unknown > 0
                    ? $"Profit unavailable for groups with {unknown} uncosted historical return line(s); no current purchase rate substituted."
                    : "Profit uses historical invoice NPR cost and the current firm's Profit Report GST treatment."
            });
        }
        return summaries;
    }

    /// <summary>
    /// Month buckets run in fiscal order from April to March: i = 0 gives (3 % 12) + 1 = 4, and i =
    /// 9 gives 1, January. Quarter buckets are Q1 to Q4. Month labels come from the current
    /// culture's "MMM" format.
    /// </summary>
    private static IReadOnlyList<Bucket> Buckets(ComparisonBreakdown breakdown) => breakdown switch
    {
        ComparisonBreakdown.Quarter => Enumerable.Range(1, 4)
            .Select(i => new Bucket(i, $"Q{i}")).ToList(),
        ComparisonBreakdown.Month => Enumerable.Range(0, 12)
            .Select(i => new Bucket((i + 3) % 12 + 1, new DateTime(2000, (i + 3) % 12 + 1, 1).ToString("MMM"))).ToList(),
        _ => [new Bucket(0, "FY total")]
    };

    /// <summary>
    /// Fiscal quarters run Q1 April to June, Q2 July to September, Q3 October to December, and Q4
    /// January to March. With no breakdown every date maps to 0.
    /// </summary>
    private static int BucketKey(DateTime date, ComparisonBreakdown breakdown) => breakdown switch
    {
        ComparisonBreakdown.Quarter => date.Month switch { >= 4 and <= 6 => 1, >= 7 and <= 9 => 2, >= 10 and <= 12 => 3, _ => 4 },
        ComparisonBreakdown.Month => date.Month,
        _ => 0
    };

    /// <summary>
    /// For area, city, route and salesman rows the code is blanked and an empty name gets a
    /// fallback label. The key therefore depends only on id and name, and rows without a value
    /// still form their own group.
    /// </summary>
    private static RowKey Key(ComparisonAggregateRow f, MonthwiseRowDimension dimension) => dimension switch
    {
        MonthwiseRowDimension.Area => new(f.DimensionId, string.Empty, Empty(f.DimensionName, "(No Area)")),
        MonthwiseRowDimension.City => new(f.DimensionId, string.Empty, Empty(f.DimensionName, "(No City)")),
        MonthwiseRowDimension.Route => new(f.DimensionId, string.Empty, Empty(f.DimensionName, "(No Route)")),
        MonthwiseRowDimension.Salesman => new(f.DimensionId, string.Empty, Empty(f.DimensionName, "(No Salesman)")),
        _ => new(f.DimensionId, f.DimensionCode, f.DimensionName)
    };

    private static string Empty(string value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// Ties one aggregate or profit row to the FY it came from, so BuildRow can split facts into
    /// per-year columns.
    /// </summary>
    private sealed record ComparisonFact(int FinancialYearId, ComparisonAggregateRow Row);

    /// <summary>
    /// Dapper fills MonthStart through DimensionName, Qty and Amount from the aggregate query's
    /// aliases. Profit, ProfitSale and CostUnknown are set only on rows built from profit report
    /// detail.
    /// </summary>
    internal sealed class ComparisonAggregateRow
    {
        public DateTime MonthStart { get; set; }
        public int DimensionId { get; set; }
        public string DimensionCode { get; set; } = string.Empty;
        public string DimensionName { get; set; } = string.Empty;
        public decimal Qty { get; set; }
        public decimal Amount { get; set; }
        public decimal Profit { get; set; }
        public decimal ProfitSale { get; set; }
        public int CostUnknown { get; set; }
    }

    /// <summary>
    /// RouteId is filled from the party's RootId column.
    /// </summary>
    private sealed record PartyDimensions(
        int Id,
        int? AreaId,
        int? CityId,
        int? RouteId,
        int? SalesmanId);

    /// <summary>
    /// Must give the same id the SQL dimension columns give, or the profit facts will not line up
    /// with grid rows in BuildGrid. A party or division missing from the maps falls to 0, matching
    /// the SQL's COALESCE to 0.
    /// </summary>
    private static int ProfitDimensionId(
        ReportDisplayRow row,
        MonthwiseRowDimension dimension,
        IReadOnlyDictionary<int, PartyDimensions> parties,
        IReadOnlyDictionary<int, int> companyIds)
    {
        parties.TryGetValue(row.PartyId, out PartyDimensions? party);
        return dimension switch
        {
            MonthwiseRowDimension.Product => row.ProductId,
            MonthwiseRowDimension.Division => row.CompanyDivisionId,
            MonthwiseRowDimension.MainCompany => companyIds.GetValueOrDefault(row.CompanyDivisionId),
            MonthwiseRowDimension.Area => party?.AreaId ?? 0,
            MonthwiseRowDimension.City => party?.CityId ?? 0,
            MonthwiseRowDimension.Route => party?.RouteId ?? 0,
            MonthwiseRowDimension.Salesman => party?.SalesmanId ?? 0,
            _ => row.PartyId
        };
    }
    /// <summary>
    /// Groups grid rows. Because record structs compare by value, two facts fall into the same row
    /// only when id, code and name are all equal.
    /// </summary>
    private readonly record struct RowKey(int Id, string Code, string Name);
    /// <summary>
    /// Key is the value BucketKey returns for a date, and Label is the text shown in the Period
    /// column.
    /// </summary>
    private readonly record struct Bucket(int Key, string Label);
    /// <summary>
    /// Holds the multipliers for the return queries: -1 when returns should offset invoices of the
    /// same side in the run, otherwise 1.
    /// </summary>
    private sealed class Signs
    {
        public Signs(ReportRunOptions options)
        {
            SalesReturn = options.IncludeSales && options.IncludeSalesReturn ? -1m : 1m;
            PurchaseReturn = options.IncludePurchase && options.IncludePurchaseReturn ? -1m : 1m;
        }

        public decimal SalesReturn { get; }
        public decimal PurchaseReturn { get; }
    }

    /// <summary>
    /// For example, start 2024 and end 2025 give "FY 24-25". This text is also the prefix of every
    /// per-year column name.
    /// </summary>
    public static string Label(FinancialYearInfo year) =>
        $"FY {year.StartYear % 100:00}-{year.EndYear % 100:00}";

    /// <summary>
    /// When both dates are equal, the first argument is returned.
    /// </summary>
    private static DateTime Min(DateTime a, DateTime b) => a <= b ? a : b;
    private static DateTime Max(DateTime a, DateTime b) => a >= b ? a : b;

    /// <summary>
    /// Id holds an account, party or product id, or a negative head id from HeadFactId. Side groups
    /// and orders the rows, and Qty is used only for stock.
    /// </summary>
    private sealed record FinancialFact(
        int FinancialYearId,
        int Id,
        string Code,
        string Name,
        string Side,
        decimal Amount,
        decimal Qty);
}
