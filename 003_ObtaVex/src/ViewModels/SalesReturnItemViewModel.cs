/*
 * Holds one editable sales-return line for a data-bound grid and raises PropertyChanged for each
 * changed value and for the read-only values derived from it. Return quantity, rate and the four
 * discounts feed TransactionDiscountService, which gives the effective rate and the after-discount
 * rates. Before that, Discount3 goes through SalesSchemeApplicationService together with the
 * scheme mode and the scheme discount amount. ApplyLookup fills the line from an earlier sale
 * found for the party, and ApplyStockBatch fills it from a stock batch and clears any invoice
 * link. The class implements ISalesSchemeLineTarget, so the scheme service can write free-column
 * input back into the line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.ViewModels;

public class SalesReturnItemViewModel : INotifyPropertyChanged, ISalesSchemeLineTarget
{
    private int _serialNo;
    private string _productName = string.Empty;
    private string _pack = string.Empty;
    private string _batchNo = string.Empty;
    private string _expiryText = string.Empty;
    private int _productId;
    /// <summary>
    /// Return quantity is an input to every derived rate, so its setter refreshes them as well as
    /// the Qty alias.
    /// </summary>
    private decimal _returnQty;
    private decimal _freeQty;
    private decimal _rate;
    private decimal _disc1;
    private decimal _disc2;
    private decimal _discount3;
    private decimal _discount4;
    /// <summary>
    /// While true, the four discount setters store zero whatever value they receive.
    /// </summary>
    private bool _noDiscount;
    private decimal _npr;
    private decimal _mrp;
    private decimal _schemeSaleQty;
    private decimal _schemeFreeQty;
    private decimal _schemeDiscountAmount;
    private SchemeApplicationMode _schemeApplicationMode;
    private bool _isSchemeClaim;
    private decimal _gstRate;
    private decimal _discountAmount;
    private decimal _taxableAmount;
    private decimal _gstAmount;
    private decimal _netAmount;
    private SalesReturnDisposition _disposition;
    private string _lookupWarning = string.Empty;

    /// <summary>
    /// Every notifying setter in this class returns early when the value is unchanged, so assigning
    /// the same value raises no event.
    /// </summary>
    public int SerialNo
    {
        get => _serialNo;
        set
        {
            if (_serialNo == value) return;
            _serialNo = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These source fields are plain auto properties and raise no change event. ApplyLookup and
    /// ApplyStockBatch raise the dependent display properties by hand after writing them.
    /// </summary>
    public int? SourceSalesInvoiceId { get; set; }
    public int? SourceSalesInvoiceItemId { get; set; }
    public int? SourceItemId { get; set; }
    public int? SourceDocumentId { get; set; }
    public string SourceChallanNo { get; set; }
    public DateTime? SourceChallanDate { get; set; }
    public string SourceInvoiceNo { get; set; } = string.Empty;
    public DateTime? SourceInvoiceDate { get; set; }
    public decimal OrigQty { get; set; }
    public decimal OrigFreeQty { get; set; }
    /// <summary>
    /// Starts at 1. ApplyLookup replaces it with the value returned by
    /// ProductUnitConversionService.NormalizeFactor.
    /// </summary>
    public decimal ConversionFactor { get; set; } = 1m;

    public decimal Mrp
    {
        get => _mrp;
        set
        {
            if (_mrp == value) return;
            _mrp = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MarginPercent));
        }
    }

    /// <summary>
    /// MarginPercent is computed from Rate and Npr, so a change here must refresh it.
    /// </summary>
    public decimal Npr
    {
        get => _npr;
        set
        {
            if (_npr == value) return;
            _npr = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MarginPercent));
        }
    }

    /// <summary>
    /// Read-only alias of Rate. The Rate setter raises its notification.
    /// </summary>
    public decimal SaleRate => Rate;

    /// <summary>
    /// This is the lump discount passed to every rate calculation below.
    /// SalesSchemeApplicationService decides it from Discount3, the scheme mode and the scheme
    /// discount amount.
    /// </summary>
    private decimal EffectiveLumpDiscount =>
        SalesSchemeApplicationService.ResolveEffectiveLumpDiscount(
            Discount3,
            SchemeApplicationMode,
            SchemeDiscountAmount);

    /// <summary>
    /// Returns 0 for a zero or negative quantity before calling the service. The RateAfter
    /// properties below pass the quantity through unchecked.
    /// </summary>
    public decimal Epr
    {
        get
        {
            if (ReturnQty <= 0m) return 0m;
            return TransactionDiscountService.CalculateEpr(ReturnQty, Rate, EffectiveLumpDiscount, Disc1, Disc2, Discount4);
        }
    }

    public decimal RateAfterDiscRs =>
        TransactionDiscountService.CalculateRateAfterDiscRs(ReturnQty, Rate, EffectiveLumpDiscount, Disc1, Disc2, Discount4);

    public decimal RateAfterDisc1 =>
        TransactionDiscountService.CalculateRateAfterDisc1(ReturnQty, Rate, EffectiveLumpDiscount, Disc1, Disc2, Discount4);

    public decimal RateAfterDisc2 =>
        TransactionDiscountService.CalculateRateAfterDisc2(ReturnQty, Rate, EffectiveLumpDiscount, Disc1, Disc2, Discount4);

    public decimal RateAfterDisc4 =>
        TransactionDiscountService.CalculateRateAfterDisc4(ReturnQty, Rate, EffectiveLumpDiscount, Disc1, Disc2, Discount4);

    /// <summary>
    /// The five derived rates are computed on each read and have no stored value. Every setter that
    /// changes one of their inputs must call this, or bound cells keep showing old figures.
    /// </summary>
    private void NotifyRateDerived()
    {
        OnPropertyChanged(nameof(Epr));
        OnPropertyChanged(nameof(RateAfterDiscRs));
        OnPropertyChanged(nameof(RateAfterDisc1));
        OnPropertyChanged(nameof(RateAfterDisc2));
        OnPropertyChanged(nameof(RateAfterDisc4));
    }

    /// <summary>
    /// Zero when either Rate or Npr is not positive, which also avoids dividing by zero. Example:
    /// Rate 100 and Npr 80 give (100 − 80) / 100 × 100 = 20.00.
    /// </summary>
    public decimal MarginPercent =>
        Rate > 0m && Npr > 0m ? Math.Round((Rate - Npr) / Rate * 100m, 2) : 0m;

    /// <summary>
    /// Written by the ExpiryText setter when its text parses; as a plain property it raises no
    /// event of its own.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
    public bool LookupFound { get; set; }

    public int ProductId
    {
        get => _productId;
        set
        {
            if (_productId == value) return;
            _productId = value;
            OnPropertyChanged();
        }
    }

    public string ProductName
    {
        get => _productName;
        set
        {
            if (_productName == value) return;
            _productName = value;
            OnPropertyChanged();
        }
    }

    public string HSNCode { get; set; } = string.Empty;

    public string Pack
    {
        get => _pack;
        set
        {
            if (_pack == value) return;
            _pack = value;
            OnPropertyChanged();
        }
    }

    public string BatchNo
    {
        get => _batchNo;
        set
        {
            if (_batchNo == value) return;
            _batchNo = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The raw text is stored first. If ExpiryDateService parses it, ExpiryDate is set and the text
    /// is replaced by the normalized form. If parsing fails, the raw text stays and ExpiryDate
    /// keeps its earlier value.
    /// </summary>
    public string ExpiryText
    {
        get => _expiryText;
        set
        {
            if (_expiryText == value) return;
            _expiryText = value;
            if (ExpiryDateService.TryParse(value, out var parsed, out var normalized))
            {
                ExpiryDate = parsed;
                if (!string.Equals(_expiryText, normalized, StringComparison.Ordinal))
                    _expiryText = normalized;
            }
            OnPropertyChanged();
        }
    }

    public decimal ReturnQty
    {
        get => _returnQty;
        set
        {
            if (_returnQty == value) return;
            _returnQty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Qty));
            NotifyRateDerived();
        }
    }

    /// <summary>
    /// Alias of ReturnQty. Setting it runs the ReturnQty setter, which raises both names.
    /// </summary>
    public decimal Qty
    {
        get => ReturnQty;
        set => ReturnQty = value;
    }

    public decimal FreeQty
    {
        get => _freeQty;
        set
        {
            if (_freeQty == value) return;
            _freeQty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FreeQtyDisplay));
        }
    }

    public decimal Rate
    {
        get => _rate;
        set
        {
            if (_rate == value) return;
            _rate = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SaleRate));
            OnPropertyChanged(nameof(MarginPercent));
            NotifyRateDerived();
        }
    }

    /// <summary>
    /// Turning this on zeroes each discount through its setter, so their events fire and the
    /// derived rates refresh. Turning it off leaves the discounts at zero and does not bring back
    /// earlier values.
    /// </summary>
    public bool NoDiscount
    {
        get => _noDiscount;
        set
        {
            if (_noDiscount == value) return;
            _noDiscount = value;
            OnPropertyChanged();
            if (_noDiscount)
            {
                Disc1 = 0m;
                Disc2 = 0m;
                Discount3 = 0m;
                Discount4 = 0m;
            }
        }
    }

    /// <summary>
    /// Example: with NoDiscount on, assigning 5 stores 0, and if the field is already 0 no event
    /// fires.
    /// </summary>
    public decimal Disc1
    {
        get => _disc1;
        set
        {
            var normalized = _noDiscount ? 0m : value;
            if (_disc1 == normalized) return;
            _disc1 = normalized;
            OnPropertyChanged();
            NotifyRateDerived();
        }
    }

    public decimal Disc2
    {
        get => _disc2;
        set
        {
            var normalized = _noDiscount ? 0m : value;
            if (_disc2 == normalized) return;
            _disc2 = normalized;
            OnPropertyChanged();
            NotifyRateDerived();
        }
    }

    public decimal Discount3
    {
        get => _discount3;
        set
        {
            var normalized = _noDiscount ? 0m : value;
            if (_discount3 == normalized) return;
            _discount3 = normalized;
            OnPropertyChanged();
            NotifyRateDerived();
        }
    }

    public decimal Discount4
    {
        get => _discount4;
        set
        {
            var normalized = _noDiscount ? 0m : value;
            if (_discount4 == normalized) return;
            _discount4 = normalized;
            OnPropertyChanged();
            NotifyRateDerived();
        }
    }

    /// <summary>
    /// The GivenScheme aliases and the scheme display read this field, so they are refreshed here.
    /// </summary>
    public decimal SchemeSaleQty
    {
        get => _schemeSaleQty;
        set
        {
            if (_schemeSaleQty == value) return;
            _schemeSaleQty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GivenSchemeSaleQty));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    public decimal SchemeFreeQty
    {
        get => _schemeFreeQty;
        set
        {
            if (_schemeFreeQty == value) return;
            _schemeFreeQty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GivenSchemeFreeQty));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    /// <summary>
    /// Alias that writes through to SchemeSaleQty, so its notifications come from that setter.
    /// </summary>
    public decimal GivenSchemeSaleQty
    {
        get => SchemeSaleQty;
        set => SchemeSaleQty = value;
    }

    public decimal GivenSchemeFreeQty
    {
        get => SchemeFreeQty;
        set => SchemeFreeQty = value;
    }

    /// <summary>
    /// The mode changes both display strings and the effective lump discount, so it refreshes the
    /// displays and the derived rates.
    /// </summary>
    public SchemeApplicationMode SchemeApplicationMode
    {
        get => _schemeApplicationMode;
        set
        {
            if (_schemeApplicationMode == value) return;
            _schemeApplicationMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(GivenSchemeDisplay));
            OnPropertyChanged(nameof(FreeQtyDisplay));
            RecalcEffectiveDiscount();
        }
    }

    public bool IsSchemeClaim
    {
        get => _isSchemeClaim;
        set
        {
            if (_isSchemeClaim == value) return;
            _isSchemeClaim = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSchemeClaimDisplay));
            OnPropertyChanged(nameof(GivenSchemeDisplay));
        }
    }

    public decimal SchemeDiscountAmount
    {
        get => _schemeDiscountAmount;
        set
        {
            if (_schemeDiscountAmount == value) return;
            _schemeDiscountAmount = value;
            OnPropertyChanged();
            RecalcEffectiveDiscount();
        }
    }

    /// <summary>
    /// Plain properties. Only NotifySchemePropertiesChanged raises change events for them.
    /// </summary>
    public decimal ClaimFreeQty { get; set; }
    public decimal SchemeDespatchFreeQty { get; set; }

    public string GivenSchemeDisplay =>
        SalesSchemeApplicationService.FormatGivenSchemeDisplay(
            SchemeApplicationMode,
            GivenSchemeSaleQty,
            GivenSchemeFreeQty,
            IsSchemeClaim);

    /// <summary>
    /// The getter formats FreeQty for the current scheme mode. The setter hands the typed text to
    /// the scheme service with this line as the target. Any change events come from the setters the
    /// service writes through.
    /// </summary>
    public string FreeQtyDisplay
    {
        get => SalesSchemeApplicationService.FormatFreeColumnDisplay(SchemeApplicationMode, FreeQty);
        set => SalesSchemeApplicationService.ApplyFreeColumnDisplayInput(this, value);
    }

    /// <summary>
    /// Returns empty text when both scheme quantities are zero. On set, blank text clears both
    /// quantities. Text that TryParseSchemeInput rejects is ignored and the scheme stays as it was.
    /// Parsed values pass through NormalizeScheme before they are stored.
    /// </summary>
    public string GivenSchemeEditText
    {
        get => GivenSchemeSaleQty > 0m || GivenSchemeFreeQty > 0m
            ? TransactionEntrySummaryHelper.FormatScheme(
                GivenSchemeSaleQty,
                GivenSchemeFreeQty)
            : string.Empty;
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                GivenSchemeSaleQty = 0m;
                GivenSchemeFreeQty = 0m;
                return;
            }

            if (SalesSchemeApplicationService.TryParseSchemeInput(value, out var buy, out var free))
            {
                var (normalizedBuy, normalizedFree) =
                    SalesSchemeApplicationService.NormalizeScheme(buy, free);
                GivenSchemeSaleQty = normalizedBuy;
                GivenSchemeFreeQty = normalizedFree;
            }
        }
    }

    /// <summary>
    /// After trimming, Y, Yes or true in any letter case, or 1, set the claim. Anything else,
    /// including null, clears it. Example: " yes " gives true and "N" gives false.
    /// </summary>
    public string IsSchemeClaimDisplay
    {
        get => IsSchemeClaim ? "Y" : string.Empty;
        set
        {
            var normalized = (value ?? string.Empty).Trim();
            IsSchemeClaim = normalized.Equals("Y", StringComparison.OrdinalIgnoreCase)
                || normalized.Equals("Yes", StringComparison.OrdinalIgnoreCase)
                || normalized == "1"
                || normalized.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Raises events in one pass for the scheme fields, the free column, Discount3, Discount4 and
    /// the derived rates. This includes GivenSchemeEditText, ClaimFreeQty and
    /// SchemeDespatchFreeQty, which have no notifying setter of their own.
    /// </summary>
    public void NotifySchemePropertiesChanged()
    {
        OnPropertyChanged(nameof(GivenSchemeDisplay));
        OnPropertyChanged(nameof(GivenSchemeEditText));
        OnPropertyChanged(nameof(IsSchemeClaimDisplay));
        OnPropertyChanged(nameof(SchemeApplicationMode));
        OnPropertyChanged(nameof(IsSchemeClaim));
        OnPropertyChanged(nameof(SchemeDiscountAmount));
        OnPropertyChanged(nameof(SchemeDespatchFreeQty));
        OnPropertyChanged(nameof(ClaimFreeQty));
        OnPropertyChanged(nameof(FreeQty));
        OnPropertyChanged(nameof(FreeQtyDisplay));
        OnPropertyChanged(nameof(Discount3));
        OnPropertyChanged(nameof(Discount4));
        NotifyRateDerived();
        RecalcEffectiveDiscount();
    }

    /// <summary>
    /// Nothing is stored here, because the effective lump discount is computed on read. Re-raising
    /// the derived rates is enough to refresh it.
    /// </summary>
    private void RecalcEffectiveDiscount()
    {
        NotifyRateDerived();
    }

    public decimal GstRate
    {
        get => _gstRate;
        set
        {
            if (_gstRate == value) return;
            _gstRate = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// These amounts are set from outside the line. No code here derives them from rate, quantity
    /// or discounts.
    /// </summary>
    public decimal DiscountAmount
    {
        get => _discountAmount;
        set
        {
            if (_discountAmount == value) return;
            _discountAmount = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Amount is an alias of this value, so both names are raised.
    /// </summary>
    public decimal TaxableAmount
    {
        get => _taxableAmount;
        set
        {
            if (_taxableAmount == value) return;
            _taxableAmount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
        }
    }

    public decimal Amount
    {
        get => TaxableAmount;
        set => TaxableAmount = value;
    }

    public decimal GstAmount
    {
        get => _gstAmount;
        set
        {
            if (_gstAmount == value) return;
            _gstAmount = value;
            OnPropertyChanged();
        }
    }

    public decimal NetAmount
    {
        get => _netAmount;
        set
        {
            if (_netAmount == value) return;
            _netAmount = value;
            OnPropertyChanged();
        }
    }

    public SalesReturnDisposition Disposition
    {
        get => _disposition;
        set
        {
            if (_disposition == value) return;
            _disposition = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DispositionDisplay));
        }
    }

    public string DispositionDisplay => SalesReturnDispositionHelper.Format(Disposition);

    /// <summary>
    /// Built once per process from every value of the enum, for use as the picker's item source.
    /// </summary>
    public static IReadOnlyList<SalesReturnDisposition> DispositionOptions { get; } =
        Enum.GetValues<SalesReturnDisposition>().ToList();

    /// <summary>
    /// Shows empty text instead of null.
    /// </summary>
    public string SourceInvoiceNoDisplay => SourceInvoiceNo ?? string.Empty;

    public string SourceInvoiceDateDisplay => SourceInvoiceDate.HasValue
        ? DateEntryService.ToDisplayString(SourceInvoiceDate.Value)
        : string.Empty;

    /// <summary>
    /// Shows the invoice number followed by the date as dd/MM/yyyy, or empty text when there is no
    /// number.
    /// </summary>
    public string SourceInvoiceDisplay
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SourceInvoiceNo))
                return $"{SourceInvoiceNo} {SourceInvoiceDate:dd/MM/yyyy}";
            return string.Empty;
        }
    }

    public string LookupWarning
    {
        get => _lookupWarning;
        set
        {
            if (_lookupWarning == value) return;
            _lookupWarning = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// When no sale is found, only LookupFound and the warning change and the line keeps its other
    /// values. When a sale is found, the invoice link, quantities, pricing, discounts, scheme and
    /// GST come from the lookup. BatchNo, Npr and ProductId are not touched.
    /// </summary>
    public void ApplyLookup(SalesReturnLookupResult lookup)
    {
        LookupFound = lookup.Found;
        if (!lookup.Found)
        {
            LookupWarning = "Not bought from us — you may still proceed.";
            return;
        }

        LookupWarning = string.Empty;
        SourceSalesInvoiceId = lookup.SalesInvoiceId;
        SourceSalesInvoiceItemId = lookup.SalesInvoiceItemId;
        SourceInvoiceNo = lookup.InvoiceNo;
        SourceInvoiceDate = lookup.InvoiceDate;
        OrigQty = lookup.OrigQty;
        OrigFreeQty = lookup.OrigFreeQty;
        ConversionFactor = ProductUnitConversionService.NormalizeFactor(lookup.ConversionFactor);
        Mrp = lookup.Mrp;
        ExpiryDate = lookup.ExpiryDate;
        ExpiryText = ExpiryDateService.ToDisplayString(lookup.ExpiryDate);
        ProductName = lookup.ProductName;
        Rate = lookup.Rate;
        // The discount setters would store zero anyway while NoDiscount is on.
        if (_noDiscount)
        {
            Disc1 = 0m;
            Disc2 = 0m;
            Discount4 = 0m;
        }
        else
        {
            Disc1 = lookup.Disc1;
            Disc2 = lookup.Disc2;
            Discount4 = lookup.Disc4;
        }
        SchemeSaleQty = lookup.SchemeSaleQty;
        SchemeFreeQty = lookup.SchemeFreeQty;
        GstRate = lookup.GstRate;
        // The lookup carries the mode as a number, and the cast stores it as the enum without a
        // range check.
        SchemeApplicationMode = (SchemeApplicationMode)lookup.SchemeApplicationMode;
        SchemeDespatchFreeQty = lookup.SchemeDespatchFreeQty;
        SchemeDiscountAmount = lookup.SchemeDiscountAmount;
        IsSchemeClaim = lookup.IsSchemeClaim;
        // In these two modes the scheme is taken as an amount. FreeQty is zeroed and the scheme
        // amount goes into Discount3. In other modes FreeQty and Discount3 keep their current
        // values.
        if (SchemeApplicationMode is SchemeApplicationMode.HalfAmount or SchemeApplicationMode.NetAmount)
        {
            FreeQty = 0m;
            Discount3 = lookup.SchemeDiscountAmount;
        }

        Disposition = SalesReturnDispositionHelper.SuggestDefault(lookup.ExpiryDate, null);
        // The invoice display properties read plain auto properties, so they are raised here by
        // hand.
        OnPropertyChanged(nameof(SourceInvoiceDisplay));
        OnPropertyChanged(nameof(SourceInvoiceNoDisplay));
        OnPropertyChanged(nameof(SourceInvoiceDateDisplay));
        OnPropertyChanged(nameof(FreeQtyDisplay));
        NotifyRateDerived();
        OnPropertyChanged(nameof(SaleRate));
    }

    /// <summary>
    /// Used for a return that is not matched to a sale. It drops the invoice link and copies batch,
    /// expiry, MRP and NPR. Rate falls back to MRP when the sale rate is not positive; for example,
    /// a sale rate of 0 and an MRP of 120 give a Rate of 120. Product name, discounts and scheme
    /// are left as they were.
    /// </summary>
    public void ApplyStockBatch(Models.StockBatch stock)
    {
        LookupFound = false;
        LookupWarning = "Stock batch — not linked to party sale.";
        SourceSalesInvoiceId = null;
        SourceSalesInvoiceItemId = null;
        SourceInvoiceNo = string.Empty;
        SourceInvoiceDate = null;
        BatchNo = stock.BatchNo;
        ExpiryDate = stock.ExpiryDate;
        ExpiryText = ExpiryDateService.ToDisplayString(stock.ExpiryDate);
        Mrp = stock.MRP;
        Npr = stock.NPR;
        Rate = stock.SaleRate > 0 ? stock.SaleRate : stock.MRP;
        OnPropertyChanged(nameof(SourceInvoiceDisplay));
        OnPropertyChanged(nameof(SourceInvoiceNoDisplay));
        OnPropertyChanged(nameof(SourceInvoiceDateDisplay));
        NotifyRateDerived();
        OnPropertyChanged(nameof(SaleRate));
        OnPropertyChanged(nameof(MarginPercent));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// These aliases forward to Disc1, Disc2 and GstRate. The events they cause carry the
    /// underlying property names.
    /// </summary>
    public decimal Discount1
    {
        get => Disc1;
        set => Disc1 = value;
    }

    public decimal Discount2
    {
        get => Disc2;
        set => Disc2 = value;
    }

    public decimal GSTRate
    {
        get => GstRate;
        set => GstRate = value;
    }

    /// <summary>
    /// Read-only aliases. None of them raises a change event under its own name.
    /// </summary>
    public decimal GSTAmount => GstAmount;
    public decimal Discount => DiscountAmount;
    public decimal EPR => Epr;
    public decimal NPR => Npr;
    public decimal SaleRate1 => SaleRate;
    public decimal Net => NetAmount;
    public decimal Ptr { get; set; }
    public string? LineRemark { get; set; }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without an
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
