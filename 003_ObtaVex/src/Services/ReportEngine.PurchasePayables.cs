/*
 * Builds three purchase-side reports: purchase totals grouped by each product's company, unpaid
 * invoices aged against a due date, and purchase-return challan claims expanded per settlement.
 * Each method reads transaction rows from the year context and looks up names from the master
 * context. Because these are two separate contexts, the join happens in memory through id lists
 * and dictionaries. The two invoice-based reports first pass their invoice query through
 * ApplyStockOnlyPurchases with a series choice taken from the filter. Totals are computed only
 * after the entries are built.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;

namespace ObtaVex.Services;

/// <summary>
/// Generates all reports as structured DTOs.
/// Each method returns the appropriate report data object.
/// </summary>
public partial class ReportEngine : IReportEngine
{
    // ── Company Wise Purchase ────────────────────────────────────────────────
    public async Task<CompanySummaryReportData> GenerateCompanyWisePurchase(ReportFilter filter)
    {
        var yearCtx   = GetYearCtx();
        var masterCtx = GetMasterCtx();

        // Only invoice ids are materialized here. The date range includes both ends, and the list
        // then becomes a Contains filter on the items, so the invoice-level restrictions decide
        // which item rows are counted.
        var invoiceIds = await ApplyStockOnlyPurchases(yearCtx,
                yearCtx.PurchaseInvoices.AsNoTracking()
                       .Where(pi => pi.InvoiceDate >= filter.FromDate
                                 && pi.InvoiceDate <= filter.ToDate),
                SeriesDocumentChoice.From(filter))
            .Select(pi => pi.Id)
            .ToListAsync();

        var items = await yearCtx.PurchaseInvoiceItems.AsNoTracking()
            .Where(i => invoiceIds.Contains(i.PurchaseInvoiceId))
            .ToListAsync();

        // We need product → company name mapping from master DB
        var productToCompany = await GetProductToCompanyMap(masterCtx,
            items.Select(i => i.ProductId).Distinct().ToList());

        // Products missing from the map fall into "Unclassified". Groups are ordered by total
        // amount, largest first: a company with items of 100 and 50 (150) comes before one with a
        // single 120. The grouping is deferred and runs when the loop enumerates it.
        var grouped = items
            .GroupBy(i => productToCompany.GetValueOrDefault(i.ProductId, "Unclassified"))
            .OrderByDescending(g => g.Sum(i => i.Amount));

        var report = new CompanySummaryReportData
        {
            FromDate   = filter.FromDate,
            ToDate     = filter.ToDate,
            ReportType = "Purchase"
        };

        foreach (var g in grouped)
        {
            // ProductCount counts distinct product ids within the group, so two lines of the same
            // product count once while both add to quantity and amount.
            report.Entries.Add(new CompanySummaryEntry
            {
                CompanyName  = g.Key,
                TotalQty     = g.Sum(i => i.Qty),
                TotalAmount  = g.Sum(i => i.Amount),
                ProductCount = g.Select(i => i.ProductId).Distinct().Count()
            });
        }

        // Every item lands in exactly one group, so this equals the sum of all selected item
        // amounts.
        report.GrandTotal = report.Entries.Sum(e => e.TotalAmount);
        return report;
    }

    public async Task<DueDatePayableReportData> GenerateDueDatePayable(ReportFilter filter)
    {
        var yearCtx   = GetYearCtx();
        var masterCtx = GetMasterCtx();

        var asOfDate  = filter.ToDate;
        // FromDate is ignored here, so invoices of any age up to ToDate are candidates. The party
        // filter is applied in memory afterwards.
        var invoices  = await ApplyStockOnlyPurchases(yearCtx,
                yearCtx.PurchaseInvoices.AsNoTracking().Where(pi => pi.InvoiceDate <= asOfDate),
                SeriesDocumentChoice.From(filter))
            .ToListAsync();

        if (filter.PartyId.HasValue)
            invoices = invoices.Where(i => i.PartyId == filter.PartyId.Value).ToList();

        var partyIds = invoices.Select(i => i.PartyId).Distinct().ToList();

        var parties = await masterCtx.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        // All allocations in the year context are loaded and summed per bill number. They are
        // matched to invoices by InvoiceNo text, not by invoice id.
        var allocations = await yearCtx.BillAllocations.AsNoTracking()
            .ToListAsync();

        var allocationMap = allocations
            .GroupBy(a => a.BillNumber)
            .ToDictionary(g => g.Key, g => g.Sum(a => a.AllocatedAmount));

        var report = new DueDatePayableReportData { AsOfDate = asOfDate };

        foreach (var inv in invoices)
        {
            var paid    = allocationMap.GetValueOrDefault(inv.InvoiceNo, 0m);
            // For example, a NetTotal of 1000 with allocations of 400 and 600 gives a pending
            // amount of 0 and is skipped. An overpaid invoice, where pending is negative, is also
            // skipped.
            var pending = inv.NetTotal - paid;
            if (pending <= 0) continue;

            var dueDate     = inv.InvoiceDate.AddDays(30); // default 30-day credit term
            // The due date is the invoice date plus 30 days. An invoice dated day 0 is due on day
            // 30, so at day 45 it is 15 days overdue. At day 20 the result would be negative and
            // is clamped to 0. TimeSpan.Days counts whole days only.
            var daysOverdue = Math.Max(0, (asOfDate - dueDate).Days);

            report.Entries.Add(new DueDatePayableEntry
            {
                PartyId      = inv.PartyId,
                PartyName    = parties.GetValueOrDefault(inv.PartyId, $"Party #{inv.PartyId}"),
                InvoiceNo    = inv.InvoiceNo,
                InvoiceDate  = inv.InvoiceDate,
                DueDate      = dueDate,
                Amount       = pending,
                DaysOverdue  = daysOverdue
            });
        }

        // The list is replaced with a copy sorted by due date, earliest first, before the total is
        // taken.
        report.Entries      = report.Entries.OrderBy(e => e.DueDate).ToList();
        report.TotalPayable = report.Entries.Sum(e => e.Amount);
        return report;
    }

    /// <summary>
    /// Returns flat rows: one per settlement of each challan in range, or a single row without
    /// settlement columns when a challan has none.
    /// </summary>
    public async Task<List<PendingPurchaseReturnChallanClaimRow>> GeneratePendingPurchaseReturnChallanClaims(ReportFilter filter)
    {
        var yearCtx   = GetYearCtx();
        var masterCtx = GetMasterCtx();

        var query = yearCtx.PurchaseReturnChallans.AsNoTracking()
            .Where(c => c.ChallanDate >= filter.FromDate && c.ChallanDate <= filter.ToDate);

        if (filter.PartyId.HasValue)
            query = query.Where(c => c.PartyId == filter.PartyId.Value);

        // Rows are appended in challan order, so this sort (party, then date, then number) becomes
        // the output order.
        var challans = await query
            .OrderBy(c => c.PartyId)
            .ThenBy(c => c.ChallanDate)
            .ThenBy(c => c.ChallanNo)
            .ToListAsync();

        var challanIds = challans.Select(c => c.Id).ToList();
        // GroupBy keeps source order within each group, so each challan's settlement rows come out
        // ordered by credit note date and then Id.
        var settlements = await yearCtx.PurchaseReturnChallanSettlements.AsNoTracking()
            .Where(s => challanIds.Contains(s.PurchaseReturnChallanId))
            .OrderBy(s => s.SupplierCreditNoteDate)
            .ThenBy(s => s.Id)
            .ToListAsync();

        var invoiceIds = settlements
            .Where(s => s.PurchaseInvoiceId.HasValue)
            .Select(s => s.PurchaseInvoiceId!.Value)
            .Distinct()
            .ToList();

        // Skips the database query entirely when no settlement links to a purchase invoice.
        var invoiceNos = invoiceIds.Count == 0
            ? new Dictionary<int, string>()
            : await yearCtx.PurchaseInvoices.AsNoTracking()
                .Where(p => invoiceIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.InvoiceNo);

        var partyIds = challans.Select(c => c.PartyId).Distinct().ToList();
        var parties = await masterCtx.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name);

        var settlementsByChallan = settlements
            .GroupBy(s => s.PurchaseReturnChallanId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var rows = new List<PendingPurchaseReturnChallanClaimRow>();
        foreach (var challan in challans)
        {
            // Called on each challan before PendingClaim and before ClaimAmount is copied, so
            // anything it sets on the challan is reflected in both.
            TransactionEngine.EnsureClaimAmount(challan);
            var pending = TransactionEngine.PendingClaim(challan);
            var partyName = parties.GetValueOrDefault(challan.PartyId, $"Party #{challan.PartyId}");

            // A missing key and an empty list are treated the same: the challan still appears,
            // with the settlement fields left at their defaults.
            if (!settlementsByChallan.TryGetValue(challan.Id, out var challanSettlements) || challanSettlements.Count == 0)
            {
                rows.Add(new PendingPurchaseReturnChallanClaimRow
                {
                    ChallanNo = challan.ChallanNo,
                    ChallanDate = challan.ChallanDate,
                    PartyName = partyName,
                    ClaimAmount = challan.ClaimAmount,
                    SettledAmount = challan.SettledAmount,
                    WrittenOffAmount = challan.WrittenOffAmount,
                    ConvertedToDnAmount = challan.ConvertedToDnAmount,
                    PendingAmount = pending,
                    ClaimStatus = challan.ClaimStatusFlag,
                    ConvertStatus = challan.StatusFlag
                });
                continue;
            }

            foreach (var settlement in challanSettlements)
            {
                // Challan-level totals and PendingAmount are repeated on every settlement row, so
                // a challan with two settlements shows the same pending amount twice.
                // PurchaseInvoiceNo is empty when there is no invoice link or the id is not found.
                rows.Add(new PendingPurchaseReturnChallanClaimRow
                {
                    ChallanNo = challan.ChallanNo,
                    ChallanDate = challan.ChallanDate,
                    PartyName = partyName,
                    ClaimAmount = challan.ClaimAmount,
                    SettledAmount = challan.SettledAmount,
                    WrittenOffAmount = challan.WrittenOffAmount,
                    ConvertedToDnAmount = challan.ConvertedToDnAmount,
                    PendingAmount = pending,
                    ClaimStatus = challan.ClaimStatusFlag,
                    ConvertStatus = challan.StatusFlag,
                    SupplierCreditNoteNo = settlement.SupplierCreditNoteNo,
                    SupplierCreditNoteDate = settlement.SupplierCreditNoteDate,
                    AllocatedAmount = settlement.SettledAmount,
                    ShortfallAmount = settlement.WrittenOffAmount,
                    PurchaseInvoiceNo = settlement.PurchaseInvoiceId.HasValue
                        && invoiceNos.TryGetValue(settlement.PurchaseInvoiceId.Value, out var invoiceNo)
                            ? invoiceNo
                            : string.Empty
                });
            }
        }

        return rows;
    }
}
