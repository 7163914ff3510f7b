/*
 * Builds a month-by-month report grid. It turns report options into query parameters, runs one
 * query per selected document type on a single open connection, and merges the returned fact rows
 * into one list. When the options select both a document type and its return, the return rows have
 * their quantity and amount negated so the two net against each other. The facts are then grouped
 * by the chosen row dimension into a DataTable with per-month Qty/Amt columns, row totals and a
 * grand-total row, and are returned with summary text lines.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Npgsql;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public sealed class MonthwiseReportBuilder
{
    private readonly DapperReportConnectionFactory _connectionFactory;

    public MonthwiseReportBuilder(DapperReportConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns the grid, the summary lines and the row dimension and measure mode that shaped them.
    /// </summary>
    public async Task<MonthwiseReportResult> BuildAsync(ReportRunOptions options, FinancialYearReportScope fyScope)
    {
        var parameters = ReportFilterBuilder.Build(options, fyScope);
        // A null Monthwise section falls back to default monthwise options rather than failing.
        var monthwise = options.Monthwise ?? new MonthwiseReportOptions();
        // Challans are queried when either the monthwise flag or the pending-challan option asks
        // for them.
        var includeChallan =
            monthwise.IncludeChallanDocuments || PendingChallanReportHelper.IsIncludePendingChallan(options);

        // With no entry types selected, no connection is opened; the grid still gets its month
        // columns but has no data rows and no grand total.
        if (!parameters.IncludeSales && !parameters.IncludeSalesReturn &&
            !parameters.IncludePurchase && !parameters.IncludePurchaseReturn)
        {
            var empty = EnumerateMonths(parameters.FromDate, parameters.ToDate).ToList();
            return new MonthwiseReportResult
            {
                GridData = BuildGrid(new List<MonthwiseFactRow>(), empty, monthwise),
                Summary = new List<ReportSummaryLine>
                {
                    new() { Text = "No entry types selected." }
                },
                RowDimension = monthwise.RowDimension,
                MeasureMode = monthwise.MeasureMode
            };
        }

        var facts = new List<MonthwiseFactRow>();
        // One connection serves every query below and is disposed when the method returns.
        await using var connection = _connectionFactory.CreateConnection();
        await connection.OpenAsync();

        var sign = new SignContext(options);
        // The same amount basis goes to every query and is reported again in the summary, so the
        // two stay consistent.
        var useDocumentTotal = MonthwiseAmountBasis.UsesDocumentTotal(monthwise.RowDimension);

        if (parameters.IncludeSales)
        {
            var (sql, dp) = MonthwiseReportSqlBuilder.BuildSalesInvoiceQuery(parameters, true, useDocumentTotal);
            facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.SalesSign));
        }

        if (parameters.IncludeSalesReturn)
        {
            var (sql, dp) = MonthwiseReportSqlBuilder.BuildSalesReturnQuery(parameters, useDocumentTotal);
            facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.SalesReturnSign));
        }

        if (parameters.IncludePurchase)
        {
            var (sql, dp) = MonthwiseReportSqlBuilder.BuildPurchaseInvoiceQuery(parameters, true, useDocumentTotal);
            facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.PurchaseSign));
        }

        if (parameters.IncludePurchaseReturn)
        {
            var (sql, dp) = MonthwiseReportSqlBuilder.BuildPurchaseReturnQuery(parameters, useDocumentTotal);
            facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.PurchaseReturnSign));
        }

        // Only sales and purchase challans exist here; they reuse the invoice signs, so they are
        // never negated.
        if (includeChallan)
        {
            if (parameters.IncludeSales)
            {
                var (sql, dp) = MonthwiseReportSqlBuilder.BuildSalesChallanQuery(parameters, useDocumentTotal);
                facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.SalesSign));
            }

            if (parameters.IncludePurchase)
            {
                var (sql, dp) = MonthwiseReportSqlBuilder.BuildPurchaseChallanQuery(parameters, useDocumentTotal);
                facts.AddRange(await QueryFactsAsync(connection, sql, dp, sign.PurchaseSign));
            }
        }

        var months = EnumerateMonths(parameters.FromDate, parameters.ToDate).ToList();
        var grid = BuildGrid(facts, months, monthwise);
        var summary = BuildSummary(facts, months, monthwise, parameters);

        return new MonthwiseReportResult
        {
            GridData = grid,
            Summary = summary,
            RowDimension = monthwise.RowDimension,
            MeasureMode = monthwise.MeasureMode
        };
    }

    /// <summary>
    /// Runs one query and maps each result row to a fact. When the sign is 1 the rows come back
    /// untouched; otherwise each row is changed in place, e.g. sign -1 turns Qty 5, Amount 200 into
    /// -5, -200.
    /// </summary>
    private static async Task<List<MonthwiseFactRow>> QueryFactsAsync(
        System.Data.Common.DbConnection connection,
        string sql,
        DynamicParameters parameters,
        decimal sign)
    {
        var rows = (await connection.QueryAsync<MonthwiseFactRow>(sql, parameters)).ToList();
        if (sign == 1m)
            return rows;

        foreach (var row in rows)
        {
            row.Qty *= sign;
            row.Amount *= sign;
        }

        return rows;
    }

    private static DataTable BuildGrid(
        List<MonthwiseFactRow> facts,
        List<DateTime> months,
        MonthwiseReportOptions monthwise)
    {
        var table = new DataTable();
        table.Columns.Add("Code", typeof(string));
        table.Columns.Add("Name", typeof(string));

        // AmountOnly hides the Qty columns and QtyOnly hides the Amt columns; any other mode shows
        // both.
        var showQty = monthwise.MeasureMode != MonthwiseMeasureMode.AmountOnly;
        var showAmt = monthwise.MeasureMode != MonthwiseMeasureMode.QtyOnly;

        foreach (var month in months)
        {
            // Labels use a three-letter month and two-digit year under the invariant culture, so
            // column names do not depend on the machine's locale; the same label is rebuilt below
            // to address the cells.
            var label = month.ToString("MMM-yy", CultureInfo.InvariantCulture);
            if (showQty)
                table.Columns.Add($"{label} Qty", typeof(decimal));
            if (showAmt)
                table.Columns.Add($"{label} Amt", typeof(decimal));
        }

        if (showQty)
            table.Columns.Add("Total Qty", typeof(decimal));
        if (showAmt)
            table.Columns.Add("Total Amt", typeof(decimal));

        // RowKey equality compares Id, Code and Name together. Groups with Id 0 and a blank name
        // are dropped, and rows are sorted by name ignoring case.
        var groups = facts
            .GroupBy(f => ResolveRowKey(f, monthwise.RowDimension))
            .Where(g => g.Key.Id > 0 || !string.IsNullOrWhiteSpace(g.Key.Name))
            .OrderBy(g => g.Key.Name, StringComparer.OrdinalIgnoreCase);

        foreach (var group in groups)
        {
            var row = table.NewRow();
            row["Code"] = group.Key.Code;
            row["Name"] = group.Key.Name;

            decimal rowQty = 0;
            decimal rowAmt = 0;

            foreach (var month in months)
            {
                var label = month.ToString("MMM-yy", CultureInfo.InvariantCulture);
                // Facts match a month by year and month only, so any day within the month counts;
                // a month with no facts shows 0.
                var bucket = group.Where(f =>
                    f.MonthStart.Year == month.Year && f.MonthStart.Month == month.Month);
                var qty = bucket.Sum(f => f.Qty);
                var amt = bucket.Sum(f => f.Amount);

                if (showQty)
                    row[$"{label} Qty"] = qty;
                if (showAmt)
                    row[$"{label} Amt"] = amt;

                // Row totals accumulate both measures even when a measure's columns are hidden;
                // only the cell writes depend on the mode.
                rowQty += qty;
                rowAmt += amt;
            }

            if (showQty)
                row["Total Qty"] = rowQty;
            if (showAmt)
                row["Total Amt"] = rowAmt;

            table.Rows.Add(row);
        }

        // The grand-total row is added only when at least one data row exists. It sums every fact,
        // including any whose group was dropped by the filter above, so it can differ from the sum
        // of the visible rows.
        if (table.Rows.Count > 0)
        {
            var grand = table.NewRow();
            grand["Code"] = string.Empty;
            grand["Name"] = "GRAND TOTAL";

            foreach (var month in months)
            {
                var label = month.ToString("MMM-yy", CultureInfo.InvariantCulture);
                var bucket = facts.Where(f =>
                    f.MonthStart.Year == month.Year && f.MonthStart.Month == month.Month);
                if (showQty)
                    grand[$"{label} Qty"] = bucket.Sum(f => f.Qty);
                if (showAmt)
                    grand[$"{label} Amt"] = bucket.Sum(f => f.Amount);
            }

            if (showQty)
                grand["Total Qty"] = facts.Sum(f => f.Qty);
            if (showAmt)
                grand["Total Amt"] = facts.Sum(f => f.Amount);

            table.Rows.Add(grand);
        }

        return table;
    }

    /// <summary>
    /// The Rows count groups all facts without the Id/name filter used by the grid, so it can be
    /// larger than the grid's data row count.
    /// </summary>
    private static List<ReportSummaryLine> BuildSummary(
        List<MonthwiseFactRow> facts,
        List<DateTime> months,
        MonthwiseReportOptions monthwise,
        ReportQueryParameters parameters)
    {
        // The basis text follows the same test that chose the amount basis for the queries.
        var basis = MonthwiseAmountBasis.UsesDocumentTotal(monthwise.RowDimension)
            ? "bill NetTotal"
            : "line net (after disc + GST)";

        var lines = new List<ReportSummaryLine>
        {
            new()
            {
                Text =
                    $"Row: {monthwise.RowDimension} · {parameters.FromDate:dd-MMM-yyyy} to {parameters.ToDate:dd-MMM-yyyy}"
            },
            new() { Text = $"Amount basis: {basis}" },
            new()
            {
                Text =
                    $"Rows: {facts.GroupBy(f => ResolveRowKey(f, monthwise.RowDimension)).Count()} · Months: {months.Count}"
            }
        };

        if (monthwise.MeasureMode != MonthwiseMeasureMode.AmountOnly)
            lines.Add(new ReportSummaryLine { Text = $"Total Qty: {facts.Sum(f => f.Qty):N2}" });

        if (monthwise.MeasureMode != MonthwiseMeasureMode.QtyOnly)
            lines.Add(new ReportSummaryLine { Text = $"Total Amt: {facts.Sum(f => f.Amount):N2}" });

        return lines;
    }

    /// <summary>
    /// Area, City, Route and Salesman carry no code. A blank name becomes a placeholder such as
    /// "(No Area)", which keeps those rows past the grid filter even when the Id is 0. Unrecognised
    /// dimensions fall back to Party.
    /// </summary>
    private static RowKey ResolveRowKey(MonthwiseFactRow fact, MonthwiseRowDimension dimension)
    {
        return dimension switch
        {
            MonthwiseRowDimension.Party => new RowKey(fact.PartyId, fact.PartyCode, fact.PartyName),
            MonthwiseRowDimension.Product => new RowKey(fact.ProductId, fact.ProductCode, fact.ProductName),
            MonthwiseRowDimension.Division => new RowKey(fact.DivisionId, fact.DivisionCode, fact.DivisionName),
            MonthwiseRowDimension.MainCompany => new RowKey(
                fact.MainCompanyId,
                fact.MainCompanyCode,
                fact.MainCompanyName),
            MonthwiseRowDimension.Area => new RowKey(fact.AreaId, string.Empty, string.IsNullOrWhiteSpace(fact.AreaName) ? "(No Area)" : fact.AreaName),
            MonthwiseRowDimension.City => new RowKey(fact.CityId, string.Empty, string.IsNullOrWhiteSpace(fact.CityName) ? "(No City)" : fact.CityName),
            MonthwiseRowDimension.Route => new RowKey(fact.RouteId, string.Empty, string.IsNullOrWhiteSpace(fact.RouteName) ? "(No Route)" : fact.RouteName),
            MonthwiseRowDimension.Salesman => new RowKey(
                fact.SalesmanId,
                string.Empty,
                string.IsNullOrWhiteSpace(fact.SalesmanName) ? "(No Salesman)" : fact.SalesmanName),
            _ => new RowKey(fact.PartyId, fact.PartyCode, fact.PartyName)
        };
    }

    /// <summary>
    /// Both ends are moved to the first of their month and the range is inclusive: from the 15th of
    /// one month to the 3rd of the month two later yields three months. A start after the end
    /// yields none.
    /// </summary>
    private static IEnumerable<DateTime> EnumerateMonths(DateTime from, DateTime to)
    {
        var cursor = new DateTime(from.Year, from.Month, 1);
        var end = new DateTime(to.Year, to.Month, 1);
        while (cursor <= end)
        {
            yield return cursor;
            cursor = cursor.AddMonths(1);
        }
    }

    /// <summary>
    /// Grouping key for one grid row.
    /// </summary>
    private readonly record struct RowKey(int Id, string Code, string Name);

    /// <summary>
    /// Holds the multipliers applied to each document type's facts. Invoices always keep sign 1.
    /// </summary>
    private sealed class SignContext
    {
        public decimal SalesSign { get; }
        public decimal SalesReturnSign { get; }
        public decimal PurchaseSign { get; }
        public decimal PurchaseReturnSign { get; }

        public SignContext(ReportRunOptions options)
        {
            // The sign choice reads the raw options, not the built query parameters.
            var selectedReciprocal = options.IncludeSales && options.IncludeSalesReturn;
            var selectedPurchaseReciprocal = options.IncludePurchase && options.IncludePurchaseReturn;

            SalesSign = 1m;
            // A return is negated only when its matching invoice type is also selected; a return
            // shown alone stays positive.
            SalesReturnSign = selectedReciprocal ? -1m : 1m;
            PurchaseSign = 1m;
            PurchaseReturnSign = selectedPurchaseReciprocal ? -1m : 1m;
        }
    }
}
