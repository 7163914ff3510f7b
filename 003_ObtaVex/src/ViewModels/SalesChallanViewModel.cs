/*
 * Drives the sales challan entry screen: it holds the header fields, an editable grid of line
 * items and running totals, checks them, and on save reduces stock and writes a SalesChallan with
 * its items to the active year's database. The view model hooks each row's PropertyChanged when
 * the row is added and unhooks it when the row is removed, so edits to quantity, rate or discounts
 * recompute that row's net amount and then the totals. Validation, saving and totals all count
 * only rows that have a product and some quantity or free quantity, so blank rows are ignored.
 * Saving takes the next document number, reduces stock for each counted row, then builds and saves
 * the record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;

namespace ObtaVex.ViewModels;

/// <summary>
/// Maps to the UI header fields for Sales Challan (not the DB model).
/// </summary>
public class SalesChallanHeader
{
    public int PartyId { get; set; }
    public int? SalesmanId { get; set; }
    public string? Transport { get; set; }
    public string? Remarks { get; set; }
    public DateTime ChallanDate { get; set; } = DateTime.Now;
}

public partial class SalesChallanViewModel : TransactionViewModelBase<SalesChallanHeader, SalesChallanLineItem>
{
    // ---- Document Series ----
    [ObservableProperty]
    private int? _selectedSeriesId;
    /// <summary>
    /// Supplies the challan number at save time.
    /// </summary>
    private readonly IDocumentSeriesService _documentSeriesService;
    /// <summary>
    /// Gives the active financial-year context for saving and is passed to the batch helper during
    /// validation.
    /// </summary>
    private readonly IDatabaseManager _databaseManager;

    // ---- Challan-specific Fields ----
    [ObservableProperty] private string _challanNo = string.Empty;
    [ObservableProperty] private DateTime _challanDate = DateTime.Now;
    /// <summary>
    /// Changing the party makes SaveCommand re-query whether it can run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private int? _partyId;
    [ObservableProperty] private Party? _selectedParty;
    [ObservableProperty] private int? _salesmanId;
    [ObservableProperty] private Salesman? _selectedSalesman;
    [ObservableProperty] private string? _transport;
    [ObservableProperty] private string? _remarks;

    // ---- Grid ----
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveLineItemCommand))]
    private SalesChallanLineItem? _selectedLineItem;

    // ---- Totals ----
    [ObservableProperty] private decimal _subTotal;
    /// <summary>
    /// Derived as gross amount minus net amount, not summed from per-row discount fields.
    /// </summary>
    [ObservableProperty] private decimal _totalDiscount;
    [ObservableProperty] private decimal _netTotal;
    [ObservableProperty] private int _totalItems;
    [ObservableProperty] private decimal _totalQty;

    // ---- Commands ----
    public IRelayCommand AddLineItemCommand { get; }
    /// <summary>
    /// Enabled only while a row is selected and more than one row exists, so the grid never loses
    /// its last row through this command.
    /// </summary>
    public IRelayCommand RemoveLineItemCommand { get; }

    public SalesChallanViewModel(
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
        // The commands are assigned before ExecuteNew runs, because selecting the new blank row
        // notifies RemoveLineItemCommand and would fail if it were still null.
        AddLineItemCommand = new RelayCommand(ExecuteAddLineItem);
        RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);

        ExecuteNew();
    }

    protected override SalesChallanHeader CreateNewHeader() => new()
    {
        ChallanDate = DateTime.Now,
    };

    protected override void ExecuteNew()
    {
        // The base reset runs first, then the challan's own fields are cleared on top of it.
        base.ExecuteNew();

        SelectedSeriesId = null;
        ChallanNo = string.Empty;
        ChallanDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        SalesmanId = null;
        SelectedSalesman = null;
        Transport = null;
        Remarks = null;

        // Each new document starts with one editable blank row and zeroed totals.
        AddBlankLineItem();
        ResetTotals();
    }

    protected override Task<string?> ValidateAsync()
    {
        // Rejects both a missing party and a non-positive id.
        if (PartyId == null || PartyId <= 0)
            return Task.FromResult<string?>("Please select a Party (customer).");

        var allowMinus = StockBillingSettings.AllowMinusQtyOnSales;
        // Rows without a product or without any quantity are skipped rather than rejected, but at
        // least one counted row must remain.
        var validItems = LineItems.Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty)).ToList();
        if (validItems.Count == 0)
            return Task.FromResult<string?>("At least one line item with a product is required.");

        foreach (var item in validItems)
        {
            if (!StockBillingSettings.TryValidateLineQtyAndFree(item.Qty, item.FreeQty, allowMinus, out var lineError))
                return Task.FromResult<string?>(lineError);
            if (item.Rate < 0)
                return Task.FromResult<string?>($"Rate cannot be negative for product '{item.ProductName}'.");

            // Validation writes back to the row. The helper's returned batch replaces the row's
            // batch before the batch-required check, and save later uses that value.
            item.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, item.ProductId, item.BatchNo);
            if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(item.BatchNo))
                return Task.FromResult<string?>($"Batch is required for product '{item.ProductName}'.");

            // Stock is checked one row at a time against the row's own quantity and free quantity.
            if (!_stockEngine.ValidateStockAvailability(item.ProductId, item.BatchNo, item.Qty, item.FreeQty))
                return Task.FromResult<string?>($"Insufficient stock for product '{item.ProductName}', Batch '{item.BatchNo}'.");
        }

        return Task.FromResult<string?>(null);
    }

    protected override async Task OnSaveAsync()
    {
        // The number is stored in ChallanNo so that both the saved record and the status message
        // carry it.
        ChallanNo = await _documentSeriesService.GetNextNumber(DocumentType.SalesChallan);

        // Uses the same filter as validation and totals, so exactly the counted rows are stocked
        // out and saved.
        var validItems = LineItems.Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty)).ToList();

        foreach (var item in validItems)
        {
            // Stock is reduced before the challan is added and saved, as separate awaited calls.
            await _stockEngine.ReduceStockAsync(item.ProductId, item.BatchNo, item.Qty, item.FreeQty);
        }

        var activeDb = _databaseManager.GetActiveYearContext();
        var challan = new SalesChallan
        {
            ChallanNo     = ChallanNo,
            ChallanDate   = this.ChallanDate,
            PartyId       = PartyId ?? 0,
            DocumentSeriesId = SelectedSeriesId,
            SalesmanId    = SalesmanId,
            Transport     = Transport,
            SubTotal      = SubTotal,
            Discount      = TotalDiscount,
            NetTotal      = NetTotal,
            Status        = ChallanStatus.Open,
            Remarks       = Remarks,
            CreatedDate   = DateTime.Now,
        };

        foreach (var item in validItems)
        {
            // Amount stores the row's rounded net amount. PendingQty starts at the full billed
            // quantity, and free quantity is not included.
            challan.Items.Add(new SalesChallanItem
            {
                ProductId    = item.ProductId,
                Qty          = item.Qty,
                FreeQty      = item.FreeQty,
                Rate         = item.Rate,
                Discount1    = item.Discount1,
                Discount2    = item.Discount2,
                Discount3    = item.Discount3,
                Amount       = item.NetAmount,
                BatchNo      = item.BatchNo,
                ExpiryDate   = item.ExpiryDate,
                Mrp          = item.Mrp,
                PurchaseRate = item.PurchaseRate,
                SaleRate1    = item.SaleRate,
                PendingQty   = item.Qty
            });
        }

        activeDb.SalesChallans.Add(challan);
        await activeDb.SaveChangesAsync();
        StatusMessage = $"Sales Challan saved — Challan No: {ChallanNo}";
    }

    // ---- Relational Setters ----

    public void SetParty(Party party)
    {
        if (party == null) return;
        SelectedParty = party;
        PartyId = party.Id;

        // The party's default salesman is applied only when no salesman is chosen yet, so an
        // earlier explicit choice is kept.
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

    public void SetProductForLineItem(SalesChallanLineItem lineItem, Product product)
    {
        if (lineItem == null || product == null) return;
        lineItem.ProductId = product.Id;
        lineItem.ProductName = product.ItemName;
        // Rate comes from the product's SaleRate1. Picking a batch afterwards overwrites it with
        // the batch sale rate.
        lineItem.Rate = product.SaleRate1;
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    public void SetBatchForLineItem(SalesChallanLineItem lineItem, StockBatch batch)
    {
        if (lineItem == null || batch == null) return;
        lineItem.BatchNo = batch.BatchNo;
        lineItem.ExpiryDate = batch.ExpiryDate;
        lineItem.Mrp = batch.MRP;
        lineItem.Rate = batch.SaleRate;
        lineItem.SaleRate = batch.SaleRate;
        lineItem.PurchaseRate = batch.PurchaseRate;
        // Records the batch closing quantity on the row for display. ValidateAsync checks stock
        // through the stock engine, not this value.
        lineItem.AvailableQty = batch.ClosingQty;
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    // ---- Grid helpers ----

    private void ExecuteAddLineItem() => AddBlankLineItem();

    private void ExecuteRemoveLineItem()
    {
        if (SelectedLineItem is null) return;
        // Unhooked so the removed row can no longer trigger recalculation of these totals.
        SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
        LineItems.Remove(SelectedLineItem);
        // Selection moves to the last remaining row, or to null if none remain.
        SelectedLineItem = LineItems.LastOrDefault();
        RecalculateTotals();
    }

    private bool CanRemoveLineItem() => SelectedLineItem is not null && LineItems.Count > 1;

    private void AddBlankLineItem()
    {
        var lineItem = new SalesChallanLineItem();
        // Hooked so edits to the row's pricing fields keep its amount and the totals current.
        lineItem.PropertyChanged += LineItem_PropertyChanged;
        LineItems.Add(lineItem);
        SelectedLineItem = lineItem;
    }

    private void LineItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not SalesChallanLineItem lineItem) return;
        // NetAmount is not in this list, so setting it inside RecalculateLineAmount does not
        // trigger another recalculation.
        if (e.PropertyName is nameof(SalesChallanLineItem.Qty)
            or nameof(SalesChallanLineItem.FreeQty)
            or nameof(SalesChallanLineItem.Rate)
            or nameof(SalesChallanLineItem.Discount1)
            or nameof(SalesChallanLineItem.Discount2)
            or nameof(SalesChallanLineItem.Discount3))
        {
            RecalculateLineAmount(lineItem);
            RecalculateTotals();
        }
    }

    private void RecalculateLineAmount(SalesChallanLineItem lineItem)
    {
        // A zero quantity or a non-positive rate gives an amount of 0. A negative quantity with a
        // positive rate still goes through the calculation and yields a negative amount.
        if (lineItem.Qty == 0 || lineItem.Rate <= 0)
        {
            lineItem.NetAmount = 0;
            return;
        }

        decimal amount = lineItem.Qty * lineItem.Rate;
        // Discounts compound rather than add. For example, Qty 10 × Rate 50 = 500, then Discount1
        // 10% gives 450, Discount2 5% gives 427.50, and Discount3 0% leaves 427.50.
        amount *= (1 - lineItem.Discount1 / 100);
        amount *= (1 - lineItem.Discount2 / 100);
        amount *= (1 - lineItem.Discount3 / 100);

        // Math.Round with no mode rounds midpoints to even, so 2.345 becomes 2.34.
        lineItem.NetAmount = Math.Round(amount, 2);
    }

    private void RecalculateTotals()
    {
        var valid = LineItems.Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty)).ToList();

        // Gross amount counts only charged quantity; free quantity carries no price.
        SubTotal = valid.Sum(li => li.Qty * li.Rate);
        // Continuing the example, 500 gross minus 427.50 net gives a discount of 72.50.
        TotalDiscount = SubTotal - valid.Sum(li => li.NetAmount);
        NetTotal = valid.Sum(li => li.NetAmount);
        TotalItems = valid.Count;
        // Unlike SubTotal, the quantity total includes free quantity.
        TotalQty = valid.Sum(li => li.Qty + li.FreeQty);
    }

    private void ResetTotals()
    {
        SubTotal = 0;
        TotalDiscount = 0;
        NetTotal = 0;
        TotalItems = 0;
        TotalQty = 0;
    }
}
