/*
 * Reads one year's database without change tracking to total what has already been settled against
 * bills. Allocations are summed per bill number for one party, optionally leaving out one receipt
 * voucher's rows, one payment voucher's rows, or both. Note adjustments are summed per opening
 * bill id. Two init-only result shapes for settlement history lines and bill lookups sit
 * alongside.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public sealed partial class OutstandingBillService
{
    public async Task<Dictionary<string, decimal>> GetAllocatedAmountsAsync(
        int partyId,
        int? excludeReceiptVoucherId,
        int? excludePaymentVoucherId,
        YearDbContext year)
    {
        var allocations = year.BillAllocations
            .AsNoTracking()
            .Where(a => a.BillPartyId == partyId);

        // With an id given, rows tied to that receipt voucher drop out of the totals, so each
        // bill's sum covers all other allocations.
        if (excludeReceiptVoucherId.HasValue)
            allocations = allocations.Where(a => a.ReceiptVoucherId != excludeReceiptVoucherId.Value);

        if (excludePaymentVoucherId.HasValue)
            allocations = allocations.Where(a => a.PaymentVoucherId != excludePaymentVoucherId.Value);

        // Grouping makes every bill number a single key, so the dictionary build cannot hit
        // duplicates; bills with no allocations are absent rather than zero.
        return await allocations
            .GroupBy(a => a.BillNumber)
            .Select(g => new { Number = g.Key, Amount = g.Sum(a => a.AllocatedAmount) })
            .ToDictionaryAsync(a => a.Number, a => a.Amount);
    }

    public async Task<Dictionary<int, decimal>> GetAdjustedOpeningAmountsAsync(
        IEnumerable<int> openingBillIds,
        YearDbContext year)
    {
        var ids = openingBillIds.ToArray();
        // Empty input returns an empty dictionary without querying.
        if (ids.Length == 0)
            return [];

        // Opening bills with no adjustments are left out of the result.
        return await year.OpeningBillNoteAdjustments
            .AsNoTracking()
            .Where(a => ids.Contains(a.LedgerOpeningBillId))
            .GroupBy(a => a.LedgerOpeningBillId)
            .Select(g => new { Id = g.Key, Amount = g.Sum(a => a.AdjustedAmount) })
            .ToDictionaryAsync(a => a.Id, a => a.Amount);
    }
}

public sealed class BillSettlementHistoryLine
{
    public string SettlementType { get; init; } = string.Empty;
    public string DocumentNo { get; init; } = string.Empty;
    public DateTime DocumentDate { get; init; }
    public decimal Amount { get; init; }
    public int? SourceDocumentId { get; init; }
    public BillSettlementDocumentKind DocumentKind { get; init; }
    public bool IsUnsaved { get; init; }
}

public sealed class BillLookupResult
{
    public string BillNo { get; init; } = string.Empty;
    public DateTime BillDate { get; init; }
    public int PartyId { get; init; }
    public string PartyName { get; init; } = string.Empty;
    public string CityName { get; init; } = string.Empty;
    public BalanceType BalanceType { get; init; }
    public decimal PendingAmount { get; init; }
    public decimal BillAmount { get; init; }
}
