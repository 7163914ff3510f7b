using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class ProductMasterEditControl : UserControl
    {
        /// <summary>
        /// Entity shown in the form. When editing it is the caller's instance; when adding it stays
        /// null until ExecuteSave assigns the new entity, and a failed add sets it back to null.
        /// </summary>
        private Product _product;
        /// <summary>
        /// Shared context used for the lookups, the duplicate checks and the save. When it is null,
        /// no services are built, the combos stay empty and saving throws.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Chooses between updating _product and adding a new entity, and whether the duplicate
        /// checks leave out the product's own row. ResetForNewEntry clears it.
        /// </summary>
        private bool _isEditMode;
        private MasterSelectionService? _selectionService;
        private ThemeService? _themeService;
        private AutoCodeService? _autoCodeService;
        private Action? _onSaveCallback;
        private Action? _onCloseCallback;
        /// <summary>
        /// Receives the saved product's Id, or 0 when _product is null, through
        /// MasterSaveReturnHelper after a successful save.
        /// </summary>
        private readonly Action<int>? _onSavedWithIdCallback;
        private const string ScreenKey = "ProductMaster";
        /// <summary>
        /// Marker text shared by ExecuteSave's throw and Save_Click's exception filter. Changing it
        /// in one place only would turn validation failures into reported errors.
        /// </summary>
        private const string ValidationFailedMessage = "Validation failed. Please correct the errors and try again.";

        /// <summary>
        /// Exposes the edited entity, or the newly added one after a save.
        /// </summary>
        public Product? Product => _product;

        /// <summary>Set true after a successful save.</summary>
        public bool IsSaved { get; private set; }

        /// <summary>
        /// The order matters: services must exist before LoadProduct, because a new product's code
        /// comes from _autoCodeService, and the combos need their items before LoadProduct sets
        /// SelectedValue on them.
        /// </summary>
        public ProductMasterEditControl(Product product, MasterDbContext? context, bool isEditMode, Action? onSaveCallback = null, Action? onCloseCallback = null, Action<int>? onSavedWithId = null)
        {
            InitializeComponent();
            MasterFormEnterNavigation.Attach(this);
            _product = product; _context = context; _isEditMode = isEditMode; _onSaveCallback = onSaveCallback; _onCloseCallback = onCloseCallback; _onSavedWithIdCallback = onSavedWithId;
            InitializeServices();
            LoadComboBoxes();
            LoadProduct();
            Loaded += ProductMasterEditControl_Loaded;

            // Auto-attach the combo help once the page is loaded.
            Loaded += (s, e) => AttachAutoHelp();
            // Handles the case where the control is already loaded when construction finishes, so
            // the Loaded handler above would not fire.
            if (IsLoaded) AttachAutoHelp();
        }

        private void ProductMasterEditControl_Loaded(object? sender, RoutedEventArgs e)
        {
            // Puts focus on the code box once the visual tree exists; the earlier focus call in
            // LoadProduct runs during construction.
            MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
        }

        private void AttachAutoHelp()
        {
            // Without the selection service or the context, the combos get no help action and
            // remain plain combos.
            if (_selectionService == null || _context == null) return;

            // For each combo, the first delegate opens a selection window and the second reports
            // the combo's current id. Each window lists active records only, is prefiltered by the
            // typed text, and pre-selects the current id.
            AutoHelpService.AttachAutoHelp(CompanyDivisionCombo, () =>
            {
                // The search text is worked out from what the user typed in the combo and is used
                // to prefilter the selection list.
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(CompanyDivisionCombo);
                var selectedId = CompanyDivisionCombo.SelectedValue as int?;
                // The extra "MainCompany" argument is passed here and in the division Browse
                // button, but not for any other combo.
                var selected = _selectionService.ShowSelectionWindow<CompanyDivision>(
                    "Select Company Division",
                    MasterSelectionService.GetCompanyDivisionColumns(),
                    query => query.Where(c => c.IsActive),
                    partial,
                    selectedId,
                    "MainCompany");
                // A cancelled window returns null and leaves the combo as it was.
                if (selected != null)
                    ApplyComboSelection(CompanyDivisionCombo, selected.Id);
            }, () => CompanyDivisionCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(ItemGroupCombo, () =>
            {
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(ItemGroupCombo);
                var selectedId = ItemGroupCombo.SelectedValue as int?;
                var selected = _selectionService.ShowSelectionWindow<ItemGroup>(
                    "Select Item Group",
                    MasterSelectionService.GetItemGroupColumns(),
                    query => query.Where(g => g.IsActive),
                    partial,
                    selectedId);
                if (selected != null)
                    ApplyComboSelection(ItemGroupCombo, selected.Id);
            }, () => ItemGroupCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(ItemCategoryCombo, () =>
            {
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(ItemCategoryCombo);
                var selectedId = ItemCategoryCombo.SelectedValue as int?;
                var selected = _selectionService.ShowSelectionWindow<ItemCategory>(
                    "Select Item Category",
                    MasterSelectionService.GetItemCategoryColumns(),
                    query => query.Where(c => c.IsActive),
                    partial,
                    selectedId);
                if (selected != null)
                    ApplyComboSelection(ItemCategoryCombo, selected.Id);
            }, () => ItemCategoryCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(HSNCombo, () =>
            {
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(HSNCombo);
                var selectedId = HSNCombo.SelectedValue as int?;
                var selected = _selectionService.ShowSelectionWindow<HSN>(
                    "Select HSN",
                    MasterSelectionService.GetHSNColumns(),
                    query => query.Where(h => h.IsActive),
                    partial,
                    selectedId);
                if (selected != null)
                    ApplyComboSelection(HSNCombo, selected.Id);
            }, () => HSNCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(TaxCombo, () =>
            {
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(TaxCombo);
                var selectedId = TaxCombo.SelectedValue as int?;
                var selected = _selectionService.ShowSelectionWindow<Tax>(
                    "Select Tax",
                    MasterSelectionService.GetTaxColumns(),
                    query => query.Where(t => t.IsActive),
                    partial,
                    selectedId);
                if (selected != null)
                    ApplyComboSelection(TaxCombo, selected.Id);
            }, () => TaxCombo.SelectedValue as int?);

            AutoHelpService.AttachAutoHelp(DrugSaltCombo, () =>
            {
                var partial = MasterComboSelectionHelper.ResolveHelpSearchText(DrugSaltCombo);
                var selectedId = DrugSaltCombo.SelectedValue as int?;
                var selected = _selectionService.ShowSelectionWindow<DrugSalt>(
                    "Select Drug/Salt",
                    MasterSelectionService.GetDrugSaltColumns(),
                    query => query.Where(d => d.IsActive),
                    partial,
                    selectedId);
                if (selected != null)
                    ApplyComboSelection(DrugSaltCombo, selected.Id);
            }, () => DrugSaltCombo.SelectedValue as int?);
        }

        /// <summary>
        /// Reloading all lists replaces every ItemsSource, which would drop the other combos'
        /// selections, so all six are captured first and restored before the chosen id is applied.
        /// Example: with HSN 4 and Tax 2 selected, picking division 9 reloads everything, restores
        /// HSN 4 and Tax 2, and then sets the division to 9.
        /// </summary>
        private void ApplyComboSelection(ComboBox combo, int selectedId)
        {
            var saved = MasterComboSelectionHelper.CaptureSelections(
                CompanyDivisionCombo, ItemGroupCombo, ItemCategoryCombo, HSNCombo, TaxCombo, DrugSaltCombo);

            LoadComboBoxes();
            MasterComboSelectionHelper.RestoreSelections(saved);
            combo.SelectedValue = selectedId;
            // Brings the editable text in line with the newly selected item so that the typed
            // search text does not remain.
            MasterComboSelectionHelper.SyncEditableText(combo);
        }

        /// <summary>
        /// The tunnelling handler runs first, so F10 saves and Escape is handled before any child
        /// control can consume the key.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10))
            {
                Save_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                // The guard chooses whether this Escape should close the form; the lambda runs
                // only when it does, and closing still requires the user's confirmation.
                if (!MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    if (FormShortcutService.ShowCloseConfirmation("Product Entry"))
                    {
                        CloseChildWindow();
                        _onCloseCallback?.Invoke();
                    }
                }))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Bubbling counterpart of the preview handler. Its e.Handled checks keep a key already
        /// processed during tunnelling from saving or closing a second time.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F10) && !e.Handled)
            {
                Save_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && !e.Handled)
            {
                if (!MasterEditEscGuard.TryHandleEscape(this, e, () =>
                {
                    if (FormShortcutService.ShowCloseConfirmation("Product Entry"))
                    {
                        CloseChildWindow();
                        _onCloseCallback?.Invoke();
                    }
                }))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// All three services share one ThemeService instance and the form's context, so selection
        /// windows and code generation query the same database session.
        /// </summary>
        private void InitializeServices()
        {
            if (_context != null)
            {
                _themeService = new ThemeService();
                _selectionService = new MasterSelectionService(_context, _themeService);
                _autoCodeService = new AutoCodeService(_context, _themeService);
            }
        }

        /// <summary>
        /// Each list is loaded with AsNoTracking and ordered by name, except HSN, which is ordered
        /// by code. Failures appear in a message box and leave the remaining combos without items.
        /// </summary>
        private void LoadComboBoxes()
        {
            try
            {
                if (_context == null) return;
                // Clearing the tracker detaches every entity the context tracks, including an
                // edited _product. ExecuteSave calls Update, which attaches it again as Modified,
                // so saving still works after a reload.
                _context.ChangeTracker.Clear();

                // MainCompany is included so that each division in the list has its parent company
                // loaded.
                CompanyDivisionCombo.ItemsSource = _context.CompanyDivisions
                    .AsNoTracking()
                    .Include(c => c.MainCompany)
                    .OrderBy(c => c.Name)
                    .ToList();

                ItemGroupCombo.ItemsSource = _context.ItemGroups
                    .AsNoTracking()
                    .OrderBy(g => g.Name)
                    .ToList();

                ItemCategoryCombo.ItemsSource = _context.ItemCategories
                    .AsNoTracking()
                    .OrderBy(c => c.Name)
                    .ToList();

                HSNCombo.ItemsSource = _context.HSNs
                    .AsNoTracking()
                    .OrderBy(h => h.Code)
                    .ToList();

                TaxCombo.ItemsSource = _context.Taxes
                    .AsNoTracking()
                    .OrderBy(t => t.Name)
                    .ToList();

                DrugSaltCombo.ItemsSource = _context.DrugSalts
                    .AsNoTracking()
                    .OrderBy(d => d.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading combo boxes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A null _product means new-entry mode; otherwise every field is filled from the entity
        /// and the stock panel is computed from its closing quantities.
        /// </summary>
        private void LoadProduct()
        {
            if (_product == null)
            {
                try
                {
                    // A failed code generation only warns; the form still opens with an empty code
                    // box that validation will reject until the user fills it.
                    if (_autoCodeService != null)
                    {
                        CodeTextBox.Text = _autoCodeService.GenerateProductCode();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating code: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                IsActiveCheckBox.IsChecked = true;
                // New products start with a conversion factor of 1 for both unit levels, which is
                // also what a blank field saves as.
                SecondaryConvTextBox.Text = "1";
                SubSecondaryConvTextBox.Text = "1";
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
            else
            {
                CodeTextBox.Text = _product.Code;
                ItemNameTextBox.Text = _product.ItemName;
                PackTextBox.Text = _product.Pack ?? "";
                BarcodeTextBox.Text = _product.Barcode ?? "";
                CompanyDivisionCombo.SelectedValue = _product.CompanyDivisionId;
                ItemGroupCombo.SelectedValue = _product.ItemGroupId;
                ItemCategoryCombo.SelectedValue = _product.ItemCategoryId;
                HSNCombo.SelectedValue = _product.HSNId;
                TaxCombo.SelectedValue = _product.TaxId;
                DrugSaltCombo.SelectedValue = _product.DrugSaltId;
                NoDiscountCheckBox.IsChecked = _product.NoDiscount;
                // Zero or negative discounts show as blank, and positive ones drop trailing zeros:
                // 12.50 shows as "12.5" and 10 shows as "10". A blank field saves as 0.
                Discount1TextBox.Text = _product.Discount1 > 0 ? _product.Discount1.ToString("0.##") : "";
                Discount2TextBox.Text = _product.Discount2 > 0 ? _product.Discount2.ToString("0.##") : "";
                RemarkTextBox.Text = _product.Remark ?? string.Empty;
                IsActiveCheckBox.IsChecked = _product.IsActive;
                ScheduleHCheckBox.IsChecked = _product.ScheduleH;
                ScheduleH1CheckBox.IsChecked = _product.ScheduleH1;
                ScheduleXCheckBox.IsChecked = _product.ScheduleX;
                NrxCheckBox.IsChecked = _product.Narcotic;
                TbDrugCheckBox.IsChecked = _product.TbDrug;
                PrimaryUnitTextBox.Text = _product.PrimaryUnit ?? "";
                SecondaryUnitTextBox.Text = _product.SecondaryUnit ?? "";
                SubSecondaryUnitTextBox.Text = _product.SubSecondaryUnit ?? "";
                SecondaryConvTextBox.Text = _product.SecondaryConversion.ToString("G");
                SubSecondaryConvTextBox.Text = _product.SubSecondaryConversion.ToString("G");
                // MRP uses the N2 format, so 1234.5 shows as "1,234.50". The current culture's
                // decimal.TryParse accepts the group separator, so the value parses back when
                // saved.
                MrpTextBox.Text = _product.Mrp > 0 ? _product.Mrp.ToString("N2") : "";
                PurchaseRateTextBox.Text = FormatMasterRate(_product.PurchaseRate);
                EprTextBox.Text = FormatMasterRate(_product.EffectivePurchaseRate);
                NprTextBox.Text = FormatMasterRate(_product.NetPurchaseRate);
                SaleRate1TextBox.Text = FormatMasterRate(_product.SaleRate1);
                SaleRate2TextBox.Text = FormatMasterRate(_product.SaleRate2);
                SaleRate3TextBox.Text = FormatMasterRate(_product.SaleRate3);
                SaleRate4TextBox.Text = FormatMasterRate(_product.SaleRate4);
                // Both closing quantity labels use the primary unit name, or "Primary" when that
                // unit is blank or whitespace.
                var primaryLabel = string.IsNullOrWhiteSpace(_product.PrimaryUnit) ? "Primary" : _product.PrimaryUnit;
                ClosingQtyText.Text = $"{_product.ClosingQty:N3} {primaryLabel}";
                ClosingFreeQtyText.Text = $"{_product.ClosingFreeQty:N3} {primaryLabel}";
                // Secondary stock is the closing quantity multiplied by the secondary factor, and
                // a zero or negative factor counts as 1. Example: 10 primary units with a factor
                // of 12 shows 120.000.
                var secondaryStock = _product.ClosingQty * (_product.SecondaryConversion > 0 ? _product.SecondaryConversion : 1m);
                SecondaryStockText.Text = $"{secondaryStock:N3} {_product.SecondaryUnit ?? "Secondary"}";
                // Sub-secondary stock is the closing quantity divided by its factor, and a zero or
                // negative factor leaves the quantity unchanged, which also avoids dividing by
                // zero. Example: 10 with a factor of 5 shows 2.000.
                var subSecondaryStock = _product.SubSecondaryConversion > 0
                    ? _product.ClosingQty / _product.SubSecondaryConversion
                    : _product.ClosingQty;
                SubSecondaryStockText.Text = $"{subSecondaryStock:N3} {_product.SubSecondaryUnit ?? "Sub-secondary"}";
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        /// <summary>
        /// Every failure is raised as an exception. Save_Click stays silent only for the validation
        /// failure, whose message ValidateForm shows before the throw; other failures are reported.
        /// </summary>
        private void ExecuteSave()
        {
            // Validation runs before any entity is touched, so a rejected form leaves _product and
            // the tracker unchanged.
            if (!ValidateForm())
                throw new InvalidOperationException(ValidationFailedMessage);

            if (_context == null)
                throw new InvalidOperationException("Database context is not available.");

            // In edit mode this returns _product itself with the form values already written onto
            // it; in add mode it returns a new entity.
            var activeProduct = GetProductFromForm();

            if (_isEditMode && _product != null)
            {
                // The selected foreign key ids are saved before the navigations are cleared and
                // written back afterwards, so the ids stay as selected whatever clearing the
                // navigation properties does to them.
                var newCompanyDivisionId = activeProduct.CompanyDivisionId;
                var newItemGroupId = activeProduct.ItemGroupId;
                var newItemCategoryId = activeProduct.ItemCategoryId;
                var newHSNId = activeProduct.HSNId;
                var newTaxId = activeProduct.TaxId;
                var newDrugSaltId = activeProduct.DrugSaltId;

                _product.Code = activeProduct.Code;
                _product.ItemName = activeProduct.ItemName;
                _product.Pack = activeProduct.Pack;
                _product.Barcode = activeProduct.Barcode;
                _product.IsActive = activeProduct.IsActive;
                _product.ModifiedDate = DateTime.Now;
                // Clearing the navigations keeps previously loaded related objects from competing
                // with the new foreign key ids when the entity is attached.
                ClearRelationshipNavigations(_product);

                _product.CompanyDivisionId = newCompanyDivisionId;
                _product.ItemGroupId = newItemGroupId;
                _product.ItemCategoryId = newItemCategoryId;
                _product.HSNId = newHSNId;
                _product.TaxId = newTaxId;
                _product.DrugSaltId = newDrugSaltId;
                // Update attaches the entity as Modified even when the tracker was cleared by a
                // combo reload, and every column is written.
                _context.Products.Update(_product);
            }
            else
            {
                _context.Products.Add(activeProduct);
                // _product now points at the added entity, so after SaveChanges it carries the
                // generated Id that the save callbacks receive.
                _product = activeProduct;
            }
            _context.SaveChanges();
            // Set only after SaveChanges returns, so a failed save leaves IsSaved false.
            IsSaved = true;
        }

        /// <summary>
        /// On success MasterSaveReturnHelper gets the message, the close action, both callbacks and
        /// the product Id. The validation marker is silently ignored, and every other exception
        /// rolls back tracked state before it is reported.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExecuteSave();
                MasterSaveReturnHelper.AfterSuccessfulSave(
                    "Product saved successfully.",
                    CloseChildWindow,
                    _onSaveCallback,
                    _onSavedWithIdCallback,
                    _product?.Id ?? 0);
            }
            catch (InvalidOperationException ex) when (ex.Message == ValidationFailedMessage)
            {
                // Validation errors are already displayed to user
                return;
            }
            catch (Exception ex)
            {
                // Rollback depends on the entry state. A failed add is detached and _product is
                // cleared so that the next attempt builds a fresh entity. A failed edit has its
                // current values reset to the original values and is marked Unchanged, so the
                // entity no longer carries the rejected form values.
                if (_product != null && _context != null)
                {
                    var entry = _context.Entry(_product);
                    if (entry.State == EntityState.Added)
                    {
                        entry.State = EntityState.Detached;
                        _product = null;
                    }
                    else if (entry.State == EntityState.Modified)
                    {
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                    }
                }
                MessageBox.Show($"Error saving product: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reset the form so the operator can enter another product without
        /// closing the child window.
        /// </summary>
        private void ResetForNewEntry()
        {
            // Switching to add mode before LoadProduct makes it take its null-product path: it
            // generates a new code, checks Active, sets both conversions to 1 and focuses the code
            // box.
            _product = null;
            _isEditMode = false;
            IsSaved = false;

            // The schedule, narcotic and TB checkboxes are not set here, so they keep their
            // current values.
            ItemNameTextBox.Text = string.Empty;
            PackTextBox.Text = string.Empty;
            BarcodeTextBox.Text = string.Empty;
            CompanyDivisionCombo.SelectedIndex = -1;
            ItemGroupCombo.SelectedIndex = -1;
            ItemCategoryCombo.SelectedIndex = -1;
            HSNCombo.SelectedIndex = -1;
            TaxCombo.SelectedIndex = -1;
            DrugSaltCombo.SelectedIndex = -1;
            NoDiscountCheckBox.IsChecked = false;
            Discount1TextBox.Text = string.Empty;
            Discount2TextBox.Text = string.Empty;
            RemarkTextBox.Text = string.Empty;
            PrimaryUnitTextBox.Text = string.Empty;
            SecondaryUnitTextBox.Text = string.Empty;
            SubSecondaryUnitTextBox.Text = string.Empty;
            MrpTextBox.Text = string.Empty;
            PurchaseRateTextBox.Text = string.Empty;
            EprTextBox.Text = string.Empty;
            NprTextBox.Text = string.Empty;
            SaleRate1TextBox.Text = string.Empty;
            SaleRate2TextBox.Text = string.Empty;
            SaleRate3TextBox.Text = string.Empty;
            SaleRate4TextBox.Text = string.Empty;
            ClosingQtyText.Text = string.Empty;
            ClosingFreeQtyText.Text = string.Empty;
            SecondaryStockText.Text = string.Empty;
            SubSecondaryStockText.Text = string.Empty;

            LoadProduct();
        }

        /// <summary>
        /// Builds nine label and value pairs from the form's current text rather than from the
        /// saved entity, so unsaved edits are printed and exported. Active falls back to True when
        /// the checkbox state is indeterminate.
        /// </summary>
        private IReadOnlyList<(string Label, string Value)> GetExportFields()
        {
            return new[]
            {
                ("Code", CodeTextBox.Text),
                ("Item Name", ItemNameTextBox.Text),
                ("Pack", PackTextBox.Text),
                ("Barcode", BarcodeTextBox.Text),
                ("Company Division", CompanyDivisionCombo.Text),
                ("HSN", HSNCombo.Text),
                ("Tax", TaxCombo.Text),
                ("MRP", MrpTextBox.Text),
                ("Active", (IsActiveCheckBox.IsChecked ?? true).ToString())
            };
        }

        private void PrintCurrentRecord()
        {
            MasterEditToolbarHelper.PrintKeyFields("Product Master", GetExportFields());
        }

        private void ExportCurrentRecord()
        {
            // The CSV file stem is the trimmed code, or "product" when the code box is blank.
            var fileStem = string.IsNullOrWhiteSpace(CodeTextBox.Text) ? "product" : CodeTextBox.Text.Trim();
            MasterEditToolbarHelper.ExportKeyFieldsCsv("Product Master", fileStem, GetExportFields());
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            PrintCurrentRecord();
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            ExportCurrentRecord();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Only a product that has already been saved, with a positive Id, can be reloaded; a
            // new or failed entry shows the nothing-to-refresh notice instead.
            if (_product == null || _product.Id <= 0 || _context == null)
            {
                MasterEditToolbarHelper.ShowNothingToRefresh("product");
                return;
            }
            try
            {
                // Reload overwrites the entity's values with the database row, and LoadProduct
                // then redraws the fields, discarding any unsaved edits in the form.
                _context.Entry(_product).Reload();
                LoadProduct();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Refresh failed:\n" + ex.Message, "Refresh", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (FormShortcutService.ShowCloseConfirmation("Product Entry"))
            {
                CloseChildWindow();
                _onCloseCallback?.Invoke();
            }
        }

        /// <summary>
        /// Walks up the visual tree to the nearest MDIChildWindow and closes it. If no such
        /// ancestor exists, nothing is closed and the callers still invoke their close callback.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject? current = this;
            while (current != null)
            {
                if (current is MDIChildWindow mdiChild) { mdiChild.Close(); return; }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: required code, required name, duplicate code, duplicate
        /// name, and then the tax choice. The first failure shows a message, focuses the field
        /// where it can, and returns false. A database error during either duplicate check also
        /// returns false.
        /// </summary>
        private bool ValidateForm()
        {
            if (string.IsNullOrWhiteSpace(CodeTextBox.Text))
            {
                MessageBox.Show("Code is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                CodeTextBox.Focus();
                return false;
            }
            if (string.IsNullOrWhiteSpace(ItemNameTextBox.Text))
            {
                MessageBox.Show("Item Name is required.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                ItemNameTextBox.Focus();
                return false;
            }

            // Duplicate codes are checked against other products; in edit mode the product's own
            // row is left out by Id. The comparison uses the trimmed text, which is what gets saved.
            if (_context != null)
            {
                try
                {
                    if (_context != null)
                    {
                        // Example: when editing product Id 7 with code "P001", a match on Id 7
                        // alone passes, while another row with Id 9 and code "P001" rejects the
                        // save.
                        var code = CodeTextBox.Text.Trim();
                        var existingCode = _isEditMode && _product != null
                            ? _context.Products.Any(p => p.Id != _product.Id && p.Code == code)
                            : _context.Products.Any(p => p.Code == code);
                        if (existingCode)
                        {
                            MessageBox.Show("Product code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            CodeTextBox.Focus();
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error validating code: {ex.Message}", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            try
            {
                if (_context != null)
                {
                    // Names are compared trimmed and lower-cased on both sides, so " Paracetamol "
                    // collides with an existing "PARACETAMOL".
                    var trimmedName = ItemNameTextBox.Text.Trim();
                    var existingByName = _isEditMode && _product != null
                        ? _context.Products.Any(p => p.Id != _product.Id && p.ItemName.ToLower() == trimmedName.ToLower())
                        : _context.Products.Any(p => p.ItemName.ToLower() == trimmedName.ToLower());
                    if (existingByName)
                    {
                        MessageBox.Show(
                            $"A product named '{trimmedName}' already exists. Duplicate product names are not allowed.",
                            "Validation Error",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        ItemNameTextBox.Focus();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error validating item name: {ex.Message}", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // This step also writes the resolved tax id into the combo, so GetProductFromForm
            // reads the committed id rather than half-typed text.
            if (!TryCommitTaxSelection(out var taxError))
            {
                MessageBox.Show(taxError, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                TaxCombo.Focus();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the Tax combo's selection at save time from its selected value or typed text
        /// and commits the resolved id to the combo.
        /// </summary>
        private bool TryCommitTaxSelection(out string error)
        {
            // The resolver gets the combo's items, or an empty list when ItemsSource is not a Tax
            // sequence, together with the selected id and the typed text, and returns an id or an
            // error.
            if (ProductTaxSelection.TryResolve(
                    (TaxCombo.ItemsSource as IEnumerable<Tax>)?.ToList() ?? new List<Tax>(),
                    TaxCombo.SelectedValue as int?,
                    TaxCombo.Text,
                    out var resolvedId,
                    out var resolveError))
            {
                TaxCombo.SelectedValue = resolvedId;
                error = string.Empty;
                return true;
            }

            // A generic prompt replaces a null error from the resolver.
            error = resolveError ?? "Pick a tax from the list.";
            return false;
        }

        /// <summary>
        /// DrugSchedule is cleared here as well, but ExecuteSave writes back only the six foreign
        /// key ids taken from the combos.
        /// </summary>
        private static void ClearRelationshipNavigations(Product product)
        {
            // Detach navigations before attaching FK ids on a tracked Product.
            product.CompanyDivision = null;
            product.ItemGroup = null;
            product.ItemCategory = null;
            product.HSN = null;
            product.Tax = null;
            product.DrugSalt = null;
            product.DrugSchedule = null;
        }

        private Product GetProductFromForm()
        {
            // Reusing _product means field values are copied onto the edited entity before saving;
            // Save_Click puts the loaded values back if saving fails.
            var product = _product ?? new Product();

            product.Code = CodeTextBox.Text.Trim();
            product.ItemName = ItemNameTextBox.Text.Trim();
            product.Pack = PackTextBox.Text.Trim();
            // Blank optional text fields become null rather than empty strings; Pack is the
            // exception and is stored as trimmed text, even when empty.
            product.Barcode = string.IsNullOrWhiteSpace(BarcodeTextBox.Text) ? null : BarcodeTextBox.Text.Trim();
            // Each combo's SelectedValue becomes a nullable id, so an empty combo saves a null
            // foreign key.
            product.CompanyDivisionId = CompanyDivisionCombo.SelectedValue as int?;
            product.ItemGroupId = ItemGroupCombo.SelectedValue as int?;
            product.ItemCategoryId = ItemCategoryCombo.SelectedValue as int?;
            product.HSNId = HSNCombo.SelectedValue as int?;
            product.TaxId = TaxCombo.SelectedValue as int?;
            product.DrugSaltId = DrugSaltCombo.SelectedValue as int?;
            product.NoDiscount = NoDiscountCheckBox.IsChecked ?? false;
            product.Discount1 = decimal.TryParse(Discount1TextBox.Text, out var d1) ? d1 : 0;
            product.Discount2 = decimal.TryParse(Discount2TextBox.Text, out var d2) ? d2 : 0;
            product.Remark = string.IsNullOrWhiteSpace(RemarkTextBox.Text) ? null : RemarkTextBox.Text.Trim();
            // An indeterminate Active checkbox saves as active, while the indeterminate flag
            // checkboxes save as false.
            product.IsActive = IsActiveCheckBox.IsChecked ?? true;
            product.ScheduleH = ScheduleHCheckBox.IsChecked ?? false;
            product.ScheduleH1 = ScheduleH1CheckBox.IsChecked ?? false;
            product.ScheduleX = ScheduleXCheckBox.IsChecked ?? false;
            product.Narcotic = NrxCheckBox.IsChecked ?? false;
            product.TbDrug = TbDrugCheckBox.IsChecked ?? false;
            product.PrimaryUnit = string.IsNullOrWhiteSpace(PrimaryUnitTextBox.Text) ? null : PrimaryUnitTextBox.Text.Trim();
            product.SecondaryUnit = string.IsNullOrWhiteSpace(SecondaryUnitTextBox.Text) ? null : SecondaryUnitTextBox.Text.Trim();
            product.SubSecondaryUnit = string.IsNullOrWhiteSpace(SubSecondaryUnitTextBox.Text) ? null : SubSecondaryUnitTextBox.Text.Trim();
            // Unparseable or blank conversion text saves as 1, which matches the default for new
            // products.
            product.SecondaryConversion = decimal.TryParse(SecondaryConvTextBox.Text, out var conv) ? conv : 1;
            product.SubSecondaryConversion = decimal.TryParse(SubSecondaryConvTextBox.Text, out var subConv) ? subConv : 1;
            // A blank or unparseable MRP keeps the entity's existing value, which is 0 for a new
            // product, so clearing the box on an edit does not clear the stored MRP.
            product.Mrp = decimal.TryParse(MrpTextBox.Text, out var mrp) ? mrp : product.Mrp;
            // Each rate keeps its previous value when its text does not parse; parsed values go
            // through RateDecimalPolicy.Round before they are stored.
            product.PurchaseRate = ParseMasterRate(PurchaseRateTextBox.Text, product.PurchaseRate);
            product.EffectivePurchaseRate = ParseMasterRate(EprTextBox.Text, product.EffectivePurchaseRate);
            product.NetPurchaseRate = ParseMasterRate(NprTextBox.Text, product.NetPurchaseRate);
            product.SaleRate1 = ParseMasterRate(SaleRate1TextBox.Text, product.SaleRate1);
            product.SaleRate2 = ParseMasterRate(SaleRate2TextBox.Text, product.SaleRate2);
            product.SaleRate3 = ParseMasterRate(SaleRate3TextBox.Text, product.SaleRate3);
            product.SaleRate4 = ParseMasterRate(SaleRate4TextBox.Text, product.SaleRate4);

            // CreatedDate is set only when adding; edits set ModifiedDate in ExecuteSave instead.
            if (!_isEditMode)
            {
                product.CreatedDate = DateTime.Now;
            }

            return product;
        }

        private static string FormatMasterRate(decimal value)
        {
            // Zero and negative rates show as blank, and positive ones are formatted by
            // RateDecimalPolicy, which pairs with ParseMasterRate's rounding.
            return value > 0 ? RateDecimalPolicy.Format(value) : string.Empty;
        }

        private static decimal ParseMasterRate(string text, decimal fallback)
        {
            return decimal.TryParse(text, out var value) ? RateDecimalPolicy.Round(value) : fallback;
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and keys that are already handled are skipped; every other key goes to
            // NavigationService with the sending control.
            if (e.Key == Key.Enter || e.Handled) return;
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Handled) return;
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        // ========== BROWSE BUTTONS ==========
        private void CompanyDivisionCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the help actions, the Browse buttons pass no search text and no current id,
            // and they set SelectedValue directly without reloading the combo lists.
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<CompanyDivision>(
                "Select Company Division",
                MasterSelectionService.GetCompanyDivisionColumns(),
                query => query.Where(c => c.IsActive),
                null,
                null,
                "MainCompany");
            if (selected != null) CompanyDivisionCombo.SelectedValue = selected.Id;
        }

        private void ItemGroupCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<ItemGroup>(
                "Select Item Group",
                MasterSelectionService.GetItemGroupColumns(),
                query => query.Where(g => g.IsActive));
            if (selected != null) ItemGroupCombo.SelectedValue = selected.Id;
        }

        private void ItemCategoryCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<ItemCategory>(
                "Select Item Category",
                MasterSelectionService.GetItemCategoryColumns(),
                query => query.Where(c => c.IsActive));
            if (selected != null) ItemCategoryCombo.SelectedValue = selected.Id;
        }

        private void HSNCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<HSN>(
                "Select HSN",
                MasterSelectionService.GetHSNColumns(),
                query => query.Where(h => h.IsActive));
            if (selected != null) HSNCombo.SelectedValue = selected.Id;
        }

        private void TaxCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<Tax>(
                "Select Tax",
                MasterSelectionService.GetTaxColumns(),
                query => query.Where(t => t.IsActive));
            if (selected != null) TaxCombo.SelectedValue = selected.Id;
        }

        private void DrugSaltCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            var selected = _selectionService.ShowSelectionWindow<DrugSalt>(
                "Select Drug/Salt",
                MasterSelectionService.GetDrugSaltColumns(),
                query => query.Where(d => d.IsActive));
            if (selected != null) DrugSaltCombo.SelectedValue = selected.Id;
        }
    }
}
