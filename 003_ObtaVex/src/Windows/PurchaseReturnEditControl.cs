/*
 * Hosts the purchase-return entry screen: it lets a user pick a supplier, build return lines, and
 * save them as a debit note through the transaction engine. Lines come from four paths: manual
 * product picks, the customer RTS pool, the self-expiry pool, and challan conversion. An existing
 * note or a restored draft can also load them. Every path funnels each line through
 * ApplyPurchaseLineTax and then RecalculateHeaderTotal, so the tax tick and the header net stay
 * consistent. Shared flags (_entryDirty, _suppressDirtyTracking, _isSaving, _isEditMode,
 * _currentDocumentId) tie editing, draft autosave, close prompts and the save/print/export actions
 * together. UserControl_Loaded must run before navigation, history and draft support are live.
 */
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows;

public partial class PurchaseReturnEditControl : UserControl, ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
{
    /// <summary>
    /// Created per Loaded by InitDraftSupport and released on Unloaded; null between those, so
    /// every draft call goes through ?. and silently does nothing then.
    /// </summary>
    private TransactionEntryDraftHost? _draftHost;
    /// <summary>
    /// The key "PurchaseReturn" is the same literal passed to the settings, history, print and
    /// export helpers in this control, so drafts and those services address the same screen.
    /// </summary>
    string ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider.ScreenKey => "PurchaseReturn";
    string ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider.ScreenTitle => global::ObtaVex.Services.TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseReturn");
    public void InitDraftSupport()
    {
        // The dirty flag is passed as a lambda so the host reads the live value of _entryDirty at
        // save time rather than a copy taken here.
        _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
        // Each Loaded adds another Unloaded handler, but each one only disposes whatever host is
        // current and nulls it, so repeated calls are harmless.
        Unloaded += (_, _) => DisposeDraftHost();
    }
    public void NotifyDraftChanged() => _draftHost?.ScheduleSave();
    public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();
    public void OnDraftDiscarded() => _draftHost?.DiscardDraft();
    private void DisposeDraftHost() { _draftHost?.Dispose(); _draftHost = null; }
    /// <summary>
    /// Casting this to the interface dispatches to the explicit implementation below, not back to
    /// this public method, so there is no recursion.
    /// </summary>
    public void RestoreDraft(global::ObtaVex.Models.DTOs.TransactionEntryDraftEnvelope draft) => ((global::ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider)this).RestoreDraft(draft);

    /// <summary>
    /// Reports whether a draft is worth keeping: a positive party id, or any line with a product
    /// and a non-zero quantity or free quantity, or non-blank reason or source invoice text. Lines
    /// with a product but zero qty and free qty do not count.
    /// </summary>
    bool global::ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
    {
        if (PartyCombo.SelectedValue is int pid && pid > 0)
            return true;

        // A freshly added manual line has a product but default quantities, so it alone does not
        // make the draft meaningful until a quantity is entered.
        if (_items.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
            return true;

        return !string.IsNullOrWhiteSpace(ReasonText.Text)
               || !string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text);
    }

    TransactionEntryDraftEnvelope global::ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider.CaptureDraft()
    {
        // Only lines that have a product are captured; blank rows are dropped. Expiry text that
        // ExpiryDateService cannot parse is stored as null, so it is lost on restore rather than
        // kept as raw text.
        var lines = _items.Where(i => i.ProductId > 0)
            .Select(i => new global::ObtaVex.Models.DTOs.EntryDrafts.TransactionEntryDraftItemLine
            {
                SerialNo = i.SerialNo,
                ProductId = i.ProductId,
                Pack = i.Pack,
                BatchNo = i.BatchNo,
                ExpiryDate = ExpiryDateService.TryParse(i.Expiry, out var exp, out _) ? exp : null,
                Qty = i.Qty,
                FreeQty = i.FreeQty,
                ConversionFactor = i.ConversionFactor,
                Rate = i.Rate,
                Discount1 = i.Discount1,
                Discount2 = i.Discount2,
                Discount3 = i.Discount3,
                Discount4 = i.Discount4,
                GSTRate = i.GSTRate,
                Mrp = i.Mrp,
                SourceItemId = i.SourceItemId,
                SourceDocumentId = i.SourceDocumentId,
                SourceChallanNo = i.SourceChallanNo,
                SourceChallanDate = i.SourceChallanDate
            })
            .ToList();

        var payload = new global::ObtaVex.Models.DTOs.EntryDrafts.PurchaseReturnEntryDraftPayload
        {
            // Document id and edit mode are saved so a restored draft of an existing note still
            // updates that note instead of creating a new one.
            DocumentId = _currentDocumentId,
            IsEditMode = _isEditMode,
            NoteDateText = NoteDateText.Text,
            PartyId = PartyCombo.SelectedValue as int?,
            PartyDisplayName = PartyCombo.Text,
            SeriesId = SeriesCombo.SelectedValue as int?,
            Reason = ReasonText.Text,
            Items = lines
        };

        // The net total is read back from the formatted header text produced by
        // RecalculateHeaderTotal; if parsing fails the summary simply shows 0, and the payload
        // lines remain the real data.
        _ = decimal.TryParse(HeaderNetTotalText.Text, out var net);
        var summary = new TransactionEntryDraftSummary
        {
            PartyName = PartyCombo.Text,
            ItemCount = ObtaVex.Services.TransactionEntryDraftItemMapper.CountMeaningfulLines(lines),
            NetTotal = net,
            FinancialYearLabel = GetActiveYearInfo()?.DisplayName
        };

        // The envelope combines the resolved user name, financial year, screen key, title, edit
        // state and document id with the summary and typed payload; the summary is for listing
        // drafts, the payload is what RestoreDraft reads back.
        return global::ObtaVex.Services.TransactionEntryDraftService.CreateEnvelope(
            global::ObtaVex.Services.TransactionEntryDraftService.ResolveUsername(),
            global::ObtaVex.Services.TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
            "PurchaseReturn",
            global::ObtaVex.Services.TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseReturn"),
            _isEditMode,
            _currentDocumentId,
            summary,
            payload);
    }

    /// <summary>
    /// Rebuilds the whole screen from a draft. A payload that cannot be deserialized leaves the
    /// screen untouched.
    /// </summary>
    void global::ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
    {
        var payload = draft.DeserializePayload<global::ObtaVex.Models.DTOs.EntryDrafts.PurchaseReturnEntryDraftPayload>();
        if (payload == null)
            return;

        // While this flag is set, MarkEntryDirty does not set _entryDirty, so the many field and
        // collection changes below are not each counted as user edits.
        _suppressDirtyTracking = true;
        try
        {
            _currentDocumentId = payload.DocumentId;
            _isEditMode = payload.IsEditMode;
            // A draft without date text falls back to today's date.
            NoteDateText.Text = payload.NoteDateText ?? DateEntryService.ToDisplayString(DateTime.Today);

            // A saved party id is resolved against the master database; with no id, only the typed
            // display text is put back, so the combo shows text but has no SelectedValue and the
            // save validation will still require a supplier.
            if (payload.PartyId is { } pid && pid > 0)
            {
                using var context = _databaseManager.GetMasterContext();
                global::ObtaVex.Services.TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, context, payload.PartyId.Value);
            }
            else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                PartyCombo.Text = payload.PartyDisplayName;

            global::ObtaVex.Services.TransactionEntryUiHelper.ApplySeriesSelection(
                SeriesCombo, payload.SeriesId, _isEditMode);
            ReasonText.Text = payload.Reason ?? string.Empty;

            _items.Clear();
            using var ctx = _databaseManager.GetMasterContext();
            // Product names are loaded once into a dictionary instead of querying per line; ids
            // missing from the master show as "#<id>", for example product 42 becomes "#42".
            var pNames = ctx.Products.AsNoTracking().ToDictionary(p => p.Id, p => p.ItemName);

            foreach (var item in payload.Items)
            {
                var line = new PurchaseReturnLineItem
                {
                    SerialNo = item.SerialNo,
                    ProductId = item.ProductId,
                    ProductName = pNames.GetValueOrDefault(item.ProductId) ?? $"#{item.ProductId}",
                    BatchNo = item.BatchNo ?? string.Empty,
                    Expiry = item.ExpiryDate.HasValue ? ExpiryDateService.ToDisplayString(item.ExpiryDate) : string.Empty,
                    Qty = item.Qty,
                    FreeQty = item.FreeQty,
                    ConversionFactor = item.ConversionFactor,
                    Rate = item.Rate,
                    Discount1 = item.Discount1,
                    Discount2 = item.Discount2,
                    Discount3 = item.Discount3,
                    Discount4 = item.Discount4,
                    GSTRate = item.GSTRate,
                    MRP = item.Mrp,
                    SourceItemId = item.SourceItemId,
                    SourceDocumentId = item.SourceDocumentId,
                    SourceChallanNo = item.SourceChallanNo,
                    SourceChallanDate = item.SourceChallanDate,
                };
                // Amounts are recalculated from the restored rate, discounts and GST rate instead
                // of being stored in the draft. Restored lines do not pass through
                // ApplyPurchaseLineTax, so their GST rate is kept as captured.
                line.RecalculateAmounts();
                _items.Add(line);
            }

            // Inter-state status depends on the party just selected, so it is recomputed before
            // totals are shown.
            UpdateInterState();
            RecalculateHeaderTotal();
            // Restored content has not been saved to the database, so the entry is marked dirty;
            // this makes closing prompt and makes print/export ask for a save first.
            _entryDirty = true;
        }
        finally
        {
            _suppressDirtyTracking = false;
        }
    }

    /// <summary>
    /// Prefers the year flagged active, otherwise the first year listed. With no years at all this
    /// yields null, which CaptureDraft tolerates through ?.
    /// </summary>
    private FinancialYearInfo GetActiveYearInfo()
    {
        var years = _databaseManager.GetAvailableYears();
        return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault()!;
    }

    private readonly DebitNote? _debitNote;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly IGSTEngine _gstEngine;
    /// <summary>
    /// Resolved from the service container in the constructor; it backs the supplier division
    /// filter and both pool pickers.
    /// </summary>
    private readonly PurchaseReturnPoolQueryService _poolQueryService;
    /// <summary>
    /// True for an existing note, a read-only load, a restored edit draft, or after any successful
    /// save.
    /// </summary>
    private bool _isEditMode;
    private readonly bool _loadReadOnly;
    /// <summary>
    /// Zero means the note has not been saved yet; positive means save calls UpdatePurchaseReturn
    /// and print/export can use it.
    /// </summary>
    private int _currentDocumentId;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Guards against a second save starting while one is awaiting, for example a double click or a
    /// shortcut during a save.
    /// </summary>
    private bool _isSaving;
    /// <summary>
    /// Set by MarkEntryDirty and by draft restore; cleared after save, refresh, reset and accepted
    /// close. It drives the close prompt and the "save first" question for print, preview and
    /// export.
    /// </summary>
    private bool _entryDirty;
    private bool _isInterState;
    /// <summary>
    /// Set only around the programmatic check in BindExisting so loading a note does not trigger
    /// ApplyTaxTick on lines that are not loaded yet.
    /// </summary>
    private bool _suppressTaxTick;
    private TransactionEntryInlineHistoryHost? _historyHost;
    private TransactionEntryLiveSettings? _liveSettings;
    private Dictionary<string, FrameworkElement>? _headerFieldMap;
    private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
    /// <summary>
    /// Makes WireKeyboardNavigation attach its handlers only once, even though Loaded can fire
    /// again after the control is re-hosted.
    /// </summary>
    private bool _headerNavigationWired;
    private const string EntryGridSettingsKey = "PurchaseReturnEdit";
    /// <summary>
    /// Holds the DTO from challan conversion so ExecuteSaveAsync can copy its source document type
    /// and ids onto the saved return; ResetForNewEntry clears it.
    /// </summary>
    private PurchaseReturnDto? _prefilledConversionDto;

    private readonly ObservableCollection<PurchaseReturnLineItem> _items = new();
    /// <summary>
    /// Starts true so that constructing and loading the screen is not recorded as user edits;
    /// UserControl_Loaded clears it as its last step.
    /// </summary>
    private bool _suppressDirtyTracking = true;
    /// <summary>
    /// Remembers each line's GST rate when the tax tick is off and the rate is zeroed, keyed by the
    /// line object, so ticking tax again restores the same rate. For example, a 12% line becomes 0%
    /// with 12 cached, then returns to 12%.
    /// </summary>
    private readonly Dictionary<PurchaseReturnLineItem, decimal> _cachedGstRates = new();
    /// <summary>
    /// Keys of the grid columns the user can edit, in navigation order; rebuilt on every
    /// ApplyEntrySettings and used by Enter and arrow navigation and by MoveToItemsGrid.
    /// </summary>
    private string[] _editableGridColumns = Array.Empty<string>();

    /// <summary>
    /// The two pairs of callback parameters are aliases: onSaveCallback wins over onSaved and
    /// onCloseCallback over onClose when both are given.
    /// </summary>
    public PurchaseReturnEditControl(
        DebitNote? debitNote,
        IDatabaseManager databaseManager,
        ITransactionEngine transactionEngine,
        bool isEditMode = false,
        Action? onSaveCallback = null,
        Action? onCloseCallback = null,
        bool loadReadOnly = false,
        Action? onSaved = null,
        Action? onClose = null)
    {
        InitializeComponent();
        global::ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseReturn");
        _debitNote = debitNote!;
        _databaseManager = databaseManager;
        _transactionEngine = transactionEngine;
        _gstEngine = App.Services.GetRequiredService<IGSTEngine>();
        _poolQueryService = App.Services.GetRequiredService<ObtaVex.Services.PurchaseReturnPoolQueryService>();
        // A read-only load is treated as edit mode too, so the note is displayed like an existing
        // document; saving is blocked separately by _loadReadOnly.
        _isEditMode = isEditMode || loadReadOnly;
        // A new entry starts at id 0, which later selects SavePurchaseReturn instead of
        // UpdatePurchaseReturn.
        _currentDocumentId = debitNote?.Id ?? 0;
        _onSaveCallback = onSaveCallback ?? onSaved;
        _onCloseCallback = onCloseCallback ?? onClose;
        // Opened read-only (Party Status drill-down): Save is hidden and ExecuteSaveAsync refuses.
        _loadReadOnly = loadReadOnly;
        EditToolbar.ShowSave = !loadReadOnly;
        // The grid binds directly to _items, so every add, remove or clear on the collection
        // appears in the grid immediately.
        ItemsGrid.ItemsSource = _items;
    }

    /// <summary>
    /// The order matters: the schema is upgraded before series are loaded from the year database,
    /// and header values are bound before ApplyEntrySettings builds the header map.
    /// WireKeyboardNavigation needs that map, and dirty tracking and draft support are wired only
    /// after all loading, so loading never marks the entry dirty.
    /// </summary>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        ObtaVex.Services.UiThemeApplicator.Apply(this);
        global::ObtaVex.Services.TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
        using var dbContext = _databaseManager.GetActiveYearContext();
        // Runs on every load against the active year database before any of its tables are read
        // here.
        TransactionDatabaseSchemaUpgrader.EnsureUpToDate(dbContext);
        AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, dbContext, DocumentType.DebitNote, PreviewNoteNumber);
        LoadParties();

        // With no note passed in, the screen starts a new return dated today and shows the next
        // number of the selected series.
        if (_debitNote == null)
        {
            NoteDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewNoteNumber();
        }
        else
        {
            BindExisting(_debitNote);
        }

        WireHistoryPanel();
        // ??= keeps a single live-settings watcher while the control stays loaded; Unloaded
        // disposes and nulls it, so a later Loaded creates a fresh one. When settings change it
        // calls ApplyEntrySettings again.
        _liveSettings ??= new TransactionEntryLiveSettings("PurchaseReturn", ApplyEntrySettings);
        ApplyEntrySettings();
        WireKeyboardNavigation();
        global::ObtaVex.Services.TransactionEntryUiHelper.ConfigureEntryItemsGrid(ItemsGrid, "PurchaseReturn", EntryGridSettingsKey);
        global::ObtaVex.Services.TransactionEntryInitialFocusHelper.FocusHeader(
            this,
            GetVisibleHeaderFields,
            TryShowSeriesHelpForInitialFocus);
        WireEntryDirtyTracking();
        InitDraftSupport();
        // Dirty tracking only becomes active here, after every load step has finished.
        _suppressDirtyTracking = false;
    }

    /// <summary>
    /// The draft host is notified even while tracking is suppressed, so autosave can still be
    /// scheduled during programmatic changes; only the dirty flag is held back.
    /// </summary>
    private void MarkEntryDirty()
    {
        if (!_suppressDirtyTracking)
            _entryDirty = true;
        NotifyDraftChanged();
    }

    private void WireEntryDirtyTracking()
    {
        // Party and series combos and the date, reason and source invoice text boxes mark the
        // entry dirty. The source invoice date box is not in this list.
        TransactionEntryExitHelper.WireDirtyTracking(
            () => _suppressDirtyTracking,
            MarkEntryDirty,
            [PartyCombo, SeriesCombo],
            [NoteDateText, ReasonText, SourceInvoiceNoText]);
        // Changes to the line collection itself also mark the entry dirty.
        TransactionEntryExitHelper.WireCollectionDirtyTracking(() => _suppressDirtyTracking, MarkEntryDirty, _items, _items);
    }

    /// <summary>
    /// If the user declines the close prompt nothing happens. If they accept, OnDraftDiscarded is
    /// passed so the helper can drop the draft; the flag is then cleared so the close callback and
    /// MDI close run without another prompt.
    /// </summary>
    private void CloseEntry()
    {
        if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Purchase Return", Window.GetWindow(this), OnDraftDiscarded))
            return;
        _entryDirty = false;
        _onCloseCallback?.Invoke();
        MdiNavigationHelper.CloseHostingMdi(this);
    }

    /// <summary>
    /// Used by the initial focus helper: only a new return with more than one series opens the
    /// series dropdown on entry; for existing notes or a single series it reports false so normal
    /// header focus applies.
    /// </summary>
    private bool TryShowSeriesHelpForInitialFocus()
    {
        if (_debitNote != null)
            return false;
        if (SeriesCombo.ItemsSource is not System.Collections.IList list || list.Count <= 1)
            return false;
        ShowSeriesHelp();
        return true;
    }

    /// <summary>
    /// Reads the screen's header settings and applies visibility, tab order and editable grid
    /// columns. A key with no stored setting counts as visible. Each bordered block collapses only
    /// when all of its fields are hidden.
    /// </summary>
    private void ApplyEntrySettings()
    {
        var settings = TransactionEntrySettingsService.GetSettings("PurchaseReturn");
        bool HeaderVisible(string key) => settings.HeaderFields.FirstOrDefault(j => j.Key == key)?.IsVisible ?? true;
        var seriesVis = HeaderVisible("Series");
        var noteNoVis = HeaderVisible("NoteNo");
        var dateVis = HeaderVisible("Date");
        SeriesCombo.Visibility = seriesVis ? Visibility.Visible : Visibility.Collapsed;
        NoteNoText.Visibility = noteNoVis ? Visibility.Visible : Visibility.Collapsed;
        NoteDateText.Visibility = dateVis ? Visibility.Visible : Visibility.Collapsed;
        DocBlockBorder.Visibility = seriesVis || noteNoVis || dateVis ? Visibility.Visible : Visibility.Collapsed;

        var partyVis = HeaderVisible("Party");
        PartyCombo.Visibility = partyVis ? Visibility.Visible : Visibility.Collapsed;
        PartyBlockBorder.Visibility = partyVis ? Visibility.Visible : Visibility.Collapsed;

        var reasonVis = HeaderVisible("Reason");
        var srcInvNoVis = HeaderVisible("SourceInvoiceNo");
        var srcInvDateVis = HeaderVisible("SourceInvoiceDate");
        ReasonText.Visibility = reasonVis ? Visibility.Visible : Visibility.Collapsed;
        SourceInvoiceNoText.Visibility = srcInvNoVis ? Visibility.Visible : Visibility.Collapsed;
        SourceInvoiceDateText.Visibility = srcInvDateVis ? Visibility.Visible : Visibility.Collapsed;
        RefsBlockBorder.Visibility = reasonVis || srcInvNoVis || srcInvDateVis ? Visibility.Visible : Visibility.Collapsed;

        // Tab order for header fields.
        var headerMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
        {
            ["Series"] = SeriesCombo,
            ["NoteNo"] = NoteNoText,
            ["Date"] = NoteDateText,
            ["Party"] = PartyCombo,
            ["Reason"] = ReasonText,
            ["SourceInvoiceNo"] = SourceInvoiceNoText,
            ["SourceInvoiceDate"] = SourceInvoiceDateText
        };
        // Tab indexes follow the configured header field order; the same map and settings are kept
        // for keyboard navigation and for GetVisibleHeaderFields.
        TransactionEntryUiHelper.ApplyTabIndex(headerMap, settings.HeaderFields);
        _headerFieldMap = headerMap;
        _headerFieldSettings = settings.HeaderFields;
        // Rebuilt on every settings change, so grid Enter/arrow navigation follows the current
        // column configuration.
        _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
            ItemsGrid, "PurchaseReturn", EntryGridSettingsKey);

        ApplySeriesNavigationRules();
    }

    /// <summary>Series is skipped in the tab order when only one series is available.</summary>
    private void ApplySeriesNavigationRules()
    {
        // With zero or one series the combo is never a tab stop, whatever the settings say.
        // Otherwise it is a tab stop only if the setting is both visible and TabStop. With no
        // Series setting at all, IsTabStop is left as it was.
        var seriesField = TransactionEntrySettingsService.GetSettings("PurchaseReturn").HeaderFields
            .FirstOrDefault(f => f.Key == "Series");
        if (SeriesCombo.ItemsSource is System.Collections.IList list && list.Count <= 1)
        {
            SeriesCombo.IsTabStop = false;
            return;
        }
        if (seriesField != null)
            SeriesCombo.IsTabStop = seriesField.IsVisible && seriesField.TabStop;
    }

    /// <summary>
    /// Returns early if already wired, or if ApplyEntrySettings has not yet produced the header
    /// map.
    /// </summary>
    private void WireKeyboardNavigation()
    {
        if (_headerNavigationWired || _headerFieldMap == null)
            return;
        _headerNavigationWired = true;

        var customTypedHandlers = new Dictionary<FrameworkElement, Action>
        {
            [PartyCombo] = ShowPartyHelp,
            [SeriesCombo] = ShowSeriesHelp
        };
        // Every header field swallows F1; only the series and party fields then open their help,
        // and the other fields just ignore the key. Distinct prevents a field mapped twice from
        // getting two handlers.
        foreach (var element in _headerFieldMap.Values.Distinct())
        {
            element.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.F1) return;
                e.Handled = true;
                if (element == SeriesCombo) ShowSeriesHelp();
                else if (element == PartyCombo) ShowPartyHelp();
            };
        }

        // Typing in party or series opens their help through the custom handlers; moving past the
        // last visible header field calls MoveToItemsGrid.
        TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
            _headerFieldMap,
            GetVisibleHeaderFields,
            customTypedHandlers,
            MoveToItemsGrid);
        TransactionFieldInputHelper.AttachDateField(NoteDateText);

        // Auto-help opens the picker for party and series; the id lambdas let it tell whether a
        // value is already chosen.
        AutoHelpService.AttachAutoHelp(PartyCombo, ShowPartyHelp, () => PartyCombo.SelectedValue as int?);
        AutoHelpService.AttachAutoHelp(SeriesCombo, ShowSeriesHelp, () => SeriesCombo.SelectedValue as int?);
    }

    /// <summary>
    /// Returns no fields until ApplyEntrySettings has run; afterwards it returns the visible header
    /// fields in configured tab order, with series accepted only when several series exist.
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

    private void MoveToItemsGrid()
    {
        // Deferred at Input priority so focus moves after the current key event is finished and
        // does not get taken back by the header field's own handling.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            ItemsGrid.Focus();
            if (_items.Count > 0)
            {
                // An empty grid just gets focus. Otherwise the first row's first editable column
                // gets focus, or "Qty" if no column is editable.
                var firstColumn = _editableGridColumns.FirstOrDefault() ?? "Qty";
                FocusGridCell(0, firstColumn);
            }
        }), DispatcherPriority.Input);
    }

    private void FocusGridCell(int rowIndex, string columnKey)
    {
        TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnKey);
    }

    /// <summary>
    /// Enter is tried first because on the last row it adds a new line through the manual product
    /// picker. Other keys go to the general grid navigation, which can send focus back to the first
    /// visible header field.
    /// </summary>
    private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter on the last grid row adds a new line.
        if (global::ObtaVex.Services.TransactionEntryItemGridNavigationHelper.TryHandleEnterKey(
                e, ItemsGrid, _editableGridColumns,
                FocusGridCell,
                () => AddManualLine_Click(this, new RoutedEventArgs())))
        {
            return;
        }

        TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(e, ItemsGrid, _editableGridColumns,
            FocusGridCell,
            () => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields));
    }

    /// <summary>
    /// Lists active parties ordered by name, starting from the combo's current id or typed text.
    /// Cancelling leaves the combo as it was; a pick selects it, notifies auto-help, and moves to
    /// the next header field or the grid.
    /// </summary>
    private void ShowPartyHelp()
    {
        using var ctx = _databaseManager.GetMasterContext();
        var ms = new MasterSelectionService(ctx, new ObtaVex.Services.ThemeService());
        var currentId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
        var selected = ms.ShowEntityHelp<Party>(
            "Select Supplier",
            q => q.Where(p => p.IsActive).OrderBy(p => p.Name),
            TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, currentId),
            currentId,
            "Party",
            null,
            "Party",
            null,
            "1000");
        if (selected != null)
        {
            TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
            AutoHelpService.NotifyMasterSelected(PartyCombo);
            TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(PartyCombo, GetVisibleHeaderFields, MoveToItemsGrid);
        }
    }

    /// <summary>
    /// Opens the dropdown only when there is a real choice; with zero or one series the call does
    /// nothing.
    /// </summary>
    private void ShowSeriesHelp()
    {
        if (SeriesCombo.ItemsSource is not System.Collections.IList list || list.Count <= 1)
            return;
        SeriesCombo.IsDropDownOpen = true;
        SeriesCombo.Focus();
    }

    /// <summary>
    /// Disposes only the history host and live settings; the draft host is released by the Unloaded
    /// handler added in InitDraftSupport.
    /// </summary>
    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
        _historyHost?.Dispose();
        _historyHost = null;
        _liveSettings?.Dispose();
        _liveSettings = null;
    }

    /// <summary>
    /// Any previous host is disposed first so a second Loaded does not leave two overlays attached.
    /// The delegates let the host read the current party, product and row, and write a chosen
    /// history row back through ApplyHistoryRowToLine.
    /// </summary>
    private void WireHistoryPanel()
    {
        _historyHost?.Dispose();
        _historyHost = new global::ObtaVex.Services.TransactionEntryInlineHistoryHost(
            ItemsGrid,
            InlineHistoryOverlayShell,
            EntryBodyGrid,
            InlineHistoryOverlay,
            App.Services.GetRequiredService<global::ObtaVex.Services.Interfaces.ICrossYearHistoryService>(),
            () => PartyCombo.SelectedValue as int?,
            GetActiveLineProductId,
            GetCurrentRowIndex,
            ApplyHistoryRowToLine,
            global::ObtaVex.Services.Interfaces.EntryHistoryContext.Purchase,
            "PurchaseReturn");

        // When an existing note is loaded the party is already set before this runs, so history is
        // loaded now instead of waiting for a party change.
        if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            _historyHost.OnPartyChanged();
    }

    /// <summary>
    /// Prefers the current cell's row and falls back to SelectedIndex, which is -1 when nothing is
    /// selected.
    /// </summary>
    private int GetCurrentRowIndex()
    {
        if (ItemsGrid.CurrentCell.Item != null)
            return ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
        return ItemsGrid.SelectedIndex;
    }

    /// <summary>
    /// Uses the current cell's line, then the selected line, and finally the last line in the
    /// collection that has a product, so history can still show something when focus is elsewhere.
    /// </summary>
    private int? GetActiveLineProductId()
    {
        if (ItemsGrid.CurrentCell.Item is PurchaseReturnLineItem cur && cur.ProductId > 0)
            return cur.ProductId;
        if (ItemsGrid.SelectedItem is PurchaseReturnLineItem sel && sel.ProductId > 0)
            return sel.ProductId;
        return _items.LastOrDefault(i => i.ProductId > 0)?.ProductId;
    }

    /// <summary>
    /// Only a row index inside the collection and a line with a product are updated. A blank batch
    /// or a non-positive rate in the history row leaves the line's value unchanged.
    /// </summary>
    private void ApplyHistoryRowToLine(PartyItemHistory row)
    {
        var idx = GetCurrentRowIndex();
        if (idx < 0 || idx >= _items.Count)
            return;

        var line = _items[idx];
        if (line.ProductId <= 0)
            return;

        if (!string.IsNullOrWhiteSpace(row.BatchNo))
            line.BatchNo = row.BatchNo;
        if (row.Rate > 0)
            line.Rate = row.Rate;

        // Tax is re-applied so an untaxed return keeps zero GST, then totals are redone;
        // Items.Refresh redraws the cells the grid would not otherwise update.
        ApplyPurchaseLineTax(line);
        RecalculateHeaderTotal();
        ItemsGrid.Items.Refresh();
    }

    private void ItemsGrid_CurrentCellChanged(object sender, EventArgs e)
    {
        RefreshFooterSummary();
        _historyHost?.OnGridLineFocus();
    }

    private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshFooterSummary();
        _historyHost?.OnGridLineFocus();
    }

    /// <summary>
    /// Returns a line only while the grid has keyboard focus and the current or selected row has a
    /// product; otherwise the footer falls back to the bill-level summary.
    /// </summary>
    private PurchaseReturnLineItem? GetActiveLine()
    {
        if (!ItemsGrid.IsKeyboardFocusWithin)
            return null;
        if (ItemsGrid.CurrentCell.Item is PurchaseReturnLineItem cur && cur.ProductId > 0)
            return cur;
        if (ItemsGrid.SelectedItem is PurchaseReturnLineItem sel && sel.ProductId > 0)
            return sel;
        return null;
    }

    private void RefreshFooterSummary()
    {
        if (GetActiveLine() is { } line)
            ApplyLineFooterSummary(line);
        else
            ApplyBillFooterSummary();
    }

    /// <summary>
    /// Opens a master context to get the product's division and, when the line has no pack, the
    /// product's pack from the master. The line rate is passed as both rate arguments to the
    /// rate-details helper, and the closing and batch-closing quantities it returns are formatted
    /// for the context bar.
    /// </summary>
    private void ApplyLineFooterSummary(PurchaseReturnLineItem item)
    {
        using var master = _databaseManager.GetMasterContext();
        var division = global::ObtaVex.Services.TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
        var pack = item.Pack;
        if (string.IsNullOrWhiteSpace(pack) && item.ProductId > 0)
        {
            pack = master.Products.AsNoTracking()
                .Where(p => p.Id == item.ProductId)
                .Select(p => p.Pack)
                .FirstOrDefault() ?? string.Empty;
        }

        var details = global::ObtaVex.Services.TransactionEntrySummaryHelper.ResolveLineRateDetails(
            _databaseManager, item.ProductId, item.BatchNo, item.Rate, item.Rate, 0m, 0m);
        var snap = new global::ObtaVex.Services.EntryLineSummarySnapshot { IsLineScope = true };
        global::ObtaVex.Services.TransactionEntryUiHelper.ApplyLineContextBar(
            LineContextItemText, LineContextPackText, LineContextCompanyText, LineContextSchemeText, SummaryScopeText,
            LineContextItemClosingText, LineContextBatchClosingText, snap,
            item.ProductName, pack, null, division,
            global::ObtaVex.Services.TransactionEntrySummaryHelper.FormatClosingQty(details.ItemClosingQty),
            global::ObtaVex.Services.TransactionEntrySummaryHelper.FormatBatchClosingQty(details));
    }

    /// <summary>
    /// Passing null for every value with IsLineScope false switches the context bar back to the
    /// whole-bill view.
    /// </summary>
    private void ApplyBillFooterSummary()
    {
        var snap = new global::ObtaVex.Services.EntryLineSummarySnapshot { IsLineScope = false };
        global::ObtaVex.Services.TransactionEntryUiHelper.ApplyLineContextBar(
            LineContextItemText, LineContextPackText, LineContextCompanyText, LineContextSchemeText, SummaryScopeText,
            LineContextItemClosingText, LineContextBatchClosingText, snap, null, null, null, null, null, null);
    }


    /// <summary>
    /// The party combo is set up lazily; parties are found through help and search rather than a
    /// full list loaded here.
    /// </summary>
    private void LoadParties()
    {
        TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
    }

    /// <summary>
    /// Loads an existing note into the screen, replacing the current lines. The tax check is set
    /// with ApplyTaxTick suppressed because the lines are not loaded yet; each new line then goes
    /// through ApplyPurchaseLineTax, which reads the checkbox just set.
    /// </summary>
    private void BindExisting(DebitNote note)
    {
        _suppressTaxTick = true;
        TaxApplicableCheck.IsChecked = note.TaxApplicable;
        _suppressTaxTick = false;
        NoteNoText.Text = note.NoteNo;
        NoteDateText.Text = DateEntryService.ToDisplayString(note.NoteDate);
        // isEditMode true is passed so the note's own series is selected.
        TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, note.DocumentSeriesId, isEditMode: true);
        using (var ctx = _databaseManager.GetMasterContext())
        {
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, note.PartyId);
        }
        ReasonText.Text = note.Reason ?? string.Empty;
        UpdateInterState();

        // SourceInvoiceNo/Date not stored on DebitNote directly; we derive from linked purchase invoice if available.
        if (note.LinkedPurchaseInvoiceId is { } piId)
        {
            using var year = _databaseManager.GetActiveYearContext();
            var pi = year.PurchaseInvoices.AsNoTracking()
                .Where(pi => pi.Id == piId)
                .Select(pi => new { pi.InvoiceNo, pi.InvoiceDate })
                .FirstOrDefault();
            if (pi != null)
            {
                SourceInvoiceNoText.Text = pi.InvoiceNo ?? string.Empty;
                SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(pi.InvoiceDate);
                ApplySourceInvoiceToLines(pi.InvoiceNo ?? string.Empty, pi.InvoiceDate);
            }
        }

        _items.Clear();
        using var productContext = _databaseManager.GetMasterContext();
        var productNames = productContext.Products.AsNoTracking().ToDictionary(p => p.Id, p => p.ItemName);
        int snoBE = 1;
        // A note with null Items loads as an empty grid; serial numbers are reassigned 1, 2, 3 in
        // item order instead of being read from the stored items.
        foreach (var item in note.Items ?? new List<DebitNoteItem>())
        {
            var line = new PurchaseReturnLineItem
            {
                SerialNo = snoBE++,
                ProductId = item.ProductId,
                ProductName = productNames.GetValueOrDefault(item.ProductId) ?? $"#{item.ProductId}",
                BatchNo = item.BatchNo ?? string.Empty,
                Expiry = item.Expiry ?? string.Empty,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                ConversionFactor = ObtaVex.Services.ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                Rate = item.Rate,
                Discount1 = item.Discount1,
                Discount2 = item.Discount2,
                Discount3 = item.Discount3,
                Discount4 = item.Discount4,
                GSTRate = item.GSTRate,
                SourceDisposition = item.SourceDisposition,
                SourceSupplierPoolEntryId = item.SourceSupplierPoolEntryId,
                SourceSelfExpiryPoolEntryId = item.SourceSelfExpiryPoolEntryId,
            };
            ApplyPurchaseLineTax(line);
            _items.Add(line);
        }

        // The header total is set here; CellEditEnding and the add, remove and tax paths keep it
        // current after this.
        RecalculateHeaderTotal();
    }

    /// <summary>
    /// Shows the next number for the selected series in the note-number box; the number actually
    /// stored comes back from the save.
    /// </summary>
    private void PreviewNoteNumber()
    {
        AccountingVoucherEntrySupport.PreviewVoucherNumber(
            NoteNoText,
            _databaseManager,
            DocumentType.DebitNote,
            SeriesCombo.SelectedValue as int?);
    }

    private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An existing note keeps its stored number, so only new entries re-preview when the series
        // changes.
        if (_debitNote == null)
            PreviewNoteNumber();
    }

    private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Party changes drive the GST type label and reload the history panel.
        UpdateInterState();
        _historyHost?.OnPartyChanged();
    }

    /// <summary>
    /// With no positive party id the return is treated as local and the label shows "—". Otherwise
    /// the party is compared against the active firm's GSTIN to decide between Inter-State and
    /// Local.
    /// </summary>
    private void UpdateInterState()
    {
        if (!(PartyCombo.SelectedValue is int intV && intV > 0))
        {
            _isInterState = false;
            GstTypeText.Text = "—";
            return;
        }

        using var ctx = _databaseManager.GetMasterContext();
        var firmGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
        _isInterState = global::ObtaVex.Services.TransactionLevyFooterHelper.DetermineInterState(ctx, intV, firmGstin);
        GstTypeText.Text = _isInterState ? "Inter-State" : "Local";
    }

    /// <summary>
    /// Programmatic check changes in BindExisting are ignored through _suppressTaxTick.
    /// </summary>
    private void TaxApplicableCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressTaxTick) return;
        ApplyTaxTick(TaxApplicableCheck.IsChecked == true);
    }

    /// <summary>
    /// When tax is switched on, each line first gets its cached rate back. Lines with no positive
    /// rate and nothing cached get their product's tax rate, with all such products loaded in a
    /// single query; products without a tax record get 0. When tax is switched off,
    /// ApplyPurchaseLineTax caches and zeroes every positive rate.
    /// </summary>
    private void ApplyTaxTick(bool taxed)
    {
        var productRates = new Dictionary<int, decimal>();
        if (taxed)
        {
            // Only products that actually need a database rate are queried, de-duplicated, so the
            // database is skipped entirely when every line has a rate or a cache entry.
            var missing = _items
                .Where(line => line.ProductId > 0 && line.GSTRate <= 0 && !_cachedGstRates.ContainsKey(line))
                .Select(line => line.ProductId)
                .Distinct()
                .ToList();
            if (missing.Count > 0)
            {
                using var ctx = _databaseManager.GetMasterContext();
                productRates = ctx.Products.AsNoTracking().Include(product => product.Tax).Where(product => missing.Contains(product.Id)).ToDictionary(product => product.Id, product => product.Tax?.Rate ?? 0m);
            }
        }
        foreach (var line in _items)
        {
            if (taxed)
            {
                // A cached rate wins over whatever the line holds now; the product rate is used
                // only for lines still at zero.
                if (_cachedGstRates.TryGetValue(line, out var cached) && cached > 0)
                    line.GSTRate = cached;
                else if (line.GSTRate <= 0 && productRates.TryGetValue(line.ProductId, out var dbRate))
                    line.GSTRate = dbRate;
            }

            ApplyPurchaseLineTax(line);
        }
        RecalculateHeaderTotal();
    }

    /// <summary>
    /// This is the single point where the tax tick affects a line: untaxed returns always end with
    /// a zero GST rate, and a positive rate is cached first so it can come back. Amounts are
    /// recalculated in both cases.
    /// </summary>
    private void ApplyPurchaseLineTax(PurchaseReturnLineItem line)
    {
        if (TaxApplicableCheck.IsChecked != true)
        {
            if (line.GSTRate > 0)
                _cachedGstRates[line] = line.GSTRate;
            if (line.GSTRate != 0) line.GSTRate = 0;
        }
        line.RecalculateAmounts();
    }

    /// <summary>
    /// Valid dates are rewritten in normalized form; text that does not parse is left as typed, and
    /// ExecuteSaveAsync rejects it later.
    /// </summary>
    private void DateField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb && DateEntryService.TryParse(tb.Text, out _, out var normalized))
            tb.Text = normalized;
    }

    /// <summary>
    /// Looks up the typed invoice number in the active year by exact match on the trimmed text and
    /// takes the first hit. A blank or unknown number clears the date and the source invoice on
    /// every line.
    /// </summary>
    private async void SourceInvoiceNoText_LostFocus(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text))
        {
            SourceInvoiceDateText.Text = string.Empty;
            ClearSourceInvoiceOnLines();
            return;
        }

        using var year = _databaseManager.GetActiveYearContext();
        var no = SourceInvoiceNoText.Text.Trim();
        var pi = await year.PurchaseInvoices.AsNoTracking()
            .Where(pi => pi.InvoiceNo == no)
            .Select(pi => new { pi.InvoiceNo, pi.InvoiceDate, pi.PartyId })
            .FirstOrDefaultAsync();
        if (pi == null)
        {
            SourceInvoiceDateText.Text = string.Empty;
            ClearSourceInvoiceOnLines();
            return;
        }

        SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(pi.InvoiceDate);
        // The invoice's party is applied only when no supplier is chosen yet, so a supplier picked
        // by the user is never replaced.
        if (PartyCombo.SelectedValue == null && pi.PartyId > 0)
        {
            using var ctx = _databaseManager.GetMasterContext();
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, pi.PartyId);
        }

        // Every current line is stamped with the invoice; lines added afterwards are not stamped
        // by this call.
        ApplySourceInvoiceToLines(pi.InvoiceNo, pi.InvoiceDate);
    }

    private void ApplySourceInvoiceToLines(string invoiceNo, DateTime invoiceDate)
    {
        foreach (var line in _items)
        {
            line.SourceInvoiceNo = invoiceNo;
            line.SourceInvoiceDate = invoiceDate;
        }
    }

    private void ClearSourceInvoiceOnLines()
    {
        foreach (var line in _items)
        {
            line.SourceInvoiceNo = string.Empty;
            line.SourceInvoiceDate = null;
        }
    }

    /// <summary>
    /// Tax and totals are recomputed for the edited row whenever a cell edit ends.
    /// </summary>
    private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row.Item is PurchaseReturnLineItem line)
            ApplyPurchaseLineTax(line);
        RecalculateHeaderTotal();
    }

    private void RecalculateHeaderTotal()
    {
        // Sums NetAmount over all lines and formats with "N2"; for example lines of 1000 and 234.5
        // show 1,234.50 in a culture that groups thousands with commas.
        HeaderNetTotalText.Text = _items.Sum(x => x.NetAmount).ToString("N2");
    }

    /// <summary>
    /// Supplier-side division filter for pool queries.
    /// </summary>
    private async Task<List<int>> ResolveSupplierDivisionFilterAsync()
    {
        // With no supplier the filter is empty; the pool handlers also use that empty list to pick
        // which "no rows" hint to show.
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            return new List<int>();

        return await _poolQueryService.GetSupplierCompanyDivisionIdsAsync(partyId);
    }

    /// <summary>
    /// Needs a supplier; pending customer RTS rows are fetched for that party and its division
    /// filter and shown in a picker. Each picked row becomes a line sourced from the customer RTS
    /// pool, with its pool entry id kept for the engine.
    /// </summary>
    private async void CustomerRtsPool_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                MessageBox.Show("Select a supplier before picking customer RTS pool items.",
                    "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var divisionIds = await ResolveSupplierDivisionFilterAsync();
            var rows = await _poolQueryService.GetPendingCustomerRtsPoolAsync(partyId, divisionIds);
            if (rows.Count == 0)
            {
                var hint = divisionIds.Count > 0
                    ? " No pending Customer RTS for this supplier's mapped companies. Check sales returns used Return to Supplier, and products belong to the mapped division."
                    : " Create a sales return / sales return challan with Return to Supplier disposition first.";
                MessageBox.Show("No pending customer RTS pool entries." + hint,
                    "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new ReturnPoolPickerWindow("Customer RTS Pool", rows.Cast<object>(), true)
            {
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() != true)
                return;

            // Rows are read through dynamic, so a missing property fails only at run time; such an
            // exception ends in the catch below and shows its message, and lines added before it
            // stay in the grid.
            foreach (dynamic row in picker.GetSelectedRows())
            {
                AddPoolLine(
                    row.ProductId,
                    row.ProductName,
                    row.BatchNo,
                    row.ExpiryDate,
                    row.IssueQty,
                    row.Rate,
                    Models.Enums.PurchaseReturnSourceDisposition.FromCustomerRtsPool,
                    supplierPoolId: row.PoolEntryId,
                    selfExpiryPoolId: null);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Same flow as the customer pool, but the pending query takes only the division filter, not
    /// the party id; the supplier check still has to pass first.
    /// </summary>
    private async void SelfExpiryPool_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                MessageBox.Show("Select a supplier before picking self expiry pool items.",
                    "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var divisionIds = await ResolveSupplierDivisionFilterAsync();
            // With an empty division list, the query receives no division restriction from this
            // code.
            var rows = await _poolQueryService.GetPendingSelfExpiryPoolAsync(divisionIds);
            if (rows.Count == 0)
            {
                var hint = divisionIds.Count > 0
                    ? " No pending self-expiry RTS for this supplier's mapped companies. Check Self Expiry used Stock Less + RTS pool, and the product belongs to the mapped division."
                    : " Create a Self Expiry entry with disposition Stock Less + RTS pool first.";
                MessageBox.Show("No pending self expiry pool entries." + hint,
                    "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var picker = new ReturnPoolPickerWindow("Self Expiry Pool", rows.Cast<object>(), false)
            {
                Owner = Window.GetWindow(this)
            };
            if (picker.ShowDialog() != true)
                return;

            foreach (dynamic row in picker.GetSelectedRows())
            {
                AddPoolLine(
                    row.ProductId,
                    row.ProductName,
                    row.BatchNo,
                    row.ExpiryDate,
                    row.IssueQty,
                    row.Rate,
                    Models.Enums.PurchaseReturnSourceDisposition.FromSelfExpiryPool,
                    supplierPoolId: null,
                    selfExpiryPoolId: row.PoolEntryId);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The GST rate comes from the product's tax record, or 0 if it has none. Expiry is stored as
    /// MM/yyyy text, for example March 2025 becomes "03/2025". The serial number is the line count
    /// plus one, and ApplyPurchaseLineTax zeroes the rate if the return is untaxed.
    /// </summary>
    private void AddPoolLine(int productId, string productName, string batchNo, DateTime? expiryDate,
        decimal qty, decimal rate, Models.Enums.PurchaseReturnSourceDisposition disposition,
        int? supplierPoolId, int? selfExpiryPoolId)
    {
        using var master = _databaseManager.GetMasterContext();
        var gstRate = master.Products.AsNoTracking()
            .Include(p => p.Tax)
            .FirstOrDefault(p => p.Id == productId)?.Tax?.Rate ?? 0;

        var line = new PurchaseReturnLineItem
        {
            SerialNo = _items.Count + 1,
            ProductId = productId,
            ProductName = productName,
            BatchNo = batchNo,
            Expiry = expiryDate?.ToString("MM/yyyy") ?? string.Empty,
            Qty = qty,
            Rate = rate,
            GSTRate = gstRate,
            SourceDisposition = disposition,
            SourceSupplierPoolEntryId = supplierPoolId,
            SourceSelfExpiryPoolEntryId = selfExpiryPoolId
        };

        ApplyPurchaseLineTax(line);
        _items.Add(line);
        RecalculateHeaderTotal();
    }

    /// <summary>
    /// A manual pick creates a ManualNoStock line with product, name and GST rate only; quantity,
    /// batch and rate are left for the user, and ExecuteSaveAsync enforces them. Cancelling the
    /// picker adds nothing.
    /// </summary>
    private void AddManualLine_Click(object sender, RoutedEventArgs e)
    {
        using var master = _databaseManager.GetMasterContext();
        var selection = new MasterSelectionService(master, new ObtaVex.Services.ThemeService());
        var selected = selection.ShowSelectionWindow<Product>(
            "Select Product",
            MasterSelectionService.GetProductColumns(),
            query => query.Where(p => p.IsActive));

        if (selected == null) return;

        // A second master context reloads the chosen product together with its tax record to get
        // the GST rate.
        using var productContext = _databaseManager.GetMasterContext();
        var product = productContext.Products.AsNoTracking()
            .Include(p => p.Tax)
            .FirstOrDefault(p => p.Id == selected.Id);

        var line = new PurchaseReturnLineItem
        {
            SerialNo = _items.Count + 1,
            ProductId = selected.Id,
            ProductName = selected.ItemName,
            GSTRate = product?.Tax?.Rate ?? 0,
            SourceDisposition = Models.Enums.PurchaseReturnSourceDisposition.ManualNoStock
        };

        ApplyPurchaseLineTax(line);
        _items.Add(line);
        RecalculateHeaderTotal();
    }

    private void RemoveLine_Click(object sender, RoutedEventArgs e)
    {
        if (ItemsGrid.SelectedItem is not PurchaseReturnLineItem line) return;
        _items.Remove(line);
        int sno = 1;
        foreach (var item in _items) item.SerialNo = sno++;
        RecalculateHeaderTotal();
    }

    /// <summary>
    /// async void, so every failure is caught here and shown; _isSaving is reset in finally whether
    /// the save succeeded, failed validation or threw.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_isSaving) return;

        try
        {
            _isSaving = true;
            if (!await ExecuteSaveAsync()) return;

            // After a successful save the post-save helper gets the list refresh, close and
            // reset-for-new callbacks plus the print-after-save choice, and decides among them.
            TransactionEntryPostSaveHelper.AfterSuccessfulSave(new TransactionEntryPostSaveActions
            {
                ScreenKey = "PurchaseReturn",
                DocumentId = _currentDocumentId,
                SuccessMessage = "Purchase return saved successfully.",
                OnListRefresh = _onSaveCallback,
                OnClose = CloseEntry,
                OnResetForNew = ResetForNewEntry,
                PrintRequested = PrintAfterSaveCheck?.IsChecked == true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Save Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isSaving = false;
        }
    }

    /// <summary>
    /// Print, preview and export all need a saved, clean document, so each asks to save first when
    /// that is not the case.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDocumentSavedForActionAsync("print")) return;
        global::ObtaVex.Services.TransactionEntryPostSaveHelper.TryPrintDocument("PurchaseReturn", _currentDocumentId);
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDocumentSavedForActionAsync("preview")) return;
        global::ObtaVex.Services.TransactionEntryPostSaveHelper.TryPreviewDocument("PurchaseReturn", _currentDocumentId, null, true, this);
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!await EnsureDocumentSavedForActionAsync("export")) return;
        var result = App.Services.GetRequiredService<global::ObtaVex.Services.TransactionBillExportService>()
            .ExportWithDialog("PurchaseReturn", _currentDocumentId);
        // Cancelling the export dialog comes back as a failure with the message "Export
        // cancelled.", which is not shown as a warning.
        if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Reloads the note and its items from the active year database, discarding unsaved changes
    /// without asking, and leaves the screen in edit mode and not dirty.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDocumentId <= 0)
        {
            MessageBox.Show("Nothing to refresh for a new unsaved return.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var context = _databaseManager.GetActiveYearContext();
            var note = context.DebitNotes.Include(n => n.Items).FirstOrDefault(n => n.Id == _currentDocumentId);
            if (note == null)
            {
                MessageBox.Show("Purchase return not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _isEditMode = true;
            BindExisting(note);
            _entryDirty = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns true at once for a saved note with no pending edits. Otherwise the user must agree
    /// to save; declining, a save already running, failed validation or an exception all return
    /// false. Success also refreshes the owning list.
    /// </summary>
    private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
    {
        if (_currentDocumentId > 0 && !_entryDirty)
            return true;
        var result = MessageBox.Show($"Save the return before {actionName}?", "Save required", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return false;
        if (_isSaving) return false;
        try
        {
            _isSaving = true;
            if (!await ExecuteSaveAsync()) return false;
            _entryDirty = false;
            _onSaveCallback?.Invoke();
            // Success is judged by the document id after saving, so the print or export that
            // follows always has a real id.
            return _currentDocumentId > 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally { _isSaving = false; }
    }

    /// <summary>
    /// Called by the post-save helper to start a fresh return in the same screen: id 0, edit mode
    /// off, Save shown again, conversion data dropped, today's date, next number previewed and no
    /// lines.
    /// </summary>
    private void ResetForNewEntry()
    {
        global::ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseReturn");
        _isEditMode = false;
        _currentDocumentId = 0;
        _prefilledConversionDto = null;
        EditToolbar.ShowSave = true;
        PartyCombo.SelectedValue = null;
        ReasonText.Text = string.Empty;
        SourceInvoiceNoText.Text = string.Empty;
        SourceInvoiceDateText.Text = string.Empty;
        NoteDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
        PreviewNoteNumber();
        _items.Clear();
        RecalculateHeaderTotal();
        _entryDirty = false;
    }

    private async Task SaveAsync() => await ExecuteSaveAsync();

    /// <summary>
    /// Validation runs in this order: read-only load (silent false), supplier, at least one line,
    /// and then per line product, qty/free, and batch for manual lines; the note date comes last.
    /// The first failure shows a message and stops. On success the engine creates or updates the
    /// note and the screen takes its number and id.
    /// </summary>
    private async Task<bool> ExecuteSaveAsync()
    {
        if (_loadReadOnly) return false;
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
        {
            MessageBox.Show("Please select a supplier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        if (_items.Count == 0)
        {
            MessageBox.Show("Add at least one line item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        foreach (var line in _items)
        {
            if (line.ProductId <= 0)
            {
                MessageBox.Show("Product is required on all lines.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Quantity and free quantity are checked by the shared billing settings rule, and the
            // product name is appended to its error message.
            if (!StockBillingSettings.TryValidateLineQtyAndFree(line.Qty, line.FreeQty, false, out var qtyErr))
            {
                MessageBox.Show($"{qtyErr} ({line.ProductName})", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Only manual lines are checked for batch, because pool lines carry their batch from
            // the pool entry. The batch helper may fill the batch before the check, and a blank
            // batch blocks the save only when batches are shown in inventory settings.
            if (line.SourceDisposition == Models.Enums.PurchaseReturnSourceDisposition.ManualNoStock)
            {
                line.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, line.ProductId, line.BatchNo);
                if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(line.BatchNo))
                {
                    MessageBox.Show($"Batch is required for genuine return line: {line.ProductName}.", "Validation",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
        }

        if (!DateEntryService.TryParse(NoteDateText.Text, out var noteDate, out _))
        {
            MessageBox.Show("Enter a valid note date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The link is resolved by exact invoice number in the active year; an unknown number saves
        // with no link rather than failing.
        int? linkedPurchaseInvoiceId = null;
        var srcInvNo = SourceInvoiceNoText.Text?.Trim();
        if (!string.IsNullOrEmpty(srcInvNo))
        {
            using var year = _databaseManager.GetActiveYearContext();
            linkedPurchaseInvoiceId = year.PurchaseInvoices.AsNoTracking().Where(pi => pi.InvoiceNo == srcInvNo).Select(pi => (int?)pi.Id).FirstOrDefault();
        }

        // A null Id tells the engine this is a new return. The tax flag is sent with the lines,
        // whose GST rates are already zero when untaxed.
        var dto = new ObtaVex.Models.DTOs.PurchaseReturnDto
        {
            Id = _currentDocumentId <= 0 ? null : _currentDocumentId,
            NoteDate = noteDate,
            PartyId = partyId,
            DocumentSeriesId = SeriesCombo.SelectedValue as int?,
            LinkedPurchaseInvoiceId = linkedPurchaseInvoiceId,
            Reason = ReasonText.Text?.Trim() ?? string.Empty,
            TaxApplicable = TaxApplicableCheck.IsChecked == true,
            Items = _items.Select(line =>
            {
                return new ObtaVex.Models.DTOs.PurchaseReturnItemDto
                {
                    ProductId = line.ProductId,
                    BatchNo = line.BatchNo,
                    Expiry = line.Expiry,
                    Qty = line.Qty,
                    FreeQty = line.FreeQty,
                    ConversionFactor = ObtaVex.Services.ProductUnitConversionService.NormalizeFactor(line.ConversionFactor),
                    Rate = line.Rate,
                    Discount1 = line.Discount1,
                    Discount2 = line.Discount2,
                    Discount3 = line.Discount3,
                    Discount4 = line.Discount4,
                    GSTRate = line.GSTRate,
                    SourceDisposition = line.SourceDisposition,
                    SourceSupplierPoolEntryId = line.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = line.SourceSelfExpiryPoolEntryId,
                    SourceItemId = line.SourceItemId,
                    SourceDocumentId = line.SourceDocumentId,
                    SourceChallanNo = line.SourceChallanNo,
                    SourceChallanDate = line.SourceChallanDate,
                };
            }).ToList()
        };
        // Returns built from challans keep their source document type and ids, so the engine
        // receives which challans were converted.
        if (_prefilledConversionDto != null)
        {
            dto.SourceDocumentType = _prefilledConversionDto.SourceDocumentType;
            dto.SourceDocumentIds = _prefilledConversionDto.SourceDocumentIds;
        }

        // The choice of update or save depends only on whether a positive id exists, so a restored
        // edit draft updates its original note.
        DebitNote saved = _currentDocumentId > 0
            ? await _transactionEngine.UpdatePurchaseReturn(dto)
            : await _transactionEngine.SavePurchaseReturn(dto);

        NoteNoText.Text = saved.NoteNo;
        _currentDocumentId = saved.Id;
        _isEditMode = saved.Id > 0;
        _entryDirty = false;
        // Clears the stored draft only after the database save succeeded; any exception above
        // leaves the draft in place.
        OnDraftSavedSuccessfully();
        return true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CloseEntry();
    }

    // --- Pending Challan button ---
    private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
    {
        // Challan conversion is offered only after a supplier is chosen, and its id is passed to
        // the conversion window; a cancelled window or one with no result changes nothing.
        if (PartyCombo.SelectedValue is not int pid || pid <= 0)
        {
            MessageBox.Show("Select a supplier first.", "Pending Challan", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var win = new ChallanConversionWindow(true, false, true, pid) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() == true && win.ResultPurchaseReturnDto != null)
            ApplyFromConversionDto(win.ResultPurchaseReturnDto);
    }

    /// <summary>
    /// Replaces the date, reason, party and all lines with the converted DTO, renumbering serials
    /// from 1. The series changes only when the DTO carries one. Each line goes through
    /// ApplyPurchaseLineTax, so an unticked tax box zeroes the converted GST rates.
    /// </summary>
    public void ApplyFromConversionDto(PurchaseReturnDto dto)
    {
        _prefilledConversionDto = dto;
        NoteDateText.Text = DateEntryService.ToDisplayString(dto.NoteDate);
        if (dto.DocumentSeriesId.HasValue)
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, dto.DocumentSeriesId, isEditMode: false);
        ReasonText.Text = dto.Reason ?? string.Empty;
        UpdateInterState();

        _items.Clear();
        using var master = _databaseManager.GetMasterContext();
        // Selecting the party here can raise the combo's selection change, which recomputes the
        // GST type and reloads history for the new supplier.
        TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, dto.PartyId);
        var productNames = master.Products.AsNoTracking().ToDictionary(p => p.Id, p => p.ItemName);
        int snoApply = 1;
        foreach (var item in dto.Items)
        {
            var line = new PurchaseReturnLineItem
            {
                SerialNo = snoApply++,
                ProductId = item.ProductId,
                ProductName = productNames.GetValueOrDefault(item.ProductId) ?? $"#{item.ProductId}",
                BatchNo = item.BatchNo ?? string.Empty,
                Expiry = item.Expiry ?? string.Empty,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                ConversionFactor = ObtaVex.Services.ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                Rate = item.Rate,
                Discount1 = item.Discount1,
                Discount2 = item.Discount2,
                Discount3 = item.Discount3,
                Discount4 = item.Discount4,
                GSTRate = item.GSTRate,
                SourceDisposition = item.SourceDisposition,
                SourceSupplierPoolEntryId = item.SourceSupplierPoolEntryId,
                SourceSelfExpiryPoolEntryId = item.SourceSelfExpiryPoolEntryId,
                SourceItemId = item.SourceItemId,
                SourceDocumentId = item.SourceDocumentId,
                SourceChallanNo = item.SourceChallanNo,
                SourceChallanDate = item.SourceChallanDate,
            };
            ApplyPurchaseLineTax(line);
            _items.Add(line);
        }

        RecalculateHeaderTotal();
    }

    /// <summary>
    /// Uses the saved id when there is one, otherwise the id of the note passed in, or 0. The
    /// amount comes only from the note passed in, so a return first saved in this session sends 0.
    /// </summary>
    public void OpenAccountPostings()
    {
        var documentId = _currentDocumentId > 0 ? _currentDocumentId : _debitNote?.Id ?? 0;
        var title = _debitNote?.NoteNo ?? NoteNoText.Text?.Trim();
        var amount = _debitNote?.NetAmount ?? 0m;
        global::ObtaVex.Services.TransactionAccountPostingLauncher.TryOpenForDocument(
            DocumentType.DebitNote,
            documentId,
            title,
            amount,
            true,
            this);
    }

    /// <summary>
    /// Keys are tried in a fixed order: posting key, F6 to toggle the history panel, print/preview
    /// shortcuts, then the common save and close shortcuts. The first handler that accepts the key
    /// stops the rest.
    /// </summary>
    private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (global::ObtaVex.Services.TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
        {
            return;
        }

        if (e.Key == Key.F6)
        {
            e.Handled = true;
            _historyHost?.TogglePanel();
            return;
        }
        if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs())))
        {
            return;
        }
        AccountingVoucherEntrySupport.HandleCommonShortcuts(e,
            () => Save_Click(sender, new RoutedEventArgs()),
            CloseEntry);
    }
}
