/*
 * Connects the main window's menu to the toolbar action ids that MainToolbarConfigService knows.
 * TagMenuItems walks a menu tree and writes an action id into the Tag of each item whose
 * cleaned-up header matches the header table, the alias table or a report title, leaving
 * already-tagged items alone. ResolveActionFromClick later reads that Tag back when an item is
 * used, and TryResolveAction offers a separate lookup keyed by click-handler method name.
 * AssignToToolbar takes such an id, loads the saved toolbar layout, adds or re-shows the entry
 * with an optional shortcut, checks that shortcut against other visible entries, saves, and
 * reports the outcome as an AssignToolbarResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex.Services;

/// <summary>
/// Bridges main menu items to toolbar action ids (Tag on MenuItem).
/// </summary>
public static class MainMenuToolbarBridgeService
{
    /// <summary>Maps WPF menu Click_ handler names to toolbar action ids.</summary>
    private static readonly IReadOnlyDictionary<string, string> HandlerToAction = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Dashboard_Click"] = "Dashboard",
        ["SwitchUser_Click"] = "SwitchUser",
        ["ProductMaster_Click"] = "ProductMaster",
        ["PartyMaster_Click"] = "PartyMaster",
        ["MainCompanyMaster_Click"] = "MainCompanyMaster",
        ["CompanyDivisionMaster_Click"] = "CompanyDivisionMaster",
        ["ItemGroupMaster_Click"] = "ItemGroupMaster",
        ["ItemCategoryMaster_Click"] = "ItemCategoryMaster",
        ["DrugSaltMaster_Click"] = "DrugSaltMaster",
        ["HSNMaster_Click"] = "HSNMaster",
        ["TaxMaster_Click"] = "TaxMaster",
        ["LevyTypeMaster_Click"] = "LevyTypeMaster",
        ["StateMaster_Click"] = "StateMaster",
        ["AreaMaster_Click"] = "AreaMaster",
        ["RootMaster_Click"] = "RootMaster",
        ["CategoryMaster_Click"] = "CategoryMaster",
        ["LedgerAccountGroupMaster_Click"] = "LedgerAccountGroupMaster",
        ["RetailPatientMaster_Click"] = "RetailPatientMaster",
        ["RetailDoctorMaster_Click"] = "RetailDoctorMaster",
        ["MainFirmMaster_Click"] = "MainFirmMaster",
        ["FinancialYearMaster_Click"] = "FinancialYearMaster",
        ["DocumentSeriesMaster_Click"] = "DocumentSeriesMaster",
        ["SalesmanMaster_Click"] = "SalesmanMaster",
        ["EmployeeMaster_Click"] = "EmployeeMaster",
        ["CityMaster_Click"] = "CityMaster",
        ["LedgerAccountMaster_Click"] = "LedgerAccountMaster",
        ["SalesInvoice_Click"] = "SalesInvoice",
        ["RetailSalesInvoice_Click"] = "RetailSalesInvoice",
        ["RetailSalesReturn_Click"] = "RetailSalesReturn",
        ["SalesReturn_Click"] = "SalesReturn",
        ["SalesReturnChallan_Click"] = "SalesReturnChallan",
        ["SalesChallan_Click"] = "SalesChallan",
        ["SalesOrder_Click"] = "SalesOrder",
        ["SalesQuotation_Click"] = "SalesQuotation",
        ["SchemeClaim_Click"] = "SchemeClaim",
        ["Payroll_Click"] = "Payroll",
        ["Attendance_Click"] = "Attendance",
        ["PurchaseInvoice_Click"] = "PurchaseInvoice",
        ["PurchaseReturn_Click"] = "PurchaseReturn",
        ["PurchaseReturnChallan_Click"] = "PurchaseReturnChallan",
        ["PurchaseChallan_Click"] = "PurchaseChallan",
        ["PurchaseOrder_Click"] = "PurchaseOrder",
        ["StockEntry_Click"] = "StockEntry",
        ["StockTransfer_Click"] = "StockTransfer",
        ["ExpiryReturn_Click"] = "ExpiryReturn",
        ["ReceiptVoucher_Click"] = "ReceiptVoucher",
        ["PaymentVoucher_Click"] = "PaymentVoucher",
        ["JournalVoucher_Click"] = "JournalVoucher",
        ["ChequeRegister_Click"] = "ChequeRegister",
        ["ChequeBook_Click"] = "ChequeBook",
        ["AdvanceChequeReceived_Click"] = "AdvanceChequeReceived",
        ["AdvanceChequeGiven_Click"] = "AdvanceChequeGiven",
        ["BlankChequeGiven_Click"] = "BlankChequeGiven",
        ["BankDepositSlip_Click"] = "BankDepositSlip",
        ["BankReconciliation_Click"] = "BankReconciliation",
        ["ChequePrinting_Click"] = "ChequePrinting",
        ["DataExport_Click"] = "DataExport",
        ["TallyExport_Click"] = "TallyExport",
        ["RateUpdate_Click"] = "RateUpdate",
        ["BulkTools_Click"] = "BulkTools",
        ["BatchEdit_Click"] = "BatchEdit",
        ["DebitNote_Click"] = "DebitNote",
        ["CreditNote_Click"] = "CreditNote",
        ["PartyStatus_Click"] = "PartyStatus",
        ["ProductStatus_Click"] = "ProductStatus",
        ["SalesRegister_Click"] = "SalesRegister",
        ["SalesReturnRegister_Click"] = "SalesReturnRegister",
        ["QuotationRegister_Click"] = "QuotationRegister",
        ["ExtraSchemeClaim_Click"] = "ExtraSchemeClaim",
        ["PendingSchemeClaims_Click"] = "PendingSchemeClaims",
        ["PartyWiseSales_Click"] = "PartyWiseSales",
        ["ProductWiseSales_Click"] = "ProductWiseSales",
        ["DailyItemSaleStockSummary_Click"] = "DailyItemSaleStockSummary",
        ["SalesmanWiseSales_Click"] = "SalesmanWiseSales",
        ["CompanyWiseSales_Click"] = "CompanyWiseSales",
        ["CompanyItemPartySales_Click"] = "CompanyItemPartySales",
        ["CompanyPartyItemSales_Click"] = "CompanyPartyItemSales",
        ["PartyItemSales_Click"] = "PartyItemSales",
        ["ItemPartySales_Click"] = "ItemPartySales",
        ["PartyItemPurchase_Click"] = "PartyItemPurchase",
        ["ItemPartyPurchase_Click"] = "ItemPartyPurchase",
        ["AreaWiseSales_Click"] = "AreaWiseSales",
        ["ProfitReportDatewise_Click"] = "ProductProfit",
        ["ProfitReportDivisionwise_Click"] = "ProductProfit",
        ["ProfitReportItemwise_Click"] = "ProductProfit",
        ["ProfitReportAreawise_Click"] = "ProductProfit",
        ["ProfitReportRoutewise_Click"] = "ProductProfit",
        ["ProfitReportCitywise_Click"] = "ProductProfit",
        ["BillWiseProfit_Click"] = "BillWiseProfit",
        ["MonthlySalesComparison_Click"] = "MonthlySalesComparison",
        ["SalesYearComparison_Click"] = "SalesYearComparison",
        ["PurchaseYearComparison_Click"] = "PurchaseYearComparison",
        ["BillWisePending_Click"] = "BillPendingReceivable",
        ["PurchaseRegister_Click"] = "PurchaseRegister",
        ["PurchaseReturnRegister_Click"] = "PurchaseReturnRegister",
        ["PartyWisePurchase_Click"] = "PartyWisePurchase",
        ["ProductWisePurchase_Click"] = "ProductWisePurchase",
        ["CompanyWisePurchase_Click"] = "CompanyWisePurchase",
        ["DueDatePayable_Click"] = "DueDatePayable",
        ["RateComparison_Click"] = "RateComparison",
        ["StockSummary_Click"] = "StockSummary",
        ["BatchWiseStock_Click"] = "BatchStockDetail",
        ["NearExpiry_Click"] = "NearExpiry",
        ["ExpiredStock_Click"] = "ExpiredStock",
        ["NegativeStock_Click"] = "NegativeStock",
        ["MinStockAlert_Click"] = "MinStockAlert",
        ["StockMovement_Click"] = "StockMovement",
        ["NonMovingStock_Click"] = "NonMovingStock",
        ["StockValuation_Click"] = "StockValuation",
        ["StockSalesStatement_Click"] = "StockSalesStatement",
        ["StockYearComparison_Click"] = "StockYearComparison",
        ["LedgerReport_Click"] = "Ledger",
        ["AccountAdjustment_Click"] = "AccountAdjustment",
        ["DayBook_Click"] = "DayBook",
        ["TrialBalance_Click"] = "TrialBalance",
        ["TradingAccount_Click"] = "TradingAccount",
        ["ProfitAndLoss_Click"] = "ProfitLoss",
        ["BalanceSheet_Click"] = "BalanceSheet",
        ["ProfitLossYearComparison_Click"] = "ProfitLossYearComparison",
        ["BalanceSheetYearComparison_Click"] = "BalanceSheetYearComparison",
        ["OutstandingReport_Click"] = "Outstanding",
        ["OutstandingYearComparison_Click"] = "OutstandingYearComparison",
        ["AccountHeadYearComparison_Click"] = "AccountHeadYearComparison",
        ["CashBankBook_Click"] = "CashBankBook",
        ["BalanceConfirmation_Click"] = "PartyConfirmation",
        ["GSTR1_Click"] = "GSTR1",
        ["GSTR2_Click"] = "GSTR2",
        ["GSTR4Quarterly_Click"] = "GSTR4Quarterly",
        ["GSTR4Annual_Click"] = "GSTR4Annual",
        ["GSTR9_Click"] = "GSTR9",
        ["GSTR3B_Click"] = "Gstr3B",
        ["HSNSummary_Click"] = "SaleHsnWiseGst",
        ["PartyWiseGST_Click"] = "SalePartyWiseGst",
        ["SaleTaxWiseGst_Click"] = "SaleTaxWiseGst",
        ["SaleHsnWiseGst_Click"] = "SaleHsnWiseGst",
        ["SalePartyWiseGst_Click"] = "SalePartyWiseGst",
        ["SaleGstRegister_Click"] = "SaleGstRegister",
        ["PurchaseTaxWiseGst_Click"] = "PurchaseTaxWiseGst",
        ["PurchaseHsnWiseGst_Click"] = "PurchaseHsnWiseGst",
        ["PurchasePartyWiseGst_Click"] = "PurchasePartyWiseGst",
        ["PurchaseGstRegister_Click"] = "PurchaseGstRegister",
        ["SalesmanPerformance_Click"] = "SalesmanPerformance",
        ["DailySalesSummary_Click"] = "DailySalesSummary",
        ["DailyPurchaseSummary_Click"] = "DailyPurchaseSummary",
        ["DailySalesReturnSummary_Click"] = "DailySalesReturnSummary",
        ["DailyPurchaseReturnSummary_Click"] = "DailyPurchaseReturnSummary",
        ["DailyReceiptSummary_Click"] = "DailyReceiptSummary",
        ["DailyPaymentSummary_Click"] = "DailyPaymentSummary",
        ["DailyTransactionSummary_Click"] = "DailyTransactionSummary",
        ["TopProducts_Click"] = "TopProducts",
        ["TopParties_Click"] = "TopParties",
        ["SlowFastMoving_Click"] = "MovingItems",
        ["Backup_Click"] = "Backup",
        ["Settings_Click"] = "Settings",
        ["CascadeWindows_Click"] = "Cascade",
        ["TileHorizontal_Click"] = "TileHorizontal",
        ["TileVertical_Click"] = "TileVertical"
    };

    /// <summary>Fallback when Tag is absent.</summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderToAction = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Dashboard"] = "Dashboard",
        ["Product Master"] = "ProductMaster",
        ["Party/Account Master"] = "PartyMaster",
        ["Main Company Master"] = "MainCompanyMaster",
        ["Company Division Master"] = "CompanyDivisionMaster",
        ["Item Group Master"] = "ItemGroupMaster",
        ["Item Category Master"] = "ItemCategoryMaster",
        ["Drug/Salt Master"] = "DrugSaltMaster",
        ["HSN Master"] = "HSNMaster",
        ["Tax Master"] = "TaxMaster",
        ["Levy Type Master"] = "LevyTypeMaster",
        ["State Master"] = "StateMaster",
        ["Area Master"] = "AreaMaster",
        ["Root Master"] = "RootMaster",
        ["Category Master"] = "CategoryMaster",
        ["Ledger Account Head Master"] = "LedgerAccountGroupMaster",
        ["Retail Patient Master"] = "RetailPatientMaster",
        ["Retail Doctor Master"] = "RetailDoctorMaster",
        ["Main Firm Master"] = "MainFirmMaster",
        ["Financial Year Master"] = "FinancialYearMaster",
        ["Document Series Master"] = "DocumentSeriesMaster",
        ["Salesman Master"] = "SalesmanMaster",
        ["Employee Master"] = "EmployeeMaster",
        ["City Master"] = "CityMaster",
        ["Ledger Account Master"] = "LedgerAccountMaster",
        ["Sales Invoice"] = "SalesInvoice",
        ["Cheque Register"] = "ChequeRegister",
        ["Cheque Book Management"] = "ChequeBook",
        ["Cheque Books"] = "ChequeBook",
        ["PDC / Advance Cheque Received"] = "AdvanceChequeReceived",
        ["Cheques Received (PDC)"] = "AdvanceChequeReceived",
        ["PDC / Advance Cheque Given"] = "AdvanceChequeGiven",
        ["Cheques Given (PDC)"] = "AdvanceChequeGiven",
        ["Blank Security Cheque Given"] = "BlankChequeGiven",
        ["Security Cheques to Supplier"] = "BlankChequeGiven",
        ["Bank Deposit Slip"] = "BankDepositSlip",
        ["Deposit Cheques"] = "BankDepositSlip",
        ["Bank Reconciliation"] = "BankReconciliation",
        ["Match Bank Statement"] = "BankReconciliation",
        ["Cheque Printing (Blank / Filled)"] = "ChequePrinting",
        ["Print Cheques"] = "ChequePrinting",
        ["Retail Pharmacy Sale"] = "RetailSalesInvoice",
        ["Retail Sale Return"] = "RetailSalesReturn",
        ["Sales Return (Credit Note)"] = "SalesReturn",
        ["Sales Return Challan"] = "SalesReturnChallan",
        ["Sales Challan"] = "SalesChallan",
        ["Sales Order"] = "SalesOrder",
        ["Sales Quotation"] = "SalesQuotation",
        ["Scheme Claim"] = "SchemeClaim",
        ["Payroll"] = "Payroll",
        ["Attendance"] = "Attendance",
        ["Purchase Invoice"] = "PurchaseInvoice",
        ["Purchase Return (Debit Note)"] = "PurchaseReturn",
        ["Purchase Return Challan"] = "PurchaseReturnChallan",
        ["Purchase Challan"] = "PurchaseChallan",
        ["Purchase Order"] = "PurchaseOrder",
        ["Stock Entry (Add/Reduce)"] = "StockEntry",
        ["Stock Transfer"] = "StockTransfer",
        ["Self Expiry / Breakage"] = "ExpiryReturn",
        ["Receipt Voucher"] = "ReceiptVoucher",
        ["Payment Voucher"] = "PaymentVoucher",
        ["Journal Voucher"] = "JournalVoucher",
        ["Debit Note"] = "DebitNote",
        ["Credit Note"] = "CreditNote",
        ["Party Status"] = "PartyStatus",
        ["Product Status"] = "ProductStatus",
        ["Backup Database"] = "Backup",
        ["Settings"] = "Settings",
        ["Cascade"] = "Cascade",
        ["Tile Horizontally"] = "TileHorizontal",
        ["Tile Vertically"] = "TileVertical"
    };

    /// <summary>Visible-text aliases that differ from catalog titles.</summary>
    private static readonly IReadOnlyDictionary<string, string> HeaderAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Sales Register"] = "SalesRegister",
        ["Invoice Detail Register"] = "InvoiceDetailRegister",
        ["Sales Return Register"] = "SalesReturnRegister",
        ["Quotation Register"] = "QuotationRegister",
        ["Extra Scheme / Claim"] = "ExtraSchemeClaim",
        ["Pending Scheme Claims"] = "PendingSchemeClaims",
        ["Party-wise Sales Summary"] = "PartyWiseSales",
        ["Product-wise Sales Summary"] = "ProductWiseSales",
        ["Daily Item Sale + Stock (Reorder)"] = "DailyItemSaleStockSummary",
        ["Salesman-wise Sales Summary"] = "SalesmanWiseSales",
        ["Company-wise Sales"] = "CompanyWiseSales",
        ["Company-Item-Party Sales"] = "CompanyItemPartySales",
        ["Company-Party-Item Sales"] = "CompanyPartyItemSales",
        ["Party-Item Sales"] = "PartyItemSales",
        ["Item-Party Sales"] = "ItemPartySales",
        ["Party-Item Purchase"] = "PartyItemPurchase",
        ["Item-Party Purchase"] = "ItemPartyPurchase",
        ["Area-wise Sales"] = "AreaWiseSales",
        ["Profit Report"] = "ProductProfit",
        ["Datewise Profit"] = "ProductProfit",
        ["Divisionwise Profit"] = "ProductProfit",
        ["Itemwise Profit"] = "ProductProfit",
        ["Areawise Profit"] = "ProductProfit",
        ["Routewise Profit"] = "ProductProfit",
        ["Citywise Profit"] = "ProductProfit",
        ["Bill-wise Profit"] = "BillWiseProfit",
        ["Product-wise Profit"] = "ProductProfit",
        ["Monthly Sales Comparison"] = "MonthlySalesComparison",
        ["Sales FY Comparison"] = "SalesYearComparison",
        ["Bill-wise Pending"] = "BillPendingReceivable",
        ["Purchase Register"] = "PurchaseRegister",
        ["Purchase Return Register"] = "PurchaseReturnRegister",
        ["Party-wise Purchase Summary"] = "PartyWisePurchase",
        ["Product-wise Purchase Summary"] = "ProductWisePurchase",
        ["Company-wise Purchase"] = "CompanyWisePurchase",
        ["Due Date-wise Payable"] = "DueDatePayable",
        ["Rate Comparison"] = "RateComparison",
        ["Purchase FY Comparison"] = "PurchaseYearComparison",
        ["Stock FY Comparison"] = "StockYearComparison",
        ["Comparative P&L"] = "ProfitLossYearComparison",
        ["Comparative Balance Sheet"] = "BalanceSheetYearComparison",
        ["Outstanding FY Comparison"] = "OutstandingYearComparison",
        ["Account Head FY Comparison"] = "AccountHeadYearComparison",
        ["Stock Summary"] = "StockSummary",
        ["Batch-wise Stock Detail"] = "BatchStockDetail",
        ["Near Expiry Report"] = "NearExpiry",
        ["Expired Stock Report"] = "ExpiredStock",
        ["Negative Stock Report"] = "NegativeStock",
        ["Minimum Stock Alert"] = "MinStockAlert",
        ["Stock Movement"] = "StockMovement",
        ["Non-Moving Stock"] = "NonMovingStock",
        ["Stock Valuation"] = "StockValuation",
        ["Stock & Sales Statement"] = "StockSalesStatement",
        ["Ledger"] = "Ledger",
        ["Day Book"] = "DayBook",
        ["Trial Balance"] = "TrialBalance",
        ["Trading Account"] = "TradingAccount",
        ["Profit and Loss"] = "ProfitLoss",
        ["Balance Sheet"] = "BalanceSheet",
        ["Outstanding Report"] = "Outstanding",
        ["Cash/Bank Book"] = "CashBankBook",
        ["Balance Confirmation"] = "PartyConfirmation",
        ["GSTR-1"] = "GSTR1",
        ["GSTR-3B"] = "Gstr3B",
        ["HSN Summary"] = "SaleHsnWiseGst",
        ["Party-wise GST"] = "SalePartyWiseGst",
        ["Tax-wise"] = "SaleTaxWiseGst",
        ["HSN-wise"] = "SaleHsnWiseGst",
        ["Party-wise"] = "SalePartyWiseGst",
        ["Sale GST Register"] = "SaleGstRegister",
        ["Purchase GST Register"] = "PurchaseGstRegister",
        ["Salesman Performance"] = "SalesmanPerformance",
        ["Daily Sales Summary"] = "DailySalesSummary",
        ["Daily Purchase Summary"] = "DailyPurchaseSummary",
        ["Daily Sales Return Summary"] = "DailySalesReturnSummary",
        ["Daily Purchase Return Summary"] = "DailyPurchaseReturnSummary",
        ["Daily Receipt Summary"] = "DailyReceiptSummary",
        ["Daily Payment Summary"] = "DailyPaymentSummary",
        ["Daily All Entries Summary"] = "DailyTransactionSummary",
        ["Top N Products"] = "TopProducts",
        ["Top N Parties"] = "TopParties",
        ["Slow/Fast Moving Items"] = "MovingItems"
    };

    /// <summary>
    /// Looks up the exact handler method name in the handler table; that table compares ordinally,
    /// so "dashboard_Click" misses where "Dashboard_Click" hits. Several profit handlers share the
    /// id "ProductProfit". On a miss it returns false and actionId holds null despite its
    /// non-nullable type.
    /// </summary>
    public static bool TryResolveAction(string handlerMethodName, out string actionId) =>
        HandlerToAction.TryGetValue(handlerMethodName, out actionId!);

    /// <summary>Tags every clickable main menu item with a toolbar action id.</summary>
    public static void TagMenuItems(Menu menuRoot)
    {
        // Visits every MenuItem under the root, parents before their children, so submenu headers
        // are matched as well as leaf items; a parent whose header matches a table gets a Tag too.
        foreach (var menuItem in EnumerateMenuItems(menuRoot))
        {
            // A non-blank string Tag already set, for example in XAML, wins over header matching,
            // and this skip also makes repeated calls leave earlier results unchanged. A Tag that
            // is not a string does not count here and is replaced if the header resolves.
            if (menuItem.Tag is string existing && !string.IsNullOrWhiteSpace(existing))
                continue;

            // The header's ToString text is used, so a plain string header such as "_Sales
            // Invoice" becomes "Sales Invoice" before lookup.
            var header = NormalizeMenuHeader(menuItem.Header?.ToString());
            // Items without usable header text keep whatever Tag they have.
            if (string.IsNullOrWhiteSpace(header))
                continue;

            // An unresolved header leaves the Tag untouched and raises no error, so that item
            // later yields null from ResolveActionFromClick.
            if (TryResolveActionIdFromHeader(header, out var actionId))
                menuItem.Tag = actionId;
        }
    }

    /// <summary>Strips number prefix and mnemonic underscore from a menu header.</summary>
    private static string NormalizeMenuHeader(string? header)
    {
        // Null, empty or whitespace headers normalise to an empty string, which TagMenuItems
        // treats as nothing to match.
        if (string.IsNullOrWhiteSpace(header))
            return string.Empty;

        // After MenuGoCatalog.StripNumberPrefix, every underscore is removed, not only the first
        // access-key marker, and the ends are trimmed; for example "_Tax Master " becomes "Tax
        // Master". The result must then match a table key exactly apart from letter case.
        return MenuGoCatalog.StripNumberPrefix(header).Replace("_", string.Empty).Trim();
    }

    /// <summary>Resolves toolbar id from canonical title, alias, or report title.</summary>
    private static bool TryResolveActionIdFromHeader(string header, out string actionId)
    {
        // The main header table is tried first and ignores case, so "TAX MASTER" still resolves to
        // "TaxMaster".
        if (HeaderToAction.TryGetValue(header, out actionId!))
            return true;

        // Aliases are only reached when the main table has no entry, so a header present in both
        // would take the main table's id.
        if (HeaderAliases.TryGetValue(header, out actionId!))
            return true;

        // As a last resort the report catalog is scanned in its enumeration order, and the first
        // report whose title equals the header, ignoring case, supplies its key as the action id.
        var byTitle = ReportCatalogService.GetAll()
            .FirstOrDefault(pair => string.Equals(pair.Value.Title, header, StringComparison.OrdinalIgnoreCase));
        // When no title matches, FirstOrDefault returns a default pair whose Key is null, so this
        // check separates a real hit from no hit.
        if (!string.IsNullOrEmpty(byTitle.Key))
        {
            actionId = byTitle.Key;
            return true;
        }

        // On failure the out value is an empty string rather than null; callers must rely on the
        // return value.
        actionId = string.Empty;
        return false;
    }

    /// <summary>Reads toolbar action id from the clicked menu item Tag.</summary>
    public static string? ResolveActionFromClick(MenuItem item)
    {
        // Only a non-blank string Tag counts; the Tag is normally written by TagMenuItems, and
        // items it could not resolve return null here.
        if (item.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            return tag;

        return null;
    }

    /// <summary>Assigns a menu action to the main toolbar from right-click context menu.</summary>
    public static AssignToolbarResult AssignToToolbar(string actionId, string shortcut)
    {
        // Ids unknown to the toolbar catalog (the lookup ignores case) and the separator
        // pseudo-action are refused before anything is loaded or written.
        if (!MainToolbarConfigService.TryGetAction(actionId, out var action) || action.IsSeparator)
            return AssignToolbarResult.Fail("This menu item cannot be added to the main toolbar.");

        // Load gives the saved layout as stored, or the default layout when no readable file
        // exists, without the default items LoadToolbarLayout would merge in; that is what gets
        // written back with this change.
        var config = MainToolbarConfigService.Load();
        // Matching ignores case, so an entry saved as "salesinvoice" is reused rather than
        // duplicated.
        var existing = config.Items.FirstOrDefault(i => string.Equals(i.Id, actionId, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // A new entry starts visible with the action's default label and shortcut and is
            // placed after the others: with 13 saved items it gets DisplayOrder 13.
            existing = new MainToolbarItemConfig
            {
                Id = actionId,
                Visible = true,
                Label = action.DefaultLabel,
                Shortcut = action.DefaultShortcut,
                DisplayOrder = config.Items.Count
            };
            // The entry is only added to the in-memory config; if a later check fails, the method
            // returns before Save, and because each call loads a fresh config the file stays
            // unchanged.
            config.Items.Add(existing);
        }
        else
        {
            // An entry already present but hidden is shown again; its label, order and shortcut
            // are kept.
            existing.Visible = true;
        }

        // A non-blank shortcut argument replaces the entry's shortcut once it passes the checks; a
        // blank argument keeps whatever shortcut the entry already has.
        if (!string.IsNullOrWhiteSpace(shortcut))
        {
            // ShortcutParser.Normalize gives the canonical text used for storage and comparison; a
            // blank result means the text could not be used as a shortcut.
            var normalized = ShortcutParser.Normalize(shortcut);
            if (string.IsNullOrWhiteSpace(normalized))
                return AssignToolbarResult.Fail("Shortcut is not valid.");

            // Only visible entries other than this action are checked, comparing normalised saved
            // shortcuts without regard to case. Hidden entries may hold the same shortcut, and
            // each entry is compared on its saved shortcut only, not on its action's default.
            var conflict = config.Items.FirstOrDefault(i =>
                i.Visible
                && !string.Equals(i.Id, actionId, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ShortcutParser.Normalize(i.Shortcut), normalized, StringComparison.OrdinalIgnoreCase));
            if (conflict != null)
            {
                // The holder is named by its display label, so the user sees the same text the
                // toolbar shows.
                return AssignToolbarResult.Fail(
                    $"Shortcut {normalized} is already used by {MainToolbarConfigService.GetDisplayLabel(conflict)}.");
            }

            // Storing the normalised form keeps later conflict checks and GetShortcut working on
            // one consistent spelling.
            existing.Shortcut = normalized;
        }
        else if (string.IsNullOrWhiteSpace(existing.Shortcut))
        {
            // With no shortcut given and none saved, the action's default shortcut is filled in,
            // which may itself be null.
            existing.Shortcut = action.DefaultShortcut;
        }

        // Save also stamps the current defaults version, so later LoadToolbarLayout calls treat
        // this layout as up to date and add no default items to it.
        MainToolbarConfigService.Save(config);
        // The reported shortcut is read back through GetShortcut, so it is normalised and falls
        // back to the action default when the entry has none; Ok then builds a message with or
        // without it.
        var saved = MainToolbarConfigService.GetShortcut(existing);
        return AssignToolbarResult.Ok(MainToolbarConfigService.GetDisplayLabel(existing), saved);
    }

    /// <summary>
    /// Depth-first, pre-order walk: each MenuItem is yielded before its descendants. Entries in
    /// Items that are not MenuItem objects, such as separators, are skipped together with anything
    /// below them. The walk is lazy, so Items is read while TagMenuItems iterates.
    /// </summary>
    private static IEnumerable<MenuItem> EnumerateMenuItems(ItemsControl parent)
    {
        foreach (var child in parent.Items)
        {
            if (child is MenuItem menuItem)
            {
                yield return menuItem;
                foreach (var nested in EnumerateMenuItems(menuItem))
                    yield return nested;
            }
        }
    }
}

/// <summary>
/// Outcome of AssignToToolbar for the caller to display: on failure only Message is set, while
/// Label and Shortcut stay null.
/// </summary>
public sealed class AssignToolbarResult
{
    public bool Success { get; init; }
    public string? Label { get; init; }
    public string? Shortcut { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// The success message names the label and mentions the shortcut only when it is not blank.
    /// </summary>
    public static AssignToolbarResult Ok(string label, string shortcut) =>
        new() { Success = true, Label = label, Shortcut = shortcut, Message = string.IsNullOrWhiteSpace(shortcut) ? $"{label} added to main toolbar." : $"{label} added to main toolbar with shortcut {shortcut}." };

    public static AssignToolbarResult Fail(string message) =>
        new() { Success = false, Message = message };
}
