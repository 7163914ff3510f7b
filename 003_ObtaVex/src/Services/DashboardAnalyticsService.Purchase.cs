/*
 * Builds the purchase section of the dashboard for a cut-off date by querying purchase invoices,
 * their line items and purchase-return debit notes in the year database, then resolving party and
 * product names from the master database. One filtered invoice query is reused for the day, month
 * and financial-year totals, the supplier and item rankings and the comparison chart. Each query
 * is awaited in turn before the next starts. The totals, rankings, charts and recent-return rows
 * are passed to the shared section builders along with report scopes for drill-through.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    public async Task<DashboardSectionData> PurchaseAsync(MasterDbContext master, YearDbContext year,
        DateTime fyStart, DateTime asOf, DashboardChartPeriod chartPeriod)
    {
        // Time of day is dropped so every bound below is a midnight; for asOf 15 March 14:30, d is
        // 15 March, end is 16 March and month is 1 March.
        var d = asOf.Date;
        var end = d.AddDays(1);
        var month = new DateTime(d.Year, d.Month, 1);
        // Only switches card captions between "today" wording and "cut-off" wording; the figures
        // are the same either way.
        bool today = d == DateTime.Today;
        var pos = StockOnlySeriesHelper.Load(year);
        // Stock-only series ids come from the load above, with includeStockOnly false; the
        // half-open range up to end covers the whole cut-off day.
        var bills = StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking(), pos.StockOnlyPurchaseSeriesIds, includeStockOnly: false)
            .Where(i => i.InvoiceDate >= fyStart && i.InvoiceDate < end);
        // The nullable cast makes a sum over no rows come back as null, which becomes 0 instead of
        // failing.
        decimal bought = await bills.Where(i => i.InvoiceDate >= d).SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        decimal mtd = await bills.Where(i => i.InvoiceDate >= month).SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        decimal fy = await bills.SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        int invoices = await bills.CountAsync();
        // Returns are bounded to the cut-off month only, matching the month-to-date total they are
        // subtracted from.
        var returns = year.DebitNotes.AsNoTracking().Where(n => n.IsPurchaseReturn && n.NoteDate >= month && n.NoteDate < end);
        decimal returned = await returns.SumAsync(n => (decimal?)n.NetAmount) ?? 0;
        // Ranks suppliers over the full financial-year range of bills, keeping the eight largest
        // net totals.
        var parties = await bills.GroupBy(i => i.PartyId)
            .Select(g => new { Id = g.Key, Amount = g.Sum(i => i.NetTotal) })
            .OrderByDescending(g => g.Amount).Take(8).ToListAsync();
        var names = await PartyNamesAsync(master, parties.Select(r => r.Id));
        // Restricts lines to the filtered bills through a subquery on their ids and counts free
        // quantity alongside billed quantity.
        var items = await year.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => bills.Select(b => b.Id).Contains(i.PurchaseInvoiceId))
            .GroupBy(i => i.ProductId)
            .Select(g => new { Id = g.Key, Qty = g.Sum(i => i.Qty + i.FreeQty) })
            .OrderByDescending(g => g.Qty).Take(8).ToListAsync();
        var products = await ProductNamesAsync(master, items.Select(r => r.Id));
        // The single-day scope opens the day card's report; monthScope is reused, with
        // IncludePurchaseReturn changed, for the net and returns cards.
        var s = new DashboardReportScope(d, d, BillType: ReportBillTypeFilter.Both);
        var monthScope = new DashboardReportScope(month, d, BillType: ReportBillTypeFilter.Both);
        var (from, to, chartLabel) = ChartWindow(fyStart, asOf, chartPeriod);
        // Because bills is already limited to the financial year through the cut-off day, any part
        // of the chart window outside that range adds nothing to the bought bar.
        decimal prevBought = await bills.Where(i => i.InvoiceDate >= from && i.InvoiceDate < to).SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        var prevReturns = await year.DebitNotes.AsNoTracking().Where(n => n.IsPurchaseReturn && n.NoteDate >= from && n.NoteDate < to)
            .SumAsync(n => (decimal?)n.NetAmount) ?? 0;
        var daily = await GetDailyPurchaseAsync(year, asOf, fyStart, pos.StockOnlyPurchaseSeriesIds, 14);
        // Takes the twelve latest returns in the year so far; Id breaks ties between notes on the
        // same date.
        var optionalRows = await year.DebitNotes.AsNoTracking()
            .Where(n => n.IsPurchaseReturn && n.NoteDate >= fyStart && n.NoteDate < end)
            .OrderByDescending(n => n.NoteDate).ThenByDescending(n => n.Id).Take(12)
            .Select(n => new { n.NoteNo, n.NoteDate, n.PartyId, n.NetAmount }).ToListAsync();
        var returnNames = await PartyNamesAsync(master, optionalRows.Select(r => r.PartyId));
        // A party or product with no resolved name is shown as "#" plus its id in the rankings.
        return WithVisuals(Data("Purchase", asOf,
            [
                Money(today ? "Bought today" : "Bought on cut-off", bought, "Purchase invoices · excluding stock-only", "PurchaseRegister", s),
                Money(today ? "Bought this month" : "Bought cut-off month", mtd, "Gross invoices, before return notes", "PurchaseRegister", monthScope),
                Money(today ? "Net MTD" : "Net cut-off month", mtd - returned, "Bought minus purchase returns", "PurchaseRegister", monthScope with { IncludePurchaseReturn = true }),
                Money("FY bought", fy, $"{invoices:N0} invoices", "PurchaseRegister", new DashboardReportScope(fyStart, d, BillType: ReportBillTypeFilter.Both)),
                Money(today ? "Purchase returns MTD" : "Returns cut-off month", returned, "Debit notes", "PurchaseReturnRegister", monthScope with { IncludePurchaseReturn = null })
            ],
            Ranking("Top suppliers", "FY invoice net", "PartyWisePurchase", parties.Select(r => new DashboardRank(names.GetValueOrDefault(r.Id) ?? $"#{r.Id}", Currency(r.Amount)))),
            Ranking("Most received items", "FY primary + free quantity", "ProductWisePurchase", items.Select(r => new DashboardRank(products.GetValueOrDefault(r.Id) ?? $"#{r.Id}", $"{r.Qty:N2}"))),
            "Purchase invoices and returns are separate; net MTD deducts return notes.", null),
            [
                Chart("Bought · last 14 days", "Daily purchase invoice net", DashboardChartKind.Line, daily, "PurchaseRegister"),
                Chart($"Bought vs returns · {chartLabel}", "Invoice net vs debit notes", DashboardChartKind.Bar,
                    [new("Bought", prevBought, "PurchaseRegister"), new("Returns", prevReturns, "PurchaseReturnRegister")], "PurchaseRegister")
            ],
            optionalRows.Select(r => new DashboardDetailRow(r.NoteNo, $"{r.NoteDate:dd-MMM} · {returnNames.GetValueOrDefault(r.PartyId)}",
                Currency(r.NetAmount), "Purchase return", "PurchaseReturnRegister")).ToList(), "Recent purchase returns", true);
    }
}
