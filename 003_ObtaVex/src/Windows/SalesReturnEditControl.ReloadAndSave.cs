/*
 * Loads a stored credit note or a challan-conversion dto into the sales return form, then
 * validates the form and turns it into a SalesReturnDto for the transaction engine. ReloadFromNote
 * and ApplyFromConversionDto both refill the shared _itemViewModels grid collection,
 * _linkedSalesInvoiceId and _prefilledConversionDto. ExecuteSaveAsync later reads that same state,
 * so whichever loader ran last decides which source ids the save carries. After a successful save,
 * _currentDocumentId holds the note id, so the next save becomes an update rather than a new note.
 * Small keyboard and window helpers for the entry screen sit alongside.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;
using DocumentType = ObtaVex.Models.DocumentType;

namespace ObtaVex.Windows;

/// <summary>
/// Sales Return (Credit Note) entry:
///  - Top block: Entry No, Date, Series, Party, SourceInvoice
///  - Patient block (retail: fields auto-fill from patient master)
///  - Doctor + Reason fields
///  - Item grid
/// On save: builds the sales return and saves or updates it through the transaction engine.
/// </summary>
public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
{
    // -------------------------------------------------------------------------
    // Preload note for edit / view — does NOT save anything
    // -------------------------------------------------------------------------

    private void ReloadFromNote(CreditNote note)
    {
        NoteNoText.Text    = note.NoteNo;
        NoteDateText.Text  = DateEntryService.ToDisplayString(note.NoteDate);

        // The master context is opened only for the party lookup and is disposed as soon as the
        // combo selection has been applied.
        using (var master = Master())
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, note.PartyId);

        ReasonText.Text         = note.Reason;
        RemarksText.Text        = note.Remarks ?? "";
        // The linked invoice id is kept in a field as well as shown, because ExecuteSaveAsync
        // copies it into the dto's LinkedSalesInvoiceId.
        _linkedSalesInvoiceId   = note.LinkedSalesInvoiceId;

        // Populate source invoice display
        if (_linkedSalesInvoiceId.HasValue)
        {
            // A read-only, untracked lookup is enough here because the invoice is only read for
            // its number and date.
            using var year = Year();
            var si = year.SalesInvoices
                .AsNoTracking()
                .FirstOrDefault(x => x.Id == _linkedSalesInvoiceId.Value);
            // If the linked invoice is not found, the two source invoice boxes keep whatever text
            // they already had rather than being cleared.
            if (si != null)
            {
                SourceInvoiceNoText.Text   = si.InvoiceNo;
                SourceInvoiceDateText.Text = DateEntryService.ToDisplayString(si.InvoiceDate);
            }
        }
        else
        {
            SourceInvoiceNoText.Text   = string.Empty;
            SourceInvoiceDateText.Text = string.Empty;
        }

        // Rebuild item grid from stored items
        _itemViewModels?.Clear();
        // When the collection is null or the note has no items, the else branch calls
        // AddNewItemRow instead of loading stored lines.
        if (_itemViewModels is not null && note.Items is not null && note.Items.Count > 0)
        {
            // Product names and no-discount flags are fetched once per distinct product id rather
            // than once per line; a product missing from either map falls back to an empty name or
            // the default flag.
            var nameMap = LoadProductNames(note.Items.Select(i => i.ProductId).Distinct());
            var noDiscMap = LoadNoDiscountFlags(note.Items.Select(i => i.ProductId).Distinct());
            // Serial numbers are renumbered from 1 in stored item order, so they follow the note's
            // item sequence rather than any number kept on the item.
            var sno = 1;
            foreach (var item in note.Items)
            {
                // Stored amounts (discount, taxable, GST, net) are copied as saved, so the grid
                // shows the note's figures before RecalculateTotals runs at the end.
                var vm = new SalesReturnItemViewModel
                {
                    SerialNo           = sno++,
                    ProductId          = item.ProductId,
                    ProductName        = nameMap.GetValueOrDefault(item.ProductId, string.Empty),
                    BatchNo            = item.BatchNo ?? string.Empty,
                    ExpiryDate         = item.ExpiryDate,
                    ExpiryText         = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                    ReturnQty          = item.Qty,
                    FreeQty            = item.FreeQty,
                    ConversionFactor   = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate               = item.Rate,
                    NoDiscount         = noDiscMap.GetValueOrDefault(item.ProductId),
                    Disc1              = item.Discount1,
                    Disc2              = item.Discount2,
                    SchemeSaleQty      = item.SchemeQty,
                    SchemeFreeQty      = item.SchemeFreeQty,
                    GstRate            = item.GSTRate,
                    DiscountAmount     = item.Discount,
                    TaxableAmount      = item.Amount,
                    GstAmount          = item.GSTAmount,
                    NetAmount          = item.NetAmount,
                    Disposition        = item.ReturnDisposition,
                    // Source traceability — preserved from stored item
                    SourceSalesInvoiceId     = item.SourceSalesInvoiceId,
                    SourceSalesInvoiceItemId = item.SourceSalesInvoiceItemId,
                    SourceItemId             = item.SourceItemId,
                    SourceDocumentId         = item.SourceDocumentId,
                    SourceChallanNo          = item.SourceChallanNo,
                    SourceChallanDate        = item.SourceChallanDate,
                    // Source MRP stored at save time
                    Mrp                      = item.Mrp,
                };
                // Each reloaded line is wired to OnLinePropertyChanged so later edits to the line
                // reach the control's handler.
                vm.PropertyChanged += OnLinePropertyChanged;
                _itemViewModels.Add(vm);
            }
        }
        else
        {
            AddNewItemRow();
        }

        // If this return was created via Challan conversion, rebuild the _prefilledConversionDto
        // so Save Return preserves SourceItemId traceability (not only the "create from return" flow).
        RebuildPrefilledConversionFromNote(note);

        // Party info and totals are refreshed only after the grid and conversion state are
        // rebuilt, so they reflect the loaded note.
        UpdatePartyInfoDisplay();
        RecalculateTotals();
    }

    // -------------------------------------------------------------------------
    // Rebuilds _prefilledConversionDto from items already saved on the CreditNote
    // (used by ReloadFromNote when opening an existing conversion return).
    // -------------------------------------------------------------------------

    private void RebuildPrefilledConversionFromNote(CreditNote note)
    {
        // With no stored items the conversion state is cleared, so a later save does not carry
        // source ids left over from a previous document.
        if (note.Items is null || note.Items.Count == 0)
        {
            _prefilledConversionDto = null;
            return;
        }

        // A line counts as converted when it has a SourceItemId or a non-blank challan number.
        // Every stored line goes into the rebuilt dto, in stored order, so the save loop's index
        // pairing lines up with the reloaded grid.
        var conversionItems = note.Items
            .Where(i => i.SourceItemId.HasValue || !string.IsNullOrWhiteSpace(i.SourceChallanNo))
            .ToList();

        // A note with lines but none that carry a SourceItemId or challan number is treated as not
        // converted, and the state is cleared.
        if (conversionItems.Count == 0)
        {
            _prefilledConversionDto = null;
            return;
        }

        // SourceDocumentIds come only from converted lines, deduplicated. For example, three lines
        // from documents 7, 7 and 9 give [7, 9]. The Items list, however, takes every stored line.
        _prefilledConversionDto = new SalesReturnDto
        {
            SourceDocumentType = DocumentType.SalesReturnChallan,
            SourceDocumentIds  = conversionItems
                .Where(i => i.SourceDocumentId.HasValue)
                .Select(i => i.SourceDocumentId!.Value)
                .Distinct()
                .ToList(),
            Items = note.Items.Select(i => new SalesReturnItemDto
            {
                ProductId          = i.ProductId,
                Qty                = i.Qty,
                SourceItemId       = i.SourceItemId,
                SourceDocumentId   = i.SourceDocumentId,
                SourceChallanNo    = i.SourceChallanNo,
                SourceChallanDate  = i.SourceChallanDate,
            }).ToList()
        };
    }

    // -------------------------------------------------------------------------
    // Button handlers
    // -------------------------------------------------------------------------

    private void Cancel_Click(object sender, RoutedEventArgs e) => TryCloseEntry();

    /// <summary>
    /// Runs when a date box loses focus; blank text is left alone so an empty field stays empty.
    /// </summary>
    private void DateField_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text))
            return;

        // The box is rewritten only when parsing succeeds, so text that does not parse stays as
        // typed for the save-time validation to report.
        if (DateEntryService.TryParse(tb.Text, out _, out var normalized))
            tb.Text = normalized;
    }

    // -------------------------------------------------------------------------
    // Save
    // -------------------------------------------------------------------------

    private async Task<bool> ExecuteSaveAsync()
    {
        // The return date must parse and fall inside the active financial year; otherwise the
        // helper reports the problem and the save stops before anything else is checked.
        if (!TransactionEntryUiHelper.TryValidateInvoiceDate(
                NoteDateText, (date, field) => TransactionEntryUiHelper.EnsureDateInActiveYear(date, field, GetActiveYearInfo()),
                out var noteDate, "Return Date"))
            return false;

        if (PartyCombo.SelectedValue is null)
        {
            MessageBox.Show("Select a party.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            PartyCombo.Focus();
            return false;
        }
        // The cast is done only after the null check, so the combo's SelectedValue is expected to
        // be an int party id.
        var partyId = (int)PartyCombo.SelectedValue;

        // Only lines with a product and a positive Qty or Free count are saved, so blank or zero
        // rows in the grid are dropped silently. For example, a line with Qty 0 and Free 2 is
        // kept.
        var items = _itemViewModels?
            .Where(i => i.ProductId > 0 && (i.ReturnQty > 0 || i.FreeQty > 0))
            .ToList();

        if (items is null || items.Count == 0)
        {
            MessageBox.Show("Add at least one return line with Qty or Free.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Batch numbers are checked together for every kept line, and the first error message
        // found is shown.
        var batchCheckError = TransactionEntryBatchHelper.GetFirstMissingOrUnknownBatchError(
            _databaseManager,
            items.Select(i => (i.ProductName, i.ProductId, i.BatchNo)));
        if (batchCheckError is not null)
        {
            // The dialog title is picked from the message text: a message containing "does not
            // exist" gets "Invalid Batch", and any other message gets "Validation".
            MessageBox.Show(
                batchCheckError,
                batchCheckError.Contains("does not exist", StringComparison.OrdinalIgnoreCase)
                    ? "Invalid Batch"
                    : "Validation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        foreach (var vm in items)
        {
            if (vm.Rate < 0)
            {
                MessageBox.Show("Rate cannot be negative.", "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            // Validate return qty doesn't exceed sold qty from source batch
            if (vm.LookupFound)
            {
                // Only lines whose source lookup succeeded are limited by the sold quantity, which
                // counts paid plus free. For example, OrigQty 10 and OrigFreeQty 2 give soldQty
                // 12, so a ReturnQty of 13 is rejected and 12 is accepted; the line's own FreeQty
                // is not part of this comparison.
                var soldQty = vm.OrigQty + vm.OrigFreeQty;
                if (vm.ReturnQty > soldQty)
                {
                    MessageBox.Show(
                        $"Return qty ({vm.ReturnQty}) exceeds sold qty ({soldQty}) for batch {vm.BatchNo}.",
                        "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }
            // Each line is recalculated before the dto is built, so the amounts sent to the engine
            // match the line's current inputs.
            RecalculateLine(vm);
        }

        // Retail: persist doctor and patient master entries
        if (_isRetailMode)
        {
            try
            {
                // The doctor is saved before the patient because the patient save receives the
                // doctor id that comes back from SaveDoctor.
                var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
                var savedDoctor = _retailMasterService.SaveDoctor(_selectedRetailDoctorId, DoctorNameText.Text);
                // Storing the returned ids means the next save updates the same master records
                // instead of creating new ones; a null result clears the selection.
                _selectedRetailDoctorId = savedDoctor?.Id;
                if (savedDoctor is not null)
                    DoctorNameText.Text = savedDoctor.Name;

                var savedPatient = _retailMasterService.SavePatient(
                    _selectedRetailPatientId,
                    PatientCodeText.Text,
                    PatientNameText.Text,
                    PatientMobileText.Text,
                    PatientPlaceText.Text,
                    _selectedRetailDoctorId,
                    settings.RetailPatientCodeAuto,
                    PatientEmailText.Text);
                _selectedRetailPatientId = savedPatient?.Id;
                if (savedPatient is not null)
                {
                    // The text boxes are overwritten with the master's stored values, for example
                    // an automatically assigned patient code, so the dto below sends those values.
                    PatientCodeText.Text = savedPatient.Code;
                    PatientNameText.Text = savedPatient.Name;
                    PatientMobileText.Text = savedPatient.Mobile ?? "";
                    PatientEmailText.Text = savedPatient.Email ?? "";
                    PatientPlaceText.Text = savedPatient.PlaceOrAddress ?? "";
                }
            }
            catch (Exception ex)
            {
                // Any exception from the master saves stops the save with a warning. Master
                // records already written by this point, and those written before the payment
                // checks below, stay in place even when a later check returns false.
                MessageBox.Show("Could not save patient/doctor: " + ex.Message, "Validation",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        // Totals are recalculated first so NetTotalText holds the current figure. Thousands
        // separators are removed before parsing, so "1,234.50" becomes 1234.50; if parsing fails,
        // creditNetTotal is 0.
        RecalculateTotals();
        decimal.TryParse(NetTotalText.Text?.Replace(",", ""), out var creditNetTotal);
        // This call is expected to report its own message, since only the payment-allocation
        // failure below shows a dialog here.
        if (!TryCaptureRetailPaymentsBeforeSave(creditNetTotal, out var paymentError))
            return false;
        if (!TryValidateRetailPayments(out var paymentAllocationError))
        {
            MessageBox.Show(
                paymentAllocationError ?? "Invalid payment allocation.",
                "Payment",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // Patient and doctor fields are sent only in retail mode and are null otherwise. Footer
        // amounts fall back to 0 when no footer result has been computed yet.
        var dto = new SalesReturnDto
        {
            Id = _currentDocumentId > 0 ? _currentDocumentId : null,
            NoteDate             = noteDate,
            PartyId              = partyId,
            DocumentSeriesId     = SeriesCombo.SelectedValue as int?,
            LinkedSalesInvoiceId = _linkedSalesInvoiceId,
            IsRetailSale         = _isRetailMode,
            RetailPatientId      = _isRetailMode ? _selectedRetailPatientId : null,
            RetailDoctorId       = _isRetailMode ? _selectedRetailDoctorId : null,
            PatientCode          = _isRetailMode ? PatientCodeText.Text          : null,
            PatientName          = _isRetailMode ? PatientNameText.Text          : null,
            PatientMobile        = _isRetailMode ? PatientMobileText.Text        : null,
            PatientEmail         = _isRetailMode ? PatientEmailText.Text         : null,
            PatientPlace         = _isRetailMode ? PatientPlaceText.Text         : null,
            DoctorName           = _isRetailMode ? DoctorNameText.Text           : null,
            Reason               = ReasonText.Text?.Trim() ?? string.Empty,
            TaxApplicable        = TaxApplicableCheck.IsChecked == true,
            Items                = items.Select(line => new SalesReturnItemDto
            {
                ProductId        = line.ProductId,
                BatchNo          = line.BatchNo,
                Expiry           = line.ExpiryText,
                ExpiryDate       = line.ExpiryDate,
                Qty              = line.ReturnQty,
                FreeQty          = line.FreeQty,
                ConversionFactor = ProductUnitConversionService.NormalizeFactor(line.ConversionFactor),
                Rate             = line.Rate,
                Disc1            = line.Disc1,
                Disc2            = line.Disc2,
                Disc3            = line.Discount3,
                Disc4            = line.Discount4,
                SchemeSaleQty    = line.SchemeSaleQty,
                SchemeFreeQty    = line.SchemeFreeQty,
                SchemeApplicationMode = (int)line.SchemeApplicationMode,
                IsSchemeClaim    = line.IsSchemeClaim,
                SchemeDiscountAmount = line.SchemeDiscountAmount,
                SchemeDespatchFreeQty = line.SchemeDespatchFreeQty,
                ClaimFreeQty     = line.ClaimFreeQty,
                DiscountAmount   = line.DiscountAmount,
                GSTRate          = line.GstRate,
                ReturnDisposition = line.Disposition,
                // Source traceability — carried through to engine for DB storage
                SourceSalesInvoiceId     = line.SourceSalesInvoiceId,
                SourceSalesInvoiceItemId = line.SourceSalesInvoiceItemId,
                SourceItemId             = line.SourceItemId,
                SourceDocumentId         = line.SourceDocumentId,
                SourceChallanNo          = line.SourceChallanNo,
                SourceChallanDate        = line.SourceChallanDate,
                // Mrp flows through to engine for persisting in CreditNoteItem
                Mrp                      = line.Mrp,
            }).ToList(),
            FooterDiscount      = _lastFooterResult?.FooterDiscount      ?? 0m,
            OtherCharges        = _lastFooterResult?.OtherCharges        ?? 0m,
            OtherChargesGst     = _lastFooterResult?.OtherChargesGst     ?? 0m,
            TcsTds              = _lastFooterResult?.TcsTds              ?? 0m,
            Adjustment          = _lastFooterResult?.Adjustment          ?? 0m,
            RoundingAmount      = _lastFooterResult?.RoundingAmount      ?? 0m,
            NetAmount           = _lastFooterResult?.NetTotal            ?? 0m,
            PaymentLines        = _capturedRetailPayments ?? []
        };

        // Preserve conversion traceability when returning from a challan prefill.
        if (_prefilledConversionDto is not null)
        {
            // When a conversion dto is present, its document type and source document list replace
            // whatever the dto above would otherwise carry.
            dto.SourceDocumentType = _prefilledConversionDto.SourceDocumentType;
            dto.SourceDocumentIds  = _prefilledConversionDto.SourceDocumentIds;

            // Lines are paired by position up to the shorter of the two lists. For example, with 3
            // saved lines and 2 conversion lines, only the first two are filled. Only empty source
            // fields are filled, so ids already on a line are never overwritten.
            for (int idx = 0; idx < dto.Items.Count && idx < _prefilledConversionDto.Items.Count; idx++)
            {
                if (!dto.Items[idx].SourceItemId.HasValue)
                    dto.Items[idx].SourceItemId = _prefilledConversionDto.Items[idx].SourceItemId;
                if (string.IsNullOrWhiteSpace(dto.Items[idx].SourceChallanNo))
                    dto.Items[idx].SourceChallanNo = _prefilledConversionDto.Items[idx].SourceChallanNo;
                if (!dto.Items[idx].SourceDocumentId.HasValue)
                    dto.Items[idx].SourceDocumentId = _prefilledConversionDto.Items[idx].SourceDocumentId;
            }
        }

        CreditNote note;
        // A positive _currentDocumentId means the note already exists and is updated. Otherwise a
        // new note is saved, and the number returned by the engine is shown in the entry box.
        if (_currentDocumentId > 0)
        {
            dto.Id = _currentDocumentId;
            note = await _transactionEngine.UpdateSalesReturn(dto);
        }
        else
        {
            note = await _transactionEngine.SaveSalesReturn(dto);
            NoteNoText.Text = note.NoteNo;
        }
        // The returned id is kept, so saving again from the same screen goes through
        // UpdateSalesReturn.
        _currentDocumentId = note.Id;
        _isEditMode = note.Id > 0;
        return true;
    }

    // -------------------------------------------------------------------------
    // Keyboard helpers
    // -------------------------------------------------------------------------

    private static bool IsEntryShortcutHelpKey(KeyEventArgs e)
    {
        // Ctrl+H matches only when Control is the sole modifier held; Ctrl+Shift+H does not match.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.H)
            return true;
        if (Keyboard.Modifiers != ModifierKeys.Alt)
            return false;

        // When Alt is held, WPF reports the key as Key.System and puts the real key in SystemKey,
        // so Alt+H is checked through SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        return key == Key.H;
    }

    private void ShowEntryShortcutHelp()
    {
        // The help dialog is modal and owned by the window that hosts this control.
        var owner = Window.GetWindow(this);
        new TransactionEntryShortcutsWindow("Sales Return", owner).ShowDialog();
    }

    private void CloseChildWindow() => MdiNavigationHelper.CloseHostingMdi(this);

    // -------------------------------------------------------------------------
    // ApplyFromConversionDto — pre-fills the sales return entry from a challan
    // conversion.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Pre-fills the sales return entry from a conversion dto (challan → sales return).
    /// Preserves source traceability fields so downstream save still persists SourceItemId.
    /// </summary>
    public void ApplyFromConversionDto(SalesReturnDto dto)
    {
        // The dto is kept whole, so ExecuteSaveAsync can copy its source document type, source ids
        // and per-line source fields into the saved return.
        _prefilledConversionDto = dto;

        using (var master = Master())
            TransactionEntryMasterHelpHelper.ApplyPartyComboSelection(PartyCombo, master, dto.PartyId);
        NoteDateText.Text            = DateEntryService.ToDisplayString(dto.NoteDate);

        // The series selection is changed only when the dto names a series; otherwise the current
        // selection stays.
        if (dto.DocumentSeriesId.HasValue)
            TransactionEntryUiHelper.ApplySeriesSelection(SeriesCombo, dto.DocumentSeriesId, false);

        ReasonText.Text              = dto.Reason ?? string.Empty;
        // The linked invoice id is stored for the save, but the source invoice boxes are not
        // filled here as they are in ReloadFromNote.
        _linkedSalesInvoiceId        = dto.LinkedSalesInvoiceId;

        // Populate item grid with challan lines
        if (_itemViewModels is null)
            _itemViewModels = new ObservableCollection<SalesReturnItemViewModel>();

        // The collection is cleared and refilled in place, so an existing grid binding sees the
        // new lines without being reassigned.
        _itemViewModels.Clear();
        var sno = 1;

        // Load noDiscount flags for challan lines
        var noDiscMap = LoadNoDiscountFlags(dto.Items.Select(i => i.ProductId).Distinct());

        foreach (var item in dto.Items)
        {
            // LookupFound is false, so ExecuteSaveAsync skips the sold-quantity limit for these
            // lines unless something later sets it to true.
            var vm = new SalesReturnItemViewModel
            {
                SerialNo           = sno++,
                ProductId          = item.ProductId,
                BatchNo            = item.BatchNo ?? string.Empty,
                ExpiryDate         = item.ExpiryDate,
                ReturnQty          = item.Qty,
                FreeQty            = item.FreeQty,
                ConversionFactor   = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                Rate               = item.Rate,
                NoDiscount         = noDiscMap.GetValueOrDefault(item.ProductId),
                Disc1              = item.Disc1,
                Disc2              = item.Disc2,
                GstRate            = item.GSTRate,
                Disposition        = item.ReturnDisposition,
                // Source traceability — must flow through so engine can persist SourceItemId
                SourceItemId             = item.SourceItemId,
                SourceDocumentId         = item.SourceDocumentId,
                SourceChallanNo          = item.SourceChallanNo,
                SourceChallanDate        = item.SourceChallanDate,
                SourceSalesInvoiceId     = item.SourceSalesInvoiceId,
                SourceSalesInvoiceItemId = item.SourceSalesInvoiceItemId,
                Mrp                      = item.Mrp,
                LookupFound        = false
            };
            // Any property change on a prefilled line triggers a full totals recalculation, rather
            // than being routed through OnLinePropertyChanged as reloaded lines are.
            vm.PropertyChanged += (_, _) => RecalculateTotals();
            _itemViewModels.Add(vm);
        }

        // The grid is bound only when it has no source yet, so an existing binding to the same
        // collection is left in place.
        if (ItemsGrid.ItemsSource is null)
            ItemsGrid.ItemsSource = _itemViewModels;
        RecalculateTotals();
        // Totals are computed before the footer summary is refreshed, so the summary shows the
        // freshly calculated figures.
        RefreshFooterSummary();
    }
}
