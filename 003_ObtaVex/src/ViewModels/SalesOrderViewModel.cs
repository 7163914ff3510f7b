/*
 * Backs a sales order entry screen. Header fields and totals are observable properties, and line
 * items live in the inherited LineItems collection. Each line is subscribed so that edits to its
 * quantity, rate or discounts recompute its amount and the order totals. A fresh order starts
 * through ExecuteNew with one blank line, while LoadOrder fills the screen from a stored order.
 * _loadedOrderId links these paths: when it is null the next save inserts an order with a newly
 * drawn number, and when it holds an id the save updates that row and Cancel becomes possible.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

public partial class SalesOrderViewModel : TransactionViewModelBase<SalesOrderHeader, SalesOrderLineItem>
{
    /// <summary>
    /// Supplies the next order number, used only the first time a new order is saved.
    /// </summary>
    private readonly IDocumentSeriesService _documentSeriesService;
    /// <summary>
    /// Gives the active year's database context and year id used by both save and cancel.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    [ObservableProperty]
    private int? _selectedSeriesId;

    [ObservableProperty]
    private string _orderNo = string.Empty;

    [ObservableProperty]
    private DateTime _orderDate = DateTime.Now;

    [ObservableProperty]
    private int? _partyId;

    [ObservableProperty]
    private Party? _selectedParty;

    [ObservableProperty]
    private int? _salesmanId;

    [ObservableProperty]
    private Salesman? _selectedSalesman;

    [ObservableProperty]
    private string? _transport;

    [ObservableProperty]
    private string? _remarks;

    [ObservableProperty]
    private OrderStatus _orderStatus = OrderStatus.Open;

    /// <summary>
    /// Text shown for the status: new and saved orders set "Open", a loaded order uses the enum
    /// name, and a cancel sets "Cancelled".
    /// </summary>
    [ObservableProperty]
    private string _orderStatusDisplay = "Open";

    /// <summary>
    /// SubTotal, TotalDiscount, NetTotal, TotalItems and TotalQty are written only by
    /// RecalculateTotals and ResetTotals; the first three are copied into the order header on save.
    /// </summary>
    [ObservableProperty]
    private decimal _subTotal;

    [ObservableProperty]
    private decimal _totalDiscount;

    [ObservableProperty]
    private decimal _netTotal;

    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private decimal _totalQty;

    [ObservableProperty]
    private SalesOrderLineItem? _selectedLineItem;

    /// <summary>
    /// Id of the stored order being shown; null until the first save or a LoadOrder call, and it
    /// decides between insert and update on save.
    /// </summary>
    private int? _loadedOrderId;

    public IRelayCommand AddLineItemCommand { get; }
    public IRelayCommand RemoveLineItemCommand { get; }
    public IAsyncRelayCommand CancelOrderCommand { get; }

    public SalesOrderViewModel(
        ITransactionEngine transactionEngine,
        IStockEngine stockEngine,
        IGSTEngine gstEngine,
        ICrossYearHistoryService historyService,
        ISettingsService settingsService,
        IDocumentSeriesService documentSeriesService,
        IDatabaseManager databaseManager)
        : base(transactionEngine, stockEngine, gstEngine, historyService, settingsService)
    {
        _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

        AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
        RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);
        CancelOrderCommand = new AsyncRelayCommand(ExecuteCancelOrderAsync, CanCancelOrder);

        // Running the reset here means a freshly built view model already shows one blank line and
        // zero totals.
        ExecuteNew();
    }

    protected override SalesOrderHeader CreateNewHeader()
    {
        return new SalesOrderHeader
        {
            OrderDate = DateTime.Now
        };
    }

    protected override void ExecuteNew()
    {
        // The base reset runs first; then the header fields are cleared and a blank line is added.
        base.ExecuteNew();

        SelectedSeriesId = null;
        OrderNo = string.Empty;
        OrderDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        SalesmanId = null;
        SelectedSalesman = null;
        Transport = null;
        Remarks = null;
        OrderStatus = OrderStatus.Open;
        OrderStatusDisplay = "Open";
        // Clearing the id makes the next save insert a new order and draw a new number.
        _loadedOrderId = null;

        AddBlankLineItem();
        ResetTotals();
    }

    /// <summary>
    /// Checks run in order and the first failure's message is returned; null means the order may be
    /// saved. Lines without a product, or with neither quantity nor free quantity, are skipped
    /// rather than rejected, using the same filter as save and totals.
    /// </summary>
    protected override Task<string?> ValidateAsync()
    {
        if (PartyId is null or <= 0)
            return Task.FromResult<string?>("Please select a Party (customer).");

        // Whether quantities below zero are accepted is read from settings and passed to the
        // per-line check.
        var allowMinus = StockBillingSettings.AllowMinusQtyOnSales;
        var filledLines = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        if (filledLines.Count == 0)
            return Task.FromResult<string?>("At least one line item with a product is required.");

        foreach (var line in filledLines)
        {
            if (!StockBillingSettings.TryValidateLineQtyAndFree(line.Qty, line.FreeQty, allowMinus, out var msg))
                return Task.FromResult<string?>(msg);

            // A zero rate is accepted; only a negative one is refused.
            if (line.Rate < 0)
                return Task.FromResult<string?>($"Rate cannot be negative for product '{line.ProductName}'.");
        }

        return Task.FromResult<string?>(null);
    }

    protected override async Task OnSaveAsync()
    {
        // 1. Generate order number; an order saved or loaded before keeps its own
        if (_loadedOrderId == null)
            OrderNo = await _documentSeriesService.GetNextNumber(DocumentType.SalesOrder);

        // 2. Save directly to SalesOrders table (open orders are not transactions)
        var activeLines = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        // The order goes into the active year's database, so it is stored in whichever year is
        // current when saving, and carries that year's id, which the year's queries filter on.
        var yearContext = _databaseManager.GetActiveYearContext();

        // The header is built from current screen values; on an update it only serves as the
        // source for the fields copied onto the stored row.
        var order = new SalesOrder
        {
            OrderNo = OrderNo,
            OrderDate = OrderDate,
            PartyId = PartyId.GetValueOrDefault(),
            FinancialYearId = _databaseManager.ActiveFinancialYearId,
            DocumentSeriesId = SelectedSeriesId,
            SalesmanId = SalesmanId,
            Transport = Transport,
            SubTotal = SubTotal,
            Discount = TotalDiscount,
            NetTotal = NetTotal,
            Status = OrderStatus.Open,
            Remarks = Remarks,
            CreatedDate = DateTime.Now
        };

        // PendingQty starts at the full ordered quantity, and Amount takes the line's rounded net
        // amount.
        foreach (var item in activeLines)
        {
            order.Items.Add(new SalesOrderItem
            {
                ProductId = item.ProductId,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                Rate = item.Rate,
                Discount1 = item.Discount1,
                Discount2 = item.Discount2,
                Discount3 = item.Discount3,
                Amount = item.NetAmount,
                BatchNo = item.BatchNo,
                ExpiryDate = item.ExpiryDate,
                Mrp = item.Mrp,
                PurchaseRate = item.PurchaseRate,
                SaleRate1 = item.SaleRate,
                PendingQty = item.Qty
            });
        }

        if (_loadedOrderId == null)
            yearContext.SalesOrders.Add(order);
        else
        {
            // An order saved or loaded before is updated in place: its header and lines are
            // replaced, while its number, creation date and status stay.
            var existing = await yearContext.SalesOrders.Include(o => o.Items).FirstAsync(o => o.Id == _loadedOrderId.Value);
            existing.OrderDate = order.OrderDate;
            existing.PartyId = order.PartyId;
            existing.DocumentSeriesId = order.DocumentSeriesId;
            existing.SalesmanId = order.SalesmanId;
            existing.Transport = order.Transport;
            existing.SubTotal = order.SubTotal;
            existing.Discount = order.Discount;
            existing.NetTotal = order.NetTotal;
            existing.Remarks = order.Remarks;
            existing.ModifiedDate = DateTime.Now;
            // Old items are deleted and the new ones attached, so every save writes the full
            // current line list; FirstAsync throws if the row no longer exists.
            yearContext.SalesOrderItems.RemoveRange(existing.Items);
            existing.Items = order.Items;
            // Switching to the stored entity makes the id read after saving that of the existing
            // row.
            order = existing;
        }
        // Nothing reaches the database before this call; header and item changes go out in one
        // SaveChanges.
        await yearContext.SaveChangesAsync();

        // Keeping the id is what makes Cancel available for the order just saved, and a later save
        // update it.
        _loadedOrderId = order.Id;
        OrderStatus = OrderStatus.Open;
        OrderStatusDisplay = "Open";
        // _loadedOrderId is a plain field whose change raises no notification, so Cancel's
        // availability has to be re-queried by hand.
        CancelOrderCommand.NotifyCanExecuteChanged();

        StatusMessage = $"Sales Order saved — Order No: {OrderNo}";
    }

    private async Task ExecuteCancelOrderAsync()
    {
        // With no saved or loaded order there is nothing to cancel; a row that cannot be found is
        // also left alone without a message.
        if (_loadedOrderId == null) return;

        var yearContext = _databaseManager.GetActiveYearContext();
        var order = await yearContext.SalesOrders.FindAsync(_loadedOrderId.Value);
        if (order == null) return;

        // Only the status and modified date change; items and their pending quantities stay as
        // stored.
        order.Status = OrderStatus.Cancelled;
        order.ModifiedDate = DateTime.Now;
        await yearContext.SaveChangesAsync();

        OrderStatus = OrderStatus.Cancelled;
        OrderStatusDisplay = "Cancelled";
        // Setting OrderStatus above already re-queried Cancel, which now reports false.
        IsEditMode = false;
        StatusMessage = $"Sales Order {order.OrderNo} has been cancelled.";
    }

    private bool CanCancelOrder()
    {
        // Both conditions must hold: the order exists in the database and is still Open, so a
        // cancelled order cannot be cancelled again.
        return _loadedOrderId != null && OrderStatus == OrderStatus.Open;
    }

    partial void OnPartyIdChanged(int? value)
    {
        // Save is re-queried whenever the party changes, so its availability can follow the party
        // selection.
        SaveCommand.NotifyCanExecuteChanged();
    }

    partial void OnOrderStatusChanged(OrderStatus value)
    {
        CancelOrderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A null party is ignored. The party's default salesman is taken only when none is chosen yet,
    /// so an earlier choice stays: picking a party whose salesman is 3 after salesman 5 was set
    /// keeps 5.
    /// </summary>
    public void SetParty(Party party)
    {
        if (party == null) return;
        SelectedParty = party;
        PartyId = party.Id;

        if (party.SalesmanId.HasValue && !SalesmanId.HasValue)
        {
            SalesmanId = party.SalesmanId;
            SelectedSalesman = party.Salesman;
        }
    }

    public void SetSalesman(Salesman salesman)
    {
        if (salesman == null) return;
        SelectedSalesman = salesman;
        SalesmanId = salesman.Id;
    }

    /// <summary>
    /// Uses the product's first sale rate and recomputes directly, so the amount and totals are
    /// current without depending on the line's change events.
    /// </summary>
    public void SetProductForLineItem(SalesOrderLineItem lineItem, Product product)
    {
        if (lineItem == null || product == null) return;

        lineItem.ProductId = product.Id;
        lineItem.ProductName = product.ItemName;
        lineItem.Rate = product.SaleRate1;

        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    private void ExecuteAddLineItem() => AddBlankLineItem();

    private void ExecuteRemoveLineItem()
    {
        if (SelectedLineItem != null)
        {
            // The handler is detached first so the removed line no longer triggers recalculation;
            // moving the selection to the last line also re-queries this command.
            SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
            LineItems.Remove(SelectedLineItem);
            SelectedLineItem = LineItems.LastOrDefault();
            RecalculateTotals();
        }
    }

    /// <summary>
    /// Requiring more than one line keeps at least one line in the grid.
    /// </summary>
    private bool CanRemoveLineItem() => SelectedLineItem != null && LineItems.Count > 1;

    partial void OnSelectedLineItemChanged(SalesOrderLineItem? value)
    {
        // CanRemoveLineItem depends on the selection, so the command is re-queried each time it
        // changes.
        RemoveLineItemCommand.NotifyCanExecuteChanged();
    }

    private void AddBlankLineItem()
    {
        var item = new SalesOrderLineItem();
        // Subscribing here is what makes edits on the new line update its amount and the totals.
        item.PropertyChanged += LineItem_PropertyChanged;
        LineItems.Add(item);
        SelectedLineItem = item;
    }

    private void LineItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SalesOrderLineItem lineItem) return;

        // Only fields feeding the amount trigger recalculation. NetAmount is not listed, so
        // writing it in RecalculateLineAmount starts no loop.
        switch (e.PropertyName)
        {
            case nameof(SalesOrderLineItem.Qty):
            case nameof(SalesOrderLineItem.FreeQty):
            case nameof(SalesOrderLineItem.Rate):
            case nameof(SalesOrderLineItem.Discount1):
            case nameof(SalesOrderLineItem.Discount2):
            case nameof(SalesOrderLineItem.Discount3):
                RecalculateLineAmount(lineItem);
                RecalculateTotals();
                break;
        }
    }

    private void RecalculateLineAmount(SalesOrderLineItem lineItem)
    {
        // A line with zero quantity or no positive rate is worth nothing, so a free-goods-only line
        // (Qty 0, FreeQty > 0) still counts as filled but adds 0 to the totals.
        if (lineItem.Qty == 0 || lineItem.Rate <= 0)
        {
            lineItem.NetAmount = 0;
            return;
        }

        // Discounts compound, each applied to what is left after the previous one: Qty 10 at Rate
        // 50 gives 500, 10% leaves 450, 5% leaves 427.50, and 0% keeps 427.50.
        decimal baseAmt = lineItem.Qty * lineItem.Rate;
        decimal afterD1 = baseAmt * (1 - lineItem.Discount1 / 100m);
        decimal afterD2 = afterD1 * (1 - lineItem.Discount2 / 100m);
        decimal afterD3 = afterD2 * (1 - lineItem.Discount3 / 100m);

        // Math.Round on a decimal rounds midpoints to even, so 12.345 becomes 12.34.
        lineItem.NetAmount = Math.Round(afterD3, 2);
    }

    private void RecalculateTotals()
    {
        // Same filter as ValidateAsync and OnSaveAsync, so the totals match the lines that would
        // be saved.
        var active = LineItems.Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty)).ToList();
        SubTotal = active.Sum(li => li.Qty * li.Rate);
        // Discount is gross minus net, so it also absorbs per-line rounding; for the example line,
        // 500 − 427.50 = 72.50.
        TotalDiscount = SubTotal - active.Sum(li => li.NetAmount);
        NetTotal = active.Sum(li => li.NetAmount);
        TotalItems = active.Count;
        // Free quantity counts toward total quantity: Qty 10 with FreeQty 2 adds 12.
        TotalQty = active.Sum(li => li.Qty + li.FreeQty);
    }

    private void ResetTotals()
    {
        SubTotal = 0;
        TotalDiscount = 0;
        NetTotal = 0;
        TotalItems = 0;
        TotalQty = 0;
    }

    public void LoadOrder(SalesOrder order)
    {
        if (order == null) return;

        // Storing the id makes later saves update this order rather than insert a new one.
        _loadedOrderId = order.Id;
        OrderNo = order.OrderNo;
        OrderDate = order.OrderDate;
        PartyId = order.PartyId;
        SelectedParty = order.Party;
        SalesmanId = order.SalesmanId;
        SelectedSalesman = order.Salesman;
        SelectedSeriesId = order.DocumentSeriesId;
        Transport = order.Transport;
        Remarks = order.Remarks;
        OrderStatus = order.Status;
        OrderStatusDisplay = order.Status.ToString();

        LineItems.Clear();
        foreach (var item in order.Items)
        {
            // Each line is filled before its handler is attached, so these assignments trigger no
            // recalculation and the stored Amount is shown unchanged.
            var lineItem = new SalesOrderLineItem
            {
                ProductId = item.ProductId,
                ProductName = item.Product?.ItemName ?? string.Empty,
                BatchNo = item.BatchNo ?? string.Empty,
                ExpiryDate = item.ExpiryDate,
                Qty = item.Qty,
                FreeQty = item.FreeQty,
                Rate = item.Rate,
                Discount1 = item.Discount1,
                Discount2 = item.Discount2,
                Discount3 = item.Discount3,
                NetAmount = item.Amount,
                Mrp = item.Mrp,
                SaleRate = item.SaleRate1,
                PurchaseRate = item.PurchaseRate
            };
            lineItem.PropertyChanged += LineItem_PropertyChanged;
            LineItems.Add(lineItem);
        }

        // Totals are rebuilt from the loaded lines rather than read from the stored header.
        RecalculateTotals();
        // Edit mode is turned on only for an Open order.
        IsEditMode = order.Status == OrderStatus.Open;
        StatusMessage = $"Sales Order: {order.OrderNo} — Status: {order.Status}";
        // Cancel is re-queried because _loadedOrderId changed without notification.
        CancelOrderCommand.NotifyCanExecuteChanged();
    }
}
