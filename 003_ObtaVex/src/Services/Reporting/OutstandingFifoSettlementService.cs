/*
 * Previews a first-in-first-out settlement of outstanding payable or receivable balances in the
 * active financial year. PreviewAsync refuses a read-only year, loads the selected parties, opens
 * an unfiltered year context and passes everything to PlanAsync with the time of day dropped from
 * the as-of date. The nested records and FifoBill carry voucher, bill-number and pending-bill data
 * for planning.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services.Reporting;

public sealed partial class OutstandingFifoSettlementService
{
    private readonly IDatabaseManager _manager;
    public OutstandingFifoSettlementService(IDatabaseManager manager) { _manager = manager; }

    private FinancialYearReportScope EnsureWritableYear()
    {
        FinancialYearReportScope fy = FinancialYearReportScope.Resolve(_manager);
        // First() throws if no listed year matches the resolved id; a read-only year stops the
        // preview before any party or year data is loaded.
        if (_manager.GetAvailableYears().First(y => y.FinancialYearId == fy.FinancialYearId).IsReadOnly)
            throw new InvalidOperationException("The active financial year is read-only.");
        return fy;
    }

    public sealed record PartySelection(int[] Ids, HashSet<int> OpenBalanceIds);

    public async Task<OutstandingFifoPlan> PreviewAsync(bool payable, int? groupId, int? accountId, DateTime asOf, CancellationToken token = default)
    {
        FinancialYearReportScope fy = EnsureWritableYear();
        PartySelection parties = await LoadPartySelectionAsync(accountId, groupId, token);
        using YearDbContext year = _manager.GetUnfilteredYearContext();
        return await PlanAsync(fy, year, payable, groupId, accountId, asOf.Date, parties, token);
    }

    private static OutstandingFifoPlan EmptyPlan(FinancialYearReportScope fy, bool payable, int? groupId, int? accountId, DateTime asOf, PartySelection parties)
        => new(fy.FinancialYearId, payable, groupId, accountId, asOf, parties.Ids, new List<OutstandingFifoAllocation>(), new List<string>(), parties.OpenBalanceIds.Count);

    private sealed record FifoVoucher(int PartyId, int Id, string Number, DateTime Date, decimal Amount, OutstandingFifoSource Source, decimal Settled = 0);

    private sealed record BillNumberRef(int PartyId, string Number);

    private sealed class FifoBill
    {
        public FifoBill(int partyId, string number, DateTime date, int documentId, decimal pending)
        {
            PartyId = partyId;
            Number = number;
            Date = date;
            DocumentId = documentId;
            Pending = pending;
        }

        public int PartyId { get; }
        public string Number { get; }
        public DateTime Date { get; }
        public int DocumentId { get; }
        /// <summary>
        /// Pending is the only settable member, so it can change after construction while the other
        /// fields stay fixed.
        /// </summary>
        public decimal Pending { get; set; }
    }

    /// <summary>
    /// The allocations are summed before rounding, not rounded one by one: a net of 100.005 becomes
    /// 100.01, and allocations 40.004 and 60 sum to 100.004, which becomes 100.00, leaving 0.01.
    /// </summary>
    public static decimal UnallocatedVoucherAmount(decimal voucherNetAmount, IEnumerable<decimal> existingAllocations)
        => Currency(voucherNetAmount) - Currency(existingAllocations.Sum());
    private static decimal Currency(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
