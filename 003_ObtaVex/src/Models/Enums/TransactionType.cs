namespace ObtaVex.Models.Enums;

/// <summary>
/// Tells apart sale, sale return, purchase and purchase return transactions.
/// </summary>
public enum TransactionType
{
    Sale = 0,
    SaleReturn = 1,
    Purchase = 2,
    PurchaseReturn = 3
}
