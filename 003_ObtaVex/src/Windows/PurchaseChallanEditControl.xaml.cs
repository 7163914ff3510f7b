/*
 * Runs the purchase challan entry screen, a WPF user control whose product lines live in an
 * observable collection of view models bound to ItemsGrid. The constructor loads header lookups,
 * applies screen settings, binds an existing challan or a blank one and builds the line grid;
 * UserControl_Loaded then applies layout, wires keyboard navigation, history and dirty tracking,
 * and starts draft support. Any change to a line, levy line or party runs RecalculateTotals, which
 * sends line sums to TransactionLevyFooterHelper and writes the returned figures to the footer and
 * header. Saving validates the date, supplier and lines, builds a PurchaseChallanDto for the
 * transaction engine and keeps the returned number and id. _isHelpWindowOpen keeps at most one
 * picker window open at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class PurchaseChallanEditControl : UserControl, ITransactionPostingSource
    {
        /// <summary>
        /// The challan given to the constructor, kept as it was at open time; code that falls back
        /// to it for the number, party or net total sees those original values even after a save or
        /// refresh.
        /// </summary>
        private readonly PurchaseChallan? _purchaseChallan;
        private readonly IDatabaseManager _databaseManager;
        /// <summary>
        /// True for an existing or read-only challan; while it is false, changing the series
        /// previews a new number. A save that returns an id and Refresh set it to true;
        /// ResetForNewEntry sets it to false.
        /// </summary>
        private bool _isEditMode;
        private readonly bool _loadReadOnly;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Lines bound to ItemsGrid; rows with ProductId 0 are blank entry rows, and every total,
        /// count, summary and save filter skips them.
        /// </summary>
        private ObservableCollection<PurchaseChallanItemViewModel>? _itemViewModels;
        private readonly PurchaseBatchSuggest _batchSuggest = new();
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();
        /// <summary>
        /// 0 for an unsaved challan. ExecuteSaveAsync sets it to the saved id and ResetForNewEntry
        /// returns it to 0; print, preview, export and refresh treat 0 as not yet saved.
        /// </summary>
        private int _currentDocumentId;
        private List<string> _transportHistory = new();
        /// <summary>
        /// Column keys that Enter and Tab walk through in the grid; ApplyEntrySettings replaces
        /// this list with keys rebuilt from the grid settings, with a shorter list used when none
        /// come back.
        /// </summary>
        private string[] _editableGridColumns =
        [
            "Batch", "Expiry", "Qty", "Free", "Rate",
            "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%", "MRP", "Sale Rate"
        ];
        /// <summary>
        /// Starts true so the field values set by the constructor do not count as edits;
        /// UserControl_Loaded clears it once loading is done.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        private readonly ThemeService _helpThemeService = new();
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();

        /// <summary>
        /// Each callback can come from either of two parameters; the first of a pair wins when both
        /// are given, onSaveCallback over onSaved and onCloseCallback over onClose.
        /// </summary>
        public PurchaseChallanEditControl(PurchaseChallan purchaseChallan, IDatabaseManager databaseManager, bool isEditMode = false, Action? onSaveCallback = null, Action? onCloseCallback = null,
            bool loadReadOnly = false, Action? onSaved = null, Action? onClose = null)
        {
            InitializeComponent();
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseChallan");
            _purchaseChallan = purchaseChallan;
            // A null database manager fails at once, since nearly every method below opens a
            // context through it.
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            // Opening read-only forces edit mode, so the stored challan number is shown and
            // changing the series does not preview a new one.
            _isEditMode = isEditMode || loadReadOnly;
            _currentDocumentId = purchaseChallan?.Id ?? 0;
            _onSaveCallback = onSaveCallback ?? onSaved;
            _onCloseCallback = onCloseCallback ?? onClose;
            // Opened read-only (Party Status drill-down): Save is hidden and ExecuteSaveAsync refuses.
            _loadReadOnly = loadReadOnly;
            EditToolbar.ShowSave = !loadReadOnly;
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();

            // Lookups come first because BindChallanToControls selects from the series list built
            // here, and SetupItemsGrid's recalculation reads the party that binding selects.
            LoadHeaderLookups();
            ApplyEntrySettings();

            BindChallanToControls();
            SetupItemsGrid();
        }

        /// <summary>
        /// Each call opens a new context, and callers dispose it with using.
        /// </summary>
        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();

        /// <summary>
        /// Picker windows get their own context from the factory instead of one from the database
        /// manager.
        /// </summary>
        private MasterDbContext CreateSelectionContext() =>
            MasterDbContextFactory.Create();

        /// <summary>
        /// Prefers the year flagged active and falls back to the first year listed; returns null
        /// when no years are listed.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        /// <summary>
        /// Applies this screen's saved field settings: hidden header fields and their labels
        /// collapse, group panels collapse when all their fields are hidden, tab order follows the
        /// settings, and footer and grid settings are applied. A key with no setting counts as
        /// visible. It runs in the constructor and again on load, and it is also given to
        /// TransactionEntryLiveSettings as its callback.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("PurchaseChallan");
            SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, IsHeaderFieldVisible(settings, "BillType"));
            SetHeaderFieldVisible(DueDateLabel, DueDateText, IsHeaderFieldVisible(settings, "DueDate"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, ChallanDateText,
                IsHeaderFieldVisible(settings, "Date"));

            // The bill panel stays visible while either the bill type or the due date is shown.
            BillPanel.Visibility = IsHeaderFieldVisible(settings, "BillType") || IsHeaderFieldVisible(settings, "DueDate")
                ? Visibility.Visible
                : Visibility.Collapsed;

            var partyBillNoVisible = IsHeaderFieldVisible(settings, "PartyBillNo");
            var partyBillDateVisible = IsHeaderFieldVisible(settings, "PartyBillDate");
            // The party bill number label stays visible while either party bill field is shown, so
            // a date shown alone still has its caption.
            var otherPanelVisible = IsHeaderFieldVisible(settings, "PartyBillNo") ||
                                    IsHeaderFieldVisible(settings, "PartyBillDate");
            PartyBillNoLabel.Visibility = otherPanelVisible ? Visibility.Visible : Visibility.Collapsed;
            PartyBillNoText.Visibility = partyBillNoVisible ? Visibility.Visible : Visibility.Collapsed;
            PartyBillDateLabel.Visibility = partyBillDateVisible ? Visibility.Visible : Visibility.Collapsed;
            PartyBillDateText.Visibility = partyBillDateVisible ? Visibility.Visible : Visibility.Collapsed;

            var orderNoVisible = IsHeaderFieldVisible(settings, "OrderNo");
            var orderDateVisible = IsHeaderFieldVisible(settings, "OrderDate");
            OrderNoLabel.Visibility = orderNoVisible || orderDateVisible
                ? Visibility.Visible
                : Visibility.Collapsed;
            OrderNoText.Visibility = orderNoVisible ? Visibility.Visible : Visibility.Collapsed;
            OrderDateText.Visibility = orderDateVisible ? Visibility.Visible : Visibility.Collapsed;

            var transportVisible = IsHeaderFieldVisible(settings, "Transport");
            SetHeaderFieldVisible(TransportLabel, TransportCombo, transportVisible);
            OtherPanel.Visibility = transportVisible ? Visibility.Visible : Visibility.Collapsed;

            if (!IsHeaderFieldVisible(settings, "Remarks"))
            {
                RemarksLabel.Visibility = Visibility.Collapsed;
                RemarksPanel.Visibility = Visibility.Collapsed;
            }

            // Maps settings keys to this screen's controls; the number key "InvoiceNo" maps to the
            // challan number box. The map is kept in _headerFieldMap for tab order, F1 help and
            // header navigation.
            var fieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["InvoiceNo"] = ChallanNoText,
                ["Date"] = ChallanDateText,
                ["Party"] = PartyCombo,
                ["BillType"] = BillTypeCombo,
                ["DueDate"] = DueDateText,
                ["PartyBillNo"] = PartyBillNoText,
                ["PartyBillDate"] = PartyBillDateText,
                ["OrderNo"] = OrderNoText,
                ["OrderDate"] = OrderDateText,
                ["Transport"] = TransportCombo,
                ["Remarks"] = RemarksText,
            };
            TransactionEntryUiHelper.ApplyTabIndex(fieldMap, settings.HeaderFields);
            _headerFieldMap = fieldMap;
            _headerFieldSettings = settings.HeaderFields;
            TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
            // If there is no SummaryPanel setting, the summary panel stays visible.
            var summaryPanelVisible = settings.FooterFields.FirstOrDefault(f =>
                f.Key == "SummaryPanel")?.IsVisible ?? true;
            SummaryPanelBorder.Visibility =
                summaryPanelVisible ? Visibility.Visible : Visibility.Collapsed;
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid, "PurchaseChallan", EntryGridSettingsKey);
            // An empty rebuilt list would leave grid navigation with no columns to stop at, so a
            // default set of keys is used.
            if (_editableGridColumns.Length == 0)
            {
                _editableGridColumns =
                [
                    "Batch", "Expiry", "Qty", "Free", "Rate",
                    "Disc1%", "GST%", "MRP", "Sale Rate"
                ];
            }
        }

        /// <summary>
        /// Returns the setting's IsVisible flag, or true when the key has no setting at all.
        /// </summary>
        private static bool IsHeaderFieldVisible(TransactionEntrySettings settings, string key) =>
            settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

        private void SetupLevyFooter()
        {
            _levyLines.Clear();
            _levyTypes.Clear();
        }

        private void FilterLevyLinesBySettings()
        {
            var hiddenKeys = TransactionEntrySettingsService.GetSettings("PurchaseChallan").FooterFields
                .Where(f => !f.IsVisible && f.Key != "LevyGrid")
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            for (var i = _levyLines.Count - 1; i >= 0; i--)
            {
                if (hiddenKeys.Contains(_levyLines[i].LevyCode))
                {
                    _levyLines.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// After the shared editor hook runs, a GST% cell is kept out of edit mode on a levy line
        /// that is not GST applicable.
        /// </summary>
        private void LevyLinesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);

            if (e.Row.Item is not LevyLineViewModel vm)
            {
                return;
            }

            var column = e.Column.Header?.ToString() ?? string.Empty;
            if (column == "GST%" && !vm.GstApplicable)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only committed edits recalculate. Posting at Background priority lets the commit finish
        /// and the new amount reach the levy line before totals are computed.
        /// </summary>
        private void LevyLinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            Dispatcher.BeginInvoke(RecalculateTotals, DispatcherPriority.Background);
        }

        private void LevyLinesGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            LevyGridEditorHelper.OnPreparingCellForEdit(e);
        }

        /// <summary>
        /// The shared helper handles levy grid keys; when it moves past the grid, focus goes to the
        /// Save button.
        /// </summary>
        private void LevyLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            LevyGridEditorHelper.HandlePreviewKeyDown(
                LevyLinesGrid,
                e,
                Dispatcher,
                () => EditToolbar.FocusSave());
        }

        /// <summary>
        /// The levy grid takes focus only when it is visible, enabled, a tab stop and has at least
        /// one line.
        /// </summary>
        private bool IsLevyGridFocusable() =>
            LevyLinesGrid.Visibility == Visibility.Visible
            && LevyLinesGrid.IsEnabled
            && LevyLinesGrid.IsTabStop
            && _levyLines.Count > 0;

        /// <summary>
        /// Posted at Input priority so the grid finishes its own key handling first; it tries the
        /// first levy amount cell and falls back to Save when the levy grid cannot take focus or
        /// focusing fails.
        /// </summary>
        private void FocusAfterItemsGrid()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                {
                    return;
                }

                EditToolbar.FocusSave();
            }, DispatcherPriority.Input);
        }
        private void FocusLevyGrid() => FocusAfterItemsGrid();

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The year database schema is updated before any other code on this screen queries it.
            using (var yearContext = Year())
            {
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
            }

            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(LevyLinesGrid);
            LevyGridEditorHelper.ApplyEditingChrome(LevyLinesGrid);
            // Right-aligns the numeric and amount columns of the line grid.
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(
                ItemsGrid,
                ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "Disc Amt", "EPR", "NPR",
                "GST%", "GST Amt", "MRP", "Sale Rate", "WSL Margin %", "WSL Margin Amt", "RTL Margin %",
                "RTL Margin Amt", "Amount"]);
            // ??= keeps a single live settings subscription per load; UserControl_Unloaded
            // disposes it and sets it to null, so the next load creates a new one.
            _liveSettings ??= new TransactionEntryLiveSettings("PurchaseChallan", ApplyEntrySettings);
            // Applied again after the layout helpers above so the saved settings win over their
            // defaults, and so _headerFieldMap exists before keyboard wiring.
            ApplyEntrySettings();
            // Needs _headerFieldMap from ApplyEntrySettings and wires at most once per control,
            // whatever the number of loads.
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            // Remembers the row when the grid loses focus, so F4, Escape and Ctrl+D can find it
            // later.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            BringToFront();
            // Dirty tracking starts only here, after the constructor and the layout code above
            // have finished setting field values.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            // Draft support starts after dirty tracking, so its dirtiness lambda reflects real
            // edits only.
            InitDraftSupport();
            SetInitialFocus();
            // Subscribes to a static event; OnPurchaseEditUnloaded removes the handler so the
            // service does not keep this control alive.
            PurchaseMarginPreviewSettingsService.SettingsChanged += OnPurchaseMarginSettingsChanged;
            Unloaded += OnPurchaseEditUnloaded;
        }

        /// <summary>
        /// The handler is posted to this control's dispatcher, so it runs on the UI thread
        /// whichever thread raised the event; every line recomputes its margin preview and the
        /// footer summary follows.
        /// </summary>
        private void OnPurchaseMarginSettingsChanged()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (_itemViewModels == null)
                {
                    return;
                }

                foreach (var item in _itemViewModels)
                {
                    item.RefreshMarginPreview();
                }

                RefreshFooterSummary();
            }, DispatcherPriority.Background);
        }

        private void OnPurchaseEditUnloaded(object? sender, RoutedEventArgs e)
        {
            PurchaseMarginPreviewSettingsService.SettingsChanged -= OnPurchaseMarginSettingsChanged;
        }

        /// <summary>
        /// Change handlers call this; while suppressed, the dirty flag is left alone but the draft
        /// host is still told to schedule a save.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
            {
                _entryDirty = true;
            }

            NotifyDraftChanged();
        }

        /// <summary>
        /// Hooks header combos, text fields, the editable transport combo, the levy lines and the
        /// product lines to MarkEntryDirty; each hook checks _suppressDirtyTracking through the
        /// lambda when the change happens, not when it is wired.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                [PartyCombo, BillTypeCombo, SeriesCombo],
                [ChallanDateText, DueDateText, PartyBillNoText, PartyBillDateText, OrderNoText, OrderDateText, RemarksText]);

            TransactionEntryExitHelper.WireEditableComboDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                [TransportCombo]);

            TransactionEntryExitHelper.WireCollectionDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                _levyLines,
                _levyLines);
            TransactionEntryExitHelper.WireCollectionDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                _itemViewModels,
                _itemViewModels);
        }

        /// <summary>
        /// The entry closes only if TryAcceptClose agrees, given the dirty state and
        /// OnDraftDiscarded as the discard action. The flag is cleared before the close callback so
        /// nothing later treats the closing entry as unsaved.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Purchase Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
            {
                return;
            }

            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        private void BringToFront()
        {
            // Walks up to the hosting MDI child on a canvas and raises it above its siblings, so
            // the most recently loaded window sits on top.
            for (DependencyObject? current = Parent; current != null;
                 current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (current is MDIChildWindow window && window.Parent is System.Windows.Controls.Canvas)
                {
                    window.BringToFront();
                    window.Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// Saves the grid's column layout and releases the history host and the live settings
        /// subscription; both are created again on the next Loaded.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
            _historyHost?.Dispose();
            _historyHost = null;
            _liveSettings?.Dispose();
            _liveSettings = null;
        }

        /// <summary>
        /// Owns the inline history overlay; WireHistoryPanel recreates it on each load and
        /// UserControl_Unloaded disposes it.
        /// </summary>
        private TransactionEntryInlineHistoryHost? _historyHost;

        /// <summary>
        /// The host receives delegates rather than values, so it always reads the current party,
        /// active product and row.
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
                EntryHistoryContext.Purchase,
                "PurchaseChallan");

            // When a party is already selected, as with an existing challan, the host is told now
            // instead of waiting for a selection change.
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            {
                _historyHost.OnPartyChanged();
            }
        }

        private void WireAccountPostingPanel()
        {
            FooterReservedBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Row of the current cell, or SelectedIndex when there is no current cell; -1 when neither
        /// exists.
        /// </summary>
        private int GetCurrentRowIndex()
        {
            if (ItemsGrid.CurrentCell.Item != null)
            {
                return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            }

            return ItemsGrid.SelectedIndex;
        }

        /// <summary>
        /// Falls back from the current cell's line, to the selected line, to the last line with a
        /// product; null when no line has a product.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is PurchaseChallanItemViewModel current && current.ProductId > 0)
            {
                return current.ProductId;
            }

            if (ItemsGrid.SelectedItem is PurchaseChallanItemViewModel selected && selected.ProductId > 0)
            {
                return selected.ProductId;
            }

            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Copies a history row into the current line: the batch only when not blank and the rate
        /// only when positive. An out-of-range row or a line without a product is left unchanged.
        /// Totals, footer and grid are then refreshed and focus moves to Qty.
        /// </summary>
        private void ApplyHistoryRowToLine(PartyItemHistory row)
        {
            var rowIndex = ItemsGrid.CurrentCell.Item != null
                ? ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item)
                : ItemsGrid.SelectedIndex;
            if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count)
            {
                return;
            }

            var item = _itemViewModels[rowIndex];
            if (item.ProductId == 0)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(row.BatchNo))
            {
                item.BatchNo = row.BatchNo;
            }

            if (row.Rate > 0)
            {
                item.Rate = row.Rate;
            }

            RecalculateTotals();
            RefreshFooterSummary();
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Qty");
        }

        /// <summary>
        /// Fills the series combo with active purchase challan series sorted by prefix and selects
        /// the first; with exactly one series on a new entry, the number is previewed at once.
        /// Transport history holds distinct transport names from existing challans, newest first.
        /// Any exception here is caught and ignored, leaving the lookups as far as they got.
        /// </summary>
        private void LoadHeaderLookups()
        {
            try
            {
                using var yearDb = Year();
                using var masterDb = Master();

                var series = yearDb.DocumentSeries.AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseChallan)
                    .OrderBy(s => s.Prefix)
                    .ToList();
                SeriesCombo.ItemsSource = series;
                SeriesCombo.DisplayMemberPath = "Prefix";
                SeriesCombo.SelectedValuePath = "Id";
                if (series.Count >= 1)
                {
                    SeriesCombo.SelectedItem = series[0];
                    if (series.Count == 1 && !_isEditMode)
                    {
                        PreviewInvoiceNumber();
                    }
                }

                // The party combo is set up to load its entries lazily instead of being filled
                // here.
                TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);

                _transportHistory = RecentDocumentText.LatestDistinct(
                    yearDb.PurchaseChallans.AsNoTracking()
                        .Where(x => x.Transport != null && x.Transport != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.Transport));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing challan is replaced by a blank one, so a new entry gets today's date, Credit
        /// bill type and zero totals. An existing challan shows its stored number; a new one
        /// previews the next number.
        /// </summary>
        private void BindChallanToControls()
        {
            var challan = _purchaseChallan ?? new PurchaseChallan();

            if (_isEditMode)
            {
                ChallanNoText.Text = challan.ChallanNo;
            }
            else
            {
                PreviewInvoiceNumber();
            }

            ChallanDateText.Text = DateEntryService.ToDisplayString(
                challan.ChallanDate == default ? DateTime.Today : challan.ChallanDate);

            using (var master = Master())
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, challan.PartyId);

            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            // A bill type of 0 falls back to Credit.
            BillTypeCombo.SelectedItem = challan.BillType != 0 ? challan.BillType : BillType.Credit;
            RemarksText.Text = challan.Remarks ?? "";
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, challan.DocumentSeriesId, _isEditMode);
            // For a new entry, if the series selection left nothing selected, the first series in
            // the list is taken.
            if (!_isEditMode && SeriesCombo.SelectedValue == null && SeriesCombo.ItemsSource is System.Collections.IList seriesList && seriesList.Count > 0)
            {
                SeriesCombo.SelectedItem = seriesList[0];
            }

            // These footer texts show the stored values only until SetupItemsGrid runs
            // RecalculateTotals, which overwrites them from the lines.
            SubTotalText.Text = challan.SubTotal.ToString("N2");
            TaxableText.Text = challan.SubTotal.ToString("N2");
            GstText.Text = challan.GSTAmount.ToString("N2");
            // N0 shows the net total rounded to whole units with group separators, while the other
            // totals keep two decimals.
            NetTotalText.Text = challan.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = challan.NetTotal > 0 ? challan.NetTotal.ToString("N0") : "0";
            UpdateSupplierInfoDisplay();
        }

        /// <summary>
        /// Focus goes to the first visible header field, unless the helper opens series help
        /// through TryShowSeriesHelpForInitialFocus.
        /// </summary>
        private void SetInitialFocus()
        {
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleHeaderFields,
                TryShowSeriesHelpForInitialFocus);
        }

        /// <summary>
        /// Series help opens at start only for a new entry with more than one series to choose
        /// from; with one or none there is nothing to pick.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
            {
                return false;
            }

            if (SeriesCombo.ItemsSource is not IList seriesList || seriesList.Count <= 1)
            {
                return false;
            }

            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Set while any picker (series, product, batch or supplier) is open; each picker returns
        /// early while it is set and clears it in finally, so a repeated key cannot open a second
        /// window.
        /// </summary>
        private bool _isHelpWindowOpen;
        private readonly TransactionFooterCalculator _footerCalculator;
        /// <summary>
        /// Last result and inter-state flag from RecalculateTotals, reused by the line and bill
        /// footer summaries instead of computing them again.
        /// </summary>
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        /// <summary>
        /// Row to return to after focus leaves the grid; updated when the grid loses focus, when a
        /// cell is focused and when rows are deleted.
        /// </summary>
        private int _lastItemsGridRowIndex;
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        /// <summary>
        /// Blocks a second save from starting while one is still awaited, for example when F10 is
        /// pressed twice.
        /// </summary>
        private bool _isSaving;
        private const string EntryGridSettingsKey = "PurchaseChallanEdit";
        /// <summary>
        /// Set when a tracked field changes and cleared after save, refresh and reset; the close
        /// prompt and the print, preview and export checks read it.
        /// </summary>
        private bool _entryDirty;
        private TransactionEntryLiveSettings? _liveSettings;
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private bool _headerNavigationWired;
        private readonly ITransactionEngine _transactionEngine;

        /// <summary>
        /// Series are queried again here. With one series it is selected without a window, with
        /// none nothing changes, and in both cases focus moves to the first header field. With
        /// more, a picker lists prefix, suffix, pad length and start number.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;

            try
            {
                using var yearDb = Year();
                var seriesList = yearDb.DocumentSeries.AsNoTracking().Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseChallan).OrderBy(s => s.Prefix).ToList();

                if (seriesList.Count <= 1)
                {
                    if (seriesList.Count == 1)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];
                    }
                    FocusFirstHeaderField();
                    return;
                }

                var columnDefs = new List<ColumnDefinition>
                {
                    new ColumnDefinition { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new DataGridLength(100) },
                    new ColumnDefinition { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new DataGridLength(80) },
                    new ColumnDefinition { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new DataGridLength(80) },
                    new ColumnDefinition { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new DataGridLength(80) }
                };

                var themeService = _helpThemeService;
                using (var masterDb = CreateSelectionContext())
                {
                    var picker = new MasterSelectionService(masterDb, themeService);
                    var selected = picker.ShowSelectionWindow("Select Series", seriesList.Cast<object>(), columnDefs) as DocumentSeries;

                    if (selected != null)
                    {
                        // A picked series also updates the previewed number, whatever the edit
                        // mode.
                        SeriesCombo.SelectedValue = selected.Id;
                        PreviewInvoiceNumber();
                    }
                    FocusFirstHeaderField();
                }
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Builds the lines from the challan's items in stored order, numbered from 1; a null
        /// challan or item list gives an empty grid. Totals are recomputed on collection changes
        /// and on each line's property changes.
        /// </summary>
        private void SetupItemsGrid()
        {
            if (_purchaseChallan == null)
            {
                _itemViewModels = new ObservableCollection<PurchaseChallanItemViewModel>();
            }
            else
            {
                _itemViewModels = new ObservableCollection<PurchaseChallanItemViewModel>(
                    (_purchaseChallan.Items ?? new()).Select((item, idx) => new PurchaseChallanItemViewModel(item, _databaseManager) { SerialNo = idx + 1 }));
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            TransactionEntryUiHelper.ConfigureEntryItemsGrid(ItemsGrid, "PurchaseChallan", EntryGridSettingsKey);
            // Adding, removing or clearing lines recomputes totals and renumbers rows, and new
            // lines are subscribed so their own edits recompute too.
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                RecalculateTotals();
                UpdateSerialNumbers();

                if (e.NewItems != null)
                {
                    foreach (PurchaseChallanItemViewModel item in e.NewItems)
                    {
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
                    }
                }
            };
            foreach (var item in _itemViewModels)
            {
                item.PropertyChanged += (s, e) => RecalculateTotals();
            }

            // Moving between rows or cells switches the footer between the line and bill summaries
            // and tells the history overlay which line is active.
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
            // Posted at Background priority so that when RefreshFooterSummary checks
            // IsKeyboardFocusWithin, focus has already left and the footer returns to the bill
            // summary.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
            {
                Dispatcher.BeginInvoke(RefreshFooterSummary, System.Windows.Threading.DispatcherPriority.Background);
            };
            RecalculateTotals();
            RefreshLoadedLinePreviews();
        }

        /// <summary>
        /// Margin previews are computed once now, and again at Loaded priority after pending layout
        /// work, followed by a full grid refresh so the recomputed values appear in the cells.
        /// </summary>
        private void RefreshLoadedLinePreviews()
        {
            if (_itemViewModels == null)
            {
                return;
            }

            foreach (var item in _itemViewModels)
            {
                // Missing rates are filled before the preview, since the preview is computed from
                // them.
                item.EnsureRatesForMarginPreview();
                item.RefreshMarginPreview();
            }

            RefreshFooterSummary();

            Dispatcher.BeginInvoke(() =>
            {
                foreach (var item in _itemViewModels)
                {
                    item.RefreshMarginPreview();
                }

                ItemsGrid.Items.Refresh();
                RefreshFooterSummary();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When keyboard focus is in the grid and the current line (or else the selected line) has
        /// a product, the footer describes that line; otherwise it describes the whole bill.
        /// </summary>
        private void RefreshFooterSummary()
        {
            PurchaseChallanItemViewModel? lineForSummary = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is PurchaseChallanItemViewModel current && current.ProductId > 0)
                {
                    lineForSummary = current;
                }
                else if (ItemsGrid.SelectedItem is PurchaseChallanItemViewModel selected && selected.ProductId > 0)
                {
                    lineForSummary = selected;
                }
            }

            if (lineForSummary != null)
            {
                ApplyLineFooterSummary(lineForSummary);
                return;
            }

            ApplyBillFooterSummary();
        }

        /// <summary>
        /// Looks up the product's company and division, builds the line summary using the last
        /// inter-state flag, then adds rate and stock details for the product and batch and fills
        /// the context bar and summary panel.
        /// </summary>
        private void ApplyLineFooterSummary(PurchaseChallanItemViewModel item)
        {
            using var master = Master();
            var company = TransactionEntrySummaryHelper.ResolveProductCompany(master, item.ProductId);
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
            var summary = TransactionEntrySummaryHelper.ForPurchaseLine(
                item.Qty,
                item.Rate,
                item.Discount3,
                item.Discount1,
                item.Discount2,
                item.Discount4,
                item.DiscountAmount,
                item.GSTAmount,
                item.MarginPreview,
                company,
                item.Mrp,
                _lastIsInterState);
            // Positive scheme quantities replace Qty and Free in this lookup: with Qty 12, Free 0,
            // SchemeQty 10 and SchemeFreeQty 2, it receives 10 and 2.
            var rateLines = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                item.EPR,
                item.NPR,
                item.SchemeQty > 0 ? item.SchemeQty : item.Qty,
                item.SchemeFreeQty > 0 ? item.SchemeFreeQty : item.FreeQty);
            TransactionEntrySummaryHelper.ApplyRateFields(summary, rateLines);

            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                summary,
                item.ProductName,
                item.Pack,
                summary.Scheme,
                division,
                TransactionEntrySummaryHelper.FormatClosingQty(rateLines.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rateLines));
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
                summary);
        }

        private void ApplyBillFooterSummary()
        {
            // With no lines, or before the first RecalculateTotals, there is no footer result, so
            // an empty bill-scope summary is shown. Otherwise only lines with a product feed the
            // bill summary, together with the GST on other charges from the last footer result.
            var summary = _itemViewModels == null || _lastFooterResult == null
                ? new EntryLineSummarySnapshot { IsLineScope = false }
                : TransactionEntrySummaryHelper.ForPurchaseBill(
                    _itemViewModels.Where(i => i.ProductId > 0)
                        .Select(i => (
                            i.Qty,
                            i.Rate,
                            i.NPR,
                            i.SaleRate1,
                            i.DiscountAmount,
                            i.GSTAmount,
                            i.FreeQty,
                            i.Discount1, i.Discount2, i.Discount3, i.Discount4, i.GSTRate, i.Mrp)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);

            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                summary);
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
                summary);
        }

        /// <summary>
        /// Serial numbers 1..n follow collection order and include blank rows, while the item count
        /// includes only lines with a product: three rows with the last one blank are numbered 1,
        /// 2, 3 and show "Items: 2".
        /// </summary>
        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null) return;
            for (int i = 0; i < _itemViewModels.Count; i++)
            {
                _itemViewModels[i].SerialNo = i + 1;
            }
            ItemCountText.Text = $"Items: {_itemViewModels.Count(i => i.ProductId > 0)}";
        }

        /// <summary>
        /// Alt+letter focus targets. Series is added only when there is more than one series, and
        /// Due Date only if its field is visible when this runs at load.
        /// </summary>
        private void BuildAltFocusShortcuts()
        {
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = ChallanDateText,
                [Key.M] = RemarksText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid,
            };

            if (SeriesCombo.ItemsSource is System.Collections.IList seriesShortcutSource && seriesShortcutSource.Count > 1)
            {
                _altFocusShortcuts[Key.S] = SeriesCombo;
            }

            if (DueDateText.Visibility == Visibility.Visible)
            {
                _altFocusShortcuts[Key.U] = DueDateText;
            }
        }

        /// <summary>
        /// Adds a row if the grid is empty, then takes the remembered row, clamps it into
        /// 0..Count-1 and activates it. If the helper returns 7 with three rows, row 2 is used.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null)
            {
                return;
            }

            if (_itemViewModels.Count == 0)
            {
                AddNewItemRow();
            }

            var row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid,
                _lastItemsGridRowIndex,
                _itemViewModels.Count - 1);
            if (row < 0)
            {
                row = 0;
            }

            if (row >= _itemViewModels.Count)
            {
                row = _itemViewModels.Count - 1;
            }

            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// A line without a product goes to product selection, either the help window or the
        /// Product cell. With help requested, a supplier chosen, no batch yet and batches shown,
        /// focus goes to Batch; otherwise it goes to the requested column.
        /// </summary>
        private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
        {
            if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
            {
                return;
            }

            var line = _itemViewModels[row];
            if (line.ProductId == 0)
            {
                if (openHelps)
                {
                    ShowProductHelpForRow(row);
                }
                else
                {
                    FocusGridCell(row, "Product");
                }

                return;
            }

            if (openHelps && PartyCombo.SelectedValue is int partyId && partyId > 0
                          && string.IsNullOrWhiteSpace(line.BatchNo)
                          && InventoryLabelSettings.ShowBatch)
            {
                FocusGridCell(row, "Batch");
                return;
            }

            FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// Header navigation calls this after the last header field. The row is chosen in a
        /// Background-priority callback, so it runs after the current input has been processed, and
        /// activating the row never opens help.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null)
            {
                return;
            }

            if (_itemViewModels.Count == 0)
            {
                AddNewItemRow();
            }

            Dispatcher.BeginInvoke(() =>
            {
                var row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: false);
            }, DispatcherPriority.Background);
        }

        private void FocusFirstHeaderField()
        {
            TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
        }

        /// <summary>
        /// The footer area is the levy grid, the summary panel, the net total and the toolbar.
        /// </summary>
        private bool IsFocusInFooterArea() =>
            TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                System.Windows.Input.Keyboard.FocusedElement as DependencyObject,
                LevyLinesGrid,
                SummaryPanelBorder,
                NetTotalText,
                null,
                EditToolbar);

        /// <summary>
        /// Focus counts as header only when it is on or inside a currently visible header field,
        /// and it is never header while it is in the grid or the footer.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid() || IsFocusInFooterArea())
            {
                return false;
            }

            foreach (var element in GetVisibleHeaderFields())
            {
                if (System.Windows.Input.Keyboard.FocusedElement == element
                    || TransactionEntryFocusShortcuts.IsFocusWithin(
                        System.Windows.Input.Keyboard.FocusedElement as DependencyObject,
                        element))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Wires at most once per control instance. Each header field gets F1 help, and Enter/Tab
        /// navigation ends in MoveToItemsGrid, with pickers for supplier and series. The transport
        /// pick list is attached only if transport was visible when this ran, and all four date
        /// fields get date input handling.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired)
            {
                return;
            }

            _headerNavigationWired = true;
            if (_headerFieldMap == null)
            {
                return;
            }

            var helpHandlers = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = ShowSupplierHelp,
                [SeriesCombo] = ShowSeriesHelp,
            };

            // Distinct keeps a control that is mapped under two keys from getting the F1 handler
            // twice.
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

            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpHandlers,
                MoveToItemsGrid);

            // Supplier help can open by itself; the lambda lets the service see whether a supplier
            // is already selected.
            AutoHelpService.AttachAutoHelp(PartyCombo, ShowSupplierHelp,
                () => PartyCombo.SelectedValue as int?);

            if (TransportCombo.Visibility == Visibility.Visible)
            {
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
            }
            TransactionFieldInputHelper.AttachDateField(ChallanDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(PartyBillDateText);
            TransactionFieldInputHelper.AttachDateField(OrderDateText);
        }

        /// <summary>
        /// Walks up from the focused element, so focus in a combo's inner text box still finds its
        /// combo; fields other than supplier, series and transport have no help, and F1 does
        /// nothing there.
        /// </summary>
        private void OpenHelpForFocusedField(UIElement? focused)
        {
            for (DependencyObject? current = focused; current != null;
                 current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, PartyCombo))
                {
                    ShowSupplierHelp();
                    return;
                }

                if (ReferenceEquals(current, SeriesCombo))
                {
                    ShowSeriesHelp();
                    return;
                }

                if (ReferenceEquals(current, TransportCombo))
                {
                    ComboSelfHelpService.ShowPickList(TransportCombo, () => _transportHistory, "Select Transport");
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the visible header fields in settings tab order; the array is empty until
        /// ApplyEntrySettings has built the map.
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap == null || _headerFieldSettings == null)
            {
                return [];
            }

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        /// <summary>
        /// Commits any pending row and cell edit before Items.Refresh, because the WPF DataGrid
        /// throws when its view is refreshed during an edit; each step's exceptions are swallowed
        /// so a failed refresh does not stop the caller.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try
            {
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            }
            catch
            {
            }

            try
            {
                ItemsGrid.Items.Refresh();
            }
            catch
            {
            }
        }
        /// <summary>
        /// The callback also records the focused row in _lastItemsGridRowIndex.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader)
        {
            TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnHeader, row => _lastItemsGridRowIndex = row);
        }

        /// <summary>
        /// Handlers are tried in order and the first to handle the key wins: the batch suggestion
        /// popup, the Free column scheme keys, shared grid navigation, then Enter, Escape, the
        /// F1/F4/F5 help keys, Ctrl+D and Insert.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_batchSuggest.TryHandleKey(e)) return;

            var gridItem = ItemsGrid.CurrentCell.Item as PurchaseChallanItemViewModel;
            if (gridItem != null && ObtaVex.Services.SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e,
                    ItemsGrid,
                    gridItem,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this)))
            {
                return;
            }

            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    FocusGridCell,
                    () =>
                    {
                        // Going back past the first grid column focuses the last visible header
                        // field.
                        var tabItems = GetVisibleHeaderFields();
                        if (tabItems.Length > 0)
                        {
                            tabItems[^1].Focus();
                        }
                    }))
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }

            // With no current row the last row is used, which is -1 for an empty grid; the
            // predicate rejects that row, as it does any row without a product.
            if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                var rowForHelp = GetCurrentRowIndex();
                if (rowForHelp < 0)
                {
                    rowForHelp = (_itemViewModels?.Count ?? 1) - 1;
                }

                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    rowForHelp,
                    row => row >= 0 && row < (_itemViewModels?.Count ?? 0) && _itemViewModels![row].ProductId > 0,
                    ShowProductHelpForRow,
                    ShowBatchHelpForRow);
                return;
            }

            if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }

            if (e.Key == Key.Insert)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
            }
        }

        /// <summary>
        /// Enter on a Batch cell of a line that already has a product and a batch applies that
        /// stock batch's details before focus moves, but only when the next focus stays on the same
        /// row. The final argument is true when the line has neither Qty nor Free.
        /// </summary>
        private void HandleGridEnterKey()
        {
            var cell = ItemsGrid.CurrentCell;
            if (cell.Column == null)
            {
                return;
            }

            var curRowIdx = ItemsGrid.Items.IndexOf(cell.Item);
            if (curRowIdx < 0)
            {
                curRowIdx = ItemsGrid.SelectedIndex;
            }

            if (curRowIdx < 0 || _itemViewModels == null || curRowIdx >= _itemViewModels.Count)
            {
                return;
            }

            var item = _itemViewModels[curRowIdx];
            var editableCols = TransactionEntryUiHelper.GetRememberedLineSettings(ItemsGrid);
            var columnKey = TransactionEntryLineGridColumns.ResolveColumnKey(cell.Column, editableCols);
            var applyExistingBatch = columnKey.Equals("Batch", StringComparison.OrdinalIgnoreCase)
                && item.ProductId > 0
                && !string.IsNullOrWhiteSpace(item.BatchNo);

            TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
                ItemsGrid,
                _editableGridColumns,
                curRowIdx,
                item.ProductId,
                item.BatchNo,
                ShowProductHelpForRow,
                ShowBatchHelpForRow,
                (row, col) =>
                {
                    if (applyExistingBatch && row == curRowIdx)
                    {
                        ApplyExistingBatchToRow(curRowIdx, item.ProductId, item.BatchNo);
                    }

                    FocusGridCell(row, col);
                },
                () =>
                {
                    // Moving past the last row adds a new line and opens product help for it.
                    AddNewItemRow();
                    ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
                },
                true,
                false,
                !StockBillingSettings.HasLineQtyOrFree(item.Qty, item.FreeQty));
        }

        /// <summary>
        /// Identity and computed columns (serial, product, pack, amounts, derived rates and
        /// margins) never enter edit mode; the product is set through product help.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var header = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            if (header is "#" or "Product" or "GST Amt" or "Margin%" or "Pack"
                or "Disc Amt" or "EPR" or "NPR" or "Rate After Disc Rs" or "Rate After Disc1"
                or "Rate After Disc2" or "Rate After Disc4" or "WSL Margin %" or "RTL Margin %"
                or "WSL Margin Amt" or "RTL Margin Amt" or "RTL Cmp %" or "RTL Cmp Amt" or "Amount")
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only text box editors are prepared. Batch gets stock batch suggestions, Expiry gets
        /// expiry input handling, and the numeric columns get numeric input handling, with extra
        /// scheme handling for Qty and Free.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox box)
            {
                return;
            }

            var header = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            if (header == "Batch")
            {
                var batchLine = e.Row.Item as PurchaseChallanItemViewModel;
                // Suggestions need a product; picking a batch copies its details and discounts
                // onto the line, refreshes the margin and totals, and moves focus to Qty on the
                // row captured here.
                if (batchLine is { ProductId: > 0 })
                {
                    var batches = _salesEntryDataBridge.GetStockBatchesForProduct(batchLine.ProductId, true);
                    var rowIndex = e.Row.GetIndex();
                    _batchSuggest.Attach(box, batches, batch =>
                    {
                        TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(batchLine, batch);
                        PurchaseBatchEntry.ApplyDiscountsForBatch(
                            _databaseManager,
                            batchLine.ProductId,
                            batch.BatchNo,
                            batchLine);
                        batchLine.RefreshMarginPreview();
                        RecalculateTotals();
                        RefreshFooterSummary();
                        FocusGridCell(rowIndex, "Qty");
                    });
                }
            }
            else if (header == "Expiry")
            {
                TransactionFieldInputHelper.PrepareGridEditorExpiryTextBox(box);
            }
            else if (header is "Qty" or "MRP" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs" or "Sale Rate")
            {
                TransactionFieldInputHelper.PrepareGridEditorTextBox(box, isDateColumn: false);
                if (header == "Qty")
                {
                    if (e.Row.Item is PurchaseChallanItemViewModel qtyRow)
                    {
                        // The starting Qty is recorded so CellEditEnding can tell whether the
                        // quantity really changed.
                        ObtaVex.Services.SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyRow, qtyRow.Qty);
                    }
                }
                if (header == "Free" && e.Row.Item is PurchaseChallanItemViewModel rowItem)
                {
                    ObtaVex.Services.SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                        box,
                        ItemsGrid,
                        rowItem,
                        _databaseManager,
                        IsAutoFullSchemeEnabled(),
                        Window.GetWindow(this));
                }
            }
        }

        /// <summary>
        /// Closes the batch popup first. An invalid expiry cancels the commit and keeps the editor
        /// open; a valid one is rewritten in its normalised form before it is committed, and a
        /// blank one is accepted as is.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            _batchSuggest.Close();
            if (e.Row.Item is not PurchaseChallanItemViewModel item) return;

            var header = e.Column?.Header?.ToString();

            if (header == "Expiry" && e.EditingElement is System.Windows.Controls.TextBox expiryBox)
            {
                if (string.IsNullOrWhiteSpace(expiryBox.Text))
                {
                    return;
                }

                if (!ExpiryDateService.TryParse(expiryBox.Text, out _, out var normalizedExpiry))
                {
                    e.Cancel = true;
                    MessageBox.Show("Use MM/YYYY, MM/YY, MMYY or MMYYYY for expiry.", "Invalid Expiry", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                expiryBox.Text = normalizedExpiry;
            }

            // A line whose GST rate is still 0 gets the product's tax rate when Qty is edited.
            if (header == "Qty" && item.ProductId > 0 && item.GSTRate == 0)
            {
                using var db = Master();
                var product = db.Products.AsNoTracking()
                    .Include(p => p.Tax)
                    .FirstOrDefault(p => p.Id == item.ProductId);
                if (product?.Tax != null)
                {
                    item.GSTRate = product.Tax.Rate;
                }
            }

            // When the Free handler deals with the edit itself, nothing else runs for this cell.
            if (header == "Free" && ObtaVex.Services.SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                    e,
                    item,
                    _databaseManager,
                    Window.GetWindow(this),
                    RecalculateTotals))
            {
                return;
            }

            if (header is "Qty" or "Scheme Qty" or "Scheme Free")
            {
                // When Qty really changed, zero or negative given-scheme quantities are filled
                // from the line's positive scheme quantities before the automatic full-scheme rule
                // runs.
                if (header == "Qty" && item.ProductId > 0
                    && ObtaVex.Services.SalesSchemeGridHelper.QtyChangedSinceEditStarted(item, e, item.Qty))
                {
                    if (item.GivenSchemeSaleQty <= 0 && item.SchemeQty > 0)
                    {
                        item.GivenSchemeSaleQty = item.SchemeQty;
                    }

                    if (item.GivenSchemeFreeQty <= 0 && item.SchemeFreeQty > 0)
                    {
                        item.GivenSchemeFreeQty = item.SchemeFreeQty;
                    }

                    ObtaVex.Services.SalesSchemeGridHelper.TryAutoApplyFullSchemeFromLineScheme(
                        item,
                        IsAutoFullSchemeEnabled());
                }

                RecalculateTotals();
                // The footer summary is posted at Input priority so it reads the committed values.
                Dispatcher.BeginInvoke(RefreshFooterSummary, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Reads the auto full scheme switch from the settings stored for the PurchaseInvoice
        /// screen, on every call.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled() =>
            TransactionEntrySettingsService.GetSettings("PurchaseInvoice").AutoFullSchemeEnabled;

        /// <summary>
        /// Does nothing if the row is out of range, its product changed, the batch number is blank
        /// or no stock batch matches; otherwise applies the batch details and discounts and
        /// refreshes the margin, totals and footer.
        /// </summary>
        private void ApplyExistingBatchToRow(int rowIdx, int productId, string batchNo)
        {
            if (rowIdx < 0 || _itemViewModels == null || rowIdx >= _itemViewModels.Count)
            {
                return;
            }

            var line = _itemViewModels[rowIdx];
            if (line.ProductId != productId || string.IsNullOrWhiteSpace(batchNo))
            {
                return;
            }

            var batch = TransactionEntryBatchHelper.FindStockBatch(_databaseManager, productId, batchNo);
            if (batch == null)
            {
                return;
            }

            TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(line, batch);
            PurchaseBatchEntry.ApplyDiscountsForBatch(_databaseManager, productId, batch.BatchNo, line);
            line.RefreshMarginPreview();
            RecalculateTotals();
            RefreshFooterSummary();
        }

        private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
        }

        /// <summary>
        /// Opens the product picker, prefilled from the current line's name and id. On a pick, the
        /// product is read again with its tax, and the line gets the purchase rate, GST rate, MRP,
        /// sale rates and pack, then batch data with discounts. On cancel, focus returns to the
        /// row's Product cell, or leaves the grid when the row does not exist.
        /// </summary>
        private void ShowProductHelpForRow(int rowIndex)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            _isHelpWindowOpen = true;

            try
            {
                var themeService = _helpThemeService;
                using (var masterDb = CreateSelectionContext())
                {
                    var picker = new MasterSelectionService(masterDb, themeService);
                    var productFilters = ProductHelpSettings.CreateQuickFilters();
                    var currentLine = rowIndex >= 0 && rowIndex < _itemViewModels.Count ? _itemViewModels[rowIndex] : null;
                    var selectedProduct = picker.ShowEntityHelp<Product>(
                        "Select Product",
                        q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                        TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                            currentLine?.ProductName,
                            currentLine?.ProductId > 0 ? currentLine.ProductId : null),
                        TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(currentLine?.ProductId, "Product"),
                        "Product",
                        productFilters,
                        "Product",
                        null,
                        null,
                        null,
                        null,
                        "Tax");
                    if (selectedProduct != null)
                    {
                        var productId = selectedProduct.Id;
                        using var master = Master();
                        var product = master.Products.AsNoTracking()
                            .Include(p => p.Tax)
                            .FirstOrDefault(p => p.Id == productId);
                        if (product == null)
                        {
                            return;
                        }

                        // rowIndex can point past the end, so blank rows are added until it
                        // exists; each addition fires CollectionChanged, which renumbers and
                        // recalculates.
                        while (_itemViewModels.Count <= rowIndex)
                        {
                            _itemViewModels.Add(new PurchaseChallanItemViewModel(_databaseManager));
                        }

                        var line = _itemViewModels[rowIndex];
                        line.SetProductId(product.Id);
                        line.Rate = product.PurchaseRate;
                        line.GSTRate = product.Tax?.Rate ?? 0;
                        line.Mrp = product.Mrp;
                        // SaleRate1 comes from the business profile rule using the product's MRP
                        // and sale rate; the other sale rates are copied unchanged.
                        line.SaleRate1 = ClientBusinessProfileService.ResolvePurchaseSaleRate(
                            product.Mrp,
                            product.SaleRate1);
                        line.SaleRate2 = product.SaleRate2;
                        line.SaleRate3 = product.SaleRate3;
                        line.SaleRate4 = product.SaleRate4;
                        line.Pack = product.Pack ?? "";
                        PurchaseBatchEntry.Apply(line, PurchaseBatchEntry.Load(_databaseManager, product.Id, null), includeDiscounts: true);
                        SafeRefreshGrid();
                        UpdateSerialNumbers();
                        FocusGridCell(rowIndex, "Product");
                        // What follows a pick is left to the flow helper; its fallback focuses
                        // Batch when batches are shown and Qty otherwise.
                        EntryHelpFlowHelper.ContinueAfterProductPick(
                            Dispatcher,
                            _historyHost,
                            () => FocusGridCell(
                                rowIndex,
                                ObtaVex.Services.InventoryLabelSettings.ShowBatch ? "Batch" : "Qty"));
                    }
                    else if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                    {
                        FocusGridCell(rowIndex, "Product");
                    }
                    else
                    {
                        FocusLevyGrid();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Product selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private readonly ISalesEntryDataBridge _salesEntryDataBridge;

        private void ShowBatchHelpForCurrentRow()
        {
            var rowIndex = -1;
            if (ItemsGrid.CurrentCell.Item != null)
            {
                rowIndex = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            }

            if (rowIndex < 0)
            {
                rowIndex = ItemsGrid.SelectedIndex;
            }

            if (rowIndex >= 0)
            {
                ShowBatchHelpForRow(rowIndex);
            }
        }
        /// <summary>
        /// Needs a row with a product. With no stock batches, the status bar asks for manual entry
        /// and focus goes to Batch. Otherwise a picker opens with the current batch preselected and
        /// remembers the choice per product under StockBatch_{productId}; a pick fills the line and
        /// moves to Qty, and cancelling stays on Batch.
        /// </summary>
        private void ShowBatchHelpForRow(int rowIdx)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;

            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;

            var item = _itemViewModels[rowIdx];

            if (item.ProductId == 0)
            {
                return;
            }

            var batches = _salesEntryDataBridge.GetStockBatchesForProduct(item.ProductId, true);
            if (batches.Count == 0)
            {
                StatusTextBlock.Text = "No existing batches. Enter batch details manually.";
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            List<QuickFilterDef>? batchFilters = StockBatchHelpSettings.CreateQuickFilters();

            // The flag is set only after the early returns, so the no-batch path never holds it.
            _isHelpWindowOpen = true;
            try
            {
                var themeService = _helpThemeService;
                using (var masterDb = CreateSelectionContext())
                {
                    var picker = new MasterSelectionService(masterDb, themeService);
                    var batchHelpSelectedId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(
                        batches,
                        item.BatchNo,
                        item.ProductId);
                    var selectedBatch = picker.ShowSelectionWindow(
                        InventoryLabelSettings.SelectBatchTitle,
                        batches.Cast<object>(),
                        quickFilters: batchFilters,
                        settingsKey: nameof(StockBatch),
                        entityType: typeof(StockBatch),
                        initialSelectedId: batchHelpSelectedId,
                        selectionMemoryKey: $"StockBatch_{item.ProductId}") as StockBatch;

                    if (selectedBatch != null)
                    {
                        TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(item, selectedBatch);
                        PurchaseBatchEntry.ApplyDiscountsForBatch(
                            _databaseManager,
                            item.ProductId,
                            selectedBatch.BatchNo,
                            item);
                        item.RefreshMarginPreview();
                        RecalculateTotals();
                        RefreshFooterSummary();
                        FocusGridCell(rowIdx, "Qty");
                    }
                    else
                    {
                        FocusGridCell(rowIdx, "Batch");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Batch selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Opens the supplier picker for active parties sorted by name, prefilled from the combo
        /// text and current id. A pick sets the combo and moves focus forward through the header,
        /// possibly into the grid.
        /// </summary>
        private void ShowSupplierHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;

            try
            {
                var themeService = _helpThemeService;
                using (var masterDb = CreateSelectionContext())
                {
                    var picker = new MasterSelectionService(masterDb, themeService);
                    var quickFilters = new List<QuickFilterDef>
                    {
                        new QuickFilterDef
                        {
                            Label = "With Balance",
                            IsDefaultOn = false,
                            FilterFunc = item => {
                                if (item is ObtaVex.Models.Party party) return party.ClosingBalance != 0;
                                var prop = item.GetType().GetProperty("ClosingBalance");
                                if (prop == null) return true;
                                var val = prop.GetValue(item);
                                return val != null && Convert.ToDecimal(val) != 0;
                            }
                        }
                    };

                    var selected = picker.ShowEntityHelp<Models.Party>(
                        "Select Supplier",
                        q => q.Where(p => p.IsActive).OrderBy(p => p.Name),
                        TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo)),
                        TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo),
                        "Party", quickFilters, "Party", preferredPartyAccountGroupCode: "1000");
                    if (selected != null)
                    {
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
                        TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                            PartyCombo,
                            GetVisibleHeaderFields,
                            MoveToItemsGrid);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Supplier selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Serial number Count+1 matches what the renumbering after Add gives, so the new row shows
        /// its final number at once.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;

            var viewModel = new PurchaseChallanItemViewModel(_databaseManager);
            viewModel.SerialNo = _itemViewModels.Count + 1;
            viewModel.PropertyChanged += (s, e) => RecalculateTotals();
            _itemViewModels.Add(viewModel);
            SafeRefreshGrid();
        }

        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
        }

        /// <summary>
        /// The row to delete comes from the remembered row, then the grid's selection, then the
        /// last row. Afterwards focus stays on the same index or the new last row: deleting index 3
        /// of four rows leaves three, and focus goes to index 2. Deleting the only row leaves an
        /// empty grid with focus index 0.
        /// </summary>
        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0)
            {
                return;
            }

            var rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid,
                _lastItemsGridRowIndex,
                -1);
            if (rowIndex < 0)
            {
                rowIndex = ItemsGrid.SelectedIndex;
            }

            if (rowIndex < 0 && _itemViewModels.Count > 0)
            {
                rowIndex = _itemViewModels.Count - 1;
            }

            if (rowIndex < 0 || rowIndex >= _itemViewModels.Count)
            {
                return;
            }

            _itemViewModels.RemoveAt(rowIndex);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            _lastItemsGridRowIndex = Math.Min(rowIndex, _itemViewModels.Count - 1);
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            DeleteCurrentRow();
        }

        /// <summary>
        /// Sums quantity times rate and discounts over lines with a product and passes them, with
        /// the levy lines and inter-state status, to TransactionLevyFooterHelper.Recalculate; its
        /// result fills every footer and header total. A line of 10 at 25.00 with a DiscountAmount
        /// of 20.00 adds 250.00 to gross and 20.00 to discount.
        /// </summary>
        private void RecalculateTotals()
        {
            if (_itemViewModels == null) return;

            decimal totalGrossAmount = 0;
            decimal totalDisc = 0;
            decimal taxableAmount = 0;
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                var grossAmount = item.Qty * item.Rate;
                var discAmt = item.DiscountAmount;
                var taxableAmt = grossAmount - discAmt;

                totalGrossAmount += grossAmount;
                totalDisc += discAmt;
                taxableAmount += taxableAmt * (item.GSTRate / 100m);
            }

            // The party comes from the combo, else from the loaded challan; with neither,
            // inter-state stays false and the GST type shows a dash.
            var resolvedPartyId = PartyCombo.SelectedValue as int?
                ?? _purchaseChallan?.PartyId
                ?? 0;
            var isInterState = false;
            if (resolvedPartyId > 0)
            {
                using var master = Master();
                // The active firm's GSTIN and the party decide whether GST is inter-state or
                // local.
                var firmGstin = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.IFirmContextService>().GetActiveFirmGstin();
                isInterState = TransactionLevyFooterHelper.DetermineInterState(master, resolvedPartyId, firmGstin);
            }
            var result = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                totalGrossAmount,
                totalDisc,
                taxableAmount,
                isInterState,
                LevyDocumentScope.Purchase);

            SubTotalText.Text = result.SubTotal.ToString("N2");
            TotalDiscountText.Text = result.TotalDiscount.ToString("N2");
            TaxableText.Text = result.TaxableAmount.ToString("N2");
            GstText.Text = result.TotalGst.ToString("N2");
            RoundOffText.Text = result.RoundingAmount.ToString("N2");
            NetTotalText.Text = result.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = result.NetTotal.ToString("N0");
            var itemCount = _itemViewModels.Count(i => i.ProductId > 0);
            ItemCountText.Text = $"Items: {itemCount}";
            HeaderItemCountText.Text = itemCount.ToString();
            GstTypeText.Text = resolvedPartyId <= 0 ? "—" : isInterState ? "Inter-State" : "Local";

            // Kept for the line and bill footer summaries, which use these instead of recomputing.
            _lastFooterResult = result;
            _lastIsInterState = isInterState;

            // The footer summary refresh is handed to the recalc helper instead of running on
            // every call.
            _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, () =>
            {
                RefreshFooterSummary();
                _ = RefreshAccountPostingPreviewAsync();
            });
        }

        private async System.Threading.Tasks.Task RefreshAccountPostingPreviewAsync()
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Async void event handler, so exceptions are caught here because nothing awaits it.
        /// _isSaving blocks re-entry while the save is awaited. After success the dirty flag and
        /// draft are cleared, then the post-save helper gets the print choice and the list refresh,
        /// close and reset actions.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving)
            {
                return;
            }

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                {
                    return;
                }

                _entryDirty = false;
                OnDraftSavedSuccessfully();
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                {
                    ScreenKey = "PurchaseChallan",
                    DocumentId = _currentDocumentId,
                    SuccessMessage = "Purchase challan saved successfully.",
                    PrintRequested = PrintAfterSaveCheck?.IsChecked == true,
                    OnListRefresh = _onSaveCallback,
                    OnClose = CloseChildWindow,
                    OnResetForNew = ResetForNewEntry,
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Print, preview and export need a saved document with no pending changes;
        /// EnsureDocumentSavedForActionAsync can save first.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPrintDocument("PurchaseChallan", _currentDocumentId);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPreviewDocument("PurchaseChallan", _currentDocumentId, context: this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
            {
                return;
            }

            var result = App.Services.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog("PurchaseChallan", _currentDocumentId);
            // A cancelled export reports this exact message and gets no warning.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reloads the saved challan from the year database after the same unsaved-changes prompt
        /// as closing; a new unsaved challan has nothing to reload.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved challan.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Purchase Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
            {
                return;
            }

            _entryDirty = false;
            try
            {
                using var yearDb = Year();
                var challan = yearDb.PurchaseChallans.Include(c => c.Items).FirstOrDefault(c => c.Id == _currentDocumentId);
                if (challan == null)
                {
                    MessageBox.Show("Purchase challan not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The reload is suppressed so filling the fields does not mark the entry dirty. On
                // an exception the catch clears the flag.
                _suppressDirtyTracking = true;
                // Refresh always shows a saved document, so edit mode is forced before the fields
                // are filled.
                _isEditMode = true;
                ReloadFromChallan(challan);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (Exception ex)
            {
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A saved document with no pending changes passes at once. Otherwise the user is asked to
        /// save; declining, or a save already running, returns false. After a save the list
        /// callback runs and true is returned only if an id was assigned.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
            {
                return true;
            }

            if (MessageBox.Show(
                    $"Save the challan before {actionName}?",
                    "Save required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            if (_isSaving)
            {
                return false;
            }

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                {
                    return false;
                }

                _entryDirty = false;
                _onSaveCallback?.Invoke();
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, otherwise the exception's
                // own message.
                MessageBox.Show($"{ex.InnerException?.Message ?? ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Starts a new entry after a save: header fields are cleared with tracking suppressed, the
        /// next number is previewed, one blank line is left and each levy amount is set to zero
        /// while the levy lines stay. The series and its selection are kept.
        /// </summary>
        private void ResetForNewEntry()
        {
            ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck,
                "PurchaseChallan");

            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            PartyCombo.SelectedValue = null;
            PartyBillNoText.Text = string.Empty;
            PartyBillDateText.Text = string.Empty;
            TransportCombo.Text = string.Empty;
            OrderNoText.Text = string.Empty;
            OrderDateText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            DueDateText.Text = string.Empty;
            BillTypeCombo.SelectedItem = BillType.Credit;
            ChallanDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewInvoiceNumber();
            _itemViewModels?.Clear();
            _itemViewModels?.Add(new PurchaseChallanItemViewModel(_databaseManager));
            foreach (var levyLine in _levyLines)
            {
                levyLine.Amount = 0;
            }
            RecalculateTotals();
            UpdateSupplierInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Rebuilds the header and lines from the stored challan, numbering items from 1 and
        /// leaving one blank line when it has none; RecalculateTotals then fills the footer from
        /// the lines.
        /// </summary>
        private void ReloadFromChallan(PurchaseChallan challan)
        {
            ChallanNoText.Text = challan.ChallanNo;
            ChallanDateText.Text = DateEntryService.ToDisplayString(
                challan.ChallanDate == default ? DateTime.Today : challan.ChallanDate);

            using (var master = Master())
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, challan.PartyId);

            BillTypeCombo.SelectedItem = challan.BillType != 0 ? challan.BillType : BillType.Credit;
            RemarksText.Text = challan.Remarks ?? "";
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, challan.DocumentSeriesId, isEditMode: true);
            _itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                var serial = 0;
                foreach (var item in challan.Items ?? new List<PurchaseChallanItem>())
                {
                    var vm = new PurchaseChallanItemViewModel(item, _databaseManager) { SerialNo = ++serial };
                    _itemViewModels.Add(vm);
                }

                if (_itemViewModels.Count == 0)
                {
                    _itemViewModels.Add(new PurchaseChallanItemViewModel(_databaseManager));
                }
            }

            RecalculateTotals();
            UpdateSupplierInfoDisplay();
            RefreshLoadedLinePreviews();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TryCloseEntry();
        }

        /// <summary>
        /// Normalises a date that parses when the field loses focus; blank or unparseable text
        /// stays as typed, for validation at save.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox box)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(box.Text))
            {
                return;
            }

            if (DateEntryService.TryParse(box.Text, out _, out var normalized))
            {
                box.Text = normalized;
            }
        }

        /// <summary>
        /// On failure the message lists accepted input forms and focus returns to the field; on
        /// success the text is rewritten in normalised form.
        /// </summary>
        private bool TryGetRequiredDate(System.Windows.Controls.TextBox textBox, string fieldLabel, out DateTime date)
        {
            if (!DateEntryService.TryParse(textBox.Text, out date, out var normalized))
            {
                MessageBox.Show($"Enter a valid {fieldLabel}. Examples: 1006, 100626, 10/06/2026.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                textBox.Focus();
                return false;
            }

            textBox.Text = normalized;
            return true;
        }

        /// <summary>
        /// Checks run in order and the first failure shows a message and returns false: read-only
        /// mode (with no message), challan date format, date within the current financial year,
        /// supplier selected, at least one line with a product and Qty or Free, per-line quantity
        /// rules and batch, and the optional order date. Lines without Qty and Free are left out of
        /// the DTO.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ExecuteSaveAsync()
        {
            if (_loadReadOnly) return false;
            if (!TryGetRequiredDate(ChallanDateText, "invoice date", out var invoiceDate))
            {
                return false;
            }

            try
            {
                using var master = Master();
                new FinancialYearService(master).EnsureDateInCurrentYear(invoiceDate, "Invoice Date");
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                ChallanDateText.Focus();
                return false;
            }

            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Please select a supplier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }
            // The cast is valid because the null check above has passed and the combo's values are
            // party ids.
            var partyId = (int)PartyCombo.SelectedValue;

            var validItems = _itemViewModels?
                .Where(i => i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty))
                .ToList();
            if (validItems == null || validItems.Count == 0)
            {
                MessageBox.Show("Please add at least one item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            foreach (var line in validItems)
            {
                if (!StockBillingSettings.TryValidateLineQtyAndFree(line.Qty, line.FreeQty, false, out var qtyMsg))
                {
                    MessageBox.Show($"{qtyMsg} ({line.ProductName})", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // The helper's returned batch number replaces the line's own before the
                // required-batch check below runs.
                line.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(
                    _databaseManager,
                    line.ProductId,
                    line.BatchNo);

                if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(line.BatchNo))
                {
                    MessageBox.Show($"Batch number is required for {line.ProductName}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            DateTime? orderDate = null;
            if (!string.IsNullOrWhiteSpace(OrderDateText.Text))
            {
                if (!DateEntryService.TryParse(OrderDateText.Text, out var parsedOrderDate, out var normalizedOrderDate))
                {
                    MessageBox.Show("Enter a valid order date. Examples: 1006, 100626, 10/06/2026.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    OrderDateText.Focus();
                    return false;
                }

                OrderDateText.Text = normalizedOrderDate;
                orderDate = parsedOrderDate;
            }

            // Totals are recomputed just before building the DTO, so the screen matches what is
            // sent.
            RecalculateTotals();
            decimal.TryParse(NetTotalText.Text, out var netTotal);
            var dto = BuildPurchaseChallanDto(invoiceDate, partyId, validItems, orderDate);

            PurchaseChallan saved;
            // An existing document keeps the typed number unless it is blank or "(Auto)", and then
            // falls back to the number loaded at open. A new document sends a null number and
            // takes the one the engine returns.
            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                dto.ChallanNo = !string.IsNullOrWhiteSpace(ChallanNoText.Text) && ChallanNoText.Text != "(Auto)"
                    ? ChallanNoText.Text.Trim()
                    : _purchaseChallan?.ChallanNo ?? ChallanNoText.Text.Trim();
                saved = await _transactionEngine.UpdatePurchaseChallan(dto);
            }
            else
            {
                dto.ChallanNo = null;
                saved = await _transactionEngine.SavePurchaseChallan(dto);
            }

            // The returned number and id replace the preview, so the next save updates this
            // document instead of creating another.
            ChallanNoText.Text = saved.ChallanNo;
            _currentDocumentId = saved.Id;
            _isEditMode = saved.Id > 0;
            return true;
        }

        private PurchaseChallanDto BuildPurchaseChallanDto(
            DateTime invoiceDate,
            int partyId,
            List<PurchaseChallanItemViewModel> validItems,
            DateTime? orderDate)
        {
            // Pre-load the product masters for the items so SaleRate fallback values can be carried over
            // into the line items.
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            Dictionary<int, Product> products;
            using (var master = Master())
            {
                products = master.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
                    .ToDictionary(p => p.Id);
            }

            DateEntryService.TryParseOptional(PartyBillDateText.Text, out DateTime? partyBillDate, out string? parseMessage);
            DateEntryService.TryParseOptional(DueDateText.Text, out DateTime? dueDate, out parseMessage);

            return new PurchaseChallanDto
            {
                ChallanDate = invoiceDate,
                PartyId = partyId,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                Items = validItems.Select(itemVm =>
                {
                    // A product missing from the dictionary leaves prod null, so that line's zero
                    // sale rates stay 0. A positive sale rate on the line wins: SaleRate1 0 with a
                    // product SaleRate1 of 45.00 sends 45.00. Positive given-scheme quantities
                    // replace the line's scheme quantities.
                    products.TryGetValue(itemVm.ProductId, out var prod);
                    return new PurchaseChallanItemDto
                    {
                        ProductId = itemVm.ProductId,
                        BatchNo = itemVm.BatchNo?.Trim(),
                        ExpiryDate = itemVm.ExpiryDate,
                        Qty = itemVm.Qty,
                        FreeQty = itemVm.FreeQty,
                        Rate = itemVm.Rate,
                        Discount1 = itemVm.Discount1,
                        Discount2 = itemVm.Discount2,
                        Discount3 = itemVm.Discount3,
                        Discount4 = itemVm.Discount4,
                        GSTRate = itemVm.GSTRate,
                        Mrp = itemVm.Mrp,
                        PurchaseRate = itemVm.Rate,
                        EffectivePurchaseRate = itemVm.EPR,
                        NetPurchaseRate = itemVm.NPR,
                        SaleRate1 = itemVm.SaleRate1 > 0 ? itemVm.SaleRate1 : prod?.SaleRate1 ?? 0,
                        SaleRate2 = itemVm.SaleRate2 > 0 ? itemVm.SaleRate2 : prod?.SaleRate2 ?? 0,
                        SaleRate3 = itemVm.SaleRate3 > 0 ? itemVm.SaleRate3 : prod?.SaleRate3 ?? 0,
                        SaleRate4 = itemVm.SaleRate4 > 0 ? itemVm.SaleRate4 : prod?.SaleRate4 ?? 0,
                        SchemeQty = itemVm.GivenSchemeSaleQty > 0 ? itemVm.GivenSchemeSaleQty : itemVm.SchemeQty,
                        SchemeFreeQty = itemVm.GivenSchemeFreeQty > 0 ? itemVm.GivenSchemeFreeQty : itemVm.SchemeFreeQty,
                        SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                        IsSchemeClaim = itemVm.IsSchemeClaim,
                        SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// The document id is the saved id if any, else the loaded challan's, else 0; the number
        /// prefers the loaded challan's stored number, and the amount prefers the parsed net total
        /// text.
        /// </summary>
        public void OpenAccountPostings()
        {
            const int docType = (int)ObtaVex.Models.DocumentType.PurchaseChallan;
            var docId = _currentDocumentId > 0 ? _currentDocumentId : (_purchaseChallan?.Id ?? 0);
            var docNoSnapshot = _purchaseChallan?.ChallanNo ?? ChallanNoText.Text?.Trim();
            var docAmountSnapshot = decimal.TryParse(NetTotalText.Text, out var t)
                ? t
                : _purchaseChallan?.NetTotal ?? 0m;
            TransactionAccountPostingLauncher.TryOpenForDocument(
                (ObtaVex.Models.DocumentType)docType,
                docId,
                docNoSnapshot,
                docAmountSnapshot,
                isPurchaseBill: true,
                this);
        }

        /// <summary>
        /// Screen-wide keys, checked in order: the posting key, Alt+digit row jump, Alt+letter
        /// focus, shortcut help (Ctrl+H or Alt+H), F10 save, print and preview shortcuts, F6
        /// history panel, Escape, then F1 and F4 outside the grid, Ctrl+Insert and Ctrl+D.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
            {
                return;
            }

            // Alt plus a digit activates that row without opening help.
            if (_itemViewModels != null
                && TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                    e,
                    _itemViewModels.Count,
                    row => ActivateItemRow(row, openHelps: false)))
            {
                return;
            }

            if (_altFocusShortcuts != null && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
            {
                return;
            }

            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }

            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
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
                _historyHost?.TogglePanel();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }

            if (e.Key == Key.F1 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                OpenHelpForFocusedField(System.Windows.Input.Keyboard.FocusedElement as UIElement);
                return;
            }

            // F4 from a header field jumps to the last item's last editable column, adding a row
            // if needed; from anywhere else it returns to the remembered grid row.
            if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (IsFocusInHeaderArea() && _itemViewModels != null)
                {
                    TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                        _itemViewModels,
                        _editableGridColumns,
                        FocusGridCell,
                        AddNewItemRow);
                }
                else
                {
                    ReturnToItemsGrid();
                }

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
        /// <summary>
        /// Bubbling fallback: saves on F10 only when no preview handler has already marked the key
        /// handled.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
            }
        }

        private bool IsAnyComboBoxDropdownOpen()
        {
            if (PartyCombo.IsDropDownOpen) return true;
            if (SeriesCombo.IsDropDownOpen) return true;
            if (TransportCombo.IsDropDownOpen) return true;
            return false;
        }

        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin) return false;

            var cell = ItemsGrid.CurrentCell;
            if (cell.Item == null || cell.Column == null) return false;

            try
            {
                var cellContent = cell.Column.GetCellContent(cell.Item);
                if (cellContent?.Parent is System.Windows.Controls.DataGridCell dataGridCell)
                {
                    return dataGridCell.IsEditing;
                }
            }
            catch { }

            return false;
        }

        private bool IsFocusInItemsGrid()
        {
            return TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);
        }

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        /// <summary>
        /// The helper picks one step from where focus is, choosing between leaving the grid for the
        /// footer, focusing the first header field and trying to close the entry.
        /// </summary>
        private void HandleEscapeKey()
        {
            TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(),
                IsFocusInFooterArea(),
                ExitItemsGridToFooter,
                FocusFirstHeaderField,
                TryCloseEntry);
        }

        /// <summary>
        /// If the helper finds a row without Qty or Free, it focuses that row's product instead of
        /// leaving. Otherwise pending edits are cancelled, an empty current row is removed with
        /// renumbering and recalculation, the selection is cleared and focus moves to the levy grid
        /// or Save.
        /// </summary>
        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null
                && TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                    ItemsGrid,
                    row => row >= 0 && row < _itemViewModels.Count
                           && !StockBillingSettings.HasLineQtyOrFree(_itemViewModels[row].Qty, _itemViewModels[row].FreeQty),
                    FocusGridCell))
            {
                return;
            }

            try
            {
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch
            {
            }

            if (_itemViewModels != null)
            {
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
                    });
            }

            ClearItemsGridSelection();
            FocusAfterItemsGrid();
        }

        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
            {
                return true;
            }

            if (Keyboard.Modifiers != ModifierKeys.Alt)
            {
                return false;
            }

            // Alt combinations arrive as Key.System with the real key in SystemKey, so it is
            // unwrapped before comparing.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return key == Key.H;
        }

        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            var shortcuts = new TransactionEntryShortcutsWindow("Purchase Challan", owner);
            shortcuts.ShowDialog();
        }

        /// <summary>
        /// Only new entries preview a number again; an existing challan keeps its stored number
        /// when the series changes.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isEditMode)
            {
                PreviewInvoiceNumber();
            }
        }

        /// <summary>
        /// For a new entry ExecuteSaveAsync sends no number, so this text is only a preview; any
        /// failure shows a dash instead.
        /// </summary>
        private void PreviewInvoiceNumber()
        {
            try
            {
                var docNumberService = new DocumentNumberService(_databaseManager);
                var seriesId = SeriesCombo.SelectedValue as int?;
                ChallanNoText.Text = docNumberService.PeekNextNumber(DocumentType.PurchaseChallan, seriesId);
            }
            catch
            {
                ChallanNoText.Text = "—";
            }
        }

        /// <summary>
        /// Supplier info and the history overlay update on every change; the due date and default
        /// bill type update only when a party id is selected.
        /// </summary>
        private void PartyCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateSupplierInfoDisplay();
            if (PartyCombo.SelectedValue is int partyId)
            {
                TransactionEntryUiHelper.UpdateDueDateFromParty(
                    ChallanDateText,
                    DueDateText,
                    partyId,
                    Master);
                ApplyPartyDefaultBillType(partyId);
            }
            _historyHost?.OnPartyChanged();
        }

        /// <summary>
        /// An unknown party id leaves the bill type as it is.
        /// </summary>
        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var master = Master();
            var party = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
            {
                BillTypeCombo.SelectedItem = party.DefaultBillType;
            }
        }

        private static void SetHeaderFieldVisible(System.Windows.Controls.TextBlock label, FrameworkElement field,
            bool visible)
        {
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = visibility;
            field.Visibility = visibility;
        }

        private void UpdateSupplierInfoDisplay()
        {
            try
            {
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    SupplierInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    return;
                }

                using var master = Master();
                var selectedParty = master.Parties.AsNoTracking().Include(p => p.City)
                    .FirstOrDefault(p => p.Id == partyId);

                if (selectedParty == null)
                {
                    SupplierInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    return;
                }

                var infoParts = new List<string>();

                if (!string.IsNullOrWhiteSpace(selectedParty.AddressLine1))
                    infoParts.Add(selectedParty.AddressLine1);

                if (selectedParty.City != null)
                    infoParts.Add(selectedParty.City.Name);

                if (!string.IsNullOrWhiteSpace(selectedParty.GSTIN))
                    infoParts.Add($"GSTIN: {selectedParty.GSTIN}");

                SupplierInfoText.Text = string.Join(" | ", infoParts);

                var balance = selectedParty.ClosingBalance;
                PartyBalanceText.Text = "Ledger Bal: " + MasterDisplayFormatService.FormatLedgerBalance(balance);
            }
            catch
            {
                SupplierInfoText.Text = "";
                PartyBalanceText.Text = "";
            }
        }

        private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pending Purchase Challans — Coming Soon", "Challan", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Pending Purchase Orders — Coming Soon", "Order", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Walks up the visual tree from this control and closes the first MDI child window it
        /// finds; when there is none, nothing happens.
        /// </summary>
        private void CloseChildWindow()
        {
            for (DependencyObject? current = this; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (current is MDIChildWindow window)
                {
                    window.Close();
                    return;
                }
            }
        }

        private void BtnOutstanding_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Outstanding - Coming Soon");
        }

        private void BtnLedger_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Ledger - Coming Soon");
        }
    }
}
