/*
 * Maps each SystemLedgerRole to a party and a ledger account group. It also seeds defaults, lists
 * all mappings and repairs broken ones.
 */
namespace ObtaVex.Services;

using ObtaVex.Models;
using ObtaVex.Models.Enums;

public interface ISystemLedgerAccountService
{
    void EnsureDefaults();
    int GetPartyId(SystemLedgerRole role);
    int GetLedgerAccountGroupId(SystemLedgerRole role);
    void SetParty(SystemLedgerRole role, int partyId);
    IReadOnlyList<SystemLedgerAccountSetting> GetAllMappings();
    void RepairBrokenMappings();
}
