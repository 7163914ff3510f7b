/*
 * Turns the sales invoice entry screen into a SalesInvoiceDto and routes the screen's keyboard
 * shortcuts to its actions. BuildSalesInvoiceDto copies the header, retail patient fields, item
 * rows, levy lines, captured retail payments and positive credit adjustments into the DTO. When
 * challan lines have been merged in, it also copies their source links back onto matching items.
 * Pending challan merges append lines both to the grid's view models and to
 * _prefilledConversionDto, which is where the later build finds those links. PreviewKeyDown checks
 * its shortcuts in a fixed order, and the first branch that claims a key ends the handling.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Only validItems become DTO lines, each with its conversion factor normalized. Blank text
        /// boxes map to null and other text is trimmed. Patient and doctor values are filled only
        /// in retail mode. Ship-to values come from the Resolve helpers, with the party id passed
        /// to the first of them.
        /// </summary>
        private SalesInvoiceDto BuildSalesInvoiceDto(DateTime invoiceDate, int partyId, List<SalesInvoiceItemViewModel> validItems)
        {
            // The master context is disposed when the method returns. Products are read without
            // tracking and keyed by Id.
            using var db = Master();
            // Distinct keeps each product once in the query's id list. For example, two rows of
            // product 7 yield the single id 7.
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            var products = db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);

            // Batches come from the separate year context, limited to "Primary" stock of the
            // listed products. The inner using closes that context before the DTO is built.
            List<StockBatch> yearBatches;
            using (var yearDb = Year())
                yearBatches = yearDb.StockBatches.AsNoTracking()
                    .Where(b => productIds.Contains(b.ProductId) && b.StockType == "Primary")
                    .ToList();

            // The parse result is discarded, so DueDate gets whatever the out value holds,
            // including after a failed parse of the typed text.
            DateEntryService.TryParseOptional(DueDateText.Text, out var dueDate, out _);
            // BillType falls back to Cash when the combo's selection is not a BillType.
            // PaymentLines is an empty list rather than null when no retail payments were
            // captured.
            var dto = new SalesInvoiceDto
            {
                InvoiceDate = invoiceDate,
                PartyId     = partyId,
                SalesmanId          = SalesmanCombo.SelectedValue as int?,
                DocumentSeriesId    = SeriesCombo.SelectedValue as int?,
                // RE1 retail mode is regular-only — IsSpecialSale stays false regardless.
                IsSpecialSale       = !_isRetailMode && (SpecialSaleCheck.IsChecked == true),
                IsRetailSale        = _isRetailMode,
                // RE1 retail-mode fields.
                RetailPatientId     = _isRetailMode ? _selectedRetailPatientId : null,
                RetailDoctorId      = _isRetailMode ? _selectedRetailDoctorId : null,
                PatientCode         = _isRetailMode ? PatientCodeText.Text : null,
                PatientName         = _isRetailMode ? PatientNameText.Text : null,
                PatientMobile       = _isRetailMode ? PatientMobileText.Text : null,
                PatientEmail        = _isRetailMode ? PatientEmailText.Text : null,
                PatientPlace        = _isRetailMode ? PatientPlaceText.Text : null,
                DoctorName      = _isRetailMode ? DoctorNameText.Text : null,
                Transport       = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
                DispatchThrough = string.IsNullOrWhiteSpace(DispatchThroughCombo.Text) ? null : DispatchThroughCombo.Text.Trim(),
                ShipToPartyId   = ResolveShipToPartyId(partyId),
                ShipToName      = ResolveShipToName(),
                ShipToAddress   = ResolveShipToAddress(),
                ShipToGstin     = ResolveShipToGstin(),
                ShipToPlace     = ResolveShipToPlace(),
                ChallanNo       = string.IsNullOrWhiteSpace(ChallanNoText.Text) ? null : ChallanNoText.Text.Trim(),
                ChallanDate     = TryGetOptionalDate(ChallanDateText),
                OrderNo         = string.IsNullOrWhiteSpace(OrderNoText.Text) ? null : OrderNoText.Text.Trim(),
                OrderDate       = TryGetOptionalDate(OrderDateText),
                DueDate         = dueDate,
                BillType        = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Cash,
                Remarks         = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                LevyLines       = TransactionLevyFooterHelper.ToDto(_levyLines),
                PaymentLines    = _capturedRetailPayments ?? new List<RetailPaymentLineDto>(),
                Items           = validItems.Select(i => new SalesInvoiceItemDto
                {
                    ProductId              = i.ProductId,
                    BatchNo                = i.BatchNo,
                    ExpiryDate             = i.ExpiryDate,
                    Qty                    = i.Qty,
                    FreeQty                = i.FreeQty,
                    ConversionFactor       = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                    Rate                   = i.Rate,
                    Discount1              = i.Discount1,
                    Discount2              = i.Discount2,
                    Discount3              = i.Discount3,
                    Discount4              = i.Discount4,
                    GSTRate                = i.GSTRate,
                    Mrp                    = i.Mrp,
                    NetPurchaseRate        = i.NetPurchaseRate,
                }).ToList(),
            };

            // Wire source document fields for sales challan items
            if (_prefilledConversionDto != null)
            {
                // The source type and ids are copied only when the conversion DTO carries a type.
                // ToList gives this DTO its own list, so later merges into _prefilledConversionDto
                // cannot change it.
                if (_prefilledConversionDto.SourceDocumentType.HasValue)
                {
                    dto.SourceDocumentType = _prefilledConversionDto.SourceDocumentType;
                    dto.SourceDocumentIds = _prefilledConversionDto.SourceDocumentIds.ToList();
                }

                // Restamping runs even without a source type, because the merged items can still
                // carry per-line challan links.
                RestampSalesChallanSourceFields(dto.Items, _prefilledConversionDto.Items);
            }

            // Credit notes with a zero or negative adjusted amount are dropped, so only amounts
            // actually applied are posted.
            dto.CreditAdjustments = _creditAdjustments
                .Where(a => a.AdjustedAmount > 0m)
                .Select(a => new SalesInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = a.CreditNoteId,
                    CreditNoteNo = a.CreditNoteNo,
                    CreditNoteDate = a.CreditNoteDate,
                    AdjustedAmount = a.AdjustedAmount
                })
                .ToList();

            return dto;
        }

        /// <summary>
        /// Fills missing challan links on each non-return target line from the source lines. A
        /// source is eligible only if it has a SourceItemId and is not a return line. Matching
        /// tries three tiers in turn: the same SourceItemId, then the same product with the same
        /// batch (ignoring case, with null treated as empty) and the same Qty, then any line of the
        /// same product. Example: sources S1(product 5, "B1", 10) and S2(product 5, "b2", 4).
        /// Target (5, "b1", 10) takes S1 at tier two. Target (5, "B2", 3) fails tier two on Qty and
        /// takes S2 at tier three.
        /// </summary>
        private static void RestampSalesChallanSourceFields(
            List<SalesInvoiceItemDto> targetItems,
            List<SalesInvoiceItemDto> sourceItems)
        {
            // If either list is empty there is nothing to pair, so no target is changed.
            if (targetItems.Count == 0 || sourceItems.Count == 0)
                return;

            // SalesChallanItem.Id is the source of truth for billed quantities.
            // Match target → source by SourceItemId before falling back to content
            // matching for legacy rows that predate source item tracking.
            var unmatched = sourceItems
                .Where(s => s.SourceItemId.HasValue && !s.IsReturnLine)
                .ToList();

            // Return lines are never restamped here, and they are already excluded from the
            // candidate sources.
            foreach (var target in targetItems.Where(t => !t.IsReturnLine))
            {
                // A target that already has both its item and document ids is left alone and
                // consumes no source line.
                if (target.SourceItemId.HasValue && target.SourceDocumentId.HasValue) continue;

                SalesInvoiceItemDto? match = null;
                if (target.SourceItemId.HasValue)
                {
                    match = unmatched.FirstOrDefault(s => s.SourceItemId == target.SourceItemId);
                }

                match ??= unmatched.FirstOrDefault(s =>
                    s.ProductId == target.ProductId &&
                    string.Equals(s.BatchNo ?? string.Empty, target.BatchNo ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                    s.Qty == target.Qty);

                // As a last resort the line takes the first unused source line of the same
                // product, so leftover challan links still get assigned.
                match ??= unmatched.FirstOrDefault(s => s.ProductId == target.ProductId);

                // A target with no candidate of the same product keeps its existing fields.
                if (match is null) continue;

                // The ??= assignments fill only missing values, so links already on the target win
                // over the matched source's.
                target.SourceItemId ??= match.SourceItemId;
                target.SourceDocumentId ??= match.SourceDocumentId;
                // The challan number is replaced only when it is blank or whitespace, not merely
                // when it is null.
                if (string.IsNullOrWhiteSpace(target.SourceChallanNo))
                    target.SourceChallanNo = match.SourceChallanNo;
                target.SourceChallanDate ??= match.SourceChallanDate;
                // Removing the match means each source line links to at most one target.
                unmatched.Remove(match);
            }
        }

        // RE1 retail-mode keyboard shortcuts layered on top of the base
        // sales/sales-return handling. Called first from the PreviewKeyDown
        // hook so Save/Print/Preview still flow through the normal base
        // handlers when not in retail mode.
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A key consumed by the patient suggestion list never reaches any of the shortcuts
            // below.
            if (_patientSuggest.TryHandleKey(e))
                return;

            if (TryHandleRetailEnterKey(e))
                return;

            // Alt+digit moves to that item row's Product cell without opening helps. This is
            // checked before the general Alt focus map gets the key.
            if (_itemViewModels != null &&
                TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(e, _itemViewModels.Count,
                    row => ActivateItemRow(row, openHelps: false, "Product")))
                return;

            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            // Normalizing here makes Alt+P detectable.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // HasFlag also matches Alt+Shift+P, unlike the Ctrl checks below, which require an
            // exact modifier set.
            if (_isRetailMode
                && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)
                && key == Key.P)
            {
                e.Handled = true;
                UnlockRetailPartySelection();
                return;
            }

            if (_altFocusShortcuts != null &&
                TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
                return;

            // The party product order panel, when present, gets the key before help, print and
            // save.
            if (_partyProductOrderHost?.HandlePreviewKeyDown(e) == true)
                return;

            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }

            // Print and preview are tested before F10, so whatever that helper claims never
            // reaches the save branch.
            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(e,
                    () => Print_Click(sender, new RoutedEventArgs()),
                    () => Preview_Click(sender, new RoutedEventArgs())))
                return;

            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                // Save_Click receives a fresh RoutedEventArgs, so it runs exactly as if the button
                // had been clicked.
                Save_Click(sender, new RoutedEventArgs());
                return;
            }

            // F8 — Account Postings
            if (e.Key == Key.F8)
            {
                e.Handled = true;
                OpenAccountPostings();
                return;
            }

            // F6 — toggle history panel (not in retail mode)
            if (e.Key == Key.F6 && !_isRetailMode)
            {
                e.Handled = true;
                // With no history host the key is still marked handled and nothing happens.
                _historyHost?.TogglePanel();
                return;
            }

            // Ctrl+F9 — challan merge
            if (e.Key == Key.F9 && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // This branch must stay above the plain F9 branch, which ignores modifiers and
                // would otherwise take Ctrl+F9 too. The menu offers regular or return challans.
                e.Handled = true;
                TransactionEntryF9Helper.ShowSalesChallanLoadMenu(this,
                    () => MergePendingChallansIntoInvoice(false),
                    () => MergePendingChallansIntoInvoice(true));
                return;
            }

            // F9 — item history menu (batch / product)
            if (e.Key == Key.F9)
            {
                e.Handled = true;
                ShowItemHistoryF9Menu();
                return;
            }

            // Escape — staged exit from grid, footer and entry
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }

            // F1 outside the items grid — help for the focused field
            if (e.Key == Key.F1 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                // F1 inside the items grid is not handled here and passes on to the grid.
                e.Handled = true;
                var focusedElement = Keyboard.FocusedElement as UIElement;
                OpenHelpForFocusedField(focusedElement);
                return;
            }

            // F4 outside the items grid — from the header: last tab stop of the last item row;
            //        elsewhere: back to the Batch cell
            if (e.Key == Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                // Without item rows, F4 from the header falls through to returning to the Batch
                // cell.
                if (IsFocusInHeaderArea() && _itemViewModels != null)
                    TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                        _itemViewModels, _editableGridColumns, FocusGridCell, AddNewItemRow);
                else
                    ReturnToItemsGrid("Batch");
                return;
            }

            if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }

            // Ctrl+D — delete the current row
            if (KeyboardService.IsKey(e, Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // The modifier check requires Ctrl alone, so Ctrl+Shift+D does not delete.
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }
        }

        // Root-level F10 fallback for environments where only UserControl.KeyDown is reliable.
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // The !e.Handled test stops a second save when PreviewKeyDown has already saved on F10
            // and marked the key handled.
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Only these five combos are checked, and the first open one returns true.
        /// </summary>
        private bool IsAnyComboBoxDropdownOpen()
        {
            if (PartyCombo.IsDropDownOpen) return true;
            if (SeriesCombo.IsDropDownOpen) return true;
            if (DispatchThroughCombo.IsDropDownOpen) return true;
            if (TransportCombo.IsDropDownOpen) return true;
            if (SalesmanCombo.IsDropDownOpen) return true;
            return false;
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only new entries get a fresh number. In edit mode the stored invoice number stays,
            // but the series hint is refreshed either way.
            if (!_isEditMode)
                GenerateInvoiceNumber();

            TransactionEntryUiHelper.ApplySeriesEffectHint(
                StatusTextBlock, SeriesCombo, DefaultStatusText);
        }

        private void GenerateInvoiceNumber()
        {
            // Any exception from the numbering service shows the "(Auto)" placeholder instead of
            // raising an error.
            try
            {
                var svc = new DocumentNumberService(_databaseManager);
                var seriesId = SeriesCombo.SelectedValue as int?;
                InvoiceNoText.Text = svc.PeekNextNumber(DocumentType.SalesInvoice, seriesId);
            }
            catch
            {
                InvoiceNoText.Text = "(Auto)";
            }
        }

        /// <summary>
        /// Closes the MDI child hosting this full-page control.
        /// </summary>
        private void CloseChildWindow()
        {
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        /// <summary>
        /// True only when a cell is in edit mode (TextBox or ComboBox active).
        /// </summary>
        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin)
                return false;

            // Without a current item and column there is no cell to inspect, so the result is
            // false.
            var cellInfo = ItemsGrid.CurrentCell;
            if (cellInfo.Item == null || cellInfo.Column == null)
                return false;

            try
            {
                // The cell's content element is looked up, and its parent is taken as the hosting
                // DataGridCell. Any failure in that lookup counts as not editing.
                var cellContent = cellInfo.Column.GetCellContent(cellInfo.Item);
                var cell = cellContent?.Parent as DataGridCell;
                return cell != null && cell.IsEditing;
            }
            catch { return false; }
        }

        /// <summary>
        /// Clears DataGrid row and cell selection so the footer/credit section can be edited.
        /// </summary>
        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        /// <summary>
        /// True when keyboard focus is in the items grid.
        /// </summary>
        private bool IsFocusInItemsGrid()
        {
            return TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);
        }

        private void HandleEscapeKey()
        {
            // The helper receives where focus sits plus the three staged actions and decides which
            // one runs.
            TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(),
                IsFocusInFooterArea(),
                ExitItemsGridToFooter,
                FocusFirstHeaderField,
                TryCloseEntry);
        }

        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null)
            {
                // A local copy is captured by the predicate. A row counts as lacking quantity only
                // when its index is in range.
                var items = _itemViewModels;
                // If the helper sends focus back to a Product cell, the exit is abandoned and the
                // grid keeps focus.
                if (TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                        ItemsGrid,
                        row => row >= 0 && row < items.Count && !StockBillingSettings.HasLineQtyOrFree(items[row].Qty, items[row].FreeQty),
                        FocusGridCell))
                    return;
            }

            // Cancel any in-progress edit so focus cannot drift back into the grid
            // when another control gets focus.
            try
            {
                // The cell edit is cancelled before the row edit. Exceptions from either call are
                // ignored so the exit continues.
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }

            if (_itemViewModels != null)
            {
                // The helper may change _lastItemsGridRowIndex through the ref. After a removal,
                // rows are renumbered first, then totals, grid and the order panel are refreshed.
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(
                    ItemsGrid,
                    _itemViewModels,
                    ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty),
                    () => UpdateSerialNumbers(),
                    () => { RecalculateTotals(); SafeRefreshGrid(); _partyProductOrderHost?.OnItemsChanged(); });
            }

            ClearItemsGridSelection();

            FocusAfterItemsGrid();
        }

        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            // Exact modifier comparison means only Ctrl+H or Alt+H qualify; Ctrl+Shift+H does not.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
                return true;
            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return false;
            // Alt+H arrives as Key.System, so the real key is read from SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return key == Key.H;
        }

        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            // The dialog is modal and owned by the window hosting this control.
            var dialog = new TransactionEntryShortcutsWindow("Sales Invoice", owner);
            dialog.ShowDialog();
        }

        private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
        {
            MergePendingChallansIntoInvoice(isReturnChallan: false);
        }

        private void BtnPendingReturnChallan_Click(object sender, RoutedEventArgs e)
        {
            MergePendingChallansIntoInvoice(isReturnChallan: true);
        }

        private void MergePendingChallansIntoInvoice(bool isReturnChallan)
        {
            // The focused element is saved before the dialog opens and restored in finally. That
            // runs on every exit, including the early returns and exceptions.
            var restoreFocus = Keyboard.FocusedElement;
            try
            {
                // A missing, non-integer or non-positive party id stops the merge with a warning.
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    MessageBox.Show("Select a party first.", "Pending Challan",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var conversionDlg = new ChallanConversionWindow(
                    isSalesMode: true,
                    isSalesReturnMode: isReturnChallan,
                    isPurchaseReturnMode: false,
                    initialPartyId: partyId)
                {
                    Owner = Window.GetWindow(this)
                };

                // A cancelled or closed dialog merges nothing.
                if (conversionDlg.ShowDialog() != true)
                    return;

                if (isReturnChallan)
                {
                    // Only Disc1 and Disc2 map from return lines, so Discount3 and Discount4 keep
                    // their defaults. IsReturnLine marks the lines so
                    // RestampSalesChallanSourceFields skips them.
                    if (conversionDlg.ResultSalesReturnDto == null)
                        return;
                    // Return challan lines are appended to the invoice as return lines.
                    var invoiceDto = new SalesInvoiceDto
                    {
                        Items = conversionDlg.ResultSalesReturnDto.Items.Select(i => new SalesInvoiceItemDto
                        {
                            ProductId = i.ProductId,
                            BatchNo = i.BatchNo,
                            ExpiryDate = i.ExpiryDate,
                            Qty = i.Qty,
                            FreeQty = i.FreeQty,
                            ConversionFactor = ProductUnitConversionService.NormalizeFactor(i.ConversionFactor),
                            Rate = i.Rate,
                            Discount1 = i.Disc1,
                            Discount2 = i.Disc2,
                            GSTRate = i.GSTRate,
                            Mrp = i.Mrp,
                            SourceItemId = i.SourceItemId,
                            SourceDocumentId = i.SourceDocumentId,
                            SourceChallanNo = i.SourceChallanNo,
                            SourceChallanDate = i.SourceChallanDate,
                            IsReturnLine = true
                        }).ToList()
                    };
                    MergeInvoiceLinesFromDto(invoiceDto);
                    return;
                }

                if (conversionDlg.ResultSalesInvoiceDto != null)
                    MergeInvoiceLinesFromDto(conversionDlg.ResultSalesInvoiceDto);
            }
            finally
            {
                if (restoreFocus != null)
                {
                    // Input priority delays the focus restore until the dialog has closed. Both
                    // keyboard focus and logical focus are set.
                    Dispatcher.BeginInvoke(() =>
                    {
                        Keyboard.Focus(restoreFocus);
                        (restoreFocus as UIElement)?.Focus();
                    }, DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Appends the DTO's lines to the grid and records them in _prefilledConversionDto,
        /// creating that DTO on first use. BuildSalesInvoiceDto later reads the recorded lines to
        /// restamp challan links. New serial numbers continue from the existing rows: with three
        /// rows, two merged lines become 4 and 5.
        /// </summary>
        private void MergeInvoiceLinesFromDto(SalesInvoiceDto dto)
        {
            if (_prefilledConversionDto == null)
                _prefilledConversionDto = new SalesInvoiceDto();

            // An incoming DTO without a type leaves the stored type and ids unchanged. The ??=
            // guard prevents adding to a null list.
            if (dto.SourceDocumentType.HasValue)
            {
                _prefilledConversionDto.SourceDocumentType = dto.SourceDocumentType;
                _prefilledConversionDto.SourceDocumentIds ??= new List<int>();
                // A null id list is treated as empty, and ids already recorded are not added
                // twice, so merging the same challan again keeps one entry.
                foreach (var id in dto.SourceDocumentIds ?? Enumerable.Empty<int>())
                {
                    if (!_prefilledConversionDto.SourceDocumentIds.Contains(id))
                        _prefilledConversionDto.SourceDocumentIds.Add(id);
                }
            }

            _itemViewModels ??= new ObservableCollection<SalesInvoiceItemViewModel>();
            int sno = _itemViewModels.Count + 1;
            foreach (var item in dto.Items)
            {
                _prefilledConversionDto.Items.Add(item);
                var vm = new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode)
                {
                    SerialNo          = sno++,
                    ProductId         = item.ProductId,
                    BatchNo           = item.BatchNo,
                    ExpiryDate        = item.ExpiryDate,
                    Qty               = item.Qty,
                    FreeQty           = item.FreeQty,
                    ConversionFactor  = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate              = item.Rate,
                    Discount1         = item.Discount1,
                    Discount2         = item.Discount2,
                    Discount3         = item.Discount3,
                    Discount4         = item.Discount4,
                    GSTRate           = item.GSTRate,
                    Mrp               = item.Mrp,
                    NetPurchaseRate   = item.NetPurchaseRate,
                };
                ApplyChallanSourceFields(vm, item);
                vm.AcceptSystemRate();
                vm.AcceptSystemDiscount();
                // The handler is attached only after the initializer and the Accept calls. Those
                // setups therefore cause no per-field recalculation; a single RecalculateTotals
                // runs after the loop.
                vm.PropertyChanged += (_, _) => RecalculateTotals();
                _itemViewModels.Add(vm);
            }

            // The source is assigned only when the grid has none yet. Otherwise the added rows
            // reach the grid through collection change notifications when it is bound to this
            // collection.
            if (ItemsGrid.ItemsSource == null)
                ItemsGrid.ItemsSource = _itemViewModels;

            RecalculateTotals();
            RefreshFooterSummary();
        }

        private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
        {
            MergePendingOrdersIntoInvoice();
        }
    }
}
