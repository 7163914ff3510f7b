namespace ObtaVex.Services.Interfaces;

/// <summary>
/// Sales-side entry profiles use <see cref="SalesOrReturn" />; purchase-side use <see cref="Purchase" />.
/// </summary>
public enum EntryHistoryContext
{
    SalesOrReturn = 0,
    Purchase = 1
}
