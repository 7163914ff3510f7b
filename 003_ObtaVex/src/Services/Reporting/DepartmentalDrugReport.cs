/*
 * Builds departmental drug registers, each named by a string key made from a drug kind and a side
 * (sale, purchase or stock). RunAsync parses the key and builds the filter parameters. It runs one
 * or two PostgreSQL queries through Dapper and maps their rows to ReportDisplayRow, then numbers
 * the rows and totals the quantity. Each query is a fixed SELECT text with a WHERE clause appended
 * for date, party, series, product, company and the kind's classification predicate. Return
 * documents carry negated quantities, so register totals are net. The same key and column tables
 * feed RegisterCatalog, RegisterOptions and ColumnOptions, so the catalogue, option profiles and
 * column picker match the query output.
 */
using Dapper;

using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using System.Data;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Departmental Schedule / NRx movement registers for pharmacy clients.
/// Display registers only — no stock movement or accounting posts.
/// </summary>
public static class DepartmentalDrugReport
{
    /// <summary>
    /// Every kind-and-side key in kind-major order, computed once when the type is first used. Key
    /// throws for a kind it has no case for, so a new enum value needs a Key case or this
    /// initialiser fails.
    /// </summary>
    public static IReadOnlyList<string> AllKeys { get; } = BuildKeys();

    /// <summary>
    /// Dapper fills this row by matching each SQL column alias to a property name. A property with
    /// no matching alias in a query keeps its default. For example, the stock query selects no
    /// City, PhoneAll, PatientPlace or PatientMobile.
    /// </summary>
    private sealed class DepartmentalDrugSqlRow
    {
        public int DocumentId { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string? DocumentNo { get; set; }
        public string? EntryType { get; set; }
        public int PartyId { get; set; }
        public string? PartyName { get; set; }
        public string? PartyAddress { get; set; }
        public string? DrugLicenseNo { get; set; }
        public string? City { get; set; }
        public string? PhoneAll { get; set; }
        public string? DoctorName { get; set; }
        public string? PatientName { get; set; }
        public string? PatientPlace { get; set; }
        public string? PatientMobile { get; set; }
        public int ProductId { get; set; }
        public string? ProductName { get; set; }
        public string? Pack { get; set; }
        public string? BatchNo { get; set; }
        public DateTime? ExpiryDate { get; set; }
        /// <summary>
        /// Signed: the return queries negate it, so summing a register nets returns against sales
        /// or purchases. For example, 10 sold and 3 returned sum to 7.
        /// </summary>
        public decimal Qty { get; set; }
        public decimal FreeQty { get; set; }
        public string? CompanyName { get; set; }
        /// <summary>
        /// 0 when the product has no company division, because every select wraps the division id
        /// in COALESCE.
        /// </summary>
        public int CompanyDivisionId { get; set; }
        /// <summary>
        /// The line number within the source document, used only as the last sort key. Stock rows
        /// set it to 0.
        /// </summary>
        public int SourceLineNo { get; set; }
    }

    private const string PartyAddressSql =
        """
        concat_ws(', ',
            CASE
                WHEN btrim(coalesce(p."AddressLine1", '')) <> ''
                  OR btrim(coalesce(p."AddressLine2", '')) <> ''
                  OR btrim(coalesce(p."AddressLine3", '')) <> ''
                THEN concat_ws(', ',
                    NULLIF(btrim(p."AddressLine1"), ''),
                    NULLIF(btrim(p."AddressLine2"), ''),
                    NULLIF(btrim(p."AddressLine3"), ''))
                ELSE NULLIF(btrim(p."Address"), '')
            END,
            NULLIF(btrim(c."Name"), ''),
            NULLIF(btrim(p."PinCode"), ''))
        """;

    /// <summary>
    /// Joins the two licence numbers with ' / ', dropping a blank one. Only the first present gives
    /// just that number. Both blank gives an empty string, because concat_ws with only NULL
    /// arguments returns empty text rather than NULL.
    /// </summary>
    private const string DrugLicenseSql =
        """
        concat_ws(' / ',
            NULLIF(btrim(p."DrugLicenseNumber"), ''),
            NULLIF(btrim(p."DrugLicenseNumber2"), ''))
        """;

    // The place is the city, falling back to address line 1, then to the address.
    private const string PartyPlaceSql =
        """
        COALESCE(
            NULLIF(btrim(c."Name"), ''),
            NULLIF(btrim(p."AddressLine1"), ''),
            NULLIF(btrim(p."Address"), ''))
        """;

    /// <summary>
    /// First non-blank of Mobile, Phone and Phone1, checked in that order. When all three are blank
    /// the result is NULL.
    /// </summary>
    private const string PartyMobileSql =
        """
        COALESCE(
            NULLIF(btrim(p."Mobile"), ''),
            NULLIF(btrim(p."Phone"), ''),
            NULLIF(btrim(p."Phone1"), ''))
        """;

    /// <summary>
    /// The same three joins appear inline in each select below. The pr alias is the one
    /// AppendProductCompany filters on, so any join text must keep the pr, sch and cd aliases.
    /// </summary>
    private const string ProductJoins =
        """
        INNER JOIN master."Products" pr ON pr."Id" = i."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// Sales invoice lines, including return lines booked inside an invoice. Those lines are
    /// labelled 'Sales Return' and their quantities are negated, so a mixed bill nets. The text
    /// ends after its joins, and the builder appends a WHERE clause directly, so that clause must
    /// start with the WHERE keyword.
    /// </summary>
    private const string SalesSelect = $"""
        SELECT
            si."Id" AS DocumentId,
            si."InvoiceDate" AS DocumentDate,
            si."InvoiceNo" AS DocumentNo,
            CASE WHEN i."IsReturnLine" = 1 THEN 'Sales Return' ELSE 'Sale' END AS EntryType,
            si."PartyId" AS PartyId,
            p."Name" AS PartyName,
            {PartyAddressSql} AS PartyAddress,
            {DrugLicenseSql} AS DrugLicenseNo,
            si."DoctorName" AS DoctorName,
            si."PatientName" AS PatientName,
            si."PatientPlace" AS PatientPlace,
            si."PatientMobile" AS PatientMobile,
            {PartyPlaceSql} AS City,
            {PartyMobileSql} AS PhoneAll,
            pr."Id" AS ProductId,
            pr."ItemName" AS ProductName,
            pr."Pack" AS Pack,
            i."BatchNo" AS BatchNo,
            i."ExpiryDate" AS ExpiryDate,
            CASE WHEN i."IsReturnLine" = 1 THEN -i."Qty" ELSE i."Qty" END AS Qty,
            CASE WHEN i."IsReturnLine" = 1 THEN -i."FreeQty" ELSE i."FreeQty" END AS FreeQty,
            cd."Name" AS CompanyName,
            COALESCE(cd."Id", 0) AS CompanyDivisionId,
            i."LineNo" AS SourceLineNo
        FROM transactions."SalesInvoiceItems" i
        INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
        INNER JOIN master."Parties" p ON p."Id" = si."PartyId"
        LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
        INNER JOIN master."Products" pr ON pr."Id" = i."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// Sales-return credit notes. Every line is a return, so the type is fixed and both quantities
    /// are always negated. BuildSalesReturnSql supplies the WHERE that restricts the notes to sales
    /// returns.
    /// </summary>
    private const string SalesReturnSelect = $"""
        SELECT
            cn."Id" AS DocumentId,
            cn."NoteDate" AS DocumentDate,
            cn."NoteNo" AS DocumentNo,
            'Sales Return' AS EntryType,
            cn."PartyId" AS PartyId,
            p."Name" AS PartyName,
            {PartyAddressSql} AS PartyAddress,
            {DrugLicenseSql} AS DrugLicenseNo,
            cn."DoctorName" AS DoctorName,
            cn."PatientName" AS PatientName,
            cn."PatientPlace" AS PatientPlace,
            cn."PatientMobile" AS PatientMobile,
            {PartyPlaceSql} AS City,
            {PartyMobileSql} AS PhoneAll,
            pr."Id" AS ProductId,
            pr."ItemName" AS ProductName,
            pr."Pack" AS Pack,
            i."BatchNo" AS BatchNo,
            i."ExpiryDate" AS ExpiryDate,
            -i."Qty" AS Qty,
            -i."FreeQty" AS FreeQty,
            cd."Name" AS CompanyName,
            COALESCE(cd."Id", 0) AS CompanyDivisionId,
            i."LineNo" AS SourceLineNo
        FROM transactions."CreditNoteItems" i
        INNER JOIN transactions."CreditNotes" cn ON cn."Id" = i."CreditNoteId"
        INNER JOIN master."Parties" p ON p."Id" = cn."PartyId"
        LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
        INNER JOIN master."Products" pr ON pr."Id" = i."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// Purchase invoice lines with positive quantities. Doctor and patient fields do not apply to
    /// purchases, so they come back as typed NULL text and map to null.
    /// </summary>
    private const string PurchaseSelect = $"""
        SELECT
            pi."Id" AS DocumentId,
            pi."InvoiceDate" AS DocumentDate,
            pi."InvoiceNo" AS DocumentNo,
            'Purchase' AS EntryType,
            pi."PartyId" AS PartyId,
            p."Name" AS PartyName,
            {PartyAddressSql} AS PartyAddress,
            {DrugLicenseSql} AS DrugLicenseNo,
            NULL::text AS DoctorName,
            NULL::text AS PatientName,
            NULL::text AS PatientPlace,
            NULL::text AS PatientMobile,
            {PartyPlaceSql} AS City,
            {PartyMobileSql} AS PhoneAll,
            pr."Id" AS ProductId,
            pr."ItemName" AS ProductName,
            pr."Pack" AS Pack,
            i."BatchNo" AS BatchNo,
            i."ExpiryDate" AS ExpiryDate,
            i."Qty" AS Qty,
            i."FreeQty" AS FreeQty,
            cd."Name" AS CompanyName,
            COALESCE(cd."Id", 0) AS CompanyDivisionId,
            i."LineNo" AS SourceLineNo
        FROM transactions."PurchaseInvoiceItems" i
        INNER JOIN transactions."PurchaseInvoices" pi ON pi."Id" = i."PurchaseInvoiceId"
        INNER JOIN master."Parties" p ON p."Id" = pi."PartyId"
        LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
        INNER JOIN master."Products" pr ON pr."Id" = i."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// Purchase-return debit notes, with quantities negated so they subtract from purchases in the
    /// register total.
    /// </summary>
    private const string PurchaseReturnSelect = $"""
        SELECT
            dn."Id" AS DocumentId,
            dn."NoteDate" AS DocumentDate,
            dn."NoteNo" AS DocumentNo,
            'Purchase Return' AS EntryType,
            dn."PartyId" AS PartyId,
            p."Name" AS PartyName,
            {PartyAddressSql} AS PartyAddress,
            {DrugLicenseSql} AS DrugLicenseNo,
            NULL::text AS DoctorName,
            NULL::text AS PatientName,
            NULL::text AS PatientPlace,
            NULL::text AS PatientMobile,
            {PartyPlaceSql} AS City,
            {PartyMobileSql} AS PhoneAll,
            pr."Id" AS ProductId,
            pr."ItemName" AS ProductName,
            pr."Pack" AS Pack,
            i."BatchNo" AS BatchNo,
            i."ExpiryDate" AS ExpiryDate,
            -i."Qty" AS Qty,
            -i."FreeQty" AS FreeQty,
            cd."Name" AS CompanyName,
            COALESCE(cd."Id", 0) AS CompanyDivisionId,
            i."LineNo" AS SourceLineNo
        FROM transactions."DebitNoteItems" i
        INNER JOIN transactions."DebitNotes" dn ON dn."Id" = i."DebitNoteId"
        INNER JOIN master."Parties" p ON p."Id" = dn."PartyId"
        LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
        INNER JOIN master."Products" pr ON pr."Id" = i."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// One row per stock batch, carrying its closing balances in the Qty and FreeQty aliases;
    /// ToStockDisplay moves them into the closing columns. Document and party fields are constants
    /// or NULL because a batch has no document. No date condition is applied, so the quantities are
    /// current closing figures, not figures as of a date.
    /// </summary>
    private const string StockSelect = $"""
        SELECT
            0 AS DocumentId,
            NULL::timestamp AS DocumentDate,
            NULL::text AS DocumentNo,
            NULL::text AS EntryType,
            0 AS PartyId,
            NULL::text AS PartyName,
            NULL::text AS PartyAddress,
            NULL::text AS DrugLicenseNo,
            NULL::text AS DoctorName,
            NULL::text AS PatientName,
            pr."Id" AS ProductId,
            pr."ItemName" AS ProductName,
            pr."Pack" AS Pack,
            sb."BatchNo" AS BatchNo,
            sb."ExpiryDate" AS ExpiryDate,
            sb."ClosingQty" AS Qty,
            sb."ClosingFreeQty" AS FreeQty,
            cd."Name" AS CompanyName,
            COALESCE(cd."Id", 0) AS CompanyDivisionId,
            0 AS SourceLineNo
        FROM transactions."StockBatches" sb
        INNER JOIN master."Products" pr ON pr."Id" = sb."ProductId"
        LEFT JOIN master."DrugSchedules" sch ON sch."Id" = pr."DrugScheduleId"
        LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
        """;

    /// <summary>
    /// Key matching is case-insensitive, so any casing of a registered key is accepted; null or
    /// blank keys are rejected.
    /// </summary>
    public static bool Handles(string? reportKey) => TryParse(reportKey, out _, out _);

    public static bool IsSale(string? reportKey)
        => TryParse(reportKey, out var _, out var side) && side == DepartmentalDrugSide.Sale;

    public static bool IsPurchase(string? reportKey)
        => TryParse(reportKey, out var _, out var side) && side == DepartmentalDrugSide.Purchase;

    /// <summary>
    /// Registers one catalogue entry for each kind and side pair, using its key, title, the
    /// 'Departmental' group and a date-range filter. The columns come from the retail flag as it
    /// stands when this runs.
    /// </summary>
    public static void RegisterCatalog(
        Action<string, string, string, ReportFilterKind, IReadOnlyList<ReportColumnDefinition>> register)
    {
        foreach (DepartmentalDrugKind kind in Enum.GetValues<DepartmentalDrugKind>())
        foreach (DepartmentalDrugSide side in Enum.GetValues<DepartmentalDrugSide>())
        {
            register(
                Key(kind, side),
                Title(kind, side),
                "Departmental",
                ReportFilterKind.DateRange,
                Columns(kind, side).Select(ToDefinition).ToList());
        }
    }

    /// <summary>
    /// Writes through the indexer, so an existing profile with the same key is replaced rather than
    /// causing an error.
    /// </summary>
    public static void RegisterOptions(IDictionary<string, ReportOptionProfile> profiles)
    {
        foreach (DepartmentalDrugKind kind in Enum.GetValues<DepartmentalDrugKind>())
        foreach (DepartmentalDrugSide side in Enum.GetValues<DepartmentalDrugSide>())
        {
            // Stock has no documents or parties, so it offers neither party scope nor the
            // stock-only-documents option. Entry-type choices follow the side: sale types only for
            // sale, purchase types only for purchase.
            bool partyScope = side != DepartmentalDrugSide.Stock;
            profiles[Key(kind, side)] = new ReportOptionProfile
            {
                SupportsDateRange = true,
                SupportsPartyScope = partyScope,
                SupportsProductFilter = true,
                SupportsCompanyFilter = true,
                SupportsSaleEntryTypes = side == DepartmentalDrugSide.Sale,
                SupportsPurchaseEntryTypes = side == DepartmentalDrugSide.Purchase,
                SupportsIncludeStockOnlyDocuments = partyScope,
                DefaultColumns = Columns(kind, side)
                    .Select(ToOption)
                    .ToList(),
            };
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown key, and also when services is null or
    /// provides no IDatabaseManager. That manager is used only to resolve the financial-year scope
    /// passed to ReportFilterBuilder.
    /// </summary>
    public static async Task<ReportScreenResult> RunAsync(
        string reportKey,
        ReportRunOptions options,
        IServiceProvider? services)
    {
        if (!TryParse(reportKey, out var kind, out var side))
            throw new InvalidOperationException($"Unknown departmental report '{reportKey}'.");

        var dbManager = services?.GetService<IDatabaseManager>()
            ?? throw new InvalidOperationException("Database manager is required for departmental reports.");

        var query = ReportFilterBuilder.Build(options, FinancialYearReportScope.Resolve(dbManager));

        List<ReportDisplayRow> rows = side == DepartmentalDrugSide.Stock
            ? await LoadStockAsync(kind, query)
            : await LoadMovementAsync(kind, side, query);

        // Line numbers run from 1 in the sorted order produced by the loaders. The row objects are
        // updated in place, and then collected into a new list.
        var numbered = new List<ReportDisplayRow>(rows.Count);
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            row.LineNo = i + 1;
            numbered.Add(row);
        }

        // Stock rows keep their quantity in ClosingQty and have Qty zeroed, so each side must sum
        // a different field. Movement totals are net of returns because return quantities are
        // negative.
        var qtyTotal = side == DepartmentalDrugSide.Stock
            ? numbered.Sum(r => r.ClosingQty)
            : numbered.Sum(r => r.Qty);

        var title = Title(kind, side);

        return new ReportScreenResult
        {
            Items = numbered,
            ExportData = numbered,
            ExportSheetName = title,
            DrillHint = side == DepartmentalDrugSide.Stock
                ? "Double-click a batch to open the item movement. This report does not post stock or accounts."
                : "Double-click a line to open the bill. This register does not post stock or accounts.",
            Summary = new List<ReportSummaryLine>
            {
                new() { Text = DepartmentalDrugClassification.Summary(kind, side) },
                new() { Text = $"Rows: {numbered.Count}    Qty: {qtyTotal:N2}" },
            },
        };
    }

    /// <summary>
    /// Both queries share one connection and run one after the other. Their rows are merged and
    /// sorted in memory, so their order from the database does not matter. If no include flag is
    /// set, no query runs and the list is empty.
    /// </summary>
    private static async Task<List<ReportDisplayRow>> LoadMovementAsync(
        DepartmentalDrugKind kind,
        DepartmentalDrugSide side,
        ReportQueryParameters query)
    {
        var rows = new List<DepartmentalDrugSqlRow>();
        await using var connection = new DapperReportConnectionFactory().CreateConnection();
        await connection.OpenAsync();

        if (side == DepartmentalDrugSide.Sale)
        {
            // The invoice query also covers return lines inside invoices, so it runs when either
            // flag is set. BuildSalesSql then narrows it to the lines that match the flags.
            if (query.IncludeSales || query.IncludeSalesReturn)
            {
                var (salesSql, salesParameters) = BuildSalesSql(kind, query);
                rows.AddRange(await connection.QueryAsync<DepartmentalDrugSqlRow>(salesSql, salesParameters));
            }

            // Credit-note returns are a separate source, queried only when returns are wanted.
            if (query.IncludeSalesReturn)
            {
                var (returnSql, returnParameters) = BuildSalesReturnSql(kind, query);
                rows.AddRange(await connection.QueryAsync<DepartmentalDrugSqlRow>(returnSql, returnParameters));
            }
        }
        else
        {
            if (query.IncludePurchase)
            {
                var (purchaseSql, purchaseParameters) = BuildPurchaseSql(kind, query);
                rows.AddRange(await connection.QueryAsync<DepartmentalDrugSqlRow>(purchaseSql, purchaseParameters));
            }

            if (query.IncludePurchaseReturn)
            {
                var (returnSql, returnParameters) = BuildPurchaseReturnSql(kind, query);
                rows.AddRange(await connection.QueryAsync<DepartmentalDrugSqlRow>(returnSql, returnParameters));
            }
        }

        // Rows without a date sort first. DocumentNo compares as text, not as a number, so 'INV10'
        // sorts before 'INV9'. SourceLineNo keeps lines of one bill in entry order.
        return rows
            .OrderBy(r => r.DocumentDate)
            .ThenBy(r => r.DocumentNo)
            .ThenBy(r => r.SourceLineNo)
            .Select(ToDisplay)
            .ToList();
    }

    private static async Task<List<ReportDisplayRow>> LoadStockAsync(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        var (sql, parameters) = BuildStockSql(kind, query);
        await using var connection = new DapperReportConnectionFactory().CreateConnection();
        await connection.OpenAsync();
        var rows = await connection.QueryAsync<DepartmentalDrugSqlRow>(sql, parameters);
        // Stock rows sort by product name, then batch. They take their line numbers later in
        // RunAsync.
        return rows
            .OrderBy(r => r.ProductName)
            .ThenBy(r => r.BatchNo)
            .Select(ToStockDisplay)
            .ToList();
    }

    private static (string Sql, DynamicParameters Parameters) BuildSalesSql(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        // The base parameters come from SalesRegisterSqlBuilder. The appended text uses
        // @FinancialYearId, so it relies on that parameter being among them whenever
        // FinancialYearId is set.
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(query);
        var where = SalesRegisterSqlBuilder.BuildDateWhereClause(
            query,
            parameters,
            "si.\"InvoiceDate\"",
            "si.\"PartyId\"",
            "si.\"FinancialYearId\"");

        // Restricts the item lines, not only the invoice header, to the chosen financial year.
        if (query.FinancialYearId.HasValue)
            where.Append(""" AND i."FinancialYearId" = @FinancialYearId""");

        // With only sales wanted, return lines are excluded, and a NULL flag counts as a normal
        // sale. With only returns wanted, just flagged lines remain. With both wanted, no
        // condition is added. RunAsync never reaches here with neither flag set.
        if (query.IncludeSales && !query.IncludeSalesReturn)
            where.Append(""" AND COALESCE(i."IsReturnLine", 0) <> 1""");
        else if (!query.IncludeSales && query.IncludeSalesReturn)
            where.Append(""" AND i."IsReturnLine" = 1""");

        // The classification predicate is appended last, after a literal AND. So whatever comes
        // before it must already form a WHERE clause, and the predicate must be a single boolean
        // condition.
        SeriesDocumentChoice.AppendInvoice(where, "si.\"DocumentSeriesId\"", query.SeriesChoice);
        AppendProductCompany(query, parameters, where);
        where.Append(" AND ");
        where.Append(DepartmentalDrugClassification.SqlPredicate(kind));

        var sql = new System.Text.StringBuilder(SalesSelect);
        sql.Append(where);
        return (sql.ToString(), parameters);
    }

    private static (string Sql, DynamicParameters Parameters) BuildSalesReturnSql(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        // This builds its own WHERE rather than using BuildDateWhereClause. It uses @FromDate and
        // @ToDate, which must come from the base parameters. Unlike invoices, credit notes get no
        // series or item-level financial-year filter here.
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(query);
        var where = new System.Text.StringBuilder();
        where.Append(""" WHERE cn."IsSalesReturn" = TRUE""");
        where.Append(""" AND cn."NoteDate" >= @FromDate AND cn."NoteDate" <= @ToDate""");
        // Adds the financial-year date bounds on the note date, on top of the report's From and To
        // range.
        SalesRegisterSqlBuilder.AppendFyDateBounds(query, where, "cn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(query, parameters, where, "cn.\"PartyId\"");
        AppendProductCompany(query, parameters, where);
        where.Append(" AND ");
        where.Append(DepartmentalDrugClassification.SqlPredicate(kind));

        var sql = new System.Text.StringBuilder(SalesReturnSelect);
        sql.Append(where);
        return (sql.ToString(), parameters);
    }

    private static (string Sql, DynamicParameters Parameters) BuildPurchaseSql(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        // Same flow as BuildSalesSql, except that purchase invoices have no return-line split.
        // Purchase returns come only from debit notes.
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(query);
        var where = SalesRegisterSqlBuilder.BuildDateWhereClause(
            query,
            parameters,
            "pi.\"InvoiceDate\"",
            "pi.\"PartyId\"",
            "pi.\"FinancialYearId\"");

        if (query.FinancialYearId.HasValue)
            where.Append(""" AND i."FinancialYearId" = @FinancialYearId""");

        SeriesDocumentChoice.AppendInvoice(where, "pi.\"DocumentSeriesId\"", query.SeriesChoice);
        AppendProductCompany(query, parameters, where);
        where.Append(" AND ");
        where.Append(DepartmentalDrugClassification.SqlPredicate(kind));

        var sql = new System.Text.StringBuilder(PurchaseSelect);
        sql.Append(where);
        return (sql.ToString(), parameters);
    }

    private static (string Sql, DynamicParameters Parameters) BuildPurchaseReturnSql(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        // Mirrors BuildSalesReturnSql for debit notes flagged as purchase returns, with the same
        // date, financial-year and party filters, and no series filter.
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(query);
        var where = new System.Text.StringBuilder();
        where.Append(""" WHERE dn."IsPurchaseReturn" = TRUE""");
        where.Append(""" AND dn."NoteDate" >= @FromDate AND dn."NoteDate" <= @ToDate""");
        SalesRegisterSqlBuilder.AppendFyDateBounds(query, where, "dn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(query, parameters, where, "dn.\"PartyId\"");
        AppendProductCompany(query, parameters, where);
        where.Append(" AND ");
        where.Append(DepartmentalDrugClassification.SqlPredicate(kind));

        var sql = new System.Text.StringBuilder(PurchaseReturnSelect);
        sql.Append(where);
        return (sql.ToString(), parameters);
    }

    private static (string Sql, DynamicParameters Parameters) BuildStockSql(
        DepartmentalDrugKind kind,
        ReportQueryParameters query)
    {
        // The stock query has no date, party or financial-year conditions, so it starts from empty
        // parameters. Only product, company and kind filters can add any.
        var parameters = new DynamicParameters();
        // Keeps only 'Primary' batches whose closing quantity or closing free quantity is
        // non-zero. A batch holding only free goods still appears.
        var where = new System.Text.StringBuilder();
        where.Append(""" WHERE sb."StockType" = 'Primary'""");
        where.Append("""
             AND (sb."ClosingQty" <> 0 OR sb."ClosingFreeQty" <> 0)
            """);
        AppendProductCompany(query, parameters, where);
        where.Append(" AND ");
        where.Append(DepartmentalDrugClassification.SqlPredicate(kind));

        var sql = new System.Text.StringBuilder(StockSelect);
        sql.Append(where);
        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// An empty id list adds no condition. A non-empty list keeps only products, or product
    /// divisions, whose id is in it. Both lists together must both match.
    /// </summary>
    private static void AppendProductCompany(
        ReportQueryParameters query,
        DynamicParameters parameters,
        System.Text.StringBuilder where)
    {
        if (query.ProductIds.Count > 0)
        {
            where.Append(""" AND pr."Id" = ANY(@ProductIds)""");
            parameters.Add("ProductIds", query.ProductIds);
        }

        if (query.CompanyIds.Count > 0)
        {
            where.Append(""" AND pr."CompanyDivisionId" = ANY(@CompanyIds)""");
            parameters.Add("CompanyIds", query.CompanyIds);
        }
    }

    /// <summary>
    /// Copies every field except the line number, which RunAsync assigns after sorting. The row is
    /// marked as a data row.
    /// </summary>
    private static ReportDisplayRow ToDisplay(DepartmentalDrugSqlRow row)
        => new()
        {
            RowKind = ReportRowKind.Data,
            DocumentId = row.DocumentId,
            DocumentDate = row.DocumentDate,
            DocumentNo = row.DocumentNo,
            EntryType = row.EntryType,
            PartyId = row.PartyId,
            PartyName = row.PartyName,
            PartyAddress = row.PartyAddress,
            City = row.City,
            PhoneAll = row.PhoneAll,
            DrugLicenseNo = row.DrugLicenseNo,
            DoctorName = row.DoctorName,
            PatientName = row.PatientName,
            PatientPlace = row.PatientPlace,
            PatientMobile = row.PatientMobile,
            ProductId = row.ProductId,
            ProductName = row.ProductName,
            Pack = row.Pack,
            BatchNo = row.BatchNo,
            ExpiryDate = row.ExpiryDate,
            Qty = row.Qty,
            FreeQty = row.FreeQty,
            CompanyName = row.CompanyName,
            CompanyDivisionId = row.CompanyDivisionId,
        };

    /// <summary>
    /// Moves the batch balance into the closing columns and zeroes the movement columns. For
    /// example, a batch with 12 closing and 2 free shows ClosingQty 12, ClosingFreeQty 2, Qty 0,
    /// FreeQty 0.
    /// </summary>
    private static ReportDisplayRow ToStockDisplay(DepartmentalDrugSqlRow row)
    {
        var display = ToDisplay(row);
        display.ClosingQty = row.Qty;
        display.ClosingFreeQty = row.FreeQty;
        display.Qty = 0;
        display.FreeQty = 0;
        return display;
    }

    /// <summary>
    /// Columns offered in the column picker: every renderable column of the register, keeping the
    /// width and print width the operator saved for a column of the same binding path.
    /// </summary>
    public static List<ReportColumnOption> ColumnOptions(string reportKey, IReadOnlyList<ReportColumnOption>? previous = null)
    {
        // An unknown key gives an empty list rather than an error.
        if (!TryParse(reportKey, out var kind, out var side))
            return new List<ReportColumnOption>();

        // Saved columns are matched by binding path, ignoring case. Entries with a blank path are
        // ignored. When a path is saved twice, the first entry wins.
        var saved = (previous ?? Array.Empty<ReportColumnOption>())
            .Where(column => !string.IsNullOrWhiteSpace(column.BindingPath))
            .GroupBy(column => column.BindingPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // The current column set decides which columns exist and their order. A saved column whose
        // path is no longer offered is dropped, and DisplayOrder comes from the current position,
        // not the saved one.
        return Columns(kind, side, ClientBusinessProfileService.IsRetail).Select((column, index) =>
        {
            // A saved column restores its width only when that width is positive. Any saved
            // positive width turns star sizing off. For example, a saved ProductName width of 260
            // gives Width 260 and IsStarWidth false. With no saved entry, the star default is
            // kept.
            saved.TryGetValue(column.Path, out var previousColumn);
            return new ReportColumnOption
            {
                Header = column.Header,
                BindingPath = column.Path,
                StringFormat = column.Format,
                // Design width = the default; the designer's per-column width edit starts from it.
                Width = previousColumn is { Width: > 0 } ? previousColumn.Width : column.Width,
                PrintWidth = previousColumn?.PrintWidth ?? 0,
                IsStarWidth = previousColumn is not { Width: > 0 } && column.Star,
                IsVisible = true,
                DisplayOrder = index,
            };
        }).ToList();
    }

    /// <summary>Clean column set for a departmental register — no totals row.</summary>
    public static IReadOnlyList<DepartmentalDrugColumn> ColumnsFor(
        DepartmentalDrugKind kind, DepartmentalDrugSide side, bool retailPharmacy)
        => Columns(kind, side, retailPharmacy)
            .Select(column => new DepartmentalDrugColumn(column.Header, column.Path))
            .ToList();

    /// <summary>
    /// Reads the retail flag at each call, so a profile change shows up in columns built
    /// afterwards.
    /// </summary>
    private static IReadOnlyList<DrugColumn> Columns(DepartmentalDrugKind kind, DepartmentalDrugSide side)
        => Columns(kind, side, ClientBusinessProfileService.IsRetail);

    private static IReadOnlyList<DrugColumn> Columns(
        DepartmentalDrugKind kind, DepartmentalDrugSide side, bool retailPharmacy)
    {
        // Stock registers use a fixed eight-column layout bound to the closing quantities,
        // whatever the kind or retail flag.
        if (side == DepartmentalDrugSide.Stock)
        {
            return new[]
            {
                new DrugColumn("Sr", "LineNo", Width: 50),
                new DrugColumn("Drug", "ProductName", Width: 220, Star: true),
                new DrugColumn("Pack", "Pack", Width: 90),
                new DrugColumn("Batch", "BatchNo", Width: 110),
                new DrugColumn("Expiry", "ExpiryDate", Width: 100, Format: "dd-MM-yyyy"),
                new DrugColumn("Qty", "ClosingQty", Width: 80, Format: "N2"),
                new DrugColumn("Free", "ClosingFreeQty", Width: 80, Format: "N2"),
                new DrugColumn("Company", "CompanyName", Width: 160),
            };
        }

        var columns = new List<DrugColumn>
        {
            new("Sr", "LineNo", Width: 50),
            new("Date", "DocumentDate", Width: 100, Format: "dd-MM-yyyy"),
            new("Bill No", "DocumentNo", Width: 110),
            new("Type", "EntryType", Width: 120),
        };
        // A retail pharmacy sale is a walk-in — the register names the patient (Patient / Place / Mobile)
        // in place of the party columns. Purchase registers and non-retail sales keep the party columns.
        AddPersonColumns(columns, side, retailPharmacy);
        // A movement register has 15 columns, or 16 with Doctor. The doctor column appears only
        // for Schedule H1 sales; kind changes nothing else in the layout.
        columns.Add(new DrugColumn("DL No", "DrugLicenseNo", Width: 140));
        if (kind == DepartmentalDrugKind.ScheduleH1 && side == DepartmentalDrugSide.Sale)
            columns.Add(new DrugColumn("Doctor", "DoctorName", Width: 140));
        columns.Add(new DrugColumn("Drug", "ProductName", Width: 200, Star: true));
        columns.Add(new DrugColumn("Pack", "Pack", Width: 80));
        columns.Add(new DrugColumn("Batch", "BatchNo", Width: 100));
        columns.Add(new DrugColumn("Expiry", "ExpiryDate", Width: 100, Format: "dd-MM-yyyy"));
        columns.Add(new DrugColumn("Qty", "Qty", Width: 70, Format: "N2"));
        columns.Add(new DrugColumn("Free", "FreeQty", Width: 70, Format: "N2"));
        columns.Add(new DrugColumn("Company", "CompanyName", Width: 150));
        return columns;
    }

    /// <summary>
    /// Each branch adds exactly three columns, so every column after these keeps the same position
    /// in both layouts. Off the sale side the party header reads 'Supplier'.
    /// </summary>
    private static void AddPersonColumns(List<DrugColumn> columns, DepartmentalDrugSide side, bool retailPharmacy)
    {
        if (side == DepartmentalDrugSide.Sale && retailPharmacy)
        {
            columns.Add(new DrugColumn("Patient", "PatientName", Width: 160));
            columns.Add(new DrugColumn("Place", "PatientPlace", Width: 140));
            columns.Add(new DrugColumn("Mobile", "PatientMobile", Width: 120));
            return;
        }

        columns.Add(new DrugColumn(side == DepartmentalDrugSide.Sale ? "Customer" : "Supplier", "PartyName", Width: 180));
        columns.Add(new DrugColumn("Place", "City", Width: 120));
        columns.Add(new DrugColumn("Mobile", "PhoneAll", Width: 120));
    }

    /// <summary>
    /// Header and Path give the column title and the ReportDisplayRow property it binds to. Format
    /// is the display format string, and Star marks a column that takes the remaining width.
    /// </summary>
    private readonly record struct DrugColumn(
        string Header,
        string Path,
        double Width,
        string? Format = null,
        bool Star = false);

    /// <summary>
    /// Catalogue form of a column: it does not set a visibility flag.
    /// </summary>
    private static ReportColumnDefinition ToDefinition(DrugColumn column)
        => new()
        {
            Header = column.Header,
            BindingPath = column.Path,
            Width = column.Width,
            StringFormat = column.Format,
            IsStarWidth = column.Star,
        };

    /// <summary>
    /// Option form of a column, the same as the catalogue form but marked visible so default
    /// profiles show every column.
    /// </summary>
    private static ReportColumnOption ToOption(DrugColumn column)
        => new()
        {
            Header = column.Header,
            BindingPath = column.Path,
            Width = column.Width,
            StringFormat = column.Format,
            IsStarWidth = column.Star,
            IsVisible = true,
        };

    /// <summary>
    /// Any side other than Sale or Purchase gets the Stock suffix. A kind without a case throws
    /// ArgumentOutOfRangeException, which also affects TryParse and BuildKeys because both call
    /// this.
    /// </summary>
    private static string Key(DepartmentalDrugKind kind, DepartmentalDrugSide side)
        => kind switch
        {
            DepartmentalDrugKind.ScheduleH => side switch
            {
                DepartmentalDrugSide.Sale => "ScheduleHSale",
                DepartmentalDrugSide.Purchase => "ScheduleHPurchase",
                _ => "ScheduleHStock",
            },
            DepartmentalDrugKind.ScheduleH1 => side switch
            {
                DepartmentalDrugSide.Sale => "ScheduleH1Sale",
                DepartmentalDrugSide.Purchase => "ScheduleH1Purchase",
                _ => "ScheduleH1Stock",
            },
            DepartmentalDrugKind.ScheduleX => side switch
            {
                DepartmentalDrugSide.Sale => "ScheduleXSale",
                DepartmentalDrugSide.Purchase => "ScheduleXPurchase",
                _ => "ScheduleXStock",
            },
            DepartmentalDrugKind.Nrx => side switch
            {
                DepartmentalDrugSide.Sale => "NrxSale",
                DepartmentalDrugSide.Purchase => "NrxPurchase",
                _ => "NrxStock",
            },
            DepartmentalDrugKind.Tb => side switch
            {
                DepartmentalDrugSide.Sale => "TbSale",
                DepartmentalDrugSide.Purchase => "TbPurchase",
                _ => "TbStock",
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };

    /// <summary>
    /// Unlike Key, an unlisted kind falls back to 'Drug' instead of throwing. For example,
    /// ScheduleH1 with Sale gives 'Schedule H1 Sale Register', and Nrx with Stock gives 'NRx
    /// Stock'.
    /// </summary>
    private static string Title(DepartmentalDrugKind kind, DepartmentalDrugSide side)
    {
        var kindTitle = kind switch
        {
            DepartmentalDrugKind.ScheduleH => "Schedule H",
            DepartmentalDrugKind.ScheduleH1 => "Schedule H1",
            DepartmentalDrugKind.ScheduleX => "Schedule X",
            DepartmentalDrugKind.Nrx => "NRx",
            DepartmentalDrugKind.Tb => "TB Drugs",
            _ => "Drug",
        };
        var sideTitle = side switch
        {
            DepartmentalDrugSide.Sale => "Sale Register",
            DepartmentalDrugSide.Purchase => "Purchase Register",
            _ => "Stock",
        };
        return $"{kindTitle} {sideTitle}";
    }

    private static bool TryParse(
        string? reportKey,
        out DepartmentalDrugKind kind,
        out DepartmentalDrugSide side)
    {
        // Both out values start at their enum defaults, so callers get defined values even when
        // parsing fails.
        kind = default;
        side = default;
        if (string.IsNullOrWhiteSpace(reportKey))
            return false;

        // Scans every kind and side pair, comparing its key to the input ignoring case. For
        // example, 'nrxpurchase' matches Nrx with Purchase. The first match returns.
        foreach (DepartmentalDrugKind k in Enum.GetValues<DepartmentalDrugKind>())
        foreach (DepartmentalDrugSide s in Enum.GetValues<DepartmentalDrugSide>())
        {
            if (!string.Equals(Key(k, s), reportKey, StringComparison.OrdinalIgnoreCase))
                continue;
            kind = k;
            side = s;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Produces the keys in the same kind-major, side-minor order used by the registration loops.
    /// </summary>
    private static IReadOnlyList<string> BuildKeys()
    {
        var keys = new List<string>();
        foreach (DepartmentalDrugKind kind in Enum.GetValues<DepartmentalDrugKind>())
        foreach (DepartmentalDrugSide side in Enum.GetValues<DepartmentalDrugSide>())
            keys.Add(Key(kind, side));
        return keys;
    }
}
