/*
 * Routes the main window's menu commands to their screens, settings dialogs and catalog reports.
 * Most entries pass a title and a window factory to OpenWindow, or pass a ready-built control to
 * CreateChildEditWindow; some first check MenuVisibilityService or UserAuthorization and return
 * quietly when refused. Report entries go through OpenModernReport, which checks report
 * permission, looks up the catalog definition for its title and hosts a ReportShellView as an MDI
 * child. OpenProfitReport and TryOpenDashboardScopedReport build preset options first. Importing
 * client settings replaces the shared _mainToolbarConfig field and rebuilds the toolbar, so the
 * toolbar reload must follow the file import.
 */
using ObtaVex.Services;
using ObtaVex.Views.Reports;
using ObtaVex.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace ObtaVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the report Telegram settings dialog modally. The status bar changes only when the
    /// dialog returned true and also reports that settings were saved.
    /// </summary>
    private void ReportTelegramSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var window = new ObtaVex.Windows.ReportTelegramSettingsWindow();
            window.Owner = this;
            var result = window.ShowDialog();
            // ShowDialog returns a nullable bool, so a null or false result and a closed dialog
            // with nothing saved all skip the status message.
            if (result == true && window.SettingsSaved)
                UpdateStatusMessage("Report Telegram settings saved.");
        }
        catch (Exception ex)
        {
            // An exception from building or showing the dialog is shown to the user here and goes
            // no further.
            MessageBox.Show(
                "Could not open report Telegram settings.\n\n" + ex.Message,
                "Report Telegram Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Opens the shared settings window straight on its database tab, passing the window's theme
    /// service.
    /// </summary>
    private void DatabaseInformation_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsWindow(_themeService);
        settingsWindow.Owner = this;
        // The tab is chosen before ShowDialog because ShowDialog blocks until the window closes,
        // so choosing it afterwards would have no visible effect.
        settingsWindow.SelectDatabaseTab();
        settingsWindow.ShowDialog();
    }

    /// <summary>
    /// Lets the user pick a destination folder and writes the client settings files into it. The
    /// message reports how many files the service returned.
    /// </summary>
    private void ExportClientSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select folder to export client settings into"
        };

        // Cancelling the folder picker gives a result other than true and ends the handler before
        // any file is written.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Any exception from the export lands in the catch below and becomes an error box,
            // with no status change.
            var files = ClientSettingsService.ExportToFolder(dialog.FolderName);
            MessageBox.Show(
                $"Exported {files.Count} file(s) to:\n{dialog.FolderName}\n\n" +
                "Copy this folder to another client and use Import Client Settings.",
                "Export Client Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            UpdateStatusMessage("Client settings exported.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Export failed: " + ex.Message,
                "Export Client Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads exported settings files from a chosen folder after the user confirms. It then reloads
    /// and rebuilds the main toolbar so that change shows without a restart.
    /// </summary>
    private void ImportClientSettings_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Select folder that contains exported Config and Data settings"
        };

        if (dialog.ShowDialog() != true)
            return;

        // The confirmation comes after the folder is chosen and before any file is touched, so No
        // or closing the box leaves the current settings unchanged.
        if (MessageBox.Show(
                "This will replace current toolbar, grid, theme, and entry field settings from the selected folder.\n\n" +
                "Continue?",
                "Import Client Settings",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The returned list feeds only the file count in the success message.
            var files = ClientSettingsService.ImportFromFolder(dialog.FolderName);
            // The layout has to be reloaded after the import so that the field holds the imported
            // toolbar, not the one loaded at startup. BuildMainToolbar then redraws from that
            // field.
            _mainToolbarConfig = MainToolbarConfigService.LoadToolbarLayout();
            BuildMainToolbar();
            // Only the toolbar is refreshed here, so the message tells the user that other open
            // screens may need a restart.
            MessageBox.Show(
                $"Imported {files.Count} file(s).\nRestart the application if some screens still show old layout.",
                "Import Client Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            UpdateStatusMessage("Client settings imported.");
        }
        catch (Exception ex)
        {
            // Any failure in the import, the toolbar reload or the rebuild ends up here, and the
            // status bar is not updated.
            MessageBox.Show(
                "Import failed: " + ex.Message,
                "Import Client Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Hands OpenWindow a factory lambda rather than an instance, so the window is built only when
    /// OpenWindow invokes the factory.
    /// </summary>
    private void LevyTypeMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Levy Type Master", () => new ObtaVex.Windows.LevyTypeMasterWindow());
    }
    #region Transaction Menu Click Handlers

    /// <summary>
    /// Like the next three handlers, this checks that its header is available in MainMenu and
    /// returns without a message when it is not.
    /// </summary>
    private void SalesInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!MenuVisibilityService.IsHeaderAvailable(MainMenu, "Sales Invoice"))
            return;
        OpenWindow("Sales Invoice", () => new ObtaVex.Windows.SalesInvoiceWindow());
    }

    /// <summary>
    /// Uses the same SalesInvoiceWindow type as Sales Invoice but passes true to its constructor
    /// and gives it its own title and visibility check.
    /// </summary>
    private void RetailSalesInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!MenuVisibilityService.IsHeaderAvailable(MainMenu, "Retail Pharmacy Sale"))
            return;
        OpenWindow("Retail Pharmacy Sale", () => new ObtaVex.Windows.SalesInvoiceWindow(true));
    }

    /// <summary>
    /// Uses SalesReturnWindow with the true constructor flag under the Retail Sale Return title,
    /// guarded by that header's availability.
    /// </summary>
    private void RetailSalesReturn_Click(object sender, RoutedEventArgs e)
    {
        if (!MenuVisibilityService.IsHeaderAvailable(MainMenu, "Retail Sale Return"))
            return;
        OpenWindow("Retail Sale Return", () => new ObtaVex.Windows.SalesReturnWindow(true));
    }

    /// <summary>
    /// The visibility check uses the header text "Sales Return (Credit Note)", while the window is
    /// opened under the shorter title "Sales Return".
    /// </summary>
    private void SalesReturn_Click(object sender, RoutedEventArgs e)
    {
        if (!MenuVisibilityService.IsHeaderAvailable(MainMenu, "Sales Return (Credit Note)"))
            return;
        OpenWindow("Sales Return", () => new ObtaVex.Windows.SalesReturnWindow());
    }

    /// <summary>
    /// This handler and the plain ones below have no visibility or permission check and go straight
    /// to OpenWindow with a fixed title and factory.
    /// </summary>
    private void SalesReturnChallan_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Sales Return Challan", () => new ObtaVex.Windows.SalesReturnChallanWindow());
    }

    private void SalesChallan_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Sales Challan", () => new ObtaVex.Windows.SalesChallanWindow());
    }

    private void SalesOrder_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Sales Order", () => new ObtaVex.Windows.SalesOrderWindow());
    }

    private void SalesQuotation_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Sales Quotation", () => new ObtaVex.Windows.SalesQuotationWindow());
    }

    private void SchemeClaim_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Scheme Claim", () => new ObtaVex.Windows.SchemeClaimWindow());
    }

    private void Payroll_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Payroll", () => new ObtaVex.Windows.PayrollWindow());
    }

    /// <summary>
    /// Resolves PayrollService from the application container and gives it to the attendance
    /// control, which is built right away and handed to CreateChildEditWindow.
    /// </summary>
    private void Attendance_Click(object sender, RoutedEventArgs e)
    {
        // GetRequiredService throws if the service is not registered, and nothing here catches
        // that.
        var payrollService = App.Services.GetRequiredService<ObtaVex.Services.PayrollService>();
        CreateChildEditWindow("Attendance", new ObtaVex.Windows.AttendanceEditControl(payrollService));
    }

    private void PurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Invoice", () => new ObtaVex.Windows.PurchaseInvoiceWindow());
    }

    private void PurchaseReturn_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Return (Debit Note)", () => new ObtaVex.Windows.PurchaseReturnWindow());
    }

    private void PurchaseReturnChallan_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Return Challan", () => new ObtaVex.Windows.PurchaseReturnChallanWindow());
    }

    private void PurchaseChallan_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Challan", () => new ObtaVex.Windows.PurchaseChallanWindow());
    }

    private void PurchaseOrder_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Order", () => new ObtaVex.Windows.PurchaseOrderWindow());
    }

    /// <summary>
    /// Both purchase import handlers resolve PurchaseImportAuthorizationService and pass one of its
    /// permissions to UserAuthorization.TryDeny. A true result means access was refused and nothing
    /// opens.
    /// </summary>
    private void PurchaseBillImport_Click(object sender, RoutedEventArgs e)
    {
        var authorization = App.Services.GetRequiredService<PurchaseImportAuthorizationService>();
        // The text names the action being refused, and viewing bill imports is checked with
        // CanView.
        if (UserAuthorization.TryDeny("open purchase bill imports", authorization.CanView))
            return;

        OpenWindow("Purchase Bill Import", () => new ObtaVex.Windows.PurchaseBillImportWindow());
    }

    private void PurchaseProductMapping_Click(object sender, RoutedEventArgs e)
    {
        var authorization = App.Services.GetRequiredService<PurchaseImportAuthorizationService>();
        // Product mappings need CanManageMappings, a separate permission from CanView, so a user
        // may see imports without being allowed to edit mappings.
        if (UserAuthorization.TryDeny("manage purchase product mappings", authorization.CanManageMappings))
            return;

        OpenWindow("Purchase Product Mapping", () => new ObtaVex.Windows.PurchaseProductMappingWindow());
    }

    #endregion

    #region Stock Entry Menu Click Handlers

    /// <summary>
    /// The menu handler is named StockEntry, but it opens the Stock Adjustment window under that
    /// title.
    /// </summary>
    private void StockEntry_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Stock Adjustment", () => new ObtaVex.Windows.StockAdjustmentWindow());
    }

    private void StockTransfer_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Stock Transfer", () => new ObtaVex.Windows.StockTransferWindow());
    }

    private void ExpiryReturn_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Self Expiry / Breakage", () => new ObtaVex.Windows.SelfExpiryWindow());
    }

    #endregion

    #region Accounts - Vouchers Menu Click Handlers

    /// <summary>
    /// The voucher handlers have no permission checks here, and each passes a fixed title and
    /// factory to OpenWindow.
    /// </summary>
    private void ReceiptVoucher_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Receipt Voucher", () => new ObtaVex.Windows.ReceiptVoucherWindow());
    }

    private void PaymentVoucher_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Payment Voucher", () => new ObtaVex.Windows.PaymentVoucherWindow());
    }

    private void JournalVoucher_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Journal Voucher", () => new ObtaVex.Windows.JournalVoucherWindow());
    }
    #endregion

    #region Cheque Management Click Handlers

    /// <summary>
    /// The note and expense voucher entries sit in the cheque management region but open ordinary
    /// windows through OpenWindow.
    /// </summary>
    private void AccountCreditNote_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Account Credit Note", () => new ObtaVex.Windows.AccountCreditNoteWindow());
    }

    private void AccountDebitNote_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Account Debit Note", () => new ObtaVex.Windows.AccountDebitNoteWindow());
    }

    private void PurchaseExpenseVoucher_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Purchase Expense Voucher", () => new ObtaVex.Windows.PurchaseExpenseVoucherWindow());
    }

    private void ChequeRegister_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Cheque Register", () => new ObtaVex.Windows.ChequeRegisterWindow());
    }

    private void ChequeBook_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Cheque Books", () => new ObtaVex.Windows.ChequeBookWindow());
    }

    /// <summary>
    /// The received and given post-dated cheque screens share one edit control and differ only in
    /// the ChequeDirection passed in.
    /// </summary>
    private void AdvanceChequeReceived_Click(object sender, RoutedEventArgs e)
    {
        CreateChildEditWindow("Cheques Received (PDC)",
            new ObtaVex.Windows.AdvanceChequeEditControl(ObtaVex.Models.Enums.ChequeDirection.Received));
    }

    private void AdvanceChequeGiven_Click(object sender, RoutedEventArgs e)
    {
        CreateChildEditWindow("Cheques Given (PDC)",
            new ObtaVex.Windows.AdvanceChequeEditControl(ObtaVex.Models.Enums.ChequeDirection.Issued));
    }

    /// <summary>
    /// Also uses the issued direction, with three null arguments and a true final flag, under the
    /// security cheque title.
    /// </summary>
    private void BlankChequeGiven_Click(object sender, RoutedEventArgs e)
    {
        CreateChildEditWindow("Security Cheques to Supplier",
            new ObtaVex.Windows.AdvanceChequeEditControl(
                ObtaVex.Models.Enums.ChequeDirection.Issued,
                null, null, null, true));
    }

    private void BankDepositSlip_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Deposit Cheques", () => new ObtaVex.Windows.BankDepositSlipWindow());
    }

    /// <summary>
    /// Unlike most entries, bank reconciliation opens as a modal window owned by the main window,
    /// so the main window is blocked until it closes.
    /// </summary>
    private void BankReconciliation_Click(object sender, RoutedEventArgs e)
    {
        var window = new ObtaVex.Windows.BankReconciliationWindow { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// Cheque printing starts through a static method on ChequePrintWindow instead of OpenWindow.
    /// </summary>
    private void ChequePrinting_Click(object sender, RoutedEventArgs e)
    {
        ObtaVex.Windows.ChequePrintWindow.ShowPrint();
    }

    #endregion

    #region Legacy Menu Click Handlers (Redirected to new menus)

    /// <summary>
    /// Opens the same PurchaseReturnWindow under the same title as PurchaseReturn_Click.
    /// </summary>
    private void DebitNote_Click(object sender, RoutedEventArgs e) => OpenWindow("Purchase Return (Debit Note)", () => new ObtaVex.Windows.PurchaseReturnWindow());
    /// <summary>
    /// Opens SalesReturnWindow under the full credit note title, without the header visibility
    /// check that SalesReturn_Click runs.
    /// </summary>
    private void CreditNote_Click(object sender, RoutedEventArgs e) => OpenWindow("Sales Return (Credit Note)", () => new ObtaVex.Windows.SalesReturnWindow());

    #endregion

    #region Dynamic Reports

    /// <summary>Opens a catalog-driven report in the report shell as an MDI child.
    /// See <see cref="ObtaVex.Services.ReportCatalogService"/>.</summary>
    private void OpenModernReport(string reportKey)
    {
        // A null preset makes the other overload use the ReportShellView constructor that takes
        // only the key.
        OpenModernReport(reportKey, null);
    }

    /// <summary>Opens a report with preset criteria.</summary>
    private void OpenModernReport(string reportKey, Models.DTOs.ReportRunOptions? presetOptions)
    {
        // Every catalog report entry passes through this check, so one report permission governs
        // all of them. A refusal returns before the catalog lookup.
        if (UserAuthorization.TryDeny("view reports", UserAuthorization.CanViewReports))
            return;

        // The catalog definition is read here only for its Title, which is used for both the MDI
        // caption and the status message.
        var def = ObtaVex.Services.ReportCatalogService.GetRequired(reportKey);
        // Preset options go to the three-argument constructor with false. Without presets, the
        // shell gets only the key.
        var child = presetOptions != null
            ? new ReportShellView(reportKey, presetOptions, false)
            : new ReportShellView(reportKey);
        // The child is created and then activated, so the new report comes to the front rather
        // than opening behind other children.
        var window = CreateMDIChild(def.Title, child);
        ActivateMdiChild(window, true);
        UpdateStatusMessage("Opened: " + def.Title);
    }

    /// <summary>
    /// Opens a catalog report with its saved options narrowed by the given dashboard scope.
    /// Returns <c>false</c> when the report action is not available, the user may not
    /// view reports, or the report could not be opened.
    /// </summary>
    public bool TryOpenDashboardScopedReport(string reportKey, DashboardReportScope scope)
    {
        // The report key is also checked as a toolbar action in MainMenu, so a report hidden from
        // the menu cannot be opened from the dashboard.
        if (!ObtaVex.Services.MenuVisibilityService.IsToolbarActionAvailable(MainMenu, reportKey))
            return false;
        // Passes the same check that OpenModernReport runs again, but returns false here so the
        // dashboard can tell a refusal from a success.
        if (UserAuthorization.TryDeny("view reports", UserAuthorization.CanViewReports))
            return false;

        try
        {
            // Options load as saved for this report, and the scope then changes that loaded object
            // in place before it is passed on.
            var options = ObtaVex.Services.ReportOptionsCatalog.LoadForReport(reportKey);
            // For example, a scope that narrows the date range changes only these loaded options,
            // which are then passed to the report as presets.
            scope.ApplyTo(options);
            OpenModernReport(reportKey, options);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception from loading, scoping or opening is shown as a warning, and the method
            // returns false instead of throwing.
            MessageBox.Show(
                "Could not open the dashboard report: " + ex.Message,
                "Dashboard",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Opens Profit Report via the catalog (<c>ProductProfit</c>) with
    /// optional nested grouping.</summary>
    private void OpenProfitReport(params Models.DTOs.ReportGroupLevel[] groupLevels)
    {
        // Starts from the saved ProductProfit options and then overrides grouping, detail, display
        // and total settings.
        var options = ObtaVex.Services.ReportOptionsCatalog.LoadForReport("ProductProfit");
        // With no arguments the params array is empty, not null, so the null branch covers only an
        // explicit null call.
        options.GroupHierarchy = groupLevels != null
            ? groupLevels.ToList()
            : new System.Collections.Generic.List<Models.DTOs.ReportGroupLevel>();

        // True only when at least one grouping is given and none is Product or Item. For example,
        // Division gives true, Product gives false and an empty call gives false.
        bool groupedWithoutProduct = groupLevels != null && groupLevels.Length > 0
            && !groupLevels.Any(g => g == Models.DTOs.ReportGroupLevel.Product
                || g == Models.DTOs.ReportGroupLevel.Item);
        // Grouping without a product level lists products under each group, as in Area giving
        // Product detail. Product grouping or no grouping lists bills.
        options.DetailMode = groupedWithoutProduct
            ? Models.DTOs.ReportDetailMode.Product
            : Models.DTOs.ReportDetailMode.Bill;
        // These three settings override whatever the saved options held, so every profit menu
        // entry shows headings, no date totals and a grand total.
        options.GroupDisplay = Models.DTOs.ReportGroupDisplay.Heading;
        options.ShowDateTotals = false;
        options.ShowGrandTotal = true;

        OpenModernReport("ProductProfit", options);
    }

    /// <summary>
    /// One handler serves several menu items, using each item's Tag as the report key. A sender
    /// that is not a MenuItem, or has a non-string Tag, opens nothing.
    /// </summary>
    private void DepartmentalReport_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string key })
            OpenModernReport(key);
    }

    /// <summary>
    /// Each one-line handler below passes a fixed catalog key, which may differ from the handler
    /// name, as in BillWisePending opening BillPendingReceivable.
    /// </summary>
    private void SalesRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalesRegister");
    private void InvoiceDetailRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("InvoiceDetailRegister");
    private void SalesReturnRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalesReturnRegister");
    private void QuotationRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("QuotationRegister");
    private void ExtraSchemeClaim_Click(object sender, RoutedEventArgs e) => OpenModernReport("ExtraSchemeClaim");
    private void PendingSchemeClaims_Click(object sender, RoutedEventArgs e) => OpenModernReport("PendingSchemeClaims");
    private void PartyWiseSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyWiseSales");
    private void ProductWiseSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("ProductWiseSales");
    private void DailyItemSaleStockSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyItemSaleStockSummary");
    private void SalesmanWiseSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalesmanWiseSales");
    private void CompanyWiseSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("CompanyWiseSales");
    private void CompanyItemPartySales_Click(object sender, RoutedEventArgs e) => OpenModernReport("CompanyItemPartySales");
    private void CompanyPartyItemSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("CompanyPartyItemSales");
    private void PartyItemSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyItemSales");
    private void ItemPartySales_Click(object sender, RoutedEventArgs e) => OpenModernReport("ItemPartySales");
    private void AreaWiseSales_Click(object sender, RoutedEventArgs e) => OpenModernReport("AreaWiseSales");
    /// <summary>
    /// Date grouping contains no product level, so this opens in Product detail mode.
    /// </summary>
    private void ProfitReportDatewise_Click(object sender, RoutedEventArgs e)
        => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.Date);

    // ── Profit Report group modes ──
    private void ProfitReportDivisionwise_Click(object sender, RoutedEventArgs e) => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.Division);
    /// <summary>
    /// Product grouping makes groupedWithoutProduct false, so the item-wise profit report shows
    /// bill detail under each product.
    /// </summary>
    private void ProfitReportItemwise_Click(object sender, RoutedEventArgs e) => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.Product);
    private void ProfitReportAreawise_Click(object sender, RoutedEventArgs e) => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.Area);
    private void ProfitReportRoutewise_Click(object sender, RoutedEventArgs e) => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.Route);
    private void ProfitReportCitywise_Click(object sender, RoutedEventArgs e) => OpenProfitReport(ObtaVex.Models.DTOs.ReportGroupLevel.City);

    private void BillWiseProfit_Click(object sender, RoutedEventArgs e) => OpenModernReport("BillWiseProfit");
    private void MonthlySalesComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("MonthlySalesComparison");
    private void SalesYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalesYearComparison");
    private void PurchaseYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseYearComparison");
    private void DynamicTradeReport_Click(object sender, RoutedEventArgs e) => OpenModernReport("DynamicTrade");
    private void MonthwiseStatement_Click(object sender, RoutedEventArgs e) => OpenModernReport("MonthwiseStatement");
    private void BillWisePending_Click(object sender, RoutedEventArgs e) => OpenModernReport("BillPendingReceivable");
    private void PurchaseRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseRegister");
    private void PendingPurchaseReturnChallanClaims_Click(object sender, RoutedEventArgs e) => OpenModernReport("PendingPurchaseReturnChallanClaims");
    private void PurchaseReturnRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseReturnRegister");
    private void PartyWisePurchase_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyWisePurchase");
    private void ProductWisePurchase_Click(object sender, RoutedEventArgs e) => OpenModernReport("ProductWisePurchase");
    private void CompanyWisePurchase_Click(object sender, RoutedEventArgs e) => OpenModernReport("CompanyWisePurchase");
    private void PartyItemPurchase_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyItemPurchase");
    private void ItemPartyPurchase_Click(object sender, RoutedEventArgs e) => OpenModernReport("ItemPartyPurchase");
    private void DueDatePayable_Click(object sender, RoutedEventArgs e) => OpenModernReport("DueDatePayable");

    /// <summary>
    /// NOC Certificate sits among the reports but opens a window through OpenWindow, not the report
    /// catalog.
    /// </summary>
    private void NocCertificate_Click(object sender, RoutedEventArgs e)
        => OpenWindow("NOC Certificate", () => new ObtaVex.Windows.NocCertificateWindow());
    private void RateComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("RateComparison");
    private void StockSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("StockSummary");
    private void BatchWiseStock_Click(object sender, RoutedEventArgs e) => OpenModernReport("BatchStockDetail");
    private void NearExpiry_Click(object sender, RoutedEventArgs e) => OpenModernReport("NearExpiry");
    private void ExpiredStock_Click(object sender, RoutedEventArgs e) => OpenModernReport("ExpiredStock");
    private void NegativeStock_Click(object sender, RoutedEventArgs e) => OpenModernReport("NegativeStock");
    private void MinStockAlert_Click(object sender, RoutedEventArgs e) => OpenModernReport("MinStockAlert");
    private void StockMovement_Click(object sender, RoutedEventArgs e) => OpenModernReport("StockMovement");

    /// <summary>
    /// Asks the user for an active product, then opens that product's ledger. Cancelling does
    /// nothing, and any exception is shown in an error box.
    /// </summary>
    private void StockLedger_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The using declaration keeps the master context open until the method ends, which
            // covers both the product picker and the ledger launch.
            using var masterContext = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IDatabaseManager>().GetMasterContext();
            // The selection service gets its own new ThemeService instance rather than the
            // window's _themeService field.
            var masterSelection = new ObtaVex.Services.MasterSelectionService(masterContext, new ObtaVex.Services.ThemeService());
            // The query limits the picker to active products, sorted by item name.
            var product = masterSelection.ShowEntityHelp<ObtaVex.Models.Product>(
                "Stock Ledger — Select Product",
                query => query.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                null,
                null,
                "Product");
            // A null result means no product was chosen, so no ledger opens.
            if (product == null)
                return;
            // Only the product's Id and ItemName pass to the ledger launcher.
            ObtaVex.Services.HelpLedgerLauncher.OpenItemLedger(product.Id, product.ItemName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Stock Ledger", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Batch history opens directly through HelpLedgerLauncher without a product being chosen
    /// first.
    /// </summary>
    private void BatchHistory_Click(object sender, RoutedEventArgs e) => ObtaVex.Services.HelpLedgerLauncher.OpenBatchHistory();
    private void NonMovingStock_Click(object sender, RoutedEventArgs e) => OpenModernReport("NonMovingStock");
    private void StockValuation_Click(object sender, RoutedEventArgs e) => OpenModernReport("StockValuation");
    private void StockSalesStatement_Click(object sender, RoutedEventArgs e) => OpenModernReport("StockSalesStatement");
    private void StockYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("StockYearComparison");

    /// <summary>
    /// The ledger report goes through the catalog under the key "Ledger", unlike the item ledger
    /// that Stock Ledger opens.
    /// </summary>
    private void LedgerReport_Click(object sender, RoutedEventArgs e) => OpenModernReport("Ledger");

    /// <summary>
    /// The interest and depreciation window is gated by the report view permission, with its own
    /// action text in the refusal.
    /// </summary>
    private void AccountAdjustment_Click(object sender, RoutedEventArgs e)
    {
        if (UserAuthorization.TryDeny("open interest and depreciation", UserAuthorization.CanViewReports))
            return;
        OpenWindow("Interest, Depreciation and Profit", () => new ObtaVex.Windows.AccountAdjustmentWindow());
    }
    /// <summary>
    /// The accounting statements below are catalog reports too, so each one needs the report
    /// permission checked in OpenModernReport.
    /// </summary>
    private void DayBook_Click(object sender, RoutedEventArgs e) => OpenModernReport("DayBook");
    private void TrialBalance_Click(object sender, RoutedEventArgs e) => OpenModernReport("TrialBalance");
    private void TradingAccount_Click(object sender, RoutedEventArgs e) => OpenModernReport("TradingAccount");
    private void ProfitAndLoss_Click(object sender, RoutedEventArgs e) => OpenModernReport("ProfitLoss");
    private void BalanceSheet_Click(object sender, RoutedEventArgs e) => OpenModernReport("BalanceSheet");
    private void ProfitLossYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("ProfitLossYearComparison");
    private void BalanceSheetYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("BalanceSheetYearComparison");
    #endregion
}
