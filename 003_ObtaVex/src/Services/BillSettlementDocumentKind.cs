/*
 * Names the kind of document that settled a bill; None is zero and the default.
 */
namespace ObtaVex.Services;

public enum BillSettlementDocumentKind
{
    None,
    Receipt,
    Payment,
    CreditNote,
    DebitNote
}
