namespace ObtaVex.Models;

/// <summary>
/// How a party's balance is kept: bill by bill or as one running on-account figure.
/// </summary>
public enum BalanceType
{
    BillToBill = 0,
    OnAccount = 1
}
