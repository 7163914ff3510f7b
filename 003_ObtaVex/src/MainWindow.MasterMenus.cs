/*
 * Routes main-window menu and toolbar commands to the screens, dashboards, maintenance tasks and
 * settings dialogs they open. InvokeToolbarAction turns a toolbar action ID into a call to the
 * same click handler the menu uses. Any ID it doesn't recognise falls back to the report catalog.
 * Every dashboard request ends in OpenDashboardArea, which runs permission and visibility checks
 * and then reuses the one MDI child titled "Dashboard" or creates it. Backup and restore wrap
 * BackupService calls in a permission check, confirmation and message boxes. Master-data handlers
 * pass a title and a factory to OpenWindow, while settings handlers show modal dialogs owned by
 * this window.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Windows;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObtaVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each case calls the matching click handler with this window as sender and a fresh
    /// RoutedEventArgs, so toolbar and menu share one code path. Case labels are matched exactly,
    /// including case, unlike the separator check above. For example, "Gstr3B" reaches
    /// GSTR3B_Click, but "GSTR3B" drops to the default branch.
    /// </summary>
    private void InvokeToolbarAction(string actionId)
    {
        // Separator entries only shape the toolbar layout, so they are skipped in any letter case
        // before the visibility check runs.
        if (string.Equals(actionId, "Separator", StringComparison.OrdinalIgnoreCase))
            return;
        // Hidden actions return silently here, before dispatch, so an action hidden in MainMenu
        // can't be started from the toolbar either.
        if (!MenuVisibilityService.IsToolbarActionAvailable(MainMenu, actionId))
            return;

        switch (actionId)
        {
            // "Dashboard" goes through Dashboard_Click to the Overview area. The area cases below
            // pass their enum value straight to OpenDashboardArea and skip the tag lookup in
            // FocusedDashboard_Click.
            case "Dashboard":
                Dashboard_Click(this, new RoutedEventArgs());
                break;
            case "SalesDashboard":
                OpenDashboardArea(DashboardArea.Sales);
                break;
            case "PurchaseDashboard":
                OpenDashboardArea(DashboardArea.Purchase);
                break;
            case "StockDashboard":
                OpenDashboardArea(DashboardArea.Stock);
                break;
            case "MastersDashboard":
                OpenDashboardArea(DashboardArea.Masters);
                break;
            case "PartiesDashboard":
                OpenDashboardArea(DashboardArea.Parties);
                break;
            case "ProductsDashboard":
                OpenDashboardArea(DashboardArea.Products);
                break;
            case "RetailDashboard":
                OpenDashboardArea(DashboardArea.Retail);
                break;
            case "AccountsDashboard":
                OpenDashboardArea(DashboardArea.Accounts);
                break;
            case "CollectionsDashboard":
                OpenDashboardArea(DashboardArea.Collections);
                break;
            case "BankingDashboard":
                OpenDashboardArea(DashboardArea.Banking);
                break;
            case "GstDashboard":
                OpenDashboardArea(DashboardArea.Gst);
                break;
            case "ComplianceDashboard":
                OpenDashboardArea(DashboardArea.Compliance);
                break;
            case "OperationsDashboard":
                OpenDashboardArea(DashboardArea.Operations);
                break;
            case "TrendsDashboard":
                OpenDashboardArea(DashboardArea.Trends);
                break;
            case "IntelligenceDashboard":
                OpenDashboardArea(DashboardArea.Intelligence);
                break;
            case "ProductMaster":
                ProductMaster_Click(this, new RoutedEventArgs());
                break;
            case "PartyMaster":
                PartyMaster_Click(this, new RoutedEventArgs());
                break;
            case "MainCompanyMaster":
                MainCompanyMaster_Click(this, new RoutedEventArgs());
                break;
            case "CompanyDivisionMaster":
                CompanyDivisionMaster_Click(this, new RoutedEventArgs());
                break;
            case "ItemGroupMaster":
                ItemGroupMaster_Click(this, new RoutedEventArgs());
                break;
            case "ItemCategoryMaster":
                ItemCategoryMaster_Click(this, new RoutedEventArgs());
                break;
            case "DrugSaltMaster":
                DrugSaltMaster_Click(this, new RoutedEventArgs());
                break;
            case "HSNMaster":
                HSNMaster_Click(this, new RoutedEventArgs());
                break;
            case "TaxMaster":
                TaxMaster_Click(this, new RoutedEventArgs());
                break;
            case "LevyTypeMaster":
                LevyTypeMaster_Click(this, new RoutedEventArgs());
                break;
            case "StateMaster":
                StateMaster_Click(this, new RoutedEventArgs());
                break;
            case "AreaMaster":
                AreaMaster_Click(this, new RoutedEventArgs());
                break;
            case "RootMaster":
                RootMaster_Click(this, new RoutedEventArgs());
                break;
            case "CategoryMaster":
                CategoryMaster_Click(this, new RoutedEventArgs());
                break;
            case "LedgerAccountGroupMaster":
                LedgerAccountGroupMaster_Click(this, new RoutedEventArgs());
                break;
            case "RetailPatientMaster":
                RetailPatientMaster_Click(this, new RoutedEventArgs());
                break;
            case "RetailDoctorMaster":
                RetailDoctorMaster_Click(this, new RoutedEventArgs());
                break;
            case "MainFirmMaster":
                MainFirmMaster_Click(this, new RoutedEventArgs());
                break;
            case "FinancialYearMaster":
                FinancialYearMaster_Click(this, new RoutedEventArgs());
                break;
            case "DocumentSeriesMaster":
                DocumentSeriesMaster_Click(this, new RoutedEventArgs());
                break;
            case "SalesmanMaster":
                SalesmanMaster_Click(this, new RoutedEventArgs());
                break;
            case "EmployeeMaster":
                EmployeeMaster_Click(this, new RoutedEventArgs());
                break;
            case "CityMaster":
                CityMaster_Click(this, new RoutedEventArgs());
                break;
            case "LedgerAccountMaster":
                LedgerAccountMaster_Click(this, new RoutedEventArgs());
                break;
            case "SalesInvoice":
                SalesInvoice_Click(this, new RoutedEventArgs());
                break;
            case "RetailSalesInvoice":
                RetailSalesInvoice_Click(this, new RoutedEventArgs());
                break;
            case "RetailSalesReturn":
                RetailSalesReturn_Click(this, new RoutedEventArgs());
                break;
            case "SalesReturn":
                SalesReturn_Click(this, new RoutedEventArgs());
                break;
            case "SalesReturnChallan":
                SalesReturnChallan_Click(this, new RoutedEventArgs());
                break;
            case "SalesChallan":
                SalesChallan_Click(this, new RoutedEventArgs());
                break;
            case "SalesOrder":
                SalesOrder_Click(this, new RoutedEventArgs());
                break;
            case "SalesQuotation":
                SalesQuotation_Click(this, new RoutedEventArgs());
                break;
            case "SchemeClaim":
                SchemeClaim_Click(this, new RoutedEventArgs());
                break;
            case "Payroll":
                Payroll_Click(this, new RoutedEventArgs());
                break;
            case "Attendance":
                Attendance_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseInvoice":
                PurchaseInvoice_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseReturn":
                PurchaseReturn_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseChallan":
                PurchaseChallan_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseOrder":
                PurchaseOrder_Click(this, new RoutedEventArgs());
                break;
            case "StockEntry":
                StockEntry_Click(this, new RoutedEventArgs());
                break;
            case "StockTransfer":
                StockTransfer_Click(this, new RoutedEventArgs());
                break;
            case "BatchEdit":
                BatchEdit_Click(this, new RoutedEventArgs());
                break;
            case "RateUpdate":
                RateUpdate_Click(this, new RoutedEventArgs());
                break;
            case "ReceiptVoucher":
                ReceiptVoucher_Click(this, new RoutedEventArgs());
                break;
            case "PaymentVoucher":
                PaymentVoucher_Click(this, new RoutedEventArgs());
                break;
            case "JournalVoucher":
                JournalVoucher_Click(this, new RoutedEventArgs());
                break;
            case "DebitNote":
                DebitNote_Click(this, new RoutedEventArgs());
                break;
            case "CreditNote":
                CreditNote_Click(this, new RoutedEventArgs());
                break;
            case "AccountAdjustment":
                AccountAdjustment_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseReturnChallan":
                PurchaseReturnChallan_Click(this, new RoutedEventArgs());
                break;
            case "ExpiryReturn":
                ExpiryReturn_Click(this, new RoutedEventArgs());
                break;
            case "PartyStatus":
                PartyStatus_Click(this, new RoutedEventArgs());
                break;
            case "ProductStatus":
                ProductStatus_Click(this, new RoutedEventArgs());
                break;
            case "SalesRegister":
                SalesRegister_Click(this, new RoutedEventArgs());
                break;
            case "QuotationRegister":
                QuotationRegister_Click(this, new RoutedEventArgs());
                break;
            case "PurchaseRegister":
                PurchaseRegister_Click(this, new RoutedEventArgs());
                break;
            // Both IDs lead to the same handler, so toolbar layouts that store either name still
            // work.
            case "OutstandingReport":
            case "Outstanding":
                OutstandingReport_Click(this, new RoutedEventArgs());
                break;
            case "GSTR1":
                GSTR1_Click(this, new RoutedEventArgs());
                break;
            case "ChequeRegister":
                ChequeRegister_Click(this, new RoutedEventArgs());
                break;
            case "ChequeBook":
                ChequeBook_Click(this, new RoutedEventArgs());
                break;
            case "AdvanceChequeReceived":
                AdvanceChequeReceived_Click(this, new RoutedEventArgs());
                break;
            case "AdvanceChequeGiven":
                AdvanceChequeGiven_Click(this, new RoutedEventArgs());
                break;
            case "BlankChequeGiven":
                BlankChequeGiven_Click(this, new RoutedEventArgs());
                break;
            case "BankDepositSlip":
                BankDepositSlip_Click(this, new RoutedEventArgs());
                break;
            case "BankReconciliation":
                BankReconciliation_Click(this, new RoutedEventArgs());
                break;
            case "ChequePrinting":
                ChequePrinting_Click(this, new RoutedEventArgs());
                break;
            case "GSTR2":
                GSTR2_Click(this, new RoutedEventArgs());
                break;
            case "GSTR4Quarterly":
                GSTR4Quarterly_Click(this, new RoutedEventArgs());
                break;
            case "GSTR4Annual":
                GSTR4Annual_Click(this, new RoutedEventArgs());
                break;
            case "GSTR9":
                GSTR9_Click(this, new RoutedEventArgs());
                break;
            // The ID is spelled "Gstr3B" while the handler is GSTR3B_Click, so a toolbar entry
            // must use this exact spelling to land here.
            case "Gstr3B":
                GSTR3B_Click(this, new RoutedEventArgs());
                break;
            case "Backup":
                Backup_Click(this, new RoutedEventArgs());
                break;
            case "DataExport":
                DataExport_Click(this, new RoutedEventArgs());
                break;
            case "TallyExport":
                TallyExport_Click(this, new RoutedEventArgs());
                break;
            case "BulkTools":
                BulkTools_Click(this, new RoutedEventArgs());
                break;
            case "SwitchUser":
                SwitchUser_Click(this, new RoutedEventArgs());
                break;
            case "Exit":
                Exit_Click(this, new RoutedEventArgs());
                break;
            case "Settings":
                Settings_Click(this, new RoutedEventArgs());
                break;
            case "Cascade":
                CascadeWindows_Click(this, new RoutedEventArgs());
                break;
            case "TileHorizontal":
                TileHorizontal_Click(this, new RoutedEventArgs());
                break;
            case "TileVertical":
                TileVertical_Click(this, new RoutedEventArgs());
                break;
            // An unmatched ID is tried as a report key: if ReportCatalogService.TryGet finds it,
            // the ID itself opens the report. Otherwise the user sees an information message and
            // nothing is thrown.
            default:
                if (ReportCatalogService.TryGet(actionId, out _))
                    OpenModernReport(actionId);
                else
                    MessageBox.Show($"Toolbar action '{actionId}' is not wired yet.",
                        "Toolbar", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
        }
    }

    /// <summary>
    /// The Overview area is exempt from both gates in OpenDashboardArea, so this entry needs
    /// neither the report permission nor menu visibility.
    /// </summary>
    private void Dashboard_Click(object sender, RoutedEventArgs e)
    {
        OpenDashboardArea(DashboardArea.Overview);
    }

    /// <summary>
    /// The area comes from the menu item's Tag. A sender that is not a MenuItem, or a Tag that is
    /// not a string, returns without opening anything.
    /// </summary>
    private void FocusedDashboard_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not string tag)
            return;
        // Any tag not listed falls to Overview instead of failing. For example, a misspelled
        // "SaleDashboard" opens the Overview dashboard, which also skips the report permission
        // check.
        var area = tag switch
        {
            "SalesDashboard" => DashboardArea.Sales,
            "PurchaseDashboard" => DashboardArea.Purchase,
            "StockDashboard" => DashboardArea.Stock,
            "MastersDashboard" => DashboardArea.Masters,
            "PartiesDashboard" => DashboardArea.Parties,
            "ProductsDashboard" => DashboardArea.Products,
            "RetailDashboard" => DashboardArea.Retail,
            "AccountsDashboard" => DashboardArea.Accounts,
            "CollectionsDashboard" => DashboardArea.Collections,
            "BankingDashboard" => DashboardArea.Banking,
            "GstDashboard" => DashboardArea.Gst,
            "ComplianceDashboard" => DashboardArea.Compliance,
            "OperationsDashboard" => DashboardArea.Operations,
            "TrendsDashboard" => DashboardArea.Trends,
            "IntelligenceDashboard" => DashboardArea.Intelligence,
            _ => DashboardArea.Overview
        };
        OpenDashboardArea(area);
    }

    /// <summary>
    /// Checks run in a fixed order: report permission, then menu visibility, then the view's own
    /// per-user availability. Only one dashboard window is kept, so changing area reuses it rather
    /// than opening another.
    /// </summary>
    private void OpenDashboardArea(DashboardArea area)
    {
        // When TryDeny returns true, this method returns without showing a message of its own.
        if (area != DashboardArea.Overview && UserAuthorization.TryDeny("view reports", UserAuthorization.CanViewReports))
        {
            return;
        }
        // Visibility is checked with the action ID from DashboardActionId. Hiding "SalesDashboard"
        // in the menu therefore blocks the Sales area whether it is asked for from the menu, the
        // toolbar or code.
        if (area != DashboardArea.Overview &&
            !MenuVisibilityService.IsToolbarActionAvailable(MainMenu, DashboardActionId(area)))
        {
            MessageBox.Show("This dashboard is hidden by the global menu visibility policy.",
                "Dashboard", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The existing dashboard is found only by its title. A child titled "Dashboard" whose
        // content is not a DashboardWorkspaceView fails the check below, and a second window is
        // then created.
        var existing = _childWindows.FirstOrDefault(w => w.Title == "Dashboard");
        if (existing?.ChildContent is ObtaVex.Views.Dashboard.DashboardWorkspaceView existingDashboard)
        {
            // CanShow is asked before z-order or visibility change, so a refused area leaves the
            // current window exactly as it was.
            if (!existingDashboard.CanShow(area))
            {
                MessageBox.Show("This dashboard is not available for the current user.",
                    "Dashboard", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // This must be read before Select changes CurrentArea, because it decides whether a
            // refresh follows.
            var wasSameDashboard = existingDashboard.CurrentArea == area;
            // GetNextMdiZIndex gives a value above the other children's and lifts this window
            // over them.
            Panel.SetZIndex(existing, GetNextMdiZIndex());
            // Visibility is set back to Visible so that a child that had been hidden shows again
            // before it is activated.
            existing.Visibility = Visibility.Visible;
            ActivateMdiChild(existing, true);
            // The return value of Select is not checked on this path, since CanShow has already
            // passed for the same area.
            existingDashboard.Select(area);
            // Asking again for the area already on screen refreshes it. Moving to another area
            // relies on Select alone. The refresh task is discarded, so its exceptions are not
            // observed here.
            if (wasSameDashboard)
            {
                _ = existingDashboard.RefreshCurrentAsync();
            }
            return;
        }

        // The view is built and its area selected before any MDI child exists, so a refused area
        // never leaves an empty dashboard window behind.
        var dashboard = new ObtaVex.Views.Dashboard.DashboardWorkspaceView();
        if (!dashboard.Select(area))
        {
            MessageBox.Show("This dashboard is not available for the current user.",
                "Dashboard", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // "Dashboard" is the title that the reuse lookup above searches for; the two strings have
        // to stay equal.
        var win = CreateMDIChild("Dashboard", dashboard);
        ActivateMdiChild(win, true);
        // The message uses the enum name, so DashboardArea.Gst shows "Opened: Gst Dashboard".
        UpdateStatusMessage($"Opened: {area} Dashboard");
    }

    /// <summary>
    /// Builds the toolbar action ID by adding "Dashboard" to the enum name, so DashboardArea.Sales
    /// gives "SalesDashboard". The listed arms produce the same strings the default would, e.g. Gst
    /// gives "GstDashboard". Overview would give "OverviewDashboard", but OpenDashboardArea never
    /// calls this for Overview.
    /// </summary>
    private static string DashboardActionId(DashboardArea area) => area switch
    {
        DashboardArea.Gst => "GstDashboard",
        DashboardArea.Trends => "TrendsDashboard",
        DashboardArea.Collections => "CollectionsDashboard",
        DashboardArea.Banking => "BankingDashboard",
        DashboardArea.Compliance => "ComplianceDashboard",
        _ => $"{area}Dashboard"
    };

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        // When the permission is denied, this returns before any backup work starts.
        if (UserAuthorization.TryDeny("run backup", UserAuthorization.CanManageBackup)) return;
        try
        {
            // CreateBackup returns the path of the new file, which the status bar shows in full.
            var path = BackupService.CreateBackup();
            // Path.GetDirectoryName returns null for a root path, so the configured backup folder
            // is shown in that case instead.
            var dir = Path.GetDirectoryName(path) ?? BackupService.GetBackupDirectory();
            UpdateStatusMessage($"Backup created: {path}");
            MessageBox.Show(
                $"PostgreSQL database backup created successfully!\n\nDatabase: {DatabaseConnectionSettings.GetDatabaseName()}\nBackup folder:\n{dir}",
                "Backup Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure from creating the backup or building the message ends here as an error
            // box and is not rethrown.
            MessageBox.Show($"Backup failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Only the first entry of the listed backups is offered and shown as the latest. The user
    /// confirms or cancels that one file and can't choose another here.
    /// </summary>
    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (UserAuthorization.TryDeny("restore backup", UserAuthorization.CanManageBackup)) return;
        try
        {
            var backups = BackupService.ListBackupInfos();
            // An empty list shows the backup folder so the user can see where files were looked
            // for, then returns without restoring.
            if (backups.Count == 0)
            {
                MessageBox.Show(
                    $"No backup files found.\n\nBackup folder:\n{BackupService.GetBackupDirectory()}",
                    "Restore",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var latest = backups[0];
            var confirm = MessageBox.Show(
                $"Restoring will replace the current PostgreSQL database ({DatabaseConnectionSettings.GetDatabaseName()}).\n\n" +
                $"Backup to restore:\n{latest.FileName}\nCreated: {latest.CreatedDate:yyyy-MM-dd HH:mm:ss}\nSize: {latest.SizeDisplay}\n\n" +
                "A fresh backup of the current database will be created automatically.\n\nProceed?",
                "Confirm Restore",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the box, leaves the database untouched.
            if (confirm == MessageBoxResult.Yes)
            {
                BackupService.RestoreBackup(latest.FilePath);
                // The application does not restart itself after a restore; this message asks the
                // user to do it.
                MessageBox.Show(
                    $"Database restored from:\n{latest.FilePath}\n\nPlease restart the application.",
                    "Restore Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Failures while listing backups or restoring end up here, so a failed restore shows
            // an error box instead of crashing the window.
            MessageBox.Show($"Restore failed: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // This check runs before the dialog is built, so a denied user never gets a
        // SettingsWindow.
        if (UserAuthorization.TryDeny("open settings", UserAuthorization.CanManageSettings)) return;
        // The null-forgiving operator assumes _themeService was set before this handler can run.
        var settingsWindow = new SettingsWindow(_themeService!) { Owner = this };
        // The handler is attached before ShowDialog, which blocks until the dialog closes. It runs
        // on every close, saved or cancelled, so the theme is applied again and the ticker
        // refreshed either way.
        settingsWindow.Closed += (s, args) =>
        {
            ApplyTheme();
            // HomeWelcomePanel may be null, and the null-conditional call then skips the refresh.
            HomeWelcomePanel?.RefreshTicker();
        };
        settingsWindow.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Closing the main window follows the same path as the window's own close button.
        Close();
    }

    private void PartyMaster_Click(object sender, RoutedEventArgs e)
    {
        // OpenWindow receives a factory rather than an instance, so PartyMasterWindow is only
        // built if OpenWindow calls the factory. The handlers below follow the same pattern with
        // their own titles.
        OpenWindow("Party/Account Master", () => new PartyMasterWindow());
    }

    private void StateMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("State Master", () => new StateMasterWindow());
    }

    private void CityMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("City Master", () => new CityMasterWindow());
    }

    private void AreaMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Area Master", () => new AreaMasterWindow());
    }

    private void AreaPartySequence_Click(object sender, RoutedEventArgs e)
    {
        // The three party-sequence handlers share PartySequenceWindow and differ only in the scope
        // they pass: Area, Route or City.
        OpenWindow("Area Party Sequence",
            () => new PartySequenceWindow(PartySequenceScope.Area));
    }

    private void RootMaster_Click(object sender, RoutedEventArgs e)
    {
        // This handler is reached from the toolbar through the "RootMaster" action ID as well as
        // from the menu.
        OpenWindow("Root Master", () => new RootMasterWindow());
    }

    private void RoutePartySequence_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Route Party Sequence",
            () => new PartySequenceWindow(PartySequenceScope.Route));
    }

    private void CityPartySequence_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("City Party Sequence",
            () => new PartySequenceWindow(PartySequenceScope.City));
    }

    private void LedgerAccountGroupMaster_Click(object sender, RoutedEventArgs e)
    {
        // The title shown reads "Ledger Account Head Master" even though the handler and window
        // type say group. The title string is what the user sees.
        OpenWindow("Ledger Account Head Master", () => new LedgerAccountGroupMasterWindow());
    }

    private void LedgerAccountMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Ledger Account Master", () => new LedgerAccountMasterWindow());
    }

    private void LedgerOpeningBalanceMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Ledger Opening Balance Master", () => new LedgerOpeningBalanceWindow());
    }

    private void CategoryMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Category Master", () => new CategoryMasterWindow());
    }

    private void SalesmanMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Salesman Master", () => new SalesmanMasterWindow());
    }

    private void EmployeeMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Employee Master", () => new EmployeeMasterWindow());
    }

    private void RetailPatientMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Retail Patient Master", () => new RetailPatientMasterWindow());
    }

    private void RetailDoctorMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Retail Doctor Master", () => new RetailDoctorMasterWindow());
    }

    private void ProductMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Product Master", () => new ProductMasterWindow());
    }

    private void ItemGroupMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Item Group Master", () => new ItemGroupMasterWindow());
    }

    private void ItemCategoryMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Item Category Master", () => new ItemCategoryMasterWindow());
    }

    private void DrugSaltMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Drug/Salt Master", () => new DrugSaltMasterWindow());
    }

    private void HSNMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("HSN Master", () => new HSNMasterWindow());
    }

    private void TaxMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Tax Master", () => new TaxMasterWindow());
    }

    private void ProductOpeningStockMaster_Click(object sender, RoutedEventArgs e)
    {
        // Opening stock has no toolbar action ID in InvokeToolbarAction, so it is reachable only
        // from the menu.
        OpenWindow("Product Opening Stock Master", () => new ProductOpeningStockWindow());
    }

    private void MainCompanyMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Main Company Master", () => new MainCompanyMasterWindow());
    }

    private void CompanyDivisionMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Company Division Master", () => new CompanyDivisionMasterWindow());
    }

    private void MainFirmMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Main Firm Master", () => new MainFirmMasterWindow());
    }

    private void FinancialYearMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Financial Year Master", () => new FinancialYearMasterWindow());
    }

    private void DocumentSeriesMaster_Click(object sender, RoutedEventArgs e)
    {
        OpenWindow("Document Series Master", () => new DocumentSeriesMasterWindow());
    }

    private void TransactionEntryFieldSettings_Click(object sender, RoutedEventArgs e)
    {
        // Entry field settings use the same settings permission as the main Settings dialog. The
        // dialog result is not used here.
        if (UserAuthorization.TryDeny("change entry settings", UserAuthorization.CanManageSettings)) return;
        new TransactionEntryFieldSettingsWindow { Owner = this }.ShowDialog();
    }

    private void SelfExpirySettings_Click(object sender, RoutedEventArgs e)
    {
        // Self-expiry settings also require the settings permission, and their dialog result is
        // ignored as well.
        if (UserAuthorization.TryDeny("change self-expiry settings", UserAuthorization.CanManageSettings)) return;
        new SelfExpirySettingsWindow { Owner = this }.ShowDialog();
    }

    private void MainToolbarSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the window is inside the try, so a failure in its constructor is reported
            // the same way as a failure while it is shown.
            var win = new MainToolbarSettingsWindow { Owner = this };
            var dialogResult = win.ShowDialog();
            // The layout is reloaded only when the dialog returns true and SettingsSaved is set.
            // Cancelling, or returning true without saving, keeps the current toolbar.
            if (dialogResult == true && win.SettingsSaved)
            {
                // The field is reassigned from the saved config before BuildMainToolbar runs, and
                // the status line then shows the config file path.
                _mainToolbarConfig = MainToolbarConfigService.LoadToolbarLayout();
                BuildMainToolbar();
                UpdateStatusMessage($"Main toolbar settings saved to {MainToolbarConfigService.GetConfigPath()}");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open toolbar settings.\n\n{ex.Message}", "Toolbar Settings",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReportPrinterSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new ReportPrinterSettingsWindow { Owner = this };
            var dialogResult = win.ShowDialog();
            // Both the dialog result and SettingsSaved must be true before the status line reports
            // a save. Otherwise nothing changes in this window.
            if (dialogResult == true && win.SettingsSaved)
                UpdateStatusMessage("Report printer settings saved.");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open report printer settings.\n\n{ex.Message}", "Printer and Document Format Settings",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ReportSmtpSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new ReportSmtpSettingsWindow { Owner = this };
            var dialogResult = win.ShowDialog();
            // This follows the same rule as the printer settings: a save is announced only when
            // the dialog returns true and SettingsSaved is set.
            if (dialogResult == true && win.SettingsSaved)
                UpdateStatusMessage("Report email (SMTP) settings saved.");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open report email settings.\n\n{ex.Message}", "Report Email Settings",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ConnectWhatsApp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The dialog result is not used. The dialog is only opened, and any exception from
            // building or showing it is reported below.
            var win = new ConnectWhatsAppWindow { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not open Connect WhatsApp.\n\n{ex.Message}", "Connect WhatsApp",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
