/*
 * Holds a fixed catalog of index names, split into master and transaction groups, together with a
 * catalog version number and two setting keys. DatabaseMaintenanceResult carries the outcome of a
 * maintenance run: a count per group, whether a reindex and an analyze ran, and a text summary.
 * Nothing here touches the database; other code reads these members.
 */
using Npgsql;

namespace ObtaVex.Services;

/// <summary>
/// Catalog of the index names ensured on an existing database, with the setting keys that track it.
/// </summary>
public static class DatabaseIndexCatalog
{
    /// <summary>
    /// One integer that identifies the catalog as a whole, separate from how many names the lists
    /// hold.
    /// </summary>
    public const int CatalogVersion = 14;
    /// <summary>
    /// Both keys are exact strings, so any code that reads or writes these settings must use these
    /// constants for the names to match.
    /// </summary>
    public const string AppliedVersionSettingKey = "DatabaseIndexCatalogVersion";
    public const string ReindexPendingSettingKey = "DatabaseReindexPending";

    /// <summary>
    /// The master group of names. IReadOnlyList exposes no Add, and the collection expression
    /// builds the list once, when the class is initialised. Names are exact strings, so spelling
    /// and case must match the index names in the database.
    /// </summary>
    public static IReadOnlyList<string> MasterIndexNames { get; } =
    [
        "IX_ChequeBooks_OurBankLedgerId_Prefix_FirstNumber_LastNumber",
        "IX_Parties_IsActive_Name",
        "IX_Parties_Name_Lower",
        "IX_Parties_Code",
        "IX_Parties_IsActive_Code",
        "IX_Parties_LedgerAccountGroupId",
        "IX_Parties_AreaId_DisplayOrder",
        "IX_Parties_RootId_DisplayOrder",
        "IX_Products_ItemName",
        "IX_Products_IsActive_Code",
        "IX_Products_ItemName_Lower",
        "IX_RetailPatients_Code",
        "IX_RetailPatients_Code_Lower",
        "IX_RetailPatients_Mobile",
        "IX_RetailPatients_Name",
        "IX_RetailPatients_DefaultDoctorId",
        "IX_RetailDoctors_Code",
        "IX_RetailDoctors_Name",
        "IX_SupplierProductMappings_PartyId",
        "IX_SupplierProductMappings_ProductId",
        "UX_SupplierProductMappings_Alias",
        "IX_UserActivityLogs_OccurredAt",
        "IX_UserActivityLogs_UserId_OccurredAt"
    ];

    /// <summary>
    /// The transaction group, built the same way. The trailing comma after the last entry is
    /// allowed by collection-expression syntax and adds no element.
    /// </summary>
    public static IReadOnlyList<string> TransactionIndexNames { get; } =
    [
        "IX_SalesInvoiceCreditAdjustments_CreditNoteNo",
        "IX_PurchaseInvoiceCreditAdjustments_CreditNoteNo",
        "IX_PurchaseInvoiceDebitAdjustments_DebitNoteNo",
        "IX_PurchaseIndents_SupplierId_CompanyDivisionId",
        "IX_PurchaseIndentAllocations_PurchaseIndentId_PurchaseOrderId",
        "IX_PurchaseIndentAllocations_PurchaseOrderId",
        "IX_SalesInvoices_InvoiceDate",
        "IX_SalesInvoices_DocumentSeriesId",
        "IX_SalesInvoices_PartyId",
        "IX_SalesInvoices_PartyId_InvoiceDate",
        "IX_SalesInvoices_FY_InvoiceDate",
        "IX_SalesInvoices_FY_PartyId_InvoiceDate",
        "IX_SalesInvoices_Retail_Date",
        "IX_SalesInvoices_RetailPatient_Date",
        "IX_GstComplianceOutbox_Pending",
        "UX_GstComplianceOutbox_IdempotencyKey",
        "IX_PurchaseInvoices_InvoiceDate",
        "IX_PurchaseInvoices_DocumentSeriesId",
        "IX_PurchaseInvoices_PartyId",
        "IX_PurchaseInvoices_PartyId_InvoiceDate",
        "IX_PurchaseInvoices_FY_InvoiceDate",
        "IX_PurchaseInvoices_FY_PartyId_InvoiceDate",
        "UX_PurchaseBillImports_FY_ImportNo",
        "IX_PurchaseBillImports_Status_Date",
        "IX_PurchaseBillImports_PartyBill",
        "IX_PurchaseBillImports_FileHash",
        "UX_PurchaseBillImports_PurchaseInvoiceId",
        "IX_PurchaseBillImportItems_Import",
        "IX_CreditNotes_NoteDate",
        "IX_CreditNotes_PartyId_NoteDate",
        "IX_CreditNotes_IsSalesReturn",
        "IX_DebitNotes_NoteDate",
        "IX_DebitNotes_PartyId_NoteDate",
        "IX_ReceiptVouchers_VoucherDate",
        "IX_ReceiptVouchers_PartyId_VoucherDate",
        "IX_PaymentVouchers_VoucherDate",
        "IX_PaymentVouchers_PartyId_VoucherDate",
        "IX_JournalVouchers_VoucherDate",
        "IX_LedgerPostings_VoucherType_Id",
        "IX_LedgerPostings_PostingDate",
        "IX_LedgerPostings_PartyId_PostingDate",
        "IX_LedgerOpeningBalances_FY_PartyId",
        "IX_BillAllocations_BillPartyId_BillNumber",
        "IX_BillAllocations_BillNumber",
        "IX_StockEntries_ProductId",
        "IX_StockBatches_ProductId",
        "IX_SalesInvoiceItems_ProductId",
        "IX_SalesInvoiceItems_SalesInvoiceId",
        "IX_PurchaseInvoiceItems_ProductId",
        "IX_PurchaseInvoiceItems_PurchaseInvoiceId",
        "IX_CreditNoteItems_ProductId",
        "IX_CreditNoteItems_CreditNoteId",
        "IX_DebitNoteItems_DebitNoteId",
        "IX_SalesChallans_FY_ChallanDate",
        "IX_SalesChallanItems_SalesChallanId",
        "IX_PurchaseChallans_FY_ChallanDate",
        "IX_PurchaseChallanItems_PurchaseChallanId",
        "IX_SalesReturnChallans_FY_ChallanDate",
        "IX_SalesReturnChallanItems_SalesReturnChallanId",
        "IX_PurchaseReturnChallans_FY_ChallanDate",
        "IX_PurchaseReturnChallanItems_PurchaseReturnChallanId",
        "IX_DocumentSeries_DocumentType",
    ];
}

/// <summary>
/// The outcome of a maintenance run. Init-only properties are set once in an object initializer,
/// and record equality compares all five values.
/// </summary>
public sealed record DatabaseMaintenanceResult
{
    public int MasterIndexesEnsured { get; init; }

    public int TransactionIndexesEnsured { get; init; }

    /// <summary>
    /// Reindexed and Analyzed are separate flags, so a result can report one step without the
    /// other. Summary defaults to empty rather than null.
    /// </summary>
    public bool Reindexed { get; init; }

    public bool Analyzed { get; init; }

    public string Summary { get; init; } = string.Empty;
}
