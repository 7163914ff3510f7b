namespace ObtaVex.Models.DTOs;

/// <summary>
/// Profit and loss account for a period: expense (debit) and income (credit) heads.
/// </summary>
public class ProfitLossReportData
{
    public string ClosingStockBasis { get; set; } = string.Empty;
    public decimal ClosingStockValue { get; set; }
    public List<ProfitLossEntry> ExpenseEntries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal GrossProfitOrLoss { get; set; }
    public List<FinalAccountGroup> Groups { get; set; } = new();
    public List<ProfitLossEntry> IncomeEntries { get; set; } = new();
    public decimal NetProfitOrLoss { get; set; }
    public decimal OpeningStockValue { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime ToDate { get; set; }
    public decimal TotalExpenses { get; set; }
    public decimal TotalIncome { get; set; }
}

/// <summary>
/// One account or group line of the profit and loss account.
/// </summary>
public class ProfitLossEntry
{
    public string AccountCode { get; set; } = string.Empty;
    public int AccountGroupId { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public bool IsGroupSummary { get; set; }
    public bool IsSynthetic { get; set; }
    public bool IsTotal { get; set; }
    public string Section { get; set; } = string.Empty;
    public string Side { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>
/// Balance sheet as on a date: liabilities and assets.
/// </summary>
public class BalanceSheetReportData
{
    public DateTime AsOfDate { get; set; }
    public List<BalanceSheetEntry> Assets { get; set; } = new();
    public string ClosingStockBasis { get; set; } = string.Empty;
    public decimal ClosingStockValue { get; set; }
    public decimal CurrentProfitOrLoss { get; set; }
    public decimal Difference { get; set; }
    public List<FinalAccountGroup> Groups { get; set; } = new();
    public List<BalanceSheetEntry> Liabilities { get; set; } = new();
    public decimal TotalAssets { get; set; }
    public decimal TotalLiabilities { get; set; }
}

/// <summary>
/// One account or group line of the balance sheet.
/// </summary>
public class BalanceSheetEntry
{
    public string AccountCode { get; set; } = string.Empty;
    public int AccountGroupId { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public bool IsGroupSummary { get; set; }
    public bool IsSynthetic { get; set; }
    public bool IsTotal { get; set; }
    public string Side { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>
/// Trial balance with opening, period and closing columns.
/// </summary>
public class TrialBalanceReportData
{
    public DateTime AsOfDate { get; set; }
    public decimal ClosingDifference { get; set; }
    public string ClosingStockBasis { get; set; } = string.Empty;
    public decimal ClosingStockValue { get; set; }
    public List<TrialBalanceEntry> Entries { get; set; } = new();
    public DateTime FromDate { get; set; }
    public decimal OpeningDifference { get; set; }
    public decimal PeriodDifference { get; set; }
    public int ReconciliationIssueCount { get; set; }
    public DateTime ToDate { get; set; }
    public decimal TotalClosingCredit { get; set; }
    public decimal TotalClosingDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal TotalDebit { get; set; }
    public decimal TotalOpeningCredit { get; set; }
    public decimal TotalOpeningDebit { get; set; }
    public decimal TotalPeriodCredit { get; set; }
    public decimal TotalPeriodDebit { get; set; }
}

/// <summary>
/// One account line of the trial balance.
/// </summary>
public class TrialBalanceEntry
{
    public int AccountGroupId { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public decimal ClosingCredit { get; set; }
    public decimal ClosingDebit { get; set; }
    public decimal CreditBalance { get; set; }
    public decimal DebitBalance { get; set; }
    public string DiagnosticMessage { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public bool IsDiagnostic { get; set; }
    public bool IsGroupSummary { get; set; }
    public bool IsSynthetic { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal OpeningDebit { get; set; }
    public decimal PeriodCredit { get; set; }
    public decimal PeriodDebit { get; set; }
    public int VoucherId { get; set; }
    public string VoucherNo { get; set; } = string.Empty;
    public string VoucherType { get; set; } = string.Empty;
}

/// <summary>
/// An account group head shown on one side of a final account.
/// </summary>
public class FinalAccountGroup
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int? ParentId { get; set; }
    public string Side { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

/// <summary>
/// A final account (P&L or balance sheet) kept as groups and lines, with the heads expanded on each side.
/// </summary>
public class FinalAccountHierarchy
{
    public IReadOnlyList<BalanceSheetEntry> Assets { get; set; } = new List<BalanceSheetEntry>();
    public IReadOnlyList<ProfitLossEntry> Credit { get; set; } = new List<ProfitLossEntry>();
    public IReadOnlyList<ProfitLossEntry> Debit { get; set; } = new List<ProfitLossEntry>();
    public HashSet<int> ExpandedLeftGroupIds { get; } = new();
    public HashSet<int> ExpandedRightGroupIds { get; } = new();
    public IReadOnlyList<FinalAccountGroup> Groups { get; set; } = new List<FinalAccountGroup>();
    public bool IsBalanceSheet { get; set; }
    public IReadOnlyList<BalanceSheetEntry> Liabilities { get; set; } = new List<BalanceSheetEntry>();
    public bool ShowZeroHeads { get; set; }

    /// <summary>
    /// Expands every group head of one side, or collapses them all.
    /// </summary>
    public void SetSideExpanded(bool right, bool expanded)
    {
        var set = right ? ExpandedRightGroupIds : ExpandedLeftGroupIds;
        set.Clear();
        if (!expanded) return;
        var side = right ? (IsBalanceSheet ? "Assets" : "Credit") : (IsBalanceSheet ? "Liabilities" : "Debit");
        foreach (var group in Groups.Where(g => g.Side == side))
            set.Add(group.Id);
    }
}

/// <summary>
/// One printed row of a T-form final account: a left and a right line side by side.
/// </summary>
public class FinalAccountTFormRow
{
    public bool IsGroupHeader { get; set; }
    public bool IsSectionHeader { get; set; }
    public bool IsTotalRow { get; set; }
    public decimal? LeftAmount { get; set; }
    public int LeftGroupId { get; set; }
    public bool LeftIsGroup { get; set; }
    public string LeftParticulars { get; set; } = string.Empty;
    public object? LeftSource { get; set; }
    public decimal? RightAmount { get; set; }
    public int RightGroupId { get; set; }
    public bool RightIsGroup { get; set; }
    public string RightParticulars { get; set; } = string.Empty;
    public object? RightSource { get; set; }
}
