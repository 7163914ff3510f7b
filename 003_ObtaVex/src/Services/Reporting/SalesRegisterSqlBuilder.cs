using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// SQL builders for the <b>Sales</b> register, and the shared WHERE helpers the other report SQL
/// builders use (date window, financial year, party, bill type, party dimensions, product).
/// </summary>
internal static class SalesRegisterSqlBuilder
{
    /// <summary>
    /// Both SELECTs expose the same column aliases and order, so an invoice row and a return row
    /// map onto one result type.
    /// </summary>
    private const string SalesSelect = """
SELECT
    si."Id" AS DocumentId,
    si."InvoiceDate" AS DocumentDate,
    si."InvoiceNo" AS DocumentNo,
    si."PartyId" AS PartyId,
    p."Name" AS PartyName,
    c."Name" AS City,
    a."Name" AS AreaName,
    COALESCE(sm_inv."Name", sm_party."Name") AS SalesmanName,
    si."SubTotal" AS SubTotal,
    si."Discount" AS Discount,
    si."GSTAmount" AS GSTAmount,
    si."NetTotal" AS NetTotal,
    si."Remarks" AS Remarks,
    si."DispatchThrough" AS DispatchThrough,
    CASE WHEN si."BillType" = 0 THEN 'Cash' ELSE 'Credit' END AS BillType,
    si."PatientCode" AS PatientCode,
    si."PatientName" AS PatientName,
    si."PatientPlace" AS PatientPlace,
    si."DoctorName" AS DoctorName,
    COALESCE(pay."Pay1", 0) AS Pay1,
    COALESCE(pay."Pay2", 0) AS Pay2,
    COALESCE(pay."Pay3", 0) AS Pay3,
    COALESCE(pay."Pay4", 0) AS Pay4,
    COALESCE(pay."Pay5", 0) AS Pay5,
    'Sale' AS EntryType
FROM transactions."SalesInvoices" si
INNER JOIN master."Parties" p ON p."Id" = si."PartyId"
LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
LEFT JOIN master."Areas" a ON a."Id" = p."AreaId"
LEFT JOIN master."Salesmen" sm_inv ON sm_inv."Id" = si."SalesmanId"
LEFT JOIN master."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
LEFT JOIN LATERAL (
    SELECT
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 0) AS "Pay1",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 1) AS "Pay2",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 2) AS "Pay3",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 3) AS "Pay4",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 4) AS "Pay5"
    FROM transactions."SalesInvoicePaymentLines" pl
    WHERE pl."SalesInvoiceId" = si."Id"
) pay ON TRUE
""";

    /// <summary>
    /// Credit notes have no dispatch or payment slots, so typed placeholders keep the column shape
    /// identical to the sales SELECT; the salesman comes only from the party. @ReturnSign is -1
    /// when the sales are in the register too, so a return lowers its totals.
    /// </summary>
    private const string SalesReturnSelect = """
SELECT
    cn."Id" AS DocumentId,
    cn."NoteDate" AS DocumentDate,
    cn."NoteNo" AS DocumentNo,
    cn."PartyId" AS PartyId,
    p."Name" AS PartyName,
    c."Name" AS City,
    a."Name" AS AreaName,
    sm_party."Name" AS SalesmanName,
    @ReturnSign * cn."Amount" AS SubTotal,
    0::numeric AS Discount,
    @ReturnSign * cn."GSTAmount" AS GSTAmount,
    @ReturnSign * cn."NetAmount" AS NetTotal,
    cn."Reason" AS Remarks,
    NULL::text AS DispatchThrough,
    CASE WHEN cn."BillType" = 0 THEN 'Cash' ELSE 'Credit' END AS BillType,
    cn."PatientCode" AS PatientCode,
    cn."PatientName" AS PatientName,
    cn."PatientPlace" AS PatientPlace,
    cn."DoctorName" AS DoctorName,
    0::numeric AS Pay1,
    0::numeric AS Pay2,
    0::numeric AS Pay3,
    0::numeric AS Pay4,
    0::numeric AS Pay5,
    'Sales Return' AS EntryType
FROM transactions."CreditNotes" cn
INNER JOIN master."Parties" p ON p."Id" = cn."PartyId"
LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
LEFT JOIN master."Areas" a ON a."Id" = p."AreaId"
LEFT JOIN master."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
""";

    public static (string Sql, DynamicParameters Parameters) BuildSalesQuery(ReportQueryParameters p)
    {
        var parameters = CreateBaseParameters(p);
        var where = BuildDateWhereClause(p, parameters, "si.\"InvoiceDate\"", "si.\"PartyId\"", "si.\"FinancialYearId\"");
        AppendBillTypeFilter(p, parameters, where, "si.\"BillType\"");
        SeriesDocumentChoice.AppendInvoice(where, "si.\"DocumentSeriesId\"", p.SeriesChoice);
        AppendDimensionFilters(p, parameters, where, "p", "sm_inv", "sm_party");
        AppendProductExistsFilter(p, parameters, where, "si.\"Id\"", "\"SalesInvoiceId\"", "transactions.\"SalesInvoiceItems\"");

        var sql = new StringBuilder(SalesSelect);
        sql.Append(where);
        sql.Append(" ORDER BY si.\"InvoiceDate\", si.\"InvoiceNo\"");
        return (sql.ToString(), parameters);
    }

    /// <summary>Credit notes flagged as sales returns, filtered the same way as the invoices.</summary>
    public static (string Sql, DynamicParameters Parameters) BuildSalesReturnQuery(ReportQueryParameters p)
    {
        var parameters = CreateBaseParameters(p);
        parameters.Add("ReturnSign", p.IncludeSales ? -1 : 1);
        var where = new StringBuilder();
        where.Append(" WHERE cn.\"IsSalesReturn\" = TRUE");
        where.Append(" AND cn.\"NoteDate\" >= @FromDate AND cn.\"NoteDate\" <= @ToDate");
        AppendFyDateBounds(p, where, "cn.\"NoteDate\"");
        AppendPartyFilter(p, parameters, where, "cn.\"PartyId\"");
        AppendBillTypeFilter(p, parameters, where, "cn.\"BillType\"");
        SeriesDocumentChoice.AppendInvoice(where, "cn.\"DocumentSeriesId\"", p.SeriesChoice);
        AppendDimensionFilters(p, parameters, where, "p", null, "sm_party");
        AppendProductExistsFilter(p, parameters, where, "cn.\"Id\"", "\"CreditNoteId\"", "transactions.\"CreditNoteItems\"");

        var sql = new StringBuilder(SalesReturnSelect);
        sql.Append(where);
        sql.Append(" ORDER BY cn.\"NoteDate\", cn.\"NoteNo\"");
        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// FromDate and ToDate are always present, ToDate moved to the last tick of its day; the
    /// financial-year values are added only when set.
    /// </summary>
    public static DynamicParameters CreateBaseParameters(ReportQueryParameters p)
    {
        var dp = new DynamicParameters();
        dp.Add("FromDate", p.FromDate);
        dp.Add("ToDate", p.ToDate.Date.AddDays(1).AddTicks(-1));
        if (p.FyStartDate.HasValue)
            dp.Add("FyStartDate", p.FyStartDate.Value);
        if (p.FyEndDate.HasValue)
            dp.Add("FyEndDate", p.FyEndDate.Value.Date.AddDays(1).AddTicks(-1));
        if (p.FinancialYearId.HasValue)
            dp.Add("FinancialYearId", p.FinancialYearId.Value);
        return dp;
    }

    /// <summary>
    /// Starts the WHERE clause with the date window, then the financial-year bounds and scope and the
    /// party filter, so later filters append with AND.
    /// </summary>
    public static StringBuilder BuildDateWhereClause(
        ReportQueryParameters p,
        DynamicParameters parameters,
        string dateColumn,
        string partyColumn,
        string? financialYearColumn)
    {
        var where = new StringBuilder();
        where.Append($" WHERE {dateColumn} >= @FromDate AND {dateColumn} <= @ToDate");
        AppendFyDateBounds(p, where, dateColumn);
        AppendFinancialYearScope(p, where, financialYearColumn);
        AppendPartyFilter(p, parameters, where, partyColumn);
        return where;
    }

    /// <summary>Keeps the dates inside the financial year's start and end when those are known.</summary>
    public static void AppendFyDateBounds(ReportQueryParameters p, StringBuilder where, string dateColumn)
    {
        if (p.FyStartDate.HasValue)
            where.Append($" AND {dateColumn} >= @FyStartDate");
        if (p.FyEndDate.HasValue)
            where.Append($" AND {dateColumn} <= @FyEndDate");
    }

    /// <summary>Tables without a year column pass null and get no year condition.</summary>
    public static void AppendFinancialYearScope(ReportQueryParameters p, StringBuilder where, string? financialYearColumn)
    {
        if (p.FinancialYearId.HasValue && !string.IsNullOrEmpty(financialYearColumn))
            where.Append($" AND {financialYearColumn} = @FinancialYearId");
    }

    /// <summary>A single party wins over the party list; no party filters nothing.</summary>
    public static void AppendPartyFilter(ReportQueryParameters p, DynamicParameters parameters, StringBuilder where, string partyColumn)
    {
        if (p.PartyId is > 0)
        {
            parameters.Add("PartyId", p.PartyId.Value);
            where.Append($" AND {partyColumn} = @PartyId");
        }
        else if (p.PartyIds.Count > 0)
        {
            parameters.Add("PartyIds", p.PartyIds.ToArray());
            where.Append($" AND {partyColumn} = ANY(@PartyIds)");
        }
    }

    public static void AppendBillTypeFilter(ReportQueryParameters p, DynamicParameters parameters, StringBuilder where, string billTypeColumn)
    {
        if (p.BillType.HasValue)
        {
            parameters.Add("BillType", p.BillType.Value);
            where.Append($" AND {billTypeColumn} = @BillType");
        }
    }

    /// <summary>
    /// Area and city filter the party row. A salesman matches the document's own salesman when the
    /// query joins one (itemAlias), else the party's salesman.
    /// </summary>
    public static void AppendDimensionFilters(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder where,
        string partyAlias,
        string? itemAlias,
        string salesmanAlias)
    {
        if (p.AreaIds.Count > 0)
        {
            parameters.Add("AreaIds", p.AreaIds.ToArray());
            where.Append($" AND {partyAlias}.\"AreaId\" = ANY(@AreaIds)");
        }

        if (p.CityIds.Count > 0)
        {
            parameters.Add("CityIds", p.CityIds.ToArray());
            where.Append($" AND {partyAlias}.\"CityId\" = ANY(@CityIds)");
        }

        if (p.SalesmanIds.Count > 0)
        {
            parameters.Add("SalesmanIds", p.SalesmanIds.ToArray());
            var salesman = string.IsNullOrEmpty(itemAlias)
                ? $"{salesmanAlias}.\"Id\""
                : $"COALESCE({itemAlias}.\"Id\", {salesmanAlias}.\"Id\")";
            where.Append($" AND {salesman} = ANY(@SalesmanIds)");
        }
    }

    /// <summary>
    /// Keeps a document when at least one of its lines holds a chosen product, so each document
    /// appears once however many lines match.
    /// </summary>
    public static void AppendProductExistsFilter(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder where,
        string documentIdColumn,
        string itemDocumentIdColumn,
        string itemTable)
    {
        if (p.ProductIds.Count == 0)
            return;

        parameters.Add("ProductIds", p.ProductIds.ToArray());
        where.Append($" AND EXISTS (SELECT 1 FROM {itemTable} x WHERE x.{itemDocumentIdColumn} = {documentIdColumn} AND x.\"ProductId\" = ANY(@ProductIds))");
    }
}
