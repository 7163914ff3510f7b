/*
 * Builds PostgreSQL text and Dapper parameters for a party ledger report: postings and an opening
 * balance for one party, that party's name, and multi-party versions of postings and openings.
 * Each builder starts a SELECT over transactions."LedgerPostings", writes an open WHERE clause
 * with date filters, then passes the StringBuilder to SeriesDocumentChoice and StockOnlyReportSql
 * to append more conditions. Because of that, ORDER BY and GROUP BY are appended only after those
 * helpers run. CreateLedgerParameters or CreateSharedParameters must supply every @name the
 * resulting SQL references.
 */
using System;
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

internal static class LedgerSqlBuilder
{
    /// <summary>
    /// Column list shared by the single-party postings query; it stops after FROM, so callers must
    /// append a WHERE. OppositeAccount comma-joins the distinct names of other parties posted on
    /// the same voucher id and type. ChequeNo is looked up only for Receipt and Payment vouchers
    /// and is NULL otherwise.
    /// </summary>
    private const string PostingSelect = """

SELECT

    lp."PostingDate"  AS DocumentDate,

    lp."VoucherType"  AS EntryType,

    lp."VoucherNo"    AS DocumentNo,

    lp."VoucherId"    AS DocumentId,

    COALESCE(lp."Narration", lp."VoucherType") AS Remarks,

    lp."DebitAmount"  AS DebitAmount,

    lp."CreditAmount" AS CreditAmount,

    (
        SELECT string_agg(DISTINCT p2."Name", ', ')
        FROM transactions."LedgerPostings" lp2
        JOIN master."Parties" p2 ON p2."Id" = lp2."PartyId"
        WHERE lp2."VoucherId" = lp."VoucherId"
          AND lp2."VoucherType" = lp."VoucherType"
          AND lp2."PartyId" IS DISTINCT FROM lp."PartyId"
    ) AS OppositeAccount,

    CASE
        WHEN lp."VoucherType" = 'Receipt'
            THEN (SELECT rv."ChequeNo" FROM transactions."ReceiptVouchers" rv WHERE rv."Id" = lp."VoucherId")
        WHEN lp."VoucherType" = 'Payment'
            THEN (SELECT pv."ChequeNo" FROM transactions."PaymentVouchers" pv WHERE pv."Id" = lp."VoucherId")
        ELSE NULL
    END AS ChequeNo

FROM transactions."LedgerPostings" lp

""";

    /// <summary>
    /// Returns one party's postings from FromDate through the whole of ToDate, in display order.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) BuildPostingsQuery(ReportQueryParameters p)
    {
        // Must run before CreateLedgerParameters, which reads PartyId.Value without checking it.
        if (!p.PartyId.HasValue || p.PartyId.Value <= 0)
            throw new InvalidOperationException("Select a party for Ledger Report.");

        DynamicParameters parameters = CreateLedgerParameters(p);
        StringBuilder sql = new(PostingSelect);
        // ToDateExclusive is the day after ToDate, so postings with a time part on ToDate still
        // match.
        sql.Append("""

 WHERE lp."PartyId" = @PartyId

   AND lp."PostingDate" >= @FromDate

   AND lp."PostingDate" < @ToDateExclusive

""");
        // Narrows the window to the financial year only when both FY dates are set; otherwise only
        // the report dates apply.
        AppendFyPostingBounds(p, sql);
        SeriesDocumentChoice.AppendSettlementPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"", p.SeriesChoice);
        StockOnlyReportSql.AppendExcludeNonAccountingPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"");
        // Within each calendar day, invoices and challans rank 0, returns and notes 1, unlisted
        // types 2, and receipts and payments 3, so settlements list last. Timestamp, type, number
        // and Id then break ties.
        sql.Append("""
 ORDER BY lp."PostingDate"::date,
          CASE
            WHEN lp."VoucherType" IN ('Sale', 'Sales', 'Purchase', 'Sales Challan', 'Purchase Challan') THEN 0
            WHEN lp."VoucherType" IN ('Sales Return', 'Purchase Return', 'Credit Note', 'Debit Note',
                                        'CreditNote', 'DebitNote', 'AccountCreditNote', 'AccountDebitNote',
                                        'PurchaseExpense', 'Account Credit Note', 'Account Debit Note',
                                        'Purchase Expense') THEN 1
            WHEN lp."VoucherType" IN ('Receipt', 'Payment') THEN 3
            ELSE 2
          END,
          lp."PostingDate", lp."VoucherType", lp."VoucherNo", lp."Id"
""");

        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// OpeningNet is the net of postings from FyStartDate up to but excluding FromDate, plus a
    /// stored opening balance, with debit positive. For example, postings of debit 500 and credit
    /// 200 with a stored credit opening of 1000 give 300 − 1000 = −700.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) BuildOpeningBalanceQuery(ReportQueryParameters p)
    {
        if (!p.PartyId.HasValue || p.PartyId.Value <= 0)
            throw new InvalidOperationException("Select a party for Ledger Report.");

        DynamicParameters parameters = CreateLedgerParameters(p);

        StringBuilder sql = new("""

SELECT

    COALESCE((

        SELECT SUM(lp."DebitAmount" - lp."CreditAmount")

        FROM transactions."LedgerPostings" lp

        WHERE lp."PartyId" = @PartyId

          AND lp."PostingDate" >= @FyStartDate

          AND lp."PostingDate" < @FromDate

""");
        SeriesDocumentChoice.AppendSettlementPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"", p.SeriesChoice);
        StockOnlyReportSql.AppendExcludeNonAccountingPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"");
        // COALESCE turns a party with no earlier postings into 0 rather than NULL.
        sql.Append("""

    ), 0)

""");

        // With a FinancialYearId, only that year's non-stock-only opening row is used. Without
        // one, LIMIT 1 takes a single such row for the party from any year.
        if (p.FinancialYearId.HasValue)
        {
            sql.Append("""

+ COALESCE((

    SELECT CASE WHEN ob."IsDebit" THEN ob."OpeningAmount" ELSE -ob."OpeningAmount" END

    FROM transactions."LedgerOpeningBalances" ob

    WHERE ob."PartyId" = @PartyId

      AND ob."FinancialYearId" = @FinancialYearId
      AND ob."IsStockOnly" = FALSE

    LIMIT 1

), 0)

""");
        }
        else
        {
            sql.Append("""

+ COALESCE((

    SELECT CASE WHEN ob."IsDebit" THEN ob."OpeningAmount" ELSE -ob."OpeningAmount" END

    FROM transactions."LedgerOpeningBalances" ob

    WHERE ob."PartyId" = @PartyId
      AND ob."IsStockOnly" = FALSE

    LIMIT 1

), 0)

""");
        }

        // Aliases the whole sum so it maps to LedgerOpeningSqlRow.OpeningNet.
        sql.Append(" AS OpeningNet");

        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// Performs no validation on partyId; a missing party returns no row.
    /// </summary>
    public static (string Sql, DynamicParameters Parameters) BuildPartyNameQuery(int partyId)
    {
        DynamicParameters parameters = new();
        parameters.Add("PartyId", partyId);

        return ("""

SELECT p."Name" AS PartyName

FROM master."Parties" p

WHERE p."Id" = @PartyId

""", parameters);
    }

    /// <summary>
    /// Parameter set for the single-party queries. PartyId must already be known to have a value.
    /// </summary>
    private static DynamicParameters CreateLedgerParameters(ReportQueryParameters p)
    {
        DynamicParameters parameters = new();
        parameters.Add("PartyId", p.PartyId!.Value);
        parameters.Add("FromDate", p.FromDate.Date);
        parameters.Add("ToDateExclusive", p.ToDate.Date.AddDays(1));
        // Falls back to 1 April of the year in which FromDate's financial year begins. For
        // example, a February date in year Y gives 1 April of Y−1, and a May date gives 1 April of
        // Y.
        parameters.Add("FyStartDate", p.FyStartDate ?? new DateTime(p.FromDate.Month >= 4 ? p.FromDate.Year : p.FromDate.Year - 1, 4, 1));
        // Uses the day after the FY end, or after ToDate when no FY end is set.
        parameters.Add("FyEndExclusive", (p.FyEndDate ?? p.ToDate.Date).AddDays(1));

        // Added only when present, matching the one opening-balance branch that references
        // @FinancialYearId.
        if (p.FinancialYearId.HasValue)
            parameters.Add("FinancialYearId", p.FinancialYearId.Value);

        return parameters;
    }

    /// <summary>Postings for all parties in the date window (multi-party view).</summary>
    public static (string Sql, DynamicParameters Parameters) BuildMultiPartyPostingsQuery(ReportQueryParameters p)
    {
        // Unlike the single-party builders, no party is required; party selection comes from
        // AppendPartyMatch.
        DynamicParameters parameters = CreateSharedParameters(p);

        StringBuilder sql = new("""
SELECT
    lp."PartyId" AS PartyId,
    p."Name" AS PartyName,
    lp."PostingDate" AS DocumentDate,
    lp."VoucherType" AS EntryType,
    lp."VoucherNo" AS DocumentNo,
    lp."VoucherId" AS DocumentId,
    COALESCE(lp."Narration", lp."VoucherType") AS Remarks,
    lp."DebitAmount" AS DebitAmount,
    lp."CreditAmount" AS CreditAmount,
    (
        SELECT string_agg(DISTINCT p2."Name", ', ')
        FROM transactions."LedgerPostings" lp2
        JOIN master."Parties" p2 ON p2."Id" = lp2."PartyId"
        WHERE lp2."VoucherId" = lp."VoucherId"
          AND lp2."VoucherType" = lp."VoucherType"
          AND lp2."PartyId" IS DISTINCT FROM lp."PartyId"
    ) AS OppositeAccount,
    CASE
        WHEN lp."VoucherType" = 'Receipt'
            THEN (SELECT rv."ChequeNo" FROM transactions."ReceiptVouchers" rv WHERE rv."Id" = lp."VoucherId")
        WHEN lp."VoucherType" = 'Payment'
            THEN (SELECT pv."ChequeNo" FROM transactions."PaymentVouchers" pv WHERE pv."Id" = lp."VoucherId")
        ELSE NULL
    END AS ChequeNo
FROM transactions."LedgerPostings" lp
JOIN master."Parties" p ON p."Id" = lp."PartyId"
WHERE lp."PostingDate" >= @FromDate
  AND lp."PostingDate" < @ToDateExclusive
""");

        // Posting filters are appended before AppendPartyMatch so that every condition joins the
        // same WHERE with AND.
        AppendFyPostingBounds(p, sql);
        SeriesDocumentChoice.AppendSettlementPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"", p.SeriesChoice);
        StockOnlyReportSql.AppendExcludeNonAccountingPostings(sql, "lp.\"VoucherType\"", "lp.\"VoucherId\"");
        AppendPartyMatch(p, parameters, sql, "p");

        // Orders by party name first, then uses the same per-day ordering as the single-party
        // list.
        sql.Append("""
 ORDER BY p."Name", lp."PostingDate"::date,
          CASE
            WHEN lp."VoucherType" IN ('Sale', 'Sales', 'Purchase', 'Sales Challan', 'Purchase Challan') THEN 0
            WHEN lp."VoucherType" IN ('Sales Return', 'Purchase Return', 'Credit Note', 'Debit Note',
                                        'CreditNote', 'DebitNote', 'AccountCreditNote', 'AccountDebitNote',
                                        'PurchaseExpense', 'Account Credit Note', 'Account Debit Note',
                                        'Purchase Expense') THEN 1
            WHEN lp."VoucherType" IN ('Receipt', 'Payment') THEN 3
            ELSE 2
          END,
          lp."PostingDate", lp."VoucherType", lp."VoucherNo", lp."Id"
""");

        return (sql.ToString(), parameters);
    }

    /// <summary>Opening net before FromDate for accounting parties in the date window.</summary>
    public static (string Sql, DynamicParameters Parameters) BuildMultiPartyOpeningsQuery(ReportQueryParameters p)
    {
        DynamicParameters parameters = CreateSharedParameters(p);

        // Per-party net of postings from the FY start up to FromDate.
        StringBuilder movements = new("""
SELECT lp."PartyId" AS PartyId, SUM(lp."DebitAmount" - lp."CreditAmount") AS Net
FROM transactions."LedgerPostings" lp
WHERE lp."PostingDate" >= @FyStartDate
  AND lp."PostingDate" < @FromDate
""");
        SeriesDocumentChoice.AppendSettlementPostings(movements, "lp.\"VoucherType\"", "lp.\"VoucherId\"", p.SeriesChoice);
        StockOnlyReportSql.AppendExcludeNonAccountingPostings(movements, "lp.\"VoucherType\"", "lp.\"VoucherId\"");
        // GROUP BY must follow the helper calls, because they append WHERE conditions.
        movements.Append(" GROUP BY lp.\"PartyId\" ");

        // Parties with postings inside the report window. This lets them appear even when they
        // have no prior movement or stored opening.
        StringBuilder partyIds = new("""
SELECT DISTINCT lp."PartyId" AS PartyId
FROM transactions."LedgerPostings" lp
WHERE lp."PostingDate" >= @FromDate
  AND lp."PostingDate" < @ToDateExclusive
""");
        SeriesDocumentChoice.AppendSettlementPostings(partyIds, "lp.\"VoucherType\"", "lp.\"VoucherId\"", p.SeriesChoice);
        StockOnlyReportSql.AppendExcludeNonAccountingPostings(partyIds, "lp.\"VoucherType\"", "lp.\"VoucherId\"");

        // With a FinancialYearId, takes that year's rows. Otherwise DISTINCT ON keeps one row per
        // party from any year.
        string openingTable = p.FinancialYearId.HasValue
            ? """
  SELECT ob."PartyId" AS PartyId,
         CASE WHEN ob."IsDebit" THEN ob."OpeningAmount" ELSE -ob."OpeningAmount" END AS Signed
  FROM transactions."LedgerOpeningBalances" ob
  WHERE ob."FinancialYearId" = @FinancialYearId
    AND ob."IsStockOnly" = FALSE
"""
            : """
  SELECT DISTINCT ON (ob."PartyId") ob."PartyId" AS PartyId,
         CASE WHEN ob."IsDebit" THEN ob."OpeningAmount" ELSE -ob."OpeningAmount" END AS Signed
  FROM transactions."LedgerOpeningBalances" ob
  WHERE ob."IsStockOnly" = FALSE
""";

        // The two StringBuilders are interpolated as subqueries. A party is listed if it has
        // earlier movement, a stored opening, or postings in the window; absent parts count as 0.
        StringBuilder sql = new($"""
SELECT p."Id" AS PartyId, p."Name" AS PartyName,
       COALESCE(mov.Net, 0) + COALESCE(ob.Signed, 0) AS OpeningNet
FROM master."Parties" p
LEFT JOIN ({movements}) mov ON mov.PartyId = p."Id"
LEFT JOIN ({openingTable}) ob ON ob.PartyId = p."Id"
WHERE (
    mov.PartyId IS NOT NULL
    OR ob.PartyId IS NOT NULL
    OR p."Id" IN ({partyIds})
)
""");
        // Party filters follow the closing parenthesis, so they AND onto the outer WHERE.
        AppendPartyMatch(p, parameters, sql, "p");
        sql.Append(" ORDER BY p.\"Name\" ");

        return (sql.ToString(), parameters);
    }

    /// <summary>
    /// Each non-empty list adds an AND condition with ANY over its parameter; an empty list applies
    /// no filter. The SQL must already contain a WHERE.
    /// </summary>
    private static void AppendPartyMatch(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder sql,
        string partyAlias)
    {
        if (p.PartyIds.Count > 0)
        {
            parameters.Add("PartyIds", p.PartyIds);
            sql.Append($" AND {partyAlias}.\"Id\" = ANY(@PartyIds)");
        }

        if (p.AreaIds.Count > 0)
        {
            parameters.Add("AreaIds", p.AreaIds);
            sql.Append($" AND {partyAlias}.\"AreaId\" = ANY(@AreaIds)");
        }

        if (p.CityIds.Count > 0)
        {
            parameters.Add("CityIds", p.CityIds);
            sql.Append($" AND {partyAlias}.\"CityId\" = ANY(@CityIds)");
        }

        if (p.RootIds.Count > 0)
        {
            parameters.Add("RootIds", p.RootIds);
            sql.Append($" AND {partyAlias}.\"RootId\" = ANY(@RootIds)");
        }

        if (p.SalesmanIds.Count > 0)
        {
            parameters.Add("SalesmanIds", p.SalesmanIds);
            sql.Append($" AND {partyAlias}.\"SalesmanId\" = ANY(@SalesmanIds)");
        }
    }

    /// <summary>
    /// Same date and FY parameters as CreateLedgerParameters, without PartyId.
    /// </summary>
    private static DynamicParameters CreateSharedParameters(ReportQueryParameters p)
    {
        DynamicParameters parameters = new();
        parameters.Add("FromDate", p.FromDate.Date);
        parameters.Add("ToDateExclusive", p.ToDate.Date.AddDays(1));
        parameters.Add("FyStartDate", p.FyStartDate ?? new DateTime(p.FromDate.Month >= 4 ? p.FromDate.Year : p.FromDate.Year - 1, 4, 1));
        parameters.Add("FyEndExclusive", (p.FyEndDate ?? p.ToDate.Date).AddDays(1));

        if (p.FinancialYearId.HasValue)
            parameters.Add("FinancialYearId", p.FinancialYearId.Value);

        return parameters;
    }

    /// <summary>
    /// Requires both FY dates, so a half-specified year adds no bound.
    /// </summary>
    private static void AppendFyPostingBounds(ReportQueryParameters p, StringBuilder sql)
    {
        if (!p.FyStartDate.HasValue || !p.FyEndDate.HasValue)
            return;

        sql.Append("""

 AND lp."PostingDate" >= @FyStartDate

   AND lp."PostingDate" < @FyEndExclusive

""");
    }
}
