/*
 * Runs the sales invoice entry screen's items grid and header keyboard flow. It builds the line
 * collection from the loaded invoice and binds it to the grid. Change events make every added line
 * or edited line property recalculate totals and renumber rows, and grid selection, cell and focus
 * changes refresh the footer summary. The footer shows a per-line snapshot (pricing, scheme,
 * stock) or a bill-wide snapshot. Header wiring runs once, attaching F1 help, auto-help, date
 * input and party change handling, with MoveToItemsGrid supplied as the route into the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ClosedXML.Excel;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ObtaVex.Windows;
using ObtaVex.Controls;
using WinForms = System.Windows.Forms;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Fills the line context bar and the footer summary panel for one grid line. It builds a
        /// pricing snapshot from the line's quantity, rate, discounts, GST and margin, merges
        /// product and batch rate details into it, and formats closing and free stock in the line's
        /// display unit. The master context opened here is disposed once both panels are set.
        /// </summary>
        private void ApplyLineFooterSummary(SalesInvoiceItemViewModel item)
        {
            using (var master = Master())
            {
                var productCompany = TransactionEntrySummaryHelper.ResolveProductCompany(master, item.ProductId);
                var productDivision = TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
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
                    productCompany,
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

                // Lines without a product (ProductId of 0 or less) skip every scheme and stock
                // lookup: the scheme info is null, free stock is zero and the scheme text is
                // empty.
                var receivedSchemeInfo = item.ProductId > 0
                    ? SalesSchemeApplicationService.ResolveReceivedScheme(_databaseManager, item.ProductId, item.BatchNo)
                    : null;
                var freeStockQty = item.ProductId > 0
                    ? SalesSchemeApplicationService.GetBatchClosingFreeQty(_databaseManager, item.ProductId, item.BatchNo)
                    : 0m;
                var receivedSchemeText = item.ProductId > 0
                    ? SalesSchemeApplicationService.BuildLineContextReceivedSchemeText(receivedSchemeInfo)
                    : string.Empty;
                // Only non-blank text replaces the snapshot's scheme, so whatever scheme value the
                // snapshot already holds stays when no received scheme is found.
                if (!string.IsNullOrWhiteSpace(receivedSchemeText))
                {
                    snapshot.Scheme = receivedSchemeText;
                }

                // The party comes from the combo when it holds an int, then from the loaded
                // invoice, then 0. With 0, or with no product, the last-free-quantity history
                // lookup is skipped and zero is shown.
                var partyId = PartyCombo.SelectedValue as int? ?? _salesInvoice?.PartyId ?? 0;
                var yearProvider = App.Services.GetRequiredService<ObtaVex.Services.Interfaces.ICrossYearHistoryService>();
                var lastFreeQty = partyId > 0 && item.ProductId > 0
                    ? yearProvider.GetPartyProductLastFreeQty(partyId, item.ProductId, 5)
                    : 0m;

                var lineLabel = TransactionEntrySummaryHelper.FormatLineContextProductLine(item.ProductName, item.Pack, productDivision);
                string unitName = item.UnitName;
                // Closing and free quantities arrive in the primary unit and are converted with
                // the line's conversion factor so they match the unit shown on the line.
                decimal displayItemClosing = ObtaVex.Services.ProductUnitConversionService.FromPrimary(rates.ItemClosingQty, item.ConversionFactor);
                decimal displayBatchClosing = ObtaVex.Services.ProductUnitConversionService.FromPrimary(rates.BatchClosingQty, item.ConversionFactor);
                decimal displayFreeStock = ObtaVex.Services.ProductUnitConversionService.FromPrimary(freeStockQty, item.ConversionFactor);

                // A factor strictly between 0 and 1 gets whole-number rounding with midpoints away
                // from zero, so 2.5 shows as 3. Other factors keep up to three decimals through
                // the 0.### formats below.
                if (item.ConversionFactor > 0 && item.ConversionFactor < 1)
                {
                    displayItemClosing = Math.Round(displayItemClosing, 0, MidpointRounding.AwayFromZero);
                    displayBatchClosing = Math.Round(displayBatchClosing, 0, MidpointRounding.AwayFromZero);
                    displayFreeStock = Math.Round(displayFreeStock, 0, MidpointRounding.AwayFromZero);
                }

                string itemClosingLabel = item.ConversionFactor > 0 && item.ConversionFactor < 1
                    ? $"{displayItemClosing:0} {unitName}".Trim()
                    : $"{displayItemClosing:0.###} {unitName}".Trim();
                // Without a batch, the batch closing label shows a dash. Trim drops the trailing
                // space when the unit name is empty.
                string batchClosingLabel = rates.HasBatch
                    ? item.ConversionFactor > 0 && item.ConversionFactor < 1
                        ? $"{displayBatchClosing:0} {unitName}".Trim()
                        : $"{displayBatchClosing:0.###} {unitName}".Trim()
                    : "—";

                // The same snapshot drives both the context bar and the footer panel, so the two
                // always describe the same line.
                TransactionEntryUiHelper.ApplySalesLineContextBar(
                    LineContextProductText,
                    LineContextLastFreeText,
                    LineContextFreeStockText,
                    LineContextSchemeText,
                    SummaryScopeText,
                    LineContextItemClosingText,
                    LineContextBatchClosingText,
                    snapshot,
                    lineLabel,
                    SalesSchemeApplicationService.FormatLastFreeQty(lastFreeQty),
                    SalesSchemeApplicationService.FormatFreeStockQty(displayFreeStock),
                    receivedSchemeText,
                    itemClosingLabel,
                    batchClosingLabel);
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
        }

        /// <summary>
        /// Shows bill-wide figures in the same two panels. Until lines and a footer result exist,
        /// an empty snapshot with IsLineScope false is shown. Only lines with ProductId above zero
        /// are summed, together with the GST on other charges and the inter-state flag.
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
                        (i.Qty, i.Rate, i.NetPurchaseRate, i.Discount1, i.Discount2, i.Discount4, i.Discount3, i.Discount, i.GSTAmount)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);
            }

            // This overload gets only the snapshot, with no product label or stock texts.
            TransactionEntryUiHelper.ApplySalesLineContextBar(
                LineContextProductText,
                LineContextLastFreeText,
                LineContextFreeStockText,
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
        /// Opens a picker of invoice series for the current retail or wholesale mode.
        /// _isHelpWindowOpen blocks re-entry while the picker is open and is cleared in finally,
        /// even when loading or selection throws.
        /// </summary>
        private void ShowSeriesHelp()
        {
            if (_isHelpWindowOpen)
                return;
            _isHelpWindowOpen = true;
            try
            {
                var allSeries = _salesEntryDataBridge.GetSalesInvoiceSeries(_isRetailMode);

                // With no series or one series, no window opens: a single series is selected
                // directly and focus moves to the first header field.
                if (allSeries.Count <= 1)
                {
                    if (allSeries.Count == 1)
                        SeriesCombo.SelectedItem = allSeries[0];
                    FocusFirstHeaderField();
                    return;
                }

                var displayColumns = new List<ColumnDefinition>
                {
                    new ColumnDefinition { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new DataGridLength(100) },
                    new ColumnDefinition { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new DataGridLength(80) },
                    new ColumnDefinition { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new DataGridLength(80) },
                    new ColumnDefinition { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new DataGridLength(80) }
                };

                var savedThemeService = _helpThemeService;
                using (var context = CreateSelectionContext())
                {
                    var masterSelectionService = new MasterSelectionService(context, savedThemeService);
                    var selected = masterSelectionService.ShowSelectionWindow(
                        "Select Series",
                        allSeries.Cast<object>(),
                        displayColumns,
                        initialSelectedId: null,
                        masterEditKey: null,
                        quickFilters: null,
                        initialSearchText: null,
                        reloadItems: null,
                        entityType: null,
                        settingsKey: null,
                        onItemDoubleClickDetails: null,
                        selectionMemoryKey: null,
                        createStockBatch: null) as DocumentSeries;

                    // A chosen series is set by Id and the invoice number is regenerated from it.
                    // Cancelling selects the first series and regenerates the number too, so a
                    // series is still in place after the picker closes.
                    if (selected != null)
                    {
                        SeriesCombo.SelectedValue = selected.Id;
                        GenerateInvoiceNumber();
                        FocusFirstHeaderField();
                    }
                    else
                    {
                        if (allSeries.Count > 0)
                        {
                            SeriesCombo.SelectedItem = allSeries[0];
                            GenerateInvoiceNumber();
                        }
                        FocusFirstHeaderField();
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while loading or showing series still returns focus to the header so
                // entry can continue.
                FocusFirstHeaderField();
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Parses an optional date from the box. When a date results, the box text is rewritten to
        /// its normalized form. Returns null when parsing fails or yields no date, and then the
        /// text is left unchanged.
        /// </summary>
        private static DateTime? TryGetOptionalDate(TextBox textBox)
        {
            if (DateEntryService.TryParseOptional(textBox.Text, out var date, out var normalized))
            {
                if (date.HasValue)
                    textBox.Text = normalized;
                return date;
            }
            return null;
        }

        /// <summary>
        /// Builds the observable line collection, binds it to the grid, decides which columns can
        /// be edited, and hooks the events that keep totals, serial numbers and the footer up to
        /// date.
        /// </summary>
        private void SetupItemsGrid()
        {
            if (_salesInvoice == null)
            {
                _itemViewModels = new ObservableCollection<SalesInvoiceItemViewModel>();
            }
            else
            {
                // Discount fields on each stored line are restored before the view models are
                // built from those same item objects.
                foreach (var itemModel in _salesInvoice.Items ?? new List<SalesInvoiceItem>())
                {
                    ImportedTransactionLineHelper.RestoreSalesLineDiscountFields(itemModel, _isRetailMode);
                }

                // Serial numbers start at 1 and follow collection order.
                _itemViewModels = new ObservableCollection<SalesInvoiceItemViewModel>(
                    (_salesInvoice.Items ?? new List<SalesInvoiceItem>()).Select((item, idx) => new SalesInvoiceItemViewModel(item, _databaseManager, _isRetailMode) { SerialNo = idx + 1 }));
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                SettingsScreenKey,
                EntryGridSettingsKey);

            // Wholesale mode hides the unit columns and removes Unit from the editable list.
            // Retail mode narrows the list to the five retail keys, but keeps the configured list
            // when none of those keys are in it.
            if (!_isRetailMode)
            {
                foreach (var col in ItemsGrid.Columns)
                {
                    var key = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(col);
                    if (key == "Unit" || key == "Primary Unit Qty" || key == "Secondary Unit Qty")
                        col.Visibility = Visibility.Collapsed;
                }

                _editableGridColumns = _editableGridColumns
                    .Where(c => !string.Equals(c, "Unit", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
            }
            else
            {
                var retailEditable = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Unit", "Batch", "Expiry", "Qty", "Free"
                };
                var intersected = _editableGridColumns.Where(retailEditable.Contains).ToArray();
                if (intersected.Length > 0)
                    _editableGridColumns = intersected;
            }

            // If configuration leaves no editable columns, a fixed default list for the mode is
            // used.
            if (_editableGridColumns.Length == 0)
            {
                _editableGridColumns = _isRetailMode
                    ? new[] { "Unit", "Batch", "Expiry", "Qty", "Free" }
                    : new[] { "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
            }
            // Any add, remove or reset recalculates totals and renumbers. Added lines also get a
            // PropertyChanged handler. Lines already in the collection are hooked in the loop
            // below, because they were added before this handler existed.
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                RecalculateTotals();
                UpdateSerialNumbers();
                if (e.NewItems != null)
                {
                    foreach (SalesInvoiceItemViewModel item in e.NewItems)
                    {
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
                    }
                }
            };
            foreach (var itemVM in _itemViewModels)
            {
                itemVM.PropertyChanged += (s, e) => RecalculateTotals();
            }

            // Selection and current-cell changes refresh the footer and tell the history panel
            // which line has focus.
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
            // On focus loss the refresh is queued at Background priority, so it runs after the
            // focus change has been processed rather than during it.
            ItemsGrid.LostKeyboardFocus += (_, _) =>
                Dispatcher.BeginInvoke(
                    new Action(RefreshFooterSummary),
                    System.Windows.Threading.DispatcherPriority.Background);

            // Totals are first recalculated from the lines. Stored invoice totals may then
            // overwrite the displayed figures.
            RecalculateTotals();
            PreserveImportedFooterTotalsIfNeeded();
        }

        /// <summary>
        /// In edit mode with a positive stored net total, the stored totals replace the footer when
        /// the recalculated net differs by more than 1. For example, stored 1,000 against
        /// recalculated 1,003.50 differs by 3.50, so the stored figures are shown, while 1,000.80
        /// keeps the recalculated figures. Taxable is shown from SubTotal.
        /// </summary>
        private void PreserveImportedFooterTotalsIfNeeded()
        {
            if (!_isEditMode || _salesInvoice == null || _salesInvoice.NetTotal <= 0)
                return;
            // Commas are stripped because the net total is displayed with group separators. Text
            // that still won't parse leaves the footer unchanged.
            if (!decimal.TryParse(NetTotalText.Text?.Replace(",", ""), out var recalcNet))
                return;
            if (Math.Abs(recalcNet - _salesInvoice.NetTotal) <= 1m)
                return;

            SubTotalText.Text = _salesInvoice.SubTotal.ToString("N2");
            TotalDiscountText.Text = _salesInvoice.Discount.ToString("N2");
            TaxableText.Text = _salesInvoice.SubTotal.ToString("N2");
            GstText.Text = _salesInvoice.GSTAmount.ToString("N2");
            RoundOffText.Text = _salesInvoice.RoundingAmount.ToString("N2");
            NetTotalText.Text = _salesInvoice.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = _salesInvoice.NetTotal.ToString("N0");
        }

        /// <summary>
        /// Renumbers lines from 1 in collection order and refreshes the item count. It does nothing
        /// before the collection exists.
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
        /// Maps Alt+letter keys to focus targets. The series, due date and salesman shortcuts are
        /// added only when the series list has more than one entry or the field is visible at the
        /// time this runs.
        /// </summary>
        private void BuildAltFocusShortcuts()
        {
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,
                [Key.D] = InvoiceDateText,
                [Key.M] = RemarksText,
                [Key.G] = ItemsGrid,
                [Key.L] = LevyLinesGrid
            };

            if (SeriesCombo.ItemsSource is System.Collections.IList seriesList && seriesList.Count > 1)
            {
                _altFocusShortcuts[Key.S] = SeriesCombo;
            }

            if (DueDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.U] = DueDateText;

            if (SalesmanPanel.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.N] = SalesmanCombo;
        }

        /// <summary>
        /// Returns focus to an item row, adding an empty row first if there are none. The resolved
        /// index is clamped into range and remembered in _lastItemsGridRowIndex before the row is
        /// activated.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null)
                return;
            if (_itemViewModels.Count == 0)
                AddNewItemRow();
            int rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid,
                _lastItemsGridRowIndex,
                _itemViewModels.Count - 1);
            // With 3 lines, a resolved index of 5 becomes 2 and -1 becomes 0.
            if (rowIndex < 0)
                rowIndex = 0;
            if (rowIndex >= _itemViewModels.Count)
                rowIndex = _itemViewModels.Count - 1;
            _lastItemsGridRowIndex = rowIndex;
            ActivateItemRow(rowIndex, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// Picks the first action for a row. A line without a product opens product help or focuses
        /// the Product cell. A product line with a blank batch opens batch help, but only when
        /// helps are requested and a party id above zero is selected. Otherwise the requested
        /// column is focused. Out-of-range rows are ignored.
        /// </summary>
        private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
        {
            if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count)
                return;
            var item = _itemViewModels[row];
            if (item.ProductId == 0)
            {
                if (openHelps)
                    ShowProductHelpForRow(row);
                else
                    FocusGridCell(row, "Product");
                return;
            }

            if (openHelps && PartyCombo.SelectedValue is int party && party > 0 && string.IsNullOrWhiteSpace(item.BatchNo))
            {
                ShowBatchHelpForRow(row);
                return;
            }

            FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// Moves from the header into the grid. The work is queued at Background priority and calls
        /// UpdateLayout first, so row containers exist before a cell is focused. Product and batch
        /// helps open on arrival only in wholesale mode.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null)
                return;
            if (_itemViewModels.Count == 0)
                AddNewItemRow();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ItemsGrid.UpdateLayout();
                int row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);
                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: !_isRetailMode);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FocusFirstHeaderField()
        {
            TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);
        }

        /// <summary>
        /// Reads keyboard focus at call time and tests it against the footer regions passed to the
        /// helper.
        /// </summary>
        private bool IsFocusInFooterArea()
        {
            var content = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            return TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
                content,
                LevyLinesGrid,
                SummaryPanelBorder,
                NetTotalText,
                null,
                EditToolbar,
                FooterReservedBorder);
        }
        /// <summary>
        /// Header focus means focus outside the grid and footer, and on or inside a visible header
        /// field. The inside check covers composite controls such as editable combos, whose inner
        /// text box holds focus.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid() || IsFocusInFooterArea())
                return false;
            foreach (var field in GetVisibleHeaderFields())
            {
                if (ReferenceEquals(System.Windows.Input.Keyboard.FocusedElement, field)
                    || TransactionEntryFocusShortcuts.IsFocusWithin(System.Windows.Input.Keyboard.FocusedElement as DependencyObject, field))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The flag is set before the map check, so only the first call can wire anything. Later
        /// calls return even if the map was missing the first time.
        /// </summary>
        private void WireKeyboardNavigation()
        {
            if (_headerNavigationWired)
                return;
            _headerNavigationWired = true;
            if (_headerFieldMap == null)
                return;

            // F1 help for the party, salesman and series fields is passed to the navigation helper
            // through this map.
            var helpHandlers = new Dictionary<FrameworkElement, Action>
            {
                [PartyCombo] = () => ShowPartyHelp(),
                [SalesmanCombo] = () => ShowSalesmanHelp(),
                [SeriesCombo] = () => ShowSeriesHelp()
            };

            if (_isRetailMode)
                WireRetailPatientLookupAndNavigation();

            // Distinct keeps an element from getting two F1 handlers when several map keys point
            // to it. Marking F1 handled in preview keeps the control's own key handling from also
            // acting on it.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                element.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key == Key.F1)
                    {
                        e.Handled = true;
                        OpenHelpForFocusedField(element);
                    }
                };
            }

            TransactionEntryHeaderNavigationHelper.WireHeaderFieldsFromMap(
                _headerFieldMap,
                GetVisibleHeaderFields,
                helpHandlers,
                () => MoveToItemsGrid());

            TransactionFieldInputHelper.AttachDateField(InvoiceDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(ChallanDateText);
            TransactionFieldInputHelper.AttachDateField(OrderDateText);

            AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowPartyHelp(), () => PartyCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(
                ShipToPartyCombo,
                () => ShowShipToPartyHelp(),
                () => ShipToPartyCombo.SelectedValue as int?);

            // Self-help combos are attached only when visible at wiring time, so a combo shown
            // later gets none.
            if (DispatchThroughCombo.Visibility == Visibility.Visible)
            {
                ComboSelfHelpService.Attach(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
            }

            if (TransportCombo.Visibility == Visibility.Visible)
            {
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");
            }

            if (SalesmanPanel.Visibility == Visibility.Visible)
            {
                AutoHelpService.AttachAutoHelp(SalesmanCombo, () => ShowSalesmanHelp(), () => SalesmanCombo.SelectedValue as int?);
            }

            // On a party change, party info is updated and party discounts are re-applied to
            // lines. For an int id, the due date and bill type are set and the credit check is
            // awaited. The history panel, the order panel and the pending badges are refreshed
            // only after that check finishes.
            PartyCombo.SelectionChanged += async (s, ev) =>
            {
                UpdatePartyInfoDisplay();
                ApplyPartyDiscountsToLines();
                if (PartyCombo.SelectedValue is int pid)
                {
                    TransactionEntryUiHelper.UpdateDueDateFromParty(InvoiceDateText, DueDateText, pid, Master);
                    ApplyPartyDefaultBillType(pid);
                    await ValidatePartyCreditOnSelectionAsync(pid);
                }
                _historyHost?.OnPartyChanged();
                _partyProductOrderHost?.OnPartyChanged();
                RefreshPartyPendingBadgesAsync();
            };
            // Leaving the invoice date recomputes the due date from the selected party, because
            // the due date depends on both.
            InvoiceDateText.LostFocus += (_, _) =>
            {
                if (PartyCombo.SelectedValue is int pid)
                    TransactionEntryUiHelper.UpdateDueDateFromParty(InvoiceDateText, DueDateText, pid, Master);
            };
        }

        /// <summary>
        /// Returns header fields in tab order from settings. Retail mode puts the series, date,
        /// patient and doctor fields first, each only if it is in the configured list, then appends
        /// the remaining configured fields in order without duplicates. For example, configured
        /// [Party, InvoiceDate, Series] becomes [Series, InvoiceDate, Party].
        /// </summary>
        private UIElement[] GetVisibleHeaderFields()
        {
            if (_headerFieldMap == null || _headerFieldSettings == null)
                return Array.Empty<UIElement>();

            var configured = TransactionEntryHeaderNavigationHelper.GetOrderedHeaderTabFields(
                _headerFieldMap,
                _headerFieldSettings,
                TransactionEntryHeaderNavigationHelper.AcceptMultiSeriesOnly);
            if (!_isRetailMode)
                return configured;

            var result = new List<UIElement>(configured.Length);

            void AddConfiguredField(UIElement field)
            {
                if (field != null && configured.Contains(field) && !result.Contains(field))
                    result.Add(field);
            }

            AddConfiguredField(SeriesCombo);
            AddConfiguredField(InvoiceDateText);
            AddConfiguredField(PatientCodeText);
            AddConfiguredField(PatientMobileText);
            AddConfiguredField(PatientNameText);
            AddConfiguredField(PatientPlaceText);
            AddConfiguredField(PatientEmailText);
            AddConfiguredField(DoctorNameText);
            foreach (var field in configured)
            {
                AddConfiguredField(field);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Moving back is allowed from a text box only when the caret is at position 0 with no
        /// selection, so arrow keys still move inside the text. Editable combos check their inner
        /// text box, and other controls allow the move.
        /// </summary>
        private static bool CanMoveHeaderFieldBackward(object sender)
        {
            if (sender is TextBox textBox)
                return textBox.SelectionStart == 0 && textBox.SelectionLength == 0;

            if (sender is ComboBox comboBox && comboBox.IsEditable)
            {
                var editableText = FindEditableComboTextBox(comboBox);
                if (editableText != null)
                    return editableText.SelectionStart == 0 && editableText.SelectionLength == 0;
            }
            return true;
        }

        /// <summary>
        /// Mirrors the backward check: the caret must sit at the end of the text with nothing
        /// selected.
        /// </summary>
        private static bool CanMoveHeaderFieldForward(object sender)
        {
            if (sender is TextBox textBox)
                return textBox.SelectionStart == textBox.Text.Length && textBox.SelectionLength == 0;

            if (sender is ComboBox comboBox && comboBox.IsEditable)
            {
                var editableText = FindEditableComboTextBox(comboBox);
                if (editableText != null)
                    return editableText.SelectionStart == editableText.Text.Length && editableText.SelectionLength == 0;
            }
            return true;
        }

        /// <summary>
        /// Searches the combo's visual tree depth first for the first TextBox, the editable part of
        /// its template. Returns null when none is found, for example before the template is
        /// applied.
        /// </summary>
        private static TextBox FindEditableComboTextBox(ComboBox comboBox)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(comboBox); i++)
            {
                var child = VisualTreeHelper.GetChild(comboBox, i);
                if (child is TextBox textBox)
                    return textBox;
                var nested = FindEditableComboTextBoxChild<TextBox>(child);
                if (nested != null)
                    return nested;
            }
            return null;
        }

        /// <summary>
        /// Generic depth-first search that returns the first descendant of type T, or null when
        /// there is none.
        /// </summary>
        private static T FindEditableComboTextBoxChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match)
                    return match;
                var nested = FindEditableComboTextBoxChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return default(T);
        }
    }
}
