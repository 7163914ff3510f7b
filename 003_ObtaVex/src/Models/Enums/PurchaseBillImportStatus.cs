namespace ObtaVex.Models.Enums;

/// <summary>
/// Lists the stages of an imported purchase bill, from imported and extracting through review and
/// mapping to transferred, rejected or failed.
/// </summary>
public enum PurchaseBillImportStatus
{
    Imported = 0,
    Extracting = 1,
    NeedsReview = 2,
    NeedsMapping = 3,
    ReadyForPurchase = 4,
    InPurchaseEntry = 5,
    Transferred = 6,
    Rejected = 7,
    Failed = 8
}
