/*
 * Holds one editable line of a sales challan as observable properties for data binding, with
 * toolkit-generated change notifications and a month/year expiry text kept in step with the expiry
 * date.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaVex.ViewModels
{
    public partial class SalesChallanLineItem : ObservableObject
    {
        [ObservableProperty]
        private int _productId;

        [ObservableProperty]
        private string _productName = string.Empty;

        [ObservableProperty]
        private string _batchNo = string.Empty;

        [ObservableProperty]
        private DateTime? _expiryDate;

        /// <summary>
        /// A null expiry gives an empty string, and 15 March 2025 gives "03/2025", though "/"
        /// becomes the current culture's date separator.
        /// </summary>
        public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? string.Empty;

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

        [ObservableProperty]
        private decimal _availableQty;

        partial void OnExpiryDateChanged(DateTime? value)
        {
            // ExpiryDisplay is computed rather than generated, so without this call its bindings
            // would keep showing the old month.
            OnPropertyChanged(nameof(ExpiryDisplay));
        }
    }
}
