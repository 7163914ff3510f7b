/*
 * _isHelpWindowOpen keeps a second of these help windows from opening while one is open and is
 * cleared in each help's finally block. Product help writes the chosen product into a line of
 * _itemViewModels, refreshes the footer, serial numbers and grid, then hands off through
 * EntryHelpFlowHelper to batch help for the same row. Batch help checks expiry, copies the batch's
 * values onto the line and moves focus to the quantity cell, and it ends the product-pick chain
 * however it finishes. Party help sets the combo, recomputes the due date and moves on through the
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Grid refresh, cell focus and the F1 helps (party, product, batch) of the sales invoice screen,
/// called from its key handling, header navigation and product pick flow.
/// </summary>
public partial class SalesInvoiceEditControl
{
    private void SafeRefreshGrid()
    {
        try
        {
            // A commit that fails leaves the edit open; the refresh below still runs.
            ItemsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        }
        catch
        {
        }

        // A refresh failure is swallowed too, so callers get no sign of either failure.
        try { ItemsGrid.Items.Refresh(); } catch { }
    }

    /// <summary>
    /// The helper's callback stores the row that got focus in _lastItemsGridRowIndex.
    /// </summary>
    private void FocusGridCell(int rowIndex, string columnHeader)
    {
        TransactionEntryUiHelper.FocusDataGridCell(
            ItemsGrid,
            rowIndex,
            columnHeader,
            row => _lastItemsGridRowIndex = row);
    }

    /// <summary>
    /// Walks up from the focused element to the header field that holds it and opens that
    /// field's help. Fields without a help do nothing.
    /// </summary>
    private void OpenHelpForFocusedField(UIElement? focused)
    {
        // Focus can rest on an element inside a combo's template, so each parent up the visual
        // tree is compared with the header combos until one matches.
        DependencyObject? control = focused;
        while (control != null)
        {
            if (ReferenceEquals(control, PartyCombo)) { ShowPartyHelp(); return; }
            if (ReferenceEquals(control, SalesmanCombo)) { ShowSalesmanHelp(); return; }
            if (ReferenceEquals(control, SeriesCombo)) { ShowSeriesHelp(); return; }
            if (ReferenceEquals(control, ShipToPartyCombo)) { ShowShipToPartyHelp(); return; }
            if (ReferenceEquals(control, DispatchThroughCombo))
            {
                // Dispatch and transport show pick lists drawn from their history collections
                // rather than a master help.
                ComboSelfHelpService.ShowPickList(DispatchThroughCombo, () => _dispatchHistory, "Select Dispatch");
                return;
            }
            if (ReferenceEquals(control, TransportCombo))
            {
                ComboSelfHelpService.ShowPickList(TransportCombo, () => _transportHistory, "Select Transport");
                return;
            }
            control = VisualTreeHelper.GetParent(control);
        }
    }

    private void ShowPartyHelp()
    {
        // Returns at once while another help window is open; the flag is cleared in finally, even
        // when the help throws.
        if (_isHelpWindowOpen) return;
        _isHelpWindowOpen = true;
        try
        {
            var themeSvc = new ThemeService();
            using var selCtx = CreateSelectionContext();
            var selectionService = new MasterSelectionService(selCtx, themeSvc);
            // The With Balance filter, off by default, keeps rows whose closing balance is not
            // zero. A Party is checked directly and another type through a ClosingBalance property
            // read by reflection; a type without that property always passes, and a null value
            // fails. A balance of 0 is hidden and -250 is shown.
            var partyBalanceFilter = new List<QuickFilterDef>
            {
                new()
                {
                    Label = "With Balance",
                    IsDefaultOn = false,
                    FilterFunc = item =>
                    {
                        if (item is Party p)
                            return p.ClosingBalance != 0;
                        var prop = item.GetType().GetProperty("ClosingBalance");
                        if (prop == null)
                            return true;
                        var val = prop.GetValue(item);
                        return val != null && Convert.ToDecimal(val) != 0;
                    }
                }
            };
            // The combo's current party Id both preselects the help row and decides the starting
            // search text.
            int? prevSelectedId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(PartyCombo);
            var selected = selectionService.ShowEntityHelp<Party>(
                "Select Party",
                q => PartyListQueryHelper.BuildHelpQuery(q, true),
                TransactionEntryMasterHelpHelper.ResolveInitialSearchText(PartyCombo.Text, prevSelectedId),
                prevSelectedId,
                "Party",
                partyBalanceFilter,
                "Party",
                null,
                "2000",
                null,
                null,
                PartyListQueryHelper.HelpIncludes);
            if (selected != null)
            {
                TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, selected.Id, selected.Name);
                // The due date is recomputed from the chosen party and the invoice date before
                // focus moves on.
                TransactionEntryUiHelper.UpdateDueDateFromParty(InvoiceDateText, DueDateText, selected.Id, Master);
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
        finally
        {
            _isHelpWindowOpen = false;
        }
    }

    private void ShowProductHelpForRow(int rowIndex)
    {
        // No help opens when another help is open or the lines list does not exist.
        if (_isHelpWindowOpen || _itemViewModels == null)
            return;
        _isHelpWindowOpen = true;

        try
        {
            var themeSvc = new ThemeService();
            using var selCtx = CreateSelectionContext();
            var selectionService = new MasterSelectionService(selCtx, themeSvc);
            var quickFilters = ProductHelpSettings.CreateQuickFilters();

            // A row index outside the list, such as a row not created yet, gives no current line,
            // so help opens with no preselected product.
            SalesInvoiceItemViewModel? current = rowIndex >= 0 && rowIndex < _itemViewModels.Count
                ? _itemViewModels[rowIndex]
                : null;

            var selected = selectionService.ShowEntityHelp<Product>(
                "Select Product",
                q => q.Where(p => p.IsActive).OrderBy(p => p.ItemName),
                TransactionEntryMasterHelpHelper.ResolveInitialSearchText(
                    current?.ProductName,
                    current?.ProductId is > 0 ? current.ProductId : null),
                TransactionEntryMasterHelpHelper.ResolveProductHelpSelectedId(current?.ProductId),
                "Product",
                quickFilters,
                "Product",
                null,
                null,
                null,
                null,
                Array.Empty<string>());
            if (selected != null)
            {
                // The help query gets no includes, so the product is read again with its Tax from
                // the master context.
                using var ctx = Master();
                var product = ctx.Products.AsNoTracking().Include(p => p.Tax)
                    .FirstOrDefault(p => p.Id == selected.Id);
                // If the product is no longer found, nothing changes and focus stays where the
                // help left it.
                if (product != null)
                {
                    // A row past the end (for example after a delete) is reached by appending
                    // blank rows.
                    while (_itemViewModels.Count <= rowIndex)
                        _itemViewModels.Add(new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode));

                    var item = _itemViewModels[rowIndex];
                    // The product Id is set before the rates and discounts; GST rate, MRP and pack
                    // are written last from the product, with GST 0 when the product has no tax
                    // record.
                    item.SetProductId(product.Id, _databaseManager);
                    // Retail lines keep the rates the product set; wholesale lines take the
                    // party's rate and discounts, as for a line picked from the order panel.
                    if (!_isRetailMode)
                    {
                        ApplyWholesaleDiscount(item, product);
                        ApplyWholesaleRates(item, product, null);
                    }
                    item.GSTRate = product.Tax?.Rate ?? 0;
                    item.Mrp = product.Mrp;
                    item.Pack = product.Pack ?? "";
                    // The footer, serial numbers and grid are refreshed, and the order panel host
                    // is told the lines changed, before focus returns to the Product cell.
                    RefreshFooterSummary();
                    UpdateSerialNumbers();
                    SafeRefreshGrid();
                    _partyProductOrderHost?.OnItemsChanged();
                    FocusGridCell(rowIndex, "Product");
                    EntryHelpFlowHelper.ContinueAfterProductPick(
                        Dispatcher,
                        _historyHost,
                        () => ShowBatchHelpForRow(rowIndex));
                }
            }
            else
            {
                // Cancelling on a row that does not exist moves on to the levy grid or Save.
                if (rowIndex >= 0 && rowIndex < _itemViewModels.Count)
                    FocusGridCell(rowIndex, "Product");
                else
                    FocusLevyGrid();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Product selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isHelpWindowOpen = false;
        }
    }

    private void ShowBatchHelpForRow(int rowIdx)
    {
        if (_isHelpWindowOpen || _itemViewModels == null)
            return;
        // A row index outside the lines, or a line with no product (Id 0), opens no batch help.
        if (rowIdx < 0 || rowIdx >= _itemViewModels.Count)
            return;

        var item = _itemViewModels[rowIdx];
        if (item.ProductId == 0)
            return;

        // The sales-billing batch list, negative-stock batches included; an expired pick is
        // refused below.
        var stockBatches = _salesEntryDataBridge.GetStockBatchesForProduct(
            item.ProductId,
            allowNegative: true,
            productSnapshot: null,
            forSalesBilling: true,
            includeLocked: false);
        // With no sellable batch, if negative billing is allowed a missing batch is created and,
        // unless it is expired, applied with focus on Qty; a null result leaves focus on Batch. If
        // negative billing is not allowed, the status line explains and focus stays on Batch.
        if (stockBatches.Count == 0)
        {
            if (StockBillingSettings.AllowNegativeBillingQty)
            {
                var missingBatch = TransactionEntryBatchHelper.CreateMissingSalesBatch(
                    _databaseManager,
                    item.ProductId,
                    item.BatchNo,
                    this);
                if (missingBatch != null)
                {
                    var expiredError = ExpiryDateService.GetExpiredBatchSelectionError(missingBatch, null);
                    if (expiredError != null)
                    {
                        MessageBox.Show(expiredError, "Expired Batch", MessageBoxButton.OK, MessageBoxImage.Warning);
                        FocusGridCell(rowIdx, "Batch");
                        return;
                    }

                    ApplyBatchToRow(item, missingBatch);
                    FocusGridCell(rowIdx, "Qty");
                    return;
                }

                FocusGridCell(rowIdx, "Batch");
                return;
            }

            StatusTextBlock.Text = "No sellable batches. Negative stock billing is disabled.";
            FocusGridCell(rowIdx, "Batch");
            return;
        }

        var quickFilters = StockBatchHelpSettings.CreateQuickFilters();

        // The flag is set only here, after the empty-list path has returned.
        _isHelpWindowOpen = true;
        try
        {
            var themeSvc = new ThemeService();
            using var selCtx = CreateSelectionContext();
            var selectionService = new MasterSelectionService(selCtx, themeSvc);
            // The line's current batch number picks the row to preselect in the window.
            int? prevSelectedId = TransactionEntryMasterHelpHelper.ResolveStockBatchHelpSelectedId(stockBatches, item.BatchNo, item.ProductId);

            // The last argument is a callback returning the Id of a newly created batch, supplied
            // only when negative billing is allowed; a result that is not a StockBatch counts as
            // no choice.
            var selected = selectionService.ShowSelectionWindow(
                InventoryLabelSettings.SelectBatchTitle,
                stockBatches.Cast<object>(),
                null!,
                null,
                prevSelectedId,
                quickFilters,
                null,
                null,
                typeof(StockBatch),
                nameof(StockBatch),
                null,
                $"StockBatch_{item.ProductId}",
                StockBillingSettings.AllowNegativeBillingQty
                    ? () => TransactionEntryBatchHelper.CreateMissingSalesBatch(
                        _databaseManager,
                        item.ProductId,
                        null,
                        this)?.Id
                    : null) as StockBatch;
            if (selected != null)
            {
                // Same expiry check as the created-batch path; an expired batch is refused before
                // anything is copied to the line.
                var expiredError = ExpiryDateService.GetExpiredBatchSelectionError(selected, null);
                if (expiredError != null)
                {
                    MessageBox.Show(expiredError, "Expired Batch", MessageBoxButton.OK, MessageBoxImage.Warning);
                    FocusGridCell(rowIdx, "Batch");
                    return;
                }

                ApplyBatchToRow(item, selected);
                FocusGridCell(rowIdx, "Qty");
            }
            else
            {
                FocusGridCell(rowIdx, "Batch");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Batch selection failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isHelpWindowOpen = false;
            // The product-to-batch keyboard chain is cleared however batch help ends.
            _historyHost?.ClearProductPickFlag();
        }
    }

    private void ApplyBatchToRow(SalesInvoiceItemViewModel item, StockBatch batch)
    {
        item.BatchNo = batch.BatchNo;
        item.ExpiryDate = batch.ExpiryDate;
        // The batch MRP replaces the MRP set from the product at pick time.
        item.Mrp = batch.MRP;
        if (!_isRetailMode)
            ApplyWholesaleRates(item, null, batch);
        // NPR is used when positive, otherwise EPR: NPR 0 with EPR 42.50 gives 42.50.
        item.NetPurchaseRate = batch.NPR > 0 ? batch.NPR : batch.EPR;
        RefreshFooterSummary();
    }
}
