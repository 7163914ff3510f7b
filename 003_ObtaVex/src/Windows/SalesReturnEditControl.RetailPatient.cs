/*
 * Handles the retail-mode patient and doctor header of a sales return entry. It matches text typed
 * into the patient code, mobile and name fields and the doctor field against master records, and
 * opens pickers when there are several matches or help is requested. It then fills the header from
 * the chosen patient, picks that patient's doctor, and lists the patient's earlier bills, whose
 * products can be copied in as return lines. Three flags are shared: _isHelpWindowOpen stops a
 * second picker from opening, while _resolvingRetailPatient and _loadingRetailPatientFields stop
 * the TextChanged handlers from clearing the selected ids while code is writing the fields. It
 * also sets a default cash party and a default doctor, and locks the party combo.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SalesReturnEditControl : UserControl, ITransactionEntryDraftProvider, ITransactionPostingSource
    {
        /// <summary>
        /// Opens the patient picker over active patients sorted by name then code. Its seed text is
        /// empty when a patient is already chosen, otherwise the name, or the mobile when the name
        /// is blank. For example, a blank name with mobile "98" searches "98". After a pick, focus
        /// moves on from sourceField, or from the name box when none is given.
        /// </summary>
        private void ShowRetailPatientHelp(FrameworkElement sourceField = null)
        {
            if (!_isRetailMode || _isHelpWindowOpen)
                return;

            // The flag is set before the try so the finally always clears it, even if the dialog
            // throws; a nested call returns at the check above.
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ObtaVex.Services.ThemeService();
                // The selection context lives only for this method and is disposed after the
                // dialog has closed.
                using var ctx = CreateSelectionContext();
                var pickerSvc = new MasterSelectionService(ctx, theme);
                var initialSearch = _selectedRetailPatientId is > 0
                    ? string.Empty
                    : string.IsNullOrWhiteSpace(PatientNameText.Text) ? PatientMobileText.Text : PatientNameText.Text;
                var selectedPatient = pickerSvc.ShowEntityHelp<RetailPatient>(
                    "Select Retail Patient",
                    q => q.Where(p => p.IsActive).OrderBy(p => p.Name).ThenBy(p => p.Code),
                    initialSearch,
                    _selectedRetailPatientId,
                    "RetailPatient",
                    null,
                    "RetailPatient");

                if (selectedPatient == null)
                    return;

                // The patient is reloaded through the master service so ApplyRetailPatient gets
                // its default-doctor data. The picked row is used if the reload returns null.
                ApplyRetailPatient(_retailMasterService.GetPatient(selectedPatient.Id) ?? selectedPatient);
                MoveAfterRetailHeaderField(sourceField ?? PatientNameText);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Opens the doctor picker over active doctors. When restrictToIds has entries, only those
        /// duplicate matches are listed. This method does not move focus;
        /// OpenRetailDoctorHelpDeferred does that.
        /// </summary>
        private void ShowRetailDoctorHelp(IReadOnlyList<int> restrictToIds = null)
        {
            if (!_isRetailMode || _isHelpWindowOpen)
                return;

            _isHelpWindowOpen = true;
            try
            {
                var theme = new ObtaVex.Services.ThemeService();
                using var ctx = CreateSelectionContext();
                var pickerSvc = new MasterSelectionService(ctx, theme);
                // The search is seeded from the doctor text only when no restriction list is given
                // and no doctor is selected; a restricted list already holds just the candidates.
                var initialSearch = restrictToIds is { Count: > 0 }
                    ? string.Empty
                    : _selectedRetailDoctorId is > 0 ? string.Empty : DoctorNameText.Text;
                var selectedDoctor = pickerSvc.ShowEntityHelp<RetailDoctor>(
                    "Select Doctor",
                    q =>
                    {
                        q = q.Where(d => d.IsActive);
                        if (restrictToIds is { Count: > 0 })
                            q = q.Where(d => restrictToIds.Contains(d.Id));
                        return q.OrderBy(d => d.Name).ThenBy(d => d.Code);
                    },
                    initialSearch,
                    _selectedRetailDoctorId,
                    "RetailDoctor",
                    null,
                    "RetailDoctor");

                if (selectedDoctor == null)
                    return;

                ApplyRetailDoctor(selectedDoctor);
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Guarded by _retailPatientLookupWired, so repeated calls never attach the handlers twice.
        /// </summary>
        private void WireRetailPatientLookupAndNavigation()
        {
            if (!_isRetailMode || _retailPatientLookupWired)
                return;
            _retailPatientLookupWired = true;

            WirePatientLookupField(PatientCodeText, RetailPatientLookupField.Code);
            WirePatientLookupField(PatientMobileText, RetailPatientLookupField.Mobile);
            WirePatientLookupField(PatientNameText, RetailPatientLookupField.Name);

            // Leaving the doctor field tries a silent match without opening a picker.
            DoctorNameText.LostFocus += (_, _) => ResolveRetailDoctor(allowPicker: false);
            DoctorNameText.TextChanged += (_, _) =>
            {
                // Edits made by code while a patient or doctor is applied must not drop the id
                // that was just set.
                if (_resolvingRetailPatient || _loadingRetailPatientFields)
                    return;
                // Any manual edit after a pick drops the doctor id, so a changed name is not saved
                // against the old doctor.
                if (_selectedRetailDoctorId is > 0)
                    _selectedRetailDoctorId = null;
            };

            WireRetailTextBoxAutoHelp();
        }

        private void WireRetailTextBoxAutoHelp()
        {
            // Auto-help opens only while the control is loaded, no picker is showing, and no
            // patient or doctor is being written.
            bool CanOpen() => IsLoaded
                              && !_isHelpWindowOpen
                              && !_resolvingRetailPatient
                              && !_loadingRetailPatientFields;

            // Settings are read each time the delegate runs, so a changed setting takes effect
            // without rewiring.
            bool PatientAutoHelpEnabled()
                => TransactionEntrySettingsService.GetSettings(SettingsScreenKey).RetailPatientAutoHelp;

            AutoHelpService.AttachTextBoxAutoHelp(
                PatientCodeText,
                () => ShowRetailPatientHelp(PatientCodeText),
                () => _selectedRetailPatientId,
                PatientAutoHelpEnabled,
                CanOpen,
                PatientAutoHelpEnabled);

            // The mobile and name fields pass constant false where the code field passes the
            // RetailPatientAutoHelp setting.
            AutoHelpService.AttachTextBoxAutoHelp(
                PatientMobileText,
                () => ShowRetailPatientHelp(PatientMobileText),
                () => _selectedRetailPatientId,
                () => false,
                CanOpen,
                () => false);

            AutoHelpService.AttachTextBoxAutoHelp(
                PatientNameText,
                () => ShowRetailPatientHelp(PatientNameText),
                () => _selectedRetailPatientId,
                () => false,
                CanOpen,
                () => false);

            // The doctor field uses the RetailDoctorAutoHelp setting and always opens an
            // unrestricted picker.
            AutoHelpService.AttachTextBoxAutoHelp(
                DoctorNameText,
                () =>
                {
                    ShowRetailDoctorHelp();
                },
                () => _selectedRetailDoctorId,
                () => TransactionEntrySettingsService.GetSettings(SettingsScreenKey).RetailDoctorAutoHelp,
                CanOpen);
        }

        /// <summary>
        /// Gives one patient field three behaviours. Enter resolves the value with a picker
        /// allowed. Leaving the field resolves it silently, and only when no patient is selected
        /// yet. Any typing clears the selected patient.
        /// </summary>
        private void WirePatientLookupField(TextBox textBox, RetailPatientLookupField field)
        {
            textBox.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;

                // Enter is marked handled so the key goes no further once this field has taken it.
                e.Handled = true;
                // Focus moves on only after a successful resolve; a cancelled duplicate picker
                // leaves the caret in this field.
                if (ResolveRetailPatient(field, textBox.Text, allowPicker: true))
                    MoveAfterRetailHeaderField(textBox);
            };
            textBox.LostFocus += (_, _) =>
            {
                if (_selectedRetailPatientId is not > 0)
                    ResolveRetailPatient(field, textBox.Text, allowPicker: false);
            };
            textBox.TextChanged += (_, _) =>
            {
                if (_resolvingRetailPatient || _loadingRetailPatientFields)
                    return;
                if (_selectedRetailPatientId is > 0)
                    _selectedRetailPatientId = null;
            };
        }

        /// <summary>
        /// Returns false only when a picker was allowed and closed without a choice. Blank input, a
        /// re-entrant call or no matches all return true and change nothing. One match is applied
        /// directly. Several matches with allowPicker false also return true with nothing applied,
        /// e.g. a mobile number shared by two patients.
        /// </summary>
        private bool ResolveRetailPatient(RetailPatientLookupField field, string value, bool allowPicker)
        {
            if (_resolvingRetailPatient || string.IsNullOrWhiteSpace(value))
                return true;

            _resolvingRetailPatient = true;
            try
            {
                var matches = _retailMasterService.FindPatients(field, value);
                if (matches.Count == 0)
                    return true;
                // A single match needs no dialog; with several, the picker decides only when
                // allowed, otherwise selected stays null.
                var selected = matches.Count == 1
                    ? matches[0]
                    : allowPicker ? SelectRetailPatient(matches) : null;
                if (selected == null)
                    return !allowPicker;
                ApplyRetailPatient(selected);
                return true;
            }
            finally
            {
                _resolvingRetailPatient = false;
            }
        }

        /// <summary>
        /// Shows only the patients in matches, sorted by name then code. Returns null if another
        /// help window is open or the user cancels.
        /// </summary>
        private RetailPatient SelectRetailPatient(IReadOnlyList<RetailPatient> matches)
        {
            if (_isHelpWindowOpen)
                return null;

            _isHelpWindowOpen = true;
            try
            {
                // The ids are taken into a plain list so the query filter uses fixed values and
                // not the patient objects.
                var ids = matches.Select(p => p.Id).ToList();
                var theme = new ObtaVex.Services.ThemeService();
                using var ctx = CreateSelectionContext();
                var pickerSvc = new MasterSelectionService(ctx, theme);
                return pickerSvc.ShowEntityHelp<RetailPatient>(
                    "Select Retail Patient",
                    q => q.Where(p => ids.Contains(p.Id)).OrderBy(p => p.Name).ThenBy(p => p.Code),
                    string.Empty,
                    _selectedRetailPatientId,
                    "RetailPatientDuplicateMatch");
            }
            finally
            {
                _isHelpWindowOpen = false;
            }
        }

        /// <summary>
        /// Writes the patient into every header field and chooses a doctor. Both flags are set so
        /// the TextChanged handlers on the rewritten fields keep _selectedRetailPatientId and no
        /// new resolve starts. Null mobile, place or email become empty strings.
        /// </summary>
        private void ApplyRetailPatient(RetailPatient patient)
        {
            _resolvingRetailPatient = true;
            _loadingRetailPatientFields = true;
            try
            {
                _selectedRetailPatientId = patient.Id;
                PatientCodeText.Text = patient.Code;
                PatientMobileText.Text = patient.Mobile ?? string.Empty;
                PatientNameText.Text = patient.Name;
                PatientPlaceText.Text = patient.PlaceOrAddress ?? string.Empty;
                PatientEmailText.Text = patient.Email ?? string.Empty;
                AutoHelpService.NotifyTextBoxMasterSelected(PatientCodeText);
                AutoHelpService.NotifyTextBoxMasterSelected(PatientMobileText);
                AutoHelpService.NotifyTextBoxMasterSelected(PatientNameText);

                // Doctor precedence is the loaded DefaultDoctor, then an active doctor found by
                // DefaultDoctorId, then the patient's last doctor. An inactive or missing default
                // doctor leaves the current doctor unchanged.
                if (patient.DefaultDoctor != null)
                    ApplyRetailDoctor(patient.DefaultDoctor);
                else if (patient.DefaultDoctorId is > 0)
                {
                    using var ctx = Master();
                    var doctor = ctx.RetailDoctors.AsNoTracking()
                        .FirstOrDefault(d => d.Id == patient.DefaultDoctorId && d.IsActive);
                    if (doctor != null)
                        ApplyRetailDoctor(doctor);
                }
                else
                {
                    var last = _retailMasterService.GetLastDoctorForPatient(patient.Id);
                    if (last != null)
                        ApplyRetailDoctor(last);
                }

                // The entry is marked dirty and the history grid is refreshed for the newly set
                // patient id.
                MarkEntryDirty();
                RefreshRetailPatientHistory();
            }
            finally
            {
                // Cleared in the finally so a failed lookup cannot leave the TextChanged handlers
                // switched off.
                _loadingRetailPatientFields = false;
                _resolvingRetailPatient = false;
            }
        }

        /// <summary>
        /// Sets the doctor id and name under _loadingRetailPatientFields, so the doctor TextChanged
        /// handler does not clear the id it has just set.
        /// </summary>
        private void ApplyRetailDoctor(RetailDoctor doctor)
        {
            _loadingRetailPatientFields = true;
            try
            {
                _selectedRetailDoctorId = doctor.Id;
                DoctorNameText.Text = doctor.Name;
                AutoHelpService.NotifyTextBoxMasterSelected(DoctorNameText);
                MarkEntryDirty();
            }
            finally
            {
                _loadingRetailPatientFields = false;
            }
        }

        /// <summary>
        /// Returns true when the doctor field is settled. A blank field clears the id. Text that
        /// matches the selected doctor's name, trimmed and case-insensitive, keeps it. A single
        /// name match is applied. Otherwise it returns false, and when a picker is allowed, one is
        /// queued: restricted to the matches if there are several, unrestricted if there are none.
        /// For example, "sharma" with three matches queues a picker listing those three.
        /// </summary>
        private bool ResolveRetailDoctor(bool allowPicker)
        {
            if (string.IsNullOrWhiteSpace(DoctorNameText.Text))
            {
                _selectedRetailDoctorId = null;
                return true;
            }

            if (_selectedRetailDoctorId is > 0
                && string.Equals(DoctorNameText.Text.Trim(), GetSelectedDoctorName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var matches = _retailMasterService.FindDoctorsByName(DoctorNameText.Text);
            if (matches.Count == 1)
            {
                ApplyRetailDoctor(matches[0]);
                return true;
            }

            if (!allowPicker)
                return false;

            var restrictIds = matches.Count > 1 ? matches.Select(d => d.Id).ToList() : null;
            OpenRetailDoctorHelpDeferred(restrictIds);
            return false;
        }

        /// <summary>
        /// Queued at Input priority so the dialog opens after the current focus or key handling has
        /// finished. Loaded state and the help flag are checked again when it runs. Focus goes to
        /// the items grid only if a doctor ends up selected.
        /// </summary>
        private void OpenRetailDoctorHelpDeferred(IReadOnlyList<int> restrictToIds)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded || _isHelpWindowOpen)
                    return;
                ShowRetailDoctorHelp(restrictToIds);
                if (_selectedRetailDoctorId is > 0)
                    MoveToItemsGrid();
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Returns null when no doctor is selected or the row is gone, so the name comparison in
        /// ResolveRetailDoctor fails and a fresh search runs.
        /// </summary>
        private string GetSelectedDoctorName()
        {
            if (_selectedRetailDoctorId is not > 0)
                return null;
            using var ctx = Master();
            return ctx.RetailDoctors.AsNoTracking()
                .Where(d => d.Id == _selectedRetailDoctorId.Value)
                .Select(d => d.Name)
                .FirstOrDefault();
        }

        /// <summary>
        /// Hands focus movement to the shared helper, which falls through to the items grid when no
        /// later visible header field takes focus.
        /// </summary>
        private void MoveAfterRetailHeaderField(FrameworkElement current)
        {
            TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                current,
                GetVisibleHeaderFields,
                MoveToItemsGrid);
        }

        /// <summary>
        /// With no patient it clears the grid and shows a prompt. Otherwise it binds that patient's
        /// bills and selects the first row if any. The grid null check lets this run before the
        /// history grid exists.
        /// </summary>
        private void RefreshRetailPatientHistory()
        {
            if (!_isRetailMode || RetailPatientHistoryGrid == null)
                return;

            if (_selectedRetailPatientId is not > 0)
            {
                RetailPatientHistoryGrid.ItemsSource = null;
                RetailPatientHistoryStatus.Text = "Enter or select a patient to see previous bills.";
                return;
            }

            var history = _retailMasterService.GetPatientHistory(_selectedRetailPatientId.Value);
            RetailPatientHistoryGrid.ItemsSource = history;
            if (history.Count > 0)
                RetailPatientHistoryGrid.SelectedIndex = 0;

            RetailPatientHistoryStatus.Text = history.Count == 0
                ? $"{PatientNameText.Text}: no previous retail bills."
                : $"{PatientNameText.Text}: {history.Count} previous bill(s), newest first.";
        }

        /// <summary>
        /// The button and a double-click on the grid copy the same selected bill.
        /// </summary>
        private void CopyRetailPatientHistory_Click(object sender, RoutedEventArgs e)
        {
            if (RetailPatientHistoryGrid.SelectedItem is RetailPatientHistoryRow row)
                CopyRetailInvoiceProducts(row.InvoiceId);
        }

        private void RetailPatientHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (RetailPatientHistoryGrid.SelectedItem is RetailPatientHistoryRow row)
                CopyRetailInvoiceProducts(row.InvoiceId);
        }

        /// <summary>
        /// Replaces all return lines with the products of a past bill. It does nothing when the
        /// bill is missing or has no items, and asks for confirmation only when a current line
        /// already has a product. Each line is numbered from 1, treated as salable stock and linked
        /// back to the source invoice and invoice item.
        /// </summary>
        private void CopyRetailInvoiceProducts(int invoiceId)
        {
            var source = _retailMasterService.LoadRetailInvoiceWithItems(invoiceId);
            if (source?.Items == null || source.Items.Count == 0)
                return;

            // The comparison with true treats a null line collection as having no products, so no
            // prompt appears.
            if (_itemViewModels?.Any(i => i.ProductId > 0) == true
                && MessageBox.Show(
                    "Replace the current product lines with all products from the selected bill?",
                    "Copy Patient Bill",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            // Names and no-discount flags are loaded once per distinct product; an unknown product
            // gets an empty name and false for the flag.
            var productIds = source.Items.Select(i => i.ProductId).Distinct().ToList();
            var productNames = LoadProductNames(productIds);
            var noDiscountMap = LoadNoDiscountFlags(productIds);
            _itemViewModels ??= new ObservableCollection<SalesReturnItemViewModel>();
            _itemViewModels.Clear();

            var serial = 0;
            foreach (var item in source.Items)
            {
                var vm = new SalesReturnItemViewModel
                {
                    SerialNo = ++serial,
                    ProductId = item.ProductId,
                    ProductName = productNames.GetValueOrDefault(item.ProductId, string.Empty),
                    BatchNo = item.BatchNo ?? string.Empty,
                    ExpiryDate = item.ExpiryDate,
                    ExpiryText = ExpiryDateService.ToDisplayString(item.ExpiryDate),
                    ReturnQty = item.Qty,
                    FreeQty = item.FreeQty,
                    ConversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor),
                    Rate = item.Rate,
                    NoDiscount = noDiscountMap.GetValueOrDefault(item.ProductId),
                    Disc1 = item.Discount1,
                    Disc2 = item.Discount2,
                    GstRate = item.GSTRate,
                    Mrp = item.Mrp,
                    Disposition = SalesReturnDisposition.Salable,
                    SourceSalesInvoiceId = source.Id,
                    SourceSalesInvoiceItemId = item.Id
                };
                // The change handler is attached before the line is added and recalculated, so
                // later edits on the line update the totals.
                vm.PropertyChanged += OnLinePropertyChanged;
                _itemViewModels.Add(vm);
                RecalculateLine(vm);
            }

            // The grid is rebound because the collection may have been created just above when it
            // was null.
            ItemsGrid.ItemsSource = _itemViewModels;
            MarkEntryDirty();
            RecalculateTotals();
            SafeRefreshGrid();
            MoveToItemsGrid();
        }

        /// <summary>
        /// Selects the cash party in the party combo and sets the bill type to Cash. It stops
        /// silently when no cash party id resolves or its row is not found.
        /// </summary>
        private void ApplyDefaultRetailCashParty()
        {
            ResolveRetailCashPartyId();
            if (_cashPartyId <= 0)
                return;

            using var ctx = Master();
            var party = ctx.Parties.AsNoTracking()
                .Where(p => p.Id == _cashPartyId)
                .Select(p => new { p.Id, p.Name })
                .FirstOrDefault();
            if (party == null)
                return;

            TransactionEntryMasterHelpHelper.ApplyComboSelection(PartyCombo, party.Id, party.Name);
            RetailBillTypeText.Text = BillType.Cash.ToString();
        }

        /// <summary>
        /// The id is cached in _cashPartyId, so the lookup runs only while it is not positive. Any
        /// exception from the ledger service counts as 0. That triggers a fallback to an active
        /// system-account party whose lowercased name contains "cash".
        /// </summary>
        private void ResolveRetailCashPartyId()
        {
            if (_cashPartyId > 0)
                return;

            try
            {
                _cashPartyId = App.Services.GetRequiredService<ISystemLedgerAccountService>()
                    .GetPartyId(SystemLedgerRole.CashAccount);
            }
            catch
            {
                _cashPartyId = 0;
            }

            if (_cashPartyId <= 0)
            {
                using var ctx = Master();
                _cashPartyId = ctx.Parties.AsNoTracking()
                    .Where(p => p.IsActive && p.IsSystemAccount && p.Name.ToLower().Contains("cash"))
                    .Select(p => p.Id)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Applies the doctor configured for this screen when that setting is positive and the
        /// doctor is still active.
        /// </summary>
        private void ApplyDefaultRetailDoctor()
        {
            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (settings.DefaultRetailDoctorId is not > 0)
                return;

            using var ctx = Master();
            var doctor = ctx.RetailDoctors.AsNoTracking()
                .FirstOrDefault(d => d.Id == settings.DefaultRetailDoctorId && d.IsActive);
            if (doctor == null)
                return;

            ApplyRetailDoctor(doctor);
        }

        /// <summary>
        /// The party combo becomes read-only and drops out of the tab order, yet stays hit-testable
        /// and focusable; _retailPartyUnlocked records the locked state.
        /// </summary>
        private void LockRetailPartySelection()
        {
            _retailPartyUnlocked = false;
            PartyCombo.IsReadOnly = true;
            PartyCombo.IsTabStop = false;
            PartyCombo.IsHitTestVisible = true;
            PartyCombo.Focusable = true;
        }
    }
}
