/*
 * Sums sales invoice net totals per calendar day over a trailing window, clamped so it starts no
 * earlier than fyStart, and hands the daily sums to FillDailyPoints to build chart points.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<List<DashboardChartPoint>> GetDailyNetSalesAsync(YearDbContext year, DateTime asOf, int days, DateTime fyStart, HashSet<int>? stockOnlySeriesIds = null)
    {
        // Exclusive upper bound at midnight after asOf, so invoices at any time on asOf are
        // included.
        var to = asOf.Date.AddDays(1);
        // For example, days = 7 and asOf = Jan 10 gives from = Jan 4, covering seven days
        // inclusive.
        var from = asOf.Date.AddDays(1 - days);
        if (from < fyStart)
            from = fyStart;

        var grouped = await StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), stockOnlySeriesIds, false)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < to)
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(i => i.NetTotal) })
            .ToListAsync();

        return FillDailyPoints(
            from,
            asOf.Date,
            grouped.Select(r => (r.Day, r.Amount)),
            "SalesRegister");
    }
}
