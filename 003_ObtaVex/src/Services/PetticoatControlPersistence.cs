/*
 * Holds a payment slot's settings and a bindable payment line whose amount is kept at two decimal
 * places. The line raises one Amount change per real change, or exactly one after a silent set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Services;

namespace ObtaVex.Services;

public sealed class RetailPaymentSlotSetting
{
    public int? PartyId { get; set; }
    public string Label { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsPendingSlot { get; set; }
    public int DisplayOrder { get; set; }
}

public sealed class RetailPaymentLineViewModel : INotifyPropertyChanged
{
    private decimal _amount;
    private bool _suppressNotify;

    public int SlotIndex { get; init; }
    public string Label { get; init; } = string.Empty;
    public int PartyId { get; init; }
    public bool IsPendingSlot { get; init; }
    /// <summary>
    /// The pending slot's amount is read-only.
    /// </summary>
    public bool IsAmountReadOnly => IsPendingSlot;

    public decimal Amount
    {
        get => _amount;
        set
        {
            // Rounds half away from zero, so 10.005 becomes 10.01. Comparing after rounding means
            // setting 1.004 over 1.00 raises nothing.
            var rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            if (_amount == rounded) return;
            _amount = rounded;
            if (!_suppressNotify)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Amount)));
        }
    }

    public void SetAmountSilent(decimal value)
    {
        _suppressNotify = true;
        Amount = value;
        _suppressNotify = false;
        // Raised even when the rounded value was unchanged, so bindings refresh once per call.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Amount)));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
