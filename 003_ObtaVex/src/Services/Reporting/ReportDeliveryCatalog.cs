/*
 * Maps report keys to delivery profiles that say whether a report is sent as one document or split
 * per company division, per party or per ledger account, with a description and a print template
 * kind. The static constructor fills a case-insensitive dictionary once, calling
 * ReportPrintLayoutCatalog during type initialisation, so a failure there surfaces as a
 * TypeInitializationException on first use. GetRequired and ResolveMode read that dictionary and
 * fall back to whole-document delivery for any key not registered.
 */
using System;
using System.Collections.Generic;
using ObtaVex.Models.DTOs;

namespace ObtaVex.Services.Reporting;

public static class ReportDeliveryCatalog
{
    /// <summary>
    /// Case-insensitive lookup, filled once by the static constructor.
    /// </summary>
    private static readonly Dictionary<string, ReportDeliveryProfile> Profiles = new(StringComparer.OrdinalIgnoreCase);

    static ReportDeliveryCatalog()
    {
        RegisterAll();
    }

    /// <summary>
    /// Unknown keys get a new whole-document profile on each call and are not added to the
    /// dictionary; a null key makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public static ReportDeliveryProfile GetRequired(string reportKey)
    {
        return Profiles.TryGetValue(reportKey, out var profile)
            ? profile
            : new ReportDeliveryProfile
            {
                Mode = ReportDeliveryMode.WholeDocument,
                Description = "Send the full report view to one or more email addresses."
            };
    }

    /// <summary>
    /// The mode comes only from the key's profile, so any unregistered report is delivered as one
    /// whole document.
    /// </summary>
    public static ReportDeliveryMode ResolveMode(string reportKey, ReportRunOptions runOptions) =>
        GetRequired(reportKey).Mode;

    /// <summary>
    /// Four groups by delivery mode; writing through the indexer means a key registered twice keeps
    /// its last profile.
    /// </summary>
    private static void RegisterAll()
    {
        // Only this entry overrides the default whole-document description.
        RegisterWhole("SalesRegister", "Date-wise register — send as one document.");
        RegisterWhole("SalesReturnRegister");
        RegisterWhole("PurchaseRegister");
        RegisterWhole("PurchaseReturnRegister");
        RegisterWhole("DayBook");
        RegisterWhole("TrialBalance");
        RegisterWhole("TradingAccount");
        RegisterWhole("ProfitLoss");
        RegisterWhole("BalanceSheet");
        RegisterWhole("CashBankBook");
        RegisterWhole("DailySalesSummary");
        RegisterWhole("DailyPurchaseSummary");
        RegisterWhole("DailySalesReturnSummary");
        RegisterWhole("DailyPurchaseReturnSummary");
        RegisterWhole("DailyReceiptSummary");
        RegisterWhole("DailyPaymentSummary");
        RegisterWhole("DailyTransactionSummary");
        RegisterWhole("MonthlySalesComparison");
        RegisterWhole("SalesYearComparison");
        RegisterWhole("PurchaseYearComparison");
        RegisterWhole("ProfitLossYearComparison");
        RegisterWhole("BalanceSheetYearComparison");
        RegisterWhole("OutstandingYearComparison");
        RegisterWhole("StockYearComparison");
        RegisterWhole("AccountHeadYearComparison");

        RegisterDivision("StockSummary");
        RegisterDivision("StockValuation");
        RegisterDivision("StockSalesStatement");
        RegisterDivision("BatchStockDetail");
        RegisterDivision("NearExpiry");
        RegisterDivision("ExpiredStock");
        RegisterDivision("NegativeStock");
        RegisterDivision("MinStockAlert");
        RegisterDivision("StockMovement");
        RegisterDivision("NonMovingStock");
        RegisterDivision("CompanyWiseSales");
        RegisterDivision("CompanyItemPartySales");
        RegisterDivision("CompanyPartyItemSales");
        RegisterDivision("PartyItemSales");
        RegisterDivision("ItemPartySales");
        RegisterDivision("PartyItemPurchase");
        RegisterDivision("ItemPartyPurchase");
        RegisterDivision("CompanyWisePurchase");

        RegisterParty("Outstanding");
        RegisterParty("CustomerOutstanding");
        RegisterParty("SupplierOutstanding");
        RegisterParty("PartyConfirmation");
        RegisterParty("BillPendingReceivable");
        RegisterParty("DueDatePayable");
        RegisterParty("PartyWiseSales");
        RegisterParty("PartyWisePurchase");
        RegisterParty("TopParties");

        RegisterLedger("Ledger");
    }

    private static void RegisterWhole(string key, string? description = null) =>
        Profiles[key] = new ReportDeliveryProfile
        {
            Mode = ReportDeliveryMode.WholeDocument,
            Description = description ?? "Send the full report view to one or more email addresses.",
            PrintTemplate = MapPrintTemplate(key)
        };

    /// <summary>
    /// Division-split reports are mostly stock and company-wise sales or purchase reports.
    /// </summary>
    private static void RegisterDivision(string key) =>
        Profiles[key] = new ReportDeliveryProfile
        {
            Mode = ReportDeliveryMode.SplitByCompanyDivision,
            Description = "One email and WhatsApp per division, with only that division's rows, even when the report shows every division.",
            PrintTemplate = MapPrintTemplate(key)
        };

    /// <summary>
    /// Party-split reports cover outstanding, confirmation, pending-bill and party-wise sales or
    /// purchase reports.
    /// </summary>
    private static void RegisterParty(string key) =>
        Profiles[key] = new ReportDeliveryProfile
        {
            Mode = ReportDeliveryMode.SplitByParty,
            Description = "One email and WhatsApp per party, with only that party's rows, even when the report is for every party or an area, route or city.",
            PrintTemplate = MapPrintTemplate(key)
        };

    /// <summary>
    /// Only the Ledger key uses per-ledger-account splitting.
    /// </summary>
    private static void RegisterLedger(string key) =>
        Profiles[key] = new ReportDeliveryProfile
        {
            Mode = ReportDeliveryMode.SplitByLedgerAccount,
            Description = "One email and WhatsApp per party ledger, even when the report covers every account or an area, route or city.",
            PrintTemplate = MapPrintTemplate(key)
        };

    /// <summary>
    /// Three layout templates map to matching kinds, and any other template, including one for an
    /// unlisted key, becomes StandardGrid.
    /// </summary>
    private static ReportPrintTemplateKind MapPrintTemplate(string reportKey)
    {
        return ReportPrintLayoutCatalog.GetTemplate(reportKey) switch
        {
            ReportPrintTemplate.OutstandingStatement => ReportPrintTemplateKind.OutstandingStatement,
            ReportPrintTemplate.LedgerAccount => ReportPrintTemplateKind.LedgerAccount,
            ReportPrintTemplate.StockDivisionStatement => ReportPrintTemplateKind.StockDivisionStatement,
            _ => ReportPrintTemplateKind.StandardGrid
        };
    }
}
