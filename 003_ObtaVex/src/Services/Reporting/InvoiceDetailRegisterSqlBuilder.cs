/*
 * Builds PostgreSQL text and Dapper parameters for line-level register reports: one query over
 * sales invoice items and one over sales-return credit-note items. Both SELECTs give the same
 * columns in the same order, so rows from either map onto InvoiceDetailSqlRow. Each builder starts
 * from the shared base parameters. It then adds date, party, bill-type, series, dimension and line
 * filters to a WHERE clause through SalesRegisterSqlBuilder and SeriesDocumentChoice, appends that
 * clause after its fixed SELECT, and adds an ORDER BY. Every @name in the appended text must have
 * a matching entry in the returned parameters.
 */
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

/// <summary>Line-level SQL for HSN-GST register reports.</summary>
internal static class InvoiceDetailRegisterSqlBuilder
{
    /// <summary>
    /// Invoice lines flagged IsReturnLine = 1 have their quantity, discount, tax and amount columns
    /// negated. Rate, Discount1, MRP, PTR and GSTRate keep their sign. SubTotal is Amount minus
    /// GSTAmount: Amount 112 with GST 12 gives SubTotal 100 and NetTotal 112, or -100 and -112 on a
    /// return line. BillAmount is the header total, repeated on every line. The lateral subquery
    /// sums payment lines by SlotIndex 0–4 into Pay1–Pay5, and COALESCE turns a slot with no lines
    /// into 0.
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
    cd."Name" AS CompanyName,
    cd."Id" AS CompanyDivisionId,
    i."ProductId" AS ProductId,
    pr."Code" AS ProductCode,
    pr."ItemName" AS ProductName,
    pr."Pack" AS Pack,
    i."HSNCode" AS HsnCode,
    i."LineNo" AS LineNo,
    i."BatchNo" AS BatchNo,
    i."ExpiryDate" AS ExpiryDate,
    i."Mrp" AS BatchMrp,
    i."Ptr" AS BatchPtr,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."Qty" ELSE i."Qty" END AS Qty,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."FreeQty" ELSE i."FreeQty" END AS FreeQty,
    i."Rate" AS Rate,
    i."Discount1" AS Discount1,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."Discount" ELSE i."Discount" END AS Discount,
    i."GSTRate" AS GSTRate,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."GSTAmount" ELSE i."GSTAmount" END AS GSTAmount,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."CgstAmount" ELSE i."CgstAmount" END AS CGSTAmount,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."SgstAmount" ELSE i."SgstAmount" END AS SGSTAmount,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."IgstAmount" ELSE i."IgstAmount" END AS IGSTAmount,
    CASE WHEN i."IsReturnLine" = 1 THEN -(i."Amount" - i."GSTAmount") ELSE (i."Amount" - i."GSTAmount") END AS SubTotal,
    CASE WHEN i."IsReturnLine" = 1 THEN -i."Amount" ELSE i."Amount" END AS NetTotal,
    si."NetTotal" AS BillAmount,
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
FROM transactions."SalesInvoiceItems" i
INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
INNER JOIN master."Parties" p ON p."Id" = si."PartyId"
LEFT JOIN master."Products" pr ON pr."Id" = i."ProductId"
LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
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
    /// Credit-note lines take @ReturnSign, -1 when the sales are in the register too, so a return
    /// lowers its totals.
    /// DispatchThrough is a typed NULL so the column list matches SalesSelect and both map onto
    /// InvoiceDetailSqlRow. Salesman comes only from the party.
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
    cd."Name" AS CompanyName,
    cd."Id" AS CompanyDivisionId,
    i."ProductId" AS ProductId,
    pr."Code" AS ProductCode,
    pr."ItemName" AS ProductName,
    pr."Pack" AS Pack,
    i."HSNCode" AS HsnCode,
    i."LineNo" AS LineNo,
    i."BatchNo" AS BatchNo,
    i."ExpiryDate" AS ExpiryDate,
    i."Mrp" AS BatchMrp,
    i."Ptr" AS BatchPtr,
    @ReturnSign * i."Qty" AS Qty,
    i."FreeQty" AS FreeQty,
    i."Rate" AS Rate,
    i."Discount1" AS Discount1,
    i."Discount" AS Discount,
    i."GSTRate" AS GSTRate,
    @ReturnSign * i."GSTAmount" AS GSTAmount,
    @ReturnSign * i."CgstAmount" AS CGSTAmount,
    @ReturnSign * i."SgstAmount" AS SGSTAmount,
    @ReturnSign * i."IgstAmount" AS IGSTAmount,
    @ReturnSign * i."Amount" AS SubTotal,
    @ReturnSign * (i."Amount" + i."GSTAmount") AS NetTotal,
    @ReturnSign * cn."NetAmount" AS BillAmount,
    cn."Reason" AS Remarks,
    NULL::text AS DispatchThrough,
    CASE WHEN cn."BillType" = 0 THEN 'Cash' ELSE 'Credit' END AS BillType,
    cn."PatientCode" AS PatientCode,
    cn."PatientName" AS PatientName,
    cn."PatientPlace" AS PatientPlace,
    cn."DoctorName" AS DoctorName,
    COALESCE(pay."Pay1", 0) AS Pay1,
    COALESCE(pay."Pay2", 0) AS Pay2,
    COALESCE(pay."Pay3", 0) AS Pay3,
    COALESCE(pay."Pay4", 0) AS Pay4,
    COALESCE(pay."Pay5", 0) AS Pay5,
    'Sales Return' AS EntryType
FROM transactions."CreditNoteItems" i
INNER JOIN transactions."CreditNotes" cn ON cn."Id" = i."CreditNoteId"
INNER JOIN master."Parties" p ON p."Id" = cn."PartyId"
LEFT JOIN master."Products" pr ON pr."Id" = i."ProductId"
LEFT JOIN master."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
LEFT JOIN master."Areas" a ON a."Id" = p."AreaId"
LEFT JOIN master."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
LEFT JOIN LATERAL (
    SELECT
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 0) AS "Pay1",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 1) AS "Pay2",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 2) AS "Pay3",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 3) AS "Pay4",
        SUM(pl."Amount") FILTER (WHERE pl."SlotIndex" = 4) AS "Pay5"
    FROM transactions."CreditNotePaymentLines" pl
    WHERE pl."CreditNoteId" = cn."Id"
) pay ON TRUE
""";

    /// <summary>
    /// Returns the query text and its parameters together, because the WHERE fragments and the
    /// parameters are built in the same steps.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) BuildSalesQuery(ReportQueryParameters p)
    {
        DynamicParameters parameters = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        // Gives the shared date helper the invoice header's date, party and year columns, so its
        // clause filters whole invoices.
        StringBuilder where = SalesRegisterSqlBuilder.BuildDateWhereClause(
            p, parameters, "si.\"InvoiceDate\"", "si.\"PartyId\"", "si.\"FinancialYearId\"");

        // Repeats the year check on the item rows using @FinancialYearId. No parameter is added
        // here, so the query depends on the shared helpers having added it.
        if (p.FinancialYearId.HasValue)
        {
            where.Append(" AND i.\"FinancialYearId\" = @FinancialYearId");
        }

        SalesRegisterSqlBuilder.AppendBillTypeFilter(p, parameters, where, "si.\"BillType\"");
        SeriesDocumentChoice.AppendInvoice(where, "si.\"DocumentSeriesId\"", p.SeriesChoice);
        // Passes both salesman aliases because SalesSelect joins the invoice's salesman (sm_inv)
        // as well as the party's (sm_party).
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, parameters, where, "p", "sm_inv", "sm_party");
        // Runs last because its fragments start with AND and need the WHERE clause opened above.
        AppendLineFilters(p, parameters, where);

        var sql = new StringBuilder(SalesSelect);
        sql.Append(where);
        // Sorting by date, then Id, then LineNo keeps each invoice's lines together and in line
        // order. Id separates invoices that fall on the same day.
        sql.Append(" ORDER BY si.\"InvoiceDate\", si.\"Id\", i.\"LineNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildSalesReturnQuery(ReportQueryParameters p)
    {
        DynamicParameters parameters = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        // Without sales in the report the sign is +1, so a return of Qty 5 shows as 5. Together
        // with sales it shows as -5.
        parameters.Add("ReturnSign", p.IncludeSales ? -1 : 1);
        // Builds its own WHERE instead of the shared date helper. It keeps only credit notes
        // marked as sales returns, with NoteDate inclusive at both ends of @FromDate..@ToDate.
        var where = new StringBuilder();
        where.Append(" WHERE cn.\"IsSalesReturn\" = TRUE");
        where.Append(" AND cn.\"NoteDate\" >= @FromDate AND cn.\"NoteDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, "cn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, parameters, where, "cn.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendBillTypeFilter(p, parameters, where, "cn.\"BillType\"");
        SeriesDocumentChoice.AppendInvoice(where, "cn.\"DocumentSeriesId\"", p.SeriesChoice);
        // null stands in for the invoice salesman alias, since SalesReturnSelect joins only the
        // party's salesman.
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, parameters, where, "p", null, "sm_party");
        AppendLineFilters(p, parameters, where);

        var sql = new StringBuilder(SalesReturnSelect);
        sql.Append(where);
        // Uses the same ordering as the sales query so each credit note's lines stay grouped in
        // line order.
        sql.Append(" ORDER BY cn.\"NoteDate\", cn.\"Id\", i.\"LineNo\"");
        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// Both SELECTs alias items as i and products as pr, so the same fragments work for either
    /// query.
    /// </summary>
    private static void AppendLineFilters(ReportQueryParameters p, DynamicParameters parameters, StringBuilder where)
    {
        // An empty list adds no condition, so all products are included. A non-empty list is bound
        // as an array for ANY.
        if (p.ProductIds.Count > 0)
        {
            where.Append(" AND i.\"ProductId\" = ANY(@ProductIds)");
            parameters.Add("ProductIds", p.ProductIds);
        }

        // Products come in through a LEFT JOIN, so when this filter is set, lines with no matching
        // product drop out: NULL = ANY(...) is never true.
        if (p.CompanyIds.Count > 0)
        {
            where.Append(" AND pr.\"CompanyDivisionId\" = ANY(@CompanyIds)");
            parameters.Add("CompanyIds", p.CompanyIds);
        }
    }
}
