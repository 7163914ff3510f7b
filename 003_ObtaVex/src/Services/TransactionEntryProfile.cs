/*
 * Lists the entry screen variants for sales and purchase invoices, returns, challans and orders,
 * plus quotation, self-expiry, vouchers and stock moves. Values are implicit, so SalesInvoice is
 * zero.
 */
namespace ObtaVex.Services;

/// <summary>Transaction entry screen variants.</summary>
public enum TransactionEntryProfile
{
    SalesInvoice,
    SalesReturn,
    SalesChallan,
    SalesReturnChallan,
    SalesOrder,
    SalesQuotation,
    PurchaseInvoice,
    PurchaseReturn,
    PurchaseChallan,
    PurchaseReturnChallan,
    PurchaseOrder,
    SelfExpiryEntry,
    Receipt,
    Payment,
    Journal,
    StockAdjustment,
    StockTransfer
}
