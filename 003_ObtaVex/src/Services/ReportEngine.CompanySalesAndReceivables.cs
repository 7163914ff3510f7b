/*
 * Builds three report datasets: sales totals per company, a month-by-month comparison of two year
 * databases, and a list of unpaid sales bills with ageing. The company and receivable reports read
 * the current year context for documents and the master context for product and party details.
 * Both pass their invoice query through ApplyStockOnlySales with a SeriesDocumentChoice taken from
 * the filter. When the filter asks for it, both can also merge in pending challan amounts. The
 * receivable report sorts its entries before computing running per-party totals, and it repeats
 * the sort and the totals after challan rows are appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services
{
    public partial class ReportEngine : ObtaVex.Services.Interfaces.IReportEngine
    {
        /// <summary>
        /// Invoice dates are filtered inclusively at both ends. The line items are then grouped by
        /// the company of each product, and a product with no company mapping lands in
        /// "Unclassified".
        /// </summary>
        public async Task<CompanySummaryReportData> GenerateCompanyWiseSales(ReportFilter filter)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();

            // Only invoice IDs are read here, so that the item query below can filter on them with
            // Contains.
            var invoiceIds = await ApplyStockOnlySales(
                    yearCtx,
                    yearCtx.SalesInvoices.AsNoTracking()
                        .Where(si => si.InvoiceDate >= filter.FromDate && si.InvoiceDate <= filter.ToDate),
                    SeriesDocumentChoice.From(filter))
                .Select(si => si.Id)
                .ToListAsync();

            var items = await yearCtx.SalesInvoiceItems.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.SalesInvoiceId))
                .ToListAsync();

            // The company map is requested only for product IDs found on the invoice items. The
            // pending challan step further down reuses this same map.
            var productToCompany = await GetProductToCompanyMap(
                masterCtx, items.Select(i => i.ProductId).Distinct().ToList());

            var grouped = items.GroupBy(i => productToCompany.GetValueOrDefault(i.ProductId, "Unclassified"));

            var result = new CompanySummaryReportData
            {
                FromDate = filter.FromDate,
                ToDate = filter.ToDate,
                ReportType = "Sales"
            };

            // Entries are ordered by invoiced amount, largest first. Pending challan amounts added
            // later do not change this order.
            foreach (var group in grouped.OrderByDescending(g => g.Sum(i => i.Amount)))
            {
                result.Entries.Add(new CompanySummaryEntry
                {
                    CompanyName = group.Key,
                    TotalQty = group.Sum(i => i.Qty),
                    TotalAmount = group.Sum(i => i.Amount),
                    ProductCount = group.Select(i => i.ProductId).Distinct().Count()
                });
            }

            if (filter.IncludePendingChallan)
            {
                var pendingByProduct = await PendingChallanReportHelper.GetPendingSalesByProductAsync(
                    yearCtx, filter.FromDate, filter.ToDate, null);

                foreach (var (productId, pending) in pendingByProduct)
                {
                    // A product ID that the map does not hold falls back to "Unclassified", the
                    // same as in the grouping above.
                    var companyName = productToCompany.GetValueOrDefault(productId, "Unclassified");
                    // This match ignores case, while the grouping above uses the default
                    // case-sensitive key comparison. If two entries differ only in case, the first
                    // one in list order receives the pending amounts.
                    var existing = result.Entries.FirstOrDefault(e =>
                        string.Equals(e.CompanyName, companyName, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        // ProductCount is left as counted from the invoice items.
                        existing.TotalQty += pending.Qty;
                        existing.TotalAmount += pending.Amount;
                    }
                    else
                    {
                        // A company seen only on pending challans starts here with ProductCount 1.
                        // Later products of the same company then find this entry and add their
                        // quantities and amounts to it.
                        result.Entries.Add(new CompanySummaryEntry
                        {
                            CompanyName = companyName,
                            TotalQty = pending.Qty,
                            TotalAmount = pending.Amount,
                            ProductCount = 1
                        });
                    }
                }
            }

            // The grand total includes any pending challan amounts merged above.
            result.GrandTotal = result.Entries.Sum(e => e.TotalAmount);

            return result;
        }

        /// <summary>
        /// Each year number opens the database for that year and the next, so 2024 reads the
        /// 2024/2025 context. Months are matched by calendar month only, not by calendar year.
        /// </summary>
        public async Task<MonthlySalesComparisonReportData> GenerateMonthlySalesComparison(int currentYear, int previousYear)
        {
            var result = new MonthlySalesComparisonReportData
            {
                CurrentYear = currentYear,
                PreviousYear = previousYear
            };

            // Load sales invoices from the respective year databases
            List<SalesInvoice> currentInvoices = new List<SalesInvoice>();
            List<SalesInvoice> previousInvoices = new List<SalesInvoice>();

            // Any exception while opening or reading a year database leaves that year's list
            // empty, so all its months show zero.
            try
            {
                var currentYearCtx = _databaseManager.GetYearContext(currentYear, currentYear + 1);
                // Every invoice in the database is loaded with no date filter, and the per-month
                // sums below run in memory.
                currentInvoices = await currentYearCtx.SalesInvoices.AsNoTracking().ToListAsync();
            }
            catch { /* year DB may not exist */ }

            try
            {
                var previousYearCtx = _databaseManager.GetYearContext(previousYear, previousYear + 1);
                previousInvoices = await previousYearCtx.SalesInvoices.AsNoTracking().ToListAsync();
            }
            catch { /* year DB may not exist */ }

            // Map to calendar month numbers: Apr=4, May=5, ..., Mar=3
            for (int i = 0; i < 12; i++)
            {
                // Index i is shifted so that the report starts in April. For example, i=0 gives
                // (3%12)+1=4 (April), i=8 gives 12 (December), i=9 gives (12%12)+1=1 (January) and
                // i=11 gives 3 (March).
                var calendarMonth = ((i + 3) % 12) + 1; // Apr(4), May(5), ..., Mar(3)
                // Year 2000 only supplies a valid date, and the abbreviated month name follows the
                // current culture.
                var monthName = new DateTime(2000, calendarMonth, 1).ToString("MMM");

                var currentAmount = currentInvoices
                    .Where(inv => inv.InvoiceDate.Month == calendarMonth)
                    .Sum(inv => inv.NetTotal);

                var previousAmount = previousInvoices
                    .Where(inv => inv.InvoiceDate.Month == calendarMonth)
                    .Sum(inv => inv.NetTotal);

                var difference = currentAmount - previousAmount;
                // A zero previous amount yields 0 growth instead of a division by zero. For
                // example, previous 200 and current 250 give a difference of 50 and growth of
                // 50/200×100=25.
                var growth = previousAmount != 0
                    ? (difference / previousAmount) * 100
                    : 0;

                result.Entries.Add(new MonthlySalesComparisonEntry
                {
                    MonthName = monthName,
                    MonthNumber = calendarMonth,
                    CurrentYearAmount = currentAmount,
                    PreviousYearAmount = previousAmount,
                    Difference = difference,
                    GrowthPercentage = growth
                });
            }

            result.CurrentYearTotal = result.Entries.Sum(e => e.CurrentYearAmount);
            result.PreviousYearTotal = result.Entries.Sum(e => e.PreviousYearAmount);
            // Overall growth is taken from the yearly totals, not averaged from the monthly
            // percentages, and it uses the same zero guard.
            result.GrowthPercentage = result.PreviousYearTotal != 0
                ? ((result.CurrentYearTotal - result.PreviousYearTotal) / result.PreviousYearTotal) * 100
                : 0;

            return result;
        }

        public async Task<BillPendingReportData> GenerateBillPendingReceivable(ReportFilter filter)
        {
            var yearCtx = GetYearCtx();
            var masterCtx = GetMasterCtx();
            // There is no lower date bound, so every invoice up to and including the as-of date is
            // a candidate.
            var asOfDate = filter.ToDate;

            // Load sales invoices as of the selected date
            var invoices = await ApplyStockOnlySales(
                    yearCtx,
                    yearCtx.SalesInvoices.AsNoTracking()
                        .Where(si => si.InvoiceDate <= asOfDate),
                    SeriesDocumentChoice.From(filter))
                .ToListAsync();

            // Apply party filter
            if (filter.PartyId.HasValue && filter.PartyId.Value > 0)
                invoices = invoices.Where(i => i.PartyId == filter.PartyId.Value).ToList();
            else if (filter.PartyIds != null && filter.PartyIds.Count > 0)
                invoices = invoices.Where(i => filter.PartyIds.Contains(i.PartyId)).ToList();

            // Get bill allocations (payments already made)
            var allocations = await yearCtx.BillAllocations.AsNoTracking().ToListAsync();
            // Every allocation in the year database is summed, with no date limit, and matched to
            // invoices by bill number alone. For example, allocations of 400 and 600 against a
            // 1000 bill leave 0 pending.
            var allocatedByBill = allocations
                .GroupBy(a => a.BillNumber)
                .ToDictionary(g => g.Key, g => g.Sum(a => a.AllocatedAmount));

            // Get party details
            var partyIds = invoices.Select(i => i.PartyId).Distinct().ToList();
            // Labels are keyed by party ID. A party absent from the result gets the "Party #id"
            // name further down.
            var parties = await LoadBillPartyLabelsAsync(masterCtx, partyIds);

            var result = new BillPendingReportData
            {
                AsOfDate = asOfDate,
                Type = "Receivable"
            };

            foreach (var inv in invoices)
            {
                // A bill with no allocation counts as nothing received.
                var received = allocatedByBill.GetValueOrDefault(inv.InvoiceNo, 0);
                var pending = inv.NetTotal - received;

                // Bills with zero or negative balance, which includes overpaid ones, produce no
                // entry.
                if (pending <= 0)
                    continue; // Fully settled

                // Age is measured from the bill date to the as-of date, not to today.
                var age = OutstandingBillDisplayHelper.GetAgeDays(inv.InvoiceDate, asOfDate);

                parties.TryGetValue(inv.PartyId, out var partyInfo);

                result.Entries.Add(new BillPendingEntry
                {
                    PartyId = inv.PartyId,
                    PartyName = partyInfo?.Name ?? $"Party #{inv.PartyId}",
                    City = partyInfo?.City,
                    AreaName = partyInfo?.Area,
                    RouteName = partyInfo?.Route,
                    AccountGroup = partyInfo?.AccountGroup,
                    BillNo = inv.InvoiceNo,
                    BillDate = inv.InvoiceDate,
                    BillAmount = inv.NetTotal,
                    ReceivedAmount = received,
                    PendingAmount = pending,
                    AgeDays = age,
                    AgeingBucket = OutstandingBillDisplayHelper.GetAgeBucket(age)
                });
            }

            // This total is recomputed after challan rows are added, if they are requested.
            result.TotalPending = result.Entries.Sum(e => e.PendingAmount);

            // Sort by party name, then date
            result.Entries = result.Entries.OrderBy(e => e.PartyName).ThenBy(e => e.BillDate).ThenBy(e => e.BillNo).ToList();
            // Running totals depend on list order, so this call must come after the sort.
            OutstandingBillDisplayHelper.ApplyCumulativePending(
                result.Entries,
                e => e.PendingAmount,
                (e, value) => e.CumulativeAmount = value,
                e => e.PartyId);

            // ── Pending challan sales (not yet invoiced) ──────────────────────────
            if (filter.IncludePendingChallan)
            {
                // A PartyId that is missing or zero falls through to PartyIds, as in the invoice
                // filter; a null result means challans for all parties are loaded.
                var challanPartyIds = filter.PartyId.HasValue && filter.PartyId.Value > 0 ? new List<int> { filter.PartyId.Value } :
                                      filter.PartyIds != null && filter.PartyIds.Count > 0 ? filter.PartyIds : null;

                // DateTime.MinValue removes the lower bound, so all pending challans up to the
                // as-of date are included.
                var pendingDocs = await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(
                    yearCtx, DateTime.MinValue, asOfDate, challanPartyIds);

                // Challans can belong to parties that have no unpaid invoice, so those parties'
                // labels are not loaded yet.
                var missingPartyIds = pendingDocs
                    .Select(d => d.PartyId)
                    .Where(id => !parties.ContainsKey(id))
                    .Distinct()
                    .ToList();
                if (missingPartyIds.Count > 0)
                {
                    // Any labels found for these parties are merged into the existing dictionary.
                    var extraParties = await LoadBillPartyLabelsAsync(masterCtx, missingPartyIds);
                    foreach (var (partyId, label) in extraParties)
                        parties[partyId] = label;
                    // Parties still not found get a placeholder label. TryAdd leaves labels that
                    // were just loaded unchanged.
                    foreach (var partyId in missingPartyIds)
                        parties.TryAdd(partyId, new BillPartyLabel($"Party #{partyId}", null, null, null, null));
                }

                // Challans have no allocations, so the whole pending net total is shown as unpaid.
                foreach (var doc in pendingDocs)
                {
                    var age = OutstandingBillDisplayHelper.GetAgeDays(doc.DocumentDate, asOfDate);
                    parties.TryGetValue(doc.PartyId, out var partyInfo);

                    result.Entries.Add(new BillPendingEntry
                    {
                        PartyId = doc.PartyId,
                        PartyName = partyInfo?.Name ?? $"Party #{doc.PartyId}",
                        City = partyInfo?.City,
                        AreaName = partyInfo?.Area,
                        RouteName = partyInfo?.Route,
                        AccountGroup = partyInfo?.AccountGroup,
                        BillNo = doc.DocumentNo,
                        BillDate = doc.DocumentDate,
                        BillAmount = doc.PendingNetTotal,
                        ReceivedAmount = 0m,
                        PendingAmount = doc.PendingNetTotal,
                        AgeDays = age,
                        AgeingBucket = OutstandingBillDisplayHelper.GetAgeBucket(age)
                    });
                }

                // Re-sort after adding pending challan entries
                result.Entries = result.Entries.OrderBy(e => e.PartyName).ThenBy(e => e.BillDate).ThenBy(e => e.BillNo).ToList();
                // The total and the running amounts are rebuilt because the new rows change both
                // the sum and the order.
                result.TotalPending = result.Entries.Sum(e => e.PendingAmount);
                OutstandingBillDisplayHelper.ApplyCumulativePending(
                    result.Entries,
                    e => e.PendingAmount,
                    (e, value) => e.CumulativeAmount = value,
                    e => e.PartyId);
            }

            return result;
        }
    }
}
