namespace ObtaVex.Models;

/// <summary>
/// Which product rate a party or document line is priced at.
/// </summary>
public enum RateType
{
    SaleRate1 = 0,
    SaleRate2 = 1,
    SaleRate3 = 2,
    SaleRate4 = 3,
    Mrp = 4,
    PurchaseRate = 5,
    EffectivePurchaseRate = 6,
    NetPurchaseRate = 7
}
