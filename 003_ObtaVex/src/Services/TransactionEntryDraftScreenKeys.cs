/*
 * Defines the fixed screen keys that tag drafts and name their files, and turns a key into the
 * title shown to users.
 */
namespace ObtaVex.Services;

/// <summary>
/// Stable keys for transaction draft envelopes.
/// </summary>
public static class TransactionEntryDraftScreenKeys
{
    /// <summary>
    /// The values become part of draft file names and are matched exactly by the launcher, so
    /// renaming one leaves existing drafts unreachable under the new key.
    /// </summary>
    public const string PurchaseInvoice = "PurchaseInvoice";
    public const string PurchaseChallan = "PurchaseChallan";
    public const string SalesInvoice = "SalesInvoice";
    public const string RetailSalesInvoice = "RetailSalesInvoice";
    public const string SalesChallan = "SalesChallan";
    public const string SalesOrder = "SalesOrder";
    public const string PurchaseOrder = "PurchaseOrder";
    public const string SalesQuotation = "SalesQuotation";
    public const string PurchaseReturn = "PurchaseReturn";
    public const string PurchaseReturnChallan = "PurchaseReturnChallan";
    public const string SalesReturn = "SalesReturn";
    public const string RetailSalesReturn = "RetailSalesReturn";
    public const string SalesReturnChallan = "SalesReturnChallan";
    public const string StockAdjustment = "StockAdjustment";
    public const string SelfExpiry = "SelfExpiry";

    /// <summary>
    /// Unknown keys, including empty ones, come back unchanged, so "Foo" yields Foo;
    /// RetailSalesInvoice shows as Retail Pharmacy Sale rather than a retail form of Sales Invoice.
    /// </summary>
    public static string GetDisplayTitle(string screenKey) => screenKey switch
    {
        PurchaseInvoice => "Purchase Invoice",
        PurchaseChallan => "Purchase Challan",
        SalesInvoice => "Sales Invoice",
        RetailSalesInvoice => "Retail Pharmacy Sale",
        SalesChallan => "Sales Challan",
        SalesOrder => "Sales Order",
        PurchaseOrder => "Purchase Order",
        SalesQuotation => "Sales Quotation",
        PurchaseReturn => "Purchase Return",
        PurchaseReturnChallan => "Purchase Return Challan",
        SalesReturn => "Sales Return",
        RetailSalesReturn => "Retail Sale Return",
        SalesReturnChallan => "Sales Return Challan",
        StockAdjustment => "Stock Adjustment",
        SelfExpiry => "Self Expiry",
        _ => screenKey
    };
}
