/*
 * Gathers the figures for a dashboard summary in one call. Invoice, receipt and stock-batch totals
 * come from the context returned by GetYearCtx, and party and product counts from the one returned
 * by GetMasterCtx. Each query is awaited before the next starts, so neither context runs two
 * operations at once. Alerts come from GenerateDashboardAlerts, and only their count is kept.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services
{
    public partial class ReportEngine
    {
#nullable enable
        /// <summary>
        /// The return type is nullable, but the only return builds a new DashboardKPIs, so this
        /// method never returns null.
        /// </summary>
        public async Task<DashboardKPIs?> GenerateDashboardKPIs()
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();
            // "Today" is the half-open range from midnight today up to, but not including,
            // midnight tomorrow. For 15 March, month-to-date runs from 1 March up to 16 March.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);
            var monthStart = new DateTime(today.Year, today.Month, 1);

            // Casting to decimal? makes the sum null when no rows match, and ?? 0 then turns that
            // into zero.
            var todaysSales = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate.Date >= today && s.InvoiceDate.Date < tomorrow)
                .SumAsync(s => (decimal?)s.NetTotal) ?? 0;

            // Count and sum use the same date filter, so their figures describe the same set of
            // invoices.
            var todaysSalesCount = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate.Date >= today && s.InvoiceDate.Date < tomorrow)
                .CountAsync();

            var todaysPurchase = await yearCtx.PurchaseInvoices
                .AsNoTracking()
                .Where(p => p.InvoiceDate.Date >= today && p.InvoiceDate.Date < tomorrow)
                .SumAsync(p => (decimal?)p.NetTotal) ?? 0;

            var todaysPurchaseCount = await yearCtx.PurchaseInvoices
                .AsNoTracking()
                .Where(p => p.InvoiceDate.Date >= today && p.InvoiceDate.Date < tomorrow)
                .CountAsync();

            var todaysCollection = await yearCtx.ReceiptVouchers
                .AsNoTracking()
                .Where(r => r.VoucherDate.Date >= today && r.VoucherDate.Date < tomorrow)
                .SumAsync(r => (decimal?)r.Amount) ?? 0;

            var monthToDateSales = await yearCtx.SalesInvoices
                .AsNoTracking()
                .Where(s => s.InvoiceDate.Date >= monthStart && s.InvoiceDate.Date < tomorrow)
                .SumAsync(s => (decimal?)s.NetTotal) ?? 0;

            var monthToDatePurchase = await yearCtx.PurchaseInvoices
                .AsNoTracking()
                .Where(p => p.InvoiceDate.Date >= monthStart && p.InvoiceDate.Date < tomorrow)
                .SumAsync(p => (decimal?)p.NetTotal) ?? 0;

            // A positive closing balance counts as receivable and a negative one as payable. With
            // active balances 500, -200 and -300, receivable is 500 and payable is -500.
            var totalReceivable = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive && p.ClosingBalance > 0)
                .SumAsync(p => (decimal?)p.ClosingBalance) ?? 0;

            var totalPayable = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive && p.ClosingBalance < 0)
                .SumAsync(p => (decimal?)p.ClosingBalance) ?? 0;

            var threeMonthsLater = today.AddMonths(3);

            // Only batches with stock on hand count. The expiry must be after today and no later
            // than three months ahead, so a batch expiring today is left out.
            var nearExpiryCount = await yearCtx.StockBatches
                .AsNoTracking()
                .Where(b => b.ClosingQty > 0 && b.ExpiryDate != null &&
                            b.ExpiryDate.Value <= threeMonthsLater && b.ExpiryDate.Value > today)
                .CountAsync();

            var negativeStockCount = await yearCtx.StockBatches
                .AsNoTracking()
                .Where(b => b.ClosingQty < 0)
                .CountAsync();

            // A MinStock of zero or less means no minimum is set, so those products are skipped.
            var belowMinStockCount = await masterCtx.Products
                .AsNoTracking()
                .Where(p => p.IsActive && p.MinStock > 0 && p.ClosingQty < p.MinStock)
                .CountAsync();

            // A CreditLimit of zero or less is treated as no limit.
            var overCreditLimitCount = await masterCtx.Parties
                .AsNoTracking()
                .Where(p => p.IsActive && p.CreditLimit > 0 && p.ClosingBalance > p.CreditLimit)
                .CountAsync();

            var activeProductCount = await masterCtx.Products
                .AsNoTracking()
                .CountAsync(p => p.IsActive);

            var activePartyCount = await masterCtx.Parties
                .AsNoTracking()
                .CountAsync(p => p.IsActive);

            // The full alert list is fetched here, but only its Count reaches the result.
            var alerts = await GenerateDashboardAlerts();

            // Math.Abs turns the negative payable sum positive, so the -500 above is shown as 500.
            return new DashboardKPIs
            {
                TodaysSales = todaysSales,
                TodaysPurchase = todaysPurchase,
                TodaysCollection = todaysCollection,
                TodaysSalesCount = todaysSalesCount,
                TodaysPurchaseCount = todaysPurchaseCount,
                MonthToDateSales = monthToDateSales,
                MonthToDatePurchase = monthToDatePurchase,
                TotalReceivable = totalReceivable,
                TotalPayable = Math.Abs(totalPayable),
                NearExpiryCount = nearExpiryCount,
                NegativeStockCount = negativeStockCount,
                BelowMinStockCount = belowMinStockCount,
                OverCreditLimitCount = overCreditLimitCount,
                ActiveProductCount = activeProductCount,
                ActivePartyCount = activePartyCount,
                AlertCount = alerts.Count
            };
        }

#nullable disable
    }
}
