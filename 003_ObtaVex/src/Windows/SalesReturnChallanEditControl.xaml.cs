/*
 * Runs the sales return challan entry screen for new, edited or read-only challans. It has a
 * header (series, number, date, party, reason, source invoice, remarks), a grid of returned item
 * lines and a levy footer with totals. A line gets its batch from a help list or from the party's
 * past sales, RecalculateLine prices it, and RecalculateTotals rolls lines and levies into the
 * footer; line and levy property changes trigger that roll-up. Keyboard shortcuts open party,
 * product and batch help windows in turn, with one shared flag so only one help is open at a time.
 * A dirty flag records unsaved work, stays off while the code fills controls itself, and feeds an
 * autosaved draft that can be captured and restored. Saving checks the header and lines, builds a
 * DTO from lines that have a product and a quantity or free quantity, and asks the transaction
 * engine to insert or update.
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
using ObtaVex.ViewModels;
using ObtaVex.Services;
using SalesReturnDisposition = ObtaVex.Models.Enums.SalesReturnDisposition;
using ObtaVex.Services.Interfaces;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using SchemeApplicationMode = ObtaVex.Models.Enums.SchemeApplicationMode;
using Products = ObtaVex.Models.Product;
using Parties = ObtaVex.Models.Party;
using DocumentSeriesEntity = ObtaVex.Models.DocumentSeries;

namespace ObtaVex.Windows
{
    public partial class SalesReturnChallanEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Draft autosave host; created in InitDraftSupport on each Loaded and set back to null
        /// when disposed, so every draft call below uses null-conditional access and does nothing
        /// before Loaded or after Unloaded.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        /// <summary>
        /// Key under which drafts for this screen are stored and found; it must match the screen
        /// key passed to CreateEnvelope in CaptureDraft.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => "SalesReturnChallan";
        string ITransactionEntryDraftProvider.ScreenTitle => TransactionEntryDraftScreenKeys.GetDisplayTitle("SalesReturnChallan");
        /// <summary>
        /// Gives the host a callback that reads _entryDirty at the moment of each save, so the host
        /// always sees the current dirty state rather than a copy taken here.
        /// </summary>
        public void InitDraftSupport()
        {
            _draftHost = new TransactionEntryDraftHost(
                this,
                _databaseManager,
                () => _entryDirty);

            // Disposes the host when the control leaves the tree, which stops any scheduled save
            // from running against a control that is gone.
            Unloaded += (_, _) => DisposeDraftHost();
        }
        /// <summary>
        /// Called from MarkEntryDirty on every tracked edit; the host decides when the save
        /// actually runs.
        /// </summary>
        public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

        /// <summary>
        /// Called after a successful database save so that the stored draft no longer shows as
        /// pending work.
        /// </summary>
        public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

        /// <summary>
        /// Passed to the close and refresh prompts so that a user who chooses to drop changes also
        /// drops the stored draft.
        /// </summary>
        public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }
        /// <summary>
        /// Public entry point that forwards to the explicit interface implementation, so callers
        /// that hold the concrete control can restore without casting.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) =>
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// Decides whether a draft is worth keeping: true for a chosen party, for any line with a
        /// product and a nonzero quantity or free quantity, or for text in reason, source invoice
        /// number or remarks. A product line with both quantities at 0 does not count.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                return true;
            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0 && (i.ReturnQty != 0m || i.FreeQty != 0m)))
                return true;
            return !string.IsNullOrWhiteSpace(ReasonText.Text)
                   || !string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text)
                   || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        /// <summary>
        /// Builds a draft from the current screen state; only lines with a product are kept, so
        /// trailing blank rows are not stored.
        /// </summary>
        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            // Uses an empty collection when the grid has not been built yet, so a capture before
            // SetupItemsGrid gives an empty item list instead of a null reference.
            var items = (_itemViewModels ?? new ObservableCollection<SalesReturnItemViewModel>())
                .Where(i => i.ProductId > 0)
                .Select(i => new SalesReturnDraftItemLine
                {
                    SerialNo = i.SerialNo,
                    ProductId = i.ProductId,
                    Pack = i.Pack,
                    BatchNo = i.BatchNo,
                    ExpiryDate = i.ExpiryDate,
                    ReturnQty = i.ReturnQty,
                    Qty = i.ReturnQty,
                    FreeQty = i.FreeQty,
                    ConversionFactor = i.ConversionFactor,
                    Rate = i.Rate,
                    Discount1 = i.Disc1,
                    Discount2 = i.Disc2,
                    Discount3 = i.Discount3,
                    GSTRate = i.GstRate,
                    Mrp = i.Mrp,
                    SchemeQty = i.SchemeSaleQty,
                    SchemeFreeQty = i.SchemeFreeQty,
                    OrigQty = i.OrigQty,
                    OrigFreeQty = i.OrigFreeQty,
                    LookupFound = i.LookupFound,
                    Disposition = i.Disposition.ToString()
                })
                .ToList();

            // Payload holds raw control text (dates as typed, party display name) so a restore can
            // bring back input that has not yet been validated or saved.
            var payload = new SalesReturnChallanEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                ChallanDateText = ChallanDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                Reason = ReasonText.Text,
                SourceInvoiceNo = SourceInvoiceNoText.Text,
                SourceInvoiceDateText = SourceInvoiceDateText.Text,
                Remarks = RemarksText.Text,
                Items = items,
                LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines)
            };

            // Summary data for draft lists. NetTotal is parsed back from the displayed net text
            // and becomes 0 when that text is not a number.
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = decimal.TryParse(NetTotalText.Text, out var net) ? net : 0m,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // Wraps the payload with user, financial year, screen key, title, edit state and
            // document id so the draft can later be matched to the right screen and document.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                "SalesReturnChallan",
                TransactionEntryDraftScreenKeys.GetDisplayTitle("SalesReturnChallan"),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        /// <summary>
        /// Reloads a draft into the controls. Dirty tracking is paused while the controls are
        /// filled, and the entry is then marked dirty so the restored work still counts as unsaved.
        /// </summary>
        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            var payload = draft.DeserializePayload<SalesReturnChallanEntryDraftPayload>();
            // A payload that cannot be read leaves the screen as it is.
            if (payload == null)
                return;

            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                // A draft without date text gets today's date in display form.
                ChallanDateText.Text = payload.ChallanDateText ?? DateEntryService.ToDisplayString(DateTime.Today);

                // A positive party id selects the party from master data; with no id, only the
                // typed display name is put back as combo text, so no party id is selected.
                if (payload.PartyId is > 0)
                {
                    using var master = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                    PartyCombo.Text = payload.PartyDisplayName!;

                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                ReasonText.Text = payload.Reason ?? string.Empty;
                SourceInvoiceNoText.Text = payload.SourceInvoiceNo ?? string.Empty;
                SourceInvoiceDateText.Text = payload.SourceInvoiceDateText ?? string.Empty;
                RemarksText.Text = payload.Remarks ?? string.Empty;

                // No-discount flags are read again from master products rather than taken from the
                // draft, so they match the product's current setting.
                var noDiscountByProduct = LoadNoDiscountFlags(payload.Items.Select(i => i.ProductId).Distinct());
                _itemViewModels = new ObservableCollection<SalesReturnItemViewModel>(
                    payload.Items.Select(line =>
                    {
                        // A disposition string that no longer parses falls back to the enum
                        // default rather than failing the whole restore.
                        var disposition = Enum.TryParse<SalesReturnDisposition>(line.Disposition, out var d)
                            ? d
                            : default(SalesReturnDisposition);
                        var vm = new SalesReturnItemViewModel
                        {
                            SerialNo = line.SerialNo,
                            ProductId = line.ProductId
                        };
                        vm.Pack = line.Pack ?? string.Empty;
                        vm.BatchNo = line.BatchNo ?? string.Empty;
                        vm.ExpiryDate = line.ExpiryDate;
                        vm.ExpiryText = ExpiryDateService.ToDisplayString(line.ExpiryDate);
                        vm.ReturnQty = line.ReturnQty;
                        vm.FreeQty = line.FreeQty;
                        vm.ConversionFactor = line.ConversionFactor;
                        vm.Rate = line.Rate;
                        vm.NoDiscount = noDiscountByProduct.GetValueOrDefault(line.ProductId);
                        vm.Disc1 = line.Discount1;
                        vm.Disc2 = line.Discount2;
                        vm.Discount3 = line.Discount3;
                        vm.Discount4 = line.Discount4;
                        vm.GstRate = line.GSTRate;
                        vm.Mrp = line.Mrp;
                        vm.SchemeSaleQty = line.SchemeQty;
                        vm.SchemeFreeQty = line.SchemeFreeQty;
                        vm.OrigQty = line.OrigQty;
                        vm.OrigFreeQty = line.OrigFreeQty;
                        vm.LookupFound = line.LookupFound;
                        vm.Disposition = disposition;
                        // Each restored line is wired for recalculation here because the lines are
                        // built before they are put into the grid.
                        vm.PropertyChanged += OnLinePropertyChanged;
                        return vm;
                    }));

                // Keeps at least one row so the grid always has a place to start typing.
                if (_itemViewModels.Count == 0)
                    AddNewItemRow();

                ItemsGrid.ItemsSource = _itemViewModels;
                // Applies saved levy amounts to the footer lines already loaded; this needs
                // _levyLines to be populated first.
                ApplyLevyDraftLines(payload.LevyLines);
                UpdatePartyInfoDisplay();
                // Totals are recomputed from the restored lines and levies, because the displayed
                // totals are not part of the draft.
                RecalculateTotals();
                _entryDirty = true;
            }
            finally
            {
                // Re-enables tracking even if the restore throws part way, so later user edits are
                // still recorded.
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Merges saved levy values into the footer by levy code, ignoring case. Saved codes with
        /// no matching footer line are skipped, and each optional value overwrites the current one
        /// only when it was saved. Example: a saved line with Amount 50 and no Sign keeps the
        /// footer line's existing sign and sets its amount to 50.
        /// </summary>
        private void ApplyLevyDraftLines(List<DocumentLevyLineDto>? levyLines)
        {
            if (levyLines == null || levyLines.Count == 0)
                return;

            foreach (var saved in levyLines)
            {
                var line = _levyLines.FirstOrDefault(l =>
                    string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
                if (line == null)
                    continue;

                line.Amount = saved.Amount;
                if (saved.Sign.HasValue)
                    line.Sign = saved.Sign.Value;
                if (saved.GstRate.HasValue)
                    line.GstRate = saved.GstRate.Value;
                if (saved.GstAmountOverride.HasValue)
                    line.GstAmount = saved.GstAmountOverride.Value;
                if (saved.DefaultRate.HasValue)
                    line.DefaultRate = saved.DefaultRate.Value;
            }
        }
        /// <summary>
        /// Schedules heavy follow-up work after a totals recalculation; see RecalculateTotals.
        /// </summary>
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        /// <summary>
        /// Column keys that Tab and Enter move between in the item grid. ApplyEntrySettings
        /// replaces this from settings, and falls back to this same list whenever settings give
        /// none.
        /// </summary>
        private string[] _editableGridColumns =
            { "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "Disc4%", "GST%", "Disposition" };
        /// <summary>
        /// Challan the screen was opened with, or null for a new entry. It never changes
        /// afterwards, so later reloads and saves keep their own state in _currentDocumentId and
        /// the controls.
        /// </summary>
        private readonly SalesReturnChallan? _returnChallan;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IGSTEngine _gstEngine;
        private readonly SalesReturnLookupService _lookupService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// True for an existing or read-only document; while set, series changes do not generate a
        /// new challan number.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Blocks ExecuteSaveAsync for screens opened only to view a challan.
        /// </summary>
        private readonly bool _loadReadOnly;
        /// <summary>
        /// Id of the saved challan, 0 while unsaved; ExecuteSaveAsync uses it to choose between
        /// update and insert.
        /// </summary>
        private int _currentDocumentId;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Item rows bound to ItemsGrid; null until SetupItemsGrid runs, and many methods return
        /// early while it is null.
        /// </summary>
        private ObservableCollection<SalesReturnItemViewModel>? _itemViewModels;
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();
        /// <summary>
        /// Shared re-entrancy guard for all help windows, so a key press that repeats cannot open a
        /// second help on top of the first.
        /// </summary>
        private bool _isHelpWindowOpen;
        /// <summary>
        /// Starts true so that the constructor and first load, which fill controls in code, do not
        /// mark the entry dirty; UserControl_Loaded turns it off.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        /// <summary>
        /// Party's default discount percents, used when a product is picked for a line;
        /// UpdatePartyInfoDisplay sets them and resets them to 0 when there is no party.
        /// </summary>
        private decimal _partyDiscount1;
        private decimal _partyDiscount2;
        /// <summary>
        /// Id used to look up the source sales invoice. It is set from the stored challan's
        /// DocumentSeriesId on load and from the matched invoice's Id when a source invoice number
        /// is entered, and cleared when that number is blank or not found.
        /// </summary>
        private int? _documentSeriesId;
        private TransactionEntryLiveSettings? _liveSettings;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private TransactionAccountPostingHost? _accountPostingHost;
        private const string EntryGridSettingsKey = "SalesReturnChallanEdit";
        private readonly TransactionFooterCalculator _footerCalculator;
        /// <summary>
        /// Last footer result and inter-state flag, cached by RecalculateTotals so the footer
        /// summary can be rebuilt without recomputing the document.
        /// </summary>
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        /// <summary>
        /// Item row last focused, remembered so focus shortcuts and returning to the grid can land
        /// on the same row.
        /// </summary>
        private int _lastItemsGridRowIndex;
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        /// <summary>
        /// Guards against a second save starting while one is awaited, for example F10 pressed
        /// during a click-started save.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// True when there are user changes not yet saved; it drives the close, refresh and print
        /// prompts.
        /// </summary>
        private bool _entryDirty;
        private bool _headerNavigationWired;

        /// <summary>
        /// The onSaved and onClose parameters are alternates for onSaveCallback and
        /// onCloseCallback; the first of each pair wins when both are given.
        /// </summary>
        public SalesReturnChallanEditControl(
            SalesReturnChallan? returnChallan,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode = false,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            bool loadReadOnly = false,
            Action? onSaved = null,
            Action? onClose = null)
        {
            // Named controls exist only after InitializeComponent, so every control access below
            // must come after it.
            InitializeComponent();
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SalesReturnChallan");
            _returnChallan = returnChallan;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _gstEngine = App.Services.GetRequiredService<IGSTEngine>();
            _lookupService = App.Services.GetRequiredService<SalesReturnLookupService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
            // A read-only load is treated as edit mode as well, so opening it does not generate a
            // new number.
            _isEditMode = isEditMode || loadReadOnly;
            _currentDocumentId = returnChallan?.Id ?? 0;
            _onSaveCallback = onSaveCallback ?? onSaved;
            _onCloseCallback = onCloseCallback ?? onClose;
            // Opened read-only (Party Status drill-down): Save is hidden and ExecuteSaveAsync refuses.
            _loadReadOnly = loadReadOnly;
            EditToolbar.ShowSave = !loadReadOnly;

            // Order matters. Series lookups come first so a new challan can peek its number,
            // settings then decide visibility and tab order, binding fills the header, and the
            // grid is built last. RecalculateTotals returns early while _itemViewModels is null,
            // so the totals call inside BindChallanToControls does nothing here and
            // SetupItemsGrid's final call produces the first totals.
            LoadHeaderLookups();
            ApplyEntrySettings();
            BindChallanToControls();
            SetupItemsGrid();
        }

        /// <summary>
        /// Every call opens a new context that the caller must dispose; callers use using blocks.
        /// </summary>
        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();
        /// <summary>
        /// Separate factory-made context used only while help windows are open.
        /// </summary>
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();

        /// <summary>
        /// Prefers the year marked active and falls back to the first available one; returns null
        /// when no years exist.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        /// <summary>
        /// Runs on every load, including re-attaching to the visual tree, so the steps below either
        /// guard against repeats or replace what they created before.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Brings the year database schema up to date before any grid work or save touches it.
            using (var ctx = Year())
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(ctx);

            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(LevyLinesGrid);
            LevyGridEditorHelper.ApplyEditingChrome(LevyLinesGrid);
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(
                ItemsGrid,
                ["Qty", "Free", "MRP", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "Disc Amt",
                "EPR", "NPR", "GST%", "GST Amt", "Sale Rate", "Margin%", "Amount", "Net"]);
            // Live settings are created only once; they call ApplyEntrySettings again whenever
            // settings change.
            if (_liveSettings == null)
                _liveSettings = new TransactionEntryLiveSettings("SalesReturnChallan", ApplyEntrySettings);
            // Applied again now that ItemsGrid has an ItemsSource, so editable columns are rebuilt
            // from the actual grid columns rather than from settings alone.
            ApplyEntrySettings();
            // Needs _headerFieldMap, which ApplyEntrySettings has just set; if the map were
            // missing, navigation would stay unwired.
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            WireAccountPostingPanel();
            BringToFront();
            // Tracking is turned on only after all load-time filling is done, and just before the
            // handlers that report edits are attached.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            // The draft host is created after dirty tracking is wired, so edits from here on reach
            // it through MarkEntryDirty.
            InitDraftSupport();
            SetInitialFocus();
        }

        /// <summary>
        /// The dirty flag respects suppression, but a draft save is scheduled on every call,
        /// including calls made while suppression is on.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        /// <summary>
        /// Wires change notifications from the party and series combos, the header text boxes and
        /// both collections to MarkEntryDirty. The collections are the instances held at this
        /// moment.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                new[] { PartyCombo, SeriesCombo },
                new[]
                {
                    ChallanDateText,
                    ReasonText,
                    SourceInvoiceNoText,
                    SourceInvoiceDateText,
                    RemarksText,
                });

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
        /// Asks the helper whether closing is allowed; with unsaved changes the user is prompted
        /// and may cancel, in which case the screen stays open. When the user discards, the stored
        /// draft is discarded too.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Return Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            // Cleared before closing so nothing checks the dirty flag again while the window is
            // torn down.
            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Walks up the visual tree to the first MDI child window placed directly on a Canvas and
        /// brings it forward with focus; a control not hosted that way does nothing.
        /// </summary>
        private void BringToFront()
        {
            DependencyObject parent = Parent;
            while (parent != null)
            {
                if (parent is MDIChildWindow { Parent: Canvas })
                {
                    ((MDIChildWindow)parent).BringToFront();
                    ((MDIChildWindow)parent).Focus();
                    break;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }

        /// <summary>
        /// Saves column order and widths, then disposes the history and live-settings hosts so
        /// their handlers stop; Loaded recreates them.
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
        /// Disposes any earlier history host first, so reloading the control does not leave two
        /// overlays listening to the grid.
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
                screenKey: "SalesReturnChallan");
            // With a party already chosen (an existing challan or restored state), the panel is
            // told at once so its history matches that party.
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                _historyHost.OnPartyChanged();
        }

        private void WireAccountPostingPanel()
        {
            // An existing challan has its account postings loaded without waiting, so the UI does
            // not block; a new one shows a placeholder until saved.
            _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
            _accountPostingHost.Mount(FooterReservedBorder);
            if (_returnChallan?.Id is > 0)
                _ = _accountPostingHost.RefreshAsync(DocumentType.SalesReturnChallan, _returnChallan.Id);
            else
                _accountPostingHost.ShowNewEntryPlaceholder();
        }

        /// <summary>
        /// Chooses the product for history lookups: the current cell's line, then the selected
        /// line, then the last line with a product; null when no line has one.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel currentItem && currentItem.ProductId > 0)
                return currentItem.ProductId;
            if (ItemsGrid.SelectedItem is SalesReturnItemViewModel selectedItem && selectedItem.ProductId > 0)
                return selectedItem.ProductId;
            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Applies a history row to the current line: its batch, a fresh lookup against the party's
        /// sales, and the history rate when positive. Example: history rate 0 keeps whatever rate
        /// the lookup set. Lines without a product are left alone.
        /// </summary>
        private async void ApplyHistoryRowToLine(PartyItemHistory row)
        {
            int rowIdx = GetCurrentRowIndex();
            if (rowIdx < 0 || _itemViewModels == null || rowIdx >= _itemViewModels.Count)
                return;

            var line = _itemViewModels[rowIdx];
            if (line.ProductId <= 0)
                return;

            line.BatchNo = row.BatchNo;
            // The lookup can overwrite the rate, so the history rate is applied after it to take
            // precedence.
            await LookupLineAsync(line);
            if (row.Rate > 0)
                line.Rate = row.Rate;

            RecalculateLine(line);
            SafeRefreshGrid();
            FocusGridCell(rowIdx, "Qty");
        }

        /// <summary>
        /// Applies screen settings. Header fields show or hide by key, and a key missing from
        /// settings counts as visible. Each block border collapses only when all of its fields are
        /// hidden.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("SalesReturnChallan");

            TransactionEntryLiveSettings.SetHeaderFieldVisible(SeriesLabel, SeriesCombo, IsSalesReturnVisible("Series"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(NoteNoLabel, ChallanNoText, IsSalesReturnVisible("NoteNo"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, ChallanDateText, IsSalesReturnVisible("Date"));

            var showParty = IsSalesReturnVisible("Party");
            PartyBlockBorder.Visibility = showParty ? Visibility.Visible : Visibility.Collapsed;

            TransactionEntryLiveSettings.SetHeaderFieldVisible(ReasonLabel, ReasonText, IsSalesReturnVisible("Reason"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(SourceInvoiceLabel, SourceInvoiceNoText, IsSalesReturnVisible("SourceInvoiceNo"));
            TransactionEntryLiveSettings.SetHeaderFieldVisible(SourceInvoiceDateLabel, SourceInvoiceDateText, IsSalesReturnVisible("SourceInvoiceDate"));

            var showDoc = IsSalesReturnVisible("Series") || IsSalesReturnVisible("NoteNo") || IsSalesReturnVisible("Date");
            DocBlockBorder.Visibility = showDoc ? Visibility.Visible : Visibility.Collapsed;

            var showRefs = IsSalesReturnVisible("Reason")
                || IsSalesReturnVisible("SourceInvoiceNo")
                || IsSalesReturnVisible("SourceInvoiceDate");
            RefsBlockBorder.Visibility = showRefs ? Visibility.Visible : Visibility.Collapsed;
            TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
            // Footer panels also default to visible when their settings key is absent.
            var showSummary = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel")?.IsVisible ?? true;
            SummaryPanelBorder.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;

            var showTotals = settings.FooterFields.FirstOrDefault(f => f.Key == "TotalsPanel")?.IsVisible ?? true;
            TotalsPanelBorder.Visibility = showTotals ? Visibility.Visible : Visibility.Collapsed;

            if (!IsSalesReturnVisible("Remarks"))
            {
                RemarksLabel.Visibility = Visibility.Collapsed;
                RemarksPanel.Visibility = Visibility.Collapsed;
            }

            _ = _levyTypes.Count;
            // Maps settings keys to header controls, ignoring case; this map drives tab order, F1
            // help wiring and header navigation.
            var map = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["NoteNo"] = ChallanNoText,
                ["Date"] = ChallanDateText,
                ["Party"] = PartyCombo,
                ["Reason"] = ReasonText,
                ["SourceInvoiceNo"] = SourceInvoiceNoText,
                ["SourceInvoiceDate"] = SourceInvoiceDateText,
                ["Remarks"] = RemarksText
            };
            TransactionEntryUiHelper.ApplyTabIndex(map, settings.HeaderFields);
            _headerFieldMap = map;
            _headerFieldSettings = settings.HeaderFields;
            // Once the grid is bound, the editable columns come from its real columns (respecting
            // saved order); before that they come from the settings line columns.
            if (ItemsGrid.ItemsSource != null)
                _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                    ItemsGrid,
                    "SalesReturnChallan",
                    EntryGridSettingsKey);
            else
                _editableGridColumns = TransactionEntryUiHelper.GetEditableLineColumnKeys(settings.LineColumns, null);
            // An empty result would leave Tab and Enter with no stops, so the default column list
            // is put back.
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[]
                    { "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "Disc4%", "GST%", "Disposition" };

            // Local function over this call's settings, so each visibility check reads the same
            // snapshot.
            bool IsSalesReturnVisible(string key) => settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;
        }

        /// <summary>
        /// Fills the series combo with active sales-return-challan series ordered by prefix and
        /// selects the first; a new entry also peeks its number. The party combo is set up for lazy
        /// loading instead of loading every party now.
        /// </summary>
        private void LoadHeaderLookups()
        {
            try
            {
                using (var ctx = Year())
                {
                    var series = ctx.DocumentSeries.AsNoTracking()
                        .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesReturnChallan)
                        .OrderBy(s => s.Prefix)
                        .ToList();
                    SeriesCombo.ItemsSource = series;
                    SeriesCombo.DisplayMemberPath = "Prefix";
                    SeriesCombo.SelectedValuePath = "Id";
                    if (series.Count >= 1)
                    {
                        SeriesCombo.SelectedItem = series[0];
                        if (!_isEditMode)
                            GenerateChallanNumber();
                    }
                }

                using (var master = Master())
                {
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the levy footer. Handlers are removed from the old lines first, so replacing
        /// the collection does not leave stale lines triggering recalculation.
        /// </summary>
        private void SetupLevyFooter()
        {
            foreach (var line in _levyLines)
                line.PropertyChanged -= OnLevyLinePropertyChanged;

            using var master = Master();
            _levyTypes = master.LevyTypes.AsNoTracking()
                .Where(t => t.IsActive)
                .OrderBy(t => t.DisplayOrder)
                .ToList();
            // Starting amounts come from the challan being edited, or 0 for a new one.
            _levyLines = TransactionLevyFooterHelper.LoadLevyLines(
                master,
                LevyDocumentScope.Sales,
                footerDiscount: _returnChallan?.FooterDiscount ?? 0m,
                otherCharges: _returnChallan?.OtherCharges ?? 0m,
                otherChargesGst: _returnChallan?.OtherChargesGst ?? 0m,
                tcsTds: _returnChallan?.TcsTds ?? 0m,
                adjustment: _returnChallan?.Adjustment ?? 0m,
                documentId: _returnChallan?.Id);
            // Hidden levies are removed before the grid is bound, so they never appear or count in
            // totals.
            FilterLevyLinesBySettings();

            LevySignColumn.ItemsSource = LevyFooterUiHelper.SignOptions;
            LevyLinesGrid.ItemsSource = _levyLines;

            foreach (var line in _levyLines)
                line.PropertyChanged += OnLevyLinePropertyChanged;

            RecalculateTotals();
        }

        private void OnLevyLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RecalculateTotals();
        }

        /// <summary>
        /// Removes footer lines whose levy code matches a hidden footer field, except the grid's
        /// own "LevyGrid" key. It walks backwards so RemoveAt does not shift the next index: with 3
        /// lines and index 1 hidden, removing it leaves index 0 still to check.
        /// </summary>
        private void FilterLevyLinesBySettings()
        {
            var hiddenKeys = TransactionEntrySettingsService.GetSettings("SalesReturnChallan")
                .FooterFields
                .Where(f => !f.IsVisible && f.Key != "LevyGrid")
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            for (int i = _levyLines.Count - 1; i >= 0; i--)
            {
                if (hiddenKeys.Contains(_levyLines[i].LevyCode))
                    _levyLines.RemoveAt(i);
            }
        }

        /// <summary>
        /// Blocks GST% edits on levies without GST, and Rate% edits unless the levy's amount is
        /// read-only, so users cannot edit fields that do not apply.
        /// </summary>
        private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
            if (e.Row.Item is not LevyLineViewModel line)
                return;
            if (e.Column.Header?.ToString() == "GST%" && !line.GstApplicable)
                e.Cancel = true;
            if (e.Column.Header?.ToString() == "Rate%" && !line.IsAmountReadOnly)
                e.Cancel = true;
        }

        private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            LevyGridEditorHelper.OnPreparingCellForEdit(e);
        }

        private void LevyLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, EditToolbar.FocusSave);
        }

        /// <summary>
        /// The levy grid can take focus only when it is visible, enabled, a tab stop and has at
        /// least one line; otherwise focus goes to Save.
        /// </summary>
        private bool IsLevyGridFocusable()
        {
            return LevyLinesGrid.Visibility == Visibility.Visible
                   && LevyLinesGrid.IsEnabled
                   && LevyLinesGrid.IsTabStop
                   && _levyLines.Count > 0;
        }

        /// <summary>
        /// Deferred to Input priority so the grid's own key handling finishes before focus moves.
        /// </summary>
        private void FocusAfterItemsGrid()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsLevyGridFocusable()
                    && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                    return;

                EditToolbar.FocusSave();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Only committed edits recalculate, and at Background priority so the binding has written
        /// the new value into the levy line first.
        /// </summary>
        private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;
            Dispatcher.BeginInvoke(new Action(RecalculateTotals), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isEditMode)
                GenerateChallanNumber();
        }

        /// <summary>
        /// Peeks rather than reserves the next number for the chosen series, so opening a screen
        /// does not use up a number; the engine assigns the real one on save.
        /// </summary>
        private void GenerateChallanNumber()
        {
            try
            {
                var docNumSvc = new DocumentNumberService(_databaseManager);
                int? seriesId = SeriesCombo.SelectedValue as int?;
                ChallanNoText.Text = docNumSvc.PeekNextNumber(DocumentType.SalesReturnChallan, seriesId);
            }
            catch
            {
                // The "(Auto)" placeholder is also what BindChallanToControls and ExecuteSaveAsync
                // treat as no number.
                ChallanNoText.Text = "(Auto)";
            }
        }

        /// <summary>
        /// Focuses the first header field unless TryShowSeriesHelpForInitialFocus opens series help
        /// first.
        /// </summary>
        private void SetInitialFocus()
            => TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);

        /// <summary>
        /// Opens series help on start only for a new entry that has more than one series to choose
        /// from.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
                return false;

            if (SeriesCombo.ItemsSource is not System.Collections.IList series || series.Count <= 1)
                return false;

            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Fills the header from the challan being edited; for a new entry it sets today's date and
        /// makes sure a number is shown.
        /// </summary>
        private void BindChallanToControls()
        {
            if (_returnChallan == null)
            {
                ChallanDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                if (string.IsNullOrWhiteSpace(ChallanNoText.Text) || ChallanNoText.Text == "(Auto)")
                    GenerateChallanNumber();
                return;
            }

            ChallanNoText.Text = _returnChallan.ChallanNo;
            ChallanDateText.Text = DateEntryService.ToDisplayString(_returnChallan.ChallanDate);
            using (var master = Master())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, _returnChallan.PartyId);
            }
            ReasonText.Text = _returnChallan.Reason;
            RemarksText.Text = _returnChallan.Remarks ?? "";
            _documentSeriesId = _returnChallan.DocumentSeriesId;

            // The stored id is looked up in SalesInvoices; when found, its number and date fill
            // the source invoice fields.
            if (_documentSeriesId.HasValue)
            {
                using (var ctx = Year())
                {
                    var si = ctx.SalesInvoices.AsNoTracking().FirstOrDefault(s => s.Id == _documentSeriesId.Value);
                    if (si != null)
                    {
                        SourceInvoiceNoText.Text = si.InvoiceNo;
                        SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(si.InvoiceDate);
                    }
                }
            }

            UpdatePartyInfoDisplay();
            RecalculateTotals();
        }

        /// <summary>
        /// Builds the item rows, from the challan's items with names and no-discount flags loaded
        /// in one query each, or as one blank row for a new entry.
        /// </summary>
        private void SetupItemsGrid()
        {
            _itemViewModels = new ObservableCollection<SalesReturnItemViewModel>();

            if (_returnChallan?.Items != null && _returnChallan.Items.Count > 0)
            {
                var names = LoadProductNames(_returnChallan.Items.Select(i => i.ProductId).Distinct());
                var noDiscountByProduct = LoadNoDiscountFlags(_returnChallan.Items.Select(i => i.ProductId).Distinct());
                var serial = 1;
                foreach (var item in _returnChallan.Items)
                {
                    var vm = new SalesReturnItemViewModel
                    {
                        SerialNo = serial++,
                        ProductId = item.ProductId,
                        ProductName = names.GetValueOrDefault(item.ProductId, string.Empty),
                        BatchNo = item.BatchNo ?? string.Empty,
                        ExpiryDate = item.ExpiryDate,
                        ExpiryText = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                        ReturnQty = item.Qty,
                        FreeQty = item.FreeQty,
                        ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                        Rate = item.Rate,
                        NoDiscount = noDiscountByProduct.GetValueOrDefault(item.ProductId),
                        Disc1 = item.Discount1,
                        Disc2 = item.Discount2,
                        SchemeSaleQty = item.SchemeQty,
                        SchemeFreeQty = item.SchemeFreeQty,
                        GstRate = item.GSTRate,
                        DiscountAmount = item.Discount,
                        TaxableAmount = item.Amount,
                        GstAmount = item.GSTAmount,
                        Disposition = item.ReturnDisposition,
                        Mrp = item.Mrp
                    };
                    // These rows are added before the CollectionChanged handler below exists, so
                    // they are wired here instead.
                    vm.PropertyChanged += OnLinePropertyChanged;
                    _itemViewModels.Add(vm);
                }
            }
            else
            {
                AddNewItemRow();
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            TransactionEntryUiHelper.ConfigureEntryItemsGrid(
                ItemsGrid,
                "SalesReturnChallan",
                EntryGridSettingsKey);
            // Any add or remove recalculates totals and renumbers, and new rows are subscribed for
            // recalculation.
            _itemViewModels.CollectionChanged += (_, e) =>
            {
                RecalculateTotals();
                UpdateSerialNumbers();
                if (e.NewItems != null)
                    foreach (SalesReturnItemViewModel item in e.NewItems)
                        item.PropertyChanged += OnLinePropertyChanged;
            };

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

            // Deferred so the footer switches to the document-wide summary after focus has
            // actually left the grid.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), System.Windows.Threading.DispatcherPriority.Background);

            UpdateSerialNumbers();
            RecalculateTotals();
        }

        /// <summary>
        /// Renumbers rows 1..n and updates the item count. Only lines with a product and a positive
        /// return quantity are counted: lines A(qty 2), B(qty 0, free 1) and a blank row show
        /// "Items: 1".
        /// </summary>
        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null)
                return;
            for (int i = 0; i < _itemViewModels.Count; i++)
                _itemViewModels[i].SerialNo = i + 1;
            var validCount = _itemViewModels.Count(i => i.ProductId > 0 && i.ReturnQty > 0);
            ItemCountText.Text = $"Items: {validCount}";
            HeaderItemCountText.Text = validCount.ToString();
        }

        /// <summary>
        /// Looks up item names by product id in one query; an empty id list returns at once without
        /// opening a context, and ids not found are simply absent.
        /// </summary>
        private Dictionary<int, string> LoadProductNames(IEnumerable<int> productIds)
        {
            var ids = productIds.ToList();
            if (ids.Count == 0) return new Dictionary<int, string>();
            using var master = Master();
            return master.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionary(p => p.Id, p => p.ItemName);
        }

        /// <summary>
        /// Same pattern as LoadProductNames for the NoDiscount flag; callers use GetValueOrDefault,
        /// so a missing product reads as false.
        /// </summary>
        private Dictionary<int, bool> LoadNoDiscountFlags(IEnumerable<int> productIds)
        {
            var ids = productIds.ToList();
            if (ids.Count == 0)
                return new Dictionary<int, bool>();
            using var master = Master();
            return master.Products.AsNoTracking()
                .Where(p => ids.Contains(p.Id))
                .ToDictionary(p => p.Id, p => p.NoDiscount);
        }

        private void OnLinePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RecalculateTotals();
        }

        /// <summary>
        /// Alt shortcuts that jump focus to header fields and grids; Alt+S is added only when there
        /// is more than one series to switch between.
        /// </summary>
        private void BuildAltFocusShortcuts()
        {
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = ChallanDateText,
                [Key.E] = ReasonText,
                [Key.M] = RemarksText,
                [Key.I] = SourceInvoiceNoText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid
            };
            if (SeriesCombo.ItemsSource is System.Collections.IList series && series.Count > 1)
                _altFocusShortcuts[Key.S] = SeriesCombo;
        }

        /// <summary>
        /// Returns focus to the grid at the remembered row, clamped to the row range. Example:
        /// remembered row 5 with 3 rows goes to row 2.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null)
                return;
            if (_itemViewModels.Count == 0)
                AddNewItemRow();
            int row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid, _lastItemsGridRowIndex, _itemViewModels.Count - 1);
            if (row < 0)
                row = 0;
            if (row >= _itemViewModels.Count)
                row = _itemViewModels.Count - 1;
            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// A row without a product gets product help or focus on Product. A product row with a
        /// party but no batch opens batch help when helps are requested. Otherwise the requested
        /// column is focused.
        /// </summary>
        private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
        {
            if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
                return;
            var item = _itemViewModels[row];
            if (item.ProductId == 0)
            {
                if (openHelps)
                    ShowProductHelpForRow(row);
                else
                    FocusGridCell(row, "Product");
                return;
            }
            if (openHelps && PartyCombo.SelectedValue is int partyId && partyId > 0
                && string.IsNullOrWhiteSpace(item.BatchNo))
            {
                ShowBatchHelpForRow(row);
                return;
            }
            FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// Wires header keyboard handling once. The flag is set before the map check, so a call
        /// made before ApplyEntrySettings has run leaves the header unwired for good.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired)
                return;
            _headerNavigationWired = true;

            if (_headerFieldMap == null)
                return;

            var helpActions = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = ShowPartyHelp,
                [SeriesCombo] = ShowSeriesHelp
            };

            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                // F1 on the series or party field opens that field's help; on other header fields
                // F1 is only swallowed.
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key != Key.F1)
                        return;
                    e.Handled = true;
                    if (element == SeriesCombo)
                        ShowSeriesHelp();
                    else if (element == PartyCombo)
                        ShowPartyHelp();
                };
            }
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpActions,
                MoveToItemsGrid);

            TransactionFieldInputHelper.AttachDateField(ChallanDateText);
            AutoHelpService.AttachAutoHelp(PartyCombo, ShowPartyHelp, () => PartyCombo.SelectedValue as int?);
            AutoHelpService.AttachAutoHelp(SeriesCombo, ShowSeriesHelp, () => SeriesCombo.SelectedValue as int?);

            // A party change refreshes party info and totals (GST type may switch between local
            // and inter-state) and reloads the history panel.
            PartyCombo.SelectionChanged += (_, _) =>
            {
                UpdatePartyInfoDisplay();
                RecalculateTotals();
                _historyHost?.OnPartyChanged();
            };
        }

        /// <summary>
        /// Returns the visible header fields in settings tab order, or none before
        /// ApplyEntrySettings has run.
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap == null || _headerFieldSettings == null)
                return Array.Empty<UIElement>();

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        /// <summary>
        /// Adds a row when the grid is empty, then defers row choice to Background priority so the
        /// header's own focus change completes first.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null)
                return;

            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                int row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.ReturnQty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: true, "Product");
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FocusFirstHeaderField()
            => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);

        private bool IsFocusInFooterArea()
            => TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                System.Windows.Input.Keyboard.FocusedElement as DependencyObject,
                LevyLinesGrid,
                SummaryPanelBorder,
                null,
                TotalsPanelBorder,
                EditToolbar,
                FooterReservedBorder);

        /// <summary>
        /// Focus counts as header only when it is outside both the grid and the footer and inside a
        /// header block, the remarks panel or one of the named header fields.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid() || IsFocusInFooterArea())
                return false;
            if (System.Windows.Input.Keyboard.FocusedElement is not DependencyObject focus)
                return false;
            return TransactionEntryFocusShortcuts.IsFocusWithin(focus, PartyBlockBorder)
                   || TransactionEntryFocusShortcuts.IsFocusWithin(focus, DocBlockBorder)
                   || TransactionEntryFocusShortcuts.IsFocusWithin(focus, RefsBlockBorder)
                   || TransactionEntryFocusShortcuts.IsFocusWithin(focus, RemarksPanel)
                   || TransactionEntryFocusShortcuts.IsFocusWithin(focus, EditToolbar)
                   || focus == PartyCombo || focus == ChallanDateText || focus == ReasonText
                   || focus == RemarksText || focus == SourceInvoiceNoText || focus == SeriesCombo;
        }

        /// <summary>
        /// Opens the series picker. Picking a series regenerates the number; with no series the
        /// method returns early, and the finally block still releases the help guard.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if (_isHelpWindowOpen)
                return;
            _isHelpWindowOpen = true;
            try
            {
                if (SeriesCombo.ItemsSource is not System.Collections.IList seriesList || seriesList.Count == 0)
                    return;
                var theme = new ThemeService();
                using var masterCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(masterCtx, theme);
                if (selectionService.ShowSelectionWindow(
                        "Select Series",
                        seriesList.Cast<object>(),
                        settingsKey: "DocumentSeries",
                        entityType: typeof(DocumentSeriesEntity)) is DocumentSeriesEntity selected)
                {
                    SeriesCombo.SelectedValue = selected.Id;
                    GenerateChallanNumber();
                }
                FocusFirstHeaderField();
            }
            catch (System.Exception)
            {
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Refreshes the party panel. With no party, or a party id not found, text is cleared,
        /// party discounts reset to 0 and GST type shows a dash. Otherwise the panel shows the
        /// party's address line, city name and GSTIN joined by " | ", together with the ledger
        /// balance.
        /// </summary>
        private void UpdatePartyInfoDisplay()
        {
            try
            {
                if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
                {
                    PartyInfoText.Text = string.Empty;
                    PartyBalanceText.Text = string.Empty;
                    _partyDiscount1 = 0;
                    _partyDiscount2 = 0;
                    GstTypeText.Text = "—";
                    return;
                }
                using var master = Master();
                var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                if (party == null)
                {
                    PartyInfoText.Text = string.Empty;
                    PartyBalanceText.Text = string.Empty;
                    _partyDiscount1 = 0;
                    _partyDiscount2 = 0;
                    GstTypeText.Text = "—";
                    return;
                }

                _partyDiscount1 = party.Discount1;
                _partyDiscount2 = party.Discount2;
                var firmGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
                // Inter-state depends on the party and the active firm's GSTIN.
                var isInterState = TransactionLevyFooterHelper.DetermineInterState(master, partyId, firmGstin);
                GstTypeText.Text = isInterState ? "Inter-State" : "Local";

                var memberInfo = new List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1)) memberInfo.Add(party.AddressLine1);
                if (party.City != null) memberInfo.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN)) memberInfo.Add("GSTIN: " + party.GSTIN);
                PartyInfoText.Text = string.Join(" | ", memberInfo);
                var balance = party.ClosingBalance;
                PartyBalanceText.Text = "Ledger Bal: " + MasterDisplayFormatService.FormatLedgerBalance(balance);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Looks up the typed source invoice number. A blank entry clears the link and date; no
        /// match shows a status and clears the link; a match links the invoice and takes its party
        /// and date.
        /// </summary>
        private async void SourceInvoiceNoText_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text))
            {
                _documentSeriesId = null;
                SourceInvoiceDateText.Text = string.Empty;
                return;
            }

            // The context is disposed in finally rather than with using, so it stays alive across
            // the await.
            var context = Year();
            try
            {
                // Matches the trimmed text exactly against InvoiceNo, so the match is exact rather
                // than partial.
                var invoice = await context.SalesInvoices.AsNoTracking()
                    .FirstOrDefaultAsync(si => si.InvoiceNo == SourceInvoiceNoText.Text.Trim());
                if (invoice == null)
                {
                    StatusTextBlock.Text = "Invoice '" + SourceInvoiceNoText.Text + "' not found.";
                    _documentSeriesId = null;
                    return;
                }

                _documentSeriesId = invoice.Id;
                using (var master = Master())
                {
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, invoice.PartyId);
                }
                SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate);
                StatusTextBlock.Text = "Party set from invoice " + invoice.InvoiceNo + ".";
            }
            finally
            {
                ((IDisposable)context).Dispose();
            }
        }

        /// <summary>
        /// Opens account postings using the saved id, or else the original challan's id, and the
        /// displayed net, or else the stored net when the displayed text does not parse.
        /// </summary>
        public void OpenAccountPostings()
        {
            int docId = _currentDocumentId > 0 ? _currentDocumentId : _returnChallan?.Id ?? 0;
            var docNo = _returnChallan?.ChallanNo ?? ChallanNoText.Text?.Trim();
            var net = decimal.TryParse(NetTotalText.Text, out var n) ? n : _returnChallan?.NetTotal ?? 0m;
            TransactionAccountPostingLauncher.TryOpenForDocument(
                DocumentType.SalesReturnChallan,
                docId,
                docNo,
                net,
                context: this);
        }

        /// <summary>
        /// Screen-wide key handling; the checks run in order and the first one that handles the key
        /// ends the method, so posting and Alt shortcuts take priority over function keys.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
                return;

            if (_itemViewModels != null
                && TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(e, _itemViewModels.Count, row =>
                    ActivateItemRow(row, false, "Product")))
            {
                return;
            }

            if (_altFocusShortcuts != null
                && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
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
                // F10 saves the same way as the Save button, including its re-entrancy guard.
                Save_Click(sender, new RoutedEventArgs());
                return;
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

            // Outside the grid, F1 is always consumed but only opens help when the party combo has
            // focus; inside the grid it is left for ItemsGrid_PreviewKeyDown.
            if (e.Key == Key.F1)
            {
                if (!ItemsGrid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    if (PartyCombo.IsKeyboardFocusWithin)
                        ShowPartyHelp();
                    return;
                }
            }
            else if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                // F4 from the header jumps to the last item's last editable cell; from anywhere
                // else outside the grid it returns to the remembered item row.
                if (IsFocusInHeaderArea() && _itemViewModels != null)
                    TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                        _itemViewModels, _editableGridColumns, FocusGridCell, AddNewItemRow);
                else
                    ReturnToItemsGrid();
            }
            else if (e.Key == Key.F4 && ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                // F4 inside the grid opens product help for the active row, falling back to the
                // remembered row and then to the last row.
                int row = TransactionEntryItemGridHelpHelper.ResolveActiveRowIndex(
                    ItemsGrid, GetCurrentRowIndex());
                if (row < 0)
                    row = _lastItemsGridRowIndex;
                if (row < 0)
                    row = (_itemViewModels?.Count ?? 1) - 1;
                ShowProductHelpForRow(row);
            }
            else if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
            }
            else if (KeyboardService.IsKey(e, Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
            }
        }

        /// <summary>
        /// Grid key handling. A Free-column scheme key on the current line comes first, then the
        /// shared navigation helper, whose back-out action focuses the last visible header field.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel schemeItem
                && SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e,
                    ItemsGrid,
                    schemeItem,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this),
                    null,
                    true))
            {
                return;
            }

            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                    e, ItemsGrid, _editableGridColumns, FocusGridCell, () =>
                    {
                        var fields = GetVisibleHeaderFields();
                        if (fields.Length != 0)
                            fields[fields.Length - 1].Focus();
                    }))
            {
                return;
            }

            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
            }
            else if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                // Without a current row, help keys apply to the last row; batch help is allowed
                // only for rows that have a product.
                int rowIdx = GetCurrentRowIndex();
                if (rowIdx < 0)
                    rowIdx = (_itemViewModels?.Count ?? 1) - 1;
                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    rowIdx,
                    row => row >= 0 && row < (_itemViewModels?.Count ?? 0)
                        && _itemViewModels![row].ProductId > 0,
                    ShowProductHelpForRow,
                    ShowBatchHelpForRow);
            }
            else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
            }
            else if (e.Key == Key.Insert)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
            }
        }

        /// <summary>
        /// Enter on a cell: the row comes from the current cell, else the selection. The helper may
        /// open product or batch help, move to the next editable cell, or add a row and open
        /// product help for it.
        /// </summary>
        private void HandleGridEnterKey()
        {
            var cell = ItemsGrid.CurrentCell;
            if (cell.Column == null)
                return;
            var rowIndex = ItemsGrid.Items.IndexOf(cell.Item);
            if (rowIndex < 0) rowIndex = ItemsGrid.SelectedIndex;
            if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count)
                return;

            var line = _itemViewModels[rowIndex];
            TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
                ItemsGrid,
                _editableGridColumns,
                rowIndex,
                line.ProductId,
                line.BatchNo,
                ShowProductHelpForRow,
                ShowBatchHelpForRow,
                FocusGridCell,
                () =>
                {
                    AddNewItemRow();
                    ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
                },
                requireBatch: true,
                openBatchHelpWhenEmpty: true,
                reopenProductHelp: !StockBillingSettings.HasLineQtyOrFree(line.ReturnQty, line.FreeQty));
        }

        /// <summary>
        /// Cancels editing of computed or identity columns, so only input columns can be typed
        /// into.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            if (columnKey is "#" or "Product" or "GST Amt" or "Margin%" or "Pack" or "Source Inv"
                or "Source Inv Date" or "Amount" or "Net" or "NPR" or "EPR" or "MRP" or "Disc Amt" or "Sale Rate"
                or "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4")
                e.Cancel = true;
        }

        /// <summary>
        /// Sets up text editors only for expiry and numeric columns; other columns keep default
        /// editing.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox box)
                return;
            var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            bool expiry = columnKey == "Expiry";
            bool isNumeric = columnKey is "Qty" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%"
                or "Disc4%" or "Disc Rs";
            if (!expiry && !isNumeric)
                return;

            TransactionFieldInputHelper.PrepareGridEditorTextBox(box, expiry);

            // Records the quantity at edit start so CellEditEnding can tell a real change from
            // simply passing through the cell.
            if (columnKey == "Qty" && e.Row.Item is SalesReturnItemViewModel line)
                SalesSchemeGridHelper.CaptureQtyEditBaseline(line, line.Qty);

            if (columnKey == "Free" && e.Row.Item is SalesReturnItemViewModel freeLine)
                SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                    box,
                    ItemsGrid,
                    freeLine,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this),
                    null,
                    true);
        }

        /// <summary>
        /// Commits a cell edit. A Free edit the scheme helper handles ends here; cancelled edits
        /// are ignored; the rest is deferred to Background so the binding has already written the
        /// new value to the line.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not SalesReturnItemViewModel line)
                return;

            var header = e.Column.Header?.ToString() ?? string.Empty;
            if (header == "Free"
                && SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                    e,
                    line,
                    _databaseManager,
                    Window.GetWindow(this),
                    () => RecalculateLine(line),
                    true))
            {
                return;
            }

            if (e.EditAction != DataGridEditAction.Commit)
                return;

            // Worked out now, while the edit event is still available, and used later in the
            // deferred work.
            bool qtyChanged = header == "Qty"
                && SalesSchemeGridHelper.QtyChangedSinceEditStarted(line, e, line.Qty);

            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // A batch or expiry change with a product and a batch reloads the line from the
                // party's past sales.
                if (header is "Batch" or "Expiry")
                {
                    if (line.ProductId > 0 && !string.IsNullOrWhiteSpace(line.BatchNo))
                        await LookupLineAsync(line);
                }
                else if (header is "Qty" or "Rate" or "GST%" or "Disc1%" or "Disc2%"
                    or "Disc4%" or "Disc Rs")
                {
                    // A GST rate of 0 is filled from the product's tax rate before pricing, so a
                    // line typed by hand still gets GST.
                    if (line.ProductId > 0 && line.GstRate == 0)
                    {
                        using var master = Master();
                        var product = master.Products.AsNoTracking()
                            .Include(p => p.Tax)
                            .FirstOrDefault(p => p.Id == line.ProductId);
                        if (product?.Tax != null)
                            line.GstRate = product.Tax.Rate;
                    }

                    // Only a real quantity change sets the scheme basis and may apply the full
                    // scheme automatically.
                    if (header == "Qty" && line.ProductId > 0 && qtyChanged)
                    {
                        EnsureReturnSchemeBasis(line);
                        SalesSchemeGridHelper.TryAutoApplyFullSchemeFromLineScheme(
                            line,
                            IsAutoFullSchemeEnabled());
                    }

                    RecalculateLine(line);
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Fills the given scheme basis from the resolved return scheme unless the line already has
        /// both parts; a scheme without a purchase part leaves the line unchanged.
        /// </summary>
        private void EnsureReturnSchemeBasis(SalesReturnItemViewModel line)
        {
            if (line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
                return;
            var received = ResolveReturnScheme(line);
            if (received == null || !received.HasPurchaseScheme)
                return;
            line.GivenSchemeSaleQty = received.NormalizedSaleQty;
            line.GivenSchemeFreeQty = received.NormalizedFreeQty;
        }

        /// <summary>
        /// Reads the automatic full-scheme setting from the sales invoice screen's settings, so
        /// this screen follows that setting.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled()
            => TransactionEntrySettingsService.GetSettings("SalesInvoice")
                .AutoFullSchemeEnabled;

        private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
            => TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);

        /// <summary>
        /// Row index of the current cell, else the selected index; -1 when neither exists.
        /// </summary>
        private int GetCurrentRowIndex()
        {
            if (ItemsGrid.CurrentCell.Item != null)
                return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            return ItemsGrid.SelectedIndex;
        }

        /// <summary>
        /// Opens party help over active parties ordered by name, starting from the current
        /// selection; a pick sets the combo and moves focus on to the next header field or the
        /// grid.
        /// </summary>
        private void ShowPartyHelp()
        {
            if (_isHelpWindowOpen)
                return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var masterCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(masterCtx, theme);
                var selectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                if (selectionService.ShowEntityHelp<Parties>(
                        "Select Party",
                        q => q.Where(p => p.IsActive).OrderBy(p => p.Name),
                        TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, selectedId),
                        selectedId,
                        "Party",
                        null,
                        "Party",
                        null,
                        "2000") is { } party)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Party selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Opens product help for a row. Cancelling returns to that row's Product cell, or to the
        /// footer when the row index is out of range.
        /// </summary>
        private void ShowProductHelpForRow(int rowIndex)
        {
            if (_isHelpWindowOpen || _itemViewModels == null)
                return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var masterCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(masterCtx, theme);
                var targetRow = rowIndex >= 0 && rowIndex < _itemViewModels.Count ? _itemViewModels[rowIndex] : null;
                var selected = selectionService.ShowEntityHelp<Products>(
                    "Select Product",
                    q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        targetRow?.ProductName,
                        targetRow?.ProductId is > 0 ? targetRow.ProductId : null),
                    TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(
                        targetRow?.ProductId,
                        "Product"),
                    "Product",
                    masterEditKey: "Product");
                if (selected == null)
                {
                    if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                        FocusGridCell(rowIndex, "Product");
                    else
                        FocusLevyGrid();
                    return;
                }

                using var master = Master();
                // Reloads the product with its tax so the GST rate is read from current master
                // data.
                var prod = master.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == selected.Id);
                if (prod == null)
                    return;
                // Adds rows until the target index exists, so help opened for a row just past the
                // end still has a line to fill.
                while (_itemViewModels.Count <= rowIndex)
                    AddNewItemRow();
                var item = _itemViewModels[rowIndex];
                item.ProductId = prod.Id;
                item.ProductName = prod.ItemName;
                item.Pack = prod.Pack ?? string.Empty;
                item.NoDiscount = prod.NoDiscount;
                // The party's default discounts apply unless the product is marked no-discount.
                var eff = ProductDiscountPolicy.ResolvePartyPercents(
                    prod.NoDiscount,
                    _partyDiscount1,
                    _partyDiscount2);
                var disc1 = eff.Disc1;
                var disc2 = eff.Disc2;
                item.Disc1 = disc1;
                item.Disc2 = disc2;
                item.GstRate = prod.Tax?.Rate ?? 0;
                item.Mrp = prod.Mrp;
                // Rate defaults to the first sale rate and falls back to MRP when that rate is 0;
                // example: sale rate 0 and MRP 120 give rate 120.
                item.Rate = prod.SaleRate1 > 0 ? prod.SaleRate1 : prod.Mrp;
                RefreshFooterSummary();
                UpdateSerialNumbers();
                SafeRefreshGrid();
                FocusGridCell(rowIndex, "Product");
                // With a party, batch help follows straight on; without one, the user is told to
                // pick a party or type a batch.
                if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                    ContinueWithBatchHelpAfterProductPickAsync(rowIndex);
                else
                {
                    StatusTextBlock.Text = "Select party for sold-batch list, or enter batch manually.";
                    FocusGridCell(rowIndex, "Batch");
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Product selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private void ContinueWithBatchHelpAfterProductPickAsync(int rowIndex)
            => EntryHelpFlowHelper.ContinueAfterProductPick(
                Dispatcher,
                _historyHost,
                () => ShowBatchHelpForRow(rowIndex));

        private void ShowBatchHelpForCurrentRow()
        {
            var rowIdx = GetCurrentRowIndex();
            if (rowIdx >= 0) ShowBatchHelpForRow(rowIdx);
        }

        /// <summary>
        /// Opens batch help listing batches sold to the party together with stock batches. The help
        /// guard stays set across the awaits, so no other help opens during the lookup.
        /// </summary>
        private async void ShowBatchHelpForRow(int rowIdx)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
            var item = _itemViewModels[rowIdx];
            if (item.ProductId == 0) return;
            int partyId = PartyCombo.SelectedValue is int pid && pid > 0 ? pid : 0;
            _isHelpWindowOpen = true;
            try
            {
                List<SoldBatchOption> soldBatches = new();
                if (partyId > 0)
                {
                    try
                    {
                        // A failed sold-batch lookup shows a status and returns to the Batch cell
                        // instead of offering a stock-only list.
                        soldBatches = await _lookupService.GetSoldBatchesAsync(partyId, item.ProductId);
                    }
                    catch (System.Exception ex)
                    {
                        StatusTextBlock.Text = "Batch lookup failed: " + ex.Message;
                        FocusGridCell(rowIdx, "Batch");
                        return;
                    }
                }

                // Stock batches exclude negative and locked stock.
                var stockBatches = _salesEntryDataBridge.GetStockBatchesForProduct(
                    item.ProductId,
                    allowNegative: false,
                    productSnapshot: null,
                    forSalesBilling: false,
                    includeLocked: false);
                var pickList = SalesReturnLookupService.BuildBatchPickList(soldBatches, stockBatches);
                // With nothing to pick from, the user is told to type the batch.
                if (pickList.Count == 0)
                {
                    StatusTextBlock.Text = partyId > 0
                        ? "No sold or stock batches found. Enter batch manually."
                        : "No stock batches found. Select party for sold batches or enter batch manually.";
                    FocusGridCell(rowIdx, "Batch");
                    return;
                }

                var theme = new ThemeService();
                using var masterCtx = CreateSelectionContext();
                var selectionService = new MasterSelectionService(masterCtx, theme);
                var quickFilters = new List<QuickFilterDef>
                {
                    new()
                    {
                        // The "Sold to Party" filter starts on only when a party is chosen.
                        Label = "Sold to Party",
                        IsDefaultOn = partyId > 0,
                        FilterFunc = row => row is ReturnBatchPickOption o && o.IsSold
                    },
                    new()
                    {
                        Label = "Stock",
                        FilterFunc = row => row is ReturnBatchPickOption o && !o.IsSold
                    },
                    new()
                    {
                        Label = "All",
                        FilterFunc = _ => true
                    }
                };

                // Remembers the last choice per product; double-clicking a sold batch opens its
                // bill details deferred to Background, so the picker's own event finishes first.
                if (selectionService.ShowSelectionWindow(
                        InventoryLabelSettings.SelectBatchTitle + " (Enter=select, Double-click=bill detail for sold)",
                        pickList.Cast<object>(),
                        initialSearchText: string.IsNullOrWhiteSpace(item.BatchNo) ? null : item.BatchNo.Trim(),
                        quickFilters: quickFilters,
                        entityType: typeof(ReturnBatchPickOption),
                        selectionMemoryKey: $"ReturnBatch_{item.ProductId}",
                        onItemDoubleClickDetails: detailItem =>
                        {
                            if (detailItem is not ReturnBatchPickOption pick || !pick.IsSold || partyId <= 0)
                                return;
                            Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                await ShowSoldInvoiceDetailsForBatchAsync(
                                    partyId,
                                    item.ProductId,
                                    pick.BatchNo,
                                    item.ProductName);
                            }), System.Windows.Threading.DispatcherPriority.Background);
                        }) is ReturnBatchPickOption selected)
                {
                    await ApplyReturnBatchPickAsync(item, selected, stockBatches);
                    RefreshFooterSummary();
                    SafeRefreshGrid();
                    // Focus moves to Qty at Background priority, after the picker window has
                    // closed and the grid refresh has finished.
                    Dispatcher.BeginInvoke(new Action(() => FocusGridCell(rowIdx, "Qty")), System.Windows.Threading.DispatcherPriority.Background);
                }
                else
                    FocusGridCell(rowIdx, "Batch");
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
                // Clears the history host's pick flag whichever way the method exits.
                _historyHost?.ClearProductPickFlag();
            }
        }

        /// <summary>
        /// A sold batch is reloaded from the party's invoices. A stock batch is copied from the
        /// matching stock row, compared trimmed and ignoring case, or failing that kept as a batch
        /// number only, marked not found and given a warning.
        /// </summary>
        private async Task ApplyReturnBatchPickAsync(
            SalesReturnItemViewModel line,
            ReturnBatchPickOption pick,
            List<StockBatch> stockBatches)
        {
            if (pick.IsSold)
            {
                line.BatchNo = pick.BatchNo;
                await LookupLineAsync(line);
                return;
            }

            var batch = stockBatches.FirstOrDefault(sb =>
                string.Equals(sb.BatchNo.Trim(), pick.BatchNo, StringComparison.OrdinalIgnoreCase));
            if (batch != null)
                line.ApplyStockBatch(batch);
            else
            {
                line.BatchNo = pick.BatchNo;
                line.LookupFound = false;
                line.LookupWarning = "Stock batch — not linked to party sale.";
            }

            RecalculateLine(line);
            StatusTextBlock.Text = "Stock batch selected — manual return allowed.";
        }

        /// <summary>
        /// Double-click shows bill details for the current cell's line, else the selected line,
        /// when it has a product.
        /// </summary>
        private async void ItemsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel current && current.ProductId > 0)
            {
                await ShowBillDetailsForLineAsync(current);
                return;
            }

            if (ItemsGrid.SelectedItem is SalesReturnItemViewModel selected && selected.ProductId > 0)
                await ShowBillDetailsForLineAsync(selected);
        }

        /// <summary>
        /// Needs a party; with a batch the details list that batch's sales to the party, otherwise
        /// every sale of the product to the party.
        /// </summary>
        private async Task ShowBillDetailsForLineAsync(SalesReturnItemViewModel line)
        {
            if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
            {
                StatusTextBlock.Text = "Select party to view bill-wise sales detail.";
                PartyCombo.Focus();
                return;
            }

            List<SoldInvoiceLineDetail> lines;
            if (!string.IsNullOrWhiteSpace(line.BatchNo))
                lines = await _lookupService.GetInvoiceLinesForBatchAsync(partyId, line.ProductId, line.BatchNo);
            else
                lines = await _lookupService.GetInvoiceLinesForProductAsync(partyId, line.ProductId);

            ShowSoldInvoiceDetailsWindow(lines, line.ProductName, line.BatchNo);
        }

        private async Task ShowSoldInvoiceDetailsForBatchAsync(
            int partyId,
            int productId,
            string batchNo,
            string productName)
        {
            var lines = await _lookupService.GetInvoiceLinesForBatchAsync(partyId, productId, batchNo);
            ShowSoldInvoiceDetailsWindow(lines, productName, batchNo);
        }

        /// <summary>
        /// An empty result shows a message instead of an empty window; the title includes the batch
        /// when one is given.
        /// </summary>
        private void ShowSoldInvoiceDetailsWindow(
            List<SoldInvoiceLineDetail> lines,
            string productName,
            string batchNo)
        {
            if (lines.Count == 0)
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(batchNo)
                        ? "No sales invoices found for this product and party."
                        : "No sales invoices found for batch " + batchNo + ".",
                    "Bill Detail",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var title = string.IsNullOrWhiteSpace(batchNo)
                ? "Bill-wise Sales — " + productName
                : "Bill-wise Sales — " + productName + " / " + batchNo;

            var theme = new ThemeService();
            using var masterCtx = CreateSelectionContext();
            var selectionService = new MasterSelectionService(masterCtx, theme);
            selectionService.ShowSelectionWindow(
                title,
                lines.Cast<object>(),
                entityType: typeof(SoldInvoiceLineDetail),
                settingsKey: "SoldInvoiceLineDetail");
        }

        /// <summary>
        /// Adds a row at the end and opens product help for it.
        /// </summary>
        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
        }

        private void FocusLevyGrid() => FocusAfterItemsGrid();

        /// <summary>
        /// Fills a line from the party's past sale of the product and batch. Without a party it
        /// only shows a status; without a product or batch it does nothing.
        /// </summary>
        private async Task LookupLineAsync(SalesReturnItemViewModel line)
        {
            if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
            {
                StatusTextBlock.Text = "Select party before line lookup.";
                return;
            }
            if (line.ProductId <= 0 || string.IsNullOrWhiteSpace(line.BatchNo))
                return;

            var result = await _lookupService.LookupAsync(partyId, line.ProductId, line.BatchNo);
            line.ApplyLookup(result);
            RecalculateLine(line);
            StatusTextBlock.Text = result.Found
                ? "Loaded from invoice " + result.InvoiceNo
                : "Not bought from us — manual entry allowed.";
            SafeRefreshGrid();
        }

        /// <summary>
        /// Prices one line and stores its discount, taxable, GST and net amounts, then updates
        /// totals. A return quantity of 0 or less sets all four amounts to 0.
        /// </summary>
        private void RecalculateLine(SalesReturnItemViewModel line)
        {
            if (line.ReturnQty <= 0)
            {
                line.DiscountAmount = 0;
                line.TaxableAmount = 0;
                line.GstAmount = 0;
                line.NetAmount = 0;
                RecalculateTotals();
                return;
            }

            // Half-amount and net-amount schemes with a full given scheme are worked out first; on
            // success the scheme discount replaces free goods, so FreeQty becomes 0.
            if (line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount
                && line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
            {
                var schemeResult = line.SchemeApplicationMode == ObtaVex.Models.Enums.SchemeApplicationMode.HalfAmount
                    ? SalesSchemeApplicationService.ApplyHalfScheme(
                        line.ReturnQty,
                        line.Rate,
                        line.GivenSchemeSaleQty,
                        line.GivenSchemeFreeQty,
                        line.IsSchemeClaim)
                    : SalesSchemeApplicationService.ApplyNetScheme(
                        line.ReturnQty,
                        line.Rate,
                        line.GivenSchemeSaleQty,
                        line.GivenSchemeFreeQty,
                        line.IsSchemeClaim);
                if (schemeResult.Success)
                {
                    line.Discount3 = schemeResult.Discount3;
                    line.SchemeDiscountAmount = schemeResult.SchemeDiscountAmount;
                    line.SchemeDespatchFreeQty = schemeResult.SchemeDespatchFreeQty;
                    line.FreeQty = 0;
                    line.NotifySchemePropertiesChanged();
                }
            }

            // The lump discount used for pricing depends on the scheme mode and the scheme
            // discount amount.
            var effectiveDisc3 = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                line.Discount3,
                line.SchemeApplicationMode,
                line.SchemeDiscountAmount);

            var pricing = ReturnPricingService.Calculate(new ReturnPricingInput
            {
                ReturnQty = line.ReturnQty,
                Rate = line.Rate,
                Disc1Percent = line.Disc1,
                Disc2Percent = line.Disc2,
                Disc3LumpSum = effectiveDisc3,
                Disc4Percent = line.Discount4,
                SchemeSaleQty = line.SchemeSaleQty,
                SchemeFreeQty = line.SchemeFreeQty
            });

            var isInterState = DetermineInterState();
            var gstResult = _gstEngine.ComputeGST(pricing.TaxableAmount, line.GstRate, isInterState);

            line.DiscountAmount = pricing.TotalDiscount;
            line.TaxableAmount = pricing.TaxableAmount;
            line.GstAmount = gstResult.TotalTax;
            // Net is taxable plus tax; example: taxable 500 and total tax 60 give net 560.
            line.NetAmount = pricing.TaxableAmount + gstResult.TotalTax;
            RecalculateTotals();
        }

        /// <summary>
        /// Without a party a line is priced as local; each call opens a master context.
        /// </summary>
        private bool DetermineInterState()
        {
            if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
                return false;
            var firmGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
            using var master = Master();
            return TransactionLevyFooterHelper.DetermineInterState(master, partyId, firmGstin);
        }

        /// <summary>
        /// Rolls lines and levies into the footer. Only lines with a product and a positive return
        /// quantity count. Subtotal is quantity times rate before discounts, while discount and tax
        /// come from each line's stored amounts, so lines must be priced by RecalculateLine first.
        /// Example: 10 at 25.50 adds 255.00 to the subtotal.
        /// </summary>
        private void RecalculateTotals()
        {
            if (_itemViewModels == null)
                return;

            decimal subTotal = 0, totalDiscount = 0, totalTax = 0;
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0 && i.ReturnQty > 0))
            {
                subTotal += item.ReturnQty * item.Rate;
                totalDiscount += item.DiscountAmount;
                totalTax += item.GstAmount;
            }

            // The GST label falls back to the original challan's party when the combo has none;
            // isInterState below uses only the combo.
            int partyId = PartyCombo.SelectedValue as int? ?? _returnChallan?.PartyId ?? 0;
            bool isInterState = DetermineInterState();

            var result = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                subTotal,
                totalDiscount,
                totalTax,
                isInterState,
                LevyDocumentScope.Sales);

            SubTotalText.Text = result.SubTotal.ToString("N2");
            TotalDiscountText.Text = result.TotalDiscount.ToString("N2");
            TaxableText.Text = result.TaxableAmount.ToString("N2");
            GstText.Text = result.TotalGst.ToString("N2");
            RoundOffText.Text = result.RoundingAmount.ToString("N2");
            // Net totals show as whole numbers while the other figures keep two decimals.
            NetTotalText.Text = result.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = result.NetTotal.ToString("N0");
            int validCount = _itemViewModels.Count(i => i.ProductId > 0 && i.ReturnQty > 0);
            ItemCountText.Text = $"Items: {validCount}";
            HeaderItemCountText.Text = validCount.ToString();
            GstTypeText.Text = partyId <= 0 ? "—" : (isInterState ? "Inter-State" : "Local");
            // Cached for RefreshFooterSummary's document-wide view.
            _lastFooterResult = result;
            _lastIsInterState = isInterState;
            _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, RefreshFooterSummary);
        }

        /// <summary>
        /// Shows the focused line's summary while the grid has focus and that line has a product;
        /// otherwise shows a document-wide summary once totals exist, or a blank one before that.
        /// </summary>
        private void RefreshFooterSummary()
        {
            SalesReturnItemViewModel? focused = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel current && current.ProductId > 0)
                    focused = current;
                else if (ItemsGrid.SelectedItem is SalesReturnItemViewModel selected && selected.ProductId > 0)
                    focused = selected;
            }

            if (focused != null)
            {
                ApplyLineFooterSummary(focused);
                return;
            }

            EntryLineSummarySnapshot snapshot;
            if (_lastFooterResult != null)
            {
                // Document-wide summary passes free quantity and lump discount amount as 0 for
                // each line.
                snapshot = TransactionEntrySummaryHelper.ForSalesBill(
                    _itemViewModels!
                        .Where(i => i.ProductId > 0)
                        .Select(i => (
                            i.ReturnQty,
                            i.Rate,
                            Free: 0m,
                            i.Disc1,
                            i.Disc2,
                            i.Discount4,
                            DiscAmt: 0m,
                            i.DiscountAmount,
                            i.GstAmount)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);
            }
            else
            {
                snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
            }

            ApplyFooterSummary(snapshot);
        }

        /// <summary>
        /// Builds the line summary from the product's company, rates, closing quantities and scheme
        /// text.
        /// </summary>
        private void ApplyLineFooterSummary(SalesReturnItemViewModel item)
        {
            using var master = Master();
            var division = TransactionEntrySummaryHelper.ResolveProductCompany(master, item.ProductId);
            var productDivision = TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
            var snapshot = TransactionEntrySummaryHelper.ForSalesLine(
                item.ReturnQty,
                item.Rate,
                item.FreeQty,
                item.Disc1,
                item.Disc2,
                item.Discount4,
                item.DiscountAmount,
                item.GstAmount,
                0m,
                division,
                item.Mrp,
                _lastIsInterState);
            var rateDetails = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                item.Npr,
                item.Npr,
                item.SchemeSaleQty,
                item.SchemeFreeQty);
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rateDetails);
            var scheme = item.ProductId > 0
                ? SalesSchemeApplicationService.BuildLineContextSchemeText(
                    ResolveReturnScheme(item),
                    SalesSchemeApplicationService.GetBatchClosingFreeQty(
                        _databaseManager,
                        item.ProductId,
                        item.BatchNo))
                : string.Empty;
            if (!string.IsNullOrWhiteSpace(scheme))
                snapshot.Scheme = scheme;
            ApplyFooterSummary(
                snapshot,
                item.ProductName,
                item.Pack,
                scheme,
                productDivision,
                TransactionEntrySummaryHelper.FormatClosingQty(rateDetails.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rateDetails));
        }

        /// <summary>
        /// Uses the line's own scheme, normalized, when both parts are positive; otherwise resolves
        /// the scheme received for this product and batch, using the current party.
        /// </summary>
        private ReceivedSchemeInfo? ResolveReturnScheme(SalesReturnItemViewModel item)
        {
            if (item.SchemeSaleQty > 0 && item.SchemeFreeQty > 0)
            {
                var (saleQty, freeQty) = SalesSchemeApplicationService.NormalizeScheme(
                    item.SchemeSaleQty,
                    item.SchemeFreeQty);
                return new ReceivedSchemeInfo
                {
                    SchemeSaleQty = item.SchemeSaleQty,
                    SchemeFreeQty = item.SchemeFreeQty,
                    NormalizedSaleQty = saleQty,
                    NormalizedFreeQty = freeQty
                };
            }

            int? partyId = PartyCombo.SelectedValue as int?;
            return SalesSchemeApplicationService.ResolveReceivedSalesScheme(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                partyId);
        }

        /// <summary>
        /// Formats a scheme as sale+free; example: 10 and 2 give "10+2". Returns an empty string
        /// when both are 0 or less.
        /// </summary>
        private static string FormatScheme(decimal saleQty, decimal freeQty)
        {
            if (saleQty <= 0 && freeQty <= 0)
                return string.Empty;
            return $"{saleQty:G0}+{freeQty:G0}";
        }

        /// <summary>
        /// Sends one snapshot to both the line context bar and the footer summary panel, so they
        /// always show the same data.
        /// </summary>
        private void ApplyFooterSummary(
            EntryLineSummarySnapshot snapshot,
            string? productName = null,
            string? pack = null,
            string? schemeDisplay = null,
            string? division = null,
            string? itemClosingDisplay = null,
            string? batchClosingDisplay = null)
        {
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot,
                productName,
                pack,
                schemeDisplay,
                division,
                itemClosingDisplay,
                batchClosingDisplay);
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

        /// <summary>
        /// New rows start with a serial one past the last; does nothing before the grid exists.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null)
                return;
            _itemViewModels.Add(new SalesReturnItemViewModel { SerialNo = _itemViewModels.Count + 1 });
        }

        /// <summary>
        /// Deletes the remembered row, else the selected one, else the last one. Focus then stays
        /// at the same index or the new last row: deleting row 2 of 3 rows focuses row 1.
        /// </summary>
        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0)
                return;

            int row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex, -1);
            if (row < 0)
                row = ItemsGrid.SelectedIndex;
            if (row < 0 && _itemViewModels.Count > 0)
                row = _itemViewModels.Count - 1;
            if (row < 0 || row >= _itemViewModels.Count)
                return;

            _itemViewModels.RemoveAt(row);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            int focusRow = Math.Min(row, _itemViewModels.Count - 1);
            _lastItemsGridRowIndex = focusRow;
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, focusRow);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            DeleteCurrentRow();
        }

        /// <summary>
        /// Commits any open cell edit before refreshing, since WPF does not allow refreshing the
        /// item view during an edit; failures of either step are ignored.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try { ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
            try { ItemsGrid.Items.Refresh(); } catch { }
        }

        /// <summary>
        /// Focuses a cell by column key and records its row as the remembered one.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader)
            => TransactionEntryUiHelper.FocusDataGridCell(
                ItemsGrid,
                rowIndex,
                columnHeader,
                row => _lastItemsGridRowIndex = row);

        private bool IsAnyComboBoxDropdownOpen()
            => PartyCombo.IsDropDownOpen || SeriesCombo.IsDropDownOpen;

        /// <summary>
        /// True only while the grid has focus and the current cell's container is in edit mode; a
        /// cell with no generated content counts as not editing.
        /// </summary>
        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin)
                return false;
            var cell = ItemsGrid.CurrentCell;
            if (cell.Item == null || cell.Column == null)
                return false;
            try
            {
                var cellContent = cell.Column.GetCellContent(cell.Item);
                return cellContent?.Parent is DataGridCell { IsEditing: true };
            }
            catch
            {
                return false;
            }
        }

        private bool IsFocusInItemsGrid()
            => TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        /// <summary>
        /// Escape is staged: the helper picks between leaving the grid, returning to the header and
        /// closing, depending on where focus is.
        /// </summary>
        private void HandleEscapeKey()
            => TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(),
                IsFocusInFooterArea(),
                ExitItemsGridToFooter,
                FocusFirstHeaderField,
                TryCloseEntry);

        /// <summary>
        /// Leaves the grid for the footer. If the current row has a product but no quantity or free
        /// quantity, focus goes to its product instead and the method stops.
        /// </summary>
        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null
                && TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                    ItemsGrid,
                    row => row >= 0 && row < _itemViewModels.Count
                           && !StockBillingSettings.HasLineQtyOrFree(
                               _itemViewModels[row].ReturnQty,
                               _itemViewModels[row].FreeQty),
                    FocusGridCell))
            {
                return;
            }

            try
            {
                // Cancels open edits so half-typed values do not commit as focus leaves.
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }

            if (_itemViewModels != null)
            {
                // Removes the current row if it is empty, then renumbers and refreshes totals.
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(
                    ItemsGrid,
                    _itemViewModels,
                    ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.ReturnQty, i.FreeQty),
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

        /// <summary>
        /// The guard blocks a second save while one is running. Success clears dirty state and the
        /// draft, then hands off to post-save handling: list refresh, print, close or reset for a
        /// new entry.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving)
                return;
            try
            {
                _isSaving = true;
                if (await ExecuteSaveAsync())
                {
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                    {
                        ScreenKey = "SalesReturnChallan",
                        DocumentId = _currentDocumentId,
                        SuccessMessage = _isEditMode && _currentDocumentId > 0
                            ? "Sales return challan updated successfully."
                            : "Sales return challan saved successfully.",
                        OnListRefresh = _onSaveCallback,
                        OnClose = CloseChildWindow,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                    });
                }
            }
            catch (System.Exception ex)
            {
                // Prefers the inner exception's message, which usually carries the database error
                // over a generic wrapper.
                string msg = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show("Error: " + msg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Printing requires a saved, unchanged challan; the user is offered a save first.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;

            TransactionEntryPostSaveHelper.TryPrintDocument(
                "SalesReturnChallan",
                _currentDocumentId,
                null,
                true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;

            TransactionEntryPostSaveHelper.TryPreviewDocument(
                "SalesReturnChallan",
                _currentDocumentId,
                null,
                true,
                this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;

            var export = App.Services.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog("SalesReturnChallan", _currentDocumentId);
            // A cancelled export is not reported as an error.
            if (!export.Success && !string.Equals(export.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                System.Windows.MessageBox.Show(
                    export.ErrorMessage ?? "Export failed.",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
        }

        /// <summary>
        /// Reloads the saved challan from the database, prompting first if there are unsaved
        /// changes; a new unsaved challan has nothing to reload.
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
                    "Sales Return Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            _entryDirty = false;

            try
            {
                using var context = Year();
                var challan = context.SalesReturnChallans.Include(c => c.Items).FirstOrDefault(c => c.Id == _currentDocumentId);
                if (challan == null)
                {
                    MessageBox.Show("Sales return challan not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Suppression covers the reload so filling controls does not mark the entry dirty;
                // the catch block turns it back off on failure.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromChallan(challan);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (System.Exception ex)
            {
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true at once for a saved, unchanged challan. Otherwise it asks to save, saves,
        /// refreshes the caller's list and reports success only when an id was assigned.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            var saveChoice = MessageBox.Show(
                "Save the challan before " + actionName + "?",
                "Save required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (saveChoice != MessageBoxResult.Yes)
                return false;

            // Refuses when a save is already running, rather than starting a second one.
            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                    return false;

                _entryDirty = false;
                _onSaveCallback?.Invoke();
                return _currentDocumentId > 0;
            }
            catch (System.Exception ex)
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
        /// Clears the screen for the next challan with tracking paused. It gets a new number, one
        /// blank row, levy amounts set to 0, fresh totals and focus back on the header.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SalesReturnChallan");
            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            _documentSeriesId = null;
            EditToolbar.ShowSave = true;
            PartyCombo.SelectedValue = null;
            ReasonText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            SourceInvoiceNoText.Text = string.Empty;
            SourceInvoiceDateText.Text = string.Empty;
            ChallanDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            GenerateChallanNumber();
            _itemViewModels?.Clear();
            AddNewItemRow();
            foreach (var line in _levyLines)
                line.Amount = 0;
            RecalculateTotals();
            UpdatePartyInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Reloads header and rows from a saved challan; unlike BindChallanToControls it clears the
        /// source invoice fields instead of looking them up.
        /// </summary>
        private void ReloadFromChallan(SalesReturnChallan challan)
        {
            ChallanNoText.Text = challan.ChallanNo;
            ChallanDateText.Text = DateEntryService.ToDisplayString(challan.ChallanDate);
            using (var master = Master())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, challan.PartyId);
            }
            ReasonText.Text = challan.Reason;
            RemarksText.Text = challan.Remarks ?? "";
            _documentSeriesId = challan.DocumentSeriesId;
            SourceInvoiceNoText.Text = string.Empty;
            SourceInvoiceDateText.Text = string.Empty;

            // The existing collection is cleared and refilled rather than replaced, so the grid
            // binding and CollectionChanged wiring stay in place.
            _itemViewModels?.Clear();
            if (_itemViewModels != null && challan.Items != null && challan.Items.Count > 0)
            {
                var names = LoadProductNames(challan.Items.Select(i => i.ProductId).Distinct());
                var noDiscountByProduct = LoadNoDiscountFlags(challan.Items.Select(i => i.ProductId).Distinct());
                var serial = 1;
                foreach (var item in challan.Items)
                {
                    var vm = new SalesReturnItemViewModel
                    {
                        SerialNo = serial++,
                        ProductId = item.ProductId,
                        ProductName = names.GetValueOrDefault(item.ProductId, string.Empty),
                        BatchNo = item.BatchNo ?? string.Empty,
                        ExpiryDate = item.ExpiryDate,
                        ExpiryText = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                        ReturnQty = item.Qty,
                        FreeQty = item.FreeQty,
                        ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                        Rate = item.Rate,
                        NoDiscount = noDiscountByProduct.GetValueOrDefault(item.ProductId),
                        Disc1 = item.Discount1,
                        Disc2 = item.Discount2,
                        SchemeSaleQty = item.SchemeQty,
                        SchemeFreeQty = item.SchemeFreeQty,
                        GstRate = item.GSTRate,
                        DiscountAmount = item.Discount,
                        TaxableAmount = item.Amount,
                        GstAmount = item.GSTAmount,
                        Disposition = item.ReturnDisposition,
                        Mrp = item.Mrp
                    };
                    vm.PropertyChanged += OnLinePropertyChanged;
                    _itemViewModels.Add(vm);
                }
            }
            else
            {
                AddNewItemRow();
            }

            UpdatePartyInfoDisplay();
            RecalculateTotals();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TryCloseEntry();
        }

        /// <summary>
        /// Rewrites a typed date in display form when it parses; unparseable text is left as typed.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box || string.IsNullOrWhiteSpace(box.Text))
                return;
            if (DateEntryService.TryParse(box.Text, out var date, out var displayText))
                box.Text = displayText;
        }
        /// <summary>
        /// Checks and saves the challan; returns false on any failed check, after showing why.
        /// Read-only screens never save.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            if (_loadReadOnly) return false;
            // The date must parse and fall inside the active financial year.
            if (!TransactionEntryUiHelper.TryValidateInvoiceDate(
                    ChallanDateText,
                    (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()),
                    out var challanDate,
                    "Challan Date"))
                return false;
            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Select a party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }
            int partyId = (int)PartyCombo.SelectedValue;
            // A line is saved when it has a product and a positive quantity or free quantity, so a
            // free-only line is kept.
            var validItems = _itemViewModels?.Where(i => i.ProductId > 0 && (i.ReturnQty > 0 || i.FreeQty > 0)).ToList();
            if (validItems == null || validItems.Count == 0)
            {
                MessageBox.Show("Add at least one return line with Qty or Free.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            foreach (var line in validItems)
            {
                if (line.Rate < 0)
                {
                    MessageBox.Show("Rate cannot be negative.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                // A line found in the party's past sales cannot return more than was sold,
                // counting free goods: sold 10 plus free 2 allows up to 12, so 13 is rejected.
                if (line.LookupFound)
                {
                    var originalSold = line.OrigQty + line.OrigFreeQty;
                    if (line.ReturnQty > originalSold)
                    {
                        MessageBox.Show(
                            $"Return qty ({line.ReturnQty}) exceeds sold qty ({originalSold}) for batch {line.BatchNo}.",
                            "Validation",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return false;
                    }
                }
                // Each saved line is priced again so stored amounts match its current inputs.
                RecalculateLine(line);
            }

            var dto = new SalesReturnChallanDto
            {
                Id = _currentDocumentId <= 0 ? null : _currentDocumentId,
                ChallanDate = challanDate,
                PartyId = partyId,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Reason = ReasonText.Text?.Trim(),
                Remarks = RemarksText.Text?.Trim(),
                Items = validItems.Select(line => new SalesReturnChallanItemDto
                {
                    ProductId = line.ProductId,
                    BatchNo = line.BatchNo,
                    ExpiryDate = line.ExpiryDate,
                    Qty = line.ReturnQty,
                    FreeQty = line.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(line.ConversionFactor),
                    Rate = line.Rate,
                    Disc1 = line.Disc1,
                    Disc2 = line.Disc2,
                    Disc3 = line.Discount3,
                    Disc4 = line.Discount4,
                    SchemeSaleQty = line.SchemeSaleQty,
                    SchemeFreeQty = line.SchemeFreeQty,
                    SchemeApplicationMode = (int)line.SchemeApplicationMode,
                    IsSchemeClaim = line.IsSchemeClaim,
                    SchemeDiscountAmount = line.SchemeDiscountAmount,
                    SchemeDespatchFreeQty = line.SchemeDespatchFreeQty,
                    ClaimFreeQty = line.ClaimFreeQty,
                    GSTRate = line.GstRate,
                    ReturnDisposition = line.Disposition,
                    Mrp = line.Mrp
                }).ToList()
            };

            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                // On update, a blank or "(Auto)" number falls back to the number the challan was
                // opened with.
                dto.ChallanNo = string.IsNullOrWhiteSpace(ChallanNoText.Text) || ChallanNoText.Text == "(Auto)"
                    ? _returnChallan?.ChallanNo
                    : ChallanNoText.Text.Trim();
                var updated = await _transactionEngine.UpdateSalesReturnChallan(dto);
                _currentDocumentId = updated.Id;
                _isEditMode = updated.Id > 0;
            }
            else
            {
                // A new challan takes its real number from the engine, replacing the peeked one.
                var saved = await _transactionEngine.SaveSalesReturnChallan(dto);
                ChallanNoText.Text = saved.ChallanNo;
                _currentDocumentId = saved.Id;
                _isEditMode = saved.Id > 0;
            }

            return true;
        }

        /// <summary>
        /// Ctrl+H or Alt+H; with Alt held, WPF reports Key.System and the actual key is in
        /// SystemKey.
        /// </summary>
        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
                return true;
            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return false;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return key == Key.H;
        }

        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            new TransactionEntryShortcutsWindow("Sales Return Challan", owner).ShowDialog();
        }

        /// <summary>
        /// Closes the MDI window hosting this control.
        /// </summary>
        private void CloseChildWindow()
        {
            MdiNavigationHelper.CloseHostingMdi(this);
        }
    }
}
