/*
 * Drives the Bill-To/Ship-To panel, the salesman picker, item-row add and delete, and the footer
 * totals of the sales invoice editor. Whether the panel shows depends on retail mode and
 * StockBillingSettings.EnableBillToShipTo, and the Same-as-Bill checkbox decides whether the
 * Ship-To fields are editable. The Resolve* methods return values only when the panel is active
 * and the checkbox is explicitly unchecked. Each row's PropertyChanged calls RecalculateTotals,
 * which sums the lines, works out inter-state GST with a per-party cache, and writes the footer
 * texts. It then schedules the summary, posting-preview and settlement refreshes, which read the
 * stored _lastFooterResult.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.VisualBasic;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using ObtaVex.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.Json;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        // ── Bill-To / Ship-To panel ────────────────────────────────────────
        // Visible only when:
        //   - Not Retail mode
        //   - StockBillingSettings.EnableBillToShipTo == true
        private void ApplyBillToShipToPanelVisibility()
        {
            // Returns early when the panel element is null, so a call made before the named
            // elements exist does nothing.
            if (BillToShipToPanel == null) return;
            var show = !_isRetailMode && StockBillingSettings.EnableBillToShipTo;
            BillToShipToPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the panel also checks Same-as-Bill and empties the Ship-To inputs. Showing it
            // reapplies the checkbox state so the enabled state of the fields matches the
            // checkbox.
            if (!show) ClearShipToFields(sameAsBill: true);
            else       ApplyShipSameAsBillState();
        }

        private void WireBillToShipToEvents()
        {
            // Wire SameAsBill checkbox — enables/disables the Ship-To subpanel.
            ShipSameAsBillCheck.Checked   -= ShipSameAsBillCheck_Changed;
            ShipSameAsBillCheck.Unchecked -= ShipSameAsBillCheck_Changed;
            // Removing each handler before adding it keeps it attached once, even if this wiring
            // runs more than once.
            ShipSameAsBillCheck.Checked   += ShipSameAsBillCheck_Changed;
            ShipSameAsBillCheck.Unchecked += ShipSameAsBillCheck_Changed;

            // Wire Ship-To party combo change — auto-fill address/GSTIN from selected party.
            ShipToPartyCombo.SelectionChanged -= ShipToPartyCombo_SelectionChanged;
            ShipToPartyCombo.SelectionChanged += ShipToPartyCombo_SelectionChanged;
        }

        private void ShipSameAsBillCheck_Changed(object sender, System.Windows.RoutedEventArgs e)
            => ApplyShipSameAsBillState();

        private void ApplyShipSameAsBillState()
        {
            if (ShipToFieldsGrid == null || ShipToAddressText == null || ShipSameAsBillCheck == null)
                return;
            // IsChecked is a bool?, and `!= false` treats null as checked, so only an explicit
            // false makes the Ship-To fields editable. The Resolve* methods use the same test.
            var disable = ShipSameAsBillCheck.IsChecked != false;
            ShipToFieldsGrid.IsEnabled    = !disable;
            ShipToAddressText.IsEnabled   = !disable;
            // keepCheckbox leaves the checkbox value alone, because this runs from the checkbox's
            // own Checked/Unchecked handler and only the fields need clearing.
            if (disable) ClearShipToFields(sameAsBill: true, keepCheckbox: true);
        }

        private void ShipToPartyCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Refresh Ship-To address/GSTIN when the user changes the Ship-To party.
            if (ShipSameAsBillCheck?.IsChecked != false) return;
            var sel = ShipToPartyCombo.SelectedValue;
            // Only a boxed positive int selection triggers a lookup. With free-typed text or no
            // selection, the current address, place and GSTIN stay as they are.
            if (!(sel is int shipPId && shipPId > 0)) return;

            // Runs a short-lived no-tracking read that includes City, because the snapshot builds
            // Place and Address from City.Name.
            using var db = Master();
            var party = db.Parties
                .AsNoTracking()
                .Include(p => p.City)
                .FirstOrDefault(p => p.Id == shipPId);
            if (party == null) return;
            ApplyShipToPartySnapshot(party);
        }

        private void ShowShipToPartyHelp()
        {
            // The shared _isHelpWindowOpen flag blocks a second help window, and no picker opens
            // while Ship-To is the same as Bill-To.
            if (_isHelpWindowOpen || ShipSameAsBillCheck?.IsChecked != false) return;
            _isHelpWindowOpen = true;
            try
            {
                using var db = CreateSelectionContext();
                var selectedPartyId   = TransactionEntryMasterHelpHelper.ResolveComboMasterId(ShipToPartyCombo);
                var initialSearchText = TransactionEntryMasterHelpHelper.ResolveInitialSearchText(ShipToPartyCombo.Text, selectedPartyId);
                var selectionService  = new MasterSelectionService(db, _helpThemeService);
                var selected = selectionService.ShowEntityHelp<Party>(
                    "Select Ship-To Party",
                    q => PartyListQueryHelper.BuildHelpQuery(q, true, null),
                    initialSearchText,
                    selectedPartyId,
                    "Party",
                    null,
                    "Party",
                    null,
                    "2000",
                    null,
                    null,
                    PartyListQueryHelper.HelpIncludes);
                // A null result leaves the combo and the fields unchanged. A pick sets the combo
                // and then fills place, GSTIN and address from the returned party.
                if (selected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(ShipToPartyCombo, selected.Id, selected.Name);
                    ApplyShipToPartySnapshot(selected);
                }
            }
            catch (Exception ex)
            {
                // Failures are reported to the user, and the finally block clears the flag so a
                // failed lookup does not block later help windows.
                MessageBox.Show($"Ship-To party selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        private void LoadShipToFields(SalesInvoice invoice)
        {
            ApplyBillToShipToPanelVisibility();
            // Ship-To counts as explicit only when a party id above zero, a name or an address is
            // stored. An invoice with only ShipToGstin or ShipToPlace set therefore loads as
            // Same-as-Bill with those values cleared.
            var hasExplicitShip = invoice.ShipToPartyId.HasValue && invoice.ShipToPartyId.Value > 0
                               || !string.IsNullOrWhiteSpace(invoice.ShipToName)
                               || !string.IsNullOrWhiteSpace(invoice.ShipToAddress);

            // SameAsBill takes priority — if nothing stored, default to same as bill.
            ShipSameAsBillCheck.IsChecked = !hasExplicitShip;
            if (!hasExplicitShip)
            {
                ClearShipToFields(sameAsBill: true);
                return;
            }

            // The fields are enabled directly here, so they are editable whether or not the
            // Unchecked handler ran when IsChecked was set to false.
            ShipToFieldsGrid.IsEnabled  = true;
            ShipToAddressText.IsEnabled = true;

            if (invoice.ShipToPartyId.HasValue && invoice.ShipToPartyId.Value > 0)
            {
                using (var db = Master())
                {
                    // Only Id and Name are read because the stored snapshot fields below fill the
                    // rest. If the party is no longer found, the combo is not changed.
                    var p = db.Parties.AsNoTracking()
                        .Where(p => p.Id == invoice.ShipToPartyId)
                        .Select(p => new { p.Id, p.Name })
                        .FirstOrDefault();
                    if (p != null)
                        TransactionEntryMasterHelpHelper.ApplyComboSelection(ShipToPartyCombo, p.Id, p.Name);
                }
            }
            else if (!string.IsNullOrWhiteSpace(invoice.ShipToName))
            {
                // A stored name with no party id is shown as plain text with no items or selected
                // value. ResolveShipToPartyId then returns null, while ResolveShipToName returns
                // the text.
                ShipToPartyCombo.ItemsSource = null;
                ShipToPartyCombo.SelectedValue = null;
                ShipToPartyCombo.Text = invoice.ShipToName;
            }

            // The saved place, GSTIN and address are shown as stored and are not re-read from the
            // party record.
            ShipToPlaceText.Text   = invoice.ShipToPlace   ?? "";
            ShipToGstinText.Text   = invoice.ShipToGstin   ?? "";
            ShipToAddressText.Text = invoice.ShipToAddress ?? "";
        }

        private void ClearShipToFields(bool sameAsBill, bool keepCheckbox = false)
        {
            if (ShipSameAsBillCheck == null || ShipToPartyCombo == null) return;
            // sameAsBill sets both the checkbox (unless keepCheckbox) and the enabled state below:
            // true locks the fields and false unlocks them.
            if (!keepCheckbox) ShipSameAsBillCheck.IsChecked = sameAsBill;
            ShipToPartyCombo.ItemsSource   = null;
            ShipToPartyCombo.SelectedValue = null;
            ShipToPartyCombo.Text          = string.Empty;
            ShipToPlaceText.Text           = string.Empty;
            ShipToGstinText.Text           = string.Empty;
            ShipToAddressText.Text         = string.Empty;
            if (ShipToFieldsGrid != null) ShipToFieldsGrid.IsEnabled  = !sameAsBill;
            ShipToAddressText.IsEnabled = !sameAsBill;
        }

        private void ApplyShipToPartySnapshot(Party party)
        {
            // Place uses the city name, or the party's Address when there is no city, trimmed. For
            // example, City null and Address " MG Road " give "MG Road".
            ShipToPlaceText.Text   = FirstNonEmpty(party.City?.Name, party.Address) ?? "";
            ShipToGstinText.Text   = party.GSTIN ?? "";
            ShipToAddressText.Text = FormatPartyAddress(party);
        }

        /// <summary>
        /// Joins the non-blank, trimmed address parts with ", ". For example, Line1 "12 Main St",
        /// Line2 null and City "Pune" with PinCode "411001" give "12 Main St, Pune, 411001".
        /// </summary>
        private static string FormatPartyAddress(Party party)
            => string.Join(", ", new[]
            {
                party.AddressLine1, party.AddressLine2, party.AddressLine3,
                party.Address, party.City?.Name, party.PinCode,
            }.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v!.Trim()));

        /// <summary>
        /// Returns the first value that is not blank, trimmed, or null when every value is null or
        /// whitespace.
        /// </summary>
        private static string? FirstNonEmpty(params string?[] values)
            => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

        // Resolves the PartyId to write to ShipToPartyId on the DTO.
        // Returns null in Retail mode, if SameAsBill, EnableBillToShipTo is off, or Bill party selected.
        private int? ResolveShipToPartyId(int billPartyId)
        {
            if (_isRetailMode || !StockBillingSettings.EnableBillToShipTo) return null;
            if (ShipSameAsBillCheck?.IsChecked != false) return null;
            var sel = ShipToPartyCombo.SelectedValue;
            // A Ship-To party equal to the Bill-To party is stored as null. With billPartyId 7, a
            // selection of 7 gives null and a selection of 9 gives 9.
            if (sel is int sid && sid > 0 && sid != billPartyId) return sid;
            return null;
        }

        private string? ResolveShipToName()
        {
            if (_isRetailMode || !StockBillingSettings.EnableBillToShipTo) return null;
            if (ShipSameAsBillCheck?.IsChecked != false) return null;
            // Reads the combo's Text, so the result is either the picked party's display name or
            // typed free text. Blank text gives null.
            return ShipToPartyCombo.Text.Trim() is { Length: > 0 } t ? t : null;
        }

        private string? ResolveShipToAddress()
        {
            if (_isRetailMode || !StockBillingSettings.EnableBillToShipTo) return null;
            if (ShipSameAsBillCheck?.IsChecked != false) return null;
            return ShipToAddressText.Text.Trim() is { Length: > 0 } t ? t : null;
        }

        private string? ResolveShipToGstin()
        {
            if (_isRetailMode || !StockBillingSettings.EnableBillToShipTo) return null;
            if (ShipSameAsBillCheck?.IsChecked != false) return null;
            // GSTIN is trimmed and uppercased with the invariant culture, so " 27abc " is saved as
            // "27ABC".
            return ShipToGstinText.Text.Trim() is { Length: > 0 } t ? t.ToUpperInvariant() : null;
        }

        private string? ResolveShipToPlace()
        {
            if (_isRetailMode || !StockBillingSettings.EnableBillToShipTo) return null;
            if (ShipSameAsBillCheck?.IsChecked != false) return null;
            return ShipToPlaceText.Text.Trim() is { Length: > 0 } t ? t : null;
        }


        private void ShowSalesmanHelp()
        {
            if (_isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = _helpThemeService;
                using var db = CreateSelectionContext();
                var selectionService = new MasterSelectionService(db, theme);
                var selectedSalesmanId = TransactionEntryMasterHelpHelper.ResolveComboMasterId(SalesmanCombo);
                // The picker lists only active salesmen, sorted by name, and preselects the
                // combo's current id.
                var selected = selectionService.ShowEntityHelp<Salesman>(
                    "Select Salesman",
                    q => q.Where(s => s.IsActive).OrderBy(s => s.Name),
                    TransactionEntryMasterHelpHelper.ResolveInitialSearchText(SalesmanCombo.Text, selectedSalesmanId),
                    selectedSalesmanId,
                    "Salesman",
                    null,
                    "Salesman",
                    null,
                    null,
                    null,
                    null);
                if (selected != null)
                {
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, selected.Id, selected.Name);
                    // After a pick, focus moves on through the header, with the visible-field list
                    // and the move to the items grid passed in as callbacks.
                    TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(SalesmanCombo, GetVisibleHeaderFields, MoveToItemsGrid);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Salesman selection failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { _isHelpWindowOpen = false; }
        }

        private void AddNewItemRow()
        {
            if (_itemViewModels == null) return;
            // Serial numbers are 1-based and follow the current count. DeleteCurrentRow renumbers
            // them after a removal.
            var newRow = new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode)
            {
                SerialNo = _itemViewModels.Count + 1
            };
            // Any property change on the row triggers a full totals recalculation, so edits to
            // quantity, rate, discount or product all reach the footer.
            newRow.PropertyChanged += (_, _) => RecalculateTotals();
            _itemViewModels.Add(newRow);
        }

        private void InsertNewRowAndOpenProductHelp()
        {
            AddNewItemRow();
            // Count - 1 is the row just appended. If the collection is null, AddNewItemRow added
            // nothing and the fallback index is 0.
            ShowProductHelpForRow((_itemViewModels?.Count ?? 1) - 1);
        }

        private void DeleteCurrentRow()
        {
            if (_itemViewModels == null || _itemViewModels.Count == 0) return;

            // Picks the row to delete in order: the helper's resolution from the last remembered
            // grid row (default -1), then the grid's selected index, then the last row.
            var idx = TransactionEntryFocusShortcuts.ResolveItemRowIndex(ItemsGrid, _lastItemsGridRowIndex, -1);
            if (idx < 0)
                idx = ItemsGrid.SelectedIndex;
            if (idx < 0 && _itemViewModels.Count > 0)
                idx = _itemViewModels.Count - 1;
            if (idx < 0 || idx >= _itemViewModels.Count) return;

            // The removal is followed by renumbering, a grid refresh and a recalculation, so
            // serials and totals no longer include the deleted row.
            _itemViewModels.RemoveAt(idx);
            UpdateSerialNumbers();
            SafeRefreshGrid();
            RecalculateTotals();

            if (_itemViewModels.Count == 0)
            {
                _lastItemsGridRowIndex = 0;
                TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, 0);
                return;
            }

            // Focus stays at the same position, clamped to the new end. Deleting index 4 of 5 rows
            // leaves 4 rows with focus on index 3.
            _lastItemsGridRowIndex = Math.Min(idx, _itemViewModels.Count - 1);
            TransactionEntryUiHelper.RestoreGridRowFocus(ItemsGrid, _lastItemsGridRowIndex);
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e) => DeleteCurrentRow();

        private void UpdateReturnDeductionDisplay(decimal returnDeduction, decimal creditAdjustment, decimal netPayable)
        {
            // The account-posting host is mounted into the footer border before the footer labels
            // are updated.
            if (_accountPostingHost != null)
                _accountPostingHost.EnsureMounted(FooterReservedBorder);

            // Net Payable appears when either a return deduction or a credit-note adjustment is
            // positive. For example, a return of 0 and a credit of 150 hide the return label, show
            // "150.00" as credit, and show Net Payable.
            var showReturns = returnDeduction > 0m || creditAdjustment > 0m;
            if (ReturnDeductionLabel != null)
                ReturnDeductionLabel.Visibility = returnDeduction > 0m ? Visibility.Visible : Visibility.Collapsed;
            if (ReturnDeductionText != null)
            {
                ReturnDeductionText.Visibility = returnDeduction > 0m ? Visibility.Visible : Visibility.Collapsed;
                ReturnDeductionText.Text = returnDeduction > 0m ? returnDeduction.ToString("N2") : string.Empty;
            }
            if (CreditNoteOsLabel != null)
                CreditNoteOsLabel.Visibility = creditAdjustment > 0m ? Visibility.Visible : Visibility.Collapsed;
            if (CreditNoteOsText != null)
            {
                CreditNoteOsText.Visibility = creditAdjustment > 0m ? Visibility.Visible : Visibility.Collapsed;
                CreditNoteOsText.Text = creditAdjustment > 0m ? creditAdjustment.ToString("N2") : string.Empty;
            }
            if (NetPayableLabel != null)
                NetPayableLabel.Visibility = showReturns ? Visibility.Visible : Visibility.Collapsed;
            if (NetPayableText != null)
            {
                NetPayableText.Visibility = showReturns ? Visibility.Visible : Visibility.Collapsed;
                NetPayableText.Text = showReturns ? netPayable.ToString("N0") : string.Empty;
            }
        }

        /// <summary>
        /// Copies the return flag and the source challan references from a saved line onto its row
        /// view model, so return lines stay tied to their source documents.
        /// </summary>
        private static void ApplyChallanSourceFields(SalesInvoiceItemViewModel vm, SalesInvoiceItemDto item)
        {
            vm.IsReturnLine = item.IsReturnLine;
            vm.SourceItemId = item.SourceItemId;
            vm.SourceDocumentId = item.SourceDocumentId;
            vm.SourceChallanNo = item.SourceChallanNo;
            vm.SourceChallanDate = item.SourceChallanDate;
        }

        private void RecalculateTotals()
        {
            // _suppressTotalsRecalc lets bulk updates skip the per-row recalculations that
            // PropertyChanged would otherwise trigger.
            if (_itemViewModels == null || _suppressTotalsRecalc) return;

            decimal lineGross = 0m;
            decimal totalItemDiscount = 0m;
            decimal salesLineGst = 0m;
            decimal returnLineValue = 0m;
            // Rows without a product are ignored. Return lines subtract their gross, discount and
            // GST from the sale totals and add taxable plus GST to the return value. For example,
            // a sale line with taxable 1000, discount 100 and GST 180 plus a return line with
            // taxable 200 and GST 36 give gross 900, GST 144 and a return of 236.
            foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
            {
                var taxableLine = item.TaxableAmount;
                var discLine = item.Discount;
                var grossLine = taxableLine + discLine;
                var gstLine = item.GSTAmount;
                if (item.IsReturnLine)
                {
                    returnLineValue += taxableLine + gstLine;
                    lineGross -= grossLine;
                    totalItemDiscount -= discLine;
                    salesLineGst -= gstLine;
                }
                else
                {
                    lineGross += grossLine;
                    totalItemDiscount += discLine;
                    salesLineGst += gstLine;
                }
            }

            var partySel = PartyCombo.SelectedValue as int?;
            // Uses the combo's selected party first, then the loaded invoice's PartyId, and 0 when
            // neither is set.
            var partyId = partySel ?? _salesInvoice?.PartyId ?? 0;

            bool isInterState;
            // With no party, the total is treated as local GST and the cache is reset, so the next
            // real party forces a lookup.
            if (partyId <= 0)
            {
                isInterState = false;
                _cachedInterStatePartyId = 0;
                _cachedIsInterState = false;
            }
            else if (partyId == _cachedInterStatePartyId)
            {
                isInterState = _cachedIsInterState;
            }
            else
            {
                using var db = Master();
                // Inter-state is decided from the party and the active firm's GSTIN and cached
                // against the party id.
                var firmGstin = App.Services.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
                isInterState = TransactionLevyFooterHelper.DetermineInterState(db, partyId, firmGstin);
                _cachedInterStatePartyId = partyId;
                _cachedIsInterState = isInterState;
            }

            var result = TransactionLevyFooterHelper.Recalculate(
                _footerCalculator,
                _levyLines,
                _levyTypes,
                lineGross,
                totalItemDiscount,
                salesLineGst,
                isInterState,
                LevyDocumentScope.Sales);

            // Component totals use two decimals, while the net totals below use N0, shown without
            // decimals.
            SubTotalText.Text = result.SubTotal.ToString("N2");
            TotalDiscountText.Text = result.TotalDiscount.ToString("N2");
            TaxableText.Text = result.TaxableAmount.ToString("N2");
            GstText.Text = result.TotalGst.ToString("N2");
            RoundOffText.Text = result.RoundingAmount.ToString("N2");
            NetTotalText.Text = result.NetTotal.ToString("N0");

            var creditAdjustmentTotal = _creditAdjustments.Sum(a => a.AdjustedAmount);
            // Credit adjustments reduce only the header and Net Payable figures, not NetTotal. For
            // example, a NetTotal of 1180 with 180 adjusted shows 1,000.
            var netPayable = result.NetTotal - creditAdjustmentTotal;
            HeaderNetTotalText.Text = netPayable.ToString("N0");
            UpdateReturnDeductionDisplay(returnLineValue, creditAdjustmentTotal, netPayable);

            var itemCount = _itemViewModels.Count(i => i.ProductId > 0);
            ItemCountText.Text = $"Items: {itemCount}";
            HeaderItemCountText.Text = itemCount.ToString();
            GstTypeText.Text = isInterState ? "Inter-State" : "Local";
            EnsureRetailPaymentPanel(false);

            // Keeps the last result and GST mode for the follow-up refreshes. The posting preview
            // returns early while _lastFooterResult is null.
            _lastFooterResult = result;
            _lastIsInterState = isInterState;

            // Heavier work is handed to _recalcHelper with the Dispatcher. The async refreshes are
            // started without awaiting them, so the recalculation returns at once.
            _recalcHelper.ScheduleHeavyFollowUp(Dispatcher, () =>
            {
                RefreshFooterSummary();
                _ = RefreshAccountPostingPreviewAsync();
                _ = RefreshBillSettlementsAsync();
            });
        }

        private async Task RefreshAccountPostingPreviewAsync()
        {
            if (_accountPostingHost == null || _lastFooterResult == null)
                return;

            // A saved document that has captured retail payments refreshes from the stored
            // document. If that throws, the code falls through to the unsaved preview path.
            if (_currentDocumentId > 0 && _capturedRetailPayments?.Count > 0)
            {
                try
                {
                    await _accountPostingHost.RefreshAsync(DocumentType.SalesInvoice, _currentDocumentId);
                    return;
                }
                catch { }
            }

            // The unsaved preview needs a selected party. Errors from either refresh are
            // swallowed, so a failed preview never interrupts editing.
            var partyId = (PartyCombo.SelectedValue as int?) ?? 0;
            if (partyId <= 0)
                return;

            try
            {
                await _accountPostingHost.RefreshSalesPreviewAsync(BuildPostingPreviewInvoice(partyId));
            }
            catch { }
        }
    }
}
