/*
 * Chooses the item history to show: sales to this party, sales to all, or purchase detail.
 */
namespace ObtaVex.Services;

public enum ItemHistoryLookupMode
{
    SaleToParty,
    SaleToAll,
    PurchaseDetail
}
