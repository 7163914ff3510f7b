/*
 * Builds the dashboard's headline figures and its alert list. GenerateDashboardKPIs runs
 * independent sum queries on the year context (sales invoices) and the master context (groups,
 * parties) and packs the results into one DashboardKPIs. GenerateDashboardAlerts runs separate
 * count queries, adds one alert for each count above zero, and ranks the alerts by severity. Each
 * method disposes the contexts it opens before it returns.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Accounting;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using YearReportQuery = ObtaVex.Services.Reporting.YearReportQueryService;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        public async Task<DashboardKPIs> GenerateDashboardKPIs()
        {
            // The window from GetTodayAndFYDates bounds both today's sales and the GST figure. The
            // financial-year start is fetched separately for the year-to-date total.
            var (from, to) = GetTodayAndFYDates();
            var fyFrom = GetFYStart();

            using var yearCtx = GetYearCtx();
            using var masterCtx = GetMasterCtx();

            // The whole Groups table is read, and IsAssetTaxGroup runs on each group in memory.
            // The resulting id list is sent back to the database as a Contains filter, so an empty
            // list makes the GST figure 0.
            var assetTaxIds = (await masterCtx.Groups
                .AsNoTracking()
                .ToListAsync())
                .Where(g => IsAssetTaxGroup(g))
                .Select(g => g.Id)
                .ToList();

            // Casting to decimal? lets SumAsync return null for an empty range instead of
            // throwing, and ?? 0 turns that null into zero.
            var todaySales = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to)
                .SumAsync(s => (decimal?)s.TotalAmount) ?? 0;

            // Only a lower bound is applied, so any invoice dated on or after the financial-year
            // start is counted.
            var fySales = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate >= fyFrom)
                .SumAsync(s => (decimal?)s.TotalAmount) ?? 0;

            var pendingOrders = 0;

            // Each active party adds OpeningBalance minus PaidAmount. For example, 5000 opening
            // with 1200 paid adds 3800, and a party that has paid more than its opening balance
            // lowers the total.
            var outstanding = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive)
                .SumAsync(p => (decimal?)(p.OpeningBalance - p.PaidAmount)) ?? 0;

            var lowStock = 0;

            var gstLiability = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate >= from && s.InvoiceDate <= to && assetTaxIds.Contains(s.GroupId))
                .SumAsync(s => (decimal?)s.TotalGST) ?? 0;

            return new DashboardKPIs
            {
                TodaySales = todaySales,
                FYSalesTotal = fySales,
                PendingOrders = pendingOrders,
                OutstandingReceivables = outstanding,
                LowStockItems = lowStock,
                GSTLiability = gstLiability
            };
        }

        public async Task<List<DashboardAlert>> GenerateDashboardAlerts()
        {
            var alerts = new List<DashboardAlert>();
            using var masterCtx = GetMasterCtx();

            var lowStockCount = await masterCtx.Products
                .AsNoTracking()
                .Where(p => p.IsActive && p.Status == "Normal" &&
                    (p.MinStockQty != null && p.MinStockQty > 0))
                .CountAsync();

            if (lowStockCount > 0)
                alerts.Add(new DashboardAlert
                {
                    Title = "Low Stock",
                    Description = $"{lowStockCount} products below minimum stock level",
                    Severity = "Warning"
                });

            // Only the second date of the pair is used, and the near-expiry check looks up to 30
            // days past it.
            var (_, ed) = GetTodayAndFYDates();
            var warningDate = ed.AddDays(30);
            var nearExpiry = await yearCtx_NearExpiryCount(warningDate);
            if (nearExpiry > 0)
                alerts.Add(new DashboardAlert
                {
                    Title = "Near Expiry",
                    Description = $"{nearExpiry} batches expiring within 30 days",
                    Severity = "Warning"
                });

            var expiredCount = await yearCtx_ExpiredCount();
            if (expiredCount > 0)
                alerts.Add(new DashboardAlert
                {
                    Title = "Expired Stock",
                    Description = $"{expiredCount} batches have expired",
                    Severity = "Critical"
                });

            var overdueCount = await yearCtx_OverdueCount();
            if (overdueCount > 0)
                alerts.Add(new DashboardAlert
                {
                    Title = "Overdue Receivables",
                    Description = $"{overdueCount} invoices are overdue",
                    Severity = "Critical"
                });

            // Counts active parties with any non-empty license number. The alert is informational
            // because no expiry date is checked.
            var drugLicCount = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive && !string.IsNullOrEmpty(p.DrugLicenseNumber))
                .CountAsync();
            if (drugLicCount > 0)
                alerts.Add(new DashboardAlert
                {
                    Title = "Drug License",
                    Description = $"Review {drugLicCount} active drug license(s) — expiry dates are not tracked in this build",
                    Severity = "Info"
                });

            // Critical ranks as 2, Warning as 1 and anything else as 0. OrderByDescending is
            // stable, so alerts of equal severity keep the order they were added. For example, Low
            // Stock, Expired Stock and Drug License come out as Expired Stock, Low Stock, Drug
            // License.
            return alerts.OrderByDescending(a => a.Severity == "Critical" ? 2 : a.Severity == "Warning" ? 1 : 0).ToList();
        }
    }
}
