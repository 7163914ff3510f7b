using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Daily <b>collections / cash-in</b> trend over the chosen window
    /// (<paramref name="days"/> ending on <paramref name="asOf"/>, never earlier than
    /// <paramref name="fyStart"/>).
    /// A genuine trend: every day in the window is a point, including zero-collection
    /// days, so a quiet stretch renders as a dip rather than a gap.
    /// Sources from <see cref="ReceiptVoucher.NetAmount"/>.
    /// </summary>
    public async Task<List<DashboardChartPoint>> GetDailyCollectionAsync(
        YearDbContext year,
        DateTime asOf,
        DateTime fyStart,
        int days = DashboardPeriod.DefaultDays)
    {
        // The window is half-open, [from, to): taking the day after asOf as an exclusive bound
        // keeps every time of day on asOf itself. Example: asOf 10 Mar 15:30, days 7 gives from 4
        // Mar 00:00 and to 11 Mar 00:00, which is seven whole days.
        var to      = asOf.Date.AddDays(1);
        var from    = asOf.Date.AddDays(1 - days);
        // The window is clamped so it never reaches back past the financial-year start. The
        // padding then begins at the clamped date, so a window cut short just has fewer points.
        if (from < fyStart) from = fyStart;

        // Grouping on the date part gives one summed row per day with activity. Days without
        // activity are missing here and get filled with zero points further down.
        var raw = await year.ReceiptVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= from && v.VoucherDate < to)
            .GroupBy(v => v.VoucherDate.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(v => v.NetAmount) })
            .ToListAsync();

        return FillDailyPoints(from, asOf.Date,
            raw.Select(r => (r.Day, r.Amount)), "DailyReceiptSummary");
    }

    /// <summary>
    /// Daily <b>retail sales</b> trend over the chosen window. Only invoices
    /// flagged as retail sales are counted.
    /// Sources from <see cref="SalesInvoice.NetTotal"/>.
    /// </summary>
    public async Task<List<DashboardChartPoint>> GetDailySalesAsync(
        YearDbContext year,
        DateTime asOf,
        DateTime fyStart,
        int days = DashboardPeriod.DefaultDays)
    {
        // This is the same half-open window and clamp as the collection trend.
        var to      = asOf.Date.AddDays(1);
        var from    = asOf.Date.AddDays(1 - days);
        if (from < fyStart) from = fyStart;

        var raw = await year.SalesInvoices.AsNoTracking()
            .Where(i => i.IsRetailSale && i.InvoiceDate >= from && i.InvoiceDate < to)
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(i => i.NetTotal) })
            .ToListAsync();

        return FillDailyPoints(from, asOf.Date,
            raw.Select(r => (r.Day, r.Amount)), "RetailSalesInvoice");
    }

    /// <summary>
    /// Daily <b>purchase (buying) spend</b> trend over the chosen window.
    /// Invoices are first passed through
    /// <see cref="StockOnlySeriesHelper.FilterPurchaseInvoices"/> with the given
    /// stock-only series ids.
    /// Sources from <see cref="PurchaseInvoice.NetTotal"/>.
    /// </summary>
    public async Task<List<DashboardChartPoint>> GetDailyPurchaseAsync(
        YearDbContext year,
        DateTime asOf,
        DateTime fyStart,
        HashSet<int> stockOnlySeriesIds,
        int days = DashboardPeriod.DefaultDays)
    {
        // Filtering runs before the date predicate, so the stock-only series rule and the window
        // are both part of one database query and only the summed rows come back.
        var to      = asOf.Date.AddDays(1);
        var from    = asOf.Date.AddDays(1 - days);
        if (from < fyStart) from = fyStart;

        var raw = await StockOnlySeriesHelper
            .FilterPurchaseInvoices(
                year.PurchaseInvoices.AsNoTracking(), stockOnlySeriesIds, false)
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < to)
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new { Day = g.Key, Amount = g.Sum(i => i.NetTotal) })
            .ToListAsync();

        return FillDailyPoints(from, asOf.Date,
            raw.Select(r => (r.Day, r.Amount)), "PurchaseRegister");
    }
}
