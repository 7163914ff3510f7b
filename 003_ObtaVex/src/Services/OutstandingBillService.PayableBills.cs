/*
 * Builds a party's unpaid purchase-side bills as of a cutoff date: credit-side opening bills
 * first, then purchase invoices. Each is reduced by voucher allocations keyed by bill number and
 * by note amounts. Invoices pass the stock-only scope through their document series, and openings
 * through their balance's stock-only flag. One active-year context serves every query, and all
 * lookups are loaded before the loops that compute pending amounts. Only bills with a positive
 * pending amount are returned.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class OutstandingBillService
{
    /// <summary>
    /// Purchase invoices + credit-side openings, less payments and notes, posted up to <paramref name="asOfDate"/> (inclusive).
    /// Null asOfDate = today.
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetPayableBillsAsync(
        int partyId,
        DateTime? asOfDate = null,
        int? excludeReceiptVoucherId = null,
        int? excludePaymentVoucherId = null,
        StockOnlyBillScope stockOnlyScope = StockOnlyBillScope.Exclude)
    {
        // Truncating to the date and comparing with "< next midnight" includes any time of day on
        // the cutoff day: a cutoff of day D gives a bound of day D+1 at 00:00.
        var cutoff = (asOfDate ?? DateTime.Today).Date;
        var asOfExclusive = cutoff.AddDays(1);

        using var context = _databaseManager.GetActiveYearContext();

        var purchaseSeries = StockOnlySeriesHelper.Load(context);
        var purchaseRows = FilterStockOnlyInvoices(
            await context.PurchaseInvoices.AsNoTracking()
                .Where(pi => pi.PartyId == partyId && pi.InvoiceDate < asOfExclusive)
                .Select(pi => new
                {
                    pi.Id,
                    pi.InvoiceNo,
                    pi.InvoiceDate,
                    pi.DocumentSeriesId,
                    pi.NetTotal,
                    pi.AppliedCreditNoteAmount,
                    pi.AppliedDebitNoteAmount
                })
                .ToListAsync(),
            inv => inv.DocumentSeriesId,
            purchaseSeries.StockOnlyPurchaseSeriesIds,
            stockOnlyScope);
        // The exclude ids are handed to the allocation loader. The resulting map is keyed by bill
        // number and is read by both the opening loop and the invoice loop.
        var purchaseReceivedByBill = await LoadAllocatedByBillAsync(context, partyId, excludeReceiptVoucherId, excludePaymentVoucherId);
        var purchaseInvoiceIds = purchaseRows.Select(i => i.Id).ToArray();
        // Sums adjustment rows per invoice id. Invoices with no rows are absent from this map and
        // the debit map below, so the resolver gets no entry for them.
        var purchaseCreditAdj = await context.PurchaseInvoiceCreditAdjustments.AsNoTracking()
            .Where(a => purchaseInvoiceIds.Contains(a.PurchaseInvoiceId))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(a => a.Id, a => a.Amount);
        var purchaseDebitAdj = await context.PurchaseInvoiceDebitAdjustments.AsNoTracking()
            .Where(a => purchaseInvoiceIds.Contains(a.PurchaseInvoiceId))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(a => a.Id, a => a.Amount);

        var list = new List<OutstandingBillEntry>();

        // Credit-side opening bills carried into the year; the scope selects stock-only, regular or all openings.
        var openings = await context.LedgerOpeningBills.AsNoTracking()
            .Where(b => b.LedgerOpeningBalance != null
                     && b.LedgerOpeningBalance.PartyId == partyId
                     && !b.IsDebit
                     && (b.BillDate ?? b.LedgerOpeningBalance.OpeningDate) < asOfExclusive
                     && (stockOnlyScope == StockOnlyBillScope.Include
                         || b.LedgerOpeningBalance.IsStockOnly == (stockOnlyScope == StockOnlyBillScope.Only)))
            .Select(b => new
            {
                b.Id,
                b.BillNumber,
                b.BillDate,
                b.BillAmount,
                OpeningDate = b.LedgerOpeningBalance!.OpeningDate
            })
            .ToListAsync();
        var openingNotesByBill = await LoadOpeningNoteAmountsAsync(context, openings.Select(b => b.Id));

        foreach (var b in openings.OrderBy(b => b.BillDate ?? b.OpeningDate).ThenBy(b => b.BillNumber))
        {
            // Abs makes the bill amount positive whatever sign it is stored with.
            var billAmount = Currency(Math.Abs(b.BillAmount));
            // Voucher allocations found by bill number are added to note amounts found by opening
            // id. A 1000 bill with 600 allocated and 400 in notes gives pending 0 and is skipped.
            var received = Currency(purchaseReceivedByBill.GetValueOrDefault(b.BillNumber, 0m) + openingNotesByBill.GetValueOrDefault(b.Id));
            var pending = billAmount - received;
            if (pending <= 0) continue;
            list.Add(new OutstandingBillEntry
            {
                BillNo = b.BillNumber,
                BillDate = b.BillDate ?? b.OpeningDate,
                BillAmount = billAmount,
                ReceivedAmount = received,
                PendingAmount = pending,
                SourceDocumentId = -b.Id,
                IsPurchaseBill = true
            });
        }

        foreach (var inv in purchaseRows.OrderBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceNo))
        {
            var (creditNoteAmount, debitNoteAmount) =
                ResolvePurchaseNoteAdjustments(inv.Id, inv.AppliedCreditNoteAmount, inv.AppliedDebitNoteAmount,
                    purchaseCreditAdj, purchaseDebitAdj);
            // Credit notes lower what is owed, so they count as received; debit notes raise it, so
            // they are subtracted. NetTotal 5000, paid 3000, credit 500 and debit 200 give
            // received 3300 and pending 1700.
            var received = Currency(purchaseReceivedByBill.GetValueOrDefault(inv.InvoiceNo, 0m) + creditNoteAmount - debitNoteAmount);
            var billAmount = Currency(inv.NetTotal);
            var pending = billAmount - received;
            if (pending <= 0) continue;
            list.Add(new OutstandingBillEntry
            {
                BillNo = inv.InvoiceNo,
                BillDate = inv.InvoiceDate,
                BillAmount = billAmount,
                ReceivedAmount = received,
                PendingAmount = pending,
                SourceDocumentId = inv.Id,
                IsPurchaseBill = true
            });
        }

        // Openings come first, ordered by date then number, followed by invoices in the same
        // order.
        return list;
    }
}
