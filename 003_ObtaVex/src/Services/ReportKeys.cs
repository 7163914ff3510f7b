/*
 * Holds the string keys that name each report, plus one check that groups three of them. Each
 * constant's value is spelled exactly like its field name, so a key read as text maps straight to
 * its constant. IsOutstanding, the only logic here, compares a key against the three outstanding
 * keys, ignoring case.
 */
using System;

namespace ObtaVex.Services;

public static class ReportKeys
{
    /// <summary>
    /// These are const fields, so their values are copied into calling assemblies at compile time;
    /// changing a value needs those callers rebuilt. Changing the spelling changes the key itself,
    /// not just the identifier.
    /// </summary>
    public const string DynamicTrade = "DynamicTrade";
    public const string SalesRegister = "SalesRegister";
    public const string InvoiceDetailRegister = "InvoiceDetailRegister";
    public const string SalesReturnRegister = "SalesReturnRegister";
    public const string QuotationRegister = "QuotationRegister";
    public const string ExtraSchemeClaim = "ExtraSchemeClaim";
    public const string PendingSchemeClaims = "PendingSchemeClaims";
    /// <summary>
    /// Some sales breakdown keys differ only in word order, such as CompanyItemPartySales and
    /// CompanyPartyItemSales, or PartyItemSales and ItemPartySales. They are separate values, so
    /// using one in place of the other selects a different key without any error.
    /// </summary>
    public const string PartyWiseSales = "PartyWiseSales";
    public const string ProductWiseSales = "ProductWiseSales";
    public const string DailyItemSaleStockSummary = "DailyItemSaleStockSummary";
    public const string SalesmanWiseSales = "SalesmanWiseSales";
    public const string CompanyWiseSales = "CompanyWiseSales";
    public const string CompanyItemPartySales = "CompanyItemPartySales";
    public const string CompanyPartyItemSales = "CompanyPartyItemSales";
    public const string PartyItemSales = "PartyItemSales";
    public const string ItemPartySales = "ItemPartySales";
    public const string AreaWiseSales = "AreaWiseSales";
    /// <summary>
    /// The comparison keys share a suffix but are independent strings; OutstandingYearComparison
    /// below is not one of the keys IsOutstanding accepts.
    /// </summary>
    public const string MonthlySalesComparison = "MonthlySalesComparison";
    public const string SalesYearComparison = "SalesYearComparison";
    public const string PurchaseYearComparison = "PurchaseYearComparison";
    public const string ProfitLossYearComparison = "ProfitLossYearComparison";
    public const string BalanceSheetYearComparison = "BalanceSheetYearComparison";
    public const string OutstandingYearComparison = "OutstandingYearComparison";
    public const string StockYearComparison = "StockYearComparison";
    public const string AccountHeadYearComparison = "AccountHeadYearComparison";
    public const string MonthwiseStatement = "MonthwiseStatement";
    public const string BillPendingReceivable = "BillPendingReceivable";
    /// <summary>
    /// Several purchase keys mirror sales keys by name, such as PartyWisePurchase beside
    /// PartyWiseSales; each side has its own distinct value.
    /// </summary>
    public const string PurchaseRegister = "PurchaseRegister";
    public const string PurchaseReturnRegister = "PurchaseReturnRegister";
    public const string PendingPurchaseReturnChallanClaims = "PendingPurchaseReturnChallanClaims";
    public const string PartyWisePurchase = "PartyWisePurchase";
    public const string ProductWisePurchase = "ProductWisePurchase";
    public const string CompanyWisePurchase = "CompanyWisePurchase";
    public const string PartyItemPurchase = "PartyItemPurchase";
    public const string ItemPartyPurchase = "ItemPartyPurchase";
    public const string DueDatePayable = "DueDatePayable";
    public const string RateComparison = "RateComparison";
    public const string StockSummary = "StockSummary";
    public const string BatchStockDetail = "BatchStockDetail";
    public const string NearExpiry = "NearExpiry";
    public const string ExpiredStock = "ExpiredStock";
    public const string NegativeStock = "NegativeStock";
    public const string MinStockAlert = "MinStockAlert";
    public const string StockMovement = "StockMovement";
    public const string NonMovingStock = "NonMovingStock";
    public const string StockValuation = "StockValuation";
    public const string StockSalesStatement = "StockSalesStatement";
    public const string ProductProfit = "ProductProfit";
    public const string BillWiseProfit = "BillWiseProfit";
    /// <summary>
    /// Ledger is a prefix of LedgerAccountMasterList and a suffix of ItemLedger; whole-string
    /// equality, as in IsOutstanding, keeps these apart, while a prefix or contains test would not.
    /// </summary>
    public const string Ledger = "Ledger";
    public const string DayBook = "DayBook";
    public const string TrialBalance = "TrialBalance";
    public const string TradingAccount = "TradingAccount";
    public const string ProfitLoss = "ProfitLoss";
    public const string BalanceSheet = "BalanceSheet";
    /// <summary>
    /// These three keys are the full set IsOutstanding recognises; adding another outstanding key
    /// here has no effect on that check unless it is also added to the method.
    /// </summary>
    public const string Outstanding = "Outstanding";
    public const string CustomerOutstanding = "CustomerOutstanding";
    public const string SupplierOutstanding = "SupplierOutstanding";
    public const string CashBankBook = "CashBankBook";
    public const string PartyConfirmation = "PartyConfirmation";
    /// <summary>
    /// The GST keys come in plain, Sale and Purchase forms, such as PartyWiseGst, SalePartyWiseGst
    /// and PurchasePartyWiseGst, and all three values are distinct.
    /// </summary>
    public const string Gstr3B = "Gstr3B";
    public const string HsnSummary = "HsnSummary";
    public const string PartyWiseGst = "PartyWiseGst";
    public const string SaleTaxWiseGst = "SaleTaxWiseGst";
    public const string SaleHsnWiseGst = "SaleHsnWiseGst";
    public const string SalePartyWiseGst = "SalePartyWiseGst";
    public const string SaleGstRegister = "SaleGstRegister";
    public const string PurchaseTaxWiseGst = "PurchaseTaxWiseGst";
    public const string PurchaseHsnWiseGst = "PurchaseHsnWiseGst";
    public const string PurchasePartyWiseGst = "PurchasePartyWiseGst";
    public const string PurchaseGstRegister = "PurchaseGstRegister";
    public const string SalesmanPerformance = "SalesmanPerformance";
    /// <summary>
    /// The daily summary keys all start with Daily, but nothing here tests that prefix; each key
    /// matches only by its full value.
    /// </summary>
    public const string DailySalesSummary = "DailySalesSummary";
    public const string DailyPurchaseSummary = "DailyPurchaseSummary";
    public const string DailySalesReturnSummary = "DailySalesReturnSummary";
    public const string DailyPurchaseReturnSummary = "DailyPurchaseReturnSummary";
    public const string DailyReceiptSummary = "DailyReceiptSummary";
    public const string DailyPaymentSummary = "DailyPaymentSummary";
    public const string DailyTransactionSummary = "DailyTransactionSummary";
    public const string TopProducts = "TopProducts";
    public const string TopParties = "TopParties";
    public const string MovingItems = "MovingItems";
    public const string ItemLedger = "ItemLedger";
    /// <summary>
    /// The master list keys all end in MasterList, and as with the other groups, no code here
    /// groups them by that suffix.
    /// </summary>
    public const string PartyMasterList = "PartyMasterList";
    public const string ProductMasterList = "ProductMasterList";
    public const string LedgerAccountMasterList = "LedgerAccountMasterList";
    public const string AccountHeadMasterList = "AccountHeadMasterList";
    public const string StateMasterList = "StateMasterList";
    public const string CityMasterList = "CityMasterList";
    public const string AreaMasterList = "AreaMasterList";
    public const string RouteMasterList = "RouteMasterList";
    public const string CategoryMasterList = "CategoryMasterList";
    public const string SalesmanMasterList = "SalesmanMasterList";
    public const string EmployeeMasterList = "EmployeeMasterList";
    public const string RetailPatientMasterList = "RetailPatientMasterList";
    public const string RetailDoctorMasterList = "RetailDoctorMasterList";
    public const string ItemGroupMasterList = "ItemGroupMasterList";
    public const string ItemCategoryMasterList = "ItemCategoryMasterList";
    public const string DrugSaltMasterList = "DrugSaltMasterList";
    public const string HsnMasterList = "HsnMasterList";
    public const string TaxMasterList = "TaxMasterList";
    public const string LevyTypeMasterList = "LevyTypeMasterList";
    public const string MainCompanyMasterList = "MainCompanyMasterList";
    public const string CompanyDivisionMasterList = "CompanyDivisionMasterList";
    public const string DocumentSeriesMasterList = "DocumentSeriesMasterList";
    public const string FinancialYearMasterList = "FinancialYearMasterList";
    /// <summary>
    /// From here the keys come in threes, with Sale, Purchase and Stock suffixes on a shared
    /// prefix; the prefixes are kept exactly as written.
    /// </summary>
    public const string ScheduleHSale = "ScheduleHSale";
    public const string ScheduleHPurchase = "ScheduleHPurchase";
    public const string ScheduleHStock = "ScheduleHStock";
    public const string ScheduleH1Sale = "ScheduleH1Sale";
    public const string ScheduleH1Purchase = "ScheduleH1Purchase";
    public const string ScheduleH1Stock = "ScheduleH1Stock";
    public const string ScheduleXSale = "ScheduleXSale";
    public const string ScheduleXPurchase = "ScheduleXPurchase";
    public const string ScheduleXStock = "ScheduleXStock";
    public const string NrxSale = "NrxSale";
    public const string NrxPurchase = "NrxPurchase";
    public const string NrxStock = "NrxStock";
    public const string TbSale = "TbSale";
    public const string TbPurchase = "TbPurchase";
    public const string TbStock = "TbStock";

    /// <summary>
    /// Matching uses ordinal, case-insensitive equality on the whole string. "outstanding" and
    /// "SUPPLIEROUTSTANDING" return true, "OutstandingYearComparison" returns false because it is
    /// not an exact match, and a null key returns false without throwing. Spaces are not trimmed,
    /// so " Outstanding" returns false.
    /// </summary>
    public static bool IsOutstanding(string reportKey) =>
        string.Equals(reportKey, Outstanding, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, CustomerOutstanding, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(reportKey, SupplierOutstanding, StringComparison.OrdinalIgnoreCase);
}
