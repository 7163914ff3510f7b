/*
 * Runs the purchase order items grid. It prepares cell editors, handles the end of each edit,
 * opens help windows for product, batch, party and salesman picks, inserts and deletes rows,
 * recalculates footer totals, and handles print, preview and export. Grid edits and help picks
 * write into PurchaseOrderItemViewModel fields, then call RefreshFooterSummary or
 * RecalculateTotals. RecalculateTotals sums the lines and passes the sums through
 * TransactionLevyFooterHelper into the footer text blocks. The four help methods share the
 * _isHelpWindowOpen flag, which blocks a second help window while one is open and is cleared in
 * finally. Print, preview and export each run only after EnsureDocumentSavedForActionAsync returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Printing;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : UserControl, ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider
    {
        /// <summary>
        /// Runs when a cell enters edit mode and handles only TextBox editors. The column is
        /// identified by GetColumnKeyOrHeader, so a keyed column is still matched if its header
        /// text differs.
        /// </summary>
        private void ItemsGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            if (e.EditingElement is not TextBox tb) return;
            var key = ObtaVex.Services.TransactionEntryLineGridColumns.GetColumnKeyOrHeader(e.Column);
            // A Batch cell on a line that already has a product gets a suggestion popup over that
            // product's stock batches. The early return keeps the numeric editor setup below off
            // the batch editor.
            if (key == "Batch" && e.Row.Item is PurchaseOrderItemViewModel batchLine && batchLine.ProductId > 0)
            {
                var batches = _salesEntryDataBridge.GetStockBatchesForProduct(batchLine.ProductId, true);
                // The row index is captured now so that the pick callback, which runs later, can
                // move focus to Qty on this same row.
                var rowIdx = e.Row.GetIndex();
                _batchSuggest.Attach(tb, batches, batch =>
                {
                    batchLine.BatchNo = batch.BatchNo;
                    batchLine.ExpiryDate = batch.ExpiryDate;
                    // MRP is overwritten only by a positive batch value. Rate prefers the purchase
                    // rate, falls back to the sale rate, and stays unchanged when both are zero;
                    // for example PurchaseRate 0 and SaleRate 12.5 give Rate 12.5.
                    if (batch.MRP > 0) batchLine.Mrp = batch.MRP;
                    if (batch.PurchaseRate > 0)
                        batchLine.Rate = batch.PurchaseRate;
                    else if (batch.SaleRate > 0)
                        batchLine.Rate = batch.SaleRate;
                    // Stock batch NPR when populated; otherwise column `EPR` as alternate stock field.
                    batchLine.NetPurchaseRate = batch.NPR > 0 ? batch.NPR : batch.EPR;
                    // The footer is refreshed before focus moves, so the totals already reflect
                    // the picked batch when the user reaches Qty.
                    RefreshFooterSummary();
                    FocusGridCell(rowIdx, "Qty");
                });
                return;
            }
            var isExpiry = key == "Expiry";
            // Despite its name, isQty covers every numeric column (MRP, Free, Rate, GST% and the
            // discounts), and all of them get the same editor preparation.
            var isQty = key is "Qty" or "MRP" or "Free" or "Rate" or "GST%" or "Disc1%" or "Disc2%" or "Disc4%" or "Disc Rs";
            if (!isExpiry && !isQty) return;
            TransactionFieldInputHelper.PrepareGridEditorTextBox(tb, isExpiry);
            // The Qty value at edit start is stored as a baseline, so that CellEditEnding can tell
            // whether the quantity actually changed before it applies a scheme.
            if (key == "Qty" && e.Row.Item is PurchaseOrderItemViewModel qtyLine)
                SalesSchemeGridHelper.CaptureQtyEditBaseline(qtyLine, qtyLine.Qty);
            // The Free editor gets extra key handling from the scheme helper, driven by the auto
            // full scheme setting and the owning window.
            if (key == "Free" && e.Row.Item is PurchaseOrderItemViewModel freeLine)
                SalesSchemeGridHelper.AttachFreeColumnEditorKeys(tb, ItemsGrid, freeLine, _databaseManager, IsAutoFullSchemeEnabled(), Window.GetWindow(this));
        }

        /// <summary>
        /// Runs when any cell edit ends. The batch suggestion popup is always closed first, even
        /// for rows that are not purchase order lines.
        /// </summary>
        private void ItemsGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            _batchSuggest.Close();
            if (e.Row.Item is not PurchaseOrderItemViewModel item)
                return;

            // Unlike PreparingCellForEdit, this handler matches columns by header text only, so
            // the "Qty", "Batch" and "Product" checks below depend on those exact headers.
            var col = e.Column?.Header?.ToString();
            // A zero GST rate is filled from the product's tax master when Qty is committed. The
            // read is untracked and discarded, and a product without a Tax leaves the rate at
            // zero.
            if (col == "Qty" && item.ProductId > 0 && item.GSTRate == 0)
            {
                using var mdb = Master();
                var product = mdb.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == item.ProductId);
                if (product?.Tax != null)
                    item.GSTRate = product.Tax.Rate;
            }

            if (col == "Batch" || col == "Qty")
            {
                // The full scheme is tried only when the quantity differs from the baseline
                // captured in PreparingCellForEdit, so re-committing the same Qty does not reapply
                // it.
                if (col == "Qty" && item.ProductId > 0 && SalesSchemeGridHelper.QtyChangedSinceEditStarted(item, e, item.Qty))
                    SalesSchemeGridHelper.TryAutoApplyFullScheme(item, _databaseManager, IsAutoFullSchemeEnabled());
                // The footer refresh is queued at Background priority so that it runs after the
                // grid has finished the current edit and pushed the value into the line.
                _ = Dispatcher.BeginInvoke(new Action(RefreshFooterSummary), System.Windows.Threading.DispatcherPriority.Background);
            }

            // When the scheme helper handles the Free cell itself, it recalculates totals through
            // the passed callback and the method returns before the party-product host is
            // notified.
            if (SalesSchemeGridHelper.TryHandleFreeCellEditEnding(e, item, _databaseManager, Window.GetWindow(this), new Action(RecalculateTotals)))
                return;

            // The host is told about item changes after a Product edit or after any edit on a line
            // that has a product.
            if (col == "Product" || item.ProductId > 0)
                _partyProductOrderHost?.OnItemsChanged();
        }

        /// <summary>
        /// Stores the new column order under EntryGridSettingsKey each time the user drags a
        /// column.
        /// </summary>
        private void ItemsGrid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            TransactionEntryUiHelper.SaveEntryGridState(ItemsGrid, EntryGridSettingsKey);
        }

        /// <summary>
        /// The auto full scheme flag is read from the "SalesInvoice" entry settings, so one setting
        /// controls scheme behaviour for both screens.
        /// </summary>
        private static bool IsAutoFullSchemeEnabled()
            => TransactionEntrySettingsService.GetSettings("SalesInvoice")
                .AutoFullSchemeEnabled;
        /// <summary>
        /// Opens product help for a row. The index may lie past the end of the list, in which case
        /// rows are appended so the pick has a line to land in.
        /// </summary>
        private void ShowProductHelpForRow(int rowIndex)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var context = CreateSelectionContext();
                var selectionService = new MasterSelectionService(context, theme);
                var quickFilters = ProductHelpSettings.CreateQuickFilters();
                // An out-of-range index gives a null row, so the search starts empty with nothing
                // preselected. An existing row seeds the search with its name and product id.
                var row = rowIndex >= 0 && rowIndex < _itemViewModels.Count ? _itemViewModels[rowIndex] : null;
                var selected = selectionService.ShowEntityHelp<Product>(
                    "Select Product",
                    query => query.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(row?.ProductName, row != null && row.ProductId > 0 ? row.ProductId : null),
                    TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(row?.ProductId, "Product"),
                    "Product",
                    quickFilters,
                    "Product");
                if (selected != null)
                {
                    var productId = selected.Id;
                    // The product is read again, untracked and with Tax included, so that the GST
                    // rate, MRP and pack come from the saved record.
                    using var freshContext = Master();
                    var product = freshContext.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == productId);
                    if (product != null)
                    {
                        // Pads the list with blank lines up to rowIndex; for example, with 2 rows
                        // and rowIndex 4, three lines are added at indexes 2, 3 and 4.
                        while (_itemViewModels.Count <= rowIndex)
                            _itemViewModels.Add(new PurchaseOrderItemViewModel(_databaseManager));
                        var item = _itemViewModels[rowIndex];
                        item.SetProductId(product.Id, _databaseManager); // Use SetProductId instead of direct assignment
                        // A new product line starts with the current party's first two discount
                        // percentages.
                        item.Discount1 = _partyDiscount1;
                        item.Discount2 = _partyDiscount2;
                        item.GSTRate = product.Tax?.Rate ?? 0;
                        item.Mrp = product.Mrp;
                        item.Pack = product.Pack ?? "";

                        // Batch details for the product are loaded and applied to the line before
                        // the footer and grid are refreshed.
                        var batchInfo = PurchaseBatchEntry.Load(_databaseManager, product.Id);
                        PurchaseBatchEntry.Apply(item, batchInfo);

                        RefreshFooterSummary();
                        UpdateSerialNumbers();
                        SafeRefreshGrid();
                        _partyProductOrderHost?.OnItemsChanged();
                        FocusGridCell(rowIndex, "Product");

                        // After focus returns to the Product cell, the follow-up flow runs through
                        // the dispatcher and the history host.
                        EntryHelpFlowHelper.ContinueAfterProductPick(
                            Dispatcher,
                            _historyHost,
                            () => ContinueAfterProductPick(rowIndex));
                    }
                }
                else
                {
                    // On cancel, focus goes back to the row's Product cell when the row exists,
                    // otherwise to the levy grid.
                    if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                        FocusGridCell(rowIndex, "Product");
                    else
                        FocusLevyGrid();
                }
            }
            catch (Exception ex)
            {
                // Any failure is shown to the user. The finally block then clears the help flag
                // whether the pick succeeded, was cancelled or failed.
                MessageBox.Show("Product selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        /// <summary>
        /// Takes the row from the current cell, falls back to the selected index, and does nothing
        /// when neither gives a row.
        /// </summary>
        private void ShowBatchHelpForCurrentRow()
        {
            int row = -1;
            if (ItemsGrid.CurrentCell.Item != null)
                row = ItemsGrid.Items.IndexOf(ItemsGrid.CurrentCell.Item);
            if (row < 0)
                row = ItemsGrid.SelectedIndex;
            if (row >= 0)
                ShowBatchHelpForRow(row);
        }

        /// <summary>
        /// Does nothing if a help window is open, the index is out of range, or the line has no
        /// product.
        /// </summary>
        private void ShowBatchHelpForRow(int rowIdx)
        {
            if (_isHelpWindowOpen || _itemViewModels == null) return;
            if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
            var item = _itemViewModels[rowIdx];
            if (item.ProductId == 0) return;
            var batches = _salesEntryDataBridge.GetStockBatchesForProduct(item.ProductId, true);
            // With no stock batches, no window opens; a status message asks for manual entry and
            // focus goes to the Batch cell.
            if (batches.Count == 0)
            {
                StatusTextBlock.Text = "No batches found. Enter batch/qty manually.";
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            var quickFilters = StockBatchHelpSettings.CreateQuickFilters();

            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var context = CreateSelectionContext();
                {
                    var selectionService = new MasterSelectionService(context, theme);
                    // The line's current BatchNo decides which batch is preselected in the window.
                    var defaultId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(
                        batches,
                        item.BatchNo,
                        item.ProductId);
                    // The settings key includes the product id, so the window state is stored
                    // separately for each product.
                    var selected = selectionService.ShowSelectionWindow(
                        InventoryLabelSettings.SelectBatchTitle,
                        batches.Cast<object>(), null, null, defaultId,
                        quickFilters, null, null,
                        typeof(StockBatch),
                        "StockBatch",
                        null,
                        $"StockBatch_{item.ProductId}") as StockBatch;
                    if (selected != null)
                    {
                        item.BatchNo = selected.BatchNo;
                        item.ExpiryDate = selected.ExpiryDate;
                        // Unlike the suggestion popup, this path copies the batch MRP as it is,
                        // including zero. The rate fallback is the same as in the popup.
                        item.Mrp = selected.MRP;
                        if (selected.PurchaseRate > 0)
                            item.Rate = selected.PurchaseRate;
                        else if (selected.SaleRate > 0)
                            item.Rate = selected.SaleRate;
                        item.NetPurchaseRate = selected.NPR > 0 ? selected.NPR : selected.EPR;
                        RefreshFooterSummary();
                        FocusGridCell(rowIdx, "Qty");
                    }
                    else
                    {
                        FocusGridCell(rowIdx, "Batch");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
                // The history host's product-pick flag is cleared on every exit, together with the
                // help flag.
                _historyHost?.ClearProductPickFlag();
            }
        }

        /// <summary>
        /// Party help lists only parties whose ledger account group code is "1000", and that group
        /// is passed as the preferred one.
        /// </summary>
        private void ShowPartyHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var context = CreateSelectionContext();
                var selectionService = new MasterSelectionService(context, theme);
                var quickFilters = new List<QuickFilterDef>
                {
                    new QuickFilterDef
                    {
                        Label = "With Balance",
                        IsDefaultOn = false,
                        FilterFunc = item => {
                            // The "With Balance" filter keeps parties with a nonzero closing
                            // balance. Other item types are checked through a ClosingBalance
                            // property read by reflection, and items without that property always
                            // pass.
                            if (item is Party p) return p.ClosingBalance != 0;
                            var prop = item.GetType().GetProperty("ClosingBalance");
                            if (prop == null) return true;
                            var val = prop.GetValue(item);
                            // A null balance value excludes the item, and a non-null value must
                            // convert to a nonzero decimal.
                            return val != null && Convert.ToDecimal(val) != 0;
                        }
                    }
                };
                var selectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
                var selected = selectionService.ShowEntityHelp<Party>(
                    "Select Party",
                    query => PartyListQueryHelper.BuildHelpQuery(query).Where(p =>
                        p.LedgerAccountGroup != null && p.LedgerAccountGroup.Code == "1000"),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, selectedId),
                    selectedId,
                    "Party",
                    quickFilters,
                    "Party",
                    preferredPartyAccountGroupCode: "1000",
                    includes: PartyListQueryHelper.HelpIncludes);
                if (selected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
                    // After a pick, the due date is derived from the party and the supplier's
                    // divisions are reloaded.
                    TransactionEntryUiHelper.UpdateDueDateFromParty(OrderDateText, DueDateText, selected.Id, Master);
                    ReloadSupplierDivisions(autoFocusIfMapped: true);
                    // The header advances to the next field only when the supplier has no mapped
                    // divisions; otherwise the division reload handles focus.
                    if (!_supplierHasMappedDivisions)
                        TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                            PartyCombo,
                            GetVisibleHeaderFields,
                            MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Party selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }
        private void ShowSalesmanHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var context = CreateSelectionContext();
                var selectionService = new MasterSelectionService(context, theme);
                var selectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(SalesmanCombo);
                // Lists only active salesmen, ordered by name. A pick sets the combo and moves to
                // the next visible header field.
                var selected = selectionService.ShowEntityHelp<Salesman>(
                    "Select Salesman",
                    query => query.Where(s => s.IsActive).OrderBy(s => s.Name),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(SalesmanCombo.Text, selectedId),
                    selectedId,
                    "Salesman");
                if (selected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, selected.Id, selected.Name);
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        SalesmanCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Salesman selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }
        /// <summary>
        /// Appends a blank line whose serial number is the count before adding plus one.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;

            var newItem = new PurchaseOrderItemViewModel(_databaseManager);
            newItem.SerialNo = _itemViewModels.Count + 1;

            // Attach PropertyChanged for Qty/Rate/GST updates (SINGLE HANDLER)
            newItem.PropertyChanged += (s, e) =>
            {
                // Every property change on the line recalculates all totals, so Qty, Rate and GST
                // edits refresh the footer at once.
                RecalculateTotals();
            };

            _itemViewModels.Add(newItem);
        }

        // Insert row and open product help
        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            // Index of the row just appended. When the list is null, it evaluates to 0, and
            // ShowProductHelpForRow then returns without opening help.
            var newRowIndex = (_itemViewModels?.Count ?? 1) - 1;
            ShowProductHelpForRow(newRowIndex);
        }

        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;
            // The row to delete comes from the focus helper and the last known row, then the
            // selected index, then the last line.
            var rowIndex = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex);
            if (rowIndex < 0)
                rowIndex = ItemsGrid.SelectedIndex;
            if (rowIndex < 0 && _itemViewModels.Count > 0)
                rowIndex = _itemViewModels.Count - 1;
            if (rowIndex < 0 || rowIndex >= _itemViewModels.Count)
                return;
            // After removal, serials are renumbered, the grid is refreshed and totals are
            // recalculated before focus is restored.
            _itemViewModels.RemoveAt(rowIndex);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();
            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
            }
            else
            {
                // Focus stays at the same index, clamped to the new last line; deleting index 2 of
                // 3 rows moves focus to index 1.
                _lastItemsGridRowIndex = Math.Min(rowIndex, _itemViewModels.Count - 1);
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
            }
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e) => DeleteCurrentRow();

        private void RecalculateTotals()
        {
            // Metrics are scheduled before the null check, so they are scheduled even when there
            // is no item list.
            SchedulePurchaseMetrics();

            if (_itemViewModels == null) return;

            decimal subTotal = 0, totalDiscount = 0, totalGst = 0;
            // Lines without a product are skipped. Gross is qty times rate, the discount is gross
            // minus the taxable amount, and GST is charged on the taxable amount; for example, 10
            // × 50 = 500, a taxable amount of 450 gives a discount of 50 and 54 GST at 12%.
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                var gross = item.Qty * item.Rate;
                var taxableLine = TransactionDiscountService.CalculateTaxableAmount(
                    item.Qty, item.Rate, item.Discount3, item.Discount1, item.Discount2, item.Discount4);
                var discount = gross - taxableLine;
                subTotal += gross;
                totalDiscount += discount;
                totalGst += taxableLine * (item.GSTRate / 100);
            }

            // The party comes from the combo, then the order's PartyId, then 0. Inter-state status
            // is checked against the active firm's GSTIN only for a positive party id and is
            // otherwise treated as local.
            var partyId = (PartyCombo.SelectedValue as int?) ?? _purchaseOrder?.PartyId ?? 0;
            bool isInterState = false;
            if (partyId > 0)
            {
                using var mdb = Master();
                var firmGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
                isInterState = TransactionLevyFooterHelper.DetermineInterState(mdb, partyId, firmGstin);
            }

            // The levy footer helper may adjust the raw sums using the levy lines, so every
            // displayed amount is taken from its result.
            var result = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                subTotal,
                totalDiscount,
                totalGst,
                isInterState,
                LevyDocumentScope.Sales);
            subTotal = result.SubTotal;
            totalDiscount = result.TotalDiscount;
            var taxableAmount = result.TaxableAmount;
            totalGst = result.TotalGst;
            var roundingAmount = result.RoundingAmount;
            var netTotal = result.NetTotal;

            SubTotalText.Text = subTotal.ToString("N2");
            TotalDiscountText.Text = totalDiscount.ToString("N2");
            TaxableText.Text = taxableAmount.ToString("N2");
            GstText.Text = totalGst.ToString("N2");
            RoundOffText.Text = roundingAmount.ToString("N2");
            // The net total is shown with no decimals, while the other footer amounts show two.
            NetTotalText.Text = netTotal.ToString("N0");
            HeaderNetTotalText.Text = netTotal.ToString("N0");

            // The item count includes only lines with a product, matching the lines that were
            // summed.
            int itemCount = _itemViewModels.Count(i => i.ProductId > 0);
            ItemCountText.Text = $"Items: {itemCount}";
            HeaderItemCountText.Text = itemCount.ToString();

            GstTypeText.Text = isInterState ? "Inter-State" : "Local";

            // The last footer result and inter-state flag are kept in fields for later use by the
            // control.
            _lastFooterResult = result;
            _lastIsInterState = isInterState;

            // The footer summary refresh and posting preview are handed to the recalc helper for a
            // deferred follow-up run.
            _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, () =>
            {
                RefreshFooterSummary();
                _ = RefreshAccountPostingPreviewAsync();
            });
        }

        private async System.Threading.Tasks.Task RefreshAccountPostingPreviewAsync()
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing runs only after the save check succeeds, so it always uses a saved
            // _currentDocumentId.
            if (!await EnsureDocumentSavedForActionAsync("print"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPrintDocument("PurchaseOrder", _currentDocumentId);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            // Preview needs the same save check and passes this control to the preview helper.
            if (!await EnsureDocumentSavedForActionAsync("preview"))
            {
                return;
            }

            TransactionEntryPostSaveHelper.TryPreviewDocument("PurchaseOrder", _currentDocumentId, null, true, this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
            {
                return;
            }

            var result = App.Services
                .GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog("PurchaseOrder", _currentDocumentId);

            // A cancelled export, matched by its message ignoring case, ends silently. Any other
            // failure shows a warning, with default text when no message is given.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
