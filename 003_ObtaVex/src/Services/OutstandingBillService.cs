using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Provides FIFO-ordered outstanding bill lists for settlement vouchers.
/// </summary>
public sealed partial class OutstandingBillService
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

        // The party is looked up through invoice.PartyId, as the payable list filters purchase
        // invoices.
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
            .Where(a => a.BillPartyId == partyId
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
