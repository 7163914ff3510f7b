/*
 * Holds the values passed between choosing accounts and showing an adjustment preview: account and
 * group entries, one row per previewed line, and a profit split built from
 * AccountAdjustmentCalculator share lines. Every member is a property and the types carry no
 * logic.
 */
using ObtaVex.Models.Enums;

namespace ObtaVex.Services;

public sealed class AccountChoice
{
    public int PartyId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string GroupName { get; init; } = string.Empty;
    public int? GroupId { get; init; }

    /// <summary>
    /// The rates and CapitalSharePercent have setters while identity fields are init-only, so rates
    /// can change on an existing instance.
    /// </summary>
    public decimal InterestRate { get; set; }
    public decimal DepreciationRate { get; set; }

    // For a capital account: the partner's share of the profit, as a percentage.
    public decimal CapitalSharePercent { get; set; }
    public bool IsFixedAsset { get; init; }
    public bool IsCapital { get; init; }
    public bool IsProfitAndLoss { get; init; }
    public AccountNature Nature { get; init; }
}

public sealed class GroupChoice
{
    public int Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public int? ParentGroupId { get; init; }
}

// What posting one line of an adjustment would do, for the preview grid.
public sealed class AdjustmentPreview
{
    public int PartyId { get; init; }
    public string AccountName { get; init; } = string.Empty;
    public string Side { get; init; } = string.Empty;
    public decimal Rate { get; init; }
    /// <summary>
    /// Kept apart like InterestResult's two sides rather than netted.
    /// </summary>
    public decimal InterestOnDebit { get; init; }
    public decimal InterestOnCredit { get; init; }
    public decimal Amount { get; init; }
    public string Note { get; init; } = string.Empty;
    public bool ReplacesPrevious { get; init; }
}

public sealed class ProfitPreview
{
    /// <summary>
    /// Starts empty rather than null, so a preview carrying an Error can still be read without a
    /// null check.
    /// </summary>
    public IReadOnlyList<AccountAdjustmentCalculator.ShareLine> Lines { get; init; }
        = Array.Empty<AccountAdjustmentCalculator.ShareLine>();
    public decimal NetProfit { get; init; }
    /// <summary>
    /// Null when the split succeeded, matching the Error part of AllocateProfit's result.
    /// </summary>
    public string? Error { get; init; }
    public bool ReplacesPrevious { get; init; }
}
