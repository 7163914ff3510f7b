/*
 * Backs the sales invoice entry screen. It collects header fields, keeps a list of editable line
 * items, prices each line from the party's or the system's default rate type, picks a stock batch
 * automatically, and recomputes line and invoice totals whenever a pricing field of any line
 * changes. The same filtered set of lines (product chosen, quantity or free quantity present) is
 * used for validation, totals and the saved data transfer object. Party and item sales history
 * load in the background, and a newer request supersedes an older one.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaVex.Models;
using ObtaVex.Models.DTOs;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.ViewModels.Base;
using Microsoft.Extensions.DependencyInjection;

namespace ObtaVex.ViewModels;

public partial class SalesInvoiceViewModel : TransactionViewModelBase<SalesInvoiceHeader, SalesInvoiceLineItem>
{
    private readonly IDocumentSeriesService _documentSeriesService;
    private readonly IDatabaseManager _databaseManager;

    /// <summary>
    /// One token source per history panel; each new load cancels the previous one so that only the
    /// latest request fills the list and clears the loading flag.
    /// </summary>
    private CancellationTokenSource? _partyHistoryCts;
    private CancellationTokenSource? _itemHistoryCts;

    [ObservableProperty]
    private string _invoiceNo = string.Empty;

    [ObservableProperty]
    private System.DateTime _invoiceDate = System.DateTime.Now;

    [ObservableProperty]
    private int? _selectedSeriesId;

    /// <summary>
    /// A change here refreshes the Save command's can-execute state through OnPartyIdChanged.
    /// </summary>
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
    private string? _challanNo;

    [ObservableProperty]
    private System.DateTime? _challanDate;

    [ObservableProperty]
    private string? _orderNo;

    [ObservableProperty]
    private System.DateTime? _orderDate;

    [ObservableProperty]
    private BillType _billType = BillType.Credit;

    [ObservableProperty]
    private string? _remarks;

    /// <summary>
    /// The totals below are written only by RecalculateTotals and ResetTotals, and are recalculated
    /// after line amounts change, a line is removed or an invoice is loaded.
    /// </summary>
    [ObservableProperty]
    private decimal _subTotal;

    [ObservableProperty]
    private decimal _totalDiscount;

    [ObservableProperty]
    private decimal _totalCGST;

    [ObservableProperty]
    private decimal _totalSGST;

    [ObservableProperty]
    private decimal _totalIGST;

    [ObservableProperty]
    private decimal _totalGST;

    [ObservableProperty]
    private decimal _netTotal;

    [ObservableProperty]
    private int _totalItems;

    [ObservableProperty]
    private decimal _totalQty;

    /// <summary>
    /// A change here refreshes the Remove command through OnSelectedLineItemChanged.
    /// </summary>
    [ObservableProperty]
    private SalesInvoiceLineItem? _selectedLineItem;

    [ObservableProperty]
    private bool _isPartyHistoryLoading;

    [ObservableProperty]
    private bool _isItemHistoryLoading;

    public IRelayCommand AddLineItemCommand { get; }
    public IRelayCommand RemoveLineItemCommand { get; }

    public SalesInvoiceViewModel(
        ITransactionEngine transactionEngine,
        IStockEngine stockEngine,
        IGSTEngine gstEngine,
        ICrossYearHistoryService historyService,
        ISettingsService settingsService,
        IDocumentSeriesService documentSeriesService,
        IDatabaseManager databaseManager)
        : base(transactionEngine, stockEngine, gstEngine, historyService, settingsService)
    {
        _documentSeriesService = documentSeriesService ?? throw new System.ArgumentNullException(nameof(documentSeriesService));
        _databaseManager       = databaseManager       ?? throw new System.ArgumentNullException(nameof(databaseManager));

        // The commands are created before ExecuteNew runs, because ExecuteNew adds a blank line
        // and selects it, and that selection change casts and notifies RemoveLineItemCommand.
        AddLineItemCommand    = new RelayCommand(ExecuteAddLineItem);
        RemoveLineItemCommand = new RelayCommand(ExecuteRemoveLineItem, CanRemoveLineItem);

        // Starts the view model as a fresh invoice with one blank line selected.
        ExecuteNew();
    }

    /// <summary>
    /// The cast assumes the base class creates SaveCommand as an AsyncRelayCommand; any other type
    /// would throw here.
    /// </summary>
    partial void OnPartyIdChanged(int? value)
    {
        ((AsyncRelayCommand)SaveCommand).NotifyCanExecuteChanged();
    }

    partial void OnSelectedLineItemChanged(SalesInvoiceLineItem? value)
    {
        ((RelayCommand)RemoveLineItemCommand).NotifyCanExecuteChanged();
    }

    protected override SalesInvoiceHeader CreateNewHeader()
    {
        return new SalesInvoiceHeader
        {
            InvoiceDate = System.DateTime.Now,
            BillType = BillType.Credit
        };
    }

    protected override void ExecuteNew()
    {
        // The base reset runs first, then every header field is cleared, and one blank line is
        // added before the totals are zeroed. SelectedParty is null by then, so the new line gets
        // no party discounts.
        base.ExecuteNew();
        SelectedSeriesId = null;
        InvoiceNo = string.Empty;
        InvoiceDate = System.DateTime.Now;
        PartyId = null;
        SelectedParty = null;
        SalesmanId = null;
        SelectedSalesman = null;
        Transport = null;
        ChallanNo = null;
        ChallanDate = null;
        OrderNo = null;
        OrderDate = null;
        BillType = BillType.Credit;
        Remarks = null;
        AddBlankLineItem();
        ResetTotals();
    }

    protected override Task<string?> ValidateAsync()
    {
        // Checks run in order and the first failure is returned as the message; null means the
        // invoice is valid.
        if (PartyId is null or <= 0)
            return Task.FromResult<string?>("Please select a Party (customer).");

        var allowMinusQty = StockBillingSettings.AllowMinusQtyOnSales;
        // Lines without a product, or with neither Qty nor FreeQty, are ignored here exactly as
        // they are in the totals and the saved data.
        var lines = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();
        if (lines.Count == 0)
            return Task.FromResult<string?>("At least one line item with a product is required.");

        foreach (var li in lines)
        {
            if (!StockBillingSettings.TryValidateLineQtyAndFree(li.Qty, li.FreeQty, allowMinusQty, out var qErr))
                return Task.FromResult<string?>(qErr);
            if (li.Rate < decimal.Zero)
                return Task.FromResult<string?>($"Rate cannot be negative for product '{li.ProductName}'.");

            // Validation has a side effect: the helper may fill BatchNo on the line before the
            // batch and stock checks read it.
            li.BatchNo = TransactionEntryBatchHelper.ApplySingleBatchIfNeeded(_databaseManager, li.ProductId, li.BatchNo);
            if (InventoryLabelSettings.ShowBatch && string.IsNullOrWhiteSpace(li.BatchNo))
                return Task.FromResult<string?>($"Batch is required for product '{li.ProductName}'.");

            // Stock is checked against Qty plus FreeQty, so Qty 10 with FreeQty 2 requests 12
            // units from that batch.
            if (!_stockEngine.ValidateStockAvailability(li.ProductId, li.BatchNo, li.Qty, li.FreeQty))
                return Task.FromResult<string?>($"Insufficient stock for product '{li.ProductName}', Batch '{li.BatchNo}'. Available qty is less than requested ({li.Qty + li.FreeQty}).");
        }

        return Task.FromResult<string?>(null);
    }

    protected override async Task OnSaveAsync()
    {
        // The engine returns the saved invoice, and its number replaces whatever was shown, since
        // the number is assigned on save.
        var dto = BuildSalesInvoiceDto();
        var saved = await _transactionEngine.SaveSalesInvoice(dto);
        InvoiceNo = saved.InvoiceNo;
        StatusMessage = $"Sales Invoice saved — Invoice No: {saved.InvoiceNo}";
    }

    public void SetParty(Party? party)
    {
        // A null party is ignored and leaves the current selection unchanged.
        if (party == null) return;

        SelectedParty = party;
        PartyId = party.Id;
        // Choosing a party always overwrites BillType with the party's default.
        BillType = party.DefaultBillType;

        // The party's salesman is applied only when no salesman has been chosen yet, so a manual
        // choice survives a party change.
        if (party.SalesmanId.HasValue && SalesmanId == null)
        {
            SalesmanId = party.SalesmanId;
            SelectedSalesman = party.Salesman;
        }

        ApplyPartyDiscounts(party);
        // History loads without being awaited; LoadPartyHistoryInternalAsync handles its own
        // errors and cancellation.
        _ = LoadPartyHistoryInternalAsync(party.Id);
    }

    private void ApplyPartyDiscounts(Party party)
    {
        // Only lines with a product are updated, and each line's Discount1 and Discount2 are
        // overwritten with the party's values. Each line is recalculated and then the totals once.
        foreach (var li in LineItems.Where(li => li.ProductId > 0))
        {
            li.Discount1 = party.Discount1;
            li.Discount2 = party.Discount2;
            RecalculateLineAmount(li);
        }
        RecalculateTotals();
    }

    public async Task SetProductForLineItemAsync(SalesInvoiceLineItem lineItem, Product product, decimal gstRate)
    {
        if (lineItem == null || product == null) return;

        // Batch, expiry, MRP, stock and rate fields from any earlier product are cleared so that
        // nothing from the previous product carries over if no batch is selected below.
        lineItem.ProductId = product.Id;
        lineItem.ProductName = product.ItemName;
        lineItem.GSTRate = gstRate;
        lineItem.BatchNo = string.Empty;
        lineItem.ExpiryDate = default;
        lineItem.Mrp = default;
        lineItem.AvailableQty = default;
        lineItem.SaleRate = default;
        lineItem.PurchaseRate = default;

        // This sets a product-level rate first; if a batch is then selected automatically, its
        // batch-level rate replaces it.
        SetRateFromDefault(lineItem, product);

        if (SelectedParty != null)
        {
            lineItem.Discount1 = SelectedParty.Discount1;
            lineItem.Discount2 = SelectedParty.Discount2;
        }

        // Batch selection is awaited so that the rate is final before the line amount is
        // calculated; both history loads are left running in the background.
        await AutoSelectBatchAsync(lineItem, product);
        _ = LoadItemHistoryInternalAsync(product.Id);

        if (PartyId.HasValue && PartyId.Value > 0)
        {
            _ = LoadPartyItemHistoryAsync(PartyId.Value, product.Id);
        }
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    private void SetRateFromDefault(SalesInvoiceLineItem lineItem, Product product)
    {
        // The party's rate type wins; without a party, the settings value is used.
        var rateType = SelectedParty?.DefaultRateType ?? GetSystemDefaultRateType();

        // Any rate type not listed falls back to SaleRate1.
        lineItem.Rate = rateType switch
        {
            RateType.SaleRate1 => product.SaleRate1,
            RateType.SaleRate2 => product.SaleRate2,
            RateType.SaleRate3 => product.SaleRate3,
            RateType.SaleRate4 => product.SaleRate4,
            RateType.PurchaseRate => product.PurchaseRate,
            RateType.EffectivePurchaseRate => product.EffectivePurchaseRate,
            RateType.NetPurchaseRate => product.NetPurchaseRate,
            RateType.Mrp => product.Mrp,
            _ => product.SaleRate1
        };
    }

    private RateType GetSystemDefaultRateType()
    {
        // Parsing ignores case, so a setting of "mrp" maps to RateType.Mrp; an empty or
        // unrecognised value yields SaleRate1.
        if (System.Enum.TryParse<RateType>(_settingsService.DefaultRateType, true, out var value))
            return value;
        return RateType.SaleRate1;
    }

    private async Task AutoSelectBatchAsync(SalesInvoiceLineItem lineItem, Product product)
    {
        var mode = _settingsService.AutoBatchSelectionMode;
        StockBatch? selectedBatch = null;

        // The mode match ignores case. Any value other than FEFO or FIFO selects no batch, leaving
        // the batch fields blank for manual choice.
        if (string.Equals(mode, "FEFO", System.StringComparison.OrdinalIgnoreCase))
        {
            // The batch is requested for a quantity of 1, since the line's quantity is not known
            // yet when the product is picked.
            selectedBatch = await _stockEngine.SelectBatchFEFO(product.Id, 1);
        }
        else if (string.Equals(mode, "FIFO", System.StringComparison.OrdinalIgnoreCase))
        {
            selectedBatch = await _stockEngine.SelectBatchFIFO(product.Id, 1);
        }

        if (selectedBatch != null)
        {
            ApplyBatchToLineItem(lineItem, selectedBatch);
        }
    }

    public void SetBatchForLineItem(SalesInvoiceLineItem lineItem, StockBatch batch)
    {
        // Used for a manual batch pick; unlike the automatic path, it also recalculates the line
        // and the totals.
        if (lineItem == null || batch == null) return;
        ApplyBatchToLineItem(lineItem, batch);
        RecalculateLineAmount(lineItem);
        RecalculateTotals();
    }

    private void ApplyBatchToLineItem(SalesInvoiceLineItem lineItem, StockBatch batch)
    {
        lineItem.BatchNo = batch.BatchNo;
        lineItem.ExpiryDate = batch.ExpiryDate;
        lineItem.Mrp = batch.MRP;
        lineItem.AvailableQty = batch.ClosingQty;

        // The rate type is resolved the same way as in SetRateFromDefault, but the rate is read
        // from the batch, with SaleRate as the fallback.
        var rateType = SelectedParty?.DefaultRateType ?? GetSystemDefaultRateType();
        lineItem.Rate = rateType switch
        {
            RateType.SaleRate1 => batch.SaleRate,
            RateType.SaleRate2 => batch.SaleRate2,
            RateType.SaleRate3 => batch.SaleRate3,
            RateType.SaleRate4 => batch.SaleRate4,
            RateType.PurchaseRate => batch.PurchaseRate,
            RateType.EffectivePurchaseRate => batch.EPR,
            RateType.NetPurchaseRate => batch.NPR,
            RateType.Mrp => batch.MRP,
            _ => batch.SaleRate
        };

        // SaleRate and PurchaseRate always hold the batch's first sale rate and purchase rate,
        // whatever rate type priced the line; BuildSalesInvoiceDto sends these.
        lineItem.SaleRate = batch.SaleRate;
        lineItem.PurchaseRate = batch.PurchaseRate;
    }

    private void ExecuteAddLineItem()
    {
        AddBlankLineItem();
    }

    private void ExecuteRemoveLineItem()
    {
        if (SelectedLineItem is not null)
        {
            // The handler is detached before removal so that the removed line can no longer
            // trigger total recalculation.
            SelectedLineItem.PropertyChanged -= LineItem_PropertyChanged;
            LineItems.Remove(SelectedLineItem);
            // Selection moves to the last remaining line, or to null if the list is empty.
            SelectedLineItem = LineItems.LastOrDefault();
            RecalculateTotals();
        }
    }

    /// <summary>
    /// The Remove command is disabled when only one line remains.
    /// </summary>
    private bool CanRemoveLineItem() => SelectedLineItem is not null && LineItems.Count > 1;

    private void AddBlankLineItem()
    {
        var lineItem = new SalesInvoiceLineItem();
        if (SelectedParty != null)
        {
            lineItem.Discount1 = SelectedParty.Discount1;
            lineItem.Discount2 = SelectedParty.Discount2;
        }
        // The handler is attached before the line is added so that later edits of its pricing
        // fields update the totals.
        lineItem.PropertyChanged += LineItem_PropertyChanged;
        LineItems.Add(lineItem);
        SelectedLineItem = lineItem;
    }

    private void LineItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only quantity, rate, GST rate and discount changes trigger a recalculation. The amount
        // fields that RecalculateLineAmount writes are not listed, so setting them does not
        // re-enter this handler.
        if (sender is not SalesInvoiceLineItem lineItem) return;
        switch (e.PropertyName)
        {
            case nameof(SalesInvoiceLineItem.Qty):
            case nameof(SalesInvoiceLineItem.FreeQty):
            case nameof(SalesInvoiceLineItem.GSTRate):
            case nameof(SalesInvoiceLineItem.Rate):
            case nameof(SalesInvoiceLineItem.Discount1):
            case nameof(SalesInvoiceLineItem.Discount2):
            case nameof(SalesInvoiceLineItem.Discount3):
                RecalculateLineAmount(lineItem);
                RecalculateTotals();
                break;
        }
    }

    private void RecalculateLineAmount(SalesInvoiceLineItem lineItem)
    {
        // A line with zero quantity or no positive rate carries no amount or tax; all derived
        // figures are zeroed so stale values do not reach the totals.
        if (lineItem.Qty == 0 || lineItem.Rate <= 0)
        {
            lineItem.TaxableAmount = 0;
            lineItem.CGST = 0;
            lineItem.SGST = 0;
            lineItem.IGST = 0;
            lineItem.NetAmount = 0;
            return;
        }

        // Gross = Qty × Rate × (1 − D1%) × (1 − D2%) × (1 − D3%)
        decimal gross = System.Math.Round(
            lineItem.Qty
            * lineItem.Rate
            * (1m - lineItem.Discount1 / 100m)
            * (1m - lineItem.Discount2 / 100m)
            * (1m - lineItem.Discount3 / 100m),
            2);
        // Discounts above 100% would make a positive line negative; its taxable amount is floored
        // at zero.
        if (lineItem.Qty > 0 && gross < 0) gross = 0;
        // FreeQty does not enter the amount. Example: Qty 10, Rate 50, Discount1 10 and Discount2
        // 2 give 500 × 0.9 × 0.98 = 441.00 taxable. A negative Qty with a positive rate keeps a
        // negative taxable amount.
        lineItem.TaxableAmount = gross;

        // Inter-state status is re-evaluated on every recalculation, so it follows the currently
        // selected party.
        bool isInterState = DetermineInterState();
        var gstResult = _gstEngine.ComputeGST(gross, lineItem.GSTRate, isInterState);

        lineItem.CGST = gstResult.CGSTAmount;
        lineItem.SGST = gstResult.SGSTAmount;
        lineItem.IGST = gstResult.IGSTAmount;
        // The net amount is the taxable amount plus whatever tax the GST engine computes, rounded
        // to two places.
        lineItem.NetAmount = System.Math.Round(gross + gstResult.TotalTax, 2);
    }

    private bool DetermineInterState()
    {
        var firmGstin = GetFirmGstin();
        var partyGstin = SelectedParty?.GSTIN;
        // If either GSTIN is missing, the sale is treated as intra-state and split into CGST and
        // SGST.
        if (string.IsNullOrWhiteSpace(firmGstin) || string.IsNullOrWhiteSpace(partyGstin))
            return false;
        return _gstEngine.IsInterStateTransaction(partyGstin, firmGstin);
    }

    private string? GetFirmGstin()
    {
        // The firm service is resolved from the application-wide provider on each call instead of
        // being injected.
        return AppServiceProvider.Current.GetRequiredService<IFirmContextService>().GetActiveFirmGstin();
    }

    private void RecalculateTotals()
    {
        var validLines = LineItems
            .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
            .ToList();

        // SubTotal is the sum of taxable amounts after discounts, not of Qty × Rate.
        SubTotal = validLines.Sum(li => li.TaxableAmount);
        TotalCGST = validLines.Sum(li => li.CGST);
        TotalSGST = validLines.Sum(li => li.SGST);
        TotalIGST = validLines.Sum(li => li.IGST);
        TotalGST = TotalCGST + TotalSGST + TotalIGST;
        // Discount is the undiscounted value minus taxable amount, e.g. 10 × 50 = 500 with taxable
        // 441 gives 59. Lines that RecalculateLineAmount zeroed (zero Qty or Rate not positive)
        // still count here if they pass the filter.
        TotalDiscount = validLines.Sum(li => (li.Qty * li.Rate) - li.TaxableAmount);
        NetTotal = validLines.Sum(li => li.NetAmount);
        TotalItems = validLines.Count;
        // TotalQty counts free units too: Qty 10 with FreeQty 2 on one line adds 12.
        TotalQty = validLines.Sum(li => li.Qty + li.FreeQty);
    }

    private void ResetTotals()
    {
        // Zeroes every total without reading the lines; used after a new invoice is set up.
        SubTotal = 0;
        TotalDiscount = 0;
        TotalCGST = 0;
        TotalSGST = 0;
        TotalIGST = 0;
        TotalGST = 0;
        NetTotal = 0;
        TotalItems = 0;
        TotalQty = decimal.Zero;
    }

    private async Task LoadPartyHistoryInternalAsync(int partyId)
    {
        // Cancelling the previous source marks that older load as superseded; the token is only
        // checked after the await and is not passed to the service.
        _partyHistoryCts?.Cancel();
        _partyHistoryCts = new CancellationTokenSource();
        var token = _partyHistoryCts.Token;

        try
        {
            IsPartyHistoryLoading = true;
            // The list is cleared before fetching, so it stays empty if the request fails or is
            // superseded.
            PartyHistory.Clear();

            // Fetches up to five sales for this party.
            var history = await _historyService.GetPartyHistory(partyId, 5, TransactionType.Sale);
            if (token.IsCancellationRequested) return;

            foreach (var h in history)
                PartyHistory.Add(h);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception) { }
        finally
        {
            // A superseded load leaves the flag alone, so the newer load's "loading" state is not
            // switched off early.
            if (!token.IsCancellationRequested)
                IsPartyHistoryLoading = false;
        }
    }

    private async Task LoadItemHistoryInternalAsync(int productId)
    {
        // Same supersede pattern as the party history, applied to the item history list and its
        // own token source.
        _itemHistoryCts?.Cancel();
        _itemHistoryCts = new CancellationTokenSource();
        var token = _itemHistoryCts.Token;

        try
        {
            IsItemHistoryLoading = true;
            ItemHistory.Clear();

            // Fetches up to five sales of this product.
            var history = await _historyService.GetItemHistory(productId, 5, TransactionType.Sale);
            if (token.IsCancellationRequested) return;

            foreach (var h in history)
                ItemHistory.Add(h);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception) { }
        finally
        {
            // Only the load that was not superseded clears the loading flag.
            if (!token.IsCancellationRequested)
                IsItemHistoryLoading = false;
        }
    }

    private SalesInvoiceDto BuildSalesInvoiceDto()
    {
        // A missing PartyId becomes 0; ValidateAsync rejects that case before saving.
        return new SalesInvoiceDto
        {
            InvoiceDate = InvoiceDate,
            PartyId = PartyId ?? 0,
            SalesmanId = SalesmanId,
            DocumentSeriesId = SelectedSeriesId,
            Transport = Transport,
            ChallanNo = ChallanNo,
            ChallanDate = ChallanDate,
            OrderNo = OrderNo,
            OrderDate = OrderDate,
            Remarks = Remarks,
            BillType = BillType,
            Items = LineItems
                .Where(li => li.ProductId > 0 && StockBillingSettings.HasLineQtyOrFree(li.Qty, li.FreeQty))
                .Select(li => new SalesInvoiceItemDto
                {
                    ProductId = li.ProductId,
                    BatchNo = li.BatchNo,
                    ExpiryDate = li.ExpiryDate,
                    Qty = li.Qty,
                    FreeQty = li.FreeQty,
                    Rate = li.Rate,
                    Discount1 = li.Discount1,
                    Discount2 = li.Discount2,
                    Discount3 = li.Discount3,
                    GSTRate = li.GSTRate,
                    Mrp = li.Mrp,
                    PurchaseRate = li.PurchaseRate,
                    EffectivePurchaseRate = 0,
                    NetPurchaseRate = 0,
                    SaleRate1 = li.SaleRate,
                    SaleRate2 = 0,
                    SaleRate3 = 0,
                    SaleRate4 = 0
                })
                .ToList()
        };
    }

    public void SetSalesman(Salesman? salesman)
    {
        // A null salesman is ignored and leaves the current selection unchanged.
        if (salesman == null) return;
        SelectedSalesman = salesman;
        SalesmanId = salesman.Id;
    }

    public async Task GenerateInvoiceNumberAsync()
    {
        // Any failure from the series service leaves InvoiceNo empty rather than throwing to the
        // caller.
        try
        {
            InvoiceNo = await _documentSeriesService.GetNextNumber(DocumentType.SalesInvoice);
        }
        catch
        {
            InvoiceNo = string.Empty;
        }
    }

    public void LoadInvoice(SalesInvoice? invoice)
    {
        if (invoice == null) return;

        InvoiceNo = invoice.InvoiceNo;
        InvoiceDate = invoice.InvoiceDate;
        PartyId = invoice.PartyId;
        SelectedParty = invoice.Party;
        SalesmanId = invoice.SalesmanId;
        SelectedSalesman = invoice.Salesman;
        SelectedSeriesId = invoice.DocumentSeriesId;
        Transport = invoice.Transport;
        ChallanNo = invoice.ChallanNo;
        ChallanDate = invoice.ChallanDate;
        OrderNo = invoice.OrderNo;
        OrderDate = invoice.OrderDate;
        Remarks = invoice.Remarks;
        BillType = invoice.BillType;

        // Stored amounts are reused instead of being recomputed, so totals match the saved
        // invoice.
        LineItems.Clear();
        // Inter-state status comes from the party just loaded, and decides how each stored GST
        // amount is split.
        bool isInterState = DetermineInterState();
        foreach (var item in invoice.Items)
        {
            // The values are set in the initializer before the handler is attached, so loading
            // does not trigger RecalculateLineAmount. CGST is rounded and SGST takes the
            // remainder: a GSTAmount of 10.01 gives 5.00 and 5.01, since Math.Round on a decimal
            // rounds the midpoint to even.
            var lineItem = new SalesInvoiceLineItem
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
                GSTRate = item.GSTRate,
                TaxableAmount = item.Amount - item.GSTAmount,
                CGST = isInterState ? 0 : System.Math.Round(item.GSTAmount / 2, 2),
                SGST = isInterState ? 0 : item.GSTAmount - System.Math.Round(item.GSTAmount / 2, 2),
                IGST = isInterState ? item.GSTAmount : 0,
                NetAmount = item.Amount,
                Mrp = item.Mrp,
                SaleRate = item.SaleRate1,
                PurchaseRate = item.PurchaseRate,
            };
            lineItem.PropertyChanged += LineItem_PropertyChanged;
            LineItems.Add(lineItem);
        }

        // Totals are summed from the stored line amounts with the same filter used for new
        // invoices.
        RecalculateTotals();
        // Bill type is loaded from the invoice above.
        IsEditMode = true;
        StatusMessage = $"Editing Sales Invoice: {invoice.InvoiceNo}";

        // Only party history is reloaded; item history is left as it was.
        if (PartyId.HasValue && PartyId.Value > 0)
        {
            _ = LoadPartyHistoryInternalAsync(PartyId.Value);
        }
    }
}
