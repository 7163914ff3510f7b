/*
 * Builds the SQL text and Dapper parameter set for two purchase reports: purchase invoices and
 * purchase returns, which are debit notes flagged as returns. Each builder starts from the shared
 * base parameters and the shared filter helpers in SalesRegisterSqlBuilder, adds its own WHERE
 * conditions, then appends that clause and an ORDER BY after a fixed SELECT. Both SELECTs return
 * the same column aliases and an EntryType literal, so callers can read either result into one row
 * shape.
 */
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// Isolated SQL builders for <b>Purchase</b> reports.
/// </summary>
internal static class PurchaseRegisterSqlBuilder
{
    /// <summary>
    /// The INNER JOIN drops any invoice whose party row is missing. City, area and salesman are
    /// LEFT JOINs, so their names come back null when those ids are unset. The salesman comes from
    /// the party, not from the invoice.
    /// </summary>
    private const string PurchaseSelect = @"SELECT
    pi.""Id""           AS DocumentId,
    pi.""InvoiceDate""  AS DocumentDate,
    pi.""InvoiceNo""    AS DocumentNo,
    pi.""PartyId""      AS PartyId,
    p.""Name""          AS PartyName,
    c.""Name""          AS City,
    a.""Name""          AS AreaName,
    sm_party.""Name""   AS SalesmanName,
    pi.""SubTotal""     AS SubTotal,
    pi.""Discount""     AS Discount,
    pi.""GSTAmount""    AS GSTAmount,
    pi.""NetTotal""     AS NetTotal,
    pi.""Remarks""      AS Remarks,
    pi.""DispatchThrough"" AS DispatchThrough,
    'Purchase'        AS EntryType
FROM transactions.""PurchaseInvoices"" pi
INNER JOIN master.""Parties"" p ON p.""Id"" = pi.""PartyId""
LEFT JOIN master.""Cities"" c ON c.""Id"" = p.""CityId""
LEFT JOIN master.""Areas"" a ON a.""Id"" = p.""AreaId""
LEFT JOIN master.""Salesmen"" sm_party ON sm_party.""Id"" = p.""SalesmanId""";

    /// <summary>
    /// Debit note Amount is exposed as SubTotal. Discount and DispatchThrough are fixed typed
    /// literals, so this SELECT lines up with PurchaseSelect by both column name and type.
    /// </summary>
    private const string PurchaseReturnSelect = @"SELECT
    dn.""Id""           AS DocumentId,
    dn.""NoteDate""     AS DocumentDate,
    dn.""NoteNo""       AS DocumentNo,
    dn.""PartyId""      AS PartyId,
    p.""Name""          AS PartyName,
    c.""Name""          AS City,
    a.""Name""          AS AreaName,
    sm_party.""Name""   AS SalesmanName,
    dn.""Amount""       AS SubTotal,
    0::numeric        AS Discount,
    dn.""GSTAmount""    AS GSTAmount,
    dn.""NetAmount""    AS NetTotal,
    dn.""Reason""       AS Remarks,
    NULL::text        AS DispatchThrough,
    'Purchase Return' AS EntryType
FROM transactions.""DebitNotes"" dn
INNER JOIN master.""Parties"" p ON p.""Id"" = dn.""PartyId""
LEFT JOIN master.""Cities"" c ON c.""Id"" = p.""CityId""
LEFT JOIN master.""Areas"" a ON a.""Id"" = p.""AreaId""
LEFT JOIN master.""Salesmen"" sm_party ON sm_party.""Id"" = p.""SalesmanId""";

    public static (string Sql, DynamicParameters Parameters) BuildPurchaseQuery(ReportQueryParameters p)
    {
        // The same parameter object is passed to every helper below, so any placeholder a helper
        // writes into the clause is bound in this one set.
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        var where = SalesRegisterSqlBuilder.BuildDateWhereClause(p, parameters,
            @"pi.""InvoiceDate""", @"pi.""PartyId""", @"pi.""FinancialYearId""");

        SeriesDocumentChoice.AppendInvoice(where, @"pi.""DocumentSeriesId""", p.SeriesChoice);
        // itemAlias is null because this query has no item join. Product filtering is done by the
        // EXISTS check that follows instead.
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, parameters, where,
            partyAlias: "p", itemAlias: null, salesmanAlias: "sm_party");
        // Matching products through an existence test on the item table keeps one row per invoice,
        // however many of its lines match.
        SalesRegisterSqlBuilder.AppendProductExistsFilter(p, parameters, where,
            documentIdColumn: @"pi.""Id""",
            itemDocumentIdColumn: @"""PurchaseInvoiceId""",
            itemTable: @"transactions.""PurchaseInvoiceItems""");

        // The WHERE text starts with a space and goes straight after the final join, so it must be
        // appended before the ORDER BY.
        var sql = new StringBuilder(PurchaseSelect);
        sql.Append(where);
        sql.Append(" ORDER BY pi.\"InvoiceDate\", pi.\"InvoiceNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildPurchaseReturnQuery(ReportQueryParameters p)
    {
        var parameters = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        // This query builds its own WHERE instead of using BuildDateWhereClause. The return flag
        // comes first so each later helper can simply append further conditions.
        var where = new StringBuilder();
        where.Append(" WHERE dn.\"IsPurchaseReturn\" = TRUE");
        where.Append(" AND dn.\"NoteDate\" >= @FromDate AND dn.\"NoteDate\" <= @ToDate");
        SeriesDocumentChoice.AppendInvoice(where, @"dn.""DocumentSeriesId""", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, @"dn.""NoteDate""");
        // The party filter is added here by hand because the shared date helper, which includes it
        // for purchases, is not used.
        SalesRegisterSqlBuilder.AppendPartyFilter(p, parameters, where, @"dn.""PartyId""");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, parameters, where,
            partyAlias: "p", itemAlias: null, salesmanAlias: "sm_party");
        SalesRegisterSqlBuilder.AppendProductExistsFilter(p, parameters, where,
            documentIdColumn: @"dn.""Id""",
            itemDocumentIdColumn: @"""DebitNoteId""",
            itemTable: @"transactions.""DebitNoteItems""");

        var sql = new StringBuilder(PurchaseReturnSelect);
        sql.Append(where);
        sql.Append(" ORDER BY dn.\"NoteDate\", dn.\"NoteNo\"");
        return (sql.ToString(), parameters);
    }
}
