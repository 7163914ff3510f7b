/*
 * Base class for list screens. On the first InitializeListWhenReady call it wires the toolbar,
 * grid and keyboard to a shared set of action handlers and inserts a filter bar above the content.
 * It then starts the first load. Every reload goes through LoadListData into the subclass's
 * LoadListDataAsync, which usually fetches off the UI thread with RunListQueryAsync and shows rows
 * with BindGrid. A generation counter drops results from any load that a newer one has replaced.
 * Filter changes, active-year changes, column-filter changes and saved vouchers all trigger
 * reloads. Print, preview, multi-print, messaging, posting view and the side line-item panel hang
 * off the same selected row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Shared base for list/master screens.
    /// </summary>
    public abstract class MasterListWindowBase : BaseMasterWindow
    {
        /// <summary>
        /// Guards InitializeListWhenReady so the shell wiring, context-bar injection and first load
        /// happen once per window, however often it is called.
        /// </summary>
        private bool _listInitialized;
        /// <summary>
        /// Built in InitializeListShell; the grid's edit callback reads OnEdit from here, so
        /// double-click or Enter goes through the same permission check as the toolbar Edit button.
        /// </summary>
        private MasterListWindowHelper.ListActionHandlers? _handlers;
        /// <summary>
        /// Filter bar inserted by InjectActiveContextBar. It stays null when the content root is
        /// not a Grid with at least one row; then the date range falls back to the full DateTime
        /// span and the status filter to All.
        /// </summary>
        private ActiveContextBar? _contextBar;
        /// <summary>
        /// Resolved lazily from App.Services and then reused. OnClosed unsubscribes the context-bar
        /// year handler from it.
        /// </summary>
        private IDatabaseManager? _databaseManager;
        /// <summary>
        /// Side panel for line items, created by EnsureListItemDrillHost. Its column is 0 wide
        /// while closed and 400 wide while open.
        /// </summary>
        private TransactionListItemsDrillPanel? _itemDrillPanel;
        private Grid? _itemDrillHostGrid;
        private System.Windows.Controls.ColumnDefinition? _itemDrillColumn;
        /// <summary>
        /// Last count and label passed to UpdateListStatusWithDateFilter, kept so
        /// CloseListItemDrill can put back the "Loaded N ..." status that the drill panel replaced.
        /// </summary>
        private int _lastListCount;
        private string _lastEntityLabel = "record(s)";
        /// <summary>
        /// Incremented by each ReloadListAsync. Async steps capture it and compare it again later,
        /// so only the newest load may bind rows or show an error.
        /// </summary>
        private int _listLoadGeneration;
        /// <summary>
        /// Set by TryOpenNewFromGo when the window only hosts a New editor. While it is set,
        /// LoadListData and UpdateListStatus do nothing.
        /// </summary>
        private bool _goNewHost;
        /// <summary>
        /// Set by OpenEntryWindow so TryOpenNewFromGo can report whether ExecuteNew actually
        /// reached an editor, for example not when the draft prompt was cancelled.
        /// </summary>
        private bool _goNewOpened;
        /// <summary>
        /// Handler and source from ReloadListWhenActiveYearChanges, kept as a pair so
        /// StopActiveYearReload can detach exactly what was attached.
        /// </summary>
        private EventHandler<FinancialYearInfo>? _activeYearHandler;
        private IDatabaseManager? _activeYearSource;

        /// <summary>
        /// Key shared by the selection memory, the filter services, the bill launcher and grid
        /// initialization; every per-list setting is looked up by this string.
        /// </summary>
        protected abstract string ListStorageKey { get; }

        protected abstract string DataGridControlName { get; }

        protected abstract string EntityDisplayName { get; }

        protected abstract Task LoadListDataAsync();

        protected abstract void ExecuteNew();

        protected abstract void ExecuteEdit();

        protected abstract void ExecuteRefresh();

        /// <summary>
        /// Passed to the print and export helpers; null by default.
        /// </summary>
        protected virtual Type? ListItemType => null;
        protected virtual bool SupportsDelete => true;

        protected virtual bool SupportsPrint => true;

        protected virtual bool SupportsExport => true;

        /// <summary>
        /// True only when the list supports both print and export. It decides the access kind, the
        /// toolbar defaults and whether the account-posting view is offered.
        /// </summary>
        protected virtual bool UseTransactionToolbarDefaults =>
            SupportsPrint && SupportsExport;

        /// <summary>Show From/To period bar and filter <see cref="LoadListDataAsync"/> by active toolbar preset.</summary>
        protected virtual bool SupportsListDateFilter => true;

        /// <summary>Show List Status filter (Processed / Pending / Cancelled / All).</summary>
        protected virtual bool SupportsChallanStatusFilter => false;

        protected virtual bool SupportsListItemDrill =>
            TransactionListItemDrillService.SupportsListKey(ListStorageKey);

        /// <summary>True when this list can print a bill layout (sales, stock challan, delivery challan, sales return, etc.).</summary>
        public bool SupportsBillPrint =>
            TransactionListBillLauncher.SupportsBillPrint(ListStorageKey);

        /// <summary>True when this list can send via WhatsApp (bill or voucher summary).</summary>
        public bool SupportsWhatsAppBill =>
            TransactionListBillLauncher.SupportsWhatsApp(ListStorageKey);

        /// <summary>True when this list can send via Telegram (bill PDF or voucher).</summary>
        public bool SupportsTelegramBill =>
            TransactionListBillLauncher.SupportsTelegram(ListStorageKey);

        /// <summary>
        /// Transaction lists get the transaction permission rules and all others the master rules.
        /// This also drives the view-only edit path in InitializeListShell.
        /// </summary>
        protected virtual UserListAccessKind ListAccessKind =>
            UseTransactionToolbarDefaults ? UserListAccessKind.Transaction : UserListAccessKind.Master;

        public bool SupportsAccountPostingView => SupportsAccountPostingViewCore;

        protected virtual bool SupportsAccountPostingViewCore => UseTransactionToolbarDefaults;

        public string PublicListStorageKey => ListStorageKey;

        protected bool RoleAllowsCreate => UserAuthorization.CanCreateOnList(ListAccessKind);

        protected bool RoleAllowsEdit => UserAuthorization.CanEditOnList(ListAccessKind);

        /// <summary>
        /// Delete needs both the list to support it and the role to allow it. When false, no delete
        /// handler is wired and the Delete button is collapsed.
        /// </summary>
        protected bool RoleAllowsDelete => SupportsDelete && UserAuthorization.CanDeleteOnList(ListAccessKind);

        protected MasterListWindowBase()
        {
            // Lists have no Save action, so the save shortcut is turned off. The Activated handler
            // uses ?. because the context bar does not exist until the list is initialized.
            EnableSaveShortcut = false;
            Activated += (_, _) => _contextBar?.Refresh();
        }

        /// <summary>
        /// Order matters. The shell is wired first, which caches the grid. OnListInitialized then
        /// injects the bar and attaches filter callbacks. The filters are initialized next, and
        /// only then does the first load run, so the initial query sees the filter state.
        /// </summary>
        internal void InitializeListWhenReady()
        {
            if (_listInitialized)
                return;

            _listInitialized = true;
            InitializeListShell();
            OnListInitialized();
            if (SupportsListDateFilter)
                _contextBar?.EnsurePeriodFilterInitialized();
            if (SupportsChallanStatusFilter)
                _contextBar?.EnsureChallanStatusFilterInitialized();
            // The series filter appears only for keys that TryGetDocumentType maps to a document
            // type.
            if (TransactionListSeriesFilter.TryGetDocumentType(ListStorageKey, out _))
                _contextBar?.EnsureSeriesFilterInitialized();
            LoadListData();
        }

        /// <summary>
        /// The only call site of InjectActiveContextBar. An override that skips base leaves
        /// _contextBar null, so no period, status or series filtering happens.
        /// </summary>
        protected virtual void OnListInitialized()
        {
            InjectActiveContextBar();
            if (SupportsListDateFilter && _contextBar != null)
            {
                // Each filter-change callback marshals the reload onto the window's dispatcher
                // with Invoke, whichever thread raises the change.
                _contextBar.ConfigurePeriodFilter(ListStorageKey, (_, _) =>
                    Dispatcher.Invoke(LoadListData));
            }

            if (SupportsChallanStatusFilter && _contextBar != null)
            {
                _contextBar.ConfigureChallanStatusFilter(ListStorageKey, (_, _) =>
                    Dispatcher.Invoke(LoadListData));
            }

            if (TransactionListSeriesFilter.TryGetDocumentType(ListStorageKey, out _) &&
                _contextBar != null)
            {
                _contextBar.ConfigureSeriesFilter(ListStorageKey, (_, _) =>
                    Dispatcher.Invoke(LoadListData));
            }
        }

        /// <summary>Opens the New entry editor from row Go; call only after the list DataGrid is loaded.</summary>
        public bool TryOpenNewFromGo()
        {
            // TryDeny returns true when the role is refused, and the method then reports that no
            // editor opened.
            if (UserAuthorization.TryDeny("create new records", RoleAllowsCreate))
                return false;

            // Nothing in this class resets _goNewHost, so after this call the window stops loading
            // and updating its status. It returns true only if ExecuteNew reached OpenEntryWindow
            // synchronously.
            _goNewHost = true;
            _goNewOpened = false;
            ExecuteNew();
            return _goNewOpened;
        }

        /// <summary>Reload this list when the app switches to another financial year.</summary>
        protected void ReloadListWhenActiveYearChanges(IDatabaseManager database)
        {
            // Detaches any earlier subscription first, so calling this again, or with another
            // database manager, never leaves two reload handlers attached.
            StopActiveYearReload();
            _activeYearSource = database;
            _activeYearHandler = (_, _) => Dispatcher.Invoke(LoadListData);
            database.ActiveYearChanged += _activeYearHandler;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Both year-change subscriptions are removed here, so a closed window no longer
            // receives ActiveYearChanged and reloads itself.
            StopActiveYearReload();
            if (_databaseManager != null)
                _databaseManager.ActiveYearChanged -= OnActiveYearChangedForContextBar;
            base.OnClosed(e);
        }

        private void StopActiveYearReload()
        {
            if (_activeYearSource != null && _activeYearHandler != null)
                _activeYearSource.ActiveYearChanged -= _activeYearHandler;
            _activeYearHandler = null;
            _activeYearSource = null;
        }

        /// <summary>
        /// Fire-and-forget. ReloadListAsync catches its own errors, so the discarded task never
        /// faults unobserved. In go-new host mode no load is started.
        /// </summary>
        protected void LoadListData()
        {
            if (_goNewHost)
                return;

            _ = ReloadListAsync();
        }

        private async Task ReloadListAsync()
        {
            // Example: a load takes generation 3, and a filter change before it resumes starts
            // generation 4. Load 3 sees 3 ≠ 4 after the render yield and returns without querying.
            // Only load 4 reaches LoadListDataAsync or shows an error.
            int gen = ++_listLoadGeneration;
            try
            {
                UpdateListStatus("Loading…");

                // Let the busy indicator paint before heavy work.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                if (gen != _listLoadGeneration)
                    return;

                await LoadListDataAsync();
            }
            catch (Exception ex)
            {
                // A failure in a load that has already been replaced is dropped silently, because
                // the newer load owns the screen.
                if (gen != _listLoadGeneration)
                    return;
                MessageBox.Show(
                    $"Error loading {EntityDisplayName}: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs fetch on a thread-pool thread and binds on the UI thread.
        /// </summary>
        protected async Task RunListQueryAsync<T>(
            Func<(DateTime From, DateTime To), List<T>> fetch,
            Action<List<T>> bindOnUi)
            where T : class
        {
            // Range and generation are read on the UI thread before the worker starts. The
            // generation is read, not incremented, so this must run inside the current
            // ReloadListAsync.
            var range = GetListDateRange();
            int gen = _listLoadGeneration;
            List<T> items;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which bindOnUi needs to touch
                // grid controls.
                items = await Task.Run(() => fetch(range)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                if (gen != _listLoadGeneration)
                    return;
                MessageBox.Show(
                    $"Error loading {EntityDisplayName}: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // A newer reload started while fetch ran, so these rows are stale and are not bound.
            if (gen != _listLoadGeneration)
                return;

            bindOnUi(items);
        }

        /// <summary>
        /// Default for lists without their own delete: it tells the user delete is unavailable.
        /// </summary>
        protected virtual void ExecuteDelete()
        {
            MessageBox.Show($"Delete is not available for {EntityDisplayName}.", "Info",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Async delete path for heavy transactions (see MasterListWindowBase.RunDeleteSafeAsync).</summary>
        protected virtual Task ExecuteDeleteAsync()
        {
            // Default async path just runs the synchronous ExecuteDelete; overrides can do heavier
            // work without blocking the dispatcher.
            ExecuteDelete();
            return Task.CompletedTask;
        }

        protected virtual void ExecutePrint()
        {
            // Bill/voucher layout for selected row.
            if (SupportsBillPrint
                || string.Equals(ListStorageKey, "ReceiptVoucher", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ListStorageKey, "PaymentVoucher", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ListStorageKey, "JournalVoucher", StringComparison.OrdinalIgnoreCase))
            {
                TransactionListBillLauncher.TryPrint(
                    ListStorageKey,
                    FindDataGrid()?.DataGrid.SelectedItem,
                    DialogContext);
                return;
            }

            // Other lists fall back to printing the grid selection, labelled by
            // DescribeSelectedRow.
            var grid = FindDataGrid();
            if (grid == null)
                return;
            MasterListWindowHelper.PrintGridSelection(
                grid,
                EntityDisplayName,
                DescribeSelectedRow,
                ListItemType);
        }

        protected virtual void ExecutePreview()
        {
            // Same condition as ExecutePrint's bill route; lists outside it have no preview and
            // get an info message instead.
            if (SupportsBillPrint
                || string.Equals(ListStorageKey, "ReceiptVoucher", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ListStorageKey, "PaymentVoucher", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ListStorageKey, "JournalVoucher", StringComparison.OrdinalIgnoreCase))
            {
                TransactionListBillLauncher.TryPreview(ListStorageKey, FindDataGrid()?.DataGrid.SelectedItem, DialogContext);
                return;
            }

            MessageBox.Show($"Print preview is not available for {EntityDisplayName}.", "Print Preview",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Print or save many voucher bills from this list, by date range and a text search.</summary>
        private void ExecuteMultiPrint()
        {
            // The list key must resolve to a print screen name, which the print service needs
            // along with the ids.
            if (!TransactionListBillLauncher.TryResolveScreen(ListStorageKey, out string screen))
            {
                MessageBox.Show(
                    $"Multi Print is not available for {EntityDisplayName}.",
                    "Multi Print",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var dataGrid = FindDataGrid()?.DataGrid;
            if (dataGrid == null)
                return;

            // ItemsSource holds every loaded row; Items holds what the column filters currently show.
            var ordered = EnumerateListRows(dataGrid.ItemsSource).ToList();
            var shown = EnumerateListRows(dataGrid.Items).ToList();

            var dialog = new TransactionMultiPrintWindow(EntityDisplayName, ordered.Count, shown.Count);
            DialogOwnerHelper.TrySetOwner(dialog, this);
            if (dialog.ShowDialog() != true)
                return;

            // The dialog can limit the run to rows visible under the column filters. Rows are then
            // filtered by date and text and mapped to ids. An unreadable id becomes 0 and is
            // dropped, and repeats are merged. Example: rows with ids 7, 7 and an unreadable one
            // give [7].
            var ids = (dialog.OnlyRowsOnScreen ? shown : ordered)
                .Where(row => TransactionListRowFilter.Matches(row, dialog.FromDate, dialog.ToDate, dialog.SearchText))
                .Select(row => TransactionListRowFilter.TryReadId(row, out int id) ? id : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                MessageBox.Show(
                    "No documents matched that date range and search.",
                    "Multi Print",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Runs over 100 documents ask for confirmation first; declining ends the command.
            if (ids.Count > 100 &&
                MessageBox.Show(
                    $"This will process {ids.Count} documents. Continue?",
                    "Multi Print",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            var printService = App.Services.GetRequiredService<TransactionBillPrintService>();

            TransactionMultiPrintOutcome outcome;
            bool savePdf = dialog.SavePdf;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                if (savePdf)
                {
                    var pathDialog = new Microsoft.Win32.SaveFileDialog
                    {
                        Filter = "PDF (*.pdf)|*.pdf",
                        FileName = $"{EntityDisplayName} {dialog.FromDate:yyyyMMdd}-{dialog.ToDate:yyyyMMdd}.pdf",
                        Title = "Save multi-print PDF"
                    };
                    // The wait cursor is cleared while the save dialog is open and restored
                    // afterwards. If the user cancels, the return leaves through finally, which
                    // clears the cursor again.
                    Mouse.OverrideCursor = null;
                    if (pathDialog.ShowDialog() != true)
                        return;
                    Mouse.OverrideCursor = Cursors.Wait;
                    outcome = printService.ExportPdf(screen, ids, pathDialog.FileName);
                }
                else
                {
                    outcome = printService.PrintMany(screen, ids);
                }
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            // A cancelled run shows no summary.
            if (outcome.Cancelled)
                return;

            string action = savePdf ? "saved to PDF" : "sent to the printer";
            // The message and PDF path are each added on their own blank-line-separated paragraph
            // only when non-blank.
            string detail = string.IsNullOrWhiteSpace(outcome.Message) ? string.Empty : "\n\n" + outcome.Message;
            string pdfNote = string.IsNullOrWhiteSpace(outcome.PdfPath) ? string.Empty : "\n\n" + outcome.PdfPath;
            MessageBox.Show(
                $"{outcome.Printed} document(s) {action}. Failed: {outcome.Failed}.{pdfNote}{detail}",
                "Multi Print",
                MessageBoxButton.OK,
                outcome.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }

        /// <summary>Non-LINQ walk of an ItemsControl source (handles CollectionView, lists, plain enumerables).</summary>
        private static IEnumerable<object> EnumerateListRows(object? source)
        {
            // A null or non-enumerable source yields nothing. Null entries and CollectionViewGroup
            // entries are skipped, so only row objects reach the id reader.
            if (source is not System.Collections.IEnumerable enumerable)
                yield break;
            foreach (object? item in enumerable)
            {
                if (item is not null && item is not System.Windows.Data.CollectionViewGroup)
                    yield return item;
            }
        }

        /// <summary>Same action as the row toolbar Print.</summary>
        public void InvokeListPrint() => ExecutePrint();

        /// <summary>Same action as the row toolbar Preview.</summary>
        public void InvokeListPreview() => ExecutePreview();

        protected virtual void ExecuteWhatsApp()
        {
            // Guarded here as well as at the toolbar, because overrides or other callers may
            // invoke it directly.
            if (!SupportsWhatsAppBill)
            {
                MessageBox.Show(
                    $"WhatsApp is not available for {EntityDisplayName}.",
                    "WhatsApp",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            TransactionListBillLauncher.TryWhatsApp(ListStorageKey, FindDataGrid()?.DataGrid.SelectedItem, DialogContext);
        }

        protected virtual void ExecuteTelegram()
        {
            if (!SupportsTelegramBill)
            {
                MessageBox.Show(
                    $"Telegram is not available for {EntityDisplayName}.",
                    "Telegram",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }
            TransactionListBillLauncher.TryTelegram(ListStorageKey, FindDataGrid()?.DataGrid.SelectedItem, DialogContext);
        }

        protected virtual void ExecuteExport()
        {
            // Export works on whatever the grid holds; without a grid it does nothing.
            var grid = FindDataGrid();
            if (grid == null)
                return;
            MasterListWindowHelper.ExportGridData(grid, EntityDisplayName, ListItemType);
        }

        /// <summary>
        /// Used as the label in grid printing and as the document number shown in the line-item
        /// panel.
        /// </summary>
        protected virtual string DescribeSelectedRow(object row) =>
            row.ToString() ?? EntityDisplayName;

        public EnhancedDataGrid? FindDataGrid()
        {
            // The cache is filled in InitializeListShell. Before that, the grid is found by its
            // configured name, then as the first EnhancedDataGrid in the content's visual tree.
            if (_dataGridControl != null)
                return _dataGridControl;

            return FindScopedElement(DataGridControlName) as EnhancedDataGrid
                ?? FindVisualChildInScope<EnhancedDataGrid>();
        }

        protected T? FindVisualChildInScope<T>() where T : DependencyObject
            => FindVisualChild<T>(VisualContentRoot as DependencyObject ?? this);

        protected object? FindScopedElement(string name)
        {
            // Lookup order: the content root's name scope, then a visual-tree search by Name for
            // elements outside that scope, and last the window's own name scope.
            if (VisualContentRoot != null)
            {
                var fromRoot = VisualContentRoot.FindName(name);
                if (fromRoot != null)
                    return fromRoot;

                var byVisual = FindVisualChildByName(VisualContentRoot, name);
                if (byVisual != null)
                    return byVisual;
            }

            return FindName(name);
        }

        /// <summary>
        /// Depth-first, pre-order search; the first FrameworkElement with a matching Name wins.
        /// </summary>
        private static FrameworkElement? FindVisualChildByName(DependencyObject parent, string name)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Name == name)
                    return fe;

                var nested = FindVisualChildByName(child, name);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        protected void FocusListSearch()
        {
            FindDataGrid()?.FocusSearchField();
        }

        protected void UpdateListStatus(string message)
        {
            // A window that only hosts a New editor has no list status to update.
            if (_goNewHost)
                return;

            var root = VisualContentRoot ?? this;
            MasterListWindowHelper.UpdateStatus(root, message);
        }

        protected (DateTime From, DateTime To) GetListDateRange()
        {
            // With no period filter, the full DateTime span is returned, so fetch callbacks can
            // apply the range without checking for the filter.
            if (!SupportsListDateFilter || _contextBar == null)
                return (DateTime.MinValue, DateTime.MaxValue);

            return _contextBar.GetDateRange();
        }

        protected ChallanListStatusFilter GetChallanStatusFilter()
        {
            if (!SupportsChallanStatusFilter || _contextBar == null)
                return ChallanListStatusFilter.All;

            return _contextBar.GetChallanStatusFilter();
        }

        /// <summary>
        /// Keeps only items whose selected status passes the filter, and materializes the result
        /// into a list.
        /// </summary>
        protected static List<T> ApplyChallanStatusFilter<T>(
            IEnumerable<T> items,
            Func<T, ChallanStatus> statusSelector,
            ChallanListStatusFilter filter) =>
            ChallanListStatusFilterService.FilterInMemory(items, statusSelector, filter).ToList();

        /// <summary>Filter a Year-DB query by the active toolbar From/To.</summary>
        protected IQueryable<T> ApplyListDateFilter<T>(
            IQueryable<T> query,
            Expression<Func<T, DateTime>> dateSelector)
        {
            // Leaves the query untouched when filtering is off or there is no bar. The selector is
            // an expression so the range condition stays part of the IQueryable.
            if (!SupportsListDateFilter || _contextBar == null)
                return query;

            var (from, to) = GetListDateRange();
            return TransactionListDateFilterService.ApplyDateRange(query, dateSelector, from, to);
        }

        /// <summary>Filter a query by explicit range (e.g. report margin date).</summary>
        protected static IQueryable<T> ApplyListDateFilter<T>(
            IQueryable<T> query,
            Expression<Func<T, DateTime>> dateSelector,
            DateTime from,
            DateTime to) =>
            TransactionListDateFilterService.ApplyDateRange(query, dateSelector, from, to);

        /// <summary>
        /// In-memory twin of the query overload, for rows already loaded.
        /// </summary>
        protected IEnumerable<T> ApplyListDateFilter<T>(
            IEnumerable<T> items,
            Func<T, DateTime> dateSelector)
        {
            if (!SupportsListDateFilter || _contextBar == null)
                return items;

            var (from, to) = GetListDateRange();
            return TransactionListDateFilterService.FilterInMemory(items, dateSelector, from, to);
        }

        protected void UpdateListStatusWithDateFilter(int count, string entityLabel)
        {
            // Example: 12 "invoice(s)", preset "This Month", status Pending, series "A", no party
            // filter gives "Loaded 12 invoice(s) (This Month: from – to) | Status: Pending |
            // Series: A", then shortcut hints. A missing status label shows as "All".
            string challanSuffix = SupportsChallanStatusFilter && _contextBar != null
                ? $" | Status: {_contextBar.SelectedChallanStatusFilterLabel ?? "All"}"
                : string.Empty;
            string? series = _contextBar?.SelectedSeriesFilterLabel;
            // A series label of "All", in any case, adds nothing.
            if (series != null && !string.Equals(series, "All", StringComparison.OrdinalIgnoreCase))
                challanSuffix += $" | Series: {series}";

            if (!SupportsListDateFilter || _contextBar == null)
            {
                // Count and label are stored on both paths so CloseListItemDrill can rebuild this
                // text.
                _lastListCount = count;
                _lastEntityLabel = entityLabel;
                UpdateListStatus(TransactionListShortcutHints.AppendListHints(
                    $"Loaded {count} {entityLabel}{challanSuffix}{GetPartyFilterStatusSuffix()}",
                    SupportsAccountPostingView));
                return;
            }

            var (from, to) = GetListDateRange();
            string period = _contextBar.SelectedPresetLabel ?? "Period";
            _lastListCount = count;
            _lastEntityLabel = entityLabel;
            // An active party filter ignores dates, so the period text is replaced rather than
            // shown as misleading.
            string partyMode = TransactionListPartyFilter.HasActivePartyFilter(ListStorageKey)
                ? "Party filter (all dates)"
                : $"{period}: {from:dd/MM/yyyy} – {to:dd/MM/yyyy}";
            UpdateListStatus(TransactionListShortcutHints.AppendListHints(
                $"Loaded {count} {entityLabel} ({partyMode}){challanSuffix}{GetPartyFilterStatusSuffix()}",
                SupportsAccountPostingView));
        }

        private string GetPartyFilterStatusSuffix()
        {
            // No parties gives no suffix, one gives its name, and several give a count, which
            // keeps the status line short.
            var names = TransactionListPartyFilter.GetSelectedPartyNames(ListStorageKey);
            if (names.Count == 0)
                return string.Empty;
            if (names.Count == 1)
                return $" | Party: {names[0]}";
            return $" | Party: {names.Count} selected";
        }

        protected void OpenEntryWindow(string title, UIElement editControl)
        {
            // Marks that an editor really opened, which TryOpenNewFromGo returns.
            _goNewOpened = true;
            // Prime the From/To period bar to the voucher's saved date range BEFORE
            // LoadListData runs — otherwise a voucher dated outside the current
            // period vanishes from the grid the instant the screen closes.
            if (editControl is MultiVoucherEditControl multiVoucherEdit)
            {
                // A handler is added to the edit control for each open, so each editor's saves
                // reveal their own vouchers.
                multiVoucherEdit.VouchersSaved += RevealSavedVouchers;
            }
            else if (editControl is JournalVoucherEditControl journalVoucherEdit)
            {
                journalVoucherEdit.VouchersSaved += RevealSavedVouchers;
            }

            // FocusListSearch is passed to the helper as a callback.
            MasterListWindowHelper.OpenEditWindow(title, editControl, FocusListSearch);
        }

        private void RevealSavedVouchers(int lastId, DateTime from, DateTime to)
        {
            // Widens the period to the saved dates and clears column filters, so a reload cannot
            // hide the new voucher. The stored id lets RestoreListSelection select it after the
            // rows are bound.
            _contextBar?.IncludeSavedDateRange(from, to);
            FindDataGrid()?.ClearFiltersForSavedEntry();
            MasterListSelectionMemory.SetLastSelected(ListStorageKey, lastId);
            LoadListData();
        }

        protected bool TryPrepareNewEntry(string screenKey, out TransactionEntryDraftEnvelope? draftToRestore)
        {
            draftToRestore = null;
            // Drafts are found per screen key through the shared database manager.
            var db = App.Services.GetRequiredService<IDatabaseManager>();
            var draft = TransactionEntryDraftHost.TryLoadDraftForNewEntry(screenKey, db);
            if (draft == null)
                return true;

            // The prompt is owned by this window's host, or by the main window when none is found.
            var window = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            // Returns false only when the prompt is cancelled, and the caller then opens nothing.
            if (!TransactionEntryDraftHost.TryPromptRestoreOnNewEntry(draft, window, out bool restore))
                return false;

            if (restore)
                draftToRestore = draft;
            else
                TransactionEntryDraftService.DeleteDraft(
                    TransactionEntryDraftService.ResolveUsername(),
                    draft.ScreenKey,
                    draft.FinancialYearId);

            return true;
        }

        /// <summary>
        /// Prior draft on new window → Yes restores / No deletes / Cancel closes.
        /// </summary>
        protected void OpenEntryWindowWithDraft(
            string screenKey,
            string title,
            Func<UIElement> createControl,
            Action<UIElement, TransactionEntryDraftEnvelope> restoreDraft)
        {
            if (!TryPrepareNewEntry(screenKey, out var draft))
                return;

            var edit = createControl();
            if (draft != null)
                restoreDraft(edit, draft);
            OpenEntryWindow(title, edit);
        }

        /// <summary>
        /// Returns null when there is no grid, no selection, or the selected row is another type.
        /// </summary>
        protected T? GetSelectedItem<T>() where T : class
        {
            return FindDataGrid()?.DataGrid.SelectedItem as T;
        }

        protected void BindGrid<T>(IEnumerable<T> items) where T : class
        {
            var grid = FindDataGrid();
            if (grid == null)
                return;

            // Re-hooked on every bind. Removing before adding keeps exactly one subscription
            // however many times rows are bound.
            EnsureColumnFilterReloadHook(grid);

            var list = items.ToList();
            // The first bind initializes the grid with the storage key; later binds only replace
            // the rows.
            if (grid.DataGrid.ItemsSource == null)
                grid.Initialize(list, ListStorageKey);
            else
                grid.RefreshData(list);

            // Runs after the rows are in place, so the remembered id can be matched against the
            // new items.
            RestoreListSelection(grid, list);
        }

        private void EnsureColumnFilterReloadHook(EnhancedDataGrid grid)
        {
            grid.ColumnFiltersChanged -= OnColumnFiltersChangedReloadList;
            grid.ColumnFiltersChanged += OnColumnFiltersChangedReloadList;
            grid.DisplayColumnsChanged -= OnDisplayColumnsChangedReloadList;
            grid.DisplayColumnsChanged += OnDisplayColumnsChangedReloadList;
        }

        /// <summary>
        /// Column-filter and column-layout changes both trigger a full reload rather than a local
        /// refresh.
        /// </summary>
        private void OnColumnFiltersChangedReloadList(object? sender, EventArgs e)
        {
            LoadListData();
        }

        private void OnDisplayColumnsChangedReloadList(object? sender, EventArgs e)
        {
            LoadListData();
        }

        private void RestoreListSelection<T>(EnhancedDataGrid grid, IList<T> items) where T : class
        {
            // Nothing is remembered, or the remembered row is not in this result (filtered out or
            // deleted): the current selection is left alone.
            var lastId = MasterListSelectionMemory.GetLastSelected(ListStorageKey);
            if (lastId is null)
                return;

            var match = items.FirstOrDefault(item =>
                MasterSelectionService.GetEntityId(item) == lastId.Value);
            if (match is null)
                return;

            // Selecting, scrolling into view and focusing the grid lets keyboard work go on from
            // the restored row.
            grid.DataGrid.SelectedItem = match;
            grid.DataGrid.ScrollIntoView(match);
            grid.DataGrid.Focus();
        }

        private void InitializeListShell()
        {
            _handlers = new MasterListWindowHelper.ListActionHandlers
            {
                OnNew = () =>
                {
                    // New is checked against the create permission on every click, not just
                    // through button enablement, because keyboard shortcuts share this handler.
                    if (UserAuthorization.TryDeny("create new records", RoleAllowsCreate))
                        return;
                    ExecuteNew();
                },
                OnEdit = () =>
                {
                    // A record can be opened with edit rights, or on a transaction list by users
                    // who can create transactions or view reports. Example: a reports-only user on
                    // a transaction list has RoleAllowsEdit false and CanViewReports true, so the
                    // record opens without a password prompt.
                    bool openRecord = RoleAllowsEdit ||
                        (ListAccessKind == UserListAccessKind.Transaction &&
                         (UserAuthorization.CanCreateTransactions || UserAuthorization.CanViewReports));
                    if (UserAuthorization.TryDeny(
                        ListAccessKind == UserListAccessKind.Master ? "edit masters" : "open records",
                        openRecord))
                        return;
                    // The password is asked for only when real edit rights apply; view-only
                    // openings skip it.
                    if (RoleAllowsEdit &&
                        !PasswordConfirmDialog.TryAuthorize(
                            RecordActionPasswordKind.Edit,
                            "edit this record",
                            Window.GetWindow(this)))
                        return;
                    ExecuteEdit();
                },
                OnDelete = RoleAllowsDelete ? () => _ = RunDeleteSafeAsync() : null,
                OnPrint = SupportsPrint ? ExecutePrint : null,
                OnPreview = SupportsPrint ? ExecutePreview : null,
                OnExport = SupportsExport ? ExecuteExport : null,
                OnRefresh = ExecuteRefresh,
                OnClose = CloseHosted
            };

            // A list without a toolbar named MainToolbar still gets grid and keyboard wiring
            // below.
            var toolbar = FindScopedElement("MainToolbar") as ToolbarControl;
            if (toolbar != null)
            {
                MasterListWindowHelper.WireToolbar(this, toolbar, ListStorageKey, _handlers, UseTransactionToolbarDefaults);
                // Edit and View are enabled under the same condition as the OnEdit check, so the
                // buttons match what the handler allows.
                bool viewOnly = ListAccessKind == UserListAccessKind.Transaction
                    && (RoleAllowsEdit || UserAuthorization.CanCreateTransactions
                        || UserAuthorization.CanViewReports);
                toolbar.NewButton.IsEnabled = RoleAllowsCreate;
                toolbar.EditButton.IsEnabled = RoleAllowsEdit || viewOnly;
                toolbar.ViewButton.IsEnabled = RoleAllowsEdit || viewOnly;
                toolbar.DeleteButton.IsEnabled = RoleAllowsDelete;
                toolbar.DeleteButton.Visibility = RoleAllowsDelete ? Visibility.Visible : Visibility.Collapsed;
                // Same condition as the bill route in ExecutePrint. It also decides whether the
                // Multi Print button is added.
                toolbar.ShowPreview = SupportsBillPrint
                    || string.Equals(ListStorageKey, "ReceiptVoucher", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ListStorageKey, "PaymentVoucher", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ListStorageKey, "JournalVoucher", StringComparison.OrdinalIgnoreCase);
                if (toolbar.ShowPreview)
                {
                    toolbar.PrintButton.ToolTip = "Print selected voucher (customer / office copy)";
                    toolbar.PreviewButton.ToolTip = "Preview selected voucher PDF layout";
                }

                // The postings button is wired only for keys the posting launcher accepts. Focus
                // goes back to the selected row afterwards when a grid exists.
                if (TransactionAccountPostingLauncher.CanOpenList(ListStorageKey))
                {
                    toolbar.ShowPostings = true;
                    toolbar.PostingsClicked += (_, _) =>
                    {
                        var postingGrid = FindDataGrid()?.DataGrid;
                        TransactionAccountPostingLauncher.TryOpenFromListRow(
                            ListStorageKey,
                            postingGrid?.SelectedItem,
                            DialogContext,
                            postingGrid != null
                                ? () => TransactionEntryUiHelper.RestoreGridSelectedRowFocus(postingGrid)
                                : null);
                    };
                }

                if (SupportsWhatsAppBill)
                {
                    toolbar.AddCustomButton("WhatsApp", (_, _) => ExecuteWhatsApp(),
                        "Send the voucher/bill PDF via Meta or prepare it for manual Desktop/Web attachment");
                }

                if (SupportsTelegramBill)
                {
                    toolbar.AddCustomButton("Telegram", (_, _) => ExecuteTelegram(),
                        "Send bill PDF or voucher summary via Telegram bot (Party Master → Telegram Chat Id)");
                }

                if (toolbar.ShowPreview)
                {
                    toolbar.AddCustomButton("Multi Print", (_, _) => ExecuteMultiPrint(),
                        "Print many vouchers, or save them as one PDF, using a date and text filter");
                }
            }

            var grid = FindDataGrid();
            if (grid != null)
            {
                // The grid is cached before it is reparented by the drill host, so FindDataGrid
                // still finds it afterwards.
                _dataGridControl = grid;
                if (SupportsListItemDrill)
                    EnsureListItemDrillHost(grid);
                MasterListWindowHelper.WireGrid(
                    this,
                    grid,
                    onEdit: () => _handlers?.OnEdit?.Invoke(),
                    onDelete: RoleAllowsDelete ? () => _ = RunDeleteSafeAsync() : null,
                    onSelectionChanged: OnGridSelectionChanged);
                if (SupportsListItemDrill)
                    grid.PreviewKeyDown += HandleListItemDrillKeys;
            }

            var root = VisualContentRoot ?? this;
            // Keyboard shortcuts run the same handler set, scoped to the content root or the
            // window.
            MasterListWindowHelper.WireKeyboard(this, _handlers, root);
        }

        protected virtual void OnGridSelectionChanged(object? selectedItem)
        {
            // Each selection is remembered by entity id so the next bind can restore it.
            int? id = MasterSelectionService.GetEntityId(selectedItem);
            if (id != null)
                MasterListSelectionMemory.SetLastSelected(ListStorageKey, id.Value);
            // An open line-item panel is closed on selection change, so it never shows another
            // row's lines.
            if (_itemDrillPanel?.IsOpen == true)
                CloseListItemDrill();
        }

        private void HandleListItemDrillKeys(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keys already handled, or arriving while list actions are blocked, are ignored.
            if (e.Handled || !CanExecuteListAction())
                return;

            // Left and Right still move the caret inside text boxes, such as the search field.
            if (Keyboard.FocusedElement is TextBox)
                return;

            var grid = FindDataGrid();
            if (grid == null)
                return;

            bool panelOpen = _itemDrillPanel?.IsOpen == true;
            // Right opens the panel for the selected row only while it is closed, and Left closes
            // it only while open. Other keys pass through.
            if (e.Key == System.Windows.Input.Key.Right && !panelOpen)
            {
                var row = grid.DataGrid.SelectedItem;
                if (row != null)
                {
                    OpenListItemDrill(grid, row);
                    e.Handled = true;
                }
            }
            else if (e.Key == System.Windows.Input.Key.Left && panelOpen)
            {
                CloseListItemDrill();
                e.Handled = true;
            }
        }

        private void EnsureListItemDrillHost(EnhancedDataGrid listGrid)
        {
            // Builds the host once and only when the list sits directly in a Grid; otherwise the
            // fields stay null and the drill does nothing.
            if (_itemDrillPanel == null || _itemDrillHostGrid == null)
            {
                if (listGrid.Parent is not Grid hostParent)
                    return;

                int row = Grid.GetRow(listGrid);
                int column = Grid.GetColumn(listGrid);
                // The list is moved into a new two-column host placed in its old row and column.
                // The host takes over the list's margin, so the layout looks unchanged.
                hostParent.Children.Remove(listGrid);

                _itemDrillHostGrid = new Grid
                {
                    Margin = listGrid.Margin
                };

                Grid.SetRow(_itemDrillHostGrid, row);
                Grid.SetColumn(_itemDrillHostGrid, column);

                listGrid.Margin = new Thickness(0);
                _itemDrillHostGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The panel column starts at width 0, so the panel takes no space until opened.
                _itemDrillColumn = new System.Windows.Controls.ColumnDefinition { Width = new GridLength(0) };
                _itemDrillHostGrid.ColumnDefinitions.Add(_itemDrillColumn);

                Grid.SetColumn(listGrid, 0);
                _itemDrillHostGrid.Children.Add(listGrid);

                _itemDrillPanel = new TransactionListItemsDrillPanel();
                _itemDrillPanel.CloseRequested += (_, _) => CloseListItemDrill();
                // The panel starts collapsed; CloseRequested from the panel closes it the same way
                // as the Left key.
                _itemDrillPanel.Visibility = Visibility.Collapsed;
                Grid.SetColumn(_itemDrillPanel, 1);
                _itemDrillHostGrid.Children.Add(_itemDrillPanel);

                hostParent.Children.Add(_itemDrillHostGrid);
            }
        }

        private void OpenListItemDrill(EnhancedDataGrid listGrid, object selectedRow)
        {
            EnsureListItemDrillHost(listGrid);
            // Returns when the host could not be built or the row has no entity id.
            if (_itemDrillPanel == null || _itemDrillColumn == null)
                return;

            int? id = MasterSelectionService.GetEntityId(selectedRow);
            if (id is null)
                return;

            try
            {
                _databaseManager ??= App.Services.GetRequiredService<IDatabaseManager>();
                // Master and active-year contexts are opened just for this load and disposed when
                // the try block ends.
                using var master = _databaseManager.GetMasterContext();
                using var year = _databaseManager.GetActiveYearContext();
                string voucherNo = DescribeSelectedRow(selectedRow);
                var lines = TransactionListItemDrillService.LoadLines(
                    ListStorageKey, year, master, id.Value);
                // The column opens to 400 before the panel shows, and the status bar shows the
                // line count with a back hint.
                _itemDrillColumn.Width = new GridLength(400);
                _itemDrillPanel.Show(ListStorageKey, voucherNo, lines);
                UpdateListStatus($"{voucherNo} — {lines.Count} line(s) | ← Back to list");
            }
            catch (Exception ex)
            {
                // Load failures show a warning and leave the panel closed.
                MessageBox.Show("Could not load line items: " + ex.Message, "Items",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseListItemDrill()
        {
            if (_itemDrillPanel == null || _itemDrillColumn == null)
                return;
            if (!_itemDrillPanel.IsOpen)
                return;

            // Shrinking the column returns all width to the list; focus goes back to the grid so
            // arrow keys keep working.
            _itemDrillColumn.Width = new GridLength(0);
            _itemDrillPanel.HidePanel();
            FindDataGrid()?.DataGrid.Focus();
            // The status is rebuilt from the stored count and label, because the panel had
            // replaced it.
            if (SupportsListDateFilter && _contextBar != null)
                UpdateListStatusWithDateFilter(_lastListCount, _lastEntityLabel);
            else
                UpdateListStatus(TransactionListShortcutHints.AppendListHints(
                    $"Loaded {_lastListCount} {_lastEntityLabel}",
                    SupportsAccountPostingView));
        }

        private async Task RunDeleteSafeAsync()
        {
            try
            {
                // Every delete asks for the delete password first; a refused or cancelled prompt
                // ends silently.
                if (!PasswordConfirmDialog.TryAuthorize(
                    RecordActionPasswordKind.Delete,
                    "delete this record",
                    Window.GetWindow(this)))
                    return;

                await ExecuteDeleteAsync();
            }
            catch (Exception ex)
            {
                // Errors from the password prompt or the delete are shown here, so the
                // fire-and-forget callers never lose them.
                MessageBox.Show(
                    ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void InjectActiveContextBar()
        {
            if (_contextBar != null)
                return;

            var root = VisualContentRoot ?? Content as FrameworkElement;
            // Needs a Grid root with at least one row definition, and skips a bar that is already
            // present.
            if (root is not Grid rootGrid || rootGrid.RowDefinitions.Count == 0)
                return;

            if (rootGrid.Children.OfType<ActiveContextBar>().Any())
                return;

            // A new Auto row is inserted at the top and every existing child moves down one row
            // before the bar is added. Example: children in rows 0 and 2 move to 1 and 3, and the
            // bar takes row 0.
            rootGrid.RowDefinitions.Insert(0, new RowDefinition { Height = GridLength.Auto });
            foreach (UIElement child in rootGrid.Children)
            {
                int row = Grid.GetRow(child);
                Grid.SetRow(child, row + 1);
            }

            _contextBar = new ActiveContextBar();
            Grid.SetRow(_contextBar, 0);
            rootGrid.Children.Add(_contextBar);

            _contextBar.Refresh();

            try
            {
                _databaseManager ??= App.Services.GetRequiredService<IDatabaseManager>();
                // Failing to resolve or subscribe is not fatal; the bar still refreshes when the
                // window is activated.
                _databaseManager.ActiveYearChanged += OnActiveYearChangedForContextBar;
            }
            catch
            {
                // Context bar still refreshes on window Activated.
            }
        }

        private void OnActiveYearChangedForContextBar(object? sender, FinancialYearInfo e)
        {
            // Runs on the UI thread. The list reloads here only when it uses the period filter;
            // other lists reload on a year change only through ReloadListWhenActiveYearChanges.
            Dispatcher.Invoke(() =>
            {
                _contextBar?.Refresh();
                if (SupportsListDateFilter)
                    LoadListData();
            });
        }
    }
}
