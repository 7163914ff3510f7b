/*
 * Lets a sales-return entry screen save and restore an unfinished entry as a draft, and drives the
 * Enter key through the retail patient and doctor header fields. InitDraftSupport creates a draft
 * host that reads the dirty flag through a callback and is disposed when the control unloads.
 * NotifyDraftChanged, OnDraftSavedSuccessfully and OnDraftDiscarded pass through to that host.
 * CaptureDraft turns the header fields, the product lines and the levy lines into a payload and a
 * summary. RestoreDraft writes them back with dirty tracking switched off, rebuilds the grid
 * collection and recalculates totals. In retail mode, Enter on a patient field runs a lookup
 * before focus moves on.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using Microsoft.Win32;
using ObtaVex.Models.DTOs.EntryDrafts;

namespace ObtaVex.Windows;

public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    private bool _loadingRetailPatientFields;
    private List<RetailPaymentLineDto>? _capturedRetailPayments;
    private readonly CreditNote? _creditNote;
    private readonly IDatabaseManager _databaseManager;
    private readonly ITransactionEngine _transactionEngine;
    private readonly IGSTEngine _gstEngine;
    private readonly SalesReturnLookupService _lookupService;
    private readonly ISalesEntryDataBridge _salesEntryDataBridge;
    private readonly RetailPharmacyMasterService _retailMasterService;
    /// <summary>
    /// Fixed for the life of the control; it picks the draft screen key and whether the patient and
    /// doctor fields take part in drafts and Enter handling.
    /// </summary>
    private readonly bool _isRetailMode;
    private bool _isEditMode;
    /// <summary>
    /// Restored straight from a draft payload together with _isEditMode, so a restored draft of an
    /// existing document carries that document's id.
    /// </summary>
    private int _currentDocumentId;
    private readonly Action? _onSaveCallback;
    private readonly Action? _onCloseCallback;
    /// <summary>
    /// Null until items are loaded; CaptureDraft treats null as an empty list, and RestoreDraft
    /// replaces the whole collection.
    /// </summary>
    private ObservableCollection<SalesReturnItemViewModel>? _itemViewModels;
    private bool _isHelpWindowOpen;
    private decimal _partyDiscount1;
    private decimal _partyDiscount2;
    private int? _linkedSalesInvoiceId;
    private TransactionEntryLiveSettings? _liveSettings;
    private TransactionEntryInlineHistoryHost? _historyHost;
    private PartyProductOrderHost? _partyProductOrderHost;
    private Dictionary<string, FrameworkElement>? _headerFieldMap;
    private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
    private TransactionAccountPostingHost? _accountPostingHost;
    private readonly TransactionFooterCalculator _footerCalculator;
    private bool _suppressTaxTick;
    private FooterCalculationResult? _lastFooterResult;
    private bool _lastIsInterState;
    private int _lastItemsGridRowIndex;
    private Dictionary<Key, UIElement>? _altFocusShortcuts;
    private bool _isSaving;
    /// <summary>
    /// Read lazily by the draft host through a callback, and set to true after a restore so
    /// restored content counts as unsaved.
    /// </summary>
    private bool _entryDirty;
    private int _cashPartyId;
    private bool _retailPartyUnlocked;
    /// <summary>
    /// Null or non-positive means no patient is resolved yet; both side-panel initialisation and
    /// automatic patient coding check for that state.
    /// </summary>
    private int? _selectedRetailPatientId;
    private int? _selectedRetailDoctorId;
    private bool _retailPatientLookupWired;
    private bool _resolvingRetailPatient;
    private bool _headerNavigationWired;
    private SalesReturnDto? _prefilledConversionDto;

    #region Retail draft support

    private TransactionEntryDraftHost? _draftHost;

    /// <summary>
    /// Retail and standard returns use different keys, so their drafts are stored and titled
    /// separately.
    /// </summary>
    string ITransactionEntryDraftProvider.ScreenKey =>
        _isRetailMode ? "RetailSalesReturn" : "SalesReturn";

    string ITransactionEntryDraftProvider.ScreenTitle =>
        TransactionEntryDraftScreenKeys.GetDisplayTitle(_isRetailMode
            ? "RetailSalesReturn"
            : "SalesReturn");

    public void InitDraftSupport()
    {
        // The lambda reads _entryDirty each time it is called, so the host always sees the current
        // value rather than a copy taken here.
        _draftHost = new TransactionEntryDraftHost(
            this,
            _databaseManager,
            () => _entryDirty);
        // Nulling the host after disposal turns later NotifyDraftChanged and similar calls into
        // no-ops through the null-conditional calls.
        Unloaded += (_, _) => DisposeDraftHost();
    }

    public void NotifyDraftChanged()
    {
        // Does nothing before InitDraftSupport has run or after the control has unloaded.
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
    /// Public forwarder, so callers holding the concrete control can restore without casting to the
    /// interface.
    /// </summary>
    public void RestoreDraft(TransactionEntryDraftEnvelope draft)
    {
        ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);
    }

    /// <summary>
    /// Checks in order and returns true on the first hit: a positive party id, then any line with a
    /// product and a non-zero return or free quantity. Only after that do the mode-specific text
    /// fields count. For example, a standard return with only Remarks filled counts as content, but
    /// a retail return with only Remarks does not.
    /// </summary>
    bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
    {
        if (PartyCombo.SelectedValue is int pid && pid > 0)
        {
            return true;
        }

        if (_itemViewModels is not null)
        {
            // The test is "not zero", so a negative quantity also makes the draft meaningful.
            if (_itemViewModels.Any(i =>
                    i.ProductId > 0 && (i.ReturnQty != 0m || i.FreeQty != 0m)))
            {
                return true;
            }
        }

        if (_isRetailMode)
        {
            return !string.IsNullOrWhiteSpace(PatientCodeText.Text)
                   || !string.IsNullOrWhiteSpace(PatientNameText.Text)
                   || !string.IsNullOrWhiteSpace(PatientMobileText.Text);
        }

        return !string.IsNullOrWhiteSpace(ReasonText.Text)
               || !string.IsNullOrWhiteSpace(SourceInvoiceNoText.Text)
               || !string.IsNullOrWhiteSpace(RemarksText.Text);
    }

    TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
    {
        var screenKey = _isRetailMode ? "RetailSalesReturn" : "SalesReturn";
        // Rows without a product are left out, and ReturnQty is written to both ReturnQty and Qty
        // in the draft line.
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
                Discount4 = i.Discount4,
                GSTRate = i.GstRate,
                Mrp = i.Mrp,
                SchemeQty = i.SchemeSaleQty,
                SchemeFreeQty = i.SchemeFreeQty,
                OrigQty = i.OrigQty,
                OrigFreeQty = i.OrigFreeQty,
                LookupFound = i.LookupFound,
                Disposition = i.Disposition.ToString()
            }).ToList();

        // The "as int?" casts give null when nothing is selected. Patient and doctor ids are
        // stored only in retail mode, though the patient text boxes are captured in both modes.
        var payload = new SalesReturnEntryDraftPayload
        {
            DocumentId = _currentDocumentId,
            IsEditMode = _isEditMode,
            IsRetailMode = _isRetailMode,
            NoteDateText = NoteDateText.Text,
            PartyId = PartyCombo.SelectedValue as int?,
            PartyDisplayName = PartyCombo.Text,
            SeriesId = SeriesCombo.SelectedValue as int?,
            RetailPatientId = _isRetailMode ? _selectedRetailPatientId : null,
            RetailDoctorId = _isRetailMode ? _selectedRetailDoctorId : null,
            PatientCode = PatientCodeText.Text,
            PatientName = PatientNameText.Text,
            PatientMobile = PatientMobileText.Text,
            PatientPlace = PatientPlaceText.Text,
            DoctorName = DoctorNameText.Text,
            Remarks = RemarksText.Text,
            Reason = ReasonText.Text,
            SourceInvoiceNo = SourceInvoiceNoText.Text,
            SourceInvoiceDateText = SourceInvoiceDateText.Text,
            LinkedSalesInvoiceId = _linkedSalesInvoiceId,
            Items = items,
            LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines)
        };

        // If parsing fails, net stays 0. The text is parsed with the current culture.
        decimal.TryParse(NetTotalText.Text, out var net);
        var itemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items);
        // In retail mode the summary shows the patient name, and falls back to the party combo
        // text when the name is blank.
        var summary = new TransactionEntryDraftSummary
        {
            PartyName = _isRetailMode
                ? (string.IsNullOrWhiteSpace(PatientNameText.Text) ? PartyCombo.Text : PatientNameText.Text)
                : PartyCombo.Text,
            ItemCount = itemCount,
            NetTotal = net,
            FinancialYearLabel = GetActiveYearInfo()?.DisplayName
        };

        return TransactionEntryDraftService.CreateEnvelope(
            TransactionEntryDraftService.ResolveUsername(),
            TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
            screenKey,
            TransactionEntryDraftScreenKeys.GetDisplayTitle(screenKey),
            _isEditMode,
            _currentDocumentId,
            summary,
            payload);
    }

    void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
    {
        var payload = draft.DeserializePayload<SalesReturnEntryDraftPayload>();
        // A payload that cannot be deserialised leaves the screen unchanged.
        if (payload is null)
        {
            return;
        }

        // The flag is reset in finally, so an exception part-way through the restore cannot leave
        // dirty tracking switched off.
        _suppressDirtyTracking = true;
        try
        {
            _currentDocumentId = payload.DocumentId;
            _isEditMode = payload.IsEditMode;
            // A draft without a note date gets today's date.
            NoteDateText.Text = payload.NoteDateText ?? DateEntryService.ToDisplayString(DateTime.Today);

            // A positive party id is re-selected against master data through a short-lived
            // context. Otherwise only the saved display text is put back, with no selection.
            if (payload.PartyId is int partyId && partyId > 0)
            {
                using var context = Master();
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, context, partyId);
            }
            else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
            {
                PartyCombo.Text = payload.PartyDisplayName;
            }

            // Uses _isEditMode, which must already be restored above.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
            RemarksText.Text = payload.Remarks ?? string.Empty;
            ReasonText.Text = payload.Reason ?? string.Empty;
            SourceInvoiceNoText.Text = payload.SourceInvoiceNo ?? string.Empty;
            SourceInvoiceDateText.Text = payload.SourceInvoiceDateText ?? string.Empty;
            _linkedSalesInvoiceId = payload.LinkedSalesInvoiceId;

            // Patient and doctor values are written back only in retail mode, matching the ids
            // captured only in that mode.
            if (_isRetailMode)
            {
                _selectedRetailPatientId = payload.RetailPatientId;
                _selectedRetailDoctorId = payload.RetailDoctorId;
                PatientCodeText.Text = payload.PatientCode ?? string.Empty;
                PatientNameText.Text = payload.PatientName ?? string.Empty;
                PatientMobileText.Text = payload.PatientMobile ?? string.Empty;
                PatientPlaceText.Text = payload.PatientPlace ?? string.Empty;
                DoctorNameText.Text = payload.DoctorName ?? string.Empty;
            }

            // NoDiscount comes from current product data, not from the draft. A product missing
            // from the result gets false through GetValueOrDefault.
            var noDiscountByProduct = LoadNoDiscountFlags(
                payload.Items.Select(i => i.ProductId).Distinct());

            _itemViewModels = new ObservableCollection<SalesReturnItemViewModel>(
                payload.Items.Select(line =>
                {
                    // A missing or unrecognised disposition name from the draft falls back to
                    // Salable instead of failing the whole restore.
                    if (!Enum.TryParse<SalesReturnDisposition>(line.Disposition, out var disposition))
                    {
                        disposition = SalesReturnDisposition.Salable;
                    }

                    // The expiry display text is rebuilt from the stored date rather than saved
                    // separately.
                    var vm = new SalesReturnItemViewModel
                    {
                        SerialNo = line.SerialNo,
                        ProductId = line.ProductId,
                        Pack = line.Pack ?? string.Empty,
                        BatchNo = line.BatchNo ?? string.Empty,
                        ExpiryDate = line.ExpiryDate,
                        ExpiryText = ExpiryDateService.ToDisplayString(line.ExpiryDate),
                        ReturnQty = line.ReturnQty,
                        FreeQty = line.FreeQty,
                        ConversionFactor = line.ConversionFactor,
                        Rate = line.Rate,
                        NoDiscount = noDiscountByProduct.GetValueOrDefault(line.ProductId),
                        Disc1 = line.Discount1,
                        Disc2 = line.Discount2,
                        Discount3 = line.Discount3,
                        Discount4 = line.Discount4,
                        GstRate = line.GSTRate,
                        Mrp = line.Mrp,
                        SchemeSaleQty = line.SchemeQty,
                        SchemeFreeQty = line.SchemeFreeQty,
                        OrigQty = line.OrigQty,
                        OrigFreeQty = line.OrigFreeQty,
                        LookupFound = line.LookupFound,
                        Disposition = disposition
                    };
                    // Each restored line is subscribed here, so later edits to it reach the same
                    // change handler as lines entered by hand.
                    vm.PropertyChanged += OnLinePropertyChanged;
                    return vm;
                }));

            // An empty draft still leaves one blank row to type into.
            if (_itemViewModels.Count == 0)
            {
                AddNewItemRow();
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            // Levy amounts are applied before RecalculateTotals so the restored totals include
            // them.
            ApplyLevyDraftLines(payload.LevyLines);
            UpdatePartyInfoDisplay();
            RecalculateTotals();
            _entryDirty = true;
        }
        finally
        {
            _suppressDirtyTracking = false;
        }
    }

    /// <summary>
    /// Matches saved levies to the screen's existing levy lines by code, ignoring case, and skips
    /// codes with no matching line instead of adding them. Amount is always overwritten; sign, GST
    /// rate, GST amount and default rate only when the draft holds a value. For example, a saved
    /// "frt" with amount 50 and no sign sets an existing "FRT" line to 50 and keeps its current
    /// sign.
    /// </summary>
    private void ApplyLevyDraftLines(List<DocumentLevyLineDto>? levyLines)
    {
        if (levyLines is null || levyLines.Count == 0)
        {
            return;
        }

        foreach (var saved in levyLines)
        {
            var line = _levyLines.FirstOrDefault(l =>
                string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
            if (line is null)
            {
                continue;
            }

            line.Amount = saved.Amount;
            if (saved.Sign.HasValue)
            {
                line.Sign = saved.Sign.Value;
            }

            if (saved.GstRate.HasValue)
            {
                line.GstRate = saved.GstRate.Value;
            }

            if (saved.GstAmountOverride.HasValue)
            {
                line.GstAmount = saved.GstAmountOverride.Value;
            }

            if (saved.DefaultRate.HasValue)
            {
                line.DefaultRate = saved.DefaultRate.Value;
            }
        }
    }

    /// <summary>
    /// Returns false, leaving normal key handling in place, unless the screen is retail, the key is
    /// plain Enter, focus is outside the items grid, and focus is on or inside a visible header
    /// field.
    /// </summary>
    private bool TryHandleRetailEnterKey(KeyEventArgs e)
    {
        if (!_isRetailMode || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
        {
            return false;
        }

        if (TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid))
        {
            return false;
        }

        var focused = Keyboard.FocusedElement as DependencyObject;
        var currentField = GetVisibleHeaderFields().FirstOrDefault(field =>
            ReferenceEquals(field, focused) ||
            TransactionEntryFocusShortcuts.IsFocusWithin(focused, field));
        if (currentField is null)
        {
            return false;
        }

        // From here on the key is always consumed, even when a lookup fails, so focus stays on the
        // field that did not resolve.
        e.Handled = true;

        if (ReferenceEquals(currentField, PatientCodeText))
        {
            // Each patient field looks up by its own key with the picker allowed, and focus moves
            // on only after a successful resolve.
            if (ResolveRetailPatient(RetailPatientLookupField.Code, PatientCodeText.Text, true))
            {
                MoveAfterRetailHeaderField(PatientCodeText);
            }

            return true;
        }

        if (ReferenceEquals(currentField, PatientMobileText))
        {
            if (ResolveRetailPatient(RetailPatientLookupField.Mobile, PatientMobileText.Text, true))
            {
                MoveAfterRetailHeaderField(PatientMobileText);
            }

            return true;
        }

        if (ReferenceEquals(currentField, PatientNameText))
        {
            if (ResolveRetailPatient(RetailPatientLookupField.Name, PatientNameText.Text, true))
            {
                MoveAfterRetailHeaderField(PatientNameText);
            }

            return true;
        }

        if (ReferenceEquals(currentField, DoctorNameText))
        {
            // The doctor field ends the retail header, so a resolved doctor sends focus into the
            // items grid.
            if (ResolveRetailDoctor(true))
            {
                MoveToItemsGrid();
            }

            return true;
        }

        // A series combo without a valid selection opens series help instead of moving on.
        if (ReferenceEquals(currentField, SeriesCombo) &&
            !MasterComboNavigationHelper.HasValidSelection(SeriesCombo))
        {
            ShowSeriesHelp();
            return true;
        }

        MoveAfterRetailHeaderField((FrameworkElement)currentField);
        return true;
    }

    /// <summary>
    /// Shows the patient history panel and its splitter. If no patient is resolved, it tries one
    /// lookup without a picker, using the first non-blank field in the order code, mobile, name. It
    /// then offers a new patient code and refreshes the history.
    /// </summary>
    private void InitializeRetailPatientSidePanel()
    {
        RetailPatientHistoryPanel.Visibility = Visibility.Visible;
        RetailPatientHistorySplitter.Visibility = Visibility.Visible;

        if (_selectedRetailPatientId is null or <= 0)
        {
            if (!string.IsNullOrWhiteSpace(PatientCodeText.Text))
            {
                ResolveRetailPatient(RetailPatientLookupField.Code, PatientCodeText.Text, allowPicker: false);
            }
            else if (!string.IsNullOrWhiteSpace(PatientMobileText.Text))
            {
                ResolveRetailPatient(RetailPatientLookupField.Mobile, PatientMobileText.Text, allowPicker: false);
            }
            else if (!string.IsNullOrWhiteSpace(PatientNameText.Text))
            {
                ResolveRetailPatient(RetailPatientLookupField.Name, PatientNameText.Text, allowPicker: false);
            }
        }

        PrepareNextRetailPatientCode();
        RefreshRetailPatientHistory();
    }

    /// <summary>
    /// Returns early when the screen is not retail, a positive patient id is already set, or the
    /// code box has text. For example, with a patient id of 0, an empty code box and automatic
    /// coding switched on, the next patient code is filled in.
    /// </summary>
    private void PrepareNextRetailPatientCode()
    {
        if (!_isRetailMode || (_selectedRetailPatientId is not (null or <= 0) || !string.IsNullOrWhiteSpace(PatientCodeText.Text)))
        {
            return;
        }

        var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
        if (settings.RetailPatientCodeAuto)
        {
            // Only runs when the screen settings ask for automatic patient codes; otherwise the
            // code box stays empty.
            PatientCodeText.Text = _retailMasterService.GetNextPatientCode();
        }
    }

    #endregion
}
