namespace ObtaVex.Models.Enums;

/// <summary>
/// Gives preset date ranges for transaction lists; TwoMonths comes after Custom, so its value is
/// five.
/// </summary>
public enum TransactionListDateFilterPreset
{
    Today,
    Last10Days,
    MonthToDate,
    YearToDate,
    Custom,
    TwoMonths
}
