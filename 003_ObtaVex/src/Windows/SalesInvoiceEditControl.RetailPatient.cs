/*
 * Handles the retail-mode parts of the sales invoice editor: it looks up patients and doctors from
 * the header text boxes, moves focus through the header on Enter, copies saved levy values back
 * onto live levy lines, and adds a purchase-indent action to the item grid. A user edit in a
 * patient or doctor box clears the matching selected id. Enter or LostFocus resolves the typed
 * text through the retail master service: one match is applied, and several matches can open a
 * restricted picker. ApplyRetailPatient fills the patient fields, picks a doctor and refreshes the
 * history panel. The shared flags _resolvingRetailPatient, _loadingRetailPatientFields and
 * _isHelpWindowOpen block re-entry and stop code-driven text changes from clearing a selection
 * that was just made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceEditControl : UserControl, ITransactionEntryDraftProvider, ObtaVex.Services.ITransactionPostingSource
    {
        /// <summary>
        /// Matches each saved levy line to a live line by LevyCode, ignoring case. Saved codes with
        /// no live line are skipped, and live lines not in the saved list keep their values. Amount
        /// is always copied; the other four values are copied only when the saved value is present.
        /// If two saved entries share a code, both update the same live line and the later entry
        /// wins.
        /// </summary>
        private void ApplyLevyDraftLines(List<DocumentLevyLineDto>? levyLines)
        {
            // A null or empty list leaves the live levy lines untouched.
            if (levyLines == null || levyLines.Count == 0) return;
            foreach (var saved in levyLines)
            {
                var live = _levyLines.FirstOrDefault(l =>
                    string.Equals(l.LevyCode, saved.LevyCode, StringComparison.OrdinalIgnoreCase));
                if (live == null) continue;
                live.Amount = saved.Amount;
                if (saved.Sign.HasValue) live.Sign = saved.Sign.Value;
                if (saved.GstRate.HasValue) live.GstRate = saved.GstRate.Value;
                // The saved override value is written into the live line's GstAmount.
                if (saved.GstAmountOverride.HasValue) live.GstAmount = saved.GstAmountOverride.Value;
                if (saved.DefaultRate.HasValue) live.DefaultRate = saved.DefaultRate.Value;
            }
        }

        private void PurchaseIndent_Click(object s, RoutedEventArgs e) => AddSelectedPurchaseIndent();

        /// <summary>
        /// The right-click handler selects the row under the pointer before the context menu opens,
        /// so the menu item acts on that row and not on an earlier selection. The ??= keeps any
        /// existing grid context menu and appends to it.
        /// </summary>
        private void WirePurchaseIndentAction()
        {
            ItemsGrid.PreviewMouseRightButtonDown += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject source
                    && ItemsControl.ContainerFromElement(ItemsGrid, source) is DataGridRow row)
                    ItemsGrid.SelectedItem = row.Item;
            };
            ItemsGrid.ContextMenu ??= new ContextMenu();
            var item = new MenuItem { Header = "Add to Purchase Indent (Ctrl+I)" };
            item.Click += (_, _) => AddSelectedPurchaseIndent();
            ItemsGrid.ContextMenu.Items.Add(item);
            ItemsGrid.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.I && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    e.Handled = true;
                    AddSelectedPurchaseIndent();
                }
            };
        }

        /// <summary>
        /// When no row is selected, the item of the current cell is used instead. A null item makes
        /// the ProductId &gt; 0 test false, so the prompt is shown.
        /// </summary>
        private void AddSelectedPurchaseIndent()
        {
            var item = ItemsGrid.SelectedItem as SalesInvoiceItemViewModel
                ?? ItemsGrid.CurrentCell.Item as SalesInvoiceItemViewModel;
            if (item?.ProductId > 0) AddPurchaseIndent(item.ProductId);
            else MessageBox.Show("Select a product row first.", "Purchase Indent");
        }

        /// <summary>
        /// Errors here, such as Single finding no product with the id, are caught and shown as a
        /// warning rather than propagated.
        /// </summary>
        private void AddPurchaseIndent(int productId)
        {
            try
            {
                var suppliers = PurchasePlanningService.Suppliers(_databaseManager, productId);
                // With no mapped supplier the dialog is not opened at all.
                if (suppliers.Count == 0)
                {
                    MessageBox.Show("Map an active supplier in Company / Division Master before adding an indent.", "Purchase Indent");
                    return;
                }
                // The context is declared with using var, so it is disposed only when the try
                // block ends, which is after the modal dialog has closed.
                using var db = _databaseManager.GetMasterContext();
                var product = db.Products.Single(p => p.Id == productId);
                var dialog = new PurchaseIndentDialog(product.ItemName, product.Pack, suppliers);
                DialogOwnerHelper.TrySetOwner(dialog, null);
                // The save callback captures productId. The dialog supplies the supplier, quantity
                // and note when it asks to save.
                dialog.SaveRequested = async (supplier, qty, note) => await _transactionEngine.SavePurchaseIndent(productId, supplier, qty, note);
                dialog.ShowDialog();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message, "Purchase Indent", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Returns true when the Enter key was consumed. It acts only in retail mode, on a plain
        /// Enter, when focus is outside the item grid and inside one of the visible header fields.
        /// The event is marked handled before the field-specific action runs.
        /// </summary>
        private bool TryHandleRetailEnterKey(KeyEventArgs e)
        {
            if (!_isRetailMode || e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None)
                return false;
            if (TransactionEntryUiHelper.IsKeyboardFocusInGrid(ItemsGrid))
                return false;

            var focus = Keyboard.FocusedElement as DependencyObject;
            var field = GetVisibleHeaderFields().FirstOrDefault(field =>
                ReferenceEquals(field, focus) || TransactionEntryFocusShortcuts.IsFocusWithin(focus, field));
            if (field == null) return false;
            e.Handled = true;

            // The patient code box advances only when resolution succeeds. Resolution fails when
            // several patients match and the picker closes without a choice, so focus stays on the
            // code for correction.
            if (ReferenceEquals(field, PatientCodeText))
            {
                if (ResolveRetailPatient(RetailPatientLookupField.Code, PatientCodeText.Text, true))
                    MoveAfterRetailHeaderField(PatientCodeText);
                return true;
            }

            // The mobile and name boxes do no direct lookup on Enter here; matching for them comes
            // from the suggest list attached on focus.
            if (ReferenceEquals(field, PatientMobileText))
            {
                MoveAfterRetailHeaderField(PatientMobileText);
                return true;
            }

            if (ReferenceEquals(field, PatientNameText))
            {
                MoveAfterRetailHeaderField(PatientNameText);
                return true;
            }

            // After a resolved doctor, focus jumps straight to the item grid. On failure the
            // deferred picker, if opened, moves focus itself.
            if (ReferenceEquals(field, DoctorNameText))
            {
                if (ResolveRetailDoctor(true))
                    MoveToItemsGrid();
                return true;
            }

            // A series combo without a valid selection opens the series help instead of moving on.
            if (ReferenceEquals(field, SeriesCombo) && !MasterComboNavigationHelper.HasValidSelection(SeriesCombo))
            {
                ShowSeriesHelp();
                return true;
            }

            MoveAfterRetailHeaderField((FrameworkElement)field);
            return true;
        }

        private void InitializeRetailPatientSidePanel()
        {
            RetailPatientHistoryPanel.Visibility = Visibility.Visible;
            RetailPatientHistorySplitter.Visibility = Visibility.Visible;
            // Resolves only when no patient is selected yet. It tries the first non-blank box in
            // the order code, mobile, name, and never offers a picker, so ambiguous matches leave
            // no patient chosen.
            if (_selectedRetailPatientId is not > 0)
            {
                if (!string.IsNullOrWhiteSpace(PatientCodeText.Text))
                    ResolveRetailPatient(RetailPatientLookupField.Code, PatientCodeText.Text, false);
                else if (!string.IsNullOrWhiteSpace(PatientMobileText.Text))
                    ResolveRetailPatient(RetailPatientLookupField.Mobile, PatientMobileText.Text, false);
                else if (!string.IsNullOrWhiteSpace(PatientNameText.Text))
                    ResolveRetailPatient(RetailPatientLookupField.Name, PatientNameText.Text, false);
            }
            // Runs after resolution, so a patient found by the lookup blocks auto-generation of a
            // new code.
            PrepareNextRetailPatientCode();
            RefreshRetailPatientHistory();
        }

        private void PrepareNextRetailPatientCode()
        {
            // A new code is generated only in retail mode, with no patient selected, a blank code
            // box and the RetailPatientCodeAuto setting on.
            if (!_isRetailMode || _selectedRetailPatientId is > 0 || !string.IsNullOrWhiteSpace(PatientCodeText.Text))
                return;
            var settings = TransactionEntrySettingsService.GetSettings(SettingsScreenKey);
            if (!settings.RetailPatientCodeAuto) return;
            PatientCodeText.Text = _retailMasterService.GetNextPatientCode();
        }

        // ── Retail patient help windows ────────────────────────────────────

        private void ShowRetailPatientHelp(FrameworkElement? sourceField = null)
        {
            // The flag is set before the modal picker opens and cleared in finally. A second
            // request raised while the picker is showing, from auto-help or Enter, therefore
            // returns at once.
            if (!_isRetailMode || _isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var db = CreateSelectionContext();
                var selectionService = new MasterSelectionService(db, theme);
                // With a patient already selected the search starts blank. Otherwise it is seeded
                // with the name text, falling back to the mobile text when the name is blank.
                var seed = _selectedRetailPatientId > 0 ? string.Empty :
                    (string.IsNullOrWhiteSpace(PatientNameText.Text) ? PatientMobileText.Text : PatientNameText.Text);
                var result = selectionService.ShowEntityHelp<ObtaVex.Models.RetailPatient>(
                    "Select Retail Patient",
                    q => q.Where(p => p.IsActive).OrderBy(p => p.Name).ThenBy(p => p.Code),
                    initialSearchText: seed,
                    initialSelectedId: _selectedRetailPatientId,
                    settingsKey: "RetailPatient",
                    masterEditKey: "RetailPatient");
                if (result == null) return;
                // Reloads the patient through the service and falls back to the row returned by
                // the picker when that lookup gives null.
                var selected = _retailMasterService.GetPatient(result.Id) ?? result;
                ApplyRetailPatient(selected);
                // Continues from the field that opened the help, or from the name box when none
                // was given.
                MoveAfterRetailHeaderField(sourceField ?? PatientNameText);
            }
            finally { _isHelpWindowOpen = false; }
        }

        private void ShowRetailDoctorHelp(IReadOnlyList<int>? restrictToIds = null)
        {
            // Shares the same open-window guard as the patient help, so at most one of these
            // pickers runs at a time.
            if (!_isRetailMode || _isHelpWindowOpen) return;
            _isHelpWindowOpen = true;
            try
            {
                var theme = new ThemeService();
                using var db = CreateSelectionContext();
                var selectionService = new MasterSelectionService(db, theme);
                var result = selectionService.ShowEntityHelp<ObtaVex.Models.RetailDoctor>(
                    "Select Doctor",
                    q =>
                    {
                        q = q.Where(d => d.IsActive);
                        // A non-empty id list limits the picker to those doctors and starts with a
                        // blank search, so every candidate is visible. Otherwise the typed doctor
                        // name seeds the search, unless a doctor is already selected.
                        if (restrictToIds is { Count: > 0 })
                            q = q.Where(d => restrictToIds.Contains(d.Id));
                        return q.OrderBy(d => d.Name).ThenBy(d => d.Code);
                    },
                    initialSearchText: restrictToIds is { Count: > 0 } ? string.Empty :
                        (_selectedRetailDoctorId > 0 ? string.Empty : DoctorNameText.Text),
                    initialSelectedId: _selectedRetailDoctorId,
                    settingsKey: "RetailDoctor",
                    masterEditKey: "RetailDoctor");
                if (result == null) return;
                ApplyRetailDoctor(result);
            }
            finally { _isHelpWindowOpen = false; }
        }

        // ── Retail patient lookup ──

        private void WireRetailPatientLookupAndNavigation()
        {
            // The wired flag makes this method run once, so later calls do not attach duplicate
            // handlers.
            if (!_isRetailMode || _retailPatientLookupWired) return;
            _retailPatientLookupWired = true;

            WirePatientLookupField(PatientCodeText, RetailPatientLookupField.Code);
            WirePatientLookupField(PatientMobileText, RetailPatientLookupField.Mobile);
            WirePatientLookupField(PatientNameText, RetailPatientLookupField.Name);
            // The suggest list is attached on focus for mobile and name only; the code box
            // resolves by exact lookup instead.
            PatientMobileText.GotFocus += (_, _) => AttachPatientSuggest(PatientMobileText);
            PatientNameText.GotFocus += (_, _) => AttachPatientSuggest(PatientNameText);
            // Place and email take part in no lookup; editing them only marks the entry dirty.
            PatientPlaceText.TextChanged += (_, _) => MarkEntryDirty();
            PatientEmailText.TextChanged += (_, _) => MarkEntryDirty();

            // Leaving the doctor box resolves the name without a picker, so focus changes never
            // raise a modal window.
            DoctorNameText.LostFocus += (_, _) => ResolveRetailDoctor(false);
            DoctorNameText.TextChanged += (_, _) =>
            {
                // Text set by ApplyRetailPatient or ApplyRetailDoctor runs under these flags and
                // must not clear the id it has just stored. Only user edits drop the selected
                // doctor.
                if (_resolvingRetailPatient || _loadingRetailPatientFields) return;
                if (_selectedRetailDoctorId > 0)
                    _selectedRetailDoctorId = null;
            };

            WireRetailTextBoxAutoHelp();
        }

        private void WireRetailTextBoxAutoHelp()
        {
            // Help may open only once the control is loaded, no picker is showing and no patient
            // or doctor is being applied. The RetailPatientAutoHelp setting is read through
            // GetSettings each time the delegate runs.
            bool CanOpen() => IsLoaded && !_isHelpWindowOpen && !_resolvingRetailPatient && !_loadingRetailPatientFields;
            bool PatientAutoHelpEnabled() => TransactionEntrySettingsService.GetSettings(SettingsScreenKey).RetailPatientAutoHelp;

            AutoHelpService.AttachTextBoxAutoHelp(
                PatientCodeText,
                () => ShowRetailPatientHelp(PatientCodeText),
                () => _selectedRetailPatientId,
                PatientAutoHelpEnabled,
                CanOpen,
                PatientAutoHelpEnabled);
            // The mobile and name boxes pass constant false in the two positions where the code
            // box passes the RetailPatientAutoHelp setting.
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
            // The doctor box passes the RetailDoctorAutoHelp setting and null for the last
            // argument.
            AutoHelpService.AttachTextBoxAutoHelp(
                DoctorNameText,
                () => ShowRetailDoctorHelp(),
                () => _selectedRetailDoctorId,
                () => TransactionEntrySettingsService.GetSettings(SettingsScreenKey).RetailDoctorAutoHelp,
                CanOpen,
                null);
        }

        private void WirePatientLookupField(TextBox textBox, RetailPatientLookupField field)
        {
            textBox.PreviewKeyDown += (_, e) =>
            {
                // While the suggest popup is open, Enter is left for the popup to handle.
                if (e.Key != Key.Enter || _patientSuggest.IsOpen)
                    return;
                e.Handled = true;
                // Mobile and name advance without resolving. The code box resolves with a picker
                // allowed and advances only on success.
                if (field is RetailPatientLookupField.Mobile or RetailPatientLookupField.Name ||
                    ResolveRetailPatient(field, textBox.Text, allowPicker: true))
                    MoveAfterRetailHeaderField(textBox);
            };
            // Leaving the code box resolves the typed code without a picker, but only when no
            // patient is selected yet.
            if (field == RetailPatientLookupField.Code)
                textBox.LostFocus += (_, _) => { if (_selectedRetailPatientId is not > 0) ResolveRetailPatient(field, textBox.Text, false); };
            textBox.TextChanged += (_, _) =>
            {
                if (_resolvingRetailPatient || _loadingRetailPatientFields) return;
                // A user edit to any of the three patient boxes drops the selected patient id, so
                // the entry no longer counts as linked.
                if (_selectedRetailPatientId > 0)
                    _selectedRetailPatientId = null;
            };
        }

        private void AttachPatientSuggest(TextBox textBox)
        {
            // Skipped while a patient is being applied, because focus changes during that work
            // must not re-attach the suggest list.
            if (_resolvingRetailPatient || _loadingRetailPatientFields)
                return;

            // Searches up to 12 patients by the typed text. Picking one reloads the full patient
            // and advances focus. The last argument is true only when no patient is selected.
            _patientSuggest.Attach(
                textBox,
                text => _retailMasterService.SearchPatients(text, 12),
                patient => { ApplyRetailPatient(_retailMasterService.GetPatient(patient.Id) ?? patient); MoveAfterRetailHeaderField(textBox); },
                !(_selectedRetailPatientId is > 0));
        }

        /// <summary>
        /// Returns false only when a picker was allowed, several patients matched and no choice was
        /// made. Blank input, re-entry, no match and a single match all return true. For example,
        /// three matches with a cancelled picker return false, while three matches with allowPicker
        /// false return true with nothing applied.
        /// </summary>
        private bool ResolveRetailPatient(RetailPatientLookupField field, string value, bool allowPicker)
        {
            if (_resolvingRetailPatient || string.IsNullOrWhiteSpace(value)) return true;
            _resolvingRetailPatient = true;
            try
            {
                var matches = _retailMasterService.FindPatients(field, value);
                if (matches.Count == 0) return true;
                var selected = matches.Count == 1 ? matches[0] : allowPicker ? SelectRetailPatient(matches) : null;
                if (selected == null) return !allowPicker;
                ApplyRetailPatient(selected);
                return true;
            }
            finally { _resolvingRetailPatient = false; }
        }

        private ObtaVex.Models.RetailPatient? SelectRetailPatient(IReadOnlyList<ObtaVex.Models.RetailPatient> matches)
        {
            // Returns null, which counts as no choice, when another help window is already open.
            if (_isHelpWindowOpen) return null;
            var ids = matches.Select(p => p.Id).ToList();
            _isHelpWindowOpen = true;
            try
            {
                using var db = CreateSelectionContext();
                var service = new MasterSelectionService(db, new ThemeService());
                // The picker lists only the matched ids and uses its own settings key, apart from
                // the general patient help.
                return service.ShowEntityHelp<ObtaVex.Models.RetailPatient>(
                    "Select Retail Patient",
                    q => q.Where(p => ids.Contains(p.Id)).OrderBy(p => p.Name).ThenBy(p => p.Code),
                    initialSearchText: string.Empty,
                    initialSelectedId: _selectedRetailPatientId,
                    settingsKey: "RetailPatientDuplicateMatch");
            }
            finally { _isHelpWindowOpen = false; }
        }

        private void ApplyRetailPatient(ObtaVex.Models.RetailPatient patient)
        {
            // Both flags and the suggest suppression stay on while the text boxes are filled, so
            // their TextChanged handlers do not clear the new id or reopen suggestions. The
            // finally block restores them even if the doctor lookup throws.
            _resolvingRetailPatient = true;
            _loadingRetailPatientFields = true;
            _patientSuggest.Suppress = true;
            try
            {
                // The id is stored before the texts change, so the handlers see a patient as
                // selected.
                _selectedRetailPatientId = patient.Id;
                PatientCodeText.Text = patient.Code;
                PatientMobileText.Text = patient.Mobile ?? string.Empty;
                PatientNameText.Text = patient.Name;
                PatientPlaceText.Text = patient.PlaceOrAddress ?? string.Empty;
                PatientEmailText.Text = patient.Email ?? string.Empty;
                AutoHelpService.NotifyTextBoxMasterSelected(PatientCodeText);
                AutoHelpService.NotifyTextBoxMasterSelected(PatientMobileText);
                AutoHelpService.NotifyTextBoxMasterSelected(PatientNameText);

                // Doctor order: a loaded DefaultDoctor, then DefaultDoctorId looked up among
                // active doctors, then the last doctor used for the patient. An inactive or
                // missing default leaves the current doctor unchanged and does not fall back to
                // the last doctor.
                if (patient.DefaultDoctor != null) ApplyRetailDoctor(patient.DefaultDoctor);
                else if (patient.DefaultDoctorId is > 0)
                {
                    using var db = Master();
                    var doc = db.RetailDoctors.AsNoTracking()
                        .FirstOrDefault(d => d.Id == patient.DefaultDoctorId.Value && d.IsActive);
                    if (doc != null) ApplyRetailDoctor(doc);
                }
                else
                {
                    var doc = _retailMasterService.GetLastDoctorForPatient(patient.Id);
                    if (doc != null) ApplyRetailDoctor(doc);
                }

                MarkEntryDirty();
                RefreshRetailPatientHistory();
            }
            finally
            {
                _patientSuggest.Suppress = false;
                _loadingRetailPatientFields = false;
                _resolvingRetailPatient = false;
            }
        }

        private void ApplyRetailDoctor(ObtaVex.Models.RetailDoctor doctor)
        {
            // The flag stops the doctor TextChanged handler from clearing the id set here. When
            // called from ApplyRetailPatient, the finally block resets the flag early, but
            // _resolvingRetailPatient stays set and the handlers also check it.
            _loadingRetailPatientFields = true;
            try
            {
                _selectedRetailDoctorId = doctor.Id;
                DoctorNameText.Text = doctor.Name;
                AutoHelpService.NotifyTextBoxMasterSelected(DoctorNameText);
                MarkEntryDirty();
            }
            finally { _loadingRetailPatientFields = false; }
        }

        private bool ResolveRetailDoctor(bool allowPicker)
        {
            // An empty doctor box clears the selection and counts as resolved.
            if (string.IsNullOrWhiteSpace(DoctorNameText.Text))
            {
                _selectedRetailDoctorId = null;
                return true;
            }
            // Skips the lookup when the trimmed text still equals, ignoring case, the stored name
            // of the selected doctor.
            if (_selectedRetailDoctorId is > 0 &&
                string.Equals(DoctorNameText.Text.Trim(), GetSelectedDoctorName(), StringComparison.OrdinalIgnoreCase))
                return true;
            // Exactly one name match is applied. Otherwise the method returns false, and when a
            // picker is allowed it defers one. Several matches restrict the picker to their ids;
            // zero matches pass null, giving the full active list. For example, two doctors
            // matching the typed name give a picker with those two ids.
            var matches = _retailMasterService.FindDoctorsByName(DoctorNameText.Text);
            if (matches.Count == 1) { ApplyRetailDoctor(matches[0]); return true; }
            if (!allowPicker) return false;
            var candidateIds = matches.Count > 1 ? matches.Select(d => d.Id).ToList() : null;
            OpenRetailDoctorHelpDeferred(candidateIds);
            return false;
        }

        /// <summary>
        /// Metrics / animations of the modal master picker can throw if opened while
        /// LostFocus or the current key event is still unwinding; defer to the dispatcher at Input priority.
        /// </summary>
        private void OpenRetailDoctorHelpDeferred(IReadOnlyList<int>? restrictToIds)
        {
            // Checks IsLoaded and the help flag again because state may change before the queued
            // call runs. It moves to the grid only if a doctor ends up selected.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!IsLoaded || _isHelpWindowOpen) return;
                ShowRetailDoctorHelp(restrictToIds);
                if (_selectedRetailDoctorId is > 0)
                    MoveToItemsGrid();
            });
        }

        private string? GetSelectedDoctorName()
        {
            // Returns null when no doctor is selected or the stored id is no longer found.
            if (_selectedRetailDoctorId is not > 0) return null;
            using var db = Master();
            return db.RetailDoctors.AsNoTracking().Where(d => d.Id == _selectedRetailDoctorId.Value).Select(d => d.Name).FirstOrDefault();
        }

        private void MoveAfterRetailHeaderField(FrameworkElement current)
        {
            // The helper receives the field list as a delegate, so it reads the visible fields at
            // the time of the move, with the item grid as the fallback target.
            TransactionEntryMasterHelpHelper.AdvanceHeaderAfterMasterPick(
                current,
                GetVisibleHeaderFields,
                MoveToItemsGrid);
        }
    }
}
