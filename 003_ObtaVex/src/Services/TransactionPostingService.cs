/*
 * Groups the ledger posting builder and the inventory posting coordinator for transaction
 * documents and describes, per document type, how that type posts. The constructor wires both
 * helpers from the database manager and accounting engine and exposes them. GetProfile maps a
 * document type to its stock direction, whether it posts to the ledger, and its voucher type. The
 * preview methods return the builder's postings for sales, purchase and sales-return documents.
 */
using ObtaVex.Services.DocumentPosting;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Coordinates accounting ledger and stock posting for transaction documents.
/// </summary>
public sealed class TransactionPostingService
{
    private readonly InvoiceLedgerPostingBuilder _ledgerBuilder;
    private readonly InventoryPostingCoordinator _coordinator;

    public TransactionPostingService(
        IDatabaseManager databaseManager,
        IAccountingEngine accountingEngine)
    {
        // The builder gets its own SystemLedgerAccountService over the same database manager; both
        // helpers are created once per instance and shared through the properties below.
        _ledgerBuilder = new InvoiceLedgerPostingBuilder(databaseManager, new SystemLedgerAccountService(databaseManager));
        _coordinator = new InventoryPostingCoordinator(accountingEngine);
    }

    public InvoiceLedgerPostingBuilder LedgerBuilder => _ledgerBuilder;

    public InventoryPostingCoordinator Coordinator => _coordinator;

    public static TransactionPostingProfile GetProfile(ObtaVex.Models.DocumentType documentType)
    {
        // Stock direction follows the flow of goods: sales and sales challans go out, purchases
        // and purchase challans come in, credit notes come in and debit notes go out. Receipts,
        // payments, journals, account notes, purchase expenses, stock entries and stock transfers
        // post to the ledger with no stock movement here. Any other type, such as SalesOrder or
        // SalesQuotation, gets a profile that posts nothing and has a null voucher type.
        return documentType switch
        {
            ObtaVex.Models.DocumentType.SalesInvoice or ObtaVex.Models.DocumentType.SalesChallan =>
                new TransactionPostingProfile(documentType, StockMovementMode.Outward, postsLedger: true, ledgerVoucherType: "Sales"),
            ObtaVex.Models.DocumentType.PurchaseInvoice or ObtaVex.Models.DocumentType.PurchaseChallan =>
                new TransactionPostingProfile(documentType, StockMovementMode.Inward, postsLedger: true, ledgerVoucherType: "Purchase"),
            ObtaVex.Models.DocumentType.CreditNote =>
                new TransactionPostingProfile(documentType, StockMovementMode.Inward, postsLedger: true, ledgerVoucherType: "CreditNote"),
            ObtaVex.Models.DocumentType.DebitNote =>
                new TransactionPostingProfile(documentType, StockMovementMode.Outward, postsLedger: true, ledgerVoucherType: "DebitNote"),
            ObtaVex.Models.DocumentType.Receipt =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "Receipt"),
            ObtaVex.Models.DocumentType.Payment =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "Payment"),
            ObtaVex.Models.DocumentType.Journal =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "Journal"),
            ObtaVex.Models.DocumentType.AccountCreditNote =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "AccountCreditNote"),
            ObtaVex.Models.DocumentType.AccountDebitNote =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "AccountDebitNote"),
            ObtaVex.Models.DocumentType.PurchaseExpense =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "PurchaseExpense"),
            ObtaVex.Models.DocumentType.StockEntry =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "Stock"),
            ObtaVex.Models.DocumentType.StockTransfer =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: true, ledgerVoucherType: "Transfer"),
            _ =>
                new TransactionPostingProfile(documentType, StockMovementMode.None, postsLedger: false, ledgerVoucherType: null)
        };
    }

    /// <summary>
    /// Each preview passes the document straight to the builder and returns its result, with
    /// nothing added here.
    /// </summary>
    public LedgerPostingBuildResult PreviewSalesInvoice(ObtaVex.Models.SalesInvoice invoice) =>
        _ledgerBuilder.BuildSalesInvoicePostings(invoice);

    public LedgerPostingBuildResult PreviewPurchaseInvoice(ObtaVex.Models.PurchaseInvoice invoice) =>
        _ledgerBuilder.BuildPurchaseInvoicePostings(invoice);

    /// <summary>
    /// The return is supplied as a SalesInvoice in reversed shape, and isInterState is passed on to
    /// the builder unchanged.
    /// </summary>
    public LedgerPostingBuildResult PreviewSalesReturn(ObtaVex.Models.SalesInvoice reversalShape, bool isInterState) =>
        _ledgerBuilder.BuildSalesReturnPostings(reversalShape, isInterState);
}

/// <summary>
/// Immutable description of how a document type posts: all four values are set once in the
/// constructor and only read afterwards. In GetProfile, LedgerVoucherType is null exactly when
/// PostsLedger is false.
/// </summary>
public sealed class TransactionPostingProfile
{
    public TransactionPostingProfile(
        ObtaVex.Models.DocumentType documentType,
        StockMovementMode stockMode,
        bool postsLedger,
        string? ledgerVoucherType)
    {
        DocumentType = documentType;
        StockMode = stockMode;
        PostsLedger = postsLedger;
        LedgerVoucherType = ledgerVoucherType;
    }

    public ObtaVex.Models.DocumentType DocumentType { get; }

    public StockMovementMode StockMode { get; }

    public bool PostsLedger { get; }

    public string? LedgerVoucherType { get; }
}
