/*
 * Builds the retail pharmacy dashboard section from one financial year's database plus the shared
 * master database. A single deferred query of retail invoices, from fyStart through the end of the
 * cut-off day, is reused to count bills, to sum net totals for the year, the cut-off month and the
 * cut-off day, and to find cash bills whose pending payment lines do not net to zero. Top lists
 * are fetched as IDs first, and their labels come from a second lookup query. Cards, two rankings,
 * two charts and detail rows are then assembled through the Data, WithVisuals, Ranking and Chart
 * helpers.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Shared;

namespace ObtaVex.Services;

/// <summary>Read-only dashboard rollups.</summary>
public sealed partial class DashboardAnalyticsService
{
    /// <summary>
    /// Every await below issues its own database round trip, so the figures come from separate
    /// queries rather than one snapshot.
    /// </summary>
    public async Task<DashboardSectionData> BuildRetailAsync(MasterDbContext master, YearDbContext year,
        DateTime fyStart, DateTime asOf, DashboardChartPeriod chartPeriod)
    {
        // asOf is a selectable cut-off. When the cut-off is today, keep the short
        // labels; otherwise use honest “on …” copy.
        var asOfDay = asOf.Date;
        // The exclusive upper bound includes any time on the cut-off day; for example, asOf 15 Mar
        // 14:30 keeps invoices before 16 Mar 00:00. The query stays deferred and is composed into
        // later queries.
        var retail = year.SalesInvoices.AsNoTracking().Where(i => i.IsRetailSale && i.InvoiceDate >= fyStart && i.InvoiceDate < asOfDay.AddDays(1));
        var retailBills = await retail.CountAsync();
        // The nullable cast makes an empty set sum to null, and ?? turns that null into 0.
        var billed = await retail.SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        // The month start is combined with the year bounds, so asOf 15 Mar covers 1–15 Mar, and
        // never earlier than fyStart.
        var month = new DateTime(asOf.Year, asOf.Month, 1);
        var monthRetail = await retail.Where(i => i.InvoiceDate >= month).SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        var cutoffRetail = await retail.Where(i => i.InvoiceDate >= asOfDay).SumAsync(i => (decimal?)i.NetTotal) ?? 0;
        var patientLinked = await retail.CountAsync(i => i.RetailPatientId != null);
        // This keeps only Pending-slot lines on cash retail bills and gives the signed total for
        // each invoice. The nested retail query becomes a subquery, and bills without such lines
        // produce no group.
        var cash = year.SalesInvoicePaymentLines.AsNoTracking()
            .Where(line => line.IsPendingSlot && retail.Where(i => i.BillType == BillType.Cash).Select(i => i.Id).Contains(line.SalesInvoiceId))
            .GroupBy(line => line.SalesInvoiceId).Select(g => new { Id = g.Key, Pending = g.Sum(line => line.Amount) });
        var pendingBills = await cash.Where(g => g.Pending != 0).CountAsync();
        var pendingMoney = await cash.Where(g => g.Pending != 0).SumAsync(g => (decimal?)g.Pending) ?? 0;
        // "Newest" here means the eight highest invoice IDs, not the latest dates.
        var pending = await cash.Where(g => g.Pending != 0).OrderByDescending(g => g.Id).Take(8).ToListAsync();
        var pendingIds = pending.Select(g => g.Id).ToList();
        // Labels read as "InvoiceNo · dd MMM". An ID missing from this map falls back to "Bill
        // #id" when rendered.
        var pendingRows = await year.SalesInvoices.AsNoTracking().Where(i => pendingIds.Contains(i.Id)).Select(i => new { i.Id, i.InvoiceNo, i.InvoiceDate }).ToDictionaryAsync(i => i.Id, i => $"{i.InvoiceNo} · {i.InvoiceDate:dd MMM}");
        var patientCount = await master.RetailPatients.AsNoTracking().CountAsync(p => p.IsActive);
        var doctorCount = await master.RetailDoctors.AsNoTracking().CountAsync(d => d.IsActive);
        // Bills without a doctor are filtered out first, and the top eight doctors are kept by
        // billed total.
        var doctors = await retail.Where(i => i.RetailDoctorId != null).GroupBy(i => i.RetailDoctorId).Select(g => new { Id = g.Key, Billed = g.Sum(i => i.NetTotal) }).OrderByDescending(g => g.Billed).Take(8).ToListAsync();
        var doctorIds = doctors.Where(d => d.Id is not null).Select(d => d.Id!.Value).ToList();
        // Doctors absent from the master, or inactive ones still in it, are looked up only by ID.
        // Missing names render as "Doctor #id".
        var doctorNames = await master.RetailDoctors.AsNoTracking().Where(d => doctorIds.Contains(d.Id)).ToDictionaryAsync(d => d.Id, d => d.Name);
        // This compares against the local DateTime.Today, so a cut-off of today gets the short
        // labels.
        var billedLabel = asOfDay == DateTime.Today ? "Billed today" : "Billed on cut-off";
        var monthLabel = asOfDay == DateTime.Today ? "Billed this month" : "Billed cut-off month";
        var chartPoints = await GetDailySalesAsync(year, asOf, fyStart, 14);
        var (chartFrom, chartEnd, periodLabel) = ChartWindow(fyStart, asOf, chartPeriod);
        // This sums every Pending line on cash bills dated inside the chart window, without the
        // per-bill non-zero filter, and still within the year and cut-off bounds of the retail
        // query.
        var pendingInChart = await year.SalesInvoicePaymentLines.AsNoTracking()
            .Where(line => line.IsPendingSlot
                && retail.Where(i => i.BillType == BillType.Cash && i.InvoiceDate >= chartFrom && i.InvoiceDate < chartEnd).Select(i => i.Id).Contains(line.SalesInvoiceId))
            .SumAsync(line => (decimal?)line.Amount) ?? 0;
        var data = WithVisuals(Data("Retail Pharmacy", asOf, [
            Number("Retail bills FY", retailBills, "Selected FY, retail flag", "RetailSalesInvoice", null),
            Money(billedLabel, cutoffRetail, "Retail invoices", "RetailSalesInvoice", null),
            Money(monthLabel, monthRetail, "Retail invoices", "RetailSalesInvoice", null),
            Money("Retail billed FY", billed, "Invoice headers, before returns", "RetailSalesInvoice", null),
            Number("Cash bills pending", pendingBills, "FY retail bills; Pending tender ≠ 0", "RetailSalesInvoice", null),
            Money("Pending tender", pendingMoney, "Signed Pending-slot total on cash bills", "RetailSalesInvoice", null),
            Number("Patient-linked bills", patientLinked, "FY bills with patient master link", "RetailSalesInvoice", null),
            Number("Active patients", patientCount, "Shared master", "RetailPatientMaster", null),
            Number("Active doctors", doctorCount, "Shared master", "RetailDoctorMaster", null)
        ], Ranking("Doctors on retail bills", "FY billed by linked doctor", "RetailSalesInvoice", doctors.Select(d => new DashboardRank(d.Id is null ? "Walk-in / none" : doctorNames.GetValueOrDefault(d.Id.Value, $"Doctor #{d.Id}"), Currency(d.Billed)))),
            Ranking("Retail cash bills with Pending", "Newest matching bills by invoice ID; no patient details", "RetailSalesInvoice", pending.Select(g => new DashboardRank(pendingRows.GetValueOrDefault(g.Id, $"Bill #{g.Id}"), Currency(g.Pending)))), "Retail is selected by the invoice IsRetailSale flag; wholesale bills are excluded. Pending follows the pink cash-bill list rule (sum of Pending slots ≠ 0); refunds/returns are not deducted. Patient/doctor totals are live master counts.", $"Selected FY retail bills through {asOf:dd MMM yyyy} · patient/doctor masters live"),
            [
                Chart("Retail billed · 14 days", "Daily retail invoice net", DashboardChartKind.Line, chartPoints, "RetailSalesInvoice"),
                Chart($"Pending tender · {periodLabel}", "Cash Pending-slot total in chart period", DashboardChartKind.Bar, [new("Pending", pendingInChart, "RetailSalesInvoice"), new("FY pending bills", pendingBills, "RetailSalesInvoice")], "RetailSalesInvoice")
            ], pending.Select(g => new DashboardDetailRow(pendingRows.GetValueOrDefault(g.Id, $"Bill #{g.Id}"), "Pending tender", Currency(g.Pending), "Cash bill")).ToList(), "Cash bills with Pending tender", true);
        return data;
    }
}
