namespace ObtaVex.Models.DTOs;

/// <summary>
/// Chooses which trade documents feed a report: bills, bills plus pending challans, or challans
/// only.
/// </summary>
public enum TradeDocuments
{
        Bills,
        BillsAndPendingChallans,
        ChallansOnly
}
