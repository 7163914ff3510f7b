/*
 * Holds one editable sales order line for WPF binding. It is built either from a stored
 * SalesOrderItem or blank, and a blank line is then filled by ApplyPartyOrderLine or SetProductId.
 * Each setter stores its value and raises PropertyChanged. Setters for inputs that feed the money
 * figures also call Notify, so bound totals read again. Derived amounts are computed on every read
 * by TransactionDiscountService and SalesSchemeApplicationService, and nothing is cached. Product
 * facts (name, pack, HSN code, no-discount flag) come from LookupProduct, which queries the master
 * database on each call.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ObtaVex.Models;
using ObtaVex.Services.Interfaces;
using ObtaVex.Services;
using ObtaVex.Data;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models.Enums;
namespace ObtaVex.Windows
{
    /// <summary>
    /// Implements ISalesSchemeLineTarget so that the scheme service can write scheme values back
    /// into this line, as the FreeQtyDisplay setter does by passing this.
    /// </summary>
    public class SalesOrderItemViewModel : INotifyPropertyChanged, ObtaVex.Services.ISalesSchemeLineTarget
    {
        private int _serialNo;
        private int _productId;
        private string _pack = "";
        private string _batchNo;
        private DateTime? _expiryDate;
        private decimal _qty;
        private decimal _freeQty;
        /// <summary>
        /// Defaults to 1 for blank lines, and every other write goes through
        /// ProductUnitConversionService.NormalizeFactor.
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
        private bool _noDiscount;
        private decimal _schemeQty;
        private decimal _schemeFreeQty;
        private SchemeApplicationMode _schemeApplicationMode;
        private bool _isSchemeClaim;
        private decimal _schemeDiscountAmount;
        /// <summary>
        /// The given scheme pair is seeded from the same SchemeQty/SchemeFreeQty as the scheme
        /// pair. After that, GivenSchemeEditText's setter writes both pairs, while its blank input
        /// clears only the given pair.
        /// </summary>
        private decimal _givenSchemeSaleQty;
        private decimal _givenSchemeFreeQty;
        private decimal _claimFreeQty;
        private decimal _schemeDespatchFreeQty;
        private string _lineRemark;
        private decimal _ptr;
        /// <summary>
        /// When not blank, ProductName returns this text and skips the database lookup.
        /// ApplyPartyOrderLine sets it and SetProductId clears it.
        /// </summary>
        private string _displayProductName = "";
        /// <summary>
        /// May be null, in which case LookupProduct returns null unless a manager is passed to it
        /// directly, and product-derived values fall back to empty or false.
        /// </summary>
        private readonly IDatabaseManager? _databaseManager;

        /// <summary>
        /// Copies stored values into the fields directly, bypassing the setters, so no change
        /// events fire and the no-discount rule is not yet enforced during the copy.
        /// </summary>
        public SalesOrderItemViewModel(SalesOrderItem item, IDatabaseManager? databaseManager = null)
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
            // The stored value is cast straight to the enum, with no range check here.
            _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
            _isSchemeClaim = item.IsSchemeClaim;
            _schemeDiscountAmount = item.SchemeDiscountAmount;
            _claimFreeQty = item.ClaimFreeQty;
            _schemeDespatchFreeQty = item.SchemeDespatchFreeQty;
            _lineRemark = item.LineRemark;
            _ptr = item.Ptr;

            // The one database read in this constructor. Pack is taken from the product, not from
            // the stored item, and is empty when no product is found.
            var product = LookupProduct(_productId);
            _pack = product?.Pack ?? "";
            _noDiscount = product?.NoDiscount ?? false;
            // Stored discounts are discarded for no-discount products, because the direct field
            // writes above skipped the setters' zeroing.
            if (_noDiscount)
            {
                _discount1 = 0m;
                _discount2 = 0m;
                _discount3 = 0m;
                _discount4 = 0m;
            }
        }

        /// <summary>
        /// Blank line for new entry: conversion factor 1, empty pack, and every other field at its
        /// default zero or null.
        /// </summary>
        public SalesOrderItemViewModel(IDatabaseManager? databaseManager = null)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Fills a line from a party's past-sales summary. The display name is set before ProductId
        /// so that ProductId's ProductName notification shows it without a lookup.
        /// </summary>
        public void ApplyPartyOrderLine(ObtaVex.Services.Interfaces.PartySalesProductSummaryLine line,
            decimal partyDisc1, decimal partyDisc2)
        {
            _displayProductName = line.ProductName;
            ProductId = line.ProductId;
            Pack = line.Pack;
            // _noDiscount must be set before the Discount setters run, since they store 0 while it
            // is true. It is written directly, so NoDiscount raises no change.
            _noDiscount = LookupProduct(line.ProductId)?.NoDiscount ?? false;
            if (_noDiscount)
            {
                Discount1 = 0m;
                Discount2 = 0m;
                Discount3 = 0m;
                Discount4 = 0m;
            }
            else
            {
                // The last-sold discount wins when positive, otherwise the party default applies.
                // For example, LastDisc1 0 with partyDisc1 5 gives Discount1 5. Discount3 and
                // Discount4 are left as they were.
                Discount1 = line.LastDisc1 > 0 ? line.LastDisc1 : partyDisc1;
                Discount2 = line.LastDisc2 > 0 ? line.LastDisc2 : partyDisc2;
            }

            // Rate uses LastRate if positive, else ProductSaleRate if positive, else keeps the
            // current Rate. Mrp uses the same chain with LastMrp first.
            Rate = line.LastRate > 0 ? line.LastRate : (line.ProductSaleRate > 0 ? line.ProductSaleRate : Rate);
            Mrp = line.LastMrp > 0 ? line.LastMrp : (line.ProductSaleRate > 0 ? line.ProductSaleRate : Mrp);
            GSTRate = line.ProductGstRate;
            // Quantities are overwritten only by positive past values, so a zero LastQty keeps
            // whatever Qty already holds.
            if (line.LastQty > 0)
                Qty = line.LastQty;
            if (line.LastFreeQty > 0)
                FreeQty = line.LastFreeQty;
            OnPropertyChanged(nameof(ProductName));
        }

        /// <summary>
        /// Clears the display name so that ProductName falls back to the product's ItemName. The
        /// passed manager serves only this method's lookup.
        /// </summary>
        public void SetProductId(int productId, IDatabaseManager databaseManager)
        {
            _displayProductName = string.Empty;
            ProductId = productId;
            var product = LookupProduct(productId, databaseManager);
            _noDiscount = product?.NoDiscount ?? false;
            if (_noDiscount)
            {
                // Only a no-discount product changes discounts here, and existing discounts are
                // kept otherwise.
                Discount1 = 0m;
                Discount2 = 0m;
                Discount3 = 0m;
                Discount4 = 0m;
            }

            // Rate is not touched. NetPurchaseRate, Mrp and Pack are overwritten only when the
            // product exists.
            if (product != null)
            {
                NetPurchaseRate = product.NetPurchaseRate;
                Mrp = product.Mrp;
                Pack = product.Pack ?? "";
            }
        }

        /// <summary>
        /// A passed manager overrides the stored one. Without either, or for product id 0, the
        /// method returns null without querying.
        /// </summary>
        private Product? LookupProduct(int productId, IDatabaseManager? databaseManager = null)
        {
            var db = databaseManager ?? _databaseManager;
            if (db == null || productId == 0) return null;

            // Each call opens and disposes its own master context, reading without tracking. HSN
            // is included so that HSNCode can read its code.
            using var ctx = db.GetMasterContext();
            return ctx.Products.AsNoTracking().Include(p => p.HSN).FirstOrDefault(p => p.Id == productId);
        }

        public int SerialNo { get => _serialNo; set { _serialNo = value; OnPropertyChanged(); } }
        public int ProductId { get => _productId; set { _productId = value; OnPropertyChanged(); OnPropertyChanged(nameof(ProductName)); } }
        /// <summary>
        /// Without a display name, every read of this property runs a database query through
        /// LookupProduct.
        /// </summary>
        public string ProductName => string.IsNullOrWhiteSpace(_displayProductName)
            ? (LookupProduct(_productId)?.ItemName ?? "") : _displayProductName;
        /// <summary>
        /// Display text for the line's Pack column. Distinct from <see cref="ConversionFactor"/>, which stores
        /// the factor.
        /// </summary>
        public string Pack { get => _pack; set { _pack = value; OnPropertyChanged(); } }
        public string BatchNo { get => _batchNo; set { _batchNo = value; OnPropertyChanged(); } }
        public DateTime? ExpiryDate { get => _expiryDate; set { _expiryDate = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExpiryText)); } }
        /// <summary>
        /// Reads format the date through ExpiryDateService. Writes trim the input, turn blank into
        /// no date, and otherwise parse it.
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
                else if (ExpiryDateService.TryParse(text, out var parsed, out _))
                {
                    _expiryDate = parsed;
                }
                else
                {
                    // An unparseable value throws before any change, leaving the old date and
                    // raising no notification.
                    throw new FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                }

                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryText));
            }
        }
        /// <summary>
        /// Qty feeds every money figure, so it calls Notify. FreeQty does not, and refreshes only
        /// its display column.
        /// </summary>
        public decimal Qty { get => _qty; set { _qty = value; OnPropertyChanged(); Notify(); } }
        public decimal FreeQty { get => _freeQty; set { _freeQty = value; OnPropertyChanged(); OnPropertyChanged(nameof(FreeQtyDisplay)); } }
        /// <summary>
        /// Not passed to any calculation here, so it raises only its own change.
        /// </summary>
        public decimal ConversionFactor
        {
            get => _conversionFactor;
            set
            {
                _conversionFactor = ProductUnitConversionService.NormalizeFactor(value);
                OnPropertyChanged();
            }
        }
        public decimal Rate { get => _rate; set { _rate = value; OnPropertyChanged(); Notify(); } }
        public bool NoDiscount => _noDiscount;
        /// <summary>
        /// While the product is no-discount, any entered value is stored as 0. The change is still
        /// raised, so the cell shows 0 again.
        /// </summary>
        public decimal Discount1 { get => _discount1; set { _discount1 = _noDiscount ? 0m : value; OnPropertyChanged(); Notify(); } }
        public decimal Discount2 { get => _discount2; set { _discount2 = _noDiscount ? 0m : value; OnPropertyChanged(); Notify(); } }
        public decimal Discount3 { get => _discount3; set { _discount3 = _noDiscount ? 0m : value; OnPropertyChanged(); Notify(); } }
        public decimal Discount4 { get => _discount4; set { _discount4 = _noDiscount ? 0m : value; OnPropertyChanged(); Notify(); } }

        /// <summary>
        /// Discount3 never reaches the calculations directly. It is first combined with the scheme
        /// mode and scheme discount amount into the lump discount that all the figures below use.
        /// </summary>
        private decimal EffectiveLumpDiscount =>
            SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                Discount3,
                SchemeApplicationMode,
                SchemeDiscountAmount);

        /// <summary>
        /// Each of these derived figures passes the same six inputs to its own
        /// TransactionDiscountService method, so they stay consistent with one another.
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
        /// Prefers the stored net purchase rate when positive. For example, NetPurchaseRate 0 with
        /// EPR 42.50 gives 42.50.
        /// </summary>
        public decimal NPR => NetPurchaseRate > 0m ? NetPurchaseRate : EPR;
        public decimal SaleRate1
        {
            get => _saleRate1;
            set { _saleRate1 = value; OnPropertyChanged(); OnPropertyChanged(nameof(MarginPercent)); }
        }
        /// <summary>
        /// Net is the same value as Amount, including GST.
        /// </summary>
        public decimal Net => Amount;
        /// <summary>
        /// Runs a database query on every read.
        /// </summary>
        public string HSNCode => LookupProduct(_productId)?.HSN?.Code ?? string.Empty;

        public decimal SchemeQty { get => _schemeQty; set { _schemeQty = value; OnPropertyChanged(); } }
        public decimal SchemeFreeQty { get => _schemeFreeQty; set { _schemeFreeQty = value; OnPropertyChanged(); } }
        public decimal GivenSchemeSaleQty
        {
            get => _givenSchemeSaleQty;
            set
            {
                _givenSchemeSaleQty = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }
        public decimal GivenSchemeFreeQty
        {
            get => _givenSchemeFreeQty;
            set
            {
                _givenSchemeFreeQty = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }
        /// <summary>
        /// The mode feeds EffectiveLumpDiscount and the free-column format, so it refreshes both
        /// the scheme text and every total.
        /// </summary>
        public SchemeApplicationMode SchemeApplicationMode
        {
            get => _schemeApplicationMode;
            set
            {
                _schemeApplicationMode = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }
        /// <summary>
        /// Also feeds EffectiveLumpDiscount, so the totals are refreshed.
        /// </summary>
        public decimal SchemeDiscountAmount
        {
            get => _schemeDiscountAmount;
            set
            {
                _schemeDiscountAmount = value;
                OnPropertyChanged();
                Notify();
            }
        }
        /// <summary>
        /// Also raises the IsSchemeClaim names, though it does not change that flag.
        /// </summary>
        public decimal ClaimFreeQty
        {
            get => _claimFreeQty;
            set
            {
                _claimFreeQty = value;
                OnPropertyChanged();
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
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Zero or negative claim quantities show as blank.
        /// </summary>
        public string ClaimFreeQtyDisplay =>
            ClaimFreeQty > 0m ? QtyDecimalPolicy.Format(ClaimFreeQty) : string.Empty;
        /// <summary>
        /// Both directions depend on SchemeApplicationMode, and the setter lets the scheme service
        /// decide which properties of this line to write.
        /// </summary>
        public string FreeQtyDisplay
        {
            get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
            set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
        }
        public string GivenSchemeDisplay =>
            SalesSchemeApplicationService.FormatGivenSchemeDisplay(SchemeApplicationMode, GivenSchemeSaleQty, GivenSchemeFreeQty, IsSchemeClaim);

        /// <summary>
        /// The getter is blank when both given quantities are zero or less.
        /// </summary>
        public string GivenSchemeEditText
        {
            get =>
                GivenSchemeSaleQty > 0m || GivenSchemeFreeQty > 0m
                    ? TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty)
                    : string.Empty;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    GivenSchemeSaleQty = 0m;
                    GivenSchemeFreeQty = 0m;
                    return;
                }

                // Input that does not parse is ignored silently, leaving all four quantities
                // unchanged. Parsed input is normalized and written to both the given and the
                // scheme pairs.
                if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var sale, out var free))
                {
                    var normalized = SalesSchemeApplicationService.NormalizeScheme(sale, free);
                    GivenSchemeSaleQty = normalized.Sale;
                    GivenSchemeFreeQty = normalized.Free;
                    SchemeQty = normalized.Sale;
                    SchemeFreeQty = normalized.Free;
                }
            }
        }

        /// <summary>
        /// Shows "Y" or blank.
        /// </summary>
        public string IsSchemeClaimDisplay
        {
            get => IsSchemeClaim ? "Y" : string.Empty;
            set
            {
                // Accepts "Y", "Yes" or "true" in any case, or exactly "1". Anything else,
                // including blank, clears the flag.
                var text = (value ?? string.Empty).Trim();
                IsSchemeClaim = text.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                                text.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                                text == "1" ||
                                text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Lets a caller that changed several scheme values refresh every scheme column, the
        /// discount cells and all totals with one call.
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
        /// Read-only to bindings and not used by any total here. Only SetStandardPtr changes it.
        /// </summary>
        public decimal Ptr => _ptr;
        public void SetStandardPtr(decimal value)
        {
            _ptr = value;
            OnPropertyChanged(nameof(Ptr));
        }

        public string LineRemark { get => _lineRemark; set { _lineRemark = value; OnPropertyChanged(); } }

        public decimal GSTRate { get => _gstRate; set { _gstRate = value; OnPropertyChanged(); Notify(); } }
        /// <summary>
        /// Rounded to two places with Math.Round's default midpoint-to-even rule. For example,
        /// taxable 123.45 at 12% gives 14.814, which becomes 14.81, so Amount is 138.26.
        /// </summary>
        public decimal GSTAmount => Math.Round((TaxableAmount * GSTRate / 100m), 2);
        public decimal Amount => TaxableAmount + GSTAmount;

        public decimal Mrp { get => _mrp; set { _mrp = value; OnPropertyChanged(); } }
        public decimal NetPurchaseRate { get => _netPurchaseRate; set { _netPurchaseRate = value; OnPropertyChanged(); OnPropertyChanged(nameof(MarginPercent)); } }
        /// <summary>
        /// Computed from EPR, so it also moves with every Notify.
        /// </summary>
        public decimal MarginPercent => TransactionDiscountService.CalculateMarginPercent(EPR, NetPurchaseRate);

        /// <summary>
        /// Raises every derived money name. Qty, Rate, the four discounts, GSTRate,
        /// SchemeApplicationMode and SchemeDiscountAmount call it.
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
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string n = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
