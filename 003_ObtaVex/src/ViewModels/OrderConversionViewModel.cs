/*
 * Lets a user pick a party, list its pending sales or purchase orders, choose some of them, adjust
 * how much of each order line to convert, and then hand the choice to the conversion service to
 * produce an invoice DTO. LoadPendingOrders fills PendingOrders from the service.
 * LoadConversionItems reads the checked orders' lines straight from the active-year database
 * context. ConvertToInvoice checks the edited quantities, builds a line-to-quantity map and stores
 * the returned DTO. The three commands share IsSalesMode, the IsSelected flags on PendingOrders
 * and the ConversionItems list, so they are meant to run in that order.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.ViewModels;

public partial class OrderConversionViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the pending-order lists and performs the actual order-to-invoice conversion.
    /// </summary>
    private readonly IDocumentConversionService _conversionService;
    private readonly ITransactionEngine _transactionEngine;
    /// <summary>
    /// Used only to open a context on the active year, which LoadConversionItems disposes when it
    /// finishes.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// True selects sales orders and invoices, false selects purchase ones; each command reads it
    /// at the moment it runs.
    /// </summary>
    [ObservableProperty]
    private bool _isSalesMode = true;

    /// <summary>
    /// When this has no value, LoadPendingOrders only sets an error message and loads nothing.
    /// </summary>
    [ObservableProperty]
    private int? _selectedPartyId;

    [ObservableProperty]
    private string _selectedPartyName = string.Empty;

    /// <summary>
    /// Rebuilt on every order load; the IsSelected flags on its rows decide which orders the later
    /// commands use.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OrderSelectionItem> _pendingOrders = new();

    /// <summary>
    /// Holds one row per order line that still has a pending quantity; users edit ConvertQty on
    /// these rows.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<OrderConversionLineItem> _conversionItems = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Assigned only after a successful item load, and true when at least one line came back.
    /// </summary>
    [ObservableProperty]
    private bool _hasSelectedItems;

    [ObservableProperty]
    private bool _conversionCompleted;

    /// <summary>
    /// Each conversion assigns only one of these two results, chosen by IsSalesMode.
    /// </summary>
    public SalesInvoiceDto? ResultSalesInvoiceDto { get; private set; }
    public PurchaseInvoiceDto? ResultPurchaseInvoiceDto { get; private set; }

    public OrderConversionViewModel(
        IDocumentConversionService conversionService,
        ITransactionEngine transactionEngine,
        IDatabaseManager databaseManager)
    {
        _conversionService = conversionService ?? throw new ArgumentNullException(nameof(conversionService));
        _transactionEngine = transactionEngine ?? throw new ArgumentNullException(nameof(transactionEngine));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
    }

    [RelayCommand]
    private async Task LoadPendingOrders()
    {
        if (!SelectedPartyId.HasValue)
        {
            ErrorMessage = "Please select a party first.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Item rows are cleared along with the orders so lines from an earlier selection
            // cannot stay visible.
            PendingOrders.Clear();
            ConversionItems.Clear();

            if (IsSalesMode)
            {
                var orders = await _conversionService.GetPendingSalesOrders(SelectedPartyId);
                foreach (var order in orders)
                {
                    // Each order becomes an unchecked selection row.
                    PendingOrders.Add(new OrderSelectionItem
                    {
                        OrderId = order.Id,
                        OrderNo = order.OrderNo,
                        OrderDate = order.OrderDate,
                        NetTotal = order.NetTotal,
                        Status = order.Status,
                        IsSelected = false
                    });
                }
            }
            else
            {
                var orders = await _conversionService.GetPendingPurchaseOrders(SelectedPartyId);
                foreach (var order in orders)
                {
                    PendingOrders.Add(new OrderSelectionItem
                    {
                        OrderId = order.Id,
                        OrderNo = order.OrderNo,
                        OrderDate = order.OrderDate,
                        NetTotal = order.NetTotal,
                        Status = order.Status,
                        IsSelected = false
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are shown as a message rather than rethrown; the finally block clears
            // IsLoading on both paths.
            ErrorMessage = $"Error loading orders: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task LoadConversionItems()
    {
        // Gathers the IDs of the checked orders; with none checked, the command stops before
        // touching the database.
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        
        if (selectedIds.Count == 0)
        {
            ErrorMessage = "Please select at least one order.";
            return;
        }

        IsLoading = true;
        ErrorMessage = null;
        // Cleared before the try block, so a failed load leaves the list empty.
        ConversionItems.Clear();

        try
        {
            using var context = _databaseManager.GetActiveYearContext();

            if (IsSalesMode)
            {
                // The queries run through Task.Run on a thread-pool thread; the orders are fetched
                // only to look up each line's OrderNo.
                var orders = await Task.Run(() => context.SalesOrders.Where(o => selectedIds.Contains(o.Id)).ToList());
                // Only lines with PendingQty above zero are kept, so a line with Qty 10 and
                // PendingQty 0 is skipped.
                var items = await Task.Run(() => context.SalesOrderItems
                    .Where(i => selectedIds.Contains(i.SalesOrderId) && i.PendingQty > 0).ToList());

                foreach (var item in items)
                {
                    var order = orders.FirstOrDefault(o => o.Id == item.SalesOrderId);
                    // ConvertQty starts at the full pending amount, so a line with Qty 10 and
                    // PendingQty 4 begins with 4 to convert; OrderNo is empty if the parent order
                    // is not found.
                    ConversionItems.Add(new OrderConversionLineItem
                    {
                        ItemId = item.Id,
                        OrderNo = order?.OrderNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        OriginalQty = item.Qty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.Amount
                    });
                }
            }
            else
            {
                var orders = await Task.Run(() => context.PurchaseOrders.Where(o => selectedIds.Contains(o.Id)).ToList());
                var items = await Task.Run(() => context.PurchaseOrderItems
                    .Where(i => selectedIds.Contains(i.PurchaseOrderId) && i.PendingQty > 0).ToList());

                foreach (var item in items)
                {
                    var order = orders.FirstOrDefault(o => o.Id == item.PurchaseOrderId);
                    ConversionItems.Add(new OrderConversionLineItem
                    {
                        ItemId = item.Id,
                        OrderNo = order?.OrderNo ?? string.Empty,
                        ProductId = item.ProductId,
                        BatchNo = item.BatchNo ?? string.Empty,
                        OriginalQty = item.Qty,
                        PendingQty = item.PendingQty,
                        ConvertQty = item.PendingQty,
                        Rate = item.Rate,
                        Amount = item.Amount
                    });
                }
            }

            HasSelectedItems = ConversionItems.Count > 0;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Error loading items: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConvertToInvoice()
    {
        // The selection is read again here, so changing the checkboxes after loading items changes
        // the order IDs sent to the service.
        var selectedIds = PendingOrders.Where(o => o.IsSelected).Select(o => o.OrderId).ToList();
        
        if (selectedIds.Count == 0)
        {
            ErrorMessage = "Please select at least one order.";
            return;
        }

        // Every line must satisfy 0 < ConvertQty ≤ PendingQty; with PendingQty 4, a value of 4
        // passes, while 0 or 5 stops the conversion.
        if (ConversionItems.ToList().Any(i => i.ConvertQty <= 0 || i.ConvertQty > i.PendingQty))
        {
            ErrorMessage = "Convert quantity must be between 0 and pending quantity for all items.";
            return;
        }
        
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Maps each line's ItemId to its quantity; ToDictionary throws on a repeated ItemId,
            // and the catch below reports that as a conversion failure.
            var conversionMap = ConversionItems
                .Where(i => i.ConvertQty > 0)
                .ToDictionary(i => i.ItemId, i => i.ConvertQty);

            if (IsSalesMode)
            {
                ResultSalesInvoiceDto = await _conversionService.ConvertOrdersToSalesInvoice(selectedIds, conversionMap);
            }
            else
            {
                ResultPurchaseInvoiceDto = await _conversionService.ConvertOrdersToPurchaseInvoice(selectedIds, conversionMap);
            }

            // Set only after the service call returns without throwing.
            ConversionCompleted = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Conversion failed: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }
}

public partial class OrderSelectionItem : ObservableObject
{
    /// <summary>
    /// Observable so a bound checkbox can toggle it; the view model's commands filter rows on it.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Copied from the pending order returned by the service and never edited afterwards.
    /// </summary>
    public int OrderId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public decimal NetTotal { get; set; }
    public OrderStatus Status { get; set; }
}

public partial class OrderConversionLineItem : ObservableObject
{
    /// <summary>
    /// Observable so the user can edit it; ConvertToInvoice checks it against PendingQty before
    /// converting.
    /// </summary>
    [ObservableProperty]
    private decimal _convertQty;

    /// <summary>
    /// The order line's row ID, used as the key in the conversion map.
    /// </summary>
    public int ItemId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int ProductId { get; set; }
    public string ProductName { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    /// <summary>
    /// OriginalQty and PendingQty are copied from the order line's Qty and PendingQty when items
    /// are loaded.
    /// </summary>
    public decimal OriginalQty { get; set; }
    public decimal PendingQty { get; set; }
    public decimal Rate { get; set; }
    public decimal Amount { get; set; }
}
