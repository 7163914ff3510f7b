/*
 * Builds dashboard data for the GST compliance outbox and two daily trend series from a
 * per-financial-year database context, reading without change tracking throughout. The compliance
 * method runs separate count queries, a status grouping and a recent-rows query against the
 * outbox, then hands the results to the class's shared builders for tiles, rankings, bar charts
 * and detail rows. Both trend methods use the same window rule: the last `days` calendar days
 * ending on the date of asOf, never starting before fyStart, with the per-day values passed to
 * FillDailyPoints over that window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Read-only operational data for dashboard landing pages (aggregated views).
/// </summary>
public sealed partial class DashboardAnalyticsService
{

    /// <summary>
    /// GST compliance outbox / automation queue.
    /// </summary>
    public async Task<DashboardSectionData> GetComplianceQueueAsync(YearDbContext year, DateTime asOf)
    {
        // Each count below is its own database query, so the figures come from separate reads
        // rather than one snapshot.
        var ob = year.GstComplianceOutbox.AsNoTracking();
        var pending = await ob.CountAsync(i => i.Status == "Pending");
        // ValidationFailed rows are counted together with Failed, so this tile covers both kinds
        // of failure.
        var failed = await ob.CountAsync(i => i.Status == "Failed" || i.Status == "ValidationFailed");
        var completed = await ob.CountAsync(i => i.Status == "Completed");
        var exported = await ob.CountAsync(i => i.Status == "Exported");
        // The open e-Invoice count takes Pending, Failed and ValidationFailed rows of this one
        // operation, so it overlaps the pending and failed tiles above.
        var eInvoicePending = await ob.CountAsync(i => i.Operation == "GenerateEInvoice"
                                                       && (i.Status == "Pending" || i.Status == "Failed" ||
                                                           i.Status == "ValidationFailed"));
        // Both e-Way operation names count as one e-Way queue.
        var eWayPending = await ob.CountAsync(i => (i.Operation == "GenerateEWayBill"
                                                    || i.Operation == "GenerateEWayBillPortalUpload")
                                                   && (i.Status == "Pending" || i.Status == "Failed" ||
                                                       i.Status == "ValidationFailed"));

        // Only the eight largest status groups are kept. Any smaller status is left out of the "By
        // status" ranking and the chart, though the tiles still count the four statuses they name.
        var byStatus = await ob.GroupBy(i => i.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .Take(8)
            .ToListAsync();

        // These are the fifteen newest rows by creation time. They become detail lines that show
        // the error text, cut to 40 characters, when one is present, and otherwise the local
        // creation time.
        var recent = await ob.OrderByDescending(i => i.CreatedUtc)
            .Take(15)
            .Select(i => new
            {
                i.DocumentType,
                i.DocumentId,
                i.Operation,
                i.Status,
                i.CreatedUtc,
                i.LastErrorMessage,
            })
            .ToListAsync();

        // The ranking and the bar chart are both built from byStatus, and the focus ranking and
        // the second chart are both built from the two open-queue counts.
        return WithVisuals(Data("Compliance",
                asOf,
                [
                    Number("Pending queue", pending, "Awaiting process / export", "SaleGstRegister", null),
                    Number("Failed / validation", failed, "Needs attention", "SaleGstRegister", null),
                    Number("Completed", completed, "Successfully finished", "SaleGstRegister", null),
                    Number("Exported", exported, "Manual JSON / provider export", "SaleGstRegister", null),
                    Number("e-Invoice pending/fail", eInvoicePending, "Generate IRN operations", "SaleGstRegister",
                        null),
                    Number("e-Way pending/fail", eWayPending, "Generate e-Way operations", "SaleGstRegister", null),
                ],
                Ranking("By status", "All outbox rows in active FY", "SaleGstRegister",
                    byStatus.Select(s => new DashboardRank(s.Status, s.Count.ToString("N0"), "SaleGstRegister"))),
                Ranking("Focus queues", "Generate operations still open or failed", "SaleGstRegister",
                    new[]
                    {
                        new DashboardRank("e-Invoice", eInvoicePending.ToString("N0"), "SaleGstRegister"),
                        new DashboardRank("e-Way", eWayPending.ToString("N0"), "SaleGstRegister"),
                    }),
                "Outbox status is a workflow indicator only — not proof of portal filing. Open Sales Invoice / e-Way screens to act on documents.",
                $"Active FY compliance outbox · as at {asOf:dd MMM yyyy}"),
            [
                Chart("Queue by status", "Outbox row counts", DashboardChartKind.Bar,
                    byStatus.Select(s => new DashboardChartPoint(s.Status, s.Count, "SaleGstRegister")),
                    "SaleGstRegister"),
                Chart("IRN vs e-Way open", "Pending or failed generate ops", DashboardChartKind.Bar,
                    new[]
                    {
                        new DashboardChartPoint("e-Invoice", eInvoicePending, "SaleGstRegister"),
                        new DashboardChartPoint("e-Way", eWayPending, "SaleGstRegister"),
                    }, "SaleGstRegister"),
            ],
            [
                .. recent.Select(r => Detail(
                    $"{r.DocumentType} #{r.DocumentId}",
                    r.Operation,
                    r.Status,
                    !string.IsNullOrWhiteSpace(r.LastErrorMessage)
                        ? Truncate(r.LastErrorMessage!, 40)
                        : r.CreatedUtc.ToLocalTime().ToString("dd MMM HH:mm"),
                    "SaleGstRegister")),
            ],
            "Recent outbox rows",
            false);
    }

    /// <summary>
    /// Stock-only (retail / chemist) sales share on recent trading days — share of invoiced value.
    /// </summary>
    public async Task<List<DashboardChartPoint>> GetStockOnlySalesShareTrendAsync(YearDbContext year, DateTime asOf,
        int days, HashSet<int> stockOnlySeriesIds, DateTime fyStart)
    {
        // The end bound is exclusive midnight after asOf, so invoices at any time on asOf's day
        // are included.
        var end = asOf.Date.AddDays(1);
        // With days = 7 and asOf on day D, from is D−6, so the window covers D−6 through D, which
        // is seven days.
        var from = asOf.Date.AddDays(1 - days);
        // Clamping keeps the window inside the active financial year. If fyStart is D−2, only
        // three days are queried.
        if (from < fyStart) from = fyStart;

        // Each day's net total is summed twice. The second sum counts only invoices whose series
        // id is in stockOnlySeriesIds, and invoices with no series add zero to it.
        var rows = await year.SalesInvoices.AsNoTracking()
            .Where(i => i.InvoiceDate >= from && i.InvoiceDate < end)
            .GroupBy(i => i.InvoiceDate.Date)
            .Select(g => new
            {
                Day = g.Key,
                Total = g.Sum(x => x.NetTotal),
                StockOnly = g.Sum(x => x.DocumentSeriesId.HasValue && stockOnlySeriesIds.Contains(x.DocumentSeriesId.Value) ? x.NetTotal : 0m),
            })
            .OrderBy(r => r.Day)
            .ToListAsync();

        // The share is a percentage of the day's total, so 250 stock-only out of 1000 gives 25. A
        // day whose total is zero or negative gets 0 instead of a division.
        return FillDailyPoints(from, asOf.Date, rows.Select(r =>
            (r.Day, r.Total > 0 ? r.StockOnly / r.Total * 100m : 0m)), "SaleGstRegister");
    }

    /// <summary>
    /// Daily payment voucher totals — same fill pattern as <see cref="GetStockOnlySalesShareTrendAsync"/>.
    /// </summary>
    public async Task<List<DashboardChartPoint>> GetDailyPaymentOutflowTrendAsync(YearDbContext year, DateTime asOf,
        int days, DateTime fyStart)
    {
        // The window is built exactly as in the stock-only trend: end is the exclusive next
        // midnight, and from is clamped to fyStart.
        var end = asOf.Date.AddDays(1);
        var from = asOf.Date.AddDays(1 - days);
        if (from < fyStart) from = fyStart;

        // The net amounts of each day's payment vouchers are summed.
        var rows = await year.PaymentVouchers.AsNoTracking()
            .Where(v => v.VoucherDate >= from && v.VoucherDate < end)
            .GroupBy(v => v.VoucherDate.Date)
            .Select(g => new
            {
                Day = g.Key,
                Amount = g.Sum(v => v.NetAmount),
            })
            .ToListAsync();

        // The raw daily amounts are passed through as they are, with no percentage step, under the
        // DailyPaymentSummary key.
        return FillDailyPoints(from, asOf.Date, rows.Select(r => (r.Day, r.Amount)), "DailyPaymentSummary");
    }
}
