/*
 * Derives how much of a party's ledger net pending bills leave uncovered.
 */
namespace ObtaVex.Services;

public sealed record PartyAccountReconciliation(decimal LedgerNet, decimal BillPending)
{
    public decimal OnAccountAndOtherDifference => LedgerNet - BillPending;
}
