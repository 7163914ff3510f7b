/*
 * Fills the header, party, retail-patient and totals fields of a sales invoice entry control from
 * the loaded invoice, then keeps party-dependent state in step with the party combo. Party
 * selection feeds UpdatePartyInfoDisplay, which sets the party discounts and default rate type and
 * loads per-product party rates and the discount catalog. Line-level helpers read that shared
 * state to price and discount item rows. Retail mode instead defaults to a cash party and a
 * default doctor, keeps the party combo locked, and skips party product rates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using MsWindow = System.Windows.Window;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Embedded Sales Invoice Entry.
    /// </summary>
    public partial class SalesInvoiceEditControl : UserControl, ObtaVex.Services.Interfaces.ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        private void BindInvoiceToControls()
        {
            // A null invoice is replaced by a fresh one, so a new entry binds from that object's
            // default values.
            var invoice = _salesInvoice ?? new SalesInvoice();

            // Edit mode shows the stored number; a new entry has a number generated instead.
            if (_isEditMode)
                InvoiceNoText.Text = invoice.InvoiceNo;
            else
                GenerateInvoiceNumber();

            // A stored date is kept only in edit mode and only when it is set; otherwise the
            // default is today, capped at 31 March of the active financial year's EndYear.
            if (_isEditMode && invoice.InvoiceDate != default)
                InvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate);
            else
            {
                var today = System.DateTime.Today;
                var activeFyInfo = GetActiveYearInfo();
                var fyEnd = activeFyInfo != null
                    ? new System.DateTime(activeFyInfo.EndYear, 3, 31)
                    : today;
                // If today is beyond FY end, use FY end as default
                InvoiceDateText.Text = DateEntryService.ToDisplayString(today <= fyEnd ? today : fyEnd);
            }
            DueDateText.Text = DateEntryService.ToDisplayString(invoice.DueDate);

            BillTypeCombo.ItemsSource = Enum.GetValues(typeof(BillType));
            BillTypeCombo.SelectedItem = invoice.BillType;

            // These ids are kept in fields; the screen only shows names, so the ids must be copied
            // here to survive a save.
            _selectedRetailPatientId = invoice.RetailPatientId;
            _selectedRetailDoctorId = invoice.RetailDoctorId;

            // Party — only load if party was stored on the voucher
            if (invoice.PartyId > 0)
            {
                // Only Id and Name are read and no entity is tracked, which is all the combo
                // selection needs.
                using var masterDb = Master();
                var party = masterDb.Parties.AsNoTracking()
                    .Where(p => p.Id == invoice.PartyId)
                    .Select(p => new { p.Id, p.Name }).FirstOrDefault();
                if (party != null) { TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name); }
            }
            else
            {
                // With no stored party, the combo is fully cleared before a retail entry may fill
                // in the cash party.
                PartyCombo.ItemsSource = null;
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
                if (_isRetailMode)
                    ApplyDefaultRetailCashParty();
            }

            if (invoice.SalesmanId > 0)
            {
                using var masterDb = Master();
                var salesman = masterDb.Salesmen.AsNoTracking()
                    .Where(s => s.Id == invoice.SalesmanId)
                    .Select(s => new { s.Id, s.Name }).FirstOrDefault();
                if (salesman != null) { TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, salesman.Id, salesman.Name); }
            }
            else
            {
                SalesmanCombo.ItemsSource = null;
                SalesmanCombo.SelectedValue = null;
                SalesmanCombo.Text = string.Empty;
            }

            DispatchThroughCombo.Text = invoice.DispatchThrough ?? "";
            ChallanNoText.Text = invoice.ChallanNo ?? "";
            ChallanDateText.Text = DateEntryService.ToDisplayString(invoice.ChallanDate);
            OrderNoText.Text = invoice.OrderNo ?? "";
            OrderDateText.Text = DateEntryService.ToDisplayString(invoice.OrderDate);
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, invoice.DocumentSeriesId, _isEditMode);
            // A new entry with no matched series falls back to the first series in the list; edit
            // mode keeps whatever ApplySeriesSelection chose.
            if (!_isEditMode && SeriesCombo.SelectedValue == null && SeriesCombo.ItemsSource is System.Collections.IList seriesList && seriesList.Count > 0)
                SeriesCombo.SelectedItem = seriesList[0];
            RemarksText.Text = invoice.Remarks ?? "";
            // Special sale is never checked in retail mode, even if the stored invoice has it set.
            SpecialSaleCheck.IsChecked = invoice.IsSpecialSale && !_isRetailMode;
            // The flag is raised while the patient boxes are filled and lowered in finally, so it
            // is cleared even if an assignment throws; code checking it can tell this load apart
            // from typing.
            _loadingRetailPatientFields = true;
            try
            {
                PatientCodeText.Text = invoice.PatientCode ?? "";
                PatientNameText.Text = invoice.PatientName ?? "";
                PatientMobileText.Text = invoice.PatientMobile ?? "";
                PatientEmailText.Text = invoice.PatientEmail ?? "";
                PatientPlaceText.Text = invoice.PatientPlace ?? "";
            }
            finally
            {
                _loadingRetailPatientFields = false;
            }
            DoctorNameText.Text = invoice.DoctorName ?? "";
            LoadShipToFields(invoice);
            RetailBillTypeText.Text = invoice.BillType.ToString();
            // The default doctor is only applied to a new retail invoice whose doctor name is
            // still empty after binding.
            if (_isRetailMode && !_isEditMode && string.IsNullOrWhiteSpace(DoctorNameText.Text))
                ApplyDefaultRetailDoctor();

            // Totals
            SubTotalText.Text = invoice.SubTotal.ToString("N2");
            TotalDiscountText.Text = invoice.Discount.ToString("N2");
            TaxableText.Text = invoice.SubTotal.ToString("N2");
            GstText.Text = invoice.GSTAmount.ToString("N2");
            NetTotalText.Text = invoice.NetTotal.ToString("N0");
            // The header shows "0" rather than a formatted value when the net total is zero or
            // negative.
            HeaderNetTotalText.Text = invoice.NetTotal > 0 ? invoice.NetTotal.ToString("N0") : "0";

            // Runs last so party discounts, rate type and product rates match the party chosen
            // above.
            UpdatePartyInfoDisplay();
        }

        private void SetInitialFocus()
        {
            TransactionEntryInitialFocusHelper.FocusHeader(this, GetVisibleHeaderFields, TryShowSeriesHelpForInitialFocus);
        }

        /// <summary>
        /// Returns true only when series help was opened: never in edit mode, and only when more
        /// than one series exists, since a single series needs no choice.
        /// </summary>
        private bool TryShowSeriesHelpForInitialFocus()
        {
            if (_isEditMode)
                return false;
            if (!(SeriesCombo.ItemsSource is System.Collections.IList seriesList) || seriesList.Count <= 1)
                return false;
            ShowSeriesHelp();
            return true;
        }

        /// <summary>
        /// Credit is checked only for new entries with a real party id and when no earlier check is
        /// mid-reset.
        /// </summary>
        private async Task ValidatePartyCreditOnSelectionAsync(int partyId)
        {
            if (_suppressPartyCreditCheck || _isEditMode || partyId <= 0)
                return;

            var allowed = await PartyCreditControlService.ValidatePartySelectionAsync(
                _databaseManager, _accountingEngine, partyId, isSalesEntry: true);

            if (allowed)
                return;

            // Clearing the combo can raise selection events that call back into this method; the
            // flag makes any nested call return at once.
            _suppressPartyCreditCheck = true;
            try
            {
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
                // UpdatePartyInfoDisplay sees no party and resets info, rates and discounts; the
                // lines after it repeat the clearing and then return focus to the party combo.
                UpdatePartyInfoDisplay();
                PartyInfoText.Text = string.Empty;
                PartyBalanceText.Text = string.Empty;
                _partyDiscount1 = 0;
                _partyDiscount2 = 0;
                PartyCombo.Focus();
            }
            finally
            {
                _suppressPartyCreditCheck = false;
            }
        }

        private void UpdatePartyInfoDisplay()
        {
            // Show address | GST | DL + balance on one line
            try
            {
                // No selection or a non-positive id resets every party-dependent value, with the
                // rate type falling back to the system setting.
                if (PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDiscount1 = 0;
                    _partyDiscount2 = 0;
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                using var masterDb = Master();
                // City is included because its name is part of the info line.
                var party = masterDb.Parties.AsNoTracking().Include(p => p.City).FirstOrDefault(p => p.Id == partyId);
                if (party == null)
                {
                    PartyInfoText.Text = "";
                    PartyBalanceText.Text = "";
                    _partyDefaultRateType = ResolveSystemDefaultRateType();
                    ClearPartyProductRates();
                    GstTypeText.Text = "—";
                    return;
                }

                var parts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(party.AddressLine1))
                    parts.Add(party.AddressLine1);
                if (party.City != null)
                    parts.Add(party.City.Name);
                if (!string.IsNullOrWhiteSpace(party.GSTIN))
                    parts.Add("GSTIN: " + party.GSTIN);
                if (!string.IsNullOrWhiteSpace(party.DrugLicenseNumber))
                    parts.Add("DL: " + party.DrugLicenseNumber);

                var balance = "Bal: " + MasterDisplayFormatService.FormatLedgerBalance(party.ClosingBalance);
                // Example: with only a city and GSTIN the text reads "City | GSTIN: … | Bal: …";
                // with none of the four parts it is just "Bal: …".
                PartyInfoText.Text = parts.Count > 0 ? string.Join(" | ", parts) + " | " + balance : balance;
                PartyBalanceText.Text = string.Empty;

                _partyDiscount1 = party.Discount1;
                _partyDiscount2 = party.Discount2;
                _partyDefaultRateType = party.DefaultRateType;
                LoadPartyProductRates(party.Id);
            }
            catch
            {
                PartyInfoText.Text = "";
                PartyBalanceText.Text = "";
                _partyDiscount1 = 0;
                _partyDiscount2 = 0;
                _partyDefaultRateType = ResolveSystemDefaultRateType();
                ClearPartyProductRates();
            }
        }

        /// <summary>
        /// If the settings service cannot be resolved or the setting cannot be read, SaleRate1 is
        /// used.
        /// </summary>
        private RateType ResolveSystemDefaultRateType()
        {
            try
            {
                var settings = global::ObtaVex.App.Services.GetRequiredService<global::ObtaVex.Services.Interfaces.ISettingsService>();
                return PartySalesRateResolver.ParseOrDefault(settings.DefaultRateType);
            }
            catch
            {
                return RateType.SaleRate1;
            }
        }

        /// <summary>
        /// Returns 0 when either id is missing or the history lookup throws, so callers treat 0 as
        /// no previous rate.
        /// </summary>
        private decimal ResolvePartyProductLastRate(int productId)
        {
            if (productId <= 0 || PartyCombo.SelectedValue is not int partyId || partyId <= 0)
                return 0;
            try
            {
                var history = global::ObtaVex.App.Services
                    .GetRequiredService<global::ObtaVex.Services.Interfaces.ICrossYearHistoryService>();
                return history.GetPartyProductLastRate(partyId, productId, 5);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A new empty dictionary is assigned rather than clearing the existing one.
        /// </summary>
        private void ClearPartyProductRates()
        {
            _partyProductRates = new System.Collections.Generic.Dictionary<int, decimal>();
            _discountCatalog.Clear();
        }

        private void LoadPartyProductRates(int partyId)
        {
            // Retail mode never uses party product rates, so the store is emptied there.
            if (_isRetailMode || partyId <= 0)
            {
                ClearPartyProductRates();
                return;
            }

            try
            {
                using var masterDb = Master();
                _partyProductRates = PartyProductSaleRateStore.LoadRates(masterDb, partyId);
                _discountCatalog.LoadParty(masterDb, partyId);
            }
            catch
            {
                ClearPartyProductRates();
            }
        }

        /// <summary>
        /// 0 means the party has no specific rate for this product.
        /// </summary>
        private decimal PartyProductPrimaryRate(int productId)
        {
            if (productId <= 0 || !_partyProductRates.TryGetValue(productId, out var rate))
                return 0;
            return rate;
        }

        private void ApplyWholesaleRates(SalesInvoiceItemViewModel item, Product? product, StockBatch? batch)
        {
            // The party's product rate, the party's default rate type, the product, the batch and
            // the line's conversion factor are combined into one resolved pair of billed rate and
            // standard rate.
            var resolved = PartySalesRateResolver.ResolveWholesaleLine(
                PartyProductPrimaryRate(item.ProductId),
                _partyDefaultRateType,
                product,
                batch,
                item.ConversionFactor);

            // A resolved billed rate of 0 leaves the line's current rate unchanged, while the
            // standard rate is always overwritten.
            if (resolved.BilledRate > 0)
                item.Rate = resolved.BilledRate;
            item.SaleRate1 = resolved.StandardPtr;
            item.SetStandardPtr(resolved.StandardPtr);
            // Called after every rate field is assigned so it sees the final values.
            item.AcceptSystemRate();
        }

        /// <summary>
        /// Skips retail mode and blank lines; the catalog lookup uses the product snapshot when
        /// present and otherwise goes by product id.
        /// </summary>
        private void ApplyWholesaleDiscount(SalesInvoiceItemViewModel item, Product? product)
        {
            if (_isRetailMode || item.ProductId <= 0)
                return;

            using var masterDb = Master();
            var pair = product != null
                ? _discountCatalog.ForProduct(masterDb, product, _partyDiscount1, _partyDiscount2)
                : _discountCatalog.ForProductId(masterDb, item.ProductId, _partyDiscount1, _partyDiscount2);

            item.Discount1 = pair.Disc1;
            item.Discount2 = pair.Disc2;
            // NoDiscount zeroes discounts 3 and 4 here, while discounts 1 and 2 take whatever the
            // catalog returned for the pair.
            if (item.NoDiscount)
            {
                item.Discount3 = 0;
                item.Discount4 = 0;
            }

            item.AcceptSystemDiscount();
        }

        private void ApplyPartyDefaultBillType(int partyId)
        {
            using var masterDb = Master();
            var party = masterDb.Parties.AsNoTracking().FirstOrDefault(p => p.Id == partyId);
            if (party != null)
            {
                // In retail mode the cash party always gets Cash; every other party gets its own
                // default bill type. An unknown party id leaves the combo as it was.
                var billType = _isRetailMode && partyId == _cashPartyId
                    ? BillType.Cash
                    : party.DefaultBillType;
                BillTypeCombo.SelectedItem = billType;
                RetailBillTypeText.Text = billType.ToString();
            }
        }

        private void ApplyDefaultRetailCashParty()
        {
            // Does nothing when no cash party can be found by either lookup.
            ResolveRetailCashPartyId();
            if (_cashPartyId <= 0)
                return;

            using var masterDb = Master();
            var cash = masterDb.Parties.AsNoTracking()
                .Where(p => p.Id == _cashPartyId)
                .Select(p => new { p.Id, p.Name })
                .FirstOrDefault();
            if (cash == null)
                return;

            TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, cash.Id, cash.Name);
            BillTypeCombo.SelectedItem = BillType.Cash;
            RetailBillTypeText.Text = BillType.Cash.ToString();
        }

        /// <summary>
        /// A positive cached id short-circuits; a cached 0 is looked up again on each call.
        /// </summary>
        private void ResolveRetailCashPartyId()
        {
            if (_cashPartyId > 0)
                return;

            try
            {
                var ledgers = global::ObtaVex.App.Services.GetRequiredService<global::ObtaVex.Services.ISystemLedgerAccountService>();
                _cashPartyId = ledgers.GetPartyId(global::ObtaVex.Models.Enums.SystemLedgerRole.CashAccount);
            }
            catch
            {
                _cashPartyId = 0;
            }

            // Fallback: the first active system account whose lower-cased name contains "cash";
            // FirstOrDefault yields 0 if there is none.
            if (_cashPartyId <= 0)
            {
                using var masterDb = Master();
                _cashPartyId = masterDb.Parties.AsNoTracking()
                    .Where(p => p.IsActive && p.IsSystemAccount && p.Name.ToLower().Contains("cash"))
                    .Select(p => p.Id)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Needs a positive configured doctor id, and the doctor must still be active, or nothing
        /// is applied.
        /// </summary>
        private void ApplyDefaultRetailDoctor()
        {
            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.DefaultRetailDoctorId.HasValue || settings.DefaultRetailDoctorId.Value <= 0)
                return;

            using var masterDb = Master();
            var doctor = masterDb.RetailDoctors.AsNoTracking()
                .FirstOrDefault(d => d.Id == settings.DefaultRetailDoctorId.Value && d.IsActive);
            if (doctor != null)
                ApplyRetailDoctor(doctor);
        }

        /// <summary>
        /// The combo becomes read-only and drops out of tab order but stays clickable and
        /// focusable.
        /// </summary>
        private void LockRetailPartySelection()
        {
            _retailPartyUnlocked = false;
            PartyCombo.IsReadOnly = true;
            PartyCombo.IsTabStop = false;
            PartyCombo.IsHitTestVisible = true;
            PartyCombo.Focusable = true;
        }

        /// <summary>
        /// Only retail mode can unlock; unlocking makes the combo editable, focuses it and opens
        /// party help at once.
        /// </summary>
        private void UnlockRetailPartySelection()
        {
            if (!_isRetailMode)
                return;
            _retailPartyUnlocked = true;
            PartyCombo.IsReadOnly = false;
            PartyCombo.IsTabStop = false;
            PartyCombo.IsHitTestVisible = true;
            PartyCombo.Focusable = true;
            PartyCombo.Focus();
            ShowPartyHelp();
        }

        private static void SetHeaderFieldVisible(TextBlock label, FrameworkElement field, bool visible)
        {
            // Collapsed, rather than Hidden, also frees the label's and field's layout space.
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = visibility;
            field.Visibility = visibility;
        }

        private void ApplyPartyDiscountsToLines()
        {
            if (_itemViewModels == null)
                return;

            // Rows without a product are skipped.
            foreach (var line in _itemViewModels.Where(i => i.ProductId > 0))
            {
                if (_isRetailMode)
                {
                    // Retail lines take the party percents through ProductDiscountPolicy;
                    // wholesale lines go through the discount catalog.
                    var (d1, d2) = ProductDiscountPolicy.ResolvePartyPercents(line.NoDiscount, _partyDiscount1, _partyDiscount2);
                    line.Discount1 = d1;
                    line.Discount2 = d2;
                }
                else
                {
                    ApplyWholesaleDiscount(line, line.ProductSnapshot);
                }
                if (line.NoDiscount)
                {
                    line.Discount3 = 0;
                    line.Discount4 = 0;
                }
            }

            // Totals are recalculated once after every line is updated, not per line.
            RecalculateTotals();
        }

        private void RefreshFooterSummary()
        {
            SalesInvoiceItemViewModel? focused = null;
            // A line summary is shown only while the grid has keyboard focus; the current cell's
            // row is preferred over the selected row, and rows without a product fall back to the
            // bill summary.
            if (ItemsGrid.IsKeyboardFocusWithin)
            {
                if (ItemsGrid.CurrentCell.Item is SalesInvoiceItemViewModel cur && cur.ProductId > 0)
                    focused = cur;
                else if (ItemsGrid.SelectedItem is SalesInvoiceItemViewModel sel && sel.ProductId > 0)
                    focused = sel;
            }

            if (focused != null)
                ApplyLineFooterSummary(focused);
            else
                ApplyBillFooterSummary();
        }
    }
}
