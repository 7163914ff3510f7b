/*
 * Drives the keyboard help pickers of the sales return entry for party, product and batch, and
 * shows bill-wise sold-invoice detail. The shared _isHelpWindowOpen flag stops a second picker
 * while one is open, and every picker resets it in finally. The usual path is product pick, then
 * batch help through EntryHelpFlowHelper, then the batch is applied and focus moves to Qty. Sold
 * batches come from the selected party, or from the selected patient in retail mode, and are
 * merged with stock batches. A sold pick is filled from the original invoice through
 * LookupLineAsync, while a stock pick is filled from the stock batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows;

public partial class SalesReturnEditControl
{
    private void ShowPartyHelp()
    {
        // In retail mode the first party help request unlocks the combo for typing and clicking.
        // This runs before the open-window check, so it happens even when a picker is already
        // open.
        if (_isRetailMode && !_retailPartyUnlocked)
        {
            _retailPartyUnlocked = true;
            PartyCombo.IsReadOnly = false;
            PartyCombo.IsTabStop = false;
            PartyCombo.IsHitTestVisible = true;
            PartyCombo.Focusable = true;
        }

        if (_isHelpWindowOpen) return;
        _isHelpWindowOpen = true;
        try
        {
            using var db = CreateSelectionContext();
            var selectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
            var searchText = TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, selectedId);
            Party? selected;
            // Retail mode uses the party picker with the RetailSaleAccount argument, while other
            // modes use the generic entity help built from the party help query.
            if (_isRetailMode)
                selected = PartyMasterHelp.Pick(db, searchText, selectedId, "RetailSaleAccount", false, false);
            else
            {
                var theme = new ThemeService();
                var selSvc = new MasterSelectionService(db, theme);
                selected = selSvc.ShowEntityHelp<Party>(
                    "Select Party",
                    q => PartyListQueryHelper.BuildHelpQuery(q, true, null),
                    searchText,
                    selectedId,
                    "Party",
                    null,
                    "Party",
                    null,
                    "2000",
                    null,
                    null,
                    includes: PartyListQueryHelper.HelpIncludes);
            }

            // A null result means the picker was cancelled, so the combo and focus stay unchanged.
            if (selected != null)
            {
                TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
                if (_isRetailMode)
                    MoveAfterRetailHeaderField(PartyCombo);
                else
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                        PartyCombo,
                        GetVisibleHeaderFields,
                        MoveToItemsGrid);
            }
        }
        catch (Exception ex) { MessageBox.Show("Party selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { _isHelpWindowOpen = false; }
    }

    private void ShowProductHelpForRow(int rowIndex)
    {
        if (_isHelpWindowOpen || _itemViewModels == null) return;
        _isHelpWindowOpen = true;
        try
        {
            using var selectionContext = CreateSelectionContext();
            var theme = new ThemeService();
            var selSvc = new MasterSelectionService(selectionContext, theme);
            // An out-of-range row index leaves editingLine null, so the help opens with no initial
            // text or selected id.
            var editingLine = rowIndex >= 0 && rowIndex < _itemViewModels.Count ? _itemViewModels[rowIndex] : null;
            var selected = selSvc.ShowEntityHelp<Product>("Select Product",
                q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                TransactionEntryMasterHelpHelper.ResolveInitialSearchText(editingLine?.ProductName, editingLine?.ProductId > 0 ? editingLine.ProductId : null),
                TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(editingLine?.ProductId, "Product"), "Product", null, "Product");

            // On cancel, focus returns to the Product cell of an existing row, or leaves the items
            // grid when the index points past the last row.
            if (selected == null)
            {
                if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                    FocusGridCell(rowIndex, "Product");
                else
                    FocusLevyGrid();
                return;
            }

            using var db = Master();
            var product = db.Products.AsNoTracking().Include(p => p.Tax).FirstOrDefault(p => p.Id == selected.Id);
            if (product == null) return;
            while (_itemViewModels.Count <= rowIndex) AddNewItemRow();
            // Rows are appended until rowIndex exists, so with 3 rows and rowIndex 4, two rows are
            // added before the product is filled.
            var vm = _itemViewModels[rowIndex];
            vm.ProductId = product.Id;
            vm.ProductName = product.ItemName;
            vm.Pack = product.Pack ?? string.Empty;
            vm.NoDiscount = product.NoDiscount;
            var (partyDisc1, partyDisc2) = ProductDiscountPolicy.ResolvePartyPercents(
                product.NoDiscount, _partyDiscount1, _partyDiscount2);
            vm.Disc1 = partyDisc1;
            vm.Disc2 = partyDisc2;
            vm.GstRate = product.Tax?.Rate ?? 0m;
            vm.Mrp = product.Mrp;
            // The rate falls back to MRP when SaleRate1 is not positive, so SaleRate1 0 with MRP
            // 120 gives a rate of 120.
            vm.Rate = product.SaleRate1 > 0 ? product.SaleRate1 : product.Mrp;
            RefreshFooterSummary();
            UpdateSerialNumbers(); SafeRefreshGrid();
            _partyProductOrderHost?.OnItemsChanged();
            FocusGridCell(rowIndex, "Product");

            // Retail mode always continues to batch help, and other modes continue only with a
            // party selected, because sold batches are looked up per party.
            if (_isRetailMode)
            {
                ContinueWithBatchHelpAfterProductPickAsync(rowIndex);
            }
            else if (PartyCombo.SelectedValue is int partyId && partyId > 0)
            {
                ContinueWithBatchHelpAfterProductPickAsync(rowIndex);
            }
            else
            {
                StatusTextBlock.Text = "Select party for sold-batch list, or enter batch manually.";
                FocusGridCell(rowIndex, "Batch");
            }
        }
        catch (Exception ex) { MessageBox.Show("Product selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { _isHelpWindowOpen = false; }
    }

    private void ContinueWithBatchHelpAfterProductPickAsync(int rowIndex)
    {
        // After a product help/search selection, keep batch pick on the keyboard path:
        // product -> batch help -> selected batch -> Qty.
        EntryHelpFlowHelper.ContinueAfterProductPick(Dispatcher, _historyHost, () => ShowBatchHelpForRow(rowIndex));
    }

    private void ShowBatchHelpForCurrentRow()
    {
        var idx = GetCurrentRowIndex();
        if (idx >= 0) ShowBatchHelpForRow(idx);
    }

    private async void ShowBatchHelpForRow(int rowIdx)
    {
        if (_isHelpWindowOpen || _itemViewModels == null) return;
        if (rowIdx < 0 || rowIdx >= _itemViewModels.Count) return;
        var item = _itemViewModels[rowIdx];
        if (item.ProductId == 0) return;

        // Holds 0 when no party is selected. It is captured once and also used by the double-click
        // detail handler below.
        var partyId = PartyCombo.SelectedValue is int p && p > 0 ? p : 0;
        _isHelpWindowOpen = true;
        try
        {
            var soldBatches = new List<SoldBatchOption>();
            // Lookup failures are reported in the status bar with focus moved to Batch, instead of
            // the outer message box.
            try
            {
                if (_isRetailMode)
                {
                    if (_selectedRetailPatientId is > 0)
                        soldBatches = await _lookupService.GetSoldBatchesForRetailPatientAsync(
                            _selectedRetailPatientId.Value, item.ProductId);
                }
                else if (partyId > 0)
                {
                    soldBatches = await _lookupService.GetSoldBatchesAsync(partyId, item.ProductId);
                }
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = "Batch lookup failed: " + ex.Message;
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            // When no settings service is registered, negative billing quantity is allowed, which
            // affects which stock batches are offered.
            var allowNegative = App.Services.GetService<ISettingsService>()?.AllowNegativeBillingQty ?? true;
            var stockBatches = _salesEntryDataBridge.GetStockBatchesForProduct(item.ProductId, allowNegative);
            var options = SalesReturnLookupService.BuildBatchPickList(soldBatches, stockBatches);
            // An empty pick list leaves the user to type the batch, and the status text depends on
            // the mode and on whether a party or patient is known.
            if (options.Count == 0)
            {
                StatusTextBlock.Text = _isRetailMode
                    ? (_selectedRetailPatientId is > 0
                        ? "No sold or stock batches found. Enter batch manually."
                        : "Select a patient for sold batches, or enter batch manually.")
                    : (partyId > 0
                        ? "No sold or stock batches found. Enter batch manually."
                        : "No stock batches found. Select party for sold batches or enter batch manually.");
                FocusGridCell(rowIdx, "Batch");
                return;
            }

            var theme = new ThemeService();
            using var selectionContext = CreateSelectionContext();
            var selSvc = new MasterSelectionService(selectionContext, theme);
            var soldTitle = _isRetailMode ? "Sold to Patient" : "Sold to Party";
            // The sold filter is on by default only when there is a party or patient to have sold
            // to.
            var hasSoldContext = _isRetailMode ? _selectedRetailPatientId is > 0 : partyId > 0;
            var quickFilters = new List<QuickFilterDef>
            {
                new() { Label = soldTitle, IsDefaultOn = hasSoldContext,
                         FilterFunc = o => o is ReturnBatchPickOption r && r.IsSold },
                new() { Label = "Stock",
                         FilterFunc = o => o is ReturnBatchPickOption r && !r.IsSold },
                new() { Label = "All", FilterFunc = _ => true }
            };

            var selected = selSvc.ShowSelectionWindow(
                InventoryLabelSettings.SelectBatchTitle + " (Enter=select, Double-click=bill detail for sold)",
                options.Cast<object>(),
                initialSearchText: string.IsNullOrWhiteSpace(item.BatchNo) ? null : item.BatchNo.Trim(),
                quickFilters: quickFilters,
                onItemDoubleClickDetails: detailItem =>
                {
                    // Bill detail opens only for sold picks with a party, so retail picks without
                    // a party show nothing.
                    if (detailItem is not ReturnBatchPickOption pick || !pick.IsSold || partyId <= 0) return;
                    // Queued so the detail window opens after the picker's double-click handling
                    // returns.
                    Dispatcher.BeginInvoke(async () =>
                        await ShowSoldInvoiceDetailsForBatchAsync(partyId, item.ProductId, pick.BatchNo, item.ProductName),
                        DispatcherPriority.Background);
                },
                entityType: typeof(ReturnBatchPickOption),
                selectionMemoryKey: $"ReturnBatch_{item.ProductId}") as ReturnBatchPickOption;

            if (selected != null)
            {
                await ApplyReturnBatchPickAsync(item, selected, stockBatches);
                RefreshFooterSummary();
                SafeRefreshGrid();
                // The Qty focus is queued so it lands after the grid refresh has rebuilt the rows.
                Dispatcher.BeginInvoke(() => FocusGridCell(rowIdx, "Qty"), DispatcherPriority.Background);
            }
            else
                FocusGridCell(rowIdx, "Batch");
        }
        catch (Exception ex) { MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally
        {
            _isHelpWindowOpen = false;
            // The product-pick flag is cleared whether the batch was picked, cancelled or failed,
            // which ends the product-to-batch chain.
            _historyHost?.ClearProductPickFlag();
        }
    }

    private async Task ApplyReturnBatchPickAsync(SalesReturnItemViewModel line, ReturnBatchPickOption pick,
        List<StockBatch> stockBatches)
    {
        // A sold pick only sets the batch number and lets the invoice lookup fill rate, scheme and
        // the rest of the line.
        if (pick.IsSold)
        {
            line.BatchNo = pick.BatchNo;
            await LookupLineAsync(line);
            return;
        }

        // Stock batch numbers are trimmed and compared ignoring case, while the picked batch
        // number is used as it is.
        var stock = stockBatches.FirstOrDefault(sb =>
            string.Equals(sb.BatchNo.Trim(), pick.BatchNo, StringComparison.OrdinalIgnoreCase));
        if (stock != null)
            line.ApplyStockBatch(stock);
        else
        {
            // When no stock batch matches, the batch is kept as text and the line is marked not
            // found with a warning.
            line.BatchNo = pick.BatchNo;
            line.LookupFound = false;
            line.LookupWarning = "Stock batch — not linked to party sale.";
        }
        RecalculateLine(line);
        StatusTextBlock.Text = "Stock batch selected — manual return allowed.";
    }

    private async void ItemsGrid_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        // The current cell's row is preferred over the selected item, and rows without a product
        // are ignored.
        if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel line && line.ProductId > 0)
            await ShowBillDetailsForLineAsync(line);
        else if (ItemsGrid.SelectedItem is SalesReturnItemViewModel selected && selected.ProductId > 0)
            await ShowBillDetailsForLineAsync(selected);
    }

    private async Task ShowBillDetailsForLineAsync(SalesReturnItemViewModel line)
    {
        // Bill detail needs a party, and the retail patient is not used on this path.
        if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
        {
            StatusTextBlock.Text = "Select party to view bill-wise sales detail.";
            PartyCombo.Focus();
            return;
        }

        List<SoldInvoiceLineDetail> detailLines;
        // With a batch, only invoices for that batch are listed, and without one, every invoice
        // line for the product and party is listed.
        if (!string.IsNullOrWhiteSpace(line.BatchNo))
            detailLines = await _lookupService.GetInvoiceLinesForBatchAsync(partyId, line.ProductId, line.BatchNo);
        else
            detailLines = await _lookupService.GetInvoiceLinesForProductAsync(partyId, line.ProductId);

        ShowSoldInvoiceDetailsWindow(detailLines, line.ProductName, line.BatchNo);
    }

    private async Task ShowSoldInvoiceDetailsForBatchAsync(int partyId, int productId, string batchNo, string productName)
    {
        var detailLines = await _lookupService.GetInvoiceLinesForBatchAsync(partyId, productId, batchNo);
        ShowSoldInvoiceDetailsWindow(detailLines, productName, batchNo);
    }

    private void ShowSoldInvoiceDetailsWindow(List<SoldInvoiceLineDetail> lines, string productName, string batchNo)
    {
        // An empty result shows an information message instead of an empty selection window.
        if (lines.Count == 0)
        {
            MessageBox.Show(string.IsNullOrWhiteSpace(batchNo)
                ? "No sales invoices found for this product and party."
                : "No sales invoices found for batch " + batchNo + ".",
                "Bill Detail", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var subtitle = string.IsNullOrWhiteSpace(batchNo)
            ? "Bill-wise Sales — " + productName
            : "Bill-wise Sales — " + productName + " / " + batchNo;

        var theme = new ThemeService();
        using var selectionContext = CreateSelectionContext();
        var selSvc = new MasterSelectionService(selectionContext, theme);
        selSvc.ShowSelectionWindow(subtitle, lines.Cast<object>(), entityType: typeof(SoldInvoiceLineDetail),
            settingsKey: "SoldInvoiceLineDetail");
    }

    private void InsertNewRowAndOpenProductHelp()
    {
        AddNewItemRow();
        // The new row is the last one, so its index is Count - 1. A null list gives 0, but
        // ShowProductHelpForRow returns at once for a null list.
        ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
    }

    private void FocusLevyGrid()
    {
        FocusAfterItemsGrid();
    }

    private async Task LookupLineAsync(SalesReturnItemViewModel line)
    {
        // Lines without a product or batch are skipped with no status message.
        if (line.ProductId <= 0 || string.IsNullOrWhiteSpace(line.BatchNo)) return;
        SalesReturnLookupResult result;
        if (_isRetailMode)
        {
            if (_selectedRetailPatientId is not > 0)
            {
                StatusTextBlock.Text = "Select a patient before line lookup.";
                return;
            }
            result = await _lookupService.LookupForRetailPatientAsync(_selectedRetailPatientId.Value, line.ProductId, line.BatchNo);
        }
        else
        {
            if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
            {
                StatusTextBlock.Text = "Select party before line lookup.";
                return;
            }
            result = await _lookupService.LookupAsync(partyId, line.ProductId, line.BatchNo);
        }
        // The result is applied even when nothing was found, and the status text then tells the
        // user that manual entry is allowed.
        line.ApplyLookup(result);
        RecalculateLine(line);
        StatusTextBlock.Text = result.Found ? "Loaded from invoice " + result.InvoiceNo : "Not bought from us — manual entry allowed.";
        SafeRefreshGrid();
    }
}
