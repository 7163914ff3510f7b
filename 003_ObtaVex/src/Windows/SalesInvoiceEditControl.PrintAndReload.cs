/*
 * Builds an unsaved invoice from the current entry state, gates print, preview and export on a
 * saved and clean document, and reloads or resets the entry form. Print, preview and export first
 * call EnsureDocumentSavedForActionAsync, which may save, and then work from _currentDocumentId.
 * Refresh and ResetForNewEntry change many controls at once. They turn _suppressDirtyTracking on
 * while they do so and clear _entryDirty at the end, so loading data is not counted as a user
 * edit. _isSaving blocks a second save from starting while one is still awaited.
 */
using FastReport;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Printing;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using WpfGrid = System.Windows.Controls.Grid;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfRowDefinition = System.Windows.Controls.RowDefinition;
using WpfBinding = System.Windows.Data.Binding;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using Font = System.Drawing.Font;
using Color = System.Drawing.Color;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Assembles a SalesInvoice in memory from grid rows, levy lines, footer totals and header
        /// controls, without touching the database. Id is the loaded invoice's Id, or 0 for a new
        /// entry.
        /// </summary>
        private ObtaVex.Models.SalesInvoice BuildPostingPreviewInvoice(int partyId)
        {
            // Totals come from the cached footer result, not from a fresh calculation, so they
            // match whatever the last totals recalculation produced.
            var footer = _lastFooterResult;

            var items = new List<ObtaVex.Models.SalesInvoiceItem>();
            if (_itemViewModels != null)
            {
                // Only rows with a chosen product are copied, so a blank entry row is left out.
                // For example, a grid with two filled rows and one empty row yields two items.
                // Each item's Amount is taken from the row's taxable amount.
                foreach (var item in _itemViewModels.Where(i => i.ProductId > 0))
                {
                    items.Add(new ObtaVex.Models.SalesInvoiceItem
                    {
                        ProductId = item.ProductId,
                        Qty = item.Qty,
                        FreeQty = item.FreeQty,
                        Rate = item.Rate,
                        Discount = item.Discount,
                        Amount = item.TaxableAmount,
                        GSTAmount = item.GSTAmount,
                        GSTRate = item.GSTRate,
                        IsReturnLine = item.IsReturnLine,
                        SchemeDespatchFreeQty = item.SchemeDespatchFreeQty,
                        SchemeApplicationMode = (int)item.SchemeApplicationMode
                    });
                }
            }

            // Every levy line is copied field by field, including lines whose amount is zero.
            var levyLines = _levyLines.Select(vm => new ObtaVex.Models.SalesInvoiceLevyLine
            {
                LevyTypeId = vm.LevyTypeId,
                LevyCode = vm.LevyCode,
                LevyName = vm.LevyName,
                Effect = vm.Effect,
                Sign = vm.Sign,
                CalculationMode = vm.CalculationMode,
                Amount = vm.Amount,
                GstRate = vm.GstRate,
                GstAmount = vm.GstAmount,
                LineTotal = vm.LineTotal,
                DisplayOrder = vm.DisplayOrder
            }).ToList();

            // Parses the invoice date text, passing a validator that checks the date against the
            // active financial year. The out value becomes InvoiceDate below.
            TransactionEntryUiHelper.TryValidateInvoiceDate(InvoiceDateText, (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()), out var invoiceDate, "Invoice Date");

            // InvoiceNo uses the text box unless it is blank or shows "(Auto)". Otherwise it falls
            // back to the stored invoice number, and then to "PREVIEW", so a new auto-numbered
            // entry previews as "PREVIEW". BillType falls back to Cash when the combo holds no
            // BillType. Payment lines keep only captured retail payments that have a party and a
            // positive amount, and a null capture gives an empty list.
            return new ObtaVex.Models.SalesInvoice
            {
                Id = _salesInvoice?.Id ?? 0,
                InvoiceNo = !string.IsNullOrWhiteSpace(InvoiceNoText.Text) && InvoiceNoText.Text != "(Auto)"
                    ? InvoiceNoText.Text.Trim()
                    : _salesInvoice?.InvoiceNo ?? "PREVIEW",
                InvoiceDate = invoiceDate,
                PartyId = partyId,
                BillType = BillTypeCombo.SelectedItem is ObtaVex.Models.BillType billType ? billType : ObtaVex.Models.BillType.Cash,
                IsInterState = _lastIsInterState,
                IsRetailSale = _isRetailMode,
                SubTotal = footer.SubTotal,
                Discount = footer.TotalDiscount,
                GSTAmount = footer.TotalGst,
                NetTotal = footer.NetTotal,
                FooterDiscount = footer.FooterDiscount,
                OtherCharges = footer.OtherCharges,
                OtherChargesGst = footer.OtherChargesGst,
                TcsTds = footer.TcsTds,
                Adjustment = footer.Adjustment,
                RoundingAmount = footer.RoundingAmount,
                Items = items,
                LevyLines = levyLines,
                PaymentLines = (_capturedRetailPayments ?? new List<RetailPaymentLineDto>())
                    .Where(l => l.PartyId > 0 && l.Amount > 0)
                    .Select(l => new ObtaVex.Models.SalesInvoicePaymentLine
                    {
                        SlotIndex = l.SlotIndex,
                        Label = l.Label,
                        PartyId = l.PartyId,
                        Amount = l.Amount,
                        IsPendingSlot = l.IsPendingSlot
                    })
                    .ToList()
            };
        }

        /// <summary>
        /// Printing works from the stored document id, so the entry must be saved and clean first.
        /// The user can decline the save prompt, and then nothing is printed.
        /// </summary>
        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("print"))
                return;

            TransactionEntryPostSaveHelper.TryPrintDocument(SettingsScreenKey, _currentDocumentId, null, true);
        }

        /// <summary>
        /// Works like Print_Click, but opens a preview with this control passed to the helper.
        /// </summary>
        private async void Preview_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("preview"))
                return;

            TransactionEntryPostSaveHelper.TryPreviewDocument(SettingsScreenKey, _currentDocumentId, null, true, this);
        }

        /// <summary>
        /// The export service shows its own dialog. A failure is reported to the user unless its
        /// message is exactly "Export cancelled." (case-insensitive), so cancelling the dialog
        /// stays silent.
        /// </summary>
        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureDocumentSavedForActionAsync("export"))
                return;

            var result = App.Services.GetRequiredService<TransactionBillExportService>().ExportWithDialog(SettingsScreenKey, _currentDocumentId);
            if (!result.Success && !string.Equals(result.ErrorMessage, "Export cancelled.", StringComparison.OrdinalIgnoreCase))
                MessageBox.Show(result.ErrorMessage ?? "Export failed.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Discards the current edits and reloads the saved invoice from the database.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // A new entry has id 0 and there is nothing stored to reload, so the method only
            // informs the user.
            if (_currentDocumentId <= 0)
            {
                MessageBox.Show("Nothing to refresh for a new unsaved invoice.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // When the entry is dirty, the user must accept losing the changes. OnDraftDiscarded
            // is passed in as the discard callback. If the user declines, the form is left
            // untouched.
            if (!TransactionEntryExitHelper.TryAcceptClose(
                _entryDirty,
                "Sales Invoice",
                Window.GetWindow(this),
                OnDraftDiscarded))
                return;

            // The user has accepted discarding, so the dirty flag is cleared before loading
            // starts.
            _entryDirty = false;

            try
            {
                var invoice = _salesEntryDataBridge!.LoadSalesInvoiceWithItems(_currentDocumentId);
                if (invoice == null)
                {
                    MessageBox.Show("Sales invoice not found.", "Refresh", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Suppression stops control change handlers from marking the entry dirty while
                // ReloadFromInvoice fills them. _isEditMode is set because the reloaded invoice
                // already exists. _entryDirty is cleared again after the reload in case any
                // handler set it.
                _suppressDirtyTracking = true;
                _isEditMode = true;
                ReloadFromInvoice(invoice);
                _entryDirty = false;
                _suppressDirtyTracking = false;
            }
            catch (Exception ex)
            {
                // If an exception occurs after suppression was turned on, _suppressDirtyTracking
                // is reset here so later edits are still tracked.
                _suppressDirtyTracking = false;
                MessageBox.Show(ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true at once when the document has an id and no unsaved edits. Otherwise it asks
        /// the user and saves only on Yes. It returns true only if the save succeeds and leaves a
        /// positive id. For example, a new entry (id 0) that saves and receives an id returns true,
        /// while a No answer returns false without saving.
        /// </summary>
        private async Task<bool> EnsureDocumentSavedForActionAsync(string actionName)
        {
            if (_currentDocumentId > 0 && !_entryDirty)
                return true;

            var answer = MessageBox.Show(
                $"Save the invoice before {actionName}?",
                "Save required",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
                return false;

            // A save is already in progress, for example from a second click while an earlier save
            // is still awaited, so this call reports failure instead of starting another save.
            if (_isSaving)
                return false;

            try
            {
                _isSaving = true;
                if (!await ExecuteSaveAsync())
                    return false;

                // After a successful save the entry is clean, and the host callback is notified
                // before the caller goes on to print, preview or export.
                _entryDirty = false;
                _onSaveCallback?.Invoke();
                return _currentDocumentId > 0;
            }
            catch (Exception ex)
            {
                // The inner exception's message is preferred because it usually carries the
                // underlying error text.
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                // Released in finally so that a failed or thrown save does not block later saves.
                _isSaving = false;
            }
        }

        /// <summary>
        /// Returns the form to a blank new invoice. Messaging options are switched off, print and
        /// email checkboxes get their per-screen defaults, and every header, patient and grid field
        /// is cleared.
        /// </summary>
        private void ResetForNewEntry()
        {
            WhatsAppAfterSaveCheck.IsChecked = false;
            TelegramAfterSaveCheck.IsChecked = false;
            RetailWhatsAppConsentCheck.IsChecked = false;

            TransactionEntryPostSaveHelper.ApplyPrintCheckboxDefault(PrintAfterSaveCheck, SettingsScreenKey);
            TransactionEntryPostSaveHelper.ApplyEmailCheckboxDefault(EmailAfterSaveCheck, SettingsScreenKey);

            // All control resets below run with dirty tracking suppressed. The id is set to 0 so
            // that later save and print paths treat the entry as new.
            _suppressDirtyTracking = true;
            _isEditMode = false;
            _currentDocumentId = 0;
            _creditAdjustments.Clear();
            PartyCombo.SelectedValue = null;
            DispatchThroughCombo.Text = string.Empty;
            TransportCombo.Text = string.Empty;
            SalesmanCombo.SelectedValue = null;
            ClearShipToFields(sameAsBill: true, keepCheckbox: false);
            ChallanNoText.Text = string.Empty;
            ChallanDateText.Text = string.Empty;
            OrderNoText.Text = string.Empty;
            OrderDateText.Text = string.Empty;
            RemarksText.Text = string.Empty;
            DueDateText.Text = string.Empty;
            // A new entry defaults to Credit, while BuildPostingPreviewInvoice falls back to Cash
            // only when no BillType is selected.
            BillTypeCombo.SelectedItem = ObtaVex.Models.BillType.Credit;
            _selectedRetailPatientId = null;
            _selectedRetailDoctorId = null;
            PatientCodeText.Text = string.Empty;
            PatientNameText.Text = string.Empty;
            PatientMobileText.Text = string.Empty;
            PatientEmailText.Text = string.Empty;
            PatientPlaceText.Text = string.Empty;
            DoctorNameText.Text = string.Empty;

            // Retail mode also applies the default cash party and doctor, locks party selection,
            // prepares the next patient code, clears captured payments and shows the payment
            // panel.
            if (_isRetailMode)
            {
                ApplyDefaultRetailCashParty();
                ApplyDefaultRetailDoctor();
                LockRetailPartySelection();
                PrepareNextRetailPatientCode();
                RefreshRetailPatientHistory();
                _capturedRetailPayments = null;
                EnsureRetailPaymentPanel(true);
            }

            var today = DateTime.Today;
            // The invoice date is today, capped at the last day of March in the active year's
            // EndYear. Working in a year that has already ended therefore defaults to that year's
            // last day. With no active year info, today is used.
            var yearEnd = GetActiveYearInfo() is { } invYear ? new DateTime(invYear.EndYear, 3, 31) : today;
            InvoiceDateText.Text = DateEntryService.ToDisplayString(today <= yearEnd ? today : yearEnd);
            GenerateInvoiceNumber();

            // The grid is emptied and one blank row is added so entry can start straight away.
            _itemViewModels?.Clear();
            _itemViewModels?.Add(new SalesInvoiceItemViewModel(_databaseManager, _isRetailMode));
            ClearItemsGridSelection();

            SafeRefreshGrid();
            // Levy lines are kept but their amounts are zeroed, so their structure survives into
            // the new entry.
            foreach (var levy in _levyLines)
                levy.Amount = 0m;

            // Totals are recalculated before the footer summary is refreshed, so the footer shows
            // the zeroed values.
            RecalculateTotals();
            RefreshFooterSummary();
            BillSettlementPanel.Clear();
            UpdatePartyInfoDisplay();
            _prefilledConversionDto = null;
            // Called without awaiting, so the pending badges may update after this method returns.
            RefreshPartyPendingBadgesAsync();
            // Dirty tracking resumes only after every control has been reset, and focus moves to
            // the first field last.
            _entryDirty = false;
            _suppressDirtyTracking = false;
            SetInitialFocus();
        }

        /// <summary>
        /// Fills every header, patient, ship-to and grid field from a loaded invoice, then
        /// recalculates totals and starts the settlement and posting refreshes. Callers set
        /// _suppressDirtyTracking around it.
        /// </summary>
        private void ReloadFromInvoice(ObtaVex.Models.SalesInvoice invoice)
        {
            InvoiceNoText.Text = invoice.InvoiceNo;
            InvoiceDateText.Text = DateEntryService.ToDisplayString(invoice.InvoiceDate);
            DueDateText.Text = DateEntryService.ToDisplayString(invoice.DueDate);
            BillTypeCombo.SelectedItem = invoice.BillType;

            // The party's id and name are read with a short-lived, no-tracking master context, and
            // only those two columns are selected, which is enough to set the combo. If the party
            // is not found, the combo keeps its current state.
            if (invoice.PartyId > 0)
            {
                using var master = Master();
                var pInfo = master.Parties
                    .AsNoTracking()
                    .Where(p => p.Id == invoice.PartyId)
                    .Select(p => new { p.Id, p.Name })
                    .FirstOrDefault();
                if (pInfo != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, pInfo.Id, pInfo.Name);
            }
            else
            {
                // With no party, ItemsSource, value and text are all cleared so no earlier
                // selection lingers.
                PartyCombo.ItemsSource = null;
                PartyCombo.SelectedValue = null;
                PartyCombo.Text = string.Empty;
            }

            // A null or non-positive salesman id clears the combo, and a valid one is looked up
            // the same way as the party.
            if (invoice.SalesmanId.HasValue && invoice.SalesmanId.Value > 0)
            {
                using var master = Master();
                var smInfo = master.Salesmen
                    .AsNoTracking()
                    .Where(s => s.Id == invoice.SalesmanId)
                    .Select(s => new { s.Id, s.Name })
                    .FirstOrDefault();
                if (smInfo != null)
                    TransactionEntryMasterHelpHelper.ApplyComboSelection(SalesmanCombo, smInfo.Id, smInfo.Name);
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
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, invoice.DocumentSeriesId, isEditMode: true);
            RemarksText.Text = invoice.Remarks ?? "";

            _selectedRetailPatientId = invoice.RetailPatientId;
            _selectedRetailDoctorId = invoice.RetailDoctorId;
            PatientCodeText.Text = invoice.PatientCode ?? "";
            PatientNameText.Text = invoice.PatientName ?? "";
            PatientMobileText.Text = invoice.PatientMobile ?? "";
            PatientEmailText.Text = invoice.PatientEmail ?? "";
            PatientPlaceText.Text = invoice.PatientPlace ?? "";
            DoctorNameText.Text = invoice.DoctorName ?? "";

            LoadShipToFields(invoice);

            RetailBillTypeText.Text = invoice.BillType.ToString();
            // Discount fields are restored on each stored item before the view models are built
            // from those items, so the rows start with the restored values.
            foreach (var item in invoice.Items ?? new List<ObtaVex.Models.SalesInvoiceItem>())
                ImportedTransactionLineHelper.RestoreSalesLineDiscountFields(item, _isRetailMode);
            _itemViewModels?.Clear();
            if (_itemViewModels != null)
            {
                // Serial numbers run from 1 in the order the items are stored.
                int sn = 0;
                foreach (var item in invoice.Items ?? new List<ObtaVex.Models.SalesInvoiceItem>())
                    _itemViewModels.Add(new SalesInvoiceItemViewModel(item, _databaseManager, _isRetailMode) { SerialNo = ++sn });
            }

            // Credit adjustments are reloaded before totals are recalculated, so totals are
            // computed only once all invoice data is in place.
            LoadCreditAdjustmentsFrom(invoice);
            RecalculateTotals();
            // Neither refresh is awaited, so settlement and posting panels may fill in after the
            // reload returns.
            RefreshBillSettlementsAsync();
            _accountPostingHost?.RefreshAsync(DocumentType.SalesInvoice, invoice.Id);
        }

        /// <summary>
        /// Replaces the credit adjustment list with DTO copies of the invoice's links. A null
        /// collection leaves the list empty.
        /// </summary>
        private void LoadCreditAdjustmentsFrom(ObtaVex.Models.SalesInvoice invoice)
        {
            _creditAdjustments.Clear();
            foreach (var link in invoice.CreditAdjustments ?? new List<ObtaVex.Models.SalesInvoiceCreditAdjustment>())
            {
                _creditAdjustments.Add(new SalesInvoiceCreditAdjustmentDto
                {
                    CreditNoteId = link.CreditNoteId,
                    CreditNoteNo = link.CreditNoteNo,
                    CreditNoteDate = link.CreditNoteDate,
                    AdjustedAmount = link.AdjustedAmount
                });
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            TryCloseEntry();
        }

        /// <summary>
        /// Rewrites a typed date into the standard display form when it parses. Blank or
        /// unparseable text is left exactly as typed.
        /// </summary>
        private void DateField_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox tb && !string.IsNullOrWhiteSpace(tb.Text))
            {
                if (DateEntryService.TryParse(tb.Text, out var parsed, out var display))
                    tb.Text = display;
            }
        }
    }
}
