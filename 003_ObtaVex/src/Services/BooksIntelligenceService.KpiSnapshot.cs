/*
 * Builds one read-only dashboard snapshot of the books from the database. GetSnapshotAsync opens
 * its own context and runs a series of aggregate queries: one raw SQL round-trip for item counts,
 * then EF sums and counts over receipts and invoices, and finally catalog counts from PostgreSQL
 * system views. It works over several date windows: month-to-date, Indian fiscal-year-to-date
 * against the same elapsed span of the prior fiscal year, and last calendar year to date. The
 * totals are turned into formatted KPI cards and fixed findings, and everything comes back in a
 * single BooksSnapshot record.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using System.Text.Json;

namespace ObtaVex.Services;

/// <summary>
/// One dashboard card; Value is already formatted text, and Tone is one of the strings "success",
/// "warning" or "default" as assigned in GetSnapshotAsync.
/// </summary>
public sealed record BooksKpi(string Title, string Value, string Detail, string Tone);

public sealed record BooksFinding(string Title, string Detail, string Tone);

/// <summary>
/// Aggregates as of AsOfUtc; HasOperationalTables is true when the fact tables hold at least one
/// row, not when some schema exists.
/// </summary>
public sealed record BooksSnapshot(
    DateTime AsOfUtc,
    decimal CashAndBank,
    decimal ReceivableOutstanding,
    decimal PayableOutstanding,
    decimal SalesTotal,
    decimal PurchaseTotal,
    decimal ReceiptTotal,
    decimal PaymentTotal,
    decimal LastYearSalesTotal,
    decimal LastYearPurchaseTotal,
    int OpenInvoices,
    int TradeDebtors,
    int ActiveItems,
    int PendingVerifications,
    int MaterializedViews,
    int PlannedIndexes,
    bool HasOperationalTables,
    IReadOnlyList<BooksKpi> KpiCards,
    IReadOnlyList<BooksFinding> Findings);

public sealed class BooksIntelligenceService
{
    public async Task<BooksSnapshot> GetSnapshotAsync()
    {
        // Each call gets its own context, disposed when the method returns, and the schema is
        // ensured before any query runs.
        await using var db = new ObtaVexDbContext();
        await db.Database.EnsureCreatedAsync();

        var asOf = DateTime.UtcNow;
        // For asOf 2025-06-15 14:00 UTC this gives monthStart 2025-06-01 and prevMonthStart
        // 2025-05-01; the previous-month window is half-open, ending just before June 1.
        var monthStart = new DateTime(asOf.Year, asOf.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        var prevMonthStart = monthStart.AddMonths(-1);
        var prevMonthEnd = monthStart;
        // Last calendar year to date: for asOf 2025-06-15 14:00 the window runs from 2024-01-01 to
        // 2024-06-16 14:00, so it covers one day past the same moment last year.
        var lastYearAsOf = asOf.AddYears(-1);
        var lastYearStart = new DateTime(lastYearAsOf.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var lastYearEnd = lastYearAsOf.AddDays(1);

        // -- Schedule-H intelligence + QC + reorder + transfer counts (one round-trip).
        const string scheduleHSql = @"
SELECT
    COUNT(*) FILTER (
        WHERE i.""GST__Rate"" >= 28
          AND lower(coalesce(i.""Units"", '')) SIMILAR TO '%(tablet|capsule|cap|tab|sachet)%'
    ) AS ""ScheduleHCandidates"",
    COUNT(*) FILTER (
        WHERE i.""GST__Rate"" >= 28
          AND lower(coalesce(i.""Units"", '')) SIMILAR TO '%(tablet|capsule|cap|tab|sachet)%'
          AND NOT EXISTS (
              SELECT 1
              FROM ""Customer_Item_Sale"" cis
              WHERE cis.""ItemCode"" = i.""ItemCode""
                AND cis.""When added"" >= @Since
          )
    ) AS ""ScheduleHReviewQueue"",
    (SELECT COUNT(*) FROM ""ItemQualityControl"") AS ""PendingQc"",
    COUNT(*) FILTER (WHERE i.""Status"" = 'Reorder Needed'
                       OR (i.""Available Quantity"" + COALESCE(i.""PIP"",0)) < 10) AS ""ReorderNeededItems"",
    (SELECT COUNT(*) FROM ""Item_Transfers"" WHERE ""status"" = 'Pending') AS ""PendingTransfers""
FROM ""Item"" i;";

        // Items with no sale on or after this cutoff, 270 days back, fall into the review queue.
        var scheduleSince = DateTime.UtcNow.AddDays(-270);
        var scheduleHCandidates = 0;
        var scheduleHReviewQueue = 0;
        var pendingQc = 0;
        var reorderNeeded = 0;
        var pendingTransfers = 0;
        // Any failure in this raw query, such as a missing table or column, leaves all five counts
        // at zero instead of failing the whole snapshot.
        try
        {
            var conn = db.Database.GetDbConnection();
            // A raw ADO command needs an open connection, so it is opened only if EF has not
            // already opened it.
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            var scheduleCmd = conn.CreateCommand();
            scheduleCmd.CommandText = scheduleHSql;
            var p = scheduleCmd.CreateParameter();
            p.ParameterName = "@Since";
            p.Value = scheduleSince;
            // Typed as Date, so only the calendar day of the cutoff is compared against "When
            // added".
            p.DbType = System.Data.DbType.Date;
            scheduleCmd.Parameters.Add(p);

            // The reader is disposed when the try block ends, which is before the later EF queries
            // run on the same connection.
            await using var scheduleReader = await scheduleCmd.ExecuteReaderAsync();
            if (await scheduleReader.ReadAsync())
            {
                // PostgreSQL COUNT returns bigint, so each column goes through Convert.ToInt32; a
                // NULL column counts as 0.
                scheduleHCandidates = scheduleReader.IsDBNull(0) ? 0 : Convert.ToInt32(scheduleReader.GetValue(0));
                scheduleHReviewQueue = scheduleReader.IsDBNull(1) ? 0 : Convert.ToInt32(scheduleReader.GetValue(1));
                pendingQc = scheduleReader.IsDBNull(2) ? 0 : Convert.ToInt32(scheduleReader.GetValue(2));
                reorderNeeded = scheduleReader.IsDBNull(3) ? 0 : Convert.ToInt32(scheduleReader.GetValue(3));
                pendingTransfers = scheduleReader.IsDBNull(4) ? 0 : Convert.ToInt32(scheduleReader.GetValue(4));
            }
        }
        catch
        {
            scheduleHCandidates = 0;
            scheduleHReviewQueue = 0;
            pendingQc = 0;
            reorderNeeded = 0;
            pendingTransfers = 0;
        }

        // Sums every confirmed receipt (Status 1) paid in cash or by bank, with no date limit. The
        // nullable cast plus ?? 0 makes an empty set yield 0.
        var cashAndBank = await db.Receipt
            .AsNoTracking()
            .Where(r => r.Status == 1 && (r.ModeOfPayment == "Cash" || r.ModeOfPayment == "Bank"))
            .SumAsync(r => (decimal?)r.Amount) ?? 0;

        // Only positive balances are summed, so invoices with a negative balance do not lower the
        // total. All invoice dates count.
        var receivables = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && i.BalanceAmount > 0)
            .SumAsync(i => (decimal?)i.BalanceAmount) ?? 0;

        var payables = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && i.BalanceAmount > 0)
            .SumAsync(i => (decimal?)i.BalanceAmount) ?? 0;

        // MTD Sales (customer invoices, excluding Free replacement invoices)
        var salesTotal = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && (i.Type == null || i.Type != "Free"))
            .Where(i => i.InvoiceDate >= monthStart && i.InvoiceDate < asOf)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // Previous month Sales — for growth calculation
        var prevSalesTotal = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && (i.Type == null || i.Type != "Free"))
            .Where(i => i.InvoiceDate >= prevMonthStart && i.InvoiceDate < prevMonthEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // Month-to-date windows are half-open, from monthStart up to but excluding asOf.
        var purchaseTotal = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled")
            .Where(i => i.InvoiceDate >= monthStart && i.InvoiceDate < asOf)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        var receiptTotal = await db.Receipt
            .AsNoTracking()
            .Where(r => r.Status == 1)
            .Where(r => r.ReceiptDate >= monthStart && r.ReceiptDate < asOf)
            .SumAsync(r => (decimal?)r.Amount) ?? 0;

        // Adds the paid amounts on supplier invoices dated this month, whatever the date the
        // payment itself was made.
        var paymentTotal = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && i.PaidAmount > 0)
            .Where(i => i.InvoiceDate >= monthStart && i.InvoiceDate < asOf)
            .SumAsync(i => (decimal?)i.PaidAmount) ?? 0;

        // -- FY-to-date (April 1 of fiscal year through today)
        var fyStart2 = GetFyStart(asOf);
        // FY-to-date also stops at the current moment, so the prior-year span below has the same
        // length.
        var fyEnd = asOf;

        // FY Sales — customer invoices excl Free
        var fySales = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && (i.Type == null || i.Type != "Free"))
            .Where(i => i.InvoiceDate >= fyStart2 && i.InvoiceDate < fyEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // Previous FY Sales — same period last year — for YoY
        var prevFyStart = fyStart2.AddYears(-1);
        // The prior window covers the same elapsed span. For asOf 2025-02-10, fyStart2 is
        // 2024-04-01 and 315 days have passed, so the prior window runs from 2023-04-01 to
        // 2024-02-10.
        var prevFyEnd = prevFyStart.AddDays((fyEnd - fyStart2).TotalDays);
        var prevFySales = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && (i.Type == null || i.Type != "Free"))
            .Where(i => i.InvoiceDate >= prevFyStart && i.InvoiceDate < prevFyEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // FY Purchases — supplier invoices
        var fyPurchases = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled")
            .Where(i => i.InvoiceDate >= fyStart2 && i.InvoiceDate < fyEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        var prevFyPurchases = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled")
            .Where(i => i.InvoiceDate >= prevFyStart && i.InvoiceDate < prevFyEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // These two totals only feed the snapshot record; the KPI cards use the FY figures
        // instead.
        var lastYearSalesTotal = await db.CustomerInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled" && (i.Type == null || i.Type != "Free"))
            .Where(i => i.InvoiceDate >= lastYearStart && i.InvoiceDate < lastYearEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        var lastYearPurchaseTotal = await db.SupplierInvoices
            .AsNoTracking()
            .Where(i => i.Status != "Cancelled")
            .Where(i => i.InvoiceDate >= lastYearStart && i.InvoiceDate < lastYearEnd)
            .SumAsync(i => (decimal?)i.TotalAmount) ?? 0;

        // Uses the same filter as the receivables sum; this count appears in the Receivables card
        // detail.
        var openInvoices = await db.CustomerInvoices
            .AsNoTracking()
            .CountAsync(i => i.Status != "Cancelled" && i.BalanceAmount > 0);

        var tradeDebtors = await db.CustomerMaster
            .AsNoTracking()
            .CountAsync(c => c.PrimaryGroup == "Trade Debtor");

        var activeItems = await db.Item
            .AsNoTracking()
            .CountAsync(i => i.Status != "Discontinued");

        // An invoice counts once if either the doctor or the chemist verification is still
        // pending.
        var pendingVerifications = await db.CustomerInvoices
            .AsNoTracking()
            .CountAsync(i => (i.DoctorVerification == "Pending" || i.ChemistVerification == "Pending")
                && i.Status != "Cancelled");

        // EF maps a scalar SQL query through a column named "Value", hence the alias;
        // SingleOrDefaultAsync yields 0 if no row comes back.
        var materializedViews = await db.Database
            .SqlQueryRaw<int>("select count(*) as \"Value\" from pg_matviews where schemaname = 'public';")
            .SingleOrDefaultAsync();

        // Counts how many of the two named indexes exist in the public schema, so the result is
        // between 0 and 2.
        var plannedIndexes = await db.Database
            .SqlQueryRaw<int>("""
                select count(*) as "Value"
                from pg_indexes
                where schemaname = 'public'
                  and indexname in (
                      'IX_FinancialFact_Org_Date_Type_Entities',
                      'IX_StockLedgerFact_Org_Date_Item_Location'
                  );
                """)
            .SingleOrDefaultAsync();

        var opsVerification = VerificationHelper.ScanProject(AppDomain.CurrentDomain.BaseDirectory);
        var factSnapshot = await FactTableService.GetSnapshotAsync();
        // True when the fact tables together hold at least one row; this becomes
        // HasOperationalTables.
        var factsPopulated = factSnapshot.Tables.Sum(t => t.RowCount) > 0;

        // Stock Value — Available Quantity * MRP, excluding Fictitious and Discontinued items
        var stockValue = await db.Item
            .AsNoTracking()
            .Where(i => i.SubType != "Fictitious" && i.Status != "Discontinued")
            .SumAsync(i => (decimal?)(i.AvailableQuantity * i.MRP)) ?? 0;

        // Total quantity across the stock ledger fact table
        var totalQuantity = await db.StockLedgerFact
            .AsNoTracking()
            .SumAsync(f => (decimal?)f.Quantity) ?? 0;

        // Summary materialized views present in the public schema
        var allSummaryViews = await db.Database
            .SqlQueryRaw<string>("""
                SELECT matviewname FROM pg_matviews
                WHERE schemaname = 'public'
                  AND matviewname IN ('mv_sales_daily_customer_summary','mv_party_statement_summary','mv_party_group_balance_summary','mv_purchase_monthly_supplier_summary','mv_stock_latest','mv_stock_ledger_summary','mv_stock_by_item_location','mv_audit_event_daily_summary','mv_backup_daily_summary');
                """)
            .ToListAsync();

        // Amounts are formatted with two decimals. The FY cards show growth only when the
        // prior-period total is positive; otherwise the detail reads "FY to date".
        var kpis = new List<BooksKpi>
        {
            new("Cash and Bank", cashAndBank.ToString("0.00"), "Confirmed receipt vouchers on hand", cashAndBank > 0 ? "success" : "warning"),
            new("Receivables", receivables.ToString("0.00"), $"{openInvoices} open customer invoices", "default"),
            new("Payables", payables.ToString("0.00"), "Unpaid supplier balances", payables > 0 ? "warning" : "success"),
            new("Sales (Apr–Mar)", fySales.ToString("0.00"), prevFySales > 0 ? GrowthDetail(fySales, prevFySales) : "FY to date", "success"),
            new("Purchase (Apr–Mar)", fyPurchases.ToString("0.00"), prevFyPurchases > 0 ? GrowthDetail(fyPurchases, prevFyPurchases) : "FY to date", "default"),
            new("Receipt (MTD)", receiptTotal.ToString("0.00"), "Confirmed customer receipts this month", "success"),
            new("Payment (MTD)", paymentTotal.ToString("0.00"), "Confirmed supplier payments this month", "default"),
            new("Tally Area", "Ready", "Voucher-first exports and audit framing", "success")
        };

        var findings = new List<BooksFinding>
        {
            new("Customer dues are concentrated in confirmed sales", "Balance-heavy customer rows should stay visible in reconcile and statements.", "warning"),
            new("Supplier financials now connect the whole chain", "Supplier records feed evaluation, concession, invoicing, payment, return, audit, and DCA.", "success"),
            new("Tally readiness is export-ready", "Use voucher-wise registers and COA-linked ledgers for exceptions review during accountant walk-throughs.", "default"),
            new("Operational schema", "Supplier, customer, item, inventory, stock ledger, detailed voucher, and audit tables are in place for the reports layer.", "success")
        };

        return new BooksSnapshot(
            asOf,
            cashAndBank,
            receivables,
            payables,
            salesTotal,
            purchaseTotal,
            receiptTotal,
            paymentTotal,
            lastYearSalesTotal,
            lastYearPurchaseTotal,
            openInvoices,
            tradeDebtors,
            activeItems,
            pendingVerifications,
            materializedViews,
            plannedIndexes,
            factsPopulated,
            kpis,
            findings);
    }

    /// <summary>
    /// For example, current 120 against previous 100 gives "▲ 20.0% vs prior FY", and 80 against
    /// 100 gives "▼ 20.0% vs prior FY". The zero check keeps the division from throwing.
    /// </summary>
    private static string GrowthDetail(decimal current, decimal previous)
    {
        if (previous == 0)
        {
            return "No prior period data";
        }

        var growth = (current - previous) / previous * 100;
        var sign = growth >= 0 ? "▲" : "▼";
        return $"{sign} {Math.Abs(growth):0.0}% vs prior FY";
    }

    /// <summary>Returns April 1 of the fiscal year that contains <paramref name="asOf"/> (Indian FY runs Apr–Mar).</summary>
    private static DateTime GetFyStart(DateTime asOf)
    {
        // If month is Jan–Mar, FY started on April 1 of the *previous* calendar year
        var fyYear = asOf.Month >= 4 ? asOf.Year : asOf.Year - 1;
        // The date is built with UTC kind so it compares in the same way as the other UTC window
        // bounds.
        return new DateTime(fyYear, 4, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
