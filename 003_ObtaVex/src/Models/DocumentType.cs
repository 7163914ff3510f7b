namespace ObtaVex.Models;

/// <summary>
/// Kind of document a series numbers. Stored as an integer; report SQL reads sales invoice
/// series as DocumentType = 1.
/// </summary>
public enum DocumentType
{
    SalesInvoice = 1,
    CreditNote = 2,
    SalesChallan = 3,
    SalesReturnChallan = 4,
    SalesOrder = 5,
    SalesQuotation = 6,
    PurchaseInvoice = 7,
    DebitNote = 8,
    PurchaseChallan = 9,
    PurchaseReturnChallan = 10,
    PurchaseOrder = 11,
    ExpiryReturn = 12,
    SelfExpiryWriteOff = 13,
    Receipt = 14,
    Payment = 15,
    Journal = 16,
    AccountCreditNote = 17,
    AccountDebitNote = 18,
    PurchaseExpense = 19,
    StockEntry = 20,
    StockTransfer = 21,
    BankDepositSlip = 22,
    AdvanceChequeReceived = 23,
    AdvanceChequeGiven = 24,
    SchemeClaim = 25
}
