/*
 * Works out a sales return's amounts and runs the entry screen around them. RecalculateLine prices
 * one item line. In retail mode it uses tax-inclusive pricing; otherwise it uses exclusive pricing
 * with a separate GST computation. It then calls RecalculateTotals, which sums the lines through
 * the levy footer helper, fills the footer texts and caches the result. A follow-up scheduled on
 * the Dispatcher later shows either a line-level or a document-level summary from that cache. The
 * rest handles row add and delete, grid focus and staged Escape, save-gated print, preview and
 * export, reload from the database, and resetting to a blank entry, all through the shared
 * _itemViewModels, _entryDirty and _suppressDirtyTracking state.
 */
#nullable disable
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Fills the line's DiscountAmount, TaxableAmount, GstAmount and NetAmount from its
        /// quantity, rate, discounts and scheme. Both exit paths end in RecalculateTotals, so the
        /// footer always follows the edited line.
        /// </summary>
        private void RecalculateLine(SalesReturnItemViewModel line)
        {
            // When tax is switched off, the line's GST rate is forced to zero before any pricing
            // runs, so the line carries no GST.
            if (TaxApplicableCheck.IsChecked != true)
            {
                // Only a positive rate is cached, keyed by the line object, so a line already at
                // zero cannot overwrite an earlier cached rate with zero.
                if (line.GstRate > 0)
                    _cachedGstRates[line] = line.GstRate;
                if (line.GstRate != 0)
                    line.GstRate = 0;
            }

            // A zero or negative return quantity clears every amount and skips the scheme and
            // pricing steps entirely. A negative quantity is therefore treated the same as none.
            if (line.ReturnQty <= 0)
            {
                line.DiscountAmount = 0;
                line.TaxableAmount = 0;
                line.GstAmount = 0;
                line.NetAmount = 0;
                RecalculateTotals();
                return;
            }

            // Scheme values are only recomputed for the HalfAmount and NetAmount modes, and only
            // when the originally given scheme has both a positive sale quantity and a positive
            // free quantity. Any other mode keeps whatever Discount3 and scheme amounts the line
            // already holds.
            if ((line.SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
                && line.GivenSchemeSaleQty > 0 && line.GivenSchemeFreeQty > 0)
            {
                var schemeResult = line.SchemeApplicationMode == SchemeApplicationMode.HalfAmount
                    ? SalesSchemeApplicationService.ApplyHalfScheme(
                        line.ReturnQty, line.Rate,
                        line.GivenSchemeSaleQty, line.GivenSchemeFreeQty,
                        line.IsSchemeClaim)
                    : SalesSchemeApplicationService.ApplyNetScheme(
                        line.ReturnQty, line.Rate,
                        line.GivenSchemeSaleQty, line.GivenSchemeFreeQty,
                        line.IsSchemeClaim);

                // On a failed scheme result nothing is written, so the line keeps its previous
                // Discount3, scheme discount and FreeQty. On success FreeQty is cleared and the
                // scheme outcome is carried by Discount3, SchemeDiscountAmount and
                // SchemeDespatchFreeQty instead.
                if (schemeResult.Success)
                {
                    line.Discount3 = schemeResult.Discount3;
                    line.SchemeDiscountAmount = schemeResult.SchemeDiscountAmount;
                    line.SchemeDespatchFreeQty = schemeResult.SchemeDespatchFreeQty;
                    line.FreeQty = 0;
                    line.NotifySchemePropertiesChanged();
                }
            }

            // The lump discount fed to both pricing paths comes from Discount3 and the scheme
            // amount together with the mode, rather than from Discount3 alone.
            decimal effectiveLumpDiscount = SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                line.Discount3, line.SchemeApplicationMode, line.SchemeDiscountAmount);

            // Retail pricing treats Rate as tax-inclusive and backs taxable value and GST out of
            // it. Unlike the other path, it does not pass Discount4 or the line's scheme sale and
            // free quantities.
            if (_isRetailMode)
            {
                var inclusive = TaxInclusivePricingService.Calculate(
                    line.ReturnQty, line.Rate,
                    effectiveLumpDiscount,
                    line.Disc1, line.Disc2,
                    line.GstRate,
                    0m);

                line.DiscountAmount = inclusive.TaxableDiscount;
                line.TaxableAmount = inclusive.TaxableAmount;
                line.GstAmount = inclusive.GstAmount;
                line.NetAmount = inclusive.InclusiveNetAmount;
            }
            else
            {
                // Non-retail pricing treats Rate as tax-exclusive and applies the percentage
                // discounts, the lump sum, Discount4 and the scheme quantities to reach a taxable
                // amount. GST is added on top, so if the engine returns TotalTax 12 on a taxable
                // amount of 100, NetAmount becomes 112.
                var pricing = ReturnPricingService.Calculate(new ReturnPricingInput
                {
                    ReturnQty = line.ReturnQty,
                    Rate = line.Rate,
                    Disc1Percent = line.Disc1,
                    Disc2Percent = line.Disc2,
                    Disc3LumpSum = effectiveLumpDiscount,
                    Disc4Percent = line.Discount4,
                    SchemeSaleQty = line.SchemeSaleQty,
                    SchemeFreeQty = line.SchemeFreeQty
                });

                // The inter-state decision is made on every line recalculation, and each call
                // opens and disposes its own master context.
                bool isInterState = DetermineInterState();
                var gstResult = _gstEngine.ComputeGST(pricing.TaxableAmount, line.GstRate, isInterState);

                line.DiscountAmount = pricing.TotalDiscount;
                line.TaxableAmount = pricing.TaxableAmount;
                line.GstAmount = gstResult.TotalTax;
                line.NetAmount = pricing.TaxableAmount + gstResult.TotalTax;
            }
            RecalculateTotals();
        }

        /// <summary>
        /// Answers false, treated as local, when the party combo does not hold a positive int id.
        /// Otherwise it reads the active firm's GSTIN and lets TransactionLevyFooterHelper decide
        /// against that party in a master context disposed on return.
        /// </summary>
        private bool DetermineInterState()
        {
            var partyIdValue = PartyCombo.SelectedValue;
            if (partyIdValue is not int partyId || partyId <= 0)
                return false;

            var firm = App.Services.GetRequiredService<IFirmContextService>();
            string firmGstin = firm.GetActiveFirmGstin();

            using var master = Master();
            return TransactionLevyFooterHelper.DetermineInterState(master, partyId, firmGstin);
        }

        /// <summary>
        /// Sums only lines that have a product and a positive return quantity. The footer helper
        /// then combines those sums with the levy lines to produce the document totals.
        /// </summary>
        private void RecalculateTotals()
        {
            if (_itemViewModels == null) return;

            decimal subTotal = 0, totalDiscount = 0, totalGst = 0;
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0 && i.ReturnQty > 0))
            {
                // In retail mode the subtotal is the sum of taxable amounts, because Rate already
                // includes tax. Otherwise it is gross quantity times rate, so 3 at 50 contributes
                // 150.
                subTotal += _isRetailMode ? item.TaxableAmount : (item.ReturnQty * item.Rate);
                totalDiscount += item.DiscountAmount;
                totalGst += item.GstAmount;
            }

            // This party id falls back to the loaded credit note's party and drives only the GST
            // type label. DetermineInterState reads the combo alone.
            int partyId = PartyCombo.SelectedValue is int pid ? pid : _creditNote?.PartyId ?? 0;
            bool isInterState = DetermineInterState();
            FooterCalculationResult footer = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                subTotal,
                totalDiscount,
                totalGst,
                isInterState,
                Models.Enums.LevyDocumentScope.Sales);

            SubTotalText.Text = footer.SubTotal.ToString("N2");
            TotalDiscountText.Text = footer.TotalDiscount.ToString("N2");
            TaxableText.Text = footer.TaxableAmount.ToString("N2");
            GstText.Text = footer.TotalGst.ToString("N2");
            RoundOffText.Text = footer.RoundingAmount.ToString("N2");
            // Net totals are shown with no decimals (N0), while every other footer figure keeps
            // two.
            NetTotalText.Text = footer.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = footer.NetTotal.ToString("N0");
            int itemCount = _itemViewModels.Count(i => i.ProductId > 0 && i.ReturnQty > 0);
            ItemCountText.Text = $"Items: {itemCount}";
            HeaderItemCountText.Text = itemCount.ToString();
            // Without a party id the label shows a dash instead of Local or Inter-State.
            GstTypeText.Text = partyId <= 0 ? "—" : (isInterState ? "Inter-State" : "Local");
            EnsureRetailPaymentPanel(false);

            // The footer result and the inter-state flag are cached for RefreshFooterSummary,
            // which runs later through the helper's Dispatcher follow-up rather than inline.
            _lastFooterResult = footer;
            _lastIsInterState = isInterState;
            _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, RefreshFooterSummary);
        }

        /// <summary>
        /// Shows the line-level summary when keyboard focus is in the grid and the current cell's
        /// row, or failing that the selected row, has a product. Otherwise it builds a
        /// document-level snapshot from every product line. Before any footer has been computed, it
        /// shows an empty non-line snapshot.
        /// </summary>
        private void RefreshFooterSummary()
        {
            SalesReturnItemViewModel? lineSource = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is SalesReturnItemViewModel current && current.ProductId > 0)
                    lineSource = current;
                else if (ItemsGrid.SelectedItem is SalesReturnItemViewModel selected && selected.ProductId > 0)
                    lineSource = selected;
            }

            if (lineSource != null)
            {
                ApplyLineFooterSummary(lineSource);
                return;
            }

            var snapshot = _lastFooterResult != null
                ? TransactionEntrySummaryHelper.ForSalesBill(
                    _itemViewModels
                        .Where(i => i.ProductId > 0)
                        .Select(i => (i.ReturnQty, i.Rate, 0m, i.Disc1, i.Disc2, i.Discount4, 0m,
                            i.DiscountAmount, i.GstAmount)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState)
                : new EntryLineSummarySnapshot { IsLineScope = false };
            ApplyFooterSummary(snapshot);
        }

        /// <summary>
        /// Builds the line snapshot from the row's amounts and then adds rate details, stock
        /// closing quantities, company, division and scheme text looked up from the databases for
        /// the row's product and batch.
        /// </summary>
        private void ApplyLineFooterSummary(SalesReturnItemViewModel item)
        {
            using var master = Master();
            string company = TransactionEntrySummaryHelper.ResolveProductCompany(master, item.ProductId);
            string division = TransactionEntrySummaryHelper.ResolveProductDivision(master, item.ProductId);
            var snapshot = TransactionEntrySummaryHelper.ForSalesLine(
                item.ReturnQty, item.Rate, item.FreeQty,
                item.Disc1, item.Disc2, item.Discount4,
                item.DiscountAmount, item.GstAmount, 0m, company, item.Mrp,
                _lastIsInterState);
            var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                item.Npr,
                item.Npr,
                item.SchemeSaleQty,
                item.SchemeFreeQty);
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);

            string schemeDisplay = item.ProductId > 0
                ? SalesSchemeApplicationService.BuildLineContextSchemeText(
                    ResolveReturnScheme(item),
                    SalesSchemeApplicationService.GetBatchClosingFreeQty(
                        _databaseManager, item.ProductId, item.BatchNo))
                : string.Empty;
            // The built scheme text replaces the snapshot's scheme only when it is not blank, so
            // an empty lookup leaves the snapshot's own value in place.
            if (!string.IsNullOrWhiteSpace(schemeDisplay))
                snapshot.Scheme = schemeDisplay;
            ApplyFooterSummary(
                snapshot,
                item.ProductName,
                item.Pack,
                schemeDisplay,
                division,
                TransactionEntrySummaryHelper.FormatClosingQty(rates.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rates));
        }

        /// <summary>
        /// Uses the scheme stored on the line when both its quantities are positive, returning both
        /// the raw and the normalized form. Otherwise it looks up the received sales scheme by
        /// product, batch and party, where `as int?` gives a null party when the combo holds no
        /// int.
        /// </summary>
        private ReceivedSchemeInfo ResolveReturnScheme(SalesReturnItemViewModel item)
        {
            if (item.SchemeSaleQty > 0 && item.SchemeFreeQty > 0)
            {
                var (sale, free) = SalesSchemeApplicationService.NormalizeScheme(
                    item.SchemeSaleQty,
                    item.SchemeFreeQty);
                return new ReceivedSchemeInfo
                {
                    SchemeSaleQty = item.SchemeSaleQty,
                    SchemeFreeQty = item.SchemeFreeQty,
                    NormalizedSaleQty = sale,
                    NormalizedFreeQty = free
                };
            }

            int? partyId = PartyCombo.SelectedValue as int?;
            var scheme = SalesSchemeApplicationService.ResolveReceivedSalesScheme(
                _databaseManager,
                item.ProductId,
                item.BatchNo,
                partyId);
            return scheme;
        }

        /// <summary>
        /// Returns empty only when both quantities are zero or less. A one-sided scheme still
        /// formats, so 0 and 2 give "0+2", and 10 and 1 give "10+1".
        /// </summary>
        private static string FormatScheme(decimal saleQty, decimal freeQty)
        {
            if (saleQty <= 0 && freeQty <= 0)
                return string.Empty;
            return $"{saleQty:G0}+{freeQty:G0}";
        }

        /// <summary>
        /// Pushes a snapshot into both the line context bar and the summary panel. The
        /// document-level call passes no line strings, leaving them null.
        /// </summary>
        private void ApplyFooterSummary(
            EntryLineSummarySnapshot snapshot,
            string? productName = null,
            string? pack = null,
            string? schemeDisplay = null,
            string? division = null,
            string? itemClosingDisplay = null,
            string? batchClosingDisplay = null)
        {
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot,
                productName,
                pack,
                schemeDisplay,
                division,
                itemClosingDisplay,
                batchClosingDisplay);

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
        /// Numbers the new row one past the current count, so it follows rows already numbered 1 to
        /// n.
        /// </summary>
        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;
            var newItem = new SalesReturnItemViewModel
            {
                SerialNo = _itemViewModels.Count + 1
            };
            _itemViewModels.Add(newItem);
        }

        /// <summary>
        /// Picks the row from the shortcut helper using the remembered row index, then the grid
        /// selection, then the last row. With 3 rows and nothing resolved, index 2 is removed.
        /// </summary>
        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0)
                return;

            int index = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex);
            if (index < 0)
                index = ItemsGrid.SelectedIndex;
            if (index < 0 && _itemViewModels.Count > 0)
                index = _itemViewModels.Count - 1;
            if (index < 0 || index >= _itemViewModels.Count)
                return;

            // Renumbering, refreshing the grid and recomputing totals all happen before focus is
            // restored, so focus lands on the updated rows.
            _itemViewModels.RemoveAt(index);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            // Focus stays at the same index or moves to the new last row, so deleting index 2 of 3
            // focuses row 1.
            int focusRow = Math.Min(index, _itemViewModels.Count - 1);
            _lastItemsGridRowIndex = focusRow;
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, focusRow);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            DeleteCurrentRow();
        }

        /// <summary>
        /// A pending cell edit is committed before the refresh, because ItemCollection.Refresh
        /// throws while an edit or add transaction is open. Any exception from either step is
        /// swallowed so callers continue.
        /// </summary>
        private void SafeRefreshGrid()
        {
            try { ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true); } catch { }
            try { ItemsGrid.Items.Refresh(); } catch { }
        }

        /// <summary>
        /// Passes a callback so every focus move through this method also updates
        /// _lastItemsGridRowIndex, which DeleteCurrentRow relies on.
        /// </summary>
        private void FocusGridCell(int rowIndex, string columnHeader)
        {
            TransactionEntryUiHelper.FocusDataGridCell(
                ItemsGrid,
                rowIndex,
                columnHeader,
                row => _lastItemsGridRowIndex = row);
        }

        private bool IsAnyComboBoxDropdownOpen()
        {
            return PartyCombo.IsDropDownOpen || SeriesCombo.IsDropDownOpen;
        }

        /// <summary>
        /// Returns true only when focus is inside the grid, the current cell has both an item and a
        /// column, and the cell hosting its content is in edit mode. Any exception while probing
        /// gives false.
        /// </summary>
        private bool IsGridCellEditing()
        {
            if (!ItemsGrid.IsKeyboardFocusWithin)
                return false;
            var cellInfo = ItemsGrid.CurrentCell;
            if (cellInfo.Item == null || cellInfo.Column == null)
                return false;
            try
            {
                var content = cellInfo.Column.GetCellContent(cellInfo.Item);
                return content?.Parent is DataGridCell cell && cell.IsEditing;
            }
            catch { return false; }
        }

        private bool IsFocusInItemsGrid()
        {
            return TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid);
        }

        private void ClearItemsGridSelection()
        {
            TransactionEntryUiHelper.ClearEntryGridSelection(ItemsGrid);
        }

        /// <summary>
        /// Hands the helper whether focus is in the items grid or the footer, along with three
        /// actions: leaving the grid for the footer, focusing the first header field, or trying to
        /// close the entry.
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
        /// Before leaving the grid, the helper may send focus back to the product cell of a row
        /// with no quantity or free quantity; when it does, the exit stops there. Otherwise pending
        /// edits are cancelled and the current row may be removed if it is empty.
        /// </summary>
        private void ExitItemsGridToFooter()
        {
            if (_itemViewModels != null)
            {
                var items = _itemViewModels;
                if (TransactionEntryItemRowHelper.TryFocusProductBeforeGridExit(
                        ItemsGrid,
                        row => row >= 0 && row < items.Count
                            && !StockBillingSettings.HasLineQtyOrFree(items[row].ReturnQty, items[row].FreeQty),
                        FocusGridCell))
                {
                    return;
                }
            }

            try
            {
                ItemsGrid.CancelEdit(DataGridEditingUnit.Cell);
                ItemsGrid.CancelEdit(DataGridEditingUnit.Row);
            }
            catch { }

            if (_itemViewModels != null)
            {
                TransactionEntryItemRowHelper.TryRemoveCurrentRowIfEmpty<SalesReturnItemViewModel>(
                    ItemsGrid,
                    _itemViewModels,
                    ref _lastItemsGridRowIndex,
                    i => i.ProductId > 0,
                    i => !StockBillingSettings.HasLineQtyOrFree(i.ReturnQty, i.FreeQty),
                    UpdateSerialNumbers,
                    () =>
                    {
                        RecalculateTotals();
                        SafeRefreshGrid();
                        // After a row is removed, totals, the grid and the party product order
                        // panel are all refreshed so they match the shorter list.
                        _partyProductOrderHost?.OnItemsChanged();
                    });
            }

            ClearItemsGridSelection();
            FocusAfterItemsGrid();
        }

        /// <summary>
        /// Printing, like preview and export, goes ahead only once the return is saved and clean.
        /// The user may be prompted to save first.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;

            TransactionEntryPostSaveHelper.TryPrintDocument(
                SettingsScreenKey,
                _currentDocumentId,
                null,
                showMessages: true);
        }

        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;

            TransactionEntryPostSaveHelper.TryPreviewDocument(
                SettingsScreenKey,
                _currentDocumentId,
                null,
                showMessages: true,
                context: this);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;

            var result = App.Services.GetRequiredService<TransactionBillExportService>()
                .ExportWithDialog(SettingsScreenKey, _currentDocumentId);
            // The dialog's cancel message is matched case-insensitively and ignored, so cancelling
            // an export shows no warning.
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// A return with no positive id has nothing stored to reload. For a saved one, unsaved
        /// edits must first be accepted for discard by TryAcceptClose.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved return.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!TransactionEntryExitHelper.TryAcceptClose(_entryDirty, "Sales Return", Window.GetWindow(this), OnDraftDiscarded))
                return;

            _entryDirty = false;
            try
            {
                using var year = Year();
                var reload = year.CreditNotes.Include(n => n.Items).FirstOrDefault(n => n.Id == _currentDocumentId);
                if (reload == null)
                {
                    MessageBox.Show("Sales return not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Dirty tracking is suppressed while the reloaded note fills the controls, so the
                // load itself is not recorded as an edit. The catch also resets the flag so later
                // edits are tracked again.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromNote(reload);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (Exception ex)
            {
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true immediately for a saved, clean return. Otherwise it asks the user to save,
        /// and answers false on No or when a save is already running.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            if (MessageBox.Show(
                    $"Save the return before {actionName}?",
                    "Save required",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                    return false;

                _entryDirty = false;
                _onSaveCallback?.Invoke();
                // A save counts as success for the action only if the document now has a positive
                // id.
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because it usually holds the
                // database-level cause.
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // The finally block clears _isSaving on every path, including a failed save or a
                // thrown exception.
                _isSaving = false;
            }
        }

        /// <summary>
        /// Dirty tracking is suppressed for the whole reset and _entryDirty is cleared at the end,
        /// so a blank entry starts clean. A document id of 0 marks the entry as new.
        /// </summary>
        private void ResetForNewEntry()
        {
            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, SettingsScreenKey);
            TransactionEntryPostSaveHelper.ApplyEmailCheckboxDefault(EmailAfterSaveCheck, SettingsScreenKey);
            if (WhatsAppAfterSaveCheck != null)
                WhatsAppAfterSaveCheck.IsChecked = false;
            if (RetailWhatsAppConsentCheck != null)
                RetailWhatsAppConsentCheck.IsChecked = false;

            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            _linkedSalesInvoiceId = null;
            _prefilledConversionDto = null;
            EditToolbar.ShowSave = true;

            PartyCombo.SelectedValue = null;
            ReasonText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            SourceInvoiceNoText.Text = string.Empty;
            SourceInvoiceDateText.Text = string.Empty;
            NoteDateText.Text = DateEntryService.ToDisplayString(DateTime.Today);
            GenerateNoteNumber();

            _itemViewModels?.Clear();
            // The cached GST rates are keyed by line objects, so they are discarded together with
            // the lines they belonged to.
            _cachedGstRates.Clear();
            // _suppressTaxTick keeps the tax checkbox change from being handled as a user toggle
            // during the reset.
            _suppressTaxTick = true;
            TaxApplicableCheck.IsChecked = true;
            _suppressTaxTick = false;
            AddNewItemRow();
            foreach (var levy in _levyLines)
                levy.Amount = 0;
            _capturedRetailPayments = null;

            // Recomputing here makes the footer show the single blank row and the zeroed levies.
            RecalculateTotals();
            if (_isRetailMode)
            {
                ApplyDefaultRetailCashParty();
                ApplyDefaultRetailDoctor();
                EnsureRetailPaymentPanel(resetToCashFirst: true);
            }
            UpdatePartyInfoDisplay();
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }
    }
}
