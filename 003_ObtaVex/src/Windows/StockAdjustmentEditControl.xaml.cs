/*
 * Hosts the editor for one stock adjustment document, in which each grid line sets a batch's
 * system quantity against an entered Rack Qty. On its first load it reads the document series and
 * the active master filter lists. For a new entry it then asks for Manual or Auto Generate mode;
 * for a stored entry it binds that entry instead. Manual mode adds lines through product and batch
 * pickers, while Auto Generate fetches matching batches from a query service, and a rate basis
 * combo sets each line's valuation rate from its PTS, PTR or entered rate. Saving checks the date
 * and the changed lines, sends them through the transaction engine and passes print, reset or
 * close to shared post-save helpers, while a draft host captures and restores a one-line draft by
 * reading the shared _entryDirty flag that every edit path sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ObtaVex.Views.Reports;

namespace ObtaVex.Windows
{
    public partial class StockAdjustmentEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Created in InitDraftSupport and disposed and cleared on Unloaded; every draft call below
        /// uses ?. so it does nothing while no host exists, for example before the first Loaded.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        string ITransactionEntryDraftProvider.ScreenKey => TransactionEntryDraftScreenKeys.StockAdjustment;
        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.StockAdjustment);

        /// <summary>
        /// The host gets a lambda rather than a value, so each check it makes reads the current
        /// _entryDirty flag; UserControl_Loaded calls this last, after the header and lines are
        /// bound.
        /// </summary>
        public void InitDraftSupport()
        {
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// Called after each change that sets _entryDirty (generated lines, an added line, a
        /// committed cell, a rate basis change); when the save actually happens is left to the
        /// host.
        /// </summary>
        public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

        public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

        public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// Forwards to the explicit interface implementation, so code holding the concrete control
        /// can restore a draft without casting.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);
        }

        /// <summary>
        /// A line counts only when it has a product and a non-zero adjustment; failing that, any
        /// non-blank remarks or date text counts. Because a new entry's date box is filled with
        /// today's date on load, a non-blank date alone makes this true.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (_items.Any(i => i.ProductId > 0 && i.AdjustmentQty != 0))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(RemarksText.Text) ||
                   !string.IsNullOrWhiteSpace(EntryDateText.Text);
        }

        TransactionEntryDraftEnvelope? ITransactionEntryDraftProvider.CaptureDraft()
        {
            // The payload holds a single line: the first line with a product and a non-zero
            // adjustment, or, when there is none, the first line with a product.
            var draftItems = _items.Where(i => i.ProductId > 0 && i.AdjustmentQty != 0).ToList();
            var firstLine = draftItems.FirstOrDefault() ?? _items.FirstOrDefault(i => i.ProductId > 0);
            // rackQty holds the signed adjustment of that line; its sign becomes IsAddition and
            // its magnitude becomes Qty. Example: an adjustment of -5 is stored as Qty 5 with
            // IsAddition false, and an adjustment of 0 counts as an addition.
            decimal rackQty = firstLine?.AdjustmentQty ?? 0m;

            var payload = new StockAdjustmentEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                EntryDateText = EntryDateText.Text,
                ProductId = firstLine?.ProductId,
                ProductName = firstLine?.ProductName,
                BatchNo = firstLine?.BatchNo,
                ExpiryText = firstLine?.ExpiryText,
                Qty = firstLine is null ? 0 : Math.Abs(rackQty),
                Rate = firstLine?.Rate ?? 0m,
                IsAddition = rackQty >= 0m,
                SeriesId = SeriesCombo.SelectedValue as int?,
                Remarks = RemarksText.Text
            };

            // ItemCount and NetTotal cover every line with a product and a non-zero adjustment,
            // even though the payload carries only one line; PartyName holds that one line's
            // product name.
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = firstLine?.ProductName,
                ItemCount = draftItems.Count,
                NetTotal = draftItems.Sum(i => i.Amount),
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // The user name and financial year id are resolved when the draft is captured, not
            // when it is restored.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                TransactionEntryDraftScreenKeys.StockAdjustment,
                TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.StockAdjustment),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            // Leaves the screen untouched when the envelope's payload cannot be read as a stock
            // adjustment payload.
            var payload = draft.DeserializePayload<StockAdjustmentEntryDraftPayload>();
            if (payload is null)
            {
                return;
            }

            // The document id and edit flag are restored first so the series selection below is
            // applied with the restored edit mode.
            _currentDocumentId = payload.DocumentId;
            _isEditMode = payload.IsEditMode;
            // A missing date text falls back to today's date in display form.
            EntryDateText.Text = payload.EntryDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
            RemarksText.Text = payload.Remarks ?? string.Empty;

            // Lines on screen are replaced; at most one line is rebuilt because the payload stores
            // one.
            _items.Clear();
            if (payload.ProductId is > 0)
            {
                // Qty is unsigned and IsAddition decides which column it goes into. Example: Qty 5
                // with IsAddition false gives System Qty 5 and Rack Qty 0, and with IsAddition
                // true gives System Qty 0 and Rack Qty 5, so the system quantity shown is rebuilt
                // from Qty rather than read from stock.
                decimal jrSigned = payload.Qty;
                decimal systemQty = payload.IsAddition ? 0 : jrSigned;
                decimal rackQty = payload.IsAddition ? jrSigned : 0;

                var line = new StockAdjustmentLineItem
                {
                    SerialNo = 1,
                    ProductId = payload.ProductId!.Value,
                    ProductName = payload.ProductName ?? string.Empty,
                    BatchNo = payload.BatchNo ?? string.Empty,
                    ExpiryText = payload.ExpiryText ?? string.Empty,
                    SystemQty = systemQty,
                    RackQty = rackQty,
                    Rate = payload.Rate
                };
                // ExpiryDate is set only when the stored expiry text parses; otherwise the line
                // keeps just the text.
                if (ExpiryDateService.TryParse(payload.ExpiryText, out var exp, out _))
                {
                    line.ExpiryDate = exp;
                }

                _items.Add(line);
            }

            UpdateItemCount();
            // Marked dirty so CloseEntry and EnsureDocumentSavedForActionAsync treat the restored
            // content as unsaved.
            _entryDirty = true;
        }

        /// <summary>
        /// Falls back to the first available year when none is active, and to null when the list is
        /// empty; only its display name is used, in the draft summary.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }
        /// <summary>
        /// Bound once as ItemsGrid's ItemsSource in the constructor, so every Clear and Add below
        /// shows in the grid without rebinding.
        /// </summary>
        private readonly ObservableCollection<StockAdjustmentLineItem> _items = new();
        /// <summary>
        /// The entry passed in at construction, null for a new entry; it picks the new-or-existing
        /// branch in UserControl_Loaded and decides whether a series change previews a number.
        /// </summary>
        private readonly StockAdjustmentEntry? _entry;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly StockAdjustmentQueryService _queryService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// True once the document exists in storage: set from the constructor argument, a
        /// successful save, Refresh or a restored draft. It hides the Fetch and Add Line buttons
        /// and locks the filters.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Zero for an unsaved document; a positive value makes ExecuteSaveAsync update instead of
        /// save, and lets print, preview and export skip the save prompt when nothing has changed.
        /// </summary>
        private int _currentDocumentId;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private StockAdjustmentEntryMode _entryMode;
        /// <summary>
        /// Stops a second save from starting while an awaited save is still running, whether it
        /// comes from the button, the F8 shortcut or a print, preview or export prompt.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Tracks unsaved changes for the draft host, the close check and the save-before-action
        /// check.
        /// </summary>
        private bool _entryDirty;
        /// <summary>
        /// Blocks Save until a Manual or Auto choice is made or an existing entry supplies its
        /// mode.
        /// </summary>
        private bool _modeChosen;
        /// <summary>
        /// Set after the first Loaded so later Loaded events keep the series, filters, header and
        /// lines already on screen.
        /// </summary>
        private bool _entryBound;
        /// <summary>
        /// Keys of the grid columns the user may edit, in order, rebuilt by ApplyEntrySettings; the
        /// grid keyboard helpers and MoveToItemsGrid use it to choose target cells.
        /// </summary>
        private string[] _editableGridColumns = Array.Empty<string>();
        private TransactionEntryLiveSettings? _liveSettings;
        /// <summary>
        /// Maps header setting keys to their controls; filled by ApplyEntrySettings and needed
        /// before WireKeyboardNavigation or GetVisibleHeaderFields can do anything.
        /// </summary>
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        /// <summary>
        /// Ensures the header key handlers are attached only once, although Loaded can run again.
        /// </summary>
        private bool _headerNavigationWired;
        /// <summary>
        /// Keeps AddManualLine from opening a second product picker while one is already open, for
        /// example through Enter or F1 on the grid.
        /// </summary>
        private bool _isHelpWindowOpen;
        /// <summary>
        /// Identifies this grid's layout to the grid configuration helpers, apart from the screen
        /// key.
        /// </summary>
        private const string EntryGridSettingsKey = "StockAdjustmentEdit";
        /// <summary>
        /// Active master lists loaded once by LoadFilterLookups; they feed the filter pickers and
        /// supply names when a stored entry's selections are restored.
        /// </summary>
        private List<MainCompany> _allMainCompanies = new();
        private List<CompanyDivision> _allDivisions = new();
        private List<ItemGroup> _allItemGroups = new();
        private List<ItemCategory> _allItemCategories = new();
        private ThemeService? _themeService;

        /// <summary>
        /// Value and label pair for the filter and rate basis combos; Value holds the enum's
        /// integer, which the code reads back from SelectedValue as int?.
        /// </summary>
        private sealed class FilterOption
        {
            public int Value { get; init; }
            public string Label { get; init; } = string.Empty;
        }

        /// <summary>
        /// Decides how ResolveValuationRate picks a line rate. EnteredOrSaved is 0 and is also what
        /// the switch's default arm returns, while a combo with nothing selected is read as
        /// PurchaseRate.
        /// </summary>
        private enum AdjustmentRateBasis
        {
            EnteredOrSaved = 0,
            PurchaseRate = 1,
            PtrSaleRate = 2
        }

        /// <summary>
        /// Only stores dependencies and state; screen data is loaded in UserControl_Loaded. The
        /// query service and the sales data bridge come from the application service provider, and
        /// GetRequiredService throws if either is not registered.
        /// </summary>
        public StockAdjustmentEditControl(
            StockAdjustmentEntry? entry,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode = false,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null)
        {
            InitializeComponent();
            // Sets the print-after-save checkbox to this screen's default as soon as the XAML
            // controls exist.
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, TransactionEntryDraftScreenKeys.StockAdjustment);
            _entry = entry;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _queryService = App.Services.GetRequiredService<StockAdjustmentQueryService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _isEditMode = isEditMode;
            // A new entry starts with document id 0.
            _currentDocumentId = entry?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            ItemsGrid.ItemsSource = _items;
        }

        /// <summary>
        /// Runs on every Loaded event: theming, settings, navigation wiring and grid setup repeat
        /// each time, while series, filter lookups and the entry itself load only on the first
        /// pass, guarded by _entryBound.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);

            // The active-year context is disposed when the method returns; the schema check runs
            // before the series are read from it.
            using var context = _databaseManager.GetActiveYearContext();
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(context);
            // A repeat Loaded keeps the chosen series and filters; reloading them would reset the
            // series, entry number and rate basis of the entry on screen.
            if (!_entryBound)
            {
                AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, context, DocumentType.StockEntry, PreviewEntryNumber);
                LoadFilterLookups();
            }
            // Created once with ApplyEntrySettings as its callback; the next line applies the
            // current settings straight away.
            _liveSettings ??= new TransactionEntryLiveSettings(
                TransactionEntryDraftScreenKeys.StockAdjustment,
                ApplyEntrySettings);
            // Must run before WireKeyboardNavigation, which returns early while _headerFieldMap is
            // still null.
            ApplyEntrySettings();
            WireKeyboardNavigation();
            TransactionEntryUiHelper.ConfigureEntryItemsGrid(
                ItemsGrid,
                TransactionEntryDraftScreenKeys.StockAdjustment,
                EntryGridSettingsKey);

            if (_entryBound)
            {
                // A repeat Loaded (e.g. an MDI tab switch) keeps the header and lines already on screen.
            }
            else if (_entry is null)
            {
                // New entry: today's date, then a previewed number for the selected series, then
                // the mode prompt.
                EntryDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                PreviewEntryNumber();
                PromptEntryMode();
            }
            else
            {
                // Existing entry: its stored mode is used, so no prompt is shown;
                // BindExistingEntry needs the master lists that LoadFilterLookups filled above.
                _modeChosen = true;
                BindExistingEntry(_entry);
            }

            _entryBound = true;
            // Runs after the branch so the buttons and filters match the mode just chosen or
            // loaded.
            ApplyModeUi();
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleHeaderFields,
                TryShowSeriesHelpForInitialFocus);
            InitDraftSupport();
        }

        private void PromptEntryMode()
        {
            // Primary maps to Manual and the other non-cancel choice to Auto Generate.
            var choice = ThreeChoiceDialog.Show(
                Window.GetWindow(this),
                "Stock Adjustment",
                "How do you want to enter this stock adjustment?",
                "Manual Entry — pick product/batch, enter Rack Qty",
                "Auto Generate — build list from filters, then edit Rack Qty",
                "Cancel");

            if (choice == ThreeChoiceDialog.Choice.Cancel)
            {
                // Closing is queued at Background priority so it runs after the Loaded handler
                // finishes; _modeChosen stays false, so Save does nothing if the close is refused.
                Dispatcher.BeginInvoke(new Action(CloseEntry), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }

            _entryMode = choice == ThreeChoiceDialog.Choice.Primary
                ? StockAdjustmentEntryMode.Manual
                : StockAdjustmentEntryMode.AutoGenerate;
            _modeChosen = true;
            EntryModeText.Text = _entryMode == StockAdjustmentEntryMode.Manual ? "Manual" : "Auto Generate";
        }

        /// <summary>
        /// Auto Generate on a new entry shows Fetch and enables the filters, Manual on a new entry
        /// shows Add Line, and in edit mode both buttons are hidden and every filter is disabled
        /// whatever the mode.
        /// </summary>
        private void ApplyModeUi()
        {
            bool auto = _entryMode == StockAdjustmentEntryMode.AutoGenerate;
            FetchButton.Visibility = auto && !_isEditMode ? Visibility.Visible : Visibility.Collapsed;
            AddLineButton.Visibility = !auto && !_isEditMode ? Visibility.Visible : Visibility.Collapsed;

            bool filterMode = auto && !_isEditMode;
            MainCompanyPick.IsEnabled = filterMode;
            DivisionPick.IsEnabled = filterMode;
            ItemGroupPick.IsEnabled = filterMode;
            ItemCategoryPick.IsEnabled = filterMode;
            StockFilterCombo.IsEnabled = filterMode;
            BatchLifeCombo.IsEnabled = filterMode;

            StatusTextBlock.Text = auto
                ? "F8=Save | Esc=Close | F1 multi-pick filters → Generate → edit Rack Qty"
                : "F8=Save | Esc=Close | Add Line / F1 on grid for product & batch → enter Rack Qty";
        }

        /// <summary>
        /// Used by the initial-focus helper: returns true only after opening the series list, which
        /// happens for a new entry with more than one series.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
            {
                return false;
            }

            // A null ItemsSource also fails this pattern, so having no list is treated like having
            // a single series.
            if (SeriesCombo.ItemsSource is not System.Collections.IList { Count: > 1 })
            {
                return false;
            }

            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Re-reads this screen's settings and applies header visibility, tab order and the
        /// editable grid columns.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.StockAdjustment);
            // A key with no setting counts as visible; for example, with no "Remarks" entry in the
            // settings, RemarksText stays visible.
            bool HeaderVisible(string key) =>
                settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

            SeriesCombo.Visibility = HeaderVisible("Series") ? Visibility.Visible : Visibility.Collapsed;
            EntryNoText.Visibility = HeaderVisible("EntryNo") ? Visibility.Visible : Visibility.Collapsed;
            EntryDateText.Visibility = HeaderVisible("Date") ? Visibility.Visible : Visibility.Collapsed;
            EntryModeText.Visibility = HeaderVisible("EntryMode") ? Visibility.Visible : Visibility.Collapsed;
            // The document block is hidden only when all four of its fields are hidden.
            DocBlockBorder.Visibility = HeaderVisible("Series") || HeaderVisible("EntryNo") || HeaderVisible("Date") || HeaderVisible("EntryMode")
                ? Visibility.Visible
                : Visibility.Collapsed;
            MainCompanyPick.Visibility = HeaderVisible("MainCompany") ? Visibility.Visible : Visibility.Collapsed;
            DivisionPick.Visibility = HeaderVisible("Division") ? Visibility.Visible : Visibility.Collapsed;
            ItemGroupPick.Visibility = HeaderVisible("ItemGroup") ? Visibility.Visible : Visibility.Collapsed;
            ItemCategoryPick.Visibility = HeaderVisible("ItemCategory") ? Visibility.Visible : Visibility.Collapsed;
            TransactionEntryLiveSettings.SetHeaderFieldVisible(StockFilterLabel, StockFilterCombo, HeaderVisible("StockFilter"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(BatchLifeLabel, BatchLifeCombo, HeaderVisible("BatchLife"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(RateBasisLabel, RateBasisCombo, HeaderVisible("RateBasis"));
            // Fetch needs its setting, Auto Generate mode and a new entry, and Add Line needs its
            // setting, Manual mode and a new entry; ApplyModeUi also sets these two buttons from
            // mode and edit state alone.
            FetchButton.Visibility = HeaderVisible("Fetch") && _entryMode == StockAdjustmentEntryMode.AutoGenerate && !_isEditMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            AddLineButton.Visibility = HeaderVisible("AddLine") && _entryMode == StockAdjustmentEntryMode.Manual && !_isEditMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            RemarksText.Visibility = HeaderVisible("Remarks") ? Visibility.Visible : Visibility.Collapsed;
            OtherBlockBorder.Visibility = (HeaderVisible("RateBasis") || HeaderVisible("Remarks")) ? Visibility.Visible : Visibility.Collapsed;

            // Keys are compared ignoring case; this map drives tab order, header navigation and
            // the visible-field lookup.
            var fieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["EntryNo"] = EntryNoText,
                ["Date"] = EntryDateText,
                ["EntryMode"] = EntryModeText,
                ["MainCompany"] = MainCompanyPick,
                ["Division"] = DivisionPick,
                ["StockFilter"] = StockFilterCombo,
                ["BatchLife"] = BatchLifeCombo,
                ["ItemGroup"] = ItemGroupPick,
                ["ItemCategory"] = ItemCategoryPick,
                ["Fetch"] = FetchButton,
                ["AddLine"] = AddLineButton,
                ["RateBasis"] = RateBasisCombo,
                ["Remarks"] = RemarksText
            };
            TransactionEntryUiHelper.ApplyTabIndex(fieldMap, settings.HeaderFields);
            _headerFieldMap = fieldMap;
            _headerFieldSettings = settings.HeaderFields;
            // Recomputed here so a settings change also changes which cells Enter and the focus
            // helpers move to.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                TransactionEntryDraftScreenKeys.StockAdjustment,
                EntryGridSettingsKey);
            // Runs after ApplyTabIndex, so its IsTabStop value for the series box is set after the
            // tab order is applied.
            ApplySeriesNavigationRules();
        }

        /// <summary>
        /// With one series or none the series box is never a tab stop; with more, it is one only
        /// when its setting is both visible and marked as a tab stop. If ItemsSource is not a list,
        /// only the setting is used, and with no setting the current value stays.
        /// </summary>
        private void ApplySeriesNavigationRules()
        {
            var seriesSetting = TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.StockAdjustment)
                .HeaderFields.FirstOrDefault(f => f.Key == "Series");
            if (SeriesCombo.ItemsSource is System.Collections.IList { Count: <= 1 })
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            if (seriesSetting is not null)
            {
                SeriesCombo.IsTabStop = seriesSetting.IsVisible && seriesSetting.TabStop;
            }
        }

        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired || _headerFieldMap is null)
            {
                return;
            }

            _headerNavigationWired = true;

            // Actions handed to the header helper for these controls: the series box opens its
            // list, and Fetch and Add Line raise their own Click events so the click handlers'
            // guards still apply.
            var helpActions = new Dictionary<FrameworkElement, Action>
            {
                [SeriesCombo] = ShowSeriesHelp,
                [FetchButton] = () => FetchButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)),
                [AddLineButton] = () => AddLineButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))
            };

            // Distinct keeps one control from getting the handler twice; every header control gets
            // it, but it only acts on F1 in the series box, where it marks the key handled.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1 && element == SeriesCombo)
                    {
                        e.Handled = true;
                        ShowSeriesHelp();
                    }
                };
            }

            // MoveToItemsGrid is passed as the step out of the header into the grid.
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpActions,
                MoveToItemsGrid);
            TransactionFieldInputHelper.AttachDateField(EntryDateText);
        }

        /// <summary>
        /// Empty until ApplyEntrySettings has filled both the map and the settings; the ordering
        /// and filtering come from the header helper with AcceptMultiSeriesOnly as the filter.
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap is null || _headerFieldSettings is null)
            {
                return Array.Empty<UIElement>();
            }

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        /// <summary>
        /// For a new Manual entry with no lines, entering the grid opens the product picker
        /// instead, and AddManualLine calls back here after it adds a line.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_items.Count == 0 && !_isEditMode && _entryMode == StockAdjustmentEntryMode.Manual)
            {
                AddManualLine();
                return;
            }

            // Focus is queued at Input priority so the grid can create its rows first; the first
            // editable column is used, or RackQty when none is known.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ItemsGrid.Focus();
                if (_items.Count > 0)
                {
                    FocusGridCell(0, _editableGridColumns.FirstOrDefault() ?? "RackQty");
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusGridCell(int rowIndex, string columnKey)
        {
            TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnKey);
        }
        /// <summary>
        /// Does nothing unless more than one series is listed; otherwise opens the series drop-down
        /// and focuses it.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if (SeriesCombo.ItemsSource is not System.Collections.IList { Count: > 1 })
            {
                return;
            }

            SeriesCombo.IsDropDownOpen = true;
            SeriesCombo.Focus();
        }
        /// <summary>
        /// Loads the active main companies, divisions, item groups and categories ordered by name,
        /// sets up the four pickers and fills the three combos with their defaults: All, All
        /// batches and Purchase Rate.
        /// </summary>
        private void LoadFilterLookups()
        {
            _themeService ??= new ThemeService();
            using var master = _databaseManager.GetMasterContext();
            _allMainCompanies = master.MainCompanies.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToList();
            _allDivisions = master.CompanyDivisions.AsNoTracking().Where(d => d.IsActive).OrderBy(d => d.Name).ToList();
            _allItemGroups = master.ItemGroups.AsNoTracking().Where(g => g.IsActive).OrderBy(g => g.Name).ToList();
            _allItemCategories = master.ItemCategories.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToList();

            // Each picker gets a function rather than a list, so the division picker applies the
            // current main company selection through LoadDivisionPickerItems every time it loads.
            MainCompanyPick.Configure(
                "Main Co.",
                "Select Main Company",
                MasterSelectionService.GetMainCompanyColumns(),
                _themeService,
                () => _allMainCompanies.Cast<object>().ToList(),
                "StockAdjMainCompany");
            DivisionPick.Configure(
                "Division",
                "Select Company / Division",
                MasterSelectionService.GetCompanyDivisionColumns(),
                _themeService,
                LoadDivisionPickerItems,
                "StockAdjDivision");
            ItemGroupPick.Configure(
                "Group",
                "Select Item Group",
                MasterSelectionService.GetItemGroupColumns(),
                _themeService,
                () => _allItemGroups.Cast<object>().ToList(),
                "StockAdjItemGroup");
            ItemCategoryPick.Configure(
                "Category",
                "Select Item Category",
                MasterSelectionService.GetItemCategoryColumns(),
                _themeService,
                () => _allItemCategories.Cast<object>().ToList(),
                "StockAdjItemCategory");

            StockFilterCombo.ItemsSource = new List<FilterOption>
            {
                new() { Value = (int)StockAdjustmentQtyFilter.All, Label = "All" },
                new() { Value = (int)StockAdjustmentQtyFilter.NotZero, Label = "Stock ≠ 0" },
                new() { Value = (int)StockAdjustmentQtyFilter.Negative, Label = "Stock < 0" },
                new() { Value = (int)StockAdjustmentQtyFilter.Positive, Label = "Stock > 0" },
                new() { Value = (int)StockAdjustmentQtyFilter.Zero, Label = "Stock = 0" }
            };
            StockFilterCombo.SelectedIndex = 0;

            BatchLifeCombo.ItemsSource = new List<FilterOption>
            {
                new() { Value = (int)StockAdjustmentBatchFilter.All, Label = "All batches" },
                new() { Value = (int)StockAdjustmentBatchFilter.Expired, Label = "Expired" },
                new() { Value = (int)StockAdjustmentBatchFilter.Live, Label = "Live" }
            };
            BatchLifeCombo.SelectedIndex = 0;

            // Entered / Saved is listed last although its value is 0; the starting selection is
            // Purchase Rate.
            RateBasisCombo.ItemsSource = new List<FilterOption>
            {
                new() { Value = (int)AdjustmentRateBasis.PurchaseRate, Label = "Purchase Rate (PTS)" },
                new() { Value = (int)AdjustmentRateBasis.PtrSaleRate, Label = "PTR / Sale Rate" },
                new() { Value = (int)AdjustmentRateBasis.EnteredOrSaved, Label = "Entered / Saved Rate" }
            };
            RateBasisCombo.SelectedValue = (int)AdjustmentRateBasis.PurchaseRate;
        }

        /// <summary>
        /// With no main company selected every cached division is offered; otherwise only divisions
        /// whose MainCompanyId is selected. Example: main companies {3} offers only the divisions
        /// of company 3.
        /// </summary>
        private List<object> LoadDivisionPickerItems()
        {
            var mainIds = MainCompanyPick.SelectedIds.ToHashSet();
            var divisions = mainIds.Count == 0
                ? _allDivisions
                : _allDivisions.Where(d => mainIds.Contains(d.MainCompanyId));
            return divisions.Cast<object>().ToList();
        }

        /// <summary>
        /// Trims the division selection to the divisions still offered after a main company change.
        /// Example: divisions 10 (company 3) and 11 (company 4) are selected and the main companies
        /// narrow to {3}, so only 10 is kept, with its name taken from the cache.
        /// </summary>
        private void MainCompanyPick_SelectionChanged(object? sender, EventArgs e)
        {
            // Ignored while the control is not loaded.
            if (!IsLoaded)
            {
                return;
            }

            var visibleDivisionIds = LoadDivisionPickerItems().Cast<CompanyDivision>().Select(d => d.Id).ToHashSet();
            var kept = DivisionPick.SelectedIds.Where(visibleDivisionIds.Contains).ToList();
            var selectedDivisions = _allDivisions.Where(d => kept.Contains(d.Id)).Select(d => (d.Id, d.Name));
            DivisionPick.SetSelection(kept, selectedDivisions);
        }

        /// <summary>
        /// Fills the header, mode, filters and lines from a stored entry; used on the first load of
        /// an existing entry and by Refresh.
        /// </summary>
        private void BindExistingEntry(StockAdjustmentEntry entry)
        {
            EntryNoText.Text = entry.EntryNo;
            EntryDateText.Text = DateEntryService.ToDisplayString(entry.EntryDate);
            RemarksText.Text = entry.Remarks ?? string.Empty;
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, entry.DocumentSeriesId, _isEditMode);

            _entryMode = (StockAdjustmentEntryMode)entry.EntryMode;
            EntryModeText.Text = _entryMode == StockAdjustmentEntryMode.AutoGenerate ? "Auto Generate" : "Manual";

            // Each filter's ids are read with FromCsv from the entry's id list column and its
            // single id column; names come from the cached active lists, so an id missing from
            // those lists gets no name pair.
            var mainIds = StockAdjustmentFilterIds.FromCsv(entry.MainCompanyIds, entry.MainCompanyId);
            MainCompanyPick.SetSelection(
                mainIds,
                _allMainCompanies.Where(c => mainIds.Contains(c.Id)).Select(c => (c.Id, c.Name)));
            var divisionIds = StockAdjustmentFilterIds.FromCsv(entry.CompanyDivisionIds, entry.CompanyDivisionId);
            DivisionPick.SetSelection(
                divisionIds,
                _allDivisions.Where(d => divisionIds.Contains(d.Id)).Select(d => (d.Id, d.Name)));
            var groupIds = StockAdjustmentFilterIds.FromCsv(entry.ItemGroupIds, entry.ItemGroupId);
            ItemGroupPick.SetSelection(
                groupIds,
                _allItemGroups.Where(g => groupIds.Contains(g.Id)).Select(g => (g.Id, g.Name)));
            var categoryIds = StockAdjustmentFilterIds.FromCsv(entry.ItemCategoryIds, entry.ItemCategoryId);
            ItemCategoryPick.SetSelection(
                categoryIds,
                _allItemCategories.Where(c => categoryIds.Contains(c.Id)).Select(c => (c.Id, c.Name)));

            StockFilterCombo.SelectedValue = entry.StockQtyFilter;
            BatchLifeCombo.SelectedValue = entry.BatchFilter;
            // Entered / Saved keeps each stored line rate instead of replacing it with PTS or PTR.
            // It is set before LoadExistingItems, so the selection-change handler only sees the
            // lines already on screen at that moment.
            RateBasisCombo.SelectedValue = (int)AdjustmentRateBasis.EnteredOrSaved;

            LoadExistingItems(entry);
            ApplyModeUi();
            UpdateItemCount();
        }

        /// <summary>
        /// Builds grid lines from the stored rows, numbered from 1, with product details from one
        /// lookup of all distinct product ids.
        /// </summary>
        private void LoadExistingItems(StockAdjustmentEntry entry)
        {
            _items.Clear();
            if (entry.Items is null || entry.Items.Count == 0)
            {
                return;
            }

            var products = LoadProducts(entry.Items.Select(i => i.ProductId).Distinct());
            int serial = 1;
            foreach (var row in entry.Items)
            {
                // A product missing from the master leaves the name and pack blank and gives no
                // PTR or PTS fallback.
                products.TryGetValue(row.ProductId, out var product);
                // A stored PTR or PTS of zero or less is replaced by the product's SaleRate1 or
                // PurchaseRate; for example, a stored Ptr of 0 with SaleRate1 42 shows PTR 42.
                _items.Add(new StockAdjustmentLineItem
                {
                    SerialNo = serial++,
                    ProductId = row.ProductId,
                    ProductName = product?.ItemName ?? string.Empty,
                    Pack = product?.Pack ?? string.Empty,
                    BatchNo = row.BatchNo,
                    ExpiryDate = row.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(row.ExpiryDate),
                    SystemQty = row.SystemQty,
                    RackQty = row.RackQty,
                    Rate = row.Rate,
                    Ptr = row.Ptr > 0m ? row.Ptr : product?.SaleRate1 ?? 0m,
                    Pts = row.Pts > 0m ? row.Pts : product?.PurchaseRate ?? 0m
                });
            }
        }

        /// <summary>
        /// Returns an empty dictionary without opening a context when no ids are given; otherwise
        /// runs one untracked query keyed by product id.
        /// </summary>
        private Dictionary<int, Product> LoadProducts(IEnumerable<int> productIds)
        {
            var ids = productIds.ToList();
            if (ids.Count == 0)
            {
                return new Dictionary<int, Product>();
            }

            using var master = _databaseManager.GetMasterContext();
            return master.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionary(p => p.Id);
        }

        /// <summary>
        /// Has the shared voucher helper fill EntryNoText for the selected series and
        /// DocumentType.StockEntry.
        /// </summary>
        private void PreviewEntryNumber()
        {
            AccountingVoucherEntrySupport.PreviewVoucherNumber(
                EntryNoText,
                _databaseManager,
                DocumentType.StockEntry,
                SeriesCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Only an entry opened as new previews a number on a series change; an opened entry keeps
        /// its stored number.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_entry is null)
            {
                PreviewEntryNumber();
            }
        }

        /// <summary>
        /// Rewrites a date that parses into its canonical text; blank or unparsable text is left
        /// for ExecuteSaveAsync to reject.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box || string.IsNullOrWhiteSpace(box.Text))
            {
                return;
            }

            if (DateEntryService.TryParse(box.Text, out _, out var canonical))
            {
                box.Text = canonical;
            }
        }

        /// <summary>
        /// Replaces every line with the batches that match the filters as of the entry date; the
        /// button is disabled during the await and re-enabled in finally unless the entry is in
        /// edit mode.
        /// </summary>
        private async void FetchButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isEditMode || _entryMode != StockAdjustmentEntryMode.AutoGenerate)
            {
                return;
            }

            try
            {
                FetchButton.IsEnabled = false;
                StatusTextBlock.Text = "Generating batch list...";

                // An unparsable entry date does not block generation; today's date is used
                // instead.
                var asOf = AccountingVoucherEntrySupport.TryParseDate(EntryDateText, out var parsedDate)
                    ? parsedDate
                    : DateTime.Today;

                var criteria = new StockAdjustmentFetchCriteria
                {
                    MainCompanyIds = MainCompanyPick.SelectedIds.ToList(),
                    CompanyDivisionIds = DivisionPick.SelectedIds.ToList(),
                    ItemGroupIds = ItemGroupPick.SelectedIds.ToList(),
                    ItemCategoryIds = ItemCategoryPick.SelectedIds.ToList(),
                    StockQtyFilter = (StockAdjustmentQtyFilter)(StockFilterCombo.SelectedValue as int? ?? 0),
                    BatchFilter = (StockAdjustmentBatchFilter)(BatchLifeCombo.SelectedValue as int? ?? 0),
                    AsOfDate = asOf
                };

                // Lines are cleared only after the query returns, so a failed query leaves the
                // existing lines in place.
                var candidates = await _queryService.FetchCandidatesAsync(criteria);
                _items.Clear();
                int serial = 1;
                foreach (var row in candidates)
                {
                    // Rack Qty starts equal to System Qty, so each generated line begins with no
                    // adjustment until it is edited; the rate follows the current rate basis, with
                    // the fetched rate as the fallback.
                    _items.Add(new StockAdjustmentLineItem
                    {
                        SerialNo = serial++,
                        ProductId = row.ProductId,
                        ProductName = row.ProductName,
                        Pack = row.Pack,
                        BatchNo = row.BatchNo,
                        ExpiryDate = row.ExpiryDate,
                        ExpiryText = ExpiryDateService.ToDisplayString(row.ExpiryDate),
                        SystemQty = row.SystemQty,
                        RackQty = row.SystemQty,
                        Rate = ResolveValuationRate(row.Rate, row.Ptr, row.Pts),
                        Ptr = row.Ptr,
                        Pts = row.Pts
                    });
                }

                _entryDirty = true;
                NotifyDraftChanged();
                UpdateItemCount();
                StatusTextBlock.Text = candidates.Count == 0
                    ? "No batches matched the selected filters."
                    : $"Loaded {candidates.Count} batch(es). Edit Rack Qty where physical stock differs.";

                // Focus moves to the grid only when something was generated.
                if (_items.Count > 0)
                {
                    MoveToItemsGrid();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Generate failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                StatusTextBlock.Text = "Generate failed.";
            }
            finally
            {
                FetchButton.IsEnabled = !_isEditMode;
            }
        }

        private void AddLineButton_Click(object sender, RoutedEventArgs e)
        {
            AddManualLine();
        }

        /// <summary>
        /// Adds one product and batch line through pickers: product, then batch, then a duplicate
        /// check. It returns at once in edit mode, in Auto mode or while a picker is already open.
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
                // The master context stays open for the whole method because the selection service
                // is built on it.
                using var master = _databaseManager.GetMasterContext();
                var selectionService = new MasterSelectionService(master, new ThemeService());
                var selected = selectionService.ShowSelectionWindow<Product>(
                    "Select Product",
                    MasterSelectionService.GetProductColumns(),
                    query => query.Where(p => p.IsActive));
                if (selected is null)
                {
                    return;
                }

                var batches = _salesEntryDataBridge.GetStockBatchesForProduct(
                    selected.Id,
                    allowNegative: true);
                StockBatch? batch = null;
                // A single batch is taken without asking; several batches open a batch picker
                // whose cancel ends the method, and no batches shows a message and adds nothing.
                if (batches.Count == 1)
                {
                    batch = batches[0];
                }
                else if (batches.Count > 1)
                {
                    var quickFilters = StockBatchHelpSettings.CreateQuickFilters();
                    batch = selectionService.ShowSelectionWindow(
                        InventoryLabelSettings.SelectBatchTitle,
                        batches.Cast<object>(),
                        null,
                        null,
                        null,
                        quickFilters,
                        null,
                        null,
                        typeof(StockBatch),
                        "StockBatch",
                        null,
                        $"StockBatch_{selected.Id}",
                        null) as StockBatch;
                    if (batch is null)
                    {
                        return;
                    }
                }
                else
                {
                    MessageBox.Show("No stock batches found for this product.", "No Batch", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // A product and batch pair may appear only once; batch numbers are compared
                // ignoring case, so "ab12" and "AB12" count as the same batch.
                if (_items.Any(i => i.ProductId == selected.Id && string.Equals(i.BatchNo, batch.BatchNo, StringComparison.OrdinalIgnoreCase)))
                {
                    MessageBox.Show("This product/batch is already on the list.", "Duplicate", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // PTR and PTS take the batch's rates and fall back to the product's rates when the
                // batch value is zero or less.
                decimal ptr = batch.SaleRate > 0m ? batch.SaleRate : selected.SaleRate1;
                decimal pts = batch.PurchaseRate > 0m ? batch.PurchaseRate : selected.PurchaseRate;

                // The serial number follows the current count, and Rack Qty starts at the batch
                // closing quantity so the adjustment starts at zero. The entered rate is the batch
                // purchase rate, or EPR when that is not positive, before the rate basis is
                // applied.
                _items.Add(new StockAdjustmentLineItem
                {
                    SerialNo = _items.Count + 1,
                    ProductId = selected.Id,
                    ProductName = selected.ItemName,
                    Pack = selected.Pack ?? string.Empty,
                    BatchNo = batch.BatchNo,
                    ExpiryDate = batch.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(batch.ExpiryDate),
                    SystemQty = batch.ClosingQty,
                    RackQty = batch.ClosingQty,
                    Rate = ResolveValuationRate(batch.PurchaseRate > 0m ? batch.PurchaseRate : batch.EPR, ptr, pts),
                    Ptr = ptr,
                    Pts = pts
                });

                _entryDirty = true;
                NotifyDraftChanged();
                UpdateItemCount();
                MoveToItemsGrid();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Add line failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleared in finally so a cancelled picker or an error still allows the next
                // attempt.
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Stops editing for the listed headers, in both spaced and unspaced forms; any column not
        /// listed, such as Rack Qty or Rate, stays editable.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            var header = e.Column?.Header?.ToString() ?? string.Empty;
            if (header switch
                {
                    "#" or "Product" or "Pack" or "Batch" or "Expiry" or "SystemQty" or "System Qty" or "AdjustQty" or "Adjust Qty" or "Amount" or "PTR" or "PTS" => true,
                    _ => false
                })
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only the Rack Qty and Rate editors get the shared numeric text box preparation; other
        /// editors are left as they are.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox tb)
            {
                return;
            }

            var header = e.Column.Header?.ToString() ?? string.Empty;
            if (header is "RackQty" or "Rack Qty" or "Rate")
            {
                TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isDateColumn: false);
            }
        }

        /// <summary>
        /// A cancelled edit changes nothing. The totals refresh is queued at Background priority
        /// because the edited value reaches the bound line only after this event.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            _entryDirty = true;
            NotifyDraftChanged();
            Dispatcher.BeginInvoke(new Action(UpdateItemCount), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Enter is handled first; its fallback adds another manual line for a Manual new entry and
        /// otherwise focuses Save. Other keys go to the grid helper with a callback that focuses
        /// the first visible header field, and F1 opens the product picker for a Manual new entry.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionEntryItemGridNavigationHelper.TryHandleEnterKey(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    (rowIndex, columnKey) => FocusGridCell(rowIndex, columnKey),
                    () =>
                    {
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
                    (rowIndex, columnKey) => FocusGridCell(rowIndex, columnKey),
                    () => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields)))
            {
                return;
            }

            if (e.Key == Key.F1 && _entryMode == StockAdjustmentEntryMode.Manual && !_isEditMode)
            {
                e.Handled = true;
                AddManualLine();
            }
        }

        /// <summary>
        /// Example: three lines with adjustments 0, -2 and +5 show Items: 3 | Changed: 2 | Adjust:
        /// 3.00, and Amount is the sum of each line's Amount.
        /// </summary>
        private void UpdateItemCount()
        {
            int active = _items.Count;
            int changed = _items.Count(i => i.AdjustmentQty != 0);
            decimal totalAdjust = _items.Sum(i => i.AdjustmentQty);
            decimal totalAmount = _items.Sum(i => i.Amount);
            ItemCountText.Text = $"Items: {active} | Changed: {changed} | Adjust: {totalAdjust:N2} | Amount: {totalAmount:N2}";
        }

        /// <summary>
        /// Re-rates every line with the new basis, using its current rate as the fallback; choosing
        /// Entered / Saved therefore keeps each current rate as it stands.
        /// </summary>
        private void RateBasisCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped while the control is not loaded or when the selection is not an integer
            // value.
            if (!IsLoaded || RateBasisCombo.SelectedValue is not int)
            {
                return;
            }

            if (_items.Count == 0)
            {
                return;
            }

            foreach (var line in _items)
            {
                line.Rate = ResolveValuationRate(line.Rate, line.Ptr, line.Pts);
            }

            _entryDirty = true;
            NotifyDraftChanged();
            UpdateItemCount();
        }

        /// <summary>
        /// Picks PTS for Purchase Rate and PTR for PTR / Sale Rate when that value is positive,
        /// otherwise the entered rate, and assumes Purchase Rate when nothing is selected. Example:
        /// basis PTR with ptr 0 and an entered rate of 9.75 gives 9.75.
        /// </summary>
        private decimal ResolveValuationRate(decimal enteredRate, decimal ptr, decimal pts)
        {
            var basis = (AdjustmentRateBasis)(RateBasisCombo.SelectedValue as int? ?? (int)AdjustmentRateBasis.PurchaseRate);
            return basis switch
            {
                AdjustmentRateBasis.PurchaseRate => pts > 0m ? pts : enteredRate,
                AdjustmentRateBasis.PtrSaleRate => ptr > 0m ? ptr : enteredRate,
                _ => enteredRate
            };
        }

        /// <summary>
        /// Print and preview shortcuts are tried first; any other key goes to the common save and
        /// close shortcuts.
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

            AccountingVoucherEntrySupport.HandleCommonShortcuts(
                e,
                () => Save_Click(sender, new RoutedEventArgs()),
                CloseEntry);
        }

        /// <summary>
        /// Saves, then clears the dirty flag and the draft and passes the follow-up (message, list
        /// refresh, close, reset for a new entry and optional print) to the post-save helper;
        /// nothing happens while a save is running or before an entry mode is chosen.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving || !_modeChosen)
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
                var postSave = new TransactionEntryPostSaveActions
                {
                    ScreenKey = TransactionEntryDraftScreenKeys.StockAdjustment,
                    DocumentId = _currentDocumentId,
                    SuccessMessage = "Stock adjustment saved successfully.",
                    OnListRefresh = _onSaveCallback,
                    OnClose = CloseEntry,
                    OnResetForNew = ResetForNewEntry,
                    PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                };
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(postSave);
            }
            catch (Exception ex)
            {
                // Shows the inner exception's message when there is one, otherwise the outer
                // message.
                string details = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show("Error: " + details, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            // Print, preview and export all need a stored, unchanged document;
            // EnsureDocumentSavedForActionAsync offers to save first.
            if (!await EnsureDocumentSavedForActionAsync("print"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPrintDocument(
                TransactionEntryDraftScreenKeys.StockAdjustment,
                _currentDocumentId);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPreviewDocument(
                TransactionEntryDraftScreenKeys.StockAdjustment,
                _currentDocumentId,
                context: this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
            {
                return;
            }

            var result = App.Services.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog(TransactionEntryDraftScreenKeys.StockAdjustment, _currentDocumentId);
            // A cancel result is recognised by its message text and stays silent; any other
            // failure is shown.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reloads the stored entry and its lines from the active year and rebinds it, replacing
        /// any edits on screen and leaving a clean entry in edit mode.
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
                using var context = _databaseManager.GetActiveYearContext();
                var entry = context.StockAdjustmentEntries
                    .Include(x => x.Items)
                    .FirstOrDefault(x => x.Id == _currentDocumentId);
                if (entry is null)
                {
                    MessageBox.Show("Stock adjustment not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                _isEditMode = true;
                BindExistingEntry(entry);
                _entryDirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true at once for a stored, clean document. Otherwise it asks; a No answer or a
        /// save already running returns false, and after a save it refreshes the owning list and
        /// reports whether a document id now exists.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
            {
                return true;
            }

            if (MessageBox.Show(
                    $"Save the entry before {actionName}?",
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
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Clears the document id before previewing the number so the preview is for a new entry,
        /// resets the lines and rate basis, asks for the mode again and reapplies the mode UI.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, TransactionEntryDraftScreenKeys.StockAdjustment);
            _isEditMode = false;
            _currentDocumentId = 0;
            RemarksText.Text = string.Empty;
            EntryDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewEntryNumber();
            _items.Clear();
            RateBasisCombo.SelectedValue = (int)AdjustmentRateBasis.PurchaseRate;
            UpdateItemCount();
            _entryDirty = false;
            PromptEntryMode();
            ApplyModeUi();
            if (_modeChosen)
            {
                TransactionEntryInitialFocusHelper.FocusHeader(
                    this,
                    GetVisibleHeaderFields,
                    TryShowSeriesHelpForInitialFocus);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseEntry();
        }

        /// <summary>
        /// Checks in order: a date that parses, at least one line with a product and a non-zero
        /// adjustment, and no negative Rack Qty on those lines. Only those lines are sent, so lines
        /// with no change are left out of the stored document.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            if (!AccountingVoucherEntrySupport.TryParseDate(EntryDateText, out var entryDate))
            {
                MessageBox.Show("Enter a valid entry date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                EntryDateText.Focus();
                return false;
            }

            var activeItems = _items.Where(i => i.ProductId > 0 && i.AdjustmentQty != 0).ToList();
            if (activeItems.Count == 0)
            {
                MessageBox.Show(
                    "No stock change — set Rack Qty different from System Qty on at least one line.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            foreach (var line in activeItems)
            {
                if (line.RackQty < 0)
                {
                    MessageBox.Show(
                        $"Rack Qty cannot be negative for {line.ProductName} / {line.BatchNo}.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }

            // Id is null for a new document; the mode and filters are saved with the lines so
            // BindExistingEntry can restore them when the entry is reopened.
            var dto = new StockAdjustmentEntryDto
            {
                Id = _currentDocumentId <= 0 ? null : _currentDocumentId,
                EntryNo = EntryNoText.Text?.Trim(),
                EntryDate = entryDate,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                EntryMode = _entryMode,
                MainCompanyIds = MainCompanyPick.SelectedIds.ToList(),
                CompanyDivisionIds = DivisionPick.SelectedIds.ToList(),
                ItemGroupIds = ItemGroupPick.SelectedIds.ToList(),
                ItemCategoryIds = ItemCategoryPick.SelectedIds.ToList(),
                StockQtyFilter = (StockAdjustmentQtyFilter)(StockFilterCombo.SelectedValue as int? ?? 0),
                BatchFilter = (StockAdjustmentBatchFilter)(BatchLifeCombo.SelectedValue as int? ?? 0),
                Remarks = RemarksText.Text?.Trim(),
                Items = activeItems.Select(line => new StockAdjustmentEntryItemDto
                {
                    ProductId = line.ProductId,
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    SystemQty = line.SystemQty,
                    RackQty = line.RackQty,
                    Rate = line.Rate,
                    Ptr = line.Ptr,
                    Pts = line.Pts
                }).ToList()
            };

            // An existing document is updated and keeps its number; a new one takes the number and
            // id returned by the engine, and edit mode follows from a positive id.
            if (_currentDocumentId > 0)
            {
                await _transactionEngine.UpdateStockAdjustmentEntry(dto);
                _isEditMode = true;
                return true;
            }

            var saved = await _transactionEngine.SaveStockAdjustmentEntry(dto);
            EntryNoText.Text = saved.EntryNo;
            _currentDocumentId = saved.Id;
            _isEditMode = saved.Id > 0;
            return true;
        }

        /// <summary>
        /// TryAcceptClose gets the dirty flag and OnDraftDiscarded, and if it refuses nothing
        /// changes; otherwise the flag is cleared, the owner's close callback runs and the hosting
        /// MDI window closes.
        /// </summary>
        private void CloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Stock Adjustment",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
            {
                return;
            }

            _entryDirty = false;
            _onCloseCallback?.Invoke();
            MdiNavigationHelper.CloseHostingMdi(this);
        }
    }
}
