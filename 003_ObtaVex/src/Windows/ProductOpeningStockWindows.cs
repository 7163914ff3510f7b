/*
 * Lists the active financial year's product opening-stock records in a grid and lets the user
 * create, edit, delete and refresh them; a separate bindable model describes one batch of opening
 * stock. LoadData reads the opening records and their batches from the active-year context, looks
 * up product names in the master context, and turns each record into a private row model whose
 * derived columns compare the product-level totals with the batch sums. Edit and delete both
 * reload the entity by id within the active year before acting, and the grid is then rebuilt from
 * the database. The window reloads whenever the database manager reports a change of active year,
 * and it drops that subscription when it closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

/// <summary>
/// Bindable model for one batch of opening stock. Every setter raises PropertyChanged only when the
/// stored value actually changes, except ExpiryText, which notifies on every accepted assignment.
/// </summary>
public class ProductOpeningBatchViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// New batches start with this batch number until the user changes it.
    /// </summary>
    private string _batchNo = "OPENING";

    public string BatchNo
    {
        get => _batchNo;
        set
        {
            if (_batchNo != value)
            {
                _batchNo = value;
                OnPropertyChanged(nameof(BatchNo));
            }
        }
    }

    private string? _barcode;
    public string? Barcode
    {
        get => _barcode;
        set
        {
            if (_barcode != value)
            {
                _barcode = value;
                OnPropertyChanged(nameof(Barcode));
            }
        }
    }

    private DateTime? _expiryDate;
    public DateTime? ExpiryDate
    {
        get => _expiryDate;
        set
        {
            if (_expiryDate != value)
            {
                _expiryDate = value;
                OnPropertyChanged(nameof(ExpiryDate));
                // ExpiryText is derived from the same field, so bindings to the text form must be
                // told to re-read it as well.
                OnPropertyChanged(nameof(ExpiryText));
            }
        }
    }

    /// <summary>
    /// Text form of ExpiryDate. Reading formats the stored date through ExpiryDateService, and
    /// writing parses text back into the same field.
    /// </summary>
    public string ExpiryText
    {
        get => ExpiryDateService.ToDisplayString(_expiryDate);
        set
        {
            // Null and surrounding spaces are normalized first, so a blank entry clears the expiry
            // instead of failing to parse.
            var normalized = (value ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                _expiryDate = null;
                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryText));
                return;
            }

            if (!ExpiryDateService.TryParse(normalized, out var parsed, out _))
            {
                // Text that fails to parse leaves the stored date unchanged and reaches the caller
                // or binding as a FormatException.
                throw new FormatException("Expiry must be in MM/YYYY format.");
            }

            _expiryDate = parsed;
            OnPropertyChanged(nameof(ExpiryDate));
            OnPropertyChanged(nameof(ExpiryText));
        }
    }

    private decimal _primaryQty;
    public decimal PrimaryQty
    {
        get => _primaryQty;
        set
        {
            if (_primaryQty != value)
            {
                _primaryQty = value;
                OnPropertyChanged(nameof(PrimaryQty));
            }
        }
    }

    private decimal _freeQty;
    public decimal FreeQty
    {
        get => _freeQty;
        set
        {
            if (_freeQty != value)
            {
                _freeQty = value;
                OnPropertyChanged(nameof(FreeQty));
            }
        }
    }

    private decimal _secondaryQty;
    public decimal SecondaryQty
    {
        get => _secondaryQty;
        set
        {
            if (_secondaryQty != value)
            {
                _secondaryQty = value;
                OnPropertyChanged(nameof(SecondaryQty));
            }
        }
    }

    private decimal _mrp;
    public decimal MRP
    {
        get => _mrp;
        set
        {
            if (_mrp != value)
            {
                _mrp = value;
                OnPropertyChanged(nameof(MRP));
            }
        }
    }

    private decimal _purchaseRate;
    public decimal PurchaseRate
    {
        get => _purchaseRate;
        set
        {
            if (_purchaseRate != value)
            {
                _purchaseRate = value;
                OnPropertyChanged(nameof(PurchaseRate));
            }
        }
    }

    private decimal _effectivePurchaseRate;
    public decimal EffectivePurchaseRate
    {
        get => _effectivePurchaseRate;
        set
        {
            if (_effectivePurchaseRate != value)
            {
                _effectivePurchaseRate = value;
                OnPropertyChanged(nameof(EffectivePurchaseRate));
            }
        }
    }

    private decimal _netPurchaseRate;
    public decimal NetPurchaseRate
    {
        get => _netPurchaseRate;
        set
        {
            if (_netPurchaseRate != value)
            {
                _netPurchaseRate = value;
                OnPropertyChanged(nameof(NetPurchaseRate));
            }
        }
    }

    private decimal _saleRate1;
    public decimal SaleRate1
    {
        get => _saleRate1;
        set
        {
            if (_saleRate1 != value)
            {
                _saleRate1 = value;
                OnPropertyChanged(nameof(SaleRate1));
            }
        }
    }

    private decimal _saleRate2;
    public decimal SaleRate2
    {
        get => _saleRate2;
        set
        {
            if (_saleRate2 != value)
            {
                _saleRate2 = value;
                OnPropertyChanged(nameof(SaleRate2));
            }
        }
    }

    private decimal _saleRate3;
    public decimal SaleRate3
    {
        get => _saleRate3;
        set
        {
            if (_saleRate3 != value)
            {
                _saleRate3 = value;
                OnPropertyChanged(nameof(SaleRate3));
            }
        }
    }

    private decimal _saleRate4;
    public decimal SaleRate4
    {
        get => _saleRate4;
        set
        {
            if (_saleRate4 != value)
            {
                _saleRate4 = value;
                OnPropertyChanged(nameof(SaleRate4));
            }
        }
    }

    /// <summary>
    /// Batches are active unless the user clears this flag.
    /// </summary>
    private bool _isActive = true;
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive != value)
            {
                _isActive = value;
                OnPropertyChanged(nameof(IsActive));
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public partial class ProductOpeningStockWindow : BaseMasterWindow
{
    /// <summary>
    /// Supplies the active financial year id, the year-change event, and the master and year
    /// contexts used by every load, edit and delete.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// LoadData runs in the constructor, before Loaded. Grid event handlers are attached only once
    /// the content has loaded.
    /// </summary>
    public ProductOpeningStockWindow()
    {
        InitializeComponent();
        _databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
        _databaseManager.ActiveYearChanged += OnActiveYearChanged;
        // Unsubscribing on close stops the manager's event from keeping a reference to this window
        // and reloading a grid that is no longer shown.
        this.Closed += (_, _) => _databaseManager.ActiveYearChanged -= OnActiveYearChanged;
        ((FrameworkElement)Content).Loaded += (_, _) =>
        {
            // The grid may be absent, so its handlers are attached only when it exists.
            if (ProductOpeningGrid != null)
            {
                ProductOpeningGrid.SelectionChanged += Grid_SelectionChanged;
                ProductOpeningGrid.MouseDoubleClick += Grid_MouseDoubleClick;
                ProductOpeningGrid.KeyDown += Grid_KeyDown;
            }
        };
        LoadData();
    }

    private void OnActiveYearChanged(object? sender, FinancialYearInfo? e)
    {
        // Dispatcher.Invoke runs the reload on the window's own thread, which the grid and status
        // text need, and waits for it to finish before returning.
        Dispatcher.Invoke(LoadData);
    }

    /// <summary>
    /// _stocks is replaced as a whole on each load. _selected caches the last selected row and is
    /// cleared on every load, because the old row objects are discarded.
    /// </summary>
    private ObservableCollection<ProductOpeningStockViewModel>? _stocks;
    private ProductOpeningStockViewModel? _selected;

    /// <summary>
    /// Read-only grid row for one opening record. It carries the product-level totals and the sums
    /// over its batches, and its derived columns are recomputed on each read.
    /// </summary>
    private sealed class ProductOpeningStockViewModel
    {
        public int Id { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; } = string.Empty;
        [Display(Name = "Total Primary Qty")]
        public decimal TotalPrimaryQty { get; set; }
        [Display(Name = "Total Free Qty")]
        public decimal TotalSecondaryQty { get; set; }
        public int BatchCount { get; set; }
        public decimal PrimaryFromBatches { get; set; }
        [Display(Name = "Free Qty (Batches)")]
        public decimal SecondaryFromBatches { get; set; }

        [Display(Name = "Opening Qty")]
        public decimal OpeningQty => TotalPrimaryQty;
        /// <summary>
        /// BatchVariance is the batch sum minus the product total. A positive difference shows as
        /// Credit and a negative one as Debit, so at most one of the two is non-zero. For example,
        /// a total of 10 with batches summing to 12 gives Credit 2 and Debit 0, while batches
        /// summing to 7 give Credit 0 and Debit 3.
        /// </summary>
        [Display(Name = "Credit Qty")]
        public decimal CreditQty => BatchVariance > 0 ? BatchVariance : 0m;
        [Display(Name = "Debit Qty")]
        public decimal DebitQty => BatchVariance < 0 ? Math.Abs(BatchVariance) : 0m;
        /// <summary>
        /// Credit minus Debit equals the variance, so Balance always equals the batch sum: 10 + 2 -
        /// 0 = 12, or 10 + 0 - 3 = 7.
        /// </summary>
        [Display(Name = "Balance Qty")]
        public decimal BalanceQty => OpeningQty + CreditQty - DebitQty;
        [Display(Name = "Opening Free Qty")]
        public decimal OpeningSecondaryQty => TotalSecondaryQty;
        /// <summary>
        /// In the same way, the closing free quantity reduces to the secondary batch sum. For
        /// example, a total of 4 with batches summing to 5 gives 4 + 1 = 5.
        /// </summary>
        [Display(Name = "Closing Free Qty")]
        public decimal BalanceSecondaryQty => TotalSecondaryQty + SecondaryVariance;
        private decimal BatchVariance => PrimaryFromBatches - TotalPrimaryQty;
        private decimal SecondaryVariance => SecondaryFromBatches - TotalSecondaryQty;
    }

    /// <summary>
    /// Rebuilds the grid rows from the database for the active year. Any exception is shown in a
    /// message box rather than passed on.
    /// </summary>
    private void LoadData()
    {
        try
        {
            var activeFyId = _databaseManager.ActiveFinancialYearId;
            using var yearContext = _databaseManager.GetActiveYearContext();
            using var masterContext = _databaseManager.GetMasterContext();

            // Products live in the master context and opening stock in the year context, so
            // product names are joined in memory through this id dictionary rather than in one
            // query.
            var products = masterContext.Products.AsNoTracking().ToDictionary(p => p.Id);
            // Builds a label such as 2024-25 from a start year of 2024 and an end year of 2025. If
            // the year row is missing, the label falls back to FY # followed by the id.
            var fyLabel = masterContext.FinancialYears
                .AsNoTracking()
                .Where(fy => fy.Id == activeFyId)
                .Select(fy => $"{fy.StartYear}-{fy.EndYear % 100:D2}")
                .FirstOrDefault() ?? $"FY #{activeFyId}";

            // AsEnumerable makes the filtered query, with its batches, run first, so the
            // dictionary lookup and batch sums are computed on the client. A product id that is
            // not in the dictionary gives an empty name.
            var data = yearContext.ProductOpeningStocks
                .Where(p => p.FinancialYearId == activeFyId)
                .Include(p => p.Batches)
                .AsEnumerable()
                .Select(p => new ProductOpeningStockViewModel
                {
                    Id = p.Id,
                    ProductId = p.ProductId,
                    ProductName = products.TryGetValue(p.ProductId, out var prod) ? prod.ItemName : string.Empty,
                    TotalPrimaryQty = p.TotalPrimaryQty,
                    TotalSecondaryQty = p.TotalSecondaryQty,
                    BatchCount = p.Batches.Count,
                    PrimaryFromBatches = p.Batches.Sum(b => b.PrimaryQty),
                    SecondaryFromBatches = p.Batches.Sum(b => b.SecondaryQty)
                })
                .ToList();

            _stocks = new ObservableCollection<ProductOpeningStockViewModel>(data);
            _selected = null;

            if (ProductOpeningGrid != null)
            {
                // The first load initializes the grid with its layout key, and later loads only
                // swap in the new collection.
                if (ProductOpeningGrid.DataGrid.ItemsSource == null)
                {
                    ProductOpeningGrid.Initialize(_stocks, "ProductOpeningStockMaster");
                }
                else
                {
                    ProductOpeningGrid.RefreshData(_stocks);
                }
            }

            UpdateStatus($"Loaded {_stocks.Count} product opening record(s) for {fyLabel}.");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading product opening stock: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateStatus(string text) => StatusTextBlock.Text = text;

    private void New_Click(object sender, RoutedEventArgs e) => ExecuteNew();
    private void Edit_Click(object sender, RoutedEventArgs e) => ExecuteEdit();
    private void Delete_Click(object sender, RoutedEventArgs e) => ExecuteDelete();
    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadData();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void ExecuteNew()
    {
        // A null entity is passed for a new record, and OnSaved and FocusGrid are handed to the
        // edit control as its callbacks.
        var editControl = new ProductOpeningStockEditControl(_databaseManager, null, OnSaved, FocusGrid);
        MainWindow.CreateChildEditWindow("New Product Opening", editControl);
    }

    /// <summary>
    /// Requires a selection and the edit password, then loads a fresh copy of the record with its
    /// batches. The query is restricted to the active year, so only a record of the current year
    /// can be opened.
    /// </summary>
    private void ExecuteEdit()
    {
        if (GetSelectedStock() is not { } selected)
        {
            MessageBox.Show("Please select a record to edit.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!ConfirmEditPassword("edit this record"))
        {
            return;
        }

        var activeFyId = _databaseManager.ActiveFinancialYearId;
        using var yearContext = _databaseManager.GetActiveYearContext();
        var entity = yearContext.ProductOpeningStocks
            .Where(p => p.FinancialYearId == activeFyId)
            .Include(p => p.Batches)
            .FirstOrDefault(p => p.Id == selected.Id);

        // The row may have been removed since the grid was loaded, so the grid is reloaded to drop
        // the stale row.
        if (entity == null)
        {
            MessageBox.Show("Record not found or already deleted.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            LoadData();
            return;
        }

        using var masterContext = _databaseManager.GetMasterContext();
        // The window title falls back to the word Product when the product row is not found.
        var productName = masterContext.Products.AsNoTracking().FirstOrDefault(p => p.Id == entity.ProductId)?.ItemName ?? "Product";
        var editControl = new ProductOpeningStockEditControl(_databaseManager, entity, OnSaved, FocusGrid);
        MainWindow.CreateChildEditWindow($"Edit Product Opening - {productName}", editControl);
    }

    /// <summary>
    /// Deletion needs a selection, the delete password and an explicit Yes, in that order, before
    /// the database is touched.
    /// </summary>
    private void ExecuteDelete()
    {
        if (GetSelectedStock() is not { } selected)
        {
            MessageBox.Show("Please select a record to delete.", "No Selection", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!ConfirmDeletePassword("delete this record"))
        {
            return;
        }

        if (MessageBox.Show($"Delete opening stock for '{selected.ProductName}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var activeFyId = _databaseManager.ActiveFinancialYearId;
            using var yearContext = _databaseManager.GetActiveYearContext();
            // Batches are included so they are loaded into the same context as the parent record
            // that is removed.
            var entity = yearContext.ProductOpeningStocks
                .Where(p => p.FinancialYearId == activeFyId)
                .Include(p => p.Batches)
                .FirstOrDefault(p => p.Id == selected.Id);

            if (entity == null)
            {
                MessageBox.Show("Record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                LoadData();
                return;
            }

            yearContext.ProductOpeningStocks.Remove(entity);
            yearContext.SaveChanges();
            UpdateStatus("Product opening stock deleted successfully.");
            LoadData();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error deleting record: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OnSaved()
    {
        LoadData();
        FocusGrid();
        // This is set after LoadData, which writes its own count message, so this text is the one
        // left showing.
        UpdateStatus("Product opening stock saved.");
    }

    private void FocusGrid()
    {
        ProductOpeningGrid?.DataGrid.Focus();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Keeps the cached selection in step with the grid.
        _selected = GetSelectedStock();
    }

    /// <summary>
    /// Prefers the grid's current item and caches it. When the grid has no selected row, the cached
    /// row is returned instead, and that is null after any reload.
    /// </summary>
    private ProductOpeningStockViewModel? GetSelectedStock()
    {
        if (ProductOpeningGrid?.DataGrid.SelectedItem is ProductOpeningStockViewModel vm)
        {
            _selected = vm;
            return vm;
        }

        return _selected;
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ExecuteEdit();
    }

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter opens the row for editing, and Ctrl+Delete deletes only when Control is the sole
        // modifier, so Ctrl+Shift+Delete is ignored. Setting Handled keeps the grid from also
        // acting on these keys.
        if (e.Key == Key.Enter)
        {
            ExecuteEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
        {
            ExecuteDelete();
            e.Handled = true;
        }
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The preview and bubbling key events both go through HandleShortcuts. Once the preview
        // pass marks a key handled, normally registered bubbling handlers no longer receive it, so
        // a shortcut fires only once.
        HandleShortcuts(e);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        HandleShortcuts(e);
    }

    private void HandleShortcuts(KeyEventArgs e)
    {
        // F1 is checked through KeyboardService, and the other shortcuts compare e.Key directly.
        // Each match sets Handled so that focused controls do not also act on the key.
        if (KeyboardService.IsKey(e, Key.F1))
        {
            ShowHelp();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.F2)
        {
            ExecuteNew();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            ExecuteEdit();
            e.Handled = true;
        }
        else if (e.Key == Key.F5)
        {
            LoadData();
            e.Handled = true;
        }
    }

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelp();

    private void ShowHelp()
    {
        var sections = new List<MasterHelpSection>
        {
            new()
            {
                Title = "Grid overview",
                Points =
                {
                    "One row per product with a single consolidated opening stock entry.",
                    "Opening Qty reflects the primary unit entered on the edit screen; secondary is tracked separately.",
                    "Credit Qty / Debit Qty columns prepare the grid for future stock movements so the balance column always matches closing stock.",
                    "Batch Count, Batch Qty and variance columns ensure every batch row totals back to the product-level opening quantity."
                }
            },
            new()
            {
                Title = "Keyboard & workflow",
                Points =
                {
                    "F2 = New, F3 = Edit, Ctrl+Delete = Delete, F5 = Refresh, F1 = Help.",
                    "Enter opens the highlighted product; ESC closes the window.",
                    "Use the search box for instant filtering; Down arrow shifts focus from search to the grid."
                }
            },
            new()
            {
                Title = "Integrity rules",
                Points =
                {
                    "Only one opening record is allowed per product; edit existing rows for adjustments.",
                    "Batch totals must exactly match the product-level primary and secondary quantities.",
                    "Expiry, price, and rate details live at the batch level so future valuation reports can reuse the same data."
                }
            }
        };

        var content = new MasterHelpContent
        {
            Subtitle = "Use this master to seed batch-wise opening stock. These numbers will power opening stock statements, trading accounts, and future stock movement summaries.",
            Sections = sections
        };

        // The owner is DialogContext when it is itself a Window, and otherwise the window that
        // contains it. ShowDialog blocks until the help window is closed.
        var window = new MasterHelpWindow("Product Opening Stock - Help", content) { Owner = DialogContext as Window ?? Window.GetWindow(DialogContext) };
        window.ShowDialog();
    }

    /// <summary>
    /// True when either the grid or the cached selection supplies a row.
    /// </summary>
    private bool EnsureSelection() => GetSelectedStock() != null;
}
