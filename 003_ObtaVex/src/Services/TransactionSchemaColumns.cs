using System.Data.Common;
using System.Linq;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>
/// Authoritative column list for every Transaction child table. Shared by
/// <see cref="TransactionSchemaUpgradeService"/> (which creates the columns on
/// a compiled DB) and <see cref="AppSchemaVerificationService"/> (which
/// verifies them). Keeping the two as one list prevents the verifier from
/// flagging a column the creator no longer makes, or vice versa.
/// </summary>
internal static class TransactionSchemaColumns
{
    /// <summary>
    /// Columns every document header table gets. Each Type string is the SQL column definition as
    /// written; the NOT NULL ones carry a DEFAULT so that adding them to a table that already has
    /// rows still gives every row a value.
    /// </summary>
    internal static readonly (string Name, string Type)[] HeaderColumns =
    [
        ("SalesmanId", "INTEGER"),
        ("TransportId", "INTEGER"),
        ("DispatchThrough", "TEXT"),
        ("OrderedBy", "TEXT"),
        ("PartyBillNo", "TEXT"),
        ("PartyBillDate", "TEXT"),
        ("DueDate", "TEXT"),
        ("OrderNo", "TEXT"),
        ("OrderDate", "TEXT"),
        ("ChallanNo", "TEXT"),
        ("ChallanDate", "TEXT"),
        ("Remark1", "TEXT"),
        ("Remark2", "TEXT"),
        ("RoundingAmount", "REAL NOT NULL DEFAULT 0"),
        ("FooterDiscount", "REAL NOT NULL DEFAULT 0"),
        ("OtherCharges", "REAL NOT NULL DEFAULT 0"),
        ("OtherChargesGst", "REAL NOT NULL DEFAULT 0"),
        ("TcsTds", "REAL NOT NULL DEFAULT 0"),
        ("Adjustment", "REAL NOT NULL DEFAULT 0"),
        ("IsInterState", "BOOLEAN NOT NULL DEFAULT false"),
        ("ModifiedDate", "TEXT"),
        ("Irn", "TEXT"),
        ("AckNo", "TEXT"),
        ("AckDate", "TEXT"),
        ("EwayBillNo", "TEXT"),
        ("EwayBillDate", "TEXT"),
        ("EwayValidUpto", "TEXT"),
        ("EInvoiceStatus", "TEXT"),
        ("EwayBillStatus", "TEXT"),
        ("EwayTransactionType", "INTEGER NOT NULL DEFAULT 1"),
        ("EwaySubSupplyType", "TEXT"),
        ("EwaySubSupplyDescription", "TEXT"),
        ("EwayTransporterId", "TEXT"),
        ("EwayTransporterName", "TEXT"),
        ("EwayTransportMode", "TEXT"),
        ("EwayDistanceKm", "INTEGER NOT NULL DEFAULT 0"),
        ("EwayTransportDocumentNo", "TEXT"),
        ("EwayTransportDocumentDate", "TEXT"),
        ("EwayVehicleNo", "TEXT"),
        ("EwayVehicleType", "TEXT"),
        ("EwayShipToGstin", "TEXT"),
        // Stamped at save from the Bill-to / Ship-to theme — no separate
        // EInvoice dialog. A non-empty EwayShipToGstin is what makes
        // EInvoiceService.BuildRequest switch DispDtls onto the Ship-to branch;
        // the trade name/address/place/pincode/state it emits come from these.
        ("EwayShipToTradeName", "TEXT"),
        ("EwayShipToAddress1", "TEXT"),
        ("EwayShipToAddress2", "TEXT"),
        ("EwayShipToPlace", "TEXT"),
        ("EwayShipToPincode", "INTEGER"),
        ("EwayShipToStateCode", "INTEGER"),
        ("EwayLastError", "TEXT"),
        ("EInvoiceSignedQr", "TEXT"),
        ("EInvoiceSignedInvoice", "TEXT"),
        ("EInvoiceCancelReason", "TEXT"),
        // Denormalized count of the document's lines, maintained by
        // RecalculateHeaderTotalsAsync. Lets the transaction grid show Items
        // without a correlated COUNT(*) per row. As its own nullable column it
        // could drift out of sync with the lines; a non-nullable default-0
        // column recomputed on every line save cannot.
        ("ItemCount", "INTEGER NOT NULL DEFAULT 0"),
    ];

    /// <summary>
    /// Columns every table in LineTables gets. ConversionFactor defaults to 1 rather than 0, so a
    /// line saved before the column existed reads as one unit per unit instead of zeroing a
    /// quantity it multiplies.
    /// </summary>
    internal static readonly (string Name, string Type)[] LineColumns =
    [
        ("LineNo", "INTEGER NOT NULL DEFAULT 0"),
        ("HSNCode", "TEXT"),
        ("TaxId", "INTEGER"),
        ("CgstAmount", "REAL NOT NULL DEFAULT 0"),
        ("SgstAmount", "REAL NOT NULL DEFAULT 0"),
        ("IgstAmount", "REAL NOT NULL DEFAULT 0"),
        ("CessRate", "REAL NOT NULL DEFAULT 0"),
        ("CessAmount", "REAL NOT NULL DEFAULT 0"),
        ("SchemeQty", "REAL NOT NULL DEFAULT 0"),
        ("SchemeFreeQty", "REAL NOT NULL DEFAULT 0"),
        ("Ptr", "REAL NOT NULL DEFAULT 0"),
        ("ConversionFactor", "NUMERIC(18,6) NOT NULL DEFAULT 1"),
        ("SourceDocumentId", "INTEGER"),
        ("SourceItemId", "INTEGER"),
        ("IsReturnLine", "INTEGER NOT NULL DEFAULT 0"),
        ("SourceChallanNo", "TEXT"),
        ("SourceChallanDate", "TEXT"),
        ("WarehouseId", "INTEGER"),
        ("LineRemark", "TEXT"),
        // SCHEME per-line fields (SchemeUseArchitectureDesign.md §5.3/§6).
        // SchemeApplicationMode: 0 None, 1 STD (line), 2 AMT and 3 REC (header).
        ("SchemeApplicationMode", "INTEGER NOT NULL DEFAULT 0"),
        ("IsSchemeClaim", "INTEGER NOT NULL DEFAULT 0"),
        ("SchemeDiscountAmount", "REAL NOT NULL DEFAULT 0"),
        ("ClaimFreeQty", "REAL NOT NULL DEFAULT 0"),
        ("SchemeDespatchFreeQty", "REAL NOT NULL DEFAULT 0"),
        // Discount 1–4 chain the same four scheme-Discount columns Mst_Item
        // exposes. Discount1 stays on the legacy Discount column, Discount2 is
        // CaseCount, and Discount3 reserves the pre-existing Term FnDiscount
        // (display-only, never Invoice-posted) — hence a new column here.
        ("Discount4", "REAL NOT NULL DEFAULT 0"),
    ];

    // Added only to the return challan item tables — returns are priced off
    // the original document (see TransactionReturnLineHydration.cs) and
    // PurchaseReturn saves otherwise read these back as 0. Kept separate from
    // LineColumns so the four non-return child tables (SalesInvoiceItems,
    // PurchaseInvoiceItems, SalesChallanItems, PurchaseChallanItems) do not
    // also get unused columns.
    internal static readonly (string Name, string Type)[] ReturnLineExtraColumns =
    [
        ("FreeQty", "REAL NOT NULL DEFAULT 0"),
        ("Discount", "REAL NOT NULL DEFAULT 0"),
        ("GSTRate", "REAL NOT NULL DEFAULT 0"),
        ("ExpiryDate", "TEXT"),
    ];

    /// <summary>
    /// Rate columns kept apart from LineColumns. Which item tables receive them is decided by the
    /// code that applies these lists, not by this class.
    /// </summary>
    internal static readonly (string Name, string Type)[] RateLineColumns =
    [
        ("PurchaseRate", "REAL NOT NULL DEFAULT 0"),
        ("EffectivePurchaseRate", "REAL NOT NULL DEFAULT 0"),
        ("NetPurchaseRate", "REAL NOT NULL DEFAULT 0"),
        ("SaleRate1", "REAL NOT NULL DEFAULT 0"),
        ("SaleRate2", "REAL NOT NULL DEFAULT 0"),
        ("SaleRate3", "REAL NOT NULL DEFAULT 0"),
        ("SaleRate4", "REAL NOT NULL DEFAULT 0"),
    ];

    /// <summary>
    /// Header tables, listed in the same order as LineTables. Index n here is the header table for
    /// index n there, for example SalesReturnChallans and SalesReturnChallanItems. Add or remove
    /// entries in both lists together.
    /// </summary>
    internal static readonly string[] HeaderTables =
    [
        "SalesInvoices",
        "PurchaseInvoices",
        "SalesChallans",
        "PurchaseChallans",
        "SalesReturnChallans",
        "PurchaseReturnChallans",
        "SalesOrders",
        "SalesQuotations",
        "PurchaseOrders",
        "CreditNotes",
        "DebitNotes",
    ];

    // The three tables sharing the generic voucher shape. They must be
    // created and verified exactly like the HeaderTables list above.
    internal static readonly string[] VoucherTables =
    [
        "ReceiptVouchers",
        "PaymentVouchers",
        "JournalVouchers",
    ];

    // Every table whose rows are covered by the document edit audit: the
    // document headers, the voucher tables, the account credit/debit notes,
    // purchase expense vouchers, scheme claims, and the economic-mutation and
    // banking tables below.
    internal static readonly string[] DocumentAuditTables =
    [
        .. HeaderTables,
        .. VoucherTables,
        "AccountCreditNotes",
        "AccountDebitNotes",
        "PurchaseExpenseVouchers",
        "SchemeClaims",
        // Economic mutations, not documents (TransactionVoucherEditorHost):
        // without these a Ctrl+Del on one of these rows would be a bare
        // DELETE with no record at all.
        "SelfExpiryEntries",
        "StockAdjustmentEntries",
        // ChequeInstruments and BankDepositSlips are outside HeaderTables but
        // need edit audit as well. BankImportEntries is deliberately absent:
        // it is historical import output (re-posting rewrites BankEntryId and
        // can delete matched rows), a different mechanism.
        "ChequeInstruments",
        "BankDepositSlips",
    ];

    // The voucher tables whose save path gains its own optional columns below.
    // They are deliberately a different list from LineTables/HeaderTables:
    // those lists drive the generic documentType=lineTable/header.* fallback
    // read in AccountingService.GetDocumentWithItemsAsync, which reads
    // *every* column they name — putting these tables there would have
    // handed the voucher editor bank/cheque/short-excess fields it has no
    // UI for.
    internal static readonly string[] ReceiptPaymentVoucherTables =
    [
        "ReceiptVouchers",
        "PaymentVouchers",
    ];

    // The amount columns are NOT NULL with a flat 0 default, so existing rows
    // get a value too. ChequeInstrumentId stays nullable and ID-linked: an
    // orphaned cheque must stop rendering, not silently compute as a number.
    internal static readonly (string Name, string Type)[] ReceiptPaymentVoucherColumns =
    [
        ("ManualVoucherNo", "TEXT"),
        ("ChequeNo", "TEXT"),
        ("BankPartyId", "INTEGER"),
        ("CashBankAmount", "REAL NOT NULL DEFAULT 0"),
        ("ShortExcessAmount", "REAL NOT NULL DEFAULT 0"),
        ("ShortExcessPartyId", "INTEGER"),
        ("SalesmanId", "INTEGER"),
        ("PartyBankName", "TEXT"),
        ("ChequeInstrumentId", "INTEGER"),
    ];

    /// <summary>
    /// Item tables, one per HeaderTables entry at the same index. These also feed the generic
    /// column read described above ReceiptPaymentVoucherTables, so every column added here becomes
    /// visible to that fallback.
    /// </summary>
    internal static readonly string[] LineTables =
    [
        "SalesInvoiceItems",
        "PurchaseInvoiceItems",
        "SalesChallanItems",
        "PurchaseChallanItems",
        "SalesReturnChallanItems",
        "PurchaseReturnChallanItems",
        "SalesOrderItems",
        "SalesQuotationItems",
        "PurchaseOrderItems",
        "CreditNoteItems",
        "DebitNoteItems",
    ];
}
