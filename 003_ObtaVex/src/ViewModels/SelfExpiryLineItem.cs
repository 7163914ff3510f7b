/*
 * Holds one editable line of a self-expiry entry for a data-bound grid and raises PropertyChanged
 * when a value changes. Amount is computed on each read as Qty times Rate, so the Qty and Rate
 * setters also raise Amount. ExpiryText parses the typed expiry through ExpiryDateService into
 * ExpiryDate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ObtaVex.Models.Enums;
using ObtaVex.Services;

namespace ObtaVex.ViewModels;

public class SelfExpiryLineItem : INotifyPropertyChanged
{
    private int _serialNo;
    private string _productName = string.Empty;
    private string _pack = string.Empty;
    private string _batchNo = string.Empty;
    private string _expiryText = string.Empty;
    private string _companyDivisionName = string.Empty;
    private int _productId;
    private decimal _availableQty;
    private decimal _qty;
    private decimal _rate;
    private SelfExpiryDisposition _disposition;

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
    /// Written by the ExpiryText setter when its text parses, without raising an event.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Text that fails to parse is kept as typed, and ExpiryDate keeps its earlier value. Parsed
    /// text is replaced by its normalized form.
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

    /// <summary>
    /// Only stored. Qty is not checked against it in this class.
    /// </summary>
    public decimal AvailableQty
    {
        get => _availableQty;
        set
        {
            if (_availableQty == value) return;
            _availableQty = value;
            OnPropertyChanged();
        }
    }

    public decimal Qty
    {
        get => _qty;
        set
        {
            if (_qty == value) return;
            _qty = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Amount));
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
            OnPropertyChanged(nameof(Amount));
        }
    }

    /// <summary>
    /// Not rounded. Example: Qty 3 and Rate 12.50 give 37.50.
    /// </summary>
    public decimal Amount => Qty * Rate;

    public string CompanyDivisionName
    {
        get => _companyDivisionName;
        set
        {
            if (_companyDivisionName == value) return;
            _companyDivisionName = value;
            OnPropertyChanged();
        }
    }

    public SelfExpiryDisposition Disposition
    {
        get => _disposition;
        set
        {
            if (_disposition == value) return;
            _disposition = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Built once from every value of the enum, for use as the disposition picker's item source.
    /// </summary>
    public static IReadOnlyList<SelfExpiryDisposition> DispositionOptions { get; } =
        Enum.GetValues<SelfExpiryDisposition>().ToList();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without an
    /// argument.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
