/*
 * Maps report keys to runner methods and turns each runner's rows into a screen result.
 * Definitions is filled once by the static constructor through RegisterAll. GetRequired, TryGet
 * and GetAll only read it. RunWithOptions is the options-based entry: DepartmentalDrugReport gets
 * first claim on a key, then a key switch runs, and unmatched keys fall through to RunAsync, which
 * takes only a filter and runtime options and builds ReportRunOptions itself where a runner needs
 * them. Most runners here fetch rows from the engine, group them with
 * ReportResultBuilder.ApplyHierarchyToDisplayRows and wrap them through DisplayRowResult with a
 * title, an info line and a hint line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services.Reporting;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Services;

public static partial class ReportCatalogService
{
    /// <summary>
    /// Lookups ignore case through StringComparer.OrdinalIgnoreCase, so "salesregister" finds the
    /// "SalesRegister" entry. The switch expressions in RunWithOptions and RunAsync compare strings
    /// exactly. A key that matches here only by case therefore reaches RunAsync's default arm and
    /// throws, unless DepartmentalDrugReport or MasterListReportCatalog claims it first.
    /// </summary>
    private static readonly Dictionary<string, ReportDefinition> Definitions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The runtime runs this once, before the first use of any static member, so Definitions is
    /// filled before any lookup. If RegisterAll throws, the type fails to initialize and every
    /// later call on the class throws TypeInitializationException.
    /// </summary>
    static ReportCatalogService()
    {
        RegisterAll();
    }

    /// <summary>
    /// Throws InvalidOperationException with the key in the message when no definition is
    /// registered. A null key makes Dictionary.TryGetValue throw ArgumentNullException before that
    /// check is reached.
    /// </summary>
    public static ReportDefinition GetRequired(string key)
    {
        if (!Definitions.TryGetValue(key, out var d))
            throw new InvalidOperationException($"Unknown report key: {key}");
        return d;
    }

    /// <summary>
    /// On a miss, definition is left as null. The null-forgiving operator only silences the
    /// nullable warning, so callers must check the returned bool before using it.
    /// </summary>
    public static bool TryGet(string key, out ReportDefinition definition) =>
        Definitions.TryGetValue(key, out definition!);

    /// <summary>
    /// Returns the backing dictionary itself, not a copy, typed as read-only. It keeps the
    /// case-insensitive comparer for lookups.
    /// </summary>
    public static IReadOnlyDictionary<string, ReportDefinition> GetAll() => Definitions;

    /// <summary>
    /// Several arms mutate runOptions before calling the engine, so the caller's object comes back
    /// changed. services is optional, but the SupplierOutstanding and DynamicTrade arms dereference
    /// it with the null-forgiving operator. DynamicTrade also resolves IDatabaseManager from it, so
    /// callers must pass a provider for those keys.
    /// </summary>
    public static async Task<ReportScreenResult> RunWithOptions(
        string key,
        IReportEngine engine,
        ReportRunOptions runOptions,
        IServiceProvider? services = null)
    {
        // This check runs before the switch, so any key DepartmentalDrugReport claims goes to it
        // even if the switch has an arm for that key.
        if (DepartmentalDrugReport.Handles(key))
            return await DepartmentalDrugReport.RunAsync(key, runOptions, services);

        // Arms are tested top to bottom. The MasterListReportCatalog guard sits above TrialBalance
        // through PurchaseGstRegister, so a key the catalog claims never reaches those arms.
        // "HsnSummary" is an alias of "SaleHsnWiseGst" and "PartyWiseGst" of "SalePartyWiseGst".
        // The default arm passes on only Filter and Runtime, so every other option on runOptions
        // is dropped for keys handled there.
        return key switch
        {
            "SalesRegister" => await ConfigurableSalesRegister(engine, runOptions),
            "InvoiceDetailRegister" => await InvoiceDetailRegister(engine, runOptions),
            "SalesReturnRegister" => await ConfigurableSalesReturnRegister(engine, runOptions),
            "PurchaseRegister" => await ConfigurablePurchaseRegister(engine, runOptions),
            "QuotationRegister" => await QuotationRegister(engine, runOptions.Filter),
            "ExtraSchemeClaim" => await ExtraSchemeClaim(engine, runOptions),
            "PendingSchemeClaims" => await RunPendingSchemeClaimsAsync(engine, runOptions.Filter),
            "DailySalesSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailySalesSummary"),
            "DailyPurchaseSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailyPurchaseSummary"),
            "DailySalesReturnSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailySalesReturnSummary"),
            "DailyPurchaseReturnSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailyPurchaseReturnSummary"),
            "DailyReceiptSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailyReceiptSummary"),
            "DailyPaymentSummary" => await DailyDateSummary(engine, runOptions.Filter, "DailyPaymentSummary"),
            "DailyTransactionSummary" => await DailyTransactionSummaryWithOptions(engine, runOptions),
            "CompanyWiseSales" => await CompanyHierarchySales(engine, runOptions),
            "CompanyItemPartySales" => await CompanyLayoutSales(engine, runOptions, CompanySalesLayout.CompanyItemParty),
            "CompanyPartyItemSales" => await CompanyLayoutSales(engine, runOptions, CompanySalesLayout.CompanyPartyItem),
            "PartyItemSales" => await CompanyLayoutSales(engine, runOptions, CompanySalesLayout.PartyItem),
            "ItemPartySales" => await CompanyLayoutSales(engine, runOptions, CompanySalesLayout.ItemParty),
            "PartyItemPurchase" => await CompanyLayoutPurchase(engine, runOptions, CompanySalesLayout.PartyItem),
            "ItemPartyPurchase" => await CompanyLayoutPurchase(engine, runOptions, CompanySalesLayout.ItemParty),
            "StockSalesStatement" => await StockSalesStatement(engine, runOptions),
            "StockSummary" => await BuildStockValuationResultAsync(engine, runOptions),
            "StockValuation" => await BuildStockLedgerResultAsync(engine, runOptions),
            "NonMovingStock" => await NonMovingStock(engine, runOptions),
            "BillPendingReceivable" => await BillPending(engine, runOptions),
            "SupplierOutstanding" => await SupplierOutstanding(runOptions, services!),
            "ExpiredStock" => await RunMExpiredReportAsync(engine, runOptions),
            "DynamicTrade" => await new DynamicTradeReportBuilder().BuildAsync(
                runOptions,
                FinancialYearReportScope.Resolve(services!.GetRequiredService<IDatabaseManager>())),
            "MonthwiseStatement" => await MonthwiseStatement(runOptions, services),
            "SalesYearComparison" or "PurchaseYearComparison" =>
                await YearComparison(key, runOptions, services),
            "StockYearComparison" or "BalanceSheetYearComparison" or "ProfitLossYearComparison"
                or "OutstandingYearComparison" or "AccountHeadYearComparison" =>
                await FinancialYearComparison(key, runOptions, services),
            _ when MasterListReportCatalog.IsMasterList(key) =>
                await MasterListReport(key, runOptions, services),
            "TrialBalance" => await TrialBalance(engine, runOptions),
            "TradingAccount" => await TradingAccount(engine, runOptions),
            "ProfitLoss" => await ProfitLoss(engine, runOptions),
            "BalanceSheet" => await BalanceSheet(engine, runOptions),
            "ProductProfit" => await BuildProfitReportResultAsync(engine, runOptions, services),
            "BillWiseProfit" => await BillWiseProfitReport(runOptions, engine, services),
            "SaleTaxWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.TaxWise, runOptions, "Sale Tax-wise GST"),
            "SaleHsnWiseGst" or "HsnSummary" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.HsnWise, runOptions, "Sale HSN-wise GST"),
            "PartyWiseGst" or "SalePartyWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.PartyWise, runOptions, "Sale Party-wise GST"),
            "SaleGstRegister" => await GstRegister(engine, runOptions, GstAnalyticalSide.Sale, "Sale GST Register"),
            "PurchaseTaxWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.TaxWise, runOptions, "Purchase Tax-wise GST"),
            "PurchaseHsnWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.HsnWise, runOptions, "Purchase HSN-wise GST"),
            "PurchasePartyWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.PartyWise, runOptions, "Purchase Party-wise GST"),
            "PurchaseGstRegister" => await GstRegister(engine, runOptions, GstAnalyticalSide.Purchase, "Purchase GST Register"),
            _ => await RunAsync(key, engine, runOptions.Filter, runOptions.Runtime)
        };
    }

    /// <summary>
    /// This dispatcher works from a filter and runtime options alone. Runners that need a
    /// ReportRunOptions get one from LegacyOptions(key, filter, true) or from an object built
    /// inline. Several keys, such as DayBook, Ledger and PartyWiseSales, are handled only here, and
    /// some keys shared with RunWithOptions go to different runners here. For example,
    /// SalesRegister calls SalesRegister(engine, filter) instead of the configurable generator.
    /// </summary>
    public static async Task<ReportScreenResult> RunAsync(
        string key,
        IReportEngine engine,
        ReportFilter filter,
        ReportRuntimeOptions options)
    {
        // Any key not listed throws InvalidOperationException naming the key. The inline
        // BillPendingReceivable options turn on the grand total and show both group levels as
        // headings. The inline ExpiredStock options carry only Runtime, with no Filter.
        // "Outstanding" and "CustomerOutstanding" run the same Outstanding runner.
        return key switch
        {
            "SalesRegister" => await SalesRegister(engine, filter),
            "SalesReturnRegister" => await SalesReturnRegister(engine, filter),
            "QuotationRegister" => await QuotationRegister(engine, filter),
            "ExtraSchemeClaim" => await ExtraSchemeClaim(engine, LegacyOptions("ExtraSchemeClaim", filter, true)),
            "PendingSchemeClaims" => await RunPendingSchemeClaimsAsync(engine, filter),
            "PartyWiseSales" => await PartyWiseSales(engine, filter),
            "ProductWiseSales" => await ProductWiseSales(engine, filter),
            "DailyItemSaleStockSummary" => await RunDailyItemSaleStockSummaryAsync(
                engine,
                LegacyOptions("DailyItemSaleStockSummary", filter, true)),
            "SalesmanWiseSales" => await SalesmanWiseSales(engine, filter),
            "CompanyWiseSales" => await CompanyWiseSales(engine, filter),
            "AreaWiseSales" => await AreaWiseSales(engine, filter),
            "MonthlySalesComparison" => await MonthlySalesComparison(engine, options),
            "BillPendingReceivable" => await BillPending(
                engine,
                new ReportRunOptions
                {
                    ReportKey = "BillPendingReceivable",
                    Filter = filter,
                    ShowGrandTotal = true,
                    GroupDisplay = ReportGroupDisplay.Heading,
                    SubGroupDisplay = ReportGroupDisplay.Heading
                }),
            "PurchaseRegister" => await PurchaseRegister(engine, filter),
            "PurchaseReturnRegister" => await PurchaseReturnRegister(engine, filter),
            "PendingPurchaseReturnChallanClaims" => await RunPendingPurchaseReturnChallanClaimsAsync(engine, filter),
            "PartyWisePurchase" => await PartyWisePurchase(engine, filter),
            "ProductWisePurchase" => await ProductWisePurchase(engine, filter),
            "CompanyWisePurchase" => await CompanyWisePurchase(engine, filter),
            "DueDatePayable" => await DueDatePayable(engine, filter),
            "RateComparison" => await RateComparison(engine, filter, options),
            "StockSummary" => await BuildStockValuationResultAsync(engine, LegacyOptions("StockSummary", filter, true)),
            "BatchStockDetail" => await BatchStockDetail(engine, filter),
            "NearExpiry" => await RunNearExpiryAsync(engine, options),
            "ExpiredStock" => await RunMExpiredReportAsync(engine, new ReportRunOptions { ReportKey = "ExpiredStock", Runtime = options }),
            "NegativeStock" => await NegativeStock(engine),
            "MinStockAlert" => await MinStockAlert(engine),
            "StockMovement" => await StockMovement(engine, filter, options),
            "NonMovingStock" => await NonMovingStock(engine, new ReportRunOptions { ReportKey = "NonMovingStock", Filter = filter, Runtime = options }),
            "StockValuation" => await BuildStockLedgerResultAsync(engine, LegacyOptions("StockValuation", filter, true)),
            "ProductProfit" => await ProductProfit(engine, filter),
            "BillWiseProfit" => await BillWiseProfitReport(LegacyOptions("BillWiseProfit", filter, true), engine, null),
            "DayBook" => await DayBook(engine, filter),
            "TrialBalance" => await TrialBalance(engine, filter),
            "TradingAccount" => await TradingAccount(engine, LegacyOptions("TradingAccount", filter, true)),
            "ProfitLoss" => await ProfitLoss(engine, filter),
            "BalanceSheet" => await BalanceSheet(engine, filter),
            "Outstanding" => await Outstanding(engine, filter),
            "CustomerOutstanding" => await Outstanding(engine, filter),
            "CashBankBook" => await CashBankBookReport(engine, filter),
            "PartyConfirmation" => await PartyConfirmation(engine, filter),
            "Ledger" => await Ledger(engine, filter),
            "SalesmanPerformance" => await SalesmanPerformance(engine, filter),
            "DailySalesSummary" => await DailyDateSummary(engine, filter, "DailySalesSummary"),
            "DailyPurchaseSummary" => await DailyDateSummary(engine, filter, "DailyPurchaseSummary"),
            "DailySalesReturnSummary" => await DailyDateSummary(engine, filter, "DailySalesReturnSummary"),
            "DailyPurchaseReturnSummary" => await DailyDateSummary(engine, filter, "DailyPurchaseReturnSummary"),
            "DailyReceiptSummary" => await DailyDateSummary(engine, filter, "DailyReceiptSummary"),
            "DailyPaymentSummary" => await DailyDateSummary(engine, filter, "DailyPaymentSummary"),
            "DailyTransactionSummary" => await DailyTransactionSummary(engine, filter),
            "TopProducts" => await TopProducts(engine, filter, options),
            "TopParties" => await TopParties(engine, filter, options),
            "MovingItems" => await MovingItems(engine, filter),
            "SaleTaxWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.TaxWise, LegacyOptions("SaleTaxWiseGst", filter, true), "Sale Tax-wise GST"),
            "SaleHsnWiseGst" or "HsnSummary" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.HsnWise, LegacyOptions("SaleHsnWiseGst", filter, true), "Sale HSN-wise GST"),
            "SalePartyWiseGst" or "PartyWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Sale, GstAnalyticalKind.PartyWise, LegacyOptions("SalePartyWiseGst", filter, true), "Sale Party-wise GST"),
            "SaleGstRegister" => await GstRegister(engine, LegacyOptions("SaleGstRegister", filter, true), GstAnalyticalSide.Sale, "Sale GST Register"),
            "PurchaseTaxWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.TaxWise, LegacyOptions("PurchaseTaxWiseGst", filter, true), "Purchase Tax-wise GST"),
            "PurchaseHsnWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.HsnWise, LegacyOptions("PurchaseHsnWiseGst", filter, true), "Purchase HSN-wise GST"),
            "PurchasePartyWiseGst" => await RunMGstAnalyticalFamilyAsync(engine, GstAnalyticalSide.Purchase, GstAnalyticalKind.PartyWise, LegacyOptions("PurchasePartyWiseGst", filter, true), "Purchase Party-wise GST"),
            "PurchaseGstRegister" => await GstRegister(engine, LegacyOptions("PurchaseGstRegister", filter, true), GstAnalyticalSide.Purchase, "Purchase GST Register"),
            _ => throw new InvalidOperationException($"Report runner not implemented for '{key}'.")
        };
    }

    /// <summary>
    /// Builds a GST register by asking the engine for tax-wise analytical rows at detail level. It
    /// maps each row to a display row, applies the grouping set in runOptions, and titles the sheet
    /// with sheetName. The side parameter picks sale or purchase. The kind is always TaxWise,
    /// whichever register is asked for.
    /// </summary>
    private static async Task<ReportScreenResult> GstRegister(
        IReportEngine engine, ReportRunOptions runOptions,
        GstAnalyticalSide side, string sheetName)
    {
        // Overwrites whatever detail mode the caller chose, on the caller's own object, so the
        // engine returns per-document rows.
        runOptions.DetailMode = ReportDetailMode.Detail;
        var tax = await engine.GenerateGstAnalyticalReport(side, GstAnalyticalKind.TaxWise, runOptions);
        var display = ReportResultBuilder.ApplyHierarchyToDisplayRows(
            tax.Select(ToGstDisplayRow).ToList(),
            runOptions);
        // Counts only Data rows, so heading and total rows added by the hierarchy step are not
        // counted. For example, three documents under one heading with one subtotal give
        // "Documents: 3".
        return DisplayRowResult(display, sheetName,
            $"Documents: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click row to open entry. Esc = back to options.");
    }

    /// <summary>
    /// Copies the analytical row field by field and marks it as a Data row. InvoiceValue is the
    /// only field that changes name: it lands in NetTotal.
    /// </summary>
    private static ReportDisplayRow ToGstDisplayRow(GstAnalyticalRow r) => new ReportDisplayRow
    {
        RowKind = ReportRowKind.Data,
        EntryType = r.EntryType,
        DocumentId = r.DocumentId,
        DocumentNo = r.DocumentNo,
        DocumentDate = r.DocumentDate,
        PartyId = r.PartyId,
        PartyName = r.PartyName,
        City = r.City,
        GSTIN = r.GSTIN,
        PlaceOfSupply = r.PlaceOfSupply,
        ProductName = r.ProductName,
        GSTRate = r.GSTRate,
        Qty = r.Qty,
        TaxableAmount = r.TaxableAmount,
        CGSTAmount = r.CGSTAmount,
        SGSTAmount = r.SGSTAmount,
        IGSTAmount = r.IGSTAmount,
        GSTAmount = r.GSTAmount,
        NetTotal = r.InvoiceValue
    };

    /// <summary>
    /// The order of the two blanking passes matters. BlankRepeatedHeaderAmounts works on the flat
    /// engine rows before grouping, and BlankRepeatedHeaderText works on the rows after
    /// ApplyHierarchyToDisplayRows has inserted its own rows. Swapping either pass around the
    /// grouping call changes which rows it sees.
    /// </summary>
    private static async Task<ReportScreenResult> InvoiceDetailRegister(IReportEngine engine, ReportRunOptions runOptions)
    {
        var display = await engine.GenerateInvoiceDetailRegister(runOptions);
        InvoiceDetailRegisterDisplay.BlankRepeatedHeaderAmounts(display);
        display = ReportResultBuilder.ApplyHierarchyToDisplayRows(display, runOptions);
        InvoiceDetailRegisterDisplay.BlankRepeatedHeaderText(display);
        return DisplayRowResult(display, "Invoice Detail Register",
            $"Lines: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click a line to open the bill. Esc = back to options.");
    }

    /// <summary>
    /// Passes runOptions straight to the engine and then groups the result. The info line counts
    /// Data rows only.
    /// </summary>
    private static async Task<ReportScreenResult> ConfigurableSalesRegister(IReportEngine engine, ReportRunOptions runOptions)
    {
        var display = await engine.GenerateConfigurableSalesRegister(runOptions);
        display = ReportResultBuilder.ApplyHierarchyToDisplayRows(display, runOptions);
        return DisplayRowResult(display, "Sales Register",
            $"Documents: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click row to open entry. Esc = back to options.");
    }

    /// <summary>
    /// Reuses the sales register generator with sales turned off and returns turned on. Both flags
    /// are written onto the caller's runOptions, so reusing that object afterwards for a plain
    /// sales register would still exclude sales.
    /// </summary>
    private static async Task<ReportScreenResult> ConfigurableSalesReturnRegister(IReportEngine engine, ReportRunOptions runOptions)
    {
        runOptions.IncludeSales = false;
        runOptions.IncludeSalesReturn = true;
        var display = await engine.GenerateConfigurableSalesRegister(runOptions);
        display = ReportResultBuilder.ApplyHierarchyToDisplayRows(display, runOptions);
        return DisplayRowResult(display, "Sales Return Register",
            $"Documents: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click row to open entry. Esc = back to options.");
    }

    /// <summary>
    /// Works the same way as ConfigurableSalesRegister, but with the purchase register generator.
    /// </summary>
    private static async Task<ReportScreenResult> ConfigurablePurchaseRegister(IReportEngine engine, ReportRunOptions runOptions)
    {
        var display = await engine.GenerateConfigurablePurchaseRegister(runOptions);
        display = ReportResultBuilder.ApplyHierarchyToDisplayRows(display, runOptions);
        return DisplayRowResult(display, "Purchase Register",
            $"Documents: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click row to open entry. Esc = back to options.");
    }

    /// <summary>
    /// Chooses between two paths. Summary mode with no group levels gets the flat company-wise
    /// summary from GenerateCompanyWiseSales, built from the filter only. Any other combination,
    /// such as Summary with one or more group levels, or Detail mode, goes through
    /// GenerateCompanyHierarchySales and the hierarchy step.
    /// </summary>
    private static async Task<ReportScreenResult> CompanyHierarchySales(IReportEngine engine, ReportRunOptions runOptions)
    {
        if (runOptions.DetailMode == ReportDetailMode.Summary && runOptions.GroupHierarchy.Count == 0)
        {
            var companyWise = await engine.GenerateCompanyWiseSales(runOptions.Filter);
            return SummaryReport(
                companyWise.Entries,
                companyWise.GrandTotal,
                "Company-wise Sales",
                "Enter or double-click to drill down.");
        }

        // Only this path uses the full runOptions. The summary path above sees only
        // runOptions.Filter.
        var flat = await engine.GenerateCompanyHierarchySales(runOptions);
        var display = ReportResultBuilder.ApplyHierarchyToDisplayRows(flat, runOptions);
        return DisplayRowResult(
            display,
            "Company-wise Sales",
            $"Lines: {display.Count(r => r.RowKind == ReportRowKind.Data)}",
            "Enter or double-click company/party/product line. Esc = back to options.");
    }

    /// <summary>
    /// Sales and purchase layouts share one engine call, told apart by isPurchase. Both finish in
    /// FinishTradeLayout, so row shaping and the info text are the same for all layouts.
    /// </summary>
    private static async Task<ReportScreenResult> CompanyLayoutSales(
        IReportEngine engine, ReportRunOptions runOptions, CompanySalesLayout layout)
    {
        var flat = await engine.GenerateTradeLayoutReport(runOptions, layout, isPurchase: false);
        return FinishTradeLayout(flat, runOptions, layout, isPurchase: false);
    }

    /// <summary>
    /// Same as CompanyLayoutSales with isPurchase set to true, which reaches both the engine and
    /// the title lookup.
    /// </summary>
    private static async Task<ReportScreenResult> CompanyLayoutPurchase(
        IReportEngine engine, ReportRunOptions runOptions, CompanySalesLayout layout)
    {
        var flat = await engine.GenerateTradeLayoutReport(runOptions, layout, isPurchase: true);
        return FinishTradeLayout(flat, runOptions, layout, isPurchase: true);
    }

    /// <summary>
    /// Builds the display rows with PharmaTrackReportDisplayBuilder.BuildSalesRows instead of
    /// ApplyHierarchyToDisplayRows, passing the layout, detail mode, group hierarchy and both group
    /// display settings. For example, with CompanyIds null, 12 engine rows and Summary mode
    /// yielding 5 Data rows, info becomes "Summary lines: 5" followed by the company tip.
    /// </summary>
    private static ReportScreenResult FinishTradeLayout(
        List<ReportDisplayRow> flat,
        ReportRunOptions runOptions,
        CompanySalesLayout layout,
        bool isPurchase)
    {
        var display = PharmaTrackReportDisplayBuilder.BuildSalesRows(
            flat, layout, runOptions.DetailMode, runOptions.GroupHierarchy,
            runOptions.GroupDisplay, runOptions.SubGroupDisplay);
        var title = ResolveTradeLayoutTitle(layout, isPurchase);
        var lines = display.Count(r => r.RowKind == ReportRowKind.Data);
        // A null list and an empty list both count as "all companies" and trigger the tip below.
        var wideCompanyFilter = runOptions.CompanyIds == null || runOptions.CompanyIds.Count == 0;
        // The empty check uses the engine's flat rows, not the built display, so the filter hint
        // appears only when the engine returned nothing.
        var info = flat.Count == 0
            ? "No lines for selected filters / date range. Clear Company or Product filters if they were left from a previous run."
            : runOptions.DetailMode == ReportDetailMode.Summary
                ? $"Summary lines: {lines}"
                : $"Detail lines: {lines}";
        // The tip is appended only when rows exist. An empty result already carries the filter
        // hint.
        if (wideCompanyFilter && flat.Count > 0)
            info += " Tip: pick ≥1 company/division to focus the report (empty = all).";
        return DisplayRowResult(display, title, info, "Esc = back to options.");
    }
}
