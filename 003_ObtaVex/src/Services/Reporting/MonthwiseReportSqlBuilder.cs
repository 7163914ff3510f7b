/*
 * Builds PostgreSQL SELECT text and matching Dapper parameters for a month-by-party net report
 * over six kinds of document: sales and purchase invoices, sales returns (credit notes), purchase
 * returns (debit notes), and sales and purchase challans. Each public builder yields one row per
 * document line from LineDimensionSelect. When useDocumentTotal is set, it instead delegates to a
 * private builder that yields one row per document from DocumentPartySelect, carrying the header
 * total. Every builder starts from CreateBaseParameters, opens the WHERE clause with a date range,
 * then lets shared helpers append AND conditions and add their parameters to the same
 * DynamicParameters. Rows are not grouped here. Each carries its month start.
 */
using Dapper;
using System.Text;

namespace ObtaVex.Services.Reporting;

/// <summary>
/// SQL builder for Monthwise Net Sales (Party).
/// </summary>
internal static class MonthwiseReportSqlBuilder
{
    /// <summary>
    /// Schema names are spliced straight into the SQL text rather than bound as parameters. master
    /// holds parties, products and the dimension tables, and transactions (Tx) holds documents and
    /// their lines.
    /// </summary>
    private static readonly string Master = "master";
    private static readonly string Tx = "transactions";

    /// <summary>
    /// Bill and challan line Amounts already include their GST. For example, taxable 100 with GST
    /// 12 is stored as Amount 112.
    /// </summary>
    private const string LineNetAmount = "li.\"Amount\"";
    /// <summary>
    /// NetAmount is used when it is non-zero. A zero or null NetAmount falls back to Amount plus
    /// GSTAmount, with a null GSTAmount counted as 0. For example, NetAmount 0, Amount 100 and
    /// GSTAmount 12 give 112, while NetAmount 112 gives 112 directly. Unlike LineNetAmount, this
    /// expression can add GST on top of Amount.
    /// </summary>
    private const string ReturnLineNetAmount = "(COALESCE(NULLIF(li.\"NetAmount\", 0), li.\"Amount\" + COALESCE(li.\"GSTAmount\", 0)))";
    /// <summary>
    /// Yields -1 only for IsReturnLine = 1. Any other value, including null (the comparison is then
    /// unknown and falls to ELSE), yields +1. Only the sales invoice line query uses it; the sales
    /// invoice document query repeats the same CASE inline against alias x.
    /// </summary>
    private const string SalesLineSign = """(CASE WHEN li."IsReturnLine" = 1 THEN -1 ELSE 1 END)""";

    /// <summary>
    /// Line-level grain: one row per document line, so product, division and
    /// main company filters apply to the individual lines.
    /// </summary>
    private const string LineDimensionSelect = """
        DATE_TRUNC('month', {DATE})::date AS MonthStart,
        p."Id" AS PartyId,
        p."Name" AS PartyName,
        p."Code" AS PartyCode,
        pr."Id" AS ProductId,
        pr."ItemName" AS ProductName,
        pr."Code" AS ProductCode,
        COALESCE(cd."Id", 0) AS DivisionId,
        COALESCE(cd."Name", '') AS DivisionName,
        COALESCE(cd."Code", '') AS DivisionCode,
        COALESCE(mc."Id", 0) AS MainCompanyId,
        COALESCE(mc."Name", '') AS MainCompanyName,
        COALESCE(mc."Code", '') AS MainCompanyCode,
        COALESCE(a."Id", 0) AS AreaId,
        COALESCE(a."Name", '') AS AreaName,
        COALESCE(c."Id", 0) AS CityId,
        COALESCE(c."Name", '') AS CityName,
        COALESCE(rt."Id", 0) AS RouteId,
        COALESCE(rt."Name", '') AS RouteName,
        COALESCE(sm_party."Id", 0) AS SalesmanId,
        COALESCE(sm_party."Name", '') AS SalesmanName,
        (li."Qty" + li."FreeQty") AS Qty,
        {LINE_AMOUNT} AS Amount
        """;

    /// <summary>
    /// Document grain (header-aggregated): one row per invoice/challan/note.
    /// Returns the document header total regardless of how many lines it
    /// contains. Product-level columns are left empty; line filters are
    /// applied through EXISTS on the document's lines.
    /// </summary>
    private const string DocumentPartySelect = """
        DATE_TRUNC('month', {DATE})::date AS MonthStart,
        p."Id" AS PartyId,
        p."Name" AS PartyName,
        p."Code" AS PartyCode,
        0 AS ProductId,
        '' AS ProductName,
        '' AS ProductCode,
        0 AS DivisionId,
        '' AS DivisionName,
        '' AS DivisionCode,
        0 AS MainCompanyId,
        '' AS MainCompanyName,
        '' AS MainCompanyCode,
        COALESCE(a."Id", 0) AS AreaId,
        COALESCE(a."Name", '') AS AreaName,
        COALESCE(c."Id", 0) AS CityId,
        COALESCE(c."Name", '') AS CityName,
        COALESCE(rt."Id", 0) AS RouteId,
        COALESCE(rt."Name", '') AS RouteName,
        COALESCE(sm_party."Id", 0) AS SalesmanId,
        COALESCE(sm_party."Name", '') AS SalesmanName,
        {DOC_QTY} AS Qty,
        {DOC_AMOUNT} AS Amount
        """;

    // ------------------------------------------------------------------
    // Sales Invoice
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildSalesInvoiceQuery(
        ReportQueryParameters p, bool excludeChallanSourcedLines, bool useDocumentTotal)
    {
        // Document grain has no product join in its outer FROM, so its line-level filters have to
        // be written as EXISTS tests.
        if (useDocumentTotal)
            return BuildSalesInvoiceDocumentQuery(p, excludeChallanSourcedLines);

        // dp must exist before the helpers run, because each helper adds the parameters its
        // appended condition references. @FromDate and @ToDate come from CreateBaseParameters.
        var dp = CreateBaseParameters(p);
        // The WHERE text has to open with the date condition, because every helper appends text
        // that begins with AND.
        var where = new StringBuilder();
        where.Append($" WHERE si.\"InvoiceDate\" >= @FromDate AND si.\"InvoiceDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "si.\"FinancialYearId\"");
        SeriesDocumentChoice.AppendInvoice(where, "si.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "si.\"PartyId\"");
        // The aliases handed over here must match the joins in the FROM below. This query joins
        // both sm_inv and sm_party. Builders that pass null for the second alias do not join
        // sm_inv.
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", "sm_inv", "sm_party");
        // These conditions name pr, cd, mc and p, which only the line-grain FROM clauses join.
        // That is why the document builders use AppendDocumentLineExistsFilters instead.
        AppendProductAndCompanyFilters(p, dp, where);

        // At line grain the test is per line, so an invoice that mixes challan-sourced and direct
        // lines contributes only its direct lines. A null SourceChallanNo counts the same as an
        // empty one.
        if (excludeChallanSourcedLines)
            where.Append(""" AND COALESCE(li."SourceChallanNo", '') = ''""");

        // The first Replace must match the Qty expression in LineDimensionSelect character for
        // character. If that template changes, the Replace silently does nothing and return lines
        // add to Qty instead of subtracting. The amount sign uses the same CASE as SalesLineSign,
        // so a returned line of Amount 112 (GST 12 included) yields -112.
        var signedSelect = LineDimensionSelect
            .Replace("""(li."Qty" + li."FreeQty") AS Qty""", $"{SalesLineSign} * (li.\"Qty\" + li.\"FreeQty\") AS Qty")
            .Replace("{DATE}", "si.\"InvoiceDate\"")
            .Replace("{LINE_AMOUNT}", $"{SalesLineSign} * {LineNetAmount}");

        // The INNER JOINs drop lines whose party or product row is missing. The LEFT JOINs keep
        // lines with no division, main company, area, city, route or salesman, and the template's
        // COALESCEs turn those into 0 or ''. A line with Qty 10 and FreeQty 2 gives Qty 12, or -12
        // when IsReturnLine is 1.
        var sql = $"""
            SELECT {signedSelect}
            FROM {Tx}."SalesInvoiceItems" li
            INNER JOIN {Tx}."SalesInvoices" si ON si."Id" = li."SalesInvoiceId"
            INNER JOIN {Master}."Parties" p ON p."Id" = si."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_inv ON sm_inv."Id" = si."SalesmanId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        // The SQL only works with this dp, since its WHERE text references the @ names added
        // above.
        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per sales invoice. Amount is the header NetTotal, and Qty is a correlated
    /// subquery over all of the invoice's lines. The EXISTS filters therefore decide which invoices
    /// appear, but never change the figures an invoice carries.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildSalesInvoiceDocumentQuery(
        ReportQueryParameters p, bool excludeChallanSourcedLines)
    {
        // The WHERE is built in the same order as the line query, so both grains select the same
        // invoices on header-level criteria.
        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE si.\"InvoiceDate\" >= @FromDate AND si.\"InvoiceDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "si.\"FinancialYearId\"");
        SeriesDocumentChoice.AppendInvoice(where, "si.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "si.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", "sm_inv", "sm_party");

        // Line-level filters are applied through EXISTS on the invoice lines.
        AppendDocumentLineExistsFilters(p, dp, where, @"si.""Id""", @"""SalesInvoiceId""", @"""SalesInvoiceItems""");

        // Keeps an invoice only when at least one of its lines has a null or empty
        // SourceChallanNo. An invoice whose lines all carry a challan number is left out.
        if (excludeChallanSourcedLines)
        {
            where.Append($"""
                 AND EXISTS (
                    SELECT 1 FROM {Tx}."SalesInvoiceItems" x
                    WHERE x."SalesInvoiceId" = si."Id"
                      AND COALESCE(x."SourceChallanNo", '') = '')
                """);
        }

        // COALESCE makes an invoice with no lines report Qty 0 rather than null. Return lines
        // subtract: a sale line of 10 + 2 and a return line of 3 + 0 give 9.
        var qtySubquery = $"""
            (SELECT COALESCE(SUM(
                (CASE WHEN x."IsReturnLine" = 1 THEN -1 ELSE 1 END)
                * (x."Qty" + x."FreeQty")), 0)
             FROM {Tx}."SalesInvoiceItems" x
             WHERE x."SalesInvoiceId" = si."Id")
            """;

        // Placeholders are replaced as plain text, so {DOC_QTY} becomes the whole multi-line
        // subquery inside the SELECT list.
        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "si.\"InvoiceDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "si.\"NetTotal\"");

        // Products, divisions and main companies are not joined here. The template emits constant
        // 0 and '' for those columns instead.
        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."SalesInvoices" si
            INNER JOIN {Master}."Parties" p ON p."Id" = si."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_inv ON sm_inv."Id" = si."SalesmanId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    // ------------------------------------------------------------------
    // Sales Return
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildSalesReturnQuery(
        ReportQueryParameters p, bool useDocumentTotal)
    {
        // Credit-note lines flagged as sales returns, at line grain, or at document grain when
        // useDocumentTotal is set.
        if (useDocumentTotal)
            return BuildSalesReturnDocumentQuery(p);

        var dp = CreateBaseParameters(p);

        // Only credit notes with IsSalesReturn = TRUE are read. Any other credit note never
        // reaches this report.
        var where = new StringBuilder();
        where.Append(" WHERE cn.\"IsSalesReturn\" = TRUE");
        where.Append($" AND cn.\"NoteDate\" >= @FromDate AND cn.\"NoteDate\" <= @ToDate");
        SeriesDocumentChoice.AppendInvoice(where, "cn.\"DocumentSeriesId\"", p.SeriesChoice);
        // Unlike invoices and challans, notes are scoped to the financial year through NoteDate
        // rather than a FinancialYearId column.
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, "cn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "cn.\"PartyId\"");
        // null is passed for the invoice salesman alias because this FROM has no sm_inv join.
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendProductAndCompanyFilters(p, dp, where);

        // No sign is applied here. Qty keeps the template's unsigned Qty + FreeQty and Amount uses
        // ReturnLineNetAmount, so returned lines come out positive.
        var select = LineDimensionSelect
            .Replace("{DATE}", "cn.\"NoteDate\"")
            .Replace("{LINE_AMOUNT}", ReturnLineNetAmount);

        // The joins mirror the sales invoice line query, minus sm_inv. The same INNER and LEFT
        // JOIN rules decide which lines survive.
        var sql = $"""
            SELECT {select}
            FROM {Tx}."CreditNoteItems" li
            INNER JOIN {Tx}."CreditNotes" cn ON cn."Id" = li."CreditNoteId"
            INNER JOIN {Master}."Parties" p ON p."Id" = cn."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per sales-return credit note, with Amount taken from the header NetAmount
    /// and Qty from an unsigned sum over all of its lines.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildSalesReturnDocumentQuery(ReportQueryParameters p)
    {
        var dp = CreateBaseParameters(p);

        var where = new StringBuilder();
        where.Append(" WHERE cn.\"IsSalesReturn\" = TRUE");
        where.Append($" AND cn.\"NoteDate\" >= @FromDate AND cn.\"NoteDate\" <= @ToDate");
        SeriesDocumentChoice.AppendInvoice(where, "cn.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, "cn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "cn.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        // The note's lines are matched through the CreditNoteId column of CreditNoteItems.
        AppendDocumentLineExistsFilters(p, dp, where, @"cn.""Id""", @"""CreditNoteId""", @"""CreditNoteItems""");

        // All lines add: lines of 5 + 1 and 2 + 0 give Qty 8. A note with no lines gives 0.
        var qtySubquery = $"""
            (SELECT COALESCE(SUM(x."Qty" + x."FreeQty"), 0)
             FROM {Tx}."CreditNoteItems" x
             WHERE x."CreditNoteId" = cn."Id")
            """;

        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "cn.\"NoteDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "cn.\"NetAmount\"");

        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."CreditNotes" cn
            INNER JOIN {Master}."Parties" p ON p."Id" = cn."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    // ------------------------------------------------------------------
    // Purchase Invoice
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildPurchaseInvoiceQuery(
        ReportQueryParameters p, bool excludeChallanSourcedLines, bool useDocumentTotal)
    {
        // Same flow as the sales invoice builder, but lines are not signed, and only the party's
        // salesman is joined.
        if (useDocumentTotal)
            return BuildPurchaseInvoiceDocumentQuery(p, excludeChallanSourcedLines);

        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE pi.\"InvoiceDate\" >= @FromDate AND pi.\"InvoiceDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "pi.\"FinancialYearId\"");
        SeriesDocumentChoice.AppendInvoice(where, "pi.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "pi.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendProductAndCompanyFilters(p, dp, where);

        // As with sales invoices, challan-sourced purchase lines are dropped one by one, not whole
        // invoices.
        if (excludeChallanSourcedLines)
            where.Append(""" AND COALESCE(li."SourceChallanNo", '') = ''""");

        // Amount is taken as stored, GST included, with no sign. Qty keeps the unsigned Qty +
        // FreeQty.
        var select = LineDimensionSelect
            .Replace("{DATE}", "pi.\"InvoiceDate\"")
            .Replace("{LINE_AMOUNT}", LineNetAmount);

        var sql = $"""
            SELECT {select}
            FROM {Tx}."PurchaseInvoiceItems" li
            INNER JOIN {Tx}."PurchaseInvoices" pi ON pi."Id" = li."PurchaseInvoiceId"
            INNER JOIN {Master}."Parties" p ON p."Id" = pi."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per purchase invoice. NetTotal is the amount and the unsigned line sum is
    /// the quantity, whatever the line filters match.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildPurchaseInvoiceDocumentQuery(
        ReportQueryParameters p, bool excludeChallanSourcedLines)
    {
        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE pi.\"InvoiceDate\" >= @FromDate AND pi.\"InvoiceDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "pi.\"FinancialYearId\"");
        SeriesDocumentChoice.AppendInvoice(where, "pi.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "pi.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendDocumentLineExistsFilters(p, dp, where, @"pi.""Id""", @"""PurchaseInvoiceId""", @"""PurchaseInvoiceItems""");

        // An invoice stays if any of its lines lacks a challan number. Its totals still come from
        // the header and all of its lines.
        if (excludeChallanSourcedLines)
        {
            where.Append($"""
                 AND EXISTS (
                    SELECT 1 FROM {Tx}."PurchaseInvoiceItems" x
                    WHERE x."PurchaseInvoiceId" = pi."Id"
                      AND COALESCE(x."SourceChallanNo", '') = '')
                """);
        }

        // Unlike the sales invoice document query, this sum has no IsReturnLine sign: lines of 10
        // + 0 and 4 + 1 give 15.
        var qtySubquery = $"""
            (SELECT COALESCE(SUM(x."Qty" + x."FreeQty"), 0)
             FROM {Tx}."PurchaseInvoiceItems" x
             WHERE x."PurchaseInvoiceId" = pi."Id")
            """;

        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "pi.\"InvoiceDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "pi.\"NetTotal\"");

        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."PurchaseInvoices" pi
            INNER JOIN {Master}."Parties" p ON p."Id" = pi."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    // ------------------------------------------------------------------
    // Purchase Return
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildPurchaseReturnQuery(
        ReportQueryParameters p, bool useDocumentTotal)
    {
        // Debit-note lines flagged as purchase returns, built the same way as the sales return
        // query.
        if (useDocumentTotal)
            return BuildPurchaseReturnDocumentQuery(p);

        var dp = CreateBaseParameters(p);

        var where = new StringBuilder();
        where.Append(" WHERE dn.\"IsPurchaseReturn\" = TRUE");
        where.Append($" AND dn.\"NoteDate\" >= @FromDate AND dn.\"NoteDate\" <= @ToDate");
        SeriesDocumentChoice.AppendInvoice(where, "dn.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, "dn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "dn.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendProductAndCompanyFilters(p, dp, where);

        // Like sales returns, amounts come from ReturnLineNetAmount and stay positive. For
        // example, a line with NetAmount 0, Amount 50 and GSTAmount 6 gives 56.
        var select = LineDimensionSelect
            .Replace("{DATE}", "dn.\"NoteDate\"")
            .Replace("{LINE_AMOUNT}", ReturnLineNetAmount);

        var sql = $"""
            SELECT {select}
            FROM {Tx}."DebitNoteItems" li
            INNER JOIN {Tx}."DebitNotes" dn ON dn."Id" = li."DebitNoteId"
            INNER JOIN {Master}."Parties" p ON p."Id" = dn."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per purchase-return debit note, with header NetAmount and an unsigned
    /// quantity sum.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildPurchaseReturnDocumentQuery(ReportQueryParameters p)
    {
        var dp = CreateBaseParameters(p);

        var where = new StringBuilder();
        where.Append(" WHERE dn.\"IsPurchaseReturn\" = TRUE");
        where.Append($" AND dn.\"NoteDate\" >= @FromDate AND dn.\"NoteDate\" <= @ToDate");
        SeriesDocumentChoice.AppendInvoice(where, "dn.\"DocumentSeriesId\"", p.SeriesChoice);
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, where, "dn.\"NoteDate\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "dn.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        // Both identifier arguments must carry their own double quotes. This one is written with
        // escaped quotes, and the rest use verbatim strings that produce the same text.
        AppendDocumentLineExistsFilters(p, dp, where, @"dn.""Id""", @"""DebitNoteId""", "\"DebitNoteItems\"");

        // The subquery's x is scoped to its own parentheses, so it does not clash with the x used
        // in the EXISTS filters.
        var qtySubquery = $"""
            (SELECT COALESCE(SUM(x."Qty" + x."FreeQty"), 0)
             FROM {Tx}."DebitNoteItems" x
             WHERE x."DebitNoteId" = dn."Id")
            """;

        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "dn.\"NoteDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "dn.\"NetAmount\"");

        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."DebitNotes" dn
            INNER JOIN {Master}."Parties" p ON p."Id" = dn."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    // ------------------------------------------------------------------
    // Sales Challan
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildSalesChallanQuery(
        ReportQueryParameters p, bool useDocumentTotal)
    {
        // Sales challans have no series filter, unlike invoices and notes.
        if (useDocumentTotal)
            return BuildSalesChallanDocumentQuery(p);

        // Apart from the missing series filter, the WHERE is built like the sales invoice one. The
        // challan's own salesman is joined as sm_inv.
        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE sc.\"ChallanDate\" >= @FromDate AND sc.\"ChallanDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "sc.\"FinancialYearId\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "sc.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", "sm_inv", "sm_party");
        AppendProductAndCompanyFilters(p, dp, where);

        // Challan lines are never signed. Every line adds its quantity and its Amount (GST included).
        var select = LineDimensionSelect
            .Replace("{DATE}", "sc.\"ChallanDate\"")
            .Replace("{LINE_AMOUNT}", LineNetAmount);

        // The FROM mirrors the sales invoice line query, with challan tables in place of invoice
        // tables.
        var sql = $"""
            SELECT {select}
            FROM {Tx}."SalesChallanItems" li
            INNER JOIN {Tx}."SalesChallans" sc ON sc."Id" = li."SalesChallanId"
            INNER JOIN {Master}."Parties" p ON p."Id" = sc."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_inv ON sm_inv."Id" = sc."SalesmanId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per sales challan, with header NetTotal and an unsigned quantity sum over
    /// its lines.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildSalesChallanDocumentQuery(ReportQueryParameters p)
    {
        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE sc.\"ChallanDate\" >= @FromDate AND sc.\"ChallanDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "sc.\"FinancialYearId\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "sc.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", "sm_inv", "sm_party");
        // Product, company and main company filters only select which challans appear. The
        // challan's totals stay whole.
        AppendDocumentLineExistsFilters(p, dp, where, @"sc.""Id""", @"""SalesChallanId""", @"""SalesChallanItems""");

        var qtySubquery = $"""
            (SELECT COALESCE(SUM(x."Qty" + x."FreeQty"), 0)
             FROM {Tx}."SalesChallanItems" x
             WHERE x."SalesChallanId" = sc."Id")
            """;

        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "sc.\"ChallanDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "sc.\"NetTotal\"");

        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."SalesChallans" sc
            INNER JOIN {Master}."Parties" p ON p."Id" = sc."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_inv ON sm_inv."Id" = sc."SalesmanId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    // ------------------------------------------------------------------
    // Purchase Challan
    // ------------------------------------------------------------------

    public static (string Sql, DynamicParameters Parameters) BuildPurchaseChallanQuery(
        ReportQueryParameters p, bool useDocumentTotal)
    {
        // Purchase challans likewise have no series filter, and only the party's salesman is
        // joined.
        if (useDocumentTotal)
            return BuildPurchaseChallanDocumentQuery(p);

        var dp = CreateBaseParameters(p);

        var where = new StringBuilder();
        where.Append($" WHERE pc.\"ChallanDate\" >= @FromDate AND pc.\"ChallanDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "pc.\"FinancialYearId\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "pc.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendProductAndCompanyFilters(p, dp, where);

        // Every line adds its stored Amount and quantity, with no sign.
        var select = LineDimensionSelect
            .Replace("{DATE}", "pc.\"ChallanDate\"")
            .Replace("{LINE_AMOUNT}", LineNetAmount);

        var sql = $"""
            SELECT {select}
            FROM {Tx}."PurchaseChallanItems" li
            INNER JOIN {Tx}."PurchaseChallans" pc ON pc."Id" = li."PurchaseChallanId"
            INNER JOIN {Master}."Parties" p ON p."Id" = pc."PartyId"
            INNER JOIN {Master}."Products" pr ON pr."Id" = li."ProductId"
            LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
            LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Returns one row per purchase challan, with header NetTotal and an unsigned quantity sum over
    /// its lines.
    /// </summary>
    private static (string Sql, DynamicParameters Parameters) BuildPurchaseChallanDocumentQuery(ReportQueryParameters p)
    {
        var dp = CreateBaseParameters(p);
        var where = new StringBuilder();
        where.Append($" WHERE pc.\"ChallanDate\" >= @FromDate AND pc.\"ChallanDate\" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, where, "pc.\"FinancialYearId\"");
        SalesRegisterSqlBuilder.AppendPartyFilter(p, dp, where, "pc.\"PartyId\"");
        SalesRegisterSqlBuilder.AppendDimensionFilters(p, dp, where, "p", null, "sm_party");
        AppendDocumentLineExistsFilters(p, dp, where, @"pc.""Id""", @"""PurchaseChallanId""", @"""PurchaseChallanItems""");

        var qtySubquery = $"""
            (SELECT COALESCE(SUM(x."Qty" + x."FreeQty"), 0)
             FROM {Tx}."PurchaseChallanItems" x
             WHERE x."PurchaseChallanId" = pc."Id")
            """;

        var docSelect = DocumentPartySelect
            .Replace("{DATE}", "pc.\"ChallanDate\"")
            .Replace("{DOC_QTY}", qtySubquery)
            .Replace("{DOC_AMOUNT}", "pc.\"NetTotal\"");

        var sql = $"""
            SELECT {docSelect}
            FROM {Tx}."PurchaseChallans" pc
            INNER JOIN {Master}."Parties" p ON p."Id" = pc."PartyId"
            LEFT JOIN {Master}."Areas" a ON a."Id" = p."AreaId"
            LEFT JOIN {Master}."Cities" c ON c."Id" = p."CityId"
            LEFT JOIN {Master}."Roots" rt ON rt."Id" = p."RootId"
            LEFT JOIN {Master}."Salesmen" sm_party ON sm_party."Id" = p."SalesmanId"
            {where}
            """;

        return (sql, dp);
    }

    /// <summary>
    /// Adds line-level filters for document-grain queries. documentIdColumn is the outer document
    /// key, and itemForeignKey and itemsTable name the line table and its link to that key.
    /// </summary>
    private static void AppendDocumentLineExistsFilters(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder where,
        string documentIdColumn,
        string itemForeignKey,
        string itemsTable)
    {
        // itemsTable arrives already quoted, so "\"SalesInvoiceItems\"" becomes
        // transactions."SalesInvoiceItems". itemForeignKey is quoted too, since it is spliced
        // right after x.
        var itemsTableQualified = $"{Tx}.{itemsTable}";

        SalesRegisterSqlBuilder.AppendProductExistsFilter(p, parameters, where, documentIdColumn, itemForeignKey, itemsTableQualified);

        // One EXISTS holds both company conditions. When both lists are set, a single line must
        // match a division in CompanyIds and a main company in MainCompanyIds; two different lines
        // cannot satisfy them separately. The pr, cd and mc aliases exist only inside this
        // subquery.
        if (p.CompanyIds.Count > 0 || p.MainCompanyIds.Count > 0)
        {
            where.Append($"""
                 AND EXISTS (
                    SELECT 1
                    FROM {itemsTableQualified} x
                    INNER JOIN {Master}."Products" pr ON pr."Id" = x."ProductId"
                    LEFT JOIN {Master}."CompanyDivisions" cd ON cd."Id" = pr."CompanyDivisionId"
                    LEFT JOIN {Master}."MainCompanies" mc ON mc."Id" = cd."MainCompanyId"
                    WHERE x.{itemForeignKey} = {documentIdColumn}
                """);

            // The parameter names match those in AppendProductAndCompanyFilters. Each builder
            // calls only one of the two helpers, so each name is added once per query.
            if (p.CompanyIds.Count > 0)
            {
                where.Append(" AND cd.\"Id\" = ANY(@CompanyIds)");
                parameters.Add("CompanyIds", p.CompanyIds);
            }

            if (p.MainCompanyIds.Count > 0)
            {
                where.Append(" AND mc.\"Id\" = ANY(@MainCompanyIds)");
                parameters.Add("MainCompanyIds", p.MainCompanyIds);
            }

            where.Append(")");
        }

        // Route is an attribute of the party, so it is tested directly on the outer alias p, with
        // no EXISTS needed.
        if (p.RootIds.Count > 0)
        {
            where.Append(" AND p.\"RootId\" = ANY(@RootIds)");
            parameters.Add("RootIds", p.RootIds);
        }
    }

    // ------------------------------------------------------------------
    // Shared
    // ------------------------------------------------------------------

    private static DynamicParameters CreateBaseParameters(ReportQueryParameters p)
    {
        // A new DynamicParameters is created for each query, so parameters never carry over from
        // one build to the next.
        var dp = new DynamicParameters();
        // FromDate is bound exactly as given, including any time part.
        dp.Add("FromDate", p.FromDate);
        // ToDate is widened to the last tick of its day. A ToDate at any time of a day becomes
        // 23:59:59.9999999 of that day, so rows stamped later that day still pass <= @ToDate.
        dp.Add("ToDate", p.ToDate.Date.AddDays(1).AddTicks(-1));
        // Optional values add no parameter at all when they are absent.
        if (p.FyStartDate.HasValue)
            dp.Add("FyStartDate", p.FyStartDate.Value);
        // FyEndDate is widened to the last tick of its day in the same way as ToDate.
        if (p.FyEndDate.HasValue)
            dp.Add("FyEndDate", p.FyEndDate.Value.Date.AddDays(1).AddTicks(-1));
        if (p.FinancialYearId.HasValue)
            dp.Add("FinancialYearId", p.FinancialYearId.Value);
        return dp;
    }

    /// <summary>
    /// Line-grain filters. An empty list adds neither a condition nor a parameter, so it places no
    /// restriction on that dimension.
    /// </summary>
    private static void AppendProductAndCompanyFilters(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder where)
    {
        // The whole list is bound as one parameter and matched with ANY, so a single placeholder
        // covers any number of ids.
        if (p.ProductIds.Count > 0)
        {
            where.Append(" AND pr.\"Id\" = ANY(@ProductIds)");
            parameters.Add("ProductIds", p.ProductIds);
        }

        // cd and mc come from LEFT JOINs. A line whose product has no division yields a null
        // cd."Id" and fails this test, but such lines stay when CompanyIds is empty.
        if (p.CompanyIds.Count > 0)
        {
            where.Append(" AND cd.\"Id\" = ANY(@CompanyIds)");
            parameters.Add("CompanyIds", p.CompanyIds);
        }

        if (p.MainCompanyIds.Count > 0)
        {
            where.Append(" AND mc.\"Id\" = ANY(@MainCompanyIds)");
            parameters.Add("MainCompanyIds", p.MainCompanyIds);
        }

        // Same route test on the party as in AppendDocumentLineExistsFilters, so both grains
        // filter routes identically.
        if (p.RootIds.Count > 0)
        {
            where.Append(" AND p.\"RootId\" = ANY(@RootIds)");
            parameters.Add("RootIds", p.RootIds);
        }
    }
}
