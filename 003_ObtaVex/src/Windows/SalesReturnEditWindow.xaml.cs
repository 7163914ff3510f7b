/*
 * Edits a sales return (credit note) in one of two modes, retail or standard, and the mode decides
 * the layout, the settings keys and whether retail payment capture applies. The constructor
 * resolves services, adjusts the header for retail, binds the note and sets up the grids.
 * UserControl_Loaded then wires the helpers, panels and dirty tracking, in that order. The history
 * and party-order panels push products and batches into item rows through callbacks, and retail
 * payments are captured in a dialog and then checked against the net total before saving.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// The key is chosen by mode, so retail and standard returns save and restore separate
        /// item-grid layouts in UserControl_Unloaded.
        /// </summary>
        private string EntryGridSettingsKey => _isRetailMode
            ? "RetailSalesReturnEdit"
            : "SalesReturnEdit";

        /// <summary>
        /// This key is used for settings lookups, the print and email checkbox defaults, live
        /// settings and the history host, so the two modes keep separate preferences.
        /// </summary>
        private string SettingsScreenKey => _isRetailMode
            ? "RetailSalesReturn"
            : "SalesReturn";
        private readonly TransactionEntryRecalcHelper _recalcHelper = new();
        private string[] _editableGridColumns = { "Batch", "Expiry", "Qty", "Rate", "Disc1%", "Disc2%", "Disc4%", "GST%", "Disposition" };
        private readonly Dictionary<SalesReturnItemViewModel, decimal> _cachedGstRates = new();
        private ObservableCollection<LevyLineViewModel> _levyLines = new();
        private List<LevyType> _levyTypes = new();
        /// <summary>
        /// It starts true, so changes made while the constructor binds the note and while Loaded
        /// builds the controls do not mark the entry dirty; UserControl_Loaded clears it just
        /// before wiring dirty tracking.
        /// </summary>
        private bool _suppressDirtyTracking = true;

        public SalesReturnEditControl(CreditNote creditNote, IDatabaseManager databaseManager, ITransactionEngine transactionEngine, 
            bool isEditMode = false, Action onSaveCallback = null, Action onCloseCallback = null, bool isRetailMode = false)
        {
            InitializeComponent();
            _creditNote = creditNote;
            _databaseManager = databaseManager;
            _transactionEngine = transactionEngine;
            _gstEngine = App.Services.GetRequiredService<IGSTEngine>();
            _lookupService = App.Services.GetRequiredService<SalesReturnLookupService>();
            _salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _retailMasterService = App.Services.GetRequiredService<RetailPharmacyMasterService>();
            _footerCalculator = App.Services.GetRequiredService<TransactionFooterCalculator>();
            // Retail mode turns on from either the caller's flag or the note itself being a retail
            // sale; a null note counts as non-retail unless the flag is set.
            _isRetailMode = isRetailMode || (creditNote?.IsRetailSale ?? false);
            RetailWhatsAppConsentCheck.Visibility = _isRetailMode ? Visibility.Visible : Visibility.Collapsed;
            if (_isRetailMode)
                PatientMobileText.TextChanged += (_, _) => RetailWhatsAppConsentCheck.IsChecked = false;
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, SettingsScreenKey);
            TransactionEntryPostSaveHelper.ApplyEmailCheckboxDefault(EmailAfterSaveCheck, SettingsScreenKey);
            _isEditMode = isEditMode;
            // A null note gives 0, which marks the document as not yet saved.
            _currentDocumentId = creditNote?.Id ?? 0;
            _onSaveCallback = onSaveCallback;
            _onCloseCallback = onCloseCallback;

            // The retail layout hides the party info, refs, other and info blocks and collapses
            // header columns 2 to 4 to zero width, so column 1 takes the remaining star width for
            // the patient panel.
            if (_isRetailMode)
            {
                RetailPatientPanel.Visibility = Visibility.Visible;
                PartyInfoText.Visibility = Visibility.Collapsed;
                RefsBlockBorder.Visibility = Visibility.Collapsed;
                OtherPanel.Visibility = Visibility.Collapsed;
                InfoBlockBorder.Visibility = Visibility.Collapsed;
                PartyBlockBorder.MinWidth = 520;
                EntryHeaderGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                EntryHeaderGrid.ColumnDefinitions[2].Width = new GridLength(0);
                EntryHeaderGrid.ColumnDefinitions[3].Width = new GridLength(0);
                EntryHeaderGrid.ColumnDefinitions[4].Width = new GridLength(0);
                LockRetailPartySelection();
            }

            LoadHeaderLookups();
            ApplyEntrySettings();
            BindNoteToControls();
            SetupLevyFooter();
            SetupItemsGrid();
            // Only new retail entries get the default cash party, doctor and a cleared payment
            // panel; an edited note keeps its stored values.
            if (_isRetailMode && !_isEditMode)
            {
                ApplyDefaultRetailCashParty();
                ApplyDefaultRetailDoctor();
                EnsureRetailPaymentPanel(resetToCashFirst: true);
            }

            // This runs for any retail note, new or edited; earlier captured payments are replaced
            // only when the note actually carries payment lines.
            if (_isRetailMode && _creditNote != null)
                LoadRetailPaymentLinesFromNote(_creditNote);
        }

        /// <summary>
        /// Reverses the retail party lock: the combo becomes editable and focused and party help
        /// opens, while IsTabStop stays false so tabbing still skips it. Outside retail mode it
        /// does nothing.
        /// </summary>
        private void UnlockRetailPartySelection()
        {
            if (!_isRetailMode) return;
            _retailPartyUnlocked = true;
            PartyCombo.IsReadOnly = false;
            PartyCombo.IsTabStop = false;
            PartyCombo.IsHitTestVisible = true;
            PartyCombo.Focusable = true;
            PartyCombo.Focus();
            ShowPartyHelp();
        }

        private void EnsureRetailPaymentPanel(bool resetToCashFirst)
        {
            RetailPaymentPanel.Clear();
        }

        private void LoadRetailPaymentLinesFromNote(CreditNote note)
        {
            if (!_isRetailMode) return;
            // The property pattern matches only a non-null list with at least one line; otherwise
            // _capturedRetailPayments is left as it was.
            if (note.PaymentLines is { Count: > 0 })
            {
                // Each line is copied into a new DTO, so the capture dialog works on separate
                // objects rather than the note's own payment entities.
                _capturedRetailPayments = note.PaymentLines.Select(l => new RetailPaymentLineDto
                {
                    SlotIndex = l.SlotIndex,
                    Label = l.Label,
                    PartyId = l.PartyId,
                    Amount = l.Amount,
                    IsPendingSlot = l.IsPendingSlot
                }).ToList();
            }
            EnsureRetailPaymentPanel(false);
        }

        /// <summary>
        /// Opens the payment split dialog before saving. If this screen's settings leave payment
        /// modes off, the retail sales invoice settings are checked instead; if both are off, no
        /// capture is needed. Returns false only when the dialog is cancelled, and error is always
        /// left null here.
        /// </summary>
        private bool TryCaptureRetailPaymentsBeforeSave(decimal netTotal, out string error)
        {
            error = null;
            if (!_isRetailMode) return true;

            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.RetailPaymentModesEnabled)
                settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");
            if (!settings.RetailPaymentModesEnabled)
                return true;

            // The dialog is seeded with copies of the previous capture, so cancelling leaves
            // _capturedRetailPayments untouched.
            var dialog = new RetailPaymentCaptureWindow(
                settings,
                netTotal,
                _capturedRetailPayments?.Select(l => new RetailPaymentLineDto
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

            // ShowDialog returns bool?, so both false and null count as cancel.
            if (dialog.ShowDialog() != true)
                return false;

            // The dialog's lines replace the previous capture as a whole rather than being merged
            // into it.
            _capturedRetailPayments = dialog.PaymentLines;
            return true;
        }

        /// <summary>
        /// Uses the same settings fallback as the capture step, then requires at least one captured
        /// line and a payment sum that matches the displayed net total.
        /// </summary>
        private bool TryValidateRetailPayments(out string error)
        {
            error = null;
            if (!_isRetailMode) return true;

            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.RetailPaymentModesEnabled)
                settings = TransactionEntrySettingsService.GetSettings("RetailSalesInvoice");
            if (!settings.RetailPaymentModesEnabled)
                return true;

            if (_capturedRetailPayments == null || _capturedRetailPayments.Count == 0)
            {
                error = "Payment modes are enabled but no payment was captured.";
                return false;
            }

            // Both sides are rounded to 2 places away from zero. For example, net text "1,250.00"
            // loses its comma and parses as 1250.00, and payments of 1000 + 249.99 differ by 0.01,
            // which passes, while 1249.98 fails.
            var sum = Math.Round(_capturedRetailPayments.Sum(l => l.Amount), 2, MidpointRounding.AwayFromZero);
            var net = 0m;
            // If the text does not parse, TryParse leaves net at 0, so any non-zero payment sum
            // fails the check.
            decimal.TryParse(NetTotalText.Text?.Replace(",", ""), out net);
            net = Math.Round(net, 2, MidpointRounding.AwayFromZero);
            if (Math.Abs(sum - net) > 0.01m)
            {
                error = $"Payment total ₹{sum:N2} must equal bill net ₹{net:N2}.";
                return false;
            }

            return true;
        }

        private MasterDbContext Master() => _databaseManager.GetMasterContext();
        /// <summary>
        /// The caller owns the returned context; UserControl_Loaded disposes it with a using block.
        /// </summary>
        private YearDbContext Year() => _databaseManager.GetActiveYearContext();

        /// <summary>
        /// Builds a master context from the factory rather than from the database manager.
        /// </summary>
        private MasterDbContext CreateSelectionContext() => MasterDbContextFactory.Create();

        /// <summary>
        /// Prefers the year flagged active, then falls back to the first available one, and returns
        /// null when no years exist.
        /// </summary>
        private FinancialYearInfo GetActiveYearInfo()
        {
            var years = _databaseManager.GetAvailableYears();
            return years.FirstOrDefault(y => y.IsActive) ?? years.FirstOrDefault();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The year schema is brought up to date on a short-lived context before any grid or
            // panel setup that might read from it.
            using (var yearContext = Year())
            {
                TransactionDatabaseSchemaUpgrader.EnsureUpToDate(yearContext);
            }

            TransactionEntryResponsiveLayoutHelper.Wire(this);
            TransactionEntryResponsiveLayoutHelper.Apply(this);

            UiThemeApplicator.Apply(this);
            TransactionEntryUiHelper.ApplyHeaderLayout(this);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(ItemsGrid);
            TransactionEntryUiHelper.ApplyEntryItemsGridAppearance(ItemsGrid);
            TransactionEntryUiHelper.ApplyBoldColumnHeaders(LevyLinesGrid);
            LevyGridEditorHelper.ApplyEditingChrome(LevyLinesGrid);
            TransactionEntryUiHelper.ApplyEntryGridColumnAlignment(ItemsGrid, new[]
            {
                "Qty", "Free", "MRP", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "Disc Amt",
                "EPR", "NPR", "GST%", "GST Amt", "Sale Rate", "Margin%", "Amount", "Net"
            });
            // The ??= creates live settings only once per load; Unloaded disposes them and sets
            // the field to null, so the next Loaded creates them again.
            _liveSettings ??= new TransactionEntryLiveSettings(SettingsScreenKey, ApplyEntrySettings);
            ApplyEntrySettings();
            WireKeyboardNavigation();
            BuildAltFocusShortcuts();
            // The last row index is saved when the grid loses focus, so focus shortcuts can return
            // to that row.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                TransactionEntryFocusShortcuts.RememberItemRow(ItemsGrid, ref _lastItemsGridRowIndex);
            WireHistoryPanel();
            WirePartyOrderPanel();
            WireAccountPostingPanel();
            if (_isRetailMode)
            {
                InitializeRetailPatientSidePanel();
                WireRetailPatientLookupAndNavigation();
            }

            BringToFront();
            // Suppression is lifted only after all setup has run and right before the tracking is
            // wired, so nothing done during load sets _entryDirty.
            _suppressDirtyTracking = false;
            WireEntryDirtyTracking();
            InitDraftSupport();

            SetInitialFocus();
        }

        /// <summary>
        /// NotifyDraftChanged runs even while tracking is suppressed, so draft support still hears
        /// about every change, but only unsuppressed changes make the entry dirty.
        /// </summary>
        private void MarkEntryDirty()
        {
            if (!_suppressDirtyTracking)
                _entryDirty = true;
            NotifyDraftChanged();
        }

        private void WireEntryDirtyTracking()
        {
            // The party and series combos, the header and patient text boxes, and both the levy
            // and item collections all feed MarkEntryDirty.
            TransactionEntryExitHelper.WireDirtyTracking(
                () => _suppressDirtyTracking,
                MarkEntryDirty,
                [PartyCombo, SeriesCombo],
                [
                    NoteDateText,
                    ReasonText,
                    SourceInvoiceNoText,
                    SourceInvoiceDateText,
                    RemarksText,
                    PatientCodeText,
                    PatientMobileText,
                    PatientNameText,
                    PatientPlaceText,
                    PatientEmailText,
                    DoctorNameText
                ]);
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
        /// The close goes ahead only if the exit helper accepts it, given the dirty flag and the
        /// draft-discard callback. The flag is cleared before the close callback runs and the child
        /// window closes.
        /// </summary>
        private void TryCloseEntry()
        {
            if (!TransactionEntryExitHelper.TryAcceptClose(
                    _entryDirty,
                    "Sales Return",
                    Window.GetWindow(this),
                    OnDraftDiscarded))
                return;

            _entryDirty = false;
            _onCloseCallback?.Invoke();
            CloseChildWindow();
        }

        /// <summary>
        /// Walks up from the logical parent through the visual tree to the first MDIChildWindow
        /// hosted directly on a Canvas, then raises and focuses it; if there is none, nothing
        /// happens.
        /// </summary>
        private void BringToFront()
        {
            var p = Parent;
            while (p != null)
            {
                if (p is MDIChildWindow mdi && mdi.Parent is Canvas)
                {
                    mdi.BringToFront();
                    mdi.Focus();
                    return;
                }
                p = System.Windows.Media.VisualTreeHelper.GetParent(p);
            }
        }

        /// <summary>
        /// Saves the grid layout under the mode's key and disposes the hosts. The fields are set to
        /// null so the Wire methods and the ??= in Loaded build fresh ones next time.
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

        private void WireHistoryPanel()
        {
            _historyHost?.Dispose();
            // The history host is given delegates for the current party, active product and row,
            // plus ApplyHistoryRowToLine to write a picked history row back into the grid.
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
                screenKey: SettingsScreenKey);

            // If a party is already selected, for example when editing, the history loads at once
            // rather than waiting for a party change.
            if (PartyCombo.SelectedValue is int partyId && partyId > 0)
                _historyHost.OnPartyChanged();
        }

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
        /// Returns the selected Party's name first, then any trimmed typed text, and otherwise
        /// null.
        /// </summary>
        private string GetSelectedPartyName()
        {
            if (PartyCombo.SelectedItem is Party p)
                return p.Name;
            if (!string.IsNullOrWhiteSpace(PartyCombo.Text))
                return PartyCombo.Text.Trim();
            return null;
        }

        /// <summary>
        /// Rows without a product are skipped, but duplicate product ids are kept.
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

        private void ApplyOrderPanelProduct(PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null || line.ProductId <= 0)
                return;

            ApplyProductFromSummary(ResolveOrderTargetRowIndex(), line);
            _partyProductOrderHost?.OnItemsChanged();
        }

        /// <summary>
        /// Picks the target row: the current row if it is empty, else the first empty row, else a
        /// newly appended row. For example, with rows [A, empty, B] and the cursor on A, it returns
        /// 1.
        /// </summary>
        private int ResolveOrderTargetRowIndex()
        {
            if (_itemViewModels == null)
                return 0;

            int current = GetCurrentRowIndex();
            if (current >= 0 && current < _itemViewModels.Count && _itemViewModels[current].ProductId == 0)
                return current;

            for (int i = 0; i < _itemViewModels.Count; i++)
            {
                if (_itemViewModels[i].ProductId == 0)
                    return i;
            }

            AddNewItemRow();
            return _itemViewModels.Count - 1;
        }

        private void ApplyProductFromSummary(int rowIndex, PartySalesProductSummaryLine line)
        {
            if (_itemViewModels == null)
                return;

            // Appends new rows until rowIndex exists, so any index passed in can be written to.
            while (_itemViewModels.Count <= rowIndex)
                AddNewItemRow();

            var row = _itemViewModels[rowIndex];
            row.ProductId = line.ProductId;
            row.ProductName = line.ProductName;
            row.Pack = line.Pack ?? string.Empty;
            // No-discount products get zero discounts. Other products use the party's last
            // discounts, falling back to the party defaults when the last value is 0.
            row.NoDiscount = ProductDiscountPolicy.IsNoDiscountProduct(_databaseManager, line.ProductId);
            if (row.NoDiscount)
            {
                row.Disc1 = 0m;
                row.Disc2 = 0m;
            }
            else
            {
                row.Disc1 = line.LastDisc1 > 0 ? line.LastDisc1 : _partyDiscount1;
                row.Disc2 = line.LastDisc2 > 0 ? line.LastDisc2 : _partyDiscount2;
            }
            // The rate is the last rate if positive, else the product sale rate, else the existing
            // rate; for example, LastRate 0 and ProductSaleRate 42.50 give 42.50. MRP falls back
            // the same way.
            row.Rate = line.LastRate > 0 ? line.LastRate : line.ProductSaleRate > 0 ? line.ProductSaleRate : row.Rate;
            row.Mrp = line.LastMrp > 0 ? line.LastMrp : line.ProductSaleRate > 0 ? line.ProductSaleRate : row.Mrp;
            row.GstRate = line.ProductGstRate;
            // Qty is overwritten only by a positive last quantity; otherwise whatever is in the
            // row stays.
            if (line.LastQty > 0)
                row.Qty = line.LastQty;

            // The line is recalculated before the footer, serial numbers and grid refresh, and
            // batch help opens last through the help-flow helper.
            RecalculateLine(row);
            RefreshFooterSummary();
            UpdateSerialNumbers();
            SafeRefreshGrid();
            FocusGridCell(rowIndex, "Product");
            EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () => ShowBatchHelpForRow(rowIndex));
        }

        /// <summary>
        /// Mounts the posting panel in the footer. A saved note shows its account postings, and a
        /// new entry shows a placeholder.
        /// </summary>
        private void WireAccountPostingPanel()
        {
            _accountPostingHost = new TransactionAccountPostingHost(_databaseManager);
            _accountPostingHost.Mount(FooterReservedBorder);
            if (_creditNote?.Id is int id and > 0)
                _accountPostingHost.RefreshAsync(DocumentType.CreditNote, _creditNote.Id);
            else
                _accountPostingHost.ShowNewEntryPlaceholder();
        }

        /// <summary>
        /// Looks for a product id in order: the current cell's row, then the selected row, then the
        /// last row with a product; returns null if none has one.
        /// </summary>
        private int? GetActiveLineProductId()
        {
            if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel mrvm && mrvm.ProductId > 0)
                return mrvm.ProductId;
            if (ItemsGrid.SelectedItem is SalesReturnItemViewModel svm && svm.ProductId > 0)
                return svm.ProductId;
            return _itemViewModels?.LastOrDefault(i => i.ProductId > 0)?.ProductId;
        }

        /// <summary>
        /// Applies a picked history row to the current line, ignoring rows without a product. The
        /// batch is set and looked up first, and the history rate is written afterwards, so a
        /// positive history rate wins over anything the lookup sets.
        /// </summary>
        private async void ApplyHistoryRowToLine(PartyItemHistory row)
        {
            int rowIdx = GetCurrentRowIndex();
            if (rowIdx < 0 || _itemViewModels == null || rowIdx >= _itemViewModels.Count)
                return;

            var line = _itemViewModels[rowIdx];
            if (line.ProductId <= 0)
                return;

            line.BatchNo = row.BatchNo;
            await LookupLineAsync(line);
            if (row.Rate > 0)
                line.Rate = row.Rate;
            RecalculateLine(line);
            SafeRefreshGrid();
            FocusGridCell(rowIdx, "Qty");
        }

    }
}
