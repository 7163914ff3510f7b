/*
 * Handles the events and helper logic of a sales challan entry screen. The screen has a header
 * (party, series, dates, transport), a grid of product lines and a levy footer with totals.
 * Loading sets up layout, settings, keyboard navigation, the history, party-order and ship-to
 * hosts, dirty tracking and drafts, in that order. Help windows pick a party, salesman, series,
 * product or batch and write the choice into the header combos or the line view models. Any line
 * change runs RecalculateTotals, which rebuilds the footer and schedules the summary refresh.
 * Saving validates the lines, builds a DTO and sends it to the transaction engine to insert or
 * update, while shared flags such as _isHelpWindowOpen, _suppressDirtyTracking and _isSaving keep
 * help windows, reloads and saves from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System.Collections.ObjectModel;
using ObtaVex.ViewModels;
using MessageBox = System.Windows.MessageBox;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;


namespace ObtaVex.Windows
{
    public partial class SalesChallanEditControl
    {
        #region Event Handlers

        /// <summary>
        /// Runs when the control enters the visual tree. The year database schema is brought up to
        /// date before anything else reads it. Layout, theme and grid column formatting follow, and
        /// entry settings are applied again after the constructor's own call. Each later step
        /// depends on the ones before it, so the order matters.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The context from Year() is disposed as soon as the upgrade check ends; later reads
            // open their own contexts.
            using (var year = Year())
                ObtaVex.Services.TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            // Only these numeric column keys get the entry-grid alignment; every other column
            // keeps its default alignment.
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
                ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%", "GST Amt", "MRP", "Margin%", "Amount"]);
            // ??= creates the live-settings listener only once, so a repeated Loaded does not add
            // a second one. Unloaded disposes it and sets it back to null, so the next Loaded
            // creates a fresh listener that calls ApplyEntrySettings when the screen's settings
            // change.
            _liveSettings ??= new ObtaVex.Services.TransactionEntryLiveSettings(
                ObtaVex.Services.TransactionEntryScreenRegistry.SalesChallan,
                ApplyEntrySettings);
            ApplyEntrySettings();
            // Keyboard wiring reads _headerFieldMap, which ApplyEntrySettings has just filled. The
            // Alt shortcuts built next depend on control visibilities that the same settings have
            // just set, so both must come after ApplyEntrySettings.
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            // Stores the grid row that was active when focus left the grid, so ReturnToItemsGrid,
            // DeleteCurrentRow and the F4 key can return to that same row later.
            ItemsGrid.LostKeyboardFocus += (_, _) => TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            WirePartyOrderPanel();
            EnsureShipToHost();
            _shipToHost?.ApplyVisibility();
            BringToFront();
            // Dirty tracking stays suppressed from construction until this point, so the values
            // bound by the constructor are not counted as user edits. It is switched on just
            // before the tracking handlers are attached.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            // Draft support starts after dirty tracking is live, because the draft host reads
            // _entryDirty through a lambda to decide about saving.
            InitDraftSupport();
            SetInitialFocus();
        }

        /// <summary>
        /// Sets _entryDirty only while tracking is not suppressed, but calls NotifyDraftChanged in
        /// every case. A programmatic reload therefore still asks the draft host to schedule a
        /// save, even though it does not mark the entry dirty.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        private void WireEntryDirtyTracking()
        {
            // Each helper receives a lambda instead of the flag's current value, so the handlers
            // read _suppressDirtyTracking when an event fires. This lets later reloads, resets and
            // draft restores switch tracking off temporarily.
            TransactionEntryExitHelper.WireDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                new[] { PartyCombo, BillTypeCombo, SeriesCombo, SalesmanCombo },
                new[] { ChallanDateText, DueDateText, ChallanNoText, OrderNoText, OrderDateText, RemarksText });
            // The two editable combos have their own wiring so that typed text marks the entry
            // dirty as well as picks from the list.
            TransactionEntryExitHelper.WireEditableComboDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                new[] { DispatchThroughCombo, TransportCombo });
            TransactionEntryExitHelper.WireCollectionDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                _levyLines, _levyLines);
            // Adding, removing or editing product lines marks the entry dirty through the
            // collection wiring.
            TransactionEntryExitHelper.WireCollectionDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty,
                _itemViewModels, _itemViewModels);
        }

        private void TryCloseEntry()
        {
            // The exit helper decides whether to close, based on the dirty flag and the owner
            // window, and receives OnDraftDiscarded for the discard path. If closing is refused,
            // nothing changes here.
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            // The dirty flag is cleared before the callbacks run, so nothing triggered by closing
            // asks about unsaved changes again.
            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Saves the grid's column layout, then disposes the history, party-order and live-settings
        /// hosts and sets each to null so the next Loaded can rebuild them. The draft host is
        /// disposed by the separate Unloaded handler added in InitDraftSupport.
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
        }

        private void WireHistoryPanel()
        {
            // Any earlier history host is disposed first, so reloading the control never leaves
            // two hosts attached to the same grid.
            _historyHost?.Dispose();
            // The lambdas and method groups give the host live access to the selected party, the
            // active line's product and row index, and ApplyHistoryRowToLine. That last callback
            // writes a chosen history row back into the grid.
            _historyHost = new ObtaVex.Services.TransactionEntryInlineHistoryHost(
                ItemsGrid,
                InlineHistoryOverlayShell,
                EntryBodyGrid,
                InlineHistoryOverlay,
                App.Services.GetRequiredService<ICrossYearHistoryService>(),
                () => PartyCombo.SelectedValue as int?,
                GetActiveLineProductId,
                GetCurrentRowIndex,
                ApplyHistoryRowToLine,
                ObtaVex.Services.Interfaces.EntryHistoryContext.SalesOrReturn,
                "SalesChallan");
            // When a party is already selected (as in edit mode), the host is told right away,
            // because no SelectionChanged event will fire for a party that was bound before
            // wiring.
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                _historyHost.OnPartyChanged();
        }

        private void WirePartyOrderPanel()
        {
            _partyProductOrderHost?.Dispose();
            // The order panel reads the party id and name and the product ids already entered. It
            // returns a chosen product through ApplyOrderPanelProduct.
            _partyProductOrderHost = new PartyProductOrderHost(
                PartyOrderPanel,
                PartyOrderSplitter,
                App.Services.GetRequiredService<ICrossYearHistoryService>(),
                () => PartyCombo.SelectedValue as int?,
                GetSelectedPartyName,
                GetEnteredProductIds,
                ApplyOrderPanelProduct);
            // As with the history panel, a party that is already bound is passed on at once,
            // because its selection event happened before this wiring.
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                _partyProductOrderHost.OnPartyChanged();
        }

        /// <summary>
        /// Prefers the name of the bound Party object. When no item is selected but text was typed,
        /// the trimmed text is returned; blank text gives null.
        /// </summary>
        private string? GetSelectedPartyName()
        {
            if (PartyCombo.SelectedItem is ObtaVex.Models.Party p)
                return p.Name;
            return PartyCombo.Text is { } text && !string.IsNullOrWhiteSpace(text)
                ? text.Trim()
                : null;
        }

        /// <summary>
        /// Returns the product ids of every line that has a product, with duplicates kept. Blank
        /// lines (ProductId 0) are skipped, and a null collection gives an empty array.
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

        /// <summary>
        /// Called when a product is chosen in the party-order panel. Lines with no product id are
        /// ignored. The product goes into the row chosen by ResolveOrderTargetRowIndex, and the
        /// panel is then told the items changed.
        /// </summary>
        private void ApplyOrderPanelProduct(ObtaVex.Services.Interfaces.PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null || line.ProductId <= 0)
                return;

            int rowIndex = ResolveOrderTargetRowIndex();
            ApplyProductFromSummary(rowIndex, line);
            _partyProductOrderHost?.OnItemsChanged();
        }

        /// <summary>
        /// Chooses the row for a product coming from the order panel: the current row if it has no
        /// product, otherwise the first productless row, otherwise a new row added at the end. With
        /// rows [A, blank, C] and row 0 current, row 0 has a product, so 1 is returned. With three
        /// filled rows, a fourth row is added and 3 is returned.
        /// </summary>
        private int ResolveOrderTargetRowIndex()
        {
            if (_itemViewModels == null)
                return 0;

            int current = GetCurrentRowIndex();
            if (current >= 0 && current < _itemViewModels.Count && _itemViewModels[current].ProductId == 0)
                return current;

            for (int i = 0; i < _itemViewModels.Count; i++)
            {
                if (_itemViewModels[i].ProductId == 0)
                    return i;
            }

            // Adding a row raises CollectionChanged, which recalculates totals and renumbers the
            // rows.
            _itemViewModels.Add(new SalesChallanItemViewModel(_databaseManager));
            return _itemViewModels.Count - 1;
        }

        private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null)
                return;

            // Pads the collection with blank rows until rowIndex exists, so a caller may pass an
            // index past the end.
            while (_itemViewModels.Count <= rowIndex)
                _itemViewModels.Add(new SalesChallanItemViewModel(_databaseManager));

            SalesChallanItemViewModel item = _itemViewModels[rowIndex];
            // The summary line fills the row first, with the party's two discounts. The product
            // master values applied below then override its rates and discounts.
            item.ApplyPartyOrderLine(line, _partyDiscount1, _partyDiscount2);
            using (var ctx = Master())
            {
                // A product that no longer exists comes back as null. ApplyWholesaleRates then
                // works from the party rate alone, and ApplyWholesaleDiscount falls back to a
                // lookup by product id.
                var product = ctx.Products.AsNoTracking().FirstOrDefault(p => p.Id == line.ProductId);
                ApplyWholesaleRates(item, product, null);
                ApplyWholesaleDiscount(item, product);
            }

            RefreshFooterSummary();
            UpdateSerialNumbers();
            // Any open cell edit is committed before the grid refreshes, so the refresh does not
            // conflict with a pending edit.
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Product");
            // The flow helper gets the dispatcher, the history host and a batch-help action bound
            // to this row index. It decides when batch help opens after a product is picked.
            EntryHelpFlowHelper.ContinueAfterProductPick(
                Dispatcher,
                _historyHost,
                () => ShowBatchHelpForRow(rowIndex));
        }

        private void WireAccountPostingPanel()
        {
            // Hides the reserved footer border.
            FooterReservedBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns the row of the current cell when there is one, otherwise the selected index.
        /// When neither exists, SelectedIndex is -1, and callers treat that as "no row".
        /// </summary>
        private int GetCurrentRowIndex()
        {
            if (ItemsGrid.CurrentCell.Item is { } item)
                return ItemsGrid.Items.IndexOf(item);
            return ItemsGrid.SelectedIndex;
        }

        /// <summary>
        /// Tries three sources in turn: the current-cell line, the selected line, then the last
        /// line in the collection that has a product. The result is null only when no line has a
        /// product.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is SalesChallanItemViewModel current && current.ProductId > 0)
                return current.ProductId;
            if (ItemsGrid.SelectedItem is SalesChallanItemViewModel selected && selected.ProductId > 0)
                return selected.ProductId;
            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Writes a chosen history row into the active line. A non-blank batch replaces the line's
        /// batch, and a positive rate replaces its rate; a blank batch or a rate of 0 or less
        /// leaves that field unchanged. Lines without a product and out-of-range rows are ignored.
        /// </summary>
        private void ApplyHistoryRowToLine(ObtaVex.Services.Interfaces.PartyItemHistory row)
        {
            int idx = ItemsGrid.CurrentCell.Item is { } item ? ItemsGrid.Items.IndexOf(item) : ItemsGrid.SelectedIndex;
            if (idx < 0 || _itemViewModels == null || idx >= _itemViewModels.Count)
                return;

            SalesChallanItemViewModel line = _itemViewModels[idx];
            if (line.ProductId == 0)
                return;

            if (!string.IsNullOrWhiteSpace(row.BatchNo))
                line.BatchNo = row.BatchNo;
            if (row.Rate > 0)
                line.Rate = row.Rate;

            RecalculateTotals();
            RefreshFooterSummary();
            SafeRefreshGrid();
            // After the change, focus goes to Qty, because batch and rate are already filled.
            FocusGridCell(idx, "Qty");
        }

        private void BringToFront()
        {
            // Bring this window's MDIChildWindow to the front of the canvas
            for (DependencyObject p = Parent; p != null; p = VisualTreeHelper.GetParent(p))
            {
                // The walk stops at the first MDI child placed on a Canvas. If none is found
                // before the root, the loop ends without any effect.
                if (p is MDIChildWindow child && child.Parent is System.Windows.Controls.Canvas)
                {
                    child.BringToFront();
                    child.Focus();
                    return;
                }
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Fills the series combo and the dispatch and transport pick-list histories from the year
        /// database, and sets the party and salesman combos for master help. Any exception ends
        /// loading without a message, so the lookups after the failing step stay at their initial
        /// values.
        /// </summary>
        private void LoadHeaderLookups()
        {
            try
            {
                // The active year's sales operational data is ensured before the series query
                // reads it.
                _salesEntryDataBridge.EnsureActiveYearSalesOperationalData();

                // Only active series for the sales challan document type are offered, sorted by
                // prefix.
                var seriesList = Year().DocumentSeries
                    .AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesChallan)
                    .OrderBy(s => s.Prefix)
                    .ToList();

                SeriesCombo.ItemsSource = seriesList;
                SeriesCombo.DisplayMemberPath = "Prefix";
                SeriesCombo.SelectedValuePath = "Id";
                // Tab-stop rules depend on how many series exist, so they are set as soon as the
                // list is known.
                ApplySeriesNavigationRules(seriesList);
                // With one or more series, the first one by prefix is selected. Only when there is
                // exactly one series is the challan number generated here.
                if (seriesList.Count >= 1)
                {
                    SeriesCombo.SelectedItem = seriesList[0];
                    if (seriesList.Count == 1)
                        GenerateChallanNumber();
                }

                using var ctx = Year();
                // Non-empty dispatch texts are ordered from the newest challan id to the oldest
                // and passed to LatestDistinct for the dispatch pick list.
                _dispatchHistory = ObtaVex.Services.RecentDocumentText.LatestDistinct(
                    ctx.SalesChallans.AsNoTracking()
                        .Where(x => x.DispatchThrough != null && x.DispatchThrough != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.DispatchThrough!));
                // Transport history is built the same way as dispatch history, from non-empty
                // transport texts ordered by newest challan first.
                _transportHistory = ObtaVex.Services.RecentDocumentText.LatestDistinct(
                    ctx.SalesChallans.AsNoTracking()
                        .Where(x => x.Transport != null && x.Transport != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.Transport!));
                using var mctx = Master();
                // The party and salesman combos get no ItemsSource here; the master-help helper
                // configures them instead.
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(SalesmanCombo);

            }
            catch (Exception)
            {
                // silently ignore load errors
            }
        }

        private void ApplySeriesNavigationRules(List<DocumentSeries> seriesList)
        {
            // Finds the Series header setting by key. It may be missing, which is handled below.
            var seriesField = TransactionEntrySettingsService.GetSettings(
                    TransactionEntryScreenRegistry.SalesChallan)
                .HeaderFields.FirstOrDefault(f => f.Key == "Series");

            // With zero or one series there is nothing to choose, so Tab skips the combo, whatever
            // the settings say.
            if (seriesList.Count <= 1)
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            // With several series, the tab stop follows the setting's visibility and TabStop.
            // Without a Series setting, the combo keeps its current IsTabStop.
            if (seriesField != null)
                SeriesCombo.IsTabStop = seriesField.IsVisible && seriesField.TabStop;
        }

        private void ApplyEntrySettings()
        {
            // Applies the screen's entry settings to the header, the levy footer and the grid. It
            // runs from the constructor, on Loaded, and whenever the live settings report a
            // change, so every step here must be safe to repeat.
            var s = ObtaVex.Services.TransactionEntrySettingsService.GetSettings(
                TransactionEntryScreenRegistry.SalesChallan);

            // A key with no setting counts as visible, so header fields are shown unless a setting
            // hides them.
            bool ShowHeader(string key)
            {
                var field = s.HeaderFields.FirstOrDefault(f => f.Key == key);
                return field?.IsVisible ?? true;
            }

            var showRefChallanNo = ShowHeader("ChallanNo");
            var showRefChallanDate = ShowHeader("ChallanDate");
            // The reference challan label and panel stay visible while either of their two fields
            // is visible.
            var showRefs = showRefChallanNo || showRefChallanDate;
            ChallanLabel.Visibility = showRefs ? Visibility.Visible : Visibility.Collapsed;
            ChallanPanel.Visibility = showRefs ? Visibility.Visible : Visibility.Collapsed;
            RefChallanNoText.Visibility = showRefChallanNo ? Visibility.Visible : Visibility.Collapsed;
            RefChallanDateText.Visibility = showRefChallanDate ? Visibility.Visible : Visibility.Collapsed;

            SetHeaderFieldVisible(SeriesLabel, SeriesCombo, ShowHeader("Series"));
            // The screen's own challan number box follows the InvoiceNo setting. The ChallanNo and
            // ChallanDate keys control the reference fields above.
            SetHeaderFieldVisible(ChallanNoLabel, ChallanNoText, ShowHeader("InvoiceNo"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, ChallanDateText, ShowHeader("Date"));
            var showParty = ShowHeader("Party");
            PartyCombo.Visibility = showParty ? Visibility.Visible : Visibility.Collapsed;
            PartyBlockBorder.Visibility = showParty ? Visibility.Visible : Visibility.Collapsed;
            SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, ShowHeader("BillType"));
            SetHeaderFieldVisible(DueDateLabel, DueDateText, ShowHeader("DueDate"));
            // The border around the refs block is shown while bill type or due date is visible.
            var showRefsBlock = ShowHeader("BillType") || ShowHeader("DueDate");
            RefsBlockBorder.Visibility = showRefsBlock ? Visibility.Visible : Visibility.Collapsed;
            var showOrderNo = ShowHeader("OrderNo");
            var showChallanDate = ShowHeader("OrderDate");
            // The order label and panel stay visible while the order number or order date is
            // visible.
            var showOrder = showOrderNo || showChallanDate;
            OrderLabel.Visibility = showOrder ? Visibility.Visible : Visibility.Collapsed;
            OrderPanel.Visibility = showOrder ? Visibility.Visible : Visibility.Collapsed;
            OrderNoText.Visibility = showOrderNo ? Visibility.Visible : Visibility.Collapsed;
            OrderDateText.Visibility = showChallanDate ? Visibility.Visible : Visibility.Collapsed;

            var showDispatch = ShowHeader("DispatchThrough");
            SetHeaderFieldVisible(DispatchThroughLabel, DispatchThroughCombo, showDispatch);
            var showTransport = ShowHeader("Transport");
            SetHeaderFieldVisible(TransportLabel, TransportCombo, showTransport);
            var showSalesman = ShowHeader("Salesman");
            SetHeaderFieldVisible(SalesmanLabel, SalesmanCombo, showSalesman);
            // Remarks is only ever collapsed here; no branch sets it back to visible.
            if (!ShowHeader("Remarks"))
            {
                RemarksLabel.Visibility = Visibility.Collapsed;
                RemarksPanel.Visibility = Visibility.Collapsed;
            }

            // The salesman panel holds the dispatch, transport and salesman fields, so it stays
            // visible while any one of them is.
            SalesmanPanel.Visibility = showDispatch || showTransport || showSalesman
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Maps setting keys to header controls for tab order and navigation, with keys
            // compared case-insensitively. ChallanNoText and ChallanDateText each appear under two
            // keys, so code that needs each control once calls Distinct on the values.
            _headerFieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["InvoiceNo"] = ChallanNoText,
                ["Date"] = ChallanDateText,
                ["Party"] = PartyCombo,
                ["BillType"] = BillTypeCombo,
                ["DueDate"] = DueDateText,
                ["ChallanNo"] = ChallanNoText,
                ["ChallanDate"] = ChallanDateText,
                ["DispatchThrough"] = DispatchThroughCombo,
                ["Transport"] = TransportCombo,
                ["Salesman"] = SalesmanCombo,
                ["OrderNo"] = OrderNoText,
                ["OrderDate"] = OrderDateText,
                ["Remarks"] = RemarksText,
            };
            // Kept so that GetVisibleHeaderFields can order the visible fields by these settings
            // later.
            _headerFieldSettings = s.HeaderFields;

            TransactionEntryUiHelper.ApplyTabIndex(_headerFieldMap, s.HeaderFields);
            TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, s.FooterFields);
            var summaryPanelSetting = s.FooterFields.FirstOrDefault(
                f => f.Key == "SummaryPanel");
            // The summary panel is hidden only by an explicit IsVisible of false. A missing
            // setting, or a true value, keeps it shown.
            SummaryPanelBorder.Visibility = summaryPanelSetting?.IsVisible != false
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Rebuilds the list of editable column keys that Tab and Enter use to move through a
            // line. An empty result falls back to the fixed default list below.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid, TransactionEntryScreenRegistry.SalesChallan, EntryGridSettingsKey);
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

            // Series tab rules are applied again when the combo already holds its list, since the
            // settings just read may have changed the Series TabStop.
            if (SeriesCombo.ItemsSource is System.Collections.Generic.List<DocumentSeries> series)
                ApplySeriesNavigationRules(series);
        }

        private void SetupLevyFooter()
        {
            // Empties both levy collections.
            _levyLines.Clear();
            _levyTypes.Clear();
        }

        /// <summary>
        /// Removes levy lines that the settings hide. A line goes when its code is hidden in the
        /// footer settings or is not among the screen's default visible levy codes. The LevyGrid
        /// key is left out of the hidden set because it names the grid itself, not a levy code.
        /// </summary>
        private void FilterLevyLinesBySettings()
        {
            const string screenKey = TransactionEntryScreenRegistry.SalesChallan;
            var hidden = TransactionEntrySettingsService.GetSettings(screenKey).FooterFields
                .Where(f => !f.IsVisible && f.Key != "LevyGrid")
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var allowedDefaults = TransactionEntryLevyDefaults.GetDefaultVisibleLevyCodes(screenKey);

            // The loop runs from the end so that RemoveAt never skips the element that shifts into
            // the removed slot.
            for (int i = _levyLines.Count - 1; i >= 0; i--)
            {
                var code = _levyLines[i].LevyCode;
                if (hidden.Contains(code) || !allowedDefaults.Contains(code))
                    _levyLines.RemoveAt(i);
            }
        }

        private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            // The editor helper receives the levy types so it can decide, per cell, whether
            // editing may begin.
            LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
        }

        private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            LevyGridEditorHelper.OnPreparingCellForEdit(e);
        }

        private void LevyLinesGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
        {
            // The key helper moves focus to Save when navigation passes the end of the levy grid.
            LevyGridEditorHelper.HandlePreviewKeyDown(
                LevyLinesGrid, e, Dispatcher, () => EditToolbar.FocusSave());
        }

        private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits recalculate; a cancelled edit leaves the totals as they were.
            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // The recalculation is queued at Background priority so it runs after the grid has
            // written the edited value back to the levy line.
            Dispatcher.BeginInvoke(RecalculateTotals, System.Windows.Threading.DispatcherPriority.Background);
        }

        private bool IsLevyGridFocusable()
        {
            // The levy grid can take focus only while it is shown, enabled, a tab stop, and holds
            // at least one line.
            return LevyLinesGrid.Visibility == Visibility.Visible
                   && LevyLinesGrid.IsEnabled
                   && LevyLinesGrid.IsTabStop
                   && _levyLines.Count > 0;
        }

        private void FocusAfterItemsGrid()
        {
            // Queued at Input priority so it runs after the current key handling has finished. If
            // the levy grid cannot take focus, or has no first amount cell to focus, focus goes to
            // Save.
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLevyGridFocusable() &&
                    LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                    return;

                EditToolbar.FocusSave();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void EnsureShipToHost()
        {
            // The ship-to host is created once. It reads the party selection through a lambda and
            // calls MarkEntryDirty when its own fields change.
            _shipToHost ??= new (
                this,
                _databaseManager,
                () => PartyCombo.SelectedValue as int?,
                MarkEntryDirty);
        }

        /// <summary>
        /// Entering the levy area uses the same path as leaving the grid: the first levy amount if
        /// possible, otherwise Save.
        /// </summary>
        private void FocusLevyGrid() => FocusAfterItemsGrid();

        private void BindChallanToControls()
        {
            // Copies the challan given to the constructor, or an empty one for a new entry, into
            // the header and footer controls. Names of party and salesman are looked up by id so
            // the combos can show them without binding a full list.
            var challan = _salesChallan ?? new SalesChallan();

            // Edit mode shows the stored number. A new entry gets the next number for the selected
            // series.
            if (_isEditMode)
                ChallanNoText.Text = challan.ChallanNo;
            else
                GenerateChallanNumber();

            // Edit mode with a real stored date shows that date. Otherwise today's date is used,
            // clamped to the active year: if the year's EndYear is Y, a today later than 31 March
            // of Y becomes 31 March of Y. With no year info, today is used as is.
            if (_isEditMode && challan.ChallanDate != default)
                ChallanDateText.Text = ObtaVex.Services.DateEntryService.ToDisplayString(challan.ChallanDate);
            else
            {
                var date = DateTime.Today;
                var year = GetActiveYearInfo();
                var endDate = year != null ? new DateTime(year.EndYear, 3, 31) : date;
                ChallanDateText.Text = ObtaVex.Services.DateEntryService.ToDisplayString(date <= endDate ? date : endDate);
            }

            if (challan.PartyId > 0)
            {
                using (var ctx = Master())
                {
                    var party = ctx.Parties.AsNoTracking()
                        .Where(p => p.Id == challan.PartyId)
                        .Select(p => new { p.Id, p.Name })
                        .FirstOrDefault();
                    // A party id with no matching row leaves the combo as it was.
                    if (party != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
                }
            }
            else
            {
                // A challan without a party clears the combo completely, including any typed text.
                PartyCombo.ItemsSource = null;
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
            }

            // The bill type list is every value of the BillType enum.
            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            // A default BillType value is shown as Credit.
            BillTypeCombo.SelectedItem = challan.BillType == default ? BillType.Credit : challan.BillType;

            // The salesman is optional; only a positive id is looked up.
            if (challan.SalesmanId is > 0)
            {
                using (var ctx = Master())
                {
                    var salesman = ctx.Salesmen.AsNoTracking()
                        .Where(s => s.Id == challan.SalesmanId)
                        .Select(s => new { s.Id, s.Name })
                        .FirstOrDefault();
                    if (salesman != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesman.Id, salesman.Name);
                }
            }
            else
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
            }

            DispatchThroughCombo.Text = challan.DispatchThrough ?? "";
            // The order number and date always start empty; nothing from the challan is loaded
            // into them.
            OrderNoText.Text = "";
            OrderDateText.Text = "";

            // The series helper receives the edit-mode flag. In new mode, if it leaves no series
            // selected and the list is not empty, the first series is selected.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, challan.DocumentSeriesId, _isEditMode);
            if (!_isEditMode && SeriesCombo.SelectedValue == null
                    && SeriesCombo.ItemsSource is System.Collections.IList list && list.Count > 0)
                SeriesCombo.SelectedItem = list[0];

            RemarksText.Text = challan.Remarks ?? "";
            EnsureShipToHost();
            // Editing loads the ship-to fields from the stored header. A new entry only sets the
            // panel's visibility.
            if (_isEditMode)
                _shipToHost!.LoadFromHeader(challan);
            else
                _shipToHost?.ApplyVisibility();

            // The stored totals are shown at first; RecalculateTotals in SetupItemsGrid overwrites
            // them from the lines.
            SubTotalText.Text = challan.SubTotal.ToString("N2");
            TotalDiscountText.Text = challan.Discount.ToString("N2");
            // The taxable box is filled from SubTotal here. Net totals use the N0 format (no
            // decimals), and the other boxes use N2.
            TaxableText.Text = challan.SubTotal.ToString("N2");
            GstText.Text = challan.GSTAmount.ToString("N2");
            NetTotalText.Text = challan.NetTotal.ToString("N0");
            // A stored net total of zero or less is shown as "0".
            HeaderNetTotalText.Text = challan.NetTotal > 0 ? challan.NetTotal.ToString("N0") : "0";

            // Loads the party's info text and pricing state, which the rate lookups for the lines
            // depend on.
            UpdatePartyInfoDisplay();
        }

        private void SetInitialFocus()
        {
            // Focus goes to the first visible header field, unless
            // TryShowSeriesHelpForInitialFocus opens series help and returns true.
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleHeaderFields,
                TryShowSeriesHelpForInitialFocus);
        }

        private bool TryShowSeriesHelpForInitialFocus()
        {
            // Series help opens on entry only for a new challan with more than one series. In edit
            // mode, or with a single series, this returns false and normal header focus applies.
            if (_isEditMode)
                return false;
            if (SeriesCombo.ItemsSource is not System.Collections.IList list || list.Count <= 1)
                return false;
            ShowSeriesHelp();
            return true;
        }

        private Task ValidatePartyCreditOnSelectionAsync(int partyId) => Task.CompletedTask;

        private void UpdatePartyInfoDisplay()
        {
            // Refreshes the party info line and the state that pricing depends on: the party's two
            // discounts, its default rate type and its per-product rates. Later calls to
            // ApplyWholesaleRates and ApplyWholesaleDiscount read this state.
            try
            {
                // With no party, or an id of 0 or less, everything resets: zero discounts, the
                // system default rate type and no party product rates. A previous party's prices
                // therefore cannot carry over.
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDiscount1 = 0;
                    _partyDiscount2 = 0;
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                using var ctx = Master();
                var party = ctx.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);

                // An id with no matching party resets the text, rate type and product rates, but
                // leaves the two discount fields as they were.
                if (party == null)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                // The info line joins the parts that exist with " | " and ends with the balance.
                // For a party with an address, a city and a GSTIN it reads "address | city |
                // GSTIN: … | Bal: …"; with none of these it is just "Bal: …".
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1))
                    parts.Add(party.AddressLine1);
                if (party.City != null)
                    parts.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN))
                    parts.Add("GSTIN: " + party.GSTIN);
                if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber))
                    parts.Add("DL: " + party.DrugLicenseNumber);

                var balancePart = "Bal: " + ObtaVex.Services.MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance);
                PartyInfoText.Text = parts.Count > 0
                    ? string.Join(" | ", parts) + " | " + balancePart
                    : balancePart;
                // The separate balance box is cleared, because the balance is already at the end
                // of the info line.
                PartyBalanceText.Text = string.Empty;

                _partyDiscount1 = party.Discount1;
                _partyDiscount2 = party.Discount2;
                _partyDefaultRateType = party.DefaultRateType;
                // Per-product sale rates and discount entries for this party are loaded last.
                LoadPartyProductRates(party.Id);
            }
            catch
            {
                // Any exception leaves the party blank for pricing, the same as having no party.
                PartyInfoText.Text = "";
                PartyBalanceText.Text = "";
                _partyDiscount1 = 0;
                _partyDiscount2 = 0;
                _partyDefaultRateType = ResolveSystemDefaultRateType();
                ClearPartyProductRates();
            }
        }

        private RateType ResolveSystemDefaultRateType()
        {
            try
            {
                // Reads the default rate type from the settings service. If the service cannot be
                // resolved or parsing throws, SaleRate1 is used.
                var settings = App.Services.GetRequiredService<ISettingsService>();
                return PartySalesRateResolver.ParseOrDefault(settings.DefaultRateType);
            }
            catch
            {
                return RateType.SaleRate1;
            }
        }

        private void ClearPartyProductRates()
        {
            // Replaces the rate dictionary and clears the discount catalog, so lookups afterwards
            // find no party-specific values.
            _partyProductRates = new();
            _discountCatalog.Clear();
        }

        private void LoadPartyProductRates(int partyId)
        {
            // An id of 0 or less, or a failure while loading, leaves both the rates and the
            // discount catalog empty.
            if (partyId <= 0)
            {
                ClearPartyProductRates();
                return;
            }

            try
            {
                using var ctx = Master();
                _partyProductRates = PartyProductSaleRateStore.LoadRates(ctx, partyId);
                _discountCatalog.LoadParty(ctx, partyId);
            }
            catch
            {
                ClearPartyProductRates();
            }
        }

        /// <summary>
        /// Returns the party's stored rate for the product, or 0 when the product id is 0 or less
        /// or the party has no rate for it.
        /// </summary>
        private decimal PartyProductPrimaryRate(int productId) =>
            productId > 0 && _partyProductRates.TryGetValue(productId, out var rate) ? rate : 0;

        private void ApplyWholesaleRates(SalesChallanItemViewModel item, Product? product, StockBatch? batch)
        {
            // The resolver works from the party rate, the party's default rate type, the product
            // or batch (either may be null) and the line's conversion factor.
            var resolved = PartySalesRateResolver.ResolveWholesaleLine(
                PartyProductPrimaryRate(item.ProductId),
                _partyDefaultRateType,
                product,
                batch,
                item.ConversionFactor);

            // The line rate changes only when the resolved billed rate is positive, so a zero
            // result keeps the line's existing rate. SaleRate1 and the standard PTR are always
            // overwritten.
            if (resolved.BilledRate > 0)
                item.Rate = resolved.BilledRate;
            item.SaleRate1 = resolved.StandardPtr;
            item.SetStandardPtr(resolved.StandardPtr);
        }

        private void ApplyWholesaleDiscount(SalesChallanItemViewModel item, Product? product)
        {
            // Lines without a product keep their discounts unchanged.
            if (item.ProductId <= 0)
                return;

            using var ctx = Master();
            // With a product entity, the catalog matches on the product; without one, it matches
            // on the line's product id. Both paths pass in the party's two discounts.
            var discounts = product != null
                ? _discountCatalog.ForProduct(ctx, product, _partyDiscount1, _partyDiscount2)
                : _discountCatalog.ForProductId(ctx, item.ProductId, _partyDiscount1, _partyDiscount2);

            item.Discount1 = discounts.Disc1;
            item.Discount2 = discounts.Disc2;
        }

        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var ctx = Master();
            var p = ctx.Parties.AsNoTracking().FirstOrDefault(x => x.Id == partyId);
            // The bill type follows the party's default. An unknown party leaves it unchanged.
            if (p != null) BillTypeCombo.SelectedItem = p.DefaultBillType;
        }

        /// <summary>
        /// Shows or hides a label and its field together.
        /// </summary>
        private static void SetHeaderFieldVisible(
            TextBlock label,
            FrameworkElement field,
            bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = visibility;
            field.Visibility = visibility;
        }

        private void ApplyPartyDiscountsToLines()
        {
            // Re-applies discounts to every line with a product after the party changes, so the
            // lines follow the new party's discount terms.
            if (_itemViewModels == null) return;

            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                ApplyWholesaleDiscount(item, null);
                // Lines flagged NoDiscount also have Disc3 and Disc4 cleared, on top of the
                // catalog discounts set just above.
                if (item.NoDiscount)
                {
                    item.Discount3 = 0;
                    item.Discount4 = 0;
                }
            }

            // Totals are recalculated once, after all lines have been updated.
            RecalculateTotals();
        }

        private void RefreshFooterSummary()
        {
            // The summary shows a single line only while the grid has keyboard focus and its
            // current or selected line has a product. In every other case it shows figures for the
            // whole bill.
            SalesChallanItemViewModel? focusedLine = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is SalesChallanItemViewModel current && current.ProductId > 0)
                    focusedLine = current;
                else if (ItemsGrid.SelectedItem is SalesChallanItemViewModel selected && selected.ProductId > 0)
                    focusedLine = selected;
            }

            if (focusedLine != null)
                ApplyLineFooterSummary(focusedLine);
            else
                ApplyBillFooterSummary();
        }

        private void ApplyLineFooterSummary(SalesChallanItemViewModel item)
        {
            // Each call opens a master context and runs the company, division, rate and scheme
            // lookups. This happens on every grid selection, current-cell or focus change.
            using var ctx = Master();
            var company = TransactionEntrySummaryHelper.ResolveProductCompany(ctx, item.ProductId);
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(ctx, item.ProductId);
            var snapshot = TransactionEntrySummaryHelper.ForSalesLine(
                item.Qty,
                item.Rate,
                item.Discount3,
                item.Discount1,
                item.Discount2,
                item.Discount4,
                item.Discount,
                item.GSTAmount,
                item.MarginPercent,
                company,
                item.Mrp,
                _lastIsInterState);
            // The line's net purchase rate is passed in both purchase-rate slots, and the last two
            // values are passed as zero.
            var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                item.NetPurchaseRate,
                item.NetPurchaseRate,
                0m,
                0m);
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);
            // The scheme text combines the received scheme for the product and batch with the
            // batch's closing free quantity. A line without a product gets an empty string.
            var scheme = item.ProductId > 0
                ? SalesSchemeApplicationService.BuildLineContextSchemeText(
                    SalesSchemeApplicationService.ResolveReceivedScheme(
                        _databaseManager,
                        item.ProductId,
                        item.BatchNo),
                    SalesSchemeApplicationService.GetBatchClosingFreeQty(
                        _databaseManager,
                        item.ProductId,
                        item.BatchNo))
                : string.Empty;
            // Only non-blank scheme text replaces the snapshot's own scheme value.
            if (!string.IsNullOrWhiteSpace(scheme))
                snapshot.Scheme = scheme;
            // The context bar receives the line's name, pack, scheme, division and the formatted
            // item and batch closing quantities.
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot,
                item.ProductName,
                item.Pack,
                scheme,
                division,
                TransactionEntrySummaryHelper.FormatClosingQty(rates.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rates));
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText,
                SummaryMrpText,
                SummaryPtrText,
                SummaryPtsText,
                SummaryEprText,
                SummaryNprText,
                SummarySchemeText,
                SummaryDisc1Text,
                SummaryDisc2Text,
                SummaryDiscAmtText,
                SummaryMarginText,
                SummaryCgstText,
                SummarySgstText,
                SummaryIgstText,
                snapshot);
        }

        private void ApplyBillFooterSummary()
        {
            EntryLineSummarySnapshot snapshot;
            // Before RecalculateTotals has run once (_lastFooterResult is null), an empty
            // bill-scope snapshot is shown.
            if (_itemViewModels == null || _lastFooterResult == null)
            {
                snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
            }
            else
            {
                // The bill snapshot is built from every line with a product, together with the
                // other-charges GST from the last footer result and the last inter-state flag.
                var active = _itemViewModels.Where(i => i.ProductId > 0);
                snapshot = TransactionEntrySummaryHelper.ForSalesBill(
                    active.Select(i => (
                        i.Qty,
                        i.Rate,
                        i.NetPurchaseRate,
                        i.Discount1,
                        i.Discount2,
                        i.Discount4,
                        i.Discount3,
                        i.Discount,
                        i.GSTAmount)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);
            }

            // The line-only fields (item, pack, scheme, division and closing quantities) are
            // passed as null for bill scope.
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot,
                null,
                null,
                null,
                null,
                null,
                null);
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText,
                SummaryMrpText,
                SummaryPtrText,
                SummaryPtsText,
                SummaryEprText,
                SummaryNprText,
                SummarySchemeText,
                SummaryDisc1Text,
                SummaryDisc2Text,
                SummaryDiscAmtText,
                SummaryMarginText,
                SummaryCgstText,
                SummarySgstText,
                SummaryIgstText,
                snapshot);
        }

        private void ShowSeriesHelp()
        {
            // _isHelpWindowOpen stops this help from opening a second window while any help is
            // already open. The finally block below always resets the flag.
            if (_isHelpWindowOpen)
                return;
            _isHelpWindowOpen = true;

            try
            {
                var years = Year();
                var seriesList = years.DocumentSeries.AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesChallan)
                    .OrderBy(s => s.Prefix)
                    .ToList();

                // With zero or one series no window opens: a single series is selected, and focus
                // moves to the first header field.
                if (seriesList.Count <= 1)
                {
                    if (seriesList.Count == 1) SeriesCombo.SelectedItem = seriesList[0];
                    FocusFirstHeaderField();
                    return;
                }

                // The pick list shows each series' prefix, suffix, pad length and start number.
                var dataSource = seriesList.Cast<object>();
                var displayColumns = new List<ColumnDefinition>
                {
                    new() { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new System.Windows.Controls.DataGridLength(100) },
                    new() { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new System.Windows.Controls.DataGridLength(80) },
                    new() { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new System.Windows.Controls.DataGridLength(80) },
                    new() { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new System.Windows.Controls.DataGridLength(80) }
                };

                var themeSvc = new ThemeService();
                using (var selCtx = CreateSelectionContext())
                {
                    var selectionService = new MasterSelectionService(selCtx, themeSvc);
                    var selected = selectionService.ShowSelectionWindow(
                        "Select Series",
                        dataSource,
                        displayColumns) as DocumentSeries;

                    // Picking a series sets it by id and regenerates the challan number for it.
                    if (selected != null)
                    {
                        SeriesCombo.SelectedValue = selected.Id;
                        GenerateChallanNumber();
                        FocusFirstHeaderField();
                    }
                    else if (seriesList.Count > 0)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];
                        GenerateChallanNumber();
                        FocusFirstHeaderField();
                    }
                    else
                    {
                        FocusFirstHeaderField();
                    }
                }
            }
            catch (Exception)
            {
                // Any error only moves focus to the header; no message is shown.
                FocusFirstHeaderField();
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private static DateTime? TryGetOptionalDate(TextBox textBox)
        {
            // On a successful parse that yields a date, the box is rewritten in display format and
            // the date returned. A parse that yields no date, or a failed parse, returns null and
            // leaves the text unchanged.
            if (ObtaVex.Services.DateEntryService.TryParseOptional(textBox.Text, out var date, out var formatted))
            {
                if (date.HasValue)
                    textBox.Text = formatted;
                return date;
            }

            return null;
        }

        #endregion

        #region Items Grid

        private void SetupItemsGrid()
        {
            // A new challan starts with an empty line collection. A loaded challan's items are
            // wrapped and numbered from 1 in stored order.
            if (_salesChallan == null)
            {
                _itemViewModels = new ObservableCollection<SalesChallanItemViewModel>();
            }
            else
            {
                _itemViewModels = new ObservableCollection<SalesChallanItemViewModel>(
                    (_salesChallan.Items ?? new List<SalesChallanItem>()).Select((item, idx) => new SalesChallanItemViewModel(item, _databaseManager) { SerialNo = idx + 1 }));
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            // This uses the literal grid key, which equals the EntryGridSettingsKey constant.
            _editableGridColumns = ObtaVex.Services.TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                ObtaVex.Services.TransactionEntryScreenRegistry.SalesChallan,
                "SalesChallanEdit");
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
            // Adding or removing lines recalculates totals and renumbers them. Lines added later
            // get a PropertyChanged handler here, so editing any field of any line also
            // recalculates.
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                RecalculateTotals();
                UpdateSerialNumbers();
                if (e.NewItems != null)
                {
                    foreach (SalesChallanItemViewModel item in e.NewItems)
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
                }
            };

            // Lines that already exist get the same recalculation handler as lines added later.
            foreach (var item in _itemViewModels)
                item.PropertyChanged += (s, e) => RecalculateTotals();

            // Moving to another line refreshes the summary scope and tells the history panel which
            // line now has focus.
            ItemsGrid.SelectionChanged += (_, _) =>
            {
                RefreshFooterSummary();
                _historyHost?.OnGridLineFocus();
            };
            ItemsGrid.CurrentCellChanged += (_, _) =>
            {
                RefreshFooterSummary();
                _historyHost?.OnGridLineFocus();
            };
            // Gaining focus can switch the summary from bill scope to the focused line.
            ItemsGrid.GotKeyboardFocus += (_, _) => RefreshFooterSummary();
            // On focus loss the refresh is queued at Background priority, so it runs after the
            // focus change has finished and sees where focus ended up.
            ItemsGrid.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(RefreshFooterSummary,
                System.Windows.Threading.DispatcherPriority.Background);

            // One first recalculation fills the footer from the lines just loaded.
            RecalculateTotals();
        }

        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null) return;
            // Renumbers every line from 1 in collection order. The count shown here includes blank
            // rows; RecalculateTotals later replaces it with the count of lines that have a
            // product.
            for (int i = 0; i < _itemViewModels.Count; i++)
                _itemViewModels[i].SerialNo = i + 1;
            ItemCountText.Text = $"Items: {_itemViewModels.Count}";
        }


        private void BuildAltFocusShortcuts()
        {
            // Maps Alt+letter keys to the controls they focus.
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = ChallanDateText,
                [Key.M] = RemarksText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid,
            };

            // Series, due date and salesman get a shortcut only if they matter when this runs:
            // more than one series, or the control being visible. The map is built on Loaded, so
            // later setting changes do not add or remove these keys.
            if (SeriesCombo.ItemsSource is System.Collections.IList ss && ss.Count > 1)
                _altFocusShortcuts[Key.S] = SeriesCombo;
            if (DueDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.U] = DueDateText;
            if (SalesmanPanel.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.N] = SalesmanCombo;
        }

        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null)
                return;

            // An empty grid first gets a blank row, so there is always a row to return to.
            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            // The row comes from the helper, using the remembered row, and is then clamped into
            // 0..Count-1. With 5 rows, a resolved 7 becomes 4 and -1 becomes 0.
            int row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid,
                _lastItemsGridRowIndex,
                _itemViewModels.Count - 1);
            if (row < 0)
                row = 0;
            if (row >= _itemViewModels.Count)
                row = _itemViewModels.Count - 1;

            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
        {
            // Rows outside the collection are ignored.
            if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[row];
            // A row without a product either opens product help or just focuses its Product cell.
            if (item.ProductId == 0)
            {
                if (openHelps)
                    ShowProductHelpForRow(row);
                else
                    FocusGridCell(row, "Product");
                return;
            }

            // Batch help opens only when helps are wanted, a party is selected and the line has no
            // batch. Otherwise the requested column is focused.
            if (openHelps && PartyCombo.SelectedValue is int p && p > 0 &&
                string.IsNullOrWhiteSpace(item.BatchNo))
            {
                ShowBatchHelpForRow(row);
                return;
            }

            FocusGridCell(row, columnHeader);
        }

        private void MoveToItemsGrid()
        {
            // Called when navigation passes the last header field. An empty grid first gets a
            // blank row.
            if (_itemViewModels == null) return;

            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            // The row choice is queued at Background priority so the header's own key and focus
            // handling finishes first. The helper picks the preferred entry row from each line's
            // product, quantity and free quantity, and that row's helps open.
            Dispatcher.BeginInvoke(() =>
            {
                int row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, true, "Product");
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FocusFirstHeaderField()
        {
            // The navigation helper receives the visible-field provider and focuses the first
            // field it returns.
            TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
        }

        private bool IsFocusInFooterArea()
        {
            // True when keyboard focus is inside the levy grid, the summary panel, the net total
            // box or the toolbar.
            return TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                Keyboard.FocusedElement as DependencyObject,
                LevyLinesGrid,
                SummaryPanelBorder,
                NetTotalText,
                null,
                EditToolbar,
                null);
        }

        private bool IsFocusInHeaderArea()
        {
            // Focus counts as being in the header only when it is outside both the grid and the
            // footer and is on, or inside, a visible header field.
            if (IsFocusInItemsGrid() || IsFocusInFooterArea())
                return false;

            foreach (var field in GetVisibleHeaderFields())
            {
                if (Keyboard.FocusedElement == field ||
                    TransactionEntryFocusShortcuts.IsFocusWithin(
                        Keyboard.FocusedElement as DependencyObject, field))
                    return true;
            }

            return false;
        }

        private void WireKeyboardNavigation()
        {
            // The flag makes sure header key handlers are attached only once, however often Loaded
            // fires.
            if (_headerNavigationWired)
                return;

            _headerNavigationWired = true;
            // The map is filled by ApplyEntrySettings, which the constructor runs before Loaded
            // calls this method.
            if (_headerFieldMap == null)
                return;

            var openHelpByField = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = () => ShowPartyHelp(),
                [SalesmanCombo] = () => ShowSalesmanHelp(),
                [SeriesCombo] = () => ShowSeriesHelp(),
            };

            // Distinct attaches one F1 handler per control, even though ChallanNoText and
            // ChallanDateText appear under two keys each.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1)
                    {
                        e.Handled = true;
                        OpenHelpForFocusedField(element);
                    }
                };
            }

            // The navigation helper moves between the visible header fields, opens the mapped help
            // for party, salesman and series, and calls MoveToItemsGrid after the last field.
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                openHelpByField,
                MoveToItemsGrid);

            // The challan, due and order date boxes get date input handling.
            TransactionFieldInputHelper.AttachDateField(ChallanDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(OrderDateText);

            // Party auto-help is given a provider for the current party id along with the help
            // action.
            AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(),
                () => PartyCombo.SelectedValue as int?);
            // Pick lists for dispatch, transport and salesman are attached only if the control is
            // visible at this moment.
            if (DispatchThroughCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
            if (TransportCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
            if (SalesmanPanel.Visibility == Visibility.Visible)
                AutoHelpService.AttachAutoHelp(SalesmanCombo, () => ShowSalesmanHelp(),
                    () => SalesmanCombo.SelectedValue as int?);

            // Order matters here. Party info and discounts load first, so
            // ApplyPartyDiscountsToLines uses the new party's values. The due date and bill type
            // then follow the party, and last the history and order panels are told about the
            // change.
            PartyCombo.SelectionChanged += async (s, ev) =>
            {
                UpdatePartyInfoDisplay();
                ApplyPartyDiscountsToLines();
                if (PartyCombo.SelectedValue is int partyIdForDate)
                {
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        ChallanDateText,
                        DueDateText,
                        partyIdForDate,
                        Master);
                    ApplyPartyDefaultBillType(partyIdForDate);
                    await ValidatePartyCreditOnSelectionAsync(partyIdForDate);
                }
                _historyHost?.OnPartyChanged();
                _partyProductOrderHost?.OnPartyChanged();
            };

            // Leaving the challan date recomputes the due date through the same helper used on a
            // party change, but only when a party is selected.
            ChallanDateText.LostFocus += (_, _) =>
            {
                if (PartyCombo.SelectedValue is int partyIdForDate)
                {
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        ChallanDateText,
                        DueDateText,
                        partyIdForDate,
                        Master);
                }
            };
        }

        private UIElement[] GetVisibleHeaderFields()
        {
            // Returns an empty array until both the field map and the settings exist.
            if (_headerFieldMap == null || _headerFieldSettings == null)
                return Array.Empty<UIElement>();

            // Returns the visible header fields in tab order, filtered through
            // AcceptMultiSeriesOnly.
            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        private static bool CanMoveHeaderFieldBackward(object sender)
        {
            // Moving back is allowed only when the caret is at position 0 with nothing selected.
            // An editable combo is judged by its inner TextBox, and any other control always
            // allows it.
            if (sender is TextBox tb)
                return tb.SelectionStart == 0 && tb.SelectionLength == 0;
            if (sender is ComboBox combo && combo.IsEditable)
            {
                var text = FindEditableComboTextBox(combo);
                if (text != null)
                    return text.SelectionStart == 0 && text.SelectionLength == 0;
            }

            return true;
        }

        private static bool CanMoveHeaderFieldForward(object sender)
        {
            // Moving forward needs the caret at the end of the text with no selection; for "abc"
            // that means SelectionStart 3 and SelectionLength 0.
            if (sender is TextBox tb)
                return tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0;
            if (sender is ComboBox combo && combo.IsEditable)
            {
                var text = FindEditableComboTextBox(combo);
                if (text != null)
                    return text.SelectionStart == text.Text.Length && text.SelectionLength == 0;
            }

            return true;
        }

        private static TextBox? FindEditableComboTextBox(ComboBox comboBox)
        {
            // Searches the combo's visual tree depth-first and returns the first TextBox found.
            // Before the template has created any children, the result is null.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(comboBox); i++)
            {
                var child = VisualTreeHelper.GetChild(comboBox, i);
                if (child is TextBox tb)
                    return tb;
                var found = FindEditableComboTextBoxChild<TextBox>(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        private static T? FindEditableComboTextBoxChild<T>(DependencyObject parent)
            where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found)
                    return found;
                var nested = FindEditableComboTextBoxChild<T>(child);
                if (nested != null)
                    return nested;
            }

            return default;
        }

        private void SafeRefreshGrid()
        {
            try
            {
                // The row edit is committed, then the cell edit, with errors from either ignored.
                // Items.Refresh is not allowed while an edit is open, so committing must come
                // first.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            }
            catch
            {
            }

            // A refresh failure is ignored too, so callers can always call this method after
            // changing a line.
            try { ItemsGrid.Items.Refresh(); } catch { }
        }

        private void FocusGridCell(int rowIndex, string columnHeader)
        {
            // Focuses the named column in the row. The helper reports the row it used, and that
            // row becomes the remembered grid row.
            ObtaVex.Services.TransactionEntryUiHelper.FocusDataGridCell(
                ItemsGrid,
                rowIndex,
                columnHeader,
                row => _lastItemsGridRowIndex = row);
        }

        private void OpenHelpForFocusedField(UIElement focused)
        {
            // Walks up the visual tree from the focused element to the first header combo that has
            // a help, so focus inside a combo's text box still finds the combo. Reaching the root
            // without a match does nothing.
            DependencyObject? control = focused;
            while (control != null)
            {
                if (ReferenceEquals(control, PartyCombo)) { ShowPartyHelp(); return; }
                if (ReferenceEquals(control, SalesmanCombo)) { ShowSalesmanHelp(); return; }
                if (ReferenceEquals(control, SeriesCombo)) { ShowSeriesHelp(); return; }
                // Dispatch and transport open pick lists built from the history loaded in
                // LoadHeaderLookups.
                if (ReferenceEquals(control, DispatchThroughCombo))
                {
                    ComboSelfHelpService.ShowPickList(
                        DispatchThroughCombo,
                        () => _dispatchHistory,
                        "Select Dispatch");
                    return;
                }
                if (ReferenceEquals(control, TransportCombo))
                {
                    ComboSelfHelpService.ShowPickList(
                        TransportCombo,
                        () => _transportHistory,
                        "Select Transport");
                    return;
                }
                control = VisualTreeHelper.GetParent(control);
            }
        }
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys go through the handlers below in a fixed order, and the first one that handles
            // a key ends processing. The Free-column scheme keys are checked first, before general
            // navigation could act on them.
            SalesChallanItemViewModel? currentItem = ItemsGrid.CurrentCell.Item as SalesChallanItemViewModel;
            if (currentItem != null
                && ObtaVex.Services.SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e,
                    ItemsGrid,
                    currentItem,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this),
                    allowClaimPrompt: true))
                return;

            // Grid navigation receives the editable columns, the cell focuser and a callback that
            // moves back to the last visible header field.
            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                e,
                ItemsGrid,
                _editableGridColumns,
                FocusGridCell,
                () =>
                {
                    var visible = GetVisibleHeaderFields();
                    if (visible.Length > 0)
                        visible[^1].Focus();
                }))
                return;

            // Enter is always marked handled, so the grid's own Enter behaviour never runs.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
                return;
            }

            if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                // With no current row, the target is the last row; a null collection gives 0.
                int target = GetCurrentRowIndex();
                if (target < 0)
                    target = (_itemViewModels?.Count ?? 1) - 1;

                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    target,
                    row =>
                    {
                        // A row counts as having a product only if it exists and its ProductId is
                        // positive; the helper uses this to choose between product help and batch
                        // help.
                        if (row < 0 || row >= (_itemViewModels?.Count ?? 0))
                            return false;
                        return _itemViewModels![row].ProductId > 0;
                    },
                    ShowProductHelpForRow,
                    ShowBatchHelpForRow);
                return;
            }

            // Ctrl+D deletes the remembered or selected row.
            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }
            // Insert adds a row at the end and opens product help for it.
            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
            }
        }

        private void HandleGridEnterKey()
        {
            var cell = ItemsGrid.CurrentCell;
            // Enter needs a current column; without one, nothing happens.
            if (cell.Column == null)
                return;

            int row = ItemsGrid.Items.IndexOf(cell.Item);
            // If the current cell's item is not found in the grid, the selected row is used
            // instead.
            if (row < 0)
                row = ItemsGrid.SelectedIndex;

            if (row < 0 || _itemViewModels == null || row >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[row];
            // The column is identified by its settings key, not its header text, so renamed
            // headers still match.
            var header = TransactionEntryLineGridColumns.ResolveColumnKey(
                cell.Column,
                TransactionEntryUiHelper.GetRememberedLineSettings(ItemsGrid));
            // The Batch column of a line with a product has its own Enter handling, shown below.
            if (header.Equals("Batch", StringComparison.OrdinalIgnoreCase)
                && item.ProductId > 0)
            {
                // The cell is committed, then the row, so the typed batch text reaches
                // item.BatchNo before it is checked.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                if (string.IsNullOrWhiteSpace(item.BatchNo))
                {
                    ShowBatchHelpForRow(row);
                    return;
                }

                // A typed batch that is found, or created when negative billing allows, moves
                // focus on to Qty.
                if (TryApplyTypedBatchToRow(row, item))
                {
                    FocusGridCell(row, "Qty");
                    return;
                }

                // When negative billing is off, an unknown batch reopens batch help. When it is
                // on, focus stays on Batch.
                if (!StockBillingSettings.AllowNegativeBillingQty)
                {
                    ShowBatchHelpForRow(row);
                    return;
                }

                FocusGridCell(row, "Batch");
                return;
            }

            // The helper calls this to add a row and open product help for it.
            Action addNewRow = () =>
            {
                AddNewItemRow();
                var newRow = (_itemViewModels?.Count ?? 1) - 1;
                // ShowProductHelpForRow focuses Product column itself
                ShowProductHelpForRow(newRow);
            };

            // Every other column goes to the sales Enter helper, which needs a batch and opens
            // batch help when the batch is empty.
            ObtaVex.Services.TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
                ItemsGrid,
                _editableGridColumns,
                row,
                item.ProductId,
                item.BatchNo,
                ShowProductHelpForRow,
                ShowBatchHelpForRow,
                FocusGridCell,
                addNewRow,
                requireBatch: true,
                openBatchHelpWhenEmpty: true,
                reopenProductHelp: !StockBillingSettings.HasLineQtyOrFree(
                    item.Qty,
                    item.FreeQty));
        }

        private void ItemsGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            string header = ObtaVex.Services.TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            // Editing is blocked for computed columns and for Product, which is set only through
            // product help. Every other column can be edited.
            bool cancel = header switch
            {
                "#" or "Product" or "GST Amt" or "Margin%" or "Pack" or "Disc Amt" or
                "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4" or
                "MRP" or "Amount"
                    => true,
                _ => false
            };
            if (cancel)
                e.Cancel = true;
        }

        private void ItemsGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox tb)
                return;

            var header = ObtaVex.Services.TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            bool isExpiry = header == "Expiry";
            // Only Expiry and the numeric columns get the prepared editor; other text editors keep
            // their default behaviour.
            bool isNumeric = header is "Qty" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs";
            if (!isExpiry && !isNumeric)
                return;

            ObtaVex.Services.TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isExpiry);

            // The quantity at the start of the edit is stored, so CellEditEnding can tell whether
            // Qty really changed.
            if (header == "Qty"
                && e.Row.Item is SalesChallanItemViewModel qtyItem)
                ObtaVex.Services.SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyItem, qtyItem.Qty);

            // The Free editor gets the scheme keys attached, with claim prompts allowed.
            if (header == "Free"
                && e.Row.Item is SalesChallanItemViewModel item)
            {
                ObtaVex.Services.SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                    tb,
                    ItemsGrid,
                    item,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this),
                    allowClaimPrompt: true);
            }
        }

        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Column checks here compare the raw header text.
            if (e.Row.Item is not SalesChallanItemViewModel item) return;
            var colHeader = e.Column?.Header?.ToString();
            // After a Qty edit, a product line with GST 0 takes its tax rate from the product, if
            // the product has a tax.
            if (colHeader == "Qty" && item.ProductId > 0 && item.GSTRate == 0)
            {
                using (var ctx = Master())
                {
                    var product = ctx.Products.AsNoTracking()
                        .Include(p => p.Tax)
                        .FirstOrDefault(p => p.Id == item.ProductId);
                    if (product?.Tax != null)
                        item.GSTRate = product.Tax.Rate;
                }
            }
            if (colHeader == "Batch" || colHeader == "Qty")
            {
                // The typed batch is checked at Background priority, after the edit has been
                // written. The row is looked up again by index because the collection may have
                // changed in between.
                if (colHeader == "Batch" && item.ProductId > 0 && !string.IsNullOrWhiteSpace(item.BatchNo))
                {
                    var rowIdx = _itemViewModels?.IndexOf(item) ?? -1;
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (rowIdx < 0 || _itemViewModels == null || rowIdx >= _itemViewModels.Count)
                            return;

                        var row = _itemViewModels[rowIdx];
                        // While a batch is being created, the check is skipped, so the creation
                        // dialog does not start another check for the same row.
                        if (_isCreatingBatch)
                            return;

                        // A batch that cannot be applied reopens batch help, unless negative
                        // billing is allowed.
                        if (!TryApplyTypedBatchToRow(rowIdx, row) && !StockBillingSettings.AllowNegativeBillingQty)
                            ShowBatchHelpForRow(rowIdx);
                    }, System.Windows.Threading.DispatcherPriority.Background);
                }
                // The full scheme may be applied automatically only when the quantity differs from
                // the value stored when the edit began.
                if (colHeader == "Qty"
                    && item.ProductId > 0
                    && ObtaVex.Services.SalesSchemeGridHelper.QtyChangedSinceEditStarted(
                        item,
                        e,
                        item.Qty))
                    ObtaVex.Services.SalesSchemeGridHelper.TryAutoApplyFullScheme(
                        item,
                        _databaseManager,
                        IsAutoFullSchemeEnabled());
                // The summary refresh waits until the edit has been written back to the line.
                Dispatcher.BeginInvoke(RefreshFooterSummary, System.Windows.Threading.DispatcherPriority.Background);
            }
            // When the Free-column handler deals with this edit, the order-panel update below is
            // skipped.
            if (ObtaVex.Services.SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                    e,
                    item,
                    _databaseManager,
                    Window.GetWindow(this),
                    RecalculateTotals,
                    allowClaimPrompt: true))
                return;
            // The order panel is told about changes to the Product column or to any line that has
            // a product.
            if (colHeader == "Product" || item.ProductId > 0)
                _partyProductOrderHost?.OnItemsChanged();
        }

        private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
        }

        /// <summary>
        /// The auto full scheme flag is read from the sales invoice screen's settings, not from the
        /// challan screen's.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled() =>
            TransactionEntrySettingsService.GetSettings(
                    ObtaVex.Services.TransactionEntrySettingsService.SalesInvoiceScreen)
                .AutoFullSchemeEnabled;
        private void ShowProductHelpForRow(int rowIndex)
        {
            // The guard flag prevents a second help window while one is open, and the finally
            // block always resets it.
            if (_isHelpWindowOpen || _itemViewModels == null)
                return;
            _isHelpWindowOpen = true;

            try
            {
                var themeSvc = new ThemeService();
                using var selCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(selCtx, themeSvc);
                var quickFilters = ProductHelpSettings.CreateQuickFilters();

                // The row's current product, if any, provides the help's starting search text and
                // the preselected id.
                SalesChallanItemViewModel? current = rowIndex >= 0 && rowIndex < _itemViewModels.Count
                    ? _itemViewModels[rowIndex]
                    : null;

                var selected = selectionService.ShowEntityHelp<Product>(
                    "Select Product",
                    q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        current?.ProductName,
                        current?.ProductId is > 0 ? current.ProductId : null),
                    ObtaVex.Services.TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(
                        current?.ProductId),
                    "Product",
                    quickFilters,
                    "Product",
                    null,
                    null,
                    null,
                    null,
                    Array.Empty<string>());
                // On a pick, the product is reloaded together with its tax, because the help's own
                // entity comes from a separate context.
                if (selected != null)
                {
                    var productId = selected.Id;
                    using var ctx = Master();
                    var product = ctx.Products.AsNoTracking().Include(p => p.Tax)
                        .FirstOrDefault(p => p.Id == productId);
                    if (product != null)
                    {
                        // Rows are padded until rowIndex exists, so an index past the end still
                        // gets its product.
                        while (_itemViewModels.Count <= rowIndex)
                            _itemViewModels.Add(new SalesChallanItemViewModel(_databaseManager));

                        var item = _itemViewModels[rowIndex];
                        item.SetProductId(product.Id, _databaseManager);
                        ApplyWholesaleDiscount(item, product);
                        // NoDiscount products clear Disc3 and Disc4, after the catalog discounts
                        // have been applied.
                        if (product.NoDiscount)
                        {
                            item.Discount3 = 0;
                            item.Discount4 = 0;
                        }
                        // Rates are applied after the product id is set, because
                        // ApplyWholesaleRates reads item.ProductId to find the party rate.
                        ApplyWholesaleRates(item, product, null);
                        // A product without a tax gets GST 0. MRP and pack are copied from the
                        // product.
                        item.GSTRate = product.Tax?.Rate ?? 0;
                        item.Mrp = product.Mrp;
                        item.Pack = product.Pack ?? "";
                        RefreshFooterSummary();
                        UpdateSerialNumbers();
                        SafeRefreshGrid();
                        _partyProductOrderHost?.OnItemsChanged();
                        FocusGridCell(rowIndex, "Product");
                        // The batch-help action passed here is bound to this row.
                        EntryHelpFlowHelper.ContinueAfterProductPick(
                            Dispatcher,
                            _historyHost,
                            () => ShowBatchHelpForRow(rowIndex));
                    }
                }
                else
                {
                    // Cancelling focuses the row's Product cell, or the levy area when the row
                    // does not exist.
                    if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                        FocusGridCell(rowIndex, "Product");
                    else
                        FocusLevyGrid();
                }
            }
            catch (Exception ex)
            {
                // Errors are shown with the exception message; the finally block still resets the
                // guard flag.
                System.Windows.MessageBox.Show("Product selection failed: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private void ShowBatchHelpForCurrentRow()
        {
            int rowIdx = -1;
            // Uses the current cell's row, then the selected row, and does nothing when neither
            // exists.
            if (ItemsGrid.CurrentCell.Item != null)
                rowIdx = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            if (rowIdx < 0)
                rowIdx = ItemsGrid.SelectedIndex;
            if (rowIdx >= 0)
                ShowBatchHelpForRow(rowIdx);
        }

        private void ShowBatchHelpForRow(int rowIdx)
        {
            // Guarded, out-of-range and productless rows are ignored.
            if (_isHelpWindowOpen || _itemViewModels == null)
                return;
            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[rowIdx];
            if (item.ProductId == 0)
                return;

            // The sales-billing batch list, negative-stock batches included; picking an expired
            // batch is blocked by the expiry check below.
            var stockBatches = _salesEntryDataBridge.GetStockBatchesForProduct(
                item.ProductId,
                allowNegative: true,
                productSnapshot: null,
                forSalesBilling: true,
                includeLocked: false);
            // No batch to offer. With negative billing on, a missing batch may be created and
            // applied. With it off, the status bar explains and focus stays on Batch.
            if (stockBatches.Count == 0)
            {
                if (StockBillingSettings.AllowNegativeBillingQty)
                {
                    var missingBatch = TransactionEntryBatchHelper.CreateMissingSalesBatch(
                        _databaseManager,
                        item.ProductId,
                        item.BatchNo,
                        this);
                    if (missingBatch != null)
                    {
                        // A created batch is still checked for expiry before it is applied.
                        var seriesErr = ObtaVex.Services.ExpiryDateService.GetExpiredBatchSelectionError(
                            missingBatch,
                            null);
                        if (seriesErr != null)
                        {
                            MessageBox.Show(seriesErr, "Expired Batch",
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            FocusGridCell(rowIdx, "Batch");
                            return;
                        }

                        ApplyBatchToRow(item, missingBatch);
                        FocusGridCell(rowIdx, "Qty");
                        return;
                    }

                    // When creation gives no batch, focus returns to Batch.
                    FocusGridCell(rowIdx, "Batch");
                    return;
                }

                StatusTextBlock.Text = "No sellable batches. Negative stock billing is disabled.";
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            var quickFilters = ObtaVex.Services.StockBatchHelpSettings.CreateQuickFilters();

            // The guard flag is set only around the pick window, after the empty-list path above.
            _isHelpWindowOpen = true;
            try
            {
                var themeSvc = new ThemeService();
                using var selCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(selCtx, themeSvc);
                // The line's current batch is preselected when the helper finds it in the list.
                int? prevSelectedId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(stockBatches, item.BatchNo, item.ProductId);

                // With negative billing on, the window also gets a way to create a missing batch,
                // which returns its id.
                var selected = selectionService.ShowSelectionWindow(
                    InventoryLabelSettings.SelectBatchTitle,
                    stockBatches.Cast<object>(),
                    null!,
                    null,
                    prevSelectedId,
                    quickFilters,
                    null,
                    null,
                    typeof(StockBatch),
                    nameof(StockBatch),
                    null,
                    $"StockBatch_{item.ProductId}",
                    StockBillingSettings.AllowNegativeBillingQty
                        ? () => TransactionEntryBatchHelper.CreateMissingSalesBatch(
                            _databaseManager,
                            item.ProductId,
                            null,
                            this)?.Id
                        : null) as StockBatch;
                // An expired pick is refused with a warning, and focus goes back to Batch.
                if (selected != null)
                {
                    var seriesErr = ObtaVex.Services.ExpiryDateService.GetExpiredBatchSelectionError(selected, null);
                    if (seriesErr != null)
                    {
                        MessageBox.Show(seriesErr, "Expired Batch",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        FocusGridCell(rowIdx, "Batch");
                        return;
                    }

                    item.BatchNo = selected.BatchNo;
                    item.ExpiryDate = selected.ExpiryDate;
                    item.Mrp = selected.MRP;
                    ApplyWholesaleRates(item, null, selected);

                    // NPR is used when positive, otherwise EPR: with an NPR of 0 and an EPR of
                    // 42.5, the line gets 42.5.
                    item.NetPurchaseRate = selected.NPR > 0 ? selected.NPR : selected.EPR;
                    RefreshFooterSummary();
                    FocusGridCell(rowIdx, "Qty");
                }
                else
                {
                    // Cancelling keeps focus on the Batch cell.
                    FocusGridCell(rowIdx, "Batch");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
                // The history host's product-pick flag is cleared whether the pick succeeded, was
                // cancelled or failed.
                _historyHost?.ClearProductPickFlag();
            }
        }

        private bool TryApplyTypedBatchToRow(int rowIdx, SalesChallanItemViewModel item)
        {
            // No product or no batch text means nothing to apply.
            if (item.ProductId <= 0 || string.IsNullOrWhiteSpace(item.BatchNo))
                return false;

            var batch = TransactionEntryBatchHelper.FindStockBatch(_databaseManager, item.ProductId, item.BatchNo);
            // A missing batch is created only when negative billing is on and no creation is
            // already running. _isCreatingBatch also stops the deferred Batch check from starting
            // a second creation.
            if (batch == null && StockBillingSettings.AllowNegativeBillingQty && !_isCreatingBatch)
            {
                try
                {
                    _isCreatingBatch = true;
                    batch = TransactionEntryBatchHelper.CreateMissingSalesBatch(
                        _databaseManager,
                        item.ProductId,
                        item.BatchNo,
                        this);
                }
                finally
                {
                    _isCreatingBatch = false;
                }
            }
            if (batch == null)
                return false;

            // An expired batch gives a warning, focus on Batch and a false result, so callers do
            // not move on to Qty.
            var seriesErr = ObtaVex.Services.ExpiryDateService.GetExpiredBatchSelectionError(batch, null);
            if (seriesErr != null)
            {
                MessageBox.Show(seriesErr, "Expired Batch",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                FocusGridCell(rowIdx, "Batch");
                return false;
            }

            ApplyBatchToRow(item, batch);
            return true;
        }

        private void ApplyBatchToRow(SalesChallanItemViewModel item, StockBatch batch)
        {
            // Copies the same fields as a pick in batch help: batch number, expiry, MRP, the rates
            // from the batch, and NPR with EPR as the fallback.
            item.BatchNo = batch.BatchNo;
            item.ExpiryDate = batch.ExpiryDate;
            item.Mrp = batch.MRP;
            ApplyWholesaleRates(item, null, batch);
            item.NetPurchaseRate = batch.NPR > 0 ? batch.NPR : batch.EPR;
            RefreshFooterSummary();
        }
        private void ShowPartyHelp()
        {
            // Party help shares the guard flag with the other helps, so only one help window can
            // be open at a time.
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var themeSvc = new ThemeService();
                using var selCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(selCtx, themeSvc);
                var includePartyBalanceFilter = new List<QuickFilterDef>
                {
                    new()
                    {
                        Label = "With Balance",
                        IsDefaultOn = false,
                        FilterFunc = item =>
                        {
                            if (item is Party p)
                                return p.ClosingBalance != 0;
                            var prop = item.GetType().GetProperty("ClosingBalance");
                            if (prop == null)
                                return true;
                            var val = prop.GetValue(item);
                            return val != null && Convert.ToDecimal(val) != 0;
                        }
                    }
                };
                // The help starts from the combo's current party id or its typed text.
                int? prevSelectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                var selected = selectionService.ShowEntityHelp<Party>(
                    "Select Party",
                    q => PartyListQueryHelper.BuildHelpQuery(q, true),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, prevSelectedId),
                    prevSelectedId,
                    "Party",
                    includePartyBalanceFilter,
                    "Party",
                    null,
                    "2000",
                    null,
                    null,
                    PartyListQueryHelper.HelpIncludes);
                if (selected != null)
                {
                    // A pick sets the combo, recomputes the due date and advances to the next
                    // header field, or to the grid after the last field.
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
                    TransactionEntryUiHelper.UpdateDueDateFromParty(ChallanDateText, DueDateText, selected.Id, Master);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Party selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private void ShowSalesmanHelp()
        {
            // Salesman help lists active salesmen by name and starts from the current selection.
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var themeSvc = new ThemeService();
                using var selCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(selCtx, themeSvc);
                int? prevSelectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(SalesmanCombo);
                var selected = selectionService.ShowEntityHelp<Salesman>(
                    "Select Salesman",
                    q => q.Where(s => s.IsActive).OrderBy(s => s.Name),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        SalesmanCombo.Text,
                        prevSelectedId),
                    prevSelectedId,
                    "Salesman",
                    null,
                    "Salesman",
                    null,
                    null,
                    null,
                    null,
                    Array.Empty<string>());
                if (selected != null)
                {
                    // A pick sets the combo and advances focus the same way party help does.
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, selected.Id, selected.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        SalesmanCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Salesman selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }
        private void AddNewItemRow()
        {
            // Appends a blank line numbered Count+1 and subscribes it to recalculation. Adding it
            // raises CollectionChanged, which also recalculates and renumbers.
            if (_itemViewModels == null) return;
            var newItem = new SalesChallanItemViewModel(_databaseManager) { SerialNo = _itemViewModels.Count + 1 };
            newItem.PropertyChanged += (s, e) => RecalculateTotals();
            _itemViewModels.Add(newItem);
        }

        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            // The new row is the last one; product help for it also pads rows if needed.
            var newRow = (_itemViewModels?.Count ?? 1) - 1;
            ShowProductHelpForRow(newRow);
        }

        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;

            // Deletes the remembered row, falling back to the selected row and then the last row.
            int idx = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex);
            if (idx < 0)
                idx = ItemsGrid.SelectedIndex;
            if (idx < 0 && _itemViewModels.Count > 0)
                idx = _itemViewModels.Count - 1;
            if (idx < 0 || idx >= _itemViewModels.Count)
                return;

            // Removing a row raises CollectionChanged, and the explicit renumber, refresh and
            // recalculation below run as well.
            _itemViewModels.RemoveAt(idx);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            // With no rows left, the remembered row resets to 0 and focus is restored to row 0 of
            // the empty grid.
            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                ObtaVex.Services.TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            // Focus goes to the row now at the same index, or to the new last row. Deleting index
            // 4 of 5 rows leaves 4 rows and focuses index 3; deleting index 1 focuses the row that
            // moved up into index 1.
            _lastItemsGridRowIndex = Math.Min(idx, _itemViewModels.Count - 1);
            ObtaVex.Services.TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            DeleteCurrentRow();
        }

        #endregion

        #region Totals Calculation

        private void RecalculateTotals()
        {
            // Sums the lines into gross, discount and GST totals, works out whether the party is
            // inter-state, and lets the levy footer helper compute the footer figures. It runs on
            // every line property change, so it stays light, and the heavier summary refresh is
            // only scheduled.
            if (_itemViewModels == null) return;

            decimal grossTotal = 0, totalDiscount = 0, totalTaxable = 0, totalIgst = 0;

            // Only lines with a product count. For qty 10 at rate 5, gross is 50. If the discount
            // service returns a taxable amount of 45, the discount is 5, and at 12% GST the line
            // adds 5.4.
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                var qty = item.Qty;
                var baseAmt = qty * item.Rate;
                var taxable = TransactionDiscountService.CalculateTaxableAmount(
                    qty, item.Rate, item.Discount3, item.Discount1, item.Discount2, item.Discount4);
                var disc = baseAmt - taxable;

                grossTotal += baseAmt;
                totalDiscount += disc;
                // All GST is summed as one figure whatever the state; the inter-state flag is
                // passed to the footer helper separately.
                totalIgst += taxable * (item.GSTRate / 100);
            }

            // The party comes from the combo, then from the loaded challan, then 0. With 0 the
            // bill counts as local, and no database lookup is made.
            int partyIdForLevy = (PartyCombo.SelectedValue as int?) ?? _salesChallan?.PartyId ?? 0;
            bool isInterState = false;
            if (partyIdForLevy > 0)
            {
                using var levyCtx = Master();
                // The inter-state decision compares the party with the active firm's GSTIN.
                var firmGst = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
                isInterState = TransactionLevyFooterHelper.DetermineInterState(levyCtx, partyIdForLevy, firmGst);
            }

            // The levy footer helper combines the line totals with the levy lines and types to
            // produce the subtotal, taxable amount, GST, rounding and net total.
            var footer = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                grossTotal,
                totalDiscount,
                totalIgst,
                isInterState,
                LevyDocumentScope.Sales);

            SubTotalText.Text = footer.SubTotal.ToString("N2");
            TotalDiscountText.Text = footer.TotalDiscount.ToString("N2");
            TaxableText.Text = footer.TaxableAmount.ToString("N2");
            GstText.Text = footer.TotalGst.ToString("N2");
            RoundOffText.Text = footer.RoundingAmount.ToString("N2");
            NetTotalText.Text = footer.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = footer.NetTotal.ToString("N0");

            // The item counts include only lines with a product, replacing the count
            // UpdateSerialNumbers set.
            var items = _itemViewModels.Count(i => i.ProductId > 0);
            ItemCountText.Text = $"Items: {items}";
            HeaderItemCountText.Text = items.ToString();
            GstTypeText.Text = isInterState ? "Inter-State" : "Local";
            // The result and the inter-state flag are kept for the bill summary and the line
            // summary.
            _lastFooterResult = footer;
            _lastIsInterState = isInterState;
            // The summary and posting preview refresh are handed to the recalculation helper,
            // which schedules them on the dispatcher instead of running them now.
            _recalcHelper.ScheduleHeavyFollowUp(
                Dispatcher,
                () =>
                {
                    RefreshFooterSummary();
                    RefreshAccountPostingPreviewAsync();
                });
        }

        private async Task RefreshAccountPostingPreviewAsync() => await Task.CompletedTask;

        #endregion

        #region Save / Print / Close

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A second save request while one is running is ignored, for example a repeated F10.
            if (_isSaving) return;
            try
            {
                _isSaving = true;
                if (await ExecuteSaveAsync())
                {
                    // After a successful save, the entry is clean and its stored draft is cleared
                    // before the post-save helper runs.
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    // The post-save helper receives the list refresh, close and reset-for-new
                    // callbacks, plus whether printing was requested.
                    var actions = new ObtaVex.Services.TransactionEntryPostSaveActions
                    {
                        ScreenKey = "SalesChallan",
                        DocumentId = _currentDocumentId,
                        SuccessMessage = "Sales challan saved successfully.",
                        OnListRefresh = _onSaveCallback,
                        OnClose = CloseChildWindow,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                    };
                    ObtaVex.Services.TransactionEntryPostSaveHelper.AfterSuccessfulSave(actions);
                }
            }
            catch (Exception ex)
            {
                // The inner exception's message is shown when there is one, otherwise the outer
                // message.
                var msg = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show($"Error: {msg}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isSaving = false; }
        }

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing needs a saved, unchanged challan. EnsureDocumentSavedForActionAsync offers
            // to save, and declining cancels the print.
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;

            ObtaVex.Services.TransactionEntryPostSaveHelper.TryPrintDocument(
                TransactionEntryDraftScreenKeys.SalesChallan,
                _currentDocumentId,
                print: null,
                showMessages: true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Preview has the same save requirement as print.
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;

            ObtaVex.Services.TransactionEntryPostSaveHelper.TryPreviewDocument(
                ObtaVex.Services.TransactionEntryScreenRegistry.SalesChallan,
                _currentDocumentId,
                null,
                true,
                this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            // Export has the same save requirement as print.
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;

            var result = App.Services.GetRequiredService<ObtaVex.Services.TransactionBillExportService>()
                .ExportWithDialog(TransactionEntryDraftScreenKeys.SalesChallan, _currentDocumentId);
            // A cancelled export reports "Export cancelled.", which is not shown as a warning.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A challan that was never saved has nothing to reload.
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show(
                    "Nothing to refresh for a new unsaved challan.",
                    "Refresh",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Reloading discards screen edits, so the same confirmation used when closing must
            // accept first.
            if (!ObtaVex.Services.TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            _entryDirty = false;

            try
            {
                using var year = Year();
                // The challan is read again with its items, so all lines come from the database.
                var challan = year.SalesChallans
                    .Include(c => c.Items)
                    .FirstOrDefault(c => c.Id == _currentDocumentId);
                if (challan == null)
                {
                    MessageBox.Show("Sales challan not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Dirty tracking is suppressed during the reload, so rebinding does not count as
                // editing.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromChallan(challan);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (Exception ex)
            {
                // Tracking is switched back on even when the reload fails.
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            // A saved, unchanged challan needs no save and returns true immediately.
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            var answer = MessageBox.Show(
                $"Save the challan before {actionName}?",
                "Save required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
                return false;

            // If a save is already running, the action is refused instead of starting a second
            // save.
            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                    return false;

                _entryDirty = false;
                // After a successful save, the list callback runs. True is returned only when a
                // document id now exists.
                _onSaveCallback?.Invoke();
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.InnerException?.Message ?? ex.Message,
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        private void ResetForNewEntry()
        {
            // Clears the screen for the next challan after a save. Dirty tracking is suppressed
            // throughout, so the reset is not taken for user editing.
            ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck,
                TransactionEntryDraftScreenKeys.SalesChallan);
            _suppressDirtyTracking = true;
            _isEditMode = false;
            // Id 0 makes the next save an insert, and edit mode off lets series changes regenerate
            // the number.
            _currentDocumentId = 0;
            PartyCombo.SelectedValue = null;
            DispatchThroughCombo.Text = string.Empty;
            TransportCombo.Text = string.Empty;
            SalesmanCombo.SelectedValue = null;
            OrderNoText.Text = string.Empty;
            OrderDateText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            BillTypeCombo.SelectedItem = BillType.Credit;
            _shipToHost?.Clear(sameAsBill: true, keepCheckbox: false);

            // Today's date is clamped to 31 March of the active year's EndYear, the same rule used
            // for a new challan.
            var date = DateTime.Today;
            var year = GetActiveYearInfo();
            var endDate = year != null ? new DateTime(year.EndYear, 3, 31) : date;
            ChallanDateText.Text = ObtaVex.Services.DateEntryService.ToDisplayString(date <= endDate ? date : endDate);
            GenerateChallanNumber();
            // The existing collection is cleared and reused, so its CollectionChanged handler
            // stays attached, and one blank line is added.
            _itemViewModels?.Clear();
            _itemViewModels?.Add(new SalesChallanItemViewModel(_databaseManager));
            // Levy lines are kept, but their amounts are set to zero.
            foreach (var line in _levyLines)
                line.Amount = 0;
            RecalculateTotals();
            UpdatePartyInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        private void ReloadFromChallan(SalesChallan challan)
        {
            // Rebinds the header from the freshly loaded challan and rebuilds the lines.
            ChallanNoText.Text = challan.ChallanNo;
            ChallanDateText.Text = ObtaVex.Services.DateEntryService.ToDisplayString(challan.ChallanDate);

            using (var ctx = Master())
            {
                // The party combo is set through the helper using the stored party id.
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, challan.PartyId);
                if (challan.SalesmanId is > 0)
                {
                    var salesman = ctx.Salesmen.AsNoTracking()
                        .Where(s => s.Id == challan.SalesmanId)
                        .Select(s => new { s.Id, s.Name })
                        .FirstOrDefault();
                    if (salesman != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesman.Id, salesman.Name);
                }
                else
                {
                    SalesmanCombo.ItemsSource = null;
                    SalesmanCombo.SelectedValue = null;
                    SalesmanCombo.Text = string.Empty;
                }
            }

            BillTypeCombo.SelectedItem = challan.BillType == default ? BillType.Credit : challan.BillType;
            DispatchThroughCombo.Text = challan.DispatchThrough ?? "";
            TransportCombo.Text = challan.Transport ?? "";
            // The order number and date are always cleared on reload.
            OrderNoText.Text = "";
            OrderDateText.Text = "";
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, challan.DocumentSeriesId, isEditMode: true);
            RemarksText.Text = challan.Remarks ?? "";

            // The collection is cleared and refilled in place, so its CollectionChanged handler
            // stays attached. Lines are numbered from 1.
            _itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                int index = 0;
                foreach (var item in challan.Items ?? new List<SalesChallanItem>())
                    _itemViewModels.Add(new SalesChallanItemViewModel(item, _databaseManager) { SerialNo = ++index });
                // A challan with no items still gets one blank line, so the grid always has a row
                // to edit.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new SalesChallanItemViewModel(_databaseManager));
            }

            RecalculateTotals();
            UpdatePartyInfoDisplay();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TryCloseEntry();
        }

        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving a date box rewrites a date that parses in display format. Empty or
            // unparseable text is left as typed.
            if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text))
                return;
            if (ObtaVex.Services.DateEntryService.TryParse(tb.Text, out var date, out var formatted))
                tb.Text = formatted;
        }

        private async Task<bool> ExecuteSaveAsync()
        {
            // Checks run in order and stop at the first failure: read-only mode, challan date
            // within the active year, a party, at least one line, known batches, minus quantities
            // and expired batches. A read-only screen returns false without any message.
            if (_loadReadOnly) return false;
            if (!TransactionEntryUiHelper.TryValidateInvoiceDate(
                    ChallanDateText,
                    (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(
                        date,
                        field,
                        GetActiveYearInfo()),
                    out var challanDate,
                    "Challan Date"))
            {
                return false;
            }

            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Select a party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }

            int partyId = (int)PartyCombo.SelectedValue;
            bool allowMinusQty = StockBillingSettings.AllowMinusQtyOnSales;
            // Lines without a product, or with neither a quantity nor a free quantity, are dropped
            // silently instead of being rejected.
            var validItems = _itemViewModels?
                .Where(i => i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty))
                .ToList();

            if (validItems == null || validItems.Count == 0)
            {
                MessageBox.Show("Add at least one item.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Every kept line must name a batch that exists for its product.
            var batchError = TransactionEntryBatchHelper.GetFirstMissingOrUnknownBatchError(
                _databaseManager,
                validItems.Select(i => (i.ProductName, i.ProductId, i.BatchNo)));
            if (batchError != null)
            {
                // The dialog title depends on the error text: a message containing "does not
                // exist" is titled Invalid Batch.
                MessageBox.Show(batchError, batchError.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                        ? "Invalid Batch"
                        : "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Negative quantities or free quantities are refused unless the billing setting allows
            // them.
            if (!allowMinusQty && validItems.Any(i => i.Qty < 0 || i.FreeQty < 0))
            {
                MessageBox.Show(
                    "Minus Qty/Free on sales is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Expiry is checked against the challan date, not against today.
            var expiredError = ObtaVex.Services.ExpiryDateService.GetFirstExpiredSalesBillingError(
                validItems.Select(i => (i.ProductName, i.BatchNo, (DateTime?)i.ExpiryDate)),
                challanDate);
            if (expiredError != null)
            {
                MessageBox.Show(expiredError, "Expired Item", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Totals are recalculated once more, so the footer matches the lines being saved.
            RecalculateTotals();
            var dto = BuildSalesChallanDto(challanDate, partyId, validItems);

            SalesChallan saved;
            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                // On update, a typed number other than "(Auto)" is kept. Otherwise the loaded
                // challan's number is used, and failing that the box text.
                dto.ChallanNo = !string.IsNullOrWhiteSpace(ChallanNoText.Text) && ChallanNoText.Text != "(Auto)"
                    ? ChallanNoText.Text.Trim()
                    : _salesChallan?.ChallanNo ?? ChallanNoText.Text.Trim();
                saved = await _transactionEngine.UpdateSalesChallan(dto);
            }
            else
            {
                saved = await _transactionEngine.SaveSalesChallan(dto);
                // A new challan shows the number that comes back on the saved row.
                ChallanNoText.Text = saved.ChallanNo;
            }

            _currentDocumentId = saved.Id;
            // After a save, the document id and edit mode follow the saved row, so the next save
            // becomes an update.
            _isEditMode = saved.Id > 0;
            return true;
        }

        private SalesChallanDto BuildSalesChallanDto(
            DateTime challanDate,
            int partyId,
            List<SalesChallanItemViewModel> validItems)
        {
            // All product rows for the lines are loaded in one query and kept in a dictionary by
            // id.
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            using var master = Master();
            var products = master.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionary(p => p.Id);
            // The due date is read from the box; the success flag of the parse is not checked.
            ObtaVex.Services.DateEntryService.TryParseOptional(DueDateText.Text, out var dueDate, out _);

            return new SalesChallanDto
            {
                ChallanDate = challanDate,
                PartyId = partyId,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Transport = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
                DispatchThrough = string.IsNullOrWhiteSpace(DispatchThroughCombo.Text) ? null : DispatchThroughCombo.Text.Trim(),
                BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit,
                DueDate = dueDate,
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                ShipToPartyId = _shipToHost?.ResolvePartyId(partyId),
                ShipToName = _shipToHost?.ResolveName(),
                ShipToAddress = _shipToHost?.ResolveAddress(),
                ShipToGstin = _shipToHost?.ResolveGstin(),
                ShipToPlace = _shipToHost?.ResolvePlace(),
                Items = validItems.Select(itemVm =>
                {
                    products.TryGetValue(itemVm.ProductId, out var p);
                    // Product master values take priority for MRP, the purchase rates and sale
                    // rates 2–4, and the line's values are used when the product is missing.
                    // SaleRate1 prefers the line's value when positive, then the product's, then
                    // the line rate: a line with 0 and a product with 100 sends 100.
                    return new SalesChallanItemDto
                    {
                        ProductId = itemVm.ProductId,
                        BatchNo = string.IsNullOrWhiteSpace(itemVm.BatchNo) ? null : itemVm.BatchNo.Trim(),
                        ExpiryDate = itemVm.ExpiryDate,
                        Qty = itemVm.Qty,
                        FreeQty = itemVm.FreeQty,
                        ConversionFactor =
                            ProductUnitConversionService.NormalizeFactor(itemVm.ConversionFactor),
                        Rate = itemVm.Rate,
                        Discount1 = itemVm.Discount1,
                        Discount2 = itemVm.Discount2,
                        Discount3 = itemVm.Discount3,
                        Discount4 = itemVm.Discount4,
                        GSTRate = itemVm.GSTRate,
                        Mrp = p?.Mrp ?? itemVm.Mrp,
                        PurchaseRate = p?.PurchaseRate ?? 0,
                        EffectivePurchaseRate = p?.EffectivePurchaseRate ?? 0,
                        NetPurchaseRate = p?.NetPurchaseRate ?? itemVm.NetPurchaseRate,
                        SaleRate1 = itemVm.SaleRate1 > 0 ? itemVm.SaleRate1 : p?.SaleRate1 ?? itemVm.Rate,
                        Ptr = itemVm.Ptr,
                        SaleRate2 = p?.SaleRate2 ?? 0,
                        SaleRate3 = p?.SaleRate3 ?? 0,
                        SaleRate4 = p?.SaleRate4 ?? 0,
                        SchemeQty = itemVm.GivenSchemeSaleQty,
                        SchemeFreeQty = itemVm.GivenSchemeFreeQty,
                        SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                        IsSchemeClaim = itemVm.IsSchemeClaim,
                        SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                        ClaimFreeQty = itemVm.ClaimFreeQty,
                        SchemeDespatchFreeQty = itemVm.SchemeDespatchFreeQty,
                    };
                }).ToList()
            };
        }

        public void OpenAccountPostings()
        {
            // The document id is the current id, then the loaded challan's id, then 0. The number
            // prefers the loaded challan's number to the box text.
            int documentId = _currentDocumentId > 0 ? _currentDocumentId : _salesChallan?.Id ?? 0;
            string? documentNo = _salesChallan?.ChallanNo ?? ChallanNoText.Text?.Trim();
            // A net total text that does not parse falls back to the loaded challan's stored
            // total, or 0.
            if (!decimal.TryParse(NetTotalText.Text, out var net))
                net = _salesChallan?.NetTotal ?? 0;
            TransactionAccountPostingLauncher.TryOpenForDocument(
                DocumentType.SalesChallan,
                documentId,
                documentNo,
                net,
                isPurchaseBill: false,
                context: this);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Screen-wide keys are tried in order: account postings, Alt+digit row jump,
            // Alt+letter focus, the party-order panel, shortcut help, F10, print or preview, F6,
            // Escape, F1 and F4 outside the grid, Ctrl+Insert and Ctrl+D. PreviewKeyDown tunnels,
            // so this handler runs before the grid's own.
            if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
                return;

            // Alt+digit jumps to that line's Product cell without opening helps.
            if (_itemViewModels != null
                && TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                    e,
                    _itemViewModels.Count,
                    row => ActivateItemRow(row, openHelps: false, columnHeader: "Product")))
                return;

            if (_altFocusShortcuts != null
                && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
                return;

            // The party-order panel gets the key before the remaining shortcuts.
            if (_partyProductOrderHost?.HandlePreviewKeyDown(e) == true)
                return;

            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }
            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                // F10 saves but does not return, so the print or preview check below still sees
                // the key.
                Save_Click(sender, new RoutedEventArgs());
            }

            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                    e,
                    () => Print_Click(sender, new RoutedEventArgs()),
                    () => Preview_Click(sender, new RoutedEventArgs())))
            {
                return;
            }

            if (e.Key == Key.F6)
            {
                e.Handled = true;
                // F6 shows or hides the history panel.
                _historyHost?.TogglePanel();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }

            if (e.Key == Key.F1)
            {
                // F1 inside the grid is left for the grid's own handler.
                if (!ItemsGrid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    if (Keyboard.FocusedElement is UIElement focused)
                        OpenHelpForFocusedField(focused);
                    return;
                }
            }

            // From the header, F4 goes to the last editable cell of the last line, with
            // AddNewItemRow available to the helper. From elsewhere, it returns to the remembered
            // row's Batch cell.
            if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (IsFocusInHeaderArea() && _itemViewModels != null)
                    TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                        _itemViewModels,
                        _editableGridColumns,
                        FocusGridCell,
                        AddNewItemRow);
                else
                    ReturnToItemsGrid("Batch");
                return;
            }

            if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }

            if (KeyboardService.IsKey(e, Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Saves on F10 only if no earlier handler has marked the key handled, so the Preview
            // handler's save is not repeated.
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
                return;
            }
        }

        private bool IsAnyComboBoxDropdownOpen()
        {
            // True while any header combo has its dropdown open.
            if (PartyCombo.IsDropDownOpen) return true;
            if (SeriesCombo.IsDropDownOpen) return true;
            if (DispatchThroughCombo.IsDropDownOpen) return true;
            if (TransportCombo.IsDropDownOpen) return true;
            if (SalesmanCombo.IsDropDownOpen) return true;
            return false;
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // In edit mode the stored number stays. Only a new entry gets a fresh number when the
            // series changes.
            if (!_isEditMode) GenerateChallanNumber();
        }

        private void GenerateChallanNumber()
        {
            try
            {
                var docNumberService = new DocumentNumberService(_databaseManager);
                int? seriesId = SeriesCombo.SelectedValue as int?;
                // Shows the next number that PeekNextNumber returns for the selected series, or
                // for no series when none is selected.
                ChallanNoText.Text = docNumberService.PeekNextNumber(DocumentType.SalesChallan, seriesId);
            }
            catch { ChallanNoText.Text = "(Auto)"; }
        }

        private void CloseChildWindow()
        {
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        private bool IsGridCellEditing()
        {
            // True only while the grid has focus and the current cell's container is in edit mode.
            // If the cell lookup throws, the cell counts as not editing.
            if (!ItemsGrid.IsKeyboardFocusWithin)
                return false;

            var cell = ItemsGrid.CurrentCell;
            if (cell.Item == null || cell.Column == null)
                return false;

            try
            {
                return cell.Column.GetCellContent(cell.Item)?.Parent is DataGridCell dataCell && dataCell.IsEditing;
            }
            catch
            {
                return false;
            }
        }

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        private bool IsFocusInItemsGrid()
        {
            return TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);
        }

        private void HandleEscapeKey()
        {
            // The exit helper receives whether focus is in the grid or the footer, plus three
            // actions: leave the grid for the footer, go to the first header field, or try to
            // close.
            TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(),
                IsFocusInFooterArea(),
                ExitItemsGridToFooter,
                FocusFirstHeaderField,
                TryCloseEntry);
        }

        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null)
            {
                var items = _itemViewModels;
                // For a row with neither a quantity nor a free quantity, the helper may keep focus
                // in the grid on the Product cell. In that case nothing else happens here.
                if (TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                        ItemsGrid,
                        row => row >= 0 && row < items.Count && !StockBillingSettings.HasLineQtyOrFree(items[row].Qty, items[row].FreeQty),
                        FocusGridCell))
                    return;
            }

            try
            {
                // Open edits are cancelled, so leaving the grid does not commit half-typed values.
                // Errors from cancelling are ignored.
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch
            {
            }

            if (_itemViewModels != null)
            {
                // An empty current row may be removed. If it is, rows are renumbered, then totals,
                // grid and order panel are refreshed.
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(
                    ItemsGrid,
                    _itemViewModels,
                    ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty),
                    UpdateSerialNumbers,
                    () =>
                    {
                        RecalculateTotals();
                        SafeRefreshGrid();
                        _partyProductOrderHost?.OnItemsChanged();
                    });
            }

            ClearItemsGridSelection();
            // Focus moves on to the first levy amount, or to Save.
            FocusAfterItemsGrid();
        }

        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            // Ctrl+H or Alt+H opens shortcut help. With Alt held, WPF reports the letter as
            // Key.System, and the real key is in SystemKey.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
                return true;

            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return false;

            var key = e.Key == Key.System
                ? e.SystemKey
                : e.Key;

            return key == Key.H;
        }

        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            var window = new TransactionEntryShortcutsWindow("Sales Challan", owner);
            // The shortcut window is modal and owned by this control's window.
            window.ShowDialog();
        }

        #endregion

        #region New Buttons

        private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pending Challans - Coming Soon", "Challan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pending Orders - Coming Soon", "Order", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnOutstanding_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Outstanding - Coming Soon", "Outstanding", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnLedger_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Ledger - Coming Soon", "Ledger", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private async void BtnConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            // Conversion needs the challan on screen to be saved; the one this screen was opened
            // with must not have been converted already when opened.
            if (_currentDocumentId <= 0 ||
                _salesChallan?.Id == _currentDocumentId && _salesChallan.Status == ChallanStatus.Converted)
            {
                MessageBox.Show("Save the challan first and ensure it has pending quantity to convert.",
                    "Convert to Bill", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // A one-item list holding the current challan is converted. The resulting invoice
                // opens in its own screen, which receives this screen's close callback. Errors are
                // shown as a warning.
                var conversionService = App.Services.GetRequiredService<IDocumentConversionService>();
                var invoice = await conversionService.ConvertChallansToSalesInvoice(
                    new() { _currentDocumentId });
                ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(
                    invoice,
                    _onCloseCallback);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Convert to Bill",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion
    }
}
