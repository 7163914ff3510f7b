/*
 * Holds one sales invoice line whose generated properties notify bound views on change.
 * ExpiryDisplay is computed from ExpiryDate and is refreshed through the expiry change hook.
 */
namespace ObtaVex.ViewModels
{
    using CommunityToolkit.Mvvm.ComponentModel;

    /// <summary>
    /// Represents a single line item in a sales invoice.
    /// </summary>
    public partial class SalesInvoiceLineItem : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a public ProductId property from this field that raises change
        /// notification.
        /// </summary>
        [ObservableProperty]
        private int _productId;

        [ObservableProperty]
        private string _productName = string.Empty;

        [ObservableProperty]
        private string _batchNo = string.Empty;

        [ObservableProperty]
        private DateTime? _expiryDate;

        /// <summary>
        /// A month-3 expiry shows as 03, a separator, then the four-digit year. The slash is the
        /// current culture's date separator. A null expiry shows an empty string.
        /// </summary>
        public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? string.Empty;

        /// <summary>
        /// ExpiryDisplay has no field of its own, so without this notification bound views would
        /// keep showing the old expiry text.
        /// </summary>
        partial void OnExpiryDateChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(ExpiryDisplay));
        }

        [ObservableProperty]
        private decimal _qty;

        [ObservableProperty]
        private decimal _freeQty;

        [ObservableProperty]
        private decimal _rate;

        [ObservableProperty]
        private decimal _discount1;

        [ObservableProperty]
        private decimal _discount2;

        [ObservableProperty]
        private decimal _discount3;

        /// <summary>
        /// Taxable, GST and net amounts are stored values. Nothing in this class recomputes them
        /// when Qty, Rate or discounts change, so the code that sets those must set these too.
        /// </summary>
        [ObservableProperty]
        private decimal _taxableAmount;

        [ObservableProperty]
        private decimal _gSTRate;

        [ObservableProperty]
        private decimal _cGST;

        [ObservableProperty]
        private decimal _sGST;

        [ObservableProperty]
        private decimal _iGST;

        [ObservableProperty]
        private decimal _netAmount;

        [ObservableProperty]
        private decimal _mrp;

        [ObservableProperty]
        private decimal _saleRate;

        [ObservableProperty]
        private decimal _purchaseRate;

        [ObservableProperty]
        private decimal _availableQty;
    }
}
