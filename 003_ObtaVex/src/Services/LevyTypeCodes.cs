/*
 * Holds the string codes for levy types: bill discount, freight, TCS, TDS, customer and supplier
 * credit and debit notes, and adjustment. Each code is upper-case and uses underscores.
 */
namespace ObtaVex.Services;

public static class LevyTypeCodes
{
    public const string BillDiscount = "BILL_DISC";
    public const string Freight      = "FREIGHT";
    public const string Tcs          = "TCS";
    public const string Tds          = "TDS";
    public const string CreditNote   = "CREDIT_NOTE";
    public const string DebitNote    = "DEBIT_NOTE";
    public const string SupplierCreditNote = "SUPPLIER_CREDIT_NOTE";
    public const string SupplierDebitNote  = "SUPPLIER_DEBIT_NOTE";
    public const string Adjustment   = "ADJ";
}
