/*
 * Represents one line of a purchase challan grid. It holds the line's quantities, rates,
 * discounts, scheme figures and expiry, and raises change events so bound columns refresh.
 * Discounted rates, tax, totals and margin figures are not stored: shared services work them out
 * again on each read. A line can start empty or be copied from a stored PurchaseChallanItem. With
 * a database manager, it reads the product master for the pack and to fill a missing MRP, first
 * sale rate or GST rate. Setters that move totals call NotifyCalculated, and the scheme quantities
 * are kept as two mirrored field pairs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;
using ObtaVex.Windows;

namespace ObtaVex.Windows
{
    public class PurchaseChallanItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
    {
        /// <summary>
        /// Optional; when null, no product lookups run, so ProductName is empty, Pack stays unset
        /// and EnsureRatesForMarginPreview does nothing.
        /// </summary>
        private readonly ObtaVex.Services.Interfaces.IDatabaseManager? _databaseManager;

        public PurchaseChallanItemViewModel(ObtaVex.Services.Interfaces.IDatabaseManager? databaseManager = null)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Fields are assigned directly, so no setter side effects run while copying: Mrp does not
        /// overwrite SaleRate1, and the scheme pairs are not forced equal.
        /// </summary>
        public PurchaseChallanItemViewModel(PurchaseChallanItem item, ObtaVex.Services.Interfaces.IDatabaseManager? databaseManager = null)
        {
            _databaseManager = databaseManager;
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
            _saleRate1 = item.SaleRate1;
            _saleRate2 = item.SaleRate2;
            _saleRate3 = item.SaleRate3;
            _saleRate4 = item.SaleRate4;
            _schemeQty = item.SchemeQty;
            _schemeFreeQty = item.SchemeFreeQty;
            // Falls back for rows that carry only a free quantity: SchemeQty 0, FreeQty 5 and Qty
            // 20 give a sale side of 20, while FreeQty 0 gives 0.
            _givenSchemeSaleQty = item.SchemeQty > 0m ? item.SchemeQty : (item.FreeQty > 0m ? item.Qty : 0m);
            // With SchemeFreeQty 0 and FreeQty 5 the free side is 5, so such a row shows as a 20 +
            // 5 scheme.
            _givenSchemeFreeQty = item.SchemeFreeQty > 0m ? item.SchemeFreeQty : item.FreeQty;
            // Plain cast from the stored value, with no range check on it.
            _schemeApplicationMode = (ObtaVex.Models.Enums.SchemeApplicationMode)item.SchemeApplicationMode;
            _isSchemeClaim = item.IsSchemeClaim;
            _schemeDiscountAmount = item.SchemeDiscountAmount;

            // Pack is read once here; EnsureRatesForMarginPreview then runs its own query for the
            // same product.
            _pack = LookupProduct(_productId)?.Pack ?? string.Empty;
            EnsureRatesForMarginPreview();
        }

        /// <summary>
        /// Fills only values that are zero or negative, so rates typed in or already stored on the
        /// line always win. It sets fields directly and raises events only for the fields it
        /// changes.
        /// </summary>
        public void EnsureRatesForMarginPreview()
        {
            if (_databaseManager == null || _productId <= 0)
            {
                return;
            }

            // A fresh context per call, disposed when the method returns; Include loads Tax
            // because the GST rate is read from it.
            using var masterContext = _databaseManager.GetMasterContext();
            var product = masterContext.Products
                .AsNoTracking()
                .Include(p => p.Tax)
                .FirstOrDefault(p => p.Id == _productId);
            if (product == null)
            {
                return;
            }

            if (_mrp <= 0 && product.Mrp > 0)
            {
                _mrp = product.Mrp;
                OnPropertyChanged(nameof(Mrp));
            }

            if (_saleRate1 <= 0 && product.SaleRate1 > 0)
            {
                _saleRate1 = product.SaleRate1;
                OnPropertyChanged(nameof(SaleRate1));
            }

            // If the product has no Tax, the line's GST rate is left as it is.
            if (_gstRate <= 0 && product.Tax != null)
            {
                _gstRate = product.Tax.Rate;
                OnPropertyChanged(nameof(GSTRate));
            }
        }

        /// <summary>
        /// The pack is replaced only when the product is found; otherwise the previous pack stays
        /// on the line.
        /// </summary>
        public void SetProductId(int productId)
        {
            ProductId = productId;
            var product = LookupProduct(productId);
            if (product != null)
            {
                Pack = product.Pack ?? string.Empty;
            }
        }

        /// <summary>
        /// Returns null for a missing manager or a non-positive id. Otherwise it runs an untracked
        /// query on a new context on every call.
        /// </summary>
        private ObtaVex.Models.Product? LookupProduct(int productId)
        {
            if (_databaseManager == null || productId <= 0)
            {
                return null;
            }

            using var masterContext = _databaseManager.GetMasterContext();
            return masterContext.Products.AsNoTracking().FirstOrDefault(p => p.Id == productId);
        }

        private int _serialNo;
        public int SerialNo
        {
            get => _serialNo;
            set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); }
        }

        private int _productId;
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
        /// Computed on every read, so each binding refresh of this column runs a product query.
        /// </summary>
        public string ProductName => LookupProduct(_productId)?.ItemName ?? string.Empty;

        private string _pack = string.Empty;
        public string Pack
        {
            get => _pack;
            set { _pack = value; OnPropertyChanged(nameof(Pack)); }
        }

        private string _batchNo = string.Empty;
        public string BatchNo
        {
            get => _batchNo;
            set { _batchNo = value; OnPropertyChanged(nameof(BatchNo)); }
        }

        private DateTime? _expiryDate;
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
        /// Blank text clears the date. Text that ExpiryDateService cannot parse throws
        /// FormatException before the field is touched, so the previous date survives.
        /// </summary>
        public string ExpiryText
        {
            get => ExpiryDateService.ToDisplayString(_expiryDate);
            set
            {
                // A null value is treated as blank, and surrounding spaces are removed before
                // parsing.
                var text = (value ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    _expiryDate = null;
                    OnPropertyChanged(nameof(ExpiryDate));
                    OnPropertyChanged(nameof(ExpiryText));
                    return;
                }

                if (!ExpiryDateService.TryParse(text, out var parsed, out var error))
                {
                    throw new System.FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                }

                _expiryDate = parsed;
                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryText));
            }
        }

        private decimal _qty;
        public decimal Qty
        {
            get => _qty;
            // Qty, Rate, the four discounts, GST rate, MRP and SaleRate1 all call
            // NotifyCalculated, because the derived totals or the margin read them.
            set { _qty = value; OnPropertyChanged(nameof(Qty)); NotifyCalculated(); }
        }

        private decimal _freeQty;
        public decimal FreeQty
        {
            get => _freeQty;
            // FreeQtyDisplay is also raised, because its text depends on the free quantity as well
            // as the scheme mode.
            set { _freeQty = value; OnPropertyChanged(nameof(FreeQty)); OnPropertyChanged(nameof(FreeQtyDisplay)); NotifyCalculated(); }
        }

        private decimal _rate;
        public decimal Rate
        {
            get => _rate;
            set { _rate = value; OnPropertyChanged(nameof(Rate)); NotifyCalculated(); }
        }

        private decimal _discount1;
        public decimal Discount1
        {
            get => _discount1;
            set { _discount1 = value; OnPropertyChanged(nameof(Discount1)); NotifyCalculated(); }
        }

        private decimal _discount2;
        public decimal Discount2
        {
            get => _discount2;
            set { _discount2 = value; OnPropertyChanged(nameof(Discount2)); NotifyCalculated(); }
        }

        private decimal _discount3;
        public decimal Discount3
        {
            get => _discount3;
            set { _discount3 = value; OnPropertyChanged(nameof(Discount3)); NotifyCalculated(); }
        }

        private decimal _discount4;
        public decimal Discount4
        {
            get => _discount4;
            set { _discount4 = value; OnPropertyChanged(nameof(Discount4)); NotifyCalculated(); }
        }

        private decimal _gstRate;
        public decimal GSTRate
        {
            get => _gstRate;
            set { _gstRate = value; OnPropertyChanged(nameof(GSTRate)); NotifyCalculated(); }
        }

        private decimal _mrp;
        public decimal Mrp
        {
            get => _mrp;
            set
            {
                _mrp = value;
                OnPropertyChanged(nameof(Mrp));
                // In a retail profile, a positive MRP also becomes SaleRate1, bypassing that
                // setter. An MRP of zero leaves SaleRate1 unchanged.
                if (ClientBusinessProfileService.IsRetail && value > 0)
                {
                    _saleRate1 = value;
                    OnPropertyChanged(nameof(SaleRate1));
                }
                NotifyCalculated();
            }
        }

        private decimal _saleRate1;
        public decimal SaleRate1
        {
            get => _saleRate1;
            set { _saleRate1 = value; OnPropertyChanged(nameof(SaleRate1)); NotifyCalculated(); }
        }

        /// <summary>
        /// SaleRate2 to SaleRate4 skip NotifyCalculated, since the margin input in this class takes
        /// only SaleRate1.
        /// </summary>
        private decimal _saleRate2;
        public decimal SaleRate2
        {
            get => _saleRate2;
            set { _saleRate2 = value; OnPropertyChanged(nameof(SaleRate2)); }
        }

        private decimal _saleRate3;
        public decimal SaleRate3
        {
            get => _saleRate3;
            set { _saleRate3 = value; OnPropertyChanged(nameof(SaleRate3)); }
        }

        private decimal _saleRate4;
        public decimal SaleRate4
        {
            get => _saleRate4;
            set { _saleRate4 = value; OnPropertyChanged(nameof(SaleRate4)); }
        }

        /// <summary>
        /// SchemeQty and GivenSchemeSaleQty share one value: writing either sets both fields.
        /// Neither setter raises GivenSchemeEditText; NotifySchemePropertiesChanged does.
        /// </summary>
        private decimal _schemeQty;
        public decimal SchemeQty
        {
            get => _schemeQty;
            set
            {
                _schemeQty = value;
                _givenSchemeSaleQty = value;
                OnPropertyChanged(nameof(SchemeQty));
                OnPropertyChanged(nameof(GivenSchemeSaleQty));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>
        /// Mirrors GivenSchemeFreeQty in the same way. After a write through either side, the two
        /// fields are equal.
        /// </summary>
        private decimal _schemeFreeQty;
        public decimal SchemeFreeQty
        {
            get => _schemeFreeQty;
            set
            {
                _schemeFreeQty = value;
                _givenSchemeFreeQty = value;
                OnPropertyChanged(nameof(SchemeFreeQty));
                OnPropertyChanged(nameof(GivenSchemeFreeQty));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>
        /// The constructor is the only path that can leave this different from SchemeQty, through
        /// the fallback from FreeQty and Qty.
        /// </summary>
        private decimal _givenSchemeSaleQty;
        public decimal GivenSchemeSaleQty
        {
            get => _givenSchemeSaleQty;
            set
            {
                _givenSchemeSaleQty = value;
                _schemeQty = value;
                OnPropertyChanged(nameof(GivenSchemeSaleQty));
                OnPropertyChanged(nameof(SchemeQty));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>
        /// Writes here also set SchemeFreeQty, so the two fields read the same afterwards.
        /// </summary>
        private decimal _givenSchemeFreeQty;
        public decimal GivenSchemeFreeQty
        {
            get => _givenSchemeFreeQty;
            set
            {
                _givenSchemeFreeQty = value;
                _schemeFreeQty = value;
                OnPropertyChanged(nameof(GivenSchemeFreeQty));
                OnPropertyChanged(nameof(SchemeFreeQty));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>
        /// The mode feeds the given-scheme text and, through ResolveEffectiveLumpDiscount, the lump
        /// discount. That lump discount drives every rate figure, hence NotifyCalculated.
        /// </summary>
        private ObtaVex.Models.Enums.SchemeApplicationMode _schemeApplicationMode;
        public ObtaVex.Models.Enums.SchemeApplicationMode SchemeApplicationMode
        {
            get => _schemeApplicationMode;
            set
            {
                _schemeApplicationMode = value;
                OnPropertyChanged(nameof(SchemeApplicationMode));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
                NotifyCalculated();
            }
        }

        /// <summary>
        /// Claim status affects only the display columns, not any total, so no recalculation is
        /// raised.
        /// </summary>
        private bool _isSchemeClaim;
        public bool IsSchemeClaim
        {
            get => _isSchemeClaim;
            set
            {
                _isSchemeClaim = value;
                OnPropertyChanged(nameof(IsSchemeClaim));
                OnPropertyChanged(nameof(IsSchemeClaimDisplay));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>
        /// Feeds EffectiveLumpDiscount, so changing it can move EPR and every amount.
        /// </summary>
        private decimal _schemeDiscountAmount;
        public decimal SchemeDiscountAmount
        {
            get => _schemeDiscountAmount;
            set { _schemeDiscountAmount = value; OnPropertyChanged(nameof(SchemeDiscountAmount)); NotifyCalculated(); }
        }

        /// <summary>
        /// Plain auto-properties with no change event, so bound controls do not refresh when these
        /// change in code.
        /// </summary>
        public decimal ClaimFreeQty { get; set; }

        public decimal SchemeDespatchFreeQty { get; set; }

        public string FreeQtyDisplay
        {
            get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
            // Input is passed to the service together with this line, and the service decides
            // which of the line's values to set.
            set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
        }

        public string GivenSchemeDisplay => SalesSchemeApplicationService.FormatGivenSchemeDisplay(SchemeApplicationMode, GivenSchemeSaleQty, GivenSchemeFreeQty, IsSchemeClaim);

        /// <summary>
        /// Shows blank when both sides are zero or less. Otherwise it shows the pair as
        /// TransactionEntrySummaryHelper formats it.
        /// </summary>
        public string GivenSchemeEditText
        {
            get
            {
                if (GivenSchemeSaleQty <= 0m && GivenSchemeFreeQty <= 0m)
                {
                    return string.Empty;
                }

                return TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty);
            }
            set
            {
                // Blank input clears both sides of the scheme. Their setters also zero SchemeQty
                // and SchemeFreeQty.
                if (string.IsNullOrWhiteSpace(value))
                {
                    GivenSchemeSaleQty = 0m;
                    GivenSchemeFreeQty = 0m;
                    return;
                }

                // Input that does not parse is ignored without an error, leaving the scheme
                // unchanged. A parsed pair is normalised before both sides are stored.
                if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var scheme, out var free))
                {
                    var normalized = SalesSchemeApplicationService.NormalizeScheme(scheme, free);
                    GivenSchemeSaleQty = normalized.Item1;
                    GivenSchemeFreeQty = normalized.Item2;
                }
            }
        }

        public string IsSchemeClaimDisplay
        {
            // Shows "Y" for a claim and blank otherwise. The setter below accepts a wider set of
            // inputs.
            get => IsSchemeClaim ? "Y" : string.Empty;
            set
            {
                var text = (value ?? string.Empty).Trim();
                // Accepts Y, Yes or true in any case, or exactly 1. Anything else, including
                // blank, clears the claim.
                IsSchemeClaim = text.Equals("Y", StringComparison.OrdinalIgnoreCase)
                    || text.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                    || text == "1"
                    || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Raises events for every scheme column, the discount columns and all derived totals at
        /// once. It is used when several scheme values have changed together.
        /// </summary>
        public void NotifySchemePropertiesChanged()
        {
            OnPropertyChanged(nameof(GivenSchemeDisplay));
            OnPropertyChanged(nameof(GivenSchemeEditText));
            OnPropertyChanged(nameof(IsSchemeClaimDisplay));
            OnPropertyChanged(nameof(SchemeApplicationMode));
            OnPropertyChanged(nameof(IsSchemeClaim));
            OnPropertyChanged(nameof(SchemeDiscountAmount));
            OnPropertyChanged(nameof(FreeQty));
            OnPropertyChanged(nameof(FreeQtyDisplay));
            OnPropertyChanged(nameof(Discount3));
            OnPropertyChanged(nameof(Discount4));
            NotifyCalculated();
        }

        /// <summary>
        /// Discount3 does not go straight into the rate formulas; the service resolves it against
        /// the scheme mode and scheme discount amount first.
        /// </summary>
        private decimal EffectiveLumpDiscount =>
            SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(Discount3, SchemeApplicationMode, SchemeDiscountAmount);

        /// <summary>
        /// All five rate figures pass the same inputs in the same order: quantity, rate, lump
        /// discount, then discounts 1, 2 and 4.
        /// </summary>
        public decimal EPR => TransactionDiscountService.CalculateEpr(Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        public decimal RateAfterDiscRs => TransactionDiscountService.CalculateRateAfterDiscRs(Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc1 => TransactionDiscountService.CalculateRateAfterDisc1(Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc2 => TransactionDiscountService.CalculateRateAfterDisc2(Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc4 => TransactionDiscountService.CalculateRateAfterDisc4(Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>
        /// The net rate also needs the free quantity, which the discount formulas do not use.
        /// </summary>
        public decimal NPR => RateCalc.CalculateNPR(EPR, Rate, Qty, FreeQty);

        /// <summary>
        /// Example: Qty 10, Rate 100 and EPR 90 give 1000 minus 900, a discount of 100.00.
        /// </summary>
        public decimal DiscountAmount => Math.Round((Qty * Rate) - (Qty * EPR), 2);

        public decimal Discount => DiscountAmount;

        /// <summary>
        /// Example: Qty 10, EPR 90 and GST 12 give 900 × 0.12 = 108.00. The unrounded Qty × EPR is
        /// used here, not TaxableAmount.
        /// </summary>
        public decimal GSTAmount => Math.Round(Qty * EPR * (GSTRate / 100m), 2);

        public decimal TaxableAmount => Math.Round(Qty * EPR, 2);

        /// <summary>
        /// Sums two values that are each already rounded, then rounds again; for the example above,
        /// 900 + 108 = 1008.00.
        /// </summary>
        public decimal Amount => Math.Round(TaxableAmount + GSTAmount, 2);

        /// <summary>
        /// Built again on every read, so each of the six margin properties below repeats the whole
        /// calculation.
        /// </summary>
        public PurchaseMarginPreview MarginPreview =>
            PurchaseLineMarginAccessor.GetPreview(PurchaseLineMarginAccessor.BuildInput(
                Qty, Rate, FreeQty, Discount1, Discount2, Discount3, Discount4,
                GSTRate, Mrp, SaleRate1));

        public decimal WholesalerMarginPercent => MarginPreview.Wholesaler.MarginPercent;

        public decimal WholesalerMarginAmount => MarginPreview.Wholesaler.MarginAmount;

        public decimal RetailerMarginPercent => MarginPreview.RetailerPrimary.MarginPercent;

        public decimal RetailerMarginAmount => MarginPreview.RetailerPrimary.MarginAmount;

        /// <summary>
        /// The composite figure can be absent, and then both composite properties read 0.
        /// </summary>
        public decimal RetailerCompositeMarginPercent => MarginPreview.RetailerComposite?.MarginPercent ?? 0m;

        public decimal RetailerCompositeMarginAmount => MarginPreview.RetailerComposite?.MarginAmount ?? 0m;

        /// <summary>
        /// Plain alias of the wholesaler percentage.
        /// </summary>
        public decimal MarginPercent => WholesalerMarginPercent;

        /// <summary>
        /// Raises only the margin properties, not EPR or the amounts.
        /// </summary>
        public void RefreshMarginPreview()
        {
            PurchaseLineMarginAccessor.NotifyMarginProperties(OnPropertyChanged);
        }

        /// <summary>
        /// One shared instance serves every line for the NPR calculation.
        /// </summary>
        private static readonly RateCalculationService RateCalc = new();

        /// <summary>
        /// Raises each derived total in turn. The accessor then hands the margin property names to
        /// OnPropertyChanged, so bound margin columns re-read too.
        /// </summary>
        private void NotifyCalculated()
        {
            OnPropertyChanged(nameof(EPR));
            OnPropertyChanged(nameof(RateAfterDiscRs));
            OnPropertyChanged(nameof(RateAfterDisc1));
            OnPropertyChanged(nameof(RateAfterDisc2));
            OnPropertyChanged(nameof(RateAfterDisc4));
            OnPropertyChanged(nameof(NPR));
            OnPropertyChanged(nameof(DiscountAmount));
            OnPropertyChanged(nameof(Discount));
            OnPropertyChanged(nameof(GSTAmount));
            OnPropertyChanged(nameof(TaxableAmount));
            OnPropertyChanged(nameof(Amount));
            PurchaseLineMarginAccessor.NotifyMarginProperties(OnPropertyChanged);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
