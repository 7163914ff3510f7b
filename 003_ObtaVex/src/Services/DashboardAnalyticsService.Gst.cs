/*
 * Builds the GST section of the dashboard by summing GST from invoices, return notes, account
 * notes and purchase-expense vouchers over two windows. The first window runs from the start of
 * the cut-off month to the cut-off date and feeds the cards. The second is the chart period, which
 * feeds the output-versus-input bars. Month sales are split into B2B and B2C by whether the party
 * in the master database has a non-blank GSTIN, and item GST is ranked by rate. The compliance
 * outbox supplies a count and the newest open rows, and everything is assembled into one
 * DashboardSectionData through Data, Ranking, Chart and WithVisuals.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services;

public sealed partial class DashboardAnalyticsService
{
    private async Task<DashboardSectionData> Gst(
        MasterDbContext master, YearDbContext year, DashboardReportScope s,
        DateTime fyStart, DateTime asOf, DashboardChartPeriod chartPeriod)
    {
        // This is an exclusive upper bound one day past asOf, so invoices dated on the cut-off day
        // still pass the < end comparisons.
        var end = asOf.AddDays(1);
        var month = new DateTime(asOf.Year, asOf.Month, 1);
        // The card captions say MTD only when the cut-off is today; an earlier asOf labels the
        // same figures as the cut-off month.
        var whole = asOf.Date == DateTime.Today ? "MTD" : "cut-off month";
        var (chartFrom, chartEnd, periodLabel) = ChartWindow(fyStart, asOf, chartPeriod);
        var seriesScope = StockOnlySeriesHelper.Load(year);
        // There are four invoice queries, one per side for the chart window and one per side for
        // the month window, each filtered with the stock-only series ids. They stay unexecuted
        // queries and are reused below both for sums and as subqueries.
        var sales = StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), seriesScope.StockOnlySalesSeriesIds)
            .Where(i => i.InvoiceDate >= chartFrom && i.InvoiceDate < chartEnd);
        var purchases = StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking(), seriesScope.StockOnlyPurchaseSeriesIds)
            .Where(i => i.InvoiceDate >= chartFrom && i.InvoiceDate < chartEnd);
        var salesMonth = StockOnlySeriesHelper.FilterSalesInvoices(year.SalesInvoices.AsNoTracking(), seriesScope.StockOnlySalesSeriesIds)
            .Where(i => i.InvoiceDate >= month && i.InvoiceDate < end);
        var purchasesMonth = StockOnlySeriesHelper.FilterPurchaseInvoices(year.PurchaseInvoices.AsNoTracking(), seriesScope.StockOnlyPurchaseSeriesIds)
            .Where(i => i.InvoiceDate >= month && i.InvoiceDate < end);
        // Casting to decimal? lets SumAsync yield null on an empty set, which ?? turns into zero.
        var salesOutput = await salesMonth.SumAsync(i => (decimal?)i.GSTAmount) ?? 0m;
        var purchaseInput = await purchasesMonth.SumAsync(i => (decimal?)i.GSTAmount) ?? 0m;
        // Sales-return credit notes and purchase-return debit notes are only subtracted when the
        // cards are built. They therefore reduce month output and month input but never the
        // chart-period bars.
        var creditOutput = await year.CreditNotes.AsNoTracking().Where(n => n.IsSalesReturn && n.NoteDate >= month && n.NoteDate < end).SumAsync(n => (decimal?)n.GSTAmount) ?? 0m;
        var debitInput = await year.DebitNotes.AsNoTracking().Where(n => n.IsPurchaseReturn && n.NoteDate >= month && n.NoteDate < end).SumAsync(n => (decimal?)n.GSTAmount) ?? 0m;
        var periodSalesOut = await sales.SumAsync(i => (decimal?)i.GSTAmount) ?? 0m;
        var periodPurchIn = await purchases.SumAsync(i => (decimal?)i.GSTAmount) ?? 0m;

        // Account debit/credit notes carry their own GST (their line items do
        // not) — include them on both sides of the indicator.
        var (gstFrom, gstTo) = (chartFrom < month ? chartFrom : month,
            chartEnd > end ? chartEnd : end);
        // Each note or voucher table gets one query over the union of both windows, from the
        // earlier start to the later end. NoteAndVoucherGst then slices the loaded rows per
        // window. For example, a chart window of 1 Apr to 1 Jul and a month window of 1 Jun to 16
        // Jun load 1 Apr to 1 Jul.
        var accountCredits = await year.AccountCreditNotes.AsNoTracking()
            .Where(n => n.IsGSTApplicable && n.NoteDate >= gstFrom && n.NoteDate < gstTo)
            .Select(n => new { n.IsForCustomer, n.NoteDate, n.TotalGSTAmount }).ToListAsync();
        var accountDebits = await year.AccountDebitNotes.AsNoTracking()
            .Where(n => n.IsGSTApplicable && n.NoteDate >= gstFrom && n.NoteDate < gstTo)
            .Select(n => new { n.IsForCustomer, n.NoteDate, n.TotalGSTAmount }).ToListAsync();

        // Purchase-expense vouchers carry their own tax lines. Reverse-charge
        // GST is self-assessed; charged tax is input. Both enter only the
        // indicator.
        var purchaseExpenses = await year.PurchaseExpenseVouchers.AsNoTracking()
            .Where(v => v.IsGSTApplicable && v.VoucherDate >= gstFrom && v.VoucherDate < gstTo)
            .Select(v => new { v.VoucherDate, v.IsRCM, v.TotalGSTAmount }).ToListAsync();

        // For output, customer account debit notes add, customer credit notes subtract, and only
        // RCM vouchers add. For example, a debit of 180, a credit of 54 and RCM of 90 give 216.
        // For input, supplier credit notes add, supplier debit notes subtract, and every voucher
        // adds whatever GstIndicatorMath.PurchaseVoucherInput returns for it.
        decimal NoteAndVoucherGst(bool inMonth, bool output)
        {
            var (from, to) = inMonth ? (month, end) : (chartFrom, chartEnd);
            var credits = accountCredits.Where(n => n.IsForCustomer == output && n.NoteDate >= from && n.NoteDate < to)
                .Sum(n => n.TotalGSTAmount);
            var debits = accountDebits.Where(n => n.IsForCustomer == output && n.NoteDate >= from && n.NoteDate < to)
                .Sum(n => n.TotalGSTAmount);
            var vouchers = purchaseExpenses.Where(v => v.VoucherDate >= from && v.VoucherDate < to);
            return output
                ? debits - credits + vouchers.Where(v => v.IsRCM).Sum(v => v.TotalGSTAmount)
                : credits - debits + vouchers.Sum(v => GstIndicatorMath.PurchaseVoucherInput(v.IsRCM, v.TotalGSTAmount));
        }

        // Each running total receives the slice for its own window and side, so month figures
        // reach the cards and chart-period figures reach the bars.
        salesOutput += NoteAndVoucherGst(true, true);
        purchaseInput += NoteAndVoucherGst(true, false);
        periodSalesOut += NoteAndVoucherGst(false, true);
        periodPurchIn += NoteAndVoucherGst(false, false);

        // Month sales are grouped by party with their summed net totals, which are split into the
        // B2B and B2C cards below.
        var wholesale = await salesMonth
            .GroupBy(i => i.PartyId)
            .Select(g => new { Id = g.Key, Amount = g.Sum(i => i.NetTotal) })
            .ToListAsync();
        var ids = wholesale.Select(g => g.Id).ToList();
        // Only parties with a non-blank GSTIN count as B2B. A party that is missing from the
        // master table or has a blank GSTIN falls into B2C, and the GSTIN is read as it stands now
        // rather than at invoice time.
        var customerIds = await master.Parties.AsNoTracking()
            .Where(p => ids.Contains(p.Id) && p.GSTIN != null && p.GSTIN.Trim() != "")
            .Select(p => p.Id).ToListAsync();
        var b2b = customerIds.ToHashSet();
        // The query of ids is passed to Contains without being materialised, so EF Core composes
        // it into the item query as a subquery.
        var itemSaleIds = sales.Select(s => s.Id);
        // Return lines are negated so each rate's tax is net of merged returns, and only the eight
        // rates with the largest tax are kept.
        var saleTax = await year.SalesInvoiceItems.AsNoTracking()
            .Where(i => itemSaleIds.Contains(i.SalesInvoiceId))
            .GroupBy(i => i.GSTRate)
            .Select(g => new { Rate = g.Key, Tax = g.Sum(i => i.IsReturnLine ? -i.GSTAmount : i.GSTAmount) })
            .OrderByDescending(r => r.Tax).Take(8).ToListAsync();
        var itemPurchaseIds = purchases.Select(p => p.Id);
        // Purchase lines are summed as they stand with no return negation, and again only the top
        // eight rates are kept.
        var purchaseTax = await year.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => itemPurchaseIds.Contains(i.PurchaseInvoiceId))
            .GroupBy(i => i.GSTRate)
            .Select(g => new { Rate = g.Key, Tax = g.Sum(i => i.GSTAmount) })
            .OrderByDescending(r => r.Tax).Take(8).ToListAsync();
        // This is the drill-down scope for the cards, from the start of the cut-off month to asOf
        // with both bill types.
        var scope = new DashboardReportScope(month, asOf, null, null, ReportBillTypeFilter.Both);
        // The count covers every row in the three open statuses, while the list below holds only
        // the 12 newest, so the card can exceed the listed rows.
        var pending = await year.GstComplianceOutbox.AsNoTracking()
            .CountAsync(i => i.Status == "Pending"
                || i.Status == "Failed"
                || i.Status == "ValidationFailed");
        var queueRows = await year.GstComplianceOutbox.AsNoTracking()
            .Where(i => i.Status == "Pending" || i.Status == "Failed" || i.Status == "ValidationFailed")
            .OrderByDescending(i => i.CreatedUtc).Take(12)
            .Select(i => new { i.DocumentType, i.DocumentId, i.Operation, i.Status, i.CreatedUtc }).ToListAsync();
        // The cards subtract the return notes, and the net indicator is output minus input.
        // Ranking labels show rates with two decimals while chart points round them to whole
        // numbers, and queue timestamps are converted from UTC to local time.
        return WithVisuals(Data("GST", asOf, [
            Money($"Output GST {whole}", salesOutput - creditOutput, "Sales tax, sales returns, customer account notes, and purchase-expense RCM", "SaleTaxWiseGst", scope),
            Money($"Input GST {whole}", purchaseInput - debitInput, "Purchase tax, purchase returns, supplier account notes, and purchase expense", "PurchaseTaxWiseGst", scope),
            Money("Net GST indicator", salesOutput - creditOutput - purchaseInput + debitInput, "Not a statutory liability calculation", "SaleGstRegister", scope),
            Money($"B2B billed {whole}", wholesale.Where(r => b2b.Contains(r.Id)).Sum(r => r.Amount), "Sales invoice headers; current party GSTIN", "SalePartyWiseGst", scope),
            Money($"B2C billed {whole}", wholesale.Where(r => !b2b.Contains(r.Id)).Sum(r => r.Amount), "Sales invoice headers; current party GSTIN", "SalePartyWiseGst", scope),
            Number("Compliance queue", pending, "Pending or failed operations", "ComplianceDashboard")
        ], Ranking("Sales tax rates", "Billed item GST net of merged return lines; before separate notes", "SaleTaxWiseGst", saleTax.Select(r => new DashboardRank($"{r.Rate:N2}%", Currency(r.Tax), "SaleTaxWiseGst"))),
            Ranking("Purchase tax rates", "Billed item GST, before purchase returns", "PurchaseTaxWiseGst", purchaseTax.Select(r => new DashboardRank($"{r.Rate:N2}%", Currency(r.Tax), "PurchaseTaxWiseGst"))),
            "Indicators exclude stock-only bills but are NOT GSTR-3B, ITC eligibility, or amounts filed on the portal. GSTIN grouping uses today's party master."), [
            Chart($"Output vs input · {periodLabel}", "Invoice, account-note, and purchase-expense GST in chart period", DashboardChartKind.Bar, [
                new DashboardChartPoint("Output", periodSalesOut, "SaleTaxWiseGst"),
                new DashboardChartPoint("Input", periodPurchIn, "PurchaseTaxWiseGst")], "SaleGstRegister"),
            Chart($"Sales tax rates · {periodLabel}", "Top GST rates by tax amount", DashboardChartKind.Bar, saleTax.Select(r => new DashboardChartPoint($"{r.Rate:N0}%", r.Tax, "SaleTaxWiseGst")), "SaleTaxWiseGst")],
            queueRows.Select(r => Detail($"{r.DocumentType} #{r.DocumentId}", r.Operation, r.Status, r.CreatedUtc.ToLocalTime().ToString("dd MMM HH:mm"), "ComplianceDashboard")).ToList(),
            "Compliance queue (pending / failed)", true);
    }
}
