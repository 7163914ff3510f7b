/*
 * Builds PostgreSQL queries, run through Dapper, that summarise documents per date into cash and
 * credit bill counts and net-amount totals. Each public single-type builder supplies an inner
 * SELECT that exposes document_date, is_cash and net_amount. A private helper then appends the
 * date, financial-year and document-series filters and wraps the result in the shared grouping
 * select. BuildCombinedQuery instead joins the selected document types with UNION ALL, tags each
 * with entry_type, and groups by type and date. Parameters come from
 * SalesRegisterSqlBuilder.CreateBaseParameters, so the @FromDate, @ToDate and @FinancialYearId
 * names must match what it binds.
 */
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

/// <summary>Daily count + amount summary queries (sales, purchase, combined).</summary>
internal static class DailyDateSummarySqlBuilder
{
    /// <summary>
    /// This outer aggregate ends with an open "FROM (", so callers append the inner select and then
    /// close it with ") d" and GROUP BY. FILTER splits one pass into cash and credit. COALESCE
    /// turns a SUM over zero matching rows into 0 instead of NULL, while COUNT already yields 0.
    /// </summary>
    private const string BillTypeSummarySelect =
        """
        SELECT
            d.document_date AS "Date",
            COUNT(*) FILTER (WHERE d.is_cash) AS "CashBillCount",
            COALESCE(SUM(d.net_amount) FILTER (WHERE d.is_cash), 0) AS "CashAmount",
            COUNT(*) FILTER (WHERE NOT d.is_cash) AS "CreditBillCount",
            COALESCE(SUM(d.net_amount) FILTER (WHERE NOT d.is_cash), 0) AS "CreditAmount"
        FROM (
        """;

    /// <summary>
    /// A BillType of 0 counts as cash; any other value counts as credit.
    /// </summary>
    public static (string Sql, DynamicParameters P) BuildSalesQuery(ReportQueryParameters p) =>
        BuildBillTypeDocumentQuery(
            p,
            """
            SELECT
                si."InvoiceDate"::date AS document_date,
                si."BillType" = 0 AS is_cash,
                si."NetTotal" AS net_amount
            FROM transactions."SalesInvoices" si
            """,
            "si.\"InvoiceDate\"",
            "si.\"FinancialYearId\"");

    public static (string Sql, DynamicParameters P) BuildPurchaseQuery(ReportQueryParameters p) =>
        BuildBillTypeDocumentQuery(
            p,
            """
            SELECT
                pi."InvoiceDate"::date AS document_date,
                pi."BillType" = 0 AS is_cash,
                pi."NetTotal" AS net_amount
            FROM transactions."PurchaseInvoices" pi
            """,
            "pi.\"InvoiceDate\"",
            "pi.\"FinancialYearId\"");

    /// <summary>
    /// Credit notes pass null for the financial-year column, so only the date bounds scope them.
    /// The fragment's own WHERE makes the helper join the later conditions with AND.
    /// </summary>
    public static (string Sql, DynamicParameters P) BuildSalesReturnQuery(ReportQueryParameters p) =>
        BuildBillTypeDocumentQuery(
            p,
            """
            SELECT
                cn."NoteDate"::date AS document_date,
                cn."BillType" = 0 AS is_cash,
                cn."NetAmount" AS net_amount
            FROM transactions."CreditNotes" cn
            WHERE cn."IsSalesReturn" = TRUE
            """,
            "cn.\"NoteDate\"",
            null);

    public static (string Sql, DynamicParameters P) BuildPurchaseReturnQuery(ReportQueryParameters p) =>
        BuildBillTypeDocumentQuery(
            p,
            """
            SELECT
                dn."NoteDate"::date AS document_date,
                dn."BillType" = 0 AS is_cash,
                dn."NetAmount" AS net_amount
            FROM transactions."DebitNotes" dn
            WHERE dn."IsPurchaseReturn" = TRUE
            """,
            "dn.\"NoteDate\"",
            null);

    /// <summary>
    /// A receipt with Mode 0 counts as cash. Voucher fragments go through the payment-mode helper,
    /// which adds no financial-year column filter.
    /// </summary>
    public static (string Sql, DynamicParameters P) BuildReceiptQuery(ReportQueryParameters p) =>
        BuildPaymentModeDocumentQuery(
            p,
            """
            SELECT
                rv."VoucherDate"::date AS document_date,
                rv."Mode" = 0 AS is_cash,
                rv."NetAmount" AS net_amount
            FROM transactions."ReceiptVouchers" rv
            """,
            "rv.\"VoucherDate\"");

    public static (string Sql, DynamicParameters P) BuildPaymentQuery(ReportQueryParameters p) =>
        BuildPaymentModeDocumentQuery(
            p,
            """
            SELECT
                pv."VoucherDate"::date AS document_date,
                pv."Mode" = 0 AS is_cash,
                pv."NetAmount" AS net_amount
            FROM transactions."PaymentVouchers" pv
            """,
            "pv.\"VoucherDate\"");

    public static (string Sql, DynamicParameters P) BuildCombinedQuery(ReportQueryParameters p)
    {
        var pp = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        var inner = new StringBuilder();

        // Adds one UNION ALL branch with its own date, year and series filters, because conditions
        // inside a union branch apply only to that branch.
        void Append(string fragment, string dateColumn, string? fyColumn)
        {
            if (inner.Length > 0)
                inner.Append(" UNION ALL ");
            inner.Append(fragment);
            // Any fragment that contains the text WHERE is treated as already filtered, so the
            // date range is joined with AND.
            var hasWhere = fragment.Contains("WHERE", StringComparison.OrdinalIgnoreCase);
            inner.Append(hasWhere ? " AND " : " WHERE ");
            inner.Append(dateColumn);
            inner.Append(" >= @FromDate AND ");
            inner.Append(dateColumn);
            inner.Append(" <= @ToDate");
            SalesRegisterSqlBuilder.AppendFyDateBounds(p, inner, dateColumn);
            // The year equality is written inline here rather than through
            // AppendFinancialYearScope. It is added only when a year id is set and the branch has
            // a year column.
            if (p.FinancialYearId.HasValue && !string.IsNullOrEmpty(fyColumn))
            {
                inner.Append(" AND ");
                inner.Append(fyColumn);
                inner.Append(" = @FinancialYearId");
            }

            // Both series filters run for every branch, and each one matches table names in the
            // fragment. Invoice and note branches get the invoice-series filter, and the voucher
            // filter finds no match in any combined branch.
            AppendStockOnlyInvoiceFilter(p, inner, fragment);
            AppendSettlementVoucherFilter(p, inner, fragment);
        }

        // Branches are appended in a fixed order: sales, sales return, purchase, purchase return.
        // A false flag skips its branch.
        if (p.IncludeSales)
        {
            Append(
                """
                SELECT 'Sale' AS entry_type,
                       si."InvoiceDate"::date AS document_date,
                       si."BillType" = 0 AS is_cash,
                       si."NetTotal" AS net_amount
                FROM transactions."SalesInvoices" si
                """,
                "si.\"InvoiceDate\"",
                "si.\"FinancialYearId\"");
        }

        if (p.IncludeSalesReturn)
        {
            Append(
                """
                SELECT 'Sales Return' AS entry_type,
                       cn."NoteDate"::date AS document_date,
                       cn."BillType" = 0 AS is_cash,
                       cn."NetAmount" AS net_amount
                FROM transactions."CreditNotes" cn
                WHERE cn."IsSalesReturn" = TRUE
                """,
                "cn.\"NoteDate\"",
                null);
        }

        if (p.IncludePurchase)
        {
            Append(
                """
                SELECT 'Purchase' AS entry_type,
                       pi."InvoiceDate"::date AS document_date,
                       pi."BillType" = 0 AS is_cash,
                       pi."NetTotal" AS net_amount
                FROM transactions."PurchaseInvoices" pi
                """,
                "pi.\"InvoiceDate\"",
                "pi.\"FinancialYearId\"");
        }

        if (p.IncludePurchaseReturn)
        {
            Append(
                """
                SELECT 'Purchase Return' AS entry_type,
                       dn."NoteDate"::date AS document_date,
                       dn."BillType" = 0 AS is_cash,
                       dn."NetAmount" AS net_amount
                FROM transactions."DebitNotes" dn
                WHERE dn."IsPurchaseReturn" = TRUE
                """,
                "dn.\"NoteDate\"",
                null);
        }

        // With no type selected the inner text is empty and the SQL would read "FROM ( ) d", so
        // the method throws before building it.
        if (inner.Length == 0)
            throw new InvalidOperationException("Select at least one entry type.");

        // Results are ordered by the entry_type text, so types come out as Purchase, Purchase
        // Return, Sale, Sales Return, each by date.
        var sql = new StringBuilder(
            """
            SELECT
                d.entry_type AS "EntryType",
                d.document_date AS "Date",
                COUNT(*) FILTER (WHERE d.is_cash) AS "CashBillCount",
                COALESCE(SUM(d.net_amount) FILTER (WHERE d.is_cash), 0) AS "CashAmount",
                COUNT(*) FILTER (WHERE NOT d.is_cash) AS "CreditBillCount",
                COALESCE(SUM(d.net_amount) FILTER (WHERE NOT d.is_cash), 0) AS "CreditAmount"
            FROM (
            """);
        sql.Append(inner);
        sql.Append(
            """
            ) d
            GROUP BY d.entry_type, d.document_date
            ORDER BY d.entry_type, d.document_date
            """);

        return (sql.ToString(), pp);
    }

    /// <summary>
    /// Used by the invoice and note builders. The year scope goes through AppendFinancialYearScope
    /// with the given column, which is null for note tables.
    /// </summary>
    private static (string Sql, DynamicParameters P) BuildBillTypeDocumentQuery(
        ReportQueryParameters p,
        string innerSelect,
        string dateColumn,
        string? financialYearColumn)
    {
        var pp = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        var sql = new StringBuilder(BillTypeSummarySelect);

        sql.Append(innerSelect);
        var hasWhere = innerSelect.Contains("WHERE", StringComparison.OrdinalIgnoreCase);
        sql.Append(hasWhere ? " AND " : " WHERE ");
        sql.Append(dateColumn);
        sql.Append(" >= @FromDate AND ");
        sql.Append(dateColumn);
        sql.Append(" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, sql, dateColumn);
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, sql, financialYearColumn);
        AppendStockOnlyInvoiceFilter(p, sql, innerSelect);

        sql.Append(
            """
            ) d
            GROUP BY d.document_date
            ORDER BY d.document_date
            """);
        return (sql.ToString(), pp);
    }

    /// <summary>
    /// Voucher fragments have no WHERE of their own, so WHERE is appended unconditionally. Only the
    /// date bounds and the settlement series filter apply.
    /// </summary>
    private static (string Sql, DynamicParameters P) BuildPaymentModeDocumentQuery(
        ReportQueryParameters p,
        string innerSelect,
        string dateColumn)
    {
        var pp = SalesRegisterSqlBuilder.CreateBaseParameters(p);
        var sql = new StringBuilder(BillTypeSummarySelect);

        sql.Append(innerSelect);
        sql.Append(" WHERE ");
        sql.Append(dateColumn);
        sql.Append(" >= @FromDate AND ");
        sql.Append(dateColumn);
        sql.Append(" <= @ToDate");
        SalesRegisterSqlBuilder.AppendFyDateBounds(p, sql, dateColumn);
        AppendSettlementVoucherFilter(p, sql, innerSelect);

        sql.Append(
            """
            ) d
            GROUP BY d.document_date
            ORDER BY d.document_date
            """);
        return (sql.ToString(), pp);
    }

    /// <summary>
    /// Picks the DocumentSeriesId column by the first table name found in the fragment, checked in
    /// this order. A fragment naming none of the four tables gets no series filter.
    /// </summary>
    private static void AppendStockOnlyInvoiceFilter(ReportQueryParameters p, StringBuilder sql, string fragment)
    {
        if (fragment.Contains("SalesInvoices", StringComparison.Ordinal))
        {
            SeriesDocumentChoice.AppendInvoice(sql, "si.\"DocumentSeriesId\"", p.SeriesChoice);
            return;
        }

        if (fragment.Contains("PurchaseInvoices", StringComparison.Ordinal))
        {
            SeriesDocumentChoice.AppendInvoice(sql, "pi.\"DocumentSeriesId\"", p.SeriesChoice);
            return;
        }

        if (fragment.Contains("CreditNotes", StringComparison.Ordinal))
        {
            SeriesDocumentChoice.AppendInvoice(sql, "cn.\"DocumentSeriesId\"", p.SeriesChoice);
            return;
        }

        if (fragment.Contains("DebitNotes", StringComparison.Ordinal))
            SeriesDocumentChoice.AppendInvoice(sql, "dn.\"DocumentSeriesId\"", p.SeriesChoice);
    }

    /// <summary>
    /// Same matching for voucher tables. Any other fragment is left unchanged.
    /// </summary>
    private static void AppendSettlementVoucherFilter(ReportQueryParameters p, StringBuilder sql, string fragment)
    {
        if (fragment.Contains("ReceiptVouchers", StringComparison.Ordinal))
        {
            SeriesDocumentChoice.AppendSettlement(
                sql,
                "rv.\"DocumentSeriesId\"",
                p.SeriesChoice);
            return;
        }

        if (fragment.Contains("PaymentVouchers", StringComparison.Ordinal))
            SeriesDocumentChoice.AppendSettlement(sql, "pv.\"DocumentSeriesId\"", p.SeriesChoice);
    }
}

/// <summary>
/// Property names match the quoted column aliases, so Dapper can map rows by name. EntryType stays
/// null for single-type queries, which do not select it.
/// </summary>
internal sealed class DailyDateSummarySqlRow
{
    public string? EntryType { get; init; }
    public DateTime Date { get; init; }
    public int CashBillCount { get; init; }
    public decimal CashAmount { get; init; }
    public int CreditBillCount { get; init; }
    public decimal CreditAmount { get; init; }
}
