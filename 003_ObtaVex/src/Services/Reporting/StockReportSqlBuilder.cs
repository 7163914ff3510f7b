/*
 * Builds PostgreSQL queries for batch-level and product-level stock reports, each returned with a
 * Dapper parameter bag. Each public builder starts from one of two SELECT texts and adds a WHERE
 * on active products plus optional product and company id filters. It then appends its own stock
 * condition and ORDER BY. Placeholders for the id lists appear only when CreateStockParameters
 * adds the matching parameter, since both check the same non-empty counts.
 */
using System.Text;
using Dapper;
using ObtaVex.Services.Printing;

namespace ObtaVex.Services.Reporting;

internal static class StockReportSqlBuilder
{
    private const string BatchSelect = @"SELECT
    p.""Id""              AS ProductId,
    p.""Code""            AS ProductCode,
    p.""ItemName""        AS ProductName,
    p.""Pack""            AS Pack,
    cd.""Id""             AS CompanyDivisionId,
    cd.""Name""           AS CompanyDivisionName,
    cd.""Name""           AS CompanyName,
    sb.""BatchNo""        AS BatchNo,
    sb.""ExpiryDate""     AS ExpiryDate,
    sb.""OpeningQty""     AS OpeningQty,
    sb.""ReceivedQty""    AS ReceivedQty,
    sb.""DespatchedQty""  AS DespatchedQty,
    sb.""ClosingQty""     AS ClosingQty,
    sb.""MRP""            AS MRP,
    sb.""PurchaseRate""   AS PurchaseRate,
    sb.""NPR""            AS NPR,
    sb.""SaleRate""       AS SaleRate,
    sb.""ClosingQty"" * sb.""MRP"" AS MRPValue,
    CASE
        WHEN sb.""ExpiryDate"" IS NULL THEN 0
        ELSE (sb.""ExpiryDate"" - @Today::date)
    END AS DaysToExpiry
FROM transactions.""StockBatches"" sb
INNER JOIN master.""Products"" p ON p.""Id"" = sb.""ProductId""
LEFT JOIN master.""CompanyDivisions"" cd ON cd.""Id"" = p.""CompanyDivisionId""";

    /// <summary>
    /// Product-level stock. Shortage is MinStock minus ClosingQty, so 4 in stock against a minimum
    /// of 10 gives 6, and overstock gives a negative value.
    /// </summary>
    private const string ProductSelect = @"SELECT
    p.""Id""              AS ProductId,
    p.""Code""            AS ProductCode,
    p.""ItemName""        AS ProductName,
    p.""Pack""            AS Pack,
    cd.""Id""             AS CompanyDivisionId,
    cd.""Name""           AS CompanyDivisionName,
    cd.""Name""           AS CompanyName,
    p.""ClosingQty""      AS ClosingQty,
    p.""MinStock""        AS MinStock,
    p.""MaxStock""        AS MaxStock,
    p.""ReorderLevel""    AS ReorderLevel,
    p.""NetPurchaseRate"" AS NPR,
    p.""Mrp""             AS MRP,
    p.""SaleRate1""       AS SaleRate,
    p.""ClosingQty"" * p.""NetPurchaseRate"" AS CostValue,
    p.""ClosingQty"" * p.""SaleRate1""       AS SaleValue,
    p.""ClosingQty"" * p.""Mrp""             AS MRPValue,
    p.""MinStock"" - p.""ClosingQty""        AS Shortage
FROM master.""Products"" p
LEFT JOIN master.""CompanyDivisions"" cd ON cd.""Id"" = p.""CompanyDivisionId""";

    public static (string Sql, DynamicParameters Parameters) BuildBatchStockDetailQuery(ReportQueryParameters p)
    {
        var parameters = CreateStockParameters(p);
        var sql = new StringBuilder(BatchSelect);
        sql.Append(BuildBatchWhere(p, parameters));
        // Drops only zero balances; positive and negative balances both stay.
        sql.Append(" AND sb.\"ClosingQty\" <> 0");
        sql.Append(" ORDER BY p.\"ItemName\", sb.\"BatchNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildNearExpiryQuery(
        ReportQueryParameters p,
        DateTime today,
        DateTime cutoff)
    {
        // The caller's today feeds @Today, so DaysToExpiry and the lower bound below use the same
        // date.
        var parameters = CreateStockParameters(p, today);
        parameters.Add("ExpiryCutoff", cutoff.Date);
        var sql = new StringBuilder(BatchSelect);
        sql.Append(BuildBatchWhere(p, parameters));
        // Keeps stocked batches that expire after today and on or before the cutoff. With today
        // the 1st and the cutoff the 31st, expiries from the 2nd to the 31st are listed, and a
        // batch expiring today is not.
        sql.Append(" AND sb.\"ClosingQty\" > 0");
        sql.Append(" AND sb.\"ExpiryDate\" IS NOT NULL");
        sql.Append(" AND sb.\"ExpiryDate\" <= @ExpiryCutoff");
        sql.Append(" AND sb.\"ExpiryDate\" > @Today::date");
        sql.Append(" ORDER BY sb.\"ExpiryDate\", p.\"ItemName\", sb.\"BatchNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildExpiredStockQuery(
        ReportQueryParameters p,
        DateTime expiryUpto)
    {
        // @Today comes from the system date. Because the filter below has no lower bound, batches
        // expiring by expiryUpto appear whether that date has passed or is still ahead.
        var parameters = CreateStockParameters(p, DateTime.Today);
        parameters.Add("ExpiryUpto", expiryUpto.Date);
        var sql = new StringBuilder(BatchSelect);
        sql.Append(BuildBatchWhere(p, parameters));
        sql.Append(" AND sb.\"ClosingQty\" > 0");
        sql.Append(" AND sb.\"ExpiryDate\" IS NOT NULL");
        sql.Append(" AND sb.\"ExpiryDate\"::date <= @ExpiryUpto");
        sql.Append(" ORDER BY sb.\"ExpiryDate\", p.\"ItemName\", sb.\"BatchNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildNegativeStockQuery(ReportQueryParameters p)
    {
        var parameters = CreateStockParameters(p);
        var sql = new StringBuilder(BatchSelect);
        sql.Append(BuildBatchWhere(p, parameters));
        sql.Append(" AND sb.\"ClosingQty\" < 0");
        sql.Append(" ORDER BY p.\"ItemName\", sb.\"BatchNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildMinStockAlertQuery(ReportQueryParameters p)
    {
        var parameters = CreateStockParameters(p);
        var sql = new StringBuilder(ProductSelect);
        sql.Append(BuildProductWhere(p, parameters));
        // Products with a minimum of 0 or less never alert. Stock equal to the minimum does not
        // alert either; only stock strictly below it does.
        sql.Append(" AND p.\"MinStock\" > 0");
        sql.Append(" AND p.\"ClosingQty\" < p.\"MinStock\"");
        sql.Append(" ORDER BY p.\"ItemName\", p.\"Code\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildStockValuationQuery(ReportQueryParameters p)
    {
        var parameters = CreateStockParameters(p);
        var sql = new StringBuilder(ProductSelect);
        sql.Append(BuildProductWhere(p, parameters));
        // Zero and negative balances are left out of the valuation.
        sql.Append(" AND p.\"ClosingQty\" > 0");
        sql.Append(" ORDER BY p.\"ItemName\", p.\"Code\"");
        return (sql.ToString(), parameters);
    }

    private static DynamicParameters CreateStockParameters(
        ReportQueryParameters p,
        DateTime? today = null)
    {
        var parameters = new DynamicParameters();
        // @Today is always added because BatchSelect refers to it, even for product queries that
        // don't.
        parameters.Add("Today", (today ?? DateTime.Today).Date);
        if (p.ProductIds.Count > 0)
            parameters.Add("ProductIds", p.ProductIds);
        if (p.CompanyIds.Count > 0)
            parameters.Add("CompanyIds", p.CompanyIds);
        return parameters;
    }

    private static StringBuilder BuildBatchWhere(ReportQueryParameters p, DynamicParameters parameters)
    {
        // Starts the WHERE so every later filter can begin with AND.
        var where = new StringBuilder(" WHERE p.\"IsActive\" = TRUE");
        AppendCommonProductFilters(p, where);
        return where;
    }

    private static StringBuilder BuildProductWhere(ReportQueryParameters p, DynamicParameters parameters)
    {
        var where = new StringBuilder(" WHERE p.\"IsActive\" = TRUE");
        AppendCommonProductFilters(p, where);
        return where;
    }

    private static void AppendCommonProductFilters(ReportQueryParameters p, StringBuilder @where)
    {
        // ANY compares against the list passed as an array. An empty list adds no clause, so it
        // means no filter rather than no rows.
        if (p.ProductIds.Count > 0)
            @where.Append(" AND p.\"Id\" = ANY(@ProductIds)");
        if (p.CompanyIds.Count > 0)
            @where.Append(" AND p.\"CompanyDivisionId\" = ANY(@CompanyIds)");
    }
}
