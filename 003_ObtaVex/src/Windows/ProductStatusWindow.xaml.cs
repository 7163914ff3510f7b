/*
 * Shows a selectable list of active products beside a detail panel for the highlighted product.
 * EnsureInitialized builds both panels, and it is called from the constructor and again on Loaded,
 * so a failed first attempt is retried. Loaded subscribes to the database manager's active-year
 * change and Unloaded unsubscribes. A year change, Ctrl+R or the Refresh button clears and reloads
 * the list and detail, and Escape closes the hosted window. _yearSubscribed and _observedYearId
 * are shared between the load, unload and year-change handlers, so a year switch made while the
 * window was unloaded is still picked up on the next Loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public partial class ProductStatusWindow : BaseMasterWindow
{
    /// <summary>
    /// The panel and service fields stay null if EnsureInitialized throws before assigning them,
    /// which is why the handlers check for null despite the null! initialisers.
    /// </summary>
    private MasterSelectionPanel _productsPanel = null!;
    private ProductStatusDetailPanel _detailPanel = null!;
    private ProductStatusService _productStatusService = null!;
    private IDatabaseManager? _databaseManager;
    /// <summary>
    /// True only between the subscription in Loaded and the unsubscription in Unloaded. It blocks a
    /// second subscription and makes queued year-change callbacks do nothing after unload.
    /// </summary>
    private bool _yearSubscribed;
    /// <summary>
    /// Zero means no year has been recorded yet, so the first Loaded never triggers a refresh.
    /// </summary>
    private int _observedYearId;
    /// <summary>
    /// Set before the attempt and reset on failure, so the next Loaded call tries again.
    /// </summary>
    private bool _initialized;

    public ProductStatusWindow()
    {
        InitializeComponent();
        FormName = "Product Status";
        EnableSaveShortcut = false;
        Activated += ProductStatusWindow_Activated;
        EnsureInitialized();
    }

    private void ProductStatusWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseHosted();
            return;
        }

        // The exact comparison means Ctrl+Shift+R and other combinations do not match.
        if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control)
        {
            e.Handled = true;
            // Not awaited; RefreshAllAsync catches its own exceptions and reports them in a
            // message box.
            _ = RefreshAllAsync();
        }
    }

    private void ProductStatusWindow_Activated(object? sender, EventArgs e)
    {
        _productsPanel?.RestoreNavigationState();
    }

    private void RootGrid_Loaded(object sender, RoutedEventArgs e)
    {
        EnsureInitialized();
        // Loaded can fire more than once, so an existing subscription stops a second handler from
        // being attached.
        if (!_initialized || _detailPanel is null || _databaseManager is null || _yearSubscribed)
        {
            return;
        }

        _databaseManager.ActiveYearChanged += ActiveYearChanged;
        _yearSubscribed = true;

        var currentYear = _databaseManager.ActiveFinancialYearId;
        // Example: the observed year is 3 and the window unloads, dropping its subscription. The
        // year then switches to 4 and the window loads again. The change event was missed, so this
        // comparison detects it and reloads.
        if (_observedYearId != 0 && _observedYearId != currentYear)
        {
            _detailPanel?.Clear();
            _ = RefreshAllAsync();
        }

        _observedYearId = currentYear;
    }

    private void RootGrid_Unloaded(object sender, RoutedEventArgs e)
    {
        if (!_yearSubscribed || _databaseManager is null)
        {
            return;
        }

        _databaseManager.ActiveYearChanged -= ActiveYearChanged;
        _yearSubscribed = false;
    }

    /// <summary>
    /// The event is marshalled onto the window's dispatcher before touching the panels. The
    /// subscription is rechecked inside because Unloaded may run between queueing and execution.
    /// </summary>
    private void ActiveYearChanged(object? sender, FinancialYearInfo year)
        => Dispatcher.BeginInvoke(() =>
        {
            if (!_yearSubscribed)
            {
                return;
            }

            _observedYearId = year.FinancialYearId;
            _detailPanel?.Clear();
            _ = RefreshAllAsync();
        });

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshAllAsync();
    }

    private async Task RefreshAllAsync()
    {
        if (_productsPanel is null || _detailPanel is null)
        {
            return;
        }

        try
        {
            // The list is reloaded first so the highlighted item passed to the detail panel comes
            // from fresh data. Navigation state is restored only after the detail finishes
            // loading.
            _productsPanel.RefreshFromDatabase();
            await _detailPanel.ShowProductAsync(_productsPanel.GetHighlightedItem() as Product);
            _productsPanel.RestoreNavigationState();
        }
        catch (Exception ex)
        {
            // Clearing on failure keeps the detail panel from showing data that no longer matches
            // the list.
            _detailPanel.Clear();
            MessageBox.Show("Could not refresh Product Status: " + ex.Message,
                "Product Status", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        try
        {
            var databaseManager = App.Services.GetRequiredService<IDatabaseManager>();
            _databaseManager = databaseManager;
            var salesEntryDataBridge = App.Services.GetRequiredService<ISalesEntryDataBridge>();
            _productStatusService = new ProductStatusService(databaseManager, salesEntryDataBridge);

            var themeService = ThemeService;
            var columns = HelpWindowColumnService.BuildColumns(typeof(Product), "ProductStatus", null);
            var products = LoadProducts();
            _productsPanel = new MasterSelectionPanel(
                "Product Status — Items",
                products,
                columns,
                themeService,
                null,
                null,
                "ProductStatus");
            // The edit hook is given LoadProducts as its reload delegate, so the same active-only,
            // sorted and filtered query is used after an edit.
            _productsPanel.EnableMasterEdit("Product", () => LoadProducts(), null, true);
            _productsPanel.SetQuickFilters(BuildQuickFilters());
            _productsPanel.HighlightedItemChanged += ProductsPanel_HighlightedItemChanged;

            _detailPanel = new ProductStatusDetailPanel(_productStatusService);
            // Opening a ledger from the detail panel returns keyboard navigation to the product
            // list.
            _detailPanel.LedgerOpened += (_, _) => _productsPanel?.RestoreNavigationState();

            ProductsHost.Content = _productsPanel;
            DetailHost.Content = _detailPanel;
            // Queued at Input priority so focusing the search box runs later, after this method
            // and the current work on the dispatcher.
            Dispatcher.BeginInvoke(() => _productsPanel?.FocusSearchBoxForNavigation(),
                System.Windows.Threading.DispatcherPriority.Input);
        }
        catch (Exception ex)
        {
            // Reset so a later Loaded retries initialisation.
            _initialized = false;
            MessageBox.Show("Could not load Product Status: " + ex.Message,
                "Product Status", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static List<object> LoadProducts()
    {
        // The context is disposed when the method returns. AsNoTracking means the loaded entities
        // are not tracked by it, and AsSplitQuery loads the included references with separate SQL
        // queries instead of one large join.
        using var context = MasterDbContextFactory.Create();
        var products = context.Products
            .AsNoTracking()
            .Include(p => p.CompanyDivision)
            .Include(p => p.ItemGroup)
            .Include(p => p.ItemCategory)
            .Include(p => p.HSN)
            .Include(p => p.Tax)
            .Include(p => p.DrugSalt)
            .Include(p => p.DrugSchedule)
            .Where(p => p.IsActive)
            .OrderBy(p => p.ItemName)
            .ThenBy(p => p.Code)
            .AsSplitQuery()
            .ToList()
            .Cast<object>()
            .ToList();
        // The database ordering is followed by an in-memory sort and a picker filter, so the final
        // order and membership are decided by these two helpers.
        MasterListSortHelper.SortListInPlace(products);
        return MasterLockService.FilterForPicker(products);
    }

    private static List<QuickFilterDef> BuildQuickFilters()
    {
        return
        [
            new QuickFilterDef
            {
                // A product counts as in stock if either its paid or its free closing quantity is
                // positive.
                Label = "In Stock",
                IsDefaultOn = false,
                FilterFunc = item =>
                    item is Product p &&
                    (p.ClosingQty > 0 || p.ClosingFreeQty > 0)
            },
            new QuickFilterDef
            {
                Label = "Below Min Stock",
                IsDefaultOn = false,
                FilterFunc = item =>
                    item is Product p &&
                    p.MinStock > 0 && p.ClosingQty < p.MinStock
            }
        ];
    }

    private async void ProductsPanel_HighlightedItemChanged(object? sender, object? item)
    {
        if (_detailPanel is null)
        {
            return;
        }

        // A highlighted item that is not a Product is passed on as null.
        await _detailPanel.ShowProductAsync(item as Product);
    }
}
