/*
 * Edits a purchase invoice in a WPF user control and saves and restores its unsaved entry as a
 * draft. The constructor resolves its engines from the app's service provider, then loads header
 * lookups, applies entry settings, binds the invoice to the header fields, builds the levy footer
 * and sets up the items grid, in that order. Draft support starts only when InitDraftSupport runs;
 * the draft host it creates is disposed when the control unloads. CaptureDraft copies header text,
 * item rows that have a product, levy lines and adjustments into a payload with a summary.
 * RestoreDraft does the reverse with dirty tracking suppressed, then rebuilds the rows, rewires
 * recalculation and recomputes totals.
 */
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Printing;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;
using Keyboard = System.Windows.Input.Keyboard;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;
using FlowDirection = System.Windows.FlowDirection;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataGridCell = System.Windows.Controls.DataGridCell;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using DataGridComboBoxColumn = System.Windows.Controls.DataGridComboBoxColumn;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using FocusManager = System.Windows.Input.FocusManager;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using Panel = System.Windows.Controls.Panel;
using Window = System.Windows.Window;

namespace ObtaVex.Windows
{
    /// <summary>
    /// User control for editing Purchase Invoice with items grid.
    /// </summary>
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Null until InitDraftSupport runs and again after DisposeDraftHost, which is why every
        /// forwarding method below uses the null-conditional call.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;
        #region ITransactionEntryDraftProvider

        /// <summary>
        /// The key and the title both come from the shared screen-key constants, so drafts are tied
        /// to the purchase invoice screen.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => TransactionEntryDraftScreenKeys.PurchaseInvoice;

        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.PurchaseInvoice);

        /// <summary>
        /// Nothing here runs from the constructor, so the control has no draft support until a
        /// caller invokes this.
        /// </summary>
        public void InitDraftSupport()
        {
            // The lambda reads _entryDirty each time it is called, so the host sees the current
            // dirty state rather than the value at creation.
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // Unloading disposes the host, so the draft calls below do nothing once the control
            // has left the tree.
            Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// Does nothing when draft support was never started or has been disposed.
        /// </summary>
        public void NotifyDraftChanged() => _draftHost?.ScheduleSave();

        public void OnDraftSavedSuccessfully() => _draftHost?.ClearDraftAfterSave();

        public void OnDraftDiscarded() => _draftHost?.DiscardDraft();

        private void DisposeDraftHost()
        {
            _draftHost?.Dispose();
            // Clearing the field turns the other forwarding methods into no-ops, and a second
            // Unloaded finds null and does not dispose again.
            _draftHost = null;
        }

        /// <summary>
        /// Public entry point that forwards to the explicit interface implementation below.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) =>
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// Returns true if a party is chosen, or a row has a product and a non-zero Qty or FreeQty,
        /// or the party bill no, order no or remarks are non-blank. For example, a row with a
        /// product but Qty 0 and FreeQty 0, and nothing else filled in, returns false. The invoice
        /// date, series and transport are not checked.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            // The pattern fails when SelectedValue is null or not an int, so no selection counts
            // as empty.
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                return true;

            if (_itemViewModels != null && _itemViewModels.Any(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
                return true;

            return !string.IsNullOrWhiteSpace(PartyBillNoText.Text)
                || !string.IsNullOrWhiteSpace(OrderNoText.Text)
                || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            // Rows with ProductId 0 (blank entry rows) are dropped, so only product lines reach
            // the draft.
            var items = (_itemViewModels ?? new ObservableCollection<PurchaseInvoiceItemViewModel>())
                .Where(i => i.ProductId > 0)
                .Select(i => TransactionEntryDraftItemMapper.ToDraftLine(
                    i.SerialNo, i.ProductId, i.Pack, i.BatchNo, i.ExpiryDate,
                    i.Qty, i.FreeQty, 1, i.Rate, i.Discount1, i.Discount2, i.Discount3, i.GSTRate,
                    i.Mrp, i.SaleRate1, i.SaleRate2, i.SaleRate3, i.SaleRate4,
                    i.SchemeQty, i.SchemeFreeQty, i.GivenSchemeSaleQty, i.GivenSchemeFreeQty,
                    i.SchemeApplicationMode, i.IsSchemeClaim, i.SchemeDiscountAmount,
                    isReplacement: i.IsReplacement, discount4: i.Discount4))
                .ToList();

            // Dates are kept as the raw field text, so a partly typed date comes back exactly as
            // entered. The adjustment lists are copied with ToList, so later edits do not change
            // the captured payload.
            var payload = new PurchaseInvoiceEntryDraftPayload
            {
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode,
                InvoiceNoText = InvoiceNoText.Text,
                InvoiceDateText = InvoiceDateText.Text,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                PartyBillNo = PartyBillNoText.Text,
                PartyBillDateText = PartyBillDateText.Text,
                DueDateText = DueDateText.Text,
                BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit,
                OrderNo = OrderNoText.Text,
                OrderDateText = OrderDateText.Text,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                Items = items,
                LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines),
                CreditAdjustments = _creditAdjustments.ToList(),
                DebitAdjustments = _debitAdjustments.ToList()
            };

            // The net total is parsed from the displayed text in the current culture, and text
            // that does not parse gives 0.
            _ = decimal.TryParse(NetTotalText.Text, out var net);
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = net,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // The envelope records the user, the financial year, the screen key and title, the
            // edit mode and the document id along with the summary and payload.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                TransactionEntryDraftScreenKeys.PurchaseInvoice,
                TransactionEntryDraftScreenKeys.GetDisplayTitle(TransactionEntryDraftScreenKeys.PurchaseInvoice),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            var p = draft.DeserializePayload<PurchaseInvoiceEntryDraftPayload>();
            // A payload that does not deserialize leaves the screen untouched.
            if (p == null)
                return;

            // Assigning the fields below would otherwise count as user edits; the finally block
            // turns suppression off again even if restoring throws.
            _suppressDirtyTracking = true;
            try
            {
                // The edit mode is restored before the series selection, which takes _isEditMode
                // as an argument.
                _currentDocumentId = p.DocumentId;
                _isEditMode = p.IsEditMode;
                InvoiceNoText.Text = p.InvoiceNoText ?? string.Empty;
                // A draft with no date text gets today's date.
                InvoiceDateText.Text = p.InvoiceDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                // A stored id above 0 selects the party by id. Otherwise only the typed display
                // name is put back, with no selection.
                if (p.PartyId.HasValue && p.PartyId.Value > 0)
                    ApplyPartyComboSelection(p.PartyId.Value);
                else if (!string.IsNullOrWhiteSpace(p.PartyDisplayName))
                    PartyCombo.Text = p.PartyDisplayName;
                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, p.SeriesId, _isEditMode);
                PartyBillNoText.Text = p.PartyBillNo ?? string.Empty;
                PartyBillDateText.Text = p.PartyBillDateText ?? string.Empty;
                DueDateText.Text = p.DueDateText ?? string.Empty;
                BillTypeCombo.SelectedItem = p.BillType;
                OrderNoText.Text = p.OrderNo ?? string.Empty;
                OrderDateText.Text = p.OrderDateText ?? string.Empty;
                TransportCombo.Text = p.Transport ?? string.Empty;
                RemarksText.Text = p.Remarks ?? string.Empty;

                // The draft lines replace the current row collection with new view models.
                // SchemeApplicationMode is cast back from its stored value.
                _itemViewModels = new ObservableCollection<PurchaseInvoiceItemViewModel>(
                    p.Items.Select(line =>
                    {
                        var vm = new PurchaseInvoiceItemViewModel(_databaseManager)
                        {
                            SerialNo = line.SerialNo,
                            ProductId = line.ProductId,
                            Pack = line.Pack ?? string.Empty,
                            BatchNo = line.BatchNo,
                            ExpiryDate = line.ExpiryDate,
                            Qty = line.Qty,
                            FreeQty = line.FreeQty,
                            Rate = line.Rate,
                            Discount1 = line.Discount1,
                            Discount2 = line.Discount2,
                            Discount3 = line.Discount3,
                            Discount4 = line.Discount4,
                            GSTRate = line.GSTRate,
                            Mrp = line.Mrp,
                            SaleRate1 = line.SaleRate1,
                            SaleRate2 = line.SaleRate2,
                            SaleRate3 = line.SaleRate3,
                            SaleRate4 = line.SaleRate4,
                            SchemeQty = line.SchemeQty,
                            SchemeFreeQty = line.SchemeFreeQty,
                            GivenSchemeSaleQty = line.GivenSchemeSaleQty,
                            GivenSchemeFreeQty = line.GivenSchemeFreeQty,
                            SchemeApplicationMode = (SchemeApplicationMode)line.SchemeApplicationMode,
                            IsSchemeClaim = line.IsSchemeClaim,
                            SchemeDiscountAmount = line.SchemeDiscountAmount,
                            IsReplacement = line.IsReplacement
                        };
                        // Each row is prepared for the margin preview before it joins the
                        // collection.
                        vm.EnsureRatesForMarginPreview();
                        return vm;
                    }));
                // An empty draft still leaves one blank row for entry.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new PurchaseInvoiceItemViewModel(_databaseManager));

                // The grid is rebound to the new collection before the handlers are wired, so
                // edits in the rows it shows trigger recalculation.
                ItemsGrid.ItemsSource = _itemViewModels;
                // Wires only the rows that exist now; rows added later are not covered by this
                // call.
                WireItemViewModelHandlers();
                // Saved levy values are copied onto the levy lines already built by
                // SetupLevyFooter.
                ApplyLevyDraftLines(p.LevyLines);

                // The lists are readonly fields, so their contents are cleared and refilled
                // instead of the lists being replaced.
                _creditAdjustments.Clear();
                _creditAdjustments.AddRange(p.CreditAdjustments);
                _debitAdjustments.Clear();
                _debitAdjustments.AddRange(p.DebitAdjustments);

                // The supplier info, totals and line previews are refreshed only after every field
                // and row has been set, so they read the final restored state.
                UpdateSupplierInfoDisplay();
                RecalculateTotals();
                RefreshLoadedLinePreviews();
                // A restored draft counts as unsaved work; the flag is set directly because dirty
                // tracking is still suppressed here.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// Any property change on any row recalculates all totals. Calling this twice on the same
        /// rows subscribes twice.
        /// </summary>
        private void WireItemViewModelHandlers()
        {
            if (_itemViewModels == null)
                return;
            foreach (var vm in _itemViewModels)
                vm.PropertyChanged += (_, _) => RecalculateTotals();
        }

        /// <summary>
        /// Matches each saved levy to an existing line by LevyCode, ignoring case, so a saved "frt"
        /// updates "FRT". Saved codes with no matching line are skipped. Amount is always
        /// overwritten, and each optional value replaces the current one only when present.
        /// </summary>
        private void ApplyLevyDraftLines(List<DocumentLevyLineDto>? levyLines)
        {
            if (levyLines == null || levyLines.Count == 0)
                return;
            foreach (var saved in levyLines)
            {
                var vm = _levyLines.FirstOrDefault(l => string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
                if (vm == null)
                    continue;
                vm.Amount = saved.Amount;
                if (saved.Sign.HasValue)
                    vm.Sign = saved.Sign.Value;
                if (saved.GstRate.HasValue)
                    vm.GstRate = saved.GstRate.Value;
                if (saved.GstAmountOverride.HasValue)
                    vm.GstAmount = saved.GstAmountOverride.Value;
                if (saved.DefaultRate.HasValue)
                    vm.DefaultRate = saved.DefaultRate.Value;
            }
        }

        #endregion

        /// <summary>
        /// Returns the saved document id for this edit session, or 0 if not yet saved.
        /// </summary>
        public int CurrentDocumentId => _currentDocumentId;
        private ObtaVex.Models.PurchaseInvoice? _purchaseInvoice;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IAccountingEngine _accountingEngine;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        private bool _isEditMode;
        private int _currentDocumentId;
        /// <summary>
        /// The key under which this screen's grid and entry settings are stored.
        /// </summary>
        private const string EntryGridSettingsKey = "PurchaseInvoiceEdit";
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        /// <summary>
        /// Assigned after construction by grid setup or by RestoreDraft; the null-forgiving
        /// initializer only silences the nullable warning.
        /// </summary>
        private ObservableCollection<PurchaseInvoiceItemViewModel> _itemViewModels = null!;
        private bool _isHelpWindowOpen;
        private readonly TransactionFooterCalculator _footerCalculator;
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        private int _lastItemsGridRowIndex;
        private Dictionary<Key, UIElement>? _altFocusShortcuts;
        private readonly PurchaseBatchSuggest _batchSuggest = new();
        private bool _isSaving;
        private bool _entryDirty;
        private TransactionEntryLiveSettings _liveSettings;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private TransactionAccountPostingHost? _accountPostingHost;
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = [];
        private List<string> _transportHistory = [];
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private bool _headerNavigationWired;
        private bool _isRecalculatingTotals;

        /// <summary>
        /// Header texts of the grid columns treated as editable.
        /// </summary>
        private string[] _editableGridColumns = new[]
        {
            "Batch", "Expiry", "Qty", "Free", "Rate",
            "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%",
            "MRP", "Sale Rate"
        };

        /// <summary>
        /// Starts as true so that setting up the controls during construction is not counted as a
        /// user edit.
        /// </summary>
        private bool _suppressDirtyTracking = true;
        private const string DefaultStatusText =
            "Enter=Next | Esc=Exit Grid / Close | F10=Save | F1=Help (F2 New, F3 Edit) | F4=Product | F6=History | F8=Postings | Ctrl+D=Del Row";

        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        /// <summary>
        /// The adjustment and settlement lists keep one instance for the control's lifetime and
        /// change only in place.
        /// </summary>
        private readonly List<PurchaseInvoiceCreditAdjustmentDto> _creditAdjustments = [];
        private readonly List<PurchaseInvoiceDebitAdjustmentDto> _debitAdjustments = [];
        private readonly List<PurchaseReturnChallanSettlementDto> _challanClaimSettlements = [];
        private readonly List<SchemeClaimSettlementDto> _schemeClaimSettlements = [];
        private readonly ThemeService _helpThemeService = new();
        private ObtaVex.Models.DTOs.PurchaseInvoiceDto? _prefilledConversionDto;

        public PurchaseInvoiceEditControl(ObtaVex.Models.PurchaseInvoice purchaseInvoice, IDatabaseManager databaseManager, bool isEditMode = false, Action? onSaveCallback = null, Action? onCloseCallback = null)
        {
            // Must run before PrintAfterSaveCheck and the other named controls are touched.
            InitializeComponent();
            ObtaVex.Services.TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseInvoice");
            _purchaseInvoice = purchaseInvoice;
            // The database manager is the only dependency checked for null; the engines come from
            // App.Services and throw if they are not registered.
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _transactionEngine = App.Services.GetRequiredService<ITransactionEngine>();
            _isEditMode = isEditMode;
            // With no invoice the document id is 0, meaning not yet saved.
            _currentDocumentId = purchaseInvoice?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;
            _accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();

            // The order matters: lookups must be loaded before the invoice binds to them, and the
            // levy footer exists before the grid, whose rows feed the totals.
            LoadHeaderLookups();
            ApplyEntrySettings();
            BindInvoiceToControls();
            SetupLevyFooter(null);
            SetupItemsGrid();
        }

        /// <summary>
        /// Each call asks the database manager for the master context.
        /// </summary>
        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        /// <summary>
        /// Each call asks the database manager for the active year context.
        /// </summary>
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();

        /// <summary>New context each call.</summary>
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();
        /// <summary>
        /// Returns the year marked active, else the first available, or null when there are none.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }
    }
}
