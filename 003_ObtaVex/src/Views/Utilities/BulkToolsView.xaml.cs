/*
 * A WPF control lets the user pick master records or open-year documents and collect row ids for
 * bulk edit, removal or merge. The constructor resolves its services, fills the three entity
 * combos with grouped options and sets the year caption. It then syncs the edit and remove panels
 * to the first option. Changing an entity combo clears the ids chosen for it and re-runs the
 * matching panel update. The pickers replace _editIds or _deleteIds with PickManyAsync's result,
 * and outcomes are written to LogBox with the newest entry on top.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Utilities
{
    public partial class BulkToolsView : UserControl
    {
        /// <summary>
        /// Resolved once in the constructor from App.Services and never reassigned.
        /// </summary>
        private readonly IBulkMaintenanceEngine _engine;
        private readonly IDatabaseManager _db;
        /// <summary>
        /// Created directly with new rather than taken from the service provider.
        /// </summary>
        private readonly ThemeService _theme;

        // The two ends of a merge.
        private int? _mergeFromId;
        private int? _mergeToId;

        /// <summary>
        /// Every one of these nullable ids starts as null.
        /// </summary>
        private int? _areaId, _cityId, _stateId, _rootId, _categoryId;
        private int? _groupId, _salesmanId, _deliveryManId;
        private int? _divisionId, _itemGroupId, _itemCategoryId, _hsnId, _taxId, _drugSaltId;
        private int? _drugScheduleId;
        private int? _txnPartyId, _txnSalesmanId;

        // Filters for the Remove tab's master cards.
        private int? _delFilterGroupId, _delFilterMainCompanyId, _delFilterDivisionId;
        private int? _delFilterAreaId, _delFilterCityId, _delFilterStateId, _delFilterRootId;
        private int? _delFilterCategoryId, _delFilterSalesmanId, _delFilterDeliveryManId;
        private int? _delFilterItemGroupId, _delFilterItemCategoryId, _delFilterHsnId;
        private int? _delFilterTaxId, _delFilterDrugSaltId;
        /// <summary>
        /// Filled only by the edit picker and emptied whenever the edit entity changes, so stale
        /// ids from another entity are not kept past a switch.
        /// </summary>
        private List<int> _editIds = new();
        /// <summary>
        /// Same rule as _editIds, driven by the delete picker and the delete entity combo.
        /// </summary>
        private List<int> _deleteIds = new();

        public BulkToolsView()
        {
            InitializeComponent();
            // GetRequiredService throws if the type is not registered, so a missing registration
            // stops the view from being constructed.
            _engine = App.Services.GetRequiredService<IBulkMaintenanceEngine>();
            _db = App.Services.GetRequiredService<IDatabaseManager>();
            _theme = new ThemeService();

            // Masters carry IsMaster = true and a MasterKind; the Group text becomes the header
            // they are listed under, and array order sets their order inside each group.
            var masterOptions = new[]
            {
                new EntityOption { Group = "Customers and items", Label = "Party",                IsMaster = true, MasterKind = BulkMasterKind.Party },
                new EntityOption { Group = "Customers and items", Label = "Product",              IsMaster = true, MasterKind = BulkMasterKind.Product },
                new EntityOption { Group = "Accounts",            Label = "Account head",         IsMaster = true, MasterKind = BulkMasterKind.LedgerAccountGroup },
                new EntityOption { Group = "Accounts",            Label = "Ledger group",         IsMaster = true, MasterKind = BulkMasterKind.LedgerGroup },
                new EntityOption { Group = "Places",              Label = "Area",                 IsMaster = true, MasterKind = BulkMasterKind.Area },
                new EntityOption { Group = "Places",              Label = "City",                 IsMaster = true, MasterKind = BulkMasterKind.City },
                new EntityOption { Group = "Places",              Label = "State",                IsMaster = true, MasterKind = BulkMasterKind.State },
                new EntityOption { Group = "Places",              Label = "Route",                IsMaster = true, MasterKind = BulkMasterKind.Root },
                new EntityOption { Group = "People",              Label = "Party category",       IsMaster = true, MasterKind = BulkMasterKind.Category },
                new EntityOption { Group = "People",              Label = "Salesman",             IsMaster = true, MasterKind = BulkMasterKind.Salesman },
                new EntityOption { Group = "People",              Label = "Delivery man",         IsMaster = true, MasterKind = BulkMasterKind.DeliveryMan },
                new EntityOption { Group = "People",              Label = "Transport",            IsMaster = true, MasterKind = BulkMasterKind.Transport },
                new EntityOption { Group = "People",              Label = "Retail patient",       IsMaster = true, MasterKind = BulkMasterKind.RetailPatient },
                new EntityOption { Group = "People",              Label = "Retail doctor",        IsMaster = true, MasterKind = BulkMasterKind.RetailDoctor },
                new EntityOption { Group = "Company and classification", Label = "Company division", IsMaster = true, MasterKind = BulkMasterKind.CompanyDivision },
                new EntityOption { Group = "Company and classification", Label = "Main company",    IsMaster = true, MasterKind = BulkMasterKind.MainCompany },
                new EntityOption { Group = "Company and classification", Label = "Item group",      IsMaster = true, MasterKind = BulkMasterKind.ItemGroup },
                new EntityOption { Group = "Company and classification", Label = "Item category",   IsMaster = true, MasterKind = BulkMasterKind.ItemCategory },
                new EntityOption { Group = "Company and classification", Label = "Drug / salt",     IsMaster = true, MasterKind = BulkMasterKind.DrugSalt },
                new EntityOption { Group = "Company and classification", Label = "Drug schedule",   IsMaster = true, MasterKind = BulkMasterKind.DrugSchedule },
                new EntityOption { Group = "Company and classification", Label = "HSN",             IsMaster = true, MasterKind = BulkMasterKind.HSN },
                new EntityOption { Group = "Company and classification", Label = "Tax",             IsMaster = true, MasterKind = BulkMasterKind.Tax },
            };
            // Documents carry IsMaster = false and a TxnKind, which is how UpdateFieldPanels tells
            // them apart from masters.
            var txnOptions = new[]
            {
                new EntityOption { Group = "Documents in the open year", Label = "Sales invoice",    IsMaster = false, TxnKind = BulkTransactionKind.SalesInvoice },
                new EntityOption { Group = "Documents in the open year", Label = "Purchase invoice", IsMaster = false, TxnKind = BulkTransactionKind.PurchaseInvoice },
                new EntityOption { Group = "Documents in the open year", Label = "Credit note",      IsMaster = false, TxnKind = BulkTransactionKind.CreditNote },
                new EntityOption { Group = "Documents in the open year", Label = "Debit note",       IsMaster = false, TxnKind = BulkTransactionKind.DebitNote },
                new EntityOption { Group = "Documents in the open year", Label = "Receipt",          IsMaster = false, TxnKind = BulkTransactionKind.ReceiptVoucher },
                new EntityOption { Group = "Documents in the open year", Label = "Payment",          IsMaster = false, TxnKind = BulkTransactionKind.PaymentVoucher },
            };
            // Edit and Remove offer masters and documents together.
            BindGrouped(EditEntityCombo, masterOptions.Concat(txnOptions));
            BindGrouped(DeleteEntityCombo, masterOptions.Concat(txnOptions));
            // Merge gets the master list only, so documents never appear as merge choices.
            BindGrouped(MergeEntityCombo, masterOptions);

            // The caption falls back to generic wording if the lookup throws, finds no matching
            // year, or the year has a blank DisplayName.
            try
            {
                // FirstOrDefault gives null when no listed year has the active id, which the
                // null-conditional below handles.
                var year = _db.GetAvailableYears()
                    .FirstOrDefault(y => y.FinancialYearId == _db.ActiveFinancialYearId);
                TxnYearText.Text = string.IsNullOrWhiteSpace(year?.DisplayName)
                    ? "These documents belong to the financial year that is open. Quantities and amounts are not changed here."
                    : $"These documents belong to {year.DisplayName}. Quantities and amounts are not changed here.";
            }
            catch { TxnYearText.Text = "These documents belong to the financial year that is open. Quantities and amounts are not changed here."; }

            // These explicit calls make the panels match the first option even if no selection
            // event has updated them.
            UpdateFieldPanels();
            UpdateDeleteFilterPanel();
        }

        // Options are shown under group headers so the list is not one flat
        // wall of text to hunt through.
        private static void BindGrouped(ComboBox combo, IEnumerable<EntityOption> options)
        {
            // The view wraps a new list built from the options, and grouping on the Group property
            // splits the items under one header per distinct Group value.
            var view = new ListCollectionView(options.ToList());
            view.GroupDescriptions.Add(new PropertyGroupDescription("Group"));

            var headerTemplate = new DataTemplate();
            var text = new FrameworkElementFactory(typeof(TextBlock));
            // In a group header the data context is the group itself, so "Name" resolves to the
            // shared Group value, for example "Places".
            text.SetBinding(TextBlock.TextProperty, new Binding("Name"));
            text.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            text.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(0x0F, 0x6B, 0x4C)));
            text.SetValue(TextBlock.MarginProperty, new Thickness(4, 8, 4, 2));
            headerTemplate.VisualTree = text;

            // The header template only takes effect through a GroupStyle on the combo.
            combo.GroupStyle.Add(new GroupStyle { HeaderTemplate = headerTemplate });
            combo.ItemsSource = view;
            // Index 0 is the first item of the first group, so Edit and Remove open on "Party" and
            // Merge also opens on "Party".
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Each of these is null when the combo has no selection or the item is not an
        /// EntityOption.
        /// </summary>
        private EntityOption? SelectedEdit => EditEntityCombo.SelectedItem as EntityOption;
        private EntityOption? SelectedDelete => DeleteEntityCombo.SelectedItem as EntityOption;
        private EntityOption? SelectedMerge => MergeEntityCombo.SelectedItem as EntityOption;

        private void EditEntityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ids picked for the previous entity cannot apply to the new one, so the list is
            // emptied before the panels change.
            _editIds.Clear();
            EditSelectionLabel.Text = "No rows chosen yet";
            UpdateFieldPanels();
        }

        private void DeleteEntityCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _deleteIds.Clear();
            // The null check covers the handler running before the label has been created.
            if (DeleteSelectionLabel != null) DeleteSelectionLabel.Text = "No rows chosen yet";
            UpdateDeleteFilterPanel();
        }

        private void UpdateFieldPanels()
        {
            var e = SelectedEdit;
            // With no selection this counts as a master, so the master panel is what shows by
            // default.
            bool master = e?.IsMaster ?? true;
            var kind = e?.MasterKind;

            MasterFieldsBox.Visibility = master ? Visibility.Visible : Visibility.Collapsed;
            TxnFieldsBox.Visibility = master ? Visibility.Collapsed : Visibility.Visible;

            // Only Party and Product have their own field panels; any other master shows just the
            // active row.
            PartyEditFields.Visibility = (kind == BulkMasterKind.Party) ? Visibility.Visible : Visibility.Collapsed;
            ProductEditFields.Visibility = (kind == BulkMasterKind.Product) ? Visibility.Visible : Visibility.Collapsed;
            // The active/inactive row is for masters only; documents never show it.
            ActiveEditRow.Visibility = master ? Visibility.Visible : Visibility.Collapsed;

            // The guide text follows the choice: Party and Product get their own text; a document
            // option that is not one of those kinds gets the Party/Date/Salesman text; any other
            // master, or no selection, gets the active/inactive text.
            EditGuide.Text = kind switch
            {
                BulkMasterKind.Party   => "Party fields only. Tick Area, City, Salesman, Account head, or Active. Everything you leave unticked stays as it is.",
                BulkMasterKind.Product => "Product fields only. Tick Division, Group, HSN, Tax, Salt, or Active. Everything you leave unticked stays as it is.",
                _ => e?.IsMaster == false
                    ? "Tick Party, Date, or Salesman. Bill lines, stock, tax, and the amount are left unchanged."
                    : "For this master you can mark the chosen rows active or inactive."
            };
        }

        // Which filter rows show depends on the master you are about to take
        // rows out of: Parties, Products and Ledger groups can be narrowed.
        private void UpdateDeleteFilterPanel()
        {
            // The early return covers a call made before the filter box exists.
            if (DeleteFilterBox == null) return;

            var kind = SelectedDelete?.MasterKind;
            bool party = kind == BulkMasterKind.Party;
            bool product = kind == BulkMasterKind.Product;
            bool group = kind == BulkMasterKind.LedgerGroup;
            // Only these three kinds have delete filters; for every other choice the whole box is
            // hidden.
            bool any = party || product || group;

            DeleteFilterBox.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            PartyDeleteFields.Visibility = party ? Visibility.Visible : Visibility.Collapsed;
            ProductDeleteFields.Visibility = product ? Visibility.Visible : Visibility.Collapsed;

            // The group row is shared: both Parties and Ledger groups can be narrowed by group.
            DelFilterGroupRow.Visibility = (party || group) ? Visibility.Visible : Visibility.Collapsed;
            SetDeleteFilterRow(DelFilterGroupLabel, DelFilterGroupBox, DelFilterGroupPick, DelFilterGroupClear, party || group);
            // Products filter by company, division and classification, while Parties filter by
            // place and people; each row is shown for one side or both.
            SetDeleteFilterRow(DelFilterMainCompanyLabel, DelFilterMainCompanyBox, DelFilterMainCompanyPick, DelFilterMainCompanyClear, product);
            SetDeleteFilterRow(DelFilterDivisionLabel, DelFilterDivisionBox, DelFilterDivisionPick, DelFilterDivisionClear, product);
            SetDeleteFilterRow(DelFilterAreaLabel, DelFilterAreaBox, DelFilterAreaPick, DelFilterAreaClear, party);
            SetDeleteFilterRow(DelFilterCityLabel, DelFilterCityBox, DelFilterCityPick, DelFilterCityClear, party);
            SetDeleteFilterRow(DelFilterStateLabel, DelFilterStateBox, DelFilterStatePick, DelFilterStateClear, party);
            SetDeleteFilterRow(DelFilterRootLabel, DelFilterRootBox, DelFilterRootPick, DelFilterRootClear, party);
            SetDeleteFilterRow(DelFilterCategoryLabel, DelFilterCategoryBox, DelFilterCategoryPick, DelFilterCategoryClear, party);
            SetDeleteFilterRow(DelFilterSalesmanLabel, DelFilterSalesmanBox, DelFilterSalesmanPick, DelFilterSalesmanClear, party);
            SetDeleteFilterRow(DelFilterDeliveryManLabel, DelFilterDeliveryManBox, DelFilterDeliveryManPick, DelFilterDeliveryManClear, party);
            SetDeleteFilterRow(DelFilterItemGroupLabel, DelFilterItemGroupBox, DelFilterItemGroupPick, DelFilterItemGroupClear, product);
            SetDeleteFilterRow(DelFilterItemCategoryLabel, DelFilterItemCategoryBox, DelFilterItemCategoryPick, DelFilterItemCategoryClear, product);
            SetDeleteFilterRow(DelFilterHsnLabel, DelFilterHsnBox, DelFilterHsnPick, DelFilterHsnClear, product);
            SetDeleteFilterRow(DelFilterTaxLabel, DelFilterTaxBox, DelFilterTaxPick, DelFilterTaxClear, product);
            SetDeleteFilterRow(DelFilterDrugSaltLabel, DelFilterDrugSaltBox, DelFilterDrugSaltPick, DelFilterDrugSaltClear, product);

            // The match hint is refreshed only when some filter is visible and is called without
            // await; otherwise any old hint text is cleared.
            if (any) RefreshDeleteMatchHintAsync();
            else if (DeleteFilterHint != null) DeleteFilterHint.Text = string.Empty;
        }

        /// <summary>
        /// The label, text box and both buttons of a filter row are always shown or hidden
        /// together.
        /// </summary>
        private static void SetDeleteFilterRow(TextBlock label, TextBox box, Button pick, Button clear, bool visible)
        {
            var v = visible ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = v;
            box.Visibility = v;
            pick.Visibility = v;
            clear.Visibility = v;
        }

        /// <summary>
        /// Builds a block with a time-stamped header of succeeded, skipped and failed counts,
        /// followed by each engine message on its own line.
        /// </summary>
        private void AppendLog(BulkOpResult result)
        {
            var lines = new List<string>
            {
                $"--- {DateTime.Now:HH:mm:ss}  ok={result.Succeeded}  skipped={result.Skipped}  failed={result.Failed} ---"
            };
            lines.AddRange(result.Messages);
            // The new block is put in front of the old text, so with old text "A", header H and
            // message M the box reads H, M, then A.
            LogBox.Text = string.Join(Environment.NewLine, lines) + Environment.NewLine + LogBox.Text;
        }

        private void AppendLog(string message)
        {
            // A single time-stamped line, also placed above earlier entries.
            LogBox.Text = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}" + LogBox.Text;
        }

        /// <summary>
        /// Clears every entry, both result blocks and single lines.
        /// </summary>
        private void ClearLog_Click(object sender, RoutedEventArgs e) => LogBox.Clear();

        // -----------------------------------------------------------------
        // Pickers
        // -----------------------------------------------------------------

        private async void EditSelect_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no entity is selected.
            var opt = SelectedEdit;
            if (opt == null) return;
            try
            {
                // The result replaces the list rather than adding to it; the edit picker passes
                // false and the delete picker true, and an empty result puts back the "No rows
                // chosen yet" text.
                _editIds = await PickManyAsync(opt, false);
                EditSelectionLabel.Text = _editIds.Count == 0
                    ? "No rows chosen yet"
                    : $"{_editIds.Count} chosen";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Select", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private async void DeleteSelect_Click(object sender, RoutedEventArgs e)
        {
            var opt = SelectedDelete;
            if (opt == null) return;
            try
            {
                // Unlike the edit label, this one always shows a count, so an empty pick reads "0
                // chosen"; if the picker throws, the earlier _deleteIds stay in place and a
                // warning box appears.
                _deleteIds = await PickManyAsync(opt, true);
                DeleteSelectionLabel.Text = $"{_deleteIds.Count} chosen";
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Select", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
