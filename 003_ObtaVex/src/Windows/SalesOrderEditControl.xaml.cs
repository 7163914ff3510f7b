/*
 * Hosts the entry screen for creating or editing a sales order: header fields (series, number,
 * date, party, salesman, transport, remarks), a grid of SalesOrderItemViewModel rows and a totals
 * footer. The constructor loads lookups, binds the given order (or defaults for a new one) and
 * builds the grid. Loaded then wires, in order, layout, keyboard navigation, side panels, dirty
 * tracking and draft autosave. Every row or party change flows into RecalculateTotals, which
 * recomputes the footer and caches it for the bill summary, while the product, batch, party,
 * salesman and series pickers fill fields through shared rate and discount helpers. Saving
 * validates the screen, builds a SalesOrderDto and hands it to the transaction engine, and the
 * draft provider members capture and restore unsaved work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows;

/// <summary>
/// Sales order entry and edit control.
/// </summary>
public partial class SalesOrderEditControl : UserControl, ITransactionEntryDraftProvider
{
    /// <summary>
    /// Created by InitDraftSupport on each Loaded and disposed on Unloaded. Every draft call goes
    /// through a null-conditional, so calls made before Loaded or after Unloaded do nothing.
    /// </summary>
    private TransactionEntryDraftHost? _draftHost;
    /// <summary>
    /// True only when a restored draft's Source was "AI-Text". CaptureDraft writes it back as the
    /// payload source, and BuildSalesOrderDto turns it into OrderSource "AI-Text" with NeedsReview
    /// set, so a saved order keeps that origin.
    /// </summary>
    private bool _fromAiTextDraft;

    /// <summary>
    /// The same "SalesOrder" key is passed to CreateEnvelope in CaptureDraft, to the settings
    /// lookups and to the post-save helper.
    /// </summary>
    string ITransactionEntryDraftProvider.ScreenKey => "SalesOrder";

    string ITransactionEntryDraftProvider.ScreenTitle =>
        TransactionEntryDraftScreenKeys.GetDisplayTitle("SalesOrder");

    /// <summary>
    /// The host gets a lambda that reads _entryDirty rather than a copy of it, so it always sees
    /// the current dirty state. Loaded calls this method after dirty tracking is wired, and the
    /// Unloaded subscription disposes the host when the control leaves the tree.
    /// </summary>
    public void InitDraftSupport()
    {
        _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
        Unloaded += (_, _) => DisposeDraftHost();
    }

    /// <summary>
    /// MarkEntryDirty calls this on every tracked edit. The host does the scheduling, and it is
    /// null before Loaded.
    /// </summary>
    public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

    /// <summary>
    /// Save_Click calls this once ExecuteSaveAsync returns true, so the stored draft is removed
    /// after a successful save.
    /// </summary>
    public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

    /// <summary>
    /// TryCloseEntry and Refresh_Click pass this to TryAcceptClose as the discard action, so
    /// choosing to drop unsaved work also discards the stored draft.
    /// </summary>
    public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

    private void DisposeDraftHost()
    {
        _draftHost?.Dispose();
        _draftHost = null;
    }

    /// <summary>
    /// Public entry point that forwards to the explicit interface implementation, which holds the
    /// restore logic.
    /// </summary>
    public void RestoreDraft(TransactionEntryDraftEnvelope draft) =>
        ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

    /// <summary>
    /// Decides whether the screen holds anything worth keeping as a draft. That means a selected
    /// party with a positive id, any row with a product and non-zero Qty or FreeQty, or non-blank
    /// Transport or Remarks text. A screen with only a series, number or date returns false. For
    /// example, a row with a product but Qty 0 and Free 0 does not count on its own.
    /// </summary>
    bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
    {
        if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            return true;
        if (_itemViewModels is { Count: > 0 } &&
            _itemViewModels.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
            return true;
        return !string.IsNullOrWhiteSpace(TransportCombo.Text) ||
               !string.IsNullOrWhiteSpace(RemarksText.Text);
    }

    /// <summary>
    /// Builds the draft envelope from the live controls. Rows without a product are dropped before
    /// mapping, so blank trailing rows are not stored. Order number and date are kept as raw text,
    /// so they restore exactly as typed.
    /// </summary>
    TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
    {
        // A null row collection is treated as empty, which gives a draft with no lines.
        var lines = (_itemViewModels ?? new System.Collections.ObjectModel.ObservableCollection<SalesOrderItemViewModel>())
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
                0,
                0,
                0,
                i.SchemeQty,
                i.SchemeFreeQty,
                i.GivenSchemeSaleQty,
                i.GivenSchemeFreeQty,
                i.SchemeApplicationMode,
                i.IsSchemeClaim,
                i.SchemeDiscountAmount,
                i.ClaimFreeQty,
                i.SchemeDespatchFreeQty,
                null,
                false,
                i.Discount4))
            .ToList();

        // The payload holds ids plus the party's display text. RestoreDraft uses that text only
        // when no positive party id was stored.
        var payload = new SalesOrderEntryDraftPayload
        {
            Source = _fromAiTextDraft ? "AI-Text" : null,
            DocumentId = _currentDocumentId,
            IsEditMode = _isEditMode,
            OrderNoText = OrderNoText.Text,
            OrderDateText = OrderDateText.Text,
            PartyId = PartyCombo.SelectedValue as int?,
            PartyDisplayName = PartyCombo.Text,
            SeriesId = SeriesCombo.SelectedValue as int?,
            SalesmanId = SalesmanCombo.SelectedValue as int?,
            Transport = TransportCombo.Text,
            Remarks = RemarksText.Text,
            Items = lines
        };

        // NetTotal is parsed back from the footer text, which RecalculateTotals writes with "N0".
        // decimal.TryParse accepts group separators, and unparsable text yields 0. The item count
        // comes from the mapper over the filtered lines, not from the grid row count.
        var summary = new TransactionEntryDraftSummary
        {
            PartyName = PartyCombo.Text,
            ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(lines),
            NetTotal = decimal.TryParse(NetTotalText.Text, out var nt) ? nt : 0,
            FinancialYearLabel = GetActiveYearInfo()?.DisplayName
        };

        // Username and financial year id are resolved at capture time, so an envelope is tied to
        // the user and year active when it was taken.
        return TransactionEntryDraftService.CreateEnvelope(
            TransactionEntryDraftService.ResolveUsername(),
            TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
            "SalesOrder",
            TransactionEntryDraftScreenKeys.GetDisplayTitle("SalesOrder"),
            _isEditMode,
            _currentDocumentId,
            summary,
            payload);
    }

    /// <summary>
    /// Restores a captured draft into the controls. A payload that deserializes to null returns at
    /// once and leaves the screen untouched. Dirty tracking is suppressed for the whole restore so
    /// the field writes don't mark the entry dirty one by one. The finally block re-enables
    /// tracking even if a lookup throws.
    /// </summary>
    void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
    {
        var payload = draft.DeserializePayload<SalesOrderEntryDraftPayload>();
        if (payload == null)
            return;

        _suppressDirtyTracking = true;
        try
        {
            _fromAiTextDraft = string.Equals(payload.Source, "AI-Text", StringComparison.Ordinal);
            // Document id and edit mode come from the draft. A draft of an existing order
            // therefore saves back through UpdateSalesOrder instead of creating a new order.
            _currentDocumentId = payload.DocumentId;
            _isEditMode = payload.IsEditMode;
            OrderNoText.Text = payload.OrderNoText ?? string.Empty;
            // A missing date falls back to today, not to the financial-year clamp that
            // BindOrderToControls uses.
            OrderDateText.Text = payload.OrderDateText ?? DateEntryService.ToDisplayString(DateTime.Today);

            // With a stored party id, the combo is set from the master database. Without one, only
            // the typed text is put back and SelectedValue stays unset, so ExecuteSaveAsync still
            // demands a party.
            if (payload.PartyId > 0)
            {
                using var ctx = Master();
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, payload.PartyId.Value);
            }
            else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                PartyCombo.Text = payload.PartyDisplayName;

            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
            ApplySalesmanDraftSelection(payload.SalesmanId);
            TransportCombo.Text = payload.Transport ?? string.Empty;
            RemarksText.Text = payload.Remarks ?? string.Empty;

            // Rows are rebuilt as new view models carrying every stored field.
            // SchemeApplicationMode is stored as a number and cast back to the enum.
            // _itemViewModels is replaced with a new collection, not cleared.
            _itemViewModels = new System.Collections.ObjectModel.ObservableCollection<SalesOrderItemViewModel>(
                payload.Items.Select(line => new SalesOrderItemViewModel(_databaseManager)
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

            // Guarantees at least one row, so the grid always has a row to focus.
            if (_itemViewModels.Count == 0)
                _itemViewModels.Add(new SalesOrderItemViewModel(_databaseManager));

            // The grid must be rebound because _itemViewModels now points to a new collection. The
            // new rows then get handlers that recompute totals on any property change.
            ItemsGrid.ItemsSource = _itemViewModels;
            WireItemViewModelHandlers();
            // Party info, discounts and product rates are reloaded for the restored party, and
            // then totals are recomputed from the restored rows.
            UpdatePartyInfoDisplay();
            RecalculateTotals();
            // A restored draft counts as unsaved work, so closing afterwards prompts. This direct
            // assignment is not affected by the suppression flag.
            _entryDirty = true;
        }
        finally
        {
            _suppressDirtyTracking = false;
        }
    }

    /// <summary>
    /// Uses the same lookup as BindOrderToControls uses for the order's salesman. An id that no
    /// longer exists in the master leaves the combo as it was. A null or non-positive id clears the
    /// combo.
    /// </summary>
    private void ApplySalesmanDraftSelection(int? salesmanId)
    {
        if (salesmanId is > 0)
        {
            using var ctx = Master();
            var salesman = ctx.Salesmen.AsNoTracking().Where(s => s.Id == salesmanId)
                .Select(s => new { s.Id, s.Name }).FirstOrDefault();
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

    /// <summary>
    /// Subscribes every current row so that any property change recomputes totals. Each call adds
    /// one more handler per row; it is called after RestoreDraft replaces the collection.
    /// </summary>
    private void WireItemViewModelHandlers()
    {
        if (_itemViewModels == null)
            return;
        foreach (var vm in _itemViewModels)
        {
            vm.PropertyChanged += (_, _) =>
            {
                RecalculateTotals();
            };
        }
    }
    /// <summary>
    /// Maps product id to the party-specific rate, loaded by LoadPartyProductRates. Ids missing
    /// from the map read as 0 in PartyProductPrimaryRate.
    /// </summary>
    private Dictionary<int, decimal> _partyProductRates = new();
    /// <summary>
    /// Holds the selected party's discount data. It is cleared together with the rate map whenever
    /// no party is in effect or loading fails.
    /// </summary>
    private readonly WholesaleDiscountCatalog _discountCatalog = new();
    /// <summary>
    /// Levy lines fed into TransactionLevyFooterHelper.Recalculate. ResetForNewEntry zeroes their
    /// amounts but keeps the lines.
    /// </summary>
    private ObservableCollection<LevyLineViewModel> _levyLines = new();
    private List<LevyType> _levyTypes = new();
    /// <summary>
    /// Recent dispatch and transport texts loaded by LoadHeaderLookups. They are read through
    /// lambdas by the combo pick lists, so a later reload is picked up.
    /// </summary>
    private List<string> _dispatchHistory = new();
    private List<string> _transportHistory = new();
    /// <summary>
    /// Re-entry guard shared by the series, product, batch, party and salesman pickers. While one
    /// selection window is open the others return at once, and each picker resets the guard in a
    /// finally block.
    /// </summary>
    private bool _isHelpWindowOpen;
    /// <summary>
    /// The party's Discount1 and Discount2. They are passed into party-order lines and into the
    /// discount catalog, and are 0 when no party is selected or loading fails.
    /// </summary>
    private decimal _partyDiscount1;
    private decimal _partyDiscount2;
    private RateType _partyDefaultRateType;
    /// <summary>
    /// Grid columns that keyboard navigation and Enter handling step through. SetupItemsGrid and
    /// ApplyEntrySettings rebuild this list from the grid settings, and fall back to this same list
    /// when the rebuild returns nothing.
    /// </summary>
    private string[] _editableGridColumns = { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
    /// <summary>
    /// Starts true so nothing during construction and Loaded marks the entry dirty. Loaded clears
    /// it just before wiring dirty tracking, and restore, refresh and reset set it again for the
    /// duration of their writes.
    /// </summary>
    private bool _suppressDirtyTracking = true;
    private readonly TransactionEntryRecalcHelper _recalcHelper = new();
    private readonly TransactionFooterCalculator _footerCalculator;
    /// <summary>
    /// Last footer result and inter-state flag from RecalculateTotals. The bill summary and line
    /// snapshots read these instead of recomputing, so they reflect the most recent recalculation.
    /// </summary>
    private FooterCalculationResult? _lastFooterResult;
    private bool _lastIsInterState;

    /// <summary>
    /// The order the control was opened with, or null for a new entry. It stays fixed, while
    /// _currentDocumentId changes after saves.
    /// </summary>
    private readonly SalesOrder? _salesOrder;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly ISalesEntryDataBridge _salesEntryDataBridge;
    private bool _isEditMode;
    /// <summary>
    /// Id of the order on screen. It is 0 until the first save and the saved id afterwards, which
    /// routes later saves to UpdateSalesOrder. Print, preview and export skip the save prompt only
    /// when this is positive and the entry is clean.
    /// </summary>
    private int _currentDocumentId;
    /// <summary>
    /// Row remembered when focus leaves the grid and whenever FocusGridCell focuses a cell.
    /// ReturnToItemsGrid and DeleteCurrentRow use it when the grid has no usable current cell.
    /// </summary>
    private int _lastItemsGridRowIndex;
    private Dictionary<Key, UIElement>? _altFocusShortcuts;
    /// <summary>
    /// Prevents overlapping saves from the Save button, F10 and the save-before-action prompt.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set by tracked edits and restored drafts, and cleared after a save, reset or refresh. It
    /// drives the close prompt and the draft host's dirty check.
    /// </summary>
    private bool _entryDirty;
    /// <summary>
    /// Key under which the grid's column layout is saved and editable columns are rebuilt.
    /// </summary>
    private const string EntryGridSettingsKey = "SalesOrderEdit";
    private TransactionEntryLiveSettings? _liveSettings;
    private TransactionEntryInlineHistoryHost? _historyHost;
    private PartyProductOrderHost? _partyProductOrderHost;
    private TransactionShipToPanelHost? _shipToHost;
    private readonly System.Action? _onSaveCallback;
    private readonly System.Action? _onCloseCallback;
    /// <summary>
    /// Maps each header field key to its control; ApplyEntrySettings builds it, and several keys
    /// can point at one control.
    /// </summary>
    private Dictionary<string, FrameworkElement>? _headerFieldMap;
    private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
    /// <summary>
    /// Limits WireKeyboardNavigation to one run. Loaded can fire more than once, and the
    /// subscriptions it adds would otherwise stack.
    /// </summary>
    private bool _headerNavigationWired;
    private System.Collections.ObjectModel.ObservableCollection<SalesOrderItemViewModel> _itemViewModels;

    /// <summary>
    /// Construction order matters. Lookups load first, so the series list exists when
    /// BindOrderToControls selects the order's series and generates a number. SetupItemsGrid runs
    /// last and creates the row collection from the order's items. Services that are not passed in
    /// are resolved from App.Services.
    /// </summary>
    public SalesOrderEditControl(
        SalesOrder salesOrder,
        IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine,
        bool isEditMode = false,
        System.Action? onSaveCallback = null,
        System.Action? onCloseCallback = null)
    {
        InitializeComponent();
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SalesOrder");

        _salesOrder = salesOrder;
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        _documentSeriesService = App.Services.GetRequiredService<IDocumentSeriesService>();
        _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
        _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
        _isEditMode = isEditMode;
        // A null order gives id 0, which every later check treats as a new entry.
        _currentDocumentId = salesOrder?.Id ?? 0;
        _onSaveCallback = onSaveCallback;
        _onCloseCallback = onCloseCallback;

        LoadHeaderLookups();
        ApplyEntrySettings();

        BindOrderToControls();
        SetupItemsGrid();
    }

    /// <summary>
    /// Master and year contexts come from the database manager, and callers wrap them in using.
    /// CreateSelectionContext builds a separate master context for the selection windows.
    /// </summary>
    private MasterDbContext Master() => _databaseManager.GetMasterContext();
    private YearDbContext Year() => _databaseManager.GetActiveYearContext();
    private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();

    /// <summary>
    /// Returns the active year, or the first available year when none is marked active, or null
    /// when the list is empty.
    /// </summary>
    private FinancialYearInfo? GetActiveYearInfo()
    {
        var years = _databaseManager.GetAvailableYears();
        return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
    }

    /// <summary>
    /// Runs once the visual tree exists. The year database schema is upgraded first so later
    /// queries find current tables. Then come layout, theme and grid styling, followed by settings,
    /// navigation, shortcuts, side panels and ship-to visibility. Dirty tracking is enabled only
    /// after all of that, followed by draft support and initial focus.
    /// </summary>
    private void UserControl_Loaded(object? sender, RoutedEventArgs e)
    {
        using (var yearCtx = Year())
        {
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearCtx);
        }

        TransactionEntryResponsiveLayoutHelper.Wire(this);
        TransactionEntryResponsiveLayoutHelper.Apply(this);
        UiThemeApplicator.Apply(this);
        TransactionEntryUiHelper.ApplyHeaderLayout(this);
        ObtaVex.Services.TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
        ObtaVex.Services.TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
            ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%",
            "GST Amt", "MRP", "Margin%", "Amount"]);
        // Loaded can fire more than once, so the live-settings watcher is created only when none
        // exists. Unloaded disposes it and sets it back to null.
        if (_liveSettings == null)
        {
            _liveSettings = new TransactionEntryLiveSettings("SalesOrder", ApplyEntrySettings);
        }

        ApplyEntrySettings();
        WireKeyboardNavigation();
        BuildAltFocusShortcuts();
        // Remembers the grid row as focus leaves, so Alt shortcuts, F4 and delete can return to
        // the same row.
        ItemsGrid.LostKeyboardFocus += (_, _) =>
            TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
        WireHistoryPanel();
        WirePartyOrderPanel();
        EnsureShipToHost();
        _shipToHost?.ApplyVisibility();
        BringToFront();
        _suppressDirtyTracking = false;
        WireEntryDirtyTracking();
        InitDraftSupport();
        SetInitialFocus();
    }

    /// <summary>
    /// The suppression flag blocks only the dirty flag. The draft host is notified either way and
    /// checks _entryDirty through its own callback.
    /// </summary>
    private void MarkEntryDirty()
    {
        if (!_suppressDirtyTracking)
            _entryDirty = true;
        NotifyDraftChanged();
    }

    /// <summary>
    /// Hooks the header combos, text fields, editable combos and both collections to
    /// MarkEntryDirty. Each hook reads the suppression flag when a change happens, not when it was
    /// wired.
    /// </summary>
    private void WireEntryDirtyTracking()
    {
        TransactionEntryExitHelper.WireDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            new[] { PartyCombo, BillTypeCombo, SeriesCombo, SalesmanCombo },
            new[] { OrderDateText, DueDateText, OrderNoText, OrderNoText, OrderDateText, RemarksText });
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
    /// Asks the helper whether a close may go ahead given the dirty flag, and passes
    /// OnDraftDiscarded for when unsaved work is dropped. On acceptance the flag is cleared before
    /// the close callback runs and the MDI window closes.
    /// </summary>
    private void TryCloseEntry()
    {
        if (!TransactionEntryExitHelper.TryAcceptClose(
                _entryDirty,
                "Sales Order",
                Window.GetWindow(this),
                OnDraftDiscarded))
            return;
        _entryDirty = false;
        _onCloseCallback?.Invoke();
        CloseChildWindow();
    }

    /// <summary>
    /// Saves the column layout under EntryGridSettingsKey and disposes the side-panel hosts and the
    /// settings watcher. The draft host is disposed by the handler added in InitDraftSupport.
    /// </summary>
    private void UserControl_Unloaded(object? sender, RoutedEventArgs e)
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
    /// Disposes any previous host before creating a new one, so repeated Loaded events don't leave
    /// two. The host reads party, active product and row through callbacks, and
    /// ApplyHistoryRowToLine applies a picked history row. If a party is already chosen, the host
    /// is told at once so history shows without waiting for a party change.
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
            () => GetActiveLineProductId(),
            () => GetCurrentRowIndex(),
            ApplyHistoryRowToLine,
            EntryHistoryContext.SalesOrReturn,
            screenKey: "SalesOrder");
        if (PartyCombo.SelectedValue is int pid && pid > 0)
            _historyHost.OnPartyChanged();
    }

    /// <summary>
    /// Follows the same pattern as the history host: dispose, recreate with callbacks, and prime it
    /// when a party is already selected. Products picked from the panel arrive in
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
        if (PartyCombo.SelectedValue is int pid && pid > 0)
            _partyProductOrderHost.OnPartyChanged();
    }

    /// <summary>
    /// Uses the bound Party's Name first, then the trimmed combo text, and returns null when both
    /// are empty.
    /// </summary>
    private string? GetSelectedPartyName()
    {
        if (PartyCombo.SelectedItem is Party p)
            return p.Name;
        if (!string.IsNullOrWhiteSpace(PartyCombo.Text))
            return PartyCombo.Text.Trim();
        return null;
    }

    /// <summary>
    /// Returns the product ids of rows that have a product, duplicates included, so the order panel
    /// can tell which products are already entered.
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
    /// Picks a target row, fills it from the summary line, then tells the panel that items changed.
    /// Lines with a non-positive product id are ignored.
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
    /// Chooses where a panel product goes. It uses the current row if that row is empty, else the
    /// first empty row, else a newly appended row. Example: with rows [product, empty, product] and
    /// current row 0, the result is row 1. When every row has a product, a row is added and its
    /// index, the old Count, is returned.
    /// </summary>
    private int ResolveOrderTargetRowIndex()
    {
        if (_itemViewModels == null)
            return 0;

        var current = GetCurrentRowIndex();
        if (current >= 0 && current < _itemViewModels.Count && _itemViewModels[current].ProductId == 0)
            return current;

        for (var i = 0; i < _itemViewModels.Count; i++)
        {
            if (_itemViewModels[i].ProductId == 0)
                return i;
        }

        _itemViewModels.Add(new SalesOrderItemViewModel(_databaseManager));
        return _itemViewModels.Count - 1;
    }

    /// <summary>
    /// Pads the collection with blank rows until rowIndex exists. The party-order line is applied
    /// first, then the product's wholesale rates and discounts, so those later calls overwrite any
    /// Rate, Discount1 or Discount2 set by the line. Batch help then opens through the shared
    /// product-pick flow.
    /// </summary>
    private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
    {
        if (_itemViewModels == null)
            return;
        while (_itemViewModels.Count <= rowIndex)
            _itemViewModels.Add(new SalesOrderItemViewModel(_databaseManager));

        var item = _itemViewModels[rowIndex];
        item.ApplyPartyOrderLine(line, _partyDiscount1, _partyDiscount2);

        using var ctx = Master();
        var product = ctx.Products.AsNoTracking()
            .FirstOrDefault(p => p.Id == line.ProductId);
        // The batch is null because none is chosen yet. ShowBatchHelpForRow reapplies rates once a
        // batch is picked.
        ApplyWholesaleRates(item, product, batch: null);
        ApplyWholesaleDiscount(item, product);

        RefreshFooterSummary();
        UpdateSerialNumbers();
        SafeRefreshGrid();
        FocusGridCell(rowIndex, "Product");
        EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () =>
            ShowBatchHelpForRow(rowIndex));
    }

    private void WireAccountPostingPanel()
    {
        FooterReservedBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the index of the current cell's row. With no current cell it returns SelectedIndex,
    /// which is -1 when nothing is selected.
    /// </summary>
    private int GetCurrentRowIndex()
    {
        if (ItemsGrid.CurrentCell.Item != null)
            return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
        return ItemsGrid.SelectedIndex;
    }

    /// <summary>
    /// Falls back from the current cell to the selected row, then to the last row with a product.
    /// It returns null only when no row has a product.
    /// </summary>
    private int? GetActiveLineProductId()
    {
        if (ItemsGrid.CurrentCell.Item is SalesOrderItemViewModel { ProductId: > 0 } current)
            return current.ProductId;
        if (ItemsGrid.SelectedItem is SalesOrderItemViewModel { ProductId: > 0 } selected)
            return selected.ProductId;
        return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
    }

    /// <summary>
    /// Copies a history row into the current line, taking the batch only when it is non-blank and
    /// the rate only when it is positive. An invalid current row, or a row without a product, is
    /// left alone. Focus then moves to Qty.
    /// </summary>
    private void ApplyHistoryRowToLine(PartyItemHistory row)
    {
        var rowIndex = ItemsGrid.CurrentCell.Item != null
            ? ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item)
            : ItemsGrid.SelectedIndex;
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
    /// Raises the hosting MDI child window above its siblings, so the most recently opened window
    /// sits on top.
    /// </summary>
    private void BringToFront()
    {
        // Starts from the logical Parent and walks up the visual tree, stopping at the first
        // MDIChildWindow that sits on a Canvas.
        var parent = Parent;
        while (parent != null)
        {
            if (parent is MDIChildWindow mdiChild && mdiChild.Parent is Canvas)
            {
                mdiChild.BringToFront();
                mdiChild.Focus();
                break;
            }
            parent = VisualTreeHelper.GetParent(parent);
        }
    }

    #region Header Lookups

    /// <summary>
    /// Loads the active sales-order series sorted by prefix, the recent dispatch and transport
    /// texts, and lazy-loading setup for the party and salesman combos. With one or more series the
    /// first is selected, and with exactly one the order number is generated here. Any exception is
    /// caught and ignored, so the screen keeps whatever was set before it.
    /// </summary>
    private void LoadHeaderLookups()
    {
        try
        {
            _salesEntryDataBridge.EnsureActiveYearSalesOperationalData();
            var series = Year().DocumentSeries.AsNoTracking()
                .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesOrder)
                .OrderBy(s => s.Prefix).ToList();
            SeriesCombo.ItemsSource = series;
            SeriesCombo.DisplayMemberPath = "Prefix";
            SeriesCombo.SelectedValuePath = "Id";
            ApplySeriesNavigationRules(series);
            if (series.Count >= 1)
            {
                SeriesCombo.SelectedItem = series[0];
                if (series.Count == 1)
                    GenerateOrderNumber();
            }

            using (var yearCtx = Year())
            {
                // Both history lists read values from orders sorted by descending id that have a
                // non-empty value, passing scan 300 and keep 50 to LatestDistinct.
                _dispatchHistory = RecentDocumentText.LatestDistinct(
                    yearCtx.SalesOrders.AsNoTracking()
                        .Where(x => x.DispatchThrough != null && x.DispatchThrough != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.DispatchThrough),
                    scan: 300,
                    keep: 50);

                _transportHistory = RecentDocumentText.LatestDistinct(
                    yearCtx.SalesOrders.AsNoTracking()
                        .Where(x => x.Transport != null && x.Transport != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.Transport),
                    scan: 300,
                    keep: 50);
            }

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
    /// With one series or none, the combo leaves the tab order. Otherwise it is a tab stop only
    /// when its setting is both visible and marked TabStop. With no Series setting at all, the
    /// current value stays.
    /// </summary>
    private void ApplySeriesNavigationRules(IReadOnlyList<DocumentSeries> seriesList)
    {
        var settings = TransactionEntrySettingsService.GetSettings("SalesOrder");
        var seriesSetting = settings.HeaderFields.FirstOrDefault(f => f.Key == "Series");
        if (seriesList.Count <= 1)
        {
            SeriesCombo.IsTabStop = false;
            return;
        }

        if (seriesSetting != null)
            SeriesCombo.IsTabStop = seriesSetting.IsVisible && seriesSetting.TabStop;
    }

    /// <summary>
    /// Reapplies the screen settings: header visibility, tab order, levy grid columns, summary
    /// panel visibility, editable grid columns and series tab rules. A header key missing from the
    /// settings counts as visible. It runs in the constructor, on Loaded and through the
    /// live-settings callback, so every step sets its state from scratch.
    /// </summary>
    private void ApplyEntrySettings()
    {
        var settings = TransactionEntrySettingsService.GetSettings("SalesOrder");
        bool ShowHeader(string key) =>
            settings.HeaderFields.FirstOrDefault(f => f.Key == key)?.IsVisible ?? true;

        SetHeaderFieldVisible(
            SeriesLabel,
            SeriesCombo,
            ShowHeader("Series"));
        // The order number is always shown, whatever the settings say.
        SetHeaderFieldVisible(
            OrderNoLabel,
            OrderNoText,
            true);
        TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, OrderDateText, ShowHeader("Date"));

        var showParty = ShowHeader("Party");
        PartyCombo.Visibility = showParty ? Visibility.Visible : Visibility.Collapsed;
        PartyBlockBorder.Visibility = showParty ? Visibility.Visible : Visibility.Collapsed;

        SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, ShowHeader("BillType"));
        SetHeaderFieldVisible(DueDateLabel, DueDateText, ShowHeader("DueDate"));
        // The reference block shows when either bill type or due date is visible.
        RefsBlockBorder.Visibility = ShowHeader("BillType") || ShowHeader("DueDate")
            ? Visibility.Visible
            : Visibility.Collapsed;
        // The order-reference fields are always hidden on this screen.
        OrderLabel.Visibility = Visibility.Collapsed;
        OrderPanel.Visibility = Visibility.Collapsed;

        var showDispatch = ShowHeader("DispatchThrough");
        SetHeaderFieldVisible(DispatchThroughLabel, DispatchThroughCombo, showDispatch);
        var showTransport = ShowHeader("Transport");
        SetHeaderFieldVisible(TransportLabel, TransportCombo, showTransport);
        var showSalesman = ShowHeader("Salesman");
        SetHeaderFieldVisible(SalesmanLabel, SalesmanCombo, showSalesman);
        if (!ShowHeader("Remarks"))
        {
            RemarksLabel.Visibility = Visibility.Collapsed;
            RemarksPanel.Visibility = Visibility.Collapsed;
        }
        // The salesman panel holds dispatch, transport and salesman, so it shows when any one of
        // them is visible.
        SalesmanPanel.Visibility = showDispatch || showTransport || showSalesman
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Keys match case-insensitively. Alternate keys (InvoiceNo and OrderNo, Date and
        // OrderDate) map to the same control, so settings written with either key find it.
        // Repeated index entries in this initializer just reassign the same value.
        var headerMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Series"] = SeriesCombo,
            ["InvoiceNo"] = OrderNoText,
            ["Date"] = OrderDateText,
            ["Party"] = PartyCombo,
            ["BillType"] = BillTypeCombo,
            ["DueDate"] = DueDateText,
            ["OrderNo"] = OrderNoText,
            ["OrderDate"] = OrderDateText,
            ["DispatchThrough"] = DispatchThroughCombo,
            ["Transport"] = TransportCombo,
            ["Salesman"] = SalesmanCombo,
            ["OrderNo"] = OrderNoText,
            ["OrderDate"] = OrderDateText,
            ["Remarks"] = RemarksText
        };
        TransactionEntryUiHelper.ApplyTabIndex(headerMap, settings.HeaderFields);
        _headerFieldMap = headerMap;
        _headerFieldSettings = settings.HeaderFields;
        ObtaVex.Services.TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
        var showSummary = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel")?.IsVisible ?? true;
        SummaryPanelBorder.Visibility = showSummary ? Visibility.Visible : Visibility.Collapsed;
        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
            ItemsGrid, "SalesOrder", EntryGridSettingsKey);
        if (_editableGridColumns.Length == 0)
            _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

        // Series rules are reapplied only once the series list is bound as a List. Before that,
        // the cast yields null.
        var seriesSource = SeriesCombo.ItemsSource as List<DocumentSeries>;
        if (seriesSource != null)
            ApplySeriesNavigationRules(seriesSource);
    }

    private void SetupLevyFooter()
    {
        _levyLines.Clear();
        _levyTypes.Clear();
    }

    private void FilterLevyLinesBySettings()
    {
        var screenKey = "SalesOrder";
        var footerSettings = TransactionEntrySettingsService.GetSettings(screenKey);
        var hiddenLevyCodes = footerSettings.FooterFields
            .Where(f => !f.IsVisible && f.Key != "LevyGrid")
            .Select(f => f.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var defaultVisibleCodes = TransactionEntryLevyDefaults.GetDefaultVisibleLevyCodes(screenKey);
        for (var i = _levyLines.Count - 1; i >= 0; i--)
        {
            var code = _levyLines[i].LevyCode;
            if (hiddenLevyCodes.Contains(code) ||
                !defaultVisibleCodes.Contains(code))
                _levyLines.RemoveAt(i);
        }

    }

    /// <summary>
    /// Hands levy editing to the shared helper, along with the levy types it needs for the editor.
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
        LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, () => EditToolbar.FocusSave());
    }

    /// <summary>
    /// Only committed edits trigger a recalculation. It is posted at Background priority so it runs
    /// after the edited value has reached the levy line.
    /// </summary>
    private void LevyLinesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.EditAction != DataGridEditAction.Commit)
            return;

        Dispatcher.BeginInvoke(new Action(() => RecalculateTotals()), DispatcherPriority.Background);
    }

    /// <summary>
    /// The levy grid can take focus only when it is visible, enabled, a tab stop and holds at least
    /// one line.
    /// </summary>
    private bool IsLevyGridFocusable()
    {
        return LevyLinesGrid.Visibility == Visibility.Visible
            && LevyLinesGrid.IsEnabled
            && LevyLinesGrid.IsTabStop
            && _levyLines.Count > 0;
    }

    /// <summary>
    /// Posted at Input priority so the focus change runs after the current key handling. The levy
    /// grid gets focus when it can and its first amount cell accepts it; otherwise focus goes to
    /// Save.
    /// </summary>
    private void FocusAfterItemsGrid()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                return;

            EditToolbar.FocusSave();
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Created only once. It reads the selected party through a callback and marks the entry dirty
    /// when its fields change.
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
    /// Fills the header from the order, or from a blank SalesOrder for a new entry. A new entry
    /// gets a generated number and a date clamped to the financial year, while edit mode shows the
    /// stored number and date. Party and salesman are looked up by id for their names. The footer
    /// shows the stored totals until RecalculateTotals replaces them.
    /// </summary>
    private void BindOrderToControls()
    {
        var order = _salesOrder ?? new SalesOrder();

        if (_isEditMode)
        {
            OrderNoText.Text = order.OrderNo;
        }
        else
        {
            GenerateOrderNumber();
        }

        // In edit mode, an unset (default) stored date also takes the new-entry date path.
        if (_isEditMode && order.OrderDate != default)
            OrderDateText.Text = DateEntryService.ToDisplayString(order.OrderDate);
        else
        {
            // The default date is today, unless today is after March 31 of the active year's
            // EndYear; then that March 31 is used. With no year info, today is used.
            var today = DateTime.Today;
            var fyInfo = GetActiveYearInfo();
            var defaultDate = fyInfo != null ? new DateTime(fyInfo.EndYear, 3, 31) : today;
            OrderDateText.Text = DateEntryService.ToDisplayString(today <= defaultDate ? today : defaultDate);
        }

        if (order.PartyId > 0)
        {
            using (var ctx = Master())
            {
                var party = ctx.Parties.AsNoTracking()
                    .Where(p => p.Id == order.PartyId)
                    .Select(p => new { p.Id, p.Name })
                    .FirstOrDefault();
                if (party != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
            }
        }
        else
        {
            PartyCombo.ItemsSource = null;
            PartyCombo.SelectedValue = null;
            PartyCombo.Text = string.Empty;
        }
        // A BillType of 0 means unset and defaults to Credit.
        BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
        BillTypeCombo.SelectedItem = order.BillType == 0
            ? BillType.Credit
            : order.BillType;

        if (order.SalesmanId.HasValue && order.SalesmanId.GetValueOrDefault() > 0)
        {
            using (var ctx = Master())
            {
                var salesman = ctx.Salesmen.AsNoTracking()
                    .Where(s => s.Id == order.SalesmanId)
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
        DispatchThroughCombo.Text = order.DispatchThrough ?? "";
        TransportCombo.Text = order.Transport ?? "";
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, order.DocumentSeriesId, _isEditMode);
        // A new entry that still has no series after the order's series is applied falls back to
        // the first listed series.
        if (!_isEditMode && SeriesCombo.SelectedValue == null &&
            SeriesCombo.ItemsSource is System.Collections.IList list && list.Count > 0)
        {
            SeriesCombo.SelectedItem = list[0];
        }
        RemarksText.Text = order.Remarks ?? "";
        EnsureShipToHost();
        // Edit mode loads ship-to details from the order, while a new entry only applies panel
        // visibility.
        if (_isEditMode)
            _shipToHost?.LoadFromHeader(order);
        else
            _shipToHost?.ApplyVisibility();

        // Taxable shows SubTotal here. RecalculateTotals later replaces all of these with computed
        // values.
        SubTotalText.Text = order.SubTotal.ToString("N2");
        TotalDiscountText.Text = order.Discount.ToString("N2");
        TaxableText.Text = order.SubTotal.ToString("N2");
        GstText.Text = order.GSTAmount.ToString("N2");
        NetTotalText.Text = order.NetTotal.ToString("N0");
        HeaderNetTotalText.Text = order.NetTotal > 0 ? order.NetTotal.ToString("N0") : "0";
        UpdatePartyInfoDisplay();
    }

    private void SetInitialFocus()
    {
        TransactionEntryInitialFocusHelper.FocusHeader(
            this,
            GetVisibleHeaderFields,
            TryShowSeriesHelpForInitialFocus);
    }

    /// <summary>
    /// Opens series help at start only for a new entry with more than one series. Returning false
    /// lets the focus helper focus the header as usual.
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

    private async Task ValidatePartyCreditOnSelectionAsync(int partyId)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Shows the selected party's address, city, GSTIN, drug licence and balance, and loads its
    /// discounts, default rate type and product rates. No party, a party missing from master, or
    /// any exception resets the discounts to 0, uses the system default rate type and clears the
    /// product rates. Example: with an address and a GSTIN the text reads "address | GSTIN: … |
    /// Bal: …", and with no parts it is just the balance.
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

            using (var ctx = Master())
            {
                var party = ctx.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                if (party == null)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                // Address row: Address + City | GSTIN | DL No
                var addressParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1))
                    addressParts.Add(party.AddressLine1);
                if (party.City != null)
                    addressParts.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN))
                    addressParts.Add("GSTIN: " + party.GSTIN);
                if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber))
                    addressParts.Add("DL: " + party.DrugLicenseNumber);

                var balance = "Bal: " + MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance);

                if (addressParts.Count > 0)
                {
                    PartyInfoText.Text = string.Join(" | ", addressParts) + " | " + balance;
                }
                else
                {
                    PartyInfoText.Text = balance;
                }
                PartyBalanceText.Text = string.Empty;
                _partyDiscount1 = party.Discount1;
                _partyDiscount2 = party.Discount2;
                _partyDefaultRateType = party.DefaultRateType;
                LoadPartyProductRates(party.Id);
            }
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
    /// Parses the configured default rate type. If the service can't be resolved or parsing throws,
    /// SaleRate1 is returned.
    /// </summary>
    private RateType ResolveSystemDefaultRateType()
    {
        try
        {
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
        _partyProductRates = new Dictionary<int, decimal>();
        _discountCatalog.Clear();
    }

    /// <summary>
    /// Loads per-product party rates and the discount catalog from one context. A non-positive id,
    /// or any failure, clears both.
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
    /// Returns 0 for a non-positive id or for a product with no party rate.
    /// </summary>
    private decimal PartyProductPrimaryRate(int productId)
    {
        if (productId <= 0)
            return 0;
        return _partyProductRates.TryGetValue(productId, out var rate) ? rate : 0;
    }

    /// <summary>
    /// Resolves the billed rate and standard PTR from the party rate, rate type, product, batch and
    /// conversion factor. Rate is overwritten only when the billed rate is positive, so a typed
    /// rate survives a zero result. SaleRate1 and the standard PTR are always overwritten.
    /// </summary>
    private void ApplyWholesaleRates(SalesOrderItemViewModel item, Product? product, StockBatch? batch)
    {
        var resolved = PartySalesRateResolver.ResolveWholesaleLine(
            PartyProductPrimaryRate(item.ProductId),
            _partyDefaultRateType,
            product,
            batch,
            item.ConversionFactor);

        if (resolved.BilledRate > 0)
            item.Rate = resolved.BilledRate;

        item.SaleRate1 = resolved.StandardPtr;
        item.SetStandardPtr(resolved.StandardPtr);
    }

    /// <summary>
    /// Sets Discount1 and Discount2 from the catalog, using the party discounts as input. It calls
    /// ForProduct when it has the product entity and looks up by id otherwise. Rows without a
    /// product are skipped.
    /// </summary>
    private void ApplyWholesaleDiscount(SalesOrderItemViewModel item, Product? product)
    {
        if (item.ProductId <= 0)
            return;

        using var ctx = Master();
        var pair = product == null
            ? _discountCatalog.ForProductId(ctx, item.ProductId, _partyDiscount1, _partyDiscount2)
            : _discountCatalog.ForProduct(ctx, product, _partyDiscount1, _partyDiscount2);
        item.Discount1 = pair.Disc1;
        item.Discount2 = pair.Disc2;
    }

    /// <summary>
    /// A party missing from master leaves the bill type as it is.
    /// </summary>
    private void ApplyPartyDefaultBillType(int partyId)
    {
        using var ctx = Master();
        var party = ctx.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
        if (party != null)
            BillTypeCombo.SelectedItem = party.DefaultBillType;
    }

    private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
    {
        var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        label.Visibility = visibility;
        field.Visibility = visibility;
    }

    /// <summary>
    /// After a party change, reapplies catalog discounts to every row that has a product and zeroes
    /// Discount3 and Discount4 on NoDiscount lines. Totals are then recomputed once.
    /// </summary>
    private void ApplyPartyDiscountsToLines()
    {
        if (_itemViewModels == null)
            return;

        foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
        {
            ApplyWholesaleDiscount(item, product: null);
            if (item.NoDiscount)
            {
                item.Discount3 = 0;
                item.Discount4 = 0;
            }
        }

        RecalculateTotals();
    }

    /// <summary>
    /// Line scope is shown only when the grid has keyboard focus and the current cell's row, or
    /// else the selected row, has a product. Otherwise the bill-wide summary is shown.
    /// </summary>
    private void RefreshFooterSummary()
    {
        SalesOrderItemViewModel? selected = null;
        if (ItemsGrid.IsKeyboardFocusWithin)
        {
            if (ItemsGrid.CurrentCell.Item is SalesOrderItemViewModel current &&
                current.ProductId > 0)
            {
                selected = current;
            }
            else if (ItemsGrid.SelectedItem is SalesOrderItemViewModel sel && sel.ProductId > 0)
            {
                selected = sel;
            }
        }

        if (selected != null)
            ApplyLineFooterSummary(selected);
        else
            ApplyBillFooterSummary();
    }

    /// <summary>
    /// Builds a per-line snapshot from the discounts, GST, margin, company and the cached
    /// inter-state flag. It adds purchase-rate and closing-stock details for the batch, and scheme
    /// text when the received scheme yields any. The same snapshot fills both the context bar and
    /// the summary panel.
    /// </summary>
    private void ApplyLineFooterSummary(SalesOrderItemViewModel item)
    {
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
        var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
            _databaseManager,
            item.ProductId,
            item.BatchNo,
            item.NetPurchaseRate,
            item.NetPurchaseRate,
            0m,
            0m);
        TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);
        var schemeText = item.ProductId > 0
            ? SalesSchemeApplicationService.BuildLineContextSchemeText(
                SalesSchemeApplicationService.ResolveReceivedScheme(_databaseManager, item.ProductId, item.BatchNo),
                SalesSchemeApplicationService.GetBatchClosingFreeQty(_databaseManager, item.ProductId, item.BatchNo))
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
            item.ProductName,
            item.Pack,
            schemeText,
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

    /// <summary>
    /// Before the first RecalculateTotals, or without rows, an empty bill-scope snapshot is shown.
    /// After that, rows with a product plus the cached footer's other-charges GST and inter-state
    /// flag build the snapshot.
    /// </summary>
    private void ApplyBillFooterSummary()
    {
        EntryLineSummarySnapshot snapshot;
        if (_itemViewModels == null || _lastFooterResult == null)
        {
            snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
        }
        else
        {
            snapshot = TransactionEntrySummaryHelper.ForSalesBill(
                _itemViewModels.Where(i => i.ProductId > 0).Select(i =>
                    (i.Qty, i.Rate, i.NetPurchaseRate, i.Discount1, i.Discount2, i.Discount4, i.Discount3,
                        i.Discount, i.GSTAmount)),
                _lastFooterResult.OtherChargesGst,
                _lastIsInterState);
        }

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
    /// With one active series or none, no window opens: a single series is selected and focus goes
    /// to the first header field. Otherwise a picker opens. A pick selects that series, a cancel
    /// falls back to the first series, and both regenerate the number. An exception moves focus to
    /// the first header field, and the guard is always released.
    /// </summary>
    private void ShowSeriesHelp()
    {
        if (_isHelpWindowOpen)
            return;
        _isHelpWindowOpen = true;
        try
        {
            var seriesList = Year().DocumentSeries.AsNoTracking()
                .Where(s => s.IsActive && s.DocumentType == DocumentType.SalesOrder)
                .OrderBy(s => s.Prefix).ToList();
            if (seriesList.Count <= 1)
            {
                if (seriesList.Count == 1)
                    SeriesCombo.SelectedItem = seriesList[0];
                FocusFirstHeaderField();
                return;
            }

            var columns = new List<ColumnDefinition>
            {
                new() { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new DataGridLength(100) },
                new() { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new DataGridLength(80) },
                new() { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new DataGridLength(80) },
                new() { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new DataGridLength(80) }
            };

            var themeService = new ThemeService();
            using (var ctx = CreateSelectionContext())
            {
                var selectionService = new MasterSelectionService(ctx, themeService);
                var selected = selectionService.ShowSelectionWindow(
                    "Select Series", seriesList, columns) as DocumentSeries;

                if (selected != null)
                {
                    SeriesCombo.SelectedValue = selected.Id;
                    GenerateOrderNumber();
                    FocusFirstHeaderField();
                }
                else
                {
                    if (seriesList.Count > 0)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];
                        GenerateOrderNumber();
                    }
                    FocusFirstHeaderField();
                }
            }
        }
        catch (Exception)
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
        if (DateEntryService.TryParseOptional(textBox.Text, out var value, out var formatted))
        {
            if (value.HasValue)
                textBox.Text = formatted;
            return value;
        }

        return null;
    }
    #endregion

    #region ItemsGrid

    /// <summary>
    /// Creates the row collection from the opened order's items, numbered from 1, or an empty one
    /// for a new entry. It then binds the collection, rebuilds the editable columns and hooks
    /// recalculation. Grid focus and selection events refresh the footer summary and the history
    /// panel.
    /// </summary>
    private void SetupItemsGrid()
    {
        if (_salesOrder == null)
        {
            _itemViewModels = new System.Collections.ObjectModel.ObservableCollection<SalesOrderItemViewModel>();
        }
        else
        {
            _itemViewModels = new System.Collections.ObjectModel.ObservableCollection<SalesOrderItemViewModel>(
                (_salesOrder.Items ?? new List<SalesOrderItem>()).Select((item, idx) =>
                    new SalesOrderItemViewModel(item, _databaseManager) { SerialNo = idx + 1 }));
        }

        ItemsGrid.ItemsSource = _itemViewModels;
        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
            ItemsGrid, "SalesOrder", EntryGridSettingsKey);
        if (_editableGridColumns.Length == 0)
            _editableGridColumns = new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };

        // Every add, remove or reset recomputes totals and renumbers the rows. Only added rows get
        // a new property handler here.
        _itemViewModels.CollectionChanged += (s, e) =>
        {
            RecalculateTotals();
            UpdateSerialNumbers();
            if (e.NewItems != null)
            {
                foreach (SalesOrderItemViewModel item in e.NewItems)
                {
                    item.PropertyChanged += (s2, e2) => { RecalculateTotals(); };
                }
            }
        };

        foreach (var item in _itemViewModels)
        {
            item.PropertyChanged += (s, e) => { RecalculateTotals(); };
        }

        // Update footer summary when cell or selection changes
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
        // The refresh after losing focus is posted at Background, so it sees where focus ended up
        // rather than the grid mid-transition.
        ItemsGrid.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(
            new Action(RefreshFooterSummary),
            DispatcherPriority.Background);

        RecalculateTotals();
    }

    /// <summary>
    /// SerialNo is always the index plus 1, so removing a row renumbers the rows after it. Example:
    /// deleting the 2nd of 4 rows leaves numbers 1, 2, 3. The count shown here includes blank rows,
    /// whereas RecalculateTotals counts only rows with a product.
    /// </summary>
    private void UpdateSerialNumbers()
    {
        if (_itemViewModels == null) return;
        for (int i = 0; i < _itemViewModels.Count; i++)
        {
            _itemViewModels[i].SerialNo = i + 1;
        }
        ItemCountText.Text = $"Items: {_itemViewModels.Count}";
    }

    /// <summary>
    /// Alt+P, D, M, G and L always exist. Alt+S is added only with more than one series, Alt+U when
    /// the due date is visible, and Alt+N when the salesman panel is visible. The map is rebuilt on
    /// each Loaded, so visibility changes show up only after the next Loaded.
    /// </summary>
    private void BuildAltFocusShortcuts()
    {
        _altFocusShortcuts = new Dictionary<Key, UIElement>
        {
            [Key.P] = PartyCombo,
            [Key.D] = OrderDateText,
            [Key.M] = RemarksText,
            [Key.G] = ItemsGrid,
            [Key.L] = LevyLinesGrid
        };
        if (SeriesCombo.ItemsSource is IList { Count: > 1 })
            _altFocusShortcuts[Key.S] = SeriesCombo;
        if (DueDateText.Visibility == Visibility.Visible)
            _altFocusShortcuts[Key.U] = DueDateText;
        if (SalesmanPanel.Visibility == Visibility.Visible)
            _altFocusShortcuts[Key.N] = SalesmanCombo;
    }

    /// <summary>
    /// Adds a row if the grid is empty, then resolves a row from the grid or the remembered index
    /// and clamps it into range before activating it. Example: a remembered index of 7 with 3 rows
    /// becomes 2.
    /// </summary>
    private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
    {
        if (_itemViewModels == null)
            return;
        if (_itemViewModels.Count == 0)
            AddNewItemRow();

        var rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
            ItemsGrid,
            _lastItemsGridRowIndex,
            _itemViewModels.Count - 1);
        if (rowIndex < 0)
            rowIndex = 0;
        if (rowIndex >= _itemViewModels.Count)
            rowIndex = _itemViewModels.Count - 1;
        _lastItemsGridRowIndex = rowIndex;

        ActivateItemRow(rowIndex, openHelpsForNewLine, columnHeader);
    }

    /// <summary>
    /// On an empty row it opens product help when asked and otherwise focuses Product. A row with a
    /// product focuses the requested column. Out-of-range rows are ignored.
    /// </summary>
    private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
    {
        if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
            return;

        var selectedItem = _itemViewModels[row];
        if (selectedItem.ProductId == 0)
        {
            if (openHelps)
                ShowProductHelpForRow(row);
            else
                FocusGridCell(row, "Product");
            return;
        }

        FocusGridCell(row, columnHeader);
    }

    /// <summary>
    /// Posted at Background so a row that was just added exists in the grid before it is activated.
    /// The helper picks the preferred row from product, qty and free values, and product help opens
    /// on it when it is empty.
    /// </summary>
    private void MoveToItemsGrid()
    {
        if (_itemViewModels == null)
            return;
        if (_itemViewModels.Count == 0)
            AddNewItemRow();

        Dispatcher.BeginInvoke(() =>
        {
            var rowIndex = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                _itemViewModels,
                vm => vm.ProductId,
                vm => vm.Qty,
                vm => vm.FreeQty);
            _lastItemsGridRowIndex = rowIndex;
            ActivateItemRow(rowIndex, openHelps: true, columnHeader: "Product");
        }, DispatcherPriority.Background);
    }

    private void FocusFirstHeaderField()
    {
        TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
    }

    /// <summary>
    /// The footer area covers the levy grid, summary panel, net total and toolbar.
    /// </summary>
    private bool IsFocusInFooterArea()
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        return TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
            focused,
            LevyLinesGrid,
            SummaryPanelBorder,
            NetTotalText,
            null,
            EditToolbar);
    }

    /// <summary>
    /// The header area means the visible header fields, and it is checked only after the grid and
    /// footer tests fail.
    /// </summary>
    private bool IsFocusInHeaderArea()
    {
        if (IsFocusInItemsGrid() || IsFocusInFooterArea())
            return false;

        foreach (var field in GetVisibleHeaderFields())
        {
            if (ReferenceEquals(Keyboard.FocusedElement, field)
                || TransactionEntryFocusShortcuts.IsFocusWithin(Keyboard.FocusedElement as DependencyObject, field))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adds F1 help to each distinct header control, header tab navigation with help actions and a
    /// jump to the grid, date input, auto-help and pick lists for the visible combos, and the party
    /// and date handlers. The dispatch, transport and salesman attachments depend on visibility at
    /// the moment this runs.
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
            [SalesmanCombo] = ShowSalesmanHelp,
            [SeriesCombo] = ShowSeriesHelp
        };
        foreach (var element in _headerFieldMap.Values.Distinct())
        {
            element.PreviewKeyDown += (_, args) =>
            {
                if (args.Key == Key.F1)
                {
                    args.Handled = true;
                    OpenHelpForFocusedField(element);
                }
            };
        }
        TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
            _headerFieldMap,
            GetVisibleHeaderFields,
            helpActions,
            MoveToItemsGrid);

        TransactionFieldInputHelper.AttachDateField(OrderDateText);
        TransactionFieldInputHelper.AttachDateField(DueDateText);
        TransactionFieldInputHelper.AttachDateField(OrderDateText);

        AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(), () => PartyCombo.SelectedValue as int?);
        if (DispatchThroughCombo.Visibility == Visibility.Visible)
            ComboSelfHelpService.Attach(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
        if (TransportCombo.Visibility == Visibility.Visible)
            ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
        if (SalesmanPanel.Visibility == Visibility.Visible)
            AutoHelpService.AttachAutoHelp(SalesmanCombo, () => ShowSalesmanHelp(), () => SalesmanCombo.SelectedValue as int?);

        // Order matters here. UpdatePartyInfoDisplay runs first because it reloads the party
        // discounts and catalog that ApplyPartyDiscountsToLines then writes into the rows. Due
        // date and bill type are updated only when the value is an int, and then both side panels
        // are told the party changed.
        PartyCombo.SelectionChanged += async (s, ev) =>
        {
            UpdatePartyInfoDisplay();
            ApplyPartyDiscountsToLines();
            if (PartyCombo.SelectedValue is int partyId)
            {
                TransactionEntryUiHelper.UpdateDueDateFromParty(OrderDateText, DueDateText, partyId, Master);
                ApplyPartyDefaultBillType(partyId);
                await ValidatePartyCreditOnSelectionAsync(partyId);
            }

            _historyHost?.OnPartyChanged();
            _partyProductOrderHost?.OnPartyChanged();
        };

        // Update DueDate when OrderDate changes (if a party is already selected)
        OrderDateText.LostFocus += (s, ev) =>
        {
            // Recomputes the due date from the order date and the selected party whenever the date
            // field loses focus.
            if (PartyCombo.SelectedValue is int partyId)
            {
                TransactionEntryUiHelper.UpdateDueDateFromParty(OrderDateText, DueDateText, partyId, Master);
            }
        };
    }

    /// <summary>
    /// Returns an empty array until ApplyEntrySettings has set the map and settings. Otherwise the
    /// helper orders the fields by settings, using AcceptMultiSeriesOnly as its filter.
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

    private static bool CanMoveHeaderFieldBackward(object? sender)
    {
        if (sender is TextBox tb)
            return tb.SelectionStart == 0 && tb.SelectionLength == 0;
        if (sender is ComboBox { IsEditable: true } cb)
        {
            var editableTb = FindEditableComboTextBox(cb);
            if (editableTb != null)
                return editableTb.SelectionStart == 0 && editableTb.SelectionLength == 0;
        }
        return true;
    }

    private static bool CanMoveHeaderFieldForward(object? sender)
    {
        if (sender is TextBox tb)
            return tb.SelectionStart == tb.Text.Length && tb.SelectionLength == 0;
        if (sender is ComboBox { IsEditable: true } cb)
        {
            var editableTb = FindEditableComboTextBox(cb);
            if (editableTb != null)
                return editableTb.SelectionStart == editableTb.Text.Length && editableTb.SelectionLength == 0;
        }
        return true;
    }

    private static TextBox? FindEditableComboTextBox(ComboBox comboBox)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(comboBox); i++)
        {
            var child = VisualTreeHelper.GetChild(comboBox, i);
            if (child is TextBox directTb)
                return directTb;
            if (FindEditableComboTextBoxChild<TextBox>(child) is { } childTb)
                return childTb;
        }
        return null;
    }

    private static T? FindEditableComboTextBoxChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
                return match;
            if (FindEditableComboTextBoxChild<T>(child) is { } nested)
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Commits any pending row and cell edit before refreshing, so values that were typed but not
    /// yet committed reach the view models. Failures in either step are ignored.
    /// </summary>
    private void SafeRefreshGrid()
    {
        try
        {
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        }
        catch { }
        try
        {
            ItemsGrid.Items.Refresh();
        }
        catch { }
    }

    /// <summary>
    /// Focuses the cell and records its row as the remembered row index.
    /// </summary>
    private void FocusGridCell(int rowIndex, string columnHeader)
    {
        TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnHeader,
            row => _lastItemsGridRowIndex = row);
    }

    /// <summary>
    /// Walks up the visual tree from the focused element, so F1 pressed inside a combo's inner text
    /// box still finds the owning combo. Dispatch and transport open their recent-text pick lists,
    /// and any other control does nothing.
    /// </summary>
    private void OpenHelpForFocusedField(UIElement? focused)
    {
        DependencyObject? visual = focused;
        while (visual != null)
        {
            if (ReferenceEquals(visual, PartyCombo))
            {
                ShowPartyHelp();
                return;
            }
            if (ReferenceEquals(visual, SalesmanCombo)) { ShowSalesmanHelp(); return; }
            if (ReferenceEquals(visual, SeriesCombo)) { ShowSeriesHelp(); return; }
            if (ReferenceEquals(visual, DispatchThroughCombo))
            {
                ComboSelfHelpService.ShowPickList(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
                return;
            }
            if (ReferenceEquals(visual, TransportCombo))
            {
                ComboSelfHelpService.ShowPickList(TransportCombo, () => _transportHistory, "Select Transport");
                return;
            }
            visual = VisualTreeHelper.GetParent(visual);
        }
    }

    #endregion

    #region ItemsGrid HELP & KEY HANDLING

    /// <summary>
    /// Handlers run in priority order. Free-column scheme keys come first, then the shared
    /// navigation helper, whose callback focuses the last visible header field, then Enter,
    /// F1/F4/F5, Ctrl+D, Insert and Escape. An earlier handler that claims the key ends processing.
    /// </summary>
    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (ItemsGrid.CurrentCell.Item is SalesOrderItemViewModel schemeRow &&
            SalesSchemeGridHelper.TryHandleFreeColumnKey(
                e,
                ItemsGrid,
                schemeRow,
                _databaseManager,
                IsAutoFullSchemeEnabled(),
                Window.GetWindow(this),
                null,
                allowClaimPrompt: true))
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
                    var visible = GetVisibleHeaderFields();
                    if (visible.Length > 0)
                        visible[^1].Focus();
                }))
        {
            return;
        }

        if (e.Key == Key.Return)
        {
            e.Handled = true;
            HandleGridEnterKey();
        }
        else if (e.Key is Key.F1 or Key.F4 or Key.F5)
        {
            // With no current row, function keys act on the last row. Example: 5 rows and no
            // current row gives index 4.
            var rowIdx = GetCurrentRowIndex();
            if (rowIdx < 0)
                rowIdx = (_itemViewModels?.Count ?? 1) - 1;

            TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                e,
                ItemsGrid,
                rowIdx,
                rowIndex =>
                    rowIndex >= 0
                    && rowIndex < (_itemViewModels?.Count ?? 0)
                    && _itemViewModels[rowIndex].ProductId > 0,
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
    /// Resolves the row from the current cell or the selection, then lets the Enter helper move
    /// across editable columns or open help. A batch is required, batch help doesn't open on an
    /// empty batch, and product help reopens when the row has neither qty nor free.
    /// </summary>
    private void HandleGridEnterKey()
    {
        var cell = ItemsGrid.CurrentCell;
        if (cell.Column == null)
            return;

        var rowIndex = ItemsGrid.Items.IndexOf(cell.Item);
        if (rowIndex < 0)
            rowIndex = ItemsGrid.SelectedIndex;
        if (rowIndex < 0 || _itemViewModels == null || rowIndex >= _itemViewModels.Count)
            return;

        var row = _itemViewModels[rowIndex];
        TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
            ItemsGrid,
            _editableGridColumns,
            rowIndex,
            row.ProductId,
            row.BatchNo,
            ShowProductHelpForRow,
            ShowBatchHelpForRow,
            FocusGridCell,
            addNewRowAndOpenProductHelp: () =>
            {
                AddNewItemRow();
                ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
            },
            openBatchHelpWhenEmpty: false,
            requireBatch: true,
            reopenProductHelp: !StockBillingSettings.HasLineQtyOrFree(row.Qty, row.FreeQty));
    }

    /// <summary>
    /// Cancels edits on computed or display-only columns such as serial number, product, GST
    /// amount, margin, the after-discount rates and amount. The product is chosen through help
    /// instead of being typed.
    /// </summary>
    private void ItemsGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        var headerStr = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        if (headerStr is "#" or "Product" or "GST Amt" or "Margin%" or "Pack" or "Disc Amt"
            or "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4" or "Amount")
            e.Cancel = true;
    }

    /// <summary>
    /// Only text editors on the expiry and numeric columns are prepared. For Qty the starting value
    /// is captured so a later change can be detected. For Free the editor gets the scheme key
    /// handling, with claim prompts allowed.
    /// </summary>
    private void ItemsGrid_PreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
    {
        if (e.EditingElement is not TextBox tb)
            return;

        var headerStr = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
        var isExpiryColumn = headerStr == "Expiry";
        var isNumericColumn = headerStr is "Qty" or "Free" or "Rate" or "Disc1%" or "Disc2%"
            or "Disc4%" or "Disc Rs" or "GST%" or "MRP";

        if (!isExpiryColumn && !isNumericColumn)
            return;

        TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isExpiryColumn);

        if (headerStr == "Qty" && e.Row.Item is SalesOrderItemViewModel qtyItem)
            SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyItem, qtyItem.Qty);

        if (headerStr == "Free" && e.Row.Item is SalesOrderItemViewModel freeItem)
        {
            SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                tb,
                ItemsGrid,
                freeItem,
                _databaseManager,
                IsAutoFullSchemeEnabled(),
                Window.GetWindow(this),
                null,
                allowClaimPrompt: true);
        }
    }

    /// <summary>
    /// Editing Qty on a product row whose GST rate is zero fills GST from the product's tax. A Qty
    /// change can auto-apply a full scheme, and Batch or Qty edits refresh the summary. A Free-cell
    /// edit claimed by the scheme helper ends processing; otherwise the order panel is told the
    /// rows changed.
    /// </summary>
    private void ItemsGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is not SalesOrderItemViewModel item)
            return;

        if (e.Column?.Header?.ToString() == "Qty" &&
            item.ProductId > 0 &&
            item.GSTRate == 0)
        {
            using var ctx = Master();
            var product = ctx.Products.AsNoTracking()
                .Include(p => p.Tax)
                .FirstOrDefault(p => p.Id == item.ProductId);
            if (product?.Tax != null)
                item.GSTRate = product.Tax.Rate;
        }

        var headerStr = e.Column?.Header?.ToString();
        if (headerStr is "Batch" or "Qty")
        {
            if (headerStr == "Qty" &&
                item.ProductId > 0 &&
                SalesSchemeGridHelper.QtyChangedSinceEditStarted(item, e, item.Qty))
            {
                SalesSchemeGridHelper.TryAutoApplyFullScheme(
                    item,
                    _databaseManager,
                    IsAutoFullSchemeEnabled());
            }

            // Posted at Background because CellEditEnding fires before the edited value reaches
            // the row.
            Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), DispatcherPriority.Background);
        }

        if (SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                e,
                item,
                _databaseManager,
                Window.GetWindow(this),
                RecalculateTotals,
                allowClaimPrompt: false))
        {
            return;
        }

        if (headerStr == "Product" || item.ProductId > 0)
            _partyProductOrderHost?.OnItemsChanged();
    }

    private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e)
    {
        TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
    }

    /// <summary>
    /// Reads the flag from the "SalesInvoice" settings, so the order screen follows the invoice
    /// screen's setting.
    /// </summary>
    private static bool IsAutoFullSchemeEnabled()
    {
        return TransactionEntrySettingsService.GetSettings("SalesInvoice").AutoFullSchemeEnabled;
    }

    /// <summary>
    /// Opens product help preset with the row's current product. A pick reloads the product with
    /// its tax and pads rows up to the index. It then fills the row in order: discounts, NoDiscount
    /// zeroing, rates, GST, MRP and pack, before batch help continues. A cancel refocuses the row's
    /// Product cell, or moves past the grid when the row doesn't exist.
    /// </summary>
    private void ShowProductHelpForRow(int rowIndex)
    {
        if (_isHelpWindowOpen || _itemViewModels == null)
            return;
        _isHelpWindowOpen = true;
        try
        {
            var themeService = new ThemeService();
            using (var ctx = CreateSelectionContext())
            {
                var selectionService = new MasterSelectionService(ctx, themeService);
                var filters = ProductHelpSettings.CreateQuickFilters();
                var currentItem = (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                    ? _itemViewModels[rowIndex]
                    : null;
                var selected = selectionService.ShowEntityHelp<Product>(
                    "Select Product",
                    q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    initialSearchText: TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        currentItem?.ProductName,
                        currentItem is { ProductId: > 0 } ? currentItem.ProductId : null),
                    initialSelectedId: TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(
                        currentItem?.ProductId),
                    settingsKey: "Product",
                    quickFilters: filters,
                    masterEditKey: "Product");

                if (selected is Product prod)
                {
                    var productId = prod.Id;
                    using var productCtx = Master();
                    var p = productCtx.Products.AsNoTracking().Include(pr => pr.Tax).FirstOrDefault(pr => pr.Id == productId);
                    // Returning here still runs the finally block, which releases the help guard.
                    if (p == null)
                        return;
                    while (_itemViewModels.Count <= rowIndex)
                        _itemViewModels.Add(new SalesOrderItemViewModel(_databaseManager));

                    var item = _itemViewModels[rowIndex];
                    item.SetProductId(p.Id, _databaseManager);
                    ApplyWholesaleDiscount(item, p);
                    if (p.NoDiscount)
                    {
                        item.Discount3 = 0;
                        item.Discount4 = 0;
                    }
                    ApplyWholesaleRates(item, p, batch: null);
                    item.GSTRate = p.Tax?.Rate ?? 0;
                    item.Mrp = p.Mrp;
                    item.Pack = p.Pack ?? "";

                    RefreshFooterSummary();
                    UpdateSerialNumbers();
                    SafeRefreshGrid();
                    _partyProductOrderHost?.OnItemsChanged();
                    FocusGridCell(rowIndex, "Product");
                    EntryHelpFlowHelper.ContinueAfterProductPick(
                        Dispatcher,
                        _historyHost,
                        () => ShowBatchHelpForRow(rowIndex));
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
            MessageBox.Show("Product selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isHelpWindowOpen = false;
        }
    }

    private void ShowBatchHelpForCurrentRow()
    {
        var rowIndex = -1;
        if (ItemsGrid.CurrentCell.Item != null)
            rowIndex = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
        if (rowIndex < 0)
            rowIndex = ItemsGrid.SelectedIndex;
        if (rowIndex >= 0)
            ShowBatchHelpForRow(rowIndex);
    }

    /// <summary>
    /// Lists stock batches for the row's product, with negative stock allowed and locked batches
    /// excluded. No batches means manual entry: a status message and focus on Batch. A pick copies
    /// batch, expiry and MRP, reapplies rates from the batch, and sets the net purchase rate from
    /// NPR, or from EPR when NPR isn't positive. The finally block also clears the history host's
    /// product-pick flag.
    /// </summary>
    private void ShowBatchHelpForRow(int rowIdx)
    {
        if (_isHelpWindowOpen || _itemViewModels == null) return;
        if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
        var item = _itemViewModels[rowIdx];
        if (item.ProductId == 0) return;

        var batches = _salesEntryDataBridge.GetStockBatchesForProduct(
            item.ProductId,
            allowNegative: true,
            productSnapshot: null,
            forSalesBilling: false,
            includeLocked: false);
        if (batches.Count == 0)
        {
            StatusTextBlock.Text = "No batches found. Enter batch/qty manually.";
            FocusGridCell(rowIdx, "Batch");
            return;
        }

        var filters = StockBatchHelpSettings.CreateQuickFilters();

        _isHelpWindowOpen = true;
        try
        {
            var themeService = new ThemeService();
            using (var ctx = CreateSelectionContext())
            {
                var selectionService = new MasterSelectionService(ctx, themeService);
                var selected = selectionService.ShowSelectionWindow(
                    InventoryLabelSettings.SelectBatchTitle,
                    batches,
                    quickFilters: filters,
                    settingsKey: nameof(StockBatch),
                    entityType: typeof(StockBatch),
                    selectionMemoryKey: $"StockBatch_{item.ProductId}",
                    initialSelectedId: TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(
                        batches,
                        item.BatchNo,
                        item.ProductId)) as StockBatch;

                if (selected != null)
                {
                    item.BatchNo = selected.BatchNo;
                    item.ExpiryDate = selected.ExpiryDate;
                    item.Mrp = selected.MRP;
                    ApplyWholesaleRates(item, product: null, selected);
                    item.NetPurchaseRate = selected.NPR > 0
                        ? selected.NPR
                        : selected.EPR;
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
            MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isHelpWindowOpen = false;
            _historyHost?.ClearProductPickFlag();
        }
    }

    #endregion

    #region Header HELP Methods

    /// <summary>
    /// Opens party help preset from the combo's id and text, with a "With Balance" filter that is
    /// off by default. A pick sets the combo, updates the due date, and moves to the next header
    /// field or into the grid.
    /// </summary>
    private void ShowPartyHelp()
    {
        if (_isHelpWindowOpen) return;
        _isHelpWindowOpen = true;
        try
        {
            var themeService = new ThemeService();
            using (var ctx = CreateSelectionContext())
            {
                var selectionService = new MasterSelectionService(ctx, themeService);
                var filters = new List<QuickFilterDef>
                {
                    new() { Label = "With Balance", IsDefaultOn = false, FilterFunc = item =>
                    {
                        // Party items pass when their closing balance is non-zero. Other item
                        // types are checked by reflection, and items with no ClosingBalance
                        // property always pass.
                        if (item is Party p)
                            return p.ClosingBalance != 0;
                        var pi = item.GetType().GetProperty("ClosingBalance");
                        return pi == null || Convert.ToDecimal(pi.GetValue(item) ?? 0) != 0;
                    }}
                };

                var partyId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                var selectedParty = selectionService.ShowEntityHelp<Party>(
                    "Select Party",
                    q => PartyListQueryHelper.BuildHelpQuery(q, showWithBalance: true, selectedPartyId: null),
                    initialSearchText: TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        PartyCombo.Text,
                        partyId),
                    initialSelectedId: partyId,
                    settingsKey: "Party",
                    quickFilters: filters,
                    masterEditKey: "Party",
                    preferredPartyAccountGroupCode: "2000",
                    includes: PartyListQueryHelper.HelpIncludes);

                if (selectedParty != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selectedParty.Id, selectedParty.Name);
                    TransactionEntryUiHelper.UpdateDueDateFromParty(OrderDateText, DueDateText, selectedParty.Id, Master);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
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

    /// <summary>
    /// Works like party help but lists active salesmen sorted by name, with no quick filters.
    /// </summary>
    private void ShowSalesmanHelp()
    {
        if (_isHelpWindowOpen) return;
        _isHelpWindowOpen = true;
        try
        {
            var themeService = new ThemeService();
            using (var ctx = CreateSelectionContext())
            {
                var selectionService = new MasterSelectionService(ctx, themeService);
                var salesmanId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(SalesmanCombo);
                var selected = selectionService.ShowEntityHelp<Salesman>(
                    "Select Salesman",
                    q => q.Where(s => s.IsActive).OrderBy(s => s.Name),
                    initialSearchText: TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                        SalesmanCombo.Text,
                        salesmanId),
                    initialSelectedId: salesmanId,
                    settingsKey: "Salesman",
                    masterEditKey: "Salesman");

                if (selected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, selected.Id, selected.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        SalesmanCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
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
    #endregion

    #region Items Grid Operations

    /// <summary>
    /// New rows are numbered Count + 1 and subscribed to totals recalculation before they are
    /// added.
    /// </summary>
    private void AddNewItemRow()
    {
        if (_itemViewModels == null) return;
        var vm = new SalesOrderItemViewModel(_databaseManager) { SerialNo = _itemViewModels.Count + 1 };
        vm.PropertyChanged += (s, e) => { RecalculateTotals(); };
        _itemViewModels.Add(vm);
    }

    /// <summary>
    /// Adds a row and opens product help on it as the new last row.
    /// </summary>
    private void InsertNewRowAndOpenProductHelp()
    {
        AddNewItemRow();
        ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
    }

    /// <summary>
    /// Picks the row from the grid or the remembered index, then SelectedIndex, then the last row.
    /// After removal, rows are renumbered, edits committed and totals recomputed. Focus goes to the
    /// same index clamped to the new last row. Example: deleting index 2 of 3 rows focuses index 1,
    /// and deleting the only row focuses index 0.
    /// </summary>
    private void DeleteCurrentRow()
    {
        if (_itemViewModels == null || _itemViewModels.Count == 0)
            return;
        var current = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex, -1);
        if (current < 0)
            current = ItemsGrid.SelectedIndex;
        if (current < 0 && _itemViewModels.Count > 0)
            current = _itemViewModels.Count - 1;
        if (current < 0 || current >= _itemViewModels.Count)
            return;
        _itemViewModels.RemoveAt(current);
        UpdateSerialNumbers();
        SafeRefreshGrid();
        RecalculateTotals();
        if (_itemViewModels.Count == 0)
        {
            _lastItemsGridRowIndex = 0;
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
        }
        else
        {
            _lastItemsGridRowIndex = Math.Min(current, _itemViewModels.Count - 1);
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
        }
    }

    private void DeleteRow_Click(object sender, RoutedEventArgs e)
    {
        DeleteCurrentRow();
    }

    /// <summary>
    /// Recomputes totals from rows that have a product. Gross is Qty × Rate, discount is gross
    /// minus the taxable amount after four discounts, and GST is taxable × GSTRate / 100. Example:
    /// Qty 10 at Rate 50 gives gross 500; if taxable comes back as 450, discount adds 50 and GST at
    /// 12% adds 54. The levy footer helper then adds levies and rounding.
    /// </summary>
    private void RecalculateTotals()
    {
        if (_itemViewModels == null)
            return;

        var subTotal = 0m;
        var totalDiscount = 0m;
        var totalGst = 0m;
        foreach (var i in _itemViewModels.Where(x => x.ProductId > 0))
        {
            var gross = i.Qty * i.Rate;
            var taxable = TransactionDiscountService.CalculateTaxableAmount(
                i.Qty, i.Rate, i.Discount3, i.Discount1, i.Discount2, i.Discount4);
            subTotal += gross;
            totalDiscount += gross - taxable;
            totalGst += taxable * (i.GSTRate / 100m);
        }

        // The party comes from the combo, then the opened order, then 0. With no party the order
        // counts as local and no database query runs.
        var partyId = PartyCombo.SelectedValue as int? ?? _salesOrder?.PartyId ?? 0;
        var isInterState = false;
        if (partyId > 0)
        {
            using var ctx = Master();
            var hubGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
            isInterState = TransactionLevyFooterHelper.DetermineInterState(
                ctx, partyId, hubGstin);
        }

        var footer = TransactionLevyFooterHelper.Recalculate(
            _footerCalculator,
            _levyLines,
            _levyTypes,
            subTotal,
            totalDiscount,
            totalGst,
            isInterState,
            LevyDocumentScope.Sales);

        SubTotalText.Text = footer.SubTotal.ToString("N2");
        TotalDiscountText.Text = footer.TotalDiscount.ToString("N2");
        TaxableText.Text = footer.TaxableAmount.ToString("N2");
        GstText.Text = footer.TotalGst.ToString("N2");
        RoundOffText.Text = footer.RoundingAmount.ToString("N2");
        NetTotalText.Text = footer.NetTotal.ToString("N0");
        HeaderNetTotalText.Text = footer.NetTotal.ToString("N0");

        var itemCount = _itemViewModels.Count(i => i.ProductId > 0);
        ItemCountText.Text = $"Items: {itemCount}";
        HeaderItemCountText.Text = itemCount.ToString();
        GstTypeText.Text = isInterState ? "Inter-State" : "Local";

        // Cached for the bill summary and line snapshots. The heavier follow-up refresh is
        // scheduled through the recalc helper rather than run inline.
        _lastFooterResult = footer;
        _lastIsInterState = isInterState;

        _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, async () =>
        {
            RefreshFooterSummary();
            await RefreshAccountPostingPreviewAsync();
        });
    }

    private async Task RefreshAccountPostingPreviewAsync()
    {
        await Task.CompletedTask;
    }

    #endregion

    #region Save/Action buttons

    /// <summary>
    /// The guard drops a second save while one is running. A false result from ExecuteSaveAsync
    /// means validation failed and ends quietly. On success, the dirty flag and draft are cleared
    /// before the post-save helper shows the message, refreshes the list, prints if ticked, and
    /// closes or resets. Exceptions show the inner message when there is one.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_isSaving)
            return;
        try
        {
            _isSaving = true;
            if (!await ExecuteSaveAsync()) return;
            _entryDirty = false;
            OnDraftSavedSuccessfully();

            TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
            {
                ScreenKey = "SalesOrder",
                DocumentId = _currentDocumentId,
                SuccessMessage = "Sales order saved successfully.",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseChildWindow,
                OnResetForNew = ResetForNewEntry,
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true
            });
        }
        catch (Exception ex)
        {
            var detail = ex.InnerException?.Message ?? ex.Message;
            MessageBox.Show("Error: " + detail, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        // Print, preview and export need a saved, clean order, and offer to save first otherwise.
        if (!await EnsureDocumentSavedForActionAsync("print"))
            return;
        TransactionEntryPostSaveHelper.TryPrintDocument("SalesOrder", _currentDocumentId);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDocumentSavedForActionAsync("preview"))
            return;
        TransactionEntryPostSaveHelper.TryPreviewDocument("SalesOrder", _currentDocumentId, context: this);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDocumentSavedForActionAsync("export"))
            return;
        // A result whose error is "Export cancelled." shows nothing, and any other failure shows a
        // warning.
        var result = App.Services.GetRequiredService<TransactionBillExportService>().ExportWithDialog("SalesOrder", _currentDocumentId);
        if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Reloads the saved order from the year database, replacing unsaved edits after the same
    /// confirmation used on close. A new order shows a message instead. Dirty tracking is
    /// suppressed during the reload and re-enabled afterwards, also on failure.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDocumentId <= 0)
        {
            MessageBox.Show("Nothing to refresh for a new unsaved order.", "Refresh",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!TransactionEntryExitHelper.TryAcceptClose(
                _entryDirty,
                "Sales Order",
                Window.GetWindow(this),
                OnDraftDiscarded))
            return;
        _entryDirty = false;

        try
        {
            using var ctx = Year();
            var reloaded = ctx.SalesOrders.Include(c => c.Items).FirstOrDefault(c => c.Id == _currentDocumentId);
            if (reloaded == null)
            {
                MessageBox.Show("Sales order not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _suppressDirtyTracking = true;
            _isEditMode = true;
            ReloadFromOrder(reloaded);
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
    /// Returns true at once for a saved, clean order; otherwise it asks whether to save. Answering
    /// No, a save already running, failed validation or an exception all return false. After a save
    /// it refreshes the list, and returns true only if an id was assigned.
    /// </summary>
    private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
    {
        if (_currentDocumentId > 0 && !_entryDirty)
            return true;

        var answer = MessageBox.Show(
            $"Save the order before {actionName}?",
            "Save required",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes)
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
    /// Clears the screen for a new entry after a save: header fields, bill type Credit, ship-to
    /// reset, default date, a new number, one blank row and zero levy amounts. Suppression keeps
    /// these writes from marking the entry dirty, and the dirty flag is cleared before suppression
    /// ends.
    /// </summary>
    private void ResetForNewEntry()
    {
        TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "SalesOrder");
        _suppressDirtyTracking = true;
        _isEditMode = false;
        _currentDocumentId = 0;
        PartyCombo.SelectedValue = null;
        DispatchThroughCombo.Text = string.Empty;
        TransportCombo.Text = string.Empty;
        SalesmanCombo.SelectedValue = null;
        OrderNoText.Text = string.Empty;
        OrderDateText.Text = string.Empty;
        RemarksText.Text = string.Empty;
        BillTypeCombo.SelectedItem = BillType.Credit;
        _shipToHost?.Clear(sameAsBill: true);
        var today = DateTime.Today;
        var fyInfo = GetActiveYearInfo();
        // Uses the same March 31 clamp as BindOrderToControls.
        var defaultDate = fyInfo != null ? new DateTime(fyInfo.EndYear, 3, 31) : today;
        OrderDateText.Text = DateEntryService.ToDisplayString(today <= defaultDate ? today : defaultDate);
        GenerateOrderNumber();
        _itemViewModels?.Clear();
        _itemViewModels?.Add(new SalesOrderItemViewModel(_databaseManager));
        foreach (var line in _levyLines)
            line.Amount = 0;
        RecalculateTotals();
        UpdatePartyInfoDisplay();
        _entryDirty = false;
        _suppressDirtyTracking = false;
        SetInitialFocus();
    }

    /// <summary>
    /// Writes a freshly loaded order into the controls. Rows are cleared and re-added into the
    /// existing collection, so the grid binding and collection handlers stay in place. An order
    /// with no items gets one blank row.
    /// </summary>
    private void ReloadFromOrder(SalesOrder order)
    {
        OrderNoText.Text = order.OrderNo;
        OrderDateText.Text = DateEntryService.ToDisplayString(order.OrderDate);
        using (var ctx = Master())
        {
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, order.PartyId);
            if (order.SalesmanId.HasValue && order.SalesmanId.GetValueOrDefault() > 0)
            {
                var salesman = ctx.Salesmen.AsNoTracking().Where(s => s.Id == order.SalesmanId)
                    .Select(s => new { s.Id, s.Name }).FirstOrDefault();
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
        BillTypeCombo.SelectedItem = order.BillType == 0 ? BillType.Credit : order.BillType;
        DispatchThroughCombo.Text = order.DispatchThrough ?? "";
        TransportCombo.Text = order.Transport ?? "";
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, order.DocumentSeriesId, true);
        RemarksText.Text = order.Remarks ?? "";
        _itemViewModels?.Clear();
        if (_itemViewModels != null)
        {
            var idx = 0;
            foreach (var item in order.Items ?? new List<SalesOrderItem>())
                _itemViewModels.Add(new SalesOrderItemViewModel(item, _databaseManager) { SerialNo = ++idx });
            if (_itemViewModels.Count == 0)
                _itemViewModels.Add(new SalesOrderItemViewModel(_databaseManager));
        }
        RecalculateTotals();
        UpdatePartyInfoDisplay();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        TryCloseEntry();
    }

    /// <summary>
    /// Rewrites a valid date in its formatted form, and leaves blank or unparsable text as typed.
    /// </summary>
    private void DateField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && !string.IsNullOrWhiteSpace(tb.Text) &&
            DateEntryService.TryParse(tb.Text, out _, out var formatted))
            tb.Text = formatted;
    }

    /// <summary>
    /// Commits pending grid edits, then validates in order. The date must parse and fall in the
    /// active year, a party must be selected, at least one product row must have qty or free, and
    /// negative quantities need the allow-minus setting. Totals are recomputed before the DTO is
    /// built. An existing id updates and a new one saves and shows the assigned number; either way
    /// the saved id becomes current.
    /// </summary>
    private async Task<bool> ExecuteSaveAsync()
    {
        SafeRefreshGrid();
        if (!TransactionEntryUiHelper.TryValidateInvoiceDate(
                OrderDateText,
                (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()),
                out var orderDate,
                "Order Date"))
        {
            return false;
        }

        if (PartyCombo.SelectedValue == null)
        {
            MessageBox.Show("Select a party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            PartyCombo.Focus();
            return false;
        }
        var partyId = (int)PartyCombo.SelectedValue;

        var allowMinus = StockBillingSettings.AllowMinusQtyOnSales;
        // Rows without a product, or without qty and free, are left out of the saved order but
        // stay on screen.
        var validItems = (_itemViewModels ?? Enumerable.Empty<SalesOrderItemViewModel>())
            .Where(i => i.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty))
            .ToList();
        if (validItems.Count == 0)
        {
            MessageBox.Show("Add at least one item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (!allowMinus && validItems.Any(i => i.Qty < 0 || i.FreeQty < 0))
        {
            MessageBox.Show(
                "Minus Qty/Free on sales is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines).",
                "Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        RecalculateTotals();

        var dto = BuildSalesOrderDto(orderDate, partyId, validItems);

        SalesOrder saved;
        if (_currentDocumentId > 0)
        {
            dto.Id = _currentDocumentId;
            // A typed number other than "(Auto)" is kept. Otherwise the opened order's number is
            // used, falling back to the trimmed text.
            dto.OrderNo = !string.IsNullOrWhiteSpace(OrderNoText.Text) && OrderNoText.Text != "(Auto)" ? OrderNoText.Text.Trim() : _salesOrder?.OrderNo ?? OrderNoText.Text.Trim();
            saved = await _transactionEngine.UpdateSalesOrder(dto);
        }
        else
        {
            saved = await _transactionEngine.SaveSalesOrder(dto);
            OrderNoText.Text = saved.OrderNo;
        }

        _currentDocumentId = saved.Id;
        _isEditMode = saved.Id > 0;
        return true;
    }

    /// <summary>
    /// Loads the distinct products of the valid rows in one query to fill master-derived fields.
    /// Blank text fields become null, a missing bill type becomes Credit, and an unparsable due
    /// date gives null. Ship-to values come from the ship-to host when it exists.
    /// </summary>
    private SalesOrderDto BuildSalesOrderDto(DateTime orderDate, int partyId, List<SalesOrderItemViewModel> validItems)
    {
        using var ctx = Master();
        var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
        var products = ctx.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
        DateEntryService.TryParseOptional(DueDateText.Text, out var dueDate, out _);
        return new SalesOrderDto
        {
            OrderDate = orderDate,
            PartyId = partyId,
            SalesmanId = SalesmanCombo.SelectedValue as int?,
            DocumentSeriesId = SeriesCombo.SelectedValue as int?,
            Transport = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
            DispatchThrough = string.IsNullOrWhiteSpace(DispatchThroughCombo.Text) ? null : DispatchThroughCombo.Text.Trim(),
            BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit,
            DueDate = dueDate,
            Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
            OrderSource = _fromAiTextDraft ? "AI-Text" : null,
            NeedsReview = _fromAiTextDraft,

            ShipToPartyId = _shipToHost?.ResolvePartyId(partyId),
            ShipToName = _shipToHost?.ResolveName(),
            ShipToAddress = _shipToHost?.ResolveAddress(),
            ShipToGstin = _shipToHost?.ResolveGstin(),
            ShipToPlace = _shipToHost?.ResolvePlace(),
            Items = validItems
                .Select(itemVm =>
                {
                    // A product missing from the map leaves product null, so line values or zeros
                    // are used instead.
                    products.TryGetValue(itemVm.ProductId, out var product);
                    // Each field has its own fallback chain. MRP uses the line's value when
                    // positive, else the product's, else 0. SaleRate1 uses the line's value when
                    // positive, else the product's, else the line rate when there is no product.
                    // NetPurchaseRate uses the product's value when the product is found, else the
                    // line's. The scheme qty fields take the line's given scheme quantities.
                    return new SalesOrderItemDto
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
                        Mrp = itemVm.Mrp > 0 ? itemVm.Mrp : product?.Mrp ?? 0,
                        PurchaseRate = product?.PurchaseRate ?? 0,
                        EffectivePurchaseRate = product?.EffectivePurchaseRate ?? 0,
                        NetPurchaseRate = product?.NetPurchaseRate ?? itemVm.NetPurchaseRate,
                        SaleRate1 = itemVm.SaleRate1 > 0 ? itemVm.SaleRate1 : product?.SaleRate1 ?? itemVm.Rate,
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
                })
                .ToList()
        };
    }

    #endregion

    #region Window-level keyboard

    /// <summary>
    /// Checks run in order: Alt+digit row jump, Alt focus shortcuts, party order panel keys, Ctrl+H
    /// or Alt+H help, F10 save, print and preview shortcuts, then F6, Escape, F1, F4, Ctrl+Insert
    /// and Ctrl+D. Checks that handle a key return before the later ones.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_itemViewModels != null &&
            TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                e,
                _itemViewModels.Count,
                row => ActivateItemRow(row, openHelps: false, columnHeader: "Product")))
        {
            return;
        }

        if (_altFocusShortcuts != null &&
            TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
        {
            return;
        }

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
            // F10 sets Handled, so the F10 check in UserControl_KeyDown skips it.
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
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HandleEscapeKey();
        }
        else if (e.Key == Key.F1)
        {
            // F1 inside the grid is left to ItemsGrid_PreviewKeyDown.
            if (!ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                var focused = Keyboard.FocusedElement as UIElement;
                OpenHelpForFocusedField(focused);
            }
        }
        else if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
        {
            e.Handled = true;
            // From the header, F4 jumps to the last row's last tab stop, with AddNewItemRow passed
            // for the helper to use. From anywhere else it returns to the remembered row's Batch
            // cell.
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
                ReturnToItemsGrid("Batch");
            }
        }
        else if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            InsertNewRowAndOpenProductHelp();
        }
        else if (KeyboardService.IsKey(e, Key.D)
            && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            DeleteCurrentRow();
        }
    }

    /// <summary>
    /// Handles F10 when it arrives as an unhandled bubbling KeyDown.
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
        if (DispatchThroughCombo.IsDropDownOpen) return true;
        if (TransportCombo.IsDropDownOpen) return true;
        if (SalesmanCombo.IsDropDownOpen) return true;
        return false;
    }

    /// <summary>
    /// Edit mode keeps the stored number when the series changes.
    /// </summary>
    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isEditMode)
            GenerateOrderNumber();
    }

    /// <summary>
    /// Shows the next number for the selected series from PeekNextNumber. Any failure shows
    /// "(Auto)", which ExecuteSaveAsync treats as no typed number.
    /// </summary>
    private void GenerateOrderNumber()
    {
        try
        {
            var docSvc = new DocumentNumberService(_databaseManager);
            var seriesId = SeriesCombo.SelectedValue as int?;
            OrderNoText.Text = docSvc.PeekNextNumber(DocumentType.SalesOrder, seriesId);
        }
        catch { OrderNoText.Text = "(Auto)"; }
    }

    private void CloseChildWindow()
    {
        MdiNavigationHelper.CloseHostingMdi(this);
    }

    private bool IsGridCellEditing()
    {
        if (!ItemsGrid.IsKeyboardFocusWithin)
            return false;

        var cell = ItemsGrid.CurrentCell;
        if (cell.Item == null || cell.Column == null)
            return false;

        try
        {
            return cell.Column.GetCellContent(cell.Item)?.Parent is DataGridCell dataGridCell && dataGridCell.IsEditing;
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

    /// <summary>
    /// Passes the focus location and three stage actions to the helper: leave the grid, focus the
    /// first header field, or close the entry.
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
    /// Before leaving the grid, a current row without qty or free may get focus on its Product cell
    /// instead. Otherwise pending edits are cancelled and the helper may remove the current row
    /// using the product and qty/free tests. Selection is then cleared and focus moves to the levy
    /// grid or Save.
    /// </summary>
    private void ExitItemsGridToFooter()
    {
        if (_itemViewModels != null &&
            TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                ItemsGrid,
                row => row >= 0 &&
                       row < _itemViewModels.Count &&
                       !StockBillingSettings.HasLineQtyOrFree(
                           _itemViewModels[row].Qty,
                           _itemViewModels[row].FreeQty),
                FocusGridCell))
        {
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
                item => item.ProductId > 0,
                item => !StockBillingSettings.HasLineQtyOrFree(item.Qty, item.FreeQty),
                () => UpdateSerialNumbers(),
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
    /// Accepts Ctrl+H or Alt+H. With Alt held, WPF reports Key.System and puts the real key in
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
        var help = new TransactionEntryShortcutsWindow("Sales Order", owner);
        help.ShowDialog();
    }

    private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
    {
    }

    private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show("Use Sales Invoice OR button to pick pending orders.", "Orders", MessageBoxButton.OK, MessageBoxImage.Information);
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
        // Conversion needs the order on screen to be saved; the one this control was opened with
        // must not have been fully fulfilled when opened.
        if (_currentDocumentId <= 0 ||
            _salesOrder?.Id == _currentDocumentId && _salesOrder.Status == OrderStatus.FullyFulfilled)
        {
            MessageBox.Show("Save the order first and ensure it has pending quantity to convert.", "Convert to Bill", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Converts only this order and opens the resulting invoice through the launcher,
            // passing the close callback. Conversion errors show as a warning.
            var result = await App.Services.GetRequiredService<IDocumentConversionService>()
                .ConvertOrdersToSalesInvoice(new List<int> { _currentDocumentId });
            ChallanBillConversionLauncher.OpenSalesInvoiceFromConversion(result, _onCloseCallback);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Convert to Bill", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #endregion
}
