using ObtaVex.Data;

namespace ObtaVex.Services.Reporting;

/// <summary>Resolved FIFO target.</summary>
public sealed record OutstandingFifoPlan(
    int FinancialYearId, bool Payable,
    int? GroupId, int? AccountId, DateTime AsOfDate,
    IReadOnlyList<int> PartyIds,
    IReadOnlyList<OutstandingFifoAllocation> Allocations,
    IReadOnlyList<string> Warnings,
    int OpenBalancePartyCount)
{
    /// <summary>Distinct bill/journal/PC vouchers being paid. Excludes credit notes —
    /// a credit note reduces what is owed, it is not a voucher that “pays off” debt.</summary>
    public int VoucherCount => Allocations
        .Where(a => a.Source != OutstandingFifoSource.CreditNote)
        .Select(a => (a.PartyId, a.VoucherId)).Distinct().Count();
    /// <summary>
    /// Counts each credit note once per party, even when it is spread over several allocations. The
    /// count keys on (PartyId, VoucherId), so the same voucher id for two parties counts twice.
    /// </summary>
    public int CreditNoteCount => Allocations
        .Where(a => a.Source == OutstandingFifoSource.CreditNote)
        .Select(a => (a.PartyId, a.VoucherId)).Distinct().Count();
    /// <summary>
    /// Credit-note allocations are summed with the rest, so the total is not just what the counted
    /// vouchers received.
    /// </summary>
    public decimal TotalAmount => Allocations.Sum(a => a.Amount);
}

/// <summary>Summary of an applied FIFO run.</summary>
public sealed record OutstandingFifoApplyResult(
    int AllocationCount, int VoucherCount, decimal TotalAmount,
    IReadOnlyList<string> Warnings);
