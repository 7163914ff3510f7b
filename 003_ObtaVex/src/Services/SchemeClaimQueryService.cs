/*
 * Lists a supplier party's scheme claims that still have an unpaid balance, as rows for a picker.
 * It reads the party's active division mappings from the master database, then loads those
 * divisions' claims from the active-year database. It can back out the settlements already booked
 * on one purchase invoice, so an invoice being edited sees its own settlements as still open. The
 * pending amount is the claim amount minus the settled amount, rounded to two places and floored
 * at zero. Rows with nothing pending are dropped.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Supplier-page query for the purchase-return Challan&harr;Scheme-Claim bridge (v1.10.23).</summary>
public sealed class SchemeClaimQueryService
{
    private readonly IDatabaseManager _databaseManager;

    public SchemeClaimQueryService(IDatabaseManager databaseManager)
    {
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>
    /// Mapped-division claims for a supplier party with unsettled balance (PendingAmount &gt; 0).
    /// <paramref name="excludePurchaseInvoiceId"/> removes settlements already on that invoice (Edit inclusion set).
    /// </summary>
    public async Task<List<PendingSchemeClaimPickerRow>> GetPendingClaimsForSupplierAsync(
        int partyId,
        int? excludePurchaseInvoiceId = null)
    {
        using var yearDb = _databaseManager.GetActiveYearContext();
        using var masterDb = _databaseManager.GetMasterContext();
        // Brings the year database schema up to date before its claim and settlement tables are
        // queried.
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearDb);

        var divisionIds = await masterDb.CompanyDivisionSuppliers.AsNoTracking()
            .Where(s => s.PartyId == partyId && s.IsActive)
            .Select(s => s.CompanyDivisionId).Distinct().ToListAsync();

        // With no mapped divisions no claim can match, so the later queries are skipped.
        if (divisionIds.Count == 0) return new List<PendingSchemeClaimPickerRow>();

        // Claim date, then claim number, sets the row order the result keeps.
        var claims = await yearDb.SchemeClaims.AsNoTracking()
            .Where(c => divisionIds.Contains(c.CompanyDivisionId) &&
                        (int)c.ClaimStatus != 2)
            .OrderBy(c => c.ClaimDate).ThenBy(c => c.ClaimNo).ToListAsync();

        // Maps claim id to the total settled on the excluded invoice; it stays empty when no
        // invoice is given, so no claim is adjusted.
        Dictionary<int, (int ClaimId, decimal Settled)> settledByClaim;
        if (excludePurchaseInvoiceId.HasValue)
        {
            settledByClaim = (await yearDb.SchemeClaimSettlements.AsNoTracking()
                    .Where(s => s.PurchaseInvoiceId == excludePurchaseInvoiceId!.Value)
                    .GroupBy(s => s.SchemeClaimId)
                    .Select(g => new { ClaimId = g.Key, Settled = g.Sum(x => x.SettledAmount) })
                    .ToListAsync())
                .ToDictionary(x => x.ClaimId, x => (x.ClaimId, x.Settled));
        }
        else
        {
            settledByClaim = new Dictionary<int, (int ClaimId, decimal Settled)>();
        }

        var divisionNamesById = await masterDb.CompanyDivisions.AsNoTracking()
            .Where(d => divisionIds.Contains(d.Id))
            .ToDictionaryAsync(d => d.Id, d => d.Name);

        var result = new List<PendingSchemeClaimPickerRow>();
        foreach (var claim in claims)
        {
            var settled = claim.SettledAmount;
            if (settledByClaim.TryGetValue(claim.Id, out var bucket))
            {
                // Example: claim 1000, settled 600 of which 200 is on this invoice, gives settled
                // 400 and pending 600.
                settled = Math.Max(0m, settled - bucket.Settled);
            }

            var pending = Math.Max(0m, Math.Round(claim.ClaimAmount - settled, 2));
            if (pending <= 0m) continue;

            result.Add(new PendingSchemeClaimPickerRow
            {
                ClaimId = claim.Id,
                ClaimNo = claim.ClaimNo,
                ClaimDate = claim.ClaimDate,
                DivisionName = divisionNamesById.GetValueOrDefault(claim.CompanyDivisionId, $"Division #{claim.CompanyDivisionId}"),
                ClaimAmount = claim.ClaimAmount,
                AlreadySettled = settled,
                PendingAmount = pending,
                ClaimStatus = claim.ClaimStatus
            });
        }

        return result;
    }
}

public sealed class PendingSchemeClaimPickerRow
{
    public int ClaimId { get; set; }
    public string ClaimNo { get; set; } = string.Empty;
    public DateTime ClaimDate { get; set; }
    public string DivisionName { get; set; } = string.Empty;
    public decimal ClaimAmount { get; set; }
    public decimal AlreadySettled { get; set; }
    public decimal PendingAmount { get; set; }
    public PurchaseReturnChallanClaimStatus ClaimStatus { get; set; }
}
