/*
 * Holds three PostgreSQL queries over one party's sales invoice lines within a set of financial
 * years (@FyIds, matched with ANY). Each query leaves out invoices whose document series has
 * AccountEffect false, StockEffect true and DocumentType 1. Invoices with no matching series row
 * stay in. Query gives a per-product summary, and the other two return the free quantity or rate
 * of the party's latest line for one product. "Latest" always means newest InvoiceDate, with ties
 * going to the higher invoice Id.
 */
namespace ObtaVex.Services.Reporting;

internal static class PartySalesProductSummarySqlBuilder
{
    /// <summary>
    /// filtered collects qualifying lines, aggregated sums Qty and FreeQty per product, and latest
    /// uses DISTINCT ON to keep one line per product from the newest invoice. For example, Qty 10
    /// and Free 2 on day 1 plus Qty 5 and Free 0 on day 2 give TotalQty 15, TotalFreeQty 2 and
    /// LastQty 5. A missing tax yields GST rate 0, and the sale rate falls back from SaleRate1 to
    /// Mrp to 0. Rows sort by total plus free quantity descending, then by name. If one invoice
    /// holds two lines of the same product, the ordering does not fix which line is kept.
    /// </summary>
    internal const string Query = """
        WITH filtered AS (
            SELECT
                i."ProductId",
                i."Qty",
                i."FreeQty",
                i."Rate",
                i."Mrp",
                i."Discount1",
                i."Discount2",
                i."Discount",
                si."InvoiceNo",
                si."InvoiceDate",
                si."Id" AS "InvoiceId"
            FROM transactions."SalesInvoiceItems" i
            INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
            WHERE si."PartyId" = @PartyId
              AND si."FinancialYearId" = ANY(@FyIds)
              AND NOT EXISTS (
                  SELECT 1 FROM transactions."DocumentSeries" ds
                  WHERE ds."Id" = si."DocumentSeriesId"
                    AND ds."AccountEffect" = FALSE
                    AND ds."StockEffect" = TRUE
                    AND ds."DocumentType" = 1
              )
        ),
        aggregated AS (
            SELECT
                "ProductId",
                SUM("Qty") AS "TotalQty",
                SUM("FreeQty") AS "TotalFreeQty"
            FROM filtered
            GROUP BY "ProductId"
        ),
        latest AS (
            SELECT DISTINCT ON ("ProductId")
                "ProductId",
                "Rate",
                "Mrp",
                "Qty",
                "FreeQty",
                "Discount1",
                "Discount2",
                "Discount",
                "InvoiceNo",
                "InvoiceDate"
            FROM filtered
            ORDER BY "ProductId", "InvoiceDate" DESC, "InvoiceId" DESC
        )
        SELECT
            a."ProductId",
            pr."Code" AS "ProductCode",
            pr."ItemName" AS "ProductName",
            COALESCE(pr."Pack", '') AS "Pack",
            a."TotalQty",
            a."TotalFreeQty",
            l."Rate" AS "LastRate",
            l."Mrp" AS "LastMrp",
            l."Qty" AS "LastQty",
            l."FreeQty" AS "LastFreeQty",
            l."Discount1" AS "LastDisc1",
            l."Discount2" AS "LastDisc2",
            l."Discount" AS "LastDiscAmt",
            COALESCE(t."Rate", 0) AS "ProductGstRate",
            COALESCE(pr."SaleRate1", pr."Mrp", 0) AS "ProductSaleRate",
            l."InvoiceNo" AS "LastInvoiceNo",
            l."InvoiceDate" AS "LastInvoiceDate"
        FROM aggregated a
        INNER JOIN latest l ON l."ProductId" = a."ProductId"
        INNER JOIN master."Products" pr ON pr."Id" = a."ProductId"
        LEFT JOIN master."Taxes" t ON t."Id" = pr."TaxId"
        ORDER BY (a."TotalQty" + a."TotalFreeQty") DESC, pr."ItemName"
        """;

    /// <summary>
    /// LIMIT 1 yields at most one FreeQty, and no row at all when the party bought no such product
    /// in those years.
    /// </summary>
    internal const string LastFreeForProductQuery = """
        SELECT i."FreeQty"
        FROM transactions."SalesInvoiceItems" i
        INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
        WHERE si."PartyId" = @PartyId
          AND i."ProductId" = @ProductId
          AND si."FinancialYearId" = ANY(@FyIds)
          AND NOT EXISTS (
              SELECT 1 FROM transactions."DocumentSeries" ds
              WHERE ds."Id" = si."DocumentSeriesId"
                AND ds."AccountEffect" = FALSE
                AND ds."StockEffect" = TRUE
                AND ds."DocumentType" = 1
          )
        ORDER BY si."InvoiceDate" DESC, si."Id" DESC
        LIMIT 1
        """;

    /// <summary>
    /// Same filter and ordering as the free-quantity query, but returns the latest line's Rate.
    /// </summary>
    internal const string LastRateForProductQuery = """
        SELECT i."Rate"
        FROM transactions."SalesInvoiceItems" i
        INNER JOIN transactions."SalesInvoices" si ON si."Id" = i."SalesInvoiceId"
        WHERE si."PartyId" = @PartyId
          AND i."ProductId" = @ProductId
          AND si."FinancialYearId" = ANY(@FyIds)
          AND NOT EXISTS (
              SELECT 1 FROM transactions."DocumentSeries" ds
              WHERE ds."Id" = si."DocumentSeriesId"
                AND ds."AccountEffect" = FALSE
                AND ds."StockEffect" = TRUE
                AND ds."DocumentType" = 1
          )
        ORDER BY si."InvoiceDate" DESC, si."Id" DESC
        LIMIT 1
        """;
}
