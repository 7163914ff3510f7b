/*
 * Runs the apply and preview steps of three bulk tools: changing fields on many master or voucher
 * rows, deleting many rows, and merging one master into another. Each click handler checks the
 * selection and, for changes, the user's privileges, asks for confirmation, then disables the view
 * while it awaits the bulk engine. The handler then writes the returned result, or the exception
 * message, through AppendLog. The handlers rely on state held elsewhere in the class: the chosen
 * options, the id lists _editIds and _deleteIds, and the picked lookup ids such as _areaId.
 * PickMergeTarget fills _mergeFromId and _mergeToId, and both merge handlers need those before
 * they can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels;

namespace ObtaVex.Views.Utilities
{
    public partial class BulkToolsView : UserControl
    {
        /// <summary>
        /// Builds a readable list of the ticked fields, confirms it, then sends one master or
        /// transaction edit request whose Set flags follow the same conditions as that list.
        /// </summary>
        private async void ApplyEdit_Click(object sender, RoutedEventArgs e)
        {
            // SECURITY: editing masters needs the edit-masters privilege;
            // vouchers are checked against edit-transactions below.
            if (!UserAuthorization.CanEditMasters)
            {
                // Without master rights, only a master option is stopped here. A voucher option is
                // checked against the edit-transactions privilege inside the try, and a null
                // option is stopped by the null check below.
                if (SelectedEdit?.IsMaster == true)
                {
                    MessageBox.Show("You do not have permission to edit masters.", "Access Denied",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // The row-count check runs before the option null check, so an empty selection gets a
            // message even when no option is chosen.
            if (_editIds.Count == 0)
            {
                MessageBox.Show("Choose the rows in step 2 first.", "Change fields",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var opt = SelectedEdit;
            if (opt == null) return;

            // Panel visibility decides which field group counts, so a box left ticked in a hidden
            // panel is left out of both the summary and the request.
            var party = (PartyEditFields.Visibility == Visibility.Visible);
            var product = (ProductEditFields.Visibility == Visibility.Visible);

            // Work out which fields the operator ticked, so the confirmation
            // shows exactly what will change.
            var planned = new List<string>();
            // Adds "label: text" only for a ticked box and shows empty or whitespace text as
            // "(blank)". For example, a ticked City with an empty box adds "City: (blank)". The
            // summary shows the box text, while the request carries the separately held id such as
            // _cityId.
            void Tick(bool box, string label, string text)
            {
                if (!box) return;
                planned.Add(label + ": " + (string.IsNullOrWhiteSpace(text) ? "(blank)" : text));
            }

            Tick(party && SetAreaCheck.IsChecked == true, "Area", AreaValueBox.Text);
            Tick(party && SetCityCheck.IsChecked == true, "City", CityValueBox.Text);
            Tick(party && SetStateCheck.IsChecked == true, "State", StateValueBox.Text);
            Tick(party && SetRootCheck.IsChecked == true, "Route", RootValueBox.Text);
            Tick(party && SetCategoryCheck.IsChecked == true, "Party category", CategoryValueBox.Text);
            Tick(party && SetGroupCheck.IsChecked == true, "Account head", GroupValueBox.Text);
            Tick(party && SetSalesmanCheck.IsChecked == true, "Salesman", SalesmanValueBox.Text);
            Tick(party && SetDeliveryManCheck.IsChecked == true, "Delivery man", DeliveryManValueBox.Text);
            Tick(product && SetDivisionCheck.IsChecked == true, "Company division", DivisionValueBox.Text);
            Tick(product && SetItemGroupCheck.IsChecked == true, "Item group", ItemGroupValueBox.Text);
            Tick(product && SetItemCategoryCheck.IsChecked == true, "Item category", ItemCategoryValueBox.Text);
            Tick(product && SetHsnCheck.IsChecked == true, "HSN", HsnValueBox.Text);
            Tick(product && SetTaxCheck.IsChecked == true, "Tax", TaxValueBox.Text);
            Tick(product && SetDrugSaltCheck.IsChecked == true, "Drug / salt", DrugSaltValueBox.Text);
            Tick(product && SetDrugScheduleCheck.IsChecked == true, "Drug schedule", DrugScheduleValueBox.Text);
            // Active is a yes/no choice rather than a text value, so it is added directly instead
            // of through Tick.
            if (ActiveEditRow.Visibility == Visibility.Visible && SetActiveCheck.IsChecked == true)
                planned.Add("Active: " + (ActiveValueCheck.IsChecked == true ? "yes" : "no"));

            // Transaction fields — the fixed set only (party, date, salesman).
            if (TxnFieldsBox.Visibility == Visibility.Visible)
            {
                // Voucher fields count only while their panel is visible, matching the Set flags
                // built for the transaction request.
                Tick(SetTxnPartyCheck.IsChecked == true, "Party", TxnPartyValueBox.Text);
                // A missing date becomes an empty string, which Tick shows as "(blank)".
                Tick(SetTxnDateCheck.IsChecked == true, "Document date",
                    TxnDatePicker.SelectedDate?.ToString("dd-MM-yyyy") ?? "");
                Tick(SetTxnSalesmanCheck.IsChecked == true, "Salesman", TxnSalesmanValueBox.Text);
            }

            // With nothing ticked, nothing is sent to the engine.
            if (planned.Count == 0)
            {
                MessageBox.Show("Tick at least one field to replace.", "Change fields",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // For example, 12 chosen rows with City and Tax ticked give "Update 12 <label>
            // row(s)?" followed by one line for each ticked field.
            if (MessageBox.Show(
                    $"Update {_editIds.Count} {opt.Label} row(s)?\n\n" + string.Join("\n", planned),
                    "Confirm changes", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Disabling the view blocks a second click while the await is pending. The finally
            // block re-enables it, including after the early returns inside the try.
            IsEnabled = false;
            try
            {
                BulkOpResult result;
                // The master path needs both IsMaster and a MasterKind. An IsMaster option without
                // a kind falls through to the TxnKind test.
                if (opt.IsMaster && opt.MasterKind != null)
                {
                    // Every id is sent whether or not it is ticked; the matching Set flag decides
                    // which ones apply. IsActive is null when Active is not ticked, and true or
                    // false when it is.
                    result = await _engine.MultiEditMastersAsync(new BulkMasterEditRequest
                    {
                        Kind = opt.MasterKind.Value,
                        Ids = _editIds,
                        SetAreaId = party && SetAreaCheck.IsChecked == true, AreaId = _areaId,
                        SetCityId = party && SetCityCheck.IsChecked == true, CityId = _cityId,
                        SetStateId = party && SetStateCheck.IsChecked == true, StateId = _stateId,
                        SetRootId = party && SetRootCheck.IsChecked == true, RootId = _rootId,
                        SetCategoryId = party && SetCategoryCheck.IsChecked == true, CategoryId = _categoryId,
                        SetLedgerAccountGroupId = party && SetGroupCheck.IsChecked == true, LedgerAccountGroupId = _groupId,
                        SetSalesmanId = party && SetSalesmanCheck.IsChecked == true, SalesmanId = _salesmanId,
                        SetDeliveryManId = party && SetDeliveryManCheck.IsChecked == true, DeliveryManId = _deliveryManId,
                        SetCompanyDivisionId = product && SetDivisionCheck.IsChecked == true, CompanyDivisionId = _divisionId,
                        SetItemGroupId = product && SetItemGroupCheck.IsChecked == true, ItemGroupId = _itemGroupId,
                        SetItemCategoryId = product && SetItemCategoryCheck.IsChecked == true, ItemCategoryId = _itemCategoryId,
                        SetHsnId = product && SetHsnCheck.IsChecked == true, HsnId = _hsnId,
                        SetTaxId = product && SetTaxCheck.IsChecked == true, TaxId = _taxId,
                        SetDrugSaltId = product && SetDrugSaltCheck.IsChecked == true, DrugSaltId = _drugSaltId,
                        SetDrugScheduleId = product && SetDrugScheduleCheck.IsChecked == true, DrugScheduleId = _drugScheduleId,
                        IsActive = ActiveEditRow.Visibility == Visibility.Visible && SetActiveCheck.IsChecked == true
                            ? ActiveValueCheck.IsChecked == true : null
                    });
                }
                else if (opt.TxnKind != null)
                {
                    // SECURITY: balance editing — multi-edit changes data in
                    // posted vouchers, so it needs the edit-transactions
                    // privilege.
                    if (!UserAuthorization.CanEditTransactions)
                    {
                        // Returning here is inside the try, so the finally block still re-enables
                        // the view.
                        MessageBox.Show("You do not have permission to edit transactions.", "Access Denied",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    // DocumentDate is passed straight from the picker's nullable SelectedDate, and
                    // SetDocumentDate alone marks whether it applies.
                    result = await _engine.MultiEditTransactionsAsync(new BulkTransactionEditRequest
                    {
                        Kind = opt.TxnKind.Value,
                        Ids = _editIds,
                        SetPartyId = TxnFieldsBox.Visibility == Visibility.Visible && SetTxnPartyCheck.IsChecked == true,
                        PartyId = _txnPartyId,
                        SetDocumentDate = TxnFieldsBox.Visibility == Visibility.Visible && SetTxnDateCheck.IsChecked == true,
                        DocumentDate = TxnDatePicker.SelectedDate,
                        SetSalesmanId = TxnFieldsBox.Visibility == Visibility.Visible && SetTxnSalesmanCheck.IsChecked == true,
                        SalesmanId = _txnSalesmanId
                    });
                }
                else { return; }
                // AppendLog is called with either a BulkOpResult or a plain string, as the catch
                // block shows.
                AppendLog(result);
            }
            catch (Exception ex)
            {
                // Exceptions are caught and logged because an exception escaping an async void
                // handler would be raised on the UI dispatcher rather than returned to a caller.
                AppendLog("Error: " + ex.Message);
            }
            finally
            {
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Sends the chosen ids to the engine's preview call for masters or vouchers and logs the
        /// result. No privilege check is made before it.
        /// </summary>
        private async void PreviewDelete_Click(object sender, RoutedEventArgs e)
        {
            var opt = SelectedDelete;
            if (opt == null) return;
            if (_deleteIds.Count == 0)
            {
                MessageBox.Show("Choose the rows first, then check which ones can be deleted.", "Delete many",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            IsEnabled = false;
            try
            {
                // A non-master option goes to the transaction preview. If TxnKind were null there,
                // .Value would throw InvalidOperationException, which the catch logs.
                BulkOpResult r = opt.IsMaster && opt.MasterKind != null
                    ? await _engine.PreviewDeleteMastersAsync(opt.MasterKind.Value, _deleteIds)
                    : await _engine.PreviewDeleteTransactionsAsync(opt.TxnKind!.Value, _deleteIds);
                AppendLog(r);
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);
            }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Checks the selection, the privilege for the option's side and the user's confirmation,
        /// then runs the master or transaction multi-delete.
        /// </summary>
        private async void ApplyDelete_Click(object sender, RoutedEventArgs e)
        {
            var opt = SelectedDelete;
            if (opt == null) return;
            if (_deleteIds.Count == 0)
            {
                MessageBox.Show("Choose the rows first.", "Delete many", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // SECURITY: balance editing — masters and vouchers each need their privilege.
            if (opt.IsMaster && !UserAuthorization.CanEditMasters)
            {
                MessageBox.Show("You do not have permission to delete masters.", "Access Denied",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Voucher deletion is checked against CanDeleteTransactions, a different privilege
            // from the CanEditTransactions used for multi-edit.
            if (!opt.IsMaster && !UserAuthorization.CanDeleteTransactions)
            {
                MessageBox.Show("You do not have permission to delete transactions.", "Access Denied",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The confirmation tells the operator that rows still in use will be skipped and
            // points to the preview for the list beforehand.
            if (MessageBox.Show(
                    $"Delete {_deleteIds.Count} chosen {opt.Label} row(s)?\n\nRows that are still used will be skipped. " +
                    "Check first if you want the list before deleting.",
                    "Confirm Multi-Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsEnabled = false;
            try
            {
                // Uses the same master-or-transaction branching as the preview, so both steps go
                // to the same side of the engine.
                BulkOpResult r = opt.IsMaster && opt.MasterKind != null
                    ? await _engine.MultiDeleteMastersAsync(opt.MasterKind.Value, _deleteIds)
                    : await _engine.MultiDeleteTransactionsAsync(opt.TxnKind!.Value, _deleteIds);
                AppendLog(r);
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);
            }
            finally { IsEnabled = true; }
        }

        // ==================================================================
        //  MERGE
        // ==================================================================

        private void PickMergeFrom_Click(object sender, RoutedEventArgs e) => PickMergeTarget(true);
        /// <summary>
        /// Both pick buttons share one picker, and the flag chooses whether the result fills the
        /// From slot or the To slot.
        /// </summary>
        private void PickMergeTo_Click(object sender, RoutedEventArgs e) => PickMergeTarget(false);

        /// <summary>
        /// Opens the entity picker for the merge kind, then stores the picked row's id and a "Code
        /// — Name" label in the chosen slot.
        /// </summary>
        private void PickMergeTarget(bool isFrom)
        {
            // A missing merge option, or one without a MasterKind, makes the button do nothing.
            if (SelectedMerge?.MasterKind == null) return;
            var kind = SelectedMerge.MasterKind.Value;

            // Each pick opens a new master context, and the finally block disposes it, including
            // when the picker is cancelled.
            var db = _db.GetMasterContext();
            try
            {
                var svc = new MasterSelectionService(db, _theme);
                // Maps each master kind to its entity type and picker title. An unmapped kind
                // yields null and is treated like a cancelled pick.
                object picked = kind switch
                {
                    BulkMasterKind.Party => svc.ShowEntityHelp<Party>("Select Party"),
                    BulkMasterKind.Product => svc.ShowEntityHelp<Product>("Select Product"),
                    BulkMasterKind.LedgerAccountGroup => svc.ShowEntityHelp<LedgerAccountGroup>("Select Account Group"),
                    BulkMasterKind.LedgerGroup => svc.ShowEntityHelp<LedgerGroup>("Select Ledger Group"),
                    BulkMasterKind.Area => svc.ShowEntityHelp<Area>("Select Area"),
                    BulkMasterKind.City => svc.ShowEntityHelp<City>("Select City"),
                    BulkMasterKind.State => svc.ShowEntityHelp<State>("Select State"),
                    BulkMasterKind.Root => svc.ShowEntityHelp<Root>("Select Route"),
                    BulkMasterKind.Category => svc.ShowEntityHelp<Category>("Select Category"),
                    BulkMasterKind.Salesman => svc.ShowEntityHelp<Salesman>("Select Salesman"),
                    BulkMasterKind.DeliveryMan => svc.ShowEntityHelp<DeliveryMan>("Select Delivery Man"),
                    BulkMasterKind.Transport => svc.ShowEntityHelp<Transport>("Select Transport"),
                    BulkMasterKind.CompanyDivision => svc.ShowEntityHelp<CompanyDivision>("Select Division"),
                    BulkMasterKind.MainCompany => svc.ShowEntityHelp<MainCompany>("Select Company"),
                    BulkMasterKind.ItemGroup => svc.ShowEntityHelp<ItemGroup>("Select Item Group"),
                    BulkMasterKind.ItemCategory => svc.ShowEntityHelp<ItemCategory>("Select Item Category"),
                    BulkMasterKind.DrugSalt => svc.ShowEntityHelp<DrugSalt>("Select Drug Salt"),
                    BulkMasterKind.DrugSchedule => svc.ShowEntityHelp<DrugSchedule>("Select Drug Schedule"),
                    BulkMasterKind.HSN => svc.ShowEntityHelp<HSN>("Select HSN"),
                    BulkMasterKind.Tax => svc.ShowEntityHelp<Tax>("Select Tax"),
                    BulkMasterKind.RetailPatient => svc.ShowEntityHelp<RetailPatient>("Select Retail Patient"),
                    BulkMasterKind.RetailDoctor => svc.ShowEntityHelp<RetailDoctor>("Select Retail Doctor"),
                    _ => null
                };
                if (picked == null) return;

                var id = ExtractId(picked);
                // Builds the label by reflection from Code and from Name, falling back to
                // ItemName. For example, Code "P01" and Name "Alpha" give "P01 — Alpha". A missing
                // Code leaves the label starting with " — ", because a null in string
                // concatenation adds nothing.
                var label = (picked.GetType().GetProperty("Code")?.GetValue(picked)?.ToString() ?? "") +
                            " — " +
                            (picked.GetType().GetProperty("Name")?.GetValue(picked) ??
                             picked.GetType().GetProperty("ItemName")?.GetValue(picked))?.ToString();

                // The stored label is shown to the operator again in the merge confirmation
                // message.
                if (isFrom)
                {
                    _mergeFromId = id;
                    MergeFromBox.Text = label;
                }
                else
                {
                    _mergeToId = id;
                    MergeToBox.Text = label;
                }
            }
            finally
            {
                // The null-conditional call disposes the context only when GetMasterContext
                // returned one.
                db?.Dispose();
            }
        }

        /// <summary>
        /// Asks the engine for a merge preview of the two picked masters and logs it. Only the
        /// picks are checked, not privileges.
        /// </summary>
        private async void PreviewMerge_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedMerge?.MasterKind == null || _mergeFromId == null || _mergeToId == null)
            {
                MessageBox.Show("Pick From and To first.", "Merge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            IsEnabled = false;
            try
            {
                // The .Value reads are safe here because the guard above returned when any of the
                // three values was null.
                var r = await _engine.PreviewMergeAsync(SelectedMerge.MasterKind.Value, _mergeFromId.Value, _mergeToId.Value);
                AppendLog(r);
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);
            }
            finally { IsEnabled = true; }
        }

        /// <summary>
        /// Checks the master privilege first, then the picks, then the user's confirmation, and
        /// finally runs the engine merge.
        /// </summary>
        private async void ApplyMerge_Click(object sender, RoutedEventArgs e)
        {
            if (!UserAuthorization.CanEditMasters)
            {
                MessageBox.Show("You do not have permission to merge masters.", "Access Denied",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (SelectedMerge?.MasterKind == null || _mergeFromId == null || _mergeToId == null)
            {
                MessageBox.Show("Pick From and To first.", "Merge", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The confirmation names both masters by their box labels and warns that From will be
            // deleted and that references are rewritten across all financial years.
            if (MessageBox.Show(
                    $"Merge '{MergeFromBox.Text}' into '{MergeToBox.Text}' and DELETE the From master?\n\n" +
                    "This rewrites references across all financial years.",
                    "Confirm Merge", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            IsEnabled = false;
            try
            {
                // The kind and both ids are read when the call starts, so the merge uses the picks
                // as they stood when the user confirmed.
                var r = await _engine.MergeMastersAsync(SelectedMerge.MasterKind.Value, _mergeFromId.Value, _mergeToId.Value);
                AppendLog(r);
            }
            catch (Exception ex)
            {
                AppendLog("Error: " + ex.Message);
            }
            finally { IsEnabled = true; }
        }
    }
}
