/*
 * Click handlers for the main window's data-integrity utilities, Excel and Tally export, product
 * rate updates, Bulk Tools, MDI window arrangement and the Help menu, sharing the partial class's
 * _childWindows list and status state. Most utility handlers follow one pattern: a Yes/No
 * confirmation, then the work inside OperationProgressService.RunAsync, then an information box on
 * success or an error box that prefers the inner exception's message. Screens open through
 * OpenWindow. It applies a title-based permission check, brings forward an existing child with the
 * same title instead of creating a second one, and otherwise moves a new window's content into an
 * MDI child. The Open Windows submenu is rebuilt from _childWindows whenever it opens, and the
 * visible child with the highest ZIndex is marked as active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Views;
using ObtaVex.Windows;
using System.Data;
using System.Threading.Tasks;

namespace ObtaVex
{
    public partial class MainWindow : Window, INotifyPropertyChanged, IComponentConnector
    {
        #region Data Integrity Utility

        /// <summary>
        /// Lets the user pick an active product from the master context, then one of that product's
        /// stock batches from the active-year context, and opens StockBatchEditWindow for the
        /// chosen batch id. The two contexts are linked only by ProductId. Because of using var,
        /// both contexts stay open until the try block ends, which includes the time the picker and
        /// the edit window are shown.
        /// </summary>
        private void BatchEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
                using var master = databaseManager.GetMasterContext();
                var help = new MasterSelectionService(master, new ThemeService());
                // ShowEntityHelp lists only IsActive products, sorted by ItemName. A null result
                // means no product was chosen, and the handler then ends without a message.
                var product = help.ShowEntityHelp<Models.Product>(
                    "Select Product for Batch Edit",
                    query => query.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    settingsKey: "Product");
                if (product == null)
                    return;

                using var year = databaseManager.GetActiveYearContext();
                // AsNoTracking fits here because the rows are only displayed and only the selected
                // Id is passed on. Sorting by ClosingQty descending puts the batches with the most
                // stock first, and BatchNo breaks ties.
                var batches = year.StockBatches
                    .AsNoTracking()
                    .Where(b => b.ProductId == product.Id)
                    .OrderByDescending(b => b.ClosingQty)
                    .ThenBy(b => b.BatchNo)
                    .ToList();

                if (batches.Count == 0)
                {
                    MessageBox.Show(
                        $"No batches found for {product.ItemName}.",
                        "Batch Edit",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // The batch picker is built in code. Owner together with CenterOwner centres it
                // over the main window and keeps it above it while it is modal.
                var pick = new Window
                {
                    Title = $"Select Batch — {product.ItemName}",
                    Width = 520,
                    Height = 420,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };

                var list = new ListBox { Margin = new Thickness(8) };
                foreach (var batch in batches)
                {
                    // Each row shows the batch number, the expiry as month/year, and the quantity
                    // and MRP to two decimals. For example, ClosingQty 12.5 and MRP 45 display as
                    // Qty:12.50 MRP:45.00. Tag holds the batch Id, so the Edit handler reads the
                    // id back without parsing the text.
                    list.Items.Add(new ListBoxItem
                    {
                        Content =
                            $"{batch.BatchNo}  Exp:{batch.ExpiryDate:MM/yy}  Qty:{batch.ClosingQty:N2}  MRP:{batch.MRP:N2}",
                        Tag = batch.Id
                    });
                }

                // Preselecting the first row, the batch with the largest closing quantity, lets
                // Enter trigger the default Edit button straight away.
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;

                // The Edit lambda captures chosenId, and the code reads it after ShowDialog
                // returns. It stays null on cancel or when the window is closed.
                int? chosenId = null;
                var btnEdit = new Button
                {
                    Content = "Edit",
                    Width = 90,
                    Margin = new Thickness(8),
                    IsDefault = true
                };
                var btnCancel = new Button
                {
                    Content = "Cancel",
                    Width = 90,
                    Margin = new Thickness(8),
                    IsCancel = true
                };
                btnEdit.Click += (_, _) =>
                {
                    // With nothing selected, the click does nothing and the dialog stays open.
                    // Setting DialogResult closes the modal window and makes ShowDialog return
                    // true.
                    if (list.SelectedItem is ListBoxItem item && item.Tag is int id)
                    {
                        chosenId = id;
                        pick.DialogResult = true;
                    }
                };
                // Cancel, Esc and the title-bar close button all end the dialog without a true
                // result.
                btnCancel.Click += (_, _) => pick.DialogResult = false;

                var bar = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                };
                bar.Children.Add(btnEdit);
                bar.Children.Add(btnCancel);

                // The bar is docked to the bottom and added before the list. A DockPanel's last
                // child fills the remaining space by default, so the list takes everything above
                // the bar. Reversing the order would make the bar fill instead.
                var root = new DockPanel();
                DockPanel.SetDock(bar, Dock.Bottom);
                root.Children.Add(bar);
                root.Children.Add(list);
                pick.Content = root;

                // Only the Edit path produces both a true result and an id, so cancelling never
                // opens the edit window.
                if (pick.ShowDialog() != true || chosenId == null)
                    return;

                new StockBatchEditWindow(chosenId.Value) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure in either context or in the dialogs is reported with the top-level
                // message only. This handler does not unwrap InnerException the way the utilities
                // below do.
                MessageBox.Show(
                    ex.Message,
                    "Batch Edit",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The confirmation text describes the rules that the stock engine applies. This handler
        /// only confirms, runs RecalculateAllStock under a progress window and reports the outcome.
        /// As an async void handler, it must catch its own exceptions, because an escaped one would
        /// reach the dispatcher.
        /// </summary>
        private async void RecalculateStock_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmUtility(
                    "Recalculate stock from all saved transactions in the active financial year?\n\n" +
                    "This rebuilds batch qty and product-level closing qty from purchase, sales, challans, returns, self expiry write-offs, stock entries, and transfers for the selected FY only. " +
                    "Purchase return stock applies only to genuine return lines; pool/manual lines are excluded. " +
                    "Lines billed from challan or merged as return challan (RC) on invoice are excluded from duplicate stock."))
                return;

            try
            {
                // The progress reporter that RunAsync supplies is passed straight to the engine,
                // so the engine's own messages appear in the progress window.
                await OperationProgressService.RunAsync(this, "Recalculate Stock",
                    async progress => await App.Services.GetRequiredService<IStockEngine>().RecalculateAllStock(progress));
                MessageBox.Show(
                    "Stock recalculated successfully from transaction data.",
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The inner message is preferred because wrapping exceptions, such as EF Core's
                // DbUpdateException, usually carry the database's explanation inside. Only one
                // level is unwrapped.
                MessageBox.Show(
                    "Utility failed:\n\n" + (ex.InnerException?.Message ?? ex.Message),
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// RecalculateAllPartyBalances takes no reporter here, so the handler posts its own start
        /// and finish messages around the call.
        /// </summary>
        private async void RecalculateAccountBalances_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmUtility(
                    "Recalculate all party account balances from ledger postings in the active financial year?\n\n" +
                    "This updates Total Debit, Total Credit, and Closing Balance for every party."))
                return;

            try
            {
                await OperationProgressService.RunAsync(this, "Recalculate Account Balances", async progress =>
                {
                    progress.Report("Summarizing ledger postings for active financial year…");
                    await App.Services.GetRequiredService<IAccountingEngine>().RecalculateAllPartyBalances();
                    progress.Report("Account balances updated.");
                });
                MessageBox.Show(
                    "Account balances recalculated successfully from ledger postings.",
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Utility failed:\n\n" + (ex.InnerException?.Message ?? ex.Message),
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void RepostSalesLedgerPostings_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmUtility(
                    "Rebuild ledger postings for the active financial year?\n\n" +
                    "This removes existing postings in the active FY and recreates them for Sales, Purchase, Credit Note, Debit Note, Receipt, Payment, Journal, Account Credit/Debit Note, and Purchase Expense vouchers using current balanced posting rules.\n\n" +
                    "Make a verified backup and have all other users stop posting before continuing. The ledger replacement rolls back if a voucher fails."))
                return;

            try
            {
                // The lambda assigns repostedCount, and the code reads it only after RunAsync
                // completes. If the run throws, the catch shows the error and the count is never
                // displayed.
                var repostedCount = 0;
                await OperationProgressService.RunAsync(this, "Repost Ledger Postings", async progress =>
                {
                    repostedCount = await App.Services.GetRequiredService<IAccountingEngine>()
                        .RepostAllInvoiceLedgerPostingsAsync(progress);
                });
                MessageBox.Show(
                    $"Reposted {repostedCount} voucher(s) for the active financial year. Account balances were recalculated.",
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Utility failed:\n\n" + (ex.InnerException?.Message ?? ex.Message),
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// TryDeny returns true when access is refused, which ends the handler. The title then goes
        /// through OpenWindow's title check as well. It contains none of that check's keywords, so
        /// it passes there.
        /// </summary>
        private void OutstandingRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (UserAuthorization.TryDeny("view outstanding audit", UserAuthorization.CanViewReports))
                return;
            OpenWindow("Outstanding Refresh / Audit", () => new OutstandingRefreshWindow());
        }
        /// <summary>
        /// Runs both rebuilds in sequence in one progress session. Both engines are resolved first,
        /// and GetRequiredService throws for a missing registration, so that failure happens before
        /// any recalculation. If the stock step throws, the balance step is skipped.
        /// </summary>
        private async void RebuildStockAndBalances_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmUtility(
                    "Rebuild stock AND party balances for the active financial year?\n\n" +
                    "Step 1: Recalculate batch/product stock from transactions in the active FY only (challans, self expiry, genuine purchase returns only).\n" +
                    "Step 2: Recalculate party balances from ledger postings in the active FY.\n\n" +
                    "Run this after deleting wrong bills or fixing orphan stock movements."))
                return;

            try
            {
                await OperationProgressService.RunAsync(this, "Rebuild Stock and Balances", async progress =>
                {
                    var stockEngine = App.Services.GetRequiredService<IStockEngine>();
                    var accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
                    await stockEngine.RecalculateAllStock(progress);
                    progress.Report("Recalculating party balances…");
                    await accountingEngine.RecalculateAllPartyBalances();
                    progress.Report("Rebuild complete.");
                });
                MessageBox.Show(
                    "Stock and account balances rebuilt successfully for the active financial year.",
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Utility failed:\n\n" + (ex.InnerException?.Message ?? ex.Message),
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true only when Yes is clicked. Every other result counts as a refusal.
        /// </summary>
        private static bool ConfirmUtility(string message)
        {
            return MessageBox.Show(
                       message,
                       "Data Integrity Utility",
                       MessageBoxButton.YesNo,
                       MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Runs a utility with a status-bar message and a wait cursor instead of a progress window.
        /// The message boxes are inside try and catch, so the finally block clears the cursor only
        /// after the box is closed, and the wait cursor stays set while either box is shown.
        /// StatusMessage is reset to Ready in both branches before the box appears.
        /// </summary>
        private async Task RunUtilityAsync(string busyMessage, Func<Task> action, string successMessage)
        {
            try
            {
                StatusMessage = busyMessage;
                Mouse.OverrideCursor = Cursors.Wait;
                await action();
                StatusMessage = "Ready";
                MessageBox.Show(
                    successMessage,
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                StatusMessage = "Ready";
                var detail = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show(
                    "Utility failed:\n\n" + detail,
                    "Data Integrity Utility",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion
        #region Reports - Data Export

        /// <summary>
        /// Exports the active product and party masters to two Excel files in a chosen folder.
        /// </summary>
        private async void DataExport_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling the folder picker returns before the cursor is changed, so nothing needs
            // undoing.
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Select folder to export product and party masters into"
            };
            if (dialog.ShowDialog() != true)
                return;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                var exporter = new ExcelExportService(App.Services.GetRequiredService<IDatabaseManager>());
                // One stamp is shared by both files and carries minute precision from local time.
                // A run at 14:05, for example, produces names ending in _1405.xlsx after the
                // yyyyMMdd part. Two exports in the same minute to the same folder get the same
                // names.
                var stamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                // The exports run one after the other. If the product export throws, the party
                // file is not attempted. The values the exporter returns are what the success
                // message lists.
                var productFile = await exporter.ExportProductMaster(
                    System.IO.Path.Combine(dialog.FolderName, $"ProductMaster_{stamp}.xlsx"));
                var partyFile = await exporter.ExportPartyMaster(
                    System.IO.Path.Combine(dialog.FolderName, $"PartyMaster_{stamp}.xlsx"));
                MessageBox.Show(
                    $"Exported:\n{productFile}\n{partyFile}",
                    "Data Export (Excel)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                UpdateStatusMessage("Data exported to Excel.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Export failed: " + ex.Message,
                    "Data Export (Excel)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion

        #region Reports - Tally Export

        /// <summary>
        /// The report-viewing permission gates this export. OpenWindow reuses an already open
        /// Export to Tally child instead of creating another.
        /// </summary>
        private void TallyExport_Click(object sender, RoutedEventArgs e)
        {
            if (UserAuthorization.TryDeny("export accounts to Tally", UserAuthorization.CanViewReports))
                return;
            OpenWindow("Export to Tally", () => new TallyExportWindow());
        }

        #endregion

        #region Tools - Rate Update

        private async void RateUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Unlike ConfirmUtility, this box is owned by the main window and defaults to No, so
            // pressing Enter alone leaves the masters unchanged.
            if (MessageBox.Show(
                    this,
                    "Replace item master rates from the latest batch of each product?\n\n" +
                    "Sale Rate 1 to 4, MRP, purchase, EPR and NPR are copied when that latest batch rate is not zero. A zero batch rate leaves the item rate as it is.\n\n" +
                    "Yes = update. No = leave the item masters unchanged.",
                    "Product Master Rate Updation",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                var updated = 0;
                // updated receives the count the engine returns. It stays 0 only until the engine
                // completes, and the message reads it after that.
                await OperationProgressService.RunAsync(
                    this,
                    "Product Master Rate Updation",
                    async progress => updated = await App.Services.GetRequiredService<IStockEngine>()
                        .ReplaceProductMasterRatesFromLatestBatchesAsync(progress));
                MessageBox.Show(
                    $"Updated {updated} product master rows from the latest batch.",
                    "Product Master Rate Updation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Utility failed:\n\n" + (ex.InnerException?.Message ?? ex.Message),
                    "Product Master Rate Updation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        #endregion

        #region Tools - Bulk Tools

        private void BulkTools_Click(object sender, RoutedEventArgs e)
        {
            // Any one of the edit-masters, edit-transactions or delete-transactions rights allows
            // entry. The view is hosted directly through CreateMDIChild, so OpenWindow's
            // title-based check and content moving do not apply here.
            if (UserAuthorization.TryDeny("open Bulk Tools", UserAuthorization.CanEditMasters || UserAuthorization.CanEditTransactions || UserAuthorization.CanDeleteTransactions))
                return;
            var existing = _childWindows.FirstOrDefault(w => w.Title == "Bulk Tools");
            if (existing != null)
            {
                // This uses the same GetNextMdiZIndex bump as OpenWindow, so Bulk Tools comes to
                // the front when it is already open.
                Panel.SetZIndex(existing, GetNextMdiZIndex());
                // A child hidden earlier is made visible before it is activated.
                existing.Visibility = Visibility.Visible;
                ActivateMdiChild(existing, true);
                return;
            }
            CreateMDIChild("Bulk Tools", new Views.Utilities.BulkToolsView());
        }

        #endregion
        #region MDI Window Management

        /// <summary>
        /// Each arrangement command is followed by a menu rebuild, so the Open Windows list and its
        /// check mark reflect the state after the rearrangement.
        /// </summary>
        private void CascadeWindows_Click(object sender, RoutedEventArgs e)
        {
            CascadeWindowsLocal();
            UpdateWindowsMenu();
        }

        private void TileHorizontal_Click(object sender, RoutedEventArgs e)
        {
            TileWindowsHorizontally();
            UpdateWindowsMenu();
        }

        private void TileVertical_Click(object sender, RoutedEventArgs e)
        {
            TileWindowsVertically();
            UpdateWindowsMenu();
        }

        private void CloseAllWindows_Click(object sender, RoutedEventArgs e) => CloseAllWindows();

        /// <summary>
        /// SubmenuOpened bubbles up from nested items. Comparing sender with OriginalSource limits
        /// the rebuild to the moment the Window menu itself opens.
        /// </summary>
        private void WindowMenu_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Fires for every submenu opened inside the Window menu, including nested submenus such as Open Windows.
            if (ReferenceEquals(sender, e.OriginalSource))
                UpdateWindowsMenu();
        }

        /// <summary>
        /// Rebuilding again when Open Windows itself opens keeps its list current, even if children
        /// changed while the parent menu was open.
        /// </summary>
        private void OpenWindowsMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            UpdateWindowsMenu();
        }

        /// <summary>
        /// Clears and refills OpenWindowsMenuItem on every call. The active entry is the visible
        /// child with the highest ZIndex. Hidden children are listed but never checked. For
        /// example, with visible children at ZIndex 3 and 7 and a hidden one at 9, the child at 7
        /// gets the check mark.
        /// </summary>
        private void UpdateWindowsMenu()
        {
            OpenWindowsMenuItem.Items.Clear();
            if (_childWindows.Count == 0)
            {
                OpenWindowsMenuItem.Items.Add(new MenuItem { Header = "(No windows open)", IsEnabled = false });
                return;
            }

            var activeWindow = _childWindows
                .Where(w => w.Visibility == Visibility.Visible)
                .OrderByDescending(w => Panel.GetZIndex(w))
                .FirstOrDefault();

            // ToList iterates over a snapshot. Each lambda captures its own child because foreach
            // declares a fresh variable on every iteration.
            foreach (var child in _childWindows.ToList())
            {
                var item = new MenuItem { Header = child.Title, IsCheckable = true, IsChecked = child == activeWindow, Tag = child };
                // Clicking shows and activates that child, then rebuilds the menu so the check
                // mark moves to it and any toggling by IsCheckable is replaced.
                item.Click += (s, e) =>
                {
                    child.Visibility = Visibility.Visible;
                    ActivateMdiChild(child, true);
                    UpdateWindowsMenu();
                };
                OpenWindowsMenuItem.Items.Add(item);
            }
        }

        #endregion

        #region Help

        private void MenuSearch_Click(object sender, RoutedEventArgs e) => OpenMenuSearch();

        /// <summary>
        /// Returns at once while a modal dialog is open. The catalog is built from MainMenu. The
        /// chosen item is triggered by raising MenuItem.ClickEvent on it, which runs the Click
        /// handlers attached to that item.
        /// </summary>
        private void OpenMenuSearch()
        {
            if (MdiNavigationHelper.IsModalDialogOpen())
                return;

            var catalog = MenuSearchCatalog.List(MainMenu);
            var window = new MenuSearchWindow(catalog) { Owner = this };
            if (window.ShowDialog() == true && window.SelectedItem != null)
            {
                window.SelectedItem.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent, window.SelectedItem));
            }
        }

        /// <summary>
        /// Collects support details for ReportQueryWindow. The license service is optional:
        /// GetService returns null when it is not registered. Any exception while reading the
        /// settings is swallowed and leaves the client code empty, so the window still opens.
        /// </summary>
        private async void ReportQuery_Click(object sender, RoutedEventArgs e)
        {
            if (MdiNavigationHelper.IsModalDialogOpen())
                return;

            string clientCode = "";
            try
            {
                var license = App.Services.GetService<ILicenseManagementService>();
                if (license != null)
                    clientCode = (await license.GetLicenseSettingsAsync()).ClientCode ?? "";
            }
            catch { }

            // The financial year name is empty when nothing is selected in FinancialYearCombo or
            // the selection is not a FinancialYearInfo.
            var fy = (FinancialYearCombo.SelectedItem as ObtaVex.Models.DTOs.FinancialYearInfo)?.DisplayName ?? "";
            var window = new ReportQueryWindow(new SupportReportContext
            {
                FirmName = ActiveFirmName,
                FinancialYear = fy,
                Username = CurrentUser,
                AppVersion = ApplicationVersionDisplay,
                ClientCode = clientCode,
                MachineId = SoftwareLicenseService.GetMachineId()
            })
            { Owner = this };
            window.ShowDialog();
        }
        private void KeyboardShortcuts_Click(object sender, RoutedEventArgs e)
        {
            new KeyboardShortcutsWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// The connection details and version are read at click time. A blank or whitespace version
        /// is shown as Version unknown.
        /// </summary>
        private void About_Click(object sender, RoutedEventArgs e)
        {
            var connectionInfo = DatabaseConnectionInfoService.GetFullDisplay();
            var version = string.IsNullOrWhiteSpace(ApplicationVersionDisplay) ? "Version unknown" : ApplicationVersionDisplay;
            MessageBox.Show(
                "Pharmaceutical Wholesale & Retail Trade Management System\n" +
                version + "\n\n" +
                "Features:\n" +
                "- Dashboard with real-time KPIs & alerts\n" +
                "- Expiry tracking & low stock alerts\n" +
                "- Sales & Purchase invoice with GST\n" +
                "- Batch-wise stock management\n" +
                "- Profit margin per invoice line\n" +
                "- GSTR-1 / GSTR-3B ready reports\n" +
                "- HSN wise summary\n" +
                "- Party wise GST report\n" +
                "- Database backup & restore\n" +
                "- Multi-window MDI interface\n" +
                "- Full keyboard navigation\n" +
                "- Dynamic themes and fonts\n" +
                "- Complete offline operation\n" +
                "- GST compliant (Regular/Composite/NoGST)\n\n" +
                "Current database:\n" + connectionInfo,
                "About",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Sorts a window title into a permission group by substring match on the trimmed,
        /// lower-cased title. Groups are tested in order, first match wins: status, then
        /// transaction words, then master words. Titles that match none are allowed. For example,
        /// "Sales Invoice Status" matches status before invoice, and "Party Master" matches the
        /// master group. Each result is the negation of TryDeny, which returns true on refusal.
        /// </summary>
        private static bool CanOpenWindowByTitle(string title)
        {
            var normalized = title.Trim().ToLowerInvariant();
            if (normalized.Contains("status"))
                return !UserAuthorization.TryDeny("open status screens",
                    UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions || UserAuthorization.CanViewReports);
            // Transaction-style titles accept the create-transactions, edit-transactions or
            // view-reports right.
            if (normalized.Contains("invoice") || normalized.Contains("challan") || normalized.Contains("return") ||
                normalized.Contains("receipt") || normalized.Contains("payment") || normalized.Contains("journal") ||
                normalized.Contains("voucher") || normalized.Contains("stock entry") || normalized.Contains("stock transfer") ||
                normalized.Contains("self expiry") || normalized.Contains("debit note") || normalized.Contains("credit note") ||
                normalized.Contains("order"))
                return !UserAuthorization.TryDeny("open transaction screens",
                    UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions || UserAuthorization.CanViewReports);
            // Master-style titles accept the same rights as transaction screens plus edit-masters.
            if (normalized.Contains("master") || normalized.Contains("opening") || normalized.Contains("series") || normalized.Contains("levy") ||
                normalized.Contains("hsn") || normalized.Contains("tax") || normalized.Contains("city") || normalized.Contains("area") ||
                normalized.Contains("unit") || normalized.Contains("rack") || normalized.Contains("shelf") || normalized.Contains("drug") ||
                normalized.Contains("company") || normalized.Contains("party") || normalized.Contains("product") || normalized.Contains("salesman") ||
                normalized.Contains("ledger") || normalized.Contains("transport") || normalized.Contains("group") || normalized.Contains("category"))
                return !UserAuthorization.TryDeny("open masters",
                    UserAuthorization.CanEditMasters || UserAuthorization.CanCreateTransactions || UserAuthorization.CanEditTransactions || UserAuthorization.CanViewReports);
            return true;
        }

        /// <summary>
        /// Opens a screen as an MDI child. The title serves as both the permission key and the key
        /// for finding an existing child, compared exactly and case-sensitively, so two screens
        /// opened under the same title share one child.
        /// </summary>
        private void OpenWindow(string title, Func<Window> windowFactory)
        {
            if (!CanOpenWindowByTitle(title)) return;
            var existing = _childWindows.FirstOrDefault(w => w.Title == title);
            if (existing != null)
            {
                // The z-order value comes from GetNextMdiZIndex, one above the highest ZIndex among
                // the open children, so the child comes to the front. UpdateWindowsMenu treats the
                // highest ZIndex as the active window.
                Panel.SetZIndex(existing, GetNextMdiZIndex());
                existing.Visibility = Visibility.Visible;
                ActivateMdiChild(existing, true);
                FocusHostedMasterWindow(existing);
                return;
            }

            try
            {
                // The factory runs only when no child with this title exists, so the window is
                // constructed only in that case.
                var window = windowFactory();
                window.WindowState = WindowState.Normal;
                window.ShowInTaskbar = false;
                // The window's content is moved into a ContentControl and the Window is emptied.
                // The screen then lives inside the MDI area, while the Window object itself is
                // never shown.
                var content = new ContentControl { Content = window.Content };
                // A BaseMasterWindow is told which root element it now hosts. It is also stored in
                // Tag, so the hosted content can lead back to its controller.
                window.Content = null;                if (window is BaseMasterWindow masterWindow &&
                    content.Content is FrameworkElement masterRoot)
                {
                    masterWindow.InitializeMdiHosting(masterRoot);
                    content.Tag = masterWindow;
                }

                var mdiChild = CreateMDIChild(title, content);
                ActivateMdiChild(mdiChild, true);
                if (content.Tag is BaseMasterWindow hostedMaster)
                {
                    // Focus is deferred to ContextIdle priority, which runs after pending layout
                    // and render work, so the search field is in the live visual tree when it is
                    // focused.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        hostedMaster.FocusSearchField();
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
                UpdateStatusMessage($"Opened: {title}");
            }
            catch (Exception ex)
            {
                // Failures in the factory, in the hosting setup or in CreateMDIChild are shown
                // with the title. If the factory throws, no child has been added.
                MessageBox.Show($"Error opening {title}: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion
    }
}
