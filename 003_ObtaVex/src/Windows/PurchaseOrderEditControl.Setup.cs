/*
 * Builds the purchase order entry screen and keeps its side data current. The constructor resolves
 * services, loads series and history lookups, applies entry settings, binds the order and sets up
 * the item grid. The Loaded handler applies layout and theme, then wires keyboard, history,
 * party-order and dirty tracking, and schedules a refresh of purchase metrics. A one-shot
 * DispatcherTimer computes per-product sales and stock metrics on a worker thread and drops
 * results that are out of date. Picks from the history and party-order panels are written into
 * item rows, followed by a recalculation and grid refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using System.IO;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ObtaVex.Printing;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Interaction logic for PurchaseOrderEditControl.xaml
    /// </summary>
    public partial class PurchaseOrderEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// The timer fires once: each tick stops it first, so every new Start gives a single tick
        /// 250 ms later and bursts of edits collapse into one refresh.
        /// </summary>
        private DispatcherTimer CreatePurchaseMetricTimer()
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            timer.Tick += async (_, _) =>
            {
                timer.Stop();
                if (!IsLoaded || _itemViewModels == null)
                    return;
                var rows = _itemViewModels.Where(i => i.ProductId > 0).ToArray();
                // Only rows with a product count, and ids are deduplicated and sorted, so rows
                // holding products 7, 3, 7 query [3, 7].
                var ids = rows.Select(i => i.ProductId).Distinct().OrderBy(i => i).ToArray();
                var fromDate = TryReadPeriodDate(OrderDateText);
                // A date that can't be read from OrderDateText falls back to today.
                var date = fromDate ?? DateTime.Today;
                // The key joins the date with each row's product id and object identity, in row
                // order, as "yyyyMMdd:productId-hash,...". Replacing or reordering row objects
                // changes the key even when the products are the same.
                var key = $"{date:yyyyMMdd}:{string.Join(',', rows.Select(r => $"{r.ProductId}-{RuntimeHelpers.GetHashCode(r)}"))}";
                // An unchanged key means the current metrics already match, so the query is
                // skipped.
                if (_purchaseMetricKey == key)
                    return;
                // The key is stored before the await so that a newer tick can supersede this one
                // while it is still running.
                _purchaseMetricKey = key;
                try
                {
                    // The query runs on the thread pool. The await resumes on the dispatcher, so
                    // rows can be updated directly afterwards.
                    var metrics = await Task.Run(() => PurchasePlanningService.Metrics(_databaseManager, ids, date));
                    // The results are dropped if the control was unloaded or a different key was
                    // started during the await.
                    if (!IsLoaded || _purchaseMetricKey != key)
                        return;
                    // Rows whose product is missing from the result keep their previous metrics.
                    foreach (var row in _itemViewModels.Where(i => i.ProductId > 0))
                        if (metrics.TryGetValue(row.ProductId, out var m))
                            row.SetPurchaseMetrics(m);
                }
                catch (Exception ex)
                {
                    // Clearing the key lets the next tick retry even when nothing has changed.
                    _purchaseMetricKey = null;
                    MessageBox.Show("Could not refresh purchase planning sales/stock: " + ex.Message, "Purchase Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };
            return timer;
        }
        private readonly ObtaVex.Services.PurchaseBatchSuggest _batchSuggest = new();
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();

        // Lookup lists
        private List<string> _dispatchHistory = new();
        private List<string> _transportHistory = new();

        private string[] _editableGridColumns =
            { "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
        /// <summary>
        /// This starts true so that binding during construction does not mark the entry dirty.
        /// Loaded clears it just before dirty tracking is wired.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();

        /// <summary>
        /// Setup runs in order: lookups, then settings, then binding, then the grid. A null order
        /// gives document id 0.
        /// </summary>
        public PurchaseOrderEditControl(PurchaseOrder purchaseOrder, IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine, bool isEditMode = false,
            Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
                    TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseOrder");
            _purchaseOrder = purchaseOrder;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            // These services come from the application container rather than from the constructor
            // parameters.
            _documentSeriesService = App.Services.GetRequiredService<IDocumentSeriesService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
            _isEditMode = isEditMode;
            _currentDocumentId = purchaseOrder?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            LoadHeaderLookups();
            ApplyEntrySettings();
            BindOrderToControls();
            SetupItemsGrid();
        }

        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();
        /// <summary>
        /// Unlike Master(), this creates a new context from the factory instead of asking the
        /// database manager.
        /// </summary>
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();
        /// <summary>
        /// Returns the active year, otherwise the first available one, or null when no years exist.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        #region UserControl Events

        /// <summary>
        /// Loaded can run again after Unloaded. _liveSettings is created only when absent and is
        /// disposed in Unloaded, so it is rebuilt on each reload.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The year schema is brought up to date before any other step in this handler touches
            // the year context.
            using (var year = Year())
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);

            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
                ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%",
                "GST Amt", "MRP", "Margin%", "Amount"]);
            if (_liveSettings == null)
                _liveSettings = new TransactionEntryLiveSettings("PurchaseOrder", ApplyEntrySettings);
            ApplyEntrySettings();
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            WirePartyOrderPanel();
            EnsureShipToHost();
            _shipToHost?.ApplyVisibility();
            BringToFront();
            // Suppression is lifted only after all layout and binding work, so none of it counts
            // as a user edit.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            InitDraftSupport();
            SetInitialFocus();
            // For an existing order with a party, divisions reload from the stored id list, with
            // the single division id as fallback. Focus is not moved.
            if (_purchaseOrder?.PartyId > 0)
                ReloadSupplierDivisions(autoFocusIfMapped: false,
                    StockAdjustmentFilterIds.FromCsv(_purchaseOrder.CompanyDivisionIds, _purchaseOrder.CompanyDivisionId));
            // Auto-suggest turns on only once loading is done. Metrics are scheduled now and again
            // whenever the order date loses focus.
            _allowAutoSuggest = true; SchedulePurchaseMetrics(); OrderDateText.LostFocus += (_,_)=>SchedulePurchaseMetrics(); PositionPurchaseMetricColumns();
        }

        /// <summary>
        /// The dirty flag respects suppression, but draft listeners are notified on every change.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        /// <summary>
        /// Covers header combos and text boxes, the free-text dispatch and transport combos, and
        /// both the levy and item collections.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                new[] { PartyCombo, BillTypeCombo, SeriesCombo, SalesmanCombo },
                new[] { OrderDateText, DueDateText, OrderNoText, PeriodFromText, PeriodToText, RatioText, RemarksText });
            TransactionEntryExitHelper.WireEditableComboDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                DispatchThroughCombo, TransportCombo);
            TransactionEntryExitHelper.WireCollectionDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                _levyLines, _levyLines);
            TransactionEntryExitHelper.WireCollectionDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                _itemViewModels, _itemViewModels);
        }

        /// <summary>
        /// The entry closes only if the helper accepts, which prompts when the entry is dirty. The
        /// flag is then reset so the close callback and window close don't prompt again.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Purchase Order",
                    Window.GetWindow(this), OnDraftDiscarded))
                return;
            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Grid layout is saved under EntryGridSettingsKey. Stopping the timer and clearing the key
        /// forces metrics to be recomputed after a reload.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
            _historyHost?.Dispose();
            _historyHost = null;
            _partyProductOrderHost?.Dispose();
            _partyProductOrderHost = null;
            _liveSettings?.Dispose();
            _liveSettings = null;
            _purchaseMetricTimer?.Stop();
            _purchaseMetricKey = null;
        }

        /// <summary>
        /// Any earlier host is disposed before a new one is created. The host reads the party,
        /// product and row through these callbacks and writes picks back through
        /// ApplyHistoryRowToLine.
        /// </summary>
        private void WireHistoryPanel()
        {
            _historyHost?.Dispose();
            _historyHost = new TransactionEntryInlineHistoryHost(
                ItemsGrid,
                InlineHistoryOverlayShell,
                EntryBodyGrid,
                InlineHistoryOverlay,
                App.Services.GetRequiredService<ICrossYearHistoryService>(),
                () => PartyCombo.SelectedValue as int?,
                GetActiveLineProductId,
                GetCurrentRowIndex,
                ApplyHistoryRowToLine,
                EntryHistoryContext.SalesOrReturn,
                "PurchaseOrder");
            // If a party is already chosen, the host is told now so its history loads without
            // waiting for a party change.
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                _historyHost.OnPartyChanged();
        }

        private void WirePartyOrderPanel()
        {
            _partyProductOrderHost?.Dispose();
            _partyProductOrderHost = new PartyProductOrderHost(
                PartyOrderPanel,
                PartyOrderSplitter,
                App.Services.GetRequiredService<ICrossYearHistoryService>(),
                () => PartyCombo.SelectedValue as int?,
                GetSelectedPartyName,
                GetEnteredProductIds,
                ApplyOrderPanelProduct);
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                _partyProductOrderHost.OnPartyChanged();
        }

        /// <summary>
        /// Prefers the selected Party's name, then the trimmed typed text, and returns null when
        /// both are empty.
        /// </summary>
        private string? GetSelectedPartyName()
        {
            if (PartyCombo.SelectedItem is Party party)
                return party.Name;
            if (!string.IsNullOrWhiteSpace(PartyCombo.Text))
                return PartyCombo.Text.Trim();
            return null;
        }

        /// <summary>
        /// Ids come back in row order and can repeat when a product is on several rows.
        /// </summary>
        private IReadOnlyCollection<int> GetEnteredProductIds()
        {
            if (_itemViewModels == null)
                return Array.Empty<int>();
            return _itemViewModels
                .Where(i => i.ProductId > 0)
                .Select(i => i.ProductId)
                .ToList();
        }

        private void ApplyOrderPanelProduct(PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null || line.ProductId <= 0)
                return;
            var rowIndex = ResolveOrderTargetRowIndex();
            ApplyProductFromSummary(rowIndex, line);
            _partyProductOrderHost?.OnItemsChanged();
        }

        /// <summary>
        /// Picks the current row if it is empty, then the first empty row, and otherwise appends a
        /// new row. With products [5, 0, 9] and row 0 current, it returns 1.
        /// </summary>
        private int ResolveOrderTargetRowIndex()
        {
            if (_itemViewModels == null)
                return 0;
            var current = GetCurrentRowIndex();
            if (current >= 0 && current < _itemViewModels.Count
                && _itemViewModels[current].ProductId == 0)
                return current;
            for (var i = 0; i < _itemViewModels.Count; i++)
                if (_itemViewModels[i].ProductId == 0)
                    return i;
            _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager));
            return _itemViewModels.Count - 1;
        }

        /// <summary>
        /// The collection is padded until rowIndex exists. The line is applied with the party
        /// discounts, then the footer, serial numbers and grid are refreshed before focus and the
        /// product-pick flow continue.
        /// </summary>
        private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null)
                return;
            while (_itemViewModels.Count <= rowIndex)
                _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager));
            _itemViewModels[rowIndex].ApplyPartyOrderLine(line, _partyDiscount1, _partyDiscount2);
            RefreshFooterSummary();
            UpdateSerialNumbers();
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Product");
            EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost,
                () => ContinueAfterProductPick(rowIndex));
        }

        /// <summary>
        /// Only hides the reserved footer area.
        /// </summary>
        private void WireAccountPostingPanel()
        {
            FooterReservedBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Uses the current cell's row when there is one; otherwise returns SelectedIndex, which is
        /// -1 with no selection.
        /// </summary>
        private int GetCurrentRowIndex()
        {
            return ItemsGrid.CurrentCell.Item != null
                ? ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item)
                : ItemsGrid.SelectedIndex;
        }

        /// <summary>
        /// Tries the current cell's row, then the selected row, then the last row that has a
        /// product. Returns null if none has one.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is PurchaseOrderItemViewModel vm && vm.ProductId > 0)
                return vm.ProductId;
            if (ItemsGrid.SelectedItem is PurchaseOrderItemViewModel selected && selected.ProductId > 0)
                return selected.ProductId;
            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Only a row with a product is changed. Batch and rate are copied only when non-blank and
        /// positive, so an empty history value keeps what was entered.
        /// </summary>
        private void ApplyHistoryRowToLine(PartyItemHistory row)
        {
            var index = GetCurrentRowIndex();
            if (index < 0 || _itemViewModels == null || index >= _itemViewModels.Count)
                return;
            var vm = _itemViewModels[index];
            if (vm.ProductId == 0)
                return;
            if (!string.IsNullOrWhiteSpace(row.BatchNo))
                vm.BatchNo = row.BatchNo;
            if (row.Rate > 0)
                vm.Rate = row.Rate;
            RecalculateTotals();
            RefreshFooterSummary();
            SafeRefreshGrid();
            FocusGridCell(index, "Qty");
        }

        /// <summary>
        /// Walks up the visual tree to the MDIChildWindow placed directly on a Canvas, then raises
        /// and focuses it.
        /// </summary>
        private void BringToFront()
        {
            // Find the hosting MDIChildWindow and raise its Z-index
            DependencyObject child = this.Parent;
            while (child != null)
            {
                if (child is MDIChildWindow uc && uc.Parent is System.Windows.Controls.Canvas)
                {
                    // Set Z-index on the MDIChildWindow (which is the Canvas child)
                    uc.BringToFront();
                    uc.Focus();
                    break;
                }
                child = VisualTreeHelper.GetParent(child);
            }
        }

        #endregion

        #region Lookups & Grid Setup

        /// <summary>
        /// Only active purchase order series are listed, ordered by prefix. The first is
        /// preselected, and a number is generated here only when there is exactly one series. Any
        /// exception is swallowed, which can leave lookups partly filled.
        /// </summary>
        private void LoadHeaderLookups()
        {
            try
            {
                _salesEntryDataBridge.EnsureActiveYearSalesOperationalData();

                var allSeries = Year().DocumentSeries.AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseOrder)
                    .OrderBy(s => s.Prefix)
                    .ToList();
                SeriesCombo.ItemsSource = allSeries;
                SeriesCombo.DisplayMemberPath = "Prefix";
                SeriesCombo.SelectedValuePath = "Id";
                ApplySeriesNavigationRules(allSeries);

                if (allSeries.Count >= 1)
                {
                    SeriesCombo.SelectedItem = allSeries[0];
                    if (allSeries.Count == 1)
                        GenerateOrderNumber();
                }

                // Dispatch and transport history
                using (var year = Year())
                {
                    // Non-empty values from this year's purchase orders are taken newest first by
                    // Id.
                    _dispatchHistory = RecentDocumentText.LatestDistinct(
                        year.PurchaseOrders.AsNoTracking().Where(x => x.DispatchThrough != null && x.DispatchThrough != "")
                            .OrderByDescending(x => x.Id)
                            .Select(x => x.DispatchThrough), 300, 50);

                    _transportHistory = RecentDocumentText.LatestDistinct(
                        year.PurchaseOrders.AsNoTracking().Where(x => x.Transport != null && x.Transport != "")
                            .OrderByDescending(x => x.Id)
                            .Select(x => x.Transport), 300, 50);
                }

                // Master combos: lazy lists only — never load full party/product outside search.
                using (Master())
                {
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(SalesmanCombo);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// With one series or none, the combo is never a tab stop. Otherwise the header field's
        /// visibility and TabStop settings decide, and the combo is left unchanged when no "Series"
        /// field is configured.
        /// </summary>
        private void ApplySeriesNavigationRules(List<DocumentSeries> seriesList)
        {
            var settings = TransactionEntrySettingsService.GetSettings("PurchaseOrder");
            var seriesField = settings.HeaderFields.FirstOrDefault(f => f.Key == "Series");
            if (seriesList.Count <= 1)
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            if (seriesField != null)
                SeriesCombo.IsTabStop = seriesField.IsVisible && seriesField.TabStop;
        }

        #endregion
    }
}
