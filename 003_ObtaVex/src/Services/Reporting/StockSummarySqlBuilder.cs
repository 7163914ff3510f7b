/*
 * Builds the stock summary query over active products: one row per product, with closing quantity
 * valued at net purchase rate and at MRP, ordered by item name and then code.
 */
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

internal static class StockSummarySqlBuilder
{
    private const string Select = @"SELECT
    p.""Id""              AS ProductId,
    p.""Code""            AS ProductCode,
    p.""ItemName""        AS ProductName,
    p.""Pack""            AS Pack,
    cd.""Id""              AS CompanyDivisionId,
    cd.""Name""           AS CompanyDivisionName,
    cd.""Name""           AS CompanyName,
    p.""ClosingQty""      AS ClosingQty,
    p.""NetPurchaseRate"" AS NPR,
    p.""Mrp""             AS MRP,
    p.""ClosingQty"" * p.""NetPurchaseRate"" AS NPRValue,
    p.""ClosingQty"" * p.""Mrp""             AS MRPValue,
    p.""MinStock""        AS MinStock,
    p.""MaxStock""        AS MaxStock
FROM master.""Products"" p
LEFT JOIN master.""CompanyDivisions"" cd ON cd.""Id"" = p.""CompanyDivisionId""";

    public static (string Sql, DynamicParameters Parameters) BuildQuery(ReportQueryParameters? p = null)
    {
        var sql = new StringBuilder(Select);
        sql.Append(" WHERE p.\"IsActive\" = TRUE");
        var parameters = new DynamicParameters();

        // p may be null, in which case the null-conditional comparison is false, so no id filter
        // is added and all active products are returned; an empty list behaves the same way.
        if (p?.ProductIds.Count > 0)
        {
            sql.Append(" AND p.\"Id\" = ANY(@ProductIds)");
            parameters.Add("ProductIds", p.ProductIds);
        }

        if (p?.CompanyIds.Count > 0)
        {
            sql.Append(" AND p.\"CompanyDivisionId\" = ANY(@CompanyIds)");
            parameters.Add("CompanyIds", p.CompanyIds);
        }

        sql.Append(" ORDER BY p.\"ItemName\", p.\"Code\"");
        return (sql.ToString(), parameters);
    }
}
