/*
 * Builds the collections section of the dashboard from receipt vouchers in the year database and
 * party balances in the master database. It adds up receipt net amounts for today, month to date
 * and the financial year, and the share of those receipts that were allocated to bills. It ranks
 * the top paying parties within the chart window and sorts live debit balances into size bands.
 * Party names come from the master context in a separate lookup, because the receipts are read
 * from a different context. The totals, rankings, charts and a recent-receipts table are then put
 * together into one section result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    public sealed partial class DashboardAnalyticsService
    {
        /// <summary>
        /// Every date filter uses a half-open range ending at the start of the day after asOf, so
        /// receipts at any time on asOf are included.
        /// </summary>
        public async Task<DashboardSectionData> CollectionsAsync(
            MasterDbContext master,
            YearDbContext year,
            DateTime asOf,
            DateTime fyStart,
            DashboardChartPeriod chartPeriod)
        {
            var day = asOf.Date;
            // For example, an asOf of 15 Mar 14:30 gives day 15 Mar 00:00 and end 16 Mar 00:00.
            var end = day.AddDays(1);
            var month = new DateTime(day.Year, day.Month, 1);
            // The chart window bounds only the top-parties query, and its label names that
            // ranking; the other totals use fixed today, month and FY ranges.
            var (chartFrom, chartEnd, chartLabel) = ChartWindow(fyStart, asOf, chartPeriod);

            // With the cast to nullable, an empty set sums to null rather than failing, and the
            // null becomes zero.
            var todayTotal = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= day && v.VoucherDate < end)
                .SumAsync(v => (decimal?)v.NetAmount) ?? 0m;

            var mtdTotal = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= month && v.VoucherDate < end)
                .SumAsync(v => (decimal?)v.NetAmount) ?? 0m;

            var fyTotal = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= fyStart && v.VoucherDate < end)
                .SumAsync(v => (decimal?)v.NetAmount) ?? 0m;

            var fyCount = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= fyStart && v.VoucherDate < end)
                .CountAsync();

            // This query is never run on its own; it becomes a subquery inside the next query. A
            // receipt allocated to several bills is still counted once, because Contains only
            // tests membership.
            var adjustedReceiptIds = year.BillAllocations.AsNoTracking()
                .Where(a => a.ReceiptVoucherId != null)
                .Select(a => a.ReceiptVoucherId!.Value);

            var adjustedTotal = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= fyStart && v.VoucherDate < end && adjustedReceiptIds.Contains(v.Id))
                .SumAsync(v => (decimal?)v.NetAmount) ?? 0m;

            // Keeps only positive party ids, sums each party's net amount in the chart window and
            // returns the eight largest.
            var topParties = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= chartFrom && v.VoucherDate < chartEnd && v.PartyId > 0)
                .GroupBy(v => v.PartyId)
                .Select(g => new { Id = g.Key, Amount = g.Sum(v => v.NetAmount) })
                .OrderByDescending(g => g.Amount)
                .Take(8)
                .ToListAsync();

            // Any id with no name found is shown later as "Party #id".
            var names = await PartyNamesAsync(master, topParties.Select(p => p.Id));

            // Only active parties with a positive closing balance are loaded; zero and credit
            // balances are left out of both the bands and the live total.
            var debtorBalances = await master.Parties.AsNoTracking()
                .Where(p => p.IsActive && p.ClosingBalance > 0)
                .Select(p => p.ClosingBalance)
                .ToListAsync();

            // Each upper edge is inclusive: 10,000 falls in the first band and 10,000.01 in the
            // second. 2_00_000m is 200,000.
            var debtorBands = new[]
            {
                ("≤10k", debtorBalances.Where(b => b <= 10_000m).Sum()),
                ("10–50k", debtorBalances.Where(b => b > 10_000m && b <= 50_000m).Sum()),
                ("50–2L", debtorBalances.Where(b => b > 50_000m && b <= 2_00_000m).Sum()),
                (">2L", debtorBalances.Where(b => b > 2_00_000m).Sum()),
            };

            // Returns the twelve latest FY receipts, newest first; on the same date the higher Id
            // comes first.
            var recent = await year.ReceiptVouchers.AsNoTracking()
                .Where(v => v.VoucherDate >= fyStart && v.VoucherDate < end)
                .OrderByDescending(v => v.VoucherDate)
                .ThenByDescending(v => v.Id)
                .Take(12)
                .Select(v => new { v.Id, v.VoucherNo, v.VoucherDate, v.PartyId, v.NetAmount })
                .ToListAsync();

            var recentIds = recent.Select(r => r.Id).ToList();
            // When there are no recent receipts, this skips the database call and gives an empty
            // set. Otherwise it collects the distinct receipt ids that have at least one bill
            // allocation.
            var recentAdjusted = recentIds.Count == 0
                ? new HashSet<int>()
                : (await year.BillAllocations.AsNoTracking()
                        .Where(a => a.ReceiptVoucherId != null && recentIds.Contains(a.ReceiptVoucherId.Value))
                        .Select(a => a.ReceiptVoucherId!.Value)
                        .Distinct()
                        .ToListAsync())
                    .ToHashSet();

            var recentNames = await PartyNamesAsync(master, recent.Select(r => r.PartyId));
            var dailyCollections = await GetDailyCollectionAsync(year, asOf, fyStart, 14);

            // The report scopes end at day itself, whereas the queries above end exclusively at
            // the following midnight.
            var metrics = new[]
            {
                Money("Collected today", todayTotal, "Receipt voucher net", "DailyReceiptSummary",
                    new DashboardReportScope(day, day)),
                Money("Collected MTD", mtdTotal, "Receipt voucher net", "DailyReceiptSummary",
                    new DashboardReportScope(month, day)),
                Money("Collected FY", fyTotal, $"{fyCount:N0} receipts", "DailyReceiptSummary",
                    new DashboardReportScope(fyStart, day)),
                Money("With bill adjustment (FY)", adjustedTotal, "Receipts that allocated to bills",
                    "DailyReceiptSummary", new DashboardReportScope(fyStart, day)),
                Money("Live debit balances", debtorBalances.Sum(), "Active parties",
                    "CustomerOutstanding", null),
            };

            var rankings = new[]
            {
                Ranking($"Top collections · {chartLabel}", "By party ledger on receipt",
                    "DailyReceiptSummary",
                    topParties.Select(p => new DashboardRank(
                        names.GetValueOrDefault(p.Id, $"Party #{p.Id}"),
                        Currency(p.Amount),
                        "DailyReceiptSummary"))),
                Ranking("Debtor balance bands", "Live master ClosingBalance buckets",
                    "CustomerOutstanding",
                    debtorBands.Select(b => new DashboardRank(b.Item1, Currency(b.Item2),
                        "CustomerOutstanding"))),
            };

            var charts = new[]
            {
                Chart("Collections · 14 days", "Daily receipt voucher net",
                    DashboardChartKind.Line, dailyCollections, "DailyReceiptSummary"),
                Chart("Debtor balance bands", "Live ClosingBalance by size",
                    DashboardChartKind.Bar,
                    debtorBands.Select(b => new DashboardChartPoint(b.Item1, b.Item2, "CustomerOutstanding")),
                    "CustomerOutstanding"),
            };

            // A receipt with an allocation is shown as adjusted; any other receipt is labelled on
            // account and tagged Advance.
            var table = recent.Select(r => new DashboardDetailRow(
                $"{r.VoucherNo} · {recentNames.GetValueOrDefault(r.PartyId, $"Party #{r.PartyId}")}",
                $"{r.VoucherDate:dd-MMM} · {(recentAdjusted.Contains(r.Id) ? "adjusted" : "on account")}",
                Currency(r.NetAmount),
                recentAdjusted.Contains(r.Id) ? "Adjusted" : "Advance",
                "DailyReceiptSummary")).ToList();

            return WithVisuals(Data("Collections", asOf, metrics, rankings[0], rankings[1],
                    "Collections use receipt NetAmount (after discount). Debtor bands are live party balances, not bill-ageing days.",
                    $"Active FY receipts through {asOf:dd MMM yyyy}"),
                charts, table, "Recent receipts", true);
        }
    }
}
