/*
 * Records why a cheque exists: against bills, as an advance, on account, or as blank security.
 */
namespace ObtaVex.Models.Enums;

public enum ChequePurpose
{
    AgainstBills = 0,
    Advance = 1,
    OnAccount = 2,
    BlankSecurity = 3
}
