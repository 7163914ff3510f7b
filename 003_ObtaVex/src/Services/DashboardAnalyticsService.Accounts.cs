/*
 * Builds the dashboard's Accounts section from live party balances in the master database and
 * voucher totals in the year database. AccountsAsync awaits each query in turn on the two
 * contexts. It then folds the results into metrics, two rankings, two charts and a detail list
 * through the Money, Number, Ranking, Chart, Data and WithVisuals helpers. Party figures read the
 * current ClosingBalance whatever asOf is, while voucher figures stop at asOf.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

/// <summary>
/// Live accounts snapshot for the dashboard.
///
/// Debit / credit / head totals use party <c>ClosingBalance</c>. Voucher metrics use
/// <c>NetAmount</c> (after discounts).
/// </summary>
public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Queries run one after another, never in parallel, because an EF Core DbContext does not
    /// allow concurrent operations on the same instance.
    /// </summary>
    private async Task<DashboardSectionData> AccountsAsync(
        MasterDbContext master, YearDbContext year,
        DateTime fyStart, DateTime asOf,
        DashboardChartPeriod chartPeriod,
        string? accountHeadActionId)
    {
        // month is the first day of asOf's month, and end is one day after asOf, so the exclusive
        // "< end" filters keep vouchers dated on asOf. For example, asOf at midnight on the 15th
        // gives the window from the 1st up to, but not including, midnight on the 16th.
        var month = new DateTime(asOf.Year, asOf.Month, 1);
        var end = asOf.AddDays(1);
        // The label reads "MTD" only when asOf falls on today's date; any other cut-off is shown
        // as "cut-off month".
        var periodLabel = asOf.Date == DateTime.Today ? "MTD" : "cut-off month";

        // The nullable cast with "?? 0" turns a sum over no matching rows into 0. Parties with a
        // zero balance count toward neither debit nor credit.
        decimal debtor = await master.Parties.AsNoTracking().Where(p => p.IsActive && p.ClosingBalance > 0)
            .SumAsync(p => (decimal?)p.ClosingBalance) ?? 0;
        // Credit balances are stored as negatives and are negated into a positive total: balances
        // of -100 and -50 give 150.
        decimal creditor = -(await master.Parties.AsNoTracking().Where(p => p.IsActive && p.ClosingBalance < 0)
            .SumAsync(p => (decimal?)p.ClosingBalance) ?? 0);
        // billedMtd sums receipt vouchers, not payments, from the month start through asOf.
        decimal billedMtd = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= month && v.VoucherDate < end)
            .SumAsync(v => (decimal?)v.NetAmount) ?? 0;
        decimal paidMtd = await year.PaymentVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= month && v.VoucherDate < end)
            .SumAsync(v => (decimal?)v.NetAmount) ?? 0;
        // Uses the same receipt filter as the month figure, but the window starts at fyStart.
        decimal collectionsFy = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= fyStart && v.VoucherDate < end)
            .SumAsync(v => (decimal?)v.NetAmount) ?? 0;

        // Takes the eight largest positive balances.
        var topDebtors = await master.Parties.AsNoTracking().Where(p => p.IsActive && p.ClosingBalance > 0)
            .OrderByDescending(p => p.ClosingBalance).Take(8)
            .Select(p => new { p.Name, p.ClosingBalance }).ToListAsync();
        // An ascending sort on negative balances puts the largest credit first, so -500 comes
        // before -20.
        var topCreditors = await master.Parties.AsNoTracking().Where(p => p.IsActive && p.ClosingBalance < 0)
            .OrderBy(p => p.ClosingBalance).Take(8)
            .Select(p => new { p.Name, p.ClosingBalance }).ToListAsync();

        // Account heads by aggregate party closing balances.
        var topHeadRows = await master.Parties.AsNoTracking()
            .Where(p => p.IsActive && p.LedgerAccountGroupId != null)
            .Join(master.LedgerAccountGroups.AsNoTracking(), p => p.LedgerAccountGroupId, g => g.Id,
                  (p, g) => new { p, g })
            .GroupBy(x => new { x.g.Id, x.g.Code, x.g.Name, x.g.Nature })
            .Select(grp => new
            {
                grp.Key.Id,
                grp.Key.Code,
                grp.Key.Name,
                grp.Key.Nature,
                Balance = grp.Sum(x => x.p.ClosingBalance)
            })
            .ToListAsync();
        // Heads are ranked in memory by absolute balance, so credit heads compete with debit
        // heads: -900 ranks above 400.
        var topHeads = topHeadRows
            .OrderByDescending(h => Math.Abs(h.Balance))
            .Take(12)
            .ToList();
        // Signed balances are summed per Nature, so debit and credit heads under one Nature offset
        // each other.
        var natureSummary = topHeadRows
            .GroupBy(h => h.Nature)
            .Select(g => new { Nature = g.Key, Amount = g.Sum(x => x.Balance) })
            .OrderBy(g => g.Nature)
            .ToList();

        // These date scopes go with the metrics that link to reports, matching the month and
        // financial-year windows used in the sums.
        var lineScope = new DashboardReportScope(month, asOf);
        var fyScope = new DashboardReportScope(fyStart, asOf);

        // ChartWindow supplies the start, the exclusive end and the label of the chart period, and
        // the two sums below use them.
        var (chartFrom, chartEnd, chartPeriodLabel) = ChartWindow(fyStart, asOf, chartPeriod);

        decimal chartBilled = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= chartFrom && v.VoucherDate < chartEnd)
            .SumAsync(v => (decimal?)v.NetAmount) ?? 0;
        decimal chartPaid = await year.PaymentVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= chartFrom && v.VoucherDate < chartEnd)
            .SumAsync(v => (decimal?)v.NetAmount) ?? 0;

        // The net figure is receipts minus payments, so 10,000 in receipts and 4,000 in payments
        // gives 6,000. The head count uses every grouped head, not only the top twelve, and skips
        // heads whose net balance is zero.
        DashboardMetric[] metrics =
        [
            Money("Debit balances", debtor, "All active parties; live master",
                "CustomerOutstanding"),
            Money("Credit balances", creditor, "All active parties; live master",
                "SupplierOutstanding"),
            Money($"Collections {periodLabel}", billedMtd, "Net receipt vouchers after discount",
                "DailyReceiptSummary", lineScope),
            Money($"Payments {periodLabel}", paidMtd, "Net payment vouchers after discount",
                "DailyPaymentSummary", lineScope),
            Money("Collections FY", collectionsFy, "Net receipt vouchers in active FY",
                "DailyReceiptSummary", fyScope),
            Money($"Net vouchers {periodLabel}", billedMtd - paidMtd,
                "Receipts minus payments (all modes; not cash flow)", "CashBankBook",
                lineScope),
            Number("Account heads with balance",
                topHeadRows.Count(h => h.Balance != 0),
                "Live sum of party ClosingBalance by head",
                accountHeadActionId)
        ];

        // Credit rankings negate balances for display, and detail rows show absolute head
        // balances, so the sign survives only through the Nature text. The second chart mixes
        // chart-period voucher sums with live debtor and creditor totals.
        return WithVisuals(Data("Accounts", asOf, metrics,
                Ranking("Top debit balances", "Current account balances", "CustomerOutstanding",
                    topDebtors.Select(p => new DashboardRank(
                        p.Name, Currency(p.ClosingBalance), "CustomerOutstanding"))),
                Ranking("Top credit balances", "Current account balances", "SupplierOutstanding",
                    topCreditors.Select(p => new DashboardRank(
                        p.Name, Currency(-p.ClosingBalance), "SupplierOutstanding"))),
            "Party debit/credit and account-head totals are live master ClosingBalance snapshots (not FY Trial Balance as-of). Voucher totals use NetAmount after discounts. Head chart uses Account Nature from Masters → Account Heads.",
            $"Live master balances · active FY vouchers through {asOf:dd MMM yyyy}"),
            [
                Chart("Balances by account nature",
                    "Live party ClosingBalance summed under each Nature",
                    DashboardChartKind.Bar,
                    natureSummary.Select(g => new DashboardChartPoint(
                        g.Nature.ToString(), g.Amount, "CustomerOutstanding")),
                    accountHeadActionId),
                Chart($"Receipts vs payments · {chartPeriodLabel}",
                    "Voucher net in chart period",
                    DashboardChartKind.Bar,
                    [
                        new DashboardChartPoint("Receipts", chartBilled, "DailyReceiptSummary"),
                        new DashboardChartPoint("Payments", chartPaid, "DailyPaymentSummary"),
                        new DashboardChartPoint("Debtors", debtor, "CustomerOutstanding"),
                        new DashboardChartPoint("Creditors", creditor, "SupplierOutstanding")
                    ],
                    "CashBankBook")
            ],
            details: topHeads.Select(h => new DashboardDetailRow(
                    h.Name,
                    $"{h.Code} · {h.Nature}",
                    Currency(Math.Abs(h.Balance)),
                    "CustomerOutstanding"))
                .ToList(),
            detailTitle: "Top account heads");
    }
}
