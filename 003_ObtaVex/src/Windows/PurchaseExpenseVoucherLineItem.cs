/*
 * Bindable row of a purchase expense voucher. Each property keeps its value in a backing field and
 * raises PropertyChanged under its own name through OnChanged. No property computes another:
 * taxable, GST and net amounts are assigned from outside like every other value, and each change
 * reports only the property that was set.
 */
using System.Runtime.CompilerServices;

namespace ObtaVex.Windows;

/// <summary>
/// One line in the purchase expense voucher grid. Every change is announced, so the grid shows
/// the recalculated taxable, GST and net amounts and the screen can total again.
/// </summary>
public sealed class PurchaseExpenseVoucherLineItem : System.ComponentModel.INotifyPropertyChanged
{
    private int _expenseAccountId;
    public int ExpenseAccountId
    {
        get => _expenseAccountId;
        // The event fires on every assignment, even when the new value equals the old one.
        set { _expenseAccountId = value; OnChanged(); }
    }

    private string _expenseAccountName = string.Empty;
    public string ExpenseAccountName
    {
        get => _expenseAccountName;
        set { _expenseAccountName = value; OnChanged(); }
    }

    private string _hsnCode = string.Empty;
    public string HSNCode
    {
        get => _hsnCode;
        set { _hsnCode = value; OnChanged(); }
    }

    private string _description = string.Empty;
    public string Description
    {
        get => _description;
        set { _description = value; OnChanged(); }
    }

    private decimal _qty;
    public decimal Qty
    {
        get => _qty;
        set { _qty = value; OnChanged(); }
    }

    private decimal _rate;
    public decimal Rate
    {
        get => _rate;
        set { _rate = value; OnChanged(); }
    }

    private decimal _discountPercent;
    public decimal DiscountPercent
    {
        get => _discountPercent;
        set { _discountPercent = value; OnChanged(); }
    }

    private decimal _discountAmount;
    public decimal DiscountAmount
    {
        get => _discountAmount;
        set { _discountAmount = value; OnChanged(); }
    }

    /// <summary>
    /// Not derived here from Qty, Rate or the discounts; setting those leaves this value unchanged.
    /// </summary>
    private decimal _taxableAmount;
    public decimal TaxableAmount
    {
        get => _taxableAmount;
        set { _taxableAmount = value; OnChanged(); }
    }

    private decimal _gstRate;
    public decimal GSTRate
    {
        get => _gstRate;
        set { _gstRate = value; OnChanged(); }
    }

    private decimal _igstRate;
    public decimal IGSTRate
    {
        get => _igstRate;
        set { _igstRate = value; OnChanged(); }
    }

    /// <summary>
    /// The CGST, SGST, IGST and total GST amounts are stored separately, and nothing here checks
    /// that they add up.
    /// </summary>
    private decimal _cgstAmount;
    public decimal CGSTAmount
    {
        get => _cgstAmount;
        set { _cgstAmount = value; OnChanged(); }
    }

    private decimal _sgstAmount;
    public decimal SGSTAmount
    {
        get => _sgstAmount;
        set { _sgstAmount = value; OnChanged(); }
    }

    private decimal _igstAmount;
    public decimal IGSTAmount
    {
        get => _igstAmount;
        set { _igstAmount = value; OnChanged(); }
    }

    private decimal _gstAmount;
    public decimal GSTAmount
    {
        get => _gstAmount;
        set { _gstAmount = value; OnChanged(); }
    }

    private decimal _netAmount;
    public decimal NetAmount
    {
        get => _netAmount;
        set { _netAmount = value; OnChanged(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setting Rate raises
    /// PropertyChanged for "Rate".
    /// </summary>
    private void OnChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
