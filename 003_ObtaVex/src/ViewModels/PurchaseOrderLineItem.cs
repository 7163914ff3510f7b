/*
 * Holds one editable purchase order row as observable fields; the toolkit generates a public
 * property with change notification for each underscore field.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaVex.ViewModels;

public partial class PurchaseOrderLineItem : ObservableObject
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
    /// Formats the expiry as month and year, so 15 March 2025 shows as "03/2025"; it is empty when
    /// no date is set.
    /// </summary>
    public string ExpiryDisplay => ExpiryDate?.ToString("MM/yyyy") ?? string.Empty;

    /// <summary>
    /// ExpiryDisplay has no backing field, so this hook raises its change notice whenever
    /// ExpiryDate changes, keeping the shown text current.
    /// </summary>
    partial void OnExpiryDateChanged(DateTime? value) => OnPropertyChanged(nameof(ExpiryDisplay));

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
    /// Stored as given; nothing here recalculates it from Qty, Rate or the discounts.
    /// </summary>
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
}
