/*
 * Builds the Sales dashboard section from sales invoices and sales-return credit notes in the year
 * database. Invoices are first filtered through StockOnlySeriesHelper using the year's stock-only
 * sales series, then narrowed to the window from fyStart up to the end of the cut-off day. That
 * one query is reused for the day, month and year totals, the rankings, the item lines, the
 * cash/credit chart and the credit-bill list. Party and product names come from the master
 * database in separate lookups. Each query is awaited in turn because both contexts are shared
 * throughout.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Shared;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Every figure is limited to the window from fyStart up to and including the date part of
    /// asOf.
    /// </summary>
    public async Task<DashboardSectionData> LoadSalesAsync(
        MasterDbContext master,
        YearDbContext year,
        DateTime fyStart,
        DateTime asOf,
        DashboardChartPeriod chartPeriod,
        CancellationToken ct = default)
    {
        var day = asOf.Date;
        // The upper bound is exclusive: for asOf 10-Apr 15:30, end is 11-Apr 00:00, so all of
        // 10-Apr is counted.
        var end = day.AddDays(1);
        var month = new DateTime(day.Year, day.Month, 1);
        // When the cut-off is the current date, labels read "today" or "this month"; otherwise
        // they name the cut-off day and month.
        var usesMonthToDate = day == DateTime.Today;
        var stockOnly = StockOnlySeriesHelper.Load(year);
        // This query is composed further, not run here, so every total below inherits the
        // stock-only filter and the date window.
        var bills = StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), stockOnly.StockOnlySalesSeriesIds, false)
            .Where(i => i.InvoiceDate >= fyStart && i.InvoiceDate < end);
        // The nullable cast with ?? 0m makes an empty set give zero instead of null.
        var today = await bills.Where(i => i.InvoiceDate >= day).SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        // Because bills already start at fyStart, a month that began before the year start is
        // summed only from fyStart.
        var current = await bills.Where(i => i.InvoiceDate >= month).SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        var fyTotal = await bills.SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        var count = await bills.CountAsync();
        var cash = await bills.Where(i => i.BillType == BillType.Cash).SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        // Returns are bounded only by the month start and end, not by fyStart.
        var returns = await year.CreditNotes.AsNoTracking()
            .Where(n => n.IsSalesReturn && n.NoteDate >= month && n.NoteDate < end)
            .SumAsync(n => (decimal?)n.NetAmount) ?? 0m;
        // Totals are gross invoice nets per party, so a customer's returns do not lower their
        // rank.
        var customers = await bills.GroupBy(i => i.PartyId).Select(g => new { Id = g.Key, Amount = g.Sum(i => i.NetTotal) }).OrderByDescending(g => g.Amount).Take(8).ToListAsync();
        // Names for ids missing from the lookup fall back to "#id" in the ranking.
        var names = await PartyNamesAsync(master, customers.Select(r => r.Id));
        // Using the bills query as a subquery keeps item lines to the same filtered invoices.
        var lines = year.SalesInvoiceItems.AsNoTracking()
            .Where(i => bills.Select(b => b.Id).Contains(i.SalesInvoiceId));
        var products = await lines.GroupBy(i => i.ProductId)
            .Select(g => new {
                Id = g.Key,
                Amount = g.Sum(i => i.IsReturnLine ? -i.Amount : i.Amount)
            })
            .OrderByDescending(g => g.Amount).Take(8).ToListAsync();
        var itemNames = await ProductNamesAsync(master, products.Select(r => r.Id));
        var invoiceScope = new DashboardReportScope(day, day, false, null);
        var monthScope = new DashboardReportScope(month, day, false, null);
        var fyScope = new DashboardReportScope(fyStart, day, false, null);
        var monthReturnScope = new DashboardReportScope(month, day, null, null);
        // Only the chart start and label are used; the chart still stops at end through bills.
        var (chartFrom, _, chartLabel) = ChartWindow(fyStart, asOf, chartPeriod);
        var chartBills = bills.Where(i => i.InvoiceDate >= chartFrom);
        var chartCash = await chartBills.Where(i => i.BillType == BillType.Cash).SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        var chartCredit = await chartBills.Where(i => i.BillType == BillType.Credit).SumAsync(i => (decimal?)i.NetTotal) ?? 0m;
        // The daily series covers the 14 days ending at asOf, using the same stock-only series
        // ids.
        var daily = await GetDailyNetSalesAsync(year, asOf, 14, fyStart, stockOnly.StockOnlySalesSeriesIds);
        // Only the 12 largest credit bills by net total are loaded, projected to the columns the
        // detail rows need.
        var credits = await bills.Where(i => i.BillType == BillType.Credit).OrderByDescending(i => i.NetTotal).Take(12).Select(i => new { i.InvoiceNo, i.InvoiceDate, i.PartyId, i.NetTotal }).ToListAsync();
        var creditNames = await PartyNamesAsync(master, credits.Select(b => b.PartyId));
        // The "with" copy keeps the FY date range and adds a cash bill-type filter to the report
        // link.
        return WithVisuals(Data("Sales", asOf, new DashboardMetric[] {
            Money(usesMonthToDate ? "Billed today" : "Billed on cut-off", today, "Sale invoices · excluding stock-only", "SalesRegister", invoiceScope),
            Money(usesMonthToDate ? "Billed this month" : "Billed cut-off month", current, "Gross bills, before return notes", "SalesRegister", monthScope),
            Money(usesMonthToDate ? "Net MTD" : "Net cut-off month", current - returns, "Billed minus sales return notes", "SalesRegister",
                new DashboardReportScope(month, day, true, null)),
            Money("FY billed", fyTotal, $"{count:N0} invoices", "SalesRegister", fyScope),
            Money("Cash bills FY", cash, "Header bill type", "SalesRegister", fyScope with { BillType = ReportBillTypeFilter.Cash }),
            Money(usesMonthToDate ? "Sales returns MTD" : "Returns cut-off month", returns, "Credit notes", "SalesReturnRegister", monthReturnScope)
        },
        Ranking("Top customers", "FY billed, before return notes", "PartyWiseSales", customers.Select(r => new DashboardRank(names.TryGetValue(r.Id, out var n) ? n : $"#{r.Id}", Currency(r.Amount)))),
        Ranking("Top items", "FY line net, includes merged return lines", "ProductWiseSales", products.Select(r => new DashboardRank(itemNames.TryGetValue(r.Id, out var n) ? n : $"#{r.Id}", Currency(r.Amount)))),
        "Bill-level and item-line totals can differ due to footer charges/rounding. FY and month are scoped to the selected year.", null),
        new[] { Chart("Billed · last 14 days", "Daily invoice net · excluding stock-only", DashboardChartKind.Line, daily, "SalesRegister"),
                Chart($"Cash vs credit · {chartLabel}", "Header bill type in selected chart period", DashboardChartKind.Bar,
                    new[] { new DashboardChartPoint("Cash", chartCash, "SalesRegister"), new DashboardChartPoint("Credit", chartCredit, "SalesRegister") }, "SalesRegister") },
        credits.Select(b => new DashboardDetailRow(b.InvoiceDate.ToString("dd-MMM-yyyy"), creditNames.TryGetValue(b.PartyId, out var n) ? n : $"#{b.PartyId}", Currency(b.NetTotal), b.InvoiceNo, "SalesRegister")).ToList(), "Largest credit bills (FY)", true);
    }

}
