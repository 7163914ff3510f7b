/*
 * A WPF control for entering or editing one product's opening stock for the active financial year,
 * split into batch rows in a grid. On load it fills the product list and, when editing, turns each
 * saved opening batch into a grid row, taking barcode and active flag from the matching stock
 * batch record. Saving checks the form, refuses a second entry for the same product and year, and
 * rebuilds the opening batch rows. It then writes opening and closing figures into stock batches
 * and the product, saves the year context and then the master context, and closes the hosting
 * child window. Keyboard handlers bind F10 to save, Escape to close, F1 to help, and Enter to
 * moving focus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    public partial class ProductOpeningStockEditControl : UserControl
    {
        private readonly MasterDbContext _masterContext;
        private readonly YearDbContext _yearContext;
        private readonly int _activeFinancialYearId;
        /// <summary>
        /// Null means a new entry is being created; otherwise it is the entry being edited, and
        /// Save_Click reloads it by Id.
        /// </summary>
        private readonly ProductOpeningStock? _existing;
        private readonly Action? _onSaved;
        private readonly Action? _onClose;
        /// <summary>
        /// Loaded from the master context, so edits Save_Click makes to a selected product are
        /// saved by _masterContext.SaveChanges(). The browse window also lists from it, as does the
        /// lookup of a product an edited entry moves away from.
        /// </summary>
        private List<Product> _products = new();

        /// <summary>
        /// Bound to the grid as its items source, so rows the user adds or edits land here; totals,
        /// validation and saving all read from it.
        /// </summary>
        private readonly ObservableCollection<ProductOpeningBatchViewModel> _batches = new();

        public ProductOpeningStockEditControl(
            IDatabaseManager databaseManager,
            ProductOpeningStock? existing = null,
            Action? onSaved = null,
            Action? onClose = null)
        {
            InitializeComponent();
            _masterContext = databaseManager.GetMasterContext();
            _yearContext = databaseManager.GetActiveYearContext();
            _activeFinancialYearId = databaseManager.ActiveFinancialYearId;
            _existing = existing;
            _onSaved = onSaved;
            _onClose = onClose;

            BatchDataGrid.ItemsSource = _batches;
            InventoryLabelSettings.ApplyToDataGrid(BatchDataGrid);
            BatchDataGrid.PreviewKeyDown += BatchDataGrid_PreviewKeyDown;
            // Loaded can run each time the control is put back into a visual tree, so help
            // attachment and label refresh run again then. The IsLoaded check covers a control
            // that is already loaded when built.
            Loaded += (_, _) =>
            {
                AttachAutoHelp();
                ApplyInventoryLabelsToChrome();
            };

            if (IsLoaded)
                AttachAutoHelp();
        }

        private void AttachAutoHelp()
        {
            // The help popup lists only active products, filtered by the search text typed into
            // the combo. It returns the chosen product, which becomes the combo's selection and
            // its shown text.
            var selectionService = new MasterSelectionService(_masterContext, new ThemeService());
            AutoHelpService.AttachAutoHelp(ProductCombo, () =>
            {
                var searchText = MasterComboSelectionHelper.GetSearchText(ProductCombo);
                var selectedId = ProductCombo.SelectedValue as int?;
                var product = selectionService.ShowSelectionWindow<Product>(
                    "Select Product",
                    MasterSelectionService.GetProductColumns(),
                    query => query.Where(p => p.IsActive),
                    searchText,
                    selectedId,
                    new[] { "CompanyDivision", "ItemGroup" });

                if (product != null)
                {
                    ProductCombo.SelectedValue = product.Id;
                    MasterComboSelectionHelper.SyncEditableText(ProductCombo);
                }
            }, () => ProductCombo.SelectedValue as int?);
        }

        private void ApplyInventoryLabelsToChrome()
        {
            InventoryLabelSettings.ApplyToDataGrid(BatchDataGrid);

            if (BatchDetailsGroup != null)
            {
                // The group header follows the configured batch label, for example "Lot" gives
                // "Lot Details".
                BatchDetailsGroup.Header = InventoryLabelSettings.BatchLabel + " Details";
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadProducts();
            LoadExisting();
            UpdateBatchTotals();

            // Focus is deferred to Input priority so it lands after layout finishes. A new entry
            // opens the product help at once, while an edit keeps the loaded product.
            Dispatcher.BeginInvoke(() =>
            {
                ProductCombo.Focus();
                if (_existing == null)
                    AutoHelpService.RequestOpenHelp(ProductCombo);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void LoadProducts()
        {
            _products = _masterContext.Products.OrderBy(p => p.ItemName).ToList();
            ProductCombo.ItemsSource = _products;
        }

        private void LoadExisting()
        {
            if (_existing == null)
                return;

            ProductCombo.SelectedValue = _existing.ProductId;

            // One stock batch query runs per saved batch, matched on product, batch number and the
            // "Primary" stock type. A missing stock batch leaves Barcode as saved and IsActive
            // true.
            foreach (var batch in _existing.Batches.OrderBy(b => b.Id))
            {
                var stockBatch = _yearContext.StockBatches
                    .FirstOrDefault(sb => sb.ProductId == _existing.ProductId
                                          && sb.BatchNo == batch.BatchNo
                                          && sb.StockType == "Primary");

                _batches.Add(new ProductOpeningBatchViewModel
                {
                    BatchNo = batch.BatchNo,
                    Barcode = batch.Barcode ?? stockBatch?.Barcode,
                    ExpiryDate = batch.ExpiryDate,
                    PrimaryQty = batch.PrimaryQty,
                    FreeQty = batch.SecondaryQty,
                    SecondaryQty = batch.SecondaryQty,
                    MRP = batch.MRP,
                    PurchaseRate = batch.PurchaseRate,
                    EffectivePurchaseRate = batch.EffectivePurchaseRate,
                    NetPurchaseRate = batch.NetPurchaseRate,
                    SaleRate1 = batch.SaleRate1,
                    SaleRate2 = batch.SaleRate2,
                    SaleRate3 = batch.SaleRate3,
                    SaleRate4 = batch.SaleRate4,
                    IsActive = stockBatch?.IsActive ?? true
                });
            }

            UpdateBatchTotals();
        }

        /// <summary>
        /// Unlike the auto-help popup, this lists every loaded product, inactive ones included,
        /// because LoadProducts does not filter.
        /// </summary>
        private void ProductBrowse_Click(object sender, RoutedEventArgs e)
        {
            var browseWindow = new MasterSelectionWindow(
                "Select Product",
                _products,
                MasterSelectionService.GetProductColumns(),
                new ThemeService());

            if (browseWindow.ShowDialog() == true && browseWindow.SelectedItem is Product product)
            {
                ProductCombo.SelectedValue = product.Id;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateForm(out var product, out var primaryQty, out var secondaryQty))
                return;

            if (!_batches.Any())
            {
                MessageBox.Show("Please add at least one batch.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Primary totals include free quantity and secondary totals are free only. Rows of 10
            // primary + 2 free and 5 primary + 0 free give primaryQty 17 and secondaryQty 2.
            primaryQty = _batches.Sum(b => b.PrimaryQty) + _batches.Sum(b => b.FreeQty);

            secondaryQty = _batches.Sum(b => b.FreeQty);

            try
            {
                // Only the Id is read, untracked, to check whether this product already has an
                // entry in the active year. This keeps one opening entry per product and year.
                var existingEntry = _yearContext.ProductOpeningStocks
                    .AsNoTracking()
                    .Where(p => p.ProductId == product.Id && p.FinancialYearId == _activeFinancialYearId)
                    .Select(p => (int?)p.Id)
                    .FirstOrDefault();

                if (_existing == null && existingEntry.HasValue)
                {
                    MessageBox.Show(
                        $"Opening stock already exists for {product.ItemName}. Please edit the existing entry.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                if (_existing != null && existingEntry.HasValue && existingEntry.Value != _existing.Id)
                {
                    MessageBox.Show(
                        $"Another opening stock entry already exists for {product.ItemName}.",
                        "Validation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                ProductOpeningStock entity;
                if (_existing != null)
                {
                    // Loads a tracked copy with its batches so the resets, removal and new rows
                    // below are saved by this context.
                    entity = _yearContext.ProductOpeningStocks
                        .Include(p => p.Batches)
                        .First(p => p.Id == _existing.Id);
                    entity.ProductId = product.Id;
                    entity.TotalPrimaryQty = primaryQty;
                    entity.TotalSecondaryQty = secondaryQty;
                    entity.ModifiedDate = DateTime.Now;
                    // Editing drops every old opening batch row and rebuilds the list from the
                    // grid, so a row deleted in the grid disappears from the opening entry. Its
                    // StockBatch record is kept but loses its opening figures here; rows still in
                    // the grid set them again below.
                    foreach (var oldBatch in entity.Batches)
                    {
                        // Looked up under the entry's stored product, so after a product change it
                        // is the old product's stock batches that are reset.
                        var oldStock = _yearContext.StockBatches.FirstOrDefault(sb =>
                            sb.ProductId == _existing.ProductId && sb.BatchNo == oldBatch.BatchNo && sb.StockType == "Primary");
                        if (oldStock == null)
                            continue;
                        oldStock.OpeningQty = 0;
                        oldStock.ClosingQty = oldStock.ReceivedQty - oldStock.DespatchedQty;
                        oldStock.OpeningFreeQty = 0;
                        oldStock.ClosingFreeQty = oldStock.ReceivedFreeQty - oldStock.DespatchedFreeQty;
                    }
                    // An entry moved to another product leaves the old product without opening
                    // stock, so its totals lose the opening figures the same way.
                    if (_existing.ProductId != product.Id && _products.FirstOrDefault(p => p.Id == _existing.ProductId) is { } oldProduct)
                    {
                        oldProduct.OpeningQty = 0;
                        oldProduct.OpeningFreeQty = 0;
                        oldProduct.ClosingQty = oldProduct.ReceivedQty - oldProduct.DespatchedQty;
                        oldProduct.ClosingFreeQty = oldProduct.ReceivedFreeQty - oldProduct.DespatchedFreeQty;
                    }
                    // RemoveRange marks the old rows deleted; clearing the collection keeps them
                    // apart from the rows added below.
                    _yearContext.ProductOpeningBatches.RemoveRange(entity.Batches);
                    entity.Batches.Clear();
                }
                else
                {
                    // FirmId is fixed at 1. The opening date comes from the active year's start,
                    // or, if that year record is not found, from a fixed month and day in the
                    // current calendar year.
                    var activeYear = _masterContext.FinancialYears
                        .AsNoTracking()
                        .FirstOrDefault(f => f.Id == _activeFinancialYearId);

                    entity = new ProductOpeningStock
                    {
                        ProductId = product.Id,
                        FinancialYearId = _activeFinancialYearId,
                        FirmId = 1,
                        OpeningDate = activeYear?.StartDate ?? new DateTime(DateTime.Today.Year, 4, 1),
                        TotalPrimaryQty = primaryQty,
                        TotalSecondaryQty = secondaryQty
                    };
                    _yearContext.ProductOpeningStocks.Add(entity);
                }

                // New rows take the entry's year, which for an edit is the year it was first saved
                // in.
                var targetFinancialYearId = entity.FinancialYearId;
                foreach (var row in _batches)
                {
                    // In single-batch mode every row is filed under "GENERAL"; otherwise a blank
                    // batch number becomes "OPENING" and others are trimmed.
                    var normalizedBatchNo = InventoryLabelSettings.UseSingleBatchMode
                        ? "GENERAL"
                        : (string.IsNullOrWhiteSpace(row.BatchNo) ? "OPENING" : row.BatchNo.Trim());

                    entity.Batches.Add(new ProductOpeningBatch
                    {
                        FinancialYearId = targetFinancialYearId,
                        BatchNo = normalizedBatchNo,
                        Barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim(),
                        ExpiryDate = row.ExpiryDate,
                        PrimaryQty = row.PrimaryQty,
                        SecondaryQty = row.FreeQty,
                        MRP = row.MRP,
                        PurchaseRate = row.PurchaseRate,
                        EffectivePurchaseRate = row.EffectivePurchaseRate,
                        NetPurchaseRate = row.NetPurchaseRate,
                        SaleRate1 = row.SaleRate1,
                        SaleRate2 = row.SaleRate2,
                        SaleRate3 = row.SaleRate3,
                        SaleRate4 = row.SaleRate4
                    });

                    // Searched under the product now selected, so moving an entry to another
                    // product finds or creates batches under that product. A new record starts
                    // with all quantities at zero.
                    var batch = _yearContext.StockBatches.FirstOrDefault(sb =>
                        sb.ProductId == product.Id && sb.BatchNo == normalizedBatchNo && sb.StockType == "Primary");

                    if (batch == null)
                    {
                        batch = new StockBatch
                        {
                            ProductId = product.Id,
                            BatchNo = normalizedBatchNo,
                            StockType = "Primary",
                            OpeningQty = 0,
                            ReceivedQty = 0,
                            DespatchedQty = 0,
                            ClosingQty = 0,
                            OpeningFreeQty = 0,
                            ReceivedFreeQty = 0,
                            DespatchedFreeQty = 0,
                            ClosingFreeQty = 0
                        };
                        _yearContext.StockBatches.Add(batch);
                    }

                    // Batch opening quantity includes free stock while the free columns hold only
                    // the free part. A row of 10 primary and 2 free gives OpeningQty 12 and
                    // OpeningFreeQty 2. With 5 received and 3 despatched, ClosingQty becomes 12 +
                    // 5 − 3 = 14.
                    batch.OpeningQty = row.PrimaryQty + row.FreeQty;
                    batch.ClosingQty = batch.OpeningQty + batch.ReceivedQty - batch.DespatchedQty;
                    batch.OpeningFreeQty = row.FreeQty;
                    batch.ClosingFreeQty = batch.OpeningFreeQty + batch.ReceivedFreeQty - batch.DespatchedFreeQty;
                    batch.ExpiryDate = row.ExpiryDate;
                    batch.MRP = row.MRP;
                    batch.PurchaseRate = row.PurchaseRate;
                    batch.EPR = row.EffectivePurchaseRate;
                    batch.NPR = row.NetPurchaseRate;
                    batch.SaleRate = row.SaleRate1;
                    batch.SaleRate2 = row.SaleRate2;
                    batch.SaleRate3 = row.SaleRate3;
                    batch.SaleRate4 = row.SaleRate4;
                    batch.Barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
                    batch.IsActive = row.IsActive;
                }

                // Product opening figures use the whole-grid totals from above, so with 17 and 2,
                // and 4 received and 1 despatched, ClosingQty is 20.
                product.OpeningQty = primaryQty;
                product.OpeningFreeQty = secondaryQty;
                product.ClosingQty = product.OpeningQty + product.ReceivedQty - product.DespatchedQty;
                product.ClosingFreeQty = product.OpeningFreeQty + product.ReceivedFreeQty - product.DespatchedFreeQty;

                // Prices come from the last grid row carrying an MRP or purchase rate. Each rate
                // is copied only when above zero, so a zero in that row keeps the product's
                // current value.
                var latestPricedBatch = _batches.LastOrDefault(b => b.MRP > 0 || b.PurchaseRate > 0);
                if (latestPricedBatch != null)
                {
                    if (latestPricedBatch.MRP > 0) product.Mrp = latestPricedBatch.MRP;
                    if (latestPricedBatch.PurchaseRate > 0) product.PurchaseRate = latestPricedBatch.PurchaseRate;
                    if (latestPricedBatch.EffectivePurchaseRate > 0) product.EffectivePurchaseRate = latestPricedBatch.EffectivePurchaseRate;
                    if (latestPricedBatch.NetPurchaseRate > 0) product.NetPurchaseRate = latestPricedBatch.NetPurchaseRate;
                    if (latestPricedBatch.SaleRate1 > 0) product.SaleRate1 = latestPricedBatch.SaleRate1;
                    if (latestPricedBatch.SaleRate2 > 0) product.SaleRate2 = latestPricedBatch.SaleRate2;
                    if (latestPricedBatch.SaleRate3 > 0) product.SaleRate3 = latestPricedBatch.SaleRate3;
                    if (latestPricedBatch.SaleRate4 > 0) product.SaleRate4 = latestPricedBatch.SaleRate4;
                }

                // The year context is saved before the master context. If the second call throws,
                // the message below appears while the year changes stay stored.
                _yearContext.SaveChanges();
                _masterContext.SaveChanges();
                _onSaved?.Invoke();
                Close_Click(sender, e);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving record: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// On failure the out values are null and zero. On success primaryQty is primary plus free
        /// and secondaryQty is free only.
        /// </summary>
        private bool ValidateForm(out Product? product, out decimal primaryQty, out decimal secondaryQty)
        {
            product = null;
            primaryQty = 0m;
            secondaryQty = 0m;

            if (ProductCombo.SelectedItem is not Product p)
            {
                MessageBox.Show("Please select a product.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                ProductCombo.Focus();
                return false;
            }

            product = p;
            primaryQty = _batches.Sum(b => b.PrimaryQty) + _batches.Sum(b => b.FreeQty);

            secondaryQty = _batches.Sum(b => b.FreeQty);

            // Only primary quantity counts here, so rows holding only free stock, such as 0
            // primary and 5 free, fail this check.
            if (_batches.Sum(b => b.PrimaryQty) <= 0)
            {
                MessageBox.Show("Total batch quantity must be greater than zero.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The caller's close callback runs before the hosting window closes, and after _onSaved
        /// when reached from a save.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _onClose?.Invoke();
            CloseChildWindow();
        }

        private void BatchDataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops the grid's own Enter move to the row below; the helper
            // picks the next cell. Enter with Shift or Ctrl is left to the grid.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                DataGridCellNavigationHelper.MoveToNextCell((DataGrid)sender);
            }
        }

        private void BatchDataGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // The expiry column is found by a case-insensitive "Expiry" in its header text. Empty
            // text is accepted as it is.
            var header = e.Column.Header as string;
            if (header is not null && header.Contains("Expiry", StringComparison.OrdinalIgnoreCase)
                && e.EditingElement is TextBox expiryTextBox)
            {
                var text = expiryTextBox.Text?.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    // Bad text is cleared and the edit cancelled, which keeps the cell in edit
                    // mode. Good text in another form is replaced by the normalized MM/YYYY form
                    // before it is committed.
                    if (!ExpiryDateService.TryParse(text, out _, out var normalized))
                    {
                        MessageBox.Show("Expiry must be entered as MM/YYYY.", "Validation",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        expiryTextBox.Text = string.Empty;
                        e.Cancel = true;
                        return;
                    }

                    if (!string.Equals(text, normalized, StringComparison.Ordinal))
                        expiryTextBox.Text = normalized;
                }
            }

            // This event fires before the edited value reaches the row, so totals are recounted
            // later at Background priority to include it.
            Dispatcher.BeginInvoke(UpdateBatchTotals, System.Windows.Threading.DispatcherPriority.Background);
        }

        private void BatchDataGrid_CurrentCellChanged(object? sender, EventArgs e)
        {
            UpdateBatchTotals();
        }

        /// <summary>
        /// The Primary box shows primary plus free, while the grid footer shows the two parts
        /// apart. Rows 10+2 and 5+0 give footers 15 and 2 and a Primary box from 17.
        /// </summary>
        private void UpdateBatchTotals()
        {
            var primaryQty = _batches.Sum(b => b.PrimaryQty);
            var secondaryQty = _batches.Sum(b => b.FreeQty);
            var totalQty = primaryQty + secondaryQty;

            BatchPrimaryTotalText.Text = $"{primaryQty:0.###}";
            BatchSecondaryTotalText.Text = $"{secondaryQty:0.###}";

            PrimaryQtyTextBox.Text = QtyDecimalPolicy.Format(totalQty);
            SecondaryQtyTextBox.Text = QtyDecimalPolicy.Format(secondaryQty);

            var selectedProduct = ProductCombo.SelectedItem as Product;
            if (selectedProduct != null)
            {

                // A conversion of zero or less counts as 1. With a total of 17 and a conversion of
                // 12 the calculated line reads "204.00" followed by the secondary unit.
                var conversion = selectedProduct.SecondaryConversion > 0 ? selectedProduct.SecondaryConversion : 1;
                CalcSecStockText.Text = $"{totalQty * conversion:N2} {selectedProduct.SecondaryUnit ?? ""}";
            }
            else
            {
                CalcSecStockText.Text = totalQty.ToString("N2");
            }
        }

        /// <summary>
        /// Walks up the visual tree to the first MDIChildWindow and closes it; with no such
        /// ancestor nothing closes.
        /// </summary>
        private void CloseChildWindow()
        {
            DependencyObject? current = this;
            while (current != null)
            {
                if (current is MDIChildWindow mdi)
                {
                    mdi.Close();
                    break;
                }
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
        }

        /// <summary>
        /// Runs on the tunnelling pass, so F10 and Escape act here before child controls see them.
        /// When this handler marks a key handled, KeyDown below does not receive it.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (HandleCommonKeys(e))
                return;

            if (KeyboardService.IsKey(e, Key.F10))
            {
                Save_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                Close_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same handling on the bubbling pass, reached by keys the preview handler left unhandled.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (HandleCommonKeys(e))
                return;

            if (KeyboardService.IsKey(e, Key.F10))
            {
                Save_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                Close_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// F1 opens help for the focused element when it has one, else for the product combo when
        /// focus is inside it. Enter focus movement is decided in ShouldMoveFocusOnEnter. True
        /// means the key was consumed.
        /// </summary>
        private bool HandleCommonKeys(KeyEventArgs e)
        {
            if (KeyboardService.IsKey(e, Key.F1))
            {
                if (AutoHelpService.TryOpenHelpForFocusedElement(Keyboard.FocusedElement as DependencyObject))
                {
                    e.Handled = true;
                    return true;
                }

                if (IsFocusWithin(ProductCombo))
                {
                    AutoHelpService.RequestOpenHelp(ProductCombo);
                    e.Handled = true;
                    return true;
                }
            }

            if (ShouldMoveFocusOnEnter(e))
            {
                MoveFocusToNext();
                e.Handled = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Enter is left alone on buttons, which it activates, and in an open dropdown, where it
        /// picks an item. It is also left alone anywhere in a grid, whose own handler moves between
        /// cells.
        /// </summary>
        private bool ShouldMoveFocusOnEnter(KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return false;

            if (Keyboard.FocusedElement is Button or DataGrid)
                return false;

            if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true })
                return false;

            if (Keyboard.FocusedElement is DependencyObject source
                && FindAncestor<DataGrid>(source) != null)
                return false;

            return true;
        }

        private void MoveFocusToNext()
        {
            (Keyboard.FocusedElement as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>
        /// Focus counts as within when it is the element itself or any visual descendant of it.
        /// </summary>
        private bool IsFocusWithin(FrameworkElement element)
        {
            if (element == null)
                return false;

            if (Keyboard.FocusedElement is not DependencyObject focused)
                return false;

            return ReferenceEquals(focused, element) || IsDescendant(element, focused);
        }

        private static bool IsDescendant(DependencyObject parent, DependencyObject child)
        {
            var current = child;
            while (current != null)
            {
                if (ReferenceEquals(current, parent))
                    return true;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest visual ancestor of type T, the starting object included, or null
        /// when none is found.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
