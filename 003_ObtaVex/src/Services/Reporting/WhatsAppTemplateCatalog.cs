/*
 * Maps a bill screen key or a report key to the name of the WhatsApp template used for it, with a
 * generic template for anything unlisted.
 */
namespace ObtaVex.Services.Reporting;

public static class WhatsAppTemplateCatalog
{
    /// <summary>
    /// Keys must match exactly, including case. Any other key, null included, gets
    /// "obtavex_document_v2".
    /// </summary>
    public static string ForBill(string screenKey)
        => screenKey switch
        {
            "SalesInvoice" => "obtavex_sale_bill_v3",
            "RetailSalesInvoice" => "obtavex_retail_sale_bill_v2",
            "SalesReturn" => "obtavex_credit_note_v2",
            "RetailSalesReturn" => "obtavex_retail_credit_note_v2",
            "PurchaseReturn" => "obtavex_debit_note_v2",
            "SalesOrder" => "obtavex_sales_order_v2",
            "SalesQuotation" => "obtavex_sale_quotation_v3",
            "SalesChallan" => "obtavex_delivery_challan_v2",
            "PurchaseOrder" => "obtavex_purchase_order_v2",
            "Receipt" => "obtavex_receipt_voucher_v2",
            "Payment" => "obtavex_payment_voucher_v2",
            _ => "obtavex_document_v2"
        };

    /// <summary>
    /// Unlike ForBill, "Ledger" matches in any case. Keys accepted by ReportKeys.IsOutstanding get
    /// the outstanding-statement template.
    /// </summary>
    public static string ForReport(string reportKey)
        => string.Equals(reportKey, "Ledger", StringComparison.OrdinalIgnoreCase)
            ? "obtavex_party_ledger_v2"
            : ObtaVex.Services.ReportKeys.IsOutstanding(reportKey)
                ? "obtavex_outstanding_statement_v2"
                : "obtavex_report_v2";
}
