/*
 * Maps each transaction entry screen key to a display label, an entry profile and the document
 * type that screen produces, all in one fixed list. Lookups compare keys without regard to case.
 * Find returns null for an unknown key, while ResolveProfile throws instead. Several screens share
 * a profile and document type: the retail sale and retail return screens reuse the sales invoice
 * and sales return profiles and differ from those screens only by key and label.
 */
using ObtaVex.Models;

namespace ObtaVex.Services;

/// <summary>
/// Lists all transaction entry screens with their entry profile and linked document type.
/// </summary>
public static class TransactionEntryScreenRegistry
{
    /// <summary>
    /// These strings are the Key values stored in the definitions below, so changing one changes
    /// what Find matches for that screen. Each value is spelled the same as its constant name.
    /// </summary>
    public const string SalesInvoice = "SalesInvoice";
    public const string RetailSalesInvoice = "RetailSalesInvoice";
    public const string SalesReturn = "SalesReturn";
    public const string RetailSalesReturn = "RetailSalesReturn";
    public const string SalesChallan = "SalesChallan";
    public const string SalesReturnChallan = "SalesReturnChallan";
    public const string SalesOrder = "SalesOrder";
    public const string SalesQuotation = "SalesQuotation";
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string PurchaseReturn = "PurchaseReturn";
    public const string PurchaseChallan = "PurchaseChallan";
    public const string PurchaseReturnChallan = "PurchaseReturnChallan";
    public const string PurchaseOrder = "PurchaseOrder";
    public const string SelfExpiryEntry = "SelfExpiryEntry";
    public const string Receipt = "Receipt";
    public const string Payment = "Payment";
    public const string Journal = "Journal";
    public const string StockAdjustment = "StockAdjustment";
    public const string StockTransfer = "StockTransfer";

    /// <summary>
    /// There are nineteen definitions, one for each key constant above. The return screens link to
    /// CreditNote or DebitNote rather than to a document type of their own name. SelfExpiryEntry
    /// links to SelfExpiryWriteOff and StockAdjustment links to StockEntry.
    /// </summary>
    public static IReadOnlyList<TransactionEntryScreenDefinition> All { get; } =
    [
        new() { Key = SalesInvoice, Label = "Sales Invoice", Profile = TransactionEntryProfile.SalesInvoice, LinkedDocumentType = DocumentType.SalesInvoice },
        new() { Key = RetailSalesInvoice, Label = "Retail Pharmacy Sale", Profile = TransactionEntryProfile.SalesInvoice, LinkedDocumentType = DocumentType.SalesInvoice },
        new() { Key = SalesReturn, Label = "Sales Return (Credit Note)", Profile = TransactionEntryProfile.SalesReturn, LinkedDocumentType = DocumentType.CreditNote },
        new() { Key = RetailSalesReturn, Label = "Retail Sale Return", Profile = TransactionEntryProfile.SalesReturn, LinkedDocumentType = DocumentType.CreditNote },
        new() { Key = SalesChallan, Label = "Sales Challan", Profile = TransactionEntryProfile.SalesChallan, LinkedDocumentType = DocumentType.SalesChallan },
        new() { Key = SalesReturnChallan, Label = "Sales Return Challan", Profile = TransactionEntryProfile.SalesReturnChallan, LinkedDocumentType = DocumentType.SalesReturnChallan },
        new() { Key = SalesOrder, Label = "Sales Order", Profile = TransactionEntryProfile.SalesOrder, LinkedDocumentType = DocumentType.SalesOrder },
        new() { Key = SalesQuotation, Label = "Sales Quotation", Profile = TransactionEntryProfile.SalesQuotation, LinkedDocumentType = DocumentType.SalesQuotation },
        new() { Key = PurchaseInvoice, Label = "Purchase Invoice", Profile = TransactionEntryProfile.PurchaseInvoice, LinkedDocumentType = DocumentType.PurchaseInvoice },
        new() { Key = PurchaseReturn, Label = "Purchase Return (Debit Note)", Profile = TransactionEntryProfile.PurchaseReturn, LinkedDocumentType = DocumentType.DebitNote },
        new() { Key = PurchaseChallan, Label = "Purchase Challan", Profile = TransactionEntryProfile.PurchaseChallan, LinkedDocumentType = DocumentType.PurchaseChallan },
        new() { Key = PurchaseReturnChallan, Label = "Purchase Return Challan", Profile = TransactionEntryProfile.PurchaseReturnChallan, LinkedDocumentType = DocumentType.PurchaseReturnChallan },
        new() { Key = PurchaseOrder, Label = "Purchase Order", Profile = TransactionEntryProfile.PurchaseOrder, LinkedDocumentType = DocumentType.PurchaseOrder },
        new() { Key = SelfExpiryEntry, Label = "Self Expiry / Breakage", Profile = TransactionEntryProfile.SelfExpiryEntry, LinkedDocumentType = DocumentType.SelfExpiryWriteOff },
        new() { Key = Receipt, Label = "Receipt Voucher", Profile = TransactionEntryProfile.Receipt, LinkedDocumentType = DocumentType.Receipt },
        new() { Key = Payment, Label = "Payment Voucher", Profile = TransactionEntryProfile.Payment, LinkedDocumentType = DocumentType.Payment },
        new() { Key = Journal, Label = "Journal Voucher", Profile = TransactionEntryProfile.Journal, LinkedDocumentType = DocumentType.Journal },
        new() { Key = StockAdjustment, Label = "Stock Adjustment", Profile = TransactionEntryProfile.StockAdjustment, LinkedDocumentType = DocumentType.StockEntry },
        new() { Key = StockTransfer, Label = "Stock Transfer", Profile = TransactionEntryProfile.StockTransfer, LinkedDocumentType = DocumentType.StockTransfer }
    ];

    /// <summary>
    /// Does a linear search over All with an ordinal, case-insensitive match, so "salesinvoice"
    /// finds the SalesInvoice entry. It returns null when nothing matches, and a null key also
    /// matches nothing. The settings service uses this null result to decide whether a screen gets
    /// catalog-merged field lists.
    /// </summary>
    public static TransactionEntryScreenDefinition? Find(string screenKey) =>
        All.FirstOrDefault(s => string.Equals(s.Key, screenKey, StringComparison.OrdinalIgnoreCase));

    public static TransactionEntryProfile ResolveProfile(string screenKey)
    {
        // An unregistered key raises ArgumentOutOfRangeException carrying the offending key, so
        // callers never receive a default profile for a mistyped screen.
        var definition = Find(screenKey)
            ?? throw new ArgumentOutOfRangeException(nameof(screenKey), screenKey, "Unknown transaction entry screen.");
        return definition.Profile;
    }
}
