/*
 * Adds local draft support and shared state to the purchase order entry control, and places and
 * schedules the purchase-metric grid columns. InitDraftSupport creates a TransactionEntryDraftHost
 * that reads the current _entryDirty flag and schedules saves. CaptureDraft snapshots header
 * fields and product lines into an envelope. RestoreDraft rebuilds the header, divisions, grid
 * rows and indent links from that envelope while dirty tracking is suppressed, then marks the
 * entry dirty. The metric columns are moved next to Qty, and refreshes are debounced through a
 * restartable dispatcher timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.DTOs.EntryDrafts;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : UserControl, ITransactionEntryDraftProvider
    {
        #region Draft Support (Local Pending Drafts)

        /// <summary>
        /// Null until InitDraftSupport runs and again after the control unloads; every draft call
        /// goes through ?. so it does nothing in those states.
        /// </summary>
        private TransactionEntryDraftHost? _draftHost;

        /// <summary>
        /// Must match the "PurchaseOrder" screen key passed to CreateEnvelope so captured and
        /// restored drafts belong to the same screen.
        /// </summary>
        string ITransactionEntryDraftProvider.ScreenKey => "PurchaseOrder";

        string ITransactionEntryDraftProvider.ScreenTitle =>
            TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseOrder");

        public void InitDraftSupport()
        {
            // The lambda reads _entryDirty each time the host calls it, so the host always sees
            // the current dirty state rather than a value fixed at creation.
            _draftHost = new TransactionEntryDraftHost(this, _databaseManager, () => _entryDirty);
            // On unload the host is disposed and set to null, so later Notify/OnDraft calls become
            // no-ops.
            this.Unloaded += (_, _) => DisposeDraftHost();
        }

        /// <summary>
        /// Each edit notification only asks the host to schedule a save; the capture itself happens
        /// when the host decides to save.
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
        /// Public forwarder to the explicit interface implementation, so callers holding the
        /// control type can restore without casting.
        /// </summary>
        public void RestoreDraft(TransactionEntryDraftEnvelope draft) =>
            ((ITransactionEntryDraftProvider)this).RestoreDraft(draft);

        /// <summary>
        /// True when a party is chosen, any row has a product with nonzero Qty or FreeQty, or
        /// transport or remarks has text. For example, a grid holding one product with Qty 0 and
        /// FreeQty 0, no party and blank text boxes returns false.
        /// </summary>
        bool ITransactionEntryDraftProvider.HasMeaningfulDraftContent()
        {
            // The as-cast gives null when nothing is selected or the value is not an int; the
            // pattern `is > 0` rejects both null and 0.
            var partyId = PartyCombo.SelectedValue as int?;
            if (partyId is > 0)
                return true;
            if (_itemViewModels != null && _itemViewModels.Any(i =>
                    i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0)))
                return true;
            return !string.IsNullOrWhiteSpace(TransportCombo.Text)
                || !string.IsNullOrWhiteSpace(RemarksText.Text);
        }

        TransactionEntryDraftEnvelope ITransactionEntryDraftProvider.CaptureDraft()
        {
            // A null collection is treated as empty, and rows without a product (ProductId 0 or
            // less) are left out of the draft.
            var items = (_itemViewModels ?? new ObservableCollection<PurchaseOrderItemViewModel>())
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
                    schemeQty: i.SchemeQty,
                    schemeFreeQty: i.SchemeFreeQty,
                    givenSchemeSaleQty: i.GivenSchemeSaleQty,
                    givenSchemeFreeQty: i.GivenSchemeFreeQty,
                    schemeApplicationMode: i.SchemeApplicationMode,
                    isSchemeClaim: i.IsSchemeClaim,
                    schemeDiscountAmount: i.SchemeDiscountAmount,
                    claimFreeQty: i.ClaimFreeQty,
                    schemeDespatchFreeQty: i.SchemeDespatchFreeQty,
                    discount4: i.Discount4))
                .ToList();

            // For SelectedIds [0,3,3,5], CompanyDivisionId is null because the first id is not
            // positive, while CompanyDivisionIds is [3,5]. SuggestRatio falls back to 1.5 when the
            // ratio box cannot be read. IndentsByProduct merges the distinct indent ids of all
            // rows sharing a ProductId, including blank rows grouped under 0.
            var payload = new PurchaseOrderEntryDraftPayload
            {
                OrderNoText = OrderNoText.Text,
                OrderDateText = OrderDateText.Text,
                SeriesId = SeriesCombo.SelectedValue as int?,
                PartyId = PartyCombo.SelectedValue as int?,
                PartyDisplayName = PartyCombo.Text,
                CompanyDivisionId = DivisionPick.SelectedIds.FirstOrDefault() is > 0 and var divId ? divId : null,
                CompanyDivisionIds = DivisionPick.SelectedIds.Where(id => id > 0).Distinct().ToList(),
                PeriodFromText = PeriodFromText.Text,
                PeriodToText = PeriodToText.Text,
                SuggestRatio = TryReadRatio() ?? 1.5m,
                LoadSales = LoadSalesCheck.IsChecked == true,
                LoadMinMax = LoadMinMaxCheck.IsChecked == true,
                LoadIndents = LoadIndentsCheck.IsChecked == true,
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                Transport = TransportCombo.Text,
                Remarks = RemarksText.Text,
                IndentsByProduct = (_itemViewModels ?? new ObservableCollection<PurchaseOrderItemViewModel>())
                    .GroupBy(i => i.ProductId)
                    .ToDictionary(g => g.Key, g => g.SelectMany(i => i.IndentIds).Distinct().ToList()),
                Items = items,
                DocumentId = _currentDocumentId,
                IsEditMode = _isEditMode
            };

            // An unparseable net total leaves net at 0, so the summary shows 0 instead of failing
            // the capture.
            _ = decimal.TryParse(NetTotalText.Text, out var net);
            var summary = new TransactionEntryDraftSummary
            {
                PartyName = PartyCombo.Text,
                ItemCount = TransactionEntryDraftItemMapper.CountMeaningfulLines(items),
                NetTotal = net,
                FinancialYearLabel = GetActiveYearInfo()?.DisplayName
            };

            // The envelope carries the user and financial year along with edit mode and document
            // id; those two values are also stored inside the payload.
            return TransactionEntryDraftService.CreateEnvelope(
                TransactionEntryDraftService.ResolveUsername(),
                TransactionEntryDraftService.ResolveFinancialYearId(_databaseManager),
                "PurchaseOrder",
                TransactionEntryDraftScreenKeys.GetDisplayTitle("PurchaseOrder"),
                _isEditMode,
                _currentDocumentId,
                summary,
                payload);
        }

        void ITransactionEntryDraftProvider.RestoreDraft(TransactionEntryDraftEnvelope draft)
        {
            // A payload that cannot be read ends the restore with the screen untouched.
            var payload = draft.DeserializePayload<PurchaseOrderEntryDraftPayload>();
            if (payload == null)
                return;

            // Programmatic control changes below would otherwise count as user edits; the finally
            // block clears the flag even if a step throws.
            _suppressDirtyTracking = true;
            try
            {
                _currentDocumentId = payload.DocumentId;
                _isEditMode = payload.IsEditMode;
                OrderNoText.Text = payload.OrderNoText ?? string.Empty;
                // A draft without a date falls back to today's date in display format.
                OrderDateText.Text = payload.OrderDateText ?? DateEntryService.ToDisplayString(DateTime.Today);
                // With a stored party id, the party is looked up in the master database so the
                // combo gets a real selection; otherwise only the saved display text is shown.
                if (payload.PartyId is > 0)
                {
                    using var db = Master();
                    TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(
                        PartyCombo, db, payload.PartyId.Value);
                }
                else if (!string.IsNullOrWhiteSpace(payload.PartyDisplayName))
                {
                    PartyCombo.Text = payload.PartyDisplayName;
                }

                TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, payload.SeriesId, _isEditMode);
                ApplySalesmanDraftSelection(payload.SalesmanId);
                TransportCombo.Text = payload.Transport ?? string.Empty;
                RemarksText.Text = payload.Remarks ?? string.Empty;
                // A ratio of 0 or less falls back to 1.5. Invariant "0.##" formatting turns 1.25
                // into "1.25" and 2 into "2".
                RatioText.Text = (payload.SuggestRatio > 0 ? payload.SuggestRatio : 1.5m)
                    .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                PeriodFromText.Text = payload.PeriodFromText ?? string.Empty;
                PeriodToText.Text = payload.PeriodToText ?? string.Empty;
                // The division reload runs with auto-suggest switched off, and the previous
                // setting is put back afterwards.
                var previousAutoSuggest = _allowAutoSuggest;
                _allowAutoSuggest = false;
                // The saved division list is preferred; older drafts holding only the single
                // CompanyDivisionId are turned into a list through FromCsv.
                ReloadSupplierDivisions(autoFocusIfMapped: false, preferredDivisionIds:
                    payload.CompanyDivisionIds is { Count: > 0 }
                        ? payload.CompanyDivisionIds
                        : StockAdjustmentFilterIds.FromCsv(null, payload.CompanyDivisionId));
                _allowAutoSuggest = previousAutoSuggest;

                // Rows are rebuilt from the draft lines, and the numeric scheme mode is cast back
                // to the enum. Indent ids are assigned further down.
                _itemViewModels = new ObservableCollection<PurchaseOrderItemViewModel>(
                    payload.Items.Select(line => new PurchaseOrderItemViewModel(_databaseManager)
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
                // An empty draft still gets one blank row so the grid always has a line to edit.
                if (_itemViewModels.Count == 0)
                    _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager));

                ItemsGrid.ItemsSource = _itemViewModels;
                // Must run after ItemsSource is replaced so the new rows, not the discarded ones,
                // trigger total recalculation.
                WireItemViewModelHandlers();
                UpdatePartyInfoDisplay();
                LoadSalesCheck.IsChecked = payload.LoadSales;
                LoadMinMaxCheck.IsChecked = payload.LoadMinMax;
                LoadIndentsCheck.IsChecked = payload.LoadIndents;
                // Every row with the same product receives its own copy of that product's merged
                // indent list; products missing from the map get an empty list.
                foreach (var vm in _itemViewModels)
                    vm.IndentIds = payload.IndentsByProduct.GetValueOrDefault(vm.ProductId)?.ToList()
                                   ?? new List<int>();
                RecalculateTotals();
                // The restored content is marked as unsaved even though dirty tracking was
                // suppressed while it was applied.
                _entryDirty = true;
            }
            finally
            {
                _suppressDirtyTracking = false;
            }
        }

        /// <summary>
        /// A positive id is looked up without tracking and applied with its name. A null or 0 id,
        /// or an id with no matching salesman, clears the combo's items, value and text.
        /// </summary>
        private void ApplySalesmanDraftSelection(int? salesmanId)
        {
            if (salesmanId is > 0)
            {
                using var db = Master();
                var salesman = db.Salesmen.AsNoTracking().Where(s => s.Id == salesmanId).Select(s => new { s.Id, s.Name }).FirstOrDefault();
                if (salesman != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesman.Id, salesman.Name);
                    return;
                }
            }

            SalesmanCombo.ItemsSource = null;
            SalesmanCombo.SelectedValue = null;
            SalesmanCombo.Text = string.Empty;
        }

        /// <summary>
        /// Each row's PropertyChanged triggers a full RecalculateTotals; a null collection is
        /// skipped.
        /// </summary>
        private void WireItemViewModelHandlers()
        {
            if (_itemViewModels == null)
                return;

            foreach (var vm in _itemViewModels)
            {
                vm.PropertyChanged += (_, _) => RecalculateTotals();
            }
        }

        #endregion

        private readonly PurchaseOrder _purchaseOrder;
        private readonly IDatabaseManager _databaseManager;
        private readonly ITransactionEngine _transactionEngine;
        private readonly IDocumentSeriesService _documentSeriesService;
        private readonly ISalesEntryDataBridge _salesEntryDataBridge;
        private bool _isEditMode;
        private int _currentDocumentId;
        /// <summary>
        /// Key under which this screen's entry grid settings are stored.
        /// </summary>
        private const string EntryGridSettingsKey = "PurchaseOrderEdit";
        private readonly Action? _onSaveCallback;
        private readonly Action? _onCloseCallback;
        private ObservableCollection<PurchaseOrderItemViewModel>? _itemViewModels;
        private bool _isHelpWindowOpen;
        private decimal _partyDiscount1;
        private decimal _partyDiscount2;
        /// <summary>
        /// Resolved from the application service provider when the control is constructed.
        /// </summary>
        private readonly TransactionFooterCalculator _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
        private FooterCalculationResult? _lastFooterResult;
        private bool _lastIsInterState;
        private int _lastItemsGridRowIndex;
        /// <summary>
        /// Cleared by the refresh button before scheduling, so the next metric load does not match
        /// the previous key.
        /// </summary>
        private string? _purchaseMetricKey;
        /// <summary>
        /// Created on first use by SchedulePurchaseMetrics and reused afterwards.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _purchaseMetricTimer;

        /// <summary>
        /// Maps Alt+shortcut keys to their target UIElement.
        /// </summary>
        private Dictionary<System.Windows.Input.Key, UIElement>? _altFocusShortcuts;
        private bool _isSaving;
        private bool _entryDirty;
        private bool _allowAutoSuggest;
        private bool _isLoadingPurchaseSuggestions;
        private bool _suppressDivisionSuggest;
        private bool _supplierHasMappedDivisions;
        private ThemeService? _themeService;
        private TransactionEntryLiveSettings? _liveSettings;
        private TransactionEntryInlineHistoryHost? _historyHost;
        private PartyProductOrderHost? _partyProductOrderHost;
        private TransactionShipToPanelHost? _shipToHost;
        private Dictionary<string, FrameworkElement>? _headerFieldMap;
        private IReadOnlyList<EntryFieldSetting>? _headerFieldSettings;
        private bool _headerNavigationWired;

        /// <summary>
        /// Clearing the key before scheduling makes a manual refresh reload metrics even if nothing
        /// else changed.
        /// </summary>
        private void RefreshPurchaseMetrics_Click(object sender, RoutedEventArgs e)
        {
            _purchaseMetricKey = null;
            SchedulePurchaseMetrics();
        }

        /// <summary>
        /// The Qty column is found by its binding path; without it the metric columns are left
        /// where they are.
        /// </summary>
        private void PositionPurchaseMetricColumns()
        {
            var qtyColumn = ItemsGrid.Columns.FirstOrDefault(c =>
                c is DataGridBoundColumn { Binding: Binding binding } && binding.Path?.Path == "Qty");
            if (qtyColumn == null)
                return;

            // Each metric column is first made visible and moved to the end, so the Qty index read
            // next reflects the order without them.
            foreach (var column in new[] { PreviousSalesColumn, OlderSalesColumn, ClosingStockColumn })
            {
                column.Visibility = Visibility.Visible;
                column.DisplayIndex = ItemsGrid.Columns.Count - 1;
            }

            var displayIndex = qtyColumn.DisplayIndex;
            foreach (var column in new[] { PreviousSalesColumn, OlderSalesColumn, ClosingStockColumn })
            {
                // Consecutive indexes starting at Qty's index put the three columns just before
                // Qty. If Qty sits at 4, they take 4, 5 and 6, and Qty moves to 7. Each cell
                // right-aligns and shows the row's PurchaseMetricPeriod as a tooltip.
                column.DisplayIndex = displayIndex++;
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding("PurchaseMetricPeriod")));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                column.ElementStyle = style;
            }
        }

        private void SchedulePurchaseMetrics()
        {
            // Nothing is scheduled before the control is loaded or while there are no rows.
            if (!IsLoaded || _itemViewModels == null)
                return;

            _purchaseMetricTimer ??= CreatePurchaseMetricTimer();
            // Stop followed by Start restarts the interval, so rapid calls collapse into a single
            // tick after the last one.
            _purchaseMetricTimer.Stop();
            _purchaseMetricTimer.Start();
        }
    }
}
