/*
 * Maps each bulk master kind to a fixed list of schema, table and column triples, served through
 * GetTargets. Each list is a static array built once and shared by every caller through
 * IReadOnlyList. A table appears once per column, so a table with both a main and a ship-to column
 * yields two entries, and one table can sit in several kinds' lists. Kinds without a list get an
 * empty result rather than null.
 */
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Services;

/// <summary>Hard-coded FK columns per master kind.</summary>
public static class MasterMergeFkCatalog
{
    /// <summary>
    /// Schema value for entries whose table is master data such as Parties, Products or Cities; it
    /// is recomputed on each access but is always the same literal.
    /// </summary>
    private static string M => "master";
    /// <summary>
    /// Schema value for entries on document, voucher, posting and stock tables.
    /// </summary>
    private static string T => "transactions";

    /// <summary>
    /// Each listed kind returns the same shared array on every call. LedgerGroup and Transport are
    /// named but get an empty array, the same result as any unhandled kind, so callers can loop
    /// over the result without a null check.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> GetTargets(BulkMasterKind kind) => kind switch
    {
        BulkMasterKind.Party => PartyTargets,
        BulkMasterKind.Product => ProductTargets,
        BulkMasterKind.LedgerAccountGroup => LedgerAccountGroupTargets,
        BulkMasterKind.Area => AreaTargets,
        BulkMasterKind.City => CityTargets,
        BulkMasterKind.State => StateTargets,
        BulkMasterKind.Root => RootTargets,
        BulkMasterKind.Category => CategoryTargets,
        BulkMasterKind.Salesman => SalesmanTargets,
        BulkMasterKind.DeliveryMan => DeliveryManTargets,
        BulkMasterKind.CompanyDivision => CompanyDivisionTargets,
        BulkMasterKind.MainCompany => MainCompanyTargets,
        BulkMasterKind.ItemGroup => ItemGroupTargets,
        BulkMasterKind.ItemCategory => ItemCategoryTargets,
        BulkMasterKind.DrugSalt => DrugSaltTargets,
        BulkMasterKind.DrugSchedule => DrugScheduleTargets,
        BulkMasterKind.HSN => HsnTargets,
        BulkMasterKind.Tax => TaxTargets,
        BulkMasterKind.RetailPatient => RetailPatientTargets,
        BulkMasterKind.RetailDoctor => RetailDoctorTargets,
        BulkMasterKind.LedgerGroup or BulkMasterKind.Transport => Array.Empty<MergeFkTarget>(),
        _ => Array.Empty<MergeFkTarget>()
    };

    /// <summary>
    /// Besides PartyId, party ids are listed under ship-to, cash-bank, bank, short-excess,
    /// OurBankLedgerId and BillPartyId columns, each as its own entry, so tables such as
    /// SalesInvoices, ReceiptVouchers and ChequeInstruments appear more than once.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> PartyTargets { get; } = new[]
    {
        new MergeFkTarget(M, "CompanyDivisionSuppliers", "PartyId"),
        new MergeFkTarget(M, "SystemLedgerAccountSettings", "PartyId"),
        new MergeFkTarget(M, "LevyTypes", "PartyId"),
        new MergeFkTarget(M, "SupplierProductMappings", "PartyId"),
        new MergeFkTarget(T, "SalesInvoices", "PartyId"),
        new MergeFkTarget(T, "SalesInvoices", "ShipToPartyId"),
        new MergeFkTarget(T, "PurchaseInvoices", "PartyId"),
        new MergeFkTarget(T, "PurchaseInvoices", "ShipToPartyId"),
        new MergeFkTarget(T, "CreditNotes", "PartyId"),
        new MergeFkTarget(T, "CreditNotes", "ShipToPartyId"),
        new MergeFkTarget(T, "DebitNotes", "PartyId"),
        new MergeFkTarget(T, "DebitNotes", "ShipToPartyId"),
        new MergeFkTarget(T, "SalesChallans", "PartyId"),
        new MergeFkTarget(T, "SalesChallans", "ShipToPartyId"),
        new MergeFkTarget(T, "PurchaseChallans", "PartyId"),
        new MergeFkTarget(T, "PurchaseChallans", "ShipToPartyId"),
        new MergeFkTarget(T, "SalesReturnChallans", "PartyId"),
        new MergeFkTarget(T, "SalesReturnChallans", "ShipToPartyId"),
        new MergeFkTarget(T, "PurchaseReturnChallans", "PartyId"),
        new MergeFkTarget(T, "PurchaseReturnChallans", "ShipToPartyId"),
        new MergeFkTarget(T, "SalesOrders", "PartyId"),
        new MergeFkTarget(T, "SalesOrders", "ShipToPartyId"),
        new MergeFkTarget(T, "PurchaseOrders", "PartyId"),
        new MergeFkTarget(T, "PurchaseOrders", "ShipToPartyId"),
        new MergeFkTarget(T, "SalesQuotations", "PartyId"),
        new MergeFkTarget(T, "SalesQuotations", "ShipToPartyId"),
        new MergeFkTarget(T, "AccountCreditNotes", "PartyId"),
        new MergeFkTarget(T, "AccountDebitNotes", "PartyId"),
        new MergeFkTarget(T, "PurchaseExpenseVouchers", "PartyId"),
        new MergeFkTarget(T, "PurchaseExpenseVouchers", "CashBankPartyId"),
        new MergeFkTarget(T, "ReceiptVouchers", "PartyId"),
        new MergeFkTarget(T, "ReceiptVouchers", "BankPartyId"),
        new MergeFkTarget(T, "ReceiptVouchers", "ShortExcessPartyId"),
        new MergeFkTarget(T, "PaymentVouchers", "PartyId"),
        new MergeFkTarget(T, "PaymentVouchers", "BankPartyId"),
        new MergeFkTarget(T, "PaymentVouchers", "ShortExcessPartyId"),
        new MergeFkTarget(T, "JournalVoucherItems", "PartyId"),
        new MergeFkTarget(T, "LedgerPostings", "PartyId"),
        new MergeFkTarget(T, "LedgerOpeningBalances", "PartyId"),
        new MergeFkTarget(T, "BillAllocations", "BillPartyId"),
        new MergeFkTarget(T, "SalesInvoicePaymentLines", "PartyId"),
        new MergeFkTarget(T, "CreditNotePaymentLines", "PartyId"),
        new MergeFkTarget(T, "ChequeInstruments", "PartyId"),
        new MergeFkTarget(T, "ChequeInstruments", "OurBankLedgerId"),
        new MergeFkTarget(T, "BankDepositSlips", "OurBankLedgerId"),
        new MergeFkTarget(T, "BankReconSessions", "OurBankLedgerId"),
        new MergeFkTarget(T, "PurchaseBillImports", "PartyId"),
        new MergeFkTarget(T, "SupplierReturnPoolEntries", "PartyId")
    };

    /// <summary>
    /// Every product entry is a ProductId column, mostly on item and stock tables.
    /// SupplierProductMappings is the only master-schema entry, and SupplierReturnPoolEntries is
    /// also in the party list, so that table is listed under both kinds.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> ProductTargets { get; } = new[]
    {
        new MergeFkTarget(M, "SupplierProductMappings", "ProductId"),
        new MergeFkTarget(T, "SalesInvoiceItems", "ProductId"),
        new MergeFkTarget(T, "PurchaseInvoiceItems", "ProductId"),
        new MergeFkTarget(T, "CreditNoteItems", "ProductId"),
        new MergeFkTarget(T, "DebitNoteItems", "ProductId"),
        new MergeFkTarget(T, "SalesChallanItems", "ProductId"),
        new MergeFkTarget(T, "PurchaseChallanItems", "ProductId"),
        new MergeFkTarget(T, "SalesReturnChallanItems", "ProductId"),
        new MergeFkTarget(T, "PurchaseReturnChallanItems", "ProductId"),
        new MergeFkTarget(T, "SalesOrderItems", "ProductId"),
        new MergeFkTarget(T, "PurchaseOrderItems", "ProductId"),
        new MergeFkTarget(T, "SalesQuotationItems", "ProductId"),
        new MergeFkTarget(T, "StockBatches", "ProductId"),
        new MergeFkTarget(T, "StockEntries", "ProductId"),
        new MergeFkTarget(T, "StockTransfers", "ProductId"),
        new MergeFkTarget(T, "StockAdjustmentEntryItems", "ProductId"),
        new MergeFkTarget(T, "SelfExpiryEntryItems", "ProductId"),
        new MergeFkTarget(T, "SelfExpiryPoolEntries", "ProductId"),
        new MergeFkTarget(T, "ProductOpeningStocks", "ProductId"),
        new MergeFkTarget(T, "PurchaseBillImportItems", "ProductId"),
        new MergeFkTarget(T, "SupplierReturnPoolEntries", "ProductId")
    };

    /// <summary>
    /// Both entries are master tables sharing one column name, and no transactions-schema table is
    /// listed for this kind.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> LedgerAccountGroupTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "LedgerAccountGroupId"),
        new MergeFkTarget(M, "LedgerGroups", "LedgerAccountGroupId")
    };

    /// <summary>
    /// Only the AreaId column on Parties is catalogued for areas.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> AreaTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "AreaId") };

    /// <summary>
    /// Cities are catalogued on Parties and MainFirms, both in the master schema.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> CityTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "CityId"),
        new MergeFkTarget(M, "MainFirms", "CityId")
    };

    /// <summary>
    /// Unlike the City list, this one includes the Cities table itself, alongside Parties and
    /// MainFirms.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> StateTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "StateId"),
        new MergeFkTarget(M, "Cities", "StateId"),
        new MergeFkTarget(M, "MainFirms", "StateId")
    };

    /// <summary>
    /// Only Parties.RootId is listed for this kind.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> RootTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "RootId")
    };

    /// <summary>
    /// Only Parties.CategoryId is listed; product categories use the separate ItemCategory list.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> CategoryTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "CategoryId")
    };

    /// <summary>
    /// Besides Parties, salesman ids are listed on sales and purchase document header tables and on
    /// receipt and payment vouchers; no item table is listed.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> SalesmanTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "SalesmanId"),
        new MergeFkTarget(T, "SalesInvoices", "SalesmanId"),
        new MergeFkTarget(T, "PurchaseInvoices", "SalesmanId"),
        new MergeFkTarget(T, "CreditNotes", "SalesmanId"),
        new MergeFkTarget(T, "DebitNotes", "SalesmanId"),
        new MergeFkTarget(T, "SalesChallans", "SalesmanId"),
        new MergeFkTarget(T, "PurchaseChallans", "SalesmanId"),
        new MergeFkTarget(T, "SalesReturnChallans", "SalesmanId"),
        new MergeFkTarget(T, "PurchaseReturnChallans", "SalesmanId"),
        new MergeFkTarget(T, "SalesOrders", "SalesmanId"),
        new MergeFkTarget(T, "PurchaseOrders", "SalesmanId"),
        new MergeFkTarget(T, "SalesQuotations", "SalesmanId"),
        new MergeFkTarget(T, "ReceiptVouchers", "SalesmanId"),
        new MergeFkTarget(T, "PaymentVouchers", "SalesmanId")
    };

    /// <summary>
    /// Only Parties.DeliveryManId is listed; unlike salesmen, no transaction table is catalogued.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> DeliveryManTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Parties", "DeliveryManId") };

    /// <summary>
    /// Divisions are listed on Products and CompanyDivisionSuppliers, plus self-expiry and
    /// stock-adjustment entry tables and the self-expiry pool.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> CompanyDivisionTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "CompanyDivisionId"),
        new MergeFkTarget(M, "CompanyDivisionSuppliers", "CompanyDivisionId"),
        new MergeFkTarget(T, "SelfExpiryEntries", "CompanyDivisionId"),
        new MergeFkTarget(T, "SelfExpiryPoolEntries", "CompanyDivisionId"),
        new MergeFkTarget(T, "StockAdjustmentEntries", "CompanyDivisionId")
    };

    /// <summary>
    /// StockAdjustmentEntries appears here and in the division list, once for each of its two
    /// columns.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> MainCompanyTargets { get; } = new[]
    {
        new MergeFkTarget(M, "CompanyDivisions", "MainCompanyId"),
        new MergeFkTarget(T, "StockAdjustmentEntries", "MainCompanyId")
    };

    /// <summary>
    /// The ItemGroup, ItemCategory, DrugSalt, DrugSchedule, HSN and Tax lists each name one
    /// Products column and nothing else.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> ItemGroupTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "ItemGroupId") };

    public static IReadOnlyList<MergeFkTarget> ItemCategoryTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "ItemCategoryId") };

    public static IReadOnlyList<MergeFkTarget> DrugSaltTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "DrugSaltId") };

    public static IReadOnlyList<MergeFkTarget> DrugScheduleTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "DrugScheduleId") };

    /// <summary>
    /// The column is spelled HSNId, in upper case like the kind name, not like this property's
    /// name.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> HsnTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "HSNId") };

    public static IReadOnlyList<MergeFkTarget> TaxTargets { get; } = new[]
    {
        new MergeFkTarget(M, "Products", "TaxId") };

    /// <summary>
    /// Retail patients are listed only on SalesInvoices and CreditNotes; no master table is listed.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> RetailPatientTargets { get; } = new[]
    {
        new MergeFkTarget(T, "SalesInvoices", "RetailPatientId"),
        new MergeFkTarget(T, "CreditNotes", "RetailPatientId")
    };

    /// <summary>
    /// On RetailPatients the doctor column is DefaultDoctorId, unlike the RetailDoctorId used on
    /// the two transaction tables.
    /// </summary>
    public static IReadOnlyList<MergeFkTarget> RetailDoctorTargets { get; } = new[]
    {
        new MergeFkTarget(M, "RetailPatients", "DefaultDoctorId"),
        new MergeFkTarget(T, "SalesInvoices", "RetailDoctorId"),
        new MergeFkTarget(T, "CreditNotes", "RetailDoctorId")
    };
}
