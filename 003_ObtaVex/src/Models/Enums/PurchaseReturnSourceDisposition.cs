namespace ObtaVex.Models.Enums;

/// <summary>
/// Says where returned purchase stock comes from: a genuine return, the customer RTS pool, the
/// self-expiry pool, or manual with no stock.
/// </summary>
public enum PurchaseReturnSourceDisposition
{
    GenuinePurchaseReturn = 0,
    FromCustomerRtsPool = 1,
    FromSelfExpiryPool = 2,
    ManualNoStock = 3
}
