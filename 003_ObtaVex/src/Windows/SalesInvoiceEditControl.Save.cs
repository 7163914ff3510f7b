/*
 * Validates the bill on screen and writes it through the transaction engine, either creating a new
 * invoice or updating the one already open. ExecuteSaveAsync runs its checks in a fixed order:
 * date, party, lines, batches, minus quantity and expiry. It returns false at the first failure.
 * In retail mode it then saves the doctor and patient and re-syncs unit conversions, and only then
 * recalculates totals and checks payments and credit. For a new wholesale bill it asks whether
 * manually changed rates and discounts should become stored defaults, and writes them in their own
 * transaction before the bill is saved. A failure to store those defaults is reported but does not
 * stop the bill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing;
using ObtaVex.Printing.Contracts;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// True means the invoice was saved. False means it was not, though a retail doctor or
        /// patient, or party rates and discounts, may already have been stored by then. Exceptions
        /// from the engine save itself are not caught here.
        /// </summary>
        private async Task<bool> ExecuteSaveAsync()
        {
            // The bill date must sit inside the active account year.
            if (!TransactionEntryUiHelper.TryValidateInvoiceDate(InvoiceDateText, (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()), out var invoiceDate, "Invoice Date"))
                return false;
            // The party is required before any line checks, because the credit check and the
            // stored defaults below are keyed by its id.
            if (PartyCombo.SelectedValue == null)
            {
                MessageBox.Show("Select a party.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                PartyCombo.Focus();
                return false;
            }

            // The cast is safe only because the null case returned above; the combo's value is
            // expected to be the party's integer id.
            var partyId = (int)PartyCombo.SelectedValue;

            // If no settings service is registered, minus quantities are treated as allowed.
            var allowMinusSales = App.Services.GetService<ISettingsService>()?.AllowMinusQtyOnSales ?? true;
            // A line counts only if it has a product and a non-zero Qty or FreeQty. For example,
            // Qty 0 with FreeQty 2 is kept, while a blank row with ProductId 0 is dropped.
            var validItems = _itemViewModels?
                .Where(i => i.ProductId > 0 && (i.Qty != 0 || i.FreeQty != 0))
                .ToList();

            // This pattern rejects both a null item collection and an empty filtered list.
            if (validItems is not { Count: > 0 })
            {
                MessageBox.Show("Add at least one item.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            var batchError = TransactionEntryBatchHelper.GetFirstMissingOrUnknownBatchError(
                _databaseManager,
                validItems.Select(i => (i.ProductName, i.ProductId, i.BatchNo)));
            if (batchError != null)
            {
                // The dialog title changes to "Invalid Batch" when the helper's message reports a
                // batch that does not exist, and is "Validation" otherwise.
                MessageBox.Show(
                    batchError,
                    batchError.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ? "Invalid Batch" : "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // This applies only when the setting is off. A single line with Qty -1 or FreeQty -1
            // then blocks the whole save.
            if (!allowMinusSales
                && validItems.Any(i => i.Qty < 0 || i.FreeQty < 0))
            {
                MessageBox.Show(
                    "Minus Qty on sales is not allowed. Enable it under File → Settings → Billing (Allow minus Qty on Sales / Retail Sale lines), or use Retail Sale Return / Sales Return.",
                    "Validation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Never save a sale with a past expiry date.
            var expiryError = ExpiryDateService.GetFirstExpiredSalesBillingError(
                validItems.Select(i => (i.ProductName, i.BatchNo, (DateTime?)i.ExpiryDate)), invoiceDate);
            // The expiry check compares each line against the validated invoice date, not against
            // today.
            if (expiryError != null)
            {
                MessageBox.Show(expiryError, "Expired Item", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The doctor is saved first so that its id can be passed on to the patient save.
            // Saving an empty doctor name can return null, which clears the stored doctor id.
            if (_isRetailMode)
            {
                try
                {
                    var retailSettings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
                    var doctor = _retailMasterService.SaveDoctor(_selectedRetailDoctorId, DoctorNameText.Text);
                    _selectedRetailDoctorId = doctor?.Id;
                    if (doctor != null)
                        DoctorNameText.Text = doctor.Name;
                    var patient = _retailMasterService.SavePatient(
                        _selectedRetailPatientId,
                        PatientCodeText.Text,
                        PatientNameText.Text,
                        PatientMobileText.Text,
                        PatientPlaceText.Text,
                        _selectedRetailDoctorId,
                        retailSettings.RetailPatientCodeAuto,
                        PatientEmailText.Text);
                    // The saved patient's id and code are kept on the control and passed back on
                    // the next save. This matters when the code was generated automatically under
                    // RetailPatientCodeAuto.
                    _selectedRetailPatientId = patient.Id;
                    PatientCodeText.Text = patient.Code;
                    PatientEmailText.Text = patient.Email ?? string.Empty;
                }
                catch (InvalidOperationException ex)
                {
                    // Only InvalidOperationException from the retail master service is turned into
                    // a message. Any other exception propagates out of the save.
                    MessageBox.Show(ex.Message, "Retail Patient", MessageBoxButton.OK, MessageBoxImage.Warning);
                    PatientNameText.Focus();
                    return false;
                }
            }

            if (_isRetailMode)
            {
                // All products on the bill are loaded in one no-tracking query keyed by id, so the
                // loop below never needs a query per line.
                var retailProductIds = validItems.Select(i => i.ProductId).Distinct().ToList();
                Dictionary<int, Product> retailCatalog;
                using (var master = Master())
                {
                    retailCatalog = master.Products.AsNoTracking()
                        .Where(p => retailProductIds.Contains(p.Id))
                        .ToDictionary(p => p.Id);
                }

                // Totals recalculation is suppressed while each line re-syncs its conversion, and
                // the flag is reset in finally. Totals are then recalculated once, after the loop.
                _suppressTotalsRecalc = true;
                try
                {
                    foreach (var item in validItems)
                    {
                        // A product missing from the catalog query falls back to the line's own
                        // master data instead of failing the save. A line whose unit differs from
                        // the retail default keeps it, as its rate is per that unit.
                        if (retailCatalog.TryGetValue(item.ProductId, out var product))
                        {
                            // A line is re-synced from the catalog only when its conversion factor
                            // equals the product's retail default factor. A line on another unit
                            // keeps its own factor.
                            if (ProductUnitConversionService.FactorsEqual(
                                    ProductUnitConversionService.GetRetailDefaultOption(product).ToPrimaryFactor,
                                    item.ConversionFactor))
                                item.SyncRetailConversionFromProduct(product, true);
                        }
                        else
                            item.SyncRetailConversionFromMaster(true);
                    }
                }
                finally
                {
                    _suppressTotalsRecalc = false;
                }
            }

            // Totals are recalculated after the retail sync so that NetTotalText reflects the
            // final conversions before payments and credit are checked.
            RecalculateTotals();

            // An unparseable net total is treated as 0 for the payment capture and the credit
            // check.
            var netAmount = decimal.TryParse(NetTotalText.Text, out var net) ? net : 0m;
            if (!TryCaptureRetailPaymentsBeforeSave(netAmount, out _))
                return false;

            if (!TryValidateRetailPayments(out var retailPaymentError))
            {
                MessageBox.Show(retailPaymentError ?? "Invalid payment allocation.", "Payment", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // Retail bills for the Cash Party skip the credit-limit check.
            var isCashPartyBill = _isRetailMode && partyId == _cashPartyId;
            // The credit check is awaited only for non-cash bills, and the save stops only when it
            // yields false.
            if (!isCashPartyBill
                && await PartyCreditControlService.ValidateBeforeSaveAsync(
                    _databaseManager,
                    _accountingEngine,
                    partyId,
                    netAmount,
                    isSalesEntry: true) is false)
            {
                return false;
            }

            // Rate and discount defaults are only offered for a new wholesale bill.
            var partyRateOffers = !_isRetailMode && _currentDocumentId <= 0
                ? ConfirmPartyRateOffers(validItems)
                : new List<PartySalesRateResolver.PartyRateSaveOffer>();
            // Once the rates are stored, every line of an offered product accepts the system rate,
            // since the offer is per product rather than per line.
            if (partyRateOffers.Count > 0 && StorePartyRates(partyId, partyRateOffers))
            {
                foreach (var item in validItems)
                    if (partyRateOffers.Any(offer => offer.ProductId == item.ProductId))
                        item.AcceptSystemRate();
            }

            var discountChoices = !_isRetailMode && _currentDocumentId <= 0
                ? ConfirmDiscountChoices(validItems)
                : new List<PartyDiscountChoiceRow>();
            // Only products whose choice is not DontStore accept the system discount, and only
            // after the store succeeded.
            if (discountChoices.Count > 0 && StoreDiscountChoices(partyId, discountChoices))
            {
                foreach (var item in validItems)
                    if (discountChoices.Any(choice =>
                        choice.ProductId == item.ProductId && choice.Choice != PartyDiscountSaveChoice.DontStore))
                    {
                        item.AcceptSystemDiscount();
                    }
            }

            // The DTO is built after the rate and discount acceptance above, so it carries the
            // lines' updated state.
            var dto = BuildSalesInvoiceDto(invoiceDate, partyId, validItems);

            SalesInvoice saved;
            // The previous override cursor is captured so it can be restored in finally even if
            // the engine call throws.
            var previousCursor = Mouse.OverrideCursor;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;

                if (_currentDocumentId > 0)
                {
                    dto.Id = _currentDocumentId;
                    // An edited number is kept unless it is blank or the "(Auto)" placeholder.
                    // Otherwise the loaded invoice's number is used, falling back to the trimmed
                    // box text if no invoice is loaded.
                    dto.InvoiceNo = !string.IsNullOrWhiteSpace(InvoiceNoText.Text) && InvoiceNoText.Text != "(Auto)"
                        ? InvoiceNoText.Text.Trim()
                        : _salesInvoice?.InvoiceNo ?? InvoiceNoText.Text.Trim();
                    saved = await _transactionEngine.UpdateSalesInvoice(dto);
                }
                else
                {
                    saved = await _transactionEngine.SaveSalesInvoice(dto);
                    // A new invoice's number comes from the engine, so it replaces the placeholder
                    // in the box.
                    InvoiceNoText.Text = saved.InvoiceNo;
                }
            }
            finally
            {
                Mouse.OverrideCursor = previousCursor;
            }

            // Recording the saved id sends a second save of the same bill through the update
            // branch instead of creating a duplicate invoice.
            _currentDocumentId = saved.Id;
            _isEditMode = saved.Id > 0;

            if (saved.Id > 0)
            {
                try
                {
                    // The posting refresh runs only for a saved id. Any failure is swallowed so
                    // that the method still returns true.
                    await _accountPostingHost!.RefreshAsync(DocumentType.SalesInvoice, saved.Id);
                }
                catch
                {
                    // Accounting diagnostics must never make a saved bill look unsaved.
                }
            }

            return true;
        }

        /// <summary>
        /// Asks whether manually changed sale rates should be kept as the party's special
        /// rates. Returns only the product/rate pairs that are to be stored.
        /// </summary>
        private List<PartySalesRateResolver.PartyRateSaveOffer> ConfirmPartyRateOffers(
            List<SalesInvoiceItemViewModel> items)
        {
            try
            {
                // Pending grid edits are committed first, so that a rate still being typed reaches
                // the view models before HasManualRateChange and Rate are read. Commit failures
                // are ignored.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
            }

            // Only non-return lines with a manual rate change are offered. The pack is appended to
            // the name for display, for example "Amox (10s)". The plan separates products with a
            // single rate into Offers from products that carry several rates into
            // ConflictingProducts.
            var plan = PartySalesRateResolver.PlanPartyRateSaves(items
                .Where(item => item.ProductId > 0 && !item.IsReturnLine && item.HasManualRateChange)
                .Select(item =>
                {
                    var display = string.IsNullOrWhiteSpace(item.Pack)
                        ? item.ProductName
                        : $"{item.ProductName} ({item.Pack})";
                    return new PartySalesRateResolver.ManualWholesaleRate(
                        item.ProductId, display, item.Rate, item.ConversionFactor);
                })
                .ToList());

            // With no offers, conflicting products are only reported, and the method returns
            // nothing to store.
            if (plan.Offers.Count == 0)
            {
                if (plan.ConflictingProducts.Count > 0)
                {
                    MessageBox.Show(
                        "These products are on this bill at more than one rate, so no party special rate was saved:\n\n"
                        + string.Join("\n", plan.ConflictingProducts),
                        "Party special rate",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                return new List<PartySalesRateResolver.PartyRateSaveOffer>();
            }

            var list = string.Join("\n", plan.Offers.Select(offer =>
                $"{offer.ProductName}    {RateDecimalPolicy.Format(offer.PrimaryRate)}"));
            // The conflicting products are listed in the prompt so the user knows why they are
            // missing from the offer.
            var note = plan.ConflictingProducts.Count == 0
                ? string.Empty
                : "\n\nNot included, because this bill has more than one rate: "
                  + string.Join(", ", plan.ConflictingProducts) + ".";
            // The default button is No, so pressing Enter stores nothing. Only Yes returns the
            // full offer list; there is no per-product selection.
            var answer = MessageBox.Show(
                Window.GetWindow(this),
                "Party special, or don't store?\n\n" + list + "\n\n"
                + "Yes = party special. No = don't store." + note,
                "Party special rate",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            return answer == MessageBoxResult.Yes
                ? plan.Offers.ToList()
                : new List<PartySalesRateResolver.PartyRateSaveOffer>();
        }

        /// <summary>
        /// The rates are written in a single master transaction, using an item-rate snapshot that
        /// reads both the master and year contexts. False means nothing was committed, and the bill
        /// save continues.
        /// </summary>
        private bool StorePartyRates(
            int partyId,
            IReadOnlyList<PartySalesRateResolver.PartyRateSaveOffer> offers)
        {
            try
            {
                using var master = Master();
                using var year = Year();
                using var transaction = master.Database.BeginTransaction();

                var itemRates = PartyItemRateSnapshot.Capture(
                    master, year, offers.Select(offer => offer.ProductId));
                PartyProductSaleRateStore.Upsert(
                    master,
                    partyId,
                    offers.Select(offer => new PartyProductSaleRateStore.PartyProductSaleRateUpdate(
                        offer.ProductId, offer.PrimaryRate)).ToList(),
                    itemRates);

                master.SaveChanges();
                transaction.Commit();

                // The in-memory party rate cache is updated only after the commit, so a failed
                // store leaves it unchanged.
                foreach (var offer in offers)
                    _partyProductRates[offer.ProductId] = offer.PrimaryRate;

                return true;
            }
            catch (Exception ex)
            {
                // The exception message is shown inside a warning that makes clear the bill will
                // still be saved.
                MessageBox.Show(
                    "The party special rate was not saved. The bill will still be saved.\n\n"
                    + ex.Message,
                    "Party special rate",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// Lets the biller keep a changed discount as an item, party or party-item default.
        /// Lines are grouped by product; a product whose lines disagree on the discount is
        /// left out.
        /// </summary>
        private List<PartyDiscountChoiceRow> ConfirmDiscountChoices(
            List<SalesInvoiceItemViewModel> items)
        {
            try
            {
                // The pending cell and row edits are committed so that the discounts being typed
                // are read from the view models.
                ItemsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                ItemsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch
            {
            }

            var choices = new List<PartyDiscountChoiceRow>();
            foreach (var group in items
                .Where(item => item.ProductId > 0 && !item.IsReturnLine && item.HasManualDiscountChange)
                .GroupBy(item => item.ProductId))
            {
                // Discounts are rounded to 2 places before comparing. For example, 5.001 and 5.004
                // both become 5.00 and count as one value, while 5.00 and 5.10 are two values, so
                // that product is skipped.
                var discounts = group
                    .Select(item => (Disc1: decimal.Round(item.Discount1, 2), Disc2: decimal.Round(item.Discount2, 2)))
                    .Distinct()
                    .ToList();
                if (discounts.Count != 1)
                    continue;

                // Every line in the group shares the same rounded discount, so the first line
                // supplies the display name.
                var item = group.First();
                var display = string.IsNullOrWhiteSpace(item.Pack)
                    ? item.ProductName
                    : $"{item.ProductName} ({item.Pack})";
                choices.Add(new PartyDiscountChoiceRow
                {
                    ProductId = item.ProductId,
                    ProductName = display,
                    Disc1 = discounts[0].Disc1,
                    Disc2 = discounts[0].Disc2
                });
            }

            if (choices.Count == 0)
                return new List<PartyDiscountChoiceRow>();

            var window = new PartyDiscountChoiceWindow(choices)
            {
                Owner = Window.GetWindow(this)
            };
            // Cancelling or closing the dialog stores nothing.
            if (window.ShowDialog() != true)
                return new List<PartyDiscountChoiceRow>();

            // Rows the user set to DontStore are filtered out, so the caller only ever sees
            // choices that need writing.
            return window.Rows.Where(row => row.Choice != PartyDiscountSaveChoice.DontStore).ToList();
        }

        private bool StoreDiscountChoices(
            int partyId, IReadOnlyList<PartyDiscountChoiceRow> choices)
        {
            try
            {
                using var master = Master();
                using var year = Year();
                using var transaction = master.Database.BeginTransaction();

                var partyCandidates = choices
                    .Where(choice => choice.Choice == PartyDiscountSaveChoice.Party)
                    .ToList();
                // The Party choices are reduced to their distinct rounded values. If two products
                // chose Party with different discounts, the party master is left unchanged; a
                // single value is written to the party and to the control's cached party discount.
                var partyDiscounts = partyCandidates
                    .Select(choice => (Disc1: decimal.Round(choice.Disc1, 2), Disc2: decimal.Round(choice.Disc2, 2)))
                    .Distinct()
                    .ToList();
                if (partyDiscounts.Count > 1)
                {
                    MessageBox.Show(
                        "More than one party discount was chosen, so the party master discount was left unchanged.",
                        "Sale discount",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else if (partyDiscounts.Count == 1)
                {
                    var party = master.Parties.FirstOrDefault(item => item.Id == partyId);
                    if (party != null)
                    {
                        party.Discount1 = partyDiscounts[0].Disc1;
                        party.Discount2 = partyDiscounts[0].Disc2;
                        _partyDiscount1 = party.Discount1;
                        _partyDiscount2 = party.Discount2;
                    }
                }

                // Item choices overwrite the product master discount, rounded to 2 places. A
                // product id that no longer exists is skipped.
                foreach (var choice in choices.Where(choice => choice.Choice == PartyDiscountSaveChoice.Item))
                {
                    var product = master.Products.FirstOrDefault(item => item.Id == choice.ProductId);
                    if (product == null)
                        continue;
                    product.Discount1 = decimal.Round(choice.Disc1, 2);
                    product.Discount2 = decimal.Round(choice.Disc2, 2);
                }

                var itemChoices = choices
                    .Where(choice => choice.Choice == PartyDiscountSaveChoice.PartyItem)
                    .ToList();
                // PartyItem choices are stored per party and product together with an item-rate
                // snapshot, mirroring the way StorePartyRates writes rates.
                var itemRates = PartyItemRateSnapshot.Capture(
                    master, year, itemChoices.Select(choice => choice.ProductId));
                PartyProductSaleRateStore.UpsertDiscounts(
                    master,
                    partyId,
                    itemChoices.Select(choice => new PartyProductSaleRateStore.PartyProductDiscountUpdate(
                        choice.ProductId, choice.Disc1, choice.Disc2)).ToList(),
                    itemRates);

                master.SaveChanges();
                transaction.Commit();

                // The discount catalog remembers party-item discounts only after the commit
                // succeeds.
                foreach (var choice in itemChoices)
                    _discountCatalog.RememberPartyItem(choice.ProductId, choice.Disc1, choice.Disc2);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including one in SaveChanges or Commit, is reported as a warning
                // and returns false, so the caller leaves the lines' discounts as they are.
                MessageBox.Show(
                    "The discount was not saved. The bill will still be saved.\n\n" + ex.Message,
                    "Sale discount",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }
        }
    }
}
