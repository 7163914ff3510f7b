/*
 * Holds one editable purchase challan row as observable fields, so bound views are notified when
 * product, batch, quantity, rate, discount or price values change, and shows the expiry as month
 * and year text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaVex.ViewModels;

public partial class PurchaseChallanLineItem : ObservableObject
{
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
    private decimal _saleRate1;

    [ObservableProperty]
    private decimal _saleRate2;

    [ObservableProperty]
    private decimal _saleRate3;

    [ObservableProperty]
    private decimal _saleRate4;

    /// <summary>
    /// Month is zero-padded and the slash becomes the current culture's date separator; a null
    /// expiry gives an empty string.
    /// </summary>
    public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? string.Empty;

    /// <summary>
    /// ExpiryDisplay has no backing field, so without this hook its bindings would not refresh when
    /// ExpiryDate changes.
    /// </summary>
    partial void OnExpiryDateChanged(DateTime? value) => OnPropertyChanged(nameof(ExpiryDisplay));
}
