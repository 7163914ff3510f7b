using ObtaVex.Data;
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>Selected or highlighted account row with debtor/creditor balance.</summary>
public sealed class AccountPickerRow
{
    public int Id { get; init; }
    public string AccountType { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public decimal ClosingBalance { get; init; }
    /// <summary>
    /// Party backing this row, if any.
    /// </summary>
    public Party? Source { get; init; }
}

/// <summary>Result of the account picker dialog.</summary>
public sealed class AccountPickerResult
{
    public Party? Party { get; init; }
    public bool IsParty => Party != null;
    public string DisplayName => Party?.Name ?? string.Empty;
    public int? PartyId => Party?.Id;
}

/// <summary>Maps account picker selection to party edit screens.</summary>
public static class AccountMasterHelp
{
    /// <summary>
    /// Returns null when the dialog yields no pick. If both IDs are given, the party ID takes
    /// precedence.
    /// </summary>
    public static AccountPickerResult? PickPartyOrLedger(MasterDbContext context,
        string? initialSearchText = null, int? initialPartyId = null, int? initialLedgerAccountId = null,
        string settingsKey = "AccountPicker")
    {
        // Ledger account IDs are no longer distinct from party IDs — all masters are parties.
        // Keep the parameter for API compat; treat either as initialPartyId.
        var id = initialPartyId ?? initialLedgerAccountId;
        return PartyMasterHelp.PickAccount(context, initialSearchText, id, settingsKey);
    }

    /// <summary>
    /// Master edit key: account picks always go to the Party editor
    /// (all masters are parties).
    /// </summary>
    internal static string ResolveMasterEditKey(object? selectedOrHighlighted)
    {
        // Both branches return "Party", so every input, including null, maps to the Party editor.
        if (selectedOrHighlighted is AccountPickerRow || selectedOrHighlighted is Party) return "Party";
        return "Party";
    }
}
