/*
 * Drives the purchase-order entry screen: it holds the order header (number, date, supplier,
 * series, remarks, status) and an observable list of line items. Whenever a line's quantity, free
 * quantity, rate or discounts change, it recomputes that line's net amount and the footer totals.
 * The ValidateAsync and OnSaveAsync overrides supply the base class's save contract: a first save
 * draws a number and inserts the order into the active year's database context, and a later save
 * replaces the stored header and lines. The _loadedOrderId field, set by a save or by LoadOrder
 * and cleared by ExecuteNew, decides between insert and update and whether cancelling is offered.
 */
using System.ComponentModel;
using System.Linq;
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

/// <summary>
/// ViewModel for the Purchase Order (PO) module of ObtaVex.
/// Extends TransactionViewModelBase for the save/validate contract
/// and wires in line-item arithmetic; a PO's Status is Open or Cancelled —
/// it carries no stock, GST, or batch side-effects.
/// </summary>
public partial class PurchaseOrderViewModel : TransactionViewModelBase<PurchaseOrderHeader, PurchaseOrderLineItem>
{
    /// <summary>
    /// The series service supplies new order numbers; the database manager supplies the active
    /// year's context and financial year id.
    /// </summary>
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly IDatabaseManager _databaseManager;

    // ------------------------------------------------------------------ //
    //  Commands
    // ------------------------------------------------------------------ //

    public IRelayCommand AddLineItemCommand { get; }
    public IRelayCommand RemoveLineItemCommand { get; }

    /// <summary>
    /// Marks a saved Open purchase order Cancelled. The row stays intact in the database.
    /// </summary>
    public IAsyncRelayCommand CancelOrderCommand { get; }

    // ------------------------------------------------------------------ //
    //  Observable properties
    // ------------------------------------------------------------------ //

    [ObservableProperty] private string _orderNo = string.Empty;
    [ObservableProperty] private DateTime _orderDate = DateTime.Now;
    [ObservableProperty] private int? _selectedSeriesId;
    /// <summary>
    /// Changing PartyId re-evaluates SaveCommand's can-execute state.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private int? _partyId;
    [ObservableProperty] private Party? _selectedParty;
    [ObservableProperty] private string? _remarks;
    /// <summary>
    /// CanCancelOrder reads this status, so a change re-evaluates CancelOrderCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CancelOrderCommand))]
    private OrderStatus _orderStatus = OrderStatus.Open;
    /// <summary>
    /// Every method here that sets OrderStatus also sets this text to match it.
    /// </summary>
    [ObservableProperty] private string _orderStatusDisplay = "Open";

    // Totals footer
    [ObservableProperty] private decimal _subTotal;
    [ObservableProperty] private decimal _totalDiscount;
    [ObservableProperty] private decimal _netTotal;
    [ObservableProperty] private int _totalItems;
    [ObservableProperty] private decimal _totalQty;

    /// <summary>
    /// AddBlankLineItem selects each new line, and removal moves the selection to the last
    /// remaining line.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineItemCommand))]
    private PurchaseOrderLineItem? _selectedLineItem;

    /// <summary>DB Id of the last saved/loaded order, used by <see cref="CancelOrderCommand"/>; null when no order is loaded.</summary>
    private int? _loadedOrderId;

    // ------------------------------------------------------------------ //
    //  Constructor
    // ------------------------------------------------------------------ //

    public PurchaseOrderViewModel(
        ITransactionEngine transactionEngine,
        IStockEngine stockEngine,
        IGSTEngine gstEngine,
        ICrossYearHistoryService historyService,
        ISettingsService settingsService,
        IDocumentSeriesService documentSeriesService,
        IDatabaseManager databaseManager)
        : base(transactionEngine, stockEngine, gstEngine, historyService, settingsService)
    {
        // A missing dependency fails at construction rather than at the first save.
        _documentSeriesService = documentSeriesService ?? throw new ArgumentNullException(nameof(documentSeriesService));
        _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));

        AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
        RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);
        // CanCancelOrder also reads _loadedOrderId, which is a plain field, so code that sets it
        // calls NotifyCanExecuteChanged explicitly.
        CancelOrderCommand = new AsyncRelayCommand(ExecuteCancelOrderAsync, CanCancelOrder);

        // The screen starts in the same state as after New: one blank line and zero totals.
        ExecuteNew();
    }

    // ------------------------------------------------------------------ //
    //  TransactionViewModelBase overrides
    // ------------------------------------------------------------------ //

    protected override PurchaseOrderHeader CreateNewHeader() =>
        new PurchaseOrderHeader { OrderDate = DateTime.Now };

    protected override void ExecuteNew()
    {
        // The base reset runs first, and this class's own fields are reset after it.
        base.ExecuteNew();

        SelectedSeriesId = null;
        OrderNo = string.Empty;
        OrderDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        Remarks = null;
        OrderStatus = OrderStatus.Open;
        OrderStatusDisplay = "Open";
        // Clearing the id makes the next save an insert and disables cancelling.
        _loadedOrderId = null;

        // The blank row gives the user a line to type into; it has no product, so it is left out
        // of totals and the save.
        AddBlankLineItem();
        ResetTotals();
    }

    protected override Task<string?> ValidateAsync()
    {
        // Checks run in order, and the first failure's message is returned; null means the order
        // may be saved.
        if (PartyId == null || PartyId <= 0)
            return Task.FromResult<string?>("Please select a supplier (Party).");

        // A line counts only with a product and some quantity or free quantity, so blank rows are
        // ignored rather than rejected.
        var validItems = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();
        if (validItems.Count == 0)
            return Task.FromResult<string?>("At least one line item with a product is required.");

        foreach (var item in validItems)
        {
            // The settings helper's error text is passed back to the user unchanged.
            if (!StockBillingSettings.TryValidateLineQtyAndFree(
                    item.Qty, item.FreeQty, false, out var qtyError))
                return Task.FromResult<string?>(qtyError);

            // A zero rate passes validation; only a negative rate is rejected.
            if (item.Rate < 0)
                return Task.FromResult<string?>($"Rate cannot be negative for product '{item.ProductName}'.");
        }

        return Task.FromResult<string?>(null);
    }

    protected override async Task OnSaveAsync()
    {
        // The number is drawn only after validation has passed, and before the insert; if
        // SaveChangesAsync then fails, the drawn number is not reused by this code. An order
        // saved or loaded before keeps its own number.
        if (_loadedOrderId is null)
            OrderNo = await _documentSeriesService.GetNextNumber(DocumentType.PurchaseOrder);

        // This is the same filter used by ValidateAsync and RecalculateTotals, so the saved lines
        // are exactly the counted ones.
        var validItems = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        var yearContext = _databaseManager.GetActiveYearContext();
        // PartyId.GetValueOrDefault cannot yield zero here, because validation has already
        // rejected a null or non-positive party.
        var order = new Models.PurchaseOrder
        {
            OrderNo = OrderNo,
            OrderDate = OrderDate,
            PartyId = PartyId.GetValueOrDefault(),
            FinancialYearId = _databaseManager.ActiveFinancialYearId,
            DocumentSeriesId = SelectedSeriesId,
            SubTotal = SubTotal,
            Discount = TotalDiscount,
            NetTotal = NetTotal,
            Status = OrderStatus.Open,
            Remarks = Remarks,
            CreatedDate = DateTime.Now
        };

        foreach (var li in validItems)
        {
            // PurchaseRate repeats the line Rate, and PendingQty starts at the ordered Qty without
            // the free quantity.
            order.Items.Add(new PurchaseOrderItem
            {
                ProductId = li.ProductId,
                Qty = li.Qty,
                FreeQty = li.FreeQty,
                Rate = li.Rate,
                Discount1 = li.Discount1,
                Discount2 = li.Discount2,
                Discount3 = li.Discount3,
                Amount = li.NetAmount,
                BatchNo = li.BatchNo,
                ExpiryDate = li.ExpiryDate,
                Mrp = li.Mrp,
                PurchaseRate = li.Rate,
                SaleRate1 = li.SaleRate1,
                SaleRate2 = li.SaleRate2,
                SaleRate3 = li.SaleRate3,
                SaleRate4 = li.SaleRate4,
                PendingQty = li.Qty
            });
        }

        if (_loadedOrderId is null)
            yearContext.PurchaseOrders.Add(order);
        else
        {
            // An order saved or loaded before is updated in place: its header and lines are
            // replaced, while its number, creation date and status stay.
            var existing = await yearContext.PurchaseOrders.Include(o => o.Items).FirstAsync(o => o.Id == _loadedOrderId.Value);
            existing.OrderDate = order.OrderDate;
            existing.PartyId = order.PartyId;
            existing.DocumentSeriesId = order.DocumentSeriesId;
            existing.SubTotal = order.SubTotal;
            existing.Discount = order.Discount;
            existing.NetTotal = order.NetTotal;
            existing.Remarks = order.Remarks;
            existing.ModifiedDate = DateTime.Now;
            // The old lines are marked for deletion before the collection is replaced, so one
            // SaveChangesAsync deletes them and adds the new ones.
            yearContext.PurchaseOrderItems.RemoveRange(existing.Items);
            existing.Items = order.Items;
            order = existing;
        }
        await yearContext.SaveChangesAsync();
        // The Id is read after SaveChangesAsync because it is assigned by the database; this is
        // what later enables cancelling, and makes a later save update this order.
        _loadedOrderId = order.Id;
        // After any successful save, the screen shows the order as Open.
        OrderStatus = OrderStatus.Open;
        OrderStatusDisplay = "Open";
        CancelOrderCommand.NotifyCanExecuteChanged();

        StatusMessage = $"Purchase Order saved — Order No: {OrderNo}";
    }

    private async Task ExecuteCancelOrderAsync()
    {
        // With no saved or loaded order, or with its row gone, the command does nothing and shows
        // no message.
        if (_loadedOrderId is null)
            return;

        var yearContext = _databaseManager.GetActiveYearContext();
        var order = await yearContext.PurchaseOrders.FindAsync(_loadedOrderId.Value);
        if (order is null)
            return;

        // Only the status and modified date change; the order's lines and totals stay as they are.
        order.Status = OrderStatus.Cancelled;
        order.ModifiedDate = DateTime.Now;
        await yearContext.SaveChangesAsync();

        OrderStatus = OrderStatus.Cancelled;
        OrderStatusDisplay = "Cancelled";
        // Leaving edit mode keeps the cancelled order from being edited on screen.
        IsEditMode = false;
        StatusMessage = $"Purchase Order {order.OrderNo} has been cancelled.";
    }

    private bool CanCancelOrder() => _loadedOrderId.HasValue && OrderStatus == OrderStatus.Open;

    // ------------------------------------------------------------------ //
    //  Public setter methods
    // ------------------------------------------------------------------ //

    public void SetParty(Party party)
    {
        // A null party is ignored, and any previous selection stays.
        if (party == null) return;
        SelectedParty = party;
        PartyId = party.Id;
    }

    public void SetProductForLineItem(PurchaseOrderLineItem lineItem, Models.Product product)
    {
        // ProductId is not among the properties LineItem_PropertyChanged reacts to, so the line
        // and the totals are recalculated explicitly below.
        if (lineItem == null || product == null) return;

        lineItem.ProductId = product.Id;
        lineItem.ProductName = product.ItemName;
        // The product's purchase rate becomes the starting order rate, and the user can then edit
        // it.
        lineItem.Rate = product.PurchaseRate;
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    // ------------------------------------------------------------------ //
    //  Line item command handlers
    // ------------------------------------------------------------------ //

    private void ExecuteAddLineItem()
    {
        AddBlankLineItem();
    }

    private void ExecuteRemoveLineItem()
    {
        if (SelectedLineItem != null)
        {
            // The line is unsubscribed first so that it stops triggering recalculation once it
            // leaves the list.
            SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
            LineItems.Remove(SelectedLineItem);
            SelectedLineItem = LineItems.LastOrDefault();
            RecalculateTotals();
        }
    }

    /// <summary>
    /// At least one line always remains, since removal is refused when only one is left.
    /// </summary>
    private bool CanRemoveLineItem() => SelectedLineItem != null && LineItems.Count > 1;

    private void AddBlankLineItem()
    {
        // The line is subscribed before it is added, so its first edit already updates the totals.
        var item = new PurchaseOrderLineItem();
        item.PropertyChanged += LineItem_PropertyChanged;
        LineItems.Add(item);
        SelectedLineItem = item;
    }

    // ------------------------------------------------------------------ //
    //  Line item arithmetic
    // ------------------------------------------------------------------ //

    private void LineItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PurchaseOrderLineItem lineItem) return;

        // FreeQty does not affect a line's amount, but the valid-line filter and TotalQty use it,
        // so the totals must still be refreshed.
        switch (e.PropertyName)
        {
            case nameof(PurchaseOrderLineItem.Qty):
            case nameof(PurchaseOrderLineItem.FreeQty):
            case nameof(PurchaseOrderLineItem.Rate):
            case nameof(PurchaseOrderLineItem.Discount1):
            case nameof(PurchaseOrderLineItem.Discount2):
            case nameof(PurchaseOrderLineItem.Discount3):
                RecalculateLineAmount(lineItem);
                RecalculateTotals();
                break;
        }
    }

    /// <summary>
    /// The three discounts compound rather than add: Qty 10, Rate 50, Discount1 10 and Discount2 5
    /// give 500 × 0.9 × 0.95 = 427.50.
    /// </summary>
    private void RecalculateLineAmount(PurchaseOrderLineItem lineItem)
    {
        // A zero or negative quantity or rate gives the line a net amount of 0.
        if (lineItem.Qty <= 0 || lineItem.Rate <= 0)
        {
            lineItem.NetAmount = 0;
            return;
        }

        var amount = lineItem.Qty * lineItem.Rate
            * (1 - lineItem.Discount1 / 100m)
            * (1 - lineItem.Discount2 / 100m)
            * (1 - lineItem.Discount3 / 100m);

        // Only the line amount is rounded; the totals are sums of these rounded amounts.
        lineItem.NetAmount = Math.Round(amount, 2);
    }

    private void RecalculateTotals()
    {
        // SubTotal is the gross quantity times rate, and TotalDiscount is the gap to the net
        // amounts; a line of 500 gross and 427.50 net adds 72.50 discount.
        var valid = LineItems.Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty)).ToList();
        SubTotal = valid.Sum(li => li.Qty * li.Rate);
        TotalDiscount = SubTotal - valid.Sum(li => li.NetAmount);
        NetTotal = valid.Sum(li => li.NetAmount);
        TotalItems = valid.Count;
        // TotalQty includes free quantity, while SubTotal does not.
        TotalQty = valid.Sum(li => li.Qty + li.FreeQty);
    }

    private void ResetTotals()
    {
        // These are zeroed directly, because the new blank line has no product and would
        // contribute nothing anyway.
        SubTotal = 0;
        TotalDiscount = 0;
        NetTotal = 0;
        TotalItems = 0;
        TotalQty = 0;
    }

    /// <summary>Loads an existing order for viewing or editing.</summary>
    public void LoadOrder(Models.PurchaseOrder order)
    {
        if (order == null) return;

        // Setting the id makes the next save an update of this order and lets CanCancelOrder pass
        // for an Open order.
        _loadedOrderId = order.Id;
        OrderNo = order.OrderNo;
        OrderDate = order.OrderDate;
        PartyId = order.PartyId;
        SelectedParty = order.Party;
        SelectedSeriesId = order.DocumentSeriesId;
        Remarks = order.Remarks;
        OrderStatus = order.Status;
        OrderStatusDisplay = order.Status.ToString();

        LineItems.Clear();
        foreach (var item in order.Items)
        {
            // The initializer runs before the handler is attached, so the stored amount is loaded
            // as it is and not recalculated.
            var lineItem = new PurchaseOrderLineItem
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
                SaleRate1 = item.SaleRate1,
                SaleRate2 = item.SaleRate2,
                SaleRate3 = item.SaleRate3,
                SaleRate4 = item.SaleRate4
            };
            lineItem.PropertyChanged += LineItem_PropertyChanged;
            LineItems.Add(lineItem);
        }

        // The totals are rebuilt from the loaded lines rather than read from the stored header
        // totals.
        RecalculateTotals();
        // Only an Open order is editable; a Cancelled one is shown read-only.
        IsEditMode = order.Status == OrderStatus.Open;
        StatusMessage = $"Purchase Order: {order.OrderNo} — Status: {order.Status}";
        // Cancel availability depends on the id that was just set, which raises no change
        // notification of its own.
        CancelOrderCommand.NotifyCanExecuteChanged();
    }
}
