/*
 * Names the document kinds a party status view can refer to, from invoices, returns and challans
 * to vouchers, notes and purchase expense. None is zero.
 */
namespace ObtaVex.Services;

public enum PartyStatusDocumentKind
{
    None,
    SalesInvoice,
    PurchaseInvoice,
    SalesReturn,
    PurchaseReturn,
    SalesChallan,
    PurchaseChallan,
    SalesReturnChallan,
    PurchaseReturnChallan,
    ReceiptVoucher,
    PaymentVoucher,
    AccountCreditNote,
    AccountDebitNote,
    PurchaseExpense
}
