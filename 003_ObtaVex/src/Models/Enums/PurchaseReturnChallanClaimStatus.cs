namespace ObtaVex.Models.Enums;

/// <summary>
/// Tracks how much of a purchase-return challan is claimed: open, partial or full.
/// </summary>
public enum PurchaseReturnChallanClaimStatus
{
    Open = 0,
    Partial = 1,
    Full = 2
}
