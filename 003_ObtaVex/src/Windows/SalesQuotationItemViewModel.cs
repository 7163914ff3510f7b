/*
 * Wraps one sales quotation line for a data-bound grid. Editable values live in private fields,
 * and setters raise PropertyChanged so bound cells refresh. Money figures (taxable amount,
 * discount, rates after each discount, GST, amount, margin) are never stored: they are recomputed
 * on every read from Qty, Rate, the four discounts and the scheme settings through
 * TransactionDiscountService. Setters that feed these figures call Notify to refresh them all
 * together. Product name, HSN code, pack and the no-discount flag come from the master context
 * through LookupProduct. Scheme text input is handed to SalesSchemeApplicationService, which
 * receives this object as an ISalesSchemeLineTarget.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ObtaVex.Windows;

public class SalesQuotationItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
{
    /// <summary>
    /// Optional. When it is null, every LookupProduct call that is not given a manager returns
    /// null, so ProductName and HSNCode read as empty.
    /// </summary>
    private readonly IDatabaseManager? _databaseManager;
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
    private bool _noDiscount;
    private decimal _schemeQty;
    private decimal _schemeFreeQty;
    private SchemeApplicationMode _schemeApplicationMode;
    private bool _isSchemeClaim;
    private decimal _schemeDiscountAmount;
    private decimal _givenSchemeSaleQty;
    /// <summary>
    /// The given scheme pair is kept apart from SchemeQty and SchemeFreeQty. The constructor seeds
    /// both pairs from the item's scheme values, and GivenSchemeEditText writes both pairs
    /// together.
    /// </summary>
    private decimal _givenSchemeFreeQty;
    private decimal _claimFreeQty;
    private decimal _schemeDespatchFreeQty;
    private string _lineRemark;
    private decimal _ptr;
    private string _pack = "";
    private decimal _conversionFactor = 1m;

    /// <summary>
    /// When this is non-blank, ProductName returns it without a database query. ApplyPartyOrderLine
    /// sets it and SetProductId clears it.
    /// </summary>
    private string _displayProductName = "";

    /// <summary>
    /// Loads a saved line by writing fields directly, so no change events fire while it is built.
    /// The product lookup then supplies the pack and the no-discount flag.
    /// </summary>
    public SalesQuotationItemViewModel(SalesQuotationItem item, IDatabaseManager? databaseManager = null)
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
        // A plain cast with no range check, so a stored number outside the enum's defined values
        // passes through unchanged.
        _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
        _isSchemeClaim = item.IsSchemeClaim;
        _schemeDiscountAmount = item.SchemeDiscountAmount;
        _claimFreeQty = item.ClaimFreeQty;
        _schemeDespatchFreeQty = item.SchemeDespatchFreeQty;
        _lineRemark = item.LineRemark;
        _ptr = item.Ptr;
        var product = LookupProduct(_productId);
        _pack = product?.Pack ?? "";
        _noDiscount = product?.NoDiscount ?? false;
        // A product flagged no-discount overrides any stored discounts with zero. When the product
        // is not found, the flag is false and the stored discounts stay.
        if (_noDiscount)
        {
            _discount1 = 0;
            _discount2 = 0;
            _discount3 = 0;
            _discount4 = 0;
        }
    }

    public SalesQuotationItemViewModel(IDatabaseManager? databaseManager = null)
    {
        _databaseManager = databaseManager;
    }

    /// <summary>
    /// Fills a line from a party's product summary. The display name is set first so that the
    /// ProductName event raised by the ProductId setter reports the summary name. The no-discount
    /// flag is refreshed before the discount setters run, because they read it.
    /// </summary>
    public void ApplyPartyOrderLine(PartySalesProductSummaryLine line, decimal partyDisc1, decimal partyDisc2)
    {
        _displayProductName = line.ProductName;
        ProductId = line.ProductId;
        Pack = line.Pack;
        _noDiscount = LookupProduct(line.ProductId)?.NoDiscount ?? false;
        if (_noDiscount)
        {
            Discount1 = 0;
            Discount2 = 0;
            Discount3 = 0;
            Discount4 = 0;
        }
        else
        {
            // A last-used discount wins when it is positive; otherwise the party default applies.
            // Discount3 and Discount4 are left untouched here.
            Discount1 = line.LastDisc1 > 0 ? line.LastDisc1 : partyDisc1;
            Discount2 = line.LastDisc2 > 0 ? line.LastDisc2 : partyDisc2;
        }

        // Falls back in order: last rate, then product sale rate, then the current Rate. For
        // example, LastRate 0 and ProductSaleRate 45 gives Rate 45. If both are 0, Rate stays as
        // it was. Mrp uses the same fallback to ProductSaleRate.
        Rate = line.LastRate > 0 ? line.LastRate : line.ProductSaleRate > 0 ? line.ProductSaleRate : Rate;
        Mrp = line.LastMrp > 0 ? line.LastMrp : line.ProductSaleRate > 0 ? line.ProductSaleRate : Mrp;
        GSTRate = line.ProductGstRate;
        // Quantities are overwritten only by positive last values, so a zero in the summary keeps
        // whatever was already entered.
        if (line.LastQty > 0) Qty = line.LastQty;
        if (line.LastFreeQty > 0) FreeQty = line.LastFreeQty;
        OnPropertyChanged(nameof(ProductName));
    }

    /// <summary>
    /// Uses the passed manager for this lookup only; later ProductName and HSNCode reads use the
    /// stored manager. Rate and GST are not touched. When the product is not found,
    /// NetPurchaseRate, Mrp and Pack keep their values.
    /// </summary>
    public void SetProductId(int productId, IDatabaseManager? databaseManager)
    {
        _displayProductName = string.Empty;
        ProductId = productId;
        var p = LookupProduct(productId, databaseManager);
        _noDiscount = p?.NoDiscount ?? false;
        // When the flag is false, the discounts already entered are kept rather than reset.
        if (_noDiscount)
        {
            Discount1 = 0;
            Discount2 = 0;
            Discount3 = 0;
            Discount4 = 0;
        }
        if (p != null)
        {
            NetPurchaseRate = p.NetPurchaseRate;
            Mrp = p.Mrp;
            Pack = p.Pack ?? "";
        }
    }

    /// <summary>
    /// A passed manager takes precedence over the stored one. Returns null when there is no manager
    /// or the id is 0. Each call opens and disposes its own context and reads without tracking. HSN
    /// is included so that HSNCode can read its code.
    /// </summary>
    private Product? LookupProduct(int productId, IDatabaseManager? databaseManager = null)
    {
        var db = databaseManager ?? _databaseManager;
        if (db == null || productId == 0) return null;
        using var ctx = db.GetMasterContext();
        return ctx.Products.AsNoTracking().Include(p => p.HSN).FirstOrDefault(p => p.Id == productId);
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
    /// Also raises ProductName, since the name is derived from the id.
    /// </summary>
    public int ProductId
    {
        get => _productId;
        set
        {
            _productId = value;
            OnPropertyChanged(nameof(ProductId));
            OnPropertyChanged(nameof(ProductName));
        }
    }

    /// <summary>
    /// Without a display name, each read runs a database query through LookupProduct.
    /// </summary>
    public string ProductName
    {
        get =>
            !string.IsNullOrWhiteSpace(_displayProductName)
                ? _displayProductName
                : LookupProduct(_productId)?.ItemName ?? "";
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

    /// <summary>MMYYYY expiry in line grid.</summary>
    public string ExpiryText
    {
        get => ExpiryDateService.ToDisplayString(_expiryDate);
        set
        {
            // Blank or null input clears the date. Parseable input stores the parsed date.
            // Anything else throws FormatException before any change, so the previous date stays
            // and no event is raised.
            var trimmed = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                _expiryDate = null;
            }
            else if (ExpiryDateService.TryParse(trimmed, out var parsed, out _))
            {
                _expiryDate = parsed;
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
        set
        {
            _qty = value;
            OnPropertyChanged(nameof(Qty));
            // Qty is an input to every computed amount, so Notify refreshes them all.
            Notify();
        }
    }

    public decimal FreeQty
    {
        get => _freeQty;
        set
        {
            _freeQty = value;
            OnPropertyChanged(nameof(FreeQty));
            // FreeQty is not part of any amount calculation, so only its own value and the
            // scheme-aware display text are raised.
            OnPropertyChanged(nameof(FreeQtyDisplay));
        }
    }

    public decimal ConversionFactor
    {
        get => _conversionFactor;
        set
        {
            // Stored only after NormalizeFactor, the same rule the constructor applies.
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

    public bool NoDiscount => _noDiscount;

    public decimal Discount1
    {
        get => _discount1;
        set
        {
            // With the no-discount flag set, any assigned value is stored as 0. The events still
            // fire, so the grid cell reverts to 0.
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
    /// Discount3 is combined with SchemeDiscountAmount according to the scheme mode. The result is
    /// the lump discount used by every calculation below.
    /// </summary>
    private decimal EffectiveLumpDiscount =>
        SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(Discount3, SchemeApplicationMode, SchemeDiscountAmount);

    /// <summary>
    /// All seven computed figures pass the same six arguments in the same order. Changing one call
    /// alone would make the figures disagree with each other.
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

    /// <summary>
    /// A positive stored net purchase rate wins; otherwise EPR is used. For example,
    /// NetPurchaseRate 0 and EPR 92.5 gives NPR 92.5.
    /// </summary>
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
    /// Same value as Amount, and included in Notify.
    /// </summary>
    public decimal Net => Amount;
    /// <summary>HSN from Product ⟶ HSN relation.</summary>
    public string HSNCode => LookupProduct(_productId)?.HSN?.Code ?? string.Empty;

    /// <summary>
    /// SchemeQty and SchemeFreeQty do not call Notify, so changing them alone leaves computed
    /// amounts as last reported.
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

    /// <summary>
    /// Raises GivenSchemeDisplay but not GivenSchemeEditText; NotifySchemePropertiesChanged raises
    /// the latter.
    /// </summary>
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

    /// <summary>
    /// The mode changes the effective lump discount, so all computed amounts are refreshed.
    /// </summary>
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

    /// <summary>
    /// Feeds EffectiveLumpDiscount, so the amounts depend on it.
    /// </summary>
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

    /// <summary>
    /// Zero or negative shows as blank; otherwise the value is formatted by QtyDecimalPolicy.
    /// </summary>
    public string ClaimFreeQtyDisplay =>
        ClaimFreeQty <= 0 ? string.Empty : QtyDecimalPolicy.Format(ClaimFreeQty);

    /// <summary>
    /// The getter formats FreeQty according to the scheme mode. The setter passes the typed text to
    /// the service, which writes results back through this object's target members.
    /// </summary>
    public string FreeQtyDisplay
    {
        get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
        set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
    }

    public string GivenSchemeDisplay =>
        SalesSchemeApplicationService.FormatGivenSchemeDisplay(
            SchemeApplicationMode,
            GivenSchemeSaleQty,
            GivenSchemeFreeQty,
            IsSchemeClaim);

    public string GivenSchemeEditText
    {
        // Blank when both given quantities are zero or below; otherwise formatted as a scheme
        // pair.
        get => GivenSchemeSaleQty <= 0 && GivenSchemeFreeQty <= 0
            ? string.Empty
            : TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty);
        set
        {
            // Clearing the text resets both the given pair and the scheme pair to zero.
            if (string.IsNullOrWhiteSpace(value))
            {
                GivenSchemeSaleQty = 0;
                GivenSchemeFreeQty = 0;
                SchemeQty = 0;
                SchemeFreeQty = 0;
                return;
            }

            // Parsed values are normalised, then copied to both pairs. Input that cannot be parsed
            // is ignored silently, so the old values stay and no event is raised.
            if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var x, out var y))
            {
                var (normX, normY) = SalesSchemeApplicationService.NormalizeScheme(x, y);
                GivenSchemeSaleQty = normX;
                GivenSchemeFreeQty = normY;
                SchemeQty = normX;
                SchemeFreeQty = normY;
            }
        }
    }

    /// <summary>"Y" when <see cref="IsSchemeClaim"/> for grid display.</summary>
    public string IsSchemeClaimDisplay
    {
        get => IsSchemeClaim ? "Y" : string.Empty;
        set
        {
            var trimmed = (value ?? string.Empty).Trim();
            // Only Y, Yes, 1 and true count as set, with letters matched case-insensitively. Any
            // other text, including blank, clears the flag.
            IsSchemeClaim = trimmed.Equals("Y", StringComparison.OrdinalIgnoreCase)
                || trimmed.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                || trimmed == "1"
                || trimmed.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Raises every scheme-related name plus Discount3, Discount4 and all computed amounts. Call it
    /// after scheme fields are changed in bulk so the grid re-reads them.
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
    /// Read-only to bindings; it changes only through SetStandardPtr.
    /// </summary>
    public decimal Ptr => _ptr;

    /// <summary>
    /// Does not call Notify, since no computed amount reads Ptr.
    /// </summary>
    public void SetStandardPtr(decimal value)
    {
        _ptr = value;
        OnPropertyChanged(nameof(Ptr));
    }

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
    /// Rounded to two places with the default midpoint-to-even rule. For example, taxable 1000 at
    /// 12 gives 120.00, and taxable 2.5 at 5 gives 0.125, which rounds to 0.12.
    /// </summary>
    public decimal GSTAmount => Math.Round(TaxableAmount * GSTRate / 100m, 2);
    /// <summary>
    /// Line total after tax. Net mirrors it.
    /// </summary>
    public decimal Amount => TaxableAmount + GSTAmount;
    public decimal Mrp
    {
        get => _mrp;
        set
        {
            _mrp = value;
            // Mrp takes part in no computed amount, so Notify is not called.
            OnPropertyChanged(nameof(Mrp));
        }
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
    /// Computed from EPR and NetPurchaseRate, which is why both NetPurchaseRate and Notify raise
    /// it.
    /// </summary>
    public decimal MarginPercent => TransactionDiscountService.CalculateMarginPercent(EPR, NetPurchaseRate);

    /// <summary>
    /// Raises every computed figure's name. Any new property derived from Qty, Rate, discounts,
    /// scheme mode, scheme discount or GST must be added here, or bound cells will go stale.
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
        OnPropertyChanged(nameof(GSTAmount));
        OnPropertyChanged(nameof(Amount));
        OnPropertyChanged(nameof(MarginPercent));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised synchronously on the caller's thread. Setters do not compare old and new values, so
    /// each assignment raises events even when nothing changed.
    /// </summary>
    protected void OnPropertyChanged(string n) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
