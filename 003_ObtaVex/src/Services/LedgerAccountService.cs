/*
 * Guards deactivation and deletion of Party records used as chart accounts. Each check opens its
 * own short-lived context from IDatabaseManager: the master context for the party and its system
 * role mappings, and one context per fiscal year for postings. TryDeactivate and TryDelete stop at
 * the first failing check and return false with a user-facing message. They call SaveChanges only
 * when every check passes, so a refusal changes nothing. Deletion is stricter: it also refuses
 * system accounts and parties with postings in any year.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Operations on chart-of-account master records (<see cref="Party"/>).</summary>
public class LedgerAccountService
{
    private readonly IDatabaseManager _databaseManager;

    public LedgerAccountService(IDatabaseManager databaseManager)
    {
        // Fails at construction on null, so no later method has to check the manager.
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    /// <summary>Get system roles mapped to this chart account (if any).</summary>
    public IReadOnlyList<SystemLedgerRole> GetMappedRoles(int partyId)
    {
        // Opens its own master context, separate from any context the caller holds.
        using var context = _databaseManager.GetMasterContext();
        // Returns one role per matching settings row, and an empty list when the party is
        // unmapped. Results are untracked and read-only.
        return context.SystemLedgerAccountSettings
            .AsNoTracking()
            .Where(s => s.PartyId == partyId)
            .Select(s => s.Role)
            .ToList();
    }

    /// <summary>True if posted in any fiscal year schema.</summary>
    public bool HasPostings(int partyId)
    {
        // Opens one year context at a time and returns at the first year holding a posting for the
        // party. A party with no postings costs one query per available year.
        foreach (var fy in _databaseManager.GetAvailableYears())
        {
            using var context = _databaseManager.GetYearContext(fy.StartYear, fy.EndYear);
            if (context.LedgerPostings.Any(p => p.PartyId == partyId))
            {
                    return true;
            }
        }

        return false;
    }

    public bool TryDeactivate(int partyId, out string? errorMessage)
    {
        using var master = _databaseManager.GetMasterContext();
        var account = master.Parties.FirstOrDefault(a => a.Id == partyId);
        if (account == null)
        {
            errorMessage = "Ledger account not found.";
            return false;
        }

        if (!account.IsActive)
        {
            errorMessage = "Account is already inactive.";
            return false;
        }

        // Only role mappings block deactivation, so a system account that is no longer mapped can
        // be deactivated.
        var mapped = GetMappedRoles(partyId);
        if (mapped.Count > 0)
        {
            var names = string.Join(", ", mapped.Select(SystemLedgerRoleNames.GetDisplayName));
            errorMessage = $"Cannot deactivate '{account.Name}' because it is mapped for automatic postings: {names}. " +
                "Change the system mapping first, then deactivate.";
            return false;
        }

        account.IsActive = false;
        // Stamped with local time, not UTC.
        account.ModifiedDate = DateTime.Now;
        master.SaveChanges();
        errorMessage = null;
        return true;
    }

    public bool TryDelete(int partyId, out string? errorMessage)
    {
        using var master = _databaseManager.GetMasterContext();
        var account = master.Parties.FirstOrDefault(a => a.Id == partyId);
        if (account == null)
        {
            errorMessage = "Ledger account not found.";
            return false;
        }

        if (account.IsSystemAccount)
        {
            errorMessage = $"System account '{account.Name}' ({account.Code}) cannot be deleted. " +
                "It is required for automatic voucher postings. You may remap it or deactivate only after changing the mapping.";
            return false;
        }

        var mapped = GetMappedRoles(partyId);
        if (mapped.Count > 0)
        {
            var names = string.Join(", ", mapped.Select(SystemLedgerRoleNames.GetDisplayName));
            errorMessage = $"Cannot delete '{account.Name}' because it is mapped for: {names}. " +
                "Change the system mapping first.";
            return false;
        }

        // Runs only after the master-side checks pass, because it queries every year database.
        if (HasPostings(partyId))
        {
            errorMessage = $"Cannot delete '{account.Name}' because it has ledger postings in one or more financial years. " +
                "Deactivate the account instead to hide it from new entries.";
            return false;
        }

        // Only the party row is removed. The checks above ensure no role mapping or posting still
        // refers to it.
        master.Parties.Remove(account);
        master.SaveChanges();
        errorMessage = null;
        return true;
    }

    /// <summary>Code may be changed unless this is a system default account.</summary>
    public bool CanEditCode(Party account) => !account.IsSystemAccount;

    /// <summary>True if the group code is one of the trading party groups.</summary>
    public static bool IsPartyOnlyGroup(string? groupCode) =>
        PartyAccountHelper.IsTradingPartyGroupCode(groupCode);
}
