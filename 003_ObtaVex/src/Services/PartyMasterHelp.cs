using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Party help dialogs used outside the transaction headers: any party, any account (all ledgers
/// are parties), or only cash and bank accounts. Each returns null when the dialog is cancelled.
/// </summary>
public static class PartyMasterHelp
{
    public static Party? Pick(
        MasterDbContext context,
        string? initialSearchText = null,
        int? initialPartyId = null,
        string settingsKey = "Party",
        bool includeInactive = false,
        bool sundryCreditorsOnly = false)
    {
        var selection = new MasterSelectionService(context, new ThemeService());
        return selection.ShowEntityHelp<Party>(
            "Select Party",
            query => PartyListQueryHelper.BuildHelpQuery(query, !includeInactive, initialPartyId, sundryCreditorsOnly),
            initialSearchText,
            initialPartyId,
            settingsKey,
            masterEditKey: "Party",
            includes: PartyListQueryHelper.HelpIncludes);
    }

    public static AccountPickerResult? PickAccount(
        MasterDbContext context,
        string? initialSearchText = null,
        int? initialPartyId = null,
        string settingsKey = "AccountPicker")
    {
        var party = Pick(context, initialSearchText, initialPartyId, settingsKey);
        return party == null ? null : new AccountPickerResult { Party = party };
    }

    /// <summary>Cash-in-hand and bank accounts only (the groups and accounts CashBankAccountHelper names).</summary>
    public static Party? PickCashBank(MasterDbContext context, string? initialSearchText = null, int? initialPartyId = null)
    {
        var cashBankIds = CashBankAccountHelper.GetCashAndBankPartyIds(context);
        var selection = new MasterSelectionService(context, new ThemeService());
        return selection.ShowEntityHelp<Party>(
            "Select Cash / Bank Account",
            query => PartyListQueryHelper.BuildHelpQuery(query, true, initialPartyId).Where(p => cashBankIds.Contains(p.Id)),
            initialSearchText,
            initialPartyId,
            "CashBankAccount",
            masterEditKey: "Party",
            includes: PartyListQueryHelper.HelpIncludes);
    }
}
