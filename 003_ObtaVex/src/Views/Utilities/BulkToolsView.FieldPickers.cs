/*
 * Drives the bulk-tools view's master pickers: a guarded account-group remap, pickers that fill
 * the bulk-update value fields, and pickers that set or clear delete filters. Each picker opens a
 * short-lived master context, shows a typed selection dialog through MasterSelectionService, and
 * on a non-null pick stores the entity's Id in a nullable field and shows "Code — Name" in a text
 * box (HSN shows its Description instead). Update pickers also tick their matching Set...Check
 * box. Delete-filter pickers go through ApplyDeleteFilter or ClearDeleteFilter, which reset the
 * shared _deleteIds selection and its label and start RefreshDeleteMatchHintAsync without awaiting
 * it.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities;

public partial class BulkToolsView : UserControl
{
    /// <summary>
    /// This is an async void event handler, so any exception escaping it would go to the
    /// dispatcher; the try/catch below keeps engine failures inside the handler and shows them in
    /// the log.
    /// </summary>
    private async void RemapGroups_Click(object sender, RoutedEventArgs e)
    {
        // The permission check runs before the confirmation dialog, so a user without
        // CanEditMasters sees only the warning and the engine is never called.
        if (!UserAuthorization.CanEditMasters)
        {
            MessageBox.Show("You do not have permission to remap account groups.", "Access Denied",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Any answer other than Yes, including closing the dialog, returns before the view is
        // disabled, so IsEnabled is never touched on that path.
        if (MessageBox.Show(
                "Remap Reckon-style account groups onto the seeded ObtaVex chart and move parties?",
                "Account Group Remap",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The whole view is disabled while the remap awaits, so a second click or other edits
        // cannot start during the run. The finally block re-enables it even if the engine call
        // throws; the exception itself is written to the log.
        IsEnabled = false;
        try
        {
            // Awaited from a WPF event handler, execution resumes on the UI thread, so AppendLog
            // and the finally block can touch controls directly.
            var result = await _engine.RemapReckonAccountGroupsAsync();
            AppendLog(result);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged, not its type or inner exceptions.
            AppendLog("Error: " + ex.Message);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// The using declaration disposes the context when the method returns, after the dialog has
    /// closed; only the picked Id is kept, so later code does not depend on this context.
    /// </summary>
    private void PickArea_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<Area>("Select Area");
        // A null result leaves the previous Id, text and check state as they were, so dismissing
        // the dialog does not clear an earlier pick.
        if (item == null) return;
        // A new pick overwrites any earlier Id; there is one selected value per field.
        _areaId = item.Id;
        // For an Area with Code "A01" and Name "North" the box shows "A01 — North"; the text is
        // for display only, and the stored Id is what identifies the pick.
        AreaValueBox.Text = $"{item.Code} — {item.Name}";
        // Picking ticks the Set checkbox; nothing in these pickers unticks it, so a later null
        // pick leaves it ticked.
        SetAreaCheck.IsChecked = true;
    }

    /// <summary>
    /// Same pattern as PickArea_Click, writing _cityId, CityValueBox and SetCityCheck.
    /// </summary>
    private void PickCity_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<City>("Select City");
        if (item == null) return;
        _cityId = item.Id;
        CityValueBox.Text = $"{item.Code} — {item.Name}";
        SetCityCheck.IsChecked = true;
    }

    private void PickState_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<State>("Select State");
        if (item == null) return;
        _stateId = item.Id;
        StateValueBox.Text = $"{item.Code} — {item.Name}";
        SetStateCheck.IsChecked = true;
    }

    private void PickRoot_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        // The entity type is Root while the dialog title says "Route"; the Id goes to _rootId.
        var item = svc.ShowEntityHelp<Root>("Select Route");
        if (item == null) return;
        _rootId = item.Id;
        RootValueBox.Text = $"{item.Code} — {item.Name}";
        SetRootCheck.IsChecked = true;
    }

    private void PickCategory_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<Category>("Select Category");
        if (item == null) return;
        _categoryId = item.Id;
        CategoryValueBox.Text = $"{item.Code} — {item.Name}";
        SetCategoryCheck.IsChecked = true;
    }

    private void PickGroup_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        // Account groups come from LedgerAccountGroup, the same type the delete filter uses under
        // the title "Account Head".
        var item = svc.ShowEntityHelp<LedgerAccountGroup>("Select Account Group");
        if (item == null) return;
        _groupId = item.Id;
        GroupValueBox.Text = $"{item.Code} — {item.Name}";
        SetGroupCheck.IsChecked = true;
    }

    private void PickSalesman_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<Salesman>("Select Salesman");
        if (item == null) return;
        _salesmanId = item.Id;
        SalesmanValueBox.Text = $"{item.Code} — {item.Name}";
        SetSalesmanCheck.IsChecked = true;
    }

    private void PickDeliveryMan_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<DeliveryMan>("Select Delivery Man");
        if (item == null) return;
        _deliveryManId = item.Id;
        DeliveryManValueBox.Text = $"{item.Code} — {item.Name}";
        SetDeliveryManCheck.IsChecked = true;
    }

    private void PickDivision_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<CompanyDivision>("Select Division");
        if (item == null) return;
        _divisionId = item.Id;
        DivisionValueBox.Text = $"{item.Code} — {item.Name}";
        SetDivisionCheck.IsChecked = true;
    }

    private void PickItemGroup_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<ItemGroup>("Select Item Group");
        if (item == null) return;
        _itemGroupId = item.Id;
        ItemGroupValueBox.Text = $"{item.Code} — {item.Name}";
        SetItemGroupCheck.IsChecked = true;
    }

    private void PickItemCategory_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<ItemCategory>("Select Item Category");
        if (item == null) return;
        _itemCategoryId = item.Id;
        ItemCategoryValueBox.Text = $"{item.Code} — {item.Name}";
        SetItemCategoryCheck.IsChecked = true;
    }

    private void PickHsn_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<HSN>("Select HSN");
        if (item == null) return;
        _hsnId = item.Id;
        // HSN has no Name in this display; the box shows Code and Description, for example "3004 —
        // Medicaments".
        HsnValueBox.Text = $"{item.Code} — {item.Description}";
        SetHsnCheck.IsChecked = true;
    }

    private void PickTax_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<Tax>("Select Tax");
        if (item == null) return;
        _taxId = item.Id;
        TaxValueBox.Text = $"{item.Code} — {item.Name}";
        SetTaxCheck.IsChecked = true;
    }

    private void PickDrugSalt_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<DrugSalt>("Select Drug Salt");
        if (item == null) return;
        _drugSaltId = item.Id;
        DrugSaltValueBox.Text = $"{item.Code} — {item.Name}";
        SetDrugSaltCheck.IsChecked = true;
    }

    private void PickDrugSchedule_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<DrugSchedule>("Select Drug Schedule");
        if (item == null) return;
        _drugScheduleId = item.Id;
        DrugScheduleValueBox.Text = $"{item.Code} — {item.Name}";
        SetDrugScheduleCheck.IsChecked = true;
    }

    /// <summary>
    /// The Txn pickers keep their own Ids, separate from the master-field pickers, so a party or
    /// salesman chosen here does not change _salesmanId.
    /// </summary>
    private void PickTxnParty_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        var item = svc.ShowEntityHelp<Party>("Select Party");
        if (item == null) return;
        _txnPartyId = item.Id;
        TxnPartyValueBox.Text = $"{item.Code} — {item.Name}";
        SetTxnPartyCheck.IsChecked = true;
    }

    private void PickTxnSalesman_Click(object sender, RoutedEventArgs e)
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        // This uses the same Salesman type and dialog title as PickSalesman_Click but writes
        // _txnSalesmanId and the Txn controls, so the two selections are independent.
        var item = svc.ShowEntityHelp<Salesman>("Select Salesman");
        if (item == null) return;
        _txnSalesmanId = item.Id;
        TxnSalesmanValueBox.Text = $"{item.Code} — {item.Name}";
        SetTxnSalesmanCheck.IsChecked = true;
    }

    /// <summary>
    /// Shared helper for the delete-filter pickers: the context is disposed when it returns, so
    /// callers read only the returned entity's Id and display fields. It returns null when the
    /// dialog yields nothing.
    /// </summary>
    private T? PickMaster<T>(string title) where T : class
    {
        using var ctx = _db.GetMasterContext();
        var svc = new MasterSelectionService(ctx, _theme);
        return svc.ShowEntityHelp<T>(title);
    }

    /// <summary>
    /// Passing the Id field by ref lets one helper set any of the filter fields. Changing a filter
    /// clears _deleteIds and the selection label, so a selection made under the previous filters is
    /// not kept.
    /// </summary>
    private void ApplyDeleteFilter(ref int? id, TextBox box, int newId, string text)
    {
        id = newId;
        box.Text = text;
        _deleteIds.Clear();
        DeleteSelectionLabel.Text = string.Empty;
        // The refresh is started and discarded rather than awaited, so the click handler returns
        // at once and the hint updates when the task finishes.
        _ = RefreshDeleteMatchHintAsync();
    }

    /// <summary>
    /// Mirror of ApplyDeleteFilter: it sets the field to null and empties the box. It also clears
    /// the selection and refreshes the hint, even when the filter was already empty.
    /// </summary>
    private void ClearDeleteFilter(ref int? id, TextBox box)
    {
        id = null;
        box.Text = string.Empty;
        _deleteIds.Clear();
        DeleteSelectionLabel.Text = string.Empty;
        _ = RefreshDeleteMatchHintAsync();
    }

    /// <summary>
    /// Every delete-filter pick handler follows this shape: a PickMaster call, a null check that
    /// leaves the filter unchanged, then ApplyDeleteFilter with the matching field and box.
    /// </summary>
    private void DelFilterPickGroup_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<LedgerAccountGroup>("Filter by Account Head");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterGroupId, DelFilterGroupBox, item.Id, $"{item.Code} — {item.Name}");
    }

    /// <summary>
    /// Clear handlers are one-line expression bodies that pass their own field and box to
    /// ClearDeleteFilter.
    /// </summary>
    private void DelFilterClearGroup_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterGroupId, DelFilterGroupBox);

    /// <summary>
    /// Main Company is used only as a delete filter; no value picker exists for it.
    /// </summary>
    private void DelFilterPickMainCompany_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<MainCompany>("Filter by Main Company");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterMainCompanyId, DelFilterMainCompanyBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearMainCompany_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterMainCompanyId, DelFilterMainCompanyBox);

    private void DelFilterPickDivision_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<CompanyDivision>("Filter by Company Division");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterDivisionId, DelFilterDivisionBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearDivision_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterDivisionId, DelFilterDivisionBox);

    private void DelFilterPickArea_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<Area>("Filter by Area");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterAreaId, DelFilterAreaBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearArea_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterAreaId, DelFilterAreaBox);

    private void DelFilterPickCity_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<City>("Filter by City");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterCityId, DelFilterCityBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearCity_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterCityId, DelFilterCityBox);

    private void DelFilterPickState_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<State>("Filter by State");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterStateId, DelFilterStateBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearState_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterStateId, DelFilterStateBox);

    private void DelFilterPickRoot_Click(object sender, RoutedEventArgs e)
    {
        // The entity type is Root and the title says "Route", as in PickRoot_Click.
        var item = PickMaster<Root>("Filter by Route");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterRootId, DelFilterRootBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearRoot_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterRootId, DelFilterRootBox);

    private void DelFilterPickCategory_Click(object sender, RoutedEventArgs e)
    {
        // The title says "Party Category"; the entity type is Category, the same one
        // PickCategory_Click uses.
        var item = PickMaster<Category>("Filter by Party Category");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterCategoryId, DelFilterCategoryBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearCategory_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterCategoryId, DelFilterCategoryBox);

    private void DelFilterPickSalesman_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<Salesman>("Filter by Salesman");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterSalesmanId, DelFilterSalesmanBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearSalesman_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterSalesmanId, DelFilterSalesmanBox);

    private void DelFilterPickDeliveryMan_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<DeliveryMan>("Filter by Delivery Man");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterDeliveryManId, DelFilterDeliveryManBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearDeliveryMan_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterDeliveryManId, DelFilterDeliveryManBox);

    private void DelFilterPickItemGroup_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<ItemGroup>("Filter by Item Group");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterItemGroupId, DelFilterItemGroupBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearItemGroup_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterItemGroupId, DelFilterItemGroupBox);

    private void DelFilterPickItemCategory_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<ItemCategory>("Filter by Item Category");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterItemCategoryId, DelFilterItemCategoryBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearItemCategory_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterItemCategoryId, DelFilterItemCategoryBox);

    private void DelFilterPickHsn_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<HSN>("Filter by HSN");
        if (item == null) return;
        // As with PickHsn_Click, the filter box shows Code and Description rather than Name.
        ApplyDeleteFilter(ref _delFilterHsnId, DelFilterHsnBox, item.Id, $"{item.Code} — {item.Description}");
    }

    private void DelFilterClearHsn_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterHsnId, DelFilterHsnBox);

    private void DelFilterPickTax_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<Tax>("Filter by Tax");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterTaxId, DelFilterTaxBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearTax_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterTaxId, DelFilterTaxBox);

    private void DelFilterPickDrugSalt_Click(object sender, RoutedEventArgs e)
    {
        var item = PickMaster<DrugSalt>("Filter by Drug Salt");
        if (item == null) return;
        ApplyDeleteFilter(ref _delFilterDrugSaltId, DelFilterDrugSaltBox, item.Id, $"{item.Code} — {item.Name}");
    }

    private void DelFilterClearDrugSalt_Click(object sender, RoutedEventArgs e) =>
        ClearDeleteFilter(ref _delFilterDrugSaltId, DelFilterDrugSaltBox);

    /// <summary>
    /// Resets all fifteen filters in place instead of calling ClearDeleteFilter for each one. The
    /// selection is cleared and the hint refresh is started once, not fifteen times.
    /// </summary>
    private void DelFilterClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Setting every field to null means no filter restricts the delete match until a new one
        // is picked.
        _delFilterGroupId = null; _delFilterMainCompanyId = null; _delFilterDivisionId = null;
        _delFilterAreaId = null; _delFilterCityId = null; _delFilterStateId = null; _delFilterRootId = null;
        _delFilterCategoryId = null; _delFilterSalesmanId = null; _delFilterDeliveryManId = null;
        _delFilterItemGroupId = null; _delFilterItemCategoryId = null; _delFilterHsnId = null;
        _delFilterTaxId = null; _delFilterDrugSaltId = null;

        // The boxes are emptied in the same order as the fields above, one box per field, so each
        // filter's text and Id stay in step.
        DelFilterGroupBox.Text = string.Empty; DelFilterMainCompanyBox.Text = string.Empty; DelFilterDivisionBox.Text = string.Empty;
        DelFilterAreaBox.Text = string.Empty; DelFilterCityBox.Text = string.Empty; DelFilterStateBox.Text = string.Empty; DelFilterRootBox.Text = string.Empty;
        DelFilterCategoryBox.Text = string.Empty; DelFilterSalesmanBox.Text = string.Empty; DelFilterDeliveryManBox.Text = string.Empty;
        DelFilterItemGroupBox.Text = string.Empty; DelFilterItemCategoryBox.Text = string.Empty; DelFilterHsnBox.Text = string.Empty;
        DelFilterTaxBox.Text = string.Empty; DelFilterDrugSaltBox.Text = string.Empty;

        // The selection and label are reset once after all filters change, the same rule
        // ApplyDeleteFilter and ClearDeleteFilter keep for a single filter.
        _deleteIds.Clear();
        DeleteSelectionLabel.Text = string.Empty;
        // Started without awaiting, like the other refreshes, so the hint reflects the cleared
        // filters once the task finishes.
        _ = RefreshDeleteMatchHintAsync();
    }
}
