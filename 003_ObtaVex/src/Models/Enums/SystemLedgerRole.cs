namespace ObtaVex.Models.Enums;

/// <summary>
/// Names the fixed ledger roles that ISystemLedgerAccountService maps to parties: sales, purchase,
/// GST parts, rounding, discounts, returns, notes, cash, bank, freight, TCS and adjustment.
/// Numbering starts at one, so the default zero is no role.
/// </summary>
public enum SystemLedgerRole
{
        SalesAccount = 1,
        PurchaseAccount = 2,
        CgstAccount = 3,
        SgstAccount = 4,
        IgstAccount = 5,
        RoundingAccount = 6,
        DiscountReceivedAccount = 7,
        DiscountGivenAccount = 8,
        SalesReturnAccount = 9,
        PurchaseReturnAccount = 10,
        DebitNoteAccount = 11,
        CreditNoteAccount = 12,
        CashAccount = 13,
        BankAccount = 14,
        FreightChargesAccount = 15,
        TcsPayableAccount = 16,
        TcsReceivableAccount = 17,
        AdjustmentAccount = 18,
        SupplierCreditNoteAccount = 19,
        SupplierDebitNoteAccount = 20
}
