/*
 * Fills the purchase-invoice editor's header and item grid and drives keyboard movement between
 * header, grid and footer. Header lookups read active purchase-invoice series and recent transport
 * texts from the year database. Binding then copies the invoice model into the controls, using a
 * blank invoice when none is loaded. The grid wraps each invoice item in a view-model and listens
 * to collection and property changes, so totals and serial numbers are recomputed and the footer
 * summary shows either the focused line or the whole bill. Help windows share the
 * _isHelpWindowOpen guard, and several steps are queued on the Dispatcher so they run after layout
 * and bindings settle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        // ===================== MASTER LOOKUPS =====================
        private void LoadHeaderLookups()
        {
            // Any exception while loading lookups is caught and discarded, so the header keeps
            // whatever was assigned before the failing step.
            try
            {
                using (var yearDb = Year())
                using (var master = Master())
                {
                    // Only active series of the purchase-invoice type are offered, ordered by
                    // prefix, so the default first entry is the one with the lowest prefix.
                    var seriesQuery = yearDb.DocumentSeries
                        .AsNoTracking()
                        .Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseInvoice)
                        .OrderBy(s => s.Prefix);
                    var seriesList = seriesQuery.ToList();

                    SeriesCombo.ItemsSource = seriesList;
                    SeriesCombo.DisplayMemberPath = "Prefix";
                    SeriesCombo.SelectedValuePath = "Id";
                    // With several series the first is preselected but no number is previewed; the
                    // number preview runs once the user picks from series help (ShowSeriesHelp).
                    // With exactly one series on a new invoice, the number is previewed at once.
                    if (seriesList.Count >= 1)
                    {
                        SeriesCombo.SelectedItem = seriesList[0];

                        // Only preview new number when user is creating a new invoice
                        if (seriesList.Count == 1 && !_isEditMode)
                        {
                            PreviewInvoiceNumber();
                        }
                    }

                    // The party combo is not filled with a list here; a specific party row is
                    // loaded on demand by ApplyPartyComboSelection.
                    TransactionEntryMasterHelpHelper.ConfigureLazyMasterCombo(PartyCombo);

                    // Newest invoices come first (by descending Id), and blank or null transport
                    // values are skipped. The result feeds the Transport pick list attached in
                    // WireKeyboardNavigation and OpenHelpForFocusedField.
                    _transportHistory = RecentDocumentText.LatestDistinct(yearDb.PurchaseInvoices
                        .AsNoTracking()
                        .Where(x => x.Transport != null && x.Transport != "")
                        .OrderByDescending(x => x.Id)
                        .Select(x => x.Transport), 300, 50);
                }
            }
            catch { }
        }

        // ===================== BIND HEADER FROM MODEL =====================
        private void BindInvoiceToControls()
        {
            // With no loaded invoice, a blank PurchaseInvoice supplies defaults, so totals show
            // zero and unset dates fall back as below.
            var inv = _purchaseInvoice ?? new PurchaseInvoice();

            // Edit mode shows the stored number unchanged; a new invoice shows a preview built
            // from the selected series.
            if (_isEditMode)
            {
                InvoiceNoText.Text = inv.InvoiceNo;
            }
            else
            {
                PreviewInvoiceNumber();
            }

            // An unset invoice date (DateTime default) displays as today's date, which is what a
            // new invoice shows.
            InvoiceDateText.Text = DateEntryService.ToDisplayString(inv.InvoiceDate == default ? DateTime.Today : inv.InvoiceDate);

            ApplyPartyComboSelection(inv.PartyId);

            PartyBillNoText.Text = inv.PartyBillNo ?? "";
            PartyBillDateText.Text = DateEntryService.ToDisplayString(inv.PartyBillDate);
            DueDateText.Text = DateEntryService.ToDisplayString(inv.DueDate);

            // The bill type combo lists every BillType value and selects the invoice's own value.
            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            BillTypeCombo.SelectedItem = inv.BillType;

            OrderNoText.Text = inv.OrderNo ?? "";
            OrderDateText.Text = DateEntryService.ToDisplayString(inv.OrderDate);
            TransportCombo.Text = inv.Transport ?? "";
            RemarksText.Text = inv.Remarks ?? "";

            // After the helper applies the stored series, a new invoice that still has no
            // selection falls back to the first series in the list.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, inv.DocumentSeriesId, _isEditMode);
            if (!_isEditMode && SeriesCombo.SelectedValue == null && SeriesCombo.ItemsSource is System.Collections.IList list && list.Count > 0)
                SeriesCombo.SelectedItem = list[0];

            // SubTotal fills both the sub-total and the taxable boxes; amounts use two decimals
            // while net totals below use none.
            SubTotalText.Text = inv.SubTotal.ToString("N2");
            TaxableText.Text = inv.SubTotal.ToString("N2");
            GstText.Text = inv.GSTAmount.ToString("N2");

            NetTotalText.Text = inv.NetTotal.ToString("N0");
            // The header total shows "0" for a zero or negative net total, while NetTotalText
            // still shows the actual value, for example -5.
            HeaderNetTotalText.Text = inv.NetTotal > 0 ? inv.NetTotal.ToString("N0") : "0";

            // Refresh supplier info after all controls are set
            UpdateSupplierInfoDisplay();
        }

        /// <summary>
        /// Only the party's Id and Name are read. A positive id that matches a row selects it
        /// through the helper; an id of zero or less, or one with no matching row, clears the
        /// items, value and text so no previous party stays visible.
        /// </summary>
        private void ApplyPartyComboSelection(int partyId)
        {
            if (partyId > 0)
            {
                using var md = Master();
                var row = md.Parties.AsNoTracking()
                    .Where(p => p.Id == partyId)
                    .Select(p => new { p.Id, p.Name })
                    .FirstOrDefault();
                if (row != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, row.Id, row.Name);
                    return;
                }
            }

            PartyCombo.ItemsSource = null;
            PartyCombo.SelectedValue = null;
            PartyCombo.Text = string.Empty;
        }
        /// <summary>
        /// Hands the initial-focus helper the ordered visible header fields and a callback that may
        /// open series help instead.
        /// </summary>
        private void SetInitialFocus()
        {
            TransactionEntryInitialFocusHelper.FocusHeader(
                this,
                GetVisibleHeaderFields,
                TryShowSeriesHelpForInitialFocus);
        }

        /// <summary>
        /// Returns true only when it opened series help, which happens for a new invoice that has
        /// more than one series; edit mode or zero or one series returns false.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
                return false;

            if (SeriesCombo.ItemsSource is not System.Collections.IList list || list.Count <= 1)
                return false;

            ShowSeriesHelp();
            return true;
        }

        private void ShowSeriesHelp()
        {
            // The reentry guard stops a second help window from opening; the finally block resets
            // it even when selection throws.
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;

            try
            {
                using var yearDb = Year();
                // Series are queried again with the same filter as LoadHeaderLookups instead of
                // reusing the combo's list.
                var list = yearDb.DocumentSeries
                    .AsNoTracking()
                    .Where(s => s.IsActive && s.DocumentType == DocumentType.PurchaseInvoice)
                    .OrderBy(s => s.Prefix)
                    .ToList();

                // Zero or one series opens no window: a single series is selected directly, and
                // focus moves to the first header field.
                if (list.Count <= 1)
                {
                    if (list.Count == 1)
                        SeriesCombo.SelectedItem = list[0];
                    FocusFirstHeaderField();
                    return;
                }

                var seriesColumns = new List<ColumnDefinition>
                {
                    new() { Header = "Prefix", PropertyName = "Prefix", PropertyType = typeof(string), Width = new System.Windows.Controls.DataGridLength(100) },
                    new() { Header = "Suffix", PropertyName = "Suffix", PropertyType = typeof(string), Width = new System.Windows.Controls.DataGridLength(80) },
                    new() { Header = "Pad Length", PropertyName = "PadLength", PropertyType = typeof(int), Width = new System.Windows.Controls.DataGridLength(80) },
                    new() { Header = "Start No", PropertyName = "StartNumber", PropertyType = typeof(int), Width = new System.Windows.Controls.DataGridLength(80) }
                };
                var theme = _helpThemeService;

                using var selectorContext = CreateSelectionContext();
                var selectorService = new MasterSelectionService(selectorContext, theme);

                // The `as` cast yields null when the window returns nothing, and the current
                // series then stays unchanged.
                var selected = selectorService.ShowSelectionWindow(
                    title: "Select Series",
                    items: list.Cast<object>(),
                    columns: seriesColumns) as DocumentSeries;

                if (selected != null)
                {
                    // Selecting by Id works because SelectedValuePath is "Id"; the number preview
                    // is then rebuilt for the chosen series.
                    SeriesCombo.SelectedValue = selected.Id;
                    PreviewInvoiceNumber();
                }

                FocusFirstHeaderField();
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        // ===================== ITEMS GRID SETUP =====================
        private void SetupItemsGrid()
        {
            // Create view-models from model items
            if (_purchaseInvoice == null)
            {
                // A new invoice starts with an empty line collection.
                _itemViewModels = new ObservableCollection<PurchaseInvoiceItemViewModel>();
            }
            else
            {
                // A null Items list is treated as empty, and lines are numbered from 1 in their
                // stored order.
                _itemViewModels = new ObservableCollection<PurchaseInvoiceItemViewModel>(
                    (_purchaseInvoice.Items ?? new List<PurchaseInvoiceItem>())
                        .Select((item, idx) => new PurchaseInvoiceItemViewModel(item, _databaseManager)
                        {
                            SerialNo = idx + 1
                        }));
            }

            ItemsGrid.ItemsSource = _itemViewModels;
            // Editable column keys come from the saved grid settings; if none result, the fixed
            // list below is used.
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(
                ItemsGrid,
                "PurchaseInvoice",
                EntryGridSettingsKey);
            if (_editableGridColumns.Length == 0)
            {
                _editableGridColumns = new string[]
                {
                    "Batch", "Expiry", "Qty", "Free", "Rate", "Disc1%", "GST%", "MRP", "Sale Rate"
                };
            }

            // Recalculate totals when items change
            _itemViewModels.CollectionChanged += (s, e) =>
            {
                // Any add, remove or move recomputes totals and renumbers rows; lines added later
                // also get a PropertyChanged handler so edits to them update totals.
                RecalculateTotals();
                UpdateSerialNumbers();

                // Subscribe to new items
                if (e.NewItems != null)
                {
                    foreach (PurchaseInvoiceItemViewModel item in e.NewItems)
                    {
                        item.PropertyChanged += (s2, e2) => RecalculateTotals();
                    }
                }
            };

            // Subscribe to existing items
            foreach (var item in _itemViewModels)
            {
                // Lines present at load need their own handlers, because CollectionChanged fires
                // only for changes made after subscription.
                item.PropertyChanged += (s, e) => RecalculateTotals();
            }

            // Moving the selection or current cell switches the footer between line and bill scope
            // and tells the history host, if any, that a grid line has focus.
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
            ItemsGrid.LostKeyboardFocus += (_, _) =>
            {
                // Focus may land on footer controls after the grid; re-evaluate once layout settles.
                Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), System.Windows.Threading.DispatcherPriority.Background);
            };

            // Totals are computed first, then margin previews, so the footer refresh inside
            // RefreshLoadedLinePreviews can use the latest footer result.
            RecalculateTotals();
            RefreshLoadedLinePreviews();
        }

        private void RefreshLoadedLinePreviews()
        {
            if (_itemViewModels == null)
                return;

            foreach (var item in _itemViewModels)
            {
                // Rates are ensured before the margin preview is computed from them.
                item.EnsureRatesForMarginPreview();
                item.RefreshMarginPreview();
            }

            RefreshFooterSummary();
            // Second pass after grid template/bindings finish so Margin cells paint reliably in edit mode.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var item in _itemViewModels)
                    item.RefreshMarginPreview();
                // Items.Refresh makes the rows reread the recomputed values.
                ItemsGrid.Items.Refresh();
                RefreshFooterSummary();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Refresh summary bar + footer from the line under the cursor, or from the whole bill.
        /// </summary>
        private void RefreshFooterSummary()
        {
            // Line scope applies only while the grid has keyboard focus and the current cell's
            // line, or else the selected line, has a product. A blank row with ProductId 0 falls
            // back to the bill summary.
            PurchaseInvoiceItemViewModel? lineScope = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is PurchaseInvoiceItemViewModel fromCell
                    && fromCell.ProductId > 0)
                {
                    lineScope = fromCell;
                }
                else if (ItemsGrid.SelectedItem is PurchaseInvoiceItemViewModel fromSelection
                    && fromSelection.ProductId > 0)
                {
                    lineScope = fromSelection;
                }
            }

            if (lineScope != null)
                ApplyLineFooterSummary(lineScope);
            else
                ApplyBillFooterSummary();
        }

        private void ApplyLineFooterSummary(PurchaseInvoiceItemViewModel item)
        {
            // The master database supplies the product's company and division for the line
            // snapshot.
            using var md = Master();
            var company = TransactionEntrySummaryHelper.ResolveProductCompany(md, item.ProductId);
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(md, item.ProductId);
            var snapshot = TransactionEntrySummaryHelper.ForPurchaseLine(
                item.Qty, item.Rate, item.Discount3, item.Discount1,
                item.Discount2, item.Discount4,
                item.DiscountAmount, item.GSTAmount, item.MarginPreview,
                company, item.Mrp, isInterState: _lastIsInterState);
            // Scheme quantities win when positive, otherwise the entered quantities are used; for
            // example SchemeQty 0, Qty 10 and FreeQty 1 give schemeSale 10 and schemeFree 1.
            var schemeSale = item.SchemeQty > 0 ? item.SchemeQty : item.Qty;
            var schemeFree = item.SchemeFreeQty > 0 ? item.SchemeFreeQty : item.FreeQty;
            var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager, item.ProductId, item.BatchNo, item.EPR, item.NPR, schemeSale, schemeFree);
            // Rate details resolved from product and batch are merged into the snapshot before
            // either panel is filled.
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText, LineContextPackText, LineContextCompanyText, LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText, LineContextBatchClosingText,
                snapshot, item.ProductName, item.Pack, snapshot.Scheme, division,
                TransactionEntrySummaryHelper.FormatClosingQty(rates.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rates));
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText, SummaryMrpText, SummaryPtrText, SummaryPtsText,
                SummaryEprText, SummaryNprText,
                SummarySchemeText, SummaryDisc1Text, SummaryDisc2Text, SummaryDiscAmtText,
                SummaryMarginText, SummaryCgstText, SummarySgstText, SummaryIgstText,
                snapshot);
        }

        private void ApplyBillFooterSummary()
        {
            EntryLineSummarySnapshot snapshot;
            // A bill summary needs both the lines and the last footer result; without either, an
            // empty bill-scope snapshot is shown.
            if (_itemViewModels == null || _lastFooterResult == null)
            {
                snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
            }
            else
            {
                // Only lines with a product contribute. Other-charges GST comes from the last
                // footer result, and the last inter-state flag decides how tax is split.
                snapshot = TransactionEntrySummaryHelper.ForPurchaseBill(
                    _itemViewModels.Where(i => i.ProductId > 0).Select(i =>
                        (i.Qty, i.Rate, i.NPR, i.SaleRate1,
                         i.DiscountAmount, i.GSTAmount, i.FreeQty,
                         i.Discount1, i.Discount2, i.Discount3, i.Discount4, i.GSTRate, i.Mrp)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);
            }

            // The bill-scope call omits the item name, pack, scheme and closing-quantity details
            // that the line-scope call passes.
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText, LineContextPackText, LineContextCompanyText, LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText, LineContextBatchClosingText,
                snapshot);
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText, SummaryMrpText, SummaryPtrText, SummaryPtsText,
                SummaryEprText, SummaryNprText,
                SummarySchemeText, SummaryDisc1Text, SummaryDisc2Text, SummaryDiscAmtText,
                SummaryMarginText, SummaryCgstText, SummarySgstText, SummaryIgstText,
                snapshot);
        }

        private void UpdateSerialNumbers()
        {
            if (_itemViewModels == null) return;

            // Serial numbers follow list position from 1, so removing a row renumbers every row
            // after it.
            for (int i = 0; i < _itemViewModels.Count; i++)
            {
                _itemViewModels[i].SerialNo = i + 1;
            }

            // The count skips rows without a product; for example three rows with one blank row
            // show "Items: 2".
            ItemCountText.Text = $"Items: {_itemViewModels.Count(i => i.ProductId > 0)}";
        }

        // Alt+letter map — the series shortcut (Alt+S) is only wired when more than one series exists.
        private void BuildAltFocusShortcuts()
        {
            // Each Alt+letter key maps to the control that receives focus.
            _altFocusShortcuts = new Dictionary<Key, UIElement>
            {
                [Key.P] = PartyCombo,           // Party
                [Key.D] = InvoiceDateText,      // Date
                [Key.M] = RemarksText,          // Remarks
                [Key.G] = ItemsGrid,            // Items grid
                [Key.L] = LevyLinesGrid,        // Levy lines
            };

            if (SeriesCombo.ItemsSource is System.Collections.IList sList && sList.Count > 1)
                _altFocusShortcuts[Key.S] = SeriesCombo;   // Series (Alt+S) — multiple series only

            // Due Date gets Alt+U only while visible, so a hidden field can't be focused by
            // shortcut.
            if (DueDateText.Visibility == Visibility.Visible)
                _altFocusShortcuts[Key.U] = DueDateText;    // Due Date
        }

        /// <summary>
        /// The grid gets at least one row, and the resolved row is clamped to the valid range; for
        /// example a remembered index of 7 with 5 rows becomes 4.
        /// </summary>
        private void ReturnToItemsGrid(string columnHeader = "Batch", bool openHelpsForNewLine = false)
        {
            if (_itemViewModels == null) return;

            if (_itemViewModels.Count == 0)
                AddNewItemRow();

            var row = TransactionEntryFocusShortcuts.ResolveItemRowIndex(
                ItemsGrid, _lastItemsGridRowIndex, _itemViewModels.Count - 1);

            if (row < 0) row = 0;
            if (row >= _itemViewModels.Count) row = _itemViewModels.Count - 1;

            _lastItemsGridRowIndex = row;
            ActivateItemRow(row, openHelpsForNewLine, columnHeader);
        }

        /// <summary>
        /// A row without a product opens product help or focuses the Product cell. With helps
        /// requested, a selected party, an empty batch and batches shown, the Batch cell is
        /// focused. Otherwise the requested column is.
        /// </summary>
        private void ActivateItemRow(int row, bool openHelps, string columnHeader = "Product")
        {
            if (_itemViewModels == null || row < 0 || row >= _itemViewModels.Count) return;

            var vm = _itemViewModels[row];
            if (vm.ProductId == 0)
            {
                if (openHelps) ShowProductHelpForRow(row);
                else FocusGridCell(row, "Product");
                return;
            }

            if (openHelps
                && PartyCombo.SelectedValue is int partyId
                && partyId > 0
                && string.IsNullOrWhiteSpace(vm.BatchNo)
                && InventoryLabelSettings.ShowBatch)
            {
                FocusGridCell(row, "Batch");
                return;
            }

            FocusGridCell(row, columnHeader);
        }

        /// <summary>
        /// At least one row is created, then row choice is queued at Background priority so it runs
        /// after the current key handling finishes.
        /// </summary>
        private void MoveToItemsGrid()
        {
            if (_itemViewModels == null) return;
            if (_itemViewModels.Count == 0) AddNewItemRow();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The preferred row is chosen from each line's product, quantity and free
                // quantity.
                var row = TransactionEntryItemRowHelper.ResolvePreferredEntryRowIndex(
                    _itemViewModels,
                    vm => vm.ProductId,
                    vm => vm.Qty,
                    vm => vm.FreeQty);

                _lastItemsGridRowIndex = row;
                ActivateItemRow(row, openHelps: false);
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FocusFirstHeaderField() => TransactionEntryHeaderNavigationHelper.FocusFirstVisibleField(GetVisibleHeaderFields);

        /// <summary>
        /// The footer area covers the levy lines grid, the summary panel, the net total, the
        /// toolbar and the reserved footer border.
        /// </summary>
        private bool IsFocusInFooterArea() => TransactionEntryExitHelper.IsFocusInTransactionFooterArea(
            Keyboard.FocusedElement as System.Windows.DependencyObject,
            LevyLinesGrid,
            SummaryPanelBorder,
            NetTotalText,
            null,
            EditToolbar,
            FooterReservedBorder);

        /// <summary>
        /// Header focus is reported only outside the grid and footer, when the focused element is a
        /// visible header field or lies inside one.
        /// </summary>
        private bool IsFocusInHeaderArea()
        {
            if (IsFocusInItemsGrid() || IsFocusInFooterArea()) return false;
            foreach (var field in GetVisibleHeaderFields())
            {
                if (Keyboard.FocusedElement == field
                    || TransactionEntryFocusShortcuts.IsFocusWithin(Keyboard.FocusedElement as System.Windows.DependencyObject, field))
                    return true;
            }
            return false;
        }

        private void WireKeyboardNavigation()
        {
            // The flag makes repeated calls return at once, so handlers are not attached twice.
            if (_headerNavigationWired) return;
            _headerNavigationWired = true;

            if (_headerFieldMap == null) return;

            // Party and Series map to their lookup windows for the navigation helper; the final
            // argument moves focus into the grid after the last header field.
            var lookupActions = new Dictionary<System.Windows.FrameworkElement, Action>
            {
                [PartyCombo] = ShowSupplierHelp,
                [SeriesCombo] = ShowSeriesHelp,
            };

            // Distinct attaches a single F1 handler to an element that appears under several map
            // keys, so one press opens a single lookup.
            foreach (var element in _headerFieldMap.Values.Distinct())
            {
                // F1 is handled in the preview phase so the field itself does not act on it; only
                // Party, Series and Transport open a lookup from here.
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
                lookupActions,
                MoveToItemsGrid);

            // Party auto-help receives the current party id, or null when nothing is selected.
            AutoHelpService.AttachAutoHelp(PartyCombo, () => ShowSupplierHelp(),
                () => PartyCombo.SelectedValue as int?);

            // The transport pick list is attached only while that field is visible.
            if (TransportCombo.Visibility == Visibility.Visible)
                ComboSelfHelpService.Attach(TransportCombo, () => _transportHistory, "Select Transport");

            // Each of the four date boxes gets the shared date-entry input handling.
            TransactionFieldInputHelper.AttachDateField(InvoiceDateText);
            TransactionFieldInputHelper.AttachDateField(DueDateText);
            TransactionFieldInputHelper.AttachDateField(PartyBillDateText);
            TransactionFieldInputHelper.AttachDateField(OrderDateText);
        }

        private void OpenHelpForFocusedField(System.Windows.UIElement focused)
        {
            // The search walks up the visual tree from the element, and the first of Party, Series
            // or Transport found opens its lookup. An element inside none of them opens nothing.
            for (System.Windows.DependencyObject? current = focused; current != null;
                 current = System.Windows.Media.VisualTreeHelper.GetParent(current))
            {
                if (current == PartyCombo) { ShowSupplierHelp(); break; }
                if (current == SeriesCombo) { ShowSeriesHelp(); break; }
                if (current == TransportCombo)
                {
                    ComboSelfHelpService.ShowPickList(TransportCombo, () => _transportHistory, "Select Transport");
                    break;
                }
            }
        }

        /// <summary>
        /// An empty array is returned until both the field map and its settings exist; otherwise
        /// the helper orders the visible fields for tabbing and applies the multi-series filter.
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
    }
}
