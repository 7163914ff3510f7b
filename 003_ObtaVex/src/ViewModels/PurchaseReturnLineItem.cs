/*
 * Holds one editable line of a purchase return: the product and batch, quantity, rate, four
 * discount fields, GST and links to the line's source document or pool entry. The generated
 * observable properties raise change notices on their own, but Amount, GSTAmount and NetAmount
 * change only when RecalculateAmounts runs. After any edit to Qty, Rate, a discount or GSTRate,
 * callers must call that method to refresh the totals and every read-only figure derived from
 * them. The invoice and date display strings are kept current by partial change hooks instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaVex.Models.Enums;
using ObtaVex.Services;
using System;
using System.Collections.Generic;

namespace ObtaVex.ViewModels
{
    public partial class PurchaseReturnLineItem : ObservableObject
    {
        public int SerialNo { get; set; }

        [ObservableProperty]
        private string _pack = string.Empty;

        /// <summary>
        /// FreeQty is not an input to RecalculateAmounts, so free units add nothing to Amount,
        /// GSTAmount or NetAmount.
        /// </summary>
        [ObservableProperty]
        private decimal _freeQty;

        /// <summary>
        /// Starts at 1 so that an unset factor keeps a quantity unchanged when it is multiplied by
        /// it.
        /// </summary>
        [ObservableProperty]
        private decimal _conversionFactor = 1m;

        [ObservableProperty]
        private decimal _discount1;

        [ObservableProperty]
        private decimal _discount2;

        [ObservableProperty]
        private decimal _discount3;

        [ObservableProperty]
        private decimal _discount4;

        [ObservableProperty]
        private string _lineRemark;

        [ObservableProperty]
        private int _productId;

        [ObservableProperty]
        private string _productName = string.Empty;

        [ObservableProperty]
        private string _batchNo = string.Empty;

        [ObservableProperty]
        private string _expiry = string.Empty;

        [ObservableProperty]
        private decimal _qty;

        [ObservableProperty]
        private decimal _originalQty;

        [ObservableProperty]
        private decimal _rate;

        [ObservableProperty]
        private decimal _originalRate;

        [ObservableProperty]
        private decimal _rateDifferenceAmount;

        [ObservableProperty]
        private decimal _gSTRate;

        [ObservableProperty]
        private decimal _mRP;

        [ObservableProperty]
        private decimal _purchaseRate;

        [ObservableProperty]
        private decimal _amount;

        [ObservableProperty]
        private decimal _gSTAmount;

        [ObservableProperty]
        private decimal _netAmount;

        [ObservableProperty]
        private PurchaseReturnSourceDisposition _sourceDisposition;

        [ObservableProperty]
        private int? _sourceSupplierPoolEntryId;

        [ObservableProperty]
        private int? _sourceSelfExpiryPoolEntryId;

        [ObservableProperty]
        private int? _sourceItemId;

        [ObservableProperty]
        private int? _sourceDocumentId;

        [ObservableProperty]
        private string _sourceChallanNo;

        [ObservableProperty]
        private DateTime? _sourceChallanDate;

        [ObservableProperty]
        private string _sourceInvoiceNo = string.Empty;

        [ObservableProperty]
        private DateTime? _sourceInvoiceDate;

        /// <summary>
        /// Derived from the last computed Amount, so it goes stale until RecalculateAmounts runs.
        /// Example: Qty 10 and Rate 12.50 with Amount 112.50 give 125.00 − 112.50 = 12.50.
        /// </summary>
        public decimal Discount => Math.Round(Qty * Rate - Amount, 2);

        public decimal Mrp => MRP;

        public decimal Net => NetAmount;

        public decimal TaxableAmount => Amount;

        /// <summary>
        /// Every discount-based figure passes its arguments as Discount3, Discount1, Discount2,
        /// Discount4. Any new call must keep that same order so its results agree with Amount.
        /// </summary>
        public decimal EPR => TransactionDiscountService.CalculateEpr(Qty, Rate, Discount3, Discount1, Discount2, Discount4);

        public decimal RateAfterDiscRs => TransactionDiscountService.CalculateRateAfterDiscRs(Qty, Rate, Discount3, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc1 => TransactionDiscountService.CalculateRateAfterDisc1(Qty, Rate, Discount3, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc2 => TransactionDiscountService.CalculateRateAfterDisc2(Qty, Rate, Discount3, Discount1, Discount2, Discount4);

        public decimal RateAfterDisc4 => TransactionDiscountService.CalculateRateAfterDisc4(Qty, Rate, Discount3, Discount1, Discount2, Discount4);

        /// <summary>
        /// Reports the same value as EPR under a second name, so both refresh together.
        /// </summary>
        public decimal NPR => EPR;

        public string SourceChallanDateDisplay =>
            SourceChallanDate.HasValue
                ? DateEntryService.ToDisplayString(SourceChallanDate.Value)
                : string.Empty;

        /// <summary>
        /// The ?? still matters, because a caller can set SourceInvoiceNo to null despite its empty
        /// default.
        /// </summary>
        public string SourceInvoiceNoDisplay => SourceInvoiceNo ?? string.Empty;

        public string SourceInvoiceDateDisplay =>
            SourceInvoiceDate.HasValue
                ? DateEntryService.ToDisplayString(SourceInvoiceDate.Value)
                : string.Empty;

        /// <summary>
        /// Reads and writes the Expiry field directly, so the two names always hold the same
        /// string.
        /// </summary>
        public string ExpiryText
        {
            get => Expiry;
            set => Expiry = value;
        }

        /// <summary>
        /// The display wrappers only refresh through these hooks. The challan number has no such
        /// hook, as no display wrapper depends on it.
        /// </summary>
        partial void OnSourceInvoiceNoChanged(string value)
        {
            OnPropertyChanged(nameof(SourceInvoiceNoDisplay));
        }

        partial void OnSourceInvoiceDateChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(SourceInvoiceDateDisplay));
        }

        partial void OnSourceChallanDateChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(SourceChallanDateDisplay));
        }

        /// <summary>
        /// Amount has to be set first, because the GST and net totals are built from it. Example:
        /// Amount 112.50 at GSTRate 12 gives 112.50 × 12 / 100 = 13.50 GST and a NetAmount of
        /// 126.00.
        /// </summary>
        public void RecalculateAmounts()
        {
            Amount = TransactionDiscountService.CalculateTaxableAmount(Qty, Rate, Discount3, Discount1, Discount2, Discount4);
            GSTAmount = Math.Round(Amount * GSTRate / 100m, 2);
            NetAmount = Amount + GSTAmount;

            // These getters compute their values and have no backing field of their own. Without
            // these explicit notices, bound views would keep showing the old figures.
            OnPropertyChanged(nameof(TaxableAmount));
            OnPropertyChanged(nameof(Discount));
            OnPropertyChanged(nameof(EPR));
            OnPropertyChanged(nameof(RateAfterDiscRs));
            OnPropertyChanged(nameof(RateAfterDisc1));
            OnPropertyChanged(nameof(RateAfterDisc2));
            OnPropertyChanged(nameof(RateAfterDisc4));
            OnPropertyChanged(nameof(NPR));
            OnPropertyChanged(nameof(Net));
        }

        /// <summary>
        /// Static and fixed, so all lines share one list of the four disposition values, in this
        /// order.
        /// </summary>
        public static IReadOnlyList<PurchaseReturnSourceDisposition> DispositionOptions { get; } =
        [
            PurchaseReturnSourceDisposition.GenuinePurchaseReturn,
            PurchaseReturnSourceDisposition.FromCustomerRtsPool,
            PurchaseReturnSourceDisposition.FromSelfExpiryPool,
            PurchaseReturnSourceDisposition.ManualNoStock
        ];
    }
}
