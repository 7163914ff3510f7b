/*
 * Drives the item-entry grid of a purchase invoice editor. It decides which keys the grid handles,
 * which cells can be edited, how each editor is prepared, and what is checked and recalculated
 * when an edit ends. It also runs the product, batch and supplier help windows. Key presses pass
 * in order through the batch suggestion popup, the free-column scheme handler and the shared
 * navigation helper before the local shortcuts run. The help methods share the _isHelpWindowOpen
 * flag and return early while it is set. Picking a product or batch copies its values into the
 * row's view model, recalculates totals and moves focus on; adding or deleting rows keeps serial
 * numbers, the displayed items and totals in step with _itemViewModels.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Windows
{
    public partial class PurchaseInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Commits any open edit and then redraws the grid rows. Each stage has its own catch, so a
        /// failed commit never stops the refresh, and a failed refresh is ignored.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try
            {
                // Commit any pending row/cell edit — needed before add/delete to avoid state issues.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            }
            catch
            {
                // Swallow — some grid associations might be mid-edit; proceed with refresh anyway.
            }
            try
            {
                // Re-reads the bound collection, so rows added, removed or changed in
                // _itemViewModels since the last draw become visible.
                ItemsGrid.Items.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The helper receives a callback that stores the focused row in _lastItemsGridRowIndex.
        /// DeleteCurrentRow later uses that stored index to decide which row to remove.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader) =>
            TransactionEntryUiHelper.FocusDataGridCell(ItemsGrid, rowIndex, columnHeader, r => _lastItemsGridRowIndex = r);

        private void ItemsGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The batch suggestion popup gets first claim on the key. When it reports the key as
            // handled, nothing below runs.
            if (_batchSuggest.TryHandleKey(e)) return;

            // The free-column scheme handler runs only when the current cell belongs to a purchase
            // line. It receives the database manager, the auto-full-scheme setting and the owning
            // window.
            if (ItemsGrid.CurrentCell.Item is PurchaseInvoiceItemViewModel focusedLine
                && SalesSchemeGridHelper.TryHandleFreeColumnKey(
                    e,
                    ItemsGrid,
                    focusedLine,
                    _databaseManager,
                    IsAutoFullSchemeEnabled(),
                    Window.GetWindow(this)))
                return;

            // Shared grid navigation. Its last callback moves focus to the last visible header
            // field, and does nothing when no header fields are visible.
            if (TransactionEntryItemGridNavigationHelper.TryHandlePreviewKeyDown(
                    e,
                    ItemsGrid,
                    _editableGridColumns,
                    FocusGridCell,
                    () =>
                    {
                        var headerFields = GetVisibleHeaderFields();
                        if (headerFields.Length > 0)
                            headerFields[^1].Focus();
                    }))
                return;

            // Marking the key handled stops the DataGrid's own Enter behaviour, which would move
            // to the next row, so that only HandleGridEnterKey decides where focus goes.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                HandleGridEnterKey();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HandleEscapeKey();
            }
            else if (e.Key == Key.F1 || e.Key == Key.F4 || e.Key == Key.F5)
            {
                // With no current row, the function keys act on the last row; for example, with 3
                // rows the index becomes 2. If the collection is null the index becomes 0, and the
                // predicate below then rejects it.
                int rowIndex = GetCurrentRowIndex();
                if (rowIndex < 0)
                    rowIndex = (_itemViewModels?.Count ?? 1) - 1;

                // The predicate accepts a row only when it is in range and already has a product.
                // The helper decides whether to open product or batch help and whether to mark the
                // key handled.
                TransactionEntryItemGridHelpHelper.TryHandleFunctionKey(
                    e,
                    ItemsGrid,
                    rowIndex,
                    row => row >= 0
                        && row < (_itemViewModels?.Count ?? 0)
                        && _itemViewModels[row].ProductId > 0,
                    ShowProductHelpForRow,
                    ShowBatchHelpForRow);
            }
            else if (e.Key == Key.D && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                DeleteCurrentRow();
            }
            else if (e.Key == Key.Insert)
            {
                e.Handled = true;
                InsertNewRowAndOpenProductHelp();
            }
        }

        /// <summary>
        /// Works out the row and column under the Enter key and passes them, with callbacks, to the
        /// shared Enter helper. The helper decides whether to open product help, open batch help,
        /// move focus or add a row.
        /// </summary>
        private void HandleGridEnterKey()
        {
            var currentCell = ItemsGrid.CurrentCell;
            if (currentCell.Column == null) return;

            // The current cell's item can be missing from Items, so the selected index is used as
            // a fallback. If neither gives a valid row, nothing happens.
            int curRowIdx = ItemsGrid.Items.IndexOf(currentCell.Item);
            if (curRowIdx < 0)
                curRowIdx = ItemsGrid.SelectedIndex;
            if (curRowIdx < 0 || _itemViewModels == null || curRowIdx >= _itemViewModels.Count)
                return;

            var item = _itemViewModels[curRowIdx];
            var ls = TransactionEntryUiHelper.GetRememberedLineSettings(ItemsGrid);
            // Compares by column key, resolved through the remembered line settings, rather than
            // by the displayed header text.
            string columnHeader = TransactionEntryLineGridColumns.ResolveColumnKey(currentCell.Column, ls);
            // This is decided before the helper runs. For example, pressing Enter on the Batch
            // cell of a row that has product 7 and a typed batch number makes this true.
            bool applyExistingBatch = columnHeader.Equals("Batch", StringComparison.OrdinalIgnoreCase)
                && item.ProductId > 0
                && !string.IsNullOrWhiteSpace(item.BatchNo);

            TransactionEntrySalesItemGridEnterHelper.HandleEnterKey(
                ItemsGrid,
                _editableGridColumns,
                curRowIdx,
                item.ProductId,
                item.BatchNo,
                ShowProductHelpForRow,
                ShowBatchHelpForRow,
                (row, col) =>
                {
                    // The existing stock batch values are applied only when focus is moving within
                    // the same row, and before focus lands on the next cell.
                    if (applyExistingBatch && row == curRowIdx)
                        ApplyExistingBatchToRow(curRowIdx, item.ProductId, item.BatchNo!);
                    FocusGridCell(row, col);
                },
                () =>
                {
                    // Appends a row and opens product help on it at once. The index is the new
                    // last row.
                    AddNewItemRow();
                    ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
                },
                requireBatch: true,
                openBatchHelpWhenEmpty: false,
                reopenProductHelp: !StockBillingSettings.HasLineQtyOrFree(item.Qty, item.FreeQty));
        }

        private void ItemsGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var header = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            // These columns are computed or filled through help windows, so direct editing is
            // cancelled. Product in particular is set through ShowProductHelpForRow.
            if (header is "#" or "Product" or "GST Amt" or "Margin%" or "Pack" or "Disc Amt" or "EPR" or "NPR"
                or "Rate After Disc Rs" or "Rate After Disc1" or "Rate After Disc2" or "Rate After Disc4"
                or "WSL Margin %" or "RTL Margin %" or "WSL Margin Amt" or "RTL Margin Amt" or "RTL Cmp %" or "RTL Cmp Amt" or "Amount")
            {
                e.Cancel = true;
            }
        }

        private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            // Only text-box editors are prepared. Any other editing element is left as the grid
            // built it.
            if (e.EditingElement is not TextBox tb) return;

            var header = TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);

            // BATCH column: attach the batch suggestion popup.
            if (header == "Batch")
            {
                // A Batch cell on a row with no product falls through to the switch below, which
                // has no Batch case, so it gets no preparation at all.
                if (e.Row.Item is PurchaseInvoiceItemViewModel line && line.ProductId > 0)
                {
                    var batches = _salesEntryDataBridge.GetStockBatchesForProduct(line.ProductId, true, null, false, false);
                    // The row index is captured now, so the selection callback still focuses this
                    // row's Qty cell later.
                    int rowIdx = e.Row.GetIndex();
                    _batchSuggest.Attach(tb, batches,
                        bchsel =>
                        {
                            // The same sequence runs in ShowBatchHelpForRow and
                            // ApplyExistingBatchToRow: apply the batch, then its discounts, then
                            // refresh the margin preview and the totals.
                            TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(line, bchsel);
                            PurchaseBatchEntry.ApplyDiscountsForBatch(_databaseManager, line.ProductId, bchsel.BatchNo, line);
                            line.RefreshMarginPreview();

                            RecalculateTotals();
                            RefreshFooterSummary();

                            FocusGridCell(rowIdx, "Qty");
                        });
                    return;
                }
            }

            if (header == "Expiry")
            {
                TransactionFieldInputHelper.PrepareGridEditorExpiryTextBox(tb);
                return;
            }

            switch (header)
            {
                case "Qty" or "MRP" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs" or "Sale Rate":
                    TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isDateColumn: false);
                    // Stores the quantity as it was when editing began. CellEditEnding compares
                    // against this value to tell whether Qty really changed.
                    if (header == "Qty" && e.Row.Item is PurchaseInvoiceItemViewModel qtyPrep)
                        SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyPrep, qtyPrep.Qty);
                    if (header == "Free" && e.Row.Item is PurchaseInvoiceItemViewModel freePrep)
                        SalesSchemeGridHelper.AttachFreeColumnEditorKeys(
                            tb,
                            ItemsGrid,
                            freePrep,
                            _databaseManager,
                            IsAutoFullSchemeEnabled(),
                            Window.GetWindow(this));
                    break;
            }
        }

        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            _batchSuggest.Close();   // defensive — drop the popup even if lost focus wasn't seen

            if (e.Row.Item is not PurchaseInvoiceItemViewModel item) return;

            // Here the raw header text is compared, unlike the column-key lookups used in the
            // other handlers.
            var header = e.Column?.Header?.ToString();

            if (header == "Expiry")
            {
                if (e.EditingElement is TextBox tb)
                {
                    // A blank expiry is accepted as is, with no parsing or message.
                    if (string.IsNullOrWhiteSpace(tb.Text))
                        return;
                    if (!ExpiryDateService.TryParse(tb.Text, out _, out var normalized))
                    {
                        // Cancelling the end of the edit keeps the cell in edit mode, so the user
                        // can correct the text.
                        e.Cancel = true;
                        MessageBox.Show("Use MM/YYYY, MM/YY, MMYY or MMYYYY for expiry.", "Invalid Expiry", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // Writes the normalized form back into the editor before the binding commits,
                    // so the stored expiry is in that form.
                    tb.Text = normalized;
                }
            }

            // Pull GST rate from the selected product when Qty is edited on a row that has none yet
            if (header == "Qty" && item.ProductId > 0 && item.GSTRate == 0)
            {
                // Uses a short-lived, non-tracking context that includes Tax. If the product has
                // no tax, GSTRate stays 0, and the lookup runs again on every later Qty edit of
                // this row.
                using var ctx = Master();
                var product = ctx.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == item.ProductId);
                if (product?.Tax != null)
                    item.GSTRate = product.Tax.Rate;
            }

            if (header == "Free")
            {
                // When the scheme helper handles the Free edit itself, the recalculation below is
                // skipped for this edit.
                if (SalesSchemeGridHelper.TryHandleFreeCellEditEnding(
                        e,
                        item,
                        _databaseManager,
                        Window.GetWindow(this),
                        RecalculateTotals))
                    return;
            }

            if (header is "Qty" or "Scheme Qty" or "Scheme Free")
            {
                if (header is "Qty" && item.ProductId > 0)
                {
                    // Scheme handling runs only when the quantity differs from the baseline
                    // captured in PreparingCellForEdit.
                    if (SalesSchemeGridHelper.QtyChangedSinceEditStarted(item, e, item.Qty))
                    {
                        // Given scheme quantities that are still unset are seeded from the line's
                        // scheme. For example, SchemeQty 10 and SchemeFreeQty 1 become given
                        // quantities 10 and 1 before the auto-apply runs.
                        if (item.GivenSchemeSaleQty <= 0 && item.SchemeQty > 0)
                            item.GivenSchemeSaleQty = item.SchemeQty;
                        if (item.GivenSchemeFreeQty <= 0 && item.SchemeFreeQty > 0)
                            item.GivenSchemeFreeQty = item.SchemeFreeQty;

                        SalesSchemeGridHelper.TryAutoApplyFullSchemeFromLineScheme(
                            item,
                            IsAutoFullSchemeEnabled());
                    }
                }

                // Totals are recalculated straight away. The footer refresh is queued at
                // Background priority, after the edit has finished.
                RecalculateTotals();
                // Defer the footer-summary refresh until the cell edit has settled.
                Dispatcher.BeginInvoke(new Action(RefreshFooterSummary),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Reads the PurchaseInvoice entry settings again on each call, so a changed setting takes
        /// effect on the next key press or edit.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled() =>
            TransactionEntrySettingsService.GetSettings("PurchaseInvoice").AutoFullSchemeEnabled;

        /// <summary>
        /// Does nothing unless the row is in range, still holds the given product, the batch number
        /// is not blank and a matching stock batch exists.
        /// </summary>
        private void ApplyExistingBatchToRow(int rowIdx, int productId, string batchNo)
        {
            if (rowIdx < 0 || _itemViewModels == null || rowIdx >= _itemViewModels.Count) return;
            var item = _itemViewModels[rowIdx];
            if (item.ProductId != productId || string.IsNullOrWhiteSpace(batchNo)) return;
            var batch = TransactionEntryBatchHelper.FindStockBatch(_databaseManager, productId, batchNo);
            if (batch == null) return;

            TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(item, batch);
            PurchaseBatchEntry.ApplyDiscountsForBatch(_databaseManager, productId, batch.BatchNo, item);
            item.RefreshMarginPreview();
            RecalculateTotals();
            RefreshFooterSummary();
        }

        /// <summary>
        /// Saves the grid layout under EntryGridSettingsKey after the user drags a column to a new
        /// place.
        /// </summary>
        private void ItemsGrid_ColumnReordered(object? sender, DataGridColumnEventArgs e) =>
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);

        /// <summary>
        /// Opens product help for a row and fills the row from the chosen product. The flag blocks
        /// re-entry and is cleared in finally, even when an exception is shown as a message.
        /// </summary>
        private void ShowProductHelpForRow(int rowIndex)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = _helpThemeService;
                using var ctx = CreateSelectionContext();
                var ss = new MasterSelectionService(ctx, theme);

                var quickFilters = ProductHelpSettings.CreateQuickFilters();

                // A row index beyond the collection gives a null item, so the initial search text
                // and preselected id are resolved from nulls.
                var item = rowIndex >= 0 && rowIndex < _itemViewModels.Count ? _itemViewModels[rowIndex] : null;
                var selected = ss.ShowEntityHelp<Product>(
                    title: "Select Product",
                    filter: q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    initialSearchText: TransactionEntryMasterHelpHelper.ResolveInitialSearchText(item?.ProductName, item?.ProductId > 0 ? item?.ProductId : null),
                    initialSelectedId: TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(item?.ProductId, "Product"),
                    settingsKey: "Product",
                    quickFilters: quickFilters,
                    masterEditKey: "Product",
                    includes: new[] { "Tax" });
                if (selected != null)
                {
                    // Reload product from a fresh context
                    int productId = selected.Id;
                    // The product is read again from a separate non-tracking context with Tax
                    // included, and the row is filled from that copy rather than from the help
                    // window's result.
                    using var dbCtx = Master();
                    var fresh = dbCtx.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == productId);
                    if (fresh != null)
                    {
                        // The index may lie past the end of the collection; new view models are
                        // added until it exists, and UpdateSerialNumbers below numbers them.
                        while (_itemViewModels.Count <= rowIndex)
                            _itemViewModels.Add(new PurchaseInvoiceItemViewModel(_databaseManager));
                        var itemVm = _itemViewModels[rowIndex];
                        itemVm.SetProductId(fresh.Id);
                        itemVm.Rate = fresh.PurchaseRate;
                        itemVm.GSTRate = fresh.Tax?.Rate ?? 0;
                        itemVm.Mrp = fresh.Mrp;
                        // Sale rate 1 comes from ClientBusinessProfileService, which takes both
                        // the MRP and the product's stored rate.
                        itemVm.SaleRate1 = ClientBusinessProfileService.ResolvePurchaseSaleRate(fresh.Mrp, fresh.SaleRate1);
                        itemVm.SaleRate2 = fresh.SaleRate2;
                        itemVm.SaleRate3 = fresh.SaleRate3;
                        itemVm.SaleRate4 = fresh.SaleRate4;
                        itemVm.Pack = fresh.Pack ?? "";

                        // Loads the product's batch entry with no batch number and applies it to
                        // the row, including discounts.
                        PurchaseBatchEntry.Apply(itemVm, PurchaseBatchEntry.Load(_databaseManager, fresh.Id, null), includeDiscounts: true);

                        SafeRefreshGrid();
                        UpdateSerialNumbers();
                        FocusGridCell(rowIndex, "Product");

                        // Continue to the Batch cell, or to Qty when batches are hidden.
                        EntryHelpFlowHelper.ContinueAfterProductPick(
                            Dispatcher, _historyHost,
                            () => FocusGridCell(rowIndex,
                                InventoryLabelSettings.ShowBatch ? "Batch" : "Qty"));
                    }
                }
                else
                {
                    // Cancelled — keep focus on the Product cell (not the first header box).
                    if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                        FocusGridCell(rowIndex, "Product");
                    else
                        FocusLevyGrid();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Product selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        /// <summary>
        /// Takes the row of the current cell, or the selected row as a fallback. It does nothing
        /// when neither is found.
        /// </summary>
        private void ShowBatchHelpForCurrentRow()
        {
            int rowIdx = -1;
            if (ItemsGrid.CurrentCell.Item != null)
                rowIdx = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            if (rowIdx < 0)
                rowIdx = ItemsGrid.SelectedIndex;
            if (rowIdx >= 0)
                ShowBatchHelpForRow(rowIdx);
        }

        /// <summary>
        /// Opens batch help for a row that has a product and copies the chosen batch into it.
        /// Invalid rows and rows with no product are ignored.
        /// </summary>
        private void ShowBatchHelpForRow(int rowIdx)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
            var item = _itemViewModels[rowIdx];
            if (item.ProductId == 0) return;

            var batches = _salesEntryDataBridge.GetStockBatchesForProduct(item.ProductId, true, null, false, false);
            // With no stock batches, no window opens and the flag is never set. Focus goes to the
            // Batch cell so the user can type the details.
            if (batches.Count == 0)
            {
                StatusTextBlock.Text = "No existing batches. Enter batch details manually.";
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            var batchQuickFilters = StockBatchHelpSettings.CreateQuickFilters();
            _isHelpWindowOpen = true;
            try
            {
                var theme = _helpThemeService;
                using var ctx = CreateSelectionContext();
                var ss = new MasterSelectionService(ctx, theme);
                int? batchSelectedId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(
                    batches, item.BatchNo, item.ProductId);
                // The selection memory key is kept per product; for product 42 it is
                // "StockBatch_42".
                var result = ss.ShowSelectionWindow(
                    InventoryLabelSettings.SelectBatchTitle, batches.Cast<object>(),
                    initialSelectedId: batchSelectedId,
                    quickFilters: batchQuickFilters,
                    entityType: typeof(StockBatch), settingsKey: "StockBatch",
                    selectionMemoryKey: $"StockBatch_{item.ProductId}");

                // Any result that is not a StockBatch, including a cancel, sends focus back to the
                // Batch cell.
                if (result is StockBatch selected)
                {
                    TransactionEntryBatchHelper.ApplyStockBatchToPurchaseLine(item, selected);
                    PurchaseBatchEntry.ApplyDiscountsForBatch(_databaseManager, item.ProductId, selected.BatchNo, item);
                    item.RefreshMarginPreview();
                    RecalculateTotals();
                    RefreshFooterSummary();

                    FocusGridCell(rowIdx, "Qty");
                }
                else
                {
                    FocusGridCell(rowIdx, "Batch");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Batch selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        /// <summary>
        /// Opens supplier help limited to sundry creditors in account group "1000". The chosen
        /// party goes into PartyCombo, then focus moves on through the header fields or into the
        /// items grid.
        /// </summary>
        private void ShowSupplierHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = _helpThemeService;
                using var ctx = CreateSelectionContext();
                var ss = new MasterSelectionService(ctx, theme);
                var quickFilters = new List<QuickFilterDef>
                {
                    new QuickFilterDef {Label = "With Balance", IsDefaultOn = false, FilterFunc = o =>
                    {
                        // Party rows pass when their closing balance is not zero. Other objects
                        // are read by reflection: a missing property keeps the row, and a null
                        // value drops it.
                        if (o is Party p) return p.ClosingBalance != 0;
                        var prop = o.GetType().GetProperty("ClosingBalance");
                        if (prop == null) return true;
                        var val = prop.GetValue(o);
                        return val != null && Convert.ToDecimal(val) != 0;
                    }}
                };

                int? partyHelpInitialId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                var partySelected = ss.ShowEntityHelp<Party>("Select Supplier",
                    q => PartyListQueryHelper.BuildHelpQuery(q, sundryCreditorsOnly: true).Where(p => p.LedgerAccountGroup != null && p.LedgerAccountGroup.Code == "1000"),
                    initialSearchText: TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, partyHelpInitialId),
                    partyHelpInitialId,
                    "Party",
                    quickFilters: quickFilters,
                    masterEditKey: "Party",
                    preferredPartyAccountGroupCode: "1000",
                    includes: PartyListQueryHelper.HelpIncludes);
                if (partySelected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, partySelected.Id, partySelected.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo, GetVisibleHeaderFields, MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Supplier selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        /// <summary>
        /// The serial number is Count + 1, taken before the add; with 4 rows the new row gets 5.
        /// The PropertyChanged subscription recalculates totals whenever any property of the row
        /// changes.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;
            var newItem = new PurchaseInvoiceItemViewModel(_databaseManager);
            newItem.SerialNo = _itemViewModels.Count + 1;
            newItem.PropertyChanged += (s, e) => RecalculateTotals();
            _itemViewModels.Add(newItem);
            SafeRefreshGrid();
        }

        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            // If _itemViewModels is null, no row is added and the index becomes 0, and
            // ShowProductHelpForRow then returns at its null check.
            ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
        }

        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;
            // The row to delete is resolved first through the shared helper and the remembered
            // index, then from the selected index, then as the last row.
            int rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex);
            if (rowIndex < 0)
                rowIndex = ItemsGrid.SelectedIndex;
            if (rowIndex < 0 && _itemViewModels.Count > 0)
                rowIndex = _itemViewModels.Count - 1;
            if (rowIndex < 0 || rowIndex >= _itemViewModels.Count) return;
            // After removal, rows are renumbered before the grid refresh so the displayed serial
            // numbers stay in sequence, and then totals are recalculated.
            _itemViewModels.RemoveAt(rowIndex);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            // Focus stays at the same position, clamped to the new last row. For example, deleting
            // index 4 of 5 rows leaves 4 rows, so focus goes to index 3.
            _lastItemsGridRowIndex = Math.Min(rowIndex, _itemViewModels.Count - 1);
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            // The button takes the same path as Ctrl+D, including the row resolution and focus
            // restore.
            DeleteCurrentRow();
        }
    }
}
