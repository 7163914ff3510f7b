/*
 * Holds one editable purchase invoice line whose fields become change-notifying properties through
 * the toolkit's source generator. Nothing is computed here; amounts and taxes are stored as set,
 * and only the month/year expiry text is derived.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaVex.ViewModels
{
    public partial class PurchaseInvoiceLineItem : ObservableObject
    {
        [ObservableProperty] private int _productId;
        [ObservableProperty] private string _productName = string.Empty;
        [ObservableProperty] private string _batchNo = string.Empty;
        [ObservableProperty] private DateTime? _expiryDate;

        [ObservableProperty] private decimal _qty;
        [ObservableProperty] private decimal _freeQty;
        /// <summary>
        /// Generated property names drop the underscore and capitalise the first letter, so this is
        /// MRP; likewise EPR, NPR, GSTRate, CGST, SGST and IGST.
        /// </summary>
        [ObservableProperty] private decimal _mRP;
        [ObservableProperty] private decimal _purchaseRate;

        [ObservableProperty] private decimal _discount1;
        [ObservableProperty] private decimal _discount2;
        [ObservableProperty] private decimal _discount3;
        [ObservableProperty] private decimal _schemeValue;
        [ObservableProperty] private decimal _ePR;
        [ObservableProperty] private decimal _nPR;

        [ObservableProperty] private decimal _gSTRate;
        [ObservableProperty] private decimal _cGST;
        [ObservableProperty] private decimal _sGST;
        [ObservableProperty] private decimal _iGST;

        [ObservableProperty] private decimal _taxableAmount;
        [ObservableProperty] private decimal _netAmount;

        [ObservableProperty] private decimal _saleRate1;
        [ObservableProperty] private decimal _saleRate2;
        [ObservableProperty] private decimal _saleRate3;
        [ObservableProperty] private decimal _saleRate4;

        /// <summary>
        /// Empty when no expiry is set; otherwise the day is dropped, leaving a two-digit month and
        /// four-digit year.
        /// </summary>
        public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? string.Empty;

        /// <summary>
        /// Runs after each ExpiryDate change so bindings to the computed ExpiryDisplay refresh too.
        /// </summary>
        partial void OnExpiryDateChanged(DateTime? value)
        {
            OnPropertyChanged(nameof(ExpiryDisplay));
        }
    }
}
