/*
 * Turns the purchase invoice screen's state into a PurchaseInvoiceDto and handles the screen's
 * keyboard shortcuts and header events. BuildPurchaseInvoiceDto reads the header controls and the
 * valid grid rows, and loads product masters in a single query so that blank sale rates can be
 * filled in. It then adds source-document links when the bill came from a conversion, along with
 * the non-zero credit, debit, challan and scheme settlements. UserControl_PreviewKeyDown checks a
 * fixed sequence of shortcuts, and most branches mark the key handled and return. The party and
 * series handlers refresh the number preview, due date, bill type and supplier details, and the
 * pending challan and order dialogs feed their result back through ApplyFromConversionDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QRCoder;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        private PurchaseInvoiceDto BuildPurchaseInvoiceDto(DateTime invoiceDate, int partyId,
            List<PurchaseInvoiceItemViewModel> validItems, DateTime? orderDate)
        {
            // Each product id appears only once, so a product repeated on several rows is still
            // fetched in one query. The context is disposed before the DTO is built, so the
            // dictionary holds detached entities only.
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            Dictionary<int, Product> products;
            using (var db = Master())
            {
                products = db.Products
                    .AsNoTracking()
                    .Where(p => productIds.Contains(p.Id))
                    .ToDictionary(p => p.Id);
            }

            // Any parse error message is discarded, so a bad bill or due date never blocks
            // building the DTO; the DTO simply takes whatever date value the parse gives back.
            DateEntryService.TryParseOptional(PartyBillDateText.Text, out DateTime? partyBillDate, out _);
            DateEntryService.TryParseOptional(DueDateText.Text, out DateTime? dueDate, out _);

            var dto = new PurchaseInvoiceDto
            {
                InvoiceDate = invoiceDate,
                PartyId = partyId,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                PartyBillNo = string.IsNullOrWhiteSpace(PartyBillNoText.Text) ? null : PartyBillNoText.Text.Trim(),
                PartyBillDate = partyBillDate,
                DueDate = dueDate,
                BillType = BillTypeCombo.SelectedItem is BillType bt ? bt : BillType.Credit,
                OrderNo = string.IsNullOrWhiteSpace(OrderNoText.Text) ? null : OrderNoText.Text.Trim(),
                OrderDate = orderDate,
                Transport = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim(),
                LevyLines = TransactionLevyFooterHelper.ToDto(_levyLines),
                Items = validItems.Select(itemVm =>
                {
                    // A product missing from the dictionary leaves product null, which makes the
                    // sale-rate fallbacks below end at 0.
                    products.TryGetValue(itemVm.ProductId, out var product);
                    return new PurchaseInvoiceItemDto
                    {
                        ProductId = itemVm.ProductId,
                        BatchNo = itemVm.BatchNo?.Trim(),
                        ExpiryDate = itemVm.ExpiryDate,
                        Qty = itemVm.Qty,
                        FreeQty = itemVm.FreeQty,
                        IsReplacement = itemVm.IsReplacement,
                        ConversionFactor = 1m,
                        Rate = itemVm.Rate,
                        Discount1 = itemVm.Discount1,
                        Discount2 = itemVm.Discount2,
                        Discount3 = itemVm.Discount3,
                        Discount4 = itemVm.Discount4,
                        GSTRate = itemVm.GSTRate,
                        Mrp = itemVm.Mrp,
                        PurchaseRate = itemVm.Rate,
                        EffectivePurchaseRate = itemVm.EPR,
                        NetPurchaseRate = itemVm.NPR,
                        SaleRate1 = itemVm.SaleRate1 > 0m ? itemVm.SaleRate1 : product?.SaleRate1 ?? 0m,
                        SaleRate2 = itemVm.SaleRate2 > 0m ? itemVm.SaleRate2 : product?.SaleRate2 ?? 0m,
                        SaleRate3 = itemVm.SaleRate3 > 0m ? itemVm.SaleRate3 : product?.SaleRate3 ?? 0m,
                        SaleRate4 = itemVm.SaleRate4 > 0m ? itemVm.SaleRate4 : product?.SaleRate4 ?? 0m,
                        SchemeQty = itemVm.GivenSchemeSaleQty > 0m ? itemVm.GivenSchemeSaleQty : itemVm.SchemeQty,
                        SchemeFreeQty = itemVm.GivenSchemeFreeQty > 0m ? itemVm.GivenSchemeFreeQty : itemVm.SchemeFreeQty,
                        SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                        IsSchemeClaim = itemVm.IsSchemeClaim,
                        SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                    };
                }).ToList()
            };

            if (_prefilledConversionDto != null)
            {
                dto.SourceDocumentType = _prefilledConversionDto.SourceDocumentType;
                dto.SourceDocumentIds = _prefilledConversionDto.SourceDocumentIds;
                // Source links are matched by product (same batch preferred), each source line
                // used at most once, so added, removed or empty rows do not shift other links.
                // Rows with no matching source line get no source link.
                var unmatchedSources = _prefilledConversionDto.Items.ToList();
                foreach (var item in dto.Items)
                {
                    // The item's BatchNo was already trimmed when the DTO row was built, so only
                    // the source side is trimmed here, and case is ignored. For example, sources
                    // for product 5 with batches A and B, matched against rows with batches b and
                    // A, pair b with B and A with A. A third product-5 row then finds nothing
                    // left.
                    var source = unmatchedSources.FirstOrDefault(s => s.ProductId == item.ProductId
                            && string.Equals(s.BatchNo?.Trim(), item.BatchNo, StringComparison.OrdinalIgnoreCase))
                        ?? unmatchedSources.FirstOrDefault(s => s.ProductId == item.ProductId);
                    if (source == null)
                        continue;
                    // Removing the matched source means two rows can never claim the same source
                    // line.
                    unmatchedSources.Remove(source);
                    item.SourceItemId = source.SourceItemId;
                    item.SourceDocumentId = source.SourceDocumentId;
                    item.SourceChallanNo = source.SourceChallanNo;
                    item.SourceChallanDate = source.SourceChallanDate;
                }
            }

            // Only adjustments with a positive amount are sent, so rows left at zero or below are
            // dropped.
            dto.CreditAdjustments = _creditAdjustments
                .Where(a => a.AdjustedAmount > 0)
                .Select(a => new PurchaseInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = a.CreditNoteId,
                    CreditNoteNo = a.CreditNoteNo,
                    CreditNoteDate = a.CreditNoteDate,
                    AdjustedAmount = a.AdjustedAmount,
                })
                .ToList();

            dto.DebitAdjustments = _debitAdjustments
                .Where(a => a.AdjustedAmount > 0)
                .Select(a => new PurchaseInvoiceDebitAdjustmentDto
                {
                    DebitNoteId = a.DebitNoteId,
                    DebitNoteNo = a.DebitNoteNo,
                    DebitNoteDate = a.DebitNoteDate,
                    AdjustedAmount = a.AdjustedAmount,
                })
                .ToList();

            // A settlement needs both a positive amount and a real challan id. On an unsaved
            // invoice _currentDocumentId is 0, so PurchaseInvoiceId goes as null.
            dto.ChallanClaimSettlements = _challanClaimSettlements
                .Where(a => a.SettledAmount > 0 && a.PurchaseReturnChallanId > 0)
                .Select(a => new PurchaseReturnChallanSettlementDto
                {
                    PurchaseReturnChallanId = a.PurchaseReturnChallanId,
                    PurchaseInvoiceId = _currentDocumentId > 0 ? _currentDocumentId : null,
                    SupplierCreditNoteNo = a.SupplierCreditNoteNo,
                    SupplierCreditNoteDate = a.SupplierCreditNoteDate,
                    SettledAmount = a.SettledAmount,
                    CloseRemainingAsSettled = a.CloseRemainingAsSettled,
                    Remarks = a.Remarks,
                })
                .ToList();

            // Uses the same filter and null-id rule as the challan settlements, keyed by
            // SchemeClaimId.
            dto.SchemeClaimSettlements = _schemeClaimSettlements
                .Where(a => a.SettledAmount > 0 && a.SchemeClaimId > 0)
                .Select(a => new SchemeClaimSettlementDto
                {
                    SchemeClaimId = a.SchemeClaimId,
                    PurchaseInvoiceId = _currentDocumentId > 0 ? _currentDocumentId : null,
                    SettledAmount = a.SettledAmount,
                    Remarks = a.Remarks,
                })
                .ToList();

            return dto;
        }

        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // This row-jump check runs first. When it handles the key, its callback activates the
            // chosen row at the Product column without opening any help list.
            if (_itemViewModels != null && TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(
                e,
                _itemViewModels.Count,
                row => { ActivateItemRow(row, openHelps: false, "Product"); }))
            {
                return;
            }

            if (_altFocusShortcuts != null && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
                return;

            // Ctrl+H or Alt+H opens the shortcut reference and ends the routing here.
            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }

            // Marking F10 handled here is what lets UserControl_KeyDown skip its own save, so one
            // key press never saves twice.
            if (KeyboardService.IsKey(e, Key.F10))
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
            }
            // The helper receives the print and preview actions as callbacks and returns true only
            // when it has used the key.
            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(e,
                () => Print_Click(sender, new RoutedEventArgs()),
                () => Preview_Click(sender, new RoutedEventArgs())))
                return;

            // F8 opens the same account postings view as the Ledger button.
            if (e.Key == Key.F8)
            {
                e.Handled = true;
                OpenAccountPostings();
                return;
            }

            if (e.Key == Key.F6)
            {
                e.Handled = true;
                // If no history host exists, F6 is still marked handled and does nothing.
                _historyHost?.TogglePanel();
                return;
            }

            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }

            if (e.Key == Key.F1)
            {
                // F1 is claimed only outside the items grid. Inside the grid it stays unhandled,
                // so the grid's own handling receives it.
                if (!ItemsGrid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    OpenHelpForFocusedField(Keyboard.FocusedElement as UIElement);
                    return;
                }
            }

            if (e.Key == Key.F4)
            {
                if (!ItemsGrid.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    // From the header, F4 jumps to the last tab stop of the last item row, with
                    // AddNewItemRow passed in for the helper to use. From anywhere else outside
                    // the grid, it returns to the grid at the Batch column.
                    if (IsFocusInHeaderArea() && _itemViewModels != null)
                    {
                        TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(
                            _itemViewModels, _editableGridColumns, FocusGridCell, AddNewItemRow);
                    }
                    else
                    {
                        ReturnToItemsGrid("Batch", false);
                    }
                    return;
                }
            }

            // The modifiers must be exactly Ctrl, so Ctrl+Shift+Insert does not match.
            if (e.Key == Key.Insert && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }

            if (KeyboardService.IsKey(e, Key.D) && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
                return;
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // This is a fallback for an F10 that reached the bubbling stage unhandled.
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>True if any combo box dropdown is open</summary>
        private bool IsAnyComboBoxDropdownOpen()
        {
            return PartyCombo.IsDropDownOpen
                || SeriesCombo.IsDropDownOpen
                || TransportCombo.IsDropDownOpen;
        }

        /// <summary>True if any grid cell is currently in editing mode</summary>
        private bool IsGridCellEditing()
        {
            // If keyboard focus is not inside the grid, no edit counts. This also avoids touching
            // CurrentCell when the grid is idle.
            if (!ItemsGrid.IsKeyboardFocusWithin)
                return false;

            var current = ItemsGrid.CurrentCell;
            if (current.Item == null || current.Column == null)
                return false;

            try
            {
                // GetCellContent can return null, for example when the row is not generated. That
                // case, and any exception, are reported as not editing.
                var cellContent = current.Column.GetCellContent(current.Item);
                var cell = cellContent?.Parent as DataGridCell;
                return cell != null && cell.IsEditing;
            }
            catch
            {
                return false;
            }
        }

        private bool IsFocusInItemsGrid() =>
            TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);

        private void ClearItemsGridSelection() =>
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);

        /// <summary>Escape staged exit: grid → footer → header → close.</summary>
        private void HandleEscapeKey()
        {
            // Focus state is read once, at the moment Escape is pressed. The helper then picks one
            // of the three actions based on whether focus is in the grid or the footer.
            TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(), IsFocusInFooterArea(),
                ExitItemsGridToFooter, FocusFirstHeaderField, TryCloseEntry);
        }

        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null)
            {
                var items = _itemViewModels;
                // If the current row has no quantity and no free quantity, focus goes to its
                // Product cell and the exit stops there. The user stays on an incomplete row
                // instead of leaving it.
                if (TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                    ItemsGrid,
                    row => row >= 0 && row < items.Count
                        && !StockBillingSettings.HasLineQtyOrFree(items[row].Qty, items[row].FreeQty),
                    FocusGridCell))
                    return;
            }

            try
            {
                // The cell edit is cancelled before the row edit, discarding uncommitted input.
                // Any failure is ignored so that the exit can still continue.
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }

            if (_itemViewModels != null)
            {
                // The current row may be removed when it is empty. The two predicates test for a
                // chosen product and for the absence of quantity and free quantity. Serial
                // numbers, totals and the grid are then refreshed through the callbacks.
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(
                    ItemsGrid, _itemViewModels, ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty),
                    UpdateSerialNumbers,
                    () => { RecalculateTotals(); SafeRefreshGrid(); });
            }

            ClearItemsGridSelection();
            FocusAfterItemsGrid();
        }

        private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
                return true;
            if (Keyboard.Modifiers != ModifierKeys.Alt)
                return false;
            // In WPF, Alt combinations arrive as Key.System, with the real key held in SystemKey.
            // Both forms are therefore checked for H.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            return key == Key.H;
        }

        private void ShowEntryShortcutHelp()
        {
            var owner = Window.GetWindow(this);
            new TransactionEntryShortcutsWindow("Purchase Invoice", owner).ShowDialog();
        }

        private void SeriesCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only new documents preview a number. In edit mode the invoice number already saved
            // stays on screen.
            if (!_isEditMode)
                PreviewInvoiceNumber();
            TransactionEntryUiHelper.ApplySeriesEffectHint(StatusTextBlock, SeriesCombo, DefaultStatusText);
        }

        /// <summary>Shows next document number in InvoiceNoText when series changes (no increment until save)</summary>
        private void PreviewInvoiceNumber()
        {
            try
            {
                var db = new DocumentNumberService(_databaseManager);
                int? seriesId = SeriesCombo.SelectedValue as int?;
                InvoiceNoText.Text = db.PeekNextNumber(DocumentType.PurchaseInvoice, seriesId);
            }
            catch
            {
                // If the number lookup fails for any reason, a dash is shown instead of an error.
                InvoiceNoText.Text = "—";
            }
        }

        private void PartyCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSupplierInfoDisplay();

            if (PartyCombo.SelectedValue is int partyId)
            {
                // The due date is recomputed from the invoice date using the chosen party, and the
                // bill type takes the party's default.
                TransactionEntryUiHelper.UpdateDueDateFromParty(
                    InvoiceDateText, DueDateText, partyId, () => Master());
                ApplyPartyDefaultBillType(partyId);
            }

            // These two calls run for every selection change, including one that clears the party.
            _historyHost?.OnPartyChanged();
            RefreshPartyPendingBadgesAsync();
        }

        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var db = Master();
            // If the party is not found, the bill type already chosen is kept.
            var party = db.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
                BillTypeCombo.SelectedItem = party.DefaultBillType;
        }

        private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
        {
            // Collapsed removes both the label and the field from the layout, instead of leaving a
            // blank gap.
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = vis;
            field.Visibility = vis;
        }

        private void UpdateSupplierInfoDisplay()
        {
            try
            {
                // With no party, or a non-positive id, both info lines are cleared.
                if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
                {
                    SupplierInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    return;
                }

                using var db = Master();
                var party = db.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                if (party == null)
                {
                    SupplierInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    return;
                }

                // Only the parts that are present are joined with " | ". For example, a party with
                // a city but no address and no GSTIN shows just the city name.
                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1)) parts.Add(party.AddressLine1);
                if (party.City != null) parts.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN)) parts.Add($"GSTIN: {party.GSTIN}");

                SupplierInfoText.Text = string.Join(" | ", parts);

                var balance = party.ClosingBalance;
                PartyBalanceText.Text = "Ledger Bal: " + MasterDisplayFormatService.FormatLedgerBalance(balance);
            }
            catch
            {
                // Any lookup or formatting failure blanks both info lines instead of showing an
                // error.
                SupplierInfoText.Text = "";
                PartyBalanceText.Text = "";
            }
        }

        private void BtnPendingChallan_Click(object sender, RoutedEventArgs e)
        {
            if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
            {
                MessageBox.Show("Select a party first.", "Pending Challan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // All mode flags are false, so the dialog is opened for challans that convert into a
            // purchase invoice.
            var win = new ChallanConversionWindow(isSalesMode: false, isSalesReturnMode: false,
                isPurchaseReturnMode: false, initialPartyId: partyId)
            {
                Owner = Window.GetWindow(this)
            };
            // The dialog's result is applied only when the user confirms it and the result DTO is
            // not null.
            if (win.ShowDialog() == true && win.ResultPurchaseInvoiceDto != null)
                ApplyFromConversionDto(win.ResultPurchaseInvoiceDto);
        }

        private void BtnPendingOrder_Click(object sender, RoutedEventArgs e)
        {
            if (!(PartyCombo.SelectedValue is int partyId) || partyId <= 0)
            {
                MessageBox.Show("Select a supplier first.", "Pending Order", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var win = new PurchaseOrderConversionWindow(initialPartyId: partyId)
            {
                Owner = Window.GetWindow(this)
            };
            if (win.ShowDialog() == true && win.ResultPurchaseInvoiceDto != null)
                ApplyFromConversionDto(win.ResultPurchaseInvoiceDto);
        }

        private void CloseChildWindow()
        {
            // Walks up the visual tree and closes the first MDIChildWindow it finds. If there is
            // none, nothing happens.
            DependencyObject? parent = this;
            while (parent != null)
            {
                if (parent is MDIChildWindow childWindow)
                {
                    childWindow.Close();
                    break;
                }
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
        }

        private void BtnOutstanding_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Outstanding - Coming Soon");
        }

        /// <summary>Opens Account Postings for this document (unsaved uses id 0).</summary>
        public void OpenAccountPostings()
        {
            var docType = (int)DocumentType.PurchaseInvoice;
            // The id falls back from the current id to the loaded invoice's id, and then to 0 for
            // an unsaved bill.
            var documentId = _currentDocumentId > 0
                ? _currentDocumentId
                : _purchaseInvoice?.Id ?? 0;
            var invoiceNo = _purchaseInvoice?.InvoiceNo ?? InvoiceNoText.Text?.Trim();
            // The total shown on screen is preferred. If that text does not parse as a decimal
            // under the current culture, the loaded invoice's NetTotal is used, or 0.
            var documentTotal = decimal.TryParse(NetTotalText.Text, out var tot)
                ? tot
                : _purchaseInvoice?.NetTotal ?? 0m;
            TransactionAccountPostingLauncher.TryOpenForDocument(
                (DocumentType)docType, documentId, invoiceNo, documentTotal,
                isPurchaseBill: true, context: this);
        }

        private void BtnLedger_Click(object sender, RoutedEventArgs e)
        {
            // Does the same as F8.
            OpenAccountPostings();
        }
    }
}
