/*
 * One editable sales order line whose fields become change-notifying properties through the
 * toolkit's source generator. The formatted expiry text is derived from ExpiryDate and refreshed
 * through the generated change hook.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace ObtaVex.ViewModels
{
    public partial class SalesOrderLineItem : ObservableObject
    {
        /// <summary>
        /// Each annotated field yields a public property, such as ProductId, that raises
        /// PropertyChanged when set.
        /// </summary>
        [ObservableProperty]
        private int _productId;

        [ObservableProperty]
        private string _productName = string.Empty;

        [ObservableProperty]
        private string _batchNo = string.Empty;

        [ObservableProperty]
        private DateTime? _expiryDate;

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

        [ObservableProperty]
        private decimal _netAmount;

        [ObservableProperty]
        private decimal _mrp;

        [ObservableProperty]
        private decimal _saleRate;

        [ObservableProperty]
        private decimal _purchaseRate;

        /// <summary>
        /// A null expiry shows as an empty string; a March date shows as 03, the culture's date
        /// separator, and the four-digit year.
        /// </summary>
        public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? "";

        /// <summary>
        /// The computed property has no setter to raise its own notification, so without this bound
        /// views would keep the stale text.
        /// </summary>
        partial void OnExpiryDateChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(ExpiryDisplay));
        }
    }
}
