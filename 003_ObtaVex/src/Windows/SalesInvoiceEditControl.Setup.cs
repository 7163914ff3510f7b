/*
 * Builds the sales invoice entry control in either retail (patient) or wholesale mode, wires its
 * lifetime events and handles retail patient history and retail payment capture. The constructor
 * fixes the mode first, because the settings keys, panel visibility and editable column list all
 * depend on it, and then runs the setup steps in order. The Loaded handler applies layout, theme
 * and keyboard wiring, and only then turns dirty tracking on, so values bound during setup do not
 * count as user edits. Retail payments are captured through a dialog into _capturedRetailPayments,
 * then checked against the displayed net total. Unloaded saves the grid layout and disposes the
 * side-panel hosts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Fills the side history grid for the selected patient. It returns early outside retail
        /// mode or before the grid exists. With no patient id it clears the grid and shows a
        /// prompt. Otherwise it loads rows from the retail master service and selects the first
        /// row, so the copy button and double-click work without a click first.
        /// </summary>
        private void RefreshRetailPatientHistory()
        {
            if (!_isRetailMode || RetailPatientHistoryGrid == null)
            {
                return;
            }

            // The pattern fails for a null id as well as for zero or negative ids, so both cases
            // show the prompt.
            if (_selectedRetailPatientId is not { } patientId || patientId <= 0)
            {
                RetailPatientHistoryGrid.ItemsSource = null;
                RetailPatientHistoryStatus.Text = "Enter or select a patient to see previous bills.";
                return;
            }

            var history = _retailMasterService.GetPatientHistory(_selectedRetailPatientId.Value);
            RetailPatientHistoryGrid.ItemsSource = history;
            if (history.Count > 0)
            {
                RetailPatientHistoryGrid.SelectedIndex = 0;
            }

            RetailPatientHistoryStatus.Text = history.Count == 0
                ? $"{PatientNameText.Text}: no previous retail bills."
                : $"{PatientNameText.Text}: {history.Count} previous bill(s), newest first.";
        }

        /// <summary>
        /// The button and the grid double-click share one path: copy the products of the
        /// highlighted bill into the current entry.
        /// </summary>
        private void CopyRetailPatientHistory_Click(object sender, RoutedEventArgs e)
        {
            if (RetailPatientHistoryGrid.SelectedItem is RetailPatientHistoryRow row)
            {
                CopyRetailInvoiceProducts(row.InvoiceId);
            }
        }

        private void RetailPatientHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RetailPatientHistoryGrid.SelectedItem is RetailPatientHistoryRow row)
            {
                CopyRetailInvoiceProducts(row.InvoiceId);
            }
        }

        /// <summary>
        /// Replaces the current item lines with the lines of a stored retail invoice. A missing
        /// invoice or one with no items does nothing. The user is asked to confirm only when at
        /// least one current line has a product, so blank rows are replaced silently.
        /// </summary>
        private void CopyRetailInvoiceProducts(int invoiceId)
        {
            var invoice = _retailMasterService.LoadRetailInvoiceWithItems(invoiceId);
            if (invoice?.Items == null || invoice.Items.Count == 0)
            {
                return;
            }

            if (_itemViewModels?.Any(i => i.ProductId > 0) == true &&
                MessageBox.Show(
                    "Replace the current product lines with all products from the selected bill?",
                    "Copy Patient Bill",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            _itemViewModels ??= new ObservableCollection<SalesInvoiceItemViewModel>();
            _itemViewModels.Clear();
            // Serials are renumbered from 1. Source document links are cleared and the return flag
            // is reset, so each copied line counts as a new sale line and not as a reference to
            // the old bill.
            var serial = 0;
            foreach (var item in invoice.Items)
            {
                var vm = new SalesInvoiceItemViewModel(item, _databaseManager, ratesIncludeTax: true)
                {
                    SerialNo = ++serial,
                    SourceItemId = null,
                    SourceDocumentId = null,
                    SourceChallanNo = null,
                    SourceChallanDate = null,
                    IsReturnLine = false
                };
                // Each new line recalculates the footer whenever any of its properties changes.
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }

            // The grid source is set again because the collection may have just been created.
            // Dirty marking, totals, grid refresh and focus follow, so the copied lines read as
            // unsaved edits.
            ItemsGrid.ItemsSource = _itemViewModels;
            MarkEntryDirty();
            RecalculateTotals();
            SafeRefreshGrid();
            MoveToItemsGrid();
        }

        /// <summary>
        /// Clears the retail payment panel. The bill settlement panel is hidden in retail mode and
        /// shown in wholesale mode.
        /// </summary>
        private void EnsureRetailPaymentPanel(bool resetToCashFirst)
        {
            RetailPaymentPanel.Clear();
            if (_isRetailMode)
            {
                BillSettlementPanel.Visibility = Visibility.Collapsed;
                return;
            }

            BillSettlementPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// When loading a retail invoice, it copies the stored payment lines into DTOs only if
        /// there is at least one. A null or empty list leaves _capturedRetailPayments as it was.
        /// </summary>
        private void LoadRetailPaymentLinesFromInvoice(SalesInvoice invoice)
        {
            if (!_isRetailMode)
            {
                return;
            }

            if (invoice.PaymentLines?.Count > 0)
            {
                _capturedRetailPayments = invoice.PaymentLines.Select(l => new RetailPaymentLineDto
                {
                    SlotIndex = l.SlotIndex,
                    Label = l.Label,
                    PartyId = l.PartyId,
                    Amount = l.Amount,
                    IsPendingSlot = l.IsPendingSlot
                }).ToList();
            }

            EnsureRetailPaymentPanel(resetToCashFirst: false);
        }

        /// <summary>
        /// Opens the payment capture dialog before a retail save. Wholesale mode, or payment modes
        /// turned off under the screen key and then under the RetailSalesInvoice key, returns true
        /// without a dialog. The dialog is seeded with copies of the captured lines, so the stored
        /// list changes only after OK. error stays null on every path, so a false return means the
        /// dialog was cancelled.
        /// </summary>
        private bool TryCaptureRetailPaymentsBeforeSave(decimal netTotal, out string? error)
        {
            error = null;
            if (!_isRetailMode)
            {
                return true;
            }

            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.RetailPaymentModesEnabled)
            {
                settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");
            }

            if (!settings.RetailPaymentModesEnabled)
            {
                return true;
            }
            var dialog = new RetailPaymentCaptureWindow(settings, netTotal, _capturedRetailPayments?.Select(l => new RetailPaymentLineDto
            {
                SlotIndex = l.SlotIndex,
                Label = l.Label,
                PartyId = l.PartyId,
                Amount = l.Amount,
                IsPendingSlot = l.IsPendingSlot
            }).ToList())
            {
                Owner = Window.GetWindow(this)
            };
            if (dialog.ShowDialog() != true)
            {
                return false;
            }

            _capturedRetailPayments = dialog.PaymentLines;
            return true;
        }

        /// <summary>
        /// Checks that captured retail payments match the bill. It uses the same mode and settings
        /// checks as capture, so disabled payment modes pass. An empty capture fails with a
        /// message.
        /// </summary>
        private bool TryValidateRetailPayments(out string? error)
        {
            error = null;
            if (!_isRetailMode)
            {
                return true;
            }

            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.RetailPaymentModesEnabled)
            {
                settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");
            }

            if (!settings.RetailPaymentModesEnabled)
            {
                return true;
            }

            if (_capturedRetailPayments == null || _capturedRetailPayments.Count == 0)
            {
                error = "Payment modes are enabled but no payment was captured.";
                return false;
            }

            // The local named netTotal holds the sum of the payment amounts, rounded to 2 places
            // with midpoints away from zero.
            var netTotal = Math.Round(_capturedRetailPayments.Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
            // Commas are stripped before parsing. If parsing fails, displayedNet stays 0, so any
            // positive payment sum fails the check.
            decimal.TryParse(NetTotalText.Text?.Replace(",", string.Empty), out var displayedNet);
            displayedNet = Math.Round(displayedNet, 2, MidpointRounding.AwayFromZero);
            // A gap of up to 0.01 is accepted. Example: displayed "1,150.00" is 1150.00; payments
            // of 1149.99 pass (gap 0.01), while 1149.98 fails.
            if (Math.Abs(netTotal - displayedNet) > 0.01m)
            {
                error = $"Payment total ₹{netTotal:N2} must equal bill net ₹{displayedNet:N2}.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// The settings key and the grid-layout key follow the mode, so retail and wholesale keep
        /// separate defaults and column layouts.
        /// </summary>
        private string SettingsScreenKey => _isRetailMode ? "RetailSalesInvoice" : "SalesInvoice";
        private string EntryGridSettingsKey => _isRetailMode ? "RetailSalesInvoiceEdit" : "SalesInvoiceEdit";
        private readonly RetailPatientSuggest _patientSuggest = new();
        private readonly ThemeService _helpThemeService = new();
        private Dictionary<int, decimal> _partyProductRates = new();
        private readonly WholesaleDiscountCatalog _discountCatalog = new();
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();
        private List<string> _dispatchHistory = new();
        private List<string> _transportHistory = new();
        /// <summary>
        /// Names the grid columns that take edits. The wholesale constructor path removes "Unit",
        /// because that column is hidden there.
        /// </summary>
        private string[] _editableGridColumns = new[] { "Unit", "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        private readonly List<SalesInvoiceCreditAdjustmentDto> _creditAdjustments = new();
        /// <summary>True while XAML bindings are applying DB values — no dirty tracking.</summary>
        private bool _suppressDirtyTracking = true;

        /// <summary>
        /// Construction order matters: _isRetailMode must be set before anything reads
        /// SettingsScreenKey, and the header lookups and bindings run before the items grid is set
        /// up.
        /// </summary>
        public SalesInvoiceEditControl(
            SalesInvoice salesInvoice,
            IDatabaseManager databaseManager,
            ITransactionEngine transactionEngine,
            bool isEditMode = false,
            Action? onSaveCallback = null,
            Action? onCloseCallback = null,
            bool isRetailMode = false)
        {
            InitializeComponent();

            _salesInvoice = salesInvoice;
            // A retail flag on the stored invoice forces retail mode even when the caller passes
            // false. A null invoice falls back to the flag.
            _isRetailMode = isRetailMode || (salesInvoice?.IsRetailSale ?? false);
            RetailWhatsAppConsentCheck.Visibility = _isRetailMode ? Visibility.Visible : Visibility.Collapsed;
            if (_isRetailMode)
            {
                // Editing the mobile number unchecks WhatsApp consent, so consent always refers to
                // the number currently entered.
                PatientMobileText.TextChanged += (_, _) => RetailWhatsAppConsentCheck.IsChecked = false;
            }
            // The print and email defaults read the mode-dependent screen key, so these calls must
            // follow the mode decision.
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, SettingsScreenKey);
            TransactionEntryPostSaveHelper.ApplyEmailCheckboxDefault(EmailAfterSaveCheck, SettingsScreenKey);
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _documentSeriesService = App.Services.GetRequiredService<IDocumentSeriesService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _accountingEngine = App.Services.GetRequiredService<IAccountingEngine>();
            _retailMasterService = App.Services.GetRequiredService<RetailPharmacyMasterService>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
            _isEditMode = isEditMode;
            // A null invoice gives document id 0.
            _currentDocumentId = salesInvoice?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            WholesaleInfoPanel.Visibility = _isRetailMode ? Visibility.Collapsed : Visibility.Visible;
            RetailPatientPanel.Visibility = _isRetailMode ? Visibility.Visible : Visibility.Collapsed;
            if (_isRetailMode)
            {
                EditToolbar.ShowPreview = true;
                ReferencesBlockBorder.Visibility = Visibility.Collapsed;
                SalesmanPanel.Visibility = Visibility.Collapsed;
                InfoBlockBorder.Visibility = Visibility.Collapsed;
                PartyInfoText.Visibility = Visibility.Collapsed;
                PartyButtonPanel.Visibility = Visibility.Collapsed;
                // Retail mode collapses the reference, salesman and info blocks. Header columns 2
                // to 4 get zero width, and column 1 takes the remaining width for the widened
                // party/patient block.
                PartyBlockBorder.MinWidth = 520;
                EntryHeaderGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                EntryHeaderGrid.ColumnDefinitions[2].Width = new GridLength(0);
                EntryHeaderGrid.ColumnDefinitions[3].Width = new GridLength(0);
                EntryHeaderGrid.ColumnDefinitions[4].Width = new GridLength(0);
                RetailPatientHistorySplitter.Visibility = Visibility.Visible;
                RetailPatientHistoryPanel.Visibility = Visibility.Visible;
                StatusTextBlock.Text =
                    "Enter=Next | Click Cash A/c + F1 (or Alt+P)=Change Party | F1=Patient/Doctor Master | F10=Save";
                ToolTip = "Retail Pharmacy Sale — quantities may be entered in primary, secondary or sub-secondary units.";
            }
            else
            {
                // Wholesale mode hides the unit and per-unit quantity columns, which are used for
                // retail multi-unit entry.
                foreach (var column in ItemsGrid.Columns.Where(column =>
                    column.Header?.ToString() is "Unit" or "Primary Unit Qty" or "Secondary Unit Qty"))
                {
                    column.Visibility = Visibility.Collapsed;
                }

                _editableGridColumns = _editableGridColumns.Where(column =>
                    !string.Equals(column, "Unit", StringComparison.OrdinalIgnoreCase)).ToArray();
            }

            LoadHeaderLookups();
            WireBillToShipToEvents();
            ApplyEntrySettings();
            BindInvoiceToControls();
            LoadCreditAdjustments();
            SetupLevyFooter();
            // With an invoice object, retail payment lines are restored from it. Without one, the
            // payment panel is only reset.
            if (_isRetailMode && _salesInvoice != null)
            {
                LoadRetailPaymentLinesFromInvoice(_salesInvoice);
            }
            else if (_isRetailMode)
            {
                EnsureRetailPaymentPanel(resetToCashFirst: true);
            }
            SetupItemsGrid();
            WirePurchaseIndentAction();
            if (_isRetailMode)
            {
                // Retail sales resolve the cash party and lock party selection, then build the
                // patient side panel.
                ResolveRetailCashPartyId();
                LockRetailPartySelection();
                InitializeRetailPatientSidePanel();
            }
        }

        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();

        /// <summary>
        /// Picks the active financial year, or else the first year listed. It returns null only
        /// when no years are available.
        /// </summary>
        private FinancialYearInfo? GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_isRetailMode)
            {
                EditToolbar.ShowPreview = true;
            }

            // The year database schema is brought up to date before any grid or panel reads it.
            // The context is disposed straight after.
            using (var year = Year())
            {
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(year);
            }

            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);
            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyEntryItemsGridAppearance(ItemsGrid);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(LevyLinesGrid);
            LevyGridEditorHelper.ApplyEditingChrome(LevyLinesGrid);
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid,
                ["Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%", "GST Amt", "MRP", "Margin%", "Amount"]);

            // Live settings are created only once (??=). Unloaded disposes and nulls them, so a
            // later Loaded creates them again. ApplyEntrySettings runs again after the theme and
            // layout helpers.
            _liveSettings ??= new TransactionEntryLiveSettings(SettingsScreenKey, ApplyEntrySettings);
            ApplyEntrySettings();
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            // The inline history and party-order panels exist only in wholesale mode. Retail hides
            // the history overlay instead.
            if (!_isRetailMode)
            {
                WireHistoryPanel();
                WirePartyOrderPanel();
            }
            else
            {
                InlineHistoryOverlayShell.Visibility = Visibility.Collapsed;
            }
            WireAccountPostingPanel();
            BringToFront();

            // Dirty tracking is switched on only after all setup and binding, then wired, then
            // draft support starts.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            InitDraftSupport();
            SetInitialFocus();
            // Refreshes the settlement panel without awaiting it, so loading does not block on it.
            _ = RefreshBillSettlementsAsync();
        }

        /// <summary>
        /// In edit mode the stored invoice number is preferred over the textbox. An empty reference
        /// clears the panel and stops.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshBillSettlementsAsync()
        {
            var billRef = _isEditMode
                ? _salesInvoice?.InvoiceNo ?? InvoiceNoText.Text?.Trim()
                : InvoiceNoText.Text?.Trim();
            if (string.IsNullOrWhiteSpace(billRef))
            {
                BillSettlementPanel.Clear();
                return;
            }

            // If parsing the net total fails, the bill amount passed on is 0.
            decimal.TryParse(NetTotalText.Text, out var bill);
            IEnumerable<BillSettlementHistoryLine>? pendingBillLines = null;
            // Unsaved credit adjustments are shown as pending lines, but only while the entry is
            // dirty.
            if (_entryDirty && _creditAdjustments.Count > 0)
            {
                // Only adjustments with a positive amount become pending lines, marked unsaved.
                pendingBillLines = _creditAdjustments
                    .Where(x => x.AdjustedAmount > 0)
                    .Select(x => new BillSettlementHistoryLine
                    {
                        SettlementType = "Credit Note",
                        DocumentNo = x.CreditNoteNo,
                        DocumentDate = x.CreditNoteDate,
                        Amount = x.AdjustedAmount,
                        SourceDocumentId = x.CreditNoteId,
                        DocumentKind = BillSettlementDocumentKind.CreditNote,
                        IsUnsaved = true
                    })
                    .ToList();
            }

            // The party comes from the combo, or else from the invoice. A document id is passed
            // only for an invoice with a saved positive id.
            await BillSettlementPanel.RefreshAsync(
                billRef,
                isPurchaseBill: false,
                bill,
                pendingBillLines,
                partyId: PartyCombo.SelectedValue as int? ?? _salesInvoice?.PartyId,
                documentId: _salesInvoice?.Id > 0 ? _salesInvoice.Id : null);
        }

        /// <summary>
        /// The draft is notified even while tracking is suppressed. Only the dirty flag depends on
        /// suppression.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
            {
                _entryDirty = true;
            }

            NotifyDraftChanged();
        }

        /// <summary>
        /// Routes changes in header combos, text fields, editable combos and the levy and item
        /// collections into MarkEntryDirty, each gated by the same suppression check.
        /// </summary>
        private void WireEntryDirtyTracking()
        {
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                new[] { PartyCombo, BillTypeCombo, SeriesCombo, SalesmanCombo },
                new[]
                {
                    InvoiceDateText, DueDateText, ChallanNoText, ChallanDateText,
                    OrderNoText, OrderDateText, RemarksText,
                    PatientCodeText, PatientNameText, PatientMobileText, PatientPlaceText,
                    PatientEmailText, DoctorNameText
                });
            TransactionEntryExitHelper.WireEditableComboDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                new[] { DispatchThroughCombo, TransportCombo });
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
        /// Close goes ahead only when the helper accepts, meaning the entry is clean or the user
        /// agrees to leave. The dirty flag is cleared before the close callback runs.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Sales Invoice", Window.GetWindow(this), OnDraftDiscarded))
            {
                return;
            }

            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Saves the item grid layout under the mode-specific key. The history, party-order and
        /// settings hosts are disposed and nulled, so a later load wires them fresh.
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
        /// Replaces any earlier history host and gives it delegates for the current party, product
        /// and row. If a party is already chosen, the history loads at once instead of waiting for
        /// a party change.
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
                SettingsScreenKey);
            if (PartyCombo.SelectedValue is int startPartyId && startPartyId > 0)
            {
                _historyHost.OnPartyChanged();
            }
        }

        /// <summary>
        /// Same pattern as the history panel, for the party product order panel.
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
            if (PartyCombo.SelectedValue is int startPartyId && startPartyId > 0)
            {
                _partyProductOrderHost.OnPartyChanged();
            }
        }

        /// <summary>
        /// Returns the name of the selected Party, or else the trimmed typed text, or null when
        /// nothing is typed.
        /// </summary>
        private string? GetSelectedPartyName()
        {
            if (PartyCombo.SelectedItem is Party party)
            {
                return party.Name;
            }

            return string.IsNullOrWhiteSpace(PartyCombo.Text) ? null : PartyCombo.Text.Trim();
        }

        /// <summary>
        /// Returns product ids of filled lines in grid order. A product on several lines appears
        /// more than once. With no item collection, it returns an empty array.
        /// </summary>
        private IReadOnlyCollection<int> GetEnteredProductIds()
        {
            if (_itemViewModels == null)
            {
                return Array.Empty<int>();
            }

            return _itemViewModels
                .Where(i => i.ProductId > 0)
                .Select(i => i.ProductId)
                .ToList();
        }

        /// <summary>
        /// Rows without a product id are ignored. After the product is placed on the resolved row,
        /// the panel host is told the items changed so it can update the set of entered products.
        /// </summary>
        private void ApplyOrderPanelProduct(PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null || line.ProductId <= 0)
            {
                return;
            }

            var rowIdx = ResolveOrderTargetRowIndex();
            ApplyProductFromSummary(rowIdx, line);
            _partyProductOrderHost?.OnItemsChanged();
        }
    }
}
