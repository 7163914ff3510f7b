/*
 * Runs the command side of the purchase order entry form: refreshing a saved order from the
 * database, saving through the transaction engine, clearing the form for a new order, loading an
 * order into the fields, routing keyboard shortcuts, previewing the order number and leaving the
 * item grid. The methods share these fields: _currentDocumentId (0 means unsaved), _entryDirty,
 * _isEditMode and _isSaving. Bulk field assignments are wrapped in _suppressDirtyTracking =
 * true/false so that loading or resetting the form does not count as a user edit. A save validates
 * the screen, builds a PurchaseOrderDto, calls create or update depending on the id, and then
 * stores the returned id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : System.Windows.Controls.UserControl, ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Re-reads the stored order and its items, then rebuilds the form from them, replacing
        /// anything on screen. It applies only to orders that already have an id.
        /// </summary>
        private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                System.Windows.MessageBox.Show("Nothing to refresh for a new unsaved order.", "Refresh", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            // The exit helper is given the dirty flag and a discard callback. A false result
            // cancels the refresh and keeps the user's unsaved edits.
            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Purchase Order",
                    System.Windows.Window.GetWindow(this), OnDraftDiscarded))
                return;

            // Once the user has accepted losing the edits, the form stops counting as dirty, even
            // if the lookup below then fails.
            _entryDirty = false;

            try
            {
                using var db = Year();
                // Include loads the item lines in the same query, because ReloadFromOrder rebuilds
                // the grid from order.Items.
                var order = db.PurchaseOrders
                    .Include(c => c.Items)
                    .FirstOrDefault(c => c.Id == _currentDocumentId);
                if (order == null)
                {
                    System.Windows.MessageBox.Show("Purchase order not found.", "Refresh", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                // Edit mode is set before the reload because ReloadFromOrder passes _isEditMode to
                // the series selection. Suppression keeps the field writes from marking the entry
                // dirty.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromOrder(order);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (System.Exception ex)
            {
                // Suppression is turned off on the error path as well; otherwise later real edits
                // would go untracked.
                _suppressDirtyTracking = false;
                System.Windows.MessageBox.Show(ex.Message, "Refresh", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Gate for actions that need a stored order. It returns true at once when the order has an
        /// id and no pending edits. Otherwise it asks to save, saves, and returns true only if the
        /// save leaves a positive id. Example: on a new order the user answers Yes and the save
        /// returns id 42, so the result is true.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
            {
                return true;
            }

            // actionName is placed into the prompt; for example, "printing" gives "Save the order
            // before printing?".
            if (System.Windows.MessageBox.Show($"Save the order before {actionName}?", "Save required",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            {
                return false;
            }

            // A save already in progress makes this return false instead of starting a second one.
            // The check runs after the prompt.
            if (_isSaving)
                return false;
            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                    return false;

                _entryDirty = false;
                // The host callback runs only after a successful save, after the dirty flag has
                // been cleared.
                _onSaveCallback?.Invoke();
                return _currentDocumentId > 0;
            }
            catch (System.Exception ex)
            {
                // Shows the inner exception's message when there is one, otherwise the outer
                // message. Errors are reported here and turned into false rather than rethrown.
                System.Windows.MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Runs on every path, including the early false return and exceptions, so later
                // saves are not blocked.
                _isSaving = false;
            }
        }

        /// <summary>
        /// Clears the form to a blank new order and leaves it clean, with focus on the first field.
        /// Defaults are bill type Credit, ratio 1.5, one empty item row, zeroed levy amounts and a
        /// date inside the active year.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, "PurchaseOrder");
            _suppressDirtyTracking = true;
            _isEditMode = false;
            // With id 0, the next save takes the create path in ExecuteSaveAsync. With edit mode
            // off, later series changes regenerate the order number.
            _currentDocumentId = 0;
            PartyCombo.SelectedValue = null;
            DispatchThroughCombo.Text = string.Empty;
            TransportCombo.Text = string.Empty;
            SalesmanCombo.SelectedValue = null;
            OrderNoText.Text = string.Empty;
            OrderDateText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            BillTypeCombo.SelectedItem = BillType.Credit;
            // The "0.##" format drops trailing zeros, so 1.5 shows as "1.5" and 2 would show as
            // "2".
            RatioText.Text = 1.5m.ToString("0.##", CultureInfo.InvariantCulture);
            PeriodFromText.Text = string.Empty;
            PeriodToText.Text = string.Empty;
            ReloadSupplierDivisions(false);
            _shipToHost?.Clear(true, false);
            var today = DateTime.Today;
            var activeYear = GetActiveYearInfo();
            // The year end is 31 March of the active year's EndYear. When no active year is
            // available it falls back to today, so no clamping happens.
            var yearEnd = activeYear != null ? new DateTime(activeYear.EndYear, 3, 31) : today;
            // The default date is today, unless today lies after the active year's end (for
            // example, when working in an earlier year); then the year-end day is used.
            OrderDateText.Text = DateEntryService.ToDisplayString(today <= yearEnd ? today : yearEnd);
            // Fills the number box with the next number for the currently selected series.
            GenerateOrderNumber();
            _itemViewModels?.Clear();
            // A single blank row gives the grid an editable line to start on.
            _itemViewModels?.Add(new PurchaseOrderItemViewModel(_databaseManager));
            // Levy lines stay in the list; only their amounts are zeroed before totals are
            // recomputed.
            foreach (var levy in _levyLines)
                levy.Amount = 0m;
            RecalculateTotals();
            UpdatePartyInfoDisplay();
            // The dirty flag is cleared before suppression ends, so the form starts clean.
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Copies a loaded order into the header fields, combos, division picker and item grid,
        /// then recomputes totals and the party display. It does not touch the dirty flags itself;
        /// Refresh_Click suppresses tracking around the call.
        /// </summary>
        private void ReloadFromOrder(PurchaseOrder order)
        {
            OrderNoText.Text = order.OrderNo;
            OrderDateText.Text = DateEntryService.ToDisplayString(order.OrderDate);
            // The master context is used only for the party and salesman lookups and is disposed
            // before the remaining fields are set.
            using (var master = Master())
            {
                TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, order.PartyId);
                // The salesman is fetched by id with only Id and Name. A missing record, a null id
                // or an id of 0 all clear the combo (source, value and text) so no stale name
                // remains.
                if (order.SalesmanId is { } sid && sid > 0)
                {
                    var sm = master.Salesmen.AsNoTracking().Where(s => s.Id == sid).Select(s => new { s.Id, s.Name }).FirstOrDefault();
                    if (sm != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, sm.Id, sm.Name);
                    else
                    {
                        SalesmanCombo.ItemsSource = null;
                        SalesmanCombo.SelectedValue = null;
                        SalesmanCombo.Text = string.Empty;
                    }
                }
                else
                {
                    SalesmanCombo.ItemsSource = null;
                    SalesmanCombo.SelectedValue = null;
                    SalesmanCombo.Text = string.Empty;
                }
            }
            // A stored bill type of 0 is shown as Credit, the same default as a new entry; any
            // other value is shown as stored.
            BillTypeCombo.SelectedItem = (BillType)(order.BillType == 0 ? (int)BillType.Credit : (int)order.BillType);
            DispatchThroughCombo.Text = order.DispatchThrough ?? "";
            TransportCombo.Text = order.Transport ?? "";
            // Edit mode is passed through, so the series combo can behave differently for a saved
            // order than for a new one.
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, order.DocumentSeriesId, _isEditMode);
            RemarksText.Text = order.Remarks ?? "";
            // A ratio of 0 or below falls back to 1.5; for example, 2.25 shows as "2.25".
            RatioText.Text = (order.SuggestRatio > 0 ? order.SuggestRatio : 1.5m).ToString("0.##", CultureInfo.InvariantCulture);
            PeriodFromText.Text = DateEntryService.ToDisplayString(order.PeriodFrom);
            PeriodToText.Text = DateEntryService.ToDisplayString(order.PeriodTo);
            // Both the stored CSV of division ids and the single CompanyDivisionId go to FromCsv
            // to rebuild the picker selection, without auto focus.
            ReloadSupplierDivisions(autoFocusIfMapped: false, StockAdjustmentFilterIds.FromCsv(order.CompanyDivisionIds, order.CompanyDivisionId));
            _itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                // Rows are numbered 1, 2, 3… in the order of order.Items. A null Items collection
                // is treated as empty.
                var sr = 0;
                foreach (var item in order.Items ?? new List<PurchaseOrderItem>())
                {
                    _itemViewModels.Add(new PurchaseOrderItemViewModel(item, _databaseManager) { SerialNo = ++sr });
                }

                // An order with no lines still gets one blank row to edit.
                if (_itemViewModels.Count == 0)
                {
                    _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager));
                }
            }

            RecalculateTotals();
            UpdatePartyInfoDisplay();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => TryCloseEntry();

        /// <summary>
        /// Rewrites a typed date in the display format when it parses. Blank or unparsable text is
        /// left as typed.
        /// </summary>
        private void DateField_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.TextBox textBox || string.IsNullOrWhiteSpace(textBox.Text))
                return;
            if (DateEntryService.TryParse(textBox.Text, out _, out var formatted))
                textBox.Text = formatted;
        }

        /// <summary>
        /// Validates the screen, builds the DTO and creates or updates the order. Validation
        /// failures show a message and return false. Exceptions from the engine propagate to the
        /// caller, and EnsureDocumentSavedForActionAsync catches them. On success the returned id
        /// and edit mode are stored.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> ExecuteSaveAsync()
        {
            SafeRefreshGrid();

            // The order date must parse and fall inside the active year; otherwise the save stops
            // here.
            if (!TransactionEntryUiHelper.TryValidateInvoiceDate(OrderDateText,
                    (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()),
                    out var orderDate, "Order Date"))
                return false;
            if (PartyCombo.SelectedValue == null)
            {
                System.Windows.MessageBox.Show("Select a party.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }

            // The party combo's selected value is cast straight to an int id.
            var partyId = (int)PartyCombo.SelectedValue;
            // Only lines with a product and Qty above 0 are saved; others are left out without a
            // message. For example, a line with Qty 0 and FreeQty 5 is dropped. The warning
            // appears only when no line qualifies.
            var validItems = _itemViewModels?.Where(i => i.ProductId > 0 && i.Qty > 0).ToList();
            if (validItems == null || validItems.Count == 0)
            {
                System.Windows.MessageBox.Show("Add at least one item with Qty greater than zero. Use Remove ≤0 Qty to drop zero/negative lines.", "Validation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return false;
            }

            // Totals are recomputed just before the DTO is built, so the save uses current
            // figures.
            RecalculateTotals();
            var dto = BuildPurchaseOrderDto(orderDate, partyId, validItems);

            PurchaseOrder order;
            if (_currentDocumentId > 0)
            {
                dto.Id = _currentDocumentId;
                // A blank box or the "(Auto)" placeholder is not used as the number; the loaded
                // order's number is used instead when there is one. Any other typed text is
                // trimmed and sent as the order number.
                dto.OrderNo = string.IsNullOrWhiteSpace(OrderNoText.Text) || OrderNoText.Text == "(Auto)"
                    ? _purchaseOrder?.OrderNo ?? OrderNoText.Text.Trim()
                    : OrderNoText.Text.Trim();
                order = await _transactionEngine.UpdatePurchaseOrder(dto);
            }
            else
            {
                // The engine assigns the final number on create, and it replaces the previewed one
                // on screen.
                order = await _transactionEngine.SavePurchaseOrder(dto);
                OrderNoText.Text = order.OrderNo;
            }

            _currentDocumentId = order.Id;
            // A positive id switches the form to edit mode, so later saves take the update path
            // and series changes no longer renumber.
            _isEditMode = order.Id > 0;
            return true;
        }
        /// <summary>
        /// Builds the save DTO from the header controls and the already-filtered lines. Blank texts
        /// are sent as null and other texts trimmed. Rates missing on a line are filled from the
        /// product master.
        /// </summary>
        private PurchaseOrderDto BuildPurchaseOrderDto(DateTime orderDate, int partyId, List<PurchaseOrderItemViewModel> validItems)
        {
            using var master = Master();
            var productIds = validItems.Select(i => i.ProductId).Distinct().ToList();
            // Loads all needed products in one query, keyed by id. A product missing from the
            // master leaves its master-based fields at 0.
            var products = master.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionary(p => p.Id);
            // CompanyDivisionId is the first selected id only if that id is positive; the list
            // keeps the distinct positive ids. Example: a selection of [0, 3, 3, 5] gives
            // CompanyDivisionId 0 and CompanyDivisionIds [3, 5]. An unreadable ratio falls back to
            // 1.5.
            var dto = new PurchaseOrderDto
            {
                OrderDate = orderDate,
                PartyId = partyId,
                CompanyDivisionId = DivisionPick.SelectedIds.FirstOrDefault() is var d && d > 0 ? d : 0,
                CompanyDivisionIds = DivisionPick.SelectedIds.Where(id => id > 0).Distinct().ToList(),
                SuggestRatio = TryReadRatio() ?? 1.5m,
                PeriodFrom = TryReadPeriodDate(PeriodFromText),
                PeriodTo = TryReadPeriodDate(PeriodToText),
                SalesmanId = SalesmanCombo.SelectedValue as int?,
                DocumentSeriesId = SeriesCombo.SelectedValue as int?,
                DispatchThrough = string.IsNullOrWhiteSpace(DispatchThroughCombo.Text) ? null : DispatchThroughCombo.Text.Trim(),
                Transport = string.IsNullOrWhiteSpace(TransportCombo.Text) ? null : TransportCombo.Text.Trim(),
                Remarks = string.IsNullOrWhiteSpace(RemarksText.Text) ? null : RemarksText.Text.Trim()
            };
            // Ship-to values all become null when there is no ship-to host.
            dto.ShipToPartyId = _shipToHost?.ResolvePartyId(partyId);
            dto.ShipToName = _shipToHost?.ResolveName();
            dto.ShipToAddress = _shipToHost?.ResolveAddress();
            dto.ShipToGstin = _shipToHost?.ResolveGstin();
            dto.ShipToPlace = _shipToHost?.ResolvePlace();
            dto.Items = validItems.Select(itemVm =>
            {
                // When the product is not in the dictionary, product stays null and the ??
                // fallbacks below apply.
                products.TryGetValue(itemVm.ProductId, out var product);
                // NetPurchaseRate prefers the master and uses the line value only when the product
                // is missing. Sale rates and the effective rate always come from the master, or 0.
                // Example: Rate 0 with a master PurchaseRate of 80 saves PurchaseRate 80 but Rate
                // 0.
                return new PurchaseOrderItemDto
                {
                    ProductId = itemVm.ProductId,
                    IndentIds = itemVm.IndentIds.ToList(),
                    BatchNo = string.IsNullOrWhiteSpace(itemVm.BatchNo) ? null : itemVm.BatchNo.Trim(),
                    ExpiryDate = itemVm.ExpiryDate,
                    Qty = itemVm.Qty,
                    FreeQty = itemVm.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(itemVm.ConversionFactor),
                    Rate = itemVm.Rate,
                    Discount1 = itemVm.Discount1,
                    Discount2 = itemVm.Discount2,
                    Discount3 = itemVm.Discount3,
                    Discount4 = itemVm.Discount4,
                    GSTRate = itemVm.GSTRate,
                    // Cost/MRP: prefer the user-entered Rate/MRP on this line; fall back to the
                    // master only when the user didn't supply a value.
                    Mrp = itemVm.Mrp > 0 ? itemVm.Mrp : product?.Mrp ?? 0m,
                    PurchaseRate = itemVm.Rate > 0 ? itemVm.Rate : product?.PurchaseRate ?? 0m,
                    EffectivePurchaseRate = product?.EffectivePurchaseRate ?? 0m,
                    NetPurchaseRate = product?.NetPurchaseRate ?? itemVm.NetPurchaseRate,
                    SaleRate1 = product?.SaleRate1 ?? 0m,
                    SaleRate2 = product?.SaleRate2 ?? 0m,
                    SaleRate3 = product?.SaleRate3 ?? 0m,
                    SaleRate4 = product?.SaleRate4 ?? 0m,
                    SchemeQty = itemVm.GivenSchemeSaleQty,
                    SchemeFreeQty = itemVm.GivenSchemeFreeQty,
                    SchemeApplicationMode = (int)itemVm.SchemeApplicationMode,
                    IsSchemeClaim = itemVm.IsSchemeClaim,
                    SchemeDiscountAmount = itemVm.SchemeDiscountAmount,
                    ClaimFreeQty = itemVm.ClaimFreeQty,
                    SchemeDespatchFreeQty = itemVm.SchemeDespatchFreeQty
                };
            }).ToList();
            return dto;
        }

        /// <summary>
        /// Handles keys while they tunnel, before child controls see them. Checks run in a fixed
        /// order and most end with return, so the first match wins: Alt+digit row focus, Alt field
        /// shortcuts, the party-product panel, help, F10, print/preview, F6, Esc, F1, F4,
        /// Ctrl+Insert and Ctrl+D.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (_itemViewModels != null &&
                TransactionEntryFocusShortcuts.TryFocusItemRowByAltDigit(e, _itemViewModels.Count,
                    row => ActivateItemRow(row, false, "Product")))
                return;
            if (_altFocusShortcuts != null && TransactionEntryFocusShortcuts.TryHandleAltFocus(e, _altFocusShortcuts))
                return;
            if (_partyProductOrderHost?.HandlePreviewKeyDown(e) == true)
                return;
            if (IsEntryShortcutHelpKey(e))
            {
                e.Handled = true;
                ShowEntryShortcutHelp();
                return;
            }
            // Marking F10 as handled also stops UserControl_KeyDown's F10 branch from saving a
            // second time.
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10))
            {
                e.Handled = true;
                Save_Click(sender, new System.Windows.RoutedEventArgs());
            }

            if (TransactionEntryBillShortcuts.TryHandlePrintOrPreview(e,
                    () => Print_Click(sender, new System.Windows.RoutedEventArgs()),
                    () => Preview_Click(sender, new System.Windows.RoutedEventArgs())))
                return;
            if (e.Key == System.Windows.Input.Key.F6)
            {
                e.Handled = true;
                _historyHost?.TogglePanel();
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
                return;
            }
            // Outside the grid, F1 opens help for the focused field. When the division picker has
            // focus the key is left unhandled, so the picker's own F1 selection can run.
            if (e.Key == System.Windows.Input.Key.F1 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                if (DivisionPick.IsKeyboardFocusWithin)
                    return;
                e.Handled = true;
                var focusedHelpElement = System.Windows.Input.Keyboard.FocusedElement as System.Windows.UIElement;
                OpenHelpForFocusedField(focusedHelpElement);
                return;
            }
            // From the header, F4 jumps to the last tab stop of the last item, with AddNewItemRow
            // supplied in case a row is needed. From anywhere else outside the grid, it returns to
            // the Batch column.
            if (e.Key == System.Windows.Input.Key.F4 && !ItemsGrid.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                if (IsFocusInHeaderArea() && _itemViewModels != null)
                {
                    TransactionEntryItemGridNavigationHelper.FocusLastItemLastTabStop(_itemViewModels, _editableGridColumns,
                        FocusGridCell, AddNewItemRow);
                    return;
                }

                ReturnToItemsGrid("Batch", false);
                return;
            }
            // The modifiers must be exactly Control, so Ctrl+Shift+Insert does not match.
            if (e.Key == System.Windows.Input.Key.Insert && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
                return;
            }
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.D) && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
            }
        }

        /// <summary>
        /// A bubbling fallback for F10, which saves only when the tunnelling handler has not
        /// already marked the key handled.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, System.Windows.Input.Key.F10) && !e.Handled)
            {
                e.Handled = true;
                Save_Click(sender, new System.Windows.RoutedEventArgs());
            }
        }

        /// <summary>
        /// Reports whether any of the form's five header combos has its dropdown open.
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

        /// <summary>
        /// Only a new entry gets a fresh number on a series change; a saved order keeps its number.
        /// </summary>
        private void SeriesCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!_isEditMode)
            {
                GenerateOrderNumber();
            }
        }

        /// <summary>
        /// Shows the next number for the selected series, or none. On any exception the box shows
        /// "(Auto)", which ExecuteSaveAsync treats like a blank number when updating.
        /// </summary>
        private void GenerateOrderNumber()
        {
            try
            {
                var docNoSvc = new DocumentNumberService(_databaseManager);
                var seriesId = SeriesCombo.SelectedValue as int?;
                OrderNoText.Text = docNoSvc.PeekNextNumber(DocumentType.PurchaseOrder, seriesId);
            }
            catch
            {
                OrderNoText.Text = "(Auto)";
            }
        }

        private void CloseChildWindow()
        {
            MdiNavigationHelper.CloseHostingMdi(this);
        }

        /// <summary>
        /// Finds the current cell's container through the parent of its content element. It returns
        /// false when focus is outside the grid, when there is no current cell, or when the lookup
        /// throws.
        /// </summary>
        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin)
            {
                return false;
            }

            var cellInfo = ItemsGrid.CurrentCell;
            if (cellInfo.Item == null || cellInfo.Column == null)
            {
                return false;
            }

            try
            {
                var cellContent = cellInfo.Column.GetCellContent(cellInfo.Item);
                var cell = cellContent?.Parent as System.Windows.Controls.DataGridCell;
                return cell?.IsEditing == true;
            }
            catch
            {
                return false;
            }
        }

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        private bool IsFocusInItemsGrid() => TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);

        /// <summary>
        /// The staged-escape helper gets where focus is (grid or footer) and three steps: leave the
        /// grid for the footer, go to the first header field, or close the entry.
        /// </summary>
        private void HandleEscapeKey()
        {
            TransactionEntryExitHelper.HandleStagedEscape(
                IsFocusInItemsGrid(),
                IsFocusInFooterArea(),
                ExitItemsGridToFooter,
                FocusFirstHeaderField,
                TryCloseEntry);
        }

        /// <summary>
        /// Leaves the item grid. If a row with no quantity or free quantity lets the helper move
        /// focus to its product cell, the method stops there. Otherwise it cancels pending edits,
        /// removes the current row if it is empty, clears the selection and moves focus past the
        /// grid.
        /// </summary>
        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null &&
                TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(ItemsGrid,
                    row => row >= 0 && row < _itemViewModels.Count &&
                           !StockBillingSettings.HasLineQtyOrFree(_itemViewModels[row].Qty, _itemViewModels[row].FreeQty),
                    FocusGridCell))
                return;

            try
            {
                // The cell edit is cancelled before the row edit. Failures are ignored so the exit
                // continues.
                ItemsGrid.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(System.Windows.Controls.DataGridEditingUnit.Row);
            }
            catch
            {
            }

            if (_itemViewModels != null)
            {
                // The predicates tell the helper whether a row has a product and whether it lacks
                // both quantity and free quantity. The callbacks renumber the rows and recompute
                // totals after a removal.
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty(ItemsGrid, _itemViewModels, ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.Qty, i.FreeQty),
                    UpdateSerialNumbers,
                    () => { RecalculateTotals(); SafeRefreshGrid(); });
            }

            ClearItemsGridSelection();
            FocusAfterItemsGrid();
        }

        /// <summary>
        /// Accepts Ctrl+H or Alt+H. With Alt held, WPF reports Key.System and puts the real key in
        /// SystemKey, so that value is used instead.
        /// </summary>
        private static bool IsEntryShortcutHelpKey(System.Windows.Input.KeyEventArgs e)
        {
            if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
                e.Key == System.Windows.Input.Key.H)
                return true;
            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Alt)
                return false;
            var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;
            return key == System.Windows.Input.Key.H;
        }

        /// <summary>
        /// Opens the shortcut list as a modal dialog owned by the hosting window.
        /// </summary>
        private void ShowEntryShortcutHelp()
        {
            var owner = System.Windows.Window.GetWindow(this);
            new TransactionEntryShortcutsWindow("Purchase Order", owner).ShowDialog();
        }


        private void BtnPendingChallan_Click(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void BtnPendingOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Use Purchase Invoice OR button to pick pending orders.", "Orders", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnOutstanding_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Outstanding - Coming Soon", "Outstanding", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnLedger_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("Ledger - Coming Soon", "Ledger", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        private void BtnGenerateOrder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            GenerateSuggestedLines();
        }

        /// <summary>
        /// After a product is picked, focus moves to Batch when that column is editable (matched
        /// without regard to case), otherwise to Qty.
        /// </summary>
        private void ContinueAfterProductPick(int rowIndex)
        {
            if (_editableGridColumns.Contains("Batch", StringComparer.OrdinalIgnoreCase))
                FocusGridCell(rowIndex, "Batch");
            else
                FocusGridCell(rowIndex, "Qty");
        }

        /// <summary>
        /// _themeService doubles as a configured marker. The first call creates it and sets up the
        /// picker; later calls return early, so the SelectionChanged handler is attached only once.
        /// </summary>
        private void EnsureDivisionPickerConfigured()
        {
            if (_themeService != null)
                return;

            _themeService = new ThemeService();
            DivisionPick.EmptyDisplayText = "F1 to select";
            DivisionPick.Configure("Division", "Select Company / Division",
                MasterSelectionService.GetCompanyDivisionColumns(),
                _themeService, LoadDivisionPickerItems, "PurchaseOrderDivision");
            DivisionPick.SelectionChanged += (_, _) =>
            {
                // While _suppressDivisionSuggest is set, code can change the selection without
                // applying cycle dates or marking the entry dirty.
                if (_suppressDivisionSuggest)
                    return;
                ApplyCycleDatesFromSelectedDivision();
                MarkEntryDirty();
            };
        }
    }
}
