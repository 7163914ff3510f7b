/*
 * Holds one editable sales invoice line for data binding: product, batch and expiry, quantities,
 * rates, four discounts, scheme fields and links back to a source challan or document. It raises
 * PropertyChanged for each input and for the figures derived from it. Product details come from
 * the master context through LookupProduct whenever the product changes, and are cached in a
 * snapshot that feeds unit options, pack, HSN code, the no-discount flag and the secondary
 * conversion. Taxable amount, discount, GST, net and margin are not stored; static services
 * compute them on each read, using the tax-inclusive or tax-exclusive path according to
 * RatesIncludeTax, and Notify re-announces them after any change that affects them. Changing the
 * unit conversion factor can rescale the per-unit rates. AcceptSystemRate and AcceptSystemDiscount
 * record baselines so that later edits can be flagged as manual.
 */
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public class SalesInvoiceItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
{
    /// <summary>
    /// Optional; when it is null and no manager is passed to a lookup, LookupProduct returns null,
    /// so the line behaves as if the product were unknown.
    /// </summary>
    private readonly Services.Interfaces.IDatabaseManager? _databaseManager;
    private int _serialNo;
    private int _productId;
    private string _batchNo;
    private DateTime? _expiryDate;
    private decimal _qty;
    private decimal _freeQty;
    private decimal _rate;
    private decimal _discount1;
    private decimal _discount2;
    private decimal _discount3;
    private decimal _discount4;
    private decimal _gstRate;
    private decimal _mrp;
    private decimal _netPurchaseRate;
    private decimal _saleRate1;
    private string _pack = "";
    private bool _noDiscount;
    private decimal _schemeQty;
    private decimal _schemeFreeQty;
    private SchemeApplicationMode _schemeApplicationMode;
    private bool _isSchemeClaim;
    private decimal _schemeDiscountAmount;
    private decimal _givenSchemeSaleQty;
    private decimal _givenSchemeFreeQty;
    private decimal _claimFreeQty;
    private decimal _schemeDespatchFreeQty;
    /// <summary>
    /// Master product row from the last lookup, or the product passed in. Unit names, HSN code and
    /// the fallback product name are read from it.
    /// </summary>
    private Product? _productSnapshot;
    private string _lineRemark;
    private decimal _ptr;
    private bool _isReturnLine;
    private int? _sourceItemId;
    private int? _sourceDocumentId;
    private string _sourceChallanNo;
    private DateTime? _sourceChallanDate;
    /// <summary>
    /// Factor from the line's selected unit to the primary unit. It starts at 1, which is the
    /// primary unit.
    /// </summary>
    private decimal _conversionFactor = 1m;
    /// <summary>
    /// Until a product is loaded, the only option is a primary unit with factor 1.
    /// </summary>
    private IReadOnlyList<Services.ProductUnitOption> _unitOptions =
        new[] { new Services.ProductUnitOption(ProductUnitLevel.Primary, "Unit", 1m) };
    private decimal _secondaryConversion = 1m;
    private bool _ratesIncludeTax;
    /// <summary>
    /// Overrides the snapshot's item name when it is not blank; ApplyPartyOrderLine sets it from
    /// the order line.
    /// </summary>
    private string _displayProductName = "";

    /// <summary>
    /// Baseline rate for HasManualRateChange. It counts only once _systemRateSet is true.
    /// </summary>
    private decimal _systemRate;
    private bool _systemRateSet;

    /// <summary>
    /// Creates a blank line. The batch, remark and challan-number strings stay null, and no system
    /// baselines are set, so both HasManual flags are false until the Accept methods are called.
    /// </summary>
    public SalesInvoiceItemViewModel(Services.Interfaces.IDatabaseManager? databaseManager = null, bool ratesIncludeTax = false)
    {
        _databaseManager = databaseManager;
        _ratesIncludeTax = ratesIncludeTax;
    }

    /// <summary>
    /// Baseline discounts for HasManualDiscountChange, valid only once _systemDiscountSet is true.
    /// </summary>
    private decimal _systemDisc1;
    private decimal _systemDisc2;
    private bool _systemDiscountSet;

    /// <summary>
    /// Loads a saved line. Fields are written directly, so no change events fire during
    /// construction.
    /// </summary>
    public SalesInvoiceItemViewModel(SalesInvoiceItem item, Services.Interfaces.IDatabaseManager? databaseManager = null, bool ratesIncludeTax = false)
    {
        _databaseManager = databaseManager;
        _ratesIncludeTax = ratesIncludeTax;
        _productId = item.ProductId;
        _batchNo = item.BatchNo;
        _expiryDate = item.ExpiryDate;
        _qty = item.Qty;
        _freeQty = item.FreeQty;
        _rate = item.Rate;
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
        // The given scheme starts equal to the stored scheme, because the saved item has only one
        // pair of scheme quantities.
        _givenSchemeSaleQty = item.SchemeQty;
        _givenSchemeFreeQty = item.SchemeFreeQty;
        _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
        _isSchemeClaim = item.IsSchemeClaim;
        _schemeDiscountAmount = item.SchemeDiscountAmount;
        _claimFreeQty = item.ClaimFreeQty;
        _schemeDespatchFreeQty = item.SchemeDespatchFreeQty;
        _lineRemark = item.LineRemark;
        _ptr = item.Ptr;
        _isReturnLine = item.IsReturnLine;
        _sourceItemId = item.SourceItemId;
        _sourceDocumentId = item.SourceDocumentId;
        _sourceChallanNo = item.SourceChallanNo;
        _sourceChallanDate = item.SourceChallanDate;
        // The stored factor is normalized before any comparison or conversion uses it.
        _conversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor);
        var product = LookupProduct(_productId);
        _productSnapshot = product;
        _displayProductName = product?.ItemName ?? string.Empty;
        _pack = product?.Pack ?? "";
        _unitOptions = ProductUnitConversionService.GetOptions(product);
        _secondaryConversion = product?.SecondaryConversion ?? 1m;
        _noDiscount = product?.NoDiscount ?? false;

        // A product flagged NoDiscount discards any discounts stored on the saved line.
        if (_noDiscount)
        {
            _discount1 = 0;
            _discount2 = 0;
            _discount3 = 0;
            _discount4 = 0;
        }

        // Re-syncs from the master only when the saved unit already is the product's retail
        // default. A line saved in another unit keeps its factor. The sync queries the product a
        // second time and replaces the MRP with the master MRP.
        if (_ratesIncludeTax && product != null
            && ProductUnitConversionService.FactorsEqual(
                ProductUnitConversionService.GetRetailDefaultOption(product).ToPrimaryFactor,
                _conversionFactor))
            SyncRetailConversionFromMaster();

        // The baselines are taken last, so they reflect the loaded values after zeroing and sync,
        // and reloading by itself never counts as a manual edit.
        AcceptSystemRate();
        AcceptSystemDiscount();
    }

    /// <summary>
    /// Does nothing unless rates include tax, the product id is positive and the product is found
    /// in the master.
    /// </summary>
    public void SyncRetailConversionFromMaster(bool adjustRates = true)
    {
        if (!_ratesIncludeTax || _productId <= 0)
            return;
        var product = LookupProduct(_productId);
        if (product == null)
            return;
        SyncRetailConversionFromProduct(product, adjustRates);
    }

    /// <summary>
    /// Resets the line to the product's retail default unit, forcing the change even when the
    /// factor is unchanged. It does not update the display name or the no-discount flag.
    /// </summary>
    public void SyncRetailConversionFromProduct(Product product, bool adjustRates = true)
    {
        if (!_ratesIncludeTax || product == null || product.Id <= 0)
            return;

        _productId = product.Id;
        _productSnapshot = product;
        // A non-positive secondary conversion falls back to 1 so that the retail split has a valid
        // divisor.
        _secondaryConversion = product.SecondaryConversion > 0 ? product.SecondaryConversion : 1m;
        _unitOptions = ProductUnitConversionService.GetOptions(product);
        var retail = ProductUnitConversionService.GetRetailDefaultOption(product);
        var defaultFactor = retail.ToPrimaryFactor;
        SetConversionFactor(defaultFactor, adjustRates, force: true);

        // MRP is taken from the master after the factor change, because SetConversionFactor leaves
        // the MRP alone when rates include tax.
        _mrp = product.Mrp;
        OnPropertyChanged(nameof(Mrp));
        OnPropertyChanged(nameof(UnitOptions));
        OnPropertyChanged(nameof(UnitName));
        NotifyRetailUnitQuantities();
    }

    /// <summary>
    /// Fills the line from a party's sales history. Last-used values win, then party or product
    /// defaults, and otherwise the current value stays.
    /// </summary>
    public void ApplyPartyOrderLine(
        Services.Interfaces.PartySalesProductSummaryLine line,
        decimal partyDisc1,
        decimal partyDisc2)
    {
        // Goes through the ProductId setter, which looks up the product and refreshes the snapshot
        // read just below.
        ProductId = line.ProductId;
        // Set after the setter, which had replaced the name with the master name; ProductName is
        // re-announced at the end for this reason.
        _displayProductName = line.ProductName;
        Pack = line.Pack;
        _noDiscount = _productSnapshot?.NoDiscount ?? false;

        if (_noDiscount)
        {
            Discount1 = 0;
            Discount2 = 0;
            Discount3 = 0;
            Discount4 = 0;
        }
        else
        {
            // For example, LastDisc1 = 0 and partyDisc1 = 5 give Discount1 = 5. Discount3 and
            // Discount4 are not touched in this branch.
            Discount1 = line.LastDisc1 > 0 ? line.LastDisc1 : partyDisc1;
            Discount2 = line.LastDisc2 > 0 ? line.LastDisc2 : partyDisc2;
        }

        // For example, LastRate = 0 and ProductSaleRate = 80 give Rate = 80. If both are 0, the
        // current Rate stays.
        Rate = line.LastRate > 0 ? line.LastRate
            : line.ProductSaleRate > 0 ? line.ProductSaleRate
            : Rate;
        // If LastMrp is 0, the product sale rate is used as the MRP, not any master MRP.
        Mrp = line.LastMrp > 0 ? line.LastMrp
            : line.ProductSaleRate > 0 ? line.ProductSaleRate
            : Mrp;
        GSTRate = line.ProductGstRate;

        // Zero quantities from the history leave the current quantities in place.
        if (line.LastQty > 0)
            Qty = line.LastQty;
        if (line.LastFreeQty > 0)
            FreeQty = line.LastFreeQty;

        OnPropertyChanged(nameof(ProductName));
    }

    /// <summary>
    /// Looks up the product with the given manager, not the one held by this line.
    /// </summary>
    public void SetProductId(int productId, Services.Interfaces.IDatabaseManager databaseManager)
    {
        var product = LookupProduct(productId, databaseManager);
        // Unknown product: the id is kept but the product data is cleared. The conversion factor
        // and the no-discount flag keep their previous values.
        if (product == null)
        {
            _productId = productId;
            _productSnapshot = null;
            _displayProductName = string.Empty;
            _unitOptions = ProductUnitConversionService.GetOptions(null);
            _secondaryConversion = 1m;
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(UnitOptions));
            OnPropertyChanged(nameof(UnitName));
            return;
        }

        // SetProduct looks the product up again with the line's own manager. When that manager is
        // null, it uses the row found here.
        SetProduct(product);
    }

    /// <summary>
    /// Takes a product and re-reads its master row. It picks the default unit (the retail default
    /// when rates include tax, otherwise the first option) and rebases the prices from the master
    /// onto that unit. Throws ArgumentNullException on null.
    /// </summary>
    public void SetProduct(Product product)
    {
        _productSnapshot = product ?? throw new ArgumentNullException(nameof(product));
        _productId = product.Id;
        _displayProductName = product.ItemName;
        // Prefer fresh master row when available (e.g. link local ProductId to master).
        var master = LookupProduct(product.Id) ?? product;
        _productSnapshot = master;
        _unitOptions = ProductUnitConversionService.GetOptions(master);
        _secondaryConversion = master.SecondaryConversion > 0 ? master.SecondaryConversion : 1m;
        var defaultOption = _ratesIncludeTax
            ? ProductUnitConversionService.GetRetailDefaultOption(master)
            : _unitOptions[0];
        // Forced so that events fire even for the same factor. Rates are not rescaled here,
        // because they are re-derived from the master just below.
        SetConversionFactor(defaultOption.ToPrimaryFactor, adjustRates: false, force: true);
        // The master rates are per primary unit, so they are converted from factor 1 to the
        // selected unit.
        NetPurchaseRate = ProductUnitConversionService.ConvertRate(
            master.NetPurchaseRate,
            1m,
            _conversionFactor);
        Mrp = _ratesIncludeTax
                  ? master.Mrp
                  : ProductUnitConversionService.ConvertRate(master.Mrp, 1m, _conversionFactor);
        _noDiscount = master.NoDiscount;

        // The setters are bypassed, so each discount is announced explicitly.
        if (_noDiscount)
        {
            _discount1 = 0;
            _discount2 = 0;
            _discount3 = 0;
            _discount4 = 0;
            OnPropertyChanged(nameof(Discount1));
            OnPropertyChanged(nameof(Discount2));
            OnPropertyChanged(nameof(Discount3));
            OnPropertyChanged(nameof(Discount4));
        }

        // The retail rate is SaleRate1, or the MRP when SaleRate1 is 0. For example, SaleRate1 0
        // and Mrp 50 give 50, converted to the unit. If both are 0, the current Rate is kept.
        if (_ratesIncludeTax)
        {
            var retail = master.SaleRate1 > 0 ? master.SaleRate1 : master.Mrp;
            if (retail > 0)
                Rate = ProductUnitConversionService.ConvertRate(retail, 1m, _conversionFactor);
        }

        // A null master pack becomes an empty string.
        Pack = master.Pack ?? "";
        OnPropertyChanged(nameof(ProductId));
        OnPropertyChanged(nameof(ProductName));
        OnPropertyChanged(nameof(UnitOptions));
        OnPropertyChanged(nameof(UnitName));
        NotifyRetailUnitQuantities();
    }

    /// <summary>
    /// Opens a new master context for each call and disposes it before returning. Returns null for
    /// id 0 or when no manager is available; negative ids are still queried.
    /// </summary>
    private Product? LookupProduct(int productId, Services.Interfaces.IDatabaseManager? databaseManager = null)
    {
        var dm = databaseManager ?? _databaseManager;
        if (dm == null || productId == 0) return null;
        using var ctx = dm.GetMasterContext();
        // The entity is returned untracked, with HSN loaded eagerly so that HSNCode still works
        // after the context is disposed.
        return ctx.Products.AsNoTracking().Include(p => p.HSN).FirstOrDefault(p => p.Id == productId);
    }

    public int SerialNo { get => _serialNo; set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); } }

    public int ProductId
    {
        get => _productId;
        // Every assignment queries the database, even when the value is the same.
        set
        {
            _productId = value;
            var product = LookupProduct(value);
            _productSnapshot = product;
            _displayProductName = product?.ItemName ?? string.Empty;
            _unitOptions = ProductUnitConversionService.GetOptions(product);
            _secondaryConversion = product?.SecondaryConversion ?? 1m;
            _noDiscount = product?.NoDiscount ?? false;
            if (_noDiscount)
            {
                _discount1 = 0;
                _discount2 = 0;
                _discount3 = 0;
                _discount4 = 0;
            }
            // When rates include tax, the unit is forced to the retail default. Otherwise the
            // current factor is kept if some option matches it, and reset to 1 without rescaling
            // if none does.
            if (_ratesIncludeTax && product != null)
                SetConversionFactor(ProductUnitConversionService.GetRetailDefaultOption(product).ToPrimaryFactor, adjustRates: false, force: true);
            else if (!_unitOptions.Any(option =>
                         ProductUnitConversionService.FactorsEqual(option.ToPrimaryFactor, _conversionFactor)))
                SetConversionFactor(1m, adjustRates: false);
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(UnitOptions));
            OnPropertyChanged(nameof(UnitName));
            NotifyRetailUnitQuantities();
        }
    }

    /// <summary>
    /// Falls back to the snapshot name and then to an empty string when no display name is set.
    /// </summary>
    public string ProductName => string.IsNullOrWhiteSpace(_displayProductName)
        ? (_productSnapshot?.ItemName ?? "")
        : _displayProductName;

    /// <summary>Product from last SetProduct / ProductId lookup (line unit factor).</summary>
    public Product? ProductSnapshot => _productSnapshot;

    public string Pack { get => _pack; set { _pack = value; OnPropertyChanged(nameof(Pack)); } }
    public string BatchNo { get => _batchNo; set { _batchNo = value; OnPropertyChanged(nameof(BatchNo)); } }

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

    /// <summary>MM/YYYY text used by batch tables and editors.</summary>
    public string ExpiryText
    {
        get => ExpiryDateService.ToDisplayString(_expiryDate);
        // Blank text clears the expiry. Text that does not parse throws FormatException and leaves
        // the stored date unchanged.
        set
        {
            var text = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(text))
            {
                _expiryDate = null;
            }
            else if (ExpiryDateService.TryParse(text, out var expiry, out _))
            {
                _expiryDate = expiry;
            }
            else
            {
                throw new FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
            }

            OnPropertyChanged(nameof(ExpiryDate));
            OnPropertyChanged(nameof(ExpiryText));
        }
    }

    public decimal Qty
    {
        get => _qty;
        // Also refreshes the primary-unit quantity and the retail split, since both are derived
        // from Qty.
        set
        {
            _qty = value;
            OnPropertyChanged(nameof(Qty));
            OnPropertyChanged(nameof(PrimaryStockQty));
            NotifyRetailUnitQuantities();
            Notify();
        }
    }

    public IReadOnlyList<Services.ProductUnitOption> UnitOptions => _unitOptions;

    public decimal ConversionFactor
    {
        get => _conversionFactor;
        set => SetConversionFactor(value, adjustRates: true);
    }

    public string UnitName => ProductUnitConversionService.ResolveOption(_productSnapshot, _conversionFactor).Name;

    /// <summary>
    /// Qty is in the selected unit; this converts it to primary units with the current factor.
    /// </summary>
    public decimal PrimaryStockQty => ProductUnitConversionService.ToPrimary(Qty, _conversionFactor);

    /// <summary>
    /// Recomputed on every read. PrimaryUnitQty and SecondaryUnitQty each perform their own split.
    /// </summary>
    private RetailUnitStockBreakdown RetailUnitQuantities =>
        RetailUnitStockCalculator.Split(PrimaryStockQty, _secondaryConversion);

    public decimal PrimaryUnitQty => RetailUnitQuantities.PrimaryQty;

    public decimal SecondaryUnitQty => RetailUnitQuantities.SecondaryQty;

    public decimal FreeQty
    {
        get => _freeQty;
        set
        {
            _freeQty = value;
            OnPropertyChanged(nameof(FreeQty));
            OnPropertyChanged(nameof(FreeQtyDisplay));
            Notify();
        }
    }

    public decimal Rate
    {
        get => _rate;
        // When rates include tax, Rate and SaleRate1 mirror each other. Writing the field directly
        // avoids re-entering the SaleRate1 setter, and the inequality check skips a redundant
        // event.
        set
        {
            _rate = value;
            OnPropertyChanged(nameof(Rate));
            if (_ratesIncludeTax && _saleRate1 != value)
            {
                _saleRate1 = value;
                OnPropertyChanged(nameof(SaleRate1));
            }
            Notify();
        }
    }

    public bool NoDiscount => _noDiscount;

    public decimal Discount1
    {
        get => _discount1;
        set
        {
            // A NoDiscount product forces 0 whatever is typed, and the change is still announced.
            _discount1 = _noDiscount ? 0 : value;
            OnPropertyChanged(nameof(Discount1));
            Notify();
        }
    }

    public decimal Discount2
    {
        get => _discount2;
        set
        {
            _discount2 = _noDiscount ? 0 : value;
            OnPropertyChanged(nameof(Discount2));
            Notify();
        }
    }

    public decimal Discount3
    {
        get => _discount3;
        set
        {
            _discount3 = _noDiscount ? 0 : value;
            OnPropertyChanged(nameof(Discount3));
            Notify();
        }
    }

    public decimal Discount4
    {
        get => _discount4;
        set
        {
            _discount4 = _noDiscount ? 0 : value;
            OnPropertyChanged(nameof(Discount4));
            Notify();
        }
    }

    /// <summary>
    /// Discount3 is the lump-sum input; the service resolves it against the scheme mode and the
    /// scheme discount amount.
    /// </summary>
    private decimal EffectiveLumpDiscount =>
        SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
            Discount3, SchemeApplicationMode, SchemeDiscountAmount);

    /// <summary>
    /// Recomputed on each read. Note the argument order: lump, Disc1, Disc2, GST rate, then Disc4.
    /// </summary>
    private TaxInclusiveLineAmounts InclusiveAmounts =>
        TaxInclusivePricingService.Calculate(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            GSTRate,
            Discount4);

    public bool RatesIncludeTax
    {
        get => _ratesIncludeTax;
        // Switches the amount formulas only. Rate, SaleRate1 and the unit factor are left as they
        // are.
        set
        {
            _ratesIncludeTax = value;
            OnPropertyChanged(nameof(RatesIncludeTax));
            Notify();
        }
    }

    public decimal TaxableAmount => RatesIncludeTax
        ? InclusiveAmounts.TaxableAmount
        : TransactionDiscountService.CalculateTaxableAmount(
            Qty, Rate,
            EffectiveLumpDiscount,
            Discount1, Discount2, Discount4);

    public decimal Discount => RatesIncludeTax
        ? InclusiveAmounts.TaxableDiscount
        : TransactionDiscountService.CalculateDiscountAmount(
            Qty, Rate,
            EffectiveLumpDiscount,
            Discount1, Discount2, Discount4);

    /// <summary>
    /// These per-unit figures always use the tax-exclusive service, whatever RatesIncludeTax is set
    /// to.
    /// </summary>
    public decimal EPR => TransactionDiscountService.CalculateEpr(
        Qty, Rate,
        EffectiveLumpDiscount,
        Discount1, Discount2, Discount4);

    public decimal RateAfterDiscRs => TransactionDiscountService.CalculateRateAfterDiscRs(
        Qty, Rate,
        EffectiveLumpDiscount,
        Discount1, Discount2, Discount4);

    public decimal RateAfterDisc1 => TransactionDiscountService.CalculateRateAfterDisc1(
        Qty, Rate,
        EffectiveLumpDiscount,
        Discount1, Discount2, Discount4);

    public decimal RateAfterDisc2 => TransactionDiscountService.CalculateRateAfterDisc2(
        Qty, Rate,
        EffectiveLumpDiscount,
        Discount1, Discount2, Discount4);

    public decimal RateAfterDisc4 => TransactionDiscountService.CalculateRateAfterDisc4(
        Qty, Rate,
        EffectiveLumpDiscount,
        Discount1, Discount2, Discount4);

    /// <summary>
    /// For example, NetPurchaseRate 0 and EPR 42 give NPR = 42.
    /// </summary>
    public decimal NPR => NetPurchaseRate > 0 ? NetPurchaseRate : EPR;

    public decimal SaleRate1
    {
        get => _saleRate1;
        set
        {
            _saleRate1 = value;
            OnPropertyChanged(nameof(SaleRate1));
            // Mirror of the Rate setter when rates include tax. Otherwise only the margin is
            // re-announced.
            if (_ratesIncludeTax && _rate != value)
            {
                _rate = value;
                OnPropertyChanged(nameof(Rate));
                Notify();
            }
            else
                OnPropertyChanged(nameof(MarginPercent));
        }
    }

    public decimal Net => Amount;

    /// <summary>
    /// Available only when the snapshot came from LookupProduct or another source that loaded HSN.
    /// </summary>
    public string HSNCode => _productSnapshot?.HSN?.Code ?? string.Empty;

    public decimal SchemeQty
    {
        get => _schemeQty;
        // The scheme quantities do not affect amounts, so the setters do not call Notify.
        set { _schemeQty = value; OnPropertyChanged(nameof(SchemeQty)); }
    }

    public decimal SchemeFreeQty
    {
        get => _schemeFreeQty;
        set { _schemeFreeQty = value; OnPropertyChanged(nameof(SchemeFreeQty)); }
    }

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
        // Feeds EffectiveLumpDiscount, so the amounts are refreshed.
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
        // IsSchemeClaim is re-announced here although this setter does not change it.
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

    public string FreeQtyDisplay
    {
        get => SalesSchemeApplicationService.FormatFreeColumnDisplay(
            SchemeApplicationMode,
            FreeQty);
        // Parsing is delegated to the service, which receives this line as the scheme target.
        set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
    }

    public string GivenSchemeDisplay => SalesSchemeApplicationService.FormatGivenSchemeDisplay(
        SchemeApplicationMode,
        GivenSchemeSaleQty,
        GivenSchemeFreeQty,
        IsSchemeClaim);

    public string GivenSchemeEditText
    {
        get =>
            GivenSchemeSaleQty > 0 || GivenSchemeFreeQty > 0
                ? TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty)
                : string.Empty;
        // Blank input clears only the given scheme and leaves SchemeQty and SchemeFreeQty as they
        // were. Input that does not parse is ignored silently.
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                GivenSchemeSaleQty = 0;
                GivenSchemeFreeQty = 0;
                return;
            }

            if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var sale, out var free))
            {
                // After normalization, the same pair is written to both the given and the stored
                // scheme fields.
                var normalized = SalesSchemeApplicationService.NormalizeScheme(sale, free);
                GivenSchemeSaleQty = normalized.Sale;
                GivenSchemeFreeQty = normalized.Free;
                SchemeQty = normalized.Sale;
                SchemeFreeQty = normalized.Free;
            }
        }
    }

    public string IsSchemeClaimDisplay
    {
        get => IsSchemeClaim ? "Y" : string.Empty;
        // For example, " yes " trims to "yes" and matches "Yes" ignoring case, which gives true.
        // "N", null or an empty string gives false.
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            IsSchemeClaim = normalized.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                             normalized.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                             normalized == "1" ||
                             normalized.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Refreshes every scheme-related binding, plus FreeQty, Discount3, Discount4 and the derived
    /// amounts. It is meant for use after scheme fields were changed together, including through
    /// direct field writes.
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

    public decimal Ptr => _ptr;

    /// <summary>
    /// Updates the PTR without recomputing any amounts.
    /// </summary>
    public void SetStandardPtr(decimal value)
    {
        _ptr = value;
        OnPropertyChanged(nameof(Ptr));
    }

    /// <summary>Stores current Rate as the system-computed rate.</summary>
    public void AcceptSystemRate()
    {
        // SetConversionFactor rescales this baseline with the rate, so changing the unit alone
        // does not look like a manual edit.
        _systemRate = _rate;
        _systemRateSet = true;
    }

    /// <summary>Stores current Disc1/Disc2 as the system-computed discounts.</summary>
    public void AcceptSystemDiscount()
    {
        // Only Disc1 and Disc2 are recorded; Disc3 and Disc4 are never compared.
        _systemDisc1 = _discount1;
        _systemDisc2 = _discount2;
        _systemDiscountSet = true;
    }

    /// <summary>True when the user has manually typed a discount different from what the system loaded.</summary>
    public bool HasManualDiscountChange => _systemDiscountSet
        && (decimal.Round(_discount1, 2) != decimal.Round(_systemDisc1, 2)
         || decimal.Round(_discount2, 2) != decimal.Round(_systemDisc2, 2));
    /// <summary>True when the user has manually edited the rate in this session.</summary>
    public bool HasManualRateChange => _rate > 0 && _systemRateSet
        && DecimalPrecision.Rate(_rate) != DecimalPrecision.Rate(_systemRate);

    public string LineRemark { get => _lineRemark; set { _lineRemark = value; OnPropertyChanged(nameof(LineRemark)); } }
    public string SourceChallanDateDisplay =>
        SourceChallanDate.HasValue ? DateEntryService.ToDisplayString(SourceChallanDate) : string.Empty;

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
    /// Exclusive path example: taxable 1000 at GST 12 gives 1000 × 12 / 100 = 120.00. Midpoints
    /// round to even, so 0.125 becomes 0.12.
    /// </summary>
    public decimal GSTAmount => RatesIncludeTax
        ? InclusiveAmounts.GstAmount
        : Math.Round(TaxableAmount * GSTRate / 100, 2);

    /// <summary>
    /// Exclusive path example: 1000 + 120 = 1120.
    /// </summary>
    public decimal Amount => RatesIncludeTax
        ? InclusiveAmounts.InclusiveNetAmount
        : TaxableAmount + GSTAmount;

    public decimal Mrp
    {
        get => _mrp;
        // Does not call Notify, because no amount depends on the MRP.
        set { _mrp = value; OnPropertyChanged(nameof(Mrp)); }
    }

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

    /// <summary>
    /// Resolved on every read. It falls back to the default status when the service provider, the
    /// firm service or the active firm is missing.
    /// </summary>
    private GstStatus ActiveFirmGstStatus =>
        App.Services?.GetService<Services.Interfaces.IFirmContextService>()?.GetActiveFirm()?.GstStatus ?? default;

    /// <summary>
    /// Recomputed on each read of MarginPercent. It calls Amount and GSTAmount, which recompute in
    /// turn.
    /// </summary>
    private SalesProfitAmounts ProfitAmounts =>
        SalesProfitCalculationService.Calculate(
            Qty,
            FreeQty,
            Amount,
            GSTAmount,
            NetPurchaseRate,
            GSTRate,
            ActiveFirmGstStatus,
            RatesIncludeTax);

    public decimal MarginPercent
    {
        get => ProfitAmounts.MarginPercentOnSales;
    }

    /// <summary>
    /// Normalizes the factor and returns early when it is unchanged, unless force is set. With
    /// adjustRates set, the per-unit prices are moved from the old factor to the new one. Qty is
    /// never converted, so PrimaryStockQty changes along with the factor.
    /// </summary>
    private void SetConversionFactor(decimal value, bool adjustRates, bool force = false)
    {
        var normalized = ProductUnitConversionService.NormalizeFactor(value);
        if (!force && ProductUnitConversionService.FactorsEqual(_conversionFactor, normalized))
            return;

        var previous = ProductUnitConversionService.NormalizeFactor(_conversionFactor);
        if (adjustRates)
        {
            // The fields are written directly, so Rate and SaleRate1 are rescaled independently
            // and their setters do not copy one into the other.
            _rate = ProductUnitConversionService.ConvertRate(_rate, previous, normalized);
            if (_systemRateSet)
                _systemRate = ProductUnitConversionService.ConvertRate(_systemRate, previous, normalized);
            // MRP is MRP on the selected packing — do not multiply the carton/strip MRP by factor.
            if (!_ratesIncludeTax)
                _mrp = ProductUnitConversionService.ConvertRate(_mrp, previous, normalized);
            _netPurchaseRate = ProductUnitConversionService.ConvertRate(_netPurchaseRate, previous, normalized);
            _saleRate1 = ProductUnitConversionService.ConvertRate(_saleRate1, previous, normalized);
            _ptr = ProductUnitConversionService.ConvertRate(_ptr, previous, normalized);
            OnPropertyChanged(nameof(Rate));
            OnPropertyChanged(nameof(Mrp));
            OnPropertyChanged(nameof(NetPurchaseRate));
            OnPropertyChanged(nameof(SaleRate1));
            OnPropertyChanged(nameof(Ptr));
        }

        // The new factor is stored only after every conversion has used the previous one.
        _conversionFactor = normalized;
        OnPropertyChanged(nameof(ConversionFactor));
        OnPropertyChanged(nameof(UnitName));
        OnPropertyChanged(nameof(PrimaryStockQty));
        NotifyRetailUnitQuantities();
        Notify();
    }

    /// <summary>
    /// Both values come from PrimaryStockQty, so any change to Qty, the factor or the product must
    /// call this.
    /// </summary>
    private void NotifyRetailUnitQuantities()
    {
        OnPropertyChanged(nameof(PrimaryUnitQty));
        OnPropertyChanged(nameof(SecondaryUnitQty));
    }

    public bool IsReturnLine
    {
        get => _isReturnLine;
        // SourceFlag depends on this flag, so it is refreshed too.
        set { _isReturnLine = value; OnPropertyChanged(nameof(IsReturnLine)); OnPropertyChanged(nameof(SourceFlag)); }
    }

    public int? SourceItemId
    {
        get => _sourceItemId;
        set { _sourceItemId = value; OnPropertyChanged(nameof(SourceItemId)); }
    }
    public int? SourceDocumentId
    {
        get => _sourceDocumentId;
        set { _sourceDocumentId = value; OnPropertyChanged(nameof(SourceDocumentId)); }
    }
    public string SourceChallanNo
    {
        get => _sourceChallanNo;
        set
        {
            _sourceChallanNo = value;
            OnPropertyChanged(nameof(SourceChallanNo));
            OnPropertyChanged(nameof(SourceFlag));
        }
    }

    public string SourceFlag =>
        ChallanStatusDisplayHelper.InvoiceLineSourceFlag(IsReturnLine, SourceChallanNo);

    public DateTime? SourceChallanDate
    {
        get => _sourceChallanDate;
        set { _sourceChallanDate = value; OnPropertyChanged(nameof(SourceChallanDate)); }
    }

    /// <summary>
    /// Re-announces every figure that is computed from the inputs. Setters that change an amount
    /// input must call it after raising their own event.
    /// </summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(TaxableAmount)); OnPropertyChanged(nameof(Discount));
        OnPropertyChanged(nameof(EPR)); OnPropertyChanged(nameof(RateAfterDiscRs));
        OnPropertyChanged(nameof(RateAfterDisc1)); OnPropertyChanged(nameof(RateAfterDisc2)); OnPropertyChanged(nameof(RateAfterDisc4));
        OnPropertyChanged(nameof(NPR));
        OnPropertyChanged(nameof(Net)); OnPropertyChanged(nameof(GSTAmount)); OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(MarginPercent));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises the event synchronously on the calling thread.
    /// </summary>
    protected void OnPropertyChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
