/*
 * A modal WPF window that creates or edits one product row through an EF Core context handed in by
 * the caller. The constructor builds helper services, fills six lookup combo boxes from the
 * context, then either fills the form from the given product or asks the auto-code service for a
 * fresh code. Save runs the required-field and uniqueness checks against the database, writes the
 * form into the tracked entity or adds a new one, calls SaveChanges and sets DialogResult so the
 * window closes. Browse handlers, reached by button or F1, open a selection window limited to
 * active rows and put the chosen Id into the matching combo. Escape cancels and Ctrl+S saves.
 */
using System;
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
    public partial class ProductMasterEditDialog : Window
    {
        /// <summary>
        /// Null means the dialog opened in new mode; after a successful add it is replaced by the
        /// added entity, so the Product property returns it.
        /// </summary>
        private Product? _product;
        /// <summary>
        /// Shared with the caller: every lookup, uniqueness check and save in this window goes
        /// through this one context and its change tracker.
        /// </summary>
        private MasterDbContext? _context;
        /// <summary>
        /// Picks update versus add in Save and whether CreatedDate is stamped; it is set apart from
        /// _product, while LoadProduct decides new versus edit by _product alone.
        /// </summary>
        private bool _isEditMode;
        /// <summary>
        /// Null when no context was given, which turns every browse handler into a no-op.
        /// </summary>
        private MasterSelectionService? _selectionService;
        private ThemeService? _themeService;
        private AutoCodeService? _autoCodeService;

        /// <summary>
        /// In new mode this stays null until Save succeeds.
        /// </summary>
        public Product? Product => _product;
        /// <summary>
        /// Mirrors DialogResult and is set only by Save and Cancel; closing the window any other
        /// way leaves it false.
        /// </summary>
        public bool DialogResultOk { get; private set; }

        public ProductMasterEditDialog(Product? product, MasterDbContext context, bool isEditMode)
        {
            // Must run first because every later step touches controls declared in XAML.
            InitializeComponent();

            _product = product;
            _context = context;
            _isEditMode = isEditMode;

            // Order matters: the services must exist before LoadProduct asks for a generated code,
            // and the combos must have items before LoadProduct sets their SelectedValue.
            InitializeServices();
            LoadComboBoxes();
            LoadProduct();
        }

        private void InitializeServices()
        {
            if (_context != null)
            {
                // One ThemeService instance is shared by both helper services.
                _themeService = new ThemeService();
                _selectionService = new MasterSelectionService(_context, _themeService);
                _autoCodeService = new AutoCodeService(_context, _themeService);
            }
        }

        private void LoadComboBoxes()
        {
            try
            {
                // Without a context the combos stay empty and nothing can be picked.
                if (_context == null) return;
                
                // Include loads each division's MainCompany in the same query, so the related
                // company is already filled when the list is shown.
                CompanyDivisionCombo.ItemsSource = _context.CompanyDivisions
                    .Include(c => c.MainCompany)
                    .OrderBy(c => c.Name)
                    .ToList();

                // All lookup lists are loaded without an IsActive filter, so inactive rows can
                // still be picked here even though the browse windows hide them.
                ItemGroupCombo.ItemsSource = _context.ItemGroups
                    .OrderBy(g => g.Name)
                    .ToList();

                ItemCategoryCombo.ItemsSource = _context.ItemCategories
                    .OrderBy(c => c.Name)
                    .ToList();

                HSNCombo.ItemsSource = _context.HSNs
                    .OrderBy(h => h.Code)
                    .ToList();

                TaxCombo.ItemsSource = _context.Taxes
                    .OrderBy(t => t.Name)
                    .ToList();

                DrugSaltCombo.ItemsSource = _context.DrugSalts
                    .OrderBy(d => d.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                // One try covers all six queries, so a failure leaves every combo after the
                // failing one without items.
                MessageBox.Show($"Error loading combo boxes: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadProduct()
        {
            // New mode is chosen by a null product, not by the isEditMode flag.
            if (_product == null)
            {
                // New Mode - Generate code automatically
                try
                {
                    // If no service exists or generation fails, the code box stays empty and
                    // validation will ask for a code.
                    if (_autoCodeService != null)
                    {
                        CodeTextBox.Text = _autoCodeService.GenerateProductCode();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error generating code: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // Selecting the generated code lets the user overwrite it by just typing.
                CodeTextBox.Focus();
                CodeTextBox.SelectAll();
                Title = "New Product";
            }
            else
            {
                // Edit/View mode
                CodeTextBox.Text = _product.Code;
                ItemNameTextBox.Text = _product.ItemName;
                PackTextBox.Text = _product.Pack ?? "";
                // A null foreign key clears the selection; a stored Id that is missing from the
                // loaded list also shows no selection.
                CompanyDivisionCombo.SelectedValue = _product.CompanyDivisionId;
                ItemGroupCombo.SelectedValue = _product.ItemGroupId;
                ItemCategoryCombo.SelectedValue = _product.ItemCategoryId;
                HSNCombo.SelectedValue = _product.HSNId;
                TaxCombo.SelectedValue = _product.TaxId;
                DrugSaltCombo.SelectedValue = _product.DrugSaltId;
                IsActiveCheckBox.IsChecked = _product.IsActive;
                Title = "Edit Product";
                MasterEntryFocusHelper.FocusInitial(this, CodeTextBox);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Validation queries the database, so it can block saving on a connection error as
            // well as on bad input.
            if (!ValidateForm())
                return;

            try
            {
                // With no context the click does nothing and the dialog stays open.
                if (_context == null) return;

                // Get data from form
                var tempProduct = GetProductFromForm();

                if (_isEditMode && _product != null)
                {
                    // Update existing product
                    _product.Code = tempProduct.Code;
                    _product.ItemName = tempProduct.ItemName;
                    _product.Pack = tempProduct.Pack;
                    _product.CompanyDivisionId = tempProduct.CompanyDivisionId;
                    _product.ItemGroupId = tempProduct.ItemGroupId;
                    _product.ItemCategoryId = tempProduct.ItemCategoryId;
                    _product.HSNId = tempProduct.HSNId;
                    _product.TaxId = tempProduct.TaxId;
                    _product.DrugSaltId = tempProduct.DrugSaltId;
                    _product.IsActive = tempProduct.IsActive;
                    // ModifiedDate is stamped only on this update path; new rows get CreatedDate
                    // in GetProductFromForm instead.
                    _product.ModifiedDate = DateTime.Now;
                    
                    // Update marks the whole entity as modified, so every column is written, not
                    // only the ones that changed.
                    _context.Products.Update(_product);
                }
                else
                {
                    // Add new product
                    _context.Products.Add(tempProduct);
                    // If a product was passed in while isEditMode is false, this adds that passed
                    // instance itself as a new row.
                    _product = tempProduct;
                }

                // On failure the catch shows the message and the window stays open; the added or
                // changed entity stays tracked by the shared context.
                _context.SaveChanges();
                DialogResultOk = true;
                // Setting DialogResult on a window shown with ShowDialog closes it and returns
                // true to the caller.
                DialogResult = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving product: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel writes nothing to the context; it only closes the dialog with a false result.
            DialogResultOk = false;
            DialogResult = false;
        }

        private bool ValidateForm()
        {
            // Checks run in order: code present, name present, code unique, name unique; the first
            // failure shows a message, focuses the field and stops.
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

            // Check if code is unique (excluding the current product when editing)
            if (_context != null)
            {
                try
                {
                    if (_context != null)
                    {
                        // In edit mode the product's own row is left out by Id, so keeping its
                        // current code does not count as a duplicate. The comparison is exact after trimming
                        // the box text; any case folding depends on the database collation.
                        var code = CodeTextBox.Text.Trim();
                        var existing = _isEditMode && _product != null
                            ? _context.Products.Any(p => p.Id != _product.Id && p.Code == code)
                            : _context.Products.Any(p => p.Code == code);
                        if (existing)
                        {
                            MessageBox.Show("Product code already exists.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                            CodeTextBox.Focus();
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing query counts as a validation failure, so nothing is saved.
                    MessageBox.Show($"Error validating code: {ex.Message}", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
            }

            // Check if item name is unique (excluding the current product when editing)
            try
            {
                if (_context != null)
                {
                    var itemName = ItemNameTextBox.Text.Trim();
                    // Both sides are lowered inside the query, so names differing only in letter
                    // case clash: "Cough Syrup" is rejected when "COUGH SYRUP" exists. The text is
                    // trimmed first, so spaces at the ends also do not make a name distinct.
                    var existing = _isEditMode && _product != null
                        ? _context.Products.Any(p => p.Id != _product.Id && p.ItemName.ToLower() == itemName.ToLower())
                        : _context.Products.Any(p => p.ItemName.ToLower() == itemName.ToLower());
                    if (existing)
                    {
                        MessageBox.Show($"A product named '{itemName}' already exists. Duplicate product names are not allowed.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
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

            return true;
        }

        private Product GetProductFromForm()
        {
            // Reusing _product means the passed-in entity is changed in place as soon as this
            // runs, before SaveChanges succeeds.
            var product = _product ?? new Product();
            
            product.Code = CodeTextBox.Text.Trim();
            product.ItemName = ItemNameTextBox.Text.Trim();
            // An empty Pack box is stored as an empty string, not null.
            product.Pack = PackTextBox.Text.Trim();
            // The as int? cast gives null when nothing is selected or the selected value is not an
            // int, leaving that foreign key empty.
            product.CompanyDivisionId = CompanyDivisionCombo.SelectedValue as int?;
            product.ItemGroupId = ItemGroupCombo.SelectedValue as int?;
            product.ItemCategoryId = ItemCategoryCombo.SelectedValue as int?;
            product.HSNId = HSNCombo.SelectedValue as int?;
            product.TaxId = TaxCombo.SelectedValue as int?;
            product.DrugSaltId = DrugSaltCombo.SelectedValue as int?;
            // An indeterminate checkbox (null IsChecked) counts as active.
            product.IsActive = IsActiveCheckBox.IsChecked ?? true;

            if (!_isEditMode)
            {
                // CreatedDate is set only when not in edit mode, so editing keeps the original
                // creation time.
                product.CreatedDate = DateTime.Now;
            }

            return product;
        }

        /// <summary>
        /// Arrow-key handling lives in NavigationService; this passes the event and the control
        /// that raised it.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Handle up/down field navigation - Up/Down arrows for field navigation
            NavigationService.HandleNavigationKey(e, sender as UIElement);
        }

        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // F1 key - trigger browse button
            if (e.Key == Key.F1)
            {
                // Sender is compared by reference to choose which browse handler to run; the key
                // event can be passed on as RoutedEventArgs because KeyEventArgs derives from it.
                if (sender == CompanyDivisionCombo)
                {
                    CompanyDivisionCombo_Browse_Click(CompanyDivisionBrowseButton, e);
                    // Marking F1 handled stops it from bubbling further; other keys go to the
                    // navigation helper instead.
                    e.Handled = true;
                }
                else if (sender == ItemGroupCombo)
                {
                    ItemGroupCombo_Browse_Click(ItemGroupBrowseButton, e);
                    e.Handled = true;
                }
                else if (sender == ItemCategoryCombo)
                {
                    ItemCategoryCombo_Browse_Click(ItemCategoryBrowseButton, e);
                    e.Handled = true;
                }
                else if (sender == HSNCombo)
                {
                    HSNCombo_Browse_Click(HSNBrowseButton, e);
                    e.Handled = true;
                }
                else if (sender == TaxCombo)
                {
                    TaxCombo_Browse_Click(TaxBrowseButton, e);
                    e.Handled = true;
                }
                else if (sender == DrugSaltCombo)
                {
                    DrugSaltCombo_Browse_Click(DrugSaltBrowseButton, e);
                    e.Handled = true;
                }
            }
            // Handle up/down field navigation - Up/Down arrows for field navigation
            else
            {
                NavigationService.HandleNavigationKey(e, sender as UIElement);
            }
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the window down before the focused TextBox or ComboBox sees
        /// the key, so Escape and Ctrl+S work from any field.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // ESC key - close dialog (highest priority) - use PreviewKeyDown to catch it before TextBox handles it
            if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, e);
                e.Handled = true;
            }
            // Ctrl+S key
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                // Save_Click ignores its sender, so passing the window here is harmless.
                Save_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// When the preview handler has already marked Escape or Ctrl+S handled, this bubbling
        /// handler does not get them unless it is registered for handled events; it repeats the
        /// same actions for the case where only KeyDown reaches the window.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // ESC key - close dialog (highest priority)
            if (e.Key == Key.Escape)
            {
                Cancel_Click(sender, e);
                e.Handled = true;
            }
            // Ctrl+S key
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                Save_Click(sender, e);
                e.Handled = true;
            }
        }

        private void CompanyDivisionCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            // Without the selection service or context the browse does nothing.
            if (_selectionService == null || _context == null) return;

            var columns = MasterSelectionService.GetCompanyDivisionColumns();
            // The selection list is limited to active divisions; the trailing arguments are passed
            // through to the selection service as given.
            var selected = _selectionService.ShowSelectionWindow<CompanyDivision>(
                "Select Company Division",
                columns,
                query => query.Where(c => c.IsActive),
                null,
                null,
                "MainCompany");

            // A null result means nothing was chosen, so the combo keeps its current value.
            if (selected != null)
            {
                // The chosen Id matches an item already in the combo, since the combo holds every
                // division, active or not.
                CompanyDivisionCombo.SelectedValue = selected.Id;
            }
        }

        private void ItemGroupCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            // Same pattern as the division browse: active groups only, and the combo keeps its
            // value when nothing is chosen.
            var columns = MasterSelectionService.GetItemGroupColumns();
            var selected = _selectionService.ShowSelectionWindow<ItemGroup>(
                "Select Item Group",
                columns,
                query => query.Where(g => g.IsActive));

            if (selected != null)
            {
                ItemGroupCombo.SelectedValue = selected.Id;
            }
        }

        private void ItemCategoryCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            // Same pattern for item categories, listing only active rows in the selection window.
            var columns = MasterSelectionService.GetItemCategoryColumns();
            var selected = _selectionService.ShowSelectionWindow<ItemCategory>(
                "Select Item Category",
                columns,
                query => query.Where(c => c.IsActive));

            if (selected != null)
            {
                ItemCategoryCombo.SelectedValue = selected.Id;
            }
        }

        private void HSNCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            // Same pattern for HSN rows; the combo itself is sorted by Code rather than by Name.
            var columns = MasterSelectionService.GetHSNColumns();
            var selected = _selectionService.ShowSelectionWindow<HSN>(
                "Select HSN",
                columns,
                query => query.Where(h => h.IsActive));

            if (selected != null)
            {
                HSNCombo.SelectedValue = selected.Id;
            }
        }

        private void TaxCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            // Same pattern for tax rows, limited to active ones.
            var columns = MasterSelectionService.GetTaxColumns();
            var selected = _selectionService.ShowSelectionWindow<Tax>(
                "Select Tax",
                columns,
                query => query.Where(t => t.IsActive));

            if (selected != null)
            {
                TaxCombo.SelectedValue = selected.Id;
            }
        }

        private void DrugSaltCombo_Browse_Click(object sender, RoutedEventArgs e)
        {
            if (_selectionService == null || _context == null) return;

            // Same pattern for drug/salt rows; the chosen Id replaces whatever the combo held
            // before.
            var columns = MasterSelectionService.GetDrugSaltColumns();
            var selected = _selectionService.ShowSelectionWindow<DrugSalt>(
                "Select Drug/Salt",
                columns,
                query => query.Where(d => d.IsActive));

            if (selected != null)
            {
                DrugSaltCombo.SelectedValue = selected.Id;
            }
        }
    }
}
