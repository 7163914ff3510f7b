/*
 * Edits a stock write-off document for expired or broken batches, holding its lines in an
 * observable collection bound to the grid. Lines come either from a query of expired stock
 * filtered by company division and expiry month and year, or one at a time from product and batch
 * pickers. Header controls and the line collection feed dirty tracking and draft capture and
 * restore. Saving builds a DTO from lines with a product and positive quantity and creates or
 * updates the document depending on whether a document id is already known. The Loaded handler
 * must finish its setup before _suppressDirtyTracking is cleared, and the shared flags
 * _isEditMode, _entryMode, _entryDirty and _isSaving steer almost every handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SelfExpiryEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Created in InitDraftSupport and disposed and nulled on Unloaded, so every draft call
        /// goes through a null check and does nothing before setup or after unload.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        /// <summary>
        /// Null for a brand-new document; SeriesCombo_SelectionChanged and the Loaded handler use
        /// this to tell new entries from opened ones.
        /// </summary>
        private readonly SelfExpiryEntry? _entry;
        /// <summary>
        /// Single source of truth for the grid rows; draft capture, item totals, validation and the
        /// save DTO all read from this collection.
        /// </summary>
        private readonly ObservableCollection<SelfExpiryLineItem> _items = new();
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly SelfExpiryQueryService _queryService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// Stays AutoGenerate when an existing entry is opened, because PromptEntryMode runs only
        /// for new or reset entries.
        /// </summary>
        private StockAdjustmentEntryMode _entryMode = StockAdjustmentEntryMode.AutoGenerate;
        private bool _isEditMode;
        /// <summary>
        /// Zero means the document has never been saved; ExecuteSaveAsync picks the update path
        /// only when this is positive.
        /// </summary>
        private int _currentDocumentId;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private readonly SelfExpiryDisposition _defaultDisposition;
        /// <summary>
        /// Set once a mode is picked or an existing entry is bound; a cancelled prompt leaves it
        /// unchanged.
        /// </summary>
        private bool _modeChosen;
        /// <summary>
        /// Reentrancy guard so a second F1 or Add Line press cannot open another product picker
        /// while one is showing.
        /// </summary>
        private bool _isHelpWindowOpen;
        /// <summary>
        /// Shared by Save_Click and EnsureDocumentSavedForActionAsync so two saves cannot overlap
        /// while one awaits the engine.
        /// </summary>
        private bool _isSaving;
        private bool _entryDirty;
        /// <summary>
        /// Starts true so the values written during construction and Loaded don't count as user
        /// edits; cleared only at the end of the Loaded handler.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        private TransactionEntryLiveSettings? _liveSettings;
        /// <summary>
        /// Maps setting keys to header controls case-insensitively; rebuilt by ApplyEntrySettings
        /// and null until it first runs, which also blocks keyboard wiring.
        /// </summary>
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private bool _headerNavigationWired;
        /// <summary>
        /// Keys of the grid columns the user may edit, in the order Enter navigation visits them;
        /// the first one is where focus lands on the grid.
        /// </summary>
        private string[] _editableGridColumns = Array.Empty<string>();
        private const string EntryGridSettingsKey = "SelfExpiryEdit";


        #region Draft Save/Resume

        string ITransactionEntryDraftProvider.ScreenKey => "SelfExpiry";
        string ITransactionEntryDraftProvider.ScreenTitle => TransactionEntryDraftScreenKeys.GetDisplayTitle("SelfExpiry");

        /// <summary>
        /// The host gets a lambda instead of a copy of _entryDirty, so it always reads the current
        /// flag.
        /// </summary>
        public void InitDraftSupport()
        {
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // Disposing on Unloaded ties the host's lifetime to the control's presence in the
            // visual tree.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        public void NotifyDraftChanged()
        {
            _draftHost?.ScheduleSave();
        }

        public void OnDraftSavedSuccessfully()
        {
            _draftHost?.ClearDraftAfterSave();
        }

        public void OnDraftDiscarded()
        {
            _draftHost?.DiscardDraft();
        }

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// Public entry point that forwards to the explicit interface implementation, so callers
        /// that hold the concrete type can restore without casting.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);
        }

        /// <summary>
        /// Reports content when any line has a product and positive quantity, or when remarks, a
        /// month above zero, or year text is present; &amp;&amp; binds tighter than ||, so the
        /// month test is evaluated as one clause.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (_items.Any(i => i.ProductId > 0 && i.Qty > 0))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(RemarksText.Text) ||
                   ExpiryMonthCombo.SelectedValue is int m && m > 0 ||
                   !string.IsNullOrWhiteSpace(ExpiryYearText.Text);
        }

        /// <summary>
        /// Builds the resumable snapshot: lines need a product to be kept even with zero quantity,
        /// while the summary counts only lines with quantity and totals Amount across every row.
        /// </summary>
        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            var items = _items
                .Where(i => i.ProductId > 0)
                .Select(i => new SelfExpiryDraftItemLine
                {
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    BatchNo = i.BatchNo,
                    ExpiryText = i.ExpiryText,
                    Qty = i.Qty,
                    AvailableQty = i.AvailableQty,
                    Rate = i.Rate
                })
                .ToList();

            var payload = new SelfExpiryEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                EntryDateText = EntryDateText.Text,
                ExpiryMonth = ExpiryMonthCombo.SelectedValue as int? ?? 0,
                ExpiryYear = int.TryParse(ExpiryYearText.Text?.Trim(), out var y) ? y : 0,
                Remarks = RemarksText.Text,
                Items = items
            };

            var summary = new TransactionEntryDraftSummary
            {
                ItemCount = items.Count(i => i.Qty > 0),
                NetTotal = _items.Sum(i => i.Amount),
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                "SelfExpiry",
                TransactionEntryDraftScreenKeys.GetDisplayTitle("SelfExpiry"),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        /// <summary>
        /// Rehydrates header and lines from a draft; a payload that fails to deserialize to null
        /// leaves the screen untouched.
        /// </summary>
        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            var payload = draft.DeserializePayload<SelfExpiryEntryDraftPayload>();
            if (payload == null)
            {
                return;
            }

            // Dirty tracking is suspended so the bulk writes below don't each mark the entry
            // dirty; the finally block re-enables it even if a line fails to convert.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                EntryDateText.Text = payload.EntryDateText ?? DateEntryService.ToDisplayString(DateTime.Today);

                if (payload.ExpiryMonth > 0)
                {
                    ExpiryMonthCombo.SelectedValue = payload.ExpiryMonth;
                }

                if (payload.ExpiryYear > 0)
                {
                    ExpiryYearText.Text = payload.ExpiryYear.ToString(CultureInfo.InvariantCulture);
                }

                RemarksText.Text = payload.Remarks ?? string.Empty;

                // Replaces every line rather than merging, renumbering serials from 1 in payload
                // order.
                _items.Clear();
                var serial = 1;
                foreach (var line in payload.Items)
                {
                    _items.Add(new SelfExpiryLineItem
                    {
                        SerialNo = serial++,
                        ProductId = line.ProductId,
                        ProductName = line.ProductName ?? string.Empty,
                        BatchNo = line.BatchNo ?? string.Empty,
                        ExpiryText = line.ExpiryText ?? string.Empty,
                        Qty = line.Qty,
                        AvailableQty = line.AvailableQty,
                        Rate = line.Rate,
                        Disposition = _defaultDisposition
                    });
                }

                UpdateItemCount();
                // Restored content has not been saved, so it is marked dirty explicitly rather
                // than through the suppressed tracking.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Prefers the active financial year and falls back to the first available; returns null
        /// when no years exist, which leaves the summary label empty.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        #endregion

        /// <summary>
        /// Resolves the query service and data bridge from the application container while taking
        /// the database manager and engine as arguments; binding ItemsSource here lets later
        /// collection changes show up in the grid without rebinding.
        /// </summary>
        public SelfExpiryEditControl(SelfExpiryEntry? entry, IDatabaseManager databaseManager, ITransactionEngine transactionEngine, bool isEditMode = false, Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SelfExpiryEntry");
            _entry = entry;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _queryService = App.Services.GetRequiredService<SelfExpiryQueryService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _isEditMode = isEditMode;
            // An opened entry supplies its id so that save updates rather than inserts; a new one
            // starts at 0.
            _currentDocumentId = entry?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _defaultDisposition = SelfExpirySettingsService.DefaultDisposition;
            ItemsGrid.ItemsSource = _items;
        }

        /// <summary>
        /// Setup order matters: lookups and settings must exist before navigation is wired, and the
        /// document state must be bound before dirty tracking is enabled at the very end.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);

            using var db = _databaseManager.GetActiveYearContext();
            // The schema check runs before document series are read from the same context.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);
            AccountingVoucherEntrySupport.LoadDocumentSeries(
                SeriesCombo,
                db,
                DocumentType.SelfExpiryWriteOff,
                PreviewEntryNumber);

            LoadFilterLookups();

            // Created only once, so a control that loads again does not register a second settings
            // listener.
            if (_liveSettings == null)
            {
                _liveSettings = new TransactionEntryLiveSettings("SelfExpiryEntry", ApplyEntrySettings);
            }

            // Must run before WireKeyboardNavigation, which returns early while _headerFieldMap is
            // still null.
            ApplyEntrySettings();
            WireKeyboardNavigation();
            TransactionEntryUiHelper.ConfigureEntryItemsGrid(ItemsGrid, "SelfExpiryEntry", EntryGridSettingsKey);

            // A new document gets today's date, the current month and year as expiry filter, a
            // previewed number and the mode prompt; an opened one is bound from its stored values.
            if (_entry == null)
            {
                EntryDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                SetDefaultExpiryFilter();
                PreviewEntryNumber();
                PromptEntryMode();
            }
            else
            {
                _modeChosen = true;
                BindExistingEntry(_entry);
            }

            // Runs after either branch so button visibility reflects the chosen mode and edit
            // state.
            ApplyModeUi();
            TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);
            WireEntryDirtyTracking();
            InitDraftSupport();
            // From here on, header edits and collection changes mark the entry dirty.
            _suppressDirtyTracking = false;
        }

        /// <summary>
        /// Asks whether lines will be picked by hand or fetched; any choice other than Cancel or
        /// the primary button selects auto fetch.
        /// </summary>
        private void PromptEntryMode()
        {
            var choice = ThreeChoiceDialog.Show(
                Window.GetWindow(this),
                "Self Expiry / Breakage",
                "How do you want to enter this self-expiry document?",
                "Manual Entry — pick product/batch lines",
                "Auto Fetch — load expired stock from filters",
                "Cancel");

            if (choice == ThreeChoiceDialog.Choice.Cancel)
            {
                // Closing is queued at Background priority instead of called directly, so it runs
                // after the dialog has returned and the current load or reset has finished.
                Dispatcher.BeginInvoke(new Action(CloseEntry), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            _entryMode = choice == ThreeChoiceDialog.Choice.Primary
                ? StockAdjustmentEntryMode.Manual
                : StockAdjustmentEntryMode.AutoGenerate;
            _modeChosen = true;
            EntryModeText.Text = _entryMode == StockAdjustmentEntryMode.Manual ? "Manual" : "Auto Fetch";
        }

        /// <summary>
        /// Shows Fetch only for a new auto entry and Add Line only for a new manual entry; filters
        /// are enabled in auto or edit mode, so a new manual entry is the one case where they are
        /// locked.
        /// </summary>
        private void ApplyModeUi()
        {
            var auto = _entryMode == StockAdjustmentEntryMode.AutoGenerate;
            FetchButton.Visibility = auto && !_isEditMode ? Visibility.Visible : Visibility.Collapsed;
            AddLineButton.Visibility = !auto && !_isEditMode ? Visibility.Visible : Visibility.Collapsed;

            var filtersEditable = auto && !_isEditMode;
            CompanyCombo.IsEnabled = filtersEditable || _isEditMode;
            ExpiryMonthCombo.IsEnabled = filtersEditable || _isEditMode;
            ExpiryYearText.IsReadOnly = !filtersEditable && !_isEditMode;

            StatusTextBlock.Text = auto
                ? "F8=Save | Esc=Close | set filters → Fetch → edit Qty / Disposition"
                : "F8=Save | Esc=Close | Add Line / F1 on grid for product & batch";
        }

        /// <summary>
        /// The dirty flag respects suppression, but the draft host is notified on every call
        /// regardless.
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
        /// Header controls and the line collection report changes through the same callback, each
        /// checking the suppression flag through the lambda.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                [SeriesCombo],
                [EntryDateText, RemarksText]);

            TransactionEntryExitHelper.WireCollectionDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                _items,
                _items);
        }

        /// <summary>
        /// Opens the series drop-down on first focus only for a new document with more than one
        /// series; returning false lets the focus helper fall back to the normal first field.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
            {
                return false;
            }

            // The pattern is not > 1 is also true when ItemsSource is null or not a list, so a
            // missing list counts as a single series.
            if ((SeriesCombo.ItemsSource as System.Collections.IList)?.Count is not > 1)
            {
                return false;
            }

            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Applies the per-screen header visibility, tab order and editable grid columns from
        /// stored settings; it is also the callback given to the live settings object.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("SelfExpiryEntry");

            // A key missing from the settings counts as visible, so new fields show by default.
            bool HeaderVisible(string key) =>
                settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

            SeriesCombo.Visibility = HeaderVisible("Series") ? Visibility.Visible : Visibility.Collapsed;
            EntryNoText.Visibility = HeaderVisible("EntryNo") ? Visibility.Visible : Visibility.Collapsed;
            EntryDateText.Visibility = HeaderVisible("Date") ? Visibility.Visible : Visibility.Collapsed;
            EntryModeText.Visibility = HeaderVisible("EntryMode") ? Visibility.Visible : Visibility.Collapsed;
            // The document block border hides only when all four of its fields are hidden.
            DocBlockBorder.Visibility = HeaderVisible("Series") || HeaderVisible("EntryNo") ||
                                        HeaderVisible("Date") || HeaderVisible("EntryMode")
                ? Visibility.Visible
                : Visibility.Collapsed;

            TransactionEntryLiveSettings.SetHeaderFieldVisible(CompanyLabel, CompanyCombo, HeaderVisible("Company"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(ExpiryMonthLabel, ExpiryMonthCombo, HeaderVisible("ExpiryMonth"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(ExpiryYearLabel, ExpiryYearText, HeaderVisible("ExpiryYear"));

            // Fetch and Add Line need both the visibility setting and the matching mode, and
            // neither shows in edit mode.
            FetchButton.Visibility = HeaderVisible("Fetch") &&
                                     _entryMode == StockAdjustmentEntryMode.AutoGenerate && !_isEditMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            AddLineButton.Visibility = HeaderVisible("AddLine") &&
                                       _entryMode == StockAdjustmentEntryMode.Manual && !_isEditMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            FilterBlockBorder.Visibility = HeaderVisible("Company") ||
                                           HeaderVisible("ExpiryMonth") ||
                                           HeaderVisible("ExpiryYear") ||
                                           HeaderVisible("Fetch") ||
                                           HeaderVisible("AddLine")
                ? Visibility.Visible
                : Visibility.Collapsed;

            RemarksText.Visibility = HeaderVisible("Remarks") ? Visibility.Visible : Visibility.Collapsed;
            OtherBlockBorder.Visibility = HeaderVisible("Remarks") ? Visibility.Visible : Visibility.Collapsed;

            var fieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["EntryNo"] = EntryNoText,
                ["Date"] = EntryDateText,
                ["EntryMode"] = EntryModeText,
                ["Company"] = CompanyCombo,
                ["ExpiryMonth"] = ExpiryMonthCombo,
                ["ExpiryYear"] = ExpiryYearText,
                ["Fetch"] = FetchButton,
                ["AddLine"] = AddLineButton,
                ["Remarks"] = RemarksText
            };
            TransactionEntryUiHelper.ApplyTabIndex(fieldMap, settings.HeaderFields);
            _headerFieldMap = fieldMap;
            _headerFieldSettings = settings.HeaderFields;
            // Recomputed here because column visibility or editability can change with the
            // settings just read.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid, "SelfExpiryEntry", EntryGridSettingsKey);
            ApplySeriesNavigationRules();
        }

        /// <summary>
        /// A series combo with at most one entry is taken out of the tab order; otherwise its
        /// stored visible and TabStop settings decide, and a missing setting leaves it unchanged.
        /// </summary>
        private void ApplySeriesNavigationRules()
        {
            var settings = TransactionEntrySettingsService.GetSettings("SelfExpiryEntry");
            var seriesSetting = settings.HeaderFields.FirstOrDefault(f =>
                f.Key == "Series");
            // The pattern is <= 1 is false when ItemsSource is null, so an unloaded list falls
            // through to the stored setting instead of disabling the tab stop.
            if ((SeriesCombo.ItemsSource as System.Collections.IList)?.Count is <= 1)
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            if (seriesSetting != null)
            {
                SeriesCombo.IsTabStop = seriesSetting.IsVisible && seriesSetting.TabStop;
            }
        }

        /// <summary>
        /// Wires header key handling once per control instance; the flag prevents doubled handlers
        /// if Loaded fires again.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired || _headerFieldMap == null)
            {
                return;
            }

            _headerNavigationWired = true;

            var hotKeyActions = new Dictionary<FrameworkElement, Action>
            {
                [SeriesCombo] = ShowSeriesHelp,
                [FetchButton] = () => FetchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                [AddLineButton] = () => AddLineButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))
            };

            // Distinct guards against attaching two handlers to one element if the map ever points
            // two keys at the same control.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                element.PreviewKeyDown += (_, e) =>
                {
                    // F1 on the series combo is handled here directly and marked handled so it
                    // does not reach the grid or window shortcuts.
                    if (e.Key == Key.F1 && ReferenceEquals(element, SeriesCombo))
                    {
                        e.Handled = true;
                        ShowSeriesHelp();
                    }
                };
            }

            // MoveToItemsGrid is passed as the action for leaving the last header field.
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                hotKeyActions,
                MoveToItemsGrid);

            TransactionFieldInputHelper.AttachDateField(EntryDateText);
            TransactionFieldInputHelper.AttachNumericField(ExpiryYearText);
        }

        /// <summary>
        /// Returns an empty array until ApplyEntrySettings has stored the field map and settings,
        /// so early focus requests find nothing to focus.
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap == null || _headerFieldSettings == null)
            {
                return Array.Empty<UIElement>();
            }

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        /// <summary>
        /// An empty new manual entry opens the product picker instead of focusing an empty grid;
        /// otherwise focus moves to the first row.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_items.Count == 0 && !_isEditMode && _entryMode == StockAdjustmentEntryMode.Manual)
            {
                AddManualLine();
                return;
            }

            // Deferred at Input priority so the current key event finishes before the grid takes
            // focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ItemsGrid.Focus();
                if (_items.Count > 0)
                {
                    // Falls back to the Qty column when settings leave no editable columns.
                    FocusGridCell(0, _editableGridColumns.FirstOrDefault() ?? "Qty");
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusGridCell(int rowIndex, string columnKey)
        {
            TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnKey, null);
        }

        /// <summary>
        /// Enter, other navigation keys and F1 are tried in that order, each stopping further
        /// handling once consumed.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionEntryItemGridNavigationHelper.TryHandleEnterKey(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    FocusGridCell,
                    () =>
                    {
                        // Pressing Enter past the last editable cell adds another line in a new
                        // manual entry; otherwise focus moves to the Save button.
                        if (_entryMode == StockAdjustmentEntryMode.Manual && !_isEditMode)
                        {
                            AddManualLine();
                        }
                        else
                        {
                            EditToolbar.FocusSave();
                        }
                    }))
            {
                return;
            }

            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    FocusGridCell,
                    () => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields)))
            {
                return;
            }

            // F1 on the grid opens the product picker only for a new manual entry.
            if (e.Key == Key.F1 && _entryMode == StockAdjustmentEntryMode.Manual && !_isEditMode)
            {
                e.Handled = true;
                AddManualLine();
            }
        }

        /// <summary>
        /// Opens the series drop-down only when there is a real choice; null or single-item lists
        /// do nothing.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if ((SeriesCombo.ItemsSource as System.Collections.IList)?.Count is not > 1)
            {
                return;
            }

            SeriesCombo.IsDropDownOpen = true;
            SeriesCombo.Focus();
        }

        /// <summary>
        /// Loads the company filter and the month list; both come from the master context, which is
        /// disposed when the method ends.
        /// </summary>
        private void LoadFilterLookups()
        {
            using var master = _databaseManager.GetMasterContext();
            var divisions = master.CompanyDivisions
                .AsNoTracking()
                .Where(d => d.IsActive)
                .OrderBy(d => d.Name)
                .Select(d => new CompanyDivisionOption { Id = d.Id, Name = d.Name })
                .ToList();

            // The "All Companies" row has a null Id and sits first, so index 0 means no division
            // filter and SelectedValue as int? yields null.
            CompanyCombo.ItemsSource = new List<CompanyDivisionOption>
            {
                new() { Id = null, Name = "All Companies" }
            }.Concat(divisions).ToList();
            CompanyCombo.SelectedIndex = 0;

            // Month names come from the invariant culture, giving January to December regardless
            // of the user's locale.
            var months = Enumerable.Range(1, 12)
                .Select(m => new MonthOption
                {
                    Value = m,
                    Label = CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(m)
                })
                .ToList();
            ExpiryMonthCombo.ItemsSource = months;
            ExpiryMonthCombo.DisplayMemberPath = nameof(MonthOption.Label);
            // With this path SelectedValue is the month number 1 to 12, which the as int? casts
            // elsewhere rely on.
            ExpiryMonthCombo.SelectedValuePath = nameof(MonthOption.Value);
        }

        private void SetDefaultExpiryFilter()
        {
            var today = DateTime.Today;
            ExpiryMonthCombo.SelectedValue = today.Month;
            ExpiryYearText.Text = today.Year.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies a saved entry into the header and lines; in edit mode the filter controls and
        /// line buttons are disabled because lines must not be replaced or added.
        /// </summary>
        private void BindExistingEntry(SelfExpiryEntry entry)
        {
            EntryNoText.Text = entry.EntryNo;
            EntryDateText.Text = DateEntryService.ToDisplayString(entry.EntryDate);
            RemarksText.Text = entry.Remarks ?? string.Empty;

            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, entry.DocumentSeriesId, _isEditMode);

            ExpiryMonthCombo.SelectedValue = entry.ExpiryUpToMonth;
            ExpiryYearText.Text = entry.ExpiryUpToYear.ToString(CultureInfo.InvariantCulture);

            // A saved entry with no division selects "All Companies" rather than leaving the
            // previous selection.
            if (entry.CompanyDivisionId.HasValue)
            {
                CompanyCombo.SelectedValue = entry.CompanyDivisionId.Value;
            }
            else
            {
                CompanyCombo.SelectedIndex = 0;
            }

            EntryModeText.Text = "Saved";

            if (_isEditMode)
            {
                CompanyCombo.IsEnabled = false;
                ExpiryMonthCombo.IsEnabled = false;
                ExpiryYearText.IsReadOnly = true;
                FetchButton.IsEnabled = false;
                AddLineButton.IsEnabled = false;
            }

            LoadExistingItems(entry);
            UpdateItemCount();
        }

        /// <summary>
        /// Rebuilds the grid from saved items, looking up names, packs and divisions from the
        /// master data because the items store only product ids.
        /// </summary>
        private void LoadExistingItems(SelfExpiryEntry entry)
        {
            _items.Clear();
            if (entry.Items == null || entry.Items.Count == 0)
            {
                return;
            }

            var productMeta = LoadProductMetadata(entry.Items.Select(i => i.ProductId).Distinct());
            var serial = 1;
            foreach (var item in entry.Items)
            {
                // A product missing from master data leaves meta at its default tuple of nulls, so
                // its name, pack and division show as empty strings.
                productMeta.TryGetValue(item.ProductId, out var meta);
                _items.Add(new SelfExpiryLineItem
                {
                    SerialNo = serial++,
                    ProductId = item.ProductId,
                    ProductName = meta.Name ?? string.Empty,
                    Pack = meta.Pack ?? string.Empty,
                    BatchNo = item.BatchNo,
                    ExpiryDate = item.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                    AvailableQty = item.AvailableQty,
                    Qty = item.Qty,
                    Rate = item.Rate,
                    Disposition = item.Disposition,
                    CompanyDivisionName = meta.Division ?? string.Empty
                });
            }
        }

        /// <summary>
        /// Resolves product names, packs and division names in two queries instead of one query per
        /// line; products that no longer exist are simply absent from the result.
        /// </summary>
        private Dictionary<int, (string? Name, string? Pack, string? Division)> LoadProductMetadata(
            IEnumerable<int> productIds)
        {
            var ids = productIds.ToList();
            // Returns early so an empty id list never opens a master context.
            if (ids.Count == 0)
            {
                return new Dictionary<int, (string?, string?, string?)>();
            }

            using var master = _databaseManager.GetMasterContext();
            var products = master.Products
                .AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .Select(p => new { p.Id, p.ItemName, p.Pack, p.CompanyDivisionId })
                .ToList();

            var divisionIds = products
                .Where(p => p.CompanyDivisionId.HasValue)
                .Select(p => p.CompanyDivisionId!.Value)
                .Distinct()
                .ToList();
            var divisionNames = master.CompanyDivisions
                .AsNoTracking()
                .Where(d => divisionIds.Contains(d.Id))
                .ToDictionary(d => d.Id, d => d.Name);

            return products.ToDictionary(
                p => p.Id,
                p => (
                    p.ItemName,
                    p.Pack ?? string.Empty,
                    p.CompanyDivisionId.HasValue
                        ? divisionNames.GetValueOrDefault(p.CompanyDivisionId.Value, string.Empty)
                        : string.Empty
                ));
        }

        /// <summary>
        /// Shows the next number for the selected series, passing null when no series is selected.
        /// </summary>
        private void PreviewEntryNumber()
        {
            AccountingVoucherEntrySupport.PreviewVoucherNumber(
                EntryNoText,
                _databaseManager,
                DocumentType.SelfExpiryWriteOff,
                SeriesCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Only documents that were new when the control opened preview a number on series change;
        /// opened entries keep their stored number.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_entry == null)
            {
                PreviewEntryNumber();
            }
        }

        /// <summary>
        /// Rewrites a parseable date into its normalized display form on focus loss; unparseable
        /// text stays as typed so save validation can report it.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text))
            {
                return;
            }

            if (DateEntryService.TryParse(tb.Text, out var date, out var normalized))
            {
                tb.Text = normalized;
            }
        }

        /// <summary>
        /// Replaces all lines with the expired stock matching the company, month and year filters;
        /// each line starts with its full available quantity.
        /// </summary>
        private async void FetchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isEditMode || _entryMode != StockAdjustmentEntryMode.AutoGenerate)
            {
                return;
            }

            if (!TryGetExpiryFilter(out var month, out var year))
            {
                return;
            }

            try
            {
                // The button stays disabled during the await so a second click cannot start an
                // overlapping fetch.
                FetchButton.IsEnabled = false;
                StatusTextBlock.Text = "Fetching expired stock...";
                var divisionId = CompanyCombo.SelectedValue as int?;
                var candidates = await _queryService.FetchExpiredStockAsync(divisionId, month, year);

                // Clearing happens only after the query returns, so a failed fetch keeps the
                // previous lines.
                _items.Clear();
                var serial = 1;
                foreach (var c in candidates)
                {
                    _items.Add(new SelfExpiryLineItem
                    {
                        SerialNo = serial++,
                        ProductId = c.ProductId,
                        ProductName = c.ProductName,
                        Pack = c.Pack,
                        BatchNo = c.BatchNo,
                        ExpiryDate = c.ExpiryDate,
                        ExpiryText = ExpiryDateService.ToDisplayString(c.ExpiryDate),
                        AvailableQty = c.AvailableQty,
                        Qty = c.AvailableQty,
                        Rate = c.Rate,
                        Disposition = _defaultDisposition,
                        CompanyDivisionName = c.CompanyName ?? string.Empty
                    });
                }

                UpdateItemCount();
                StatusTextBlock.Text = candidates.Count == 0
                    ? "No expired stock found for the selected filter."
                    : $"Loaded {candidates.Count} expired batch(es).";

                if (_items.Count > 0)
                {
                    MoveToItemsGrid();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fetch failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusTextBlock.Text = "Fetch failed.";
            }
            finally
            {
                // Re-enabled on success or failure, but kept disabled in edit mode.
                FetchButton.IsEnabled = !_isEditMode;
            }
        }

        private void AddLineButton_Click(object sender, RoutedEventArgs e)
        {
            AddManualLine();
        }

        /// <summary>
        /// Adds one line by product and batch selection; the guards keep it to new manual entries
        /// and block reentry while a picker is open.
        /// </summary>
        private void AddManualLine()
        {
            if (_isEditMode || _entryMode != StockAdjustmentEntryMode.Manual || _isHelpWindowOpen)
            {
                return;
            }

            _isHelpWindowOpen = true;
            try
            {
                using var master = _databaseManager.GetMasterContext();
                var masterSelection = new MasterSelectionService(master, new ThemeService());

                var selected = masterSelection.ShowSelectionWindow<Product>(
                    "Select Product",
                    MasterSelectionService.GetProductColumns(),
                    query => query.Where(p => p.IsActive));

                if (selected == null)
                {
                    return;
                }

                // Negative stock is allowed and locked batches are excluded; a product with one
                // batch skips the batch picker.
                var batches = _salesEntryDataBridge.GetStockBatchesForProduct(
                    selected.Id,
                    allowNegative: true,
                    productSnapshot: null,
                    forSalesBilling: false,
                    includeLocked: false);

                StockBatch? batch = null;
                if (batches.Count == 1)
                {
                    batch = batches[0];
                }
                else if (batches.Count > 1)
                {
                    batch = masterSelection.ShowSelectionWindow(
                        InventoryLabelSettings.SelectBatchTitle,
                        batches.Cast<object>(),
                        quickFilters: StockBatchHelpSettings.CreateQuickFilters(),
                        entityType: typeof(StockBatch),
                        settingsKey: "StockBatch",
                        selectionMemoryKey: $"StockBatch_{selected.Id}") as StockBatch;
                    if (batch == null)
                    {
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("No stock batches found for this product.", "No Batch", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A product and batch pair may appear only once; batch numbers compare
                // case-insensitively, so "b1" and "B1" count as the same batch.
                if (_items.Any(i => i.ProductId == selected.Id &&
                                     string.Equals(i.BatchNo, batch.BatchNo, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This product/batch is already on the list.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _items.Add(new SelfExpiryLineItem
                {
                    SerialNo = _items.Count + 1,
                    ProductId = selected.Id,
                    ProductName = selected.ItemName,
                    Pack = selected.Pack ?? string.Empty,
                    BatchNo = batch.BatchNo,
                    ExpiryDate = batch.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(batch.ExpiryDate),
                    AvailableQty = batch.ClosingQty,
                    Qty = batch.ClosingQty,
                    Rate = batch.PurchaseRate > 0 ? batch.PurchaseRate : selected.PurchaseRate,
                    Disposition = _defaultDisposition,
                    CompanyDivisionName = string.Empty
                });

                // Set directly in addition to the collection tracking so the entry counts as dirty
                // regardless of suppression.
                _entryDirty = true;
                NotifyDraftChanged();
                UpdateItemCount();
                // The list now has at least one row, so this focuses the grid rather than
                // reopening the picker; the new row's Qty cell is then focused.
                MoveToItemsGrid();
                if (_items.Count > 0)
                {
                    FocusGridCell(_items.Count - 1, "Qty");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Add line failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Released in finally so a failed or cancelled pick never leaves further additions
                // blocked.
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Validates the filter and reports the first problem; month must be 1 to 12 and year at
        /// least 2000, so "1999" or blank text fails and focuses the year box.
        /// </summary>
        private bool TryGetExpiryFilter(out int month, out int year)
        {
            month = ExpiryMonthCombo.SelectedValue as int? ?? 0;
            year = 0;
            if (month < 1 || month > 12)
            {
                MessageBox.Show("Select a valid expiry month.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!int.TryParse(ExpiryYearText.Text?.Trim(), out year) || year < 2000)
            {
                MessageBox.Show("Enter a valid expiry year.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                ExpiryYearText.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blocks editing of read-only columns by matching header text, so renaming a header in the
        /// layout changes which columns can be edited.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            switch (e.Column?.Header?.ToString() ?? string.Empty)
            {
                case "#":
                case "Product":
                case "Pack":
                case "Batch":
                case "Expiry":
                case "Avail Qty":
                case "Amount":
                case "Company / Division":
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// Only Qty and Rate editors get the numeric text-box preparation.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox textBox)
            {
                return;
            }

            var header = e.Column.Header?.ToString() ?? string.Empty;
            if (header is "Qty" or "Rate")
            {
                TransactionFieldInputHelper.PrepareGridEditorTextBox(textBox, false);
            }
        }

        /// <summary>
        /// Re-checks Qty after a committed Qty or Rate edit and refreshes totals.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not SelfExpiryLineItem line)
            {
                return;
            }

            var header = e.Column.Header?.ToString() ?? string.Empty;
            if (header is not ("Qty" or "Rate"))
            {
                return;
            }

            // Deferred because the binding has not yet written the new value to the line when
            // CellEditEnding fires; at Background priority the line already holds it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Example: available 10 and typed 12 shows a warning and resets Qty to 10.
                if (header == "Qty" && line.Qty > line.AvailableQty)
                {
                    MessageBox.Show(
                        $"Qty {line.Qty:N2} exceeds available {line.AvailableQty:N2} for batch {line.BatchNo}.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    line.Qty = line.AvailableQty;
                }

                UpdateItemCount();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Counts and totals only lines with a product and positive quantity, matching what
        /// ExecuteSaveAsync sends.
        /// </summary>
        private void UpdateItemCount()
        {
            var count = _items.Count(i => i.ProductId > 0 && i.Qty > 0);
            var total = _items.Where(i => i.ProductId > 0 && i.Qty > 0).Sum(i => i.Amount);
            ItemCountText.Text = $"Items: {count} | Amount: {total:N2}";
        }

        /// <summary>
        /// Print and preview shortcuts are tried first; the rest go to the common save and close
        /// handling.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                    e,
                    () => Print_Click(sender, new RoutedEventArgs()),
                    () => Preview_Click(sender, new RoutedEventArgs())))
            {
                return;
            }

            AccountingVoucherEntrySupport.HandleCommonShortcuts(e, () => Save_Click(sender, new RoutedEventArgs()), CloseEntry);
        }

        /// <summary>
        /// Saves, then clears the dirty flag and the stored draft before handing off to the
        /// post-save actions of list refresh, close, reset or print.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // Ignores a repeat F8 or click while a save is awaiting the engine.
            if (_isSaving)
            {
                return;
            }

            try
            {
                _isSaving = true;
                if (await ExecuteSaveAsync())
                {
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                    {
                        ScreenKey = "SelfExpiryEntry",
                        DocumentId = _currentDocumentId,
                        SuccessMessage = "Self expiry entry saved successfully.",
                        OnListRefresh = _onSaveCallback,
                        OnClose = CloseEntry,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                    });
                }
            }
            catch (Exception ex)
            {
                // Prefers the inner exception message, which usually carries the underlying
                // database error.
                var errorMsg = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show($"Error: {errorMsg}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Printing needs a saved, clean document, so unsaved work is offered a save first.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPrintDocument("SelfExpiryEntry", _currentDocumentId, null, showMessages: true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPreviewDocument(
                "SelfExpiryEntry",
                _currentDocumentId,
                null,
                showMessages: true,
                context: this);
        }

        /// <summary>
        /// Export cancellation is reported as a failed result with a fixed message; that message is
        /// matched here so a cancel shows no warning.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
            {
                return;
            }

            var exportService = App.Services.GetRequiredService<TransactionBillExportService>();
            var result = exportService.ExportWithDialog("SelfExpiryEntry", _currentDocumentId);
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reloads the saved document with its items and rebinds it, discarding unsaved edits on
        /// screen.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved entry.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = _databaseManager.GetActiveYearContext();
                var fresh = db.SelfExpiryEntries
                    .Include(x => x.Items)
                    .FirstOrDefault(x => x.Id == _currentDocumentId);

                if (fresh == null)
                {
                    MessageBox.Show("Self expiry entry not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Forced to edit mode so the rebind locks the filters and line buttons.
                _isEditMode = true;
                BindExistingEntry(fresh);
                // Rebinding raises the collection and field dirty tracking, so the flag is cleared
                // afterwards to reflect that the screen matches the database.
                _entryDirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true straight away for a saved document with no pending edits; otherwise asks,
        /// saves, refreshes the list and reports whether a document id now exists.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
            {
                return true;
            }

            var answer = MessageBox.Show(
                $"Save the entry before {actionName}?",
                "Save required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return false;
            }

            // Checked after the prompt so an in-flight save still blocks this one even if the user
            // answered Yes.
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
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Clears the screen for another new document after a save and asks for the mode again; a
        /// cancel there queues the close.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SelfExpiryEntry");
            _isEditMode = false;
            _currentDocumentId = 0;
            RemarksText.Text = string.Empty;
            EntryDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            SetDefaultExpiryFilter();
            PreviewEntryNumber();
            _items.Clear();
            UpdateItemCount();
            // Cleared after the fields and lines are reset, since those writes pass through dirty
            // tracking.
            _entryDirty = false;
            PromptEntryMode();
            ApplyModeUi();
            if (_modeChosen)
            {
                TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseEntry();
        }

        /// <summary>
        /// Validates the header and lines, builds the DTO and either updates the known document or
        /// creates a new one; returns false with a message on any validation failure.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            if (!AccountingVoucherEntrySupport.TryParseDate(EntryDateText, out var entryDate))
            {
                MessageBox.Show("Enter a valid entry date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                EntryDateText.Focus();
                return false;
            }

            // Defaults to the current month when nothing is selected; the auto and edit branches
            // overwrite it through TryGetExpiryFilter.
            var month = ExpiryMonthCombo.SelectedValue as int? ?? DateTime.Today.Month;
            int year;
            // Only a new manual entry takes this branch, where an invalid year falls back silently
            // to the current year; example: year text "abc" saves with this year.
            if (!(_entryMode == StockAdjustmentEntryMode.AutoGenerate || _isEditMode))
            {
                if (!int.TryParse(ExpiryYearText.Text?.Trim(), out year) || year < 2000)
                {
                    year = DateTime.Today.Year;
                }
            }
            else if (!TryGetExpiryFilter(out month, out year))
            {
                return false;
            }

            // Zero-quantity lines and rows without a product are dropped from the save, not
            // rejected.
            var lines = _items.Where(i => i.ProductId > 0 && i.Qty > 0).ToList();
            if (lines.Count == 0)
            {
                MessageBox.Show("Add at least one line with quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            foreach (var line in lines)
            {
                // Example: a line with available 5 and qty 6 stops the whole save with this
                // message.
                if (line.Qty > line.AvailableQty)
                {
                    MessageBox.Show(
                        $"Qty {line.Qty:N2} exceeds available {line.AvailableQty:N2} for batch {line.BatchNo}.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }

            var dto = new SelfExpiryEntryDto
            {
                Id = _currentDocumentId > 0 ? _currentDocumentId : null,
                EntryNo = EntryNoText.Text?.Trim(),
                EntryDate = entryDate,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                CompanyDivisionId = CompanyCombo.SelectedValue as int?,
                ExpiryUpToMonth = month,
                ExpiryUpToYear = year,
                Remarks = RemarksText.Text?.Trim(),
                Items = lines.Select(line => new SelfExpiryEntryItemDto
                {
                    ProductId = line.ProductId,
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    AvailableQty = line.AvailableQty,
                    Qty = line.Qty,
                    Rate = line.Rate,
                    Disposition = line.Disposition
                }).ToList()
            };

            // An update keeps the existing number and id; only the engine call and edit mode
            // change.
            if (_currentDocumentId > 0)
            {
                await _transactionEngine.UpdateSelfExpiryEntry(dto);
                _isEditMode = true;
                return true;
            }

            var result = await _transactionEngine.SaveSelfExpiryEntry(dto);
            // The engine supplies the assigned number and id, which later saves, prints and
            // refreshes use.
            EntryNoText.Text = result.EntryNo;
            _currentDocumentId = result.Id;
            _isEditMode = result.Id > 0;
            return true;
        }

        /// <summary>
        /// Asks the exit helper whether to close given the dirty flag, passing the draft discard
        /// callback; a declined close keeps the screen open.
        /// </summary>
        private void CloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Self Expiry", Window.GetWindow(this), OnDraftDiscarded))
            {
                return;
            }

            // Cleared before the callbacks so nothing triggered during closing still treats the
            // entry as unsaved.
            _entryDirty = false;
            _onCloseCallback?.Invoke();
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        /// <summary>
        /// Row type for the company filter; a null Id is the "All Companies" choice.
        /// </summary>
        private sealed class CompanyDivisionOption
        {
            public int? Id { get; init; }
            public string Name { get; init; } = string.Empty;
        }

        /// <summary>
        /// Row type for the month filter, pairing the month number with its display name.
        /// </summary>
        private sealed class MonthOption
        {
            public int Value { get; init; }
            public string Label { get; init; } = string.Empty;
        }
    }
}
