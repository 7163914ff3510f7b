/*
 * Builds SQL fragments that hide or isolate documents whose series moves stock but not accounts,
 * and vouchers whose series settles such documents. StockOnlyReportFilter turns run options and
 * filters into include flags. StockOnlyReportSql takes a flag plus column expressions from the
 * caller, writes those expressions straight into the SQL text, and appends an AND clause to the
 * caller's StringBuilder, so the builder must already contain a WHERE.
 */
using System.Text;
using Dapper;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Printing;

namespace ObtaVex.Services.Reporting;

public static class StockOnlyReportFilter
{
    /// <summary>
    /// Includes the documents when either flag is true, so a filter set to false cannot override a
    /// run option set to true.
    /// </summary>
    public static bool IncludeStockOnlyDocuments(ReportRunOptions options)
    {
        return options.IncludeStockOnlyDocuments || options.Filter.IncludeStockOnlyDocuments;
    }

    public static bool IncludeStockOnlyDocuments(ReportFilter filter)
    {
        return filter.IncludeStockOnlyDocuments;
    }

    public static bool IncludeStockSettlementVouchers(ReportRunOptions options)
    {
        return options.IncludeStockSettlementVouchers || options.Filter.IncludeStockSettlementVouchers;
    }

    public static bool IncludeStockSettlementVouchers(ReportFilter filter)
    {
        return filter.IncludeStockSettlementVouchers;
    }
}
internal static class StockOnlyReportSql
{
    /// <summary>
    /// These are written into the SQL as literals rather than parameters, and every invoice-type
    /// test below reads these two fields.
    /// </summary>
    private static readonly int SalesInvoiceType = 1;
    private static readonly int PurchaseInvoiceType = 2;

    public static void AppendExcludeStockOnlyInvoice(
        StringBuilder sql,
        string seriesIdColumn,
        bool includeStockOnly)
    {
        if (includeStockOnly)
        {
            return;
        }

        // Drops a row only when its series has no account effect, has a stock effect and is one of
        // the two invoice types; a series id with no matching row is kept.
        sql.Append($@" AND NOT EXISTS (
    SELECT 1
    FROM transactions.""DocumentSeries"" ds
    WHERE ds.""Id"" = {seriesIdColumn}
      AND ds.""AccountEffect"" = FALSE
      AND ds.""StockEffect"" = TRUE
      AND ds.""DocumentType"" IN ({SalesInvoiceType}, {PurchaseInvoiceType})
 )");
    }

    public static void AppendExcludeSettlementSeries(
        StringBuilder sql,
        string seriesIdColumn,
        bool includeSettlement)
    {
        if (includeSettlement)
        {
            return;
        }

        sql.Append($@" AND NOT EXISTS (
    SELECT 1
    FROM transactions.""DocumentSeries"" ds
    WHERE ds.""Id"" = {seriesIdColumn}
      AND ds.""SettlesStockOnlyDocuments"" = TRUE
 )");
    }

    /// <summary>
    /// Positive form of the clause above, for queries limited to stock-only invoices; it is
    /// returned as a string that starts with a newline and AND.
    /// </summary>
    public static string StockOnlyInvoiceExists(string seriesIdColumn)
    {
        return $@"
 AND EXISTS (
    SELECT 1
    FROM transactions.""DocumentSeries"" ds
    WHERE ds.""Id"" = {seriesIdColumn}
      AND ds.""AccountEffect"" = FALSE
      AND ds.""StockEffect"" = TRUE
      AND ds.""DocumentType"" IN ({SalesInvoiceType}, {PurchaseInvoiceType})
 )";
    }

    public static string SettlementSeriesExists(string seriesIdColumn)
    {
        return $@"
 AND EXISTS (
    SELECT 1
    FROM transactions.""DocumentSeries"" ds
    WHERE ds.""Id"" = {seriesIdColumn}
      AND ds.""SettlesStockOnlyDocuments"" = TRUE
 )";
    }

    /// <summary>
    /// Tests only the literal voucher types 'Receipt' and 'Payment'; rows of any other type are
    /// never excluded here.
    /// </summary>
    public static void AppendExcludeSettlementPostings(
        StringBuilder sql,
        string voucherTypeColumn,
        string voucherIdColumn,
        bool includeSettlement)
    {
        if (includeSettlement)
        {
            return;
        }

        sql.Append($@" AND NOT (
    ({voucherTypeColumn} = 'Receipt' AND EXISTS (
        SELECT 1
        FROM transactions.""ReceiptVouchers"" rv
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = rv.""DocumentSeriesId""
        WHERE rv.""Id"" = {voucherIdColumn}
          AND ds.""SettlesStockOnlyDocuments"" = TRUE
    ))
    OR
    ({voucherTypeColumn} = 'Payment' AND EXISTS (
        SELECT 1
        FROM transactions.""PaymentVouchers"" pv
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = pv.""DocumentSeriesId""
        WHERE pv.""Id"" = {voucherIdColumn}
          AND ds.""SettlesStockOnlyDocuments"" = TRUE
    ))
 )");
    }

    /// <summary>
    /// All adds nothing, and StockOnly keeps TRUE rows. OneSeries with a positive id keeps rows
    /// whose column equals whether that series is a stock-only invoice series or a settlement
    /// series. Every other case keeps FALSE rows, including OneSeries with a null or non-positive
    /// id.
    /// </summary>
    public static void AppendOpeningBalanceScope(
        StringBuilder sql,
        string isStockOnlyColumn,
        SeriesDocumentChoice choice)
    {
        if (choice.Scope == DocumentSeriesScope.All)
        {
            return;
        }

        if (choice.Scope == DocumentSeriesScope.StockOnly)
        {
            sql.Append($" AND {isStockOnlyColumn} = TRUE");
            return;
        }

        if (choice.Scope == DocumentSeriesScope.OneSeries
            && choice.SeriesId is { } seriesId and > 0)
        {
            // Example: if series 7 settles stock-only documents, EXISTS is TRUE and only rows with
            // the column TRUE pass.
            sql.Append($@" AND {isStockOnlyColumn} = EXISTS (
    SELECT 1
    FROM transactions.""DocumentSeries"" ds
    WHERE ds.""Id"" = {seriesId}
      AND (
        (ds.""AccountEffect"" = FALSE AND ds.""StockEffect"" = TRUE
         AND ds.""DocumentType"" IN ({SalesInvoiceType}, {PurchaseInvoiceType}))
        OR ds.""SettlesStockOnlyDocuments"" = TRUE
      )
 )");
            return;
        }

        sql.Append($" AND {isStockOnlyColumn} = FALSE");
    }

    /// <summary>
    /// Always appends, with no include flag. Sales ('Sales' or 'Sale') and purchases match only
    /// their own invoice type, while receipts and payments are dropped when their series settles
    /// stock-only documents.
    /// </summary>
    public static void AppendExcludeNonAccountingPostings(
        StringBuilder sql,
        string voucherTypeColumn,
        string voucherIdColumn)
    {
        sql.Append($@" AND NOT (
    ({voucherTypeColumn} IN ('Sales', 'Sale') AND EXISTS (
        SELECT 1
        FROM transactions.""SalesInvoices"" s
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = s.""DocumentSeriesId""
        WHERE s.""Id"" = {voucherIdColumn}
          AND ds.""AccountEffect"" = FALSE
          AND ds.""StockEffect"" = TRUE
          AND ds.""DocumentType"" = {SalesInvoiceType}
    ))
    OR
    ({voucherTypeColumn} = 'Purchase' AND EXISTS (
        SELECT 1
        FROM transactions.""PurchaseInvoices"" pu
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = pu.""DocumentSeriesId""
        WHERE pu.""Id"" = {voucherIdColumn}
          AND ds.""AccountEffect"" = FALSE
          AND ds.""StockEffect"" = TRUE
          AND ds.""DocumentType"" = {PurchaseInvoiceType}
    ))
    OR
    ({voucherTypeColumn} = 'Receipt' AND EXISTS (
        SELECT 1
        FROM transactions.""ReceiptVouchers"" rv
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = rv.""DocumentSeriesId""
        WHERE rv.""Id"" = {voucherIdColumn}
          AND ds.""SettlesStockOnlyDocuments"" = TRUE
    ))
    OR
    ({voucherTypeColumn} = 'Payment' AND EXISTS (
        SELECT 1
        FROM transactions.""PaymentVouchers"" pv
        INNER JOIN transactions.""DocumentSeries"" ds ON ds.""Id"" = pv.""DocumentSeriesId""
        WHERE pv.""Id"" = {voucherIdColumn}
          AND ds.""SettlesStockOnlyDocuments"" = TRUE
    ))
 )");
    }
}
