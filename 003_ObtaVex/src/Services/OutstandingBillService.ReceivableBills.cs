using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;

namespace ObtaVex.Services
{
    /// <summary>
    /// Shared outstanding-bill logic for the Bill Adjustment editor and statement
    /// verification. Returns, for one party, the bills that still have an open balance:
    /// <list type="bullet">
    /// <item><description>All sales invoices for the party dated before the
    /// as-of cut-off whose net total exceeds the amount received, adjusted by any credit notes
    /// already applied against the invoice.</description></item>
    /// <item><description>Debit opening-balance bills dated before the cut-off: their opening
    /// amount, net of credit notes applied and adjusting receipts, the same way the sales-invoice
    /// rules above treat them - so a credit note applied against an opening bill reduces it too.</description></item>
    /// </list>
    ///
    /// <para>The stock-only analysis scope (all bills / account only / stock only) is applied
    /// to the candidate lists: bills outside the requested scope are dropped here.</para>
    /// </summary>
    public sealed partial class OutstandingBillService
    {
        public async Task<List<OutstandingBillEntry>> GetReceivableBillsAsync(
            int partyId,
            DateTime? asOfDate = null,
            int? excludeReceiptVoucherId = null,
            int? excludePaymentVoucherId = null,
            StockOnlyBillScope stockOnlyScope = StockOnlyBillScope.Exclude)
        {
            // The bound is midnight after the as-of day, so bills dated on the as-of day itself
            // are included whatever their time of day. For example, an as-of date of 31 Mar keeps
            // everything before 1 Apr 00:00. With no date, today is used.
            var asOfExclusive = (asOfDate ?? DateTime.Today).Date.AddDays(1);
            using var db = _databaseManager.GetActiveYearContext();

            var entries = new List<OutstandingBillEntry>();
            var stockOnlySeriesIds = StockOnlySeriesHelper.Load(db);

            var invoices = await db.SalesInvoices.AsNoTracking()
                .Where(si => si.PartyId == partyId && si.InvoiceDate < asOfExclusive)
                .Select(si => new
                {
                    si.Id,
                    si.InvoiceNo,
                    si.InvoiceDate,
                    si.DocumentSeriesId,
                    si.NetTotal,
                    si.AppliedCreditNoteAmount
                })
                .ToListAsync();
            invoices = FilterStockOnlyInvoices(invoices, inv => inv.DocumentSeriesId,
                stockOnlySeriesIds.StockOnlySalesSeriesIds, stockOnlyScope);

            var invoiceIds = invoices.Select(i => i.Id).ToArray();
            // Allocations are keyed by bill number, and both opening bills and invoices look them
            // up by that number. The receipt and payment vouchers passed in are left out, so a
            // voucher being edited does not count its own allocations as already received.
            var allocatedByInvoice = await LoadAllocatedByBillAsync(
                db, partyId, excludeReceiptVoucherId, excludePaymentVoucherId);

            var creditAdjustmentsByInvoice = await db.SalesInvoiceCreditAdjustments
                .AsNoTracking()
                .Where(a => invoiceIds.Contains(a.SalesInvoiceId))
                .GroupBy(a => a.SalesInvoiceId)
                .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
                .ToDictionaryAsync(a => a.Id, a => a.Amount);

            // Include keeps every opening row and Only keeps only stock-only rows. Exclude keeps only
            // rows that are not stock-only.
            var sourceRows = await db.LedgerOpeningBills.AsNoTracking()
                .Where(b =>
                    b.LedgerOpeningBalance != null &&
                    b.LedgerOpeningBalance.PartyId == partyId &&
                    b.IsDebit &&
                    (b.BillDate ?? b.LedgerOpeningBalance.OpeningDate) < asOfExclusive &&
                    // Outside the all-bills scope, only opening rows whose stock-only flag
                    // matches the requested scope are kept.
                    (stockOnlyScope == StockOnlyBillScope.Include || b.LedgerOpeningBalance.IsStockOnly == (stockOnlyScope == StockOnlyBillScope.Only)))
                .Select(b => new
                {
                    b.Id,
                    b.BillNumber,
                    b.BillDate,
                    b.BillAmount,
                    OpeningDate = b.LedgerOpeningBalance.OpeningDate
                })
                .ToListAsync();

            // Credit notes already applied against each opening bill, keyed by bill id.
            var openingNoteAmounts = await LoadOpeningNoteAmountsAsync(
                db, sourceRows.Select(b => b.Id));

            // Each opening bill keeps its own row.
            foreach (var bill in sourceRows
                .OrderBy(b => b.BillDate ?? b.OpeningDate)
                .ThenBy(b => b.BillNumber))
            {
                // The opening amount is taken as an absolute value, so a signed stored amount
                // still gives a positive bill amount.
                var openingAmount = Currency(Math.Abs(bill.BillAmount));
                var receivedAmount = Currency(
                    allocatedByInvoice.GetValueOrDefault(bill.BillNumber, 0m) +
                    openingNoteAmounts.GetValueOrDefault(bill.Id, 0m));
                var pendingAmount = openingAmount - receivedAmount;
                // Settled and over-settled bills are skipped, so a negative pending amount never
                // appears as a row.
                if (pendingAmount <= 0m)
                {
                    continue;
                }

                // The negated opening-bill id in SourceDocumentId keeps opening rows apart from
                // sales-invoice ids, which are used positive.
                entries.Add(new OutstandingBillEntry
                {
                    BillNo = bill.BillNumber,
                    BillDate = bill.BillDate ?? bill.OpeningDate,
                    BillAmount = openingAmount,
                    ReceivedAmount = receivedAmount,
                    PendingAmount = pendingAmount,
                    SourceDocumentId = -bill.Id,
                    IsPurchaseBill = false
                });
            }

            // Opening bills are always listed before invoices, and each group is sorted by date
            // and then by number.
            foreach (var invoice in invoices.OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNo))
            {
                // The credit already applied comes from the invoice's own field combined with the
                // adjustment rows summed per invoice. An invoice with no adjustment rows is absent
                // from the dictionary.
                var creditAdjustment = ResolveSalesCreditAdjustment(
                    invoice.Id,
                    invoice.AppliedCreditNoteAmount,
                    creditAdjustmentsByInvoice);
                // Both the received amount and the bill amount pass through Currency before
                // subtracting, so the pending amount is worked out from the same figures stored on
                // the entry.
                var receivedAmount = Currency(
                    allocatedByInvoice.GetValueOrDefault(invoice.InvoiceNo, 0m) +
                    creditAdjustment);
                var billAmount = Currency(invoice.NetTotal);
                var pendingAmount = billAmount - receivedAmount;
                if (pendingAmount <= 0m)
                {
                    continue;
                }

                entries.Add(new OutstandingBillEntry
                {
                    BillNo = invoice.InvoiceNo,
                    BillDate = invoice.InvoiceDate,
                    BillAmount = billAmount,
                    ReceivedAmount = receivedAmount,
                    PendingAmount = pendingAmount,
                    SourceDocumentId = invoice.Id,
                    IsPurchaseBill = false
                });
            }

            return entries;
        }
    }
}
