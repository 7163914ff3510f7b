/*
 * Drives the header, levy footer and summary panels of the purchase order editor.
 * `ApplyEntrySettings` reads the "PurchaseOrder" entry settings to show or hide header fields, set
 * tab order and pick the editable grid columns. `BindOrderToControls` then fills the header from
 * `_purchaseOrder`, or from defaults when none is loaded. Choosing a party refreshes its info line
 * and stores its two discounts, which `ApplyPartyDiscountsToLines` copies onto the lines before
 * recalculating. Levy grid edits and the footer summary rely on state shared with the rest of the
 * class: `_levyLines`, `_lastFooterResult` and `_lastIsInterState`.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace ObtaVex.Windows
{
    public partial class PurchaseOrderEditControl : ITransactionEntryDraftProvider
    {
        private void ApplyEntrySettings()
        {
            var settings = TransactionEntrySettingsService.GetSettings("PurchaseOrder");
            // A key with no entry in `HeaderFields` counts as visible, and keys match
            // case-insensitively, so settings without a "Transport" entry still show the transport
            // field.
            bool Visible(string key) => settings.HeaderFields
                .FirstOrDefault(field => string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase))?.IsVisible ?? true;
            // The order label and panel stay collapsed whatever the settings say.
            OrderLabel.Visibility = Visibility.Collapsed;
            OrderPanel.Visibility = Visibility.Collapsed;

            SetHeaderFieldVisible(SeriesLabel, SeriesCombo, Visible("Series"));
            // The order number is always shown; no setting can hide it.
            SetHeaderFieldVisible(OrderNoLabel, OrderNoText, true);
            TransactionEntryLiveSettings.SetHeaderFieldVisible(DateLabel, OrderDateText, Visible("Date"));
            var partyVisible = Visible("Party");
            PartyCombo.Visibility = partyVisible ? Visibility.Visible : Visibility.Collapsed;
            var divVisible = Visible("Division");
            DivisionPick.Visibility = divVisible ? Visibility.Visible : Visibility.Collapsed;
            // The party block border collapses only when both the party and division fields are
            // hidden.
            PartyBlockBorder.Visibility = partyVisible || divVisible ? Visibility.Visible : Visibility.Collapsed;
            SetHeaderFieldVisible(BillTypeLabel, BillTypeCombo, Visible("BillType"));
            SetHeaderFieldVisible(DueDateLabel, DueDateText, Visible("DueDate"));
            SetHeaderFieldVisible(PeriodFromLabel, PeriodFromText, Visible("PeriodFrom"));
            SetHeaderFieldVisible(PeriodToLabel, PeriodToText, Visible("PeriodTo"));
            // The references border collapses only when all four of its fields are hidden.
            RefsBlockBorder.Visibility = Visible("BillType") || Visible("DueDate") || Visible("PeriodFrom") || Visible("PeriodTo")
                ? Visibility.Visible : Visibility.Collapsed;

            OrderLabel.Visibility = Visibility.Collapsed;
            OrderPanel.Visibility = Visibility.Collapsed;

            var dispatchVisible = Visible("DispatchThrough");
            SetHeaderFieldVisible(DispatchThroughLabel, DispatchThroughCombo, dispatchVisible);
            var transportVisible = Visible("Transport");
            SetHeaderFieldVisible(TransportLabel, TransportCombo, transportVisible);
            var salesmanVisible = Visible("Salesman");
            SetHeaderFieldVisible(SalesmanLabel, SalesmanCombo, salesmanVisible);
            var ratioVisible = Visible("Ratio");
            SetHeaderFieldVisible(RatioLabel, RatioPanel, ratioVisible);
            // Remarks is only ever collapsed here; when visible, its current visibility is left as
            // it was rather than forced to Visible.
            if (!Visible("Remarks"))
            {
                RemarksLabel.Visibility = Visibility.Collapsed;
                RemarksPanel.Visibility = Visibility.Collapsed;
            }

            // This panel hosts the dispatch, transport, salesman and ratio fields, so it collapses
            // only when all four are hidden.
            SalesmanPanel.Visibility = dispatchVisible || transportVisible || salesmanVisible || ratioVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Keys match case-insensitively, and both "InvoiceNo" and "OrderNo" map to
            // `OrderNoText`, as "Date" and "OrderDate" both map to `OrderDateText`. A tab index
            // stored under either name therefore lands on the same control.
            var fieldElements = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase)
            {
                ["Series"] = SeriesCombo,
                ["InvoiceNo"] = OrderNoText,
                ["Date"] = OrderDateText,
                ["Party"] = PartyCombo,
                ["BillType"] = BillTypeCombo,
                ["DueDate"] = DueDateText,
                ["OrderNo"] = OrderNoText,
                ["OrderDate"] = OrderDateText,
                ["DispatchThrough"] = DispatchThroughCombo,
                ["Transport"] = TransportCombo,
                ["Salesman"] = SalesmanCombo,
                ["Division"] = DivisionPick,
                ["PeriodFrom"] = PeriodFromText,
                ["PeriodTo"] = PeriodToText,
                ["Ratio"] = RatioText,
                ["Remarks"] = RemarksText
            };
            TransactionEntryUiHelper.ApplyTabIndex(fieldElements, settings.HeaderFields);
            // The map and the header settings are kept in fields so other members can reuse them
            // without reading the settings again.
            _headerFieldMap = fieldElements;
            _headerFieldSettings = settings.HeaderFields;
            TransactionEntryUiHelper.ApplyLevyGridSettings(LevyLinesGrid, settings.FooterFields);
            // Unlike the header keys, "SummaryPanel" is matched case-sensitively; a missing entry
            // leaves the panel shown.
            var summaryPanelField = settings.FooterFields.FirstOrDefault(f => f.Key == "SummaryPanel");
            bool showSummaryPanel = summaryPanelField?.IsVisible ?? true;
            SummaryPanelBorder.Visibility = showSummaryPanel ? Visibility.Visible : Visibility.Collapsed;
            _editableGridColumns = TransactionEntryUiHelper.RebuildEditableLineColumnKeys(ItemsGrid, "PurchaseOrder", EntryGridSettingsKey);
            // When the grid settings yield no editable columns, this fixed list of eight column
            // keys is used instead.
            if (_editableGridColumns.Length == 0)
                _editableGridColumns = new[] { "Qty", "Free", "Rate", "Disc1%", "Disc2%", "Disc4%", "Disc Rs", "GST%" };
            PositionPurchaseMetricColumns();

            // Series navigation rules are applied only when the combo is bound to a
            // `List<DocumentSeries>`.
            if (SeriesCombo.ItemsSource is List<DocumentSeries> seriesList)
                ApplySeriesNavigationRules(seriesList);
        }

        private void SetupLevyFooter()
        {
            // Both levy collections are emptied here; nothing refills them in this method.
            _levyLines.Clear();
            _levyTypes.Clear();
        }

        private void FilterLevyLinesBySettings()
        {
            const string scope = "PurchaseOrder";
            // "LevyGrid" is excluded because it controls the grid itself, not a levy code. Hidden
            // keys compare case-insensitively against each line's `LevyCode`.
            var hiddenKeys = TransactionEntrySettingsService.GetSettings(scope).FooterFields
                .Where(f => !f.IsVisible && f.Key != "LevyGrid")
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var defaultVisibleCodes = TransactionEntryLevyDefaults.GetDefaultVisibleLevyCodes(scope);

            // Walks backwards so `RemoveAt` never shifts an index still to be visited. For
            // example, with lines A, B, C and B hidden: i=2 keeps C, i=1 removes B, i=0 keeps A.
            for (var i = _levyLines.Count - 1; i >= 0; i--)
            {
                var code = _levyLines[i].LevyCode;
                // A line survives only if its code is not hidden and also appears in the scope's
                // default visible codes.
                if (hiddenKeys.Contains(code) || !defaultVisibleCodes.Contains(code))
                    _levyLines.RemoveAt(i);
            }
        }

        private void LevyLinesGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            LevyGridEditorHelper.OnBeginningEdit(e, _levyTypes);
        }

        private void LevyLinesGrid_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            LevyGridEditorHelper.OnPreparingCellForEdit(e);
        }

        private void LevyLinesGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            LevyGridEditorHelper.HandlePreviewKeyDown(LevyLinesGrid, e, Dispatcher, EditToolbar.FocusSave);
        }

        private void LevyLinesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits change nothing, so only commits trigger a recalculation.
            if (e.EditAction != DataGridEditAction.Commit)
                return;
            // Posted at Background priority so the totals are recalculated after the grid has
            // finished committing the edited value into its row.
            Dispatcher.BeginInvoke(new Action(RecalculateTotals), DispatcherPriority.Background);
        }

        private bool IsLevyGridFocusable()
        {
            // All four conditions must hold; an empty levy list alone makes the grid unfocusable.
            return LevyLinesGrid.Visibility == Visibility.Visible
                && LevyLinesGrid.IsEnabled
                && LevyLinesGrid.IsTabStop
                && _levyLines.Count > 0;
        }

        private void FocusAfterItemsGrid()
        {
            // Posted at Input priority so focus moves only after the current keyboard handling is
            // done.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Falls back to the Save button when the levy grid cannot take focus or
                // `FocusFirstAmount` returns false.
                if (IsLevyGridFocusable() && LevyGridEditorHelper.FocusFirstAmount(LevyLinesGrid, Dispatcher))
                    return;
                EditToolbar.FocusSave();
            }), DispatcherPriority.Input);
        }

        private void EnsureShipToHost()
        {
            // The host is created once and then reused.
            if (_shipToHost != null)
                return;

            // The party id is passed as a delegate so the host reads the combo's current selection
            // whenever it needs it, not the value at creation.
            _shipToHost = new TransactionShipToPanelHost(this, _databaseManager, () => PartyCombo.SelectedValue as int?, MarkEntryDirty);
        }

        private void FocusLevyGrid()
        {
            // Shares the same fallback to Save when no levy amount can be focused.
            FocusAfterItemsGrid();
        }

        private void BindOrderToControls()
        {
            // With no order loaded, a new `PurchaseOrder` supplies default values for every field
            // below.
            var order = _purchaseOrder ?? new PurchaseOrder();

            // New entries get a freshly generated number instead of a stored one.
            if (_isEditMode)
                OrderNoText.Text = order.OrderNo;
            else
                GenerateOrderNumber();

            // An edit-mode order with an unset date also falls through to the default date.
            if (_isEditMode && order.OrderDate != default)
                OrderDateText.Text = DateEntryService.ToDisplayString(order.OrderDate);
            else
            {
                var today = DateTime.Today;
                var yearInfo = GetActiveYearInfo();
                // The default is today, capped at March 31 of the active year's `EndYear`. With no
                // year info, the cap is today itself.
                var fyEnd = yearInfo != null ? new DateTime(yearInfo.EndYear, 3, 31) : today;
                OrderDateText.Text = DateEntryService.ToDisplayString(today <= fyEnd ? today : fyEnd);
            }

            if (order.PartyId > 0)
            {
                using var ctx = Master();
                // Only Id and Name are read. If no row matches, the combo is left as it was.
                var partyRow = ctx.Parties.AsNoTracking().Where(p => p.Id == order.PartyId).Select(p => new { p.Id, p.Name }).FirstOrDefault();
                if (partyRow != null) TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, partyRow.Id, partyRow.Name);
            }
            else
            {
                // Clearing the source, value and text together leaves an empty party combo with no
                // stale selection.
                PartyCombo.ItemsSource = null;
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
            }
            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            // An unset bill type defaults to Credit.
            BillTypeCombo.SelectedItem = order.BillType != default ? order.BillType : BillType.Credit;

            // The `is > 0` pattern also skips a null `SalesmanId`.
            if (order.SalesmanId is > 0)
            {
                using var ctx = Master();
                var salesmanRow = ctx.Salesmen.AsNoTracking().Where(s => s.Id == order.SalesmanId).Select(s => new { s.Id, s.Name }).FirstOrDefault();
                if (salesmanRow != null) TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesmanRow.Id, salesmanRow.Name);
            }
            else
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
            }

            DispatchThroughCombo.Text = order.DispatchThrough ?? "";

            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, order.DocumentSeriesId, _isEditMode);
            // For a new entry with no series chosen, the first available series is selected.
            if (!_isEditMode && SeriesCombo.SelectedValue == null && SeriesCombo.ItemsSource is IList seriesList && seriesList.Count > 0)
                SeriesCombo.SelectedItem = seriesList[0];
            RemarksText.Text = order.Remarks ?? "";
            // A ratio that is zero or negative falls back to 1.5. The invariant "0.##" format
            // renders 1.5 as "1.5" and 2 as "2".
            RatioText.Text = (order.SuggestRatio > 0 ? order.SuggestRatio : 1.5m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            PeriodFromText.Text = DateEntryService.ToDisplayString(order.PeriodFrom);
            PeriodToText.Text = DateEntryService.ToDisplayString(order.PeriodTo);
            // Preferred divisions combine the CSV list with the single division id.
            // `autoFocusIfMapped` is false so that loading does not move focus.
            ReloadSupplierDivisions(autoFocusIfMapped: false, preferredDivisionIds: StockAdjustmentFilterIds.FromCsv(order.CompanyDivisionIds, order.CompanyDivisionId));

            EnsureShipToHost();
            // Edit mode loads the ship-to details stored on the order; a new entry only applies
            // the panel's visibility.
            if (_isEditMode)
                _shipToHost?.LoadFromHeader(order);
            else
                _shipToHost?.ApplyVisibility();

            SubTotalText.Text = order.SubTotal.ToString("N2");
            TotalDiscountText.Text = order.Discount.ToString("N2");
            TaxableText.Text = order.SubTotal.ToString("N2");
            GstText.Text = order.GSTAmount.ToString("N2");
            // "N0" rounds the net total to whole units. The header copy shows "0" whenever the
            // total is zero or below.
            NetTotalText.Text = order.NetTotal.ToString("N0");
            HeaderNetTotalText.Text = order.NetTotal > 0 ? order.NetTotal.ToString("N0") : "0";

            // Runs after the party combo is set, so the info line and party discounts match the
            // loaded party.
            UpdatePartyInfoDisplay();
        }

        private void SetInitialFocus()
        {
            TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);
        }

        private bool TryShowSeriesHelpForInitialFocus()
        {
            // Series help opens only for new entries that have more than one series to choose
            // from. The method returns true only when the help was actually shown.
            if (_isEditMode)
                return false;
            if (SeriesCombo.ItemsSource is not IList list || list.Count <= 1)
                return false;
            ShowSeriesHelp();
            return true;
        }

        private Task ValidatePartyCreditOnSelectionAsync(int partyId)
        {
            return Task.CompletedTask;
        }

        private void UpdatePartyInfoDisplay()
        {
            try
            {
                // No party selected clears the info line and resets both party discounts to zero.
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDiscount1 = 0;
                    _partyDiscount2 = 0;
                    GstTypeText.Text = "—";
                    return;
                }

                using var ctx = Master();
                var party = ctx.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                // When the party id no longer matches a row, the texts are cleared but the stored
                // discounts keep their previous values.
                if (party == null)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    GstTypeText.Text = "—";
                    return;
                }

                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1)) details.Add(party.AddressLine1);
                if (party.City != null) details.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN)) details.Add("GSTIN: " + party.GSTIN);
                if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber)) details.Add("DL: " + party.DrugLicenseNumber);
                var bal = "Bal: " + MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance);
                // Parts join with " | " and the balance always comes last. For example, an
                // address, a city and a GSTIN give "address | city | GSTIN: … | Bal: …", and with
                // no details the text is just the balance.
                PartyInfoText.Text = details.Count > 0 ? string.Join(" | ", details) + " | " + bal : bal;
                PartyBalanceText.Text = string.Empty;
                _partyDiscount1 = party.Discount1;
                // These discounts are what `ApplyPartyDiscountsToLines` later copies onto the
                // lines.
                _partyDiscount2 = party.Discount2;
            }
            catch
            {
                // Any failure during lookup clears the texts and discounts but leaves
                // `GstTypeText` unchanged.
                PartyInfoText.Text = "";
                PartyBalanceText.Text = "";
                _partyDiscount1 = 0;
                _partyDiscount2 = 0;
            }
        }

        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var ctx = Master();
            // An unknown party leaves the current bill type untouched.
            var party = ctx.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
                BillTypeCombo.SelectedItem = party.DefaultBillType;
        }

        private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
        {
            // The label and field always share one visibility, so a hidden field never leaves an
            // orphan label.
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = v;
            field.Visibility = v;
        }

        private void ApplyPartyDiscountsToLines()
        {
            if (_itemViewModels == null) return;
            // Lines without a product are skipped. For every other line, Discount1 and Discount2
            // are overwritten with the party's values, replacing any per-line edits.
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                item.Discount1 = _partyDiscount1;
                item.Discount2 = _partyDiscount2;
            }
            // Totals are recalculated once, after all lines have been updated.
            RecalculateTotals();
        }

        // --- Footer summary ---
        private void RefreshFooterSummary()
        {
            // Line scope applies only while the items grid has keyboard focus and the current
            // cell's row, or failing that the selected row, has a product. Otherwise the footer
            // shows bill totals.
            PurchaseOrderItemViewModel? lineItem = null;
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is PurchaseOrderItemViewModel current && current.ProductId > 0)
                    lineItem = current;
                else if (ItemsGrid.SelectedItem is PurchaseOrderItemViewModel selected && selected.ProductId > 0)
                    lineItem = selected;
            }

            if (lineItem != null)
                ApplyLineFooterSummary(lineItem);
            else
                ApplyBillFooterSummary();
        }

        private void ApplyLineFooterSummary(PurchaseOrderItemViewModel item)
        {
            using var ctx = Master();
            var company = TransactionEntrySummaryHelper.ResolveProductCompany(ctx, item.ProductId);
            var division = TransactionEntrySummaryHelper.ResolveProductDivision(ctx, item.ProductId);
            // Discount3 is passed ahead of Discount1, Discount2 and Discount4, matching the order
            // `ForSalesLine` expects.
            var snapshot = TransactionEntrySummaryHelper.ForSalesLine(
                item.Qty, item.Rate, item.Discount3, item.Discount1, item.Discount2, item.Discount4,
                item.Discount, item.GSTAmount, item.MarginPercent, company, item.Mrp, _lastIsInterState);
            var rates = TransactionEntrySummaryHelper.ResolveLineRateDetails(
                _databaseManager, item.ProductId, item.BatchNo, item.NetPurchaseRate, item.NetPurchaseRate, 0m, 0m);
            TransactionEntrySummaryHelper.ApplyRateFields(snapshot, rates);
            var purchSchemeText = item.ProductId > 0
                ? SalesSchemeApplicationService.BuildLineContextSchemeText(
                    SalesSchemeApplicationService.ResolveReceivedScheme(_databaseManager, item.ProductId, item.BatchNo),
                    SalesSchemeApplicationService.GetBatchClosingFreeQty(_databaseManager, item.ProductId, item.BatchNo))
                : string.Empty;
            // The received-scheme text replaces the snapshot's scheme only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(purchSchemeText))
                snapshot.Scheme = purchSchemeText;
            // The context bar gets the line's product name, pack, division and the item and batch
            // closing quantities.
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText, LineContextPackText, LineContextCompanyText, LineContextSchemeText,
                SummaryScopeText, LineContextItemClosingText, LineContextBatchClosingText,
                snapshot, item.ProductName, item.Pack, purchSchemeText, division,
                TransactionEntrySummaryHelper.FormatClosingQty(rates.ItemClosingQty),
                TransactionEntrySummaryHelper.FormatBatchClosingQty(rates));
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText, SummaryMrpText, SummaryPtrText, SummaryPtsText, SummaryEprText, SummaryNprText, SummarySchemeText,
                SummaryDisc1Text, SummaryDisc2Text, SummaryDiscAmtText, SummaryMarginText,
                SummaryCgstText, SummarySgstText, SummaryIgstText, snapshot);
        }

        private void ApplyBillFooterSummary()
        {
            EntryLineSummarySnapshot snapshot;
            // Before any items exist or a footer calculation has run, an empty bill-scope snapshot
            // is shown.
            if (_itemViewModels == null || _lastFooterResult == null)
            {
                snapshot = new EntryLineSummarySnapshot { IsLineScope = false };
            }
            else
            {
                // Only lines with a product count. Other-charges GST and the inter-state flag come
                // from the most recent footer calculation.
                snapshot = TransactionEntrySummaryHelper.ForSalesBill(
                    _itemViewModels.Where(i => i.ProductId > 0).Select(i => (i.Qty, i.Rate, i.NetPurchaseRate, i.Discount1, i.Discount2, i.Discount4, i.Discount3,
                        i.Discount, i.GSTAmount)),
                    _lastFooterResult.OtherChargesGst,
                    _lastIsInterState);
            }

            // No product details are passed here, so the context bar shows bill scope only.
            TransactionEntryUiHelper.ApplyLineContextBar(
                LineContextItemText,
                LineContextPackText,
                LineContextCompanyText,
                LineContextSchemeText,
                SummaryScopeText,
                LineContextItemClosingText,
                LineContextBatchClosingText,
                snapshot);
            TransactionEntryUiHelper.ApplyFooterSummaryPanel(
                SummaryCompanyText, SummaryMrpText, SummaryPtrText, SummaryPtsText, SummaryEprText, SummaryNprText, SummarySchemeText,
                SummaryDisc1Text, SummaryDisc2Text, SummaryDiscAmtText, SummaryMarginText,
                SummaryCgstText, SummarySgstText, SummaryIgstText, snapshot);
        }
    }
}
