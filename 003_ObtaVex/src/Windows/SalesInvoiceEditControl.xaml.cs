/*
 * Saves the sales invoice entry form as a draft and restores it, in both retail and regular modes.
 * InitDraftSupport creates a draft host that reads the _entryDirty flag and disposes it when the
 * control unloads. Save, clear and discard calls are passed on to that host. CaptureDraft gathers
 * the header, retail patient fields, product lines and levy lines into a payload, adds a summary
 * and wraps both in an envelope keyed by user, financial year and screen key. RestoreDraft applies
 * such a payload with dirty tracking suppressed, rebuilds the grid's item view models, wires their
 * change handlers and recalculates totals. It then leaves the entry marked dirty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Printing;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Stays null until InitDraftSupport runs and again after DisposeDraftHost, so every draft
        /// call uses a null-conditional and does nothing while no host exists.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        private bool _retailPatientLookupWired;
        private bool _resolvingRetailPatient;
        private bool _loadingRetailPatientFields;
        private List<RetailPaymentLineDto>? _capturedRetailPayments;
        private readonly SalesInvoice _salesInvoice;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        private readonly IAccountingEngine _accountingEngine;
        private readonly RetailPharmacyMasterService _retailMasterService;
        private bool _isEditMode;
        private int _currentDocumentId;
        private readonly Action _onSaveCallback;
        private readonly Action _onCloseCallback;
        private ObservableCollection<SalesInvoiceItemViewModel>? _itemViewModels;
        private bool _isHelpWindowOpen;
        private bool _isCreatingBatch;
        private decimal _partyDiscount1;
        private decimal _partyDiscount2;
        private RateType _partyDefaultRateType;
        private readonly TransactionFooterCalculator _footerCalculator;
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        private int _lastItemsGridRowIndex;
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        private bool _isSaving;
        private bool _suppressTotalsRecalc;
        private int _cachedInterStatePartyId;
        private bool _cachedIsInterState;
        private bool _suppressPartyCreditCheck;
        private TransactionEntryLiveSettings? _liveSettings;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private PartyProductOrderHost? _partyProductOrderHost;
        private TransactionAccountPostingHost? _accountPostingHost;
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private bool _entryDirty;
        /// <summary>
        /// Fixed for the control's lifetime; it picks the draft screen key and which header fields
        /// count as draft content.
        /// </summary>
        private readonly bool _isRetailMode;
        private int? _selectedRetailPatientId;
        private int? _selectedRetailDoctorId;
        private int _cashPartyId;
        private bool _retailPartyUnlocked;
        private bool _headerNavigationWired;
        private const string DefaultStatusText = "Enter=Next | Esc=Exit Grid / Close | F10=Save | F1=Help (F2 New, F3 Edit) | F4=Product | F5=Batch | F6=History | F8=Postings | Ctrl+D=Del Row";
        private SalesInvoiceDto? _prefilledConversionDto;

        /// <summary>
        /// Retail and regular entry use different keys, so their drafts are stored apart; this
        /// string must match the one built in CaptureDraft.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => _isRetailMode ? "RetailSalesInvoice" : "SalesInvoice";

        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle(_isRetailMode ? "RetailSalesInvoice" : "SalesInvoice");

        /// <summary>
        /// The host gets a lambda instead of the current value, so each save it makes reads
        /// _entryDirty as it stands at that moment.
        /// </summary>
        public void InitDraftSupport()
        {
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // Ties the host's lifetime to the control: unloading disposes it and stops any further
            // draft saving.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// Called after edits to ask the host for a save; nothing happens if draft support was
        /// never initialised or has been disposed.
        /// </summary>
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

        /// <summary>
        /// Disposes first and then nulls the field, so later NotifyDraftChanged or OnDraft calls
        /// become harmless no-ops.
        /// </summary>
        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// Explicit interface members can only be called through the interface, so this public
        /// method casts itself to reach that implementation.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) => ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// Checks run in order and return on the first hit: a party with a positive id, then any
        /// line with a product and a non-zero quantity or free quantity. After that, only the
        /// mode's own text fields are checked. For example, in retail mode a form with only Remarks
        /// typed returns false, because Remarks is checked only in the regular branch.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            if (PartyCombo.SelectedValue is int pid && pid > 0)
                return true;
            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
                return true;
            if (_isRetailMode)
                return !string.IsNullOrWhiteSpace(PatientCodeText.Text)
                       || !string.IsNullOrWhiteSpace(PatientNameText.Text)
                       || !string.IsNullOrWhiteSpace(PatientMobileText.Text);

            return !string.IsNullOrWhiteSpace(ChallanNoText.Text)
                   || !string.IsNullOrWhiteSpace(OrderNoText.Text)
                   || !string.IsNullOrWhiteSpace(TransportCombo.Text)
                   || !string.IsNullOrWhiteSpace(DispatchThroughCombo.Text)
                   || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            var screenKey = _isRetailMode ? "RetailSalesInvoice" : "SalesInvoice";
            // Lines without a product are dropped. A grid of three rows whose last row is the
            // blank entry row (ProductId 0) yields two draft lines.
            var items = (_itemViewModels ?? new ObservableCollection<SalesInvoiceItemViewModel>())
                .Where(i => i.ProductId > 0)
                .Select(i =>
                {
                    var line = TransactionEntryDraftItemMapper.ToDraftLine(
                        i.SerialNo, i.ProductId, i.Pack, i.BatchNo, i.ExpiryDate,
                        i.Qty, i.FreeQty, i.ConversionFactor,
                        i.Rate, i.Discount1, i.Discount2, i.Discount3,
                        i.GSTRate, i.Mrp, i.SaleRate1, 0m, 0m, 0m,
                        i.SchemeQty, i.SchemeFreeQty, i.GivenSchemeSaleQty, i.GivenSchemeFreeQty,
                        i.SchemeApplicationMode, i.IsSchemeClaim, i.SchemeDiscountAmount,
                        i.ClaimFreeQty, i.SchemeDespatchFreeQty,
                        unit: i.UnitName,
                        isReplacement: false,
                        discount4: i.Discount4);
                    // The mapper call above is not given the source links, so they are copied onto
                    // the line here; restore reads them back into SourceItemId and the related
                    // fields.
                    line.SourceItemId = i.SourceItemId;
                    line.SourceDocumentId = i.SourceDocumentId;
                    line.SourceChallanNo = i.SourceChallanNo;
                    line.SourceChallanDate = i.SourceChallanDate;
                    return line;
                })
                .ToList();

            // SelectedValue as int? gives null when nothing is selected. Bill type falls back to
            // Cash when the combo has no BillType selected. The retail patient and doctor ids are
            // saved only in retail mode, while the patient text fields are saved in every mode.
            var payload = new SalesInvoiceEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                IsRetailMode = _isRetailMode,
                IsSpecialSale = SpecialSaleCheck.IsChecked == true,
                InvoiceNoText = InvoiceNoText.Text,
                InvoiceDateText = InvoiceDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                ChallanNo = ChallanNoText.Text,
                ChallanDateText = ChallanDateText.Text,
                OrderNo = OrderNoText.Text,
                OrderDateText = OrderDateText.Text,
                DueDateText = DueDateText.Text,
                BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Cash,
                Dispatch = DispatchThroughCombo.Text,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                RetailPatientId = _isRetailMode ? _selectedRetailPatientId : null,
                RetailDoctorId = _isRetailMode ? _selectedRetailDoctorId : null,
                PatientCode = PatientCodeText.Text,
                PatientName = PatientNameText.Text,
                PatientMobile = PatientMobileText.Text,
                PatientPlace = PatientPlaceText.Text,
                DoctorName = DoctorNameText.Text,
                Items = items,
                LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines)
            };

            // If the net total text does not parse, for example when it is empty, netTotal stays 0
            // and the summary shows zero.
            decimal.TryParse(NetTotalText.Text, out var netTotal);
            // In retail mode the summary shows the patient name and falls back to the party text
            // when the name is blank. The item count comes from the mapper's meaningful-line
            // count, not from items.Count.
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = _isRetailMode
                    ? (string.IsNullOrWhiteSpace(PatientNameText.Text) ? PartyCombo.Text : PatientNameText.Text)
                    : PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = netTotal,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // The envelope is keyed by the resolved username, the financial year id and the screen
            // key, and carries edit mode and the document id along with the summary and payload.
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
            var data = draft.DeserializePayload<SalesInvoiceEntryDraftPayload>();
            // If the payload cannot be read, the method returns before any field is touched, so
            // the form keeps its current state.
            if (data == null)
                return;

            // Dirty tracking is switched off while fields are set in code. The finally block turns
            // it back on even if a step throws.
            _suppressDirtyTracking = true;
            try
            {
                // Document id and edit mode are restored first because the series selection below
                // is given _isEditMode.
                _currentDocumentId = data.DocumentId;
                _isEditMode = data.IsEditMode;

                InvoiceNoText.Text = data.InvoiceNoText ?? string.Empty;
                // A draft without a date gets today's date instead of an empty field.
                InvoiceDateText.Text = data.InvoiceDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                // Special sale can never be ticked in retail mode, even if the stored payload says
                // so.
                SpecialSaleCheck.IsChecked = data.IsSpecialSale && !_isRetailMode;

                // A stored party id is resolved through a master context so the combo gets a real
                // selection. Without an id, only the typed text comes back and no value is
                // selected.
                if (data.PartyId is > 0)
                {
                    using var master = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, data.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(data.PartyDisplayName))
                {
                    PartyCombo.Text = data.PartyDisplayName;
                }

                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, data.SeriesId, _isEditMode);

                ApplySalesmanDraftSelection(data.SalesmanId);

                ChallanNoText.Text = data.ChallanNo ?? string.Empty;
                ChallanDateText.Text = data.ChallanDateText ?? string.Empty;
                OrderNoText.Text = data.OrderNo ?? string.Empty;
                OrderDateText.Text = data.OrderDateText ?? string.Empty;
                DueDateText.Text = data.DueDateText ?? string.Empty;
                // Assigns the stored enum directly; the payload's own default applies when capture
                // found no selection.
                BillTypeCombo.SelectedItem = data.BillType;
                DispatchThroughCombo.Text = data.Dispatch ?? string.Empty;
                TransportCombo.Text = data.Transport ?? string.Empty;
                RemarksText.Text = data.Remarks ?? string.Empty;

                // Patient and doctor fields are filled only in retail mode, so a regular control
                // ignores them.
                if (_isRetailMode)
                {
                    _selectedRetailPatientId = data.RetailPatientId;
                    _selectedRetailDoctorId = data.RetailDoctorId;
                    PatientCodeText.Text = data.PatientCode ?? string.Empty;
                    PatientNameText.Text = data.PatientName ?? string.Empty;
                    PatientMobileText.Text = data.PatientMobile ?? string.Empty;
                    PatientPlaceText.Text = data.PatientPlace ?? string.Empty;
                    DoctorNameText.Text = data.DoctorName ?? string.Empty;
                }

                // Builds a fresh collection of view models with this control's database manager
                // and mode. Each stored scheme mode number is cast back to the
                // SchemeApplicationMode enum.
                _itemViewModels = new ObservableCollection<SalesInvoiceItemViewModel>(
                    data.Items.Select(line => new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode)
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
                        SchemeApplicationMode = (Models.Enums.SchemeApplicationMode)line.SchemeApplicationMode,
                        IsSchemeClaim = line.IsSchemeClaim,
                        SchemeDiscountAmount = line.SchemeDiscountAmount,
                        ClaimFreeQty = line.ClaimFreeQty,
                        SchemeDespatchFreeQty = line.SchemeDespatchFreeQty,
                        SourceItemId = line.SourceItemId,
                        SourceDocumentId = line.SourceDocumentId,
                        SourceChallanNo = line.SourceChallanNo,
                        SourceChallanDate = line.SourceChallanDate
                    }));

                // A draft with no lines still gets one empty row, so the grid always has a row to
                // type into.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode));

                // The grid is rebound to the new collection before handlers are wired, so only the
                // new instances are subscribed.
                ItemsGrid.ItemsSource = _itemViewModels;
                WireItemViewModelHandlers();
                ApplyLevyDraftLines(data.LevyLines);
                UpdatePartyInfoDisplay();
                if (_isRetailMode)
                    RefreshRetailPatientHistory();
                RecalculateTotals();
                // Set after all assignments so the restored content counts as unsaved; the host's
                // dirty lambda now returns true.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// For a positive id, only the salesman's Id and Name are loaded, without tracking. If no
        /// row matches, the combo is left as it was. A null or non-positive id clears the items,
        /// value and text.
        /// </summary>
        private void ApplySalesmanDraftSelection(int? salesmanId)
        {
            if (salesmanId is > 0)
            {
                using var master = Master();
                var emp = master.Salesmen.AsNoTracking()
                    .Where(s => s.Id == salesmanId)
                    .Select(s => new { s.Id, s.Name })
                    .FirstOrDefault();
                if (emp is not null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, emp.Id, emp.Name);
            }
            else
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
            }
        }

        /// <summary>
        /// Subscribes each item currently in the collection so that any property change triggers a
        /// full totals recalculation. The lambdas are never removed.
        /// </summary>
        private void WireItemViewModelHandlers()
        {
            if (_itemViewModels == null)
                return;
            foreach (var itemViewModel in _itemViewModels)
            {
                itemViewModel.PropertyChanged += (_, _) => RecalculateTotals();
            }
        }
    }
}
