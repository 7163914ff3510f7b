/*
 * Sorts ledger account groups by fixed group codes into trading-party groups (creditors and
 * debtors) and cash-or-bank groups, and resets a party's trade terms when it is not a trading
 * party. Code tests compare case-insensitively and return false for null. The id-based tests first
 * read the group's code from the master context without tracking, so an unknown id also gives
 * false. The party-based tests need LedgerAccountGroup to be loaded already.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

public static class PartyAccountHelper
{
    public const string SundryCreditorsCode = "1000";
    public const string SundryDebtorsCode = "2000";
    public const string BankAccountsCode = "1600";
    public const string CashInHandCode = "1700";

    public static bool IsTradingPartyGroupCode(string? groupCode) =>
        string.Equals(groupCode, SundryCreditorsCode, StringComparison.OrdinalIgnoreCase)
        || string.Equals(groupCode, SundryDebtorsCode, StringComparison.OrdinalIgnoreCase);

    public static bool IsCashOrBankGroupCode(string? groupCode) =>
        string.Equals(groupCode, CashInHandCode, StringComparison.OrdinalIgnoreCase)
        || string.Equals(groupCode, BankAccountsCode, StringComparison.OrdinalIgnoreCase);

    public static bool IsTradingParty(Party party) =>
        party.LedgerAccountGroup is not null && IsTradingPartyGroupCode(party.LedgerAccountGroup.Code);

    public static bool IsTradingPartyGroupId(MasterDbContext context, int? groupId)
    {
        // Null, zero or negative ids skip the query and count as no match.
        if (groupId is null or <= 0)
        {
            return false;
        }

        var code = context.LedgerAccountGroups
            .AsNoTracking()
            .Where(g => g.Id == groupId.Value)
            .Select(g => g.Code)
            .FirstOrDefault();

        return IsTradingPartyGroupCode(code);
    }

    public static bool IsCashOrBankGroupId(MasterDbContext context, int? groupId)
    {
        if (groupId is null or <= 0)
        {
            return false;
        }

        var code = context.LedgerAccountGroups
            .AsNoTracking()
            .Where(g => g.Id == groupId.Value)
            .Select(g => g.Code)
            .FirstOrDefault();

        return IsCashOrBankGroupCode(code);
    }

    /// <summary>
    /// A party with no loaded group is neither trading nor general ledger, so this test is not
    /// simply the opposite of IsTradingParty.
    /// </summary>
    public static bool IsGeneralLedgerParty(Party party) =>
        party.LedgerAccountGroup is not null && !IsTradingPartyGroupCode(party.LedgerAccountGroup.Code);

    public static void ApplyNonTradingDefaults(Party party)
    {
        party.BalanceType = BalanceType.OnAccount;
        party.OutstandingControl = OutstandingControl.None;
        party.CreditDays = 0;
        party.CreditLimit = 0;
        party.Discount1 = 0;
        party.Discount2 = 0;
        party.CategoryId = null;
        party.SalesmanId = null;
    }
}
