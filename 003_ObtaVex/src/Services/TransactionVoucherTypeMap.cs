using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Translation between the document model's <see cref="DocumentType"/> enum
/// and the ledger's own string vocabulary ("Sales"/"Purchase"/"CreditNote"/
/// "DebitNote"/"Receipt"/"Payment"/"Journal"/"AccountCreditNote"/
/// "AccountDebitNote").
///
/// A document row ID and an <c>AccountVouchers</c> row ID live in two
/// different ID spaces; this map is what links a ledger voucher type back to
/// the document type it was posted from, so a ledger row can be opened as
/// the right document instead of treating one ID as the other.
/// </summary>
public static class TransactionVoucherTypeMap
{
    /// <summary>
    /// Only these nine document types post a ledger voucher. For any other type the result is null,
    /// so callers must handle that. Keep this map and FromLedgerVoucherType exact inverses of each
    /// other.
    /// </summary>
    public static string? ToLedgerVoucherType(DocumentType documentType) => documentType switch
    {
        DocumentType.SalesInvoice => "Sales",
        DocumentType.PurchaseInvoice => "Purchase",
        DocumentType.CreditNote => "CreditNote",
        DocumentType.DebitNote => "DebitNote",
        // Voucher rows (ReceiptVouchers/PaymentVouchers/JournalVouchers) and
        // the account credit/debit notes write a matching AccountVouchers row.
        DocumentType.Receipt => "Receipt",
        DocumentType.Payment => "Payment",
        DocumentType.Journal => "Journal",
        DocumentType.AccountCreditNote => "AccountCreditNote",
        DocumentType.AccountDebitNote => "AccountDebitNote",
        _ => null,
    };

    /// <summary>
    /// Matching is exact and case-sensitive. A null or unknown string gives null, not an exception.
    /// </summary>
    public static DocumentType? FromLedgerVoucherType(string? voucherType) => voucherType switch
    {
        "Sales" => DocumentType.SalesInvoice,
        "Purchase" => DocumentType.PurchaseInvoice,
        "CreditNote" => DocumentType.CreditNote,
        "DebitNote" => DocumentType.DebitNote,
        "Receipt" => DocumentType.Receipt,
        "Payment" => DocumentType.Payment,
        "Journal" => DocumentType.Journal,
        "AccountCreditNote" => DocumentType.AccountCreditNote,
        "AccountDebitNote" => DocumentType.AccountDebitNote,
        _ => null,
    };
}
