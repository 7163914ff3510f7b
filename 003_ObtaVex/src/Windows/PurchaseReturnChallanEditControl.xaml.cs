/*
 * A WPF entry screen for creating, editing or viewing purchase return challans, with a line grid
 * backed by an observable collection. The constructor stores dependencies and flags. The Loaded
 * handler then prepares series, party, header layout, keyboard navigation, inline history, dirty
 * tracking and draft support, in that order, and finally clears the suppress flag. Lines come from
 * manual product picks or from the customer RTS and self expiry pools. Each edit path recalculates
 * line amounts and then the header net total. Saving validates the form, builds a DTO and hands it
 * to the transaction engine, while the dirty flag and draft host decide whether closing prompts
 * and whether unsaved work is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.Windows
{
    public partial class PurchaseReturnChallanEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Created by InitDraftSupport during Loaded and disposed on Unloaded, so it is null before
        /// the first load and after unload. The public draft methods use null-conditional calls and
        /// do nothing in those periods.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;

        /// <summary>
        /// The same "PurchaseReturnChallan" key is passed to settings, printing, export, history
        /// and the draft envelope, so any change to it has to be made in all of those places.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => "PurchaseReturnChallan";

        string ITransactionEntryDraftProvider.ScreenTitle => TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseReturnChallan");

        public void InitDraftSupport()
        {
            // The host gets a lambda rather than the flag's value, so every time it asks it sees
            // the current _entryDirty.
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // The host is disposed from this handler, not from UserControl_Unloaded, which only
            // releases the history and live-settings objects.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        public void NotifyDraftChanged()
        {
            // Reached from MarkEntryDirty on every tracked header or line change, including
            // changes made while dirty tracking is suppressed.
            _draftHost?.ScheduleSave();
        }

        public void OnDraftSavedSuccessfully()
        {
            // Called at the end of ExecuteSaveAsync, once the engine has returned the saved
            // challan, so the stored draft is cleared only after a real save.
            _draftHost?.ClearDraftAfterSave();
        }

        public void OnDraftDiscarded()
        {
            // Handed to TransactionEntryExitHelper.TryAcceptClose in CloseEntry as the callback
            // for when the user discards unsaved work.
            _draftHost?.DiscardDraft();
        }

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// Forwards to the explicit interface implementation so callers holding the concrete
        /// control type can restore a draft without a cast.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) => ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// Reports content when a supplier is picked, when any line has a product and a non-zero
        /// quantity or free quantity, or when reason, remarks or source invoice number hold text. A
        /// line with a product but zero in both quantities does not count. Date and series are not
        /// checked, so a form holding only its defaults reports no content.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                return true;
            if (_items.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
                return true;
            return !string.IsNullOrWhiteSpace(ReasonText.Text)
                || !string.IsNullOrWhiteSpace(RemarksText.Text)
                || !string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text);
        }

        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            // Lines without a product are dropped. Expiry is kept as raw text, and ExpiryDate is
            // filled only when ExpiryDateService can parse that text; otherwise it is null.
            var lines = _items.Where(i => i.ProductId > 0).Select(i => new PurchaseReturnDraftItemLine
            {
                SerialNo = i.SerialNo,
                ProductId = i.ProductId,
                Pack = i.Pack,
                BatchNo = i.BatchNo,
                Expiry = i.Expiry,
                ExpiryDate = ExpiryDateService.TryParse(i.Expiry, out var xd, out _) ? xd : null,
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
                SourceDisposition = i.SourceDisposition,
                SourceSupplierPoolEntryId = i.SourceSupplierPoolEntryId,
                SourceSelfExpiryPoolEntryId = i.SourceSelfExpiryPoolEntryId,
                SourceItemId = i.SourceItemId,
                SourceDocumentId = i.SourceDocumentId,
                SourceChallanNo = i.SourceChallanNo,
                SourceChallanDate = i.SourceChallanDate
            }).ToList();

            // Header values are captured as the user sees them: the date as raw text, and the
            // party as both id and display text. This lets a party typed but never resolved still
            // come back on restore.
            var payload = new PurchaseReturnChallanEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                ChallanDateText = ChallanDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                Reason = ReasonText.Text,
                Items = lines
            };
            // The header total is stored as formatted "N2" text, so it is parsed back here. If
            // parsing fails, headerNet stays 0 and the draft summary shows a zero total.
            decimal.TryParse(HeaderNetTotalText.Text, out var headerNet);
            // This summary describes the draft without deserialising the payload; the item count
            // comes from the mapper over the captured lines, not from _items.
            var summaryRow = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(lines),
                NetTotal = headerNet,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };
            // The envelope ties the payload to the current user, the financial year and the screen
            // key, and carries the edit mode and document id so a restore can tell a new entry
            // from an edit.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                "PurchaseReturnChallan",
                TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseReturnChallan"),
                _isEditMode,
                _currentDocumentId,
                summaryRow,
                payload);
        }

        /// <summary>
        /// Returns without touching the form when the payload cannot be deserialised. Otherwise it
        /// overwrites the header and all lines, and rebuilds amounts from the stored rates rather
        /// than from saved totals.
        /// </summary>
        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            var payload = draft.DeserializePayload<PurchaseReturnChallanEntryDraftPayload>();
            if (payload is null) return;

            // While this is true, MarkEntryDirty does not set _entryDirty, so the many
            // programmatic control changes below are not each counted as edits.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                // A draft with no date text falls back to today rather than leaving the date box
                // empty.
                ChallanDateText.Text = payload.ChallanDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                // A positive party id is resolved through the master database. Otherwise the saved
                // display text is put back as plain combo text without a selected value, and the
                // supplier check in ExecuteSaveAsync then rejects it until a party is picked.
                if (payload.PartyId is > 0)
                {
                    using var db = _databaseManager.GetMasterContext();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, db, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                {
                    PartyCombo.Text = payload.PartyDisplayName;
                }
                // Series selection uses the restored edit mode, not the mode the control was
                // constructed with.
                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                ReasonText.Text = payload.Reason ?? string.Empty;
                _items.Clear();
                using (var masterDb = _databaseManager.GetMasterContext())
                {
                    // All product names are loaded once into a dictionary instead of one query per
                    // line. A product id no longer in the master shows as "#" plus the id, for
                    // example "#42".
                    var productNames = masterDb.Products.AsNoTracking()
                        .ToDictionary(p => p.Id, p => p.ItemName);
                    foreach (var line in payload.Items)
                    {
                        var row = new PurchaseReturnLineItem
                        {
                            SerialNo = line.SerialNo,
                            ProductId = line.ProductId,
                            ProductName = productNames.GetValueOrDefault(line.ProductId) ?? $"#{line.ProductId}",
                            BatchNo = line.BatchNo ?? string.Empty,
                            Expiry = line.Expiry ?? (line.ExpiryDate.HasValue ? ExpiryDateService.ToDisplayString(line.ExpiryDate) : string.Empty),
                            Qty = line.Qty,
                            FreeQty = line.FreeQty,
                            ConversionFactor = line.ConversionFactor,
                            Rate = line.Rate,
                            Discount1 = line.Discount1,
                            Discount2 = line.Discount2,
                            Discount3 = line.Discount3,
                            Discount4 = line.Discount4,
                            GSTRate = line.GSTRate,
                            MRP = line.Mrp,
                            SourceDisposition = line.SourceDisposition,
                            SourceSupplierPoolEntryId = line.SourceSupplierPoolEntryId,
                            SourceSelfExpiryPoolEntryId = line.SourceSelfExpiryPoolEntryId,
                            SourceItemId = line.SourceItemId,
                            SourceDocumentId = line.SourceDocumentId,
                            SourceChallanNo = line.SourceChallanNo,
                            SourceChallanDate = line.SourceChallanDate
                        };
                        // Line amounts are not part of the draft line, so each row is recalculated
                        // from rate, quantity, discounts and GST before it is added.
                        row.RecalculateAmounts();
                        _items.Add(row);
                    }
                }
                // Inter-state status depends on the restored party, so it is recomputed after the
                // party is applied; the header total follows once all lines exist.
                UpdateInterState();
                RecalculateHeaderTotal();
                // A restored draft is unsaved work by definition, so it is marked dirty and
                // closing will ask for confirmation.
                _entryDirty = true;
            }
            finally
            {
                // Runs even if a lookup throws, so dirty tracking is never left switched off after
                // a failed restore.
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Picks the year flagged active, falls back to the first year in the list, and returns
        /// null when no years exist; the draft summary then has no year label.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        /// <summary>
        /// The grid's ItemsSource. Every add, remove and restore path changes this collection and
        /// then calls RecalculateHeaderTotal, and saving reads the lines from here.
        /// </summary>
        private readonly ObservableCollection<PurchaseReturnLineItem> _items = new();
        /// <summary>
        /// The challan passed in; null means a new entry. Loaded uses it to choose between binding
        /// and numbering, series changes use it to decide whether to preview a number, and it also
        /// drives initial series help and account postings.
        /// </summary>
        private readonly PurchaseReturnChallan? _challan;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IGSTEngine _gstEngine;
        private readonly PurchaseReturnPoolQueryService _poolQueryService;
        /// <summary>
        /// True when opened for edit or read-only. ExecuteSaveAsync and Refresh_Click set it after
        /// the challan exists, and ResetForNewEntry clears it.
        /// </summary>
        private bool _isEditMode;
        private readonly bool _loadReadOnly;
        /// <summary>
        /// Zero for an unsaved challan. A positive value makes ExecuteSaveAsync call Update instead
        /// of Save, and lets print, preview and export skip the save prompt when the form is clean.
        /// </summary>
        private int _currentDocumentId;
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Shared by Save_Click and EnsureDocumentSavedForActionAsync so a second save cannot start
        /// while one is awaiting the engine.
        /// </summary>
        private bool _isSaving;
        private bool _entryDirty;
        /// <summary>
        /// Starts true so values set in the constructor and during Loaded are not treated as user
        /// edits; the last step of Loaded clears it.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        /// <summary>
        /// Set by UpdateInterState from the selected party and the active firm GSTIN; false
        /// whenever no party is selected.
        /// </summary>
        private bool _isInterState;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private TransactionEntryLiveSettings? _liveSettings;
        /// <summary>
        /// Filled by ApplyEntrySettings. Until then GetVisibleHeaderFields returns an empty array
        /// and WireKeyboardNavigation returns without wiring anything.
        /// </summary>
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        /// <summary>
        /// Ensures header key handlers are attached only once, even if Loaded runs again.
        /// </summary>
        private bool _headerNavigationWired;
        /// <summary>
        /// Column keys in editable order, rebuilt by ApplyEntrySettings. Enter-key navigation and
        /// the first cell focused by MoveToItemsGrid both use this array.
        /// </summary>
        private string[] _editableGridColumns = Array.Empty<string>();
        private const string EntryGridSettingsKey = "PurchaseReturnChallanEdit";

        /// <summary>
        /// Two pairs of callback parameters are accepted. onSaveCallback takes precedence over
        /// onSaved, and onCloseCallback over onClose; the second of each pair is used only when the
        /// first is null.
        /// </summary>
        public PurchaseReturnChallanEditControl(PurchaseReturnChallan? challan, IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine, bool isEditMode = false, Action? onSaveCallback = null, Action? onCloseCallback = null,
            bool loadReadOnly = false, Action? onSaved = null, Action? onClose = null)
        {
            InitializeComponent();
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck,
                "PurchaseReturnChallan");
            _challan = challan;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            // Resolved from the App.Services container, so the container must be built before this
            // control is constructed.
            _gstEngine = App.Services!.GetRequiredService<IGSTEngine>();
            _poolQueryService = App.Services!.GetRequiredService<PurchaseReturnPoolQueryService>();
            // A read-only open is also treated as an edit of an existing document.
            _isEditMode = isEditMode || loadReadOnly;
            _currentDocumentId = challan?.Id ?? 0;
            _onSaveCallback = onSaveCallback ?? onSaved;
            _onCloseCallback = onCloseCallback ?? onClose;
            // Opened read-only (Party Status drill-down): Save is hidden and ExecuteSaveAsync refuses.
            _loadReadOnly = loadReadOnly;
            // Hiding Save covers the toolbar; ExecuteSaveAsync separately returns false for
            // read-only, which covers keyboard shortcuts and action prompts.
            EditToolbar.ShowSave = !loadReadOnly;
            ItemsGrid.ItemsSource = _items;
        }

        /// <summary>
        /// The order of steps matters. The schema check runs before any active-year query, and
        /// series are loaded before a challan number is previewed. ApplyEntrySettings must build
        /// the header map before WireKeyboardNavigation. Tracking and drafts are wired only after
        /// the initial values are in place, and suppression ends last.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            using var db = _databaseManager.GetActiveYearContext();
            // Runs before the series load reads active-year tables, so those queries see the
            // current schema.
            TransactionDatabaseSchemaUpgrader.EnsureUpToDate(db);
            // PreviewChallanNumber is passed in as the callback for series changes made by the
            // loader.
            AccountingVoucherEntrySupport.LoadDocumentSeries(SeriesCombo, db, DocumentType.PurchaseReturnChallan, PreviewChallanNumber);
            LoadParties();
            // A new entry gets today's date and a previewed number; an existing challan is bound
            // from its stored values instead.
            if (_challan == null)
            {
                ChallanDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
                PreviewChallanNumber();
            }
            else
                BindExisting(_challan);

            WireHistoryPanel();
            // Created only once; it is given ApplyEntrySettings as its callback, and the direct
            // call below applies the settings now.
            if (_liveSettings == null)
                _liveSettings = new TransactionEntryLiveSettings("PurchaseReturnChallan", ApplyEntrySettings);
            ApplyEntrySettings();
            WireKeyboardNavigation();
            TransactionEntryUiHelper.ConfigureEntryItemsGrid(ItemsGrid, "PurchaseReturnChallan", EntryGridSettingsKey);
            TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);
            WireEntryDirtyTracking();
            InitDraftSupport();
            // Cleared as the final step, so every value set above stays out of the dirty flag.
            _suppressDirtyTracking = false;
        }

        /// <summary>
        /// Only the dirty flag respects suppression; the draft host is asked to schedule a save
        /// either way.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        private void WireEntryDirtyTracking()
        {
            // Tracks the party and series combos and the date and reason boxes; other header
            // fields are not passed to this helper.
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                new[] { PartyCombo, SeriesCombo },
                new[] { ChallanDateText, ReasonText });
            // Line additions and removals in _items are routed to MarkEntryDirty through the same
            // suppression check; the collection is passed for both arguments.
            TransactionEntryExitHelper.WireCollectionDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                _items,
                _items);
        }

        /// <summary>
        /// When TryAcceptClose declines, the entry stays open. Otherwise the dirty flag is cleared
        /// before the close callback and the MDI close, so nothing downstream prompts a second
        /// time.
        /// </summary>
        private void CloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Purchase Return Challan",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;
            _entryDirty = false;
            _onCloseCallback?.Invoke();
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        /// <summary>
        /// Only new entries with more than one series open the series dropdown on first focus.
        /// Returning true tells the focus helper the dropdown has taken focus.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_challan is not null)
                return false;
            if (SeriesCombo.ItemsSource is not IList series || series.Count <= 1)
                return false;
            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Shows or hides each header control and the three border blocks from saved entry
        /// settings, then rebuilds tab order, the header map and the editable grid columns.
        /// </summary>
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("PurchaseReturnChallan");
            // A key missing from settings counts as visible, because a null IsVisible is not equal
            // to false. For example, with no "Remarks" entry, RemarksText stays visible.
            bool HeaderVisible(string key) => settings.HeaderFields.FirstOrDefault(k => k.Key == key)?.IsVisible != false;

            { var v = HeaderVisible("Series"); SeriesCombo.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            { var v = HeaderVisible("NoteNo"); ChallanNoText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            { var v = HeaderVisible("Date"); ChallanDateText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            // A block border collapses only when every field in it is hidden; one visible field
            // keeps the block shown.
            DocBlockBorder.Visibility = HeaderVisible("Series") || HeaderVisible("NoteNo") || HeaderVisible("Date")
                ? Visibility.Visible : Visibility.Collapsed;

            { var v = HeaderVisible("Party"); PartyCombo.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            PartyBlockBorder.Visibility = HeaderVisible("Party") ? Visibility.Visible : Visibility.Collapsed;

            { var v = HeaderVisible("Reason"); ReasonText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            { var v = HeaderVisible("SourceInvoiceNo"); SourceInvoiceNoText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            { var v = HeaderVisible("SourceInvoiceDate"); SourceInvoiceDateText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            { var v = HeaderVisible("Remarks"); RemarksText.Visibility = v ? Visibility.Visible : Visibility.Collapsed; }
            RefsBlockBorder.Visibility = HeaderVisible("Reason") || HeaderVisible("SourceInvoiceNo")
                || HeaderVisible("SourceInvoiceDate") || HeaderVisible("Remarks")
                ? Visibility.Visible : Visibility.Collapsed;

            // Case-insensitive keys let settings refer to fields without matching case. This map
            // feeds tab indexes, visible-field ordering and keyboard wiring.
            var headerFieldMap = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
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
            TransactionEntryUiHelper.ApplyTabIndex(headerFieldMap, settings.HeaderFields);
            _headerFieldMap = headerFieldMap;
            _headerFieldSettings = settings.HeaderFields;
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid, "PurchaseReturnChallan", EntryGridSettingsKey);
            // Runs after ApplyTabIndex, so the series combo's IsTabStop written here is the last
            // write in this method.
            ApplySeriesNavigationRules();
        }

        /// <summary>
        /// With zero or one series the combo is never a tab stop. With several, it follows the
        /// settings row's visibility and tab-stop flags. When ItemsSource is not a list, the
        /// settings branch is used; when no settings row exists, IsTabStop is left unchanged.
        /// </summary>
        private void ApplySeriesNavigationRules()
        {
            var seriesField = TransactionEntrySettingsService.GetSettings("PurchaseReturnChallan")
                .HeaderFields.FirstOrDefault(f => f.Key == "Series");
            if (SeriesCombo.ItemsSource is IList series && series.Count <= 1)
            {
                SeriesCombo.IsTabStop = false;
                return;
            }

            if (seriesField is not null)
                SeriesCombo.IsTabStop = seriesField.IsVisible && seriesField.TabStop;
        }

        private void WireKeyboardNavigation()
        {
            // Returns early on repeat calls and before ApplyEntrySettings has built the map.
            if (_headerNavigationWired || _headerFieldMap is null)
                return;

            _headerNavigationWired = true;

            var comboHelpHandlers = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = ShowPartyHelp,
                [SeriesCombo] = ShowSeriesHelp
            };

            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                // F1 is marked handled on every header field, but only the series and party combos
                // open a help; on the text fields F1 is just swallowed.
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key != Key.F1) return;
                    e.Handled = true;
                    if (element == SeriesCombo) ShowSeriesHelp();
                    else if (element == PartyCombo) ShowPartyHelp();
                };
            }

            // The combo help handlers serve the header navigation helper, and MoveToItemsGrid is
            // the step taken after the last visible header field.
            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(_headerFieldMap,
                GetVisibleHeaderFields, comboHelpHandlers, MoveToItemsGrid);
            TransactionFieldInputHelper.AttachDateField(ChallanDateText);
            // Auto help gets a getter for the current selected id rather than a fixed value, so it
            // reads the combo state each time it runs.
            AutoHelpService.AttachAutoHelp(PartyCombo, ShowPartyHelp, (() => PartyCombo.SelectedValue as int?));
            AutoHelpService.AttachAutoHelp(SeriesCombo, ShowSeriesHelp, (() => SeriesCombo.SelectedValue as int?));
        }

        /// <summary>
        /// Returns no fields until settings have been applied; otherwise it returns the visible
        /// header controls in the order the settings define.
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap is null || _headerFieldSettings is null)
                return Array.Empty<UIElement>();

            return TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(_headerFieldMap, _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
        }

        private void MoveToItemsGrid()
        {
            // Deferred at Input priority so focus moves after the current key event has finished.
            // With no lines only the grid gets focus; otherwise row 0 gets focus at the first
            // editable column, or "Qty" when none are configured.
            Dispatcher.BeginInvoke(() =>
            {
                ItemsGrid.Focus();
                if (_items.Count > 0)
                    FocusGridCell(0, _editableGridColumns.FirstOrDefault() ?? "Qty");
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusGridCell(int rowIndex, string columnKey)
            => TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnKey);

        /// <summary>
        /// Enter is tried first. The helper is given a callback that runs AddManualLine_Click,
        /// which opens the product picker. Other navigation keys go to the second helper, whose
        /// exit callback returns focus to the first visible header field.
        /// </summary>
        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (TransactionEntryItemGridNavigationHelper.TryHandleEnterKey(
                    e, ItemsGrid, _editableGridColumns, FocusGridCell, () => AddManualLine_Click(this, new RoutedEventArgs())))
                return;

            TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                e, ItemsGrid, _editableGridColumns, FocusGridCell,
                () => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields));
        }

        private void ShowPartyHelp()
        {
            using var db = _databaseManager.GetMasterContext();
            var masterHelp = new MasterSelectionService(db, new ThemeService());
            var currentPartyId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
            // Lists only active parties ordered by name, seeded with the current combo text or id.
            // A cancelled dialog returns null and leaves the combo unchanged.
            var selected = masterHelp.ShowEntityHelp<Party>("Select Supplier",
                query => query.Where(p => p.IsActive).OrderBy(p => p.Name),
                TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, currentPartyId),
                currentPartyId, "Party", preferredPartyAccountGroupCode: "1000");
            if (selected is null) return;
            TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
            AutoHelpService.NotifyMasterSelected(PartyCombo);
            // After a pick the combo value is set, auto help is told a master was chosen, and
            // focus advances to the next header field or into the grid.
            TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(PartyCombo, GetVisibleHeaderFields, MoveToItemsGrid);
        }

        private void ShowSeriesHelp()
        {
            // With one or no series there is nothing to choose, so no dropdown opens.
            if (SeriesCombo.ItemsSource is not IList source || source.Count <= 1)
                return;

            SeriesCombo.IsDropDownOpen = true;
            SeriesCombo.Focus();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Releases the history host and live settings; the draft host is released by the
            // handler added in InitDraftSupport.
            _historyHost?.Dispose();
            _historyHost = null;
            _liveSettings?.Dispose();
            _liveSettings = null;
        }

        private void WireHistoryPanel()
        {
            // Disposes any earlier host first, so a repeated Loaded does not leave two hosts on
            // the same grid.
            _historyHost?.Dispose();
            // The host gets getters for party, active product and row index plus
            // ApplyHistoryRowToLine, so it always reads live grid state and writes back through
            // this control.
            _historyHost = new TransactionEntryInlineHistoryHost(
                ItemsGrid,
                InlineHistoryOverlayShell,
                EntryBodyGrid,
                InlineHistoryOverlay,
                App.Services!.GetRequiredService<ICrossYearHistoryService>(),
                () => PartyCombo.SelectedValue as int?,
                GetActiveLineProductId,
                GetCurrentRowIndex,
                ApplyHistoryRowToLine,
                EntryHistoryContext.Purchase,
                "PurchaseReturnChallan");

            // When an existing challan was bound earlier in Loaded, its party is already selected,
            // so the host is told at once instead of waiting for a selection change.
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                _historyHost.OnPartyChanged();
        }

        private int GetCurrentRowIndex()
        {
            // Prefers the current cell's row and falls back to SelectedIndex, which is -1 when
            // nothing is selected.
            return ItemsGrid.CurrentCell.Item is not null
                ? ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item)
                : ItemsGrid.SelectedIndex;
        }

        private int? GetActiveLineProductId()
        {
            // Checks the current cell, then the selected row, then the last line with a product.
            // It returns null when no line has a product.
            if (ItemsGrid.CurrentCell.Item is PurchaseReturnLineItem current && current.ProductId > 0)
                return current.ProductId;
            if (ItemsGrid.SelectedItem is PurchaseReturnLineItem selected && selected.ProductId > 0)
                return selected.ProductId;

            return _items.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Writes a history row into the current line only. The line is left alone when the row
        /// index is out of range or the line has no product. Batch is copied only when non-blank
        /// and rate only when above zero, so a history rate of 0 keeps the line's rate.
        /// </summary>
        private void ApplyHistoryRowToLine(Services.Interfaces.PartyItemHistory row)
        {
            var index = GetCurrentRowIndex();
            if (index < 0 || index >= _items.Count)
                return;

            var line = _items[index];
            if (line.ProductId <= 0)
                return;

            if (!string.IsNullOrWhiteSpace(row.BatchNo))
                line.BatchNo = row.BatchNo!;
            if (row.Rate > decimal.Zero)
                line.Rate = row.Rate;

            line.RecalculateAmounts();
            RecalculateHeaderTotal();
            // Refreshes the grid so the changed batch and rate show in the cells.
            ItemsGrid.Items.Refresh();
        }

        private void ItemsGrid_CurrentCellChanged(object? sender, EventArgs e)
        {
            // Both grid events refresh the footer and tell the history host which line is active.
            RefreshFooterSummary();
            _historyHost?.OnGridLineFocus();
        }

        private void ItemsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshFooterSummary();
            _historyHost?.OnGridLineFocus();
        }

        private PurchaseReturnLineItem? GetActiveLine()
        {
            // A line counts as active only while keyboard focus is inside the grid and the line
            // has a product; otherwise the footer shows bill scope.
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is PurchaseReturnLineItem current && current.ProductId > 0)
                    return current;
                if (ItemsGrid.SelectedItem is PurchaseReturnLineItem selected && selected.ProductId > 0)
                    return selected;
            }
            return null;
        }

        private void RefreshFooterSummary()
        {
            var activeLine = GetActiveLine();
            if (activeLine is not null)
            {
                ApplyLineFooterSummary(activeLine);
                return;
            }

            ApplyBillFooterSummary();
        }

        private void ApplyLineFooterSummary(PurchaseReturnLineItem item)
        {
            using var db = _databaseManager.GetMasterContext();
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(db, item.ProductId);
            var packing = item.Pack;
            // Uses the line's pack and reads the product's Pack from the master only when the line
            // has none, falling back to empty text.
            if (string.IsNullOrWhiteSpace(packing) && item.ProductId > 0)
                packing = db.Products.AsNoTracking()
                    .Where(p => p.Id == item.ProductId)
                    .Select(p => p.Pack)
                    .FirstOrDefault() ?? string.Empty;
            // Looks up item and batch closing quantities for the footer from the product, batch
            // and the line rate.
            var rateDetails = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager, item.ProductId, item.BatchNo,
                item.Rate, item.Rate, 0m, 0m);
            var snapshot = new EntryLineSummarySnapshot { IsLineScope = true };
            TransactionEntryUiHelper.ApplyLineContextBar(LineContextItemText, LineContextPackText,
                LineContextCompanyText, LineContextSchemeText, SummaryScopeText,
                LineContextItemClosingText, LineContextBatchClosingText, snapshot,
                item.ProductName, packing, null, division,
                TransactionEntrySummaryHelper.FormatClosingQty(rateDetails.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rateDetails));
        }

        private void ApplyBillFooterSummary()
        {
            // Bill scope passes nulls for every line-specific value, which clears the line context
            // bar.
            var snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
            TransactionEntryUiHelper.ApplyLineContextBar(LineContextItemText, LineContextPackText,
                LineContextCompanyText, LineContextSchemeText, SummaryScopeText,
                LineContextItemClosingText, LineContextBatchClosingText, snapshot,
                null, null, null, null, null, null);
        }

        private void LoadParties()
        {
            // The party combo is set up for lazy loading, so parties are fetched when needed
            // rather than listed here.
            TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);
        }

        /// <summary>
        /// Rebuilds header and lines from a stored challan. Serial numbers restart at 1 in stored
        /// order, expiry is shown as "MM/yyyy", and conversion factors are normalised. A null Items
        /// collection produces an empty grid.
        /// </summary>
        private void BindExisting(PurchaseReturnChallan challan)
        {
            ChallanNoText.Text = challan.ChallanNo;
            ChallanDateText.Text = DateEntryService.ToDisplayString(challan.ChallanDate);
            // Series is applied in edit mode here regardless of _isEditMode.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, challan.DocumentSeriesId, true);
            using (var masterDb = _databaseManager.GetMasterContext())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, masterDb, challan.PartyId);
            }
            ReasonText.Text = challan.Reason ?? string.Empty;
            RemarksText.Text = challan.Remarks ?? string.Empty;
            // Runs after the party is selected, because inter-state status is derived from that
            // party.
            UpdateInterState();
            _items.Clear();
            using var db = _databaseManager.GetMasterContext();
            // Loads all product names once, as in RestoreDraft; a missing product shows as "#"
            // plus its id.
            var productNames = db.Products.AsNoTracking().ToDictionary(p => p.Id, p => p.ItemName);
            var serial = 1;
            foreach (var line in challan.Items ?? new List<PurchaseReturnChallanItem>())
            {
                var item = new PurchaseReturnLineItem
                {
                    SerialNo = serial++,
                    ProductId = line.ProductId,
                    ProductName = productNames.GetValueOrDefault(line.ProductId) ?? $"#{line.ProductId}",
                    BatchNo = line.BatchNo ?? string.Empty,
                    Expiry = line.ExpiryDate?.ToString("MM/yyyy") ?? string.Empty,
                    Qty = line.Qty,
                    ConversionFactor = Services.ProductUnitConversionService.NormalizeFactor(line.ConversionFactor),
                    Rate = line.Rate,
                    Discount1 = line.Discount1,
                    Discount2 = line.Discount2,
                    Discount3 = line.Discount3,
                    Discount4 = line.Discount4,
                    GSTRate = line.GSTRate,
                    SourceDisposition = line.SourceDisposition,
                    SourceSupplierPoolEntryId = line.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = line.SourceSelfExpiryPoolEntryId
                };
                item.RecalculateAmounts();
                _items.Add(item);
            }
            RecalculateHeaderTotal();
        }

        private void PreviewChallanNumber()
        {
            AccountingVoucherEntrySupport.PreviewVoucherNumber(ChallanNoText, _databaseManager,
                DocumentType.PurchaseReturnChallan, SeriesCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Only new entries get a previewed number; an existing challan keeps its stored number.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_challan == null) PreviewChallanNumber();
        }

        private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateInterState();
            _historyHost?.OnPartyChanged();
        }

        private void UpdateInterState()
        {
            // A missing or non-int selection is treated as party 0, which resets inter-state to
            // false without a database call.
            var partyId = PartyCombo.SelectedValue as int? ?? 0;
            if (partyId <= 0)
            {
                _isInterState = false;
                return;
            }

            using var db = _databaseManager.GetMasterContext();
            var firmGstin = App.Services!.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
            _isInterState = TransactionLevyFooterHelper.DetermineInterState(db, partyId, firmGstin);
        }

        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            // Rewrites the box with the formatted date only when it parses; invalid text is left
            // as typed for save validation to catch.
            if (sender is TextBox field && DateEntryService.TryParse(field.Text, out var dt, out var formatted))
                field.Text = formatted;
        }

        /// <summary>
        /// Blank text clears the source invoice date and the source invoice on every line.
        /// Otherwise the first purchase invoice with the trimmed number is looked up in the active
        /// year. If none is found, the same clearing happens. If one is found, its date is shown,
        /// its party is applied only when no party is chosen yet, and its number and date are
        /// stamped on the lines present at that moment.
        /// </summary>
        private async void SourceInvoiceNoText_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text))
            {
                SourceInvoiceDateText.Text = string.Empty;
                ClearSourceInvoiceOnLines();
                return;
            }

            using var db = _databaseManager.GetActiveYearContext();
            var invoice = await db.PurchaseInvoices.AsNoTracking()
                .Where(pi => pi.InvoiceNo == SourceInvoiceNoText.Text.Trim())
                .Select(pi => new { pi.InvoiceNo, pi.InvoiceDate, pi.PartyId })
                .FirstOrDefaultAsync();

            if (invoice is null)
            {
                SourceInvoiceDateText.Text = string.Empty;
                ClearSourceInvoiceOnLines();
                return;
            }

            SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate);
            if (PartyCombo.SelectedValue == null && invoice.PartyId > 0)
            {
                using var masterDb = _databaseManager.GetMasterContext();
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, masterDb, invoice.PartyId);
            }
            ApplySourceInvoiceToLines(invoice.InvoiceNo, invoice.InvoiceDate);
        }

        /// <summary>
        /// Only lines already in the grid are stamped; lines added afterwards keep empty source
        /// invoice fields until the box loses focus again.
        /// </summary>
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
        /// Recalculates the edited row's amounts and then the header total. Rows that are not line
        /// items only trigger the total.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.Row.Item is PurchaseReturnLineItem item)
                item.RecalculateAmounts();
            RecalculateHeaderTotal();
        }

        private void RecalculateHeaderTotal()
        {
            // Formats with "N2" in the current culture, for example 1234.5 becomes "1,234.50" in
            // en-US. CaptureDraft parses this text back.
            HeaderNetTotalText.Text = _items.Sum(x => x.NetAmount).ToString("N2");
        }

        private async Task<List<int>> ResolveSupplierDivisionFilterAsync()
        {
            // With no supplier the division filter is an empty list, which the pool queries
            // receive as-is.
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                return new List<int>();
            return await _poolQueryService.GetSupplierCompanyDivisionIdsAsync(partyId);
        }

        /// <summary>
        /// Needs a supplier first. The pending RTS rows are filtered by supplier and division, and
        /// the picker allows several rows. Each row's issue quantity and rate become a new line
        /// tagged FromCustomerRtsPool, with the pool entry id in the supplier pool field. A row
        /// missing a property, or with an unexpected type, throws at the dynamic cast, and the
        /// catch shows its message.
        /// </summary>
        private async void CustomerRtsPool_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    MessageBox.Show("Select a supplier before picking customer RTS pool items.", "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var divisionIds = await ResolveSupplierDivisionFilterAsync();
                var rows = await _poolQueryService.GetPendingCustomerRtsPoolAsync(partyId, divisionIds);
                if (rows.Count == 0)
                {
                    // The hint depends on whether the supplier has mapped divisions: with mappings
                    // it points at the division match, without them at creating the source
                    // returns.
                    var hint = divisionIds.Count > 0
                        ? " No pending Customer RTS for this supplier's mapped companies. Check sales returns used Return to Supplier, and products belong to the mapped division."
                        : " Create a sales return / sales return challan with Return to Supplier disposition first.";
                    MessageBox.Show("No pending customer RTS pool entries." + hint, "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var picker = new ReturnPoolPickerWindow("Customer RTS Pool", rows.Cast<object>(), allowMultiSelect: true)
                {
                    Owner = Window.GetWindow(this)
                };
                if (!picker.ShowDialog().GetValueOrDefault()) return;

                foreach (dynamic selected in picker.GetSelectedRows())
                {
                    AddPoolLine(
                        (int)selected.ProductId,
                        (string)selected.ProductName,
                        (string?)selected.BatchNo,
                        (DateTime?)selected.ExpiryDate,
                        (decimal)selected.IssueQty,
                        (decimal)selected.Rate,
                        PurchaseReturnSourceDisposition.FromCustomerRtsPool,
                        supplierPoolId: (int)selected.PoolEntryId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Customer RTS Pool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also needs a supplier, but the pending query is filtered only by the supplier's
        /// divisions, not by the party. The picker allows a single row, which is added as
        /// FromSelfExpiryPool with its id in the self expiry pool field.
        /// </summary>
        private async void SelfExpiryPool_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    MessageBox.Show("Select a supplier before picking self expiry pool items.", "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var divisionIds = await ResolveSupplierDivisionFilterAsync();
                var rows = await _poolQueryService.GetPendingSelfExpiryPoolAsync(divisionIds);
                if (rows.Count == 0)
                {
                    var hint = divisionIds.Count > 0
                        ? " No pending self-expiry RTS for this supplier's mapped companies. Check Self Expiry used Stock Less + RTS pool, and the product belongs to the mapped division."
                        : " Create a Self Expiry entry with disposition Stock Less + RTS pool first.";
                    MessageBox.Show("No pending self expiry pool entries." + hint, "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var picker = new ReturnPoolPickerWindow("Self Expiry Pool", rows.Cast<object>(), allowMultiSelect: false)
                {
                    Owner = Window.GetWindow(this)
                };
                if (!picker.ShowDialog().GetValueOrDefault()) return;

                foreach (dynamic selected in picker.GetSelectedRows())
                {
                    AddPoolLine(
                        (int)selected.ProductId,
                        (string)selected.ProductName,
                        (string?)selected.BatchNo,
                        (DateTime?)selected.ExpiryDate,
                        (decimal)selected.IssueQty,
                        (decimal)selected.Rate,
                        PurchaseReturnSourceDisposition.FromSelfExpiryPool,
                        selfExpiryPoolId: (int)selected.PoolEntryId);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Self Expiry Pool", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a line from a pool row. The GST rate comes from the product's tax and is 0 when
        /// the product or tax is missing. The serial is the current count plus one, and expiry is
        /// formatted "MM/yyyy", which ParseExpiryMonth reads back at save.
        /// </summary>
        private void AddPoolLine(
            int productId,
            string productName,
            string? batchNo,
            DateTime? expiryDate,
            decimal qty,
            decimal rate,
            PurchaseReturnSourceDisposition disposition,
            int? supplierPoolId = null,
            int? selfExpiryPoolId = null)
        {
            using var db = _databaseManager.GetMasterContext();
            var productWithTax = db.Products.AsNoTracking().Include(p => p.Tax)
                .FirstOrDefault(p => p.Id == productId);
            var taxRate = productWithTax?.Tax?.Rate ?? 0m;

            var raw = new PurchaseReturnLineItem
            {
                SerialNo = _items.Count + 1,
                ProductId = productId,
                ProductName = productName,
                BatchNo = batchNo!,
                Expiry = expiryDate?.ToString("MM/yyyy") ?? string.Empty,
                Qty = qty,
                Rate = rate,
                GSTRate = taxRate,
                SourceDisposition = disposition,
                SourceSupplierPoolEntryId = supplierPoolId,
                SourceSelfExpiryPoolEntryId = selfExpiryPoolId
            };
            raw.RecalculateAmounts();
            _items.Add(raw);
            RecalculateHeaderTotal();
        }

        /// <summary>
        /// Opens a picker of active products and then loads the chosen product with its tax in a
        /// second context. The new line starts with zero quantity and ManualNoStock, so save
        /// rejects it until a quantity is entered.
        /// </summary>
        private void AddManualLine_Click(object sender, RoutedEventArgs e)
        {
            using var db = _databaseManager.GetMasterContext();
            var svc = new MasterSelectionService(db, new ThemeService());
            var selected = svc.ShowSelectionWindow<Product>("Select Product", MasterSelectionService.GetProductColumns(),
                query => query.Where(p => p.IsActive));
            if (selected == null) return;

            using var db2 = _databaseManager.GetMasterContext();
            var product = db2.Products.AsNoTracking().Include(x => x.Tax)
                .FirstOrDefault(x => x.Id == selected.Id);
            var raw = new PurchaseReturnLineItem
            {
                SerialNo = _items.Count + 1,
                ProductId = selected.Id,
                ProductName = selected.ItemName,
                GSTRate = product?.Tax?.Rate ?? 0m,
                SourceDisposition = PurchaseReturnSourceDisposition.ManualNoStock
            };
            raw.RecalculateAmounts();
            _items.Add(raw);
            RecalculateHeaderTotal();
        }

        private void RemoveLine_Click(object sender, RoutedEventArgs e)
        {
            if (ItemsGrid.SelectedItem is not PurchaseReturnLineItem item) return;
            _items.Remove(item);
            var serial = 1;
            foreach (var row in _items)
                row.SerialNo = serial++;
            RecalculateHeaderTotal();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            // A second click while a save is awaiting returns at once.
            if (_isSaving) return;
            try
            {
                _isSaving = true;
                // A false result means validation already showed its message or the form is
                // read-only, so no post-save action runs.
                if (!await ExecuteSaveAsync()) return;
                // The helper decides what follows a save: list refresh, close, reset for a new
                // entry or printing, with printing driven by the checkbox.
                var postSave = new TransactionEntryPostSaveActions
                {
                    ScreenKey = "PurchaseReturnChallan",
                    DocumentId = _currentDocumentId,
                    SuccessMessage = "Purchase return challan saved successfully.",
                    OnListRefresh = _onSaveCallback,
                    OnClose = CloseEntry,
                    OnResetForNew = ResetForNewEntry,
                    PrintRequested = PrintAfterSaveCheck?.IsChecked ?? false
                };
                TransactionEntryPostSaveHelper.AfterSuccessfulSave(postSave);
            }
            catch (Exception ex)
            {
                // Engine or database exceptions reach here and are shown; the finally block clears
                // the save guard either way.
                MessageBox.Show(ex.Message, "Save Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isSaving = false;
            }
        }

        private async void Print_Click(object? sender, RoutedEventArgs e)
        {
            // Print, preview and export all need a saved, clean document, and may first save after
            // asking.
            if (!await EnsureDocumentSavedForActionAsync("print")) return;
            TransactionEntryPostSaveHelper.TryPrintDocument(
                "PurchaseReturnChallan", _currentDocumentId);
        }

        private async void Preview_Click(object? sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview")) return;
            TransactionEntryPostSaveHelper.TryPreviewDocument(
                "PurchaseReturnChallan", _currentDocumentId, context: this);
        }

        private async void Export_Click(object? sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export")) return;
            var result = App.Services!.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog("PurchaseReturnChallan", _currentDocumentId);
            // An error message equal to "Export cancelled." (ignoring case) is treated as a user
            // cancel and is not shown.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Refresh_Click(object? sender, RoutedEventArgs e)
        {
            // An unsaved challan has no stored copy to reload.
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved challan.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                using var db = _databaseManager.GetActiveYearContext();
                var challan = db.PurchaseReturnChallans.AsNoTracking()
                    .Include(c => c.Items)
                    .FirstOrDefault(c => c.Id == _currentDocumentId);
                if (challan is null)
                {
                    MessageBox.Show("Purchase return challan not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Reloads the challan and its lines from the active year without tracking and
                // rebinds the form. The dirty flag is cleared after BindExisting, so the reload
                // itself does not leave the form dirty.
                _isEditMode = true;
                BindExisting(challan);
                _entryDirty = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            // Continues without prompting only when the document has an id and has not changed
            // since it was saved.
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            var result = MessageBox.Show(
                $"Save the challan before {actionName}?",
                "Save required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes)
                return false;

            // A save already in progress makes the action give up rather than start a second save.
            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync()) return false;
                _entryDirty = false;
                _onSaveCallback?.Invoke();
                // Returns true only when the save produced a positive id.
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Prepares the form for a new challan: clears header values and lines, sets today's date
        /// and previews a number for the series still selected. The dirty flag is cleared last,
        /// after the changes that tracking may have seen.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck,
                "PurchaseReturnChallan");
            _isEditMode = false;
            _currentDocumentId = 0;
            EditToolbar.ShowSave = true;
            PartyCombo.SelectedValue = null;
            ReasonText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            ChallanDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            PreviewChallanNumber();
            _items.Clear();
            RecalculateHeaderTotal();
            _entryDirty = false;
        }

        /// <summary>
        /// Discards ExecuteSaveAsync's result; callers that need to know whether the save happened
        /// use ExecuteSaveAsync directly.
        /// </summary>
        private async Task SaveAsync()
        {
            await ExecuteSaveAsync();
        }

        /// <summary>
        /// Checks run in this order: read-only refusal, supplier, at least one line, then each
        /// line's product and a quantity above zero, then batch for genuine returns, and finally
        /// the date. The first failure shows a message and returns false. Exceptions from the
        /// engine are not caught here and reach the calling handler.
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
                    MessageBox.Show("Product is required on all lines.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (line.Qty <= 0)
                {
                    MessageBox.Show($"Quantity must be greater than zero for {line.ProductName}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                if (line.SourceDisposition == PurchaseReturnSourceDisposition.GenuinePurchaseReturn)
                {
                    // A genuine return with no batch may get one filled in by the batch helper.
                    // That change stays on the line even if a later check fails.
                    line.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, line.ProductId, line.BatchNo);
                    // A missing batch blocks save only when batches are shown in inventory labels
                    // and the line is a genuine return.
                    if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(line.BatchNo))
                    {
                        MessageBox.Show($"Batch is required for genuine return line: {line.ProductName}.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                }
            }

            if (!DateEntryService.TryParse(ChallanDateText.Text, out var challanDate, out _))
            {
                MessageBox.Show("Enter a valid challan date.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Id is null for a new challan, which the engine receives on the Save path. Reason is
            // trimmed to empty text, remarks to null, and each line's expiry text is turned into a
            // month date.
            var dto = new PurchaseReturnChallanDto
            {
                Id = _currentDocumentId > 0 ? _currentDocumentId : null,
                ChallanDate = challanDate,
                PartyId = partyId,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                Reason = ReasonText.Text?.Trim() ?? string.Empty,
                Remarks = RemarksText.Text?.Trim(),
                Items = _items.Select(line => new PurchaseReturnChallanItemDto
                {
                    ProductId = line.ProductId,
                    BatchNo = line.BatchNo,
                    ExpiryDate = ParseExpiryMonth(line.Expiry),
                    Qty = line.Qty,
                    ConversionFactor = Services.ProductUnitConversionService.NormalizeFactor(line.ConversionFactor),
                    Rate = line.Rate,
                    Discount1 = line.Discount1,
                    Discount2 = line.Discount2,
                    Discount3 = line.Discount3,
                    Discount4 = line.Discount4,
                    GSTRate = line.GSTRate,
                    SourceDisposition = line.SourceDisposition,
                    SourceSupplierPoolEntryId = line.SourceSupplierPoolEntryId,
                    SourceSelfExpiryPoolEntryId = line.SourceSelfExpiryPoolEntryId
                }).ToList()
            };

            PurchaseReturnChallan saved;
            // A positive id updates the stored challan; otherwise a new one is created. In both
            // cases the engine returns the saved entity.
            if (_currentDocumentId > 0)
                saved = await _transactionEngine.UpdatePurchaseReturnChallan(dto);
            else
                saved = await _transactionEngine.SavePurchaseReturnChallan(dto);

            // The number and id come from the engine, so later saves update this challan and later
            // actions see it as saved.
            ChallanNoText.Text = saved.ChallanNo;
            _currentDocumentId = saved.Id;
            _isEditMode = saved.Id > 0;
            _entryDirty = false;
            OnDraftSavedSuccessfully();
            return true;
        }

        private static DateTime? ParseExpiryMonth(string? expiryText)
        {
            // Text like "11/2030" gives the first day of month 11 of year 2030. Blank text, a
            // missing slash, extra parts such as "1/2/2030", non-numbers or a month outside 1 to
            // 12 give null. A year outside DateTime's range makes the constructor throw.
            if (string.IsNullOrWhiteSpace(expiryText)) return null;
            var parts = expiryText.Split('/');
            if (parts.Length == 2 && int.TryParse(parts[0], out var month) && int.TryParse(parts[1], out var year)
                && month is >= 1 and <= 12)
                return new DateTime(year, month, 1);
            return null;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CloseEntry();
        }

        public void OpenAccountPostings()
        {
            // Uses the saved id when present, else the original challan's id or 0. The number
            // comes from the original challan or the number box, and the amount from the original
            // challan's net total or zero.
            TransactionAccountPostingLauncher.TryOpenForDocument(
                DocumentType.PurchaseReturnChallan,
                _currentDocumentId > 0 ? _currentDocumentId : (_challan?.Id ?? 0),
                _challan?.ChallanNo ?? ChallanNoText.Text?.Trim(),
                _challan?.NetTotal ?? decimal.Zero,
                isPurchaseBill: true,
                context: this);
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys are checked in order: the posting key, F6 for the history panel, print or
            // preview shortcuts, then the common save and close shortcuts. The first match stops
            // the chain.
            if (TransactionAccountPostingLauncher.TryHandlePostingKey(e, OpenAccountPostings))
                return;
            if (e.Key == Key.F6)
            {
                e.Handled = true;
                _historyHost?.TogglePanel();
                return;
            }

            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(
                    e, () => Print_Click(sender, new RoutedEventArgs()), () => Preview_Click(sender, new RoutedEventArgs())))
                return;

            AccountingVoucherEntrySupport.HandleCommonShortcuts(e,
                () => Save_Click(sender, new RoutedEventArgs()),
                CloseEntry);
        }
    }
}
