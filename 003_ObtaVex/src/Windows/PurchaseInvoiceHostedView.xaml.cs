/*
 * Holds one editable line of a purchase invoice and exposes it to data binding through
 * INotifyPropertyChanged. A line is either created empty or copied from a stored
 * PurchaseInvoiceItem. When a database manager is supplied, product details such as pack, name,
 * MRP, first sale rate and GST rate are read from the master database. Input setters store a
 * value, raise their own notifications and then call NotifyCalculated, which re-announces every
 * derived amount so bound cells re-read getters that recompute through the discount, rate and
 * margin services. Scheme quantities live in two mirrored field pairs that every setter keeps
 * equal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Windows
{
    /// <summary>
    /// Implements ISalesSchemeLineTarget so that FreeQtyDisplay can hand this line to
    /// SalesSchemeApplicationService.ApplyFreeColumnDisplayInput as its target.
    /// </summary>
    public class PurchaseInvoiceItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
    {
        /// <summary>
        /// One shared static instance serves every line, and only NPR uses it.
        /// </summary>
        private readonly static RateCalculationService RateCalc = new();
        /// <summary>
        /// Optional. When null, LookupProduct returns null and EnsureRatesForMarginPreview returns
        /// at once, so the line works only with values set on it.
        /// </summary>
        private readonly IDatabaseManager? _databaseManager;

        /// <summary>
        /// Starts a blank line whose numeric fields are zero and whose batch number stays null
        /// until BatchNo is assigned.
        /// </summary>
        public PurchaseInvoiceItemViewModel(IDatabaseManager? databaseManager = null)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Copies stored values straight into backing fields, bypassing the setters, so no
        /// notifications fire while loading. Setter side effects such as the retail
        /// MRP-to-SaleRate1 copy also do not run.
        /// </summary>
        public PurchaseInvoiceItemViewModel(PurchaseInvoiceItem item, IDatabaseManager? databaseManager = null)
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
            // If a scheme sale quantity was stored it is used. Otherwise, when free goods exist,
            // the whole Qty counts as the sale part. For example, Qty 10, FreeQty 2 and SchemeQty
            // 0 give a scheme of 10 + 2.
            _givenSchemeSaleQty = item.SchemeQty > 0 ? item.SchemeQty : item.FreeQty > 0 ? item.Qty : 0m;
            // Falls back to FreeQty when no scheme free quantity was stored. When both are zero
            // the result is 0.
            _givenSchemeFreeQty = item.SchemeFreeQty > 0 ? item.SchemeFreeQty : item.FreeQty;
            // The stored numeric value is cast directly to the enum.
            _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
            _isSchemeClaim = item.IsSchemeClaim;
            _isReplacement = item.IsReplacement;
            _schemeDiscountAmount = item.SchemeDiscountAmount;
            // Empty when there is no database manager, the id is not positive, or the product is
            // missing.
            _pack = LookupProduct(_productId)?.Pack ?? "";
            // Runs after the copy, so any positive stored rate is kept and only missing ones are
            // filled from the master.
            EnsureRatesForMarginPreview();
        }

        /// <summary>
        /// Fills MRP, first sale rate and GST rate from the product master, but only where the
        /// line's value is zero or negative. A notification is raised only for a value that
        /// actually changed. Tax is included so the GST rate can come from the related tax record.
        /// </summary>
        public void EnsureRatesForMarginPreview()
        {
            if (_databaseManager == null || _productId <= 0)
            {
                return;
            }

            using var context = _databaseManager.GetMasterContext();
            var product = context.Products
                .AsNoTracking()
                .Include(p => p.Tax)
                .FirstOrDefault(p => p.Id == _productId);
            if (product == null)
            {
                return;
            }

            // For example, a line MRP of 0 with a master MRP of 120 becomes 120. The backing field
            // is written directly, so the Mrp setter's retail copy into SaleRate1 does not happen
            // here.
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

            // Skipped when the product has no tax record, leaving GST at its current value.
            if (_gstRate <= 0 && product.Tax != null)
            {
                _gstRate = product.Tax.Rate;
                OnPropertyChanged(nameof(GSTRate));
            }
        }

        /// <summary>
        /// Goes through the ProductId setter so ProductId and ProductName both notify. If the
        /// product is not found, Pack keeps its previous value.
        /// </summary>
        public void SetProductId(int productId)
        {
            ProductId = productId;
            var product = LookupProduct(productId);
            if (product != null)
            {
                Pack = product.Pack ?? "";
            }
        }

        /// <summary>
        /// Opens a fresh master context for each call and disposes it on return. AsNoTracking keeps
        /// the returned entity detached. Returns null for a missing manager or a non-positive id.
        /// </summary>
        private Product? LookupProduct(int productId)
        {
            if (_databaseManager == null || productId <= 0)
            {
                return null;
            }

            using var context = _databaseManager.GetMasterContext();
            return context.Products.AsNoTracking().FirstOrDefault(p => p.Id == productId);
        }

        private int _serialNo;
        public int SerialNo { get => _serialNo; set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); } }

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
        /// Runs a database query on every read and yields an empty string when no product is found.
        /// </summary>
        public string ProductName => LookupProduct(_productId)?.ItemName ?? "";

        private string _pack = "";
        public string Pack { get => _pack; set { _pack = value; OnPropertyChanged(nameof(Pack)); } }

        private string _batchNo = null!;
        public string BatchNo { get => _batchNo; set { _batchNo = value; OnPropertyChanged(nameof(BatchNo)); } }

        private DateTime? _expiryDate;
        /// <summary>
        /// ExpiryText is also notified because it is formatted from the same date.
        /// </summary>
        public DateTime? ExpiryDate { get => _expiryDate; set { _expiryDate = value; OnPropertyChanged(nameof(ExpiryDate)); OnPropertyChanged(nameof(ExpiryText)); } }

        /// <summary>
        /// Text form of the expiry date used for typing into the grid.
        /// </summary>
        public string ExpiryText
        {
            get => ExpiryDateService.ToDisplayString(_expiryDate);
            set
            {
                var text = (value ?? "").Trim();
                // Blank or whitespace input clears the expiry date instead of failing.
                if (string.IsNullOrWhiteSpace(text))
                {
                    _expiryDate = null;
                    OnPropertyChanged(nameof(ExpiryDate));
                    OnPropertyChanged(nameof(ExpiryText));
                    return;
                }

                if (!ExpiryDateService.TryParse(text, out var parsed, out _))
                {
                    // The date is not changed before this throw, so invalid text leaves the
                    // previous expiry in place.
                    throw new FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                }

                _expiryDate = parsed;
                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryText));
            }
        }

        private decimal _qty;
        public decimal Qty { get => _qty; set { _qty = value; OnPropertyChanged(nameof(Qty)); NotifyCalculated(); } }

        private decimal _freeQty;
        public decimal FreeQty
        {
            get => _freeQty;
            set
            {
                _freeQty = value;
                OnPropertyChanged(nameof(FreeQty));
                // FreeQtyDisplay is formatted from FreeQty, so it must be refreshed together with
                // it.
                OnPropertyChanged(nameof(FreeQtyDisplay));
                NotifyCalculated();
            }
        }

        private decimal _rate;
        public decimal Rate { get => _rate; set { _rate = value; OnPropertyChanged(nameof(Rate)); NotifyCalculated(); } }

        private decimal _discount1;
        public decimal Discount1 { get => _discount1; set { _discount1 = value; OnPropertyChanged(nameof(Discount1)); NotifyCalculated(); } }

        private decimal _discount2;
        public decimal Discount2 { get => _discount2; set { _discount2 = value; OnPropertyChanged(nameof(Discount2)); NotifyCalculated(); } }

        private decimal _discount3;
        public decimal Discount3 { get => _discount3; set { _discount3 = value; OnPropertyChanged(nameof(Discount3)); NotifyCalculated(); } }

        private decimal _discount4;
        public decimal Discount4 { get => _discount4; set { _discount4 = value; OnPropertyChanged(nameof(Discount4)); NotifyCalculated(); } }

        /// <summary>
        /// SchemeQty and GivenSchemeSaleQty are one value held in two fields, and each setter
        /// writes both. None of the four scheme-quantity setters calls NotifyCalculated, so
        /// changing them does not by itself refresh the derived amounts.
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
        /// Mirror of SchemeFreeQty, kept equal in the same way.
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
        /// The mode feeds EffectiveLumpDiscount, so a change here recalculates every rate and
        /// amount.
        /// </summary>
        private SchemeApplicationMode _schemeApplicationMode;
        public SchemeApplicationMode SchemeApplicationMode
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
        /// When true, NPR treats the free quantity as zero.
        /// </summary>
        private bool _isReplacement;
        public bool IsReplacement
        {
            get => _isReplacement;
            set
            {
                _isReplacement = value;
                OnPropertyChanged(nameof(IsReplacement));
                NotifyCalculated();
            }
        }

        /// <summary>
        /// Affects only displays. No amounts are recalculated.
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
        /// One of the inputs EffectiveLumpDiscount resolves from, so it triggers recalculation.
        /// </summary>
        private decimal _schemeDiscountAmount;
        public decimal SchemeDiscountAmount
        {
            get => _schemeDiscountAmount;
            set
            {
                _schemeDiscountAmount = value;
                OnPropertyChanged(nameof(SchemeDiscountAmount));
                NotifyCalculated();
            }
        }

        /// <summary>
        /// Plain auto-properties: changing them raises no notification.
        /// </summary>
        public decimal ClaimFreeQty { get; set; }

        public decimal SchemeDespatchFreeQty { get; set; }

        /// <summary>
        /// Reading formats FreeQty according to the scheme mode. Writing passes the typed text and
        /// this line to the scheme service for interpretation.
        /// </summary>
        public string FreeQtyDisplay
        {
            get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
            set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
        }

        public string GivenSchemeDisplay =>
            SalesSchemeApplicationService.FormatGivenSchemeDisplay(SchemeApplicationMode, GivenSchemeSaleQty, GivenSchemeFreeQty, IsSchemeClaim);

        /// <summary>
        /// Empty when both scheme parts are zero, otherwise the formatted pair. Setting blank text
        /// clears both parts. Text that fails to parse is ignored and leaves the values unchanged.
        /// Parsed values are normalized and then written through the Given setters, so the mirrored
        /// fields stay in sync.
        /// </summary>
        public string GivenSchemeEditText
        {
            get => GivenSchemeSaleQty > 0 || GivenSchemeFreeQty > 0
                ? TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty)
                : string.Empty;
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
                    var (normalizedSale, normalizedFree) = SalesSchemeApplicationService.NormalizeScheme(sale, free);
                    GivenSchemeSaleQty = normalizedSale;
                    GivenSchemeFreeQty = normalizedFree;
                }
            }
        }

        /// <summary>
        /// Shows "Y" or blank. Input counts as true for Y, Yes or true in any case, or for exactly
        /// "1". Anything else, including "N", clears the flag.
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
        /// Lets a caller that has changed scheme, free-quantity or discount values refresh all
        /// related bindings and every derived amount in a single call.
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
        /// Discount3 is never used directly in the rate math. It reaches it only through this
        /// resolver, together with the scheme mode and the scheme discount amount.
        /// </summary>
        private decimal EffectiveLumpDiscount =>
            SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                Discount3,
                SchemeApplicationMode,
                SchemeDiscountAmount);

        /// <summary>
        /// All five rate figures receive the same six inputs, with the resolved lump discount
        /// standing in for Discount3.
        /// </summary>
        public decimal EPR => TransactionDiscountService.CalculateEpr(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            Discount4);

        public decimal RateAfterDiscRs => TransactionDiscountService.CalculateRateAfterDiscRs(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            Discount4);

        public decimal RateAfterDisc1 => TransactionDiscountService.CalculateRateAfterDisc1(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            Discount4);

        public decimal RateAfterDisc2 => TransactionDiscountService.CalculateRateAfterDisc2(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            Discount4);

        public decimal RateAfterDisc4 => TransactionDiscountService.CalculateRateAfterDisc4(
            Qty,
            Rate,
            EffectiveLumpDiscount,
            Discount1,
            Discount2,
            Discount4);

        /// <summary>
        /// Passes zero free quantity for replacement lines, so free goods spread the cost only on
        /// ordinary lines.
        /// </summary>
        public decimal NPR => RateCalc.CalculateNPR(EPR, Rate, Qty, IsReplacement ? 0m : FreeQty);

        /// <summary>
        /// Gross value minus discounted value, rounded to 2 places. For example, Qty 10, Rate 50
        /// and EPR 45 give 500 − 450 = 50.00.
        /// </summary>
        public decimal DiscountAmount
        {
            get
            {
                var epr = EPR;
                return Math.Round((Qty * Rate) - (Qty * epr), 2);
            }
        }

        /// <summary>
        /// Alias of DiscountAmount, notified alongside it.
        /// </summary>
        public decimal Discount => DiscountAmount;

        private decimal _gstRate;
        public decimal GSTRate { get => _gstRate; set { _gstRate = value; OnPropertyChanged(nameof(GSTRate)); NotifyCalculated(); } }

        /// <summary>
        /// Tax on the discounted value. For example, Qty 10, EPR 45 and GST 12 give 450 × 0.12 =
        /// 54.00.
        /// </summary>
        public decimal GSTAmount => Math.Round(Qty * EPR * (GSTRate / 100m), 2);

        /// <summary>
        /// Same base as GSTAmount, rounded on its own: 450.00 in that example.
        /// </summary>
        public decimal TaxableAmount => Math.Round(Qty * EPR, 2);

        /// <summary>
        /// Sum of two already rounded parts: 450.00 + 54.00 = 504.00.
        /// </summary>
        public decimal Amount => Math.Round(TaxableAmount + GSTAmount, 2);

        /// <summary>
        /// Alias of Amount.
        /// </summary>
        public decimal Net => Amount;

        private decimal _mrp;
        public decimal Mrp
        {
            get => _mrp;
            set
            {
                _mrp = value;
                OnPropertyChanged(nameof(Mrp));
                // Under the retail profile, a positive MRP also overwrites SaleRate1. Setting zero
                // leaves SaleRate1 unchanged.
                if (ClientBusinessProfileService.IsRetail && value > 0)
                {
                    _saleRate1 = value;
                    OnPropertyChanged(nameof(SaleRate1));
                }
                NotifyCalculated();
            }
        }

        private decimal _saleRate1;
        /// <summary>
        /// Only the first sale rate triggers recalculation, because it is the only sale rate fed
        /// into the margin preview.
        /// </summary>
        public decimal SaleRate1 { get => _saleRate1; set { _saleRate1 = value; OnPropertyChanged(nameof(SaleRate1)); NotifyCalculated(); } }

        private decimal _saleRate2;
        public decimal SaleRate2 { get => _saleRate2; set { _saleRate2 = value; OnPropertyChanged(nameof(SaleRate2)); } }

        private decimal _saleRate3;
        public decimal SaleRate3 { get => _saleRate3; set { _saleRate3 = value; OnPropertyChanged(nameof(SaleRate3)); } }

        private decimal _saleRate4;
        public decimal SaleRate4 { get => _saleRate4; set { _saleRate4 = value; OnPropertyChanged(nameof(SaleRate4)); } }

        /// <summary>
        /// Rebuilt from current values on every read, so each of the margin properties below builds
        /// its own preview.
        /// </summary>
        public PurchaseMarginPreview MarginPreview =>
            PurchaseLineMarginAccessor.GetPreview(
                PurchaseLineMarginAccessor.BuildInput(
                    Qty,
                    Rate,
                    FreeQty,
                    Discount1,
                    Discount2,
                    Discount3,
                    Discount4,
                    GSTRate,
                    Mrp,
                    SaleRate1));

        public decimal WholesalerMarginPercent => MarginPreview.Wholesaler.MarginPercent;

        public decimal WholesalerMarginAmount => MarginPreview.Wholesaler.MarginAmount;

        public decimal RetailerMarginPercent => MarginPreview.RetailerPrimary.MarginPercent;

        public decimal RetailerMarginAmount => MarginPreview.RetailerPrimary.MarginAmount;

        /// <summary>
        /// The composite figure may be absent, in which case both its percent and amount read as
        /// zero.
        /// </summary>
        public decimal RetailerCompositeMarginPercent => MarginPreview.RetailerComposite?.MarginPercent ?? 0m;

        public decimal RetailerCompositeMarginAmount => MarginPreview.RetailerComposite?.MarginAmount ?? 0m;

        /// <summary>
        /// Alias of the wholesaler percentage.
        /// </summary>
        public decimal MarginPercent => WholesalerMarginPercent;

        /// <summary>
        /// Re-announces only the margin properties, without the rest of the derived amounts.
        /// </summary>
        public void RefreshMarginPreview()
        {
            PurchaseLineMarginAccessor.NotifyMarginProperties(OnPropertyChanged);
        }

        /// <summary>
        /// Derived getters recompute on read, so naming each one here is what refreshes bound
        /// cells. A new derived property must be added to this list or bound views will show stale
        /// values.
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
            OnPropertyChanged(nameof(Net));
            PurchaseLineMarginAccessor.NotifyMarginProperties(OnPropertyChanged);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Virtual so a subclass can observe or extend every notification raised by this line.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
