/*
 * Wraps one purchase order line for a data-bound grid: it holds the editable quantities, rates,
 * discounts, scheme and expiry fields and raises PropertyChanged so dependent columns refresh. The
 * money columns (taxable amount, discount, EPR, the rate-after-discount steps, GST, amount and
 * margin) have no backing fields. TransactionDiscountService works them out on each read from Qty,
 * Rate, the four discounts and the scheme lump discount. Every setter that feeds those inputs
 * calls Notify so all of them are republished. Product name, pack, HSN code and purchase rates
 * come from the master database through an optional IDatabaseManager, and each lookup opens its
 * own no-tracking context. A line is built either from a stored PurchaseOrderItem or empty and
 * then filled by SetProductId or ApplyPartyOrderLine, and SetPurchaseMetrics attaches sales and
 * closing figures for display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows;

public class PurchaseOrderItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
{
    /// <summary>
    /// Optional; when it is null and no manager is passed to a call, LookupProduct returns null, so
    /// ProductName, HSNCode and Pack fall back to empty strings.
    /// </summary>
    private readonly IDatabaseManager? _databaseManager;

    /// <summary>
    /// The ProductId setter clears this list whenever the product id actually changes, so the ids
    /// stay attached only while the line keeps the same product.
    /// </summary>
    public List<int> IndentIds { get; set; } = new List<int>();

    public decimal? PreviousSales { get; private set; }

    public decimal? OlderSales { get; private set; }

    public decimal? ClosingStock { get; private set; }

    public string PurchaseMetricPeriod { get; private set; } = "";

    /// <summary>
    /// Copies the four metric figures and raises a change event for each so bound columns refresh;
    /// it does not touch Qty or any computed amount.
    /// </summary>
    public void SetPurchaseMetrics(PurchaseProductMetrics metric)
    {
        PreviousSales = metric.PreviousSales;
        OlderSales = metric.OlderSales;
        ClosingStock = metric.Closing;
        PurchaseMetricPeriod = metric.PeriodDescription;
        OnPropertyChanged(nameof(PreviousSales));
        OnPropertyChanged(nameof(OlderSales));
        OnPropertyChanged(nameof(ClosingStock));
        OnPropertyChanged(nameof(PurchaseMetricPeriod));
    }
    private int _serialNo;
    private int _productId;
    private string _pack = "";
    private string _batchNo;
    private DateTime? _expiryDate;
    private decimal _qty;
    private decimal _freeQty;
    /// <summary>
    /// Starts at 1, and every later assignment, including the one in the item constructor, goes
    /// through NormalizeFactor.
    /// </summary>
    private decimal _conversionFactor = 1m;
    private decimal _rate;
    private decimal _discount1;
    private decimal _discount2;
    private decimal _discount3;
    private decimal _discount4;
    private decimal _gstRate;
    private decimal _mrp;
    private decimal _netPurchaseRate;
    private decimal _saleRate1;
    private decimal _schemeQty;
    private decimal _schemeFreeQty;
    private SchemeApplicationMode _schemeApplicationMode;
    private bool _isSchemeClaim;
    private decimal _schemeDiscountAmount;
    private decimal _givenSchemeSaleQty;
    private decimal _givenSchemeFreeQty;
    private decimal _claimFreeQty;
    private decimal _schemeDespatchFreeQty;
    private string _lineRemark;
    private decimal _ptr;
    /// <summary>
    /// When non-blank, ProductName returns this value instead of querying the database.
    /// </summary>
    private string _displayProductName = "";

    /// <summary>
    /// Copies the stored item straight into the fields, so no change events fire during
    /// construction. The given-scheme pair and the SchemeQty/SchemeFreeQty pair are both seeded
    /// from item.SchemeQty and item.SchemeFreeQty. Pack is fetched from the product master and
    /// stays empty when there is no manager or no matching product.
    /// </summary>
    public PurchaseOrderItemViewModel(PurchaseOrderItem item, IDatabaseManager? databaseManager = null)
    {
        _databaseManager = databaseManager;
        _productId = item.ProductId;
        _batchNo = item.BatchNo;
        _expiryDate = item.ExpiryDate;
        _qty = item.Qty;
        _freeQty = item.FreeQty;
        _rate = item.Rate;
        _conversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor);
        _discount1 = item.Discount1;
        _discount2 = item.Discount2;
        _discount3 = item.Discount3;
        _discount4 = item.Discount4;
        _gstRate = item.GSTRate;
        _mrp = item.Mrp;
        _netPurchaseRate = item.NetPurchaseRate;
        _saleRate1 = item.SaleRate1;
        _schemeQty = item.SchemeQty;
        _schemeFreeQty = item.SchemeFreeQty;
        _givenSchemeSaleQty = item.SchemeQty;
        _givenSchemeFreeQty = item.SchemeFreeQty;
        // The stored numeric mode is cast straight to the enum with no range check.
        _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
        _isSchemeClaim = item.IsSchemeClaim;
        _schemeDiscountAmount = item.SchemeDiscountAmount;
        _claimFreeQty = item.ClaimFreeQty;
        _schemeDespatchFreeQty = item.SchemeDespatchFreeQty;
        _lineRemark = item.LineRemark;
        _ptr = item.Ptr;
        _pack = LookupProduct(_productId)?.Pack ?? "";
    }

    /// <summary>
    /// Creates an empty row: every field is at its default except ConversionFactor, which is 1, and
    /// Pack, which is an empty string.
    /// </summary>
    public PurchaseOrderItemViewModel(IDatabaseManager? databaseManager = null) => _databaseManager = databaseManager;

    /// <summary>
    /// Fills a new line from a party sales summary row by going through the property setters, so
    /// each assignment raises its own events and setting ProductId clears IndentIds if the product
    /// differs.
    /// </summary>
    public void ApplyPartyOrderLine(PartySalesProductSummaryLine line, decimal partyDisc1, decimal partyDisc2)
    {
        _displayProductName = line.ProductName;
        ProductId = line.ProductId;
        Pack = line.Pack;
        // A positive last discount wins; otherwise the party default is used. For example,
        // LastDisc1 0 and partyDisc1 5 gives Discount1 5.
        Discount1 = line.LastDisc1 > 0 ? line.LastDisc1 : partyDisc1;
        Discount2 = line.LastDisc2 > 0 ? line.LastDisc2 : partyDisc2;
        // The rate prefers the master PurchaseRate, then EffectivePurchaseRate, then the line's
        // LastRate. If all are zero or the product is not found, Rate keeps its previous value.
        var product = LookupProduct(line.ProductId);
        if (product is { PurchaseRate: > 0 })
            Rate = product.PurchaseRate;
        else if (product is { EffectivePurchaseRate: > 0 })
            Rate = product.EffectivePurchaseRate;
        else if (line.LastRate > 0)
            Rate = line.LastRate;

        // The MRP prefers the last purchase MRP, then the product sale rate, and otherwise keeps
        // the current Mrp.
        Mrp = line.LastMrp > 0
            ? line.LastMrp
            : line.ProductSaleRate > 0
                ? line.ProductSaleRate
                : Mrp;
        GSTRate = line.ProductGstRate;
        // Qty and FreeQty are overwritten only when the history values are positive, so a zero
        // history leaves the existing entries alone.
        if (line.LastQty > 0)
            Qty = line.LastQty;
        if (line.LastFreeQty > 0)
            FreeQty = line.LastFreeQty;
        OnPropertyChanged(nameof(ProductName));
    }

    /// <summary>
    /// Selects a product by id and uses the given manager for this lookup instead of the stored
    /// one. The cached name is cleared first so ProductName resolves from the database. If the
    /// product is not found, only ProductId changes, and NetPurchaseRate, Mrp, Pack and Rate keep
    /// their old values.
    /// </summary>
    public void SetProductId(int productId, IDatabaseManager databaseManager)
    {
        _displayProductName = string.Empty;
        ProductId = productId;
        var product = LookupProduct(productId, databaseManager);
        if (product == null) return;
        NetPurchaseRate = product.NetPurchaseRate;
        Mrp = product.Mrp;
        Pack = product.Pack ?? "";
        // Rate is left unchanged when both purchase rates are zero.
        if (product.PurchaseRate > 0) Rate = product.PurchaseRate;
        else if (product.EffectivePurchaseRate > 0) Rate = product.EffectivePurchaseRate;
    }

    /// <summary>Caches the display name so ProductName needs no lookup.</summary>
    public void SetCachedProductName(string productName)
    {
        // Null becomes empty, and a whitespace-only name trims to empty, so ProductName then falls
        // back to a database lookup.
        _displayProductName = productName?.Trim() ?? string.Empty;
        OnPropertyChanged(nameof(ProductName));
    }

    /// <summary>
    /// Returns null without touching the database for product id 0 or when no manager is available.
    /// Each call opens and disposes its own master context and reads without tracking. It includes
    /// HSN so HSNCode can read the code. ProductName and HSNCode call this from their getters, so
    /// every uncached read runs a query.
    /// </summary>
    private Product? LookupProduct(int productId, IDatabaseManager? databaseManager = null)
    {
        var manager = databaseManager ?? _databaseManager;
        if (manager == null || productId == 0)
            return null;
        using var context = manager.GetMasterContext();
        return context.Products.AsNoTracking().Include(p => p.HSN).FirstOrDefault(p => p.Id == productId);
    }

    public int SerialNo
    {
        get => _serialNo;
        set
        {
            _serialNo = value;
            OnPropertyChanged(nameof(SerialNo));
        }
    }

    /// <summary>
    /// The setter raises ProductId and ProductName even when the value is unchanged; only the
    /// IndentIds clearing depends on a real change.
    /// </summary>
    public int ProductId
    {
        get => _productId;
        set
        {
            if (_productId != value)
                IndentIds.Clear();
            _productId = value;
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(ProductName));
        }
    }

    /// <summary>
    /// Has no backing field, so a line without a cached name queries the product on every read.
    /// </summary>
    public string ProductName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_displayProductName))
                return _displayProductName;
            return LookupProduct(_productId)?.ItemName ?? "";
        }
    }

    public string Pack
    {
        get => _pack;
        set
        {
            _pack = value;
            OnPropertyChanged(nameof(Pack));
        }
    }

    public string BatchNo
    {
        get => _batchNo;
        set
        {
            _batchNo = value;
            OnPropertyChanged(nameof(BatchNo));
        }
    }

    public DateTime? ExpiryDate
    {
        get => _expiryDate;
        set
        {
            _expiryDate = value;
            OnPropertyChanged(nameof(ExpiryDate));
            OnPropertyChanged(nameof(ExpiryText));
        }
    }

    /// <summary>
    /// The setter trims the text; blank input clears the date. Text that ExpiryDateService cannot
    /// parse throws FormatException before _expiryDate is assigned, so the previous date is kept.
    /// </summary>
    public string ExpiryText
    {
        get => ExpiryDateService.ToDisplayString(_expiryDate);
        set
        {
            var text = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                _expiryDate = null;
            }
            else
            {
                if (!ExpiryDateService.TryParse(text, out var parsed, out _))
                    throw new FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                _expiryDate = parsed;
            }

            OnPropertyChanged(nameof(ExpiryDate));
            OnPropertyChanged(nameof(ExpiryText));
        }
    }

    /// <summary>
    /// Qty, Rate, the four discounts, GSTRate, SchemeApplicationMode and SchemeDiscountAmount all
    /// call Notify because the computed amounts read them.
    /// </summary>
    public decimal Qty
    {
        get => _qty;
        set
        {
            _qty = value;
            OnPropertyChanged(nameof(Qty));
            Notify();
        }
    }

    /// <summary>
    /// Free quantity feeds no computed amount, so only FreeQty and FreeQtyDisplay are raised.
    /// </summary>
    public decimal FreeQty
    {
        get => _freeQty;
        set
        {
            _freeQty = value;
            OnPropertyChanged(nameof(FreeQty));
            OnPropertyChanged(nameof(FreeQtyDisplay));
        }
    }
    public decimal ConversionFactor
    {
        get => _conversionFactor;
        set
        {
            // Normalized on every set, and it raises no computed amounts because none of them read
            // the factor.
            _conversionFactor = ProductUnitConversionService.NormalizeFactor(value);
            OnPropertyChanged(nameof(ConversionFactor));
        }
    }

    public decimal Rate
    {
        get => _rate;
        set
        {
            _rate = value;
            OnPropertyChanged(nameof(Rate));
            Notify();
        }
    }

    public decimal Discount1
    {
        get => _discount1;
        set
        {
            _discount1 = value;
            OnPropertyChanged(nameof(Discount1));
            Notify();
        }
    }

    public decimal Discount2
    {
        get => _discount2;
        set
        {
            _discount2 = value;
            OnPropertyChanged(nameof(Discount2));
            Notify();
        }
    }

    public decimal Discount3
    {
        get => _discount3;
        set
        {
            _discount3 = value;
            OnPropertyChanged(nameof(Discount3));
            Notify();
        }
    }

    public decimal Discount4
    {
        get => _discount4;
        set
        {
            _discount4 = value;
            OnPropertyChanged(nameof(Discount4));
            Notify();
        }
    }

    /// <summary>
    /// This lump discount is passed to every calculation below. SalesSchemeApplicationService
    /// resolves it from Discount3, the scheme mode and SchemeDiscountAmount, so those calculations
    /// never use Discount3 directly.
    /// </summary>
    private decimal EffectiveLumpDiscount => SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
        Discount3,
        SchemeApplicationMode,
        SchemeDiscountAmount);

    /// <summary>
    /// These computed members hold no state and rebuild from the same six inputs on each read, so
    /// they depend on Notify to refresh bound columns.
    /// </summary>
    public decimal TaxableAmount => TransactionDiscountService.CalculateTaxableAmount(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    public decimal Discount => TransactionDiscountService.CalculateDiscountAmount(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    public decimal EPR => TransactionDiscountService.CalculateEpr(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    public decimal RateAfterDiscRs => TransactionDiscountService.CalculateRateAfterDiscRs(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);
    public decimal RateAfterDisc1 => TransactionDiscountService.CalculateRateAfterDisc1(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    public decimal RateAfterDisc2 => TransactionDiscountService.CalculateRateAfterDisc2(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    public decimal RateAfterDisc4 => TransactionDiscountService.CalculateRateAfterDisc4(
        Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

    /// <summary>NPR defaults to EPR when not set.</summary>
    public decimal NPR => NetPurchaseRate > 0 ? NetPurchaseRate : EPR;

    public decimal SaleRate1
    {
        get => _saleRate1;
        set
        {
            _saleRate1 = value;
            OnPropertyChanged(nameof(SaleRate1));
            OnPropertyChanged(nameof(MarginPercent));
        }
    }

    /// <summary>
    /// Net is the same value as Amount.
    /// </summary>
    public decimal Net => Amount;

    /// <summary>
    /// Queries the product on every read and is empty when either the product or its HSN is
    /// missing.
    /// </summary>
    public string HSNCode => LookupProduct(_productId)?.HSN?.Code ?? string.Empty;

    /// <summary>
    /// Setting SchemeQty or SchemeFreeQty directly does not update the given-scheme pair; only the
    /// GivenSchemeEditText setter writes both pairs together.
    /// </summary>
    public decimal SchemeQty
    {
        get => _schemeQty;
        set
        {
            _schemeQty = value;
            OnPropertyChanged(nameof(SchemeQty));
        }
    }

    public decimal SchemeFreeQty
    {
        get => _schemeFreeQty;
        set
        {
            _schemeFreeQty = value;
            OnPropertyChanged(nameof(SchemeFreeQty));
        }
    }

    /// <summary>Sale qty component of the given scheme.</summary>
    public decimal GivenSchemeSaleQty
    {
        get => _givenSchemeSaleQty;
        set
        {
            _givenSchemeSaleQty = value;
            OnPropertyChanged(nameof(GivenSchemeSaleQty));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    /// <summary>Free qty component of the given scheme.</summary>
    public decimal GivenSchemeFreeQty
    {
        get => _givenSchemeFreeQty;
        set
        {
            _givenSchemeFreeQty = value;
            OnPropertyChanged(nameof(GivenSchemeFreeQty));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    public SchemeApplicationMode SchemeApplicationMode
    {
        get => _schemeApplicationMode;
        set
        {
            _schemeApplicationMode = value;
            OnPropertyChanged(nameof(SchemeApplicationMode));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
            Notify();
        }
    }

    /// <summary>
    /// Does not call Notify, because no computed amount reads the claim flag.
    /// </summary>
    public bool IsSchemeClaim
    {
        get => _isSchemeClaim;
        set
        {
            _isSchemeClaim = value;
            OnPropertyChanged(nameof(IsSchemeClaim));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    public decimal SchemeDiscountAmount
    {
        get => _schemeDiscountAmount;
        set
        {
            _schemeDiscountAmount = value;
            OnPropertyChanged(nameof(SchemeDiscountAmount));
            Notify();
        }
    }

    public decimal ClaimFreeQty
    {
        get => _claimFreeQty;
        set
        {
            _claimFreeQty = value;
            OnPropertyChanged(nameof(ClaimFreeQty));
            OnPropertyChanged(nameof(ClaimFreeQtyDisplay));
            OnPropertyChanged(nameof(IsSchemeClaim));
            OnPropertyChanged(nameof(IsSchemeClaimDisplay));
        }
    }

    public decimal SchemeDespatchFreeQty
    {
        get => _schemeDespatchFreeQty;
        set
        {
            _schemeDespatchFreeQty = value;
            OnPropertyChanged(nameof(SchemeDespatchFreeQty));
        }
    }
    public string ClaimFreeQtyDisplay =>
        ClaimFreeQty > 0 ? QtyDecimalPolicy.Format(ClaimFreeQty) : string.Empty;

    /// <summary>
    /// The getter formats FreeQty according to SchemeApplicationMode. The setter passes this line,
    /// as an ISalesSchemeLineTarget, together with the raw text to the service, which decides which
    /// properties the text updates.
    /// </summary>
    public string FreeQtyDisplay
    {
        get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
        set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
    }

    /// <summary>Grid scheme column.</summary>
    public string GivenSchemeDisplay =>
        SalesSchemeApplicationService.FormatGivenSchemeDisplay(
            SchemeApplicationMode,
            GivenSchemeSaleQty,
            GivenSchemeFreeQty,
            IsSchemeClaim);

    /// <summary>
    /// Reads as empty when neither given quantity is positive; otherwise it shows the pair
    /// formatted by FormatScheme.
    /// </summary>
    public string GivenSchemeEditText
    {
        get
        {
            // The negated comparisons treat zero and negative quantities alike as "not set".
            if (!(GivenSchemeSaleQty > 0) && !(GivenSchemeFreeQty > 0))
                return string.Empty;
            return TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty);
        }
        set
        {
            // Blank input clears only the given pair and leaves SchemeQty and SchemeFreeQty as
            // they were.
            if (string.IsNullOrWhiteSpace(value))
            {
                GivenSchemeSaleQty = 0m;
                GivenSchemeFreeQty = 0m;
                return;
            }

            // Text that fails to parse is dropped without an error, so the previous scheme stays.
            if (!SalesSchemeApplicationService.TryParseSchemeInput(value, out var sale, out var free))
                return;

            var (normSale, normFree) = SalesSchemeApplicationService.NormalizeScheme(sale, free);
            GivenSchemeSaleQty = normSale;
            GivenSchemeFreeQty = normFree;
            // Keep split mirror fields in sync for save path.
            SchemeQty = normSale;
            SchemeFreeQty = normFree;
        }
    }

    /// <summary>
    /// The getter shows "Y" or empty. The setter accepts Y, Yes or true in any case, or exactly
    /// "1"; anything else, including blank, sets the flag false.
    /// </summary>
    public string IsSchemeClaimDisplay
    {
        get => IsSchemeClaim ? "Y" : string.Empty;
        set
        {
            var text = (value ?? string.Empty).Trim();
            IsSchemeClaim = text.Equals("Y", StringComparison.OrdinalIgnoreCase)
                || text.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                || text == "1"
                || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Changes no values; it raises events for every scheme-related column, both free quantity
    /// columns, Discount3, Discount4 and, through Notify, every computed amount.
    /// </summary>
    public void NotifySchemePropertiesChanged()
    {
        OnPropertyChanged(nameof(GivenSchemeDisplay));
        OnPropertyChanged(nameof(GivenSchemeEditText));
        OnPropertyChanged(nameof(SchemeApplicationMode));
        OnPropertyChanged(nameof(IsSchemeClaim));
        OnPropertyChanged(nameof(IsSchemeClaimDisplay));
        OnPropertyChanged(nameof(ClaimFreeQty));
        OnPropertyChanged(nameof(ClaimFreeQtyDisplay));
        OnPropertyChanged(nameof(SchemeDespatchFreeQty));
        OnPropertyChanged(nameof(SchemeDiscountAmount));
        OnPropertyChanged(nameof(FreeQty));
        OnPropertyChanged(nameof(FreeQtyDisplay));
        OnPropertyChanged(nameof(Discount3));
        OnPropertyChanged(nameof(Discount4));
        Notify();
    }

    /// <summary>
    /// Has no setter and is filled only by the item constructor, so new lines report 0.
    /// </summary>
    public decimal Ptr => _ptr;

    public string LineRemark
    {
        get => _lineRemark;
        set
        {
            _lineRemark = value;
            OnPropertyChanged(nameof(LineRemark));
        }
    }

    public decimal GSTRate
    {
        get => _gstRate;
        set
        {
            _gstRate = value;
            OnPropertyChanged(nameof(GSTRate));
            Notify();
        }
    }

    /// <summary>
    /// GST on the taxable amount is rounded to two places with Math.Round's default to-even
    /// midpoint rule. For example, 123.45 at 5% is 6.1725, which rounds to 6.17.
    /// </summary>
    public decimal GSTAmount => Math.Round(TaxableAmount * GSTRate / 100, 2);

    /// <summary>Amount = Taxable Amount + GST Amount (scheme free qty adds no value).</summary>
    public decimal Amount => TaxableAmount + GSTAmount;

    /// <summary>
    /// Mrp feeds no computed amount, so only its own event is raised.
    /// </summary>
    public decimal Mrp
    {
        get => _mrp;
        set
        {
            _mrp = value;
            OnPropertyChanged(nameof(Mrp));
        }
    }

    /// <summary>
    /// Also raises MarginPercent, which is worked out from EPR and this rate.
    /// </summary>
    public decimal NetPurchaseRate
    {
        get => _netPurchaseRate;
        set
        {
            _netPurchaseRate = value;
            OnPropertyChanged(nameof(NetPurchaseRate));
            OnPropertyChanged(nameof(MarginPercent));
        }
    }

    public decimal MarginPercent => TransactionDiscountService.CalculateMarginPercent(EPR, NetPurchaseRate);

    /// <summary>
    /// Republishes every computed money column and margin at once, and is called from each setter
    /// whose value feeds them.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(TaxableAmount));
        OnPropertyChanged(nameof(Discount));
        OnPropertyChanged(nameof(EPR));
        OnPropertyChanged(nameof(RateAfterDiscRs));
        OnPropertyChanged(nameof(RateAfterDisc1));
        OnPropertyChanged(nameof(RateAfterDisc2));
        OnPropertyChanged(nameof(RateAfterDisc4));
        OnPropertyChanged(nameof(NPR));
        OnPropertyChanged(nameof(Net));
        OnPropertyChanged(nameof(GSTAmount)); OnPropertyChanged(nameof(Amount));OnPropertyChanged(nameof(MarginPercent));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
