using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;
using System.ComponentModel;

namespace ObtaVex.ViewModels;

/// <summary>
/// Header for Purchase Challan — minimal header-only structure.
/// Lines are held in <see cref="PurchaseChallanViewModel"/>'s LineItems collection.
/// </summary>
public class PurchaseChallanHeader
{
    public DateTime ChallanDate { get; set; } = DateTime.Now;
    public int PartyId { get; set; }
    public string? Remarks { get; set; }
}

/// <summary>
/// ViewModel for the Purchase Challan creation form.
/// Extends <see cref="TransactionViewModelBase{THeader, TLineItem}"/> for
/// lifecycle management, line-item grid, and command support while
/// specialising save logic for challan-specific stock operations.
///
/// - No GST calculation.
/// - STOCK SIDE: INCREASE (purchase into inventory).
/// - Direct save via <see cref="ObtaVex.Data.YearDbContext"/>.
/// - Line items use <see cref="PurchaseChallanLineItem"/> directly
///   through the typed LineItems collection.
/// - Remarks field for delivery notes or manual annotations.
/// </summary>
public partial class PurchaseChallanViewModel : TransactionViewModelBase<PurchaseChallanHeader, PurchaseChallanLineItem>
{
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly IDatabaseManager _databaseManager;

    // ── Document series ──────────────────────────────────────────────────────

    /// <summary>Selected document series ID (FK, nullable).</summary>
    [ObservableProperty]
    private int? _selectedSeriesId;

    // ── Header fields ────────────────────────────────────────────────────────

    /// <summary>Challan number — auto-populated from series, read-only in UI.</summary>
    [ObservableProperty]
    private string _challanNo = string.Empty;

    /// <summary>Challan date (default: today).</summary>
    [ObservableProperty]
    private DateTime _challanDate = DateTime.Now;

    /// <summary>Party/supplier FK.</summary>
    [ObservableProperty]
    private int? _partyId;

    /// <summary>Selected supplier entity for display.</summary>
    [ObservableProperty]
    private Party? _selectedParty;

    /// <summary>Delivery notes / manual remarks.</summary>
    [ObservableProperty]
    private string? _remarks;

    // ── Totals (for footer) ──────────────────────────────────────────────────

    /// <summary>Total goods value before discount.</summary>
    [ObservableProperty]
    private decimal _subTotal;

    /// <summary>Total discount across all lines.</summary>
    [ObservableProperty]
    private decimal _totalDiscount;

    /// <summary>Net total after discount.</summary>
    [ObservableProperty]
    private decimal _netTotal;

    /// <summary>Total number of line items with qty or free qty.</summary>
    [ObservableProperty]
    private int _totalItems;

    /// <summary>Sum of all line quantities including free quantities.</summary>
    [ObservableProperty]
    private decimal _totalQty;

    // ── Line item management ──────────────────────────────────────────────────

    /// <summary>Currently focused line item for editing or delete.</summary>
    [ObservableProperty]
    private PurchaseChallanLineItem? _selectedLineItem;

    /// <summary>Command to add a new blank line item.</summary>
    public IRelayCommand AddLineItemCommand { get; }

    /// <summary>Command to remove the selected line item.</summary>
    public IRelayCommand RemoveLineItemCommand { get; }

    // ── Constructor ──────────────────────────────────────────────────────────

    /// <summary>
    /// Initialises a new <see cref="PurchaseChallanViewModel"/>.
    /// </summary>
    /// <param name="transactionEngine">
    /// The transaction engine (kept for base class contract; not used in challan save).
    /// </param>
    /// <param name="stockEngine">
    /// Stock engine for INCREASE purchase stock side-effect.
    /// </param>
    /// <param name="gstEngine">GST engine (not used in challan save).</param>
    /// <param name="historyService">History service for cross-year lineage lookups.</param>
    /// <param name="settingsService">Application settings service.</param>
    /// <param name="documentSeriesService">Series resolution for challan numbering.</param>
    /// <param name="databaseManager">Database context factory for active-year DbContext.</param>
    public PurchaseChallanViewModel(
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

        // Initialise with one blank row so operator can start typing immediately.
        ExecuteNew();
    }

    // ── Base overrides ───────────────────────────────────────────────────────

    /// <inheritdoc />
    protected override PurchaseChallanHeader CreateNewHeader() => new()
    {
        ChallanDate = DateTime.Now
    };

    /// <inheritdoc />
    protected override void ExecuteNew()
    {
        // The base reset runs first, then this class's fields are cleared.
        base.ExecuteNew();
        SelectedSeriesId = null;
        ChallanNo = string.Empty;
        ChallanDate = DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        Remarks = null;

        // Always start with one blank line item.
        AddBlankLineItem();
        // Totals are reset after the blank row is added. A blank row does not count toward totals
        // anyway.
        ResetTotals();
    }

    /// <inheritdoc />
    protected override Task<string?> ValidateAsync()
    {
        // Must have a supplier selected.
        if (PartyId is null or <= 0)
            return Task.FromResult<string?>(
                "Please select a supplier (Party).");

        // Must have at least one line with qty or free qty and a real product.
        var validItems = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        // Rows that lack a product or any quantity are ignored, not rejected. A form whose rows
        // are all blank fails here.
        if (validItems.Count == 0)
            return Task.FromResult<string?>(
                "At least one line item with a product is required.");

        foreach (var li in validItems)
        {
            // Minus quantities are not allowed on a purchase challan line.
            if (!StockBillingSettings.TryValidateLineQtyAndFree(li.Qty, li.FreeQty, allowMinusLineQty: false, out var qtyMessage))
                return Task.FromResult<string?>(qtyMessage);
            if (li.Rate < 0)
                return Task.FromResult<string?>($"Rate cannot be negative for product '{li.ProductName}'.");
            // Every saved line needs a batch, because stock is increased per product and batch.
            if (string.IsNullOrWhiteSpace(li.BatchNo))
                return Task.FromResult<string?>($"Batch No is required for product '{li.ProductName}'.");
        }


        return Task.FromResult<string?>(null);
    }

    /// <inheritdoc />
    protected override async Task OnSaveAsync()
    {
        // Generate the document number from the series service.
        ChallanNo = await _documentSeriesService.GetNextNumber(DocumentType.PurchaseChallan);

        // Lines with no product, or with neither qty nor free qty, are skipped here as well. This
        // keeps blank grid rows out of both stock and the stored challan.
        var validItems = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        // ── 1. STOCK SIDE: INCREASE stock for every valid line item ────────
        foreach (var li in validItems)
        {
            // Stock is increased line by line before the challan is added to the context. If a
            // later line or SaveChangesAsync throws, the earlier increases have already been
            // requested.
            await _stockEngine.IncreaseStockAsync(
                productId:  li.ProductId,
                batchNo:    li.BatchNo,
                qty:        li.Qty,
                freeQty:    li.FreeQty);
        }

        // ── 2. Persist purchase challan ───────────────────────────────────
        var context = _databaseManager.GetActiveYearContext();

        var challan = new PurchaseChallan
        {
            ChallanNo = ChallanNo,
            ChallanDate = ChallanDate,
            PartyId = PartyId ?? 0,
            DocumentSeriesId = SelectedSeriesId,
            SubTotal = SubTotal,
            Discount = TotalDiscount,
            NetTotal = NetTotal,
            Status = ChallanStatus.Open,
            Remarks = Remarks,
            CreatedDate = DateTime.Now
        };

        // PurchaseChallanItem has exactly one batch per line — no batch loop needed.
        foreach (var li in validItems)
        {
            challan.Items.Add(new PurchaseChallanItem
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
                PendingQty = li.Qty        // Whole quantity is pending until converted.
            });
        }

        context.PurchaseChallans.Add(challan);
        await context.SaveChangesAsync();

        // By this point the stock increases and the save have all completed.
        StatusMessage = $"Purchase Challan saved — Challan No: {ChallanNo}";
    }

    // ── Property change hooks ────────────────────────────────────────────────

    partial void OnPartyIdChanged(int? value)
    {
        ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
    }

    partial void OnSelectedLineItemChanged(PurchaseChallanLineItem? value)
    {
        // The remove command depends on the selection, so its enabled state must be refreshed
        // whenever the selection changes.
        RemoveLineItemCommand.NotifyCanExecuteChanged();
    }

    // ── Party helpers ────────────────────────────────────────────────────────

    /// <summary>
    /// Sets the party and syncs the Party navigation property.
    /// Called by the view layer on selection change.
    /// </summary>
    public void SetParty(Party party)
    {
        if (party is null) return;
        SelectedParty = party;
        // SelectedParty is set before PartyId, so that when OnPartyIdChanged refreshes
        // SaveCommand, both values are already in place.
        PartyId = party.Id;
    }

    // ── Product selection helper ──────────────────────────────────────────────

    /// <summary>
    /// Populates a line item with product details from an external search result.
    /// Rate is pre-filled from product's current <see cref="Product.PurchaseRate"/>.
    /// </summary>
    /// <param name="lineItem">Target line item to populate.</param>
    /// <param name="product">Source product (from product search service).</param>
    public void SetProductForLineItem(PurchaseChallanLineItem lineItem, Product product)
    {
        if (lineItem is null || product is null) return;
        lineItem.ProductId   = product.Id;
        lineItem.ProductName = product.ItemName;

        // Pre-fill rate from master product's current purchase rate.
        lineItem.Rate = product.PurchaseRate;
        // Line amount is recalculated first, because RecalculateTotals reads NetAmount.
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    /// <summary>
    /// Populates a line item with batch selection details.
    /// </summary>
    public void SetBatchForLineItem(PurchaseChallanLineItem lineItem, string batchNo, DateTime? expiry)
    {
        if (lineItem is null) return;
        // Setting the batch or expiry does not change amounts, so totals are not recalculated
        // here.
        lineItem.BatchNo    = batchNo;
        lineItem.ExpiryDate = expiry;
    }

    // ── Line item management ─────────────────────────────────────────────────

    private void ExecuteAddLineItem() => AddBlankLineItem();

    private void ExecuteRemoveLineItem()
    {
        if (SelectedLineItem is null) return;
        // Unsubscribe before removing so the removed row no longer triggers recalculation.
        SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
        LineItems.Remove(SelectedLineItem);
        // Selection moves to the last remaining row. This also re-evaluates CanRemoveLineItem
        // through OnSelectedLineItemChanged.
        SelectedLineItem = LineItems.LastOrDefault();
        RecalculateTotals();
    }

    /// <summary>
    /// At least one row always stays in the grid, so the operator always has a row to type into.
    /// </summary>
    private bool CanRemoveLineItem() => SelectedLineItem is not null && LineItems.Count > 1;

    private void AddBlankLineItem()
    {
        var item = new PurchaseChallanLineItem();
        // Every row must be subscribed here. Rows added to LineItems any other way would not
        // update NetAmount or the totals.
        item.PropertyChanged += LineItem_PropertyChanged;
        LineItems.Add(item);
        SelectedLineItem = item;
    }

    private void LineItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not PurchaseChallanLineItem li) return;

        // Recalculate line net amount when qty, rate or discounts change.
        switch (e.PropertyName)
        {
            // FreeQty does not affect NetAmount, but it does change TotalQty and whether the line
            // counts as valid, so totals must be recomputed.
            case nameof(PurchaseChallanLineItem.Qty):
            case nameof(PurchaseChallanLineItem.FreeQty):
            case nameof(PurchaseChallanLineItem.Rate):
            case nameof(PurchaseChallanLineItem.Discount1):
            case nameof(PurchaseChallanLineItem.Discount2):
            case nameof(PurchaseChallanLineItem.Discount3):
                RecalculateLineAmount(li);
                RecalculateTotals();
                break;
        }
    }

    private void RecalculateLineAmount(PurchaseChallanLineItem lineItem)
    {
        // A line with only free quantity or a zero rate carries no value. NetAmount is forced to
        // zero, so the discount factors never apply to it.
        if (lineItem.Qty <= 0 || lineItem.Rate <= 0)
        {
            lineItem.NetAmount = 0m;
            return;
        }

        // Discounts compound rather than add. For example, 10 × 50 = 500 with 10% and 5% becomes
        // 500 × 0.90 × 0.95 = 427.50, not 425.
        var gross = lineItem.Qty * lineItem.Rate;
        var net = gross
            * (1 - lineItem.Discount1 / 100m)
            * (1 - lineItem.Discount2 / 100m)
            * (1 - lineItem.Discount3 / 100m);

        // Each line rounds to two decimals before summing, so NetTotal is the sum of rounded line
        // amounts and TotalDiscount takes up any rounding difference.
        lineItem.NetAmount = Math.Round(net, 2);
    }

    private void RecalculateTotals()
    {
        // These filters match the ones in ValidateAsync and OnSaveAsync, so the footer totals
        // cover exactly the lines that get saved and stocked.
        var validItems = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        SubTotal = validItems.Sum(li => li.Qty * li.Rate);
        // Discount is derived as gross minus net instead of summing per-line discounts. It stays
        // consistent with NetTotal even after per-line rounding.
        TotalDiscount = SubTotal - validItems.Sum(li => li.NetAmount);
        NetTotal = validItems.Sum(li => li.NetAmount);
        TotalItems = validItems.Count;
        TotalQty = validItems.Sum(li => li.Qty + li.FreeQty);
    }

    private void ResetTotals()
    {
        SubTotal = 0m;
        TotalDiscount = 0m;
        NetTotal = 0m;
        TotalItems = 0;
        TotalQty = 0m;
    }
}
