namespace ObtaVex.Models.Enums;

/// <summary>
/// Selects a balance sheet, a profit and loss account or a trading account; numbering starts at
/// one.
/// </summary>
public enum FinancialStatementType
{
        BalanceSheet = 1,
        ProfitAndLoss = 2,
        TradingAccount = 3
}
