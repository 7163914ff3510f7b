/*
 * Holds the challan entry control's fields, constructor, database context accessors and draft
 * support. The constructor stores the services and edit flags, then loads header lookups, applies
 * settings, binds the challan and builds the grid, in that order. Drafts work in both directions:
 * CaptureDraft turns the header controls, product lines and levy amounts into a payload, and
 * RestoreDraft writes one back. A restore uses a new line collection and keeps dirty tracking
 * suppressed while it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Printing;
using System.Text.Json;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ObtaVex.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MessageBox = System.Windows.MessageBox;
using Keyboard = System.Windows.Input.Keyboard;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DatePicker = System.Windows.Controls.DatePicker;
using TextBox = System.Windows.Controls.TextBox;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesChallanEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Created by InitDraftSupport during Loaded and disposed on Unloaded. While it is null,
        /// the draft calls below do nothing.
        /// </summary>
        private ObtaVex.Services.TransactionEntryDraftHost? _draftHost;

        #region ITransactionEntryDraftProvider

        /// <summary>
        /// The draft screen key and title both come from the sales challan draft key.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => TransactionEntryDraftScreenKeys.SalesChallan;
        string ITransactionEntryDraftProvider.ScreenTitle => ObtaVex.Services.TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.SalesChallan);

        public void InitDraftSupport()
        {
            // The host reads _entryDirty through a lambda, so it always sees the current value.
            _draftHost = new ObtaVex.Services.TransactionEntryDraftHost(
                this,
                _databaseManager,
                () => _entryDirty);

            // The draft host is disposed on Unloaded, separately from the other hosts.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

        public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

        public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            _draftHost = null;
        }

        /// <summary>
        /// The public entry point forwards to the explicit interface implementation.
        /// </summary>
        public void RestoreDraft(ObtaVex.Models.DTOs.TransactionEntryDraftEnvelope draft) =>
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            // A draft is worth keeping once a party is chosen, once any product line has a
            // quantity or free quantity, or once the order number, transport or remarks hold text.
            // A product line with zero quantities does not count by itself.
            if (PartyCombo.SelectedValue is int pid && pid > 0) return true;
            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0 &&
                    (i.Qty != 0 || i.FreeQty != 0)))
                return true;
            return !string.IsNullOrWhiteSpace(OrderNoText.Text) ||
                   !string.IsNullOrWhiteSpace(TransportCombo.Text) ||
                   !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        ObtaVex.Models.DTOs.TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            // Only lines with a product are stored. The three zero arguments set those rate values
            // to 0 in each draft line.
            var lines = (_itemViewModels ?? new ObservableCollection<SalesChallanItemViewModel>())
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
                    discount4: i.Discount4))
                .ToList();

            // The payload keeps both the party id and the combo text, so a draft with typed but
            // unmatched party text can still be restored.
            int? partyId = PartyCombo.SelectedValue as int?;
            var payload = new ObtaVex.Models.DTOs.EntryDrafts.SalesChallanEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                ChallanNoText = ChallanNoText.Text,
                ChallanDateText = ChallanDateText.Text,
                PartyId = partyId,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                OrderNo = OrderNoText.Text,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                Items = lines,
                LevyLines = ObtaVex.Services.TransactionLevyFooterHelper.ToDto(_levyLines),
            };

            // A net total that does not parse leaves 0 in the summary.
            decimal.TryParse(NetTotalText.Text, out var net);
            var summary = new ObtaVex.Models.DTOs.TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(lines),
                NetTotal = net,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName,
            };

            // The envelope is tagged with the user, the financial year, the screen key and title,
            // edit mode and document id.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                TransactionEntryDraftScreenKeys.SalesChallan,
                ObtaVex.Services.TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.SalesChallan),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        void ITransactionEntryDraftProvider.RestoreDraft(ObtaVex.Models.DTOs.TransactionEntryDraftEnvelope draft)
        {
            // Nothing is restored when the payload cannot be read.
            var payload = draft.DeserializePayload<ObtaVex.Models.DTOs.EntryDrafts.SalesChallanEntryDraftPayload>();
            if (payload == null)
                return;

            // Suppression lasts for the whole restore and is lifted in finally, even if restoring
            // throws.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                ChallanNoText.Text = payload.ChallanNoText ?? string.Empty;
                // A draft without a date text gets today's date, unclamped.
                ChallanDateText.Text = payload.ChallanDateText ?? ObtaVex.Services.DateEntryService.ToDisplayString(DateTime.Today);

                // A positive party id is applied through the helper. Otherwise only the saved
                // display text is put back into the combo.
                if (payload.PartyId is > 0)
                {
                    using var ctx = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, ctx, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                    PartyCombo.Text = payload.PartyDisplayName;

                ObtaVex.Services.TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                ApplySalesmanDraftSelection(payload.SalesmanId);
                OrderNoText.Text = payload.OrderNo ?? string.Empty;
                TransportCombo.Text = payload.Transport ?? string.Empty;
                RemarksText.Text = payload.Remarks ?? string.Empty;

                // A new collection replaces the old one, so the grid's ItemsSource is set again
                // and per-line handlers are attached again below.
                _itemViewModels = new ObservableCollection<SalesChallanItemViewModel>(
                    payload.Items.Select(line => new SalesChallanItemViewModel(_databaseManager)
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
                        SchemeDespatchFreeQty = line.SchemeDespatchFreeQty,
                    }));

                // A draft with no lines still gets one blank line.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new SalesChallanItemViewModel(_databaseManager));

                ItemsGrid.ItemsSource = _itemViewModels;
                WireItemViewModelHandlers();
                ApplyLevyDraftLines(payload.LevyLines);
                UpdatePartyInfoDisplay();
                RecalculateTotals();
                // Restored content is not saved yet, so the entry is marked dirty on purpose.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        private void ApplySalesmanDraftSelection(int? salesmanId)
        {
            // A null or non-positive id clears the salesman combo completely.
            if (salesmanId is not > 0)
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
                return;
            }

            using var ctx = Master();
            var row = ctx.Salesmen.AsNoTracking()
                .Where(s => s.Id == salesmanId)
                .Select(s => new { s.Id, s.Name })
                .FirstOrDefault();
            // An id with no matching row leaves the combo as it was.
            if (row != null)
                TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, row.Id, row.Name);
        }

        private void WireItemViewModelHandlers()
        {
            // Subscribes each line in the current collection to the recalculation on property
            // change.
            if (_itemViewModels == null) return;
            foreach (var item in _itemViewModels)
                item.PropertyChanged += (_, _) => RecalculateTotals();
        }

        private void ApplyLevyDraftLines(
            List<ObtaVex.Models.DTOs.DocumentLevyLineDto> levyLines)
        {
            // A null or empty list leaves the levy lines unchanged.
            if (levyLines is not { Count: > 0 })
                return;

            foreach (ObtaVex.Models.DTOs.DocumentLevyLineDto saved in levyLines)
            {
                // Only levy lines that already exist are updated, matched by code ignoring case.
                // Saved lines with no match are skipped.
                ObtaVex.ViewModels.LevyLineViewModel? line = _levyLines.FirstOrDefault(
                    l => string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
                if (line == null)
                    continue;

                // The amount is always written. Sign, GST rate, GST amount and default rate are
                // overwritten only when the draft has a value for them.
                line.Amount = saved.Amount;
                if (saved.Sign is { } sign)
                    line.Sign = sign;
                if (saved.GstRate is { } gstRate)
                    line.GstRate = gstRate;
                if (saved.GstAmountOverride is { } gstAmount)
                    line.GstAmount = gstAmount;
                if (saved.DefaultRate is { } defaultRate)
                    line.DefaultRate = defaultRate;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// The challan given to the constructor, or null for a new entry. Saving does not replace
        /// it; _currentDocumentId follows the saved row instead.
        /// </summary>
        private readonly SalesChallan? _salesChallan;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        /// <summary>
        /// True once a document exists, or when the screen is opened read-only. It stops series
        /// changes from regenerating the number.
        /// </summary>
        private bool _isEditMode;
        private readonly bool _loadReadOnly;
        /// <summary>
        /// 0 until the first save; any value above 0 turns the next save into an update.
        /// </summary>
        private int _currentDocumentId;
        private const string EntryGridSettingsKey = "SalesChallanEdit";
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private ObservableCollection<SalesChallanItemViewModel>? _itemViewModels;
        /// <summary>
        /// Set while any help window is open, so another help cannot open on top of it. Each help
        /// method resets it in a finally block.
        /// </summary>
        private bool _isHelpWindowOpen;
        /// <summary>
        /// Set while a missing batch is being created, so the deferred Batch-cell check and nested
        /// creation skip that row.
        /// </summary>
        private bool _isCreatingBatch;
        /// <summary>
        /// The selected party's two discounts, 0 without a party. They are passed to the discount
        /// catalog for each line.
        /// </summary>
        private decimal _partyDiscount1;
        private decimal _partyDiscount2;
        private RateType _partyDefaultRateType;
        private readonly ObtaVex.Services.TransactionFooterCalculator _footerCalculator;
        /// <summary>
        /// The last result from RecalculateTotals. While it is null, the bill summary shows an
        /// empty snapshot.
        /// </summary>
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        /// <summary>
        /// The last grid row that was focused or chosen, used to return to the same row after focus
        /// leaves the grid.
        /// </summary>
        private int _lastItemsGridRowIndex;
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        /// <summary>
        /// True while a save runs; save requests made meanwhile are ignored or refused.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// True when there are unsaved user edits. Close, refresh, print, preview and export check
        /// it.
        /// </summary>
        private bool _entryDirty;
        private ObtaVex.Services.TransactionEntryLiveSettings? _liveSettings;
        private ObtaVex.Services.TransactionEntryInlineHistoryHost? _historyHost;
        private PartyProductOrderHost? _partyProductOrderHost;
        private TransactionShipToPanelHost? _shipToHost;
        /// <summary>
        /// Setting keys mapped to header controls; ApplyEntrySettings builds it.
        /// </summary>
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        /// <summary>
        /// Makes sure the header key handlers are attached only once.
        /// </summary>
        private bool _headerNavigationWired;

        // Party default sale rates (PartyProductSaleRate)
        private Dictionary<int, decimal> _partyProductRates = new();

        /// <summary>
        /// Holds the party's wholesale discount entries; it is reloaded or cleared whenever the
        /// party changes.
        /// </summary>
        private readonly WholesaleDiscountCatalog _discountCatalog = new();

        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<ObtaVex.Models.LevyType> _levyTypes = new();

        /// <summary>
        /// Pick-list values for the dispatch and transport combos, filled from earlier challans.
        /// </summary>
        private List<string> _dispatchHistory = new();
        private List<string> _transportHistory = new();
        /// <summary>
        /// Editable column keys used for grid navigation. ApplyEntrySettings and SetupItemsGrid
        /// rebuild this list from the settings and fall back to these defaults when the rebuild is
        /// empty.
        /// </summary>
        private string[] _editableGridColumns = new[]
        {
            "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%"
        };
        /// <summary>
        /// Starts true, so binding done in the constructor is not taken for editing; Loaded turns
        /// it off.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        /// <summary>
        /// Schedules the heavier follow-up work after a recalculation.
        /// </summary>
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        #endregion

        #region Constructor

        /// <summary>
        /// Either callback pair may be used: onSaveCallback and onCloseCallback take priority over
        /// onSaved and onClose. Opening read-only also sets edit mode. The order below matters:
        /// lookups fill the series list before settings apply the series tab rules, and binding
        /// comes before the grid, whose first recalculation replaces the stored footer values.
        /// </summary>
        public SalesChallanEditControl(
            SalesChallan salesChallan,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode = false,
            Action onSaveCallback = null,
            Action onCloseCallback = null,
            bool loadReadOnly = false,
            Action onSaved = null,
            Action onClose = null)
        {
            InitializeComponent();
            // The print-after-save checkbox takes its default for this screen key.
            ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(
                PrintAfterSaveCheck,
                "SalesChallan");

            _salesChallan = salesChallan;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _documentSeriesService = App.Services.GetRequiredService<IDocumentSeriesService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<ObtaVex.Services.TransactionFooterCalculator>();
            _isEditMode = isEditMode || loadReadOnly;
            // A loaded challan's id becomes the current document id; a new entry starts at 0.
            _currentDocumentId = salesChallan?.Id ?? 0;
            _onSaveCallback = onSaveCallback ?? onSaved;
            _onCloseCallback = onCloseCallback ?? onClose;
            // Opened read-only (Party Status drill-down): Save is hidden and ExecuteSaveAsync refuses.
            _loadReadOnly = loadReadOnly;
            // Hiding Save is the visible part of read-only mode; ExecuteSaveAsync refuses as well.
            EditToolbar.ShowSave = !loadReadOnly;

            LoadHeaderLookups();
            ApplyEntrySettings();
            BindChallanToControls();
            SetupItemsGrid();
        }

        #endregion

        #region Database Contexts

        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();
        /// <summary>
        /// Help windows use a new master context from the factory, separate from the one the
        /// database manager provides.
        /// </summary>
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();

        private FinancialYearInfo? GetActiveYearInfo()
        {
            // Prefers the active year, then the first available year. Returns null when no years
            // exist.
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        #endregion
    }
}
