/*
 * Holds one levy line for a bound view. Configuration values are plain properties, while rate,
 * sign, amount, GST and total values raise PropertyChanged. The class computes no amounts itself;
 * it only derives the sign glyph and the read-only flag.
 */
using ObtaVex.Models.Enums;
using System.ComponentModel;

namespace ObtaVex.ViewModels;

public class LevyLineViewModel : INotifyPropertyChanged
{
    private decimal  _amount;
    private decimal  _gstRate;
    private decimal  _gstAmount;
    private decimal  _lineTotal;
    private LevySign _sign;
    private decimal  _defaultRate;

    public int LevyTypeId { get; set; }
    public string LevyCode { get; set; } = string.Empty;
    public string LevyName { get; set; } = string.Empty;
    public LevyEffect          Effect          { get; set; }
    public LevyCalculationMode CalculationMode { get; set; }
    public bool  GstApplicable  { get; set; }
    public decimal DefaultGstRate { get; set; }

    public decimal DefaultRate
    {
        get => _defaultRate;
        // The equality guard skips the event when the same value is assigned again, and the other
        // notifying setters follow the same pattern.
        set { if (_defaultRate == value) return; _defaultRate = value; OnPropertyChanged(nameof(DefaultRate)); }
    }

    public int       DisplayOrder { get; set; }
    public LevySign  MasterSign   { get; set; }

    public LevySign Sign
    {
        get => _sign;
        // SignDisplay is computed from Sign and has no setter, so its change is raised here as
        // well.
        set { if (_sign == value) return; _sign = value; OnPropertyChanged(nameof(Sign)); OnPropertyChanged(nameof(SignDisplay)); }
    }

    public string SignDisplay => Sign == LevySign.Subtract ? "−" : "+";

    public decimal Amount
    {
        get => _amount;
        set { if (_amount == value) return; _amount = value; OnPropertyChanged(nameof(Amount)); }
    }

    public decimal GstRate
    {
        get => _gstRate;
        set { if (_gstRate == value) return; _gstRate = value; OnPropertyChanged(nameof(GstRate)); }
    }

    public decimal GstAmount
    {
        get => _gstAmount;
        set { if (_gstAmount == value) return; _gstAmount = value; OnPropertyChanged(nameof(GstAmount)); }
    }

    public decimal LineTotal
    {
        get => _lineTotal;
        set { if (_lineTotal == value) return; _lineTotal = value; OnPropertyChanged(nameof(LineTotal)); }
    }

    /// <summary>
    /// True only in PercentOfTaxablePlusGst mode; every other mode leaves the amount editable.
    /// </summary>
    public bool IsAmountReadOnly => CalculationMode == LevyCalculationMode.PercentOfTaxablePlusGst;

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
