/*
 * Declares the report generators, each returning a report data object or a row list
 * asynchronously. Accounting reports such as ledger, day book, trial balance, profit and loss,
 * balance sheet and cash and bank book come in overloads taking a date range, an as-of date or
 * ReportRunOptions. Sales, purchase and register reports mostly take a ReportFilter, while stock
 * and dashboard reports take few or no arguments. Configurable registers and layout reports return
 * generic ReportDisplayRow lists instead of typed data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Interfaces;

public interface IReportEngine
{
    /// <summary>
    /// The four-argument overload adds includeStockSettlementVouchers; the three-argument form does
    /// not let the caller choose it, and the day book follows the same pattern.
    /// </summary>
    Task<LedgerReportData> GenerateLedger(int accountId, DateTime fromDate, DateTime toDate);
    Task<LedgerReportData> GenerateLedger(int accountId, DateTime fromDate, DateTime toDate, bool includeStockSettlementVouchers);
    Task<DayBookReportData> GenerateDayBook(DateTime fromDate, DateTime toDate);
    Task<DayBookReportData> GenerateDayBook(DateTime fromDate, DateTime toDate, bool includeStockSettlementVouchers);
    /// <summary>
    /// Trial balance, profit and loss and balance sheet each have a plain date overload and a
    /// ReportRunOptions overload; the trading account has only the options form.
    /// </summary>
    Task<TrialBalanceReportData> GenerateTrialBalance(DateTime asOfDate);
    Task<TrialBalanceReportData> GenerateTrialBalance(ReportRunOptions options);
    Task<ProfitLossReportData> GenerateTradingAccount(ReportRunOptions options);
    Task<ProfitLossReportData> GenerateProfitLoss(DateTime fromDate, DateTime toDate);
    Task<ProfitLossReportData> GenerateProfitLoss(ReportRunOptions options);
    Task<BalanceSheetReportData> GenerateBalanceSheet(DateTime asOfDate);
    Task<BalanceSheetReportData> GenerateBalanceSheet(ReportRunOptions options);
    Task<OutstandingReportData> GenerateOutstanding(ReportFilter filter);
    /// <summary>
    /// cashBankPartyId defaults to null here; the next overload makes it required alongside
    /// includeStockSettlementVouchers, and a third takes a ReportFilter instead.
    /// </summary>
    Task<CashBankBookReportData> GenerateCashBankBook(DateTime fromDate, DateTime toDate, int? cashBankPartyId = null);
    Task<CashBankBookReportData> GenerateCashBankBook(DateTime fromDate, DateTime toDate, int? cashBankPartyId, bool includeStockSettlementVouchers);
    Task<CashBankBookReportData> GenerateCashBankBook(ReportFilter filter);
    Task<PartyConfirmationReportData> GeneratePartyConfirmation(int partyId, DateTime asOfDate);
    Task<SalesRegisterReportData> GenerateSalesRegister(ReportFilter filter);
    Task<QuotationRegisterReportData> GenerateQuotationRegister(ReportFilter filter);
    Task<List<ExtraSchemeClaimRow>> GenerateExtraSchemeClaim(ReportFilter filter);
    Task<List<PendingSchemeClaimRow>> GeneratePendingSchemeClaims(ReportFilter filter);
    Task<SalesReturnRegisterReportData> GenerateSalesReturnRegister(ReportFilter filter);
    /// <summary>
    /// Party-wise sales and party-wise purchase both return PartySummaryReportData, and
    /// product-wise and company-wise reports pair the same way, so both sides produce the same
    /// result shape.
    /// </summary>
    Task<PartySummaryReportData> GeneratePartyWiseSales(ReportFilter filter);
    Task<ProductSummaryReportData> GenerateProductWiseSales(ReportFilter filter);
    Task<List<DailyItemSaleStockRow>> GenerateDailyItemSaleStockSummary(ReportRunOptions options);
    Task<SalesmanSummaryReportData> GenerateSalesmanWiseSales(ReportFilter filter);
    Task<CompanySummaryReportData> GenerateCompanyWiseSales(ReportFilter filter);
    Task<AreaSummaryReportData> GenerateAreaWiseSales(ReportFilter filter);
    /// <summary>
    /// Takes two year integers instead of a date range or filter.
    /// </summary>
    Task<MonthlySalesComparisonReportData> GenerateMonthlySalesComparison(int currentYear, int previousYear);
    Task<BillPendingReportData> GenerateBillPendingReceivable(ReportFilter filter);
    Task<PurchaseRegisterReportData> GeneratePurchaseRegister(ReportFilter filter);
    Task<PurchaseReturnRegisterReportData> GeneratePurchaseReturnRegister(ReportFilter filter);
    Task<PartySummaryReportData> GeneratePartyWisePurchase(ReportFilter filter);
    Task<ProductSummaryReportData> GenerateProductWisePurchase(ReportFilter filter);
    Task<CompanySummaryReportData> GenerateCompanyWisePurchase(ReportFilter filter);
    Task<DueDatePayableReportData> GenerateDueDatePayable(ReportFilter filter);
    Task<List<PendingPurchaseReturnChallanClaimRow>> GeneratePendingPurchaseReturnChallanClaims(ReportFilter filter);
    /// <summary>
    /// Rate comparison covers one product over a date range.
    /// </summary>
    Task<RateComparisonReportData> GenerateRateComparison(int productId, DateTime fromDate, DateTime toDate);
    /// <summary>
    /// Stock summary, negative stock, minimum stock alert and the no-argument expired stock report
    /// take no date or filter, so they are built without a period.
    /// </summary>
    Task<List<StockSummaryRow>> GenerateStockSummary();
    Task<List<BatchStockDetailRow>> GenerateBatchStockDetail(int? productId = null);
    /// <summary>
    /// monthsAhead defaults to 3; the expired-stock overload with expiryUpto sets its cutoff
    /// explicitly rather than taking no argument.
    /// </summary>
    Task<List<ExpiryStockRow>> GenerateNearExpiryReport(int monthsAhead = 3);
    Task<List<ExpiryStockRow>> GenerateExpiredStockReport();
    Task<List<ExpiryStockRow>> GenerateExpiredStockReport(DateTime expiryUpto);
    Task<List<NegativeStockRow>> GenerateNegativeStockReport();
    Task<List<MinStockAlertRow>> GenerateMinStockAlert();
    Task<List<StockMovementRow>> GenerateStockMovement(int productId, DateTime from, DateTime to);
    /// <summary>
    /// days defaults to 90 when the caller gives none.
    /// </summary>
    Task<List<NonMovingStockRow>> GenerateNonMovingStock(int days = 90);
    Task<List<StockValuationRow>> GenerateStockValuation();
    Task<List<StockValuationRow>> GenerateStockValuation(ReportRunOptions options);
    Task<List<ProductProfitRow>> GenerateProductProfit(DateTime from, DateTime to);
    Task<List<ReportDisplayRow>> GenerateProfitReport(ReportRunOptions options);
    Task<List<DrugLicenseExpiryRow>> GenerateDrugLicenseExpiryReport();
    /// <summary>
    /// side and kind select which GST analysis is built, and options carries the remaining run
    /// settings.
    /// </summary>
    Task<List<GstAnalyticalRow>> GenerateGstAnalyticalReport(GstAnalyticalSide side, GstAnalyticalKind kind, ReportRunOptions options);
    Task<DashboardKPIs> GenerateDashboardKPIs();
    Task<List<DashboardAlert>> GenerateDashboardAlerts();
    Task<List<SalesmanPerformanceRow>> GenerateSalesmanPerformance(DateTime from, DateTime to);
    Task<List<DailySalesSummaryRow>> GenerateDailySalesSummary(DateTime from, DateTime to);
    /// <summary>Daily grid for trading day book–style daily sales vs return lines.</summary>
    Task<List<DailySalesSummaryRow>> GenerateDailyDateSummary(string reportKey, DateTime from, DateTime to);
    /// <summary>
    /// topN defaults to 10 for both product and party rankings.
    /// </summary>
    Task<List<TopNRow>> GenerateTopProducts(DateTime from, DateTime to, int topN = 10);
    Task<List<TopNRow>> GenerateTopParties(DateTime from, DateTime to, int topN = 10);
    /// <summary>Fast-moving products: units from sales + sales returns (returns subtract). Revenue from sales line amounts only.</summary>
    Task<List<MovingItemRow>> GenerateMovingItemsReport(DateTime from, DateTime to);
    Task<List<ReportDisplayRow>> GenerateConfigurableSalesRegister(ReportRunOptions options);
    Task<List<ReportDisplayRow>> GenerateInvoiceDetailRegister(ReportRunOptions options);
    Task<List<ReportDisplayRow>> GenerateConfigurablePurchaseRegister(ReportRunOptions options);
    Task<List<ReportDisplayRow>> GenerateCompanyHierarchySales(ReportRunOptions options);
    /// <summary>
    /// layout selects the grouping; GenerateTradeLayoutReport takes the same layout plus isPurchase
    /// to pick the side.
    /// </summary>
    Task<List<ReportDisplayRow>> GenerateCompanyLayoutSales(ReportRunOptions options, CompanySalesLayout layout);
    /// <summary>Product/Party/Salesman/Area summary from invoices and return notes (net qty and value).</summary>
    Task<List<ReportDisplayRow>> GenerateTradeLayoutReport(ReportRunOptions options, CompanySalesLayout layout, bool isPurchase);
    /// <summary>Stock sales statement — one row per distinct product price with qty/free/value/margin and issue totals.</summary>
    Task<List<ReportDisplayRow>> GenerateStockSalesStatement(ReportRunOptions options);
}
