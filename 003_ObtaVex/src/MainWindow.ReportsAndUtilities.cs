/*
 * Menu handlers on the main window that open reports, GST return windows and utility screens,
 * switch or sign out the user, and run maintenance tasks. Most report items pass a report key to
 * OpenModernReport, while GST and status items give OpenWindow a title and a factory lambda, so
 * each window is built only when that lambda runs. Utility screens open as MDI children through
 * CreateMDIChild. Many handlers read the UserSessionContext from App.Services and stop with a
 * warning when the role check fails. After a user switch, ApplySessionUiAfterLoginChange
 * recomputes menus and the toolbar for the new session.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Views.Reports;
using ObtaVex.Views.Transactions;
using ObtaVex.Views.Utilities;
using ObtaVex.Windows;

namespace ObtaVex;

public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
    #region Report menu

    /// <summary>
    /// Each handler forwards a fixed key, and the key need not match the handler name:
    /// BalanceConfirmation sends "PartyConfirmation", and SlowFastMoving further down sends
    /// "MovingItems".
    /// </summary>
    private void OutstandingReport_Click(object sender, RoutedEventArgs e) => OpenModernReport("Outstanding");
    private void OutstandingYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("OutstandingYearComparison");
    private void AccountHeadYearComparison_Click(object sender, RoutedEventArgs e) => OpenModernReport("AccountHeadYearComparison");
    private void CustomerOutstanding_Click(object sender, RoutedEventArgs e) => OpenModernReport("CustomerOutstanding");
    private void SupplierOutstanding_Click(object sender, RoutedEventArgs e) => OpenModernReport("SupplierOutstanding");
    private void CashBankBook_Click(object sender, RoutedEventArgs e) => OpenModernReport("CashBankBook");
    private void BalanceConfirmation_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyConfirmation");

    /// <summary>
    /// All GST return items build the same GstReturnFilingWindow and differ only in the
    /// GstReturnKind and the title passed to OpenWindow.
    /// </summary>
    private void GSTR1_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-1 Return", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr1));
    private void GSTR2_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-2 Inward Report", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr2));
    private void GSTR3B_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-3B Return", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr3B));
    private void GSTR4Quarterly_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-4 Quarterly / CMP-08", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr4Quarterly));
    private void GSTR4Annual_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-4 Annual Return", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr4Annual));
    private void GSTR9_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-9 Annual Return", () => new Windows.GstReturnFilingWindow(ObtaVex.Services.GSTReturns.GstReturnKind.Gstr9));
    /// <summary>
    /// The null check on _databaseManager sits inside the factory, so the InvalidOperationException
    /// is thrown when OpenWindow invokes the lambda, not when the menu item is clicked.
    /// </summary>
    private void GSTR2BReconciliation_Click(object sender, RoutedEventArgs e) => OpenWindow("GSTR-2B Reconciliation",
        () => new Windows.Gstr2BReconciliationWindow(_databaseManager ?? throw new InvalidOperationException("Database manager is not initialized.")));
    /// <summary>
    /// GetRequiredService throws if either service is not registered, and this also happens inside
    /// the factory.
    /// </summary>
    private void GstComplianceCalendar_Click(object sender, RoutedEventArgs e) => OpenWindow("GST Compliance Calendar",
        () => new Windows.GstComplianceCalendarWindow(
            App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IFirmContextService>(),
            App.Services.GetRequiredService<ObtaVex.Services.ReminderService>()));
    /// <summary>
    /// HSNSummary and PartyWiseGST send the same keys as SaleHsnWiseGst and SalePartyWiseGst below,
    /// so both menu entries open the same report.
    /// </summary>
    private void HSNSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("SaleHsnWiseGst");
    private void PartyWiseGST_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalePartyWiseGst");

    // Sale GST
    private void SaleGstRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("SaleGstRegister");
    private void SaleTaxWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("SaleTaxWiseGst");
    private void SaleHsnWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("SaleHsnWiseGst");
    private void SalePartyWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalePartyWiseGst");

    // Purchase GST
    private void PurchaseGstRegister_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseGstRegister");
    private void PurchaseTaxWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseTaxWiseGst");
    private void PurchaseHsnWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchaseHsnWiseGst");
    private void PurchasePartyWiseGst_Click(object sender, RoutedEventArgs e) => OpenModernReport("PurchasePartyWiseGst");

    private void SalesmanPerformance_Click(object sender, RoutedEventArgs e) => OpenModernReport("SalesmanPerformance");

    // Daily Summaries
    private void DailySalesSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailySalesSummary");
    private void DailyPurchaseSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyPurchaseSummary");
    private void DailySalesReturnSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailySalesReturnSummary");
    private void DailyPurchaseReturnSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyPurchaseReturnSummary");
    private void DailyReceiptSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyReceiptSummary");
    private void DailyPaymentSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyPaymentSummary");
    private void DailyTransactionSummary_Click(object sender, RoutedEventArgs e) => OpenModernReport("DailyTransactionSummary");

    // Top and moving items (modern reports)
    private void TopProducts_Click(object sender, RoutedEventArgs e) => OpenModernReport("TopProducts");
    private void TopParties_Click(object sender, RoutedEventArgs e) => OpenModernReport("TopParties");
    private void SlowFastMoving_Click(object sender, RoutedEventArgs e) => OpenModernReport("MovingItems");

    // Master List Reports
    private void MasterListReport_Click(object sender, RoutedEventArgs e)
    {
        // One handler serves many menu items, with the report key read from the item's Tag. A
        // sender that is not a MenuItem, or a Tag that is not a string, does nothing and shows no
        // message.
        if (sender is MenuItem mi && mi.Tag is string tag)
            OpenModernReport(tag);
    }
    private void PartyMasterList_Click(object sender, RoutedEventArgs e) => OpenModernReport("PartyMasterList");
    private void ProductMasterList_Click(object sender, RoutedEventArgs e) => OpenModernReport("ProductMasterList");

    // Status
    private void PartyStatus_Click(object sender, RoutedEventArgs e) =>
        OpenWindow("Party Status", () => new PartyStatusWindow());
    /// <summary>
    /// Status windows take no arguments, so each OpenWindow call builds a fresh instance from the
    /// factory.
    /// </summary>
    private void ProductStatus_Click(object sender, RoutedEventArgs e) =>
        OpenWindow("Product Status", () => new ProductStatusWindow());

    #endregion

    #region Utilities

    private void YearEndProcess_Click(object sender, RoutedEventArgs e)
    {
        // The handler returns early when TryDeny reports that the year-end right is missing,
        // before any view is created.
        if (UserAuthorization.TryDeny("run year-end process", UserAuthorization.CanRunYearEnd)) return;
        var content = new ObtaVex.Views.Utilities.YearEndProcessView();
        CreateMDIChild("Year-End Process", content);
    }

    private void DocumentCounters_Click(object sender, RoutedEventArgs e)
    {
        var content = new ObtaVex.Views.Utilities.DocumentCountersView();
        CreateMDIChild("Document Number Counters", content);
    }

    private void Calculator_Click(object sender, RoutedEventArgs e)
    {
        // Only one calculator is kept. A second click brings the existing window to the front
        // instead of opening another.
        if (_calculatorWindow != null)
        {
            _calculatorWindow.Activate();
            _calculatorWindow.Focus();
            return;
        }

        // Because Owner is set to the main window, WPF keeps the calculator above it and minimizes
        // it along with it.
        _calculatorWindow = new CalculatorWindow { Owner = this };
        // Clearing the field on Closed is what lets the next click create a new calculator.
        // Without it, the check above would keep calling Activate on a closed window.
        _calculatorWindow.Closed += (_, _) => _calculatorWindow = null;
        _calculatorWindow.Show();
        _calculatorWindow.Activate();
        _calculatorWindow.Focus();
    }

    private void CalendarReminder_Click(object sender, RoutedEventArgs e)
    {
        var content = new ObtaVex.Views.Utilities.CalendarReminderView();
        CreateMDIChild("Calendar & Reminders", content);
    }

    private void Notes_Click(object sender, RoutedEventArgs e)
    {
        var content = new ObtaVex.Views.Utilities.NotesView();
        CreateMDIChild("Notes", content);
    }

    private void UserManagement_Click(object sender, RoutedEventArgs e)
    {
        // GetService returns null when the context is not registered, and the != true comparison
        // treats a null session the same as a user without the right.
        var session = App.Services.GetService<ObtaVex.Services.UserSessionContext>();
        if (session?.CanManageUsers != true)
        {
            MessageBox.Show("You do not have permission to manage users. Admin role is required.",
                "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var content = new ObtaVex.Views.Utilities.UserManagementView();
        CreateMDIChild("User Management", content);
    }

    private void UserActivityLog_Click(object sender, RoutedEventArgs e)
    {
        var content = new ObtaVex.Views.Utilities.UserActivityLogView();
        CreateMDIChild("User Activity Log", content);
    }

    private void MenuVisibilitySettings_Click(object sender, RoutedEventArgs e)
    {
        var session = App.Services.GetService<ObtaVex.Services.UserSessionContext>();
        // The same null-safe check as above, but it requires IsSuperAdmin, not CanManageUsers.
        if (session?.IsSuperAdmin != true)
        {
            MessageBox.Show("Global menu visibility can be changed only by SuperAdmin.",
                "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The view receives the live MainMenu and a callback that rebuilds the main toolbar, so it
        // can change menu visibility and refresh the toolbar without reaching back into this
        // window.
        var content = new ObtaVex.Views.Utilities.MenuVisibilitySettingsView(MainMenu,
            () => BuildMainToolbar());
        CreateMDIChild("Menu Visibility (SuperAdmin)", content);
    }

    private void WhiteBooksProviderSettings_Click(object sender, RoutedEventArgs e)
    {
        var session = App.Services.GetService<ObtaVex.Services.UserSessionContext>();
        if (session?.IsSuperAdmin != true)
        {
            MessageBox.Show("WhiteBooks provider settings can be changed only by SuperAdmin.",
                "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var content = new ObtaVex.Views.Utilities.WhiteBooksProviderSettingsView();
        CreateMDIChild("WhiteBooks e-Way Bill Provider (SuperAdmin)", content);
    }

    private void LicenseActivate_Click(object sender, RoutedEventArgs e)
    {
        // Opened modally with RequireValidLicense set to false. The dialog result is not read.
        var window = new LicenseActivationWindow { Owner = this, RequireValidLicense = false };
        window.ShowDialog();
    }

    private void LicenseGenerator_Click(object sender, RoutedEventArgs e)
    {
        // This uses the same SuperAdmin check as the menu-visibility and provider settings
        // handlers.
        var session = App.Services.GetService<UserSessionContext>();
        if (session?.IsSuperAdmin != true)
        {
            MessageBox.Show("License generation is available only to SuperAdmin (vendor).",
                "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var window = new LicenseGeneratorWindow { Owner = this };
        window.ShowDialog();
    }

    /// <summary>
    /// The steps run in this order: confirm, close all windows, capture the current session
    /// details, then show the login dialog. The token, id and name are copied before login because
    /// a successful login may replace what the session context holds.
    /// </summary>
    private void SwitchUser_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                "Switch user?\n\nAll open windows will close. Unsaved entry screens will be discarded.",
                "Switch User",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Windows close before the login dialog appears, so they stay closed even if the login is
        // then cancelled.
        CloseAllWindows();

        var session = App.Services.GetService<UserSessionContext>();
        var priorToken = session?.SessionToken;
        var priorUserId = session?.CurrentUser?.Id;
        var priorName = session?.CurrentUsername;

        var login = new LoginWindow(isSwitchUser: true)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
        };

        // If the dialog is cancelled or login fails, the method returns without logging out the
        // prior token and without touching the menus.
        if (login.ShowDialog() != true || !login.LoginSucceeded)
            return;

        try
        {
            var auth = App.Services.GetService<IUserAuthenticationService>();
            // The old session's logout is fire-and-forget. Only exceptions thrown synchronously
            // reach the catch below, and faults in the returned task are not observed.
            if (!string.IsNullOrWhiteSpace(priorToken) && auth != null)
                _ = auth.LogoutSessionAsync(priorToken);

            // The audit entry records the previous user's id and name, because the session now
            // belongs to the new user.
            UserActivityLogWriter.Write(
                "Logout",
                description: $"Switched user from {priorName}",
                userId: priorUserId,
                username: priorName);
        }
        catch
        {
            // Best-effort audit
        }

        // The UI refresh runs only after a successful login, so CurrentUser in the next two lines
        // is the new user's label.
        ApplySessionUiAfterLoginChange();
        StatusMessage = $"Signed in as {CurrentUser}";
        MessageBox.Show($"Now signed in as {CurrentUser}.\nMenus and rights follow this user's role.",
            "Switch User", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Recomputes everything that depends on the signed-in user, in this order: label, licensing
    /// menus, role-based menu access, SuperAdmin menu item, global visibility settings, toolbar and
    /// shell context. The toolbar is rebuilt only after all the menu visibility steps have run.
    /// </summary>
    private void ApplySessionUiAfterLoginChange()
    {
        CurrentUser = ResolveCurrentUserLabel();

        ApplyLicensingMenuVisibility();
        UserAuthorization.ApplyMenuAccess(MainMenu);
        var session = App.Services.GetService<UserSessionContext>();
        // The named menu item is null-checked. It is shown only for SuperAdmin, matching the check
        // in MenuVisibilitySettings_Click.
        if (MenuVisibilitySettingsMenuItem != null)
            MenuVisibilitySettingsMenuItem.Visibility =
                session?.IsSuperAdmin == true ? Visibility.Visible : Visibility.Collapsed;
        // MenuVisibilityService runs after ApplyMenuAccess and receives the session, which may be
        // null.
        MenuVisibilityService.Apply(MainMenu, session);
        BuildMainToolbar();
        RefreshShellContext();
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Log out and close the application?",
                "Log Out",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The backup right is read before the session is cleared below.
        var canManageBackup = UserAuthorization.CanManageBackup;
        // Any failure while logging out or clearing the session is swallowed, so the close
        // continues.
        try
        {
            var sessionContext = App.Services.GetService<UserSessionContext>();
            var authService = App.Services.GetService<IUserAuthenticationService>();
            // The logout call is not awaited, and the session is cleared straight away.
            if (sessionContext?.SessionToken is not null && authService is not null)
                _ = authService.LogoutSessionAsync(sessionContext.SessionToken);
            // After Clear, the session no longer belongs to the signed-out user, so the captured
            // canManageBackup value is used below.
            sessionContext?.Clear();
        }
        catch { /* Best effort logout logging */ }

        // The backup question is asked of every user, including one whose captured right is false.
        var backupResult = MessageBox.Show(
            "Do you want to take a backup before closing?",
            "Backup Before Close",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // A Yes answer takes a backup only when the signed-out user could manage backups. Otherwise
        // the application closes without one and without a message.
        if (backupResult == MessageBoxResult.Yes &&
            canManageBackup)
        {
            try
            {
                // The backup runs after the session has been cleared, so it does not rely on the
                // session for its permission check.
                RunExitBackupShowingPath();
            }
            catch (Exception ex)
            {
                // On a failed backup the user can choose No to keep the application open. The
                // session has already been cleared by then and is not restored.
                var cont = MessageBox.Show(
                    $"Backup failed:\n{ex.Message}\n\nClose the application anyway?",
                    "Backup Failed",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (cont != MessageBoxResult.Yes)
                    return;
            }
        }

        // The flag is set right before Close, so closing logic that reads it sees this close as
        // already confirmed.
        _exitConfirmed = true;
        Close();
    }

    #endregion

    #region Data Integrity Utility

    /// <summary>
    /// The handler is async void, so the try/catch below is the only place its exceptions are
    /// handled. The permission check runs before the confirmation prompt.
    /// </summary>
    private async void RebuildDatabaseIndexes_Click(object sender, RoutedEventArgs e)
    {
        if (UserAuthorization.TryDeny("rebuild database indexes", UserAuthorization.CanManageBackup)) return;

        if (!ConfirmUtility("Rebuild PostgreSQL performance indexes?\n\n" +
                "This will:\n" +
                "1. Create any missing indexes (catalog v14)\n" +
                "2. REINDEX master + transactions schemas\n" +
                "3. ANALYZE key tables for query planning\n\n" +
                "Run when prompted after upgrade/import, or routinely monthly (weekly if billing volume is very high). Daily re-index is not required.\n\n" +
                "May take several minutes on large databases."))
            return;

        try
        {
            // Services are resolved inside the progress callback, and the StatusMessage set there
            // is the same summary shown in the progress report.
            await ObtaVex.Services.OperationProgressService.RunAsync(this,
                "Rebuild Database Indexes", async progress =>
                {
                    progress.Report("Rebuilding indexes and analyzing tables…");
                    var dbManager = App.Services.GetRequiredService<IDatabaseManager>();
                    var settings = App.Services.GetRequiredService<ISettingsService>();
                    // REINDEX and ANALYZE run because the user explicitly asked for the rebuild,
                    // whatever the settings would otherwise decide.
                    var result = await DatabaseIndexMaintenanceService.RebuildIndexesAsync(dbManager, settings, runReindexAndAnalyze: true);
                    StatusMessage = result.Summary;
                    progress.Report(result.Summary);
                });
            // The success box appears only if RunAsync completes without throwing.
            MessageBox.Show("Database indexes rebuilt successfully.", "Data Integrity Utility",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred when one exists, so a wrapped database
            // error shows its own text rather than the wrapper's.
            MessageBox.Show($"Utility failed:\n\n{ex.InnerException?.Message ?? ex.Message}",
                "Data Integrity Utility", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// There are two paths. If the host process is already running, the user picks restart,
    /// settings or nothing. Otherwise the host is started with a tray icon.
    /// </summary>
    private void StartBackgroundService_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (ServiceHostProcessLauncher.IsServiceHostRunning())
            {
                // Process exists but the tray icon may be hidden or missing.
                var restartChoice = MessageBox.Show(
                    "Background service is already running, but the tray icon may be hidden "
                    + "(check the ^ overflow next to the clock) or the process may have started without a tray.\n\n"
                    + "Yes = Restart service (recommended — kills old process and starts tray again)\n"
                    + "No = Open ServiceHost settings console\n"
                    + "Cancel = Do nothing",
                    "Background Service",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Information);

                if (restartChoice == MessageBoxResult.Yes)
                {
                    // A false result from the restart stops the handler after a warning, and the
                    // status message is left unchanged.
                    if (!ServiceHostProcessLauncher.TryRestartServiceHost(withTray: true))
                    {
                        MessageBox.Show(
                            "Could not restart ObtaVex.ServiceHost.exe. Check Task Manager for ObtaVex.ServiceHost and end it, then try again.",
                            "Background Service",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    StatusMessage = "Background service restarted.";
                    MessageBox.Show(
                        "Service restarted. Look for the ObtaVex icon in the system tray (including the hidden-icons overflow).",
                        "Background Service",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else if (restartChoice == MessageBoxResult.No)
                {
                    // Choosing No opens the settings console. Its result is not checked and no
                    // status is set.
                    ServiceHostProcessLauncher.TryOpenServiceHostSettings();
                }
                // Every choice in the already-running branch ends here, so the start attempt below
                // never runs while the process exists.
                return;
            }

            // A false result is reported as a missing executable next to ObtaVex.exe.
            if (!ServiceHostProcessLauncher.TryStartServiceHost(withTray: true))
            {
                MessageBox.Show(
                    "Could not find ObtaVex.ServiceHost.exe next to ObtaVex.exe.",
                    "Background Service",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The status message changes only after a successful start. Exceptions from any
            // launcher call fall to the catch below.
            StatusMessage = "Background service started.";
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not start background service: {ex.Message}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void InstallShortcuts_Click(object sender, RoutedEventArgs e)
    {
        // The three boolean arguments are passed as true. The result's lists are turned into lines
        // in a fixed order: created, then skipped, then errors.
        var result = ShortcutInstallerService.InstallClientShortcuts(true, true, true);
        var lines = new List<string>();
        foreach (var created in result.CreatedShortcuts)
            lines.Add("Created: " + created);
        foreach (var skipped in result.Skipped)
            lines.Add("Already exists: " + skipped);
        foreach (var error in result.Errors)
            lines.Add("Error: " + error);

        // The message lists each line, or "No shortcuts were created." when all three lists are
        // empty. For example, two created shortcuts and one error give three lines with a Warning
        // icon, because any error switches the icon from Information.
        MessageBox.Show(
            lines.Count == 0 ? "No shortcuts were created." : string.Join(Environment.NewLine, lines),
            "Install Shortcuts",
            MessageBoxButton.OK,
            result.Errors.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Resolves IStockEngine and awaits RecalculateAllStock with a null argument.
    /// GetRequiredService throws if the engine is not registered, and that exception reaches the
    /// caller through the returned task.
    /// </summary>
    private static async Task RecalculateStockForActiveYearAsync()
    {
        var stockEngine = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IStockEngine>();
        await stockEngine.RecalculateAllStock(null);
    }

    #endregion
}
