using ObtaVex.Models;

namespace ObtaVex.Services.Interfaces;

public interface IAccountingEngine
{
    /// <summary>
    /// Post methods write ledger entries; Reverse methods remove a document's entries before it is
    /// edited or deleted.
    /// </summary>
    Task PostSalesEntries(SalesInvoice invoice);
    Task PostPurchaseEntries(PurchaseInvoice invoice);
    Task PostReceiptEntries(ReceiptVoucher voucher);
    Task PostPaymentEntries(PaymentVoucher voucher);
    Task PostJournalEntries(JournalVoucher voucher);
    Task ReverseSalesEntries(SalesInvoice invoice);
    Task ReversePurchaseEntries(PurchaseInvoice invoice);
    /// <summary>
    /// Recomputes a party's stored balance from postings.
    /// </summary>
    Task UpdatePartyBalance(int partyId);
    Task UpdatePartyBalances(IEnumerable<int> partyIds);
    Task RecalculateAllPartyBalances();
    /// <summary>
    /// Moves closing balances of one financial year into the opening of the next.
    /// </summary>
    Task CarryForwardBalances(int fromYearStart, int fromYearEnd, int toYearStart, int toYearEnd);
    Task<decimal> GetPartyOutstanding(int partyId);
    /// <summary>
    /// Matches payments against a party's bills using the given allocations.
    /// </summary>
    Task AllocateBills(int partyId, List<BillAllocation> allocations);
    /// <summary>Deletes and rebuilds all SalesInvoice ledger postings from the current sales register.</summary>
    Task<int> RepostAllSalesLedgerPostingsAsync();

    /// <summary>
    /// Reposts ledger + stock for every unlocked Sales / Purchase / Sales- and Purchase-Return invoice,
    /// regardless of how the ledger is currently arranged. Repairs older databases and imports that were
    /// saved with different effective flags than the current posting engine expects.
    /// </summary>
    Task<int> RepostAllInvoiceLedgerPostingsAsync(IProgress<string>? progress = null);

    /// <summary>
    /// Account notes and expense vouchers each have a post method and a matching reverse method.
    /// </summary>
    Task PostAccountCreditNoteEntriesAsync(AccountCreditNote note);
    Task PostAccountDebitNoteEntriesAsync(AccountDebitNote note);
    Task PostPurchaseExpenseVoucherEntriesAsync(PurchaseExpenseVoucher voucher);
    Task ReverseAccountCreditNoteEntriesAsync(AccountCreditNote note);
    Task ReverseAccountDebitNoteEntriesAsync(AccountDebitNote note);
    Task ReversePurchaseExpenseVoucherEntriesAsync(PurchaseExpenseVoucher voucher);
}
