/*
 * Builds a receivable outstanding report as of the filter's end date from two sources in the year
 * database: debit opening-balance bills and sales invoices. Allocations are subtracted from each,
 * and credit adjustments are also subtracted from invoices. Only rows with a positive remainder
 * are kept. Party names are read from the master database, with "Party #id" used when a name is
 * not found. Rows are aged against the end date, totalled by ageing bucket, sorted by party, date
 * and bill number, and given per-party running sums. Pending challans can be appended on request,
 * after which the sort, totals and running sums are redone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObtaVex.Services.Reporting;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services
{
    public partial class ReportEngine : IReportEngine
    {
        public async Task<OutstandingReportData> GenerateOutstanding(ReportFilter filter)
        {
            // Both contexts are disposed when the method returns, so every query must be awaited
            // before then.
            await using var yearCtx = GetYearCtx();
            await using var masterCtx = GetMasterCtx();

            // Using the day after ToDate with a strict less-than includes every time on the end
            // date. For example, ToDate 10 Mar 15:30 gives 11 Mar 00:00, so an invoice stamped 10
            // Mar 23:59 is counted.
            var asOfExclusive = filter.ToDate.Date.AddDays(1);
            var invoiceQuery = ApplyStockOnlySales(yearCtx, yearCtx.SalesInvoices.AsNoTracking().Where(si => si.InvoiceDate < asOfExclusive), SeriesDocumentChoice.From(filter));
            if (filter.PartyId.HasValue)
                invoiceQuery = invoiceQuery.Where(i => i.PartyId == filter.PartyId.Value);

            // Only debit bills tied to an opening balance count as receivables, and a bill with no
            // date of its own takes the opening date.
            var openingBillsQuery = yearCtx.LedgerOpeningBills.AsNoTracking()
                .Where(b => b.LedgerOpeningBalance != null
                            && b.IsDebit
                            && (b.BillDate ?? b.LedgerOpeningBalance.OpeningDate) < asOfExclusive);

            if (filter.PartyId.HasValue)
                openingBillsQuery = openingBillsQuery.Where(b => b.LedgerOpeningBalance!.PartyId == filter.PartyId.Value);
            // The same series and document choice is built again here so that opening bills are
            // narrowed the same way as invoices.
            openingBillsQuery = FilterOpeningBills(openingBillsQuery, SeriesDocumentChoice.From(filter), yearCtx);

            var invoices = await invoiceQuery
                .Select(i => new
                {
                    i.Id,
                    i.PartyId,
                    i.InvoiceNo,
                    i.InvoiceDate,
                    i.NetTotal,
                    i.AppliedCreditNoteAmount
                })
                .ToListAsync();

            var openingBills = await openingBillsQuery
                .Select(b => new
                {
                    b.Id,
                    b.LedgerOpeningBalance!.PartyId,
                    b.BillNumber,
                    BillDate = b.BillDate ?? b.LedgerOpeningBalance.OpeningDate,
                    b.BillAmount
                })
                .ToListAsync();

            // The party ids and bill numbers are matched as two separate lists in the allocation
            // query, so rows pairing any listed party with any listed number can come back. The
            // exact pair is chosen later by the map key.
            var partyIds = invoices.Select(i => i.PartyId).Concat(openingBills.Select(b => b.PartyId)).Distinct().ToList();
            var billNumbers = invoices.Select(i => i.InvoiceNo)
                .Concat(openingBills.Select(b => b.BillNumber))
                .Distinct()
                .ToList();

            var billAllocatedMap = new Dictionary<(int PartyId, string BillNumber), decimal>();
            // The allocation query is skipped entirely when there are no bills, which leaves the
            // map empty.
            if (partyIds.Count > 0)
            {
                var allocQuery = yearCtx.BillAllocations.AsNoTracking()
                    .Where(a => partyIds.Contains(a.BillPartyId) && billNumbers.Contains(a.BillNumber));
                var allocRows = await allocQuery
                    .GroupBy(a => new { a.BillPartyId, a.BillNumber })
                    .Select(g => new { g.Key.BillPartyId, g.Key.BillNumber, Amount = g.Sum(a => a.AllocatedAmount) })
                    .ToListAsync();
                foreach (var row in allocRows)
                    billAllocatedMap[(row.BillPartyId, row.BillNumber)] = row.Amount;
            }

            var invoiceIds = invoices.Select(i => i.Id).ToList();
            // Credit adjustments are summed per invoice id in the database. With no invoices, an
            // empty dictionary is used and no query runs.
            var invoiceCreditMap = invoiceIds.Count == 0
                ? new Dictionary<int, decimal>()
                : (await yearCtx.SalesInvoiceCreditAdjustments.AsNoTracking()
                        .Where(a => invoiceIds.Contains(a.SalesInvoiceId))
                        .GroupBy(a => a.SalesInvoiceId)
                        .Select(g => new { SalesInvoiceId = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
                        .ToDictionaryAsync(a => a.SalesInvoiceId, a => a.Amount));

            var parties = await masterCtx.Parties.AsNoTracking()
                .Where(p => partyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name);

            var result = new OutstandingReportData
            {
                AsOfDate = filter.ToDate.Date,
                Type = "Receivable"
            };

            // Opening bill documents.
            foreach (var bill in openingBills.OrderBy(b => b.BillDate).ThenBy(b => b.BillNumber))
            {
                // The absolute value is taken so that the stored sign does not matter. For
                // example, a 500 bill with 200 allocated leaves 300, while a fully allocated or
                // over-allocated bill is skipped.
                var billAmount = Math.Abs(bill.BillAmount);
                var paidAmount = billAllocatedMap.GetValueOrDefault((bill.PartyId, bill.BillNumber), 0m);
                var outstanding = billAmount - paidAmount;
                if (outstanding <= 0) continue;

                var ageDays = OutstandingBillDisplayHelper.GetAgeDays(bill.BillDate, filter.ToDate.Date);
                // The opening bill id is negated so these rows can be told apart from sales
                // invoice ids in InvoiceId.
                result.Entries.Add(new OutstandingEntry
                {
                    PartyId = bill.PartyId,
                    InvoiceId = -bill.Id,
                    PartyName = parties.ContainsKey(bill.PartyId) ? parties[bill.PartyId] : $"Party #{bill.PartyId}",
                    BillNo = bill.BillNumber,
                    BillDate = bill.BillDate,
                    BillAmount = billAmount,
                    PaidAmount = paidAmount,
                    OutstandingAmount = outstanding,
                    AgeDays = ageDays,
                    AgeingBucket = OutstandingBillDisplayHelper.GetAgeBucket(ageDays)
                });
            }

            // Sales invoice bills
            foreach (var inv in invoices)
            {
                // This is the total allocated against this party and invoice number, or zero when
                // nothing was allocated.
                var qtyPaid = billAllocatedMap.GetValueOrDefault((inv.PartyId, inv.InvoiceNo), 0m);
                // The larger of the summed adjustment rows and the invoice's own applied amount is
                // used, not their sum. For example, adjustments of 150 and an applied amount of
                // 100 give 150.
                var appliedCn = Math.Max(invoiceCreditMap.GetValueOrDefault(inv.Id), inv.AppliedCreditNoteAmount);
                var paidAmount = qtyPaid + appliedCn;
                var outstanding = inv.NetTotal - paidAmount;

                if (outstanding <= 0) continue;

                var ageDays = OutstandingBillDisplayHelper.GetAgeDays(inv.InvoiceDate, filter.ToDate.Date);
                var bucket = OutstandingBillDisplayHelper.GetAgeBucket(ageDays);

                result.Entries.Add(new OutstandingEntry
                {
                    PartyId = inv.PartyId,
                    InvoiceId = inv.Id,
                    PartyName = parties.ContainsKey(inv.PartyId) ? parties[inv.PartyId] : $"Party #{inv.PartyId}",
                    BillNo = inv.InvoiceNo,
                    BillDate = inv.InvoiceDate,
                    BillAmount = inv.NetTotal,
                    PaidAmount = paidAmount,
                    OutstandingAmount = outstanding,
                    AgeDays = ageDays,
                    AgeingBucket = bucket
                });
            }

            // The bucket labels compared here must match the strings GetAgeBucket returns,
            // otherwise the rows still count toward TotalOutstanding but toward no bucket total.
            result.TotalOutstanding = result.Entries.Sum(e => e.OutstandingAmount);
            result.Total0To30 = result.Entries.Where(e => e.AgeingBucket == "0-30").Sum(e => e.OutstandingAmount);
            result.Total31To60 = result.Entries.Where(e => e.AgeingBucket == "31-60").Sum(e => e.OutstandingAmount);
            result.Total61To90 = result.Entries.Where(e => e.AgeingBucket == "61-90").Sum(e => e.OutstandingAmount);
            result.TotalOver90 = result.Entries.Where(e => e.AgeingBucket == "90+").Sum(e => e.OutstandingAmount);

            // Sorting has to happen before the running sums, because ApplyCumulativePending works
            // in list order within each PartyId.
            result.Entries = result.Entries
                .OrderBy(e => e.PartyName)
                .ThenBy(e => e.BillDate)
                .ThenBy(e => e.BillNo)
                .ToList();

            OutstandingBillDisplayHelper.ApplyCumulativePending(result.Entries, e => e.OutstandingAmount, (e, v) => e.CumulativeAmount = v, e => e.PartyId);

            // Extend the outstanding report with pending challans.
            // Pending challans (which have not yet been invoiced) appear as additional
            // pending-document rows so the user sees the exposure before the next invoice
            // is generated.
            if (filter.IncludePendingChallan)
            {
                // Pending challans are read from the earliest possible date up to the end date. A
                // single PartyId takes precedence over PartyIds, and null requests every party.
                var pendingRows = await PendingChallanReportHelper.GetPendingSalesDocumentsAsync(yearCtx, DateTime.MinValue, filter.ToDate.Date,
                    filter.PartyId is { } singleParty
                        ? new List<int> { singleParty }
                        : filter.PartyIds.Count > 0 ? filter.PartyIds : null);
                // Every pending row is read through the parties indexer below, so any party id not
                // already loaded must be added first or the lookup would throw.
                var missingPartyIds = pendingRows.Select(d => d.PartyId).Where(id => !parties.ContainsKey(id)).Distinct().ToList();
                if (missingPartyIds.Count > 0)
                {
                    var extras = await masterCtx.Parties.AsNoTracking().Where(p => missingPartyIds.Contains(p.Id)).Select(p => new { p.Id, p.Name }).ToListAsync();
                    foreach (var p in extras) parties[p.Id] = p.Name;
                    // TryAdd keeps names just fetched and only fills a fallback label for ids the
                    // master database did not return.
                    foreach (var missingId in missingPartyIds) parties.TryAdd(missingId, $"Party #{missingId}");
                }
                foreach (var kv in pendingRows)
                {
                    var pendingAge = OutstandingBillDisplayHelper.GetAgeDays(kv.DocumentDate, filter.ToDate.Date);
                    // A pending challan has no payments, so its whole pending net total is
                    // outstanding, and its document id is stored unchanged as InvoiceId.
                    result.Entries.Add(new OutstandingEntry
                    {
                        PartyId = kv.PartyId,
                        InvoiceId = kv.DocumentId,
                        PartyName = parties[kv.PartyId],
                        BillNo = kv.DocumentNo,
                        BillDate = kv.DocumentDate,
                        BillAmount = kv.PendingNetTotal,
                        PaidAmount = 0m,
                        OutstandingAmount = kv.PendingNetTotal,
                        AgeDays = pendingAge,
                        AgeingBucket = OutstandingBillDisplayHelper.GetAgeBucket(pendingAge)
                    });
                }
                // Re-sort & recompute summary after the pending-document rows were appended.
                result.Entries = result.Entries
                    .OrderBy(e => e.PartyName).ThenBy(e => e.BillDate).ThenBy(e => e.BillNo).ToList();
                // Totals are recomputed over the combined list so that the challan amounts land in
                // their ageing buckets.
                result.TotalOutstanding = result.Entries.Sum(e => e.OutstandingAmount);
                result.Total0To30   = result.Entries.Where(e => e.AgeingBucket == "0-30").Sum(e => e.OutstandingAmount);
                result.Total31To60  = result.Entries.Where(e => e.AgeingBucket == "31-60").Sum(e => e.OutstandingAmount);
                result.Total61To90  = result.Entries.Where(e => e.AgeingBucket == "61-90").Sum(e => e.OutstandingAmount);
                result.TotalOver90  = result.Entries.Where(e => e.AgeingBucket == "90+").Sum(e => e.OutstandingAmount);
                // Running sums are applied again because the appended rows change both the order
                // and the per-party totals.
                OutstandingBillDisplayHelper.ApplyCumulativePending(result.Entries, e => e.OutstandingAmount, (e, v) => e.CumulativeAmount = v, e => e.PartyId);
            }

            // The report holds only receivable rows with an amount still outstanding on the end
            // date, plus any pending challans that were requested.
            return result;
        }
    }
}
