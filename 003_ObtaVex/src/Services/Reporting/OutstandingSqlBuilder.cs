/*
 * Builds parameterized PostgreSQL queries, run through Dapper, that list unpaid bills per party:
 * sales invoices for receivables or purchase invoices for payables in BuildQuery, and ledger
 * opening bills in BuildOpeningQuery. Both methods sum bill allocations matched by party and bill
 * number, add note adjustments to get a paid amount, and keep only rows whose rounded bill amount
 * minus rounded paid amount is above zero. Both then append the same party, city, area, root and
 * ledger-group conditions. When historicalAsOf is set, allocations count only from vouchers dated
 * between FyStartDate and AsOfDate, and adjustments count only up to AsOfDate. Result columns are
 * aliased to match OutstandingSqlRow.
 */
using System;
using System.Text;
using Dapper;

namespace ObtaVex.Services.Reporting;

internal static class OutstandingSqlBuilder
{
    /// <summary>
    /// The caller fills {0} with the invoice alias through string.Format, and the trailing comma
    /// means document columns must be appended after it. The to_jsonb lookups return null when a
    /// party has no such order field. NULLIF turns 0 into null, so an AreaDisplayOrder of 0 with
    /// DisplayOrder 7 gives AreaPartyOrder 7.
    /// </summary>
    private const string PartyColumns = """
SELECT
    {0}."PartyId"      AS PartyId,
    p."Name"          AS PartyName,
    COALESCE(c."Name", '') AS City,
    COALESCE(a."Name", '') AS AreaName,
    COALESCE(rt."Name", '') AS RouteName,
    CONCAT_WS(' / ',
        NULLIF(p."Mobile", ''),
        NULLIF(p."Phone1", ''),
        NULLIF(p."Phone2", ''),
        NULLIF(p."Phone", '')
    ) AS PhoneAll,
    COALESCE(p."DisplayOrder", 0) AS PartyDisplayOrder,
    COALESCE(NULLIF((to_jsonb(p)->>'AreaDisplayOrder')::integer, 0), p."DisplayOrder", 0) AS AreaPartyOrder,
    COALESCE(NULLIF((to_jsonb(p)->>'RouteDisplayOrder')::integer, 0), p."DisplayOrder", 0) AS RoutePartyOrder,
    COALESCE(NULLIF((to_jsonb(p)->>'CityDisplayOrder')::integer, 0), p."DisplayOrder", 0) AS CityPartyOrder,
""";

    public static (string Sql, DynamicParameters Parameters) BuildQuery(
        ReportQueryParameters p, bool payable, bool historicalAsOf = false)
    {
        var parameters = new DynamicParameters();
        // Moves to the last tick of the ToDate day, so `<= @AsOfDate` includes documents at any
        // time on that day.
        parameters.Add("AsOfDate", p.ToDate.Date.AddDays(1).AddTicks(-1));
        if (p.FinancialYearId.HasValue)
            parameters.Add("FinancialYearId", p.FinancialYearId.Value);
        if (p.FyStartDate.HasValue)
            parameters.Add("FyStartDate", p.FyStartDate.Value);
        if (p.FyEndDate.HasValue)
            parameters.Add("FyEndDate", p.FyEndDate.Value);

        // Returns an AND or WHERE fragment to match the historical WHERE that may come before it
        // in the allocation subquery.
        var allocationParty = AllocationPartyFilter(p, historicalAsOf);

        var invoiceTable = payable
            ? "transactions.\"PurchaseInvoices\""
            : "transactions.\"SalesInvoices\"";
        var invoiceAlias = payable ? "pi" : "si";
        // With a company filter on sales, the bill amount is only the summed item amounts for
        // products in those company divisions, from the company_items lateral join added further
        // down.
        var invoiceAmount = !payable && p.CompanyIds.Count > 0
            ? "COALESCE(company_items.net_total, 0::numeric)"
            : $"{invoiceAlias}.\"NetTotal\"";
        // GREATEST takes the larger of the adjustment-table total and the stored applied amount,
        // so a credit recorded in both places is counted once and not twice.
        var invoiceCreditApplied =
            $"GREATEST(COALESCE(cnadj.adjusted, 0::numeric), COALESCE({invoiceAlias}.\"AppliedCreditNoteAmount\", 0::numeric))";
        var purchaseDebitApplied =
            $"GREATEST(COALESCE(dnadj.adjusted, 0::numeric), COALESCE(pi.\"AppliedDebitNoteAmount\", 0::numeric))";
        var invoicePaid = payable
            ? $"COALESCE(alloc.paid, 0::numeric) + {invoiceCreditApplied} - {purchaseDebitApplied}"
            : $"COALESCE(alloc.paid, 0::numeric) + {invoiceCreditApplied}";
        // Scales paid by the company's share of the invoice; for example, paid 600 on NetTotal
        // 1000 with company items 400 gives 240. When NetTotal is 0, NULLIF makes the result null,
        // and the `> 0` filter then drops the row.
        var paidExpression = !payable && p.CompanyIds.Count > 0
            ? $"({invoicePaid}) * {invoiceAmount} / NULLIF(si.\"NetTotal\", 0::numeric)"
            : invoicePaid;
        // Both sides are rounded to 2 places before subtracting, so a bill of 100.004 paid 100
        // gives 100.00 - 100.00 = 0 and is excluded.
        var billAmountExpression = $"ROUND({invoiceAmount}, 2)";
        var paidRounded = $"ROUND({paidExpression}, 2)";
        var outstandingExpression = $"({billAmountExpression} - {paidRounded})";

        var sql = new StringBuilder(string.Format(PartyColumns, invoiceAlias));
        // Allocations join on party and bill number, not on invoice Id. In historical mode, the
        // inline WHERE keeps only vouchers dated from FyStartDate to AsOfDate, and allocationParty
        // then continues it with AND.
        sql.Append($"""
  {invoiceAlias}."Id" AS DocumentId,
  {invoiceAlias}."InvoiceNo" AS BillNo,
  {invoiceAlias}."InvoiceDate" AS BillDate,
  {billAmountExpression} AS BillAmount,
  {paidRounded} AS PaidAmount,
  {outstandingExpression} AS OutstandingAmount
FROM {invoiceTable} {invoiceAlias}
INNER JOIN master."Parties" p ON p."Id" = {invoiceAlias}."PartyId"
LEFT JOIN (
    SELECT ba."BillPartyId", ba."BillNumber", SUM(ba."AllocatedAmount") AS paid
    FROM transactions."BillAllocations" ba
    {(historicalAsOf ? (payable ? "INNER JOIN transactions.\"PaymentVouchers\" pv ON pv.\"Id\" = ba.\"PaymentVoucherId\"\r\nWHERE pv.\"VoucherDate\" >= @FyStartDate AND pv.\"VoucherDate\" <= @AsOfDate" : "INNER JOIN transactions.\"ReceiptVouchers\" rv ON rv.\"Id\" = ba.\"ReceiptVoucherId\"\r\nWHERE rv.\"VoucherDate\" >= @FyStartDate AND rv.\"VoucherDate\" <= @AsOfDate") : string.Empty)}
    {allocationParty}
    GROUP BY ba."BillPartyId", ba."BillNumber"
) alloc ON alloc."BillPartyId" = {invoiceAlias}."PartyId" AND alloc."BillNumber" = {invoiceAlias}."InvoiceNo"
""");

        if (payable)
        {
            // Credit and debit adjustments are summed per purchase invoice. The {0} and {1}
            // placeholders become date limits only in historical mode and are otherwise removed.
            sql.Append("""
LEFT JOIN (SELECT "PurchaseInvoiceId", SUM("AdjustedAmount") adjusted
           FROM transactions."PurchaseInvoiceCreditAdjustments"
           {0} GROUP BY "PurchaseInvoiceId") cnadj
    ON cnadj."PurchaseInvoiceId" = pi."Id"
LEFT JOIN (SELECT "PurchaseInvoiceId", SUM("AdjustedAmount") adjusted
           FROM transactions."PurchaseInvoiceDebitAdjustments"
           {1} GROUP BY "PurchaseInvoiceId") dnadj
    ON dnadj."PurchaseInvoiceId" = pi."Id"
""".Replace("{0}", historicalAsOf ? "WHERE \"CreditNoteDate\" <= @AsOfDate" : string.Empty)
               .Replace("{1}", historicalAsOf ? "WHERE \"DebitNoteDate\" <= @AsOfDate" : string.Empty));
        }
        else
        {
            sql.Append("""
LEFT JOIN (SELECT "SalesInvoiceId", SUM("AdjustedAmount") adjusted
           FROM transactions."SalesInvoiceCreditAdjustments"
           {0} GROUP BY "SalesInvoiceId") cnadj
    ON cnadj."SalesInvoiceId" = si."Id"
""".Replace("{0}", historicalAsOf ? "WHERE \"CreditNoteDate\" <= @AsOfDate" : string.Empty));

            // CompanyIds is added only here, and it is also the only place company_items is
            // joined, which the amount expressions above rely on when CompanyIds is non-empty.
            if (p.CompanyIds.Count > 0)
            {
                parameters.Add("CompanyIds", p.CompanyIds);
                // LEFT JOIN LATERAL ... ON TRUE keeps invoices that have no matching items. Their
                // SUM is null and is coalesced to 0, so the outstanding amount is 0 and the row is
                // filtered out.
                sql.Append("""
LEFT JOIN LATERAL (
    SELECT SUM(sii."Amount") AS net_total
    FROM transactions."SalesInvoiceItems" sii
    INNER JOIN master."Products" pr ON pr."Id" = sii."ProductId"
    WHERE sii."SalesInvoiceId" = si."Id"
      AND pr."CompanyDivisionId" = ANY(@CompanyIds)
) company_items ON TRUE
""");
                // The raw literal ends with the keyword TRUE and no newline, so without this the
                // next LEFT JOIN would run into it.
                sql.AppendLine();
            }
        }

        // The outstanding expression is repeated in WHERE because PostgreSQL does not allow a
        // SELECT alias there. All later conditions are appended as " AND ...".
        sql.Append($"""
LEFT JOIN master."Cities" c ON c."Id" = p."CityId"
LEFT JOIN master."Areas" a ON a."Id" = p."AreaId"
LEFT JOIN master."Roots" rt ON rt."Id" = p."RootId"
WHERE {invoiceAlias}."InvoiceDate" <= @AsOfDate
  AND {outstandingExpression} > 0
""");

        SeriesDocumentChoice.AppendInvoice(sql, $"{invoiceAlias}.\"DocumentSeriesId\"", p.SeriesChoice);

        if (p.BillType.HasValue)
        {
            parameters.Add("OutstandingBillType", p.BillType.Value);
            sql.Append(" AND " + invoiceAlias + ".\"BillType\" = @OutstandingBillType");
        }
        
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, sql, $"{invoiceAlias}.\"FinancialYearId\"");

        // Applies a lower invoice-date bound from FyStartDate only when no FinancialYearId is
        // given.
        if (!p.FinancialYearId.HasValue && p.FyStartDate.HasValue)
            sql.Append(" AND " + invoiceAlias + ".\"InvoiceDate\" >= @FyStartDate");

        // `is > 0` treats a null, zero or negative PartyId as absent and falls back to the
        // PartyIds list. A single party takes precedence over the list.
        if (p.PartyId is > 0)
        {
            parameters.Add("PartyId", p.PartyId.Value);
            sql.Append(" AND " + invoiceAlias + ".\"PartyId\" = @PartyId");
        }
        else if (p.PartyIds.Count > 0)
        {
            parameters.Add("PartyIds", p.PartyIds);
            sql.Append(" AND " + invoiceAlias + ".\"PartyId\" = ANY(@PartyIds)");
        }

        AppendPartyDimensionFilters(p, parameters, sql);
        AppendTradingAccountGroup(p, parameters, sql, payable);

        // ORDER BY is appended last, after every condition that follows WHERE.
        sql.Append($" ORDER BY p.\"Name\", {invoiceAlias}.\"InvoiceDate\", {invoiceAlias}.\"InvoiceNo\"");
        return (sql.ToString(), parameters);
    }

    public static (string Sql, DynamicParameters Parameters) BuildOpeningQuery(
        ReportQueryParameters p, bool payable, bool historicalAsOf = false)
    {
        var parameters = new DynamicParameters();
        parameters.Add("AsOfDate", p.ToDate.Date.AddDays(1).AddTicks(-1));
        if (p.FinancialYearId.HasValue)
            parameters.Add("FinancialYearId", p.FinancialYearId.Value);
        if (p.FyStartDate.HasValue)
            parameters.Add("FyStartDate", p.FyStartDate.Value);
        if (p.FyEndDate.HasValue)
            parameters.Add("FyEndDate", p.FyEndDate.Value);

        var allocationParty = AllocationPartyFilter(p, historicalAsOf);

        // DocumentId is the opening bill's Id negated, so a positive opening-bill Id gives a
        // negative value. ABS makes the bill amount positive, and BillDate falls back to the
        // balance's OpeningDate. The IsDebit literal is "true" for receivables and "false" for
        // payables, from the lowercased bool.
        var sql = new StringBuilder($@"SELECT ob.""PartyId"" AS PartyId, p.""Name"" AS PartyName,
       COALESCE(c.""Name"", '') AS City, COALESCE(a.""Name"", '') AS AreaName,
       COALESCE(rt.""Name"", '') AS RouteName,
       CONCAT_WS(' / ', NULLIF(p.""Mobile"", ''), NULLIF(p.""Phone1"", ''), NULLIF(p.""Phone2"", ''), NULLIF(p.""Phone"", '')) AS PhoneAll,
       COALESCE(p.""DisplayOrder"", 0) AS PartyDisplayOrder,
       COALESCE(NULLIF((to_jsonb(p)->>'AreaDisplayOrder')::integer, 0), p.""DisplayOrder"", 0) AS AreaPartyOrder,
       COALESCE(NULLIF((to_jsonb(p)->>'RouteDisplayOrder')::integer, 0), p.""DisplayOrder"", 0) AS RoutePartyOrder,
       COALESCE(NULLIF((to_jsonb(p)->>'CityDisplayOrder')::integer, 0), p.""DisplayOrder"", 0) AS CityPartyOrder,
       -lob.""Id"" AS DocumentId, lob.""BillNumber"" AS BillNo,
       COALESCE(lob.""BillDate"", ob.""OpeningDate"") AS BillDate,
       ROUND(ABS(lob.""BillAmount""), 2) AS BillAmount,
       ROUND(COALESCE(alloc.paid, 0::numeric) + COALESCE(noteadj.noted, 0::numeric), 2) AS PaidAmount,
       ROUND(ABS(lob.""BillAmount""), 2) - ROUND(COALESCE(alloc.paid, 0::numeric) + COALESCE(noteadj.noted, 0::numeric), 2) AS OutstandingAmount
FROM transactions.""LedgerOpeningBills"" lob
INNER JOIN transactions.""LedgerOpeningBalances"" ob ON ob.""Id"" = lob.""LedgerOpeningBalanceId""
INNER JOIN master.""Parties"" p ON p.""Id"" = ob.""PartyId""
LEFT JOIN (SELECT ba.""BillPartyId"", ba.""BillNumber"", SUM(ba.""AllocatedAmount"") paid
           FROM transactions.""BillAllocations"" ba
           {(historicalAsOf ? (payable ? "INNER JOIN transactions.\"PaymentVouchers\" pv ON pv.\"Id\" = ba.\"PaymentVoucherId\"\r\nWHERE pv.\"VoucherDate\" >= @FyStartDate AND pv.\"VoucherDate\" <= @AsOfDate" : "INNER JOIN transactions.\"ReceiptVouchers\" rv ON rv.\"Id\" = ba.\"ReceiptVoucherId\"\r\nWHERE rv.\"VoucherDate\" >= @FyStartDate AND rv.\"VoucherDate\" <= @AsOfDate") : string.Empty)}
           {allocationParty}
           GROUP BY ba.""BillPartyId"", ba.""BillNumber"") alloc
    ON alloc.""BillPartyId"" = ob.""PartyId"" AND alloc.""BillNumber"" = lob.""BillNumber""
LEFT JOIN (SELECT n.""LedgerOpeningBillId"", SUM(n.""AdjustedAmount"") AS noted
           FROM transactions.""OpeningBillNoteAdjustments"" n
           {(historicalAsOf ? "WHERE n.\"NoteDate\" <= @AsOfDate" : string.Empty)}
           GROUP BY n.""LedgerOpeningBillId"") noteadj
    ON noteadj.""LedgerOpeningBillId"" = lob.""Id""
LEFT JOIN master.""Cities"" c ON c.""Id"" = p.""CityId""
LEFT JOIN master.""Areas"" a ON a.""Id"" = p.""AreaId""
LEFT JOIN master.""Roots"" rt ON rt.""Id"" = p.""RootId""
WHERE lob.""IsDebit"" = {(!payable).ToString().ToLowerInvariant()}
  AND COALESCE(lob.""BillDate"", ob.""OpeningDate"") <= @AsOfDate
  AND ROUND(ABS(lob.""BillAmount""), 2) - ROUND(COALESCE(alloc.paid, 0::numeric) + COALESCE(noteadj.noted, 0::numeric), 2) > 0");
        // Everything appended from here on starts with " AND" and continues the WHERE clause that
        // ends the literal above.
        SalesRegisterSqlBuilder.AppendFinancialYearScope(p, sql, "ob.\"FinancialYearId\"");

        // Uses the same party precedence as BuildQuery, but on the opening balance's PartyId.
        if (p.PartyId is > 0)
        {
            parameters.Add("PartyId", p.PartyId.Value);
            sql.Append(" AND ob.\"PartyId\" = @PartyId");
        }
        else if (p.PartyIds.Count > 0)
        {
            parameters.Add("PartyIds", p.PartyIds);
            sql.Append(" AND ob.\"PartyId\" = ANY(@PartyIds)");
        }

        AppendPartyDimensionFilters(p, parameters, sql);
        AppendTradingAccountGroup(p, parameters, sql, payable);

        StockOnlyReportSql.AppendOpeningBalanceScope(
            sql, "ob.\"IsStockOnly\"", p.SeriesChoice);

        // The ordering mirrors BuildQuery, with the fallback date standing in for InvoiceDate.
        sql.Append(" ORDER BY p.\"Name\", COALESCE(lob.\"BillDate\", ob.\"OpeningDate\"), lob.\"BillNumber\"");
        return (sql.ToString(), parameters);
    }

    private static string AllocationPartyFilter(ReportQueryParameters p, bool historicalAsOf)
    {
        var filter = p.PartyId is > 0
            ? "ba.\"BillPartyId\" = @PartyId"
            : p.PartyIds.Count > 0 ? "ba.\"BillPartyId\" = ANY(@PartyIds)" : null;
        return filter == null ? string.Empty : (historicalAsOf ? "AND " : "WHERE ") + filter;
    }

    /// <summary>
    /// Each non-empty list adds its parameter and an ANY condition on the joined party row. Empty
    /// lists add nothing, and several lists combine with AND.
    /// </summary>
    private static void AppendPartyDimensionFilters(
        ReportQueryParameters p,
        DynamicParameters parameters,
        StringBuilder sql)
    {
        if (p.CityIds.Count > 0)
        {
            parameters.Add("CityIds", p.CityIds);
            sql.Append(" AND p.\"CityId\" = ANY(@CityIds)");
        }
        if (p.AreaIds.Count > 0)
        {
            parameters.Add("AreaIds", p.AreaIds);
            sql.Append(" AND p.\"AreaId\" = ANY(@AreaIds)");
        }
        if (p.RootIds.Count > 0)
        {
            parameters.Add("RootIds", p.RootIds);
            sql.Append(" AND p.\"RootId\" = ANY(@RootIds)");
        }
    }

    /// <summary>Trading debtor/creditor only; never other current assets or liabilities.</summary>
    private static void AppendTradingAccountGroup(
        ReportQueryParameters p, DynamicParameters parameters, StringBuilder sql, bool payable)
    {
        // When parties are selected explicitly, the group restriction is skipped, so those parties
        // are reported whatever their ledger group.
        if (p.PartyId is > 0 || p.PartyIds.Count > 0)
            return;

        // Payables and receivables start from different root group codes.
        parameters.Add("OutstandingGroupCode", payable ? "1000" : "2000");
        // The recursive CTE starts from the group with that code and repeatedly adds groups whose
        // ParentGroupId is already collected, so descendants at any depth are included.
        sql.Append("""
 AND p."LedgerAccountGroupId" IN (
    WITH RECURSIVE outstanding_heads AS (
        SELECT g."Id"
        FROM master."LedgerAccountGroups" g
        WHERE g."Code" = @OutstandingGroupCode
        UNION ALL
        SELECT child."Id"
        FROM master."LedgerAccountGroups" child
        INNER JOIN outstanding_heads parent ON child."ParentGroupId" = parent."Id"
    )
    SELECT outstanding_heads."Id" FROM outstanding_heads
 )
""");
    }
}

/// <summary>
/// Dapper fills these init-only properties by matching them to the column aliases produced by both
/// queries. The string properties default to empty rather than null.
/// </summary>
internal sealed class OutstandingSqlRow
{
    public int PartyId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string City { get; init; } = string.Empty;
    public string AreaName { get; init; } = string.Empty;
    public string RouteName { get; init; } = string.Empty;
    public string PhoneAll { get; init; } = string.Empty;
    public int PartyDisplayOrder { get; init; }
    public int AreaPartyOrder { get; init; }
    public int RoutePartyOrder { get; init; }
    public int CityPartyOrder { get; init; }
    /// <summary>
    /// This value is negative for rows from BuildOpeningQuery.
    /// </summary>
    public int DocumentId { get; init; }
    public string BillNo { get; init; } = string.Empty;
    public DateTime BillDate { get; init; }
    public decimal BillAmount { get; init; }
    public decimal PaidAmount { get; init; }
    /// <summary>
    /// Always above zero for returned rows, because both queries filter on this expression being
    /// greater than zero.
    /// </summary>
    public decimal OutstandingAmount { get; init; }
}
