/*
 * Lists a party's purchase return challans that still carry an unpaid claim, each with its pending
 * amount worked out from the challan's stored settled, written-off and converted-to-DN totals.
 * When an invoice id is given, the settlements that invoice recorded are taken back out, so those
 * amounts count as pending again. Each call opens its own context and runs the schema upgrader
 * before querying.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

public sealed class PurchaseReturnChallanClaimQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public PurchaseReturnChallanClaimQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    public async Task<List<PendingChallanClaimRow>> GetPendingClaimsAsync(
        int partyId,
        int? excludePurchaseInvoiceId = null)
    {
        using var db = _databaseManager.GetActiveYearContext();
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);

        // Challans already marked Full are skipped here, but the others can still drop out below
        // if their recomputed pending amount is zero. The list is ordered oldest first, then by
        // challan number.
        var challans = await db.PurchaseReturnChallans
            .AsNoTracking()
            .Where(c => c.PartyId == partyId && c.ClaimStatus != PurchaseReturnChallanClaimStatus.Full)
            .OrderBy(c => c.ChallanDate)
            .ThenBy(c => c.ChallanNo)
            .ToListAsync();

        // With no invoice id, this is an empty list, so no totals are adjusted.
        var settlementRows = excludePurchaseInvoiceId.HasValue
            ? await db.PurchaseReturnChallanSettlements
                .AsNoTracking()
                .Where(s => s.PurchaseInvoiceId == excludePurchaseInvoiceId.Value)
                .GroupBy(s => s.PurchaseReturnChallanId)
                .Select(g => new
                {
                    ChallanId = g.Key,
                    Settled = g.Sum(x => x.SettledAmount),
                    Written = g.Sum(x => x.WrittenOffAmount)
                })
                .ToListAsync()
            : [];

        Dictionary<int, (decimal Settled, decimal Written)> bucketsById = settlementRows
            .ToDictionary(x => x.ChallanId, x => (x.Settled, x.Written));

        var rows = new List<PendingChallanClaimRow>();
        foreach (var challan in challans)
        {
            // A claim amount of zero or less falls back to the challan's net total.
            decimal claim = challan.ClaimAmount > 0 ? challan.ClaimAmount : challan.NetTotal;
            decimal settled = challan.SettledAmount;
            decimal written = challan.WrittenOffAmount;
            decimal converted = challan.ConvertedToDnAmount;

            if (bucketsById.TryGetValue(challan.Id, out var buckets))
            {
                // Clamped at zero so removing the invoice's share can never make a total negative.
                settled = Math.Max(0, settled - buckets.Settled);
                written = Math.Max(0, written - buckets.Written);
            }

            // Example: claim 1000, settled 600 with 200 of it from the excluded invoice (so 400),
            // written off 50, converted 100 gives a pending amount of 450.
            decimal pending = Math.Max(0, Math.Round(claim - settled - written - converted, 2));
            if (pending <= 0)
                continue;

            rows.Add(new PendingChallanClaimRow
            {
                ChallanId = challan.Id,
                ChallanNo = challan.ChallanNo,
                ChallanDate = challan.ChallanDate,
                ClaimAmount = claim,
                AlreadySettled = settled + written + converted,
                PendingAmount = pending,
                ClaimStatus = challan.ClaimStatus,
                ConvertStatus = challan.Status
            });
        }

        return rows;
    }

    /// <summary>
    /// One row per challan that has a pending amount above zero. AlreadySettled uses the adjusted
    /// totals, and ConvertStatus holds the challan's Status.
    /// </summary>
    public sealed class PendingChallanClaimRow
    {
        public int ChallanId { get; set; }
        public string ChallanNo { get; set; } = string.Empty;
        public DateTime ChallanDate { get; set; }
        public decimal ClaimAmount { get; set; }
        public decimal AlreadySettled { get; set; }
        public decimal PendingAmount { get; set; }
        public PurchaseReturnChallanClaimStatus ClaimStatus { get; set; }
        public ChallanStatus ConvertStatus { get; set; }
    }
}
