/*
 * Builds the lists of a party's open bills and pending notes that receipt and payment vouchers can
 * be set against. The receivable and payable lists read the party's active invoices from the
 * active year's database, oldest first. They subtract bill allocations looked up by bill number
 * and standalone adjustment sums looked up by invoice id, and keep only bills with more than 0.005
 * left. The three note lists read pending-adjustment ledger rows instead. Every result is an
 * OutstandingBillEntry aged in days to the as-of date or today. Each method opens and disposes its
 * own contexts, so calls share no state.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed partial class OutstandingBillService
{
    /// <summary>
    /// Receivable = SalesInvoice.NetTotal − Σ allocations for that bill (FIFO by InvoiceDate ASC).
    /// Also folds in SalesInvoiceCreditAdjustment (AppliedCreditNoteAmount) offsets.
    /// </summary>
    /// <param name="partyId">Target customer.</param>
    /// <param name="asOfDate">Optional upper bound on invoice date.</param>
    /// <param name="excludeReceiptVoucherId">
    /// When editing a ReceiptVoucher, exclude its own allocation rows from the already-allocated total.
    /// </param>
    /// <param name="excludePaymentVoucherId">
    /// When editing a PaymentVoucher (Credit Adjust mode), exclude its own SalesInvoiceCreditAdjustment rows.
    /// </param>
    public async Task<List<OutstandingBillEntry>> GetReceivableBillsAsync(
        int partyId,
        DateTime? asOfDate = null,
        int? excludeReceiptVoucherId = null,
        int? excludePaymentVoucherId = null,
        StockOnlyBillScope stockOnlyScope = StockOnlyBillScope.Exclude)
    {
        // A scope asking only for stock-only bills yields an empty list before any database work;
        // every other scope value runs the same queries below.
        if (stockOnlyScope == StockOnlyBillScope.OnlyStockOnly)
            return [];

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        // Active invoices of the party, dated on or before asOfDate when one is given (dates
        // compared without their time), ordered by date and then number so the list comes out
        // oldest first.
        List<SalesInvoice> invoices = await year.SalesInvoices
            .AsNoTracking()
            .Where(si => si.PartyId == partyId
                      && si.Status == DocumentStatus.Active
                      && (asOfDate == null || si.InvoiceDate.Date <= asOfDate.Value.Date))
            .OrderBy(si => si.InvoiceDate)
            .ThenBy(si => si.InvoiceNo)
            .ToListAsync();

        // Allocated totals keyed by bill number; the receipt voucher being edited is passed as the
        // one to exclude, so its own allocation rows are not counted against the bills it is
        // reallocating.
        Dictionary<string, decimal> allocatedByBill = await LoadAllocatedByBillAsync(
            year, partyId, excludeReceiptVoucherId, null);

        // Credit adjustments tied to no bill allocation and no voucher line, summed per sales
        // invoice id; rows of the payment voucher being edited are dropped so that editing it does
        // not count its own adjustments.
        Dictionary<int, decimal> cnByInvoice = await year.SalesInvoiceCreditAdjustments
            .AsNoTracking()
            .Where(a => a.BillAllocation == null
                     && a.ReceiptVoucherLine == null
                     && a.PaymentVoucherLine == null
                     && (excludePaymentVoucherId == null
                         || a.PaymentVoucherId != excludePaymentVoucherId))
            .GroupBy(a => a.SalesInvoiceId)
            .Select(g => new { InvoiceId = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Amount);

        List<OutstandingBillEntry> result = [];

        foreach (SalesInvoice inv in invoices)
        {
            // A bill with no allocation rows counts as zero allocated.
            decimal allocated = allocatedByBill.GetValueOrDefault(inv.InvoiceNo, 0m);
            decimal creditAdj = ResolveSalesCreditAdjustment(inv.Id, inv.AppliedCreditNoteAmount, cnByInvoice);
            // Example: NetTotal 1,180, allocated 500 and credit adjustment 180 leave 500 pending;
            // a remainder of 0.005 or less drops the bill from the list.
            decimal pending = inv.NetTotal - allocated - creditAdj;
            if (pending <= 0.005m) continue;

            // Age in days up to the as-of date, else up to today; a bill dated after today with no
            // as-of date gives a negative count, which is clamped to zero below.
            double days = asOfDate == null
                ? (DateTime.Today - inv.InvoiceDate.Date).TotalDays
                : (asOfDate.Value.Date - inv.InvoiceDate.Date).TotalDays;

            // For each kept entry, BillAmount minus AllocatedAmount minus CreditAdjustmentAmount
            // equals PendingAmount.
            result.Add(new OutstandingBillEntry
            {
                BillNo = inv.InvoiceNo,
                BillDate = inv.InvoiceDate,
                BillAmount = inv.NetTotal,
                AllocatedAmount = allocated,
                PendingAmount = pending,
                CreditAdjustmentAmount = creditAdj,
                DaysOverdue = (int)Math.Max(0, days)
            });
        }

        return result;
    }

    /// <summary>
    /// Payable = PurchaseInvoice.NetTotal − Σ allocations + AppliedDebitNoteAmount
    ///            − AppliedCreditNoteAmount (FIFO by InvoiceDate ASC).
    ///
    /// StockOnly rule: payable is reduced only by DN (normal Payment) or
    /// PDN debit adjustment (StockOnly Payment in CN Adjust mode).
    /// CN on StockOnly is converted by the caller before reaching here.
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetPayableBillsAsync(
        int partyId,
        DateTime? asOfDate = null,
        int? excludeReceiptVoucherId = null,
        int? excludePaymentVoucherId = null,
        StockOnlyBillScope stockOnlyScope = StockOnlyBillScope.Exclude)
    {
        // As for receivables, a stock-only scope returns nothing.
        if (stockOnlyScope == StockOnlyBillScope.OnlyStockOnly)
            return [];

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        // Same selection as the receivable list, made on the supplier's purchase invoices.
        List<PurchaseInvoice> invoices = await year.PurchaseInvoices
            .AsNoTracking()
            .Where(pi => pi.SupplierId == partyId
                      && pi.Status == DocumentStatus.Active
                      && (asOfDate == null || pi.InvoiceDate.Date <= asOfDate.Value.Date))
            .OrderBy(pi => pi.InvoiceDate)
            .ThenBy(pi => pi.InvoiceNo)
            .ToListAsync();

        // Here the edited payment voucher is the one passed for exclusion, and no receipt voucher
        // is passed.
        Dictionary<string, decimal> allocatedByBill = await LoadAllocatedByBillAsync(
            year, partyId, null, excludePaymentVoucherId);

        // Purchase credit adjustments, and the debit adjustments after them, are both limited to
        // rows tied to no allocation or voucher line and grouped per purchase invoice, leaving out
        // the edited payment voucher's rows.
        Dictionary<int, decimal> pcnByInvoice = await year.PurchaseInvoiceCreditAdjustments
            .AsNoTracking()
            .Where(a => a.BillAllocation == null
                     && a.ReceiptVoucherLine == null
                     && a.PaymentVoucherLine == null
                     && (excludePaymentVoucherId == null
                         || a.PaymentVoucherId != excludePaymentVoucherId))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { InvoiceId = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Amount);

        Dictionary<int, decimal> pdnByInvoice = await year.PurchaseInvoiceDebitAdjustments
            .AsNoTracking()
            .Where(a => a.BillAllocation == null
                     && a.ReceiptVoucherLine == null
                     && a.PaymentVoucherLine == null
                     && (excludePaymentVoucherId == null
                         || a.PaymentVoucherId != excludePaymentVoucherId))
            .GroupBy(a => a.PurchaseInvoiceId)
            .Select(g => new { InvoiceId = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(x => x.InvoiceId, x => x.Amount);

        List<OutstandingBillEntry> result = [];

        foreach (PurchaseInvoice inv in invoices)
        {
            decimal allocated = allocatedByBill.GetValueOrDefault(inv.InvoiceNo, 0m);
            (decimal creditAdj, decimal debitAdj) = ResolvePurchaseNoteAdjustments(
                inv.Id, inv.AppliedCreditNoteAmount, inv.AppliedDebitNoteAmount,
                pcnByInvoice, pdnByInvoice);

            // Debit adjustments raise what is still owed and credit adjustments lower it. Example:
            // NetTotal 2,000, allocated 1,200, credit 300 and debit 100 give 600 pending.
            decimal pending = inv.NetTotal - allocated - creditAdj + debitAdj;
            if (pending <= 0.005m) continue;

            double days = asOfDate == null
                ? (DateTime.Today - inv.InvoiceDate.Date).TotalDays
                : (asOfDate.Value.Date - inv.InvoiceDate.Date).TotalDays;

            // AllocatedAmount is reported net of debit adjustments so that BillAmount −
            // AllocatedAmount − CreditAdjustmentAmount still equals PendingAmount: 2,000 − 1,100 −
            // 300 = 600.
            result.Add(new OutstandingBillEntry
            {
                BillNo = inv.InvoiceNo,
                BillDate = inv.InvoiceDate,
                BillAmount = inv.NetTotal,
                AllocatedAmount = allocated - debitAdj,
                PendingAmount = pending,
                CreditAdjustmentAmount = creditAdj,
                DaysOverdue = (int)Math.Max(0, days)
            });
        }

        return result;
    }

    /// <summary>
    /// Returns outstanding sales-return CNs (from adjPending ledger) for a party.
    /// These are candidates for AdjustOnBill (credit adjust mode).
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetOutstandingSalesReturnCreditsAsync(
        int partyId,
        int? excludeSalesInvoiceId = null,
        DateTime? asOfDate = null)
    {
        using YearDbContext year = _databaseManager.GetActiveYearContext();

        // The party's sales-adjustment ledger rows with something left to adjust, oldest first.
        // Rows raised from the excluded original sales invoice and rows dated after asOfDate are
        // skipped. Unlike the purchase lists, no AdjustUnder filter applies here.
        List<SalesAdjustmentPending> entries = await year.SalesAdjustmentPendings
            .AsNoTracking()
            .Where(a => a.PartyId == partyId
                     && a.PendingAmount > 0m
                     && (excludeSalesInvoiceId == null
                         || a.OriginalSalesInvoiceId != excludeSalesInvoiceId)
                     && (asOfDate == null || a.SourceDate.Date <= asOfDate.Value.Date))
            .OrderBy(a => a.SourceDate)
            .ToListAsync();

        // The bill amount is the sum of the three components, and the pending amount is taken from
        // the ledger row as stored, with nothing reported as allocated or credit-adjusted.
        // Example: return 800, free-quantity GST reversal 40 and other 10 give 850.
        return entries.Select(a =>
        {
            // Age is counted from the note's source date.
            double days = asOfDate == null
                ? (DateTime.Today - a.SourceDate.Date).TotalDays
                : (asOfDate.Value.Date - a.SourceDate.Date).TotalDays;

            return new OutstandingBillEntry
            {
                BillNo = a.BillNo,
                BillDate = a.SourceDate,
                BillAmount = a.SalesReturnAmount + a.FreeQtyGstReversalAmount + a.OtherAdjustmentAmount,
                AllocatedAmount = 0m,
                PendingAmount = a.PendingAmount,
                CreditAdjustmentAmount = 0m, // CRNote source
                DaysOverdue = (int)Math.Max(0, days)
            };
        }).ToList();
    }

    /// <summary>
    /// Returns outstanding purchase-return DNs (from adjPending ledger) for a party.
    /// These are candidates for AdjustOnBill on a debit-note payment.
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetOutstandingPurchaseDebitNotesAsync(
        int partyId,
        int? excludePurchaseInvoiceId = null,
        DateTime? asOfDate = null)
    {
        using YearDbContext year = _databaseManager.GetActiveYearContext();

        // Only rows whose AdjustUnder is exactly "DebitNote" are returned; the credit-note list
        // below differs from this method only by matching "CreditNote".
        List<PurchaseAdjustmentPending> entries = await year.PurchaseAdjustmentPendings
            .AsNoTracking()
            .Where(a => a.PartyId == partyId
                     && a.AdjustUnder == "DebitNote"
                     && a.PendingAmount > 0m
                     && (excludePurchaseInvoiceId == null
                         || a.OriginalPurchaseInvoiceId != excludePurchaseInvoiceId)
                     && (asOfDate == null || a.SourceDate.Date <= asOfDate.Value.Date))
            .OrderBy(a => a.SourceDate)
            .ToListAsync();

        // Mapped as the sales-return credits are, with the purchase-return amount as the first
        // component.
        return entries.Select(a =>
        {
            double days = asOfDate == null
                ? (DateTime.Today - a.SourceDate.Date).TotalDays
                : (asOfDate.Value.Date - a.SourceDate.Date).TotalDays;

            return new OutstandingBillEntry
            {
                BillNo = a.BillNo,
                BillDate = a.SourceDate,
                BillAmount = a.PurchaseReturnAmount + a.FreeQtyGstReversalAmount + a.OtherAdjustmentAmount,
                AllocatedAmount = 0m,
                PendingAmount = a.PendingAmount,
                CreditAdjustmentAmount = 0m,
                DaysOverdue = (int)Math.Max(0, days)
            };
        }).ToList();
    }

    /// <summary>
    /// Returns outstanding purchase-return CNs (AdjustUnder = "CreditNote") for a party.
    /// These are candidates for AdjustOnBill on a debit-note payment.
    /// </summary>
    public async Task<List<OutstandingBillEntry>> GetOutstandingPurchaseCreditNotesAsync(
        int partyId,
        int? excludePurchaseInvoiceId = null,
        DateTime? asOfDate = null)
    {
        using YearDbContext year = _databaseManager.GetActiveYearContext();

        // Rows filed under "CreditNote", selected and ordered as in the debit-note list.
        List<PurchaseAdjustmentPending> entries = await year.PurchaseAdjustmentPendings
            .AsNoTracking()
            .Where(a => a.PartyId == partyId
                     && a.AdjustUnder == "CreditNote"
                     && a.PendingAmount > 0m
                     && (excludePurchaseInvoiceId == null
                         || a.OriginalPurchaseInvoiceId != excludePurchaseInvoiceId)
                     && (asOfDate == null || a.SourceDate.Date <= asOfDate.Value.Date))
            .OrderBy(a => a.SourceDate)
            .ToListAsync();

        // Same mapping as the debit-note list.
        return entries.Select(a =>
        {
            double days = asOfDate == null
                ? (DateTime.Today - a.SourceDate.Date).TotalDays
                : (asOfDate.Value.Date - a.SourceDate.Date).TotalDays;

            return new OutstandingBillEntry
            {
                BillNo = a.BillNo,
                BillDate = a.SourceDate,
                BillAmount = a.PurchaseReturnAmount + a.FreeQtyGstReversalAmount + a.OtherAdjustmentAmount,
                AllocatedAmount = 0m,
                PendingAmount = a.PendingAmount,
                CreditAdjustmentAmount = 0m,
                DaysOverdue = (int)Math.Max(0, days)
            };
        }).ToList();
    }
}
