/*
 * Turns one stored sales challan item into a bindable grid row. The constructor copies the item's
 * values into private fields, and the property setters raise PropertyChanged. Money columns
 * (taxable amount, discount, stepwise rates, GST, total and margin) are not stored: they are
 * worked out through TransactionDiscountService each time they are read, from Qty, Rate, the four
 * discounts and the scheme settings. Product facts such as name, pack, HSN and the no-discount
 * flag come from the master database on demand through LookupProduct. Money-affecting setters call
 * Notify so those derived columns refresh. Scheme columns are parsed and formatted by
 * SalesSchemeApplicationService, which also receives this row as an ISalesSchemeLineTarget when
 * the free column is edited.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using ObtaVex.Services.Interfaces;
using ObtaVex.Windows;

namespace ObtaVex.Windows
{
    /// <summary>
    /// ViewModel for one line in the Sales Challan grid.
    /// Wraps SalesChallanItem with grid-specific change notifications.
    /// </summary>
    public class SalesChallanItemViewModel : System.ComponentModel.INotifyPropertyChanged
    , ObtaVex.Services.ISalesSchemeLineTarget
{
        /// <summary>
        /// Optional database access for product lookups; when it is null and no manager is passed
        /// per call, LookupProduct returns null, so ProductName and HSNCode read as empty and the
        /// no-discount flag reads as false.
        /// </summary>
        private readonly IDatabaseManager? _databaseManager;
        private int      _serialNo;
        private int      _productId;
        private string   _pack = "";
        /// <summary>
        /// Starts at 1 for blank rows; the constructor and the setter both pass values through the
        /// same NormalizeFactor call.
        /// </summary>
        private decimal  _conversionFactor = 1m;
        private string   _batchNo;
        private DateTime? _expiryDate;
        private decimal  _qty, _freeQty, _rate;
        private decimal  _discount1, _discount2, _discount3, _discount4;
        private decimal  _gstRate;
        private decimal  _mrp, _netPurchaseRate,
                         _saleRate1;
        private bool     _noDiscount;
        private decimal _schemeQty;
        private decimal _schemeFreeQty;
        private SchemeApplicationMode _schemeApplicationMode;
        private bool _isSchemeClaim;
        private decimal _schemeDiscountAmount;
        /// <summary>
        /// The given scheme pair (X+Y shown to the party) is kept apart from
        /// SchemeQty/SchemeFreeQty; only the constructor and the GivenSchemeEditText setter write
        /// both pairs together.
        /// </summary>
        private decimal _givenSchemeSaleQty;
        private decimal _givenSchemeFreeQty;
        private decimal _claimFreeQty;
        private decimal _schemeDespatchFreeQty;
        /// <summary>
        /// Name resolved when the row was added from a party order line; ProductName returns it in
        /// place of a database read, and SetProductId clears it.
        /// </summary>
        private string _displayProductName = "";
        private decimal _ptr;
        private string _lineRemark;

        /// <summary>
        /// Loads a saved line by writing fields directly, so no PropertyChanged events are raised
        /// while the row is built.
        /// </summary>
        public SalesChallanItemViewModel(SalesChallanItem item,
            IDatabaseManager? databaseManager = null)
        {
            _databaseManager     = databaseManager;
            _productId           = item.ProductId;
            _batchNo             = item.BatchNo;
            _expiryDate          = item.ExpiryDate;
            _qty                 = item.Qty;
            _freeQty             = item.FreeQty;
            _rate                = item.Rate;
            _conversionFactor = ProductUnitConversionService.NormalizeFactor(item.ConversionFactor);
            _discount1           = item.Discount1;
            _discount2           = item.Discount2;
            _discount3           = item.Discount3;
            _discount4           = item.Discount4;
            _gstRate             = item.GSTRate;
            _mrp                 = item.Mrp;
            _netPurchaseRate     = item.NetPurchaseRate;
            _saleRate1           = item.SaleRate1;
            // The product's no-discount flag overrides the saved discounts: when set, all four are
            // zeroed after copying, because these field writes skip the setters' zeroing guard.
            _noDiscount          = LookupProduct(_productId)?.NoDiscount ?? false;
            if (_noDiscount)
            {
                _discount1 = 0m;
                _discount2 = 0m;
                _discount3 = 0m;
                _discount4 = 0m;
            }
            _schemeQty = item.SchemeQty;
            _schemeFreeQty = item.SchemeFreeQty;
            // The given scheme pair starts equal to the stored scheme pair, since the item
            // supplies only SchemeQty and SchemeFreeQty.
            _givenSchemeSaleQty = item.SchemeQty;
            _givenSchemeFreeQty = item.SchemeFreeQty;
            _schemeApplicationMode = (SchemeApplicationMode)item.SchemeApplicationMode;
            _isSchemeClaim = item.IsSchemeClaim;
            _schemeDiscountAmount = item.SchemeDiscountAmount;
            _claimFreeQty = item.ClaimFreeQty;
            _schemeDespatchFreeQty = item.SchemeDespatchFreeQty;
            _lineRemark = item.LineRemark;
            _ptr = item.Ptr;
            // A second LookupProduct call, which opens its own context, to fill Pack; an unknown
            // product or a missing manager gives an empty pack.
            _pack = LookupProduct(_productId)?.Pack ?? "";
        }

        /// <summary>
        /// Blank row for new entry; string fields such as BatchNo and LineRemark stay null until
        /// set.
        /// </summary>
        public SalesChallanItemViewModel(IDatabaseManager? databaseManager = null)
        {
            _databaseManager = databaseManager;
        }

        /// <summary>
        /// Fills the row from a party's last-sale history, going through the public setters so
        /// every bound column refreshes.
        /// </summary>
        public void ApplyPartyOrderLine(PartySalesProductSummaryLine line,
            decimal partyDisc1,
            decimal partyDisc2)
        {
            // The display name is set before ProductId because the ProductId setter raises
            // ProductName, and listeners should then read the party line name.
            _displayProductName = line.ProductName;
            ProductId = line.ProductId;
            Pack = line.Pack;
            // The flag is set before any Discount setter runs, so the setters' guard already
            // forces zeros for no-discount products.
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
                // The last discount given to the party wins when positive, otherwise the party
                // default applies; for example, LastDisc1 0 with partyDisc1 5 gives Discount1 = 5.
                Discount1 = line.LastDisc1 > 0m ? line.LastDisc1 : partyDisc1;
                Discount2 = line.LastDisc2 > 0m ? line.LastDisc2 : partyDisc2;
            }
            // Precedence is last rate, then product sale rate, then the current Rate: LastRate
            // 12.5 gives 12.5; LastRate 0 with ProductSaleRate 10 gives 10; both 0 keeps Rate. Mrp
            // below falls back the same way, also to the product sale rate.
            Rate = line.LastRate > 0m ? line.LastRate : line.ProductSaleRate > 0m
                ? line.ProductSaleRate : Rate;
            Mrp = line.LastMrp > 0m ? line.LastMrp : line.ProductSaleRate > 0m
                ? line.ProductSaleRate : Mrp;
            GSTRate = line.ProductGstRate;
            // History quantities replace the current ones only when positive, so a zero history
            // keeps what was typed.
            if (line.LastQty > 0m)
                Qty = line.LastQty;
            if (line.LastFreeQty > 0m)
                FreeQty = line.LastFreeQty;
            // Raised again so ProductName refreshes after all the other fields are set.
            OnPropertyChanged(nameof(ProductName));
        }

        /// <summary>
        /// Points the row at a product picked by id, dropping any party-line name so ProductName
        /// comes from the database.
        /// </summary>
        public void SetProductId(int productId, IDatabaseManager databaseManager)
        {
            _displayProductName = string.Empty;
            // The ProductName notification raised here makes listeners read through the
            // constructor's manager, not the databaseManager argument.
            ProductId = productId;
            var product = LookupProduct(productId, databaseManager);
            // When the new product is not a no-discount one, the current discount values are left
            // as they are.
            _noDiscount = product?.NoDiscount ?? false;
            if (_noDiscount)
            {
                Discount1 = 0m;
                Discount2 = 0m;
                Discount3 = 0m;
                Discount4 = 0m;
            }

            // For an unknown id, NetPurchaseRate, Mrp and Pack keep their previous values.
            if (product != null)
            {
                NetPurchaseRate = product.NetPurchaseRate;
                Mrp             = product.Mrp;
                Pack            = product.Pack ?? "";
            }
        }

        /// <summary>
        /// A per-call manager takes precedence over the stored one. Id 0 or no manager gives null
        /// without a query. Each call opens and disposes a fresh context and reads without
        /// tracking, including HSN so HSNCode can reach the code.
        /// </summary>
        private Product? LookupProduct(int productId, IDatabaseManager? databaseManager = null)
        {
            var db = databaseManager ?? _databaseManager;
            if (db == null || productId == 0) return null;
            using var ctx = db.GetMasterContext();
            return ctx.Products.AsNoTracking().Include(p => p.HSN).FirstOrDefault(p => p.Id == productId);
        }

        // ── Serial No ────────────────────────────────────────
        public int SerialNo
        {
            get => _serialNo;
            set { _serialNo = value; OnPropertyChanged(nameof(SerialNo)); }
        }

        // ── Product ──────────────────────────────────────────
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

        /// <summary>Prefers name resolved at add-time over DB lookup.</summary>
        public string ProductName
        {
            get
            {
                // ProductName and HSNCode query the database on every read, so each binding
                // refresh costs a lookup unless a display name is set.
                if (!string.IsNullOrWhiteSpace(_displayProductName))
                    return _displayProductName;
                return LookupProduct(_productId)?.ItemName ?? "";
            }
        }

        public string Pack
        {
            get => _pack;
            set { _pack = value; OnPropertyChanged(nameof(Pack)); }
        }

        // ── Batch / Expiry ───────────────────────────────────
        public string BatchNo
        {
            get => _batchNo;
            set { _batchNo = value; OnPropertyChanged(nameof(BatchNo)); }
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

        public string ExpiryText
        {
            get => ExpiryDateService.ToDisplayString(_expiryDate);
            set
            {
                // Blank input clears the expiry. Text that ExpiryDateService cannot parse throws
                // FormatException before the field changes, so the previous date stays.
                var input = (value ?? "").Trim();
                if (string.IsNullOrWhiteSpace(input)) _expiryDate = null;
                else if (!ExpiryDateService.TryParse(input, out var parsed, out _))
                    throw new FormatException("Use MM/YYYY, MM/YY, MMYY or MMYYYY.");
                else _expiryDate = parsed;
                OnPropertyChanged(nameof(ExpiryDate));
                OnPropertyChanged(nameof(ExpiryText));
            }
        }

        // ── Quantities ───────────────────────────────────────
        public decimal Qty
        {
            get => _qty;
            // Qty feeds every TransactionDiscountService call, so the derived money columns are
            // re-raised through Notify.
            set { _qty = value; OnPropertyChanged(nameof(Qty)); Notify(); }
        }

        public decimal FreeQty
        {
            get => _freeQty;
            // Free quantity does not feed any money calculation here, so only FreeQty and its
            // display column are raised.
            set { _freeQty = value; OnPropertyChanged(nameof(FreeQty)); OnPropertyChanged(nameof(FreeQtyDisplay)); }
        }

        public decimal ConversionFactor
        {
            get => _conversionFactor;
            set
            {
                // No derived property here reads the conversion factor, so Notify is not needed.
                _conversionFactor = ProductUnitConversionService.NormalizeFactor(value);
                OnPropertyChanged(nameof(ConversionFactor));
            }
        }

        // ── Rate & Discounts ─────────────────────────────────
        /// <summary>Invoice-level effective lump discount (rupee or %) for calculations.</summary>
        private decimal EffectiveLumpDiscount =>
            SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
                Discount3, SchemeApplicationMode, SchemeDiscountAmount);

        public decimal Rate
        {
            get => _rate;
            // Rate changes move every derived money column, so Notify follows.
            set { _rate = value; OnPropertyChanged(nameof(Rate)); Notify(); }
        }

        /// <summary>From product master · No Dis — hides Dis1–4 in grids.</summary>
        public bool NoDiscount => _noDiscount;

        public decimal Discount1
        {
            get => _discount1;
            set
            {
                // Writes are forced to 0 for no-discount products, whatever value the grid sends;
                // the other three discount setters follow the same rule.
                _discount1 = _noDiscount ? 0m : value;
                OnPropertyChanged(nameof(Discount1));
                Notify();
            }
        }
        public decimal Discount2
        {
            get => _discount2;
            set
            {
                _discount2 = _noDiscount ? 0m : value;
                OnPropertyChanged(nameof(Discount2));
                Notify();
            }
        }
        public decimal Discount3
        {
            get => _discount3;
            set
            {
                // Discount3 does not reach the calculations directly; it goes through
                // EffectiveLumpDiscount together with the scheme mode and scheme discount amount.
                _discount3 = _noDiscount ? 0m : value;
                OnPropertyChanged(nameof(Discount3));
                Notify();
            }
        }
        public decimal Discount4
        {
            get => _discount4;
            set
            {
                _discount4 = _noDiscount ? 0m : value;
                OnPropertyChanged(nameof(Discount4));
                Notify();
            }
        }

        /// <summary>
        /// Every money property below passes the same six arguments and recomputes on each read,
        /// with no cache; the effective lump discount takes the place of the raw Discount3.
        /// </summary>
        public decimal TaxableAmount =>
            TransactionDiscountService.CalculateTaxableAmount(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        public decimal Discount =>
            TransactionDiscountService.CalculateDiscountAmount(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>Effective discounted rate after all discount columns.</summary>
        public decimal EPR =>
            TransactionDiscountService.CalculateEpr(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>Rate after lump discount only (Discount 3).</summary>
        public decimal RateAfterDiscRs =>
            TransactionDiscountService.CalculateRateAfterDiscRs(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>Rate after lump + Discount 1.</summary>
        public decimal RateAfterDisc1 =>
            TransactionDiscountService.CalculateRateAfterDisc1(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>Rate after lump + D1 + D2.</summary>
        public decimal RateAfterDisc2 =>
            TransactionDiscountService.CalculateRateAfterDisc2(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        /// <summary>Rate after lump + D1 + D2 + D4 (same as EPR when applicable).</summary>
        public decimal RateAfterDisc4 =>
            TransactionDiscountService.CalculateRateAfterDisc4(
                Qty, Rate, EffectiveLumpDiscount, Discount1, Discount2, Discount4);

        // ── Purchase Rate display ─────────────────────────────
        /// <summary>NPR falls back to EPR when NetPurchaseRate is not set (still at default 0).</summary>
        public decimal NPR => NetPurchaseRate > 0m ? NetPurchaseRate : EPR;

        // ── Sale Rate (read-only) ─────────────────────────────
        public decimal SaleRate1
        {
            get => _saleRate1;
            set { _saleRate1 = value; OnPropertyChanged(nameof(SaleRate1)); OnPropertyChanged(nameof(MarginPercent)); }
        }

        /// <summary>
        /// Net is the same as Amount, so it includes GST.
        /// </summary>
        public decimal Net => Amount;

        public string HSNCode => LookupProduct(_productId)?.HSN?.Code ?? string.Empty;

        // ── Scheme ────────────────────────────────────────────
        public decimal SchemeQty
        {
            get => _schemeQty;
            set { _schemeQty = value; OnPropertyChanged(nameof(SchemeQty)); }
        }

        public decimal SchemeFreeQty
        {
            get => _schemeFreeQty;
            set { _schemeFreeQty = value; OnPropertyChanged(nameof(SchemeFreeQty)); }
        }

        /// <summary>Quantity used when applying the scheme (X in X+Y for scheme mode).</summary>
        public decimal GivenSchemeSaleQty
        {
            get => _givenSchemeSaleQty;
            set
            {
                // Changing the given pair alone leaves SchemeQty and SchemeFreeQty untouched.
                _givenSchemeSaleQty = value;
                OnPropertyChanged(nameof(GivenSchemeSaleQty));
                OnPropertyChanged(nameof(GivenSchemeDisplay));
            }
        }

        /// <summary>Bonus/free quantity (Y in X+Y) as given to the party.</summary>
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
        /// The mode feeds EffectiveLumpDiscount, so money columns are re-raised along with the
        /// scheme display.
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

        public decimal SchemeDiscountAmount
        {
            get => _schemeDiscountAmount;
            set
            {
                // This amount also feeds EffectiveLumpDiscount, hence Notify.
                _schemeDiscountAmount = value;
                OnPropertyChanged(nameof(SchemeDiscountAmount));
                Notify();
            }
        }

        /// <summary>Claim quantity (QF) entered by sales staff.</summary>
        public decimal ClaimFreeQty
        {
            get => _claimFreeQty;
            set
            {
                // The claim flag's notifications are raised so those columns reread, but the
                // flag's value is not changed here.
                _claimFreeQty = value;
                OnPropertyChanged(nameof(ClaimFreeQty));
                OnPropertyChanged(nameof(ClaimFreeQtyDisplay));
                OnPropertyChanged(nameof(IsSchemeClaim));
                OnPropertyChanged(nameof(IsSchemeClaimDisplay));
            }
        }

        /// <summary>System-computed free despatch qty for Mode 3/4 lines.</summary>
        public decimal SchemeDespatchFreeQty
        {
            get => _schemeDespatchFreeQty;
            set { _schemeDespatchFreeQty = value; OnPropertyChanged(nameof(SchemeDespatchFreeQty)); }
        }

        /// <summary>
        /// Zero or negative claim quantities show as blank.
        /// </summary>
        public string ClaimFreeQtyDisplay =>
            ClaimFreeQty > 0m ? QtyDecimalPolicy.Format(ClaimFreeQty) : string.Empty;

        /// <summary>Free column: read-only qty for discount lines; editable entry for free lines.</summary>
        public string FreeQtyDisplay
        {
            // The setter passes this row to the service, which writes the parsed value back
            // through the row's ISalesSchemeLineTarget members.
            get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
            set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
        }

        public string GivenSchemeDisplay =>
            SalesSchemeApplicationService.FormatGivenSchemeDisplay(
                SchemeApplicationMode, GivenSchemeSaleQty, GivenSchemeFreeQty, IsSchemeClaim);

        /// <summary>Editable scheme column (X+Y) on the invoice grid.</summary>
        public string GivenSchemeEditText
        {
            // Shows blank when both given quantities are zero, otherwise the pair formatted by
            // TransactionEntrySummaryHelper.
            get => GivenSchemeSaleQty > 0m || GivenSchemeFreeQty > 0m
                ? TransactionEntrySummaryHelper.FormatScheme(GivenSchemeSaleQty, GivenSchemeFreeQty)
                : string.Empty;
            set
            {
                // Blank input clears only the given pair; SchemeQty and SchemeFreeQty keep their
                // stored values.
                if (string.IsNullOrWhiteSpace(value))
                {
                    GivenSchemeSaleQty = 0m;
                    GivenSchemeFreeQty = 0m;
                    return;
                }

                // Input that does not parse is ignored without an exception. Parsed input is
                // normalized first, then written to both the given pair and the stored scheme
                // pair.
                if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var sale, out var free))
                {
                    var (s, f) = SalesSchemeApplicationService.NormalizeScheme(sale, free);
                    GivenSchemeSaleQty = s;
                    GivenSchemeFreeQty = f;
                    SchemeQty = s;
                    SchemeFreeQty = f;
                }
            }
        }

        public string IsSchemeClaimDisplay
        {
            get => IsSchemeClaim ? "Y" : string.Empty;
            set
            {
                // Trimmed input of Y, Yes or true in any case, or exactly 1, sets the flag;
                // anything else, including blank or N, clears it. For example, " yes " becomes
                // true.
                var raw = (value ?? string.Empty).Trim();
                IsSchemeClaim = raw.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                               raw.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                               raw == "1" ||
                               raw.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Notify scheme-related display properties after mode/scheme change.</summary>
        public void NotifySchemePropertiesChanged()
        {
            // For callers that changed scheme state through the service; it re-raises every scheme
            // column and then the money columns, so the whole row redraws.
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

        // ── Standard Price ────────────────────────────────────
        public decimal Ptr
        {
            // Read-only to bindings; only the constructor and SetStandardPtr change it.
            get => _ptr;
        }

        /// <summary>When marking Standard on an All challan line.</summary>
        public void SetStandardPtr(decimal value)
        {
            // Writes the field directly and raises Ptr so the grid shows the standard price.
            _ptr = value;
            OnPropertyChanged(nameof(Ptr));
        }

        // ── Line-level narration (post-back) ──────────────────
        public string LineRemark
        {
            get => _lineRemark;
            set { _lineRemark = value; OnPropertyChanged(nameof(LineRemark)); }
        }

        // ── Tax ──────────────────────────────────────────────
        public decimal GSTRate
        {
            get => _gstRate;
            // GSTAmount and Amount depend on the rate, so Notify follows.
            set { _gstRate = value; OnPropertyChanged(nameof(GSTRate)); Notify(); }
        }

        /// <summary>
        /// Math.Round on decimal rounds midpoints to even; for example, taxable 100.10 at 5% gives
        /// 5.005, which becomes 5.00.
        /// </summary>
        public decimal GSTAmount => Math.Round(TaxableAmount * GSTRate / 100m, 2);
        /// <summary>Total line value (taxable + GST) — matches sales grid "Total".</summary>
        public decimal Amount => TaxableAmount + GSTAmount;

        // ── Computed / other ─────────────────────────────────
        public decimal Mrp
        {
            get => _mrp;
            set { _mrp = value; OnPropertyChanged(nameof(Mrp)); }
        }

        public decimal NetPurchaseRate
        {
            get => _netPurchaseRate;
            set { _netPurchaseRate = value; OnPropertyChanged(nameof(NetPurchaseRate)); OnPropertyChanged(nameof(MarginPercent)); }
        }

        /// <summary>Sale rate margin over purchase (EPR / NPR).</summary>
        public decimal MarginPercent =>
            TransactionDiscountService.CalculateMarginPercent(EPR, NetPurchaseRate);

        /// <summary>
        /// Raises every derived money property in one place; any new property computed from Qty,
        /// Rate, the discounts, the scheme discount or GST must be added here to stay in sync.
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

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raised on every set, even when the new value equals the old one.
        /// </summary>
        protected void OnPropertyChanged(string n) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
