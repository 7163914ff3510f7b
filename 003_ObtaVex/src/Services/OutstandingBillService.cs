using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Provides FIFO-ordered outstanding bill lists for settlement vouchers.
/// </summary>
public sealed class OutstandingBillService
{
    private readonly IDatabaseManager _databaseManager;

    public OutstandingBillService(IDatabaseManager databaseManager)
    {
        // Both database contexts come from this manager on every call, and each method disposes
        // its own contexts.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    // ── Public API ────────────────────────────────────────────────────────────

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
        // Sales invoices are never stock-only, so asking only for stock-only bills yields an empty
        // list without any query.
        if (stockOnlyScope == StockOnlyBillScope.OnlyStockOnly)
            return [];

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        // Sorting by date and then by number gives the oldest-first order that AutoAllocateFifo
        // relies on. Comparing whole dates lets invoices dated on asOfDate count at any time of
        // day.
        List<SalesInvoice> invoices = await year.SalesInvoices
            .AsNoTracking()
            .Where(si => si.PartyId == partyId
                      && si.Status == DocumentStatus.Active
                      && (asOfDate == null || si.InvoiceDate.Date <= asOfDate.Value.Date))
            .OrderBy(si => si.InvoiceDate)
            .ThenBy(si => si.InvoiceNo)
            .ToListAsync();

        // Allocations are keyed by bill number, not invoice id. Every row for this party whose
        // BillNumber matches InvoiceNo reduces the bill, and a sales invoice with the same number
        // as a purchase invoice of the same party would share the total.
        Dictionary<string, decimal> allocatedByBill = await LoadAllocatedByBillAsync(
            year, partyId, excludeReceiptVoucherId, null);

        // Only rows that are not linked to an allocation or a voucher line are summed. This query
        // has no party filter, so it groups across all invoices, and the lookup by inv.Id keeps
        // only this party's rows.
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
            decimal allocated = allocatedByBill.GetValueOrDefault(inv.InvoiceNo, 0m);
            decimal creditAdj = ResolveSalesCreditAdjustment(inv.Id, inv.AppliedCreditNoteAmount, cnByInvoice);
            decimal pending = inv.NetTotal - allocated - creditAdj;
            // Anything at or below half a paisa counts as settled, so rounding residue never shows
            // a bill as open. Example: a pending amount of 0.004 is dropped.
            if (pending <= 0.005m) continue;

            // Age is counted from asOfDate when one is given, otherwise from today. Future-dated
            // bills are clamped to 0 days further down.
            double days = asOfDate == null
                ? (DateTime.Today - inv.InvoiceDate.Date).TotalDays
                : (asOfDate.Value.Date - inv.InvoiceDate.Date).TotalDays;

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
        // Asking only for stock-only bills returns nothing from this method.
        if (stockOnlyScope == StockOnlyBillScope.OnlyStockOnly)
            return [];

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        List<PurchaseInvoice> invoices = await year.PurchaseInvoices
            .AsNoTracking()
            .Where(pi => pi.SupplierId == partyId
                      && pi.Status == DocumentStatus.Active
                      && (asOfDate == null || pi.InvoiceDate.Date <= asOfDate.Value.Date))
            .OrderBy(pi => pi.InvoiceDate)
            .ThenBy(pi => pi.InvoiceNo)
            .ToListAsync();

        // When a payment voucher is being edited, its own allocations are left out so its bills
        // show their balance before that voucher. Receipt exclusion is not applied to purchase
        // bills.
        Dictionary<string, decimal> allocatedByBill = await LoadAllocatedByBillAsync(
            year, partyId, null, excludePaymentVoucherId);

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

        // Debit adjustments use the same unlinked-row filter and the same voucher exclusion as the
        // credit adjustments above.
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

            // Here debit adjustments raise the payable while credit adjustments lower it. Example:
            // NetTotal 1000, allocated 400, credit 100, debit 50 gives a pending amount of 550.
            decimal pending = inv.NetTotal - allocated - creditAdj + debitAdj;
            if (pending <= 0.005m) continue;

            double days = asOfDate == null
                ? (DateTime.Today - inv.InvoiceDate.Date).TotalDays
                : (asOfDate.Value.Date - inv.InvoiceDate.Date).TotalDays;

            // AllocatedAmount is reported net of the debit adjustment, so that BillAmount −
            // AllocatedAmount − CreditAdjustmentAmount still equals PendingAmount. Example: 1000 −
            // (400 − 50) − 100 = 550.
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

        // Only entries with a positive pending amount are returned. Those raised from
        // excludeSalesInvoiceId are skipped so an invoice being edited does not list its own
        // return.
        List<SalesAdjustmentPending> entries = await year.SalesAdjustmentPendings
            .AsNoTracking()
            .Where(a => a.PartyId == partyId
                     && a.PendingAmount > 0m
                     && (excludeSalesInvoiceId == null
                         || a.OriginalSalesInvoiceId != excludeSalesInvoiceId)
                     && (asOfDate == null || a.SourceDate.Date <= asOfDate.Value.Date))
            .OrderBy(a => a.SourceDate)
            .ToListAsync();

        return entries.Select(a =>
        {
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
    /// Looks up a sales invoice by its bill number and returns bill info + pending balance.
    /// Returns null when the bill does not exist, is fully settled, or its party is missing.
    /// </summary>
    public async Task<BillLookupResult?> LookupReceivableBillByNoAsync(string billNo)
    {
        if (string.IsNullOrWhiteSpace(billNo)) return null;
        // The trimmed number is used for both the invoice match and the allocation match, so
        // surrounding spaces typed by the user do not break the lookup.
        string trimmed = billNo.Trim();

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        SalesInvoice? invoice = await year.SalesInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(si => si.InvoiceNo == trimmed);

        if (invoice is null) return null;

        // Allocations are matched by bill number alone, with no party or voucher filter. Any
        // allocation row carrying the same number counts against this invoice.
        decimal allocations = await year.BillAllocations
            .AsNoTracking()
            .Where(a => a.BillNumber == trimmed)
            .SumAsync(a => a.AllocatedAmount);

        // All credit-adjustment rows for the invoice are summed here, including those tied to
        // allocations or voucher lines. The list method leaves those rows out, so the two paths
        // can show different pending amounts for the same bill.
        decimal rawCreditAdj = await year.SalesInvoiceCreditAdjustments
            .AsNoTracking()
            .Where(a => a.SalesInvoiceId == invoice.Id)
            .SumAsync(a => a.AdjustedAmount);
        decimal creditAdj = ResolveSalesCreditAdjustment(
            invoice.Id,
            invoice.AppliedCreditNoteAmount,
            new Dictionary<int, decimal> { [invoice.Id] = rawCreditAdj });

        decimal pending = invoice.NetTotal - allocations - creditAdj;
        // This check uses a strict zero rather than the 0.005 tolerance used by the list methods.
        // A bill left with a 0.003 residue is still found here, even though it is missing from
        // GetReceivableBillsAsync.
        if (pending <= 0m) return null;

        Party? party = await master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefaultAsync(p => p.Id == invoice.PartyId);

        // A bill whose party record is missing from the master database is treated as not found,
        // even when an amount is still pending.
        if (party is null) return null;

        return new BillLookupResult
        {
            BillNo = invoice.InvoiceNo,
            BillDate = invoice.InvoiceDate,
            PartyId = party.Id,
            PartyName = party.Name,
            CityName = party.City?.Name ?? string.Empty,
            BalanceType = party.BalanceType,
            PendingAmount = pending,
            BillAmount = invoice.NetTotal
        };
    }

    /// <summary>
    /// Looks up a purchase invoice by its supplier bill number and returns bill info + pending balance.
    /// Returns null when the bill does not exist, is fully settled, or its party is missing.
    /// </summary>
    public async Task<BillLookupResult?> LookupPayableBillByNoAsync(string billNo)
    {
        if (string.IsNullOrWhiteSpace(billNo)) return null;
        string trimmed = billNo.Trim();

        using YearDbContext year = _databaseManager.GetActiveYearContext();
        using MasterDbContext master = _databaseManager.GetMasterContext();

        PurchaseInvoice? invoice = await year.PurchaseInvoices
            .AsNoTracking()
            .FirstOrDefaultAsync(pi => pi.InvoiceNo == trimmed);

        if (invoice is null) return null;

        decimal allocations = await year.BillAllocations
            .AsNoTracking()
            .Where(a => a.BillNumber == trimmed)
            .SumAsync(a => a.AllocatedAmount);

        decimal creditAdjustment = await year.PurchaseInvoiceCreditAdjustments
            .AsNoTracking()
            .Where(a => a.PurchaseInvoiceId == invoice.Id)
            .SumAsync(a => a.AdjustedAmount);

        decimal debitAdjustment = await year.PurchaseInvoiceDebitAdjustments
            .AsNoTracking()
            .Where(a => a.PurchaseInvoiceId == invoice.Id)
            .SumAsync(a => a.AdjustedAmount);

        (decimal effectiveCredit, decimal effectiveDebit) = ResolvePurchaseNoteAdjustments(
            invoice.Id,
            invoice.AppliedCreditNoteAmount,
            invoice.AppliedDebitNoteAmount,
            new Dictionary<int, decimal> { [invoice.Id] = creditAdjustment },
            new Dictionary<int, decimal> { [invoice.Id] = debitAdjustment });

        decimal pending = invoice.NetTotal - allocations - effectiveCredit + effectiveDebit;
        if (pending <= 0m) return null;

        // The party is looked up through invoice.PartyId, while the payable list filters purchase
        // invoices by SupplierId.
        Party? party = await master.Parties
            .AsNoTracking()
            .Include(p => p.City)
            .FirstOrDefaultAsync(p => p.Id == invoice.PartyId);

        if (party is null) return null;

        return new BillLookupResult
        {
            BillNo = invoice.InvoiceNo,
            BillDate = invoice.InvoiceDate,
            PartyId = party.Id,
            PartyName = party.Name,
            CityName = party.City?.Name ?? string.Empty,
            BalanceType = party.BalanceType,
            PendingAmount = pending,
            BillAmount = invoice.NetTotal
        };
    }

    // ── Private helpers ───────────────────────────────────────────────────────

    private static async Task<Dictionary<string, decimal>> LoadAllocatedByBillAsync(
        YearDbContext year,
        int partyId,
        int? excludeReceiptVoucherId = null,
        int? excludePaymentVoucherId = null)
    {
        // Server-side grouping: only one row per bill travels across the wire
        return await year.BillAllocations
            .AsNoTracking()
            .Where(a => a.PartyId == partyId
                     && (excludeReceiptVoucherId == null
                         || a.ReceiptVoucherId != excludeReceiptVoucherId)
                     && (excludePaymentVoucherId == null
                         || a.PaymentVoucherId != excludePaymentVoucherId))
            .GroupBy(a => a.BillNumber)
            .Select(g => new { BillNumber = g.Key, Total = g.Sum(a => a.AllocatedAmount) })
            .ToDictionaryAsync(x => x.BillNumber, x => x.Total);
    }

    private static decimal ResolveSalesCreditAdjustment(
        int invoiceId,
        decimal appliedOnInvoice,
        IReadOnlyDictionary<int, decimal> cnByInvoice)
    {
        // Use whichever is larger — handles legacy rows where only AppliedCreditNoteAmount
        // was populated, and normal rows where only the CN table carries the value.
        decimal fromAdjLedger = cnByInvoice.GetValueOrDefault(invoiceId, 0m);
        // Taking the larger of the two sources, rather than their sum, means a credit note
        // recorded in both places is counted once. Example: a ledger total of 300 with
        // AppliedCreditNoteAmount 300 gives 300, not 600. A ledger total of 120 with 200 on the
        // invoice gives 200.
        return Math.Max(fromAdjLedger, appliedOnInvoice);
    }

    private static (decimal creditAdj, decimal debitAdj) ResolvePurchaseNoteAdjustments(
        int invoiceId,
        decimal appliedCreditOnInvoice,
        decimal appliedDebitOnInvoice,
        IReadOnlyDictionary<int, decimal> creditByInvoice,
        IReadOnlyDictionary<int, decimal> debitByInvoice)
    {
        decimal fromCreditAdjLedger = creditByInvoice.GetValueOrDefault(invoiceId, 0m);
        decimal fromDebitAdjLedger  = debitByInvoice.GetValueOrDefault(invoiceId, 0m);
        // Credit and debit are each resolved on their own by taking the larger of ledger and
        // invoice field. So the credit can come from the ledger while the debit comes from the
        // invoice column.
        return (Math.Max(fromCreditAdjLedger, appliedCreditOnInvoice),
                Math.Max(fromDebitAdjLedger,  appliedDebitOnInvoice));
    }

    /// <summary>
    /// Auto-distributes a settlement amount across outstanding bills in FIFO order
    /// (oldest invoice first). Used when the user enters an amount without searching
    /// for a specific invoice number.
    /// </summary>
    public static List<BillAllocationDto> AutoAllocateFifo(
        IEnumerable<OutstandingBillEntry> bills,
        decimal targetAmount)
    {
        List<BillAllocationDto> allocations = [];
        decimal remaining = targetAmount;

        // Bills are re-sorted here, so the caller's order does not matter. Ties on date are broken
        // by bill number, the same rule the list queries use.
        foreach (OutstandingBillEntry bill in bills.OrderBy(b => b.BillDate).ThenBy(b => b.BillNo))
        {
            // The loop stops once the amount is used up. A zero or negative target therefore gives
            // an empty list.
            if (remaining <= 0) break;
            decimal alloc = Math.Min(bill.PendingAmount, remaining);
            // Bills with nothing pending are skipped rather than given zero-amount rows.
            if (alloc <= 0) continue;
            allocations.Add(new BillAllocationDto
            {
                BillNumber = bill.BillNo,
                BillDate = bill.BillDate,
                AllocatedAmount = alloc
            });
            // Any amount left over after the last bill is not returned. The caller has to compare
            // the sum of the allocations with targetAmount to detect overpayment.
            remaining -= alloc;
        }

        return allocations;
    }
}
