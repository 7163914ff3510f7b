/*
 * Handles the main window's shell-level events: opening transaction entries from Menu Go,
 * returning keyboard focus to the Menu Go box, keeping the MDI canvas and welcome panel sized, and
 * turning menu keystrokes into toolbar shortcuts. It also loads and switches the financial year,
 * asks for confirmation and an optional backup on close, routes global keyboard shortcuts, and
 * rebuilds the main toolbar from its saved layout. Several pieces share window state.
 * _childWindows blocks focus changes and triggers window closing after a year switch.
 * _suppressFinancialYearChange keeps the combo's programmatic loads from reaching the switch
 * logic. _mainToolbarConfig is loaded by BuildMainToolbar and reused by shortcut matching.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;
using ObtaVex.Views.Home;

namespace ObtaVex;

/// <summary>
/// Main application window with MDI (Multiple Document Interface) container.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves a Menu Go entry to its transaction window and opens a new entry there.
    /// </summary>
    private static bool TryOpenMenuGoNew(MenuGoCatalog.Entry entry)
    {
        // Maps the entry's click-handler name to a throwaway window instance. The retail invoice
        // and retail return entries pass true to the shared constructor, and their non-retail
        // counterparts pass false. Any unlisted name yields null, so the method reports false.
        MasterListWindowBase? window = entry.ClickMethod switch
        {
            "SalesInvoice_Click" => new SalesInvoiceWindow(false),
            "RetailSalesInvoice_Click" => new SalesInvoiceWindow(true),
            "RetailSalesReturn_Click" => new SalesReturnWindow(true),
            "SalesReturn_Click" => new SalesReturnWindow(false),
            "SalesReturnChallan_Click" => new SalesReturnChallanWindow(),
            "SalesChallan_Click" => new SalesChallanWindow(),
            "SalesOrder_Click" => new SalesOrderWindow(),
            "SalesQuotation_Click" => new SalesQuotationWindow(),
            "SchemeClaim_Click" => new SchemeClaimWindow(),
            "Payroll_Click" => new PayrollWindow(),
            "PurchaseInvoice_Click" => new PurchaseInvoiceWindow(),
            "PurchaseReturn_Click" => new PurchaseReturnWindow(),
            "PurchaseReturnChallan_Click" => new PurchaseReturnChallanWindow(),
            "PurchaseChallan_Click" => new PurchaseChallanWindow(),
            "PurchaseOrder_Click" => new PurchaseOrderWindow(),
            "StockEntry_Click" => new StockAdjustmentWindow(),
            "ExpiryReturn_Click" => new SelfExpiryWindow(),
            "ReceiptVoucher_Click" => new ReceiptVoucherWindow(),
            "PaymentVoucher_Click" => new PaymentVoucherWindow(),
            "JournalVoucher_Click" => new JournalVoucherWindow(),
            "AccountCreditNote_Click" => new AccountCreditNoteWindow(),
            "AccountDebitNote_Click" => new AccountDebitNoteWindow(),
            "PurchaseExpenseVoucher_Click" => new PurchaseExpenseVoucherWindow(),
            "ChequeRegister_Click" => new ChequeRegisterWindow(),
            "BankDepositSlip_Click" => new BankDepositSlipWindow(),
            _ => null
        };
        if (window is null)
            return false;
        // The instance exists only to run TryOpenNewFromGo, so it is closed in finally whether
        // that call returns true, false or throws.
        try
        {
            return window.TryOpenNewFromGo();
        }
        finally
        {
            window.Close();
        }
    }

    /// <summary>
    /// Only submenus of the main menu trigger refocusing; menus elsewhere are left alone.
    /// </summary>
    private void MenuItem_SubmenuClosed(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || !BelongsToMainMenu(menuItem))
            return;

        // After a submenu closes, return focus to the Menu Go box.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            // This runs after the close event has been processed. When the user moves from one
            // submenu to a sibling, another top-level item is open again and refocusing is
            // skipped.
            var anySubmenuOpen = MainMenu.Items.OfType<MenuItem>().Any(m => m.IsSubmenuOpen);
            if (anySubmenuOpen || MainMenu.IsKeyboardFocusWithin)
                return;
            FocusMenuGoBox();
        });
    }

    /// <summary>
    /// Clicks on empty MDI canvas pull focus back to Menu Go, and force: true lets this override a
    /// focused text box other than Menu Go.
    /// </summary>
    private void MDIContainer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Don't steal focus while an MDI child is open.
        if (_childWindows.Count > 0)
            return;

        if (e.OriginalSource is not DependencyObject source)
            return;

        // Clicks landing inside a button or text box keep their normal behaviour, so the button
        // still gets its click and the text box its caret.
        if (FindAncestor<Button>(source) is not null ||
            FindAncestor<TextBox>(source) is not null)
            return;

        FocusMenuGoBox(force: true);
    }

    /// <summary>
    /// Walks up the visual tree, starting with the source element itself, and returns the first
    /// element of type T. It returns null once the root is passed without a match.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
    {
        DependencyObject? current = source;
        while (current is not null)
        {
            if (current is T match)
                return match;
            current = VisualTreeHelper.GetParent(current);
        }
        return null;
    }

    /// <summary>
    /// The checks run inside the queued callback, so they test focus, menus and open windows as
    /// they are when the callback runs. Those may have changed since the request was made.
    /// </summary>
    private void FocusMenuGoBox(bool force = false)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (MenuGoBox == null)
                return;
            if (_childWindows.Count > 0 || MdiNavigationHelper.IsModalDialogOpen())
                return;
            if (MainMenu.IsKeyboardFocusWithin || MainMenu.Items.OfType<MenuItem>().Any(item => item.IsSubmenuOpen))
                return;
            // Never steal caret from Financial Year, Menu Go, or other input controls.
            if (Keyboard.FocusedElement is ComboBox)
                return;
            // force only bypasses this text-box check; open children, modal dialogs, an active
            // menu and a focused ComboBox still block refocusing.
            if (!force &&
                Keyboard.FocusedElement is TextBox other && other != MenuGoBox)
                return;

            MenuGoBox.Focus();
            Keyboard.Focus(MenuGoBox);
        });
    }

    private void MDIContainer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        LayoutHomeWelcomePanel();
        // Maximized children are resized to the new canvas size as well, so they keep filling it.
        foreach (var window in _childWindows)
            window.MatchCanvasIfMaximized();
    }

    private void LayoutHomeWelcomePanel()
    {
        if (HomeWelcomePanel is null)
            return;
        // The welcome panel always covers the whole container at the canvas origin, on the bottom
        // layer (ZIndex 0) beneath child windows.
        HomeWelcomePanel.Width = MDIContainer.ActualWidth;
        HomeWelcomePanel.Height = MDIContainer.ActualHeight;
        Canvas.SetLeft(HomeWelcomePanel, 0);
        Canvas.SetTop(HomeWelcomePanel, 0);
        Panel.SetZIndex(HomeWelcomePanel, 0);
    }

    private void EnsureMenuShortcutClassHandler()
    {
        // Class handlers apply to every MenuItem in the application and cannot be removed, so the
        // flag keeps this window from registering a second copy.
        if (_menuShortcutClassHandlerRegistered)
            return;
        _menuShortcutClassHandlerRegistered = true;
        EventManager.RegisterClassHandler(
            typeof(MenuItem),
            UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) =>
            {
                // The handler reads the focused element rather than the sender, so the shortcut
                // always applies to the menu item that has keyboard focus.
                if (Keyboard.FocusedElement is MenuItem menuItem)
                    TryAssignMenuShortcut(menuItem, e);
            }));
    }

    /// <summary>
    /// Pressing a key on a focused menu item assigns that item to the main toolbar with the key as its shortcut.
    /// </summary>
    private void MainMenu_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is not MenuItem menuItem)
            return;
        TryAssignMenuShortcut(menuItem, e);
    }

    private void TryAssignMenuShortcut(MenuItem menuItem, KeyEventArgs e)
    {
        // Both the class handler and MainMenu_PreviewKeyDown can reach this for the same key. The
        // first call sets Handled, so the second returns here and the action is not assigned
        // twice. Menu items without a string Tag have no action id and are ignored.
        if (e.Handled || menuItem.Tag is not string actionId)
            return;

        // F2 on its own adds the item to the toolbar without a shortcut.
        if (e.Key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            AssignFocusedMenuToToolbar(actionId, null);
            e.Handled = true;
            return;
        }

        // Keys the parser produces nothing for are left unhandled, so they pass through to normal
        // menu navigation.
        var shortcutInput = ShortcutParser.FormatKeyEvent(e);
        if (string.IsNullOrWhiteSpace(shortcutInput))
            return;

        AssignFocusedMenuToToolbar(actionId, shortcutInput);
        e.Handled = true;
    }

    private void AssignFocusedMenuToToolbar(string actionId, string? shortcut)
    {
        var result = MainMenuToolbarBridgeService.AssignToToolbar(actionId, shortcut);
        // On success the toolbar is rebuilt from the saved layout, so the new button or shortcut
        // appears at once. On failure the service's message is shown instead.
        if (result.Success)
        {
            BuildMainToolbar();
            UpdateStatusMessage(result.Message);
        }
        else
        {
            MessageBox.Show(result.Message, "Toolbar Shortcut",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        // Focus is cleared in both cases, which takes the keyboard out of the menu after an
        // assignment attempt.
        Keyboard.ClearFocus();
    }

    public void InvokeMainToolbarAction(string actionId)
    {
        // Actions whose menu entries are unavailable in MainMenu are ignored, matching the filter
        // BuildMainToolbar uses.
        if (!MenuVisibilityService.IsToolbarActionAvailable(MainMenu, actionId))
            return;

        // StockSummary goes through its menu click handler; every other id is dispatched through
        // InvokeToolbarAction.
        if (string.Equals(actionId, "StockSummary", StringComparison.OrdinalIgnoreCase))
        {
            StockSummary_Click(this, new RoutedEventArgs());
            return;
        }

        InvokeToolbarAction(actionId);
    }

    public void RefreshFinancialYearSwitcher()
    {
        LoadFinancialYears();
    }

    private void LoadFinancialYears()
    {
        // The flag stays set for the whole load, including either fallback path, so setting
        // ItemsSource or SelectedValue does not start a year switch. The finally block clears it
        // even if loading throws.
        _suppressFinancialYearChange = true;
        try
        {
            _databaseManager = App.Services.GetService<IDatabaseManager>();
            if (_databaseManager != null)
            {
                // The cache is dropped first so the list reflects years added or switched since
                // the last load.
                _databaseManager.InvalidateYearsCache();
                var years = _databaseManager.GetAvailableYears();
                if (years.Count > 0)
                {
                    // This binding holds FinancialYearInfo items keyed by StartYear. The selection
                    // handler tells it apart from the master-row binding by the item type.
                    FinancialYearCombo.ItemsSource = years;
                    FinancialYearCombo.DisplayMemberPath = "DisplayName";
                    FinancialYearCombo.SelectedValuePath = "StartYear";
                    // Match selection to the DB's active year.
                    var activeId = _databaseManager.ActiveFinancialYearId;
                    // If the active id matches no listed year, for example an id of 0 before any
                    // year is active, the first year in the list is selected.
                    var selectedYear = years.FirstOrDefault(y => y.FinancialYearId == activeId)
                                       ?? years.FirstOrDefault();
                    if (selectedYear != null)
                        FinancialYearCombo.SelectedValue = selectedYear.StartYear;
                }
                else
                    LoadFinancialYearsFromMaster();
            }
            else
                LoadFinancialYearsFromMaster();
        }
        catch (Exception) { LoadFinancialYearsFromMaster(); }
        finally { _suppressFinancialYearChange = false; }
    }

    /// <summary>
    /// The fallback binds master FinancialYear rows keyed by Id. Any failure here is swallowed and
    /// leaves the combo as it was.
    /// </summary>
    private void LoadFinancialYearsFromMaster()
    {
        try
        {
            using var ctx = MasterDbContextFactory.Create();
            // Active year first, then newest by end date.
            var years = ctx.FinancialYears.AsNoTracking()
                .OrderByDescending(f => f.IsActive)
                .ThenByDescending(f => f.EndDate)
                .ToList();

            if (years.Count > 0)
            {
                FinancialYearCombo.ItemsSource = years;
                FinancialYearCombo.DisplayMemberPath = "Name";
                FinancialYearCombo.SelectedValuePath = "Id";

                // Select the year that the DB says is active, not the first in the list.
                var activeId = _databaseManager?.ActiveFinancialYearId ?? 0;
                // Without a database manager activeId is 0, so no id lookup happens and the year
                // with the latest EndDate is chosen. This reorder ignores IsActive, unlike the
                // list order above.
                FinancialYear? selectedYear = activeId > 0
                    ? years.FirstOrDefault(y => y.Id == activeId)
                    : null;
                selectedYear ??= years.OrderByDescending(y => y.EndDate).FirstOrDefault();

                if (selectedYear != null)
                    FinancialYearCombo.SelectedValue = selectedYear.Id;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// This is an async void event handler, so every failure must be caught inside it; the catch
    /// below turns any exception into an error message box.
    /// </summary>
    private async void FinancialYearCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guard: never write to DB when we are populating the combo programmatically
        // (initial load, post-recovery reload, or any other call to LoadFinancialYears).
        if (_suppressFinancialYearChange)
            return;

        try
        {
            int? switchedYearId = null;

            // 1) Preferred: bound to FinancialYearInfo objects (from IDatabaseManager).
            if (FinancialYearCombo?.SelectedItem is FinancialYearInfo selectedYear && selectedYear.StartYear > 0)
            {
                if (_databaseManager != null)
                {
                    // Reselecting the current year returns early, so no status message is shown
                    // and no windows are closed.
                    if (_databaseManager.ActiveFinancialYearId == selectedYear.FinancialYearId)
                        return; // Already on this year — no DB write, no close, no reload.
                    await _databaseManager.SwitchActiveYear(selectedYear.StartYear, selectedYear.EndYear);
                    await RecalculateStockForActiveYearAsync();
                }
                // This runs even without a database manager. Master rows are marked active only
                // when both StartYear and EndYear match the selection, and every other row is
                // cleared.
                using var ctx = MasterDbContextFactory.Create();
                var years = ctx.FinancialYears.ToList();
                foreach (var y in years)
                    y.IsActive = (y.StartYear == selectedYear.StartYear && y.EndYear == selectedYear.EndYear);
                ctx.SaveChanges();
                // The cache is invalidated after the master save so the next GetAvailableYears
                // call reads the new active flag.
                _databaseManager?.InvalidateYearsCache();
                UpdateStatusMessage($"Switched to Financial Year: {selectedYear.DisplayName}");
                switchedYearId = selectedYear.FinancialYearId;
                RefreshShellContext();
            }
            // 2) Fallback: bound to master FinancialYear rows.
            else if (FinancialYearCombo?.SelectedValue is int selectedId && selectedId > 0)
            {
                using var ctx = MasterDbContextFactory.Create();
                var fy = ctx.FinancialYears.FirstOrDefault(f => f.Id == selectedId);
                if (fy == null) return;
                if (_databaseManager != null)
                {
                    if (_databaseManager.ActiveFinancialYearId == selectedId)
                        return; // Already on this year — no DB write, no close, no reload.
                    // Rows with a StartYear or EndYear of 0 fall back to the year part of
                    // StartDate or EndDate.
                    var start = fy.StartYear > 0 ? fy.StartYear : fy.StartDate.Year;
                    var end = fy.EndYear > 0 ? fy.EndYear : fy.EndDate.Year;
                    await _databaseManager.SwitchActiveYear(start, end);
                    await RecalculateStockForActiveYearAsync();
                }

                // Exactly the selected row becomes active here, since rows are matched by Id.
                foreach (var x in ctx.FinancialYears.ToList())
                    x.IsActive = (x.Id == selectedId);
                ctx.SaveChanges();
                _databaseManager?.InvalidateYearsCache();
                switchedYearId = selectedId;
                UpdateStatusMessage($"Switched to Financial Year: {fy.Name}");
                RefreshShellContext();
            }

            // Close open MDI windows so they reload data for the new year.
            if (switchedYearId.HasValue && _childWindows.Count > 0)
            {
                CloseAllWindows();
                UpdateStatusMessage("Financial Year switched. Windows closed — reopen to see new year data.");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Could not switch Financial Year: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Once the user has confirmed, later Closing events for the same exit skip the prompts and
        // go straight to cleanup.
        if (!_exitConfirmed)
        {
            if (!ConfirmCloseAndOptionalBackup())
            {
                // Cancelling keeps the window open and leaves _exitConfirmed false, so the next
                // close attempt asks again.
                e.Cancel = true;
                return;
            }

            _exitConfirmed = true;
        }

        CloseAllWindows();
        _dateTimeTimer?.Stop();
    }

    /// <summary>
    /// Returns true when the window may close. Answering No to the first prompt keeps the window
    /// open. Declining the backup, or lacking backup rights, still closes. A failed backup asks
    /// whether to close anyway.
    /// </summary>
    private bool ConfirmCloseAndOptionalBackup()
    {
        var result = MessageBox.Show(
            "Do you want to close ObtaVex?",
            "Confirm Close",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return false;

        var backupResult = MessageBox.Show(
            "Do you want to take a backup before closing?",
            "Backup Before Close",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (backupResult != MessageBoxResult.Yes)
            return true;

        if (!UserAuthorization.CanManageBackup)
        {
            MessageBox.Show(
                "Your user role cannot run backup. Closing without backup.",
                "Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return true;
        }

        try
        {
            var path = RunExitBackupShowingPath();
            UpdateStatusMessage($"Backup created: {path}");
        }
        catch (Exception ex)
        {
            var proceed = MessageBox.Show(
                $"Backup failed:\n{ex.Message}\n\nClose the application anyway?",
                "Backup Failed",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            return proceed == MessageBoxResult.Yes;
        }

        return true;
    }

    /// <summary>
    /// Shows a small owned window naming the exit backup folder, runs the backup on the UI thread
    /// and returns the path that CreateBackup reports.
    /// </summary>
    private string RunExitBackupShowingPath()
    {
        var baseDir = BackupService.ResolveBackupDirectory(null);
        var expectedFolder = System.IO.Path.Combine(baseDir, "exit");

        var msg = new Window
        {
            Title = "Backup",
            Width = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            Content = new System.Windows.Controls.TextBlock
            {
                Text = $"Backing up to:\n{expectedFolder}",
                Margin = new Thickness(18),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            }
        };
        msg.Show();
        // The synchronous Invoke at Render priority lets the dispatcher lay out and draw the new
        // window before the blocking backup starts; otherwise it could appear blank.
        Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

        try
        {
            return BackupService.CreateBackup("exit");
        }
        finally
        {
            // The message window is closed even when CreateBackup throws. The exception then
            // reaches the caller's catch, which offers to close without a backup.
            msg.Close();
        }
    }

    /// <summary>
    /// Handles keyboard shortcuts for the main window.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // F1: context help for the focused element, otherwise the keyboard shortcuts list
        if (e.Key == Key.F1)
        {
            // Context help wins when the help service can open a page for the focused element.
            if (AutoHelpService.TryOpenHelpForFocusedElement(Keyboard.FocusedElement as DependencyObject))
            {
                e.Handled = true;
                return;
            }
            // Inside a hosted window F1 is left unhandled, so the child window can use it.
            if (IsFocusInsideHostedWindow(Keyboard.FocusedElement as DependencyObject))
            {
                return;
            }
            KeyboardShortcuts_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+K and the Ctrl+Shift tool shortcuts are handled before the hosted-window check, so
        // they work even while a child window has focus.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            OpenMenuSearch();
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+C = Calculator, Ctrl+Shift+R = Calendar Reminder, Ctrl+Shift+N = Notes
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            switch (e.Key)
            {
                case Key.C:
                    Calculator_Click(sender, e);
                    e.Handled = true;
                    return;
                case Key.R:
                    CalendarReminder_Click(sender, e);
                    e.Handled = true;
                    return;
                case Key.N:
                    Notes_Click(sender, e);
                    e.Handled = true;
                    return;
            }
        }

        // Everything below applies only when focus is in the shell itself; keys pressed inside
        // child or owned windows are left to those windows.
        if (IsFocusInsideHostedWindow(Keyboard.FocusedElement as DependencyObject))
            return;

        // Configurable toolbar shortcuts.
        if (TryHandleConfiguredToolbarShortcut(e))
        {
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+F5: Retail Sales Invoice
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.F5)
        {
            RetailSalesInvoice_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+F6: Retail Sales Return
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.F6)
        {
            RetailSalesReturn_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+I: Product Status
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.I)
        {
            ProductStatus_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+L: Party Status
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.L)
        {
            PartyStatus_Click(sender, e);
            e.Handled = true;
            return;
        }

        // Ctrl+Shift+W: Close all MDI windows (Window → Close All).
        if (Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && e.Key == Key.W)
        {
            CloseAllWindows_Click(sender, e);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true when the focused element, or any visual ancestor, is an MDI child, a
    /// MasterSelectionWindow or any Window that has an owner. A null element returns false.
    /// </summary>
    private static bool IsFocusInsideHostedWindow(DependencyObject? focused)
    {
        var current = focused;
        while (current is not null)
        {
            if (current is MDIChildWindow || current is MasterSelectionWindow ||
                (current is Window w && w.Owner is not null))
                return true;
            current = VisualTreeHelper.GetParent(current);
        }
        return false;
    }

    // ============================================================
    // MAIN TOOLBAR — built from the Main menu + config file
    // ============================================================
    private void BuildMainToolbar()
    {
        // The loaded layout is kept in _mainToolbarConfig so shortcut matching uses the same
        // configuration as the buttons.
        _mainToolbarConfig = MainToolbarConfigService.LoadToolbarLayout();

        // Only items before the fixed separator are regenerated, and the separator and anything
        // after it stay. For example, with the separator at index 5, five items are removed from
        // index 0. If the separator is missing, the whole toolbar is cleared.
        var insertAt = MainToolBar.Items.IndexOf(MainToolbarFixedSeparator);
        if (insertAt < 0)
            insertAt = MainToolBar.Items.Count;

        while (insertAt > 0)
        {
            MainToolBar.Items.RemoveAt(0);
            insertAt--;
        }

        var buttonIndex = 0;
        // Ids with no known action, or whose menu entry is unavailable, are skipped without taking
        // a slot. Separators and buttons are inserted from index 0 in DisplayOrder, so all of them
        // land before the fixed separator.
        foreach (var item in _mainToolbarConfig.Items.Where(i => i.Visible).OrderBy(i => i.DisplayOrder))
        {
            if (!MainToolbarConfigService.TryGetAction(item.Id, out var action))
                continue;
            if (!MenuVisibilityService.IsToolbarActionAvailable(MainMenu, item.Id))
                continue;

            if (action.IsSeparator)
            {
                MainToolBar.Items.Insert(buttonIndex++, new Separator());
                continue;
            }

            var label = MainToolbarConfigService.GetDisplayLabel(item);
            var shortcut = MainToolbarConfigService.GetShortcut(item);
            // A label with a shortcut is shown as "Label (Shortcut)", for example "Save (Ctrl+S)";
            // without one only the label is shown.
            var content = string.IsNullOrWhiteSpace(shortcut) ? label : $"{label} ({shortcut})";

            var button = new Button
            {
                Content = content,
                ToolTip = content,
                Tag = item.Id,
                Style = (Style)FindResource("ToolbarButtonStyle")
            };
            button.Click += MainToolbarButton_Click;
            MainToolBar.Items.Insert(buttonIndex++, button);
        }
    }

    private void MainToolbarButton_Click(object sender, RoutedEventArgs e)
    {
        // The action id travels in the button's Tag, set when the toolbar was built.
        if (sender is Button button && button.Tag is string actionId)
            InvokeToolbarAction(actionId);
    }

    private bool TryHandleConfiguredToolbarShortcut(KeyEventArgs e)
    {
        // The layout is loaded lazily when the toolbar has not been built yet. After that the
        // cached copy is used until BuildMainToolbar reloads it.
        _mainToolbarConfig ??= MainToolbarConfigService.LoadToolbarLayout();

        // Items are tested in their stored order, not DisplayOrder, and the first visible,
        // available item whose shortcut matches the key wins.
        foreach (var item in _mainToolbarConfig.Items.Where(i => i.Visible))
        {
            if (!MenuVisibilityService.IsToolbarActionAvailable(MainMenu, item.Id))
                continue;
            var shortcut = MainToolbarConfigService.GetShortcut(item);
            if (string.IsNullOrWhiteSpace(shortcut))
                continue;
            if (!ShortcutParser.Matches(e, shortcut))
                continue;

            InvokeToolbarAction(item.Id);
            return true;
        }

        return false;
    }
}
