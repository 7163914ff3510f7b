/*
 * Builds the operations section of the dashboard from the active year's database. It counts open
 * sales orders, pending challans and GST outbox items, then loads the ten newest open orders and
 * pending sale challans. Party names for those orders come from the master database. The same
 * counts and lists feed the number tiles, rankings, bar chart and detail rows, so every view shows
 * the same values.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

/// <summary>
/// Read-only analytics for the operational home page. Queries deliberately avoid
/// hidden side effects and keep the metric sources named for operator trust.
/// </summary>
public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Loads current intake/work queues. Orders created in the field (mobile) are included;
    /// the counts are open statuses, not revenue.
    /// </summary>
    public async Task<DashboardSectionData> LoadOperationsAsync(YearDbContext year,
        MasterDbContext master, DateTime asOf)
    {
        // Kept as an unexecuted query so the count, the review count and the recent list each add
        // their own filter to the same status condition.
        var openOrders = year.SalesOrders.AsNoTracking()
            .Where(o => o.Status == OrderStatus.Open || o.Status == OrderStatus.PartiallyFulfilled);
        // Queries are awaited one after another because a single EF Core context does not allow
        // concurrent operations.
        int open = await openOrders.CountAsync();
        // Counts only orders inside the open set, so review can never exceed open.
        int review = await openOrders.CountAsync(o => o.NeedsReview);
        int saleChallans = await year.SalesChallans.AsNoTracking()
            .CountAsync(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);
        int purchaseChallans = await year.PurchaseChallans.AsNoTracking()
            .CountAsync(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted);
        // Status is a plain string here; "Failed" and "ValidationFailed" both count as failures,
        // and rows with any other status fall into neither count.
        int gstFailed = await year.GstComplianceOutbox.AsNoTracking()
            .CountAsync(i => i.Status == "Failed" || i.Status == "ValidationFailed");
        int gstPending = await year.GstComplianceOutbox.AsNoTracking().CountAsync(i => i.Status == "Pending");

        // Id breaks ties between orders on the same date, so the top ten stay stable between
        // loads.
        var recent = await openOrders
            .OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Id)
            .Take(10)
            .Select(o => new { o.PartyId, o.OrderNo, o.OrderDate, o.NetTotal, o.NeedsReview })
            .ToListAsync();
        // Names are looked up once in the master context for at most ten party ids, not once per
        // row.
        var parties = await PartyNamesAsync(master, recent.Select(o => o.PartyId));

        // Sorted by date only, so challans sharing a date have no fixed order.
        var pending = await year.SalesChallans.AsNoTracking()
            .Where(c => c.Status == ChallanStatus.Open || c.Status == ChallanStatus.PartiallyConverted)
            .OrderByDescending(c => c.ChallanDate).Take(10)
            .Select(c => new { c.ChallanNo, c.ChallanDate, c.NetTotal }).ToListAsync();

        // A review order lists as "Party · 05-Mar · REVIEW". A partly fulfilled order without
        // review shows status "Open" in the detail rows.
        return WithVisuals(Data("Operations", asOf,
        [
            Number("Open sales orders", open, "Open or partly fulfilled", "SalesOrder"),
            Number("Orders to review", review, "Operator approval needed", "SalesOrder"),
            Number("Pending sales challans", saleChallans, "Open or partial", "SalesChallan"),
            Number("Pending purchase challans", purchaseChallans, "Open or partial", "PurchaseChallan"),
            Number("GST queue pending", gstPending, "Awaiting processing", "ComplianceDashboard"),
            Number("GST queue failures", gstFailed, "Failed / validation failed", "ComplianceDashboard")
        ], Ranking("Recent open orders", "Includes field / mobile intake", "SalesOrder",
            recent.Select(o => new DashboardRank(o.OrderNo,
                $"{Party(parties, o.PartyId)} · {o.OrderDate:dd-MMM}" + (o.NeedsReview ? " · REVIEW" : ""),
                "SalesOrder"))),
        Ranking("Pending sale challans", "Open / partially converted", "SalesChallan",
            pending.Select(c => new DashboardRank(c.ChallanNo, $"{c.ChallanDate:dd-MMM} · {Currency(c.NetTotal)}", "SalesChallan"))),
            "Operational counts are active-FY statuses, not revenue. GST queue status is a workflow indicator, not proof of portal filing.",
            $"Active FY · current open statuses as at {asOf:dd MMM yyyy}"),
            [
                Chart("Open documents by type", "Current open / partial statuses", DashboardChartKind.Bar,
                [
                    new("Orders", open, "SalesOrder"), new("Review", review, "SalesOrder"),
                    new("Sale CH", saleChallans, "SalesChallan"), new("Pur CH", purchaseChallans, "PurchaseChallan"),
                    new("GST pending", gstPending, "ComplianceDashboard"), new("GST fail", gstFailed, "ComplianceDashboard")
                ], "SalesOrder")
            ],
            recent.Select(o => new DashboardDetailRow(o.OrderNo,
                Columns(("Party", Party(parties, o.PartyId)), ("Amount", Currency(o.NetTotal)),
                    ("Status", o.NeedsReview ? "Review" : "Open")), "SalesOrder", o.OrderNo)).ToList(),
            "Newest open sales orders", false);
    }
}
