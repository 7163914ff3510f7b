/*
 * Drives a WPF entry screen that creates, edits and saves sales quotations, with header fields, an
 * editable items grid, a levy footer and summary panels. The constructor loads series and lookups,
 * binds a stored or blank quotation and builds the line view models. The Loaded handler then wires
 * layout, keyboard navigation, side panels, dirty tracking and draft autosave. Product, batch,
 * party, salesman and series pickers fill line and header values, and item and collection changes
 * feed RecalculateTotals, which rebuilds the footer and caches its result for the summary panels.
 * Saving validates the header and lines, builds a DTO and calls the transaction engine to insert
 * or update. Print, preview, export, refresh and conversion then act on the saved document id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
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
    /// <summary>
    /// Sales quotation entry — same layout as Sales Invoice but without tax-invoice e-Invoice / e-Way payload.
    /// </summary>
    public partial class SalesQuotationEditControl : UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Created by InitDraftSupport, which the Loaded handler calls, and disposed and set to
        /// null by the Unloaded handler attached there. The draft methods below use ?. on it, so
        /// before Loaded, during construction, they do nothing.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        private readonly SalesQuotation? _salesQuotation;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// True while the screen shows a stored quotation. It stops SeriesCombo_SelectionChanged
        /// from replacing the number, it is passed to series selection and the draft, and
        /// ExecuteSaveAsync sets it from the saved id.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Id of the stored quotation, or 0 for an unsaved one. A positive value makes
        /// ExecuteSaveAsync update rather than insert, and lets print, preview, export, refresh and
        /// convert-to-invoice go ahead.
        /// </summary>
        private int _currentDocumentId;
        /// <summary>
        /// Settings key for the grid's column layout. The layout is saved under it on unload and on
        /// column reorder, and the editable column keys are rebuilt from it.
        /// </summary>
        private const string EntryGridSettingsKey = "SalesQuotationEdit";
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Rows bound to ItemsGrid. These can include blank rows with ProductId 0, which totals,
        /// draft capture, the order panel and save all skip.
        /// </summary>
        private ObservableCollection<SalesQuotationItemViewModel>? _itemViewModels;
        /// <summary>
        /// Re-entrance guard shared by the series, product, batch, party and salesman pickers.
        /// While one picker is open, a second request returns at once. Each picker clears the flag
        /// in its finally block.
        /// </summary>
        private bool _isHelpWindowOpen;
        /// <summary>
        /// Party-level discount percentages set by UpdatePartyInfoDisplay. They are handed to the
        /// discount catalog whenever a line's Disc1 and Disc2 are resolved, and drop to 0 when no
        /// party is selected or loading fails.
        /// </summary>
        private decimal _partyDiscount1;
        private decimal _partyDiscount2;
        /// <summary>
        /// Rate type the party bills at, used by ApplyWholesaleRates. Without a party it falls back
        /// to the system setting, or to SaleRate1 if that cannot be read.
        /// </summary>
        private RateType _partyDefaultRateType;
        private readonly TransactionFooterCalculator _footerCalculator;
        /// <summary>
        /// Last result from RecalculateTotals. ApplyBillFooterSummary reads its other-charges GST
        /// from here, and shows an empty bill summary while it is still null.
        /// </summary>
        private FooterCalculationResult? _lastFooterResult;
        /// <summary>
        /// Inter-state flag from the last recalculation. The line and bill summaries use it to
        /// split GST without querying the party again.
        /// </summary>
        private bool _lastIsInterState;
        /// <summary>
        /// Grid row remembered when focus leaves the grid or a cell is focused. Returning to the
        /// grid and deleting rows fall back to it.
        /// </summary>
        private int _lastItemsGridRowIndex;
        /// <summary>
        /// Alt+key to control map, built on Loaded. Optional entries depend on how many series
        /// exist and which panels are visible at that moment.
        /// </summary>
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        /// <summary>
        /// Blocks a second save while one is awaiting the engine, for example a repeated F10 or a
        /// Save click during a print-triggered save.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// Unsaved-change flag. It is read by the close and refresh confirmations, by
        /// EnsureDocumentSavedForActionAsync and by the draft host's dirty callback.
        /// </summary>
        private bool _entryDirty;
        private TransactionEntryLiveSettings? _liveSettings;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private PartyProductOrderHost? _partyProductOrderHost;
        private TransactionShipToPanelHost? _shipToHost;
        /// <summary>
        /// Header key to control map and header settings stored by ApplyEntrySettings.
        /// GetVisibleHeaderFields returns an empty array until both are set.
        /// </summary>
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        /// <summary>
        /// Makes WireKeyboardNavigation run once, even when Loaded fires again after the control is
        /// re-parented.
        /// </summary>
        private bool _headerNavigationWired;

        /// <summary>
        /// Explicit interface members give the draft infrastructure this screen's fixed key and the
        /// display title derived from it.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => TransactionEntryDraftScreenKeys.SalesQuotation;
        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.SalesQuotation);

        /// <summary>
        /// The host receives this provider, the database manager and a callback that reports the
        /// current dirty flag. It is disposed through the Unloaded subscription added here.
        /// </summary>
        public void InitDraftSupport()
        {
            _draftHost = new TransactionEntryDraftHost(
                this,
                _databaseManager,
                () => _entryDirty);
            Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// Called from MarkEntryDirty after every tracked edit, so the host can schedule an
        /// autosave of the current capture.
        /// </summary>
        public void NotifyDraftChanged()
        {
            _draftHost?.ScheduleSave();
        }

        /// <summary>
        /// After a successful save the stored draft is cleared, so reopening the screen does not
        /// offer stale content.
        /// </summary>
        public void OnDraftSavedSuccessfully()
        {
            _draftHost?.ClearDraftAfterSave();
        }

        /// <summary>
        /// Passed to the close and refresh confirmations as the action to run when the user
        /// discards unsaved changes.
        /// </summary>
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
        /// A class instance cannot reach the explicit interface implementation directly, so this
        /// public method casts to the interface and forwards the envelope.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);
        }

        /// <summary>
        /// Decides whether a draft is worth keeping. A selected party, any product line with
        /// nonzero Qty or Free, or non-blank Transport or Remarks counts. For example, a line
        /// holding a product but with Qty and Free both 0 and nothing else entered gives false.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                return true;

            if (_itemViewModels != null && _itemViewModels.Any(i =>
                    i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
                return true;

            return !string.IsNullOrWhiteSpace(TransportCombo.Text)
                || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        /// <summary>
        /// Snapshots the screen into a draft envelope. Only lines with a product are mapped, and
        /// the payload keeps raw header texts so that half-typed dates survive a restore. The
        /// summary records party name, meaningful line count, net total and financial-year label
        /// for the draft list.
        /// </summary>
        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            var items = (_itemViewModels ?? new ObservableCollection<SalesQuotationItemViewModel>())
                .Where(i => i.ProductId > 0)
                .Select(i => TransactionEntryDraftItemMapper.ToDraftLine(
                    i.SerialNo,
                    i.ProductId,
                    i.Pack,
                    i.BatchNo,
                    i.ExpiryDate,
                    i.Qty,
                    i.FreeQty,
                    i.ConversionFactor,
                    i.Rate,
                    i.Discount1,
                    i.Discount2,
                    i.Discount3,
                    i.GSTRate,
                    i.Mrp,
                    i.SaleRate1,
                    0m,
                    0m,
                    0m,
                    i.SchemeQty,
                    i.SchemeFreeQty,
                    i.GivenSchemeSaleQty,
                    i.GivenSchemeFreeQty,
                    i.SchemeApplicationMode,
                    i.IsSchemeClaim,
                    i.SchemeDiscountAmount,
                    i.ClaimFreeQty,
                    i.SchemeDespatchFreeQty,
                    discount4: i.Discount4))
                .ToList();

            var payload = new SalesQuotationEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                QuotationNoText = QuotationNoText.Text,
                QuotationDateText = QuotationDateText.Text,
                ValidUntilDateText = ValidUntilDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                Items = items
            };

            // NetTotalText holds the N0-formatted total, for example "1,234". decimal.TryParse
            // with default number styles accepts the group separator, and when parsing fails the
            // summary's net total stays 0.
            decimal.TryParse(NetTotalText.Text, out var netTotal);
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = netTotal,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // The envelope is keyed by current user, financial year, screen key, edit mode and
            // document id, and carries the summary and payload built above.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                TransactionEntryDraftScreenKeys.SalesQuotation,
                TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.SalesQuotation),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        /// <summary>
        /// Rebuilds the screen from a stored draft. It returns without changes if the payload
        /// cannot be deserialized, and the finally block clears suppression even if a lookup throws
        /// partway through.
        /// </summary>
        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            var payload = draft.DeserializePayload<SalesQuotationEntryDraftPayload>();
            if (payload == null)
                return;

            // Suppression keeps the control assignments below from firing MarkEntryDirty while the
            // draft is being applied.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                // Null header texts fall back to empty, and a missing quotation date falls back to
                // today's display string.
                QuotationNoText.Text = payload.QuotationNoText ?? string.Empty;
                QuotationDateText.Text = payload.QuotationDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                ValidUntilDateText.Text = payload.ValidUntilDateText ?? string.Empty;

                // A stored party id is resolved through the master context. Without one, only the
                // typed display text is restored, so the combo shows the name but has no selected
                // value.
                if (payload.PartyId is > 0)
                {
                    using var master = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                    PartyCombo.Text = payload.PartyDisplayName;

                // The series is applied with the restored edit mode, so an edit-mode draft keeps
                // its stored series.
                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                ApplySalesmanDraftSelection(payload.SalesmanId);
                TransportCombo.Text = payload.Transport ?? string.Empty;
                RemarksText.Text = payload.Remarks ?? string.Empty;

                // Each draft line becomes a new view model. SchemeApplicationMode is stored as an
                // int and cast back to the enum here.
                _itemViewModels = new ObservableCollection<SalesQuotationItemViewModel>(
                    payload.Items.Select(line => new SalesQuotationItemViewModel(_databaseManager)
                    {
                        SerialNo = line.SerialNo,
                        ProductId = line.ProductId,
                        Pack = line.Pack ?? string.Empty,
                        BatchNo = line.BatchNo,
                        ExpiryDate = line.ExpiryDate,
                        Qty = line.Qty,
                        FreeQty = line.FreeQty,
                        ConversionFactor = line.ConversionFactor,
                        Rate = line.Rate,
                        Discount1 = line.Discount1,
                        Discount2 = line.Discount2,
                        Discount3 = line.Discount3,
                        Discount4 = line.Discount4,
                        GSTRate = line.GSTRate,
                        Mrp = line.Mrp,
                        SaleRate1 = line.SaleRate1,
                        SchemeQty = line.SchemeQty,
                        SchemeFreeQty = line.SchemeFreeQty,
                        GivenSchemeSaleQty = line.GivenSchemeSaleQty,
                        GivenSchemeFreeQty = line.GivenSchemeFreeQty,
                        SchemeApplicationMode = (SchemeApplicationMode)line.SchemeApplicationMode,
                        IsSchemeClaim = line.IsSchemeClaim,
                        SchemeDiscountAmount = line.SchemeDiscountAmount,
                        ClaimFreeQty = line.ClaimFreeQty,
                        SchemeDespatchFreeQty = line.SchemeDespatchFreeQty
                    }));

                // At least one blank row is kept so the grid always has a row to focus after an
                // empty restore.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new SalesQuotationItemViewModel(_databaseManager));

                ItemsGrid.ItemsSource = _itemViewModels;
                // The collection was replaced, so the per-item handlers that SetupItemsGrid
                // attached to the old rows no longer reach these rows. This reattaches
                // recalculation to every restored row.
                WireItemViewModelHandlers();

                // Party info runs before totals, so party rates, discounts and the inter-state
                // check reflect the restored party.
                UpdatePartyInfoDisplay();
                RecalculateTotals();
                // A restored draft is treated as unsaved, so closing asks for confirmation and the
                // draft stays until a save or discard.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// With a positive id, the salesman is loaded by id and name and selected only if found; a
        /// missing record leaves the combo as it was. Without an id the combo is cleared
        /// completely.
        /// </summary>
        private void ApplySalesmanDraftSelection(int? salesmanId)
        {
            if (salesmanId is > 0)
            {
                using var master = Master();
                var sm = master.Salesmen.AsNoTracking().Where(s => s.Id == salesmanId)
                    .Select(s => new { s.Id, s.Name })
                    .FirstOrDefault();
                if (sm != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, sm.Id, sm.Name);
                return;
            }

            SalesmanCombo.ItemsSource = null;
            SalesmanCombo.SelectedValue = null;
            SalesmanCombo.Text = string.Empty;
        }

        /// <summary>
        /// Attaches a handler that recalculates totals on any property change of each current row.
        /// </summary>
        private void WireItemViewModelHandlers()
        {
            if (_itemViewModels == null)
                return;
            foreach (var item in _itemViewModels)
                item.PropertyChanged += (_, _) => RecalculateTotals();
        }
        /// <summary>
        /// Party-specific primary sale rates keyed by product id, filled by LoadPartyProductRates.
        /// ClearPartyProductRates replaces the dictionary rather than emptying it.
        /// </summary>
        private Dictionary<int, decimal> _partyProductRates = new();
        /// <summary>
        /// Per-party discount catalog that resolves Disc1 and Disc2 for a product from party and
        /// product settings.
        /// </summary>
        private readonly WholesaleDiscountCatalog _discountCatalog = new();
        /// <summary>
        /// Levy footer rows. They are passed to the footer calculator on every recalculation and
        /// watched for dirty tracking, and ResetForNewEntry zeroes their amounts.
        /// </summary>
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();
        private List<string> _dispatchHistory = new();
        private List<string> _transportHistory = new();
        /// <summary>
        /// Column keys the grid's Tab/Enter navigation may stop at. ApplyEntrySettings and
        /// SetupItemsGrid rebuild it from grid settings, and fall back to this list when the
        /// rebuild returns nothing.
        /// </summary>
        private string[] _editableGridColumns = { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
        /// <summary>
        /// Starts true so that the initial binding in the constructor, and everything before the
        /// Loaded handler finishes wiring, does not count as a user edit.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        /// <summary>
        /// Services not passed in are resolved from App.Services. The remaining steps run in
        /// dependency order: series lookups are loaded before binding, so series selection and
        /// number generation find their items; entry settings then decide field visibility; and
        /// SetupItemsGrid runs last because it recalculates totals from the bound party.
        /// </summary>
        public SalesQuotationEditControl(SalesQuotation salesQuotation, IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine, bool isEditMode = false, Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            InitializeComponent();
            // The print-after-save checkbox takes this screen's stored default before anything
            // else is bound.
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, TransactionEntryDraftScreenKeys.SalesQuotation);
            _salesQuotation = salesQuotation;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _documentSeriesService = App.Services.GetRequiredService<IDocumentSeriesService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
            _isEditMode = isEditMode;
            // A null quotation gives document id 0, which marks the entry as new for save and the
            // file actions.
            _currentDocumentId = salesQuotation?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            LoadHeaderLookups();
            ApplyEntrySettings();
            BindQuotationToControls();
            SetupItemsGrid();
        }

        /// <summary>
        /// Year and master contexts come from the database manager, and callers dispose them with
        /// using.
        /// </summary>
        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();

        /// <summary>
        /// Picker dialogs receive a context made by the factory and disposed when the picker method
        /// returns.
        /// </summary>
        private MasterDbContext CreateSelectionContext() =>
            MasterDbContextFactory.Create();

        /// <summary>
        /// Prefers the year flagged active, otherwise the first available year. With no years the
        /// result is null, and callers fall back to today or skip the year check.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        /// <summary>
        /// Runs once the control is in the visual tree. The schema check comes first, then layout,
        /// theme and grid styling, then settings and navigation, then the side panels. Dirty
        /// tracking and draft support come last so setup changes are not recorded, and the initial
        /// focus is placed after all of that.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            using (var year = Year())
            {
                // The active year database is brought up to date before any later step queries
                // quotation tables.
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            }
            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
                ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%", "GST Amt", "MRP", "Margin%", "Amount"]);
            // Live settings are created once and call ApplyEntrySettings when settings change.
            // ApplyEntrySettings also runs directly so the screen shows the current values now.
            if (_liveSettings == null)
                _liveSettings = new TransactionEntryLiveSettings("SalesQuotation", ApplyEntrySettings);
            ApplyEntrySettings();
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            // Remembers the row that had focus whenever the grid loses keyboard focus, so
            // ReturnToItemsGrid and DeleteCurrentRow can find it again.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            WirePartyOrderPanel();
            EnsureShipToHost();
            _shipToHost?.ApplyVisibility();
            BringToFront();
            // Suppression is lifted before dirty tracking is wired, so edits from this point on
            // mark the entry dirty.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            InitDraftSupport();

            SetInitialFocus();
        }

        /// <summary>
        /// Sets the dirty flag only when tracking is not suppressed. The draft host is notified in
        /// either case.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        /// <summary>
        /// Registers MarkEntryDirty on the header combos, the date and text fields, the editable
        /// dispatch and transport combos, and the levy and item collections. Each registration
        /// receives the suppression check, so programmatic loads are ignored.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                [PartyCombo, BillTypeCombo, SeriesCombo, SalesmanCombo],
                [QuotationDateText, DueDateText, ValidUntilDateText, QuotationNoText, RemarksText]);

            TransactionEntryExitHelper.WireEditableComboDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                DispatchThroughCombo,
                TransportCombo);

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
        /// Closes only if the exit helper accepts. When the entry is dirty the helper asks first,
        /// and the discard callback clears the stored draft. Clearing the dirty flag before
        /// invoking callbacks keeps the close from prompting again.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Quotation",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Persists the grid's column layout and disposes the history, order and live-settings
        /// helpers. The draft host has its own Unloaded handler in InitDraftSupport.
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

        /// <summary>
        /// Replaces any earlier history host. The host reads party, active product and row through
        /// these callbacks, and writes a chosen history row back through ApplyHistoryRowToLine.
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
                TransactionEntryDraftScreenKeys.SalesQuotation);

            // If a party is already selected, for example when editing, the host is told right
            // away so it loads that party's history.
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                _historyHost.OnPartyChanged();
        }

        /// <summary>
        /// Replaces any earlier order panel host. It is given the party id, party name and already
        /// entered product ids, and adds picked products to the grid through
        /// ApplyOrderPanelProduct.
        /// </summary>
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
        /// Uses the bound Party's name when the selected item is a Party. Otherwise it uses the
        /// trimmed typed text, or null when the text is blank.
        /// </summary>
        private string? GetSelectedPartyName()
        {
            if (PartyCombo.SelectedItem is Party party)
                return party.Name;
            return string.IsNullOrWhiteSpace(PartyCombo.Text) ? null : PartyCombo.Text.Trim();
        }

        /// <summary>
        /// Returns the product ids currently on the grid, duplicates included, so the order panel
        /// can mark what is already entered.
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
        /// Puts a product picked in the order panel into a free row, then tells the panel the items
        /// have changed. Lines without a product id are ignored.
        /// </summary>
        private void ApplyOrderPanelProduct(PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null || line.ProductId <= 0)
                return;

            var rowIndex = ResolveOrderTargetRowIndex();
            ApplyProductFromSummary(rowIndex, line);
            _partyProductOrderHost?.OnItemsChanged();
        }

        /// <summary>
        /// Picks the row that receives an order-panel product: the focused row if it is empty, else
        /// the first empty row, else a newly appended row. For example, with rows [A, empty, B] and
        /// focus on A, the result is 1.
        /// </summary>
        private int ResolveOrderTargetRowIndex()
        {
            if (_itemViewModels == null)
                return 0;

            var focusedRow = GetCurrentRowIndex();
            if (focusedRow >= 0 && focusedRow < _itemViewModels.Count &&
                _itemViewModels[focusedRow].ProductId == 0)
                return focusedRow;

            for (var i = 0; i < _itemViewModels.Count; i++)
            {
                if (_itemViewModels[i].ProductId == 0)
                    return i;
            }

            _itemViewModels.Add(new SalesQuotationItemViewModel(_databaseManager));
            return _itemViewModels.Count - 1;
        }

        /// <summary>
        /// Fills one row from an order-panel summary line, then re-resolves wholesale rate and
        /// discount from master data, refreshes the summary and grid, and continues into batch help
        /// for that row.
        /// </summary>
        private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null)
                return;

            // Grows the collection until rowIndex exists. With 2 rows and rowIndex 3, two blank
            // rows are added.
            while (_itemViewModels.Count <= rowIndex)
                _itemViewModels.Add(new SalesQuotationItemViewModel(_databaseManager));

            var item = _itemViewModels[rowIndex];
            // The summary line is applied first. ApplyWholesaleDiscount then overwrites Disc1 and
            // Disc2, and ApplyWholesaleRates replaces Rate only when it resolves a positive billed
            // rate.
            item.ApplyPartyOrderLine(line, _partyDiscount1, _partyDiscount2);

            using (var master = Master())
            {
                var product = master.Products.AsNoTracking().FirstOrDefault(p => p.Id == line.ProductId);
                // Party product rate list is the primary wholesale rate (not List 1).
                ApplyWholesaleRates(item, product, null);
                ApplyWholesaleDiscount(item, product);
            }

            // Summary, serial numbers and grid are refreshed before focusing, so the focused cell
            // shows the new values.
            RefreshFooterSummary();
            UpdateSerialNumbers();
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Product");
            EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () => ShowBatchHelpForRow(rowIndex));
        }

        private void WireAccountPostingPanel()
        {
            FooterReservedBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Index of the current cell's row when a cell is current, otherwise SelectedIndex, which
        /// is -1 when nothing is selected.
        /// </summary>
        private int GetCurrentRowIndex()
        {
            if (ItemsGrid.CurrentCell.Item is not null)
                return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            return ItemsGrid.SelectedIndex;
        }

        /// <summary>
        /// Product for the history panel: the current cell's row, then the selected row, then the
        /// last row with a product. Returns null when no row has one.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is SalesQuotationItemViewModel current && current.ProductId > 0)
                return current.ProductId;
            if (ItemsGrid.SelectedItem is SalesQuotationItemViewModel selected && selected.ProductId > 0)
                return selected.ProductId;
            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Applies a chosen history row to the active grid line. Empty rows and out-of-range
        /// indexes are ignored. Batch is copied only when non-blank and rate only when positive, so
        /// missing history values do not wipe what is already entered.
        /// </summary>
        private void ApplyHistoryRowToLine(PartyItemHistory row)
        {
            var rowIndex = ItemsGrid.CurrentCell.Item is null
                ? ItemsGrid.SelectedIndex
                : ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[rowIndex];
            if (item.ProductId == 0)
                return;

            if (!string.IsNullOrWhiteSpace(row.BatchNo))
                item.BatchNo = row.BatchNo;
            if (row.Rate > 0)
                item.Rate = row.Rate;

            RecalculateTotals();
            RefreshFooterSummary();
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Qty");
        }

        /// <summary>
        /// Walks up from the logical parent through visual parents until it reaches an
        /// MDIChildWindow sitting directly on a Canvas. It raises and focuses that window and stops
        /// there.
        /// </summary>
        private void BringToFront()
        {
            DependencyObject? dep = Parent;
            while (dep != null)
            {
                if (dep is MDIChildWindow mdiChild)
                {
                    if (mdiChild.Parent is Canvas)
                    {
                        mdiChild.BringToFront();
                        mdiChild.Focus();
                        break;
                    }
                }
                dep = VisualTreeHelper.GetParent(dep);
            }
        }


        /// <summary>
        /// Loads header lookups once, from the constructor. Any exception is swallowed, so the
        /// screen still opens with whatever was filled before the failure.
        /// </summary>
        private void LoadHeaderLookups()
        {
            try
            {
                // The bridge prepares active-year sales data before series and history queries run
                // against that year.
                _salesEntryDataBridge.EnsureActiveYearSalesOperationalData();

                // Only active series of the quotation document type are offered, ordered by
                // prefix.
                var seriesList = Year().DocumentSeries.AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesQuotation)
                    .OrderBy(s => s.Prefix)
                    .ToList();
                SeriesCombo.ItemsSource = seriesList;
                SeriesCombo.DisplayMemberPath = "Prefix";
                SeriesCombo.SelectedValuePath = "Id";
                ApplySeriesNavigationRules(seriesList);
                // The first series is preselected. A number is generated here only when there is
                // exactly one series; with several, the choice is left to the series picker or the
                // binding step.
                if (seriesList.Count >= 1)
                {
                    SeriesCombo.SelectedItem = seriesList[0];
                    if (seriesList.Count == 1)
                        GenerateQuotationNumber();
                }

                using (var year = Year())
                {
                    // Recent distinct dispatch and transport texts from the newest quotations,
                    // taken by descending id, feed the self-help pick lists on those combos.
                    _dispatchHistory = RecentDocumentText.LatestDistinct(
                        year.SalesQuotations.AsNoTracking()
                            .Where(x => x.DispatchThrough != null && x.DispatchThrough != "")
                            .OrderByDescending(x => x.Id)
                            .Select(x => x.DispatchThrough!),
                        300,
                        50);
                    _transportHistory = RecentDocumentText.LatestDistinct(
                        year.SalesQuotations.AsNoTracking()
                            .Where(x => x.Transport != null && x.Transport != "")
                            .OrderByDescending(x => x.Id)
                            .Select(x => x.Transport!),
                        300,
                        50);
                }

                using (var master = Master())
                {
                    // Party and salesman combos are set up for lazy lookup, so no full master list
                    // is bound up front.
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(SalesmanCombo);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// With one series or none there is nothing to choose, so the combo is skipped by Tab. With
        /// more, it is a tab stop only when its setting is both visible and a tab stop; with no
        /// Series setting the current value stays.
        /// </summary>
        private void ApplySeriesNavigationRules(List<DocumentSeries> seriesList)
        {
            var series = TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.SalesQuotation)
                .HeaderFields
                .FirstOrDefault(f => f.Key == "Series");

            if (seriesList.Count <= 1)
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            if (series != null)
                SeriesCombo.IsTabStop = series.IsVisible && series.TabStop;
        }

        /// <summary>
        /// Applies the stored settings to header visibility, tab order, levy grid, summary panel
        /// and editable grid columns. It runs from the constructor, on Loaded and whenever the live
        /// settings change.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.SalesQuotation);
            // A header key missing from the settings counts as visible, so newly added fields show
            // by default.
            bool Field(string key) => settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

            SeriesLabel.Visibility = Field("Series") ? Visibility.Visible : Visibility.Collapsed;
            SeriesCombo.Visibility = Field("Series") ? Visibility.Visible : Visibility.Collapsed;

            // The quotation number field is shown regardless of settings, since saves and edits
            // rely on it.
            QuotationNoLabel.Visibility = Visibility.Visible;
            QuotationNoText.Visibility = Visibility.Visible;
            TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, QuotationDateText, Field("Date"));

            var partyVisible = Field("Party");
            PartyCombo.Visibility = partyVisible ? Visibility.Visible : Visibility.Collapsed;
            PartyBlockBorder.Visibility = partyVisible ? Visibility.Visible : Visibility.Collapsed;

            BillTypeLabel.Visibility = Field("BillType") ? Visibility.Visible : Visibility.Collapsed;
            BillTypeCombo.Visibility = Field("BillType") ? Visibility.Visible : Visibility.Collapsed;
            DueDateLabel.Visibility = Field("DueDate") ? Visibility.Visible : Visibility.Collapsed;
            DueDateText.Visibility = Field("DueDate") ? Visibility.Visible : Visibility.Collapsed;
            ValidUntilLabel.Visibility = Field("ValidUntilDate") ? Visibility.Visible : Visibility.Collapsed;
            ValidUntilDateText.Visibility = Field("ValidUntilDate") ? Visibility.Visible : Visibility.Collapsed;
            // The references block stays visible while any of bill type, due date or valid-until
            // is visible, and collapses only when all three are hidden.
            RefsBlockBorder.Visibility = Field("BillType") || Field("DueDate") || Field("ValidUntilDate")
                ? Visibility.Visible : Visibility.Collapsed;

            // The quotation-reference panel of the shared layout does not apply to a quotation and
            // is always collapsed.
            QuotationLabel.Visibility = Visibility.Collapsed;
            QuotationPanel.Visibility = Visibility.Collapsed;

            var dispatchVisible = Field("DispatchThrough");
            DispatchThroughLabel.Visibility = dispatchVisible ? Visibility.Visible : Visibility.Collapsed;
            DispatchThroughCombo.Visibility = dispatchVisible ? Visibility.Visible : Visibility.Collapsed;
            var transportVisible = Field("Transport");
            TransportLabel.Visibility = transportVisible ? Visibility.Visible : Visibility.Collapsed;
            TransportCombo.Visibility = transportVisible ? Visibility.Visible : Visibility.Collapsed;
            var salesmanVisible = Field("Salesman");
            SalesmanLabel.Visibility = salesmanVisible ? Visibility.Visible : Visibility.Collapsed;
            SalesmanCombo.Visibility = salesmanVisible ? Visibility.Visible : Visibility.Collapsed;

            // Remarks are only collapsed here, when their setting is hidden; this method does not
            // set them visible.
            if (!Field("Remarks"))
            {
                RemarksLabel.Visibility = Visibility.Collapsed;
                RemarksPanel.Visibility = Visibility.Collapsed;
            }

            SalesmanPanel.Visibility = dispatchVisible || transportVisible || salesmanVisible
                ? Visibility.Visible : Visibility.Collapsed;

            // Case-insensitive map from setting key to control. InvoiceNo and QuotationNo both map
            // to QuotationNoText, and Date and QuotationDate both map to QuotationDateText, so
            // settings saved under either name take effect. WireKeyboardNavigation removes the
            // duplicate controls with Distinct.
            var headerControls = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["InvoiceNo"] = QuotationNoText,
                ["Date"] = QuotationDateText,
                ["Party"] = PartyCombo,
                ["BillType"] = BillTypeCombo,
                ["DueDate"] = DueDateText,
                ["ValidUntilDate"] = ValidUntilDateText,
                ["QuotationNo"] = QuotationNoText,
                ["QuotationDate"] = QuotationDateText,
                ["DispatchThrough"] = DispatchThroughCombo,
                ["Transport"] = TransportCombo,
                ["Salesman"] = SalesmanCombo,
                ["Remarks"] = RemarksText
            };

            TransactionEntryUiHelper.ApplyTabIndex(headerControls, settings.HeaderFields);
            _headerFieldMap = headerControls;
            _headerFieldSettings = settings.HeaderFields;
            TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
            // The summary panel follows the SummaryPanel footer setting and shows when that
            // setting is absent.
            var summaryVisible = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel")?.IsVisible ?? true;
            SummaryPanelBorder.Visibility = summaryVisible ? Visibility.Visible : Visibility.Collapsed;
            // Editable columns are rebuilt from the saved grid layout, falling back to the fixed
            // list when the rebuild yields none.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                TransactionEntryDraftScreenKeys.SalesQuotation,
                EntryGridSettingsKey);
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

            // Series tab behaviour is applied again because a live settings change can alter the
            // Series field's visibility or tab stop.
            if (SeriesCombo.ItemsSource is List<DocumentSeries> seriesList)
                ApplySeriesNavigationRules(seriesList);
        }

        private void SetupLevyFooter()
        {
            _levyLines.Clear();
            _levyTypes.Clear();
        }
        private void FilterLevyLinesBySettings()
        {
            const string screenKey = TransactionEntryDraftScreenKeys.SalesQuotation;
            var settings = TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.SalesQuotation);
            var hiddenKeys = settings.FooterFields
                .Where(f => !f.IsVisible && f.Key != "LevyGrid")
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var defaultVisibleCodes = TransactionEntryLevyDefaults.GetDefaultVisibleLevyCodes(screenKey);

            for (var i = _levyLines.Count - 1; i >= 0; i--)
            {
                var code = _levyLines[i].LevyCode;
                if (hiddenKeys.Contains(code))
                {
                    _levyLines.RemoveAt(i);
                    continue;
                }

                if (!defaultVisibleCodes.Contains(code))
                    _levyLines.RemoveAt(i);
            }
        }

        /// <summary>
        /// The levy editor helper receives the levy types list, which it uses when a levy cell
        /// starts editing.
        /// </summary>
        private void LevyLinesGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
            LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
        }

        private void LevyLinesGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            LevyGridEditorHelper.OnPreparingCellForEdit(e);
        }

        private void LevyLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys in the levy grid go to the shared helper, which is given a callback to move
            // focus to Save.
            LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, () => EditToolbar.FocusSave());
        }

        /// <summary>
        /// CellEditEnding fires before the edited value reaches the bound row, so the recalculation
        /// is queued at Background priority to run after the commit. Cancelled edits trigger
        /// nothing.
        /// </summary>
        private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
                return;
            Dispatcher.BeginInvoke(RecalculateTotals, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The levy grid can take focus only if it is visible, enabled, a tab stop and has at least
        /// one row. With zero levy lines focus goes to Save instead.
        /// </summary>
        private bool IsLevyGridFocusable()
        {
            return LevyLinesGrid.Visibility == Visibility.Visible
                && LevyLinesGrid.IsEnabled
                && LevyLinesGrid.IsTabStop
                && _levyLines.Count > 0;
        }

        /// <summary>
        /// Deferred at Input priority so the grid exit finishes first. It then tries the first levy
        /// amount and otherwise focuses Save.
        /// </summary>
        private void FocusAfterItemsGrid()
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                    return;
                EditToolbar.FocusSave();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Ship-to host is created at most once. It reads the party id on demand and reports its
        /// own edits through MarkEntryDirty.
        /// </summary>
        private void EnsureShipToHost()
        {
            _shipToHost ??= new TransactionShipToPanelHost(
                this,
                _databaseManager,
                () => PartyCombo.SelectedValue as int?,
                MarkEntryDirty);
        }

        private void FocusLevyGrid()
        {
            FocusAfterItemsGrid();
        }

        /// <summary>
        /// Copies a stored quotation, or a blank one when none was given, into the header, party,
        /// salesman, series, ship-to and footer controls.
        /// </summary>
        private void BindQuotationToControls()
        {
            // A blank SalesQuotation supplies defaults: PartyId 0, no salesman, default bill type
            // and zero totals.
            var quotation = _salesQuotation ?? new SalesQuotation();

            if (_isEditMode)
            {
                QuotationNoText.Text = quotation.QuotationNo;
            }
            else
            {
                GenerateQuotationNumber();
            }

            // A new entry, or a stored one with no date, gets today's date capped at the active
            // year's end, the last day of March in its EndYear. So a date after the year closes
            // lands on the year's last day; with no year info, today is used.
            if (_isEditMode && quotation.QuotationDate != default)
                QuotationDateText.Text = DateEntryService.ToDisplayString(quotation.QuotationDate);
            else
            {
                var today = DateTime.Today;
                var fy = GetActiveYearInfo();
                var fyEnd = fy != null
                    ? new DateTime(fy.EndYear, 3, 31)
                    : today;
                QuotationDateText.Text = DateEntryService.ToDisplayString(today <= fyEnd ? today : fyEnd);
            }

            ValidUntilDateText.Text = quotation.ValidUntilDate.HasValue
                ? DateEntryService.ToDisplayString(quotation.ValidUntilDate.Value) : string.Empty;
            DueDateText.Text = quotation.DueDate.HasValue
                ? DateEntryService.ToDisplayString(quotation.DueDate.Value) : string.Empty;

            // The party is looked up by id and name only and selected if found. Without a party
            // the combo is emptied entirely.
            if (quotation.PartyId > 0)
            {
                using var master = Master();
                var party = master.Parties.AsNoTracking().Where(p => p.Id == quotation.PartyId)
                    .Select(p => new { p.Id, p.Name }).FirstOrDefault();
                if (party != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
            }
            else
            {
                PartyCombo.ItemsSource = null;
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
            }

            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            // An unset bill type shows as Cash.
            BillTypeCombo.SelectedItem = quotation.BillType == default ? BillType.Cash : quotation.BillType;

            if (quotation.SalesmanId is > 0)
            {
                using var master = Master();
                var sm = master.Salesmen.AsNoTracking().Where(s => s.Id == quotation.SalesmanId)
                    .Select(s => new { s.Id, s.Name }).FirstOrDefault();
                if (sm != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, sm.Id, sm.Name);
            }
            else
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
            }

            DispatchThroughCombo.Text = quotation.DispatchThrough ?? "";
            TransportCombo.Text = quotation.Transport ?? "";

            // For a new entry with no series chosen, the first available series is selected so
            // numbering has a series.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, quotation.DocumentSeriesId, _isEditMode);
            if (!_isEditMode && SeriesCombo.SelectedValue == null &&
                SeriesCombo.ItemsSource is System.Collections.IList seriesItems && seriesItems.Count > 0)
                SeriesCombo.SelectedItem = seriesItems[0];

            RemarksText.Text = quotation.Remarks ?? "";

            // Ship-to values load from the header only in edit mode. New entries just get the
            // panel's visibility applied.
            EnsureShipToHost();
            if (_isEditMode)
                _shipToHost?.LoadFromHeader(quotation);
            else
                _shipToHost?.ApplyVisibility();

            // Stored totals are shown first. SetupItemsGrid's RecalculateTotals then replaces them
            // with values computed from the lines. Taxable initially shows the stored SubTotal.
            SubTotalText.Text = quotation.SubTotal.ToString("N2");
            TotalDiscountText.Text = quotation.Discount.ToString("N2");
            TaxableText.Text = quotation.SubTotal.ToString("N2");
            GstText.Text = quotation.GSTAmount.ToString("N2");
            NetTotalText.Text = quotation.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = quotation.NetTotal > 0
                ? quotation.NetTotal.ToString("N0")
                : "0";

            UpdatePartyInfoDisplay();
        }

        /// <summary>
        /// Focus goes to the first visible header field; for a new entry with several series, the
        /// series picker opens first.
        /// </summary>
        private void SetInitialFocus()
        {
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleHeaderFields,
                TryShowSeriesHelpForInitialFocus);
        }

        /// <summary>
        /// Opens the series picker only for a new entry with more than one series, and returns true
        /// to tell the focus helper it has already acted.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode || SeriesCombo.ItemsSource is not List<DocumentSeries> seriesList || seriesList.Count <= 1)
                return false;
            ShowSeriesHelp();
            return true;
        }

        private async Task ValidatePartyCreditOnSelectionAsync(int partyId)
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the party info line and the per-party pricing state: discounts, default rate
        /// type, product rates and discount catalog. With no party, or when loading fails, pricing
        /// falls back to system defaults.
        /// </summary>
        private void UpdatePartyInfoDisplay()
        {
            try
            {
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

                using var master = Master();
                // City is loaded with the party so its name can appear in the info line.
                var party = master.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                if (party == null)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                // Builds the info line from non-blank parts joined by " | " and always appends the
                // balance. For example, address and city only gives "address | city | Bal: …", and
                // a party with none of the parts shows just the balance.
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1)) parts.Add(party.AddressLine1);
                if (party.City != null) parts.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN)) parts.Add($"GSTIN: {party.GSTIN}");
                if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber)) parts.Add($"DL: {party.DrugLicenseNumber}");
                var bal = $"Bal: {MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance)}";
                PartyInfoText.Text = parts.Count > 0 ? string.Join(" | ", parts) + " | " + bal : bal;
                PartyBalanceText.Text = string.Empty;

                // Stores the party's discounts and rate type, then loads its product rates and
                // discount catalog, which later line pricing uses.
                _partyDiscount1 = party.Discount1;
                _partyDiscount2 = party.Discount2;
                _partyDefaultRateType = party.DefaultRateType;
                LoadPartyProductRates(party.Id);
            }
            catch
            {
                PartyInfoText.Text = "";
                PartyBalanceText.Text = "";
                _partyDiscount1 = 0;
                _partyDiscount2 = 0;
                _partyDefaultRateType = ResolveSystemDefaultRateType();
                ClearPartyProductRates();
            }
        }

        /// <summary>
        /// Parses the configured default rate type. If the setting cannot be resolved or parsed,
        /// SaleRate1 is used.
        /// </summary>
        private RateType ResolveSystemDefaultRateType()
        {
            try
            {
                return PartySalesRateResolver.ParseOrDefault(App.Services.GetRequiredService<ISettingsService>().DefaultRateType);
            }
            catch
            {
                return RateType.SaleRate1;
            }
        }

        /// <summary>
        /// Replaces the rate dictionary with a new empty one and clears the discount catalog, so
        /// lines priced afterwards get no party-specific values.
        /// </summary>
        private void ClearPartyProductRates()
        {
            _partyProductRates = new Dictionary<int, decimal>();
            _discountCatalog.Clear();
        }

        /// <summary>
        /// Loads party product rates and the discount catalog together. A non-positive id or any
        /// failure clears both, so lines never mix another party's rates.
        /// </summary>
        private void LoadPartyProductRates(int partyId)
        {
            if (partyId <= 0)
            {
                ClearPartyProductRates();
                return;
            }

            try
            {
                using var master = Master();
                _partyProductRates = PartyProductSaleRateStore.LoadRates(master, partyId);
                _discountCatalog.LoadParty(master, partyId);
            }
            catch
            {
                ClearPartyProductRates();
            }
        }

        /// <summary>
        /// Returns the party's primary rate for the product, or 0 when the product id is not
        /// positive or no rate is stored.
        /// </summary>
        private decimal PartyProductPrimaryRate(int productId)
        {
            if (productId <= 0)
                return 0m;

            return _partyProductRates.TryGetValue(productId, out var primaryRate) ? primaryRate : 0m;
        }

        /// <summary>
        /// Resolves billed rate and standard PTR from the party's primary rate, default rate type,
        /// product or batch, and conversion factor.
        /// </summary>
        private void ApplyWholesaleRates(SalesQuotationItemViewModel item, Product? product, StockBatch? batch)
        {
            var rates = PartySalesRateResolver.ResolveWholesaleLine(
                PartyProductPrimaryRate(item.ProductId),
                _partyDefaultRateType,
                product,
                batch,
                item.ConversionFactor);

            // Rate is replaced only when a positive billed rate is resolved, so a manually entered
            // or earlier rate survives a zero result. SaleRate1 and the standard PTR are set in
            // every case.
            if (rates.BilledRate > 0)
                item.Rate = rates.BilledRate;

            item.SaleRate1 = rates.StandardPtr;
            item.SetStandardPtr(rates.StandardPtr);
        }

        /// <summary>
        /// Sets Disc1 and Disc2 from the catalog. It uses the loaded product when one is given,
        /// otherwise looks up by id. Rows without a product are skipped.
        /// </summary>
        private void ApplyWholesaleDiscount(SalesQuotationItemViewModel item, Product? product)
        {
            if (item.ProductId <= 0)
                return;

            using var master = Master();
            var discounts = product != null
                ? _discountCatalog.ForProduct(master, product, _partyDiscount1, _partyDiscount2)
                : _discountCatalog.ForProductId(master, item.ProductId, _partyDiscount1, _partyDiscount2);

            item.Discount1 = discounts.Disc1;
            item.Discount2 = discounts.Disc2;
        }

        /// <summary>
        /// Sets the bill type from the selected party's default, and leaves it unchanged if the
        /// party is not found.
        /// </summary>
        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var master = Master();
            var company = master.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (company != null)
                BillTypeCombo.SelectedItem = company.DefaultBillType;
        }

        private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = vis;
            field.Visibility = vis;
        }

        /// <summary>
        /// Re-resolves Disc1 and Disc2 for each product line after a party change. Lines flagged
        /// NoDiscount also get Disc3 and Disc4 zeroed, then totals are recalculated.
        /// </summary>
        private void ApplyPartyDiscountsToLines()
        {
            if (_itemViewModels == null) return;
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                ApplyWholesaleDiscount(item, null);
                if (item.NoDiscount)
                {
                    item.Discount3 = 0;
                    item.Discount4 = 0;
                }
            }
            RecalculateTotals();
        }
        /// <summary>
        /// The summary shows line scope only when keyboard focus is inside the grid and the current
        /// or selected row has a product. Otherwise it shows the bill-wide summary.
        /// </summary>
        private void RefreshFooterSummary()
        {
            SalesQuotationItemViewModel? focused = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is SalesQuotationItemViewModel current && current.ProductId > 0)
                    focused = current;
                else if (ItemsGrid.SelectedItem is SalesQuotationItemViewModel selected && selected.ProductId > 0)
                    focused = selected;
            }

            if (focused != null)
                ApplyLineFooterSummary(focused);
            else
                ApplyBillFooterSummary();
        }

        /// <summary>
        /// Builds the line summary from the line's amounts, its product company and division, batch
        /// rate details and the scheme text, then fills the context bar and the footer summary
        /// panel.
        /// </summary>
        private void ApplyLineFooterSummary(SalesQuotationItemViewModel item)
        {
            using var master = Master();
            var company = TransactionEntrySummaryHelper.ResolveProductCompany(master, item.ProductId);
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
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

            var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                item.NetPurchaseRate,
                item.NetPurchaseRate,
                0m,
                0m);
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);
            // Scheme text combines the received scheme for the product and batch with the batch's
            // closing free quantity. It replaces the snapshot's scheme only when non-blank.
            var schemeText = item.ProductId > 0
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
            if (!string.IsNullOrWhiteSpace(schemeText))
                snapshot.Scheme = schemeText;

            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot,
                productName: item.ProductName,
                pack: item.Pack,
                schemeDisplay: schemeText,
                division: division,
                itemClosingDisplay: TransactionEntrySummaryHelper.FormatClosingQty(rates.ItemClosingQty),
                batchClosingDisplay: TransactionEntrySummaryHelper.FormatBatchClosingQty(rates));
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
        /// The bill summary needs both the lines and a footer result. Before the first
        /// recalculation it shows an empty bill-scope snapshot; after that it sums product lines
        /// plus other-charges GST.
        /// </summary>
        private void ApplyBillFooterSummary()
        {
            var snapshot = _itemViewModels == null || _lastFooterResult == null
                ? new EntryLineSummarySnapshot { IsLineScope = false }
                : TransactionEntrySummaryHelper.ForSalesBill(
                    _itemViewModels.Where(i => i.ProductId > 0).Select(i => (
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

            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot);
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
        /// Opens the series picker. It reloads active quotation series each time, so series added
        /// since the screen opened appear.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if (_isHelpWindowOpen) return; // Prevent re-entrance

            _isHelpWindowOpen = true;
            try
            {
                var seriesList = Year().DocumentSeries.AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesQuotation)
                    .OrderBy(s => s.Prefix)
                    .ToList();

                // With one series it is selected without a dialog; with none nothing is selected.
                // Focus then moves on to the first header field.
                if (seriesList.Count <= 1)
                {
                    if (seriesList.Count == 1)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];
                    }
                    FocusFirstHeaderField();
                    return;
                }

                var columns = new List<ColumnDefinition>
                {
                    new() { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new DataGridLength(100) },
                    new() { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new DataGridLength(80) },
                    new() { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new DataGridLength(80) },
                    new() { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new DataGridLength(80) },
                };
                var theme = new ThemeService();
                using var master = CreateSelectionContext();
                var service = new MasterSelectionService(master, theme);
                // A picked series is selected by id and a new number is generated for it.
                var result = service.ShowSelectionWindow("Select Series", seriesList.Cast<object>(), columns) as DocumentSeries;
                if (result != null)
                {
                    SeriesCombo.SelectedValue = result.Id;
                    GenerateQuotationNumber();
                    FocusFirstHeaderField();
                }
                else
                {
                    // If the picker is cancelled, the first series is selected and numbered, so
                    // the header never stays without a series while series exist.
                    if (seriesList.Count > 0)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];
                        GenerateQuotationNumber();
                    }
                    FocusFirstHeaderField();
                }
            }
            catch (Exception )
            {
                FocusFirstHeaderField();
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        private static DateTime? TryGetOptionalDate(TextBox textBox)
        {
            if (!DateEntryService.TryParseOptional(textBox.Text, out var parsed, out var formatted))
                return null;

            if (parsed.HasValue)
                textBox.Text = formatted;
            return parsed;
        }

        /// <summary>
        /// Builds line view models from the stored quotation, numbering serials from 1, or starts
        /// with an empty collection for a new entry. It then binds the grid, wires recalculation
        /// and footer refresh, and computes the first totals.
        /// </summary>
        private void SetupItemsGrid()
        {
            if (_salesQuotation == null)
            {
                _itemViewModels = new ObservableCollection<SalesQuotationItemViewModel>();
            }
            else
            {
                _itemViewModels = new ObservableCollection<SalesQuotationItemViewModel>(
                    (_salesQuotation.Items ?? new List<SalesQuotationItem>()).Select((item, idx) => new SalesQuotationItemViewModel(item, _databaseManager) { SerialNo = idx + 1 }));
            }
            ItemsGrid.ItemsSource = _itemViewModels;
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                TransactionEntryDraftScreenKeys.SalesQuotation,
                EntryGridSettingsKey);
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

            // A collection change recalculates totals, renumbers rows and subscribes added rows to
            // recalculation. The existing rows are subscribed just after.
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                RecalculateTotals();
                UpdateSerialNumbers();
                if (e.NewItems != null)
                    foreach (SalesQuotationItemViewModel item in e.NewItems)
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
            };
            foreach (var item in _itemViewModels)
                item.PropertyChanged += (s, e) => RecalculateTotals();

            // Selection and current-cell changes switch the summary panel's scope and tell the
            // history panel which line has focus.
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
            ItemsGrid.GotKeyboardFocus += (_, _) => RefreshFooterSummary();
            // On focus loss the refresh is deferred to Background, so IsKeyboardFocusWithin
            // already reflects where focus went and the summary switches to bill scope.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                Dispatcher.BeginInvoke(RefreshFooterSummary, System.Windows.Threading.DispatcherPriority.Background);
            RecalculateTotals();
        }
        
        /// <summary>
        /// Renumbers rows 1..n in order, so after deleting the second of three rows the remaining
        /// ones read 1 and 2. The count shown here includes blank rows; RecalculateTotals rewrites
        /// it with product rows only.
        /// </summary>
        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null) return;
            for (var i = 0; i < _itemViewModels.Count; i++)
                _itemViewModels[i].SerialNo = i + 1;
            ItemCountText.Text = $"Items: {_itemViewModels.Count}";
        }

        /// <summary>
        /// Fixed Alt shortcuts cover party, date, remarks, grid and levy grid. Series, due date,
        /// valid-until and salesman are added only when they are choosable or visible when Loaded
        /// runs.
        /// </summary>
        private void BuildAltFocusShortcuts()
        {
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = QuotationDateText,
                [Key.M] = RemarksText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid
            };

            if (SeriesCombo.ItemsSource is IList<DocumentSeries> series && series.Count > 1)
                _altFocusShortcuts[Key.S] = SeriesCombo;
            if (DueDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.U] = DueDateText;
            if (ValidUntilDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.V] = ValidUntilDateText;
            if (SalesmanPanel.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.N] = SalesmanCombo;
        }

        /// <summary>
        /// Returns to the remembered grid row, clamped to the valid range, adding a row first if
        /// the grid is empty. For example, a remembered row 7 with 3 rows becomes row 2.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null)
                return;
            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            var row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid, _lastItemsGridRowIndex, _itemViewModels.Count - 1);
            if (row < 0) row = 0;
            if (row >= _itemViewModels.Count) row = _itemViewModels.Count - 1;
            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// A row without a product gets the product picker when openHelps is true, or focus on the
        /// Product cell otherwise. A row with a product gets focus on the requested column.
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

            if (openHelps && PartyCombo.SelectedValue is int pid && pid > 0)
            {
                if (string.IsNullOrWhiteSpace(item.BatchNo))
                    FocusGridCell(row, columnHeader);
                else
                    FocusGridCell(row, columnHeader);
            }
            else
                FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// Adds a row if the grid is empty, then at Background priority focuses the preferred entry
        /// row chosen from product, Qty and Free and opens its helps.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null)
                return;
            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            Dispatcher.BeginInvoke(() =>
            {
                var row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: true, columnHeader: "Product");
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Focuses the first visible header field in the configured tab order.
        /// </summary>
        private void FocusFirstHeaderField()
        {
            TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
        }

        /// <summary>
        /// Checks whether keyboard focus is in the levy grid, summary panel, net total or toolbar.
        /// Escape handling and IsFocusInHeaderArea rely on this.
        /// </summary>
        private bool IsFocusInFooterArea()
        {
            return TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                Keyboard.FocusedElement as DependencyObject,
                LevyLinesGrid,
                SummaryPanelBorder,
                NetTotalText,
                null,
                EditToolbar,
                null);
        }

        /// <summary>
        /// Grid and footer are excluded first. The header matches when focus is on a visible header
        /// field or inside one, such as the text box within an editable combo.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid() || IsFocusInFooterArea())
                return false;
            foreach (var field in GetVisibleHeaderFields())
            {
                if (ReferenceEquals(Keyboard.FocusedElement, field) ||
                    TransactionEntryFocusShortcuts.IsFocusWithin(Keyboard.FocusedElement as DependencyObject, field))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Wires header keyboard behaviour once: F1 help per field, header Enter/Tab navigation
        /// into the grid, date input, auto-help and pick lists, and the party-change and
        /// date-change reactions.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired)
                return;
            _headerNavigationWired = true;

            if (_headerFieldMap == null)
                return;

            // Header combos whose help is a master picker. The navigation helper receives these so
            // it can open the matching picker.
            var helpCombos = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = ShowPartyHelp,
                [SalesmanCombo] = ShowSalesmanHelp,
                [SeriesCombo] = ShowSeriesHelp
            };

            // Each distinct header control, once even when mapped under two keys, handles F1
            // itself and opens help for that field.
            foreach (var element in _headerFieldMap.Values.Distinct())
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1)
                    {
                        e.Handled = true;
                        OpenHelpForFocusedField(element);
                    }
                };

            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpCombos,
                MoveToItemsGrid);

            TransactionFieldInputHelper.AttachDateField(QuotationDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(ValidUntilDateText);

            AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(), () =>
                PartyCombo.SelectedValue as int?);
            // Dispatch and transport pick lists, and salesman auto-help, are attached only when
            // visible at wiring time.
            if (DispatchThroughCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
            if (TransportCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
            if (SalesmanPanel.Visibility == Visibility.Visible)
                AutoHelpService.AttachAutoHelp(SalesmanCombo, () => ShowSalesmanHelp(),
                    () => SalesmanCombo.SelectedValue as int?);

            // Order matters: UpdatePartyInfoDisplay loads the new party's discounts before
            // ApplyPartyDiscountsToLines uses them. Due date and bill type follow the party, and
            // the history and order panels are notified last.
            PartyCombo.SelectionChanged += async (s, ev) =>
            {
                UpdatePartyInfoDisplay();
                ApplyPartyDiscountsToLines();
                if (PartyCombo.SelectedValue is int pid)
                {
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        QuotationDateText,
                        DueDateText,
                        pid,
                        Master);
                    ApplyPartyDefaultBillType(pid);
                    await ValidatePartyCreditOnSelectionAsync(pid);
                }
                _historyHost?.OnPartyChanged();
                _partyProductOrderHost?.OnPartyChanged();
            };

            // When the quotation date loses focus with a party selected, the due date is
            // recomputed from the new date.
            QuotationDateText.LostFocus += (_, _) =>
            {
                if (PartyCombo.SelectedValue is int pid)
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        QuotationDateText,
                        DueDateText,
                        pid,
                        Master);
            };
        }

        /// <summary>
        /// Visible header fields in tab order, keeping the series combo only when several series
        /// exist. Returns an empty array before ApplyEntrySettings has stored the map and settings.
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

        private static bool CanMoveHeaderFieldBackward(object sender)
        {
            if (sender is TextBox t)
                return t.SelectionStart == 0 && t.SelectionLength == 0;
            if (sender is ComboBox { IsEditable: true } cb)
            {
                var tb = FindEditableComboTextBox(cb);
                if (tb != null)
                    return tb.SelectionStart == 0 && tb.SelectionLength == 0;
            }
            return true;
        }

        private static bool CanMoveHeaderFieldForward(object sender)
        {
            if (sender is TextBox t)
                return t.SelectionStart == t.Text.Length && t.SelectionLength == 0;
            if (sender is ComboBox { IsEditable: true } cb)
            {
                var tb = FindEditableComboTextBox(cb);
                if (tb != null)
                    return tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0;
            }
            return true;
        }

        private static TextBox? FindEditableComboTextBox(ComboBox comboBox)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(comboBox); i++)
            {
                var visual = VisualTreeHelper.GetChild(comboBox, i);
                if (visual is TextBox tb)
                    return tb;
                if (FindEditableComboTextBoxChild<TextBox>(visual) is { } nested)
                    return nested;
            }

            return null;
        }

        private static T? FindEditableComboTextBoxChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typed)
                    return typed;
                if (FindEditableComboTextBoxChild<T>(child) is { } nested)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Commits any pending row and cell edit so bound values reach the view models, then
        /// refreshes the grid. Failures in either step are ignored so callers can go on.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try
            {
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            }
            catch { }
            try { ItemsGrid.Items.Refresh(); }
            catch { }
        }

        /// <summary>
        /// Focuses a cell by row index and column header, and records the focused row as the
        /// remembered grid row.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader)
        {
            TransactionEntryUiHelper.FocusDataGridCell(
                ItemsGrid,
                rowIndex,
                columnHeader,
                row => _lastItemsGridRowIndex = row);
        }

        /// <summary>
        /// Walks up from the focused element, so the inner text box of an editable combo resolves
        /// to its combo, and opens the matching picker or pick list. The first match wins; other
        /// fields get nothing.
        /// </summary>
        private void OpenHelpForFocusedField(UIElement? focused)
        {
            for (var dep = focused as DependencyObject; dep != null; dep = VisualTreeHelper.GetParent(dep))
            {
                if (ReferenceEquals(dep, PartyCombo))
                {
                    ShowPartyHelp();
                    return;
                }

                if (ReferenceEquals(dep, SalesmanCombo))
                {
                    ShowSalesmanHelp();
                    return;
                }

                if (ReferenceEquals(dep, SeriesCombo))
                {
                    ShowSeriesHelp();
                    return;
                }

                if (DispatchThroughCombo != null && ReferenceEquals(dep, DispatchThroughCombo))
                {
                    ComboSelfHelpService.ShowPickList(
                        DispatchThroughCombo,
                        () => _dispatchHistory,
                        "Select Dispatch");
                    return;
                }

                if (TransportCombo != null && ReferenceEquals(dep, TransportCombo))
                {
                    ComboSelfHelpService.ShowPickList(
                        TransportCombo,
                        () => _transportHistory,
                        "Select Transport");
                    return;
                }
            }
        }

        /// <summary>
        /// Grid keys are handled in a fixed order: scheme keys on the Free column, then grid
        /// navigation, then Enter, function keys, Ctrl+D, Insert and Escape. Each stage that
        /// handles the key returns.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (ItemsGrid.CurrentCell.Item is SalesQuotationItemViewModel schemeVm &&
                SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e,
                    ItemsGrid,
                    schemeVm,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this),
                    null,
                    true))
                return;

            // The navigation helper moves between editable columns. Its callback focuses the last
            // visible header field.
            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                e,
                ItemsGrid,
                _editableGridColumns,
                FocusGridCell,
                () =>
                {
                    var headerFields = GetVisibleHeaderFields();
                    if (headerFields.Length > 0)
                        headerFields[^1].Focus();
                }))
                return;


            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
                return;
            }

            // Without a current row, the last row is used. With 5 rows that is row 4, and with no
            // collection it is 0. Batch help is limited to rows that have a product.
            if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                var fRow = GetCurrentRowIndex();
                if (fRow < 0)
                    fRow = (_itemViewModels?.Count ?? 1) - 1;
                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    fRow,
                    row => row >= 0 && row < (_itemViewModels?.Count ?? 0)
                        && _itemViewModels![row].ProductId > 0,
                    ShowProductHelpForRow,
                    ShowBatchHelpForRow);
                return;
            }

            // Ctrl+D removes the current row, and Insert appends a row and opens product help for
            // it.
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
                return;
            }

            // ESC — exit grid.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
            }
        }

        /// <summary>
        /// Enter on Item grid: Product → Batch (help) → Qty → next row/new row.
        /// </summary>
        private void HandleGridEnterKey()
        {
            // Finds the row from the current cell, or the selected index, and passes the line's
            // product and batch to the shared Enter helper. The last argument is true when the
            // line has neither Qty nor Free.
            var cell = ItemsGrid.CurrentCell;
            if (cell.Column == null)
                return;

            var cellRow = ItemsGrid.Items.IndexOf(cell.Item);
            if (cellRow < 0) cellRow = ItemsGrid.SelectedIndex;
            if (cellRow < 0 || _itemViewModels == null || cellRow >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[cellRow];
            TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
                ItemsGrid,
                _editableGridColumns,
                cellRow,
                item.ProductId,
                item.BatchNo,
                ShowProductHelpForRow,
                ShowBatchHelpForRow,
                FocusGridCell,
                () =>
                {
                    AddNewItemRow();
                    ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
                },
                false,
                true,
                !StockBillingSettings.HasLineQtyOrFree(item.Qty, item.FreeQty));
        }

        /// <summary>
        /// Cancels editing on computed or auto-filled columns, such as amounts, rate-after-discount
        /// values, pack and product.
        /// </summary>
        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            if (columnKey is "#" or "Product" or "GST Amt" or "Margin%"
                or "Pack" or "Disc Amt" or "Rate After Disc Rs" or "Rate After Disc1"
                or "Rate After Disc2" or "Rate After Disc4" or "Amount")
                e.Cancel = true; // # is read-only (auto-numbered)
        }

        /// <summary>
        /// Prepares text editors only for the Expiry and numeric columns. For Qty it records the
        /// starting value so CellEditEnding can tell whether Qty changed; for Free it attaches the
        /// scheme keys.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is TextBox tb)
            {
                var columnKey = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);

                var isExpiryColumn = columnKey == "Expiry";
                var isNumericColumn = columnKey is "Qty" or "MRP" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs";

                if (!isExpiryColumn && !isNumericColumn)
                    return;
                TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isExpiryColumn);

                if (columnKey == "Qty" &&
                    e.Row.Item is SalesQuotationItemViewModel qtyRow)
                    SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyRow, qtyRow.Qty);

                if (columnKey == "Free" &&
                    e.Row.Item is SalesQuotationItemViewModel freeVm)
                    SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                        tb,
                        ItemsGrid,
                        freeVm,
                        _databaseManager,
                        IsAutoFullSchemeEnabled(),
                        Window.GetWindow(this),
                        null,
                        true);
            }
        }
        /// <summary>
        /// This handler matches columns by header text, while the other grid handlers use the
        /// column key.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is not SalesQuotationItemViewModel item) return;
            var columnHeader = e.Column?.Header?.ToString();
            
            // Auto-fill GST% when Qty is changed (if GST% is 0)
            if (columnHeader == "Qty" && item.ProductId > 0 && item.GSTRate == 0)
            {
                // On a Qty edit, a line whose GST% is still 0 takes the product's tax rate when
                // the product has one.
                using var master = Master();
                var product = master.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == item.ProductId);
                if (product?.Tax != null)
                    item.GSTRate = product.Tax.Rate;
            }

            if ((columnHeader == "Batch" || columnHeader == "Qty" || columnHeader == "MRP"))
            {
                // Only a Qty that really changed during this edit triggers the automatic
                // full-scheme attempt; the starting value comes from PreparingCellForEdit.
                if (columnHeader == "Qty" && item.ProductId > 0 &&
                    SalesSchemeGridHelper.QtyChangedSinceEditStarted(item, e, item.Qty))
                    SalesSchemeGridHelper.TryAutoApplyFullScheme(
                        item,
                        _databaseManager,
                        IsAutoFullSchemeEnabled());
                // Deferred to Background so the summary reads values after the edit commits.
                Dispatcher.BeginInvoke(RefreshFooterSummary, System.Windows.Threading.DispatcherPriority.Background);
            }

            // When the Free-cell scheme handler takes the edit, it recalculates itself and the
            // method returns before the order-panel notification.
            if (SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                e,
                item,
                _databaseManager,
                Window.GetWindow(this),
                RecalculateTotals,
                true))
                return;

            if (columnHeader == "Product" || item.ProductId > 0)
                _partyProductOrderHost?.OnItemsChanged();
        }

        private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
        }

        /// <summary>
        /// Reads the auto full-scheme switch from the Sales Invoice screen's settings, so this
        /// screen follows that setting.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled()
            => TransactionEntrySettingsService.GetSettings(TransactionEntryDraftScreenKeys.SalesInvoice)
                .AutoFullSchemeEnabled;

        /// <summary>
        /// Opens the product picker for a row, starting from the row's current product. On a pick
        /// it sets product, discounts, rates, GST, MRP and pack, then continues into batch help. On
        /// cancel it refocuses the row, or the footer when the row does not exist.
        /// </summary>
        private void ShowProductHelpForRow(int rowIndex)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var master = CreateSelectionContext();
                var service = new MasterSelectionService(master, theme);
                var quickFilters = ProductHelpSettings.CreateQuickFilters();
                var currentItem = rowIndex >= 0 && rowIndex < _itemViewModels.Count
                    ? _itemViewModels[rowIndex]
                    : null;
                var result = service.ShowEntityHelp<Product>(
                    "Select Product",
                    static q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        currentItem?.ProductName,
                        currentItem?.ProductId > 0 ? currentItem.ProductId : null),
                    TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(
                        currentItem?.ProductId,
                        "Product"),
                    settingsKey: "Product",
                    quickFilters: quickFilters,
                    masterEditKey: "Product");

                if (result != null)
                {
                    var productId = result.Id;
                    // The picked product is reloaded with its Tax so the GST rate can be set; if
                    // it no longer exists, nothing changes.
                    using var context = Master();
                    var product = context.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == productId);
                    if (product == null) return;

                    // The row may not exist yet, for example when called for an index past the
                    // end, so blank rows are added until it does.
                    while (_itemViewModels.Count <= rowIndex)
                        _itemViewModels.Add(new SalesQuotationItemViewModel(_databaseManager));

                    var item = _itemViewModels[rowIndex];
                    item.SetProductId(product.Id, _databaseManager);
                    ApplyWholesaleDiscount(item, product);
                    // Discounts are resolved before rates, and NoDiscount products have Disc3 and
                    // Disc4 forced to 0.
                    if (product.NoDiscount)
                    {
                        item.Discount3 = 0;
                        item.Discount4 = 0;
                    }

                    // No batch is chosen yet, so rates come from product and party data. Batch
                    // help later resolves them again with the batch.
                    ApplyWholesaleRates(item, product, null);
                    item.GSTRate = product.Tax?.Rate ?? 0;
                    item.Mrp = product.Mrp;
                    item.Pack = product.Pack ?? "";

                    RefreshFooterSummary();
                    UpdateSerialNumbers();
                    SafeRefreshGrid();
                    _partyProductOrderHost?.OnItemsChanged();
                    FocusGridCell(rowIndex, "Product");
                    EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () => ShowBatchHelpForRow(rowIndex));
                }
                else
                {
                    if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                        FocusGridCell(rowIndex, "Product");
                    else
                        FocusLevyGrid();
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

        private void ShowBatchHelpForCurrentRow()
        {
            int rowIndex = -1;
            if (ItemsGrid.CurrentCell.Item != null)
                rowIndex = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            if (rowIndex < 0)
                rowIndex = ItemsGrid.SelectedIndex;
            if (rowIndex >= 0)
                ShowBatchHelpForRow(rowIndex);
        }

        /// <summary>
        /// Opens batch help for a row that has a product. Stock batches are fetched with negative
        /// stock allowed; when none exist a status message asks for manual entry and the Batch cell
        /// gets focus.
        /// </summary>
        private void ShowBatchHelpForRow(int rowIdx)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
            var item = _itemViewModels[rowIdx];
            if (item.ProductId == 0) return;

            var products = _salesEntryDataBridge.GetStockBatchesForProduct(
                item.ProductId,
                allowNegative: true);
            if (products.Count == 0)
            {
                StatusTextBlock.Text = "No batches found. Enter batch/qty manually.";
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            List<QuickFilterDef>? quickFilters = StockBatchHelpSettings.CreateQuickFilters();

            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var master = CreateSelectionContext();
                var service = new MasterSelectionService(master, theme);
                var selectedBatchId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(
                    products,
                    item.BatchNo,
                    item.ProductId);
                var result = service.ShowSelectionWindow(
                    InventoryLabelSettings.SelectBatchTitle,
                    products.Cast<object>(),
                    null,
                    null,
                    selectedBatchId,
                    quickFilters,
                    null,
                    null,
                    typeof(StockBatch),
                    "StockBatch",
                    null,
                    $"StockBatch_{item.ProductId}",
                    null) as StockBatch;
                // The picked batch supplies batch number, expiry and MRP, and rates are resolved
                // again from the batch. Net purchase rate takes NPR when positive, otherwise EPR.
                // Focus then moves to Qty.
                if (result != null)
                {
                    item.BatchNo = result.BatchNo;
                    item.ExpiryDate = result.ExpiryDate;
                    item.Mrp = result.MRP;
                    ApplyWholesaleRates(item, null, result);
                    item.NetPurchaseRate = result.NPR > 0 ? result.NPR : result.EPR;
                    RefreshFooterSummary();
                    FocusGridCell(rowIdx, "Qty");
                }
                else
                {
                    FocusGridCell(rowIdx, "Batch");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Batch selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Clears the picker guard and the history host's product-pick flag on every path
                // out of the try block.
                _isHelpWindowOpen = false;
                _historyHost?.ClearProductPickFlag();
            }
        }

        /// <summary>
        /// Opens the party picker on active parties. On a pick it selects the party, recomputes the
        /// due date from the quotation date and advances to the next header field or the grid.
        /// </summary>
        private void ShowPartyHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var master = CreateSelectionContext();
                var service = new MasterSelectionService(master, theme);
                // The "With Balance" filter keeps parties with a nonzero closing balance. Rows
                // that are not Party objects are checked through a ClosingBalance property; rows
                // without that property are kept.
                var quickFilters = new List<QuickFilterDef>
                {
                    new()
                    {
                        Label = "With Balance",
                        IsDefaultOn = false,
                        FilterFunc = item =>
                        {
                            if (item is Party party)
                                return party.ClosingBalance != 0;
                            var prop = item.GetType().GetProperty("ClosingBalance");
                            if (prop == null) return true;
                            var value = prop.GetValue(item);
                            return value != null && Convert.ToDecimal(value) != 0;
                        }
                    }
                };
                var selectedPartyId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                var result = service.ShowEntityHelp<Party>(
                    "Select Party",
                    q => PartyListQueryHelper.BuildHelpQuery(q, activeOnly: true),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, selectedPartyId),
                    selectedPartyId,
                    settingsKey: "Party",
                    quickFilters: quickFilters,
                    masterEditKey: "Party",
                    preferredPartyAccountGroupCode: "2000",
                    includes: PartyListQueryHelper.HelpIncludes);

                if (result != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, result.Id, result.Name);
                    TransactionEntryUiHelper.UpdateDueDateFromParty(
                        QuotationDateText,
                        DueDateText,
                        result.Id,
                        Master);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Party selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Opens the active-salesman picker starting from the current selection, and on a pick
        /// selects the salesman and advances the header.
        /// </summary>
        private void ShowSalesmanHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var master = CreateSelectionContext();
                var service = new MasterSelectionService(master, theme);
                var selectedSalesmanId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(SalesmanCombo);
                var result = service.ShowEntityHelp<Salesman>(
                    "Select Salesman",
                    static q => q.Where(s => s.IsActive).OrderBy(s => s.Name),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(SalesmanCombo.Text, selectedSalesmanId),
                    selectedSalesmanId,
                    settingsKey: "Salesman",
                    masterEditKey: "Salesman");
                if (result != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, result.Id, result.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        SalesmanCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Salesman selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Appends a blank row numbered after the last one and subscribes it to recalculation.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;
            var item = new SalesQuotationItemViewModel(_databaseManager) { SerialNo = _itemViewModels.Count + 1 };
            item.PropertyChanged += (s, e) => RecalculateTotals();
            _itemViewModels.Add(item);
        }

        /// <summary>
        /// The new row goes at the end of the grid, not at the cursor, and product help opens for
        /// that last row.
        /// </summary>
        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
        }

        /// <summary>
        /// Chooses the row to delete from the remembered row, then the selected index, then the
        /// last row. For example, with 3 rows and row 2 deleted, focus moves to row 1, the new last
        /// row.
        /// </summary>
        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;
            var deleteIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid, _lastItemsGridRowIndex, -1);
            if (deleteIndex < 0)
                deleteIndex = ItemsGrid.SelectedIndex;
            if (deleteIndex < 0 && _itemViewModels.Count > 0)
                deleteIndex = _itemViewModels.Count - 1;
            if (deleteIndex < 0 || deleteIndex >= _itemViewModels.Count)
                return;

            _itemViewModels.RemoveAt(deleteIndex);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            // When the grid ends up empty, focus is restored to row 0 and the remembered row is
            // reset.
            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
            }
            else
            {
                _lastItemsGridRowIndex = Math.Min(deleteIndex, _itemViewModels.Count - 1);
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
            }
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e) => DeleteCurrentRow();

        /// <summary>
        /// Sums gross, discount and GST over product lines, decides inter- or intra-state from the
        /// party and firm GSTIN, and lets the footer calculator add levies and rounding. It updates
        /// the totals texts, caches the result and schedules the heavier summary refresh.
        /// </summary>
        private void RecalculateTotals()
        {
            if (_itemViewModels == null) return;
            decimal grossTotal = 0;
            decimal totalDiscounts = 0;
            decimal totalGST = 0;
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                // Example: Qty 10 at Rate 50 gives gross 500. If CalculateTaxableAmount returns
                // 450 after discounts, the discount is 50 and GST at 12% adds 54.
                decimal gross = item.Qty * item.Rate;
                decimal taxable = TransactionDiscountService.CalculateTaxableAmount(
                    item.Qty,
                    item.Rate,
                    item.Discount3,
                    item.Discount1,
                    item.Discount2,
                    item.Discount4);
                decimal disc = gross - taxable;
                grossTotal += gross;
                totalDiscounts += disc;
                totalGST += taxable * (item.GSTRate / 100m);
            }

            // Falls back to the stored quotation's party when the combo has no selection. Without
            // a party the sale is treated as local.
            var partyId = PartyCombo.SelectedValue as int? ?? _salesQuotation?.PartyId ?? 0;
            bool isInterState = false;
            if (partyId > 0)
            {
                using var master = Master();
                var firmContext = App.Services.GetRequiredService<IFirmContextService>();
                var firmGstin = firmContext.GetActiveFirmGstin();
                isInterState = TransactionLevyFooterHelper.DetermineInterState(master, partyId, firmGstin);
            }
            var footerResult = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                grossTotal,
                totalDiscounts,
                totalGST,
                isInterState,
                LevyDocumentScope.Sales);

            SubTotalText.Text = footerResult.SubTotal.ToString("N2");
            TotalDiscountText.Text = footerResult.TotalDiscount.ToString("N2");
            TaxableText.Text = footerResult.TaxableAmount.ToString("N2");
            GstText.Text = footerResult.TotalGst.ToString("N2");
            RoundOffText.Text = footerResult.RoundingAmount.ToString("N2");
            NetTotalText.Text = footerResult.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = footerResult.NetTotal.ToString("N0");

            // Only product lines are counted, so blank rows do not raise the item count.
            var itemCount = _itemViewModels.Count(i => i.ProductId > 0);
            ItemCountText.Text = $"Items: {itemCount}";
            HeaderItemCountText.Text = itemCount.ToString();
            GstTypeText.Text = isInterState ? "Inter-State" : "Local";

            _lastFooterResult = footerResult;
            _lastIsInterState = isInterState;

            // The summary refresh and posting preview are handed to the recalc helper with the
            // dispatcher instead of running inline on each recalculation.
            _recalcHelper.ScheduleHeavyFollowUp(
                Dispatcher,
                () =>
                {
                    RefreshFooterSummary();
                    _ = RefreshAccountPostingPreviewAsync();
                });
        }

        private async Task RefreshAccountPostingPreviewAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Runs the save with a re-entrance guard. On success it clears the dirty flag and the
        /// stored draft, then the post-save helper shows the message, refreshes the list, prints if
        /// requested and closes or resets. Errors show the inner exception message when there is
        /// one.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_isSaving) return;
            try
            {
                _isSaving = true;
                if (await ExecuteSaveAsync())
                {
                    _entryDirty = false;
                    OnDraftSavedSuccessfully();
                    TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
                    {
                        ScreenKey = TransactionEntryDraftScreenKeys.SalesQuotation,
                        DocumentId = _currentDocumentId,
                        SuccessMessage = "Sales quotation saved successfully.",
                        OnListRefresh = _onSaveCallback,
                        OnClose = CloseChildWindow,
                        OnResetForNew = ResetForNewEntry,
                        PrintRequested = PrintAfterSaveCheck?.IsChecked == true
                    });
                }
            }
            catch (Exception ex)
            {
                var inner = ex.InnerException?.Message ?? ex.Message;
                MessageBox.Show($"Error: {inner}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isSaving = false; }
        }

        /// <summary>
        /// Print and preview need a saved, clean document and ask to save first; declining cancels
        /// the action.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;
            TransactionEntryPostSaveHelper.TryPrintDocument(
                TransactionEntryDraftScreenKeys.SalesQuotation,
                _currentDocumentId,
                showMessages: true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;
            TransactionEntryPostSaveHelper.TryPreviewDocument(
                TransactionEntryDraftScreenKeys.SalesQuotation,
                _currentDocumentId,
                showMessages: true,
                context: this);
        }

        /// <summary>
        /// Exports the saved document through a dialog. A cancelled export reports the text "Export
        /// cancelled.", which is not shown as a warning.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;

            var result = App.Services.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog(TransactionEntryDraftScreenKeys.SalesQuotation, _currentDocumentId);
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    result.ErrorMessage ?? "Export failed.",
                    "Export",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Reloads the stored quotation and its items from the year database, discarding on-screen
        /// changes once the user accepts. New unsaved entries have nothing to reload.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show(
                    "Nothing to refresh for a new unsaved quotation.",
                    "Refresh",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Quotation",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            _entryDirty = false;
            try
            {
                using var ctx = Year();
                var quotation = ctx.SalesQuotations
                    .Include(c => c.Items)
                    .FirstOrDefault(c => c.Id == _currentDocumentId);
                if (quotation == null)
                {
                    MessageBox.Show("Sales quotation not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Suppression covers the reload so bound changes do not mark the entry dirty, and
                // it is lifted again on both the success and error paths.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromQuotation(quotation);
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
        /// Returns true at once for a saved entry with no changes. Otherwise it asks to save, runs
        /// the save under the same guard as Save_Click, refreshes the list and succeeds only if the
        /// saved id is positive.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            if (MessageBox.Show(
                    $"Save the quotation before {actionName}?",
                    "Save required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;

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
        /// Clears the screen for the next quotation after a save, with dirty tracking suppressed
        /// throughout. A reset entry gets the Credit bill type, today's date capped at the year
        /// end, a fresh number, one blank row and zeroed levy amounts.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, TransactionEntryDraftScreenKeys.SalesQuotation);
            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            PartyCombo.SelectedValue = null;
            DispatchThroughCombo.Text = string.Empty;
            TransportCombo.Text = string.Empty;
            SalesmanCombo.SelectedValue = null;
            QuotationNoText.Text = string.Empty;
            QuotationDateText.Text = string.Empty;
            ValidUntilDateText.Text = string.Empty;
            DueDateText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            BillTypeCombo.SelectedItem = BillType.Credit;
            _shipToHost?.Clear(true, false);
            var today = DateTime.Today;
            var fy = GetActiveYearInfo();
            var fyEnd = fy != null ? new DateTime(fy.EndYear, 3, 31) : today;
            QuotationDateText.Text = DateEntryService.ToDisplayString(today <= fyEnd ? today : fyEnd);
            // The number is generated after the series and date are settled, using the currently
            // selected series.
            GenerateQuotationNumber();
            _itemViewModels?.Clear();
            _itemViewModels?.Add(new SalesQuotationItemViewModel(_databaseManager));
            // Levy rows are kept and only their amounts are zeroed, so the levy layout carries
            // over to the next entry.
            foreach (var line in _levyLines)
                line.Amount = 0;
            RecalculateTotals();
            UpdatePartyInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Rewrites every header control and the items from a freshly loaded quotation. The
        /// collection is cleared and refilled with serials from 1, with one blank row when the
        /// quotation has no items.
        /// </summary>
        private void ReloadFromQuotation(SalesQuotation quotation)
        {
            QuotationNoText.Text = quotation.QuotationNo;
            QuotationDateText.Text = DateEntryService.ToDisplayString(quotation.QuotationDate);
            ValidUntilDateText.Text = quotation.ValidUntilDate.HasValue
                ? DateEntryService.ToDisplayString(quotation.ValidUntilDate.Value)
                : string.Empty;
            DueDateText.Text = quotation.DueDate.HasValue
                ? DateEntryService.ToDisplayString(quotation.DueDate.Value)
                : string.Empty;
            using (var master = Master())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, quotation.PartyId);
                if (quotation.SalesmanId is > 0)
                {
                    var salesmanId = quotation.SalesmanId.Value;
                    var sm = master.Salesmen.AsNoTracking().Where(s => s.Id == salesmanId)
                        .Select(s => new { s.Id, s.Name }).FirstOrDefault();
                    if (sm != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, sm.Id, sm.Name);
                    else
                    {
                        SalesmanCombo.ItemsSource = null;
                        SalesmanCombo.SelectedValue = null;
                        SalesmanCombo.Text = string.Empty;
                    }
                }
                else
                {
                    SalesmanCombo.ItemsSource = null;
                    SalesmanCombo.SelectedValue = null;
                    SalesmanCombo.Text = string.Empty;
                }
            }
            BillTypeCombo.SelectedItem = quotation.BillType == default ? BillType.Cash : quotation.BillType;
            DispatchThroughCombo.Text = quotation.DispatchThrough ?? "";
            TransportCombo.Text = quotation.Transport ?? "";
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, quotation.DocumentSeriesId, isEditMode: true);
            RemarksText.Text = quotation.Remarks ?? "";

            _itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                var idx = 0;
                foreach (var item in quotation.Items ?? new List<SalesQuotationItem>())
                    _itemViewModels.Add(new SalesQuotationItemViewModel(item, _databaseManager) { SerialNo = ++idx });
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new SalesQuotationItemViewModel(_databaseManager));
            }

            RecalculateTotals();
            UpdatePartyInfoDisplay();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => TryCloseEntry();

        /// <summary>
        /// Normalizes a date field's text when it parses. Blank or unparseable text is left as
        /// typed for the save validation to report.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox || string.IsNullOrWhiteSpace(textBox.Text)) return;
            if (DateEntryService.TryParse(textBox.Text, out _, out var formatted))
                textBox.Text = formatted;
        }

        /// <summary>
        /// Validates and persists the quotation. It returns false after showing a message when
        /// validation fails, and true after the engine saves. Engine exceptions propagate to the
        /// caller, which shows them.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            // Pending grid edits are committed first, so the last typed value is part of the saved
            // lines.
            SafeRefreshGrid();

            // The quotation date must parse and fall inside the active financial year.
            if (!TransactionEntryUiHelper.TryValidateInvoiceDate(
                    QuotationDateText,
                    (date, fieldName) => TransactionEntryUiHelper.EnsureDateInActiveYear(
                        date,
                        fieldName,
                        GetActiveYearInfo()),
                    out var quotationDate,
                    "Quotation Date")) return false;

            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Select a party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }
            var partyId = (int)PartyCombo.SelectedValue;

            var allowMinusOnSales = StockBillingSettings.AllowMinusQtyOnSales;
            // Only lines with a product and a nonzero Qty or Free are saved; blank and zero lines
            // are dropped silently.
            var validItems = _itemViewModels?.Where(i =>
                i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty)).ToList();
            if (validItems == null || validItems.Count == 0)
            {
                MessageBox.Show("Add at least one item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // When minus quantities are not allowed, any negative Qty or Free on a saved line
            // blocks the save.
            if (!allowMinusOnSales)
            {
                var hasMinus = validItems.Any(i => i.Qty < 0 || i.FreeQty < 0);
                if (hasMinus)
                {
                    MessageBox.Show(
                        "Minus Qty/Free on sales is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return false;
                }
            }

            // Totals are recalculated right before the DTO is built, so the footer matches the
            // lines being saved.
            RecalculateTotals();
            var dto = BuildSalesQuotationDto(quotationDate, partyId, validItems);

            SalesQuotation result;
            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                // When updating, a blank or "(Auto)" number falls back to the stored quotation's
                // number, or to the trimmed text when there is none.
                dto.QuotationNo = string.IsNullOrWhiteSpace(QuotationNoText.Text) || QuotationNoText.Text == "(Auto)"
                    ? _salesQuotation?.QuotationNo ?? QuotationNoText.Text.Trim()
                    : QuotationNoText.Text.Trim();
                result = await _transactionEngine.UpdateSalesQuotation(dto);
            }
            else
            {
                // A new quotation receives its number from the engine, and the result is shown in
                // place of the previewed one.
                result = await _transactionEngine.SaveSalesQuotation(dto);
                QuotationNoText.Text = result.QuotationNo;
            }

            // Adopting the saved id turns the next save into an update and enables the file
            // actions.
            _currentDocumentId = result.Id;
            _isEditMode = result.Id > 0;
            return true;
        }

        /// <summary>
        /// Maps the header controls and the valid lines into the DTO. All products are loaded in
        /// one query and fill gaps in line data such as MRP, purchase rates and other sale rates.
        /// </summary>
        private SalesQuotationDto BuildSalesQuotationDto(DateTime quotationDate, int partyId, List<SalesQuotationItemViewModel> validItems)
        {
            using var master = Master();
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            var products = master.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id))
                .ToDictionary(p => p.Id);
            // Valid-until is set only when its text parses; otherwise it is saved as null. The due
            // date is parsed as optional.
            DateTime? validUntil = null;
            if (!string.IsNullOrWhiteSpace(ValidUntilDateText.Text)
                && DateEntryService.TryParse(ValidUntilDateText.Text, out var vu, out _))
                validUntil = vu.Date;
            DateEntryService.TryParseOptional(DueDateText.Text, out var dueDate, out _);

            // Blank transport, dispatch and remarks are stored as null and others are trimmed. A
            // missing bill type selection defaults to Credit.
            return new SalesQuotationDto
            {
                QuotationDate = quotationDate,
                ValidUntilDate = validUntil,
                DueDate = dueDate,
                BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit,
                PartyId = partyId,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Transport = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
                DispatchThrough = string.IsNullOrWhiteSpace(DispatchThroughCombo.Text) ? null : DispatchThroughCombo.Text.Trim(),
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                ShipToPartyId = _shipToHost?.ResolvePartyId(partyId),
                ShipToName = _shipToHost?.ResolveName(),
                ShipToAddress = _shipToHost?.ResolveAddress(),
                ShipToGstin = _shipToHost?.ResolveGstin(),
                ShipToPlace = _shipToHost?.ResolvePlace(),
                Items = validItems.Select(itemVm =>
                {
                    // Line MRP and SaleRate1 fall back to the product's when the line value is 0;
                    // for example MRP 0 with product MRP 120 saves 120. Net purchase rate prefers
                    // the product's value over the line's.
                    products.TryGetValue(itemVm.ProductId, out var product);
                    return new SalesQuotationItemDto
                    {
                        ProductId = itemVm.ProductId,
                        BatchNo = string.IsNullOrWhiteSpace(itemVm.BatchNo) ? null : itemVm.BatchNo.Trim(),
                        ExpiryDate = itemVm.ExpiryDate,
                        Qty = itemVm.Qty,
                        FreeQty = itemVm.FreeQty,
                        ConversionFactor = ProductUnitConversionService.NormalizeFactor(itemVm.ConversionFactor),
                        Rate = itemVm.Rate,
                        Discount1 = itemVm.Discount1,
                        Discount2 = itemVm.Discount2,
                        Discount3 = itemVm.Discount3,
                        Discount4 = itemVm.Discount4,
                        GSTRate = itemVm.GSTRate,
                        Mrp = itemVm.Mrp > 0 ? itemVm.Mrp : (product?.Mrp ?? 0),
                        PurchaseRate = product?.PurchaseRate ?? 0,
                        EffectivePurchaseRate = product?.EffectivePurchaseRate ?? 0,
                        NetPurchaseRate = product?.NetPurchaseRate ?? itemVm.NetPurchaseRate,
                        SaleRate1 = itemVm.SaleRate1 > 0 ? itemVm.SaleRate1 : (product?.SaleRate1 ?? itemVm.Rate),
                        Ptr = itemVm.Ptr,
                        SaleRate2 = product?.SaleRate2 ?? 0,
                        SaleRate3 = product?.SaleRate3 ?? 0,
                        SaleRate4 = product?.SaleRate4 ?? 0,
                        SchemeQty = itemVm.GivenSchemeSaleQty,
                        SchemeFreeQty = itemVm.GivenSchemeFreeQty,
                        SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                        IsSchemeClaim = itemVm.IsSchemeClaim,
                        SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                        ClaimFreeQty = itemVm.ClaimFreeQty,
                        SchemeDespatchFreeQty = itemVm.SchemeDespatchFreeQty
                    };
                }).ToList()
            };
        }

        /// <summary>
        /// Screen-wide keys in order: Alt+digit row jump, Alt focus shortcuts, order-panel keys,
        /// shortcut help, F10 save, print or preview, F6 history panel, Escape, then F1, F4,
        /// Ctrl+Insert and Ctrl+D. The later keys apply when focus is outside the grid.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_itemViewModels != null && TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                    e,
                    _itemViewModels.Count,
                    row => ActivateItemRow(row, false)))
                return;

            if (_altFocusShortcuts != null
                && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
                return;

            if (_partyProductOrderHost?.HandlePreviewKeyDown(e) == true)
                return;

            // Ctrl+H / Alt+H shows keyboard shortcut reference
            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }

            // F10 marks the key handled and starts the save without returning, so later checks
            // still see this key.
            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
            }

            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs())))
                return;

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
                OpenHelpForFocusedField(Keyboard.FocusedElement as UIElement);
                return;
            }

            // F4 from the header jumps to the last tab stop of the last item, adding a row if
            // needed. From elsewhere it returns to the remembered grid row.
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
                    ReturnToItemsGrid();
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
            }
        }

        /// <summary>
        /// Handles F10 only if no earlier handler marked it handled, so a single press does not
        /// save twice.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // F10 saves from anywhere unless the key was already handled.
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
                return;
            }
        }

        private bool IsAnyComboBoxDropdownOpen()
        {
            if (PartyCombo.IsDropDownOpen) return true;
            if (SeriesCombo.IsDropDownOpen) return true;
            if (DispatchThroughCombo.IsDropDownOpen) return true;
            if (TransportCombo.IsDropDownOpen) return true;
            if (SalesmanCombo.IsDropDownOpen) return true;
            return false;
        }

        /// <summary>
        /// Only new entries get a fresh number on series change; stored quotations keep theirs.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isEditMode)
                GenerateQuotationNumber();
        }

        /// <summary>
        /// Shows the next number for the selected series. On any failure the text becomes "(Auto)",
        /// which the update path in ExecuteSaveAsync treats like a blank number.
        /// </summary>
        private void GenerateQuotationNumber()
        {
            try
            {
                var generator = new DocumentNumberService(_databaseManager);
                var seriesId = SeriesCombo.SelectedValue as int?;
                QuotationNoText.Text = generator.PeekNextNumber(DocumentType.SalesQuotation, seriesId);
            }
            catch
            {
                QuotationNoText.Text = "(Auto)";
            }
        }

        /// <summary>
        /// Closes the MDI window hosting this control.
        /// </summary>
        private void CloseChildWindow()
        {
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin) return false;
            var cell = ItemsGrid.CurrentCell;
            if (cell.Item == null || cell.Column == null) return false;
            try
            {
                var element = cell.Column.GetCellContent(cell.Item);
                if (element?.Parent is DataGridCell cellElement)
                    return cellElement.IsEditing;
            }
            catch { }
            return false;
        }

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        private bool IsFocusInItemsGrid()
        {
            return TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);
        }

        /// <summary>
        /// The staged escape helper is told whether focus is in the grid or the footer, and is
        /// given the grid-exit, back-to-header and close actions.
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
        /// Leaves the grid for the footer. The helper may first send focus back to the product cell
        /// of a row without Qty or Free. Otherwise pending edits are cancelled, an empty current
        /// row is removed with renumbering and recalculation, selection is cleared and the levy
        /// grid or Save gets focus.
        /// </summary>
        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null)
            {
                var items = _itemViewModels;
                if (TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                        ItemsGrid,
                        row => row >= 0 && row < items.Count
                            && !StockBillingSettings.HasLineQtyOrFree(items[row].Qty, items[row].FreeQty),
                        FocusGridCell))
                    return;
            }

            try
            {
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }

            if (_itemViewModels != null)
            {
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(
                    ItemsGrid,
                    _itemViewModels,
                    ref _lastItemsGridRowIndex,
                    vm => vm.ProductId > 0,
                    vm => !StockBillingSettings.HasLineQtyOrFree(vm.Qty, vm.FreeQty),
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
        /// Ctrl+H, or Alt+H. Alt combinations arrive as Key.System with the actual key in
        /// SystemKey, so both are checked.
        /// </summary>
        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
                return true;

            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return false;
            return (e.Key == Key.System ? e.SystemKey : e.Key) == Key.H;
        }

        /// <summary>
        /// Shows the shortcut reference modally, owned by the hosting window.
        /// </summary>
        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            new TransactionEntryShortcutsWindow("Sales Quotation", owner).ShowDialog();
        }

        private void BtnPendingChallan_Click(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// Pending orders are not picked on this screen; the message points to the Sales Invoice
        /// screen.
        /// </summary>
        private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
            => MessageBox.Show("Use Sales Invoice OR button to pick pending orders.", "Orders", MessageBoxButton.OK, MessageBoxImage.Information);

        private void BtnOutstanding_Click(object sender, RoutedEventArgs e)
            => MessageBox.Show("Outstanding - Coming Soon", "Outstanding", MessageBoxButton.OK, MessageBoxImage.Information);

        private void BtnLedger_Click(object sender, RoutedEventArgs e)
            => MessageBox.Show("Ledger - Coming Soon", "Ledger", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, conversion is refused when the entry has no
        /// saved id, or when the saved id is the quotation the screen opened with and that
        /// quotation was FullyFulfilled or Cancelled at opening.
        /// </summary>
        private async void BtnConvertToBill_Click(object sender, RoutedEventArgs e)
        {
            // Conversion needs the quotation on screen to be saved; the one this screen was opened
            // with must not have been Completed or Cancelled when opened.
            if (_currentDocumentId <= 0 ||
                _salesQuotation?.Id == _currentDocumentId &&
                _salesQuotation.Status is OrderStatus.FullyFulfilled or OrderStatus.Cancelled)
            {
                MessageBox.Show("Save the quotation first and ensure it has pending quantity to convert.",
                    "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Converts this single quotation into a sales invoice and opens it, passing on the
                // close callback. Failures are shown as a warning and the quotation stays on
                // screen.
                var service = App.Services.GetRequiredService<IDocumentConversionService>();
                var invoice = await service.ConvertQuotationsToSalesInvoice(new List<int> { _currentDocumentId });
                ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(invoice, _onCloseCallback);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Convert to Invoice", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
