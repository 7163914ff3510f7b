/*
 * Lists the transaction kinds that bulk delete previews and bulk deletes can target.
 */
namespace ObtaVex.Services;

public enum BulkTransactionKind
{
        SalesInvoice,
        PurchaseInvoice,
        CreditNote,
        DebitNote,
        ReceiptVoucher,
        PaymentVoucher
}
